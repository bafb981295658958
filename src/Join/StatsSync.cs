/*
 * Replays run-wide totals from the master client to one late joiner. SendTo first checks
 * PunGate.Ready, a non-null target and master-client status. It then runs three independent steps:
 * PunManager's full stat dictionary sync, a SyncHaul RPC carrying RoundDirector's private
 * totalHaul, and an UpdateShoppingCostRPC carrying ShopManager's cart total. The last two are sent
 * only to the joiner, through PunManager's photon view. Each step returns 1 on success and 0 when
 * skipped or failing, and SendTo returns their sum.
 */
using System;
using System.Reflection;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Join;

/// <summary>
/// The run totals a late joiner would otherwise miss: the haul, the shopping cart total and the
/// statistics dictionaries. Master client side only.
/// </summary>
internal static class StatsSync
{
    private static readonly FieldInfo TotalHaulField = Reflect.Field(typeof(RoundDirector), "totalHaul");

    internal static int SendTo(Player target)
    {
        if (!PunGate.Ready)
        {
            return 0;
        }
        if (target == null || !PhotonNetwork.IsMasterClient)
        {
            return 0;
        }

        // All three steps run even when one fails, because this is plain addition. The sum is 0 to
        // 3, for example 2 when ShopManager.instance is null and the other two succeed.
        int sent = ResyncStatDictionaries() + SendHaulTotal(target) + SendShoppingCost(target);
        if (sent > 0)
        {
            Log.Debug("Re-sent run statistics and totals for late joiners.");
        }
        return sent;
    }

    internal static int ResyncStatDictionaries()
    {
        if (PunManager.instance == null)
        {
            return 0;
        }

        // Force the full version of the sync, then restore the previous setting.
        bool previous = PunManager.instance.syncStripPlayers;
        try
        {
            // The finally block puts the saved value back even when SyncAllDictionaries throws, so
            // the setting never stays cleared.
            PunManager.instance.syncStripPlayers = false;
            PunManager.instance.SyncAllDictionaries();
            Log.Debug("Re-ran the full stat dictionary sync for the new player (with every saved player's upgrades).");
            return 1;
        }
        catch (Exception e)
        {
            Log.Debug("Could not re-run the stat dictionary sync: " + e);
            return 0;
        }
        finally
        {
            PunManager.instance.syncStripPlayers = previous;
        }
    }

    private static int SendHaulTotal(Player target)
    {
        if (PunManager.instance == null || RoundDirector.instance == null)
        {
            return 0;
        }
        PhotonView view = PunManager.instance.GetComponent<PhotonView>();
        // A ViewID of 0 means the view has no network id yet, so an RPC sent from it could not be
        // routed.
        if (view == null || view.ViewID == 0)
        {
            return 0;
        }

        int haul = Reflect.Get(TotalHaulField, RoundDirector.instance, 0);
        try
        {
            view.RPC("SyncHaul", target, haul);
            Log.Debug("Sent the current haul total (" + haul + ") to the new player.");
            return 1;
        }
        catch (Exception e)
        {
            Log.Debug("Could not send the haul total: " + e);
            return 0;
        }
    }

    private static int SendShoppingCost(Player target)
    {
        if (PunManager.instance == null || ShopManager.instance == null)
        {
            return 0;
        }
        PhotonView view = PunManager.instance.GetComponent<PhotonView>();
        if (view == null || view.ViewID == 0)
        {
            return 0;
        }

        try
        {
            view.RPC("UpdateShoppingCostRPC", target, ShopManager.instance.totalCost);
            Log.Debug("Sent the current cart total (" + ShopManager.instance.totalCost + ").");
            return 1;
        }
        catch (Exception e)
        {
            Log.Debug("Could not send the cart total: " + e);
            return 0;
        }
    }
}
