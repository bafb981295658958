/*
 * Draws and drives three phone screens: the staff Admin app, the games hub and the Messages app.
 * Admin rows are registered with Add under spot names. A click never acts at once: it stores a
 * closure in _phoneAdminPending, and TickPhoneAdmin runs that closure on its next pass, but only
 * if the Admin tab is still open. TickPhoneAdmin also rebuilds the Players roster at most every
 * quarter second. It hashes the roster and the caller's rights, and drops any armed "Sure?"
 * confirmation when the view, the people or the rights change. Most actions end in
 * AdminHub.Request with an action word, a target actor, a name and a number, and they re-check
 * PhoneMay when they run. The hub moves a selection index over a grid of HubCols tiles, and
 * OpenThread resets the Messages state before it shows a thread.
 */
using System;
using System.Linq;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Player = Photon.Realtime.Player;

namespace LateJoinPlus.Moderation
{
    /// <summary>
    /// The in-game phone: the staff Admin app, the games hub and texts.
    /// </summary>
    internal static partial class CallPhone
    {
        // ------------------------------------------------------------------- //
        //  Admin tabs. The tab decides which rows are built at all, and
        //  TickPhoneAdmin clears the confirm when one is left.

        static void TickPhoneAdmin()
        {
            // True only while the phone is open on the Admin tab; queued actions and the roster
            // depend on it.
            var open = IsOpen && Current == Tab.AdminCtrl;
            var may = PhoneMay(Caps.Admin);
            // Losing the Admin right while on Spawn or Run falls back to Everyone, and
            // PickAdminTab also clears the pick, the scroll and the confirmation.
            if (!may && (_adminTab == AdminTab.Spawn || _adminTab == AdminTab.Run)) PickAdminTab(AdminTab.Everyone);

            var looking = open && _adminTab == AdminTab.Players;
            // Rebuilds when there is no list yet or the timer has run out; a rebuild at 10.00s
            // schedules the next one for 10.25s.
            var refresh = looking && (_phoneAdminPeople == null || Time.unscaledTime >= _adminPeopleNext);
            if (refresh)
            {
                _phoneAdminPeople = AdminPanel.Everyone();
                _adminPeopleNext = Time.unscaledTime + 0.25f;
                // The tags are read once here rather than per player per frame.
                AdminPersonalTags.Clear();
                foreach (var q in _phoneAdminPeople) AdminPersonalTags[q.Actor] = PlayerTags.Shown(q.SteamId);
            }
            else if (!looking) _phoneAdminPeople = null;
            // Off the Players tab the list is dropped, so coming back rebuilds it at once; with no
            // list there is no picked person either.
            var picked = _phoneAdminPeople == null ? null : PhonePicked(_phoneAdminPeople);

            // The roster and the rights, hashed only when the list is rebuilt.
            var roster = looking && !refresh ? _adminRoster : 17;
            if (refresh)
                foreach (var p in _phoneAdminPeople)
                {
                    roster = roster * 31 + p.Actor;
                    roster = roster * 31 + (p.SteamId?.GetHashCode() ?? 0);
                    // Each person's flags are packed into one number: present 1, host 2, mod 4,
                    // protected 8.
                    roster = roster * 31 + (p.Present ? 1 : 0) + (p.Host ? 2 : 0) + (p.Mod ? 4 : 0) + (p.Protected ? 8 : 0);
                }
            // The removal rights as bits: kick 1, ban 2, block list 4, so kick plus block list
            // gives 5.
            var caps = (PhoneMay(Caps.Kick) ? 1 : 0) | (PhoneMay(Caps.Ban) ? 2 : 0) | (PhoneMay(Caps.BlockList) ? 4 : 0);
            // A picked person who is no longer in the refreshed list is unpicked, and the screen
            // goes back to the list.
            if (_adminPick != 0 && open && _adminTab == AdminTab.Players && picked == null) PickAdminPlayer(0);
            // Any change of tab, person, rights or roster drops the confirmation, so a "Sure?"
            // armed for one target can't be confirmed on another.
            if (_adminViewOpen != open || _adminViewActor != _adminPick || _adminViewTab != _adminTab || _adminViewMay != may || _adminRoster != roster || _adminCaps != caps)
                _sure = null;
            _adminViewOpen = open;
            _adminViewActor = _adminPick;
            _adminViewTab = _adminTab;
            _adminViewMay = may;
            _adminRoster = roster;
            _adminCaps = caps;

            // One queued pick, and only once.
            var pending = _phoneAdminPending;
            // The slot is emptied before the action runs, so each click runs at most once; a click
            // queued while the app is closed is thrown away.
            _phoneAdminPending = null;
            if (open && pending != null) pending();
        }

        /// <summary>
        /// Switching tabs starts from a clean view: no picked player, top of the list, nothing
        /// selected and nothing armed.
        /// </summary>
        static void PickAdminTab(AdminTab tab)
        {
            _adminTab = tab;
            _adminPick = 0;
            Scroll = 0;
            _selected = null;
            _sure = null;
        }

        /// <summary>
        /// Builds the tab strip, then the rows of the current tab; nothing is built unless StaffApp
        /// holds.
        /// </summary>
        static void PhoneAdminRows(float width)
        {
            if (!StaffApp) return;
            const float stripH = 36f;
            // The strip registers the full spot list or the limited one, so hidden tabs can't be
            // reached by pad.
            Add(stripH, r =>
            {
                Ui.Panel(r, new Color(0.12f, 0.11f, 0.11f, 0.8f), null, 7f, 1.5f);
                // Positions come from the index i and not from a count of visible tabs, so hidden
                // tabs leave their slot empty.
                var each = r.width / 4f;
                for (int i = 0; i < 4; i++)
                {
                    // The index is cast to AdminTab and used with the same i in AdminSpots and
                    // AdminTabNames, so those three orders must match.
                    var tab = (AdminTab)i;
                    if ((tab == AdminTab.Spawn || tab == AdminTab.Run) && !PhoneMay(Caps.Admin)) continue;
                    var spot = AdminSpots[i];
                    // The click queues a tab switch instead of switching mid-draw; tab is a fresh
                    // local on each pass, so each closure keeps its own value.
                    if (Btn(new Rect(r.x + i * each + S, r.y + 2f * S, each - 2f * S, 32f * S), L.T(AdminTabNames[i]), tab == _adminTab ? Ui.Yellow : Ui.Muted, 10f, spot, tab == _adminTab))
                        _phoneAdminPending = () => PickAdminTab(tab);
                }
            }, PhoneMay(Caps.Admin) ? AdminSpots : LimitedAdminSpots);

            // Guards the switch in case _adminTab still holds Spawn or Run before TickPhoneAdmin
            // moves it off.
            if ((_adminTab == AdminTab.Run || _adminTab == AdminTab.Spawn) && !PhoneMay(Caps.Admin)) return;
            switch (_adminTab)
            {
                case AdminTab.Everyone: AdminEveryone(width); break;
                case AdminTab.Players: AdminPlayers(width); break;
                case AdminTab.Spawn: AdminSpawns(width); break;
                case AdminTab.Run: AdminRunRows(); break;
            }
        }

        /// <summary>
        /// Dangerous buttons take two presses: while Sure(spot) holds, the label reads "SURE?" and
        /// the button is drawn as active, and the queued action runs only if Confirm(spot) passes.
        /// Safe buttons run through Do straight away.
        /// </summary>
        static void AdminButton(string label, string spot, Color color, Action action, bool dangerous = false)
        {
            Add(42f, r =>
            {
                var sure = dangerous && Sure(spot);
                var text = sure ? L.T("Sure?").ToUpperInvariant() : label;
                if (Btn(new Rect(r.x, r.y + 3f * S, r.width, 36f * S), text, color, 12f, spot, sure))
                    _phoneAdminPending = () =>
                    {
                        if (!dangerous || Confirm(spot)) Do(spot, action);
                    };
            }, spot);
        }

        /// <summary>
        /// The spot is built from the action, target and name, for example "phone:adm:kill:5:" for
        /// actor 5 with no name. The number n is left out of it, and the Admin right is checked
        /// again when the request runs.
        /// </summary>
        static void AdminRequest(string label, string action, Color color, int target = 0, string name = "", int n = 0, bool dangerous = false)
        {
            AdminButton(label, "phone:" + "adm:" + action + ":" + target + ":" + name, color, () =>
            {
                if (PhoneMay(Caps.Admin)) AdminHub.Request(action, target, name, n);
            }, dangerous);
        }

        /// <summary>
        /// The state is read fresh on each draw, and a mouse toggle or a pad press queues the write
        /// of the flipped value.
        /// </summary>
        static void AdminToggle(string label, string spot, Func<bool> read, Action<bool> write)
        {
            Add(42f, r =>
            {
                var on = read();
                var set = Ui.ToggleRow(new Rect(r.x, r.y + 2f * S, r.width, 38f * S), label, null, on, spot);
                Highlight(r, spot);
                if (Pressed(spot)) set = !on;

                if (set != on) _phoneAdminPending = () => Do(spot, () => write(set));
            }, spot);
        }

        static void AdminEveryone(float width)
        {
            // The crowd actions need the Admin right, and Upgrade all for everyone sends number 0.
            if (PhoneMay(Caps.Admin))
            {
                AdminRequest(L.T("HEAL EVERYONE"), "healall", Ui.Green);
                AdminRequest(L.T("REVIVE EVERYONE"), "reviveall", Ui.Green);
                AdminRequest(L.T("Everyone to the truck"), "truckall", Ui.Cyan);
                AdminButton(L.T("Upgrade all"), "phone:adm:upgradeeveryone", Ui.Yellow, () =>
                {
                    if (PhoneMay(Caps.Admin)) AdminHub.Request("upgradeeveryone", 0, "", 0);
                }, false);
                Note(L.T("Sets every upgrade to level 30."), Ui.Muted, width);
                AdminRequest(L.T("All off"), "alloff", Ui.Orange);
            }
            // The staff-start switch is gated by MaySetStart alone, so it can show without the
            // Admin right; it sends 1 for on and 0 for off.
            if (AdminHub.MaySetStart)
            {
                AdminToggle(L.T("Only Staff Start"), "phone:staffstart",
                    () => AdminHub.OnlyStaffStart,
                    on => { if (AdminHub.MaySetStart) AdminHub.Request("staffstart", 0, "", on ? 1 : 0); });
            }
            if (!PhoneMay(Caps.Admin)) return;
            Heading(L.T("World"));
            // Each world entry gives a bit, a spot name and a label; the switch reads its bit in
            // WorldBits and sends the spot name with the "world" request.
            foreach (var (bit, spot, label, _) in AdminState.World)
                AdminToggle(L.T(label), "phone:" + "adm:world:" + spot, () => (AdminState.WorldBits & bit) != 0, on =>
                {
                    if (PhoneMay(Caps.Admin)) AdminHub.Request("world", 0, spot, on ? 1 : 0);
                });
        }

        /// <summary>
        /// Shows one person's detail page when someone is picked, and the roster otherwise; it
        /// waits for TickPhoneAdmin to build the list.
        /// </summary>
        static void AdminPlayers(float width)
        {
            var people = _phoneAdminPeople;
            if (people == null) return;
            var showing = PhonePicked(people);

            if (showing != null)
            {
                AdminButton("‹ " + L.T("Players"), "phone:adm:playersback", Ui.Yellow, () => PickAdminPlayer(0), false);
                // The name row has no spots, so pad navigation skips it.
                Add(32f, r => Ui.Label(r, FitRow(PhoneName(showing.Name, 0), 12f, r.width), 12f, Ui.Text, TextAnchor.MiddleLeft, true, true), Array.Empty<string>());

                // Tags come before the role rights below.
                if (Guard.Guard.IsSteamId(showing.SteamId))
                {
                    Note(L.T("Personal tags stay on this computer."), Ui.Muted, width);
                    // Tag i is bit i in PlayerTags.Bits, so tag 2 tests mask 4.
                    for (int i = 0; i < PlayerTags.Names.Length; i++)
                    {
                        // The for variable is shared across iterations, so it is copied before the
                        // row closure captures it.
                        var tag = i;
                        var spot = "phone:" + "adm:tag:" + i;
                        Add(42f, r =>
                        {
                            var on = (PlayerTags.Bits(showing.SteamId) & (1 << tag)) != 0;
                            var set = Ui.ToggleRow(new Rect(r.x, r.y + 2f * S, r.width, 38f * S), L.T(PlayerTags.Names[tag]), null, on, spot);
                            Highlight(r, spot);
                            if (Pressed(spot)) set = !on;

                            if (set != on) _phoneAdminPending = () =>
                            {
                                if (StaffApp) PlayerTags.Toggle(showing.SteamId, tag);
                                InvalidateAdminPeople();
                            };
                        }, spot);
                    }
                }

                // The player's own row targets the local actor number instead of the listed one.
                var target = showing.You ? AdminHub.LocalActor : showing.Actor;
                if (PhoneMay(Caps.Admin) && showing.Present)
                {
                    AdminRequest(L.T("Heal"), "heal", Ui.Green, target);
                    AdminRequest(L.T("Revive"), "revive", Ui.Green, target);
                    if (!showing.You) AdminRequest(L.T("Teleport to them"), "goto", Ui.Cyan, target);
                    // Teleporting someone, knocking them over, killing them and changing their
                    // powers also need MayDisrupt for this person.
                    if (AdminPanel.MayDisrupt(showing, out _))
                    {
                        if (!showing.You) AdminRequest(L.T("Bring them here"), "bring", Ui.Cyan, target);
                        AdminRequest(L.T("Send to the truck"), "truck", Ui.Cyan, target);
                        AdminRequest(L.T("Knock over"), "tumble", Ui.Orange, target);
                        AdminRequest(L.T("Kill"), "kill", Ui.Red, target, "", 0, true);
                        // Sends 30 as the level number.
                        AdminRequest(L.T("Upgrade all"), "upgradeall", Ui.Yellow, target, "", 30);
                        // Powers marked with the OwnGame mask show only for people that
                        // AdminPanel.OwnGame accepts.
                        foreach (var (mask, spot, label, _) in AdminState.Powers)
                            if ((mask & AdminState.OwnGame) == 0 || AdminPanel.OwnGame(showing))
                                AdminToggle(L.T(label), "phone:" + "adm:power:" + spot, () => (AdminPanel.PowerBits(showing) & mask) != 0, on =>
                                {
                                    if (PhoneMay(Caps.Admin)) AdminHub.Request("power", target, spot, on ? 1 : 0);
                                });
                    }
                }
                // Removal and mute rows come after the Admin rows and show even without the Admin
                // right or when the person isn't present.
                PhoneAdminActionRows(showing);
                return;
            }

            // With an empty list only the note shows, because the loop below adds nothing.
            if (people.Count == 0) Note(L.T("Nobody else is here."), Ui.Muted, width);
            foreach (var p in people)
            {
                // One spot per person; the row draws its pieces inside it.
                var spot = "phone:" + "adm:" + p.Actor;
                Add(46f, r => PhoneAdminPersonRow(r, p, spot), spot);
            }
        }

        /// <summary>A person row: name, role sign and personal tags.</summary>
        static void PhoneAdminPersonRow(Rect r, AdminPanel.Person p, string spot)
        {
            var row = new Rect(r.x, r.y + 3f * S, r.width, r.height - 6f * S);
            Ui.Panel(row, new Color(1, 1, 1, 0.04f), null, 8f, 1.5f);
            Highlight(row, spot);
            // One sign at most, by priority: host, then mod, then protected.
            var sign = p.Host ? L.T("HOST") : p.Mod ? L.T("MOD") : p.Protected ? L.T("PROTECTED") : "";
            AdminPersonalTags.TryGetValue(p.Actor, out var note);
            // Without a tag note the name uses the whole row height; with one, the name takes the
            // top Margin*S and the note sits below it.
            float nameH = string.IsNullOrEmpty(note) ? row.height : Margin * S;
            // The name width gives up the sign's measured width plus 10 of padding, so the two
            // never overlap.
            var signW = sign.Length > 0 ? Ui.Width(sign, 10f, true) + 10f * S : 0f;
            var nameW = row.width - 20f * S - signW;
            Ui.Label(new Rect(row.x + 10f * S, row.y, nameW, nameH), FitRow(PhoneName(p.Name, 0), 14f, nameW), 14f, Ui.Text, TextAnchor.MiddleLeft, false, true);
            if (sign.Length > 0)
                Ui.Label(new Rect(row.x, row.y, row.width - 10f * S, nameH), sign, 10f, p.Host ? Ui.Yellow : Ui.Cyan, TextAnchor.MiddleRight, true, true);
            if (!string.IsNullOrEmpty(note))
                Ui.Label(new Rect(row.x + 10f * S, row.y + Margin * S, row.width - 20f * S, 16f * S), FitRow(note, 10f, row.width - 20f * S), 10f, Ui.Orange, TextAnchor.MiddleLeft, false, true);
            // A mouse click, a synthetic click or a pad press each queue the pick, which
            // TickPhoneAdmin runs.
            if (GUI.Button(row, GUIContent.none, GUIStyle.none) || Ui.FakeClick(row) || Pressed(spot))
                _phoneAdminPending = () => PickAdminPlayer(p.Actor);
        }

        /// <summary>Removing, blocking and muting the picked person.</summary>
        static void PhoneAdminActionRows(AdminPanel.Person p)
        {
            // Each choice word becomes its own button; any word other than "kick" or "ban" is
            // labelled Block.
            var choices = AdminPanel.RemoveChoices(p);
            foreach (var how in choices)
            {
                var key = how + ":" + p.Actor;
                var spot = "phone:" + "adm:" + key;
                var label = how == "kick" ? L.T("Kick") : how == "ban" ? L.T("Ban") : L.T("Block");
                Add(42f, r =>
                {
                    var sure = Sure(spot);
                    // The confirm text is translated from the whole "Sure <label>?" phrase, not
                    // put together from translated parts.
                    var text = sure ? L.T("Sure " + label + "?").ToUpperInvariant() : label;
                    if (Btn(new Rect(r.x, r.y + 3f * S, r.width, 36f * S), text, Ui.Red, 12f, spot, sure))
                        _phoneAdminPending = () =>
                        {
                            if (!Confirm(spot)) return;
                            // Only one of the three removal rights is needed here; AdminHub
                            // receives the word and decides.
                            if (PhoneMay(Caps.Kick) || PhoneMay(Caps.Ban) || PhoneMay(Caps.BlockList)) AdminHub.Request(how, p.Actor, "", 0);
                        };
                }, spot);
            }
            // Muting needs a removal right and a person who can get texts, and it never applies to
            // the host; mods can be muted only by the master client.
            var mayMute = (PhoneMay(Caps.Kick) || PhoneMay(Caps.Ban) || PhoneMay(Caps.BlockList)) && Texts.CanReach(p.Actor) && !p.Host && (PhotonNetwork.IsMasterClient || !p.Mod);
            if (mayMute)
            {
                var muted = Texts.IsMuted(p.Actor);
                AdminButton((muted ? L.T("Let them text again") : L.T("Stop their texts")).ToUpperInvariant(), "phone:adm:mute:" + p.Actor, Ui.Orange, () => AdminHub.Request(muted ? "unmute" : "mute", p.Actor, "", 0), false);
            }
            // Shown when no removal choice and no mute is on offer.
            if (choices.Count == 0 && !mayMute) Note(L.T("You can't remove this player."), Ui.Muted, W * S - 50f * S);
        }

        /// <summary>
        /// Lists recent spawns as one-tap requests, with a way to the full Admin menu.
        /// </summary>
        static void AdminSpawns(float width)
        {
            Heading(L.T("Recent spawns"));
            var any = false;
            foreach (var entry in AdminPanel.PhoneRecent)
            {
                any = true;
                // The entry's kind and key travel in the name field as "kind:key", with a count of
                // 1.
                AdminRequest(entry.Name, "spawn", Ui.Green, 0, entry.Kind + ":" + entry.Key, 1);
            }
            if (!any) Note(L.T("Spawn something on the Admin page to add it here."), Ui.Muted, width);
            // Closes the phone first, then opens the full panel and turns it to the Spawn page.
            AdminButton(L.T("Open full Admin menu"), "phone:adm:full", Ui.Yellow, () =>
            {
                Close();
                AdminPanel.Open(-1);
                AdminPanel.Current = AdminPanel.Page.Spawn;
            }, false);
        }

        static void AdminRunRows()
        {
            // Next level, finishing the extraction and the shop need a second press.
            AdminRequest(L.T("Open the next extraction point"), "extract.open", Ui.Cyan, 0, "", 0);
            AdminRequest(L.T("Next level"), "next", Ui.Orange, 0, "", 0, true);
            AdminRequest(L.T("Finish this extraction"), "extract.done", Ui.Orange, 0, "", 0, true);
            AdminRequest(L.T("The shop"), "shop", Ui.Cyan, 0, "", 0, true);
            Heading(L.T("Money"));
            // Shows AdminRun.Money with a K after it, so 25 reads "$25K".
            Add(32f, r => Ui.Label(r, "$" + AdminRun.Money + "K", 18f, Ui.Green, TextAnchor.MiddleCenter, true, true), Array.Empty<string>());
            foreach (var step in MoneySteps)
            {
                var delta = step;
                // The sign is written out only for gains, so a step of 5 reads "+5K", a step of -5
                // reads "-5K", and the spot keeps the signed number.
                AdminButton((delta > 0 ? "+" : "") + delta + "K", "phone:" + "adm:money:" + delta, delta > 0 ? Ui.Green : Ui.Red, () =>
                {
                    if (PhoneMay(Caps.Admin)) AdminHub.Request("money.delta", 0, "", delta);
                }, false);
            }
        }

        // ------------------------------------------------------------------- //
        //  The hub: one tile per game, three to a row.

        internal static int HubAt => _hubAt;

        /// <summary>
        /// Pad movement over the hub grid. The index is clamped first in case the game count has
        /// shrunk. Up moves a row only if that row exists. Down moves a row, or jumps to the last
        /// tile when the next row is shorter: with 3 columns and 7 games, Down from 5 finds 8 out
        /// of range but row 1 is below row 2, so it goes to 6.
        /// </summary>
        static void HubKeys()
        {
            var n = PhoneGames.Tabs.Length;
            if (n == 0) return;
            _hubAt = Mathf.Clamp(_hubAt, 0, n - 1);
            if (Press(Pad.Left)) _hubAt = Mathf.Max(0, _hubAt - 1);
            else if (Press(Pad.Right)) _hubAt = Mathf.Min(n - 1, _hubAt + 1);
            else if (Press(Pad.Up))
            {
                if (_hubAt - HubCols >= 0) _hubAt -= HubCols;
            }
            else if (Press(Pad.Down))
            {
                if (_hubAt + HubCols < n) _hubAt += HubCols;
                else if (_hubAt / HubCols < (n - 1) / HubCols) _hubAt = n - 1;
            }
            else if (PressOk) OpenApp(PhoneGames.Tabs[_hubAt]);
        }

        static void GameHubScreen(Rect r)
        {
            var tabs = PhoneGames.Tabs;
            Ui.Label(new Rect(r.x, r.y, r.width, 24f * S), L.F("{0} games", tabs.Length), 12f, Ui.Muted, TextAnchor.MiddleRight, false, true);
            float cols = HubCols;
            var cellW = r.width / cols;
            // The cell shrinks so every row fits on the screen, and the icon
            // with it, leaving room for the name and the best score.
            var minCell = 102f * S;
            // cols is a float, so 7 games over 3 columns give 2.33, rounded up to 3 rows, and
            // there is always at least 1 row.
            var rows = Mathf.Max(1, Mathf.CeilToInt(tabs.Length / cols));
            // The cell is 102*S tall at most, and shorter when the rows would not fit under the
            // 32*S header.
            var cell = Mathf.Min(minCell, (r.height - 32f * S) / rows);
            // The icon keeps 40*S of each cell free for the name and the best score, and is never
            // larger than 52*S.
            var icon = Mathf.Min(52f * S, cell - 40f * S);
            for (int i = 0; i < tabs.Length; i++)
            {
                var tab = tabs[i];
                // Tiles fill a row left to right: i % HubCols picks the column centre and i /
                // HubCols picks the row.
                var cx = r.x + cellW * (i % HubCols + 0.5f);
                var cy = r.y + 32f * S + cell * (i / HubCols);
                var box = new Rect(Mathf.Round(cx - icon / 2), Mathf.Round(cy + 2f * S), icon, icon);
                var hit = new Rect(cx - cellW / 2 + 2f * S, cy - 2f * S, cellW - 4f * S, cell);
                var spot = "phone:" + "hub:" + tab;
                // The tile's hit area is recorded under its spot name in Ui.Spots.
                Ui.Spots[spot] = hit;

                // Mouse users get a hover shade, and pad users get a yellow ring around the tile
                // at _hubAt.
                if (UsingMouse && Ui.Hover(hit)) Ui.Panel(hit, new Color(1, 1, 1, 0.06f), null, 12f, 1.5f);
                if (!UsingMouse && i == _hubAt) Ui.Panel(new Rect(box.x - 4f * S, box.y - 4f * S, box.width + 8f * S, box.height + 8f * S), new Color(0, 0, 0, 0), Ui.Yellow, 18f, 2f);

                Ui.Panel(new Rect(box.x + 1f * S, box.y + 3f * S, box.width, box.height), new Color(0, 0, 0, 0.4f), null, 14f, 1.5f);
                Icon(tab, box);

                Ui.Label(new Rect(hit.x, box.yMax + 3f * S, hit.width, 15f * S), FitRow(AppName(tab), 11f, hit.width - 4f * S), 11f, Ui.Text, TextAnchor.MiddleCenter, false, true);
                var best = PhoneGames.BestOf(tab);
                // A best score of 0 or less isn't shown.
                if (best > 0) Ui.Label(new Rect(hit.x, box.yMax + 17f * S, hit.width, 13f * S), FitRow(L.F("Best {0}", best), 10f, hit.width - 4f * S), 10f, Ui.Muted, TextAnchor.MiddleCenter, false, true);

                if (GUI.Button(hit, GUIContent.none, GUIStyle.none) || Ui.FakeClick(hit))
                {
                    Ui.Click();
                    Ui.LastClicked = spot;
                    // A click moves the pad selection to that tile before opening it.
                    _hubAt = i;
                    OpenApp(tab);
                }
            }
        }

        // ------------------------------------------------------------------- //
        //  Messages: the conversation list, or one thread with a divider
        //  above what was waiting when it was opened.

        /// <summary>The thread open in the Messages app - 0 for the list.</summary>
        internal static int ThreadOpen { get; private set; }

        internal static bool Texting => _texting;

        /// <summary>Marks the first line that was waiting when a thread was opened - the divider sits above it.</summary>
        static void MarkNewLine(Texts.Thread t)
        {
            // Unread counts the last messages, so 10 messages with 3 unread mark index 7; an
            // Unread larger than the list marks nothing.
            if (t.Unread > 0 && t.Unread <= t.Messages.Count) _newLine = t.Messages[t.Messages.Count - t.Unread];
        }

        /// <summary>Opens one thread straight, from the notice and from the list.</summary>
        internal static void OpenThread(int actor)
        {
            // Actor 0 means the conversation list, not a thread.
            ThreadOpen = actor;
            // A thread already on file is read now, and the divider sits above
            // what was waiting when it opened.
            var existing = actor != 0 ? Texts.ThreadWith(actor) : null;
            // Cleared first so no divider is left over from an earlier thread.
            _newLine = null;
            _quickRaised = false;
            if (existing != null)
            {
                MarkNewLine(existing);
                // The divider is marked before Unread is zeroed, because MarkNewLine reads the
                // count.
                existing.Unread = 0;
            }
            _draft = "";
            _selected = null;
            Scroll = 0;
            _threadToEnd = true;
            // The app switch happens only if needed, so opening from inside Messages keeps the app
            // as it is.
            if (Current != Tab.Messages) OpenApp(Tab.Messages);

            // Straight to the reply box.
            if (actor != 0) Select("phone:" + "type");
        }

        static void MessagesRows(float width, float height)
        {
            // A thread whose person has left the room and has nothing on file goes back to the
            // list.
            if (ThreadOpen != 0 && PhotonNetwork.CurrentRoom?.GetPlayer(ThreadOpen) == null && Texts.ThreadWith(ThreadOpen) == null)
                ThreadOpen = 0;
            if (ThreadOpen == 0) { ThreadList(width, height); return; }
            ThreadRows(ThreadOpen, width);
        }

        /// <summary>The conversation list, then everyone there to start one with.</summary>
        static void ThreadList(float width, float height)
        {
            var others = Texts.Contacts();
            AppHeading(L.T("Messages"));
            // The threads, in the order they are kept.
            if (Texts.Threads.Count > 0)
                foreach (var t in Texts.Threads.ToList())
                {
                    // A copy of Texts.Threads is looped over, so the kept list can change while
                    // these rows are set up.
                    var spot = "phone:" + "thread:" + t.Key;
                    Add(54f, r => ThreadRow(r, t, spot), spot);
                }

            // Then everyone in the lobby with whom nothing has been said yet.
            var fresh = others.Where(p => Texts.ThreadWith(p.ActorNumber) == null).ToList();
            // People who already have a thread are left out here, since they are listed above.
            if (fresh.Count > 0)
            {
                Heading(L.T("New text"));
                foreach (var p in fresh)
                {
                    var spot = "phone:" + "newtext:" + p.ActorNumber;
                    var actor = p.ActorNumber;
                    // The shown name goes through Guard.SafeName together with the actor number.
                    var name = Guard.Guard.SafeName(p.NickName, p.ActorNumber);
                    Add(42f, r =>
                    {
                        // Do runs the opening under the "thread <actor>" key, and OpenThread then
                        // puts the focus in the reply box.
                        if (Btn(new Rect(r.x, r.y + 3f * S, r.width, r.height - 6f * S), FitRow(name, 14f, r.width - 20f * S), Ui.Text, 14f, spot)) Do("thread " + actor, () => OpenThread(actor));
                    }, spot);
                }
            }

            if (others.Count == 0)
            {
                // Whether texting is on is the host's switch.
                var open = PhotonNetwork.IsMasterClient ? ModConfig.AllowTexts.Value : Texts.HostAllows;
                // The master client reads its own setting; everyone else relies on what the host
                // reported.
                var notice = open ? L.T("Nobody here can get texts: they need LateJoinPlus too.") : L.T("Texting is off in this lobby.");
                // One box that holds the whole notice, pushed to the bottom of
                // the screen by an empty row above it.
                var wrap = Ui.ParagraphHeight(notice, 12f, width - 24f * S) / S;
                // Measured height turned back into unscaled units, plus 24 for the padding.
                var box = wrap + 24f;
                // The spacer takes the height left after the rows already added, minus the box,
                // and is at least 8; with height 600 at scale 1, 100 of rows and a box of 60, it
                // is 440.
                Add(Mathf.Max(8f, (height - Rows.Sum(row => row.Height)) / S - box), r => { }, Array.Empty<string>());
                Add(box, r =>
                {
                    Ui.Panel(new Rect(r.x, r.y, r.width, r.height - 4f * S), new Color(0.100f, 0.105f, 0.120f), new Color(0.180f, 0.190f, 0.210f), 8f, 1f);
                    // The text sits 12 in from the sides and 10 from the top, inside the panel
                    // drawn above.
                    Ui.Paragraph(new Rect(r.x + 12f * S, r.y + 10f * S, r.width - 24f * S, r.height - 24f * S), notice, 12f, Ui.Muted, TextAnchor.UpperLeft);
                }, Array.Empty<string>());
            }
        }
    }
}
