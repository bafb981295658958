using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using LateJoinPlus.Core;

namespace LateJoinPlus.Lobby
{
    /// <summary>
    /// Our host is marked in the server list.
    ///
    /// The lobby is listed by the room's custom property "server_name". While late
    /// joining is on, the host asks for that name with "[LateJoinPlus] " in front of
    /// the name the game itself chose; while it is off, the tag is taken out again.
    /// Nothing else is written to the room.
    /// </summary>
    internal static class RoomNamePrefix
    {
        private const string Key = "server_name";
        private const float CheckEvery = 2f;          // seconds between checks
        private static float _next;
        // A rename is watched until the server list shows it.
        private const float AnswerWait = 8f;          // how long the server gets to take a new name
        private static string _room;
        private static string _asked;
        private static float _askedUntil;
        private static string _refused;

        /// <summary>Longest server name kept.</summary>
        internal const int MaxName = 60;

        private const string SavedFile = "server-name.txt";
        private static string _saved;       // the last saved server name
        // The server name as last typed.
        private static string _typed;

        // What this game set as server name and who set it, and the last name seen
        // on the list - for the log only.
        private static string _setHere, _setBy, _seen;

        internal static void Tick()
        {
            if (UnityEngine.Time.unscaledTime < _next) return;
            _next = UnityEngine.Time.unscaledTime + CheckEvery;
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null || !PhotonNetwork.IsMasterClient) return;
                // Rooms without a non-empty server_name are left alone.
                if (!(room.CustomProperties[Key] is string name) || name.Length == 0) return;
                // A new room forgets the pending request, the refusal and the last seen name.
                if (room.Name != _room) { _room = room.Name; _asked = null; _refused = null; _seen = null; }
                if (name != _seen)
                {
                    if (_seen != null) LateJoinPlus.Core.Log.Info("Server name changed: '" + _seen + "' -> '" + name + "'"
                        + (name == _setHere ? " (set on this game by " + _setBy + ")" : " (not set on this game)") + ".");
                    else LateJoinPlus.Core.Log.Info("Server name on the list: '" + name + "'"
                        + (name == _setHere ? " (set on this game by " + _setBy + ")" : "")
                        + "; as typed: '" + _typed + "'.");
                    _seen = name;
                }
                // While a request is pending, no new one is made until the list shows it or
                // AnswerWait passes. Example: asked at 20 and still old at 28, it counts as
                // refused.
                if (_asked != null)
                {
                    if (Same(name, _asked)) Answered(true);
                    else if (UnityEngine.Time.unscaledTime >= _askedUntil) Answered(false);
                    else return;
                }
                string want = Desired(name);
                // A refused name is not asked again until Ask or a new room clears _refused.
                // Comparisons ignore case.
                if (!Same(want, name) && !Same(want, _refused))
                { Ask(room, want); LateJoinPlus.Core.Log.Info("Asked for the server list name '" + want + "'."); }
            }
            catch (System.Exception e) { Log.Debug("Room name prefix update failed: " + e.Message); }
        }

        private static bool Same(string a, string b)
        {
            // Null never matches anything, not even null.
            return a != null && b != null && string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Only "server_name" is written, so nothing else in the lobby
        /// data is touched.</summary>
        private static void Ask(Room room, string name)
        {
            _asked = name;
            _askedUntil = UnityEngine.Time.unscaledTime + AnswerWait;
            _refused = null;
            room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
            {
                { Key, name },
            });
        }

        private static void Answered(bool taken)
        {
            if (taken) LateJoinPlus.Core.Log.Info("The server took the new server name.");
            else
            {
                // Kept so the same name is not re-asked every 2 s.
                _refused = _asked;
                LateJoinPlus.Core.Log.Info("The server kept the old server name (no answer in "
                    + AnswerWait + " s); it's used the next time the server is made.");
            }
            _asked = null;
        }

        /// <summary>The listing name we want for the current room.</summary>
        private static string Desired(string name)
        {
            // The tag is wanted only while the mod is on and at least one join option is enabled.
            bool on = ModConfig.On
                && (ModConfig.JoinInLevel.Value
                    || ModConfig.JoinInShop.Value
                    || ModConfig.JoinInLobby.Value);
            return on ? Tagged(name) : Untagged(name);
        }

        /// <summary>Records the name this game set and who set it, for the log.</summary>
        internal static void NoteSetHere(string name, string by) { _setHere = name; _setBy = by; }

        /// <summary>Whether this client hosts a room that has a server name.</summary>
        internal static bool Listed
        {
            get
            {
                if (PhotonNetwork.IsMasterClient &&
                    PhotonNetwork.CurrentRoom?.CustomProperties[Key] is string name)
                    return name.Length > 0;
                return false;
            }
        }

        /// <summary>The server name without its tag; as typed when it matches the
        /// typed name.</summary>
        internal static string PlainName
        {
            get
            {
                if (PhotonNetwork.CurrentRoom?.CustomProperties[Key] is string raw)
                {
                    string r = Untagged(raw);
                    // If only the case differs, the typed spelling is returned.
                    return Same(r, _typed) ? _typed : r;
                }
                return "";
            }
        }

        /// <summary>Cleans a typed server name: untagged, trimmed and at most
        /// <see cref="MaxName"/> characters.</summary>
        internal static string CleanName(string typed)
        {
            // Trimmed again after cutting, so a cut at a space leaves no trailing space.
            string name = Untagged(LateJoinPlus.Moderation.Notes.Clean(typed, 200)).Trim();
            return name.Length <= MaxName ? name : name.Substring(0, MaxName).Trim();
        }

        /// <summary>The last saved server name, read once from its file.</summary>
        internal static string Saved
        {
            get
            {
                if (_saved == null)
                {
                    List<string[]> file = LateJoinPlus.Moderation.Store.Read(SavedFile);
                    // A missing or empty file gives "" rather than null, so the file is read only
                    // once.
                    _saved = file != null && file.Count > 0 && file[0].Length > 0 ? file[0][0] : "";
                }
                return _saved;
            }
        }

        internal static void Remember(string name)
        {
            string clean = CleanName(name);
            // Empty names change neither the typed nor the saved name.
            if (clean.Length == 0) return;
            _typed = clean;
            // The file is written only when the name changed.
            if (clean == Saved) return;
            _saved = clean;
            LateJoinPlus.Moderation.Store.Write(SavedFile, new[] { LateJoinPlus.Moderation.Store.Line(clean) }, "The last server name you used (LateJoinPlus).");
        }

        internal static string Tagged(string name)
        {
            // "[LateJoin] " is removed first; "[LateJoinPlus]" does not contain it. Example:
            // "[LateJoin] Fun" gives "[LateJoinPlus] Fun", and "[LateJoinPlus] Fun" stays as it
            // is.
            string plain = Remove(name, "[LateJoin]");
            return plain.IndexOf("[LateJoinPlus]", StringComparison.OrdinalIgnoreCase) < 0 ? "[LateJoinPlus] " + plain : plain;
        }

        internal static string Untagged(string name) => Remove(Remove(name, "[LateJoinPlus]"), "[LateJoin]");

        private static string Remove(string name, string tag)
        {
            // Only the first occurrence is removed, and only when a space follows; a tag at the
            // very end stays.
            int at = name.IndexOf(tag + " ", StringComparison.OrdinalIgnoreCase);
            if (at >= 0) name = name.Remove(at, tag.Length + 1);
            return name;
        }

    }
}
