/*
 * Builds the mod's in-game menu out of MenuLib popup pages: a left-hand navigation page with tabs,
 * and a right-hand content page beside it. It also adds entry buttons in three places: the main
 * menu column, the lobby and pause menu titles, and a keyboard key handled per tick. Apply
 * registers the Harmony patches, the link delegates and the MenuLib builders, and every way in
 * ends in OpenAt, which rebuilds the navigation page and selects a tab. Content pages are never
 * edited in place. Each page is rebuilt from its builder delegate, which Show remembers, Push
 * stacks on Trail and Back/Refresh rebuild from. The static fields are shared by every page and
 * reset by CloseAll, while list paging, filters and bug report choices are kept for the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using LateJoinPlus.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LateJoinPlus.Menu;
namespace LateJoinPlus.Settings;

/// <summary>
/// Purely static: every page built here reads and writes the same fields, so only one LJ+ menu can
/// be open at a time.
/// </summary>
internal static class SettingsMenu
{
    /// <summary>
    /// Plugin GUID of the MenuLib dependency.
    /// </summary>
    internal const string MenuLibGuid = "nickklmao.menulib";

    /// <summary>
    /// Set by Apply. Entries enumerates it, so settings pages can only be built after Apply has
    /// run.
    /// </summary>
    private static ConfigFile _config;

    /// <summary>The settings sections, in order: config section and its heading.</summary>
    private static readonly (string Section, string Heading)[] Sections =
    {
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
    /// HTML hex colours for TextMeshPro &lt;color&gt; tags built by C(). They only show where the
    /// label has rich text turned on.
    /// </summary>
    internal const string Gold = "#ffd84a";
    internal const string Cyan = "#5fd7ff";
    internal const string Green = "#5ee07a";
    internal const string Orange = "#ffaa33";
    internal const string Red = "#ff5a5a";
    internal const string Grey = "#9aa4ad";

    /// <summary>
    /// Reads MenuManager's private current page. Null there means no game menu page is open, which
    /// MenuKeyTick uses to tell walking around in a level from sitting in a menu.
    /// </summary>
    private static readonly AccessTools.FieldRef<MenuManager, MenuPage> CurrentMenuPage =
        AccessTools.FieldRefAccess<MenuManager, MenuPage>("currentMenuPage");

    /// <summary>
    /// -1 when nothing is pending. Otherwise it is the frame from which MenuKeyTick opens the LJ+
    /// page on top of a pause menu it opened itself.
    /// </summary>
    private static int _openAtFrame = -1;

    /// <summary>
    /// MenuButton's stored resting position, reached by reflection. It is null if the field isn't
    /// found, and the ?. at its use then skips the update.
    /// </summary>
    private static readonly System.Reflection.FieldInfo MainButtonPosition =
        AccessTools.Field(typeof(MenuButton), "originalButtonPosition");

    // ---------------------------------------------------------------- button in the title

    private const float TitleGap = 14f;
    /// <summary>
    /// TitleGap separates the title text's end from the LJ+ button, and IconGap separates that
    /// button from its neighbours.
    /// </summary>
    private const float IconGap = 12f;

    /// <summary>
    /// Only active after Apply patches this class explicitly through CreateClassProcessor.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageMain), "Start")]
    internal static class MainMenuPatch
    {
        /// <summary>
        /// Runs after the game's own Start, so the button column already exists. Any exception is
        /// caught and logged, so a failure only costs the button and never the main menu's start.
        /// </summary>
        private static void Postfix(MenuPageMain __instance)
        {
            // The warning includes only the exception message, not its stack.
            try { AddMainMenuButton(__instance); }
            catch (Exception e) { Log.Warn("Could not add the LATE JOIN button to the main menu: " + e.Message); }
        }
    }

    /// <summary>
    /// True only when the menu key itself opened the pause menu. Closing LJ+ with the key then also
    /// closes that pause menu, so the player returns to walking.
    /// </summary>
    private static bool _openedPause;

    /// <summary>The tab the menu key asked for.</summary>
    private static string _keyTab;

    /// <summary>The pause menu hidden behind the LJ+ page.</summary>
    private static Transform _hiddenPause;

    /// <summary>Frame after which the hidden pause menu is shown again anyway.</summary>
    private static int _hiddenUntil;

    /// <summary>How many page-card sounds to swallow, and until when.</summary>
    private static int _skipPageSounds;

    /// <summary>Swallows the intro sound of the pause page opened behind LJ+'s own.</summary>
    [HarmonyPatch(typeof(MenuManager), "MenuEffectPageIntro")]
    internal static class OnePageSoundPatch
    {
        /// <summary>
        /// Returning false skips the game's intro effect for this one page open. The frame limit
        /// stops a leftover count from swallowing the sound of a page opened much later.
        /// </summary>
        private static bool Prefix()
        {
            if (_skipPageSounds > 0 && Time.frameCount <= _skipPageSoundsUntil)
            {
                // Each swallowed sound uses one count, and HidePauseForAMoment sets the count to
                // 1.
                _skipPageSounds--;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Last frame on which a remaining count may still swallow a sound. It is set alongside
    /// _skipPageSounds.
    /// </summary>
    private static int _skipPageSoundsUntil;

    /// <summary>
    /// Read on every title-button check and key press, so a change of rights shows up without
    /// reopening anything.
    /// </summary>
    private static bool AdminAllowed =>
        LateJoinPlus.Moderation.AdminPanel.Allowed;

    internal static bool AdminShowing => LateJoinPlus.Moderation.AdminPanel.IsOpen;

    /// <summary>Closes whichever LJ+ page is open.</summary>
    internal static void CloseForTest()
    {
        LateJoinPlus.Moderation.AdminPanel.Close();
        CloseAll();
    }

    /// <summary>
    /// -1 is passed when no particular player is to be shown.
    /// </summary>
    internal static void OpenAdmin() => OpenAdmin(-1);

    /// <summary>Opens the Admin page, optionally on one player.</summary>
    internal static void OpenAdmin(int actor)
    {
        // Without the right only a notice appears, so the title's Admin button and the key are
        // both harmless for a plain player.
        if (!AdminAllowed)
        {
            StatusOverlay.ShowNotice(L.T("The Admin page is for the host and moderators allowed Admin."), 4f);
            return;
        }

        // Closes the LJ+ navigation page first, so the Admin page and the settings menu are never
        // up together.
        if (IsOpen(_nav))
            CloseAll();
        var menu = MenuManager.instance;
        // In a running level, any open game page such as the pause menu is closed so the Admin
        // page stands alone. In the main menu or lobby, the game's pages are left open.
        if (menu != null && !SemiFunc.MenuLevel() && CurrentMenuPage(menu) != null)
            menu.PageCloseAll();
        // Reset because the pause menu, if the key opened it, was just closed here or is no longer
        // LJ+'s to close.
        _openedPause = false;
        LateJoinPlus.Moderation.AdminPanel.Open(actor);
    }

    /// <summary>
    /// True only when the other plugin is loaded, its hotkey isn't switched off, and its menu
    /// hotkey equals key. In that case a notice explains the clash. Any exception while reading its
    /// config counts as no clash.
    /// </summary>
    private static bool AdminKeyTaken(KeyCode key)
    {
        // RepoAdminMenu's own hotkey on the same key would close this page as soon as it opens.
        try
        {
            // The plugin is looked up by its GUID in BepInEx's chainloader, so nothing is checked
            // unless it is actually loaded.
            if (!Chainloader.PluginInfos.TryGetValue("proferabg.REPO.RepoAdminMenu", out var info) || info.Instance == null)
                return false;
            var config = info.Instance.Config;
            // A missing EnableHotkey entry doesn't end the check. Only an entry that exists and
            // reads false does.
            if (config.TryGetEntry(new ConfigDefinition("General", "EnableHotkey"), out ConfigEntry<bool> enabled) && !enabled.Value)
                return false;
            // A missing MenuHotkey entry, or a different key, means no clash.
            if (!config.TryGetEntry(new ConfigDefinition("General", "MenuHotkey"), out ConfigEntry<KeyCode> menuKey) ||
                menuKey.Value != key) return false;
        }
        catch { return false; }

        // Shown for 7 seconds because the text is long.
        StatusOverlay.ShowNotice(
            L.F("RepoAdminMenu uses {0} too. LateJoinPlus has its own Admin page now: remove RepoAdminMenu, or pick another Admin Key in LJ+ > Settings.", key), 7f);
        return true;
    }

    /// <summary>
    /// Example: C(Gold, "LJ+") gives "&lt;color=#ffd84a&gt;LJ+&lt;/color&gt;".
    /// </summary>
    internal static string C(string colour, string text) => "<color=" + colour + ">" + text + "</color>";

    /// <summary>Subordinate text (names, hints) sits slightly smaller than body text, so blocks scan as a list.</summary>
    internal static string Small(string text) => "<size=75%>" + text + "</size>";

    /// <summary>
    /// Must run once at start-up, before anything opens the menu. It stores the config, patches,
    /// publishes the open/kick/tick delegates through SettingsLink and registers the MenuLib
    /// element builders.
    /// </summary>
    internal static void Apply(Harmony harmony, ConfigFile config)
    {
        _config = config;
        harmony.CreateClassProcessor(typeof(MainMenuPatch)).Patch();
        // If this patch fails, the only effect is that the hidden pause page plays its intro
        // sound, so it is logged at debug level only.
        try { harmony.CreateClassProcessor(typeof(OnePageSoundPatch)).Patch(); }
        catch (Exception e) { LateJoinPlus.Core.Log.Debug("Menu key sound: " + e.Message); }
        // SettingsLink holds plain delegates, so other code can open the menu without referring to
        // this class.
        SettingsLink.Open = Open;
        SettingsLink.OpenKick = OpenKickChoice;
        // Its frame checks compare with >= and >, so a skipped tick delays a pending open rather
        // than losing it.
        SettingsLink.Tick = MenuKeyTick;
        // Only care if something to open is up: the lobby (our button), or a call / incoming ring in progress.
        SettingsLink.KeyUseful = () => ShowTitleButton;
        // Hub changes are what trigger live page refreshes (see OnHubChanged).
        Moderation.Hub.Changed += OnHubChanged;
        // MenuLib calls these builders with the transform of the lobby menu and of the escape menu
        // page.
        MenuAPI.AddElementToLobbyMenu(AddLobbyButton);
        MenuAPI.AddElementToEscapeMenu(AddPauseButtons);
    }

    private static void AddLobbyButton(Transform parent) => AddTitleButtons(parent, "lobby screen");

    private static void AddPauseButtons(Transform parent) => AddTitleButtons(parent, "pause menu");

    /// <summary>
    /// The where text also selects the behaviour: only the exact text "pause menu" gets the Admin
    /// button and the crown, so AddPauseButtons must pass that literal unchanged.
    /// </summary>
    private static void AddTitleButtons(Transform parent, string where)
    {
        try
        {
            // The TitleButtons component doubles as a marker, so a page whose builder runs again
            // doesn't get a second set.
            if (parent.GetComponent<TitleButtons>() != null) return; // already built here
            MenuLibTemplates.FillMissing();

            // The click goes through OpenFromTitle, which chooses between the full menu and the
            // call-only panel when clicked, not when built.
            var lj = MenuAPI.CreateREPOButton(C(Gold, "LJ+"), () => OpenFromTitle(), parent);
            lj.labelTMP.richText = true;
            // Sized to its label, so the placement arithmetic in TitleButtons.Apply uses the real
            // width.
            lj.rectTransform.sizeDelta = lj.GetLabelSize();
            lj.gameObject.name = "Button - LJ+";
            // The component lives on the page itself and keeps the buttons placed from then on.
            var buttons = parent.gameObject.AddComponent<TitleButtons>();
            buttons.Page = parent;
            buttons.Lj = lj;
            if (where == "pause menu")
            {
                var admin = MenuAPI.CreateREPOButton(C(Orange, L.T("ADMIN")), () => OpenAdmin(), parent);
                admin.labelTMP.richText = true;
                admin.rectTransform.sizeDelta = admin.GetLabelSize();
                admin.gameObject.name = "Button - LJ+ Admin";
                buttons.Admin = admin;
            }
            buttons.WithCrown = where == "pause menu";
            // Places the buttons at once, so they don't sit at their default spot until the first
            // quarter-second check.
            buttons.Apply(); // in its place now rather than on the next look
            Log.Debug("Added the LJ+ button beside the " + where + " title.");
        }
        catch (Exception e) { Log.Debug("Could not add the LJ+ button to the " + where + ": " + e.Message); }
    }

    /// <summary>
    /// Keeps the LJ+ (and Admin) buttons beside the page title, shown only when they're useful,
    /// and clear of another mod's title buttons. Looked at again four times a second.
    /// </summary>
    internal sealed class TitleButtons : MonoBehaviour
    {
        /// <summary>
        /// The menu page the buttons sit on. Every position here is in its local space.
        /// </summary>
        internal Transform Page;
        internal REPOButton Lj;
        internal REPOButton Admin;
        internal bool WithCrown;
        /// <summary>
        /// Becomes true once GameCrown.Attach reports success. Until then the attach is tried again
        /// on each check.
        /// </summary>
        private bool _crowned;
        /// <summary>
        /// Next unscaled time to check. Unscaled time keeps working while the game's time scale is
        /// paused.
        /// </summary>
        private float _next;

        /// <summary>
        /// Checks four times a second rather than every frame, because ShowTitleButton and the
        /// title bounds are queried on each check.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;
            Apply();
        }

        internal void Apply()
        {
            // A destroyed Unity button compares equal to null, so a torn-down page stops here.
            if (Lj == null) return;
            var state = ShowTitleButton;
            if (Lj.gameObject.activeSelf != state) Lj.gameObject.SetActive(state);
            // The Admin button shows only together with LJ+ and only for someone allowed Admin. A
            // page without an Admin button leaves adminState false.
            var adminState = state && Admin != null && AdminAllowed;
            if (Admin != null && Admin.gameObject.activeSelf != adminState) Admin.gameObject.SetActive(adminState);
            // Hidden buttons don't need placing.
            if (!state) return;
            // If no title is found, the buttons stay wherever they last were.
            if (!TitleRight(Page, out var right)) return;
            // Example: a title ending at x = 200 puts the LJ+ button at 214.
            var x = right.x + TitleGap;
            // Stand clear of another mod's buttons beside the title.
            var other = OtherTitleButtonRight();
            // Example: title end 200, so x = 214. Another mod's buttons end at 260, and 260 > 200,
            // so LJ+ moves to 272. float.MinValue from OtherTitleButtonRight never passes this
            // test.
            if (other > x - TitleGap) x = other + IconGap;
            Place(Lj, x, right.y);
            // The Admin button follows LJ+ at its width plus IconGap.
            if (adminState) Place(Admin, x + Lj.rectTransform.sizeDelta.x + IconGap, right.y);
            if (WithCrown && !_crowned) _crowned = GameCrown.Attach(Lj.rectTransform);
        }

        /// <summary>
        /// The right edge of another moderation mod's title buttons (labels ending in "Mod"),
        /// only looked for when such a mod is installed.
        /// </summary>
        private float OtherTitleButtonRight()
        {
            // Without the other moderation mod installed no scan is made, and the result
            // float.MinValue leaves x unchanged.
            if (!Moderation.Hub.SharePermissionsInstalled) return float.MinValue;
            var other = float.MinValue;
            foreach (var button in Page.GetComponentsInChildren<REPOButton>())
            {
                if (button == Lj || button.labelTMP == null) continue;
                // Matches only labels whose text contains "Mod" directly before a colour closing
                // tag, compared ordinally. The LJ+ button itself is skipped above.
                if (button.labelTMP.text.IndexOf("Mod</color>", StringComparison.Ordinal) < 0) continue;
                // A button's right edge is taken as its local x plus its width. The largest one
                // found wins.
                other = Mathf.Max(other, button.rectTransform.localPosition.x + button.rectTransform.sizeDelta.x);
            }
            return other;
        }

        /// <summary>
        /// Lines the button up beside the title's vertical midpoint, offset by half its height.
        /// </summary>
        private static void Place(REPOButton b, float x, float midY)
        {
            var want = new Vector3(x, midY - b.rectTransform.sizeDelta.y / 2f, 0f);
            // Writes only when the button is more than 0.5 units off (0.25 is 0.5 squared), so the
            // quarter-second checks don't keep touching a button that is already in place.
            if ((b.rectTransform.localPosition - want).sqrMagnitude > 0.25f)
                b.rectTransform.localPosition = want;
        }

        /// <summary>The page title's right end, in the page's own space.</summary>
        private static bool TitleRight(Transform page, out Vector2 at)
        {
            at = default;
            // The header comes from the page's own MenuPage or, failing that, from one above it.
            var head = page.GetComponent<MenuPage>() ?? page.GetComponentInParent<MenuPage>();
            if (head == null || head.menuHeader == null) return false;
            // Forces TextMeshPro to regenerate the mesh so textBounds matches the current title
            // text, even if it hasn't rendered yet.
            head.menuHeader.ForceMeshUpdate();
            var points = head.menuHeader.textBounds;
            // The text's own bounds when there is text, the header's box otherwise.
            var world = points.extents.x > 0f
                ? head.menuHeader.transform.TransformPoint(new Vector3 { x = points.max.x, y = points.center.y, z = 0f })
                : head.menuHeader.rectTransform.TransformPoint(new Vector3
                {
                    x = head.menuHeader.rectTransform.rect.xMax,
                    y = head.menuHeader.rectTransform.rect.center.y,
                    z = 0f,
                });
            // Converted from world space into the page's space, the same space Place writes
            // localPosition in.
            var local = page.InverseTransformPoint(world);
            at = new Vector2(local.x, local.y);
            return true;
        }
    }

    /// <summary>The menu and admin keys: open or close the LJ+ pages.</summary>
    private static void MenuKeyTick()
    {
        // Everything is inside one try: a failure in any step is logged at debug level and the
        // tick continues on the next call.
        try
        {
            // Offer a bug report once after an error.
            if (LateJoinPlus.Moderation.BugReportErrors.TakeOffer())
                StatusOverlay.ShowNotice(L.T("LateJoinPlus ran into a problem. If something went wrong, you can send a bug report: LJ+ menu → Overview → Problems?"), 10f);
            // The pause menu opened for the key is up: now open ours on top of it.
            if (_openAtFrame >= 0 && Time.frameCount >= _openAtFrame)
            {
                // Cleared before queuing, so the deferred open is queued only once.
                _openAtFrame = -1;
                // Copied into a local, so the queued action opens the tab that was asked for even
                // if _keyTab changes before the end of the frame.
                var pending = _keyTab;
                // The open and the un-hiding happen in the same end-of-frame step, so the pause
                // menu becomes visible only as LJ+ appears over it.
                AtEndOfFrame(() => { OpenFromKey(pending); ShowPauseAgain(); });
            }
            else if (_hiddenPause != null && Time.frameCount > _hiddenUntil) ShowPauseAgain();

            // KeyCode.None reads as "every key" for GetKeyDown and the panel would never open.
            var lljKey = Core.ModConfig.MenuKey?.Value ?? KeyCode.None;
            // The admin key follows the same rule: None disables it.
            var adminKey = Core.ModConfig.AdminKey?.Value ?? KeyCode.None;
            // Null stands for the settings menu on its default tab, and "Admin" for the Admin
            // page.
            string tab;
            // The menu key is tested first, so if both keys are set to the same key, the settings
            // menu wins.
            if (lljKey != KeyCode.None && UnityEngine.Input.GetKeyDown(lljKey)) tab = null; // settings
            else if (adminKey != KeyCode.None && UnityEngine.Input.GetKeyDown(adminKey)) tab = "Admin"; // moderator's panel
            else return;

            // Not while typing or chatting.
            if (!SemiFunc.NoTextInputsActive() || (ChatManager.instance != null && ChatManager.instance.StateIsActive()))
                return;

            // On a clash with the other plugin's hotkey the press is ignored; AdminKeyTaken has
            // already shown why.
            if (tab == "Admin" && AdminKeyTaken(adminKey)) return;
            // An open Admin page closes on either key. The admin key stops there, which makes it a
            // toggle, while the menu key goes on to open LJ+.
            if (LateJoinPlus.Moderation.AdminPanel.IsOpen)
            {
                LateJoinPlus.Moderation.AdminPanel.Close();
                if (tab == "Admin") return;
            }

            // Without the game's menu manager nothing can be opened or deferred.
            var menu = MenuManager.instance;
            if (menu == null) return;

            // Our own page up: close it (pressing the key again is the quick way out)
            if (IsOpen(_nav))
            {
                // The admin key switches over to the Admin page instead.
                if (tab == "Admin" && AdminAllowed) { AtEndOfFrame(OpenAdmin); return; }
                // Closing LJ+ does not close the game's pages on its own; the pause menu is closed
                // below only if the key opened it.
                CloseAll();
                if (_openedPause)
                {
                    _openedPause = false;
                    menu.PageCloseAll();
                }
                return;
            }

            // The admin key needs no pause menu: the Admin page opens on its own at the end of the
            // frame.
            if (tab == "Admin")
            {
                // Only in the menus or while the level is running.
                if (!SemiFunc.MenuLevel()
                    && (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main))
                    return;
                AtEndOfFrame(OpenAdmin);
                return;
            }
            // Remembered for the delayed open below, which runs on a later tick.
            _keyTab = tab;

            // No menu page open at all (walking): bring up the pause menu first, hidden for now,
            // with ours opened on top of it a couple of frames later, so Close lands back there.
            if (!SemiFunc.MenuLevel())
            {
                // Outside the running level (for example while loading), the key does nothing in a
                // non-menu level.
                if (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main)
                    return;
                // Nothing open at all: the pause menu is opened first, deferred, and then hidden.
                if (CurrentMenuPage(menu) == null)
                {
                    AtEndOfFrame(() =>
                    {
                        menu.PageOpen(MenuPageIndex.Escape, false);
                        HidePauseForAMoment(menu);
                    });
                    // Marked as LJ+'s own pause menu, so the next key press closes it too.
                    _openedPause = true;
                    // Example: a press on frame 100 opens the pause menu at the end of frame 100,
                    // and the tick opens LJ+ once the frame count reaches 102.
                    _openAtFrame = Time.frameCount + 2; // past the deferred open above
                    return;
                }
            }

            // A game page is already open, or this is a menu level, so LJ+ opens straight on top
            // and the open page isn't LJ+'s to close.
            _openedPause = false;
            AtEndOfFrame(() => OpenFromKey(tab));
        }
        catch (Exception e) { Log.Debug("Menu key: " + e.Message); }
    }

    /// <summary>Shrinks the pause menu away for now and remembers it, so it can be shown again.</summary>
    private static void HidePauseForAMoment(MenuManager menu)
    {
        // The page PageOpen just made current, in the same end-of-frame step.
        var page = CurrentMenuPage(menu);
        if (page == null)
            return;

        _hiddenPause = page.transform;
        // Scaling to zero hides the page while leaving its object active.
        _hiddenPause.localScale = Vector3.zero;
        // Shown again after 30 frames at the latest; its page sound is swallowed meanwhile.
        _hiddenUntil = Time.frameCount + 30;
        // Exactly one intro sound, the pause page's own, is swallowed within the same 30 frames.
        _skipPageSounds = 1;
        _skipPageSoundsUntil = Time.frameCount + 30;
    }

    /// <summary>
    /// Restores scale one and forgets the page, so the fallback in MenuKeyTick doesn't run for it
    /// again.
    /// </summary>
    private static void ShowPauseAgain()
    {
        if (_hiddenPause != null) _hiddenPause.localScale = Vector3.one;
        _hiddenPause = null;
    }

    /// <summary>
    /// Needs the menu manager to host the coroutine. Without one the action is dropped, unlike
    /// Later, which then runs the action at once.
    /// </summary>
    private static void AtEndOfFrame(Action action)
    {
        var menu = MenuManager.instance;
        if (menu == null)
            return;

        menu.StartCoroutine(EndOfFrame(action));
    }

    private static IEnumerator EndOfFrame(Action action)
    {
        // Waits until after this frame's updates and rendering, so the queued step runs after the
        // game has processed the same key press.
        yield return new WaitForEndOfFrame();

        // A failure is logged at debug level and doesn't stop later end-of-frame actions.
        try { action(); }
        catch (Exception e) { Log.Debug("Menu key: " + e.Message); }
    }

    /// <summary>
    /// Outside a room anyone gets the full menu. In a room, the same rules as the title button
    /// decide.
    /// </summary>
    private static void OpenFromKey(string tab)
    {
        // A player without Admin rights gets nothing from the "Admin" tab request here;
        // OpenAdmin's notice isn't reached.
        if (tab == "Admin") { if (AdminAllowed) OpenAdmin(); return; }
        if (!PhotonNetwork.InRoom) { Open(); return; }
        // Host gets the full panel; moderators get theirs. A plain player has nothing to open.
        if (ShowTitleButton) { OpenFromTitle(); return; }
        // Shown when in a room with no host, moderator or call role.
        StatusOverlay.ShowNotice(L.T("The LJ+ menu here is for the host and moderators."), 4f);
    }

    /// <summary>Host or moderator, in a lobby.</summary>
    internal static bool MayOpenInLobby =>
        PhotonNetwork.InRoom && (PhotonNetwork.IsMasterClient || Moderation.Hub.ModeratorView);

    /// <summary>That, or a call of their own in progress / someone ringing them, in a lobby.</summary>
    internal static bool ShowTitleButton =>
        MayOpenInLobby
        || (PhotonNetwork.InRoom && Moderation.Hub.Enabled
            && (Moderation.Calls.CanAsk || Moderation.Calls.OnCall || Moderation.Calls.Incoming != null));

    /// <summary>The title button: the full menu for host and moderators, a small call panel otherwise.</summary>
    private static void OpenFromTitle()
    {
        // Call-only mode makes Tabs return just the Calls tab.
        if (MayOpenInLobby) Open();
        else { _callMode = true; OpenAt("Calls", null); }
    }

    /// <summary>
    /// Set only by OpenFromTitle and cleared by Open and OpenKickChoice. Tabs reads it on every
    /// rebuild, including a language change.
    /// </summary>
    private static bool _callMode;

    /// <summary>Whoever can make, ring for or hang up a call in this lobby.</summary>
    internal static bool MayCall =>
        PhotonNetwork.InRoom && Moderation.Hub.Enabled
        && (PhotonNetwork.IsMasterClient || Moderation.Calls.MayRing || Moderation.Calls.CanAsk
            || Moderation.Calls.OnCall || Moderation.Calls.Incoming != null);

    // ---------------------------------------------------------------- button on the main menu
    //
    // Added into the main menu's own button column, just above its last button: by the column's
    // layout group if it has one, otherwise placed by hand with the column's own spacing.

    private static void AddMainMenuButton(MenuPageMain page)
    {
        // Makes sure MenuLib's element templates exist before any element is created.
        MenuLibTemplates.FillMissing();

        // The column is found through the tutorial button's parent. Without it no button is added.
        var column = page.tutorialButton != null ? page.tutorialButton.transform.parent : null;
        if (column == null) { Log.Debug("Main menu button column not found; no LATE JOIN button."); return; }

        // Found by name, so a second Start on the same menu doesn't add a second button.
        if (column.Find("Button - LATE JOIN") != null) return; // already built

        var buttons = ColumnButtons(column);
        // The column's last active button is the reference: the new button goes directly above it
        // and copies its look.
        var tutorial = buttons.LastOrDefault();
        if (tutorial == null) return;

        var button = MenuAPI.CreateREPOButton("LATE JOIN", Open, column);
        var labelH = tutorial.GetComponentInChildren<TextMeshProUGUI>(true);
        // Copies the reference label's font size, so the new label matches the game's own buttons.
        if (labelH != null) button.labelTMP.fontSize = labelH.fontSize;
        // Taking the reference's sibling index pushes the reference one place down, so the new
        // button sits just before it in the hierarchy.
        button.transform.SetSiblingIndex(tutorial.GetSiblingIndex());
        // UI children are RectTransforms, so the cast holds for menu buttons.
        var reference = (RectTransform)tutorial;
        // Copies anchors, pivot and scale, so positions copied or computed from the reference mean
        // the same thing for the new button.
        button.rectTransform.anchorMin = reference.anchorMin;
        button.rectTransform.anchorMax = reference.anchorMax;
        button.rectTransform.pivot = reference.pivot;
        button.transform.localScale = tutorial.localScale;

        var group = column.GetComponent<LayoutGroup>();
        // A group that exists but is disabled doesn't lay anything out, so that case goes to hand
        // placement.
        if (group != null && group.isActiveAndEnabled)
        {
            // Laid out by a layout group: let it place the button.
            var element = button.GetComponent<LayoutElement>();
            // ignoreLayout is cleared in case the created button opts out of layout, so the group
            // includes it.
            if (element != null) element.ignoreLayout = false;
            // Rebuilt now, so the positions recorded at the end are the new ones.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)column);
        }
        else
        {
            // Hand-placed (the game's menus): use the column's own spacing.
            var spacing = buttons.Zip(buttons.Skip(1), (a, b) => Mathf.Abs(a.localPosition.y - b.localPosition.y))
                .Where(gap => gap >= 20f && gap <= 60f).DefaultIfEmpty(30f).Min();
            // Inserted before the reference in the list as well, so the loop below stacks it
            // directly above.
            buttons.Insert(buttons.Count - 1, button.transform);
            // Example: the reference at y = -100, spacing 40 and four buttons give a top of 20, so
            // the buttons land at 20, -20, -60 and -100. The reference stays put and the others
            // move up.
            var topY = tutorial.localPosition.y + spacing * (buttons.Count - 1);
            foreach (var b in buttons)
            {
                // Every button is aligned to the reference's x, and each keeps its own z.
                b.localPosition = new Vector3(tutorial.localPosition.x, topY, b.localPosition.z);
                topY -= spacing;
            }
        }

        // The buttons remember where they stand: update that to their new places.
        foreach (var placed in ColumnButtons(column))
            MainButtonPosition?.SetValue(placed.GetComponent<MenuButton>(), (Vector2)placed.localPosition);
    }

    /// <summary>
    /// Active MenuButton children only, in hierarchy order. Hidden buttons neither count as the
    /// last button nor set the spacing.
    /// </summary>
    private static List<Transform> ColumnButtons(Transform column)
    {
        var buttons = new List<Transform>();
        foreach (Transform t in column)
            if (t.gameObject.activeSelf && t.GetComponent<MenuButton>() != null)
                buttons.Add(t);
        return buttons;
    }

    // ---------------------------------------------------------------- the settings tree

    private static bool Hosting =>
        PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

    /// <summary>
    /// Read on every call, so a role granted or lost mid-session changes the tabs on the next
    /// rebuild.
    /// </summary>
    private static bool ModView => Moderation.Hub.ModeratorView;

    /// <summary>
    /// Outside a room the menu works as an offline settings and history screen.
    /// </summary>
    private static bool InGame => PhotonNetwork.InRoom;

    /// <summary>
    /// Always leaves call mode, so the menu key and the main menu button get the full tab list.
    /// </summary>
    internal static void Open() { _callMode = false; OpenAt(DefaultTab(), null); }

    /// <summary>Straight to a player's card under Players.</summary>
    internal static void OpenKickChoice(int actor)
    {
        _callMode = false;
        // The player page is pushed on top of the tab's page, so Back goes to the Players list. If
        // the player has left, BuildPlayer returns null and the Players list stays.
        OpenAt("Players", () => BuildPlayer(actor));
    }

    /// <summary>
    /// Moderators start on Players and everyone else on Overview. OpenAt still falls back to the
    /// first tab if the chosen one isn't offered.
    /// </summary>
    private static string DefaultTab()
    {
        if (!ModView) return "Overview";
        return "Players"; // the moderator's usual job
    }

    /// <summary>
    /// Every branch adds Overview or Calls first, so the list is never empty and tabs[0] in OpenAt
    /// always exists.
    /// </summary>
    private static List<string> Tabs()
    {
        var tabs = new List<string>();
        // Call mode only takes effect in a room. Otherwise the normal list is used.
        if (_callMode && InGame) { tabs.Add("Calls"); return tabs; } // title-button call panel
        if (ModView)
        {
            tabs.Add("Overview");
            tabs.Add("Players");
            // Moderators see Calls and Block List only with the matching permission.
            if (May(Moderation.Caps.Calls)) tabs.Add("Calls");
            tabs.Add("History");
            if (May(Moderation.Caps.BlockList)) tabs.Add("Block List");
            tabs.Add("Settings");
            return tabs;
        }

        tabs.Add("Overview");
        if (Hosting) tabs.Add("Players");
        // Moderators and History show for the host, or outside a room; a guest in someone else's
        // lobby sees neither.
        if (Moderation.Hub.Enabled && (Hosting || !InGame))
        {
            tabs.Add("Moderators");
            if (Hosting) tabs.Add("Calls");
            tabs.Add("History"); // the moderator log
        }
        tabs.Add("Block List"); // the host's own list
        tabs.Add("Settings");
        return tabs;
    }

    /// <summary>
    /// Unknown tab names fall through to Overview.
    /// </summary>
    private static Func<REPOPopupPage> TabPage(string tab) => tab switch
    {
        "Players" => BuildPlayers,
        // Admin opens its own page, at the end of the frame.
        "Admin" => () => { AtEndOfFrame(OpenAdmin); return null; },
        "Moderators" => BuildModerators,
        "History" => BuildHistory,
        "Calls" => BuildCalls,
        "Block List" => BuildBlockList,
        "Settings" => BuildSettings,
        _ => BuildOverview,
    };

    /// <summary>
    /// Opens the menu on a tab, and optionally a page inside it. If that fails, the reason goes
    /// to the log (once per session).
    /// </summary>
    private static void OpenAt(string tab, Func<REPOPopupPage> inner)
    {
        // The whole open runs inside one try, so a failure in any builder leaves the menu closed
        // rather than half built.
        try
        {
            MenuLibTemplates.FillMissing();
            // Every open starts from nothing: old pages are closed and the trail and tab buttons
            // are cleared.
            CloseAll();
            var tabs = Tabs();
            // A tab that this role doesn't offer falls back to the first one.
            if (!tabs.Contains(tab)) tab = tabs[0];
            _nav = BuildNav(tabs);
            _nav.OpenPage(false);
            SelectTab(tab);
            // The inner page is pushed after the tab, so Back returns to the tab's page.
            if (inner != null) Push(inner);
        }
        catch (Exception e)
        {
            if (!_openFailureLogged)
            {
                // Later failures are not logged at all, so only the first one appears.
                _openFailureLogged = true; // once per session
                Log.Warn("Could not open the LATE JOIN menu: " + e);
            }
        }
    }

    private static bool _openFailureLogged;

    /// <summary>
    /// A Unity object that was destroyed compares equal to null, and a page that was deactivated
    /// fails activeInHierarchy, so both count as closed.
    /// </summary>
    private static bool IsOpen(REPOPopupPage page) =>
        page != null && page.gameObject.activeInHierarchy;

    /// <summary>Is one of our content pages showing?</summary>
    internal static bool Showing => IsOpen(_content);

    /// <summary>
    /// The left-hand navigation page. It is null whenever the menu is closed.
    /// </summary>
    private static REPOPopupPage _nav;
    /// <summary>
    /// The right-hand page currently shown beside the tabs.
    /// </summary>
    private static REPOPopupPage _content;
    /// <summary>
    /// The builder that made _content. Refresh calls it again to rebuild the same page with fresh
    /// data.
    /// </summary>
    private static Func<REPOPopupPage> _contentBuild;
    /// <summary>
    /// Builders of the pages under the current one, the last being where Back goes. Tab selection
    /// clears it.
    /// </summary>
    private static readonly List<Func<REPOPopupPage>> Trail = new List<Func<REPOPopupPage>>();
    /// <summary>
    /// Tab label to its button, used to highlight the selected tab and to test whether a tab such
    /// as Calls is offered.
    /// </summary>
    private static readonly Dictionary<string, REPOButton> TabButtons = new Dictionary<string, REPOButton>();
    /// <summary>
    /// The selected tab. Back falls back to it when the trail is empty or a page can't be rebuilt.
    /// </summary>
    private static string _tab = "Overview";
    /// <summary>
    /// Builders set it when their page shows hub data. Show clears it before each build.
    /// </summary>
    private static bool _live; // the open page refreshes itself from the hub
    /// <summary>
    /// Unscaled time of a pending hub-driven refresh, or -1 for none.
    /// </summary>
    private static float _refreshAt = -1f;

    private const float MicSize = 26f;
    private const float ToggleBottomPadding = 14f;
    /// <summary>
    /// Fixed mic button spot on the navigation page. Its x also bounds the status line width: 306 -
    /// 48 - 10 = 248.
    /// </summary>
    private static readonly Vector2 MicSpot = new Vector2(306f, 264f);

    /// <summary>
    /// State is cleared before the page closes, so anything that runs during the close sees the
    /// menu as already closed. The page is kept in a local to close it afterwards.
    /// </summary>
    private static void CloseAll()
    {
        var nav = _nav;
        _nav = null;
        _content = null;
        _contentBuild = null;
        Trail.Clear();
        TabButtons.Clear();
        // Only close our page if it's still open.
        if (IsOpen(nav))
        {
            // A failed close is logged at debug level only; the state above is already cleared
            // either way.
            try { nav.ClosePage(true); }
            catch (Exception e) { Log.Debug("Closing the LATE JOIN menu failed: " + e.Message); }
        }
    }

    private static REPOPopupPage BuildNav(List<string> tabs)
    {
        var page = MenuAPI.CreateREPOPopupPage(
            "LateJoinPlus", REPOPopupPage.PresetSide.Left, false, true, 0f);
        // pageDimmerOpacity is set before FitPageDimmer, which reads it for the dimmer's alpha.
        page.scrollView.scrollSpeed = 3f;
        page.pageDimmerOpacity = 0.93f;
        FitPageDimmer(page);
        // Read, changed and assigned back as a whole, which works whether the property hands out a
        // copy or not.
        var padding = page.maskPadding;
        padding.top = 30f;
        page.maskPadding = padding;

        // Close runs CloseAll, which closes this page and clears the state.
        page.AddElement(t => MenuAPI.CreateREPOButton(L.T("Close"), CloseAll, t, new Vector2(66, 18)));

        // One status line: role, lobby state and player count.
        page.AddElement(t =>
        {
            // Placed at a fixed spot between the Close button and the mic, and built once, so it
            // shows the state from when the menu opened.
            var label = MenuAPI.CreateREPOLabel(StatusLine(), t, new Vector2(48f, 268f));
            var text = label.labelTMP;
            text.fontSize *= 0.62f;
            text.richText = true;
            // 248 units wide: from x = 48 up to 10 units short of the mic.
            var width = MicSpot.x - 48f - 10f;
            label.rectTransform.sizeDelta = new Vector2(width, 24f);
            text.rectTransform.sizeDelta = new Vector2(width, 24f);
            text.enableWordWrapping = false;
            text.fontSizeMax = text.fontSize;
            text.fontSizeMin = text.fontSize * 0.7f;
            // The text shrinks down to 70% of its size before being cut off with an ellipsis.
            text.enableAutoSizing = true;
            text.overflowMode = TextOverflowModes.Ellipsis;
        });
        // Mic: only for someone who can be on a call.
        if (MayCall)
            page.AddElement(t =>
            {
                // The blank label leaves the button empty for the icon that MicIcon attaches.
                var mic = MenuAPI.CreateREPOButton("   ", MicPressed, t, MicSpot);
                mic.rectTransform.sizeDelta = new Vector2(MicSize, MicSize);
                mic.gameObject.name = "Button - LJ+ call";
                MicIcon.Attach(mic, MicSize);
            });

        foreach (var tab in tabs)
        {
            var label = tab;
            page.AddElementToScrollView(sv =>
            {
                // Labels are translated here. SelectTab later resets them, bolding and colouring
                // the selected one.
                var b = MenuAPI.CreateREPOButton(L.T(label), () => SelectTab(label), sv);
                // Smaller still when there are more than seven tabs.
                Shrink(b, tabs.Count > 7 ? 0.7f : 0.8f);
                // Filled only when MenuLib runs this element builder. SelectTab and MicPressed
                // read it afterwards.
                TabButtons[label] = b;
                return b.rectTransform;
            });
        }

        return page;
    }

    /// <summary>
    /// Stretches MenuLib's page dimmer over the whole page, behind its content, as a plain
    /// black image without a custom material.
    /// </summary>
    private static void FitPageDimmer(REPOPopupPage page)
    {
        // MenuLib keeps the dimmer in a private field, reached by reflection. If it is missing,
        // the page opens without a dimmer and a warning is logged.
        var dimmer = AccessTools.Field(typeof(REPOPopupPage), "pageDimmerRawImage")?.GetValue(page) as RawImage;
        if (dimmer == null) { Log.Warn("LATE JOIN page dimmer is missing."); return; }

        var rect = dimmer.rectTransform;
        // Moved under the page and made its first child, so it draws behind everything else on the
        // page.
        rect.SetParent(page.transform, false);
        rect.SetAsFirstSibling();
        // Anchors spanning 0 to 1 with zero sizeDelta stretch it over the whole page.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = Vector2.zero;
        rect.anchoredPosition3D = Vector3.zero;
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
        // With no material and a white texture, the colour below shows as plain black at the
        // page's opacity.
        dimmer.material = null;
        dimmer.texture = Texture2D.whiteTexture;
        dimmer.color = new Color(0f, 0f, 0f, page.pageDimmerOpacity);
        dimmer.canvasRenderer.SetAlpha(1f);
        // Not a raycast target, so it never catches clicks meant for the page.
        dimmer.raycastTarget = false;
        dimmer.enabled = true;
        dimmer.gameObject.SetActive(true);
    }

    /// <summary>On a call: leave it. Otherwise: go to Calls.</summary>
    private static void MicPressed()
    {
        // On a call the mic means hang up. The page is refreshed on the next frame to show the new
        // state.
        if (Moderation.Calls.OnCall)
        {
            Moderation.Calls.Leave();
            Later(Refresh);
            return;
        }

        // Only switches when the Calls tab is offered. Otherwise the press does nothing.
        if (TabButtons.ContainsKey("Calls")) SelectTab("Calls");
    }

    private static string StatusLine()
    {
        // Example for a host: "HOST  open  3/6". Outside a Photon room the counts fall back to 1
        // and 0.
        if (Hosting)
        {
            var count = PhotonNetwork.CurrentRoom?.PlayerCount ?? 1;
            var max = PhotonNetwork.CurrentRoom?.MaxPlayers ?? 0;
            // Checked in order: closed, friends, invites, then whether the lobby itself is
            // private, and open last.
            var access = Lobby.LobbyAccess.Current == Lobby.Access.Closed ? C(Red, L.T("closed"))
                : Lobby.LobbyAccess.Current == Lobby.Access.Friends ? C(Cyan, L.T("friends only"))
                : Lobby.LobbyAccess.Current == Lobby.Access.Invites ? C(Cyan, L.T("invites only"))
                : Lobby.LobbyGate.IsPrivateLobby() ? C(Cyan, L.T("private"))
                : C(Green, L.T("open"));
            return C(Gold, L.T("HOST")) + "  " + access + "  " + C(Grey, count + "/" + max);
        }

        // A moderator sees the host's name, trimmed, in place of the counts.
        if (ModView)
            return C(Cyan, L.T("MODERATOR")) + "  " + C(Grey, L.F("{0}'s lobby", Guard.Guard.Trim(PhotonNetwork.MasterClient?.NickName)));

        if (!InGame) return C(Grey, "v1.2.1");
        return C(Grey, L.T("In a lobby"));
    }

    /// <summary>
    /// Admin has no content page of its own, so it bypasses the tab state entirely.
    /// </summary>
    private static void SelectTab(string tab)
    {
        if (tab == "Admin") { AtEndOfFrame(OpenAdmin); return; }

        // Cleared because a new tab leaves behind any confirmation popup that was blocking
        // refreshes.
        _asking = false;
        _tab = tab;
        // Every tab change goes to the moderation log, with the role it was opened as.
        Moderation.ModLog.Menu("LATE JOIN menu: " + tab
            + (ModView ? " (as moderator)" : PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient ? " (as host)" : "") + ".");
        // Tabs are top level, so there's nothing to go Back to from them.
        Trail.Clear();
        foreach (var pair in TabButtons)
        {
            if (pair.Value != null && pair.Value.labelTMP != null)
                pair.Value.labelTMP.text = pair.Key == tab ? C(Gold, "<b>" + L.T(pair.Key) + "</b>") : L.T(pair.Key);
        }
        Show(TabPage(tab));
    }

    /// <summary>Builds a page and shows it beside the tabs; false if it couldn't be built.</summary>
    private static bool Show(Func<REPOPopupPage> build)
    {
        // Nothing is built while the navigation page is closed.
        if (!IsOpen(_nav)) return false;
        try
        {
            // Cleared before building. Only builders that show hub data set it again.
            _live = false;
            var page = build();
            // A builder that returns null (nothing to show, or the player left) leaves the
            // previous page up and reports false.
            if (page == null) return false;
            // Pages stacked on top of the navigation page, including the previous content page,
            // are closed before the new one opens.
            MenuAPI.CloseAllPagesAddedOnTop();
            _content = page;
            // Remembered only after a successful build, so Refresh and Push always hold a builder
            // that worked.
            _contentBuild = build;
            page.OpenPage(true);
            return true;
        }
        catch (Exception e)
        {
            // A failure goes both to the BepInEx log and to the moderation log, and leaves the old
            // page showing.
            Log.Warn("Could not open that LATE JOIN page: " + e.Message);
            Moderation.ModLog.Menu("A page failed to open: " + e.GetType().Name + ": " + e.Message);
            return false;
        }
    }

    /// <summary>Opens a page inside the current one, so Back returns to it.</summary>
    private static void Push(Func<REPOPopupPage> build)
    {
        // The current builder goes on the trail only if the new page actually opened.
        var previous = _contentBuild;
        if (Show(build) && previous != null) Trail.Add(previous);
    }

    private static void Back()
    {
        if (Trail.Count == 0)
        {
            // With an empty trail, Back rebuilds the selected tab's page.
            Show(TabPage(_tab));
            return;
        }

        var previous = Trail[Trail.Count - 1];
        Trail.RemoveAt(Trail.Count - 1);
        // The trail entry is used up either way. If the earlier page can't be rebuilt (for
        // example, its player left), the tab's own page is shown.
        if (!Show(previous)) Show(TabPage(_tab));
    }

    private static void Refresh()
    {
        // Rebuilds the page that is showing. If it can't be rebuilt, the menu goes back instead.
        // Example: a player's page refreshed after they leave returns to the list.
        if (_contentBuild != null && IsOpen(_content) && !Show(_contentBuild))
            Back();
    }

    private static void OnHubChanged()
    {
        // Hub changes are ignored unless the open page is a live one.
        if (!_live || !IsOpen(_content)) return;
        // Each change pushes the deadline out to 0.3 s from now, so a burst of changes ends in one
        // refresh.
        _refreshAt = Time.unscaledTime + 0.3f;
        // The driver is attached once and then stays, so later changes only move the deadline.
        if (Moderation.Hub.RefreshDriver == null)
            Moderation.Hub.RefreshDriver = RefreshTick;
    }

    private static void RefreshTick()
    {
        // While a confirmation popup is open, the refresh waits; it runs once the question is
        // answered.
        if (_refreshAt > 0f && Time.unscaledTime >= _refreshAt && !_asking)
        {
            _refreshAt = -1f;
            // _live is checked again because another page may have replaced the live one in the
            // meantime.
            if (_live) Later(Refresh);
        }
    }

    private static REPOPopupPage NewPage(string title, bool inner = false)
    {
        // Content pages are right-hand pages with a title, shown next to the left-hand navigation.
        var page = MenuAPI.CreateREPOPopupPage(L.T(title), REPOPopupPage.PresetSide.Right, false, false, 4f);
        page.scrollView.scrollSpeed = 3f;
        // Escape on any content page closes the whole LJ+ menu, not just that page.
        page.onEscapePressed = () =>
        {
            CloseAll();
            return false;
        };
        // Inner pages, those reached with Push, get a Back button at a fixed spot.
        if (inner)
            page.AddElement(t => MenuAPI.CreateREPOButton(L.T("Back"), Back, t, new Vector2(370f, 18f)));
        return page;
    }

    /// <summary>Shrinks a button's text (and its clickable box to match) for groups that don't fit.</summary>
    private static void Shrink(REPOButton b, float scale)
    {
        // Only ever shrinks: a scale of 1 or more, or a missing label, leaves the button alone.
        if (b == null || b.labelTMP == null || scale >= 1f) return;
        // Turned on so Small() and colour tags render on labels whose rich text was off.
        b.labelTMP.richText = true; // Small() tags on labels that never opted in
        // Size, maximum and minimum are all scaled, so auto-sizing keeps the same proportions.
        b.labelTMP.fontSize *= scale;
        b.labelTMP.fontSizeMax *= scale;
        b.labelTMP.fontSizeMin *= scale;
        // The click box is resized to the smaller label.
        b.rectTransform.sizeDelta = b.GetLabelSize();
    }

    /// <summary>Shrinks a slider's description (down to 70%) so it fits its box.</summary>
    private static REPOSlider FitHint(REPOSlider slider)
    {
        // A missing slider, description or empty text is returned untouched.
        var d = slider != null ? slider.descriptionTMP : null;
        if (d == null || string.IsNullOrEmpty(d.text)) return slider;
        var width = d.rectTransform.rect.width;
        var needed = d.GetPreferredValues(d.text).x;
        // Example: width 304 needing 400 gives (304 - 4) / 400 = 0.75, so the font shrinks to 75%;
        // never below 70%. A width of 1 or less means layout hasn't happened yet, so nothing
        // changes.
        if (width > 1f && needed > width - 4f) d.fontSize *= Mathf.Max(0.7f, (width - 4f) / needed);
        return slider;
    }

    /// <summary>Shrink to fit the page, then trim the text if it still won't.</summary>
    private static void FitWidth(REPOButton b, REPOPopupPage page)
    {
        // Leaves a 24-unit margin inside the page's mask.
        var max = page.maskRectTransform.rect.width - 24f;
        var width = b.rectTransform.sizeDelta.x;
        // A max of 50 or less means the page isn't laid out yet, so nothing is changed.
        if (max <= 50f || width <= max) return;

        // Example: max 300, width 600 gives a ratio of 0.5, raised to 0.6. If the label is still
        // too wide, the ellipsis step below cuts it to 300.
        Shrink(b, Mathf.Max(0.6f, max / width));
        var now = b.rectTransform.sizeDelta;
        if (now.x > max)
        {
            if (b.labelTMP != null)
            {
                // No wrapping and an ellipsis overflow turn an over-long label into one cut line.
                b.labelTMP.enableWordWrapping = false;
                b.labelTMP.overflowMode = TextOverflowModes.Ellipsis;
                b.labelTMP.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, max);
                // The fixed button size keeps the clickable box at the page width rather than the
                // full label width.
                b.overrideButtonSize = new Vector2(max, now.y);
                b.rectTransform.sizeDelta = b.overrideButtonSize.Value;
            }
        }
    }

    /// <summary>
    /// Permission checks all go through the hub, which knows whether the local player is host or a
    /// moderator with those rights.
    /// </summary>
    private static bool May(Moderation.Caps cap) =>
        Moderation.Hub.May(cap);

    /// <summary>
    /// A grant counts as online when the hub finds its player in the current room.
    /// </summary>
    private static bool Online(Moderation.Grant g) =>
        Moderation.Hub.OnlineFor(g) != null;

    /// <summary>The history entries this player may see.</summary>
    private static List<Moderation.HistoryEntry> HistoryList() =>
        Moderation.History.Visible(Hosting || !InGame);

    /// <summary>A button in the page's scroll view.</summary>
    private static void Button(REPOPopupPage page, string text, Action onClick)
    {
        // Action buttons are at 82% size, then fitted to the page.
        page.AddElementToScrollView(sv =>
        {
            var b = MenuAPI.CreateREPOButton(text, onClick, sv);
            Shrink(b, 0.82f);
            FitWidth(b, page);
            return b.rectTransform;
        });
    }

    /// <summary>A clickable line, such as a player row.</summary>
    private static void Row(REPOPopupPage page, string text, Action onClick)
    {
        // Rows use a smaller 70% size than buttons, so lists of players, entries and friends fit
        // more per screen.
        page.AddElementToScrollView(sv =>
        {
            var b = MenuAPI.CreateREPOButton(text, onClick, sv);
            Shrink(b, 0.7f);
            FitWidth(b, page);
            return b.rectTransform;
        });
    }

    /// <summary>
    /// A paragraph, wrapped across as many lines as it needs, as wide as the page.
    /// <paramref name="literal"/> shows the text as it is, without rich text or escapes.
    /// </summary>
    private static void Text(REPOPopupPage page, string text, float scale = 0.6f, float top = 0f,
        bool literal = false, string colour = null)
    {
        // The label is sized here, before MenuLib stacks it, so wrapped paragraphs take their full
        // height in the scroll view.
        page.AddElementToScrollView(sv =>
        {
            var label = MenuAPI.CreateREPOLabel(text, sv);
            var tmp = label.labelTMP;
            tmp.richText = !literal;
            // With literal on, both rich-text tags and backslash escapes are shown as typed.
            tmp.parseCtrlCharacters = !literal; // a player's notes must show their backslashes
            // An unparseable colour is ignored and the label keeps its default colour.
            if (colour != null && ColorUtility.TryParseHtmlString(colour, out var set)) tmp.color = set;
            // Example: the default scale 0.6 gives an 18-point font.
            tmp.fontSize = 30f * scale;
            tmp.enableWordWrapping = true;
            tmp.overflowMode = TextOverflowModes.Overflow;
            // As wide as the page's mask less 14 units, but never under 120.
            var width = Mathf.Max(120f, page.maskRectTransform.rect.width - 14f);
            // Height is the wrapped text's preferred height plus 4, and at least one line (1.25 ×
            // font size). Example: an 18-point font needs at least 22.5.
            var height = Mathf.Max(tmp.fontSize * 1.25f, tmp.GetPreferredValues(text, width, 10000f).y + 4f);
            SizeLabel(label, width, height);
            return label.rectTransform;
        }, top);
    }

    /// <summary>Sizes a label and its text box to the same width and height.</summary>
    private static void SizeLabel(REPOLabel label, float width, float height)
    {
        // Anchors are collapsed to one corner, so sizeDelta becomes the text box's absolute size.
        var r = label.labelTMP.rectTransform;
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.zero;
        r.sizeDelta = new Vector2(width, height);
        label.rectTransform.sizeDelta = new Vector2(width, height);
    }

    /// <summary>A section heading: starts a group of related items.</summary>
    private static void Heading(REPOPopupPage page, string text, bool first = false)
    {
        // The first heading on a page gets a 2-unit gap above it, and every later one gets 14.
        page.AddElementToScrollView(sv =>
        {
            var label = MenuAPI.CreateREPOLabel(C(Gold, L.T(text).ToUpperInvariant()), sv);
            label.labelTMP.fontStyle = FontStyles.Bold;
            // 19.8 points, a little larger than the 18-point default body text.
            label.labelTMP.fontSize = 33f * 0.6f;
            label.labelTMP.richText = true;
            var width = Mathf.Max(120f, page.maskRectTransform.rect.width - 14f);
            SizeLabel(label, width, 26f);
            return label.rectTransform;
        }, first ? 2f : 14f);
    }

    private static void Toggle(REPOPopupPage page, string label, bool value, Action<bool> set)
    {
        // The ON/OFF words are translated, and the toggle starts at value. Each change calls set
        // at once.
        page.AddElementToScrollView(sv => MenuAPI.CreateREPOToggle(L.T(label), set, sv,
            default, L.T("ON"), L.T("OFF"), value).rectTransform, 0f, ToggleBottomPadding);
    }

    /// <summary>A vanilla-style toggle for one of our own settings.</summary>
    private static void Toggle(REPOPopupPage page, ConfigEntry<bool> entry, string label)
    {
        // A setting that doesn't exist yet (null entry) adds nothing.
        if (entry == null) return;
        Toggle(page, label, entry.Value, v => entry.Value = v);
    }

    /// <summary>One fixed list of choices for a label, with its own explanation.</summary>
    private static REPOSlider Choice(Transform sv, string label, string description, string[] options,
        string current, Action<string> set)
    {
        // The player sees the translated options, while `set` gets the English option back.
        var shown = options.Select(L.T).ToArray();
        // A current value not among the options starts the slider on the first option.
        var at = Math.Max(0, Array.IndexOf(options, current));
        return FitHint(MenuAPI.CreateREPOSlider(L.T(label), L.T(description), v =>
        {
            var i = Array.IndexOf(shown, v);
            set(i >= 0 ? options[i] : v);
        }, sv, shown, shown[at]));
    }

    private static void Confirm(string header, string text, Action yes)
    {
        // Blocks hub-driven refreshes, which would rebuild the page under the popup.
        _asking = true; // no refresh while the question is open
        MenuAPI.OpenPopup(header, Color.red, text, () =>
        {
            // Both answers clear the flag, so refreshes resume whichever is chosen.
            _asking = false;
            // A failing action is logged as a warning under the popup's header.
            try { yes(); }
            catch (Exception e) { Log.Warn(header + " failed: " + e.Message); }
        }, () => { _asking = false; });
    }

    // ---------------------------------------------------------------- pages

    private static bool _asking;
    /// <summary>
    /// The collected report, kept so the preview and Send use the same snapshot. Changing any
    /// choice clears it.
    /// </summary>
    private static LateJoinPlus.Moderation.BugReport.Report _bugReport;
    /// <summary>
    /// The last send outcome, or a collection error, shown under the Send button.
    /// </summary>
    private static LateJoinPlus.Moderation.BugReport.Result _bugResult;
    /// <summary>
    /// Holds the code, not the label, of the chosen BugCategories entry.
    /// </summary>
    private static string _bugCategory = "other";
    private static string _bugDescription = "";
    private static readonly (string Code, string Label)[] BugCategories =
    {
        ("crash", "Crash or error"),
        ("join", "Joining"),
        ("menu", "Menus"),
        ("admin", "Admin"),
        ("calls", "Calls"),
        ("other", "Something else"),
    };
    /// <summary>
    /// A preview block ends after at most 360 characters or 6 line breaks, and one preview page
    /// shows 40 blocks.
    /// </summary>
    private const int BugPreviewChars = 360;
    private const int BugPreviewLines = 6;
    private const int BugPreviewPerPage = 40;
    /// <summary>
    /// The report preview cut into blocks by CollectBugReport. _bugPreviewBlock is the first block
    /// on the current preview page.
    /// </summary>
    private static readonly List<string> BugPreviewBlocks = new List<string>();
    private static int _bugPreviewBlock;
    /// <summary>
    /// Whether the report includes the local player's name. It starts off.
    /// </summary>
    private static bool _bugIncludeName;

    // Carries across pages, so banning several players in a row keeps the chosen length.
    private static readonly (string Label, int Hours)[] BanLengths =
    {
        ("This lobby", -1), ("1 day", 24), ("7 days", 168), ("30 days", 720), ("For good", 0),
    };

    /// <summary>
    /// Must be one of the BanLengths labels. BuildPlayer resets it to the first length the local
    /// player may use.
    /// </summary>
    private static string _banChoice = "This lobby";

    /// <summary>
    /// The history filter and search are kept across rebuilds and tab changes for the whole
    /// session.
    /// </summary>
    private static string _historyFilter = "All";
    private static string _historySearch = "";

    /// <summary>
    /// Current page index for each paged list, keyed "invite", "history" and "blocks". Paged clamps
    /// it when the list shrinks.
    /// </summary>
    private static readonly Dictionary<string, int> PageOf = new Dictionary<string, int>();

    private static REPOPopupPage BuildOverview()
    {
        var page = NewPage("Overview");
        // Moderators get a short page about their own role and stop here.
        if (ModView)
        {
            Heading(page, "Your role", true);
            Text(page, L.F("Moderator in {0}'s lobby", C(Gold, Guard.Guard.Trim(PhotonNetwork.MasterClient?.NickName))));
            Text(page, C(Grey, L.T("You may:") + " ") + Moderation.CapsInfo.Shown(Moderation.Hub.LocalCaps));
            Text(page, C(Grey, L.T("The host carries out what you do. You can't remove the host, other moderators or players the host protects.")), 0.52f);
            if (May(Moderation.Caps.RunControl)) AddRunButtons(page);
            AddBugReportButton(page);
            return page;
        }

        // Tracks whether the next heading is the page's first, which gets the smaller top gap.
        var first = true;
        // Shown only to the host while a level change is waiting on players.
        if (Hosting && Moderation.LevelUnstick.Stuck)
        {
            var names = Moderation.LevelUnstick.Names(Moderation.LevelUnstick.Waiting());
            Heading(page, "Level change", true);
            // The seconds waited are truncated to whole numbers.
            Text(page, C(Orange, L.F("Waiting {0} s for {1}.", (int)Moderation.LevelUnstick.WaitedSeconds, names)) + " "
                + C(Grey, L.T("Still on the results screen, or their game isn't answering.")), 0.55f);
            Button(page, C(Orange, L.T("Continue without them")), () =>
            {
                Moderation.LevelUnstick.Continue("pressed in the menu");
                // Refreshed on the next frame so the stuck section disappears once the level moves
                // on.
                Later(Refresh);
            });
            first = false;
        }

        Heading(page, "Your lobby", first);
        if (Hosting)
        {
            AddWhoCanJoin(page);
            // The note explains the lock, with one text for a host who has the tool themselves and
            // another for the rest.
            if (Guard.GameToolsLock.Wanted)
                Text(page, Guard.GameToolsLock.HostHasGameTools
                    ? C(Grey, L.T("Lock GameTools: you have GameTools yourself, so use its own Prohibit Others instead."))
                    : C(Green, L.T("GameTools is locked here: it's switched off for everyone else, moderators too.")), 0.48f);
        }

        // The limit is editable here only while its switch is on. Otherwise a note points to the
        // setting.
        if (Core.ModConfig.MaxPlayersEnabled.Value) AddEntry(page, Core.ModConfig.MaxPlayers);
        else Text(page, C(Grey, L.T("Max Players is off (Settings > Players), so the game's own limit is used.")), 0.5f);

        // The run section appears for the host only while it has something to offer: returning to
        // the lobby, or calling off a countdown.
        if (Hosting && (Moderation.RunControl.CanReturnToLobby || Moderation.RunControl.CountingDown))
            AddRunButtons(page);

        if (Hosting)
        {
            Heading(page, "Invite and start");
            Button(page, L.T("Invite a friend") + "  >", () => Push(BuildInvite));
            Text(page, C(Grey, L.T("Sends a Steam invite (any lobby). With Invites only, invite from here: Steam's friends list can't.")), 0.45f);
            // With the other moderation mod installed, that mod's countdown applies, so this one
            // isn't offered.
            if (Moderation.Hub.SharePermissionsInstalled)
                Text(page, C(Grey, L.T("Start countdown: another moderation mod is installed, so its countdown is used.")), 0.5f);
            else
                AddEntry(page, Core.ModConfig.StartCountdown, true);
        }

        if (Moderation.Hub.Enabled && Hosting)
        {
            // Counts moderators among the other players only; the local player isn't included.
            var mods = PhotonNetwork.PlayerListOthers.Count(p => Moderation.Hub.IsModerator(p.ActorNumber));
            Heading(page, "Moderators");
            Text(page, mods == 0
                ? C(Grey, L.T("None here right now. Promote players on Players."))
                : C(Cyan, mods == 1 ? L.T("1 moderator here") : L.F("{0} moderators here", mods)));
        }

        // With the hub off, another moderation mod handles moderators, so only an explanation is
        // shown.
        if (!Moderation.Hub.Enabled)
        {
            Heading(page, "Moderators");
            Text(page, C(Grey, L.T("Another moderation mod is installed, so moderators are handled by it, not LateJoinPlus.")), 0.52f);
        }

        AddBugReportButton(page);
        return page;
    }

    private static void AddBugReportButton(REPOPopupPage page)
    {
        // A missing config entry counts as reports being off.
        if (Core.ModConfig.ReportsEnabled?.Value != true) return;
        Heading(page, "Problems?");
        if (Moderation.BugReportErrors.Seen)
            Text(page, C(Orange, L.T("An error happened this session. A report helps fix it.")), 0.48f);
        Button(page, L.T("Send a bug report") + "  >", () => Push(BuildBugReport));
        Text(page, C(Grey, L.T("Goes to a public GitHub page. Nothing is sent until you press Send.")), 0.48f);
    }

    private static void ClearBugSnapshot()
    {
        // Dropping the snapshot makes the next preview or send collect again with the current
        // category, description and name choice.
        _bugReport = null;
        _bugResult = null;
        BugPreviewBlocks.Clear();
        _bugPreviewBlock = 0;
    }

    /// <summary>Collects the report once, and splits its preview into blocks of a few lines.</summary>
    private static bool CollectBugReport()
    {
        // Collects only once per snapshot. Later calls reuse it until ClearBugSnapshot runs.
        if (_bugReport != null) return true;
        try
        {
            _bugReport = Moderation.BugReport.Build(_bugCategory, _bugDescription, _bugIncludeName);
            BugPreviewBlocks.Clear();
            var text = _bugReport.Preview;
            var at = 0;
            while (at < text.Length)
            {
                // Each block starts as at most 360 characters, or whatever is left of the text.
                var length = Math.Min(BugPreviewChars, text.Length - at);
                var lines = 0;
                for (var i = 0; i < length; i++)
                {
                    if (text[at + i] != '\n') continue;
                    if (++lines == BugPreviewLines)
                    {
                        length = i + 1;
                        break;
                    }
                }

                // Cut at the size limit: end on a line break if there's one far enough in.
                if (at + length < text.Length && lines < BugPreviewLines)
                {
                    // Searches backwards from the block's last character through the whole block
                    // for a line break.
                    var lineEnd = text.LastIndexOf('\n', at + length - 1, length);
                    // The break is used only if it lies at least 120 characters into the block, so
                    // a cut never leaves a tiny block.
                    if (lineEnd >= at + 120) length = lineEnd - at + 1;
                }

                // Never split a surrogate pair.
                if (at + length < text.Length && char.IsHighSurrogate(text[at + length - 1])) length--;
                // Example: 1000 characters without line breaks become blocks of 360, 360 and 280.
                BugPreviewBlocks.Add(text.Substring(at, length));
                at += length;
            }

            // A new snapshot always starts its preview on the first page.
            _bugPreviewBlock = 0;
            return true;
        }
        catch (Moderation.BugReport.ReportException e)
        {
            // A report exception's own message is shown. Any other failure gets a general message,
            // and _bugReport stays null.
            _bugResult = new Moderation.BugReport.Result { Error = e.Message };
        }
        catch
        {
            _bugResult = new Moderation.BugReport.Result { Error = "Couldn't collect the report. Please try again." };
        }

        return false;
    }

    private static REPOPopupPage BuildBugReport()
    {
        var page = NewPage("Send a bug report", true);
        Heading(page, "What happened?", true);
        foreach (var (code, label) in BugCategories)
        {
            var shown = L.T(label);
            // The chosen category is marked with a check. While a report is sending, clicks are
            // ignored.
            Row(page, (_bugCategory == code ? "✓  " : "") + shown, () =>
            {
                if (Moderation.BugReport.Sending) return;
                _bugCategory = code;
                // A new category needs a new snapshot, so the old one is dropped.
                ClearBugSnapshot();
                Later(Refresh);
            });
        }

        if (!Moderation.BugReport.Sending)
        {
            // The field is hidden while sending, so the description can't change under a report in
            // flight.
            page.AddElementToScrollView(sv => MenuAPI.CreateREPOInputField(L.T("Describe it (optional)"), value =>
            {
                var description = value ?? "";
                // The snapshot is dropped only when the text actually changed.
                if (description != _bugDescription)
                {
                    _bugDescription = description;
                    ClearBugSnapshot();
                }
            }, sv, default, false, L.T("What happened?"), _bugDescription).rectTransform);
            Text(page, C(Grey, L.T("Up to 500 characters. Links are removed.")), 0.45f);
        }
        else
        {
            // While sending, the description is shown as typed, without rich text or escapes.
            Text(page, L.F("{0}", _bugDescription), 0.6f, 0f, true);
        }

        Button(page, _bugIncludeName ? L.T("Include my name: on") : L.T("Include my name: off"), () =>
        {
            if (Moderation.BugReport.Sending) return;
            _bugIncludeName = !_bugIncludeName;
            ClearBugSnapshot();
            Later(Refresh);
        });
        Button(page, L.T("Preview what will be sent") + "  >", () =>
        {
            // On success the preview is pushed on the next frame. On failure the page is refreshed
            // so AddBugSend shows the error.
            if (CollectBugReport())
            {
                Later(() => Push(BuildBugPreview));
                return;
            }

            Later(RefreshBugPage);
        });
        // Offered once a snapshot exists, to take a fresh one, for example after more errors were
        // logged.
        if (_bugReport != null && !Moderation.BugReport.Sending)
        {
            Button(page, L.T("Collect current details again"), () =>
            {
                ClearBugSnapshot();
                CollectBugReport();
                Later(Refresh);
            });
        }

        AddBugSend(page);
        Text(page, C(Grey, L.T("Sent to the BrineNo-reports page on GitHub, where anyone can read it. Included: versions, your mod list, LateJoinPlus's non-text settings, log lines and errors from this session. Not included: chat, other players' names or Steam IDs, your block list or history.")), 0.45f);
        return page;
    }

    private static REPOPopupPage BuildBugPreview()
    {
        var page = NewPage("Report preview", true);
        Text(page, C(Grey, L.T("This is everything that will be sent. Other players' names and Steam IDs are already replaced.")), 0.48f);
        // If collecting fails, the preview shows only the Send section, which carries the error.
        if (!CollectBugReport())
        {
            AddBugSend(page);
            return page;
        }

        // Example: 100 blocks, starting at block 40, show blocks 40 to 79.
        var endBlock = Math.Min(BugPreviewBlocks.Count, _bugPreviewBlock + BugPreviewPerPage);
        for (var i = _bugPreviewBlock; i < endBlock; i++)
            Text(page, L.F("{0}", BugPreviewBlocks[i]), 0.45f, 0f, true);

        // Counts every block up to the end of this preview page, including earlier pages, as
        // already shown.
        var shownChars = 0;
        for (var i = 0; i < endBlock; i++)
            shownChars += BugPreviewBlocks[i].Length;
        // Characters of the report's details, everything before the log starts, that are not yet
        // shown.
        var detailsLeft = Math.Max(0, _bugReport.LogStart - shownChars);
        // Example: a 5000-character preview with the log starting at 1200, a 3800-character log
        // and 2000 characters shown gives 0 details left and min(3800, 3000) = 3000 log characters
        // left.
        var logLeft = Math.Min(_bugReport.Log.Length, _bugReport.Preview.Length - shownChars);
        if (detailsLeft > 0)
            Text(page, C(Grey, L.F("(… {0} more characters of report details)", detailsLeft)), 0.45f);
        if (logLeft > 0)
            Text(page, C(Grey, L.F("(… {0} more characters of the log)", logLeft)), 0.45f);

        if (_bugPreviewBlock > 0)
        {
            Button(page, L.T("Previous preview page"), () =>
            {
                // Goes back 40 blocks, never below the first.
                _bugPreviewBlock = Math.Max(0, _bugPreviewBlock - BugPreviewPerPage);
                Later(Refresh);
            });
        }

        if (endBlock < BugPreviewBlocks.Count)
        {
            Button(page, L.T("Next preview page") + "  >", () =>
            {
                // endBlock was captured when the page was built, so the next page starts right
                // after the last block shown here.
                _bugPreviewBlock = endBlock;
                Later(Refresh);
            });
        }

        AddBugSend(page);
        return page;
    }

    /// <summary>The Send button (greyed out while it can't send) and the last result.</summary>
    private static void AddBugSend(REPOPopupPage page)
    {
        // The states are checked in order: sending, reports off, cooldown, ready. Only the last
        // gets a working Send button, and the grey ones do nothing.
        if (Moderation.BugReport.Sending)
        {
            Button(page, C(Grey, L.T("Send")), () => { });
            Text(page, C(Grey, L.T("Sending…")));
        }
        else if (Core.ModConfig.ReportsEnabled?.Value != true)
        {
            Button(page, C(Grey, L.T("Send")), () => { });
            Text(page, C(Grey, L.T("Bug reports are disabled in the config.")), 0.48f);
        }
        else if (Moderation.BugReport.SecondsLeft > 0)
        {
            Button(page, C(Grey, L.T("Send")), () => { });
            Text(page, C(Grey, L.T("Reports can be sent once every five minutes. The server may ask you to wait longer.")), 0.48f);
            var runner = Join.JoinQueue.Runner;
            // A coroutine watches the cooldown and refreshes the page once it is over. Without a
            // coroutine host the page just stays grey until refreshed.
            if (runner != null) runner.StartCoroutine(WaitForBugCooldown(page));
        }
        else
        {
            Button(page, C(Green, L.T("Send")), SendBugReport);
        }

        // The last result shows only while nothing is sending.
        if (_bugResult == null || Moderation.BugReport.Sending) return;
        if (_bugResult.Ok)
        {
            Text(page, C(Green, L.F("Sent — report #{0}. Thank you!", _bugResult.Issue)));
            // The Open button appears only for links that pass the report link check.
            if (Moderation.BugReport.IsReportUrl(_bugResult.Url))
            {
                var url = _bugResult.Url;
                Button(page, L.T("Open the report"), () => Application.OpenURL(url));
            }
        }
        else
        {
            // Error text is shown literally, in orange, so it can't carry markup.
            Text(page, Moderation.BugReport.Shown(_bugResult.Error), 0.52f, 0f, true, Orange);
            if (_bugResult.RetryAfter > 0)
                Text(page, C(Grey, L.F("The server asked you to wait {0} seconds.", _bugResult.RetryAfter)), 0.48f);
        }
    }

    private static void SendBugReport()
    {
        // Repeat clicks while sending or during the cooldown are ignored.
        if (Moderation.BugReport.Sending || Moderation.BugReport.SecondsLeft > 0) return;
        if (!CollectBugReport())
        {
            Later(RefreshBugPage);
            return;
        }

        // The send runs as a coroutine on the join queue's runner. Without one, the error is shown
        // instead.
        var runner = Join.JoinQueue.Runner;
        if (runner == null)
        {
            _bugResult = new Moderation.BugReport.Result { Error = "The report sender isn't ready yet. Please try again." };
            Later(RefreshBugPage);
            return;
        }

        // Cleared so the page shows the Sending state rather than the previous result.
        _bugResult = null;
        try
        {
            runner.StartCoroutine(Moderation.BugReport.Send(_bugReport, result =>
            {
                // The callback stores the result and redraws the bug page, if it is still showing.
                _bugResult = result;
                Later(RefreshBugPage);
            }));
        }
        catch
        {
            _bugResult = new Moderation.BugReport.Result { Error = "Couldn't start sending the report. Please try again." };
        }

        // Redraws now, so the page switches to its Sending state at once.
        Later(RefreshBugPage);
    }

    /// <summary>Refreshes the page only while a bug report page is the one showing.</summary>
    private static void RefreshBugPage()
    {
        // Delegates compare by method and target, so these conversions of the same static methods
        // match the stored builder.
        if (_contentBuild == (Func<REPOPopupPage>)BuildBugReport || _contentBuild == (Func<REPOPopupPage>)BuildBugPreview)
            Refresh();
    }

    private static IEnumerator WaitForBugCooldown(REPOPopupPage page)
    {
        // Skips one frame before the first check.
        yield return null;
        // Stops early if another page replaces this one or the menu closes.
        while (_content == page && IsOpen(page) && Moderation.BugReport.SecondsLeft > 0)
            yield return new WaitForSecondsRealtime(1f);
        // Refreshes only if this same page is still the one showing, so a closed menu isn't
        // rebuilt.
        if (_content == page && IsOpen(page)) Later(RefreshBugPage);
    }

    private static void AddRunButtons(REPOPopupPage page)
    {
        Heading(page, "Run");
        // In the lobby the section offers the countdown controls. In a level it offers the return
        // to the lobby.
        if (SemiFunc.RunIsLobbyMenu())
        {
            // During a countdown only the cancel is offered, and the time left is shown in clock
            // form.
            if (Moderation.RunControl.CountingDown)
            {
                Text(page, C(Gold, L.F("The run starts in {0}.",
                    Moderation.Calls.Clock(Moderation.RunControl.ShownUntil - Time.unscaledTime))), 0.55f);
                Button(page, C(Orange, L.T("Call off the countdown")), () => Moderation.RunControl.Request("cancel"));
                return;
            }

            // Only non-hosts get a Start button here, and it asks for confirmation first.
            if (!Hosting)
            {
                Button(page, C(Green, L.T("Start the run")), () =>
                    Confirm(L.T("Start the run?"), L.T("Everyone gets a short countdown first."),
                        () => Moderation.RunControl.Request("start")));
            }
        }
        else if (Moderation.RunControl.CanReturnToLobby)
        {
            Button(page, C(Orange, L.T("Back to the lobby")), () =>
                Confirm(L.T("Everyone back to the lobby?"), L.T("The level ends for everyone. Start picks up where the run left off."),
                    () => Moderation.RunControl.Request("lobby")));
        }
    }

    private static REPOPopupPage BuildPlayers()
    {
        // Offline there's no player list, so null keeps the previous page.
        if (!InGame) return null;
        _live = true;
        var page = NewPage("Players");
        // The master client comes first, then everyone else by actor number.
        var others = PhotonNetwork.PlayerListOthers
            .OrderBy(p => p.IsMasterClient ? 0 : 1)
            .ThenBy(p => p.ActorNumber)
            .Select(p => (Actor: p.ActorNumber, Name: p.NickName))
            .ToList();
        // The count adds 1 for the local player, who isn't in the list.
        Text(page, C(Grey, L.F("{0} in the lobby. Click a player for details and actions.", others.Count + 1)), 0.52f);
        if (others.Count == 0) Text(page, L.T("Nobody else is here yet."), 0.6f, 10f);
        foreach (var (actor, name) in others)
            Row(page, Guard.Guard.Trim(name) + "  " + Small(Tags(actor)), () => Push(() => BuildPlayer(actor)));
        // A manual refresh, in addition to the hub-driven ones.
        Button(page, C(Grey, L.T("Refresh")), Refresh);
        return page;
    }

    private static string Tags(int actor)
    {
        var tags = new List<string>();
        // Demo players have their tags from their own record.
        if (Demo.Is(actor)) return DemoTags(Demo.Get(actor));
        var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
        // Tag order: badge, HOST or MOD, PROTECTED, MUTED, CHEATING or BLOCKED, then presence.
        if (Moderation.DevBadge.Is(actor)) tags.Add(Moderation.DevBadge.Tag);
        if (player != null && player.IsMasterClient) tags.Add(C(Gold, L.T("HOST")));
        else if (Moderation.Hub.IsModerator(actor)) tags.Add(C(Cyan, L.T("MOD")));
        if (Moderation.Hub.IsProtected(actor)) tags.Add(C(Green, L.T("PROTECTED")));
        if (Moderation.CallVoice.IsMuted(actor)) tags.Add(C(Grey, L.T("MUTED")));
        // A cheating player shows CHEATING only, not BLOCKED as well.
        if (Guard.CheatRpcFilter.IsCheating(actor)) tags.Add(C(Red, L.T("CHEATING")));
        else if (Guard.Guard.IsBlocked(actor)) tags.Add(C(Red, L.T("BLOCKED")));
        var presence = Presence(actor);
        if (presence != null) tags.Add(presence);
        return string.Join(" ", tags);
    }

    /// <summary>
    /// Same tag order as Tags, read from the demo record's fields.
    /// </summary>
    private static string DemoTags(Demo.Person d)
    {
        var tags = new List<string>();
        if (d.Host) tags.Add(C(Gold, L.T("HOST")));
        else if (d.Mod) tags.Add(C(Cyan, L.T("MOD")));
        if (d.Protected) tags.Add(C(Green, L.T("PROTECTED")));
        if (d.Muted) tags.Add(C(Grey, L.T("MUTED")));
        if (d.Cheating) tags.Add(C(Red, L.T("CHEATING")));
        else if (d.Blocked) tags.Add(C(Red, L.T("BLOCKED")));
        // Presence values other than "loading" and "ghost" add no tag.
        if (d.Presence == "loading") tags.Add(C(Grey, L.T("loading")));
        else if (d.Presence == "ghost") tags.Add(C(Orange, L.T("ghost")));
        return string.Join(" ", tags);
    }

    /// <summary>In a level without a character: still loading, or a ghost after a minute.</summary>
    private static string Presence(int actor)
    {
        // No presence tag in menu levels or for anyone with a character.
        if (SemiFunc.MenuLevel() || Guard.Watch.AvatarOf(actor) != null) return null;
        // Ghost requires both a minute since joining and a minute of level time. Example: joined
        // 90 s ago in a level running for 30 s shows "loading".
        if (Moderation.Hub.JoinedAgo(actor) >= 60f && Moderation.Hub.LevelRunningFor >= 60f)
            return C(Orange, L.T("ghost"));
        return C(Grey, L.T("loading"));
    }

    /// <summary>
    /// Example: with "7 days" chosen, the label reads "Ban (7 days)", the length in smaller grey
    /// text.
    /// </summary>
    private static string BanLabel() =>
        L.T("Ban") + " " + Small(C(Grey, "(" + (_banChoice == "This lobby" ? L.T("this lobby")
            : _banChoice == "For good" ? L.T("for good")
            : L.T(_banChoice)) + ")"));

    private static REPOPopupPage BuildPlayer(int actor)
    {
        // A player who has left and isn't a demo player gets a notice and null. Refresh and Back
        // then fall back to the list.
        var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
        var demo = Demo.Is(actor) ? Demo.Get(actor) : null;
        if (player == null && demo == null)
        {
            StatusOverlay.ShowNotice(L.T("That player has left."), 4f);
            return null;
        }

        // Only real players' pages refresh from the hub.
        _live = demo == null;
        var rawName = demo != null ? demo.Name : player.NickName;
        var name = Guard.Guard.Trim(rawName);
        var steamId = demo != null ? demo.SteamId : Guard.Guard.SteamIdOf(actor);
        // Colour, promotion, block list, notes and volume all require a valid Steam ID.
        var known = demo != null || Guard.Guard.IsSteamId(steamId);
        var page = NewPage(name, true);
        var first = true;

        // The host-only section shows only while hosting with the hub on.
        if (Moderation.Hub.Enabled && Hosting)
        {
            Heading(page, "Host only", first);
            first = false;
            Toggle(page, "Protect from moderators", demo != null ? demo.Protected : Moderation.Protected.Is(steamId), v =>
            {
                // Toggling a demo player changes nothing.
                if (demo == null) Moderation.Hub.SetProtected(actor, v);
            });
            if (known) AddColorPicker(page, "Name colour", steamId);
            var grant = demo != null
                ? Demo.Grants.FirstOrDefault(g => g.SteamId == steamId)
                : Moderation.Grants.ForSteam(steamId);
            // An existing moderator gets a permissions link. Players who answer the moderation
            // check, or haven't answered yet, can be promoted. Anyone else gets the version note.
            if ((demo != null ? demo.Mod : Moderation.Hub.IsModerator(actor)) && grant != null)
            {
                Text(page, C(Cyan, L.T("Moderator")) + C(Grey, " — " + Moderation.CapsInfo.Shown(grant.Caps)), 0.55f);
                Button(page, L.T("Moderator permissions"), () => Push(() => BuildGrant(grant.KeyId)));
            }
            else if ((demo != null
                         ? demo.LateJoin == "LateJoinPlus"
                         : Moderation.Hub.SpeaksModeration(actor) || Moderation.Hub.NotAnswering(actor))
                     && known)
            {
                // Explains why the player has LateJoinPlus but hasn't answered the check yet.
                if (demo == null && Moderation.Hub.NotAnswering(actor))
                    Text(page, C(Grey, L.T("They have LateJoinPlus, but their game hasn't answered its moderator check yet.")), 0.52f);
                Button(page, C(Cyan, L.T("Make moderator")), () =>
                    Confirm(L.F("Make {0} a moderator?", name),
                        L.T("They can kick, ban, block and keep notes in your lobbies (you choose which), until you remove them."),
                        () => Done(Moderation.Hub.Promote(actor, out var message), message)));
            }
            else
            {
                Text(page, C(Grey, L.T("Moderators need LateJoinPlus 1.1.0 or later.")), 0.52f);
            }
        }

        string why;
        // The reason comes back in why and is shown in place of the remove buttons when removal
        // isn't allowed.
        var canTarget = demo != null ? DemoCanTarget(demo, out why) : Moderation.Hub.CanTarget(actor, out why);
        var mayKick = May(Moderation.Caps.Kick);
        var mayBan = May(Moderation.Caps.Ban);
        // Blocking needs a Steam ID to put on the list, so unknown players can't be blocked.
        var mayBlock = May(Moderation.Caps.BlockList) && known;
        if (mayKick || mayBan || mayBlock)
        {
            Heading(page, "Remove", first);
            first = false;
            if (!canTarget)
            {
                Text(page, C(Grey, L.T(why)), 0.55f);
            }
            else
            {
                if (mayKick)
                {
                    // The kick warning changes for ghosts, using the same one-minute rules as
                    // Presence.
                    var ghost = demo != null
                        ? demo.Presence == "ghost"
                        : Presence(actor) != null && Moderation.Hub.JoinedAgo(actor) >= 60f && Moderation.Hub.LevelRunningFor >= 60f;
                    Button(page, L.T("Kick") + " " + Small(C(Grey, L.T("(can rejoin)"))), () =>
                        Confirm(L.F("Kick {0}?", name),
                            ghost
                                ? L.T("They have no character. If their game is frozen, it leaves as soon as it responds; Ban for longer keeps them out.")
                                : L.T("They're removed from the lobby and can join again."),
                            () => Done(Moderation.Hub.Remove(actor, "kick", 0, out var message), message)));
                }

                if (mayBan || mayBlock)
                {
                    // "This lobby" needs Ban; the longer ones go on the Block List.
                    var lengths = BanLengths.Where(l => l.Hours < 0 ? mayBan : mayBlock).ToList();
                    // A remembered choice this player may not use falls back to the first allowed
                    // length.
                    if (!lengths.Any(l => l.Label == _banChoice)) _banChoice = lengths[0].Label;

                    // The length is read when the button is clicked, so a change on the slider
                    // applies without a rebuild.
                    Action ban = () =>
                    {
                        var hours = BanLengths.First(l => l.Label == _banChoice).Hours;
                        // A negative value means a ban from this lobby only. Any other value goes
                        // on the Block List, with 0 meaning for good.
                        if (hours < 0)
                        {
                            Confirm(L.F("Ban {0}?", name), L.T("They're removed and can't rejoin this lobby."),
                                () => Done(Moderation.Hub.Remove(actor, "ban", 0, out var message), message));
                            return;
                        }

                        Confirm(L.F("Ban {0} {1}?", name, L.T(Moderation.BlockExpiry.LengthName(hours))),
                            L.F("Removed now and kept out of all your lobbies {0} (on your Block List).", L.T(Moderation.BlockExpiry.LengthName(hours))),
                            () => Done(Moderation.Hub.Remove(actor, "block", hours, out var message), message));
                    };

                    // Assigned when MenuLib builds the button. The slider callback relabels it
                    // only once it exists.
                    REPOButton banButton = null;
                    page.AddElementToScrollView(sv => Choice(sv, "Ban for", "", lengths.Select(l => l.Label).ToArray(), _banChoice, v =>
                    {
                        _banChoice = v;
                        if (banButton != null && banButton.labelTMP != null)
                        {
                            banButton.labelTMP.text = BanLabel();
                            // Resized after relabelling, so the clickable box fits the new length
                            // name.
                            banButton.rectTransform.sizeDelta = banButton.GetLabelSize();
                        }
                    }).rectTransform);
                    page.AddElementToScrollView(sv =>
                    {
                        banButton = MenuAPI.CreateREPOButton(BanLabel(), ban, sv);
                        Shrink(banButton, 0.82f);
                        return banButton.rectTransform;
                    });
                    Text(page, C(Grey, L.T("This lobby: until the lobby closes. Longer: also on your Block List, so they can't join any of your lobbies until it ends.")), 0.45f);
                }
            }
        }

        // Notes need the hub, a Steam ID, and either hosting or the Notes right.
        if (Moderation.Hub.Enabled && known && (Hosting || May(Moderation.Caps.Notes)))
        {
            AddNotes(page, steamId, rawName, first);
            first = false;
        }

        if (known)
        {
            Heading(page, "For you", first);
            first = false;
            // The volume applies to the local player only, keyed by actor and Steam ID.
            page.AddElementToScrollView(sv => FitHint(MenuAPI.CreateREPOSlider(L.T("Volume"),
                L.T("Only for you; same as the pause menu slider."),
                (string v) => Moderation.PlayerVolume.Set(actor, steamId, v), sv,
                Moderation.PlayerVolume.Steps, Moderation.PlayerVolume.Label(steamId))).rectTransform);
        }

        Heading(page, "Player", first);
        var tags = Tags(actor);
        if (tags.Length > 0) Text(page, tags);
        Text(page, C(Grey, L.T("Steam ID") + " ") + (known ? steamId : L.T("unknown")), 0.52f);
        string lateJoin;
        // Demo players without the mod show their listed late-join mod, or "none".
        if (demo == null) lateJoin = Guard.PlayerInfo.LateJoinText(actor);
        else if (demo.LateJoin != "LateJoinPlus") lateJoin = demo.LateJoin ?? L.T("none");
        else lateJoin = "LateJoinPlus 1.2.1";
        var gameTools = demo != null ? demo.GameTools : Guard.PlayerInfo.HasGameTools(actor);
        Text(page, C(Grey, L.T("Late-join mod:") + " ") + lateJoin + C(Grey, "   GameTools: ") + (gameTools ? L.T("yes") : L.T("no")), 0.52f);
        var version = demo != null
            ? demo.LateJoin == "LateJoinPlus"
                ? (Join.Handshake.MyVersion() ?? "?") + " " + L.T("(same as yours)")
                : L.T("not sent (only players with LateJoinPlus send it)")
            : Guard.PlayerInfo.VersionText(actor);
        Text(page, C(Grey, L.T("Game version:") + " ") + version, 0.52f);
        // Only real players with a Steam ID get the profile button.
        if (known && demo == null)
        {
            Button(page, L.T("Steam Profile"), () =>
            {
                try
                {
                    // A Steam ID that doesn't parse or an overlay that fails is logged at debug
                    // level only.
                    Steamworks.SteamFriends.OpenUserOverlay(new Steamworks.SteamId { Value = ulong.Parse(steamId) }, "steamid");
                }
                catch (Exception e) { Log.Debug("Could not open the Steam profile: " + e.Message); }
            });
        }

        return page;
    }

    private static bool DemoCanTarget(Demo.Person d, out string why)
    {
        // Nobody may target the host. Moderators and protected players are off limits only to
        // non-hosts.
        why = d.Host ? "That's the host."
            : !Hosting && d.Mod ? "Moderators can't remove other moderators."
            : !Hosting && d.Protected ? "The host protects this player."
            : null;
        return why == null;
    }

    /// <summary>Shows the outcome of an action, and goes back a page if it worked.</summary>
    private static void Done(bool ok, string message)
    {
        // Failures stay on screen longer: 6 s against 4 s.
        if (!string.IsNullOrEmpty(message))
            StatusOverlay.ShowNotice(L.Remote(message), ok ? 4f : 6f);
        // A success goes back a page on the next frame; after a kick, for example, the player list
        // returns.
        if (ok) Later(Back);
    }

    /// <summary>Runs the action on the next frame, outside the click that asked for it.</summary>
    private static void Later(Action action)
    {
        // Without a menu manager the action runs at once, unlike AtEndOfFrame, which drops it.
        var menu = MenuManager.instance;
        if (menu == null)
        {
            action();
            return;
        }

        menu.StartCoroutine(NextFrame(action));
    }

    private static IEnumerator NextFrame(Action action)
    {
        // Waits one frame, so the click that asked for the action has finished first.
        yield return null;
        try { action(); }
        catch (Exception e) { Log.Debug("LATE JOIN menu: " + e.Message); }
    }

    private static void AddNotes(REPOPopupPage page, string steamId, string name, bool first = false)
    {
        Heading(page, "Notes", first);
        var notes = Moderation.Hub.NotesFor(steamId);
        // For a moderator an empty list may still be loading from the host.
        if (notes.Count == 0)
            Text(page, C(Grey, Hosting ? L.T("No notes yet.") : L.T("No notes (or still loading).")), 0.55f);
        foreach (var note in notes)
        {
            // The host may delete any note, and others only their own.
            var mine = Hosting || note.AuthorSteamId == Moderation.Hub.LocalSteamId;
            var line = note.Text + "  " + Small(C(Grey, "— " + note.Author + ", " + Moderation.Store.When(note.Time)));
            if (mine)
                Row(page, line, () => Confirm(L.T("Delete this note?"), note.Text, () => Moderation.Hub.DeleteNote(note)));
            else
                Text(page, line, 0.55f);
        }

        page.AddElementToScrollView(sv => MenuAPI.CreateREPOInputField(L.T("Add note"), v =>
        {
            // Blank input is ignored, and the text is trimmed before saving.
            var added = (v ?? "").Trim();
            if (added.Length > 0)
            {
                Moderation.Hub.AddNote(steamId, name, added);
                StatusOverlay.ShowNotice(L.T("Note saved."), 3f);
            }
        }, sv, default, true, L.T("type, then Enter"), "").rectTransform);
    }

    private static void AddColorPicker(REPOPopupPage page, string label, string key)
    {
        // The key is a Steam ID, or one of the role keys "@host" and "@mod".
        var names = Moderation.NameColors.Palette.Select(c => c.Item1).ToArray();
        page.AddElementToScrollView(sv => Choice(sv, label, "", names, Moderation.NameColors.NameFor(key),
            v => Moderation.NameColors.Set(key, v)).rectTransform);
    }

    private static REPOPopupPage BuildInvite()
    {
        var page = NewPage("Invite a friend", true);
        Text(page, C(Grey, L.T("Online Steam friends. Click one to send them an invite to this lobby.")), 0.5f);
        var friends = new List<(string Name, ulong Id, string State)>();
        try
        {
            // Offline friends are skipped. If the friends list can't be read, the list is just
            // empty.
            foreach (var friend in Steamworks.SteamFriends.GetFriends())
            {
                if (!friend.IsOnline) continue;
                friends.Add((friend.Name, friend.Id.Value,
                    friend.IsPlayingThisGame ? "playing" : friend.IsAway || friend.IsSnoozing ? "away" : "online"));
            }
        }
        catch (Exception e) { Log.Debug("Could not read the Steam friends list: " + e.Message); }

        if (friends.Count == 0)
        {
            Text(page, C(Grey, L.T("No friends online right now.")), 0.6f, 10f);
            return page;
        }

        // Friends playing the game come first, then online, then away, each group ordered by name
        // ignoring case.
        var sorted = friends
            .OrderBy(f => f.State == "playing" ? 0 : f.State == "online" ? 1 : 2)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var friend in Paged(page, "invite", sorted, 12))
        {
            var state = friend.State == "playing" ? C(Green, L.T("playing R.E.P.O"))
                : friend.State == "away" ? C(Grey, L.T("away"))
                : C(Cyan, L.T("online"));
            Row(page, Guard.Guard.Trim(friend.Name) + "  " + Small(state), () =>
            {
                // A zero Steam ID can't be invited, so the click does nothing.
                if (friend.Id == 0UL) return;
                var sent = Lobby.LobbyGate.InviteFriend(friend.Id);
                StatusOverlay.ShowNotice(sent
                    ? L.F("Invite sent to {0}.", Guard.Guard.Trim(friend.Name))
                    : L.F("Couldn't send the invite to {0}.", Guard.Guard.Trim(friend.Name)), 4f);
                // The moderation log records only that an invite was or wasn't sent, without
                // naming the friend.
                Moderation.ModLog.Menu(sent ? "Sent a Steam invite to a friend." : "A Steam invite didn't go through.");
            });
        }

        return page;
    }

    private static REPOPopupPage BuildModerators()
    {
        // A guest in someone else's lobby gets no Moderators page, and neither does anyone with
        // the hub off.
        if (!Moderation.Hub.Enabled || (InGame && !Hosting)) return null;
        _live = true;
        var page = NewPage("Moderators");
        // Moderators in the room come first, then the most recently seen.
        var grants = Moderation.Grants.All
            .OrderByDescending(g => Online(g))
            .ThenByDescending(g => g.LastSeen)
            .ToList();
        Heading(page, "Your moderators", true);
        if (grants.Count == 0)
            Text(page, C(Grey, L.T("Nobody yet. In a lobby, open Players, pick someone who has LateJoinPlus and press Make moderator.")), 0.52f);
        foreach (var grant in grants)
        {
            var seen = Online(grant)
                ? C(Green, L.T("here now"))
                : C(Grey, L.F("seen {0}", Moderation.Store.Ago(grant.LastSeen)));
            Row(page, Guard.Guard.Trim(grant.Name) + "  " + Small(seen + "  " + C(Grey, Moderation.CapsInfo.Shown(grant.Caps))),
                () => Push(() => BuildGrant(grant.KeyId)));
        }

        Heading(page, "Role colours");
        Text(page, C(Grey, L.T("Players with LateJoinPlus see these on names. A player's own colour (on their page) comes first.")), 0.48f);
        // "@host" and "@mod" are the role colour keys, next to per-player keys that are Steam IDs.
        AddColorPicker(page, "Host (you)", "@host");
        AddColorPicker(page, "Moderators", "@mod");

        var protectedPlayers = Moderation.Protected.All.ToList();
        Heading(page, "Protected players");
        if (protectedPlayers.Count == 0)
            Text(page, C(Grey, L.T("Nobody. Protect a player on their page so moderators can't kick or ban them.")), 0.52f);
        foreach (var pair in protectedPlayers)
        {
            var id = pair.Key;
            // A protected player without a stored name is shown by Steam ID.
            var who = string.IsNullOrEmpty(pair.Value) ? pair.Key : pair.Value;
            Row(page, Guard.Guard.Trim(who) + "  " + Small(C(Grey, id)), () =>
                Confirm(L.F("Stop protecting {0}?", who), L.T("Your moderators will be able to kick and ban them."), () =>
                {
                    Moderation.Hub.Unprotect(id);
                    Refresh();
                }));
        }

        return page;
    }

    private static REPOPopupPage BuildGrant(string keyId)
    {
        // The grant is looked up by key ID, so a revoked grant gives null and the page isn't
        // built.
        var grant = Moderation.Grants.ById(keyId);
        if (grant == null) return null;
        var page = NewPage(Guard.Guard.Trim(grant.Name), true);
        var online = Online(grant);
        Heading(page, "Moderator", true);
        Text(page, (online ? C(Green, L.T("Here now")) : C(Grey, L.F("Last seen {0}", Moderation.Store.Ago(grant.LastSeen))))
            + C(Grey, "   " + L.T("Steam ID") + " " + grant.SteamId), 0.52f);
        Text(page, C(Grey, L.F("Made moderator {0}", Moderation.Store.When(grant.Issued))), 0.52f);

        Heading(page, "Permissions");
        foreach (var (cap, label, description) in Moderation.CapsInfo.List)
        {
            Toggle(page, label, (grant.Caps & cap) != 0, v =>
            {
                // Each toggle reads the current grant when clicked, so several changes build on
                // each other. Example: Kick|Ban with Ban unticked leaves Kick.
                var current = Moderation.Grants.ById(keyId);
                if (current != null)
                    Moderation.Hub.SetCaps(current, v ? current.Caps | cap : current.Caps & ~cap);
            });
            Text(page, C(Grey, L.T(description)), 0.5f);
        }

        Heading(page, "Access");
        Button(page, C(Red, L.T("Remove moderator")), () =>
            Confirm(L.F("Remove {0} as moderator?", grant.Name), L.T("Their key stops working at once, even if they're offline now."), () =>
            {
                // The grant is looked up again at confirmation time, then the page goes back to
                // the list.
                Moderation.Hub.Revoke(Moderation.Grants.ById(keyId));
                Back();
            }));
        return page;
    }

    private static REPOPopupPage BuildCalls()
    {
        // Calls need a room and the hub.
        if (!InGame || !Moderation.Hub.Enabled) return null;
        _live = true;
        var page = NewPage("Calls");
        // An incoming ring shows first, with the configured answer and decline keys.
        var ring = Moderation.Calls.Incoming;
        if (ring != null)
        {
            Heading(page, "Incoming", true);
            Text(page, ring.Into
                ? L.F("{0} wants you on their call.", C(Gold, Moderation.Calls.NameOf(ring.From)))
                : L.F("{0} is calling you.", C(Gold, Moderation.Calls.NameOf(ring.From))));
            Button(page, C(Green, L.T("Answer")) + " " + Small(C(Grey, Moderation.Calls.KeyName(Core.ModConfig.CallAnswerKey.Value))),
                () => Moderation.Calls.Answer(true));
            Button(page, C(Red, L.T("Decline")) + " " + Small(C(Grey, Moderation.Calls.KeyName(Core.ModConfig.CallDeclineKey.Value))),
                () => Moderation.Calls.Answer(false));
        }

        if (Moderation.Calls.OnCall)
        {
            // This heading is first on the page only when no ring section came before it.
            Heading(page, Moderation.Calls.Team ? "Team call" : "On a call", ring == null);
            // EndsAt of 0 means no time limit, so no remaining time is shown.
            var remaining = Moderation.Calls.EndsAt > 0f
                ? "  " + Small(C(Grey, L.F("{0} remaining", Moderation.Calls.Clock(Moderation.Calls.EndsAt - Time.unscaledTime))))
                : "";
            var others = Moderation.Calls.Members.Where(m => m != Moderation.Calls.LocalActor);
            Text(page, C(Grey, L.T("With") + " ") + C(Cyan, string.Join(", ", others.Select(m => Moderation.Calls.NameOf(m)))) + remaining, 0.55f);
            Button(page, C(Red, L.T("Leave the call")) + " " + Small(C(Grey, Moderation.Calls.KeyName(Core.ModConfig.CallLeaveKey.Value))),
                () => Moderation.Calls.Leave());
            if (Core.ModConfig.CallTalkOutKey.Value != KeyCode.None)
                Text(page, C(Grey, L.F("Hold {0} to talk to everyone (the lobby hears you, and so does your call).",
                    Moderation.Calls.KeyName(Core.ModConfig.CallTalkOutKey.Value))), 0.48f);
            if (Hosting)
            {
                // The host can take any other member off the call.
                foreach (var member in Moderation.Calls.Members.Where(m => m != Moderation.Calls.LocalActor))
                {
                    Row(page, L.F("Take {0} off", Moderation.Calls.NameOf(member)), () =>
                        Confirm(L.F("Take {0} off the call?", Moderation.Calls.NameOf(member)), L.T("The call goes on without them."),
                            () => Moderation.Calls.Drop(member)));
                }

                // Ending the call for everyone is offered only when more than two are on it.
                if (Moderation.Calls.Members.Count > 2)
                    Button(page, C(Red, L.T("End it for everyone")), () => Moderation.Calls.EndForAll(0));
            }

            // Quiet entries: volume sliders without descriptions, to keep the call page short.
            AddEntry(page, Core.ModConfig.CallVolume, false, true);
            AddEntry(page, Core.ModConfig.OutsideCallVolume, false, true);
        }
        else if (Moderation.Calls.RingingActor != 0)
        {
            Heading(page, "Ringing", ring == null);
            Text(page, C(Gold, Moderation.Calls.NameOf(Moderation.Calls.RingingActor)) + C(Grey, L.T("… waiting for them to answer.")), 0.55f);
        }
        else if (ring == null)
        {
            Heading(page, "Not on a call", true);
        }

        if (Hosting)
        {
            // For each call, Item1 is what EndForAll takes, Item2 marks a team call, Item3 lists
            // its members and Item4 is the time left. Calls the local player is on are shown
            // above, not here.
            var calls = Moderation.Calls.HostCalls()
                .Where(c => !c.Item3.Contains(Moderation.Calls.LocalActor))
                .ToList();
            if (calls.Count > 0)
            {
                Heading(page, "Other calls");
                foreach (var call in calls)
                {
                    var who = string.Join(", ", call.Item3.Select(m => Moderation.Calls.NameOf(m)));
                    var remaining = call.Item4 > 0
                        ? "  " + Small(C(Grey, L.F("{0} remaining", Moderation.Calls.Clock(call.Item4))))
                        : "";
                    Text(page, (call.Item2 ? C(Cyan, L.T("Team call")) + "  " : "") + C(Grey, who) + remaining, 0.5f);
                    Row(page, C(Red, L.T("End this call")), () =>
                        Confirm(L.T("End this call?"), L.F("It ends for {0}.", who), () =>
                        {
                            Moderation.Calls.EndForAll(call.Item1);
                            Later(Refresh);
                        }));
                }
            }
        }

        // Asking the host is offered only while not on a call and not ringing anyone.
        if (Moderation.Calls.CanAsk && !Moderation.Calls.OnCall && Moderation.Calls.RingingActor == 0)
        {
            var host = Guard.Guard.Trim(PhotonNetwork.MasterClient?.NickName);
            Button(page, C(Cyan, L.F("Ask {0} for a 1-on-1", host)), () =>
            {
                Moderation.Calls.AskHost();
                Later(Refresh);
            });
        }

        // The wait until the next call is shown to non-hosts only.
        if (!Hosting && Moderation.Calls.MyCooldownUntil > Time.unscaledTime)
            Text(page, C(Orange, L.F("Another call in {0}.", Moderation.Calls.Clock(Moderation.Calls.MyCooldownUntil - Time.unscaledTime))), 0.5f);

        if (Moderation.Calls.MayRing)
        {
            Heading(page, Moderation.Calls.OnCall ? "Bring someone in" : "Ring someone");
            // A team call is offered only by a host who isn't on a call, with at least one
            // moderator present.
            if (Hosting && !Moderation.Calls.OnCall
                && PhotonNetwork.PlayerListOthers.Any(p => Moderation.Hub.IsModerator(p.ActorNumber)))
            {
                Row(page, C(Cyan, L.T("Team call")) + "  " + Small(C(Grey, L.T("every moderator here"))),
                    () => Done(Moderation.Calls.StartTeamCall(out var message), message));
            }

            var callable = 0;
            // The host comes first, then moderators, then everyone else, each by name.
            var players = PhotonNetwork.PlayerListOthers
                .OrderBy(p => p.IsMasterClient ? 0 : Moderation.Hub.IsModerator(p.ActorNumber) ? 1 : 2)
                .ThenBy(p => p.NickName);
            foreach (var player in players)
            {
                var actor = player.ActorNumber;
                // Players who can't take calls, or are already on this call, are skipped.
                if (!Moderation.Calls.Callable(actor) || Moderation.Calls.Members.Contains(actor)) continue;
                // Players busy on another call still count as callable, so the none-left note
                // doesn't show for them.
                callable++;
                if (Moderation.Calls.OnAnyCall(actor))
                {
                    Text(page, C(Grey, Guard.Guard.Trim(player.NickName) + "  " + L.T("on another call")), 0.55f);
                    continue;
                }

                var tag = player.IsMasterClient ? C(Gold, L.T("HOST"))
                    : Moderation.Hub.IsModerator(actor) ? C(Cyan, L.T("MOD"))
                    : "";
                Row(page, Guard.Guard.Trim(player.NickName) + (tag.Length > 0 ? "  " + Small(tag) : ""),
                    () => Moderation.Calls.RingPlayer(actor));
            }

            if (callable == 0)
                Text(page, C(Grey, L.T("Nobody to ring: only players with LateJoinPlus 1.1.0 or later can be on a call.")), 0.48f);
        }

        Row(page, C(Grey, L.T("Call settings") + "  >"), () => Push(BuildCallSettings));
        return page;
    }

    private static REPOPopupPage BuildCallSettings()
    {
        var page = NewPage("Call settings", true);
        Heading(page, "For you", true);
        // These entries show their explanations. The key entries below show only their labels.
        AddEntry(page, Core.ModConfig.CallVolume, true);
        AddEntry(page, Core.ModConfig.OutsideCallVolume, true);
        AddEntry(page, Core.ModConfig.CallMicBoost, true);
        AddEntry(page, Core.ModConfig.ShowCallPanel, true);
        AddEntry(page, Core.ModConfig.CallPanelCorner, true);
        AddEntry(page, Core.ModConfig.RingSound, true);
        Heading(page, "Keys");
        AddEntry(page, Core.ModConfig.CallAnswerKey);
        AddEntry(page, Core.ModConfig.CallDeclineKey);
        AddEntry(page, Core.ModConfig.CallLeaveKey);
        AddEntry(page, Core.ModConfig.CallTalkOutKey, true);
        // Lobby-wide call rules are the host's to set.
        if (Hosting)
        {
            Heading(page, "Your lobby's calls");
            AddEntry(page, Core.ModConfig.AllowCallRequests, true);
            AddEntry(page, Core.ModConfig.CallMaxMinutes, true);
            AddEntry(page, Core.ModConfig.CallWaitMinutes, true);
        }

        Text(page, C(Grey, L.T("Calls: only the people on them hear each other, anywhere on the map. Players without LateJoinPlus can't join one.")), 0.42f, 8f);
        return page;
    }

    private static REPOPopupPage BuildHistory()
    {
        // History needs the hub.
        if (!Moderation.Hub.Enabled) return null;
        _live = true;
        var page = NewPage("History");
        // The Imported filter is offered only when there are imported entries.
        var imported = HistoryList().Any(x => x.Kind == Moderation.HistoryKind.Imported);
        var filters = imported
            ? new[] { "All", "Removals", "Moderators", "Notes", "Calls", "Lobby Guard", "Imported" }
            : new[] { "All", "Removals", "Moderators", "Notes", "Calls", "Lobby Guard" };
        // A remembered filter that isn't offered falls back to All.
        if (!filters.Contains(_historyFilter)) _historyFilter = "All";

        page.AddElementToScrollView(sv => Choice(sv, "Show", "", filters, _historyFilter, v =>
        {
            _historyFilter = v;
            // A new filter or search starts the list on its first page.
            PageOf["history"] = 0;
            Refresh();
        }).rectTransform);
        page.AddElementToScrollView(sv => MenuAPI.CreateREPOInputField(L.T("Search"), v =>
        {
            _historySearch = (v ?? "").Trim();
            PageOf["history"] = 0;
            Refresh();
        }, sv, default, true, L.T("name or Steam ID"), _historySearch).rectTransform);

        // Newest first, filtered, then searched, and capped at 600 entries.
        var entries = HistoryList().AsEnumerable().Reverse()
            .Where(e => _historyFilter == "All" || e.Group() == _historyFilter)
            .Where(e => Matches(e, _historySearch))
            .Take(600)
            .ToList();
        if (entries.Count == 0)
        {
            Text(page, C(Grey, L.T("Nothing here yet.")), 0.6f, 10f);
        }
        else
        {
            Button(page, C(Grey, L.T("Export to a text file")), () =>
            {
                try
                {
                    // The export takes the same filter and search but not the 600 cap.
                    var path = Moderation.History.Export(Moderation.History.Visible(Hosting || !InGame)
                        .Where(x => _historyFilter == "All" || x.Group() == _historyFilter)
                        .Where(x => Matches(x, _historySearch)));
                    StatusOverlay.ShowNotice(L.F("Saved: {0} (in Settings > Private files).", System.IO.Path.GetFileName(path)), 7f);
                }
                catch (Exception e)
                {
                    StatusOverlay.ShowNotice(L.F("Couldn't save the history: {0}", e.Message), 6f);
                }
            });
        }

        foreach (var entry in Paged(page, "history", entries, 12))
        {
            var by = string.IsNullOrEmpty(entry.By) ? "" : C(Grey, " " + L.F("by {0}", Guard.Guard.Trim(entry.By)));
            // Imported entries show their detail, cleaned and shortened, in place of a player
            // name.
            var target = entry.Kind == Moderation.HistoryKind.Imported
                ? Moderation.Notes.Clean(entry.Detail, 46)
                : L.Remote(Guard.Guard.Trim(entry.Target));
            var title = entry.Kind == Moderation.HistoryKind.Imported ? L.T("Imported") : L.T(entry.Title());
            // Each row opens the entry's detail page, so Back returns to the list on the same
            // page.
            Row(page, Small(C(Grey, Moderation.Store.When(entry.Time)) + " ") + C(entry.Colour(), title) + " " + target + Small(by),
                () => Push(() => BuildHistoryEntry(entry)));
        }

        return page;
    }

    private static bool Matches(Moderation.HistoryEntry e, string search)
    {
        // An empty search matches everything. Otherwise it is a case-insensitive substring match
        // on player, actor and detail, or an exact Steam ID.
        if (search.Length == 0) return true;
        return (e.Target ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
            || (e.By ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
            || (e.Detail ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
            || e.TargetSteamId == search;
    }

    private static REPOPopupPage BuildHistoryEntry(Moderation.HistoryEntry e)
    {
        var page = NewPage("History", true);
        Heading(page, C(e.Colour(), L.T(e.Title())), true);
        Text(page, C(Grey, L.T("When:") + " ") + Moderation.Store.When(e.Time), 0.55f);
        if (!string.IsNullOrEmpty(e.Target))
            Text(page, C(Grey, L.T("Player:") + " ") + L.Remote(Guard.Guard.Trim(e.Target)), 0.55f);
        if (Guard.Guard.IsSteamId(e.TargetSteamId))
            Text(page, C(Grey, L.T("Steam ID:") + " ") + e.TargetSteamId, 0.52f);
        if (!string.IsNullOrEmpty(e.By))
            Text(page, C(Grey, L.T("By:") + " ") + Guard.Guard.Trim(e.By), 0.55f);
        if (!string.IsNullOrEmpty(e.Detail))
            Text(page, L.Remote(e.Detail), 0.55f);

        // Blocking from history needs a valid Steam ID and the Block List right, and only applies
        // to someone not already blocked and not in the room.
        if (Guard.Guard.IsSteamId(e.TargetSteamId) && May(Moderation.Caps.BlockList)
            && !Guard.Guard.OnBlockList(e.TargetSteamId) && !IsInRoom(e.TargetSteamId))
        {
            Heading(page, "Block");
            Button(page, L.T("Add to Block List"), () =>
                Confirm(L.F("Block {0}?", e.Target), L.T("They're kept out of all your lobbies for good (until you unblock them)."),
                    () => Done(Moderation.Hub.BlockId(e.TargetSteamId, e.Target, 0, out var message), message)));
        }

        return page;
    }

    private static bool IsInRoom(string steamId) =>
        PhotonNetwork.InRoom && PhotonNetwork.PlayerList.Any(p => Guard.Guard.SteamIdOf(p.ActorNumber) == steamId);

    private static REPOPopupPage BuildBlockList()
    {
        var page = NewPage("Block List");
        // Moderators see and change the host's list, which is fetched again here. The page is live
        // so it redraws when the copy arrives.
        var hostList = ModView;
        if (hostList)
        {
            _live = true;
            Moderation.Hub.RefreshBlocks();
        }

        Text(page, C(Grey, hostList
            ? L.T("This is the host's Block List: it's the one that counts in their lobby, and changes you make here go to it. Your own list is used when you host.")
            : L.T("Removed the moment they join your lobbies. Click a name to unblock.")), 0.45f);

        page.AddElementToScrollView(sv => MenuAPI.CreateREPOInputField(L.T("Add Steam ID"), v =>
        {
            // Empty input is ignored. The hub checks the ID and reports why in the message.
            var typed = (v ?? "").Trim();
            if (typed.Length == 0) return;
            var ok = Moderation.Hub.BlockId(typed, null, 0, out var message);
            StatusOverlay.ShowNotice(L.Remote(message), 4f);
            if (ok) Refresh();
        }, sv, default, true, L.T("17-digit Steam ID"), "").rectTransform);

        // Each row holds a Steam ID, a name (null if unknown) and an end time, where 0 means for
        // good.
        List<(string Id, string Name, long Until)> rows = hostList
            ? Moderation.Hub.BlocksCopy
                .Select(b => (b.Item1, string.IsNullOrEmpty(b.Item2) ? null : b.Item2, b.Item3))
                .ToList()
            : Guard.Guard.BlockList
                .Select(blocked => (blocked, Guard.Guard.NameOf(blocked), Moderation.BlockExpiry.Until(blocked)))
                .ToList();

        Heading(page, L.F("{0} blocked", rows.Count));
        if (rows.Count == 0) Text(page, C(Grey, L.T("Nobody is blocked.")));
        // Rows without a name sort by their ID with a tilde prefix.
        foreach (var row in Paged(page, "blocks", rows.OrderBy(r => r.Name ?? "~" + r.Id).ToList(), 10))
        {
            var id = row.Id;
            // A missing name, or one equal to the ID, shows as Unknown.
            var who = string.IsNullOrWhiteSpace(row.Name) || row.Name == row.Id ? L.T("Unknown") : row.Name;
            var ends = row.Until > 0L ? Ends(row.Until) : L.T("for good");
            Row(page, Guard.Guard.Trim(who) + "  " + Small(C(Grey, id + "  " + ends)), () =>
                Confirm(L.F("Unblock {0}?", who), L.T("They can join your lobbies again."), () =>
                {
                    Moderation.Hub.Unblock(id);
                    Refresh();
                }));
        }

        return page;
    }

    /// <summary>Shows one page of the items, with a page picker when there's more than one.</summary>
    private static List<T> Paged<T>(REPOPopupPage page, string key, List<T> items, int perPage)
    {
        // Example: 25 items at 10 per page make 3 pages, and a stored index of 5 is clamped to 2,
        // so a shrinking list never lands on an empty page.
        var pages = Math.Max(1, (items.Count + perPage - 1) / perPage);
        PageOf.TryGetValue(key, out var at);
        at = Mathf.Clamp(at, 0, pages - 1);
        PageOf[key] = at;
        // The page slider appears only when there is more than one page.
        if (pages > 1)
        {
            var options = Enumerable.Range(1, pages).Select(n => L.F("{0} of {1}", n, pages)).ToArray();
            page.AddElementToScrollView(sv => MenuAPI.CreateREPOSlider(L.T("Page"), "", (string v) =>
            {
                // An unknown value picks the first page.
                PageOf[key] = Math.Max(0, Array.IndexOf(options, v));
                Refresh();
            }, sv, options, options[at]).rectTransform);
        }

        // Example: page index 2 at 10 per page gives items 20 to 29.
        return items.Skip(at * perPage).Take(perPage).ToList();
    }

    private static string Ends(long until)
    {
        // Example: 26 hours left shows "ends in 2 days". An expiry already past counts as less
        // than an hour.
        var left = DateTimeOffset.FromUnixTimeSeconds(until) - DateTimeOffset.UtcNow;
        if (left.TotalHours < 1d) return L.T("ends soon");
        if (left.TotalDays < 1d) return L.F("ends in {0} h", (int)Math.Ceiling(left.TotalHours));
        return L.F("ends in {0} days", (int)Math.Ceiling(left.TotalDays));
    }

    private static void AddWhoCanJoin(REPOPopupPage page)
    {
        var isPrivate = Lobby.LobbyGate.IsPrivateLobby();
        // A private lobby can't be opened to everyone, so Everyone isn't offered.
        var options = isPrivate
            ? new[] { "Friends only", "Invites only", "Nobody" }
            : new[] { "Everyone", "Friends only", "Invites only", "Nobody" };
        // A private lobby with an open setting shows as Friends only.
        var current = Lobby.LobbyAccess.Current == Lobby.Access.Closed ? "Nobody"
            : Lobby.LobbyAccess.Current == Lobby.Access.Invites ? "Invites only"
            : Lobby.LobbyAccess.Current == Lobby.Access.Friends || isPrivate ? "Friends only"
            : "Everyone";
        var note = current == "Nobody" ? "Nobody new can join, not even friends."
            : current == "Invites only" ? "Only players you invite, friends too; hidden from the server list."
            : current == "Friends only"
                ? isPrivate ? "Private game: friends and invites only." : "Friends and invites only; hidden from the server list."
                : "Anyone can join; listed in the server list.";
        page.AddElementToScrollView(sv => Choice(sv, "Who Can Join", note, options, current, v =>
        {
            // The English option is mapped back to the access level, then the page refreshes to
            // update its note and status.
            Lobby.LobbyAccess.Set(v == "Nobody" ? Lobby.Access.Closed
                : v == "Invites only" ? Lobby.Access.Invites
                : v == "Friends only" ? Lobby.Access.Friends
                : Lobby.Access.Open);
            Later(Refresh);
        }).rectTransform);
    }

    private static REPOPopupPage BuildSettings()
    {
        var page = NewPage("Settings");
        // The language and keys come first, outside the section list.
        AddLanguagePicker(page);
        AddEntry(page, Core.ModConfig.MenuKey, true);
        AddEntry(page, Core.ModConfig.AdminKey, true);
        AddEntry(page, Core.ModConfig.ShowMenuKeyHint, true);
        Text(page, C(Grey, L.T("Every setting, grouped. Changes apply and save at once.")), 0.52f);
        foreach (var (section, heading) in Sections)
        {
            // Sections with no entries in the config aren't listed.
            if (Entries(section).Count == 0) continue;
            Row(page, L.T(section) + "  " + Small(C(Grey, L.T(heading))), () => Push(() => BuildSection(section, heading)));
        }

        if (Moderation.Hub.Enabled)
        {
            Heading(page, "Private files");
            Text(page, C(Grey, L.T("Moderator keys, history and notes are kept outside the mod profile, so sharing a profile never shares them:")), 0.5f);
            // The folder path is shown as text only.
            Text(page, C(Grey, Moderation.Store.Folder), 0.45f);
        }

        return page;
    }

    /// <summary>The menu language; changing it reopens the menu on the same tab.</summary>
    private static void AddLanguagePicker(REPOPopupPage page)
    {
        // Nothing is shown if the language setting doesn't exist.
        if (L.Setting == null) return;
        var codes = L.Languages.Select(l => l.Item1).ToArray();
        // Only the "auto" entry's name is translated. The other names are shown as given.
        var names = L.Languages.Select(l => l.Item1 == "auto" ? L.T(l.Item2) : l.Item2).ToArray();
        var at = Math.Max(0, Array.IndexOf(codes, L.Setting.Value));
        page.AddElementToScrollView(sv => FitHint(MenuAPI.CreateREPOSlider(L.T("Language"), L.T("For LateJoinPlus's menu and panels."), (string v) =>
        {
            var i = Array.IndexOf(names, v);
            // Picking the language already set does nothing.
            if (i < 0 || codes[i] == L.Setting.Value) return;
            L.Setting.Value = codes[i];
            var tab = _tab;
            // Reopens the whole menu on the same tab on the next frame, so every label is rebuilt
            // in the new language.
            Later(() => OpenAt(tab, null));
        }, sv, names, names[at])).rectTransform);
    }

    private static REPOPopupPage BuildSection(string section, string heading)
    {
        var page = NewPage(section, true);
        Heading(page, heading, true);
        // The Display section lists the language, keys and hint first. They are then skipped in
        // the rest, so nothing appears twice.
        var first = section == "Display"
            ? new ConfigEntryBase[] { L.Setting, Core.ModConfig.MenuKey, Core.ModConfig.AdminKey, Core.ModConfig.ShowMenuKeyHint }
            : new ConfigEntryBase[0];
        foreach (var entry in first.Concat(Entries(section).Where(e => !first.Contains(e))))
            AddEntry(page, entry, true);
        return page;
    }

    /// <summary>
    /// Every entry of the section, in the config file's order, except the relay address.
    /// </summary>
    private static List<ConfigEntryBase> Entries(string section) =>
        _config.Select(kv => kv.Value)
            .Where(e => e.Definition.Section == section && e != Core.ModConfig.ReportsRelayUrl)
            .ToList();

    /// <summary>A control for one config entry, by its type: toggle, slider, text, key or choice.</summary>
    private static void AddEntry(REPOPopupPage page, ConfigEntryBase entry, bool explain = false, bool quiet = false)
    {
        if (entry == null) return;
        // The language entry gets its own picker rather than a generic control.
        if (entry == L.Setting)
        {
            AddLanguagePicker(page);
            return;
        }

        // The label comes from the entry's key. Example: "MaxCallMinutes" reads as "Max Call
        // Minutes".
        var label = L.T(Label(entry.Definition.Key));
        var description = quiet ? "" : L.T(Hint(entry));
        // The hint is shown as separate text only for toggles. Sliders carry the description
        // themselves.
        var shownHint = explain && !quiet ? description : "";

        switch (entry)
        {
            case ConfigEntry<bool> flag:
                Toggle(page, flag, label);
                if (shownHint.Length > 0) Text(page, C(Grey, shownHint), 0.42f);
                return;

            case ConfigEntry<int> number:
            {
                // The range comes from the entry's acceptable values. Without one it is 0 to the
                // larger of 100 and twice the value. Example: a value of 150 gives 0 to 300.
                var range = entry.Description?.AcceptableValues as AcceptableValueRange<int>;
                var min = range != null ? range.MinValue : 0;
                var max = range != null ? range.MaxValue : Math.Max(100, number.Value * 2);
                page.AddElementToScrollView(sv =>
                {
                    REPOSlider slider = null;
                    slider = MenuAPI.CreateREPOSlider(label, description, (int v) =>
                    {
                        var was = number.Value;
                        // A jump straight from one end to the other is undone.
                        if (max - min > 1 && ((was == max && v == min) || (was == min && v == max)))
                        {
                            // The reset runs on the slider's own coroutine, a frame later, after
                            // the slider has finished its own update.
                            if (slider != null) slider.StartCoroutine(SetNextFrame(slider, was));
                            return;
                        }

                        number.Value = v;
                    }, sv, default, min, max, number.Value);
                    return FitHint(slider).rectTransform;
                });
                return;
            }

            case ConfigEntry<float> fraction:
            {
                var range = entry.Description?.AcceptableValues as AcceptableValueRange<float>;
                var min = range != null ? range.MinValue : 0f;
                // Without a range, floats run from 0 to the larger of 1 and twice the value.
                var max = range != null ? range.MaxValue : Math.Max(1f, fraction.Value * 2f);
                page.AddElementToScrollView(sv => FitHint(MenuAPI.CreateREPOSlider(label, description,
                    (float v) => fraction.Value = v, sv, default, min, max, 2, fraction.Value)).rectTransform);
                return;
            }

            case ConfigEntry<string> textEntry:
                // A null value is stored as empty text.
                page.AddElementToScrollView(sv => MenuAPI.CreateREPOInputField(label,
                    v => textEntry.Value = v ?? "", sv, default, true, "", textEntry.Value).rectTransform);
                return;

            case ConfigEntry<KeyCode> key:
            {
                // The current key is added if it isn't among the choices, so the slider can show
                // it.
                var keys = KeyChoices.Contains(key.Value.ToString())
                    ? KeyChoices
                    : KeyChoices.Concat(new[] { key.Value.ToString() }).ToArray();
                page.AddElementToScrollView(sv => FitHint(MenuAPI.CreateREPOSlider(label, description,
                    (string v) => key.Value = (KeyCode)Enum.Parse(typeof(KeyCode), v), sv, keys, key.Value.ToString())).rectTransform);
                return;
            }

            default:
            {
                // Other types get a control only if they are enums; anything else is skipped.
                if (!entry.SettingType.IsEnum) return;
                // Enum names are spaced for display, and the spaces are removed again before
                // parsing. Example: "TopLeft" shows as "Top Left".
                var options = Enum.GetNames(entry.SettingType).Select(Label).ToArray();
                page.AddElementToScrollView(sv => Choice(sv, label, description, options, Label(entry.BoxedValue.ToString()),
                    v => entry.BoxedValue = Enum.Parse(entry.SettingType, v.Replace(" ", ""))).rectTransform);
                return;
            }
        }
    }

    /// <summary>The short hint for an entry: our own, or the first sentence of its description.</summary>
    private static string Hint(ConfigEntryBase entry)
    {
        // Looks up "Section/Key" first, then the bare key, so shared key names like Enabled can
        // have a hint per section.
        if (Hints.TryGetValue(entry.Definition.Section + "/" + entry.Definition.Key, out var hint)
            || Hints.TryGetValue(entry.Definition.Key, out hint))
            return hint;

        // Otherwise the first sentence of the description is used, if 48 characters or shorter.
        var text = Short(entry.Description?.Description ?? "");
        if (text.Length <= 48) return text;
        // Example: an 80-character sentence with a space at index 40 is cut to 40 characters plus
        // an ellipsis. Without a space past index 20 it is cut at 46.
        var cut = text.LastIndexOf(' ', 46);
        return text.Substring(0, cut > 20 ? cut : 46) + "…";
    }

    private static IEnumerator SetNextFrame(REPOSlider slider, int value)
    {
        // Waits one frame, so the slider's own change has finished before it is set back.
        yield return null;
        if (slider != null) slider.SetValue(value, false);
    }

    /// <summary>"MaxCallMinutes" reads as "Max Call Minutes"; a trailing " Percent" is dropped.</summary>
    private static string Label(string key)
    {
        // Spaces go between a lower-case and an upper-case letter, and between an acronym and the
        // next word. Example: "RevealSteamIds" gives "Reveal Steam Ids".
        var spaced = Regex.Replace(key, "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        // Example: "CallVolumePercent" gives "Call Volume".
        if (!spaced.EndsWith(" Percent", StringComparison.Ordinal)) return spaced;
        return spaced.Substring(0, spaced.Length - " Percent".Length);
    }

    private static string Short(string description)
    {
        // Cuts after the first ". ". With none found, or one at the very start, the whole text is
        // kept. Example: "Foo. Bar" gives "Foo.".
        var end = description.IndexOf(". ", StringComparison.Ordinal);
        if (end <= 0) return description;
        return description.Substring(0, end + 1);
    }

    /// <summary>
    /// Keys are "Section/Key" or a bare key. An empty hint means the entry shows no description.
    /// </summary>
    private static readonly Dictionary<string, string> Hints = new Dictionary<string, string>
    {
        { "Late Join/Enabled", "Let players join after the run starts." },
        { "Truck", "Allow joining in the truck." },
        { "Shop", "Allow joining in the shop." },
        { "Level", "Allow joining in the middle of a level." },
        { "JoinSpawn", "Where joiners appear." },
        { "RevealMapForJoiners", "Fill in explored rooms on joiners' maps." },
        { "SlotsForJoinersWithoutMod", "Inventory slots for joiners without mods." },
        { "TruckHealBackup", "Heal players the truck missed at the end of a level." },
        { "Bug reports/Enabled", "Show Send a bug report on the Overview page." },
        { "OfferAfterError", "After an LJ+ error, suggest sending a report (once per session)." },
        { "OtherLateJoinMods", "Switch off other late-join mods." },
        { "Map Sync/Enabled", "Send explored rooms to LJ+ joiners." },
        { "RevealAllRoomsWhenHostHasNoMod", "Whole map when the host can't send it." },
        { "Lobby Guard/Enabled", "Block lobby-wrecking cheats and blocked players." },
        { "BlockHostHijack", "Stop players stealing host." },
        { "VoiceGuard", "Block voice takeovers and voice spam." },
        { "RevealSteamIds", "Record each player's real Steam ID (always on while you have moderators)." },
        { "AutoBan", "Ban blocked players when they join (host)." },
        { "AutoAddToBlockList", "Block players caught attacking the lobby." },
        { "BlockedSteamIds", "Steam IDs to block, comma-separated." },
        { "EnforceHeuristics", "Also block on suspicion alone (riskier)." },
        { "FloodMessagesPerSecond", "Messages a second that count as a flood." },
        { "GhostSeconds", "Seconds without a character = ghost." },
        { "LockGameTools", "Switch off others' GameTools (if you don't have it)." },
        { "OnlyStaffStart", "Only you and picked moderators start the truck, checkout and extraction button." },
        { "ShowJoinStatus", "Joiners' progress, bottom-left." },
        { "LoadingScreenPlayers", "Players panel on loading screens." },
        { "ShowModeratorActions", "Pop-ups when moderators act." },
        { "ShowStatus", "Player count and lobby state, bottom-left." },
        { "MissingRoomWarning", "Tell you when a host's late join missed rooms." },
        { "InviteButton", "INVITE button in the pause menu." },
        { "MenuKey", "Key that opens the LJ+ menu." },
        { "AdminKey", "Key that opens the Admin page." },
        { "ModeratorSpawnMax", "Most things a moderator spawns at once." },
        { "ModeratorsMayChangeLevel", "Moderators with Admin may change the level." },
        { "ShowMenuKeyHint", "LJ+ and the menu key, bottom-left." },
        { "CallVolumePercent", "How loud your call is." },
        { "OutsideCallVolume", "Others' volume while you're on a call." },
        { "CallMicBoost", "How loud you are on your call." },
        { "ShowCallPanel", "Show who's on your call." },
        { "CallPanelCorner", "Where the call panel sits." },
        { "RingSound", "Sound when someone rings you." },
        { "AnswerKey", "" },
        { "DeclineKey", "" },
        { "LeaveKey", "" },
        { "TalkToEveryoneHoldKey", "Hold on a call to talk to everyone." },
        { "AllowCallRequests", "Players may ask you for a call." },
        { "MaxCallMinutes", "Longest moderator call (0 = no limit)." },
        { "MinutesBetweenCalls", "Wait between moderator calls (0 = none)." },
        { "StartCountdownSeconds", "Seconds from Start to the run (0 = none)." },
        { "ShowNameColors", "Show the name colours the host picked." },
        { "WarnSlowPlayersSeconds", "Loading wait before you're told who's slow." },
        { "ContinueStuckLevelChangeSeconds", "Go on without a frozen player after this." },
        { "HighlightLateJoinPlusLobbies", "LJ+ lobbies first in the server list." },
        { "MaxPlayersEnabled", "Use LateJoinPlus's player limit." },
        { "MaxPlayers", "Max players, applied live (host)." },
        { "DebugLogging", "Log every step, for bug reports." },
    };

    /// <summary>
    /// Every name must be a KeyCode name for Enum.Parse. "None" switches a key off, and MenuKeyTick
    /// never tests it.
    /// </summary>
    private static readonly string[] KeyChoices =
    {
        "None", "CapsLock", "Mouse3", "Mouse4", "Mouse5", "C", "U", "I", "O", "P", "Y", "N", "J", "K", "L", "G", "H",
        "X", "Z", "R", "LeftAlt", "End", "Home", "Insert", "Delete", "PageUp", "PageDown", "Backspace",
        "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12",
    };
}
