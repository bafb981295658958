/*
 * Builds the in-game menu pages for voice calls, player notes and the moderation event history,
 * each returned as a popup page, or as null when the feature isn't available. The page state lives
 * in static fields shared across rebuilds: _notesHere, _historyHere, _historyFilter,
 * _historySearch and the PageOf page indexes. Toggles, the slider and the search box update that
 * state, reset paging to the first page, then call Refresh, usually scheduled through Later.
 * LobbyIds supplies the Steam IDs used by both "Here now" filters. Sub-pages (call settings,
 * notes, one history entry) are opened with Push.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Menu;
using LateJoinPlus.Moderation;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Settings
{
    internal static partial class SettingsMenu
    {
        // ---- call ----

        private static REPOPopupPage BuildCalls()
        {
            // The calls page exists only during a game with the hub enabled; otherwise no page is
            // built.
            if (!InGame || !Hub.Enabled) return null;
            _live = true;
            var p = NewPage("Calls");

            // The incoming ring is read once, so every later ring == null check agrees with
            // whether the Incoming section was drawn above it.
            var ring = Calls.Incoming;
            if (ring != null)
            {
                Heading(p, "Incoming");
                // Into picks the wording: true means the caller is inviting you onto their
                // existing call, false means a direct call to you.
                Text(p, ring.Into ? L.F("{0} wants you on their call.", C(Gold, Calls.NameOf(ring.From))) : L.F("{0} is calling you.", C(Gold, Calls.NameOf(ring.From))), 0.6f);
                // Each action button also shows its bound key. Answer and Decline both go through
                // Calls.Answer, with true or false.
                Button(p, C(Green, L.T("Answer")) + " " + Small(C(Grey, Calls.KeyName(ModConfig.CallAnswerKey.Value))), () => Calls.Answer(true));
                Button(p, C(Red, L.T("Decline")) + " " + Small(C(Grey, Calls.KeyName(ModConfig.CallDeclineKey.Value))), () => Calls.Answer(false));
            }
            if (Calls.OnCall)
            {
                Heading(p, Calls.Team ? "Team call" : "On a call", ring == null);
                // The countdown appears only when EndsAt is positive; with EndsAt 300 and
                // unscaledTime 180, Clock gets 120. Unscaled time keeps it independent of
                // Time.timeScale.
                var clock = Calls.EndsAt > 0 ? "  " + Small(C(Grey, L.F("{0} remaining", Calls.Clock(Calls.EndsAt - Time.unscaledTime)))) : "";
                // The local player is left out, so the list names only the other people on the
                // call.
                Text(p, C(Grey, L.T("With") + " ") + C(Cyan, string.Join(", ", Calls.Members.Where(m => m != Calls.LocalActor).Select(Calls.NameOf))) + clock, 0.55f);
                Button(p, C(Red, L.T("Leave the call")) + " " + Small(C(Grey, Calls.KeyName(ModConfig.CallLeaveKey.Value))), () => Calls.Leave());
                // The talk-to-everyone hint appears only when that key is bound to something other
                // than KeyCode.None.
                if (ModConfig.CallTalkOutKey.Value != UnityEngine.KeyCode.None)
                    Text(p, C(Grey, L.F("Hold {0} to talk to everyone (the lobby hears you, and so does your call).", Calls.KeyName(ModConfig.CallTalkOutKey.Value))), 0.48f);
                // Only the host gets per-member removal rows and the end-for-everyone button.
                if (Hosting)
                {
                    foreach (var member in Calls.Members.Where(m => m != Calls.LocalActor))
                    {
                        // The copy gives each row's callback the actor for that row.
                        var m = member;
                        Row(p, L.F("Take {0} off", Calls.NameOf(m)), () =>
                            Confirm(L.F("Take {0} off the call?", Calls.NameOf(m)), L.T("The call goes on without them."), () => Calls.Drop(m)));
                    }
                    // Members includes the local player, so this needs at least two others before
                    // "End it for everyone" is offered.
                    if (Calls.Members.Count > 2)
                        Button(p, C(Red, L.T("End it for everyone")), () => Calls.EndForAll(0));
                }
                AddEntry(p, ModConfig.CallVolume, false, true);
                AddEntry(p, ModConfig.OutsideCallVolume, false, true);
            }
            // A RingingActor of 0 means no outgoing ring is pending. The "Not on a call" heading
            // appears only when there is also no incoming ring and no current call.
            if (Calls.RingingActor != 0)
            {
                Heading(p, "Ringing", ring == null);
                if (Calls.CanCancel) Button(p, C(Red, L.T("Cancel")) + " " + Small(C(Grey, Calls.KeyName(ModConfig.CallLeaveKey.Value))), Calls.Cancel);
                Text(p, C(Gold, Calls.NameOf(Calls.RingingActor)) + C(Grey, L.T("… waiting for them to answer.")), 0.55f);
            }
            else if (ring == null && !Calls.OnCall)
                Heading(p, "Not on a call");

            if (Hosting)
            {
                // For the host, HostCalls yields tuples: Item1 is the id passed to EndForAll,
                // Item2 the team-call flag, Item3 the members, Item4 the seconds left. Only calls
                // without the local player are listed here.
                var others = Calls.HostCalls()
                    .Where(c => !c.Item3.Contains(Calls.LocalActor)).ToList();
                if (others.Count > 0)
                {
                    Heading(p, "Other calls", false);
                    foreach (var call in others)
                    {
                        var c = call;
                        var who = string.Join(", ", c.Item3.Select(Calls.NameOf));
                        var clock = c.Item4 > 0 ? "  " + Small(C(Grey, L.F("{0} remaining", Calls.Clock(c.Item4)))) : "";
                        Text(p, (c.Item2 ? C(Cyan, L.T("Team call")) + "  " : "") + C(Grey, who) + clock, 0.5f);
                        // After ending a call a Refresh is scheduled, so the ended call drops out
                        // of this list.
                        Row(p, C(Red, L.T("End this call")), () =>
                            Confirm(L.T("End this call?"), L.F("It ends for {0}.", who), () => { Calls.EndForAll(c.Item1); Later(() => Refresh()); }));
                    }
                }
            }
            // Asking the host for a 1-on-1 is offered only when allowed, not already on a call and
            // not ringing anyone.
            if (Calls.CanAsk && !Calls.OnCall && Calls.RingingActor == 0)
            {
                var host = Guard.Guard.Trim(PhotonNetwork.MasterClient?.NickName);
                Button(p, C(Cyan, L.F("Ask {0} for a 1-on-1", host)), () => { Calls.AskHost(); Later(() => Refresh()); });
            }
            // Only non-hosts see the cooldown; with MyCooldownUntil 100 and a current time of 70,
            // the text shows Clock(30).
            if (!Hosting && Calls.MyCooldownUntil > Time.unscaledTime)
                Text(p, C(Orange, L.F("Another call in {0}.", Calls.Clock(Calls.MyCooldownUntil - Time.unscaledTime))), 0.5f);

            if (Calls.MayRing)
            {
                Heading(p, Calls.OnCall ? "Bring someone in" : "Ring someone", false);
                // The team call row needs a host who isn't on a call and at least one other player
                // who is a moderator. Done reports the result together with the reason from
                // StartTeamCall.
                if (Hosting && !Calls.OnCall)
                {
                    if (PhotonNetwork.PlayerListOthers.Any(pl => Hub.IsModerator(pl.ActorNumber)))
                        Row(p, C(Cyan, L.T("Team call")) + "  " + Small(C(Grey, L.T("every moderator here"))),
                            () => Done(Calls.StartTeamCall(out var why), why));
                }
                // Counts every player who could be on a call, including those already on ours or
                // busy elsewhere.
                var callable = 0;
                // Sort keys: host 0, moderators 1, everyone else 2, then alphabetically by
                // nickname.
                foreach (var pl in PhotonNetwork.PlayerListOthers.OrderBy(x => x.IsMasterClient ? 0 : Hub.IsModerator(x.ActorNumber) ? 1 : 2).ThenBy(x => x.NickName))
                {
                    var actor = pl.ActorNumber;
                    // callable also counts players on our call or busy on another, so "Nobody to ring"
                    // shows only when nobody here could be on a call at all, not when everyone is
                    // busy.
                    if (!Calls.Callable(actor)) continue;
                    callable++;
                    // Members of our own call count as callable but get no row.
                    if (Calls.Members.Contains(actor)) continue;
                    // Players on another call are listed as plain text, without a ring action.
                    if (Calls.OnAnyCall(actor))
                    {
                        Text(p, C(Grey, Guard.Guard.Trim(pl.NickName) + "  " + L.T("on another call")), 0.55f);
                        continue;
                    }
                    // The role tag is empty for ordinary players, so no extra spacing is added
                    // after their name.
                    var role = pl.IsMasterClient ? C(Gold, L.T("HOST")) : Hub.IsModerator(actor) ? C(Cyan, L.T("MOD")) : "";
                    Row(p, Guard.Guard.Trim(pl.NickName) + (role.Length > 0 ? "  " + Small(role) : ""), () => Calls.RingPlayer(actor));
                }
                if (callable == 0)
                    Text(p, C(Grey, L.T("Nobody to ring: only players with LateJoinPlus 1.1.0 or later can be on a call.")), 0.48f);
            }
            // The call settings link is added at the end whatever state the page is in.
            Row(p, C(Grey, L.T("Call settings") + "  >"), () => Push(BuildCallSettings));
            return p;
        }

        /// <summary>
        /// Adds personal audio and panel options, then phone and key options. The lobby-wide call
        /// limits are added only for the host. Unlike the main calls page, it has no in-game or hub
        /// check.
        /// </summary>
        private static REPOPopupPage BuildCallSettings()
        {
            var p = NewPage("Call settings", true);
            Heading(p, "For you");
            AddEntry(p, ModConfig.CallVolume);
            AddEntry(p, ModConfig.OutsideCallVolume);
            AddEntry(p, ModConfig.CallMicBoost);
            AddEntry(p, ModConfig.ShowCallPanel);
            AddEntry(p, ModConfig.CallPanelCorner);
            AddEntry(p, ModConfig.RingSound);
            Heading(p, "Keys", false);
            AddEntry(p, ModConfig.CallPhoneKey);
            AddEntry(p, ModConfig.PhoneUsesMouse);
            AddEntry(p, ModConfig.PhonePosition);
            AddEntry(p, ModConfig.PhoneClock24Hour);
            AddEntry(p, ModConfig.PhoneControls);
            AddEntry(p, ModConfig.PhoneSize);
            AddEntry(p, ModConfig.PhoneWallpaperPick);
            AddEntry(p, ModConfig.SendReadReceipts);
            AddEntry(p, ModConfig.KeepTexts);
            AddEntry(p, ModConfig.PhoneOnRing);
            AddEntry(p, ModConfig.PhoneNotificationTime);
            AddEntry(p, ModConfig.CallAnswerKey, false, false);
            AddEntry(p, ModConfig.CallDeclineKey, false, false);
            AddEntry(p, ModConfig.CallLeaveKey, false, false);
            AddEntry(p, ModConfig.CallTalkOutKey);
            // Request, text and duration limits apply to the whole lobby, so only the host sees
            // them.
            if (Hosting) {
                Heading(p, "Your lobby's calls", false);
                AddEntry(p, ModConfig.AllowCallRequests);
                AddEntry(p, ModConfig.AllowTexts);
                AddEntry(p, ModConfig.CallMaxMinutes);
                AddEntry(p, ModConfig.CallWaitMinutes);
            }
            Text(p, C(Grey, L.T("Calls: only the people on them hear each other, anywhere on the map. Players without LateJoinPlus can't join one.")), 0.42f, 8f);
            return p;
        }

        /// <summary>
        /// Returns an empty set outside a room. Players with a null or empty Steam ID are dropped,
        /// and the set collapses duplicates and gives fast Contains checks for the Here now
        /// filters.
        /// </summary>
        private static HashSet<string> LobbyIds()
        {
            return new HashSet<string>(PhotonNetwork.InRoom
                ? PhotonNetwork.PlayerList.Select(pl => Guard.Guard.SteamIdOf(pl.ActorNumber)).Where(id => !string.IsNullOrEmpty(id))
                : Enumerable.Empty<string>());
        }

        // ---- notes ----

        private static REPOPopupPage BuildNotes()
        {
            // Requires the Notes capability; otherwise no page is built.
            if (!MayOwn(Caps.Notes)) return null;
            _live = true;
            var page = NewPage(L.N("Notes"), true);
            var here = LobbyIds();
            // Toggling resets the notes paging to the first page before the refresh.
            Toggle(page, L.N("Here now"), _notesHere,
                v => { _notesHere = v; PageOf["notes"] = 0; Later(() => Refresh()); });
            // A non-host in a game collects Steam IDs from Notes history entries plus the players
            // present. Distinct keeps a player in both sources from being fetched twice, and
            // Hub.NotesFor supplies their notes. The host, or anyone outside a game, sees every
            // local note.
            var notes = !Hosting && InGame
                ? HistoryList().Where(e => e.Group() == "Notes")
                    .Select(e => e.TargetSteamId).Where(Guard.Guard.IsSteamId)
                    .Concat(here).Distinct().SelectMany(Hub.NotesFor).ToList()
                : Notes.All.ToList();
            if (ModView) Text(page, C(Grey, L.T("Notes from this host for players in History or here now.")), 0.5f);
            // Here now keeps only notes for players in the room, then the newest come first.
            var shown = notes
                .Where(n => !_notesHere || here.Contains(n.SteamId))
                .OrderByDescending(n => n.Time).ToList();
            if (shown.Count == 0)
                Text(page, C(Grey, L.T("No notes to show. Open a player and use Add note, or turn off Here now.")), 0.55f);
            // Shows twelve notes per page, with the page index kept under the "notes" key.
            foreach (var note in Paged(page, "notes", shown, 12))
                Text(page, Guard.Guard.Trim(note.Name) + " " + Small(LocalTags(note.SteamId)) + "\n" + note.Text, 0.55f);
            return page;
        }

        private static REPOPopupPage BuildHistory()
        {
            if (!Hub.Enabled) return null;
            _live = true;
            var page = NewPage("History");
            // The link to the notes page appears only with the Notes capability.
            if (MayOwn(Caps.Notes))
                Button(page, L.T("Notes") + "  >", () => Push(BuildNotes));
            var here = LobbyIds();
            Toggle(page, L.N("Here now"), _historyHere,
                v => { _historyHere = v; PageOf["history"] = 0; Later(() => Refresh()); });

            // Here now and Search are applied first, so the counts in the slider labels reflect
            // both.
            var source = HistoryList()
                .Where(e => (!_historyHere || here.Contains(e.TargetSteamId)) && Matches(e, _historySearch)).ToList();
            // The Imported filter is offered only when at least one imported entry exists.
            var hasImports = HistoryList().Any(x => x.Kind == HistoryKind.Imported);
            var filters = hasImports ? new[] { "All", "Removals", "Moderators", "Notes", "Calls", "Lobby Guard", "Imported" }
                                     : new[] { "All", "Removals", "Moderators", "Notes", "Calls", "Lobby Guard" };
            // A saved filter that is no longer offered, such as Imported after the imports are
            // gone, falls back to All.
            if (!filters.Contains(_historyFilter)) _historyFilter = "All";
            // Each label carries its count, for example "Calls (3)". The slider hands back the
            // label text, which is mapped back to a filter through its index.
            var shown = filters.Select(f => L.F("{0} ({1})", L.T(f), source.Count(e => f == "All" || e.Group() == f))).ToArray();
            page.AddElementToScrollView(sv => FitHint(OwnElement<REPOSlider>(MenuAPI.CreateREPOSlider(
                L.T("Show"), "", v =>
                {
                    var index = Array.IndexOf(shown, v);
                    // A label not found in the list is ignored, leaving the filter unchanged.
                    if (index < 0) return;
                    _historyFilter = filters[index];
                    PageOf["history"] = 0;
                    Later(() => Refresh());
                }, sv, shown, shown[Array.IndexOf(filters, _historyFilter)]))).rectTransform, 0f, 0f);
            page.AddElementToScrollView(sv => OwnElement<REPOInputField>(MenuAPI.CreateREPOInputField(
                L.T("Search"),
                v => { _historySearch = (v ?? "").Trim(); PageOf["history"] = 0; Refresh(); },
                sv, default, false, L.T("name or Steam ID"), _historySearch)).rectTransform, 0f, 0f);

            // The list is reversed so the last entries in HistoryList come first. It is capped at
            // 600 after filtering.
            var entries = source.AsEnumerable().Reverse()
                .Where(x => _historyFilter == "All" || x.Group() == _historyFilter)
                .Take(600).ToList();
            if (entries.Count == 0)
                Text(page, C(Grey, L.T("No events to show. Try All, clear Search, or turn off Here now.")), 0.6f, 10f);
            else
                Button(page, C(Grey, L.T("Export to a text file")), delegate
                {
                    try
                    {
                        // Export queries History.Visible again with the same filter, search and
                        // Here now conditions, so it is not limited by the 600-entry cap. Any
                        // exception is shown to the user instead of propagating.
                        var path = Moderation.History.Export(Moderation.History.Visible(Hosting || !InGame)
                            .Where(x => _historyFilter == "All" || x.Group() == _historyFilter)
                            .Where(x => Matches(x, _historySearch) && (!_historyHere || here.Contains(x.TargetSteamId))));
                        StatusOverlay.ShowNotice(L.F("Saved: {0} (in Settings > Private files).", Path.GetFileName(path)), 7f);
                    }
                    catch (Exception ex) { StatusOverlay.ShowNotice(L.F("Couldn't save the history: {0}", ex.Message), 6f); }
                });
            foreach (var entry in Paged(page, "history", entries, 12))
            {
                var e = entry;
                var by = string.IsNullOrEmpty(e.By) ? "" : C(Grey, " " + L.F("by {0}", Guard.Guard.Trim(e.By)));
                // Imported entries show their detail through Notes.Clean; all other kinds show the
                // target's name.
                var detail = e.Kind == HistoryKind.Imported ? Notes.Clean(e.Detail, 46) : L.Remote(Guard.Guard.Trim(e.Target));
                Row(page, Small(C(Grey, Store.When(e.Time)) + " ") + C(e.Colour(),
                    e.Kind == HistoryKind.Imported ? L.T("Imported") : L.T(e.Title()))
                    + " " + detail + " " + Small(LocalTags(e.TargetSteamId)) + Small(by),
                    () => Push(() => BuildHistoryEntry(e)));
            }
            return page;
        }

        /// <summary>Case-insensitive substring search over player, staff and detail, or an exact Steam ID.</summary>
        private static bool Matches(HistoryEntry e, string search)
        {
            // An empty search matches everything. A term like "bob" matches a By of "Bobby", but
            // the Steam ID must match exactly.
            if (search.Length == 0) return true;
            return (e.Target ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || (e.By ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || (e.Detail ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || e.TargetSteamId == search;
        }

        /// <summary>
        /// Shows only the fields the entry actually has.
        /// </summary>
        private static REPOPopupPage BuildHistoryEntry(HistoryEntry e)
        {
            var page = NewPage("History", true);
            Heading(page, C(e.Colour(), L.T(e.Title())));
            Text(page, C(Grey, L.T("When:") + " ") + Store.When(e.Time), 0.55f);
            if (!string.IsNullOrEmpty(e.Target))
                Text(page, C(Grey, L.T("Player:") + " ") + L.Remote(Guard.Guard.Trim(e.Target)), 0.55f);
            if (Guard.Guard.IsSteamId(e.TargetSteamId))
                Text(page, C(Grey, L.T("Steam ID:") + " ") + e.TargetSteamId, 0.52f);
            if (!string.IsNullOrEmpty(e.By))
                Text(page, C(Grey, L.T("By:") + " ") + Guard.Guard.Trim(e.By), 0.55f);
            if (!string.IsNullOrEmpty(e.Detail))
                Text(page, L.Remote(e.Detail), 0.55f);
            // Blocking is offered only for a valid Steam ID, with the BlockList capability, when
            // the player isn't already blocked and isn't in the room.
            if (Guard.Guard.IsSteamId(e.TargetSteamId) && MayOwn(Caps.BlockList)
                && !Guard.Guard.OnBlockList(e.TargetSteamId) && !IsInRoom(e.TargetSteamId))
            {
                Heading(page, "Block", false);
                // Confirming calls Hub.BlockId, and Done reports its result with the reason it
                // returns.
                Button(page, L.T("Add to Block List"), () => Confirm(
                    L.F("Block {0}?", e.Target),
                    L.T("They're kept out of all your lobbies for good (until you unblock them)."),
                    () => Done(Hub.BlockId(e.TargetSteamId, e.Target, 0, out var why), why)));
            }
            return page;
        }
    }
}
