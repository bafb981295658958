using Photon.Pun;
using Photon.Realtime;

namespace LateJoinPlus.Guard
{
    // Keeps ConsoleGuard's replacement list in step with who's actually here, using the room callbacks
    // rather than a refresh on every log line.
    internal sealed class ConsoleGuardNames : MonoBehaviourPunCallbacks
    {
        public override void OnJoinedRoom() { ConsoleGuard.RefreshNames(); }
        public override void OnLeftRoom() { ConsoleGuard.RefreshNames(); }
        public override void OnPlayerEnteredRoom(Player player) { ConsoleGuard.RefreshNames(); }
        /// <summary>
        /// The leaving player is no longer in PlayerList, so their name is passed in to keep it
        /// listed a while.
        /// </summary>
        public override void OnPlayerLeftRoom(Player player) { ConsoleGuard.RefreshNames(player?.NickName); }
    }
}
