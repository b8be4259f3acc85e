using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Commands;

namespace BraleTec
{
  /// <summary>
  /// Holds no state or behaviour.
  /// </summary>
  public class Silhouette
  {
    public Silhouette() { }
  }
}
