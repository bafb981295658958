/*
 * Asks for confirmation before making the player with this actor number a moderator. Only
 * confirming calls Hub.Promote, whose result and message go to SettingsMenu.Done.
 */
using LateJoinPlus.Core;
using LateJoinPlus.Moderation;

namespace LateJoinPlus.Settings
{
    /// <summary>The Make moderator button on a player's page.</summary>
    internal static class ModList
    {
        internal static void Confirm(int actor)
        {
            SettingsMenu.Confirm(L.F("Make {0} a moderator?", PlayerRemove.NameOf(actor)),
                L.T("They can kick, ban, block and keep notes in your lobbies (you choose which), until you remove them."),
                () => SettingsMenu.Done(Hub.Promote(actor, out var message), message));
        }
    }
}
