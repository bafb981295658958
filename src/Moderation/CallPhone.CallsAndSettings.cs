/*
 * Builds the rows of a phone-style screen for calls, plus an info screen and a settings screen.
 * Each row is queued through Add with a height, a draw callback and optional spot names. The same
 * spot string is passed to Btn, Highlight and Pressed, so selection by name matches the row that
 * registered it. CallsRows reads one View snapshot and picks the ringing, on-call or idle layout
 * before listing missed calls, other calls and contacts. Destructive buttons go through Sure and
 * Confirm, so the first press only arms them. The shared state _selected, _nudge, _sure,
 * _adminPick and Scroll is read and reset here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LateJoinPlus.Core;
using LateJoinPlus.Menu;
using Photon.Pun;
using UnityEngine;
using Event = UnityEngine.Event;

namespace LateJoinPlus.Moderation
{
    internal static partial class CallPhone
    {
        private static void CallsRows(View v, float width)
        {
            // An incoming ring takes over the whole screen. The early return skips everything
            // below, including missed calls, cooldown and contacts.
            if (v.Ring != null) { RingScreen(v.Ring); return; }
            // An outgoing call that is still ringing gets a yellow card; a call that has been
            // answered falls to OnCallRows instead.
            if (v.Call != null && v.Call.Ringing)
            {
                var call = v.Call;
                Add(58, r =>
                {
                    Ui.Panel(r, Ui.Alpha(Ui.Yellow, .08f), Ui.Alpha(Ui.Yellow, .5f), 10, 1f);
                    // The name and the countdown share one rect, with the clock right-aligned over
                    // it. The name is therefore fitted to the width minus 70 units so the two
                    // don't overlap.
                    Ui.Label(new Rect(r.x + 10 * S, r.y + 5 * S, r.width - 20 * S, 24 * S), FitRow(PhoneName(call.RingName), 16, r.width - 70 * S), 16, Ui.Text);
                    Ui.Label(new Rect(r.x + 10 * S, r.y + 5 * S, r.width - 20 * S, 24 * S), Calls.Clock(call.RingLeft), 15, Ui.Yellow, TextAnchor.MiddleRight);
                    Ui.Label(new Rect(r.x + 10 * S, r.y + 29 * S, r.width - 20 * S, 22 * S),
                        FitRow(call.Asking ? L.T("Waiting for the host to answer…") : L.T("Waiting for them to answer…"), 12, r.width - 20 * S), 12, Ui.Muted);
                });
                // Cancel is offered only when the call reports CanCancel, so a ringing call can
                // lack a cancel row.
                if (call.CanCancel) CancelRow();
            }
            else if (v.Call != null) OnCallRows(v, width);
            else if (v.Ring == null)
                Add(34, r => Ui.Label(new Rect(r.x, r.y + 6 * S, r.width, r.height - 6 * S), L.T("Not on a call"), 16, Ui.Text));

            if (v.AskHost != null)
            {
                // The host name passes through Guard.SafeName before it is formatted into the
                // button label.
                var label = L.F("Ask {0} for a 1-on-1", Guard.Guard.SafeName(v.AskHost));
                Add(42, r => { if (Btn(new Rect(r.x, r.y + 4 * S, r.width, r.height - 8 * S), label, Ui.Cyan, 13, "phone:ask")) Do("ask", Calls.AskHost); }, "phone:ask");
            }
            // The cooldown note shows only while time remains, formatted by the same Calls.Clock
            // used for ring and limit timers.
            if (v.CooldownLeft > 0f) Note(L.F("Another call in {0}.", Calls.Clock(v.CooldownLeft)), Ui.Orange, width);

            if (v.MissedCalls.Count > 0)
            {
                Add(36, r =>
                {
                    // 70 units is reserved at the right for the Clear button, and the heading is
                    // fitted to what remains, minus an 8-unit gap.
                    const float clW = 70f;
                    Ui.Label(new Rect(r.x, r.y, r.width - clW * S - 8 * S, r.height), FitRow(L.T("Missed calls").ToUpperInvariant(), 12, r.width - clW * S - 8 * S), 12, Ui.Orange);
                    if (Btn(new Rect(r.xMax - clW * S, r.y + 3 * S, clW * S, r.height - 6 * S), L.T("Clear").ToUpperInvariant(), Ui.Muted, 11, "phone:clearmissed"))
                        Do("clearmissed", () => MissedList.Clear());
                }, "phone:clearmissed");
                foreach (var m in v.MissedCalls)
                {
                    // The spot is keyed by actor, so each missed caller gets its own selectable
                    // target.
                    var missed = m; var spot = "phone:back:" + m.Actor;
                    // The spot is registered only when CanCallBack holds, which matches MissedRow
                    // drawing its button only in that case.
                    Add(46, r => MissedRow(r, missed, spot), m.CanCallBack ? new[] { spot } : null);
                }
            }
            RecentRows(width);

            if (v.Others.Count > 0)
            {
                Heading(L.T("Other calls"));
                foreach (var other in v.Others)
                {
                    // Other calls are keyed by their Id rather than by an actor, because one row
                    // stands for a whole call.
                    var row = other; var spot = "phone:endother:" + row.Id;
                    Add(38, r => EndOtherRow(r, row, spot), spot);
                }
            }

            // This is a nested choice. With MayRing set and an answered call, the heading is
            // "Bring someone in". With MayRing but no answered call, it is "Ring someone". Without
            // MayRing, it is "In this lobby".
            Heading(v.MayRing ? v.Call != null && !v.Call.Ringing ? L.T("Bring someone in") : L.T("Ring someone") : L.T("In this lobby"));
            if (v.TeamCall)
            {
                Add(42, r =>
                {
                    // StartTeamCall returns false along with a message in missing, and that
                    // message is shown as a notice.
                    if (Btn(new Rect(r.x, r.y + 4 * S, r.width, r.height - 8 * S), L.T("Team call") + "  ·  " + L.T("every moderator here"), Ui.Cyan, 12, "phone:team"))
                        Do("team", () => { if (!Calls.StartTeamCall(out var missing)) StatusOverlay.ShowNotice(missing); });
                }, "phone:team");
            }
            // An empty contact list still gets a note, so the heading is never left bare.
            if (v.Contacts.Count == 0) Note(L.T("Nobody else is here."), Ui.Muted, width);
            foreach (var contact in v.Contacts)
            {
                var c = contact; var spot = "phone:ring:" + c.Actor;
                // Every contact registers its ring spot, even one that can't be rung. In that case
                // ContactRow draws no Call button and its Ring condition stays false.
                Add(46, r => ContactRow(r, c), spot);
            }
            // This note explains the "In this lobby" heading that is chosen when MayRing is false.
            if (!v.MayRing) Note(L.T("Only the host and moderators allowed Calls can ring people."), Ui.Muted, width);
        }

        private static void OnCallRows(View v, float width)
        {
            var call = v.Call;
            // On an answered call the cancel row comes before the title when CanCancel allows it.
            if (call.CanCancel) CancelRow();
            Add(30, r =>
            {
                // The title is fitted 52 units short of the row so the right-aligned time limit
                // can sit beside it.
                Ui.Label(new Rect(r.x, r.y + 2 * S, r.width, r.height - 2 * S), FitRow(call.Title, 17, r.width - 52 * S), 17, call.TitleColour);
                // A negative LimitLeft means no limit, so no clock is shown. At 30 seconds or less
                // the clock turns orange.
                if (call.LimitLeft >= 0f)
                    Ui.Label(new Rect(r.x, r.y + 2 * S, r.width, r.height - 2 * S), Calls.Clock(call.LimitLeft), 14,
                        call.LimitLeft <= 30f ? Ui.Orange : Ui.Muted, TextAnchor.MiddleRight);
            });
            foreach (var m in call.Members)
            {
                var member = m;
                // This repeats MemberRow's own check so the drop spot is registered only when a
                // drop button will be drawn. It excludes yourself and actor 0.
                bool droppable = v.Hosting && member.Actor != Calls.LocalActor && member.Actor != 0;
                Add(40, r => MemberRow(r, member, v.Hosting), droppable ? new[] { "phone:drop:" + member.Actor } : null);
            }
            Add(44, r =>
            {
                // The two buttons split the row around a 6-unit gap. For example, with width 240
                // and S=1, each button is (240-6)/2 = 117 wide, and the second starts at x+123.
                float buttonW = (r.width - 6 * S) / 2f;
                var mute = new Rect(r.x, r.y + 5 * S, buttonW, r.height - 10 * S);
                var talk = new Rect(r.x + buttonW + 6 * S, r.y + 5 * S, buttonW, r.height - 10 * S);
                if (Btn(mute, (v.MicMuted ? L.T("Unmute") : L.T("Mute")).ToUpperInvariant(), v.MicMuted ? Ui.Red : Ui.Muted, 12, "phone:mute", v.MicMuted))
                    Do("mute", CallVoice.ToggleMyMic);
                if (Btn(talk, L.T("Talk to everyone").ToUpperInvariant(), v.TalkingOut ? Ui.Orange : Ui.Muted, 11, "phone:talkout", v.TalkingOut))
                    Do("talkout", CallVoice.ToggleTalkOut);
            }, "phone:mute", "phone:talkout");
            Add(44, r =>
            {
                var label = L.T("Leave the call").ToUpperInvariant();
                var row = new Rect(r.x, r.y + 5 * S, r.width, r.height - 10 * S);
                // The dark red panel is drawn first so the Leave button sits on a filled red
                // background.
                Ui.Panel(row, new Color(.65f, .18f, .18f), null, 6, 1.5f);
                if (Btn(row, label, Ui.Text, 13, "phone:leave")) Do("leave", Calls.Leave);
            }, "phone:leave");
            // "End it for everyone" appears only to the host, and only with more than two members.
            if (v.Hosting && call.Members.Count > 2)
                Add(40, r =>
                {
                    // Sure swaps the label to "Sure?" and marks the button as active. Do runs only
                    // when Confirm also passes on the second press.
                    if (Btn(new Rect(r.x, r.y + 3 * S, r.width, r.height - 8 * S), Sure("endall") ? L.T("Sure?").ToUpperInvariant() : L.T("End it for everyone").ToUpperInvariant(), Ui.Red, 12, "phone:endall", Sure("endall")) && Confirm("endall"))
                        Do("endall", () => Calls.EndForAll());
                }, "phone:endall");
            // The call's own key hints are listed under its controls, one caption row each.
            foreach (var key in call.Keys)
                KeyCaption(key.Key, key.Value);
        }

        private static void CancelRow()
        {
            Add(40, r =>
            {
                if (Btn(new Rect(r.x, r.y + 4 * S, r.width, r.height - 8 * S), L.T("Cancel"), Ui.Red, 13, "phone:cancel"))
                    Do("cancel", Calls.Cancel);
            }, "phone:cancel");
        }

        private static void MemberRow(Rect r, CallOverlay.PanelMember m, bool hosting)
        {
            bool mine = m.Actor == Calls.LocalActor;
            bool droppable = hosting && !mine && m.Actor != 0;
            // The drop column is 36 units when hosting and 0 otherwise. With width 260, S=1 and
            // hosting on, nameW = 260-70-36-8 = 146.
            float xw = hosting ? 36 * S : 0f;
            float statusW = 70 * S;
            float nameW = r.width - statusW - xw - 8 * S;
            // The three states are exclusive, and connecting wins over muted. Only a live, unmuted
            // member gets a level meter instead of a status word.
            if (m.Connecting)
            {
                Ui.Label(new Rect(r.x, r.y, nameW, r.height), FitRow(PhoneName(m.Name), 14, nameW), 14, Ui.Muted);
                Ui.Label(new Rect(r.x + nameW, r.y, statusW, r.height), FitRow(L.T("connecting…"), 11, statusW), 11, Ui.Muted, TextAnchor.MiddleRight);
            }
            else if (m.Muted)
            {
                Ui.Label(new Rect(r.x, r.y, nameW, r.height), FitRow(PhoneName(m.Name), 14, nameW), 14, Ui.Red);
                Ui.Label(new Rect(r.x + nameW, r.y, statusW, r.height), L.T("MUTED"), 11, Ui.Red, TextAnchor.MiddleRight);
            }
            else
            {
                Ui.Label(new Rect(r.x, r.y, nameW, r.height), FitRow(PhoneName(m.Name), 14, nameW), 14, m.NameColour);
                CallOverlay.Meter(new Rect(r.x + nameW + 4 * S, r.y + (r.height - 8 * S) / 2f, statusW - 4 * S, 8 * S), m.Level);
            }

            // The × button fills the reserved drop column, less a 4-unit inset. Its armed look
            // follows Sure for this actor, and the drop happens only once Confirm passes.
            if (droppable && Btn(new Rect(r.xMax - xw + 4 * S, r.y + 4 * S, xw - 4 * S, r.height - 8 * S), "×", Ui.Red, 13,
                    "phone:drop:" + m.Actor, Sure("drop:" + m.Actor)) && Confirm("drop:" + m.Actor))
                Do("drop " + m.Actor, () => Calls.Drop(m.Actor));
        }

        private static void ContactRow(Rect r, Contact c)
        {
            var whole = new Rect(r.x, r.y + 2 * S, r.width, r.height - 4 * S);
            // The card background brightens from 0.035 to 0.07 alpha while hovered.
            Ui.Panel(whole, new Color(1, 1, 1, Ui.Hover(whole) ? 0.07f : 0.035f), null, 8, 1.5f);

            // The host outranks the moderator for colour, and anyone else is muted. The same order
            // picks the HOST or MOD badge below.
            var colour = c.Host ? Ui.Yellow : c.Mod ? Ui.Cyan : Ui.Muted;
            float ball = 28 * S;
            var initial = new Rect(whole.x + 6 * S, whole.y + (whole.height - ball) / 2f, ball, ball);
            Disc(initial, Color.Lerp(new Color(.12f, .12f, .13f), colour, .35f));
            // This takes the first letter or digit of the name, treating a null name as empty.
            // With none found, FirstOrDefault yields '\0', which shows as "?".
            var letter = (c.Name ?? "").FirstOrDefault(char.IsLetterOrDigit);
            Ui.Label(initial, letter == 0 ? "?" : char.ToUpperInvariant(letter).ToString(), 14, Ui.Text, TextAnchor.MiddleCenter, true);

            // With no Call button, callW is 0, so the name and badges take the full width.
            float callW = c.CanRing ? 56 * S : 0f;
            float tx = initial.xMax + 8 * S;
            float tw = whole.xMax - tx - callW - 8 * S;
            Ui.Label(new Rect(tx, whole.y + 3 * S, tw, 20 * S), FitRow(PhoneName(c.Name), 14, tw), 14, c.CanRing ? Ui.Text : Ui.Muted);
            var badges = new List<string>();
            if (c.Host) badges.Add(L.T("HOST"));
            else if (c.Mod) badges.Add(L.T("MOD"));
            // Ping is listed only when it is positive; a zero ping adds no badge.
            if (c.Ping > 0) badges.Add(c.Ping + " ms");
            if (!string.IsNullOrEmpty(c.Why)) badges.Add(c.Why);
            Ui.Label(new Rect(tx, whole.y + 21 * S, tw, 18 * S), FitRow(string.Join("  ·  ", badges.ToArray()), 11, tw), 11, Ui.Muted);

            var spot = "phone:ring:" + c.Actor;
            Highlight(whole, spot);
            bool touch = Pressed(spot);
            // The non-short-circuit | makes Ui.Button always run and draw even when the spot was
            // pressed. For a press, the click sound is played by hand.
            if (c.CanRing && (Ui.Button(new Rect(whole.xMax - callW - 5 * S, whole.y + 7 * S, callW, whole.height - 14 * S), L.T("Call").ToUpperInvariant(), Ui.Green, 12, false, true, spot) | touch))
            {
                if (touch) Ui.Click();
                Do("ring " + c.Actor, () => Calls.RingPlayer(c.Actor));
            }
        }

        private static void MissedRow(Rect r, Missed m, string spot)
        {
            var whole = new Rect(r.x, r.y + 2 * S, r.width, r.height - 4 * S);
            Ui.Panel(whole, Ui.Alpha(Ui.Orange, .08f), Ui.Alpha(Ui.Orange, .35f), 8, 1f);
            float cw = m.CanCallBack ? 76 * S : 0f;
            float tx = whole.x + 10 * S, tw = whole.xMax - tx - cw - 10 * S;
            // Repeat calls from the same person show as a count, for example "Name  ×3", only when
            // Times is above 1.
            Ui.Label(new Rect(tx, whole.y + 3 * S, tw, 20 * S), FitRow(m.Name + (m.Times > 1 ? "  ×" + m.Times : ""), 14, tw), 14, Ui.Text);
            // Age is measured in unscaled seconds since At, so the clock keeps running while game
            // time is paused or slowed.
            var what = (m.Ask ? L.T("Call request") : L.T("Missed call")) + "  ·  " + Ago(Time.unscaledTime - m.At);
            Ui.Label(new Rect(tx, whole.y + 21 * S, tw, 18 * S), FitRow(what, 11, tw), 11, Ui.Muted);

            if (m.CanCallBack && Btn(new Rect(whole.xMax - cw - 5 * S, whole.y + 7 * S, cw, whole.height - 14 * S), L.T("Call back").ToUpperInvariant(), Ui.Green, 11, spot))
                Do("back " + m.Actor, () => CallBack(m));
        }

        private static void EndOtherRow(Rect r, OtherCall row, string spot)
        {
            var whole = new Rect(r.x, r.y + 2 * S, r.width, r.height - 4 * S);
            Ui.Panel(whole, new Color(1, 1, 1, 0.035f), null, 8, 1.5f);
            // The clock column takes 44 units only when a time remains. Otherwise the caller text
            // widens into that space.
            float bw = 64 * S, cw = row.SecondsLeft > 0 ? 44 * S : 0f;
            float tx = whole.x + 10 * S, tw = whole.xMax - tx - bw - cw - 10 * S;
            var who = (row.Team ? L.T("Team call") + "  ·  " : "") + row.Who;
            Ui.Label(new Rect(tx, whole.y, tw, whole.height), FitRow(who, 12, tw), 12, Ui.Text);
            if (row.SecondsLeft > 0)
                Ui.Label(new Rect(tx + tw, whole.y, cw, whole.height), Calls.Clock(row.SecondsLeft), 11, Ui.Muted, TextAnchor.MiddleRight);
            // As with "End it for everyone", the first press only arms the button.
            var key = "endother:" + row.Id;
            if (Btn(new Rect(whole.xMax - bw - 5 * S, whole.y + 5 * S, bw, whole.height - 10 * S), (Sure(key) ? L.T("Sure?") : L.T("End")).ToUpperInvariant(), Ui.Red, 11, spot, Sure(key)) && Confirm(key))
                Do("endother " + row.Id, () => Calls.EndForAll(row.Id));
        }

        private static string FitRow(string value, float size, float width, bool bold = false)
        {
            // A measuring function at the chosen size and weight is handed to SafeText.Fit, so the
            // text is cut to the pixel width it will actually be drawn at.
            return SafeText.Fit(value, width, text => Ui.Width(text, size, bold));
        }

        // ------- app screens ------------------------------------------------

        private static void InfoLine(string label, string value, Color colour)
        {
            // Each info row is a small muted label over a value line in the given colour, inside a
            // fixed 48-unit row.
            Add(48, r =>
            {
                Ui.Label(new Rect(r.x, r.y, r.width, 20 * S), FitRow(label, 11, r.width), 11, Ui.Muted);
                Ui.Label(new Rect(r.x, r.y + Margin * S, r.width, r.height - 24 * S),
                    FitRow(value, 12, r.width), 12, colour);
            });
        }

        private static void InfoRows(View v)
        {
            AppHeading(L.T("Info"));
            // An empty or null place is shown as "Lobby".
            InfoLine(L.T("Where"), string.IsNullOrEmpty(v.Place) ? L.T("Lobby") : v.Place, Ui.Yellow);
            if (v.LevelNumber > 0) InfoLine(L.T("Level"), v.LevelNumber.ToString(), Ui.Text);
            // A negative Money hides the row. Otherwise it shows with a "$" prefix and a "K"
            // suffix, for example 12 shows as $12K.
            if (v.Money >= 0) InfoLine(L.T("Money"), "$" + v.Money + "K", Ui.Green);
            InfoLine(L.T("Players"), v.Players + "/" + v.MaxPlayers, Ui.Text);
            // The ping turns orange when Bars rates it at one bar or fewer.
            InfoLine(L.T("Your ping"), v.Ping + " ms", Bars(v.Ping) <= 1 ? Ui.Orange : Ui.Text);
            // Role is compared against the translated HOST and MODERATOR strings, so the colour
            // follows whatever L.T returns for those keys.
            InfoLine(L.T("You are"), v.Role ?? "", v.Role == L.T("HOST") ? Ui.Yellow : v.Role == L.T("MODERATOR") ? Ui.Cyan : Ui.Text);
            InfoLine(L.T("Room"), v.RoomOpen ? L.T("Open") : L.T("Closed"), v.RoomOpen ? Ui.Green : Ui.Red);
            if (!string.IsNullOrEmpty(v.ServerName))
                InfoLine(L.T("Server name"), SafeText.Name(v.ServerName, 0, out _, int.MaxValue), Ui.Text);

            Heading(L.T("Calls"));
            // This shows the call title once answered, RINGING while an own call is still ringing,
            // and otherwise "Not on a call".
            InfoLine(L.T("You"), v.Call != null && !v.Call.Ringing ? v.Call.Title : v.Call != null ? L.T("RINGING") : L.T("Not on a call"), Ui.Text);
            if (v.Hosting) InfoLine(L.T("Other calls"), v.Others.Count.ToString(), Ui.Text);

            Heading(L.T("Players"));
            foreach (var c in v.Contacts)
                InfoLine(Guard.Guard.SafeName(c.Name, c.Actor),
                    (c.Host ? L.T("HOST") + "  " : c.Mod ? L.T("MOD") + "  " : "") + (c.Ping > 0 ? c.Ping + " ms" : "-"),
                    c.Host ? Ui.Yellow : c.Mod ? Ui.Cyan : Ui.Text);
        }

        private static void Percent(ConfigEntry<int> entry, string label, string spot, int min, int max)
        {
            Add(68, r =>
            {
                // The slider band is 50 units tall, and a 14-unit track below it carries the min,
                // max and 100% captions.
                var band = new Rect(r.x, r.y + 2 * S, r.width, 50 * S);
                int value = entry.Value;
                int set = Mathf.RoundToInt(Ui.SliderRow(band, label, value, min, max, value + "%", out _, spot));
                var track = new Rect(band.x + 14 * S, band.yMax, band.width - 28 * S, 14 * S);
                Ui.Label(track, min + "%", 10, Ui.Muted, TextAnchor.MiddleLeft);
                Ui.Label(track, max + "%", 10, Ui.Muted, TextAnchor.MiddleRight);
                // 100% is placed where it falls in the range, since the range is not centred on it.
                if (min < 100 && max > 100)
                {
                    // This gives the 100% marker's share of the track. For 50–200 it sits at
                    // 50/150, a third along. For 20–300 it sits at 80/280, about 29% along. The
                    // 0–100 range has no marker because max is not above 100.
                    float hundred = track.x + track.width * (100 - min) / (float)(max - min);
                    Ui.Line(new Rect(hundred, track.y - 4 * S, Mathf.Max(1, S), 4 * S), Ui.Muted);
                    Ui.Label(new Rect(hundred - 22 * S, track.y, 44 * S, track.height), "100%", 10, Ui.Muted, TextAnchor.MiddleCenter);
                }

                Highlight(band, spot);
                // A pending nudge from the selected spot is applied only on the Repaint event,
                // then cleared, so one nudge moves the value once by 5. For example, 100 becomes
                // 95, and 20 with a negative nudge clamps back to 20.
                if (_selected == spot && _nudge != 0 && Event.current.type == EventType.Repaint)
                {
                    set = Mathf.Clamp(value + _nudge * 5, min, max);
                    _nudge = 0;
                }
                // The entry is written only when the value really changed, so redrawing the slider
                // doesn't cause repeated saves.
                if (set != value) Do("set " + spot + " " + set, () => entry.Value = set);
            }, spot);
        }

        private static void Switch(ConfigEntry<bool> entry, string label, string spot)
        {
            Add(40, r =>
            {
                bool value = entry.Value;
                var whole = new Rect(r.x, r.y + 2 * S, r.width, r.height - 4 * S);
                bool set = Ui.ToggleRow(whole, label, null, value, spot);
                Highlight(whole, spot);
                // A press on the selected spot flips the value and plays the click, as a mouse
                // toggle would.
                if (Pressed(spot)) { Ui.Click(); set = !value; }
                if (set != value) Do("set " + spot, () => entry.Value = set);
            }, spot);
        }


        /// <summary>
        /// Any position other than Bottom Middle or Bottom Left, including an unknown value, is
        /// named Bottom Right.
        /// </summary>
        internal static string SpotName(ModConfig.PhoneSpot spot)
        {
            switch (spot)
            {
                case ModConfig.PhoneSpot.BottomMiddle: return L.T("Bottom Middle");
                case ModConfig.PhoneSpot.BottomLeft: return L.T("Bottom Left");
                default: return L.T("Bottom Right");
            }
        }

        /// <summary>Where the phone itself goes.</summary>
        private static void Spot()
        {
            Choice(ModConfig.PhonePosition, L.T("Position"), "phone:position", SpotName, 3);
        }

        private static void KeyLine(KeyCode key, string what)
        {
            // An unbound key shows as "-" instead of a keycap.
            KeyCaption(key == KeyCode.None ? "-" : CallOverlay.KeyCap(key), what);
        }

        // ------- the settings screen


        /// <summary>One key binding in its own row.</summary>
        private static void KeyCaption(string cap, string what)
        {
            // The key cap is measured without its square brackets, with a 20-unit minimum. The
            // text gets whatever remains of a 236-unit budget.
            float labelW = Mathf.Max(20 * S, Ui.Width(cap.Trim('[', ']'), 11, true) + 12 * S);
            float textW = 236 * S - labelW;
            // The row height is the paragraph height converted back to unscaled units plus 8, and
            // never less than 28, so long hints wrap instead of being clipped.
            Add(Mathf.Max(28, Ui.ParagraphHeight(what, 11, textW) / S + 8), r =>
            {
                // Ui.Key returns the width it drew, and the hint paragraph starts 8 units after
                // that.
                float keyW = Ui.Key(r.x + 2 * S, r.y + 3 * S, 20 * S, cap, null, 11);
                Ui.Paragraph(new Rect(r.x + keyW + 8 * S, r.y + 3 * S, r.width - keyW - 10 * S, r.height - 6 * S),
                    what, 11, Ui.Muted);
            });
        }

        /// <summary>
        /// Settings are laid out in a fixed order: sound, on screen, messages, then read-only key
        /// captions.
        /// </summary>
        private static void SettingsRows()
        {
            AppHeading(L.T("Settings"));
            Heading(L.T("Sound"));
            Percent(ModConfig.CallVolume, L.T("Call volume"), "phone:callvolume", 20, 300);
            Percent(ModConfig.OutsideCallVolume, L.T("Others while on a call"), "phone:outside", 0, 100);
            Percent(ModConfig.CallMicBoost, L.T("Your voice on calls"), "phone:mic", 50, 200);

            Heading(L.T("On screen"));
            Switch(ModConfig.ShowCallPanel, L.T("Call panel"), "phone:panel");
            Switch(ModConfig.RingSound, L.T("Ring sound"), "phone:ring");
            Switch(ModConfig.PhoneOnRing, L.T("Comes up when rung"), "phone:onring");
            NotificationSetting();
            Switch(ModConfig.PhoneUsesMouse, L.T("Use the mouse"), "phone:usemouse");
            Spot();
            Switch(ModConfig.PhoneClock24Hour, L.T("24-hour clock"), "phone:clock24");
            Choice(ModConfig.PhoneSize, L.T("Size"), "phone:size", SizeName, 2);
            Choice(ModConfig.PhoneWallpaperPick, L.T("Wallpaper"), "phone:wallpaper", WallpaperName, 4);
            Choice(ModConfig.PhoneControls, L.T("Controls"), "phone:controls", ControlsName, 2);

            Heading(L.T("Messages"));
            Switch(ModConfig.SendReadReceipts, L.T("Read receipts"), "phone:readreceipts");
            Switch(ModConfig.KeepTexts, L.T("Keep texts on this PC"), "phone:keeptexts");
            // Only the master client sees the lobby texting switch.
            if (PhotonNetwork.IsMasterClient)
                Switch(ModConfig.AllowTexts, L.T("Texting in my lobby"), "phone:allowtexts");

            Heading(L.T("Keys"));
            KeyLine(ModConfig.CallPhoneKey.Value, L.T("Phone"));
            KeyLine(ModConfig.CallAnswerKey.Value, L.T("Answer"));
            KeyLine(ModConfig.CallDeclineKey.Value, L.T("Decline"));
            KeyLine(ModConfig.CallLeaveKey.Value, L.T("Leave"));
            KeyLine(ModConfig.CallTalkOutKey.Value, L.T("Hold: everyone"));
            // The note width comes from the phone width W less 50 units, both scaled.
            Note(L.T("Change the keys in the LJ+ menu: Calls, then Call settings."), Ui.Muted, W * S - 50 * S);
        }

        private static bool PhoneMay(Caps cap)
        {
            // The && binds first, so most caps need only Hub.May. Admin and StartSetting also need
            // AdminHub.MayUse.
            return Hub.May(cap) && (cap != Caps.Admin && cap != Caps.StartSetting || AdminHub.MayUse);
        }

        internal static void InvalidateAdminPeople()
        {
            _adminPeopleNext = 0f;
        }

        private static AdminPanel.Person PhonePicked(List<AdminPanel.Person> people)
        {
            // An _adminPick of 0 means no one is picked. A picked actor who is no longer in the
            // list also gives null.
            if (_adminPick == 0) return null;
            foreach (var person in people)
                if (person.Actor == _adminPick) return person;
            return null;
        }

        private static void PickAdminPlayer(int actor)
        {
            // Picking someone resets the scroll, the selected spot and any armed "Sure?" state, so
            // a pending confirmation can't carry over to the new player.
            _adminPick = actor;
            Scroll = 0;
            _selected = null;
            _sure = null;
        }
    }
}
