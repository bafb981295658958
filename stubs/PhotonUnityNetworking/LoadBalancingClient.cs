// Stand-in for Photon Realtime's LoadBalancingClient: operations sent to the relay, and the room state kept from its answers and events.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.StandIn;
using UnityEngine;

namespace Photon.Realtime
{
    public class LoadBalancingClient
    {
        private int _pingSentAt, _serverOffset;

        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();

        public ClientState State { get; private set; } = ClientState.PeerCreated;

        public Room CurrentRoom { get; private set; }

        public bool InRoom => State == ClientState.Joined && CurrentRoom != null;

        public Player LocalPlayer { get; } = new Player(-1, true);

        public event Action<EventData> EventReceived;

        internal int RoundTripTime { get; private set; }

        internal int ServerTimestamp => LoadBalancingPeer.LocalTime + _serverOffset;

        // Only PUN's own client reports to the MonoBehaviourPunCallbacks components.
        private void Callback(Action<MonoBehaviourPunCallbacks> call)
        {
            if (this == PhotonNetwork.NetworkingClient) MonoBehaviourPunCallbacks.Each(call);
        }

        internal bool ConnectToServer(string address, string userId)
        {
            try
            {
                LoadBalancingPeer.Connect(address);
            }
            catch (SocketException e)
            {
                Debug.LogError("Photon could not connect to " + address + ": " + e.Message);
                State = ClientState.Disconnected;
                return false;
            }
            State = ClientState.ConnectingToMasterServer;
            _pingSentAt = LoadBalancingPeer.LocalTime;
            LoadBalancingPeer.Send(Ops.Connect, userId);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool OpCreateRoom(EnterRoomParams enterRoomParams) => Enter(Ops.Create, enterRoomParams);

        public virtual bool OpJoinRoom(EnterRoomParams enterRoomParams) => Enter(Ops.Join, enterRoomParams);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool OpJoinOrCreateRoom(EnterRoomParams enterRoomParams) => Enter(Ops.JoinOrCreate, enterRoomParams);

        /// <summary>
        /// opJoinRandomRoomParams is ignored here, so no expected properties or player count filter
        /// the room; Photon uses them to choose a random room.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool OpJoinRandomOrCreateRoom(OpJoinRandomRoomParams opJoinRandomRoomParams, EnterRoomParams createRoomParams) =>
            Enter(Ops.JoinRandomOrCreate, createRoomParams);

        // The options are read only here, after any patch on the calling operation has changed them.
        private bool Enter(byte op, EnterRoomParams p)
        {
            if (State != ClientState.ConnectedToMasterServer) return false;
            var options = p?.RoomOptions ?? new RoomOptions();
            var props = new Hashtable(LocalPlayer.CustomProperties) { [ActorKey.NickName] = LocalPlayer.NickName };
            State = ClientState.Joining;
            // Only these four room options and the local player's properties reach the relay;
            // Photon would also send the custom room properties, the lobby-listed properties and
            // its other RoomOptions.
            LoadBalancingPeer.Send(op, p?.RoomName, options.MaxPlayers, options.IsOpen, options.IsVisible, options.PublishUserId, props);
            return true;
        }

        internal bool OpJoinLobby()
        {
            if (State != ClientState.ConnectedToMasterServer) return false;
            LoadBalancingPeer.Send(Ops.JoinLobby);
            return true;
        }

        public bool OpLeaveRoom()
        {
            if (!InRoom) return false;
            State = ClientState.Leaving;
            LoadBalancingPeer.Send(Ops.Leave);
            return true;
        }

        // Actor 0 means the room.
        internal bool OpSetProperties(int actor, Hashtable props, Hashtable expected)
        {
            if (!InRoom) return false;
            LoadBalancingPeer.Send(OperationCode.SetProperties, actor, props, expected);
            return true;
        }

        internal bool OpRaiseEvent(byte code, object content, RaiseEventOptions options)
        {
            if (!InRoom) return false;
            options ??= new RaiseEventOptions();
            // Only the receivers, target actors and caching option reach the relay, whereas Photon
            // also sends the interest group and flags from RaiseEventOptions.
            LoadBalancingPeer.Send(Ops.RaiseEvent, code, content, (byte)options.Receivers, options.TargetActors, (byte)options.CachingOption);
            return true;
        }

        /// <summary>
        /// The cause is ignored and no OnDisconnected callback is raised, unlike Photon, which
        /// reports the cause to its callback targets.
        /// </summary>
        public void Disconnect(DisconnectCause cause = DisconnectCause.DisconnectByClientLogic)
        {
            LoadBalancingPeer.Disconnect();
            Disconnected();
        }

        private void Disconnected()
        {
            if (State == ClientState.Disconnected || State == ClientState.PeerCreated) return;
            State = ClientState.Disconnected;
            if (CurrentRoom != null) LeftRoom();
        }

        private void LeftRoom()
        {
            foreach (var player in CurrentRoom.Players.Values) player.RoomReference = null;
            CurrentRoom = null;
            LocalPlayer.ActorNumber = -1;
            if (this == PhotonNetwork.NetworkingClient) PhotonNetwork.LeftRoomCleanup();
            Callback(c => c.OnLeftRoom());
        }

        // Callbacks reach MonoBehaviourPunCallbacks components directly; there are no other targets to remove.
        public void RemoveCallbackTarget(object target)
        {
        }

        // Messages are only ever dispatched on the main thread, by PhotonHandler.
        public void StopBackgroundDispatch()
        {
        }

        internal void Service()
        {
            LoadBalancingPeer.SendOutgoing();
            while (PhotonNetwork.IsMessageQueueRunning && LoadBalancingPeer.TryReceive(out var frame))
            {
                if (frame == null)
                {
                    Disconnected();
                    continue;
                }
                LoadBalancingPeer.ByteCountCurrentDispatch = frame.Length;
                try
                {
                    var m = (object[])Wire.Deserialize(frame, actor => CurrentRoom?.GetPlayer(actor));
                    var parameters = new Dictionary<byte, object>();
                    foreach (var pair in (Hashtable)m[m.Length - 1]) parameters[(byte)pair.Key] = pair.Value;
                    if ((byte)m[0] == Ops.Response)
                    {
                        OnOperationResponse(new OperationResponse
                        {
                            OperationCode = (byte)m[1], ReturnCode = (short)m[2], DebugMessage = (string)m[3], Parameters = parameters
                        });
                    }
                    else
                    {
                        var photonEvent = new EventData { Code = (byte)m[1] };
                        foreach (var pair in parameters) photonEvent.Parameters[pair.Key] = pair.Value;
                        OnEvent(photonEvent);
                    }
                }
                finally
                {
                    LoadBalancingPeer.ByteCountCurrentDispatch = 0;
                }
            }
            LoadBalancingPeer.SendOutgoing();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnOperationResponse(OperationResponse operationResponse)
        {
            var r = operationResponse;
            switch (r.OperationCode)
            {
                case Ops.Connect:
                    RoundTripTime = LoadBalancingPeer.LocalTime - _pingSentAt;
                    _serverOffset = (int)r[Ops.ServerTime] + RoundTripTime / 2 - LoadBalancingPeer.LocalTime;
                    LocalPlayer.UserId = (string)r[ParameterCode.UserId];
                    State = ClientState.ConnectedToMasterServer;
                    Callback(c => c.OnConnectedToMaster());
                    break;
                case Ops.Create:
                case Ops.Join:
                case Ops.JoinOrCreate:
                case Ops.JoinRandomOrCreate:
                    if (r.ReturnCode == 0)
                    {
                        Joined(r);
                        break;
                    }
                    State = ClientState.ConnectedToMasterServer;
                    if (r.OperationCode == Ops.Create) Callback(c => c.OnCreateRoomFailed(r.ReturnCode, r.DebugMessage));
                    else Callback(c => c.OnJoinRoomFailed(r.ReturnCode, r.DebugMessage));
                    break;
                case Ops.JoinLobby:
                    var rooms = new List<RoomInfo>();
                    foreach (Hashtable props in (object[])r[ParameterCode.GameList])
                    {
                        var room = new RoomInfo();
                        foreach (var pair in props) Room.Merge(room.CustomProperties, pair.Key, pair.Value);
                        rooms.Add(room);
                    }
                    Callback(c => c.OnRoomListUpdate(rooms));
                    break;
                case Ops.Leave:
                    if (CurrentRoom == null) break;
                    // Back on the master server, as PUN is after leaving a room.
                    State = ClientState.ConnectedToMasterServer;
                    LeftRoom();
                    // Unless a callback disconnected or entered another room meanwhile.
                    if (State == ClientState.ConnectedToMasterServer) Callback(c => c.OnConnectedToMaster());
                    break;
            }
        }

        private void Joined(OperationResponse r)
        {
            int me = (int)r[ParameterCode.ActorNr];
            var room = new Room(this, (string)r[ParameterCode.RoomName]);
            room.Apply((Hashtable)r[ParameterCode.GameProperties]);
            LocalPlayer.ActorNumber = me;
            foreach (var pair in (Hashtable)r[ParameterCode.PlayerProperties])
            {
                var player = (int)pair.Key == me ? LocalPlayer : new Player((int)pair.Key, false);
                player.Apply((Hashtable)pair.Value);
                Add(room, player);
            }
            CurrentRoom = room;
            State = ClientState.Joined;
            if (r[Ops.Created] is true) Callback(c => c.OnCreatedRoom());
            Callback(c => c.OnJoinedRoom());
        }

        private static void Add(Room room, Player player)
        {
            player.RoomReference = room;
            room.Players[player.ActorNumber] = player;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnEvent(EventData photonEvent)
        {
            var room = CurrentRoom;
            switch (room == null ? (byte)0 : photonEvent.Code)
            {
                case EventCode.Join:
                    if (room.GetPlayer(photonEvent.Sender) == null)
                    {
                        var player = new Player(photonEvent.Sender, false);
                        player.Apply((Hashtable)photonEvent[ParameterCode.PlayerProperties]);
                        Add(room, player);
                        Callback(c => c.OnPlayerEnteredRoom(player));
                    }
                    break;
                case EventCode.Leave:
                    var left = room.GetPlayer(photonEvent.Sender);
                    if (left != null)
                    {
                        room.Players.Remove(left.ActorNumber);
                        left.RoomReference = null;
                    }
                    if (photonEvent[ParameterCode.MasterClientId] is int master)
                    {
                        room.SetMaster(master);
                        var successor = room.GetPlayer(master);
                        Callback(c => c.OnMasterClientSwitched(successor));
                    }
                    if (left != null) Callback(c => c.OnPlayerLeftRoom(left));
                    break;
                case EventCode.PropertiesChanged:
                    var props = (Hashtable)photonEvent[ParameterCode.Properties];
                    int target = (int)photonEvent[ParameterCode.TargetActorNr];
                    if (target == 0)
                    {
                        bool switched = room.Apply(props);
                        Callback(c => c.OnRoomPropertiesUpdate(props));
                        var newMaster = room.GetPlayer(room.MasterClientId);
                        if (switched) Callback(c => c.OnMasterClientSwitched(newMaster));
                    }
                    else if (room.GetPlayer(target) is Player changed)
                    {
                        changed.Apply(props);
                        Callback(c => c.OnPlayerPropertiesUpdate(changed, props));
                    }
                    break;
            }
            EventReceived?.Invoke(photonEvent);
        }
    }
}
