/*
 * Declares an empty public class with only a parameterless constructor.
 */
namespace BraleTec
{
  public class Silhouette
  {
    public Silhouette() { }
  }
}
