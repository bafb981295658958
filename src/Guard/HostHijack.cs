/*
 * Defends the lobby's host role when it is taken over. Attempt records a takeover request from a
 * sender and fixes which actor is defended. Tick runs repeatedly to settle, abandon or push the
 * episode along. OnMasterSwitch runs before the game handles a host change and returns false to
 * keep it in the lobby. All of this shares one set of static fields: Reset clears the whole
 * lobby's state, while EndEpisode clears only the current takeover. The host being defended asks
 * for the role back with growing waits. A client that was handed the role gives it back, and
 * CountAttack ends both after repeated takeovers.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;

namespace LateJoinPlus.Guard;

/// <summary>
/// A player who takes the host role over throws everyone who was loading out of the lobby, and the game itself sends
/// the rest back to the main menu on an unexpected host change. This keeps the lobby instead: the role goes back to the
/// real host (handed back when it lands on us, asked for again when we are the real host), and after too many takeovers
/// in a short time it stops asking.
/// </summary>
internal static class HostHijack
{
    /// <summary>
    /// Number of Reclaim requests before GiveUp; since each wait equals the try count, the requests
    /// go out 1, 2, 3 and 4 seconds apart.
    /// </summary>
    internal const int MaxTries = 5;
    private const int MaxAttacks = 3;
    /// <summary>
    /// In seconds; 300 is the 5 minutes the warning prints after dividing by 60.
    /// </summary>
    private const float AttackWindow = 300f;
    private const float GraceSeconds = 5f;
    private const int MaxHandBacks = 3;

    /// <summary>
    /// Actor number being defended; while no takeover is running, Tick keeps it equal to the
    /// current host unless that host is blocked.
    /// </summary>
    private static int _trustedHost;
    private static bool _hijacked;
    private static bool _attemptSeen;
    private static bool _handedBack;
    /// <summary>
    /// Makes CountAttack record at most one timestamp per episode, however many host changes the
    /// episode contains.
    /// </summary>
    private static bool _counted;
    private static int _handBackTries;
    private static int _tries;
    private static float _nextTry;
    private static bool _gaveUp;
    private static int _switchesSinceTry;
    private static int _switchesTotal;
    private static int _lastAttacker;        // the most recent attacker of this lobby's host
    private static bool _stopped;            // gave up for good: too many takeovers in the window
    private static float _awaitReplyUntil;   // deadline for the server's answer to our request for the host role
    private static int _lastMaster;          // to spot moves of the host role
    private static int _previousHost;        // whoever held the host role before the last move; 0 if that was an attacker

    internal static void Reset()
    {
        _trustedHost = 0;
        _hijacked = false;
        _lastMaster = _previousHost = 0;
        // Starts far in the past so the grace check in IsRealHost fails until a real move is seen,
        // since Now is never negative.
        _movedAt = -100f;
        // Attacks and _stopped are cleared only here, not in EndEpisode, so the five-minute count
        // spans every episode in one lobby.
        Attacks.Clear();
        _stopped = false;
        EndEpisode();
    }

    /// <summary>
    /// Keeps _trustedHost, _hijacked, Attacks and _stopped; callers set _hijacked themselves before
    /// or after calling this.
    /// </summary>
    private static void EndEpisode()
    {
        _attemptSeen = _handedBack = _counted = false;
        _handBackTries = _tries = 0;
        _nextTry = 0f;
        _gaveUp = false;
        _switchesSinceTry = _switchesTotal = _lastAttacker = 0;
        _awaitReplyUntil = 0f;
    }

    private static float Now => Time.unscaledTime;
    private static int LocalActor => PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;

    private static int CreatorActor()
    {
        var v = PhotonNetwork.CurrentRoom?.GetPlayer(1, false);
        // Returns 1 only when actor 1 is present and active; otherwise 0, which every caller
        // treats as no creator.
        return v == null || v.IsInactive ? 0 : 1;
    }

    /// <summary>
    /// True for the lobby's creator, the host being defended during a takeover, or whoever just lost the host role
    /// (for <see cref="GraceSeconds"/>).
    /// </summary>
    internal static bool IsRealHost(int actor)
    {
        // Zero and negative actors, which LocalActor returns without a local player, never count
        // as the real host.
        if (actor <= 0)
            return false;
        if (actor == CreatorActor() || (_hijacked && actor == _trustedHost))
            return true;
        // Example: the role moves from actor 2 to actor 4 at time 10; actor 2 counts as real until
        // time 15, unless OnMasterSwitch zeroed _previousHost because 2 was the last attacker or
        // blocked.
        return actor == _previousHost && Now - _movedAt < GraceSeconds;
    }

    /// <summary>True while this client holds the host role during a takeover although the real host is still here.</summary>
    internal static bool StandIn =>
        _hijacked && _trustedHost > 0 && _trustedHost != LocalActor && PhotonNetwork.IsMasterClient
        && PhotonNetwork.CurrentRoom?.GetPlayer(_trustedHost, false) != null;

    private static int RealHost(int fallback)
    {
        int creator = CreatorActor();
        // Prefers the creator, but falls back when there is no creator or the creator is blocked.
        return creator <= 0 || Guard.IsBlocked(creator) ? fallback : creator;
    }

    private static void CountAttack()
    {
        if (_counted)
            return;
        _counted = true;
        Attacks.Add(Now);
        // Prunes after adding. Takeovers at 0, 100 and 250 seconds leave 3 entries, which stops
        // the guard. At 0, 200 and 320 the first entry is dropped, since 320 is more than 300,
        // leaving 2.
        Attacks.RemoveAll((t) => Now - t > AttackWindow);
        if (Attacks.Count >= MaxAttacks && !_stopped)
        {
            _stopped = true;
            GuardLog.Source.LogWarning($"[Lobby Guard] {Attacks.Count} host takeovers in {AttackWindow / 60f:0} minutes: no longer asking for or handing back the host role in this lobby.");
            if (_trustedHost == LocalActor)
                Tell(LateJoinPlus.Core.L.T("Your lobby keeps being attacked. Leave and host a new lobby; Invites only keeps attackers out."));
        }
    }

    internal static void Attempt(int sender, int host)
    {
        if (!Enabled || sender <= 0 || sender == LocalActor)
            return;
        int creator = CreatorActor();
        // A request from the defended host or the creator is treated as taking the role back, not
        // as an attack, and is never flagged.
        if (sender == _trustedHost || sender == creator)
        {
            GuardLog.Source.LogInfo($"[Lobby Guard] The real host (player #{sender}) is taking the host role back.");
            if (sender == creator && !Guard.IsBlocked(creator))
                _trustedHost = creator;
            return;
        }
        // Only the first request of an episode chooses the host to defend; later requests keep
        // that choice and only update the attacker.
        if (!_hijacked)
        {
            _trustedHost = RealHost(host);
            _hijacked = true;
            EndEpisode();
        }
        _attemptSeen = true;
        _lastAttacker = sender;
        Guard.Flag(sender, "tried to take over as host (this throws everyone without protection out of the lobby)", true, true);
        // Only the defended host itself is offered the lockdown.
        if (_trustedHost == LocalActor)
            Lockdown.Offer();
    }

    internal static void Tick()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom is null)
            return;
        var room = PhotonNetwork.CurrentRoom;
        // Synced every tick so OnMasterSwitch compares the new host against the one actually
        // holding the role.
        _lastMaster = room.MasterClientId;

        if (!_hijacked)
        {
            int host = room.MasterClientId;
            if (host > 0 && !Guard.IsBlocked(host))
                _trustedHost = host;
            return;
        }
        // The defended host holds the role again; with no host change counted, the request never
        // took effect.
        if (room.MasterClientId == _trustedHost)
        {
            _hijacked = false;
            GuardLog.Source.LogInfo(_switchesTotal == 0 ? "[Lobby Guard] The takeover request didn't go through; the real host never lost the host role." : "[Lobby Guard] The real host has the host role again.");
            EndEpisode();
            return;
        }
        // Without the defended host there is nobody to return the role to, so this client leaves,
        // as the game would.
        if (room.GetPlayer(_trustedHost, false) is null)
        {
            _hijacked = false;
            EndEpisode();
            GuardLog.Source.LogWarning("[Lobby Guard] The real host left after the hijack; leaving the lobby like the game normally would.");
            NetworkManager.instance?.TriggerLeavePhotonRoomForced();
            return;
        }
        // This client was given the role; HandBack gives it to the defended host, and failed sends
        // are retried on later ticks.
        if (room.MasterClientId == LocalActor && _trustedHost != LocalActor && _attemptSeen && !_handedBack)
        {
            HandBack(room.GetPlayer(_trustedHost, false));
            return;
        }
        // Only the defended host asks for the role back, only after a takeover was seen, and never
        // before _nextTry.
        if (_trustedHost != LocalActor || _gaveUp || _stopped || !_attemptSeen || Now < _nextTry)
            return;
        if (_tries >= MaxTries)
        {
            GiveUp(room);
            return;
        }
        Reclaim(room);
    }

    private static void Reclaim(Room room)
    {
        _tries++;
        // Example: try 1 waits until Now+1, try 2 until Now+2, and so on; after try 5, Tick calls
        // GiveUp instead.
        _nextTry = Now + _tries;
        var current = room.GetPlayer(room.MasterClientId, false);
        GuardLog.Source.LogWarning($"[Lobby Guard] Taking the host role back (try {_tries}/{MaxTries}; the host is now player #{room.MasterClientId} '{Guard.Trim(current?.NickName)}'; {_switchesSinceTry} host change(s) since the last try).");
        _switchesSinceTry = 0;
        // Opens the 3-second window in which ReplyPatch reports a refused room change.
        _awaitReplyUntil = Now + 3f;
        if (!SetHost(PhotonNetwork.LocalPlayer))
            GuardLog.Source.LogWarning("[Lobby Guard] The request couldn't be sent.");
    }

    private static void HandBack(Player oldHost)
    {
        // At most MaxHandBacks sends per episode; _handedBack is set only when SetHost reports
        // success.
        if (_handedBack || _stopped || _handBackTries >= MaxHandBacks || oldHost is null || Guard.IsBlocked(oldHost.ActorNumber))
            return;
        _handBackTries++;
        GuardLog.Source.LogWarning($"[Lobby Guard] A takeover made you host; handing the host role back to '{Guard.Trim(oldHost.NickName)}'.");
        _handedBack = SetHost(oldHost);
        if (!_handedBack)
            GuardLog.Source.LogWarning("[Lobby Guard] The hand-back couldn't be sent; trying again.");
    }

    private static void GiveUp(Room room)
    {
        _gaveUp = true;
        var current = room.GetPlayer(room.MasterClientId, false);
        string name = Guard.Trim(current?.NickName);
        GuardLog.Source.LogWarning($"[Lobby Guard] Couldn't get the host role back from player #{room.MasterClientId} '{name}' after {MaxTries} tries ({_switchesTotal} host change(s) seen meanwhile: " + (_switchesTotal == 0 ? "the server didn't take the requests" : "someone keeps taking it") + "). Stopped asking.");
        Tell(LateJoinPlus.Core.L.F("Couldn't get the host role back from {0}. Players with LateJoinPlus are still here; to be safe, leave and host a new lobby (Invites only keeps attackers out).", name));
        // A failure to write the history line is only logged at debug level, so giving up still
        // finishes.
        try
        {
            string who = current?.NickName ?? "player #" + room.MasterClientId;
            LateJoinPlus.Moderation.History.Add(LateJoinPlus.Moderation.HistoryKind.HostTakeover, "Lobby Guard", "", who, Guard.SteamIdOf(room.MasterClientId), LateJoinPlus.Core.L.N("kept the host role after a takeover; LateJoinPlus stopped asking for it back"), true);
        }
        catch (Exception e) { GuardLog.Source.LogDebug("Host takeover history line: " + e.Message); }
    }

    private static void Tell(string text) => LateJoinPlus.Menu.StatusOverlay.ShowNotice(text, 10f);

    /// <summary>
    /// Returns false when there is no current room.
    /// </summary>
    private static bool SetHost(Player player) => PhotonNetwork.CurrentRoom?.SetMasterClient(player) ?? false;

    /// <summary>
    /// Called before the game handles a host change; false keeps the game from acting on it (it would send everyone
    /// back to the main menu).
    /// </summary>
    internal static bool OnMasterSwitch(Player newHost)
    {
        // Tracked before the Enabled check, so the grace period in IsRealHost is kept even while
        // the guard is off.
        if (newHost is not null && newHost.ActorNumber != _lastMaster)
        {
            _previousHost = _lastMaster == _lastAttacker || Guard.IsBlocked(_lastMaster) ? 0 : _lastMaster;
            _movedAt = Now;
            _lastMaster = newHost.ActorNumber;
        }

        // Returning true lets the game handle the host change as usual.
        if (!Enabled || newHost is null || _trustedHost <= 0 || !PhotonNetwork.InRoom)
            return true;
        _switchesSinceTry++;
        _switchesTotal++;
        if (newHost.ActorNumber == _trustedHost)
        {
            if (!_hijacked)
                return true;
            GuardLog.Source.LogInfo("[Lobby Guard] The real host has the host role again.");
            _hijacked = false;
            EndEpisode();
            // Returning false here stops the game sending everyone to the main menu when the role
            // comes back to the defended host.
            return false;
        }
        int creator = CreatorActor();
        if (creator > 0 && newHost.ActorNumber == creator && !Guard.IsBlocked(creator))
        {
            GuardLog.Source.LogInfo($"[Lobby Guard] The host role went to the lobby's creator '{Guard.Trim(newHost.NickName)}'; staying in the lobby.");
            _trustedHost = creator;
            _hijacked = false;
            EndEpisode();
            return false;
        }
        var real = PhotonNetwork.CurrentRoom.GetPlayer(_trustedHost, false);
        // If the defended host is gone or inactive, the game is left to handle the change.
        if (real is null || real.IsInactive)
            return true;
        if (!_attemptSeen)
        {
            if (!_hijacked)
            {
                _trustedHost = RealHost(_trustedHost);
                real = PhotonNetwork.CurrentRoom.GetPlayer(_trustedHost, false);
            }
            if (!_hijacked)
            {
                _hijacked = true;
                EndEpisode();
                // Set to 1 because EndEpisode just cleared the counts this same switch had already
                // raised.
                _switchesSinceTry = _switchesTotal = 1;
            }
            _attemptSeen = true;
            // Nobody is blamed for an unexplained move, and the next move will not treat the
            // outgoing holder as an attacker.
            _lastAttacker = 0;
            GuardLog.Source.LogWarning($"[Lobby Guard] The host role moved to '{Guard.Trim(newHost.NickName)}' while the real host '{Guard.Trim(real?.NickName)}' is still here, with no request seen. Nothing hands the host role over, so it goes back; nobody is blamed.");
        }
        else
            GuardLog.Source.LogWarning($"[Lobby Guard] Host hijack by player #{_lastAttacker}: '{Guard.Trim(newHost.NickName)}' was made host - staying in the lobby instead of being sent to the main menu.");
        CountAttack();
        // If this client received the role, it hands it back. If this client is the defended host,
        // the first request goes out at once and Tick handles the rest.
        if (newHost.ActorNumber == LocalActor)
            HandBack(real);
        else if (_trustedHost == LocalActor && !_gaveUp && !_stopped && _tries == 0)
            Reclaim(PhotonNetwork.CurrentRoom);
        return false;
    }

    internal static bool Enabled = true;
    private static readonly List<float> Attacks = [];
    private static float _movedAt = -100f;

    [HarmonyPatch(typeof(NetworkManager), "OnMasterClientSwitched")]
    internal static class MasterSwitchPatch
    {
        /// <summary>
        /// Harmony matches this parameter to the game method's parameter by name, and a false
        /// return skips the game's own handler.
        /// </summary>
        private static bool Prefix(Player _newMasterClient)
        {
            try
            {
                return OnMasterSwitch(_newMasterClient);
            }
            catch (Exception e)
            {
                Suppressed.Report("Lobby Guard host-change check", e);
                // If the check throws, the game's handler runs as if the guard were off.
                return true;
            }
        }
    }

    /// <summary>Logs the server refusing our request for the host role.</summary>
    [HarmonyPatch(typeof(LoadBalancingClient), "OnOperationResponse")]
    internal static class ReplyPatch
    {
        private static void Postfix(OperationResponse operationResponse)
        {
            try
            {
                // Only SetProperties replies are looked at, and only while a window opened by
                // Reclaim is still set.
                if (_awaitReplyUntil <= 0f || operationResponse is null || operationResponse.OperationCode != OperationCode.SetProperties)
                    return;
                // An expired window is closed by the first reply that arrives after it ends.
                if (Now > _awaitReplyUntil)
                {
                    _awaitReplyUntil = 0f;
                    return;
                }
                // Success replies leave the window open; the first failure closes it, so only one
                // refusal is logged per request.
                if (operationResponse.ReturnCode == 0)
                    return;
                _awaitReplyUntil = 0f;
                GuardLog.Source.LogWarning($"[Lobby Guard] The server refused a room change right after asking for the host role back: code {operationResponse.ReturnCode}" + (string.IsNullOrEmpty(operationResponse.DebugMessage) ? "." : " (" + operationResponse.DebugMessage + ")."));
            }
            catch (Exception e)
            {
                Suppressed.Report("Lobby Guard host request reply", e);
            }
        }
    }
}
