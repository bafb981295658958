// Stand-in for Facepunch.Steamworks' SteamFriends: the local user's friend list, given to Steam.Start.
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamFriends
    {
        public static IEnumerable<Friend> GetFriends() =>
            StandIn.Steam.Friends.Select(id => new Friend(new SteamId { Value = id })).ToList();

        /// <summary>The overlay isn't drawn; the last request is kept so a caller can see it was made.</summary>
        public static void OpenUserOverlay(SteamId id, string type) => StandIn.Steam.LastOverlay = type + ":" + id.Value;

        public static void OpenGameInviteOverlay(SteamId lobbyId) => StandIn.Steam.LastOverlay = "invite:" + lobbyId.Value;
    }
}
