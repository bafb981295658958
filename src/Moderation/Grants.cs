/*
 * Keeps three private lists on disk through Store: grants this PC issued as host, keys it was
 * given by hosts, and players moderators may not kick or ban. Each list loads lazily the first
 * time its All property is read, and each change rewrites that list's whole file. Grants and held
 * keys are tied together by KeyIdOf, which derives a key's id from the SHA-256 hash of its bytes,
 * so the same key gives the same id on both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using LateJoinPlus.Guard;
using static LateJoinPlus.Moderation.Store;

namespace LateJoinPlus.Moderation
{
    internal sealed class Grant
    {
        /// <summary>
        /// Set from KeyIdOf(Key) when issued. On load it is read from the first column as stored,
        /// not recomputed from Key.
        /// </summary>
        public string KeyId;
        public byte[] Key;
        public string SteamId;
        public string Name;
        /// <summary>
        /// Masked with CapsInfo.All both on load and in Issue, so unknown bits from the file or a
        /// caller are dropped.
        /// </summary>
        public Caps Caps;
        public long Issued;
        public long LastSeen;
    }

    /// <summary>Grants issued on this PC as host: who was promoted, with which key and
    /// which abilities.</summary>
    internal static class Grants
    {
        const string File = "moderators.txt";
        static List<Grant> _all;

        /// <summary>
        /// Load assigns an empty list before reading, so a missing file leaves an empty list and is
        /// not read again on every access.
        /// </summary>
        internal static List<Grant> All { get { if (_all == null) Load(); return _all; } }

        static void Load()
        {
            _all = new List<Grant>();
            List<string[]> rows = Store.Read(File);
            if (rows == null) return;
            foreach (string[] c in rows)
            {
                // Rows are KeyId, base64 key, SteamId, name, caps, issued, last seen. A row with
                // fewer than seven columns, or with bad base64, is skipped without a log entry.
                if (c.Length < 7) continue;
                try
                {
                    byte[] key = Convert.FromBase64String(c[1]);
                    _all.Add(new Grant
                    {
                        KeyId = c[0], Key = key, SteamId = c[2],
                        Name = Guard.Guard.SafeName(c[3]), Caps = (Caps)(ToInt(c[4]) & (int)CapsInfo.All),
                        Issued = ToLong(c[5]), LastSeen = ToLong(c[6])
                    });
                }
                catch { continue; }
            }
        }

        internal static void Save()
        {
            // Columns are written in the same order Load reads them, with Caps written as an int.
            Store.Write(File, All.Select(g => Line(g.KeyId, Convert.ToBase64String(g.Key), g.SteamId, g.Name, (int)g.Caps, g.Issued, g.LastSeen)),
                "LateJoinPlus moderators you promoted. Keep this file private: anyone with it can act as your moderators.");
        }

        internal static Grant ById(string keyId)
        {
            // Checking for null or empty first means an empty id returns null without loading the
            // file.
            return string.IsNullOrEmpty(keyId) ? null : All.FirstOrDefault(g => g.KeyId == keyId);
        }

        internal static Grant ForSteam(string steamId)
        {
            return string.IsNullOrEmpty(steamId) ? null : All.FirstOrDefault(g => g.SteamId == steamId);
        }

        /// <summary>New key for a player; replaces any earlier grant for the same player.</summary>
        internal static Grant Issue(string steamId, string name, Caps caps)
        {
            // Thirty-two bytes from the cryptographic random generator.
            var key = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            var g = new Grant
            {
                KeyId = KeyIdOf(key), Key = key, SteamId = steamId,
                Name = Guard.Guard.SafeName(name), Caps = caps & CapsInfo.All,
                Issued = Now, LastSeen = Now
            };
            // Removing first leaves at most one grant per SteamId after Issue, so promoting a
            // player again invalidates their old key.
            All.RemoveAll(x => x.SteamId == steamId);
            All.Add(g);
            Save();
            return g;
        }

        internal static void Remove(Grant grant)
        {
            if (grant != null && All.Remove(grant)) Save();
        }


        internal static string KeyIdOf(byte[] key)
        {
            // Deterministic, so HeldKeys can compare keys by id without storing the id.
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(key), 8);
        }
    }

    /// <summary>Keys this PC was given by hosts that promoted it, stored per host.</summary>
    internal sealed class HeldKey
    {
        public string HostSteamId;
        public string HostName;
        public byte[] Key;
        public long Received;
    }

    internal static class HeldKeys
    {
        const string File = "held-keys.txt";
        static List<HeldKey> _all;

        internal static List<HeldKey> All
        {
            get
            {
                if (_all == null)
                {
                    _all = new List<HeldKey>();
                    // A missing file gives an empty list. Rows with fewer than four columns or bad
                    // base64 are skipped.
                    foreach (string[] c in Store.Read(File) ?? new List<string[]>())
                    {
                        if (c.Length < 4) continue;
                        try
                        {
                            _all.Add(new HeldKey { HostSteamId = c[0], HostName = Guard.Guard.SafeName(c[1]), Key = Convert.FromBase64String(c[2]), Received = ToLong(c[3]) });
                        }
                        catch { continue; }
                    }
                }
                return _all;
            }
        }

        static void Save()
        {
            Store.Write(File, All.Select(k => Line(k.HostSteamId, k.HostName, Convert.ToBase64String(k.Key), k.Received)),
                "LateJoinPlus moderator keys you were given. Keep this file private: anyone with it can act as you in that host's lobbies.");
        }

        internal static List<HeldKey> For(string hostSteamId)
        {
            // Newest first. Add depends on this order when it trims the list to three keys.
            return All.Where(k => k.HostSteamId == hostSteamId).OrderByDescending(k => k.Received).ToList();
        }

        internal static void Add(string hostSteamId, string hostName, byte[] key)
        {
            string id = Grants.KeyIdOf(key);
            // Receiving a key already held for this host replaces the old entry, which refreshes
            // its Received time.
            All.RemoveAll(k => k.HostSteamId == hostSteamId && Grants.KeyIdOf(k.Key) == id);
            All.Add(new HeldKey { HostSteamId = hostSteamId, HostName = Guard.Guard.SafeName(hostName), Key = key, Received = Now });
            // Keep the three most recent keys per host so a host who hands out fresh keys
            // does not leave stale ones growing the file.
            foreach (HeldKey extra in For(hostSteamId).Skip(3)) All.Remove(extra);
            Save();
        }

        internal static void Forget(string hostSteamId, string keyId)
        {
            // A null keyId forgets every key held for that host. The file is written only if
            // something was removed.
            if (All.RemoveAll(k => k.HostSteamId == hostSteamId && (keyId == null || Grants.KeyIdOf(k.Key) == keyId)) > 0) Save();
        }

        internal static void KeepOnly(string hostSteamId, string keyId)
        {
            // Drops every key held for this host except the one with the given id. The file is
            // written only if something was removed.
            if (All.RemoveAll(k => k.HostSteamId == hostSteamId && Grants.KeyIdOf(k.Key) != keyId) > 0) Save();
        }
    }

    /// <summary>Players your LateJoinPlus moderators cannot kick or ban.</summary>
    internal static class Protected
    {
        const string File = "protected.txt";
        static Dictionary<string, string> _all;

        internal static Dictionary<string, string> All
        {
            get
            {
                if (_all == null)
                {
                    _all = new Dictionary<string, string>();
                    foreach (string[] c in Store.Read(File) ?? new List<string[]>())
                        if (c.Length >= 1 && c[0].Length > 0) _all[c[0]] = c.Length > 1 ? c[1] : "";
                }
                return _all;
            }
        }

        internal static bool Is(string steamId)
        {
            return !string.IsNullOrEmpty(steamId) && All.ContainsKey(steamId);
        }

        internal static void Set(string steamId, string name, bool on)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            // Turning protection on overwrites any stored name. Turning it off for a player not in
            // the list returns without writing.
            if (on) All[steamId] = name ?? "";
            else if (!All.Remove(steamId)) return;
            Store.Write(File, All.Select(kv => Line(kv.Key, kv.Value)), "Players your LateJoinPlus moderators can't kick or ban.");
        }
    }
}
