using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;
using Photon.Pun;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Join;
using LateJoinPlus.Moderation;

namespace LateJoinPlus.Settings;

/// Lobby settings pages: the overview, the players list and the bug report.
///
/// The page is rebuilt only when a control changes something (`Refresh`
/// after an action), so no row ever re-reads player data just to redraw.
/// Player lists are built once when their page is opened.
internal static partial class SettingsMenu
{
    // --- pages ---

    private static REPOPopupPage BuildOverview()
    {
        var rows = NewPage("Overview", false);

        // A moderator sees what they may do and what not, not host settings.
        if (ModView)
        {
            Heading(rows, "Your role", first: true);
            Text(rows, L.F("Moderator in {0}'s lobby", C(Gold, Guard.Guard.Trim(PhotonNetwork.MasterClient?.NickName))));
            Text(rows, C(Grey, L.T("You may:") + " ") + CapsInfo.Shown(Hub.LocalCaps));
            Text(rows, C(Grey, L.T("The host carries out what you do. You can't remove the host, other moderators or players the host protects.")), 0.52f);
            // RunControl also guards this itself, so a lag between the host's
            // demotion and the grant update can't press a button nobody heard.
            if (May(Caps.RunControl))
            {
                AddRunButtons(rows);
            }
            Heading(rows, "Invite");
            Button(rows, L.T("Invite a friend") + "  >", () => Push(BuildInvite));
            Text(rows, C(Grey, L.T("Sends a Steam invite (any lobby). With Invites only, invite from here: Steam's friends list can't.")), 0.45f);
            AddBugReportButton(rows);
            // Returning here also keeps the Max Players entry and the host-only sections off a
            // moderator's page.
            return rows;
        }

        // The attack stopped: oversized joins, or object names spammed faster
        // than any real game makes even across rooms. A banner the host sees every
        // time the Overview opens, and here one button that closes the door for
        // ten minutes.
        bool cleared = true;
        // cleared stays true until a heading has been placed, so whichever heading comes first
        // gets the first-heading layout.
        if (Hosting && Lockdown.Offered)
        {
            Heading(rows, "Attack stopped", first: true);
            Button(rows, C(Orange, L.T("Friends only for 10 minutes")), () =>
            {
                Lockdown.Apply();
                Later(Refresh);
            });
            Text(rows, C(Grey, L.T("Strangers can't join for 10 minutes, then Who Can Join goes back to what it was. Friends and invites still work.")), 0.5f);
            cleared = false;
        }

        // The same escape for the level changing without someone.
        if (Hosting && LevelUnstick.Stuck)
        {
            string waiting = LevelUnstick.Names(LevelUnstick.Waiting());
            Heading(rows, "Level change", cleared);
            Text(rows, C(Orange, L.F("Waiting {0} s for {1}.", (int)LevelUnstick.WaitedSeconds, waiting)) + " "
                       + C(Grey, L.T("Still on the results screen, or their game isn't answering.")), 0.55f);
            Button(rows, C(Orange, L.T("Continue without them")), () =>
            {
                LevelUnstick.Continue("pressed in the menu");
                Later(Refresh);
            });
            cleared = false;
        }
        Heading(rows, "Your lobby", cleared);

        // Outside a lobby there is nothing meaningful to set yet.
        if (!PhotonNetwork.InRoom)
        {
            Text(rows, C(Grey, L.T("Host a lobby to change Who Can Join. Everyone is available in public games.")), 0.52f);
            Text(rows, C(Grey, L.T("Admin works in a lobby you host or moderate.")), 0.52f);
        }

        // Who can join, read as a fact, with how to change it.
        if (Hosting)
        {
            AddWhoCanJoin(rows);

            // GameTools would otherwise open the room's query screen over the very
            // lock it has already set: say which one wins.
            if (GameToolsLock.Wanted)
            {
                Text(rows, GameToolsLock.HostHasGameTools
                    ? C(Grey, L.T("Lock GameTools: you have GameTools yourself, so use its own Prohibit Others instead."))
                    : C(Green, L.T("GameTools is locked here: it's switched off for everyone else, moderators too.")),
                    0.48f);
            }
        }

        if (ModConfig.MaxPlayersEnabled.Value)
        {
            AddEntry(rows, ModConfig.MaxPlayers);
        }
        else
        {
            Text(rows, C(Grey, L.T("Max Players is off (Settings > Players), so the game's own limit is used.")), 0.5f);
        }

        // Back to the lobby, and the countdown that brings everyone there, for
        // the host and for whoever the host trusted with it.
        if (Hosting && (RunControl.CanReturnToLobby || RunControl.CountingDown))
        {
            AddRunButtons(rows);
        }

        if (Hosting)
        {
            Heading(rows, "Invite and start");
            Button(rows, L.T("Invite a friend") + "  >", () => Push(BuildInvite));
            Text(rows, C(Grey, L.T("Sends a Steam invite (any lobby). With Invites only, invite from here: Steam's friends list can't.")), 0.45f);
            // Where another moderation mod is installed, its countdown is used,
            // so say so instead of offering ours.
            if (Hub.SharePermissionsInstalled)
            {
                Text(rows, C(Grey, L.T("Start countdown: another moderation mod is installed, so its countdown is used.")), 0.5f);
            }
            else
            {
                AddEntry(rows, ModConfig.StartCountdown, true);
            }
        }

        // Who the host has trusted, and how many of them are in the lobby now.
        if (Hub.Enabled && Hosting)
        {
            // PlayerListOthers leaves out the local host, so only other players are counted.
            int moderators = PhotonNetwork.PlayerListOthers.Count(p => Hub.IsModerator(p.ActorNumber));
            Heading(rows, "Moderators");
            Text(rows, moderators == 0
                ? C(Grey, L.T("None here right now. Promote players on Players."))
                : C(Cyan, moderators == 1 ? L.T("1 moderator here") : L.F("{0} moderators here", moderators)), 0.6f);
        }
        // Shown whether or not this player hosts.
        if (!Hub.Enabled)
        {
            Heading(rows, "Moderators");
            Text(rows, C(Grey, L.T("Another moderation mod is installed, so moderators are handled by it, not LateJoinPlus.")), 0.52f);
        }

        AddBugReportButton(rows);

        return rows;
    }

    /// Known problems with the installed mods and keys shared with them, then
    /// the button to the report page for anyone with reports enabled.
    private static void AddBugReportButton(REPOPopupPage page)
    {
        // Problems LateJoinPlus can already see with the mods present, named and
        // explained, so the player is told now and knows which mod is involved.
        var known = KnownConflicts.Found();
        if (known.Count > 0)
        {
            Heading(page, "Known problems with your mods");
            foreach (var (mod, problem) in known)
            {
                Text(page, C(Orange, mod) + "  " + C(Grey, L.T(problem)), 0.48f);
            }
        }

        // Two keys tied together, so one press never does what was asked.
        var keys = KeyClashes.Found();
        if (keys.Count > 0)
        {
            Heading(page, "Keys shared with other mods");
            foreach (var clash in keys)
            {
                Text(page, C(Orange, CallOverlay.KeyCap(clash.Key)) + "  "
                    + C(Grey, L.F("LJ+ {0}, and {1}'s {2}: one press does both. Change one of them.",
                        L.T(clash.Ours), clash.Mod, clash.Theirs)), 0.48f);
            }
        }

        // A missing config entry counts as off. Known problems and key clashes above still show
        // with reports off.
        if (ModConfig.ReportsEnabled?.Value != true)
        {
            return;
        }
        Heading(page, "Problems?");
        // Saw an error or hit a problem: say so, so the report isn't guesswork.
        if (BugReportErrors.Seen)
        {
            Text(page, C(Orange, L.T("An error happened this session. A report helps fix it.")), 0.48f);
        }
        Button(page, L.T("Send a bug report") + "  >", () => Push(BuildBugReport));
        Text(page, C(Grey, L.T("Goes to a public GitHub page. Nothing is sent until you press Send.")), 0.48f);
    }

    /// <summary>
    /// Every change to what goes into the report must call this, or Preview and Send would keep
    /// using the old snapshot.
    /// </summary>
    private static void ClearBugSnapshot()
    {
        _bugReport = null;
        _bugResult = null;
        BugPreviewBlocks.Clear();
        _bugPreviewBlock = 0;
    }

    /// <summary>
    /// The report is collected once and then reused until ClearBugSnapshot drops it, so Preview and
    /// Send always show and send the same snapshot. Returns false with the error left in
    /// _bugResult, for the caller to repaint.
    /// </summary>
    private static bool CollectBugReport()
    {
        if (_bugReport != null)
        {
            return true;
        }
        try
        {
            _bugReport = BugReport.Build(_bugCategory, _bugDescription, _bugIncludeName, _bugIncludeLast);
            BugPreviewBlocks.Clear();
            string preview = _bugReport.Preview;
            // Cut the preview into blocks of at most BugPreviewChars characters and at most six
            // lines each, so one text row never grows past what a preview page can show.
            for (int offset = 0; offset < preview.Length;)
            {
                int count = Math.Min(BugPreviewChars, preview.Length - offset);
                int lines = 0;
                for (int index = 0; index < count; index++)
                {
                    // The block ends just after the sixth newline, so that newline stays with its
                    // own block. Example: a sixth '\n' at index 40 makes count 41.
                    if (preview[offset + index] == '\n' && ++lines == BugPreviewLines)
                    {
                        count = index + 1;
                        break;
                    }
                }
                // A block cut by length alone backs off to its last newline, but only if that
                // keeps at least 121 characters. Otherwise it is cut mid-line, so a long line
                // without breaks still moves forward.
                if (offset + count < preview.Length && lines < BugPreviewLines)
                {
                    int breakAt = preview.LastIndexOf('\n', offset + count - 1, count);
                    if (breakAt >= offset + 120)
                    {
                        count = breakAt - offset + 1;
                    }
                }
                // Never end a block between the two halves of a surrogate pair; the high half
                // moves to the next block.
                if (offset + count < preview.Length && char.IsHighSurrogate(preview[offset + count - 1]))
                {
                    count--;
                }
                BugPreviewBlocks.Add(preview.Substring(offset, count));
                offset += count;
            }
            _bugPreviewBlock = 0;
            return true;
        }
        catch (BugReport.ReportException error)
        {
            // A ReportException brings its own message; any other failure gets a general one.
            _bugResult = new BugReport.Result { Error = error.Message };
        }
        catch
        {
            _bugResult = new BugReport.Result { Error = "Couldn't collect the report. Please try again." };
        }
        return false;
    }

    private static REPOPopupPage BuildBugReport()
    {
        var page = NewPage("Send a bug report", _smallMenu != ReportTab);
        Heading(page, "What happened?", first: true);
        foreach (var (code, nameText) in BugReport.Choices)
        {
            string choiceCode = code;
            var name = L.T(nameText);
            Row(page, (_bugCategory == choiceCode ? "✓  " : "") + name,
                () =>
                {
                    // Ignored while sending, so the report in flight and the page can't drift
                    // apart.
                    if (BugReport.Sending)
                    {
                        return;
                    }
                    _bugCategory = choiceCode;
                    ClearBugSnapshot();
                    Later(Refresh);
                });
        }
        // While sending, the description is shown as plain text instead of a field, so it can't be
        // edited mid-send.
        if (!BugReport.Sending)
        {
            page.AddElementToScrollView(scroll =>
            {
                var inputPlaceholder = L.T("Describe it (optional)");
                var field = OwnElement<REPOInputField>(MenuAPI.CreateREPOInputField(
                    inputPlaceholder,
                    value =>
                    {
                        var changed = value ?? "";
                        // A null value counts as empty, and the snapshot is dropped only on a real
                        // change, so merely leaving the field keeps the collected report.
                        if (changed != _bugDescription)
                        {
                            _bugDescription = changed;
                            ClearBugSnapshot();
                        }
                    },
                    scroll,
                    default,
                    false,
                    L.T("What happened?"),
                    _bugDescription));
                return field.rectTransform;
            }, 0f, 0f);
            Text(page, C(Grey, L.T("Up to 500 characters. Links are removed.")), 0.45f);
        }
        else
        {
            Text(page, L.F("{0}", _bugDescription), 0.6f);
        }
        Button(page, _bugIncludeName ? L.T("Include my name: on") : L.T("Include my name: off"),
            () =>
            {
                if (BugReport.Sending)
                {
                    return;
                }
                _bugIncludeName = !_bugIncludeName;
                ClearBugSnapshot();
                Later(Refresh);
            });
        if (BugReportLogs.HasPrevious)
        {
            // The warning shows only while the last game's log is actually included.
            if (BugReportLogs.PreviousClosedBadly && _bugIncludeLast)
            {
                Text(page, C(Orange, L.T("Your last game closed unexpectedly. Its log is included in this report.")), 0.48f);
            }
            Button(page, _bugIncludeLast ? L.T("Include my last game: on") : L.T("Include my last game: off"),
                () =>
                {
                    if (BugReport.Sending)
                    {
                        return;
                    }
                    _bugIncludeLast = !_bugIncludeLast;
                    ClearBugSnapshot();
                    Later(Refresh);
                });
        }
        Button(page, L.T("Preview what will be sent") + "  >",
            () =>
            {
                if (CollectBugReport())
                {
                    Later(() => Push(BuildBugPreview));
                }
                else
                {
                    Later(RefreshBugPage);
                }
            });
        // Offered only once a snapshot exists and nothing is being sent.
        if (_bugReport != null && !BugReport.Sending)
        {
            Button(page, L.T("Collect current details again"),
                () =>
                {
                    ClearBugSnapshot();
                    CollectBugReport();
                    Later(Refresh);
                });
        }

        // Send is always its own full-width button: beside the other rows it
        // came out thin and was easy to miss, and it is the one that matters.
        AddBugSend(page);
        Text(page, C(Grey, L.T("Sent to the BrineNo-reports page on GitHub, where anyone can read it. Included: versions, your mod list and which of those mods patch the same parts of the game, LateJoinPlus's non-text settings, your PC's parts (CPU, memory, graphics card), log lines and errors from this game and the one before it. Not included: chat, other players' names or Steam IDs, your block list or saved history. Lobby Guard's kick and ban lines stay in the log, with the names replaced.")), 0.45f);
        return page;
    }

    private static REPOPopupPage BuildBugPreview()
    {
        var page = NewPage("Report preview", true);
        Text(page, C(Grey, L.T("This is everything that will be sent. Other players' names and Steam IDs are already replaced.")), 0.48f);
        if (!CollectBugReport())
        {
            AddBugSend(page);
            return page;
        }

        // Show up to BugPreviewPerPage blocks, starting at the current preview page.
        int endBlock = Math.Min(BugPreviewBlocks.Count, _bugPreviewBlock + BugPreviewPerPage);
        for (int index = _bugPreviewBlock; index < endBlock; index++)
        {
            Text(page, L.F("{0}", BugPreviewBlocks[index]), 0.45f);
        }
        // Counts every block up to the end of this page, earlier pages included, so the hidden
        // counts below are what comes after this page.
        int shownCharacters = 0;
        for (int index = 0; index < endBlock; index++)
        {
            shownCharacters += BugPreviewBlocks[index].Length;
        }
        // The log is taken as the tail of Preview, starting at LogStart. Example: Preview 5000,
        // LogStart 1200, Log 3800 and 800 shown gives 400 hidden details and min(3800, 4200) =
        // 3800 hidden log characters. With 2000 shown, details are 0 and the log is 3000.
        int hiddenDetails = Math.Max(0, _bugReport.LogStart - shownCharacters);
        int hiddenLog = Math.Min(_bugReport.Log.Length, _bugReport.Preview.Length - shownCharacters);
        if (hiddenDetails > 0)
        {
            Text(page, C(Grey, L.F("(… {0} more characters of report details)", hiddenDetails)), 0.45f);
        }
        if (hiddenLog > 0)
        {
            Text(page, C(Grey, L.F("(… {0} more characters of the log)", hiddenLog)), 0.45f);
        }
        if (_bugPreviewBlock > 0)
        {
            Button(page, L.T("Previous preview page"),
                () =>
                {
                    _bugPreviewBlock = Math.Max(0, _bugPreviewBlock - BugPreviewPerPage);
                    Later(Refresh);
                });
        }
        if (endBlock < BugPreviewBlocks.Count)
        {
            Button(page, L.T("Next preview page") + "  >",
                () =>
                {
                    // endBlock is the one computed for this page, so Next starts exactly where
                    // this page stopped.
                    _bugPreviewBlock = endBlock;
                    Later(Refresh);
                });
        }
        AddBugSend(page);
        return page;
    }

    private static void AddBugSend(REPOPopupPage page)
    {
        // Checked in this order so the first reason that applies is the one shown. A grey Send
        // still answers a click with that reason as a notice.
        if (BugReport.Sending)
        {
            Button(page, C(Grey, L.T("Send")), () => WhyNoSend(L.T("Sending…")));
            Text(page, C(Grey, L.T("Sending…")), 0.6f);
        }
        else if (ModConfig.ReportsEnabled?.Value != true)
        {
            Button(page, C(Grey, L.T("Send")), () => WhyNoSend(L.T("Bug reports are disabled in the config.")));
            Text(page, C(Grey, L.T("Bug reports are disabled in the config.")), 0.48f);
        }
        else if (BugReport.SecondsLeft > 0)
        {
            Button(page, C(Grey, L.T("Send")), () => WhyNoSend(L.T("Reports can be sent once every five minutes. The server may ask you to wait longer.")));
            Text(page, C(Grey, L.T("Reports can be sent once every five minutes. The server may ask you to wait longer.")), 0.48f);
            var runner = JoinQueue.Runner;
            if (runner != null)
            {
                // Each build with the cooldown running starts a watcher. An older one stops once
                // its page is no longer the shown one.
                runner.StartCoroutine(WaitForBugCooldown(page));
            }
        }
        else if (_bugCategory.Length == 0)
        {
            Button(page, C(Grey, L.T("Send")), () => WhyNoSend(L.T("Pick what happened first.")));
            Text(page, C(Orange, L.T("Pick what happened first.")), 0.48f);
        }
        else
        {
            Button(page, C(Green, L.T("Send")), SendBugReport);
        }

        // No result is shown while sending, or before anything has been tried.
        if (_bugResult == null || BugReport.Sending)
        {
            return;
        }
        if (_bugResult.Ok)
        {
            Text(page, C(Green, L.F("Sent — report #{0}. Thank you!", _bugResult.Issue)), 0.6f);
            // An Open button appears only for a URL that BugReport.IsReportUrl accepts.
            if (BugReport.IsReportUrl(_bugResult.Url))
            {
                string url = _bugResult.Url;
                Button(page, L.T("Open the report"), () => Application.OpenURL(url));
            }
        }
        else
        {
            Text(page, BugReport.Shown(_bugResult.Error), 0.52f, colour: Orange);
            if (_bugResult.RetryAfter > 0)
            {
                Text(page, C(Grey, L.F("The server asked you to wait {0} seconds.", _bugResult.RetryAfter)), 0.48f);
            }
        }
    }

    private static void WhyNoSend(string why)
    {
        Menu.StatusOverlay.ShowNotice(why, 5f);
    }

    /// Sends in the background and shows the result in the menu when it comes.
    private static void SendBugReport()
    {
        // Guards against a second press, or a press from a page built before the cooldown started.
        if (BugReport.Sending || BugReport.SecondsLeft > 0)
        {
            return;
        }
        if (!CollectBugReport())
        {
            Later(RefreshBugPage);
            return;
        }
        var runner = JoinQueue.Runner;
        if (runner == null)
        {
            _bugResult = new BugReport.Result { Error = "The report sender isn't ready yet. Please try again." };
            Later(RefreshBugPage);
            return;
        }
        // Cleared first so an old result doesn't show beside the new send.
        _bugResult = null;
        try
        {
            runner.StartCoroutine(BugReport.Send(_bugReport, result =>
            {
                _bugResult = result;
                if (result != null)
                {
                    Menu.StatusOverlay.ShowNotice(
                        result.Ok ? L.F("Sent — report #{0}. Thank you!", result.Issue) : BugReport.Shown(result.Error),
                        6f);
                }
                // Repaint with the result.
                Later(RefreshBugPage);
            }));
        }
        catch
        {
            _bugResult = new BugReport.Result { Error = "Couldn't start sending the report. Please try again." };
        }
        // Repaints straight away into the Sending state, or with the error if starting failed. The
        // callback repaints again with the result.
        Later(RefreshBugPage);
    }

    private static void RefreshBugPage()
    {
        // Only repaints if the bug report or its preview is still the shown page, so a late send
        // result doesn't rebuild a page the player moved to.
        if (_contentBuild == BuildBugReport || _contentBuild == BuildBugPreview)
        {
            Refresh();
        }
    }

    private static System.Collections.IEnumerator WaitForBugCooldown(REPOPopupPage page)
    {
        // Let the button's own repaint finish before checking this instance.
        yield return null;
        // Polls once a second in real time, so the game's time scale doesn't slow it. Stops early
        // if the page is replaced or closed.
        while (_content == page && IsOpen(page) && BugReport.SecondsLeft > 0)
        {
            yield return new WaitForSecondsRealtime(1f);
        }
        // If it is still this page, show the Send button again.
        if (_content == page && IsOpen(page))
        {
            Later(RefreshBugPage);
        }
    }

    /// The host, and any moderator the host trusted: back-to-lobby exit, and
    /// the countdown everyone sees before it.
    private static void AddRunButtons(REPOPopupPage page)
    {
        Heading(page, "Run");
        // In the lobby menu, a countdown in progress offers only the cancel. Outside it, Back to
        // the lobby appears only when RunControl allows it.
        if (SemiFunc.RunIsLobbyMenu())
        {
            if (RunControl.CountingDown)
            {
                // Shows the time left until ShownUntil, counted in unscaled time.
                Text(page, C(Gold, L.F("The run starts in {0}.", Calls.Clock(RunControl.ShownUntil - Time.unscaledTime))), 0.55f);
                // Their own button, so a moderator may call off the countdown
                // even without Back to Lobby.
                Button(page, C(Orange, L.T("Call off the countdown")), () => RunControl.Request("cancel"));
            }
            else if (!Hosting)
            {
                // The host's own Back to Lobby and countdown stay the host's.
                Button(page, C(Green, L.T("Start the run")),
                    () => Confirm(L.T("Start the run?"), L.T("Everyone gets a short countdown first."),
                        () => RunControl.Request("start")));
            }
        }
        else if (RunControl.CanReturnToLobby)
        {
            Button(page, C(Orange, L.T("Back to the lobby")),
                () => Confirm(L.T("Everyone back to the lobby?"),
                    L.T("The level ends for everyone. Start picks up where the run left off."),
                    () => RunControl.Request("lobby")));
        }
    }

    private static REPOPopupPage BuildPlayers()
    {
        if (!InGame)
        {
            return null;
        }
        _live = true;
        var rows = NewPage("Players", false);
        // The host first, then by actor number, so the order stays the same between rebuilds.
        var others = PhotonNetwork.PlayerListOthers
            .OrderBy(p => p.IsMasterClient ? 0 : 1).ThenBy(p => p.ActorNumber)
            .Select(p => (p.ActorNumber, p.NickName)).ToList();
        // Plus one for the local player, who is not in PlayerListOthers.
        Text(rows, C(Grey, L.F("{0} in the lobby. Click a player for details and actions.", others.Count + 1)), 0.52f);
        if (others.Count == 0)
        {
            Text(rows, L.T("Nobody else is here yet. Invite a friend from Overview."), 0.6f, 10f);
        }
        foreach (var (actor, name) in others)
        {
            Row(rows, Guard.Guard.Trim(name) + "  " + Small(Tags(actor)),
                () => Push(() => BuildPlayer(actor)));
        }
        Button(rows, C(Grey, L.T("Refresh")), Refresh);
        return rows;
    }

    /// Host, moderator, protected, muted, state.
    private static string Tags(int actor)
    {
        var tags = new List<string>();
        // A demo player gets its tags only from Demo, never from room or Hub state.
        if (Demo.Is(actor))
        {
            return DemoTags(Demo.Get(actor));
        }
        var room = PhotonNetwork.CurrentRoom;
        if (DevBadge.Is(actor))
        {
            // Before the host tag, so the badge reads first.
            tags.Add(DevBadge.Tag);
        }
        // The host gets HOST and never MOD as well.
        if (room?.GetPlayer(actor)?.IsMasterClient == true)
        {
            tags.Add(C(Gold, L.T("HOST")));
        }
        else if (Hub.IsModerator(actor))
        {
            tags.Add(C(Cyan, L.T("MOD")));
        }
        if (Hub.IsProtected(actor))
        {
            tags.Add(C(Green, L.T("PROTECTED")));
        }
        if (CallVoice.IsMuted(actor))
        {
            tags.Add(C(Grey, L.T("MUTED")));
        }
        // A proven cheater shows red as CHEATING, and BLOCKED otherwise once the
        // host has acted.
        if (CheatRpcFilter.IsCheating(actor))
        {
            tags.Add(C(Red, L.T("CHEATING")));
        }
        else if (Guard.Guard.IsBlocked(actor))
        {
            tags.Add(C(Red, L.T("BLOCKED")));
        }
        // The host's own saved tags, after the host's flags.
        string localTags = LocalTags(Guard.Guard.SteamIdOf(actor));
        if (localTags.Length > 0)
        {
            tags.Add(localTags);
        }
        var presence = Presence(actor);
        if (presence != null)
        {
            tags.Add(presence);
        }
        return string.Join(" ", tags);
    }

    /// The host's own tags from PlayerTags, in the order PlayerTags.Names lists
    /// them: the first green, the second gold, the rest orange.
    private static string LocalTags(string steamId)
    {
        // Bit n of the saved value turns on PlayerTags.Names[n]; bits past the end of Names are
        // ignored. Example: bits 5 (binary 101) gives Names[0] in green and Names[2] in orange.
        int bits = PlayerTags.Bits(steamId);
        var tags = new List<string>();
        for (int tag = 0; tag < PlayerTags.Names.Length; tag++)
        {
            if ((bits & (1 << tag)) != 0)
            {
                tags.Add(C(tag == 0 ? Green : tag == 1 ? Gold : Orange,
                    L.T(PlayerTags.Names[tag])));
            }
        }
        return string.Join(" ", tags);
    }

    /// The same tags as Tags, fed from Demo.Person for a demo player.
    private static string DemoTags(Demo.Person d)
    {
        var tags = new List<string>();
        if (d.Host)
        {
            tags.Add(C(Gold, L.T("HOST")));
        }
        else if (d.Mod)
        {
            tags.Add(C(Cyan, L.T("MOD")));
        }
        if (d.Protected)
        {
            tags.Add(C(Green, L.T("PROTECTED")));
        }
        string demoLocal = LocalTags(d.SteamId);
        if (demoLocal.Length > 0)
        {
            tags.Add(demoLocal);
        }
        if (d.Muted)
        {
            tags.Add(C(Grey, L.T("MUTED")));
        }
        if (d.Cheating)
        {
            tags.Add(C(Red, L.T("CHEATING")));
        }
        else if (d.Blocked)
        {
            tags.Add(C(Red, L.T("BLOCKED")));
        }
        if (d.Presence == "loading")
        {
            tags.Add(C(Grey, L.T("loading")));
        }
        else if (d.Presence == "ghost")
        {
            tags.Add(C(Orange, L.T("ghost")));
        }
        return string.Join(" ", tags);
    }

    /// Ghost / loading / connection only mean something mid-run; in the menu
    /// the answer is nobody, so no tag at all. Players don't spawn until
    /// the level is in, so well into the run but nobody visible yet reads as
    /// loading, with a little patience before calling it ghost.
    private static string Presence(int actor)
    {
        // No tag in the menu level, or once the player's avatar exists.
        const float showLoading = 60f, loadedLimit = 60f;
        if (SemiFunc.MenuLevel() || Watch.AvatarOf(actor) != null)
        {
            return null;
        }
        // Loading while the player joined under 60 s ago or the level has run under 60 s; ghost
        // only once both are past. Example: joined 90 s ago with the level 30 s in reads as
        // loading, and past 60 s for both reads as ghost.
        bool loading = Hub.JoinedAgo(actor) < showLoading || Hub.LevelRunningFor < loadedLimit;
        return loading ? C(Grey, L.T("loading")) : C(Orange, L.T("ghost"));
    }

    // --- small bits ---

    private static string BanLabel() =>
        L.T("Ban") + " " + Small(C(Grey, "(" + (_banChoice == "This lobby" ? L.T("this lobby") : _banChoice == "For good" ? L.T("for good") : L.T(_banChoice)) + ")"));
}
