using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using LateJoinPlus.Core;

namespace LateJoinPlus.Lobby
{
    /// <summary>
    /// Keeps one level's leftovers from being handed to a late joiner.
    ///
    /// Objects spawned with PhotonNetwork.Instantiate stay buffered at the Photon
    /// server, so a player who joins later gets them all. When a level ends, its
    /// cached spawns and buffered RPCs are dropped; objects that persist across
    /// levels (DontDestroyOnLoad) are left alone.
    /// </summary>
    internal static class PhotonCacheCleaner
    {
        /// <summary>
        /// These PhotonNetwork members are looked up by name. If any of the four is not found,
        /// Available is false and every clear is skipped instead of failing mid-way.
        /// </summary>
        private static readonly FieldInfo RemoveFilterField = Reflect.Field(typeof(PhotonNetwork), "removeFilter");
        private static readonly FieldInfo KeyByteSevenField = Reflect.Field(typeof(PhotonNetwork), "keyByteSeven");
        private static readonly FieldInfo ServerCleanOptionsField = Reflect.Field(typeof(PhotonNetwork), "ServerCleanOptions");
        private static readonly MethodInfo RaiseEventInternalMethod = Reflect.Method(typeof(PhotonNetwork), "RaiseEventInternal");

        // Instantiation ids of objects destroyed during the current level.
        private static readonly HashSet<int> DestroyedThisLevel = new HashSet<int>();

        // Instantiation ids of objects destroyed while a level was loading. They get
        // dropped once that level has settled (Tick), provided nothing still has them alive.
        private static readonly HashSet<int> DestroyedWhileLoading = new HashSet<int>();

        // Instantiation ids the previous level's clear already dropped. The deferred
        // pass skips them.
        private static HashSet<int> ClearedLastTime = new HashSet<int>();
        /// <summary>
        /// -1 means the message queue is not running, so the 2 s settle count in Tick has not
        /// started.
        /// </summary>
        private static float _queueRunningSince = -1f;

        /// <summary>Whether the Photon internals needed to clear the cache were found.</summary>
        internal static bool Available =>
            RemoveFilterField != null && KeyByteSevenField != null &&
            ServerCleanOptionsField != null && RaiseEventInternalMethod != null;

        /// <summary>
        /// Drops the cached spawns and buffered RPCs of the level that just ended.
        /// </summary>
        internal static void ClearSceneCache()
        {
            // Only the master client clears the room cache. On other clients this returns without
            // touching anything.
            if (!PunGate.Ready || !PhotonNetwork.IsMasterClient) return;
            if (!Available)
            {
                Log.Debug("Photon cache clearing is unavailable on this Photon build; skipping.");
                return;
            }

            PhotonView[] views;
            // Passing true includes inactive objects, so disabled level objects are cleared as
            // well.
            try { views = UnityEngine.Object.FindObjectsOfType<PhotonView>(true); }
            catch (Exception e) { Log.Debug("Could not enumerate PhotonViews: " + e); return; }

            int cleared = 0;
            int survived = 0;
            var levelObjects = new HashSet<int>();
            // The RunManager's view is looked up once. Its buffered RPCs are kept here;
            // ClearStaleLevelUpdateRpc removes only two of them.
            PhotonView runManagerView = RunManagerView();
            foreach (PhotonView v in views)
            {
                if (v == null) continue;
                if (v.gameObject.scene.buildIndex == -1) { survived++; continue; } // DontDestroyOnLoad: persists across levels
                // An id is recorded only when the removal was raised. levelObjects becomes
                // ClearedLastTime below.
                if (ClearOne(v)) { cleared++; levelObjects.Add(v.InstantiationId); }
                // Buffered RPCs are dropped for every level view, including scene views whose
                // spawn ClearOne refused.
                if (v != runManagerView) ClearBufferedRpcs(v);
            }

            // Objects destroyed during the level are gone from the scene, but their
            // spawn can stay cached and would reach the next joiner as a ghost.
            int nested = 0;
            foreach (int id in DestroyedThisLevel)
            {
                // An id that still resolves to a live view is skipped, so a spawn that still
                // exists stays cached.
                if (PhotonView.Find(id) != null) continue;
                if (ClearById(id, id)) nested++;
            }
            DestroyedThisLevel.Clear();
            if (nested > 0)
                Log.Debug("Also cleared " + nested + " cached spawn(s) of objects destroyed during the level "
                    + "(so late joiners don't get them as ghosts).");

            // Objects destroyed while the last level was loading.
            int late = 0;
            foreach (int id in DestroyedWhileLoading)
            {
                // Ids the previous clear already dropped are skipped, so the same removal is not
                // raised twice.
                if (ClearedLastTime.Contains(id)) continue;
                if (PhotonView.Find(id) != null) continue;
                if (ClearById(id, id)) late++;
            }
            DestroyedWhileLoading.Clear();
            // This must come after the loop above, which still checks the previous level's set.
            // From here on, Tick and the next clear skip what was just dropped.
            ClearedLastTime = levelObjects;
            if (late > 0)
                Log.Debug("Also cleared " + late + " cached spawn(s) of objects destroyed while the last level was loading.");

            if (cleared > 0)
                Log.Debug("Cleared " + cleared + " buffered instantiation(s) from the finished level, "
                    + "left " + survived + " persistent object(s) alone.");
            else
                Log.Debug("No buffered Photon instantiations needed clearing.");
        }

        /// <summary>
        /// Forgets the objects noted as destroyed during the level.
        /// </summary>
        internal static void ResetDestroyed() => DestroyedThisLevel.Clear();

        /// <summary>
        /// Notes an object destroyed while a level is loading.
        /// </summary>
        internal static void NoteDestroyedWhileLoading(int instantiationId)
        {
            // Ids below 1 are ignored; ClearById would refuse them anyway.
            if (instantiationId > 0) DestroyedWhileLoading.Add(instantiationId);
        }

        /// <summary>
        /// Drops the cached spawns of objects destroyed while this level was loading,
        /// once the message queue has been running for 2 s. Objects the previous
        /// level's clear already dropped, and objects that still exist, are skipped.
        /// </summary>
        internal static void Tick()
        {
            // Whenever the queue stops, for example during a load, the timer resets. The 2 s count
            // starts again when the queue resumes.
            if (!PhotonNetwork.IsMessageQueueRunning) { _queueRunningSince = -1f; return; }
            if (_queueRunningSince < 0f) _queueRunningSince = UnityEngine.Time.unscaledTime;
            if (DestroyedWhileLoading.Count == 0) return;
            // Example: the queue resumes at t=10.0, and the clear runs on the first Tick at or
            // after t=12.0.
            if (UnityEngine.Time.unscaledTime - _queueRunningSince < 2f) return;
            // A non-master returns here with its ids kept, so they are cleared if it becomes
            // master later.
            if (!PunGate.Ready || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            int cleared = 0;
            foreach (int id in DestroyedWhileLoading)
            {
                if (ClearedLastTime.Contains(id)) continue;
                if (PhotonView.Find(id) != null) continue;
                if (ClearById(id, id)) cleared++;
            }
            // The set is emptied even for skipped ids, so those are never retried.
            DestroyedWhileLoading.Clear();
            if (cleared > 0)
                Log.Debug("Cleared " + cleared + " cached spawn(s) of objects destroyed while this level was loading.");
        }

        /// <summary>Notes an object destroyed during the level.</summary>
        internal static void NoteDestroyed(int instantiationId)
        {
            if (instantiationId > 0) DestroyedThisLevel.Add(instantiationId);
        }

        /// <summary>
        /// Drops one cached instantiation on the server. No effect on the scene.
        /// </summary>
        internal static bool ClearOne(PhotonView view)
        {
            if (view == null || !Available) return false;
            // Only runtime spawns with a positive instantiation id have a cached spawn. Scene
            // views return false.
            if (!view.isRuntimeInstantiated || view.InstantiationId < 1) return false;
            return ClearById(view.InstantiationId, view.ViewID);
        }

        private const byte Instantiation = 202;

        internal static bool ClearById(int instantiationId, int viewIdForLog)
        {
            if (!Available || instantiationId < 1) return false;
            try
            {
                // These are PhotonNetwork's own static objects and are modified in place. The
                // filter key and caching option are set again on every call.
                var removeFilter = RemoveFilterField.GetValue(null) as Hashtable;
                object key = KeyByteSevenField.GetValue(null);
                var options = ServerCleanOptionsField.GetValue(null) as RaiseEventOptions;
                // If any object is missing, nothing is raised and the result is false.
                if (removeFilter == null || key == null || options == null) return false;
                removeFilter[key] = instantiationId;
                options.CachingOption = EventCaching.RemoveFromRoomCache;
                // The result says only that the raise did not throw, not that the server removed
                // anything.
                return RaiseInternal(Instantiation, removeFilter, options);
            }
            catch (Exception e)
            {
                Log.Debug("Could not clear Photon cache for view " + viewIdForLog + ": " + e);
                return false;
            }
        }

        internal static bool RaiseInternal(byte code, object data, RaiseEventOptions options)
        {
            if (RaiseEventInternalMethod == null) return false;
            try
            {
                // The arguments are passed by reflection, so their order must match
                // RaiseEventInternal's parameters.
                RaiseEventInternalMethod.Invoke(null, new object[] { code, data, options, SendOptions.SendReliable });
                return true;
            }
            catch (Exception e)
            {
                Log.Debug("Photon internal event " + code + " failed: " + e);
                return false;
            }
        }

        internal static PhotonView RunManagerView()
        {
            try
            {
                // Any missing field or instance yields null; exceptions also give null.
                object runManager = Reflect.Field(typeof(RunManager), "runManagerPUN")?.GetValue(RunManager.instance);
                PhotonView view = runManager == null
                    ? null
                    : Reflect.Field(runManager.GetType(), "photonView")?.GetValue(runManager) as PhotonView;
                // A destroyed Unity object compares equal to null. This turns it into a real null
                // for callers.
                return view != null ? view : null;
            }
            catch { return null; }
        }

        /// <summary>Removes every RPC buffered for this view.</summary>
        internal static void ClearBufferedRpcs(PhotonView view)
        {
            // A view with ViewID 0 has no network id, so nothing can be buffered for it.
            if (view == null || view.ViewID == 0) return;
            try
            {
                PhotonNetwork.RemoveBufferedRPCs(view.ViewID, null, null);
            }
            catch (Exception e) { Log.Debug("Could not clear buffered RPCs for view " + view.ViewID + ": " + e); }
        }

        /// <summary>Removes the previous level's buffered UpdateLevelRPC and
        /// AllPlayersDeadRPC from the RunManager's view; its other buffered RPCs
        /// stay.</summary>
        internal static void ClearStaleLevelUpdateRpc()
        {
            if (!PunGate.Ready || !PhotonNetwork.IsMasterClient || RunManager.instance == null) return;
            try
            {
                PhotonView runManager = RunManagerView();
                if (runManager == null) return;
                PhotonNetwork.RemoveBufferedRPCs(runManager.ViewID, "UpdateLevelRPC", null);
                PhotonNetwork.RemoveBufferedRPCs(runManager.ViewID, "AllPlayersDeadRPC", null);
                Log.Debug("Removed the previous level's buffered UpdateLevelRPC and AllPlayersDeadRPC.");
            }
            catch (Exception e) { Log.Debug("Could not remove the stale level update RPC: " + e); }
        }

        /// <summary>
        /// Before generation reports done, every RPC buffered on the generator's view is removed.
        /// </summary>
        internal static void ClearStaleGenerationRpcs(LevelGenerator generator)
        {
            if (!PunGate.Ready || !PhotonNetwork.IsMasterClient || generator == null) return;
            // Once generation is done, its buffered RPCs are kept.
            if (generator.Generated)
            { Log.Debug("Generation already reported done; leaving its buffered RPCs alone."); return; }
            try
            {
                PhotonView v = generator.PhotonView;
                if (v == null || v.ViewID == 0) return;
                PhotonNetwork.RemoveBufferedRPCs(v.ViewID, null, null);
                Log.Debug("Removed the previous level's buffered generation RPCs.");
            }
            catch (Exception e) { Log.Debug("Could not remove stale generation RPCs: " + e); }
        }
    }
}
