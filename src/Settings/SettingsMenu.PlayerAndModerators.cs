/*
 * Builds the popup pages for one player, for inviting Steam friends, for the moderator list and
 * for a single moderator's permissions. A player page can describe either a player in the current
 * Photon room or a Demo person, and each value is taken from the Demo record whenever one exists.
 * Sections are added in a fixed order, and a local `first` flag marks whichever heading actually
 * appears first. Buttons either push another builder through Push, open a Confirm step, or call
 * into Hub and the lists directly. Done closes a page through Later, which waits for the next
 * frame, and the `_live` and `_banChoice` fields set here persist between pages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LateJoinPlus.Core;
using LateJoinPlus.Join;
using LateJoinPlus.Lobby;
using LateJoinPlus.Menu;
using LateJoinPlus.Moderation;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;

namespace LateJoinPlus.Settings
{
    using Guard = LateJoinPlus.Guard.Guard;
    using PlayerInfo = LateJoinPlus.Guard.PlayerInfo;

    internal static partial class SettingsMenu
    {
        /// <summary>
        /// Returns null, after a notice, when the actor is neither in the room nor a Demo person.
        /// Otherwise sections follow in this order: personal tags, host only, remove, notes, for
        /// you, player. Each section is gated on its own conditions, so any of the first five may
        /// be missing.
        /// </summary>
        private static REPOPopupPage BuildPlayer(int actor)
        {
            var ply = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            // When the actor is a Demo person, the name, Steam ID and flags below all come from
            // that record, even if the room also has a player with that number.
            var demo = Demo.Is(actor) ? Demo.Get(actor) : null;
            if (ply == null && demo == null)
            { StatusOverlay.ShowNotice(L.T("That player has left."), 4f); return null; }
            // `_live` is true only for real room players and false for Demo pages.
            _live = demo == null;
            string name = demo != null ? demo.Name : ply.NickName;
            string who = Guard.Trim(name);
            string steam = demo != null ? demo.SteamId : Guard.SteamIdOf(actor);
            // A Demo person always counts as having a Steam ID. A real player counts only when
            // Guard.IsSteamId accepts the looked-up value. Sections that store data by Steam ID
            // are hidden without one.
            bool hasSteamId = demo != null || Guard.IsSteamId(steam);

            REPOPopupPage page = NewPage(who, true);
            bool first = true;

            if ((hasSteamId && (Hosting || ModView)))
            {
                Heading(page, L.N("Personal tags"), true);
                Text(page, C(Grey, L.T("Personal tags stay on this computer.")), 0.5f);
                for (int tag = 0; tag < PlayerTags.Names.Length; tag++)
                { int bit = tag;
                  // The toggle reads its state from the tag's bit in the stored mask. For example,
                  // tag 2 is on when the mask AND 4 is non-zero.
                  Toggle(page, PlayerTags.Names[tag],
                         (PlayerTags.Bits(steam) & (1 << bit)) != 0,
                         v => { PlayerTags.Set(steam, bit, v); Refresh(); }); }
                first = false;
            }

            // Host-only section.
            if (Hub.Enabled && Hosting)
            {
                Heading(page, "Host only", first);
                first = false;
                // A Demo actor 9003 gets LoadRecords.Line(3, 53), and every other Demo person gets
                // an empty string. An empty mark adds no text line.
                string mark = demo != null
                    ? (actor == 9003 ? LoadRecords.Line(3, 53) : "")
                    : LoadRecords.For(steam);
                if (mark.Length > 0) Text(page, C(Orange, mark), 0.55f);
                // The change handler edits the Demo record for Demo people and goes through Hub
                // with the trimmed name for real players. Without a Steam ID nothing is written.
                Toggle(page, "Protect from moderators",
                       demo != null ? demo.Protected : Protected.Is(steam),
                       v => { if (demo != null && hasSteamId) Demo.SetProtected(actor, v);
                              else if (hasSteamId) Hub.SetProtected(steam, who, v); });
                if (hasSteamId) AddColorPicker(page, "Name colour", steam);

                // A moderator's permissions open from here; a player with
                // LateJoinPlus can be made a moderator.
                Grant g = demo != null ? Demo.Grants.FirstOrDefault(x => x.SteamId == steam)
                                       : Grants.ForSteam(steam);
                bool mod = demo != null ? demo.Mod : Hub.IsModerator(actor);
                if (mod && g != null)
                {
                    Text(page, C(Cyan, L.T("Moderator")) + C(Grey, " — " + CapsInfo.Shown(g.Caps)), 0.55f);
                    Button(page, L.T("Moderator permissions"),
                           () => Push(() => BuildGrant(g.KeyId)));
                }
                else if ((demo != null ? demo.LateJoin == "LateJoinPlus"
                                       : Hub.SpeaksModeration(actor) || Hub.NotAnswering(actor)) && hasSteamId)
                {
                    if (demo == null && Hub.NotAnswering(actor))
                        Text(page, C(Grey, L.T("They have LateJoinPlus, but their game hasn't answered its moderator check yet.")), 0.52f);
                    Button(page, C(Cyan, L.T("Make moderator")),
                           () => Settings.ModList.Confirm(actor));
                }
                else
                {
                    Text(page, C(Grey, L.T("Moderators need LateJoinPlus 1.1.0 or later.")), 0.52f);
                }
            }

            // `whyNot` stays null when the target may be removed, and it is shown as the reason
            // otherwise.
            string whyNot = null;
            bool canTarget = demo != null ? DemoCanTarget(demo, out whyNot)
                                          : Hub.CanTarget(actor, out whyNot);
            // Each removal right is checked on its own, and using the Block List also needs a
            // Steam ID. The section appears whenever any of the three is allowed, even if this
            // target can't be removed, so that the reason can be shown.
            bool canKick = May(Caps.Kick);
            bool canBan = May(Caps.Ban);
            bool canBlock = May(Caps.BlockList) && hasSteamId;
            if (canKick || canBan || canBlock)
            {
                Heading(page, "Remove", first);
                first = false;
                if (!canTarget)
                {
                    Text(page, C(Grey, L.T(whyNot)), 0.55f);
                }
                else
                {
                    if (canKick)
                    {
                        // For a real player, ghost needs a presence object, at least 60 seconds
                        // since joining, and at least 60 seconds of the level running. For
                        // example, joining 90 s ago into a level running for 30 s is not a ghost.
                        // The value is passed along to the kick confirmation.
                        bool ghost = demo != null
                            ? demo.Presence == "ghost"
                            : (Presence(actor) != null
                               && Hub.JoinedAgo(actor) >= 60f && Hub.LevelRunningFor >= 60f);
                        Button(page, L.T("Kick") + " " + Small(C(Grey, L.T("(can rejoin)"))),
                               () => Settings.PlayerRemove.Confirm(actor, false, ghost));
                    }
                    if (canBan || canBlock)
                    {
                        // Entries whose Hours is BanNone are always kept, and the rest only when
                        // CanUse allows them. lengths[0] below needs at least one entry to survive
                        // this filter.
                        var lengths = BanLengths.Where(l => l.Hours == BanNone || CanUse(l.Hours)).ToList();
                        // The last chosen ban length is kept across pages while it is still
                        // offered. Otherwise the choice resets to the first surviving entry.
                        if (!lengths.Any(l => l.Label == _banChoice)) _banChoice = lengths[0].Label;
                        // The Choice element is created before the button, so its callback checks
                        // for null. Once the second element assigns `banButton`, the callback
                        // relabels it.
                        REPOButton banButton = null;
                        page.AddElementToScrollView(sv => Choice(sv, L.T("Ban length"), "",
                            lengths.Select(l => l.Label).ToArray(), _banChoice, v =>
                            {
                                _banChoice = v;
                                if (banButton != null)
                                    banButton.labelTMP.text = BanLabel();
                            }).rectTransform, 0f, 0f);
                        // `_banChoice` is read when the button is clicked, not when the page is
                        // built, so the latest choice is the one confirmed.
                        page.AddElementToScrollView(sv => (banButton = OwnElement<REPOButton>(
                            MenuAPI.CreateREPOButton(BanLabel(),
                                () => Settings.PlayerRemove.Confirm(actor, true,
                                    Settings.PlayerRemove.DurationOf(_banChoice)), sv))).rectTransform, 0f, 0f);
                        Text(page, C(Grey, L.T("This lobby: until the lobby closes. Longer: also on your Block List, so they can't join any of your lobbies until it ends.")),0.45f);
                    }
                }
            }

            // Notes: for the host and for moderators allowed to keep them.
            if (Hub.Enabled && (demo != null || hasSteamId) && (Hosting || May(Caps.Notes)))
            {
                AddNotes(page, steam, name, first);
                first = false;
            }

            // Anyone can keep these for themselves.
            if (demo != null || hasSteamId)
            {
                Heading(page, "For you", first);
                first = false;
                REPOButton muteButton = null;
                // The label starts from the current mute state: Demo people are looked up by
                // number, real players by Steam ID and name.
                page.AddElementToScrollView(sv => (RectTransform)(muteButton = OwnElement<REPOButton>(
                    MenuAPI.CreateREPOButton(ToggleMutedText(demo != null
                            ? Settings.MuteList.DemoMuted(demo.Number)
                            : Settings.MuteList.Muted(steam, who)), () =>
                    {
                        bool now;
                        // Each toggle returns the new state, which drives both the relabel and the
                        // notice.
                        if (demo != null) now = Settings.MuteList.ToggleDemoMute(demo.Number);
                        else now = Settings.MuteList.ToggleMute(Presence(actor), steam, who);
                        // The mute list is applied first and then saved only if it changed, after
                        // every press.
                        MuteList.Apply();
                        Settings.MuteList.SaveIfChanged();
                        // The lambda is built before the button exists, so it relabels the button
                        // kept when the element was made.
                        if (muteButton != null) muteButton.labelTMP.text = ToggleMutedText(now);
                        StatusOverlay.ShowNotice(LateJoinPlus.Core.L.F(now ? "Muted {0}." : "Unmuted {0}.", who), 3f);
                    }, sv))).rectTransform, 0f, 0f);
            }

            Heading(page, "Player", first);
            string tags = Tags(actor);
            if (tags.Length > 0) Text(page, tags, 0.6f);
            Text(page, C(Grey, L.T("Steam ID") + " ") + (hasSteamId ? steam : L.T("unknown")), 0.52f);

            // For Demo people, "LateJoinPlus" shows a fixed version string, any other value is
            // shown as it is, and null shows "none".
            string line = demo != null
                ? (demo.LateJoin == "LateJoinPlus"
                    ? "LateJoinPlus 1.2.2"
                  : demo.LateJoin ?? L.T("none"))
                : PlayerInfo.LateJoinText(actor);
            bool gt = demo != null ? demo.GameTools : PlayerInfo.HasGameTools(actor);
            Text(page, C(Grey, L.T("Late-join mod:") + " ") + line + C(Grey, "   GameTools: ")
                       + (gt ? L.T("yes") : L.T("no")), 0.52f);

            // A Demo person with LateJoinPlus is shown the local version, or "?" when MyVersion
            // returns null.
            string version = demo != null
                ? (demo.LateJoin == "LateJoinPlus"
                    ? (Join.Handshake.MyVersion() ?? "?") + " " + L.T("(same as yours)")
                  : L.T("not sent (only players with LateJoinPlus send it)"))
                : PlayerInfo.VersionText(actor);
            Text(page, C(Grey, L.T("Game version:") + " ") + version, 0.52f);

            // The profile button is offered only for real players with a valid Steam ID.
            if (hasSteamId && demo == null)
                Button(page, L.T("Steam Profile"), () => PlayerRemove.OpenProfile(actor));
            return page;
        }

        /// <summary>
        /// The checks run in order and the first match wins. The host is refused even when the
        /// viewer is hosting, while moderator and protected people are refused only when the viewer
        /// isn't hosting. Returns true exactly when no reason was set.
        /// </summary>
        private static bool DemoCanTarget(Demo.Person d, out string why)
        {
            if (d.Host) why = "That's the host.";
            else if (!Hosting && d.Mod) why = "Moderators can't remove other moderators.";
            else if (!Hosting && d.Protected) why = "The host protects this player.";
            else why = null;
            return why == null;
        }
        // The mute button on a player's page names what pressing it does.
        private static string ToggleMutedText(bool muted) => muted ? L.T("Unmute for me") : L.T("Mute for me");
        /// <summary>
        /// A null or empty message shows no notice. Otherwise the notice lasts 4 s on success and 6
        /// s on failure. Only success goes back a page, one frame later.
        /// </summary>
        internal static void Done(bool ok, string message)
        {
            if (!string.IsNullOrEmpty(message))
                StatusOverlay.ShowNotice(L.Remote(message), ok ? 4f : 6f);
            if (ok) Later(Back);
        }

        // Runs the action as the next frame starts, so a page is not closed
        // while its own buttons are still running.
        private static void Later(Action action)
        {
            // Without a MenuManager instance there is nothing to run a coroutine on, so the action
            // runs at once.
            var mm = MenuManager.instance;
            if (mm == null) { action(); return; }
            mm.StartCoroutine(NextFrame(action));
        }

        private static IEnumerator NextFrame(Action action)
        {
            // Yielding null resumes on the next frame. Exceptions are logged rather than rethrown,
            // so a failing action only writes a debug line.
            yield return null;
            try { action(); } catch (Exception e) { Log.Debug("LATE JOIN menu: " + e.Message); }
        }

        /// <summary>
        /// The empty-list hint differs for the host, who is told to press Enter, and for
        /// moderators, whose notes may still be loading. A note gets a delete row only for the host
        /// or for the note's own author.
        /// </summary>
        private static void AddNotes(REPOPopupPage page, string steamId, string name, bool first = false)
        {
            Heading(page, "Notes", first);
            var notes = Hub.NotesFor(steamId);
            if (notes.Count == 0)
                Text(page, C(Grey, LateJoinPlus.Core.L.T(Hosting
                    ? "No notes yet. Use Add note below, then press Enter."
                    : "No notes yet, or still loading. Use Add note below.")), 0.55f);
            foreach (var nt in notes)
            {
                var n = nt;
                bool canDelete = Hosting || n.AuthorSteamId == Hub.LocalSteamId;
                string line = n.Text + "  "
                    + Small(C(Grey, "— " + n.Author + ", " + Store.When(n.Time)));
                if (canDelete) Row(page, line, () => Confirm(LateJoinPlus.Core.L.T("Delete this note?"), n.Text,
                    () => Hub.DeleteNote(n)));
                else Text(page, line, 0.55f);
            }
            page.AddElementToScrollView(sv => (RectTransform)OwnElement<REPOInputField>(
                MenuAPI.CreateREPOInputField(LateJoinPlus.Core.L.T("Add note"), v =>
                {
                    // Null input is treated as empty, and text that is empty after trimming saves
                    // nothing and shows no notice.
                    var t = (v ?? "").Trim();
                    if (t.Length > 0)
                    {
                        Hub.AddNote(steamId, name, t);
                        StatusOverlay.ShowNotice(LateJoinPlus.Core.L.T("Note saved."), 3f);
                    }
                }, sv, default, true, LateJoinPlus.Core.L.T("type, then Enter"))).rectTransform);
        }

        private static void AddColorPicker(REPOPopupPage page, string label, string key)
        {
            var names = NameColors.Palette.Select(c => c.Name).ToArray();
            page.AddElementToScrollView(sv => Choice(sv, label, "", names,
                NameColors.NameFor(key), v => NameColors.Set(key, v)).rectTransform);
        }

        /// <summary>
        /// Only online friends are listed, each with a state of playing, away or online. If reading
        /// the friends list throws, the error is logged and the page shows the "No friends online"
        /// text instead.
        /// </summary>
        private static REPOPopupPage BuildInvite()
        {
            REPOPopupPage page = NewPage("Invite a friend", true);
            Text(page, C(Grey, L.T("Online Steam friends. Click one to send them an invite to this lobby.")), 0.5f);
            var online = new List<(string Name, ulong Id, string State)>();
            try
            {
                foreach (var f in SteamFriends.GetFriends())
                {
                    if (!f.IsOnline) continue;
                    string state = f.IsPlayingThisGame ? "playing"
                                 : (f.IsAway || f.IsSnoozing) ? "away" : "online";
                    online.Add((f.Name, f.Id.Value, state));
                }
            }
            catch (Exception e) { Log.Debug("Could not read the Steam friends list: " + e.Message); }

            if (online.Count == 0)
            {
                Text(page, C(Grey, L.T("No friends online right now.")), 0.6f, 10f);
                return page;
            }

            // Friends sort as playing, then online, then away, and each group sorts by name
            // ignoring case, so "bob" comes before "Carl".
            var sorted = online
                .OrderBy(f => f.State == "playing" ? 0 : f.State == "online" ? 1 : 2)
                .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The sorted list is split into pages of 12 under the "invite" key.
            foreach (var entry in Paged(page, "invite", sorted, 12))
            {
                var friend = entry;
                string state = friend.State == "playing" ? C(Green, L.T("playing R.E.P.O"))
                             : friend.State == "away" ? C(Grey, L.T("away"))
                             : C(Cyan, L.T("online"));
                Row(page, Guard.Trim(friend.Name) + "  " + Small(state), () =>
                {
                    // A friend with Id 0 is skipped without a notice.
                    if (friend.Id == 0) return;
                    bool sent = LobbyGate.InviteFriend(friend.Id);
                    StatusOverlay.ShowNotice(sent
                        ? L.F("Invite sent to {0}.", Guard.Trim(friend.Name))
                        : L.F("Couldn't send the invite to {0}.", Guard.Trim(friend.Name)), 4f);
                    ModLog.Menu(sent ? "Sent a Steam invite to a friend." : "A Steam invite didn't go through.");
                });
            }
            return page;
        }

        /// <summary>
        /// Returns null when the Hub is disabled, or when in a game without hosting. Moderators who
        /// are online sort first, and within each group the most recently seen sort first.
        /// </summary>
        private static REPOPopupPage BuildModerators()
        {
            if (!Hub.Enabled || (InGame && !Hosting)) return null;
            _live = true;
            REPOPopupPage page = NewPage("Moderators", false);

            var grants = Grants.All
                .OrderByDescending(g => Online(g))
                .ThenByDescending(g => g.LastSeen)
                .ToList();
            Heading(page, "Your moderators", true);
            if (grants.Count == 0)
                Text(page, C(Grey, L.T("Nobody yet. In a lobby, open Players, pick someone who has LateJoinPlus and press Make moderator.")), 0.52f);
            foreach (var grant in grants)
            {
                var g = grant;
                string seen = Online(g) ? C(Green, L.T("here now"))
                                        : C(Grey, L.F("seen {0}", Store.Ago(g.LastSeen)));
                Row(page, Guard.Trim(g.Name) + " " + Small(LocalTags(g.SteamId)) + "  "
                          + Small(seen + "  " + C(Grey, CapsInfo.Shown(g.Caps))),
                    () => Push(() => BuildGrant(g.KeyId)));
            }

            Heading(page, "Role colours", false);
            Text(page, C(Grey, L.T("Players with LateJoinPlus see these on names. A player's own colour (on their page) comes first.")), 0.48f);
            AddColorPicker(page, "Host (you)", "@host");
            AddColorPicker(page, "Moderators", "@mod");

            var shielded = Protected.All.ToList();
            Heading(page, "Protected players", false);
            if (shielded.Count == 0)
                Text(page, C(Grey, L.T("Nobody. Protect a player on their page so moderators can't kick or ban them.")), 0.52f);
            foreach (var entry in shielded)
            {
                string id = entry.Key;
                // A protected entry with an empty stored name is shown by its Steam ID.
                string who = string.IsNullOrEmpty(entry.Value) ? entry.Key : entry.Value;
                Row(page, Guard.Trim(who) + "  " + Small(C(Grey, id)), () =>
                    Confirm(L.F("Stop protecting {0}?", who),
                            L.T("Your moderators will be able to kick and ban them."),
                            () => { Hub.Unprotect(id); Refresh(); }));
            }
            return page;
        }

        /// <summary>
        /// Returns null when no grant has this key. The page is drawn from the grant as it is now,
        /// while the toggles and the revoke button look the grant up again when pressed.
        /// </summary>
        private static REPOPopupPage BuildGrant(string keyId)
        {
            Grant g = Grants.ById(keyId);
            if (g == null) return null;
            REPOPopupPage page = NewPage(Guard.Trim(g.Name), true);
            bool here = Online(g);

            Heading(page, "Moderator", true);
            Text(page, (here ? C(Green, L.T("Here now"))
                             : C(Grey, L.F("Last seen {0}", Store.Ago(g.LastSeen))))
                       + C(Grey, "   " + L.T("Steam ID") + " " + g.SteamId), 0.52f);
            Text(page, C(Grey, L.F("Made moderator {0}", Store.When(g.Issued))), 0.52f);

            Heading(page, "Permissions", false);
            foreach (var (cap, label, help) in CapsInfo.List)
            {
                Caps c = cap;
                // Looking the grant up again makes each toggle build on the latest permissions, so
                // several toggles on one page don't overwrite each other. For example, with Kick
                // already granted, turning Ban on stores Kick|Ban, and turning it off clears only
                // Ban's bit.
                Toggle(page, label, (g.Caps & c) != 0, v =>
                {
                    Grant current = Grants.ById(keyId);
                    if (current != null)
                        Hub.SetCaps(current, v ? current.Caps | c : current.Caps & ~c);
                });
                Text(page, C(Grey, L.T(help)), 0.5f);
            }

            Heading(page, "Access", false);
            // After the revoke, Back leaves this page, since it describes a grant that has just
            // been removed.
            Button(page, C(Red, L.T("Remove moderator")), () =>
                Confirm(L.F("Remove {0} as moderator?", g.Name),
                        L.T("Their key stops working at once, even if they're offline now."),
                        () => { Hub.Revoke(Grants.ById(keyId)); Back(); }));
            return page;
        }
    }
}
