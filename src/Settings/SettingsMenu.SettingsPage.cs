/*
 * Builds the in-game settings pages on MenuLib: one combined Settings page and one page per config
 * section. Each page turns BepInEx config entries, picked by section from _config, into sliders,
 * toggles or text fields whose callbacks write straight back to the entries. Hover text comes from
 * the Hints table, or else from the first sentence of the entry's description. Static dictionaries
 * such as SettingsHeadings and SettingsTabs are cleared at the start of each BuildSettings, so
 * they only describe the latest build. A Harmony prefix can skip a counted number of page-intro
 * effects, and the TitleButtons component re-checks and re-places the pause-title buttons four
 * times a second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Moderation;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;
using UnityEngine.UI;

namespace LateJoinPlus.Settings;

// The in-game settings page: MenuLib's page creation, element wiring and visuals.
internal static partial class SettingsMenu
{
    /// <summary>
    /// Order here sets the order of groups on the Settings page. Label must match an entry's
    /// Definition.Section, and Heading is the text shown. A section with no listed entries gets no
    /// heading at all.
    /// </summary>
    private static readonly (string Label, string Heading)[] Sections =
    {
        ("Mod conflicts", "Mod conflicts"),
        ("Late Join", "Joining mid-run"),
        ("Map Sync", "Map for late joiners"),
        ("Lobby Guard", "Anti-cheat"),
        ("Lobby", "Starting the run and names"),
        ("Calls", "Private calls"),
        ("Admin", "Admin page"),
        ("Bug reports", "Bug reports"),
        ("Display", "On-screen messages"),
        ("Debug", "Logging"),
    };

    /// <summary>
    /// Typed accessor for MenuManager's non-public currentMenuPage field, built once instead of
    /// reflecting on every use.
    /// </summary>
    private static readonly AccessTools.FieldRef<MenuManager, MenuPage> CurrentMenuPage =
        AccessTools.FieldRefAccess<MenuManager, MenuPage>("currentMenuPage");
    private static int _openAtFrame = -1;
    private static readonly FieldInfo MainButtonPosition = AccessTools.Field(typeof(MenuButton), "originalButtonPosition");
    // Tab crumbs from page to page, each with a rebuild.
    private static readonly List<Func<REPOPopupPage>> Trail = new List<Func<REPOPopupPage>>();
    private static readonly Dictionary<string, REPOButton> TabButtons = new Dictionary<string, REPOButton>();
    /// <summary>
    /// Starts on "Overview". The language picker reads it so a language change reopens the same
    /// tab.
    /// </summary>
    private static string _tab = "Overview";
    private static float _refreshAt = -1f;

    private static readonly Vector2 MicSpot = new Vector2(306f, 264f);
    private static readonly Dictionary<string, string> MenuCounts = new Dictionary<string, string>();
    private static string _bugCategory = "other";
    private static string _bugDescription = "";
    private static bool _bugIncludeLast = true;
    private static readonly List<string> BugPreviewBlocks = new List<string>();
    /// <summary>
    /// Hours encodes three cases: -1 (BanNone) is a ban for this lobby only, 0 is permanent, and a
    /// positive value counts hours, e.g. 7 days = 7 × 24 = 168 and 30 days = 720.
    /// </summary>
    internal static readonly (string Label, int Hours)[] BanLengths =
        {
            ("This lobby", -1),   // for the rest of this lobby only
            ("1 day", 24),        // hours
            ("7 days", 168),
            ("30 days", 720),
            ("For good", 0),
        };
    // "This lobby" leaves nothing on the Block List, so it needs only the Ban permission.
    internal const int BanNone = -1;
    /// <summary>
    /// E.g. "This lobby" (-1) needs Caps.Ban, while "1 day" (24) and "For good" (0) both need
    /// Caps.BlockList.
    /// </summary>
    private static bool CanUse(int hours) => hours == BanNone ? May(Caps.Ban) : May(Caps.BlockList);
    /// <summary>
    /// Matches the first BanLengths label, so the lobby-only ban is the default choice.
    /// </summary>
    private static string _banChoice = "This lobby";
    private static string _historyFilter = "All";
    private static string _historySearch = "";
    private static readonly Dictionary<string, int> PageOf = new Dictionary<string, int>();
    private static readonly Dictionary<string, RectTransform> SettingsHeadings = new Dictionary<string, RectTransform>();
    private static readonly Dictionary<string, REPOButton> SettingsTabs = new Dictionary<string, REPOButton>();
    private static readonly Dictionary<string, Image> SettingsTabMarks = new Dictionary<string, Image>();
    private static string[] _settingsJumpSections = Array.Empty<string>();
    /// <summary>
    /// Reflection handles for non-public fields of MenuLib's scroll box, MenuAPI's custom page list
    /// and MenuButton's text positions.
    /// </summary>
    private static readonly FieldInfo SettingsScrollStart = Reflect.Field(typeof(MenuScrollBox), "scrollerStartPosition");
    private static readonly FieldInfo SettingsScrollEnd = Reflect.Field(typeof(MenuScrollBox), "scrollerEndPosition");
    private static readonly FieldInfo SettingsScrollAnimating = Reflect.Field(typeof(MenuScrollBox), "isAnimating");
    private static readonly FieldInfo SettingsScrollParent = Reflect.Field(typeof(MenuScrollBox), "parentPage");
    private static readonly FieldInfo SettingsCustomPages = Reflect.Field(typeof(MenuAPI), "customMenuPages");
    private static readonly FieldInfo SettingsButtonTextPosition = Reflect.Field(typeof(MenuButton), "buttonTextSelectedOriginalPos");
    private static readonly FieldInfo SettingsButtonHoverPosition = Reflect.Field(typeof(MenuButton), "buttonTextHoverPos");

    /// <summary>
    /// Builds the all-in-one Settings page: the jump row, the language picker, the three shortcut
    /// entries, then every non-empty section from Sections with its heading, and finally the
    /// private-files note when Hub is enabled.
    /// </summary>
    private static REPOPopupPage BuildSettings()
    {
        var page = NewPage("Settings", false);
        // Clears state left by an earlier build, so headings and tabs recorded below belong only
        // to this page.
        SettingsHeadings.Clear();
        SettingsTabs.Clear();
        SettingsTabMarks.Clear();
        _settingsSection = null;
        _settingsJumpPinned = false;
        _settingsJumpActiveTicket = 0;
        // Zeroing the active ticket and bumping the current one means a ticket saved during an
        // earlier build no longer equals _settingsJumpTicket.
        _settingsJumpTicket++;
        AddSettingsJumps(page);
        AddLanguagePicker(page);
        // The shortcuts first: nobody wants to scroll past the long mod-conflict list to the keys.
        AddEntry(page, ModConfig.MenuKey, true);
        AddEntry(page, ModConfig.AdminKey, true);
        AddEntry(page, ModConfig.ShowMenuKeyHint, true);
        Text(page, C(Grey, L.T("Every setting, grouped. Changes apply and save at once.")), 0.52f);
        foreach (var (section, heading) in Sections)
        {
            // Entries is rebuilt from _config on each call, here and again for the loop below.
            if (Entries(section).Count == 0) continue;
            var secCapture = section;
            // The keep callback stores the heading's RectTransform under the section label. This
            // is the same key the conflict slider later removes as "Mod conflicts".
            Heading(page, heading, keep: rect => SettingsHeadings[secCapture] = rect);
            foreach (var entry in Entries(secCapture))
                AddEntry(page, entry, true);
        }
        if (Hub.Enabled)
        {
            Heading(page, "Private files");
            Text(page, C(Grey, L.T("Moderator keys, history and notes are kept outside the mod profile, so sharing a profile never shares them:")), 0.5f);
            // Shows the storage folder path itself under the explanation.
            Text(page, C(Grey, Store.Folder), 0.45f);
        }
        return page;
    }

    // Changing the language reopens the current tab in the new language.
    private static void AddLanguagePicker(REPOPopupPage page)
    {
        // Without a language setting no picker is added, and AddEntry's routing of that entry then
        // adds nothing either.
        if (L.Setting == null) return;
        // codes and names are parallel arrays: index n in one is the same language as index n in
        // the other.
        var codes = L.Languages.Select(l => l.Code).ToArray();
        var names = L.Languages.Select(l => l.Code == "auto" ? L.T(l.Name) : l.Name).ToArray();
        // If the saved code is not in the list, IndexOf gives -1 and Math.Max turns it into 0, so
        // the slider starts on the first language.
        var at = Math.Max(0, Array.IndexOf(codes, L.Setting.Value));
        page.AddElementToScrollView(scrollView => FitHint(OwnElement<REPOSlider>(MenuAPI.CreateREPOSlider(L.T("Language"), L.T("For LateJoinPlus's menu and panels."),
            value =>
            {
                // The slider reports the displayed name, which is mapped back to its code by
                // position in names.
                var chosen = Array.IndexOf(names, value);
                // An unknown name or the already-saved language returns early, so merely showing
                // the current value never triggers a reopen.
                if (chosen < 0 || codes[chosen] == L.Setting.Value) return; // handler args: string only
                L.Setting.Value = codes[chosen];
                // The current tab is captured now, and the reopen is handed to Later rather than
                // run inside the slider's own callback.
                var backTo = _tab;
                Later(() => OpenAt(backTo, null));
            },
            scrollView, names, names[at]))).rectTransform, 0f, 0f);
    }

    /// <summary>
    /// Builds one section's own page, headed by its heading, with one widget per entry.
    /// </summary>
    private static REPOPopupPage BuildSection(string section, string heading)
    {
        var page = NewPage(section, true);
        Heading(page, heading, first: true);
        // Only for Display, the language picker and the three shortcut entries go first. The rest
        // of the section follows with those removed, so none of them appears twice.
        var inline = section == "Display" ? new ConfigEntryBase[] { L.Setting, ModConfig.MenuKey, ModConfig.AdminKey, ModConfig.ShowMenuKeyHint } : new ConfigEntryBase[0];
        foreach (ConfigEntryBase entry in inline.Concat(Entries(section).Where(e => !inline.Contains(e))))
            AddEntry(page, entry, true);
        return page;
    }

    private static List<ConfigEntryBase> Entries(string section)
    {
        // Order follows _config's enumeration. The two excluded entries stay editable only in the
        // config file.
        return _config.Select(kv => kv.Value)
            .Where(e => e.Definition.Section == section
                && e != ModConfig.ReportsRelayUrl              // left for the config file
                && e != Guard.Guard.BlockedSteamIdsEntry)      // free text; lives in the config file
            .ToList();
    }

    /// <summary>
    /// Picks a widget by the entry's type. explain adds the hint as grey text, but only under
    /// toggles. quiet blanks the hover text and suppresses that line.
    /// </summary>
    private static void AddEntry(REPOPopupPage page, ConfigEntryBase entry, bool explain = false, bool quiet = false)
    {
        if (entry == null) return;
        // The language entry shows as its picker.
        if (entry == L.Setting) { AddLanguagePicker(page); return; }
        // Conflict settings are matched by reference, not by key, and get a three-way slider
        // instead of their plain string field.
        var conflict = ModConfig.Conflicts.FirstOrDefault(c => ReferenceEquals(c.Setting, entry));
        if (conflict != null)
        {
            var options = new[] { L.N("Ask"), L.N("Keep LateJoinPlus"), L.F("Keep {0}", conflict.Name) };
            // "KeepLateJoinPlus" maps to 1, "KeepOther" or the other mod's own value maps to 2,
            // and anything else, such as "Ask", maps to 0.
            var current = conflict.Setting.Value == "KeepLateJoinPlus" ? 1 : conflict.Setting.Value == "KeepOther" || conflict.Setting.Value == conflict.OtherValue ? 2 : 0;
            page.AddElementToScrollView(scrollView => FitHint(OwnElement<REPOSlider>(MenuAPI.CreateREPOSlider(L.T(ConflictLabel(conflict.Name)), L.T(conflict.Status), value =>
            {
                var next = Array.IndexOf(options, value);
                if (next < 0) return;
                // Only these three strings are ever written back, so a stored OtherValue becomes
                // "KeepOther" once the slider is moved.
                conflict.Setting.Value = next == 1 ? "KeepLateJoinPlus" : next == 2 ? "KeepOther" : "Ask";
                // Only the dictionary record is dropped: the heading stays on the page already
                // built, but code looking it up in SettingsHeadings no longer finds it.
                if (next > 0) SettingsHeadings.Remove("Mod conflicts");   // settled so far: the group's heading goes
            },
                scrollView, options, options[current]))).rectTransform, 0f, 0f);
            return;
        }
        // The label comes from the key split into words by Label, not from any display name.
        var label = L.T(Label(entry.Definition.Key));
        var description = quiet ? "" : L.T(Hint(entry));
        var below = explain && !quiet ? description : "";
        switch (entry)
        {
            case ConfigEntry<bool> b:
                Toggle(page, b, label);
                if (below.Length > 0) Text(page, C(Grey, below), 0.42f);
                break;
            case ConfigEntry<int> i:
                // Bounds come from an AcceptableValueRange when the entry has one. Otherwise the
                // range is 0 to max(100, 2 × value), e.g. value 80 gives 0–160 and value 30 gives
                // 0–100.
                var min = (i.Description?.AcceptableValues as AcceptableValueRange<int>)?.MinValue ?? 0;
                var max = (i.Description?.AcceptableValues as AcceptableValueRange<int>)?.MaxValue ?? Math.Max(100, i.Value * 2);
                page.AddElementToScrollView(scrollView => FitHint(OwnElement<REPOSlider>(MenuAPI.CreateREPOSlider(label, description, value =>
                {
                    // Writes only on a real change, so dragging back to the same number does not
                    // set the entry again.
                    if (i.Value != value) i.Value = value;
                },
                    scrollView, default, min, max, i.Value))).rectTransform, 0f, 0f);
                break;
            case ConfigEntry<float> f:
                var fmin = (f.Description?.AcceptableValues as AcceptableValueRange<float>)?.MinValue ?? 0f;
                // Without a declared range the float slider runs from 0 to max(1, 2 × value).
                var fmax = (f.Description?.AcceptableValues as AcceptableValueRange<float>)?.MaxValue ?? Math.Max(1f, f.Value * 2f);
                page.AddElementToScrollView(scrollView => FitHint(OwnElement<REPOSlider>(MenuAPI.CreateREPOSlider(label, description, value =>
                {
                    // Rounds to the nearest 0.05, e.g. 0.337 × 20 = 6.74, which rounds to 7 and
                    // gives 0.35. Mathf.Round sends halves to the even number, so 0.125 gives 2.5,
                    // then 2, then 0.1.
                    var snapped = Mathf.Round(value * 20f) / 20f;                 // 0.05 steps
                    // The 0.001 tolerance keeps float noise from counting as a change.
                    if (Math.Abs(f.Value - snapped) > 0.001f) f.Value = snapped;
                },
                    scrollView, default, fmin, fmax, 2, f.Value))).rectTransform, 0f, 0f);
                break;
            case ConfigEntry<string> s:
                // String entries get a text field at 0.7 text scale, and typing longer than 42
                // characters is cut rather than refused.
                page.AddElementToScrollView(scrollView => (TextRecord(scrollView, label, description, s.Value, s, 0.7f, 42, truncate: true)).rectTransform, 0f, 0f);
                break;
            case ConfigEntry<KeyCode> k:
                // A key outside KeyChoices is appended as a 37th option, e.g. F1 goes last, so the
                // slider can still show the entry's current key.
                var keys = KeyChoices.Contains(k.Value.ToString()) ? KeyChoices
                    : KeyChoices.Concat(new[] { k.Value.ToString() }).ToArray(); // imported/hand-edited config keeps their key
                page.AddElementToScrollView(scrollView => FitHint(OwnElement<REPOSlider>(MenuAPI.CreateREPOSlider(label, description,
                    value => { if (!string.IsNullOrEmpty(value)) k.Value = (KeyCode)Enum.Parse(typeof(KeyCode), value); },
                    scrollView, keys, k.Value.ToString()))).rectTransform, 0f, 0f);
                break;
            default:
                // Other enum entries list their names split into words. The chosen index maps back
                // to the raw enum name, which is written through SetSerializedValue. Any non-enum
                // type falls through and adds nothing.
                if (entry.SettingType.IsEnum)
                {
                    var options = Enum.GetNames(entry.SettingType).Select(Label).ToArray();
                    // Enum hover text is the description's first sentence, without the Hints
                    // lookup or the 48-character cut.
                    page.AddElementToScrollView(scrollView => FitHint(OwnElement<REPOSlider>(MenuAPI.CreateREPOSlider(label, L.T(Short(entry.Description.Description)), value =>
                        {
                            var chosen = Array.IndexOf(options, value);
                            if (chosen >= 0) entry.SetSerializedValue(Enum.GetNames(entry.SettingType)[chosen]);
                        },
                        scrollView, options, options[Math.Max(0, Array.IndexOf(Enum.GetNames(entry.SettingType), entry.BoxedValue.ToString()))]))).rectTransform, 0f, 0f);
                }
                break;
        }
    }

    // The field for a text entry. Its value is written back on submit, at most maxChars long:
    // longer text is cut when truncate is set and refused otherwise. Scale shrinks its text.
    private static REPOInputField TextRecord(Transform scrollView, string label, string description, string value,
        ConfigEntry<string> entry, float scale, int maxChars, bool truncate)
    {
        // A null result becomes "". maxChars of 0 or less means no limit. When refusing over-long
        // text, the entry keeps its old value.
        var field = OwnElement(MenuAPI.CreateREPOInputField(label, typed =>
        {
            var next = typed ?? "";
            if (maxChars > 0 && next.Length > maxChars)
            {
                if (!truncate) return;
                next = SafeText.Cut(next, maxChars);
            }
            if (entry.Value != next) entry.Value = next;
        }, scrollView, default, true, description, value ?? ""));
        // Every TextMeshPro text under the field, inactive ones included, is scaled, e.g. size 20
        // × 0.7 = 14.
        foreach (var text in field.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)) text.fontSize *= scale;
        return field;
    }

    // The slider label of a mod-conflict setting.
    private static string ConflictLabel(string otherModName) => L.F("Conflict with {0}", otherModName);

    // An entry's hover text: its own line if it has one, else its description's first sentence,
    // cut at a word when longer than 48 characters.
    private static string Hint(ConfigEntryBase entry)
    {
        // The "Section/Key" form is tried first so same-named keys like the two Enabled entries
        // get different lines. An empty hint such as AnswerKey's is returned as is, leaving no
        // hover text rather than falling back to the description.
        if (Hints.TryGetValue(entry.Definition.Section + "/" + entry.Definition.Key, out var hint) || Hints.TryGetValue(entry.Definition.Key, out hint)) return hint;
        var text = Short(entry.Description?.Description ?? "");
        if (text.Length <= 48) return text;
        // Looks for the last space at or before index 46. E.g. with a space at 40 the hint is the
        // first 40 characters plus "…". If that space is at 20 or earlier, or missing, the cut is
        // made at 46.
        var cut = text.LastIndexOf(' ', 46);
        return text.Substring(0, cut > 20 ? cut : 46) + "…";
    }

    // A slider only takes its value when it builds, so it's asked again once the page has.
    private static IEnumerator SetNextFrame(REPOSlider slider, int value)
    {
        // Yielding null waits one frame in a Unity coroutine. The slider is re-checked because it
        // may have been destroyed meanwhile.
        yield return null;
        if (slider != null) slider.SetValue(value, false);
    }
    /// <summary>
    /// Keys are either "Section/Key" for names used in several sections, or the bare key.
    /// </summary>
    private static readonly Dictionary<string, string> Hints = new Dictionary<string, string>
    {
        ["Late Join/Enabled"] = "Let players join after the run starts.",
        ["Truck"] = "Allow joining in the truck.",
        ["Shop"] = "Allow joining in the shop.",
        ["Level"] = "Allow joining in the middle of a level.",
        ["JoinSpawn"] = "Where joiners appear.",
        ["RevealMapForJoiners"] = "Fill in explored rooms on joiners' maps.",
        ["TrySlotsForJoinersWithoutMod"] = "Try inventory slots for joiners without mods (their items can vanish).",
        ["PhoneKey"] = "Key that brings up the call phone.",
        ["PhoneUsesMouse"] = "Click the phone with the mouse instead of the arrows.",
        ["PhonePosition"] = "Where the phone sits on screen.",
        ["PhoneClock24Hour"] = "The phone's clock in 24-hour time instead of 12-hour.",
        ["PhoneComesUpWhenRung"] = "The phone comes up by itself when someone rings you.",
        ["NotificationTime"] = "Seconds to show an away notification.",
        ["PhoneControls"] = "Steer the phone with the arrows and Enter, or WASD, Space and E.",
        ["PhoneWallpaper"] = "The picture on the phone's home screen.",
        ["PhoneSize"] = "Large draws the phone a fifth bigger, still on screen and above your slots.",
        ["SendReadReceipts"] = "Let people who text you see when you've read it.",
        ["AllowTexts"] = "Let players with LateJoinPlus text each other in your lobby.",
        ["KeepTexts"] = "Keep your texts on this PC after you leave a lobby.",
        ["TruckHealBackup"] = "Heal players the truck missed at the end of a level.",
        ["Bug reports/Enabled"] = "Show Send a bug report on the Overview page.",
        ["OfferAfterError"] = "After an LJ+ error, suggest sending a report (once per session).",
        ["OtherLateJoinMods"] = "Switch off other late-join mods.",
        ["Map Sync/Enabled"] = "Send explored rooms to LJ+ joiners.",
        ["RevealAllRoomsWhenHostHasNoMod"] = "Whole map when the host can't send it.",
        ["Lobby Guard/Enabled"] = "Block lobby-wrecking cheats and blocked players.",
        ["BlockHostHijack"] = "Stop players stealing host.",
        ["BlockNameCopies"] = "Block players using a moderator's, friend's or your name from another account.",
        ["VoiceGuard"] = "Block voice takeovers and voice spam.",
        ["RevealSteamIds"] = "Record each player's real Steam ID (always on while you have moderators).",
        ["AutoBan"] = "Ban blocked players when they join (host).",
        ["AutoAddToBlockList"] = "Block players caught attacking the lobby.",
        ["BlockedSteamIds"] = "Steam IDs to block, comma-separated.",
        ["EnforceHeuristics"] = "Also block on suspicion alone. Can ban slow PCs.",
        ["FloodMessagesPerSecond"] = "Messages a second that count as a flood.",
        ["RpcMessagesPerSecond"] = "Messages per RPC name per second. Excess is ignored after loading settles; the host is exempt.",
        ["OutgoingQueueCommands"] = "Host backlog size to watch. Removes a dominant data flood sender after 3 seconds of growth.",
        ["FloodKilobytesPerSecond"] = "KB a second from one player that count as a flood.",
        ["ChatSpamGuard"] = "Ignore one player's chat past 3 a second; keep the truck screen's text short.",
        ["HoldBackModOnlyObjects"] = "Keep other mods' objects out, so players without them can load.",
        ["GhostSeconds"] = "Seconds without a character = ghost.",
        ["LockGameTools"] = "Switch off others' GameTools (if you don't have it).",
        ["OnlyStaffStart"] = "Only you and picked moderators start the truck, checkout and extraction button.",
        ["ShowJoinStatus"] = "Joiners' progress, bottom-left.",
        ["LoadingScreenPlayers"] = "Players panel on loading screens.",
        ["ShowModeratorActions"] = "Pop-ups when moderators act.",
        ["ShowStatus"] = "Player count and lobby state, bottom-left.",
        ["MissingRoomWarning"] = "Tell you when a host's late join missed rooms.",
        ["InviteButton"] = "INVITE button in the pause menu.",
        ["MenuKey"] = "Key that opens the LJ+ menu.",
        ["AdminKey"] = "Key that opens the Admin page.",
        ["ModeratorSpawnMax"] = "Most things a moderator spawns at once.",
        ["ModeratorsMayChangeLevel"] = "Moderators with Admin may change the level.",
        ["ShowMenuKeyHint"] = "LJ+ and the menu key, bottom-left.",
        ["CallVolumePercent"] = "How loud your call is.",
        ["OutsideCallVolume"] = "Others' volume while you're on a call.",
        ["CallMicBoost"] = "How loud you are on your call.",
        ["ShowCallPanel"] = "Show who's on your call.",
        ["CallPanelCorner"] = "Where the call panel sits.",
        ["RingSound"] = "Sound when someone rings you.",
        ["AnswerKey"] = "",
        ["DeclineKey"] = "",
        ["LeaveKey"] = "",
        ["TalkToEveryoneHoldKey"] = "Hold on a call to talk to everyone.",
        ["AllowCallRequests"] = "Players may ask you for a call.",
        ["MaxCallMinutes"] = "Longest moderator call (0 = no limit).",
        ["MinutesBetweenCalls"] = "Wait between moderator calls (0 = none).",
        ["StartCountdownSeconds"] = "Seconds from Start to the run (0 = none).",
        ["ShowNameColors"] = "Show the name colours the host picked.",
        ["WarnSlowPlayersSeconds"] = "Loading wait before you're told who's slow.",
        ["ContinueStuckLevelChangeSeconds"] = "Go on without a frozen player after this.",
        ["HighlightLateJoinPlusLobbies"] = "LJ+ lobbies first in the server list.",
        ["MaxPlayersEnabled"] = "Use LateJoinPlus's player limit.",
        ["MaxPlayers"] = "Max players, applied live (host).",
        ["DebugLogging"] = "Log every step, for bug reports.",
    };
    /// <summary>
    /// Thirty-six choices. Each one is later passed to Enum.Parse, so each has to be a KeyCode
    /// name.
    /// </summary>
    private static readonly string[] KeyChoices =
    {
        "None", "CapsLock", "Mouse3", "Mouse4", "Mouse5", "C", "U", "I", "O", "P", "Y", "N", "J", "K", "L",
        "G", "H", "X", "Z", "R", "LeftAlt", "End", "Home", "Insert", "Delete", "PageUp", "PageDown", "Backspace",
        "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12",
    };
    private static string Label(string key)
    {
        if (key == "NotificationTime") return L.N("Notification time");
        // Inserts a space between a lower and an upper case letter, and before the last capital of
        // a run when a lower case letter follows, e.g. "RevealMapForJoiners" becomes "Reveal Map
        // For Joiners" and "RPCLimit" becomes "RPC Limit".
        var s = Regex.Replace(key, "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        // A trailing " Percent" is dropped, so "CallVolumePercent" is labelled "Call Volume".
        return s.EndsWith(" Percent", StringComparison.Ordinal) ? s.Substring(0, s.Length - " Percent".Length) : s;
    }
    private static string Short(string description)
    {
        // Keeps text up to and including the first period followed by a space, e.g. "Heals
        // players. Host only." gives "Heals players.". With no such period, the whole text is
        // returned.
        var end = description.IndexOf(". ", StringComparison.Ordinal);
        return end > 0 ? description.Substring(0, end + 1) : description;
    }

    [HarmonyPatch(typeof(MenuManager), "MenuEffectPageIntro")]
    internal static class OnePageSoundPatch
    {
        /// <summary>
        /// Returning false skips MenuEffectPageIntro. Each skipped call uses up one count, and once
        /// Time.frameCount passes _skipPageSoundsUntil any remaining count is ignored.
        /// </summary>
        private static bool Prefix()
        {
            if (_skipPageSounds > 0 && Time.frameCount <= _skipPageSoundsUntil)
            {
                _skipPageSounds--;
                return false;
            }
            return true;
        }
    }

    internal sealed partial class TitleButtons : MonoBehaviour
    {
        /// <summary>
        /// Page is the pause page whose title the buttons are placed against.
        /// </summary>
        internal Transform Page;
        internal REPOButton Lj, Admin;
        internal REPOButton Report;
        internal bool WithCrown;
        /// <summary>
        /// Set once GameCrown.Attach succeeds, so the attach is retried on each Apply until then.
        /// </summary>
        private bool _crowned;
        private float _next;
        private float _shownAt;
        private bool _reportChecked;

        // Where the report button sits from the title, in heights of the root canvas.
        internal const float ReportFromTitleX = 0.516f, ReportFromTitleY = -0.733f;

        private void Update()
        {
            // Runs at most every 0.25 s of unscaled time, which keeps counting while the game's
            // time scale is 0.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;
            Apply();
        }

        // Switches toggle on Settings as well as re-placing: settings can change while the title shows.
        internal void Apply()
        {
            // Nothing happens at all without the LateJoinPlus button, including for the report
            // button.
            if (Lj == null) return;
            var show = ShowTitleButton;
            if (Lj.gameObject.activeSelf != show) Lj.gameObject.SetActive(show);
            // The Admin button needs the main button shown as well as AdminAllowed.
            var admin = show && Admin != null && AdminAllowed;
            if (Admin != null && Admin.gameObject.activeSelf != admin) Admin.gameObject.SetActive(admin);
            // The report button depends only on ReportsEnabled, not on whether the title button
            // shows.
            var report = Report != null && ModConfig.ReportsEnabled?.Value == true;
            if (Report != null && Report.gameObject.activeSelf != report) Report.gameObject.SetActive(report);
            if (!show && !report) return;
            // If the title corner cannot be found, nothing is placed this time and the next tick
            // tries again.
            if (!TitleRight(Page, out var corner, out var titleLeft)) return;

            // The position log is only attempted after the report button was actually placed.
            if (report && PlaceReport(titleLeft, corner.y)) CheckReportSpot();
            if (!show) return;

            var left = corner.x + 14f;

            // Step right past other mods' title buttons.
            var taken = OtherTitleButtonRight();
            // E.g. with corner.x = 100, left starts at 114. If another mod's button ends at 130,
            // which is past 100, left moves to 130 + IconGap.
            if (taken > left - 14f) left = taken + IconGap;
            Place(Lj, left, corner.y);
            // The Admin button goes one Lj width plus IconGap further right.
            left += ((RectTransform)Lj.transform).sizeDelta.x + IconGap;
            if (admin) Place(Admin, left, corner.y);
            if (WithCrown && !_crowned) _crowned = GameCrown.Attach((RectTransform)Lj.transform);
        }

        // Places the report button beside the title. False when the page has no canvas or no scale yet;
        // the next Update's Apply tries again.
        private bool PlaceReport(float titleLeft, float titleMiddle)
        {
            var canvas = Page.GetComponentInParent<Canvas>();
            var rootCanvas = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            if (rootCanvas == null || Page.lossyScale.y == 0f) return false;
            // Converts the root canvas height into the page's local units. E.g. root height 1080
            // at scale 1 with a page scale of 2 gives 540, so the report sits 0.516 × 540 ≈ 279
            // right and 0.733 × 540 ≈ 396 below the title, shifted left by half its width to
            // centre it.
            var height = rootCanvas.rect.height * rootCanvas.lossyScale.y / Page.lossyScale.y;
            Place(Report, titleLeft + height * ReportFromTitleX - ((RectTransform)Report.transform).sizeDelta.x / 2f,
                titleMiddle + height * ReportFromTitleY);
            return true;
        }

        // Logs once where the report button ended up and whether it covers a player row.
        private void CheckReportSpot()
        {
            // Runs once only, and not until one second after _shownAt.
            if (_reportChecked || Time.unscaledTime - _shownAt < 1f) return;
            _reportChecked = true;
            var root = (RectTransform)Page.GetComponentInParent<Canvas>().rootCanvas.transform;
            // The button's centre expressed in the root canvas's local space, to compare against
            // its rect.
            var c = root.InverseTransformPoint(Report.rectTransform.TransformPoint(Report.rectTransform.rect.center));
            var safe = root.rect;
            var corners = new Vector3[4];
            Report.rectTransform.GetWorldCorners(corners);
            // World corners 0 and 2 are bottom-left and top-right, which gives a world-space box
            // to test for overlap.
            var box = Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
            var rowTouches = false;
            // Every MenuPlayerListed in the scene is checked, and any single overlap flags the
            // result.
            var rows = UnityEngine.Object.FindObjectsOfType<MenuPlayerListed>();
            foreach (var row in rows)
            {
                ((RectTransform)row.transform).GetWorldCorners(corners);
                rowTouches |= box.Overlaps(Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y));
            }
            // Percent across is measured from the rect's left edge and percent down from its top,
            // e.g. a centre at 960 in a rect from 0 to 1920 reads 50% across.
            Log.Debug("Pause menu REPORT button: " + Mathf.RoundToInt((c.x - safe.xMin) / safe.width * 100f) + "% across, " +
                Mathf.RoundToInt((safe.yMax - c.y) / safe.height * 100f) + "% down" + (rowTouches ? ", overlapping a player row." : ", clear of the player list."));
        }
    }
}
