// Stand-in for BepInEx.Logging.LogEventArgs: one log event (data, level, source).
using System;

namespace BepInEx.Logging
{
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        // The line the console and disk listeners write.
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName}] {Data}";
    }
}
