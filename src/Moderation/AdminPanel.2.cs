/*
 * Runs an immediate-mode admin window that the host, or a moderator allowed Admin, uses to act on
 * players, the run and the world. Open checks permission, asks AdminHub for fresh state and frees
 * the cursor. While the window is open, Tick keeps the game's controls held and closes it on
 * Escape or when permission or the room is lost. Draw centres and scales the window each OnGUI
 * pass, then draws the header, the sidebar and the current page. Pages rebuild Person rows from
 * Photon's player list every frame and send what is clicked through Request or
 * AdminHub.RequestSoon. Because nothing survives a redraw, the page, find text, two-press arming,
 * held slider values and caches all live in static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Menu;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
	// The host's control panel: who is on, what they have, and what can still be
	// done to them, the run and the world. Moderators allowed Admin get it too;
	// the host's game carries out whatever they ask.
	internal static class AdminPanel
	{
		// ---- the panel --------------------------------------------------------

		// Where the window was drawn last, for whoever needs to know.
		internal static Rect WindowRect;

		// Who is selected (0 = you). Set when the page changes, read by that page.
		internal static int Selected;
		/// <summary>
		/// The control name given to the find field, so Draw and SpawnBar can recognise it through
		/// GUI.GetNameOfFocusedControl and StartTypingToFind can move the keyboard to it.
		/// </summary>
		private const string FindField = "ljp-admin-find";
		/// <summary>
		/// Set by Close, Escape and Show; the next Draw clears keyboard focus once and resets the
		/// flag. It has to wait for Draw because GUI.FocusControl only acts inside an OnGUI pass.
		/// </summary>
		private static bool _unfocus;
		/// <summary>
		/// Set when a typed character was added to Find from outside the field. Draw focuses the
		/// field on the following Repaint, after the page has laid it out under its name.
		/// </summary>
		private static bool _focusFind;
		/// <summary>
		/// Recorded by Open: true if the cursor was locked, or if this is not the menu level. Close
		/// locks the cursor again only when this holds and the menu level still isn't showing.
		/// </summary>
		private static bool _wasLocked;
		/// <summary>
		/// The key of the one action waiting for its second press. Arming another action replaces
		/// it, so only one is ever armed; Show, Close and picking another player clear it.
		/// </summary>
		private static string _confirm;
		private static float _confirmUntil;
		/// <summary>
		/// The page index of each paged list. Each page clamps its own index against the current
		/// count before use, so a list that shrinks never leaves it past the end.
		/// </summary>
		private static int _lobbyPage, _playersPage, _spawnPage, _levelPage;
		/// <summary>
		/// Whether the Upgrades page shows other mods' upgrades instead of the built-in ones.
		/// UpgradesPage forces it off when there are none.
		/// </summary>
		private static bool _modUpgrades;
		private static int _modUpgradePage;
		/// <summary>
		/// The actor that spawns go to, with 0 meaning the local player. AtButton sets it back to 0
		/// when that actor is gone or dead.
		/// </summary>
		internal static int SpawnAt;
		internal static bool CloseAfterSpawn;
		/// <summary>
		/// The id whose levels ShownUpgrades holds. UpgradesPage clears the dictionary whenever
		/// this changes, so one player's levels are never mixed with another's.
		/// </summary>
		internal static string ShownUpgradesFor;
		/// <summary>
		/// The last id LogUpgradesOnce wrote about, so the log line appears once per player shown
		/// rather than once per frame.
		/// </summary>
		private static string _upgradesLogged;
		// What keeps working while the panel holds the game.
		private static readonly List<InputKey> StillWorks = new List<InputKey>
		{
			(InputKey)25,
			(InputKey)32,
		};
		/// <summary>
		/// Only Open sets this true and only Close sets it false; Tick and Draw do nothing while it
		/// is false.
		/// </summary>
		internal static bool IsOpen { get; private set; }

		// True while the find box has the keyboard, so nothing reads it as a hotkey.
		internal static bool Typing { get; private set; }

		/// <summary>
		/// Gives the armed key only until its four seconds run out, and null after that even though
		/// _confirm may still hold the text.
		/// </summary>
		internal static string ConfirmArmed =>
			Time.unscaledTime < _confirmUntil ? _confirm : null;

		// How many spawnables the Spawn page listed last.
		internal static int SpawnShown { get; private set; }

		// Which page, and the few things a page remembers - finds, which list is open.
		// They live here because the menu redraws from scratch every frame.
		internal static Page Current = Page.Home;
		/// <summary>
		/// One of KindKeys. It filters the spawn lists and the favourites, and decides which counts
		/// CountChips offers.
		/// </summary>
		internal static string SpawnKind = "all";
		/// <summary>
		/// The group tab picked on the Spawn page; empty means no group filter. It is cleared when
		/// the kind changes, and under "all".
		/// </summary>
		private static string _group = "";
		/// <summary>
		/// Always one of the counts CountChips currently offers; CountChips puts it back to 1 when
		/// it isn't.
		/// </summary>
		private static int _spawnCount = 1;
		/// <summary>
		/// The find text is shared by Home and Spawn, so text typed on one page still filters the
		/// other.
		/// </summary>
		internal static string Find = "";
		/// <summary>
		/// Spawned items, newest first, at most 16, with one entry per kind and key; SpawnNow keeps
		/// it in that shape.
		/// </summary>
		private static readonly List<Spawnable> Recent = new List<Spawnable>();

		// Home's levels as the host set them, so the row shows what is now.
		internal static readonly Dictionary<string, int> ShownUpgrades =
			new Dictionary<string, int>();

		// What each slider was set to, held until the game catches up.
		private static readonly Dictionary<string, (int value, float until)> Held =
			new Dictionary<string, (int, float)>();

		/// <summary>
		/// KindKeys and KindNames are parallel: index n of one goes with index n of the other.
		/// SpawnBar walks both with the same index, so their lengths must stay equal.
		/// </summary>
		private static readonly string[] KindKeys = { "all", "item", "valuable", "enemy" };
		private static readonly string[] KindNames = { L.N("All"), L.N("Items"), L.N("Valuables"), L.N("Enemies") };

		// `MayUse` lives in AdminHub so the options page can ask without touching the
		// game. MayDisrupt below still means the harder split - who can be hit.
		internal static bool Allowed => AdminHub.MayUse;
		/// <summary>
		/// True only for the master client in a room. Many checks below let the host through
		/// without asking for a capability.
		/// </summary>
		private static bool Hosting => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

		// An actor to show when the panel next opens; -1 leaves the selection where it is.
		internal static void Open(int actor = -1)
		{
			// Without permission, Open shows a notice and nothing else changes: neither the
			// selection nor the page.
			if (!Allowed)
			{
				StatusOverlay.ShowNotice(L.T("The Admin page is for the host and moderators allowed Admin."), 4f);
				return;
			}
			// A given actor is selected and the Players page shown before the IsOpen check, so
			// calling Open(actor) on an already open panel still jumps to that player.
			if (actor >= 0) { Selected = actor; Current = Page.Players; }

			// State is asked for on every Open call, including when the panel is already open.
			AdminHub.AskState();

			// A second Open on an open panel stops here, so _wasLocked keeps the value from the
			// first open.
			if (IsOpen) return;
			IsOpen = true;
			// The cursor state is read before HoldGame unlocks it; reading it afterwards would
			// always give "unlocked".
			_wasLocked = Cursor.lockState == CursorLockMode.Locked || !SemiFunc.MenuLevel();
			Ui.Click();
			// The game is held straight away, so the cursor is free from the first frame instead
			// of waiting for Tick.
			HoldGame();
			ModLog.Menu("Admin panel opened"
				+ (Hosting ? " (as host)." : " (as moderator)."));
		}

		internal static void Close()
		{
			// Closing a closed panel does nothing, not even the click sound.
			if (!IsOpen) return;
			IsOpen = false;
			Typing = false;
			// Draw returns at once while the panel is closed, so this flag waits for the first
			// Draw after the next Open, which then starts with no field focused.
			_unfocus = true;
			_confirm = null;
			Ui.Click();
			// Outside the menu level the cursor is locked and hidden again, but only if it was
			// locked, or in a game, when the panel opened.
			if (_wasLocked && !SemiFunc.MenuLevel())
			{
				// Leave a game the way the menus leave one.
				Cursor.lockState = CursorLockMode.Locked;
				Cursor.visible = false;
			}
		}

		/// <summary>
		/// Toggling open passes -1, so the current selection and page are kept.
		/// </summary>
		internal static void Toggle() { if (IsOpen) Close(); else Open(-1); }

		// Escape in the panel: first it lets go of the find box, and only then does a
		// second press close the window.
		internal static bool Escape()
		{
			// The first Escape only asks Draw to drop the find field's focus and returns false, so
			// Tick carries on. Only when nothing is being typed does Escape close and return true.
			if (Typing) { _unfocus = true; return false; }
			Close();
			return true;
		}

		/// <summary>
		/// Called once per frame. Draw does the drawing; this covers what has to happen even on
		/// frames without a GUI event.
		/// </summary>
		internal static void Tick()
		{
			if (!IsOpen) return;
			// Closes by itself when permission is lost or the room is left, so Draw never runs
			// without either.
			if (!Allowed || !PhotonNetwork.InRoom) { Close(); return; }
			// When Escape closed the panel, Tick stops before HoldGame, so the game isn't held
			// again after Close.
			if (Input.GetKeyDown(KeyCode.Escape) && Escape()) return;
			HoldGame();
			// Repeated every frame while the find field has focus, because Typing is recomputed by
			// each Draw.
			if (Typing && MenuManager.instance != null) MenuManager.instance.TextInputActive();
		}

		// The cursor stays free and the player stays put while the panel is open.
		private static void HoldGame()
		{
			// HoldGame unlocks and shows the cursor on every Tick, so anything that locks it in
			// between is undone on the next frame.
			Cursor.lockState = CursorLockMode.None;
			Cursor.visible = true;
			InputManager input = InputManager.instance;
			if (input != null)
			{
				// Each disable is passed 0.2 and renewed every Tick while the panel is open. Close
				// doesn't enable anything again; it stops renewing them.
				input.DisableMovement(0.2f);
				input.DisableAiming(0.2f);
				input.DisableControlsExcept(0.2f, StillWorks);
			}
		}

		// ---- the look ---------------------------------------------------------

		private static float S => Ui.S;
		/// <summary>
		/// Maps design units, on a 1240 by 760 window, to the screen: multiplied by S and moved to
		/// the window's corner. For example, with S = 1.5 and _x = 100, R(20, 92, 200, 50) starts
		/// at x = 130 and is 300 by 75.
		/// </summary>
		private static Rect R(float x, float y, float w, float h)
		{ return new Rect(_x + x * S, _y + y * S, w * S, h * S); }
		// Where the window sits - set each draw, read after it.
		private static float _x, _y;

		// The window, centred every frame.
		private const float W = 1240f, H = 760f;

		// The page area right of the sidebar, and the gap between cards.
		private const float PX = 236f, PY = 84f, PW = 984f, PH = 656f;
		/// <summary>
		/// Gap is also passed as a font size in several labels and buttons, so changing it changes
		/// text size there too.
		/// </summary>
		private const float Gap = 14f;
		/// <summary>
		/// Rows per page on the Lobby, Players and Run level lists; Pager and the clamps use the
		/// same constants.
		/// </summary>
		private const int LobbyPerPage = 10;
		private const int PlayersPerPage = 10;
		private const int LevelsPerPage = 10;

		/// <summary>
		/// Runs once for every GUI event. Layout, Repaint, key and mouse events all pass through
		/// the same code, so per-event state such as Typing is recomputed each time.
		/// </summary>
		internal static void Draw()
		{
			if (!IsOpen || Event.current == null) return;

			// GUI color, matrix and depth are saved and restored in finally, so other OnGUI code
			// drawing after this sees its own settings even if a page throws.
			Color oldColor = GUI.color;
			Matrix4x4 oldMatrix = GUI.matrix;
			int oldDepth = GUI.depth;
			GUI.matrix = Matrix4x4.identity;
			GUI.color = Color.white;
			GUI.depth = -100;
			// Never bigger than the screen.
			float scale = Mathf.Min(Ui.S, (Screen.width - 16f) / W, (Screen.height - 16f) / H);
			// Override is set only when fitting needs a smaller scale than Ui.S; otherwise it is
			// 0. Finally resets it to 0 either way.
			Ui.Override = scale < Ui.S ? scale : 0f;

			try
			{
				// Focus is dropped before anything is drawn, so no field takes this event's keys.
				if (_unfocus) { _unfocus = false; GUI.FocusControl(null); }
				// Runs before the pages, so a key press reaches the find text before any control
				// can use the event.
				StartTypingToFind();

				// Centred every frame from the current screen size. For example, at 1920 wide with
				// S = 1, _x = round((1920 - 1240) / 2) = 340.
				_x = Mathf.Round((Screen.width - W * S) / 2f);
				_y = Mathf.Round((Screen.height - H * S) / 2f);
				Rect box = R(0, 0, W, H);
				// WindowRect is the screen rect of the whole window as drawn this pass.
				WindowRect = box;
				Ui.Panel(box, new Color(0.06f, 0.05f, 0.04f, 0.97f),
					Ui.Alpha(Ui.Yellow, 0.6f), 14f, 2f);
				Header();
				Sidebar();
				switch (Current)
				{
					case Page.Home: HomePage(); break;
					case Page.Lobby: LobbyPage(); break;
					case Page.Players: PlayersPage(); break;
					case Page.Upgrades: UpgradesPage(); break;
					case Page.Spawn: SpawnPage(); break;
					case Page.Run: RunPage(); break;
					case Page.World: WorldPage(); break;
				}
				// The focus request waits for a Repaint, after the page has drawn the named field
				// at least once in this frame.
				if (_focusFind && Event.current.type == EventType.Repaint)
					{ _focusFind = false; GUI.FocusControl(FindField); }
				// Read after every page has drawn, so Typing reflects this pass's focus for Tick
				// and StartTypingToFind.
				Typing = GUI.GetNameOfFocusedControl() == FindField;

				// A click anywhere that isn't a control lets go of the focused control.
				if (Event.current.type == EventType.MouseDown && box.Contains(Event.current.mousePosition)
					&& GUIUtility.hotControl == 0 && GUIUtility.keyboardControl != 0 && !Typing)
					GUI.FocusControl(null);

				// Nothing under the panel should react to a click meant for the panel.
				if (Event.current.type == EventType.MouseDown && box.Contains(Event.current.mousePosition))
					Event.current.Use();
			}
			catch (Exception ex) { Log.Debug($"Admin panel: {ex.Message}"); }
			finally
			{
				// Runs even after a page throws, so the override and the saved GUI state never
				// leak into later drawing.
				Ui.Override = 0f;
				GUI.color = oldColor;
				GUI.matrix = oldMatrix;
				GUI.depth = oldDepth;
			}
		}

		// Starting to type goes to the find box - on the pages with one.
		private static void StartTypingToFind()
		{
			// Only turns a key press into typing when the find field doesn't already have it; the
			// field handles its own keys.
			Event e = Event.current;
			if (e.type != EventType.KeyDown || Typing) return;
			// Only Home and Spawn have a find field.
			if (Current != Page.Home && Current != Page.Spawn) return;
			// Only letters and digits start a search. A key bound to one of the StillWorks inputs
			// is left alone so it keeps doing its job.
			if (!char.IsLetterOrDigit(e.character) || IsTalkKey(e.character)) return;
			// The character is added straight to Find and the Spawn page goes back to its first
			// page. The field gets focus on the next Repaint, and using the event stops anything
			// else reading it.
			Find += e.character;
			_spawnPage = 0;
			_focusFind = true;
			e.Use();
		}

		// A key that still works while the panel is open isn't taken as typing.
		private static bool IsTalkKey(char c)
		{
			try
			{
				InputManager i = InputManager.instance;
				if (i == null) return false;
				foreach (InputKey k in StillWorks)
				{
					// A binding with no '/' gives LastIndexOf = -1, so Substring(0) keeps the
					// whole string. Only a single-character name can match the typed key, compared
					// without case.
					string s = i.GetKeyString(k) ?? "";
					string last = s.Substring(s.LastIndexOf('/') + 1);
					if (last.Length == 1 && char.ToLowerInvariant(last[0]) == char.ToLowerInvariant(c))
						return true;
				}
			}
			catch { }
			// With no input manager, or no matching binding, the key counts as typing.
			return false;
		}

		// ---- chrome -----------------------------------------------------------

		private static void Header()
		{
			Ui.Label(R(28, 16, 200, 44), L.T("Admin").ToUpperInvariant(), 32, Ui.Yellow);
			string who = (Hosting ? "<color=#ffd94a>" + L.T("HOST") + "</color>"
				: "<color=#5ed6ff>" + L.T("MODERATOR") + "</color>");
			// Outside a room the count shows 1, and a max of 0 hides the "/max" part.
			int count = PhotonNetwork.CurrentRoom?.PlayerCount ?? 1;
			int max = PhotonNetwork.CurrentRoom?.MaxPlayers ?? 0;
			string run = RunName();
			Ui.Label(R(200, 16, 520, 44),
				who + "   " + L.T("Players") + " " + count
				+ (max > 0 ? "/" + max : "")
				+ (run.Length > 0 ? "   <color=#9a948c>" + run + "</color>" : ""),
				15, Ui.Muted);
			// ESC closes; the admin key is shown next to it when one is bound.
			const float cw = 22f;
			// The key hints are right-aligned to x = 1212 in design units. back is the width of
			// the "close" label, a 6-unit gap, and the ESC cap, which is at least 22 units wide.
			float right = _x + 1212 * S;   // the far edge of the header line
			string name = LateJoinPlus.Core.L.T("close");
			float back = Ui.Width(name, 13f, false) + 6f * S + Mathf.Max(cw * S, Ui.Width("ESC", 13f, true) + 12f * S);
			Ui.Key(right - back, _y + 27 * S, cw * S, "ESC", name, 13);
			// KeyCap gives an empty string for an unbound key, so no admin key cap is drawn.
			string cap = Ui.KeyCap(ModConfig.AdminKey?.Value ?? KeyCode.None);
			if (cap.Length > 0)
			{
				// The admin key's cap sits left of the ESC pair, with its own width plus a 10-unit
				// gap.
				float cap_w = Mathf.Max(cw * S, Ui.Width(cap, 13f, true) + 12f * S) + 10f * S;
				Ui.Key(right - back - cap_w, _y + 27 * S, cw * S, cap, "", 13);
			}
			Ui.Line(R(24, 70, 1192, 1), Ui.Alpha(Ui.Yellow, 0.25f));
		}

		/// <summary>
		/// The checks run in order, shop first, then lobby or menu, then the current level. Any
		/// exception, or no level, gives an empty name, which Header leaves out.
		/// </summary>
		private static string RunName()
		{
			try
			{
				if (SemiFunc.RunIsShop()) return L.T("The shop");
				if (SemiFunc.RunIsLobby() || SemiFunc.MenuLevel()) return L.T("Lobby");
				Level l = RunManager.instance?.levelCurrent;
				return l != null ? AdminCatalog.LevelName(l) : "";
			}
			catch { return ""; }
		}

		/// <summary>
		/// This array, not the enum's order, decides the sidebar's order from top to bottom.
		/// </summary>
		private static readonly (Page page, string label)[] Pages =
		{
			(Page.Home, L.N("Home")), (Page.Lobby, L.N("Lobby")), (Page.Players, L.N("Players")), (Page.Upgrades, L.N("Upgrades")),
			(Page.Spawn, L.N("Spawn")), (Page.Run, L.N("Run")), (Page.World, L.N("World")),
		};

		private static void Sidebar()
		{
			// Buttons are 50 high and 56 apart from y = 92. Seven pages end at 92 + 6 × 56 + 50 =
			// 478, clear of the note card at 620.
			const float x = 20, w = 200, h = 50;
			float y = 92;
			foreach ((Page page, string label) in Pages)
			{
				Rect r = R(x, y, w, h);
				bool sel = Current == page;
				bool hot = Ui.Hover(r);
				if (sel || hot) Ui.Panel(r, Ui.Alpha(Ui.Yellow, sel ? 0.16f : 0.07f), null, 8f);
				if (sel) Ui.Panel(R(20f, y + 10f, 4f, 30f), Ui.Yellow, radius: 2f);
				Ui.Label(R(38, y, 178, h), Ui.Fit(L.T(label).ToUpperInvariant(), 17f, 178f * S),
					17, sel ? Ui.Yellow : Ui.Text);
				// Each button's rect is stored in Ui.Spots under "page:" plus the page name. A
				// real press or Ui.FakeClick on it switches pages, and a press on the current page
				// does nothing.
				string key = "page:" + page;
				Ui.Spots[key] = r;
				if (GUI.Button(r, GUIContent.none, GUIStyle.none) || Ui.FakeClick(r))
				{
					if (!sel) { Ui.Click(); Ui.LastClicked = key; Show(page); }
				}
				y += 56;
			}

			// The note depends on who is looking: the host is told about moderators and History, a
			// moderator about the action limit.
			Ui.Paragraph(Ui.Card(R(20, 620, 200, 120), null),
				Hosting
					? L.T("Moderators you allow Admin can use this menu too. What anyone does here goes in History.")
					: L.F("The host's game carries these out. At most {0} actions every {1} seconds.", 10, 10),
				12, Ui.Muted);
		}

		/// <summary>
		/// Puts every spawn choice back to its default: all kinds, no group, one of each, at you,
		/// and an empty find.
		/// </summary>
		internal static void ResetSpawnChoices()
		{
			SpawnKind = "all";
			_group = "";
			_spawnCount = 1;
			SpawnAt = 0;
			Find = "";
		}

		/// <summary>
		/// Every page change drops focus and disarms any pending confirmation, so a "Sure?" never
		/// carries over to another page.
		/// </summary>
		internal static void Show(Page page)
		{
			Current = page;
			_unfocus = true;   // the item page's find box would hold its text where you can't see it
			_confirm = null;
		}

		// ---- who there is -----------------------------------------------------

		private sealed class Person
		{
			/// <summary>
			/// Actor is the Photon actor number. Present means an avatar was found, and Dead, Hp
			/// and MaxHp only come from that avatar.
			/// </summary>
			internal int Actor;
			internal string Name;
			internal bool You, Host, Mod, Protected;
			internal bool Present;
			internal bool Dead;
			/// <summary>
			/// Without an avatar, Hp stays 0 and MaxHp is 100.
			/// </summary>
			internal int Hp, MaxHp;
			internal string SteamId;
			internal string GameId;          // the game's own id for them, when there is one
			internal string LateJoin;        // which mod and version, when it was heard
			internal bool GameTools;
			/// <summary>
			/// Non-null marks a made-up row. Such rows are never sent to Hub, and several checks
			/// branch on it.
			/// </summary>
			internal LateJoinPlus.Settings.Demo.Person Made;   // set only on the demo page
		}

		/// <summary>
		/// Builds a fresh list on every call, so each page sees who is in the room this frame.
		/// </summary>
		private static List<Person> Everyone()
		{
			var list = new List<Person>();
			// The order is the local player first, then the host, then everyone else by actor
			// number.
			foreach (Player p in PhotonNetwork.PlayerList.OrderBy(p => p.IsLocal ? 0 : p.IsMasterClient ? 1 : 2).ThenBy(p => p.ActorNumber))
			{
				int actor = p.ActorNumber;
				PlayerAvatar av = Watch.AvatarOf(actor);
				bool present = av != null;
				list.Add(new Person
				{
					Actor = actor,
					Name = p.IsLocal ? L.T("You") : (Guard.Guard.Trim(p.NickName) ?? "?"),
					You = p.IsLocal,
					Host = p.IsMasterClient,
					Mod = !p.IsMasterClient && Hub.IsModerator(actor),
					Protected = Hub.IsProtected(actor),
					Present = present,
					Dead = present && AdminActions.IsDead(av),
					Hp = present ? AdminActions.HealthOf(av) : 0,
					MaxHp = present ? AdminActions.MaxHealthOf(av) : 100,
					SteamId = p.IsLocal ? Hub.LocalSteamId : Guard.Guard.SteamIdOf(actor),
					GameId = present ? AdminRun.GameIdOf(av) : null,
					LateJoin = PlayerInfo.LateJoinMod(actor),
					GameTools = PlayerInfo.HasGameTools(actor)
				});
			}
			return list;
		}

		/// <summary>
		/// An actor of 0 asks for the local player. Any actor no longer in the room also gives the
		/// local player, and the result is null only when the list has no local entry.
		/// </summary>
		private static Person Get(int actor)
		{
			List<Person> everyone = Everyone();
			Person found = everyone.FirstOrDefault(p => actor == 0 ? p.You : p.Actor == actor);
			// Selected can be someone who has gone since; fall back to you.
			return found ?? everyone.FirstOrDefault(p => p.You);
		}

		private static Person Me() => Get(0);

		// Can THIS client disrupt that one: on everyone but other mods, on a mod only
		// from the host.
		private static bool MayDisrupt(Person p, out string why)
		{
			why = null;
			// Acting on yourself, or being the host, always passes.
			if (p.You || Hosting) return true;
			if (p.Made != null)   // the demo: not on its host or its moderators
			{
				// Made-up rows keep the moderator rule here without asking AdminHub: the host and
				// moderators are refused, with a reason.
				if (p.Host || p.Mod) { why = p.Host ? L.N("Not on the host.") : L.N("Not on other moderators."); return false; }
				return true;
			}
			// For a real target, the answer comes from AdminHub's check for the "kill" action
			// against this client's actor; it also fills in why when refused.
			return AdminHub.TargetAllowed(AdminHub.LocalActor, p.Actor, "kill", out why);
		}

		// What the remove row offers: what this client is allowed to do to them.
		private static List<string> RemoveChoices(Person p)
		{
			var ways = new List<string>();
			// Yourself never gets removal choices.
			if (p.You) return ways;
			// A made-up row can be removed by the host, or when it is not host, moderator or
			// protected. A real row needs Hub.CanTarget. Without either, the list stays empty.
			if (!(p.Made != null ? Hosting || (!p.Host && !p.Mod && !p.Protected) : Hub.CanTarget(p.Actor, out _)))
				return ways;
			// Each way needs hosting or its own capability. Block also needs a valid Steam id, or
			// a made-up row, so there is an id to block.
			if (Hosting || Hub.May(Caps.Kick)) ways.Add("kick");
			if (Hosting || Hub.May(Caps.Ban)) ways.Add("ban");
			if ((Hosting || Hub.May(Caps.BlockList)) && (p.Made != null || Guard.Guard.IsSteamId(p.SteamId)))
				ways.Add("block");
			return ways;
		}

		private static void RemovePlayer(Person p, string how)
		{
			// Made-up rows stop here with a notice, so nothing leaves this client for them.
			if (p.Made != null) { StatusOverlay.ShowNotice(L.T("Demo: nothing was sent."), 3f); return; }   // the names in it are made up
			string error;
			// A null error reads as success and shows "Done."; otherwise the error text is passed
			// through L.Remote for the notice.
			Hub.Remove(p.Actor, how, 0, out error);
			StatusOverlay.ShowNotice(error != null ? L.Remote(error) : L.T("Done."), 5f);
		}

		private static string HealthText(Person p)
		{
			if (!p.Present) return "<color=#9a948c>" + L.T("loading") + "</color>";
			if (p.Dead) return "<color=#ff6154>" + L.T("Dead") + "</color>";
			// The colour comes from the health fraction: above 0.6 is green, above 0.3 orange,
			// otherwise red. For example, 45/100 = 0.45 is orange, and a MaxHp of 0 gives 0, which
			// is red.
			float f = p.MaxHp > 0 ? (float)p.Hp / p.MaxHp : 0f;
			string col = f > 0.6f ? "#73e673" : f > 0.3f ? "#ff8f1f" : "#ff6154";
			return $"<color={col}>{p.Hp}</color><color=#9a948c>/{p.MaxHp}</color>";
		}

		private static string Tags(Person p)
		{
			var t = new List<string>();
			// The DEV badge is only checked for real players other than you.
			if (!p.You && p.Made == null && DevBadge.Is(p.Actor)) t.Add("<color=#28ff3c>DEV</color>");
			if (p.Host) t.Add("<color=#ffd94a>" + L.T("HOST") + "</color>");
			else if (p.Mod) t.Add("<color=#5ed6ff>" + L.T("MOD") + "</color>");
			if (p.Protected) t.Add("<color=#73e673>" + L.T("PROTECTED") + "</color>");
			// The mod tag is shortened by PlayerInfo.ShortMod; it is shown only when a mod was
			// heard from that player.
			if (!string.IsNullOrEmpty(p.LateJoin)) t.Add("<color=#9a948c>" + PlayerInfo.ShortMod(p.LateJoin) + "</color>");
			if (p.GameTools) t.Add("<color=#9a948c>GT</color>");
			return string.Join("  ", t);
		}

		// ---- the toolbox ------------------------------------------------------

		// What is on for someone, keyed by the game's id for them when there is one.
		private static int PowerBits(Person p)
		{
			// Powers are looked up by the game id when there is one. Otherwise the local Steam id
			// is used for you and the player's own Steam id for everyone else.
			return AdminState.PowersOf(!string.IsNullOrEmpty(p.GameId) ? p.GameId
				: (p.You ? Hub.LocalSteamId : p.SteamId));
		}

		private static bool OwnGame(Person p)
		{
			// Others count as running this mod when AdminHub says so; made-up rows compare their
			// LateJoin text exactly. You always count.
			if (!p.You) return p.Made == null ? AdminHub.HasAdminFeatures(p.Actor) : p.LateJoin == "LateJoinPlus";
			return true;
		}

		private static void HomePage()
		{
			// Three columns of the same height: you, everyone, and the run.
			const float col = 318.66666f;
			// Each column is 318.67 wide, so three columns and two 14-unit gaps fill PW: 3 ×
			// 318.67 + 28 = 984.
			const float h = 200f;

			// ---- You, on the left
			Person me = Me();
			Rect self = Ui.Card(R(PX, PY, col, h), L.T("You"));
			if (me != null)
			{
				int bits = PowerBits(me);
				// Two chips per row: k % 2 picks the column and k / 2 the row, 46 units apart. hw
				// is half the card width less an 8-unit gap.
				float rowh = 40f * S; float hw = (self.width - 8 * S) / 2f; int k = 0;
				foreach ((int bit, string id, string label, string detail) in AdminState.Powers)
				{
					bool on = (bits & bit) != 0;
					if (Chip(new Rect(self.x + (k % 2) * (hw + 8 * S), self.y + (k / 2) * 46 * S, hw, rowh), L.T(label), on, "self:" + id))
						Request("power", AdminHub.LocalActor, id, on ? 0 : 1);
					k++;
				}
				float act = self.y + 100 * S;
				// One button that revives when you are dead and heals otherwise; the request
				// matches the label.
				if (Ui.Button(new Rect(self.x, act, hw, rowh), (me.Dead ? L.T("Revive") : L.T("Heal")).ToUpperInvariant(), Ui.Green, 14, false, true, "self:heal"))
					Request(me.Dead ? "revive" : "heal", AdminHub.LocalActor);
				if (Ui.Button(new Rect(self.x + hw + 8 * S, act, hw, rowh), L.T("Go to the truck").ToUpperInvariant(), Ui.Cyan, 14, false, true, "self:truck"))
					Request("truck", AdminHub.LocalActor);
			}

			// ---- Everyone, middle
			Rect all = Ui.Card(R(PX + col + Gap, PY, col, h), L.T("Everyone"));
			float btw = (all.width - 8 * S) / 2f;
			// Each entry holds the label, the colour and the action sent; the action name also
			// builds the spot key.
			var batch = new[]
			{
				(L.T("HEAL EVERYONE"), Ui.Green, "healall"),
				(L.T("REVIVE EVERYONE"), Ui.Green, "reviveall"),
				(L.T("Bring everyone here").ToUpperInvariant(), Ui.Cyan, "bringall"),
				(L.T("Everyone to the truck").ToUpperInvariant(), Ui.Cyan, "truckall"),
			};
			for (int i = 0; i < batch.Length; i++)
			{
				// Two buttons per row, rows 50 units apart; i = 3 lands in the second column of
				// the second row.
				Rect r = new Rect(all.x + (i % 2) * (btw + 8 * S), all.y + (i / 2) * 50 * S, btw, 42 * S);
				if (Ui.Button(r, batch[i].Item1, batch[i].Item2, 13, false, true, "everyone:" + batch[i].Item3))
					Request(batch[i].Item3);
			}
			// Only moderators see this line, because the host's batch actions have no such limit.
			if (!Hosting)
				Ui.Label(new Rect(all.x, all.y + 104 * S, all.width, 36 * S),
					Ui.Fit(L.T("Not on the host or other moderators."), 12f, all.width),
					12, Ui.Muted);

			// ---- Run, right: the money and this level's extraction.
			Rect run = Ui.Card(R(PX + (col + Gap) * 2, PY, col, h), L.T("Run"));
			int money = AdminRun.Money;
			// Shows the value the host just set until the game reports it, or for at most three
			// seconds.
			int moneyShown = Shown("money", money);
			Ui.Label(new Rect(run.x, run.y, 90 * S, 36 * S), "$" + moneyShown + "K", 18, Ui.Yellow);
			// For example, with 5 shown, -10 gives -5, which is clamped to 0; with 9950 shown,
			// +100 is clamped to 9999.
			int[] steps = { -10, 10, 100 };
			float mx = run.x + 92 * S, mw = (run.xMax - mx - 12 * S) / 3f;
			for (int i = 0; i < steps.Length; i++)
				if (Ui.Button(new Rect(mx + i * (mw + 6 * S), run.y, mw, 36 * S),
						(steps[i] > 0 ? "+" : "") + steps[i] + "K", Ui.Yellow, 13, false, true, "home-money" + steps[i]))
					SetMoney(Mathf.Clamp(moneyShown + steps[i], 0, 9999), moneyShown);
			if (Ui.Button(new Rect(run.x, run.y + 46 * S, run.width, 40 * S), L.T("Open the next extraction point").ToUpperInvariant(), Ui.Cyan, 13, false, true, "home-extract.open"))
				Request("extract.open");
			// The first press arms the action and relabels it "Sure?". Confirm returns true only
			// on a second press within four seconds.
			if (Ui.Button(new Rect(run.x, run.y + 94 * S, run.width, 40 * S),
					Sure("home-extract.done") ? L.T("Sure?").ToUpperInvariant() : L.T("Finish this extraction").ToUpperInvariant(),
					Ui.Orange, 13f, Sure("home-extract.done"), true, "home-extract.done") && Confirm("home-extract.done"))
				Request("extract.done");

			// ---- the rest of the width: pick here and it spawns. Enter spawns the
			// first match, so a find that has narrowed to one is one keystroke.
			const float bottom = 156f;
			float gridY = PY + h + Gap;
			// The quick-spawn grid gets what the top cards and the world card leave: 656 - 200 -
			// 28 - 156 = 272 units.
			float gridH = PH - h - 28 - bottom;
			Rect grid = Ui.Card(R(PX, gridY, PW, gridH), L.T("Quick spawn"));
			SpawnBar(new Rect(grid.x, grid.y, grid.width, 40 * S), quick: true);
			string finding = (Find ?? "").Trim();
			// With find text, every spawnable of the current kind is filtered. Without it, the
			// favourites are shown, followed by recent spawns that are not already favourites.
			var list = finding.Length > 0
				? Filter(AllSpawnables(SpawnKind), finding)
				: Favourites().Concat(Recent.Where(r => !IsFavourite(r))).ToList();
			if (list.Count == 0)
				Ui.Paragraph(new Rect(grid.x, grid.y + 52 * S, grid.width, 60 * S),
					finding.Length > 0
						? L.T("Nothing matches.")
						: L.T("Your favourites (★ on the Spawn page) and what you spawned last show here. Or just start typing to find anything."),
					Gap, Ui.Muted);
			// Home shows four columns from the first entry, with no paging; whatever doesn't fit
			// isn't drawn.
			Grid(new Rect(grid.x, grid.y + 50 * S, grid.width, grid.height - 50 * S), list, 4, 0, "quick");

			// ---- World, bottom: the switches, four per row
			Rect world = Ui.Card(R(PX, gridY + gridH + Gap, PW, bottom), L.T("World"));
			// Subtracting 24 leaves three 8-unit gaps between the four chips of a row.
			float ww = (world.width - 24 * S) / 4f;   // four per row
			int wk = 0;
			foreach ((int bit, string id, string label, string desc) in AdminState.World)
			{
				bool on = WorldOn(bit);
				if (Chip(new Rect(world.x + (wk % 4) * (ww + 8 * S), world.y + (wk / 4) * 48 * S, ww, 40 * S),
						L.T(label), on, "world:" + id))
					Request("world", 0, id, on ? 0 : 1);
				wk++;
			}
		}

		// A toggle pill, its text shrunk until it fits.
		private static bool Chip(Rect r, string label, bool on, string spot)
		{
			string lit = (on ? "● " : "○ ") + label;
			float sz = 13f;
			while (sz > 10.5f && Ui.Width(lit, sz, true) > r.width - 10 * S) sz -= 0.5f;
			return Ui.Button(r, lit, on ? Ui.Green : Ui.Muted, sz, on, true, spot);
		}

		// Which world switches are on, from the bridge's copy.
		private static bool WorldOn(int bit)
		{
			// WorldBits is a bitmask; each switch in AdminState.World owns one bit.
			return (AdminState.WorldBits & bit) != 0;
		}

		// Money as the host set it, held until the game shows it.
		private static void SetMoney(int value, int shown)
		{
			// Nothing is sent when the value hasn't changed. Otherwise the value is held for three
			// seconds so Shown displays it while the game catches up.
			if (value == shown) return;
			Held["money"] = (value, Time.unscaledTime + 3f);
			AdminHub.RequestSoon("money", "money", 0, "", value);
		}

		private static int _demoWorld = 8;
		private static readonly Dictionary<int, int> DemoPowers = new Dictionary<int, int>();
		private static readonly List<Spawnable> DemoFavourites = new List<Spawnable>();
		/// <summary>
		/// Puts the demo world switches and demo powers back to their starting values.
		/// </summary>
		internal static void ResetDemo() { _demoWorld = 8; DemoPowers.Clear(); DemoPowers[9003] = 8; }
		internal static int DemoPowersOf(int actor)
		{
			// Lazily sets up the demo on first use. A cleared dictionary is filled again here as
			// well.
			if (DemoPowers.Count == 0) ResetDemo();
			return DemoPowers.TryGetValue(actor, out int bits) ? bits : 0;
		}

		// A click on the demo page, answered here instead of sent.
		private static void DemoApply(string action, int target, string name, int n)
		{
			if (action == "world")
			{
				// FirstOrDefault on a tuple list gives a bit of 0 for an unknown name. ORing or
				// masking with 0 then leaves the demo state unchanged.
				int bit = AdminState.World.FirstOrDefault(w => w.Item2 == name).Item1;
				_demoWorld = n != 0 ? _demoWorld | bit : _demoWorld & ~bit;
				return;
			}
			if (action == "power")
			{
				int bit = AdminState.Powers.FirstOrDefault(w => w.Item2 == name).Item1;
				// Sets or clears one bit of the target's demo powers, starting from whatever
				// DemoPowersOf returns.
				int now = DemoPowersOf(target); DemoPowers[target] = n != 0 ? now | bit : now & ~bit; return;
			}
			// After clearing, an entry for actor 0 with no powers is stored, so the dictionary
			// isn't empty and DemoPowersOf doesn't seed it again.
			if (action == "alloff") { _demoWorld = 0; DemoPowers.Clear(); DemoPowers[0] = 0; }
		}

		// ---- doing something --------------------------------------------------

		// Two presses, four seconds apart, for the one-way doors. The menu redraws
		// every frame, so the arming has to live here and not in the click.
		private static bool Sure(string what)
			=> _confirm == what && Time.unscaledTime < _confirmUntil;

		private static bool Confirm(string what)
		{
			// A second press on the same armed key disarms it and returns true. Any other press
			// arms this key for four seconds and returns false.
			if (Sure(what)) { _confirm = null; return true; }
			_confirm = what;
			_confirmUntil = Time.unscaledTime + 4f;
			return false;
		}

		// "< 1 / 3 >" for the pages that are lists, because the menu is immediate
		// mode - a scroll position would have to survive every frame on its own.
		private static void Pager(Rect foot, ref int page, int count, int per, string id, bool narrow = false)
		{
			// Rounds the page count up. For example, 23 entries at 10 per page give 3 pages, and 0
			// entries still give 1, which hides the pager.
			int pages = Math.Max(1, (count + per - 1) / per);
			if (pages <= 1) return;
			float w = (narrow ? 80 : 110) * S, label = (narrow ? 100 : 120) * S;
			// Pager only moves the page by one. Each caller clamps the index against its list on
			// the next draw.
			if (Ui.Button(new Rect(foot.x, foot.y, w, foot.height), "< " + L.T("PREV"), Ui.Cyan, 13, false, page > 0, id + ":prev")) page--;
			Ui.Label(new Rect(foot.x + w, foot.y, label, foot.height),
				(page + 1) + " / " + pages, Gap, Ui.Muted, TextAnchor.MiddleCenter);
			if (Ui.Button(new Rect(foot.x + w + label, foot.y, w, foot.height), L.T("NEXT") + " >", Ui.Cyan, 13, false, page < pages - 1, id + ":next")) page++;
		}

		// ---- Lobby: a table of who is in the room ------------------------------

		// One row a person: name and tags, status, volume, and the removal buttons
		// in the last column. A click on the name opens them on the Players page.
		private static void LobbyPage()
		{
			List<Person> people = Everyone();
			int max = PhotonNetwork.CurrentRoom?.MaxPlayers ?? 0;
			// Only people with an avatar are counted as alive or dead; the rest count as loading.
			int alive = people.Count(p => p.Present && !p.Dead), dead = people.Count(p => p.Present && p.Dead);
			int loading = people.Count(p => !p.Present);
			Rect r = Ui.Card(R(PX, PY, PW, PH), L.T("Players") + "  " + people.Count + (max > 0 ? "/" + max : ""));
			Ui.Label(new Rect(r.x, r.y - 30 * S, r.width, 22 * S),
				"<color=#73e673>●</color> " + L.F("{0} alive", alive)
				+ "    <color=#ff6154>●</color> " + L.F("{0} dead", dead)
				+ "    <color=#9a948c>●</color> " + L.F("{0} loading", loading),
				13, Ui.Muted, TextAnchor.MiddleRight);

			// The columns are 36% for names, 13% for status, 22% for volume, and whatever is left
			// for removal, with small gaps between them.
			float nameW = r.width * 0.36f, statusX = r.x + nameW + 10 * S, statusW = r.width * 0.13f, volX = statusX + statusW + 10 * S;
			float volW = r.width * 0.22f, removeX = volX + volW + 16 * S;
			Ui.Label(new Rect(r.x + 10 * S, r.y, nameW, 22 * S), L.T("PLAYER"), 12, Ui.Muted);
			Ui.Label(new Rect(statusX, r.y, statusW, 22 * S), L.T("STATUS"), 12, Ui.Muted);
			Ui.Label(new Rect(volX, r.y, volW, 22 * S), L.T("VOLUME"), 12, Ui.Muted);
			Ui.Label(new Rect(removeX, r.y, r.xMax - removeX, 22 * S), L.T("REMOVE (CLICK TWICE)"), 12, Ui.Muted);

			// The page is clamped to the last full or partial page. For example, 23 people at 10
			// per page allow pages 0 to 2.
			_lobbyPage = Mathf.Clamp(_lobbyPage, 0, Math.Max(0, (people.Count - 1) / LobbyPerPage));
			float y = r.y + 26 * S;
			// Draws only this page's slice of people.
			for (int n = _lobbyPage * LobbyPerPage; n < people.Count && n < (_lobbyPage + 1) * LobbyPerPage; n++)
			{
				Person p = people[n];
				Rect row = new Rect(r.x, y, r.width, 46 * S);
				// Rows alternate between two faint tints, and the row under the mouse is brighter.
				Ui.Panel(row, new Color(1f, 1f, 1f, Ui.Hover(row) ? 0.07f : n % 2 == 0 ? 0.035f : 0.015f), null, 7f);
				Rect who = new Rect(r.x, y, nameW, row.height);
				// The name is trimmed to whatever the tags leave of its column.
				string tags = Tags(p);
				// Colour tags are stripped before the tags are measured, so markup doesn't eat
				// into the width left for the name.
				float nameSpace = nameW - 16 * S - (tags.Length > 0 ? Ui.Width(Regex.Replace(tags, "</?color[^>]*>", ""), 12f, false) + 10 * S : 0);
				Ui.Label(new Rect(r.x + 10 * S, y, nameSpace, row.height),
					Ui.Fit(p.Name, 16f, Mathf.Max(60f * S, nameSpace)), 16, p.You ? Ui.Yellow : Ui.Text);
				if (tags.Length > 0)
					Ui.Label(new Rect(r.x + 10 * S, y, nameW - Gap * S, row.height), tags, 12, Ui.Muted, TextAnchor.MiddleRight);
				// The row's name area is stored in Ui.Spots under "lobby:" plus the shown name.
				string key = "lobby:" + p.Name; Ui.Spots[key] = who;
				if (GUI.Button(who, GUIContent.none, GUIStyle.none) || Ui.FakeClick(who))
				{
					Ui.Click(); Ui.LastClicked = key;
					// Clicking a name selects that person (0 for you) and opens the Players page
					// on them.
					Selected = p.You ? 0 : p.Actor;
					Show(Page.Players);
				}
				Ui.Label(new Rect(statusX, y, statusW, row.height), "● " + HealthText(p), 15, Ui.Text);
				// A volume control is shown only for other players with a valid Steam id, or for
				// made-up rows.
				if (!p.You && (Guard.Guard.IsSteamId(p.SteamId) || p.Made != null))
					Volume(new Rect(volX, y + 9 * S, volW, 28 * S), p);
				RemoveButtons(new Rect(removeX, y + 8 * S, r.xMax - removeX - 6 * S, 30 * S), p, "");
				y += 50 * S;
			}
			Pager(new Rect(r.x, r.yMax - 40 * S, r.width, 40 * S), ref _lobbyPage, people.Count, LobbyPerPage, "lobby");
		}

		// One person's volume, 25% steps, 0-200%.
		private static void Volume(Rect r, Person p)
		{
			// Made-up rows show a fixed level that depends on their actor: 75% when the actor
			// number divides by 3, otherwise 100%.
			int now = p.Made != null ? (p.Actor % 3 == 0 ? 75 : 100) : PlayerVolume.Percent(p.SteamId);
			float st = r.height;
			int pick = -1;
			// nudge by 25%
			if (Ui.Button(new Rect(r.x, r.y, st, st), "<", Ui.Yellow, Gap, false, true, "vol-:" + p.Name)) pick = now - 25;
			if (Ui.Button(new Rect(r.xMax - st, r.y, st, st), ">", Ui.Yellow, Gap, false, true, "vol+:" + p.Name)) pick = now + 25;
			// the bar lights up while they are talking
			Rect bar = new Rect(r.x + st + 4 * S, r.y, r.width - 2 * st - 8 * S, st);
			float lvl = p.Made != null ? 0f : CallVoice.Level(p.Actor);
			// Above 0.06 the bar's border turns green to show that the player is talking.
			bool hearNow = lvl > 0.06f;
			Ui.Panel(bar, new Color(0.08f, 0.08f, 0.1f, 0.9f),
				hearNow ? Ui.Alpha(Ui.Green, 0.95f) : Ui.Alpha(Ui.Yellow, 0.5f),
				5f, hearNow ? 2f : 1f);
			float inner = 2 * S;
			// A level of 200% fills the whole bar, so 100% fills half of it, matching the white
			// mark drawn at 0.5.
			float ratio = Mathf.Clamp01(now / 200f);
			if (ratio > 0)
				Ui.Panel(new Rect(bar.x + inner, bar.y + inner, (bar.width - inner * 2) * ratio, bar.height - inner * 2),
					Ui.Alpha(Ui.Orange, 0.85f), radius: 4f);
			// the 100% mark
			Ui.Line(new Rect(bar.x + bar.width * 0.5f, bar.y + inner, Mathf.Max(1f, S), bar.height - inner * 2),
				new Color(1f, 1f, 1f, 0.3f));
			// and how loud they are right now, over the set level
			if (lvl > 0.01f)
				Ui.Panel(new Rect(bar.x + inner, bar.y + inner, (bar.width - inner * 2) * Mathf.Clamp01(lvl), bar.height - inner * 2),
					new Color(0.6f, 1f, 0.65f, 0.45f), radius: 4f);
			Ui.Label(bar, now + "%", 13, Ui.Text, TextAnchor.MiddleCenter, true);
			// a click on the bar sets the level there
			if (GUI.Button(bar, GUIContent.none, GUIStyle.none))
				{ pick = Mathf.RoundToInt(Mathf.Clamp01((Event.current.mousePosition.x - bar.x) / bar.width) * 8f) * 25; Ui.Click(); }
			// pick stays -1 when nothing was clicked. Made-up rows never set a volume.
			if (pick >= 0 && p.Made == null) PlayerVolume.Set(p.Actor, p.SteamId, Mathf.Clamp(pick, 0, 200) + "%");
		}

		// The removal buttons for one player, or a short note if there is no way to
		// remove them.
		private static void RemoveButtons(Rect r, Person p, string spotPrefix)
		{
			// There are no removal controls for yourself.
			if (p.You) return;
			List<string> ways = RemoveChoices(p);
			if (ways.Count == 0)
			{
				// With nothing allowed, the host is labelled HOST and anyone else "can't be
				// removed".
				Ui.Label(r, p.Host ? L.T("HOST") : L.T("can't be removed"), 13, Ui.Muted);
				return;
			}
			float gap = 6f * S;
			// Each button is at most 96 units wide, or a third of the row less two gaps, so kick,
			// ban and block always fit.
			float w = Mathf.Min(96f * S, (r.width - gap * 2) / 3f);
			float x = r.x;
			foreach (string how in ways)
			{
				string key = how + ":" + p.Actor;
				string label = Sure(key) ? L.T("Sure?")
					: how == "kick" ? L.T("Kick")
					: how == "ban" ? L.T("Ban")
					: L.T("Block");
				// Arming is keyed by action and actor, so arming a kick for one player leaves the
				// others alone. The spot key adds the prefix and the name.
				if (Ui.Button(new Rect(x, r.y, w, r.height), label.ToUpperInvariant(), how == "kick" ? Ui.Orange : Ui.Red, 13, Sure(key), true, spotPrefix + how + ":" + p.Name) && Confirm(key)) RemovePlayer(p, how);
				x += w + gap;
			}
		}

		// ---- Players: one person at a time -----------------------------------

		private static void PlayersPage()
		{
			List<Person> people = Everyone();
			// Get falls back to you when the selected actor has left.
			Person who = Get(Selected);

			float under = 320;
			// The picker pages its column: ten names a page, with arrows under the list.
			Rect list = Ui.Card(R(PX, PY, under, PH), L.T("Players"));
			// The picker keeps its own page, clamped like the Lobby's.
			_playersPage = Mathf.Clamp(_playersPage, 0, Math.Max(0, (people.Count - 1) / PlayersPerPage));
			float y = list.y;
			// A tint for moving over a row, the yellow edge only to show which one the panel is about.
			for (int n = _playersPage * PlayersPerPage; n < people.Count && n < (_playersPage + 1) * PlayersPerPage; n++)
			{ Person p = people[n];
				Rect r = new Rect(list.x, y, list.width, 44 * S);
				// The highlight compares actor numbers, so it follows the person even if their
				// name changes.
				bool sel = who != null && p.Actor == who.Actor;
				Ui.Panel(r, sel ? Ui.Alpha(Ui.Yellow, 0.16f) : new Color(1, 1, 1, Ui.Hover(r) ? 0.07f : 0.025f),
					sel ? (Color?)Ui.Alpha(Ui.Yellow, 0.6f) : null, 7f, 1f);
				float statusW = 76 * S;
				Ui.Label(new Rect(r.x + 10 * S, r.y, r.width - statusW - 20 * S, r.height),
					Ui.Fit(p.Name, 16f, r.width - statusW - 20f * S), 16, sel ? Ui.Yellow : Ui.Text);
				Ui.Label(new Rect(r.x, r.y, r.width - 10 * S, r.height), HealthText(p), Gap, Ui.Text, TextAnchor.MiddleRight);
				string key = "player:" + p.Name; Ui.Spots[key] = r;
				if (GUI.Button(r, GUIContent.none, GUIStyle.none) || Ui.FakeClick(r))
					{ Ui.Click(); Ui.LastClicked = key; Selected = p.You ? 0 : p.Actor; _confirm = null; }
				y += 48 * S; }
			Pager(new Rect(list.x, list.yMax - 36 * S, list.width, 36 * S), ref _playersPage, people.Count, PlayersPerPage, "players", narrow: true);

			float dx = PX + under + Gap, dw = PW - under - Gap;
			// The player list is always drawn; the detail cards only when someone is selected.
			if (who == null) return;

			// Two cards: the top is this person and what you can do to them; the
			// bottom is the powers on them.
			float top = 300;
			Rect head = Ui.Card(R(dx, PY, dw, top), who.Name);
			Ui.Label(new Rect(head.x, head.y - 30 * S, head.width, 22 * S),
				Tags(who) + "   " + HealthText(who), Gap, Ui.Muted, TextAnchor.MiddleRight);
			// With no avatar there are no body actions, and Powers draws nothing, but removal
			// stays available.
			if (!who.Present)
			{
				Ui.Paragraph(new Rect(head.x, head.y, head.width, 40 * S),
					L.T("No character right now (loading, or between levels)."), 15, Ui.Muted);
				// removal still works - it's about their connection, not their body
				RemoveButtons(new Rect(head.x, head.y + 50 * S, head.width, 40 * S), who, "act-");
			}
			else
			{
				Actions(head, who);
			}

			Powers(Ui.Card(R(dx, PY + top + Gap, dw, PH - top - Gap), L.T("Powers")), who);
		}

		// What can be done to this person, as buttons that say what they do.
		private static void Actions(Rect a, Person p)
		{
			string why;
			bool mayDisrupt = MayDisrupt(p, out why);
			// Your own requests are sent to AdminHub.LocalActor rather than to 0.
			int target = p.You ? AdminHub.LocalActor : p.Actor;

			var buttons = new List<(string label, Color colour, Action go, string spot)>();
			// The buttons are collected first and laid out afterwards, so whichever ones apply
			// pack tightly, three per row.
			buttons.Add(p.Dead
				? (L.T("Revive").ToUpperInvariant(), Ui.Green, () => Request("revive", target), "revive")
				: (L.T("Heal").ToUpperInvariant(), Ui.Green, () => Request("heal", target), "heal"));
			// Teleporting to yourself would go nowhere, so that button is not offered.
			if (!p.You)   // teleporting to yourself goes nowhere
				buttons.Add((L.T("Teleport to them").ToUpperInvariant(), Ui.Cyan, () => Request("goto", target), "goto"));
			if (mayDisrupt && !p.You) buttons.Add((L.T("Bring them here").ToUpperInvariant(), Ui.Cyan, () => Request("bring", target), "bring"));
			if (mayDisrupt) buttons.Add(((p.You ? L.T("Go to the truck") : L.T("Send to the truck")).ToUpperInvariant(),
				Ui.Cyan, () => Request("truck", target), "truck"));
			if (mayDisrupt && !p.Dead) buttons.Add((L.T("Knock over").ToUpperInvariant(), Ui.Orange, () => Request("tumble", target), "tumble"));
			buttons.Add((L.T("Give the crown").ToUpperInvariant(), Ui.Yellow, () => Request("crown", target), "crown"));
			// This button doesn't send anything: it sets SpawnAt to this person (0 for you) and
			// opens the Spawn page.
			if (!p.Dead) buttons.Add((L.T("Spawn at them").ToUpperInvariant(), Ui.Cyan, () => { SpawnAt = p.You ? 0 : p.Actor; Show(Page.Spawn); }, "spawnat"));   // the spawn page, with this body already the target
			if (mayDisrupt)
				buttons.Add((L.T("Upgrades").ToUpperInvariant() + "  >", Ui.Muted, () => Show(Page.Upgrades), "upgrades"));
			if (mayDisrupt && !p.Dead)
			{
				// Killing is keyed by the target actor and needs two presses, like removal.
				string key = "kill:" + target;
				buttons.Add((Sure(key) ? L.T("Sure?").ToUpperInvariant() : L.T("Kill").ToUpperInvariant(), Ui.Red, () => { if (Confirm(key)) Request("kill", target); }, "kill"));
			}
			// ---- removal, in the same strip --
			foreach (string how in RemoveChoices(p))
			{
				string key = how + ":" + p.Actor;
				string label = Sure(key) ? L.T("Sure?") : (how == "kick" ? L.T("Kick") : how == "ban" ? L.T("Ban") : L.T("Block"));
				// The removal buttons come from the same RemoveChoices and use the same how:actor
				// keys as the Lobby table, so arming on either page is shared.
				buttons.Add((label.ToUpperInvariant(), how == "kick" ? Ui.Orange : Ui.Red, () => { if (Confirm(key)) RemovePlayer(p, how); }, how));
			}

			float gap = 8f * S;
			float w = (a.width - gap * 2) / 3f, h = 42 * S;   // three a row
			for (int i = 0; i < buttons.Count; i++)
			{
				var (label, colour, go, spotName) = buttons[i];
				Rect r = new Rect(a.x + (i % 3) * (w + gap), a.y + (i / 3) * (h + gap), w, h);
				// The armed look is worked out here from the spot name, because the button tuple
				// only carries the label.
				bool armed = (spotName == "kill" && Sure($"kill:{target}")) || ((spotName == "kick" || spotName == "ban" || spotName == "block") && Sure(spotName + ":" + p.Actor));
				if (Ui.Button(r, label, colour, 13, armed, true, "act:" + spotName)) go();
			}

			if (!mayDisrupt && why != null)
			{
				// Moves past all button rows: (count + 2) / 3 rounds up. For example, 7 buttons
				// make 3 rows.
				float yy = a.y + ((buttons.Count + 2) / 3) * (h + gap);
				Ui.Paragraph(new Rect(a.x, yy, a.width, a.yMax - yy), L.T(why) + " " + L.T("Heal, revive, teleport to them and the crown still work."), 13, Ui.Muted);
			}
		}

		// The powers on them, one switch a row.
		private static void Powers(Rect c, Person p)
		{
			// With no avatar the Powers card is left empty.
			if (!p.Present) return;
			string why;
			if (!MayDisrupt(p, out why))
			{
				Ui.Paragraph(c, why != null ? L.T(why) : "", Gap, Ui.Muted);
				return;
			}
			int target = p.You ? AdminHub.LocalActor : p.Actor;
			// The first three powers need the mod on their game; the rest work on any.
			bool own = OwnGame(p);
			int bits = PowerBits(p);
			float y = c.y;
			foreach ((int bit, string id, string label, string detail) in AdminState.Powers)
			{
				if ((bit & 7) != 0 && !own) continue;
				bool on = (bits & bit) != 0;
				bool now = Ui.ToggleRow(new Rect(c.x, y, c.width, 52 * S), L.T(label), L.T(detail), on, id);
				// ToggleRow returns the row's new state, and a request is sent only when it
				// differs from the current one.
				if (now != on) Request("power", target, id, now ? 1 : 0);
				y += 58 * S;
			}
			if (!own)
				Ui.Paragraph(new Rect(c.x, y + 4 * S, c.width, c.yMax - y), L.T("God mode and Endless stamina need LateJoinPlus 1.2 on their game."), 13, Ui.Muted);
		}

		// ---- Upgrades: every level of one player, as sliders -------------------

		private static void UpgradesPage()
		{
			const int UpgradesPerPage = 14;
			// Only present players this client may disrupt can be chosen here, so the selection
			// can fall back to you.
			List<Person> people = Everyone().Where(x => x.Present && MayDisrupt(x, out _)).ToList();
			// Selected can be someone who has gone since; fall back to you.
			Person p = people.FirstOrDefault(x => Selected == 0 ? x.You : x.Actor == Selected) ??
			           people.FirstOrDefault(x => x.You);
			Rect r = Ui.Card(R(PX, PY, PW, PH), L.T("Upgrades") + (p != null ? ": " + p.Name : ""));
			if (p == null) { Ui.Paragraph(r, L.T("No character right now (loading, or between levels)."), 15, Ui.Muted); return; }
			int target = p.You ? AdminHub.LocalActor : p.Actor;

			// Prev and next wrap around. For example, from index 0 of 3, prev goes to index 2.
			int i = people.IndexOf(p);
			if (Ui.Button(new Rect(r.x, r.y, 100 * S, 38 * S), "< " + L.T("PREV"), Ui.Cyan, 13, false, people.Count > 1, "up-prev"))
			{ Person q = people[(i - 1 + people.Count) % people.Count]; Selected = q.You ? 0 : q.Actor; }
			Ui.Label(new Rect(r.x + 106 * S, r.y, 220 * S, 38 * S), Ui.Fit(p.Name, 17f, 220f * S), 17, Ui.Yellow, TextAnchor.MiddleCenter);
			if (Ui.Button(new Rect(r.x + 332 * S, r.y, 100 * S, 38 * S), L.T("NEXT") + " >", Ui.Cyan, 13, false, people.Count > 1, "up-next"))
			{ Person q = people[(i + 1) % people.Count]; Selected = q.You ? 0 : q.Actor; }

			// "Set all" sends one upgradeall request with the chosen level for this target.
			int[] jumps = { 0, 5, 10, 20, 30 };
			float jw = 52 * S, jx = r.xMax - jumps.Length * (jw + 6 * S) + 6 * S;
			Ui.Label(new Rect(jx - 130 * S, r.y, 124 * S, 38 * S), Ui.Fit(L.T("Set all"), Gap, 124f * S), Gap, Ui.Muted, TextAnchor.MiddleRight);
			foreach (int n in jumps)
			{ if (Ui.Button(new Rect(jx, r.y, jw, 38 * S), n.ToString(), Ui.Yellow, Gap, false, true, "upall:" + n)) Request("upgradeall", target, "", n); jx += jw + 6 * S; }

			// Upgrades other mods add are a list of their own, behind a toggle.
			var mods = AdminRun.ModUpgradeList();
			// When no mod upgrades remain, the toggle is forced off, so the built-in list is shown
			// again.
			if (mods.Count == 0) _modUpgrades = false;
			Ui.Label(new Rect(r.x, r.y + 46 * S, r.width - 220 * S, 26 * S), Ui.Fit(_modUpgrades
				? L.T("From other mods: they need that mod too.")
				: L.T("Set a level; it takes effect on them at once, as using an upgrade does. Works for players without mods."), 13, r.width - 220 * S),
				13, Ui.Muted);
			if (mods.Count > 0)
				if (Ui.Button(new Rect(r.xMax - 200 * S, r.y + 44 * S, 200 * S, 30 * S),
					_modUpgrades ? L.T("Upgrades").ToUpperInvariant() : L.T("Mod upgrades").ToUpperInvariant(), Ui.Muted, 13, false, true, "up-mods"))
					_modUpgrades = !_modUpgrades;

			// Keyed by whose level this is, the game's id for them when there is one.
			string steam = !string.IsNullOrEmpty(p.GameId) ? p.GameId : (p.You ? Hub.LocalSteamId : p.SteamId);
			LogUpgradesOnce(p, steam);

			var list = _modUpgrades
				? mods
				: AdminCatalog.Upgrades.Select(u => (u.Item1, L.T(u.Item2))).ToList();
			// Only the mod list is paged. The built-in list always starts at entry 0 and shows at
			// most 14.
			if (_modUpgrades) _modUpgradePage = Mathf.Clamp(_modUpgradePage, 0, Math.Max(0, (list.Count - 1) / UpgradesPerPage));
			int first = _modUpgrades ? _modUpgradePage * UpgradesPerPage : 0;

			// Two columns.
			float cw = (r.width - 12 * S) / 2f; float top = r.y + PY * S;
			for (int j = first; j < list.Count && j < first + UpgradesPerPage; j++)
			{
				int k = j - first;
				Rect slot = new Rect(r.x + (k % 2) * (cw + 12 * S), top + (k / 2) * 64 * S, cw, 56 * S);
				string id = list[j].Item1;
				string spot = "up:" + target + ":" + id;
				// Made-up rows show Health at 3 and every other upgrade at 0.
				int real = p.Made != null ? (id == "Health" ? 3 : 0) : AdminRun.UpgradeLevel(steam, id);
				int shown = Shown(spot, real);
				// ShownUpgrades mirrors what the built-in sliders display, including held values.
				// It is cleared whenever another id is shown.
				if (p.Made == null && !_modUpgrades)
				{
					if (ShownUpgradesFor != steam)
					{
						ShownUpgrades.Clear();
						ShownUpgradesFor = steam;
					}
					ShownUpgrades[id] = shown;
				}
				// The sliders run from 0 to 30. A change is held for three seconds under the
				// slot's key and sent with RequestSoon under that same key.
				int to = Mathf.RoundToInt(Ui.SliderRow(slot, list[j].Item2, shown, 0, 30, shown.ToString(), out _, "up:" + id));
				if (to != shown) { Held[spot] = (to, Time.unscaledTime + 3f); AdminHub.RequestSoon(spot, "upgrade", target, id, to); }
			}
			if (_modUpgrades)
				Pager(new Rect(r.x, r.yMax - 36 * S, r.width, 36 * S), ref _modUpgradePage, list.Count, UpgradesPerPage, "mods");
		}

		private static void LogUpgradesOnce(Person p, string steamId)
		{
			// Logs once per id and never for made-up rows; showing the same player again writes
			// nothing.
			if (p.Made != null || _upgradesLogged == steamId) return;
			_upgradesLogged = steamId;
			// Reads each built-in upgrade level straight from AdminRun, not through Shown, so held
			// values never appear in the log.
			string upgrades = string.Join(", ", AdminCatalog.Upgrades.Select(u => u.Item1 + " " + AdminRun.UpgradeLevel(steamId, u.Item1)));
			ModLog.Admin("Upgrades page for " + (p.You ? "you" : p.Name)
				+ " (game id " + (string.IsNullOrEmpty(p.GameId) ? "none, used " + steamId : "ok")
				+ (p.SteamId != p.GameId && !string.IsNullOrEmpty(p.GameId) ? ", differs from Photon's" : "")
				+ "): " + upgrades + ".");
		}

		// What a slider should show for a slot: what was chosen until the game has
		// caught up, for at most three seconds.
		private static int Shown(string slot, int real)
		{
			// A held value wins while it is unexpired and still differs from the real one. Once
			// they match or the time runs out, the entry is removed. For example, set 10 at t = 5
			// while the game still says 8: at t = 6 it shows 10, and after t = 8 it shows 8.
			if (Held.TryGetValue(slot, out var held))
			{
				if (Time.unscaledTime < held.until && held.value != real) return held.value;
				Held.Remove(slot);
			}
			return real;
		}

		// ---- Spawn ------------------------------------------------------------

		// What can be spawned, per kind, kept for three seconds.
		private static readonly Dictionary<string, (List<Spawnable> list, float at, bool big)> SpawnCache =
			new Dictionary<string, (List<Spawnable>, float, bool)>();

		private static List<Spawnable> AllSpawnables(string kind)
		{
			// Each kind's list is kept for three seconds, and then built again from AdminCatalog.
			if (SpawnCache.TryGetValue(kind, out var cached) && !cached.big &&
				Time.unscaledTime - cached.at < 3f)
				return cached.list;
			List<Spawnable> list = BuildSpawnables(kind);
			SpawnCache[kind] = (list, Time.unscaledTime, false);
			return list;
		}

		private static List<Spawnable> BuildSpawnables(string kind)
		{
			var all = new List<Spawnable>();
			foreach (string k in new[] { "item", "valuable", "enemy" })
			{
				// "all" takes every kind; any other value takes only the matching one.
				if (kind != "all" && kind != k) continue;   // every kind, or just the one asked for
				var entries = k == "item" ? AdminCatalog.Items()
					: k == "valuable" ? AdminCatalog.Valuables()
					: AdminCatalog.Enemies();
				all.AddRange(entries.Select(e => new Spawnable
				{
					Kind = k, Key = e.Key, Name = e.Name, Group = e.Group ?? "", Modded = e.Modded
				}));
			}
			return all;
		}

		/// <summary>
		/// The match is case-insensitive on the name, or on the translated group, so a group's name
		/// finds every member.
		/// </summary>
		private static List<Spawnable> Filter(List<Spawnable> list, string find)
		{
			// The group's own name too, so finding a group finds all of it.
			return list.Where(e => e.Name.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0 ||
				L.T(e.Group).IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
		}

		// The find box with the kind chips; on Home the count, where, and a button
		// to the Spawn page instead.
		private static void SpawnBar(Rect r, bool quick)
		{
			// Enter in the find field spawns the first entry the current text matches. The event
			// is used even when nothing matched, so Enter never reaches anything else.
			Event e = Event.current;
			// Enter in the find box: spawn what is first in the filtered list.
			if (GUI.GetNameOfFocusedControl() == FindField && e.type == EventType.KeyDown &&
				(e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
			{
				string first = (Find ?? "").Trim();
				Spawnable hit = first.Length > 0
					? Filter(AllSpawnables(SpawnKind), first).FirstOrDefault()
					: null;
				if (hit != null) SpawnNow(hit);
				e.Use();
			}

			float fieldW = quick ? 300 * S : 340 * S;
			string was = Find;
			// Any change to the text sends the Spawn page back to its first page.
			Find = Ui.Field(new Rect(r.x, r.y, fieldW, r.height), FindField, Find, L.T("Find (or just start typing)"));
			if (Find != was) _spawnPage = 0;
			float x = r.x + fieldW + 10 * S;

			if (quick)
			{
				x = CountChips(x, r);
				x = AtButton(x + 8 * S, r);
				if (Ui.Button(new Rect(r.xMax - 150 * S, r.y, 150 * S, r.height), L.T("All spawns").ToUpperInvariant() + " >", Ui.Muted, 13, false, true, "allspawns"))
					Show(Page.Spawn);
			}
			else
			{
				const float kw = 104;
				for (int n = 0; n < KindKeys.Length; n++)
				{
					string k = KindKeys[n];
					// Picking another kind clears the group and the page. A press on the kind
					// already picked does nothing.
					if (Ui.Button(new Rect(x, r.y, kw * S, r.height), L.T(KindNames[n]).ToUpperInvariant(), Ui.Cyan, 13, SpawnKind == k, true, "kind:" + k) && SpawnKind != k)
						{ SpawnKind = k; _group = ""; _spawnPage = 0; }
					x += (kw + 6) * S;
				}
			}
		}

		// How many to spawn, as buttons rather than a box to type in.
		private static float CountChips(float x, Rect r)
		{
			// Enemies offer up to 3; other kinds offer up to 10.
			int[] counts = SpawnKind == "enemy" ? new[] { 1, 2, 3 } : new[] { 1, 2, 3, 5, 10 };
			// A count left from another kind, such as 10 when switching to enemies, goes back to
			// 1.
			if (!counts.Contains(_spawnCount)) _spawnCount = 1;   // switching kind can leave a count that isn't offered
			Ui.Label(new Rect(x, r.y, 26 * S, r.height), "\u00D7", 16, Ui.Muted, TextAnchor.MiddleCenter);
			x += 26 * S;
			float w = 40 * S;
			foreach (int n in counts)
			{
				if (Ui.Button(new Rect(x, r.y, w, r.height), n.ToString(), Ui.Yellow, Gap, _spawnCount == n, true, "count:" + n)) _spawnCount = n;
				x += w + 4 * S;
			}
			return x;
		}

		// "At:" who the spawn goes to; a click moves on to the next living player.
		// Anyone who isn't there any more reads as you.
		private static float AtButton(float x, Rect r)
		{
			// Only living players with an avatar can be spawned at.
			List<Person> here = Everyone().Where(p => p.Present && !p.Dead).ToList();
			Person who = here.FirstOrDefault(p => SpawnAt == 0 ? p.You : p.Actor == SpawnAt);
			// An actor who has gone or died reads as you, and SpawnAt is reset to 0.
			if (who == null)
			{
				SpawnAt = 0;
				who = here.FirstOrDefault(p => p.You);
			}
			string label = who == null || who.You ? L.T("You") : who.Name;
			float w = 190 * S;
			if (Ui.Button(new Rect(x, r.y, w, r.height), L.T("At") + ": " + label + "  \u25B8", who == null || who.You ? Ui.Muted : Ui.Orange, 13, SpawnAt != 0, true, "spawnat") && here.Count > 0)
			{
				// Each press moves to the next living player and wraps. With no current one, at =
				// -1, so the first in the list is picked.
				int at = who != null ? here.IndexOf(who) : -1;
				Person next = here[(at + 1) % here.Count];
				SpawnAt = next.You ? 0 : next.Actor;
			}
			return x + w;
		}

		private static void SpawnPage()
		{
			const float topH = 152;
			Rect card = Ui.Card(R(PX, PY, PW, topH), L.T("Spawn"));
			SpawnBar(new Rect(card.x, card.y, card.width, 40 * S), quick: false);

			// The count, where, and whether to close, on the second row.
			float rowY = card.y + 50 * S;
			// The row is chained: CountChips returns the x after its chips, AtButton the x after
			// its button, and the close chip follows with a 10-unit gap.
			float nx = AtButton(CountChips(card.x, new Rect(card.x, rowY, 0, 40 * S)) + 10 * S, new Rect(card.x, rowY, 0, 40 * S)) + 10 * S;
			if (Chip(new Rect(nx, rowY, 210 * S, 40 * S), L.T("Close after spawning"), CloseAfterSpawn, "closeafter")) CloseAfterSpawn = !CloseAfterSpawn;
			// Removing every enemy is offered only while enemies can be listed, and it needs two
			// presses.
			if (SpawnKind == "enemy" || SpawnKind == "all")
				if (Ui.Button(new Rect(card.xMax - 200 * S, rowY, 200 * S, 40 * S), Sure("despawn") ? L.T("Sure?").ToUpperInvariant() : L.T("Remove all enemies").ToUpperInvariant(), Ui.Orange, 13f, Sure("despawn"), true, "despawn") && Confirm("despawn"))
					Request("despawn");

			Rect grid = Ui.Card(R(PX, PY + topH + Gap, PW, PH - topH - Gap), null);

			List<Spawnable> all = AllSpawnables(SpawnKind);
			string find = (Find ?? "").Trim();
			float areaTop = grid.y;

			// The groups of what is showing, one tab each.
			if (SpawnKind != "all")
			{
				// Tabs are the distinct, non-empty groups of this kind, in list order, after an
				// "All" tab for the empty group.
				var groups = all.Select(e => e.Group).Where(g => g.Length > 0).Distinct().ToList();
				float gx = grid.x;
				foreach (string g in new[] { "" }.Concat(groups))
				{
					string tab = g.Length == 0 ? L.T("All").ToUpperInvariant() : L.T(g);
					float gw = Ui.Width(tab, 13f, true) + 24 * S;
					// Tabs stop at the first one that doesn't fit, and the ones after it aren't
					// drawn.
					if (gx + gw > grid.xMax) break;
					if (Ui.Button(new Rect(gx, areaTop, gw, 30 * S), tab, Ui.Muted, 13, _group == g, true, "group:" + g)) { _group = g; _spawnPage = 0; }
					gx += gw + 6 * S;
				}
				areaTop += 40 * S;
			}
			else _group = "";

			List<Spawnable> list = all;
			if (_group.Length > 0) list = list.Where(e => e.Group == _group).ToList();
			if (find.Length > 0) list = Filter(list, find);
			// Favourites first
			list = list.Where(IsFavourite).Concat(list.Where(e => !IsFavourite(e))).ToList();
			// Counts every match, not just what fits on this page.
			SpawnShown = list.Count;
			if (list.Count == 0)
				Ui.Label(new Rect(grid.x, areaTop, grid.width, 30 * S),
					find.Length > 0 ? L.T("Nothing matches.") : L.T("Nothing here right now (enemies are listed in a level)."),
					15, Ui.Muted);

			float gridH = grid.yMax - 46 * S - areaTop;
			// paged: four columns, as many rows as fit
			int per = Mathf.Max(1, Mathf.FloorToInt(gridH / (42 * S))) * 4;
			// Clamped against the filtered list, so a narrower find never leaves the page past the
			// end.
			_spawnPage = Mathf.Clamp(_spawnPage, 0, Math.Max(0, (list.Count - 1) / per));
			Grid(new Rect(grid.x, areaTop, grid.width, gridH), list, 4, _spawnPage * per, "spawn", stars: true);
			Rect foot = new Rect(grid.x, grid.yMax - 36 * S, grid.width, 36 * S);
			Pager(foot, ref _spawnPage, list.Count, per, "spawn");
			// When any listed entry comes from another mod, the note warns about that instead of
			// giving the usual hint, and it turns orange.
			string note = list.Any(e => e.Modded)
				? L.T("MOD = from another mod: everyone needs that mod to see it")
				: L.T("Enter spawns the first one found · ★ keeps it at the top and on Home");
			Ui.Label(new Rect(foot.x + 340 * S, foot.y, foot.width - 340 * S, foot.height),
				Ui.Fit(note, 12f, foot.width - 340f * S), 12,
				list.Any(e => e.Modded) ? Ui.Orange : Ui.Muted, TextAnchor.MiddleRight);
		}

		// `stars` puts a ★ in each tile's corner that favourites it instead - a
		// different click. Without it, favourites just show a small star.
		private static void Grid(Rect area, List<Spawnable> list, int cols, int first, string id, bool stars = false)
		{
			float gap = 8 * S;
			float h = 42 * S, w = (area.width - (cols - 1) * gap) / cols;
			// as many rows as fit
			int perRow = Mathf.Max(1, Mathf.FloorToInt((area.height + 4f * S) / h));
			for (int n = first; n < list.Count && n < first + perRow * cols; n++)
			{
				int j = n - first;
				Spawnable e = list[n];
				// The tile is 6 units shorter than its row step, which leaves the gap between
				// rows.
				Rect r = new Rect(area.x + (j % cols) * (w + gap), area.y + (j / cols) * h, w, h - 6 * S);
				bool fav = IsFavourite(e);
				// The star sits in its own corner, off the card's own click.
				Rect star = new Rect(r.x + 4 * S, r.y, 28 * S, r.height);
				// the star's corner is the favourite button's, so the label starts clear of it
				Rect card = stars ? new Rect(r.x + 32 * S, r.y, r.width - 32 * S, r.height) : r;
				bool hot = Ui.Hover(card);
				Color kind = e.Kind == "enemy" ? Ui.Red : e.Kind == "valuable" ? Ui.Yellow : Ui.Cyan;
				Ui.Panel(r, new Color(1, 1, 1, hot ? 0.08f : 0.03f), hot ? (Color?)Ui.Alpha(kind, 0.75f) : null, 6f, 1f);
				Ui.Panel(new Rect(r.x, r.y + 6 * S, 3 * S, r.height - 12 * S), Ui.Alpha(kind, 0.8f), radius: 1.5f);

				// the group, or MOD for what another mod adds
				string tag = e.Modded ? "MOD" : (e.Group.Length > 0 ? L.T(e.Group) : "");
				float tagW = tag.Length > 0 ? Mathf.Min(Ui.Width(tag, 11f, false) + 8 * S, card.width * 0.4f) : 0;
				// With stars, the name starts just inside the click area. Otherwise it leaves room
				// for the small favourite star, or a 12-unit margin.
				float namex = stars ? card.x + 4 * S : r.x + (!stars && fav ? 26 * S : 12 * S);
				if (!stars && fav)
					Ui.Label(new Rect(r.x + 8 * S, r.y, 18 * S, r.height), "★", 13, Ui.Yellow);
				Ui.Label(new Rect(namex, r.y, card.xMax - tagW - 8 * S - namex, r.height),
					Ui.Fit(e.Name, Gap, card.xMax - tagW - 8f * S - namex), Gap, hot ? kind : Ui.Text);
				if (tagW > 0) Ui.Label(new Rect(card.x, r.y, card.width - 8 * S, r.height),
					Ui.Fit(tag, 11, tagW), 11, e.Modded ? Ui.Orange : Ui.Muted, TextAnchor.MiddleRight);

				string key = id + ":" + e.Key; Ui.Spots[key] = card;
				// A click on the tile spawns it. With stars on, the star's corner is outside this
				// area and only toggles the favourite.
				if (GUI.Button(card, GUIContent.none, GUIStyle.none) || Ui.FakeClick(card))
					{ Ui.Click(); Ui.LastClicked = key; SpawnNow(e); }
				if (stars)
				{
					Ui.Label(star, fav ? "★" : "☆", 16, fav ? Ui.Yellow : Ui.Alpha(Ui.Muted, Ui.Hover(star) ? 1f : 0.6f), TextAnchor.MiddleCenter);
					string sk = "star:" + e.Key; Ui.Spots[sk] = star;
					if (GUI.Button(star, GUIContent.none, GUIStyle.none) || Ui.FakeClick(star))
					{ Ui.Click(); Ui.LastClicked = sk; SetFavourite(e, !fav); }
				}
			}
		}

		/// <summary>
		/// Sends the spawn for SpawnAt as "kind:key" with the current count. It then moves the
		/// entry to the front of Recent, cuts Recent to 16, and closes the panel if that option is
		/// on.
		/// </summary>
		private static void SpawnNow(Spawnable e) { Request("spawn", SpawnAt, e.Kind + ":" + e.Key, _spawnCount); Recent.RemoveAll(r => r.Kind == e.Kind && r.Key == e.Key); Recent.Insert(0, e); if (Recent.Count > 16) Recent.RemoveRange(16, Recent.Count - 16); if (CloseAfterSpawn) Close(); }

		// ---- Favourites, kept in `config/` next to the rest of this mod's state -

		private static string FavouritesFile =>
			System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "LateJoinPlus-admin-favourites.txt");

		private static List<Spawnable> _favourites;
		private static List<Spawnable> FavouriteList()
		{
			// The file is read once, on the first use. Each line is "kind:key|name|group". A line
			// without a ':' after its first character, or without a '|', is skipped, and a read
			// error leaves whatever was loaded so far.
			if (_favourites == null)
			{
				_favourites = new List<Spawnable>();
				try
				{
					if (System.IO.File.Exists(FavouritesFile))
						foreach (string line in System.IO.File.ReadAllLines(FavouritesFile))
						{
							string[] part = line.Split('|');
							int at = part[0].IndexOf(':');
							if (part.Length >= 2 && at > 0)
								_favourites.Add(new Spawnable
								{
									Kind = part[0].Substring(0, at), Key = part[0].Substring(at + 1),
									Name = part[1], Group = part.Length > 2 ? part[2] : ""
								});
						}
				}
				catch (Exception e) { Log.Debug("Admin favourites: " + e.Message); }
			}
			return _favourites;
		}

		// Only those of the kind being shown; under 'all', every one.
		private static List<Spawnable> Favourites()
			=> FavouriteList().Where(f => SpawnKind == "all" || f.Kind == SpawnKind).ToList();

		internal static bool IsFavourite(Spawnable e)
			=> FavouriteList().Any(f => f.Kind == e.Kind && f.Key == e.Key);

		internal static bool IsFavourite(string kind, string key)
			=> FavouriteList().Any(f => f.Kind == kind && f.Key == key);

		private static void SetFavourite(Spawnable e, bool on)
		{
			List<Spawnable> list = FavouriteList();
			// Any existing entry is removed first, so favouriting twice never duplicates it; a new
			// favourite goes to the end.
			list.RemoveAll(f => f.Kind == e.Kind && f.Key == e.Key);
			if (on) list.Add(e);
			try
			{
				// The whole file is rewritten on each change. A '|' in a name or group becomes a
				// space, so the line splits back into the same fields.
				System.IO.File.WriteAllLines(FavouritesFile, list.Select(f =>
					f.Kind + ":" + f.Key + "|" + f.Name.Replace("|", " ") + "|" + f.Group.Replace("|", " ")));
			}
			catch (Exception ex) { Log.Debug("Admin favourites: " + ex.Message); }
		}

		// ---- Run --------------------------------------------------------------

		private static void RunPage()
		{
			float actW = 440;
			Rect act = Ui.Card(R(PX, PY, actW, PH), L.T("Run"));
			float ry = act.y;

			int money = AdminRun.Money;
			int moneyShown = Shown("money", money);
			// The slider and the step buttons both start from the shown value. A step press this
			// frame replaces the slider's value before SetMoney.
			int rm = Mathf.RoundToInt(Ui.SliderRow(new Rect(act.x, ry, act.width, 56 * S), L.T("Money") + " ($K)",
				moneyShown, 0, 9999, "$" + moneyShown + "K", out _, "money"));
			ry += 62 * S;
			int[] steps = { -100, -10, 10, 100 };
			float bw = (act.width - 18 * S) / 4f;
			for (int n = 0; n < steps.Length; n++)
				if (Ui.Button(new Rect(act.x + n * (bw + 6 * S), ry, bw, 32 * S),
						(steps[n] > 0 ? "+" : "") + steps[n] + "K", Ui.Yellow, 13, false, true, "money" + steps[n]))
					rm = Mathf.Clamp(moneyShown + steps[n], 0, 9999);
			SetMoney(rm, moneyShown);
			ry += 46 * S;

			// The level number, shown from the next level on.
			int num = AdminRun.LevelNumber;
			// The level number is held for three seconds like money, and sent with RequestSoon
			// under the same key it is held under.
			int showNum = Shown("levelnum", num);
			int cl = Mathf.RoundToInt(Ui.SliderRow(new Rect(act.x, ry, act.width, 56 * S),
				L.T("Level number"), showNum, 1, 99, showNum.ToString(), out _, "levelnum"));
			if (cl != showNum)
			{
				Held["levelnum"] = (cl, Time.unscaledTime + 3f);
				AdminHub.RequestSoon("levelnum", "levelnum", 0, "", cl);
			}
			ry += 58 * S;
			Ui.Label(new Rect(act.x, ry, act.width, 20 * S),
				Ui.Fit(L.T("Shown from the next level on."), 12f, act.width), 12, Ui.Muted);
			ry += 34 * S;

			Ui.Label(new Rect(act.x, ry, act.width, 22 * S), L.T("Extraction").ToUpperInvariant(), 13, Ui.Muted);
			ry += 26 * S;
			if (Ui.Button(new Rect(act.x, ry, act.width, 42 * S), L.T("Open the next extraction point").ToUpperInvariant(), Ui.Cyan, 13, false, true, "extract.open"))
				Request("extract.open");
			ry += 50 * S;
			if (Ui.Button(new Rect(act.x, ry, act.width, 42 * S),
					Sure("extract.done") ? L.T("Sure?").ToUpperInvariant() : L.T("Finish this extraction").ToUpperInvariant(),
					Ui.Orange, 13f, Sure("extract.done"), true, "extract.done") && Confirm("extract.done"))
				Request("extract.done");
			ry += 50 * S;
			// Going to the shop also needs two presses.
			if (Ui.Button(new Rect(act.x, ry, act.width, 42 * S),
					Sure("shop") ? L.T("Sure?").ToUpperInvariant() : L.T("The shop").ToUpperInvariant(),
					Ui.Cyan, 13f, Sure("shop"), true, "shop") && Confirm("shop"))
				Request("shop");

			Rect tgt = Ui.Card(R(PX + actW + Gap, PY, PW - actW - Gap, PH), L.T("Change level"));
			Ui.Paragraph(new Rect(tgt.x, tgt.y, tgt.width, 40 * S),
				L.T("Everyone goes there now; this level ends without its extraction."), 13, Ui.Muted);
			List<AdminCatalog.Entry> levels = AdminCatalog.Levels();
			// The level list is paged like the Lobby, clamped against the catalog's current count.
			_levelPage = Mathf.Clamp(_levelPage, 0, Math.Max(0, (levels.Count - 1) / LevelsPerPage));
			float ly = tgt.y + 42 * S;
			for (int n = _levelPage * LevelsPerPage; n < levels.Count && n < (_levelPage + 1) * LevelsPerPage; n++)
			{
				AdminCatalog.Entry l = levels[n];
				string key = "level:" + l.Key;
				if (Ui.Button(new Rect(tgt.x, ly, tgt.width, 40 * S),
						Sure(key) ? L.F("Go to {0}?", l.Name) : l.Name,
						Sure(key) ? Ui.Orange : Ui.Text, Gap, Sure(key), true, key))
					{ if (Confirm(key)) Request("level", 0, l.Key); }
				ly += 46 * S;
			}
			Pager(new Rect(tgt.x, tgt.yMax - 36 * S, tgt.width, 36 * S), ref _levelPage, levels.Count, LevelsPerPage, "levels", narrow: true);
		}

		// ---- World ------------------------------------------------------------

		// Two columns of the switches.
		private static void WorldPage()
		{
			Rect r = Ui.Card(R(PX, PY, PW, PH), L.T("World"));
			Ui.Label(new Rect(r.x, r.y, r.width, 24 * S), Ui.Fit(L.T("For everyone in the lobby, players without mods too, until the lobby closes."), Gap, r.width), Gap, Ui.Muted);
			float cw = (r.width - 12 * S) / 2f, top = r.y + 34 * S;
			int k = 0;
			foreach ((int bit, string id, string label, string desc) in AdminState.World)
			{
				bool on = WorldOn(bit);
				// The switches are laid out two per row, 64 units apart; each change sends one
				// world request with the new state.
				bool now = Ui.ToggleRow(new Rect(r.x + (k % 2) * (cw + 12 * S), top + (k / 2) * 64 * S, cw, 56 * S), L.T(label), L.T(desc), on, id);
				if (now != on) Request("world", 0, id, now ? 1 : 0);
				k++;
			}
			// Moves below all the rows, counted by rounding up: 7 switches take 4 rows.
			float bottom = top + ((k + 1) / 2) * 64 * S + 8 * S;
			if (Ui.Button(new Rect(r.x, bottom, 420 * S, 44 * S), L.T("Turn every switch and power off").ToUpperInvariant(), Ui.Muted, Gap, false, true, "alloff"))
				Request("alloff");
		}

		private static void Request(string action, int target = 0, string name = "", int n = 0)
		{
			// Every action on this panel passes through here to AdminHub.Request with the same
			// four arguments.
			AdminHub.Request(action, target, name, n);
		}

		// ---- demo stock -------------------------------------------------------

		// Made-up spawnables for the demo pages.
		private static List<AdminCatalog.Entry> DemoSpawns(string kind)
		{
			// The demo names and groups are fixed lists, one set per kind.
			string[] names = kind == "item"
				? new[] { "Grenade", "Shock grenade", "Duct taped grenade", "Health pack (small)", "Health pack (medium)", "Health pack (large)", "Tranq gun", "Handgun", "Shotgun", "Baseball bat", "Frying pan", "Sledge hammer", "Sword", "Inflatable hammer", "Feather drone", "Indestructible drone", "Roll drone", "Zero gravity drone", "Battery drone", "Cart (small)", "Cart (medium)", "Pocket cart", "Valuable tracker", "Extraction tracker", "Rubber duck", "Explosive mine", "Shockwave mine", "Stun mine", "Power crystal", "Upgrade: health", "Upgrade: stamina", "Upgrade: strength" }
				: kind == "valuable"
					? new[] { "Diamond", "Emerald bracelet", "Goblet", "Ocarina", "Pocket watch", "Uranium mug", "Crown", "Doll", "Frog", "Globe", "Music box", "Toy monkey", "Gramophone", "Painting", "Television", "Vase", "Big clock", "Grandfather clock", "Harp", "Piano", "Animal crate", "Server rack" }
					: new[] { "Gnome", "Apex predator", "Shadow child", "Spewer", "Rugrat", "Animal", "Upscream", "Hidden", "Chef", "Bowtie", "Mentalist", "Banger", "Headman", "Robe", "Huntsman", "Reaper", "Clown", "Trudge" };
			string[] groups = kind == "item"
				? new[] { "Grenade", "Health pack", "Gun", "Melee", "Drone", "Cart", "Tracker", "Mine" }
				: kind == "valuable"
					? new[] { "Tiny", "Small", "Medium", "Big", "Tall" }
					: new[] { "Easy", "Medium", "Hard" };
			// Groups are handed out in proportion to position: groups[i × groups / names]. For
			// example, 32 items and 8 groups give i / 4, four names per group. Items 5 and 12 are
			// marked as modded.
			return names.Select((n, i) => new AdminCatalog.Entry
			{
				Key = "demo-" + kind + "-" + i, Name = n, Group = groups[i * groups.Length / names.Length],
				Modded = kind == "item" && (i == 5 || i == 12)
			}).ToList();
		}

		// Made-up levels for the demo's Run page.
		private static List<AdminCatalog.Entry> DemoLevels()
		{
			// The demo levels get keys "demo-level-" plus their index, and no group.
			return new[] { "Headman Manor", "Swiftbroom Academy", "McJannek Station", "Museum of Human Art", "Arctic Base", "Wizard Tower", "Deep Cave", "Old Hospital", "Sunken Ship", "Mall After Hours", "Clown Factory", "Ice Rink" }
				.Select((n, i) => new AdminCatalog.Entry { Key = "demo-level-" + i, Name = n, Group = "" })
				.ToList();
		}

		/// <summary>
		/// Kind is "item", "valuable" or "enemy". Kind and Key together identify an entry in
		/// favourites, Recent and spawn requests, and Name and Group are shown.
		/// </summary>
		internal sealed class Spawnable
		{
			internal string Kind;
			internal string Key;
			internal string Name;
			internal string Group;
			internal bool Modded;
		}

		/// <summary>
		/// The sidebar's order comes from the Pages array; this enum's order is not used for it.
		/// </summary>
		internal enum Page
		{
			Home,
			Lobby,
			Players,
			Upgrades,
			Spawn,
			Run,
			World,
		}
	}
}
