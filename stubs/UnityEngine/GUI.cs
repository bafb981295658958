// Stand-in for UnityEngine's IMGUI (GUI, GUIStyle, GUIContent, GUISkin, GUIUtility, Event): calls are recorded, clicks and typing are answered.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
        DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16,
    }

    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ImagePosition { ImageLeft = 0, ImageAbove = 1, ImageOnly = 2, TextOnly = 3 }

    public sealed class Event
    {
        // Kept in screen pixels (origin top left); read back in the current GUI space.
        internal Vector2 m_ScreenMouse;

        public Event() { }

        public static Event current { get; set; }

        public EventType type { get; set; }
        public Vector2 mousePosition { get => Gui.ToLocal(m_ScreenMouse); set => m_ScreenMouse = Gui.ToScreen(value); }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int clickCount { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;

        public void Use() => type = EventType.Used;

        // While a control holds the mouse, other controls see mouse events as Ignore, as in Unity.
        public EventType GetTypeForControl(int controlID)
        {
            if (GUIUtility.hotControl == 0 || !isMouse) return type;
            return GUIUtility.hotControl == controlID ? type : EventType.Ignore;
        }
    }

    public class GUIContent
    {
        private static readonly GUIContent s_None = new GUIContent("");

        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }

        public static GUIContent none => s_None;
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public sealed class GUIStyle
    {
        private static GUIStyle s_None;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            margin = Copy(other.margin); padding = Copy(other.padding); border = Copy(other.border); overflow = Copy(other.overflow);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            contentOffset = other.contentOffset; imagePosition = other.imagePosition;
        }

        private static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        public static GUIStyle none => s_None ??= new GUIStyle { name = "none" };

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public float lineHeight => LineHeight;

        // Width model: every character is 0.55 of the font size wide; a line is 1.2 of it tall.
        private float Size => fontSize > 0 ? fontSize : 13f;
        private float CharWidth => Size * 0.55f;
        private float LineHeight => Size * 1.2f;
        private string Plain(string text) => richText ? Gui.StripTags(text ?? "") : text ?? "";

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content?.text).Split('\n');
            // Sizes come from the fixed per-character model above, not from the font's glyphs as
            // in Unity. With fontSize 0 and no padding, "abc" measures 3 × 7.15 = 21.45 wide by
            // 15.6 tall.
            float w = lines.Max(l => l.Length) * CharWidth + padding.horizontal;
            float h = lines.Length * LineHeight + padding.vertical;
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, fixedHeight > 0f ? fixedHeight : h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            return WrapLines(Plain(content?.text), width - padding.horizontal).Count * LineHeight + padding.vertical;
        }

        private List<string> WrapLines(string text, float width)
        {
            var lines = new List<string>();
            // Wrapping counts characters, not pixels, and a word longer than a line is cut into
            // pieces of max characters. For a width of 30 at fontSize 0, max is floor(30 / 7.15) =
            // 4.
            int max = Math.Max(1, (int)Math.Floor(width / CharWidth + 1e-4));
            foreach (var paragraph in text.Split('\n'))
            {
                if (!wordWrap || paragraph.Length <= max) { lines.Add(paragraph); continue; }
                string line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    string w = word;
                    string joined = line.Length == 0 ? w : line + " " + w;
                    if (joined.Length <= max) { line = joined; continue; }
                    if (line.Length > 0) lines.Add(line);
                    while (w.Length > max) { lines.Add(w.Substring(0, max)); w = w.Substring(max); }
                    line = w;
                }
                lines.Add(line);
            }
            return lines;
        }

        public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex)
        {
            // The position ignores alignment and word wrap, which Unity's text layout takes into
            // account. It only counts the characters before the index on the index's own line,
            // times the fixed character width.
            string text = (content?.text ?? "").Substring(0, Math.Clamp(cursorStringIndex, 0, content?.text?.Length ?? 0));
            string[] lines = text.Split('\n');
            return new Vector2(position.x + padding.left + lines[^1].Length * CharWidth, position.y + padding.top + (lines.Length - 1) * LineHeight);
        }

        /// <summary>
        /// The Draw overloads render nothing in this stub, unlike Unity.
        /// </summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, GUIContent content, int controlID) { }
    }

    public sealed class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle", padding = new RectOffset(15, 0, 3, 0) };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield", padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUISettings settings { get; } = new GUISettings();
    }

    public class GUI
    {
        private static GUISkin s_Skin;

        public static GUISkin skin
        {
            get
            {
                if (s_Skin == null)
                {
                    s_Skin = ScriptableObject.CreateInstance<GUISkin>();
                    s_Skin.hideFlags = HideFlags.HideAndDontSave;
                    s_Skin.font = Font.CreateDynamicFontFromOSFont("Arial", 13);
                }
                return s_Skin;
            }
            set => s_Skin = value;
        }

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void ResetState()
        {
            color = backgroundColor = contentColor = Color.white;
            enabled = true;
            changed = false;
            matrix = Matrix4x4.identity;
        }

        public static void BeginClip(Rect position) => Gui.PushClip(position);
        /// <summary>
        /// The scroll offset, render offset and resetOffset are ignored here. Content inside the
        /// clip is therefore not shifted the way Unity shifts a scrolled clip.
        /// </summary>
        public static void BeginClip(Rect position, Vector2 scrollOffset, Vector2 renderOffset, bool resetOffset) => Gui.PushClip(position);
        public static void EndClip() => Gui.PopClip();

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Gui.Record("Label", position, text);
        public static void Label(Rect position, GUIContent content) => Gui.Record("Label", position, content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Gui.Record("Label", position, content?.text);
        /// <summary>
        /// Textures are neither drawn nor recorded in this stub, here and in the DrawTexture
        /// overloads below. A texture call leaves no trace to inspect.
        /// </summary>
        public static void Label(Rect position, Texture image) { }

        public static void Box(Rect position, string text) => Gui.Record("Box", position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Gui.Record("Box", position, text);
        public static void Box(Rect position, GUIContent content) => Gui.Record("Box", position, content?.text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Gui.Record("Box", position, content?.text);

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static bool Button(Rect position, string text) => Pressable("Button", position, text, false);
        public static bool Button(Rect position, string text, GUIStyle style) => Pressable("Button", position, text, false);
        public static bool Button(Rect position, GUIContent content) => Pressable("Button", position, content?.text, false);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Pressable("Button", position, content?.text, false);
        public static bool RepeatButton(Rect position, string text) => Pressable("RepeatButton", position, text, true);
        public static bool RepeatButton(Rect position, string text, GUIStyle style) => Pressable("RepeatButton", position, text, true);
        public static bool RepeatButton(Rect position, GUIContent content, GUIStyle style) => Pressable("RepeatButton", position, content?.text, true);

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, new GUIContent(text), style);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            if (!Pressable("Toggle", position, content?.text, false)) return value;
            changed = true;
            return !value;
        }

        // A button's answer: it takes the mouse on MouseDown inside it and fires on the MouseUp that follows.
        private static bool Pressable(string kind, Rect position, string text, bool repeat)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Gui.Record(kind, position, text, id);
            Event e = Event.current;
            if (e == null || !enabled) return false;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (Gui.Hit(position, e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                        // A RepeatButton reports true only on the MouseDown event itself. Unity's
                        // keeps returning true on later events for as long as the button is held.
                        return repeat;
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return !repeat && Gui.Hit(position, e.mousePosition);
                    }
                    break;
            }
            return false;
        }

        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            text ??= "";
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            Gui.Record("TextField", position, text, id);
            Event e = Event.current;
            if (e == null || !enabled) return text;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (Gui.Hit(position, e.mousePosition))
                    {
                        Gui.Focus(id);
                        e.Use();
                    }
                    break;
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id) break;
                    // Editing only happens at the end of the text. There is no cursor, selection,
                    // arrow-key movement, Delete or paste, all of which Unity's TextField handles.
                    // Control characters other than backspace are dropped.
                    if (e.keyCode == KeyCode.Backspace || e.character == '\b')
                    {
                        if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                        changed = true;
                        e.Use();
                    }
                    else if (e.character >= ' ')
                    {
                        if (maxLength < 0 || text.Length < maxLength) text += e.character;
                        changed = true;
                        e.Use();
                    }
                    break;
            }
            return text;
        }

        public static void SetNextControlName(string name) => Gui.NextName = name;
        public static void FocusControl(string name) => Gui.FocusByName(name);
        public static string GetNameOfFocusedControl() => Gui.FocusedName();
    }

    public class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        /// <summary>
        /// Every overload ignores its hint, focus type and rect and just takes Gui's next number.
        /// Unity uses the hint and focus type when it assigns IDs.
        /// </summary>
        public static int GetControlID(FocusType focus) => Gui.NextControl();
        public static int GetControlID(int hint, FocusType focus) => Gui.NextControl();
        public static int GetControlID(FocusType focus, Rect position) => Gui.NextControl();

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
            => AroundPivot(Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, angle), Vector3.one), pivotPoint);

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
            => AroundPivot(Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)), pivotPoint);

        private static void AroundPivot(Matrix4x4 m, Vector2 pivotPoint)
        {
            Vector2 v = pivotPoint + Gui.ClipOffset;
            GUI.matrix = Matrix4x4.Translate(v) * m * Matrix4x4.Translate(-(Vector3)v) * GUI.matrix;
        }

    }
}
