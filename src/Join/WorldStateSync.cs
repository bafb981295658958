/*
 * Brings a late joiner's copies of scene items up to the host's current state, one target player
 * at a time. Four independent entry points cover item and valuable values, item instance names,
 * equipped-item state and battery charge. Each one repeats the same gates (PunGate.Ready, a
 * non-null target, master client), scans the scene including inactive objects, and skips objects
 * whose photon view has no assigned id. It then sends targeted RPCs and returns how many objects
 * it sent state for. Private fields are read through cached FieldInfo statics.
 */
using System;
using System.Reflection;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Join;

/// <summary>
/// Brings a late joiner's items onto the host's current state with targeted RPCs: item and valuable
/// values, item names, equipped-item state and battery charge. Master client side only.
/// </summary>
internal static class WorldStateSync
{
    private static readonly FieldInfo ItemValueField = Reflect.Field(typeof(ItemAttributes), "value");
    private static readonly FieldInfo ValuableCurrentField = Reflect.Field(typeof(ValuableObject), "dollarValueCurrent");
    private static readonly FieldInfo ValuableSetField = Reflect.Field(typeof(ValuableObject), "dollarValueSet");
    private static readonly FieldInfo InstanceNameField = Reflect.Field(typeof(ItemAttributes), "instanceName");

    internal static int SendValuesTo(Player target)
    {
        if (!PunGate.Ready)
        {
            return 0;
        }

        if (target == null || !PhotonNetwork.IsMasterClient)
        {
            return 0;
        }

        // One counter covers both passes. Each pass has its own try, so an exception in the item
        // loop ends only that loop, and the valuables are still sent.
        int sent = 0;

        try
        {
            foreach (ItemAttributes item in UnityEngine.Object.FindObjectsOfType<ItemAttributes>(true))
            {
                if (item == null)
                {
                    continue;
                }
                PhotonView view = item.GetComponent<PhotonView>();
                if (view == null || view.ViewID == 0)
                {
                    continue;
                }

                int value = Reflect.Get(ItemValueField, item, 0);
                // Items whose value reads as 0 or less are skipped; 0 is also the fallback passed
                // to Reflect.Get.
                if (value > 0)
                {
                    view.RPC("GetValueRPC", target, value);
                    sent++;
                }
            }
        }
        catch (Exception e)
        {
            Log.Debug("Item value sync failed: " + e);
        }

        try
        {
            foreach (ValuableObject valuable in UnityEngine.Object.FindObjectsOfType<ValuableObject>(true))
            {
                // Valuables whose dollarValueSet flag reads false are skipped before their view is
                // looked up; false is also the fallback passed to Reflect.Get.
                if (valuable == null || !Reflect.Get(ValuableSetField, valuable, false))
                {
                    continue;
                }
                PhotonView view = valuable.GetComponent<PhotonView>();
                if (view == null || view.ViewID == 0)
                {
                    continue;
                }

                float value = Reflect.Get(ValuableCurrentField, valuable, 0f);
                // A current value of zero or below is not sent, even when the set flag is true.
                if (value <= 0f)
                {
                    continue;
                }

                view.RPC("DollarValueSetRPC", target, value);
                sent++;
            }
        }
        catch (Exception e)
        {
            Log.Debug("Valuable value sync failed: " + e);
        }

        if (sent > 0)
        {
            Log.Debug("Sent item and valuable values to late joiners.");
        }
        return sent;
    }

    // Sends each named item's instance name and view id through the PunManager's view, to the target only.
    internal static int SendItemNamesTo(Player target)
    {
        if (!PunGate.Ready)
        {
            return 0;
        }

        if (target == null || !PhotonNetwork.IsMasterClient)
        {
            return 0;
        }

        if (PunManager.instance == null)
        {
            return 0;
        }

        PhotonView punManagerView = PunManager.instance.GetComponent<PhotonView>();
        if (punManagerView == null || punManagerView.ViewID == 0)
        {
            return 0;
        }

        ItemAttributes[] items;
        try
        {
            items = UnityEngine.Object.FindObjectsOfType<ItemAttributes>(true);
        }
        catch (Exception e)
        {
            Log.Debug("Could not enumerate items for name sync: " + e);
            return 0;
        }

        int sent = 0;
        foreach (ItemAttributes item in items)
        {
            if (item == null)
            {
                continue;
            }

            string name = Reflect.Get<string>(InstanceNameField, item, null);
            // Null or empty instance names are skipped, so only named items produce an RPC.
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            PhotonView view = item.GetComponent<PhotonView>();
            if (view == null || view.ViewID == 0)
            {
                continue;
            }

            try
            {
                // The RPC goes through PunManager's view rather than the item's own view. The
                // item's view id is the second argument and identifies which item receives the
                // name.
                punManagerView.RPC("SetItemNameRPC", target, name, view.ViewID);
                sent++;
            }
            catch (Exception e)
            {
                Log.Debug("Could not send the item name for " + item.name + ": " + e);
            }
        }

        if (sent > 0)
        {
            Log.Debug("Sent item identities, battery levels and inventory placement to late joiners.");
        }
        return sent;
    }

    // For each equipped item that is not idle and not held by the joiner's own avatar, sends
    // RPC_UpdateItemState to the target with the item's state, inventory spot and owner.
    internal static int SendEquippedItemsTo(Player target)
    {
        if (!PunGate.Ready)
        {
            return 0;
        }

        if (target == null || !PhotonNetwork.IsMasterClient)
        {
            return 0;
        }

        ItemEquippable[] all;
        try
        {
            all = UnityEngine.Object.FindObjectsOfType<ItemEquippable>(true);
        }
        catch (Exception e)
        {
            Log.Debug("Could not enumerate equippable items: " + e);
            return 0;
        }

        PlayerAvatar joiner = null;
        try
        {
            joiner = SemiFunc.PlayerAvatarGetFromPhotonPlayer(target);
        }
        catch
        {
        }
        // If the avatar lookup throws or finds nothing, -1 is used. No assigned view id matches
        // -1, so in that case no holder is excluded.
        int joinerViewId = joiner != null && joiner.photonView != null ? joiner.photonView.ViewID : -1;

        int sent = 0;
        foreach (ItemEquippable item in all)
        {
            if (item == null)
            {
                continue;
            }

            PlayerAvatar holder = item.GetOwnerPlayerAvatar();
            if (holder == null || holder.photonView == null || holder.photonView.ViewID == joinerViewId)
            {
                continue;
            }

            // If the currentState field was not found, ItemStateField is null and stateValue is
            // null. The pattern check then fails, so the item is skipped just like an idle one.
            object stateValue = ItemStateField?.GetValue(item);
            if (!(stateValue is ItemEquippable.ItemState state) || state == ItemEquippable.ItemState.Idle)
            {
                continue;
            }

            int owner = Reflect.Get(ItemOwnerField, item, -1);
            // An owner id of -1, the fallback for the field, causes a skip. The spot index below
            // is sent even when it reads as -1.
            if (owner == -1)
            {
                continue;
            }

            int spot = Reflect.Get(ItemSpotIndexField, item, -1);

            PhotonView view = item.GetComponent<PhotonView>();
            if (view == null || view.ViewID == 0)
            {
                continue;
            }

            try
            {
                // The state enum is sent as its int value, followed by the spot index and the
                // owner id.
                view.RPC("RPC_UpdateItemState", target, (int)state, spot, owner);
                sent++;
            }
            catch (Exception e)
            {
                Log.Debug("Could not send item state for " + item.name + ": " + e);
            }
        }

        if (sent > 0)
        {
            Log.Debug("Sent equipped-item state to late joiners.");
        }
        return sent;
    }

    // Replays each battery's toggle state and charge level to the target: off first, then the level,
    // then the actual toggle state.
    internal static int SendBatteryStateTo(Player target)
    {
        if (!PunGate.Ready)
        {
            return 0;
        }

        if (target == null || !PhotonNetwork.IsMasterClient)
        {
            return 0;
        }

        int sent = 0;
        ItemBattery[] all;
        try
        {
            all = UnityEngine.Object.FindObjectsOfType<ItemBattery>(true);
        }
        catch (Exception e)
        {
            Log.Debug("Could not enumerate batteries: " + e);
            return 0;
        }

        foreach (ItemBattery battery in all)
        {
            if (battery == null)
            {
                continue;
            }

            PhotonView view = battery.GetComponent<PhotonView>();
            // GetComponent returns the first ItemBattery on the view's object. A second battery
            // sharing that object is skipped, so the view receives only one set of battery RPCs.
            if (view == null || view.ViewID == 0 || view.GetComponent<ItemBattery>() != battery)
            {
                continue;
            }

            try
            {
                int bar = CurrentBarLevel(battery);
                bool active = battery.batteryActive;

                view.RPC("BatteryToggleRPC", target, false);
                // batteryLife is clamped to 0..100 before it is sent. The bar level comes from
                // CurrentBarLevel, which keeps it between 0 and the bar count.
                view.RPC("BatteryFullPercentChangeRPC", target, bar, false, Mathf.Clamp(battery.batteryLife, 0f, 100f), false);
                view.RPC("BatteryToggleRPC", target, active);
                // A battery is counted once for all three RPCs. If any of them throws, the
                // remaining RPCs for that battery are skipped and it is not counted.
                sent++;
            }
            catch (Exception e)
            {
                Log.Debug("Battery sync failed for " + battery.name + ": " + e);
            }
        }

        if (sent > 0)
        {
            Log.Debug("Sent battery charge states to late joiners.");
        }
        return sent;
    }

    /// <summary>
    /// These are static readonly initializers, so they are set when the class initializes, before
    /// any of the methods above can use them.
    /// </summary>
    private static readonly FieldInfo BatteryLifeIntField = Reflect.Field(typeof(ItemBattery), "batteryLifeInt");

    private static readonly FieldInfo ItemStateField = Reflect.Field(typeof(ItemEquippable), "currentState");
    private static readonly FieldInfo ItemSpotIndexField = Reflect.Field(typeof(ItemEquippable), "inventorySpotIndex");
    private static readonly FieldInfo ItemOwnerField = Reflect.Field(typeof(ItemEquippable), "ownerPlayerId");

    /// <summary>
    /// Reads the battery's bar level. The cached private batteryLifeInt is trusted only when it is
    /// consistent with batteryLife; otherwise the level is recomputed from batteryLife.
    /// </summary>
    private static int CurrentBarLevel(ItemBattery battery)
    {
        // The bar count is at least 1, so the division below never divides by zero.
        int bars = Mathf.Max(1, battery.batteryBars);
        int cached = Reflect.Get(BatteryLifeIntField, battery, 0);
        // Example: with 4 bars and batteryLife 60, a cached 0 fails the check and is recomputed as
        // round(60 / 25) = round(2.4) = 2. A cached 5 exceeds the 4 bars and is replaced the same
        // way.
        if (cached < 0 || cached > bars || (cached == 0 && battery.batteryLife > 0f))
        {
            cached = Mathf.RoundToInt(battery.batteryLife / (100f / bars));
        }
        // The clamp bounds the recomputed value too: batteryLife 120 with 4 bars gives round(4.8)
        // = 5, which is returned as 4.
        return Mathf.Clamp(cached, 0, bars);
    }
}
