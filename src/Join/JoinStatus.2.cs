using System.Collections.Generic;
using System.Reflection;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Join
{
    /// <summary>
    /// Status rows about joining players, each marked with whether they have the mod.
    /// 
    /// Phases for a row:
    ///   Connecting — Photon has let them in, their avatar does not exist yet.
    ///   Loading    — their avatar exists, but they have not finished loading in.
    ///   Joined     — the game has spawned them in; the row goes after a few seconds.
    ///   Left       — dropped; the row is taken down after a few seconds.
    /// </summary>
    internal static class JoinStatus
    {
        /// <summary>
        /// Default false in Loaded: a field that cannot be read means not yet loaded.
        /// </summary>
        private static readonly FieldInfo AnimDoneField =
            Reflect.Field(typeof(PlayerAvatar), "levelAnimationCompleted");
        private static readonly FieldInfo SpawnedField =
            Reflect.Field(typeof(PlayerAvatar), "spawned");

        private const float ShowFor = 10f;
        private const float JoinedShowFor = 15f;

        private sealed class Entry
        {
            internal Player Player;
            /// <summary>
            /// Set when the entry is made, so it is the time the row was first put up or reset by
            /// Left.
            /// </summary>
            internal float AddedAt = Time.unscaledTime;
            internal float JoinedAt;       // when the game actually had them spawned in
            internal float LeftAt;
        }

        internal enum Phase { Connecting, Loading, Joined, Left }
        private static readonly Dictionary<int, Entry> Entries = new Dictionary<int, Entry>();
        private static readonly List<(string line, Phase phase)> Lines =
            new List<(string, Phase)>();

        /// <summary>
        /// Replaces any older row for the same actor number, so a player who leaves and rejoins
        /// starts over from Connecting.
        /// </summary>
        internal static void Started(Player player) =>
            Entries[player.ActorNumber] = new Entry { Player = player };

        internal static void Left(Player player) =>
            Entries[player.ActorNumber] = new Entry { Player = player, LeftAt = Time.unscaledTime };

        /// <summary>Drops every row, e.g. when a new level starts.</summary>
        internal static void Clear() => Entries.Clear();

        /// <summary>True once this player's own end-of-loading animation has finished,
        /// or, in the lobby, once they have spawned.</summary>
        internal static bool Loaded(PlayerAvatar avatar)
        {
            if (avatar == null) return false;
            if (Reflect.Get(AnimDoneField, avatar, false)) return true;
            try { return SemiFunc.RunIsLobby() && Reflect.Get(SpawnedField, avatar, false); }
            catch { return false; }
        }

        internal static List<(string line, Phase phase)> Current()
        {
            // Rebuilt at most every 0.25 s; between rebuilds callers get the same list, so they
            // must not keep or change it.
            if (Time.unscaledTime < _nextRefresh) return Lines;
            _nextRefresh = Time.unscaledTime + 0.25f;
            Lines.Clear();

            List<int> expired = new List<int>();
            foreach (KeyValuePair<int, Entry> pair in Entries)
            {
                Entry entry = pair.Value;
                Phase phase;

                // Zero means still present; unscaledTime is past zero by the time anyone leaves.
                if (entry.LeftAt > 0f)
                {
                    // Left rows stay 10 s from leaving; Joined rows stay 15 s from when this loop
                    // first saw them loaded, not from when they really loaded.
                    if (Time.unscaledTime - entry.LeftAt > ShowFor) { expired.Add(pair.Key); continue; }
                    phase = Phase.Left;
                }
                else
                {
                    PlayerAvatar avatar = null;
                    // A player who cannot be looked up stays in Connecting.
                    try { avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(entry.Player); }
                    catch { }

                    if (avatar == null) phase = Phase.Connecting;
                    else if (!Loaded(avatar)) phase = Phase.Loading;
                    else
                    {
                        if (entry.JoinedAt == 0f) entry.JoinedAt = Time.unscaledTime;
                        if (Time.unscaledTime - entry.JoinedAt > JoinedShowFor)
                        { expired.Add(pair.Key); continue; }
                        phase = Phase.Joined;
                    }
                }

                string mark = Handshake.HasMod(pair.Key) ? "[O] " : "[X] ";
                Lines.Add((mark + JoinQueue.Name(entry.Player), phase));
            }

            // Removed after the loop, since removing from a Dictionary while enumerating it
            // throws.
            foreach (int actor in expired)
            {
                if (Entries.TryGetValue(actor, out Entry gone))
                    Log.Debug("Join status: took " + JoinQueue.Name(gone.Player) + "'s"
                        + " line down after " + (Time.unscaledTime - gone.AddedAt).ToString("0.0")
                        + " s on screen.");
                Entries.Remove(actor);
            }
            return Lines;
        }
        private static float _nextRefresh;
    }
}
