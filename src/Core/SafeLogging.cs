using System.Collections.Generic;
using BepInEx.Logging;

namespace LateJoinPlus.Core
{
    /// <summary>
    /// Log lines wait in one queue and are written on the main thread when the runner flushes
    /// them, so a line logged from another thread or from inside a log listener never writes into
    /// BepInEx's listeners mid-call. Lines keep the order they were queued in.
    /// </summary>
    internal static class SafeLogging
    {
        private static readonly Queue<(ManualLogSource Source, LogLevel Level, string Message)> Pending =
            new Queue<(ManualLogSource, LogLevel, string)>();

        // A frame's flush writes at most this many lines, so a burst spreads over a few frames.
        private const int PerFrame = 100;

        [System.ThreadStatic] private static bool _writing;

        /// <summary>
        /// Set by the runner while it lives. Without one nothing would flush the queue, so lines
        /// are written at once.
        /// </summary>
        internal static bool RunnerExists;

        internal static void Enqueue(ManualLogSource source, LogLevel level, string message)
        {
            // A source that is not attached yet drops the line, as a direct write would.
            if (source == null) return;
            lock (Pending) Pending.Enqueue((source, level, message));
            if (!RunnerExists) Flush(true);
        }

        /// <summary>
        /// Writes queued lines: all of them when all is true, otherwise one frame's share. A line
        /// that a listener logs while being written is left to the loop already running.
        /// </summary>
        internal static void Flush(bool all)
        {
            if (_writing) return;
            _writing = true;
            try
            {
                for (int n = 0; all || n < PerFrame; n++)
                {
                    (ManualLogSource Source, LogLevel Level, string Message) line;
                    lock (Pending)
                    {
                        if (Pending.Count == 0) return;
                        line = Pending.Dequeue();
                    }
                    // A failing listener loses its own line only.
                    try { line.Source.Log(line.Level, line.Message); }
                    catch { }
                }
            }
            finally { _writing = false; }
        }
    }
}
