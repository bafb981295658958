// Stand-in harness for IMGUI: records what OnGUI draws and queues clicks and typing for the next OnGUI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine.StandIn
{
    /// <summary>One recorded IMGUI control: its kind (Label, Box, Button, Toggle, RepeatButton, TextField), screen rect and text.</summary>
    public sealed class Control
    {
        public string Kind { get; internal set; }
        /// <summary>Screen pixels, origin top left, cut to the clip area it was drawn in.</summary>
        public Rect Rect { get; internal set; }
        public string Text { get; internal set; }
        public bool Enabled { get; internal set; }
        internal int Id;

        public override string ToString()
            => $"{Kind,-12} ({Rect.x:0},{Rect.y:0} {Rect.width:0}x{Rect.height:0}){(Enabled ? "" : " disabled")} \"{Text}\"";
    }

    public static class Gui
    {
        private static readonly Regex Tag = new Regex(@"</?[a-zA-Z#/][^<>]*>", RegexOptions.Compiled);
        private static List<Control> current = new List<Control>();
        private static List<Control> lastRepaint = new List<Control>();
        private static readonly List<object> queue = new List<object>();
        private static readonly Stack<(Vector2 Offset, Rect Area)> clips = new Stack<(Vector2, Rect)>();
        private static readonly Dictionary<MonoBehaviour, int> depths = new Dictionary<MonoBehaviour, int>();
        private static Dictionary<int, string> names = new Dictionary<int, string>();
        private static Dictionary<int, string> lastNames = new Dictionary<int, string>();
        private static int nextId;
        private static string pendingFocus;
        internal static string NextName;

        /// <summary>What the last Repaint pass drew, in drawing order.</summary>
        public static IReadOnlyList<Control> Controls => lastRepaint;

        /// <summary>The control the last queued click went to, or null when no control matched its text.</summary>
        public static Control LastClicked { get; private set; }

        /// <summary>Next OnGUI: a mouse click on the first enabled Button/Toggle whose text contains text (case-insensitive),
        /// else at the centre of the first control showing that text.</summary>
        public static void Click(string text) => queue.Add(new ClickRequest { Text = text });

        /// <summary>Next OnGUI: text typed into the focused TextField, else the first one.</summary>
        public static void Type(string text) => queue.Add(new TypeRequest { Text = text });

        /// <summary>The last Repaint pass as text, one control with text per line.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var c in lastRepaint)
                if (!string.IsNullOrWhiteSpace(c.Text) || c.Kind == "TextField") sb.AppendLine(c.ToString());
            return sb.ToString();
        }

        private sealed class ClickRequest { internal string Text; }
        private sealed class TypeRequest { internal string Text; }

        internal static void QueueKey(KeyCode key, char c) => queue.Add(new Event { type = EventType.KeyDown, keyCode = key, character = c });

        internal static string StripTags(string text) => Tag.Replace(text, "");

        // One OnGUI round: Layout, Repaint, then one event per queued input.
        internal static void Pass()
        {
            Dispatch(new Event { type = EventType.Layout });
            Dispatch(new Event { type = EventType.Repaint });
            lastRepaint = current;
            var work = queue.ToArray();
            queue.Clear();
            foreach (var item in work)
            {
                switch (item)
                {
                    case Event key:
                        Dispatch(key);
                        break;
                    case ClickRequest click:
                        Control target = FindTarget(click.Text);
                        LastClicked = target;
                        if (target == null) break;
                        Vector2 at = target.Rect.center;
                        Input.mousePosition = new Vector3(at.x, UnityEngine.Screen.height - at.y, 0f);
                        Dispatch(new Event { type = EventType.MouseDown, m_ScreenMouse = at, clickCount = 1 });
                        Dispatch(new Event { type = EventType.MouseUp, m_ScreenMouse = at, clickCount = 1 });
                        break;
                    case TypeRequest typing:
                        Control field = lastRepaint.FirstOrDefault(c => c.Kind == "TextField" && c.Id == GUIUtility.keyboardControl)
                            ?? lastRepaint.FirstOrDefault(c => c.Kind == "TextField" && c.Enabled);
                        if (field == null) break;
                        Focus(field.Id);
                        foreach (char ch in typing.Text)
                            Dispatch(new Event { type = EventType.KeyDown, character = ch, keyCode = ch == '\b' ? KeyCode.Backspace : KeyCode.None });
                        break;
                }
            }
            Event.current = null;
        }

        // Buttons showing the text come first, then text that sits on an enabled button (an invisible button drawn
        // over a label), then any text; within each, an exact match beats a partial one, then drawing order.
        private static Control FindTarget(string text)
        {
            bool IsButton(Control c) => c.Kind == "Button" || c.Kind == "Toggle" || c.Kind == "RepeatButton";
            int Rank(Control c)
            {
                int kind = IsButton(c) ? 0 : lastRepaint.Any(b => b.Enabled && IsButton(b) && b.Rect.Contains(c.Rect.center)) ? 2 : 4;
                return kind + (string.Equals(c.Text.Trim(), text.Trim(), StringComparison.OrdinalIgnoreCase) ? 0 : 1);
            }
            return lastRepaint
                .Where(c => c.Enabled && c.Text != null && c.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(Rank).FirstOrDefault();
        }

        private static void Dispatch(Event e)
        {
            // Events other than the queued clicks carry the mouse where it last was (Input counts from the bottom).
            if (e.type != EventType.MouseDown && e.type != EventType.MouseUp)
                e.m_ScreenMouse = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y);
            current = new List<Control>();
            lastNames = names.Count > 0 ? names : lastNames;
            names = new Dictionary<int, string>();
            nextId = 0;
            Event.current = e;
            var behaviours = Engine.Running().Where(b => Engine.Message(b.GetType(), "OnGUI") != null);
            // Deeper behaviours draw first (behind); input reaches the front ones first.
            behaviours = e.type == EventType.Layout || e.type == EventType.Repaint
                ? behaviours.OrderByDescending(Depth) : behaviours.OrderBy(Depth);
            foreach (var b in behaviours.ToArray())
            {
                if (b.m_Destroyed || !b.isActiveAndEnabled) continue;
                GUI.ResetState();
                GUI.depth = Depth(b);
                clips.Clear();
                NextName = null;
                Engine.Invoke(b, "OnGUI");
                depths[b] = GUI.depth;
            }
            GUI.ResetState();
            clips.Clear();
        }

        private static int Depth(MonoBehaviour b) => depths.TryGetValue(b, out int d) ? d : 0;

        internal static int NextControl()
        {
            int id = ++nextId;
            if (NextName != null)
            {
                names[id] = NextName;
                if (NextName == pendingFocus) GUIUtility.keyboardControl = id;
                NextName = null;
            }
            return id;
        }

        internal static void Focus(int id)
        {
            GUIUtility.keyboardControl = id;
            pendingFocus = null;
        }

        internal static void FocusByName(string name)
        {
            pendingFocus = string.IsNullOrEmpty(name) ? null : name;
            int id = pendingFocus == null ? 0
                : names.Concat(lastNames).Where(p => p.Value == name).Select(p => p.Key).FirstOrDefault();
            GUIUtility.keyboardControl = id;
        }

        internal static string FocusedName()
        {
            int id = GUIUtility.keyboardControl;
            if (id == 0) return "";
            return names.TryGetValue(id, out var n) ? n : lastNames.TryGetValue(id, out n) ? n : "";
        }

        internal static Vector2 ClipOffset => clips.Count > 0 ? clips.Peek().Offset : Vector2.zero;

        internal static Vector2 ToScreen(Vector2 local) => GUI.matrix.MultiplyPoint3x4(local + ClipOffset);
        internal static Vector2 ToLocal(Vector2 screen) => GUI.matrix.InversePoint2D(screen) - ClipOffset;

        internal static void PushClip(Rect position)
        {
            Vector2 offset = ClipOffset + position.position;
            var area = new Rect(offset, position.size);
            if (clips.Count > 0) area = Intersect(area, clips.Peek().Area);
            clips.Push((offset, area));
        }

        internal static void PopClip()
        {
            if (clips.Count > 0) clips.Pop();
        }

        private static Rect Intersect(Rect a, Rect b)
            => Rect.MinMaxRect(Math.Max(a.xMin, b.xMin), Math.Max(a.yMin, b.yMin), Math.Max(Math.Max(a.xMin, b.xMin), Math.Min(a.xMax, b.xMax)),
                Math.Max(Math.Max(a.yMin, b.yMin), Math.Min(a.yMax, b.yMax)));

        // A point hits a control inside its rect and inside the clip area it was drawn in.
        internal static bool Hit(Rect position, Vector2 local)
            => position.Contains(local) && (clips.Count == 0 || clips.Peek().Area.Contains(local + ClipOffset));

        internal static void Record(string kind, Rect position, string text) => Record(kind, position, text, 0);

        internal static void Record(string kind, Rect position, string text, int id)
        {
            Rect area = new Rect(position.position + ClipOffset, position.size);
            if (clips.Count > 0) area = Intersect(area, clips.Peek().Area);
            if (area.width <= 0f || area.height <= 0f) return;
            // The rect on screen is the box around its four transformed corners.
            Matrix4x4 m = GUI.matrix;
            var corners = new[] { m.MultiplyPoint3x4(area.min), m.MultiplyPoint3x4(new Vector2(area.xMax, area.yMin)),
                m.MultiplyPoint3x4(area.max), m.MultiplyPoint3x4(new Vector2(area.xMin, area.yMax)) };
            current.Add(new Control
            {
                Kind = kind,
                Rect = Rect.MinMaxRect(corners.Min(c => c.x), corners.Min(c => c.y), corners.Max(c => c.x), corners.Max(c => c.y)),
                Text = text == null ? null : StripTags(text),
                Enabled = GUI.enabled,
                Id = id,
            });
        }
    }
}
