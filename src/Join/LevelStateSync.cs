/*
 * Replays the host's current level state to one late-joining player as Photon RPCs and raised
 * events addressed only to that player. Parts holds labelled send tasks, and SendTo runs them in
 * list order and adds up how many messages each one reports. Most tasks find live scene objects,
 * read private game fields through the cached FieldInfos, and resend the matching RPC. Entries in
 * StateObjects are looked up by type name at send time and go through SendObjectState and its skip
 * rules. DeadChildren is the only state kept between calls: RememberDestroyed fills it during the
 * level, SendDeadChildren replays it, and Clear empties it.
 */
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using LateJoinPlus.Core;
using LateJoinPlus.Lobby;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Join
{
    // Replays the host's current level state to a late joiner through targeted RPCs and events.
    internal static class LevelStateSync
    {
        /// <summary>
        /// Each field is resolved once, when the class is first used, and every Reflect.Get read
        /// below passes a fallback value of the field's type.
        /// </summary>
        private static readonly FieldInfo EnemySpawnedField = Reflect.Field(typeof(EnemyParent), "Spawned");
        private static readonly FieldInfo DiscoveredField = Reflect.Field(typeof(ValuableObject), "discovered");
        private static readonly FieldInfo HingeBrokenField = Reflect.Field(typeof(PhysGrabHinge), "broken");
        private static readonly FieldInfo HingeDeadField = Reflect.Field(typeof(PhysGrabHinge), "dead");
        private static readonly FieldInfo CosmeticHealthField = Reflect.Field(typeof(CosmeticWorldObject), "healthAmountTarget");
        private static readonly FieldInfo DeadSetField = Reflect.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo SteamIdField = Reflect.Field(typeof(PlayerAvatar), "steamID");
        private static readonly FieldInfo HealthField = Reflect.Field(typeof(PlayerHealth), "health");
        private static readonly FieldInfo MaxHealthField = Reflect.Field(typeof(PlayerHealth), "maxHealth");
        private static readonly FieldInfo StandBrokenField = Reflect.Field(typeof(UpgradeStand), "isBroken");
        private static readonly FieldInfo KeycardStateField = Reflect.Field(typeof(ShopKeycardDoor), "currentState");
        private static readonly FieldInfo ChargingField = Reflect.Field(typeof(ChargingStation), "isCharging");
        private static readonly FieldInfo ChargeSegmentField = Reflect.Field(typeof(ChargingStation), "lastSentSegment");
        private static readonly FieldInfo IsMeleeField = Reflect.Field(typeof(PhysGrabObject), "isMelee");
        private static readonly FieldInfo MineStateField = Reflect.Field(typeof(ItemMine), "state");
        private static readonly FieldInfo TvBrokenField = Reflect.Field(typeof(FlatScreenTV), "broken");
        private static readonly FieldInfo VehicleStageField = Reflect.Field(typeof(ItemVehicle), "currentDestructionStateIndex");
        /// <summary>
        /// Maps a destroyed view's ViewID to its Prefix. A repeated destroy of the same ID
        /// overwrites the entry, so each view is replayed at most once.
        /// </summary>
        private static readonly Dictionary<int, int> DeadChildren = new Dictionary<int, int>();
        /// <summary>
        /// Type is a type name resolved at send time, Rpc is the method that takes the state as an
        /// int, Skip holds comma-separated rules, and State names the state field ("currentState"
        /// when null). For BreakableFloor, Idle and Breaking are skipped and Broken is replayed as
        /// Break; for ValuableEgg, Explode is skipped.
        /// </summary>
        private static readonly (string Type, string Rpc, string Skip, string State)[] StateObjects =
        {
            ("ItemValuableBox", "StateSetRPC", null, null),
            ("FanTrap", "SetStateRPC", null, null),
            ("ValuableEgg", "SetStateRPC", "Explode", null),
            ("BlenderValuable", "SetStateRPC", null, null),
            ("CrystalBallValuable", "SetStateRPC", null, null),
            ("FlamethrowerValuable", "SetStateRPC", null, null),
            ("IceSawValuable", "SetStateRPC", null, null),
            ("FireExtinguisherValuable", "SetStateRPC", null, null),
            ("ScreamDollValuable", "SetStateRPC", null, null),
            ("JackhammerValuable", "SetStateRPC", null, null),
            ("TrafficLightValuable", "SetStateRPC", null, null),
            ("ValuableWizardTimeGlass", "SetStateRPC", null, null),
            ("ValuableArcticSnowBike", "SetStateRPC", null, null),
            ("BreakableFloor", "StateSetRPC", "Idle,Breaking,Broken=Break", "stateCurrent"),
            ("ValuableDesertBirdCage", "StateSetRPC", "Idle", "stateCurrent"),
            ("ValuableDesertEnergyCrystalChunk", "SetStateRPC", null, null),
            ("ValuableDesertGolfcart", "SetStateRPC", null, null),
            ("ValuableHorseOnWheels", "UpdateStateRPC", null, null),
        };

        /// <summary>
        /// Named tasks run first, then one task per StateObjects entry, labelled with its type
        /// name.
        /// </summary>
        internal static readonly (string Label, System.Func<Player, int> Send)[] Parts = BuildParts();

        private static (string, System.Func<Player, int>)[] BuildParts()
        {
            var list = new List<(string, System.Func<Player, int>)>
            {
                ("prop switches", SendPropSwitches),
                ("destroyed objects", SendDeadChildren),
                ("doors", SendHinges),
                ("enemies", SendEnemies),
                ("birthday balloons", SendBalloons),
                ("discovered valuables", SendDiscovered),
                ("cosmetic damage", SendCosmeticHealth),
                ("death heads", SendDeathHeads),
                ("players", SendPlayers),
                ("haul list", SendHaulList),
                ("shop and items", SendMisc),
            };

            // Each task only runs on a ready master client with a valid target.
            for (int i = 0; i < list.Count; i++)
            {
                // Copied into a local so the lambda captures this task's own delegate. Reading
                // list[i] inside the lambda would find the wrapper that replaces it and call
                // itself.
                var send = list[i].Item2;
                list[i] = (list[i].Item1,
                    (target) => PunGate.Ready && target != null && PhotonNetwork.IsMasterClient ? send(target) : 0);
            }

            // One task per typed state object.
            for (int i = 0; i < StateObjects.Length; i++)
            {
                // A for loop has a single i for every iteration, so capturing it directly would
                // leave each lambda with StateObjects.Length and index out of range.
                int index = i;
                // Left unwrapped because SendObjectState checks the same readiness, master and
                // target conditions itself.
                list.Add((StateObjects[index].Type, target => SendObjectState(target, index)));
            }

            return list.ToArray();
        }

        internal static void Clear() { DeadChildren.Clear(); }

        internal static void RememberDestroyed(PhotonView view)
        {
            // Ignores null views, ViewIDs below 1 and views whose ViewID equals their
            // InstantiationId.
            if (view == null || view.ViewID < 1 || view.ViewID == view.InstantiationId) return;
            DeadChildren[view.ViewID] = view.Prefix;
        }

        /// <summary>
        /// Returns the total message count, or 0 unless PunGate is ready, the target is set and
        /// this client is master.
        /// </summary>
        internal static int SendTo(Player target)
        {
            if (!PunGate.Ready) return 0;
            if (target == null || !PhotonNetwork.IsMasterClient) return 0;
            int sent = 0;
            foreach (var part in Parts) sent += part.Send(target);
            // Logs only when at least one message actually went out.
            if (sent > 0) Log.Debug("Sent props, enemies, doors and map state to late joiners.");
            return sent;
        }

        private static int SendPropSwitches(Player target)
        {
            if (ValuableDirector.instance == null) return 0;
            // Counts 1 when the RPC call did not throw.
            return Rpc(ValuableDirector.instance, "VolumesAndSwitchSetupRPC", target) ? 1 : 0;
        }

        private static int SendDeadChildren(Player target)
        {
            int sent = 0;
            foreach (var pair in DeadChildren)
            {
                // Each remembered view becomes one event carrying its ViewID, the current server
                // timestamp and the method name. The prefix is added as a short only when it is
                // positive.
                var content = new Hashtable { [(byte)0] = pair.Key, [(byte)2] = PhotonNetwork.ServerTimestamp, [(byte)3] = "DestroyPhysGrabObjectRPC" };
                if (pair.Value > 0) content[(byte)1] = (short)pair.Value;
                // An event is counted only when RaiseInternal returns true.
                if (PhotonCacheCleaner.RaiseInternal(200, content, new RaiseEventOptions { TargetActors = new[] { target.ActorNumber } })) sent++;
            }
            return sent;
        }

        private static int SendHinges(Player target)
        {
            int sent = 0;
            foreach (var hinge in Object.FindObjectsOfType<PhysGrabHinge>())
            {
                // A hinge that is both broken and dead gets both RPCs, so it counts twice.
                if (Reflect.Get(HingeBrokenField, hinge, false) && Rpc(hinge, "HingeBreakRPC", target)) sent++;
                if (Reflect.Get(HingeDeadField, hinge, false) && Rpc(hinge, "DestroyHingeRPC", target)) sent++;
            }
            return sent;
        }

        private static int SendEnemies(Player target)
        {
            int sent = 0;
            // Inactive enemies are included, and every enemy gets either SpawnRPC or DespawnRPC,
            // so the target ends with the host's spawned set.
            foreach (var enemy in Object.FindObjectsOfType<EnemyParent>(true))
            {
                bool spawned = Reflect.Get(EnemySpawnedField, enemy, false);
                if (Rpc(enemy, spawned ? "SpawnRPC" : "DespawnRPC", target)) sent++;
            }
            return sent;
        }

        private static int SendBalloons(Player target)
        {
            int sent = 0;
            foreach (var boy in Object.FindObjectsOfType<EnemyBirthdayBoy>(true))
            {
                if (boy.balloons == null) continue;
                foreach (var pair in boy.balloons)
                {
                    // Skips map entries whose object is gone, entries with no balloon beneath them
                    // and popped balloons.
                    var balloon = pair.Value != null ? pair.Value.GetComponentInChildren<BirthdayBoyBalloon>() : null;
                    if (balloon == null || balloon.popped) continue;
                    // Position and scale come from moveTransform when it is set, otherwise from
                    // the entry's own transform.
                    var rise = balloon.moveTransform != null ? balloon.moveTransform : pair.Value.transform;
                    if (Rpc(boy, "SpawnBalloonRPC", target, pair.Key, rise.position, rise.localScale, balloon.randomSpeed)) sent++;
                }
            }
            return sent;
        }

        private static int SendDiscovered(Player target)
        {
            int sent = 0;
            foreach (var valuable in Object.FindObjectsOfType<ValuableObject>())
            {
                if (Reflect.Get(DiscoveredField, valuable, false) && Rpc(valuable, "DiscoverRPC", target)) sent++;
            }
            return sent;
        }

        private static int SendCosmeticHealth(Player target)
        {
            int sent = 0;
            foreach (var obj in Object.FindObjectsOfType<CosmeticWorldObject>())
                if (Rpc(obj, "HealthUpdateRPC", target, Reflect.Get(CosmeticHealthField, obj, 1f))) sent++;
            return sent;
        }

        private static int SendDeathHeads(Player target)
        {
            int sent = 0;
            foreach (var head in Object.FindObjectsOfType<PlayerDeathHead>(true))
            {
                string steam = head.playerAvatar != null ? Reflect.Get(SteamIdField, head.playerAvatar, (string)null) : null;
                // Heads with no avatar or an empty steamID are skipped, because SetupRPC needs the
                // ID.
                if (!string.IsNullOrEmpty(steam) && Rpc(head, "SetupRPC", target, steam)) sent++;
            }
            return sent;
        }

        private static int SendPlayers(Player target)
        {
            int sent = 0;
            foreach (var avatar in Object.FindObjectsOfType<PlayerAvatar>(true))
            {
                // Skips the target's own avatar and any avatar without a PhotonView.
                if (avatar.photonView == null || avatar.photonView.Owner == target) continue;
                if (Reflect.Get(DeadSetField, avatar, false))
                {
                    // A dead avatar gets only the death RPC with -1. A living one gets its health
                    // and max health instead, each falling back to 100.
                    if (Rpc(avatar, "PlayerDeathRPC", target, -1)) sent++;
                }
                else if (avatar.playerHealth != null)
                {
                    if (Rpc(avatar.playerHealth, "UpdateHealthRPC", target,
                        Reflect.Get(HealthField, avatar.playerHealth, 100),
                        Reflect.Get(MaxHealthField, avatar.playerHealth, 100),
                        false, false))
                        sent++;
                }
            }
            return sent;
        }

        private static int SendHaulList(Player target)
        {
            int sent = 0;
            if (RoundDirector.instance == null) return 0;
            foreach (var valuable in RoundDirector.instance.dollarHaulList)
                if (valuable != null && Rpc(valuable.transform, "AddToDollarHaulListRPC", target)) sent++;
            return sent;
        }

        private static int SendMisc(Player target)
        {
            int sent = 0;
            foreach (var stand in Object.FindObjectsOfType<UpgradeStand>())
                if (Reflect.Get(StandBrokenField, stand, false) && Rpc(stand, "SetBrokenRPC", target)) sent++;
            foreach (var door in Object.FindObjectsOfType<ShopKeycardDoor>())
            {
                // Zero is the enum's default, so only doors that have moved off it are replayed.
                int state = (int)Reflect.Get(KeycardStateField, door, default(ShopKeycardDoor.State));
                if (state != 0 && Rpc(door, "StateSetRPC", target, state)) sent++;
            }
            foreach (var station in Object.FindObjectsOfType<ChargingStation>())
            {
                int segment = Reflect.Get(ChargeSegmentField, station, -1);
                // The -1 fallback means no segment RPC is sent when the field cannot be read or
                // holds a negative value.
                if (segment >= 0 && Rpc(station, "ChargingStationSegmentChangedRPC", target, (byte)segment)) sent++;
                if (Reflect.Get(ChargingField, station, false) && Rpc(station, "StartChargeRPC", target)) sent++;
            }
            foreach (var melee in Object.FindObjectsOfType<ItemMelee>())
            {
                var physObject = melee.GetComponent<PhysGrabObject>();
                // The fallback of true means no break is sent when the field cannot be read; only
                // a PhysGrabObject with isMelee false is treated as broken.
                if (physObject != null && !Reflect.Get(IsMeleeField, physObject, true)
                    && Rpc(melee, "MeleeBreakRPC", target)) sent++;
            }
            foreach (var mine in Object.FindObjectsOfType<ItemMine>())
            {
                // Only mines in the Inactive state are replayed; the Idle fallback keeps
                // unreadable mines out.
                if (Reflect.Get(MineStateField, mine, ItemMine.States.Idle) == ItemMine.States.Inactive
                    && Rpc(mine, "StateSetRPC", target, (int)ItemMine.States.Inactive)) sent++;
            }
            foreach (var tv in Object.FindObjectsOfType<FlatScreenTV>())
            {
                // Every TV gets its broken flag, true when the field cannot be read.
                if (Rpc(tv, "BrokenOrNotRPC", target, Reflect.Get(TvBrokenField, tv, true))) sent++;
            }
            foreach (var vehicle in Object.FindObjectsOfType<ItemVehicle>())
            {
                // Stages below 0, including the -1 fallback, are not sent.
                int stage = Reflect.Get(VehicleStageField, vehicle, -1);
                if (stage >= 0 && Rpc(vehicle, "ChangeDestructionStateRPC", target, stage)) sent++;
            }
            return sent;
        }


        // Sends each object's current state through the entry's Skip rules: a rule naming the
        // state without a target skips the object, a rule with "=Target" sends that state instead.
        private static int SendObjectState(Player target, int index)
        {
            // Runs through the same gate as the wrapped tasks, because these lambdas are not
            // wrapped.
            if (!PunGate.Ready || target == null || !PhotonNetwork.IsMasterClient) return 0;
            int sent = 0;
            var entry = StateObjects[index];
            var type = Reflect.TypeByName(entry.Type);
            var stateField = Reflect.Field(type, entry.State ?? "currentState");
            // Types without the named state field send nothing.
            if (stateField == null) return 0;
            foreach (var item in Object.FindObjectsOfType(type))
            {
                object state = ReplayState(stateField.FieldType, stateField.GetValue(item), entry.Skip);
                // FindObjectsOfType yields Unity Objects, so a non-Component becomes null and Rpc
                // returns false. Convert.ToInt32 sends an enum state as its numeric value.
                if (state != null && Rpc(item as Component, entry.Rpc, target, System.Convert.ToInt32(state))) sent++;
            }
            return sent;
        }

        /// <summary>
        /// Returns the state to send, or null to skip. The first rule whose left side matches
        /// state.ToString() decides. With "Idle,Breaking,Broken=Break", Idle matches a rule without
        /// "=" and returns null, while Broken parses "Break" as the enum value. A state that
        /// matches no rule is returned unchanged. A target on a non-enum state, or a name that
        /// fails to parse, returns null.
        /// </summary>
        private static object ReplayState(System.Type stateType, object state, string skip)
        {
            if (state == null || string.IsNullOrEmpty(skip)) return state;
            string text = state.ToString();
            foreach (string rule in skip.Split(','))
            {
                string[] parts = rule.Split('=');
                if (parts[0].Trim() != text) continue;
                if (parts.Length < 2) return null;
                try { return stateType.IsEnum ? System.Enum.Parse(stateType, parts[1].Trim()) : null; }
                catch { return null; }
            }
            return state;
        }

        /// <summary>
        /// Returns true when view.RPC returned without throwing, which says nothing about delivery.
        /// Objects without a PhotonView, or with a ViewID below 1, return false, and a thrown
        /// exception is logged and also returns false.
        /// </summary>
        private static bool Rpc(Component owner, string method, Player target, params object[] args)
        {
            var view = owner != null ? owner.GetComponent<PhotonView>() : null;
            if (view == null || view.ViewID < 1) return false;
            try { view.RPC(method, target, args); return true; }
            catch (System.Exception ex) { Log.Debug("Could not replay " + method + " on view " + view.ViewID + ": " + ex); return false; }
        }

    }
}
