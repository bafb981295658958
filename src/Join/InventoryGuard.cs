using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Lobby;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Join
{
    internal static class InventoryGuard
    {
        /// <summary>
        /// Read through reflection because the field is not public; the value doubles as the key
        /// into the saved inventory slot records.
        /// </summary>
        private static readonly FieldInfo InstanceNameField = Reflect.Field(typeof(ItemAttributes), "instanceName");
        private static readonly FieldInfo SteamIdField = Reflect.Field(typeof(PlayerAvatar), "steamID");
        /// <summary>
        /// The owner id is compared with the avatar view ids that key the last-spot table, so both
        /// must be view ids for a lookup to hit.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemEquippable, int> OwnerId = AccessTools.FieldRefAccess<ItemEquippable, int>("ownerPlayerId");

        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> DeadSet = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
        // Each player's last good standing position (host only), keyed by avatar view id.
        // A level change resets these.
        private static readonly Dictionary<int, Vector3> LastSpot = new Dictionary<int, Vector3>();

        /// <summary>
        /// The generator the recorded spots belong to; a different instance means the spots
        /// describe another level's rooms.
        /// </summary>
        private static LevelGenerator _spotLevel;

        // Every half second the host re-records where each player stands, so when somebody
        // leaves, their held item lands next to where they were rather than next to the host.
        private static float _nextSpot;

        internal static void TrackSpots()
        {
            // Host bookkeeping only.
            if (!PunGate.Ready || !PhotonNetwork.IsMasterClient || Time.unscaledTime < _nextSpot)
            {
                return;
            }
            // Throttle on unscaled time so pausing or slowing game time does not stop the
            // recording.
            _nextSpot = Time.unscaledTime + 0.5f;

            try
            {
                LevelGenerator gen = LevelGenerator.Instance;
                // Only a running level gives spots worth returning anybody to.
                if (gen == null || !gen.Generated || LobbyGate.InTransition)
                {
                    LastSpot.Clear();
                    _spotLevel = null;
                    return;
                }
                if (_spotLevel != gen)
                {
                    LastSpot.Clear();  // a new level: the old spots are positions inside the old rooms
                    _spotLevel = gen;
                }

                foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList())
                {
                    if (avatar == null || avatar.photonView == null
                        || !avatar.gameObject.activeInHierarchy || DeadSet(avatar))
                    {
                        continue;
                    }
                    // -50 is the floor below which a position is treated as out of the map; spots
                    // at or below it are never stored, so the previous good spot survives.
                    if (avatar.transform.position.y <= -50f)
                    {
                        continue;  // under the map: a fall or death position, not one to return anybody to
                    }
                    LastSpot[avatar.photonView.ViewID] = avatar.transform.position;
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Player spots: " + ex.Message);
            }
        }
        // Per-actor state for slotless joiners this level.
        private static readonly HashSet<int> Warned = new HashSet<int>();
        /// <summary>
        /// Actors whose slot use has already been logged once, so the message appears a single time
        /// per level.
        /// </summary>
        private static readonly HashSet<int> Allowed = new HashSet<int>();
        /// <summary>
        /// Actors whose slots were shown not to work; once here they stay here until the next
        /// level's reset.
        /// </summary>
        private static readonly HashSet<int> Broken = new HashSet<int>();
        /// <summary>
        /// Actors who have unequipped an item, which proves their slots work and disables the
        /// broken-slot check for them.
        /// </summary>
        private static readonly HashSet<int> Working = new HashSet<int>();
        // Which item each slotless player put in which slot this level, keyed by actor and slot index.
        private static readonly Dictionary<long, ItemEquippable> InSlot = new Dictionary<long, ItemEquippable>();
        // Items the host released recently, and until when they count as released.
        private static readonly Dictionary<ItemEquippable, float> Released = new Dictionary<ItemEquippable, float>();

        /// <summary>
        /// True while the item is inside its release window; an expired entry is removed on the way
        /// out, so the table also shrinks on reads.
        /// </summary>
        internal static bool JustReleased(ItemEquippable item)
        {
            if (Released.Count == 0 || item == null || !Released.TryGetValue(item, out float since))
            {
                return false;
            }
            if (Time.unscaledTime < since)
            {
                return true;
            }
            Released.Remove(item);
            return false;
        }

        private static void MarkReleased(ItemEquippable item)
        {
            const float Window = 3f;
            // Pruning runs only past 50 entries, so small tables skip the scan; null keys cover
            // items destroyed since they were marked.
            if (Released.Count > 50)
            {
                foreach (ItemEquippable old in Released.Where(kv => kv.Key == null || Time.unscaledTime >= kv.Value)
                                                       .Select(kv => kv.Key).ToList())
                {
                    Released.Remove(old);
                }
            }
            // Re-marking an item restarts its window, e.g. a release at t = 10 s counts until 13
            // s.
            Released[item] = Time.unscaledTime + Window;
        }

        internal static void Reset()
        {
            Warned.Clear();
            Allowed.Clear();
            Broken.Clear();
            Working.Clear();
            InSlot.Clear();
        }
        // --- host: what to do about an item going into a slotless player's inventory ---
        // True if the host holds the item back so it stays in the requester's hand.
        // False lets it go into the slot.
        internal static bool HoldBack(ItemEquippable item, int spotIndex, int requesterAvatarViewId)
        {
            if (!PunGate.Ready || !PhotonNetwork.IsMasterClient)
            {
                return false;
            }
            PhotonView requester = PhotonView.Find(requesterAvatarViewId);
            if (requester == null || !JoinQueue.IsSlotless(requester.OwnerActorNr))
            {
                return false;
            }
            int actor = requester.OwnerActorNr;
            string name = JoinQueue.Name(requester.Owner);
            PlayerAvatar holder = requester.GetComponentInParent<PlayerAvatar>();
            // Slots are only allowed when the option is on, their slots haven't been found
            // broken, their avatar is known and they have finished loading.
            if (!(ModConfig.SlotsForJoinersWithoutMod.Value && !Broken.Contains(actor)
                  && holder != null && !string.IsNullOrEmpty(Reflect.Get<string>(SteamIdField, holder))
                  && !JoinQueue.StillLoading().Contains(actor)))
            {
                string whyNot = Broken.Contains(actor)
                    ? "their game skipped its inventory slots when they joined, so the slots don't work until the next level"
                    : (!ModConfig.SlotsForJoinersWithoutMod.Value
                        ? "Slots For Joiners Without Mod is off"
                        : "they're still loading in; their slots work once they have");
                // The negative actor number is a second warned flag, so a player warned earlier
                // for another reason is warned once more when their slots turn out broken.
                if (Warned.Add(actor) || (Broken.Contains(actor) && Warned.Add(-actor)))
                {
                    Log.Info(name + " (without LateJoinPlus) tried an inventory slot, but " + whyNot + ". The item stays in their hand instead of disappearing.");
                }
                // Holding back always wins when any precondition fails, so an item is never sent
                // into a slot that would lose it.
                return true;
            }

            // Actor in the high 32 bits, slot index in the low 32; the uint cast keeps a negative
            // index from sign-extending over the actor bits, e.g. actor 3, slot 1 gives
            // 0x0000000300000001.
            long key = ((long)actor << 32) | (uint)spotIndex;
            // A second item in a slot whose first item is still equipped means their slots
            // aren't working, unless they've already shown otherwise.
            if (!Working.Contains(actor) && InSlot.TryGetValue(key, out ItemEquippable earlier)
                && earlier != null && earlier != item && earlier.IsEquipped())
            {
                Broken.Add(actor);
                // Removed before dropping so the dropped item is not matched against this slot
                // again.
                InSlot.Remove(key);
                // Drop the first item at the player's feet.
                DropAt(earlier, holder);
                Log.Warn(name + "'s inventory slots don't work this level (their game skipped them when they joined): they put a second item in slot " + (spotIndex + 1) + ". Dropped the first one back at their feet; their items stay in hand until the next level.");
                return true;
            }
            InSlot[key] = item;
            if (Allowed.Add(actor))
            {
                Log.Info(name + " (joined mid-level without LateJoinPlus) put an item in inventory slot " + (spotIndex + 1) + ".");
            }
            return false;
        }

        internal static void NoteUnequip(Player sender)
        {
            // Only the host tracks this, and only for slotless players, since others' slots are
            // assumed to work.
            if (sender == null || !PhotonNetwork.IsMasterClient || !JoinQueue.IsSlotless(sender.ActorNumber))
            {
                return;
            }
            if (Working.Add(sender.ActorNumber))
            {
                Log.Info(JoinQueue.Name(sender) + " took an item back out of a slot: their inventory slots work.");
            }
        }

        // Drops the item in front of the given player.
        private static void DropAt(ItemEquippable item, PlayerAvatar near)
        {
            PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
            PhotonView view = item.GetComponent<PhotonView>();
            PhysGrabObject grab = item.GetComponent<PhysGrabObject>();
            if (me == null || view == null || grab == null)
            {
                return;
            }
            Transform spot = near.transform;
            grab.OverrideDeactivateReset();
            // 0.7 ahead and 0.8 up of the player, so the item lands in front of them rather than
            // inside their body.
            grab.Teleport(spot.position + spot.forward * 0.7f + Vector3.up * 0.8f, Quaternion.identity);
            MarkReleased(item);
            // Tells every client the item is no longer equipped.
            view.RPC("RPC_UpdateItemState", RpcTarget.All, 3, -1, me.photonView.ViewID);
            ForgetSlotRecord(item);
        }

        // On a client, an equip state of 2 for an item the local inventory already holds
        // is refused; the host and every other state go through.
        internal static bool AllowEquipState(ItemEquippable item, int state)
        {
            if (state != 2 || PhotonNetwork.IsMasterClient)
            {
                return true;
            }
            // Refusing keeps a second equip of something already in the local inventory from
            // duplicating it; with no inventory yet, the state is allowed.
            return Inventory.instance == null || !Inventory.instance.IsItemEquipped(item);
        }

        // Host: drops every equipped item whose owner is no longer here, either where that
        // owner last stood or at the drop point. Returns how many were dropped.
        internal static int ReleaseOrphans()
        {
            if (!PunGate.Ready || !PhotonNetwork.IsMasterClient)
            {
                return 0;
            }
            PlayerAvatar me = SemiFunc.PlayerAvatarLocal();
            if (me == null || me.photonView == null)
            {
                return 0;
            }
            int released = 0;
            int toWhereNobodyStands = 0;
            foreach (ItemEquippable item in UnityEngine.Object.FindObjectsOfType<ItemEquippable>())
            {
                // Only equipped items with no owning avatar are orphans; items of present players
                // are skipped.
                if (item == null || !item.IsEquipped() || item.GetOwnerPlayerAvatar() != null)
                {
                    continue;
                }
                PhotonView view = item.GetComponent<PhotonView>();
                PhysGrabObject grab = item.GetComponent<PhysGrabObject>();
                if (view == null || grab == null)
                {
                    continue;
                }
                grab.OverrideDeactivateReset();
                // Where the owner last stood if that is known, otherwise the drop point.
                Vector3 place;
                if (LastSpot.TryGetValue(OwnerId(item), out Vector3 spot))
                {
                    // A random offset of up to 0.3 in the ground plane, lifted 0.3, keeps several
                    // items from one owner from stacking on one spot.
                    Vector2 r = UnityEngine.Random.insideUnitCircle * 0.3f;
                    place = spot + new Vector3(r.x, 0.3f, r.y);
                    // Counts items sent to a last-known spot, for the summary line below.
                    ++toWhereNobodyStands;
                }
                else
                {
                    place = DropPoint(me) + UnityEngine.Random.insideUnitSphere * 0.3f;
                }
                grab.Teleport(place, Quaternion.identity);
                MarkReleased(item);
                view.RPC("RPC_UpdateItemState", RpcTarget.All, 3, -1, me.photonView.ViewID);
                ForgetSlotRecord(item);
                ++released;
            }
            if (released > 0)
            {
                string venue = TruckSafetySpawnPoint.instance != null ? "in the truck" : "next to the host";
                // Three cases: all to last spots, none, or a split such as 2 where they last stood
                // and 1 in the truck.
                string note = toWhereNobodyStands != released
                    ? (toWhereNobodyStands == 0 ? venue + "." : toWhereNobodyStands + " where they last stood, " + (released - toWhereNobodyStands) + " " + venue + ".")
                    : "where they last stood.";
                Log.Info("Dropped " + released + " item(s) left in the inventory of a player who is no longer here " + note);
            }
            return released;
        }

        // Clears the item from the saved inventory slots of players who are no longer present,
        // so the record doesn't outlast them.
        private static void ForgetSlotRecord(ItemEquippable item)
        {
            StatsManager stats = StatsManager.instance;
            // The slot records store the hash of this name, not the item, so without a name
            // nothing can be matched.
            string instance = Reflect.Get<string>(InstanceNameField, item.GetComponent<ItemAttributes>());
            if (stats == null || string.IsNullOrEmpty(instance))
            {
                return;
            }

            HashSet<string> present = new HashSet<string>();
            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            {
                if (avatar != null)
                {
                    // The saved slot records are keyed by the same steam id.
                    present.Add(Reflect.Get<string>(SteamIdField, avatar));
                }
            }

            // string.GetHashCode is not stable across processes on every runtime; it only matches
            // records written by this same process.
            int instanceHash = instance.GetHashCode();
            var dicts = new[] { stats.playerInventorySpot1, stats.playerInventorySpot2, stats.playerInventorySpot3 };
            for (int spotIndex = 0; spotIndex < dicts.Length; spotIndex++)
            {
                // Iterates a copy because PlayerInventoryUpdate may change the dictionary during
                // the loop.
                foreach (KeyValuePair<string, int> entry in new List<KeyValuePair<string, int>>(dicts[spotIndex]))
                {
                    // Present players keep their records; only entries of departed players holding
                    // this item are cleared.
                    if (entry.Value != instanceHash || present.Contains(entry.Key))
                    {
                        continue;
                    }
                    stats.PlayerInventoryUpdate(entry.Key, "", spotIndex, true);
                }
            }
        }

        // In the truck next to the safety spawn, or a step in front of the host, on the level.
        private static Vector3 DropPoint(PlayerAvatar host)
        {
            if (TruckSafetySpawnPoint.instance != null)
            {
                // Half a unit above the spawn point so the item does not start inside the truck
                // floor.
                return TruckSafetySpawnPoint.instance.transform.position + Vector3.up * 0.5f;
            }
            Transform t = host.transform;
            return t.position + t.forward * 1f + Vector3.up * 0.5f;
        }

    }
}
