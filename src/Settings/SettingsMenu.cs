/*
 * Adds the LateJoinPlus (LJ+) menu to the game and opens it. Apply runs once: it patches the main
 * menu, hands the open, kick and tick entry points to SettingsLink, and has MenuLib add title
 * buttons to the lobby and pause menus. MenuKeyTick reads the menu and admin keys and defers every
 * open to the end of the frame with a coroutine on MenuManager. In play with no page up, it opens
 * the pause menu shrunk to zero scale and opens LJ+ two frames later. OpenAt builds the tab tray
 * from Tabs(), which depends on hosting, moderator view and _smallMenu. CloseAll resets the shared
 * static state that every open path starts from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Menu;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Voice.PUN;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LateJoinPlus.Settings
{
    internal static partial class SettingsMenu
    {
        internal const string MenuLibGuid = "nickklmao.menulib";

        /// <summary>
        /// Stored by Apply and not read in this file.
        /// </summary>
        private static ConfigFile _config;
        /// <summary>
        /// Set only at the end of Apply, so an exception partway through leaves it false.
        /// </summary>
        private static bool _applied;

        /// <summary>
        /// Hex colour codes passed as the colour argument of C.
        /// </summary>
        internal const string Gold = "#ffd84a";
        internal const string Cyan = "#5fd7ff";
        internal const string Green = "#5ee07a";
        internal const string Orange = "#ffaa33";
        internal const string Red = "#ff5a5a";
        internal const string Grey = "#9aa4ad";

        private const float TitleGap = 14f;
        private const float IconGap = 12f;

        /// <summary>
        /// True only when the menu key opened the pause menu itself, so the same key closes pause
        /// along with LJ+ (see MenuKeyTick).
        /// </summary>
        static bool _openedPause;
        /// <summary>
        /// Tab asked for by the key, kept across the two-frame wait between opening pause and
        /// opening LJ+.
        /// </summary>
        private static string _keyTab;
        /// <summary>
        /// Pause page shrunk to zero scale while LJ+ is about to open. _hiddenUntil is the frame
        /// after which MenuKeyTick restores it, even if the open never happened.
        /// </summary>
        private static Transform _hiddenPause;
        private static int _hiddenUntil;
        /// <summary>
        /// Set to 1 with a 30-frame window whenever the pause menu is hidden for a moment.
        /// </summary>
        private static int _skipPageSounds;
        private static int _skipPageSoundsUntil;

        // Nav is the tray of tabs; Content is the page the tray opens onto, and each
        // deeper page replaces it.
        private static REPOPopupPage _nav, _content;
        /// <summary>
        /// Cleared together with _content by CloseAll.
        /// </summary>
        private static Func<REPOPopupPage> _contentBuild;
        private static bool _live;
        /// <summary>
        /// When set and in a room, Tabs() returns only this tab, giving a one-tab menu such as
        /// "Calls" or REPORT. Out of a room it is ignored.
        /// </summary>
        private static string _smallMenu;
        private const float MicSize = 26f;
        /// <summary>
        /// OpenAt sets this to zero right before calling RefreshMenuCounts.
        /// </summary>
        private static float _countsNext;
        private static REPOPopupPage _refreshAfterTyping;
        private const float ToggleBottomPadding = 14f;
        private static bool _bugIncludeName;
        private static Moderation.BugReport.Report _bugReport;
        private static Moderation.BugReport.Result _bugResult;
        private const int BugPreviewChars = 360;
        private const int BugPreviewLines = 6;
        private const int BugPreviewPerPage = 40;
        private static int _bugPreviewBlock;
        private static bool _historyHere;
        private static bool _notesHere;
        private static RectTransform _settingsTabBlock;
        private static string _settingsSection;
        private static int _settingsJumpTicket;
        private static int _settingsJumpActiveTicket;
        private static bool _settingsJumpPinned;
        private static string _settingsJumpTarget;
        private static float _settingsJumpPinnedY;
        private static bool AdminAllowed => Moderation.AdminPanel.Allowed;
        internal static bool AdminShowing => Moderation.AdminPanel.IsOpen;
        /// <summary>
        /// Closes both the Admin panel and the LJ+ menu.
        /// </summary>
        internal static void CloseForTest() { Moderation.AdminPanel.Close(); CloseAll(); }
        internal static void OpenAdmin() { OpenAdmin(-1); }
        /// <summary>
        /// Refuses with a four-second notice unless Admin is allowed; the wording depends on being
        /// in a room. Otherwise it clears LJ+ and any game page and opens the panel for actor,
        /// which is -1 from the parameterless overload.
        /// </summary>
        internal static void OpenAdmin(int actor)
        {
            if (!AdminAllowed)
            {
                StatusOverlay.ShowNotice(!PhotonNetwork.InRoom
                    ? L.T("Admin works in a lobby you host or moderate.")
                    : L.T("The Admin page is for the host and moderators allowed Admin."), 4f);
                return;
            }
            if (IsOpen(_nav)) CloseAll();
            var menu = MenuManager.instance;
            // Outside the menu level, an open game page such as pause is closed first, so the
            // panel does not sit on top of it.
            if (menu != null && !SemiFunc.MenuLevel() && CurrentMenuPage(menu) != null) menu.PageCloseAll();
            // Any pause page is now closed or was never opened by the key, so MenuKeyTick must not
            // close it later.
            _openedPause = false;
            Moderation.AdminPanel.Open(actor);
        }
        /// <summary>
        /// Returns true only when RepoAdminMenu is loaded, its hotkey is not switched off, and its
        /// MenuHotkey equals key. In that case it also shows a seven-second notice. Any exception
        /// during the lookup counts as not taken.
        /// </summary>
        private static bool AdminKeyTaken(KeyCode key)
        {
            try
            {
                BepInEx.PluginInfo other;
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("proferabg.REPO.RepoAdminMenu", out other)
                    || other.Instance == null) return false;
                var config = other.Instance.Config;
                ConfigEntry<bool> on;
                // A missing EnableHotkey entry is treated as enabled, so the check goes on to
                // compare keys.
                if (config.TryGetEntry("General", "EnableHotkey", out on) && !on.Value) return false;
                ConfigEntry<KeyCode> theirs;
                if (!config.TryGetEntry("General", "MenuHotkey", out theirs) || theirs.Value != key) return false;
            }
            catch { return false; }
            StatusOverlay.ShowNotice(L.F("RepoAdminMenu uses {0} too. LateJoinPlus has its own Admin page now: remove RepoAdminMenu, or pick another Admin Key in LJ+ > Settings.", key), 7f);
            return true;
        }
        /// <summary>
        /// Wraps text in a TextMeshPro colour tag; for example C(Gold, "LJ+") gives
        /// "&lt;color=#ffd84a&gt;LJ+&lt;/color&gt;".
        /// </summary>
        internal static string C(string colour, string text)
        {
            return "<color=" + colour + ">" + text + "</color>";
        }

        // The game's own small size: what it uses for small captions.
        internal static string Small(string text)
        {
            return "<size=75%>" + text + "</size>";
        }
        internal static void Apply(Harmony harmony, ConfigFile config)
        {
            if (_applied) return;
            _config = config;
            PatchRepair.ApplyClass(harmony, typeof(MainMenuPatch));
            // Re-adds the main menu button on every MenuPageMain in the scene. AddMainMenuButton
            // skips any column that already has it.
            PatchRepair.RebuildMenu = () =>
            {
                foreach (var page in UnityEngine.Object.FindObjectsOfType<MenuPageMain>()) AddMainMenuButton(page);
            };
            // The sound patch is optional: a failure is only logged and the rest of Apply
            // continues.
            try { PatchRepair.ApplyClass(harmony, typeof(OnePageSoundPatch)); } catch (Exception e) { Log.Debug("Menu key sound: " + e.Message); }

            SettingsLink.Open = Open;
            SettingsLink.OpenKick = OpenKickChoice;
            SettingsLink.Tick = MenuKeyTick;
            // Lets other code ask whether the menu key would do anything for this player in a
            // room.
            SettingsLink.KeyUseful = () => ShowTitleButton;
            Moderation.Hub.Changed += OnHubChanged;
            MenuAPI.AddElementToLobbyMenu(AddLobbyButton);
            MenuAPI.AddElementToEscapeMenu(AddPauseButtons);
            _applied = true;
        }

        private static void AddLobbyButton(Transform parent)
        {
            AddTitleButtons(parent, "lobby screen");
        }

        private static void AddPauseButtons(Transform parent)
        {
            AddTitleButtons(parent, "pause menu");
        }

        /// <summary>
        /// A TitleButtons component on parent marks it as done, so repeated MenuLib callbacks add
        /// no duplicates. Each button is sized to its rich-text label. WithCrown is true only for
        /// the pause menu. Any exception is logged at debug level and leaves the menu without the
        /// buttons.
        /// </summary>
        private static void AddTitleButtons(Transform parent, string where)
        {
            try
            {
                if (parent.GetComponent<TitleButtons>() != null) return;
                MenuLibTemplates.FillMissing();
                var lj = OwnElement(MenuAPI.CreateREPOButton(C(Gold, "LJ+"), OpenFromTitle, parent));
                lj.labelTMP.richText = true;
                lj.rectTransform.sizeDelta = lj.GetLabelSize();
                lj.gameObject.name = "Button - LJ+";
                var buttons = parent.gameObject.AddComponent<TitleButtons>();
                { buttons.Page = parent; buttons.Lj = lj; }

                // The pause menu takes Admin beside LJ+. The lobby has
                // no one to moderate yet, so it stays one button there.
                if (where == "pause menu")
                {
                    var mod = OwnElement(MenuAPI.CreateREPOButton(C(Orange, L.T("ADMIN")), OpenAdmin, parent));
                    mod.labelTMP.richText = true;
                    mod.rectTransform.sizeDelta = mod.GetLabelSize();
                    mod.gameObject.name = "Button - LJ+ Admin";
                    buttons.Admin = mod;
                    var report = OwnElement(MenuAPI.CreateREPOButton(C(Green, L.T(ReportTab)), OpenReports, parent));
                    report.labelTMP.richText = true;
                    report.rectTransform.sizeDelta = report.GetLabelSize();
                    report.gameObject.name = "Button - LJ+ Report";
                    buttons.Report = report;
                }
                buttons.WithCrown = where == "pause menu";
                buttons.Apply();

                Log.Debug("Added the LJ+ button beside the " + where + " title.");
            }
            catch (Exception e)
            {
                Log.Debug("Could not add the LJ+ button to the " + where + ": " + e.Message);
            }
        }

        /// <summary>
        /// Order on each call: refresh counts, show one-shot crash and error notices, finish a
        /// pending key open, then read keys. The menu key asks for the default tab and the admin
        /// key asks for "Admin". Everything is skipped while a text field or chat is active.
        /// </summary>
        private static void MenuKeyTick()
        {
            try
            {
                RefreshMenuCounts();
                if (ModConfig.ReportsEnabled?.Value == true
                    && ModConfig.OfferAfterError?.Value == true && PhotonNetwork.InRoom
                    && Moderation.BugReportLogs.TakeCrashOffer())
                {
                    StatusOverlay.ShowNotice(L.T("Your last game closed unexpectedly. If something went wrong, you can send a bug report from the pause menu or the main menu."), 10f);
                }
                if (Moderation.BugReportErrors.TakeOffer())
                {
                    StatusOverlay.ShowNotice(L.T("LateJoinPlus ran into a problem. If something went wrong, you can send a bug report: LJ+ menu → Overview → Problems?"), 10f);
                }
                // Second half of a key press during play. _keyTab is copied into a local before
                // deferring, so the lambda opens the tab chosen at press time. The pause page is
                // restored right after the open.
                if (_openAtFrame >= 0 && Time.frameCount >= _openAtFrame)
                {
                    _openAtFrame = -1;
                    string pending = _keyTab;
                    AtEndOfFrame(() => { OpenFromKey(pending); ShowPauseAgain(); });
                }
                else if (_hiddenPause != null && Time.frameCount > _hiddenUntil)
                {
                    // Fallback: after 30 frames the hidden pause page is shown again, even if no
                    // open followed.
                    ShowPauseAgain();
                }
                var key = ModConfig.MenuKey?.Value ?? KeyCode.None;
                var adminKey = ModConfig.AdminKey?.Value ?? KeyCode.None;
                string tab;
                // If both keys go down in the same frame, the menu key wins.
                if (key != KeyCode.None && Input.GetKeyDown(key)) tab = null;
                else if (adminKey != KeyCode.None && Input.GetKeyDown(adminKey)) tab = "Admin";
                else return;
                // A key typed in chat or a name field must still type.
                if (!SemiFunc.NoTextInputsActive()
                    || ChatManager.instance != null && ChatManager.instance.StateIsActive())
                {
                    return;
                }
                if (tab == "Admin" && AdminKeyTaken(adminKey)) return;
                // While the Admin panel is up, either key closes it. The admin key stops there,
                // which makes it a toggle.
                if (Moderation.AdminPanel.IsOpen)
                {
                    Moderation.AdminPanel.Close();
                    if (tab == "Admin") return;
                }
                var menu = MenuManager.instance;
                if (menu == null) return;
                // With LJ+ open, the admin key switches to the panel (OpenAdmin closes LJ+). The
                // menu key closes LJ+ and also closes pause if the key had opened it.
                if (IsOpen(_nav))
                {
                    if (tab == "Admin") { AtEndOfFrame(OpenAdmin); return; }
                    CloseAll();
                    if (_openedPause) { _openedPause = false; menu.PageCloseAll(); }
                    return;
                }
                if (tab == "Admin")
                {
                    // In a level, Admin opens only during the main gameplay state, not while the
                    // level is loading or ending.
                    if (!SemiFunc.MenuLevel() && (GameDirector.instance == null
                        || GameDirector.instance.currentState != GameDirector.gameState.Main)) return;
                    AtEndOfFrame(OpenAdmin);
                    return;
                }
                _keyTab = tab;
                if (!SemiFunc.MenuLevel())
                {
                    if (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main) return;
                    // Example: a press at frame 100 with no page up opens pause at the end of
                    // frame 100, hidden until frame 130. _openAtFrame becomes 102, so the first
                    // tick at frame 102 or later opens LJ+ and shows pause again.
                    if (CurrentMenuPage(menu) == null)
                    {
                        AtEndOfFrame(() =>
                        {
                            menu.PageOpen(MenuPageIndex.Pause, false);
                            HidePauseForAMoment(menu);
                        });
                        _openedPause = true;
                        _openAtFrame = Time.frameCount + 2;
                        return;
                    }
                }
                // Menu level, or a page already up: open directly, since there is no pause page of
                // our own to close later.
                _openedPause = false;
                AtEndOfFrame(() => OpenFromKey(tab));
            }
            catch (Exception e)
            {
                Log.Debug("Menu key: " + e.Message);
            }
        }

        /// <summary>
        /// Shrinks the current page to zero scale instead of closing it, so pause stays open but
        /// unseen. Both the hide and the sound skip last 30 frames.
        /// </summary>
        private static void HidePauseForAMoment(MenuManager menu)
        {
            var paused = CurrentMenuPage(menu);
            if (paused == null) return;
            _hiddenPause = paused.transform;
            _hiddenPause.localScale = Vector3.zero;
            _hiddenUntil = Time.frameCount + 30;
            _skipPageSounds = 1;
            _skipPageSoundsUntil = Time.frameCount + 30;
        }
        private static void ShowPauseAgain()
        {
            if (_hiddenPause != null) _hiddenPause.localScale = Vector3.one;
            _hiddenPause = null;
        }

        /// <summary>
        /// With no MenuManager the action is dropped without a log. Otherwise it runs after the
        /// frame has rendered, and any exception is logged at debug level.
        /// </summary>
        private static void AtEndOfFrame(Action action)
        {
            var manager = MenuManager.instance;
            if (manager == null) return;
            manager.StartCoroutine(EndOfFrame(action));
        }

        private static System.Collections.IEnumerator EndOfFrame(Action action)
        {
            yield return new WaitForEndOfFrame();
            try { action(); } catch (Exception e) { Log.Debug("Menu key: " + e.Message); }
        }

        /// <summary>
        /// Admin goes to OpenAdmin. Outside a room the full menu opens. In a room, players for whom
        /// ShowTitleButton holds go through the title route, and everyone else gets a notice.
        /// </summary>
        private static void OpenFromKey(string tab)
        {
            if (tab == "Admin") { OpenAdmin(); return; }
            if (!PhotonNetwork.InRoom)
            {
                Open();
                return;
            }
            if (ShowTitleButton) { OpenFromTitle(); return; }
            StatusOverlay.ShowNotice(L.T("The LJ+ menu here is for the host and moderators."), 4f);
        }

        /// <summary>
        /// In a room, only the host or a player with moderator view may open the full menu.
        /// </summary>
        internal static bool MayOpenInLobby => PhotonNetwork.InRoom
            && (PhotonNetwork.IsMasterClient || Moderation.Hub.ModeratorView);

        /// <summary>
        /// Also true for a plain player in a room when the hub is enabled and a call can be asked
        /// for, is active or is ringing.
        /// </summary>
        internal static bool ShowTitleButton => MayOpenInLobby
            || (PhotonNetwork.InRoom && Moderation.Hub.Enabled
                && (Moderation.Calls.CanAsk || Moderation.Calls.OnCall || Moderation.Calls.Incoming != null));

        // The word a plain player reads for what the dump button now does.
        private const string ReportTab = "REPORT";

        // A plain player has no panel: the title's word is the report; anyone
        // else gets it under Overview.
        internal static void OpenReports()
        {
            ClearBugSnapshot();
            // A plain player gets a one-tab REPORT menu. Anyone else gets the Overview tab with
            // the bug report page pushed on top.
            if (PlainPlayer) { _smallMenu = ReportTab; OpenAt(ReportTab, null); }
            else { _smallMenu = null; OpenAt("Overview", BuildBugReport); }
        }

        /// <summary>
        /// Host and moderators get the full menu; everyone else gets a menu holding only the Calls
        /// tab.
        /// </summary>
        private static void OpenFromTitle()
        {
            if (MayOpenInLobby)
            {
                Open();
                return;
            }
            _smallMenu = "Calls";
            OpenAt("Calls", null);
        }

        internal static bool MayCall => PhotonNetwork.InRoom && Moderation.Hub.Enabled
            && (PhotonNetwork.IsMasterClient || Moderation.Calls.MayRing || Moderation.Calls.CanAsk || Moderation.Calls.OnCall || Moderation.Calls.Incoming != null);

        /// <summary>
        /// The column is the parent of the tutorial button. Objects are named by the untranslated
        /// id, so the Find check works in any language. The bug report button is added only while
        /// reports are enabled.
        /// </summary>
        private static void AddMainMenuButton(MenuPageMain page)
        {
            MenuLibTemplates.FillMissing();
            var column = page.tutorialButton != null ? page.tutorialButton.transform.parent : null;
            if (column == null)
            {
                Log.Debug("Main menu button column not found; no LATE JOIN button.");
                return;
            }
            // PageOpen can run again while the menu is still up (seen with another mod's main menu addition): each run used to add
            // another copy of the button.
            if (column.Find("Button - LATE JOIN") != null) return;
            AddColumnButton(column, "LATE JOIN", "LATE JOIN", Open);
            if (ModConfig.ReportsEnabled?.Value == true)
            {
                AddColumnButton(column, "REPORT A BUG", L.T("REPORT A BUG"), OpenReports);
            }
        }

        /// <summary>
        /// The last active button is the template. The new button takes the template's sibling
        /// index, so it sits just above it and copies its font size, anchors, pivot and scale. An
        /// empty column gets nothing.
        /// </summary>
        private static void AddColumnButton(Transform column, string id, string text, Action click)
        {
            var kids = ColumnButtons(column);
            var template = kids.LastOrDefault();
            if (template == null) return;
            var made = OwnElement(MenuAPI.CreateREPOButton(text, click, column));
            made.gameObject.name = "Button - " + id;
            var tmp = template.GetComponentInChildren<TextMeshProUGUI>(true);
            if (tmp != null) made.labelTMP.fontSize = tmp.fontSize;
            made.transform.SetSiblingIndex(template.GetSiblingIndex());

            var anchorT = (RectTransform)template;
            made.rectTransform.anchorMin = anchorT.anchorMin;
            made.rectTransform.anchorMax = anchorT.anchorMax;
            made.rectTransform.pivot = anchorT.pivot;
            made.transform.localScale = template.localScale;

            var group = column.GetComponent<LayoutGroup>();
            if (group != null && group.isActiveAndEnabled)
            {
                var element = made.GetComponent<LayoutElement>();
                if (element != null) element.ignoreLayout = false;
                LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)column);
            }
            else
            {
                // Derive the step from the column's own buttons.
                var step = kids.Zip(kids.Skip(1), (a, b) => Mathf.Abs(a.localPosition.y - b.localPosition.y))
                    .Where(gap => gap >= 20f && gap <= 60f).DefaultIfEmpty(30f).Min();
                // The list becomes [60, 20, new, -20], and y starts at -20 + 40 × 3 = 100. The
                // buttons land at 100, 60, 20 and -20: the earlier buttons move up one step, and
                // the template keeps its place at the bottom.
                kids.Insert(kids.Count - 1, made.transform);
                float y = template.localPosition.y + step * (kids.Count - 1);
                foreach (var child in kids)
                {
                    child.localPosition = new Vector3(template.localPosition.x, y, child.localPosition.z);
                    y -= step;
                }
            }

            // MenuPageMain reorders its column from these fields, which a late child
            // never joins.
            foreach (var child in ColumnButtons(column))
            {
                // Skipped for each button when MainButtonPosition is null.
                MainButtonPosition?.SetValue(child.GetComponent<MenuButton>(), (Vector2)child.localPosition);
            }
        }

        // The column also holds entries without a button; only buttons take part in the reorder.
        private static List<Transform> ColumnButtons(Transform column)
        {
            var kids = new List<Transform>();
            foreach (Transform child in column)
            {
                // Only children active in themselves are counted, in sibling order.
                if (child.gameObject.activeSelf && child.GetComponent<MenuButton>() != null) kids.Add(child);
            }
            return kids;
        }

        private static bool Hosting => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
        private static bool ModView => Moderation.Hub.ModeratorView;
        private static bool InGame => PhotonNetwork.InRoom;


        /// <summary>
        /// Clears _smallMenu, so the full tab set for the current role is shown.
        /// </summary>
        internal static void Open()
        {
            _smallMenu = null;
            OpenAt(DefaultTab(), null);
        }

        private static bool PlainPlayer => InGame && !Hosting && !ModView;

        /// <summary>
        /// Opens the Players tab with the page for this actor pushed on top.
        /// </summary>
        internal static void OpenKickChoice(int actor)
        {
            _smallMenu = null;
            OpenAt("Players", () => BuildPlayer(actor));
        }

        private static string DefaultTab()
        {
            if (ModView) return "Players";
            return "Overview";
        }

        /// <summary>
        /// Order matters, because OpenAt falls back to the first entry. Moderator view: Overview,
        /// Players, Calls if allowed, History, Block List if allowed, Settings. Otherwise Overview
        /// and Block List and Settings always appear. Players and Calls appear only for the host;
        /// Moderators and History appear when the hub is on and the player is hosting or out of a
        /// room. Example: a plain player in a room gets Overview, Block List, Settings.
        /// </summary>
        private static List<string> Tabs()
        {
            var tabs = new List<string>();
            if (_smallMenu != null && InGame) { tabs.Add(_smallMenu); return tabs; }
            if (ModView)
            {
                tabs.Add("Overview");
                tabs.Add("Players");
                if (May(Moderation.Caps.Calls)) tabs.Add("Calls");
                tabs.Add("History");
                if (May(Moderation.Caps.BlockList)) tabs.Add("Block List");
                tabs.Add("Settings");
                return tabs;
            }
            tabs.Add("Overview");
            if (Hosting) tabs.Add("Players");
            if (Moderation.Hub.Enabled)
            {
                if (Hosting || !InGame)
                {
                    tabs.Add("Moderators");
                    if (Hosting) tabs.Add("Calls");
                    tabs.Add("History");
                }
            }
            tabs.Add("Block List");
            tabs.Add("Settings");
            return tabs;
        }

        /// <summary>
        /// Any unknown name, including "Overview", builds the Overview page. "Admin" schedules the
        /// Admin panel and returns no page.
        /// </summary>
        private static Func<REPOPopupPage> TabPage(string tab)
        {
            switch (tab)
            {
                case "Players": return BuildPlayers;
                case "Admin": return () => { AtEndOfFrame(OpenAdmin); return null; };
                case "Moderators": return BuildModerators;
                case "History": return BuildHistory;
                case "Calls": return BuildCalls;
                case "Block List": return BuildBlockList;
                case "Settings": return BuildSettings;
                case ReportTab: return BuildBugReport;
                default: return BuildOverview;
            }
        }

        /// <summary>
        /// Always starts from a closed menu. A tab not allowed for the current role falls back to
        /// the first tab in Tabs(). inner, when given, is pushed above the selected tab's page.
        /// </summary>
        private static void OpenAt(string tab, Func<REPOPopupPage> inner)
        {
            try
            {
                MenuLibTemplates.FillMissing();
                CloseAll();
                var tabs = Tabs();
                if (!tabs.Contains(tab)) tab = tabs[0];
                _nav = BuildNav(tabs);
                MenuLibTemplates.OpenPage(_nav, false);
                _countsNext = 0f;
                RefreshMenuCounts();
                SelectTab(tab);

                if (inner != null) Push(inner);
            }
            catch (Exception e)
            {
                // The caller's event handler consumes exceptions; without this a menu that never opens leaves nothing in
                // the log (MenuLib API drift).
                if (!_openFailureLogged)
                {
                    _openFailureLogged = true;
                    Log.Warn("Could not open the LATE JOIN menu: " + e);
                }
            }
        }
        /// <summary>
        /// Static, so only the first failure in a session is warned about; later failures leave no
        /// log.
        /// </summary>
        private static bool _openFailureLogged;

        /// <summary>
        /// A null page and an inactive page both count as closed.
        /// </summary>
        private static bool IsOpen(REPOPopupPage page)
        {
            return page != null && page.gameObject.activeInHierarchy;
        }

        internal static bool Showing => IsOpen(_content);

        private static bool _asking;
        /// <summary>
        /// The fields are cleared before closing, so the state resets even when the tray is already
        /// gone or ClosePage throws.
        /// </summary>
        private static void CloseAll()
        {
            var nav = _nav; _nav = null; _content = null; _contentBuild = null;
            Trail.Clear();
            TabButtons.Clear();
            if (!IsOpen(nav)) return;
            try { nav.ClosePage(true); }
            catch (Exception e) { Log.Debug("Closing the LATE JOIN menu failed: " + e.Message); }
        }
    }
}
