namespace LateJoinPlus.Patches.Late;

using HarmonyLib;
using LateJoinPlus.Moderation;
using Photon.Pun;

[HarmonyPatch(typeof(NetworkConnect), "OnJoinedRoom")]
// Our handshake goes up once the room is actually joined.
internal static class NetworkConnectJoinedRoomPatch
{
    /// <summary>
    /// As a postfix this runs once the join is complete, with the room's player list filled.
    /// </summary>
    private static void Postfix()
    {
        Join.Handshake.Greet();

        // Note the name of everyone already in the room.
        foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
        {
            // A null player is passed on as a null name.
            BugReport.NoteName(player?.NickName);
        }

        // Mutes saved in an earlier game go on here too, not only once a mute button is pressed.
        Settings.MuteList.Apply();
    }
}
