using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using LateJoinPlus.Core;

namespace LateJoinPlus.Moderation
{
    /// <summary>Drawing primitives shared by the gallery and the overlays on top of it: rounded
    /// panels built in code (so they match the game instead of the stock GUI skin), in-game
    /// controls, and text styles that use the game's own font.</summary>
    internal static class Ui
    {
        internal static readonly Color Yellow = new Color(1.00f, 0.82f, 0.13f);
        internal static readonly Color Orange = new Color(1.00f, 0.56f, 0.12f);
        internal static readonly Color Red = new Color(1.00f, 0.38f, 0.33f);
        internal static readonly Color Green = new Color(0.45f, 0.90f, 0.45f);
        internal static readonly Color Blue = new Color(0.42f, 0.78f, 1.00f);
        internal static readonly Color Text = new Color(0.96f, 0.94f, 0.90f);
        internal static readonly Color Muted = new Color(0.68f, 0.65f, 0.60f);
        internal static readonly Color Fill = new Color(0.07f, 0.06f, 0.05f, 0.90f);

        // Rounded rectangles are textures built once in code and cached as GUIStyles with a
        // matching border, one per corner radius and rim width (0 = filled).
        private static readonly Dictionary<int, GUIStyle> Fills = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<int, GUIStyle> Rims = new Dictionary<int, GUIStyle>();

        private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();

        /// <summary>Name of the control last clicked.</summary>
        internal static string LastClicked = "";

        internal static readonly Color Cyan = new Color(0.37f, 0.84f, 1.00f);

        /// <summary>The on-screen place of each control — buttons keyed by their label,
        /// toggles by "toggle:name", sliders by "slider:name", fields by "field:focus-name".</summary>
        internal static readonly Dictionary<string, Rect> Spots = new Dictionary<string, Rect>();

        /// <summary>User size override for the world-space panel; 0 = auto from screen height.</summary>
        internal static float Override;

        /// <summary>
        /// The scale follows screen height against 1080p and is clamped: 1440 gives 1.33, 720 still
        /// gives 1.0, and 4320 is held at 2.5.
        /// </summary>
        internal static float S =>
            Override > 0f ? Override : Mathf.Clamp(Screen.height / 1080f, 1.0f, 2.5f);

        internal static Color Alpha(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        /// <summary>
        /// Fill and rim textures live in separate caches, and the key packs radius and rim into one
        /// int: radius 10 with rim 2 gives 10 * 16 + 2 = 162. A cached style is rebuilt when its
        /// texture has been destroyed, because a destroyed Unity object compares equal to null even
        /// while the style is still in the dictionary.
        /// </summary>
        private static GUIStyle Rounded(int radius, int rim)
        {
            var cache = rim > 0 ? Rims : Fills;
            int key = radius * 16 + rim;
            if (cache.TryGetValue(key, out GUIStyle made) && made.normal.background != null) return made;

            // The texture is just large enough for two corners plus a 2px margin (radius 10 gives
            // 24x24). The border of radius + 2 on each side keeps the corners unscaled when
            // GUIStyle stretches the texture over a larger rect.
            int size = radius * 2 + 4;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            // The centre is size / 2; with c = 12 and radius 10, the flat part of the rectangle
            // spans 2px around the centre, and everything beyond it is rounded corner.
            float c = size / 2f;
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Signed distance to the rounded rectangle's edge: >0 outside, <0 inside.
                float dx = Mathf.Abs(x + 0.5f - c) - (c - radius);
                float dy = Mathf.Abs(y + 0.5f - c) - (c - radius);
                // This is the standard rounded-box distance: the length of the outside offset,
                // plus the inside term (the larger of dx and dy, capped at 0), minus the radius.
                float d = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude
                          + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                float alpha = Mathf.Clamp01(0.5f - d);                 // 1px anti-aliased edge
                if (rim > 0)
                    alpha *= 1f - Mathf.Clamp01(0.5f - (d + rim));     // hollow inside: stroke only
                px[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
            tex.SetPixels(px);
            // Apply must follow SetPixels, or the GPU copy of the texture keeps its blank
            // contents.
            tex.Apply();
            made = new GUIStyle
            {
                border = new RectOffset(radius + 2, radius + 2, radius + 2, radius + 2)
            };
            made.normal.background = tex;
            cache[key] = made;
            return made;
        }

        internal static void Panel(Rect r, Color fill, Color? rim = null, float radius = 10f,
            float rimWidth = 1.5f)
        {
            // The panel only draws on Repaint, so Layout and input events cost nothing and IMGUI
            // never sees a texture draw outside painting.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            // The radius is capped at half the rect's shorter side, so short rects become pills
            // rather than overlapping corners. It is never below 2. Radius 10 at S 1.5 on a
            // 12px-tall rect gives 6.
            int corner = Mathf.Max(2, Mathf.RoundToInt(Mathf.Min(radius * S, r.height / 2f, r.width / 2f)));
            // GUI.color tints every later draw, so it is saved and restored around the tinted
            // draws.
            var prev = GUI.color;
            if (fill.a > 0f)
            {
                GUI.color = fill;
                Rounded(corner, 0).Draw(r, false, false, false, false);
            }
            if (rim.HasValue)
            {
                GUI.color = rim.Value;
                Rounded(corner, Mathf.Max(1, Mathf.RoundToInt(rimWidth * S)))
                    .Draw(r, false, false, false, false);
            }
            GUI.color = prev;
        }

        internal static void Line(Rect r, Color c)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        // ── The game's own font ───────────────────────────────────────────────
        // IMGUI labels can't use TextMesh Pro's assets, but they can use the underlying font —
        // the menu's buttons are TMP over it, and grabbing the same one makes the overlays read
        // as part of the game instead of as a mod's debug window.

        private static Font _font;
        private static float _nextFontLook;
        private static bool _fontLogged;

        /// <summary>The CJK fallback font when one is available, otherwise the game's own font
        /// (null until it has been found).</summary>
        internal static Font GameFont
        {
            get
            {
                Font cjk = CjkFont.Font;
                if (cjk != null) return cjk;
                // A miss is retried every few seconds, since the game's fonts may load after the
                // menus do.
                if (_font == null && Time.unscaledTime >= _nextFontLook)
                {
                    // A miss is retried at most once every five seconds of unscaled time, so the
                    // searches still run while the game is paused.
                    _nextFontLook = Time.unscaledTime + 5f;
                    _font = FindGameFont(out string from);
                    // A miss is logged only the first time, while every successful find is logged.
                    if (_font != null || !_fontLogged)
                    {
                        _fontLogged = true;
                        Log.Debug(_font != null
                            ? "Overlays use the game's font '" + _font.name + "' (" + from + ")."
                            : "Overlays: the game's font isn't available yet (" + from + "); using the default font.");
                    }
                }
                return _font;
            }
        }

        /// <summary>The source font behind the menu buttons' TextMesh Pro labels, else that of any
        /// loaded TextMesh Pro font asset; <paramref name="from"/> says where it was found or why
        /// none was.</summary>
        private static Font FindGameFont(out string from)
        {
            try
            {
                // The menu's buttons are TextMesh Pro labels built from the game's font asset; the
                // font those assets are rooted in is the game's own.
                foreach (var button in Resources.FindObjectsOfTypeAll<MenuButton>())
                {
                    // The true argument also searches inactive children, so hidden menu buttons
                    // still count.
                    var label = button != null ? button.GetComponentInChildren<TMPro.TMP_Text>(true) : null;
                    Font font = label != null && label.font != null ? label.font.sourceFontFile : null;
                    if (font != null)
                    {
                        from = "menu button text '" + label.font.name + "'";
                        return font;
                    }
                }
                var fonts = Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>();
                // This fallback takes the first asset in whatever order FindObjectsOfTypeAll
                // returns, which may not be the same between runs.
                var first = fonts.FirstOrDefault(f => f != null && f.sourceFontFile != null);
                if (first != null)
                {
                    from = "font asset '" + first.name + "'";
                    return first.sourceFontFile;
                }
                from = fonts.Length + " TextMesh Pro font(s) without a source font: " +
                        string.Join(", ", fonts.Where(f => f != null).Select(f => f.name).Distinct().Take(8));
            }
            catch (Exception e) { from = e.Message; }
            return null;
        }

        /// <summary>IMGUI draws the game's font smaller than its default face at the same nominal
        /// size, so the game's font is sized up to match; the CJK font needs no scaling.</summary>
        internal static float GameFontScale => CjkFont.InUse ? 1f : GameFontScale_Value;
        private const float GameFontScale_Value = 1.3f;

        /// <summary>Cached per (size, anchor, bold, font): IMGUI only rebuilds a style's font atlas
        /// when the font or size changes, and that rebuild is the expensive part. (The game's font
        /// draws with no stroke, so text gets a hard dark shadow instead, see
        /// <see cref="Label"/>.)</summary>
        internal static GUIStyle Style(float size, TextAnchor anchor = TextAnchor.MiddleLeft,
            bool bold = false)
        {
            var font = GameFont;
            // The size is scaled for the screen, then enlarged for the game's font, and never
            // drops below 8px. At size 14 and S 1 with the game's font, this gives 18px.
            var px = Mathf.Max(8, Mathf.RoundToInt(size * S * (font != null ? GameFontScale : 1f)));
            // The anchor (at most 8) times 10 plus the flags stays below 1000, so different px
            // values never collide. For example, px 18, MiddleCenter (4), bold, game font gives
            // 18046; the CJK flag adds 100000000.
            int key = px * 1000 + (int)anchor * 10 + (bold ? 1 : 0) + (font != null ? 5 : 0)
                       + (CjkFont.InUse ? 100000000 : 0);
            if (!Styles.TryGetValue(key, out var st))
            {
                st = new GUIStyle(GUI.skin.label)
                {
                    font = font, fontSize = px,
                    fontStyle = bold && font == null ? FontStyle.Bold : FontStyle.Normal,
                    alignment = anchor, richText = true, wordWrap = false,
                    clipping = TextClipping.Overflow,
                    padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0)
                };
                Styles[key] = st;
            }
            return st;
        }

        /// <summary>Draws a label with a hard dark shadow, and a faint glow around larger text.</summary>
        internal static void Label(Rect r, string text, float size, Color colour,
            TextAnchor anchor = TextAnchor.MiddleLeft, bool bold = false)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint
                || string.IsNullOrEmpty(text)) return;
            var st = Style(size, anchor, bold);
            // Colour tags are stripped for the glow and shadow copies, so those copies take the
            // style colour instead of the tag colours.
            string plain = Regex.Replace(text, "</?color[^>]*>", "");

            // The shadow offset grows with the scale but stays at least one whole pixel.
            float shadow = Mathf.Max(1f, S);
            // The cached style is shared by every caller, so its text colour is restored after
            // drawing.
            var prev = st.normal.textColor;

            // Bigger type gets a glow: faint copies of the text offset around it.
            if (size >= 20f)
            {
                st.normal.textColor = new Color(colour.r, colour.g, colour.b,
                    0.13f * colour.a);
                float diag = 1.6f * S;
                for (int i = 0; i < 8; i++)
                {
                    // Eight copies at 45-degree steps, 1.6 * S away, form the glow ring around the
                    // text.
                    float ang = i * Mathf.PI / 4f;
                    GUI.Label(new Rect(r.x + Mathf.Cos(ang) * diag, r.y + Mathf.Sin(ang) * diag,
                        r.width, r.height), plain, st);
                }
            }

            // Dark hard shadow first, then the colour over it.
            st.normal.textColor = new Color(0f, 0f, 0f, 0.7f * colour.a);
            GUI.Label(new Rect(r.x + shadow, r.y + shadow, r.width, r.height), plain, st);
            st.normal.textColor = colour;
            GUI.Label(r, text, st);
            st.normal.textColor = prev;
        }

        internal static float Width(string text, float size, bool bold = false)
        {
            return Style(size, bold: bold).CalcSize(new GUIContent(text)).x;
        }

        /// <summary>A keycap ("[F9]" style) followed by what it does; returns the drawn width.</summary>
        internal static float Key(float x, float y, float h, string key, string what, float size)
        {
            // The key can be given with or without square brackets; they are stripped and the
            // panel draws the cap.
            string cap = key.Trim('[', ']');
            // The cap is at least as wide as it is tall, so single letters sit in square keys.
            float capW = Mathf.Max(h, Width(cap, size, true) + 12f * S);
            Panel(new Rect(x, y, capW, h), Alpha(Yellow, 0.16f), Alpha(Yellow, 0.85f), 5f, 1f);
            Label(new Rect(x, y, capW, h), cap, size, Yellow, TextAnchor.MiddleCenter, true);
            float w = capW;
            if (!string.IsNullOrEmpty(what))
            {
                Label(new Rect(x + capW + 6f * S, y, 300f * S, h), what, size, Muted);
                w += 6f * S + Width(what, size);
            }
            return w;
        }

        // ── Controls ──────────────────────────────────────────────────────────

        private static bool Painting => Event.current != null && Event.current.type == EventType.Repaint;

        /// <summary>
        /// Outside an IMGUI event, the mouse comes from Input, whose y axis points up, so it is
        /// flipped to GUI coordinates.
        /// </summary>
        internal static Vector2 Mouse => Event.current != null
            ? Event.current.mousePosition
            : new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

        internal static bool Hover(Rect r) { return r.Contains(Mouse); }

        /// <summary>Reports no click: simulated clicks are not part of this build.</summary>
        internal static bool FakeClick(Rect r) { return false; }

        /// <summary>Plays the game's menu click effect; failures are ignored.</summary>
        internal static void Click()
        {
            try
            {
                var manager = MenuManager.instance;
                if (manager != null)
                    manager.MenuEffectClick(MenuManager.MenuClickEffectType.UiChange, null,
                        1f, 0.5f, true, false);
            }
            catch { }
        }

        internal static bool Button(Rect r, string text, Color colour, float size = 14f,
            bool on = false, bool enabled = true, string spot = null)
        {
            bool hot = enabled && Hover(r);
            // Controls record their rect before drawing, keyed by spot or else by label, so two
            // buttons with the same label and no spot share one entry.
            Spots[spot ?? text] = r;
            Panel(r, Alpha(colour, on ? 0.30f : hot ? 0.20f : 0.08f),
                Alpha(colour, !enabled ? 0.25f : hot || on ? 0.95f : 0.6f), 6f, 1f);
            Label(r, Fit(text, size, r.width - 10f * S, bold: true), size,
                enabled ? colour : Alpha(colour, 0.4f), TextAnchor.MiddleCenter, true);
            // An invisible GUI.Button is drawn over the panel only to catch the click; the panel
            // and label underneath are drawn by hand.
            if (enabled && (GUI.Button(r, GUIContent.none, GUIStyle.none) || FakeClick(r)))
            {
                Ui.Click();
                LastClicked = spot ?? text;
                return true;
            }
            return false;
        }

        /// <summary>A settings row: label (+ small hint) on the left, pill switch at the right.</summary>
        internal static bool ToggleRow(Rect r, string label, string hint, bool value,
            string spot = null)
        {
            bool hot = Hover(r);
            string key = "toggle:" + (spot ?? label);
            Spots[key] = r;
            Panel(r, new Color(1f, 1f, 1f, hot ? 0.07f : 0.04f), radius: 8f);
            float pad = 14f * S;
            float sw = 44f * S, swH = 22f * S;
            var text = new Rect(r.x + pad, r.y, r.width - pad * 3f - sw, r.height);
            if (string.IsNullOrEmpty(hint))
                Label(text, Fit(label, 16f, text.width), 16f, Ui.Text);
            else
            {
                Label(new Rect(text.x, r.y + 4f * S, text.width, r.height / 2f),
                    Fit(label, 16f, text.width), 16f, Ui.Text);
                Label(new Rect(text.x, r.y + r.height / 2f - 2f * S, text.width, r.height / 2f),
                    Fit(hint, 12f, text.width), 12f, Ui.Muted);
            }
            var sr = new Rect(r.xMax - pad - sw, r.y + (r.height - swH) / 2f, sw, swH);
            Panel(sr, value ? Alpha(Ui.Yellow, 0.9f) : new Color(1, 1, 1, 0.14f),
                radius: 11f);
            float knob = swH - 6f * S;
            Panel(new Rect(value ? sr.xMax - knob - 3f * S : sr.x + 3f * S, sr.y + 3f * S, knob, knob),
                value ? Fill : Ui.Text, radius: knob / 2f);
            if (GUI.Button(r, GUIContent.none, GUIStyle.none) || FakeClick(r))
            {
                Ui.Click();
                LastClicked = key;
                // The toggle returns the flipped value on the click frame; otherwise it returns
                // the value unchanged, so callers can assign the result directly.
                return !value;
            }
            return value;
        }

        /// <summary>Slider row: label left, current value (caller formats it) right, track below —
        /// so the row keeps its height when the value's text is wider than a fixed-width slider.</summary>
        internal static float SliderRow(Rect r, string label, float value, float min, float max,
            string shown, out bool released, string spot = null)
        {
            Panel(r, new Color(1f, 1f, 1f, Hover(r) ? 0.07f : 0.04f), radius: 8f);
            float pad = 14f * S;
            // The value text is measured first so the label is fitted into what is left and never
            // runs under it.
            float valueW = Width(shown, 15f) + 8f * S;
            Label(new Rect(r.x + pad, r.y + 3f * S, r.width - pad * 2f - valueW, r.height / 2f),
                Fit(label, 15f, r.width - pad * 2f - valueW), 15f, Ui.Text);
            Label(new Rect(r.x + pad, r.y + 3f * S, r.width - pad * 2f, r.height / 2f),
                shown, 15f, Ui.Yellow, TextAnchor.MiddleRight);
            var track = new Rect(r.x + pad, r.y + r.height * 0.58f, r.width - pad * 2f, r.height * 0.34f);
            Spots["slider:" + (spot ?? label)] = track;
            return Slider(track, value, min, max, out released);
        }

        /// <summary>A draggable slider: lighter panel track with a yellow fill up to the value and a
        /// round knob. Sets <paramref name="released"/> for one frame when the drag ends so callers
        /// can persist the value.</summary>
        internal static float Slider(Rect r, float value, float min, float max, out bool released)
        {
            released = false;
            // GetControlID must be called on every event in the same order, or hotControl would
            // point to a different slider between frames.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            float ValueAt(Vector2 m) =>
                Mathf.Lerp(min, max, Mathf.Clamp01((m.x - r.x) / Mathf.Max(1f, r.width)));

            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && r.Contains(e.mousePosition))
                    {
                        // Taking hotControl makes drags and the release reach this slider even
                        // after the mouse leaves the track.
                        GUIUtility.hotControl = id;
                        value = ValueAt(e.mousePosition);
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        value = ValueAt(e.mousePosition);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        released = true;
                        Ui.Click();
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    // InverseLerp returns 0 when min equals max, so the knob then sits at the left
                    // end.
                    float t = Mathf.InverseLerp(min, max, value);
                    float th = 6f * S;
                    var trackR = new Rect(r.x, r.center.y - th / 2f, r.width, th);
                    Panel(trackR, new Color(1f, 1f, 1f, 0.12f), radius: 3f);
                    // The fill is at least as wide as the track is thick, so even a zero value
                    // shows a round yellow stub.
                    Panel(new Rect(trackR.x, trackR.y, Mathf.Max(th, trackR.width * t), th),
                        Ui.Yellow, radius: 3f);
                    float nk = 16f * S;
                    Panel(new Rect(trackR.x + trackR.width * t - nk / 2f, r.center.y - nk / 2f, nk, nk),
                        Ui.Text, Alpha(Ui.Yellow, 0.9f), nk / 2f);
                    break;
            }
            return value;
        }

        /// <summary>A text field that fits its box: the game's font at the labels' size, light text
        /// on the dim panel, a yellow caret, and a hint that shows while the field is empty and
        /// unfocused.</summary>
        internal static string Field(Rect r, string name, string text, string placeholder)
        {
            // Focus is read before the field is drawn, so it reflects the state from the previous
            // event.
            bool focused = GUI.GetNameOfFocusedControl() == name;
            Spots["field:" + name] = r;
            Panel(r, new Color(0f, 0f, 0f, 0.35f), Alpha(Yellow, focused ? 0.9f : Hover(r) ? 0.55f : 0.3f),
                6f, 1f);
            var shared = Style(15f);
            // The field style is rebuilt only when the shared label style's size or font changes.
            // That also picks up the game's font once it loads.
            if (_field == null || _fieldPx != shared.fontSize || _fieldFont != shared.font)
            {
                _fieldPx = shared.fontSize; _fieldFont = shared.font;
                _field = new GUIStyle(GUI.skin.textField)
                {
                    font = shared.font, fontSize = shared.fontSize,
                    alignment = TextAnchor.MiddleLeft,
                    // A hard edge, not an ellipsis: text longer than the box is visibly clipped.
                    clipping = TextClipping.Clip,
                    padding = new RectOffset(Mathf.RoundToInt(10f * S), Mathf.RoundToInt(10f * S), 0, 0),
                    margin = new RectOffset(0, 0, 0, 0), border = new RectOffset(0, 0, 0, 0),
                    richText = false
                };
                foreach (var state in new[] { _field.normal, _field.hover, _field.focused,
                                              _field.active, _field.onNormal, _field.onFocused })
                {
                    // Every state shares the same look: no background (the panel provides it) and
                    // light text.
                    state.background = null; state.textColor = Text;
                }
            }
            var prevCaret = GUI.skin.settings.cursorColor;
            // The caret colour is a skin-wide setting, so it is set just for this field and
            // restored right after.
            GUI.skin.settings.cursorColor = Yellow;
            GUI.SetNextControlName(name);
            // Input is limited to 80 characters; a null text is treated as empty.
            string result = GUI.TextField(r, text ?? "", 80, _field);
            GUI.skin.settings.cursorColor = prevCaret;
            if (FakeClick(r)) GUI.FocusControl(name);
            if (string.IsNullOrEmpty(result) && !focused)
                Label(new Rect(r.x + 10f * S, r.y, r.width - 20f * S, r.height),
                    Fit(placeholder, 15f, r.width - 20f * S), 15f, Alpha(Ui.Muted, 0.8f));
            return result;
        }

        private static GUIStyle _field; private static int _fieldPx; private static Font _fieldFont;

        /// <summary>A section inside a body, with a title unless <paramref name="heading"/> is
        /// empty; returns the padded content rect below the title.</summary>
        internal static Rect Card(Rect r, string heading)
        {
            Panel(r, new Color(1f, 1f, 1f, 0.035f), Alpha(Yellow, 0.16f), 10f, 1f);
            float pad = 16f * S;
            if (string.IsNullOrEmpty(heading))
                return new Rect(r.x + pad, r.y + pad, r.width - pad * 2f, r.height - pad * 2f);
            Label(new Rect(r.x + pad, r.y + 8f * S, r.width - pad * 2f, 24f * S),
                Fit(heading.ToUpperInvariant(), 13f, r.width - pad * 2f), 13f, Ui.Muted);
            // The content starts 38 * S below the top of the card, leaving room for the title,
            // which sits 8 * S down and is 24 * S tall.
            return new Rect(r.x + pad, r.y + 38f * S, r.width - pad * 2f, r.height - 38f * S - pad);
        }

        /// <summary>The longest prefix of <paramref name="text"/> (plus "…") that fits in
        /// <paramref name="room"/> points, found by a binary search over prefix width, so a label
        /// stays on one line.</summary>
        internal static string Fit(string text, float size, float room, bool bold = false)
        {
            text = text ?? "";
            // Text that already fits is returned with its markup; a room of zero or less also
            // returns the text unchanged.
            if (room <= 0f || Width(text, size, bold) <= room) return text;
            text = Regex.Replace(text, "</?color[^>]*>", "");   // markup is dropped so that what is
            int lo = 0, hi = text.Length;                       // measured is what is drawn
            while (lo < hi)
            {
                // The midpoint rounds up so that setting lo = mid always makes progress. If
                // nothing fits, lo ends at 0 and only "…" is returned.
                int mid = (lo + hi + 1) / 2;
                if (Width(text.Substring(0, mid).TrimEnd() + "…", size, bold) <= room) lo = mid;
                else hi = mid - 1;
            }
            return text.Substring(0, lo).TrimEnd() + "…";
        }

        /// <summary>A body's text: wraps within the rect and is clipped at its edges.</summary>
        internal static void Paragraph(Rect r, string text, float size, Color colour)
        {
            if (!Painting || string.IsNullOrEmpty(text)) return;
            var shared = Style(size);
            // The wrapping style is copied from the shared one and rebuilt on the same size or
            // font change as the field style.
            if (_wrap == null || _wrapPx != shared.fontSize || _wrapFont != shared.font)
            {
                _wrapPx = shared.fontSize; _wrapFont = shared.font;
                _wrap = new GUIStyle(shared)
                {
                    wordWrap = true, alignment = TextAnchor.UpperLeft,
                    clipping = TextClipping.Clip
                };
            }
            var prev = _wrap.normal.textColor;
            _wrap.normal.textColor = colour;
            GUI.Label(r, text, _wrap);
            _wrap.normal.textColor = prev;
        }

        private static GUIStyle _wrap; private static int _wrapPx; private static Font _wrapFont;

        /// <summary>The game's font has no private-use-area icons, so keyboard keys can't be
        /// drawn as icons — only names are available for most of them.</summary>
        internal static string KeyCap(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.None: return "";
                case KeyCode.PageUp: return "PG UP";
                case KeyCode.PageDown: return "PG DN";
                // Unity numbers mouse buttons from 0, so Mouse3 is the fourth button, which
                // players call mouse 4.
                case KeyCode.Mouse3: return "MOUSE 4";
                case KeyCode.Mouse4: return "MOUSE 5";
                default: return key.ToString().ToUpperInvariant();
            }
        }
    }

    /// <summary>Developer-only layout checks: calls compile to nothing unless DEVTOOLS is
    /// defined.</summary>
    internal static class UiPreview
    {
        /// <summary>Records a control for the developer build.</summary>
        [System.Diagnostics.Conditional("DEVTOOLS")]
        internal static void Report(string what) { }

        /// <summary>Checks whether a label's plain text overflows its rect in the developer build.</summary>
        [System.Diagnostics.Conditional("DEVTOOLS")]
        internal static void CheckLabel(Rect r, string plain, GUIStyle style, string where) { }
    }
}
