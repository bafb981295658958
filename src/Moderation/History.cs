using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;

namespace LateJoinPlus.Moderation
{
    /// <summary>
    /// One moderation history entry. By, Target, Detail travel over the wire - By and Target are
    /// sanitised as they come off it, since they go on to be drawn.
    /// </summary>
    internal sealed class HistoryEntry
    {
        /// <summary>
        /// Unix seconds: Export reads it back through FromUnixTimeSeconds.
        /// </summary>
        internal long Time;
        internal HistoryKind Kind;
        internal string By;
        internal string BySteamId;
        internal string Target;
        internal string TargetSteamId;
        internal string Detail;

        /// <summary>
        /// The field order here must match the indexes Parse reads, 0 to 6.
        /// </summary>
        internal string Wire()
        {
            return Store.Line(Time, (int)Kind, By, BySteamId, Target, TargetSteamId, Detail);
        }

        internal static HistoryEntry Parse(string[] f)
        {
            // Fewer than seven fields gives null, which every caller skips. Any fields past the
            // seventh are ignored.
            if (f.Length < 7)
            {
                return null;
            }
            int kind = Store.ToInt(f[1]);
            // Only 0 to 18 are accepted.
            if (kind < 0 || kind > 18)
            {
                return null;                    // a kind this build does not know - dropped, not shown blank
            }
            return new HistoryEntry
            {
                Time = Store.ToLong(f[0]),
                Kind = (HistoryKind)kind,
                By = string.IsNullOrEmpty(f[2]) ? "" : Guard.Guard.SafeName(f[2], 0),
                BySteamId = f[3],
                Target = string.IsNullOrEmpty(f[4]) ? "" : Guard.Guard.SafeName(f[4], 0),
                TargetSteamId = f[5],
                Detail = f[6]
            };
        }

        /// <summary>How the call reads, in list form.</summary>
        internal string Title()
        {
            switch (Kind)
            {
                case HistoryKind.Kick: return "Kicked";
                case HistoryKind.Ban: return "Banned";
                case HistoryKind.Block: return "Blocked";
                case HistoryKind.Unblock: return "Unblocked";
                case HistoryKind.BlockEnded: return "Block ended";
                case HistoryKind.Promote: return "Made moderator";
                case HistoryKind.Revoke: return "Moderator removed";
                case HistoryKind.Permissions: return "Permissions changed";
                case HistoryKind.Protect: return "Protected";
                case HistoryKind.Unprotect: return "Unprotected";
                case HistoryKind.NoteAdded: return "Note added";
                case HistoryKind.NoteDeleted: return "Note deleted";
                case HistoryKind.LobbyGuard: return "Lobby Guard";
                case HistoryKind.Call: return "Call";
                case HistoryKind.Run: return "Run";
                case HistoryKind.Admin: return "Admin";
                case HistoryKind.Imported: return "Imported";
                case HistoryKind.HostTakeover: return "Host takeover";
                // Refused falls here.
                default: return "Refused";
            }
        }

        /// <summary>A rough tone for it - green a grant, red a removal, so the list can be read by colour.</summary>
        internal string Colour()
        {
            switch (Kind)
            {
                case HistoryKind.Ban:
                case HistoryKind.Block:
                case HistoryKind.LobbyGuard:
                case HistoryKind.HostTakeover:
                    return "#ff5a5a";
                case HistoryKind.Kick:
                case HistoryKind.Revoke:
                case HistoryKind.Refused:
                    return "#ffaa33";
                case HistoryKind.Unblock:
                case HistoryKind.BlockEnded:
                case HistoryKind.Promote:
                case HistoryKind.Protect:
                    return "#5ee07a";
                case HistoryKind.Imported:
                    return "#9aa4ad";
                default:
                    // Permissions, Unprotect, notes, Call, Run and Admin all fall here.
                    return "#7ec8ff";
            }
        }

        /// <summary>The group a call belongs under on the moderation log's own page - one heading per group, in the order the page asks for.</summary>
        internal string Group()
        {
            switch (Kind)
            {
                case HistoryKind.Kick: case HistoryKind.Ban: case HistoryKind.Block: case HistoryKind.Unblock: case HistoryKind.BlockEnded: case HistoryKind.Refused:
                    return "Removals";
                case HistoryKind.Promote: case HistoryKind.Revoke: case HistoryKind.Permissions: case HistoryKind.Protect: case HistoryKind.Unprotect:
                    return "Moderators";
                case HistoryKind.NoteAdded: case HistoryKind.NoteDeleted:
                    return "Notes";
                case HistoryKind.Call:
                    return "Calls";
                case HistoryKind.Run: case HistoryKind.Admin:
                    return "Moderators";
                case HistoryKind.Imported:
                    return "Imported";
                default:
                    // LobbyGuard and HostTakeover fall here.
                    return "Lobby Guard";
            }
        }
    }

    /// <summary>
    /// What the lobby's moderation log keeps. The host keeps and saves the list; other players hold
    /// the copy the host sent them, and new calls are passed on as they happen.
    /// </summary>
    internal static class History
    {
        private const string File = "history.txt";
        private const int Keep = 3000;

        /// <summary>What a new arrival is sent, so a page open at once is not empty.</summary>
        internal const int SentOnArrival = 300;
        /// <summary>
        /// Filled only by ReceivedFromHost and capped at the same Keep. It is never saved.
        /// </summary>
        private static readonly List<HistoryEntry> FromHost = new List<HistoryEntry>();
        private static List<HistoryEntry> _host;
        /// <summary>For tests to build one in, without saving.</summary>
        internal static bool NoSave;

        internal static List<HistoryEntry> Hosted
        {
            get
            {
                // Read once, on first use, and never reread. A missing or unreadable file gives an
                // empty list, and lines Parse refuses are dropped without notice.
                if (_host == null)
                {
                    _host = new List<HistoryEntry>();
                    List<string[]> file = Store.Read(File) ?? new List<string[]>();
                    foreach (string[] fields in file)
                    {
                        HistoryEntry e = HistoryEntry.Parse(fields);
                        if (e != null)
                        {
                            _host.Add(e);
                        }
                    }
                }
                return _host;
            }
        }

        /// <summary>The log this side shows - the host's own, or the copy it sent.</summary>
        internal static List<HistoryEntry> Visible(bool hosting)
        {
            return hosting ? Hosted : FromHost;
        }

        /// <remarks>A blank id is written blank, not filled in.</remarks>
        internal static HistoryEntry Add(HistoryKind kind, string by, string bySteamId,
            string target, string targetSteamId, string detail, bool share = true)
        {
            HistoryEntry e = new HistoryEntry
            {
                Time = Store.Now,
                Kind = kind,
                By = string.IsNullOrEmpty(by) ? "" : Guard.Guard.SafeName(by, 0),
                BySteamId = bySteamId ?? "",
                Target = string.IsNullOrEmpty(target) ? "" : Guard.Guard.SafeName(target, 0),
                TargetSteamId = targetSteamId ?? "",
                Detail = Notes.Clean(detail, 200)
            };
            // Always the host's own list and file, never the copy from the host.
            Hosted.Add(e);
            ModLog.History(e.Title()
                + (string.IsNullOrEmpty(e.Target) ? "" : " " + e.Target)
                + (string.IsNullOrEmpty(e.By) ? "" : " by " + e.By)
                + (string.IsNullOrEmpty(e.Detail) ? "" : ": " + e.Detail)
                + (share ? "" : " (not shared with moderators)"));
            // Trimmed from the front, so the oldest go. With 3001 entries, one is removed at index
            // 0. This relies on the list running oldest first.
            if (Hosted.Count > Keep)
            {
                Hosted.RemoveRange(0, Hosted.Count - Keep);
            }
            // The whole list is rewritten on every call, not appended.
            if (!NoSave)
            {
                Store.Write(File,
                    Hosted.Select(h => h.Wire()),
                    "LateJoinPlus moderation history.");
            }
            if (share)
            {
                Hub.BroadcastHistory(e);
            }
            // Shown only for a call by someone else with a known id. A blank id never shows.
            if (!string.IsNullOrEmpty(e.BySteamId) && e.BySteamId != Hub.LocalSteamId)
            {
                CallOverlay.ShowAction(e);
            }
            return e;
        }

        /// <summary>Hand-written lines in the export form, added in - sorted into time with the rest.</summary>
        internal static int Import(IEnumerable<HistoryEntry> entries)
        {
            // Nulls are dropped. The count returned is taken here, before trimming, so it can be
            // more than what is kept.
            List<HistoryEntry> added = entries.Where(e => e != null).ToList();
            if (added.Count == 0)
            {
                return 0;
            }
            Hosted.AddRange(added);
            // Sorted so the trim below removes the oldest whatever order the import came in.
            // List.Sort is not stable, so entries with equal times may swap.
            Hosted.Sort((a, b) => a.Time.CompareTo(b.Time));
            if (Hosted.Count > Keep)
            {
                Hosted.RemoveRange(0, Hosted.Count - Keep);
            }
            Store.Write(File, Hosted.Select(h => h.Wire()), "LateJoinPlus moderation history.");
            return added.Count;
        }

        /// <summary>Writes the whole list to a file of its own, in the shape an import reads back - oldest first, one call a line.</summary>
        internal static string Export(IEnumerable<HistoryEntry> entries)
        {
            // Two header lines, a title and a blank, which the log line below subtracts. Five
            // entries make seven lines and "Exported 5".
            List<string> lines = new List<string> { "LateJoinPlus moderation history, exported " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), "" };
            foreach (HistoryEntry e in entries.OrderBy(x => x.Time))
            {
                // Written in the exporting machine's local time, to the minute.
                string when = DateTimeOffset.FromUnixTimeSeconds(e.Time).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
                string target = string.IsNullOrEmpty(e.Target) ? "" : " " + e.Target + (string.IsNullOrEmpty(e.TargetSteamId) ? "" : " (" + e.TargetSteamId + ")");
                string by = string.IsNullOrEmpty(e.By) ? "" : " by " + e.By;
                string detail = string.IsNullOrEmpty(e.Detail) ? "" : " - " + e.Detail;
                lines.Add(when + "  " + e.Title() + target + by + detail);
            }
            string file = Path.Combine(Store.Folder, "history-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            // UTF-8 without a byte-order mark.
            System.IO.File.WriteAllLines(file, lines, new System.Text.UTF8Encoding(false));
            ModLog.History("Exported " + (lines.Count - 2) + " history entries to " + file + ".");
            return file;
        }

        /// <param name="replace">Whether this replaces the copy held, rather than adding to it.</param>
        internal static void ReceivedFromHost(IEnumerable<HistoryEntry> entries, bool replace)
        {
            // Replace clears first. Otherwise the new entries go after the ones held, with nulls
            // dropped either way.
            if (replace)
            {
                FromHost.Clear();
            }
            FromHost.AddRange(entries.Where(e => e != null));
            // Trimmed by position, not time, so the front of the list is what is lost.
            if (FromHost.Count > Keep)
            {
                FromHost.RemoveRange(0, FromHost.Count - Keep);
            }
        }

        internal static void ClearCopy()
        {
            FromHost.Clear();
        }
    }
}
