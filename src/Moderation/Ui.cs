using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using LateJoinPlus.Core;

namespace LateJoinPlus.Moderation
{
    /// <summary>Drawing helpers: rounded panels, soft glow text, click sound.</summary>
    internal static class Ui
    {
        internal static readonly Color Yellow = new Color(1f, 0.82f, 0.13f);
        internal static readonly Color Orange = new Color(1f, 0.56f, 0.12f);
        internal static readonly Color Red    = new Color(1f, 0.38f, 0.33f);
        internal static readonly Color Green  = new Color(0.45f, 0.9f, 0.45f);
        internal static readonly Color Blue   = new Color(0.42f, 0.78f, 1f);
        internal static readonly Color Text   = new Color(0.96f, 0.94f, 0.90f);
        internal static readonly Color Muted  = new Color(0.68f, 0.65f, 0.60f);
        internal static readonly Color Fill   = new Color(0.07f, 0.06f, 0.05f, 0.9f);
        internal static readonly Color Cyan   = new Color(0.37f, 0.84f, 1f);

        /// <summary>Where each control was last drawn, keyed by its spot name.</summary>
        internal static readonly Dictionary<string, Rect> Spots = new Dictionary<string, Rect>();
        /// <summary>Spot name of the control clicked last.</summary>
        internal static string LastClicked = "";

        /// <summary>Overlay scale: how many times the 1080p-tuned pixel size to draw at. 0 = off.</summary>
        internal static float Override;
        /// <summary>Phone-dock look: chunkier toggles and sliders, wrapping button text.</summary>
        internal static bool PhoneLook;
        /// <summary>UI scale factor: the override when one is set, otherwise a resolution-based
        /// default. Pixel constants throughout this class are written for 1080p.</summary>
        internal static float S
            => Override > 0f ? Override : Mathf.Clamp(Screen.height / 1080f, 1f, 2.5f);

        internal static Color Alpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        // Anti-aliased panel backgrounds: a pre-rendered 9-sliced signed-distance texture — a
        // rounded fill plus a thin rim of uniform width — draws smooth at any size.
        private static readonly Dictionary<int, GUIStyle> Fills = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<int, GUIStyle> Rims = new Dictionary<int, GUIStyle>();
        private static GUIStyle Rounded(int radius, int rim)
        {
            var cache = rim > 0 ? Rims : Fills;
            // Fill and rim textures live in separate caches; the key stays unique only while rim
            // is below 16 (radius 10, rim 2 → 162).
            int key = radius * 16 + rim;
            // A texture Unity has destroyed, for example on a scene unload, compares equal to
            // null, so the style is rebuilt rather than drawing nothing.
            if (cache.TryGetValue(key, out var existing) && existing.normal.background != null) return existing;
            // Two spare pixels beyond the corner on each side leave room for the one-pixel soft
            // edge (radius 10 → a 24 px texture).
            int size = radius * 2 + 4;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
                { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // inner is the half-size of the flat middle and always comes to 2 (radius 10: c = 12,
            // inner = 2).
            float c = size / 2f, inner = c - radius;
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Signed distance from each pixel centre to the rounded box edge: negative
                    // inside, zero on the edge, positive outside.
                    float dx = Mathf.Abs(x + 0.5f - c) - inner, dy = Mathf.Abs(y + 0.5f - c) - inner;
                    float d = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude
                              + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                    // Alpha ramps over one pixel across the edge (d = -0.5 → 1, d = +0.5 → 0),
                    // which gives the anti-aliasing.
                    float fill = Mathf.Clamp01(0.5f - d);
                    // Cutting away everything deeper than rim pixels inside the edge leaves a band
                    // of uniform width.
                    float a = rim > 0 ? fill * (1f - Mathf.Clamp01(0.5f - (d + rim))) : fill;
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            tex.SetPixels(px);
            tex.Apply();
            // Each border is half the texture, so corners always draw at native pixel size and the
            // rim never thickens when the rect is stretched.
            var style = new GUIStyle { border = new RectOffset(radius + 2, radius + 2, radius + 2, radius + 2) };
            style.normal.background = tex;
            cache[key] = style;
            return style;
        }

        /// <summary>Rounded panel with optional rim. Radius and rim are in 1080p pixels and scale with <see cref="S"/>.</summary>
        internal static void Panel(Rect r, Color fill, Color? rim = null, float radius = 10f, float rimWidth = 1.5f)
        {
            // GUIStyle.Draw only paints during Repaint, so layout and input passes leave at once.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            // The radius is capped at half the shorter side so opposite corners never overlap, and
            // it is at least 2 px. At S = 1.5 on a 20 px tall rect, min(15, 10) gives 10.
            int rPx = Mathf.Max(2, Mathf.RoundToInt(Mathf.Min(radius * S, r.height / 2f, r.width / 2f)));
            var prev = GUI.color;
            // Skipping a fully transparent fill lets callers draw a rim-only outline.
            if (fill.a > 0f) { GUI.color = fill; Rounded(rPx, 0).Draw(r, false, false, false, false); }
            if (rim != null)
            {
                GUI.color = rim.Value;
                // The rim is at least one pixel so it never vanishes at small scales.
                Rounded(rPx, Mathf.Max(1, Mathf.RoundToInt(rimWidth * S))).Draw(r, false, false, false, false);
            }
            // GUI.color tints everything drawn afterwards, so it must be put back.
            GUI.color = prev;
        }

        /// <summary>Flat fill (hairlines, progress bars). Repaint-only like Panel.</summary>
        internal static void Line(Rect r, Color c)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>A decoded picture, stretched to fill. <paramref name="alpha"/> multiplies the
        /// texture's own, so a dimmed background keeps its transparency.</summary>
        internal static void Image(Rect r, Texture2D tex, float alpha = 1f)
            => Image(r, tex, alpha, ScaleMode.StretchToFill);

        /// <summary><paramref name="radius"/> > 0 rounds the picture's own corners; the outside
        /// stays transparent, so whatever's behind shows through. Repaint-only like the rest of
        /// the class.</summary>
        internal static void Image(Rect r, Texture2D tex, float alpha, ScaleMode mode, float radius = 0f)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || tex == null) return;
            var prev = GUI.color;
            try
            {
                // Only the alpha of the surrounding GUI.color carries through, so an enclosing
                // fade still dims the picture while its RGB tint is ignored.
                GUI.color = new Color(1f, 1f, 1f, prev.a * Mathf.Clamp01(alpha));
                // radius here is in screen pixels and is not multiplied by S, unlike Panel.
                GUI.DrawTexture(r, tex, mode, true, 0f, GUI.color, 0f, radius);
            }
            finally { GUI.color = prev; }
        }

        /// <summary>The game's own font, borrowed: the TMP face its own menu buttons use,
        /// falling back to any TMP font asset — so the overlays read as part of the game rather than in
        /// the default OS face. Null until the game has loaded one.</summary>
        private static Font _font;
        private static float _nextFontLook;
        private static bool _fontLogged;
        internal static Font GameFont
        {
            get
            {
                // A CJK face, when present, always wins and skips probing entirely.
                var cjk = CjkFont.Font;
                if (cjk != null) return cjk;
                // Probing repeats at most every 5 seconds and only while no font is held. A held
                // font that gets destroyed compares null, so probing resumes.
                if (_font == null && Time.unscaledTime >= _nextFontLook)
                {
                    _nextFontLook = Time.unscaledTime + 5f;            // keep up with scene loads, don't spam probing
                    _font = FindGameFont(out string from);
                    // Each success is logged, but a failure is logged only the first time.
                    if (_font != null || !_fontLogged)
                    {
                        _fontLogged = true;
                        Log.Debug(_font != null
                            ? $"Overlays use the game's font '{_font.name}' ({from})."
                            : $"Overlays: the game's font isn't available yet ({from}); using the default font.");
                    }
                }
                return _font;
            }
        }

        private static Font FindGameFont(out string from)
        {
            try
            {
                // Prefer the font the game's own UI uses — its menu buttons — over the first TMP
                // font asset found, which needn't be the face the game draws its text in.
                foreach (var b in Resources.FindObjectsOfTypeAll<MenuButton>())
                {
                    // The true argument includes inactive children, so buttons on hidden menus
                    // still count.
                    var text = b != null ? b.GetComponentInChildren<TMP_Text>(true) : null;
                    // Only an asset with a source Font can be used by IMGUI.
                    var fromButton = text != null && text.font != null ? text.font.sourceFontFile : null;
                    if (fromButton != null) { from = $"menu button text '{text.font.name}'"; return fromButton; }
                }
                var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                var any = fonts.FirstOrDefault(f => f != null && f.sourceFontFile != null);
                if (any != null) { from = $"font asset '{any.name}'"; return any.sourceFontFile; }
                // The diagnostic names at most eight distinct assets to keep the log line short.
                from = $"{fonts.Length} TextMesh Pro font(s) without a source font: " +
                       string.Join(", ", fonts.Where(f => f != null).Select(f => f.name).Distinct().Take(8));
            }
            catch (Exception e) { from = e.Message; }
            // Null makes GameFont fall back to the default face and try again later.
            return null;
        }

        /// <summary>Size multiplier for the game's Latin face; a CJK face draws at its own size.</summary>
        internal static float GameFontScale => CjkFont.InUse ? 1f : 1.3f;

        private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
        internal static GUIStyle Style(float size, TextAnchor anchor = TextAnchor.MiddleLeft, bool bold = false)
        {
            var font = GameFont;
            // Never below 8 px. For example, size 14 at S = 1.5 with the game font gives 14 × 1.5
            // × 1.3 = 27.3, which rounds to 27.
            int px = Mathf.Max(8, Mathf.RoundToInt(size * S * (font != null ? GameFontScale : 1f)));
            // The key is packed as px × 1000, anchor × 10, then +1 for bold and +5 for a game
            // font, with a large offset for CJK. The 0/1/5/6 units digit keeps bold and font
            // apart.
            int key = px * 1000 + (int)anchor * 10 + (bold ? 1 : 0) + (font != null ? 5 : 0)
                      + (CjkFont.InUse ? 100000000 : 0);
            if (!Styles.TryGetValue(key, out var s))
            {
                // Copies GUI.skin.label, which is only reachable inside OnGUI. The styles are
                // cached and shared, so any caller that changes one must restore it.
                s = new GUIStyle(GUI.skin.label)
                {
                    // The game's own face for the Latin fallback. Bold only when falling back to the
                    // engine font, which synthesises it.
                    font = font, fontSize = px,
                    fontStyle = (bold && font == null) ? FontStyle.Bold : FontStyle.Normal,
                    alignment = anchor, richText = true, wordWrap = false, clipping = TextClipping.Overflow,
                    padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0),
                };
                Styles[key] = s;
            }
            return s;
        }

        /// <summary>Soft glow + drop shadow behind big text (a fake bloom, kept cheap — eight offset copies).</summary>
        internal static void Label(Rect r, string text, float size, Color colour,
            TextAnchor anchor = TextAnchor.MiddleLeft, bool bold = false, bool shadow = true)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            var s = Style(size, anchor, bold);
            // Rich-text colour tags would override the tinted shadow and glow colour, so those
            // copies use plain text.
            var plain = Regex.Replace(text, "</?color[^>]*>", "");   // glow and shadow drop the colour tags
            // The shadow offset is at least one pixel at any scale.
            float px = Mathf.Max(1f, S);
            var prev = s.normal.textColor;
            if (size >= 20f)                                                          // soft glow only pays off on big type
            {
                // Eight copies at 13% alpha each build up the soft halo.
                s.normal.textColor = new Color(colour.r, colour.g, colour.b, 0.13f * colour.a);
                const float step = Mathf.PI / 4f;
                float off = 1.6f * S;
                for (int i = 0; i < 8; i++)
                {
                    // The copies sit at 45° steps around a circle of radius 1.6 × S.
                    float a = i * step;
                    GUI.Label(new Rect(r.x + Mathf.Cos(a) * off, r.y + Mathf.Sin(a) * off, r.width, r.height), plain, s);
                }
            }
            if (shadow)
            {
                s.normal.textColor = new Color(0f, 0f, 0f, 0.7f * colour.a);
                GUI.Label(new Rect(r.x + px, r.y + px, r.width, r.height), plain, s);
            }
            s.normal.textColor = colour;
            GUI.Label(r, text, s);
            s.normal.textColor = prev;
        }

        internal static float Width(string text, float size, bool bold = false)
            => Style(size, TextAnchor.MiddleLeft, bold).CalcSize(new GUIContent(text)).x;

        /// <summary>A keycap chip followed by what it does; returns the x where the text ends.</summary>
        internal static float Key(float x, float y, float h, string key, string what, float size)
        {
            // "[F1]" becomes "F1".
            string cap = key.Trim('[', ']');
            // The chip is never narrower than it is tall. With h = 24, a 20 px caption at S = 1
            // gives w = 32.
            float w = Mathf.Max(h, Width(cap, size, true) + 12f * S);
            Panel(new Rect(x, y, w, h), Alpha(Yellow, 0.16f), Alpha(Yellow, 0.85f), 5f, 1f);
            Label(new Rect(x, y, w, h), cap, size, Yellow, TextAnchor.MiddleCenter, true);
            // The result is a width measured from x, not an absolute position. Continuing the
            // example, a 6 px gap and 50 px of text give 88.
            float outX = w;
            if (!string.IsNullOrEmpty(what))
            {
                Label(new Rect(x + w + 6f * S, y, 300f * S, h), what, size, Muted);
                outX += 6f * S + Width(what, size);
            }
            return outX;
        }

        /// <summary>Plays the game's own menu click sound.</summary>
        internal static void Click()
        {
            // Any failure in the game's menu code is swallowed so a missing sound never breaks
            // drawing.
            try
            {
                var menu = MenuManager.instance;
                if (menu != null) menu.MenuEffectClick(MenuManager.MenuClickEffectType.Action, null, 1f, 0.5f, true, false);
            }
            catch { }
        }

        /// <summary>A rimmed button; true on the frame it's clicked.</summary>
        internal static bool Button(Rect r, string text, Color colour, float size = 14f, bool arm = false, bool enabled = true, string spot = null)
        {
            // Only heights from 24·S up to 28·S are raised; smaller and larger buttons keep their
            // size.
            if (PhoneLook && r.height >= 24f * S && r.height < 28f * S) r.height = 28f * S;   // phone taps need reliable vertical room
            bool hover = enabled && Hover(r);
            // Spots is keyed by spot or text, so two controls with the same name overwrite each
            // other and the last one drawn wins.
            Spots[spot ?? text] = r;
            Panel(r, Alpha(colour, arm ? 0.3f : hover ? 0.2f : 0.08f), Alpha(colour, !enabled ? 0.25f : (hover || arm) ? 0.95f : 0.6f),
                6f, 1f);
            if (PhoneLook && Width(text, size, true) > r.width - 10f * S)
            {
                float f = size;                                                     // long action-sheet buttons: shrink, else wrap to two lines
                while (f > 9f && ParagraphHeight(text, f, r.width - 12f * S) > r.height - 4f * S) f -= 0.5f;
                Paragraph(new Rect(r.x + 6f * S, r.y + 2f * S, r.width - 12f * S, r.height - 4f * S),
                    text, f, enabled ? colour : Alpha(colour, 0.4f), TextAnchor.MiddleCenter);
            }
            else Label(r, Fit(text, size, r.width - 10f * S, true), size, enabled ? colour : Alpha(colour, 0.4f), TextAnchor.MiddleCenter, true);
            // An invisible button drawn last over the visuals catches the click. GUIStyle.none
            // paints nothing.
            if (enabled && (GUI.Button(r, GUIContent.none, GUIStyle.none) || FakeClick(r)))
            {
                Click();
                LastClicked = spot ?? text;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A row with a label (and optional hint) and a switch on the right; returns the new
        /// value when clicked.
        /// </summary>
        internal static bool ToggleRow(Rect r, string label, string hint, bool value, string spot = null)
        {
            bool hover = Hover(r);
            string key = "toggle:" + (spot ?? label);
            Spots[key] = r;
            Panel(r, new Color(1f, 1f, 1f, hover ? 0.07f : 0.04f), null, 8f);
            float pad = 14f * S;
            float sw = (PhoneLook ? 38f : 44f) * S;
            float sh = (PhoneLook ? 20f : 22f) * S;
            // The text area leaves room for the switch plus three paddings.
            var textRect = new Rect(r.x + pad, r.y, r.width - pad * 3f - sw, r.height);
            if (string.IsNullOrEmpty(hint))
            {
                if (PhoneLook)
                    Paragraph(new Rect(textRect.x, textRect.y + 3f * S, textRect.width, textRect.height - 6f * S),
                        label, 12f, Text, TextAnchor.MiddleLeft);
                else
                    Label(textRect, Fit(label, 16f, textRect.width), 16f, Text);
            }
            else
            {
                Label(new Rect(textRect.x, r.y + 4f * S, textRect.width, r.height / 2f), Fit(label, 16f, textRect.width), 16f, Text);
                Label(new Rect(textRect.x, r.y + r.height / 2f - 2f * S, textRect.width, r.height / 2f), Fit(hint, 12f, textRect.width), 12f, Muted);
            }
            var track = new Rect(r.xMax - pad - sw, r.y + (r.height - sh) / 2f, sw, sh);
            Panel(track, value ? Alpha(Yellow, 0.9f) : new Color(1f, 1f, 1f, 0.14f), null, 11f);
            float inset = (PhoneLook ? 2f : 3f) * S;
            float knobSize = sh - inset * 2f;
            // The knob sits at the right edge of the track when the value is on.
            Panel(new Rect(value ? track.xMax - knobSize - inset : track.x + inset, track.y + inset, knobSize, knobSize),
                PhoneLook ? Text : value ? Fill : Text, null, knobSize / 2f);
            // The whole row is clickable, not just the switch.
            if (GUI.Button(r, GUIContent.none, GUIStyle.none) || FakeClick(r))
            { Click(); LastClicked = key; return !value; }
            return value;
        }

        /// <summary>
        /// A slider row: label and shown value on top, a draggable bar below. Returns the new
        /// value; <paramref name="released"/> is true on the frame a drag ends, so callers can
        /// finish the write from there.
        /// </summary>
        internal static float SliderRow(Rect r, string label, float value, float min, float max, string shown, out bool released, string spot = null)
        {
            Panel(r, new Color(1f, 1f, 1f, Hover(r) ? 0.07f : 0.04f), null, 8f);
            float pad = 14f * S;
            float size = PhoneLook ? 12f : 15f;
            // The shown value is measured first so the label can be shortened to make room for it.
            float shownW = Width(shown, size) + 8f * S;
            Label(new Rect(r.x + pad, r.y + 3f * S, r.width - pad * 2f - shownW, r.height / 2f),
                Fit(label, size, r.width - pad * 2f - shownW), size, Text);
            Label(new Rect(r.x + pad, r.y + 3f * S, r.width - pad * 2f, r.height / 2f), shown, size, Yellow, TextAnchor.MiddleRight);
            // On phones the track is a fixed 28·S tall; otherwise it is 34% of the row, starting
            // 42% up from the bottom.
            var track = new Rect(r.x + pad, r.y + r.height - (PhoneLook ? 28f * S : r.height * 0.42f),
                r.width - pad * 2f, PhoneLook ? 28f * S : r.height * 0.34f);
            Spots["slider:" + (spot ?? label)] = track;
            return Slider(track, value, min, max, out released);
        }

        /// <summary>
        /// Mouse-down anywhere on the track jumps the knob there, dragging (even past the
        /// track's ends) keeps following until release, and the click sound plays on release.
        /// </summary>
        internal static float Slider(Rect r, float value, float min, float max, out bool released)
        {
            // Clamp01 pins drags past either end at min or max, and Max(1, width) avoids dividing
            // by zero. Track x 100, width 200, mouse 150 → 0.25 of the range.
            float At(Vector2 m) => Mathf.Lerp(min, max, Mathf.Clamp01((m.x - r.x) / Mathf.Max(1f, r.width)));
            released = false;
            // Control IDs must be requested in the same order on every event so hotControl matches
            // across events.
            int c = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            switch (e.GetTypeForControl(c))
            {
                case EventType.MouseDown:                       // press down: jump, then start dragging
                    if (e.button == 0 && r.Contains(e.mousePosition))
                    { GUIUtility.hotControl = c; value = At(e.mousePosition); e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == c) { value = At(e.mousePosition); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == c)
                    { GUIUtility.hotControl = 0; released = true; Click(); e.Use(); }
                    break;
                case EventType.Repaint:
                    // InverseLerp clamps, so out-of-range values draw at an end, and min == max
                    // draws at the start.
                    float frac = Mathf.InverseLerp(min, max, value);
                    float barH = (PhoneLook ? 4f : 6f) * S;
                    var bar = new Rect(r.x, r.center.y - barH / 2f, r.width, barH);
                    Panel(bar, new Color(1f, 1f, 1f, 0.12f), null, 3f);
                    // The filled part is at least barH wide so a zero value shows as a rounded
                    // dot.
                    Panel(new Rect(bar.x, bar.y, Mathf.Max(barH, bar.width * frac), barH), Yellow, null, 3f);
                    float kw = 16f * S;
                    var knob = new Rect(bar.x + bar.width * frac - kw / 2f, r.center.y - kw / 2f, kw, kw);
                    Panel(knob, Text, Alpha(Yellow, 0.9f), kw / 2f);
                    break;
            }
            return value;
        }

        /// <summary>A rounded text box with a placeholder shown while empty and unfocused.</summary>
        internal static string Field(Rect r, string name, string text, string placeholder, int max = 80)
        {
            // Focus is read before the TextField, so the placeholder follows the focus state from
            // the previous event.
            bool focus = GUI.GetNameOfFocusedControl() == name;
            Spots["field:" + name] = r;
            Panel(r, new Color(0, 0, 0, 0.35f), Alpha(Yellow, focus ? 0.9f : Hover(r) ? 0.55f : 0.3f), 6f, 1f);
            var style = Style(15f);
            // One cached style is shared by every field.
            if (_field == null || _fieldPx != style.fontSize || _fieldFont != style.font)   // rebuild when the scaled size shifts
            {
                _fieldPx = style.fontSize; _fieldFont = style.font;
                _field = new GUIStyle(GUI.skin.textField)
                {
                    font = style.font, fontSize = style.fontSize,
                    alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip,
                    padding = new RectOffset(Mathf.RoundToInt(10 * S), Mathf.RoundToInt(10 * S), 0, 0),
                    margin = new RectOffset(0, 0, 0, 0), border = new RectOffset(0, 0, 0, 0), richText = false,
                };
                // Clearing the skin backgrounds lets the rounded Panel show through.
                foreach (var st in new[] { _field.normal, _field.hover, _field.focused, _field.active, _field.onNormal, _field.onFocused })
                { st.background = null; st.textColor = Text; }
            }
            // The cursor colour is skin-wide and is put back right after this field.
            var prevCursor = GUI.skin.settings.cursorColor;
            GUI.skin.settings.cursorColor = Yellow;
            // SetNextControlName must come directly before the TextField it names.
            GUI.SetNextControlName(name);
            text = GUI.TextField(r, text ?? "", max, _field);
            GUI.skin.settings.cursorColor = prevCursor;
            if (FakeClick(r)) GUI.FocusControl(name);
            if (string.IsNullOrEmpty(text) && !focus)
                Label(new Rect(r.x + 10f * S, r.y, r.width - 20f * S, r.height), Fit(placeholder, 15f, r.width - 20f * S), 15f, Alpha(Muted, 0.8f));
            return text;
        }

        private static GUIStyle _field;
        private static int _fieldPx;
        private static Font _fieldFont;

        /// <summary>A card's inner rect, with the heading (if any) set in capitals inside it.</summary>
        internal static Rect Card(Rect r, string heading)
        {
            Panel(r, new Color(1f, 1f, 1f, 0.035f), Alpha(Yellow, 0.16f), 10f, 1f);
            float pad = 16f * S;
            // With no heading the padding is even on all sides.
            if (string.IsNullOrEmpty(heading)) return new Rect(r.x + pad, r.y + pad, r.width - pad * 2f, r.height - pad * 2f);
            Label(new Rect(r.x + pad, r.y + 8f * S, r.width - pad * 2f, 24f * S), Fit(heading.ToUpperInvariant(), 13f, r.width - pad * 2f), 13f, Muted);
            // A heading takes a 38·S band. At S = 1, a 300 × 200 card leaves 268 × 146.
            return new Rect(r.x + pad, r.y + 38f * S, r.width - pad * 2f, r.height - 38f * S - pad);
        }

        /// <summary>Shortens <paramref name="text"/> with an ellipsis so it fits <paramref name="room"/> pixels at <paramref name="size"/>.</summary>
        internal static string Fit(string text, float size, float room, bool bold = false)
        {
            text = text ?? "";
            // With no room the result is empty, not an ellipsis.
            if (room <= 0f) return "";
            if (Width(text, size, bold) <= room) return text;
            // From here on the returned text is plain and has lost its colour tags.
            text = Regex.Replace(text, "</?color[^>]*>", "");      // truncating mid-tag would leave markup on display
            // Binary search on the largest prefix whose width plus ellipsis fits room.
            int lo = 0, hi = text.Length;
            while (lo < hi)
            {
                // Rounding mid upward guarantees progress when lo = mid. The search never tests lo
                // = 0, so the result can be a bare "…" even if that does not fit.
                int mid = (lo + hi + 1) / 2;
                // TrimEnd with an empty array trims whitespace, so no space is left before the
                // ellipsis.
                float w = Width(text.Substring(0, mid).TrimEnd(Array.Empty<char>()) + "…", size, bold);
                if (w <= room) lo = mid; else hi = mid - 1;
            }
            // Steps back one char if the cut would leave a lone high surrogate.
            if (lo > 0 && char.IsHighSurrogate(text[lo - 1])) lo--;      // never split a surrogate pair
            return text.Substring(0, lo).TrimEnd(Array.Empty<char>()) + "…";
        }

        /// <summary>Wrapping body text; anchor picks the alignment.</summary>
        private static GUIStyle _wrap;
        private static int _wrapPx;
        private static Font _wrapFont;
        private static GUIStyle Wrap(float size)
        {
            // Rebuilt when the scaled pixel size or the font changes.
            var baseStyle = Style(size);
            // One style serves every size, so asking for a different size replaces it.
            if (_wrap == null || _wrapPx != baseStyle.fontSize || _wrapFont != baseStyle.font)
            {
                _wrapPx = baseStyle.fontSize; _wrapFont = baseStyle.font;
                // Paragraph overrides the UpperLeft alignment per call and then restores it.
                _wrap = new GUIStyle(baseStyle) { wordWrap = true, alignment = TextAnchor.UpperLeft, clipping = TextClipping.Clip };
            }
            return _wrap;
        }

        /// <summary>
        /// Measuring has no Repaint guard and works in any event.
        /// </summary>
        internal static float ParagraphHeight(string text, float size, float width)
            => string.IsNullOrEmpty(text) ? 0f : Wrap(size).CalcHeight(new GUIContent(text), width);

        internal static void Paragraph(Rect r, string text, float size, Color colour,
            TextAnchor anchor = TextAnchor.UpperLeft)
        {
            if (!Painting || string.IsNullOrEmpty(text)) return;
            var s = Wrap(size);
            // The style is shared, so alignment and colour are restored after drawing.
            var prev = s.alignment; s.alignment = anchor;
            var pc = s.normal.textColor; s.normal.textColor = colour;
            GUI.Label(r, text, s);
            s.normal.textColor = pc;
            s.alignment = prev;
        }

        /// <summary>True during the repaint event.</summary>
        private static bool Painting => Event.current != null && Event.current.type == EventType.Repaint;

        /// <summary>Mouse position in GUI coordinates; falls back to the physical mouse position
        /// when there is no current event.</summary>
        internal static Vector2 Mouse
            => Event.current != null ? Event.current.mousePosition
            : new Vector2(UnityEngine.Input.mousePosition.x, Screen.height - UnityEngine.Input.mousePosition.y);

        /// <summary>
        /// Mouse flips Input.mousePosition, which has its origin at the bottom left, into GUI
        /// space, where y grows downward.
        /// </summary>
        internal static bool Hover(Rect r) => r.Contains(Mouse);

        /// <summary>No synthetic clicks are routed; always false. Kept for its call sites.</summary>
        internal static bool FakeClick(Rect r) => false;

        /// <summary>
        /// Extra mouse buttons are shown one-based: Mouse3 is the fourth button.
        /// </summary>
        internal static string KeyCap(KeyCode key) => key switch
        {
            KeyCode.None => "",
            KeyCode.PageUp => "PG UP",
            KeyCode.PageDown => "PG DN",
            KeyCode.Mouse3 => "MOUSE 4",
            KeyCode.Mouse4 => "MOUSE 5",
            _ => key.ToString().ToUpperInvariant(),
        };
    }
}
