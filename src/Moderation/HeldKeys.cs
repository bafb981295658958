/*
 * Holds the moderator keys received from each host and the list of protected players, each kept in
 * its own file. The lists load lazily the first time All is read. From then on they live in
 * memory, and every change that actually alters them rewrites the whole file. Key identity
 * throughout is Grants.KeyIdOf of the key bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LateJoinPlus.Moderation;

/// The moderator keys other hosts have given us, the newest few per host, ours to list, forget or
/// drop for good. Saved between sessions.
internal static class HeldKeys
{
    private const string File = "held-keys.txt";

    private static List<HeldKey> _all;
    /// <summary>
    /// A row needs at least four fields: host id, host name, base64 key and received time. Shorter
    /// rows are skipped.
    /// </summary>
    internal static List<HeldKey> All
    {
        get
        {
            if (_all == null)
            {
                _all = new List<HeldKey>();
                foreach (var f in Store.Read(File) ?? new List<string[]>())
                {
                    if (f.Length < 4) continue;
                    // A row whose key is not valid base64 throws here and is dropped, so one
                    // damaged line doesn't stop the rest loading.
                    try { _all.Add(new HeldKey { HostSteamId = f[0], HostName = f[1], Key = Convert.FromBase64String(f[2]), Received = Store.ToLong(f[3]) }); }
                    catch { /* unreadable */ }
                }
            }
            return _all;
        }
    }

    private static void Save()
        => Store.Write(File, All.Select(k => Store.Line(k.HostSteamId, k.HostName, Convert.ToBase64String(k.Key), k.Received)),
            "LateJoinPlus moderator keys you were given. Keep this file private: anyone with it can act as you in that host's lobbies.");

    /// <summary>
    /// Newest first, which is what lets Add keep the first three and drop the rest.
    /// </summary>
    internal static List<HeldKey> For(string hostSteamId)
        => All.Where(k => k.HostSteamId == hostSteamId).OrderByDescending(k => k.Received).ToList();

    internal static void Add(string hostSteamId, string hostName, byte[] key)
    {
        var id = Grants.KeyIdOf(key);
        // Receiving a key already held from that host replaces the old entry instead of
        // duplicating it, and refreshes its Received time to now.
        All.RemoveAll(k => k.HostSteamId == hostSteamId && Grants.KeyIdOf(k.Key) == id);
        All.Add(new HeldKey { HostSteamId = hostSteamId, HostName = hostName, Key = key, Received = Store.Now });
        // Only the newest few keys per host are worth keeping.
        foreach (var old in For(hostSteamId).Skip(3)) All.Remove(old);
        Save();
    }

    /// <summary>
    /// A null keyId forgets every key held from that host.
    /// </summary>
    internal static void Forget(string hostSteamId, string keyId)
    {
        if (All.RemoveAll(k => k.HostSteamId == hostSteamId && (keyId == null || Grants.KeyIdOf(k.Key) == keyId)) > 0) Save();
    }

    internal static void KeepOnly(string hostSteamId, string keyId)
    {
        // If keyId matches none of the host's keys, all of that host's keys are removed.
        if (All.RemoveAll(k => k.HostSteamId == hostSteamId && Grants.KeyIdOf(k.Key) != keyId) > 0) Save();
    }
}

/// Players moderators can't kick or ban. Saved between sessions.
internal static class Protected
{
    private const string File = "protected.txt";

    private static Dictionary<string, string> _all;           // steam id, last known name
    internal static Dictionary<string, string> All
    {
        get
        {
            if (_all == null)
            {
                _all = new Dictionary<string, string>();
                foreach (var f in Store.Read(File) ?? new List<string[]>())
                    if (f.Length >= 1 && f[0].Length > 0) _all[f[0]] = f.Length > 1 ? f[1] : "";
            }
            return _all;
        }
    }

    internal static bool Is(string steamId) => !string.IsNullOrEmpty(steamId) && All.ContainsKey(steamId);

    internal static void Set(string steamId, string name, bool on)
    {
        if (string.IsNullOrEmpty(steamId)) return;
        // Protecting an already protected player just updates the stored name. Unprotecting
        // someone not listed returns without writing.
        if (on) All[steamId] = name ?? "";
        else if (!All.Remove(steamId)) return;
        Store.Write(File, All.Select(kv => Store.Line(kv.Key, kv.Value)), "Players your LateJoinPlus moderators can't kick or ban.");
    }
}
