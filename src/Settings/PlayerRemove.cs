using System;
using LateJoinPlus.Core;
using LateJoinPlus.Moderation;
using Photon.Pun;

namespace LateJoinPlus.Settings
{
    /// <summary>The Kick, Ban and Steam Profile buttons on a player's page.</summary>
    internal static class PlayerRemove
    {
        /// <summary>Kick; a ghost (no character after a minute) gets a note on what a kick does to them.</summary>
        internal static void Confirm(int actor, bool ban, bool ghost)
        {
            if (ban)
            {
                Confirm(actor, true, SettingsMenu.BanNone);
                return;
            }
            string name = NameOf(actor);
            SettingsMenu.Confirm(L.F("Kick {0}?", name),
                ghost
                    ? L.T("They have no character. If their game is frozen, it leaves as soon as it responds; Ban for longer keeps them out.")
                    : L.T("They're removed from the lobby and can join again."),
                () => SettingsMenu.Done(Hub.Remove(actor, "kick", 0, out var message), message));
        }

        /// <summary>
        /// Ban for hours from DurationOf: below zero for this lobby only, otherwise onto the Block
        /// List for that long (0 for good).
        /// </summary>
        internal static void Confirm(int actor, bool ban, int hours)
        {
            if (!ban)
            {
                Confirm(actor, false, false);
                return;
            }
            string name = NameOf(actor);
            if (hours < 0)
            {
                SettingsMenu.Confirm(L.F("Ban {0}?", name), L.T("They're removed and can't rejoin this lobby."),
                    () => SettingsMenu.Done(Hub.Remove(actor, "ban", 0, out var message), message));
                return;
            }
            string length = L.T(BlockExpiry.LengthName(hours));
            SettingsMenu.Confirm(L.F("Ban {0} {1}?", name, length),
                L.F("Removed now and kept out of all your lobbies {0} (on your Block List).", length),
                () => SettingsMenu.Done(Hub.Remove(actor, "block", hours, out var message), message));
        }

        /// <summary>The hours of a ban length label; an unknown label counts as this lobby only.</summary>
        internal static int DurationOf(string banChoice)
        {
            foreach (var (label, hours) in SettingsMenu.BanLengths)
                if (label == banChoice) return hours;
            return SettingsMenu.BanNone;
        }

        internal static void OpenProfile(int actor)
        {
            try
            {
                // A Steam ID that doesn't parse only logs and opens nothing.
                Steamworks.SteamFriends.OpenUserOverlay(new Steamworks.SteamId { Value = ulong.Parse(Guard.Guard.SteamIdOf(actor)) }, "steamid");
            }
            catch (Exception e) { Log.Debug("Could not open the Steam profile: " + e.Message); }
        }

        internal static string NameOf(int actor)
        {
            string name = Demo.Is(actor) ? Demo.Get(actor)?.Name : PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName;
            return Guard.Guard.Trim(name ?? "#" + actor);
        }
    }
}
