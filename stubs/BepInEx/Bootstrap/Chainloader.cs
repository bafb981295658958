// Stand-in for BepInEx.Bootstrap.Chainloader: the loaded plug-ins by GUID, filled by the host.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>(StringComparer.Ordinal);
        public static List<string> DependencyErrors { get; } = new List<string>();

        // What the chainloader knows of a type it found in a plug-in assembly, or null when the type isn't a plug-in.
        // A preloader patcher may patch this to hold a plug-in back before anything is started.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static PluginInfo ToPluginInfo(Type type, string assemblyLocation)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) return null;
            return new PluginInfo { Metadata = metadata, Location = assemblyLocation };
        }
    }
}
