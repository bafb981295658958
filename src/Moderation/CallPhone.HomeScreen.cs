/*
 * Draws and drives a phone's home screen: wallpaper, clock and date, a widget, a paged grid of app
 * icons above a fixed dock, and page dots. Apps joins the dock with the current page's grid and
 * rebuilds that list at most once per frame unless TurnPage clears it. The page (_page) and the
 * focused slot (_homeAt) are shared by mouse clicks (AppSlot, PageDots) and pad input (HomeKeys,
 * HomeMove, HomeVertical). Each drawn icon records its rect in Ui.Spots, and OpenApp reads that
 * rect back so the opening zoom starts from the tapped icon. Choice builds a settings row that
 * steps an enum config entry through its values.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using ExitGames.Client.Photon;
using Steamworks;

namespace LateJoinPlus.Moderation
{
    internal static partial class CallPhone
    {
        /// <summary>
        /// Any value other than Plain, Manor or Night, including an undefined one, gets the Dusk
        /// label.
        /// </summary>
        internal static string WallpaperName(ModConfig.PhoneWallpaper w) =>
            w == ModConfig.PhoneWallpaper.Plain ? L.T("Plain")
            : w == ModConfig.PhoneWallpaper.Manor ? L.T("Manor")
            : w == ModConfig.PhoneWallpaper.Night ? L.T("Night")
            : L.T("Dusk");

        // A settings Choice spanning the card; each press steps to the next value.
        private static void Choice<T>(ConfigEntry<T> entry, string label, string spot,
            Func<T, string> name, int count) where T : struct, Enum
        {
            // A missing config entry leaves no row at all.
            if (entry == null) return;
            Add(52f, r =>
            {
                T cur = entry.Value;
                // The pressable area is inset 2*S at the top and bottom. It is stored in Ui.Spots
                // under the spot key so other code can look this control up by name.
                Rect sp = new Rect(r.x, r.y + 2f * S, r.width, r.height - 4f * S);
                Ui.Spots[spot] = sp;
                // Hover raises the background alpha from 0.04 to 0.07.
                Ui.Panel(sp, new Color(1f, 1f, 1f, Ui.Hover(sp) ? 0.07f : 0.04f), null, 8f);
                float m = 14f * S;
                string nm = name(cur);
                Ui.Label(new Rect(sp.x + m, sp.y + 3f * S, sp.width - m * 2f, 20f * S),
                    FitRow(label, 12f, sp.width - m * 2f), 12f, Ui.Text, TextAnchor.MiddleLeft);
                Ui.Label(new Rect(sp.x + m, sp.y + 23f * S, sp.width - m * 2f, 20f * S),
                    FitRow(nm, 11f, sp.width - m * 2f), 11f, Ui.Yellow, TextAnchor.MiddleLeft);
                Highlight(sp, spot);
                // Three triggers act the same: a real mouse click, Ui.FakeClick, or Pressed(spot)
                // for the keyboard or pad.
                if (GUI.Button(sp, GUIContent.none, GUIStyle.none) || Ui.FakeClick(sp) || Pressed(spot))
                {
                    Ui.Click();
                    // Steps the enum's integer value modulo count, so it relies on the values
                    // running 0 to count-1. Example: with count 4 and current value 3, next is
                    // (3+1)%4 = 0, which wraps to the first value. Unboxing through object to int
                    // works only for enums whose underlying type is int.
                    T next = (T)(object)(((int)(object)cur + 1) % count);
                    // The new value is written through Do, along with a text that names the spot
                    // and the new value.
                    Do("set " + spot + " " + next, () => { entry.Value = next; });
                }
            }, spot);
        }

        private static void WallpaperPicked(Rect screen)
        {
            // Every event except Repaint is skipped, so the wallpaper is painted once per frame
            // and not again on layout or input passes.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            // A missing config entry falls back to Dusk.
            ModConfig.PhoneWallpaper w = ModConfig.PhoneWallpaperPick?.Value ?? ModConfig.PhoneWallpaper.Dusk;
            // A texture found under the wallpaper's name takes priority. The procedural painters
            // below run only when Art.Get returns null.
            Texture2D img = Art.Get(Art.WallpaperName(w));
            if (img != null)
            {
                // Cover the screen, cropped from the middle.
                GUI.BeginClip(screen);
                try
                {
                    // The corner radius is capped at half the width and half the height. Example:
                    // a 40-wide screen gets a radius of 20 even when 26*S is larger.
                    float corner = Mathf.Min(26f * S, screen.width / 2f, screen.height / 2f);
                    // ScaleAndCrop fills the whole rect while keeping the image's aspect ratio and
                    // trims what overflows.
                    Ui.Image(new Rect(0f, 0f, screen.width, screen.height), img, 1f,
                        ScaleMode.ScaleAndCrop, corner);
                }
                finally { GUI.EndClip(); }
                return;
            }
            switch (w)
            {
                case ModConfig.PhoneWallpaper.Night: WallpaperNight(screen); return;
                case ModConfig.PhoneWallpaper.Manor: WallpaperManor(screen); return;
                case ModConfig.PhoneWallpaper.Plain: WallpaperPlain(screen); return;
                default: Wallpaper(screen); return;
            }
        }

        // Home pages: page 0 keeps the time and date and stamps a widget above the grid.
        internal static int PageCount => 2 + (Math.Max(0, PhoneApps.All.Length - (StaffApp ? 2 : 3)) + 3) / 4;
        /// <summary>
        /// Read-only. Only TurnPage changes the page, and Apps clamps it.
        /// </summary>
        internal static int Page => _page;

        /// <summary>
        /// Holding any one of these five capabilities switches to the staff layout, which places
        /// AdminCtrl on page 0.
        /// </summary>
        internal static bool StaffApp => Hub.May(Caps.Admin) || Hub.May(Caps.Kick)
            || Hub.May(Caps.Ban) || Hub.May(Caps.BlockList) || Hub.May(Caps.StartSetting);

        /// <summary>
        /// Page 0 has four grid slots: Info (plus AdminCtrl for staff), with the first plugins
        /// filling the rest. Page 1 shows the four most-played games. Pages from 2 on take the next
        /// four plugins after those used on page 0. Each plugin appears only as Tab.Plugin, so
        /// GridPlugin finds it by its position. Example: on a non-staff page 2, the code skips 3 +
        /// 0 plugins and takes plugins 3 to 6. PageCount is 2 plus the leftover plugins divided by
        /// four, rounded up: 7 plugins give 2 + (4+3)/4 = 3 pages.
        /// </summary>
        internal static Tab[] GridApps(int page) =>
            StaffApp ? (page == 0 ? new[] { Tab.Info, Tab.AdminCtrl }.Concat(
                PhoneApps.All.Take(4 - 2).Select(a => Tab.Plugin)).ToArray()
                : page == 1 ? PhoneGames.MostPlayed(4)
                : PhoneApps.All.Skip(4 - 2 + (page - 2) * 4).Take(4).Select(a => Tab.Plugin).ToArray())
            : (page == 0 ? new[] { Tab.Info }.Concat(
                PhoneApps.All.Take(4 - 1).Select(a => Tab.Plugin)).ToArray()
                : page == 1 ? PhoneGames.MostPlayed(4)
                : PhoneApps.All.Skip(4 - 1 + (page - 2) * 4).Take(4).Select(a => Tab.Plugin)
                    .ToArray());
        internal static Tab[] Apps
        {
            get
            {
                // The list is rebuilt when empty or on a new frame, so every read within one frame
                // shares one array. Clamping first keeps _page valid when PageCount shrinks, for
                // example after a capability is lost. Dock entries come first, so indices below
                // DockCount are dock slots and the rest are grid slots.
                if (_apps == null || _appsFrame != Time.frameCount)
                {
                    _page = Mathf.Clamp(_page, 0, PageCount - 1);
                    _appsFrame = Time.frameCount;
                    _apps = DockApps.Concat(GridApps(_page)).ToArray();
                }
                return _apps;
            }
        }
        internal static int HomeAt => _homeAt;
        /// <summary>
        /// A tab counts as a game whenever PhoneGames has an entry for it.
        /// </summary>
        internal static bool IsGame(Tab t) => PhoneGames.Of(t) != null;

        private static string PhoneName(string name, int actor = 0) => Guard.Guard.SafeName(name, actor);
        private static string Initial(string name)
        {
            // Takes the first letter or digit and skips leading symbols and spaces; null is
            // treated as empty. Example: "_bob" gives "B", and a name with no letters or digits
            // gives "?".
            char c = (name ?? "").FirstOrDefault(char.IsLetterOrDigit);
            return c == 0 ? "?" : char.ToUpperInvariant(c).ToString();
        }

        /// <summary>
        /// For Tab.Plugin, the name comes from the plugin selected by PluginId, or "App" if none is
        /// found. Unlisted tabs take their game's name or an empty string. GameHub and Admin Ctrl
        /// are not localized.
        /// </summary>
        internal static string AppName(Tab t) => t == Tab.Calls ? L.T("Calls") : t == Tab.Info ? L.T("Info")
            : t == Tab.Settings ? L.T("Settings") : t == Tab.Messages ? L.T("Messages")
            : t == Tab.GameHub ? "GameHub" : t == Tab.AdminCtrl ? "Admin Ctrl" : t == Tab.Plugin ? PhoneApps.Find(PluginId)?.Name ?? "App"
            : PhoneGames.Of(t)?.Name ?? "";

        // Slide in from the icon it was tapped on; taps from the keyboard zoom from the middle.
        internal static void OpenApp(Tab t)
        {
            // Leave a running game first.
            if (IsGame(Current)) PhoneGames.Leave(Current);
            // Plugin keys use the plugin id so that each plugin icon has its own spot. The key
            // must match the one AppSlot writes.
            string spot = "phone:app:" + (t == Tab.Plugin ? PluginId : t.ToString());
            // Falls back to the "phone:hub:" key for tiles drawn elsewhere. When neither key has a
            // rect, neither zoom field changes.
            if (Ui.Spots.TryGetValue(spot, out Rect r) || Ui.Spots.TryGetValue("phone:hub:" + t, out r))
            {
                _zoomFrom = r;
                _zoomAt = Time.unscaledTime;
            }
            ChangeTab(t);
            int at = Array.IndexOf(Apps, t);
            // Pad focus moves only when the opened tab appears in the current dock or page.
            if (at >= 0) _homeAt = at;
        }
        internal static void GoHome()
        {
            if (IsGame(Current)) PhoneGames.Leave(Current);
            // The zoom restarts only when leaving another tab. The source rect is reset to an
            // empty one.
            if (Current != Tab.Home) { _zoomAt = Time.unscaledTime; _zoomFrom = default; }
            ChangeTab(Tab.Home);
        }
        internal static void GoBack()
        {
            // Back goes up one level at a time. The plugin's own back handler runs first and stops
            // here if it returns true. Then an open message thread closes to the list, an admin
            // selection clears along with scroll and selection, and a game is left for GameHub.
            // Only after all of these does it go home.
            if (Current == Tab.Plugin && PluginBack()) return;
            if (Current == Tab.Messages && ThreadOpen != 0) { OpenThread(0); return; }
            if (Current == Tab.AdminCtrl && _adminPick != 0) { _adminPick = 0; Scroll = 0; _selected = null; return; }
            if (IsGame(Current)) { PhoneGames.Leave(Current); ChangeTab(Tab.GameHub); return; }
            GoHome();
        }

        // Turns the home screen's pages.
        internal static void TurnPage(int dir)
        {
            // The clamp makes a turn past the first or last page do nothing, without even the
            // click sound.
            int to = Mathf.Clamp(_page + dir, 0, PageCount - 1);
            if (to == _page) return;
            _page = to;
            // Clearing the cache makes the next read of Apps rebuild for the new page, even within
            // the same frame.
            _apps = null;
            _pageTurnedAt = Time.unscaledTime;
            _pageDir = dir;
            Ui.Click();
            // A forward turn focuses the first grid slot and a backward turn focuses the last one.
            // Apps here is already rebuilt for the new page.
            _homeAt = dir > 0 ? DockCount : Apps.Length - 1;
        }

        private static void ClampHome()
        {
            // Pulls focus back inside the list when the list has shrunk, for example on a page
            // with fewer than four icons.
            if (_homeAt >= Apps.Length) _homeAt = Apps.Length - 1;
        }

        // Column a slot sits under: the dock spreads over its own icons, the grid over four columns.
        private static float SlotAt(int i) => i >= DockCount ? GridAt[Mathf.Min(i - DockCount, GridAt.Length - 1)] : DockAt[i];

        // One step sideways past the grid's edge crosses onto the neighbouring page and stops at its first (last) icon.
        internal static void HomeMove(int step)
        {
            ClampHome();
            bool dock = _homeAt < DockCount;
            // The dock covers indices 0 to DockCount-1 and the grid covers DockCount to
            // Apps.Length-1. Example: with DockCount 4 and focus on 7, the last of four grid
            // icons, a step of +1 gives 8, which equals hi. TurnPage(1) then focuses index 4 on
            // the next page. Steps past the dock's ends, and past the last page, change nothing.
            int n = _homeAt + step, lo = dock ? 0 : DockCount, hi = dock ? DockCount : Apps.Length;
            if (n >= lo && n < hi) _homeAt = n;
            else if (!dock) TurnPage(step);
        }

        // Up walks from the dock onto the grid, down walks back onto the dock.
        internal static void HomeVertical(int dir)
        {
            ClampHome();
            bool dock = _homeAt < DockCount;
            // Up is -1 and down is +1, so down on the dock or up on the grid ends here.
            if (dock && dir > 0 || !dock && dir < 0) return; // the edge ends it: no page turn
            float x = SlotAt(_homeAt);
            int best = _homeAt;
            float bestDist = float.MaxValue;
            // Searches the other row for the slot whose column fraction is nearest the current
            // one. If that row is empty, focus stays where it is.
            for (int i = dock ? DockCount : 0; i < (dock ? Apps.Length : DockCount); i++)
            {
                float d = Mathf.Abs(SlotAt(i) - x);
                // The 0.001 margin means that when two slots are equally near, the one with the
                // lower index is kept.
                if (d < bestDist - 0.001f) { bestDist = d; best = i; }
            }
            _homeAt = best;
        }

        private static void HomeKeys()
        {
            ClampHome();
            // Only one action per frame, checked in this order: left, right, up, down, confirm.
            if (Press(Pad.Left)) HomeMove(-1);
            else if (Press(Pad.Right)) HomeMove(1);
            else if (Press(Pad.Up)) HomeVertical(-1);
            else if (Press(Pad.Down)) HomeVertical(1);
            else if (PressOk) OpenSlot(_homeAt);
        }

        // The date is written the way the chosen language writes it.
        private static System.Globalization.CultureInfo DateCulture()
        {
            // The culture is rebuilt only when the language code changes. A code CultureInfo
            // rejects falls back to InvariantCulture, so the date still draws.
            if (_dateCode != L.Code)
            {
                _dateCode = L.Code;
                try { _dateCulture = new System.Globalization.CultureInfo(L.Code); }
                catch { _dateCulture = System.Globalization.CultureInfo.InvariantCulture; }
            }
            return _dateCulture;
        }

        private static void HomeScreen(Rect r, View v)
        {
            // A single DateTime.Now is used for the whole draw so the clock and date agree.
            DateTime now = DateTime.Now;
            // Page one keeps the clock up top.
            if (_page == 0)
            {
                Ui.Label(new Rect(r.x, r.y + 2f * S, r.width, 52f * S), Clock(now, ModConfig.PhoneClock24Hour?.Value ?? false),
                    35f, Ui.Text, TextAnchor.MiddleCenter);
                // "dddd, MMMM d" writes the weekday and month names in DateCulture's language.
                Ui.Label(new Rect(r.x, r.y + 54f * S, r.width, 18f * S), now.ToString("dddd, MMMM d", DateCulture()),
                    12f, new Color(1, 1, 1, .78f), TextAnchor.MiddleCenter);
            }
            ClampHome();
            // Turning the page slides the whole home screen over a few pixels for a moment.
            float turn = Mathf.Clamp01((Time.unscaledTime - _pageTurnedAt) / .20f);
            // turn rises from 0 to 1 over 0.2 seconds, and the drift eases out quadratically from
            // 14*S toward the turn's direction. Example: at S=2, 0.1 s after a forward turn, turn
            // is 0.5 and drift is round(0.25*28) = 7 pixels. A jump of several pages multiplies
            // the drift.
            float drift = Mathf.Round((1f - turn) * (1f - turn) * 14f * S * _pageDir);
            // Page 0 reserves 76 units for the clock and date, and other pages start the widget at
            // the top.
            float top = _page == 0 ? 76f : 0f;
            Rect widget = new Rect(r.x + 4f * S + drift, r.y + (top + 6f) * S, r.width - 8f * S, 62f * S);
            if (_page == 0) Widget(widget, v); else BestWidget(widget);
            // The grid row under the widget, in the grid's columns.
            float icon = 50f * S;
            // The grid row starts 88 units down, just below the 62-unit widget. Rounding keeps the
            // icons on whole pixels.
            float g = Mathf.Round(r.y + (top + 88f) * S);
            // Grid slots are drawn before the dock. Each column's label and hit area span width /
            // GridAt.Length.
            for (int i = DockCount; i < Apps.Length; i++)
                AppSlot(i, new Rect(Mathf.Round(r.x + drift + r.width * SlotAt(i) - icon / 2f),
                    g, icon, icon), r.width / GridAt.Length);

            // Dock along the bottom of the screen.
            float dockH = 64f * S;
            // The dock sits flush with the bottom edge, 64 units tall and inset 2 units on each
            // side.
            Rect rail = new Rect(r.x + 2f * S, r.yMax - dockH, r.width - 4f * S, dockH);
            PageDots(new Vector2(rail.center.x, rail.y - 11f * S));
            Ui.Panel(rail, new Color(1, 1, 1, .12f), new Color(1, 1, 1, .20f), Margin);
            for (int i = 0; i < DockCount; i++)
                AppSlot(i, new Rect(Mathf.Round(rail.x + rail.width * DockAt[i] - icon / 2f),
                    Mathf.Round(rail.y + 9f * S), 46f * S, 46f * S), rail.width / DockCount);
        }

        private static void OpenSlot(int index)
        {
            // The slot's grid position is index minus DockCount. When no plugin sits there,
            // OpenPlugin receives a null id.
            if (Apps[index] == Tab.Plugin) OpenPlugin(GridPlugin(index - DockCount)?.Id);
            else OpenApp(Apps[index]);
            // Setting focus after opening makes mouse clicks move the pad focus too.
            _homeAt = index;
        }

        private static void AppSlot(int i, Rect icon, float colW)
        {
            Tab t = Apps[i];
            PhoneApps.App plugin = t == Tab.Plugin ? GridPlugin(i - DockCount) : null;
            // The hit area spans the column minus 2 units on each side. For grid slots it reaches
            // 26 units lower to cover the label.
            Rect spot = new Rect(icon.center.x - colW / 2f + 2f * S, icon.y - 4f * S,
                colW - 4f * S, icon.height + (i < DockCount ? 4f : 26f) * S);
            string key = "phone:app:" + (plugin?.Id ?? t.ToString());
            Ui.Spots[key] = spot;
            // The mouse gets a soft hover plate and the pad gets a yellow outline on the focused
            // slot. UsingMouse decides which one can show.
            if (UsingMouse && Ui.Hover(spot))
                Ui.Panel(new Rect(icon.x - 5f * S, icon.y - 5f * S, icon.width + 10f * S, icon.height + 10f * S),
                    new Color(1, 1, 1, .12f), null, 18f);
            if (!UsingMouse && i == _homeAt)
                Ui.Panel(new Rect(icon.x - 4f * S, icon.y - 4f * S, icon.width + 8f * S, icon.height + 8f * S),
                    new Color(0, 0, 0, 0), Ui.Yellow, 18f, 2f);
            // A drop shadow offset 1 unit right and 3 units down.
            Ui.Panel(new Rect(icon.x + 1f * S, icon.y + 3f * S, icon.width, icon.height), new Color(0, 0, 0, .40f), null, 14f);
            // A plugin draws its own icon.
            if (plugin != null) PhoneApps.Invoke(plugin, () => plugin.Icon?.Invoke(icon));
            else Icon(t, icon);
            // The Calls badge adds one for a ringing call. Example: 2 unseen plus an incoming call
            // shows 3.
            int badge = t == Tab.Messages ? Texts.Unread : t == Tab.Calls ? Unseen + (Calls.Incoming != null ? 1 : 0) : 0;
            // A plugin's own Badge replaces the built-in count. A missing delegate gives 0, and
            // the call is wrapped in PhoneApps.Invoke like the icon drawing.
            if (plugin != null) PhoneApps.Invoke(plugin, () => badge = plugin.Badge?.Invoke() ?? 0);
            CountDot(new Rect(icon.xMax - 13f * S, icon.y - 6f * S, 20f * S, 20f * S), badge, Ui.Red, Ui.Text);
            // Grid apps wear their name under the icon.
            if (i >= DockCount)
                Ui.Label(new Rect(icon.center.x - colW / 2f, icon.yMax + 3f * S, colW, 16f * S),
                    FitRow(plugin?.Name ?? AppName(t), 11f, colW - 4f * S), 11f, Ui.Text, TextAnchor.MiddleCenter);
            if (GUI.Button(spot, GUIContent.none, GUIStyle.none) || Ui.FakeClick(spot))
            {
                Ui.Click();
                // Records the key of the clicked slot in Ui.LastClicked before the app opens.
                Ui.LastClicked = key;
                OpenSlot(i);
            }
        }

        // A row of dots above the dock; clicking a dot turns to that page. With the mouse over
        // the row, arrows at either end turn one page.
        private static void PageDots(Vector2 c)
        {
            float dot = 6f * S, gap = 32f * S;
            // Dots are 32 units apart and centred on c. Example: at S=1, 3 pages put dots at
            // c.x-32, c.x and c.x+32.
            float left = c.x - (PageCount - 1) * gap / 2f;
            if (UsingMouse)
            {
                // The hover strip reaches 34 units past the outer dots. Each arrow appears only
                // where a page exists in its direction.
                Rect turn = new Rect(left - 34f * S, c.y - 14f * S, (PageCount - 1) * gap + 68f * S, 28f * S);
                if (Ui.Hover(turn))
                {
                    if (_page > 0 && Ui.Button(new Rect(turn.x, turn.y, 28f * S, turn.height), "‹", Ui.Text, 14f, false, true, "phone:pageprev"))
                        TurnPage(-1);
                    if (_page + 1 < PageCount && Ui.Button(new Rect(turn.xMax - 28f * S, turn.y, 28f * S, turn.height), "›", Ui.Text, 14f, false, true, "phone:pagenext"))
                        TurnPage(1);
                }
            }
            for (int i = 0; i < PageCount; i++)
            {
                Rect r = new Rect(Mathf.Round(left + i * gap - dot / 2f), Mathf.Round(c.y - dot / 2f), dot, dot);
                Disc(r, new Color(1, 1, 1, i == _page ? .9f : .35f));
                // The hit square is 28 units, much larger than the 6-unit dot.
                Rect hit = new Rect(r.center.x - 14f * S, r.center.y - 14f * S, 28f * S, 28f * S);
                string key = "phone:page:" + i;
                Ui.Spots[key] = hit;
                // The current page's dot is inert, and dots respond only to the mouse. Turning by
                // the difference carries that difference into _pageDir, so the slide grows with
                // the jump.
                if (i != _page && UsingMouse && (GUI.Button(hit, GUIContent.none, GUIStyle.none) || Ui.FakeClick(hit)))
                { Ui.LastClicked = key; TurnPage(i - _page); }
            }
        }

        // Widget for the later pages: the best score across the games.
        private static void BestWidget(Rect w)
        {
            // Same frame as Widget, with a green accent instead of orange.
            Ui.Panel(w, new Color(.05f, .04f, .03f, .72f), new Color(.26f, .24f, .22f, .5f), 10f);
            Ui.Panel(new Rect(w.x + 9f * S, w.y + 11f * S, 4f * S, w.height - 22f * S), Ui.Green, default, 2f);
            float x = w.x + 20f * S, avail = w.width - 32f * S;
            // The best run across all your games.
            Tab best = Tab.Home;
            int pts = 0;
            // Strictly greater keeps the first game in PhoneGames.Tabs order on a tie. Scores of 0
            // or less are ignored, so pts stays 0 and the prompt shows instead.
            foreach (Tab g in PhoneGames.Tabs)
            {
                int s = PhoneGames.BestOf(g);
                if (s > pts) { pts = s; best = g; }
            }
            Ui.Label(new Rect(x, w.y + 8f * S, avail, 18f * S), FitRow(L.T("Your best").ToUpperInvariant(), 11f, avail, true),
                11f, Ui.Yellow, TextAnchor.MiddleLeft, true);
            if (pts > 0)
            {
                Ui.Label(new Rect(x, w.y + 26f * S, avail * .6f, 26f * S), FitRow(AppName(best), 16f, avail * .6f),
                    16f, Ui.Text, TextAnchor.MiddleLeft);
                // The score is right-aligned across the full width. The game name is held to the
                // left 60% so the two don't overlap.
                Ui.Label(new Rect(x, w.y + 6f * S, avail, 46f * S), "" + pts, 22f, Ui.Green, TextAnchor.MiddleRight, true);
            }
            else Ui.Label(new Rect(x, w.y + 26f * S, avail, 26f * S), FitRow(L.T("Play a game in GameHub"), 14f, avail), 14f, Ui.Text, TextAnchor.MiddleLeft);
        }

        private static void Widget(Rect w, View v)
        {
            Ui.Panel(w, new Color(.05f, .04f, .03f, .72f), new Color(.26f, .24f, .22f, .5f), 10f);
            Ui.Panel(new Rect(w.x + 9f * S, w.y + 11f * S, 4f * S, w.height - 22f * S), Ui.Orange, default, 2f);
            float x = w.x + 20f * S;
            // The left column takes 58% of the width, and the right column the rest minus 32
            // units.
            float half = w.width * .58f;
            // A level number of 0 or less shows LOBBY instead of LEVEL n.
            string line1 = v.LevelNumber > 0 ? L.T("Level").ToUpperInvariant() + " " + v.LevelNumber : L.T("Lobby").ToUpperInvariant();
            string line2 = string.IsNullOrEmpty(v.Place) ? L.T("Lobby") : v.Place;
            Ui.Label(new Rect(x, w.y + 8f * S, half, 18f * S), FitRow(line1, 11f, half, true),
                11f, Ui.Yellow, TextAnchor.MiddleLeft, true);
            Ui.Label(new Rect(x, w.y + 26f * S, half, 26f * S), FitRow(line2, 16f, half),
                16f, Ui.Text, TextAnchor.MiddleLeft);
            float rx = w.xMax - 12f * S, right = w.width - half - 32f * S;
            // A negative Money hides the money line entirely.
            if (v.Money >= 0)
                Ui.Label(new Rect(rx - right, w.y + 6f * S, right, 26f * S), "$" + v.Money + "K",
                    19f, Ui.Green, TextAnchor.MiddleRight, true);
            Ui.Label(new Rect(rx - right, w.y + 34f * S, right, 18f * S),
                FitRow(v.Players + "/" + v.MaxPlayers + "  ·  " + v.Ping + " ms", 11f, right), 11f,
                new Color(1, 1, 1, .7f), TextAnchor.MiddleRight);
        }

        // Dusk sky for the default wallpaper.
        private static Color Sky(float t) => t < .55f
            ? Color.Lerp(SkyTop, SkyMid, t / .55f)
            : Color.Lerp(SkyMid, SkyLow, Mathf.Clamp01((t - .55f) / .33f));

        private static void Wallpaper(Rect screen)
        {
            // The clip makes inner coordinates start at 0,0 and hides anything outside the screen.
            // try/finally keeps BeginClip and EndClip paired if drawing throws.
            GUI.BeginClip(screen);
            try
        {
            float W = screen.width, H = screen.height;
            float corner = Mathf.Min(26f * S, W / 2f, H / 2f);
            float t = Time.unscaledTime;
            // The strips start below the corner radius, so this rounded panel fills the top
            // corners with the top colour.
            Ui.Panel(new Rect(0f, 0f, W, corner * 2f), Sky(0f), null, 26f); // sky under the notch

            // Vertical gradient drawn in thin strips, kept inside the rounded glass.
            const int strips = 56;
            float y0 = corner, y1 = H - corner;
            // Example: with H=600 and corner=26, each of the 56 strips is about 9.8 units tall.
            // Floor, ceil and the extra pixel overlap neighbours so no gaps show.
            for (int i = 0; i < strips; i++)
            {
                float a = y0 + (y1 - y0) * i / strips, b = y0 + (y1 - y0) * (i + 1) / strips;
                // Sky blends top to middle over the first 55% of the height, then middle to low
                // over the next 33%, and stays at the low colour below that.
                Ui.Line(new Rect(0f, Mathf.Floor(a), W, Mathf.Ceil(b) - Mathf.Floor(a) + 1f), Sky((a + b) / 2f / H));
            }
            // A few stars that twinkle, confined to the upper sky.
            for (int i = 0; i < 28; i++)
            {
                // A sine-based hash gives each index a fixed position in [0,1), so the stars hold
                // still from frame to frame.
                float nx = Mathf.Repeat(Mathf.Sin(i * 12.9898f) * 43758.547f, 1f);
                float ry = Mathf.Repeat(Mathf.Sin(i * 78.233f) * 12345.678f, 1f);
                float sz = (i % 5 == 0 ? 2.2f : 1.4f) * S;
                // Brightness swings between 0.35 and 0.85, at one of four speeds and with a phase
                // set by the index.
                float tw = .35f + .5f * Mathf.Abs(Mathf.Sin(t * (.6f + (i % 4) * .3f) + i));
                float sy = 6f * S + ry * H * .42f;
                // Stars above the corner line are kept out of the rounded top corners
                // horizontally.
                Ui.Panel(new Rect(sy < corner ? corner + nx * (W - 2f * corner - sz) : nx * (W - sz), sy, sz, sz),
                    new Color(1f, .97f, .9f, tw), default, 99f);
            }
            Vector2 sun = new Vector2(W * .78f, H * .54f);
            // Three faint glow discs, from 72 down to 44 units wide, stack their 0.05 alpha around
            // the moon.
            for (int s = 3; s >= 1; s--)
            {
                float d = 30f * S + s * 14f * S;
                Ui.Panel(new Rect(sun.x - d / 2f, sun.y - d / 2f, d, d), new Color(1f, .85f, .60f, .05f), default, 99f);
            }
            Ui.Panel(new Rect(sun.x - 15f * S, sun.y - 15f * S, 30f * S, 30f * S), new Color(1f, .95f, .8f), default, 99f);
            // Craters on the moon.
            Ui.Panel(new Rect(sun.x - 6.6f * S, sun.y - 6f * S, 6.6f * S, 6.6f * S), new Color(.8f, .72f, .58f, .6f), default, 99f);
            Ui.Panel(new Rect(sun.x + 2.4f * S, sun.y + 2.4f * S, 4.8f * S, 4.8f * S), new Color(.8f, .72f, .58f, .6f), default, 99f);

            // Hills and the truck are clipped above the bottom corners; a strip of near hill fills
            // the rounded bottom under them.
            GUI.BeginClip(new Rect(0f, 0f, W, H - corner));
            try
            {
                // Far hills are drawn before near ones so the near ones cover them. Only the upper
                // arcs show, because the clip ends at H - corner.
                Dome(W * .88f, H * .61f, W * 1.0f, HillFar);
                Dome(W * .08f, H * .64f, W * 1.1f, HillFar);
                Dome(W * .26f, H * .69f, W * 1.2f, HillNear);
                Dome(W * 1.0f, H * .73f, W * 1.1f, HillNear);

                // The truck stands at the same x and top as the near dome centred at 0.26 W.
                Truck(new Vector2(W * .26f, H * .69f), 30f * S);
            }
            finally { GUI.EndClip(); }
            // Fills the rounded bottom that the clip above leaves empty.
            Ui.Panel(new Rect(0f, H - corner * 2f, W, corner * 2f), HillNear, default, 26f);
            }
            finally { GUI.EndClip(); }
        }

        private static void Dome(float cx, float top, float width, Color c)
        {
            // A square of side width with its top edge at top, drawn with a radius far above half
            // its size.
            Ui.Panel(new Rect(cx - width / 2f, top, width, width), c, default, 999f);
        }

        // A pickup silhouette: cab, bed, lit window, head lamp and wheels.
        private static void Truck(Vector2 ground, float size)
        {
            // Parts are laid out on a 10-unit grid of size/10, centred on ground.x. The wheels end
            // 0.2u above ground.y.
            float u = size / 10f;
            Color bed = new Color(.02f, .015f, .02f);
            float x = ground.x - size / 2f, base_ = ground.y - 6.4f * u;
            Ui.Panel(new Rect(x, base_, 6.6f * u, 5f * u), bed, default, 2f); // cab + rounded canopy
            Ui.Panel(new Rect(x + 6.2f * u, base_ + 1.6f * u, 3.8f * u, 3.4f * u), bed, default, 2f); // truck bed
            Ui.Line(new Rect(x + 7.2f * u, base_ + 2.1f * u, 1.8f * u, 1.2f * u), new Color(1, .75f, .3f, .85f)); // cab window
            Ui.Panel(new Rect(x + 9.6f * u, base_ + 3.5f * u, 0.9f * u, 0.9f * u), new Color(1, .9f, .55f), default, 99f); // head lamp
            foreach (float dx in new[] { 1.2f, 4.2f, 7.6f })
            {
                Ui.Panel(new Rect(x + dx * u, base_ + 4.2f * u, 2f * u, 2f * u), bed, default, 99f); // wheels
            }
        }

        // A round badge with a count, widened for "9+".
        internal static void CountDot(Rect r, int count, Color fill, Color text)
        {
            // A count of zero or less draws nothing.
            if (count <= 0) return;
            float d = Mathf.Round(r.height);
            Rect disc = new Rect(Mathf.Round(r.center.x - d / 2f), Mathf.Round(r.center.y - d / 2f), d, d);
            // For counts above 9 the disc widens by 30% and shifts left by 15%, so it stays
            // centred.
            if (count > 9) disc = new Rect(disc.x - d * .15f, disc.y, d * 1.3f, d);
            Disc(disc, fill);
            // The font size follows the diameter in unscaled units, with a minimum of 9. Example:
            // a 20*S badge gets size 11.6.
            Ui.Label(disc, count > 9 ? "9+" : count.ToString(), Mathf.Max(9f, d / S * .58f), text, TextAnchor.MiddleCenter, true, false);
        }
    }
}
