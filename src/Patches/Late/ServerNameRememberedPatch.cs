namespace LateJoinPlus.Patches.Late;

using System;
using HarmonyLib;
using LateJoinPlus.Lobby;

[HarmonyPatch(typeof(MenuManager), "PagePopUpTextInput")]
// The create dialog is filled with the name the host had before the tag was added, not with the tag.
internal static class ServerNameRememberedPatch
{
    private static void Prefix(string popUpHeader, ref string defaultText)
    {
        try
        {
            // Only the create dialog, and only when the game offers no default text of its own.
            // The header match is exact and case-sensitive.
            if (popUpHeader == "Create Server" && string.IsNullOrEmpty(defaultText))
            {
                defaultText = RoomNamePrefix.Saved;
            }
        }
        catch (Exception ex)
        {
            Core.Log.Debug("Could not fill in the server name: " + ex.Message);
        }
    }
}
