/*
 * Harmony patches that limit chat spam and keep stray input or log errors from reaching the game.
 * Truck-screen and spoken chat messages are shortened and passed through ChatSpamGuard's rate
 * check. Expression RPCs are dropped when their index is out of range. Console log events are
 * cleaned, and exceptions from the console listener are swallowed. Mouse hover is switched off
 * while overlays are open, and when the admin freeze bit is set on the host, the Update and
 * FixedUpdate methods of enemy scripts are skipped.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using LateJoinPlus.Core;
using ExitGames.Client.Photon;
using LateJoinPlus.Guard;
using LateJoinPlus.Menu;
using LateJoinPlus.Moderation;
using BepInEx.Bootstrap;
using LateJoinPlus.Join;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Patches
{

    [HarmonyPatch(typeof(TruckScreenText), "MessageSendCustomRPC")]
    internal static class ChatSpamTruckScreenPatch
    {
        private static bool Prefix(ref string message, PhotonMessageInfo _info)
        {
            // Messages from the host are still shortened but never rate-limited. This check passes
            // 0 to Over where spoken chat passes 1.
            if (!ChatSpamGuard.Enabled || _info.Sender == null || !SemiFunc.IsMultiplayer()) return true;
            message = ChatSpamGuard.Shorten(message);
            return _info.Sender == PhotonNetwork.MasterClient || !ChatSpamGuard.Over(_info.Sender.ActorNumber, 0, Time.realtimeSinceStartup);
        }

        private static void Postfix(TruckScreenText __instance)
        {
            if (!ChatSpamGuard.Enabled || __instance.textMesh == null) return;
            // Shorten stops new messages, this trims one already on the board
            string shown = __instance.textMesh.text;
            // Runs after the original, so text already over 4000 characters on the board is
            // trimmed.
            if (shown != null && shown.Length > 4000) __instance.textMesh.text = ChatSpamGuard.TrimScreen(shown);
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSendRPC")]
    internal static class ChatSpamSpokenChatPatch
    {
        private static bool Prefix(ref string _message, PhotonMessageInfo _info)
        {
            if (!ChatSpamGuard.Enabled || _info.Sender == null || !SemiFunc.IsMultiplayer()) return true;
            _message = ChatSpamGuard.Shorten(_message);
            return !ChatSpamGuard.Over(_info.Sender.ActorNumber, 1, Time.realtimeSinceStartup);
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "PlayerExpressionSetRPC")]
    internal static class ChatSpamExpressionSetPatch
    {
        /// <summary>
        /// Harmony injects the private playerExpression field through the triple-underscore name. A
        /// missing component or list lets the RPC through, and an index that FaceExists rejects is
        /// dropped.
        /// </summary>
        private static bool Prefix(int _expressionIndex, PlayerExpression ___playerExpression)
            => !ChatSpamGuard.Enabled || ___playerExpression == null || ___playerExpression.expressions == null || ChatSpamGuard.FaceExists(_expressionIndex, ___playerExpression.expressions.Count);
    }
    [HarmonyPatch(typeof(PlayerAvatar), "PlayerExpressionStopRPC")]
    internal static class ChatSpamExpressionStopPatch
    {
        private static bool Prefix(int _expressionIndex, PlayerExpression ___playerExpression)
            => !ChatSpamGuard.Enabled || ___playerExpression == null || ___playerExpression.expressions == null || ChatSpamGuard.FaceExists(_expressionIndex, ___playerExpression.expressions.Count);
    }

    [HarmonyPatch(typeof(BepInEx.Logging.ConsoleLogListener), "LogEvent")]
    internal static class ConsoleGuardPatch
    {
        private static void Prefix(ref BepInEx.Logging.LogEventArgs eventArgs)
        {
            // ConsoleGuard may return replacement arguments; null keeps the original event.
            var cleaned = ConsoleGuard.Clean(eventArgs);
            if (cleaned != null) eventArgs = cleaned;
        }

        /// <summary>
        /// Returning null swallows any exception from the console listener and tells ConsoleGuard
        /// that logging failed.
        /// </summary>
        private static System.Exception Finalizer(BepInEx.Logging.ConsoleLogListener __instance, System.Exception __exception)
        {
            if (__exception != null) ConsoleGuard.Failed(__instance);
            return null;
        }
    }

    // No mouse hover reaches the game while the admin panel, a decision popup
    // or the phone in mouse mode is open.
    [HarmonyPatch(typeof(SemiFunc), "UIMouseHover")]
    internal static class AdminPanelMousePatch
    {
        private static bool Prefix(ref bool __result)
        {
            // Hover is reported as false while the admin panel or the conflict popup is open, or
            // while the phone is open in mouse mode.
            if (!AdminPanel.IsOpen && !ConflictPopup.IsOpen && (!CallPhone.IsOpen || !CallPhone.UsingMouse)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class AdminFreezePatch
    {
        /// <summary>
        /// Filled by TargetMethods so other code can report how much the freeze covers.
        /// </summary>
        internal static int ScriptCount, MethodCount;
        internal static readonly List<string> Scripts = new List<string>();
        private static List<MethodBase> _methods;

        /// <summary>
        /// The list is cached, so the assembly scan and the log line happen only once.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            if (_methods != null) return _methods;
            _methods = new List<MethodBase>();
            var anchors = new HashSet<string> { "Enemy", "EnemyParent", "EnemyDirector", "EnemyHealth",
                "EnemyRigidbody", "EnemyNavMeshAgent", "EnemyVision", "EnemyOnScreen", "EnemyStateDespawn" };
            foreach (System.Type type in typeof(Enemy).Assembly.GetTypes())
            {
                // Only Enemy-prefixed types other than the listed core types are scanned.
                // EnemyState types always qualify; any other type needs its own field of type
                // Enemy.
                if (!type.Name.StartsWith("Enemy", System.StringComparison.Ordinal) || anchors.Contains(type.Name)) continue;
                if (!type.Name.StartsWith("EnemyState", System.StringComparison.Ordinal) &&
                    !type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                          .Any(f => f.FieldType == typeof(Enemy))) continue;
                int before = _methods.Count;
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only each type's own parameterless, non-abstract, non-generic Update and
                    // FixedUpdate methods are patched.
                    if ((method.Name == "Update" || method.Name == "FixedUpdate") &&
                        method.GetParameters().Length == 0 && !method.IsAbstract && !method.ContainsGenericParameters)
                        _methods.Add(method);
                }
                if (_methods.Count > before) Scripts.Add(type.FullName);
            }
            ScriptCount = Scripts.Count;
            MethodCount = _methods.Count;
            Core.Log.Info("[Admin] Freeze covers " + ScriptCount + " enemy scripts (" + MethodCount + " methods)");
            return _methods;
        }
        /// <summary>
        /// Skips the original only when the freeze bit is set on the host or in single player;
        /// other clients run enemies normally.
        /// </summary>
        private static bool Prefix()
            => (AdminState.WorldBits & AdminState.Freeze) == 0 || !SemiFunc.IsMasterClientOrSingleplayer();
    }

}
