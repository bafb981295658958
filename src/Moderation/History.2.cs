using System.Collections.Generic;
using System.IO;
using System.Linq;
using LateJoinPlus.Core;

namespace LateJoinPlus.Moderation;

internal sealed class HistoryEntry
{
    internal long Time;
    internal HistoryKind Kind;
    internal string By;
    internal string BySteamId;
    internal string Target;
    internal string TargetSteamId;
    internal string Detail;

    internal string Wire() => Store.Line(Time, (int)Kind, By, BySteamId, Target, TargetSteamId, Detail);

    internal static HistoryEntry Parse(string[] f)
    {
        if (f.Length < 7) return null;
        var kind = Store.ToInt(f[1]);
        // Kinds outside 0 to 17, the range Title covers, drop the line.
        if (kind < 0 || kind > 17) return null;
        return new HistoryEntry { Time = Store.ToLong(f[0]), Kind = (HistoryKind)kind, By = f[2], BySteamId = f[3], Target = f[4], TargetSteamId = f[5], Detail = f[6] };
    }

    internal string Title() => Kind switch
    {
        HistoryKind.Kick => "Kicked",
        HistoryKind.Ban => "Banned",
        HistoryKind.Block => "Blocked",
        HistoryKind.Unblock => "Unblocked",
        HistoryKind.BlockEnded => "Block ended",
        HistoryKind.Promote => "Made moderator",
        HistoryKind.Revoke => "Moderator removed",
        HistoryKind.Permissions => "Permissions changed",
        HistoryKind.Protect => "Protected",
        HistoryKind.Unprotect => "Unprotected",
        HistoryKind.NoteAdded => "Note added",
        HistoryKind.NoteDeleted => "Note deleted",
        HistoryKind.LobbyGuard => "Lobby Guard",
        HistoryKind.Call => "Call",
        HistoryKind.Run => "Run",
        HistoryKind.Admin => "Admin",
        HistoryKind.Imported => "Imported",
        _ => "Refused"
    };

    internal string Colour() => Kind switch
    {
        HistoryKind.Ban or HistoryKind.Block or HistoryKind.LobbyGuard => "#ff5a5a",
        HistoryKind.Kick or HistoryKind.Revoke or HistoryKind.Refused => "#ffaa33",
        HistoryKind.Unblock or HistoryKind.BlockEnded or HistoryKind.Promote or HistoryKind.Protect => "#5ee07a",
        HistoryKind.Imported => "#9aa4ad",
        _ => "#7ec8ff"
    };

    internal string Group() => Kind switch
    {
        HistoryKind.Kick or HistoryKind.Ban or HistoryKind.Block or HistoryKind.Unblock or HistoryKind.BlockEnded or HistoryKind.Refused => "Removals",
        HistoryKind.Promote or HistoryKind.Revoke or HistoryKind.Permissions or HistoryKind.Protect or HistoryKind.Unprotect => "Moderators",
        HistoryKind.NoteAdded or HistoryKind.NoteDeleted => "Notes",
        HistoryKind.Call => "Calls",
        HistoryKind.Run or HistoryKind.Admin => "Moderators",
        HistoryKind.Imported => "Imported",
        _ => "Lobby Guard"
    };
}

/// The moderation log. A host keeps it on disk; everyone else holds a copy received from the
/// host, which is cleared on leaving a lobby.
internal static class History
{
    private const string File = "history.txt";
    /// <summary>
    /// Logs keep the newest 3000 entries, and older ones are removed from the front.
    /// </summary>
    private const int Keep = 3000;
    /// The most of a host's recent history sent to a moderator when they come in.
    internal const int SentOnArrival = 300;

    private static readonly List<HistoryEntry> FromHost = new List<HistoryEntry>();
    private static List<HistoryEntry> _host;

    /// The host's own log (read when it is asked for); an admin's is only a copy.
    internal static List<HistoryEntry> Hosted
    {
        get
        {
            if (_host == null)
            {
                _host = new List<HistoryEntry>();
                foreach (var f in Store.Read(File) ?? new List<string[]>())
                {
                    var e = HistoryEntry.Parse(f);
                    if (e != null) _host.Add(e);
                }
            }
            return _host;
        }
    }
    internal static List<HistoryEntry> Visible(bool hosting) => hosting ? Hosted : FromHost;

    /// While set, new entries are not written to disk.
    internal static bool NoSave;

    /// Every entry carries who by, on whom, and what. It goes into the host's log and, unless
    /// share is false, is sent to the moderators.
    internal static HistoryEntry Add(HistoryKind kind, string by, string bySteamId, string target, string targetSteamId, string detail, bool share = true)
    {
        var e = new HistoryEntry
        {
            Time = Store.Now, Kind = kind,
            By = Notes.Clean(by, 40), BySteamId = bySteamId ?? "",
            Target = Notes.Clean(target, 40), TargetSteamId = targetSteamId ?? "",
            Detail = Notes.Clean(detail, 200)
        };
        // Added even when NoSave is set, so the entry still shows for this session.
        Hosted.Add(e);
        // The local log line is written even for an entry that is not shared.
        ModLog.History(e.Title() + (string.IsNullOrEmpty(e.Target) ? "" : " " + e.Target) + (string.IsNullOrEmpty(e.By) ? "" : " by " + e.By) + (string.IsNullOrEmpty(e.Detail) ? "" : ": " + e.Detail) + (share ? "" : " (not shared with moderators)"));
        // Trimming happens before the write, so the file never holds more than Keep entries.
        if (Hosted.Count > Keep) Hosted.RemoveRange(0, Hosted.Count - Keep);
        if (!NoSave) Store.Write(File, Hosted.Select(h => h.Wire()), "LateJoinPlus moderation history.");
        if (share) Hub.BroadcastHistory(e);
        // Actions taken by someone else show on the overlay.
        if (!string.IsNullOrEmpty(e.BySteamId) && e.BySteamId != Hub.LocalSteamId) CallOverlay.ShowAction(e);
        return e;
    }

    /// Restored entries, added to the host's log in time order; returns how many were added.
    internal static int Import(IEnumerable<HistoryEntry> entries)
    {
        // Entries are not checked against ones already held, so importing the same file twice adds
        // them twice.
        var fresh = entries.Where(e => e != null).ToList();
        if (fresh.Count == 0) return 0;
        Hosted.AddRange(fresh);
        // The sort runs after adding, so the trim that follows removes the oldest entries, not the
        // imported ones.
        Hosted.Sort((a, b) => a.Time.CompareTo(b.Time));
        if (Hosted.Count > Keep) Hosted.RemoveRange(0, Hosted.Count - Keep);
        // This is written even while NoSave is set, unlike Add.
        Store.Write(File, Hosted.Select(h => h.Wire()), "LateJoinPlus moderation history.");
        return fresh.Count;
    }

    /// The entries as a text file in the mod's folder, for the player to read, keep or clear;
    /// returns where.
    internal static string Export(IEnumerable<HistoryEntry> entries)
    {
        var lines = new List<string> { "LateJoinPlus moderation history, exported " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm"), "" };
        foreach (var e in entries.OrderBy(x => x.Time))
        {
            var when = System.DateTimeOffset.FromUnixTimeSeconds(e.Time).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
            var target = string.IsNullOrEmpty(e.Target) ? "" : " " + e.Target + (string.IsNullOrEmpty(e.TargetSteamId) ? "" : " (" + e.TargetSteamId + ")");
            var by = string.IsNullOrEmpty(e.By) ? "" : " by " + e.By;
            var what = string.IsNullOrEmpty(e.Detail) ? "" : " - " + e.Detail;
            lines.Add(when + "  " + e.Title() + target + by + what);
        }
        // A name stamped to the second gives each export its own file rather than overwriting the
        // last.
        var path = Path.Combine(Store.Folder, "history-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
        System.IO.File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(false));
        // The count leaves out the two header lines.
        ModLog.History("Exported " + (lines.Count - 2) + " history entries to " + path + ".");
        return path;
    }

    internal static void ReceivedFromHost(IEnumerable<HistoryEntry> entries, bool replace)
    {
        // With replace false the entries are added after those already held, with no check for
        // duplicates.
        if (replace) FromHost.Clear();
        FromHost.AddRange(entries.Where(e => e != null));
        if (FromHost.Count > Keep) FromHost.RemoveRange(0, FromHost.Count - Keep);
    }

    /// Back to empty, for leaving a lobby: what one host did must not show over the next one.
    internal static void ClearCopy() => FromHost.Clear();
}
