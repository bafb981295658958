/*
 * Harmony hooks that drive late-join housekeeping around level changes, level generation, player
 * spawns, item equipping and object destruction. On a level change the host or menu clears Photon
 * caches and per-level sync state and starts the level-end wait. LevelGenerator.Start resets
 * per-level trackers and marks PunGate. Equip RPCs pass through InventoryGuard and SlotLog, and
 * room-connection RPCs go to ModuleEstimate, which can refuse them. Most hooks catch their own
 * exceptions, log them, and let the original run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using LateJoinPlus.Core;
using LateJoinPlus.Client;
using LateJoinPlus.Join;
using LateJoinPlus.Lobby;
using LateJoinPlus.Patches.Late;

namespace LateJoinPlus.Patches
{
    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    static class RunManagerChangeLevelPatch
    {
        static readonly FieldInfo RestartingField = Reflect.Field(typeof(RunManager), "restarting");

        static void Prefix()
        {
            if (!PunGate.Ready)
            {
                return;
            }
            try
            {
                // Housekeeping is skipped for non-host clients outside the menu and while the
                // RunManager is restarting.
                if ((!SemiFunc.MenuLevel() && !SemiFunc.IsMasterClientOrSingleplayer())
                    || (RunManager.instance != null && Reflect.Get<bool>(RestartingField, RunManager.instance, false)))
                {
                    return;
                }
            }
            catch (Exception e)
            {
                // If the guard itself fails, no housekeeping runs at all.
                Log.Debug("Could not evaluate the change-level guard: " + e);
                return;
            }
            try
            {
                LobbyGate.BeginTransition();
                PhotonCacheCleaner.ClearSceneCache();
                GhostRepair.Reset();
                PhotonCacheCleaner.ClearStaleLevelUpdateRpc();
                LevelStateSync.Clear();
                // LevelEndWait.Begin is called before JoinQueue.Reset, so it gets StillLoading
                // from the queue as it stood before the reset.
                LevelEndWait.Begin(JoinQueue.StillLoading());
                JoinQueue.Reset();
            }
            catch (Exception e)
            {
                // The exception is only logged here, so ChangeLevel itself always continues.
                Log.Warn("Level-change housekeeping failed; the level change continues. " + e);
            }
        }
    }

    [HarmonyPatch(typeof(RunManager), "RestartScene")]
    static class RunManagerRestartScenePatch
    {
        static void Prefix(RunManager __instance)
        {
            try
            {
                LevelEndWait.Check(__instance);
            }
            catch (Exception e)
            {
                Log.Debug("Level-end wait check failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(ItemEquippable), "RPC_RequestEquip")]
    static class ItemRequestEquipPatch
    {
        static bool Prefix(ItemEquippable __instance, int spotIndex, int physGrabberPhotonViewID)
        {
            try
            {
                // When held is true the original equip RPC is skipped. On an exception the
                // original runs.
                bool held = InventoryGuard.HoldBack(__instance, spotIndex, physGrabberPhotonViewID);
                SlotLog.Asked(__instance, spotIndex, physGrabberPhotonViewID, held);
                return !held;
            }
            catch (Exception e)
            {
                Log.Debug("Equip request check failed: " + e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(ItemEquippable), "RPC_UpdateItemState")]
    static class ItemUpdateStatePatch
    {
        static bool Prefix(ItemEquippable __instance, int state, int spotIndex, int ownerId)
        {
            try
            {
                // State 2 calls InventorySlotPatch.Register before the log and the guard, whatever
                // the guard then decides.
                if (state == 2)
                {
                    InventorySlotPatch.Register();
                }
                SlotLog.StateChanging(__instance, state, spotIndex, ownerId);
                return InventoryGuard.AllowEquipState(__instance, state);
            }
            catch (Exception e)
            {
                Log.Debug("Item state check failed: " + e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(ItemEquippable), "RPC_CompleteUnequip")]
    static class ItemCompleteUnequipPatch
    {
        static void Prefix(ItemEquippable __instance, int physGrabberPhotonViewID, Vector3 teleportPos, bool isForceUnequip)
        {
            try
            {
                SlotLog.TakingOut(__instance, physGrabberPhotonViewID, teleportPos, isForceUnequip);
            }
            catch (Exception e)
            {
                Log.Debug("Slot log failed: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(LevelGenerator), "Start")]
    static class LevelGeneratorStartPatch
    {
        static void Prefix(LevelGenerator __instance)
        {
            // These resets run even with the mod off, and only the stale RPC clearing below
            // depends on ModConfig.On.
            Report.LevelStarting();
            PhotonCacheCleaner.ResetDestroyed();
            PunGate.Mark();
            IntroSkip.Reset();
            ModuleEstimate.Reset();
            JoinStatus.Clear();
            if (!ModConfig.On)
            {
                return;
            }
            try
            {
                PhotonCacheCleaner.ClearStaleGenerationRpcs(__instance);
            }
            catch (Exception e)
            {
                Log.Debug("Could not clear stale generation RPCs: " + e);
            }
        }

        /// <summary>
        /// Only an exception chain that holds the singleplayerPool MissingFieldException is
        /// swallowed, and any other exception is rethrown.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            if (__exception == null)
            {
                return null;
            }
            if (!IsSingleplayerPoolMiss(__exception))
            {
                return __exception;
            }
            Log.Debug("Suppressed an outdated RunManager.singleplayerPool access during level generation.");
            return null;
        }

        static bool IsSingleplayerPoolMiss(Exception e)
        {
            // The loop walks the inner exceptions and searches each one's full text without regard
            // to case.
            for (; e != null; e = e.InnerException)
            {
                if (e is MissingFieldException
                    && e.ToString().IndexOf("singleplayerPool", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Module), "ModuleConnectionSetRPC")]
    static class ModuleConnectionSetRpcPatch
    {
        static bool Prefix(Module __instance, bool _top, bool _bottom, bool _right, bool _left, bool _first, PhotonMessageInfo _info)
        {
            try
            {
                // The flags go in the order top, bottom, right, left, first, and the result
                // decides whether the original RPC runs.
                return ModuleEstimate.OnHostData(__instance, new[] { _top, _bottom, _right, _left, _first }, _info);
            }
            catch (Exception e)
            {
                Log.Debug("Room connection comparison failed: " + e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Module), "ModuleConnectionSetMegaRPC")]
    static class ModuleConnectionSetMegaRpcPatch
    {
        static bool Prefix(Module __instance, bool _topRight, bool _topLeft, bool _rightTop, bool _rightBot,
            bool _botRight, bool _botLeft, bool _leftTop, bool _leftBot, bool _first, PhotonMessageInfo _info)
        {
            try
            {
                return ModuleEstimate.OnHostData(__instance,
                    new[] { _topRight, _topLeft, _rightTop, _rightBot, _botRight, _botLeft, _leftTop, _leftBot, _first }, _info);
            }
            catch (Exception e)
            {
                Log.Debug("Mega room connection comparison failed: " + e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "Spawn")]
    static class PlayerAvatarSpawnPatch
    {
        static readonly FieldInfo SpawnedField = Reflect.Field(typeof(PlayerAvatar), "spawned");

        static bool Prefix(PlayerAvatar __instance, ref Vector3 position, ref Quaternion rotation)
        {
            if (!ModConfig.On || __instance == null)
            {
                return true;
            }
            // Only an avatar that is not yet spawned gets a join spawn point. If the field cannot
            // be read, it counts as not spawned.
            if (!Reflect.Get<bool>(SpawnedField, __instance, false))
            {
                JoinSpawn.Choose(__instance, ref position, ref rotation);
                return true;
            }
            Log.Debug("Blocked a re-spawn of an already-spawned player so late joins do not teleport the party.");
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "Awake")]
    static class PlayerAvatarAwakePatch
    {
        static void Postfix(PlayerAvatar __instance)
        {
            try
            {
                if (ModConfig.On && __instance != null)
                {
                    // Each avatar's Awake registers every player again with enemy awareness.
                    EnemyAwareness.RegisterAllPlayers();
                }
            }
            catch (Exception e)
            {
                Log.Debug("Enemy registration at Awake failed: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "Start")]
    static class PlayerAvatarStartPatch
    {
        static void Postfix(PlayerAvatar __instance)
        {
            // This only fires for the local avatar on a non-host client.
            if (PunGate.Ready && __instance != null && !PhotonNetwork.IsMasterClient
                && __instance.photonView != null && __instance.photonView.IsMine)
            {
                IntroSkip.OnLocalAvatarStart(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyOnScreen), "OnEnable")]
    static class EnemyOnScreenEnablePatch
    {
        static void Prefix(EnemyOnScreen __instance)
        {
            EnemyAwareness.EnsureFor(__instance);
        }
    }

    [HarmonyPatch(typeof(EnemyVision), "OnEnable")]
    static class EnemyVisionEnablePatch
    {
        static void Prefix(EnemyVision __instance)
        {
            EnemyAwareness.EnsureFor(__instance);
        }
    }

    [HarmonyPatch]
    static class GrabObjectDestroyPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string typeName in new[] { "PhysGrabObject", "StaticGrabObject" })
            {
                // Either grab type whose method cannot be found is skipped.
                MethodInfo method = Reflect.Method(Reflect.TypeByName(typeName), "DestroyPhysGrabObjectRPC", null);
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        static void Prefix(object __instance)
        {
            // The host records the object's PhotonView before the original destroy runs, so the
            // view is still reachable.
            if (PunGate.Ready && PhotonNetwork.IsMasterClient)
            {
                var component = __instance as Component;
                if (component != null)
                {
                    LevelStateSync.RememberDestroyed(component.GetComponent<PhotonView>());
                }
            }
        }
    }
}
