using System;
using System.Diagnostics;
using BepInEx.Logging;
using UnityEngine;
using LateJoinPlus.Core;

namespace LateJoinPlus.Moderation;

/// <summary>
/// Spots the mod's own errors and offers a new bug report.
///
/// Errors are counted when LJ+ or a sibling mod logs one through BepInEx, or
/// when Unity logs an error or exception whose stack trace names LJ+. The offer
/// is made once, some seconds after watching starts.
/// </summary>
internal static class BugReportErrors
{
    /// <summary>No offer before this many seconds of watching.</summary>
    const double WatchSeconds = 10d;

    /// <summary>
    /// Guards the count and first line, which Record may set from any thread that logs while the
    /// overlay reads them.
    /// </summary>
    static readonly object StateLock = new object();
    static readonly Listener ErrorListener = new Listener();
    static readonly Stopwatch Clock = new Stopwatch();
    static int _count;
    static string _firstLine = "";
    static bool _started;
    static bool _offered;

    /// <summary>Whether any errors were seen.</summary>
    internal static bool Seen
    {
        get { lock (StateLock) { return _count > 0; } }
    }

    /// <summary>The first error's first line, or "".</summary>
    internal static string FirstLine
    {
        get { lock (StateLock) { return _firstLine; } }
    }

    internal static void Start()
    {
        // Calling again does nothing, so the listener and the Unity handler are each added only
        // once.
        if (_started)
        {
            return;
        }
        _started = true;
        Clock.Start();
        BepInEx.Logging.Logger.Listeners.Add(ErrorListener);
        Application.logMessageReceived += OnUnityLog;
    }

    /// <summary>
    /// True once: when errors were seen, reports and the offer are enabled, and
    /// the watch has run long enough.
    /// </summary>
    internal static bool TakeOffer()
    {
        // Each later call returns false once _offered is set, so the offer is taken at most once.
        if (!_started || _offered || Clock.Elapsed.TotalSeconds < WatchSeconds
            || ModConfig.ReportsEnabled?.Value != true || ModConfig.OfferAfterError?.Value != true
            || !Seen)
        {
            return false;
        }
        _offered = true;
        return true;
    }

    /// <summary>Unity's log: errors and exceptions whose trace passes through LJ+.</summary>
    static void OnUnityLog(string message, string stackTrace, LogType type)
    {
        // Error and Exception only.
        if (type != LogType.Error && type != LogType.Exception)
        {
            return;
        }
        // Ordinal match on the namespace with its dot; a null trace is never counted.
        if (stackTrace != null && stackTrace.IndexOf("LateJoinPlus.", StringComparison.Ordinal) >= 0)
        {
            Record(message);
        }
    }

    /// <summary>BepInEx's log: errors and fatals from LJ+ and its sibling mods.</summary>
    sealed class Listener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & (LogLevel.Error | LogLevel.Fatal)) == LogLevel.None)
            {
                return;
            }
            string source = eventArgs.Source?.SourceName;
            // Exact, case-sensitive source names; any other plugin's errors are ignored.
            if (source == "LateJoinPlus" || source == "Lobby Guard" || source == "R.E.P.O Fixes+")
            {
                Record(eventArgs.Data);
            }
        }

        public void Dispose()
        {
        }
    }

    static void Record(object message)
    {
        lock (StateLock)
        {
            bool first = _count == 0;
            // Stops at int.MaxValue instead of wrapping round to a negative count, which would
            // make Seen false.
            if (_count < int.MaxValue)
            {
                _count++;
            }
            if (!first)
            {
                return;
            }
            // Only a string or an exception's message gives a line; any other object leaves the
            // first line "".
            string line = message as string ?? (message as Exception)?.Message ?? "";
            int cut = 0;
            // Stops at the first line break or after 2000 characters; "abc\r\ndef" gives "abc".
            while (cut < line.Length && cut < 2000 && line[cut] != '\r' && line[cut] != '\n')
            {
                cut++;
            }
            // Never cut a surrogate pair in half.
            if (cut > 0 && char.IsHighSurrogate(line[cut - 1]))
            {
                cut--;
            }
            _firstLine = line.Substring(0, cut);
        }
    }
}
