using System;

using LateJoinPlus.Core;

using LateJoinPlus.Menu;

using HarmonyLib;

using Photon.Pun;

using Photon.Realtime;

using UnityEngine;

namespace LateJoinPlus.Moderation {
    // Starting the run from the lobby: the host may count down first (click Start again to call it
    // off, Shift-click to start at once), and a moderator with Run control asks the host to start or
    // call off the countdown, or to send everyone back to the lobby.
    internal static class RunControl
    {
        /// <summary>
        /// Private fields of the game's RunManager, reached by name, so these strings must match
        /// the game's field names.
        /// </summary>
        private static readonly AccessTools.FieldRef<RunManager, int> LoadLevel = AccessTools.FieldRefAccess<RunManager, int>("loadLevel");
        private static readonly AccessTools.FieldRef<RunManager, bool> Restarting = AccessTools.FieldRefAccess<RunManager, bool>("restarting");

        // Set while WE are allowed to end the lobby through the game's own button.
        internal static bool Bypass;

        // The host's countdown: when we're counting down, and when we last put it on-screen.
        private static float _startAt;            // Time.unscaledTime of the start, 0 = no countdown
        // While a joiner is still coming in, the start waits for them, up to a limit.
        private static float _waitForJoiner;     // when past this a joiner we've lost sight of doesn't hold it up
        private static readonly AccessTools.FieldRef<MenuPageLobby, bool> JoiningPlayer = AccessTools.FieldRefAccess<MenuPageLobby, bool>("joiningPlayer");
        internal static float ShownUntil { get; private set; } // when the on-screen count runs out

        private static string _startedBy;        // who asked and started it, for the announcement
        /// <summary>
        /// On a client, ShownUntil comes only from the host's r.count, so this follows the host's
        /// countdown.
        /// </summary>
        internal static bool CountingDown => ShownUntil > Time.unscaledTime;

        private static bool Hosting => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

        // Shift-held at the click: skip the countdown for this one.
        internal static bool ShiftHeld => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        /// <summary>
        /// Returning true lets the game's own start go ahead; false swallows the click.
        /// </summary>
        internal static bool OnStartPressed()
        {
            // Go sets Bypass around its own ButtonStart call, so that call isn't caught again and
            // turned into another countdown.
            if (Bypass) return true;

            if (!Hosting)
            {
                // Not the host: a moderator with Run control asks the host to start the countdown,
                // or to call it off while one is showing.
                if (Hub.ModeratorView && Hub.May(Caps.RunControl))
                    Request(CountingDown ? "cancel" : "start");
                // A non-host never starts anything locally; the host decides.
                return false;
            }

            // With the permission-sharing mod installed, the button is left to the game.
            if (Hub.SharePermissionsInstalled) return true;

            // A second click while a countdown is running.
            if (_startAt > 0)
            {
                // Shift takes it right there and then; otherwise press again to call it off.
                if (ShiftHeld) Go("started now by the host");
                else           Cancel("called off by the host");
                return false;
            }

            int seconds = ModConfig.StartCountdown.Value;
            // A setting of zero or less means no countdown.
            if (seconds <= 0 || ShiftHeld)
            {
                ModLog.Run("Run started" + (seconds > 0 ? " at once (Shift-click)." : " (no countdown set)."));
                return true;                     // straight through, same as the game would
            }

            Begin(seconds, Guard.Guard.Trim(PhotonNetwork.LocalPlayer?.NickName));
            return false;
        }

        private static void Begin(int seconds, string by)
        {
            // For example, 10 s at unscaledTime 100 starts at 110.
            _startAt = Time.unscaledTime + seconds;
            _startedBy = by;
            // -1 makes Tick send the first count at once, whatever it is.
            _lastSent = -1;
            ModLog.Run("Run starts in " + seconds + " s (" + by + "). Click Start again to call it off, Shift-click to start now.");
            Tick();                             // put it up at once rather than on the next draw
        }

        private static void Cancel(string why)
        {
            // This guard also keeps a second call from sending r.count 0 again.
            if (_startAt <= 0) return;          // nothing running, nothing to call off
            _startAt = 0f;
            _waitForJoiner = 0f;
            ShownUntil = 0f;
            // A count of 0 with a reason tells clients the countdown was called off; FromHost
            // shows the reason.
            Hub.Send(Hub.ProtocolPlayers, "r.count", 0, why);
            StatusOverlay.ShowNotice(RunStartNote(why), 4f);
            ModLog.Run("Run start " + why + ".");
        }

        // The notice, in the reader's language where a translation exists.
        private static string RunStartNote(string why)
        {
            return L.Remote("Run start " + why + ".");
        }
        private static readonly string[] RunStartLines = { L.N("Run start called off by the host."), L.N("Run start called off by {0}.") };

        // Hand over to the game: start through the lobby's own button, with Bypass letting it through.
        private static void Go(string how)
        {
            // The count is cleared before the checks below, so a lobby that has gone simply drops
            // the start. The empty reason means clients show no notice.
            _startAt = 0f;
            ShownUntil = 0f;
            Hub.Send(Hub.ProtocolPlayers, "r.count", 0, "");
            var lobby = MenuPageLobby.instance;
            if (lobby == null || !SemiFunc.RunIsLobbyMenu()) return;

            // A joiner is still coming in: wait for them (at most 20 s), checking again every half second.
            if (JoiningPlayer.Invoke(lobby))             // the game's own
            {
                // The 20 s limit runs from the first time a joiner is seen here, not from Begin.
                // It is cleared below and in Cancel.
                if (_waitForJoiner <= 0f) _waitForJoiner = Time.unscaledTime + 20f;   // cap it
                bool stillWaiting = Time.unscaledTime < _waitForJoiner;
                if (stillWaiting)
                {
                    // Putting _startAt back in the future makes Tick call Go again once this
                    // half-second has passed.
                    _startAt = Time.unscaledTime + 0.5f;         // check again soon
                    return;
                }
            }
            _waitForJoiner = 0f;

            ModLog.Run("Run starting (" + how + ").");
            Bypass = true;                      // let OnStartPressed through
            // Bypass must come off even when the game throws here - it has to be certain it isn't left on.
            try { lobby.ButtonStart(); } finally { Bypass = false; }
        }

        // Counts down on the host and sends the rest of the room the same count: once at the
        // start, then every five seconds, then every second for the last ten - so it reaches
        // everyone but isn't a stream of packets.
        internal static void Tick()
        {
            ModeratorStartButton();
            if (!Hosting) return;               // a client's count arrives through r.count
            if (_startAt <= 0) return;
            // Leaving the lobby menu drops the countdown.
            if (!SemiFunc.RunIsLobbyMenu()) { _startAt = 0f; ShownUntil = 0; return; } // lobby's gone

            float left = _startAt - Time.unscaledTime;
            if (left <= 0f) { Go("countdown ended"); return; }

            // The host's own screen reads ShownUntil, just as a client's does.
            ShownUntil = _startAt;              // our own screen, through the same channel
            int whole = Mathf.CeilToInt(left);
            // For example, a 30 s countdown sends 30, 25, 20, 15, then 10, 9 … 1. A 17.3 s one
            // sends 18 first (as the first send), then 15, 10 … 1.
            if (whole != _lastSent && (whole % 5 == 0 || whole <= 10 || _lastSent < 0))
            {
                _lastSent = whole;
                Hub.Send(Hub.ProtocolPlayers, "r.count", whole, _startedBy ?? "");
            }
        }

        /// <summary>
        /// -1 means nothing has been sent yet for this countdown.
        /// </summary>
        private static int _lastSent = -1;
        private static bool _moderatorStart;

        // A moderator with Run control gets the lobby's START button on their own screen; pressing it
        // asks the host (see OnStartPressed). Only the button's own active state changes, so it needs
        // no protocol.
        private static void ModeratorStartButton()
        {
            var lobby = MenuPageLobby.instance;
            // The host's button is the game's to manage. Clearing the flag lets the log line fire
            // again later.
            if (Hosting || lobby == null || lobby.startButton == null)
            {
                _moderatorStart = false;
                return;
            }

            bool show = SemiFunc.RunIsLobbyMenu() && Hub.ModeratorView && Hub.May(Caps.RunControl);
            var go = lobby.startButton.gameObject;
            // Set only on a change, so the button isn't toggled every tick.
            if (go.activeSelf != show) go.SetActive(show);

            // Logged only when the state flips, not every tick.
            if (show != _moderatorStart)
            {
                _moderatorStart = show;
                ModLog.Run(show ? "START shown on the lobby screen: we're a moderator with Run control (the host carries it out)."
                                : "START hidden on the lobby screen again (no Run control).");
            }
        }

        // Drop any countdown.
        internal static void Reset()
        {
            // Local state only; clients aren't told.
            _startAt = 0f;
            ShownUntil = 0f;
        }

        // Everyone back to the lobby: the host only, and only during a run. The next Start picks up
        // where the run was - the shop, the truck or a level.
        internal static bool CanReturnToLobby =>
            PhotonNetwork.InRoom && !SemiFunc.MenuLevel() && RunManager.instance != null;
        internal static bool ReturnToLobby(string by, out string message)
        {
            var rm = RunManager.instance;
            if (!Hosting || rm == null || SemiFunc.MenuLevel())
            { message = L.N("Only during a run."); return false; }
            // RunManager is in the middle of a level change; a second ChangeLevel now is refused.
            if (Restarting.Invoke(rm))
            { message = L.N("A level is loading; try again in a moment."); return false; }

            // Where the run was: 1 the shop, 2 the truck, 0 a level.
            int resume = SemiFunc.RunIsShop() ? 1 : SemiFunc.RunIsLobby() ? 2 : 0;
            // Off to the lobby menu, then set where the run picks up again.
            rm.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
            // Written after ChangeLevel, so this resume value is what loadLevel holds afterwards.
            LoadLevel(rm) = resume;
            // Save the target too, so it holds for the next load.
            try { SemiFunc.StatSetSaveLevel(resume); StatsManager.instance?.SaveFileSave(); }
            catch (Exception e) { Log.Debug("Saving before going back to the lobby: " + e.Message); }
            History.Add(HistoryKind.Run, by, "", L.N("Back to the lobby"), "", "", true);
            message = L.N("Everyone is going back to the lobby.");
            ModLog.Run("Everyone back to the lobby (" + by + "); Start picks up at " +
                       (resume == 1 ? "the shop" : resume == 2 ? "the truck" : "a level") + ".");
            return true;
        }

        // A client's way of getting the run started: the host decides, and the answer goes back to them.
        internal static void Request(string what)
        {
            // The host's own request skips the network and uses the same checks.
            if (Hosting) Handle(PhotonNetwork.LocalPlayer, what);
            else         Hub.SendToHost("r." + what);
        }

        internal static void FromPlayer(Player sender, string verb, object[] a)
        {
            // Moderator status and Run control are checked on the host for every request. A
            // refusal goes back to the sender only.
            if (!Hub.IsModerator(sender.ActorNumber) || (Hub.CapsOf(sender.ActorNumber) & Caps.RunControl) == 0)
            { Hub.Send(new[] { sender.ActorNumber }, "r.note", L.N("You don't have Run control.")); return; }
            // Strips the "r." prefix, so "r.start" becomes "start".
            Handle(sender, verb.Substring(2));
        }

        private static void Handle(Player by, string what)
        {
            string who = Guard.Guard.Trim(by.NickName);
            string reply;
            switch (what)
            {
                case "start":
                    if (!SemiFunc.RunIsLobbyMenu() || MenuPageLobby.instance == null)
                    { reply = L.N("The run can only be started from the lobby."); break; }
                    if (_startAt > 0) { reply = L.N("The countdown is already running."); break; }
                    // At least 3 s even when the host set no countdown, so a moderator's start can
                    // always be called off.
                    int seconds = Math.Max(3, ModConfig.StartCountdown.Value);
                    Begin(seconds, who);
                    History.Add(HistoryKind.Run, who, Guard.Guard.SteamIdOf(by.ActorNumber), L.N("Run started"), "", L.NF("{0} s countdown", seconds), true);
                    reply = L.NF("The run starts in {0} s.", seconds);
                    break;

                case "cancel":
                    if (_startAt <= 0) { reply = L.N("No countdown is running."); break; }
                    reply = L.N("Called off.");
                    // The reply is set first; Cancel also tells the whole room.
                    Cancel("called off by " + who);
                    break;

                case "lobby":
                    // The bool result is unused; the message carries the outcome either way.
                    ReturnToLobby(who, out reply);
                    break;

                default: reply = L.N("Unknown request."); break;
            }

            ModLog.Run(who + " asked to " + what + ": " + reply);
            // The local host gets a notice directly. A remote moderator gets r.note, and the host
            // is also shown starts and lobby returns that moderator asked for.
            if (by.IsLocal) StatusOverlay.ShowNotice(L.Remote(reply), 4f);
            else
            {
                Hub.Send(new[] { by.ActorNumber }, "r.note", reply);
                if (what == "start" || what == "lobby")
                    StatusOverlay.ShowNotice(L.F("{0} (moderator): {1}", who, L.Remote(reply)), 5f);
            }
        }

        internal static void FromHost(string verb, object[] a)
        {
            if (verb == "r.count")
            {
                // A missing or non-int count reads as 0, which ends the display.
                int whole = a.Length > 0 && a[0] is int n ? n : 0;
                // Seconds left are turned into this machine's clock, so 7 at unscaledTime 50 shows
                // until 57.
                ShownUntil = whole > 0 ? Time.unscaledTime + whole : 0f;
                // A count of 0 with a reason: the countdown was called off.
                string text = a.Length > 1 ? a[1] as string ?? "" : "";
                // Go sends 0 with an empty reason, so an ordinary start shows no notice here.
                if (whole <= 0 && text.Length > 0) StatusOverlay.ShowNotice(RunStartNote(text), 4f);
            }
            else if (verb == "r.note")
            {
                string s = a.Length > 0 ? a[0] as string ?? "" : "";
                StatusOverlay.ShowNotice(L.Remote(s), 5f);
            }
            // Runs after any verb, including ones not handled above.
            Hub.Notify();
        }
    }
}
