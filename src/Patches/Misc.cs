using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Patches
{
	// The results screen of a late joiner may have decided this run was no level before the level
	// arrived, so it would skip the cosmetic box tokens. When the level arrives before the end of the
	// round, let it check again so the tokens are given at the end.
	[HarmonyPatch(typeof(RunManager), nameof(RunManager.UpdateLevel))]
	internal static class ResultScreenLevelPatch
	{
		internal static readonly AccessTools.FieldRef<ResultScreenUI, bool> Fetched =
			AccessTools.FieldRefAccess<ResultScreenUI, bool>("fetched");
		internal static readonly AccessTools.FieldRef<ResultScreenUI, bool> Skip =
			AccessTools.FieldRefAccess<ResultScreenUI, bool>("skip");

		internal static ResultScreenUI Reopened;

		private static void Postfix()
		{
			try
			{
				var ui = ResultScreenUI.instance;
				// Acts only when the screen already fetched and chose to skip.
				if (ui == null || !Fetched(ui) || !Skip(ui)) return;
				if (!SemiFunc.RunIsLevel()) return;
				// Too late once the outro has begun; the screen has made its final decision.
				if (GameDirector.instance == null || GameDirector.instance.currentState >= GameDirector.gameState.Outro) return;
				Skip(ui) = false;
				Reopened = ui;
				Log.Debug("Results screen: it had decided this wasn't a level before the level arrived; checked again, so cosmetic box tokens are given at the end.");
			}
			catch (Exception e) { Log.Debug("Results screen check: " + e.Message); }
		}
	}

	// At the end of that level: a client who joined inside the game's cosmetic cooldown gets no tokens,
	// as the game rules; otherwise the tokens for this level are reported.
	[HarmonyPatch(typeof(ResultScreenUI), "Update")]
	internal static class ResultScreenCooldownPatch
	{
		private static readonly AccessTools.FieldRef<RunManager, float> Cooldown =
			AccessTools.FieldRefAccess<RunManager, float>("cosmeticWorldObjectCooldown");
		private static readonly AccessTools.FieldRef<RoundDirector, List<SemiFunc.Rarity>> Extracted =
			AccessTools.FieldRefAccess<RoundDirector, List<SemiFunc.Rarity>>("cosmeticWorldObjectsExtracted");

		private static void Prefix(ResultScreenUI __instance)
		{
			// One check per reopened screen.
			if (ResultScreenLevelPatch.Reopened == null || GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.EndWait) return;
			// Reopened is cleared on the first EndWait frame whether or not this is the same
			// screen, so the check runs at most once.
			bool sameScreen = ResultScreenLevelPatch.Reopened == __instance;
			ResultScreenLevelPatch.Reopened = null;
			if (!sameScreen) return;
			try
			{
				int count = RoundDirector.instance == null ? 0 : Extracted(RoundDirector.instance)?.Count ?? 0;
				if (count == 0) return;
				float left = RunManager.instance != null ? Cooldown(RunManager.instance) : 0f;
				// The host is never held to the cooldown; a client with cooldown left has skip set
				// back on.
				if (SemiFunc.IsMultiplayer() && !SemiFunc.IsMasterClient() && left > 0f)
				{
					ResultScreenLevelPatch.Skip(__instance) = true;
					Log.Info("Cosmetic boxes: you joined too close to the end of this level (" + Math.Ceiling(left) + " s short), so by the game's rule you get no tokens for it. Without this the game would have thrown you out of the lobby.");
					return;
				}
				Log.Info("Cosmetic boxes: " + count + " token(s) for this level, which you joined mid-level.");
			}
			catch (Exception e) { Log.Debug("Results screen tokens: " + e.Message); }
		}
	}

	// Once a live avatar's voice chat has started outside the menu, switch its mixer off again.
	[HarmonyPatch(typeof(PlayerVoiceChat), "Start")]
	internal static class VoiceMixerAfterStartPatch
	{
		private static readonly AccessTools.FieldRef<PlayerVoiceChat, PlayerAvatar> Avatar =
			AccessTools.FieldRefAccess<PlayerVoiceChat, PlayerAvatar>("playerAvatar");
		private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Dead =
			AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
		private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Disabled =
			AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");

		private static void Postfix(PlayerVoiceChat __instance)
		{
			var playerAvatar = Avatar(__instance);
			// Dead, disabled or menu avatars keep the mixer the game set.
			if (playerAvatar != null && playerAvatar.isActiveAndEnabled && !Dead(playerAvatar) &&
				!Disabled(playerAvatar) && !SemiFunc.MenuLevel())
				__instance.ToggleMixer(false, false);
		}
	}

	// When fetching the voice chat throws while the avatar already holds one, retry the voice setup a
	// little later instead.
	[HarmonyPatch(typeof(PlayerAvatar), "VoiceChatFetch")]
	internal static class VoiceMixerRetryPatch
	{
		private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerVoiceChat> VoiceChat =
			AccessTools.FieldRefAccess<PlayerAvatar, PlayerVoiceChat>("voiceChat");
		private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Fetched =
			AccessTools.FieldRefAccess<PlayerAvatar, bool>("voiceChatFetched");

		private static Exception Finalizer(PlayerAvatar __instance, Exception __exception)
		{
			if (__exception == null || __instance == null) return __exception;
			try
			{
				var voice = VoiceChat(__instance);
				if (voice == null) return __exception;
				// Marked fetched so the game doesn't fetch again while the retry runs.
				Fetched(__instance) = true;
				__instance.StartCoroutine(Retry(__instance, voice));
				Log.Debug("A player's voice wasn't ready when its link arrived; retrying the voice setup.");
				return null;
			}
			catch { return __exception; }
		}

		private static System.Collections.IEnumerator Retry(PlayerAvatar avatar, PlayerVoiceChat voice)
		{
			// About 20 s of tries; then quit quietly.
			for (int tries = 0; tries < 40; tries++)
			{
				// 40 tries at 0.5 s gives the 20 s; scaled time, so a paused game stretches it.
				yield return new WaitForSeconds(0.5f);
				if (avatar == null || voice == null) yield break;
				if (SemiFunc.MenuLevel()) yield break; // never on the menu scene
				bool ok = false;
				// Any exception means the voice isn't ready yet; try again next round.
				try { voice.ToggleMixer(false, false); ok = true; } catch { }
				if (ok)
				{
					Log.Debug("Voice setup for " + SemiFunc.PlayerGetName(avatar) + " finished after " + ((tries + 1) * 0.5f).ToString("0.0") + " s.");
					yield break;
				}
			}
		}
	}
}
