/*
 * Makes the Max Players setting the one player limit the game uses. A lowest-priority Harmony
 * prefix on GameManager.SetMaxPlayers swaps any requested value for the configured one and
 * remembers foreign requests in _otherLimit. Limit-only mods lose their patches once per session,
 * but only after TakeOver has stored the Harmony instance. Watch wires the setting-change
 * handlers: a change is applied at once, or after a short delay while hosting. Tick applies that
 * delayed change, re-applies the limit every 3 s if the room has drifted, and warns once per limit
 * when the lobby is full.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using LateJoinPlus.Core;

namespace LateJoinPlus.Lobby
{
    /// <summary>
    /// Max Players is part of LateJoinPlus (LJ+ menu > Max Players, up to 20). While it
    /// is on, mods that only raise the player limit (MorePlayers) have their patches
    /// switched off; other player-limit mods keep their other features.
    /// The value everything consumes is GameManager.instance.maxPlayers.
    /// </summary>
    internal static class PlayerLimit
    {
        private static int _otherLimit;
        private static int _fullWarned;
        private static bool _noted;
        private static float _next;

        /// <summary>
        /// One-time settings update, guarded by a marker file. If Max Players is off, it is
        /// switched on with a seed value clamped to 2..20: the other mod's limit if one is found,
        /// else 10 when the value is 6, else the current value. For example 12 gives 12, 6 gives 10
        /// and 30 gives 20. The marker is written even when nothing changed. An exception skips
        /// writing it, so the update is tried again next start.
        /// </summary>
        internal static void MigrateOnce(ConfigFile cfg)
        {
            try
            {
                string marker = Path.Combine(BepInEx.Paths.ConfigPath, "brineno.latejoinplus.maxplayers-v2.done");
                if (File.Exists(marker)) return;

                if (!ModConfig.MaxPlayersEnabled.Value)
                {
                    int other = OtherModLimit();
                    int seed = other > 0 ? other : ModConfig.MaxPlayers.Value == 6 ? 10 : ModConfig.MaxPlayers.Value;
                    ModConfig.MaxPlayers.Value = System.Math.Max(2, System.Math.Min(20, seed));
                    ModConfig.MaxPlayersEnabled.Value = true;
                    Log.Info("Bigger lobbies are now part of LateJoinPlus: Max Players switched on at "
                             + ModConfig.MaxPlayers.Value + (other > 0 ? " (MorePlayers' setting)." : ".")
                             + " Change it in the LATE JOIN menu.");
                }
                File.WriteAllText(marker, "Max Players settings updated once by LateJoinPlus 1.2.2.");
            }
            catch (Exception e) { Log.Debug("Max Players settings update skipped: " + e.Message); }
        }

        /// <summary>
        /// Scans the two known config files for their key=value line and returns the largest value
        /// found, or 0 if none. A key matches only after trimming and with exact case, so "Max
        /// Players = 8" yields 8. Read errors in one file are swallowed and the other file is still
        /// checked.
        /// </summary>
        private static int OtherModLimit()
        {
            int limit = 0;
            foreach (var cfgFile in new[] { ("ozoka.moreplayers.cfg", "Max Players"), ("zelofi.MorePlayers.cfg", "MaxPlayers") })
            {
                string file = cfgFile.Item1, key = cfgFile.Item2;
                try
                {
                    string path = Path.Combine(BepInEx.Paths.ConfigPath, file);
                    if (!File.Exists(path)) continue;
                    foreach (string line in File.ReadAllLines(path))
                    {
                        int eq = line.IndexOf('=');
                        // Skips lines with no '=' and lines starting with '='.
                        if (eq <= 0) continue;
                        int v;
                        if (line.Substring(0, eq).Trim() == key && int.TryParse(line.Substring(eq + 1).Trim(), out v))
                            limit = System.Math.Max(limit, v);
                    }
                }
                catch { }
            }
            return limit;
        }

        /// <summary>
        /// Each Max Players change while hosting pushes _applyAt forward, so only the last of a
        /// quick series is applied, 1.5 s later by Tick. Resetting _fullWarned lets the full-lobby
        /// warning appear again for the new limit.
        /// </summary>
        internal static void Watch()
        {
            ModConfig.MaxPlayers.SettingChanged += delegate {
                _fullWarned = 0;
                if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) _applyAt = UnityEngine.Time.unscaledTime + SettleSeconds;
                else Apply();
            };
            ModConfig.MaxPlayersEnabled.SettingChanged += delegate {
                _fullWarned = 0;
                if (ModConfig.MaxPlayersEnabled.Value) StripLimitMods();
                if (ModConfig.MaxPlayersEnabled.Value && GameManager.instance != null)
                {
                    // Switching it on starts from the limit already in use, so players
                    // the room was built for aren't refused.
                    int inUse = System.Math.Max(_otherLimit, GameManager.instance.maxPlayers);
                    // Assigning Value fires the MaxPlayers SettingChanged handler, which applies
                    // the raised limit, so this path returns without calling Apply. Example:
                    // _otherLimit 10, game limit 8 and setting 6 gives 10.
                    if (ModConfig.MaxPlayers.Value < inUse)
                    {
                        Log.Info("Max Players switched on: starting from the limit already in use ("
                                 + inUse + ") instead of " + ModConfig.MaxPlayers.Value + ".");
                        ModConfig.MaxPlayers.Value = inUse;
                        return;
                    }
                }
                else if (!ModConfig.MaxPlayersEnabled.Value && GameManager.instance != null)
                {
                    // Back to the other mod's limit or the game's default.
                    GameManager.instance.SetMaxPlayers(_otherLimit > 0 ? _otherLimit : 6);
                    Log.Info("Max Players switched off: limit back to " + GameManager.instance.maxPlayers
                             + ". (A MorePlayers mod switched off at startup only comes back after a restart.)");
                    return;
                }
                Apply();
            };
        }

        /// <summary>
        /// Set by TakeOver. StripLimitMods does nothing while this is null.
        /// </summary>
        private static Harmony _harmony;
        // Stripping runs once per session.
        private static bool _stripped;

        // Mods that do nothing but raise the player limit.
        private static readonly string[] LimitOnlyMods = { "ozoka.moreplayers", "zelofi.MorePlayers" };
        // Mods that also change the player limit among other features.
        private static readonly string[] OtherLimitMods = { "Linkoid.Repo.RoboUnion" };

        /// <summary>
        /// The prefix is installed whether or not Max Players is on, and checks the setting on each
        /// call. Priority.Last makes it run after other prefixes, so its value is the one passed
        /// on. Stripping happens here only when the setting is already on; otherwise it happens
        /// when Watch sees the setting switched on.
        /// </summary>
        internal static void TakeOver(Harmony harmony)
        {
            try
            {
                PatchRepair.ApplyPrefix(harmony,
                    AccessTools.Method(typeof(GameManager), nameof(GameManager.SetMaxPlayers)),
                    new HarmonyMethod(typeof(PlayerLimit), nameof(SetMaxPlayersPrefix)) { priority = Priority.Last });
            }
            catch (Exception e) { Log.Warn("Could not take over the max player setting (" + e.Message + "); another player-limit mod may change it."); }
            _harmony = harmony;
            if (!ModConfig.MaxPlayersEnabled.Value) return;
            StripLimitMods();
            foreach (string id in OtherLimitMods)
            {
                if (!Chainloader.PluginInfos.TryGetValue(id, out var info)) continue;
                Log.Info(info.Metadata.Name + " is installed: LateJoinPlus Max Players (" + ModConfig.MaxPlayers.Value
                         + ") is used instead of its player limit; its other features are untouched.");
            }
        }

        /// <summary>Mods that only raise the player limit have their Harmony patches
        /// removed, so the game's own room and Steam lobby code runs.</summary>
        private static void StripLimitMods()
        {
            if (_stripped || _harmony == null) return;
            _stripped = true;
            foreach (string id in LimitOnlyMods)
            {
                // Skips mods that are not loaded or have no plugin instance.
                if (!Chainloader.PluginInfos.TryGetValue(id, out var info) || info.Instance == null) continue;
                int n = Unpatch(_harmony, info.Instance.GetType().Assembly);
                Log.Info(info.Metadata.Name + " is installed: LateJoinPlus Max Players (" + ModConfig.MaxPlayers.Value
                         + ") takes over, so its " + n + " patch(es) are switched off and the game's own room and"
                         + " Steam lobby code runs. You can uninstall it.");
            }
        }

        /// <summary>
        /// Walks every method patched in the process and removes each prefix, postfix, transpiler
        /// or finalizer declared in the given assembly. It returns how many were removed. Both
        /// loops iterate ToList copies while unpatching.
        /// </summary>
        private static int Unpatch(Harmony harmony, Assembly mod)
        {
            int removed = 0;
            foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            {
                HarmonyLib.Patches patches = Harmony.GetPatchInfo(method);
                if (patches == null) continue;
                foreach (var p in patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers).ToList())
                {
                    if (p.PatchMethod?.DeclaringType?.Assembly != mod) continue;
                    harmony.Unpatch(method, p.PatchMethod);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// Rewrites the argument through ref. A request is remembered as _otherLimit only if it is
        /// positive and differs from both the setting and the current maxPlayers, so re-applying
        /// the current value is not recorded. Example: setting 12, current 12, request 8 gives
        /// _otherLimit 8 and a target of 12. maxPlayersPhoton is only ever raised here. The notice
        /// is logged once per session.
        /// </summary>
        private static void SetMaxPlayersPrefix(GameManager __instance, ref int _target)
        {
            try
            {
                if (!ModConfig.MaxPlayersEnabled.Value) return; // vanilla lobby rules apply
                int mine = ModConfig.MaxPlayers.Value;
                if (_target != mine && _target > 0 && _target != __instance.maxPlayers)
                {
                    _otherLimit = _target;
                    if (!_noted) { _noted = true; Log.Info("Something asked for a player limit of " + _target + "; using LJ+ menu > Max Players (" + mine + ") instead."); }
                }
                if (__instance.maxPlayersPhoton < mine) __instance.maxPlayersPhoton = mine;
                _target = mine;
            }
            catch (Exception e) { Log.Debug("Max players override failed: " + e.Message); }
        }

        /// <summary>
        /// Goes through SetMaxPlayers, so the prefix above decides the final value.
        /// </summary>
        internal static void Apply()
        {
            if (!ModConfig.MaxPlayersEnabled.Value || GameManager.instance == null) return;
            try
            {
                GameManager.instance.SetMaxPlayers(ModConfig.MaxPlayers.Value);
                Log.Debug("Max players set to " + GameManager.instance.maxPlayers + ".");
            }
            catch (Exception e) { Log.Debug("Could not set max players: " + e); }
        }

        private const float SettleSeconds = 1.5f;
        private static float _applyAt = -1f;
        /// <summary>
        /// Runs the delayed apply first; while it is pending, the periodic check below waits.
        /// </summary>
        internal static void Tick()
        {
            // A setting change made as host is applied once it has settled.
            if (_applyAt > 0f)
            {
                if (UnityEngine.Time.unscaledTime < _applyAt) return;
                _applyAt = -1f;
                Apply();
            }
            if (UnityEngine.Time.unscaledTime < _next) return;
            _next = UnityEngine.Time.unscaledTime + 3f; // checked every 3 s
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (!ModConfig.MaxPlayersEnabled.Value || room == null || !PhotonNetwork.IsMasterClient || GameManager.instance == null) return;
                int mine = ModConfig.MaxPlayers.Value;
                // A room limit above the setting is accepted only when it equals the player count.
                // Example: setting 8 with 10 players expects 10, so it is not reset below the
                // players present.
                if (room.MaxPlayers != System.Math.Max(mine, room.PlayerCount) || GameManager.instance.maxPlayers != mine)
                {
                    Log.Debug("Room limit was " + room.MaxPlayers + "; set it back to Max Players (" + mine + ").");
                    Apply();
                }
                // Warns only when the room is full and this limit has not yet been warned about.
                // Watch clears _fullWarned on any setting change.
                if (room.PlayerCount < room.MaxPlayers || _fullWarned == room.MaxPlayers) return;
                _fullWarned = room.MaxPlayers;
                if (mine >= 20) Log.Info("Your lobby is full at the maximum of " + room.MaxPlayers
                    + " players. Full lobbies don't show in the server list until someone leaves.");
                else Log.Warn("Your lobby is full: " + room.PlayerCount + " players, and LJ+ menu > Max Players is "
                    + mine + ". Full lobbies don't show in the server list and refuse new players. Raise Max Players (up to 20) to let more in.");
                // At the 20-player ceiling the notice only informs and lasts 8 s; below it, it
                // suggests raising the limit and lasts 10 s.
                Menu.StatusOverlay.ShowNotice(L.F("Lobby full ({0}/{1}): " + (mine >= 20 ? "the most players allowed" : "raise LJ+ menu > Max Players to let more in"),
                    room.PlayerCount, room.MaxPlayers), mine >= 20 ? 8f : 10f);
            }
            catch (Exception e) { Log.Debug("Max players check failed: " + e.Message); }
        }
    }
}
