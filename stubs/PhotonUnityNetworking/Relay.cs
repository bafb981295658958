// Stand-in for the Photon cloud's game server: a loopback TCP relay that holds rooms, actors, properties and the event cache.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.StandIn
{
    public sealed class Relay
    {
        private readonly object _gate = new object();
        private readonly TcpListener _listener;
        private readonly Thread _acceptor;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly List<Conn> _conns = new List<Conn>();
        private readonly Dictionary<string, Game> _games = new Dictionary<string, Game>();
        private volatile bool _stopped;

        public int Port { get; }

        private Relay(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _acceptor = new Thread(Accept) { IsBackground = true, Name = "Photon relay" };
            _acceptor.Start();
        }

        /// <summary>Listens on 127.0.0.1:port (0 picks a free port) and serves clients until Stop.</summary>
        public static Relay Start(int port) => new Relay(port);

        /// <summary>Blocks until the relay is stopped.</summary>
        public void Wait() => _acceptor.Join();

        public void Stop()
        {
            _stopped = true;
            _listener.Stop();
            lock (_gate)
            {
                foreach (var conn in _conns) conn.Tcp.Close();
            }
        }

        private void Accept()
        {
            while (!_stopped)
            {
                TcpClient tcp;
                try { tcp = _listener.AcceptTcpClient(); }
                catch (SocketException) { break; }
                catch (ObjectDisposedException) { break; }
                tcp.NoDelay = true;
                var conn = new Conn { Tcp = tcp };
                lock (_gate) _conns.Add(conn);
                new Thread(() => Serve(conn)) { IsBackground = true, Name = "Photon relay client" }.Start();
            }
        }

        private void Serve(Conn conn)
        {
            try
            {
                var stream = conn.Tcp.GetStream();
                byte[] frame;
                while ((frame = Wire.ReadFrame(stream)) != null)
                {
                    // The relay keeps players as actor numbers; it never needs their client-side objects.
                    var message = (object[])Wire.Deserialize(frame, actor => new Player(actor, false));
                    lock (_gate) Handle(conn, message);
                }
            }
            catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
            lock (_gate)
            {
                Leave(conn);
                _conns.Remove(conn);
            }
            conn.Tcp.Close();
        }

        private void Handle(Conn conn, object[] m)
        {
            byte op = (byte)m[0];
            switch (op)
            {
                case Ops.Connect:
                    conn.UserId = m[1] as string ?? Guid.NewGuid().ToString();
                    Respond(conn, op, 0, null, new Hashtable { [ParameterCode.UserId] = conn.UserId, [Ops.ServerTime] = Now });
                    break;
                case Ops.Create:
                case Ops.Join:
                case Ops.JoinOrCreate:
                case Ops.JoinRandomOrCreate:
                    Enter(conn, op, m);
                    break;
                case Ops.JoinLobby:
                    // The lobby lists the open, visible rooms' custom properties, by room name.
                    var listed = _games.Values.Where(g => g.Open && g.Visible).OrderBy(g => g.Name, StringComparer.Ordinal);
                    // Each entry holds only a room's stored custom properties, with no room name,
                    // player count or open, visible and max settings. Photon's lobby room list
                    // carries those, and of the custom properties it sends only the ones named for
                    // the lobby.
                    Respond(conn, op, 0, null, new Hashtable { [ParameterCode.GameList] = listed.Select(g => (object)g.Props).ToArray() });
                    break;
                case Ops.Leave:
                    Leave(conn);
                    Respond(conn, op, 0, null, new Hashtable());
                    break;
                case Ops.RaiseEvent:
                    if (conn.Game != null) Raise(conn, (byte)m[1], m[2], (byte)m[3], m[4] as int[], (byte)m[5]);
                    break;
                case OperationCode.SetProperties:
                    SetProperties(conn, (int)m[1], (Hashtable)m[2], m[3] as Hashtable);
                    break;
            }
        }

        private int Now => (int)_clock.ElapsedMilliseconds;

        // m: op, room name, max players, open, visible, publish user ids, joiner's properties.
        private void Enter(Conn conn, byte op, object[] m)
        {
            if (conn.Game != null) Leave(conn);
            string name = m[1] as string;
            _games.TryGetValue(name ?? "", out Game game);
            // A random join here takes the first open, visible room with space, with no filter.
            // Photon's random join can also require expected room properties and a maximum player
            // count.
            if (op == Ops.JoinRandomOrCreate)
                game = _games.Values.FirstOrDefault(g => g.Open && g.Visible && !g.Full);
            bool created = false;
            if (game == null && op != Ops.Join)
            {
                game = new Game
                {
                    Name = name ?? Guid.NewGuid().ToString(), Max = (int)m[2], Open = (bool)m[3], Visible = (bool)m[4],
                    PublishUserId = (bool)m[5]
                };
                _games[game.Name] = game;
                created = true;
            }
            else if (op == Ops.Create)
            {
                Respond(conn, op, ErrorCode.GameIdAlreadyExists, "A game with the specified id already exist.", new Hashtable());
                return;
            }
            short refusal = game == null ? ErrorCode.GameDoesNotExist : !game.Open ? ErrorCode.GameClosed
                : game.Full ? ErrorCode.GameFull : (short)0;
            if (refusal != 0)
            {
                Respond(conn, op, refusal, refusal == ErrorCode.GameDoesNotExist ? "Game does not exist" : refusal == ErrorCode.GameClosed ? "Game closed" : "Game full", new Hashtable());
                return;
            }

            var me = new Member { Conn = conn, Actor = ++game.LastActor, Props = new Hashtable() };
            Merge(me.Props, (Hashtable)m[6]);
            game.Members.Add(me);
            if (game.Master == 0) game.Master = me.Actor;
            conn.Game = game;
            conn.Me = me;

            var players = new Hashtable();
            foreach (var member in game.Members) players[member.Actor] = PropsOf(game, member);
            Respond(conn, op, 0, null, new Hashtable
            {
                [ParameterCode.ActorNr] = me.Actor, [ParameterCode.RoomName] = game.Name, [ParameterCode.GameProperties] = RoomProps(game),
                [ParameterCode.PlayerProperties] = players, [Ops.Created] = created
            });
            var actors = game.Members.Select(x => x.Actor).ToArray();
            foreach (var member in game.Members)
                SendEvent(member.Conn, EventCode.Join, new Hashtable
                {
                    [ParameterCode.ActorNr] = me.Actor, [ParameterCode.PlayerProperties] = PropsOf(game, me), [ParameterCode.ActorList] = actors
                });
            foreach (var cached in game.Cache)
                SendEvent(conn, cached.Code, new Hashtable { [ParameterCode.ActorNr] = cached.Sender, [ParameterCode.CustomEventContent] = cached.Content });
        }

        private void Leave(Conn conn)
        {
            var game = conn.Game;
            if (game == null) return;
            var me = conn.Me;
            conn.Game = null;
            conn.Me = null;
            game.Members.Remove(me);
            // A leaving actor's own cached events go with them, except those cached for the whole room.
            game.Cache.RemoveAll(c => c.Sender == me.Actor && !c.Global);
            if (game.Members.Count == 0)
            {
                _games.Remove(game.Name);
                return;
            }
            var leave = new Hashtable { [ParameterCode.ActorNr] = me.Actor };
            if (game.Master == me.Actor)
            {
                game.Master = game.Members.Min(x => x.Actor);
                leave[ParameterCode.MasterClientId] = game.Master;
            }
            foreach (var member in game.Members) SendEvent(member.Conn, EventCode.Leave, leave);
        }

        private void Raise(Conn conn, byte code, object content, byte receivers, int[] targets, byte caching)
        {
            var game = conn.Game;
            int sender = conn.Me.Actor;
            if (caching == (byte)EventCaching.RemoveFromRoomCache)
            {
                // Code 0 and no content match any event; targets limit the removal to those senders' events.
                game.Cache.RemoveAll(c => (code == 0 || c.Code == code) && (targets == null || targets.Contains(c.Sender))
                    && Matches(c.Content, content));
                return;
            }
            if (caching == (byte)EventCaching.AddToRoomCache || caching == (byte)EventCaching.AddToRoomCacheGlobal)
                game.Cache.Add(new Cached { Sender = sender, Code = code, Content = content, Global = caching == (byte)EventCaching.AddToRoomCacheGlobal });
            IEnumerable<Member> to = targets != null ? game.Members.Where(x => targets.Contains(x.Actor))
                : receivers == (byte)ReceiverGroup.All ? game.Members
                : receivers == (byte)ReceiverGroup.MasterClient ? game.Members.Where(x => x.Actor == game.Master)
                : game.Members.Where(x => x.Actor != sender);
            var parameters = new Hashtable { [ParameterCode.ActorNr] = sender, [ParameterCode.CustomEventContent] = content };
            foreach (var member in to.ToList()) SendEvent(member.Conn, code, parameters);
        }

        private static bool Matches(object cached, object filter)
        {
            if (filter == null) return true;
            if (filter is Hashtable keys)
                return cached is Hashtable values && keys.All(k => values.ContainsKey(k.Key) && Equals(values[k.Key], k.Value));
            return Equals(cached, filter);
        }

        // Target 0 is the room, any other number an actor. Expected values must all match the current ones.
        private void SetProperties(Conn conn, int target, Hashtable props, Hashtable expected)
        {
            var game = conn.Game;
            var member = target == 0 ? null : game?.Members.FirstOrDefault(x => x.Actor == target);
            if (game == null || (target != 0 && member == null))
            {
                Respond(conn, OperationCode.SetProperties, ErrorCode.OperationInvalid, "No such room or actor", new Hashtable());
                return;
            }
            var current = target == 0 ? RoomProps(game) : member.Props;
            var mismatch = expected?.FirstOrDefault(e => !Equals(current[e.Key], e.Value));
            if (mismatch?.Key != null)
            {
                Respond(conn, OperationCode.SetProperties, ErrorCode.OperationInvalid,
                    "CAS update failed: property='" + mismatch.Value.Key + "' has value='" + current[mismatch.Value.Key] + "'", new Hashtable());
                return;
            }
            if (target == 0 && props[GamePropertyKey.MasterClientId] is int master && game.Members.All(x => x.Actor != master))
            {
                Respond(conn, OperationCode.SetProperties, ErrorCode.OperationInvalid, "New master client is not in the room", new Hashtable());
                return;
            }
            if (target != 0) Merge(member.Props, props);
            else
            {
                foreach (var pair in props)
                {
                    if (Equals(pair.Key, GamePropertyKey.IsOpen)) game.Open = (bool)pair.Value;
                    else if (Equals(pair.Key, GamePropertyKey.IsVisible)) game.Visible = (bool)pair.Value;
                    else if (Equals(pair.Key, GamePropertyKey.MaxPlayers)) game.Max = Convert.ToInt32(pair.Value);
                    else if (Equals(pair.Key, GamePropertyKey.MasterClientId)) game.Master = (int)pair.Value;
                }
                Merge(game.Props, props);
            }
            Respond(conn, OperationCode.SetProperties, 0, null, new Hashtable());
            var changed = new Hashtable
            {
                [ParameterCode.ActorNr] = conn.Me.Actor, [ParameterCode.TargetActorNr] = target, [ParameterCode.Properties] = props
            };
            foreach (var x in game.Members) SendEvent(x.Conn, EventCode.PropertiesChanged, changed);
        }

        // Custom properties have string keys; byte keys are the room's or actor's own settings, of which an actor keeps its name.
        private static void Merge(Hashtable into, Hashtable changes)
        {
            foreach (var pair in changes)
            {
                if (pair.Key is not string && !Equals(pair.Key, ActorKey.NickName)) continue;
                if (pair.Value == null) into.Remove(pair.Key);
                else into[pair.Key] = pair.Value;
            }
        }

        private static Hashtable RoomProps(Game game) => new Hashtable(game.Props)
        {
            [GamePropertyKey.IsOpen] = game.Open, [GamePropertyKey.IsVisible] = game.Visible, [GamePropertyKey.MaxPlayers] = game.Max,
            [GamePropertyKey.MasterClientId] = game.Master
        };

        private static Hashtable PropsOf(Game game, Member member)
        {
            var props = new Hashtable(member.Props);
            if (game.PublishUserId) props[ActorKey.UserId] = member.Conn.UserId;
            return props;
        }

        private void Respond(Conn conn, byte op, short code, string message, Hashtable parameters) =>
            Send(conn, new object[] { Ops.Response, op, code, message, parameters });

        private void SendEvent(Conn conn, byte code, Hashtable parameters) => Send(conn, new object[] { Ops.Event, code, parameters });

        private static void Send(Conn conn, object[] message)
        {
            // A client whose socket failed is dropped by its own reader thread.
            try { Wire.WriteFrame(conn.Tcp.GetStream(), Wire.Serialize(message)); }
            catch (Exception) { }
        }

        private sealed class Conn
        {
            internal TcpClient Tcp;
            internal string UserId;
            internal Game Game;
            internal Member Me;
        }

        private sealed class Member
        {
            internal Conn Conn;
            internal int Actor;
            internal Hashtable Props;
        }

        private sealed class Game
        {
            internal string Name;
            internal int LastActor, Master, Max;
            internal bool Open, Visible, PublishUserId;
            internal readonly List<Member> Members = new List<Member>();
            internal readonly Hashtable Props = new Hashtable();
            internal readonly List<Cached> Cache = new List<Cached>();
            internal bool Full => Max > 0 && Members.Count >= Max;
        }

        private sealed class Cached
        {
            internal int Sender;
            internal byte Code;
            internal object Content;
            internal bool Global;
        }
    }
}
