using System.Collections.Generic;
using System.Reflection;
using LateJoinPlus.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus.Join
{
    /// <summary>
    /// The end of a level, and who the host does not wait for.
    /// 
    /// While the run is restarting, the host marks the end-of-level outro as done for
    /// every player who is still on the loading screen, so they never hold the run up.
    /// Past a fixed timeout, everyone who has not finished the outro is marked done too.
    /// </summary>
    internal static class LevelEndWait
    {
        /// <summary>
        /// Keeps the caller's set itself, not a copy, so later changes to it are seen by Check.
        /// </summary>
        internal static void Begin(HashSet<int> stillLoading) => _loading = stillLoading;

        private static readonly FieldInfo RestartingField =
            Reflect.Field(typeof(RunManager), "restarting");
        private static readonly FieldInfo RestartingDoneField =
            Reflect.Field(typeof(RunManager), "restartingDone");
        /// <summary>
        /// Default true in Check: an avatar whose field cannot be read is skipped rather than
        /// forced done.
        /// </summary>
        private static readonly FieldInfo OutroDoneField =
            Reflect.Field(typeof(PlayerAvatar), "outroDone");

        private const float GiveUpAfter = 60f;
        private static float _since;

        internal static void Check(RunManager run)
        {
            if (!PunGate.Ready || !PhotonNetwork.IsMasterClient || run == null
                || GameDirector.instance == null) return;
            // _since restarts every tick while not restarting, so the 60 s runs from when the
            // restart began.
            if (!Reflect.Get(RestartingField, run, false)) { _since = Time.unscaledTime; return; }
            if (Reflect.Get(RestartingDoneField, run, false)) return;

            try { if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby()) return; }
            catch { return; }

            bool overdue = Time.unscaledTime - _since > GiveUpAfter;

            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            {
                if (avatar == null || Reflect.Get(OutroDoneField, avatar, true)) continue;
                bool stuck = avatar.photonView != null
                             && _loading.Contains(avatar.photonView.OwnerActorNr);
                // Players who are not stuck are only forced done after the timeout; before that
                // the host waits for them as usual.
                if (!(stuck || overdue)) continue;

                Reflect.Set(OutroDoneField, avatar, true);

                string who = JoinQueue.Name(avatar.photonView != null ? avatar.photonView.Owner : null);
                if (stuck)
                    Log.Info("Not waiting for " + who
                        + " at the end of the level: they are still on the loading screen. The"
                        + " next level loads for them as well.");
                else
                    Log.Warn(who + " never finished the end-of-level outro within "
                        + GiveUpAfter + " s; continuing without them.");
            }
        }

        private static HashSet<int> _loading = new HashSet<int>();
    }
}
