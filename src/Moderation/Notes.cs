/*
 * Stores short notes about players in a file that is loaded lazily and rewritten after each add or
 * remove. Clean is the shared sanitiser for free text and is also used for names and history
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LateJoinPlus.Moderation;

internal sealed class Note
{
    internal string Id;
    internal string SteamId;
    internal string Name;
    internal string Text;
    internal string Author;
    internal string AuthorSteamId;
    internal long Time;

    internal string Wire() => Store.Line(Id, SteamId, Name, Text, Author, AuthorSteamId, Time);

    /// <summary>
    /// The counterpart of Wire. It needs at least seven tab-separated fields and otherwise returns
    /// null.
    /// </summary>
    internal static Note Parse(string line)
    {
        var f = Store.Fields(line);
        if (f.Length < 7) return null;
        return new Note { Id = f[0], SteamId = f[1], Name = f[2], Text = f[3], Author = f[4], AuthorSteamId = f[5], Time = Store.ToLong(f[6]) };
    }
}

/// Short notes about players. They last until someone deletes them; each keeps the player's
/// name, so it stays readable after they leave.
internal static class Notes
{
    private const string File = "notes.txt";
    internal const int MaxLength = 200;

    private static List<Note> _all;
    internal static List<Note> All
    {
        get
        {
            if (_all == null)
            {
                _all = new List<Note>();
                foreach (var f in Store.Read(File) ?? new List<string[]>())
                {
                    // Store.Read has already split each row, so its fields are escaped and joined
                    // back with tabs to give Note.Parse the single line it expects.
                    var note = Note.Parse(string.Join("\t", f.Select(Store.Escape)));
                    if (note != null) _all.Add(note);
                }
            }
            return _all;
        }
    }

    internal static List<Note> For(string steamId)
        => All.Where(n => n.SteamId == steamId).OrderBy(n => n.Time).ToList();

    internal static Note Add(string steamId, string name, string text, string author, string authorSteamId, long time = 0)
    {
        text = Clean(text, MaxLength);
        // Text that is empty after cleaning, such as only spaces, adds nothing and returns null.
        if (string.IsNullOrEmpty(steamId) || text.Length == 0) return null;
        var note = new Note
        {
            Id = System.Guid.NewGuid().ToString("N").Substring(0, 10),
            SteamId = steamId, Name = Clean(name, 40), Text = text,
            Author = Clean(author, 40), AuthorSteamId = authorSteamId ?? "",
            Time = time > 0 ? time : Store.Now
        };
        All.Add(note);
        Save();
        return note;
    }

    internal static Note Remove(string id)
    {
        var n = All.FirstOrDefault(x => x.Id == id);
        if (n != null) { All.Remove(n); Save(); }
        return n;
    }

    private static void Save() => Store.Write(File, All.Select(n => n.Wire()), "Notes about players (LateJoinPlus).");

    internal static string Clean(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Line breaks and tabs become spaces so a value stays one field on one line, and angle
        // brackets become look-alikes so text can't form rich-text tags. After trimming, a
        // 50-character name cleaned with max 40 keeps its first 40.
        s = s.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ').Replace("<", "‹").Replace(">", "›").Trim();
        return s.Length <= max ? s : s.Substring(0, max);
    }
}
