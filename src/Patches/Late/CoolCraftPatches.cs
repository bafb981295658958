using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Join;
using LateJoinPlus.Lobby;
using LateJoinPlus.Moderation;

namespace LateJoinPlus.Patches.Late
{
    [HarmonyPatch(typeof(ItemEquippable), "ForceGrab")]
    internal static class LeftItemsNoGrabPatch
    {
        private static readonly AccessTools.FieldRef<ItemEquippable, float> Timer =
            AccessTools.FieldRefAccess<ItemEquippable, float>("forceGrabTimer");

        private static bool Prefix(ItemEquippable __instance)
        {
            // An item that was just released is not grabbed again; clearing its timer stops the
            // grab from being retried.
            if (!InventoryGuard.JustReleased(__instance)) return true;

            Timer(__instance) = 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(PhotonNetwork), "ExecuteRpc")]
    internal static class MissingRoomsRpcPatch
    {
        private static void Prefix(Hashtable rpcData, Player sender)
            => MissingRooms.Check(rpcData, sender);
    }

    /// <summary>
    /// Adjusts the local voice before the game's own update while a call is running, and after it
    /// every frame.
    /// </summary>
    [HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
    internal static class CallVoicePatch
    {
        private static void Prefix(PlayerVoiceChat __instance)
        {
            try
            {
                // The pre-update step runs only while a call id is set; the post-update step
                // always runs.
                if (Calls.CallId != 0) CallVoice.Before(__instance);
            }
            catch { }
        }

        private static void Postfix(PlayerVoiceChat __instance)
        {
            try { CallVoice.After(__instance); }
            catch { }
        }
    }

    /// <summary>The call is heard by everyone in the room, whatever range the game has set.</summary>
    [HarmonyPatch(typeof(PlayerVoiceChat), "VoiceTargetPlayersSet", new Type[] { typeof(int[]) })]
    internal static class CallVoiceTargetsPatch
    {
        private static void Prefix(PlayerVoiceChat __instance, ref int[] _voiceActorNumbers)
        {
            try
            {
                // A null target list sends the voice to the whole room.
                if (Calls.OnCall && CallVoice.IsLocal(__instance)) _voiceActorNumbers = null;
            }
            catch { }
        }
    }

    /// <summary>While talking out, the input reads as held.</summary>
    [HarmonyPatch(typeof(SemiFunc), "InputHold", new Type[] { typeof(InputKey) })]
    internal static class CallTalkOutInputPatch
    {
        private static void Postfix(InputKey key, ref bool __result)
        {
            if (key == InputKey.Chat && CallVoice.TalkingOut) __result = true;
        }
    }

    /// <summary>Keep our own source uncovered, or the call is heard with a covered voice.</summary>
    [HarmonyPatch(typeof(AudioLowPassLogic), "CheckLogic")]
    internal static class CallLowPassPatch
    {
        private static void Postfix(AudioLowPassLogic __instance)
        {
            // Checking the count first keeps the lookup off the path when the set is empty.
            if (CallVoice.OpenedLowPass.Count > 0 && CallVoice.OpenedLowPass.Contains(__instance)) __instance.LowPass = false;
        }
    }

    /// <summary>The lobby's start button goes through the start countdown.</summary>
    [HarmonyPatch(typeof(MenuPageLobby), "ButtonStart")]
    internal static class StartCountdownPatch
    {
        private static bool Prefix()
        {
            // If the countdown hook throws, the game starts at once, as it would without the
            // patch.
            try { return RunControl.OnStartPressed(); }
            catch (Exception error)
            {
                Log.Debug("Start countdown: " + error.Message);
                return true;
            }
        }
    }
}
