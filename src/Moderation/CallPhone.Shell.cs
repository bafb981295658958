/*
 * Draws the phone overlay on every IMGUI event and rebuilds it from shared static state each time.
 * Draw saves the caller's GUI state and works out the size and the slide-in position. It draws the
 * shell, status bar and header, then hands the content area to the current tab, and adds the
 * banner, home bar and side buttons last. List tabs first queue Row entries into Rows through Add,
 * Heading, Note and GroupRows, and only then does DrawRows lay them out. DrawRows handles the
 * pinned rows, the compose tray, group panels, whole-row scrolling and the scrollbar, while
 * Showing and Reveal move Scroll so the selected control stays visible.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    // The phone overlay: its body, status bar, app header, the scrolling row list and the home bar.
    internal static partial class CallPhone
    {
        /// <summary>
        /// Everything changed here is captured first and put back in the finally, so the caller's
        /// color, matrix, depth, Ui.Override and Ui.PhoneLook survive even an early return or a
        /// thrown exception. An exception is passed to PhoneErrors.Report and goes no further.
        /// </summary>
        internal static void Draw()
        {
            var savedColor = GUI.color;
            var guiMatrix = GUI.matrix;
            var savedDepth = GUI.depth;
            var savedScale = Ui.Override;
            var savedLook = Ui.PhoneLook;
            try
            {
                Ui.PhoneLook = true;
                // Returning here still runs the finally, so PhoneLook is put back as well.
                if (Event.current == null) return;
                // A closed phone only runs DrawAway; nothing below runs.
                if (!IsOpen) { DrawAway(); return; }
                // A focus clear that was asked for is done once, only while no plugin control
                // claims focus, and the flag is dropped afterwards.
                if (_pluginFocusPending && _pluginFocus == null)
                {
                    GUI.FocusControl(null);
                    _pluginFocusPending = false;
                }
                // Without mouse mode, mouse and wheel events are dropped before any control can
                // see them.
                if (!UsingMouse && (Event.current.isMouse || Event.current.type == EventType.ScrollWheel)) return;

                // Drawing happens in raw screen pixels; the caller's matrix comes back in the
                // finally.
                GUI.matrix = Matrix4x4.identity;
                GUI.color = Color.white;
                GUI.depth = -90;

                var spot = ModConfig.PhonePosition?.Value ?? ModConfig.PhoneSpot.BottomRight;
                var floor = Floor(spot);
                // Large goes one step over the scale; the caps keep the whole phone on screen.
                var step = Ui.S * (ModConfig.PhoneSize?.Value == ModConfig.PhoneSizeChoice.Large ? LargeScale : 1f);
                // The smallest of three factors wins: the requested step, the fit of H plus 22
                // into the screen height less 16, and the fit of H into the floor less 8. For
                // example, a step of 2 with a floor fit of 1.5 gives 1.5.
                var shown = Mathf.Min(step, (Screen.height - 16f) / (H + 22), (floor - 8f) / H);
                // Override is only replaced when the capped factor differs from Ui.S; otherwise
                // the saved value stays.
                Ui.Override = shown != Ui.S ? shown : savedScale;
                var v = Live();
                // Ease out into place, sliding up from the bottom edge.
                var open = Mathf.Clamp01((Time.unscaledTime - _openedAt) / SlideSeconds);
                // Middle centres the width of W times S, Left sits Margin in from the edge, and
                // Right sits 322 units in from the right edge.
                var anchorX = spot == ModConfig.PhoneSpot.BottomMiddle ? (Screen.width - W * S) / 2
                    : spot == ModConfig.PhoneSpot.BottomLeft ? Margin * S : Screen.width - 322 * S;
                var x = Mathf.Round(anchorX);
                var anchorY = floor - H * S;
                // Quadratic ease-out over the gap between the anchor and the screen bottom. At
                // open 0 the top sits at Screen.height, fully off screen; at 0.5 a quarter of the
                // gap remains; at 1 it rests on anchorY.
                var y = Mathf.Round(anchorY + (1f - open) * (1f - open) * (Screen.height - anchorY));
                var body = new Rect(x + Shake(), y, W * S, H * S);
                // The drawn rect is kept in Body for use outside this method.
                Body = body;
                Shell(body);
                var screen = new Rect(body.x + 10 * S, body.y + 10 * S, body.width - 20 * S, body.height - 20 * S);
                bool home = Current == Tab.Home;
                if (home) WallpaperPicked(screen);  // behind the status bar
                StatusBar(new Rect(screen.x, screen.y, screen.width, 28 * S), v);
                if (!home) AppHeader(new Rect(screen.x + 8 * S, screen.y + 28 * S, screen.width - 16 * S, 40 * S));
                // Home has no header, so its content starts 30 units down; other tabs leave room
                // for the 28-unit status bar and the 40-unit header.
                var top = screen.y + (home ? 30 : 74) * S;
                // Games get a 32-unit tray, other tabs 46, and the content stops 4 units above it.
                var tray = (IsGame(Current) ? 32f : 46f) * S;
                var content = new Rect(screen.x + 10 * S, top, screen.width - 20 * S, screen.yMax - tray - top - 4 * S);
                // Rows is rebuilt from empty on every event, so the builders below must queue
                // every row each time.
                Rows.Clear();
                // A screen that opened within the last slide grows out of the button that opened it;
                // Home settles in from slightly larger.
                var viewMatrix = GUI.matrix;
                // grown runs from 0 to 1 across SlideSeconds after _zoomAt; at 1 no extra scaling
                // is applied.
                var grown = Mathf.Clamp01((Time.unscaledTime - _zoomAt) / SlideSeconds);
                if (grown < 1f)
                {
                    // Same ease-out curve as the slide: 1 - (1 - t)².
                    var eased = 1f - (1f - grown) * (1f - grown);
                    if (home) GUIUtility.ScaleAroundPivot(Vector2.one * Mathf.Lerp(
                        1.03f, 1f, eased), screen.center);
                    else if (_zoomFrom.width > 0f)
                    {
                        // The starting scale is the source button's share of the screen width,
                        // clamped to between 0.12 and 0.5. A 60-unit button on a 300-unit screen
                        // starts at 0.2.
                        var start = Mathf.Clamp(_zoomFrom.width / screen.width, 0.12f, 0.5f);
                        GUIUtility.ScaleAroundPivot(Vector2.one * Mathf.Lerp(
                            start, 1f, eased), _zoomFrom.center);
                    }
                }
                // The zoom matrix applies only to the tab content; the finally restores the matrix
                // so the banner, home bar and side buttons draw unscaled.
                try
                {
                    if (home) HomeScreen(content, v);
                    else if (IsGame(Current)) PhoneGames.Draw(Current, content);
                    else if (Current == Tab.Plugin)
                    {
                        var app = PhoneApps.Find(PluginId);
                        // The plugin's draw callback runs through PhoneApps.Invoke, and a null
                        // Draw does nothing.
                        PhoneApps.Invoke(app, () => app.Draw?.Invoke(content));
                    }
                    else if (Current == Tab.GameHub)
                        GameHubScreen(content);
                    else
                    {
                        // These builders only queue rows, most of them 10 units narrower to leave
                        // room for the scrollbar; DrawRows then lays them out.
                        switch (Current)
                        {
                            case Tab.Calls: CallsRows(v, content.width - 10 * S); break;
                            case Tab.Info: InfoRows(v); break;
                            case Tab.Settings: SettingsRows(); break;
                            case Tab.Messages: MessagesRows(content.width - 10 * S, content.height); break;
                            case Tab.AdminCtrl: AdminRows(content.width - 10 * S); break;
                        }
                        DrawRows(content, body);
                    }
                }
                finally { GUI.matrix = viewMatrix; }
                DrawBanner(screen);
                HomeBar(new Rect(screen.x, screen.yMax - tray, screen.width, tray));
                SideButtons(body);
                if (UsingMouse)
                {
                    var ev = Event.current;
                    // A mouse-down inside the body is consumed so nothing behind the phone sees
                    // it. One outside is consumed too and closes the phone, and the return skips
                    // the rest.
                    if (ev.type == EventType.MouseDown && body.Contains(ev.mousePosition)) ev.Use();
                    else if (ev.type == EventType.MouseDown) { ev.Use(); Close(); return; }
                    GameCursor.Draw();
                }

                // These per-frame resets run only on the repaint pass, not on every input event
                // handled before it.
                if (Event.current.type == EventType.Repaint)
                {
                    // A field counts as focused when it is the Messages type field or one of the
                    // plugin's registered field names.
                    bool inField = (Current == Tab.Messages && GUI.GetNameOfFocusedControl() == TypeField)
                        || (Current == Tab.Plugin && PluginFields.Contains(GUI.GetNameOfFocusedControl()));
                    // Focus is dropped only when a field was focused last frame, none is now, and
                    // the tab is not Messages.
                    if (_texting && !inField && Current != Tab.Messages) GUI.FocusControl(null);
                    _texting = inField;
                    _press = null;
                    _nudge = 0;
                    // Looking at Calls clears the unseen count, but not while a call is still
                    // ringing.
                    if (Current == Tab.Calls && v.Ring == null) Unseen = 0;
                }
            }
            catch (Exception e) { PhoneErrors.Report("CallPhone.Draw", e); }
            finally
            {
                Ui.Override = savedScale;
                Ui.PhoneLook = savedLook;
                GUI.color = savedColor;
                GUI.matrix = guiMatrix;
                GUI.depth = savedDepth;
            }
        }

        /// <summary>
        /// Draws three side-key strips, then the outer rounded body and the dark inner screen. The
        /// screen is inset 10 units on every side, the same rect Draw uses as the screen.
        /// </summary>
        private static void Shell(Rect body)
        {
            // A neutral black device border over a dark screen.
            Ui.Line(new Rect(body.xMax - 1 * S, body.y + 110 * S, 3 * S, 54 * S), new Color(0.20f, 0.19f, 0.17f));
            Ui.Line(new Rect(body.x - 2 * S, body.y + 96 * S, 3 * S, 34 * S), new Color(0.20f, 0.19f, 0.17f));
            Ui.Line(new Rect(body.x - 2 * S, body.y + 138 * S, 3 * S, 34 * S), new Color(0.20f, 0.19f, 0.17f));
            Ui.Panel(body, new Color(0.03f, 0.03f, 0.03f, 1f), new Color(0.30f, 0.28f, 0.24f, 1f), 34f, 2f);
            Ui.Panel(new Rect(body.x + 10 * S, body.y + 10 * S, body.width - 20 * S, body.height - 20 * S),
                new Color(0.075f, 0.065f, 0.055f, 1f), null, 26f, 1.5f);
        }

        // The status bar's time, 24-hour or 12-hour with AM/PM.
        internal static string Clock(DateTime t, bool hours24)
        {
            // Invariant culture keeps the format fixed whatever the system locale. 14:05 gives
            // "14:05" in 24-hour mode and "2:05 PM" otherwise.
            return hours24 ? t.ToString("HH:mm", CultureInfo.InvariantCulture) : t.ToString("h:mm tt", CultureInfo.InvariantCulture);
        }

        // The clock on the left, the call pill (or a plain camera pill) in the middle, and signal bars
        // from the ping and a battery filled by your health on the right.
        private static void StatusBar(Rect r, View v)
        {
            // cy is the bar's rounded middle line, and every item below is centred on it.
            float cy = Mathf.Round(r.y + 13 * S), inset = Mathf.Round(26 * S);
            var now = Clock(DateTime.Now, ModConfig.PhoneClock24Hour?.Value ?? false);
            // StatusClock moves the label box so the visible glyphs, not the text box, start at
            // the inset and centre on cy.
            Ui.Label(StatusClock(new Rect(r.x + inset, cy - 7 * S, 78 * S, 14 * S), now),
                now, 11f, Ui.Text, TextAnchor.MiddleLeft);
            // When CallPill draws nothing, a plain dark pill with a small lens dot takes its
            // place.
            if (!CallPill(r, cy, out Rect pill))
            {
                pill = StatusPill(r, cy, 74f, 14f);
                Ui.Panel(pill, new Color(0.015f, 0.015f, 0.015f, 1f), null, 8f, 1.5f);
                Disc(new Rect(r.center.x - 15 * S, cy - 3 * S, 5 * S, 5 * S), new Color(0.08f, 0.12f, 0.18f));
            }
            float bulbW = Mathf.Round(Margin * S), bulbH = Mathf.Round(12 * S), nub = Mathf.Round(2 * S);
            var bulb = new Rect(r.xMax - inset - bulbW - nub, cy - bulbH / 2f, bulbW, bulbH);
            // SteadyBars gets the last shown count, and the result is stored back for the next
            // frame.
            int n = _shownBars = SteadyBars(v.Ping, _shownBars);
            float barW = Mathf.Round(3 * S), gap = Mathf.Max(1f, Mathf.Round(2 * S)), barH = Mathf.Round(9 * S);
            var bars = new Rect(bulb.x - Mathf.Round(8 * S) - (4 * barW + 3 * gap), Mathf.Round(cy - barH / 2f),
                4 * barW + 3 * gap, barH);
            // The four bars grow 3, 5, 7 and 9 units tall from a shared bottom, and the first n
            // are lit.
            for (int b = 0; b < 4; b++)
            {
                float h = Mathf.Round((3 + b * 2) * S);
                Ui.Line(new Rect(bars.x + b * (barW + gap), bars.yMax - h, barW, h), b < n ? Ui.Text : new Color(1, 1, 1, 0.2f));
            }
            float health = MyHealth();
            Ui.Panel(bulb, new Color(0, 0, 0, 0), new Color(1f, 1f, 1f, 0.7f), 3f, 1f);
            Ui.Line(new Rect(bulb.xMax, cy - 3 * S, nub, 6 * S), new Color(1f, 1f, 1f, 0.7f));
            // The fill never goes below 2 units wide, so an empty battery still shows, and it
            // turns red below 25% health.
            Ui.Panel(new Rect(bulb.x + 2 * S, bulb.y + 2 * S, Mathf.Max(2 * S, (bulb.width - 4 * S) * health),
                bulb.height - 4 * S), health < 0.25f ? Ui.Red : Ui.Green, null, 2f, 1.5f);
        }

        // A pill of the given size, centred on the bar.
        private static Rect StatusPill(Rect bar, float cy, float width, float height)
        {
            // Both sizes are rounded so the pill lands on whole pixels.
            float w = Mathf.Round(width * S), h = Mathf.Round(height * S);
            return new Rect(Mathf.Round(bar.center.x - w / 2f), cy - h / 2f, w, h);
        }

        /// <summary>
        /// The ink bounds are cached by text, style and box size and measured again only when one
        /// of them changes. The box then shifts left by the ink's xMin and down so the ink centre
        /// meets the box centre. Ink starting at x 2 with its centre at y 6 in a 14-high box moves
        /// the box 2 left and 1 down.
        /// </summary>
        private static Rect StatusClock(Rect box, string text)
        {
            GUIStyle style = Ui.Style(11f, TextAnchor.MiddleLeft);
            if (_statusClock != text || _statusClockStyle != style || _statusClockBox != box.size)
            {
                _statusClock = text;
                _statusClockStyle = style;
                _statusClockBox = box.size;
                _statusClockInk = StatusClockInk(new Rect(0f, 0f, box.width, box.height), text, style);
            }
            box.x -= _statusClockInk.xMin;
            box.y += box.height / 2f - _statusClockInk.center.y;
            return box;
        }

        /// <summary>
        /// Returns the tight bounds of the drawn glyphs, relative to box, by walking each
        /// character's metrics from the style's cursor start.
        /// </summary>
        private static Rect StatusClockInk(Rect box, string text, GUIStyle style)
        {
            Font font = style.font != null ? style.font : GUI.skin.font;
            if (font == null) return box;
            // The characters are requested first so that GetCharacterInfo has glyph data at this
            // size and style.
            font.RequestCharactersInTexture(text, style.fontSize, style.fontStyle);
            Vector2 start = box.position + style.GetCursorPixelPosition(new Rect(0f, 0f, box.width, box.height),
                new GUIContent(text), 0);
            // The baseline is the cursor top plus the font ascent, scaled from the font's native
            // size to the style size; the divisor is at least 1.
            float baseline = start.y + font.ascent * (float)style.fontSize / Mathf.Max(1, font.fontSize);
            float x = start.x;
            float xMin = float.MaxValue, xMax = float.MinValue, yMin = float.MaxValue, yMax = float.MinValue;
            foreach (char character in text)
            {
                if (font.GetCharacterInfo(character, out CharacterInfo info, style.fontSize, style.fontStyle))
                {
                    // Whitespace still moves the pen but adds nothing to the bounds.
                    if (!char.IsWhiteSpace(character))
                    {
                        xMin = Mathf.Min(xMin, x + info.minX);
                        xMax = Mathf.Max(xMax, x + info.maxX);
                        yMin = Mathf.Min(yMin, baseline - info.maxY);
                        yMax = Mathf.Max(yMax, baseline - info.minY);
                    }
                    x += info.advance;
                }
            }
            // When no glyph was measured, the min and max values never crossed, so the plain box
            // is returned.
            return yMax < yMin ? box : Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        // Your own health as the battery's fill; full when dead, absent or unreadable.
        private static float MyHealth()
        {
            try
            {
                var avatar = PlayerController.instance != null ? PlayerController.instance.playerAvatarScript : null;
                // Health over max health, clamped to 0..1, with the max raised to at least 1. 30
                // of 100 gives 0.3; a dead or absent avatar counts as full, as does any exception.
                return avatar == null || AdminActions.IsDead(avatar) ? 1f
                    : Mathf.Clamp01(AdminActions.HealthOf(avatar) / (float)Mathf.Max(1, AdminActions.MaxHealthOf(avatar)));
            }
            catch { return 1f; }
        }

        // The place name on the left, players and ping on the right, over a faint yellow rule.
        private static void GameStrip(Rect r, View v)
        {
            string name = string.IsNullOrEmpty(v.Place) ? L.T("Lobby") : v.Place;
            // With 3 of 6 players at 42 ms this reads "3/6  ·  42 ms", and the name to its left is
            // trimmed to the rest of the width.
            string right = v.Players + "/" + v.MaxPlayers + "  ·  " + v.Ping + " ms";
            float wide = Ui.Width(right, 12) + 4 * S;
            Ui.Label(new Rect(r.x, r.y, r.width - wide, r.height), FitRow(name, 13f, r.width - wide - 4 * S), 13f,
                Ui.Yellow, TextAnchor.MiddleLeft);
            Ui.Label(r, right, 12f, Ui.Muted, TextAnchor.MiddleRight);
            Ui.Line(new Rect(r.x, r.yMax, r.width, Mathf.Max(1f, S)), Ui.Alpha(Ui.Yellow, 0.25f));
        }

        // The one list everything shows through: rows stack from the top, and once they outrun the
        // screen the list scrolls a whole row per nudge, every tab the same one way.
        private static void DrawRows(Rect content, Rect body)
        {
            // The admin app's first row stays pinned above the list and is then left as an empty row.
            if (Current == Tab.AdminCtrl && Rows.Count > 0)
            {
                // The pinned row draws at the top; its slot stays in Rows, so indices keep their
                // meaning, but it takes no height and draws nothing.
                Row cursor = Rows[0];
                cursor.Draw(new Rect(content.x, content.y, content.width, cursor.Height));
                content.yMin += cursor.Height + 4f * S;
                cursor.Height = 0f;
                cursor.Draw = EmptyRow;
            }
            // Pin markers start cleared each pass; _pinnedFrom stays at int.MaxValue unless a tray
            // is detached below.
            _pinnedTop = false;
            _pinnedFrom = int.MaxValue;
            bool tray = Current == Tab.Messages && ThreadOpen != 0 && Rows.Count > 0;
            if (tray)
            {
                // Detach the compose tray as a unit at the bottom, unless it would take more than
                // 70% of the room; the list shrinks by the detached height.
                float trayHeight = 0f;
                // The sum starts at index 1 or later, so row 0 is never counted, and it runs only
                // when _trayFrom is positive.
                for (int i = Mathf.Max(1, _trayFrom); _trayFrom > 0 && i < Rows.Count; i++)
                    trayHeight += Rows[i].Height;
                // With 400 units of room, a 250-unit tray fits under the 280 limit and detaches; a
                // 300-unit tray stays inside the scrolling list.
                if (_trayFrom > 0 && _trayFrom < Rows.Count && trayHeight <= content.height * 0.7f)
                {
                    float top = content.yMax - trayHeight;
                    for (int i = _trayFrom; i < Rows.Count; i++)
                    {
                        var row = Rows[i];
                        // A group panel starts at the first tray row or wherever the group number
                        // changes, and it covers all following rows of that group.
                        if (row.Group != 0 && (i == _trayFrom || Rows[i - 1].Group != row.Group))
                        {
                            float h = 0; for (int j = i; j < Rows.Count && Rows[j].Group == row.Group; j++) h += Rows[j].Height;
                            Ui.Panel(new Rect(content.x, top, content.width, h), row.GroupFill, new Color(1, 1, 1, 0.08f), 8f, 1f);
                        }
                        float pad = row.Group != 0 ? 6 * S : 0f;
                        row.Draw(new Rect(content.x + pad, top, content.width - pad * 2, row.Height));
                        top += row.Height;
                        // Tray rows are emptied once drawn, so the scrolling pass below skips
                        // them, and from here on Showing and Reveal treat them as pinned.
                        row.Height = 0; row.Draw = EmptyRow; row.Group = 0;
                    }
                    content.yMax -= trayHeight;
                    _pinnedFrom = _trayFrom;
                }
            }
            float total = Rows.Sum(row => row.Height);
            int last = Rows.Count;
            float fromEnd = 0f;
            // last becomes the highest scroll index whose rows, through the end, still fit. With
            // four 40-unit rows and 100 units of room, two rows fit and last is 2.
            for (; last > 0 && fromEnd + Rows[last - 1].Height <= content.height + 0.5f; last--)
                fromEnd += Rows[last - 1].Height;
            // An open thread sticks to its newest messages while scrolled to the end.
            if (tray) { if (_threadToEnd || Scroll >= _threadLast) Scroll = last; _threadToEnd = false; _threadLast = last; }
            var ev = Event.current;
            // One wheel notch moves one whole row, down for a positive delta, and only over the
            // phone body.
            if (ev.type == EventType.ScrollWheel && UsingMouse && body.Contains(ev.mousePosition))
                { ScrollBy(ev.delta.y > 0 ? 1 : -1); ev.Use(); }
            // Keep the selection inside the list as rows come and go, and nudge the scroll in step
            // with its movement.
            if (ev.type == EventType.Repaint)
            {
                var focusable = Focusable();
                // An empty focus list clears the selection; a selection that vanished falls back
                // to the first control.
                if (focusable.Count == 0) _selected = null;
                else if (!focusable.Contains(_selected))
                {
                    _selected = focusable[0];
                    // With the mouse the scroll stays where it is.
                    _reveal = !UsingMouse;
                }
                // In key mode, a selection that has scrolled off screen asks for a reveal.
                if (!UsingMouse && _selected != null && !Showing(content.height)) _reveal = true;
                if (_reveal) { _reveal = false; Reveal(focusable, last, content.height); }
            }
            // The clamp keeps Scroll between 0 and last, whatever the wheel or the reveal set it
            // to.
            Scroll = Mathf.Clamp(Scroll, 0, last);

            float bottom = content.y;
            bool overflow = total > content.height + 0.5f;
            // Only an overflowing list narrows its rows by 10 units to make room for the
            // scrollbar.
            float rowWidth = overflow ? content.width - 10 * S : content.width;
            for (int i = Scroll; i < Rows.Count; i++)
            {
                var row = Rows[i];
                // A row that doesn't fit whole waits for the next scroll.
                if (bottom + row.Height > content.yMax + 0.5f) break;
                // An entry's rows read as one panel: the panel behind starts at the leader and its tint,
                // winds through the rows, and closes under the last or where the list runs out.
                if (row.Group != 0 && (i == Scroll || Rows[i - 1].Group != row.Group))
                {
                    float h = row.Height;
                    // The panel grows only over following rows of the same group that still fit,
                    // so it closes where the visible list ends.
                    for (int j = i + 1; j < Rows.Count && Rows[j].Group == row.Group && bottom + h + Rows[j].Height <= content.yMax + 0.5f; j++)
                        h += Rows[j].Height;
                    Ui.Panel(new Rect(content.x, bottom, rowWidth, h), row.GroupFill, new Color(1, 1, 1, 0.08f), 8f, 1f);
                }
                float pad = row.Group != 0 ? 6 * S : 0f;
                row.Draw(new Rect(content.x + pad, bottom, rowWidth - pad * 2, row.Height));
                bottom += row.Height;
            }

            if (overflow)
            {
                // The thumb is the visible fraction of the track, at least 24 units. With 800
                // total, 400 of room and a 396 track it is 198 tall; 200 scrolled gives 0.5, which
                // places it 99 down.
                float scrolled = Rows.Take(Scroll).Sum(row => row.Height);
                var track = new Rect(content.xMax - 3 * S, content.y + 2 * S, 3 * S, content.height - 4 * S);
                Ui.Line(track, new Color(0.15f, 0.15f, 0.17f));
                float size = Mathf.Max(24 * S, track.height * content.height / total);
                float at = last > 0 ? Mathf.Clamp01(scrolled / Mathf.Max(1f, total - content.height)) : 0f;
                Ui.Line(new Rect(track.x, track.y + (track.height - size) * at, track.width, size), new Color(0.4f, 0.4f, 0.43f));
            }
        }

        // Whether the selected row is on screen; pinned rows always are.
        private static bool Showing(float room)
        {
            // at is the index of the row holding the selected control, or -1 when no row holds it.
            var at = Rows.FindIndex(r =>
                r.Focus != null && Array.IndexOf(r.Focus, _selected) >= 0);
            // Pinned rows are the admin first row, a pinned top row, and anything at or after the
            // detached tray.
            if ((at == 0 && (Current == Tab.AdminCtrl || _pinnedTop))
                || at >= _pinnedFrom) return true;
            if (at < Scroll) return false;
            float span = 0f;
            // The selected row counts as shown when the rows from Scroll through it fit in the
            // room.
            for (int i = Scroll; i <= at; i++) span += Rows[i].Height;
            return span <= room + 0.5f;
        }

        private static void Reveal(List<string> focus, int last, float room)
        {
            int at = Rows.FindIndex(r =>
                r.Focus != null && Array.IndexOf(r.Focus, _selected) >= 0);
            // A pinned row, and the tray, are shown wherever the scroll sits.
            if (at < 0 || at >= _pinnedFrom || (at == 0 && _pinnedTop)) return;
            // The first choice scrolls to the top, the last as far down as the list goes.
            if (_selected == focus[0]) Scroll = 0;
            else if (_selected == focus[focus.Count - 1]) Scroll = Mathf.Min(last, at);
            // Scroll is kept at or above the selected row so that row is never hidden above the
            // list.
            Scroll = Mathf.Min(Scroll, at);
            float span = 0f;
            for (int i = Scroll; i <= at; i++) span += Rows[i].Height;
            // Scroll moves down a row at a time until the selected row fits. With 40-unit rows,
            // 100 of room and the selection in row 3, Scroll goes 0, 1, 2.
            while (span > room + 0.5f && Scroll < at) { span -= Rows[Scroll].Height; Scroll++; }
        }

        private static void HomeBar(Rect r)
        {
            // Home draws no seam: the rows sit on the wallpaper.
            if (Current != Tab.Home)
                Ui.Line(new Rect(r.x + 10 * S, r.y, r.width - 20 * S, Mathf.Max(1f, S)), new Color(1f, 1f, 1f, 0.08f));
            // The hint depends on mouse or key mode, the key layout, and whether Home is showing;
            // games get no hint.
            bool wasd = PhoneKeys.Wasd;
            string hint = IsGame(Current) ? ""
                : UsingMouse ? L.T("Click to choose · Back arrow: back")
                : Current == Tab.Home ? (wasd ? L.T("W A S D choose, E opens")
                    : L.T("Arrows choose, Enter opens"))
                    : (wasd ? L.T("W A S D move, E presses, Backspace: back")
                    : L.T("Arrows move, Enter presses, Backspace: back"));
            if (hint.Length > 0)
                Ui.Label(new Rect(r.x + 8 * S, r.y + 6 * S, r.width - 16 * S, 18 * S), FitRow(hint, 11f, r.width - 16 * S),
                    11f, Ui.Muted, TextAnchor.MiddleCenter);
            var strip = new Rect(r.center.x - 50 * S, r.yMax - 12 * S, 100 * S, 5 * S);
            var hit = new Rect(r.center.x - 70 * S, r.yMax - 28 * S, 140 * S, 28 * S);
            bool back = Current != Tab.Home;
            // The hit rect is recorded under "phone:home", the same name set in LastClicked when
            // it fires.
            Ui.Spots["phone:home"] = hit;
            Ui.Panel(strip, new Color(1f, 1f, 1f, back && UsingMouse && Ui.Hover(hit) ? 0.8f : 0.45f), null, 3f, 1.5f);
            // The bar goes home on a real button press or on Ui.FakeClick, and only away from
            // Home.
            if (back && (GUI.Button(hit, GUIContent.none, GUIStyle.none) || Ui.FakeClick(hit)))
            { Ui.Click(); Ui.LastClicked = "phone:home"; GoHome(); }
        }

        // Queues a row of the given height; the named controls make it selectable.
        private static void Add(float height, Action<Rect> draw, params string[] focus)
            => Rows.Add(new Row { Height = height * S, Draw = draw,
                Focus = focus != null && focus.Length > 0 ? focus : null });

        /// <summary>
        /// Placeholder draw for rows that were already drawn and emptied in DrawRows.
        /// </summary>
        private static void EmptyRow(Rect r) { }

        // A small upper-case section heading.
        private static void Heading(string text)
            => Add(28f, r => Ui.Label(new Rect(r.x, r.y + 8 * S, r.width, r.height - 8 * S),
                text.ToUpperInvariant(), 12f, Ui.Muted, TextAnchor.MiddleLeft), Array.Empty<string>());

        private static void AppHeading(string text) { }

        /// <summary>
        /// The back button sits on the left, and the title keeps the same gap on both sides so it
        /// stays centred.
        /// </summary>
        private static void AppHeader(Rect r)
        {
            var backSpot = new Rect(r.x, r.y + 2 * S, 36 * S, 36 * S);
            if (Ui.Button(backSpot, "‹", Ui.Yellow, 20f, false, true, "phone:headerback"))
                GoBack();
            float gap = backSpot.width + 8 * S;
            var title = new Rect(r.x + gap, r.y, r.width - gap * 2, r.height);
            if (Current == Tab.Messages && ThreadOpen != 0)
            {
                var character = Texts.ThreadWith(ThreadOpen);
                // The name comes from the thread's character first, then the room player's
                // nickname, and is passed through SafeName with the thread id.
                string raw = character?.Name ?? PhotonNetwork.CurrentRoom?.GetPlayer(ThreadOpen)?.NickName;
                string them = PhoneName(Guard.Guard.SafeName(raw, ThreadOpen));
                float pip = 24f * S, space = 6f * S;
                // The initial and the name, centred together.
                string fitted = FitRow(them, 14f, title.width - pip - space, true);
                // The disc and the fitted name are measured as one group so the pair can be
                // centred.
                float group = Mathf.Min(title.width, pip + space + Ui.Width(fitted, 14, true));
                float left = title.center.x - group / 2;
                var mark = new Rect(left, title.center.y - pip / 2, pip, pip);
                Disc(mark, new Color(0.22f, 0.21f, 0.19f));
                Ui.Label(mark, Initial(them), 12f, Ui.Text, TextAnchor.MiddleCenter, true);
                Ui.Label(new Rect(mark.xMax + space, r.y, group - pip - space + 2 * S, r.height),
                    fitted, 14f, Ui.Text, TextAnchor.MiddleLeft, true);
            }
            else Ui.Label(title, FitRow(AppName(Current), 14f, title.width, true),
                14f, Ui.Text, TextAnchor.MiddleCenter, true);
            Ui.Line(new Rect(r.x, r.yMax, r.width, S), new Color(0.25f, 0.23f, 0.22f, 0.45f));
        }

        // Joins the rows added since first into one panel with the given tint.
        private static void GroupRows(int first, Color fill)
        {
            for (int i = first; i < Rows.Count; i++)
            {
                // Group ids are first plus 1, so a group starting at row 0 still gets a nonzero
                // id, since 0 means ungrouped in DrawRows.
                Rows[i].Group = first + 1;
                Rows[i].GroupFill = fill;
            }
        }

        /// <summary>
        /// The paragraph height is divided by S because Add multiplies by S again, and 4 units of
        /// padding are added.
        /// </summary>
        private static void Note(string text, Color colour, float width)
            => Add(Ui.ParagraphHeight(text, 12f, width) / S + 4f,
                r => Ui.Paragraph(new Rect(r.x, r.y + 2 * S, r.width, r.height - 2 * S), text, 12f, colour), Array.Empty<string>());
    }
}
