namespace LateJoinPlus.Patches.Late;

using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Lobby;
using Photon.Pun;

[HarmonyPatch(typeof(PhotonView), "OnDestroy")]
// Photon keeps an instantiated object's init data in the room cache, and replays it to anyone joining
// later. When the host sees such an object destroyed, its entry is taken from the cache here.
// Careless about everything else: the game behind it must be left as it was.
internal static class DestroyedViewCachePatch
{
    private static readonly FieldInfo RemovedField = Reflect.Field(typeof(PhotonView), "removedFromLocalViewList");

    private static void Prefix(PhotonView __instance)
    {
        try
        {
            // Only the master client edits the room cache. Before PUN is ready, or outside a room,
            // there is nothing to do.
            if (__instance == null || !PunGate.Ready || !PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
            {
                return;
            }

            // Only destroys in the active level, while messages flow and no lobby transition runs,
            // count as gameplay destroys. Scene unloads are kept out.
            if (PhotonNetwork.IsMessageQueueRunning && !LobbyGate.InTransition
                && __instance.gameObject.scene == UnityEngine.SceneManagement.SceneManager.GetActiveScene())
            {
                GhostRepair.NoteDestroyed(__instance);
            }

            // A view whose ViewID equals its InstantiationId is the root view of a
            // network-instantiated object. Scene views and child views are skipped. A buildIndex
            // of -1 is a scene outside the build, such as DontDestroyOnLoad.
            if (__instance.InstantiationId > 0 && __instance.ViewID == __instance.InstantiationId
                && __instance.gameObject.scene.buildIndex != -1)
            {
                // Remember it for a while, in case the destroy overtakes the spawn's own cache entry.
                PhotonCacheCleaner.NoteDestroyed(__instance.InstantiationId);

                if (!PhotonNetwork.IsMessageQueueRunning)
                {
                    // Destroyed while a level is loading: noted separately so it is removed later.
                    PhotonCacheCleaner.NoteDestroyedWhileLoading(__instance.InstantiationId);
                }
            }

            // An unreadable removed flag counts as already removed, so nothing is cleared on a
            // guess. Destroys during loading were already noted above.
            if (!PhotonNetwork.IsMessageQueueRunning || __instance.InstantiationId < 1
                || __instance.ViewID != __instance.InstantiationId
                || Core.Reflect.Get(RemovedField, __instance, true))
            {
                return;
            }

            UnityEngine.SceneManagement.Scene scene = __instance.gameObject.scene;

            // Another player's object is cleared by id, and only when it dies in the active level
            // outside a transition.
            if (!__instance.IsMine)
            {
                // Someone else's object destroyed in the active level outside a transition: its
                // entry is taken from the cache by id.
                if (scene.buildIndex != -1 && scene == UnityEngine.SceneManagement.SceneManager.GetActiveScene()
                    && !LobbyGate.InTransition
                    && PhotonCacheCleaner.ClearById(__instance.InstantiationId, __instance.ViewID))
                {
                    Core.Log.Info("Removed " + __instance.gameObject.name + " (view " + __instance.ViewID
                        + ", player #" + __instance.CreatorActorNr + "'s) from the room cache: the game"
                        + " destroyed it here, so late joiners must not get it.");
                }

                return;
            }

            // Guarded by the scene only, not by the mod being on: a mod switched off mid-round must not
            // strand the dead object's init data in the cache forever.
            if (scene.buildIndex != -1)
            {
                // Both the instantiate entry and the view's buffered RPCs are cleared, so a late
                // joiner neither spawns the object nor receives calls for it.
                if (PhotonCacheCleaner.ClearOne(__instance))
                {
                    Core.Log.Debug("Removed destroyed " + __instance.gameObject.name + " (view " + __instance.ViewID + ") from the room cache.");
                }

                PhotonCacheCleaner.ClearBufferedRpcs(__instance);
            }
        }
        catch
        {
            // Cache cleanup is best-effort; never break the game's own destroy path.
        }
    }
}
