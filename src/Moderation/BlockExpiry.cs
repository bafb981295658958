using System;
using System.Collections.Generic;
using System.Linq;

namespace LateJoinPlus.Moderation;

/// When a block ends, per player that has one (absent means the block is for good). Saved
/// between sessions.
internal static class BlockExpiry
{
    private const string File = "block-expiry.txt";

    private static Dictionary<string, long> _all;
    internal static Dictionary<string, long> All
    {
        get
        {
            if (_all == null)
            {
                _all = new Dictionary<string, long>();
                foreach (var f in Store.Read(File) ?? new List<string[]>())
                    if (f.Length >= 2) _all[f[0]] = Store.ToLong(f[1]);
            }
            return _all;
        }
    }

    /// <summary>
    /// 0 means no end, which Describe treats as a block for good.
    /// </summary>
    internal static long Until(string steamId) => steamId != null && All.TryGetValue(steamId, out var t) ? t : 0;

    internal static void Set(string steamId, int hours)
    {
        if (string.IsNullOrEmpty(steamId)) return;
        // Hours become seconds from now, for example 48 hours is now + 172800. The 3600L keeps the
        // sum in long arithmetic.
        if (hours > 0) All[steamId] = Store.Now + hours * 3600L;
        else if (!All.Remove(steamId)) return;
        Save();
    }

    internal static void Save() => Store.Write(File, All.Select(kv => Store.Line(kv.Key, kv.Value)), "When timed LateJoinPlus blocks end (Unix time).");

    /// How long a block has left, for the block list; "for good" for a block without an end.
    internal static string Describe(string steamId)
    {
        var until = Until(steamId);
        if (until <= 0) return "for good";
        var left = DateTimeOffset.FromUnixTimeSeconds(until) - DateTimeOffset.UtcNow;
        // This also covers an end time that has already passed.
        if (left.TotalHours < 1) return "ends within the hour";
        // The hours round up, so 2.1 hours left shows as "ends in 3 h".
        if (left.TotalDays < 1) return "ends in " + (int)Math.Ceiling(left.TotalHours) + " h";
        return "ends in " + (int)Math.Ceiling(left.TotalDays) + " days";
    }

    internal static string LengthName(int hours) => hours <= 0 ? "for good" :
        hours >= 24 ? (hours / 24) + (hours == 24 ? " day" : " days") : hours + " hours";
}
