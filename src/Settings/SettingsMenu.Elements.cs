/*
 * Builds and runs the LateJoinPlus popup menu. A left navigation page holds a close button, a
 * status line, an optional call button and one button per tab, and the right side shows a content
 * page made by a builder delegate. Show swaps in a new content page and keeps its builder in
 * _contentBuild so Refresh can rebuild it. Push and Back keep a trail of earlier builders for back
 * navigation. Refreshes caused by hub changes are debounced, and they are delayed while text is
 * being typed or a confirm popup is open. The rest are helpers that add buttons, labels, headings,
 * toggles and sliders, and shrink fonts so items fit the page width.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Facepunch.Steamworks;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Lobby;
using LateJoinPlus.Moderation;
using MenuLib;
using MenuLib.MonoBehaviors;
using MenuLib.Structs;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LateJoinPlus.Settings
{
    internal static partial class SettingsMenu
    {
        /// <summary>
        /// Builds the left navigation page. Its fixed elements sit outside the scroll view, and the
        /// tab buttons go inside it; each tab button is stored in TabButtons so its label can be
        /// rewritten later.
        /// </summary>
        private static REPOPopupPage BuildNav(List<string> tabs)
        {
            var page = OwnElement(MenuAPI.CreateREPOPopupPage("LateJoinPlus", global::MenuLib.MonoBehaviors.REPOPopupPage.PresetSide.Left, false, true, 0f));
            // Sets the scroll speed, a near-opaque dimmer and 30 units of top mask padding, so the
            // scrolled tabs start below the fixed elements.
            page.scrollView.scrollSpeed = new float?(3f);
            page.pageDimmerOpacity = 0.93f;
            FitPageDimmer(page);
            var padding = page.maskPadding;
            padding.top = 30f;
            page.maskPadding = padding;
            page.AddElement(parent => { OwnElement(MenuAPI.CreateREPOButton(L.T("Close"), new Action(CloseAll), parent, new Vector2(66f, 18f))); });
            page.AddElement(parent =>
            {
                // The status text is placed at (48, 268) and may be as wide as the gap up to the
                // mic button, minus a 10-unit margin.
                var label = OwnElement(MenuAPI.CreateREPOLabel(StatusLine(), parent, new Vector2(48f, 268f)));
                var text = label.labelTMP;
                text.fontSize *= 0.62f;
                text.richText = true;
                var width = MicSpot.x - 48f - 10f;
                SizeLabel(label, width, 24f);
                // Wrapping is off, and auto-sizing may shrink the already reduced font to 70% of
                // its size before the text is cut with an ellipsis.
                text.enableWordWrapping = false;
                text.fontSizeMax = text.fontSize;
                text.fontSizeMin = text.fontSize * 0.7f;
                text.enableAutoSizing = true;
                text.overflowMode = TextOverflowModes.Ellipsis;
            });
            // The call button is added only when MayCall holds; its label is blank because an icon
            // is attached instead.
            if (MayCall)
                page.AddElement(parent =>
                {
                    var mic = OwnElement(MenuAPI.CreateREPOButton("   ", new Action(MicPressed), parent, MicSpot));
                    mic.overrideButtonSize = new Vector2(MicSize, MicSize);
                    mic.rectTransform.sizeDelta = mic.overrideButtonSize.Value;
                    mic.gameObject.name = "Button - LJ+ call";
                    MicIcon.Attach(mic, MicSize);
                });
            foreach (var saved in tabs)
            {
                // Each button's click handler captures its own tab name, so it selects that tab
                // and no other.
                var tab = saved;
                page.AddElementToScrollView(sv =>
                {
                    var b = OwnElement(MenuAPI.CreateREPOButton(MenuLabel(tab), new Action(() => SelectTab(tab)), sv));
                    // Long tab lists get smaller labels. More than 7 tabs gives a 70% scale,
                    // otherwise 80%.
                    Shrink(b, tabs.Count > 7 ? 0.7f : 0.8f);
                    FitWidth(b, page);
                    // The button and its label are both forced to the mask width minus 24, so
                    // every tab button is the same width.
                    b.overrideButtonSize = new Vector2(page.maskRectTransform.rect.width - 24f, b.rectTransform.sizeDelta.y);
                    b.labelTMP.enableAutoSizing = true;
                    b.labelTMP.enableWordWrapping = false;
                    b.labelTMP.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, page.maskRectTransform.rect.width - 24f);
                    TabButtons[tab] = b;
                    return b.rectTransform;
                });
            }
            return page;
        }
        /// <summary>
        /// Reads the page's private dimmer image by reflection and reparents it to the page itself.
        /// It is stretched to fill the page, and as the first sibling it draws behind everything
        /// else.
        /// </summary>
        private static void FitPageDimmer(REPOPopupPage page)
        {
            var dimmer = AccessTools.Field(typeof(REPOPopupPage), "pageDimmerRawImage")?.GetValue(page) as RawImage;
            if (dimmer == null) { Log.Warn("LATE JOIN page dimmer is missing."); return; }
            var rect = dimmer.rectTransform;
            rect.SetParent(page.transform, false);
            rect.SetAsFirstSibling();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = Vector2.zero;
            rect.anchoredPosition3D = Vector3.zero;
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            // A plain white texture tinted black at pageDimmerOpacity gives a flat dark backdrop.
            // Ignoring raycasts keeps it from swallowing clicks.
            dimmer.material = null;
            dimmer.texture = Texture2D.whiteTexture;
            dimmer.color = new Color(0f, 0f, 0f, page.pageDimmerOpacity);
            dimmer.canvasRenderer.SetAlpha(1f);
            dimmer.raycastTarget = false;
            dimmer.enabled = true;
            dimmer.gameObject.SetActive(true);
        }
        /// <summary>
        /// While on a call the button leaves the call and refreshes on a later tick. Otherwise it
        /// opens the Calls tab, if that tab was built.
        /// </summary>
        private static void MicPressed()
        {
            if (Calls.OnCall) { Calls.Leave(); Later(Refresh); return; }
            if (TabButtons.ContainsKey("Calls")) SelectTab("Calls");
        }
        /// <summary>
        /// Chooses the status line. Host view comes first, then moderator view, then the version
        /// when not in game, and otherwise a plain in-lobby note.
        /// </summary>
        private static string StatusLine()
        {
            if (Hosting)
            {
                // Outside a room these fall back to 1 and 0, so the line reads "1/0".
                var occupied = PhotonNetwork.CurrentRoom?.PlayerCount ?? 1;
                var capacity = PhotonNetwork.CurrentRoom?.MaxPlayers ?? 0;
                string door;
                // Access is checked in order: Closed, Friends, Invites, then the private-lobby
                // test. Only when none match is the lobby shown as open.
                if (LobbyAccess.Current == Access.Closed) door = C(Red, L.T("closed"));
                else if (LobbyAccess.Current == Access.Friends) door = C(Cyan, L.T("friends only"));
                else if (LobbyAccess.Current == Access.Invites) door = C(Cyan, L.T("invites only"));
                else if (LobbyGate.IsPrivateLobby()) door = C(Cyan, L.T("private"));
                else door = C(Green, L.T("open"));
                return C(Gold, L.T("HOST")) + "  " + door + "  " + C(Grey, occupied + "/" + capacity);
            }
            if (ModView) return C(Cyan, L.T("MODERATOR")) + "  " + C(Grey, L.F("{0}'s lobby", Guard.Guard.Trim(PhotonNetwork.MasterClient?.NickName)));
            if (!InGame) return C(Grey, "v1.2.2");
            return C(Grey, L.T("In a lobby"));
        }
        /// <summary>
        /// Shows the selected tab in bold gold. A cached count is appended in small grey, so
        /// "Players" with a count of "3 / 6" reads "Players  3 / 6".
        /// </summary>
        private static string MenuLabel(string tab)
        {
            var label = L.T(tab);
            if (tab == _tab) label = C(Gold, "<b>" + label + "</b>");
            return label + (MenuCounts.TryGetValue(tab, out var n) ? "  " + Small(C(Grey, n)) : "");
        }
        private static void RefreshMenuCounts()
        {
            // Recomputes at most once per second of unscaled time, and only while the nav page is
            // open.
            if (!IsOpen(_nav) || Time.unscaledTime < _countsNext) return;
            _countsNext = Time.unscaledTime + 1f;
            MenuCounts.Clear();
            if (InGame)
            {
                var total = PhotonNetwork.CurrentRoom.PlayerCount;
                var capacity = PhotonNetwork.CurrentRoom.MaxPlayers;
                MenuCounts["Players"] = L.F("{0} / {1}", total, capacity);
            }
            if (Hub.Enabled)
            {
                // The Moderators count is shown even when it is zero, but History and Block List
                // are left out at zero.
                if (!ModView) MenuCounts["Moderators"] = Grants.All.Count.ToString();
                var h = HistoryList().Count;
                if (h > 0) MenuCounts["History"] = h.ToString();
            }
            if (!ModView || May(Caps.BlockList))
            {
                // Moderators count the hub's copy of the block list, and everyone else counts the
                // local guard list.
                var b = ModView ? Hub.BlocksCopy.Count : Guard.Guard.BlockList.Count();
                if (b > 0) MenuCounts["Block List"] = b.ToString();
            }
            // Every tab label is rewritten, so counts and the selection highlight stay current.
            foreach (var entry in TabButtons)
                if (entry.Value != null && entry.Value.labelTMP != null)
                    entry.Value.labelTMP.text = MenuLabel(entry.Key);
        }
        /// <summary>
        /// Admin opens at the end of the frame and does not change the selected tab. Other tabs
        /// clear the pending-confirm flag, set _tab and empty the back trail, because a tab switch
        /// starts fresh navigation.
        /// </summary>
        private static void SelectTab(string tab)
        {
            if (tab == "Admin") { AtEndOfFrame(OpenAdmin); return; }
            _asking = false;
            _tab = tab;
            ModLog.Menu("LATE JOIN menu: " + tab + (ModView ? " (as moderator)" : PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient ? " (as host)" : "") + ".");
            Trail.Clear();
            foreach (var entry in TabButtons)
                if (entry.Value != null && entry.Value.labelTMP != null)
                    entry.Value.labelTMP.text = MenuLabel(entry.Key);
            Show(TabPage(tab));
        }
        /// <summary>
        /// Builds a page and makes it the current content. It returns false if the nav is closed,
        /// the builder returns null, or building or opening throws, and the failure is logged.
        /// </summary>
        private static bool Show(Func<REPOPopupPage> build)
        {
            if (!IsOpen(_nav)) return false;
            try
            {
                // _live is cleared before building. While it stays false, OnHubChanged and
                // RefreshTick schedule no refresh.
                _live = false;
                var page = build();
                if (page == null) return false;
                // Pages stacked on top are closed before the new page opens, and its builder is
                // kept for Refresh and Push.
                MenuAPI.CloseAllPagesAddedOnTop();
                _content = page;
                _contentBuild = build;
                MenuLibTemplates.OpenPage(page, true);
                ReportPage(page);
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("Could not open that LATE JOIN page: " + e.Message);
                ModLog.Menu("A page failed to open: " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Because of the Conditional attribute, calls to this method are dropped unless DEVTOOLS
        /// is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEVTOOLS")]
        private static void ReportPage(REPOPopupPage page)
        {
        }
        /// <summary>
        /// The previous builder goes onto the trail only if the new page actually opened, so a
        /// failed page leaves the trail unchanged.
        /// </summary>
        private static void Push(Func<REPOPopupPage> build)
        {
            var before = _contentBuild;
            if (Show(build) && before != null) Trail.Add(before);
        }
        /// <summary>
        /// Pops the most recent builder. If the trail is empty, or the popped page fails to open,
        /// it falls back to the root page of the current tab.
        /// </summary>
        private static void Back()
        {
            if (Trail.Count == 0) { Show(TabPage(_tab)); return; }
            var previous = Trail[Trail.Count - 1];
            Trail.RemoveAt(Trail.Count - 1);
            if (!Show(previous)) Show(TabPage(_tab));
        }
        /// <summary>
        /// Returns true when the game reports any text input active. If it reports none, it checks
        /// whether any string input on the current page, including inactive ones, has focus.
        /// </summary>
        private static bool TextEntryActive()
        {
            if (SemiFunc.NoTextInputsActive()) return _content != null && _content.GetComponentsInChildren<REPOInputStringSystem>(true).Any(input => input.isFocused);
            return true;
        }
        /// <summary>
        /// Rebuilds the current content page from its stored builder.
        /// </summary>
        private static void Refresh()
        {
            if (_contentBuild == null || !IsOpen(_content)) return;
            // While typing, the rebuild is put off to a coroutine. At most one coroutine waits for
            // each page, tracked by _refreshAfterTyping.
            if (TextEntryActive() && MenuManager.instance != null)
            {
                if (_refreshAfterTyping != _content)
                {
                    _refreshAfterTyping = _content;
                    MenuManager.instance.StartCoroutine(RefreshAfterTyping(_content));
                }
                return;
            }
            var build = _contentBuild;
            string settingsSectionToRestore = null;
            // For the settings page, the section to return to after the rebuild is found. During a
            // jump or when pinned, that is the jump target; otherwise it is the current section.
            // The first section is not jumped back to unless a jump is in progress.
            if (build == (Func<REPOPopupPage>)BuildSettings && _settingsJumpSections != null && _settingsJumpSections.Length > 0)
            {
                settingsSectionToRestore = _settingsJumpActiveTicket != 0 || _settingsJumpPinned ? _settingsJumpTarget : _settingsSection;
                if (settingsSectionToRestore == _settingsJumpSections[0] && _settingsJumpActiveTicket == 0) settingsSectionToRestore = null;
            }
            // If the rebuild fails, the menu steps back instead of leaving an empty page.
            if (!Show(build)) { Back(); return; }
            if (settingsSectionToRestore != null && IsOpen(_content)) JumpToSection(_content, settingsSectionToRestore);
        }
        /// <summary>
        /// Checks once per frame and stops quietly if the page was replaced or closed. It refreshes
        /// once no confirm popup is open and no text entry is focused.
        /// </summary>
        private static IEnumerator RefreshAfterTyping(REPOPopupPage page)
        {
            try
            {
                while (_content == page && IsOpen(page))
                {
                    yield return null;
                    if (_content != page || !IsOpen(page)) yield break;
                    if (!_asking && !TextEntryActive()) { Refresh(); yield break; }
                }
            }
            finally
            {
                // Clearing the marker in finally, however the loop ends, lets a later Refresh
                // start a new wait.
                if (_refreshAfterTyping == page) _refreshAfterTyping = null;
            }
        }
        /// <summary>
        /// Debounces hub changes: each change pushes the deadline 0.3 seconds ahead. RefreshTick is
        /// installed as the hub's driver only if no driver is set.
        /// </summary>
        private static void OnHubChanged()
        {
            if (!_live || !IsOpen(_content)) return;
            _refreshAt = Time.unscaledTime + 0.3f;
            if (Hub.RefreshDriver == null) Hub.RefreshDriver = RefreshTick;
        }
        private static void RefreshTick()
        {
            // A value of -1 disarms the timer. It also waits while a confirm popup is open, then
            // refreshes on a later tick if the page is still live.
            if (_refreshAt <= 0f || Time.unscaledTime < _refreshAt || _asking) return;
            _refreshAt = -1f;
            if (_live) Later(Refresh);
        }
        /// <summary>
        /// Content pages open on the right, and Escape closes the whole menu. Inner pages get a
        /// Back button at (370, 18) that walks the trail.
        /// </summary>
        private static REPOPopupPage NewPage(string title, bool inner = false)
        {
            var page = OwnElement(MenuAPI.CreateREPOPopupPage(L.T(title), global::MenuLib.MonoBehaviors.REPOPopupPage.PresetSide.Right, false, false, 4f));
            page.scrollView.scrollSpeed = new float?(3f);
            page.onEscapePressed = () => { CloseAll(); return false; };
            if (inner) page.AddElement(parent => { OwnElement(MenuAPI.CreateREPOButton(L.T("Back"), new Action(Back), parent, new Vector2(370f, 18f))); });
            return page;
        }
        private static void Shrink(REPOButton b, float scale)
        {
            // Only shrinks, so a scale of 1 or more does nothing. All three font sizes are scaled,
            // and the button is resized to its new label size.
            if (b == null || b.labelTMP == null || scale >= 1f) return;
            b.labelTMP.richText = true;
            var text = b.labelTMP;
            text.fontSize *= scale;
            text.fontSizeMax *= scale;
            text.fontSizeMin *= scale;
            b.rectTransform.sizeDelta = b.GetLabelSize();
        }
        /// <summary>
        /// Removes localization components from the element. For sliders it widens the "&lt;" and
        /// "&gt;" arrow labels to their preferred width plus 2, so the arrows are not clipped.
        /// </summary>
        private static T OwnElement<T>(T element) where T : UnityEngine.Component
        {
            MenuLibTemplates.RemoveLocalization(element.transform);
            if (element is REPOSlider)
            {
                foreach (var arrow in element.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    if (arrow.text != "<" && arrow.text != ">") continue;
                    var width = Mathf.Max(arrow.rectTransform.rect.width, Mathf.Ceil(arrow.preferredWidth) + 2f);
                    arrow.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                }
            }
            return element;
        }
        private static REPOSlider FitHint(REPOSlider slider)
        {
            var hint = slider != null ? slider.descriptionTMP : null;
            if (hint == null || string.IsNullOrEmpty(hint.text)) return slider;
            MenuLibTemplates.PlaceSliderHint(hint.rectTransform);
            // Takes the current font size as the maximum and half of it as the minimum, unless the
            // hint is already auto-sizing with an ellipsis. This keeps repeat calls from halving
            // the size again.
            if (!hint.enableAutoSizing || hint.overflowMode != TextOverflowModes.Ellipsis)
            {
                hint.fontSizeMax = hint.fontSize;
                hint.fontSizeMin = hint.fontSize * 0.5f;
            }
            hint.enableAutoSizing = true;
            hint.enableWordWrapping = false;
            hint.overflowMode = TextOverflowModes.Ellipsis;
            return slider;
        }
        /// <summary>
        /// Take a width of 300 and a button requesting 400: the scale is 0.75. A request of 600
        /// would give 0.5, clamped to 0.6. If the button is still too wide after that, its label is
        /// cut with an ellipsis and its width is fixed.
        /// </summary>
        private static void FitWidth(REPOButton b, REPOPopupPage page, float? available = null)
        {
            var width = available ?? page.maskRectTransform.rect.width - 24f;
            var requested = b.rectTransform.sizeDelta.x;
            // Widths of 50 or less are ignored, as are buttons that already fit.
            if (width <= 50f || requested <= width) return;
            Shrink(b, Mathf.Max(0.6f, width / requested));
            var now = b.rectTransform.sizeDelta;
            if (now.x > width && b.labelTMP != null)
            {
                b.labelTMP.enableWordWrapping = false;
                b.labelTMP.overflowMode = TextOverflowModes.Ellipsis;
                b.labelTMP.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                b.overrideButtonSize = new Vector2(width, now.y);
                b.rectTransform.sizeDelta = b.overrideButtonSize.Value;
            }
        }
        private static bool May(Caps cap) { return Hub.May(cap); }
        private static bool MayOwn(Caps cap) { return May(cap) || Hub.OwnLists; }
        private static bool Online(Grant g) { return Hub.OnlineFor(g) != null; }
        /// <summary>
        /// History is filtered with the flag true when hosting or out of game, and false otherwise.
        /// </summary>
        private static List<HistoryEntry> HistoryList() { return History.Visible(Hosting || !InGame); }
        private static void Button(REPOPopupPage page, string text, Action onClick)
        {
            page.AddElementToScrollView(sv =>
            {
                var b = OwnElement(MenuAPI.CreateREPOButton(text, onClick, sv));
                Shrink(b, 0.82f);
                FitWidth(b, page);
                return b.rectTransform;
            });
        }
        /// <summary>
        /// Same as Button but smaller, at a 0.7 scale instead of 0.82.
        /// </summary>
        private static void Row(REPOPopupPage page, string text, Action onClick)
        {
            page.AddElementToScrollView(sv =>
            {
                var b = OwnElement(MenuAPI.CreateREPOButton(text, onClick, sv));
                Shrink(b, 0.7f);
                FitWidth(b, page);
                return b.rectTransform;
            });
        }
        /// <summary>
        /// A literal label turns off rich text and control-character parsing, so the text shows
        /// exactly as given. An invalid colour string is ignored.
        /// </summary>
        private static void Text(REPOPopupPage page, string text, float scale = 0.6f, float top = 0f, bool literal = false, string colour = null)
        {
            page.AddElementToScrollView(sv =>
            {
                var label = OwnElement(MenuAPI.CreateREPOLabel(text, sv));
                var t = label.labelTMP;
                t.richText = !literal;
                t.parseCtrlCharacters = !literal;
                Color c; if (colour != null && ColorUtility.TryParseHtmlString(colour, out c)) t.color = c;
                t.fontSize = 30f * scale;
                t.enableWordWrapping = true;
                t.overflowMode = TextOverflowModes.Overflow;
                var width = Mathf.Max(120f, page.maskRectTransform.rect.width - 14f);
                // The height is the wrapped text's preferred height plus 4, but never less than
                // 1.25 lines. At the default scale the font is 18, so the minimum height is 22.5.
                var height = Mathf.Max(t.fontSize * 1.25f, t.GetPreferredValues(text, width, 10000f).y + 4f);
                SizeLabel(label, width, height);
                return label.rectTransform;
            }, top);
        }
        /// <summary>
        /// Both anchors are set to zero so sizeDelta becomes the exact width and height.
        /// </summary>
        private static void SizeLabel(REPOLabel label, float width, float height)
        {
            var rt = label.labelTMP.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.sizeDelta = new Vector2(width, height);
            label.rectTransform.sizeDelta = new Vector2(width, height);
        }
        /// <summary>
        /// A heading is gold, bold, upper-case and MicSize tall, with 2 units of top space for the
        /// first heading and 14 otherwise. The keep callback receives the heading's rect.
        /// </summary>
        private static void Heading(REPOPopupPage page, string text, bool first = false, Action<RectTransform> keep = null)
        {
            page.AddElementToScrollView(sv =>
            {
                var label = OwnElement(MenuAPI.CreateREPOLabel(C(Gold, L.T(text).ToUpperInvariant()), sv));
                label.labelTMP.fontStyle = FontStyles.Bold;
                label.labelTMP.fontSize = 30f * 0.66f;
                label.labelTMP.richText = true;
                var width = Mathf.Max(120f, page.maskRectTransform.rect.width - 14f);
                SizeLabel(label, width, MicSize);
                if (keep != null) keep(label.rectTransform);
                return label.rectTransform;
            }, first ? 2f : 14f);
        }
        private static void Toggle(REPOPopupPage page, string label, bool value, Action<bool> set)
        {
            page.AddElementToScrollView(sv => OwnElement(MenuAPI.CreateREPOToggle(L.T(label), set, sv, default(Vector2), L.T("ON"), L.T("OFF"), value)).rectTransform, 0f, 14f);
        }
        /// <summary>
        /// A null entry adds no toggle. Changing the toggle writes straight to the config entry.
        /// </summary>
        private static void Toggle(REPOPopupPage page, ConfigEntry<bool> entry, string label)
        {
            if (entry != null) Toggle(page, label, entry.Value, v => entry.Value = v);
        }
        /// <summary>
        /// The slider shows translated options, and the callback maps the chosen text back to the
        /// untranslated option. A value not found is passed through as is. If the current value is
        /// unknown, the first option is selected.
        /// </summary>
        private static REPOSlider Choice(Transform sv, string label, string description, string[] options, string current, Action<string> set)
        {
            var shown = options.Select(L.T).ToArray();
            var index = Math.Max(0, Array.IndexOf(options, current));
            return FitHint(OwnElement(MenuAPI.CreateREPOSlider(L.T(label), L.T(description), v =>
            {
                var at = Array.IndexOf(shown, v);
                set(at >= 0 ? options[at] : v);
            }, sv, shown, shown[index])));
        }
        /// <summary>
        /// Sets _asking while the popup is open, which holds off debounced and post-typing
        /// refreshes until either button is pressed. An exception thrown by the confirm action is
        /// logged instead of passed on.
        /// </summary>
        internal static void Confirm(string header, string text, Action yes)
        {
            _asking = true;
            MenuAPI.OpenPopup(header, Color.red, text, () =>
            {
                _asking = false;
                try { yes(); }
                catch (Exception e) { Log.Warn(header + " failed: " + e.Message); }
            }, () => { _asking = false; });
        }
    }
}
