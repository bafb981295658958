/*
 * Shows the player list's kick button to a moderator after the game's own kick-button Setup has
 * run. It only acts on a client that is not the host, is in moderator view, and holds the kick,
 * ban or block-list capability. It also skips the local player and anyone Hub.CanTarget refuses.
 * To show the button, it activates the object, sets its canvas group's alpha to 1 through
 * reflection, and stores true in the private setup field. Any exception is logged at debug level
 * and the button is left as the game set it.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Audio;
using System.Diagnostics.CodeAnalysis;
using Application = UnityEngine.Application;
using BepInEx.Configuration;
using HarmonyLib.Tools;
using Photon.Voice.Unity;
using Debug = UnityEngine.Debug;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

namespace LateJoinPlus.Patches.Late;

/// <summary>
/// Shows the player list's kick button to a moderator who may kick, ban or block, for every player they are allowed to target.
/// </summary>
[HarmonyPatch(typeof(MenuButtonKick), "Setup")]
static class ModeratorKickButtonPatch
{
    /// <summary>
    /// Both fields are looked up once, when the class is first used. The null-conditional reads
    /// below let a missing canvas field skip the alpha step instead of throwing.
    /// </summary>
    private static readonly FieldInfo SetupField  = Core.Reflect.Field(typeof(MenuButtonKick), "setup");
    private static readonly FieldInfo CanvasField = Core.Reflect.Field(typeof(MenuButtonKick), "canvasGroup");

    static void Postfix(MenuButtonKick __instance)
    {
        try
        {
            // The host, and clients not in moderator view, keep the button exactly as the game's
            // own Setup left it.
            if (Photon.Pun.PhotonNetwork.IsMasterClient || !Moderation.Hub.ModeratorView) return;
            if (!Moderation.Hub.May(Moderation.Caps.Kick) && !Moderation.Hub.May(Moderation.Caps.Ban)
                && !Moderation.Hub.May(Moderation.Caps.BlockList)) return;

            // Never ourselves, nor anyone we may not target.
            int actor = PausePlayers.ActorOf(__instance);
            // A non-positive actor number counts as no player. The refusal reason from CanTarget
            // is discarded.
            if (actor <= 0 || actor == Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber
                || !Moderation.Hub.CanTarget(actor, out _)) return;

            __instance.gameObject.SetActive(true);
            var canvas = CanvasField?.GetValue(__instance);
            // The canvas group is reached as a plain object, so alpha is set through its property
            // by reflection rather than a typed call.
            canvas?.GetType().GetProperty("alpha")?.SetValue(canvas, 1f, null);
            Core.Reflect.Set(SetupField, __instance, true);
        }
        catch (Exception e) { Core.Log.Debug("Moderator kick button failed: " + e.Message); }
    }
}
