using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LateJoinPlus.Core;

namespace LateJoinPlus.Moderation;

// The moderation files live in ONE folder per Windows user, under
// %LOCALAPPDATA%, so that changing the install or the mod profile does not
// lose them. Two things protect them:
//
//   - MIGRATION. Any older per-profile folder still holding moderation files
//     is merged into the shared one the next time the game starts, and a
//     marker file left in that folder says where the files went.
//
//   - SNAPSHOTS. Every rewrite of an important file first copies the previous
//     one to backups/, at most once per day, except that a rewrite that would
//     lose entries always gets its own timestamped copy. The newest
//     SnapshotsKept copies per file are kept.
//
// A file that cannot be read is not written again for the session, rather
// than overwriting entries the player cannot see.
internal static class Store
{
    // Resolved once, on first use.
    static string _folder;

    /// <summary>
    /// The first access creates the folder and runs the migration. The result, fallback included,
    /// is kept for the session.
    /// </summary>
    internal static string Folder =>
        _folder ?? (_folder = ResolveFolder());

    const string SharedName = "Shared";
    const string MovedMarker = "moved-to-Shared.txt";

    static string ResolveFolder()
    {
        try
        {
            string root = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "LateJoinPlus");
            string shared = Path.Combine(root, SharedName);
            Directory.CreateDirectory(shared);
            MoveProfileFolders(root, shared);
            return shared;
        }
        catch (Exception e)
        {
            // Fall back to a folder inside the profile, and say so.
            string fallback = Path.Combine(BepInEx.Paths.ConfigPath, "LateJoinPlus-private");
            Log.Warn("Could not use the private LateJoinPlus folder (" + e.Message + "); " +
                     "keeping moderation files in " + fallback + " instead. " +
                     "That folder is inside the profile, so don't share the profile.");
            // If the fallback cannot be created either, its path is still returned, and later
            // reads and writes fail and log.
            try { Directory.CreateDirectory(fallback); } catch { }
            return fallback;
        }
    }

    // Every other folder beside the shared one that holds .txt files written
    // after its marker is merged into the shared one, then marked.
    static void MoveProfileFolders(string parent, string shared)
    {
        var sources = new Dictionary<string, List<FileInfo>>(StringComparer.OrdinalIgnoreCase);
        var marked = new List<string>();
        foreach (string dir in Directory.GetDirectories(parent))
        {
            if (string.Equals(Path.GetFileName(dir), SharedName, StringComparison.OrdinalIgnoreCase))
                continue;
            string marker = Path.Combine(dir, MovedMarker);
            // Without a marker every .txt counts. With one, only files changed after it count, so
            // a folder written to again is merged again.
            DateTime markerTime = File.Exists(marker) ? File.GetLastWriteTimeUtc(marker) : DateTime.MinValue;
            bool found = false;
            foreach (FileInfo file in new DirectoryInfo(dir).GetFiles("*.txt"))
            {
                if (file.Name.Equals(MovedMarker, StringComparison.OrdinalIgnoreCase)) continue;
                if (file.LastWriteTimeUtc <= markerTime) continue;
                List<FileInfo> group;
                // Files with the same name are grouped across folders, so each name is merged
                // once.
                if (!sources.TryGetValue(file.Name, out group)) sources[file.Name] = group = new List<FileInfo>();
                group.Add(file);
                found = true;
            }
            if (found) marked.Add(dir);
        }
        // If no folder has newer files, nothing is merged or logged.
        if (marked.Count == 0) return;
        foreach (var pair in sources)
        {
            try { Merge(pair.Key, pair.Value, Path.Combine(shared, pair.Key)); }
            catch (Exception e)
            {
                // Nothing was marked yet, so the next start tries again.
                Log.Warn("Could not move " + pair.Key + " into " + shared +
                         " (" + e.Message + "); LateJoinPlus tries again next start.");
                // Markers are written only after every merge succeeds. Re-merging the already
                // merged files on the next start adds no duplicates, because entries are keyed.
                return;
            }
        }
        foreach (string dir in marked)
        {
            try
            {
                // Writing the marker renews its time, so this folder's files count again only
                // after a later change.
                File.WriteAllText(Path.Combine(dir, MovedMarker),
                    "LateJoinPlus now keeps these files in " + shared + ", for every mod profile. " +
                    "This folder is no longer used and can be deleted.");
            }
            catch { }
        }
        Log.Info("Moderation files from " + marked.Count + " mod profile folder(s) are now in " +
                 shared + ", shared by every profile.");
    }

    // Which tab-separated field identifies an entry when merging a file:
    // null takes the newest copy whole, -1 keys on the whole line.
    static int? EntryField(string file)
    {
        switch (file.ToLowerInvariant())
        {
            case "moderators.txt":
            // Moderators and protected lists are taken whole from the newest copy, never mixed.
            case "protected.txt": return null;
            // Held keys are identified by their third field.
            case "held-keys.txt": return 2;
            case "notes.txt":
            case "block-expiry.txt":
            case "name-colors.txt": return 0;
            default: return -1;
        }
    }

    static void Merge(string name, List<FileInfo> sources, string target)
    {
        var versions = new List<FileInfo>(sources);
        // The shared file is sorted with the others, so if it is the newest, it wins.
        if (File.Exists(target)) versions.Add(new FileInfo(target));
        // Oldest first, so a later copy of an entry replaces an earlier one.
        versions.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));

        int? key = EntryField(name);
        if (key == null)
        {
            // The newest copy is taken whole.
            var newest = versions[versions.Count - 1];
            // Copies only when the newest copy is not the target itself.
            if (!string.Equals(newest.FullName, Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                File.Copy(newest.FullName, target, true);
            return;
        }

        string header = null;
        var entries = new Dictionary<string, string>();
        var order = new List<string>();
        foreach (FileInfo file in versions)
        {
            var copies = new Dictionary<string, int>();
            foreach (string raw in File.ReadAllLines(file.FullName, Encoding.UTF8))
            {
                if (raw.Length == 0) continue;
                // Only the first header seen, oldest file first, is kept.
                if (raw.StartsWith("#", StringComparison.Ordinal)) { header = header ?? raw; continue; }
                string[] fields = raw.Split('\t');
                // A line with too few fields is keyed on the whole line.
                string id = key.Value < 0 || key.Value >= fields.Length ? raw : fields[key.Value];
                if (key.Value < 0)
                {
                    // Identical lines are counted, not collided away: the nth
                    // copy of a line in one file is the nth copy in another.
                    int seen;
                    copies.TryGetValue(raw, out seen);
                    copies[raw] = seen + 1;
                    // If two files each hold "x" twice, the ids are "x\n0" and "x\n1", so the
                    // result keeps two copies, not one or four.
                    id = raw + "\n" + seen;
                }
                // An entry keeps the place where it first appeared but takes the newest text.
                if (!entries.ContainsKey(id)) order.Add(id);
                entries[id] = raw;
            }
        }

        var lines = new List<string>();
        if (header != null) lines.Add(header);
        lines.AddRange(order.Select(id => entries[id]));

        // Write to a temporary file, then swap it in.
        string tmp = target + ".tmp";
        File.WriteAllLines(tmp, lines, new UTF8Encoding(false));
        // File.Replace needs an existing target, so a new file is moved in instead.
        if (File.Exists(target)) File.Replace(tmp, target, null);
        else File.Move(tmp, target);
    }

    // 64 bits of SHA-256, lowercase hex.
    internal static string ShortHash(string text)
    {
        using (var sha = SHA256.Create())
            return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")), 8);
    }

    // The first N bytes as two digits each.
    internal static string Hex(byte[] bytes, int count)
    {
        var sb = new StringBuilder(count * 2);
        // If there are fewer bytes than count, the string is shorter.
        for (int i = 0; i < Math.Min(count, bytes.Length); i++) sb.Append(bytes[i].ToString("x2"));
        return sb.ToString();
    }

    internal static string Escape(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Backslashes are escaped first, so the escapes added after them are not doubled. \r is
        // dropped, not escaped, and does not come back.
        return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "");
    }

    internal static string Unescape(string s)
    {
        if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A lone trailing backslash stays as it is. Any other escaped character comes back as
            // itself, so "\\\\" gives "\\".
            if (c == '\\' && i + 1 < s.Length)
            {
                char e = s[++i];
                sb.Append(e == 't' ? '\t' : e == 'n' ? '\n' : e);
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    internal static string Line(params object[] fields)
        => string.Join("\t", fields.Select(f => Escape(Convert.ToString(f, CultureInfo.InvariantCulture))));

    internal static string[] Fields(string line) => (line ?? "").Split('\t').Select(Unescape).ToArray();

    static readonly HashSet<string> Unreadable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The file's entries, without header lines. A file that cannot be read
    /// returns null and is given up on for this session, so that no handler
    /// writes a fresh and almost-empty file over it.
    /// </summary>
    internal static List<string[]> Read(string file)
    {
        string path = Path.Combine(Folder, file);
        try
        {
            // A missing file counts as empty, not unreadable, so the first write can create it.
            if (!File.Exists(path)) { Unreadable.Remove(file); return new List<string[]>(); }
            var rows = File.ReadAllLines(path, Encoding.UTF8)
                .Where(l => l.Length > 0 && !l.StartsWith("#", StringComparison.Ordinal))
                .Select(Fields)
                .ToList();
            Unreadable.Remove(file);
            return rows;
        }
        catch (Exception e)
        {
            // Warns once per file per session.
            if (Unreadable.Add(file))
                Log.Warn("Could not read " + path + " (" + e.Message +
                         "). It won't be overwritten this session; LateJoinPlus tries again next time.");
            return null;
        }
    }

    internal static string SnapshotFolder => Path.Combine(Folder, "backups");

    // Files whose every rewrite first copies the previous file aside, stamped.
    internal const int SnapshotsKept = 60;
    static readonly HashSet<string> Snapshotted = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "blocked.txt", "moderators.txt", "notes.txt", "protected.txt", "held-keys.txt"
    };

    static void Snapshot(string file, string path, int newLines)
    {
        if (!Snapshotted.Contains(file) || !File.Exists(path)) return;
        try
        {
            string stem = Path.GetFileNameWithoutExtension(file);
            // Counts entries the way Read does, skipping blank and # lines.
            int before = File.ReadAllLines(path, Encoding.UTF8)
                .Count(l => l.Length > 0 && !l.StartsWith("#", StringComparison.Ordinal));
            // At most one copy a day; a rewrite that would lose entries always
            // gets its own timestamped copy.
            string label = DateTime.Now.ToString(before > newLines ? "yyyy-MM-dd-HHmmss" : "yyyy-MM-dd");
            string target = Path.Combine(SnapshotFolder, stem + "-" + label + ".txt");
            if (File.Exists(target))
            {
                // Rewrites that lose nothing never replace the day's copy, so it holds the file as
                // it was at the first save that day.
                if (before <= newLines) return; // today's snapshot is already on disk
                // Two losing rewrites in the same second get -2, -3 and so on.
                for (int n = 2; File.Exists(target); n++)
                    target = Path.Combine(SnapshotFolder, stem + "-" + label + "-" + n + ".txt");
            }
            Directory.CreateDirectory(SnapshotFolder);
            try { File.Copy(path, target); }
            catch
            {
                // A half-written copy is worse than a missing one.
                try { if (File.Exists(target)) File.Delete(target); } catch { }
                throw;
            }

            var kept = Directory.GetFiles(SnapshotFolder, stem + "-*.txt")
                .OrderBy(f => f, StringComparer.Ordinal).ToList();
            // Ordinal name order follows the date labels, so the oldest copies are deleted first,
            // leaving the newest SnapshotsKept.
            for (int i = 0; i < kept.Count - SnapshotsKept; i++) File.Delete(kept[i]);
        }
        catch (Exception e)
        {
            // A snapshot that could not be taken must not stop the save.
            Log.Debug("Could not keep a copy of " + file + ": " + e.Message);
        }
    }

    internal static bool Write(string file, IEnumerable<string> lines, string header)
    {
        // A file that failed to read this session is never written, so its unseen entries survive.
        if (Unreadable.Contains(file)) return false;
        string path = Path.Combine(Folder, file);
        string tmp = path + ".tmp";
        try
        {
            var all = new List<string> { "# " + header };
            all.AddRange(lines);
            // Must run before the temporary file replaces the file, since it copies and counts the
            // old one. The header is not counted.
            Snapshot(file, path, all.Count - 1);
            File.WriteAllLines(tmp, all, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            return true;
        }
        catch (Exception e)
        {
            Log.Warn("Could not save " + path + ": " + e.Message);
            // Removes any leftover temporary file, so the next save starts clean.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            return false;
        }
    }

    // The current time in Unix seconds, UTC.
    internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    internal static long ToLong(string s)
    {
        long n;
        // Text that does not parse gives 0, which Ago and When show as "never" and "?".
        return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
    }

    internal static int ToInt(string s)
    {
        int n;
        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
    }

    internal static string Ago(long unix)
    {
        if (unix <= 0) return L.T("never");
        // Counts calendar days in local time, not 24-hour spans: 23:59 last night reads
        // "yesterday" at 00:01. Future times read "today".
        var days = (int)(DateTime.Now.Date - DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.Date).TotalDays;
        return days > 0 ? (days == 1 ? L.T("yesterday") : L.F("{0} days ago", days)) : L.T("today");
    }

    // A date for the history: the time alone for today, else month, day and time.
    internal static string When(long unix)
    {
        if (unix <= 0) return "?";
        DateTime t = DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
        return t.Date == DateTime.Now.Date ? t.ToString("HH:mm") : t.ToString("MMM d HH:mm");
    }
}
