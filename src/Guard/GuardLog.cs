using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace LateJoinPlus.Guard;

internal static class GuardLog
{
    internal static readonly ManualLogSource Source =
        Logger.CreateLogSource("Lobby Guard");
}

// Exceptions swallowed by Guard prefixes are counted per site and logged on the first and every
// thousandth occurrence, so a persistent fault doesn't vanish.
internal static class Suppressed
{
    private static readonly Dictionary<string, int> Counts = new();
    internal static void Report(string site, Exception e)
    {
        int n;
        // The count is updated under the lock; the log decision uses the value read then, so each
        // threshold logs once per site.
        lock (Counts) Counts[site] = n = (Counts.TryGetValue(site, out n) ? n : 0) + 1;
        // Example: the 1st, 1000th and 2000th exception at a site are logged; the 2nd to 999th are
        // not.
        if (n == 1 || n % 1000 == 0)
            GuardLog.Source.LogWarning($"Suppressed exception in {site} ({n} so far): {e.GetType().Name}: {e.Message}");
    }
}
