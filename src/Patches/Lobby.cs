/*
 * Applies the player limit once GameManager.Awake finishes, and hands each starting escape menu
 * page to InviteButton.TryAdd.
 */
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Join;
using LateJoinPlus.Lobby;
using LateJoinPlus.Menu;
using LateJoinPlus.Moderation;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Patches
{
	// Once the game manager is up, apply the player limit.
	[HarmonyPatch(typeof(GameManager), "Awake")]
	internal static class GameManagerAwakePatch
	{
		private static void Postfix()
		{
			PlayerLimit.Apply();
		}
	}

	[HarmonyPatch(typeof(MenuPageEsc), "Start")]
	internal static class MenuPageEscStartPatch
	{
		private static void Postfix(MenuPageEsc __instance)
		{
			InviteButton.TryAdd(__instance);
		}
	}
}
