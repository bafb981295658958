/*
 * Harmony patches that keep gameplay objects consistent for a player who joins mid-level. The
 * gumball prefix pads per-player lists to the current player count before the game's update runs.
 * The Birthday Boy patches skip pops of balloons this game never had, and clear a held balloon
 * before the host respawns one at the same key. Finalizers swallow truck screen range errors and
 * light activation failures. After each level change, a coroutine on the join queue's runner waits
 * for generation, then registers missing inventory spots; connection points that start after
 * generation link themselves to nearby facing points.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Join;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Patches
{
	// A gumball's hypnosis lists are sized for the players present when it appeared; grow them when
	// somebody joins later, so indexing the new player doesn't throw.
	[HarmonyPatch(typeof(GumballValuable), "UpdateHypnosisLinesList")]
	internal static class GumballValuableHypnosisPatch
	{
		/// <summary>
		/// Private fields reached by reflection. The helpers below leave a list alone when its
		/// field is null or holds an unexpected type.
		/// </summary>
		private static readonly FieldInfo LinesField =
			Reflect.Field(typeof(GumballValuable), "hypnosisLines");
		private static readonly FieldInfo InSightField =
			Reflect.Field(typeof(GumballValuable), "playerInSight");
		private static readonly FieldInfo SeenField =
			Reflect.Field(typeof(GumballValuable), "previouslySeenList");

		/// <summary>
		/// Runs before the game's method, so the lists are already long enough when it indexes
		/// them. With 3 entries and 4 players, each flag list gets one false appended and one line
		/// is built for players[3].
		/// </summary>
		private static void Prefix(GumballValuable __instance)
		{
			if (!ModConfig.On || __instance == null) return;
			// Any failure is only logged, and the original method still runs.
			try
			{
				var players = SemiFunc.PlayerGetList();
				if (players == null) return;
				int target = players.Count;
				GrowFlags(InSightField, __instance, target);
				GrowFlags(SeenField, __instance, target);
				GrowLines(__instance, players);
			}
			catch (Exception e)
			{
				Log.Debug("Could not grow the gumball hypnosis lists: " + e);
			}
		}

		/// <summary>
		/// Pads with false up to target and never shrinks the list.
		/// </summary>
		private static void GrowFlags(FieldInfo field, GumballValuable instance, int target)
		{
			if (field == null || !(field.GetValue(instance) is List<bool> flags)) return;
			while (flags.Count < target) flags.Add(false);
		}

		/// <summary>
		/// New entries are appended from the current count, so the line at index i is built for
		/// players[i]. The prefab is required; the parent may be null.
		/// </summary>
		private static void GrowLines(GumballValuable instance, List<PlayerAvatar> players)
		{
			var lines = LinesField?.GetValue(instance) as List<GameObject>;
			if (lines == null || lines.Count >= players.Count) return;
			var prefab = instance.hypnosisLine;
			var parent = instance.HypnosisLinesParenTransform;
			if (prefab == null) return;
			int grown = 0;
			for (int index = lines.Count; index < players.Count; index++)
			{
				var player = players[index];
				// A null player gets a null placeholder, so later indexes still match the player
				// list.
				if (player == null) { lines.Add(null); continue; }
				// Instantiate first, attach to the player's eye, then move under the lines parent.
				var line = UnityEngine.Object.Instantiate(prefab, instance.transform.position, Quaternion.identity);
				// If the camera or its override transform can't be read, eye stays null and the
				// line keeps its spawn position at the gumball.
				Transform eye = null;
				try
				{
					var camera = player.localCamera;
					eye = camera != null ? camera.GetOverrideTransform() : null;
				}
				catch { }
				if (eye != null)
				{
					// Parenting to the eye and zeroing the local pose puts the line exactly at the
					// eye.
					line.transform.SetParent(eye, true);
					line.transform.localPosition = Vector3.zero;
					line.transform.localRotation = Quaternion.identity;
				}
				var eyeLines = line.GetComponent<EyeLines>();
				if (eyeLines != null) eyeLines.InitializeLine(player);
				// SetParent without the flag keeps the world position, so the line stays at the
				// eye while moving under the lines parent.
				if (parent != null) line.transform.SetParent(parent);
				line.SetActive(false);
				lines.Add(line);
				grown++;
			}
			if (grown > 0)
				Log.Debug("Grew a gumball valuable's hypnosis line list by " + grown +
					" so it stops throwing once somebody joins mid-level.");
		}
	}

	// A pop for a balloon placed before we joined: we never had it.
	[HarmonyPatch(typeof(EnemyBirthdayBoy), "RemoveBalloonRPC")]
	internal static class BirthdayBalloonRemovePatch
	{
		/// <summary>
		/// Returning true runs the original pop; false skips it. A null balloon dictionary, or a
		/// key it already holds, lets the original run.
		/// </summary>
		private static bool Prefix(EnemyBirthdayBoy __instance, Vector3 _position)
		{
			if (!ModConfig.On || __instance == null || __instance.balloons == null ||
				__instance.balloons.ContainsKey(_position)) return true;
			Log.Debug("Skipped popping a Birthday Boy balloon that was placed before we joined (we never had it).");
			return false;
		}
	}

	[HarmonyPatch(typeof(EnemyBirthdayBoy), "SpawnBalloonRPC")]
	internal static class BirthdayBalloonSpawnPatch
	{
		/// <summary>
		/// Acts only on the host's spawn. An object already stored under the key is destroyed; the
		/// dictionary entry itself is left for the original method.
		/// </summary>
		private static void Prefix(EnemyBirthdayBoy __instance, Vector3 _keyPos, PhotonMessageInfo _info)
		{
			try
			{
				if (!ModConfig.On || __instance == null || __instance.balloons == null) return;
				if (_info.Sender == null || !_info.Sender.IsMasterClient) return; // only the host's word
				if (__instance.balloons.TryGetValue(_keyPos, out var existing) && existing != null)
					UnityEngine.Object.Destroy(existing);
			}
			catch (Exception e) { Log.Debug("Birthday balloon check failed: " + e.Message); }
		}
	}

	// A truck screen line for a page we never saw (joined mid-conversation) is out of range here.
	[HarmonyPatch(typeof(TruckScreenText), "NextLineRPC")]
	internal static class TruckScreenLinePatch
	{
		/// <summary>
		/// Only an ArgumentOutOfRangeException is swallowed, and only while the mod is on. Any
		/// other exception, or null, is returned unchanged.
		/// </summary>
		private static Exception Finalizer(Exception __exception)
		{
			if (__exception is ArgumentOutOfRangeException && ModConfig.On)
			{
				Log.Debug("Skipped a truck screen line the host sent for a page we weren't on (joined mid-conversation).");
				return null;
			}
			return __exception;
		}
	}

	// A late joiner can miss some of the inventory slots; register the ones the join skipped once
	// the level has been generated.
	[HarmonyPatch(typeof(RunManager), nameof(RunManager.UpdateLevel))]
	internal static class InventorySlotPatch
	{
		private const int InventorySlots = 3;

		/// <summary>
		/// Incremented on each level change. A waiting coroutine registers only if its id is still
		/// the latest.
		/// </summary>
		private static int _pending;

		// Only the latest level change registers; the 60 s timeout covers a level that never generates.
		private static void Postfix()
		{
			// Without a runner nothing is scheduled, and the counter stays unchanged.
			var runner = JoinQueue.Runner;
			if (runner == null) return;
			runner.StartCoroutine(RegisterLater(++_pending));
		}

		private static IEnumerator RegisterLater(int id)
		{
			// Waits up to 60 s of real time for generation, then 2 s more, and registers even
			// after a timeout. If two level changes get ids 1 and 2, coroutine 1 finds _pending ==
			// 2 and does nothing.
			float giveUp = Time.realtimeSinceStartup + 60f;
			while ((LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) &&
				Time.realtimeSinceStartup < giveUp) yield return null;
			yield return new WaitForSecondsRealtime(2f);
			if (id == _pending) Register();
		}

		internal static void Register()
		{
			if (!ModConfig.On) return;
			try
			{
				var inventory = Inventory.instance;
				if (inventory == null || SemiFunc.MenuLevel() || SemiFunc.RunIsArena()) return;
				var spots = inventory.GetAllSpots();
				// Only the first slots are considered; with 2 spots, only indexes 0 and 1.
				int slots = Math.Min(InventorySlots, spots.Count);

				// Nothing to do when none of those slots is empty.
				if (!spots.Take(slots).Any(s => s == null)) return;

				int added = 0;

				// Scans every loaded InventorySpot. Spots that are out of range or inactive are
				// skipped, and an index that is already filled is kept.
				foreach (var spot in UnityEngine.Object.FindObjectsOfType<InventorySpot>())
				{
					int index = spot.inventorySpotIndex;
					if (index < 0 || index >= slots) continue;
					if (!spot.gameObject.activeInHierarchy) continue;
					if (inventory.GetSpotByIndex(index) == null)
					{
						inventory.InventorySpotAddAtIndex(spot, index);
						added++;
					}
				}
				if (added > 0) Log.Debug("Registered " + added + " inventory slot(s) the join skipped.");
			}
			catch (Exception e) { Log.Debug("Could not register inventory slots: " + e); }
		}
	}

	// A module connection point that starts after the level was generated links itself to the facing
	// connection points near it, a frame later.
	[HarmonyPatch(typeof(LevelPoint), "Start")]
	internal static class LevelPointLinkPatch
	{
		/// <summary>
		/// Only module connection points qualify, and only once the level is generated. The
		/// coroutine runs on the point itself.
		/// </summary>
		private static void Postfix(LevelPoint __instance)
		{
			if (!ModConfig.On || !__instance.ModuleConnect) return;
			if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;
			__instance.StartCoroutine(Relink(__instance));
		}

		private static IEnumerator Relink(LevelPoint point)
		{
			// Waits one frame before linking.
			yield return null;
			if (point == null || LevelGenerator.Instance == null) yield break;
			var source = point.transform;
			foreach (var other in LevelGenerator.Instance.LevelPathPoints)
			{
				if (other == null || other == point || !other.ModuleConnect) continue;
				if (point.ConnectedPoints.Contains(other)) continue;
				var target = other.transform;
				// A candidate must be closer than 15 units, face within about 37° of opposite, and
				// have the source in front of it. Two points 10 units apart facing each other give
				// dot products of -1 and 1, so they link. Only this point's list gains the link.
				if (Vector3.Distance(source.position, target.position) >= 15f) continue;
				if (Vector3.Dot(target.forward, source.forward) > -0.8f) continue; // opposing faces only
				if (Vector3.Dot(target.forward, (source.position - target.position).normalized) <= 0.8f) continue;
				point.ConnectedPoints.Add(other);
			}
		}
	}

	// One light that fails to turn on must not stop the rest of the level's lights.
	[HarmonyPatch]
	internal static class LightManagerActivationPatch
	{
		/// <summary>
		/// Only the methods that are found get patched.
		/// </summary>
		private static IEnumerable<MethodBase> TargetMethods()
		{
			var type = Reflect.TypeByName("LightManager");
			foreach (string methodName in new[] { "HandleLightActivation", "HandleEmissionActivation" })
			{
				var method = Reflect.Method(type, methodName);
				if (method != null) yield return method;
			}
		}

		/// <summary>
		/// While the mod is on, any exception from either method is logged and swallowed.
		/// </summary>
		private static Exception Finalizer(Exception __exception, MethodBase __originalMethod)
		{
			if (__exception == null) return null;
			if (!ModConfig.On) return __exception;
			Log.Debug("Suppressed a " + __exception.GetType().Name + " in LightManager." +
				(__originalMethod?.Name ?? "?") + " so the rest of the level's lights still turn on.");
			return null;
		}
	}
}
