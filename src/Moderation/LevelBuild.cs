using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Menu;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    // Watches the level build on the host: which step each player has reached, who the build is
    // waiting on, and how long it has gone without progress.
    internal static class LevelBuild
    {
        internal sealed class Entry
        {
            internal int Done, Total;
            internal bool Holding;
            internal string Name = "";
            internal int Silent;
            internal int Heard = -1; // seconds since they last answered; -1 when nothing has been heard
            internal int Percent => PercentOf(Done, Total);

            // What they are working on: the step they are on, or finishing once all are done.
            internal string Step => Done >= Total ? L.N("finishing") : StepNames[Mathf.Clamp(Done, 0, StepNames.Length - 1)];
        }

        /// <summary>
        /// Fields are found by name, so each string must match the game's own field exactly.
        /// </summary>
        private static readonly AccessTools.FieldRef<LevelGenerator, List<Player>> ModulesReady = AccessTools.FieldRefAccess<LevelGenerator, List<Player>>("ModulesReadyPlayerList");
        private static readonly AccessTools.FieldRef<LevelGenerator, List<Player>> SpawnedReady = AccessTools.FieldRefAccess<LevelGenerator, List<Player>>("SpawnedReadyPlayerList");
        private static readonly AccessTools.FieldRef<LevelGenerator, List<Player>> EnemyReady = AccessTools.FieldRefAccess<LevelGenerator, List<Player>>("EnemyReadyPlayerList");
        private static readonly AccessTools.FieldRef<ValuableDirector, List<Player>> ValuablesReady = AccessTools.FieldRefAccess<ValuableDirector, List<Player>>("valuableSpawnPlayerReadyList");
        private static readonly AccessTools.FieldRef<ValuableDirector, List<Player>> ExtrasReady = AccessTools.FieldRefAccess<ValuableDirector, List<Player>>("cosmeticWorldObjectSpawnPlayerReadyList");
        private static readonly AccessTools.FieldRef<ValuableDirector, List<Player>> PropsReady = AccessTools.FieldRefAccess<ValuableDirector, List<Player>>("switchSetupPlayerReadyList");
        private static readonly AccessTools.FieldRef<ValuableDirector, bool> SetupComplete = AccessTools.FieldRefAccess<ValuableDirector, bool>("setupComplete");

        /// <summary>
        /// Indexed by the step constants, so the order must match them.
        /// </summary>
        private static readonly string[] StepNames =
        {
            L.N("loading"), L.N("rooms"), L.N("valuables"), L.N("extras"), L.N("props"), L.N("spawning"), L.N("enemies")
        };

        private static readonly HashSet<long> Nudged = new HashSet<long>();

        // When the resend went out to each player, so the log can say who took the message again.
        private static readonly Dictionary<int, float> NudgedAt = new Dictionary<int, float>();

        // The targets the host sends with each step's message.
        private static readonly AccessTools.FieldRef<LevelGenerator, int> ModulesTarget = AccessTools.FieldRefAccess<LevelGenerator, int>("ModulesSpawnedTarget");
        private static readonly AccessTools.FieldRef<LevelGenerator, int> EnemiesTarget = AccessTools.FieldRefAccess<LevelGenerator, int>("EnemiesSpawnTarget");
        private static readonly AccessTools.FieldRef<ValuableDirector, int> ValuablesTarget = AccessTools.FieldRefAccess<ValuableDirector, int>("valuableTargetAmount");
        private static readonly AccessTools.FieldRef<ValuableDirector, int> ExtrasTarget = AccessTools.FieldRefAccess<ValuableDirector, int>("cosmeticWorldObjectTargetAmount");

        // The steps, in the order the level waits on them.
        private const int LoadedStep = 0, RoomsStep = 1, ValuablesStep = 2, ExtrasStep = 3, PropsStep = 4, SpawnedStep = 5, EnemiesStep = 6, AllSteps = 7;

        // The message that starts a step, if the step has one; null otherwise.
        internal static string NudgeFor(int step)
        {
            switch (step)
            {
                case RoomsStep: return "ModuleAmountRPC";
                case ValuablesStep: return "ValuablesTargetSetRPC";
                case ExtrasStep: return "CosmeticWorldObjectTargetSetRPC";
                case PropsStep: return "VolumesAndSwitchSetupRPC";
                case EnemiesStep: return "EnemySpawnTargetRPC";
            }
            return null;
        }

        // Sends one step's message to one player.
        private static bool SendStep(LevelGenerator level, ValuableDirector valuables, int step, Player target)
        {
            var rpc = NudgeFor(step);
            if (rpc == null) return false;
            switch (step)
            {
                // These two go through the generator's view with its target. The rest go through
                // the ValuableDirector's view.
                case RoomsStep: level.PhotonView.RPC(rpc, target, ModulesTarget(level)); return true;
                case EnemiesStep: level.PhotonView.RPC(rpc, target, EnemiesTarget(level)); return true;
            }
            var view = valuables != null ? valuables.GetComponent<PhotonView>() : null;
            // With no ValuableDirector view, nothing is sent and the caller gets false.
            if (view == null) return false;
            // The props step's message carries no argument.
            if (step == PropsStep) view.RPC(rpc, target);
            else view.RPC(rpc, target, step == ValuablesStep ? ValuablesTarget(valuables) : ExtrasTarget(valuables));
            return true;
        }

        private static void Nudge(LevelGenerator level, ValuableDirector valuables, Dictionary<int, int> done, List<int> holders, float now)
        {
        }

        // Builds that took at least this long are logged; quicker ones only go to the debug log.
        private const float LogSlowerThan = 8f;

        // How long a report from the host counts as current.
        private const float FreshSeconds = 3f;

        private static readonly Dictionary<int, Entry> Entries = new Dictionary<int, Entry>();
        private static LevelGenerator _level;
        private static float _startedAt;
        private static float _movedAt;
        private static LevelGenerator.LevelState _state;
        /// <summary>
        /// Starting _receivedAt at -100 makes Current false for a non-host until the first report
        /// arrives.
        /// </summary>
        private static float _nextLook, _nextSend, _receivedAt = -100f;
        private static bool _warned;
        private static int _receivedTook, _receivedStalled;
        private static string _receivedNames = "";
        private static readonly float[] StepFirst = new float[AllSteps], StepLast = new float[AllSteps];
        private static readonly string[] StepLastName = new string[AllSteps];

        private static bool Hosting => PhotonNetwork.IsMasterClient;

        // Whether the numbers we are holding really are about the level being made now. For the host
        // that means a generation is running here; for everyone else it means the host said so a
        // moment ago.
        private static bool Current => Hosting ? _startedAt > 0f || _finalSince > 0f : Time.unscaledTime - _receivedAt < FreshSeconds;

        // How long building has taken so far; 0 when no generation is running here.
        internal static int TookSeconds => Current ? (Hosting ? (_startedAt > 0f ? (int)(Time.unscaledTime - _startedAt) : 0) : _receivedTook) : 0;

        // Seconds nobody has moved their step on.
        internal static int StalledSeconds => !Current ? 0
            : Hosting ? (_finalSince > 0f ? (int)(Time.unscaledTime - _finalMovedAt)
                : (LevelUnstick.LoadingLevel || !Entries.Values.Any(e => e.Holding) ? 0 : (int)(Time.unscaledTime - _movedAt)))
            : _receivedStalled;
        /// <summary>
        /// The &gt; 0 check stops a zero-second stall from counting when WarnSeconds is 0.
        /// </summary>
        internal static bool Stalled => StalledSeconds > 0 && StalledSeconds >= LevelUnstick.WarnSeconds;

        // Whether the level is stuck here: either a reported stall, or, on the host, a build that has
        // not moved for the warning time.
        internal static bool NoProgress => Stalled || (Hosting && _startedAt > 0f && !LevelUnstick.LoadingLevel
            && Time.unscaledTime - _movedAt >= LevelUnstick.WarnSeconds);

        // Who the host is waiting on right now, for the players in the panel list.
        internal static string HoldingNames => Current ? (Hosting ? Holding() : _receivedNames) : "";

        private static string Holding()
        {
            // After the build, the final wait keeps its own list of names.
            if (_finalSince > 0f) return _finalNames;
            var names = Entries.Values.Where(e => e.Holding).Select(e => e.Name).ToList();
            // The first three names, then a count: five holders give "A, B, C +2".
            return string.Join(", ", names.Take(3)) + (names.Count > 3 ? " +" + (names.Count - 3) : "");
        }

        // One player's step, for the panel card.
        internal static Entry Get(int actor) => Current && Entries.TryGetValue(actor, out var entry) ? entry : null;

        /// <summary>
        /// Capped at 99, so a finished player still shows 99 %. Integer division: 3 of 7 gives 42.
        /// </summary>
        internal static int PercentOf(int done, int total) => total > 0 ? Mathf.Clamp(done * 100 / total, 0, 99) : 0;

        // Who the host is counted as waiting on: the machines with the fewest steps done, or nobody
        // when all are level and the host is not waiting.
        internal static List<int> Holders(Dictionary<int, int> done, bool hostWaiting)
        {
            // With no other players there are no holders.
            if (done.Count == 0) return new List<int>();
            var least = done.Values.Min();
            // When everyone is on the same step and the host is not waiting, nobody is holding. If
            // the host is waiting, all players tied on the fewest steps hold it, e.g. {2:3, 5:3}
            // gives [2, 5].
            if (least == done.Values.Max() && !hostWaiting) return new List<int>();
            // Ordered by actor so the list stays the same between looks.
            return done.Where(kv => kv.Value == least).Select(kv => kv.Key).OrderBy(a => a).ToList();
        }

        // Whether the host's own state is one that waits on the other players.
        private static bool HostWaiting(LevelGenerator.LevelState state, ValuableDirector valuables)
        {
            switch (state)
            {
                case LevelGenerator.LevelState.Valuables:
                case LevelGenerator.LevelState.Extras:
                case LevelGenerator.LevelState.Finished: return true;
                // Items waits on players only until the ValuableDirector finishes its setup.
                case LevelGenerator.LevelState.Items: return valuables != null && !SetupComplete(valuables);
                default: return false;
            }
        }

        // How many of the host's own steps are finished, from the single LevelState each of them sets.
        private static int StepsOf(LevelGenerator.LevelState state)
        {
            // Maps the host's single state to a step count, e.g. Items to 2. States not listed
            // count as 1.
            switch (state)
            {
                case LevelGenerator.LevelState.Loading:
                case LevelGenerator.LevelState.Generating:
                    return 0;
                case LevelGenerator.LevelState.Items:
                case LevelGenerator.LevelState.Props:
                case LevelGenerator.LevelState.Environment:
                    return 2;
                case LevelGenerator.LevelState.Extras:
                case LevelGenerator.LevelState.Enemies:
                    return 5;
                case LevelGenerator.LevelState.Finished:
                case LevelGenerator.LevelState.Completed:
                    return 6;
                default:
                    return 1;
            }
        }

        // One player per item: actor, steps done, total steps, holding, silent seconds.
        internal static string Encode(IEnumerable<KeyValuePair<int, Entry>> entries) =>
            string.Join(";", entries.Select(kv => kv.Key + "," + kv.Value.Done + "," + kv.Value.Total + "," + (kv.Value.Holding ? 1 : 0) + "," + kv.Value.Silent));

        internal static Dictionary<int, Entry> Decode(string text)
        {
            var result = new Dictionary<int, Entry>();
            // A null text decodes to no entries.
            foreach (var line in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = line.Split(',');
                // Rows with a wrong field count or a non-number are dropped. Only "1" means
                // holding, and a repeated actor keeps its last row. Name and Heard are not sent,
                // so decoded entries keep "" and -1.
                if (f.Length == 5 && int.TryParse(f[0], out var actor) && int.TryParse(f[1], out var done)
                    && int.TryParse(f[2], out var total) && int.TryParse(f[4], out var silent))
                    result[actor] = new Entry { Done = done, Total = total, Holding = f[3] == "1", Silent = silent };
            }
            return result;
        }

        // Heard from the host: [encoded, seconds, stalled seconds, holding names].
        internal static void FromHost(object[] a)
        {
            // A malformed payload is ignored whole, and the last good report stays.
            if (a.Length < 4 || !(a[0] is string text) || !(a[1] is int took) || !(a[2] is int stalled) || !(a[3] is string names)) return;
            Entries.Clear();
            foreach (var kv in Decode(text)) Entries[kv.Key] = kv.Value;
            _receivedTook = took;
            _receivedStalled = stalled;
            _receivedNames = names;
            _receivedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Sorted by steps done, so those furthest behind come first. The host's row is included.
        /// </summary>
        private static string Table() => string.Join(", ", Entries.Values.OrderBy(e => e.Done).Select(e =>
            e.Name + " " + e.Percent + "% (" + e.Step + (e.Heard >= 0 ? ", last message " + e.Heard + " s ago" : "") + ")"));

        // The numbers a retry has to go on without a generation running: Table once there is one.
        private static string Where() { var table = Table(); return table.Length > 0 ? table : "the level was already built"; }

        // The generator a reload started from; Tick waits until a new one appears.
        private static LevelGenerator _rescuedFrom;
        private static float _rescuedAt;
        private static bool _rescueLate;
        /// <summary>
        /// Remembers the current generator so Tick waits for a new one. Clears both warnings so the
        /// next build warns afresh.
        /// </summary>
        private static void Rescuing()
        {
            _rescuedFrom = LevelGenerator.Instance;
            _rescuedAt = Time.unscaledTime;
            _rescueLate = false;
            _warned = false;
            _finalWarned = false;
            LevelUnstick.SkipResultScreens();
        }

        // Whether the warning is allowed to ask for a rebuild.
        internal static bool RetryOffered => false;

        private static int _retries;

        // Sends everyone back to the lobby instead of reloading the level.
        internal static bool BackToLobby(string how)
        {
            // Captured before anything is changed, so the log describes the build as it stood.
            var holding = Holding();
            var numbers = Where();
            // Works only on the host, and only while a build or its final wait is being watched.
            if (!Hosting || (_startedAt <= 0f && _finalSince <= 0f) || !RunControl.CanReturnToLobby) return false;
            if (!RunControl.ReturnToLobby(Hub.LocalName, out var error))
            {
                StatusOverlay.ShowNotice(L.T(error), 6f);
                return false;
            }
            Rescuing();
            _retries = 0;
            ModLog.Run("Level build given up (" + how + "): everyone back to the lobby, was waiting for "
                + (holding.Length > 0 ? holding : "nobody") + ". Where everyone was: " + numbers + ".");
            StatusOverlay.ShowNotice(L.T(error), 6f);
            return true;
        }

        internal static bool Retry(string how)
        {
            var holding = Holding();
            var numbers = Where();
            // The reload is asked for only once the host and running checks pass. Its error text
            // is dropped.
            if (!Hosting || (_startedAt <= 0f && _finalSince <= 0f) || !AdminRun.ReloadLevel(out _)) return false;
            Rescuing();
            // Counts tries until a build completes or the host leaves the room; Finished reports
            // and resets it.
            _retries++;
            ModLog.Run("Level build retried (" + how + ", try " + _retries + "): reloading "
                + (RunManager.instance?.levelCurrent?.name ?? "?") + " for everyone, was waiting for "
                + (holding.Length > 0 ? holding : "nobody") + ". Where everyone was: " + numbers + ".");
            History.Add(HistoryKind.Run, Hub.LocalName, Hub.LocalSteamId, holding, "",
                "level reloaded for everyone (" + how + ")", true);
            StatusOverlay.ShowNotice(L.T("Reloading this level for everyone."), 6f);
            return true;
        }

        private static void Clear()
        {
            Entries.Clear();
            Nudged.Clear();
            NudgedAt.Clear();
            _level = null;
            _startedAt = 0f;
            _warned = false;
            Array.Clear(StepFirst, 0, StepFirst.Length);
            Array.Clear(StepLast, 0, StepLast.Length);
            Array.Clear(StepLastName, 0, StepLastName.Length);
        }

        internal static void Tick()
        {
            // A failure only reaches the debug log, and the rest of this tick is skipped.
            try
            {
                var level = LevelGenerator.Instance;
                var building = PhotonNetwork.InRoom && Hosting && level != null && !level.Generated;
                // While the generator a reload started from is still the instance, nothing else
                // runs: no Finished, no looks, no reports. A slow reload is logged once after 20
                // s.
                if (_rescuedFrom != null && level == _rescuedFrom && PhotonNetwork.InRoom)
                {
                    if (!_rescueLate && Time.unscaledTime - _rescuedAt > 20f)
                    {
                        _rescueLate = true;
                        ModLog.Run("Level building: the reload asked for 20 s ago hasn't started.");
                    }
                    return;
                }
                // A new generator, or leaving the room, ends the wait for a reload.
                _rescuedFrom = null;
                // Either the build finished, or the generator went away (a retry, a restart, or leaving).
                if (_startedAt > 0f && (!building || level != _level)) Finished(_level != null && _level.Generated);
                // Runs even when nothing is building, since the final wait begins only after the
                // level is generated.
                TickFinal(level);
                if (!building) return;
                var now = Time.unscaledTime;
                // _startedAt <= 0 marks the start of a new build. Clear sets it back to 0 when a
                // build ends.
                if (_startedAt <= 0f)
                {
                    Entries.Clear();
                    _level = level;
                    _startedAt = now;
                    _movedAt = now;
                    _state = level.State;
                }
                // _nextLook is shared with TickFinal. The two never both get past their gates,
                // because building needs the level not yet generated and TickFinal's wait needs it
                // generated.
                if (now < _nextLook) return;
                _nextLook = now + 0.5f;
                Look(level, now);
                Warn(now);
                if (now >= _nextSend)
                {
                    // Reports go out once a second while looks run every half second.
                    _nextSend = now + 1f;
                    var dest = Hub.ModeratorsWith(Caps.None);
                    // The payload order must match FromHost: encoded rows, seconds taken, stalled
                    // seconds, names.
                    Hub.Send(dest, "build", new object[] { Encode(Entries), TookSeconds, StalledSeconds, HoldingNames });
                }
            }
            catch (Exception ex) { Log.Debug($"Level build check: {ex.Message}"); }
        }

        // After the build, the host keeps the loading screen up until every player's loading
        // animation has finished.
        private static readonly AccessTools.FieldRef<LoadingUI, bool> LoadingDone = AccessTools.FieldRefAccess<LoadingUI, bool>("levelAnimationCompleted");

        // Per player: whether their loading animation has finished.
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> AnimationDone = AccessTools.FieldRefAccess<PlayerAvatar, bool>("levelAnimationCompleted");
        private static float _finalSince;
        private static float _finalMovedAt;
        private static int _finalLeft;
        private static string _finalNames = "";
        private static bool _finalWarned;

        private static void TickFinal(LevelGenerator level)
        {
            var screen = LoadingUI.instance;
            var waiting = PhotonNetwork.InRoom && Hosting && level != null && level.Generated
                && screen != null && screen.gameObject.activeInHierarchy && !LoadingDone(screen)
                && GameDirector.instance?.currentState == GameDirector.gameState.Start;
            if (!waiting)
            {
                // Logs only when a warning went out, so a wait that never stalled leaves nothing
                // in the log.
                if (_finalSince > 0f && _finalWarned)
                    ModLog.Run(PhotonNetwork.InRoom ? "The level's final wait moved on." : "The level's final wait never finished: left, waiting for " + _finalNames + ".");
                _finalSince = 0f;
                _finalWarned = false;
                _finalNames = "";
                return;
            }
            var now = Time.unscaledTime;
            if (_finalSince <= 0f)
            {
                _finalSince = now;
                _finalMovedAt = now;
                // Starting at int.MaxValue makes the first count always register as progress.
                _finalLeft = int.MaxValue;
            }
            if (now < _nextLook) return;
            _nextLook = now + 0.5f;
            var held = (GameDirector.instance.PlayerList ?? new List<PlayerAvatar>()).Where(p => p != null && !AnimationDone(p)).ToList();
            // Only a drop in the number still held counts as progress. A rise, such as someone
            // rejoining, does not reset the clock.
            if (held.Count < _finalLeft) { _finalLeft = held.Count; _finalMovedAt = now; }
            _finalNames = string.Join(", ", held.Take(3).Select(p => Guard.Guard.Trim(SemiFunc.PlayerGetName(p)) ?? "?")) + (held.Count > 3 ? " +" + (held.Count - 3) : "");
            var silent = (int)(now - _finalMovedAt);
            if (now >= _nextSend)
            {
                _nextSend = now + 1f;
                var dest = Hub.ModeratorsWith(Caps.None);
                // During the final wait there are no step rows and no build time, only the stall
                // seconds and the names.
                Hub.Send(dest, "build", new object[] { "", 0, silent, _finalNames });
            }
            if (!_finalWarned && held.Count > 0 && silent >= LevelUnstick.WarnSeconds)
            {
                _finalWarned = true;
                // Only avatars with a view give an actor number.
                LoadRecords.HeldUp(held.Where(p => p.photonView != null).Select(p => p.photonView.OwnerActorNr));
                ModLog.Run("The level is built, but its final wait has made no progress for " + silent + " s, waiting for " + _finalNames + " (their loading animation hasn't finished).");
                StatusOverlay.ShowNotice(L.F("Level building waiting for {0}, who may just have a slow PC. If they stay stuck, kick them from the players panel to go on.", _finalNames), 10f);
            }
        }

        private static void Look(LevelGenerator level, float now)
        {
            // While the level is still loading, the silence clock does not run.
            if (LevelUnstick.LoadingLevel) _movedAt = now;
            var valuables = ValuableDirector.instance;
            // Without enemies the last step is never expected, so total is 6 and the loop stops
            // before it.
            var total = RunManager.instance?.levelCurrent != null && RunManager.instance.levelCurrent.HasEnemies ? AllSteps : EnemiesStep;
            var loading = LevelUnstick.StillLoading();
            var done = new Dictionary<int, int>();
            var seen = new HashSet<int>();
            foreach (var player in PhotonNetwork.PlayerList)
            {
                if (player.IsLocal) continue;
                var actor = player.ActorNumber;
                seen.Add(actor);
                // Indexed by step constant, so this order must match StepNames and the constants.
                // Slot 0 stays null because loading is judged separately. A list that can't be
                // read, with no ValuableDirector, counts as not reached.
                var lists = new[] { null, ModulesReady(level), valuables != null ? ValuablesReady(valuables) : null,
                    valuables != null ? ExtrasReady(valuables) : null, valuables != null ? PropsReady(valuables) : null,
                    SpawnedReady(level), EnemyReady(level) };
                var steps = 0;
                for (var step = 0; step < total; step++)
                {
                    // Steps count only in order: the first step a player has not reached ends the
                    // count, even if they already appear in a later step's list. Step 0 has no
                    // list and instead means the player is no longer in LevelUnstick.StillLoading.
                    if (step == LoadedStep ? loading.Contains(actor) : lists[step] == null || !lists[step].Contains(player)) break;
                    steps++;
                    // A step's timing is recorded only the first time anyone reaches it, or when
                    // this player had not done it at the last look (Done <= step). StepLast and
                    // StepLastName therefore end on the last player to reach it, not whoever was
                    // looked at most recently.
                    if (StepLastName[step] == null || (!Entries.TryGetValue(actor, out var before) || before.Done <= step))
                    {
                        // Keeps the earliest arrival; 0 means no arrival has been recorded yet.
                        StepFirst[step] = StepFirst[step] > 0f ? StepFirst[step] : now;
                        StepLast[step] = now;
                        StepLastName[step] = player.NickName;
                    }
                }
                done[actor] = steps;
                if (!Entries.TryGetValue(actor, out var seenBefore))
                {
                    seenBefore = new Entry();
                    Entries[actor] = seenBefore;
                    _movedAt = now; // someone arriving or being counted again is not the build stalling
                }
                // They moved on, with or without the resend.
                if (steps > seenBefore.Done)
                {
                    _movedAt = now;
                    if (NudgedAt.TryGetValue(actor, out var sentAt))
                    {
                        NudgedAt.Remove(actor);
                        ModLog.Run("Level building: " + Guard.Guard.SafeName(player.NickName, player.ActorNumber) + " answered "
                            + (now - sentAt).ToString("0.#") + " s after the message was sent again.");
                    }
                }
                seenBefore.Name = Guard.Guard.Trim(player.NickName) ?? "?";
                // How long ago we heard from them; -1 when nothing has been heard.
                seenBefore.Heard = Firewall.HeardAgo(actor);
                seenBefore.Done = steps;
                seenBefore.Total = total;
                // All rows share one silence clock, the time since anything moved, not a
                // per-player time.
                seenBefore.Silent = (int)(now - _movedAt);
            }
            // Remove whoever has left.
            foreach (var actor in Entries.Keys.Where(a => !seen.Contains(a) && a != PhotonNetwork.LocalPlayer.ActorNumber).ToList())
            {
                Entries.Remove(actor);
                // Someone leaving counts as movement, so the clock restarts.
                _movedAt = now;
            }
            if (level.State != _state)
            {
                _state = level.State;
                // A change in the host's own state also counts as movement.
                _movedAt = now;
            }
            // While the level is still loading, the host is never counted as waiting, so no resend
            // is tried.
            var hostWaiting = !LevelUnstick.LoadingLevel && HostWaiting(level.State, valuables);
            var holders = Holders(done, hostWaiting);
            foreach (var kv in Entries) kv.Value.Holding = holders.Contains(kv.Key);
            if (hostWaiting) Nudge(level, valuables, done, holders, now);
            var knownDone = StepsOf(level.State);
            // The host's own row takes the furthest of its own state and any player's count,
            // capped at total. For example, state Items gives 2, but a player at 4 makes it 4.
            var reached = Mathf.Max(knownDone, done.Count > 0 ? done.Values.Max() : 0);
            // The host's own line in the table, so the player rows say where they stand against it.
            Entries[PhotonNetwork.LocalPlayer.ActorNumber] = new Entry
            { Name = Guard.Guard.Trim(PhotonNetwork.LocalPlayer.NickName) ?? "?", Done = Mathf.Min(reached, total), Total = total };
        }

        private static void Warn(float now)
        {
            // While the level is still loading, nothing counts as a stall.
            if (LevelUnstick.LoadingLevel) return;
            var silent = (int)(now - _movedAt);
            // Logs recovery only if a warning went out for this stall.
            if (silent < LevelUnstick.WarnSeconds)
            {
                if (_warned)
                {
                    _warned = false;
                    ModLog.Run("Level building moved again. Where everyone is: " + Table() + ".");
                }
                return;
            }
            if (_warned) return; // once per stall, not every half second
            _warned = true;
            // The overlay only speaks when there is someone to wait on; otherwise the log names the
            // host's own step.
            var holding = HoldingNames;
            // With no holders, only the log speaks, naming the host's own step.
            if (holding.Length == 0)
            {
                ModLog.Run("Level building has made no progress for " + silent + " s, and it isn't waiting for a player: your own game is on step "
                    + _state + ". Where everyone is: " + Table() + ".");
                return;
            }
            LoadRecords.HeldUp(Entries.Where(kv => kv.Value.Holding).Select(kv => kv.Key).ToList());
            ModLog.Run("Level building has made no progress for " + silent + " s on step " + _state + ", waiting for "
                + holding + " (a slow PC, or their game has stopped answering). Where everyone is: " + Table() + ".");
            StatusOverlay.ShowNotice(L.F("Level building waiting for {0}, who may just have a slow PC. If they stay stuck, kick them from the players panel to go on.", holding), 10f);
        }

        private static void Finished(bool built)
        {
            var took = Time.unscaledTime - _startedAt;
            // Retries are kept across a reload so the next successful build can report them, and
            // are dropped only on leaving.
            if (!PhotonNetwork.InRoom) _retries = 0; // left the game
            if (built)
            {
                var line = "Level built in " + (int)took + " s" + (_retries > 0 ? " after " + _retries + " retry" : "") + ". Slowest step: " + Slowest() + ".";
                // Slow builds, and any build that needed a retry, go to the run log.
                if (took >= LogSlowerThan || _retries > 0) ModLog.Run(line); else Log.Debug(line);
                _retries = 0;
            }
            else if (_warned)
            {
                var holding = Holding();
                ModLog.Run("Level building never finished: left after " + (int)took + " s, waiting for "
                    + (holding.Length > 0 ? holding : "nobody") + ". Where everyone was: " + Table() + ".");
            }
            Clear();
        }

        private static string Slowest()
        {
            var step = -1;
            var longest = -1f;
            for (var s = 0; s < AllSteps; s++)
            {
                // A step's time is the spread from the first player reaching it to the last. Steps
                // nobody reached are skipped, and with one player the spread is 0 but the step is
                // still named.
                var took = StepLast[s] - StepFirst[s];
                if (StepLastName[s] != null && took > longest) { longest = took; step = s; }
            }
            return step >= 0 ? StepNames[step] + ", " + longest.ToString("0.#") + " s from the first player to the last, "
                + StepLastName[step] : "none (no other players)";
        }
    }
}
