// Stand-in for Photon Realtime's protocol constants and enums (event, parameter, operation and property codes, states).
namespace Photon.Realtime
{
    public static class EventCode
    {
        public const byte Join = 255;
        internal const byte Leave = 254;
        public const byte PropertiesChanged = 253;
    }

    public static class ParameterCode
    {
        internal const byte RoomName = 255;
        internal const byte ActorNr = 254;
        public const byte TargetActorNr = 253;
        internal const byte ActorList = 252;
        public const byte Properties = 251;
        internal const byte PlayerProperties = 249;
        internal const byte GameProperties = 248;
        internal const byte CustomEventContent = 245;
        internal const byte GameList = 222;
        internal const byte UserId = 225;
        internal const byte MasterClientId = 203;
    }

    public static class OperationCode
    {
        public const byte SetProperties = 252;
    }

    public static class GamePropertyKey
    {
        internal const byte MaxPlayers = 255;
        internal const byte IsVisible = 254;
        internal const byte IsOpen = 253;
        public const byte MasterClientId = 248;
    }

    internal static class ActorKey
    {
        internal const byte NickName = 255;
        internal const byte UserId = 253;
    }

    internal static class ErrorCode
    {
        internal const short OperationInvalid = -2;
        internal const short GameIdAlreadyExists = 32766;
        internal const short GameFull = 32765;
        internal const short GameClosed = 32764;
        internal const short GameDoesNotExist = 32758;
    }

    // Operations of the stand-in relay, and the two kinds of message it sends back.
    internal static class Ops
    {
        internal const byte Response = 0, Event = 1;
        internal const byte Connect = 230, JoinLobby = 229, Create = 227, Join = 226, JoinRandomOrCreate = 225, JoinOrCreate = 224, Leave = 254, RaiseEvent = 253;
        // Response parameters of the stand-in's own: the relay's clock and whether the room was just made.
        internal const byte ServerTime = 1, Created = 2;
    }

    /// <summary>
    /// This enum holds only a few of Photon's client states, so its numeric values differ from
    /// Photon's; compare states by name, not by number.
    /// </summary>
    public enum ClientState
    {
        PeerCreated, ConnectingToMasterServer, ConnectedToMasterServer, Joining, Joined, Leaving, Disconnected
    }

    /// <summary>
    /// Only this one cause exists here, with the value 0, while Photon's DisconnectCause has many
    /// more and starts with None.
    /// </summary>
    public enum DisconnectCause
    {
        DisconnectByClientLogic
    }

    public enum ReceiverGroup : byte
    {
        Others = 0, All = 1, MasterClient = 2
    }

    public enum EventCaching : byte
    {
        DoNotCache = 0, AddToRoomCache = 4, AddToRoomCacheGlobal = 5, RemoveFromRoomCache = 6
    }
}
