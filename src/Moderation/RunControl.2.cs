using System;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Menu;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus.Moderation;

/// <summary>
/// Moderator-run runs. Moderators with Run control get the lobby's START button. They can ask the host to
/// start the run, which begins with a countdown that everyone sees, or ask to call a running countdown off.
/// The host does the actual starting. The host can cancel the countdown, or Shift-click to start at once.
/// </summary>
internal static class RunControl
{
    private static readonly HarmonyLib.AccessTools.FieldRef<RunManager, int> LoadLevel = AccessTools.FieldRefAccess<RunManager, int>("loadLevel");
    private static readonly HarmonyLib.AccessTools.FieldRef<RunManager, bool> Restarting = AccessTools.FieldRefAccess<RunManager, bool>("restarting");

    /// <summary>
    /// Zero means no countdown is running; Cancel, Go and Tick all treat any value above zero as
    /// pending.
    /// </summary>
    private static float _startAt;          // host only: when the countdown runs out
    private static float _waitForJoiner;    // host only: holding off while MenuPageLobby has a "joining" player
    private static string _startedBy;
    /// <summary>
    /// Minus one forces the first tick of a new countdown to broadcast, whatever the seconds value.
    /// </summary>
    private static int _lastSent = -1;
    private static bool _moderatorStart;    // ModLog gate for the START button toggling

    /// <summary>Everyone's deadline, so the screen can say "Run starts in 12 s".</summary>
    internal static float ShownUntil { get; private set; }
    /// <summary>
    /// Derived from the broadcast deadline, so every player sees it, and it lapses without any
    /// further message if the host goes quiet.
    /// </summary>
    internal static bool CountingDown => ShownUntil > Time.unscaledTime;
    private static bool Hosting => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
    internal static bool ShiftHeld => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    /// <summary>
    /// Set only around Go's own ButtonStart call, so the start this mod performs does not loop back
    /// into OnStartPressed.
    /// </summary>
    internal static bool Bypass;

    private static readonly string[] RunStartLines = { L.N("Run start called off by the host."), L.N("Run start called off by {0}.") };

    /// <summary>START pressed: either the lobby starts now (host), or a request reaches the host. On the
    /// host, Shift skips the countdown and a second press while one runs cancels it. With the
    /// SharePermissions extension present the host's START is left to the game.</summary>
    internal static bool OnStartPressed()
    {
        if (Bypass)
            return true;
        if (!Hosting)
        {
            if (Hub.ModeratorView && Hub.May(Caps.RunControl))
                Request(CountingDown ? "cancel" : "start");
            // Returning false keeps the game's own start from running on a player who isn't the
            // host; only the host starts runs.
            return false;
        }
        if (Hub.SharePermissionsInstalled)
            return true;

        // A second press while a countdown runs either starts now (Shift) or calls it off; it
        // never starts a fresh countdown.
        if (_startAt > 0f)
        {
            if (ShiftHeld)
                Go("started now by the host");
            else
                Cancel("called off by the host");
            return false;
        }
        int count = ModConfig.StartCountdown.Value;
        // Zero or a negative setting means no countdown, and Shift skips it, so the game's START
        // goes ahead unchanged.
        if (count <= 0 || ShiftHeld)
        {
            ModLog.Run("Run started" + (count > 0 ? " at once (Shift-click)." : " (no countdown set)."));
            return true;
        }
        Begin(count, Guard.Guard.Trim(PhotonNetwork.LocalPlayer?.NickName));
        return false;
    }

    private static void Begin(int seconds, string by)
    {
        _startAt = Time.unscaledTime + seconds;
        _startedBy = by;
        _lastSent = -1;
        ModLog.Run("Run starts in " + seconds + " s (" + by + "). Click Start again to call it off, Shift-click to start now.");
        // Ticking at once sends the first count straight away, without waiting for the next frame.
        Tick();
    }

    private static void Cancel(string why)
    {
        // Nothing is sent when no countdown runs, so repeated cancels don't spam notices.
        if (_startAt <= 0f)
            return;
        _startAt = 0f;
        _waitForJoiner = 0f;
        ShownUntil = 0f;
        Hub.Send(Hub.ProtocolPlayers, "r.count", 0, why);
        StatusOverlay.ShowNotice(RunStartNote(why), 4f);
        ModLog.Run("Run start " + why + ".");
    }

    private static string RunStartNote(string why)
    {
        return L.Remote("Run start " + why + ".");
    }

    private static void Go(string how)
    {
        _startAt = 0f;
        ShownUntil = 0f;
        // An empty reason tells players the countdown ended without showing a "called off" notice.
        Hub.Send(Hub.ProtocolPlayers, "r.count", 0, "");
        MenuPageLobby page = MenuPageLobby.instance;
        if (page == null || !SemiFunc.RunIsLobbyMenu())
            return;
        if (JoiningPlayer(page))
        {
            // The 20 s wait is fixed on the first sight of a joiner and kept across retries.
            // Starting at 100 s, retries run until 120 s, then the run starts anyway.
            _waitForJoiner = _waitForJoiner > 0f ? _waitForJoiner : Time.unscaledTime + 20f;
            if (Time.unscaledTime < _waitForJoiner)
            {
                // Retry half a second later through Tick rather than starting while a player is
                // still joining.
                _startAt = Time.unscaledTime + 0.5f;
                return;
            }
        }
        _waitForJoiner = 0f;
        ModLog.Run("Run starting (" + how + ").");
        // The finally block clears Bypass even if ButtonStart throws, so later presses are not let
        // through unchecked.
        Bypass = true;
        try
        {
            page.ButtonStart();
        }
        finally
        {
            Bypass = false;
        }
    }

    /// <summary>The moderators' START button, and on the host the countdown.</summary>
    internal static void Tick()
    {
        ModeratorStartButton();
        if (!Hosting || _startAt <= 0f)
            return;
        if (!SemiFunc.RunIsLobbyMenu())
        {
            _startAt = 0f;
            ShownUntil = 0f;
            return;
        }
        float left = _startAt - Time.unscaledTime;
        if (left <= 0f)
        {
            Go("countdown ended");
            return;
        }
        ShownUntil = _startAt;
        int seconds = Mathf.CeilToInt(left);
        // Sends on multiples of five, on every second from 10 down, and on the first tick. From
        // 30: 30, 25, 20, 15, 10, 9 … 1.
        if (seconds != _lastSent && (seconds % 5 == 0 || seconds <= 10 || _lastSent < 0))
        {
            _lastSent = seconds;
            Hub.Send(Hub.ProtocolPlayers, "r.count", seconds, _startedBy ?? "");
        }
    }

    private static readonly HarmonyLib.AccessTools.FieldRef<MenuPageLobby, bool> JoiningPlayer = AccessTools.FieldRefAccess<MenuPageLobby, bool>("joiningPlayer");

    /// <summary>The lobby's START button on a player who isn't the host: shown in the lobby menu for a
    /// moderator with Run control, hidden otherwise. Logged once each time it switches.</summary>
    private static void ModeratorStartButton()
    {
        MenuPageLobby page = MenuPageLobby.instance;
        // The host keeps the game's own button, so this only manages it for other players.
        if (Hosting || page == null || page.startButton == null)
        {
            _moderatorStart = false;
            return;
        }
        bool show = SemiFunc.RunIsLobbyMenu() && Hub.ModeratorView && Hub.May(Caps.RunControl);
        GameObject button = page.startButton.gameObject;
        // Touched only on a change, so the game's own toggling of the button is not overridden
        // every frame.
        if (button.activeSelf != show)
            button.SetActive(show);
        if (show != _moderatorStart)
        {
            _moderatorStart = show;
            ModLog.Run(show
                ? "START shown on the lobby screen: we're a moderator with Run control (the host carries it out)."
                : "START hidden on the lobby screen again (no Run control).");
        }
    }

    /// <summary>Whether there is a run to go back to the lobby from.</summary>
    internal static bool CanReturnToLobby => PhotonNetwork.InRoom && !SemiFunc.MenuLevel()
                                             && RunManager.instance != null;

    /// <summary>
    /// Host only: everyone back to the lobby, from wherever the run is (a level, the shop, the truck).
    /// The run's progress is saved first, so the menu Start picks up where it left off.
    /// </summary>
    internal static bool ReturnToLobby(string by, out string message)
    {
        RunManager run = RunManager.instance;
        if (!Hosting || run == null || SemiFunc.MenuLevel())
        {
            message = L.N("Only during a run.");
            return false;
        }
        if (Restarting(run))
        {
            message = L.N("A level is loading; try again in a moment.");
            return false;
        }
        // Save level 1 resumes at the shop, 2 at the truck, and 0 at a level.
        int saveLevel = SemiFunc.RunIsShop() ? 1 : SemiFunc.RunIsLobby() ? 2 : 0;
        run.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
        // Written after ChangeLevel so the value this sets up is the one that stays.
        LoadLevel(run) = saveLevel;
        try
        {
            SemiFunc.StatSetSaveLevel(saveLevel);
            StatsManager.instance?.SaveFileSave();
        }
        catch (Exception e)
        {
            // A failed save is logged and the return to the lobby still goes ahead.
            Log.Debug("Saving before going back to the lobby: " + e.Message);
        }
        History.Add(HistoryKind.Run, by, "", L.N("Back to the lobby"), "", "", true);
        message = L.N("Everyone is going back to the lobby.");
        ModLog.Run("Everyone back to the lobby (" + by + "); Start picks up at " + (saveLevel == 2 ? "the truck" : saveLevel == 1 ? "the shop" : "a level") + ".");
        return true;
    }

    /// <summary>The host handles the request at once; anyone else sends it to the host.</summary>
    internal static void Request(string what)
    {
        if (Hosting)
        {
            Handle(PhotonNetwork.LocalPlayer, what);
            return;
        }
        Hub.SendToHost("r." + what);
    }

    /// <summary>Host only.</summary>
    internal static void FromPlayer(Photon.Realtime.Player sender, string verb, object[] a)
    {
        // Rights are checked here on the host from its own moderator list; the sender's own view
        // is not relied on.
        if (!Hub.IsModerator(sender.ActorNumber) || (Hub.CapsOf(sender.ActorNumber) & Caps.RunControl) == 0)
        {
            Hub.Send(new[] { sender.ActorNumber }, "r.note", L.N("You don't have Run control."));
            return;
        }
        // Strips the "r." prefix that Request added, so "r.start" becomes "start".
        Handle(sender, verb.Substring(2));
    }

    private static void Handle(Photon.Realtime.Player by, string what)
    {
        string name = Guard.Guard.Trim(by.NickName);
        string feedback;
        switch (what)
        {
            case "start":
                if (!SemiFunc.RunIsLobbyMenu() || MenuPageLobby.instance == null)
                {
                    feedback = L.N("The run can only be started from the lobby.");
                }
                else if (_startAt > 0f)
                {
                    feedback = L.N("The countdown is already running.");
                }
                else
                {
                    // Moderator starts always get at least 3 s, even when the host's setting is 0,
                    // so players see it coming.
                    int count = Math.Max(3, ModConfig.StartCountdown.Value);
                    Begin(count, name);
                    History.Add(HistoryKind.Run, name, Guard.Guard.SteamIdOf(by.ActorNumber),
                        L.N("Run started"), "", L.NF("{0} s countdown", count), true);
                    feedback = L.NF("The run starts in {0} s.", count);
                }
                break;
            case "cancel":
                feedback = _startAt > 0f ? L.N("Called off.") : L.N("No countdown is running.");
                // Feedback is decided first because Cancel clears _startAt.
                Cancel("called off by " + name);
                break;
            case "lobby":
                ReturnToLobby(name, out string feedbackL);
                feedback = feedbackL;
                break;
            default:
                feedback = L.N("Unknown request.");
                break;
        }
        ModLog.Run(name + " asked to " + what + ": " + feedback);
        if (by.IsLocal)
            StatusOverlay.ShowNotice(L.Remote(feedback), 4f);
        else
        {
            Hub.Send(new[] { by.ActorNumber }, "r.note", feedback);
            if (what == "start" || what == "lobby")
                StatusOverlay.ShowNotice(L.F("{0} (moderator): {1}", name, L.Remote(feedback)), 5f);
        }
    }

    /// <summary>The players' side (also the host's own copy, for the countdown it ran).</summary>
    internal static void FromHost(string verb, object[] a)
    {
        if (verb == "r.count")
        {
            // Anything other than an int in the first slot counts as zero, which clears the shown
            // countdown.
            int seconds = a.Length > 0 && a[0] is int i ? i : 0;
            ShownUntil = seconds > 0 ? Time.unscaledTime + seconds : 0f;
            string by = a.Length > 1 ? a[1] as string ?? "" : "";
            // A zero count carries a reason only when the start was called off; in that case the
            // notice is shown.
            if (seconds <= 0 && by.Length > 0)
            {
                StatusOverlay.ShowNotice(RunStartNote(by), 4f);
            }
        }
        else if (verb == "r.note")
        {
            string note = a.Length > 0 ? a[0] as string ?? "" : "";
            StatusOverlay.ShowNotice(L.Remote(note), 5f);
        }
        Hub.Notify();
    }

    /// <summary>Left the lobby, the level ended or everyone left: forget the countdown.</summary>
    internal static void Reset()
    {
        _startAt = 0f;
        ShownUntil = 0f;
    }
}
