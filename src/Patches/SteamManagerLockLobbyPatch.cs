/*
 * Skips SteamManager.LockLobby while late joining is allowed, applying LobbyGate's unlocked state
 * instead.
 */
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Lobby;
namespace LateJoinPlus.Patches;
[HarmonyPatch(typeof(SteamManager), "LockLobby")]
internal static class SteamManagerLockLobbyPatch
{
    private static bool Prefix()
    {
        // The original lock runs before PunGate is ready and during LobbyGate's own locking.
        if (!PunGate.Ready || LobbyGate.SelfLocking)
        {
            return true;
        }
        if (!LobbyGate.JoinAllowedNow())
        {
            return true;
        }
        Log.Debug("Kept the lobby unlocked because late joining is currently allowed.");
        LobbyGate.Apply("lock suppressed", true);
        return false;
    }
}
