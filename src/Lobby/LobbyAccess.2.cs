using LateJoinPlus.Core;
using LateJoinPlus.Menu;
using Photon.Pun;

namespace LateJoinPlus.Lobby
{
    /// <summary>
    /// Who may join this session's lobby. Not a saved preference: the choice belongs to the room you host
    /// and goes back to open when you are in another room.
    /// </summary>
    internal static class LobbyAccess
    {
        /// <summary>Who may join this lobby. Everyone means no filter of LJ+'s own (the game's private-lobby setting still applies).</summary>
        internal static Access Current
        {
            get
            {
                // Null outside a room, so leaving also counts as a new lobby.
                string room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.Name : null;
                // A different room name resets the choice to Everyone, so a restriction never
                // carries over into another lobby.
                if (room != _room)
                {
                    _room = room;
                    _current = Access.Everyone;
                }
                return _current;
            }
        }
        private static Access _current;
        /// <summary>The lobby the access choice belongs to; a new lobby (new room name) resets it to open.</summary>
        private static string _room;

        /// <summary>Label for the lobby header and the buttons.</summary>
        internal static string Describe(Access access) => access switch
        {
            Access.Friends => L.N("friends and invites only"),
            Access.Invites => L.N("invites only"),
            Access.Closed => L.N("closed to new players"),
            _ => LobbyGate.IsPrivateLobby() ? L.N("open to friends and invites (private game)") : L.N("open to everyone"),
        };

        /// <summary>
        /// Set the access; only the host of the room can change it.
        /// </summary>
        internal static bool Set(Access access)
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return false;
            // Reading Current first applies the room reset, so a stale choice from an earlier room
            // isn't compared.
            if (Current == access) return true;
            _current = access;
            // forceSteam makes the new choice reach the Steam lobby at once.
            LobbyGate.Apply("lobby access changed", forceSteam: true);
            Log.Info("Lobby is now " + Describe(access) + ".");
            StatusOverlay.ShowNotice(L.F("Lobby: {0}", L.T(Describe(access))), 6f);
            return true;
        }
    }
}
