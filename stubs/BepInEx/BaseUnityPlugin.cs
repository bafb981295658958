// Stand-in for BepInEx.BaseUnityPlugin: the plug-in base that gets its Info, Config and Logger on construction.
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // The host's chainloader entry is used when it made one; otherwise the plug-in describes itself.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
                info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Info = info;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
