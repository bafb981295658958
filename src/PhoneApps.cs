/*
 * Keeps the list of apps other mods add to the moderation phone and gives them drawing, input and
 * text-field helpers that forward to the phone and UI code. Register adds or replaces an app by
 * id, Unregister removes it, and both then refresh the phone's app list. The phone reads apps
 * through All and Find and runs their callbacks through Invoke. Invoke hides an app whose callback
 * throws by marking it faulted. A faulted app stays in the list until the same id is registered
 * again, which swaps in a fresh entry that is not faulted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LateJoinPlus
{
    /// <summary>
    /// Add your own app to the moderation phone:
    ///
    ///     PhoneApps.Register("stage-options", "Stage", DrawIcon, Draw, Tick);
    ///
    ///     void DrawIcon(Rect r)
    ///     {
    ///         PhoneApps.Panel(r, new Color(0.157f, 0.294f, 0.608f), new Color(0.3f, 0.32f, 0.36f));
    ///         PhoneApps.Image(r, MyIconTexture);
    ///     }
    ///
    ///     void Draw(Rect r)
    ///     {
    ///         PhoneApps.Label(new Rect(r.x, r.y, r.width, 26f), "STAGE", 15f,
    ///                         PhoneApps.Colors.Yellow, TextAnchor.MiddleCenter, true);
    ///         if (PhoneApps.Button(new Rect(r.x + 20f, r.y + 40f, r.width - 40f, 38f), "RELEASE STAGE",
    ///                              PhoneApps.Colors.Green, 15f, false, true, "forall-release"))
    ///         {
    ///             ReleaseStage();
    ///         }
    ///     }
    ///
    ///     // keyboard navigation for your controls
    ///     PhoneApps.Pressed(PhoneButton.Right);
    /// </summary>
    public static class PhoneApps
    {
        /// <summary>
        /// Kept in registration order. Replacing an app keeps its original position.
        /// </summary>
        private static readonly List<App> Registered = new List<App>();

        /// <summary>
        /// Icon and Draw receive the rectangle to draw in. Badge and Back are optional and may be
        /// null.
        /// </summary>
        internal sealed class App
        {
            internal string Id;
            internal string Name;
            internal Action<Rect> Icon;
            internal Action<Rect> Draw;
            internal Action Tick;
            internal Func<int> Badge;
            internal Func<bool> Back;
            internal bool Faulted;     // a callback threw; the phone stopped showing it
        }

        public static class Colors
        {
            /// <summary>
            /// Each color is read from the UI on every access, not copied once.
            /// </summary>
            public static Color Yellow => Moderation.Ui.Yellow;
            public static Color Orange => Moderation.Ui.Orange;
            public static Color Text => Moderation.Ui.Text;
            public static Color Muted => Moderation.Ui.Muted;
            public static Color Red => Moderation.Ui.Red;
            public static Color Green => Moderation.Ui.Green;
        }

        /// <summary>
        /// Drops faulted apps and builds a new array on each read, so a caller can loop over it
        /// while apps are registered or removed.
        /// </summary>
        internal static App[] All => Registered.Where(a => !a.Faulted).ToArray();

        internal static App Find(string id)
        {
            // Returns null for an unknown id or a faulted app.
            return Registered.FirstOrDefault(a => a.Id == id && !a.Faulted);
        }

        /// <summary>
        /// Register a phone app. Call again with the same id to replace it (no duplicate
        /// app).
        /// </summary>
        public static void Register(string id, string name, Action<Rect> drawIcon, Action<Rect> draw, Action tick, Func<int> badge = null)
        {
            // Forwards with no back handler.
            Register(id, name, drawIcon, draw, tick, badge, null);
        }

        public static void Register(string id, string name, Action<Rect> drawIcon, Action<Rect> draw, Action tick,
            Func<int> badge, Func<bool> back)
        {
            // A null, empty or all-whitespace id throws ArgumentException. A null name falls back
            // to the id.
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("An app needs a unique id.", nameof(id));

            var app = new App { Id = id, Name = name ?? id, Icon = drawIcon, Draw = draw, Tick = tick, Badge = badge, Back = back };
            // Ids match by exact, case-sensitive equality. A match is overwritten in place, so
            // re-registering a faulted app brings it back.
            var i = Registered.FindIndex(a => a.Id == id);
            if (i < 0) Registered.Add(app); else Registered[i] = app;

            // Refreshes after the list changes so the phone shows the new or replaced app.
            Moderation.CallPhone.RefreshApps();
        }

        /// <summary>Remove an app added with Register. Safe even if it was never there.</summary>
        public static void Unregister(string id)
        {
            // Removes every app with that id. Register keeps ids unique, so that is at most one.
            Registered.RemoveAll(a => a.Id == id);
            // Leave its screen if it was open.
            if (Moderation.CallPhone.PluginId == id
                && Moderation.CallPhone.Current == Moderation.CallPhone.Tab.Plugin)
            {
                GoHome();
            }
            Moderation.CallPhone.RefreshApps();
        }

        /// <summary>Run one app callback; an app whose callback throws is marked faulted.</summary>
        internal static void Invoke(App app, Action callback)
        {
            // Does nothing for a null app, a faulted app or a null callback. A faulted app stays
            // skipped until it is registered again.
            if (app == null || app.Faulted || callback == null) return;
            try
            {
                callback();
            }
            catch (Exception e)
            {
                // Faulted is set before RefreshApps so All and Find already hide the app. Unlike
                // Unregister, this goes home whenever the open plugin id matches, without checking
                // the current tab.
                app.Faulted = true;
                Moderation.PhoneErrors.Report("Phone app " + app.Id, e);
                Moderation.CallPhone.RefreshApps();
                if (Moderation.CallPhone.PluginId == app.Id) GoHome();
            }
        }

        public static bool Pressed(PhoneButton button)
        {
            return Moderation.CallPhone.PluginPressed(button);
        }

        public static bool UsingMouse => Moderation.CallPhone.UsingMouse;

        public static bool IsOpen => Moderation.CallPhone.IsOpen;

        public static bool IsActive(string id)
        {
            // True only when the phone is open, on the plugin tab and showing this id.
            return IsOpen
                && Moderation.CallPhone.Current == Moderation.CallPhone.Tab.Plugin
                && Moderation.CallPhone.PluginId == id;
        }

        public static float Scale => Moderation.Ui.S;

        public static void Panel(Rect r, Color fill, Color? rim = null, float radius = 10f, float rimWidth = 1.5f)
        {
            Moderation.Ui.Panel(r, fill, rim, radius, rimWidth);
        }

        public static void Line(Rect r, Color color)
        {
            Moderation.Ui.Line(r, color);
        }

        public static void Image(Rect r, Texture2D tex, float alpha = 1f)
        {
            Moderation.Ui.Image(r, tex, alpha);
        }

        public static void Label(Rect r, string text, float size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft, bool bold = false)
        {
            Moderation.Ui.Label(r, text, size, color, anchor, bold, true);
        }

        public static void Paragraph(Rect r, string text, float size, Color color)
        {
            Moderation.Ui.Paragraph(r, text, size, color, TextAnchor.UpperLeft);
        }

        public static float ParagraphHeight(string text, float size, float width)
        {
            return Moderation.Ui.ParagraphHeight(text, size, width);
        }

        public static bool Button(Rect r, string text, Color color, float size = 12f, bool on = false, bool enabled = true, string name = null)
        {
            return Moderation.Ui.Button(r, text, color, size, on, enabled, name);
        }

        public static float Width(string text, float size, bool bold = false)
        {
            return Moderation.Ui.Width(text, size, bold);
        }

        public static string Fit(string text, float size, float width, bool bold = false)
        {
            return Moderation.Ui.Fit(text, size, width, bold);
        }

        public static string TextField(Rect r, string name, string text, string placeholder, int max)
        {
            // The same name is what FocusTextField and TextSubmitted take to refer to this field.
            return Moderation.CallPhone.PluginField(r, name, text, placeholder, max);
        }

        public static void FocusTextField(string name)
        {
            Moderation.CallPhone.PluginFocus(name);
        }

        public static void EndTextEditing()
        {
            // Passing null as the focus name ends text editing.
            Moderation.CallPhone.PluginFocus(null);
        }

        public static bool TextSubmitted(string name)
        {
            return Moderation.CallPhone.PluginSubmitted(name);
        }

        public static bool EditingText => Moderation.CallPhone.Texting;

        public static void Banner(string title, string text)
        {
            // The banner is raised against the Home tab.
            Moderation.CallPhone.Banner(title, text, Moderation.CallPhone.Tab.Home, 0);
        }

        public static void GoHome()
        {
            Moderation.CallPhone.GoHome();
        }
    }
}
