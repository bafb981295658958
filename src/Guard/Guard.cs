/*
 * Keeps this machine's lobby defence state: per-room sets of blocked, pending and banned actor
 * numbers, plus three files on this PC, which hold the Steam ID Block List, saved player names and
 * dated attack strikes. Flag and FlagVoice take a reported attack. Flag then either only warns,
 * blocks the actor locally, queues a ban that TryBans sends once this client is master client, or
 * adds the Steam ID to the Block List, at once or on a second strike within StrikeDays. RoomCheck
 * has to run on every room change, because it clears the per-room sets and snapshots the names
 * already known. The files are read lazily on first use, and Block, Unblock and the automatic
 * block undo an in-memory change whose save fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using LateJoinPlus.Moderation;
using UnityEngine;

namespace LateJoinPlus.Guard
{
    /// <summary>
    /// Lobby Guard: flags, blocks and bans players who attack the lobby. It also keeps
    /// the Block List, the saved player names and the attack strikes on this PC.
    /// </summary>
    internal static class Guard
    {
        /// <summary>
        /// The old config setting that held blocked IDs; MoveConfigBlocks empties it once its IDs
        /// are saved to the Block List file.
        /// </summary>
        internal static ConfigEntry<string> BlockedSteamIdsEntry;
        /// <summary>
        /// When false, Flag only warns about detections that are not clear-cut and never blocks for
        /// them.
        /// </summary>
        internal static bool EnforceHeuristics;

        internal static bool On = true;
        /// <summary>
        /// When true, every newly blocked actor is also queued for a ban.
        /// </summary>
        internal static bool AutoBan = true;
        /// Add the Steam ID of anyone we save the lobby from, so it stays
        /// blocked in every lobby after that.
        internal static bool AutoBlockAttackers = true;

        /// <summary>
        /// Photon actor numbers whose messages are ignored; actor numbers belong to one room, so
        /// RoomCheck clears this on every room change.
        /// </summary>
        static readonly HashSet<int> Blocked = new HashSet<int>();
        /// <summary>
        /// Blocked actor numbers from the voice connection, kept apart from Blocked because
        /// FlagVoice receives voice actor numbers, not room actor numbers.
        /// </summary>
        static readonly HashSet<int> BlockedVoice = new HashSet<int>();
        /// <summary>
        /// Actors waiting for this client to become master client so TryBans can ban them.
        /// </summary>
        static readonly HashSet<int> PendingBans = new HashSet<int>();
        /// <summary>
        /// Actors a ban was already raised for, so neither TryBans nor a repeat flag sends it
        /// twice.
        /// </summary>
        static readonly HashSet<int> Banned = new HashSet<int>();
        static HashSet<string> _blockList;
        static string _room;

        const string BlocksFile = "blocked.txt";
        const string NamesFile = "player-names.txt";
        const string OldNamesFile = "brineno.latejoinplus.names.txt";

        /// <summary>
        /// Cached Harmony accessor for the private steamID field of PlayerAvatar, built on first
        /// use by SteamIdRef.
        /// </summary>
        static AccessTools.FieldRef<PlayerAvatar, string> _steamId;
        internal static AccessTools.FieldRef<PlayerAvatar, string> SteamIdRef =>
            _steamId ?? (_steamId = AccessTools.FieldRefAccess<PlayerAvatar, string>("steamID"));

        internal static bool IsBlocked(int actor)
        {
            return Blocked.Contains(actor);
        }

        internal static bool IsVoiceBlocked(int voiceActor)
        {
            return BlockedVoice.Contains(voiceActor);
        }

        /// <summary>
        /// Runs its body only when the room name changes, and leaving a room (null) counts as a
        /// change.
        /// </summary>
        internal static void RoomCheck()
        {
            string room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.Name : null;
            if (room == _room) return;
            _room = room;
            // Retries a strikes file that could not be read earlier and writes strikes that failed
            // to save before; errors are counted, not thrown.
            try { LoadStrikes(); SaveStrikes(); }
            catch (Exception e) { Suppressed.Report("Lobby Guard attack strikes", e); }
            // The snapshot is taken before names from the new room are remembered, so SeenBefore
            // can tell returning players from new ones.
            _knownBeforeRoom = new HashSet<string>(Names.Keys);
            // The same actor number can belong to someone else in the next room, so all per-room
            // sets and detector state start empty.
            Blocked.Clear();
            BlockedVoice.Clear();
            PendingBans.Clear();
            Banned.Clear();
            Watch.Reset();
            Firewall.Reset();
            HostHijack.Reset();
            VoiceGuard.Reset();
        }

        /// <summary>
        /// Steam IDs to block in every lobby, read from blocked.txt. Lines without
        /// a valid 17 digit Steam ID don't count.
        /// </summary>
        internal static HashSet<string> BlockList
        {
            get
            {
                if (_blockList == null)
                {
                    // Each line comes back as an array of fields; only the first field, trimmed,
                    // is used as the ID.
                    var lines = Store.Read(BlocksFile);
                    // When the file can't be read, an empty set is returned without being cached,
                    // so the next access reads the file again.
                    if (lines == null) return new HashSet<string>();
                    _blockList = new HashSet<string>(lines
                        .Where(f => f.Length > 0)
                        .Select(f => f[0].Trim())
                        .Where(IsSteamId));
                }
                return _blockList;
            }
        }

        /// <summary>
        /// Whether the block list file exists.
        /// </summary>
        internal static bool BlocksSaved => File.Exists(Path.Combine(Store.Folder, BlocksFile));

        /// <summary>Write the block list out. False if it could not be saved.</summary>
        internal static bool SaveBlockList()
        {
            // Sorted by ordinal comparison so the saved file has the same order whatever order the
            // IDs were added in.
            return Store.Write(BlocksFile,
                BlockList.OrderBy(id => id, StringComparer.Ordinal),
                "Your LateJoinPlus Block List (Steam IDs). Kept on this PC for every mod profile, not in the profile, so sharing a profile code doesn't share it.");
        }

        /// <summary>
        /// Move the IDs out of the BlockedSteamIds setting into the Block List
        /// file kept on this PC.
        /// </summary>
        internal static void MoveConfigBlocks()
        {
            var raw = BlockedSteamIdsEntry?.Value ?? "";
            // An empty or whitespace setting has nothing to move, and the setting is left
            // untouched.
            if (raw.Trim().Length == 0) return;

            var entries = raw.Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // Count enumerates every valid ID, so each one reaches BlockList.Add, and only the IDs
            // that were new are counted.
            int moved = entries.Where(IsSteamId).Count(id => BlockList.Add(id));

            // The setting is emptied only after a successful save, so a failed write leaves the
            // IDs in the setting for the next run to retry.
            if (!SaveBlockList()) return;

            var wrong = entries.Where(s => !IsSteamId(s)).ToList();
            if (wrong.Count > 0)
                GuardLog.Source.LogWarning("[Lobby Guard] Not added to your Block List (a Steam ID is 17 digits): " +
                    string.Join(", ", wrong.Select(s => Trim(s))) + ".");

            BlockedSteamIdsEntry.Value = "";
            GuardLog.Source.LogInfo($"[Lobby Guard] Moved {moved} new Steam ID(s) from the BlockedSteamIds setting to your Block List, which is now kept on this PC instead of in the mod profile.");
        }

        /// <summary>
        /// Add IDs to the block list without logging them. Returns how many were new.
        /// </summary>
        internal static int AddToBlockListQuietly(IEnumerable<string> ids)
        {
            // Null entries become empty strings and fail IsSteamId. Nothing is logged and the file
            // is written only when something new was added.
            int added = ids
                .Select(s => (s ?? "").Trim()).Where(IsSteamId).Count(id => BlockList.Add(id));
            if (added > 0) SaveBlockList();
            return added;
        }

        /// <summary>
        /// Whether a Steam ID is on the block list already.
        /// </summary>
        internal static bool OnBlockList(string steamId)
        {
            return !string.IsNullOrEmpty(steamId) && BlockList.Contains(steamId);
        }

        static void AddToBlockList(string steamId)
        {
            // Gated by AutoBlockAttackers, so an attacker is blocked for the current room but
            // never remembered when that is off.
            if (!AutoBlockAttackers || !IsSteamId(steamId) || BlockList.Contains(steamId)) return;
            BlockList.Add(steamId);
            if (!SaveBlockList())
            {
                // Undoes the in-memory add so the set matches the file, and the next attack can
                // try again.
                BlockList.Remove(steamId);
                return;
            }
            GuardLog.Source.LogInfo($"[Lobby Guard] Added Steam ID {steamId} to your block list.");
        }

        /// <summary>
        /// Steam IDs flagged for an attack, with when (UTC). A second attack from the
        /// same Steam ID within StrikeDays adds it to the block list. Kept in
        /// attack-strikes.txt on this PC.
        /// </summary>
        static bool _strikesLoaded;
        /// <summary>
        /// Set when a strike with a valid Steam ID is noted; cleared only after the file is
        /// written.
        /// </summary>
        static bool _strikesDirty;
        static readonly Dictionary<string, DateTime> _strikes = new Dictionary<string, DateTime>();
        internal const int StrikeDays = 30;
        const string StrikesFile = "attack-strikes.txt";
        /// <summary>
        /// Minute precision, read and written as UTC with the invariant culture, so a saved strike
        /// loses its seconds.
        /// </summary>
        const string StrikeStamp = "yyyy-MM-dd HH:mm";

        internal static void LoadStrikes()
        {
            // Runs at most once per session after a successful read; after an unreadable file,
            // _strikesLoaded stays false.
            if (_strikesLoaded) return;
            var lines = Store.Read(StrikesFile);
            if (lines == null) return; // Unreadable: retry on a later lobby.
            foreach (var f in lines)
                if (f.Length >= 2 && IsSteamId(f[0]) &&
                    DateTime.TryParseExact(f[1], StrikeStamp, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t))
                {
                    // When a Steam ID appears on several lines, the latest timestamp wins.
                    if (!_strikes.TryGetValue(f[0], out var seen) || seen < t) _strikes[f[0]] = t;
                }
            _strikesLoaded = true;
        }

        internal static void SaveStrikes()
        {
            if (!_strikesDirty) return;
            // Loads first so that saving can't overwrite strikes already on disk with only the
            // ones noted this session; if the file still can't be read, the strikes stay dirty.
            LoadStrikes();
            if (!_strikesLoaded) return;
            var now = DateTime.UtcNow;
            // Strikes older than StrikeDays are dropped, and the rest are sorted oldest first so
            // that Skip keeps the newest 300.
            var kept = _strikes.Where(kv => StrikeCounts(kv.Value, now)).OrderBy(kv => kv.Value).ToList();
            if (Store.Write(StrikesFile, kept.Skip(Math.Max(0, kept.Count - 300))
                .Select(kv => Store.Line(kv.Key, kv.Value.ToString(StrikeStamp, CultureInfo.InvariantCulture))),
                "Steam IDs Lobby Guard banned from a lobby for a data flood or chat spam, and when (UTC). A second time within " + StrikeDays + " days adds the ID to your Block List. Kept on this PC."))
                _strikesDirty = false;
        }

        /// <summary>
        /// Example: a strike 20 days ago counts and one 31 days ago doesn't. A strike dated after
        /// now (the clock was set back) doesn't count either.
        /// </summary>
        internal static bool StrikeCounts(DateTime earlier, DateTime now) =>
            now >= earlier && (now - earlier).TotalDays <= StrikeDays;

        /// <summary>The earlier strike that still counts, if any; this one is recorded.</summary>
        internal static DateTime? EarlierStrike(Dictionary<string, DateTime> strikes, string steamId, DateTime now)
        {
            // Returns the earlier strike if it still counts. It always records now as the latest
            // strike, so a third attack is measured against the second.
            if (strikes == null || !IsSteamId(steamId)) return null;
            var earlier = strikes.TryGetValue(steamId, out var t) && StrikeCounts(t, now) ? (DateTime?)t : null;
            strikes[steamId] = now;
            return earlier;
        }

        static DateTime? NoteStrike(string steamId)
        {
            var earlier = EarlierStrike(_strikes, steamId, DateTime.UtcNow);
            // Only a valid Steam ID was recorded by EarlierStrike, so only that makes the file
            // need saving.
            _strikesDirty |= IsSteamId(steamId);
            return earlier;
        }

        internal static void Flag(int actor, string reason, bool clearCut, bool remember = true)
        {
            // Invalid actor numbers and this client itself are never flagged.
            if (actor <= 0 || actor == PhotonNetwork.LocalPlayer?.ActorNumber) return;
            var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            string who = Describe(player, actor);

            // A non-host client can't ban the master client, and ignoring the host's messages
            // would break the game, so this case only warns once per actor and reason.
            if (player != null && player.IsMasterClient && !PhotonNetwork.IsMasterClient)
            {
                if (Watch.WarnOnce(actor, reason))
                    GuardLog.Source.LogWarning($"[Lobby Guard] The host {who} {reason}. Not blocked: you're in their lobby, and ignoring the host would break your game. Leave if you don't trust them.");
                return;
            }

            // A takeover moved the host role but the real host's game is still acting as host: not a flood.
            if (HostHijack.IsRealHost(actor))
            {
                if (Watch.WarnOnce(actor, reason))
                    GuardLog.Source.LogWarning($"[Lobby Guard] The real host {who} {reason}. Not blocked: the host role was just moved by a takeover, and their game was still acting as host.");
                return;
            }

            if (!clearCut && !EnforceHeuristics)
            {
                if (Watch.WarnOnce(actor, reason))
                    GuardLog.Source.LogWarning($"[Lobby Guard] Suspicious: {who} {reason}. (Not blocked: EnforceHeuristics is off.)");
                return;
            }

            // A repeat flag for an actor who is already blocked does nothing, so blocking,
            // logging, banning and the block list each happen once per actor per room.
            if (!Blocked.Add(actor)) return;
            DateTime? earlier = null;
            // Clear-cut flags with remember false go to the Block List only on a second strike;
            // with remember true they go at once; flags that are not clear-cut never do.
            if (clearCut && !remember)
            {
                try { earlier = NoteStrike(SteamIdOf(actor)); } catch (Exception e) { Suppressed.Report("Lobby Guard attack strikes", e); }
                // The earlier strike is stored in UTC but shown in local time, for example "Mar 4
                // 21:07".
                if (earlier.HasValue) reason += " (their second attack: the first was on " +
                    earlier.Value.ToLocalTime().ToString("MMM d HH:mm", CultureInfo.InvariantCulture) + ")";
            }
            Report.Blocked();
            GuardLog.Source.LogWarning($"[Lobby Guard] BLOCKED {who}: {reason}. Their messages and voice are now ignored on this machine.");
            Hub.LobbyGuardEvent(actor, reason);
            // If this client isn't master client yet, the actor stays in PendingBans until a later
            // TryBans call can send the ban.
            if (AutoBan) { PendingBans.Add(actor); TryBans(); }
            if (clearCut && (remember || earlier.HasValue)) AddToBlockList(SteamIdOf(actor));
        }

        internal static void FlagVoice(int voiceActor, Player voicePlayer, string reason)
        {
            // Each voice actor is blocked and logged once per room.
            if (!BlockedVoice.Add(voiceActor)) return;
            var nick = voicePlayer?.NickName;
            var userId = voicePlayer?.UserId;
            GuardLog.Source.LogWarning($"[Lobby Guard] BLOCKED voice from '{Trim(nick)}' (voice player #{voiceActor}{(string.IsNullOrEmpty(userId) ? "" : ", " + SteamText(userId))}): {reason}.");
            // Links the voice sender to room players by UserId and flags each match as clear-cut
            // with remember on, so those players are also blocked, banned if AutoBan is on, and
            // block-listed if AutoBlockAttackers is on.
            if (!string.IsNullOrEmpty(userId) && PhotonNetwork.CurrentRoom != null)
                foreach (var p in PhotonNetwork.CurrentRoom.Players.Values)
                    if (p != null && !p.IsLocal && p.UserId == userId) Flag(p.ActorNumber, "voice attack: " + reason, true);
        }

        /// <summary>Bans the pending players once we are the master client.</summary>
        internal static void TryBans()
        {
            // Needs a room and the master client role, and is held back while HostHijack.StandIn
            // is true. The queue is kept for a later call.
            if (PendingBans.Count == 0 || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || HostHijack.StandIn) return;
            foreach (var actor in PendingBans.ToArray())
            {
                // Each actor leaves the queue even if it has left the room; marking it banned
                // first means a failed or skipped ban is not retried.
                PendingBans.Remove(actor);
                if (!Banned.Add(actor)) continue;
                if (PhotonNetwork.CurrentRoom.GetPlayer(actor) == null) continue;
                try
                {
                    // The same event Ban raises, sent reliably to everyone in the room.
                    PhotonNetwork.RaiseEvent(124, new object[] { actor }, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
                    Report.Banned();
                    GuardLog.Source.LogWarning($"[Lobby Guard] Banned {Describe(PhotonNetwork.CurrentRoom.GetPlayer(actor), actor)} from your lobby.");
                }
                catch (Exception e) { GuardLog.Source.LogError("[Lobby Guard] Ban failed: " + e.Message); }
            }
        }

        /// <summary>Kicks one player now, without saving them to the block list. Only the host of a lobby can do this.</summary>
        internal static bool Kick(int actor)
        {
            var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            // Needs the master client role and a remote player who is still in the room. A kick
            // goes to neither Banned nor the Block List.
            if (!PhotonNetwork.IsMasterClient || player == null || player.IsLocal) return false;
            PhotonNetwork.RaiseEvent(123, new object[] { actor }, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
            GuardLog.Source.LogInfo($"[Lobby Guard] You kicked {Describe(player, actor)}.");
            return true;
        }

        /// <summary>
        /// Bans one player right now. Only the host can. With addToBlockList their
        /// Steam ID also goes on the block list.
        /// </summary>
        internal static bool Ban(int actor, bool addToBlockList)
        {
            var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            if (!PhotonNetwork.IsMasterClient || player == null || player.IsLocal) return false;
            // Happens before the ban so the player's name is still in the room and gets saved with
            // the ID.
            if (addToBlockList) Block(SteamIdOf(actor), player.NickName);
            // Recorded so that a later Flag and TryBans for this actor don't send a second ban.
            Banned.Add(actor);
            PhotonNetwork.RaiseEvent(124, new object[] { actor }, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
            Report.Banned();
            GuardLog.Source.LogWarning($"[Lobby Guard] You banned {Describe(player, actor)}{(addToBlockList ? " and added them to your block list" : "")}.");
            return true;
        }

        internal static bool Block(string steamId, string name = null)
        {
            if (!IsSteamId(steamId)) return false;
            // The name is saved even when the ID is already blocked; in that case the method
            // returns true without writing the Block List.
            RememberName(steamId, name);
            if (BlockList.Add(steamId))
            {
                // A failed save removes the ID again and returns false, so memory matches the
                // file.
                if (!SaveBlockList()) { BlockList.Remove(steamId); return false; }
                GuardLog.Source.LogInfo("[Lobby Guard] Added " + (NameOf(steamId) ?? "Steam ID") + $" ({steamId}) to your block list.");
            }
            return true;
        }

        internal static void Unblock(string steamId)
        {
            if (steamId == null) return;
            if (BlockList.Remove(steamId))
            {
                // A failed save puts the ID back so memory matches the file; an ID that wasn't on
                // the list does nothing.
                if (!SaveBlockList()) { BlockList.Add(steamId); return; }
                GuardLog.Source.LogInfo("[Lobby Guard] Removed " + (NameOf(steamId) ?? "Steam ID") + $" ({steamId}) from your block list.");
            }
        }

        /// <summary>
        /// A Steam ID here is exactly 17 digits; anything else is refused by every Block List and
        /// strike method.
        /// </summary>
        internal static bool IsSteamId(string id) =>
            id != null && id.Length == 17 && id.All(char.IsDigit);

        static Dictionary<string, string> Names
        {
            get
            {
                // Loaded on first use; entries with an invalid ID or missing name are skipped, and
                // the old names file is merged in afterwards.
                if (_names == null)
                {
                    _names = new Dictionary<string, string>();
                    foreach (var f in Store.Read(NamesFile) ?? new List<string[]>())
                        if (f.Length >= 2 && IsSteamId(f[0])) _names[f[0]] = f[1];
                    // _names is already assigned, so SaveNames calling Names from inside
                    // MoveOldNames doesn't load again.
                    MoveOldNames();
                }
                return _names;
            }
        }
        static Dictionary<string, string> _names;

        internal static string NameOf(string steamId)
        {
            // Stored names pass through SafeName before being returned.
            return steamId != null && Names.TryGetValue(steamId, out var name) ? SafeName(name) : null;
        }

        internal static List<string> SavedNames() => new List<string>(Names.Values);

        static HashSet<string> _knownBeforeRoom;

        /// <summary>
        /// True if we had a name on file for this Steam ID before we entered the
        /// lobby we're in now.
        /// </summary>
        internal static bool SeenBefore(string steamId)
        {
            // If RoomCheck hasn't taken a snapshot yet, every name saved so far counts as seen
            // before.
            return IsSteamId(steamId) && (_knownBeforeRoom ?? new HashSet<string>(Names.Keys)).Contains(steamId);
        }

        /// <summary>
        /// A name stripped down to its letters and digits, with accents and
        /// lookalike characters folded, so disguised spellings of one name match.
        /// Null when fewer than three characters remain.
        /// </summary>
        internal static string NameKey(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var sb = new StringBuilder(name.Length);
            string d;
            // FormKD splits accented letters into a base letter and a mark and turns compatibility
            // forms into plain ones; a string that can't be normalized is used as it is.
            try { d = name.Normalize(NormalizationForm.FormKD); } catch (ArgumentException) { d = name; }
            foreach (char c in d)
            {
                // Drops the marks split off above, so "é" leaves just "e".
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                // Lowercased first, so only lowercase lookalikes need to be listed. Example:
                // "B0b$" gives "b", "o", "b", "s", and the key is "bobs".
                char f = FoldLookalike(char.ToLowerInvariant(c));
                // Anything that is still not a letter or digit after folding, such as spaces or
                // dots, is dropped.
                if (char.IsLetterOrDigit(f)) sb.Append(f);
            }
            // Very short keys would match too many names, so "A!" (key "ai") gives null.
            return sb.Length < 3 ? null : sb.ToString();
        }

        /// <summary>
        /// Leetspeak, the Cyrillic and Greek letters that render like Latin ones,
        /// and small capitals, folded to plain Latin letters.
        /// </summary>
        static char FoldLookalike(char c) => c switch
        {
            '$' or '5' => 's', '4' or '@' => 'a', '0' => 'o', '!' or '1' or '|' => 'i',
            '3' => 'e', '7' => 't',
            'α' or 'а' => 'a', 'β' or 'в' => 'b', 'ς' or 'с' => 'c', 'ε' or 'е' => 'e',
            'η' or 'н' or 'һ' => 'h', 'ι' or 'і' or 'ї' => 'i', 'ј' => 'j', 'κ' or 'к' => 'k',
            'μ' or 'м' => 'm', 'π' or 'п' => 'n', 'ο' or 'σ' or 'о' => 'o', 'ρ' or 'р' => 'p',
            'ѕ' => 's', 'τ' or 'т' => 't', 'γ' or 'у' => 'y', 'χ' or 'х' => 'x',
            'ν' => 'v', 'ω' => 'w',
            'ᴀ' => 'a', 'ʙ' => 'b', 'ᴄ' => 'c', 'ᴅ' => 'd', 'ᴇ' => 'e', 'ꜰ' => 'f',
            'ɢ' => 'g', 'ʜ' => 'h', 'ɪ' => 'i', 'ᴊ' => 'j', 'ᴋ' => 'k', 'ʟ' => 'l',
            'ᴍ' => 'm', 'ɴ' => 'n', 'ᴏ' => 'o', 'ᴘ' => 'p', 'ǫ' => 'q', 'ʀ' => 'r',
            'ꜱ' => 's', 'ᴛ' => 't', 'ᴜ' => 'u', 'ᴠ' => 'v', 'ᴡ' => 'w', 'ʏ' => 'y',
            'ᴢ' => 'z',
            _ => c,
        };

        internal static void RememberName(string steamId, string name)
        {
            // Invalid IDs and blank names are ignored.
            if (!IsSteamId(steamId) || string.IsNullOrWhiteSpace(name)) return;
            name = Trim(name).Replace('=', ' ');
            // An unchanged name is skipped so the file isn't rewritten.
            if (Names.TryGetValue(steamId, out var prior) && prior == name) return;
            // Most recent last: for a Steam ID seen under two names, the newer is
            // the useful one, and the capped file keeps the last 300 entries.
            Names.Remove(steamId);
            Names[steamId] = name;
            SaveNames();
        }

        /// <summary>
        /// The saved names: every blocked Steam ID's name, then the newest 300 of
        /// the rest. Returns whether the names reached the disk.
        /// </summary>
        static bool SaveNames()
        {
            // Names of blocked IDs are kept whatever their number; the rest keep the last 300 in
            // enumeration order, with the order kept the same.
            var entries = Names.Where(kv => BlockList.Contains(kv.Key))
                .Concat(Names.Where(kv => !BlockList.Contains(kv.Key)).Reverse().Take(300).Reverse());
            return Store.Write(NamesFile,
                entries.Select(kv => Store.Line(kv.Key, kv.Value)),
                "Names last seen for Steam IDs (Lobby Guard). Kept on this PC, not in the mod profile.");
        }

        /// <summary>
        /// Saved names once lived in the config folder; move them out of it.
        /// </summary>
        static void MoveOldNames()
        {
            // The old file has one line per entry: 17 digits, '=', then the name.
            string f = Path.Combine(BepInEx.Paths.ConfigPath, OldNamesFile);
            try
            {
                if (!File.Exists(f)) return;
                int moved = 0;
                foreach (var line in File.ReadAllLines(f))
                {
                    // Names already loaded from the new file win over those in the old file.
                    if (line.Length > 18 && line[17] == '=' && IsSteamId(line.Substring(0, 17)) &&
                        !_names.ContainsKey(line.Substring(0, 17)))
                    {
                        _names[line.Substring(0, 17)] = line.Substring(18);
                        moved++;
                    }
                }
                // The old file is deleted only after the merged names are saved, so a failed save
                // leaves it to be moved on a later load.
                if (SaveNames())
                {
                    File.Delete(f);
                    GuardLog.Source.LogInfo($"[Lobby Guard] Moved {moved} saved player name(s) out of the mod profile; they're now kept on this PC.");
                }
            }
            catch (Exception e) { GuardLog.Source.LogDebug("Could not move the saved player names: " + e.Message); }
        }

        internal static string SteamIdOf(int actor)
        {
            var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            // Prefers the Photon UserId and falls back to the steamID field of the player's
            // avatar, which can also give null.
            if (!string.IsNullOrEmpty(player?.UserId)) return player.UserId;
            var avatar = Watch.AvatarOf(actor);
            // The Unity bool check treats a destroyed avatar as missing.
            return avatar ? SteamIdRef(avatar) : null;
        }

        internal static string Describe(Player player, int actor)
        {
            var id = SteamIdOf(actor);
            // Example: "'Name' (player #5, Steam ID unknown)" when neither source gives an ID.
            return $"'{SafeName(player?.NickName, actor)}' (player #{actor}{(string.IsNullOrEmpty(id) ? ", Steam ID unknown" : ", " + SteamText(id))})";
        }

        /// <summary>
        /// A 17-digit ID gets a profile link; any other ID is sanitized and shown plainly.
        /// </summary>
        internal static string SteamText(string id) =>
            id.Length == 17 && id.All(char.IsDigit)
                ? "Steam " + id + " https://steamcommunity.com/profiles/" + id
                : "ID " + Trim(id);

        internal static string SafeName(string name, int actor = 0) =>
            Core.SafeText.Name(name, actor, out _, 32);

        internal static string Trim(string s) => SafeName(s);
    }

    /// <summary>
    /// The Guard's BepInEx log source, queued through SafeLogging.
    /// </summary>
    static class GuardLog
    {
        /// <summary>
        /// Every Guard message is written under the "Lobby Guard" log source, but only through the
        /// SafeLogging queue.
        /// </summary>
        static readonly BepInEx.Logging.ManualLogSource DiskSource =
            BepInEx.Logging.Logger.CreateLogSource("Lobby Guard");
        internal static readonly QueuedSource Source = new QueuedSource();

        /// <summary>
        /// Passes false to SafeLogging.Flush.
        /// </summary>
        internal static void Flush()
        {
            LateJoinPlus.Core.SafeLogging.Flush(false);
        }

        internal sealed class QueuedSource
        {
            internal void LogInfo(string s) =>
                LateJoinPlus.Core.SafeLogging.Enqueue(DiskSource, BepInEx.Logging.LogLevel.Info, s);
            internal void LogWarning(string s) =>
                LateJoinPlus.Core.SafeLogging.Enqueue(DiskSource, BepInEx.Logging.LogLevel.Warning, s);
            internal void LogError(string s) =>
                LateJoinPlus.Core.SafeLogging.Enqueue(DiskSource, BepInEx.Logging.LogLevel.Error, s);
            internal void LogDebug(string s) =>
                LateJoinPlus.Core.SafeLogging.Enqueue(DiskSource, BepInEx.Logging.LogLevel.Debug, s);
        }
    }

    /// <summary>
    /// The silent catches' one exit: counted by site, first and every
    /// thousandth logged.
    /// </summary>
    static class Suppressed
    {
        static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();

        /// <summary>
        /// The lock lets calls from more than one thread update the counts. Example: calls 1, 1000
        /// and 2000 for a site are logged, and the 998 calls between 1 and 1000 are not.
        /// </summary>
        internal static void Report(string site, Exception e)
        {
            int n;
            lock (Counts) { Counts.TryGetValue(site, out n); Counts[site] = ++n; }
            if (n == 1 || n % 1000 == 0)
                try { GuardLog.Source.LogWarning($"Suppressed exception in {site} ({n} so far): {e.GetType().Name}: {e.Message}"); }
                catch { }
        }
    }
}
