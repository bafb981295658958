/*
 * Delays two pieces of a joining player's setup until that avatar's private steamID field is
 * filled in. Harmony postfixes replace the IEnumerator returned by PlayerTumble.Setup and
 * PlayerAvatar.LateStart with a wrapper. The wrapper polls every 0.1 s until the ID is present or
 * about 20 s have passed, logs the outcome if it had to wait, then steps through the original
 * enumerator. The tumble check applies only to the host, or singleplayer, in a multiplayer game.
 * The avatar check applies in any multiplayer game.
 */
using System;
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;
using Photon.Realtime;

namespace LateJoinPlus.Patches.Late
{
    /// <summary>Holds a just-joined player's tumbling setup until their Steam ID is filled in, for at most
    /// <see cref="MaxWait"/> seconds.</summary>
    [HarmonyPatch(typeof(PlayerTumble), "Setup")]
    static class TumbleSetupPatch
    {
        private const float MaxWait = 20f;
        private static readonly AccessTools.FieldRef<PlayerAvatar, string> SteamID =
            AccessTools.FieldRefAccess<PlayerAvatar, string>("steamID");

        /// <summary>
        /// Reassigning __result hands the caller the wrapper instead of the original. If Setup is
        /// an iterator, none of its body runs until the final loop steps it.
        /// </summary>
        static void Postfix(PlayerTumble __instance, ref IEnumerator __result) => __result = WaitForSteamId(__instance, __result);

        private static IEnumerator WaitForSteamId(PlayerTumble tumble, IEnumerator original)
        {
            float waited = 0f;
            // waited counts 0.1 per poll rather than measuring real time. The 20 s cap is
            // therefore about 200 polls of scaled game time, since WaitForSeconds follows
            // Time.timeScale.
            while (waited < MaxWait && Missing(tumble))
            {
                yield return new WaitForSeconds(0.1f);
                waited += 0.1f;
            }

            // waited stays 0 when the ID was already present on the first check, so nothing is
            // logged. The Unity bool test skips logging if the tumble was destroyed during the
            // wait.
            if (waited > 0f && tumble)
            {
                PlayerAvatar avatar = tumble.playerAvatar;
                string name = avatar ? SemiFunc.PlayerGetName(avatar) : "a player";
                // Rechecking tells a timeout apart from an ID that arrived; in both cases the
                // original setup still runs.
                if (Missing(tumble))
                    Core.Log.Warn($"{name}'s Steam ID still hadn't arrived after {MaxWait:0} s; set up their tumble anyway.");
                else
                    Core.Log.Info($"Waited {waited:0.0} s for {name}'s Steam ID before setting up their tumble " +
                                  "(without it, their tumble breaks for everyone until the next level).");
            }

            while (original.MoveNext()) yield return original.Current;
        }

        private static bool Missing(PlayerTumble tumble)
        {
            try
            {
                // Any null or destroyed object makes this false, and so does an exception. A
                // failing check therefore never holds setup back.
                return tumble && tumble.playerAvatar
                    && SemiFunc.IsMasterClientOrSingleplayer()
                    && GameManager.Multiplayer()
                    && string.IsNullOrEmpty(SteamID(tumble.playerAvatar));
            }
            catch (Exception e) { Core.Log.Debug("Tumble setup wait: " + e.Message); return false; }
        }
    }

    /// <summary>Holds a just-joined player's late setup until their Steam ID is filled in, for at most
    /// <see cref="MaxWait"/> seconds.</summary>
    [HarmonyPatch(typeof(PlayerAvatar), "LateStart")]
    static class AvatarLateStartPatch
    {
        private const float MaxWait = 20f;
        private static readonly AccessTools.FieldRef<PlayerAvatar, string> SteamID =
            AccessTools.FieldRefAccess<PlayerAvatar, string>("steamID");

        /// <summary>
        /// This uses the same wrapper as the tumble patch. Unlike the tumble check, this one waits
        /// on any client in a multiplayer game, not only the host.
        /// </summary>
        static void Postfix(PlayerAvatar __instance, ref IEnumerator __result) => __result = WaitForSteamId(__instance, __result);

        private static IEnumerator WaitForSteamId(PlayerAvatar avatar, IEnumerator original)
        {
            float waited = 0f;
            while (waited < MaxWait && Missing(avatar))
            {
                yield return new WaitForSeconds(0.1f);
                waited += 0.1f;
            }

            if (waited > 0f && avatar)
            {
                string name = SemiFunc.PlayerGetName(avatar);
                if (Missing(avatar))
                    Core.Log.Warn($"{name}'s Steam ID still hadn't arrived after {MaxWait:0} s; set up their name tag and upgrades anyway.");
                else
                    Core.Log.Info($"Waited {waited:0.0} s for {name}'s Steam ID before loading their upgrades and name tag.");
            }

            while (original.MoveNext()) yield return original.Current;
        }

        private static bool Missing(PlayerAvatar avatar)
        {
            // An exception counts as not missing, which lets LateStart proceed at once.
            try { return avatar && GameManager.Multiplayer() && string.IsNullOrEmpty(SteamID(avatar)); }
            catch (Exception e) { Core.Log.Debug("Avatar setup wait: " + e.Message); return false; }
        }
    }
}
