/*
 * Harmony hooks that pass game and network events to the mod's join handling. PunGate.Mark runs
 * after NetworkManager.OnEnable. The room entry and exit hooks, the lobby lock and the local
 * avatar start act only while PunGate.Ready. Enemy components are prepared before they enable, and
 * players are registered with enemies again on each avatar Awake. As host, grab objects destroyed
 * by RPC are recorded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Client;
using LateJoinPlus.Core;
using LateJoinPlus.Join;
using LateJoinPlus.Lobby;
using LateJoinPlus.Moderation;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Patches
{
	// A new avatar: register every player with the enemies again.
	[HarmonyPatch(typeof(PlayerAvatar), "Awake")]
	internal static class PlayerAvatarAwakePatch
	{
		private static void Postfix(PlayerAvatar __instance)
		{
			try
			{
				// Errors are only logged, so the avatar's Awake still completes.
				if (ModConfig.On && __instance != null) EnemyAwareness.RegisterAllPlayers();
			}
			catch (Exception e) { Log.Debug("Enemy registration at Awake failed: " + e); }
		}
	}

	// On our own avatar as a client: hand over to the intro skip.
	[HarmonyPatch(typeof(PlayerAvatar), "Start")]
	internal static class PlayerAvatarStartPatch
	{
		private static void Postfix(PlayerAvatar __instance)
		{
			// Clients only, and only for their own avatar.
			if (PunGate.Ready && __instance != null && !PhotonNetwork.IsMasterClient &&
				__instance.photonView != null && __instance.photonView.IsMine)
				IntroSkip.OnLocalAvatarStart(__instance);
		}
	}

	// While late joining is allowed, the game's own lobby lock is refused; the mod's own locks go
	// through unchanged.
	[HarmonyPatch(typeof(SteamLobbyManager), "LockLobby")]
	internal static class SteamLobbyManagerLockLobbyPatch
	{
		/// <summary>
		/// Returning false skips the game's LockLobby. SelfLocking lets the mod's own lock calls
		/// through.
		/// </summary>
		private static bool Prefix()
		{
			if (PunGate.Ready && !LobbyGate.SelfLocking && LobbyGate.JoinAllowedNow())
			{
				Log.Debug("Kept the lobby unlocked because late joining is currently allowed.");
				LobbyGate.Apply("lock suppressed", true);
				return false;
			}
			return true;
		}
	}

	[HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnEnable))]
	internal static class NetworkManagerOnEnablePatch
	{
		private static void Postfix()
		{
			PunGate.Mark();
		}
	}

	[HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnPlayerEnteredRoom))]
	internal static class NetworkManagerPlayerEnteredPatch
	{
		private static void Postfix(Player newPlayer)
		{
			// Each event goes first to the bug report name list, then to the join queue, then to
			// the hub.
			if (PunGate.Ready)
			{
				BugReport.NoteName(newPlayer?.NickName);
				JoinQueue.OnPlayerEntered(newPlayer);
				Hub.OnPlayerEntered(newPlayer);
			}
		}
	}

	[HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnPlayerLeftRoom))]
	internal static class NetworkManagerPlayerLeftPatch
	{
		private static void Postfix(Player otherPlayer)
		{
			if (PunGate.Ready)
			{
				BugReport.NoteName(otherPlayer?.NickName);
				JoinQueue.OnPlayerLeft(otherPlayer);
				Hub.OnPlayerLeft(otherPlayer);
			}
		}
	}

	[HarmonyPatch(typeof(EnemyOnScreen), "OnEnable")]
	internal static class EnemyOnScreenEnablePatch
	{
		/// <summary>
		/// A prefix, so the enemy component is prepared before its own OnEnable runs.
		/// </summary>
		private static void Prefix(EnemyOnScreen __instance)
		{
			EnemyAwareness.EnsureFor(__instance);
		}
	}

	[HarmonyPatch(typeof(EnemyVision), "OnEnable")]
	internal static class EnemyVisionEnablePatch
	{
		private static void Prefix(EnemyVision __instance)
		{
			EnemyAwareness.EnsureFor(__instance);
		}
	}

	// As the host, remembers every grab object destroyed, so later calls on it can be recognised.
	[HarmonyPatch]
	internal static class GrabObjectDestroyPatch
	{
		/// <summary>
		/// The RPC is patched on both types; a type or method that isn't found is skipped.
		/// </summary>
		private static IEnumerable<MethodBase> TargetMethods()
		{
			foreach (string typeName in new[] { "PhysGrabObject", "StaticGrabObject" })
			{
				var rpc = Reflect.Method(Reflect.TypeByName(typeName), "DestroyPhysGrabObjectRPC");
				if (rpc != null) yield return rpc;
			}
		}

		/// <summary>
		/// The instance is typed as object because it serves two types. The component == null check
		/// also catches a destroyed Unity object. Running as a prefix means the PhotonView can
		/// still be read.
		/// </summary>
		private static void Prefix(object __instance)
		{
			if (!PunGate.Ready || !PhotonNetwork.IsMasterClient) return;
			if (!(__instance is Component component) || component == null) return;
			LevelStateSync.RememberDestroyed(component.GetComponent<PhotonView>());
		}
	}
}
