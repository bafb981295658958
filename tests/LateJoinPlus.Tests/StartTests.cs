/*
 * Checks start-up in two stages and the late-join path: loading applies the early Harmony patches
 * before Photon starts, and starting Photon applies the late ones and the Lobby Guard part. A
 * player who joins a running level must then be caught up.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace LateJoinPlus.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Harmony gives no patch info for an unpatched method, so the null-conditional makes that
        /// count as false.
        /// </summary>
        private static bool PatchedByUs(MethodBase method)
            => Harmony.GetPatchInfo(method)?.Owners.Contains(Plugin.Guid) == true;

        [Fact]
        public void PluginStartsInTheHostAndAppliesItsEarlyPatches()
        {
            World.Start();
            Assert.Contains(World.Log, l => l.Contains("LateJoinPlus 1.2.2 loaded. Late join on"));
            // NetworkManager.OnEnable is hooked by LateJoinPlus.Patches, before Photon starts.
            Assert.True(PatchedByUs(AccessTools.Method(typeof(NetworkManager), "OnEnable")));
        }

        [Fact]
        public void PhotonStartUpAppliesTheLatePatchesAndListeners()
        {
            World.Hosting();
            Assert.True(World.Logged("Timing: late patches took"));
            // A LateJoinPlus.Patches.Late class, applied only once Photon is initialised.
            Assert.True(PatchedByUs(AccessTools.Method(typeof(WorldSpaceUIPlayerName), "Update")));
            Assert.True(World.Logged("Lobby Guard part loaded"));
        }

        [Fact]
        public void APlayerJoiningMidLevelIsCaughtUp()
        {
            World.InLevel();
            using var joiner = new Player("Jo", 76561190000000201);
            joiner.Join();
            // The host logs the guest's loading as finished; the guest's own output confirms the
            // level intro was skipped.
            Assert.True(World.Logged("Late joiner Jo finished loading", 30));
            Assert.True(joiner.WaitFor("Joined mid-level: skipped the level intro.", 10));
        }
    }
}
