// Stand-in for Facepunch.Steamworks' SteamFriends: the local user's friend list, given to Steam.Start.
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamFriends
    {
        public static IEnumerable<Friend> GetFriends() =>
            StandIn.Steam.Friends.Select(id => new Friend(new SteamId { Value = id })).ToList();
    }
}
