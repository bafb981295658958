// Stand-in for BepInEx.PluginInfo: what the chainloader knows of a loaded plug-in (the host fills it).
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        // Null for a plug-in that failed to start.
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }
}
