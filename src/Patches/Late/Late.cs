using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Lobby;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Patches.Late
{
	// Refuses to start an extraction point that isn't ready: starting it anyway locks every other
	// extraction point for the rest of the level.
	[HarmonyPatch(typeof(RoundDirector), "RequestExtractionPointActivationRPC")]
	internal static class RequestExtractionActivationPatch
	{
		private static bool Prefix(int photonViewID)
		{
			return ExtractionGuard.Allowed(photonViewID, "requested by a player");
		}
	}

	// Every path that starts an extraction as the host ends up here too.
	[HarmonyPatch(typeof(RoundDirector), "ExtractionPointActivate")]
	internal static class HostExtractionActivationPatch
	{
		private static bool Prefix(int photonViewID)
		{
			return ExtractionGuard.Allowed(photonViewID, "host");
		}
	}

	internal static class ExtractionGuard
	{
		private static readonly FieldInfo StateField =
			Reflect.Field(typeof(ExtractionPoint), "currentState");

		private static readonly FieldInfo RunningField =
			Reflect.Field(typeof(RoundDirector), "extractionPointActive");

		/// <summary>
		/// Decides on the host only; clients, a missing state field, an unknown view or a failed
		/// check all return true, so the guard can only ever withhold a start, never force one.
		/// </summary>
		internal static bool Allowed(int photonViewID, string via)
		{
			try
			{
				if (!PhotonNetwork.IsMasterClient || StateField == null) return true;
				var view = PhotonView.Find(photonViewID);
				var point = view != null ? view.GetComponent<ExtractionPoint>() : null;
				if (point == null) return true; // unknown point: let the original decide
				object raw = StateField.GetValue(point);
				// Only an idle, unlocked point may start; a state that isn't the enum (raw null)
				// counts as not ready.
				if (raw is ExtractionPoint.State state && state == ExtractionPoint.State.Idle && !point.isLocked)
					return true;

				string message = "Ignored a request to start extraction point " + photonViewID +
					" (" + via + "): it is " +
					(point.isLocked ? "locked" : raw != null ? raw.ToString() : null) +
					", not ready.";

				// Starting one while another is running is the game's rule (a new point would override the
				// one running), so refusing that one is not a repair.
				if (RoundDirector.instance != null && Reflect.Get<bool>(RunningField, RoundDirector.instance))
				{
					Log.Debug(message + " An extraction is running, so the game would refuse it too.");
					Report.AutoPressIgnored();
				}
				else
				{
					Log.Info(message + " Starting it would have locked every other extraction point for the rest of the level (prevented).");
					Report.SoftlockPrevented();
				}
				return false;
			}
			catch (Exception e)
			{
				Log.Debug("Extraction guard check failed: " + e.Message);
				return true;
			}
		}
	}

	internal static class GhostRepair
	{
		/// <summary>
		/// View ID to (object name without "(Clone)", unscaled time of removal); later removals of
		/// the same ID overwrite the entry.
		/// </summary>
		private static readonly Dictionary<int, KeyValuePair<string, float>> Destroyed =
			new Dictionary<int, KeyValuePair<string, float>>();

		// peer << 32 | view: each (peer, view) pair already got the corrective event once.
		private static readonly HashSet<long> Told = new HashSet<long>();

		// Calls sent before the removal could have reached that player are expected; give them this long.
		private const float InFlightSeconds = 3f;

		internal static void NoteDestroyed(PhotonView view)
		{
			// Capped at 5000 entries so a long level can't grow it without bound; view IDs of 0 or
			// below are ignored.
			if (Destroyed.Count < 5000 && view.ViewID > 0)
				Destroyed[view.ViewID] = new KeyValuePair<string, float>(
					view.gameObject.name.Replace("(Clone)", "").Trim(), Time.unscaledTime);
		}

		/// <summary>
		/// Both sets hold view IDs, which are reused across levels, so they must be cleared
		/// together.
		/// </summary>
		internal static void Reset()
		{
			Destroyed.Clear();
			Told.Clear();
		}

		// A player calling an RPC on an object that is already gone here still has that object:
		// tell only that player's game to remove it.
		[HarmonyPatch(typeof(PhotonNetwork), "ExecuteRpc")]
		internal static class RpcPatch
		{
			private static void Prefix(Hashtable rpcData, Player sender)
			{
				try
				{
					// Only the host answers, and never its own calls.
					if (Destroyed.Count == 0 || rpcData == null || sender == null || sender.IsLocal ||
						!PhotonNetwork.IsMasterClient) return;
					// Key 0 of PUN's RPC data holds the target view ID.
					object idObj = rpcData[(byte)0];
					if (!(idObj is int viewID)) return;
					if (!Destroyed.TryGetValue(viewID, out var record)) return;
					// A call within 3 s of the removal may simply have crossed the removal on the
					// wire, so it is not treated as a stale object.
					if (Time.unscaledTime - record.Value < InFlightSeconds) return;
					// A view with that ID exists again here, so the ID was reused and the call is
					// not stale.
					if (PhotonView.Find(viewID) != null) return;

					string what = record.Key;
					// The view ID is cast to uint so a negative ID can't sign-extend over the
					// actor number in the upper 32 bits; Add returns false for a pair already
					// told, so each player gets the event at most once per object.
					if (!Told.Add(((long)sender.ActorNumber << 32) | (uint)viewID)) return;
					var fix = new Hashtable { [(byte)0] = viewID };
					// Sent only to the caller; others already removed the object.
					var only = new RaiseEventOptions { TargetActors = new[] { sender.ActorNumber } };
					// 204: PUN's destroy event.
					if (PhotonCacheCleaner.RaiseInternal(204, fix, only))
						Log.Info("'" + Guard.Guard.Trim(sender.NickName) + "' still had " + what + " (view " + viewID +
							"), which is gone here; told their game to remove it.");
				}
				catch (Exception e) { Log.Debug("Ghost repair failed: " + e.Message); }
			}
		}
	}
}
