/*
 * Holds the shared state of the in-game phone: the tab enum and current tab, plain record types
 * for contacts, other calls, missed calls, recent calls, layout rows and banners, a View snapshot
 * grouping call and game details, and static key lists, colors and layout fractions. Reflection
 * handles reach private fields of PlayerAvatar and InputManager by name. PluginField draws one
 * named text box and registers its name in PluginFields. It turns Escape and Enter into leaving
 * the box, with Enter also recording a submit, applies a queued focus request, and recomputes
 * _texting from whichever registered box holds focus.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Patches;

namespace LateJoinPlus.Moderation
{
    internal static partial class CallPhone
    {
        internal enum Tab { Home, Calls, Info, Settings, Snake, Blocks, Hopper, Bricks, Messages, GameHub, AdminCtrl, Raid, Rally, Loader, Duel, Merge, Echo, Flutter, Catch, Plugin }
        /// <summary>
        /// Starts on Calls rather than Home, and only this class can change it.
        /// </summary>
        internal static Tab Current { get; private set; } = Tab.Calls;

        private enum AdminTab { Everyone, Players, Spawn, Run }

        internal sealed class Contact
        {
            internal int Actor;
            internal string Name;
            internal bool Host;
            internal bool Mod;
            internal int Ping;
            internal bool CanRing;
            internal string Why;
        }

        internal sealed class OtherCall
        {
            internal int Id;
            internal bool Team;              // a team call
            internal string Who;
            internal int SecondsLeft;
        }

        internal sealed class Missed
        {
            internal int Actor;
            internal string Name;
            internal bool Ask;
            /// <summary>
            /// A new record starts at one, counting the call that created it.
            /// </summary>
            internal int Times = 1;
            internal float At;
            internal bool CanCallBack;
        }

        internal sealed class View
        {
            internal CallOverlay.RingView Ring;
            internal bool MicMuted;
            internal bool TalkingOut;
            internal CallOverlay.PanelView Call;
            internal bool Hosting;
            internal bool MayRing;
            internal string AskHost;
            internal bool TeamCall;
            internal float CooldownLeft;
            /// <summary>
            /// These list references are readonly, so they can't be swapped for new lists, only
            /// have their contents changed.
            /// </summary>
            internal readonly List<Missed> MissedCalls = new List<Missed>();
            internal readonly List<Contact> Contacts = new List<Contact>();
            internal readonly List<OtherCall> Others = new List<OtherCall>();

            // About this game.
            internal string Place;
            internal int Players;
            internal int MaxPlayers;
            internal int Ping;
            internal int LevelNumber;
            internal string ServerName;
            internal string Role;
            internal bool RoomOpen;
            internal int Money = -1;
        }

        private sealed class Row
        {
            internal float Height;
            /// <summary>
            /// Receives the rectangle to paint into, sized by Height.
            /// </summary>
            internal Action<Rect> Draw;
            internal string[] Focus;
            internal int Group;
            internal Color GroupFill;
        }

        private sealed class BannerItem
        {
            internal string Title;
            internal string Text;
            internal Tab Open;
            internal int Thread;
            internal float Shown = -1f;
        }

        internal sealed class RecentCall
        {
            internal string Who;
            internal float Seconds;
            internal float At;
        }

        private static int _trayFrom = -1;
        private static int _pinnedFrom = int.MaxValue;
        private static int _threadLast = int.MaxValue;

        private static readonly string[] Sliders =
        {
            "phone:callvolume", "phone:outside", "phone:mic", "phone:notificationtime",
        };
        private static readonly List<Row> Rows = new List<Row>();
        private static readonly List<Missed> MissedList = new List<Missed>();
        private static float _textHeldAt = float.NegativeInfinity;
        private static readonly List<InputKey> NothingWorks = new List<InputKey>();
        /// <summary>
        /// Unlike StillWorksWasd, this list keeps Back working; the WASD variant instead puts Back,
        /// together with Jump, in KeyboardHoldsWasd.
        /// </summary>
        private static readonly List<InputKey> StillWorks = new List<InputKey>
        {
            InputKey.Back, InputKey.Left, InputKey.Right, InputKey.Up, InputKey.Down, InputKey.Sprint,
        };
        private static readonly List<InputKey> StillWorksWasd = new List<InputKey>
        {
            InputKey.Left, InputKey.Right, InputKey.Up, InputKey.Down, InputKey.Sprint,
        };
        /// <summary>
        /// Looked up once, by name, when the class is first initialized, so it depends on
        /// PlayerAvatar having a field called playerPing.
        /// </summary>
        private static readonly FieldInfo PlayerPing = Reflect.Field(typeof(PlayerAvatar), "playerPing");
        private static readonly List<InputKey> KeyboardHolds = new List<InputKey>
        {
            InputKey.Tab, InputKey.Interact,
        };
        private static readonly List<InputKey> KeyboardHoldsWasd = new List<InputKey>
        {
            InputKey.Tab, InputKey.Interact, InputKey.Back, InputKey.Jump,
        };
        private static readonly List<InputKey> RingHolds = new List<InputKey> { InputKey.Tab };
        /// <summary>
        /// Point at InputManager's private timer and include list, found by name at type
        /// initialization.
        /// </summary>
        private static readonly FieldInfo HoldsTimer = Reflect.Field(typeof(InputManager), "disableControlsIncludeTimer");
        private static readonly FieldInfo HoldsList = Reflect.Field(typeof(InputManager), "disableControlsIncludeList");
        private static readonly Queue<int> PingSamples = new Queue<int>();

        private static float _slotsTop = -1f;
        private static AdminTab _adminTab = AdminTab.Everyone;
        /// <summary>
        /// Same order as AdminTab and AdminSpots, so index 0 to 3 matches Everyone, Players, Spawn
        /// and Run; LimitedAdminSpots keeps only the first two.
        /// </summary>
        private static readonly string[] AdminTabNames =
        {
            L.N("Everyone"), L.N("Players"), L.N("Spawn"), L.N("Run"),
        };
        private static readonly string[] AdminSpots =
        {
            "phone:adm:tab:0", "phone:adm:tab:1", "phone:adm:tab:2", "phone:adm:tab:3",
        };
        private static readonly string[] LimitedAdminSpots = { "phone:adm:tab:0", "phone:adm:tab:1" };
        /// <summary>
        /// Four step amounts, two down and two up, symmetric around zero.
        /// </summary>
        private static readonly int[] MoneySteps = { -10, -1, 1, 10 };
        private static readonly Dictionary<int, string> AdminPersonalTags = new Dictionary<int, string>();
        private static string _draft = "";
        private static readonly List<BannerItem> Banners = new List<BannerItem>();
        internal static readonly List<RecentCall> Recents = new List<RecentCall>();
        private static string _callWho = "";
        private static float _volumeShownAt = -10f;
        private static int _volumeSeen = -1;
        /// <summary>
        /// Four dock tabs, one for each entry of DockAt.
        /// </summary>
        private static readonly Tab[] DockApps = { Tab.Calls, Tab.Messages, Tab.GameHub, Tab.Settings };
        private static float _pageTurnedAt = -10f;
        private static int _appsFrame = -1;
        private static float _zoomAt = -10f;
        /// <summary>
        /// Centers of four equal slots as fractions of a width: on a 400-pixel strip they fall at
        /// 50, 150, 250 and 350. GridAt uses the same four centers.
        /// </summary>
        private static readonly float[] DockAt = { 0.125f, 0.375f, 0.625f, 0.875f };
        private static readonly float[] GridAt = { 0.125f, 0.375f, 0.625f, 0.875f };
        private static readonly Color SkyTop = new Color(0.04f, 0.04f, 0.11f);
        private static readonly Color SkyMid = new Color(0.2f, 0.08f, 0.19f);
        private static readonly Color SkyLow = new Color(0.66f, 0.28f, 0.08f);
        private static readonly Color HillNear = new Color(0.05f, 0.035f, 0.045f);
        private static readonly Color HillFar = new Color(0.11f, 0.06f, 0.08f);
        private static readonly Color Ink = new Color(1f, 1f, 1f, 0.95f);
        private static readonly List<BannerItem> Away = new List<BannerItem>();

        // === Plugin Fields =========================================================
        private static readonly HashSet<string> PluginFields = new HashSet<string>();

        internal static string PluginField(Rect r, string name, string text,
                                              string placeholder, int max)
        {
            PluginFields.Add(name);
            // A queued request to drop focus is handled first and its flag reset, so it fires
            // once.
            if (_unfocusType) { GUI.FocusControl(null); _unfocusType = false; }
            Event e = Event.current;
            // Taken before the key and mouse handling, so both checks below use the focus as it
            // stood at that point.
            bool focusedHere = GUI.GetNameOfFocusedControl() == name;
            // Escape leaves the box; Enter also submits it.
            if (focusedHere && e.type == EventType.KeyDown
                    && (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Return
                        || e.keyCode == KeyCode.KeypadEnter))
            {
                // Escape only leaves the box, while Return or keypad Enter also records this box's
                // name in _pluginSubmit. Use() marks the event consumed, so the text field drawn
                // below doesn't receive the key.
                if (e.keyCode != KeyCode.Escape) _pluginSubmit = name;
                e.Use();
                GUI.FocusControl(null);
                _texting = false;
            }
            // A press off the box leaves it.
            if (focusedHere && e.type == EventType.MouseDown && !r.Contains(e.mousePosition))
                GUI.FocusControl(null);
            // A limit below 1 is raised to 1, so 0 or -5 both become 1.
            string value = Ui.Field(r, name, text, placeholder, Math.Max(1, max));
            // A queued focus is applied after the field is drawn. A null target clears focus at
            // the first plugin box that runs, while a named target waits until the box with that
            // name runs and stays pending until then.
            if (_pluginFocusPending && (_pluginFocus == null || _pluginFocus == name))
            {
                GUI.FocusControl(_pluginFocus);
                _pluginFocusPending = false;
            }
            // Checked against every registered name, not just this one, so focus in any plugin box
            // keeps _texting true and HoldForTyping running.
            _texting = PluginFields.Contains(GUI.GetNameOfFocusedControl());
            if (_texting) HoldForTyping();
            return value;
        }

        // === The Plugin tab ========================================================
        private static int _pluginOpenedFrame = -1;
    }
}
