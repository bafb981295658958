using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Join;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.MapSync
{
    /// <summary>
    /// Map Sync (once the separate Map Sync Fix): the host sends a player who joins mid-level
    /// the rooms explored so far, and that player's game uncovers them on its map. A joiner
    /// whose host sends nothing can uncover every room instead (RevealAllRoomsWhenHostHasNoMod).
    ///
    /// PUN custom event, like Handshake and LevelSnapshot; games without it ignore the code.
    /// </summary>
    internal static class MapSync
    {
        /// <summary>Map Sync > Enabled: send as host, apply as joiner.</summary>
        internal static bool MapSyncEnabled;

        /// <summary>Map Sync > RevealAllRoomsWhenHostHasNoMod.</summary>
        internal static bool RevealAllFallback;

        private const byte Event = 171;
        private const string Tag = "LJPMapSync";

        /// <summary>How long a mid-level joiner waits for the host's rooms before deciding the
        /// host has no map sync.</summary>
        private const float HostWait = 20f;

        /// <summary>How long a room waits for its map cover before it is uncovered anyway.</summary>
        private const float CoverWait = 15f;

        /// <summary>Host: players who joined during a running level, with that level. Their rooms
        /// go out once their avatar exists here, which means their level has loaded.</summary>
        private static readonly Dictionary<int, LevelGenerator> Waiting = new Dictionary<int, LevelGenerator>();

        /// <summary>Joiner: set on joining a room and used up by the first level that finishes
        /// loading after it, which is a mid-level join when it is a level.</summary>
        private static bool _joined;

        /// <summary>Joiner: the host sent its rooms since we joined this room.</summary>
        private static bool _hostSent;

        /// <summary>Joiner: rooms that arrived before our level finished loading.</summary>
        private static int[] _pending;

        /// <summary>Joiner: the last level that finished loading here.</summary>
        private static LevelGenerator _doneLevel;

        [HarmonyPatch(typeof(NetworkConnect), "OnJoinedRoom")]
        internal static class JoinedRoomPatch
        {
            private static void Postfix()
            {
                Waiting.Clear();
                _joined = !PhotonNetwork.IsMasterClient;
                _hostSent = false;
                _pending = null;
                // Removed first, so joining again never listens twice, and a listener that
                // something else cleared is back.
                PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            }
        }

        [HarmonyPatch(typeof(NetworkManager), "OnPlayerEnteredRoom")]
        internal static class JoinDetectPatch
        {
            private static void Postfix(Player newPlayer)
            {
                LevelGenerator level = LevelGenerator.Instance;
                if (!MapSyncEnabled || newPlayer == null || !PhotonNetwork.IsMasterClient || !SemiFunc.RunIsLevel()
                    || level == null || !level.Generated) return;
                Waiting[newPlayer.ActorNumber] = level;
            }
        }

        [HarmonyPatch(typeof(PlayerAvatar), "Start")]
        internal static class RemoteAvatarPatch
        {
            private static void Postfix(PlayerAvatar __instance)
            {
                PhotonView view = __instance != null ? __instance.photonView : null;
                if (view == null || view.IsMine || !PhotonNetwork.IsMasterClient
                    || !Waiting.TryGetValue(view.OwnerActorNr, out LevelGenerator level)) return;
                Waiting.Remove(view.OwnerActorNr);
                // A level change since the join makes the rooms of that level meaningless.
                if (MapSyncEnabled && level != null && level == LevelGenerator.Instance) SendTo(view.Owner);
            }
        }

        /// <summary>This client's level has loaded and its intro begins (also when the intro is
        /// skipped, as postfixes still run).</summary>
        [HarmonyPatch(typeof(LoadingUI), "LevelAnimationStart")]
        internal static class LevelDonePatch
        {
            private static void Postfix()
            {
                if (PhotonNetwork.IsMasterClient) return;
                bool midLevel = _joined && SemiFunc.RunIsLevel();
                _joined = false;
                _doneLevel = LevelGenerator.Instance;
                if (_pending != null)
                {
                    Uncover(Rooms(_pending), "the host has explored");
                    _pending = null;
                }
                else if (midLevel && RevealAllFallback && !_hostSent && JoinQueue.Runner != null)
                {
                    JoinQueue.Runner.StartCoroutine(Fallback(_doneLevel));
                }
            }
        }

        /// <summary>Sends every room the host has explored so far to one player; an empty list
        /// still tells them the host runs map sync.</summary>
        private static void SendTo(Player target)
        {
            if (target == null) return;
            try
            {
                // Rooms are keyed as LevelSnapshot keys them: their module's view id and their index
                // among that view's rooms, which both games build alike.
                List<int> keys = new List<int>();
                foreach (RoomVolume room in UnityEngine.Object.FindObjectsOfType<RoomVolume>())
                    if (LevelSnapshot.IsExplored(room)) LevelSnapshot.AddKey(keys, room);
                // Reliable and to the joiner alone: it is sent once.
                if (PhotonNetwork.RaiseEvent(Event, new object[] { Tag, keys.ToArray() },
                        new RaiseEventOptions { TargetActors = new[] { target.ActorNumber } }, SendOptions.SendReliable))
                    Log.Debug("Map Sync: sent " + keys.Count / 2 + " explored room(s) to " + JoinQueue.Name(target) + ".");
            }
            catch (Exception e)
            {
                Log.Debug("Map Sync: could not send the explored rooms: " + e);
            }
        }

        private static void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != Event || PhotonNetwork.IsMasterClient) return;
            Player master = PhotonNetwork.MasterClient;
            // Only the current host's list counts.
            if (master == null || photonEvent.Sender != master.ActorNumber) return;
            if (!(photonEvent.CustomData is object[] data) || data.Length < 2 || !(data[0] is string tag) || tag != Tag
                || !(data[1] is int[] keys)) return;
            // Heard even with map sync off here, so the reveal-all fallback doesn't run either.
            _hostSent = true;
            if (!MapSyncEnabled) return;
            if (_doneLevel != null && _doneLevel == LevelGenerator.Instance) Uncover(Rooms(keys), "the host has explored");
            else _pending = keys;
        }

        /// <summary>Uncovers every room when the host sent nothing in time after a mid-level join.</summary>
        private static IEnumerator Fallback(LevelGenerator level)
        {
            yield return new WaitForSecondsRealtime(HostWait);
            if (_hostSent || !RevealAllFallback || !PhotonNetwork.InRoom || level == null || level != LevelGenerator.Instance) yield break;
            Log.Info("Map Sync: the host sent no explored rooms (it doesn't run map sync), so every room is uncovered (Map Sync > RevealAllRoomsWhenHostHasNoMod).");
            Uncover(new List<RoomVolume>(UnityEngine.Object.FindObjectsOfType<RoomVolume>()), "in this level");
        }

        private static List<RoomVolume> Rooms(int[] keys)
        {
            List<RoomVolume> rooms = new List<RoomVolume>();
            for (int i = 0; i + 1 < keys.Length; i += 2)
            {
                RoomVolume room = LevelSnapshot.Find<RoomVolume>(keys[i], keys[i + 1]);
                if (room != null) rooms.Add(room);
            }
            return rooms;
        }

        private static void Uncover(List<RoomVolume> rooms, string which)
        {
            if (JoinQueue.Runner != null) JoinQueue.Runner.StartCoroutine(UncoverWhenCovered(rooms, which));
        }

        /// <summary>Uncovers each room once its map cover exists, and the rest when the wait runs
        /// out, as LevelSnapshot does.</summary>
        private static IEnumerator UncoverWhenCovered(List<RoomVolume> rooms, string which)
        {
            int total = rooms.Count, shown = 0;
            float giveUpAt = Time.unscaledTime + CoverWait;
            while (rooms.Count > 0)
            {
                bool giveUp = Time.unscaledTime > giveUpAt;
                // Backwards, so RemoveAt does not shift rooms not yet looked at.
                for (int i = rooms.Count - 1; i >= 0; i--)
                {
                    RoomVolume room = rooms[i];
                    if (room != null && room.MapModule == null && !giveUp) continue;
                    if (room != null && room.SetExplored()) shown++;
                    rooms.RemoveAt(i);
                }
                if (rooms.Count > 0) yield return null;
            }
            Log.Info("Map Sync: uncovered " + shown + " of " + total + " room(s) " + which + ".");
        }
    }
}
