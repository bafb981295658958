// Stand-in for ExitGames.Client.Photon's messages and protocol types: events, operation responses, send options, serializers.
using System.Collections.Generic;
using Photon.StandIn;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public readonly Dictionary<byte, object> Parameters = new Dictionary<byte, object>();

        public object this[byte key]
        {
            get => Parameters.TryGetValue(key, out var value) ? value : null;
            set => Parameters[key] = value;
        }

        // The acting actor's number; -1 when the event names none.
        public int Sender => this[global::Photon.Realtime.ParameterCode.ActorNr] is int actor ? actor : -1;

        public object CustomData => this[global::Photon.Realtime.ParameterCode.CustomEventContent];
    }

    public class OperationResponse
    {
        public byte OperationCode;
        public short ReturnCode;
        public string DebugMessage;
        internal Dictionary<byte, object> Parameters = new Dictionary<byte, object>();

        internal object this[byte key] => Parameters.TryGetValue(key, out var value) ? value : null;
    }

    public struct SendOptions
    {
        /// <summary>
        /// Has no fields here, unlike Photon's SendOptions, whose SendReliable sets Reliability to
        /// true.
        /// </summary>
        public static readonly SendOptions SendReliable = new SendOptions();
    }

    public enum SerializationProtocol
    {
        GpBinaryV16, GpBinaryV18
    }

    public abstract class IProtocol
    {
        public abstract byte[] Serialize(object obj);
    }

    /// <summary>
    /// Same serializer as Protocol18 here; Photon's two classes write different binary formats.
    /// </summary>
    public class Protocol16 : IProtocol
    {
        public override byte[] Serialize(object obj) => Wire.Serialize(obj);
    }

    public class Protocol18 : IProtocol
    {
        public override byte[] Serialize(object obj) => Wire.Serialize(obj);
    }
}
