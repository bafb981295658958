using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace LateJoinPlus.Moderation
{
    // A grant is one moderator the host promoted. Its secret is the whole
    // trust model for that person: anyone holding it can act as that
    // moderator, which is why moderators.txt must never be shared.
    internal sealed class Grant
    {
        internal string KeyId;
        internal byte[] Key;
        internal string SteamId;
        internal string Name;
        internal Caps Caps;
        internal long Issued;
        internal long LastSeen;
    }

    // Who the host has granted moderation to. Each person has their own key,
    // and the host recognises messages made with it. Revoking a key locks out
    // a moderator for good, even if they keep the file.
    internal static class Grants
    {
        /// <summary>
        /// Each row holds key id, base64 key, Steam id, name, caps, issued and last seen. Rows with
        /// fewer fields, or with a bad key, are dropped silently.
        /// </summary>
        const string File = "moderators.txt";
        static List<Grant> _all;

        internal static List<Grant> All
        {
            // Loaded lazily on first use. An unreadable file gives an empty list, and the next
            // Save overwrites the file with it.
            get { if (_all == null) Load(); return _all; }
        }

        static void Load()
        {
            _all = new List<Grant>();
            List<string[]> rows = Store.Read(File);
            if (rows == null) return;

            foreach (string[] row in rows)
            {
                if (row.Length < 7) continue;
                try
                {
                    _all.Add(new Grant
                    {
                        KeyId = row[0],
                        Key = Convert.FromBase64String(row[1]),
                        SteamId = row[2],
                        Name = row[3],
                        Caps = (Caps)(Store.ToInt(row[4]) & 0xFF),
                        Issued = Store.ToLong(row[5]),
                        LastSeen = Store.ToLong(row[6]),
                    });
                }
                catch { }
            }
        }

        internal static void Save()
        {
            Store.Write(File, All.Select(g => Store.Line(g.KeyId, Convert.ToBase64String(g.Key), g.SteamId, g.Name, (int)g.Caps, g.Issued, g.LastSeen)),
                "LateJoinPlus moderators you promoted. Keep this file private: anyone with it can act as your moderators.");
        }

        internal static Grant ById(string keyId)
        {
            return string.IsNullOrEmpty(keyId) ? null : All.FirstOrDefault(g => g.KeyId == keyId);
        }

        internal static Grant ForSteam(string steamId)
        {
            return string.IsNullOrEmpty(steamId) ? null : All.FirstOrDefault(g => g.SteamId == steamId);
        }

        // Promoting someone already promoted re-issues (new key, caps as
        // chosen) rather than leaving two grants for the same person.
        internal static Grant Issue(string steamId, string name, Caps caps)
        {
            // A 32-byte random key from the system CSPRNG.
            byte[] key = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(key);

            Grant grant = new Grant
            {
                KeyId = KeyIdOf(key),
                Key = key,
                SteamId = steamId,
                Name = name,
                Caps = caps & CapsInfo.All,
                Issued = Store.Now,
                LastSeen = Store.Now,
            };

            // Any earlier grant for this Steam id is dropped. Its key then matches nothing, so the
            // old key is revoked as well.
            All.RemoveAll(g => g.SteamId == steamId);
            All.Add(grant);
            Save();
            return grant;
        }

        internal static void Remove(Grant grant)
        {
            if (grant != null && All.Remove(grant)) Save();
        }

        internal static string KeyIdOf(byte[] key)
        {
            // The first 8 bytes of the key's SHA-256, used as its public id, so the key itself
            // never has to be named.
            using (SHA256 sha = SHA256.Create()) return Store.Hex(sha.ComputeHash(key), 8);
        }
    }

    // A key handed to us by a host. A moderator can have several (different
    // lobbies run by different hosts).
    internal sealed class HeldKey
    {
        internal string HostSteamId;
        internal string HostName;
        internal byte[] Key;
        internal long Received;
    }
}
