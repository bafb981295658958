// Stand-in harness for the Steam client: the local user, friends, known names and lobbies, set up by the host program.
using System.Collections.Generic;
using System.Linq;
using Steamworks.Data;

namespace Steamworks.StandIn
{
    public static class Steam
    {
        internal static bool Started;
        internal static ulong LocalId;
        internal static List<ulong> Friends = new List<ulong>();
        public static string LastOverlay;
        private static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
        private static ulong _lobbies;

        /// <summary>Signs in the local user and sets the friend list.</summary>
        public static void Start(ulong id, string name, IEnumerable<ulong> friends)
        {
            LocalId = id;
            Names[id] = name;
            Friends = friends?.ToList() ?? new List<ulong>();
            Started = true;
        }

        /// <summary>Records the persona name Steam shows for a user.</summary>
        public static void Name(ulong id, string name) => Names[id] = name;

        internal static string NameOf(ulong id) => Names.TryGetValue(id, out var name) ? name : "[unknown]";

        /// <summary>A new lobby owned by the local user, who is its only member; its id differs per user.</summary>
        public static Lobby CreateLobby()
        {
            var state = new LobbyState { Id = 109775240000000000 + LocalId % 1000000 * 100 + ++_lobbies, Owner = LocalId };
            state.Members.Add(LocalId);
            return new Lobby(state);
        }

        /// <summary>The lobby of another user, entered by its id: its owner and the local user are members.</summary>
        public static Lobby JoinLobby(ulong lobbyId, ulong ownerId)
        {
            var state = new LobbyState { Id = lobbyId, Owner = ownerId };
            state.Members.Add(ownerId);
            if (ownerId != LocalId) state.Members.Add(LocalId);
            return new Lobby(state);
        }

        /// <summary>Another user entered the lobby.</summary>
        public static void AddMember(Lobby lobby, ulong id)
        {
            if (lobby.State != null && !lobby.State.Members.Contains(id)) lobby.State.Members.Add(id);
        }

        /// <summary>A user left the lobby.</summary>
        public static void RemoveMember(Lobby lobby, ulong id) => lobby.State?.Members.Remove(id);
    }

    internal sealed class LobbyState
    {
        internal ulong Id, Owner;
        internal bool Private, Joinable = true;
        internal readonly List<ulong> Members = new List<ulong>();
        internal readonly HashSet<ulong> Invited = new HashSet<ulong>();
    }
}
