using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Lobby;
using LateJoinPlus.Menu;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LateJoinPlus.Moderation {
    /// <summary>A phone between runs. Screen and buttons only — the call engine it talks to is untouched.</summary>
    internal static partial class CallPhone {

        private static bool _pinnedTop;
        private static bool _threadToEnd;
        private const float W = 300f;
        private const float H = 600f;
        /// <summary>How much bigger the large size is — how many more pixels for every one on the screen.</summary>
        internal const float LargeScale = 1.2f;
        private const float Margin = 22f;
        private const float SlideSeconds = 0.16f;
        private const int MostMissed = 10;

        private static float _openedAt;
        /// <summary>The dangerous button waiting on its second press.</summary>
        private static string _sure;
        private static float _sureUntil;
        /// <summary>The highlighted spot under a controller or WASD. The side one's too.</summary>
        private static string _selected;
        private static string _press;
        private static int _nudge;
        private static bool _reveal;
        /// <summary>Opened by a ring — keys only until the phone key is pressed for real.</summary>
        private static bool _auto;
        /// <summary>The ring seen — so a not-answered one doesn't pop it again.</summary>
        private static int _ringSeen;
        private static string _closedRoom;
        private const float PingSampleEvery = 1f;
        private const float PingShowEvery = 2f;
        private const int PingSamplesKept = 5;
        private static float _nextPingSample;
        private static float _nextPingShow;
        private static int _shownPing;
        private static int _shownBars;
        private static float _nextSlotsLook;
        private static string _statusClock;
        private static GUIStyle _statusClockStyle;
        private static Rect _statusClockInk;
        private static Vector2 _statusClockBox;
        private const bool Mocking = false;
        private static Action _phoneAdminPending;
        private static int _adminViewActor;
        private static List<AdminPanel.Person> _phoneAdminPeople;
        private static int _adminRoster;
        private static float _adminPeopleNext;
        private static int _adminCaps;
        private static AdminTab _adminViewTab;
        private static bool _adminViewOpen;
        private static bool _adminViewMay;
        private const int HubCols = 3;
        private static int _hubAt;
        private const string TypeField = "phone:typefield";
        private static bool _focusType;
        private static bool _unfocusType;
        private static bool _texting;
        private static Texts.Message _newLine;
        private static bool _quickRaised;
        private static int _adminPick;
        private const float BannerSeconds = 3.5f;
        private static int _callSeen;
        private static float _callSince;
        private static int _page;
        private static int _pageDir;
        private static Tab[] _apps;
        private static int _homeAt;
        private const int DockCount = 4;
        private static CultureInfo _dateCulture;
        private static string _dateCode;
        private static Texture2D _disc;
        private static float _awayAge;
        private static BannerItem _awayHead;
        private static int? _notificationTimePending;
        private static bool _awayVisible;
        internal static string PluginId;
        private static string _pluginFocus;
        private static string _pluginSubmit;
        private static bool _pluginFocusPending;

        /// <summary>A pad press, with Action held back while a ring opened it.</summary>
        private static bool Press(Pad pad) =>
            (!_auto || pad != Pad.Action) && PhoneKeys.Pressed(pad, !_auto && PhoneKeys.Wasd);

        /// <summary>
        /// OK also takes Action, except in ring mode.
        /// </summary>
        private static bool PressOk => Press(Pad.Ok) || (!_auto && Press(Pad.Action));

        internal static int Unseen { get; private set; }

        /// <summary>
        /// The lobby menu always uses the mouse, whatever the setting.
        /// </summary>
        internal static bool UsingMouse =>
            ((ModConfig.PhoneUsesMouse?.Value ?? false) && !_auto) || SemiFunc.RunIsLobbyMenu();

        internal static bool IsOpen { get; private set; }
        internal static bool ShowsRing => IsOpen && Current == Tab.Calls;
        internal static string Selected => _selected;
        internal static int Scroll { get; private set; }
        internal static Rect Body { get; private set; }

        private static bool Down(KeyCode key) => key != KeyCode.None && Input.GetKeyDown(key);

        /// <summary>Someone else's text box, the admin page's or the chat has the keys.</summary>
        private static bool Typing() {
            var chat = ChatManager.instance;
            // For 0.3 s after the phone's own typing hold, an active text input isn't counted as
            // another box. This keeps the phone's hold from reading as someone else typing and
            // closing the phone.
            var otherInput = !_texting && Time.unscaledTime - _textHeldAt >= 0.3f && !SemiFunc.NoTextInputsActive();
            return otherInput || AdminPanel.Typing || (chat != null && chat.StateIsActive());
        }

        private static void HoldForTyping() {
            _textHeldAt = Time.unscaledTime;
            var input = InputManager.instance;
            if (input != null) {
                // These short 0.2 s holds are renewed every frame from Tick. They lapse by
                // themselves once Tick stops renewing them.
                input.DisableMovement(0.2f);
                input.DisableControlsExcept(0.2f, NothingWorks);
            }
            if (MenuManager.instance != null) MenuManager.instance.TextInputActive();
        }

        internal static void Open() => Open(false);

        /// <summary>Opens it — straight on the calls when a ring brought it up, else where it was left if that's still there.</summary>
        internal static void Open(bool forRing)
        {
            // Opening an open phone does nothing, so the saved screen and hold aren't reset.
            if (IsOpen) return;
            IsOpen = true;
            _openedAt = Time.unscaledTime;
            if (forRing) {
                Current = Tab.Calls;
                Scroll = 0;
            } else if (!LeftScreenStillThere()) {
                Current = Tab.Home;
                ThreadOpen = 0;
                _adminPick = 0;
                Scroll = 0;
            } else if (Current == Tab.Messages && ThreadOpen != 0) {
                _threadToEnd = true;
            }
            _sure = null;
            _auto = forRing;
            _selected = null;
            _press = null;
            _nudge = 0;
            Ui.Click();
            Hold();
            ModLog.Menu("Call phone opened.");
        }

        /// <summary>Whether the screen it was closed on still makes sense in this room.</summary>
        private static bool LeftScreenStillThere() {
            // A different room, or none, always starts at home.
            if (_closedRoom == null || _closedRoom != PhotonNetwork.CurrentRoom?.Name) return false;
            if (Current == Tab.Plugin && PhoneApps.Find(PluginId) == null) return false;
            if (Current == Tab.AdminCtrl) {
                if (!StaffApp) return false;
                // If the picked player has left, the pick is cleared but the admin tab stays.
                if (_adminPick != 0 && PhotonNetwork.CurrentRoom?.GetPlayer(_adminPick, false) == null) {
                    _adminPick = 0;
                    Scroll = 0;
                }
            }
            return true;
        }

        /// <summary>Put it away.</summary>
        internal static void Close() {
            if (!IsOpen) return;
            IsOpen = false;
            // This room name lets the next Open decide whether to return to this screen.
            _closedRoom = PhotonNetwork.CurrentRoom?.Name;
            ReleasePluginText();
            _auto = false;
            _texting = false;
            _unfocusType = true;
            // Banners with a negative Shown are carried to the away list before the banner list is
            // cleared.
            foreach (var b in Banners)
                if (b.Shown < 0f) Away.Add(b);
            TrimBanners(Away);
            Banners.Clear();
            if (IsGame(Current)) PhoneGames.Leave(Current);
            Ui.Click();
            LetMouseGo();
        }

        /// <summary>Gives the cursor back to the game, if the phone had freed it.</summary>
        private static void LetMouseGo() {
            // The cursor is released only if the phone freed it, so closing in key mode leaves the
            // cursor as it was.
            if (!_mouseFreed) return;
            _mouseFreed = false;
            GameCursor.Release();
        }

        /// <summary>Set while the phone holds the cursor free.</summary>
        private static bool _mouseFreed;

        /// <summary>Holds off game controls while it's open. Ring mode only keeps the keys that answer it.</summary>
        private static void Hold() {
            var input = InputManager.instance;
            var mouse = UsingMouse;
            if (mouse) {
                _mouseFreed = true;
                GameCursor.Free(0.2f);
                if (input != null) {
                    input.DisableAiming(0.2f);
                    input.DisableControlsExcept(0.2f, PhoneKeys.Wasd ? StillWorksWasd : StillWorks);
                }
                return;
            }
            // After a switch from mouse to keys mid-open, the cursor goes back to the game.
            LetMouseGo();
            var holds = _auto ? RingHolds : PhoneKeys.Wasd ? KeyboardHoldsWasd : KeyboardHolds;
            var current = input != null ? Reflect.Get<List<InputKey>>(HoldsList, input, null) : null;
            // Our own disable list is rewritten only when no other hold is running, or when the
            // running one is one of ours. This avoids overwriting a hold set by something else.
            var ours = current == KeyboardHolds || current == KeyboardHoldsWasd || current == RingHolds;
            if (input != null && (Reflect.Get<float>(HoldsTimer, input, 0f) <= 0f || ours))
                input.DisableControlsSpecific(0.2f, holds);
        }

        /// <summary>Only in a room with the hub on, and never on top of the admin page or another open menu.</summary>
        internal static bool MayOpen => PhotonNetwork.InRoom && Hub.Enabled && !AdminPanel.IsOpen
                                        && !CallOverlay.MenuOpen() && !CallOverlay.AnyMenuInLevel();

        internal static bool ShouldPop(bool setting, bool mayOpen, bool typing) => setting && mayOpen && !typing;

        /// <summary>Opens, closes and steers the phone every frame.</summary>
        internal static void Tick()
        {
            try {
                FollowCall();
                TickAway();
                UnityEngine.KeyCode key = ModConfig.CallPhoneKey?.Value ?? KeyCode.None;
                int ring = Calls.Incoming?.Id ?? 0;
                bool rang = ring != 0 && ring != _ringSeen;
                bool pop = ModConfig.PhoneOnRing?.Value ?? false;
                if (!IsOpen) {
                    if (rang && ShouldPop(pop, MayOpen, Typing())) {
                        // The ring is marked seen only when it actually pops. A ring blocked by
                        // typing or another menu can still pop on a later frame.
                        _ringSeen = ring;
                        Open(true);
                        Select("phone:answer");
                    } else if (Down(key)) {
                        bool may = MayOpen;
                        bool typing = Typing();
                        if (may && !typing) {
                            Open();
                            OpenAway();
                        }
                        Log.Info("[Phone] Key " + key + ": " + (IsOpen ? "opened" : "blocked") + " (room=" + PhotonNetwork.InRoom + ", moderation=" + Hub.Enabled + ", admin=" + AdminPanel.IsOpen + ", menu=" + CallOverlay.MenuOpen() + ", level menu=" + CallOverlay.AnyMenuInLevel() + ", typing=" + typing + ").");
                    }
                    return;
                }
                bool texting = _texting && (Current == Tab.Messages || Current == Tab.Plugin);
                // The phone key is ignored while texting, so typing that letter doesn't close the
                // phone.
                bool pressed = !texting && Down(key);
                // In ring mode the phone key doesn't close. It turns the phone into a normal one,
                // so Action and WASD start working.
                if (pressed && _auto) { _auto = false; pressed = false; }
                // Escape closes only while not texting. A ring-opened phone also closes once the
                // ring has gone.
                if (!MayOpen || Typing() || pressed || (!texting && Down(KeyCode.Escape)) || (_auto && ring == 0)) { Close(); return; }
                // Even with popping off, the ring is marked seen so it isn't acted on again.
                if (rang) {
                    _ringSeen = ring;
                    if (pop) {
                        if (IsGame(Current)) PhoneGames.Leave(Current);
                        Show(Tab.Calls);
                        Select("phone:answer");
                        Hold();
                        return;
                    }
                }
                if (texting) {
                    // While texting, Escape only drops the text field's focus and leaves the phone
                    // open.
                    if (Down(KeyCode.Escape)) _unfocusType = true;
                    Hold();
                    HoldForTyping();
                    return;
                }
                // Back is checked before any per-screen keys, so Back never also reaches the
                // screen.
                if (Current != Tab.Home && BackDown()) GoBack();
                else if (Current == Tab.Home) { if (!UsingMouse) HomeKeys(); else if (Press(Pad.Left)) TurnPage(-1); else if (Press(Pad.Right)) TurnPage(1); }
                else if (Current == Tab.Plugin) PluginTick();
                else if (IsGame(Current)) PhoneGames.Tick(Current);
                else if (Current == Tab.GameHub) { if (!UsingMouse) HubKeys(); }
                else if (UsingMouse) {
                    if (Press(Pad.Up)) ScrollBy(-1);
                    else if (Press(Pad.Down)) ScrollBy(1);
                } else Keys();
                Hold();
            } catch (Exception e) { PhoneErrors.Report("CallPhone.Tick", e); }
        }

        /// <summary>The pad or the keys walk the highlight and press it. Going back is handled above.</summary>
        private static void Keys() {
            if (Press(Pad.Up)) { MoveSelection(-1); return; }
            if (Press(Pad.Down)) { MoveSelection(1); return; }
            if (Press(Pad.Left)) { Sideways(-1); return; }
            if (Press(Pad.Right)) { Sideways(1); return; }
            if (PressOk)
                PressSelected();
        }

        /// <summary>
        /// Scroll has a floor of zero here and no ceiling.
        /// </summary>
        internal static void ScrollBy(int rows) => Scroll = Mathf.Max(0, Scroll + rows);

        private static void ChangeTab(Tab tab) { _auto = false; Show(tab); }

        /// <summary>Turns to another tab — and puts the cursor back at its top.</summary>
        private static void Show(Tab tab) {
            // Leaving the plugin tab hands its text input back.
            if (Current == Tab.Plugin) ReleasePluginText();
            Current = tab;
            // Entering the admin tab asks for fresh state.
            if (tab == Tab.AdminCtrl) AdminHub.AskState(false);
            Scroll = 0;
            _sure = null;
            _selected = null;
            _press = null;
            _nudge = 0;
        }

        /// <summary>Highlights a spot — shown only under the controller or WASD.</summary>
        private static void Select(string spot) {
            _selected = spot;
            _reveal = true;
        }

        /// <summary>Every focusable spot, top to bottom — the up and down arrow's round.</summary>
        private static List<string> Focusable() {
            var list = Rows.Where(r => r.Focus != null).SelectMany(r => r.Focus).ToList();
            var clear = list.IndexOf("phone:clearmissed");
            // Clear-missed is moved to just after the last back spot. With no back spot it goes
            // back to its old index.
            if (clear >= 0) { list.RemoveAt(clear); var back = list.FindLastIndex(s => s.StartsWith("phone:back:", StringComparison.Ordinal)); list.Insert(back >= 0 ? back + 1 : clear, "phone:clearmissed"); }
            return list;
        }

        /// <summary>Walks the highlight down, or up when step's minus one.</summary>
        internal static void MoveSelection(int step) {
            if (Current == Tab.Home) { HomeVertical(step); return; }
            var spots = Focusable();
            // With nothing focusable, the arrows scroll instead.
            if (spots.Count == 0) { ScrollBy(step); return; }
            var at = spots.IndexOf(_selected);
            // A highlight that isn't in the list starts at the first spot. Steps clamp at both
            // ends and never wrap.
            Select(at < 0 ? spots[0] : spots[Mathf.Clamp(at + step, 0, spots.Count - 1)]);
        }

        /// <summary>Presses whatever's highlighted - the row's button next frame, the home slot now.</summary>
        internal static void PressSelected() {
            if (Current == Tab.Home) { OpenSlot(_homeAt); return; }
            if (_selected != null) _press = _selected;
        }

        /// <summary>Left and right: between answer and decline on the incoming call, and along the sliders.</summary>
        internal static void Sideways(int step) {
            if (Current == Tab.Home) { HomeMove(step); return; }
            // Left always lands on decline and right on answer, whichever of the two is
            // highlighted.
            if (_selected == "phone:answer" || _selected == "phone:decline") { Select(step < 0 ? "phone:decline" : "phone:answer"); return; }
            // The nudge is left for the slider's drawing to apply.
            if (Array.IndexOf(Sliders, _selected) >= 0) _nudge = step;
        }

        /// <summary>A pressed controller row comes back once, on the next repaint, and only for the spot that set it.</summary>
        private static bool Pressed(string spot) {
            var e = Event.current;
            // The press is taken only on a Repaint, so Layout and input events can't use it up
            // first.
            if (_press != spot || e == null || e.type != EventType.Repaint) return false;
            _press = null;
            return true;
        }

        /// <summary>Records where a spot sits and frames it when it's the highlighted one under keys.</summary>
        private static void Highlight(Rect r, string spot) {
            Ui.Spots[spot] = r;
            if (_selected != spot || UsingMouse) return;
            var edge = 2 * S;
            Ui.Panel(new Rect(r.x - edge, r.y - edge, r.width + edge * 2, r.height + edge * 2), new Color(0, 0, 0, 0), Ui.Yellow, 8f, 2f);
        }

        private static bool Btn(Rect r, string text, Color colour, float size, string spot, bool on = false) {
            var hit = Ui.Button(r, text, colour, size, on, true, spot);
            Highlight(r, spot);
            // A keyboard press counts only when the mouse didn't already hit, so one press isn't
            // counted twice.
            if (!hit && Pressed(spot)) { Ui.Click(); hit = true; }
            return hit;
        }

        /// <summary>Adds or refreshes a missed call — newest first, leaving the old rows to carry their times.</summary>
        internal static void NoteMissed(int actor, string name, bool ask) {
            var old = MissedList.FirstOrDefault(m => m.Actor == actor);
            if (old != null) MissedList.Remove(old);
            MissedList.Insert(0, new Missed { Actor = actor,
                                              Name = Guard.Guard.SafeName(name, actor),
                                              Ask = ask, Times = (old?.Times ?? 0) + 1, At = Time.unscaledTime });
            // Only the ten newest are kept and older rows drop off the end. A repeat caller's
            // count carries over: a third call reads Times = 3.
            if (MissedList.Count > MostMissed) MissedList.RemoveRange(MostMissed, MissedList.Count - MostMissed);
            // Every missed call counts as unseen, repeats included.
            Unseen++;
            Banner(Guard.Guard.SafeName(name, actor), L.T("Missed call"), Tab.Calls, 0);
        }

        /// <summary>Clears the missed calls and every banner.</summary>
        internal static void ForgetMissed() {
            MissedList.Clear();
            Banners.Clear();
            Away.Clear();
            _awayAge = 0;
            _awayVisible = false;
            Unseen = 0;
            // Forgetting the seen ring lets the same ring id pop the phone again.
            _ringSeen = 0;
        }

        /// <summary>How long ago, spelled out for the day's words.</summary>
        internal static string Ago(float seconds) => seconds < 60
            ? L.T("just now")
            : L.F("{0} min ago", Mathf.FloorToInt(seconds / 60f));

        /// <summary>Rings them back — or asks the host when ringing isn't allowed.</summary>
        private static void CallBack(Missed m) {
            // The row goes before ringing, whether or not the ring goes through.
            MissedList.RemoveAll(x => x.Actor == m.Actor);
            if (Calls.MayRing) Calls.RingPlayer(m.Actor);
            else Calls.AskHost();
        }

        /// <summary>True once the same key is pressed twice inside a few seconds — the "sure?" half of every dangerous button.</summary>
        private static bool Sure(string key) => _sure == key && Time.unscaledTime < _sureUntil;

        /// <summary>
        /// The first press arms the key for four seconds. A second press of the same key in that
        /// time returns true and disarms it. Pressing a different key moves the arming to that key.
        /// </summary>
        private static bool Confirm(string key) {
            if (Sure(key)) { _sure = null; return true; }
            _sure = key;
            _sureUntil = Time.unscaledTime + 4f;
            return false;
        }

        private static void Do(string what, Action real) {
            real();
        }

        /// <summary>Signal bars for a ping — none before the first reading.</summary>
        internal static int Bars(int ping) {
            // 79 ms gives 4 bars, 80 to 139 gives 3, 140 to 249 gives 2, and 250 or more gives 1.
            if (ping <= 0) return 0;
            if (ping < 80) return 4;
            if (ping < 140) return 3;
            if (ping < 250) return 2;
            return 1;
        }

        /// <summary>The ping averaged over the last few samples, shown at a calmer pace.</summary>
        private static int SteadyPing(int raw) {
            var now = Time.unscaledTime;
            if (now >= _nextPingSample) {
                _nextPingSample = now + PingSampleEvery;
                // Non-positive readings are skipped, so they never pull the average down. At most
                // five samples, one a second, are kept.
                if (raw > 0) {
                    PingSamples.Enqueue(raw);
                    while (PingSamples.Count > PingSamplesKept) PingSamples.Dequeue();
                }
            }
            // The first average shows at once rather than waiting the two-second pace, so the bars
            // don't sit empty after opening.
            if ((now >= _nextPingShow || _shownPing <= 0) && PingSamples.Count > 0) {
                _nextPingShow = now + PingShowEvery;
                _shownPing = Mathf.RoundToInt((float)PingSamples.Average());
            }
            return _shownPing;
        }

        /// <summary>Bars for the shown ping — a hair of hysteresis so a number dancing round a boundary can't flick the picture.</summary>
        internal static int SteadyBars(int ping, int shown) {
            var bars = Bars(ping);
            // With no picture yet, or no reading, the raw count goes straight through with no
            // hysteresis.
            if (shown <= 0 || bars <= 0 || bars == shown) return bars;
            // Hysteresis: the bar count changes only if the ping would still land on the new count
            // after moving 15 ms further back toward the old one. With 4 bars shown, a ping of 85
            // keeps 4 (85 - 15 = 70 is still 4 bars), while 95 drops to 3 (80 is 3).
            if (Bars(bars > shown ? ping + 15 : ping - 15) != bars) return shown;
            return bars;
        }

        /// <summary>Everything the screen shows, read from the room and the call engine.</summary>
        private static View Live() {
            var view = new View {
                Hosting = PhotonNetwork.IsMasterClient,
                MayRing = Calls.MayRing,
                Ring = Calls.Incoming != null ? CallOverlay.LiveRing(Calls.Incoming) : null,
                Call = Calls.OnCall || Calls.RingingActor != 0 ? CallOverlay.LivePanel() : null,
                CooldownLeft = PhotonNetwork.IsMasterClient ? 0f : Calls.MyCooldownUntil - Time.unscaledTime,
                Place = AdminPanel.RunName(),
                Ping = SteadyPing(PhotonNetwork.GetPing())
            };
            var room = PhotonNetwork.CurrentRoom;
            if (room != null) {
                view.Players = room.PlayerCount;
                view.MaxPlayers = room.MaxPlayers;
                view.RoomOpen = room.IsOpen;
                view.ServerName = RoomNamePrefix.PlainName;
            }
            view.Role = view.Hosting ? L.T("HOST") : Hub.ModeratorView ? L.T("MODERATOR") : L.T("PLAYER");
            view.MicMuted = CallVoice.MyMicMuted;
            view.TalkingOut = CallVoice.TalkingOut || CallVoice.TalkOutKept;
            foreach (var missed in MissedList) {
                // Being on a call lets you ring past the cooldown. A missed call can be rung back
                // only if nobody is being rung yet.
                var ringBack = view.MayRing && (Calls.OnCall || view.CooldownLeft <= 0f)
                               && Calls.Callable(missed.Actor) && !Calls.OnAnyCall(missed.Actor)
                               && !Calls.Members.Contains(missed.Actor);
                // Asking back works only toward the master client. With no master client, -1
                // matches no actor.
                var askBack = !view.MayRing && Calls.CanAsk && missed.Actor == (PhotonNetwork.MasterClient?.ActorNumber ?? -1);
                missed.CanCallBack = room?.GetPlayer(missed.Actor, false) != null && Calls.RingingActor == 0
                                     && (ringBack || (askBack && !Calls.OnCall));
                view.MissedCalls.Add(missed);
            }
            if (Calls.CanAsk && !Calls.OnCall && Calls.RingingActor == 0)
                view.AskHost = Guard.Guard.Trim(PhotonNetwork.MasterClient?.NickName);
            if (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop()) {
                view.Money = SemiFunc.StatGetRunCurrency();
                // Without a RunManager this reads level 0.
                view.LevelNumber = (RunManager.instance?.levelsCompleted ?? -1) + 1;
            }
            var others = view.Hosting
                ? Calls.HostCalls().Where(c => !c.Item3.Contains(Calls.LocalActor))
                : Enumerable.Empty<ValueTuple<int, bool, int[], int>>();
            foreach (var call in others)
                view.Others.Add(new OtherCall { Id = call.Item1, Team = call.Item2,
                                                Who = string.Join(", ", call.Item3.Select(Calls.NameOf)),
                                                SecondsLeft = call.Item4 });
            view.TeamCall = view.Hosting && !Calls.OnCall && PhotonNetwork.PlayerListOthers.Any(o => Hub.IsModerator(o.ActorNumber));
            var sorted = PhotonNetwork.PlayerListOthers
                .OrderBy(o => o.IsMasterClient ? 0 : Hub.IsModerator(o.ActorNumber) ? 1 : 2)
                .ThenBy(o => o.NickName);
            foreach (var player in sorted) {
                var actor = player.ActorNumber;
                var callable = Calls.Callable(actor);
                var mine = Calls.Members.Contains(actor);
                var busy = Calls.OnAnyCall(actor);
                var avatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(player);
                view.Contacts.Add(new Contact {
                    Actor = actor,
                    Name = Guard.Guard.Trim(player.NickName),
                    Host = player.IsMasterClient,
                    Mod = Hub.IsModerator(actor),
                    Ping = avatar != null ? Reflect.Get<int>(PlayerPing, avatar, 0) : 0,
                    CanRing = view.MayRing && (Calls.OnCall || view.CooldownLeft <= 0f) && callable && !mine && !busy && Calls.RingingActor == 0,
                    Why = mine ? L.T("on your call") : busy ? L.T("on another call") : !callable ? L.T("no LateJoinPlus") : ""
                });
            }
            return view;
        }

        private static float S => Ui.S;

        private static Rect _zoomFrom;
        /// <summary>Where the inventory slots begin, in screen pixels from the top — looked up at most once a second.</summary>
        internal static float SlotsTop() {
            // A cached value of zero or more is reused for up to a second.
            if (Time.unscaledTime < _nextSlotsLook && _slotsTop >= 0) return _slotsTop;
            _nextSlotsLook = Time.unscaledTime + 1f;
            // Screen.height stands for "not found", and Floor treats that as the bottom edge.
            _slotsTop = Screen.height;
            try {
                var hud = HUDCanvas.instance;
                var canvas = hud != null ? hud.GetComponent<RectTransform>() : null;
                if (canvas == null) return _slotsTop;
                var corners = new Vector3[4];
                canvas.GetWorldCorners(corners);
                var canvasBottom = corners[0].y;
                // Scale is the canvas height in world units, and shares are measured up from its
                // bottom. A share of 0.2 on a 1080-pixel screen puts the slots at 1080 × 0.8 = 864
                // from the top.
                var scale = corners[1].y - corners[0].y;
                var highest = -1f;
                foreach (var probe in UnityEngine.Object.FindObjectsOfType<InventorySpot>()) {
                    // A zero-height canvas is skipped so the division can't blow up.
                    if (scale <= 0 || !probe.gameObject.activeInHierarchy) continue;
                    var rect = probe.transform as RectTransform;
                    if (rect == null) continue;
                    rect.GetWorldCorners(corners);
                    highest = Mathf.Max(highest, ((corners[1].y - canvasBottom) / scale));
                }
                // The top of the highest spot's own rectangle, as a share of the canvas.
                if (highest > 0) _slotsTop = Screen.height * (1f - Mathf.Clamp01(highest));
            } catch (Exception ex) { Log.Debug("Call phone: couldn't find the inventory slots: " + ex.Message); }
            return _slotsTop;
        }

        /// <summary>Where it may sit, for the setting: the bottom edge, or above the strip as it is just then.</summary>
        internal static float Floor(ModConfig.PhoneSpot spot) {
            var bottom = Screen.height - Margin * Ui.S;
            var desired = spot == ModConfig.PhoneSpot.BottomMiddle ? SlotsTop()
                        : spot == ModConfig.PhoneSpot.BottomLeft ? StatusOverlay.Top
                        : Screen.height;
            // With no usable edge, the phone sits the margin above the screen bottom. Otherwise it
            // sits 8 scaled pixels above the edge, and never below the bottom. At height 1080 and
            // scale 1, the bottom is 1058, so an edge at 864 gives 856.
            if (desired <= 0 || desired >= Screen.height) return bottom;
            return Mathf.Min(bottom, desired - 8 * Ui.S);
        }

    }
}
