/*
 * UI hooks. While ConflictPopup.BlocksPlay is set, menu button selection and level changes other
 * than back to the main menu are refused. With the mod on, exceptions from death head colour
 * updates are swallowed. Level intro animations go to IntroSkip, and the escape menu gets a pause
 * column and an invite button after it starts.
 */
using System;
using HarmonyLib;
using UnityEngine;
using LateJoinPlus.Core;
using LateJoinPlus.Client;
using LateJoinPlus.Patches.Late;
using LateJoinPlus.Lobby;
using LateJoinPlus.Join;
using LateJoinPlus.Menu;
using LateJoinPlus.Moderation;

namespace LateJoinPlus.Patches
{
    [HarmonyPatch(typeof(MenuButton), "OnSelect")]
    static class SharePermissionsMenuGate
    {
        static bool Prefix()
        {
            return !ConflictPopup.BlocksPlay;
        }
    }

    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    static class SharePermissionsPlayGate
    {
        static bool Prefix(RunManager.ChangeLevelType _changeLevelType)
        {
            // Going back to the main menu is always allowed, so players can still leave while play
            // is blocked.
            return _changeLevelType == RunManager.ChangeLevelType.MainMenu || !ConflictPopup.BlocksPlay;
        }
    }

    [HarmonyPatch(typeof(PlayerDeathHead), "UpdateParticleColors")]
    static class DeathHeadColorPatch
    {
        static Exception Finalizer(Exception __exception)
        {
            if (__exception == null)
            {
                return null;
            }
            // With the mod off, the exception passes on unchanged.
            if (!ModConfig.On)
            {
                return __exception;
            }
            Log.Debug("Suppressed a death head colour update that ran before the head finished arriving over the network (" + __exception.GetType().Name + "). Particle colours stay default until the next cosmetics change.");
            return null;
        }
    }

    [HarmonyPatch(typeof(LoadingUI), "LevelAnimationStart")]
    static class LoadingUiAnimationStartPatch
    {
        static bool Prefix(LoadingUI __instance)
        {
            return IntroSkip.Prefix(__instance);
        }
    }

    [HarmonyPatch(typeof(MenuPageEsc), "Start")]
    static class MenuPageEscStartPatch
    {
        static void Postfix(MenuPageEsc __instance)
        {
            // This runs after Start, so the escape page is already built when the column and
            // button are added.
            PauseColumn.Attach(__instance);
            InviteButton.TryAdd(__instance);
        }
    }
}
