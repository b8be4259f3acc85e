using Rhino.PlugIns;

namespace BraleTec
{
  public class BraleTecPlugin : PlugIn
  {
    public BraleTecPlugin()
    {
      // Rhino constructs the plug-in once, so Instance holds that single object.
      Instance = this;
    }

    /// <summary>Gets the only instance of the BraleTecPlugin plug-in.</summary>
    public static BraleTecPlugin Instance { get; private set; }
  }
}
