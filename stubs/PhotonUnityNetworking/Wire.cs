// Stand-in for Photon's binary serialization and message framing: the small format the relay and its clients speak.
using System;
using System.Collections;
using System.IO;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.StandIn
{
    internal static class Wire
    {
        private enum Tag : byte
        {
            Null, Bool, Byte, Short, Int, Long, Float, Double, String, Bytes, Ints, Strings, Objects, Hashtable,
            Vector2, Vector3, Quaternion, Player
        }

        internal static byte[] Serialize(object value)
        {
            var stream = new MemoryStream();
            using (var w = new BinaryWriter(stream, Encoding.UTF8)) Write(w, value);
            return stream.ToArray();
        }

        internal static object Deserialize(byte[] data, Func<int, Player> player)
        {
            using var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
            return Read(r, player);
        }

        private static void Write(BinaryWriter w, object value)
        {
            // Enums travel as their underlying number, as Photon sends them.
            if (value is Enum) value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            switch (value)
            {
                case null: w.Write((byte)Tag.Null); break;
                case bool b: w.Write((byte)Tag.Bool); w.Write(b); break;
                case byte b: w.Write((byte)Tag.Byte); w.Write(b); break;
                case short s: w.Write((byte)Tag.Short); w.Write(s); break;
                case int i: w.Write((byte)Tag.Int); w.Write(i); break;
                case long l: w.Write((byte)Tag.Long); w.Write(l); break;
                case float f: w.Write((byte)Tag.Float); w.Write(f); break;
                case double d: w.Write((byte)Tag.Double); w.Write(d); break;
                case string s: w.Write((byte)Tag.String); w.Write(s); break;
                case byte[] bytes: w.Write((byte)Tag.Bytes); w.Write(bytes.Length); w.Write(bytes); break;
                case int[] ints:
                    w.Write((byte)Tag.Ints); w.Write(ints.Length);
                    foreach (int i in ints) w.Write(i);
                    break;
                case string[] strings:
                    w.Write((byte)Tag.Strings); w.Write(strings.Length);
                    foreach (string s in strings) Write(w, s);
                    break;
                case object[] items:
                    w.Write((byte)Tag.Objects); w.Write(items.Length);
                    foreach (object item in items) Write(w, item);
                    break;
                // Every dictionary, typed or not, comes back from Read as a Photon Hashtable.
                // Photon's own serializer returns a typed Dictionary as that same Dictionary type.
                case IDictionary map:
                    w.Write((byte)Tag.Hashtable); w.Write(map.Count);
                    foreach (DictionaryEntry entry in map) { Write(w, entry.Key); Write(w, entry.Value); }
                    break;
                // Photon sends Vector2, Vector3, Quaternion and Player as custom types that PUN
                // registers. Here they are built into the format.
                case Vector2 v: w.Write((byte)Tag.Vector2); w.Write(v.x); w.Write(v.y); break;
                case Vector3 v: w.Write((byte)Tag.Vector3); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                case Quaternion q: w.Write((byte)Tag.Quaternion); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); break;
                case Player p: w.Write((byte)Tag.Player); w.Write(p.ActorNumber); break;
                // Arrays of any element type not listed above, such as float[], throw here.
                // Photon's own serializer handles arrays of the types it supports.
                default: throw new NotSupportedException("Photon can't serialize a " + value.GetType().FullName);
            }
        }

        private static object Read(BinaryReader r, Func<int, Player> player)
        {
            switch ((Tag)r.ReadByte())
            {
                case Tag.Null: return null;
                case Tag.Bool: return r.ReadBoolean();
                case Tag.Byte: return r.ReadByte();
                case Tag.Short: return r.ReadInt16();
                case Tag.Int: return r.ReadInt32();
                case Tag.Long: return r.ReadInt64();
                case Tag.Float: return r.ReadSingle();
                case Tag.Double: return r.ReadDouble();
                case Tag.String: return r.ReadString();
                case Tag.Bytes: return r.ReadBytes(r.ReadInt32());
                case Tag.Ints:
                {
                    var ints = new int[r.ReadInt32()];
                    for (int i = 0; i < ints.Length; i++) ints[i] = r.ReadInt32();
                    return ints;
                }
                case Tag.Strings:
                {
                    var strings = new string[r.ReadInt32()];
                    for (int i = 0; i < strings.Length; i++) strings[i] = (string)Read(r, player);
                    return strings;
                }
                case Tag.Objects:
                {
                    var items = new object[r.ReadInt32()];
                    for (int i = 0; i < items.Length; i++) items[i] = Read(r, player);
                    return items;
                }
                case Tag.Hashtable:
                {
                    var map = new Hashtable();
                    for (int i = r.ReadInt32(); i > 0; i--) map[Read(r, player)] = Read(r, player);
                    return map;
                }
                case Tag.Vector2: return new Vector2(r.ReadSingle(), r.ReadSingle());
                case Tag.Vector3: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case Tag.Quaternion: return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case Tag.Player: return player(r.ReadInt32());
                default: throw new InvalidDataException("Unknown Photon type tag");
            }
        }

        // A frame is a 4-byte length followed by one serialized value.
        internal static void WriteFrame(Stream stream, byte[] payload)
        {
            var frame = new byte[4 + payload.Length];
            BitConverter.TryWriteBytes(frame.AsSpan(0, 4), payload.Length);
            payload.CopyTo(frame, 4);
            stream.Write(frame, 0, frame.Length);
        }

        // Null when the other side closed the connection.
        internal static byte[] ReadFrame(Stream stream)
        {
            var head = new byte[4];
            if (!Fill(stream, head)) return null;
            var payload = new byte[BitConverter.ToInt32(head, 0)];
            return Fill(stream, payload) ? payload : null;
        }

        private static bool Fill(Stream stream, byte[] buffer)
        {
            for (int at = 0; at < buffer.Length;)
            {
                int n = stream.Read(buffer, at, buffer.Length - at);
                if (n <= 0) return false;
                at += n;
            }
            return true;
        }
    }
}
