using BepInEx.Logging;

namespace LateJoinPlus.Core;

// Logging through the BepInEx logger, with a DEBUG category that stays silent
// unless the config LOGGING flag is on.
internal static class Log
{
    /// <summary>
    /// Stays null until Attach runs, so every write before then is dropped silently rather than
    /// throwing.
    /// </summary>
    private static ManualLogSource? _source;

    /// <summary>
    /// Null-checked because logging can happen before ModConfig.Bind has created the entry.
    /// </summary>
    internal static bool DebugOn => ModConfig.DebugLogging != null && ModConfig.DebugLogging.Value;

    internal static void Attach(ManualLogSource source)
    {
        _source = source;
    }

    internal static void Info(string message)
    {
        _source?.LogInfo(message);
    }

    internal static void Warn(string message)
    {
        _source?.LogWarning(message);
    }

    internal static void Error(string message)
    {
        _source?.LogError(message);
    }

    // Debug output only shows when the config LOGGING flag is enabled.
    internal static void Debug(string message)
    {
        if (DebugOn)
        {
            _source?.LogInfo("[debug] " + message);
        }
    }
}
