using System.Collections.Generic;
using System.Linq;

using LateJoinPlus.Core;

using LateJoinPlus.Menu;

using LateJoinPlus.Guard;

using HarmonyLib;

using Photon.Realtime;

using Photon.Pun;

using UnityEngine;

namespace LateJoinPlus.Moderation {
    // Which joiners you've been holding up, and whose join took ages. Only you keep this — it's your
    // history, not something to hand around — so it's just a file, read on first use and written
    // whenever it changes.
    internal static class LoadRecords
    {
        private const string File = "load-records.txt";
        private const int SlowJoinSeconds = 20; // under this it's not worth a line

        internal sealed class Record
        {
            internal string SteamId;
            internal string Name;
            internal int Holdups;
            internal int SlowestJoin;
            internal long Time;

            internal string Wire()
            {
                return Store.Line(SteamId, Name, Holdups, SlowestJoin, Time);
            }

            internal static Record From(string[] f)
            {
                // Fewer than five fields means the line can't be read, and the loader skips it;
                // any extra fields are ignored.
                if (f.Length < 5) return null;
                return new Record
                {
                    SteamId = f[0], Name = f[1],
                    Holdups = (int)Store.ToLong(f[2]), SlowestJoin = (int)Store.ToLong(f[3]),
                    Time = Store.ToLong(f[4])
                };
            }
        }

        private static Dictionary<string, Record> _all;

        private static Dictionary<string, Record> All
        {
            get
            {
                // Loaded once on first use. Later edits to the file aren't seen until the game
                // restarts.
                if (_all == null)
                {
                    _all = new Dictionary<string, Record>();
                    foreach (var f in Store.Read(File) ?? new List<string[]>())
                    {
                        var r = Record.From(f);
                        // A later line with the same steam id replaces an earlier one, and lines
                        // without an id are dropped.
                        if (r != null && !string.IsNullOrEmpty(r.SteamId)) _all[r.SteamId] = r;
                    }
                }
                return _all;
            }
        }

        private static Record RecordOf(Player player)
        {
            // We never record ourselves, and anyone without a valid steam id gets no record.
            string id = player != null && !player.IsLocal && Guard.Guard.IsSteamId(Guard.Guard.SteamIdOf(player.ActorNumber))
                      ? Guard.Guard.SteamIdOf(player.ActorNumber) : null;
            if (!Guard.Guard.IsSteamId(id)) return null;
            // A new record is only added in memory here; it reaches the file at the caller's next
            // Save.
            if (!All.TryGetValue(id, out var r)) { r = new Record { SteamId = id }; All[id] = r; }
            // Name and time are refreshed on every lookup, even when the caller then saves
            // nothing.
            r.Name = Guard.Guard.SafeName(player.NickName, player.ActorNumber);
            r.Time = Store.Now;
            return r;
        }

        private static void Save()
        {
            Store.Write(File, All.Values.Select(r => r.Wire()), "Who has held up level loads, and their slowest join (LateJoinPlus).");
        }

        // A level has been built and they're still in the lobby: one hold-up for them, once per level.
        // `actors` may include ourselves; we aren't counted.
        private static readonly HashSet<int> Counted = new HashSet<int>();
        private static LevelGenerator _countedFor;

        internal static void HeldUp(IEnumerable<int> actors)
        {
            var lg = LevelGenerator.Instance;
            // Compared by reference, so a new LevelGenerator instance starts a fresh set of
            // counted actors.
            if (lg != _countedFor) { _countedFor = lg; Counted.Clear(); }   // a new level

            bool any = false;
            foreach (int a in actors)
            {
                // Add is false for an actor already seen this level. Ourselves and actors with no
                // record are marked too, so they're skipped quickly next time.
                if (!Counted.Add(a)) continue;
                var r = RecordOf(PhotonNetwork.CurrentRoom?.GetPlayer(a));
                if (r == null) continue;
                r.Holdups++;
                any = true;
            }
            // The file is written only when some count actually went up.
            if (any) Save();
        }

        // They've been through LoadLevel: how long did that take for them?
        internal static void Joined(Player player, float seconds)
        {
            // Truncated, so 19.9 s counts as 19 and isn't recorded.
            int s = (int)seconds;
            if (s < SlowJoinSeconds) return;
            var r = RecordOf(player);
            // Only a new slowest join is stored and saved.
            if (r == null || s <= r.SlowestJoin) return;
            r.SlowestJoin = s;
            Save();
        }

        internal static int Holdups(string steamId)
        {
            return !string.IsNullOrEmpty(steamId) && All.TryGetValue(steamId, out var r) ? r.Holdups : 0;
        }

        // The line under a name badge; "" when there's nothing for them.
        internal static string For(string steamId)
        {
            if (string.IsNullOrEmpty(steamId) || !All.TryGetValue(steamId, out var r)) return "";
            return Line(r.Holdups, r.SlowestJoin);
        }

        internal static string Line(int holdups, int slowest)
        {
            var parts = new List<string>();
            if (holdups > 0) parts.Add(L.F("Level loads held up: {0}", holdups));
            // For example, Line(3, 25) gives "Level loads held up: 3 · Slowest join: 25 s", and
            // Line(0, 0) gives "".
            if (slowest >= SlowJoinSeconds) parts.Add(L.F("Slowest join: {0} s", slowest));
            return string.Join(" · ", parts);
        }
    }
}
