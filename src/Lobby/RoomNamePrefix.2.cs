using System;
using ExitGames.Client.Photon;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Lobby
{
    /// <summary>
    /// LJ+ lobbies are marked [LateJoinPlus] at the front of the server list name while late joining is on;
    /// the older [LateJoin] tag is replaced. The host keeps the name right while the settings change.
    /// </summary>
    internal static class RoomNamePrefix
    {
        private const string Key = "server_name";
        private const float CheckEvery = 2f;
        private static float _next;

        /// <summary>Called every frame. Cheap timer check; does nothing outside a multiplayer lobby.</summary>
        internal static void Tick()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + CheckEvery;
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null || !PhotonNetwork.IsMasterClient) return;
                // Only a non-empty string name is changed; a missing or empty name is left as it
                // is.
                if (!(room.CustomProperties[Key] is string name) || name.Length == 0) return;
                // The tag shows only while the mod is on and at least one join option is on.
                string want = ModConfig.On && (ModConfig.JoinInLevel.Value || ModConfig.JoinInShop.Value || ModConfig.JoinInLobby.Value)
                    ? Tagged(name) : Untagged(name);
                if (want != name)
                {
                    // Only sent when the name differs, so the room properties aren't rewritten
                    // every 2 s.
                    room.SetCustomProperties(new Hashtable { { Key, want } });
                    Core.Log.Info("Server list name is now '" + want + "'.");
                }
            }
            catch (Exception e) { Core.Log.Debug("Room name prefix update failed: " + e.Message); }
        }

        /// <summary>Name with [LateJoinPlus] at the front (replaces the older [LateJoin] tag; never doubles it).</summary>
        internal static string Tagged(string name)
        {
            string rest = Remove(name, "[LateJoin]");
            // Checked case-insensitively, so "[latejoinplus] Room" isn't tagged a second time.
            return rest.IndexOf("[LateJoinPlus]", StringComparison.OrdinalIgnoreCase) < 0 ? "[LateJoinPlus] " + rest : rest;
        }

        /// <summary>Name without [LateJoinPlus] or the older [LateJoin] tag.</summary>
        internal static string Untagged(string name) => Remove(Remove(name, "[LateJoinPlus]"), "[LateJoin]");

        /// <summary>One copy of a tag and the space after it, wherever it is in the name.</summary>
        private static string Remove(string name, string tag)
        {
            // A tag only counts when a space follows it; "[LateJoin]" at the very end of a name
            // stays. Only the first copy is removed.
            int at = name.IndexOf(tag + " ", StringComparison.OrdinalIgnoreCase);
            return at < 0 ? name : name.Remove(at, tag.Length + 1);
        }
    }
}
