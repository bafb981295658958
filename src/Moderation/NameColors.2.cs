using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using ExitGames.Client.Photon;
using LateJoinPlus.Core;
using UnityEngine;

namespace LateJoinPlus.Moderation;

/// <summary>
/// Whose nameplate is what colour. A fixed palette, saved per key in name-colors.txt.
///
/// Colours travel in one room property, republished by the master client every few seconds: everyone's
/// picks, as "steamid=rrggbb" pairs plus the two reserved keys for the host and the moderators. Colours
/// are off when the setting is off or the SharePermissions extension is present.
/// </summary>
internal static class NameColors
{
    /// <summary>The palette, a name and an hex colour (no "#").</summary>
    internal static readonly (string Name, string Hex)[] Palette =
    {
        ("Default", ""),        // off this person's plate, back to the game's own
        ("Gold", "ffd84a"),
        ("Cyan", "5fd7ff"),
        ("Green", "5ee07a"),
        ("Orange", "ffaa33"),
        ("Red", "ff5a5a"),
        ("Pink", "ff7ad9"),
        ("Purple", "b48cff"),
        ("Blue", "6b9bff"),
        ("White", "ffffff"),
    };

    internal const string HostKey = "@host";
    internal const string ModKey = "@mod";
    private const string RoomKey = "ljp.nc";

    /// <summary>The picks, from name-colors.txt: "steamid=rrggbb".</summary>
    private static Dictionary<string, string> _mine;
    private const string File = "name-colors.txt";

    private static Dictionary<string, string> Mine
    {
        get
        {
            if (_mine == null)
            {
                _mine = new Dictionary<string, string>();
                // Lines whose colour is not exactly six characters are dropped, so a damaged file
                // leaves those keys uncoloured.
                foreach (string[] fields in Store.Read(File) ?? new System.Collections.Generic.List<string[]>())
                {
                    if (fields.Length >= 2 && fields[1].Length == 6)
                        _mine[fields[0]] = fields[1];
                }
            }
            return _mine;
        }
    }

    /// <summary>The palette's name for whatever colour a key currently has (for a dropdown), "Default" for none.</summary>
    internal static string NameFor(string key)
    {
        // An unknown hex finds no palette entry; the default tuple has a null name, which falls
        // back to "Default".
        return Mine.TryGetValue(key ?? "", out string hex) ? Palette.FirstOrDefault(p => p.Hex == hex).Name ?? "Default" : "Default";
    }

    /// <summary>Set (paletteName "Default" or anything unknown clears it).</summary>
    internal static void Set(string key, string paletteName)
    {
        if (string.IsNullOrEmpty(key))
            return;
        // An unknown name gives a default tuple with a null Hex, so the key is removed just as
        // with "Default".
        string hex = Palette.FirstOrDefault(p => p.Name == paletteName).Hex ?? "";
        if (hex.Length == 0)
            Mine.Remove(key);
        else
            Mine[key] = hex;
        Store.Write(File, Mine.Select(kv => Store.Line(kv.Key, kv.Value)), "Name colours you picked (LateJoinPlus).");
        // Does nothing on anyone but the master client, so only the master's picks reach the room.
        Publish();
    }

    /// <summary>Master: the whole room-property value now, e.g. "id=ff5a5a;@mod=6b9bff".</summary>
    private static string Wire()
    {
        return string.Join(";", Mine.Select(kv => kv.Key + "=" + kv.Value));
    }

    internal static void Publish()
    {
        Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
        if (room == null || !PhotonNetwork.IsMasterClient)
            return;
        string now = Wire();
        string had = room.CustomProperties.TryGetValue(RoomKey, out object had0) ? had0 as string ?? "" : "";
        // Only sends when the value changed, so the 5 s Tick does not flood the room with property
        // updates.
        if (had != now)
            room.SetCustomProperties(new Hashtable { { RoomKey, now } });
    }

    private static float _nextPublish;

    /// <summary>Master client, every 5 s: the colours published again if they changed.</summary>
    internal static void Tick()
    {
        if (PhotonNetwork.IsMasterClient && Time.unscaledTime >= _nextPublish)
        {
            _nextPublish = Time.unscaledTime + 5f;
            Publish();
        }
    }

    private static readonly Dictionary<string, Color> Current = new Dictionary<string, Color>();
    private static string _seen;

    private static void Refresh()
    {
        string now = PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object v) ? v as string ?? "" : "";
        // Re-parses only when the property string changes, because For runs for every nameplate.
        if (now == _seen)
            return;
        _seen = now;
        Current.Clear();
        foreach (string entry in now.Split(';'))
        {
            int cut = entry.IndexOf('=');
            // Entries with no key or with an unparseable colour are skipped instead of failing the
            // whole list.
            if (cut > 0 && ColorUtility.TryParseHtmlString("#" + entry.Substring(cut + 1), out Color colour))
                Current[entry.Substring(0, cut)] = colour;
        }
    }

    /// <summary>The nameplate colour for this player, by steam id first, then host, then moderator.</summary>
    internal static bool For(int actor, out Color colour)
    {
        colour = Color.white;
        if (!ModConfig.ShowNameColors.Value || !PhotonNetwork.InRoom || Hub.SharePermissionsInstalled)
            return false;
        Refresh();
        if (Current.Count == 0)
            return false;
        string id = Guard.Guard.SteamIdOf(actor);
        // A player's own pick beats the host and moderator keys.
        if (id != null && Current.TryGetValue(id, out colour))
            return true;
        Photon.Realtime.Player p = PhotonNetwork.CurrentRoom.GetPlayer(actor);
        if (p != null && p.IsMasterClient && Current.TryGetValue(HostKey, out colour))
            return true;
        return Hub.IsModerator(actor) && Current.TryGetValue(ModKey, out colour);
    }
}
