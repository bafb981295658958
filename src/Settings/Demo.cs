using System.Collections.Generic;
using LateJoinPlus.Moderation;

namespace LateJoinPlus.Settings
{
    /// <summary>A sample roster for pictures of the panel. It is switched off (<see cref="On"/> is false),
    /// so every lookup here comes back empty.</summary>
    internal static class Demo
    {
        /// <summary>
        /// Kept well above real actor numbers so sample people never clash with players in the
        /// room.
        /// </summary>
        internal const int FirstActor = 9001;
        /// <summary>
        /// With this false, every member below returns null, false or an empty list, so callers
        /// must handle an empty roster.
        /// </summary>
        internal const bool On = false;
        internal const View As = View.Host;
        internal const float CallSecondsLeft = 0f;

        internal static string HostName => null;

        internal static bool May(Caps cap) => false;

        internal static Person Get(int actor) => null;

        internal static bool Is(int actor) => false;

        internal static void SetProtected(int actor, bool on) { var p = Get(actor); if (p != null) p.Protected = on; }

        /// <summary>
        /// A fresh list on each read; changes made by callers are not kept.
        /// </summary>
        internal static List<Grant> Grants => new List<Grant>();

        internal static bool Online(Grant g) => false;

        internal static List<HistoryEntry> History => new List<HistoryEntry>();

        internal static List<Note> NotesFor(string steamId) => new List<Note>();

        internal static List<(string, string, long)> Blocks => new List<(string, string, long)>();

        internal static List<KeyValuePair<string, string>> Protected => new List<KeyValuePair<string, string>>();

        internal static readonly List<Person> People = new List<Person>();
        internal static readonly (string, string)[] Friends = new (string, string)[0];
        internal static readonly int[] CallMembers = new int[0];

        /// <summary>One person in the roster, as the panel reads them.</summary>
        internal sealed class Person
        {
            internal int Actor;        // made-up id, out of the way of a real table
            internal int Number => Actor - FirstActor + 1;   // place in the roster, from 1
            internal string Name;
            internal string SteamId;
            internal bool Host, Mod, Protected, Muted, Cheating, Blocked;
            /// <summary>
            /// Null marks someone offline, as banned or blocklisted people are.
            /// </summary>
            internal string Presence;   // null = offline (bans / blocklist)
            internal string LateJoin;   // joining / failed / denied / join_later
            internal bool GameTools;
            /// <summary>
            /// Starts at full health and alive unless a sample sets otherwise.
            /// </summary>
            internal int Hp = 100; internal bool Dead;
        }

        /// <summary>Whose view of the panel the roster shows.</summary>
        internal enum View
        {
            Host = 0,
            Moderator = 1,
            Player = 2,
        }
    }
}
