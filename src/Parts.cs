/*
 * Binds the Lobby Guard and Map Sync settings, keeps the live switches in those parts in step with
 * them, imports an old block list, applies the patch classes and switches off the separate
 * plugins' copies. Bind must run first, because it fills GuardEnabled and the Appliers table.
 * RestoreSettings, CheckRuntimeSwitches and the guard-switch handler read that table, and
 * ApplyPatches reads GuardEnabled.Value. Each setting passed to Live gets one closure that copies
 * its value to a switch when bound and on every change. Tick is the per-frame hook, and TakeOver
 * is a coroutine started on its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LateJoinPlus
{
    /// <summary>
    /// The kicker-blocker (what used to be the separate Lobby Guard) and Map Sync Fix,
    /// brought into LJ+. This file binds their settings, applies their patches and
    /// takes the hooks away from the old plugins' copies.
    /// </summary>
    internal static class Parts
    {
        /// <summary>
        /// Holds one closure for each setting passed to Live, keyed by its config entry.
        /// BlockedSteamIds is the only bound entry that never goes through Live, so it has no
        /// closure here. Binding the same entry through Live again would overwrite its slot rather
        /// than add a second one.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, Action> Appliers = new Dictionary<ConfigEntryBase, Action>();

        /// <summary>
        /// ImportOldBlockList builds the old config file name from the first GUID, and TakeOver
        /// looks up and unpatches both GUIDs.
        /// </summary>
        internal const string LobbyGuardGuid = "brineno.repo.lobbyguard";
        internal const string MapSyncFixGuid = "brineno.repo.mapsyncfix";

        /// <summary>
        /// GuardEnabled is bound before any Live call below because most appliers read
        /// GuardEnabled.Value. If it were bound later, the immediate first Run would dereference
        /// null.
        /// </summary>
        internal static ConfigEntry<bool> GuardEnabled;
        internal static ConfigEntry<bool> OnlyStaffStart;

        internal static ConfigEntry<bool> MapSyncEnabled;

        internal static void Bind(ConfigFile cfg)
        {
            GuardEnabled = cfg.Bind("Lobby Guard", "Enabled", true,
                "Lobby Guard on or off: blocks the known lobby-wrecking cheats (fake kicks, host takeover, voice spam), logs every player's Steam ID, and blocks/bans players on your block list. Applied live.");

            // A gated switch is on only when both its own setting and the master Enabled are true.
            // For example, BlockHostHijack true with Enabled false leaves HostHijack.Enabled
            // false, and turning Enabled back on re-runs this closure through ApplyGuardSwitch.
            Live(cfg.Bind("Lobby Guard", "BlockHostHijack", true,
                "Stay in the lobby when someone forcibly makes themselves host while the real host is still there (the game would send everyone to the main menu). As host: take the host role back and ban them."),
                v => Guard.HostHijack.Enabled = v && GuardEnabled.Value);
            Live(cfg.Bind("Lobby Guard", "BlockNameCopies", true,
                "Block and, as host, ban a player who joins with the name of your moderator, a protected player, a Steam friend or you, from a different Steam account (look-alike letters count). Also a second copy of a player who's here, when only the one already here was seen before. Applied live."),
                v => Guard.NameCopies.Enabled = v && GuardEnabled.Value);
            Live(cfg.Bind("Lobby Guard", "VoiceGuard", true,
                "Block voices that try to play through someone else's character, junk voice data (the giant emoji spam), and voice-only intruders who aren't in the game."),
                v => Guard.VoiceGuard.Enabled = v && GuardEnabled.Value);
            Live(cfg.Bind("Lobby Guard", "RevealSteamIds", true,
                "Lobbies you host publish each player's Steam ID (checked by Photon's Steam login), so fake names and fake Steam IDs can be seen through and logged. LateJoinPlus moderators need this, so it stays on while LateJoinPlus moderation is on. Applies to the next lobby you host."),
                v => Guard.PublishIds.Enabled = v && GuardEnabled.Value);
            // AutoBan, AutoAddToBlockList, EnforceHeuristics and the numeric limits are copied as
            // they are, not combined with Enabled, so they keep their values while the guard is
            // off.
            Live(cfg.Bind("Lobby Guard", "AutoBan", true,
                "When you are the host, ban blocked players with the game's own ban (Photon's server removes them; a cheat can't ignore it)."),
                v => Guard.Guard.AutoBan = v);
            Live(cfg.Bind("Lobby Guard", "AutoAddToBlockList", true,
                "Add the Steam ID of anyone caught doing something a normal game never does to BlockedSteamIds, so they're blocked and banned on sight next time."),
                v => Guard.Guard.AutoBlockAttackers = v);
            // BlockedSteamIds has no applier. Instead, any change moves its IDs into the stored
            // block list through MoveConfigBlocks, and Bind calls that once more at its end so a
            // value already in the file is handled at startup too.
            Guard.Guard.BlockedSteamIdsEntry = cfg.Bind("Lobby Guard", "BlockedSteamIds", "",
                "Steam IDs (17 digits, comma-separated) to add to your Block List. They're moved into the list when the game starts and this is emptied: the list is kept on this PC (LJ+ menu > Block List), not in the mod profile, so sharing a profile code doesn't share it.");
            Guard.Guard.BlockedSteamIdsEntry.SettingChanged += (_, __) => Guard.Guard.MoveConfigBlocks();
            Live(cfg.Bind("Lobby Guard", "EnforceHeuristics", false,
                "Also block (and as host ban) players caught by the guesswork checks below. Careful: a slow PC that takes over 90 seconds to load can look like a ghost and get banned. Off = those are only logged."),
                v => Guard.Guard.EnforceHeuristics = v);
            // AcceptableValueRange makes BepInEx clamp out-of-range values, so FloodPerSecond only
            // ever gets 100 to 2000. For example, 5000 in the file is applied as 2000. The other
            // ranged settings below work the same way.
            Live(cfg.Bind("Lobby Guard", "FloodMessagesPerSecond", 500,
                new ConfigDescription("A player sending more network messages than this per second is flooding.", new AcceptableValueRange<int>(100, 2000))),
                v => Guard.Firewall.FloodPerSecond = v);
            Live(cfg.Bind("Lobby Guard", "FloodKilobytesPerSecond", 100,
                new ConfigDescription("A player sending more data than this (KB a second) for about 3 seconds is flooding. When you host they're banned from this lobby, but not added to your block list. Players normally send about 15 KB a second.", new AcceptableValueRange<int>(50, 1000))),
                v => Guard.Firewall.FloodKilobytesPerSecond = v);
            Live(cfg.Bind("Lobby Guard", "ChatSpamGuard", true,
                "Your game ignores chat from one player past 3 messages a second (faster than anyone types), keeps the truck screen's text to a sensible length instead of letting it grow without limit, shortens chat messages over 300 characters, and ignores face expressions that don't exist. A chat-spam cheat froze whole lobbies this way. Normal chat is unchanged. Applied live."),
                v => Guard.ChatSpamGuard.Enabled = v && GuardEnabled.Value);
            Live(cfg.Bind("Lobby Guard", "RpcMessagesPerSecond", 250,
                new ConfigDescription("Maximum messages per RPC name from one player per second after loading settles. Excess messages are ignored; the host is exempt.", new AcceptableValueRange<int>(50, 2000))),
                v => Guard.Firewall.RpcPerSecond = v);
            Live(cfg.Bind("Lobby Guard", "OutgoingQueueCommands", 1024,
                new ConfigDescription("Host outgoing command backlog to watch. Three seconds of growth with a dominant incoming data flood removes that sender from this lobby.", new AcceptableValueRange<int>(256, 8192))),
                v => Guard.Firewall.OutgoingQueueCommands = v);
            Live(cfg.Bind("Lobby Guard", "HoldBackModOnlyObjects", true,
                "When you host, don't spawn objects that only exist in another mod, such as RepoCasino's casino. The game sends anyone without that mod back to the menu while a level loads. Turn this off only if everyone in your lobby has the same mods. Applied live."),
                v => Guard.ModOnlyObjects.Enabled = v && GuardEnabled.Value);
            Live(cfg.Bind("Lobby Guard", "GhostSeconds", 90,
                new ConfigDescription("A player in the lobby this long (while a level is running) without ever getting a character is a ghost.", new AcceptableValueRange<int>(30, 300))),
                v => Guard.Watch.GhostSeconds = v);
            Live(cfg.Bind("Lobby Guard", "LockGameTools", false,
                "In lobbies you host, GameTools switches itself off on everyone else's game (moderators too), as when a host's GameTools has Prohibit Others on. Only when you don't have GameTools yourself: with it, use its own Prohibit Others. Applied live."),
                v => Guard.GameToolsLock.Wanted = v && GuardEnabled.Value);
            // The assignment inside the argument stores the entry in OnlyStaffStart and passes
            // that same entry to Live.
            Live(OnlyStaffStart = cfg.Bind("Lobby Guard", "OnlyStaffStart", false,
                "In lobbies you host, only you and moderators you've given Truck & extract can start the truck, press the shop checkout, or press BigFriendlyButton's extraction button (to send or cancel an extraction; also its floor box for players without that mod). Anyone else is refused by your game, so it works on players without mods too (the button says no and they're made to let go). Anyone may still open extraction points. Applied live."),
                v => Guard.StartLock.Wanted = v && GuardEnabled.Value);
            // Live subscribes its handler here, before the one on the next line, and handlers run
            // in subscription order. On a change, Guard.On is set first, then ApplyGuardSwitch
            // re-runs every Lobby Guard applier, this one included.
            Live(GuardEnabled, v => Guard.Guard.On = v);
            GuardEnabled.SettingChanged += (_, __) => ApplyGuardSwitch(cfg);

            MapSyncEnabled = cfg.Bind("Map Sync", "Enabled", true,
                "For players who have LateJoinPlus (or Map Sync Fix): as host, send the exact list of rooms explored so far to anyone joining mid-level; when you join someone else's game mid-level, uncover the rooms their host sends. Players without mods get their map filled in by Late Join > RevealMapForJoiners instead, whatever this is set to. Applied live.");
            // The Map Sync entries sit outside the Lobby Guard section, so switching the guard
            // never re-runs them.
            Live(MapSyncEnabled, v => MapSync.MapSync.MapSyncEnabled = v);
            Live(cfg.Bind("Map Sync", "RevealAllRoomsWhenHostHasNoMod", false,
                "When you join mid-level and the host doesn't run LateJoinPlus or Map Sync Fix (so it can't send its explored rooms), uncover every room on your map instead. This also shows rooms nobody has explored yet."),
                v => MapSync.MapSync.RevealAllFallback = v);

            // Whether the block list was saved is read before MoveConfigBlocks runs. Only when it
            // was false are the old plugin's IDs imported and the block list saved.
            bool firstRun = !Guard.Guard.BlocksSaved;
            Guard.Guard.MoveConfigBlocks();
            if (firstRun)
            {
                ImportOldBlockList();
                Guard.Guard.SaveBlockList();
            }
        }

        // Re-applies every Lobby Guard setting when the guard is switched on or off.
        private static void ApplyGuardSwitch(ConfigFile cfg)
        {
            // Selects entries by section name, which also picks up Enabled and BlockedSteamIds.
            // LiveApply skips BlockedSteamIds because it has no applier, and Enabled's applier
            // just sets Guard.On to the same value again.
            foreach (var entry in cfg.Select(kv => kv.Value).Where(e => e.Definition.Section == "Lobby Guard"))
                LiveApply(entry);
        }

        /// <summary>
        /// Re-applies the saved value of every part setting to the live switches.
        /// </summary>
        internal static void RestoreSettings()
        {
            // The appliers do not depend on each other, since gated ones read GuardEnabled.Value
            // directly, so the dictionary's enumeration order does not matter.
            foreach (var apply in Appliers.Values) apply();
        }

        /// <summary>
        /// Checks the live switches against the saved settings. Adds a line to problems
        /// for each that differs and returns how many match.
        /// </summary>
        internal static int CheckRuntimeSwitches(List<string> problems)
        {
            // Looks up the saved value through the Appliers keys. Single throws unless exactly one
            // bool Lobby Guard entry has that key, so this needs Bind to have run.
            bool SavedBool(string key) =>
                Appliers.Keys.OfType<ConfigEntry<bool>>()
                    .Single(g => g.Definition.Section == "Lobby Guard" && g.Definition.Key == key).Value;
            var guardOn = GuardEnabled.Value;
            // Each tuple is a name, the live value and the expected value. Worked case: guard on,
            // BlockHostHijack saved false, HostHijack.Enabled true gives one problem line,
            // "HostHijack.Enabled should be False", and a return of 4 of the 5 checks. Hub.Enabled
            // is always expected to be true, whatever the settings.
            var checks = new[]
            {
                ("Hub.Enabled", Moderation.Hub.Enabled, true),
                ("Guard.On", Guard.Guard.On, guardOn),
                ("HostHijack.Enabled", Guard.HostHijack.Enabled, guardOn && SavedBool("BlockHostHijack")),
                ("VoiceGuard.Enabled", Guard.VoiceGuard.Enabled, guardOn && SavedBool("VoiceGuard")),
                ("PublishIds.Enabled", Guard.PublishIds.Enabled, guardOn && SavedBool("RevealSteamIds")),
            };
            foreach (var (name, actual, expected) in checks.Where(c => c.Item2 != c.Item3))
                problems.Add($"{name} should be {expected}");
            return checks.Count(c => c.Item2 == c.Item3);
        }

        /// <summary>
        /// Stores the closure, runs it at once so the switch matches the loaded value, then re-runs
        /// it on every SettingChanged. The closure reads entry.Value each time it is called, so
        /// RestoreSettings and LiveApply always apply the current saved value.
        /// </summary>
        private static void Live<T>(ConfigEntry<T> entry, Action<T> apply)
        {
            void Run() => apply(entry.Value);
            Appliers[entry] = Run;
            Run();
            entry.SettingChanged += (_, __) => Run();
        }

        private static void LiveApply(ConfigEntryBase entry)
        {
            // An entry that was never passed to Live has no applier and is ignored.
            if (Appliers.TryGetValue(entry, out var f)) f();
        }

        /// <summary>If the separate Lobby Guard was installed, copy its saved block list across once.</summary>
        private static void ImportOldBlockList()
        {
            try
            {
                // Paths.ConfigPath is the BepInEx config folder, and the file name is the old
                // plugin's GUID plus .cfg.
                var old = Path.Combine(Paths.ConfigPath, LobbyGuardGuid + ".cfg");
                if (!File.Exists(old)) return;
                // Takes the first line whose text after leading whitespace begins with the key, so
                // a line starting with # does not match. If no line matches, line is null, eq
                // becomes -1 and nothing is added.
                var line = File.ReadAllLines(old).FirstOrDefault(l =>
                    l.TrimStart().StartsWith("BlockedSteamIds", StringComparison.Ordinal));
                var eq = line?.IndexOf('=') ?? -1;
                if (eq >= 0)
                {
                    // For "BlockedSteamIds = 111, 222", the text after the first '=' is " 111,
                    // 222". Splitting on comma, semicolon and space with empties removed gives
                    // "111" and "222".
                    var added = Guard.Guard.AddToBlockListQuietly(
                        line.Substring(eq + 1).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    // Logs only when AddToBlockListQuietly reports at least one added ID.
                    if (added > 0)
                        Guard.GuardLog.Source.LogInfo($"[Lobby Guard] Copied {added} Steam ID(s) from the separate Lobby Guard's block list.");
                }
            }
            catch (Exception e)
            {
                // Any read or parse failure is logged at debug level only, so a missing or
                // unreadable old file never stops Bind.
                Core.Log.Debug("Could not read the old Lobby Guard block list: " + e.Message);
            }
        }

        /// <summary>Applies the Lobby Guard and Map Sync patches, in this order.</summary>
        internal static void ApplyPatches(Harmony harmony)
        {
            var parts = new List<Type>
            {
                typeof(Guard.Firewall.OnEventPatch),
                typeof(Guard.HostHijack.MasterSwitchPatch),
                typeof(Guard.HostHijack.ReplyPatch),
                typeof(Guard.VoiceGuard.SpeakerPatch),
                typeof(Guard.Watch.EnteredPatch),
                typeof(Guard.CheatRpcFilter.ExecuteRpcPatch),
                typeof(Guard.ModOnlyObjects.SpawnPatch),
                typeof(Guard.ModOnlyObjects.BufferPatch),
                typeof(Guard.StartLock.ShopCheckoutPatch),
                typeof(Guard.StartLock.ExtractButtonPatch),
                typeof(Guard.StartLock.TruckHoldPatch),
                typeof(Guard.PublishIds.CreatePatch),
                typeof(Guard.PublishIds.JoinOrCreatePatch),
                typeof(Guard.PublishIds.RandomOrCreatePatch),
                typeof(MapSync.MapSync.JoinedRoomPatch),
                typeof(MapSync.MapSync.JoinDetectPatch),
                typeof(MapSync.MapSync.LevelDonePatch),
                typeof(MapSync.MapSync.RemoteAvatarPatch),
            };
            var ok = 0;
            foreach (var t in parts)
            {
                // Each class is patched inside its own try, so a class that throws is skipped and
                // logged while the rest are still applied. ok counts only the classes that
                // succeeded.
                try { PatchRepair.ApplyClass(harmony, t); ok++; }
                catch (Exception ex) { Core.Log.Warn($"Patch {t.Name} could not be applied ({ex.Message}). That part is disabled; everything else still works."); }
            }
            // Reads GuardEnabled.Value, so ApplyPatches must run after Bind.
            Guard.GuardLog.Source.LogInfo($"Lobby Guard part loaded (block list: {Guard.Guard.BlockList.Count} Steam IDs, {(GuardEnabled.Value ? "on" : "off")}).");
            Core.Log.Debug(ok + " Lobby Guard / Map Sync patch(es) applied.");
        }

        /// <summary>Update-loop work of the parts.</summary>
        internal static void Tick()
        {
            // The null check lets Tick run before Bind without throwing. Watch.Update runs only
            // while the guard is on.
            if (GuardEnabled != null && GuardEnabled.Value) Guard.Watch.Update();
        }

        /// <summary>
        /// If the old plugins are installed, switch off their own copies (unpatch their
        /// harmony patches and disable their plugin behaviours) so LJ+ does the work.
        /// </summary>
        internal static IEnumerator TakeOver()
        {
            // The caller must start this as a coroutine. WaitForSeconds counts scaled game time,
            // and UnpatchID removes only the patches present when it runs.
            yield return new WaitForSeconds(5f);
            foreach (var (guid, mod) in new[] { (LobbyGuardGuid, "Lobby Guard"), (MapSyncFixGuid, "Map Sync Fix") })
            {
                // The try is per plugin, so a failure with one plugin still lets the other be
                // handled.
                try
                {
                    // A plugin the chainloader did not load is skipped without logging.
                    if (!Chainloader.PluginInfos.TryGetValue(guid, out var info)) continue;
                    // Removes every Harmony patch registered under that plugin's ID, then disables
                    // its plugin component so Unity stops calling its update callbacks.
                    Harmony.UnpatchID(guid);
                    if (info.Instance != null) info.Instance.enabled = false;
                    Core.Log.Warn(mod + " is part of LateJoinPlus now, so the separate " + mod + " was switched off. You can uninstall it.");
                }
                catch (Exception ex)
                {
                    Core.Log.Warn("Could not switch off the separate " + mod + ": " + ex.Message);
                }
            }
        }
    }
}
