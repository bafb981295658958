// Stand-in for Photon Realtime's Player: an actor in a room with its name, user id and custom properties.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        internal Room RoomReference;

        internal Player(int actorNumber, bool isLocal)
        {
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; internal set; }

        public string NickName { get; internal set; } = "";

        public string UserId { get; internal set; }

        public bool IsLocal { get; }

        // Players are removed as soon as they leave; the relay keeps no inactive actors.
        public bool IsInactive => false;

        public bool IsMasterClient => RoomReference != null && RoomReference.MasterClientId == ActorNumber;

        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>
        /// In a room the change goes to the relay, and every member (this client too) applies it when the
        /// relay reports it. Outside a room only the local player's properties change, and go with it into the next room.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            if (RoomReference != null) return RoomReference.Client.OpSetProperties(ActorNumber, propertiesToSet, expectedValues);
            if (!IsLocal) return false;
            Apply(propertiesToSet);
            return true;
        }

        internal void Apply(Hashtable props)
        {
            foreach (var pair in props)
            {
                if (Equals(pair.Key, ActorKey.NickName)) NickName = pair.Value as string ?? "";
                else if (Equals(pair.Key, ActorKey.UserId)) UserId = pair.Value as string;
                else Room.Merge(CustomProperties, pair.Key, pair.Value);
            }
        }

        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }
}
