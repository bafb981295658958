using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using LateJoinPlus.Core;
using LateJoinPlus.Settings;
using static LateJoinPlus.Settings.SettingsMenu;

namespace LateJoinPlus.Moderation;

/// <summary>
/// Call keys, and the on-screen overlay for a call: the call panel, the
/// invitation, the run countdown and the moderator-action pop-ups.
/// </summary>
static class CallOverlay
{
    /// <summary>How long a pop-up stays on screen.</summary>
    const float ActionSeconds = 8f;

    /// <summary>Pop-ups at once; the oldest go first.</summary>
    const int MaxActions = 4;

    const float KeyText = 13f;

    static readonly List<ActionCard> Actions = new List<ActionCard>();

    internal sealed class ActionCard
    {
        internal string Verb, Target, Sub;
        internal Color Colour;
        internal float Until;

        /// <summary>When the card was made, and whether it has been on screen yet.</summary>
        internal float Added;
        internal bool Drawn;
        /// <summary>
        /// Target must not be null; Card always sets it, "" when the entry has none.
        /// </summary>
        internal string Title => Verb + (Target.Length > 0 ? " " + Target : "");
    }

    /// <summary>How many pop-ups this client has queued.</summary>
    internal static int Shown;

    /// <summary>
    /// Reads MenuManager's private currentMenuPage field; MenuOpen catches any failure here.
    /// </summary>
    static readonly AccessTools.FieldRef<MenuManager, MenuPage> CurrentPage =
        AccessTools.FieldRefAccess<MenuManager, MenuPage>("currentMenuPage");

    internal static readonly Color Cyan = new Color(0.37f, 0.84f, 1f);
    internal static readonly Color Amber = Ui.Orange;

    /// <summary>When the ringing next chimes - the first note, at once.</summary>
    static float _nextChime;

    /// <summary>Which note the next chime is.</summary>
    static int _chimeStep;

    internal static void RingStarted()
    {
        // Zero is always in the past, so the next Chime plays the first note at once.
        _nextChime = 0f;
        _chimeStep = 0;
    }

    /// <summary>
    /// The ring's chime, for as long as it rings: the game's own menu click, two
    /// notes close together, high then low, then a pause of a few seconds.
    /// </summary>
    static void Chime()
    {
        if (Calls.Incoming == null || !ModConfig.RingSound.Value)
        {
            return;
        }
        float now = Time.unscaledTime;
        if (now < _nextChime)
        {
            return;
        }
        MenuManager menu = MenuManager.instance;
        if (menu == null)
        {
            return;
        }
        try
        {
            // The first note at pitch 1.25, the second at the normal pitch.
            menu.MenuEffectClick(MenuManager.MenuClickEffectType.Confirm, null, _chimeStep == 0 ? 1.25f : 1f, 0.6f, true, false);
        }
        catch
        {
        }
        // Steps alternate 0, 1, 0: after the high note the low one follows in 0.18 s, then 2.6 s
        // of quiet before the next high note.
        _chimeStep = (_chimeStep + 1) % 2;
        _nextChime = now + (_chimeStep == 1 ? 0.18f : 2.6f);
    }

    /// <summary>Accepting and declining an invitation, and leaving a call.</summary>
    internal static void Keys()
    {
        try
        {
            Chime();
            // No keys while the chat is being typed in, so typing a key letter never answers or
            // leaves a call.
            if (!PhotonNetwork.InRoom || Typing())
            {
                return;
            }
            if (Calls.Incoming != null)
            {
                // At most one action per frame: answering or declining returns before the leave
                // key is checked.
                if (Down(ModConfig.CallAnswerKey.Value))
                {
                    Calls.Answer(true);
                    return;
                }
                if (Down(ModConfig.CallDeclineKey.Value))
                {
                    Calls.Answer(false);
                    return;
                }
            }
            if (Calls.OnCall && Down(ModConfig.CallLeaveKey.Value))
            {
                Calls.Leave();
            }
        }
        catch (Exception e)
        {
            Log.Debug("Call keys: " + e.Message);
        }
    }

    /// <summary>
    /// KeyCode.None means unbound and is never pressed.
    /// </summary>
    static bool Down(KeyCode key) => key != KeyCode.None && Input.GetKeyDown(key);

    static bool Typing()
    {
        ChatManager chat = ChatManager.instance;
        return chat != null && chat.StateIsActive();
    }

    /// <summary>The call panel in a corner, the invitation in the middle, and the run countdown at the top.</summary>
    internal static void Draw()
    {
        // Draws on the Repaint event only, so the layout pass and input events draw nothing.
        if (Event.current == null || Event.current.type != EventType.Repaint || !PhotonNetwork.InRoom)
        {
            return;
        }
        // A ring still going out shows the panel too; it hides while a menu is open.
        bool panel = ModConfig.ShowCallPanel.Value && (Calls.OnCall || Calls.RingingActor != 0) && !MenuOpen();
        bool countdown = RunControl.CountingDown && SemiFunc.RunIsLobbyMenu();
        if (!panel && Calls.Incoming == null && !countdown)
        {
            return;
        }
        Wrap(() =>
        {
            // The countdown first and highest.
            if (countdown)
            {
                DrawCountdown(Mathf.Max(0f, RunControl.ShownUntil - Time.unscaledTime), PhotonNetwork.IsMasterClient);
            }
            if (Calls.Incoming != null)
            {
                // Under the countdown when both stand at once.
                DrawRing(LiveRing(Calls.Incoming), countdown ? CountdownBottom(PhotonNetwork.IsMasterClient) : 0f);
            }
            if (panel)
            {
                DrawPanel(LivePanel());
            }
        });
    }

    /// <summary>
    /// Draws with a plain GUI state and puts the GUI's colours and matrix back
    /// the way they were, however the draw left them.
    /// </summary>
    internal static void Wrap(Action draw)
    {
        Color color = GUI.color;
        Color content = GUI.contentColor;
        Color back = GUI.backgroundColor;
        Matrix4x4 matrix = GUI.matrix;
        // Identity matrix and white colours so drawing comes out the same whatever state other GUI
        // code left.
        GUI.matrix = Matrix4x4.identity;
        GUI.color = Color.white;
        GUI.contentColor = Color.white;
        GUI.backgroundColor = Color.white;
        try
        {
            draw();
        }
        finally
        {
            GUI.color = color;
            GUI.contentColor = content;
            GUI.backgroundColor = back;
            GUI.matrix = matrix;
        }
    }

    /// <summary>
    /// Short caps for keys whose enum names are long or numbered differently; Mouse2 is the third
    /// button, so "MOUSE 3".
    /// </summary>
    internal static string KeyCap(KeyCode key) => key switch
    {
        KeyCode.None => "",
        KeyCode.CapsLock => "CAPS",
        KeyCode.LeftAlt => "ALT",
        KeyCode.Mouse3 => "MOUSE 4",
        KeyCode.Mouse4 => "MOUSE 5",
        KeyCode.Mouse2 => "MOUSE 3",
        KeyCode.PageUp => "PG UP",
        KeyCode.PageDown => "PG DN",
        KeyCode.Backspace => "BKSP",
        _ => key.ToString().ToUpperInvariant(),
    };

    private static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

    /// <summary>
    /// The moderator actions that come up as a pop-up: all but calls, imported
    /// history and the end of a block.
    /// </summary>
    static bool Notable(HistoryKind kind) => kind switch
    {
        HistoryKind.Call or HistoryKind.Imported or HistoryKind.BlockEnded => false,
        _ => true,
    };

    /// <summary>
    /// Queues a moderator action for the pop-up, when the pop-up toggle is on,
    /// and counts it shown.
    /// </summary>
    internal static void ShowAction(HistoryEntry e)
    {
        if (e == null || !Notable(e.Kind) || ModConfig.ShowModeratorActions == null || !ModConfig.ShowModeratorActions.Value)
        {
            return;
        }
        ActionCard card = Card(e);
        Actions.Add(card);
        Shown++;
        Log.Debug("Pop-up queued: " + card.Title + (string.IsNullOrEmpty(e.By) ? "" : " by " + Short(e.By, 24)) + ".");
        // Trims from the front, so the oldest cards go; five queued leave the newest four.
        if (Actions.Count > MaxActions)
        {
            Actions.RemoveRange(0, Actions.Count - MaxActions);
        }
    }

    /// <summary>One history entry as a card, translated for this client.</summary>
    internal static ActionCard Card(HistoryEntry e)
    {
        string colour = e.Colour();
        Color tint = Ui.Yellow;
        // That blue is swapped for the mod's yellow; any other colour is parsed, and on a failed
        // parse tint is left as TryParseHtmlString sets it.
        if (colour != "#7ec8ff")
        {
            ColorUtility.TryParseHtmlString(colour, out tint);
        }
        string by = string.IsNullOrEmpty(e.By) ? "" : L.F("by {0}", Short(e.By, 24));
        string detail = string.IsNullOrEmpty(e.Detail) ? "" : Short(L.Remote(e.Detail), 44);
        return new ActionCard
        {
            Verb = L.T(e.Title()),
            Target = string.IsNullOrEmpty(e.Target) ? "" : Short(L.Remote(e.Target), 28),
            Sub = by + (by.Length > 0 && detail.Length > 0 ? "  ·  " : "") + detail,
            Colour = tint,
            Until = Time.unscaledTime + ActionSeconds,
            Added = Time.unscaledTime,
        };
    }

    /// <summary>
    /// Keeps the result max characters long, the ellipsis included: Short("abcdef", 4) gives
    /// "abc…".
    /// </summary>
    static string Short(string s, int max) => s.Length <= max ? s : s.Substring(0, max - 1) + "…";

    /// <summary>The moderator-action pop-ups, dropping those that have run out.</summary>
    internal static void DrawActions()
    {
        if (Actions.Count == 0 || Event.current == null || Event.current.type != EventType.Repaint)
        {
            return;
        }
        float now = Time.unscaledTime;
        // Leaving the room clears every card, not only the expired ones.
        Actions.RemoveAll(c => c.Until <= now || !PhotonNetwork.InRoom);
        if (Actions.Count == 0)
        {
            return;
        }
        Wrap(() => DrawCards(Actions, true));
    }

    /// <summary>
    /// The pop-up cards, one above another, newest at the bottom.
    /// </summary>
    /// <param name="live">Whether the cards fade out and log the time until they are first drawn.</param>
    internal static void DrawCards(List<ActionCard> cards, bool live)
    {
        float s = Ui.S;
        float w = 430f * s;
        float h = 58f * s;
        float pad = 16f * s;
        float x = (Screen.width - w) / 2f;
        if (LoadingPlayers.Showing)
        {
            x = Mathf.Max(x, LoadingPlayers.PanelRight + 20f * s);
        }
        float y = Screen.height * 0.89f - h;
        // Newest drawn first, at the bottom; each earlier card goes h + 8 up the screen.
        for (int i = cards.Count - 1; i >= 0; i--)
        {
            ActionCard card = cards[i];
            // Once, when the card first reaches the screen.
            if (live && !card.Drawn)
            {
                card.Drawn = true;
                Log.Debug("Pop-up on screen after " + (int)((Time.unscaledTime - card.Added) * 1000f) + " ms: " + card.Title + ".");
            }
            // Full opacity until the last half-second, then fades linearly to zero at Until.
            float alpha = live ? Mathf.Clamp01((card.Until - Time.unscaledTime) / 0.5f) : 1f;
            Ui.Panel(new Rect(x, y, w, h), Ui.Alpha(Ui.Fill, Ui.Fill.a * alpha), Ui.Alpha(card.Colour, 0.75f * alpha), 12f);
            // A dot of the action's colour.
            float dot = 10f * s;
            Ui.Panel(new Rect(x + pad, y + (h - dot) / 2f, dot, dot), Ui.Alpha(card.Colour, alpha), null, 5f);
            float tx = x + pad + dot + 12f * s;
            float tw = w - (tx - x) - pad;
            string top = card.Verb.ToUpperInvariant() + (card.Target.Length > 0 ? "  <color=" + Hex(Ui.Text) + ">" + card.Target + "</color>" : "");
            Ui.Label(new Rect(tx, y + 6f * s, tw, 26f * s), top, 20f, Ui.Alpha(card.Colour, alpha));
            Ui.Label(new Rect(tx, y + 31f * s, tw, 20f * s), card.Sub, 14f, Ui.Alpha(Ui.Muted, alpha));
            y -= h + 8f * s;
        }
    }

    static bool MenuOpen()
    {
        try
        {
            if (SettingsMenu.Showing)
            {
                return true;
            }
            MenuManager menu = MenuManager.instance;
            // A page carrying MenuPageEsc counts as an open menu.
            MenuPage page = menu != null ? CurrentPage(menu) : null;
            return page != null && page.GetComponent<MenuPageEsc>() != null;
        }
        catch
        {
            return false;
        }
    }

    static PanelView LivePanel()
    {
        var view = new PanelView { Corner = ModConfig.CallPanelCorner?.Value ?? ModConfig.Corner.TopRight };
        if (!Calls.OnCall)
        {
            view.Ringing = true;
            // Asking is a ring out to the host while this client may not ring, shown as a request.
            view.Asking = !Calls.MayRing
                && Calls.RingingActor == (PhotonNetwork.MasterClient?.ActorNumber ?? -1);
            view.RingName = Calls.NameOf(Calls.RingingActor);
            view.RingLeft = Mathf.Max(0f, Calls.RingingUntil - Time.unscaledTime);
            return view;
        }
        view.Title = CallVoice.TalkingOut ? L.T("TALKING TO EVERYONE") : Calls.Team ? L.T("TEAM CALL") : L.T("ON A CALL");
        view.TitleColour = CallVoice.TalkingOut ? Ui.Orange : Ui.Yellow;
        // Ordered by false before true, so the local player comes first and the others keep their
        // order.
        foreach (int actor in Calls.Members.OrderBy(a => a != Calls.LocalActor))
        {
            bool me = actor == Calls.LocalActor;
            // Others show as connecting until they have arrived.
            view.Members.Add(new PanelMember
            {
                Name = Calls.NameOf(actor),
                Connecting = !me && !Calls.Arrived.Contains(actor),
                Muted = CallVoice.IsMuted(actor),
                Level = CallVoice.Level(actor),
                NameColour = me ? CallVoice.TalkingOut ? Ui.Orange : Ui.Yellow
                    : CallVoice.IsTalkingOut(actor) ? Ui.Orange : Ui.Text,
            });
        }
        // A zero or lower EndsAt means no limit; LimitLeft then stays -1 and the limit row is
        // hidden.
        if (Calls.EndsAt > 0f)
        {
            view.LimitLeft = Mathf.Max(0f, Calls.EndsAt - Time.unscaledTime);
        }
        AddKeys(view);
        return view;
    }

    /// <summary>The panel's key hints, from the player's own keys.</summary>
    static void AddKeys(PanelView view)
    {
        KeyCode talk = ModConfig.CallTalkOutKey?.Value ?? KeyCode.None;
        if (talk != KeyCode.None)
        {
            view.Keys.Add(new KeyValuePair<string, string>(KeyCap(talk), L.T("hold: everyone")));
        }
        // The leave hint always shows, "" on the cap when unbound.
        view.Keys.Add(new KeyValuePair<string, string>(KeyCap(ModConfig.CallLeaveKey.Value), L.T("leave")));
    }

    static float KeysWidth(List<KeyValuePair<string, string>> keys)
    {
        float s = Ui.S;
        float cap = 22f * s;
        float w = 0f;
        foreach (var key in keys)
        {
            // Each hint: cap at least 22 wide, 6 gap, label, 16 before the next; must match what
            // Ui.Key draws, or the panel may be too narrow.
            w += Mathf.Max(cap, Ui.Width(key.Key, KeyText, true) + 12f * s) + 6f * s
                + Ui.Width(key.Value, KeyText, false) + 16f * s;
        }
        return w;
    }

    internal static void DrawPanel(PanelView v)
    {
        float s = Ui.S;
        float pad = 14f * s;
        float rowH = 30f * s;
        float row = 25f * s;
        float bars = 22f * s;
        float meterW = 104f * s;
        // Ringing always shows two rows: name and clock, then the waiting line.
        int rows = v.Ringing ? 2 : v.Members.Count;
        bool limitRow = !v.Ringing && v.LimitLeft >= 0f;
        bool keysRow = !v.Ringing && v.Keys.Count > 0;
        float w = Mathf.Max(320f * s, pad * 2f + (keysRow ? KeysWidth(v.Keys) : 0f));
        float h = pad + rowH + 6f * s + rows * row + (limitRow ? row : 0f) + (keysRow ? 8f * s + bars : 0f) + pad;
        // Corner.None counts as bottom-right.
        bool right = v.Corner == ModConfig.Corner.None || v.Corner == ModConfig.Corner.TopRight || v.Corner == ModConfig.Corner.BottomRight;
        bool bottom = v.Corner == ModConfig.Corner.None || v.Corner == ModConfig.Corner.BottomLeft || v.Corner == ModConfig.Corner.BottomRight;
        float x = right ? Screen.width - w - 16f * s : 16f * s;
        // The given height if there is one, else the corner's.
        float y = v.Y >= 0f ? v.Y
            : bottom ? Screen.height - h - 16f * s : Mathf.Max(90f * s, Screen.height * (right ? 0.37f : 0.2f));
        Ui.Panel(new Rect(x, y, w, h), Ui.Fill, Ui.Alpha(Ui.Yellow, 0.55f), 12f);

        float ix = x + pad;
        float iw = w - pad * 2;
        float cy = y + pad;
        string title = v.Ringing ? (v.Asking ? L.T("CALL REQUEST") : L.T("RINGING")) : v.Title;
        Ui.Label(new Rect(ix, cy, iw, rowH), title, 23f, v.Ringing ? Ui.Yellow : v.TitleColour);
        // The mod's initials at the right of the title row, small and quiet.
        Ui.Label(new Rect(ix, cy, iw, rowH), "LJ+", KeyText, Ui.Alpha(Ui.Muted, 0.8f), TextAnchor.MiddleRight);
        cy += rowH;
        Ui.Line(new Rect(ix, cy + 2f * s, iw, Mathf.Max(1f, s)), Ui.Alpha(Ui.Yellow, 0.25f));
        cy += 6f * s;

        if (v.Ringing)
        {
            Ui.Label(new Rect(ix, cy, iw, row), v.RingName, 18f);
            Ui.Label(new Rect(ix, cy, iw, row), Calls.Clock(v.RingLeft), 18f, Ui.Yellow, TextAnchor.MiddleRight);
            cy += row;
            Ui.Label(new Rect(ix, cy, iw, row), v.Asking ? L.T("Waiting for the host to answer…") : L.T("Waiting for them to answer…"), 14f, Ui.Muted);
            return;
        }

        foreach (var m in v.Members)
        {
            // Cut at 18 characters with an ellipsis added, unlike Short, which includes it in the
            // length.
            string name = m.Name.Length > 18 ? m.Name.Substring(0, 18) + "…" : m.Name;
            Rect meter = new Rect(ix + iw - meterW, cy, meterW, row);
            if (m.Connecting)
            {
                // Italic and grey, and the word where the meter stands.
                Ui.Label(new Rect(ix, cy, iw - meterW, row), "<i>" + name + "</i>", 18f, Ui.Muted);
                Ui.Label(meter, L.T("connecting…"), 14f, Ui.Muted, TextAnchor.MiddleRight);
            }
            else if (m.Muted)
            {
                Ui.Label(new Rect(ix, cy, iw - meterW, row), name, 18f, Ui.Red);
                // A red badge where the meter stands.
                float badge = Ui.Width(L.T("MUTED"), 12f, true) + 14f * s;
                Rect tag = new Rect(meter.xMax - badge, cy + (row - 18f * s) / 2f, badge, 18f * s);
                Ui.Panel(tag, Ui.Alpha(Ui.Red, 0.18f), Ui.Alpha(Ui.Red, 0.85f), 9f, 1f);
                Ui.Label(tag, L.T("MUTED"), 12f, Ui.Red, TextAnchor.MiddleCenter, true);
            }
            else
            {
                Ui.Label(new Rect(ix, cy, iw - meterW, row), name, 18f, m.NameColour);
                Meter(new Rect(meter.x, cy + (row - 10f * s) / 2f, meterW, 10f * s), m.Level);
            }
            cy += row;
        }
        if (limitRow)
        {
            Ui.Label(new Rect(ix, cy, iw, row), L.F("{0} remaining", Calls.Clock(v.LimitLeft)), 15f,
                v.LimitLeft <= 30f ? Ui.Orange : Ui.Muted);
            cy += row;
        }
        // The keys to press: cap and what it does.
        if (keysRow)
        {
            cy += 8f * s;
            float kx = ix;
            foreach (var key in v.Keys)
            {
                kx += Ui.Key(kx, cy, bars, key.Key, key.Value, KeyText) + 16f * s;
            }
        }
    }

    /// <summary>Ten bars, lit to the level.</summary>
    static void Meter(Rect r, float level)
    {
        float s = Ui.S;
        float gap = 2f * s;
        float bar = (r.width - gap * 9f) / 10f;
        // Level 0.55 rounds to 6 lit bars; the ninth and tenth bars, lit at 0.85 and above, are
        // orange.
        int lit = Mathf.RoundToInt(level * 10f);
        for (int i = 0; i < 10; i++)
        {
            Ui.Panel(new Rect(r.x + i * (bar + gap), r.y, bar, r.height),
                i < lit ? (i >= 8 ? Ui.Orange : Ui.Yellow) : new Color(1f, 1f, 1f, 0.1f), null, 2f);
        }
    }

    /// <summary>The countdown card's height; taller for the host, who gets the shortcut line.</summary>
    static float CountdownHeight(bool host)
    {
        // 56 for the title row, 22 for the host's shortcut line, 14 of bottom padding: 92 at scale
        // 1 for the host, 70 otherwise.
        return (56f + (host ? 22f : 0f) + 14f) * Ui.S;
    }

    /// <summary>How far down the screen a stacked card may start - its own top has to be below this.</summary>
    static float CountdownBottom(bool host)
    {
        // With y at 18, this is the card's bottom edge; DrawRing adds 10 more below it.
        return 18f * Ui.S + CountdownHeight(host);
    }

    internal static void DrawCountdown(float left, bool host)
    {
        float s = Ui.S;
        float w = 420f * s;
        float h = CountdownHeight(host);
        float x = (Screen.width - w) / 2f;
        // Beside the players panel while it is open, so neither drawing covers the other.
        if (LoadingPlayers.Showing)
        {
            x = Mathf.Max(x, LoadingPlayers.PanelRight + 20f * s);
        }
        float y = 18f * s;
        float pad = 18f * s;
        Color tint = left <= 5f ? Ui.Orange : Ui.Yellow;
        Ui.Panel(new Rect(x, y, w, h), Ui.Fill, Ui.Alpha(Ui.Yellow, 0.75f), 14f);
        Rect top = new Rect(x + pad, y + 16f * s, w - pad * 2, 40f * s);
        Ui.Label(top, L.T("RUN STARTS IN"), 24f, Ui.Yellow);
        Ui.Label(top, Calls.Clock(left), 38f, tint, TextAnchor.MiddleRight);
        if (host)
        {
            Ui.Label(new Rect(x + pad, y + 58f * s, w - pad * 2, 22f * s),
                L.T("Click Start again to call it off  ·  Shift-click to start now"), KeyText, Ui.Muted);
        }
    }

    static RingView LiveRing(Calls.Ring ring) => new RingView
    {
        Ask = ring.Ask,
        Into = ring.Into,
        OnCall = Calls.OnCall,
        Who = Calls.NameOf(ring.From),
        LimitSeconds = ring.LimitSeconds,
        Left = Mathf.Max(0f, ring.Expires - Time.unscaledTime),
    };

    internal static void DrawRing(RingView ring, float below)
    {
        float s = Ui.S;
        float w = 500f * s;
        float pad = 18f * s;
        float head = 32f * s;
        float line = 24f * s;
        float keys = 24f * s;
        // pad + head + 4 + line + line + 10 + keys + 16 + 4 + pad * 0.6.
        float h = pad + head + 4f * s + line * 2 + 10f * s + keys + 16f * s + 4f * s + pad * 0.6f;
        float x = (Screen.width - w) / 2f;
        // Beside the players panel while it is open, as the run countdown's card is.
        if (LoadingPlayers.Showing)
        {
            x = Mathf.Max(x, LoadingPlayers.PanelRight + 20f * s);
        }
        // Under the run countdown when both stand at once.
        float y = below > 0f ? below + 10f * s : 70f * s;
        // The bar measures against a fixed 30 seconds; longer rings show a full bar until under 30
        // s remain.
        float left = Mathf.Clamp01(ring.Left / 30f);
        Ui.Panel(new Rect(x, y, w, h), Ui.Fill, Ui.Alpha(Ui.Yellow, 0.9f), 14f, 2f);
        float ix = x + pad;
        float iw = w - pad * 2;
        float cy = y + pad;
        string who = "<color=" + Hex(Ui.Yellow) + ">" + ring.Who + "</color>";
        string title;
        string subject;
        string note;
        if (ring.Ask)
        {
            title = L.T("CALL REQUEST");
            subject = ring.OnCall ? L.F("{0} would like to join your call", who) : L.F("{0} would like a 1-on-1 with you", who);
            note = L.T("Only the people on the call hear each other.");
        }
        else
        {
            title = L.T("INCOMING CALL");
            subject = ring.Into ? L.F("{0} wants you on their call", who) : L.F("{0} is calling you", who);
            // Integer division: a 90-second limit shows as 1 min.
            note = ring.LimitSeconds > 0 ? L.F("Up to {0} min. Only the people on it hear you.", ring.LimitSeconds / 60) : L.T("Only the people on the call hear you.");
        }
        Ui.Label(new Rect(ix, cy, iw, head), title, 26f, Ui.Yellow);
        Ui.Label(new Rect(ix, cy, iw, head), Calls.Clock(ring.Left), 18f, left < 0.25f ? Ui.Orange : Ui.Muted, TextAnchor.MiddleRight);
        cy += head + 4f * s;
        Ui.Label(new Rect(ix, cy, iw, line), subject, 18f);
        cy += line;
        Ui.Label(new Rect(ix, cy, iw, line), note, 14f, Ui.Muted);
        cy += line + 10f * s;
        float accept = Ui.Key(ix, cy, keys, KeyCap(ModConfig.CallAnswerKey.Value), ring.Ask ? L.T("Accept") : L.T("Answer"), 15f);
        Ui.Key(ix + accept + 22f * s, cy, keys, KeyCap(ModConfig.CallDeclineKey.Value), L.T("Decline"), 15f);
        // The time left, as a thin bar under the keys.
        cy += keys + 16f * s;
        Ui.Panel(new Rect(ix, cy, iw, 4f * s), new Color(1f, 1f, 1f, 0.1f), null, 2f);
        // At least 4 wide, so an expiring ring still shows a sliver.
        Ui.Panel(new Rect(ix, cy, Mathf.Max(4f * s, iw * left), 4f * s), left < 0.25f ? Ui.Orange : Ui.Yellow, null, 2f);
    }

    /// <summary>One call member as the panel shows them.</summary>
    internal sealed class PanelMember
    {
        internal string Name;
        internal bool Connecting, Muted;
        internal float Level;
        internal Color NameColour = Ui.Text;
    }

    /// <summary>Everything the panel shows.</summary>
    internal sealed class PanelView
    {
        internal bool Ringing, Asking;
        internal string RingName;
        internal float RingLeft;
        internal string Title;
        internal Color TitleColour;
        internal ModConfig.Corner Corner;
        internal List<PanelMember> Members = new List<PanelMember>();
        /// <summary>
        /// Negative means no time limit, which hides the limit row.
        /// </summary>
        internal float LimitLeft = -1f;
        internal List<KeyValuePair<string, string>> Keys = new List<KeyValuePair<string, string>>();

        /// <summary>Where it stands, or negative for the corner's spot.</summary>
        internal float Y = -1f;
    }

    /// <summary>The invitation's card.</summary>
    internal sealed class RingView
    {
        internal bool Ask;
        internal bool Into;
        internal bool OnCall;
        internal string Who;
        internal int LimitSeconds;
        internal float Left;
    }
}
