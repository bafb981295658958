/*
 * Two Harmony prefixes route pause-menu kick actions to SettingsLink.OpenKick for the target
 * player's actor number. They act only when that handler is set and the local player is master
 * client or moderator view; returning false skips the game's method. Any other case or any
 * exception returns true, so the game's own behaviour runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Moderation;
using LateJoinPlus.Settings;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus.Patches.Late
{
    [HarmonyPatch(typeof(MenuButton), nameof(MenuButton.OnSelect))]
    internal static class PauseKickClickPatch
    {
        /// <summary>
        /// Read with a default of false, so a missing field never blocks the redirect.
        /// </summary>
        private static readonly FieldInfo ButtonDisabledField = Reflect.Field(typeof(MenuButton), "disabled");

        private static bool Prefix(MenuButton __instance)
        {
            try
            {
                // If the controller is unavailable, never consume the button.
                if (SettingsLink.OpenKick == null || (!PhotonNetwork.IsMasterClient && !Hub.ModeratorView) ||
                    Reflect.Get<bool>(ButtonDisabledField, __instance, false))
                    return true;
                MenuButtonKick kickButton = __instance.GetComponentInParent<MenuButtonKick>();
                if (kickButton == null)
                    return true;
                // Non-positive actor numbers and the local player's own row fall through to the
                // game's handling.
                int actor = PausePlayers.ActorOf(kickButton);
                if (actor <= 0 || actor == PhotonNetwork.LocalPlayer?.ActorNumber)
                    return true;
                // The original OnSelect is skipped, so the click effect is played here.
                MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Action);
                Log.Debug("Pause menu kick button: opening the Kick / Ban / Ban + Block List choice.");
                SettingsLink.OpenKick(actor);
                return false;
            }
            catch (Exception ex)
            {
                Log.Debug("Kick choice failed, using the game's own pop-up: " + ex.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(MenuButtonKick), nameof(MenuButtonKick.Kick))]
    internal static class PauseKickPatch
    {
        private static bool Prefix(MenuButtonKick __instance)
        {
            try
            {
                if (SettingsLink.OpenKick == null || (!PhotonNetwork.IsMasterClient && !Hub.ModeratorView)) return true;
                // Only an invalid actor number falls through here; the local player is not
                // excluded.
                int actor = PausePlayers.ActorOf(__instance);
                if (actor <= 0) return true;
                SettingsLink.OpenKick(actor);
                return false;
            }
            catch (Exception ex)
            {
                Log.Debug("Kick choice failed, using the game's own: " + ex.Message);
                return true;
            }
        }
    }
}
