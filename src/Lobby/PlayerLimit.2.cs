using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Menu;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Log = LateJoinPlus.Core.Log;

namespace LateJoinPlus.Lobby
{
    /// <summary>
    /// LateJoinPlus runs the game's player limit, up to 20. Mods that only change the limit (MorePlayers)
    /// have their patches switched off while Max Players is on, so the game's own room and Steam lobby
    /// code runs with LateJoinPlus's number.
    /// </summary>
    internal static class PlayerLimit
    {
        /// <summary>The limit something else asked for; switching Max Players on starts from at least that number.</summary>
        private static int _otherLimit;
        /// <summary>
        /// Room limit the host was last told about as full; 0 means not warned. Reset on any Max
        /// Players change so a new full lobby warns again.
        /// </summary>
        private static int _fullWarned;
        /// <summary>
        /// Only the first outside limit request is logged, so a mod that keeps asking doesn't flood
        /// the log.
        /// </summary>
        private static bool _noted;
        private static float _next;
        private const float SettleSeconds = 1.5f;
        /// <summary>
        /// Runs once per install: the marker file in the config folder stops it running again, so a
        /// user who later turns Max Players off stays off.
        /// </summary>
        internal static void MigrateOnce(ConfigFile cfg)
        {
            try
            {
                string done = System.IO.Path.Combine(Paths.ConfigPath, "brineno.latejoinplus.maxplayers-v2.done");
                if (System.IO.File.Exists(done)) return;
                if (!ModConfig.MaxPlayersEnabled.Value)
                {
                    int imported = OtherModLimit();
                    // An imported limit wins; otherwise a stored 6 (the game's default) becomes
                    // 10, and any other stored value is kept. Example: nothing imported, stored 6
                    // gives 10; stored 14 stays 14.
                    int value = imported > 0 ? imported : (ModConfig.MaxPlayers.Value == 6 ? 10 : ModConfig.MaxPlayers.Value);
                    // Clamped to 2..20, so an imported 40 becomes 20 and an imported 1 becomes 2.
                    ModConfig.MaxPlayers.Value = Math.Max(2, Math.Min(20, value));
                    ModConfig.MaxPlayersEnabled.Value = true;
                    Log.Info("Bigger lobbies are now part of LateJoinPlus: Max Players switched on at "
                        + ModConfig.MaxPlayers.Value + (imported > 0 ? " (MorePlayers' setting)." : ".") + " Change it in the LATE JOIN menu.");
                }
                // Written only after the settings change succeeded; an exception above skips it,
                // so the update is tried again on the next start.
                System.IO.File.WriteAllText(done, "Max Players settings updated once by LateJoinPlus 1.2.1.");
            }
            catch (Exception e) { Log.Debug("Max Players settings update skipped: " + e.Message); }
        }

        /// <summary>Biggest Max Players value off another player-limit mod's config file.</summary>
        private static int OtherModLimit()
        {
            int best = 0;
            // Each pair is a config file name and the key that file uses; the two mods spell the
            // key differently.
            foreach (var file in new[] { ("authorone.moreplayers.cfg", "Max Players"), ("authortwo.MorePlayers.cfg", "MaxPlayers") })
            {
                try
                {
                    string path = System.IO.Path.Combine(Paths.ConfigPath, file.Item1);
                    if (!System.IO.File.Exists(path)) continue;
                    foreach (string line in System.IO.File.ReadAllLines(path))
                    {
                        int eq = line.IndexOf('=');
                        // Only lines of the form "key = value" with this file's exact key count;
                        // comments and other keys are skipped.
                        if (eq <= 0 || line.Substring(0, eq).Trim() != file.Item2) continue;
                        // The largest number across both files wins, e.g. 12 and 16 give 16.
                        // Unparsable values are ignored, and 0 means none found.
                        if (int.TryParse(line.Substring(eq + 1).Trim(), out int n)) best = Math.Max(best, n);
                    }
                }
                catch { }
            }
            return best;
        }

        /// <summary>Apply the number immediately when the setting changes in the menu.</summary>
        internal static void Watch()
        {
            ModConfig.MaxPlayers.SettingChanged += delegate
            {
                _fullWarned = 0;
                // Many bindings change at once (reset, languages); the host sets the number once after they settle.
                if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) _applyAt = Time.unscaledTime + SettleSeconds;
                else Apply();
            };
            ModConfig.MaxPlayersEnabled.SettingChanged += delegate
            {
                _fullWarned = 0;
                // Stripping happens at most once per session (see StripLimitMods), so switching on
                // again later does nothing more.
                if (ModConfig.MaxPlayersEnabled.Value) StripLimitMods();
                if (ModConfig.MaxPlayersEnabled.Value && GameManager.instance != null)
                {
                    // If another player-limit mod is installed with a bigger number, start from that number.
                    int other = Math.Max(_otherLimit, GameManager.instance.maxPlayers);
                    // Only raises, never lowers: a user's bigger number is kept.
                    if (ModConfig.MaxPlayers.Value < other)
                    {
                        Log.Info("Max Players switched on: starting from the limit already in use (" + other + ") instead of " + ModConfig.MaxPlayers.Value + ".");
                        ModConfig.MaxPlayers.Value = other;
                        // Setting the value fires MaxPlayers.SettingChanged, which applies it;
                        // calling Apply here as well would apply twice.
                        return; // binding change re-applies
                    }
                }
                else if (!ModConfig.MaxPlayersEnabled.Value && GameManager.instance != null)
                {
                    // Put back the limit something else asked for, or the game's default.
                    GameManager.instance.SetMaxPlayers(_otherLimit > 0 ? _otherLimit : 6);
                    Log.Info("Max Players switched off: limit back to " + GameManager.instance.maxPlayers
                        + ". (A MorePlayers mod switched off at startup only comes back after a restart.)");
                    // Apply is skipped because it does nothing while Max Players is off.
                    return;
                }
                Apply();
            };
        }

        /// <summary>
        /// LateJoinPlus runs the game's player limit now, up to 20. Another mod's code (only ones known to
        /// change the limit) is taken back out while Max Players is on.
        /// </summary>
        internal static void TakeOver(Harmony harmony)
        {
            // Lowest priority: another mod's prefix still runs first and is corrected by this.
            try { harmony.Patch(AccessTools.Method(typeof(GameManager), "SetMaxPlayers"), prefix: new HarmonyMethod(typeof(PlayerLimit), nameof(SetMaxPlayersPrefix)) { priority = Priority.Last }); }
            catch (Exception e) { Log.Warn("Could not take over the max player setting (" + e.Message + "); another player-limit mod may change it."); }

            // Mods that only change the limit are switched off while Max Players is on; mods that do more
            // keep their other features.
            _harmony = harmony;
            // Only the SetMaxPlayers prefix above is installed; nothing of another mod is touched
            // while the feature is off, and _harmony is kept so switching on later can still
            // strip.
            if (!ModConfig.MaxPlayersEnabled.Value) return; // default: nothing changes for other setups
            StripLimitMods();
            foreach (string id in OtherLimitMods)
                if (Chainloader.PluginInfos.TryGetValue(id, out var info))
                    Log.Info(info.Metadata.Name + " is installed: LateJoinPlus Max Players (" + ModConfig.MaxPlayers.Value + ") is used instead of its player limit; its other features are untouched.");
        }

        /// <summary>
        /// Take the limit out of the mods that only set it, so the game's own limit handling runs instead
        /// of their limit code. Runs once, when Max Players is on.
        /// </summary>
        private static void StripLimitMods()
        {
            // _harmony is null until TakeOver ran; stripping before that would have nothing to
            // unpatch with.
            if (_stripped || _harmony == null) return;
            _stripped = true;
            foreach (string id in LimitOnlyMods)
                if (Chainloader.PluginInfos.TryGetValue(id, out var info) && info.Instance != null)
                {
                    int removed = Unpatch(_harmony, info.Instance.GetType().Assembly);
                    Log.Info(info.Metadata.Name + " is installed: LateJoinPlus Max Players (" + ModConfig.MaxPlayers.Value + ") takes over, so its " + removed + " patch(es) are switched off and the game's own room and Steam lobby code runs. You can uninstall it.");
                }
        }

        /// <summary>Remove every patch (prefix/postfix/transpiler/finalizer) that one mod's code registered.</summary>
        private static int Unpatch(Harmony harmony, Assembly mod)
        {
            int removed = 0;
            // Copied to a list because unpatching changes the set of patched methods while it is
            // walked.
            foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            {
                var patches = Harmony.GetPatchInfo(method);
                if (patches == null) continue;
                // All four patch kinds are collected into one list first, since Unpatch changes
                // the patch info being read.
                foreach (var patch in patches.Prefixes.Concat(patches.Postfixes).Concat(patches.Transpilers).Concat(patches.Finalizers).ToList())
                    if (patch.PatchMethod?.DeclaringType?.Assembly == mod)
                    {
                        harmony.Unpatch(method, patch.PatchMethod);
                        removed++;
                    }
            }
            return removed;
        }

        /// <summary>
        /// Replace the requested limit with Max Players, and raise Photon's room cap to match.
        /// </summary>
        private static void SetMaxPlayersPrefix(GameManager __instance, ref int _target)
        {
            try
            {
                // With Max Players off, the requested number passes through unchanged, including
                // another mod's.
                if (!ModConfig.MaxPlayersEnabled.Value) return;
                int wanted = ModConfig.MaxPlayers.Value;
                // Another mod sent a different number; LJ+ wins.
                if (_target != wanted && _target > 0 && _target != __instance.maxPlayers)
                {
                    _otherLimit = _target;
                    if (!_noted)
                    {
                        _noted = true;
                        Log.Info("Something asked for a player limit of " + _target + "; using LJ+ menu > Max Players (" + wanted + ") instead.");
                    }
                }
                // Photon's cap is only raised, never lowered, so a bigger cap set elsewhere is
                // kept.
                if (__instance.maxPlayersPhoton < wanted) __instance.maxPlayersPhoton = wanted;
                _target = wanted;
            }
            catch (Exception e) { Log.Debug("Max players override failed: " + e.Message); }
        }

        /// <summary>Apply the setting now.</summary>
        internal static void Apply()
        {
            if (!ModConfig.MaxPlayersEnabled.Value || GameManager.instance == null) return;
            try
            {
                GameManager.instance.SetMaxPlayers(ModConfig.MaxPlayers.Value);
                Core.Log.Debug("Max players set to " + GameManager.instance.maxPlayers + ".");
            }
            catch (Exception e) { Core.Log.Debug("Could not set max players: " + e); }
        }

        /// <summary>
        /// Keep the room limit on the chosen number while hosting, and tell the host once when the lobby is full.
        /// </summary>
        internal static void Tick()
        {
            // Waits for the delayed apply from Watch; until it fires, the checks below are skipped
            // too so they don't apply a value that is still changing.
            if (_applyAt > 0f)
            {
                if (Time.unscaledTime < _applyAt) return;
                _applyAt = -1f;
                Apply();
            }
            if (Time.unscaledTime < _next) return;
            // The room check runs at most every 3 s, not every frame.
            _next = Time.unscaledTime + 3f;
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (!ModConfig.MaxPlayersEnabled.Value || room == null || !PhotonNetwork.IsMasterClient || GameManager.instance == null) return;
                int want = ModConfig.MaxPlayers.Value;
                // The room may hold more players than Max Players after it was lowered; then the
                // expected cap is the player count, so e.g. 12 players with Max Players 10 expects
                // 12.
                if (room.MaxPlayers != Math.Max(want, room.PlayerCount) || GameManager.instance.maxPlayers != want)
                {
                    Core.Log.Debug("Room limit was " + room.MaxPlayers + "; set it back to Max Players (" + want + ").");
                    Apply();
                }
                // Warns once per cap: with 10/10 the warning shows once, and again only when the
                // cap changes or Max Players is edited.
                if (room.PlayerCount < room.MaxPlayers || _fullWarned == room.MaxPlayers) return;
                _fullWarned = room.MaxPlayers;
                // At 20 nothing can be raised, so the notice only says the lobby is full.
                if (want >= 20)
                {
                    Core.Log.Info("Your lobby is full at the maximum of " + room.MaxPlayers
                        + " players. Full lobbies don't show in the server list until someone leaves.");
                    StatusOverlay.ShowNotice(Core.L.F("Lobby full ({0}/{1}): the most players allowed", room.PlayerCount, room.MaxPlayers), 8f);
                }
                else
                {
                    Core.Log.Warn("Your lobby is full: " + room.PlayerCount + " players, and LJ+ menu > Max Players is " + want
                        + ". Full lobbies don't show in the server list and refuse new players. Raise Max Players (up to 20) to let more in.");
                    StatusOverlay.ShowNotice(Core.L.F("Lobby full ({0}/{1}): raise LJ+ menu > Max Players to let more in", room.PlayerCount, room.MaxPlayers), 10f);
                }
            }
            catch (Exception e) { Core.Log.Debug("Max players check failed: " + e.Message); }
        }

        /// <summary>Other mods that only change the player limit; their patches are switched off while Max Players is on.</summary>
        private static readonly string[] LimitOnlyMods = { "authorone.moreplayers", "authortwo.MorePlayers" };

        /// <summary>Other mods that change the limit, but do other things too: nothing of theirs is changed.</summary>
        private static readonly string[] OtherLimitMods = { "authorthree.Repo.RoboUnion" };
        private static Harmony _harmony;
        private static bool _stripped;
        private static float _applyAt = -1f;
    }
}
