/*
 * Sets up the plugin: on Awake it binds the config and creates a hidden GameObject that survives
 * scene loads. Its Runner component drives the mod's per-frame ticks. Patch classes are applied in
 * namespace groups, and the Photon-dependent patches and listeners wait until PunGate raises
 * Initialised. Parts holds the Lobby Guard and Map Sync settings, and each entry goes through
 * Live, so its applier runs at bind time and again on every change; flipping the guard master
 * switch reruns every applier in that section. Coroutines started on the runner switch off
 * overlapping plugins after a delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using LateJoinPlus.Client;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Join;
using LateJoinPlus.Lobby;
using LateJoinPlus.MapSync;
using LateJoinPlus.Settings;
using UnityEngine;

namespace LateJoinPlus
{
    /// <summary>
    /// Owns the Lobby Guard and Map Sync config entries and pushes their values into the static
    /// flags of the guard and map-sync types. Appliers keeps one action per entry, so the master
    /// switch can recompute every flag that depends on it.
    /// </summary>
    internal static class Parts
    {
        /// <summary>
        /// These IDs serve two purposes: ImportOldBlockList uses the first to locate the old config
        /// file, and TakeOver uses both to look up the loaded plugins.
        /// </summary>
        internal const string LobbyGuardGuid = "brineno.repo.lobbyguard";
        internal const string MapSyncFixGuid = "brineno.repo.mapsyncfix";

        /// <summary>
        /// Master switch. Several appliers AND their own value with it when they run, so it must
        /// already be bound before any of them is registered.
        /// </summary>
        internal static ConfigEntry<bool> GuardEnabled;
        internal static ConfigEntry<bool> MapSyncEnabled;
        /// <summary>
        /// Keyed by entry, so registering the same entry again replaces its applier rather than
        /// adding a second one.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, Action> Appliers = new Dictionary<ConfigEntryBase, Action>();

        /// <summary>
        /// Order matters here: GuardEnabled is assigned first, because Live runs each applier
        /// immediately and those appliers read GuardEnabled.Value.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            GuardEnabled = cfg.Bind("Lobby Guard", "Enabled", true,
                "Lobby Guard on or off: blocks the known lobby-wrecking cheats (fake kicks, " +
                "host takeover, voice spam), logs every player's Steam ID, and blocks/bans " +
                "players on your block list. Applied live.");
            // The effective flag is the entry AND the master switch: with BlockHostHijack true and
            // Enabled false, HostHijack.Enabled ends up false.
            Live(cfg.Bind("Lobby Guard", "BlockHostHijack", true,
                    "Stay in the lobby when someone forcibly makes themselves host while the " +
                    "real host is still there (the game would send everyone to the main menu). " +
                    "As host: take the host role back and ban them."),
                v => HostHijack.Enabled = v && GuardEnabled.Value);
            Live(cfg.Bind("Lobby Guard", "VoiceGuard", true,
                    "Block voices that try to play through someone else's character, junk " +
                    "voice data (the giant emoji spam), and voice-only intruders who aren't " +
                    "in the game."),
                v => VoiceGuard.Enabled = v && GuardEnabled.Value);
            Live(cfg.Bind("Lobby Guard", "RevealSteamIds", true,
                    "Lobbies you host publish each player's Steam ID (checked by Photon's " +
                    "Steam login), so fake names and fake Steam IDs can be seen through and " +
                    "logged. LateJoinPlus moderators need this, so it stays on while LateJoinPlus " +
                    "moderation is on. Applies to the next lobby you host."),
                v => PublishIds.Enabled = v && GuardEnabled.Value);
            // Unlike the switches above, AutoBan and AutoAddToBlockList are copied as they stand,
            // without being ANDed with GuardEnabled.
            Live(cfg.Bind("Lobby Guard", "AutoBan", true,
                    "When you are the host, ban blocked players with the game's own ban " +
                    "(Photon's server removes them; a cheat can't ignore it)."),
                v => global::LateJoinPlus.Guard.Guard.AutoBan = v);
            Live(cfg.Bind("Lobby Guard", "AutoAddToBlockList", true,
                    "Add the Steam ID of anyone caught doing something a normal game never " +
                    "does to BlockedSteamIds, so they're blocked and banned on sight next time."),
                v => global::LateJoinPlus.Guard.Guard.AutoBlockAttackers = v);
            // This entry has no applier in Appliers; its own handler reloads the block list, and
            // ApplyGuardSwitch skips it.
            Guard.Guard.BlockedSteamIdsEntry = cfg.Bind("Lobby Guard", "BlockedSteamIds", "",
                "Steam IDs (17 digits, comma-separated) to block and, as host, ban as soon " +
                "as they join. Find someone's ID in the [Lobby Guard] lines of the log.");
            Guard.Guard.BlockedSteamIdsEntry.SettingChanged += (s, e) => Guard.Guard.ReloadBlockList();
            Live(cfg.Bind("Lobby Guard", "EnforceHeuristics", false,
                    "Also block (and as host ban) players caught by the guesswork checks " +
                    "below. Off = those are only logged."),
                v => global::LateJoinPlus.Guard.Guard.EnforceHeuristics = v);
            // The numeric entries carry an accepted range in their description (100–2000 here,
            // 30–300 for GhostSeconds), and the applier copies the current value straight into the
            // static.
            Live(cfg.Bind("Lobby Guard", "FloodMessagesPerSecond", 500,
                    new ConfigDescription("A player sending more network messages than this per second is flooding.",
                        new AcceptableValueRange<int>(100, 2000))),
                v => Firewall.FloodPerSecond = v);
            Live(cfg.Bind("Lobby Guard", "GhostSeconds", 90,
                    new ConfigDescription("A player in the lobby this long (while a level is running) without ever getting a character is a ghost.",
                        new AcceptableValueRange<int>(30, 300))),
                v => Watch.GhostSeconds = v);
            Live(cfg.Bind("Lobby Guard", "LockGameTools", false,
                    "In lobbies you host, GameTools switches itself off on everyone else's " +
                    "game (moderators too), as when a host's GameTools has Prohibit Others " +
                    "on. Only when you don't have GameTools yourself: with it, use its own " +
                    "Prohibit Others. Applied live."),
                v => GameToolsLock.Wanted = v && GuardEnabled.Value);
            Live(cfg.Bind("Lobby Guard", "OnlyStaffStart", false,
                    "In lobbies you host, only you and moderators you've given Truck & " +
                    "extract can start the truck, press the shop checkout, or press " +
                    "BigFriendlyButton's extraction button (to send or cancel an extraction; " +
                    "also its floor box for players without that mod). Anyone else is " +
                    "refused by your game, so it works on players without mods too (the button " +
                    "says no and they're made to let go). Anyone may still open extraction " +
                    "points. Applied live."),
                v => StartLock.Wanted = v && GuardEnabled.Value);
            // Two handlers end up on GuardEnabled: this one sets Guard.On, and the next reruns
            // every Lobby Guard applier so the ANDed flags follow the new master value.
            Live(GuardEnabled, v => Guard.Guard.On = v);
            GuardEnabled.SettingChanged += (s, e) => ApplyGuardSwitch(cfg);

            // The Map Sync section lies outside ApplyGuardSwitch's filter, so the guard master
            // switch has no effect on these two flags.
            MapSyncEnabled = cfg.Bind("Map Sync", "Enabled", true,
                "For players who have LateJoinPlus (or Map Sync Fix): as host, send the " +
                "exact list of rooms explored so far to anyone joining mid-level; when you " +
                "join someone else's game mid-level, uncover the rooms their host sends. " +
                "Players without mods get their map filled in by Late Join > " +
                "RevealMapForJoiners instead, whatever this is set to. Applied live.");
            Live(MapSyncEnabled, v => MapSync.MapSync.MapSyncEnabled = v);
            Live(cfg.Bind("Map Sync", "RevealAllRoomsWhenHostHasNoMod", false,
                    "When you join mid-level and the host doesn't run LateJoinPlus or Map " +
                    "Sync Fix (so it can't send its explored rooms), uncover every room on " +
                    "your map instead. This also shows rooms nobody has explored yet."),
                v => MapSync.MapSync.RevealAllFallback = v);

            // Runs last, once BlockedSteamIdsEntry is bound and its change handler attached, so
            // writing the merged list also triggers ReloadBlockList.
            ImportOldBlockList();
        }

        private static void ApplyGuardSwitch(ConfigFile cfg)
        {
            // The ConfigFile enumerates as definition/entry pairs; the filter matches on section
            // name, and LiveApply ignores any entry without an applier.
            foreach (var entry in cfg.Select(kv => kv.Value).Where(e => e.Definition.Section == "Lobby Guard"))
                LiveApply(entry);
        }

        /// <summary>
        /// The closure reads entry.Value only when it runs, so a rerun from ApplyGuardSwitch uses
        /// the current setting rather than the value at bind time.
        /// </summary>
        private static void Live<T>(ConfigEntry<T> entry, Action<T> apply)
        {
            Action run = () => apply(entry.Value);
            Appliers[entry] = run;
            run();
            entry.SettingChanged += (s, e) => run();
        }

        private static void LiveApply(ConfigEntryBase entry)
        {
            // An entry with no registered applier does nothing.
            if (Appliers.TryGetValue(entry, out var run)) run();
        }

        // People may be moving from their separate Lobby Guard mod: copy its block
        // list in once, so their Steam IDs survive.
        private static void ImportOldBlockList()
        {
            try
            {
                // The marker file records that the import has already happened. Once it exists,
                // later startups return at once; if the old file is missing, no marker is written
                // and the check repeats on the next startup.
                string file = System.IO.Path.Combine(Paths.ConfigPath, LobbyGuardGuid + ".cfg");
                string done = System.IO.Path.Combine(Paths.ConfigPath, Plugin.Guid + ".lobbyguard-imported");
                if (!System.IO.File.Exists(file) || System.IO.File.Exists(done)) return;
                // Picks the first line whose trimmed start is BlockedSteamIds and takes everything
                // after the first '='. For example, "BlockedSteamIds = 111, 222;333" splits on
                // comma, semicolon and space into 111, 222 and 333.
                string line = System.IO.File.ReadAllLines(file)
                    .FirstOrDefault(l => l.TrimStart().StartsWith("BlockedSteamIds", StringComparison.Ordinal));
                // With no matching line, line is null and eq becomes -1, so the method returns
                // without writing the marker.
                int eq = line?.IndexOf('=') ?? -1;
                if (eq < 0) return;
                var old = line.Substring(eq + 1)
                    .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                var mine = new HashSet<string>(Guard.Guard.BlockList);
                // Count with HashSet.Add counts only IDs that were new. With mine {111} and old
                // [111, 222, 222], added is 1.
                int added = old.Count(id => mine.Add(id));
                if (added > 0)
                {
                    // The list is rebuilt from the HashSet, so the stored order of IDs can differ
                    // from before.
                    Guard.Guard.BlockedSteamIdsEntry.Value = string.Join(",", mine);
                    GuardLog.Source.LogInfo($"[Lobby Guard] Copied {added} Steam ID(s) from the separate Lobby Guard's block list.");
                }
                // The marker is written even when nothing was added. An exception on any earlier
                // line skips it, so the import is tried again next startup.
                System.IO.File.WriteAllText(done, "");
            }
            catch (Exception e) { Log.Debug("Could not read the old Lobby Guard block list: " + e.Message); }
        }

        /// <summary>
        /// Applied from the Photon-initialised handler. Each class is patched on its own, so a
        /// class that fails to bind is logged and the rest still apply.
        /// </summary>
        internal static void ApplyPatches(Harmony harmony)
        {
            var list = new List<Type>
            {
                typeof(Firewall.OnEventPatch),
                typeof(HostHijack.MasterSwitchPatch),
                typeof(VoiceGuard.SpeakerPatch),
                typeof(Watch.EnteredPatch),
                typeof(CheatRpcFilter.ExecuteRpcPatch),
                typeof(StartLock.ShopCheckoutPatch),
                typeof(StartLock.ExtractButtonPatch),
                typeof(StartLock.TruckHoldPatch),
                typeof(PublishIds.CreatePatch),
                typeof(PublishIds.JoinOrCreatePatch),
                typeof(PublishIds.RandomOrCreatePatch),
                typeof(MapSync.MapSync.JoinedRoomPatch),
                typeof(MapSync.MapSync.JoinDetectPatch),
                typeof(MapSync.MapSync.LevelDonePatch),
                typeof(MapSync.MapSync.RemoteAvatarPatch),
            };
            int ok = 0;
            foreach (var t in list)
                try { harmony.CreateClassProcessor(t).Patch(); ok++; }
                catch (Exception e) { Log.Warn($"Patch {t.Name} could not be applied ({e.Message}). That part is disabled; everything else still works."); }
            // This line is logged whatever the success count, and reports the block-list size and
            // master state.
            GuardLog.Source.LogInfo($"Lobby Guard part loaded (block list: {Guard.Guard.BlockList.Count} Steam IDs, {(GuardEnabled.Value ? "on" : "off")}).");
            Log.Debug($"{ok} Lobby Guard / Map Sync patch(es) applied.");
        }

        // Called from LateJoinPlus's own runner once the game's Photon is up.
        internal static void Tick()
        {
            // Watch only updates while the master switch is on; the null check covers a tick
            // before Bind has assigned the entry.
            if (GuardEnabled != null && GuardEnabled.Value) Watch.Update();
        }

        // LateJoinPlus bundles these two mods, so the separate copies are switched off to
        // avoid two patches on the same code. Waits a few seconds for the other plugins
        // to have started first.
        internal static IEnumerator TakeOver()
        {
            // WaitForSeconds uses scaled game time, so the takeover starts about five seconds
            // after the coroutine begins.
            yield return new WaitForSeconds(5f);
            foreach (var (guid, name) in new[] { (LobbyGuardGuid, "Lobby Guard"), (MapSyncFixGuid, "Map Sync Fix") })
                try
                {
                    // A plugin that isn't loaded is skipped. Otherwise every Harmony patch
                    // registered under its GUID as Harmony ID is removed, and its MonoBehaviour is
                    // disabled so Unity stops calling its Update.
                    if (!Chainloader.PluginInfos.TryGetValue(guid, out var info)) continue;
                    Harmony.UnpatchID(guid);
                    if (info.Instance != null) info.Instance.enabled = false;
                    Log.Warn($"{name} is part of LateJoinPlus now, so the separate {name} was switched off. You can uninstall it.");
                }
                catch (Exception e) { Log.Warn($"Could not switch off the separate {name}: {e.Message}"); }
        }
    }

    /// <summary>
    /// Soft dependencies only affect load order; the plugin loads whether or not those plugins are
    /// present.
    /// </summary>
    [BepInPlugin(Guid, "LateJoinPlus", Version)]
    [BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ozoka.moreplayers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("zelofi.MorePlayers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Linkoid.Repo.RoboUnion", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony ID and as the prefix of the import marker file.
        /// </summary>
        internal const string Guid = "brineno.repo.latejoinplus";
        internal const string Version = "1.2.1";

        private Harmony _harmony;

        // Other moderation mods that are switched off while this one runs.
        private static readonly Dictionary<string, string> ModerationMods = new Dictionary<string, string>
        {
            ["RED.SharePermissions"]   = "another moderation mod",
        };

        // Other mods' own lobby-player lists, switched off while this one runs.
        private static readonly Dictionary<string, string> LobbyListMods = new Dictionary<string, string>
        {
            ["com.repo.kr.ShowMoreLobbyPlayers"] = "ShowMoreLobbyPlayers (kr_zhou)",
        };

        /// <summary>
        /// Keys are plugin GUIDs and values are display names; OtherLateJoinMods.TakeOver receives
        /// this table along with the two above.
        /// </summary>
        private static readonly Dictionary<string, string> Superseded = new Dictionary<string, string>
        {
            ["ozoka.latejoin"]          = "LateJoin (Ozoka Gaming)",
            ["chaos.holz.laterepo"]     = "LateRepo (Chaosholz)",
            ["laterepo.fix.runtime"]    = "LateRepo Fix (AST Studios)",
            ["jp.laterepo.introfix"]    = "LateRepo Intro Fix (CapackMods)",
            ["knightmike.latejoin"]     = "Late Join (knightmike)",
            ["zichen.latejoinnow"]      = "LateJoinNow (Zichen)",
            ["com.repo.latejoinfixed"]  = "LateJoinFixed (Scorpio)",
            ["rebateman.latejoin"]      = "Late Join (Rebateman)",
            ["repolatejoin.unified"]    = "LateJoin",
        };

        /// <summary>
        /// Logging is attached first so later steps can log. All config binds before the runner
        /// exists, so ticks see bound entries, and the Harmony instance is created before anything
        /// patches.
        /// </summary>
        private void Awake()
        {
            Log.Attach(Logger);
            ModConfig.Bind(Config);
            L.Bind(Config);
            Parts.Bind(Config);   // Lobby Guard + Map Sync settings, right with the rest
            PlayerLimit.Watch();

            Moderation.Hub.Init();

            // The per-frame runner that lives across scenes.
            var runnerObj = new GameObject("LateJoinPlus")
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            UnityEngine.Object.DontDestroyOnLoad(runnerObj);
            var runner = runnerObj.AddComponent<Runner>();
            JoinQueue.Attach(runner);
            SteamLobbyCheck.Attach(runner);

            _harmony = new Harmony(Guid);
            PlayerLimit.TakeOver(_harmony);
            // The namespace must match exactly, so classes in LateJoinPlus.Patches.Late are left
            // for the Photon handler below.
            int applied = ApplyPatches("LateJoinPlus.Patches");

            // Main menu: a LATE JOIN button, only when MenuLib is installed.
            if (Chainloader.PluginInfos.ContainsKey("nickklmao.menulib")) ApplySettingsMenu();
            else Log.Info("MenuLib isn't installed, so there's no LATE JOIN button in the main menu; the settings are in the config file (or REPOConfig).");

            // Take over from a separately installed Lobby Guard / Map Sync Fix.
            runner.StartCoroutine(Parts.TakeOver());

            runner.StartCoroutine(Moderation.AdminHub.NoteOtherAdminMod());

            // Switch off other late-join, moderation and lobby-list mods.
            runner.StartCoroutine(OtherLateJoinMods.TakeOver(Superseded));
            runner.StartCoroutine(OtherLateJoinMods.TakeOver(
                ModerationMods, moderationEntry: null, moderationPage: "moderation"));
            runner.StartCoroutine(OtherLateJoinMods.TakeOver(
                LobbyListMods, moderationEntry: null, moderationPage: "the lobby player list"));

            // Patches and listeners that need Photon to be up.
            PunGate.Initialised += () =>
            {
                // The late patch group, the Parts patches and the broadcast patch are all applied
                // inside this handler, once Photon is initialised.
                ApplyPatches("LateJoinPlus.Patches.Late");
                Parts.ApplyPatches(_harmony);

                // Patched separately with its own warning, so a failure here leaves the other late
                // patches in place.
                try { _harmony.CreateClassProcessor(typeof(SteamLobbyCheck.BroadcastPatch)).Patch(); }
                catch (Exception e) { Log.Warn($"Steam lobby broadcast patch could not be applied ({e.Message}). Invites may not work for everyone."); }
                Handshake.Listen();
                LevelSnapshot.Listen();
                Moderation.Hub.Listen();
            };

            foreach (var line in Banner()) Log.Info(line);
            Log.Info($"LateJoinPlus {Version} loaded. Late join " + (ModConfig.On ? "on" : "off") + ", debug logging " + (Log.DebugOn ? "on" : "off") + ".");
            Log.Debug($"{applied} patch group(s) applied before Photon start.");
        }

        // Kept out of the core patch set so a MenuLib/UI issue can't stop the rest
        // of the mod from loading.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplySettingsMenu()
        {
            // Settings.SettingsMenu is referenced only inside this method. With NoInlining, the
            // JIT resolves its types only when this method runs, and Awake calls it only when
            // MenuLib is present.
            try { Settings.SettingsMenu.Apply(_harmony, Config); }
            catch (Exception e) { Log.Warn("Could not add the LATE JOIN main menu button: " + e.Message); }
        }

        // Applies every patch class in one namespace. A patch class that can't bind to
        // the game is skipped on its own instead of losing the rest of its group.
        private int ApplyPatches(string ns)
        {
            Type[] types;
            try
            {
                // If GetTypes throws (for instance when some type in the assembly can't load), the
                // whole group is skipped and 0 is returned.
                types = typeof(Plugin).Assembly.GetTypes()
                    .Where(t => t.Namespace == ns && t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0)
                    .ToArray();
            }
            catch (Exception e) { Log.Error("Could not enumerate patch classes: " + e); return 0; }

            int ok = 0;
            foreach (var t in types)
            {
                // Each class is patched in its own try, so one class that fails leaves the others
                // applied.
                try { _harmony.CreateClassProcessor(t).Patch(); ok++; Log.Debug($"Applied patch group {t.Name}."); }
                catch (Exception e) { Log.Warn($"Patch group {t.Name} could not be applied ({e.GetType().Name}: {e.Message}). That feature is disabled; everything else still works."); }
            }
            return ok;
        }

        private static readonly string[] BannerArt =
        {
            @" _           _         ___       _      ______ _",
            @"| |         | |       |_  |     (_)     | ___ \ |",
            @"| |     __ _| |_ ___    | | ___  _ _ __ | |_/ / |_   _ ___",
            @"| |    / _` | __/ _ \   | |/ _ \| | '_ \|  __/| | | | / __|",
            @"| |___| (_| | ||  __/\__/ / (_) | | | | | |   | | |_| \__ \",
            @"\_____/\__,_|\__\___\____/ \___/|_|_| |_\_|   |_|\__,_|___/",
        };

        /// <summary>
        /// Pads to the given width and adds borders. width is passed by ref but never changed, and
        /// text longer than width is not cut, so that row comes out wider.
        /// </summary>
        private static string BannerLine(string text, ref int width)
        {
            return "| " + text.PadRight(width) + " |";
        }

        private static string BannerCenter(string text, ref int width)
        {
            // Half the spare space goes on the left and PadRight fills the rest: width 60 with
            // text of length 40 gives pad 10, then 10 spaces on the right. Text wider than width
            // gets pad 0.
            int pad = Math.Max(0, (width - text.Length) / 2);
            return BannerLine(new string(' ', pad) + text, ref width);
        }

        private static IEnumerable<string> Banner()
        {
            // The rule has width+2 '=' between two '+', so its length is width+4, matching "| " +
            // text + " |".
            int width = BannerArt.Max(l => l.Length);
            string rule = "+" + new string('=', width + 2) + "+";

            yield return rule;
            foreach (var line in BannerArt) yield return BannerLine(line, ref width);
            yield return BannerLine("", ref width);
            yield return BannerCenter($"v{Version}  -  join any time, no invisible rooms", ref width);
            yield return BannerCenter("Lobby Guard anti-cheat  -  by BrineNo", ref width);
            yield return rule;
        }

        // Update loop: drives the mod's per-frame work once Photon is up.
        private sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Two tiers of ticks: the first set runs once Photon is initialised, and the second
            /// needs PunGate.Ready as well. SettingsLink.Tick is a delegate that may be null, so it
            /// is invoked conditionally.
            /// </summary>
            private void Update()
            {
                if (PunGate.PhotonInitialised)
                {
                    Parts.Tick();
                    MissingRooms.Tick();
                    Handshake.Tick();
                    Moderation.Hub.Tick();
                    Moderation.CjkFont.Tick();
                    Moderation.AdminPanel.Tick();
                    SettingsLink.Tick?.Invoke();

                    if (PunGate.Ready)
                    {
                        InventoryGuard.TrackSpots();
                        LobbyGate.Tick();
                        SteamLobbyCheck.Tick();
                        RoomNamePrefix.Tick();
                        PlayerLimit.Tick();
                        PhotonCacheCleaner.Tick();
                        ModuleEstimate.Tick();
                        LevelSnapshot.Tick();
                        TruckHealBackup.Tick();
                    }
                }
            }

            /// <summary>
            /// Overlays are drawn whatever the Photon state, and Unity may call OnGUI several times
            /// per frame, once per GUI event.
            /// </summary>
            private void OnGUI()
            {
                Menu.StatusOverlay.Draw();
                Moderation.CallOverlay.Draw();
                Moderation.CallOverlay.DrawActions();
                Moderation.LoadingPlayers.Draw();
                Moderation.AdminPanel.Draw();
            }
        }
    }
}
