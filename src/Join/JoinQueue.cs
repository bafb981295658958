using System.Collections;
using System.Collections.Generic;
using BepInEx;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Join
{
    /// <summary>
    /// Runs on the host while a mid-run joiner is loading: waits for their avatar, sends them
    /// the run's state one step at a time, and vouches for the other players until they've loaded.
    /// </summary>
    internal static class JoinQueue
    {
        /// <summary>
        /// Only used to tell the host a join is slower than usual. It gives up on nothing:
        /// the wait goes on for a player who's still loading.
        /// </summary>
        const float GiveUpAfter = 180f;

        /// <summary>How often the host vouches again for the others while the joiner is still loading.</summary>
        const float RevouchInterval = 5f;

        /// <summary>
        /// Hosts every coroutine here. Until Attach is called, joins and leaves are ignored and
        /// nothing is caught up.
        /// </summary>
        static MonoBehaviour _runner;
        /// <summary>
        /// Actors the host is catching up right now. An actor is added once on entry and removed
        /// when they finish, are stopped or leave.
        /// </summary>
        static readonly HashSet<int> Active = new HashSet<int>();
        /// <summary>
        /// Cleared when the player leaves or on Reset, so IsSlotless only holds for players who are
        /// still in this level.
        /// </summary>
        static readonly HashSet<int> JoinedThisLevel = new HashSet<int>();
        static readonly HashSet<int> SlowWarned = new HashSet<int>();
        static readonly Dictionary<int, float> ConnectedAt = new Dictionary<int, float>();

        /// <summary>Steps that are one message to every player, sent to a joiner in this order.</summary>
        static readonly (string Name, System.Func<Player, int> Send)[] Steps =
        {
            ("run statistics", StatsSync.SendTo),
            ("item identities", WorldStateSync.SendItemNamesTo),
            ("battery states", WorldStateSync.SendBatteryStateTo),
            ("equipped items", WorldStateSync.SendEquippedItemsTo),
            ("item values", WorldStateSync.SendValuesTo),
            ("extraction points", ExtractionSync.SendTo), // just before the map
        };

        internal static void Attach(MonoBehaviour runner) => _runner = runner;
        internal static MonoBehaviour Runner => _runner;

        /// <summary>
        /// A player who joined during this level without the mod.
        /// </summary>
        internal static bool IsSlotless(int actor) => JoinedThisLevel.Contains(actor) && !Handshake.HasMod(actor);

        /// <summary>
        /// Returns a copy, so callers can iterate it while catch-up coroutines add to and remove
        /// from the live set.
        /// </summary>
        internal static HashSet<int> StillLoading()
        {
            return new HashSet<int>(Active);
        }

        internal static void Reset()
        {
            Active.Clear();
            JoinedThisLevel.Clear();
            SlowWarned.Clear();
            ConnectedAt.Clear();
            InventoryGuard.Reset();
            JoinStatus.Clear();
            ModuleConnectionSync.Clear();
            ExtractionSync.Clear();
        }

        internal static void OnPlayerEntered(Player player)
        {
            if (!PunGate.Ready || player == null || player.IsLocal || _runner == null) return;
            if (!MidRun())
            {
                Log.Debug($"{Name(player)} joined before the run started; nothing to catch up.");
                return;
            }

            JoinStatus.Started(player);
            ExtractionSync.RememberAtEntry(player);

            // Only the host catches players up. Add returns false for an actor already in
            // progress, so a repeated enter event never starts a second CatchUp for the same
            // player.
            if (PhotonNetwork.IsMasterClient && Active.Add(player.ActorNumber))
            {
                JoinedThisLevel.Add(player.ActorNumber);
                ConnectedAt[player.ActorNumber] = Time.unscaledTime;
                StatsSync.ResyncStatDictionaries();
                Log.Info($"Late joiner {Name(player)} connected ({Where()}). Catching them up.");
                Report.Joined();
                _runner.StartCoroutine(CatchUp(player));
            }
        }

        internal static void OnPlayerLeft(Player player)
        {
            if (player == null) return;
            if (Active.Remove(player.ActorNumber))
            {
                // If there is no record, arrived stays 0, and the quick-leave check below then
                // skips.
                string when = ConnectedAt.TryGetValue(player.ActorNumber, out float arrived) ? $", {Since(arrived)} after connecting" : "";

                bool hadAvatar = false;
                try { hadAvatar = FindAvatar(player) != null; } catch (System.Exception) { }
                Log.Info($"Late joiner {Name(player)} left before finishing loading{when} ({ModNote(player.ActorNumber)}; character: {(hadAvatar ? "yes" : "no")}; connection lost: {(player.IsInactive ? "yes" : "no")}).");
                Report.LeftEarly();

                // A disconnect within seconds of connecting: list what only a mod spawns, to help tell why.
                if (arrived > 0f && Time.unscaledTime - arrived < 6f)
                {
                    Log.Info($"They left very quickly. Objects only a mod has, spawned since this game started: {Guard.ModOnlyObjects.SpawnedNames}.");
                }

                if (SlowWarned.Contains(player.ActorNumber)) Report.NotStuck();
            }
            // These run even for players who had already finished loading, so no per-actor record
            // outlives the player.
            SlowWarned.Remove(player.ActorNumber);
            ConnectedAt.Remove(player.ActorNumber);
            JoinedThisLevel.Remove(player.ActorNumber);
            // Between runs there is no live line to update, so skip that.
            if (MidRun()) JoinStatus.Left(player);
            // Whatever this player was holding would otherwise stay restrained, since nobody
            // is around to ask for a give-back.
            if (PunGate.Ready && PhotonNetwork.IsMasterClient && _runner != null) _runner.StartCoroutine(ReleaseAfterLeave());
        }

        static bool MidRun()
        {
            // If any of these throws, the run counts as not started, and the joiner is neither
            // caught up nor shown.
            try { return SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby(); }
            catch { return false; }
        }

        static IEnumerator ReleaseAfterLeave()
        {
            yield return new WaitForSeconds(0.5f);
            // The release only happens when a generated level is up and no lobby transition is
            // running. Otherwise this leave frees nothing.
            if (!Lobby.LobbyGate.InTransition && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)
                InventoryGuard.ReleaseOrphans();
        }

        static IEnumerator CatchUp(Player player)
        {
            int actor = player.ActorNumber;
            // Stopped compares against this name, so a level change ends this catch-up at its next
            // check.
            string level = CurrentLevel();
            // Unscaled time, so pausing or changing the time scale does not stretch the 180 s
            // threshold.
            float start = Time.unscaledTime;

            // Give the network a moment to move their avatar before making vouch announcements.
            yield return new WaitForSeconds(1.5f);
            if (Stopped(player, level)) yield break;

            bool slowWarned = false;
            PlayerAvatar avatar;

            // After 180 s the host says the join looks stuck, but it keeps waiting: if they do
            // arrive, they get caught up then.
            while ((avatar = FindAvatar(player)) == null)
            {
                // The flag makes the warning fire only once. It carries into the vouch loop, so a
                // joiner already warned here is not warned again there.
                if (!slowWarned
                    && Time.unscaledTime - start > GiveUpAfter)
                {
                    slowWarned = true;
                    SlowWarned.Add(actor);
                    Report.Stuck();
                    Log.Warn($"Late joiner {Name(player)} hasn't spawned after {GiveUpAfter} s{RoomSceneNote()}. Still waiting: they're caught up if they arrive (a slow PC can take this long); if they're stuck, they need to rejoin.");
                }
                yield return new WaitForSeconds(0.5f);
                if (Stopped(player, level)) yield break;
            }

            Log.Debug($"{Name(player)}'s avatar appeared after {Since(start)}.");
            yield return new WaitForSeconds(1.5f); // let their object registration settle
            if (Stopped(player, level)) yield break;

            // Sent once per piece.
            int pieces = ModuleConnectionSync.ReplayTo(player);
            Log.Info($"Sent the setup of {pieces} level piece(s) once to {Name(player)} ({ModNote(actor)}).");
            // With no pieces sent, the settle wait and the walkable-area rebuild are both skipped.
            if (pieces > 0)
            {
                yield return new WaitForSeconds(1f); // let the connections settle in their game
                if (Stopped(player, level)) yield break;
                // Rebuild their walkable area around the connected pieces, once.
                if (NavMeshResync.SendTo(player)) Log.Debug($"Asked {Name(player)}'s game to rebuild its walkable area now that the level pieces are connected.");
            }

            // Free anything a disconnected player was holding, before the snapshot goes out.
            InventoryGuard.ReleaseOrphans();

            // Stopped is checked before each step. The 0.25 s gap spreads the six messages over
            // about 1.5 s instead of one frame.
            foreach (var step in Steps)
            {
                if (Stopped(player, level)) yield break;
                var watch = System.Diagnostics.Stopwatch.StartNew();
                int sent = step.Send(player);
                SlowNote(step.Name, watch);
                Log.Debug($"Sent {sent} {step.Name} update(s) to {Name(player)}.");
                yield return new WaitForSeconds(0.25f);
            }

            int levelState = 0;
            // One part per frame rather than 0.25 s apart, so only one send's cost lands in any
            // frame.
            foreach (var part in LevelStateSync.Parts)
            {
                if (Stopped(player, level)) yield break;
                var watch = System.Diagnostics.Stopwatch.StartNew();
                levelState += part.Send(player);
                SlowNote($"level state ({part.Label})", watch);
                yield return null; // one part per frame
            }
            Log.Debug($"Sent {levelState} level state update(s) to {Name(player)}.");
            yield return new WaitForSeconds(0.25f);
            if (Stopped(player, level)) yield break;

            var snapWatch = System.Diagnostics.Stopwatch.StartNew();
            bool sentMap = LevelSnapshot.SendTo(player);
            SlowNote("level snapshot", snapWatch);
            Log.Debug($"Level snapshot to {Name(player)}{(sentMap ? " sent." : " not sent.")}");

            // Tell everyone already here who they are, so their voices reach him.
            int ahead = Vouch.ForOthers(player, full: true);
            Log.Debug($"Vouched for {ahead} other player(s) to {Name(player)}.");

            // Keep vouching until he is loaded: every 5 s, every 15 s once the join looks slow.
            float nextVouch = Time.unscaledTime + RevouchInterval;
            var vouchEvery = RevouchInterval;
            // Loop until the avatar has finished its level intro, or, in the truck, has spawned.
            while (!JoinStatus.Loaded(avatar))
            {
                // A destroyed avatar compares equal to null. That ends the catch-up without the
                // Stopped log line.
                if (avatar == null)
                {
                    Active.Remove(actor);
                    yield break;
                }

                if (!slowWarned && Time.unscaledTime - start > GiveUpAfter)
                {
                    slowWarned = true;
                    SlowWarned.Add(actor);
                    Report.Stuck();
                    Log.Warn($"Late joiner {Name(player)} is still on the loading screen after {GiveUpAfter} s ({ModNote(actor)}){RoomSceneNote()}. Still waiting, so their voice and map are sent when they arrive.");
                }
                // Once warned, re-vouching slows from 5 s to 15 s. For example, a vouch due at 185
                // s is followed by the next at 200 s.
                if (slowWarned) vouchEvery = 15f; // quieter, but it never gives up
                if (Time.unscaledTime >= nextVouch)
                {
                    nextVouch = Time.unscaledTime + vouchEvery;
                    ahead = Vouch.ForOthers(player, full: false);
                    Log.Debug($"Still loading; vouched again for {ahead} player(s) to {Name(player)}.");
                }
                yield return new WaitForSeconds(0.5f);
                if (Stopped(player, level)) yield break;
            }

            // Only reached once the joiner has loaded.
            Active.Remove(actor);
            if (SlowWarned.Remove(actor))
            {
                Report.NotStuck();
            }

            Log.Info($"Late joiner {Name(player)} finished loading in {Since(start)} ({ModNote(actor)}).");
            // The time is measured from when the coroutine started, so it includes the first 1.5 s
            // wait.
            Report.Loaded(Time.unscaledTime - start, Handshake.HasMod(actor));
            Moderation.LoadRecords.Joined(player, Time.unscaledTime - start);

            int links = Vouch.VoiceToOthers(player, avatar);
            Log.Debug($"Relinked {Name(player)}'s voice for {links} player(s).");

            // After the scene has had a moment to settle, announce everyone's voice once more.
            if (_runner != null) _runner.StartCoroutine(VoicesAfterLoad(player, level));
            // Joiners that have LateJoinPlus with map sync enabled get no map reveal tour.
            bool adoptingPeer = Handshake.IsLateJoinPlus(actor)
                && Parts.MapSyncEnabled != null && Parts.MapSyncEnabled.Value;
            if (ModConfig.RevealMap.Value && !adoptingPeer && _runner != null)
                _runner.StartCoroutine(MapReveal.Tour(player));
        }

        static IEnumerator VoicesAfterLoad(Player player, string level)
        {
            // Two passes, seconds apart.
            foreach (float wait in new[] { 2f, 5f })
            {
                yield return new WaitForSeconds(wait);
                // Each pass re-checks the host role, the level and presence. The passes land 2 s
                // and 7 s after loading.
                if (!ModConfig.On || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient
                    || CurrentLevel() != level || PhotonNetwork.CurrentRoom?.GetPlayer(player.ActorNumber) == null)
                    yield break;
                int links = Vouch.VoicesToJoiner(player);
                Log.Debug($"Sent {links} player(s)' voice links to {Name(player)} again, so they can hear everyone.");
            }
        }

        /// <summary>
        /// Times only the synchronous send inside one frame. Anything at or above 20 ms is logged
        /// and reported.
        /// </summary>
        static void SlowNote(string what, System.Diagnostics.Stopwatch watch)
        {
            double ms = watch.Elapsed.TotalMilliseconds;
            if (ms >= SlowStepMs)
            {
                Log.Debug($"[perf] Catch-up step '{what}' took {ms:0} ms in one frame.");
                Report.SlowStep(ms);
            }
        }
        const double SlowStepMs = 20d;

        /// <summary>
        /// Whether the host should stop working on this joiner: they left, they hit a new
        /// level, or the mod was turned off. Clears them from the active set and says so the
        /// first time it happens. Every step after each wait calls this and leaves if it's
        /// true, instead of finishing the catch-up for someone who is no longer there.
        /// </summary>
        static bool Stopped(Player player, string level)
        {
            if (Active.Contains(player.ActorNumber) && ModConfig.On && PhotonNetwork.InRoom && CurrentLevel() == level)
            {
                return false;
            }
            // Remove succeeds only the first time, so the stop is logged once per joiner.
            if (Active.Remove(player.ActorNumber))
            {
                Log.Debug($"Stopped catching up {Name(player)}: the level changed or the mod was turned off.");
            }
            return true;
        }

        static string ModNote(int actor)
        {
            if (!Handshake.HasMod(actor)) return "without LateJoinPlus";
            return "has LateJoinPlus";
        }

        /// <summary>
        /// The scene the room's properties record, for the slow-join warnings.
        /// </summary>
        static string RoomSceneNote()
        {
            object curScn = null;
            // With no current room, curScn stays null and the note reads "unset".
            PhotonNetwork.CurrentRoom?.CustomProperties.TryGetValue("curScn", out curScn);
            return $" (room scene: '{curScn ?? "unset"}')";
        }

        static string Since(float start) => $"{Time.unscaledTime - start:0.0} s";

        static string CurrentLevel()
        {
            // Returns an empty string when there is no current level or on error. A name captured
            // as empty only keeps matching while there is still no level.
            try { return RunManager.instance?.levelCurrent != null ? RunManager.instance.levelCurrent.name : string.Empty; }
            catch { return string.Empty; }
        }

        static string Where()
        {
            try
            {
                if (SemiFunc.RunIsShop()) return "shop";
                if (SemiFunc.RunIsLobby()) return "truck";
                return $"level {CurrentLevel()}";
            }
            catch { return "unknown"; }
        }

        static PlayerAvatar FindAvatar(Player player)
        {
            try { return SemiFunc.PlayerAvatarGetFromPhotonPlayer(player); }
            catch { return null; }
        }

        internal static string Name(Player player)
        {
            if (player == null) return "unknown";
            // An empty nickname falls back to the actor number, for example "#3".
            return string.IsNullOrEmpty(player.NickName) ? $"#{player.ActorNumber}" : Guard.Guard.SafeName(player.NickName, player.ActorNumber);
        }
    }
}
