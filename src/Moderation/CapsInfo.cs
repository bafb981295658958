/*
 * Turns moderator permission flags into readable text for log lines and dialogues, and keeps each
 * flag's label and help text. Short and Shown both test the full and empty sets first, then join
 * the labels of the set flags; Shown also passes every phrase through Core.L.T and gives the set
 * without Admin its own phrase.
 */
using System.Linq;

namespace LateJoinPlus.Moderation
{
    internal static class CapsInfo
    {
        internal const Caps All = Caps.Kick | Caps.Ban | Caps.BlockList | Caps.Notes | Caps.Calls | Caps.RunControl | Caps.Admin | Caps.StartRun;
        /// <summary>
        /// Default is All without Admin and StartRun.
        /// </summary>
        internal const Caps Default = Caps.Kick | Caps.Ban | Caps.BlockList | Caps.Notes | Caps.Calls | Caps.RunControl;

        // What short log lines show.
        internal static string Short(Caps caps)
        {
            // Masking with All means bits outside All never change which phrase is chosen.
            if ((caps & All) == All) return "all permissions";
            if ((caps & All) == 0) return "no permissions";

            // Labels follow List's order, so Kick plus Notes gives "Kicking, Notes" whatever order
            // the flags were set in.
            return string.Join(", ", List.Where(c => (caps & c.Flag) != 0).Select(c => c.Name));
        }

        // What dialogues show: translated, and 'all but Admin' is every
        // permission except Admin.
        internal static string Shown(Caps caps)
        {
            if ((caps & All) == All) return Core.L.T("all permissions");
            if ((caps & All) == 0) return Core.L.T("no permissions");
            // This is All without Admin, so such a grant shows as one phrase.
            if ((caps & All) == (All & ~Caps.Admin)) return Core.L.T("all but Admin");
            return string.Join(", ", List.Where(c => (caps & c.Flag) != 0).Select(c => Core.L.T(c.Name)));
        }

        /// <summary>
        /// Help is kept next to each label and is not used by Short or Shown.
        /// </summary>
        internal static readonly (Caps Flag, string Name, string Help)[] List =
        {
            (Caps.Kick, "Kicking", "Remove a player (they can rejoin)."),
            (Caps.Ban, "Banning", "Ban a player from this lobby."),
            (Caps.BlockList, "Block List", "Ban and block from all your lobbies, or unblock."),
            (Caps.Notes, "Notes", "Add and delete notes on players."),
            (Caps.Calls, "Calls", "Ring players and bring them into a private call."),
            (Caps.RunControl, "Run control", "Start the run, call off the countdown, send everyone back to the lobby."),
            (Caps.Admin, "Admin", "Use the Admin page: heal, revive, teleport, spawn, upgrades, money and levels. The host's game carries it out."),
            (Caps.StartRun, "Truck & extract", "Start the truck, press the shop checkout and the extraction button (BigFriendlyButton) when the host lets only moderators do it (Lobby Guard > OnlyStaffStart)."),
        };
    }
}
