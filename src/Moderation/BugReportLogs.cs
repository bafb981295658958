/*
 * Keeps a trimmed log of each game session in a timestamped file under the BepInEx root, and
 * builds report text from it and from the session before. Start must run first: it picks the
 * newest older session as the previous one if it was written within three days, and checks whether
 * that session's tail holds the clean-exit marker. It also deletes surplus old sessions, opens the
 * new file, copies early log text into it and hooks quitting. Write takes BepInEx log events,
 * filters them through Wanted and folds repeats, while Tick flushes and samples frame time and
 * memory. The readers ReadPrevious, Timeline, PlayerLogCrashLines and SystemText only read files
 * and the peaks gathered, returning empty or null on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using LateJoinPlus.Core;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;

namespace LateJoinPlus.Moderation
{
    // Writes a trimmed log of each game session, keeps the last few sessions and remembers whether the
    // previous one ended cleanly.
    internal static class BugReportLogs
    {
        /// <summary>
        /// Serializes use of the writer and the repeat state across Write, Tick, OnQuitting,
        /// SaveName and Timeline.
        /// </summary>
        private static readonly object Lock = new();
        /// <summary>
        /// No byte order mark is written, which matters because files are opened in append mode.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Written only by OnQuitting, after pending repeats. EndsClean looks for it in the last
        /// 256 bytes of a file.
        /// </summary>
        private const string CleanExit = "=== game closed normally ===";

        // Info lines from other mods that are still kept in the session files.
        internal static readonly Regex KeepInfo = new(
            "Disconnected from server|You were kicked|Master client left|leaving photon|Leave to Main Menu",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Both patterns match exactly the line FlushRepeats writes. RepeatCount captures a count
        /// of at most nine digits, and its Multiline flag lets it match inside a whole file's text.
        /// </summary>
        internal static readonly Regex RepeatLine = new(@"^   \(repeated [0-9]+ more times\)$", RegexOptions.CultureInvariant);
        internal static readonly Regex RepeatCount = new(@"^   \(repeated ([0-9]{1,9}) more times\)\n",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);
        /// <summary>
        /// Compared against _size, which adds string lengths in chars rather than encoded bytes.
        /// </summary>
        private const long MaxFileBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Start deletes all but the newest KeepSessions - 1 old files, so with the new one at most
        /// five remain. For example, seven old files means four are skipped and three deleted.
        /// </summary>
        private const int KeepSessions = 5;

        /// <summary>
        /// An older session counts as the previous one only if its newest file was last written
        /// within this many days.
        /// </summary>
        private const int ReportDays = 3;
        private const int MaxTimeline = 80;
        private const int MaxTimelineLine = 160;
        private static string _path;
        private static string _namesPath;
        private static StreamWriter _writer;
        private static long _size;
        private static float _nextFlush;
        /// <summary>
        /// _last is the previous line without its timestamp. An identical line only bumps _repeats,
        /// and the count is written when a different line arrives or on quit.
        /// </summary>
        private static string _last;
        private static int _repeats;
        private static string _previousPath;
        private static bool _previousClosedBadly;
        private static bool _crashOffered;

        /// <summary>
        /// Applied case-insensitively to the previous Unity player log by PlayerLogCrashLines.
        /// </summary>
        private static readonly Regex CrashLine = new(
            "crash|fatal|out of memory|could not allocate|access violation|received signal|gfxdevice|d3d1[12].*(error|fail)|native",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Peaks gathered by Tick and reported by SystemText; the *Logged fields hold the values
        /// last written to the log.
        /// </summary>
        private static float _slowestFrame;
        private static float _slowestLogged;
        private static float _nextMemory;
        private static long _memoryLogged;
        private static long _peakMemory;
        private static long _texturesLogged;
        private static long _peakTextures;
        private static string Folder => Path.Combine(Paths.BepInExRootPath, "LateJoinPlus-logs");
        /// <summary>
        /// False before Start, after quitting, or once the file has been removed from disk.
        /// </summary>
        internal static bool SessionOpen => _writer != null && File.Exists(_path);

        /// <summary>
        /// Char count of the early text copied in when the session file was opened.
        /// </summary>
        internal static int EarlyChars { get; private set; }

        internal static bool HasPrevious => _previousPath != null;
        internal static bool PreviousClosedBadly => _previousClosedBadly;

        internal static void Start()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // The yyyyMMdd-HHmmss stamp sorts by time, so an ordinal descending sort puts the
                // newest session first.
                var old = Directory.GetFiles(Folder, "session-*.log").OrderByDescending(Path.GetFileName, StringComparer.Ordinal).ToArray();
                if (old.Length > 0 && (DateTime.Now - File.GetLastWriteTime(old[0])).TotalDays <= ReportDays)
                {
                    _previousPath = old[0];
                    _previousClosedBadly = !EndsClean(old[0]);
                }
                // Files are deleted together with their .part and .names companions.
                foreach (var log in old.Skip(KeepSessions - 1)) Delete(log);
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                _path = Path.Combine(Folder, "session-" + stamp + ".log");
                _namesPath = _path + ".names";
                Open();
                CopyEarlyLines();
                Application.quitting += OnQuitting;
            }
            catch { _writer = null; }
        }

        private static void CopyEarlyLines()
        {
            try
            {
                // The copied length also seeds _size, so it counts toward rotation.
                string log = BugReport.FilterLog(BugReport.ReadLog());
                _writer.Write(log);
                _writer.Flush();
                _size += log.Length;
                EarlyChars = log.Length;
            }
            catch { }
        }

        private static void Open()
        {
            // Readers such as Timeline, ReadPrevious and EndsClean open the same file while it is
            // held here, so the share flags allow reading, writing and deletion by others.
            _writer = new StreamWriter(new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete), Utf8);
            // Counting restarts at zero on every open, including after Rotate.
            _size = 0;
        }

        private static void Delete(string log)
        {
            foreach (string name in new[] { log, log + ".part", log + ".names" })
            {
                try { File.Delete(name); } catch { }
            }
        }

        private static bool EndsClean(string path)
        {
            // The marker is the last thing written before the game closes normally, so a log that ends
            // without it comes from a game that exited any other way (crash, kill, power).
            try
            {
                using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                // A file shorter than 256 bytes is read whole. For a 100-byte file, take is 100
                // and the seek lands at offset 0. The marker is ASCII, so a cut through a
                // multibyte character before it does not hide it.
                int take = (int)Math.Min(stream.Length, 256);
                stream.Seek(-take, SeekOrigin.End);
                byte[] tail = new byte[take];
                int read = stream.Read(tail, 0, take);
                return Utf8.GetString(tail, 0, read).Contains(CleanExit);
            }
            catch { return true; }
        }

        private static void OnQuitting()
        {
            lock (Lock)
            {
                // Pending repeats go first so the marker stays the last line.
                try { FlushRepeats(); _writer?.WriteLine(CleanExit); _writer?.Dispose(); } catch { }
                _writer = null;
            }
        }

        internal static void Write(LogEventArgs e)
        {
            if (_writer == null) return;
            try
            {
                // An exception is logged with ToString, stack trace included. Data of any other
                // type gives null and is dropped.
                string text = e.Data as string ?? (e.Data as Exception)?.ToString();
                string source = e.Source?.SourceName ?? "";
                if (string.IsNullOrEmpty(text) || !Wanted(e.Level, source, text)) return;
                // For example, an error from Lobby Guard becomes "[Error  :Lobby Guard] text"
                // after padding to seven characters.
                string line = "[" + LevelName(e.Level).PadRight(7) + ":" + source + "] " + text;
                lock (Lock)
                {
                    // The comparison excludes the timestamp, so the same message at different
                    // times still folds.
                    if (line == _last) { _repeats++; return; }
                    FlushRepeats();
                    _last = line;
                    string stamped = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + line;
                    _writer.WriteLine(stamped);
                    _size += stamped.Length + 1;
                    // Errors and fatals are flushed at once so they reach disk before a crash.
                    // Other lines wait for Tick's once-a-second flush.
                    if (((int)e.Level & (int)(LogLevel.Fatal | LogLevel.Error)) != 0) _writer.Flush();
                    if (_size > MaxFileBytes) Rotate();
                }
            }
            catch { }
        }

        internal static void Tick()
        {
            NoteFrame();
            NoteMemory();
            // Uses unscaled time so pausing or slow motion does not delay flushes.
            if (_writer == null || Time.unscaledTime < _nextFlush) return;
            _nextFlush = Time.unscaledTime + 1f;
            lock (Lock) { try { _writer.Flush(); } catch { } }
        }

        private static void NoteFrame()
        {
            float dt = Time.unscaledDeltaTime;
            if (dt <= _slowestFrame) return;
            _slowestFrame = dt;
            // Only a frame of a second or worse goes in the log, and only when it beats the last logged one by a second.
            if (dt >= 1f && dt >= _slowestLogged + 1f)
            {
                _slowestLogged = dt;
                Log.Info("Timing: slowest frame so far " + Mathf.RoundToInt(dt * 1000f) + " ms, " + Time.unscaledTime.ToString("0") + " s after start.");
            }
        }

        private static void NoteMemory()
        {
            if (Time.unscaledTime < _nextMemory) return;
            // Memory is sampled at most every 30 seconds of unscaled time.
            _nextMemory = Time.unscaledTime + 30f;
            try
            {
                long now = MemoryNow();
                long textures = (long)(Texture.currentTextureMemory / (1024 * 1024));
                _peakTextures = Math.Max(_peakTextures, textures);
                // A log entry is written only when process memory or texture memory has moved by
                // 512 MB or more since the last one. The first sample logs if either value is 512
                // MB or more, because both start at zero.
                if (Math.Abs(now - _memoryLogged) < 512 && Math.Abs(textures - _texturesLogged) < 512) return;
                _memoryLogged = now;
                _texturesLogged = textures;
                Log.Info("Timing: game memory " + now + " MB of " + SystemInfo.systemMemorySize +
                    " MB, " + (GC.GetTotalMemory(false) / (1024 * 1024)) +
                    " MB of it from mods and scripts; textures " + textures + " MB of " +
                    SystemInfo.graphicsMemorySize + " MB video memory.");
            }
            catch { }
        }

        internal static long MemoryNow()
        {
            long mb;
            try
            {
                MemoryCounters counters = new() { Size = (uint)Marshal.SizeOf(typeof(MemoryCounters)) };
                // If the call fails or throws, for example because kernel32 is absent, the code
                // falls back to Unity's total reserved memory.
                if (GetProcessMemoryInfo(GetCurrentProcess(), out counters,
                        (uint)Marshal.SizeOf(typeof(MemoryCounters))))
                {
                    // Committed memory of the process; the peak comes from the system's own counter.
                    _peakMemory = Math.Max(_peakMemory, (long)counters.PeakPagefile.ToUInt64() / (1024 * 1024));
                    return (long)counters.Pagefile.ToUInt64() / (1024 * 1024);
                }
            }
            catch { }
            mb = UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong() / (1024 * 1024);
            _peakMemory = Math.Max(_peakMemory, mb);
            return mb;
        }

        private static void FlushRepeats()
        {
            if (_repeats <= 0) return;
            _writer?.WriteLine("   (repeated " + _repeats + " more times)");
            _repeats = 0;
        }

        private static void Rotate()
        {
            _writer.Dispose();
            try { string part = _path + ".part"; File.Delete(part); File.Move(_path, part); } catch { }
            Open();
        }

        private static readonly Regex TimelineLine = new(
            @"^\[(?<time>\d\d:\d\d:\d\d)[.\d]*\] \[(?<level>\w+)\s*:(?<source>[^\]]*)\] (?:\[\w+\] )?" +
            @"(?<what>" +
                @"Level '[^']*'" +
                @"|Level (?:built|build|building|loading|change)\b.*" +
                @"|The level's final wait.*" +
                @"|Everyone back to the lobby.*" +
            @")?",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The field order and widths must match the Windows PROCESS_MEMORY_COUNTERS structure,
        /// with SIZE_T fields as UIntPtr. Size must be set to the structure size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryCounters
        {
            internal uint Size, PageFaults;
            internal UIntPtr PeakWorkingSet, WorkingSet, QuotaPeakPaged, QuotaPaged,
                QuotaPeakNonPaged, QuotaNonPaged, Pagefile, PeakPagefile;
        }

        [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo")]
        private static extern bool GetProcessMemoryInfo(IntPtr process, out MemoryCounters counters, uint size);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
        private static extern IntPtr GetCurrentProcess();

        internal static bool Wanted(LogLevel level, string source, string text)
        {
            // Chat checks come first, so chat lines are dropped even when they are errors.
            if (source.IndexOf("Chat", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("chat:", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("ChatMessage", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.StartsWith("[History]", System.StringComparison.Ordinal))
            {
                return false;   // never chat, even for a crash
            }
            if ((level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) != 0) return true;
            // Lines from this mod's own sources are kept at every level but Debug. Info lines from
            // other sources survive only if they mention Exception or match KeepInfo.
            if (source == "LateJoinPlus" || source == "Lobby Guard" || source == "R.E.P.O Fixes+") return (level & LogLevel.Debug) == 0;
            return text.IndexOf("Exception", System.StringComparison.Ordinal) >= 0 || KeepInfo.IsMatch(text);
        }

        /// <summary>
        /// The most severe flag present decides the name, so Fatal wins over Error.
        /// </summary>
        private static string LevelName(LogLevel level)
        {
            if ((level & LogLevel.Fatal) != 0) return "Fatal";
            if ((level & LogLevel.Error) != 0) return "Error";
            if ((level & LogLevel.Warning) != 0) return "Warning";
            return (level & LogLevel.Debug) != 0 ? "Debug" : "Info";
        }

        internal static void SaveName(string name)
        {
            if (_namesPath == null) return;
            lock (Lock)
            {
                // Line breaks become spaces so each name stays one line for ReadAllLines in
                // ReadPrevious.
                try { File.AppendAllText(_namesPath, name.Replace('\r', ' ').Replace('\n', ' ') + "\n", Utf8); } catch { }
            }
        }

        internal static Previous ReadPrevious()
        {
            if (_previousPath == null) return null;
            try
            {
                var text = new StringBuilder();
                // The .part file holds the older text, so it is read first. Rotate deletes any
                // earlier .part, so at most the last two segments exist.
                foreach (string log in new[] { _previousPath + ".part", _previousPath })
                {
                    if (!File.Exists(log)) continue;
                    using FileStream stream = new(log, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    using StreamReader reader = new(stream, Utf8);
                    text.Append(reader.ReadToEnd());
                }
                string namesPath = _previousPath + ".names";
                return new Previous
                {
                    Text = text.ToString(),
                    ClosedBadly = _previousClosedBadly,
                    Names = File.Exists(namesPath) ? File.ReadAllLines(namesPath, Utf8).ToList() : new List<string>(),
                };
            }
            catch { return null; }
        }

        internal sealed class Previous
        {
            internal string Text;
            internal bool ClosedBadly;
            internal List<string> Names;
        }

        internal static string PlayerLogCrashLines()
        {
            // Returns nothing unless the previous session ended without the clean-exit marker.
            if (!_previousClosedBadly) return "";
            try
            {
                string folder = Path.GetDirectoryName(Application.consoleLogPath);
                // Player-prev.log is Unity's log from the previous run, kept in the same folder as
                // the current one.
                string previous = folder == null ? null : Path.Combine(folder, "Player-prev.log");
                if (previous == null || !File.Exists(previous)) return "";
                // Lines longer than 300 chars and lines about chat or history are excluded before
                // the last 40 hits are kept.
                var hits = File.ReadAllLines(previous)
                    .Where(line => line.Length <= 300 && CrashLine.IsMatch(line) &&
                        line.IndexOf("chat", StringComparison.OrdinalIgnoreCase) < 0 &&
                        line.IndexOf("[History]", StringComparison.Ordinal) < 0)
                    .ToList();
                var sb = new StringBuilder();
                foreach (var line in hits.Skip(Math.Max(0, hits.Count - 40)))
                    sb.Append("[Info   :Player.log] ").Append(line).Append('\n');
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// A line over 160 chars is cut to 160 and gets an ellipsis. Null input gives an empty
        /// string.
        /// </summary>
        internal static string CutLines(string cleaned)
        {
            return string.Join("\n", (cleaned ?? "").Split('\n')
                .Select(line => line.Length > MaxTimelineLine ? line.Substring(0, MaxTimelineLine) + "…" : line));
        }

        internal static string Timeline()
        {
            try
            {
                if (string.IsNullOrEmpty(_path) || !File.Exists(_path)) return "";
                // Flushing first makes the file include lines still buffered in the writer.
                lock (Lock) { _writer?.Flush(); }
                var lines = new List<string>();
                using (FileStream stream = new(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (StreamReader reader = new(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Match m = TimelineLine.Match(line);
                        // In the session format the what group is optional, so ordinary lines
                        // match with an empty what and are skipped.
                        if (!m.Success) continue;
                        string level = m.Groups["level"].Value;
                        string what = m.Groups["what"].Value;
                        // For example, "[12:03:04.567] [Error  :Lobby Guard] boom" becomes "
                        // 12:03:04 an error from Lobby Guard".
                        if (level == "Error" || level == "Fatal") what = "an error from " + m.Groups["source"].Value.Trim();
                        if (what.Length > 0) lines.Add("  " + m.Groups["time"].Value + " " + what + "\n");
                    }
                }
                // Only the last 80 entries are kept, and the header shows how many were kept.
                return lines.Count == 0 ? "" : "Timeline (last " + Math.Min(lines.Count, MaxTimeline) +
                    "):\n" + string.Concat(lines.Skip(Math.Max(0, lines.Count - MaxTimeline)));
            }
            catch { return ""; }
        }

        internal static string SystemText()
        {
            try
            {
                return "PC: " + SystemInfo.operatingSystem +
                    "\nCPU: " + SystemInfo.processorType + " (" + SystemInfo.processorCount + " threads)" +
                    "\nMemory: " + SystemInfo.systemMemorySize + " MB" +
                    "\nGraphics: " + SystemInfo.graphicsDeviceName + " (" + SystemInfo.graphicsMemorySize + " MB, " + SystemInfo.graphicsDeviceType + ")" +
                    "\nScreen: " + Screen.width + "x" + Screen.height +
                    "\nSlowest frame this game: " + Mathf.RoundToInt(_slowestFrame * 1000f) + " ms" +
                    "\nMost memory this game: " + _peakMemory + " MB" +
                    "\nMost texture memory this game: " + _peakTextures + " MB\n";
            }
            catch { return ""; }
        }

        internal static bool TakeCrashOffer()
        {
            // True at most once per run, and only after an unclean previous exit.
            if (_crashOffered || !_previousClosedBadly) return false;
            _crashOffered = true;
            return true;
        }
    }
}
