using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil;

namespace LateJoinPlus.Preloader
{
    /// <summary>
    /// BepInEx preloader patcher: runs before the chainloader, which a plug-in can't. It hands LateJoinPlus the saved
    /// mod-conflict choices as AppDomain data, and keeps a conflicting mod from loading when the choice was to keep
    /// LateJoinPlus.
    /// </summary>
    public static class Preloader
    {
        // The plug-in's built-in conflict rows (ModConfig.BindConflicts): the other mod's GUID and its config key.
        private static readonly Dictionary<string, string> Conflicts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "RED.SharePermissions", "SharePermissions" },
            { "y_meny_IJJu3a.Casino", "RepoCasino" },
        };

        private static readonly ManualLogSource Log = Logger.CreateLogSource("LateJoinPlus Preloader");
        private static ConfigFile _config;

        // No game assembly is rewritten; the work is done in Initialize.
        public static IEnumerable<string> TargetDLLs => new string[0];

        public static void Patch(AssemblyDefinition assembly) { }

        public static void Initialize()
        {
            // Read only: the plug-in binds and writes this file itself once it starts.
            _config = new ConfigFile(Path.Combine(Paths.ConfigPath, "brineno.repo.latejoinplus.cfg"), false) { SaveOnConfigSet = false };
            new Harmony("brineno.repo.latejoinplus.preloader").Patch(AccessTools.Method(typeof(Chainloader), nameof(Chainloader.ToPluginInfo)),
                postfix: new HarmonyMethod(typeof(Preloader), nameof(Listed)));
        }

        /// <summary>
        /// Sees each plug-in as the chainloader lists it, before any is started. An installed conflicting mod gets its
        /// choice posted (Ask when none is saved), and with Keep LateJoinPlus it is left out.
        /// </summary>
        private static void Listed(ref PluginInfo __result)
        {
            if (__result == null || !Conflicts.TryGetValue(__result.Metadata.GUID, out string key)) return;
            string mode = _config.Bind("Mod conflicts", key, "Ask").Value;
            // The setting also takes "Keep"+key for keeping the other mod; the plug-in reads that choice as "KeepOther".
            if (mode == "Keep" + key) mode = "KeepOther";
            AppDomain.CurrentDomain.SetData("BrineNo.LJP.Conflict." + key, mode);
            if (mode != "KeepLateJoinPlus") return;
            Log.LogInfo("Held back " + __result.Metadata.Name + ": you chose to keep LateJoinPlus.");
            __result = null;
        }
    }
}
