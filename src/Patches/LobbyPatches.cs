/*
 * Lobby and network hooks. The player limit is applied when GameManager wakes, and lobby locking
 * is refused while late joins are allowed. Hover errors on inactive menu buttons are swallowed,
 * and PunGate is marked when the NetworkManager is enabled. Players entering and leaving are
 * passed to BugReport, and once PunGate is ready also to JoinQueue and Hub.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Realtime;
using LateJoinPlus.Core;
using LateJoinPlus.Join;
using LateJoinPlus.Lobby;
using LateJoinPlus.Moderation;

namespace LateJoinPlus.Patches
{
    [HarmonyPatch(typeof(GameManager), "Awake")]
    static class GameManagerAwakePatch
    {
        static void Postfix()
        {
            PlayerLimit.Apply();
        }
    }

    [HarmonyPatch(typeof(SteamLobbyManager), "LockLobby")]
    static class SteamLobbyManagerLockLobbyPatch
    {
        static bool Prefix()
        {
            // Locks that LobbyGate makes itself, and locks before PunGate is ready, go through
            // unchanged.
            if (!PunGate.Ready || LobbyGate.SelfLocking)
            {
                return true;
            }
            if (!LobbyGate.JoinAllowedNow())
            {
                return true;
            }
            Log.Debug("Kept the lobby unlocked because late joining is currently allowed.");
            // The lock is skipped, and the open lobby state is applied again.
            LobbyGate.Apply("lock suppressed", true);
            return false;
        }
    }

    // Swallows a null reference from MenuButton.RegisterHover when the button or
    // its page is no longer active.
    [HarmonyPatch(typeof(MenuButton), "RegisterHover")]
    static class MenuButtonHoverGuardPatch
    {
        static readonly FieldInfo ParentPageField =
            LateJoinPlus.Core.Reflect.Field(typeof(MenuButton), "parentPage");

        /// <summary>
        /// Returning null swallows the exception. That happens only for a null reference when the
        /// button or its page is missing or inactive, or when this check throws.
        /// </summary>
        static Exception Finalizer(Exception __exception, MenuButton __instance)
        {
            if (!(__exception is NullReferenceException))
            {
                return __exception;
            }
            try
            {
                MenuPage page = LateJoinPlus.Core.Reflect.Get<MenuPage>(ParentPageField, __instance, null);
                if (__instance == null || !__instance.gameObject.activeInHierarchy
                    || page == null || !page.gameObject.activeInHierarchy)
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(NetworkManager), "OnEnable")]
    static class NetworkManagerOnEnablePatch
    {
        static void Postfix()
        {
            PunGate.Mark();
        }
    }

    [HarmonyPatch(typeof(NetworkManager), "OnPlayerEnteredRoom")]
    static class NetworkManagerPlayerEnteredPatch
    {
        static void Postfix(Player newPlayer)
        {
            // Names are noted even before PunGate is ready, and a null player passes a null name.
            BugReport.NoteName(newPlayer?.NickName);
            if (PunGate.Ready)
            {
                JoinQueue.OnPlayerEntered(newPlayer);
                Hub.OnPlayerEntered(newPlayer);
            }
        }
    }

    [HarmonyPatch(typeof(NetworkManager), "OnPlayerLeftRoom")]
    static class NetworkManagerPlayerLeftPatch
    {
        static void Postfix(Player otherPlayer)
        {
            BugReport.NoteName(otherPlayer?.NickName);
            if (PunGate.Ready)
            {
                JoinQueue.OnPlayerLeft(otherPlayer);
                Hub.OnPlayerLeft(otherPlayer);
            }
        }
    }
}
