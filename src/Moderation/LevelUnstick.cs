using System;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    /// <summary>
    /// Level change stuck on one slow player. Vanilla RunManager waits until every spawned avatar
    /// has set outroDone, which happens once that player is through the results screen.
    /// This names who is still on the results screen. With the setting enabled, it lets go of
    /// those players so the next level starts once the rest are through.
    /// It also names who the host is still waiting on while a new level loads.
    /// </summary>
    internal static class LevelUnstick
    {
        private static readonly AccessTools.FieldRef<RunManager, bool> Restarting =
            AccessTools.FieldRefAccess<RunManager, bool>("restarting");
        private static readonly AccessTools.FieldRef<RunManager, bool> RestartingDone =
            AccessTools.FieldRefAccess<RunManager, bool>("restartingDone");
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> OutroDone =
            AccessTools.FieldRefAccess<PlayerAvatar, bool>("outroDone");
        // False while a new level is loading.
        private static readonly AccessTools.FieldRef<LevelGenerator, bool> AllReady =
            AccessTools.FieldRefAccess<LevelGenerator, bool>("AllPlayersReady");
        private static readonly AccessTools.FieldRef<NetworkManager, System.Collections.Generic.List<Player>> SpawnedPlayers =
            AccessTools.FieldRefAccess<NetworkManager, System.Collections.Generic.List<Player>>("instantiatedPlayerAvatarsList");

        /// <summary>
        /// A value of 0 means no level load is being timed.
        /// </summary>
        private static float _loadSince;
        private static bool _loadWarned;
        private static string _loadLast = "";
        private static float _loadLastSince;
        private static float _nextLoadLook;

        // Waits shorter than this are not logged.
        private const float LogSlowerThan = 8f;

        /// <summary>
        /// A value of 0 means no level change is being timed.
        /// </summary>
        private static float _since;
        private static bool _warned;
        private static string _lastWaiting = "";
        private static float _lastWaitingSince;
        private static float _nextLook;

        /// <summary>
        /// How long waiting goes on before it is complained about: the slow-player warning time,
        /// or the unstick delay if that comes sooner.
        /// </summary>
        internal static float WarnSeconds
        {
            get
            {
                // If the settings are not bound yet, the defaults are used: warn after 45 s, and
                // no unstick.
                int warn = ModConfig.WarnSlowPlayers?.Value ?? 45;
                int unstick = ModConfig.UnstickSeconds?.Value ?? 0;
                // An unstick delay of 0 means it is off. For example, with warn 45 and unstick 30
                // this gives 30; with unstick 0 or 60 it gives 45.
                return unstick > 0 && unstick < warn ? unstick : warn;
            }
        }

        /// <summary>How long the level has been loading, or 0 when not loading.</summary>
        internal static float LoadWaitedSeconds => _loadSince <= 0 ? 0f : Time.unscaledTime - _loadSince;

        /// <summary>True while the host is waiting for a new level to finish loading, for any reason.</summary>
        internal static bool LoadingLevel
        {
            get
            {
                var level = LevelGenerator.Instance;
                var nm = NetworkManager.instance;
                return PhotonNetwork.InRoom && level != null && nm != null && !AllReady(level);
            }
        }

        /// <summary>Players in the room whose game has not loaded the level yet, by actor number.</summary>
        internal static System.Collections.Generic.HashSet<int> StillLoading()
        {
            var stuck = new System.Collections.Generic.HashSet<int>();
            if (!LoadingLevel) return stuck;
            var loaded = SpawnedPlayers(NetworkManager.instance);
            foreach (var pl in PhotonNetwork.PlayerList)
            {
                // With no spawned list at all, every player in the room counts as still loading.
                if (loaded == null || !loaded.Contains(pl)) stuck.Add(pl.ActorNumber);
            }
            return stuck;
        }
        /// <summary>
        /// A player who has left the room no longer has a nickname, so the actor number is shown
        /// instead.
        /// </summary>
        internal static string NamesOf(System.Collections.Generic.IEnumerable<int> actors) => string.Join(", ",
            System.Linq.Enumerable.Select(actors, a => Guard.Guard.Trim(PhotonNetwork.CurrentRoom?.GetPlayer(a)?.NickName ?? "player " + a)));

        /// <summary>How long the host has been waiting on the results screen, or 0 if not.</summary>
        internal static float WaitedSeconds => _since <= 0 ? 0f : Time.unscaledTime - _since;

        /// <summary>Players on this level who have not finished the results screen.</summary>
        internal static System.Collections.Generic.List<PlayerAvatar> Waiting()
        {
            var waiting = new System.Collections.Generic.List<PlayerAvatar>();
            var gd = GameDirector.instance;
            if (gd == null) return waiting;
            foreach (var p in gd.PlayerList)
            {
                // Avatars that are destroyed or already done are skipped. An empty list means
                // nobody is holding up the change.
                if (p == null || OutroDone(p)) continue;
                waiting.Add(p);
            }
            return waiting;
        }

        /// <summary>
        /// True only on the host, once the wait has passed the warn time and someone is still on
        /// the results screen.
        /// </summary>
        internal static bool Stuck => PhotonNetwork.IsMasterClient && WaitedSeconds >= WarnSeconds && Waiting().Count > 0;

        /// <summary>Names for the notice and log.</summary>
        internal static string Names(System.Collections.Generic.List<PlayerAvatar> waiting) => string.Join(", ",
            System.Linq.Enumerable.Select(waiting, p => Guard.Guard.Trim(SemiFunc.PlayerGetName(p))));

        internal static void Tick()
        {
            TickResults();
            // The results wait and the load wait are tracked separately, and each keeps its own
            // state.
            TickLoading();
        }

        /// <summary>
        /// The host waiting for a new level to finish loading. This says who it's waiting on.
        /// </summary>
        private static void TickLoading()
        {
            try
            {
                if (!PhotonNetwork.IsMasterClient || !LoadingLevel)
                {
                    // Loading has just ended, or this client stopped being host. The finished wait
                    // is logged and the state is cleared for the next load.
                    if (_loadSince > 0f)
                    {
                        // How long this loading actually took.
                        float took = Time.unscaledTime - _loadSince;
                        // Only waits of at least 8 s that had someone to name are logged. Short,
                        // normal loads stay quiet.
                        if (took >= LogSlowerThan && _loadLast.Length > 0)
                            ModLog.Run($"Level loading waited {(int)took} s for everyone to load; the last to finish: {_loadLast} ({(int)(Time.unscaledTime - _loadLastSince)} s after the others).");
                    }
                    _loadSince = 0f; _loadWarned = false; _loadLast = "";
                    return;
                }
                float now = Time.unscaledTime;
                // Unlike the results check, this goes straight on to look on the first tick. Both
                // clocks start at the same moment.
                if (_loadSince <= 0f) { _loadSince = now; _loadLastSince = now; }
                // Player lists are scanned at most every 0.5 s rather than every frame.
                if (now < _nextLoadLook) return;
                _nextLoadLook = now + 0.5f;

                var loading = StillLoading();
                if (loading.Count > 0)
                {
                    string names = NamesOf(loading);
                    if (names != _loadLast) { _loadLast = names; _loadLastSince = now; }
                }
                float waited = now - _loadSince;
                // The warning is given once per load. _loadWarned is only cleared when loading
                // ends.
                if (!_loadWarned && loading.Count > 0 && waited >= WarnSeconds)
                {
                    _loadWarned = true;
                    ModLog.Run($"Level loading has waited {(int)waited} s for {_loadLast} (their game is still loading the level).");
                    Menu.StatusOverlay.ShowNotice(LateJoinPlus.Core.L.F("Level loading waiting for {0}. Kick them from the players panel to go on.", _loadLast), 10f);
                }
            }
            catch (Exception e) { Log.Debug("Level loading check: " + e.Message); }
        }

        private static void TickResults()
        {
            try
            {
                var run = RunManager.instance;
                // Only the host tracks this. The wait lasts from the moment restarting is set
                // until restartingDone is set.
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || run == null || !Restarting(run) || RestartingDone(run))
                {
                    // The level change has finished or was left. The finished wait is logged once,
                    // then the state is reset.
                    if (_since > 0f)
                    {
                        // Record how long this change waited and who held it up.
                        float waited = Time.unscaledTime - _since;
                        if (waited >= LogSlowerThan && _lastWaiting.Length > 0)
                            ModLog.Run($"Level change waited {(int)waited} s for everyone's results screen; the last to finish: {_lastWaiting} ({(int)(Time.unscaledTime - _lastWaitingSince)} s after the others).");
                    }
                    _since = 0f; _warned = false; _lastWaiting = "";
                    return;
                }
                float now = Time.unscaledTime;
                // The first tick of a wait only records its start and returns, so the timer and
                // the "last to finish" clock both begin at the same moment.
                if (_since <= 0f) { _since = now; _lastWaitingSince = now; return; }
                if (now >= _nextLook)
                {
                    _nextLook = now + 0.5f;
                    var stillWaiting = Waiting();
                    // When nobody is left waiting, the previous names are kept, so the log written
                    // once the change ends still names whoever finished last.
                    string names = stillWaiting.Count > 0 ? Names(stillWaiting) : _lastWaiting;
                    // The clock restarts each time the set of waiting names changes, so "s after
                    // the others" counts from when only these players were left holding things up.
                    if (names != _lastWaiting) { _lastWaiting = names; _lastWaitingSince = now; }
                }
                float waitedNow = now - _since;
                // Nothing is warned about or continued before the shorter of the warn time and the
                // unstick delay.
                if (waitedNow < WarnSeconds) return;

                var waiting = Waiting();
                if (waiting.Count == 0) return;
                int unstick = ModConfig.UnstickSeconds.Value;
                if (!_warned)
                {
                    _warned = true;
                    string names = Names(waiting);
                    ModLog.Run($"Level change has waited {(int)waitedNow} s for {names} (still on the results screen, or their game isn't answering).");
                    Menu.StatusOverlay.ShowNotice(L.F("Level change waiting for {0}.", names) + " " +
                        (unstick > 0 ? L.F("Continuing without them at {0} s, or now in LJ+ menu > Overview.", unstick) : L.T("Continue without them in LJ+ menu > Overview.")),
                        10f);
                }
                // This fires only while someone is still waiting. Continue then clears them, so it
                // does not repeat for the same players.
                if (unstick > 0 && waitedNow >= unstick) Continue("automatically after " + unstick + " s");
            }
            catch (Exception e) { Log.Debug("Level change check: " + e.Message); }
        }

        /// <summary>
        /// Lets go of whoever hasn't finished the results screen, so the next level can start.
        /// </summary>
        internal static void Continue(string how)
        {
            var waiting = Waiting();
            // Only the host can let players go. With nobody waiting this does nothing and leaves
            // no history entry.
            if (!PhotonNetwork.IsMasterClient || waiting.Count == 0) return;
            var names = Names(waiting);
            // Marking them done on the host is what lets RunManager stop waiting on their avatars
            // and start the next level.
            foreach (var p in waiting) OutroDone(p) = true;
            ModLog.Run($"Level change continued without {names} ({how}).");
            History.Add(HistoryKind.Run, Hub.LocalName, Hub.LocalSteamId, names, "", "level change continued without them (" + how + ")", true);
            Menu.StatusOverlay.ShowNotice(L.F("Level change continuing without {0}.", names), 6f);
            // This restarts the wait clock so the automatic continue is not run again on the next
            // tick. _warned is left set, so the same level change gets no second notice.
            _since = 0f;
        }

        /// <summary>
        /// Lets everyone past the results screen without a notice or history line, for a rescued
        /// level reload, which logs its own.
        /// </summary>
        internal static void SkipResultScreens()
        {
            if (!PhotonNetwork.IsMasterClient) return;
            foreach (var p in Waiting()) OutroDone(p) = true;
            _since = 0f;
        }
    }
}
