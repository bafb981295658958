/*
 * Draws a modal admin window during GUI events and turns its clicks into requests for AdminHub.
 * Open, Close, Toggle and Tick control whether it shows, and HoldGame keeps disabling movement,
 * aiming and most controls in 0.2 second windows, so Tick has to run every frame while the panel
 * is open. Draw centres the window, draws the header and sidebar, and hands off to one page method
 * chosen by Current. Each page rebuilds its data on every draw from Everyone, AdminRun, AdminState
 * and AdminCatalog, and sends actions through Request or AdminHub.RequestSoon. Shared static state
 * carries what must last between frames: Held keeps just-set values on screen, _confirm and
 * _confirmUntil drive two-click buttons, and Find, SpawnKind, SpawnAt and _spawnCount shape
 * spawning, with favourites also stored in a text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Menu;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    // The Admin panel for the host and moderators allowed Admin: players, the run, spawns and the
    // world. Everything here is drawn straight onto the screen.
    internal static class AdminPanel
    {
        /// <summary>
        /// A snapshot of one player that Everyone rebuilds on every call. Nothing keeps it between
        /// frames, so changes to its fields never reach the game. Made is non-null only for Demo
        /// people; RemovePlayer, Volume and the upgrade levels then use made-up or blocked
        /// behaviour instead of sending anything.
        /// </summary>
        internal sealed class Person
        {
            /// <summary>
            /// The Photon actor number. Selected and SpawnAt store 0 instead of this value to mean
            /// yourself, and Get reads 0 the same way.
            /// </summary>
            internal int Actor;
            internal string Name;
            /// <summary>
            /// True only for the local player, whose Name is replaced by the translated "You". Many
            /// actions use AdminHub.LocalActor as the target for this person in place of Actor.
            /// </summary>
            internal bool You;
            internal bool Host;
            /// <summary>
            /// Never true for the master client, so the HOST and MOD tags never both show on one
            /// person.
            /// </summary>
            internal bool Mod;
            internal bool Protected;
            /// <summary>
            /// True when Watch.AvatarOf finds an avatar for the actor. Dead, Hp, MaxHp and GameId
            /// are read from that avatar only when it exists; otherwise they fall back to false, 0,
            /// 100 and null.
            /// </summary>
            internal bool Present;
            internal bool Dead;
            internal int Hp;
            internal int MaxHp;
            /// <summary>
            /// For the local player this is Hub.LocalSteamId, for others Guard.SteamIdOf. It keys
            /// volume settings, send-to picks, and the power and upgrade lookups when GameId is
            /// empty.
            /// </summary>
            internal string SteamId;
            internal string GameId;
            /// <summary>
            /// The mod string from PlayerInfo.LateJoinMod. OwnGame compares it with "LateJoinPlus"
            /// for Demo people, and Tags shows a shortened form of it.
            /// </summary>
            internal string LateJoin;
            internal bool GameTools;
            internal LateJoinPlus.Settings.Demo.Person Made;
        }

        /// <summary>
        /// One entry in the spawn lists. Kind and Key together identify it: favourites, Recent and
        /// IsFavourite compare on both, and SpawnNow sends them as "Kind:Key".
        /// </summary>
        internal sealed class Spawnable
        {
            internal string Kind;
            internal string Key;
            internal string Name;
            /// <summary>
            /// Never null in lists from BuildSpawnables or FavouriteList, because both store ""
            /// when there is no group. Grid and SpawnPage call Group.Length without checking.
            /// </summary>
            internal string Group;
            /// <summary>
            /// Marks entries from another mod. Grid tags them MOD in orange, and SpawnPage swaps
            /// its footer note when any shown entry has it. It is not written to the favourites
            /// file, so a favourite read back from disk always has it false.
            /// </summary>
            internal bool Modded;
        }

        /// <summary>
        /// Draw switches on Current to choose which page method runs. The order here matches the
        /// Pages table the sidebar walks.
        /// </summary>
        internal enum Page { Home, Lobby, Players, Upgrades, Spawn, Items, Run, World }
        internal static Page Current = Page.Home;
        // The first thing you see: everyone, the buttons that act on everyone, the spawns and the modes.
        private static readonly (Page, string)[] Pages =
        {
            (Page.Home, L.N("Home")),
            (Page.Lobby, L.N("Lobby")),
            (Page.Players, L.N("Players")),
            (Page.Upgrades, L.N("Upgrades")),
            (Page.Spawn, L.N("Spawn")),
            (Page.Items, L.N("Items")),
            (Page.Run, L.N("Run")),
            (Page.World, L.N("World")),
        };
        /// <summary>
        /// The window's last drawn rectangle in screen pixels, written on every Draw so other code
        /// can test against where the panel is now.
        /// </summary>
        internal static Rect WindowRect;
        /// <summary>
        /// 0 means yourself, any other value an actor number. When that actor has left, Get and the
        /// Upgrades page fall back to the local player.
        /// </summary>
        internal static int Selected;
        internal static bool IsOpen { get; private set; }
        /// <summary>
        /// Worked out again on every Draw from which control holds keyboard focus. Escape, Tick and
        /// StartTypingToFind all branch on it.
        /// </summary>
        internal static bool Typing { get; private set; }
        /// <summary>
        /// The key of the armed two-click button while its four seconds last, otherwise null. It
        /// reads the same fields as Sure.
        /// </summary>
        internal static string ConfirmArmed => Time.unscaledTime < _confirmUntil ? _confirm : null;
        /// <summary>
        /// How many entries the Spawn page's grid had after group, text and favourite filtering on
        /// the last draw.
        /// </summary>
        internal static int SpawnShown { get; private set; }
        // Two wide and three long: the first six of your spawns, enough without scrolling.
        internal static IEnumerable<Spawnable> PhoneRecent => Recent.Take(6);

        /// <summary>
        /// One of KindKeys. "all" lists every kind and hides the group buttons on the Spawn page.
        /// </summary>
        internal static string SpawnKind = "all";
        /// <summary>
        /// The group filter on the Spawn page; "" means every group. It is cleared whenever the
        /// kind changes and on every draw while the kind is "all".
        /// </summary>
        private static string _group = "";
        /// <summary>
        /// How many copies one spawn sends. CountChips puts it back to 1 when the current kind does
        /// not offer it, for example 10 left over when switching to enemies.
        /// </summary>
        private static int _spawnCount = 1;
        /// <summary>
        /// KindKeys and KindNames are matched by index, so the tab built from KindKeys[i] uses
        /// KindNames[i] as its label.
        /// </summary>
        private static readonly string[] KindKeys = { "all", "item", "valuable", "enemy", "cosmetic" };
        private static readonly string[] KindNames = { L.N("All"), L.N("Items"), L.N("Valuables"), L.N("Enemies"), L.N("Cosmetic boxes") };
        internal static string Find = "";
        /// <summary>
        /// The control name given to the find field. Focus checks compare
        /// GUI.GetNameOfFocusedControl against it.
        /// </summary>
        private const string FindField = "ljp-admin-find";
        /// <summary>
        /// Focus changes are only recorded here and carried out inside Draw. _unfocus is honoured
        /// at the start of the next draw, and _focusFind on the next Repaint event, after the field
        /// exists in that pass.
        /// </summary>
        private static bool _unfocus, _focusFind;
        private static string _confirm;
        /// <summary>
        /// The unscaled time until which _confirm stays armed. Confirm sets it four seconds ahead.
        /// </summary>
        private static float _confirmUntil;
        /// <summary>
        /// Page indices for each paged list. Every draw clamps them to the current item count, so a
        /// list that shrinks never leaves a page past its end.
        /// </summary>
        private static int _lobbyPage;
        private static int _playersPage;
        private static int _spawnPage;
        private static int _levelPage;
        private static int _itemsPage;
        /// <summary>
        /// True while the Upgrades page shows other mods' upgrades instead of the game's own. It is
        /// forced off whenever that list comes back empty.
        /// </summary>
        private static bool _modUpgrades;
        private static int _modUpgradePage;
        /// <summary>
        /// Where spawns land: 0 is yourself, otherwise an actor number. AtButton puts it back to 0
        /// when that player is gone or dead.
        /// </summary>
        internal static int SpawnAt;
        /// <summary>
        /// When set, SpawnNow closes the panel after sending a spawn.
        /// </summary>
        internal static bool CloseAfterSpawn;
        /// <summary>
        /// The last spawned entries, newest first, with no duplicate Kind and Key, capped at 16 by
        /// SpawnNow. It lives only in memory.
        /// </summary>
        private static readonly List<Spawnable> Recent = new List<Spawnable>();
        /// <summary>
        /// Filled by the Upgrades page with the levels shown for a non-Demo player's base upgrades.
        /// It is cleared when the page moves to a different game id.
        /// </summary>
        internal static readonly Dictionary<string, int> ShownUpgrades = new Dictionary<string, int>();
        // Which game the displayed upgrades belong to, and who it is, for the game log.
        internal static string ShownUpgradesFor;
        /// <summary>
        /// Values the panel has just set, keyed by slot, each with an unscaled expiry three seconds
        /// ahead. Shown prefers them over the live value until the game reports the same number or
        /// the time runs out.
        /// </summary>
        private static readonly Dictionary<string, (int Value, float Until)> Held =
            new Dictionary<string, (int, float)>();
        /// <summary>
        /// For each target actor, the Steam id of the player chosen as the send-to destination. It
        /// persists while the panel is closed, and Actions falls back to the first candidate when
        /// the stored pick is no longer valid.
        /// </summary>
        private static readonly Dictionary<int, string> SendToPicks = new Dictionary<int, string>();
        /// <summary>
        /// The only controls HoldGame leaves working. IsTalkKey reads the same list, so letters
        /// bound to them are not captured by type-to-find.
        /// </summary>
        private static readonly List<InputKey> StillWorks = new List<InputKey>
        {
            InputKey.Chat, InputKey.QuickChat,
        };

        /// <summary>
        /// The window's top-left corner in screen pixels, centred again and rounded on each Draw. R
        /// adds it to every layout position.
        /// </summary>
        private static float _x, _y;
        /// <summary>
        /// The window size in layout units. Multiplied by S it gives pixels, and Draw lowers the
        /// scale when the screen is too small to hold it.
        /// </summary>
        private const float W = 1240f, H = 760f;
        /// <summary>
        /// The content area to the right of the sidebar. 236 + 984 = 1220 and 84 + 656 = 740, which
        /// leaves 20 units to the window's right and bottom edges at 1240 by 760.
        /// </summary>
        private const float ContentX = 236f, ContentY = 84f;
        private const float ContentW = 984f, ContentH = 656f;
        private const float Gap = 14f;
        /// <summary>
        /// Rows per page in the Lobby, Players and Change level lists. Pager and the page clamps
        /// divide by these.
        /// </summary>
        private const int LobbyPerPage = 10;
        private const int PlayersPerPage = 10;
        private const int LevelsPerPage = 10;
        /// <summary>
        /// Every layout measure is multiplied by this.
        /// </summary>
        private static float S => Ui.S;

        private static Rect R(float x, float y, float w, float h)
        {
            // Turns layout units into a screen rectangle: position scaled and offset by the window
            // corner, size scaled. With S 1.5 and _x 100, R(20, 0, 200, 50) starts at x 130 and is
            // 300 wide.
            return new Rect(_x + x * S, _y + y * S, w * S, h * S);
        }

        /// <summary>
        /// The panel checks this on every open and every Tick, so losing the right while it is up
        /// closes it.
        /// </summary>
        internal static bool Allowed => AdminHub.MayUse;
        /// <summary>
        /// True only for the master client inside a room. Many checks let the host through without
        /// looking at Hub permissions.
        /// </summary>
        private static bool Hosting => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

        internal static void Open(int actor = -1)
        {
            // Refused opens show a four-second notice whose wording depends on whether you are in
            // a room at all.
            if (!Allowed)
            {
                StatusOverlay.ShowNotice(PhotonNetwork.InRoom
                        ? L.T("The Admin page is for the host and moderators allowed Admin.")
                        : L.T("Admin works in a lobby you host or moderate."), 4f);
                return;
            }
            // A non-negative actor jumps straight to that player on the Players page, even when
            // the panel is already open. The default of -1 leaves both the selection and the page
            // as they were.
            if (actor >= 0)
            {
                Selected = actor;
                Current = Page.Players;
            }
            // Asked again on every call, including when the panel is already up, before the early
            // return.
            AdminHub.AskState(false);
            // Only the first open plays the click, starts holding the game and writes the log
            // line, so repeated calls do not repeat them.
            if (IsOpen) return;
            IsOpen = true;
            Ui.Click();
            HoldGame();
            ModLog.Menu("Admin panel opened" + (Hosting ? " (as host)." : " (as moderator)."));
        }

        internal static void Close()
        {
            // Does nothing if already closed, so the click sound and cursor release happen only
            // once.
            if (!IsOpen) return;
            IsOpen = false;
            Typing = false;
            // Draw returns early while closed, so this flag waits until the panel next draws and
            // then drops any leftover focus.
            _unfocus = true;
            // Dropping the armed confirmation here means a "Sure?" never survives a close and
            // reopen.
            _confirm = null;
            Ui.Click();
            // Hands the cursor back; the panel stops refreshing GameCursor.Free once Tick no
            // longer runs HoldGame.
            GameCursor.Release();
        }

        internal static void Toggle()
        {
            // Opens with the default actor, so toggling never changes the selection or the page.
            if (IsOpen) Close();
            else Open();
        }

        // True when the key did something here, so the caller can stop passing it along.
        internal static bool Escape()
        {
            // While the find field has focus, the first Escape only drops focus and returns false.
            // A second Escape closes the panel.
            if (Typing)
            {
                _unfocus = true;
                return false;
            }
            Close();
            return true;
        }

        internal static void Tick()
        {
            // Nothing runs while closed, so the 0.2 second input holds from HoldGame run out by
            // themselves.
            if (!IsOpen) return;
            // Losing Admin rights or leaving the room closes the panel on the next frame.
            if (!Allowed || !PhotonNetwork.InRoom)
            {
                Close();
                return;
            }
            // When Escape returns false, that is while typing, the tick carries on so the game
            // stays held for this frame.
            if (Input.GetKeyDown(KeyCode.Escape) && Escape()) return;
            // Renews the 0.2 second holds every frame, which keeps the game held for as long as
            // the panel stays open.
            HoldGame();
            // Called every frame while the find field has focus; it does not run once the panel is
            // closed.
            if (Typing && MenuManager.instance != null) MenuManager.instance.TextInputActive();
        }

        private static void HoldGame()
        {
            // Every hold lasts 0.2 seconds and is renewed from Tick, so nothing has to be undone
            // on close.
            GameCursor.Free(0.2f);
            var input = InputManager.instance;
            // Without an InputManager only the cursor is freed.
            if (input == null) return;
            input.DisableMovement(0.2f);
            input.DisableAiming(0.2f);
            // Chat and quick chat stay usable through StillWorks while everything else is held.
            input.DisableControlsExcept(0.2f, StillWorks);
        }

        // While the panel is up nothing else draws a cursor, so it draws its own.
        internal static void Draw()
        {
            // Saves color, matrix and depth first so the finally block can put them back whatever
            // happens inside.
            if (!IsOpen || Event.current == null) return;
            var oldColor = GUI.color;
            var oldMatrix = GUI.matrix;
            int oldDepth = GUI.depth;
            // Lays out in screen pixels, whatever transform was left in place.
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
            // A depth of -100 draws the panel in front of GUI drawn at higher depths.
            GUI.depth = -100;
            // autoFit is the largest scale at which the window plus 8 pixels a side fits. At 1280
            // by 720 with Ui.S at 1 it is min(1, 1264/1240, 704/760) = 0.926. Being below Ui.S, it
            // is written to Ui.Override for this draw; otherwise Ui.Override is set to 0.
            float autoFit = UnityEngine.Mathf.Min(Ui.S, (Screen.width - 16f) / W,
                (Screen.height - 16f) / H);
            Ui.Override = autoFit < Ui.S ? autoFit : 0f;
            try
            {
                // Clearing focus before anything is drawn lets Close and Show drop focus without
                // calling into GUI themselves.
                if (_unfocus)
                {
                    _unfocus = false;
                    GUI.FocusControl(null);
                }
                // Runs before any page draws, so a letter typed on Home or Spawn is used up before
                // other controls see the key event.
                StartTypingToFind();
                // Centres the window, rounded to whole pixels. The header, sidebar and every R
                // call measure from this corner.
                _x = UnityEngine.Mathf.Round((Screen.width - W * S) / 2f);
                _y = UnityEngine.Mathf.Round((Screen.height - H * S) / 2f);
                var window = R(0f, 0f, W, H);
                // Recorded on every draw so WindowRect follows screen size and scale changes.
                WindowRect = window;
                Ui.Panel(window, new Color(0.06f, 0.05f, 0.04f, 0.97f),
                    Ui.Alpha(Ui.Yellow, 0.6f), Gap, 2f);

                Header();
                // Someone let in by Allowed who neither hosts nor holds Caps.Admin gets no sidebar
                // and no pages. They see only StartSettingRow, which itself draws only when
                // AdminHub.MaySetStart is true.
                bool sidebar = Hosting || Hub.May(Caps.Admin);
                if (sidebar) Sidebar();
                if (!sidebar)
                {
                    StartSettingRow(R(ContentX, ContentY, ContentW, 52f));
                }
                else switch (Current)
                {
                    case Page.Home: HomePage(); break;
                    case Page.Lobby: LobbyPage(); break;
                    case Page.Players: PlayersPage(); break;
                    case Page.Upgrades: UpgradesPage(); break;
                    case Page.Spawn: SpawnPage(); break;
                    case Page.Items: ItemsPage(); break;
                    case Page.Run: RunPage(); break;
                    case Page.World: WorldPage(); break;
                }

                // Waits for a Repaint event, by which point this pass has drawn the field named
                // FindField, so the focus request has something to land on.
                if (_focusFind && Event.current.type == EventType.Repaint)
                {
                    _focusFind = false;
                    GUI.FocusControl(FindField);
                }
                // Recomputed after the pages have drawn, so Typing reflects any focus change made
                // during this pass.
                Typing = GUI.GetNameOfFocusedControl() == FindField;

                // A press inside the panel, off the field, lets go of it, as on the menus.
                if (Event.current.type == EventType.MouseDown && window.Contains(Event.current.mousePosition)
                    && GUIUtility.hotControl == 0 && GUIUtility.keyboardControl != 0 && !Typing)
                    GUI.FocusControl(null);

                // A mouse press inside the window is used up after the pages have handled it, so
                // GUI code that runs later in the same event does not also receive it.
                if (Event.current.type == EventType.MouseDown && window.Contains(Event.current.mousePosition))
                    Event.current.Use();

                // Drawn last, on top of every page, as the only cursor while the panel is open.
                GameCursor.Draw();
            }
            catch (Exception ex)
            {
                // Any exception from a page is logged and swallowed, so one failed draw does not
                // break later GUI passes. The finally block still restores the GUI state.
                Log.Debug("Admin panel: " + ex.Message);
            }
            finally
            {
                // Clearing the override here keeps the auto-fit scale from leaking into GUI drawn
                // outside the panel.
                Ui.Override = 0f;
                GUI.color = oldColor;
                GUI.matrix = oldMatrix;
                GUI.depth = oldDepth;
            }
        }

        // A letter typed on Home or Spawn opens the find field instead, with the letter in it.
        private static void StartTypingToFind()
        {
            var e = Event.current;
            // Only key-down events count, and only while the find field is not already focused;
            // after that the field takes the keys itself.
            if (e.type != EventType.KeyDown || Typing) return;
            if (Current != Page.Home && Current != Page.Spawn) return;
            // Punctuation, control keys and letters bound to chat or quick chat are left alone.
            // For example, if chat is bound to T, pressing T never starts a search.
            if (!char.IsLetterOrDigit(e.character) || IsTalkKey(e.character)) return;
            // Appends rather than replaces, so a Find text kept from earlier gets the new letter
            // added to it.
            Find += e.character;
            // A new search starts the Spawn grid on its first page.
            _spawnPage = 0;
            _focusFind = true;
            // Using the event keeps the letter from reaching other controls this pass; focus moves
            // to the field on the next Repaint.
            e.Use();
        }

        // Left to the game: chat and quick chat, whatever keys those are here.
        private static bool IsTalkKey(char c)
        {
            try
            {
                // Returns false when there is no InputManager, so every letter can then start a
                // search.
                var input = InputManager.instance;
                if (input == null) return false;
                foreach (var key in StillWorks)
                {
                    string raw = input.GetKeyString(key) ?? "";
                    // Keeps only the text after the last '/', so a binding string ending in "/t"
                    // gives "t". Only one-character results are compared, ignoring case.
                    string bit = raw.Substring(raw.LastIndexOf('/') + 1);
                    if (bit.Length == 1 && char.ToLowerInvariant(bit[0]) == char.ToLowerInvariant(c)) return true;
                }
            }
            catch { /* the key names cost nothing to guess wrong */ }
            return false;
        }

        private static void Header()
        {
            // The title on the left, then the role, player count and run name to its right.
            Ui.Label(R(28f, 16f, 200f, 44f), L.T("Admin").ToUpperInvariant(),
                32f, Ui.Yellow, TextAnchor.MiddleLeft, false, true);
            string who = Hosting ? "<color=#ffd94a>" + L.T("HOST") + "</color>"
                                 : "<color=#5ed6ff>" + L.T("MODERATOR") + "</color>";
            // Outside a room the count shows 1, and the cap reads 0, which hides the "/cap" part.
            int players = PhotonNetwork.CurrentRoom?.PlayerCount ?? 1;
            int cap = PhotonNetwork.CurrentRoom?.MaxPlayers ?? 0;
            string run = RunName();
            Ui.Label(R(200f, 16f, 520f, 44f),
                who + "   " + L.T("Players") + " " + players + (cap > 0 ? "/" + cap : "")
                + (run.Length > 0 ? "   <color=#9a948c>" + run + "</color>" : ""),
                15f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
            // Close hints are right-aligned to 1212 units, 28 units in from the window's right
            // edge.
            float right = _x + 1212f * S;
            string closeText = L.T("close");
            // The width of the "ESC close" hint: the label's width, a 6-unit gap, and the key cap,
            // which is at least 22 units or the "ESC" text plus 12.
            float closeW = Ui.Width(closeText, 13f) + 6f * S
                         + Mathf.Max(22f * S, Ui.Width("ESC", 13f, true) + 12f * S);
            Ui.Key(right - closeW, _y + 27f * S, 22f * S, "ESC", closeText, 13f);
            // The configured admin key's cap is drawn just left of the ESC hint, and only when
            // KeyCap returns text for it.
            string closeKey = Ui.KeyCap(ModConfig.AdminKey?.Value ?? KeyCode.None);
            if (closeKey.Length > 0)
            {
                float capW = Mathf.Max(22f * S, Ui.Width(closeKey, 13f, true) + 12f * S) + 10f * S;
                Ui.Key(right - closeW - capW, _y + 27f * S, 22f * S, closeKey, "", 13f);
            }
            Ui.Line(R(24f, 70f, W - 48f, 1f), Ui.Alpha(Ui.Yellow, 0.25f));
        }

        // What the run is now, on a single line: "Lobby", "The shop" or the level's name.
        internal static string RunName()
        {
            try
            {
                // The shop is checked before the lobby, so a shop run reads as "The shop" even if
                // a lobby check would also pass.
                if (SemiFunc.RunIsShop()) return L.T("The shop");
                if (SemiFunc.RunIsLobby() || SemiFunc.MenuLevel()) return L.T("Lobby");
                // Otherwise the current level's name comes from AdminCatalog.LevelName; with no
                // level it returns "", and Header then leaves the run part out.
                var level = RunManager.instance?.levelCurrent;
                return level != null ? AdminCatalog.LevelName(level) : "";
            }
            catch { return ""; }
        }

        private static void Sidebar()
        {
            // Rows are 50 units tall and 56 apart starting at 92, so the eighth row ends at 92 + 7
            // × 56 + 50 = 534, clear of the note card at 620.
            float y = 92f;
            foreach ((Page page, string label) in Pages)
            {
                var row = R(20f, y, 200f, 50f);
                bool active = Current == page;
                bool hover = Ui.Hover(row);
                if (active || hover)
                    Ui.Panel(row, Ui.Alpha(Ui.Yellow, active ? 0.16f : 0.07f));
                if (active) Ui.Panel(R(20f, y + 10f, 4f, 30f), Ui.Yellow, null, 2f);
                Ui.Label(R(38f, y, 178f, 50f),
                    Ui.Fit(L.T(label).ToUpperInvariant(), 17f, 178f * S), 17f,
                    active ? Ui.Yellow : Ui.Text, TextAnchor.MiddleLeft, false, true);
                string key = "page:" + page;
                // The row rectangle is stored in Ui.Spots under "page:" plus the page name, the
                // same key set as Ui.LastClicked when the row is clicked.
                Ui.Spots[key] = row;
                if (GUI.Button(row, GUIContent.none, GUIStyle.none) || Ui.FakeClick(row))
                {
                    // Clicking the page already showing does nothing: no sound and no Show call,
                    // so focus and any armed confirmation stay as they are.
                    if (!active) { Ui.Click(); Ui.LastClicked = key; Show(page); }
                }
                y += 56f;
            }
            // The note explains who carries actions out. For moderators it shows
            // AdminHub.RateCount and RateWindow.
            var note = Ui.Card(R(20f, 620f, 200f, 120f), null);
            Ui.Paragraph(note,
                Hosting ? L.T("Moderators you allow Admin can use this menu too. What anyone does here goes in History.")
                        : L.F("The host's game carries these out. At most {0} actions every {1} seconds.",
                              AdminHub.RateCount, AdminHub.RateWindow),
                12f, Ui.Muted);
        }

        // Back to the first choices: everything, one at a time, at yourself.
        internal static void ResetSpawnChoices()
        {
            // Leaves the Spawn page number, CloseAfterSpawn, Recent and favourites as they were.
            SpawnKind = "all";
            _group = "";
            _spawnCount = 1;
            SpawnAt = 0;
            Find = "";
        }

        internal static void Show(Page page)
        {
            // Switching pages also drops focus and any armed "Sure?", so a half-confirmed button
            // on one page never carries over to the next.
            Current = page;
            _unfocus = true;
            _confirm = null;
        }

        internal static List<Person> Everyone()
        {
            // Built anew on every call; the pages call it several times per draw.
            var list = new List<Person>();
            // You come first, then the host, then everyone else by actor number. With actors 1
            // (host), 2 (you) and 3, the order is 2, 1, 3.
            foreach (var p in PhotonNetwork.PlayerList.OrderBy(p => p.IsLocal ? 0 : p.IsMasterClient ? 1 : 2).ThenBy(p => p.ActorNumber))
            {
                int actor = p.ActorNumber;
                var avatar = Watch.AvatarOf(actor);
                bool present = avatar != null;
                // Name goes through Guard.Trim and falls back to "?" when that returns null.
                list.Add(new Person
                {
                    Actor = actor,
                    Name = p.IsLocal ? L.T("You") : (Guard.Guard.Trim(p.NickName) ?? "?"),
                    You = p.IsLocal,
                    Host = p.IsMasterClient,
                    Mod = !p.IsMasterClient && Hub.IsModerator(actor),
                    Protected = Hub.IsProtected(actor),
                    Present = present,
                    Dead = present && AdminActions.IsDead(avatar),
                    Hp = present ? AdminActions.HealthOf(avatar) : 0,
                    MaxHp = present ? AdminActions.MaxHealthOf(avatar) : 100,
                    SteamId = p.IsLocal ? Hub.LocalSteamId : Guard.Guard.SteamIdOf(actor),
                    GameId = present ? AdminRun.GameIdOf(avatar) : null,
                    LateJoin = PlayerInfo.LateJoinMod(actor),
                    GameTools = PlayerInfo.HasGameTools(actor),
                });
            }
            return list;
        }

        private static Person Get(int actor)
        {
            // Actor 0 means yourself. An unknown actor also falls back to yourself, so the result
            // is null only when the list has no local player.
            var all = Everyone();
            return all.FirstOrDefault(p => actor == 0 ? p.You : p.Actor == actor)
                ?? all.FirstOrDefault(p => p.You);
        }

        private static Person Me() => Get(0);

        // Whether my disruptive actions reach this person at all. The host's reach everyone; on a Demo
        // player the host and other moderators are off limits; otherwise the host's rules decide.
        internal static bool MayDisrupt(Person p, out string why)
        {
            // why stays null on success. On refusal it holds text that callers pass through L.T.
            why = null;
            // You are always reachable, and so is everyone when you host.
            if (p.You || Hosting) return true;
            if (p.Made != null)
            {
                // For Demo people the host and other moderators are refused with a fixed reason;
                // anyone else is allowed without asking AdminHub.
                if (p.Host || p.Mod) { why = p.Host ? L.N("Not on the host.") : L.N("Not on other moderators."); return false; }
                return true;
            }
            // Real players are judged by AdminHub.TargetAllowed for the "kill" action, from the
            // local actor to theirs.
            return AdminHub.TargetAllowed(AdminHub.LocalActor, p.Actor, "kill", out why);
        }

        // What my rights let me take away. Nothing against the host, and a moderator guards another
        // moderator. They're sent only to the host, who carries them out.
        internal static List<string> RemoveChoices(Person p)
        {
            // The list's order, kick then ban then block, sets the order of the remove buttons.
            var kinds = new List<string>();
            if (p.You) return kinds;
            // Demo people are refused to a non-host when they are host, moderator or protected;
            // real players go through Hub.CanTarget. Either refusal leaves the list empty.
            if (p.Made != null ? (!Hosting && (p.Host || p.Mod || p.Protected))
                               : !Hub.CanTarget(p.Actor, out _)) return kinds;
            if (Hosting || Hub.May(Caps.Kick)) kinds.Add("kick");
            if (Hosting || Hub.May(Caps.Ban)) kinds.Add("ban");
            // Block also needs a Steam-id-shaped id, or a Demo person.
            if ((Hosting || Hub.May(Caps.BlockList)) && (p.Made != null || Guard.Guard.IsSteamId(p.SteamId)))
                kinds.Add("block");
            return kinds;
        }

        internal static void RemovePlayer(Person p, string how)
        {
            // Demo people only get a notice, and nothing is sent.
            if (p.Made != null)
            {
                StatusOverlay.ShowNotice(L.T("Demo: nothing was sent."), 3f);
                return;
            }
            // The answer is either the returned error text passed through L.Remote, or "Done.".
            Hub.Remove(p.Actor, how, 0, out string error);
            string answer = error != null ? L.Remote(error) : L.T("Done.");
            // The notice shows only if the panel is still open, but the CallPhone banner is posted
            // every time.
            if (IsOpen) StatusOverlay.ShowNotice(answer, 5f);
            CallPhone.Banner(L.T("Admin Ctrl"), answer, CallPhone.Tab.AdminCtrl);
        }

        private static string HealthText(Person p)
        {
            // The order matters: a missing avatar reads "loading" before the dead check, then the
            // number colours apply.
            if (!p.Present) return "<color=#9a948c>" + L.T("loading") + "</color>";
            if (p.Dead) return "<color=#ff6154>" + L.T("Dead") + "</color>";
            // The colour comes from the health fraction. 70/100 is 0.7, green; 50/100 is 0.5,
            // orange; 30/100 is exactly 0.3, which fails "> 0.3" and shows red. A MaxHp of 0 gives
            // fraction 0, red.
            float frac = p.MaxHp > 0 ? (float)p.Hp / p.MaxHp : 0f;
            string colour = frac > 0.6f ? "#73e673" : frac > 0.3f ? "#ff8f1f" : "#ff6154";
            return "<color=" + colour + ">" + p.Hp + "</color><color=#9a948c>/" + p.MaxHp + "</color>";
        }

        private static string Tags(Person p)
        {
            var tags = new List<string>();
            // The DEV tag is never shown for yourself or for Demo people.
            if (!p.You && p.Made == null && DevBadge.Is(p.Actor)) tags.Add("<color=#28ff3c>DEV</color>");
            // HOST wins over MOD, so at most one of the two shows.
            if (p.Host) tags.Add("<color=#ffd94a>" + L.T("HOST") + "</color>");
            else if (p.Mod) tags.Add("<color=#5ed6ff>" + L.T("MOD") + "</color>");
            if (p.Protected) tags.Add("<color=#73e673>" + L.T("PROTECTED") + "</color>");
            if (!string.IsNullOrEmpty(p.LateJoin)) tags.Add("<color=#9a948c>" + PlayerInfo.ShortMod(p.LateJoin) + "</color>");
            if (p.GameTools) tags.Add("<color=#9a948c>GT</color>");
            // Returns "" when there are no tags; LobbyPage checks the length before making room
            // for them.
            return string.Join("  ", tags);
        }

        // The powers shown for a player: by the game id they sent, otherwise by their Steam id.
        internal static int PowerBits(Person p)
            => AdminState.PowersOf(!string.IsNullOrEmpty(p.GameId) ? p.GameId
                : p.You ? Hub.LocalSteamId : p.SteamId);

        // Whether a player's game has the admin features. A player without LateJoinPlus has none of
        // my code to turn them on.
        internal static bool OwnGame(Person p)
        {
            // You always count as having them. Others need AdminHub.HasAdminFeatures, or, for Demo
            // people, a LateJoin string of exactly "LateJoinPlus".
            if (!p.You) return p.Made == null ? AdminHub.HasAdminFeatures(p.Actor)
                                              : p.LateJoin == "LateJoinPlus";
            return true;
        }


        // Everything pushed to everyone in the lobby.
        private static void HomePage()
        {
            // Three top cards share the width: (984 − 2 × 14) / 3 ≈ 318.7 units each, all 200
            // tall.
            float third = (ContentW - Gap * 2f) / 3f;
            float topH = 200f;

            // ── Me ──
            var me = Me();
            var card = Ui.Card(R(ContentX, ContentY, third, topH), L.T("You"));
            if (me != null)
            {
                // Power chips sit two to a row, 46 units apart, each flipping its bit for the
                // local actor. Heal and truck sit at 100 units, below two chip rows.
                int power = PowerBits(me);
                float cw = (card.width - 8f * S) / 2f;
                int i = 0;
                foreach ((int bit, string spot, string name, _) in AdminState.Powers)
                {
                    // Clicking sends the opposite state: 0 when the chip is on, 1 when it is off.
                    bool on = (power & bit) != 0;
                    if (Chip(new Rect(card.x + (i % 2) * (cw + 8f * S), card.y + (i / 2) * 46f * S, cw, 40f * S),
                             L.T(name), on, "self:" + spot))
                        Request("power", AdminHub.LocalActor, spot, on ? 0 : 1);
                    i++;
                }
                float rowY = card.y + 100f * S;
                if (Ui.Button(new Rect(card.x, rowY, cw, 40f * S),
                        (me.Dead ? L.T("Revive") : L.T("Heal")).ToUpperInvariant(), Ui.Green, Gap,
                        spot: "self:heal"))
                    Request(me.Dead ? "revive" : "heal", AdminHub.LocalActor);
                if (Ui.Button(new Rect(card.x + cw + 8f * S, rowY, cw, 40f * S),
                        L.T("Go to the truck").ToUpperInvariant(), Ui.Cyan, Gap, spot: "self:truck"))
                    Request("truck", AdminHub.LocalActor);
            }

            // ── Everyone ──
            var all = Ui.Card(R(ContentX + third + Gap, ContentY, third, topH), L.T("Everyone"));
            // Four buttons in a 2 × 2 grid, all sent with target 0.
            float ew = (all.width - 8f * S) / 2f;
            var allButtons = new (string, Color, string)[]
            {
                (L.T("HEAL EVERYONE"), Ui.Green, "healall"),
                (L.T("REVIVE EVERYONE"), Ui.Green, "reviveall"),
                (L.T("Bring everyone here").ToUpperInvariant(), Ui.Cyan, "bringall"),
                (L.T("Everyone to the truck").ToUpperInvariant(), Ui.Cyan, "truckall"),
            };
            for (int i = 0; i < allButtons.Length; i++)
            {
                var (label, colour, action) = allButtons[i];
                if (Ui.Button(new Rect(all.x + (i % 2) * (ew + 8f * S), all.y + (i / 2) * 50f * S, ew, 42f * S),
                        label, colour, spot: "everyone:" + action))
                    Request(action, 0);
            }
            // The note under the buttons shows only to moderators.
            if (!Hosting)
                Ui.Label(new Rect(all.x, all.y + 104f * S, all.width, 36f * S),
                    Ui.Fit(L.T("Not on the host or other moderators."), 12f, all.width),
                    12f, Ui.Muted, TextAnchor.MiddleLeft, false, true);

            // ── Run ── money and the extraction pair
            var run = Ui.Card(R(ContentX + (third + Gap) * 2f, ContentY, third, topH), L.T("Run"));
            // The amount shown goes through Shown, so a value just set stays on screen while the
            // game catches up.
            int moneyReal = AdminRun.Money;
            int money = Shown("money", moneyReal);
            Ui.Label(new Rect(run.x, run.y, 90f * S, 36f * S), "$" + money + "K", 18f, Ui.Yellow,
                TextAnchor.MiddleLeft, false, true);
            // Each delta is applied to the shown amount and clamped to 0–9999. With $5K shown, -10
            // gives 0 and sends SetMoney(0, 5).
            int[] deltas = { -10, 10, 100 };
            float bx = run.x + 92f * S, bw = (run.xMax - bx - 12f * S) / 3f;
            for (int i = 0; i < deltas.Length; i++)
            {
                int delta = deltas[i];
                if (Ui.Button(new Rect(bx + i * (bw + 6f * S), run.y, bw, 36f * S),
                        (delta > 0 ? "+" : "") + delta + "K", Ui.Yellow, spot: "home-money" + delta))
                    SetMoney(Mathf.Clamp(money + delta, 0, 9999), money);
            }
            if (Ui.Button(new Rect(run.x, run.y + 46f * S, run.width, 40f * S),
                    L.T("Open the next extraction point").ToUpperInvariant(), Ui.Cyan,
                    spot: "home-extract.open")) Request("extract.open");
            // Uses its own confirm key, "home-extract.done", apart from the Run page's
            // "extract.done", so arming one never arms the other.
            if (Ui.Button(new Rect(run.x, run.y + 94f * S, run.width, 40f * S),
                    Sure("home-extract.done") ? L.T("Sure?").ToUpperInvariant()
                                              : L.T("Finish this extraction").ToUpperInvariant(),
                    Ui.Orange, arm: Sure("home-extract.done"),
                    spot: "home-extract.done")
                && Confirm("home-extract.done")) Request("extract.done");

            // ── Quick spawn ── everything that can be spawned, filterable by name
            float spawnTop = ContentY + topH + Gap;
            // The World card grows by one 48-unit row per four modes. With 6 modes, (6 + 3) / 4 =
            // 2 rows, so worldH = 156 and quickH = 656 − 200 − 28 − 156 = 272. The 28 is the two
            // gaps, so the World card ends at 740.
            float worldH = 60f + ((AdminState.World.Length + 3) / 4) * 48f;
            float quickH = ContentH - topH - 28f - worldH;
            var quick = Ui.Card(R(ContentX, spawnTop, ContentW, quickH),
                L.T("Quick spawn"));
            SpawnBar(new Rect(quick.x, quick.y, quick.width, 40f * S), true);
            string findText = (Find ?? "").Trim();
            // With text typed, every spawnable of the current kind is filtered. Without it,
            // favourites of that kind come first, then Recent entries that are not favourites,
            // which are not filtered by kind.
            var shown = findText.Length > 0
                ? Filter(AllSpawnables(SpawnKind), findText)
                : Favourites().Concat(Recent.Where(r => !IsFavourite(r))).ToList();
            if (shown.Count == 0)
                Ui.Paragraph(new Rect(quick.x, quick.y + 52f * S, quick.width, 60f * S),
                    findText.Length > 0
                        ? L.T("Nothing matches.")
                        : L.T("Your favourites (★ on the Spawn page) and what you spawned last show here. Or just start typing to find anything."),
                    Gap, Ui.Muted);
            // first is 0 and there is no pager here, so entries past the rows that fit are not
            // shown.
            Grid(new Rect(quick.x, quick.y + 50f * S, quick.width, quick.height - 50f * S),
                shown, cols: 4, first: 0, id: "quick");

            // ── World ── modes on/off, under the spawns, rows of four
            var world = Ui.Card(R(ContentX, spawnTop + quickH + Gap, ContentW, worldH), L.T("World"));
            float ww = (world.width - 6f * 4f * S) / 4f;
            int w = 0;
            // Mode chips go four to a row; each click sends the opposite of the current state for
            // that mode's name.
            foreach (var (bit, name, label, _) in AdminState.World)
            {
                bool on = WorldOn(bit);
                var r = new Rect(world.x + (w % 4) * (ww + 8f * S), world.y + (w / 4) * 48f * S, ww, 40f * S);
                if (Chip(r, L.T(label), on, "world:" + name)) Request("world", 0, name, on ? 0 : 1);
                w++;
            }
        }

        // A switch: green with a filled dot when it is on; colour and the dot carry it both ways.
        private static bool Chip(Rect r, string label, bool on, string spot)
        {
            // The filled or hollow dot shows the state along with the colour.
            string text = (on ? "● " : "○ ") + label;
            float size = 13f;
            while (size > 10.5f && Ui.Width(text, size, true) > r.width - 10f * S) size -= 0.5f;
            return Ui.Button(r, text, on ? Ui.Green : Ui.Muted, size, on, true, spot);
        }

        private static bool WorldOn(int bit) => (AdminState.WorldBits & bit) != 0;

        // Money moves at once on my screen; the request follows soon after.
        private static void SetMoney(int value, int shown)
        {
            // Nothing is held or sent when the amount is unchanged; RunPage relies on this because
            // it calls SetMoney on every draw.
            if (value == shown) return;
            // Holds the new value for three seconds, so Shown keeps it on screen until the game
            // reports the same amount.
            Held["money"] = (value, Time.unscaledTime + 3f);
            AdminHub.RequestSoon("money", "money", 0, "", value);
        }


        private static void LobbyPage()
        {
            // The counts above the card come from the same list drawn below: present and alive,
            // present and dead, and not present.
            var all = Everyone();
            int cap = PhotonNetwork.CurrentRoom?.MaxPlayers ?? 0;
            int alive = all.Count(p => p.Present && !p.Dead);
            int dead = all.Count(p => p.Present && p.Dead);
            int loading = all.Count(p => !p.Present);
            var card = Ui.Card(R(ContentX, ContentY, ContentW, ContentH),
                L.T("Players") + "  " + all.Count + (cap > 0 ? "/" + cap : ""));
            Ui.Label(new Rect(card.x, card.y - 30f * S, card.width, 22f * S),
                "<color=#73e673>●</color> " + L.F("{0} alive", alive)
                + "    <color=#ff6154>●</color> " + L.F("{0} dead", dead)
                + "    <color=#9a948c>●</color> " + L.F("{0} loading", loading),
                13f, Ui.Muted, TextAnchor.MiddleRight, false, true);

            // Four columns whose edges are fixed in the first row; the others start at the same x's.
            float nameW = card.width * 0.36f;
            // Column edges come from fractions of the card's width: name 36%, status 13%, volume
            // 22%, and remove takes whatever is left after the gaps.
            float statusX = card.x + nameW + 10f * S;
            float statusW = card.width * 0.13f;
            float lvx = statusX + statusW + 10f * S;
            float volW = card.width * 0.22f;
            float removeX = lvx + volW + 16f * S;
            float head = card.y;
            Ui.Label(new Rect(card.x + 10f * S, head, nameW, 22f * S), L.T("PLAYER"), 12f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
            Ui.Label(new Rect(statusX, head, statusW, 22f * S), L.T("STATUS"), 12f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
            Ui.Label(new Rect(lvx, head, volW, 22f * S), L.T("VOLUME"), 12f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
            Ui.Label(new Rect(removeX, head, card.xMax - removeX, 22f * S), L.T("REMOVE (CLICK TWICE)"), 12f, Ui.Muted, TextAnchor.MiddleLeft, false, true);

            // The last page index is (count − 1) / 10, so 11 players give pages 0 and 1, and an
            // empty list clamps to 0.
            _lobbyPage = Mathf.Clamp(_lobbyPage, 0, Math.Max(0, (all.Count - 1) / LobbyPerPage));
            float rowY = head + 26f * S;
            for (int i = _lobbyPage * LobbyPerPage; i < all.Count && i < (_lobbyPage + 1) * LobbyPerPage; i++)
            {
                var p = all[i];
                var row = new Rect(card.x, rowY, card.width, 46f * S);
                Ui.Panel(row, new Color(1f, 1f, 1f, Ui.Hover(row) ? 0.07f : (i % 2 == 0 ? 0.035f : 0.015f)), null, 7f);
                // The name opens the player; the buttons ride beside it.
                var open = new Rect(card.x, rowY, nameW, row.height);
                string tags = Tags(p);
                // Colour tags are stripped with the regex before measuring, so the name loses only
                // the visible width of its tags plus 10 units.
                float nw = nameW - 16f * S - (tags.Length > 0
                    ? Ui.Width(Regex.Replace(tags, "</?color[^>]*>", ""), 12f) + 10f * S : 0f);
                Ui.Label(new Rect(card.x + 10f * S, rowY, nw, row.height),
                    Ui.Fit(p.Name, 16f, Mathf.Max(60f * S, nw)), 16f, p.You ? Ui.Yellow : Ui.Text,
                    TextAnchor.MiddleLeft, false, true);
                if (tags.Length > 0)
                    Ui.Label(new Rect(card.x + 10f * S, rowY, nameW - Gap * S, row.height), tags, 12f, Ui.Muted,
                        TextAnchor.MiddleRight, false, true);

                // The spot key uses the player's name, not the actor number.
                string spot = "lobby:" + p.Name;
                Ui.Spots[spot] = open;
                if (GUI.Button(open, GUIContent.none, GUIStyle.none) || Ui.FakeClick(open))
                {
                    Ui.Click(); Ui.LastClicked = spot;
                    // Opening a player stores 0 for yourself, so the selection stays valid
                    // whatever your actor number is.
                    Selected = p.You ? 0 : p.Actor;
                    Show(Page.Players);
                }

                Ui.Label(new Rect(statusX, rowY, statusW, row.height), "● " + HealthText(p),
                    15f, Ui.Text, TextAnchor.MiddleLeft, false, true);

                // Volume shows only for other players with a Steam-id-shaped id, or Demo people.
                if (!p.You && (Guard.Guard.IsSteamId(p.SteamId) || p.Made != null))
                    Volume(new Rect(lvx, rowY + 9f * S, volW, 28f * S), p);
                // An empty prefix gives spot keys such as "kick:Name"; the Players page passes
                // "act-" instead.
                RemoveButtons(new Rect(removeX, rowY + 8f * S, card.xMax - removeX - 6f * S, 30f * S), p, "");
                rowY += 50f * S;
            }
            Pager(new Rect(card.x, card.yMax - 40f * S, card.width, 40f * S), ref _lobbyPage, all.Count, LobbyPerPage, "lobby");
        }

        // A player's volume, in steps of 25 up to 200%, the same store as the player list's.
        private static void Volume(Rect r, Person p)
        {
            // Demo people have no voice, so theirs is a made-up value and nothing is set.
            int pct = p.Made != null ? ((p.Actor % 3 == 0) ? 75 : 100) : PlayerVolume.Percent(p.SteamId);
            // The arrow buttons are square, as wide as the row is tall.
            float bw = r.height;
            int set = -1;
            // Each arrow moves 25 from the current percent. At 0%, "<" gives -25, which fails the
            // set >= 0 check, so nothing changes. At 200%, ">" gives 225, which is clamped to 200.
            if (Ui.Button(new Rect(r.x, r.y, bw, bw), "<", Ui.Yellow, Gap, spot: "vol-:" + p.Name)) set = pct - 25;
            if (Ui.Button(new Rect(r.xMax - bw, r.y, bw, bw), ">", Ui.Yellow, Gap, spot: "vol+:" + p.Name)) set = pct + 25;
            var track = new Rect(r.x + bw + 4f * S, r.y, r.width - 2f * bw - 8f * S, bw);
            float voice = p.Made != null ? 0f : CallVoice.Level(p.Actor);
            // Voice above 0.06 turns the track border green and thicker.
            bool live = voice > 0.06f;
            Ui.Panel(track, new Color(0.08f, 0.08f, 0.1f, 0.9f),
                live ? Ui.Alpha(Ui.Green, 0.95f) : Ui.Alpha(Ui.Yellow, 0.5f), 5f, live ? 2f : 1f);
            float inset = 2f * S, widest = 200f;
            // The fill is the percent over 200, so 100% fills half the track, where the faint
            // marker line is drawn.
            float fillFrac = Mathf.Clamp01(pct / widest);
            if (fillFrac > 0f)
                Ui.Panel(new Rect(track.x + inset, track.y + inset, (track.width - inset * 2f) * fillFrac, track.height - inset * 2f),
                    Ui.Alpha(Ui.Orange, 0.85f), null, 4f);
            Ui.Line(new Rect(track.x + track.width * (100f / widest), track.y + inset, Mathf.Max(1f, S), track.height - inset * 2f),
                new Color(1f, 1f, 1f, 0.3f));
            // The voice level is drawn as a second, lighter bar over the fill.
            if (voice > 0.01f)
                Ui.Panel(new Rect(track.x + inset, track.y + inset, (track.width - inset * 2f) * Mathf.Clamp01(voice), track.height - inset * 2f),
                    new Color(0.6f, 1f, 0.65f, 0.45f), null, 4f);
            Ui.Label(track, pct + "%", 13f, Ui.Text, TextAnchor.MiddleCenter, true, true);
            if (GUI.Button(track, GUIContent.none, GUIStyle.none))
            {
                // A click on the track snaps to steps of 25: the click fraction times 8, rounded,
                // times 25. A click at 60% gives 4.8, rounded to 5, which is 125%.
                set = Mathf.RoundToInt(Mathf.Clamp01((Event.current.mousePosition.x - track.x) / track.width) * (widest / 25f)) * 25;
                Ui.Click();
            }
            // Demo people never get a volume sent; clicks only play the sound.
            if (set >= 0 && p.Made == null)
                PlayerVolume.Set(p.Actor, p.SteamId, Mathf.Clamp(set, 0, 200) + "%");
        }

        // The red remove buttons, on the Lobby list and on each player's own page alike.
        private static void RemoveButtons(Rect r, Person p, string spotPrefix)
        {
            // You never get remove buttons.
            if (p.You) return;
            var kinds = RemoveChoices(p);
            // With no choices the row shows "HOST" for the host, or "can't be removed" for anyone
            // else.
            if (kinds.Count == 0)
            {
                Ui.Label(r, p.Host ? L.T("HOST") : L.T("can't be removed"),
                    13f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
                return;
            }
            float bw = 6f * S;
            // Buttons are at most 96 units wide, or a third of the row minus two gaps, whichever
            // is smaller.
            float remW = Mathf.Min(96f * S, (r.width - bw * 2f) / 3f);
            float x = r.x;
            foreach (var how in kinds)
            {
                // The confirm key uses the actor number and the kind, so arming Kick on one player
                // never arms Ban, or Kick on someone else.
                string key = how + ":" + p.Actor;
                string label = Sure(key) ? L.T("Sure?")
                    : how == "kick" ? L.T("Kick") : how == "ban" ? L.T("Ban") : L.T("Block");
                if (Ui.Button(new Rect(x, r.y, remW, r.height), label.ToUpperInvariant(),
                        how == "kick" ? Ui.Orange : Ui.Red, arm: Sure(key), spot: spotPrefix + how + ":" + p.Name)
                    && Confirm(key)) RemovePlayer(p, how);
                x += remW + bw;
            }
        }

        // Everyone on the left; the chosen player's actions and powers on the right.
        private static void PlayersPage()
        {
            var all = Everyone();
            var sel = Get(Selected);
            // A fixed 320-unit list on the left; the selected player's actions card, 350 tall, and
            // the powers card share the rest.
            float leftW = 320f;
            var left = Ui.Card(R(ContentX, ContentY, leftW, ContentH), L.T("Players"));
            _playersPage = Mathf.Clamp(_playersPage, 0, Math.Max(0, (all.Count - 1) / PlayersPerPage));
            float y = left.y;
            for (int i = _playersPage * PlayersPerPage; i < all.Count && i < (_playersPage + 1) * PlayersPerPage; i++)
            {
                var p = all[i];
                var row = new Rect(left.x, y, left.width, 44f * S);
                // The highlight compares actor numbers with the player Get returned, which is you
                // when Selected names someone who left.
                bool active = sel != null && p.Actor == sel.Actor;
                Ui.Panel(row, active ? Ui.Alpha(Ui.Yellow, 0.16f) : new Color(1f, 1f, 1f, Ui.Hover(row) ? 0.07f : 0.025f),
                    active ? Ui.Alpha(Ui.Yellow, 0.6f) : null, 7f, 1f);
                float health = 76f * S;
                Ui.Label(new Rect(row.x + 10f * S, row.y, row.width - health - 20f * S, row.height),
                    Ui.Fit(p.Name, 16f, row.width - health - 20f * S), 16f, active ? Ui.Yellow : Ui.Text,
                    TextAnchor.MiddleLeft, false, true);
                Ui.Label(new Rect(row.x, row.y, row.width - 10f * S, row.height), HealthText(p), Gap, Ui.Text,
                    TextAnchor.MiddleRight, false, true);
                string spot = "player:" + p.Name;
                Ui.Spots[spot] = row;
                if (GUI.Button(row, GUIContent.none, GUIStyle.none) || Ui.FakeClick(row))
                { Ui.Click(); Ui.LastClicked = spot; Selected = p.You ? 0 : p.Actor; _confirm = null; }
                y += 48f * S;
            }
            Pager(new Rect(left.x, left.yMax - 36f * S, left.width, 36f * S), ref _playersPage, all.Count, PlayersPerPage, "players", true);

            float px = ContentX + leftW + Gap, pw = ContentW - leftW - Gap;
            // sel is null only when the list has no local player; the right side is then left
            // empty.
            if (sel == null) return;
            float top = 350f;
            var p2 = Ui.Card(R(px, ContentY, pw, top), sel.Name);
            Ui.Label(new Rect(p2.x, p2.y - 30f * S, p2.width, 22f * S),
                Tags(sel) + "   " + HealthText(sel), Gap, Ui.Muted,
                TextAnchor.MiddleRight, false, true);
            // Without a character the actions are replaced by a short message and the remove
            // buttons, which need no avatar.
            if (!sel.Present)
            {
                Ui.Paragraph(new Rect(p2.x, p2.y, p2.width, 40f * S),
                    L.T("No character right now (loading, or between levels)."), 15f, Ui.Muted);
                RemoveButtons(new Rect(p2.x, p2.y + 50f * S, p2.width, 40f * S), sel, "act-");
            }
            else
                Actions(p2, sel);
            var q = Ui.Card(R(px, ContentY + top + Gap, pw, ContentH - top - Gap), L.T("Powers"));
            // Powers returns at once for players without a character, leaving this card empty.
            Powers(q, sel);
        }

        private static void Actions(Rect a, Person sel)
        {
            // humbled receives the refusal text, shown under the buttons when disruptive actions
            // are hidden.
            bool disrupt = MayDisrupt(sel, out string humbled);
            // You are targeted by AdminHub.LocalActor, everyone else by their actor number.
            int target = sel.You ? AdminHub.LocalActor : sel.Actor;
            // Each entry is a label, a colour, the action to run when clicked, and an id. The id
            // picks the spot key and, for kill and the remove kinds, the confirm key.
            var acts = new List<(string, Color, Action, string)>
            {
                sel.Dead ? (L.T("Revive").ToUpperInvariant(), Ui.Green, () => Request("revive", target), "revive")
                         : (L.T("Heal").ToUpperInvariant(), Ui.Green, () => Request("heal", target), "heal"),
            };
            // Teleporting to a player is offered for everyone but yourself, even when disruptive
            // actions are refused.
            if (!sel.You)
                acts.Add((L.T("Teleport to them").ToUpperInvariant(), Ui.Cyan, () => Request("goto", target), "goto"));
            if (disrupt && !sel.You)
                acts.Add((L.T("Bring them here").ToUpperInvariant(), Ui.Cyan, () => Request("bring", target), "bring"));
            if (disrupt)
            {
                // Destinations are present, living players whose Steam id differs from the
                // selected player's.
                var candidates = Everyone().Where(x => x.Present && !x.Dead && x.SteamId != sel.SteamId).ToList();
                if (candidates.Count > 0)
                {
                    SendToPicks.TryGetValue(target, out var picked);
                    // Uses the stored pick when it is still a candidate, otherwise the first one.
                    var valid = candidates.FirstOrDefault(x => x.SteamId == picked) ?? candidates[0];
                    acts.Add((L.T("Send to") + ": " + valid.Name + "  >", Ui.Cyan,
                        () => SendToPicks[target] = candidates[(candidates.IndexOf(valid) + 1) % candidates.Count].SteamId, "sendto:pick"));
                    // Send uses the destination shown this draw.
                    acts.Add((L.T("Send").ToUpperInvariant(), Ui.Cyan,
                        () => Request("sendto", target, valid.SteamId), "sendto:go"));
                }
            }
            if (disrupt)
                acts.Add(((sel.You ? L.T("Go to the truck") : L.T("Send to the truck")).ToUpperInvariant(), Ui.Cyan, () => Request("truck", target), "truck"));
            if (disrupt && !sel.Dead)
                acts.Add((L.T("Knock over").ToUpperInvariant(), Ui.Orange, () => Request("tumble", target), "tumble"));
            // Giving the crown is always offered, whatever MayDisrupt says.
            acts.Add((L.T("Give the crown").ToUpperInvariant(), Ui.Yellow, () => Request("crown", target), "crown"));
            if (!sel.Dead)
                acts.Add((L.T("Spawn at them").ToUpperInvariant(), Ui.Cyan,
                    () => { SpawnAt = sel.You ? 0 : sel.Actor; Show(Page.Spawn); }, "spawnat"));
            if (disrupt)
                acts.Add((L.T("Upgrades").ToUpperInvariant() + "  >", Ui.Muted,
                    () => Show(Page.Upgrades), "upgrades"));
            if (disrupt && !sel.Dead)
            {
                string key = "kill:" + target;
                acts.Add((Sure(key) ? L.T("Sure?").ToUpperInvariant() : L.T("Kill").ToUpperInvariant(), Ui.Red,
                    () => { if (Confirm(key)) Request("kill", target); }, "kill"));
            }
            // Remove choices come after kill, in RemoveChoices order, and use the same confirm
            // keys as RemoveButtons, so the two places share armed state.
            foreach (var how in RemoveChoices(sel))
            {
                string key = how + ":" + sel.Actor;
                string label = Sure(key) ? L.T("Sure?")
                    : how == "kick" ? L.T("Kick") : how == "ban" ? L.T("Ban") : L.T("Block");
                acts.Add((label.ToUpperInvariant(), how == "kick" ? Ui.Orange : Ui.Red,
                    () => { if (Confirm(key)) RemovePlayer(sel, how); }, how));
            }
            float gap = 8f * S;
            // Three buttons per row; row i / 3 sits (42 + 8) scaled units below the last.
            float bw = (a.width - gap * 2f) / 3f;
            float bh = 42f * S;
            for (int i = 0; i < acts.Count; i++)
            {
                var (label, colour, act, id) = acts[i];
                var r = new Rect(a.x + (i % 3) * (bw + gap), a.y + (i / 3) * (bh + gap), bw, bh);
                // Rebuilds the confirm key from the id, so the kill and remove buttons show armed
                // while their key is pending.
                string confirmKey = id == "kill" ? "kill:" + target
                    : id == "kick" || id == "ban" || id == "block" ? id + ":" + sel.Actor : null;
                if (Ui.Button(r, label, colour, arm: confirmKey != null && Sure(confirmKey),
                        spot: id.StartsWith("sendto:", StringComparison.Ordinal) ? id : "act:" + id))
                    act();
            }
            if (!disrupt && humbled != null)
            {
                // The note starts below the last button row: with 5 buttons, (5 + 2) / 3 = 2 rows
                // down.
                float sy = a.y + ((acts.Count + 3 - 1) / 3) * (bh + gap);
                Ui.Paragraph(new Rect(a.x, sy, a.width, a.yMax - sy),
                    L.T(humbled) + " " + L.T("Heal, revive, teleport to them and the crown still work."),
                    13f, Ui.Muted);
            }
        }

        private static void Powers(Rect c, Person sel)
        {
            // Only players with a character are shown.
            if (!sel.Present) return;
            string humbled;
            // When your actions can't reach the player, only the reason is shown and no switches.
            if (!MayDisrupt(sel, out humbled))
            {
                Ui.Paragraph(c, humbled != null ? L.T(humbled) : "", Gap, Ui.Muted);
                return;
            }
            int target = sel.You ? AdminHub.LocalActor : sel.Actor;
            bool ownGame = OwnGame(sel);
            int power = PowerBits(sel);
            float py = c.y;
            foreach (var (bit, spot, name, blurb) in AdminState.Powers)
            {
                // Powers carrying the OwnGame bit are hidden for players whose game lacks the
                // admin features.
                if ((bit & AdminState.OwnGame) != 0 && !ownGame) continue;
                bool on = (power & bit) != 0;
                bool now = Ui.ToggleRow(new Rect(c.x, py, c.width, 52f * S), L.T(name), L.T(blurb), on, spot);
                // A request goes out only when the toggle row returns a state different from the
                // one it was given.
                if (now != on) Request("power", target, spot, now ? 1 : 0);
                py += 58f * S;
            }
            // Players without the features get a note below the switches they can use.
            if (!ownGame)
                Ui.Paragraph(new Rect(c.x, py + 4f * S, c.width, c.yMax - py),
                    L.T("God mode and Endless stamina need LateJoinPlus 1.2 on their game."), 13f, Ui.Muted);
        }

        // One player's upgrades on a screen; PREV and NEXT go through the others.
        private static void UpgradesPage()
        {
            // Only present players your actions can reach are listed, so PREV and NEXT skip
            // everyone else.
            var all = Everyone().Where(p => { return p.Present && MayDisrupt(p, out _); }).ToList();
            // Falls back to you when Selected is not in that list; sel is null when you are not in
            // it either.
            var sel = all.FirstOrDefault(p => Selected == 0 ? p.You : p.Actor == Selected)
                      ?? all.FirstOrDefault(p => p.You);
            var card = Ui.Card(R(ContentX, ContentY, ContentW, ContentH),
                L.T("Upgrades") + (sel != null ? ": " + sel.Name : ""));
            if (sel == null)
            {
                Ui.Paragraph(card, L.T("No character right now (loading, or between levels)."), 15f, Ui.Muted);
                return;
            }
            int target = sel.You ? AdminHub.LocalActor : sel.Actor;
            // The arrows wrap around everyone listed here.
            int idx = all.IndexOf(sel);
            // PREV and NEXT wrap around the list. At index 0 of 3, PREV goes to index 2. Both are
            // disabled when only one player is listed.
            if (Ui.Button(new Rect(card.x, card.y, 100f * S, 38f * S), "< " + L.T("PREV"),
                    Ui.Cyan, 13f, enabled: all.Count > 1, spot: "up-prev"))
            { var p0 = all[(idx - 1 + all.Count) % all.Count]; Selected = p0.You ? 0 : p0.Actor; }
            Ui.Label(new Rect(card.x + 106f * S, card.y, 220f * S, 38f * S), Ui.Fit(sel.Name, 17f, 220f * S),
                17f, Ui.Yellow, TextAnchor.MiddleCenter, false, true);
            if (Ui.Button(new Rect(card.x + 332f * S, card.y, 100f * S, 38f * S), L.T("NEXT") + " >",
                    Ui.Cyan, 13f, enabled: all.Count > 1, spot: "up-next"))
            { var p0 = all[(idx + 1) % all.Count]; Selected = p0.You ? 0 : p0.Actor; }

            // Set every upgrade to one of these levels at once.
            int[] steps = { 0, 5, 10, 20, 30 };
            float sw = 52f * S;
            // The step buttons are right-aligned: five buttons of 52 units with 6-unit gaps end at
            // the card's right edge, and "Set all" sits to their left.
            float setX = card.xMax - steps.Length * (sw + 6f * S) + 6f * S;
            Ui.Label(new Rect(setX - 130f * S, card.y, 124f * S, 38f * S),
                Ui.Fit(L.T("Set all"), Gap, 124f * S), Gap, Ui.Muted, TextAnchor.MiddleRight, false, true);
            foreach (int v in steps)
            {
                if (Ui.Button(new Rect(setX, card.y, sw, 38f * S), v.ToString(), Ui.Yellow, Gap,
                        spot: "upall:" + v))
                    Request("upgradeall", target, "", v);
                setX += sw + 6f * S;
            }

            // Other mods' upgrades, from the game's own list; they only do anything where that mod is here.
            var modLevels = AdminRun.ModUpgradeList();
            // With no mod upgrades the toggle button is hidden and the view stays on the game's
            // own upgrades.
            if (modLevels.Count == 0) _modUpgrades = false;
            // The note depends on the view. For the game's own upgrades, a host whose
            // AdminRun.SharedUpgradesSyncOn is true sees a different note from everyone else.
            string note = _modUpgrades
                ? L.T("From other mods: they need that mod too.")
                : PhotonNetwork.IsMasterClient && AdminRun.SharedUpgradesSyncOn()
                  ? L.T("With SharedUpgradesPlus: what you lower here stays lowered when that player rejoins.")
                  : L.T("Set a level; it takes effect on them at once, as using an upgrade does. Works for players without mods.");
            Ui.Label(new Rect(card.x, card.y + 46f * S, card.width - 220f * S, 26f * S),
                Ui.Fit(note, 13f, card.width - 220f * S), 13f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
            if (modLevels.Count > 0)
                if (Ui.Button(new Rect(card.xMax - 200f * S, card.y + 44f * S, 200f * S, 30f * S),
                        (_modUpgrades ? L.T("Upgrades") : L.T("Mod upgrades")).ToUpperInvariant(), Ui.Muted,
                        spot: "up-mods"))
                    _modUpgrades = !_modUpgrades;
            // The same id choice as PowerBits: the game id when present, otherwise your own or
            // their Steam id.
            string gameUser = !string.IsNullOrEmpty(sel.GameId) ? sel.GameId : sel.You ? Hub.LocalSteamId : sel.SteamId;
            LogUpgradesOnce(sel, gameUser);
            // The base list's display names go through L.T; mod upgrade names are used as given.
            var levels = _modUpgrades ? modLevels : AdminCatalog.Upgrades
                .Select(u => (u.Item1, L.T(u.Item2))).ToList();
            // Paging only shows on the mods view, whose lists can run long in a busy setup.
            if (_modUpgrades)
                _modUpgradePage = Mathf.Clamp(_modUpgradePage, 0, Math.Max(0, (levels.Count - 1) / 14));
            // 14 entries per page in two columns of seven. The base view always starts at 0 with
            // no pager, so only its first 14 upgrades are drawn.
            int first = _modUpgrades ? _modUpgradePage * 14 : 0;
            float uw = (card.width - 12f * S) / 2f;
            float oy = card.y + ContentY * S;
            for (int i = first; i < levels.Count && i < first + 14; i++)
            {
                int j = i - first;
                // Each entry takes one of two 56-unit rows at a 64-unit step; entry j lands in
                // column j % 2, row j / 2.
                var r = new Rect(card.x + (j % 2) * (uw + 12f * S), oy + (j / 2) * 64f * S, uw, 56f * S);
                string upName = levels[i].Item1;
                // The hold and request key includes the target, so a level held for one player
                // never shows on another.
                string slot = "up:" + target + ":" + upName;
                // Demo players show fixed levels: 3 for Health, 0 for everything else.
                int real = sel.Made != null
                    ? (upName == "Health" ? 3 : 0)
                    : AdminRun.UpgradeLevel(gameUser, upName);
                int shown = Shown(slot, real);
                // Only the game's own upgrades for real players are recorded in ShownUpgrades.
                if (sel.Made == null && !_modUpgrades)
                {
                    // A new game's page shows real levels, not the last one's remembered ones.
                    if (ShownUpgradesFor != gameUser) { ShownUpgrades.Clear(); ShownUpgradesFor = gameUser; }
                    ShownUpgrades[upName] = shown;
                }
                // Sliders run from 0 to 30 and their result is rounded to a whole level.
                int value = Mathf.RoundToInt(Ui.SliderRow(r, levels[i].Item2, shown, 0f, 30f,
                    shown.ToString(), out _, "up:" + upName));
                if (value != shown)
                {
                    // A moved slider holds the new level for three seconds and hands it to
                    // AdminHub.RequestSoon under the slot key.
                    Held[slot] = (value, Time.unscaledTime + 3f);
                    AdminHub.RequestSoon(slot, "upgrade", target, upName, value);
                }
            }
            if (_modUpgrades)
                Pager(new Rect(card.x, card.yMax - 36f * S, card.width, 36f * S), ref _modUpgradePage,
                    levels.Count, 14, "mods");
        }

        // One log line per game id, so logs show what the page showed.
        private static void LogUpgradesOnce(Person p, string steamId)
        {
            // Only the last logged id is remembered, so switching A, then B, then back to A writes
            // three lines. Demo players are never logged.
            if (p.Made != null || _upgradesLogged == steamId) return;
            _upgradesLogged = steamId;
            // The logged levels are read fresh from AdminRun for every base upgrade, not taken
            // from Held values.
            string levels = string.Join(", ", AdminCatalog.Upgrades.Select(u =>
                u.Item1 + " " + AdminRun.UpgradeLevel(steamId, u.Item1)));
            ModLog.Admin("Upgrades page for " + (p.You ? "you" : p.Name)
                + " (game id " + (string.IsNullOrEmpty(p.GameId) ? "none, used " + steamId
                    : "ok") + (p.SteamId != p.GameId && !string.IsNullOrEmpty(p.GameId) ? ", differs from Photon's" : "") + "): " + levels + ".");
        }

        /// <summary>
        /// The id last written to the log by LogUpgradesOnce.
        /// </summary>
        private static string _upgradesLogged;

        // A value just set shows until the game agrees or the hold runs out.
        private static int Shown(string slot, int real)
        {
            // The held value wins only while it has not expired and still differs from the real
            // one. Set money to 50 at t = 10, so Until is 13: with the game still reporting 40 at
            // t = 11, 50 shows; once the game reports 50, or at t = 13, the entry is removed and
            // the real value shows.
            if (Held.TryGetValue(slot, out var held))
            {
                if (Time.unscaledTime < held.Until && held.Value != real) return held.Value;
                Held.Remove(slot);
            }
            return real;
        }

        // The spawn catalogue, built again at most every three seconds per kind.
        private static List<Spawnable> AllSpawnables(string kind)
        {
            // Each kind string, "all" included, has its own cache entry. An entry is reused only
            // when it is not flagged Stale and is under three unscaled seconds old.
            if (SpawnCache.TryGetValue(kind, out var cached) && !cached.Stale
                && Time.unscaledTime - cached.At < 3f) return cached.List;
            var fresh = BuildSpawnables(kind);
            // Always stored with Stale false, time-stamped now.
            SpawnCache[kind] = (fresh, Time.unscaledTime, false);
            return fresh;
        }
        private static readonly Dictionary<string, (List<Spawnable> List, float At, bool Stale)> SpawnCache
            = new Dictionary<string, (List<Spawnable>, float, bool)>();

        private static List<Spawnable> BuildSpawnables(string kind)
        {
            var list = new List<Spawnable>();
            // Walks AdminCatalog.Kinds in order, so that order sets the order of the "all" list.
            foreach (string k in AdminCatalog.Kinds)
            {
                if (kind != "all" && kind != k) continue;
                // Any kind other than item, valuable or cosmetic reads AdminCatalog.Enemies.
                var entries = k == "item" ? AdminCatalog.Items() : k == "valuable" ? AdminCatalog.Valuables()
                    : k == "cosmetic" ? AdminCatalog.Cosmetics()
                    : AdminCatalog.Enemies();
                list.AddRange(entries.Select(e => new Spawnable
                {
                    Kind = k, Key = e.Key, Name = e.Name, Group = e.Group ?? "", Modded = e.Modded,
                }));
            }
            return list;
        }

        // Matches the name, the key or the translated group.
        private static List<Spawnable> Filter(List<Spawnable> list, string find)
        {
            // Case-insensitive substring match on the name, the key (null treated as "") or the
            // translated group. "gren" matches a name of "Grenade".
            return list.Where(e =>
                e.Name.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0
                || (e.Key ?? "").IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0
                || L.T(e.Group).IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        // Search, then the kind tabs; quick spawn has how many, where, and an "All spawns" button
        // in place of the tabs.
        private static void SpawnBar(Rect r, bool quick)
        {
            // Enter in the find field spawns the first match.
            var eventIn = Event.current;
            // Enter is handled before the field is drawn this pass. It spawns the first match
            // among all spawnables of the current kind and uses up the event whether or not
            // anything matched.
            if (GUI.GetNameOfFocusedControl() == FindField && eventIn.type == EventType.KeyDown
                && (eventIn.keyCode == KeyCode.Return || eventIn.keyCode == KeyCode.KeypadEnter))
            {
                string enterFind = (Find ?? "").Trim();
                var firstShown = enterFind.Length > 0
                    ? Filter(AllSpawnables(SpawnKind), enterFind).FirstOrDefault() : null;
                if (firstShown != null) SpawnNow(firstShown);
                eventIn.Use();
            }
            float fieldW = quick ? 300f * S : 340f * S;
            string fieldBefore = Find;
            Find = Ui.Field(new Rect(r.x, r.y, fieldW, r.height), FindField, Find,
                L.T("Find (or just start typing)"), 80);
            // Any change to the text returns the Spawn grid to its first page.
            if (Find != fieldBefore) _spawnPage = 0;
            float bx = r.x + fieldW + 10f * S;
            if (quick)
            {
                // The quick bar chains count chips, then the At button, each returning the x where
                // the next control starts, and ends with "All spawns" pinned to the right.
                bx = CountChips(bx, r);
                bx = AtButton(bx + 8f * S, r);
                if (Ui.Button(new Rect(r.xMax - 150f * S, r.y, 150f * S, r.height),
                        L.T("All spawns").ToUpperInvariant() + " >", Ui.Muted, 13f,
                        spot: "allspawns"))
                    Show(Page.Spawn);
                return;
            }
            for (int i = 0; i < KindKeys.Length; i++)
            {
                string key = KindKeys[i];
                // The cosmetic tab is 156 units wide for its longer label; the others are 100.
                float bw = (key == "cosmetic" ? 156f : 100f) * S;
                if (Ui.Button(new Rect(bx, r.y, bw, r.height), L.T(KindNames[i]).ToUpperInvariant(),
                        Ui.Cyan, 13f, arm: SpawnKind == key, spot: "kind:" + key) && SpawnKind != key)
                {
                    SpawnKind = key;
                    _group = "";
                    _spawnPage = 0;
                }
                bx += bw + 6f * S;
            }
        }

        // How many of the same thing one spawn sends in. Enemies are kept to three at most.
        private static float CountChips(float x, Rect r)
        {
            // Enemies offer 1 to 3 copies, everything else 1, 2, 3, 5 or 10.
            var counts = SpawnKind == "enemy" ? new[] { 1, 2, 3 } : new[] { 1, 2, 3, 5, 10 };
            if (!counts.Contains(_spawnCount)) _spawnCount = 1;
            Ui.Label(new Rect(x, r.y, 26f * S, r.height), "×", 16f, Ui.Muted,
                TextAnchor.MiddleCenter, false, true);
            x += 26f * S;
            float w = 40f * S;
            foreach (int n in counts)
            {
                if (Ui.Button(new Rect(x, r.y, w, r.height), n.ToString(), Ui.Yellow, Gap,
                        arm: _spawnCount == n, spot: "count:" + n))
                    _spawnCount = n;
                x += w + 4f * S;
            }
            // Returns the x just after the last chip and its 4-unit gap.
            return x;
        }

        // Where a spawn lands: at yourself or at someone; each click picks the next player.
        private static float AtButton(float x, Rect r)
        {
            // Only present, living players can be a spawn point.
            var all = Everyone().Where(p => p.Present && !p.Dead).ToList();
            var at = all.FirstOrDefault(p => SpawnAt == 0 ? p.You : p.Actor == SpawnAt);
            // If the chosen player is gone or dead, the spawn point goes back to yourself.
            if (at == null)
            {
                SpawnAt = 0;
                at = all.FirstOrDefault(p => p.You);
            }
            string who = at == null || at.You ? L.T("You") : at.Name;
            float w = 190f * S;
            if (Ui.Button(new Rect(x, r.y, w, r.height), L.T("At") + ": " + who + "  ▸",
                    at == null || at.You ? Ui.Muted : Ui.Orange, 13f, arm: SpawnAt != 0, spot: "spawnat") && all.Count > 0)
            {
                int idx = at != null ? all.IndexOf(at) : -1;
                var next = all[(idx + 1) % all.Count];
                // Stores 0 for yourself, the same convention SpawnNow passes on as the target.
                SpawnAt = next.You ? 0 : next.Actor;
            }
            return x + w;
        }

        private static void SpawnPage()
        {
            // The bar is 152 units tall: the search row on top, the count, At and close-after row
            // 50 units below.
            float barH = 152f;
            var bar = Ui.Card(R(ContentX, ContentY, ContentW, barH), L.T("Spawn"));
            SpawnBar(new Rect(bar.x, bar.y, bar.width, 40f * S), false);
            float row = bar.y + 50f * S;
            // The three controls chain left to right: CountChips from the left edge, the At button
            // 10 units after, then the close-after chip 10 units after that.
            if (Chip(new Rect(AtButton(CountChips(bar.x, new Rect(bar.x, row, 0, 40f * S)) + 10f * S, new Rect(bar.x, row, 0, 40f * S)) + 10f * S, row, 210f * S, 40f * S),
                    L.T("Close after spawning"), CloseAfterSpawn, "closeafter"))
                CloseAfterSpawn = !CloseAfterSpawn;
            // "Remove all enemies" shows only for the enemy and all kinds, and needs a second
            // click on the "despawn" key.
            if (SpawnKind == "enemy" || SpawnKind == "all")
                if (Ui.Button(new Rect(bar.xMax - 200f * S, row, 200f * S, 40f * S),
                        (Sure("despawn") ? L.T("Sure?") : L.T("Remove all enemies")).ToUpperInvariant(),
                        Ui.Orange, arm: Sure("despawn"), spot: "despawn") && Confirm("despawn"))
                    Request("despawn");

            var grid = Ui.Card(R(ContentX, ContentY + barH + Gap, ContentW, ContentH - barH - Gap), null);
            var list = AllSpawnables(SpawnKind);
            string find = (Find ?? "").Trim();
            float innerY = grid.y;
            // Group buttons show only for a single kind, with an "All" button for "" first.
            if (SpawnKind != "all")
            {
                var groups = list.Select(e => e.Group).Where(g => g.Length > 0).Distinct().ToList();
                float gx = grid.x;
                foreach (string g in new[] { "" }.Concat(groups))
                {
                    string label = g.Length == 0 ? L.T("All").ToUpperInvariant() : L.T(g);
                    float w = Ui.Width(label, 13f, true) + 24f * S;
                    // Group buttons that would pass the card's right edge are dropped, along with
                    // every group after them.
                    if (gx + w > grid.xMax) break;
                    if (Ui.Button(new Rect(gx, innerY, w, 30f * S), label, Ui.Muted,
                            arm: _group == g, spot: "group:" + g))
                    { _group = g; _spawnPage = 0; }
                    gx += w + 6f * S;
                }
                innerY += 40f * S;
            }
            else _group = "";

            var shown = list;
            // Filters apply in order: group, then text. Favourites move to the front afterwards.
            if (_group.Length > 0) shown = shown.Where(e => e.Group == _group).ToList();
            if (find.Length > 0) shown = Filter(shown, find);
            // Favourites float above the rest, each keeping its own order.
            shown = shown.Where(IsFavourite).Concat(shown.Where(e => !IsFavourite(e))).ToList();
            SpawnShown = shown.Count;
            // The empty message depends on the case: a cosmetic list with nothing in it, a text
            // search with no match, or no entries at all.
            if (shown.Count == 0)
                Ui.Label(new Rect(grid.x, innerY, grid.width, 30f * S),
                    SpawnKind == "cosmetic" && list.Count == 0
                        ? L.T("No cosmetic boxes in this level.")
                        : find.Length > 0 ? L.T("Nothing matches.") : L.T("Nothing here right now (enemies are listed in a level)."), 15f,
                    Ui.Muted, TextAnchor.MiddleLeft, false, true);

            float foot = 46f * S;
            float gridH = grid.yMax - foot - innerY;
            int cols = 4;
            // Rows per page are the grid height over 42 units, at least 1, times four columns. A
            // 360-unit grid holds 8 rows, so 32 entries per page.
            int perPage = Mathf.Max(1, Mathf.FloorToInt(gridH / (42f * S))) * cols;
            // Clamped after filtering, so narrowing the list never leaves the page past its end.
            _spawnPage = Mathf.Clamp(_spawnPage, 0, Math.Max(0, (shown.Count - 1) / perPage));
            Grid(new Rect(grid.x, innerY, grid.width, gridH), shown, cols, _spawnPage * perPage, "spawn", true);
            var pager = new Rect(grid.x, grid.yMax - 36f * S, grid.width, 36f * S);
            Pager(pager, ref _spawnPage, shown.Count, perPage, "spawn");
            bool anyModded = shown.Any(e => e.Modded);
            // When any shown entry is from another mod, the footer switches to the MOD note in
            // orange.
            string noteText = anyModded ? L.T("MOD = from another mod: everyone needs that mod to see it")
                : L.T("Enter spawns the first one found · ★ keeps it at the top and on Home");
            // The note starts 340 units in, to the right of the pager's buttons.
            Ui.Label(new Rect(pager.x + 340f * S, pager.y, pager.width - 340f * S, pager.height),
                Ui.Fit(noteText, 12f, pager.width - 340f * S),
                12f, anyModded ? Ui.Orange : Ui.Muted, TextAnchor.MiddleRight, false, true);
        }

        // Spawnable cells, row by row from the top; with stars, each cell has a ★ to keep it.
        private static void Grid(Rect area, List<Spawnable> list, int cols, int first, string id, bool stars = false)
        {
            // Cells are 42 units apart and 36 tall, columns split the width minus the gaps between
            // them.
            float gap = 8f * S;
            float cellH = 42f * S;
            float cw = (area.width - (cols - 1) * gap) / cols;
            // Rows that fit, with 4 units of slack on the height; at least one row is always
            // drawn.
            int rows = Mathf.Max(1, Mathf.FloorToInt((area.height + 4f * S) / cellH));
            // Draws from index first for at most rows × cols entries, so callers page by moving
            // first.
            for (int i = first; i < list.Count && i < first + rows * cols; i++)
            {
                int j = i - first;
                var e = list[i];
                var r = new Rect(area.x + (j % cols) * (cw + gap), area.y + (j / cols) * cellH, cw, cellH - 6f * S);
                bool fav = IsFavourite(e);
                // The star keeps a strip of its own, so it never sits on top of the name.
                var starR = new Rect(r.x + 4f * S, r.y, 28f * S, r.height);
                // With stars the name area starts 32 units in, right of the star strip, and only
                // that area spawns when clicked.
                var nameR = stars ? new Rect(r.x + 32f * S, r.y, r.width - 32f * S, r.height) : r;
                bool hover = Ui.Hover(nameR);
                // The side stripe and hover colour come from the kind: red for enemies, yellow for
                // valuables, cyan for the rest.
                var tint = e.Kind == "enemy" ? Ui.Red : e.Kind == "valuable" ? Ui.Yellow : Ui.Cyan;
                Ui.Panel(r, new Color(1f, 1f, 1f, hover ? 0.08f : 0.03f),
                    hover ? Ui.Alpha(tint, 0.75f) : null, 6f, 1f);
                Ui.Panel(new Rect(r.x, r.y + 6f * S, 3f * S, r.height - 12f * S), Ui.Alpha(tint, 0.8f), null, 1.5f);
                // The right-hand tag is "MOD" for modded entries, otherwise the translated group,
                // and takes at most 40% of the name area.
                string kind = e.Modded ? "MOD" : e.Group.Length > 0 ? L.T(e.Group) : "";
                float kindW = kind.Length > 0 ? Mathf.Min(Ui.Width(kind, 11f) + 8f * S, nameR.width * 0.4f) : 0f;
                // Without stars, a favourite shows a small ★ and its name starts 26 units in
                // instead of 12.
                float nx = stars ? nameR.x + 4f * S : r.x + (!stars && fav ? 26f * S : 12f * S);
                if (!stars && fav)
                    Ui.Label(new Rect(r.x + 8f * S, r.y, 18f * S, r.height), "★", 13f,
                        Ui.Yellow, TextAnchor.MiddleLeft, false, true);
                Ui.Label(new Rect(nx, r.y, nameR.xMax - kindW - 8f * S - nx, r.height),
                    Ui.Fit(e.Name, Gap, nameR.xMax - kindW - 8f * S - nx), Gap,
                    hover ? tint : Ui.Text, TextAnchor.MiddleLeft, false, true);
                if (kindW > 0f) Ui.Label(new Rect(nameR.x, r.y, nameR.width - 8f * S, r.height),
                    Ui.Fit(kind, 11f, kindW), 11f, e.Modded ? Ui.Orange : Ui.Muted,
                    TextAnchor.MiddleRight, false, true);
                // Spot keys join the grid's id and the entry key, so Home's "quick" and Spawn's
                // "spawn" cells never share a key.
                string spot = id + ":" + e.Key;
                Ui.Spots[spot] = nameR;
                // A click on the name spawns straight away; there is no confirmation step.
                if (GUI.Button(nameR, GUIContent.none, GUIStyle.none) || Ui.FakeClick(nameR))
                { Ui.Click(); Ui.LastClicked = spot; SpawnNow(e); }
                if (stars)
                {
                    Ui.Label(starR, fav ? "★" : "☆", 16f, fav ? Ui.Yellow : Ui.Alpha(Ui.Muted, Ui.Hover(starR) ? 1f : 0.6f),
                        TextAnchor.MiddleCenter, false, true);
                    string fspot = "star:" + e.Key;
                    Ui.Spots[fspot] = starR;
                    // The star flips the favourite; SetFavourite saves the list at once.
                    if (GUI.Button(starR, GUIContent.none, GUIStyle.none) || Ui.FakeClick(starR))
                    { Ui.Click(); Ui.LastClicked = fspot; SetFavourite(e, !fav); }
                }
            }
        }

        private static void SpawnNow(Spawnable e)
        {
            // Sends the spawn point, "Kind:Key" and the chosen count together.
            Request("spawn", SpawnAt, e.Kind + ":" + e.Key, _spawnCount);
            // Moves the entry to the front of Recent and drops any older copy, then trims the list
            // to 16.
            Recent.RemoveAll(r => r.Kind == e.Kind && r.Key == e.Key);
            Recent.Insert(0, e);
            if (Recent.Count > 16) Recent.RemoveRange(16, Recent.Count - 16);
            // Closing happens after the request has been sent.
            if (CloseAfterSpawn) Close();
        }

        // Favourites outlive the panel, kept in a small text file in the config folder.
        private static string FavouritesFile => Path.Combine(Paths.ConfigPath, "LateJoinPlus-admin-favourites.txt");
        private static List<Spawnable> _favourites;
        private static readonly List<Spawnable> DemoFavourites = new List<Spawnable>();

        private static List<Spawnable> FavouriteList()
        {
            // Loaded lazily, once. If reading fails, the empty list stays and the file is not read
            // again this session.
            if (_favourites == null)
            {
                _favourites = new List<Spawnable>();
                try
                {
                    if (File.Exists(FavouritesFile))
                        foreach (string line in File.ReadAllLines(FavouritesFile))
                        {
                            // Each line is "kind:key|name|group", the group optional.
                            // "item:x|Grenade|Melee" gives kind "item", key "x", name "Grenade",
                            // group "Melee".
                            var parts = line.Split(new[] { '|' });
                            // Splits at the first colon, so the key may contain colons. A colon at
                            // position 0, or none at all, skips the line, as does a line without a
                            // '|'.
                            int sep = parts[0].IndexOf(':');
                            if (parts.Length >= 2 && sep > 0)
                                _favourites.Add(new Spawnable { Kind = parts[0].Substring(0, sep),
                                    Key = parts[0].Substring(sep + 1), Name = parts[1],
                                    Group = parts.Length > 2 ? parts[2] : "" });
                        }
                }
                catch (Exception ex) { Log.Debug("Admin favourites: " + ex.Message); }
            }
            return _favourites;
        }

        // Home and Spawn share these, so a star put in one is in the other.
        private static List<Spawnable> Favourites()
            => FavouriteList().Where(f => SpawnKind == "all" || f.Kind == SpawnKind).ToList();

        /// <summary>
        /// Both overloads scan the whole list comparing Kind and Key; Grid calls them once or more
        /// per cell on every draw.
        /// </summary>
        internal static bool IsFavourite(Spawnable e) => FavouriteList().Any(f => f.Kind == e.Kind && f.Key == e.Key);
        internal static bool IsFavourite(string kind, string key) => FavouriteList().Any(f => f.Kind == kind && f.Key == key);

        private static void SetFavourite(Spawnable e, bool on)
        {
            // Changes the in-memory list first, so a failed write still takes effect until the
            // game restarts.
            var list = FavouriteList();
            list.RemoveAll(f => f.Kind == e.Kind && f.Key == e.Key);
            // Removes any existing copy, then adds the new one at the end, so re-starring an entry
            // moves it last.
            if (on) list.Add(e);
            try
            {
                // Rewrites the whole file. Any '|' in names and groups becomes a space so the
                // lines still split into the same parts when read back.
                File.WriteAllLines(FavouritesFile, list.Select(f =>
                    f.Kind + ":" + f.Key + "|" + f.Name.Replace("|", " ") + "|" + f.Group.Replace("|", " ")));
            }
            catch (Exception ex) { Log.Debug("Admin favourites: " + ex.Message); }
        }
        private static void ItemsPage()
        {
            var card = Ui.Card(R(ContentX, ContentY, ContentW, ContentH), L.T("Items"));
            // Moderators in the shop get only a message, without scanning.
            if (!Hosting && SemiFunc.RunIsShop())
            {
                Ui.Label(new Rect(card.x, card.y, card.width, 30f * S),
                    L.T("Open this in a level: moderators can't see the run's list from the shop."),
                    15f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
                return;
            }
            var items = AdminItems.Scan();
            float y = card.y;
            Ui.Label(new Rect(card.x, y, card.width, 24f * S),
                Ui.Fit(L.T("Lowering takes them out of this level and off the run's list, so they don't come back next level."),
                    13f, card.width),
                13f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
            y += 28f * S;

            // Column widths: the name gets its room, then the three counters and the lower buttons.
            float nameW = card.width * 0.27f, statW = card.width * 0.08f, slotW = card.width * 0.16f;
            // Columns: name 27%, two counters of 8% each, the slot column 16%, and the lower
            // buttons take whatever is left.
            float lowerX = card.x + nameW + statW * 2f + slotW;
            float headH = 22f * S;
            Ui.Label(new Rect(card.x, y, nameW, headH), L.T("ITEM"), 12f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
            Ui.Label(new Rect(card.x + nameW, y, statW, headH), Ui.Fit(L.T("ON LEVEL"), 12f, statW), 12f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
            Ui.Label(new Rect(card.x + nameW + statW, y, statW, headH), Ui.Fit(L.T("OWNED"), 12f, statW), 12f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
            Ui.Label(new Rect(card.x + nameW + statW * 2f, y, slotW, headH),
                Ui.Fit(L.T("IN SLOTS"), 12f, slotW), 12f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
            Ui.Label(new Rect(lowerX, y, card.xMax - lowerX, headH),
                Ui.Fit(L.T("LOWER"), 12f, card.xMax - lowerX), 12f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
            y += headH;

            if (items.Count == 0)
            {
                Ui.Label(new Rect(card.x, y, card.width, 30f * S),
                    L.T("Nothing here right now (items are listed during a run)."),
                    15f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
                return;
            }
            float rowH = 40f * S;
            float footH = 36f * S;
            // Rows per page come from the space between the header and the footer, at 40 units per
            // row, at least 1.
            int perPage = Mathf.Max(1, Mathf.FloorToInt((card.yMax - footH - y) / rowH));
            _itemsPage = Mathf.Clamp(_itemsPage, 0, Math.Max(0, (items.Count - 1) / perPage));
            for (int i = _itemsPage * perPage; i < items.Count && i < (_itemsPage + 1) * perPage; i++)
            {
                var it = items[i];
                var r = new Rect(card.x, y, card.width, rowH - 4f * S);
                Ui.Panel(r, new Color(1f, 1f, 1f, i % 2 == 0 ? 0.04f : 0.015f), null, 6f);
                Ui.Label(new Rect(r.x + 8f * S, r.y, nameW - 8f * S, r.height),
                    Ui.Fit(it.Name, Gap, nameW - 12f * S), Gap, Ui.Text, TextAnchor.MiddleLeft, false, true);
                Ui.Label(new Rect(r.x + nameW, r.y, statW, r.height), it.OnLevel.ToString(),
                    15f, it.OnLevel > 0 ? Ui.Yellow : Ui.Muted, TextAnchor.MiddleLeft, false, true);
                // The owned count is shown only to the host; moderators see "-".
                Ui.Label(new Rect(r.x + nameW + statW, r.y, statW, r.height), Hosting ? it.Owned.ToString() : "-",
                    15f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
                // Slots show the count followed by the holders, or "-" when none are held.
                string where = it.InSlots == 0 ? "-" : it.InSlots + "  " + it.Holders;
                Ui.Label(new Rect(r.x + nameW + statW * 2f, r.y, slotW, r.height),
                    Ui.Fit(where, 13f, slotW - 6f * S), 13f, it.InSlots > 0 ? Ui.Cyan : Ui.Muted,
                    TextAnchor.MiddleLeft, false, true);

                float lx = lowerX;
                float bh = r.height - 6f * S;
                float byy = r.y + 3f * S;
                float oneW = 46f * S;
                // -1 and -5 send at once, without confirmation.
                foreach (int n in new[] { 1, 5 })
                {
                    if (Ui.Button(new Rect(lx, byy, oneW, bh), "-" + n, Ui.Yellow, spot: "item-" + n + ":" + it.Key))
                        Request("items", 0, it.Key, n);
                    lx += oneW + 5f * S;
                }
                float wideW = (card.xMax - lx - 5f * S) / 2f;
                string allKey = "itemall:" + it.Key;
                if (Ui.Button(new Rect(lx, byy, wideW, bh),
                        Sure(allKey) ? L.T("Sure?").ToUpperInvariant() : Ui.Fit(L.T("Remove all").ToUpperInvariant(), 12f, wideW - 6f * S),
                        Ui.Orange, 12f, arm: Sure(allKey), spot: allKey) && Confirm(allKey))
                    Request("items", 0, it.Key, 9999);
                lx += wideW + 5f * S;
                // Taking from players shows only to the host, and only when the item is in slots
                // or held.
                if (it.InSlots + it.Held > 0 && Hosting)
                {
                    string slotKey = "itemslots:" + it.Key;
                    if (Ui.Button(new Rect(lx, byy, wideW, bh),
                            Sure(slotKey) ? L.T("Sure?").ToUpperInvariant() : Ui.Fit(L.T("From players too").ToUpperInvariant(), 12f, wideW - 6f * S),
                            Ui.Red, 12f, arm: Sure(slotKey), spot: slotKey) && Confirm(slotKey))
                        Request("itemsslots", 0, it.Key, 9999);
                    // Taking items out of players' hands stays host-only.
                }
                y += rowH;
            }
            var foot = new Rect(card.x, card.yMax - footH, card.width, footH);
            Pager(foot, ref _itemsPage, items.Count, perPage, "items");
            // The total sums every item's level count, not just those on this page.
            Ui.Label(new Rect(foot.x + 340f * S, foot.y, foot.width - 340f * S, foot.height),
                L.F("{0} on this level", items.Sum(s => s.OnLevel)), 13f, Ui.Muted,
                TextAnchor.MiddleRight, false, true);
        }

        // Whether only staff may start the game; shown only to those allowed to set it.
        private static void StartSettingRow(Rect r)
        {
            // Draws nothing without AdminHub.MaySetStart, including in Draw's no-sidebar case,
            // which can leave that view empty.
            if (!AdminHub.MaySetStart) return;
            bool on = AdminHub.OnlyStaffStart;
            bool now = Ui.ToggleRow(r, L.T("Only Staff Start"), null, on, "staffstart");
            // The change goes through AdminHub.RequestSoon under the key "staffstart" as 1 or 0.
            if (now != on) AdminHub.RequestSoon("staffstart", "staffstart", 0, "", now ? 1 : 0);
        }

        private static void RunPage()
        {
            // A fixed 440-unit settings card on the left; the level list takes the rest.
            float setW = 440f;
            var setCard = Ui.Card(R(ContentX, ContentY, setW, ContentH), L.T("Run"));
            float setInner = setCard.width;
            float ry = setCard.y;

            // Money in thousands; the slider and the buttons both move it.
            int moneyReal = AdminRun.Money;
            int money = Shown("money", moneyReal);
            // The slider gives the starting value; a delta button clicked in the same pass
            // replaces it. With $50K shown, +100 gives 150.
            int newMoney = Mathf.RoundToInt(Ui.SliderRow(new Rect(setCard.x, ry, setInner, 56f * S),
                L.T("Money") + " ($K)", money, 0f, 9999f, "$" + money + "K", out _, "money"));
            ry += 62f * S;
            int[] deltas = { -100, -10, 10, 100 };
            float bw = (setInner - 3 * 6f * S) / 4f;
            for (int i = 0; i < deltas.Length; i++)
            {
                int delta = deltas[i];
                if (Ui.Button(new Rect(setCard.x + i * (bw + 6f * S), ry, bw, 32f * S),
                        (delta > 0 ? "+" : "") + delta + "K", Ui.Yellow, spot: "money" + delta))
                    newMoney = Mathf.Clamp(money + delta, 0, 9999);
            }
            // Called every draw; SetMoney itself skips unchanged values.
            SetMoney(newMoney, money);
            ry += 46f * S;

            int levelReal = AdminRun.LevelNumber;
            int level = Shown("levelnum", levelReal);
            // The level number runs from 1 to 99 and is held three seconds like money.
            int newLevel = Mathf.RoundToInt(Ui.SliderRow(new Rect(setCard.x, ry, setInner, 56f * S),
                L.T("Level number"), level, 1, 99, level.ToString(), out _, "levelnum"));
            if (newLevel != level)
            {
                Held["levelnum"] = (newLevel, Time.unscaledTime + 3f);
                AdminHub.RequestSoon("levelnum", "levelnum", 0, "", newLevel);
            }
            ry += 58f * S;
            Ui.Label(new Rect(setCard.x, ry, setInner, 20f * S),
                Ui.Fit(L.T("Shown from the next level on."), 12f, setInner),
                12f, Ui.Muted, TextAnchor.MiddleLeft, false, true);
            ry += 34f * S;

            Ui.Label(new Rect(setCard.x, ry, setInner, 22f * S), L.T("Extraction").ToUpperInvariant(), 13f,
                Ui.Muted, TextAnchor.MiddleLeft, false, true);
            ry += 26f * S;
            // The extraction buttons send the same requests as Home's but have their own confirm
            // keys.
            if (Ui.Button(new Rect(setCard.x, ry, setInner, 42f * S),
                    L.T("Open the next extraction point").ToUpperInvariant(), Ui.Cyan,
                    spot: "extract.open")) Request("extract.open");
            ry += 50f * S;
            if (Ui.Button(new Rect(setCard.x, ry, setInner, 42f * S),
                    Sure("extract.done") ? L.T("Sure?").ToUpperInvariant()
                                         : L.T("Finish this extraction").ToUpperInvariant(),
                    Ui.Orange, arm: Sure("extract.done"), spot: "extract.done")
                && Confirm("extract.done")) Request("extract.done");
            ry += 50f * S;
            // Going to the shop needs a second click on the "shop" key.
            if (Ui.Button(new Rect(setCard.x, ry, setInner, 42f * S),
                    Sure("shop") ? L.T("Sure?").ToUpperInvariant() : L.T("The shop").ToUpperInvariant(),
                    Ui.Cyan, arm: Sure("shop"), spot: "shop") && Confirm("shop")) Request("shop");

            // Change level, a page at a time; each needs a second click.
            var card = Ui.Card(R(ContentX + setW + Gap, ContentY, ContentW - setW - Gap, ContentH),
                L.T("Change level"));
            Ui.Paragraph(new Rect(card.x, card.y, card.width, 40f * S),
                L.T("Everyone goes there now; this level ends without its extraction."), 13f, Ui.Muted);
            var levels = AdminCatalog.Levels();
            // Ten levels per page, clamped to the catalogue's current size.
            _levelPage = Mathf.Clamp(_levelPage, 0, Math.Max(0, (levels.Count - 1) / LevelsPerPage));
            float oy = card.y + 42f * S;
            for (int i = _levelPage * LevelsPerPage; i < levels.Count && i < (_levelPage + 1) * LevelsPerPage; i++)
            {
                var l = levels[i];
                // Each level has its own confirm key; while armed its label asks "Go to …?" in
                // orange.
                string key = "level:" + l.Key;
                if (Ui.Button(new Rect(card.x, oy, card.width, 40f * S),
                        Sure(key) ? L.F("Go to {0}?", l.Name) : l.Name,
                        Sure(key) ? Ui.Orange : Ui.Text, Gap, arm: Sure(key), spot: key) && Confirm(key))
                    Request("level", 0, l.Key);
                oy += 46f * S;
            }
            Pager(new Rect(card.x, card.yMax - 36f * S, card.width, 36f * S),
                ref _levelPage, levels.Count, LevelsPerPage, "levels", true);
        }

        // The world modes, one switch each, for everyone in the lobby.
        private static void WorldPage()
        {
            var card = Ui.Card(R(ContentX, ContentY, ContentW, ContentH), L.T("World"));
            Ui.Label(new Rect(card.x, card.y, card.width, 24f * S),
                Ui.Fit(L.T("For everyone in the lobby, players without mods too, until the lobby closes."),
                    Gap, card.width), Gap, Ui.Muted, TextAnchor.MiddleLeft, false, true);
            float cw = (card.width - 12f * S) / 2f;
            float oy = card.y + 34f * S;
            // The staff start switch, when allowed, sits above the modes and pushes them 52 units
            // down.
            if (AdminHub.MaySetStart)
            {
                StartSettingRow(new Rect(card.x, oy, card.width, 44f * S));
                oy += 52f * S;
            }
            int w = 0;
            foreach (var (bit, name, label, blurb) in AdminState.World)
            {
                bool on = WorldOn(bit);
                // Modes go in two columns with a 64-unit step; mode w lands in column w % 2, row w
                // / 2.
                var r = new Rect(card.x + (w % 2) * (cw + 12f * S), oy + (w / 2) * 64f * S, cw, 56f * S);
                bool now = Ui.ToggleRow(r, L.T(label), L.T(blurb), on, name);
                if (now != on) Request("world", 0, name, now ? 1 : 0);
                w++;
            }
            // The footer sits below the last row: with 5 modes, (5 + 1) / 2 = 3 rows down.
            float footY = oy + ((w + 1) / 2) * 64f * S + 8f * S;
            if (Ui.Button(new Rect(card.x, footY, 420f * S, 44f * S),
                    L.T("Turn every switch and power off").ToUpperInvariant(), Ui.Muted, Gap, spot: "alloff"))
                Request("alloff");
        }

        private static void Request(string action, int target = 0,
                                    string name = "", int n = 0)
        {
            // Every immediate request from the pages goes through here; values meant to be held
            // use AdminHub.RequestSoon directly instead.
            AdminHub.Request(action, target, name, n);
        }

        // ── Demo ──
        // A local copy of the world: the answers an admin gets from a host, and what they drive,
        // so every switch can be tried alone.
        private static int _demoWorld = 8;
        /// <summary>
        /// Demo power bits per actor. An empty dictionary means "not set up yet", which
        /// DemoPowersOf answers by loading the defaults.
        /// </summary>
        private static readonly Dictionary<int, int> DemoPowers = new Dictionary<int, int>();

        internal static void ResetDemo()
        {
            // Puts back the starting world bits and the one preset actor's bits, clearing any
            // others.
            _demoWorld = 8;
            DemoPowers.Clear();
            DemoPowers[9003] = 8;
        }

        internal static int DemoPowersOf(int actor)
        {
            // Loads the defaults on first use; an actor with no entry reads 0.
            if (DemoPowers.Count == 0) ResetDemo();
            return DemoPowers.TryGetValue(actor, out int bits) ? bits : 0;
        }

        private static void DemoApply(string action, int target, string name, int n)
        {
            if (action == "world")
            {
                // The bit is looked up by name in AdminState.World. An unknown name yields the
                // default tuple's 0, so or-ing or masking with it changes nothing.
                int bit = AdminState.World.FirstOrDefault(w => w.Item2 == name).Item1;
                _demoWorld = n != 0 ? (_demoWorld | bit) : (_demoWorld & ~bit);
            }
            else if (action == "power")
            {
                // The same name lookup in AdminState.Powers; an unknown name again gives bit 0 and
                // no change.
                int bit = AdminState.Powers.FirstOrDefault(w => w.Item2 == name).Item1;
                // Read through DemoPowersOf, so the demo starts from its defaults.
                int bits = DemoPowersOf(target);
                // A non-zero n sets the bit, zero clears it.
                DemoPowers[target] = n != 0 ? (bits | bit) : (bits & ~bit);
            }
            else if (action == "alloff")
            {
                _demoWorld = 0;
                DemoPowers.Clear();
                // Leaves one entry behind so the dictionary is not empty; DemoPowersOf then does
                // not reload the defaults, and every actor reads 0.
                DemoPowers[0] = 0;
            }
        }

        /// <summary>
        /// Both the key and the time must match; an expired key reads as not armed even though
        /// _confirm still holds it.
        /// </summary>
        private static bool Sure(string what) => _confirm == what && Time.unscaledTime < _confirmUntil;

        // First click on a dangerous button only arms it; the second carries it out.
        private static bool Confirm(string what)
        {
            // A second click within the window fires and disarms. Otherwise the click arms this
            // key for four seconds and replaces any other armed key, so only one button is armed
            // at a time. Click Kill at t = 10: armed until 14. Clicking again at 12 fires; at 15
            // it only arms again.
            if (Sure(what)) { _confirm = null; return true; }
            _confirm = what;
            _confirmUntil = Time.unscaledTime + 4f;
            return false;
        }

        // Bottom row: page and how far through the page list is.
        private static void Pager(Rect foot, ref int page, int count, int per, string id, bool narrow = false)
        {
            // Pages are rounded up: 23 entries at 10 per page give 3. With one page or fewer
            // nothing is drawn.
            int pages = Math.Max(1, (count + per - 1) / per);
            if (pages <= 1) return;
            // Narrow pagers, on the Players list and Change level, use 80-unit buttons and a
            // 100-unit middle instead of 110 and 120.
            float button = (narrow ? 80f : 110f) * S;
            float mid = (narrow ? 100f : 120f) * S;
            if (Ui.Button(new Rect(foot.x, foot.y, button, foot.height), "< " + L.T("PREV"),
                    Ui.Cyan, 13f, enabled: page > 0, spot: id + ":prev")) page--;
            Ui.Label(new Rect(foot.x + button, foot.y, mid, foot.height),
                (page + 1) + " / " + pages, Gap, Ui.Muted, TextAnchor.MiddleCenter, false, true);
            if (Ui.Button(new Rect(foot.x + button + mid, foot.y, button, foot.height), L.T("NEXT") + " >",
                    Ui.Cyan, 13f, enabled: page < pages - 1, spot: id + ":next")) page++;
        }

        // Stand-in spawns and levels for the demo.
        private static List<AdminCatalog.Entry> DemoSpawns(string kind)
        {
            // Cosmetic boxes are four fixed entries whose keys are matched to the names by index.
            if (kind == "cosmetic")
                return new[] { L.T("Common box"), L.T("Uncommon box"), L.T("Rare box"), L.T("Ultra rare box") }
                    .Select((name, i) => new AdminCatalog.Entry
                        { Key = new[] { "common", "uncommon", "rare", "ultrarare" }[i],
                          Name = name, Group = L.N("Cosmetic boxes") }).ToList();
            string[] names = kind == "item"
                ? new[] { "Grenade", "Shock grenade", "Duct taped grenade", "Health pack (small)",
                    "Health pack (medium)", "Health pack (large)", "Tranq gun", "Handgun", "Shotgun", "Baseball bat",
                    "Frying pan", "Sledge hammer", "Sword", "Inflatable hammer", "Feather drone",
                    "Indestructible drone", "Roll drone", "Zero gravity drone", "Battery drone",
                    "Cart (small)", "Cart (medium)", "Pocket cart", "Valuable tracker", "Extraction tracker",
                    "Rubber duck", "Explosive mine", "Shockwave mine", "Stun mine", "Power crystal",
                    "Upgrade: health", "Upgrade: stamina", "Upgrade: strength" }
                : kind == "valuable"
                    ? new[] { "Diamond", "Emerald bracelet", "Goblet", "Ocarina",
                        "Pocket watch", "Uranium mug", "Crown", "Doll", "Frog", "Globe", "Music box",
                        "Toy monkey", "Gramophone", "Painting", "Television", "Vase", "Big clock",
                        "Grandfather clock", "Harp", "Piano", "Animal crate", "Server rack" }
                    : new[] { "Gnome", "Apex predator", "Shadow child", "Spewer", "Rugrat", "Animal",
                        "Upscream", "Hidden", "Chef", "Bowtie", "Mentalist", "Banger", "Headman", "Robe",
                        "Huntsman", "Reaper", "Clown", "Trudge" };
            string[] groups = kind == "item"
                ? new[] { "Grenade", "Health pack", "Gun", "Melee", "Drone", "Cart", "Tracker", "Mine" }
                : kind == "valuable"
                    ? new[] { "Tiny", "Small", "Medium", "Big", "Tall" } : new[] { "Easy", "Medium", "Hard" };
            // Keys are "demo-" plus kind plus index. Groups are spread over the names in
            // proportion: group index = i × groups / names. For 32 items and 8 groups, item 5 gets
            // 5 × 8 / 32 = 1, "Health pack".
            return names.Select((n, i) => new AdminCatalog.Entry
            {
                Key = "demo-" + kind + "-" + i, Name = n, Group = groups[i * groups.Length / names.Length],
                // Two MOD items for the demo: the orange marker and the list note.
                Modded = kind == "item" && (i == 5 || i == 12),
            }).ToList();
        }
        /// <summary>
        /// Twelve levels keyed "demo-level-" plus their index, none with a group.
        /// </summary>
        private static List<AdminCatalog.Entry> DemoLevels()
            => new[] { "Headman Manor", "Swiftbroom Academy", "McJannek Station", "Museum of Human Art",
                "Arctic Base", "Wizard Tower", "Deep Cave", "Old Hospital", "Sunken Ship", "Mall After Hours",
                "Clown Factory", "Ice Rink" }.Select((n, i) => new AdminCatalog.Entry
                { Key = "demo-level-" + i, Name = n, Group = "" }).ToList();
    }
}
