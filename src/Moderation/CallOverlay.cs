/*
 * Draws the in-room call interface with Unity IMGUI and handles its hotkeys, reading call state
 * from Calls and CallVoice and turning moderation history entries into timed pop-up cards. Keys
 * steps the ring chime and routes answer, decline and leave presses to Calls. Draw and DrawActions
 * act only on repaint events; each builds a snapshot view from the live state and lays it out in
 * screen pixels scaled by Ui.S. Every drawing pass runs inside Wrap, which resets and then
 * restores the shared GUI colour and matrix state. Pop-up cards sit in one static list: ShowAction
 * adds to it, and DrawActions prunes and draws it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LateJoinPlus.Core;
using Photon.Pun;
using UnityEngine;
using L = LateJoinPlus.Core.L;
using Log = LateJoinPlus.Core.Log;

namespace LateJoinPlus.Moderation
{
    internal static class CallOverlay
    {
        /// <summary>
        /// Direct accessor for MenuManager's private currentMenuPage field; MenuOpen and
        /// AnyMenuInLevel both read the open page through it.
        /// </summary>
        private static readonly AccessTools.FieldRef<MenuManager, MenuPage> CurrentPage =
            AccessTools.FieldRefAccess<MenuManager, MenuPage>("currentMenuPage");

        internal static readonly Color Cyan = new Color(0.37f, 0.84f, 1f);
        internal static readonly Color Amber = Ui.Orange;

        /// <summary>
        /// Grows by one for every card ShowAction queues; nothing in this class lowers it.
        /// </summary>
        internal static int Shown;
        /// <summary>
        /// Lifetime of a pop-up card in seconds; DrawCards fades a card over the last sixteenth of
        /// it, which is 0.5 s.
        /// </summary>
        private const float ActionSeconds = 8f;
        /// <summary>
        /// Cap on cards held at once; ShowAction drops the oldest beyond it.
        /// </summary>
        private const int MaxActions = 4;
        /// <summary>
        /// Font size used for key hints and other small labels.
        /// </summary>
        private const float KeyText = 13f;

        /// <summary>
        /// One moderator-action pop-up. Until is its expiry on the unscaled clock, Added is when it
        /// was made, and Drawn marks that its first on-screen draw has been logged.
        /// </summary>
        internal sealed class ActionCard
        {
            internal string Verb;
            internal string Target;
            internal string Sub;
            internal Color Colour;
            internal float Until;
            internal float Added;
            internal bool Drawn;

            /// <summary>
            /// Needs a non-null Target, which Card always supplies. For example, Verb "Muted" with
            /// Target "PlayerOne" gives "Muted PlayerOne"; with an empty Target it is just "Muted".
            /// </summary>
            internal string Title { get { return Verb + (Target.Length > 0 ? " " + Target : ""); } }
        }

        /// <summary>
        /// One row of the call panel. Meter reads Level as a fraction and lights round(Level × 10)
        /// of its ten bars.
        /// </summary>
        internal sealed class PanelMember
        {
            internal int Actor;
            internal string Name;
            internal bool Connecting;
            internal bool Muted;
            internal float Level;
            internal Color NameColour = Ui.Text;
        }

        /// <summary>
        /// A frame-by-frame snapshot of the call panel. When Ringing is set, only the ring fields
        /// and Keys are drawn; otherwise Title, Members, LimitLeft and Keys are drawn.
        /// </summary>
        internal sealed class PanelView
        {
            internal bool Ringing;
            internal bool Asking;
            internal string RingName;
            internal float RingLeft;
            internal bool CanCancel;
            internal string Title;
            internal Color TitleColour;
            internal ModConfig.Corner Corner;
            internal List<PanelMember> Members = new List<PanelMember>();
            /// <summary>
            /// -1 means the call has no time limit, and DrawPanel then omits the remaining-time
            /// line.
            /// </summary>
            internal float LimitLeft = -1f;
            internal List<KeyValuePair<string, string>> Keys = new List<KeyValuePair<string, string>>();
            internal float Y = -1f; // -1: placed by its corner
        }

        /// <summary>
        /// A snapshot of an incoming ring. Ask marks a request to join or to start a 1-on-1, Into
        /// marks an invitation into the caller's call, and Left is the number of seconds before the
        /// ring expires.
        /// </summary>
        internal sealed class RingView
        {
            internal bool Ask;
            internal bool Into;
            internal bool OnCall;
            internal string Who;
            internal int LimitSeconds;
            internal float Left;
        }

        // The incoming-call chime: two quick clicks, then a pause
        private static float _nextChime;
        /// <summary>
        /// Alternates between 0 and 1: step 0 plays the higher first click.
        /// </summary>
        private static int _chimeStep;

        /// <summary>
        /// Clearing both values makes the next Chime call play straight away, starting with the
        /// higher click.
        /// </summary>
        internal static void RingStarted()
        {
            _nextChime = 0f;
            _chimeStep = 0;
        }

        /// <summary>
        /// Plays a click once the due time arrives and then schedules the next one. Starting at t =
        /// 10, step 0 plays at pitch 1.25 and sets the next click for 10.18; step 1 then plays at
        /// pitch 1 and sets the next for 12.78, giving two quick clicks and a pause.
        /// </summary>
        private static void Chime()
        {
            if (Calls.Incoming == null || !ModConfig.RingSound.Value) return;
            float now = Time.unscaledTime;
            if (now < _nextChime) return;
            MenuManager menu = MenuManager.instance;
            if (menu == null) return;
            try
            {
                menu.MenuEffectClick(MenuManager.MenuClickEffectType.Close, null,
                    _chimeStep == 0 ? 1.25f : 1f, 0.6f, true, false);
            }
            catch { }
            // The step still advances when the click throws, so the rhythm carries on.
            _chimeStep = (_chimeStep + 1) % 2;
            _nextChime = now + (_chimeStep == 1 ? 0.18f : 2.6f);
        }

        /// <summary>
        /// Chime runs before the room and typing checks, so the ring keeps sounding while the
        /// player types. Every answer or decline branch returns, so one key press triggers at most
        /// one call action.
        /// </summary>
        internal static void Keys()
        {
            try
            {
                Chime();
                // Keys typed into chat or another text field must not answer or leave calls.
                if (!PhotonNetwork.InRoom || Typing()) return;
                if (Calls.Incoming != null)
                {
                    if (Down(ModConfig.CallAnswerKey.Value)) { Calls.Answer(true); return; }
                    if (Down(ModConfig.CallDeclineKey.Value)) { Calls.Answer(false); return; }
                }
                // When an outgoing ring and a call exist together, the leave key cancels the ring
                // first and leaves the call only on a later press.
                if (Calls.RingingActor != 0 && Down(ModConfig.CallLeaveKey.Value))
                {
                    Calls.Cancel();
                }
                else if (Calls.OnCall && Down(ModConfig.CallLeaveKey.Value)) Calls.Leave();
            }
            catch (Exception err) { Log.Debug("Call keys: " + err.Message); }
        }

        /// <summary>
        /// KeyCode.None means the action is unbound, so it can never fire.
        /// </summary>
        private static bool Down(KeyCode key)
        {
            return key != KeyCode.None && Input.GetKeyDown(key);
        }

        /// <summary>
        /// True while any game text input is active, the admin panel is taking text, or the chat is
        /// open.
        /// </summary>
        private static bool Typing()
        {
            ChatManager chat = ChatManager.instance;
            return !SemiFunc.NoTextInputsActive() || AdminPanel.Typing
                || (chat != null && chat.StateIsActive());
        }

        /// <summary>
        /// Only Repaint events are drawn; IMGUI also calls the GUI code for layout and input
        /// events, where drawing would be wasted. The panel hides behind menus and the phone, and
        /// the ring banner hides while the phone shows its own ring.
        /// </summary>
        internal static void Draw()
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || !PhotonNetwork.InRoom) return;
            bool showPanel = ModConfig.ShowCallPanel.Value
                && (Calls.OnCall || Calls.RingingActor != 0)
                && !MenuOpen() && !CallPhone.IsOpen;
            bool ring = Calls.Incoming != null && !CallPhone.ShowsRing;
            // The run countdown shows only in the lobby menu.
            bool countdown = RunControl.CountingDown && SemiFunc.RunIsLobbyMenu();
            if (!showPanel && !ring && !countdown) return;
            Wrap(delegate
            {
                // Top-centre: the start-of-run countdown, in the lobby
                if (countdown) DrawCountdown(Mathf.Max(0f, RunControl.ShownUntil - Time.unscaledTime),
                    PhotonNetwork.IsMasterClient);

                // Ringing: below that, so one can see both notices
                if (ring) DrawRing(LiveRing(Calls.Incoming), countdown ? CountdownBottom(PhotonNetwork.IsMasterClient) : 0f);

                // The call panel, in its corner
                if (showPanel) DrawPanel(LivePanel());
            });
        }

        /// <summary>
        /// Draws with a white tint and an identity matrix, so colour or scale left behind by other
        /// GUI code does not leak in. The finally block restores all four values even if draw
        /// throws.
        /// </summary>
        internal static void Wrap(Action draw)
        {
            Color c = GUI.color, c2 = GUI.contentColor, c3 = GUI.backgroundColor;
            Matrix4x4 matrix = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
            GUI.contentColor = Color.white;
            GUI.backgroundColor = Color.white;
            try { draw(); }
            finally
            {
                GUI.color = c;
                GUI.contentColor = c2;
                GUI.backgroundColor = c3;
                GUI.matrix = matrix;
            }
        }

        // A key's name as a player reads it on their keyboard
        internal static string KeyCap(KeyCode key)
        {
            // Unity numbers mouse buttons from 0, so Mouse2 is shown as MOUSE 3, and so on.
            // Unbound keys give an empty string. Other keys use the enum name in capitals, so
            // KeyCode.Tab gives "TAB".
            switch (key)
            {
                case KeyCode.CapsLock: return "CAPS";
                case KeyCode.LeftAlt: return "ALT";
                case KeyCode.Mouse3: return "MOUSE 4";
                case KeyCode.Mouse4: return "MOUSE 5";
                case KeyCode.Mouse2: return "MOUSE 3";
                case KeyCode.PageUp: return "PG UP";
                case KeyCode.PageDown: return "PG DN";
                case KeyCode.Backspace: return "BKSP";
                case KeyCode.None: return "";
                default: return key.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Gives "#RRGGBB" without alpha, as used in rich-text color tags.
        /// </summary>
        private static string Hex(Color c)
        {
            return "#" + ColorUtility.ToHtmlStringRGB(c);
        }

        /// <summary>
        /// Decides which history kinds raise a pop-up; all kinds except the three listed do.
        /// </summary>
        private static bool Notable(HistoryKind kind)
        {
            switch (kind)
            {
                // These stay in the list only, without a pop-up
                case HistoryKind.Call:
                case HistoryKind.Imported:
                case HistoryKind.BlockEnded: return false;
                default: return true;
            }
        }

        /// <summary>
        /// Also bails when the config entry is still null. When a fifth card is added,
        /// RemoveRange(0, 1) drops the oldest, so at most MaxActions stay queued.
        /// </summary>
        internal static void ShowAction(HistoryEntry e)
        {
            if (e == null || !Notable(e.Kind) || ModConfig.ShowModeratorActions == null
                || !ModConfig.ShowModeratorActions.Value) return;
            ActionCard card = Card(e);
            Actions.Add(card);
            Shown++;
            Log.Debug("Pop-up queued: " + card.Title
                + (string.IsNullOrEmpty(e.By) ? "" : " by " + Short(e.By, 24)) + ".");
            if (Actions.Count > MaxActions) Actions.RemoveRange(0, Actions.Count - MaxActions);
        }

        /// <summary>
        /// The colour comes from the entry's hex string, except that one specific value keeps
        /// Ui.Yellow. Sub joins the author and the detail with a dot separator only when both are
        /// present: for example "by Admin" and "spam" give "by Admin  ·  spam". The author is cut
        /// to 24 characters, the target to 28 and the detail to 44.
        /// </summary>
        internal static ActionCard Card(HistoryEntry e)
        {
            string hex = e.Colour();
            Color col = Ui.Yellow;
            if (hex != "#7ec8ff") ColorUtility.TryParseHtmlString(hex, out col);
            string by = string.IsNullOrEmpty(e.By) ? "" : L.F("by {0}", Short(e.By, 24));
            string detail = string.IsNullOrEmpty(e.Detail) ? "" : Short(L.Remote(e.Detail), 44);
            return new ActionCard
            {
                Verb = L.T(e.Title()),
                // Verb, and for whom / what (remote text is shown in this player's language)
                Target = string.IsNullOrEmpty(e.Target) ? "" : Short(L.Remote(e.Target), 28),
                Sub = by + (by.Length > 0 && detail.Length > 0 ? "  ·  " : "") + detail,
                Colour = col,
                Until = Time.unscaledTime + ActionSeconds,
                Added = Time.unscaledTime
            };
        }

        /// <summary>
        /// Keeps max − 1 characters and adds an ellipsis, so a cut result is exactly max characters
        /// long: Short("abcdef", 4) gives "abc…". The string must not be null.
        /// </summary>
        private static string Short(string s, int max)
        {
            return s.Length <= max ? s : s.Substring(0, max - 1) + "…";
        }

        /// <summary>
        /// Expired cards are removed before drawing, and leaving the room clears every card at
        /// once.
        /// </summary>
        internal static void DrawActions()
        {
            if (Actions.Count == 0 || Event.current == null || Event.current.type != EventType.Repaint) return;
            float now = Time.unscaledTime;
            Actions.RemoveAll(c => c.Until <= now || !PhotonNetwork.InRoom);
            if (Actions.Count == 0) return;
            Wrap(() => DrawCards(Actions, true));
        }

        /// <summary>
        /// Cards stack upward from 89% of the screen height: the loop starts at the newest card,
        /// draws it lowest, and moves up by h + 8·s for each older card. With live false, nothing
        /// fades and nothing is logged.
        /// </summary>
        internal static void DrawCards(List<ActionCard> cards, bool live)
        {
            float s = Ui.S;
            float w = 430f * s, h = 58f * s, pad = 16f * s;
            float x = (Screen.width - w) / 2f;
            // Shifts right of the loading-players panel when that panel is up, so the two never
            // overlap.
            if (LoadingPlayers.Showing) x = Mathf.Max(x, LoadingPlayers.PanelRight + 20f * s);
            float y = Screen.height * 0.89f - h;
            for (int i = cards.Count - 1; i >= 0; i--)
            {
                ActionCard card = cards[i];
                // Logs how long each card waited between being queued and first appearing on
                // screen, once per card.
                if (live && !card.Drawn)
                {
                    card.Drawn = true;
                    Log.Debug("Pop-up on screen after " + (int)((Time.unscaledTime - card.Added) * 1000)
                        + " ms: " + card.Title + ".");
                }
                // The card stays fully opaque until its last 0.5 s. For example, 0.25 s left gives
                // a fade of 0.5.
                float fade = live ? Mathf.Clamp01((card.Until - Time.unscaledTime) / (ActionSeconds / 16f)) : 1f;
                Ui.Panel(new Rect(x, y, w, h), Ui.Alpha(Ui.Fill, Ui.Fill.a * fade), Ui.Alpha(card.Colour, 0.75f * fade), 12f, 1.5f);
                // A small block in the card's colour
                float sq = 10f * s;
                Ui.Panel(new Rect(x + pad, y + (h - sq) / 2f, sq, sq), Ui.Alpha(card.Colour, fade), radius: 5f, rimWidth: 1.5f);
                float tx = x + pad + sq + 12f * s;
                float tw = w - (tx - x) - pad;
                string title = card.Verb.ToUpperInvariant()
                    + (card.Target.Length > 0 ? "  <color=" + Hex(Ui.Text) + ">" + card.Target + "</color>" : "");
                Ui.Label(new Rect(tx, y + 6f * s, tw, 26f * s), title, 20f, Ui.Alpha(card.Colour, fade), TextAnchor.MiddleLeft);
                Ui.Label(new Rect(tx, y + 31f * s, tw, 20f * s), card.Sub, 14f, Ui.Alpha(Ui.Muted, fade), TextAnchor.MiddleLeft);
                y -= h + 8f * s;
            }
        }

        /// <summary>
        /// Any exception while probing the menus counts as no menu open.
        /// </summary>
        internal static bool MenuOpen()
        {
            try
            {
                // Our settings page or the game's Esc menu: the panel steps aside
                if (Settings.SettingsMenu.Showing) return true;
                MenuManager mgr = MenuManager.instance;
                MenuPage page = mgr != null ? CurrentPage(mgr) : null;
                return page != null && page.GetComponent<MenuPageEsc>() != null;
            }
            catch { return false; }
        }

        // Any menu page open while in a level (not the lobby menu)
        internal static bool AnyMenuInLevel()
        {
            try
            {
                MenuManager mgr = MenuManager.instance;
                MenuPage page = mgr != null ? CurrentPage(mgr) : null;
                // The page must also be active in the hierarchy, and the lobby menu never counts.
                return page != null && page.gameObject.activeInHierarchy && !SemiFunc.RunIsLobbyMenu();
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds one of two shapes. While not on a call, it is a ringing view; Asking is set when
        /// ringing is not allowed and the ring goes to the master client. On a call, it lists the
        /// members with the local player first; OrderBy is stable, so the others keep their order.
        /// Other members show as connecting until they appear in Calls.Arrived.
        /// </summary>
        internal static PanelView LivePanel()
        {
            PanelView view = new PanelView
            {
                Corner = ModConfig.CallPanelCorner?.Value ?? ModConfig.Corner.TopRight,
                CanCancel = Calls.CanCancel
            };
            if (!Calls.OnCall)
            {
                view.Ringing = true;
                view.Asking = !Calls.MayRing && Calls.RingingActor == (PhotonNetwork.MasterClient?.ActorNumber ?? -1);
                view.RingName = Calls.NameOf(Calls.RingingActor);
                view.RingLeft = Mathf.Max(0f, Calls.RingingUntil - Time.unscaledTime);
                if (view.CanCancel) view.Keys.Add(new KeyValuePair<string, string>(KeyCap(ModConfig.CallLeaveKey.Value), L.T("Cancel")));
                return view;
            }
            view.Title = CallVoice.TalkingOut ? L.T("TALKING TO EVERYONE")
                : Calls.Team ? L.T("TEAM CALL") : L.T("ON A CALL");
            view.TitleColour = CallVoice.TalkingOut ? Ui.Orange : Ui.Yellow;
            foreach (int actor in Calls.Members.OrderBy(a => a == Calls.LocalActor ? 0 : 1))
            {
                bool me = actor == Calls.LocalActor;
                view.Members.Add(new PanelMember
                {
                    Actor = actor,
                    Name = Calls.NameOf(actor),
                    Connecting = !me && !Calls.Arrived.Contains(actor),
                    Muted = CallVoice.IsMuted(actor),
                    Level = CallVoice.Level(actor),
                    NameColour = me ? (CallVoice.TalkingOut ? Ui.Orange : Ui.Yellow)
                        : (CallVoice.IsTalkingOut(actor) ? Ui.Orange : Ui.Text)
                });
            }
            // An EndsAt of zero or less leaves LimitLeft at -1, meaning no limit.
            if (Calls.EndsAt > 0f) view.LimitLeft = Mathf.Max(0f, Calls.EndsAt - Time.unscaledTime);
            AddKeys(view);
            return view;
        }

        /// <summary>
        /// The talk-to-everyone hint is added only when that key is bound. The leave key is always
        /// added, labelled Cancel while a ring can still be cancelled.
        /// </summary>
        internal static void AddKeys(PanelView view)
        {
            KeyCode talk = ModConfig.CallTalkOutKey?.Value ?? KeyCode.None;
            if (talk != KeyCode.None)
                view.Keys.Add(new KeyValuePair<string, string>(KeyCap(talk), L.T("hold: everyone")));
            view.Keys.Add(new KeyValuePair<string, string>(
                KeyCap(ModConfig.CallLeaveKey.Value), view.CanCancel ? L.T("Cancel") : L.T("leave")));
        }

        /// <summary>
        /// For each key: a pill at least 22·s wide (or the cap text plus 12·s), then 6·s, then the
        /// label width, then a 16·s gap. The trailing gap is included in the total.
        /// </summary>
        private static float KeysWidth(List<KeyValuePair<string, string>> keys)
        {
            float s = Ui.S, pad = 6f * s, gap = 16f * s, w = 0f, pill = 22f * s;
            foreach (KeyValuePair<string, string> key in keys)
                w += Mathf.Max(pill, Ui.Width(key.Key, KeyText, true) + pad * 2) + 6f * s + Ui.Width(key.Value, KeyText, false) + gap;
            return w;
        }

        /// <summary>
        /// Height is the sum of its parts: at s = 1, two members with a limit and keys give 14 + 30
        /// + 6 + 50 + 25 + 30 + 14 = 169. Ringing uses three lines: the name and clock, the waiting
        /// text, and the keys.
        /// </summary>
        internal static void DrawPanel(PanelView v)
        {
            float s = Ui.S, pad = 14f * s, rowH = 30f * s, lineH = 25f * s;
            float keysH = 22f * s, w = 320f * s;
            int rows = v.Ringing ? 3 : v.Members.Count;
            bool hasLimit = !v.Ringing && v.LimitLeft >= 0f;
            bool hasKeys = !v.Ringing && v.Keys.Count > 0;
            // Wide enough to hold the key row
            w = Mathf.Max(320f * s, pad * 2 + (hasKeys ? KeysWidth(v.Keys) : 0f));
            float h = pad + rowH + 6f * s + rows * lineH + (hasLimit ? lineH : 0f)
                + (hasKeys ? 8f * s + keysH : 0f) + pad;
            bool right = v.Corner == ModConfig.Corner.BottomRight || v.Corner == ModConfig.Corner.TopRight;
            bool bottom = v.Corner == ModConfig.Corner.BottomRight || v.Corner == ModConfig.Corner.BottomLeft;
            float x = right ? Screen.width - w - 16f * s : 16f * s;
            // A non-negative Y overrides the corner. Bottom corners sit 16·s above the screen
            // edge. Top corners drop to 37% of the height on the right or 20% on the left, but
            // never above 90·s; at 1080 px on the right that gives 399.6.
            float y = v.Y >= 0f ? v.Y : bottom ? Screen.height - h - 16f * s
                : Mathf.Max(90f * s, Screen.height * (right ? 0.37f : 0.2f));
            Ui.Panel(new Rect(x, y, w, h), Ui.Fill, Ui.Alpha(Ui.Yellow, 0.55f));
            float ix = x + pad;
            float iw = w - pad * 2f;
            float row = y + pad;
            string title = v.Ringing ? (v.Asking ? L.T("CALL REQUEST") : L.T("RINGING")) : v.Title;
            Ui.Label(new Rect(ix, row, iw, rowH), title, 23f, v.Ringing ? Ui.Yellow : v.TitleColour,
                TextAnchor.MiddleLeft);
            // The tag shares the title's rectangle but is right-aligned, so the two sit on the
            // same line.
            Ui.Label(new Rect(ix, row, iw, rowH), "LJ+", KeyText, Ui.Alpha(Ui.Muted, 0.8f), TextAnchor.MiddleRight);
            row += rowH;
            Ui.Line(new Rect(ix, row + 2f * s, iw, Mathf.Max(1f, s)), Ui.Alpha(Ui.Yellow, 0.25f));
            row += 6f * s;
            if (v.Ringing)
            {
                Ui.Label(new Rect(ix, row, iw, lineH), Ui.Fit(v.RingName, 18f, iw - 70f * s, false), 18f, Ui.Text, TextAnchor.MiddleLeft);
                Ui.Label(new Rect(ix, row, iw, lineH), Calls.Clock(v.RingLeft), 18f, Ui.Yellow, TextAnchor.MiddleRight);
                row += lineH;
                Ui.Label(new Rect(ix, row, iw, lineH), v.Asking ? L.T("Waiting for the host to answer…") : L.T("Waiting for them to answer…"), 14f, Ui.Muted, TextAnchor.MiddleLeft);
                row += lineH;
                // In a ringing view the keys go on the third line; hasKeys is false there, so the
                // key-row block further down is skipped.
                foreach (KeyValuePair<string, string> key in v.Keys)
                    Ui.Key(ix, row, keysH, key.Key, key.Value, KeyText);
                return;
            }
            float levelW = 104f * s;
            foreach (PanelMember member in v.Members)
            {
                // Names over 18 characters keep 18 and gain an ellipsis, so they run to 19
                // characters.
                string name = member.Name.Length > (18) ? member.Name.Substring(0, 18) + "…" : member.Name;
                Rect trail = new Rect(ix + iw - levelW, row, levelW, lineH);
                // Connecting takes precedence over muted, and muted over the level meter.
                if (member.Connecting)
                {
                    Ui.Label(new Rect(ix, row, iw - levelW, lineH), "<i>" + name + "</i>" , 18f, Ui.Muted, TextAnchor.MiddleLeft);
                    Ui.Label(trail, L.T("connecting…"), 14f, Ui.Muted, TextAnchor.MiddleRight);
                }
                else if (member.Muted)
                {
                    Ui.Label(new Rect(ix, row, iw - levelW, lineH), name, 18f, Ui.Red, TextAnchor.MiddleLeft);
                    // A pill, so the mute badge reads as the state change it is rather than a tail of text.
                    float bw = Ui.Width(L.T("MUTED"), 12f, bold: true) + 14f * s;
                    Rect badge = new Rect(trail.xMax - bw, row + (lineH - 18f * s) / 2f, bw, 18f * s);
                    Ui.Panel(badge, Ui.Alpha(Ui.Red, 0.18f), Ui.Alpha(Ui.Red, 0.85f), 9f, 1f);
                    Ui.Label(badge, L.T("MUTED"), 12f, Ui.Red, TextAnchor.MiddleCenter, bold: true);
                }
                else
                {
                    Ui.Label(new Rect(ix, row, iw - levelW, lineH), name, 18f, member.NameColour, TextAnchor.MiddleLeft);
                    Meter(new Rect(trail.x, row + (lineH - 10f * s) / 2f, levelW, 10f * s), member.Level);
                }
                row += lineH;
            }
            if (hasLimit)
            {
                // The remaining time turns orange at 30 seconds or less.
                Ui.Label(new Rect(ix, row, iw, lineH), L.F("{0} remaining", Calls.Clock(v.LimitLeft)), 15f,
                    v.LimitLeft <= 30f ? Ui.Orange : Ui.Muted, TextAnchor.MiddleLeft);
                row += lineH;
            }
            if (hasKeys)
            {
                row += 8f * s;
                float kx = ix;
                foreach (KeyValuePair<string, string> key in v.Keys)
                    kx += Ui.Key(kx, row, keysH, key.Key, key.Value, KeyText) + 16f * s;
            }
        }

        /// <summary>
        /// Ten segments with nine gaps fill the rectangle. For a level of 0.86, round(8.6) = 9
        /// segments light up, and segment index 8 is orange; only the top two segments can turn
        /// orange. Levels of 0.04 or less light nothing.
        /// </summary>
        internal static void Meter(Rect r, float level)
        {
            float s = Ui.S, gap = 2f * s, w = (r.width - gap * 9f) / 10f;
            int lit = Mathf.RoundToInt(level * 10f);
            for (int i = 0; i < 10; i++)
                Ui.Panel(new Rect(r.x + i * (w + gap), r.y, w, r.height),
                    i < lit ? (i >= 8 ? Ui.Orange : Ui.Yellow) : new Color(1f, 1f, 1f, 0.1f),
                    radius: 2f);
        }

        private static float CountdownHeight(bool host)
        {
            // The host's version adds 22 units for the hint line about starting or stopping the
            // run.
            return (56f + (host ? 22f : 0f) + 14f) * Ui.S;
        }

        private static float CountdownBottom(bool host)
        {
            // The screen y just below the countdown. At s = 1 for the host it is 18 + 92 = 110, so
            // DrawRing starts at 120.
            return 18f * Ui.S + CountdownHeight(host);
        }

        internal static void DrawCountdown(float left, bool host)
        {
            float s = Ui.S;
            float w = 420f * s, h = CountdownHeight(host);
            float x = (Screen.width - w) / 2f;
            if (LoadingPlayers.Showing) x = Mathf.Max(x, LoadingPlayers.PanelRight + 20f * s);
            float y = 18f * s, pad = 18f * s;
            // Amber for the final five seconds
            Color accent = left <= 5f ? Ui.Orange : Ui.Yellow;
            Ui.Panel(new Rect(x, y, w, h), Ui.Fill, Ui.Alpha(Ui.Yellow, 0.75f), 14f, 1.5f);
            Rect row = new Rect(x + pad, y + 16f * s, w - pad * 2, 40f * s);
            Ui.Label(row, L.T("RUN STARTS IN"), 24f, Ui.Yellow, TextAnchor.MiddleLeft);
            Ui.Label(row, Calls.Clock(left), 38f, accent, TextAnchor.MiddleRight);
            // The hint line is drawn only for the host, placed inside the extra height
            // CountdownHeight adds.
            if (host)
                Ui.Label(new Rect(x + pad, y + 58f * s, w - pad * 2, 22f * s),
                    L.T("Click Start again to call it off  ·  Shift-click to start now"), KeyText, Ui.Muted, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Left is clamped at zero, so an overdue ring shows 0 rather than a negative time.
        /// </summary>
        internal static RingView LiveRing(Calls.Ring ring)
        {
            return new RingView
            {
                Ask = ring.Ask,
                Into = ring.Into,
                OnCall = Calls.OnCall,
                Who = Calls.NameOf(ring.From),
                LimitSeconds = ring.LimitSeconds,
                Left = Mathf.Max(0f, ring.Expires - Time.unscaledTime)
            };
        }

        /// <summary>
        /// At s = 1 the panel height is 18 + 32 + 4 + 48 + 54 + 10.8 = 166.8. frac is the share of
        /// ring time left; the clock and bar turn orange below a quarter.
        /// </summary>
        internal static void DrawRing(RingView ring, float below)
        {
            float s = Ui.S;
            float w = 500f * s, pad = 18f * s;
            // Heights must match the layout below
            float panelH = pad + 32f * s + 4f * s + 24f * s * 2 + (10f + 24f + 16f + 4f) * s + pad * 0.6f;
            float x = (Screen.width - w) / 2f;
            if (LoadingPlayers.Showing) x = Mathf.Max(x, LoadingPlayers.PanelRight + 20f * s);
            // Below the countdown when that's up, so the two don't land on each other
            float y = below > 0f ? below + 10f * s : 70f * s;
            float frac = Mathf.Clamp01(ring.Left / Calls.RingSeconds);
            Ui.Panel(new Rect(x, y, w, panelH), Ui.Fill, Ui.Alpha(Ui.Yellow, 0.9f), 14f, 2f);
            float ix = x + pad;
            float iw = w - pad * 2f;
            float row = y + pad;
            string who = "<color=" + Hex(Ui.Yellow) + ">" + ring.Who + "</color>";
            string title, l2, l3;
            if (ring.Ask)
            {
                title = L.T("CALL REQUEST");
                l2 = ring.OnCall ? L.F("{0} would like to join your call", who) : L.F("{0} would like a 1-on-1 with you", who);
                l3 = L.T("Only the people on the call hear each other.");
            }
            else
            {
                title = L.T("INCOMING CALL");
                l2 = ring.Into ? L.F("{0} wants you on their call", who) : L.F("{0} is calling you", who);
                // The limit is shown in whole minutes by integer division, so 150 s reads "Up to 2
                // min".
                l3 = ring.LimitSeconds > 0 ? L.F("Up to {0} min. Only the people on it hear you.", ring.LimitSeconds / 60) : L.T("Only the people on the call hear you.");
            }
            Ui.Label(new Rect(ix, row, iw, 32f * s), title, 26f, Ui.Yellow, TextAnchor.MiddleLeft);
            Ui.Label(new Rect(ix, row, iw, 32f * s), Calls.Clock(ring.Left), 18f, frac < 0.25f ? Ui.Orange : Ui.Muted, TextAnchor.MiddleRight);
            row += 32f * s + 4f * s;
            Ui.Label(new Rect(ix, row, iw, 24f * s), l2, 18f, Ui.Text, TextAnchor.MiddleLeft);
            row += 24f * s;
            Ui.Label(new Rect(ix, row, iw, 24f * s), l3, 14f, Ui.Muted, TextAnchor.MiddleLeft);
            row += 24f * s + 10f * s;
            // The decline key starts after the answer key's returned width plus a 22·s gap.
            float kx = ix + Ui.Key(ix, row, 24f * s, KeyCap(ModConfig.CallAnswerKey.Value), ring.Ask ? L.T("Accept") : L.T("Answer"), 15f) + 22f * s;
            Ui.Key(kx, row, 24f * s, KeyCap(ModConfig.CallDeclineKey.Value), L.T("Decline"), 15f);
            row += 24f * s + 16f * s;
            Ui.Panel(new Rect(ix, row, iw, 4f * s), new Color(1f, 1f, 1f, 0.1f), radius: 2f);
            // The progress bar is at least 4·s wide, so it stays visible when no time is left.
            Ui.Panel(new Rect(ix, row, Mathf.Max(4f * s, iw * frac), 4f * s), frac < 0.25f ? Ui.Orange : Ui.Yellow, radius: 2f);
        }

        // ---- pop-ups: moderator actions ------------------------------------

        private static readonly List<ActionCard> Actions = new List<ActionCard>();
    }
}
