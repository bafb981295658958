/*
 * Runs as a BepInEx plugin that, unless the user chose to keep a conflicting mod, binds its
 * settings, creates a hidden runner object and applies Harmony patches in two waves. The first
 * wave is the LateJoinPlus.Patches namespace at start-up. The second is LateJoinPlus.Patches.Late
 * plus extra groups, applied once Photon reports it is initialised. The runner's Update and OnGUI
 * drive the per-frame work, split into tiers by Photon state. ResumePhoton is reached through
 * PunGate.Initialised and PatchRepair.RestoreListeners; its _photonSetup flag limits the late wave
 * to a single successful run, while listeners are re-registered on every call. Report gathers
 * counters from elsewhere in the mod and logs them per level and per session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using Facepunch.Steamworks;
using HarmonyLib;
using LateJoinPlus.Client;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Lobby;
using LateJoinPlus.Join;
using LateJoinPlus.Menu;
using LateJoinPlus.Moderation;
using LateJoinPlus.Settings;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus
{
    /// <summary>
    /// Soft dependencies let the plugin load without these mods, but if they are present BepInEx
    /// loads them first.
    /// </summary>
    [BepInPlugin(Guid, "LateJoinPlus", Version)]
    [BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ozoka.moreplayers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("zelofi.MorePlayers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Linkoid.Repo.RoboUnion", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony instance id in StartEnabled.
        /// </summary>
        internal const string Guid = "brineno.repo.latejoinplus";
        internal const string Version = "1.2.2";
        /// <summary>
        /// Created only in StartEnabled. ResumePhoton and ApplySettingsMenu dereference it with !,
        /// so they must not run before StartEnabled, which is also where they get wired up.
        /// </summary>
        private Harmony? _harmony;
        /// <summary>
        /// Becomes true only after the late patch wave has finished, so later ResumePhoton calls
        /// skip straight to the listeners.
        /// </summary>
        private bool _photonSetup;

        // Lobby-list tools that work together with this mod.
        private static readonly Dictionary<string, string> LobbyListMods = new Dictionary<string, string>
        {
            { "com.repo.kr.ShowMoreLobbyPlayers", "ShowMoreLobbyPlayers (mo_lin)" },
        };

        /// <summary>
        /// Rebuilt from ModConfig.Conflicts on every read. The Guids there must be distinct, since
        /// ToDictionary rejects repeated keys.
        /// </summary>
        private static Dictionary<string, string> ModerationMods =>
            ModConfig.Conflicts.ToDictionary(e => e.Guid, e => e.Name);

        // Mods that do the same job on their own.
        private static readonly Dictionary<string, string> Superseded = new Dictionary<string, string>
        {
            { "nolra.latejoin", "LateJoin (Nolra)" },
            { "brindle.wick.laterepo", "LateRepo (Brindlewick)" },
            { "laterepo.fix.runtime", "LateRepo Fix (Fenmark Labs)" },
            { "jp.laterepo.introfix", "LateRepo Intro Fix (Quillworks)" },
            { "harbortom.latejoin", "Late Join (harbortom)" },
            { "yulan.latejoinnow", "LateJoinNow (Yulan)" },
            { "com.repo.latejoinfixed", "LateJoinFixed (Corvid)" },
            { "tallowby.latejoin", "Late Join (Tallowby)" },
            { "repolatejoin.unified", "LateJoin" },
        };

        private void Awake()
        {
            // Attached first so every later step, including the disabled path, can log.
            Log.Attach(Logger);
            ModConfig.BindConflicts(Config);

            // Keeping any conflicting mod turns the whole plugin off: no runner, no patches, only
            // a notice component and a log line.
            if (ModConfig.KeptConflicts.Length > 0)
            {
                L.Bind(Config);
                Logger.LogInfo("LateJoinPlus is off: you chose to keep " +
                               string.Join(", ", ModConfig.KeptConflicts.Select(e => e.Name)) +
                               ". Late joining stays off too.");
                gameObject.AddComponent<OffNotice>();
                return;
            }

            StartEnabled();
        }

        /// <summary>
        /// NoInlining keeps this body a separate JIT unit, so the many types it references are
        /// resolved only when it is actually called, not when Awake is compiled for the disabled
        /// path.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartEnabled()
        {
            var stopWatch = Stopwatch.StartNew();
            // Settings are bound before anything reads them; ModConfig.On and Log.DebugOn are
            // printed at the end of this method.
            ModConfig.Bind(Config);
            L.Bind(Config);
            Parts.Bind(Config);
            PlayerLimit.Watch();
            Hub.Init();

            // HideAndDontSave plus DontDestroyOnLoad keeps the runner out of the hierarchy and
            // alive across scene loads, so its Update and OnGUI keep running for the whole game.
            var runnerObject = new GameObject("LateJoinPlus") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(runnerObject);
            var runner = runnerObject.AddComponent<Runner>();
            runnerObject.AddComponent<ConsoleGuardNames>();
            JoinQueue.Attach(runner);
            // Gives PatchRepair a way to ask whether the conflict popup is still open while its
            // start-up check runs as a coroutine on the runner.
            PatchRepair.Waiting = () => ConflictPopup.IsOpen;
            runner.StartCoroutine(PatchRepair.CheckAfterStartup());
            SteamLobbyCheck.Attach(runner);

            _harmony = new Harmony(Guid);

            // Callback for PatchRepair. It restores settings and the hub's runtime state, and
            // re-adds the menu button under the same plugin-present check as the first time.
            PatchRepair.RestoreRuntime = () =>
            {
                Parts.RestoreSettings();
                Hub.RestoreOwnRuntime();
                if (Chainloader.PluginInfos.ContainsKey("nickklmao.menulib")) ApplySettingsMenu();
            };
            // Because _photonSetup stays true after the first success, a restore only re-registers
            // the Photon listeners and does not re-apply the late patches.
            PatchRepair.RestoreListeners = ResumePhoton;
            PlayerLimit.TakeOver(_harmony);

            // The count is only used for the debug line below.
            int early = ApplyPatches("LateJoinPlus.Patches");
            if (Chainloader.PluginInfos.ContainsKey("nickklmao.menulib")) ApplySettingsMenu();
            else Log.Info("MenuLib isn't installed, so there's no LATE JOIN button in the main menu; the settings are in the config file (or REPOConfig).");
            runner.StartCoroutine(Parts.TakeOver());
            runner.StartCoroutine(AdminHub.NoteOtherAdminMod());
            runner.StartCoroutine(KeyClashes.LogLater());
            // Three separate take-over passes: other late-join mods, the moderation mods listed in
            // the config conflicts, and lobby-list tools.
            runner.StartCoroutine(OtherLateJoinMods.TakeOver(Superseded));
            runner.StartCoroutine(OtherLateJoinMods.TakeOver(ModerationMods, null,
                "moderation", null));
            runner.StartCoroutine(OtherLateJoinMods.TakeOver(LobbyListMods, null,
                "the lobby player list", null));
            // Later Photon initialisations call ResumePhoton, which itself checks
            // PunGate.PhotonInitialised before doing anything.
            PunGate.Initialised += ResumePhoton;

            // The banner rows are logged one by one, so each row keeps its own log prefix.
            foreach (var line in Banner()) Log.Info(line);
            Log.Info("LateJoinPlus " + Version + " loaded. Late join " + (ModConfig.On ? "on" : "off") + ", debug logging " + (Log.DebugOn ? "on" : "off") + ".");
            Log.Debug(early + " patch group(s) applied before Photon start.");
            Log.Info("Timing: start-up took " + stopWatch.ElapsedMilliseconds + " ms.");
        }

        private void ResumePhoton()
        {
            // Nothing here may run until Photon is initialised, because the late patches and
            // listeners depend on it.
            if (!PunGate.PhotonInitialised) return;

            // _photonSetup is set only after every step below returns. If Parts.ApplyPatches
            // throws, the flag stays false, the listeners are not reached, and the next call runs
            // this whole block again.
            if (!_photonSetup)
            {
                var stopWatch = Stopwatch.StartNew();
                ApplyPatches("LateJoinPlus.Patches.Late");
                Parts.ApplyPatches(_harmony!);
                try
                {
                    // Has its own try so that a failed broadcast patch costs only Steam invites,
                    // not the Listen calls that follow.
                    PatchRepair.ApplyClass(_harmony!, typeof(SteamLobbyCheck.BroadcastPatch));
                }
                catch (Exception exception)
                {
                    Log.Warn("Steam lobby broadcast patch could not be applied (" + exception.Message +
                             "). Invites may not work for everyone.");
                }
                Log.Info("Timing: late patches took " + stopWatch.ElapsedMilliseconds + " ms.");
                _photonSetup = true;
            }

            // These run on every call, including restores from PatchRepair, not only the first
            // time.
            Handshake.Listen();
            LevelSnapshot.Listen();
            Hub.Listen();
        }

        /// <summary>
        /// Kept out of line so SettingsMenu is only resolved when this runs. Both callers first
        /// check that the menu plugin is loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplySettingsMenu()
        {
            try
            {
                // A failure here only loses the main-menu button; the settings stay reachable
                // through the config file.
                SettingsMenu.Apply(_harmony!, Config);
            }
            catch (Exception exception)
            {
                Log.Warn("Could not add the LATE JOIN main menu button: " + exception.Message);
            }
        }

        /// <summary>Applies every Harmony patch class in the given namespace and returns how many were applied.</summary>
        private int ApplyPatches(string ns)
        {
            Type[] types;
            // GetTypes throws ReflectionTypeLoadException when some classes fail to load. Its
            // Types array then holds null in their slots, which are filtered out so the remaining
            // types can still be patched.
            try { types = typeof(Plugin).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException exception)
            {
                types = exception.Types.Where(t => t != null).ToArray()!;
                // A class which fails to load must not cost the working ones their patches.
                Log.Warn("Some of LateJoinPlus's classes couldn't be loaded (" +
                         (exception.LoaderExceptions?.FirstOrDefault()?.Message ?? exception.Message) +
                         "); applying the rest.");
            }
            catch (Exception exception)
            {
                // Any other failure means no group in this namespace is applied, and the method
                // reports 0.
                Log.Error("Could not enumerate patch classes: " + exception);
                return 0;
            }
            var groups = new List<Type>();
            foreach (var type in types)
            {
                // A single odd group shouldn't cost every other group its patches.
                try
                {
                    // The namespace must match exactly and ordinally. With ns =
                    // "LateJoinPlus.Patches", classes in "LateJoinPlus.Patches.Late" are not
                    // picked, which keeps the two waves apart.
                    if (string.Equals(type.Namespace, ns, StringComparison.Ordinal)
                        && type.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), true).Length > 0)
                        groups.Add(type);
                }
                catch (Exception exception)
                {
                    Log.Warn("Patch group " + type.Name + " could not be read (" + exception.GetType().Name + ": " +
                             exception.Message + "). That feature is disabled; everything else still works.");
                }
            }
            int ok = 0;
            foreach (var group in groups.ToArray())
            {
                try
                {
                    // Each group is applied in its own try and counted only on success. With 5
                    // groups where one throws, the method returns 4.
                    PatchRepair.ApplyClass(_harmony!, group);
                    ok++;
                    Log.Debug("Applied patch group " + group.Name + ".");
                }
                catch (Exception exception)
                {
                    Log.Warn("Patch group " + group.Name + " could not be applied (" + exception.GetType().Name + ": " +
                             exception.Message + "). That feature is disabled; everything else still works.");
                }
            }
            return ok;
        }

        /// <summary>
        /// Lives on the hidden persistent object and keeps SafeLogging told whether a runner
        /// exists. On quit or destroy it clears that state and forces a final flush.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            private void Awake() => SafeLogging.RunnerExists = true;
            private void OnApplicationQuit() { SafeLogging.RunnerExists = false; SafeLogging.Flush(true); }
            private void OnDestroy() { SafeLogging.RunnerExists = false; SafeLogging.Flush(true); }

            /// <summary>
            /// Runs in three tiers. The first three calls run every frame and swallow errors
            /// silently; the next three run every frame and report errors. The Photon tier runs
            /// once PunGate.PhotonInitialised is true, and the innermost tier needs PunGate.Ready
            /// as well.
            /// </summary>
            private void Update()
            {
                // Separate guards so a fault in one doesn't suppress the others.
                try { CheatRpcFilter.TrimWindows(); } catch { }
                try { GuardLog.Flush(); } catch { }
                try { ConsoleGuard.Tick(); } catch { }
                try { BugReportLogs.Tick(); } catch (Exception exception) { PhoneErrors.Report("Moderation.BugReportLogs.Tick", exception); }
                try { ConflictPopup.Tick(); } catch (Exception exception) { PhoneErrors.Report("Moderation.ConflictPopup.Tick", exception); }
                try { ModSwitch.Tick(); } catch (Exception exception) { PhoneErrors.Report("Moderation.ModSwitch.Tick", exception); }
                // This tier stays idle until Photon is initialised.
                if (PunGate.PhotonInitialised)
                {
                    try { Parts.Tick(); } catch (Exception exception) { PhoneErrors.Report("Parts.Tick", exception); }
                    try { MissingRooms.Tick(); } catch (Exception exception) { PhoneErrors.Report(nameof(MissingRooms) + ".Tick", exception); }
                    try { Handshake.Tick(); } catch (Exception exception) { PhoneErrors.Report("Handshake.Tick", exception); }
                    try { Hub.Tick(); } catch (Exception exception) { PhoneErrors.Report("Moderation.Hub.Tick", exception); }
                    try { CjkFont.Tick(); } catch (Exception exception) { PhoneErrors.Report("Moderation.CjkFont.Tick", exception); }
                    try { AdminPanel.Tick(); } catch (Exception exception) { PhoneErrors.Report("Moderation.AdminPanel.Tick", exception); }
                    try { CallPhone.Tick(); } catch (Exception exception) { PhoneErrors.Report("CallPhone.Tick", exception); }
                    try { SettingsLink.Tick?.Invoke(); } catch (Exception exception) { PhoneErrors.Report("Settings.SettingsLink.Tick?.Invoke", exception); }
                    // These steps also need PunGate.Ready, not just Photon initialisation.
                    if (PunGate.Ready)
                    {
                        try { InventoryGuard.TrackSpots(); } catch (Exception exception) { PhoneErrors.Report(nameof(LateJoinPlus) + "." + nameof(LateJoinPlus.Join) + "." + nameof(LateJoinPlus.Join.InventoryGuard) + ".TrackSpots", exception); }
                        try { LobbyGate.Tick(); } catch (Exception exception) { PhoneErrors.Report("LobbyGate.Tick", exception); }
                        try { SteamLobbyCheck.Tick(); } catch (Exception exception) { PhoneErrors.Report("SteamLobbyCheck.Tick", exception); }
                        try { RoomNamePrefix.Tick(); } catch (Exception exception) { PhoneErrors.Report("RoomNamePrefix.Tick", exception); }
                        try { PlayerLimit.Tick(); } catch (Exception exception) { PhoneErrors.Report("PlayerLimit.Tick", exception); }
                        try { PhotonCacheCleaner.Tick(); } catch (Exception exception) { PhoneErrors.Report("PhotonCacheCleaner.Tick", exception); }
                        try { ModuleEstimate.Tick(); } catch (Exception exception) { PhoneErrors.Report("ModuleEstimate.Tick", exception); }
                        try { LevelSnapshot.Tick(); } catch (Exception exception) { PhoneErrors.Report("LevelSnapshot.Tick", exception); }
                        try { TruckHealBackup.Tick(); } catch (Exception exception) { PhoneErrors.Report("TruckHealBackup.Tick", exception); }
                    }
                }
            }

            private void OnGUI()
            {
                // These six draws share one try, so an exception in one skips the rest of them for
                // that frame only.
                try
                {
                    StatusOverlay.Draw();
                    CallOverlay.Draw();
                    CallOverlay.DrawActions();
                    LoadingPlayers.Draw();
                    StuckReport.Draw();
                    AdminPanel.Draw();
                }
                catch (Exception exception) { PhoneErrors.Report("Phone draw prerequisites", exception); }
                // The call phone draws in its own try, so it still shows when one of the overlays
                // above fails.
                try { CallPhone.Draw(); }
                catch (Exception exception) { PhoneErrors.Report("CallPhone.Draw", exception); }
                // Drawn last so nothing else can sit over it.
                ConflictPopup.Draw();
            }
        }

        /// <summary>Widest line fits the box; everything padded to it.</summary>
        private struct Frame { public int width; }

        /// <summary>
        /// Pads the text to the frame width and adds "| " and " |", giving rows of width + 4
        /// characters. PadRight leaves longer text unchanged, so it is not cut.
        /// </summary>
        private static string Line(string text, ref Frame frame)
        {
            return "| " + text.PadRight(frame.width) + " |";
        }

        /// <summary>
        /// Left padding is half the spare room, rounded down and never negative. With width 60 and
        /// a 40-character text, pad = 10, and Line then fills the remaining 10 on the right.
        /// </summary>
        private static string Centered(string text, ref Frame frame)
        {
            int pad = Math.Max(0, (frame.width - text.Length) / 2);
            return Line(new string(' ', pad) + text, ref frame);
        }

        /// <summary>
        /// The escaped backslashes count as one character each, so Length matches the printed
        /// width.
        /// </summary>
        private static readonly string[] BannerArt =
        {
            " _           _         ___       _      ______ _",
            "| |         | |       |_  |     (_)     | ___ \\ |",
            "| |     __ _| |_ ___    | | ___  _ _ __ | |_/ / |_   _ ___",
            "| |    / _` | __/ _ \\   | |/ _ \\| | '_ \\|  __/| | | | / __|",
            "| |___| (_| | ||  __/\\__/ / (_) | | | | | |   | | |_| \\__ \\",
            "\\_____/\\__,_|\\__\\___\\____/ \\___/|_|_| |_\\_|   |_|\\__,_|___/",
        };

        /// <summary>
        /// An iterator: the rows are built only as the caller walks through them.
        /// </summary>
        private static IEnumerable<string> Banner()
        {
            // The frame width comes from the longest art row, so the art is never padded past its
            // own widest line.
            var frame = new Frame { width = BannerArt.Max(l => l.Length) };
            // '+' plus width + 2 '=' signs plus '+' gives width + 4 characters, the same as each
            // Line row.
            string border = "+" + new string('=', frame.width + 2) + "+";
            yield return border;
            foreach (var art in BannerArt) yield return Line(art, ref frame);
            yield return Line("", ref frame);
            yield return Centered("v" + Version + "  -  join any time, no invisible rooms", ref frame);
            yield return Centered("Lobby Guard anti-cheat  -  by BrineNo", ref frame);
            yield return border;
        }
    }

    /// <summary>Counted during play and written to the log when the next level starts, when the player is back out of a room, or when the game quits.</summary>
    internal static class Report
    {
        /// <summary>
        /// Joins are counted only by the master client in a room; every other counter is counted
        /// unconditionally.
        /// </summary>
        private static bool Hosting => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

        /// <summary>
        /// One bucket of counters, used both for the current level and for the running session.
        /// </summary>
        private sealed class Counts
        {
            internal int Joins, WithMod, Loaded, LeftEarly, Stuck, MapReveals, RoomsRevealed, ExtractionOpened, ExtractionSkipped, SoftlocksPrevented, AutoPressesIgnored, Blocked, Banned, SlowSteps, SteamRebuilt, SteamResent, CheatsIgnored;
            /// <summary>
            /// Merged by maximum rather than summed, both in Add and in SlowStep.
            /// </summary>
            internal double SlowestStepMs;
            internal readonly List<float> LoadSeconds = new List<float>();

            /// <summary>
            /// Sums every counter, keeps the larger slowest step, and appends the load times, so
            /// averages are taken over all loads rather than over per-level averages.
            /// </summary>
            internal void Add(Counts other)
            {
                Joins += other.Joins; WithMod += other.WithMod; Loaded += other.Loaded; LeftEarly += other.LeftEarly;
                Stuck += other.Stuck; MapReveals += other.MapReveals; RoomsRevealed += other.RoomsRevealed;
                ExtractionOpened += other.ExtractionOpened; ExtractionSkipped += other.ExtractionSkipped;
                SoftlocksPrevented += other.SoftlocksPrevented; AutoPressesIgnored += other.AutoPressesIgnored;
                Blocked += other.Blocked; Banned += other.Banned; CheatsIgnored += other.CheatsIgnored;
                SlowSteps += other.SlowSteps; SlowestStepMs = Math.Max(SlowestStepMs, other.SlowestStepMs);
                SteamRebuilt += other.SteamRebuilt; SteamResent += other.SteamResent;
                LoadSeconds.AddRange(other.LoadSeconds);
            }

            /// <summary>
            /// Only the counters listed here make a bucket non-empty. A bucket with just Loaded,
            /// Stuck or MapReveals counts as empty, and Flush skips it.
            /// </summary>
            internal bool Empty => Joins == 0 && Blocked == 0 && Banned == 0 && SoftlocksPrevented == 0 && SlowSteps == 0
                                   && SteamRebuilt == 0 && SteamResent == 0 && CheatsIgnored == 0;
        }

        /// <summary>
        /// Replaced with a fresh bucket at each level start after being merged into Session.
        /// </summary>
        private static Counts _level = new Counts();
        private static Counts Session = new Counts();
        /// <summary>
        /// Read at level start and printed when that level is flushed at the next start; null
        /// prints as "?".
        /// </summary>
        private static string? _levelName;
        /// <summary>
        /// Counts only non-empty levels merged since the last session report.
        /// </summary>
        private static int _levels;
        /// <summary>
        /// Makes sure the quit handler is subscribed only once.
        /// </summary>
        private static bool _quitHooked;

        internal static void Joined() { if (Hosting) _level.Joins++; }

        internal static void Loaded(float seconds, bool withMod)
        {
            _level.Loaded++;
            _level.LoadSeconds.Add(seconds);
            if (withMod) _level.WithMod++;
        }

        internal static void LeftEarly() { _level.LeftEarly++; }
        internal static void Stuck() { _level.Stuck++; }
        /// <summary>
        /// Never goes below zero, even if NotStuck is called more often than Stuck.
        /// </summary>
        internal static void NotStuck() { if (_level.Stuck > 0) _level.Stuck--; }
        internal static void MapRevealed(int rooms) { _level.MapReveals++; _level.RoomsRevealed += rooms; }
        internal static void ExtractionOpened() { _level.ExtractionOpened++; }
        internal static void ExtractionSkipped() { _level.ExtractionSkipped++; }
        internal static void SoftlockPrevented() { _level.SoftlocksPrevented++; }
        internal static void AutoPressIgnored() { _level.AutoPressesIgnored++; }
        internal static void Blocked() { _level.Blocked++; }
        internal static void Banned() { _level.Banned++; }
        internal static void CheatIgnored() { _level.CheatsIgnored++; }
        internal static void SteamLobbyRebuilt() { _level.SteamRebuilt++; }
        internal static void SteamLobbyResent() { _level.SteamResent++; }
        internal static void SlowStep(double ms) { _level.SlowSteps++; _level.SlowestStepMs = Math.Max(_level.SlowestStepMs, ms); }

        /// <summary>
        /// The order matters. The ending level is flushed under the name saved at its start and
        /// merged into Session before the bucket and name are replaced.
        /// </summary>
        internal static void LevelStarting()
        {
            HookQuit();
            Flush("Level '" + (_levelName ?? "?") + "'", _level);
            Session.Add(_level);
            if (!_level.Empty) _levels++;
            _level = new Counts();
            _levelName = SafeLevelName();

            // Out of a room rather than quitting: report the session now and start a new one.
            if (!PhotonNetwork.InRoom && !Session.Empty)
            {
                Flush("Session (" + _levels + " level(s) with activity)", Session);
                Session = new Counts();
                _levels = 0;
            }
        }

        private static void HookQuit()
        {
            // Subscribed lazily on the first level start, so if no level ever starts, nothing is
            // written at quit.
            if (_quitHooked) return;
            _quitHooked = true;
            Application.quitting += () =>
            {
                try
                {
                    // The unfinished current level is merged here without raising _levels. Any
                    // error is swallowed so quitting is never interrupted.
                    Session.Add(_level);
                    Flush("Session (" + _levels + " level(s) with activity)", Session);
                }
                catch { }
            };
        }

        private static void Flush(string what, Counts c)
        {
            // Empty buckets produce no log line at all.
            if (c.Empty) return;
            string times = c.LoadSeconds.Count == 0 ? "-"
                : "avg " + c.LoadSeconds.Average().ToString("0.0") + " s, slowest " + c.LoadSeconds.Max().ToString("0.0") + " s";
            // Joins not accounted for as loaded, left or stuck count as still loading, clamped at
            // 0. With 5 joins, 3 loaded, 1 left early and 0 stuck, this gives 1.
            int lingering = Math.Max(0, c.Joins - c.Loaded - c.LeftEarly - c.Stuck);
            // The report shows CHECK whenever any joiner is still counted as stuck, and OK
            // otherwise.
            bool ok = c.Stuck == 0;
            Log.Info("[Report] " + what + ": " + (ok ? "OK" : "CHECK")
                + " | joins " + c.Joins + " (" + c.WithMod + " with LateJoinPlus), loaded " + c.Loaded + " (" + times + "), left while loading " + c.LeftEarly + ", still loading at level end " + lingering + ", stuck " + c.Stuck
                + " | map reveal " + c.MapReveals + " (" + c.RoomsRevealed + " rooms) | extraction: opened for joiner " + c.ExtractionOpened + ", already had it " + c.ExtractionSkipped + ", softlocks prevented " + c.SoftlocksPrevented + ", auto-presses ignored " + c.AutoPressesIgnored
                + " | Lobby Guard: blocked " + c.Blocked + ", banned " + c.Banned + ", cheats ignored " + c.CheatsIgnored
                + " | Steam lobby: rebuilt " + c.SteamRebuilt + ", re-sent to players " + c.SteamResent
                + " | slow catch-up steps " + c.SlowSteps + (c.SlowSteps > 0 ? " (slowest " + c.SlowestStepMs.ToString("0") + " ms)" : ""));
        }

        private static string? SafeLevelName()
        {
            // Returns null when there is no run manager or current level, and on any exception, so
            // the report falls back to "?".
            try { return RunManager.instance != null && RunManager.instance.levelCurrent != null ? RunManager.instance.levelCurrent.name : null; }
            catch { return null; }
        }
    }
}
