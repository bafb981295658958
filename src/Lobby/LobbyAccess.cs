using Photon.Pun;
using LateJoinPlus.Core;

namespace LateJoinPlus.Lobby
{
    /// <summary>
    /// Lobby access chosen in the LateJoinPlus menu: open, friends and invites only,
    /// invites only, or closed to new players.
    /// The choice belongs to one room (its Name), not to the mod's life.
    /// </summary>
    internal static class LobbyAccess
    {
        /// <summary>
        /// Valid only for _room. Current resets it when the room name changes.
        /// </summary>
        private static Access _current;
        private static string _room;

        internal static Access Current
        {
            get
            {
                string name = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.Name : null;
                // Leaving gives a null name, so the next room starts at Everyone.
                if (name != _room) { _room = name; _current = Access.Everyone; }
                return _current;
            }
        }

        internal static string Describe(Access access)
        {
            switch (access)
            {
                case Access.Friends: return L.N("friends and invites only");
                case Access.Invites: return L.N("invites only");
                case Access.Closed: return L.N("closed to new players");
                default: return LobbyGate.IsPrivateLobby()
                    ? L.N("open to friends and invites (private game)")
                    : L.N("open to everyone");
            }
        }

        internal static bool Set(Access access)
        {
            // Only the host in a room can change access.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return false;
            // Reading Current first resets a stale choice from an earlier room before comparing.
            if (Current == access) return true;
            _current = access;
            LobbyGate.Apply("lobby access changed", true);
            Log.Info("Lobby is now " + Describe(access) + ".");
            Menu.StatusOverlay.ShowNotice(L.F("Lobby: {0}", L.T(Describe(access))), 6f);
            return true;
        }
    }
}
