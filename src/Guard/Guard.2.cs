/*
 * Decides which players in the current Photon room this machine ignores, and keeps a Steam ID
 * block list that persists in the config, along with a store of names for those IDs. Flag and
 * FlagVoice take detections from elsewhere. They log the detection, block the actor for this room,
 * may add their Steam ID to the block list, and queue bans. TryBans sends the queued bans only
 * while this machine is master client. RoomCheck has to run regularly: on a room change it empties
 * every per-room set and resets Watch, Firewall, HostHijack and VoiceGuard, because actor numbers
 * mean nothing outside their room. Kick, Ban, Block and Unblock serve manual use, and Describe,
 * SteamText and Trim format log text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using LateJoinPlus.Moderation;

namespace LateJoinPlus.Guard;

internal static class Guard
{
    internal static bool On = true;
    /// <summary>
    /// AutoBan makes Flag queue bans. AutoBlockAttackers lets clear-cut detections write to the
    /// block list. EnforceHeuristics lets detections that are not clear-cut block players too.
    /// </summary>
    internal static bool AutoBan = true;
    internal static bool AutoBlockAttackers = true;
    internal static ConfigEntry<string> BlockedSteamIdsEntry;
    internal static bool EnforceHeuristics;

    /// <summary>
    /// These sets are keyed by Photon actor number and live for one room only. BlockedVoice is
    /// keyed by the voice player's actor number. PendingBans holds actors still waiting for a ban.
    /// Banned stops TryBans from sending a second ban event to the same actor.
    /// </summary>
    private static readonly HashSet<int> Blocked = new();
    private static readonly HashSet<int> BlockedVoice = new();
    private static readonly HashSet<int> PendingBans = new();
    private static readonly HashSet<int> Banned = new();

    private static HashSet<string> _blockList;
    private static string _room;

    /// <summary>
    /// Built on first use, this reads PlayerAvatar's steamID field. SteamIdOf falls back to it when
    /// Photon gives no UserId.
    /// </summary>
    private static AccessTools.FieldRef<PlayerAvatar, string> _steamId;
    internal static AccessTools.FieldRef<PlayerAvatar, string> SteamIdRef =>
        _steamId ??= AccessTools.FieldRefAccess<PlayerAvatar, string>("steamID");

    internal static bool IsBlocked(int actor) => Blocked.Contains(actor);
    internal static bool IsVoiceBlocked(int voiceActor) => BlockedVoice.Contains(voiceActor);

    internal static void RoomCheck()
    {
        string room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.Name : null;
        // Rooms are compared by name. Leaving to no room (null) also clears everything.
        if (room == _room) return;
        _room = room;
        Blocked.Clear();
        BlockedVoice.Clear();
        PendingBans.Clear();
        Banned.Clear();
        Watch.Reset();
        Firewall.Reset();
        HostHijack.Reset();
        VoiceGuard.Reset();
    }

    // The "block list" config: comma/semicolon/space/newline-separated Steam IDs, read once and cached.
    internal static HashSet<string> BlockList
    {
        get
        {
            if (_blockList == null)
            {
                // For example, "111, 222;;333" gives 111, 222 and 333, because empty pieces from
                // doubled separators are dropped.
                var text = BlockedSteamIdsEntry?.Value ?? "";
                _blockList = new HashSet<string>(text.Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0));
            }
            return _blockList;
        }
    }

    internal static void ReloadBlockList()
    {
        // The next read parses the config value again. AddToBlockList, Block and Unblock write the
        // config whenever they change the cached set, so dropping the cache loses none of their
        // additions.
        _blockList = null;
    }

    internal static bool OnBlockList(string steamId)
    {
        return !string.IsNullOrEmpty(steamId) && BlockList.Contains(steamId);
    }

    private static void AddToBlockList(string steamId)
    {
        // Nothing is written when automatic blocking is off, the ID is unknown, the ID is already
        // listed, or no config entry is bound.
        if (!AutoBlockAttackers || string.IsNullOrEmpty(steamId) || BlockList.Contains(steamId) || BlockedSteamIdsEntry == null) return;
        BlockList.Add(steamId);
        // The whole config value is rewritten comma-separated, in the set's own order, so the
        // user's original separators are not kept.
        BlockedSteamIdsEntry.Value = string.Join(",", BlockList);
        GuardLog.Source.LogInfo($"[Lobby Guard] Added Steam ID {steamId} to your block list (BlockedSteamIds).");
    }

    internal static void Flag(int actor, string reason, bool clearCut)
    {
        // Invalid actor numbers and the local player are never flagged.
        if (actor <= 0 || actor == PhotonNetwork.LocalPlayer?.ActorNumber) return;
        var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
        string who = Describe(p, actor);
        // You're in the host's lobby: block-and-ban would break your own game, so it's a warning only.
        // Leaving is always safe and is what the warning says.
        if (p != null && p.IsMasterClient && !PhotonNetwork.IsMasterClient)
        {
            if (Watch.WarnOnce(actor, reason))
                GuardLog.Source.LogWarning($"[Lobby Guard] The host {who} {reason}. Not blocked: you're in their lobby, and ignoring the host would break your game. Leave if you don't trust them.");
            return;
        }
        if (!clearCut && !EnforceHeuristics)
        {
            // Suspicious but not a certainty: tell the player, never act, unless EnforceHeuristics is on.
            if (Watch.WarnOnce(actor, reason))
                GuardLog.Source.LogWarning($"[Lobby Guard] Suspicious: {who} {reason}. (Not blocked: EnforceHeuristics is off.)");
            return;
        }
        // A false result means the actor is already blocked, so repeated detections do not log,
        // report or queue a ban again.
        if (!Blocked.Add(actor)) return;
        Report.Blocked();
        GuardLog.Source.LogWarning($"[Lobby Guard] BLOCKED {who}: {reason}. Their messages and voice are now ignored on this machine.");
        Hub.LobbyGuardEvent(actor, reason);
        if (clearCut)
        {
            // Only when we positively know it's this player - persists on disk.
            AddToBlockList(SteamIdOf(actor));
        }
        if (AutoBan)
        {
            // If this machine is not host, the actor stays queued until a later TryBans call finds
            // it master, or until RoomCheck clears the queue.
            PendingBans.Add(actor);
            TryBans();
        }
    }

    internal static void FlagVoice(int voiceActor, Player voicePlayer, string reason)
    {
        // Only the first detection for each voice actor is logged and acted on.
        if (!BlockedVoice.Add(voiceActor)) return;
        var nick = voicePlayer?.NickName;
        var uid = voicePlayer?.UserId;
        GuardLog.Source.LogWarning($"[Lobby Guard] BLOCKED voice from '{Trim(nick)}' (voice player #{voiceActor}{(string.IsNullOrEmpty(uid) ? "" : ", " + SteamText(uid))}): {reason}.");
        // Voice players are matched to room players by equal UserId. Each match goes through Flag
        // as clear-cut, so Flag's host rule still applies.
        if (!string.IsNullOrEmpty(uid) && PhotonNetwork.CurrentRoom != null)
            foreach (var x in PhotonNetwork.CurrentRoom.Players.Values)
                if (x != null && !x.IsLocal && x.UserId == uid)
                    Flag(x.ActorNumber, "voice attack: " + reason, true);
    }

    internal static void TryBans()
    {
        if (PendingBans.Count == 0 || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        // The loop works on a snapshot because it removes entries as it goes. An actor is marked
        // Banned before the send, so if the send throws it is not tried again in this room.
        foreach (int actor in PendingBans.ToArray())
        {
            PendingBans.Remove(actor);
            if (!Banned.Add(actor)) continue;
            if (PhotonNetwork.CurrentRoom.GetPlayer(actor, false) == null) continue;
            try
            {
                PhotonNetwork.RaiseEvent((byte)124, new object[] { actor },
                    new RaiseEventOptions { Receivers = ReceiverGroup.All },
                    ExitGames.Client.Photon.SendOptions.SendReliable);
                Report.Banned();
                GuardLog.Source.LogWarning($"[Lobby Guard] Banned {Describe(PhotonNetwork.CurrentRoom.GetPlayer(actor, false), actor)} from your lobby.");
            }
            catch (Exception e) { GuardLog.Source.LogError($"[Lobby Guard] Ban failed: {e.Message}"); }
        }
    }

    // Host tools for the UI tabs: kick a player out of your lobby, or ban one - optionally also
    // adding their Steam ID to your block list in the same click.
    internal static bool Kick(int actor)
    {
        var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
        // Only the master client can kick, and never itself or an actor missing from the room.
        // False means nothing was sent.
        if (!PhotonNetwork.IsMasterClient || p == null || p.IsLocal) return false;
        PhotonNetwork.RaiseEvent((byte)123, new object[] { actor },
            new RaiseEventOptions { Receivers = ReceiverGroup.All },
            ExitGames.Client.Photon.SendOptions.SendReliable);
        GuardLog.Source.LogInfo($"[Lobby Guard] You kicked {Describe(p, actor)}.");
        return true;
    }

    internal static bool Ban(int actor, bool addToBlockList)
    {
        var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
        if (!PhotonNetwork.IsMasterClient || p == null || p.IsLocal) return false;
        // If no Steam ID is known, Block returns false and the ban still goes ahead.
        if (addToBlockList) Block(SteamIdOf(actor), p.NickName);
        // Marking the actor here keeps a later Flag and TryBans from sending the same ban again.
        Banned.Add(actor);
        PhotonNetwork.RaiseEvent((byte)124, new object[] { actor },
            new RaiseEventOptions { Receivers = ReceiverGroup.All },
            ExitGames.Client.Photon.SendOptions.SendReliable);
        Report.Banned();
        GuardLog.Source.LogWarning($"[Lobby Guard] You banned {Describe(p, actor)}{(addToBlockList ? " and added them to your block list" : "")}.");
        return true;
    }

    // Add a bare Steam ID to your block list directly (the UI's Steam ID field, for players not in the lobby).
    // The name, when given, goes into the local name store under the ID.
    internal static bool Block(string steamId, string name = null)
    {
        // Only 17-digit IDs are accepted. A true result means the ID is on the list now, including
        // when it already was.
        if (string.IsNullOrEmpty(steamId) || BlockedSteamIdsEntry == null || !IsSteamId(steamId)) return false;
        RememberName(steamId, name);
        // For an ID already listed, the name is still stored, but the config is not rewritten and
        // nothing is logged.
        if (!BlockList.Add(steamId)) return true;
        BlockedSteamIdsEntry.Value = string.Join(",", BlockList);
        GuardLog.Source.LogInfo($"[Lobby Guard] Added {(NameOf(steamId) ?? "Steam ID")} ({steamId}) to your block list.");
        return true;
    }

    internal static void Unblock(string steamId)
    {
        // IDs not on the list change nothing and log nothing.
        if (BlockedSteamIdsEntry == null || !BlockList.Remove(steamId)) return;
        BlockedSteamIdsEntry.Value = string.Join(",", BlockList);
        GuardLog.Source.LogInfo($"[Lobby Guard] Removed {(NameOf(steamId) ?? "Steam ID")} ({steamId}) from your block list.");
    }

    internal static bool IsSteamId(string id) => id != null && id.Length == 17 && id.All(char.IsDigit);

    // The last known name for each Steam ID, kept as "id=name" lines in a text file next to the config,
    // so the block list can say who an ID is.
    private static string NamesPath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "brineno.latejoinplus.names.txt");
    private static Dictionary<string, string> _names;

    private static Dictionary<string, string> Names
    {
        get
        {
            // The file is loaded once, on first access. A line counts only if its first '=' sits
            // right after 17 digits, and the rest of the line becomes the name. If reading fails,
            // the entries loaded so far are kept.
            if (_names == null)
            {
                _names = new Dictionary<string, string>();
                try
                {
                    if (System.IO.File.Exists(NamesPath))
                        foreach (string line in System.IO.File.ReadAllLines(NamesPath))
                            if (line.IndexOf('=') == 17 && IsSteamId(line.Substring(0, 17)))
                                _names[line.Substring(0, 17)] = line.Substring(18);
                }
                catch (Exception e) { GuardLog.Source.LogDebug("Could not read the saved player names: " + e.Message); }
            }
            return _names;
        }
    }

    internal static string NameOf(string steamId)
    {
        return steamId != null && Names.TryGetValue(steamId, out string name) ? name : null;
    }

    internal static void RememberName(string steamId, string name)
    {
        if (!IsSteamId(steamId) || string.IsNullOrWhiteSpace(name)) return;
        // Trim flattens line breaks and caps the name at 60 characters. This keeps each saved
        // entry on a single line of the file.
        name = Trim(name).Replace('=', ' ');
        // An unchanged name causes no disk write.
        if (Names.TryGetValue(steamId, out string have) && have == name) return;
        Names[steamId] = name;
        try
        {
            // Every blocked ID, plus 300 of the others
            var kept = Names.Where(kv => BlockList.Contains(kv.Key))
                .Concat(Names.Where(kv => !BlockList.Contains(kv.Key)).Reverse().Take(300));
            // The whole file is rewritten each time. Non-blocked entries beyond the last 300 in
            // the dictionary's enumeration order are left out of the file, but they stay in memory
            // until the next load.
            System.IO.File.WriteAllLines(NamesPath, kept.Select(kv => kv.Key + "=" + kv.Value));
        }
        catch (Exception e) { GuardLog.Source.LogDebug("Could not save the player names: " + e.Message); }
    }

    internal static string SteamIdOf(int actor)
    {
        var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
        // Photon's UserId is preferred. Otherwise the ID is read from the avatar that Watch maps
        // to this actor. If neither exists, the result is null.
        if (!string.IsNullOrEmpty(p?.UserId)) return p.UserId;
        var avatar = Watch.AvatarOf(actor);
        return avatar ? SteamIdRef(avatar) : null;
    }

    internal static string Describe(Player player, int actor)
    {
        string id = SteamIdOf(actor);
        // For example, actor 5 with no known ID is described as "'nick' (player #5, Steam ID
        // unknown)".
        return $"'{Trim(player?.NickName)}' (player #{actor}{(string.IsNullOrEmpty(id) ? ", Steam ID unknown" : ", " + SteamText(id))})";
    }

    internal static string SteamText(string id) =>
        id.Length == 17 && id.All(char.IsDigit) ? $"Steam {id} https://steamcommunity.com/profiles/{id}" : "ID " + Trim(id);

    internal static string Trim(string s)
    {
        // Null or empty text shows as "?". Text longer than 60 characters is cut to 60 plus an
        // ellipsis, so a 75-character name shows as 61 characters.
        if (string.IsNullOrEmpty(s)) return "?";
        s = s.Replace('\n', ' ').Replace('\r', ' ');
        return s.Length > 60 ? s.Substring(0, 60) + "…" : s;
    }
}
