/*
 * Harmony patches that apply host-side admin toggles to gameplay. Bits in AdminState.WorldBits put
 * the shopkeeper to sleep, drop enemy investigate calls, turn enemy hits into kills, stop
 * non-enemy objects breaking, disable traps, refill batteries and keep the duck from despawning.
 * Per-player powers block forced tumbles and keep the local player alive at one health. The world
 * toggles act only on the master client, and the shopkeeper toggle also works in singleplayer.
 * Other patches put held shop money back before a level change, let AdminRun.KeepHere cancel one
 * enemy spawn, and pass unequips and deaths on to DeathDropLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Moderation;
using Photon.Pun;

namespace LateJoinPlus.Patches
{
    [HarmonyPatch(typeof(ShopKeeper), "Update")]
    static class AdminShopkeeperPatch
    {
        /// <summary>
        /// These fields are reset to null on each refresh, so the keeper loses any player it was
        /// targeting or reacting to.
        /// </summary>
        static readonly FieldInfo[] Targets = new[] { "playerTarget", "prevPlayerTarget", "itemReactPlayer" }
            .Select(n => AccessTools.Field(typeof(ShopKeeper), n)).ToArray();
        static readonly FieldInfo RuckusTarget = AccessTools.Field(typeof(ShopKeeper), "ruckusTarget");
        static readonly FieldInfo[] Records = new[]
        {
            "ruckusRecords", "carryThrustRecords", "ruckusScores", "ruckusPunishFromScoreCache", "ruckusRecordKeyCache"
        }.Select(n => AccessTools.Field(typeof(ShopKeeper), n)).ToArray();
        /// <summary>
        /// ClearRecords[i] is the parameterless Clear of the field type of Records[i], so both
        /// arrays must keep the same order for the loop below.
        /// </summary>
        static readonly System.Reflection.MethodInfo[] ClearRecords = Records
            .Select(f => AccessTools.Method(f.FieldType, "Clear", Type.EmptyTypes)).ToArray();
        static readonly System.Reflection.MethodInfo EndReaction = AccessTools.Method(
            typeof(ShopKeeper), "EndItemReactionSilent");
        static readonly System.Reflection.MethodInfo ClearBeam = AccessTools.Method(
            typeof(ShopKeeper), "ForceClearGrabBeamOverride");
        static readonly System.Reflection.MethodInfo SetState = AccessTools.Method(
            typeof(ShopKeeper), "UpdateState", new[] { typeof(ShopKeeper.State) });
        /// <summary>
        /// These argument arrays are built once and reused by every Invoke; SleepState passes Idle
        /// to UpdateState and Silent passes false to ForceClearGrabBeamOverride.
        /// </summary>
        static readonly object[] SleepState = { ShopKeeper.State.Idle };
        static readonly object[] Silent = { false };

        /// <summary>
        /// _keeper and _nextClear throttle the reset block below, and a newly seen keeper instance
        /// forces a reset at once.
        /// </summary>
        static ShopKeeper _keeper;
        static float _nextClear;

        /// <summary>
        /// This check is shared with AdminShopkeeperWakePatch, so both patches decide sleep the
        /// same way.
        /// </summary>
        internal static bool Sleeping => (AdminState.WorldBits & AdminState.Shopkeeper) != 0
            && SemiFunc.IsMasterClientOrSingleplayer();

        /// <summary>
        /// While sleeping, the original Update is always skipped. Example: a keeper seen first at
        /// t=5.0 is reset, and _nextClear becomes 6.0. Frames before 6.0 skip the reset but still
        /// force Idle, and the frame at 6.0 resets again.
        /// </summary>
        static bool Prefix(ShopKeeper __instance)
        {
            if (!Sleeping)
            {
                return true;
            }

            // Refire only on a new keeper or once a second, so the Update loop is
            // not paying for the reflection calls every frame while asleep.
            if (!ReferenceEquals(_keeper, __instance) || UnityEngine.Time.unscaledTime >= _nextClear)
            {
                _keeper = __instance;
                _nextClear = UnityEngine.Time.unscaledTime + 1f;

                EndReaction.Invoke(__instance, null);
                ClearBeam.Invoke(__instance, Silent);

                foreach (var field in Targets)
                {
                    field.SetValue(__instance, null);
                }
                RuckusTarget.SetValue(__instance, false);
                // A record field that is null is skipped, so only collections that exist get
                // cleared.
                for (int i = 0; i < Records.Length; ++i)
                {
                    object records = Records[i].GetValue(__instance);
                    if (records != null)
                    {
                        ClearRecords[i].Invoke(records, null);
                    }
                }
            }

            // UpdateState is called only when the keeper has left Idle, not on every frame.
            if (__instance.currentState != ShopKeeper.State.Idle)
            {
                SetState.Invoke(__instance, SleepState);
            }
            return false;
        }
    }

    [HarmonyPatch]
    static class AdminShopkeeperWakePatch
    {
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ShopKeeper), "WakeUpOrSleepLogic");
            yield return AccessTools.Method(typeof(ShopKeeper), "OnTriggerEnterLogic");
        }

        /// <summary>
        /// This blocks the wake and trigger paths as well, so nothing outside Update can rouse the
        /// keeper while it sleeps.
        /// </summary>
        static bool Prefix() => !AdminShopkeeperPatch.Sleeping;
    }

    [HarmonyPatch(typeof(EnemyDirector), "SetInvestigate")]
    static class AdminDeafPatch
    {
        static bool Prefix()
        {
            // Returning false skips SetInvestigate. Non-host clients always run it.
            return (AdminState.WorldBits & AdminState.Deaf) == 0
                || !PhotonNetwork.IsMasterClient;
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    static class AdminOneHitPatch
    {
        /// <summary>
        /// ___healthCurrent is the enemy's current health field. Example: health 100 and damage 10
        /// make the damage 100. Zero damage, negative damage and hits that already kill are left
        /// unchanged.
        /// </summary>
        static void Prefix(ref int _damage, int ___healthCurrent)
        {
            if ((AdminState.WorldBits & AdminState.OneHit) != 0
                && PhotonNetwork.IsMasterClient && _damage > 0 && ___healthCurrent > _damage)
            {
                _damage = ___healthCurrent;
            }
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    static class AdminNoBreakPatch
    {
        static bool Prefix(PhysGrabObjectImpactDetector __instance)
        {
            // Enemy impact detectors still break, so only non-enemy objects are protected.
            return (AdminState.WorldBits & AdminState.NoBreak) == 0
                || !PhotonNetwork.IsMasterClient || __instance.isEnemy;
        }
    }

    [HarmonyPatch(typeof(PlayerTumble), "TumbleSet")]
    static class AdminNoTumblePatch
    {
        static readonly System.Reflection.FieldInfo SteamIdOf = AccessTools.Field(typeof(PlayerAvatar), "steamID");

        static bool Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
        {
            // Tumble stops, player-started tumbles and calls on non-host clients pass through
            // untouched, so only forced tumbles on the host are checked.
            if (!_isTumbling || _playerInput || !PhotonNetwork.IsMasterClient)
            {
                return true;
            }

            var avatar = __instance.playerAvatar;
            // steamId is null when the avatar or the steamID field is missing, and that null goes
            // to PowersOf as is.
            string steamId = avatar != null ? SteamIdOf?.GetValue(avatar) as string : null;
            return (AdminState.PowersOf(steamId) & AdminState.NoTumble) == 0;
        }
    }

    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    static class AdminShopMoneyBeforeSavePatch
    {
        static void Prefix()
        {
            // The held shop money is restored before ChangeLevel runs.
            if (AdminState.HoldingShopMoney && PhotonNetwork.IsMasterClient)
            {
                AdminState.RestoreShopMoney();
            }
        }
    }

    [HarmonyPatch]
    static class AdminNoTrapsPatch
    {
        /// <summary>
        /// A trap method that cannot be found is left out, so the patch still applies to the other
        /// one.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "TrapStart", "TrapActivateSync" })
            {
                var method = AccessTools.Method(typeof(Trap), name);
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        static bool Prefix()
        {
            return (AdminState.WorldBits & AdminState.NoTraps) == 0 || !PhotonNetwork.IsMasterClient;
        }
    }

    [HarmonyPatch(typeof(ItemBattery), "Update")]
    static class AdminBatteryPatch
    {
        static void Postfix(ItemBattery __instance)
        {
            // The postfix runs after each ItemBattery.Update and lifts any charge below 100 back
            // to full.
            if ((AdminState.WorldBits & AdminState.Batteries) != 0 && PhotonNetwork.IsMasterClient
                && __instance.batteryLife < 100f)
            {
                __instance.batteryLife = 100f;
            }
        }
    }

    [HarmonyPatch(typeof(EnemyDuck), "UpdateState")]
    static class AdminFriendlyDuckPatch
    {
        static void Prefix(ref EnemyDuck.State _state)
        {
            // A despawn request becomes Investigate, so the duck stays in the level.
            if (_state == EnemyDuck.State.Despawn && (AdminState.WorldBits & AdminState.FriendlyDuck) != 0
                && PhotonNetwork.IsMasterClient)
            {
                _state = EnemyDuck.State.Investigate;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
    static class AdminCantDiePatch
    {
        static bool Prefix(ref int damage, int ___health, PhotonView ___photonView)
        {
            // This applies only when the local player has CantDie and either no room is joined or
            // the health's PhotonView is local.
            if ((AdminState.Mine & AdminState.CantDie) == 0
                || (PhotonNetwork.InRoom && (___photonView == null || !___photonView.IsMine)))
            {
                return true;
            }
            // At one health or less the hurt is skipped entirely.
            if (___health <= 1)
            {
                return false;
            }
            // Example: health 30 and damage 50 make the damage 29, leaving the player at one.
            if (damage >= ___health)
            {
                damage = ___health - 1;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(SemiFunc), "EnemySpawn")]
    static class AdminKeepSpawnedEnemyPatch
    {
        static readonly System.Reflection.FieldInfo ParentOf = AccessTools.Field(typeof(Enemy), "EnemyParent");

        static bool Prefix(Enemy enemy, ref bool __result)
        {
            var parent = enemy != null ? ParentOf?.GetValue(enemy) as EnemyParent : null;
            // Remove both tests and consumes the entry, so each kept parent cancels a single
            // spawn. __result is then true, and the original is skipped.
            if (parent == null || !AdminRun.KeepHere.Remove(parent))
            {
                return true;
            }
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemEquippable), "RPC_CompleteUnequip")]
    static class DeathDropSlotPatch
    {
        static void Postfix(ItemEquippable __instance, bool isForceUnequip)
        {
            DeathDropLog.OnSlotDrop(__instance, isForceUnequip);
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")]
    static class DeathDropPlayerPatch
    {
        static void Postfix(PlayerAvatar __instance)
        {
            DeathDropLog.OnDeath(__instance);
        }
    }
}
