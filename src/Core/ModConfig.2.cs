/*
 * Declares the mod's BepInEx config entries and binds them all in Bind, section by section. Bind
 * has to run before any entry's Value is read, because until then every entry field is null. Bind
 * also stores the config file for bug reports. It carries values saved under retired keys over to
 * their replacement entries, removes the old keys, and saves the file. Log and PunGate only read
 * DebugLogging and Enabled through null-checked properties, so before Bind they see false rather
 * than throwing.
 */
using BepInEx.Configuration;
using System.IO;
using LateJoinPlus.Lobby;
using LateJoinPlus.Moderation;
using UnityEngine;

namespace LateJoinPlus.Core;

// All mod preferences.
internal static class ModConfig
{
    // Setting groups: Bug reports, Late Join, Display, Admin, Players, Calls, Lobby, Debug.
    internal static ConfigEntry<bool> Enabled = null!;
    /// <summary>
    /// These three flags are stored under the Late Join section with the keys Truck, Shop and
    /// Level. The file stores the section and key strings, not the field names, so renaming a key
    /// in Bind orphans what users already saved.
    /// </summary>
    internal static ConfigEntry<bool> JoinInLobby = null!;
    internal static ConfigEntry<bool> JoinInShop = null!;
    internal static ConfigEntry<bool> JoinInLevel = null!;
    /// <summary>
    /// Defaults to Truck when the file has no value for it.
    /// </summary>
    internal static ConfigEntry<SpawnLocation> JoinSpawn = null!;
    internal enum SpawnLocation
    {
        Truck,       // the level's spawn points
        Host,        // next to the host (or a living player if the host is dead)
    }
    internal static ConfigEntry<bool> ShowStatus = null!;
    internal static ConfigEntry<bool> ShowJoinStatus = null!;
    internal static ConfigEntry<bool> ShowModeratorActions = null!;
    internal static ConfigEntry<bool> LoadingScreenPlayers = null!;
    internal static ConfigEntry<bool> MaxPlayersEnabled = null!;
    /// <summary>
    /// Its AcceptableValueRange keeps this between 2 and 20, so a larger number typed into the file
    /// is clamped rather than used.
    /// </summary>
    internal static ConfigEntry<int> MaxPlayers = null!;
    internal static ConfigEntry<bool> DebugLogging = null!;
    internal static ConfigEntry<bool> ReportsEnabled = null!;
    internal static ConfigEntry<bool> OfferAfterError = null!;
    internal static ConfigEntry<string> ReportsRelayUrl = null!;
    internal static ConfigEntry<bool> InviteButton = null!;
    internal static ConfigEntry<KeyCode> MenuKey = null!;
    internal static ConfigEntry<KeyCode> AdminKey = null!;
    /// <summary>
    /// Enabled is null until Bind runs, so On is false before binding instead of throwing a
    /// NullReferenceException.
    /// </summary>
    internal static bool On => Enabled != null && Enabled.Value;

    // The file the settings are bound to; bug reports read it at send time.
    internal static ConfigFile? ReportsConfig { get; private set; }

    /// <summary>
    /// Bound with a range of 1 to 10 and a default of 5.
    /// </summary>
    internal static ConfigEntry<int> ModeratorSpawnMax = null!;
    internal static ConfigEntry<bool> ModeratorsMayChangeLevel = null!;
    internal static ConfigEntry<bool> ShowMenuKeyHint = null!;
    internal static ConfigEntry<bool> RevealMap = null!;

    // Tags that mark the host's lobby name; the old tag is still recognised.
    internal const string ServerNameTag = "[LateJoinPlus]";
    internal const string OldServerNameTag = "[LateJoin]";

    internal static ConfigEntry<bool> MissingRoomWarning = null!;
    internal static ConfigEntry<bool> SlotsForJoinersWithoutMod = null!;
    internal static ConfigEntry<bool> TruckHealBackup = null!;
    internal static ConfigEntry<bool> SwitchOffOtherLateJoinMods = null!;
    /// <summary>
    /// A value of 0 means no limit. The two per-call minute settings are each ranged 0 to 30.
    /// </summary>
    internal static ConfigEntry<int> CallMaxMinutes = null!;
    internal static ConfigEntry<int> CallWaitMinutes = null!;
    /// <summary>
    /// These two volumes are percentages: 20 to 300 for the call and 0 to 100 for players outside
    /// it.
    /// </summary>
    internal static ConfigEntry<int> CallVolume = null!;
    internal static ConfigEntry<int> OutsideCallVolume = null!;
    internal static ConfigEntry<bool> ShowCallPanel = null!;
    internal static ConfigEntry<KeyCode> CallAnswerKey = null!;
    internal static ConfigEntry<KeyCode> CallDeclineKey = null!;
    internal static ConfigEntry<KeyCode> CallLeaveKey = null!;
    internal static ConfigEntry<KeyCode> CallTalkOutKey = null!;
    internal static ConfigEntry<bool> AllowCallRequests = null!;
    internal static ConfigEntry<int> CallMicBoost = null!;
    /// <summary>
    /// Defaults to TopRight when bound, not to the first member.
    /// </summary>
    internal static ConfigEntry<Corner> CallPanelCorner = null!;
    internal static ConfigEntry<bool> RingSound = null!;
    internal static ConfigEntry<int> StartCountdown = null!;
    internal static ConfigEntry<bool> ShowNameColors = null!;
    internal static ConfigEntry<bool> HighlightLobbies = null!;
    /// <summary>
    /// Ranged 0 to 600 seconds, where 0 means the level change continues only when someone presses
    /// Continue.
    /// </summary>
    internal static ConfigEntry<int> UnstickSeconds = null!;
    internal static ConfigEntry<int> WarnSlowPlayers = null!;

    /// <summary>
    /// The member order gives BottomRight the value 0 through TopLeft the value 3.
    /// </summary>
    internal enum Corner
    {
        BottomRight,
        BottomLeft,
        TopRight,
        TopLeft,
    }

    /// <summary>
    /// Entries are bound in order, and each migration step needs its replacement entry bound first.
    /// The old key's value is only copied in when the new entry still holds a default.
    /// </summary>
    internal static void Bind(ConfigFile cfg)
    {
        // Stored before anything else, so the config file is available even if a later bind fails.
        ReportsConfig = cfg;
        // Called before any entry exists, so it cannot rely on the entries in this class being
        // bound.
        BugReportErrors.Start();
        OfferAfterError = cfg.Bind("Bug reports", "OfferAfterError", true,
            "After LateJoinPlus hits an error, suggest sending a bug report.");
        ReportsEnabled = cfg.Bind("Bug reports", "Enabled", true,
            "Show Send bug report in the LJ+ menu.");
        ReportsRelayUrl = cfg.Bind("Bug reports", "RelayUrl", "https://reports.example/report",
            "Where bug reports go. Leave as it is.");

        // This key is also named Enabled, like the Bug reports key. The two are separate entries
        // because BepInEx identifies an entry by both section and key.
        Enabled = cfg.Bind("Late Join", "Enabled", true,
            "Late join on or off (host).");
        JoinInLobby = cfg.Bind("Late Join", "Truck", true,
            "Allow joining while everyone is in the truck.");
        JoinInShop = cfg.Bind("Late Join", "Shop", true,
            "Allow joining in the shop.");
        JoinInLevel = cfg.Bind("Late Join", "Level", true,
            "Allow joining during a level.");
        JoinSpawn = cfg.Bind("Late Join", "JoinSpawn", SpawnLocation.Truck,
            "Where a late joiner appears: Truck (the level's spawn points) or Host (next to the host, or another living player if the host is dead). Either way the spot is checked for walls, pits, drops, items and extraction areas first. Host setting, applied live.");
        RevealMap = cfg.Bind("Late Join", "RevealMapForJoiners", true,
            "Uncover the rooms already explored on a late joiner's map, also for players without any mods. The game uncovers a room when it sees a player in it, so right after they finish loading, the host briefly shows a player's character in each explored room on the joiner's screen only (about 0.3 s per room). Host setting.");
        SlotsForJoinersWithoutMod = cfg.Bind("Late Join", "SlotsForJoinersWithoutMod", true,
            "Let players who joined mid-level without LateJoinPlus put items in their inventory slots (once they've finished loading). Off = their items stay in hand until the next level. Their game can skip setting up its slots in the level they join, so an item put away can't be taken out again; when the host sees that (they put another item in a slot that's already full) it drops the item back at their feet and keeps the rest in hand for that level. Host setting, applied live.");
        TruckHealBackup = cfg.Bind("Late Join", "TruckHealBackup", true,
            "Host: the truck's end-of-level heal runs on each player's own game, and some players' games never do it (seen with GameTools). Anyone still not healed a few seconds after the truck's heal opened, while standing in the truck, is healed from your game by the same amount; works for players without mods too. Applied live.");
        SwitchOffOtherLateJoinMods = cfg.Bind("Late Join", "OtherLateJoinMods", true,
            "When another late-join mod (LateJoinNow, LateRepo, LateJoin and the like) is installed too, switch it off so only LateJoinPlus handles joining: two late-join mods fight over the same lobby. Off = leave it running (not recommended). Restart the game after changing.");
        ShowJoinStatus = cfg.Bind("Display", "ShowJoinStatus", true,
            "Show each late joiner's progress (Connecting / Loading / Joined) and anyone leaving (Left) bottom-left. [O] / [X] = with / without LateJoinPlus.");
        LoadingScreenPlayers = cfg.Bind("Display", "LoadingScreenPlayers", true,
            "On loading screens (where no menu opens), the host and moderators who may remove players see everyone in the lobby: still on the results screen, loading or loaded, with Kick / Ban / Block (click twice). The host can also continue a stuck level change from there.");
        ShowModeratorActions = cfg.Bind("Display", "ShowModeratorActions", true,
            "Pop-ups above your inventory slots when a moderator acts in your lobby (kick, ban, block, notes, Admin, run control, moderator changes). Moderators also see the host's actions and each other's.");
        ShowStatus = cfg.Bind("Display", "ShowStatus", false,
            "Show the player count, room type, Open/Closed state and room name bottom-left.");
        MissingRoomWarning = cfg.Bind("Display", "MissingRoomWarning", true,
            "When you join someone else's lobby mid-level and their late-join mod didn't send some of the level's rooms (no floors or walls there), say so on screen. They load properly after the next level.");
        InviteButton = cfg.Bind("Display", "InviteButton", true,
            "Add an INVITE button (Steam invite overlay) to the pause menu while joining is allowed.");
        ShowMenuKeyHint = cfg.Bind("Display", "ShowMenuKeyHint", true,
            "A small 'LJ+ [F6]' bottom-left (with your Menu Key) as a reminder of the key that opens the LJ+ menu, while it opens something for you (host, moderators, and players who can use calls); with 'ADMIN [F8]' beside it while you may use the Admin page.");
        MenuKey = cfg.Bind("Display", "MenuKey", KeyCode.F6,
            "Opens (and closes) the LJ+ menu straight away, without going through the pause menu. In a level it opens the pause menu with LJ+ on top. None = no key. Ignored while typing in chat.");
        AdminKey = cfg.Bind("Display", "AdminKey", KeyCode.F8,
            "Opens (and closes) the Admin panel: the host, and moderators the host allows Admin. None = no key. Ignored while typing in chat.");
        // Values outside 1 to 10, including 0, are clamped into range.
        ModeratorSpawnMax = cfg.Bind("Admin", "ModeratorSpawnMax", 5,
            new ConfigDescription("Most things a moderator can spawn at once on the Admin page (the host up to 10; enemies 3 at most).", new AcceptableValueRange<int>(1, 10)));
        ModeratorsMayChangeLevel = cfg.Bind("Admin", "ModeratorsMayChangeLevel", true,
            "Moderators allowed Admin may also send everyone to another level or the shop.");
        MaxPlayersEnabled = cfg.Bind("Players", "MaxPlayersEnabled", true,
            "Bigger lobbies: this mod sets the max player count (host; players who join need no mod). While on, it takes over from MorePlayers (its patches are switched off) and RoboUnion's player limit. Off = the game's own limit (6). A full lobby disappears from the server list.");
        MaxPlayers = cfg.Bind("Players", "MaxPlayers", 10,
            new ConfigDescription("Max players, applied live (host). Full = hidden from the server list.",
                new AcceptableValueRange<int>(2, 20)));

        // Runs once both player-limit entries are bound, and is given the same config file.
        PlayerLimit.MigrateOnce(cfg);

        CallMaxMinutes = cfg.Bind("Calls", "MaxCallMinutes", 0,
            new ConfigDescription("Longest a call started by a moderator may run, in minutes (0 = no limit). Your own calls are never limited. Host setting.",
                new AcceptableValueRange<int>(0, 30)));
        CallWaitMinutes = cfg.Bind("Calls", "MinutesBetweenCalls", 0,
            new ConfigDescription("After a call a moderator started ends, how long before they can start another, in minutes (0 = none). Host setting.",
                new AcceptableValueRange<int>(0, 30)));
        // The replacement for the old float CallVolume, which stored 1 as normal. It is bound
        // first so the old value can be converted into it.
        CallVolume = cfg.Bind("Calls", "CallVolumePercent", 100,
            new ConfigDescription("How loud the others on your call are for you, in % (100 = normal).",
                new AcceptableValueRange<int>(20, 300)));
        // Binding the retired key loads any value still saved in the file, or 1 if there is none.
        var oldCallVolume = cfg.Bind("Calls", "CallVolume", 1f,
            "Replaced by CallVolumePercent.");
        // The old value is only converted when it differs from the default 1 and the new
        // percentage is still at its default of 100. A percentage the user already changed is
        // kept.
        if (Mathf.Abs(oldCallVolume.Value - 1f) > 0.001f && CallVolume.Value == 100)
        {
            // Converts the old factor to a percentage and clamps it. For example, 1.5 becomes 150,
            // 4.0 becomes 400 and is clamped to 300, and 0.1 becomes 10 and is raised to 20.
            CallVolume.Value = Mathf.Clamp(Mathf.RoundToInt(oldCallVolume.Value * 100f), 20, 300);
        }
        // Removes the retired entry from the bound set so the file no longer carries it once it is
        // saved.
        cfg.Remove(oldCallVolume.Definition);
        OutsideCallVolume = cfg.Bind("Calls", "OutsideCallVolume", 15,
            new ConfigDescription("While you're on a call, how loud players who aren't on it are for you, in % (0 = only the call, 100 = as loud as normal). Change it any time, also during a call (LJ+ menu > Calls).",
                new AcceptableValueRange<int>(0, 100)));
        // The old on/off switch for hearing the lobby during calls.
        var oldHearLobby = cfg.Bind("Calls", "HearLobbyInCalls", false, "Replaced by OutsideCallVolume.");
        // An old true maps to 25% only while the new volume is still 0. For example, true with 0
        // becomes 25, and true with 40 stays 40.
        if (oldHearLobby.Value && OutsideCallVolume.Value == 0)
        {
            OutsideCallVolume.Value = 25;
        }
        cfg.Remove(oldHearLobby.Definition);
        // A one-time step guarded by a marker file in the BepInEx config folder.
        try
        {
            string migrateMark = Path.Combine(BepInEx.Paths.ConfigPath,
                "brineno.latejoinplus.outsidecall-15.done");
            // Runs only while the marker is absent. If the file write throws, the catch leaves the
            // value as bound and no marker is written, so the step runs again on the next start.
            if (!File.Exists(migrateMark))
            {
                // Only a 0 is raised to 15 on this one pass. Once the marker exists, a 0 the user
                // picks later is kept.
                if (OutsideCallVolume.Value == 0)
                {
                    OutsideCallVolume.Value = 15;   // so a brand-new default isn't stuck at 0 forever
                }
                // Writing the marker makes this step run once per config folder.
                File.WriteAllText(migrateMark, "Outside Call Volume moved to the new default (15%) once by LateJoinPlus.");
            }
        }
        catch
        {
        }
        // Writes the converted values and the removed keys to disk right away.
        cfg.Save();
        ShowCallPanel = cfg.Bind("Calls", "ShowCallPanel", true,
            "Show who's on your call (and who's talking) while you're on one, in the corner Call Panel Corner picks (top right by default).");
        CallAnswerKey = cfg.Bind("Calls", "AnswerKey", KeyCode.Y,
            "Key that answers a call you're being rung for.");
        CallDeclineKey = cfg.Bind("Calls", "DeclineKey", KeyCode.N,
            "Key that declines a call you're being rung for.");
        CallLeaveKey = cfg.Bind("Calls", "LeaveKey", KeyCode.End,
            "Key that leaves the call you're on.");
        CallTalkOutKey = cfg.Bind("Calls", "TalkToEveryoneHoldKey", KeyCode.CapsLock,
            "Hold while on a call to talk to everyone: the lobby hears you as normal, and your call still does. Let go to go back to the call only. None = off.");
        // The retired toggle key, which defaulted to G.
        var oldTalkOutKey = cfg.Bind("Calls", "TalkToEveryoneKey", KeyCode.G, "Replaced by TalkToEveryoneHoldKey.");
        // G and H are both treated as untouched defaults. Any other old key replaces the new hold
        // key, so an old V makes V the hold key even if the hold key was already changed.
        if (oldTalkOutKey.Value != KeyCode.G && oldTalkOutKey.Value != KeyCode.H)
        {
            CallTalkOutKey.Value = oldTalkOutKey.Value;
        }
        // Dropped as soon as its value has been carried over.
        cfg.Remove(oldTalkOutKey.Definition);
        AllowCallRequests = cfg.Bind("Calls", "AllowCallRequests", true,
            "Let players with LateJoinPlus 1.1.0+ ask you for a 1-on-1 with their Call button; you answer with the answer / decline keys. Host setting.");
        CallMicBoost = cfg.Bind("Calls", "CallMicBoost", 100,
            new ConfigDescription("How loud you are for the others on your call, in % (100 = normal). Only the people on your call hear the change.",
                new AcceptableValueRange<int>(50, 200)));
        CallPanelCorner = cfg.Bind("Calls", "CallPanelCorner", Corner.TopRight,
            "Which corner of the screen the call panel is in. The top corners sit below the game's own HUD on that side (under the money and extraction count on the right).");
        RingSound = cfg.Bind("Calls", "RingSound", true,
            "Play a short sound when someone rings you or asks you for a call.");
        // Ranged 0 to 300 seconds, where 0 means the run starts with no countdown.
        StartCountdown = cfg.Bind("Lobby", "StartCountdownSeconds", 5,
            new ConfigDescription("After you confirm Start, the run begins this many seconds later, so everyone can get ready (players with LateJoinPlus see the countdown). Shift-click Start to begin at once; click Start again to call it off. 0 = no countdown. Host setting.",
                new AcceptableValueRange<int>(0, 300)));
        ShowNameColors = cfg.Bind("Lobby", "ShowNameColors", true,
            "Show the name colours the host picked (above players, in the lobby list and the pause menu).");
        WarnSlowPlayers = cfg.Bind("Lobby", "WarnSlowPlayersSeconds", 45,
            new ConfigDescription("On a loading screen, after this many seconds of waiting for a player (still on their results screen, or still loading the level), you're told who, and the players panel offers Continue without them (results screen) or Kick (loading). Host setting.",
                new AcceptableValueRange<int>(10, 300)));
        // The default of 120 seconds, with a ceiling of 600.
        UnstickSeconds = cfg.Bind("Lobby", "ContinueStuckLevelChangeSeconds", 120,
            new ConfigDescription("When a level ends, the game waits for every player's game before loading the next one; a player whose game stopped answering keeps everyone waiting (a player still on the results screen counts as not done yet, so keep this generous). After this many seconds the level change continues without them (0 = only when you press Continue in LJ+ menu > Overview). Host setting.",
                new AcceptableValueRange<int>(0, 600)));
        HighlightLobbies = cfg.Bind("Lobby", "HighlightLateJoinPlusLobbies", true,
            "In the public server list, show lobbies running LateJoinPlus first, with the tag in gold.");
        // Bound last, so Log.Debug stays silent for everything logged earlier in Bind. Before this
        // line DebugLogging is null, and Log.DebugOn returns false.
        DebugLogging = cfg.Bind("Debug", "DebugLogging", false,
            "Write every step to the log, for bug reports. Applied live.");
    }
}
