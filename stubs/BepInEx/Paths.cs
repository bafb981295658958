// Stand-in for BepInEx.Paths: the BepInEx folders, under the root that BepInEx.StandIn.Host.SetRoot sets.
namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
        public static string PluginPath { get; internal set; }
        public static string PatcherPluginPath { get; internal set; }
    }
}
