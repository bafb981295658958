using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using LateJoinPlus.Settings;

namespace LateJoinPlus.Patches.Late
{
    /// <summary>On the host, lets a revive through only once the player is dead and their death head has dropped;
    /// anything else is refused and logged, since it would drop them from the sky.</summary>
    internal static class ReviveSafety
    {
        private static readonly FieldInfo DeadSet = Core.Reflect.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo DeathHead = Core.Reflect.Field(typeof(PlayerAvatar), "playerDeathHead");
        private static readonly FieldInfo HeadTriggered = Core.Reflect.Field(typeof(PlayerDeathHead), "triggered");
        private static float _toldAt = -999f;

        internal static bool Allow(PlayerAvatar avatar, string entry)
        {
            // Only the host in a live, non-tutorial room judges revives; everywhere else, and for
            // a null avatar, the game runs unchanged.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || SemiFunc.RunIsTutorial() || avatar == null) return true;

            var head = Core.Reflect.Get<PlayerDeathHead>(DeathHead, avatar);
            // All three must hold: marked dead, a death head present, and that head triggered.
            // Anything short of that is refused.
            if (Core.Reflect.Get(DeadSet, avatar, false) && head != null && Core.Reflect.Get(HeadTriggered, head, false)) return true;

            // Stack traces are written at most once a second, so a burst of refused revives logs
            // every refusal but only the first trace.
            bool tellNow = Time.unscaledTime - _toldAt > 1f;
            Core.Log.Warn($"[Revive guard] Refused {entry} for {SemiFunc.PlayerGetName(avatar)}: "
                + (Core.Reflect.Get(DeadSet, avatar, false) ? "their death head hasn't dropped yet" : "they aren't dead")
                + "; it would have dropped them from the sky." + (tellNow ? "\n" + new System.Diagnostics.StackTrace(2, false) : ""));
            if (tellNow) _toldAt = Time.unscaledTime;
            return false;
        }
    }

    /// <summary>Anyone's calls to PlayerAvatar.Revive.</summary>
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.Revive), new[] { typeof(bool) })]
    static class ReviveSafetyCallPatch
    {
        // Runs ahead of other prefixes so a refused revive never reaches them.
        [HarmonyPriority(Priority.First)]
        static bool Prefix(PlayerAvatar __instance) => ReviveSafety.Allow(__instance, "a revive");
    }

    /// <summary>Revive RPCs being sent; the view they go through belongs to the avatar being revived.</summary>
    [HarmonyPatch(typeof(PhotonNetwork), "RPC",
        new[] { typeof(PhotonView), typeof(string), typeof(RpcTarget), typeof(Player), typeof(bool), typeof(object[]) })]
    static class ReviveSafetySendPatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(PhotonView view, string methodName)
            => methodName != "ReviveRPC" || view == null || ReviveSafety.Allow(view.GetComponent<PlayerAvatar>(), "a sent revive");
    }

    /// <summary>Revive RPCs received; those not sent by the host pass untouched.</summary>
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ReviveRPC), new[] { typeof(bool), typeof(PhotonMessageInfo) })]
    static class ReviveSafetyReceivePatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(PlayerAvatar __instance, PhotonMessageInfo _info)
            => _info.Sender != null && !_info.Sender.IsMasterClient || ReviveSafety.Allow(__instance, "a received revive");
    }
}
