/*
 * Runs on the host just before Photon executes an RPC from a remote player, and works out which
 * RPC method it names. The name comes from key 3 of the RPC data or, when that is absent, from an
 * index at key 5 into the server settings' RPC list. Only RPC_StartUnequip is passed on to
 * InventoryGuard.NoteUnequip.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using LateJoinPlus.Join;

namespace LateJoinPlus.Patches.Late
{
    /// <summary>On the host, notes every RPC_StartUnequip a remote player sends, before the RPC itself runs.
    /// It only records; nothing is decided here.</summary>
    [HarmonyPatch(typeof(PhotonNetwork), "ExecuteRpc")]
    static class ItemStartUnequipPatch
    {
        static void Prefix(Hashtable rpcData, Player sender)
        {
            try
            {
                if (rpcData == null || sender == null || sender.IsLocal || !PhotonNetwork.IsMasterClient) return;
                string method = rpcData[(byte)3] as string;
                if (method == null)
                {
                    object rawId = rpcData[(byte)5];
                    // The index may arrive as a byte, short or int, so a byte 12 becomes 12. Any
                    // other type, or null, gives -1, which the range check rejects, leaving the
                    // method name null.
                    int id = rawId switch { byte b => b, short s => s, int i => i, _ => -1 };
                    List<string> rpcs = PhotonNetwork.PhotonServerSettings?.RpcList;
                    method = rpcs != null && id >= 0 && id < rpcs.Count ? rpcs[id] : null;
                }
                if (method == "RPC_StartUnequip") InventoryGuard.NoteUnequip(sender);
            }
            catch (Exception e) { Core.Log.Debug("Unequip check failed: " + e.Message); }
        }
    }
}
