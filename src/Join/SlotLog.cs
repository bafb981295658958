/*
 * Writes debug log lines for three inventory-slot events: a slot request, a state change and a
 * take-out. Each method returns before building any string unless debug logging is on. All three
 * use Describe to name the item and its owner.
 */
using LateJoinPlus.Core;
using UnityEngine;

namespace LateJoinPlus.Join
{
    /// <summary>
    /// Debug lines for the inventory-slot RPCs, so a bug report shows what a joiner's slots did.
    /// </summary>
    internal static class SlotLog
    {
        internal static void Asked(ItemEquippable item, int spotIndex, int grabberViewId, bool heldBack)
        {
            if (!Log.DebugOn) return;
            Log.Debug("[slots] " + Describe(item) + " asked for slot " + spotIndex + " by grabber " + grabberViewId
                + (heldBack ? "; held back." : "."));
        }

        internal static void StateChanging(ItemEquippable item, int state, int spotIndex, int ownerId)
        {
            if (!Log.DebugOn) return;
            Log.Debug("[slots] " + Describe(item) + " goes to state " + state + " in slot " + spotIndex + " for owner " + ownerId + ".");
        }

        internal static void TakingOut(ItemEquippable item, int grabberViewId, Vector3 teleportPos, bool isForceUnequip)
        {
            if (!Log.DebugOn) return;
            // Each axis is written with one decimal, so 1.26 comes out as 1.3.
            Log.Debug("[slots] " + Describe(item) + " taken out by grabber " + grabberViewId + " at ("
                + teleportPos.x.ToString("0.0") + ", " + teleportPos.y.ToString("0.0") + ", " + teleportPos.z.ToString("0.0") + ")"
                + (isForceUnequip ? ", forced." : "."));
        }

        private static string Describe(ItemEquippable item)
        {
            // A destroyed item also compares equal to null through Unity's == operator, so it is
            // written as missing. An owner that cannot be found only drops the " of" part.
            if (item == null) return "A missing item";
            PlayerAvatar owner = item.GetOwnerPlayerAvatar();
            return "'" + item.name + "'" + (owner != null ? " of " + SemiFunc.PlayerGetName(owner) : "");
        }
    }
}
