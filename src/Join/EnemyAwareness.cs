using System;
using System.Collections.Generic;
using LateJoinPlus.Core;

namespace LateJoinPlus.Join
{
    /// <summary>
    /// Registers every known player with the enemy trackers, so that enemies also see players
    /// who joined after the enemies were created. It can register players with a single
    /// tracker, or sweep the scene for all trackers.
    /// </summary>
    internal static class EnemyAwareness
    {
        /// <summary>
        /// Shared buffer reused by every call, so a list returned by PlayerViewIds is overwritten
        /// by the next call and must be used before calling again.
        /// </summary>
        private static readonly List<int> Scratch = new List<int>();

        /// <summary>
        /// Every entry point checks this first, so turning the mod off stops all registration.
        /// </summary>
        private static bool Wanted => ModConfig.On;

        /// <summary>The view ids of every player avatar in the game's <c>PlayerList</c> that
        /// has a view. Empty when the game has no list.</summary>
        private static List<int> PlayerViewIds()
        {
            Scratch.Clear();
            // A missing director or list yields an empty list rather than an error.
            if (GameDirector.instance?.PlayerList == null)
            {
                return Scratch;
            }
            foreach (var player in GameDirector.instance.PlayerList)
            {
                if (player == null || player.photonView == null)
                {
                    continue;
                }
                // A view id of zero means the view has no network id yet, so there is nothing an
                // enemy could track.
                if (player.photonView.ViewID == 0)
                {
                    continue;
                }
                // Players are not deduplicated here; a player listed twice is registered twice.
                Scratch.Add(player.photonView.ViewID);
            }
            return Scratch;
        }

        /// <summary>
        /// Registers every known player with this enemy tracker.
        /// </summary>
        internal static void EnsureFor(EnemyOnScreen onScreen)
        {
            if (!Wanted || onScreen == null)
            {
                return;
            }
            // A failing tracker is only logged, so one bad enemy cannot stop the join flow that
            // called this.
            try
            {
                // Fetched inside the try so a failure while reading the player list is also
                // caught.
                var players = PlayerViewIds();
                for (int i = 0; i < players.Count; i++)
                {
                    onScreen.PlayerAdded(players[i]);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("EnemyOnScreen registration failed: " + ex);
            }
        }

        internal static void EnsureFor(EnemyVision vision)
        {
            if (!Wanted || vision == null)
            {
                return;
            }
            try
            {
                var players = PlayerViewIds();
                for (int i = 0; i < players.Count; i++)
                {
                    vision.PlayerAdded(players[i]);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("EnemyVision registration failed: " + ex);
            }
        }

        /// <summary>
        /// Sweeps the scene for enemy trackers and registers every known player with each.
        /// </summary>
        internal static void RegisterAllPlayers()
        {
            if (!Wanted)
            {
                return;
            }
            var players = PlayerViewIds();
            // With no players there is nothing to register, and the scene sweep is skipped.
            if (players.Count == 0)
            {
                return;
            }
            int trackers = 0;
            try
            {
                // Passing true also finds inactive trackers, so enemies not yet switched on
                // already know every player.
                foreach (var onScreen in UnityEngine.Object.FindObjectsOfType<EnemyOnScreen>(true))
                {
                    if (onScreen == null)
                    {
                        continue;
                    }
                    for (int i = 0; i < players.Count; i++)
                    {
                        onScreen.PlayerAdded(players[i]);
                    }
                    // Counts trackers, not registrations: 3 players and 2 trackers log "3
                    // player(s) with 2 enemy tracker(s)".
                    trackers++;
                }
                foreach (var vision in UnityEngine.Object.FindObjectsOfType<EnemyVision>(true))
                {
                    if (vision == null)
                    {
                        continue;
                    }
                    for (int i = 0; i < players.Count; i++)
                    {
                        vision.PlayerAdded(players[i]);
                    }
                    trackers++;
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Could not sweep enemies for player registration: " + ex);
                // Returns without the summary log, since the count would only cover part of the
                // sweep.
                return;
            }
            if (trackers > 0)
            {
                Log.Debug("Registered " + players.Count + " player(s) with " + trackers +
                    " enemy tracker(s) so enemies can see late joiners.");
            }
            else
            {
                Log.Debug("No enemy trackers present yet; nothing to register.");
            }
        }
    }
}
