// Stand-in for Photon Realtime's option and parameter classes for entering rooms and raising events.
namespace Photon.Realtime
{
    public class RoomOptions
    {
        public int MaxPlayers;
        public bool IsOpen = true;
        public bool IsVisible = true;
        public bool PublishUserId;
    }

    public class EnterRoomParams
    {
        public string RoomName;
        public RoomOptions RoomOptions;
    }

    /// <summary>
    /// Empty here; Photon's class carries expected room properties, max players and matchmaking
    /// filters.
    /// </summary>
    public class OpJoinRandomRoomParams
    {
    }

    public class RaiseEventOptions
    {
        public EventCaching CachingOption;
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class WebFlags
    {
    }

    public class AuthenticationValues
    {
        public AuthenticationValues(string userId)
        {
            UserId = userId;
        }

        public string UserId;
    }
}
