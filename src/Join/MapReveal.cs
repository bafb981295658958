using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Join
{
    /// <summary>
    /// Late Join > RevealMapForJoiners, for joiners whose game can't be told the explored rooms:
    /// their game uncovers a room when it sees a player in it, so the host moves one player's
    /// character through each explored room on the joiner's screen only, then puts it back.
    /// </summary>
    internal static class MapReveal
    {
        /// <summary>Long enough for the joiner's game to see the character in the room.</summary>
        private const float PerRoom = 0.3f;

        private static readonly FieldInfo DeadSetField = Reflect.Field(typeof(PlayerAvatar), "deadSet");

        /// <summary>Host coroutine, started once the joiner has finished loading.</summary>
        internal static IEnumerator Tour(Player joiner)
        {
            if (joiner == null || !PhotonNetwork.IsMasterClient) yield break;
            LevelGenerator level = LevelGenerator.Instance;
            List<RoomVolume> rooms = Object.FindObjectsOfType<RoomVolume>()
                .Where(LevelSnapshot.IsExplored).ToList();
            // Any living player but the joiner will do; a dead one has no character to show.
            PlayerAvatar guide = SemiFunc.PlayerGetList().FirstOrDefault(a => a != null && a.photonView != null
                && a.photonView.OwnerActorNr != joiner.ActorNumber && !Reflect.Get(DeadSetField, a, false));
            if (rooms.Count == 0 || guide == null || level == null) yield break;

            int shown = 0;
            foreach (RoomVolume room in rooms)
            {
                // Stops when the joiner, the guide, the level or the host role is gone.
                if (guide == null || room == null || level != LevelGenerator.Instance || !PhotonNetwork.IsMasterClient
                    || PhotonNetwork.CurrentRoom?.GetPlayer(joiner.ActorNumber) == null) break;
                guide.photonView.RPC("SpawnRPC", joiner, room.transform.position, guide.transform.rotation, false);
                shown++;
                yield return new WaitForSeconds(PerRoom);
            }
            // Back where the guide really is, for the joiner too.
            if (guide != null && PhotonNetwork.CurrentRoom?.GetPlayer(joiner.ActorNumber) != null)
                guide.photonView.RPC("SpawnRPC", joiner, guide.transform.position, guide.transform.rotation, false);
            Report.MapRevealed(shown);
            Log.Info("Uncovered " + shown + " explored room(s) on " + JoinQueue.Name(joiner) + "'s map.");
        }
    }
}
