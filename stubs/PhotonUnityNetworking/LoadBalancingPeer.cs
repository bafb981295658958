// Stand-in for Photon's LoadBalancingPeer: the client's connection to the relay, with a reader thread and an outgoing queue.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.StandIn;

namespace Photon.Realtime
{
    public class LoadBalancingPeer
    {
        // An empty frame in the incoming queue marks the end of its connection.
        private static readonly byte[] Closed = Array.Empty<byte>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Queue<byte[]> _outgoing = new Queue<byte[]>();
        private ConcurrentQueue<byte[]> _incoming = new ConcurrentQueue<byte[]>();
        private TcpClient _tcp;

        public int ByteCountCurrentDispatch { get; internal set; }

        public int QueuedOutgoingCommands => _outgoing.Count;

        /// <summary>
        /// Always GpBinaryV18 and read-only here, unlike Photon's PhotonPeer, where
        /// SerializationProtocolType can be set.
        /// </summary>
        public SerializationProtocol SerializationProtocolType => SerializationProtocol.GpBinaryV18;

        internal int LocalTime => (int)_clock.ElapsedMilliseconds;

        internal void Connect(string address)
        {
            int colon = address.LastIndexOf(':');
            _tcp = new TcpClient(address.Substring(0, colon), int.Parse(address.Substring(colon + 1))) { NoDelay = true };
            var stream = _tcp.GetStream();
            var incoming = _incoming = new ConcurrentQueue<byte[]>();
            new Thread(() => Receive(stream, incoming)) { IsBackground = true, Name = "Photon client reader" }.Start();
        }

        private static void Receive(Stream stream, ConcurrentQueue<byte[]> incoming)
        {
            try
            {
                byte[] frame;
                while ((frame = Wire.ReadFrame(stream)) != null) incoming.Enqueue(frame);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            incoming.Enqueue(Closed);
        }

        internal void Send(params object[] message)
        {
            if (_tcp != null) _outgoing.Enqueue(Wire.Serialize(message));
        }

        internal void SendOutgoing()
        {
            while (_tcp != null && _outgoing.Count > 0)
            {
                try { Wire.WriteFrame(_tcp.GetStream(), _outgoing.Dequeue()); }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { _outgoing.Clear(); }
            }
        }

        // False when nothing waits; a null frame means the connection ended.
        internal bool TryReceive(out byte[] frame)
        {
            if (!_incoming.TryDequeue(out frame)) return false;
            if (frame.Length == 0) frame = null;
            return true;
        }

        public void Disconnect()
        {
            _tcp?.Close();
            _tcp = null;
            _outgoing.Clear();
            _incoming = new ConcurrentQueue<byte[]>();
        }

        public void StopThread() => Disconnect();
    }
}
