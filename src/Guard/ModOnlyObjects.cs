using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus.Guard;

/// <summary>
/// Stops prefabs that only another mod has (REPOLib network prefabs) from being spawned while this client is hosting:
/// the game sends anyone without the spawner's mod back to the menu while a level loads.
/// </summary>
internal static class ModOnlyObjects
{
    internal static bool Enabled = true;

    /// <summary>
    /// Prefab names already warned about in the spawn hook, so each warns once.
    /// </summary>
    private static readonly HashSet<string> Logged = [];
    /// <summary>
    /// Mod-only prefabs spawned anyway while hosting online.
    /// </summary>
    private static readonly HashSet<string> Spawned = [];

    /// <summary>Whether the prefab should not be spawned from here.</summary>
    internal static bool ShouldHoldBack(bool enabled, bool hostingOnline, bool addedByMod)
        => enabled && hostingOnline && addedByMod;

    /// <summary>
    /// Offline or as a guest, nothing is held back.
    /// </summary>
    private static bool HostingOnline => SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient;

    /// <summary>The distinct mod-only prefabs named this session, joined for display.</summary>
    internal static string SpawnedNames =>
        Spawned.Count > 0 ? string.Join(", ", Spawned.Take(10).Select((name) => Guard.Trim(name))) : "none seen";

    /// <summary>True if the spawn hook is attached right now.</summary>
    internal static bool Attached => SpawnPatch.Target is not null && Harmony.GetPatchInfo(SpawnPatch.Target) is not null;

    /// <summary>False if REPOLib isn't installed, so this guard is inactive rather than broken.</summary>
    internal static bool RepoLibFound => SpawnPatch.Target is not null;

    [HarmonyPatch]
    internal static class SpawnPatch
    {
        /// <summary>
        /// Looked up once when the class is first used. An assembly loaded after that isn't seen.
        /// </summary>
        internal static readonly MethodBase Target = Find();

        private static MethodBase Find()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name != "REPOLib")
                    continue;
                var type = assembly.GetType("REPOLib.Modules.NetworkPrefabs", false);
                if (type is null)
                    continue;
                foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    var args = m.GetParameters();
                    // Name, return type, first parameter type and that parameter's name must all
                    // match; otherwise Target stays null.
                    if (m.Name == "SpawnNetworkPrefab" && m.ReturnType == typeof(GameObject)
                        && args.Length >= 1 && args[0].ParameterType == typeof(PrefabRef) && args[0].Name == "prefabRef")
                        return m;
                }
            }
            // Null makes Prepare return false, and Harmony then skips this patch.
            return null;
        }

        private static bool Prepare() => Target is not null;
        private static MethodBase TargetMethod() => Target;

        private static bool Prefix(PrefabRef prefabRef, ref GameObject __result)
        {
            // Any error lets the spawn go ahead.
            try
            {
                var name = prefabRef?.ResourcePath;
                if (!ShouldHoldBack(Enabled, HostingOnline, Moderation.AdminCatalog.IsModded(name)))
                    return true;
                if (Logged.Add(name))
                    GuardLog.Source.LogWarning($"[Lobby Guard] Held back '{Guard.Trim(name)}': it's from another mod, and the game sends anyone without that mod back to the menu while a level loads. If everyone in your lobby has the same mods, turn off Lobby Guard > Hold Back Mod Only Objects.");
                // Skipping the original gives the caller null instead of an object.
                __result = null;
                return false;
            }
            catch (Exception e) { Suppressed.Report("Lobby Guard mod-only objects", e); return true; }
        }
    }

    /// <summary>
    /// Mod-only objects spawned anyway: their buffered spawn messages are cleared so later joiners don't get them.
    /// </summary>
    [HarmonyPatch]
    internal static class BufferPatch
    {
        /// <summary>
        /// Both overloads taking a prefab name, position, rotation, group and data.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            System.Type[] arguments = [typeof(string), typeof(Vector3), typeof(Quaternion), typeof(byte), typeof(object[])];
            yield return AccessTools.Method(typeof(PhotonNetwork), nameof(PhotonNetwork.InstantiateRoomObject), arguments);
            yield return AccessTools.Method(typeof(PhotonNetwork), nameof(PhotonNetwork.Instantiate), arguments);
        }

        /// <summary>
        /// Harmony binds prefabName by name, so both targets must name their parameter that.
        /// </summary>
        private static void Postfix(string prefabName, GameObject __result)
        {
            try
            {
                if (__result == null || !HostingOnline || !Moderation.AdminCatalog.IsModded(prefabName))
                    return;
                // Cleared only with the guard on. The warning below is written either way, once
                // per prefab.
                if (Enabled)
                    Lobby.PhotonCacheCleaner.ClearOne(__result.GetComponent<PhotonView>());
                if (Spawned.Add(prefabName))
                    GuardLog.Source.LogWarning($"[Lobby Guard] '{Guard.Trim(prefabName)}' was spawned, and only another mod has it: anyone without that mod who's loading right now gets sent back to the menu. " + (Enabled ? "Later joiners won't get it, so they can still join." : "Hold Back Mod Only Objects is off, so later joiners without it can't get in either."));
            }
            catch (Exception e) { Suppressed.Report("Lobby Guard mod-only objects", e); }
        }
    }
}
