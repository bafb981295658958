// Stand-in for PUN's PhotonNetwork: room and player state, events, RPCs, network instantiation and destruction over the relay.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Photon.StandIn;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;
        private const byte KickEvent = 199, RpcEvent = 200, InstantiationEvent = 202, DestroyEvent = 204, DestroyPlayerEvent = 207,
            OwnershipUpdateEvent = 212;

        // Raised with RemoveFromRoomCache to drop the cached instantiation whose key 7 holds the filter's id.
        private static readonly Hashtable removeFilter = new Hashtable();
        private static readonly object keyByteSeven = (byte)7;
        private static readonly RaiseEventOptions ServerCleanOptions = new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache };
        private static readonly Dictionary<int, int> LastViewSubId = new Dictionary<int, int>();

        static PhotonNetwork()
        {
            NetworkingClient.EventReceived += OnEvent;
        }

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        public static ServerSettings PhotonServerSettings = ScriptableObject.CreateInstance<ServerSettings>();

        public static bool IsMessageQueueRunning { get; set; } = true;

        /// <summary>Its UserId is the user id the relay gives this client (the game passes the Steam id).</summary>
        public static AuthenticationValues AuthValues { get; set; }

        public static string NickName
        {
            get => LocalPlayer.NickName;
            set
            {
                LocalPlayer.NickName = value ?? "";
                if (InRoom) NetworkingClient.OpSetProperties(LocalPlayer.ActorNumber, new Hashtable { [ActorKey.NickName] = LocalPlayer.NickName }, null);
            }
        }

        public static bool IsConnected => NetworkingClient.State != ClientState.PeerCreated && NetworkingClient.State != ClientState.Disconnected;

        public static Room CurrentRoom => NetworkingClient.CurrentRoom;

        public static bool InRoom => NetworkingClient.InRoom;

        public static Player LocalPlayer => NetworkingClient.LocalPlayer;

        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;

        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);

        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();

        /// <summary>The relay's clock in milliseconds, as estimated when this client connected.</summary>
        public static int ServerTimestamp => NetworkingClient.ServerTimestamp;

        /// <summary>The round trip of the connect request, in milliseconds.</summary>
        public static int GetPing() => NetworkingClient.RoundTripTime;

        /// <summary>Connects to Server.Address; OnConnectedToMaster follows once the relay answers.</summary>
        public static bool ConnectUsingSettings()
        {
            if (IsConnected) return false;
            PhotonHandler.Ensure();
            return NetworkingClient.ConnectToServer(Server.Address, AuthValues?.UserId);
        }

        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null) =>
            NetworkingClient.OpCreateRoom(new EnterRoomParams { RoomName = roomName, RoomOptions = roomOptions ?? new RoomOptions() });

        public static bool JoinRoom(string roomName) =>
            NetworkingClient.OpJoinRoom(new EnterRoomParams { RoomName = roomName, RoomOptions = new RoomOptions() });

        /// <summary>Asks for the listed rooms; OnRoomListUpdate follows.</summary>
        public static bool JoinLobby() => NetworkingClient.OpJoinLobby();

        public static bool LeaveRoom() => NetworkingClient.OpLeaveRoom();

        public static void Disconnect() => NetworkingClient.Disconnect();

        /// <summary>The master client's kick: the player gets event 199 and leaves the room.</summary>
        public static bool CloseConnection(Player kickPlayer) =>
            IsMasterClient && kickPlayer != null
            && RaiseEventInternal(KickEvent, null, new RaiseEventOptions { TargetActors = new[] { kickPlayer.ActorNumber } }, SendOptions.SendReliable);

        public static void SetRoomOpen(bool open)
        {
            if (CurrentRoom != null) CurrentRoom.IsOpen = open;
        }

        /// <summary>
        /// Forwards straight on, unlike PUN, which logs a warning and returns false outside a room
        /// or for event codes of 200 and up; the send options are dropped here too.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            RaiseEventInternal(eventCode, eventContent, raiseEventOptions, sendOptions);

        // The content and options are serialized at once, so callers may reuse them.
        private static bool RaiseEventInternal(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions);

        public static void RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null)
        {
            var filter = new Hashtable();
            if (viewId != 0) filter[(byte)0] = viewId;
            if (methodName != null)
            {
                int index = PhotonServerSettings.RpcList.IndexOf(methodName);
                if (index < 0) filter[(byte)3] = methodName;
                else filter[(byte)5] = (byte)index;
            }
            RaiseEventInternal(RpcEvent, filter, new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache, TargetActors = callersActorNumbers },
                SendOptions.SendReliable);
        }

        // Pairs of view id and new owner, sent to one actor (or to the others when none is named).
        private static void OwnershipUpdate(int[] viewOwnerPairs, int targetActor) =>
            RaiseEventInternal(OwnershipUpdateEvent, viewOwnerPairs,
                targetActor > 0 ? new RaiseEventOptions { TargetActors = new[] { targetActor } } : new RaiseEventOptions(), SendOptions.SendReliable);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RPC(PhotonView view, string methodName, RpcTarget target, Player player, bool encrypt, params object[] parameters)
        {
            if (!InRoom)
            {
                Debug.LogError("Photon: RPC " + methodName + " can't be sent outside a room.");
                return;
            }
            var rpc = new Hashtable { [(byte)0] = view.ViewID, [(byte)2] = ServerTimestamp };
            if (view.Prefix > 0) rpc[(byte)1] = (short)view.Prefix;
            int index = PhotonServerSettings.RpcList.IndexOf(methodName);
            if (index < 0) rpc[(byte)3] = methodName;
            else rpc[(byte)5] = (byte)index;
            if (parameters != null && parameters.Length > 0) rpc[(byte)4] = parameters;

            if (player != null)
            {
                if (player.IsLocal) ExecuteRpc(rpc, player);
                else RaiseEventInternal(RpcEvent, rpc, new RaiseEventOptions { TargetActors = new[] { player.ActorNumber } }, SendOptions.SendReliable);
                return;
            }
            if (target == RpcTarget.MasterClient && !IsMasterClient)
            {
                RaiseEventInternal(RpcEvent, rpc, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
                return;
            }
            bool buffered = target == RpcTarget.AllBuffered || target == RpcTarget.OthersBuffered;
            if (target != RpcTarget.MasterClient)
                RaiseEventInternal(RpcEvent, rpc, new RaiseEventOptions { CachingOption = buffered ? EventCaching.AddToRoomCache : EventCaching.DoNotCache },
                    SendOptions.SendReliable);
            // The sender runs its own copy at once, without a round trip.
            if (target != RpcTarget.Others && target != RpcTarget.OthersBuffered) ExecuteRpc(rpc, LocalPlayer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ExecuteRpc(Hashtable rpcData, Player sender)
        {
            if (rpcData == null || rpcData[(byte)0] is not int viewId) return;
            var view = PhotonView.Find(viewId);
            if (view == null)
            {
                Debug.LogWarning("Photon: received RPC for view " + viewId + ", which doesn't exist here.");
                return;
            }
            // An RPC sent for another level prefix is dropped.
            if (rpcData[(byte)1] is short prefix && prefix != view.Prefix) return;
            string name = rpcData[(byte)3] as string;
            if (name == null && rpcData[(byte)5] is byte index && index < PhotonServerSettings.RpcList.Count) name = PhotonServerSettings.RpcList[index];
            if (name == null) return;
            var args = rpcData[(byte)4] as object[] ?? Array.Empty<object>();
            var info = new PhotonMessageInfo(sender, rpcData[(byte)2] is int time ? time : 0, view);

            bool found = false;
            foreach (var behaviour in view.GetComponents<MonoBehaviour>())
            {
                foreach (var method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != name || !method.IsDefined(typeof(PunRPC), true)) continue;
                    var call = Arguments(method.GetParameters(), args, info);
                    if (call == null) continue;
                    found = true;
                    try
                    {
                        if (method.Invoke(behaviour, call) is IEnumerator routine) behaviour.StartCoroutine(routine);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException ?? e);
                    }
                    break;
                }
            }
            if (!found)
                Debug.LogError("Photon: view " + viewId + " (" + view.gameObject.name + ") has no [PunRPC] " + name + " taking " + args.Length + " argument(s).");
        }

        // Null when the arguments don't fit; a trailing PhotonMessageInfo parameter gets the info.
        private static object[] Arguments(ParameterInfo[] parameters, object[] args, PhotonMessageInfo info)
        {
            bool withInfo = parameters.Length == args.Length + 1 && parameters[args.Length].ParameterType == typeof(PhotonMessageInfo);
            if (parameters.Length != args.Length && !withInfo) return null;
            var call = new object[parameters.Length];
            for (int i = 0; i < args.Length; i++)
            {
                var type = parameters[i].ParameterType;
                object arg = args[i];
                // Enums travel as numbers.
                if (type.IsEnum && arg != null && !type.IsInstanceOfType(arg)) arg = Enum.ToObject(type, arg);
                if (arg == null ? type.IsValueType : !type.IsInstanceOfType(arg)) return null;
                call[i] = arg;
            }
            if (withInfo) call[args.Length] = info;
            return call;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Spawn(prefabName, position, rotation, group, data, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Spawn(prefabName, position, rotation, group, data, true);

        // Built here at once, and on the other clients (and later joiners) from the cached event, with the same view ids.
        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data, bool roomObject)
        {
            if (!InRoom || (roomObject && !IsMasterClient))
            {
                Debug.LogError("Photon: can't instantiate " + prefabName + (InRoom ? " as a room object unless master client." : " outside a room."));
                return null;
            }
            var go = Build(prefabName, position, rotation, roomObject ? 0 : LocalPlayer.ActorNumber, null);
            if (go == null) return null;
            var ids = go.GetComponentsInChildren<PhotonView>(true).Select(v => v.ViewID).ToArray();
            var content = new Hashtable
            {
                [(byte)0] = prefabName, [(byte)1] = position, [(byte)2] = rotation, [(byte)3] = group, [(byte)4] = ids,
                [(byte)6] = ServerTimestamp, [(byte)7] = ids[0]
            };
            if (data != null) content[(byte)5] = data;
            RaiseEventInternal(InstantiationEvent, content,
                new RaiseEventOptions { CachingOption = roomObject ? EventCaching.AddToRoomCacheGlobal : EventCaching.AddToRoomCache }, SendOptions.SendReliable);
            return go;
        }

        // Without ids, the views get fresh ones in the owner's range.
        private static GameObject Build(string prefabName, Vector3 position, Quaternion rotation, int owner, int[] ids)
        {
            // Unlike PUN, the views get no InstantiationData and no OnPhotonInstantiate callback
            // runs, so the data sent at key 5 goes unread here.
            var go = Prefabs.Make(prefabName);
            if (go == null) return null;
            go.transform.position = position;
            go.transform.rotation = rotation;
            var views = go.GetComponentsInChildren<PhotonView>(true);
            if (views.Length == 0 || (ids != null && ids.Length != views.Length))
            {
                Debug.LogError("Photon: prefab " + prefabName + " has " + views.Length + " PhotonView(s), " + (ids?.Length ?? 1) + " needed.");
                UnityEngine.Object.Destroy(go);
                return null;
            }
            for (int i = 0; i < views.Length; i++)
            {
                views[i].ViewID = ids?[i] ?? AllocateViewId(owner);
                views[i].OwnerActorNr = owner;
                views[i].InstantiationId = views[0].ViewID;
                views[i].isRuntimeInstantiated = true;
            }
            // As PUN's pool does, a prefab built inactive wakes only once its views have their ids.
            go.SetActive(true);
            return go;
        }

        private static int AllocateViewId(int owner)
        {
            LastViewSubId.TryGetValue(owner, out int sub);
            for (int tries = 1; tries < MAX_VIEW_IDS; tries++)
            {
                sub = sub % (MAX_VIEW_IDS - 1) + 1;
                int id = owner * MAX_VIEW_IDS + sub;
                if (PhotonView.Find(id) != null) continue;
                LastViewSubId[owner] = sub;
                return id;
            }
            throw new InvalidOperationException("Photon: no free view id left for actor " + owner);
        }

        /// <summary>Removes a network-instantiated object everywhere and from the room cache; any other object only here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            // An object with no PhotonView is simply destroyed here, while PUN logs an error and
            // leaves it in place.
            var view = targetGo.GetComponent<PhotonView>();
            if (view != null && view.isRuntimeInstantiated && InRoom)
            {
                if (!view.IsMine && !IsMasterClient)
                {
                    Debug.LogError("Photon: can't destroy " + targetGo.name + ", which belongs to actor " + view.OwnerActorNr + ".");
                    return;
                }
                removeFilter[keyByteSeven] = view.InstantiationId;
                ServerCleanOptions.CachingOption = EventCaching.RemoveFromRoomCache;
                RaiseEventInternal(InstantiationEvent, removeFilter, ServerCleanOptions, SendOptions.SendReliable);
                foreach (var child in targetGo.GetComponentsInChildren<PhotonView>(true)) RemoveBufferedRPCs(child.ViewID);
                RaiseEventInternal(DestroyEvent, new Hashtable { [(byte)0] = view.InstantiationId }, new RaiseEventOptions(), SendOptions.SendReliable);
            }
            DestroyLocally(targetGo);
        }

        private static void DestroyLocally(GameObject go)
        {
            foreach (var view in go.GetComponentsInChildren<PhotonView>(true)) view.Unregister();
            UnityEngine.Object.Destroy(go);
        }

        // Network-instantiated objects created by that actor.
        private static void DestroyPlayerObjects(int actor)
        {
            foreach (var view in PhotonView.All)
                if (view != null && view.isRuntimeInstantiated && view.ViewID == view.InstantiationId && view.CreatorActorNr == actor)
                    DestroyLocally(view.gameObject);
        }

        // Leaving a room takes every network-instantiated object with it.
        internal static void LeftRoomCleanup()
        {
            foreach (var view in PhotonView.All)
                if (view != null && view.isRuntimeInstantiated && view.ViewID == view.InstantiationId) DestroyLocally(view.gameObject);
        }

        // PUN's own events, after LoadBalancingClient.OnEvent let them through.
        private static void OnEvent(EventData photonEvent)
        {
            var data = photonEvent.CustomData as Hashtable;
            switch (photonEvent.Code)
            {
                case RpcEvent:
                    if (data != null) ExecuteRpc(data, CurrentRoom?.GetPlayer(photonEvent.Sender));
                    break;
                case InstantiationEvent:
                    if (data?[(byte)4] is int[] ids && PhotonView.Find(ids[0]) == null)
                        Build((string)data[(byte)0], (Vector3)data[(byte)1], (Quaternion)data[(byte)2], ids[0] < MAX_VIEW_IDS ? 0 : photonEvent.Sender, ids);
                    break;
                case DestroyEvent:
                    if (data?[(byte)0] is int viewId && PhotonView.Find(viewId) is PhotonView view) DestroyLocally(view.gameObject);
                    break;
                case DestroyPlayerEvent:
                    if (data?[(byte)0] is int actor) DestroyPlayerObjects(actor);
                    break;
                case OwnershipUpdateEvent:
                    if (photonEvent.CustomData is int[] pairs)
                        for (int i = 0; i + 1 < pairs.Length; i += 2)
                            if (PhotonView.Find(pairs[i]) is PhotonView owned) owned.OwnerActorNr = pairs[i + 1];
                    break;
                case KickEvent:
                    // A kick event from any sender makes this client leave here; PUN acts only
                    // when the sender is the master client and EnableCloseConnection is set.
                    LeaveRoom();
                    break;
                case EventCode.Leave:
                    // Always destroys the leaver's objects here; PUN does so only when the room's
                    // AutoCleanUp is on and the player has not just gone inactive.
                    DestroyPlayerObjects(photonEvent.Sender);
                    break;
            }
        }
    }
}
