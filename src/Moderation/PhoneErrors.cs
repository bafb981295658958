using System;
using System.Collections.Generic;
using LateJoinPlus.Core;

namespace LateJoinPlus.Moderation
{
    // A handler that fails is reported here instead of breaking its caller.  Each distinct
    // fault is logged once as a warning; repeats go to the debug log.
    internal static class PhoneErrors
    {
        /// <summary>
        /// Never cleared, so each distinct fault warns once per run.
        /// </summary>
        static readonly HashSet<string> Seen = new HashSet<string>();

        [ThreadStatic]
        static bool _reporting;

        internal static void Report(string where, Exception error)
        {
            // Per-thread guard, so a fault raised while reporting is dropped instead of reporting
            // itself again.
            if (_reporting) return;
            _reporting = true;
            try { ReportOnce(where, error); }
            catch { /* this guard must not be the thing that kills the frame */ }
            finally { _reporting = false; }
        }

        static void ReportOnce(string where, Exception error)
        {
            var inner = error.GetBaseException();
            string types = error.GetType().FullName + "/" + inner.GetType().FullName;
            string line = where + ": " + error.GetType().Name + ": " + error.Message;
            if (!ReferenceEquals(inner, error)) line += " -> " + inner.GetType().Name + ": " + inner.Message;

            // Messages are not part of the key, so the same types from the same place count as a
            // repeat.
            if (Seen.Add(where + "/" + types)) Log.Warn(line);
            else Log.Debug(line);

            if (Log.DebugOn) Log.Debug(error.ToString());
        }
    }
}
