// Stand-in for Photon Realtime's Room and RoomInfo: the joined room's players, master client, flags and custom properties.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class RoomInfo
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
    }

    public class Room : RoomInfo
    {
        internal readonly LoadBalancingClient Client;
        private bool _open, _visible;
        private int _max;

        internal Room(LoadBalancingClient client, string name)
        {
            Client = client;
            Name = name;
        }

        public string Name { get; }

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        public int PlayerCount => Players.Count;

        // Changes here at once and on the relay for everyone; 0 means no limit.
        public int MaxPlayers
        {
            get => _max;
            set
            {
                _max = value;
                Client.OpSetProperties(0, new Hashtable { [GamePropertyKey.MaxPlayers] = value }, null);
            }
        }

        public int MasterClientId { get; private set; }

        // The flags change here at once and on the relay for everyone.
        public bool IsOpen
        {
            get => _open;
            set
            {
                _open = value;
                Client.OpSetProperties(0, new Hashtable { [GamePropertyKey.IsOpen] = value }, null);
            }
        }

        public bool IsVisible
        {
            get => _visible;
            set
            {
                _visible = value;
                Client.OpSetProperties(0, new Hashtable { [GamePropertyKey.IsVisible] = value }, null);
            }
        }

        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterClientId;
            return Players.TryGetValue(id, out var player) ? player : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null) =>
            propertiesToSet != null && propertiesToSet.Count > 0 && Client.OpSetProperties(0, propertiesToSet, expectedProperties);

        // The relay refuses the change if someone else became master meanwhile.
        public bool SetMasterClient(Player masterClientPlayer) =>
            masterClientPlayer != null && Client.OpSetProperties(0, new Hashtable { [GamePropertyKey.MasterClientId] = masterClientPlayer.ActorNumber },
                new Hashtable { [GamePropertyKey.MasterClientId] = MasterClientId });

        // Returns true when the master client changed.
        internal bool Apply(Hashtable props)
        {
            int master = MasterClientId;
            foreach (var pair in props)
            {
                if (Equals(pair.Key, GamePropertyKey.IsOpen)) _open = (bool)pair.Value;
                else if (Equals(pair.Key, GamePropertyKey.IsVisible)) _visible = (bool)pair.Value;
                else if (Equals(pair.Key, GamePropertyKey.MaxPlayers)) _max = (int)pair.Value;
                else if (Equals(pair.Key, GamePropertyKey.MasterClientId)) MasterClientId = (int)pair.Value;
                else Merge(CustomProperties, pair.Key, pair.Value);
            }
            return master != MasterClientId;
        }

        internal void SetMaster(int actor) => MasterClientId = actor;

        // Custom properties have string keys; a null value removes the key.
        internal static void Merge(Hashtable into, object key, object value)
        {
            if (key is not string) return;
            if (value == null) into.Remove(key);
            else into[key] = value;
        }
    }
}
