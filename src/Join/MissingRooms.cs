using System.Collections.Generic;
using ExitGames.Client.Photon;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Join
{
    /// <summary>
    /// Display > MissingRoomWarning: when the host sets up rooms (modules) that never arrived
    /// here, its late-join mod didn't send them, and those places have no floors or walls.
    /// The player is told once per batch; the rooms load properly after the next level.
    /// </summary>
    internal static class MissingRooms
    {
        /// <summary>Rooms are counted until none has been added for this long.</summary>
        private const float SettleSeconds = 2f;

        private static readonly HashSet<int> Missing = new HashSet<int>();
        private static float _lastAt;

        /// <summary>Prefix of PhotonNetwork.ExecuteRpc: a host's room set-up message for a view
        /// that doesn't exist here is a room we never got.</summary>
        internal static void Check(Hashtable rpcData, Player sender)
        {
            if (rpcData == null || sender == null || !sender.IsMasterClient || PhotonNetwork.IsMasterClient) return;
            string method = rpcData[(byte)3] as string;
            if (method == null && !CheatRpcFilter.TryShortcut(rpcData, out method)) return;
            if (method != "ModuleConnectionSetRPC" && method != "ModuleConnectionSetMegaRPC") return;
            if (rpcData[(byte)0] is int viewId && PhotonView.Find(viewId) == null && Missing.Add(viewId))
                _lastAt = Time.unscaledTime;
        }

        internal static void Tick()
        {
            if (Missing.Count == 0 || Time.unscaledTime - _lastAt < SettleSeconds) return;
            int count = Missing.Count;
            Missing.Clear();
            Log.Warn("The host's late-join mod didn't send " + count + " of this level's rooms; they load properly after the next level.");
            if (ModConfig.MissingRoomWarning != null && ModConfig.MissingRoomWarning.Value)
                Menu.StatusOverlay.ShowNotice(L.F("The host's late-join mod didn't send {0} of this level's rooms (no floors or walls there). They load properly after the next level.", count), 12f);
        }
    }
}
