/*
 * Draws phone-style IMGUI screens and tracks the state behind them. These include inbox rows, an
 * open conversation with quick replies and a typing field, a staff list for removing or muting a
 * player, drop-down banners, a call timer and recent-call list, volume side buttons and a ringing
 * shake. Most screens queue rows with Add(height, draw, spots), and clicks are handed to Do with a
 * string key and a closure instead of acting inline. Static fields carry state between frames: the
 * draft, quick-reply expansion, admin pick, banner queues and call tracking. FollowCall must run
 * each frame for CallPill and RecentRows to see calls start and end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;

namespace LateJoinPlus.Moderation;

internal static partial class CallPhone
{
    /// <summary>
    /// Draws one inbox entry: an initial avatar, the name, the age of the last message, a preview
    /// and an unread badge. A mouse click, FakeClick or Pressed(spot) opens the thread through Do.
    /// </summary>
    private static void ThreadRow(Rect r, Texts.Thread t, string spot)
    {
        // The row is inset by 3*S above and below, so stacked rows leave a 6*S gap. The rect is
        // stored in Ui.Spots under its spot name.
        var row = new Rect(r.x, r.y + 3 * S, r.width, r.height - 6 * S);
        Ui.Spots[spot] = row;
        Ui.Panel(row, new Color(1f, 1f, 1f, UsingMouse && Ui.Hover(row) ? 0.07f : 0.04f), null, 10f, 1.5f);
        Highlight(row, spot);
        var dot = 34f * S;
        var avatar = new Rect(row.x + 8f * S, row.center.y - dot / 2f, dot, dot);
        Ui.Panel(avatar, new Color(0.22f, 0.21f, 0.19f), Ui.Alpha(Ui.Text, 0.2f), 99f, 1f);
        Ui.Label(avatar, Initial(PhoneName(t.Name, 0)), 15f, Ui.Text, TextAnchor.MiddleCenter, true);
        var textX = avatar.xMax + 8f * S;
        var width = row.xMax - textX - 10f * S;
        // For a thread with no messages, last is null, so both the age text and the preview become
        // empty strings.
        var last = t.Messages.Count > 0 ? t.Messages[t.Messages.Count - 1] : null;
        var when = last != null ? Store.Ago(last.At) : "";
        // The timestamp width is reserved first, so the name label is shortened by FitRow rather
        // than running under the age text.
        var whenW = Ui.Width(when, 10f) + 4f * S;
        Ui.Label(new Rect(textX, row.y + 5 * S, width - whenW, 20 * S), FitRow(PhoneName(t.Name, 0), 14f, width - whenW, true), 14f, Ui.Text, TextAnchor.MiddleLeft, true);
        Ui.Label(new Rect(textX, row.y + 5 * S, width, 20 * S), when, 10f, Ui.Muted, TextAnchor.MiddleRight);
        var preview = last == null ? "" : (last.Mine ? L.T("You") + ": " : "") + last.Shown;
        // With unread messages, the preview narrows by 26*S to clear the count dot placed at
        // row.xMax - 30*S.
        var pw = t.Unread > 0 ? width - 26 * S : width;
        Ui.Label(new Rect(textX, row.y + 25 * S, pw, 18 * S), FitRow(preview, 12f, pw, false), 12f, t.Unread > 0 ? Ui.Text : Ui.Muted, TextAnchor.MiddleLeft);
        CountDot(new Rect(row.xMax - 30 * S, row.y + 25 * S, 20 * S, 18 * S), t.Unread, Ui.Green, new Color(0.06f, 0.09f, 0.07f));
        if (GUI.Button(row, GUIContent.none, GUIStyle.none) || Ui.FakeClick(row) || Pressed(spot))
        {
            Ui.Click();
            Ui.LastClicked = spot;
            // The actor id is copied into a local so the closure passed to Do keeps the value read
            // when the row was clicked.
            int id = t.Actor;
            Do("thread " + id, () => OpenThread(id));
        }
    }

    /// <summary>
    /// Builds the rows of an open conversation: the last 20 messages with time headers, a "New"
    /// divider and a status line under the newest own message. It then adds the quick-reply tray
    /// and typing field, unless the other player can't be reached or the local player is muted.
    /// </summary>
    private static void ThreadRows(int actor, float width)
    {
        var thread = Texts.ThreadWith(actor);
        var name = thread?.Name
                   ?? PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName;
        Guard.Guard.SafeName(name, actor);
        var reachable = Texts.CanReach(actor);
        // -1 means no tray. It is set to the tray's first row index further down, only when the
        // tray is actually added.
        _trayFrom = -1;
        if (thread != null)
        {
            // MarkNewLine is called while Unread is still nonzero. Zeroing it right after means
            // this runs once per batch of unread messages, not every frame.
            if (thread.Unread > 0)
            {
                MarkNewLine(thread);
                thread.Unread = 0;
            }

            Texts.SeenThread(thread);
            // Only the newest 20 are shown. With 25 messages this is Skip(5); with 8 it is
            // Skip(Max(0, -12)) = Skip(0).
            var shown = thread.Messages.Skip(Mathf.Max(0, thread.Messages.Count - 20)).ToList();
            // Only this message, the newest own one among those shown, can get a delivery status
            // line.
            var lastOwn = shown.LastOrDefault(x => x.Mine);
            long previous = 0;
            foreach (var m in shown)
            {
                // A time header goes before the first message and before any message sent more
                // than 300 seconds after the one before. At 1000 then 1250 there is no header; at
                // 1000 then 1400 there is one.
                if (previous == 0 || m.At - previous > 300)
                {
                    var marked = TextTime(m.At);
                    Add(20, w => Ui.Label(w, marked, 10, Ui.Muted, TextAnchor.MiddleCenter));
                }

                previous = m.At;

                // The "New" divider is drawn just above the message stored in _newLine.
                if (m == _newLine)
                    Add(20, w =>
                    {
                        var label = L.T("New");
                        // Each green line takes half of the width left after the label and 12*S of
                        // padding. The second line starts half the label-plus-padding width right
                        // of the center.
                        var half = (w.width - Ui.Width(label, 10, true) - 12 * S) / 2f;
                        Ui.Line(new Rect(w.x, w.center.y, half, Mathf.Max(1f, S)), Ui.Alpha(Ui.Green, 0.6f));
                        Ui.Line(new Rect(w.center.x + (Ui.Width(label, 10, true) + 12 * S) / 2f, w.center.y, half, Mathf.Max(1f, S)), Ui.Alpha(Ui.Green, 0.6f));
                        Ui.Label(w, label, 10, Ui.Green, TextAnchor.MiddleCenter, true);
                    });

                var bubbleW = width * 0.78f;
                // The paragraph height is divided by S to match the other Add heights here. The 18
                // is padding, and 16 more is added for the "Not sent" line under a failed message.
                var height = Ui.ParagraphHeight(m.Shown, 12f, bubbleW - 16 * S) / S + 18 + (m.Failed ? 16 : 0);
                Add(height, w => Bubble(w, m, bubbleW));
                // Failed messages get no status here. StatusText can still return null, and then
                // no row is added.
                var status = m == lastOwn && !m.Failed ? StatusText(m) : null;
                if (status != null)
                    Add(14, w => Ui.Label(new Rect(w.x, w.y - 2 * S, w.width, w.height), status, 10f,
                        m.Status == Texts.Delivery.Read ? Ui.Cyan : Ui.Muted, TextAnchor.MiddleRight));
            }
        }

        if (thread == null || thread.Messages.Count == 0)
            Note(L.T("No messages yet. Choose a quick reply or type below."), Ui.Muted, width);
        // Both early returns skip the tray, so _trayFrom stays -1 and no sending controls appear.
        if (!reachable)
        {
            Note(L.T("They can't get texts right now."), Ui.Orange, width);
            return;
        }

        if (Texts.IsMuted(Calls.LocalActor))
        {
            Note(L.T("You can't send texts in this lobby."), Ui.Orange, width);
            return;
        }

        _trayFrom = Rows.Count;
        Add(8, w => { });
        // Rows from this index on are later given one shared background by GroupRows.
        var gapAt = Rows.Count;
        Add(6, w => { });
        // Collapsed, the tray shows 3 quick replies plus More in one row of 4. Expanded, it shows
        // every reply plus Less, 3 per row. With 7 replies that is 8 cells in rows of 3, 3 and 2,
        // and the last row holds reply 6 and Less.
        var count = _quickRaised ? Texts.Quick.Length : 3;
        var cells = _quickRaised ? count + 1 : 4;
        var perRow = _quickRaised ? 3 : 4;
        for (int first = 0; first < cells; first += perRow)
        {
            int from = first;
            var rowCells = Mathf.Min(perRow, cells - first);
            // Cells with an index at or past count are the More/Less button, so the row's spot
            // names match its buttons.
            var rowSpots = Enumerable.Range(from, rowCells)
                .Select(c => c < count ? "phone:quick:" + c : "phone:quickmore").ToArray();
            Add(36, w =>
            {
                var g = 6 * S;
                var moreW = 44 * S;
                // Only the row that contains cell index count holds the toggle; collapsed, 0 + 4 >
                // 3.
                var more = from + rowCells > count;
                var cellCount = more ? rowCells - 1 : rowCells;
                // Each cell's width is what remains after the toggle, its gap and the gaps between
                // cells. Max(1) avoids dividing by zero when a row holds only the toggle, for
                // example 6 replies expanded, which leaves a last row of one cell.
                var each = (w.width - (more ? moreW + g : 0) - g * Mathf.Max(0, cellCount - 1)) / Mathf.Max(1, cellCount);
                var x = w.x;
                for (int i = 0; i < cellCount; i++)
                {
                    int c = from + i;
                    var spot = "phone:quick:" + c;
                    if (Btn(new Rect(x, w.y + 3 * S, each, w.height - 6 * S), FitRow(L.T(Texts.Quick[c]), 11f, each - 8 * S), Ui.Cyan, 11f, spot))
                        Do("quick " + c, () => SendText(actor, null, c));
                    x += each + g;
                }

                if (more)
                {
                    var text = _quickRaised ? L.T("Less") : L.T("More");
                    if (Btn(new Rect(w.xMax - moreW, w.y + 3 * S, moreW, w.height - 6 * S), FitRow(text, 11f, moreW - 6 * S), Ui.Muted, 11f, "phone:quickmore"))
                    {
                        // Flips between the collapsed and expanded tray and also sets
                        // _threadToEnd.
                        _quickRaised = !_quickRaised;
                        _threadToEnd = true;
                    }
                }
            }, rowSpots);
        }

        Add(42, w =>
        {
            var send = 58 * S;
            var field = new Rect(w.x, w.y + 4 * S, w.width - send - 6 * S, w.height - 8 * S);
            Ui.Spots["phone:type"] = field;
            Highlight(field, "phone:type");
            // Focus and unfocus requests are one-shot flags, cleared as they are applied, so focus
            // is not forced on every frame.
            if (Pressed("phone:type"))
                _focusType = true;
            if (_focusType)
            {
                _focusType = false;
                GUI.FocusControl(TypeField);
            }

            if (_unfocusType)
            {
                _unfocusType = false;
                GUI.FocusControl(null);
            }

            var e = Event.current;
            var focused = GUI.GetNameOfFocusedControl() == TypeField;
            // Enter in the focused field sends the draft, and Escape drops focus. Use() consumes
            // the key, and the field itself is not drawn during that event.
            if (focused && e.type == EventType.KeyDown && (e.keyCode is KeyCode.Return or KeyCode.KeypadEnter))
            {
                e.Use();
                SendText(actor, _draft, -1);
            }
            else if (focused && e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                e.Use();
                GUI.FocusControl(null);
            }
            else
                _draft = Ui.Field(field, TypeField, _draft, L.T("Type a text…"), 120);
            // The Send button goes through Do, while Enter calls SendText directly.
            if (Btn(new Rect(w.xMax - send, w.y + 4 * S, send, w.height - 8 * S), L.T("Send").ToUpperInvariant(), Ui.Green, 12f, "phone:send"))
                Do("send", () => SendText(actor, _draft, -1));
        }, "phone:type", "phone:send");
        Add(6, w => { });

        GroupRows(gapAt, new Color(0.086f, 0.09f, 0.1f));
    }

    /// <summary>
    /// Texts.Send reports success and, on failure, an optional reason. The draft is cleared only
    /// after a typed text succeeds. A failure with a reason raises a Messages banner, and one
    /// without a reason is silent.
    /// </summary>
    private static void SendText(int actor, string text, int quick)
    {
        if (Texts.Send(actor, text, quick, out var why))
        {
            if (quick < 0)
                _draft = "";
            Ui.Click();
        }
        else if (why != null)
            Banner(L.T("Messages"), why, Tab.Messages);
    }

    /// <summary>
    /// At is Unix seconds shown in local time. Today gives just the clock, yesterday gives
    /// "Yesterday" plus the clock, and older dates give "d MMM" plus the clock in L.Code's culture.
    /// If that culture lookup throws, the invariant culture is used.
    /// </summary>
    internal static string TextTime(long at)
    {
        var sent = DateTimeOffset.FromUnixTimeSeconds(at).LocalDateTime;
        var clock = Clock(sent, ModConfig.PhoneClock24Hour?.Value == true);
        if (sent.Date == DateTime.Now.Date) return clock;
        if (sent.Date == DateTime.Now.Date.AddDays(-1)) return L.F("Yesterday {0}", clock);
        CultureInfo culture;
        try { culture = CultureInfo.GetCultureInfo(L.Code); }
        catch (Exception) { culture = CultureInfo.InvariantCulture; }
        return sent.ToString("d MMM", culture) + " " + clock;
    }
    internal static string StatusText(Texts.Message m)
    {
        // No status is shown for other players' messages, for messages with no positive Id, or for
        // failed ones.
        if (m == null || !m.Mine || m.Id <= 0 || m.Failed) return null;
        return m.Status switch
        {
            Texts.Delivery.Sent => L.T("Sent"),
            Texts.Delivery.Delivered => L.T("Delivered"),
            Texts.Delivery.Read => L.F("Read {0}", Clock(DateTimeOffset.FromUnixTimeSeconds(m.ReadAt).LocalDateTime,
                ModConfig.PhoneClock24Hour?.Value == true)),
            _ => null
        };
    }
    /// <summary>
    /// The bubble width is the text width plus 20*S, capped at bubbleW. Own messages sit right in
    /// green and others sit left in grey. A failed message keeps Margin*S below the body for the
    /// red "Not sent" label.
    /// </summary>
    private static void Bubble(Rect r, Texts.Message m, float bubbleW)
    {
        var shown = m.Shown;
        var w = Mathf.Min(bubbleW, Ui.Width(shown, 12f) + 20 * S);
        var tail = m.Failed ? Margin * S : 6 * S;
        var body = new Rect(m.Mine ? r.xMax - w : r.x, r.y + 3 * S, w, r.height - tail);
        Ui.Panel(body, m.Mine ? new Color(0.16f, 0.5f, 0.26f) : new Color(0.24f, 0.23f, 0.22f), null, 12f, 1.5f);
        Ui.Paragraph(new Rect(body.x + 9 * S, body.y + 5 * S, body.width - 16 * S, body.height - 8 * S), shown, 12f, Ui.Text);
        if (m.Failed)
            Ui.Label(new Rect(r.x, body.yMax, r.width, 16 * S), L.T("Not sent"), 11, Ui.Red, m.Mine ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft);
    }

    private static void AdminRows(float width) => PhoneAdminRows(width);

    /// <summary>
    /// The picked player's row is tinted and outlined red. A mark shows Host, else Mod, else
    /// Protected, and a click toggles the pick.
    /// </summary>
    private static void AdminPersonRow(Rect r, AdminPanel.Person p, string spot)
    {
        var row = new Rect(r.x, r.y + 3 * S, r.width, r.height - 6 * S);
        Ui.Spots[spot] = row;
        var picked = _adminPick == p.Actor;
        Ui.Panel(row, picked ? Ui.Alpha(Ui.Red, 0.14f) : new Color(1f, 1f, 1f, UsingMouse && Ui.Hover(row) ? 0.07f : 0.04f), picked ? Ui.Alpha(Ui.Red, 0.5f) : null, 8f, 1f);
        Highlight(row, spot);
        var mark = p.Host ? L.T("HOST") : p.Mod ? L.T("MOD") : p.Protected ? L.T("PROTECTED") : "";
        var tag = mark.Length > 0 ? Ui.Width(mark, 10f, true) + 10 * S : 0f;
        var left = row.width - 20 * S - tag;
        Ui.Label(new Rect(row.x + 10 * S, row.y, left, row.height), FitRow(PhoneName(p.Name, 0), 14f, left), 14f, Ui.Text, TextAnchor.MiddleLeft);

        if (mark.Length > 0)
            Ui.Label(new Rect(row.x, row.y, row.width - 10 * S, row.height), mark, 10f, p.Host ? Ui.Yellow : Ui.Cyan, TextAnchor.MiddleRight, true);
        if (GUI.Button(row, GUIContent.none, GUIStyle.none) || Ui.FakeClick(row) || Pressed(spot))
        {
            Ui.Click();
            Ui.LastClicked = spot;
            int actor = p.Actor;
            // Clicking the picked person again sets _adminPick back to 0, which clears the pick.
            Do("adm " + actor, () => _adminPick = _adminPick == actor ? 0 : actor);
        }
    }

    /// <summary>
    /// Adds one button per removal choice from RemoveChoices, plus a mute toggle when allowed. If
    /// neither applies, it adds a note instead.
    /// </summary>
    private static void AdminActionRows(AdminPanel.Person p)
    {
        var hows = AdminPanel.RemoveChoices(p);
        // Muting needs at least one of Kick, Ban or BlockList. The target must also be reachable
        // and not the host, and a mod can be muted only by the master client.
        var mute = PhoneMay(Caps.Kick) || PhoneMay(Caps.Ban) || PhoneMay(Caps.BlockList)
                   ? Texts.CanReach(p.Actor) && !p.Host && (PhotonNetwork.IsMasterClient || !p.Mod)
                   : false;
        if (hows.Count == 0 && !mute)
        {
            Note(L.T("You can't remove this player."), Ui.Muted, W * S - 50 * S);
            return;
        }

        var spots = hows.Select(h => "phone:adm:" + h + ":" + p.Actor).ToArray();
        if (hows.Count > 0)
            Add(40, w =>
            {
                var g = 6 * S;
                var each = (w.width - g * (hows.Count - 1)) / hows.Count;
                for (int i = 0; i < hows.Count; i++)
                {
                    var how = hows[i];
                    var key = how + ":" + p.Actor;
                    // While Sure(key) holds, the label reads "Sure?". Removal runs only when the
                    // press also passes Confirm(key). Choices other than kick and ban are labeled
                    // Block.
                    var label = Sure(key) ? L.T("Sure?") : how == "kick" ? L.T("Kick") : how == "ban" ? L.T("Ban") : L.T("Block");
                    if (Btn(new Rect(w.x + i * (each + g), w.y + 3 * S, each, w.height - 6 * S), label.ToUpperInvariant(), Ui.Red, 12f, spots[i], Sure(key)) && Confirm(key))
                    {
                        var who = p;
                        Do("adm " + how + " " + p.Actor, () =>
                        {
                            AdminPanel.RemovePlayer(who, how);
                            _adminPick = 0;
                        });
                    }
                }
            }, spots);

        if (mute)
        {
            // The mute state is read when the rows are built, and the click sends its opposite.
            var muted = Texts.IsMuted(p.Actor);
            var spot = "phone:adm:mute:" + p.Actor;
            Add(38, w =>
            {
                if (Btn(new Rect(w.x, w.y + 3 * S, w.width, w.height - 6 * S), (muted ? L.T("Let them text again") : L.T("Stop their texts")).ToUpperInvariant(), Ui.Orange, 11f, spot, muted))
                {
                    int actor = p.Actor;
                    Do("adm mute " + actor + " " + !muted, () => Texts.Mute(actor, !muted));
                }
            }, spot);
        }
    }

    // ---- Banners -----------------------------------------------------------

    internal static void Banner(string title, string text, Tab open, int thread = 0)
    {
        // Empty text is dropped. While the phone is open, banners go to Banners; otherwise they
        // wait in Away.
        if (string.IsNullOrEmpty(text)) return;
        var queue = IsOpen ? Banners : Away;
        // The title goes through SafeName, and the text is cleaned and limited to 120 by
        // Notes.Clean.
        queue.Add(new BannerItem { Title = Guard.Guard.SafeName(title, 0), Text = Notes.Clean(text, 120), Open = open, Thread = thread });
        TrimBanners(queue);
    }
    /// <summary>
    /// Only the newest 5 are kept; adding a sixth removes the oldest at index 0.
    /// </summary>
    private static void TrimBanners(List<BannerItem> queue)
    {
        while (queue.Count > 5) queue.RemoveAt(0);
    }

    /// <summary>Slides the oldest banner down from the top, then away. Clicking
    /// takes you where it points.</summary>
    private static void DrawBanner(Rect screen)
    {
        // Shown below 0 means the banner has not been shown yet. Shown banners are dropped once
        // they have been up longer than BannerSeconds.
        var now = Time.unscaledTime;
        while (Banners.Count > 0 && Banners[0].Shown >= 0 && now - Banners[0].Shown > BannerSeconds)
            Banners.RemoveAt(0);
        if (Banners.Count == 0) return;
        var b = Banners[0];
        if (b.Shown < 0) b.Shown = now;
        var age = now - b.Shown;
        // slide rises from 0 to 1 over the first 0.25 s and falls over the last 0.25 s; at age 0.1
        // it is 0.4.
        var slide = Mathf.Min(Mathf.Clamp01(age / 0.25f), Mathf.Clamp01((BannerSeconds - age) / 0.25f));
        var h = 52f * S;
        // At slide 0, top is screen.y - h, fully above the screen. At slide 1, it is screen.y +
        // 30*S.
        var top = Mathf.Round(screen.y + 30 * S - (1 - slide) * (h + 30 * S));
        var box = new Rect(screen.x + 8 * S, top, screen.width - 16 * S, h);
        // Nothing is drawn while the banner's bottom is still within 2*S of the screen top.
        if (box.yMax <= screen.y + 2 * S) return;
        Ui.Panel(new Rect(box.x, box.y + 2 * S, box.width, box.height), new Color(0f, 0f, 0f, 0.35f), null, 14f, 1.5f);
        Ui.Panel(box, new Color(0.11f, 0.1f, 0.09f, 0.97f), new Color(1f, 1f, 1f, 0.16f), 14f, 1f);
        var icon = 30f * S;
        Icon(b.Open, new Rect(box.x + 10 * S, box.center.y - icon / 2f, icon, icon));
        var left = box.x + 18 * S + icon;
        var width = box.xMax - left - 10 * S;
        Ui.Label(new Rect(left, box.y + 6 * S, width, 18 * S), FitRow(b.Title, 13f, width, true), 13f, Ui.Text, TextAnchor.MiddleLeft, true);
        Ui.Label(new Rect(left, box.y + 26 * S, width, 18 * S), FitRow(b.Text, 12f, width), 12f, Ui.Muted, TextAnchor.MiddleLeft);
        Ui.Spots["phone:banner"] = box;
        // Only mouse clicks act here. The banner is removed first, then it opens its thread if one
        // is set, or its app.
        if (UsingMouse && (GUI.Button(box, GUIContent.none, GUIStyle.none) || Ui.FakeClick(box)))
        {
            Ui.Click();
            Ui.LastClicked = "phone:banner";
            Banners.Remove(b);
            if (b.Open == Tab.Messages && b.Thread != 0)
                OpenThread(b.Thread);
            else
                OpenApp(b.Open);
        }
    }

    /// <summary>Keeps the call timer and the names of the others on the call,
    /// and records the call once it ends.</summary>
    private static void FollowCall()
    {
        // A call id of 0 means no call. A new nonzero id restarts the timer from the current
        // unscaled time.
        var id = Calls.OnCall ? Calls.CallId : 0;
        if (id != 0)
        {
            if (_callSeen != id)
            {
                _callSeen = id;
                _callSince = Time.unscaledTime;
            }

            var me = Calls.LocalActor;
            // Lists the other members' names and drops empty ones. _callWho changes only when the
            // list is non-empty, so names stay if members leave before the call ends.
            var who = string.Join(", ", Calls.Members.Where(a => a != me)
                .Select(a => Guard.Guard.SafeName(PhotonNetwork.CurrentRoom?.GetPlayer(a)?.NickName, a))
                .Where(n => !string.IsNullOrEmpty(n)));
            if (who.Length > 0) _callWho = who;
        }
        else if (_callSeen != 0)
        {
            // The call just ended - keep a record of it.
            Recents.Insert(0, new RecentCall { Who = _callWho.Length > 0 ? _callWho : L.T("A call"),
                Seconds = Time.unscaledTime - _callSince, At = Time.unscaledTime });
            // Trims the list to MostMissed entries.
            if (Recents.Count > MostMissed) Recents.RemoveRange(MostMissed, Recents.Count - MostMissed);
            _callSeen = 0;
            _callWho = "";
        }
    }

    /// <summary>
    /// Floors to whole seconds and prints minutes:seconds without wrapping into hours. 125.7 gives
    /// "2:05", 3700 gives "61:40", and negative input gives "0:00".
    /// </summary>
    internal static string CallTimer(float seconds)
    {
        var total = Mathf.Max(0, Mathf.FloorToInt(seconds));
        return (total / 60) + ":" + (total % 60).ToString("00");
    }

    /// <summary>The green call bar on the bezel. True when drawn, with where it sits.</summary>
    private static bool CallPill(Rect bar, float cy, out Rect pill)
    {
        pill = default;
        // _callSeen is set by FollowCall, so the pill appears only when that runs first.
        if (_callSeen == 0) return false;
        var text = CallTimer(Time.unscaledTime - _callSince);
        pill = StatusPill(bar, cy, 96, 18);
        Ui.Panel(pill, new Color(0.13f, 0.55f, 0.27f), null, 9f);
        Handset(new Rect(pill.x + 7 * S, pill.y + 3 * S, 12 * S, 12 * S), Ink, -45f);
        Ui.Label(new Rect(pill.x + 20 * S, pill.y, pill.width - 26 * S, pill.height), text, 11f, Ui.Text, TextAnchor.MiddleRight, true);
        // The clickable area spans the pill's width but starts at bar.y with a fixed height of
        // 28*S.
        var box = new Rect(pill.x, bar.y, pill.width, 28 * S);
        Ui.Spots["phone:callbar"] = box;
        if (UsingMouse && Current != Tab.Calls && (GUI.Button(box, GUIContent.none, GUIStyle.none) || Ui.FakeClick(box)))
        {
            Ui.Click();
            Ui.LastClicked = "phone:callbar";
            OpenApp(Tab.Calls);
        }
        return true;
    }

    private static void RecentRows(float width)
    {
        Heading(L.T("Recent calls"));
        if (Recents.Count == 0)
        {
            Note(L.T("Your finished calls appear here. Ring someone from the list."), Ui.Muted, width);
            return;
        }

        foreach (var r in Recents)
            Add(36f, w =>
            {
                var ago = Ago(Time.unscaledTime - r.At);
                var lenW = Ui.Width(CallTimer(r.Seconds) + "  ·  " + ago, 11f) + 6 * S;
                Ui.Label(new Rect(w.x, w.y, w.width - lenW, w.height), FitRow(PhoneName(r.Who, 0), 13f, w.width - lenW - 4 * S), 13f, Ui.Text, TextAnchor.MiddleLeft);
                Ui.Label(w, CallTimer(r.Seconds) + "  ·  " + ago, 11f, Ui.Muted, TextAnchor.MiddleRight);
            });
    }

    // ---- Side buttons ------------------------------------------------------

    private static void SideButtons(Rect body)
    {
        // Handles the volume side buttons and a briefly shown level bar. Changes made elsewhere
        // also show the bar. A negative _volumeSeen skips the change check, so the first frame
        // only records the value.
        var call = ModConfig.CallVolume;
        if (call == null) return;
        if (_volumeSeen >= 0 && _volumeSeen != call.Value) _volumeShownAt = Time.unscaledTime;
        _volumeSeen = call.Value;

        if (UsingMouse)
        {
            var up = new Rect(body.x - 16 * S, body.y + 94 * S, 28 * S, 38 * S);
            var down = new Rect(body.x - 16 * S, body.y + 136 * S, 28 * S, 38 * S);
            Ui.Spots["phone:volup"] = up;
            Ui.Spots["phone:voldown"] = down;
            if (GUI.Button(up, GUIContent.none, GUIStyle.none) || Ui.FakeClick(up))
            {
                Ui.Click();
                // Each press moves the volume by 10, clamped to 20..300.
                call.Value = Mathf.Clamp(call.Value + 10, 20, 300);
            }
            else if (GUI.Button(down, GUIContent.none, GUIStyle.none) || Ui.FakeClick(down))
            {
                Ui.Click();
                call.Value = Mathf.Clamp(call.Value - 10, 20, 300);
            }
        }

        var sinceChange = Time.unscaledTime - _volumeShownAt;
        // The bar stays for 1.6 s after a change and fades over the last 0.3 s; at 1.45 s fade is
        // 0.5.
        if (sinceChange > 1.6f) return;
        var fade = Mathf.Clamp01((1.6f - sinceChange) / 0.3f);
        var bar = new Rect(body.x + 18 * S, body.y + 90 * S, 16 * S, 130 * S);
        Ui.Panel(new Rect(bar.x - 3 * S, bar.y - 3 * S, bar.width + 6 * S, bar.height + 6 * S), new Color(0.08f, 0.07f, 0.06f, 0.92f * fade), new Color(1f, 1f, 1f, 0.2f * fade), 11f, 1f);
        // The volume maps to 0..1 across 20..300, so 160 gives 0.5. The fill is never shorter than
        // 6*S.
        var fill = Mathf.InverseLerp(20, 300, call.Value);
        var height = Mathf.Max(6 * S, bar.height * fill);
        Ui.Panel(new Rect(bar.x, bar.yMax - height, bar.width, height), new Color(1f, 1f, 1f, 0.9f * fade), null);
    }

    // ---- Shake -------------------------------------------------------------

    /// <summary>Whole-app shake in short bursts while the phone rings.</summary>
    private static float Shake()
    {
        // Returns no offset without an incoming call. The shake is active for the first 0.45 s of
        // each 1.2 s cycle, as a sine offset of amplitude 2.2*S rounded to whole pixels.
        if (Calls.Incoming == null) return 0f;
        var t = Time.unscaledTime;
        if (Mathf.Repeat(t, 1.2f) >= 0.45f) return 0f;
        return Mathf.Round(Mathf.Sin(t * 70) * 2.2f * S);
    }

    // ---- Settings ----------------------------------------------------------

    internal static string ControlsName(ModConfig.PhoneControlScheme c)
        => c == ModConfig.PhoneControlScheme.WASD ? L.T("WASD + Space + E") : L.T("Arrows + Enter");

    /// <summary>
    /// Any choice other than Large is shown as Normal.
    /// </summary>
    internal static string SizeName(ModConfig.PhoneSizeChoice s)
        => s == ModConfig.PhoneSizeChoice.Large ? L.T("Large") : L.T("Normal");

}
