// Stand-in for Facepunch.Steamworks' Lobby: a handle to a Steam lobby whose owner, members and flags are kept locally.
using System.Collections.Generic;
using System.Linq;

namespace Steamworks.Data
{
    public struct Lobby
    {
        internal StandIn.LobbyState State;

        internal Lobby(StandIn.LobbyState state)
        {
            State = state;
        }

        public SteamId Id => new SteamId { Value = State?.Id ?? 0 };

        public Friend Owner => new Friend(new SteamId { Value = State?.Owner ?? 0 });

        public IEnumerable<Friend> Members =>
            State == null ? Enumerable.Empty<Friend>() : State.Members.Select(id => new Friend(new SteamId { Value = id })).ToList();

        public bool IsOwnedBy(SteamId k) => State != null && State.Owner == k.Value;

        /// <summary>
        /// Steam sends an invite; this stub only records the id in a local set, so inviting the
        /// same id twice returns false.
        /// </summary>
        public bool InviteFriend(SteamId steamid) => State != null && steamid.IsValid && State.Invited.Add(steamid.Value);

        public bool SetPrivate()
        {
            if (State == null) return false;
            State.Private = true;
            return true;
        }

        public bool SetJoinable(bool b)
        {
            if (State == null) return false;
            State.Joinable = b;
            return true;
        }
    }
}
