// Stand-in-only harness for the BepInEx stand-in: the host's root folder and default log listeners.
using System.IO;
using BepInEx.Logging;

namespace BepInEx.StandIn
{
    public static class Host
    {
        // Points Paths at <folder>/BepInEx/... and creates those folders.
        public static void SetRoot(string folder)
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(folder), "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Paths.PatcherPluginPath = Path.Combine(Paths.BepInExRootPath, "patchers");
            foreach (var path in new[] { Paths.ConfigPath, Paths.PluginPath, Paths.PatcherPluginPath })
                Directory.CreateDirectory(path);
        }

        // Adds a console listener and a disk listener (<root>/BepInEx/LogOutput.log), as BepInEx starts with.
        public static void AddDefaultListeners()
        {
            Logger.Listeners.Add(new ConsoleLogListener());
            Logger.Listeners.Add(new DiskLogListener());
        }
    }
}
