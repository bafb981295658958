/*
 * Removes buffered Photon instantiation events and buffered RPCs from the room cache as master
 * client, so late joiners are not sent spawns and calls left from a finished level. ClearById
 * writes an instantiation id into PUN's private remove filter and raises the instantiation event
 * code with RemoveFromRoomCache through PUN's internal raise method. All of these are found by
 * reflection, and Available is false if any is missing. ClearSceneCache walks every PhotonView in
 * a build scene, then the ids recorded through NoteDestroyed and NoteDestroyedWhileLoading. Tick
 * clears ids destroyed while loading once the message queue has run for two seconds, and
 * ClearedLastTime links one pass to the next.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using LateJoinPlus.Core;

namespace LateJoinPlus.Lobby;

internal static class PhotonCacheCleaner
{
    /// <summary>
    /// Event code raised together with the remove filter to drop cached instantiations.
    /// </summary>
    private const byte InstantiationEventCode = 202;

    /// <summary>
    /// If this or any of the next three reflected members is missing, Available is false and every
    /// clear returns false without acting.
    /// </summary>
    private static readonly FieldInfo RemoveFilterField =
        Reflect.Field(typeof(PhotonNetwork), "removeFilter");

    private static readonly FieldInfo KeyByteSevenField =
        Reflect.Field(typeof(PhotonNetwork), "keyByteSeven");

    private static readonly FieldInfo ServerCleanOptionsField =
        Reflect.Field(typeof(PhotonNetwork), "ServerCleanOptions");

    private static readonly MethodInfo RaiseEventInternalMethod =
        Reflect.Method(typeof(PhotonNetwork), "RaiseEventInternal");

    internal static bool Available =>
        RemoveFilterField != null && KeyByteSevenField != null && ServerCleanOptionsField != null && RaiseEventInternalMethod != null;

    internal static void ClearSceneCache()
    {
        if (!PunGate.Ready || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        if (!Available)
        {
            Log.Debug("Photon cache clearing is unavailable on this Photon build; skipping.");
            return;
        }
        PhotonView[] views;
        try
        {
            // Passing true includes inactive objects, so disabled views are cleared too.
            views = UnityEngine.Object.FindObjectsOfType<PhotonView>(true);
        }
        catch (Exception ex)
        {
            Log.Debug("Could not enumerate PhotonViews: " + ex);
            return;
        }
        int cleared = 0;
        int skipped = 0;
        // Instantiation ids cleared in this pass; they become ClearedLastTime so the next pass
        // does not clear them from the while-loading list.
        HashSet<int> kept = new HashSet<int>();
        // The run manager keeps its buffered RPCs here; ClearStaleLevelUpdateRpc removes only two
        // named ones from it.
        PhotonView runManager = RunManagerView();
        foreach (PhotonView view in views)
        {
            if (view == null)
            {
                continue;
            }
            Scene scene = view.gameObject.scene;
            // Objects outside any build scene, such as those in the DontDestroyOnLoad scene,
            // report -1 and keep their cache.
            if (scene.buildIndex == -1)
            {
                skipped++;
                continue;
            }
            if (ClearOne(view))
            {
                cleared++;
                kept.Add(view.InstantiationId);
            }
            // Buffered RPCs are removed even for views ClearOne rejects, such as scene-placed
            // ones.
            if (view != runManager)
            {
                ClearBufferedRpcs(view);
            }
        }
        int redone = 0;
        foreach (int id in DestroyedThisLevel)
        {
            // The same number is passed as instantiation id and log id; it is skipped while
            // PhotonView.Find still returns a view for it.
            if (PhotonView.Find(id) == null && ClearById(id, id))
            {
                redone++;
            }
        }
        DestroyedThisLevel.Clear();
        if (redone > 0)
        {
            Log.Debug("Also cleared " + redone + " cached spawn(s) of objects destroyed during the level (so late joiners don't get them as ghosts).");
        }
        // Destroyed while the scene loads does not wait until the finished level has been cleared; an id that could be the object that just loaded has to wait for the next pass.
        int loading = 0;
        foreach (int id in DestroyedWhileLoading)
        {
            if (!ClearedLastTime.Contains(id) && PhotonView.Find(id) == null && ClearById(id, id))
            {
                loading++;
            }
        }
        DestroyedWhileLoading.Clear();
        // Replaced rather than merged, so only the latest pass's ids are protected.
        ClearedLastTime = kept;
        if (loading > 0)
        {
            Log.Debug("Also cleared " + loading + " cached spawn(s) of objects destroyed while the last level was loading.");
        }
        if (cleared > 0)
        {
            Log.Debug("Cleared " + cleared + " buffered instantiation(s) from the finished level, left " + skipped + " persistent object(s) alone.");
        }
        else
        {
            Log.Debug("No buffered Photon instantiations needed clearing.");
        }
    }

    /// <summary>
    /// Drops recorded ids without clearing them; the while-loading set is left as it is.
    /// </summary>
    internal static void ResetDestroyed()
    {
        DestroyedThisLevel.Clear();
    }

    private static readonly HashSet<int> DestroyedWhileLoading = new HashSet<int>();

    internal static void NoteDestroyedWhileLoading(int instantiationId)
    {
        // Ids below 1 are ignored, matching ClearById, which rejects them.
        if (instantiationId > 0)
        {
            DestroyedWhileLoading.Add(instantiationId);
        }
    }

    private static HashSet<int> ClearedLastTime = new HashSet<int>();

    /// <summary>
    /// -1 while the message queue is stopped; otherwise the unscaled time it was first seen
    /// running.
    /// </summary>
    private static float _queueRunningSince = -1f;

    internal static void Tick()
    {
        // Any stop resets the timer, so the two seconds count from the latest restart: a queue
        // resuming at 10.0 has its ids handled on the first tick at or after 12.0.
        if (!PhotonNetwork.IsMessageQueueRunning)
        {
            _queueRunningSince = -1f;
            return;
        }
        if (_queueRunningSince < 0f)
        {
            _queueRunningSince = Time.unscaledTime;
        }
        if (DestroyedWhileLoading.Count == 0 || Time.unscaledTime - _queueRunningSince < 2f)
        {
            return;
        }
        // The set is kept when these fail, so a later tick as master can still clear it.
        if (!PunGate.Ready || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            return;
        }
        int cleared = 0;
        foreach (int id in DestroyedWhileLoading)
        {
            if (!ClearedLastTime.Contains(id) && PhotonView.Find(id) == null && ClearById(id, id))
            {
                cleared++;
            }
        }
        DestroyedWhileLoading.Clear();
        if (cleared > 0)
        {
            Log.Debug("Cleared " + cleared + " cached spawn(s) of objects destroyed while this level was loading.");
        }
    }

    internal static void NoteDestroyed(int instantiationId)
    {
        if (instantiationId > 0)
        {
            DestroyedThisLevel.Add(instantiationId);
        }
    }

    private static readonly HashSet<int> DestroyedThisLevel = new HashSet<int>();

    internal static bool ClearOne(PhotonView view)
    {
        if (view == null || !Available)
        {
            return false;
        }
        // Only runtime-instantiated views with a positive instantiation id have a buffered
        // instantiation to remove.
        if (!view.isRuntimeInstantiated || view.InstantiationId < 1)
        {
            return false;
        }
        return ClearById(view.InstantiationId, view.ViewID);
    }

    internal static bool ClearById(int instantiationId, int viewIdForLog)
    {
        if (!Available || instantiationId < 1)
        {
            return false;
        }
        try
        {
            object filterObj = RemoveFilterField.GetValue(null);
            Hashtable removeFilter = filterObj as Hashtable;
            object keyObj = KeyByteSevenField.GetValue(null);
            object optsObj = ServerCleanOptionsField.GetValue(null);
            RaiseEventOptions options = optsObj as RaiseEventOptions;
            if (removeFilter == null || keyObj == null || options == null)
            {
                return false;
            }
            // PUN's shared filter table and options are changed in place: the id goes under the
            // key read from keyByteSeven and caching is set to removal before raising. True means
            // the raise did not throw, not that the server confirmed it.
            removeFilter[keyObj] = instantiationId;
            options.CachingOption = EventCaching.RemoveFromRoomCache;
            return RaiseInternal(InstantiationEventCode, removeFilter, options);
        }
        catch (Exception ex)
        {
            Log.Debug("Could not clear Photon cache for view " + viewIdForLog + ": " + ex);
            return false;
        }
    }

    internal static bool RaiseInternal(byte code, object data, RaiseEventOptions options)
    {
        if (RaiseEventInternalMethod == null)
        {
            return false;
        }
        try
        {
            // Sent reliably so the removal is not dropped; true only means the invoke did not
            // throw.
            RaiseEventInternalMethod.Invoke(null, new object[] { code, data, options, SendOptions.SendReliable });
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug("Photon internal event " + code + " failed: " + ex);
            return false;
        }
    }

    internal static PhotonView RunManagerView()
    {
        try
        {
            // Follows RunManager.runManagerPUN.photonView; any missing link or exception yields
            // null.
            object runManagerPun = Reflect.Field(typeof(RunManager), "runManagerPUN")?.GetValue(RunManager.instance);
            if (runManagerPun != null)
            {
                object view = Reflect.Field(runManagerPun.GetType(), "photonView")?.GetValue(runManagerPun);
                // The second check uses Unity's overloaded null test, so a destroyed view also
                // yields null.
                if (view is PhotonView photonView && photonView != null)
                {
                    return photonView;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    internal static void ClearBufferedRpcs(PhotonView view)
    {
        // A ViewID of 0 means no id has been assigned, so there is nothing to remove.
        if (view == null || view.ViewID == 0)
        {
            return;
        }
        try
        {
            PhotonNetwork.RemoveBufferedRPCs(view.ViewID);
        }
        catch (Exception ex)
        {
            Log.Debug("Could not clear buffered RPCs for view " + view.ViewID + ": " + ex);
        }
    }

    internal static void ClearStaleLevelUpdateRpc()
    {
        if (!PunGate.Ready || !PhotonNetwork.IsMasterClient || RunManager.instance == null)
        {
            return;
        }
        try
        {
            PhotonView pun = RunManagerView();
            if (pun == null)
            {
                return;
            }
            // Only these two method names are removed; the run manager's other buffered RPCs stay.
            PhotonNetwork.RemoveBufferedRPCs(pun.ViewID, "UpdateLevelRPC");
            PhotonNetwork.RemoveBufferedRPCs(pun.ViewID, "AllPlayersDeadRPC");
            Log.Debug("Removed the previous level's buffered UpdateLevelRPC and AllPlayersDeadRPC.");
        }
        catch (Exception ex)
        {
            Log.Debug("Could not remove the stale level update RPC: " + ex);
        }
    }

    internal static void ClearStaleGenerationRpcs(LevelGenerator generator)
    {
        if (!PunGate.Ready || !PhotonNetwork.IsMasterClient || generator == null)
        {
            return;
        }
        // Only strip a second run of UpdateLevelRPC / SetLevel / GenerationFinished while the generator is still letting those first ones settle; a generation that already reported done is this level's own leftover and removing it strips the late joiner of its roof and hole spawns.
        if (generator.Generated)
        {
            Log.Debug("Generation already reported done; leaving its buffered RPCs alone.");
            return;
        }
        try
        {
            PhotonView pun = generator.PhotonView;
            if (pun == null || pun.ViewID == 0)
            {
                return;
            }
            // Removes every buffered RPC on the generator's view, whatever the method.
            PhotonNetwork.RemoveBufferedRPCs(pun.ViewID);
            Log.Debug("Removed the previous level's buffered generation RPCs.");
        }
        catch (Exception ex)
        {
            Log.Debug("Could not remove stale generation RPCs: " + ex);
        }
    }
}
