using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;

namespace LateJoinPlus.Core
{
    // Config settings that the patches read.
    internal static class ModConfig
    {
        // ---- Mod conflicts (the dropdowns live on the settings page, SettingsMenu.SettingsPage.cs) ----
        private static ConfigFile _conflictConfig;

        // Each row: the other mod's guid, its name, the config key,
        // What it does, Why you'd want it, Technical details.
        // Another mod may hand over its own list through the AppDomain; otherwise the built-in one is used.
        // One place: UI, config saving, notices.
        internal static Conflict[] Conflicts = new Conflict[0];

        internal static void BindConflicts(ConfigFile cfg)
        {
            // This is kept so that SaveConflicts can write to the same file these entries were
            // bound in.
            _conflictConfig = cfg;
            // The handed-over list is used only if it is exactly a string[][]; anything else falls
            // back to the built-in rows. Every row needs at least six entries, or indexing fails
            // inside ToArray and nothing is bound. Column 2 is the config key, the Conflict.Key
            // and the suffix of "Keep"+key, so those three always agree.
            Conflicts = ((AppDomain.CurrentDomain.GetData("BrineNo.LJP.Conflicts") as string[][]) ?? new[]
                {
                    new[] { "RED.SharePermissions", "SharePermissions", "SharePermissions",
                        "sp.what", "restart", "sp.technical" },
                    new[] { "y_meny_IJJu3a.Casino", "RepoCasino", "RepoCasino",
                        "casino.what", "casino.why", "casino.technical" },
                })
                .Select(row => new Conflict
                {
                    Guid = row[0], Name = row[1], Key = row[2],
                    What = row[3], Why = row[4], Technical = row[5],
                    Setting = cfg.Bind("Mod conflicts", row[2], "Ask",
                        "Choose which mod loads when " + row[1] + " is installed. Ask = choose at the main menu. KeepLateJoinPlus = the other mod does not load. KeepOther (or Keep" + row[2] + ") = all of LateJoinPlus, including late joining, stays off. Both mods stay installed. Restart the game after changing this."),
                })
                .ToArray();
        }

        /// <summary>
        /// null writes "Ask" to every entry, true writes each entry's own "Keep"+Key, and false
        /// writes "KeepLateJoinPlus". It returns false when anything throws, including when
        /// BindConflicts has not yet run and the config is still null.
        /// </summary>
        internal static bool SaveConflicts(IEnumerable<Conflict> entries, bool? keepOther)
        {
            try
            {
                // Entries are assigned one at a time. If one throws, the earlier ones keep their
                // new values in memory even though Save never runs.
                foreach (var e in entries)
                    e.Setting.Value = keepOther == null
                        ? "Ask" : (keepOther == true ? e.OtherValue : "KeepLateJoinPlus");
                _conflictConfig.Save();
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("Could not save the mod conflict choice (" + ex.GetType().Name + ").");
                return false;
            }
        }

        /// <summary>
        /// This filters on Mode, the value posted to the AppDomain, and not on Setting.Value. A
        /// conflict with no posted value has a null Mode and is never counted as kept. It matches
        /// the literal "KeepOther" only, not the "Keep"+Key form that SaveConflicts writes.
        /// </summary>
        internal static Conflict[] KeptConflicts =>
            Conflicts.Where(e => e.Mode == "KeepOther").ToArray();

        internal sealed class Conflict
        {
            internal string Guid, Name, Key, What, Why, Technical;
            internal ConfigEntry<string> Setting;
            /// <summary>
            /// This is read from the AppDomain on every access, so it changes as soon as the data
            /// is replaced. A missing or non-string value gives null.
            /// </summary>
            internal string Mode => AppDomain.CurrentDomain.GetData(
                "BrineNo.LJP.Conflict." + Key) as string;
            /// <summary>
            /// For example, the key "RepoCasino" gives "KeepRepoCasino", the alternative spelling
            /// the setting's description accepts.
            /// </summary>
            internal string OtherValue => "Keep" + Key;
            /// <summary>
            /// The settings slider's hint: which of the two mods runs this session, from Mode. A
            /// changed choice applies after a restart.
            /// </summary>
            internal string Status =>
                Mode == "KeepLateJoinPlus" ? Name + " is off this session."
                : Mode == "KeepOther" || Mode == OtherValue ? "LateJoinPlus is off this session; " + Name + " runs."
                : "You're asked at the main menu.";
        }

        // ---- Bug reports ----
        internal static ConfigFile ReportsConfig { get; private set; }

        // 1.2.2 moved the call phone from Home to P.
        internal static KeyCode PhoneKeyAfterMove(KeyCode key)
        {
            // Only Home is remapped. Every other key, None included, is kept, so a repeated call
            // changes nothing.
            if (key != KeyCode.Home) return key;
            return KeyCode.P;
        }

        // Once: the phone uses the mouse and sits bottom middle, and its key moves from Home to P.
        private static void PhoneDefaultsOnce()
        {
            try
            {
                // The file name includes "v1". A new name, such as a different version part, runs
                // the defaults again for everyone.
                string marker = Path.Combine(BepInEx.Paths.ConfigPath,
                    "brineno.latejoinplus.phone-defaults-v1.done");
                // A marker file in the config folder makes each step run once per install, and
                // deleting it runs the step again. If the values are set but the marker write
                // fails, the step repeats on the next launch.
                if (!File.Exists(marker))
                {
                    PhoneUsesMouse.Value = true;
                    PhonePosition.Value = PhoneSpot.BottomMiddle;
                    File.WriteAllText(marker, "Phone mouse and position defaults set once by LateJoinPlus 1.2.2.");
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Could not update the phone's settings: " + ex.Message);
            }
            // This sits in its own try so that a failure in the first step does not skip the key
            // move.
            try
            {
                string marker = Path.Combine(BepInEx.Paths.ConfigPath,
                    "brineno.latejoinplus.phone-key-p.done");
                if (!File.Exists(marker))
                {
                    CallPhoneKey.Value = PhoneKeyAfterMove(CallPhoneKey.Value);
                    File.WriteAllText(marker, "Phone key moved from Home to P once by LateJoinPlus 1.2.2.");
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Could not move the phone's key: " + ex.Message);
            }
        }

        /// <summary>
        /// This is false until Bind has run, so anything that reads it earlier sees the mod as off.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value;

        // ---- Late Join ----
        internal static ConfigEntry<bool> Enabled, JoinInLobby, JoinInShop, JoinInLevel;
        internal static ConfigEntry<SpawnLocation> JoinSpawn;   // where a late joiner appears (host setting, live)
        internal static ConfigEntry<bool> ShowStatus;           // player count + room type + open/closed, bottom-left (host and moderators)
        internal static ConfigEntry<bool> ShowJoinStatus;       // each late joiner's progress (Connecting / Joined), bottom-left
        internal static ConfigEntry<bool> ShowModeratorActions; // moderators see host actions and each other's, and the host theirs
        internal static ConfigEntry<bool> LoadingScreenPlayers; // the players panel on loading screens too (moderators and host)
        internal static ConfigEntry<bool> MaxPlayersEnabled;   // Max Players below only applies while this is on
        internal static ConfigEntry<int> MaxPlayers;
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<bool> ReportsEnabled;
        internal static ConfigEntry<bool> OfferAfterError;
        internal static ConfigEntry<string> ReportsRelayUrl;
        internal static ConfigEntry<bool> InviteButton;
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<KeyCode> AdminKey;
        internal static ConfigEntry<int> ModeratorSpawnMax;      // most things a moderator can spawn at once (host 10; enemies 3 at most)
        internal static ConfigEntry<bool> ModeratorsMayChangeLevel;  // also lets moderators send players to another level or the shop
        internal static ConfigEntry<bool> ShowMenuKeyHint;       // a small "LJ+ [F6]" under the status lines
        internal static ConfigEntry<bool> RevealMap;             // uncover explored rooms on late joiners (RevealMapForJoiners)
        internal static ConfigEntry<bool> MissingRoomWarning;    // on-screen note when a late joiner's game didn't send all of the level
        internal const string ServerNameTag = "[LateJoinPlus]";           // this mod in the server list
        internal const string OldServerNameTag = "[LateJoin]";

        // ---- Players ----
        internal static ConfigEntry<bool> SlotsForJoinersWithoutMod; // late joiners without the mod try their inventory slots (off: items stay in hand)
        internal static ConfigEntry<bool> TruckHealBackup;         // host: heal from me if someone's game never ran the truck's heal
        internal static ConfigEntry<bool> SwitchOffOtherLateJoinMods;  // other late-join mods don't load (they'd fight over one lobby)

        // ---- Calls ----
        internal static ConfigEntry<int> CallMaxMinutes;    // mod-started calls; my own are never limited
        internal static ConfigEntry<int> CallWaitMinutes;
        internal static ConfigEntry<int> CallVolume;
        internal static ConfigEntry<int> OutsideCallVolume;   // others' voices while I'm on a call, in percent
        internal static ConfigEntry<bool> ShowCallPanel;
        internal static ConfigEntry<KeyCode> CallPhoneKey;  // "P" by default (1.2.2 moved the call phone there from Home)
        internal static ConfigEntry<bool> PhoneUsesMouse;   // off: arrows and Enter drive the phone's screens, WASD walks around
        internal static ConfigEntry<PhoneSpot> PhonePosition;        // which part of the screen the phone sits at
        internal static ConfigEntry<bool> PhoneClock24Hour;
        internal static ConfigEntry<PhoneControlScheme> PhoneControls;  // Arrows (WASD still walks) or WASD (stand still)
        internal static ConfigEntry<PhoneWallpaper> PhoneWallpaperPick; // the picture on the phone's home screen
        internal static ConfigEntry<bool> AllowTexts;
        internal static ConfigEntry<bool> KeepTexts;       // texts survive leaving the lobby (saved on this PC)
        internal static ConfigEntry<bool> SendReadReceipts;  // off: senders only see Delivered
        internal static ConfigEntry<PhoneSizeChoice> PhoneSize;  // Large: a fifth bigger, still kept on screen above your slots
        internal static ConfigEntry<bool> PhoneOnRing;       // the phone comes up and goes away by itself when someone rings me
        internal static ConfigEntry<int> PhoneNotificationTime;  // how long away notifications stay on screen while the phone's down
        internal static ConfigEntry<KeyCode> CallAnswerKey;
        internal static ConfigEntry<KeyCode> CallDeclineKey;
        internal static ConfigEntry<KeyCode> CallLeaveKey;
        internal static ConfigEntry<KeyCode> CallTalkOutKey;
        internal static ConfigEntry<bool> AllowCallRequests;    // let players with LJP 1.1.0+ ask me (host setting: off = nobody can ask)
        internal static ConfigEntry<int> CallMicBoost;          // percent my voice is louder for the others on my call
        internal static ConfigEntry<Corner> CallPanelCorner;    // which corner the call panel sits in

        /// <summary>
        /// Saved choices for these enums are stored by member name, so renaming a member means an
        /// existing saved choice no longer matches it.
        /// </summary>
        internal enum Corner { BottomRight, BottomLeft, TopRight, TopLeft }
        internal enum PhoneControlScheme { Arrows, WASD }
        internal enum PhoneSizeChoice { Normal, Large }
        internal enum PhoneSpot { BottomRight, BottomLeft, BottomMiddle }
        internal enum PhoneWallpaper { Dusk, Night, Manor, Plain }
        internal enum SpawnLocation { Truck, Host }

        internal static ConfigEntry<bool> RingSound;               // short sound when someone rings or asks

        // ---- Lobby ----
        internal static ConfigEntry<int> StartCountdown;    // seconds between confirming Start and the run starting (players with LJP see it)
        internal static ConfigEntry<bool> ShowNameColors;   // show the lobby's name colours (host's picks) where names appear
        internal static ConfigEntry<bool> HighlightLobbies; // public server list: LJP lobbies go first
        internal static ConfigEntry<int> UnstickSeconds;    // level change of a level not coming to an end: host may continue it
        internal static ConfigEntry<int> WarnSlowPlayers;   // loading screens: say who we're waiting for, and offer Continue/Kick

        internal static void Bind(ConfigFile cfg)
        {
            ReportsConfig = cfg;
            // This runs before OfferAfterError and ReportsEnabled are bound, so both are still
            // null at this point. Only ReportsConfig is set.
            LateJoinPlus.Moderation.BugReportErrors.Start();
            OfferAfterError   = cfg.Bind("Bug reports", "OfferAfterError", true,
                "After LateJoinPlus hits an error, suggest sending a bug report.");
            ReportsEnabled = cfg.Bind("Bug reports", "Enabled", true,
                "Show Send bug report in the LJ+ menu.");
            ReportsRelayUrl = cfg.Bind("Bug reports", "RelayUrl",
                "https://ljp-reports.example/report",
                "Where bug reports go. Leave as it is.");

            Enabled      = cfg.Bind("Late Join", "Enabled", true, "Late join on or off (host).");
            JoinInLobby  = cfg.Bind("Late Join", "Truck", true, "Allow joining while everyone is in the truck.");
            JoinInShop   = cfg.Bind("Late Join", "Shop", true, "Allow joining in the shop.");
            JoinInLevel  = cfg.Bind("Late Join", "Level", true, "Allow joining during a level.");
            JoinSpawn    = cfg.Bind("Late Join", "JoinSpawn", SpawnLocation.Truck,
                "Where a late joiner appears: Truck (the level's spawn points) or Host (next to the host, or another living player if the host is dead). Either way the spot is checked for walls, pits, drops, items and extraction areas first. Host setting, applied live.");
            // Each room shown adds about 0.3 s to the joiner's screen, so a joiner with ten
            // explored rooms sees about 3 s of it.
            RevealMap    = cfg.Bind("Late Join", "RevealMapForJoiners", true,
                "Uncover the rooms already explored on a late joiner's map, also for players without any mods. The game uncovers a room when it sees a player in it, so right after they finish loading, the host briefly shows a player's character in each explored room on the joiner's screen only (about 0.3 s per room). Host setting.");
            SlotsForJoinersWithoutMod = cfg.Bind("Late Join", "TrySlotsForJoinersWithoutMod", false,
                "Let players who joined mid-level without LateJoinPlus try their inventory slots (once they've finished loading). Off = their items stay in hand until the next level. Their game usually skips setting up its slots in the level they join, so an item they put away vanishes for them. The host only sees that when they put a second item in the same slot: it then drops the first back at their feet and keeps the rest in hand for that level. Host setting, applied live.");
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
            ShowStatus    = cfg.Bind("Display", "ShowStatus", true,
                "Show the player count, room type, Open/Closed state and room name bottom-left, for the host and moderators.");
            // This is placed after the Display entries it may read are bound.
            LateJoinPlus.Menu.StatusOverlay.MigrateOnce();
            MissingRoomWarning = cfg.Bind("Display", "MissingRoomWarning", true,
                "When you join someone else's lobby mid-level and their late-join mod didn't send some of the level's rooms (no floors or walls there), say so on screen. They load properly after the next level.");
            InviteButton = cfg.Bind("Display", "InviteButton", true,
                "Add an INVITE button (Steam invite overlay) to the pause menu while joining is allowed.");
            ShowMenuKeyHint = cfg.Bind("Display", "ShowMenuKeyHint", true,
                "A small 'LJ+ [F6]' bottom-left (with your Menu Key) as a reminder of the key that opens the LJ+ menu, while it opens something for you (host, moderators, and players who can use calls); with 'ADMIN [F8]' beside it while you may use the Admin page, and 'PHONE [Home]' for the call phone.");
            MenuKey  = cfg.Bind("Display", "MenuKey", KeyCode.F6,
                "Opens (and closes) the LJ+ menu straight away, without going through the pause menu. In a level it opens the pause menu with LJ+ on top. None = no key. Ignored while typing in chat.");
            AdminKey = cfg.Bind("Display", "AdminKey", KeyCode.F8,
                "Opens (and closes) the Admin panel: the host, and moderators the host allows Admin. None = no key. Ignored while typing in chat.");
            // BepInEx clamps values outside 1–10 to that range.
            ModeratorSpawnMax   = cfg.Bind("Admin", "ModeratorSpawnMax", 5,
                new ConfigDescription("Most things a moderator can spawn at once on the Admin page (the host up to 10; enemies 3 at most).",
                    new AcceptableValueRange<int>(1, 10)));
            ModeratorsMayChangeLevel = cfg.Bind("Admin", "ModeratorsMayChangeLevel", true,
                "Moderators allowed Admin may also send everyone to another level or the shop.");
            MaxPlayersEnabled = cfg.Bind("Players", "MaxPlayersEnabled", true,
                "Bigger lobbies: this mod sets the max player count (host; players who join need no mod). While on, it takes over from MorePlayers (its patches are switched off) and RoboUnion's player limit. Off = the game's own limit (6). A full lobby disappears from the server list.");
            // The range 2–20 is enforced the same way. A value below 2 becomes 2.
            MaxPlayers       = cfg.Bind("Players", "MaxPlayers", 10,
                new ConfigDescription("Max players, applied live (host). Full = hidden from the server list.",
                    new AcceptableValueRange<int>(2, 20)));
            // This is placed after MaxPlayersEnabled and MaxPlayers are bound, and it gets the
            // same config file.
            LateJoinPlus.Lobby.PlayerLimit.MigrateOnce(cfg);

            // ---- Calls ----
            CallMaxMinutes = cfg.Bind("Calls", "MaxCallMinutes", 0,
                new ConfigDescription("Longest a call started by a moderator may run, in minutes (0 = no limit). Your own calls are never limited. Host setting.",
                    new AcceptableValueRange<int>(0, 30)));
            CallWaitMinutes = cfg.Bind("Calls", "MinutesBetweenCalls", 0,
                new ConfigDescription("After a call a moderator started ends, how long before they can start another, in minutes (0 = none). Host setting.",
                    new AcceptableValueRange<int>(0, 30)));
            CallVolume = cfg.Bind("Calls", "CallVolumePercent", 100,
                new ConfigDescription("How loud the others on your call are for you, in % (100 = normal).",
                    new AcceptableValueRange<int>(20, 300)));
            var oldCallVol = cfg.Bind("Calls", "CallVolume", 1f, "Replaced by CallVolumePercent.");
            // The old float volume carries over only if it was changed from 1 and the new percent
            // is still at its default of 100, so a percent the player already set wins. For
            // example, 1.5 becomes 150, 0.1 becomes 10 and is clamped to 20, and 4 becomes 400 and
            // is clamped to 300.
            if (Mathf.Abs(oldCallVol.Value - 1f) > 0.001f && CallVolume.Value == 100)
                CallVolume.Value = Mathf.Clamp(Mathf.RoundToInt(oldCallVol.Value * 100f), 20, 300);
            // Removing the old entry keeps it out of the file from the save below. On later
            // launches it binds fresh at its default of 1 and migrates nothing.
            cfg.Remove(oldCallVol.Definition);
            OutsideCallVolume = cfg.Bind("Calls", "OutsideCallVolume", 15,
                new ConfigDescription("While you're on a call, how loud players who aren't on it are for you, in % (0 = only the call, 100 = as loud as normal). Change it any time, also during a call (LJ+ menu > Calls).",
                    new AcceptableValueRange<int>(0, 100)));
            // 1.1.0's old flag: players who had it switched on land on 25.
            var oldHear = cfg.Bind("Calls", "HearLobbyInCalls", false, "Replaced by OutsideCallVolume.");
            // This only fires when the file holds 0, because a fresh bind starts at 15. An old
            // flag that was on and a volume of 0 gives 25, and the one-time step below then leaves
            // 25 alone.
            if (oldHear.Value && OutsideCallVolume.Value == 0) OutsideCallVolume.Value = 25;
            cfg.Remove(oldHear.Definition);
            // Once: an Outside Call Volume of 0 moves to the new default of 15.
            try
            {
                string marker = Path.Combine(BepInEx.Paths.ConfigPath,
                    "brineno.latejoinplus.outsidecall-15.done");
                if (!File.Exists(marker))
                {
                    // Only an exact 0 moves. Any other value the player picked, 1 included, stays.
                    if (OutsideCallVolume.Value == 0) OutsideCallVolume.Value = 15;
                    File.WriteAllText(marker, "Outside Call Volume moved to the new default (15%) once by LateJoinPlus.");
                }
            }
            catch { }
            // This saves the migrated values and drops the removed old keys from the file. Entries
            // bound below this point are written by later saves only.
            cfg.Save();
            ShowCallPanel = cfg.Bind("Calls", "ShowCallPanel", true,
                "Show who's on your call (and who's talking) while you're on one, in the corner Call Panel Corner picks (top right by default).");
            CallAnswerKey  = cfg.Bind("Calls", "AnswerKey", KeyCode.Y,
                "Key that answers a call you're being rung for.");
            CallPhoneKey   = cfg.Bind("Calls", "PhoneKey", KeyCode.P,
                "Key that brings up the call phone (and puts it away): your calls, everyone you could ring, the game's info, the call settings and the phone's games. None = off. Ignored while typing in chat.");
            PhoneUsesMouse = cfg.Bind("Calls", "PhoneUsesMouse", true,
                "On: click the phone with the mouse, and you can't look around until it's away. Off: the phone runs on the keyboard (arrows and Enter), so you can still look around and grab while it's up, and it can come up by itself when you're rung. The lobby screen always uses the mouse.");
            PhonePosition  = cfg.Bind("Calls", "PhonePosition", PhoneSpot.BottomMiddle,
                "Where the call phone sits: bottom middle (just above your inventory slots), bottom left (just above the info lines there), or bottom right.");
            PhoneClock24Hour = cfg.Bind("Calls", "PhoneClock24Hour", false,
                "The phone's clock in 24-hour time (14:05). Off: 12-hour time (2:05 PM).");
            PhoneControls  = cfg.Bind("Calls", "PhoneControls", PhoneControlScheme.Arrows,
                "How you steer the phone and its games. Arrows: the arrow keys and Enter, and W, A, S, D still walk. WASD: W, A, S, D steer, E is Enter, and you stand still while the phone is up. Either way Space is the phone's while it's up (the action key in games) and doesn't jump.");
            PhoneWallpaperPick = cfg.Bind("Calls", "PhoneWallpaper", PhoneWallpaper.Dusk,
                "The picture on the phone's home screen.");
            AllowTexts     = cfg.Bind("Calls", "AllowTexts", true,
                "When you host: players with LateJoinPlus may text each other on the phone (you pass the texts on). Off: nobody in your lobby can text. Players without LateJoinPlus never get texts.");
            KeepTexts      = cfg.Bind("Calls", "KeepTexts", false,
                "Keep your texts on this PC after you leave a lobby, to read them again later. Off: they're gone when you leave.");
            PhoneSize      = cfg.Bind("Calls", "PhoneSize", PhoneSizeChoice.Normal,
                "How big the phone is. Large: a fifth bigger, still kept on screen and above your inventory slots.");
            SendReadReceipts = cfg.Bind("Calls", "SendReadReceipts", true,
                "Let people who text you see when you've read their texts (\"Read\" under their text). Off: they only see Delivered.");
            // This must stay after PhoneKey, PhoneUsesMouse and PhonePosition are bound. Before
            // that those fields are null, each step throws, and the failure is only logged at
            // debug level.
            PhoneDefaultsOnce();  // once for users of 1.2.1 and before: mouse and bottom middle for the phone, its key from Home to P
            PhoneOnRing        = cfg.Bind("Calls", "PhoneComesUpWhenRung", true,
                "When someone rings you, the phone comes up by itself on the caller screen and goes away once the ring is over (not while typing). Enter or your Answer key answers, and your mouse stays with the game; press the phone key to take the phone.");
            // The 2–15 range keeps a notification from flashing past or blocking the queue for
            // long.
            PhoneNotificationTime = cfg.Bind("Calls", "NotificationTime", 5,
                new ConfigDescription("Seconds an away notification stays on screen. Press the phone key while it shows to open it. Menus and loading pause the queue.",
                    new AcceptableValueRange<int>(2, 15)));
            CallDeclineKey = cfg.Bind("Calls", "DeclineKey", KeyCode.N,
                "Key that declines a call you're being rung for.");
            CallLeaveKey   = cfg.Bind("Calls", "LeaveKey", KeyCode.End,
                "Key that leaves the call you're on.");
            CallTalkOutKey = cfg.Bind("Calls", "TalkToEveryoneHoldKey", KeyCode.CapsLock,
                "Hold while on a call to talk to everyone: the lobby hears you as normal, and your call still does. Let go to go back to the call only. None = off.");
            // 1.0.4's TalkToEveryoneKey remaps onto the hold key when it was changed from its defaults.
            var oldTalkOut = cfg.Bind("Calls", "TalkToEveryoneKey", KeyCode.G, "Replaced by TalkToEveryoneHoldKey.");
            // G and H both count as the old defaults and are not carried over. Any other old key,
            // None included, replaces the hold key. The old key is removed and rebinds at G next
            // time, so the copy happens once.
            if (oldTalkOut.Value != KeyCode.G && oldTalkOut.Value != KeyCode.H)
                CallTalkOutKey.Value = oldTalkOut.Value;
            cfg.Remove(oldTalkOut.Definition);
            AllowCallRequests = cfg.Bind("Calls", "AllowCallRequests", true,
                "Let players with LateJoinPlus 1.1.0+ ask you for a 1-on-1 with their Call button; you answer with the answer / decline keys. Host setting.");
            CallMicBoost = cfg.Bind("Calls", "CallMicBoost", 100,
                new ConfigDescription("How loud you are for the others on your call, in % (100 = normal). Only the people on your call hear the change.",
                    new AcceptableValueRange<int>(50, 200)));
            CallPanelCorner = cfg.Bind("Calls", "CallPanelCorner", Corner.TopRight,
                "Which corner of the screen the call panel is in. The top corners sit below the game's own HUD on that side (under the money and extraction count on the right).");
            RingSound      = cfg.Bind("Calls", "RingSound", true,
                "Play a short sound when someone rings you or asks you for a call.");

            // 0 skips the countdown, and the upper bound is five minutes.
            StartCountdown = cfg.Bind("Lobby", "StartCountdownSeconds", 5,
                new ConfigDescription("After you confirm Start, the run begins this many seconds later, so everyone can get ready (players with LateJoinPlus see the countdown). Shift-click Start to begin at once; click Start again to call it off. 0 = no countdown. Host setting.",
                    new AcceptableValueRange<int>(0, 300)));
            ShowNameColors = cfg.Bind("Lobby", "ShowNameColors", true,
                "Show the name colours the host picked (above players, in the lobby list and the pause menu).");
            WarnSlowPlayers = cfg.Bind("Lobby", "WarnSlowPlayersSeconds", 45,
                new ConfigDescription("On a loading screen, after this many seconds of waiting for a player (still on their results screen, or still loading the level), you're told who, and the players panel offers Continue without them (results screen) or Kick (loading). Host setting.",
                    new AcceptableValueRange<int>(10, 300)));
            // 0 turns the timer off entirely. The level change then continues only when the host
            // presses Continue.
            UnstickSeconds = cfg.Bind("Lobby", "ContinueStuckLevelChangeSeconds", 120,
                new ConfigDescription("When a level ends, the game waits for every player's game before loading the next one; a player whose game stopped answering keeps everyone waiting (a player still on the results screen counts as not done yet, so keep this generous). After this many seconds the level change continues without them (0 = only when you press Continue in LJ+ menu > Overview). Host setting.",
                    new AcceptableValueRange<int>(0, 600)));
            HighlightLobbies = cfg.Bind("Lobby", "HighlightLateJoinPlusLobbies", true,
                "In the public server list, show lobbies running LateJoinPlus first, with the tag in gold.");

            DebugLogging = cfg.Bind("Debug", "DebugLogging", false,
                "Write every step to the log, for bug reports. Applied live.");
        }
    }

    // The game initialises Photon only once it starts up; our plugin loads before it.
    // Setup that talks to the network has to run after initialisation, so it's marked
    // once here and waited on elsewhere.
    internal static class PunGate
    {
        private static bool _ready;
        /// <summary>
        /// Ready also needs the mod enabled. Use PhotonInitialised where only Photon's state
        /// matters.
        /// </summary>
        internal static bool Ready => _ready && ModConfig.On;
        internal static bool PhotonInitialised => _ready;
        internal static event System.Action Initialised;

        /// <summary>
        /// Repeated calls do nothing, so the event fires at most once. A handler added after Mark
        /// has run is never called and has to check PhotonInitialised itself.
        /// </summary>
        internal static void Mark()
        {
            if (_ready) return;
            _ready = true;
            Log.Debug("Photon is initialised by the game; network-dependent work is now allowed.");
            // If one handler throws, the handlers after it in the invocation list do not run. The
            // failure is logged and Mark still completes.
            try { Initialised?.Invoke(); }
            catch (System.Exception e) { Log.Warn("Deferred Photon setup failed: " + e); }
        }
    }
}
