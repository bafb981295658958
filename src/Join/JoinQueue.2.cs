/*
 * Catches up players who join mid-run, on the host. OnPlayerEntered records the joiner in Active
 * and JoinedThisLevel and starts CatchUp on the runner given to Attach. CatchUp waits for the
 * avatar, replays level pieces, drops orphaned items, sends the Steps and the level state parts,
 * then vouches for the others until the joiner has loaded, and finishes with voice links and the
 * map reveal. Between yields it calls Stopped, which ends the coroutine once the actor leaves
 * Active, the level name changes or the mod is off. Active is also read by InventoryGuard through
 * StillLoading, and Reset clears all of this per-level state at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using LateJoinPlus.Core;
using LateJoinPlus.Lobby;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Join
{
    internal static class JoinQueue
    {
        /// <summary>
        /// Measured from the start of CatchUp in unscaled seconds, so the avatar wait and the
        /// loading wait share one 180 s budget rather than getting 180 s each.
        /// </summary>
        private const float GiveUpAfter = 180f;
        /// <summary>
        /// While the joiner is still loading, the vouch for the players already present is repeated
        /// at this spacing.
        /// </summary>
        private const float RevouchInterval = 5f;
        // A catch-up step that takes this long in one frame is logged as slow.
        private const double SlowStepMs = 20;

        // The MonoBehaviour the catch-up coroutines run on.
        private static MonoBehaviour _runner;

        /// <summary>
        /// Must be called before any join is handled: with no runner, OnPlayerEntered returns at
        /// once and nobody is caught up.
        /// </summary>
        internal static void Attach(MonoBehaviour runner)
        {
            _runner = runner;
        }

        internal static MonoBehaviour Runner { get { return _runner; } }

        // The catch-up steps, sent one after another to the joiner.
        private static readonly (string Name, Func<Player, int> Send)[] Steps =
        {
            ("run statistics", new Func<Player, int>(StatsSync.SendTo)),
            ("item identities", new Func<Player, int>(WorldStateSync.SendItemNamesTo)),
            ("battery states", new Func<Player, int>(WorldStateSync.SendBatteryStateTo)),
            ("equipped items", new Func<Player, int>(WorldStateSync.SendEquippedItemsTo)),
            ("item values", new Func<Player, int>(WorldStateSync.SendValuesTo)),
            ("extraction points", new Func<Player, int>(ExtractionSync.SendTo)),
        };

        // Late joiners the host is still catching up.
        private static readonly HashSet<int> Active = new HashSet<int>();
        // Everyone who joined mid-run on this level.
        private static readonly HashSet<int> JoinedThisLevel = new HashSet<int>();

        // A player who joined mid-level without the mod has no working inventory slots.
        internal static bool IsSlotless(int actor)
        {
            // Both conditions are needed. JoinedThisLevel is filled only on the host and only for
            // mid-run joiners, so a player present before the run, or any player as seen from a
            // client, is never slotless even without the mod.
            return JoinedThisLevel.Contains(actor) && !Handshake.HasMod(actor);
        }

        internal static HashSet<int> StillLoading()
        {
            // A copy, so the caller can test membership without being able to change which joiners
            // are still being caught up.
            return new HashSet<int>(Active);
        }

        // A level change abandons whoever was still in the middle of loading when it happened.
        internal static void Reset()
        {
            // A CatchUp still running for an actor cleared here finds it missing from Active at
            // its next Stopped check and ends quietly.
            Active.Clear();
            JoinedThisLevel.Clear();
            InventoryGuard.Reset();
            JoinStatus.Clear();
            ModuleConnectionSync.Clear();
            ExtractionSync.Clear();
        }

        internal static void OnPlayerEntered(Player player)
        {
            // The local player's own entry is skipped, as is any join before the Photon gate is
            // ready.
            if (!PunGate.Ready || player == null || player.IsLocal || _runner == null)
            {
                return;
            }

            if (!MidRun())
            {
                Log.Debug(Name(player) + " joined before the run started; nothing to catch up.");
                return;
            }
            // These two run on every client that sees the join, before the host-only check below.
            JoinStatus.Started(player);
            ExtractionSync.RememberAtEntry(player);

            // Only the host catches a joiner up, and only once.
            if (!PhotonNetwork.IsMasterClient || !Active.Add(player.ActorNumber))
            {
                return;
            }

            // Reached only once per actor: if Active already held them, Add returned false above,
            // so a repeated enter event starts no second coroutine.
            JoinedThisLevel.Add(player.ActorNumber);
            StatsSync.ResyncStatDictionaries();
            Log.Info("Late joiner " + Name(player) + " connected (" + Where() + "). Catching them up.");
            Report.Joined();
            _runner.StartCoroutine(CatchUp(player));
        }

        internal static void OnPlayerLeft(Player player)
        {
            if (player == null)
            {
                return;
            }
            // Removing the actor from Active is what makes the running CatchUp stop at its next
            // check.
            if (Active.Remove(player.ActorNumber))
            {
                Log.Info("Late joiner " + Name(player) + " left before finishing loading.");
                Report.LeftEarly();
            }
            // From here on IsSlotless is false for this actor, so InventoryGuard no longer holds
            // items back for them.
            JoinedThisLevel.Remove(player.ActorNumber);
            if (MidRun())
            {
                JoinStatus.Left(player);
            }

            // Whatever the player was holding is dropped after a short wait.
            if (!PunGate.Ready || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            if (_runner != null)
            {
                // Only the host drops held items, and the half-second wait lets the departed
                // avatar leave first so its items count as having no owner.
                _runner.StartCoroutine(ReleaseAfterLeave());
            }
        }

        // In a level, the shop or the lobby.
        private static bool MidRun()
        {
            try
            {
                // The lobby counts as mid-run too. Any exception from these queries is treated as
                // not mid-run, so no catch-up starts.
                return SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby();
            }
            catch
            {
                return false;
            }
        }

        private static IEnumerator ReleaseAfterLeave()
        {
            yield return new WaitForSeconds(0.5f);
            // Orphans are dropped only on a generated level outside a transition. Otherwise they
            // are skipped until the next catch-up calls ReleaseOrphans.
            if (LobbyGate.InTransition || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                yield break;
            }
            InventoryGuard.ReleaseOrphans();
        }

        private static IEnumerator CatchUp(Player player)
        {
            int actor = player.ActorNumber;
            // Captured once. Stopped compares every later reading with it, so a level change
            // aborts this catch-up.
            string level = CurrentLevel();
            float start = Time.unscaledTime;

            // Give Photon a moment to finish building their avatar.
            yield return new WaitForSeconds(1.5f);
            if (Stopped(player, level))
            {
                yield break;
            }

            // Wait for their avatar to actually appear.
            PlayerAvatar avatar;
            // Polls every half second. Stopped is checked after each wait, so a departure or level
            // change also ends the wait.
            for (avatar = FindAvatar(player); avatar == null; avatar = FindAvatar(player))
            {
                if (Time.unscaledTime - start > GiveUpAfter)
                {
                    // The actor leaves Active on giving up, so StillLoading no longer lists them
                    // and InventoryGuard stops treating them as loading.
                    Active.Remove(actor);
                    Report.Stuck();
                    Log.Warn("Late joiner " + Name(player) + " never spawned within " + GiveUpAfter + " s" + RoomSceneNote() + ". They are probably stuck loading and need to rejoin.");
                    yield break;
                }
                yield return new WaitForSeconds(0.5f);
                if (Stopped(player, level))
                {
                    yield break;
                }
            }
            Log.Debug(Name(player) + "'s avatar appeared after " + Since(start) + ".");

            yield return new WaitForSeconds(1.5f);
            if (Stopped(player, level))
            {
                yield break;
            }

            // Only when at least one level piece was sent does the walkable-area rebuild below
            // follow, one second later.
            int sent = ModuleConnectionSync.ReplayTo(player);
            Log.Info("Sent the setup of " + sent + " level piece(s) once to " + Name(player) + " (" + ModNote(actor) + ").");
            if (sent > 0)
            {
                // Once the level pieces are connected, ask their game to rebuild its walkable area.
                yield return new WaitForSeconds(1f);
                if (Stopped(player, level))
                {
                    yield break;
                }
                if (NavMeshResync.SendTo(player))
                {
                    Log.Debug("Asked " + Name(player) + "'s game to rebuild its walkable area now that the level pieces are connected.");
                }
            }
            // Drop items still held for players who are gone before going on.
            InventoryGuard.ReleaseOrphans();
            // Stopped is checked before each step, so a joiner who leaves part-way gets none of
            // the remaining steps. Each step is timed by SlowNote and followed by a 0.25 s wait.
            foreach ((string Name, Func<Player, int> Send) step in Steps)
            {
                if (Stopped(player, level))
                {
                    yield break;
                }
                Stopwatch watch = Stopwatch.StartNew();
                int n = step.Send(player);
                SlowNote(step.Name, watch);
                Log.Debug("Sent " + n + " " + step.Name + " update(s) to " + Name(player) + ".");
                yield return new WaitForSeconds(0.25f);
            }

            // The level's own state, one part per frame.
            int levelState = 0;
            // The yield return null gives each part a frame of its own, so SlowNote times one part
            // at a time.
            foreach ((string label, Func<Player, int> send) in LevelStateSync.Parts)
            {
                if (Stopped(player, level))
                {
                    yield break;
                }
                Stopwatch watch = Stopwatch.StartNew();
                levelState += send(player);
                SlowNote("level state (" + label + ")", watch);
                yield return null;
            }
            Log.Debug("Sent " + levelState + " level state update(s) to " + Name(player) + ".");
            yield return new WaitForSeconds(0.25f);
            if (Stopped(player, level))
            {
                yield break;
            }

            Stopwatch snapStart = Stopwatch.StartNew();
            // The result only changes the log line; the vouching below goes ahead either way.
            bool snapSent = LevelSnapshot.SendTo(player);
            SlowNote("level snapshot", snapStart);
            Log.Debug("Level snapshot to " + Name(player) + (snapSent ? " sent." : " not sent."));

            // Now vouch for everyone already here to the joiner.
            int heard = Vouch.ForOthers(player, true);
            Log.Debug("Vouched for " + heard + " other player(s) to " + Name(player) + ".");

            // Wait for them to finish loading, vouching again every few seconds.
            float nextVouch = Time.unscaledTime + RevouchInterval;
            // The avatar == null check also catches a destroyed Unity object, which ends the
            // catch-up without a stall warning.
            while (!JoinStatus.Loaded(avatar))
            {
                if (avatar == null)
                {
                    Active.Remove(actor);
                    yield break;
                }
                // Still measured from the same start, so a joiner whose avatar took 100 s to
                // appear has 80 s left to load.
                if (Time.unscaledTime - start > GiveUpAfter)
                {
                    Active.Remove(actor);
                    Report.Stuck();
                    Log.Warn("Late joiner " + Name(player) + " is still on the loading screen after " + GiveUpAfter + " s (" + ModNote(actor) + ")" + RoomSceneNote() + ".");
                    yield break;
                }
                if (Time.unscaledTime >= nextVouch)
                {
                    nextVouch = Time.unscaledTime + RevouchInterval;
                    heard = Vouch.ForOthers(player, false);
                    Log.Debug("Still loading; vouched again for " + heard + " player(s) to " + Name(player) + ".");
                }
                yield return new WaitForSeconds(0.5f);
                if (Stopped(player, level))
                {
                    yield break;
                }
            }
            // Leaving Active here means StillLoading no longer lists the actor, so InventoryGuard
            // may now let slots be used.
            Active.Remove(actor);

            Log.Info("Late joiner " + Name(player) + " finished loading in " + Since(start) + " (" + ModNote(actor) + ").");
            Report.Loaded(Time.unscaledTime - start, Handshake.HasMod(actor));

            // Relink voice between the joiner and the others.
            int voiceLinks = Vouch.VoiceToOthers(player, avatar);
            Log.Debug("Relinked " + Name(player) + "'s voice for " + voiceLinks + " player(s).");
            if (_runner != null)
            {
                _runner.StartCoroutine(VoicesAfterLoad(player, level));
            }

            // Reveal the map to the joiner, unless their own mod syncs the map already.
            bool mapSyncSelf = Handshake.IsLateJoinPlus(actor) && Parts.MapSyncEnabled != null
                && Parts.MapSyncEnabled.Value;
            // A LateJoinPlus joiner with its own map sync on is skipped, since their game already
            // gets the map.
            if (ModConfig.RevealMap.Value && !mapSyncSelf && _runner != null)
            {
                _runner.StartCoroutine(MapReveal.Tour(player));
            }
        }

        // Sends the other players' voice links to the joiner again, twice, so they can hear everyone.
        private static IEnumerator VoicesAfterLoad(Player player, string level)
        {
            // The waits add up, so the links are resent about 2 s and 7 s after this coroutine
            // starts.
            foreach (float wait in new[] { 2f, 5f })
            {
                yield return new WaitForSeconds(wait);
                // Stops on the first failed check: mod off, room left, host role lost, level
                // changed, or the joiner no longer in the room.
                if (!ModConfig.On || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient
                    || CurrentLevel() != level || PhotonNetwork.CurrentRoom?.GetPlayer(player.ActorNumber) == null)
                {
                    yield break;
                }
                int links = Vouch.VoicesToJoiner(player);
                Log.Debug("Sent " + links + " player(s)' voice links to " + Name(player) + " again, so they can hear everyone.");
            }
        }

        // Logs a catch-up step that took too long in one frame.
        private static void SlowNote(string what, Stopwatch watch)
        {
            double ms = watch.Elapsed.TotalMilliseconds;
            if (ms >= SlowStepMs)
            {
                Log.Debug("[perf] Catch-up step '" + what + "' took " + ms.ToString("0") + " ms in one frame.");
                Report.SlowStep(ms);
            }
        }

        // True if the catch-up should stop: the late joiner is gone, the level has changed
        // out from under it, or the mod was turned off while it was running.
        private static bool Stopped(Player player, string level)
        {
            // Remove returns true only the first time, so the stop is logged once even if several
            // checks fail later.
            bool ok = Active.Contains(player.ActorNumber) && ModConfig.On
                      && PhotonNetwork.InRoom && CurrentLevel() == level;
            if (!ok && Active.Remove(player.ActorNumber))
            {
                Log.Debug("Stopped catching up " + Name(player) + ": the level changed or the mod was turned off.");
            }
            return !ok;
        }

        // --- helpers ---

        private static string ModNote(int actor)
        {
            return Handshake.HasMod(actor) ? "has LateJoinPlus" : "without LateJoinPlus";
        }

        // The scene the room's custom properties name, for the stall warnings.
        private static string RoomSceneNote()
        {
            object scene = null;
            // The value under the room's "curScn" custom property, or "unset" when the key or the
            // room is missing.
            PhotonNetwork.CurrentRoom?.CustomProperties.TryGetValue("curScn", out scene);
            return " (room scene: '" + (scene ?? "unset") + "')";
        }

        private static string Since(float start)
        {
            return (Time.unscaledTime - start).ToString("0.0") + " s";
        }

        private static string CurrentLevel()
        {
            try
            {
                // An empty string, also returned on exceptions, still compares equal between two
                // readings, so a catch-up without a current level is not stopped by this check.
                return RunManager.instance?.levelCurrent?.name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // Where the run is, for the join log line.
        private static string Where()
        {
            try
            {
                if (SemiFunc.RunIsShop())
                {
                    return "shop";
                }
                if (SemiFunc.RunIsLobby())
                {
                    return "truck";
                }
                return "level " + CurrentLevel();
            }
            catch
            {
                return "unknown";
            }
        }

        private static PlayerAvatar FindAvatar(Player player)
        {
            try
            {
                return SemiFunc.PlayerAvatarGetFromPhotonPlayer(player);
            }
            catch
            {
                return null;
            }
        }

        internal static string Name(Player player)
        {
            if (player == null)
            {
                return "unknown";
            }
            // Falls back to the actor number, e.g. "#3" for actor 3 with no nickname.
            return string.IsNullOrEmpty(player.NickName) ? "#" + player.ActorNumber : player.NickName;
        }

    }
}
