using System;
using System.Collections.Generic;
using System.Linq;

using LateJoinPlus.Core;

using ExitGames.Client.Photon;

using HarmonyLib;

using MenuLib;

using MenuLib.MonoBehaviors;

using Photon.Pun;

using Photon.Realtime;

using UnityEngine;

namespace LateJoinPlus.Moderation {
    // Give a colour to Host and Mod names, or to a player's by steam id. The host's picks are kept in a
    // file and put in one room property, so everyone in the room sees the same colours.
    internal static class NameColors
    {
        private const string RoomKey = "ljp.nc";               // one room property for the whole room
        private const string File = "name-colors.txt";

        internal const string HostKey = "@host";
        internal const string ModKey  = "@mod";

        private static Dictionary<string, string> _mine;       // key → hex, yours
        private static string _seen;                           // the room's copy of the above, unparsed
        private static float _nextPublish;

        private static Dictionary<string, string> Mine
        {
            get
            {
                if (_mine == null)
                {
                    _mine = new Dictionary<string, string>();
                    foreach (var f in Store.Read(File) ?? new List<string[]>())
                    {
                        // Only entries whose colour is exactly six characters are kept. A later
                        // line with the same key replaces an earlier one.
                        if (f.Length >= 2 && f[1].Length == 6) _mine[f[0]] = f[1];
                    }
                }
                return _mine;
            }
        }

        // The name of the colour `key` has chosen, as the Mods window shows it.
        internal static string NameFor(string key)
        {
            // A null key is looked up as "" and so gives "Default".
            if (!Mine.TryGetValue(key ?? "", out var hex)) return "Default";
            // A hex not in the palette gives a default tuple whose name is null, so it shows as
            // "Default".
            return Palette.FirstOrDefault(p => p.Item2 == hex).Item1 ?? "Default";
        }

        // Pick a colour for `key`; "Default" (or a name not in the palette) goes back to the game's own.
        internal static void Set(string key, string paletteName)
        {
            if (string.IsNullOrEmpty(key)) return;

            // An unknown name yields a null hex, read as "", so it clears the pick just as
            // "Default" does.
            var hex = Palette.FirstOrDefault(p => p.Item1 == paletteName).Item2 ?? "";
            if (hex.Length == 0) Mine.Remove(key);             // back to the game's own colour
            else Mine[key] = hex;

            // The whole map is rewritten each time.
            Store.Write(File, Mine.Select(kv => Store.Line(kv.Key, kv.Value)), "Name colours you picked (LateJoinPlus).");
            Publish();                                         // to the room at once, if we're the host
        }

        // In one room property so a client only downloads this map and not the host's config.
        private static string Wire()
        {
            // For example, "@host=ffd84a;@mod=5fd7ff".
            return string.Join(";", Mine.Select(kv => kv.Key + "=" + kv.Value));
        }

        internal static void Publish()
        {
            var room = PhotonNetwork.CurrentRoom;
            // Only the master client writes the room property.
            if (room == null || !PhotonNetwork.IsMasterClient) return;
            string wire = Wire();
            string current = room.CustomProperties.TryGetValue(RoomKey, out var v) ? v as string ?? "" : "";
            if (current == wire) return;                       // don't re-send an unchanged picture
            room.SetCustomProperties(new Hashtable { { RoomKey, wire } });
        }

        // The host keeps the room's copy up to date, checking every five seconds.
        internal static void Tick()
        {
            // Re-publishes every 5 s, so a client that has just become master puts its own picks
            // up within that time.
            if (PhotonNetwork.IsMasterClient && Time.unscaledTime >= _nextPublish)
            {
                _nextPublish = Time.unscaledTime + 5f;
                Publish();
            }
        }

        // ---- the colour for an actor ---------------------------------------------------------

        private static readonly Dictionary<string, Color> Current = new Dictionary<string, Color>();

        private static void Refresh()
        {
            string wire = PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties
                              .TryGetValue(RoomKey, out var v) ? v as string ?? "" : "";
            // Parsed only when the property string changes. _seen starts null, so the first call
            // always parses, even an empty string.
            if (wire == _seen) return;
            _seen = wire;
            Current.Clear();
            foreach (string part in wire.Split(new[] { ';' }))
            {
                int eq = part.IndexOf('=');
                // This skips parts without '=' or with an empty key, including the single empty
                // part from an empty string.
                if (eq <= 0) continue;
                // Values that don't parse as a colour are dropped.
                if (ColorUtility.TryParseHtmlString("#" + part.Substring(eq + 1), out var c))
                    Current[part.Substring(0, eq)] = c;
            }
        }

        // The colours to choose from; "Default" is the game's own.
        internal static readonly (string, string)[] Palette =
        {
            ("Default", ""),
            ("Gold", "ffd84a"), ("Cyan", "5fd7ff"), ("Green", "5ee07a"), ("Orange", "ffaa33"),
            ("Red", "ff5a5a"), ("Pink", "ff7ad9"), ("Purple", "b48cff"), ("Blue", "6b9bff"),
            ("White", "ffffff"),
        };

        // The colour to put on `actor`'s name, if they aren't to be the game's own.
        internal static bool For(int actor, out Color colour)
        {
            colour = Color.white;
            // No colours when the setting is off, outside a room, or when the permission-sharing
            // mod is installed.
            if (!ModConfig.ShowNameColors.Value || !PhotonNetwork.InRoom || Hub.SharePermissionsInstalled) return false;
            Refresh();
            if (Current.Count == 0) return false;

            string steamId = Guard.Guard.SteamIdOf(actor);
            // A colour picked for the steam id comes before the Host colour, and the Host colour
            // before the Mod colour.
            if (steamId != null && Current.TryGetValue(steamId, out colour)) return true;

            var p = PhotonNetwork.CurrentRoom.GetPlayer(actor);
            if (p != null && p.IsMasterClient && Current.TryGetValue(HostKey, out colour)) return true;
            return Hub.IsModerator(actor) && Current.TryGetValue(ModKey, out colour);
        }
    }
}
