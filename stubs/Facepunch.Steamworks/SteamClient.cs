// Stand-in for Facepunch.Steamworks' SteamClient: the signed-in local user, set by the host program.
namespace Steamworks
{
    public static class SteamClient
    {
        public static bool IsValid => StandIn.Steam.Started;

        public static SteamId SteamId => new SteamId { Value = StandIn.Steam.LocalId };

        public static string Name => StandIn.Steam.NameOf(StandIn.Steam.LocalId);
    }
}
