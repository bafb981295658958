using System;
using System.Linq;
using LateJoinPlus.Core;
using Photon.Pun;
using Steamworks;
using UnityEngine;

namespace LateJoinPlus.Guard;

/// <summary>
/// Spots a joiner wearing the name of someone this client trusts (itself, a moderator, a protected player, a Steam
/// friend) or of another player already in the lobby.
/// </summary>
internal static class NameCopies
{
    internal static bool Enabled = true;
    /// <summary>
    /// Cached friends list; see Friends.
    /// </summary>
    private static System.Collections.Generic.List<(string SteamId, string Name)> _friends;
    /// <summary>
    /// Makes the first call read the list.
    /// </summary>
    private static float _friendsAt = -100f;

    /// <summary>What a joiner's name copies.</summary>
    internal struct Hit
    {
        internal string Who;          // for the log
        internal string WhoShown;     // the same, for display
        internal bool Block;          // whether the joiner should be refused
    }

    /// <summary>
    /// Checks a joiner's name against the names this client trusts and the players already here.
    /// </summary>
    /// <param name="seenBefore">The joiner's SteamID was seen before.</param>
    /// <returns>An empty hit when the name copies nobody.</returns>
    internal static Hit Check(int actor, string steamId, string name, bool seenBefore)
    {
        // Who null and Block false is the "copies nobody" result. Checks run in order and the
        // first match wins: own name, moderators, protected players, friends, then players here.
        var res = new Hit();
        var key = Guard.NameKey(name);
        // Trusted joiners are never checked, so a friend may share a moderator's name.
        if (!Enabled || key is null || !Guard.IsSteamId(steamId) || Trusted(steamId))
            return res;

        // Short names match by chance too often to block on.
        bool enough = key.Length >= 5;

        // Our own name, seen on someone else.
        var self = Self();
        // Needs our own SteamID. Our own account on another actor doesn't count.
        if (Guard.IsSteamId(self.SteamId) && self.SteamId != steamId && Guard.NameKey(self.Name) == key)
            return new Hit { Who = "your own name", WhoShown = L.T("your name"), Block = enough };

        // Someone else wearing one of our moderators' names.
        foreach (var g in Moderators())
        {
            // Moderator and protected-player copies are reported at any length but blocked only
            // from 5 key characters up.
            if (g.SteamId != steamId && Guard.NameKey(g.Name) == key)
                return new Hit
                {
                    Who = $"your moderator '{Guard.Trim(g.Name)}'",
                    WhoShown = L.F("your moderator {0}", Guard.Trim(g.Name)),
                    Block = enough
                };
        }

        // Someone who isn't one of our protected players wearing their name.
        foreach (var p in ProtectedPlayers())
        {
            if (p.SteamId != steamId && Guard.NameKey(p.Name) == key)
                return new Hit
                {
                    Who = $"protected player '{Guard.Trim(p.Name)}'",
                    WhoShown = L.F("protected player {0}", Guard.Trim(p.Name)),
                    Block = enough
                };
        }

        // Someone wearing a Steam friend's name.
        if (enough)
            foreach (var f in Friends())
                if (f.SteamId != steamId && Guard.NameKey(f.Name) == key)
                    return new Hit
                    {
                        Who = $"your Steam friend '{Guard.Trim(f.Name)}'",
                        WhoShown = L.F("your Steam friend {0}", Guard.Trim(f.Name)),
                        Block = true
                    };

        // Another player in the lobby under this visitor's own name. Missing names just skip the check.
        var room = PhotonNetwork.CurrentRoom;
        // Friends and players here are checked only from 5 key characters up.
        if (room is not null && enough)
            foreach (var v in room.Players.Values)
            {
                // Skips the joiner itself, players without a SteamID, and the same account on
                // another actor.
                if (v is null || v.ActorNumber == actor || string.IsNullOrEmpty(v.UserId) || v.UserId == steamId)
                    continue;
                if (Guard.NameKey(v.NickName) == key)
                {
                    // Example: A, seen before, is here, and unseen B joins as A: B is refused. If
                    // A is also new, or B was seen before, B is only flagged.
                    var block = SeenBefore(v.UserId) && !seenBefore;
                    return new Hit
                    {
                        Who = $"player '{Guard.Trim(v.NickName)}' who is here",
                        WhoShown = L.F("{0}, who is here", Guard.Trim(v.NickName)),
                        Block = block
                    };
                }
            }

        return res;
    }

    /// <summary>Moderators, protected players and Steam friends are never checked.</summary>
    private static bool Trusted(string steamId)
        => Moderators().Any((g) => g.SteamId == steamId) || ProtectedPlayers().Any((p) => p.SteamId == steamId)
            || Friends().Any((f) => f.SteamId == steamId);

    private static System.Collections.Generic.IEnumerable<(string SteamId, string Name)> Moderators()
        => Moderation.Grants.All.Select((g) => (g.SteamId, g.Name));

    private static System.Collections.Generic.IEnumerable<(string SteamId, string Name)> ProtectedPlayers()
        => Moderation.Protected.All.Select((p) => (p.Key, p.Value));

    private static bool SeenBefore(string steamId) => Guard.SeenBefore(steamId);

    private static (string SteamId, string Name) Self()
    {
        var local = PhotonNetwork.LocalPlayer;
        // Photon's UserId can be empty; Moderation.Hub's SteamID is used then.
        return (!string.IsNullOrEmpty(local?.UserId) ? local.UserId : Moderation.Hub.LocalSteamId, local?.NickName);
    }

    /// <summary>The Steam friends list, read at most once a minute.</summary>
    private static System.Collections.Generic.List<(string SteamId, string Name)> Friends()
    {
        // Read at most once every 60 s.
        if (_friends is not null && Time.unscaledTime - _friendsAt < 60f)
            return _friends;
        // Stamped before reading, so a failed read keeps its empty or partial list for a minute.
        _friendsAt = Time.unscaledTime;
        var list = new System.Collections.Generic.List<(string SteamId, string Name)>();
        try
        {
            foreach (var f in SteamFriends.GetFriends())
            {
                var name = f.Name;
                if (string.IsNullOrWhiteSpace(name) || name.StartsWith("[unknown", System.StringComparison.OrdinalIgnoreCase))
                    continue;
                // SteamIDs as decimal strings, to compare with the joiner's.
                list.Add((f.Id.Value.ToString(), name));
            }
        }
        catch (Exception e)
        {
            GuardLog.Source.LogDebug("Name copies: couldn't read the Steam friends list: " + e.Message);
        }
        _friends = list;
        return _friends;
    }
}
