/*
 * Keeps personal player data in text files on this computer: tags as bit flags per steam id,
 * free-form notes, and end times for timed blocks. Each store loads its file into a static cache
 * on first access through Store.Read, and each change rewrites the whole file from that cache with
 * Store.Write, so every edit must go through the cached collection. The host-only death drop log
 * sits apart from the files: when a player dies it finds the items they held and starts a
 * coroutine per item that logs the item's physics and ownership state at three fixed delays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LateJoinPlus.Core;

namespace LateJoinPlus.Moderation
{
    /// <summary>Personal labels saved on this computer, one steam id per line. Only ever shown in your own list.</summary>
    internal static class PlayerTags
    {
        /// <summary>
        /// Relative name passed to Store.Read and Store.Write; the header text given on write is
        /// what appears at the top of the file.
        /// </summary>
        private const string File = "player-tags.txt";

        /// <summary>
        /// A name's position in this array is its bit: Reliable is 1, Keep an eye on is 2, Caused
        /// trouble is 4. Three names means three bits, which is why loaded values are masked with
        /// 0x7.
        /// </summary>
        internal static readonly string[] Names = { L.N("Reliable"), L.N("Keep an eye on"), L.N("Caused trouble") };

        private static Dictionary<string, int> _all;

        private static Dictionary<string, int> All
        {
            get
            {
                // Built once. Lines whose first field is not a steam id or that have fewer than
                // two fields are dropped. A repeated id keeps the last line read. A stored value
                // of 13 becomes 13 & 7 = 5, that is Reliable plus Caused trouble.
                if (_all == null)
                {
                    _all = new Dictionary<string, int>();
                    foreach (string[] parts in Store.Read(File) ?? new List<string[]>())
                        if (parts.Length >= 2 && Guard.Guard.IsSteamId(parts[0])) _all[parts[0]] = Store.ToInt(parts[1]) & 0x7;
                }
                return _all;
            }
        }

        internal static int Bits(string steamId)
        {
            int bits;
            // A null id returns 0 before the lookup, since a dictionary throws on a null key.
            return steamId != null && All.TryGetValue(steamId, out bits) ? bits : 0;
        }

        internal static void Toggle(string steamId, int index)
        {
            // An out-of-range index is ignored here, which also covers Set calls with a bad index.
            if (index < 0 || index >= Names.Length) return;
            if (!Guard.Guard.IsSteamId(steamId)) return;
            // Flips a single bit. With bits 1 and index 0 the result is 0, so the entry is removed
            // rather than saved as an empty line.
            int bits = Bits(steamId) ^ (1 << index);
            if (bits == 0) All.Remove(steamId); else All[steamId] = bits;
            Store.Write(File, All.Select(p => Store.Line(p.Key, p.Value)), "Personal player tags (LateJoinPlus). Only on this computer.");
        }

        // Toggles only a tag whose state differs, so setting it to what it already is writes nothing.
        internal static void Set(string steamId, int index, bool on)
        {
            if (((Bits(steamId) >> index & 1) == 1) != on) Toggle(steamId, index);
        }

        internal static string Shown(string steamId)
        {
            int bits = Bits(steamId);
            var parts = new List<string>();
            // Names come out in bit order, so bits 5 show as "Reliable / Caused trouble". No tags
            // gives an empty string.
            for (int i = 0; i < Names.Length; i++) if ((bits & (1 << i)) != 0) parts.Add(L.T(Names[i]));
            return string.Join(" / ", parts);
        }
    }

    /// <summary>One personal note about a player. Stored in notes.txt.</summary>
    internal sealed class Note
    {
        /// <summary>
        /// Field order here matches the order Wire writes and Parse reads.
        /// </summary>
        internal string Id, SteamId, Name, Text, Author, AuthorSteamId;
        internal long Time;

        internal string Wire()
        {
            return Store.Line(Id, SteamId, Name, Text, Author, AuthorSteamId, Time);
        }

        internal static Note Parse(string line)
        {
            string[] parts = Store.Fields(line);
            // A line with fewer than seven fields gives null, which the Notes loader skips. The
            // name passes through SafeName on load as well as on Add.
            if (parts.Length < 7) return null;
            return new Note
            {
                Id = parts[0],
                SteamId = parts[1],
                Name = Guard.Guard.SafeName(parts[2]),
                Text = parts[3],
                Author = parts[4],
                AuthorSteamId = parts[5],
                Time = Store.ToLong(parts[6])
            };
        }
    }

    internal static class Notes
    {
        private const string File = "notes.txt";
        internal const int MaxLength = 200;

        private static List<Note> _all;

        internal static List<Note> All
        {
            get
            {
                if (_all == null)
                {
                    _all = new List<Note>();
                    foreach (string[] parts in Store.Read(File) ?? new List<string[]>())
                    {
                        // Store.Read hands back split fields. They are escaped again and joined
                        // with tabs so each note goes through the same Note.Parse path as a single
                        // raw line.
                        Note note = Note.Parse(string.Join("\t", parts.Select(Store.Escape).ToArray()));
                        if (note != null) _all.Add(note);
                    }
                }
                return _all;
            }
        }

        internal static List<Note> For(string steamId)
        {
            // Oldest first. OrderBy is stable, so notes with equal times keep the order in which
            // they were added.
            return All.Where(n => n.SteamId == steamId).OrderBy(n => n.Time).ToList();
        }

        internal static Note Add(string steamId, string name, string text, string author, string authorSteamId, long time = 0)
        {
            // Cleaning comes before the empty check, so text made only of whitespace or line
            // breaks is rejected and null is returned.
            text = Clean(text, MaxLength);
            if (string.IsNullOrEmpty(steamId) || text.Length == 0) return null;
            Note note = new Note
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 10),
                SteamId = steamId,
                Name = Guard.Guard.SafeName(name),
                Text = text,
                Author = Clean(author, 40),
                AuthorSteamId = authorSteamId ?? "",
                Time = time > 0 ? time : Store.Now
            };
            All.Add(note);
            Save();
            return note;
        }

        internal static Note Remove(string id)
        {
            Note note = All.FirstOrDefault(n => n.Id == id);
            // An unknown id writes nothing and returns null.
            if (note == null) return null;
            All.Remove(note);
            Save();
            return note;
        }

        private static void Save()
        {
            Store.Write(File, All.Select(n => n.Wire()), "Notes about players (LateJoinPlus).");
        }

        internal static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Line breaks and tabs become spaces so a note stays on one line of the file. Angle
            // brackets become look-alike characters so the text cannot form rich-text tags.
            // Tracing "  hi\n<b>  " gives "hi ‹b›" before the cut.
            s = s.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
            s = s.Replace("<", "‹").Replace(">", "›");
            return SafeText.Cut(s.Trim(), max);
        }
    }

    /// <summary>When a timed block runs out. Absent means the block is for good.</summary>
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
                    foreach (string[] parts in Store.Read(File) ?? new List<string[]>())
                        if (parts.Length >= 2) _all[parts[0]] = Store.ToLong(parts[1]);
                }
                return _all;
            }
        }

        internal static long Until(string steamId)
        {
            long t;
            return steamId != null && All.TryGetValue(steamId, out t) ? t : 0;
        }

        internal static void Set(string steamId, int hours)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            // Unix seconds. The 3600L keeps the product in long, so 48 hours adds 172800. Zero or
            // fewer hours removes the entry; if there was none, nothing is written.
            if (hours > 0) All[steamId] = Store.Now + hours * 3600L;
            else if (!All.Remove(steamId)) return;
            Save();
        }

        internal static void Save()
        {
            Store.Write(File, All.Select(kv => Store.Line(kv.Key, kv.Value)), "When timed LateJoinPlus blocks end (Unix time).");
        }

        internal static string Describe(string steamId)
        {
            long until = Until(steamId);
            // Missing or 0 means permanent. A time already past gives a negative span, which reads
            // as "ends within the hour".
            if (until <= 0) return "for good";
            TimeSpan left = DateTimeOffset.FromUnixTimeSeconds(until) - DateTimeOffset.UtcNow;
            if (left.TotalHours < 1) return "ends within the hour";
            // Rounded up: 5.2 hours left shows as 6 h, 1.3 days as 2 days.
            if (left.TotalDays < 1) return "ends in " + (int)Math.Ceiling(left.TotalHours) + " h";
            return "ends in " + (int)Math.Ceiling(left.TotalDays) + " days";
        }

        internal static string LengthName(int hours)
        {
            if (hours <= 0) return "for good";
            // Whole days only, with leftover hours dropped, so 50 hours reads "2 days".
            if (hours >= 24) return (hours / 24) + (hours == 24 ? " day" : " days");
            return hours + " hours";
        }
    }

    /// <summary>Writes the host's log where an item ends up once a player dies. Changes nothing.</summary>
    internal static class DeathDropLog
    {
        /// <summary>
        /// Caps how many held items one death starts watchers for.
        /// </summary>
        private const int MostPerDeath = 8;

        private static bool Hosting
        {
            // True only for the master client while in a room; every public entry point checks it
            // first.
            get { return Photon.Pun.PhotonNetwork.InRoom && Photon.Pun.PhotonNetwork.IsMasterClient; }
        }

        private static string NameOf(PlayerAvatar a)
        {
            return a == null ? "?" : LateJoinPlus.Guard.Guard.Trim(Reflect.Get<string>(PlayerName, a) ?? "?");
        }

        internal static string Describe(PhysGrabObject o, UnityEngine.Vector3 from)
        {
            UnityEngine.Transform t = o.transform;
            UnityEngine.Rigidbody body = o.GetComponent<UnityEngine.Rigidbody>();
            ItemEquippable eq = o.GetComponent<ItemEquippable>();
            Photon.Pun.PhotonView view = o.GetComponent<Photon.Pun.PhotonView>();
            float floor;
            UnityEngine.RaycastHit hit;
            // Casts down up to 20 m against all layers, ignoring triggers, from 5 cm above the
            // item so a surface it rests on is still reached. No hit gives -1, shown as "none
            // below".
            floor = UnityEngine.Physics.Raycast(t.position + UnityEngine.Vector3.up * 0.05f, UnityEngine.Vector3.down, out hit, 20f, ~0, UnityEngine.QueryTriggerInteraction.Ignore)
                ? hit.distance
                : -1f;
            // Items without ItemEquippable show state "-", owner -1 (left out of the text) and pin
            // 0.
            string state = eq == null ? "-" : (Reflect.Get<object>(StateField, eq) ?? "?").ToString();
            int owner = eq == null ? -1 : Reflect.Get<int>(OwnerField, eq);
            float pinned = eq == null ? 0f : Reflect.Get<float>(TeleportTimer, eq);
            string grabbers = string.Join(",", o.playerGrabbing.Where(g => g != null && g.playerAvatar != null).Select(g => NameOf(g.playerAvatar)).ToArray());
            UnityEngine.Collider[] cols = o.GetComponentsInChildren<UnityEngine.Collider>(true);
            // Counts include colliders on inactive children. The ratio shows how many solid
            // colliders are still enabled.
            int enabled = cols.Count(c => c != null && c.enabled && !c.isTrigger);
            int present = cols.Count(c => c != null && !c.isTrigger);
            return o.name + " #" + (view == null ? 0 : view.ViewID)
                + " " + UnityEngine.Vector3.Distance(t.position, from).ToString("0.0") + " m away, floor "
                + (floor < 0 ? "none below" : floor.ToString("0.00") + " m")
                + " | state " + state + (owner > 0 ? " owner " + owner : "") + " | held by " + (grabbers.Length > 0 ? grabbers : "nobody")
                + " | kinematic " + (body != null && body.isKinematic) + " collisions " + (body != null && body.detectCollisions)
                + " colliders on " + enabled + "/" + present
                + " | active " + Reflect.Get<bool>(ActiveField, o, true)
                + " deactivate " + Reflect.Get<float>(DeactivateTimer, o, 0f).ToString("0.##")
                + " pin " + pinned.ToString("0.##")
                + " | view owner " + (view == null || view.Owner == null ? "room" : view.Owner.ActorNumber.ToString());
        }

        /// <summary>
        /// Offsets from one shared start time, not added together, so the last check is 3 s after
        /// the watch began.
        /// </summary>
        private static readonly float[] Checks = { 0.15f, 0.5f, 3f };
        /// <summary>
        /// Avatar instance id to the time its death was last logged, used to drop repeats within 5
        /// seconds.
        /// </summary>
        private static readonly Dictionary<int, float> Deaths = new Dictionary<int, float>();
        private static readonly System.Reflection.FieldInfo StateField = Reflect.Field(typeof(ItemEquippable), "currentState");
        private static readonly System.Reflection.FieldInfo OwnerField = Reflect.Field(typeof(ItemEquippable), "ownerPlayerId");
        private static readonly System.Reflection.FieldInfo ActiveField = Reflect.Field(typeof(PhysGrabObject), "isActive");
        private static readonly System.Reflection.FieldInfo DeactivateTimer = Reflect.Field(typeof(PhysGrabObject), "timerAlterDeactivate");
        private static readonly System.Reflection.FieldInfo TeleportTimer = Reflect.Field(typeof(ItemEquippable), "teleportPositionForcedTimer");
        private static readonly System.Reflection.FieldInfo PlayerName = Reflect.Field(typeof(PlayerAvatar), "playerName");

        private static void Watch(PhysGrabObject o, UnityEngine.Vector3 from, string why)
        {
            var runner = LateJoinPlus.Join.JoinQueue.Runner;
            if (runner == null || o == null) return;
            // Coroutines run on the JoinQueue runner. Without it no watching happens and nothing
            // is logged.
            runner.StartCoroutine(Follow(o, from, why));
        }

        private static System.Collections.IEnumerator Follow(PhysGrabObject o, UnityEngine.Vector3 from, string why)
        {
            float started = UnityEngine.Time.unscaledTime;
            foreach (float at in Checks)
            {
                // Unscaled time, so pausing or a changed time scale does not stretch the delays;
                // the loop waits one frame at a time.
                while (UnityEngine.Time.unscaledTime - started < at)
                    yield return null;
                // Unity's null check is also true for a destroyed object, which ends the watch
                // early.
                if (o == null)
                {
                    Log.Info("[Death drop] An item " + why + " is gone (destroyed or picked up into a slot).");
                    yield break;
                }
                string detail;
                // A failing read is logged in place of the detail, so later checks still run.
                try { detail = Describe(o, from); }
                catch (Exception e) { detail = "couldn't read it: " + e.Message; }
                Log.Info("[Death drop] +" + at.ToString("0.##") + " s, " + why + ": " + detail);
            }
        }

        /// <summary>Anything forced out of a dead player's equipment slot.</summary>
        internal static void OnSlotDrop(ItemEquippable item, bool isForceUnequip)
        {
            try
            {
                // Only forced unequips are followed, not ordinary ones.
                if (!Hosting || !isForceUnequip || item == null) return;
                PhysGrabObject o = item.GetComponent<PhysGrabObject>();
                if (o != null) Watch(o, o.transform.position, "dropped from a dead player's slot");
            }
            catch (Exception e) { Log.Debug("Death drop log: " + e.Message); }
        }

        internal static void OnDeath(PlayerAvatar avatar)
        {
            try
            {
                if (!Hosting || avatar == null || !AdminActions.IsDead(avatar)) return;
                float now = UnityEngine.Time.unscaledTime;
                int key = avatar.GetInstanceID();
                float before;
                // A second report for the same avatar within 5 seconds is ignored: a death at 10.0
                // s and another at 12.0 s logs once. Older entries are pruned before the new time
                // is stored.
                if (Deaths.TryGetValue(key, out before) && now - before < 5) return;
                foreach (int stale in Deaths.Where(x => now - x.Value >= 5).Select(x => x.Key).ToArray()) Deaths.Remove(stale);
                Deaths[key] = now;
                UnityEngine.Vector3 from = avatar.transform.position;
                PhysGrabber grabber = avatar.physGrabber;
                // Scans every PhysGrabObject for one whose grabbing list holds this player's
                // grabber, keeping the first eight found.
                List<PhysGrabObject> held = grabber == null
                    ? new List<PhysGrabObject>()
                    : UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().Where(o => o != null && o.playerGrabbing.Contains(grabber)).Take(MostPerDeath).ToList();
                Log.Info("[Death drop] " + NameOf(avatar) + " died; the host shows them holding " + held.Count + " item(s).");
                // Distances in the log are measured from where the player died, not from where
                // each item was.
                foreach (PhysGrabObject o in held) Watch(o, from, "held by " + NameOf(avatar) + " when they died");
            }
            catch (Exception e) { Log.Debug("Death drop log: " + e.Message); }
        }
    }
}
