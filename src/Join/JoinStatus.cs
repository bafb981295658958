using System.Collections.Generic;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Join
{
    /// <summary>
    /// The list of late joiners shown on screen: who is still connecting or loading, who has
    /// just joined, and who has left.
    /// </summary>
    internal static class JoinStatus
    {
        static readonly System.Reflection.FieldInfo AnimDoneField = Reflect.Field(typeof(PlayerAvatar), "levelAnimationCompleted");
        static readonly System.Reflection.FieldInfo SpawnedField = Reflect.Field(typeof(PlayerAvatar), "spawned");
        static readonly Dictionary<int, Entry> Entries = new Dictionary<int, Entry>();
        /// <summary>
        /// Reused between refreshes. Callers get this same list back, so its contents change on the
        /// next refresh.
        /// </summary>
        static readonly List<(string, Phase)> Lines = new List<(string, Phase)>();
        static float _nextRefresh;

        internal static void Started(Player player)
        {
            Entries[player.ActorNumber] = new Entry { Player = player };
        }

        internal static void Left(Player player)
        {
            // A fresh entry, so AddedAt becomes the leave time and the 10 s countdown starts
            // there.
            Entries[player.ActorNumber] = new Entry { Player = player, LeftAt = Time.unscaledTime };
        }

        internal static void Clear()
        {
            Entries.Clear();
        }

        /// <summary>
        /// Whether this avatar has finished its level intro. In the truck, being spawned counts too.
        /// </summary>
        internal static bool Loaded(PlayerAvatar avatar)
        {
            if (avatar == null) return false;
            // If the field can't be read, it counts as false.
            if (Reflect.Get<bool>(AnimDoneField, avatar, false)) return true;
            try { return SemiFunc.RunIsLobby() && Reflect.Get<bool>(SpawnedField, avatar, false); }
            catch { return false; }
        }

        internal enum Phase
        {
            Connecting,
            Loading,
            Joined,
            Left
        }

        internal static List<(string Text, Phase How)> Current()
        {
            // The list is rebuilt at most every 0.25 s. In between, the previous lines are
            // returned.
            if (Time.unscaledTime < _nextRefresh) return Lines;
            _nextRefresh = Time.unscaledTime + 0.25f;
            Lines.Clear();
            List<int> expired = new List<int>();
            foreach (KeyValuePair<int, Entry> pair in Entries)
            {
                Entry entry = pair.Value;
                Phase how;
                // LeftAt of zero is the "still here" marker.
                if (entry.LeftAt > 0f)
                {
                    if (Time.unscaledTime - entry.LeftAt > ShowFor) { expired.Add(pair.Key); continue; }
                    how = Phase.Left;
                }
                else
                {
                    PlayerAvatar avatar = null;
                    try { avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(entry.Player); } catch { }
                    if (avatar == null) how = Phase.Connecting;
                    else if (!Loaded(avatar)) how = Phase.Loading;
                    else
                    {
                        // Stamped the first time a refresh sees them loaded, so the 15 s runs from
                        // that refresh, not from the actual load.
                        if (entry.JoinedAt == 0f) entry.JoinedAt = Time.unscaledTime;
                        if (Time.unscaledTime - entry.JoinedAt > JoinedShowFor) { expired.Add(pair.Key); continue; }
                        how = Phase.Joined;
                    }
                }
                // The mod markers only appear on the host. Other players see names without a
                // prefix.
                string mod = !PhotonNetwork.IsMasterClient ? "" : (Handshake.HasMod(pair.Key) ? "[O] " : "[X] ");
                Lines.Add((mod + JoinQueue.Name(entry.Player), how));
            }
            // Entries are removed after the loop, because removing from a dictionary while
            // enumerating it throws.
            foreach (int key in expired)
            {
                Entry dropped;
                if (Entries.TryGetValue(key, out dropped))
                    Log.Debug($"Join status: took {JoinQueue.Name(dropped.Player)}'s line down after {Time.unscaledTime - dropped.AddedAt:0.0} s on screen.");
                Entries.Remove(key);
            }
            return Lines;
        }

        /// <summary>
        /// How long a departed player's line stays up before being removed. Long enough to read,
        /// short enough that a player leaving quietly halfway through a level does not leave a
        /// line behind for the rest of the run.
        /// </summary>
        const float ShowFor = 10f;

        /// <summary>
        /// How long a player's "joined" line stays up once they have loaded. They are loaded and
        /// there is nothing left to report, so this is a short goodbye rather than a permanent row.
        /// </summary>
        const float JoinedShowFor = 15f;

        sealed class Entry
        {
            internal Player Player;
            internal float JoinedAt;
            /// <summary>Zero while the player is still here; otherwise when they left.</summary>
            internal float LeftAt;
            /// <summary>When the line went on screen.</summary>
            internal readonly float AddedAt = Time.unscaledTime;
        }
    }
}
