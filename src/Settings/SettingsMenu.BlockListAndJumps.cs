/*
 * Builds part of the lobby settings popup: a Block List page, a paging helper, a Who Can Join
 * chooser and a grid of section jump tabs above the settings list. The Block List reads the host's
 * entries through Hub when ModView is set and the local Guard list otherwise, and both sources
 * feed one row loop. The tabs are measured and laid out once, then a per-frame coroutine keeps the
 * highlighted tab in step with scrolling. Clicking a tab starts CorrectSettingsJump, which drives
 * the scroller and handle through reflected MenuScrollBox fields until the heading's top meets the
 * mask's top. A ticket counter lets a newer jump cancel an older one, and a pin keeps a
 * short-stopped jump's tab lit until the user scrolls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Lobby;
using LateJoinPlus.Menu;
using LateJoinPlus.Moderation;
using MenuLib;
using MenuLib.MonoBehaviors;
using MenuLib.Structs;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace LateJoinPlus.Settings
{
    // The lobby's settings node: mod options, globally applied Block List, and Region.
    internal static partial class SettingsMenu
    {
        private static bool IsInRoom(string steamId)
        {
            // Outside a Photon room this is false without scanning; inside, it is true when any
            // player's actor number maps through Guard.SteamIdOf to the given id.
            return PhotonNetwork.InRoom && PhotonNetwork.PlayerList.Any(p => Guard.Guard.SteamIdOf(p.ActorNumber) == steamId);
        }

        private static REPOPopupPage BuildBlockList()
        {
            var p = NewPage("Block List");
            // In ModView the rows below come from Hub.BlocksCopy, so the flag is set and Hub is
            // asked to refresh its blocks before the page reads them.
            if (ModView) { _live = true; Hub.RefreshBlocks(); }
            Text(p, C(Grey, ModView
                ? L.T("This is the host's Block List: it's the one that counts in their lobby, and changes you make here go to it. Your own list is used when you host.")
                : L.T("Removed the moment they join your lobbies. Click a name to unblock.")), scale: 0.45f);
            p.AddElementToScrollView(s => OwnElement(MenuAPI.CreateREPOInputField(L.T("Add Steam ID"),
                v =>
                {
                    // Null input becomes an empty string, and empty or whitespace-only input
                    // returns without calling Hub at all.
                    var id = (v ?? "").Trim();
                    if (id.Length == 0) return;
                    string error;
                    // The notice is shown whether or not the id was added, with the returned error
                    // text passed through L.Remote; only a successful add rebuilds the page.
                    var added = Hub.BlockId(id, null, 0, out error);
                    StatusOverlay.ShowNotice(L.Remote(error), 4f);
                    if (added) Refresh();
                }, s, Vector2.zero, true, L.T("17-digit Steam ID"))).rectTransform);
            // Both branches build the same (Id, Name, Until) tuple shape so one loop can render
            // either source; empty host-side names become null so they sort by id like unknown
            // local names.
            var rows = ModView
                ? Hub.BlocksCopy.Select(b => (b.Id, Name: string.IsNullOrEmpty(b.Name) ? null : b.Name, b.Until)).ToList()
                : Guard.Guard.BlockList.Select(id => (Id: id, Name: Guard.Guard.NameOf(id), Until: BlockExpiry.Until(id))).ToList();
            Heading(p, L.F("{0} blocked", rows.Count));
            if (rows.Count == 0) Text(p, C(Grey, L.T("Nobody is blocked. Add a Steam ID above or block someone from Players.")), scale: 0.6f);
            // Alphabetical, by NAME when one is known (the id when not) - a pile of
            // numbers isn't something anyone can scan - both sides the same way.
            foreach (var (id, nm, until) in Paged(p, "blocks",
                rows.OrderBy(r => r.Name ?? "~" + r.Id).ToList(), 10))
            {
                // A name that is blank or identical to the id itself is shown as Unknown instead
                // of repeating the number.
                var who = string.IsNullOrWhiteSpace(nm) || nm == id ? L.T("Unknown") : nm;
                // Until is read as Unix seconds by Ends; zero or a negative value means the block
                // has no end and reads "for good".
                var when = until > 0 ? Ends(until) : L.T("for good");
                // Clicking a row only opens a confirmation; Hub.Unblock runs and the page rebuilds
                // when that is accepted.
                Row(p, Guard.Guard.Trim(who) + " " + Small(LocalTags(id)) + "  " + Small(C(Grey, id + "  " + when)),                    () => Confirm(L.F("Unblock {0}?", who), L.T("They can join your lobbies again."), () => { Hub.Unblock(id); Refresh(); }));
            }
            return p;
        }

        // a long list, a few pages a time - a page of Back/Next per section was too
        // many clicks to read through anything.
        private static List<T> Paged<T>(REPOPopupPage page, string key, List<T> items, int perPage)
        {
            // Ceiling division with a floor of one page, so an empty list still has page 0 to
            // clamp to; for example 23 items at 10 per page give (23 + 9) / 10 = 3 pages.
            var pages = Math.Max(1, (items.Count + perPage - 1) / perPage);
            // A key seen for the first time leaves the index at 0.
            int at; PageOf.TryGetValue(key, out at);
            // The stored index is clamped and written back, so if an unblock shrinks the list from
            // 3 pages to 2 while page index 2 is shown, the last remaining page appears and is
            // remembered.
            at = Mathf.Clamp(at, 0, pages - 1);
            PageOf[key] = at;
            if (pages > 1)
            {
                // Page labels read like "1 of 3"; the slider callback finds the chosen label with
                // IndexOf, and an unmatched label gives -1, which Math.Max turns into page 0.
                var options = Enumerable.Range(1, pages).Select(n => L.F("{0} of {1}", n, pages)).ToArray();
                page.AddElementToScrollView(s => OwnElement(MenuAPI.CreateREPOSlider(L.T("Page"), "",
                    v => { PageOf[key] = Math.Max(0, Array.IndexOf(options, v)); Refresh(); }, s, options, options[at])).rectTransform);
            }
            // Returns only the current slice; with index 2, 10 per page and 23 items that is items
            // 20 to 22.
            return items.Skip(at * perPage).Take(perPage).ToList();
        }

        private static string Ends(long until)
        {
            // Time left until the Unix-second expiry. Under an hour, including an expiry already
            // past, reads "ends soon"; under a day rounds hours up, so 90 minutes gives 2 h;
            // otherwise days round up, so 36 hours gives 2 days.
            var left = DateTimeOffset.FromUnixTimeSeconds(until) - DateTimeOffset.UtcNow;
            return left.TotalHours < 1 ? L.T("ends soon") : left.TotalDays < 1
                ? L.F("ends in {0} h", (int)Math.Ceiling(left.TotalHours))
                : L.F("ends in {0} days", (int)Math.Ceiling(left.TotalDays));
        }
        private static void AddWhoCanJoin(REPOPopupPage page)
        {
            // "Everyone" is unreachable in a private game, so offer one fewer step
            // there rather than a choice that silently does something else.
            var priv = LobbyGate.IsPrivateLobby();
            var options = priv ? new[] { "Friends only", "Invites only", "Nobody" }
                               : new[] { "Everyone", "Friends only", "Invites only", "Nobody" };
            // In a private game an open setting shows as "Friends only", which is
            // what such a lobby actually allows.
            var current = LobbyAccess.Current == Access.Closed ? "Nobody"
                        : LobbyAccess.Current == Access.Invites ? "Invites only"
                        : LobbyAccess.Current == Access.Friends || priv ? "Friends only" : "Everyone";
            // The note text follows the displayed choice, so a private game with an open setting
            // gets the private Friends-only wording.
            var note = current == "Nobody" ? "Nobody new can join, not even friends."
                     : current == "Invites only" ? "Only players you invite, friends too; hidden from the server list."
                     : current == "Friends only" ? (priv ? "Private game: friends and invites only." : "Friends and invites only; hidden from the server list.")
                     : "Anyone can join; listed in the server list.";
            page.AddElementToScrollView(s => Choice(s, "Who Can Join", note, options, current, v =>
            {
                // Any value not matched here falls through to Everyone.
                LobbyAccess.Set(v == "Nobody" ? Access.Closed : v == "Invites only" ? Access.Invites : v == "Friends only" ? Access.Friends : Access.Everyone);
                // The page rebuild goes through Later instead of running inside the choice's own
                // callback.
                Later(Refresh);
            }).rectTransform);
        }

        private static void AddSettingsJumps(REPOPopupPage page)
        {
            // Only sections that currently have at least one entry get a tab, kept in Sections
            // order; the tracker and jumps index this same array.
            _settingsJumpSections = Sections
                .Where(s => Entries(s.Label).Count > 0)
                .Select(s => s.Label)
                .ToArray();
            // With no sections there is no tab block, no padding change and no tracking coroutine.
            if (_settingsJumpSections.Length == 0) return;
            var mask = page.maskRectTransform;
            // Layout is forced first so the mask rect and scrollbar corners measured below match
            // the current frame.
            Canvas.ForceUpdateCanvases();
            var corners = new Vector3[4];
            float sideInset = 4f;
            float left = mask.rect.xMin + sideInset;
            float right = mask.rect.xMax - sideInset;
            page.scrollBarRectTransform.GetWorldCorners(corners);
            // The usable width runs from the left inset to whichever comes first, the right inset
            // or 4 px before the scrollbar's bottom-left corner in mask space, so tiles never
            // overlap the scrollbar.
            float width = Mathf.Min(right, mask.InverseTransformPoint(corners[0]).x - 4f) - left;
            // The block is parented to the page rect rather than to the scrolled content, and the
            // mask padding added later keeps the list from scrolling under it.
            _settingsTabBlock = new GameObject("LJ+ settings tabs", typeof(RectTransform)).transform
                as RectTransform;
            _settingsTabBlock.SetParent(page.rectTransform, false);
            // Anchors and pivot sit at the bottom-left, which is the corner later placed through a
            // world position.
            _settingsTabBlock.anchorMin = _settingsTabBlock.anchorMax = _settingsTabBlock.pivot = Vector2.zero;
            const float gap = 2f;
            foreach (var name in _settingsJumpSections)
            {
                var destination = name;
                var button = OwnElement(MenuAPI.CreateREPOButton(L.T(name),
                    () => JumpToSection(page, destination), _settingsTabBlock));
                button.rectTransform.localScale = Vector3.one;
                // Their generated size is too small for the shared menu font; overflow
                // happens after the width/height work below has fitted the text.
                button.menuButton.resizeButton = false;
                button.menuButton.middleAutoResize = false;
                button.menuButton.customHoverArea = true;
                button.menuButton.customColors = true;
                button.menuButton.colorHover = new Color(1f, 0.94f, 0.73f);
                button.menuButton.colorClick = new Color(1f, 0.72f, 0.2f);
                var text = button.labelTMP;
                // Auto-sizing and wrapping are off so the fitting loop measures each label as a
                // single line at one fixed size.
                text.enableAutoSizing = false;
                text.enableWordWrapping = false;
                text.overflowMode = TMPro.TextOverflowModes.Overflow;
                text.fontStyle = TMPro.FontStyles.Normal;
                text.alignment = TMPro.TextAlignmentOptions.Midline;
                text.margin = Vector4.zero;
                text.rectTransform.anchorMin = Vector2.zero;
                text.rectTransform.anchorMax = Vector2.one;
                // A left Pivot.x would pull an overlong center-aligned line past the
                // choice's left edge; centering keeps truncation symmetric instead.
                text.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                text.rectTransform.localScale = Vector3.one;
                // A dedicated label area keeps accented glyphs clear of the top/bottom
                // strokes; font metrics matter because ascender height isn't uniform.
                text.rectTransform.sizeDelta = new Vector2(-10f, -2f);
                // With stretched anchors, the -10 by -2 size set above leaves the label 5 px in
                // from each side and 1 px from the top and bottom, centered by this zero position.
                text.rectTransform.anchoredPosition = Vector2.zero;
                // Automatic navigation lets keyboard and controller input move between the tiles
                // by their layout.
                button.GetComponent<MenuSelectableElement>().navigation = new Navigation
                { mode = Navigation.Mode.Automatic };
                // The dark background is made the first child so it draws beneath the label, and
                // it ignores raycasts so clicks still reach the button.
                var background = new GameObject("Tab background", typeof(RectTransform), typeof(Image))
                    .GetComponent<Image>();
                background.transform.SetParent(button.transform, false);
                background.transform.SetAsFirstSibling();
                background.rectTransform.anchorMin = Vector2.zero;
                background.rectTransform.anchorMax = Vector2.one;
                background.rectTransform.sizeDelta = background.rectTransform.anchoredPosition = Vector2.zero;
                background.color = new Color(0.10f, 0.12f, 0.14f, 0.95f);
                background.raycastTarget = false;
                // The marker stretches along the button's bottom edge as a 2 px underline;
                // SetSettingsSection enables it only on the active tab.
                var marker = new GameObject("Current section", typeof(RectTransform), typeof(Image))
                    .GetComponent<Image>();
                marker.transform.SetParent(button.transform, false);
                marker.rectTransform.anchorMin = Vector2.zero;
                marker.rectTransform.anchorMax = Vector2.right;
                marker.rectTransform.pivot = new Vector2(0.5f, 0f);
                marker.rectTransform.sizeDelta = new Vector2(0, 2f);
                marker.rectTransform.anchoredPosition = Vector2.zero;
                marker.color = new Color(1f, 0.85f, 0.29f);
                marker.raycastTarget = false;
                // Both dictionaries are keyed by section label and read by SetSettingsSection and
                // the sizing loop below.
                SettingsTabs[name] = button;
                SettingsTabMarks[name] = marker;
            }
            // Starts from about 56 px per tile plus gap, between 1 and 4 columns; a width of 300
            // gives 302 / 56 = 5.39, which floors to 5 and clamps to 4, while a width of 100 gives
            // 1.
            int columns = Mathf.Clamp(Mathf.FloorToInt((width + gap) / 56f), 1, 4);
            // Pick the widest uniform size that fits every label.
            float fontSize, tileWidth;
            // Each label is measured at 18 pt and the font scaled so the widest fits the tile
            // minus its 10 px inset and the tallest fits 19 px. Below 11 pt a column is dropped;
            // for example width 300 and a 120 px label give a 73.5 px tile at 4 columns (9.5 pt),
            // then 98.7 px at 3 columns (13.3 pt), which is kept.
            while (true)
            {
                tileWidth = (width - gap * (columns - 1)) / columns;
                fontSize = 18f;
                foreach (var candidate in SettingsTabs.Values)
                {
                    candidate.labelTMP.fontSize = 18f;
                    var values = candidate.labelTMP.GetPreferredValues(candidate.labelTMP.text);
                    if (values.x > 0) fontSize = Mathf.Min(fontSize, 18f * (tileWidth - 10f) / values.x);
                    if (values.y > 0) fontSize = Mathf.Min(fontSize, 18f * 19f / values.y);
                }
                if (fontSize >= 11f || columns == 1) break;
                columns--;
            }
            // The size is at least 11 and rounded down to a half point, so 13.3 becomes 13.0 and
            // 13.7 becomes 13.5.
            fontSize = Mathf.Floor(Mathf.Max(11f, fontSize) * 2f) / 2f;
            // Ceiling division for rows; each row is a 21 px tile plus 2 px gap without a trailing
            // gap, so 5 tabs in 3 columns make 2 rows and a 44 px block.
            int rows = (_settingsJumpSections.Length + columns - 1) / columns;
            _settingsTabBlock.sizeDelta = new Vector2(width, rows * 23f - gap);
            for (int index = 0; index < _settingsJumpSections.Length; index++)
            {
                var button = SettingsTabs[_settingsJumpSections[index]];
                button.overrideButtonSize = button.rectTransform.sizeDelta = new Vector2(tileWidth, 21f);
                button.rectTransform.anchorMax = button.rectTransform.anchorMin = Vector2.up;
                button.rectTransform.pivot = Vector2.up;
                // Tiles fill left to right from the top-left; index 4 in 3 columns lands in column
                // 1, row 1, at x = tileWidth + 2 and y = -23.
                button.rectTransform.anchoredPosition = new Vector2(
                    (index % columns) * (tileWidth + gap),
                    -(index / columns) * 23f);
                // Button.Awake caches an animation target before MenuPage.Awake can use
                // a replaced text rect. Exactly one source of truth remains per label.
                button.labelTMP.rectTransform.anchoredPosition = Vector2.zero;
                var center = button.labelTMP.rectTransform.localPosition;
                // The reflected text and hover positions both take the label's centered local
                // position.
                SettingsButtonTextPosition.SetValue(button.menuButton, center);
                SettingsButtonHoverPosition.SetValue(button.menuButton, center);
                var text = button.labelTMP;
                // Min, max and current size are all set to the shared value so every tab renders
                // at exactly one size.
                text.fontSizeMax = text.fontSizeMin = fontSize;
                text.fontSize = fontSize;
                var display = button.labelTMP.text;
                // Shortens until the label fits the tile minus IconGap: any trailing ellipsis is
                // stripped, one character dropped and the ellipsis re-added, so "Moderation"
                // becomes "Moderatio…", then "Moderati…", stopping at one character at the
                // shortest.
                while (display.Length > 1
                    && button.labelTMP.GetPreferredValues(display).x > tileWidth - IconGap)
                    display = display.TrimEnd('…').Substring(0, display.TrimEnd('…').Length - 1) + "…";
                button.labelTMP.text = display;
                // Glyph components under the button receive the shortened label as their template
                // too.
                foreach (var glyphs in button.GetComponentsInChildren<InputGlyphText>(true))
                    glyphs.SetTemplate(display);
                // Enlarge only the row containing several lines; keep one-line rows in
                // a vertically centered 21-pixel content row.
                {
                    // A label up to 21 px tall adds nothing to its stretched height, while a
                    // taller one grows by the excess; a measured height of 25 becomes 27 and adds
                    // 6 px.
                    float textHeight = Mathf.Ceil(button.labelTMP.GetPreferredValues(display).y) + 2f;
                    button.labelTMP.rectTransform.sizeDelta = new Vector2(-10f, Mathf.Max(21f, textHeight) - 21f);
                }
            }
            page.headerTMP.rectTransform.GetWorldCorners(corners);
            float headerBottom = mask.InverseTransformPoint(corners[0]).y;
            // The block's top sits 2 px below whichever is lower, the mask's top or the header's
            // bottom, and its bottom-left pivot is placed a block height below that.
            float blockTop = Mathf.Min(mask.rect.yMax, headerBottom) - 2f;
            _settingsTabBlock.position = mask.TransformPoint(new Vector3(
                left, blockTop - _settingsTabBlock.rect.height, 0));
            // The block hangs under the pre-tab row. Its original top edge must stay
            // visible after scrolling, without an extra gap between the rows: protect
            // the shortfall and the tabs' natural height from list scrolling instead
            // of only the shortfall.
            var padding = page.maskPadding;
            // Top padding grows by the distance from the mask's top down to the block's top, plus
            // the block's height, plus 4 px; a block starting 10 px down and 44 px tall adds 58
            // px.
            padding.top += mask.rect.yMax - blockTop + _settingsTabBlock.rect.height + 4f;
            page.maskPadding = padding;
            // Synchronously refresh the scroller's bounds against the larger padding.
            page.scrollView.UpdateElements();
            // The first tab is lit immediately, because the tracker waits one frame before its
            // first check.
            SetSettingsSection(_settingsJumpSections[0]);
            MenuManager.instance.StartCoroutine(TrackSettingsSection(page));
        }

        private static void SetSettingsSection(string section)
        {
            // An unchanged section returns early; otherwise every tab is recolored, gold for the
            // active one and grey for the rest, with its label color following colorNormal.
            if (_settingsSection == section) return;
            _settingsSection = section;
            foreach (var tab in SettingsTabs)
            {
                bool active = tab.Key == section;
                tab.Value.menuButton.colorNormal = active ? new Color(1f, 0.85f, 0.29f) : new Color(0.60f, 0.65f, 0.69f);
                tab.Value.labelTMP.color = tab.Value.menuButton.colorNormal;
                SettingsTabMarks[tab.Key].enabled = active;
            }
        }

        private static IEnumerator TrackSettingsSection(REPOPopupPage page)
        {
            var corners = new Vector3[4];
            yield return null;
            // Runs once per frame for as long as this page is still the current content and open.
            while (page == _content && IsOpen(page))
            {
                // REPO's wheel/drag code moves only the inner scroller; the handle
                // bounds are fixed. Any user movement therefore drops the jump pin.
                if (_settingsJumpPinned
                    && (page.menuScrollBox == null
                        || Mathf.Abs(page.menuScrollBox.scroller.localPosition.y - _settingsJumpPinnedY) >= 1f))
                    _settingsJumpPinned = false;
                // While a jump is running (nonzero active ticket) or a pin holds, the tracker
                // leaves the highlight alone.
                if (_settingsJumpActiveTicket == 0 && !_settingsJumpPinned)
                {
                    // The last heading whose top edge has reached the mask's top
                    // (within 2 px) marks the current section.
                    int active = 0;
                    // Later headings overwrite earlier ones, so the last qualifying heading wins;
                    // missing or destroyed headings are skipped, and if none qualifies the first
                    // section stays active.
                    for (int index = 0; index < _settingsJumpSections.Length; index++)
                    {
                        if (!SettingsHeadings.TryGetValue(_settingsJumpSections[index], out var heading)
                            || heading == null) continue;
                        heading.GetWorldCorners(corners);
                        float headingTop = page.maskRectTransform.InverseTransformPoint(corners[1]).y;
                        if (headingTop - page.maskRectTransform.rect.yMax >= -2f) active = index;
                    }
                    SetSettingsSection(_settingsJumpSections[active]);
                }
                yield return null;
            }
        }

        private static void JumpToSection(REPOPopupPage page, string section)
        {
            // A section without a registered heading does nothing, not even a highlight change.
            if (!SettingsHeadings.TryGetValue(section, out var heading) || heading == null) return;
            _settingsJumpTarget = section;
            _settingsJumpPinned = false;
            SetSettingsSection(section);
            // Every click takes a new ticket; a running correction whose ticket no longer matches
            // stops on its next check, so only the latest jump moves the list.
            _settingsJumpActiveTicket = _settingsJumpTicket = _settingsJumpTicket + 1;
            MenuManager.instance.StartCoroutine(CorrectSettingsJump(
                page, heading, _settingsJumpTicket));
        }

        // Required reflected state, made explicit instead of silently returning the
        // backing-scrollbar mapping when one of these shared client members becomes unavailable.
        private static bool SettingsUsesCustomMapping(MenuScrollBox scroll)
        {
            // Missing reflected members throw instead of quietly guessing a mapping.
            if (SettingsScrollParent == null) throw new MissingFieldException("MenuScrollBox.parentPage");
            if (SettingsCustomPages == null) throw new MissingFieldException("MenuAPI.customMenuPages");
            if (!(SettingsCustomPages.GetValue(null) is System.Collections.IDictionary customPages))
                throw new InvalidOperationException("MenuAPI.customMenuPages is not a dictionary");
            var parent = SettingsScrollParent.GetValue(scroll);
            // The scroll box counts as custom when its parent page is a key in MenuAPI's custom
            // page dictionary.
            return parent != null && customPages.Contains(parent);
        }

        private static float SettingsContentAtHandle(MenuScrollBox scroll, float handle, bool custom)
        {
            float track = scroll.scrollBarBackground.rect.height;
            // Converts a handle position to a scroller position. Custom pages offset by half the
            // handle height, others scale by 1.1; for a 200 px track, a 40 px handle and handle y
            // 80 on a custom page, (80 + 20) / 200 = 0.5, so the result is halfway between the
            // reflected start and end.
            float normalized = custom
                ? (handle + scroll.scrollHandle.sizeDelta.y / 2f) / track
                : handle / track * 1.1f;
            return Mathf.Lerp((float)SettingsScrollStart.GetValue(scroll),
                (float)SettingsScrollEnd.GetValue(scroll), normalized);
        }
        private static float SettingsPageEnd(MenuScrollBox scroll)
        {
            // The scroller position with the handle at its lowest allowed position, half its own
            // height.
            return SettingsContentAtHandle(scroll,
                scroll.scrollHandle.sizeDelta.y / 2f, SettingsUsesCustomMapping(scroll));
        }

        private static IEnumerator CorrectSettingsJump(
            REPOPopupPage page, RectTransform heading, int ticket)
        {
            var corners = new Vector3[4];
            var endOfFrame = new WaitForEndOfFrame();
            // Use the same overlay camera for both rects; this is safe with cameraless,
            // screen-space and world-space canvases.
            var canvas = page.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need a null camera for WorldToScreenPoint; other
            // render modes use the canvas's world camera.
            var drawCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            // Both stay NaN until a pass measures them, so a jump cancelled early logs NaN.
            float target = float.NaN, drift = float.NaN;
            string headingName = heading.name;
            bool finished = false;
            try
            {
                // Waiting for the end of the frame lets the click's own layout changes finish
                // before the first measurement.
                yield return endOfFrame;
                float stableSince = -1f;
                const float budget = 3f;
                float giveUp = Time.realtimeSinceStartup + budget;
                // The correction is bounded by both 400 passes and 3 seconds of real time.
                for (int pass = 0; pass < 400 && Time.realtimeSinceStartup < giveUp; pass++)
                {
                    // A closed or replaced page, a destroyed heading or a newer jump ends the
                    // coroutine quietly; the finally block still runs.
                    if (page != _content || !IsOpen(page) || heading == null || ticket != _settingsJumpTicket) yield break;
                    if (pass > 0)
                    {
                        // By the decision read below the first pass has applied a write,
                        // so this is a new wheel tick or (on the mouse-wheel lane) an
                        // arrow press: yield to the user instead of keeping them tied.
                        if (Input.mouseScrollDelta.y != 0f
                            || SemiFunc.InputMovementY() != 0f)
                        {
                            finished = true;
                            break;
                        }
                    }
                    // Read only structures filled by their normal methods, then set
                    // the scroller/handle pair once.
                    page.scrollView.UpdateElements();
                    Canvas.ForceUpdateCanvases();
                    var scroll = page.menuScrollBox;
                    page.maskRectTransform.GetWorldCorners(corners);
                    // Mask top and heading top are taken in the scroller's parent space, so their
                    // difference is how far the scroller must move; a heading 30 units below the
                    // mask top gives a target 30 above the current scroller y.
                    float maskTop = scroll.scroller.parent.InverseTransformPoint(corners[1]).y;
                    heading.GetWorldCorners(corners);
                    float headingTop = scroll.scroller.parent.InverseTransformPoint(corners[1]).y;
                    float start = (float)SettingsScrollStart.GetValue(scroll);
                    float end = (float)SettingsScrollEnd.GetValue(scroll);
                    float track = scroll.scrollBarBackground.rect.height;
                    float minHandle = scroll.scrollHandle.sizeDelta.y / 2f;
                    bool custom = SettingsUsesCustomMapping(scroll);
                    float currentY = scroll.scroller.localPosition.y;
                    float currentHandle = scroll.scrollHandle.localPosition.y;
                    float targetY = currentY + (maskTop - headingTop);
                    target = targetY;
                    // Pass 0 maps the target through the scroll range; later passes
                    // map the remaining scroller delta onto the handle.
                    float newHandle;
                    if (pass == 0)
                    {
                        // The first pass inverts SettingsContentAtHandle: the target's fraction of
                        // the start-to-end range becomes a handle position using the same custom
                        // or 1.1 mapping.
                        float normalized = Mathf.InverseLerp(start, end, targetY);
                        newHandle = custom ? normalized * track - minHandle
                                           : normalized * track / 1.1f;
                    }
                    else
                    {
                        // Later passes move relatively, by scroller units per handle unit; a range
                        // of 0 to 600 on a 200 px default track gives 3 × 1.1 = 3.3, so a 33 unit
                        // shortfall moves the handle 10.
                        float scale = (end - start) / Mathf.Max(1f, track)
                            * (custom ? 1f : 1.1f);
                        newHandle = Mathf.Abs(scale) > 0.0001f
                            ? currentHandle + (targetY - currentY) / scale : currentHandle;
                    }
                    // When the handle hits either end, the scroller is set from the clamped handle
                    // rather than the raw target so the pair stays consistent.
                    bool saturated = newHandle <= minHandle || newHandle >= track - minHandle;
                    newHandle = Mathf.Clamp(newHandle, minHandle, track - minHandle);
                    // The scroll view's normalized position is the inverse of the handle's
                    // fraction of the track.
                    page.scrollView.SetScrollPosition(
                        track > 0f ? 1f - newHandle / track : 0f);
                    // The reflected animating flag is cleared before the handle and scroller are
                    // written directly.
                    SettingsScrollAnimating.SetValue(scroll, false);
                    var position = scroll.scrollHandle.localPosition;
                    position.y = newHandle;
                    scroll.scrollHandle.localPosition = position;
                    position = scroll.scroller.localPosition;
                    position.y = !saturated ? targetY : SettingsContentAtHandle(scroll, newHandle, custom);
                    scroll.scroller.localPosition = position;
                    // One frame plus end of frame lets the rendered positions settle before the
                    // drift is measured.
                    yield return null;
                    yield return endOfFrame;
                    if (page != _content || !IsOpen(page) || heading == null || ticket != _settingsJumpTicket) yield break;
                    // The heading's top against the mask's, in screen pixels.
                    heading.GetWorldCorners(corners);
                    float headingPixel = RectTransformUtility.WorldToScreenPoint(drawCamera, corners[1]).y;
                    page.maskRectTransform.GetWorldCorners(corners);
                    // Screen y grows upward, so a positive drift means the heading's top is above
                    // the mask's top and a negative drift means it is still below.
                    drift = headingPixel - RectTransformUtility.WorldToScreenPoint(drawCamera, corners[1]).y;
                    // A short column can end with the handle at the bottom; that is as
                    // far as it scrolls, so it counts as settled.
                    bool bottomAligned = drift < 0 && Mathf.Abs(scroll.scrollHandle.localPosition.y
                        - scroll.scrollHandle.sizeDelta.y / 2f) <= 0.5f;
                    // The settle timer restarts whenever drift exceeds 2 px without the bottom
                    // case, so a jump only finishes after 0.4 s of continuous stability.
                    if (Mathf.Abs(drift) > 2 && !bottomAligned) stableSince = -1f;
                    else if (stableSince < 0f) stableSince = Time.realtimeSinceStartup;
                    if ((Mathf.Abs(drift) <= 2 || bottomAligned)
                        && (Time.realtimeSinceStartup - stableSince) >= 0.4f)
                    { finished = true; break; }
                }
            }
            finally
            {
                // Only the latest jump clears the active ticket, so an older coroutine ending late
                // cannot release tracking while a newer jump is still running.
                if (ticket == _settingsJumpTicket) _settingsJumpActiveTicket = 0;
                // A jump that stopped short of the heading pins the current section
                // until the user scrolls.
                if (finished && ticket == _settingsJumpTicket && drift < -2f && IsOpen(page))
                {
                    _settingsJumpPinnedY = page.menuScrollBox.scroller.localPosition.y;
                    _settingsJumpPinned = true;
                }
                // One debug line per jump, whether it settled, timed out or was cancelled.
                Log.Debug("Settings jump: heading=" + headingName + "; target=" + target.ToString("F1")
                    + "; final drift=" + drift.ToString("F1") + " px; "
                    + (finished ? "finished" : "not converged or cancelled"));
            }
        }
    }
}
