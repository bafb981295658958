/*
 * Sends each message with a BepInEx level and the source stored by Attach to SafeLogging.Enqueue.
 * Before Attach runs, that source is null.
 */
using BepInEx.Logging;

namespace LateJoinPlus.Core
{
    internal static class Log
    {
        private static ManualLogSource _source;

        internal static bool DebugOn => ModConfig.DebugLogging != null && ModConfig.DebugLogging.Value;

        internal static void Attach(ManualLogSource source) { _source = source; }

        internal static void Info(string message) => SafeLogging.Enqueue(_source, LogLevel.Info, message);
        internal static void Warn(string message) => SafeLogging.Enqueue(_source, LogLevel.Warning, message);
        internal static void Error(string message) => SafeLogging.Enqueue(_source, LogLevel.Error, message);

        internal static void Debug(string message)
        {
            // Debug lines go out at Info level with a prefix, only when the config entry exists
            // and is on. Any exception here is swallowed.
            try { if (DebugOn) SafeLogging.Enqueue(_source, LogLevel.Info, "[debug] " + message); }
            catch { }
        }
    }
}
