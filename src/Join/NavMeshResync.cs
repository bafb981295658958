using System;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;

namespace LateJoinPlus.Join
{
    /// <summary>
    /// Rebuilds the walkable area on a late joiner's side: the host can ask a joiner to run
    /// the level generator's setup RPC, and a client can run the receiving method directly.
    /// </summary>
    internal static class NavMeshResync
    {
        /// <summary>
        /// Looked up once; null when the game has no such method, and RebuildHere then does
        /// nothing.
        /// </summary>
        private static readonly MethodInfo SetupRpc = AccessTools.Method(typeof(LevelGenerator), "NavMeshSetupRPC");

        /// <summary>From this version on, a joiner running this plugin rebuilds the walkable
        /// area by itself and is not sent the request.</summary>
        private static readonly Version SelfRebuilds = new Version(1, 0, 9);

        /// <summary>
        /// Asks one joiner to rebuild its walkable area, unless it runs a version of this
        /// plugin that does so itself. Returns whether the request was sent.
        /// </summary>
        internal static bool SendTo(Player target)
        {
            LevelGenerator generator = LevelGenerator.Instance;
            // Only the host sends the request, and only once the level generator has a network
            // view.
            if (target == null || !PhotonNetwork.IsMasterClient || generator == null ||
                generator.PhotonView == null)
            {
                return false;
            }
            string mod = Handshake.ModOf(target.ActorNumber);
            // The prefix "LateJoinPlus " is 13 characters, so Substring(13) leaves the version,
            // e.g. "LateJoinPlus 1.2.1" gives 1.2.1, which is at least 1.0.9, so nothing is sent.
            if (mod != null && mod.StartsWith("LateJoinPlus ", StringComparison.Ordinal) &&
                Version.TryParse(mod.Substring(13).Trim(), out var seenAt) && seenAt >= SelfRebuilds)
            {
                // An unparsable version or a different mod falls through and the request is sent.
                return false;
            }
            try
            {
                generator.PhotonView.RPC("NavMeshSetupRPC", target);
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("Could not ask a joiner to rebuild the walkable area: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Runs LevelGenerator.NavMeshSetupRPC on this client directly, as if the master client
        /// had sent it. Does nothing on the master client or when there is no level generator.
        /// </summary>
        internal static void RebuildHere(string why)
        {
            LevelGenerator generator = LevelGenerator.Instance;
            // The host builds the walkable area itself; this is only for clients, and it needs a
            // master client to name as the sender.
            if (SetupRpc == null || generator == null || generator.PhotonView == null ||
                PhotonNetwork.IsMasterClient || PhotonNetwork.MasterClient == null)
            {
                return;
            }
            try
            {
                var clock = Stopwatch.StartNew();
                // The RPC method's only argument is the message info, built here with the master
                // client as sender so the method sees it as coming from the host.
                SetupRpc.Invoke(generator,
                    new object[] { new PhotonMessageInfo(PhotonNetwork.MasterClient, PhotonNetwork.ServerTimestamp, generator.PhotonView) });
                // Elapsed time covers only the rebuild itself.
                Log.Debug("Rebuilt the walkable area (" + why + ") in " + clock.ElapsedMilliseconds +
                          " ms, so the map's guide line and paths follow the real doorways.");
            }
            catch (Exception ex)
            {
                Log.Debug("Could not rebuild the walkable area: " + ex);
            }
        }
    }
}
