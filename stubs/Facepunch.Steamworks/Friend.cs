// Stand-in for Facepunch.Steamworks' Friend: a Steam user seen by the local client (id and persona name).
namespace Steamworks
{
    public struct Friend
    {
        public Friend(SteamId id)
        {
            Id = id;
        }

        public SteamId Id;

        public string Name => StandIn.Steam.NameOf(Id.Value);
    }
}
