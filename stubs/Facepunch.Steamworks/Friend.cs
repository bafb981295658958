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

        // Every friend given to Steam.Start counts as online and in another game; no presence service runs here.
        public bool IsOnline => true;
        public bool IsPlayingThisGame => false;
        public bool IsAway => false;
        public bool IsSnoozing => false;
    }
}
