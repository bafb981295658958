using System.Diagnostics;
using BepInEx.Logging;
using LateJoinPlus.Core;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    // Counts errors that come from this mod: error or fatal log entries from its own log sources, and
    // Unity errors and exceptions whose stack trace mentions this mod.
    // Only errors: other mods' warnings are constant noise.
    // First one wins and later ones are ignored: the first error is the cause, the rest are usually fallout.
    internal static class BugReportErrors
    {
        private static readonly object StateLock = new();
        private static readonly Listener ErrorListener = new();
        private static readonly Stopwatch Clock = new();
        private static int _count;
        private static string _firstLine = "";
        private static bool _started;
        private static bool _offered;

        internal static bool Seen
        {
            get { lock (StateLock) { return _count > 0; } }
        }

        internal static string FirstLine
        {
            get { lock (StateLock) { return _firstLine; } }
        }

        internal static void Start()
        {
            // Later calls return here, so the log listener and the Unity handler are never added
            // twice.
            if (_started) return;
            _started = true;
            Clock.Start();
            // Logs start first, so the session file is open before the listener passes it any
            // entry.
            BugReportLogs.Start();
            BepInEx.Logging.Logger.Listeners.Add(ErrorListener);
            Application.logMessageReceived += OnUnityLog;
        }

        // Offered once, at least 10 seconds after start, and only when reports and the after-error offer
        // are enabled and an error was seen.
        internal static bool TakeOffer()
        {
            if (!_started || _offered || Clock.Elapsed.TotalSeconds < 10 || ModConfig.ReportsEnabled?.Value != true ||
                ModConfig.OfferAfterError?.Value != true || !Seen)
            {
                return false;
            }
            _offered = true;
            return true;
        }

        // Unity errors and exceptions whose stack trace passes through this mod.
        private static void OnUnityLog(string message, string stackTrace, LogType type)
        {
            // A null stack trace never counts, and the match is ordinal on the namespace prefix
            // with its dot.
            if (type is LogType.Exception or LogType.Error &&
                stackTrace != null && stackTrace.IndexOf("LateJoinPlus.", System.StringComparison.Ordinal) >= 0)
            {
                Record(message);
            }
        }

        private static void Record(object message)
        {
            lock (StateLock)
            {
                bool first = _count == 0;
                // The count stops at int.MaxValue instead of wrapping negative, which would turn
                // Seen false.
                if (_count < int.MaxValue) _count++;
                if (!first) return;
                // Only a string or an exception's Message is kept; any other data leaves an empty
                // line. The kept text ends at the first line break or at 2000 characters.
                string line = message as string ?? (message as System.Exception)?.Message ?? "";
                int cut = 0;
                while (cut < line.Length && cut < 2000 && line[cut] != '\r' && line[cut] != '\n') cut++;
                _firstLine = SafeText.Cut(line, cut);
            }
        }

        private sealed class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                // Every entry goes to the session log, whatever its level or source; Write does
                // its own filtering.
                BugReportLogs.Write(eventArgs);
                // Level is a flags value, so this tests for either bit.
                if (((int)eventArgs.Level & (int)(LogLevel.Fatal | LogLevel.Error)) == 0) return;
                string source = eventArgs.Source?.SourceName;
                if (source == "LateJoinPlus" || source == "Lobby Guard" || source == "R.E.P.O Fixes+")
                {
                    Record(eventArgs.Data);
                }
            }

            public void Dispose()
            {
            }
        }
    }
}
