using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LateJoinPlus.Core;
using LateJoinPlus.Join;
using LateJoinPlus.Moderation;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Settings
{
    /// <summary>
    /// Voices muted for this player alone: the game stops playing them here and nobody else is told.
    /// Kept in muted.txt by Steam ID, so a mute lasts across lobbies.
    /// </summary>
    internal static class MuteList
    {
        private const string File = "muted.txt";
        private static Dictionary<string, string> _all;
        private static bool _dirty;
        private static bool _watching;
        // Only voices muted here are unmuted here, so a mute set by anything else is left alone.
        private static readonly HashSet<PlayerVoiceChat> Silenced = new HashSet<PlayerVoiceChat>();

        private static Dictionary<string, string> All
        {
            get
            {
                if (_all == null)
                {
                    _all = new Dictionary<string, string>();
                    foreach (string[] f in Store.Read(File) ?? new List<string[]>())
                        if (f.Length >= 1 && f[0].Length > 0) _all[f[0]] = f.Length > 1 ? f[1] : "";
                }
                return _all;
            }
        }

        // A player without a usable Steam ID is kept by name instead.
        private static string Key(string steamId, string name) =>
            Guard.Guard.IsSteamId(steamId) ? steamId : "name:" + (name ?? "");

        internal static bool Muted(string steamId, string name) => All.ContainsKey(Key(steamId, name));

        internal static bool DemoMuted(int demoNumber) => Demo.People.Any(p => p.Number == demoNumber && p.Muted);

        internal static bool ToggleDemoMute(int demoNumber)
        {
            var person = Demo.People.FirstOrDefault(p => p.Number == demoNumber);
            if (person == null) return false;
            person.Muted = !person.Muted;
            return person.Muted;
        }

        /// <summary>
        /// Returns whether the player is muted now. Presence is set while they have no character
        /// yet; their voice is then muted once it exists.
        /// </summary>
        internal static bool ToggleMute(string presence, string steamId, string name)
        {
            string key = Key(steamId, name);
            bool now = !All.Remove(key);
            if (now) All[key] = name ?? "";
            _dirty = true;
            Log.Info("[Menu] " + (now ? "Muted " : "Unmuted ") + Guard.Guard.Trim(name ?? "") + " for you" +
                     (now && presence != null ? "; their voice is muted once it loads." : "."));
            return now;
        }

        /// <summary>Puts the mutes on the voices in the room, and takes off the ones lifted.</summary>
        internal static void Apply()
        {
            Silenced.RemoveWhere(chat => chat == null);
            if (PhotonNetwork.InRoom)
            {
                foreach (Player p in PhotonNetwork.PlayerList)
                {
                    if (p == null || p.IsLocal) continue;
                    PlayerVoiceChat chat = CallVoice.ChatOf(p.ActorNumber);
                    if (chat == null) continue;
                    if (Muted(Guard.Guard.SteamIdOf(p.ActorNumber), p.NickName))
                    {
                        CallVoice.Muted(chat) = true;
                        Silenced.Add(chat);
                    }
                    else if (Silenced.Remove(chat)) CallVoice.Muted(chat) = false;
                }
            }
            // Voices are made anew for every level and every joiner, so while anyone is muted the
            // mutes are put on again each second.
            var runner = JoinQueue.Runner;
            if (!_watching && All.Count > 0 && runner != null)
            {
                _watching = true;
                runner.StartCoroutine(Watch());
            }
        }

        private static IEnumerator Watch()
        {
            while (All.Count > 0)
            {
                yield return new WaitForSecondsRealtime(1f);
                try { Apply(); }
                catch (Exception e) { Log.Debug("Personal mutes: " + e.Message); }
            }
            _watching = false;
        }

        internal static void SaveIfChanged()
        {
            if (!_dirty) return;
            if (Store.Write(File, All.Select(kv => Store.Line(kv.Key, kv.Value)), "Players whose voice you muted for yourself."))
                _dirty = false;
        }
    }
}
