// Stand-in for BepInEx.Bootstrap.Chainloader: the loaded plug-ins by GUID, filled by the host.
using System;
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>(StringComparer.Ordinal);
        public static List<string> DependencyErrors { get; } = new List<string>();
    }
}
