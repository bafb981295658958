/*
 * Runs private voice calls inside a Photon room, with the master client keeping every call and
 * ring. Clients send verbs such as c.ring, c.ask, c.answer, c.leave and c.joined to the host
 * through Hub. FromPlayer routes them into the Host* methods, which check them, keep rings and
 * calls in private lists, and reply with c.state, c.end, c.note, c.rung and c.wait, which FromHost
 * applies on each client. Every membership change draws a fresh voice group through Rekey and
 * resets who has arrived, and Broadcast pushes the whole call state out again. Tick must run each
 * frame to expire rings, requests and time limits, and Reset drops all of this state at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Menu;
using UnityEngine;
using UI = UnityEngine.UI;
using Logger = BepInEx.Logging.Logger;

namespace LateJoinPlus.Moderation;

// CALLS · private voice calls between the host, moderators and players. The host keeps every call and
// ring, gives each call its own random voice group (a new one whenever membership changes), and tells
// the members about it over mod events.
internal static class Calls
{
    /// <summary>
    /// One pending ring. Into means the caller wants the target brought into the caller's current
    /// call, and Ask marks a player's request to the host. Expires is in Time.unscaledTime seconds
    /// and is set from the clock of whoever holds the ring.
    /// </summary>
    internal sealed class Ring { internal int Id, From, To; internal bool Into; internal int LimitSeconds; internal float Expires; internal bool Ask; }

    /// <summary>
    /// A call as the host records it. Arrived holds the members who have reported being connected
    /// to the current Group. Limit is in seconds counted from Started, and 0 means no limit.
    /// </summary>
    private sealed class HostCall
    {
        internal int Id;
        internal byte Group;
        internal bool Team;
        internal int StartedBy;
        internal float Started;
        internal float Limit;
        internal readonly List<int> Members = new();
        internal readonly HashSet<int> Arrived = new();
    }

    /// <summary>
    /// Seconds a ring or request waits for an answer. The same 30 is reused as the pair cooldown
    /// after a declined or missed ring, and as the ask cooldown after a missed request.
    /// </summary>
    internal const float RingSeconds = 30f;
    private const float DeclineCooldown = 30f;
    /// <summary>
    /// Cap on concurrent host calls. It is checked before any new call starts, but not when someone
    /// joins an existing call.
    /// </summary>
    private const int MostCalls = 8;
    private const float AskWait = 60f;                   // before another request, after one turned us down

    // Our current call
    internal static int CallId { get; private set; }
    internal static int Group { get; private set; }
    internal static List<int> Members { get; } = new();
    internal static HashSet<int> Arrived { get; } = new();
    internal static bool Team { get; private set; }
    internal static int StartedBy { get; private set; }
    /// <summary>
    /// Local time at which our call's limit runs out, or 0 when there is none. ApplyState derives
    /// it from the host's seconds-left figure.
    /// </summary>
    internal static float EndsAt { get; private set; }
    /// <summary>
    /// This also needs the local actor to be listed, so a leftover CallId alone does not count as
    /// being on a call.
    /// </summary>
    internal static bool OnCall => CallId != 0 && Members.Contains(LocalActor);
    internal static int LocalActor => PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;

    internal static Ring Incoming { get; private set; }
    internal static int RingingActor { get; private set; }             // who we called, waiting
    internal static float RingingUntil { get; private set; }
    internal static float MyCooldownUntil { get; private set; }           // the host rationing our calls

    /// <summary>
    /// Rings and calls share the _nextId counter, so a ring id never equals a call id.
    /// </summary>
    private static readonly List<HostCall> _calls = new();
    private static int _nextId = 1;
    private static readonly List<Ring> Rings = new();
    private static readonly Dictionary<int, float> Cooldowns = new();          // by whoever started the call
    private static readonly Dictionary<(int, int), float> PairCooldown = new();  // ring declined or gone unanswered
    private static readonly Dictionary<int, float> AskCooldown = new();  // request turned down or missed

    /// <summary>
    /// Every path that adds a member checks CallOf first, and the team call takes everyone off
    /// their calls beforehand. So an actor is on at most one call, and the first match is the only
    /// one.
    /// </summary>
    private static HostCall CallOf(int actor) => _calls.FirstOrDefault(c => c.Members.Contains(actor));

    private static HostCall ById(int id) => _calls.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Worked example: Started 100, Limit 600, now 250.4 gives ceil(449.6) = 450 seconds left.
    /// Calls without a limit report 0.
    /// </summary>
    internal static List<(int Id, bool Team, int[] Members, int SecondsLeft)> HostCalls() =>
        _calls.Select(c => (c.Id, c.Team, c.Members.ToArray(),
            c.Limit > 0 ? Mathf.Max(0, Mathf.CeilToInt(c.Started + c.Limit - Time.unscaledTime)) : 0)).ToList();

    /// <summary>
    /// Member arrays are copied with ToArray, so callers cannot change the host's lists.
    /// </summary>
    internal static List<(int Id, byte Group, int[] Members)> HostGroups() =>
        _calls.Select(c => (c.Id, c.Group, c.Members.ToArray())).ToList();

    internal static void Forget(int actor)
    {
        Cooldowns.Remove(actor);
        AskCooldown.Remove(actor);
        // Keys are copied into a list first, because removing entries while walking the live key
        // collection would throw. Pairs are dropped whichever side the actor is on.
        foreach (var key in PairCooldown.Keys.Where(k => k.Item1 == actor || k.Item2 == actor).ToList())
            PairCooldown.Remove(key);
    }

    /// <summary>
    /// Only the host's lists know who is on which call, so on a client this is always false.
    /// </summary>
    internal static bool OnAnyCall(int actor) => Hosting && CallOf(actor) != null;

    internal static string NameOf(int actor) =>
        actor == LocalActor ? "You" : Guard.Guard.Trim(PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? "player #" + actor);

    internal static void Reset()
    {
        _calls.Clear(); Rings.Clear(); Cooldowns.Clear(); PairCooldown.Clear(); AskCooldown.Clear();
        // _nextId keeps counting after a reset, so ids are not reused.
        Incoming = null; RingingActor = 0; MyCooldownUntil = 0f; ClearLocal();
    }

    private static void ClearLocal()
    {
        CallId = 0; Group = 0; Members.Clear(); Arrived.Clear(); Team = false; StartedBy = 0; EndsAt = 0f;
    }

    private static bool Hosting => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

    // The host may ring anyone; an invited moderator only if granted Calls.
    internal static bool MayRing => Hosting || (Hub.ModeratorView && Hub.May(Caps.Calls));

    // Who can take a call: the host, or a player speaking this protocol.
    internal static bool Callable(int actor)
    {
        var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        // Ourselves are excluded. The host qualifies even without SpeaksModeration, because the
        // host handles calls itself.
        return p != null && !p.IsLocal && (p.IsMasterClient || Hub.SpeaksModeration(actor));
    }

    internal static void RingPlayer(int actor)
    {
        // Read before anything changes: if we are already on a call, the ring asks to bring the
        // target into it.
        bool into = OnCall;
        RingingActor = actor; RingingUntil = Time.unscaledTime + RingSeconds;
        // HostRing may refuse at once. Its Tell to the local player sets RingingActor back to 0,
        // and this check catches that to skip the "Ringing" notice. On a client, the wait ends on
        // c.rung or c.note, or when Tick sees RingingUntil pass.
        if (Hosting) { HostRing(PhotonNetwork.LocalPlayer, actor, into); if (RingingActor == 0) return; }
        else Hub.SendToHost("c.ring", actor, into);

        ModLog.Calls("Ringing " + NameOf(actor) + (into ? " to bring them into our call." : "."));
        StatusOverlay.ShowNotice(L.F("Ringing {0}…", NameOf(actor)), 4f); Hub.Notify();
    }

    internal static void Answer(bool accept)
    {
        var ring = Incoming; if (ring == null) return;
        // Cleared before acting, so a second press cannot answer the same ring twice.
        Incoming = null;

        // Requests never go over the wire. They are answered only on the host, through
        // HostAnswerAsk.
        if (ring.Ask)
        {
            if (Hosting) HostAnswerAsk(ring, accept);
            Hub.Notify(); return;
        }

        ModLog.Calls((accept ? "Answered" : "Declined") + " the call from " + NameOf(ring.From) + ".");
        if (Hosting) HostAnswer(PhotonNetwork.LocalPlayer, ring.Id, accept);
        else Hub.SendToHost("c.answer", ring.Id, accept);
        Hub.Notify();
    }

    internal static void Leave()
    {
        if (!OnCall) return;
        ModLog.Calls("Leaving the call.");
        // The host leaves through HostLeave, which also clears its local state. A client clears at
        // once; the host's later c.end then finds CallId 0 and is ignored.
        if (Hosting) HostLeave(LocalActor, "left");
        else { Hub.SendToHost("c.leave"); ClearLocal(); StatusOverlay.ShowNotice(L.T("You left the call."), 4f); }
        Hub.Notify();
    }

    // A player who may not ring can ask the host directly, if the host speaks this protocol.
    internal static bool CanAsk => PhotonNetwork.InRoom && !Hosting && !MayRing && Hub.SpeaksModeration(PhotonNetwork.MasterClient?.ActorNumber ?? 0);

    internal static void AskHost()
    {
        if (!CanAsk) return;
        if (OnCall) { StatusOverlay.ShowNotice(L.T("You're already on a call."), 4f); return; }
        if (RingingActor != 0) { StatusOverlay.ShowNotice(L.T("Still waiting for an answer…"), 4f); return; }
        int hostActor = PhotonNetwork.MasterClient.ActorNumber;
        Hub.SendToHost("c.ask");
        // RingingActor also means "waiting for the host's answer". The same Tick timeout and the
        // same c.rung or c.note replies end this wait.
        RingingActor = hostActor; RingingUntil = Time.unscaledTime + RingSeconds;
        ModLog.Calls("Asked the host (" + NameOf(hostActor) + ") for a call.");
        StatusOverlay.ShowNotice(L.F("Asked {0} for a call…", NameOf(hostActor)), 4f); Hub.Notify();
    }

    internal static void EndForAll(int callId = 0)
    {
        // callId 0 means the call the host itself is on.
        var c = callId != 0 ? ById(callId) : CallOf(LocalActor);
        if (Hosting && c != null) End(c, L.N("ended by the host"));
    }

    internal static void Drop(int actor)
    {
        var c = CallOf(actor);
        if (Hosting && c != null)
        {
            // The reason is sent first. HostLeave then sends its own c.end with an empty reason,
            // which the client ignores because the first one already cleared its CallId.
            Hub.Send(new[] { actor }, "c.end", c.Id, L.N("The host took you off the call."));
            HostLeave(actor, "taken off");
        }
    }

    internal static bool StartTeamCall(out string message)
    {
        message = null;
        if (!Hosting) return false;

        var mods = PhotonNetwork.PlayerListOthers.Where(p => Hub.IsModerator(p.ActorNumber)).Select(p => p.ActorNumber).ToList();
        if (mods.Count == 0) { message = "No moderators here right now."; return false; }

        // Take everyone off the call they are on first.
        foreach (int a in mods.Concat(new[] { LocalActor }).ToList())
            if (CallOf(a) != null) HostLeave(a, "moved to the team call");

        if (_calls.Count >= MostCalls) { message = "Too many calls at once."; return false; }

        var members = new List<int> { LocalActor };
        members.AddRange(mods);
        // A team call is started with no time limit.
        Start(members, LocalActor, team: true);
        message = "Team call started with " + mods.Count + " moderator" + (mods.Count == 1 ? "" : "s") + ".";
        return true;
    }

    // Host: validate, forward, or refuse and tell the caller why.
    private static void HostRing(Player from, int to, bool into)
    {
        int fromActor = from.ActorNumber;
        var target = PhotonNetwork.CurrentRoom?.GetPlayer(to);
        string refusal = null;

        // Checks run in order, and the first that fails supplies the message. A remote sender must
        // be a moderator and hold Calls, while the local host passes both. Call-start cooldowns
        // apply only to remote players starting a new call. Pair cooldowns are keyed by (caller,
        // target), so the reverse direction is a separate entry. A target already being rung,
        // including the host holding an Incoming, is refused.
        if (!from.IsLocal && !Hub.IsModerator(fromActor) || !from.IsLocal && (Hub.CapsOf(fromActor) & Caps.Calls) == 0)
            refusal = L.N("Only the host and moderators with Calls can ring people.");
        else if (target == null || to == fromActor)
            refusal = L.N("That player isn't here.");
        else if (!target.IsMasterClient && !Hub.SpeaksModeration(to))
            refusal = L.NF("{0} needs LateJoinPlus 1.1.0 or later for calls.", Guard.Guard.Trim(target.NickName));
        else if (CallOf(to) != null)
            refusal = L.NF("{0} is already on a call.", Guard.Guard.Trim(target.NickName));
        else if (into && CallOf(fromActor) == null)
            refusal = L.N("You're not on a call to bring them into.");
        else if (!into && CallOf(fromActor) == null && _calls.Count >= MostCalls)
            refusal = L.NF("There are already {0} calls going; try again when one ends.", MostCalls);
        else if (!from.IsLocal && !into && Cooldowns.TryGetValue(fromActor, out float until) && Time.unscaledTime < until)
            refusal = L.NF("You can start another call in {0}.", Clock(until - Time.unscaledTime));
        else if (PairCooldown.TryGetValue((fromActor, to), out float pairUntil) && Time.unscaledTime < pairUntil)
            refusal = L.NF("{0} didn't answer; you can ring them again in {1}.", Guard.Guard.Trim(target.NickName), Clock(pairUntil - Time.unscaledTime));
        else if (Rings.Any(r => r.To == to) || (target.IsLocal && Incoming != null))
            refusal = L.NF("{0} is already being rung.", Guard.Guard.Trim(target.NickName));

        // The refusal goes back to the caller through Tell, which also ends the caller's ringing
        // wait.
        if (refusal != null) { ModLog.Calls("Ring from " + Guard.Guard.Trim(from.NickName) + " to " + NameOf(to) + " refused: " + refusal); Tell(from, refusal); return; }

        // Only remote callers starting a new call get a limit. For example, CallMaxMinutes 15
        // gives 900 seconds, logged as "limit 15 min". Host rings and into-rings get 0.
        int limitSeconds = !from.IsLocal && !into && ModConfig.CallMaxMinutes.Value > 0 ? ModConfig.CallMaxMinutes.Value * 60 : 0;
        var ring = new Ring { Id = _nextId++, From = fromActor, To = to, Into = into, LimitSeconds = limitSeconds, Expires = Time.unscaledTime + RingSeconds };
        Rings.Add(ring);
        ModLog.Calls(Guard.Guard.Trim(from.NickName) + " rings " + Guard.Guard.Trim(target.NickName) + (into ? " (into their call)" : "") +
            (limitSeconds > 0 ? ", limit " + limitSeconds / 60 + " min" : "") + ".");
        // When the host itself is rung, the ring is held as Incoming directly instead of being
        // sent.
        if (target.IsLocal) { Incoming = ring; CallOverlay.RingStarted(); Hub.Notify(); }
        else Hub.Send(new[] { to }, "c.ring", ring.Id, fromActor, into, limitSeconds);
    }

    private static void HostAnswer(Player by, int ringId, bool accept)
    {
        // Matching both the id and To means only the player who was rung can answer the ring.
        var ring = Rings.FirstOrDefault(r => r.Id == ringId && r.To == by.ActorNumber);
        if (ring == null) return;
        Rings.Remove(ring);
        var caller = PhotonNetwork.CurrentRoom?.GetPlayer(ring.From);

        ModLog.Calls(Guard.Guard.Trim(by.NickName) + (accept ? " answered " : " declined ") + NameOf(ring.From) + ".");
        if (!accept)
        {
            // A decline blocks this caller from ringing the same target again for 30 seconds.
            PairCooldown[(ring.From, ring.To)] = Time.unscaledTime + RingSeconds;
            if (caller != null) { Tell(caller, L.NF("{0} declined.", NameFor(caller, ring.To))); RingDone(caller); }
            return;
        }
        // If the caller has left, the target is told and no call starts.
        if (caller == null) { Tell(by, L.N("They left before you answered.")); return; }
        RingDone(caller);

        // The target may have joined another call while the ring was pending.
        if (CallOf(ring.To) != null) { Tell(caller, L.NF("{0} is on another call now.", NameFor(caller, ring.To))); return; }

        // Whether the caller is on a call right now decides between joining and starting; the
        // ring's Into flag is not consulted here.
        var c = CallOf(ring.From);
        // Once the caller's call is a team call, only the host or a moderator may join it.
        if (c != null && c.Team && ring.To != LocalActor && !Hub.IsModerator(ring.To))
        {
            Tell(by, L.N("That call is now a moderators' call.")); Tell(caller, L.NF("{0} can't join the team call.", NameFor(caller, ring.To))); return;
        }

        // Joining an existing call rekeys it to a new group. Otherwise a new two-person call
        // starts, carrying the ring's limit.
        if (c != null) { c.Members.Add(ring.To); Rekey(c, L.N("joined")); CallHistory(c, ring.To, "joined (brought in by " + Guard.Guard.Trim(caller.NickName) + ")"); }
        else if (_calls.Count >= MostCalls) { Tell(by, L.N("Too many calls at once; try again soon.")); Tell(caller, L.N("Too many calls at once; try again soon.")); }
        else { Start(new List<int> { ring.From, ring.To }, ring.From, false, ring.LimitSeconds); }
    }

    // Player → host: "please call me".
    private static void HostAsk(Player from)
    {
        int actor = from.ActorNumber;
        string name = Guard.Guard.Trim(from.NickName);
        string refusal = null;
        // The first failing check wins. The MostCalls check is skipped when the host is already on
        // a call, since the asker would join that one. The host holds only one Incoming at a time,
        // so a pending ring or request blocks new asks.
        if (!ModConfig.AllowCallRequests.Value) refusal = L.N("The host isn't taking call requests.");
        else if (CallOf(actor) != null) refusal = L.N("You're already on a call.");
        else if (CallOf(LocalActor) == null && _calls.Count >= MostCalls) refusal = L.N("Too many calls at once; try again later.");
        else if (Incoming != null) refusal = L.N("The host is answering someone else; try again in a moment.");
        else if (AskCooldown.TryGetValue(actor, out float until) && Time.unscaledTime < until) refusal = L.NF("You can ask again in {0}.", Clock(until - Time.unscaledTime));

        // RingDone clears the asker's waiting state after a refusal.
        if (refusal != null) { ModLog.Calls(name + " asked for a call; refused: " + refusal); Tell(from, refusal); RingDone(from); return; }

        // The request lives only in the host's Incoming, not in Rings, so Tick's Incoming branch
        // handles its expiry.
        Incoming = new Ring { Id = _nextId++, From = actor, To = LocalActor, Ask = true, Expires = Time.unscaledTime + RingSeconds };
        ModLog.Calls(name + " asks for a call."); CallOverlay.RingStarted(); Hub.Notify();
    }

    private static void HostAnswerAsk(Ring ring, bool accept)
    {
        var caller = PhotonNetwork.CurrentRoom?.GetPlayer(ring.From);
        if (caller == null) { StatusOverlay.ShowNotice(L.T("They left."), 4f); return; }
        string name = Guard.Guard.Trim(caller.NickName);
        // Runs before the decision, so the asker stops waiting whatever the answer is.
        RingDone(caller);

        if (!accept)
        {
            // A declined request blocks further asks from this player for AskWait, 60 seconds.
            AskCooldown[ring.From] = Time.unscaledTime + AskWait;
            Tell(caller, L.N("The host can't take a call right now."));
            ModLog.Calls("Declined " + name + "'s call request.");
            History.Add(HistoryKind.Call, Hub.LocalName, Hub.LocalSteamId, name, Guard.Guard.SteamIdOf(ring.From), "call request declined", false); return;
        }

        ModLog.Calls("Accepted " + name + "'s call request.");
        // The asker may have been put on another call since asking.
        if (CallOf(ring.From) != null) { Tell(caller, L.N("You're on another call now.")); return; }

        var mine = CallOf(LocalActor);
        // If the host is on a call, the asker joins it under a new group. Otherwise a new
        // two-person call starts without a limit, and Start's return value feeds the history line.
        if (mine != null) { mine.Members.Add(ring.From); Rekey(mine, L.NF("{0} joined", name)); CallHistory(mine, ring.From, "joined (asked for a call)"); }
        else { CallHistory(Start(new List<int> { LocalActor, ring.From }, LocalActor, false), ring.From, "asked for a call"); }
    }

    private static void RingDone(Player caller)
    {
        // A remote caller gets c.rung, which FromHost handles by clearing its RingingActor.
        if (caller.IsLocal) { RingingActor = 0; Hub.Notify(); }
        else Hub.Send(new[] { caller.ActorNumber }, "c.rung");
    }

    /// <summary>
    /// Falls back to "They" when the player is no longer in the room.
    /// </summary>
    private static string NameFor(Player viewer, int actor) => Guard.Guard.Trim(PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? "They");

    private static HostCall Start(List<int> members, int startedBy, bool team, int limitSeconds = 0)
    {
        // The group is drawn before the call is added to _calls, so NewGroup only has to avoid the
        // groups of other calls.
        var c = new HostCall { Id = _nextId++, Group = NewGroup(), Team = team, StartedBy = startedBy, Started = Time.unscaledTime, Limit = limitSeconds };
        // Distinct guards against the same actor being listed twice.
        c.Members.AddRange(members.Distinct());
        // The host counts as arrived from the start. Other members are added as their c.joined
        // messages come in.
        c.Arrived.Add(LocalActor);
        _calls.Add(c);
        Broadcast(c);

        string names = string.Join(", ", c.Members.Select(a => Guard.Guard.Trim(PhotonNetwork.CurrentRoom?.GetPlayer(a)?.NickName)));
        bool in_ = c.Members.Contains(LocalActor);
        History.Add(HistoryKind.Call, Guard.Guard.Trim(PhotonNetwork.CurrentRoom?.GetPlayer(startedBy)?.NickName),
            Guard.Guard.SteamIdOf(startedBy), team ? L.N("Team call") : L.N("Call"), "", limitSeconds > 0 ? L.NF("started: {0} (limit {1} min)", names, limitSeconds / 60) : L.NF("started: {0}", names), !in_);
        // This notice is shown only when the host is not a member, since members get ApplyState's
        // own notice instead.
        if (!in_) StatusOverlay.ShowNotice(L.F("Call started: {0}.", names), 6f);
        ModLog.Calls((team ? "Team call" : "Call") + " #" + c.Id + " started: " + names + (limitSeconds > 0 ? " (limit " + limitSeconds / 60 + " min)" : "") + (_calls.Count > 1 ? "; " + _calls.Count + " calls going" : "") + ".");
        return c;
    }

    private static void HostLeave(int actor, string how)
    {
        var c = CallOf(actor);
        // Returns quietly for an actor who is on no call.
        if (c == null || !c.Members.Remove(actor)) return;
        c.Arrived.Remove(actor);
        ModLog.Calls(NameOf(actor) + " " + how + " (call #" + c.Id + ", " + c.Members.Count + " left on it).");

        // The leaver gets c.end with an empty reason, which their client shows as "You left the
        // call.". The host clears its own state instead.
        if (actor != LocalActor) Hub.Send(new[] { actor }, "c.end", c.Id, "");
        else ClearLocal();

        CallHistory(c, actor, how);

        // Three on a call and one leaves: two remain and the call is rekeyed. Two on a call and
        // one leaves: the call ends.
        if (c.Members.Count < 2) End(c, L.N("everyone else left"));
        else Rekey(c, how == "taken off" ? L.NF("{0} taken off", NameOf(actor)) :
                      how == "left the lobby" ? L.NF("{0} left the lobby", NameOf(actor)) : L.NF("{0} left", NameOf(actor)));
    }

    private static void End(HostCall call, string reason)
    {
        // Remove returns false for a call already gone, which makes a second End of the same call
        // do nothing.
        if (call == null || !_calls.Remove(call)) return;
        // Everyone still listed is told, except the host, whose state is cleared directly below.
        Hub.Send(call.Members.Where(a => a != LocalActor).ToArray(), "c.end", call.Id, L.NF("The call ended ({0}).", reason));
        if (call.Members.Contains(LocalActor)) { ClearLocal(); StatusOverlay.ShowNotice(L.F("The call ended ({0}).", L.T(reason)), 5f); }

        // The starter's cooldown applies only to non-host starters. For example, CallWaitMinutes 2
        // stores now + 120 here and sends c.wait 120, which the starter's client turns into
        // MyCooldownUntil.
        if (call.StartedBy != LocalActor && ModConfig.CallWaitMinutes.Value > 0)
        {
            float until = Time.unscaledTime + ModConfig.CallWaitMinutes.Value * 60f;
            Cooldowns[call.StartedBy] = until;
            Hub.Send(new[] { call.StartedBy }, "c.wait", ModConfig.CallWaitMinutes.Value * 60);
        }
        bool inCall = call.Members.Contains(LocalActor);
        History.Add(HistoryKind.Call, "", "", call.Team ? L.N("Team call") : L.N("Call"), "", L.NF("ended after {0} ({1})", Clock(Time.unscaledTime - call.Started), reason), !inCall);
        ModLog.Calls("Call #" + call.Id + " ended after " + Clock(Time.unscaledTime - call.Started) + " (" + reason + ").");
        Hub.Notify();
    }

    // A history line for someone joining or leaving a call.
    private static void CallHistory(HostCall call, int actor, string what)
    {
        if (call == null) return;
        // Counts as the host's own call if the host is still on it or is the one joining or
        // leaving.
        bool inCall = call.Members.Contains(LocalActor) || actor == LocalActor;
        History.Add(HistoryKind.Call, "", "", Guard.Guard.Trim(PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? NameOf(actor)),
            Guard.Guard.SteamIdOf(actor), what, !inCall);
    }

    // A new private group whenever membership changes, so no one who left can listen in.
    private static void Rekey(HostCall call, string why)
    {
        if (call == null) return;
        // NewGroup runs while call.Group still holds the old value, so the fresh group always
        // differs from the one it replaces.
        call.Group = NewGroup();
        ModLog.Calls("New private voice group for call #" + call.Id + " (" + why + "), so whoever left can't listen in.");
        // Arrived resets to just the host, so every other member must report c.joined again for
        // the new group.
        call.Arrived.Clear(); call.Arrived.Add(LocalActor);
        Broadcast(call, why);
    }

    private static byte NewGroup()
    {
        var b = new byte[1];
        using var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
        // Draws random single bytes until one is at least 10 and unused by any current call. With
        // at most MostCalls calls, free values always remain, so the loop ends.
        do { rng.GetBytes(b); } while (b[0] < 10 || _calls.Any(c => c.Group == b[0]));
        return b[0];
    }

    // Host: send the call's state to its other members and apply it here if we are on it.
    private static void Broadcast(HostCall c, string news = "")
    {
        if (c == null) return;
        int left = c.Limit > 0 ? Mathf.Max(0, Mathf.CeilToInt(c.Started + c.Limit - Time.unscaledTime)) : 0;
        var members = c.Members.ToArray(); var arrived = c.Arrived.ToArray();
        // The payload order must match the indexes FromHost reads for c.state. The group goes out
        // as an int because the receiving Int reader accepts only boxed ints, and it casts back to
        // byte.
        Hub.Send(members.Where(a => a != LocalActor).ToArray(), "c.state",
            c.Id, (int)c.Group, members, arrived, c.Team, c.StartedBy, left, news ?? "");

        // If the host is not a member, local state is cleared only when it still shows this call.
        if (members.Contains(LocalActor)) ApplyState(c.Id, c.Group, members, arrived, c.Team, c.StartedBy, left, news);
        else if (CallId == c.Id) ClearLocal(); // host moved on without us; safety net
        Hub.Notify();
    }

    private static void Tell(Player p, string text)
    {
        if (p == null) return;
        // Any notice to the local player also ends its own ringing wait, matching how c.note is
        // handled on clients.
        if (p.IsLocal) { StatusOverlay.ShowNotice(L.Remote(text), 5f); RingingActor = 0; Hub.Notify(); }
        else Hub.Send(new[] { p.ActorNumber }, "c.note", text);
    }

    /// <summary>
    /// Rounds up, then splits into minutes and two-digit seconds. 75.2 becomes 76, shown as "1:16";
    /// negative input shows "0:00".
    /// </summary>
    internal static string Clock(float seconds) { int s = Mathf.Max(0, Mathf.CeilToInt(seconds)); return (s / 60) + ":" + (s % 60).ToString("00"); }

    // ---------- each frame ----------

    internal static void Tick()
    {
        CallVoice.Tick();
        PlayerVolume.Tick();
        CallOverlay.Keys();
        float now = Time.unscaledTime;

        // Runs on every client, and covers the host's pending call requests too.
        if (Incoming != null && now >= Incoming.Expires)
        {
            var missed = Incoming; Incoming = null;

            if (missed.Ask)
            {
                ModLog.Calls("Didn't answer " + NameOf(missed.From) + "'s call request in " + (int)RingSeconds + " s.");
                StatusOverlay.ShowNotice(L.F("Missed a call request from {0}.", NameOf(missed.From)), 6f);
                var caller = PhotonNetwork.CurrentRoom?.GetPlayer(missed.From);
                // A missed request gives a 30-second ask cooldown, half of the AskWait a decline
                // sets.
                if (caller != null && Hosting) { AskCooldown[missed.From] = now + RingSeconds; Tell(caller, L.N("The host didn't answer.")); RingDone(caller); }
            }
            else { ModLog.Calls("Missed the call from " + NameOf(missed.From) + " (no answer in " + (int)RingSeconds + " s)."); StatusOverlay.ShowNotice(L.F("Missed call from {0}.", NameOf(missed.From)), 6f); }
            Hub.Notify();
        }
        // Local timeout for our own outgoing ring or request, in case no reply ever arrives.
        if (RingingActor != 0 && now >= RingingUntil)
        {
            RingingActor = 0;
            Hub.Notify();
        }

        if (!Hosting) return; // below is the host's bookkeeping: expiring rings, enforcing time limits

        // Copied with ToList because the loop removes from Rings while going through it.
        foreach (var ring in Rings.Where(r => now >= r.Expires).ToList())
        {
            Rings.Remove(ring);
            ModLog.Calls(NameOf(ring.To) + " didn't answer " + NameOf(ring.From) + ".");
            // The caller is told and gets a pair cooldown. A remote target has its pending ring
            // withdrawn with c.ringend.
            PairCooldown[(ring.From, ring.To)] = now + RingSeconds;
            var caller = PhotonNetwork.CurrentRoom?.GetPlayer(ring.From);
            Tell(caller, L.NF("{0} didn't answer.", NameOf(ring.To)));
            if (ring.To != LocalActor) Hub.Send(new[] { ring.To }, "c.ringend", ring.Id);
        }

        // Limits count from Started in host time. Only calls started from a remote player's ring
        // carry one.
        foreach (var c in _calls.Where(c => c.Limit > 0 && now >= c.Started + c.Limit).ToList())
            End(c, L.N("time limit"));
    }

    // A player who leaves the lobby drops their rings and their call.
    internal static void OnPlayerLeft(int actor)
    {
        if (Hosting)
        {
            // Targets of the leaver's rings are told to drop them before removal. Rings aimed at
            // the leaver are removed without a message here.
            foreach (var r in Rings.Where(r => r.From == actor && r.To != LocalActor)) Hub.Send(new[] { r.To }, "c.ringend", r.Id);
            Rings.RemoveAll(r => r.From == actor || r.To == actor);
            if (CallOf(actor) != null) HostLeave(actor, "left the lobby");
        }
        // Runs on every client, so a ring or wait tied to the departed player is dropped locally
        // too.
        if (Incoming != null && Incoming.From == actor) Incoming = null;
        if (RingingActor == actor) { RingingActor = 0; }
    }

    internal static void Joined(int callId)
    {
        if (Hosting)
        {
            var c = ById(callId);
            // Broadcasts only when the set actually grew. The host is usually in Arrived already,
            // through Start and Rekey.
            if (c != null && c.Arrived.Add(LocalActor)) Broadcast(c);
        }
        else Hub.SendToHost("c.joined", callId);
    }

    // ---------- wire ----------

    private static int Int(object[] a, int i) => i < a.Length && a[i] is int v ? v : 0;
    /// <summary>
    /// A missing or wrongly typed argument becomes 0, false or "", so a short or malformed message
    /// yields defaults rather than an exception.
    /// </summary>
    private static bool Bool(object[] a, int i) => i < a.Length && a[i] is bool v && v;
    private static string Str(object[] a, int i) => i < a.Length ? a[i] as string ?? "" : "";

    internal static void FromPlayer(Player sender, string verb, object[] a)
    {
        // Each verb maps to one host handler, and the sender's Player is passed so the handlers
        // can check who is asking.
        if (verb == "c.ring") HostRing(sender, Int(a, 0), Bool(a, 1));
        else if (verb == "c.ask") HostAsk(sender);
        else if (verb == "c.answer") HostAnswer(sender, Int(a, 0), Bool(a, 1));
        else if (verb == "c.leave") HostLeave(sender.ActorNumber, "left");
        else if (verb == "c.joined")
        {
            var c = ById(Int(a, 0));
            // Accepted only from a member of that call. Repeats are ignored because HashSet.Add
            // returns false.
            if (c != null && c.Members.Contains(sender.ActorNumber) && c.Arrived.Add(sender.ActorNumber))
            {
                ModLog.Calls(Guard.Guard.Trim(sender.NickName) + " is connected to call #" + c.Id + ".");
                Broadcast(c);
            }
        }
    }

    internal static void FromHost(string verb, object[] a)
    {
        switch (verb)
        {
            case "c.ring":
                // Expires uses this client's own clock, not the host's.
                var ring = new Ring { Id = Int(a, 0), From = Int(a, 1), To = LocalActor, Into = Bool(a, 2), LimitSeconds = Int(a, 3), Expires = Time.unscaledTime + RingSeconds };
                Incoming = ring;

                CallOverlay.RingStarted();
                ModLog.Calls(NameOf(ring.From) + " is ringing us (" + (ring.Into ? "to join their call" : "a call") + (ring.LimitSeconds > 0 ? ", limit " + ring.LimitSeconds / 60 + " min" : "") + ").");
                break;

            case "c.ringend":
                // Only the ring with the matching id is withdrawn.
                if (Incoming != null && Incoming.Id == Int(a, 0)) { StatusOverlay.ShowNotice(L.F("Missed call from {0}.", NameOf(Incoming.From)), 6f); Incoming = null; }
                break;

            case "c.rung":
                RingingActor = 0;
                break;

            case "c.state":
                // Arrays fall back to empty when absent or of another type.
                int[] members = a.Length > 2 ? a[2] as int[] ?? new int[0] : new int[0];
                int[] arrived = a.Length > 3 ? a[3] as int[] ?? new int[0] : new int[0];
                ApplyState(Int(a, 0), (byte)Int(a, 1), members, arrived, Bool(a, 4), Int(a, 5), Int(a, 6), Str(a, 7));
                break;

            case "c.end":
                // A c.end for another call id is ignored, such as the second one that follows
                // Drop.
                if (CallId != 0 && CallId == Int(a, 0))
                {
                    ModLog.Calls("Off call #" + CallId + ": " + (Str(a, 1).Length > 0 ? Str(a, 1) : "we left") + ".");
                    ClearLocal();
                    string why = Str(a, 1);
                    StatusOverlay.ShowNotice(why.Length > 0 ? L.Remote(why) : L.T("You left the call."), 5f);
                }
                break;

            case "c.note":
                StatusOverlay.ShowNotice(L.Remote(Str(a, 0)), 6f);
                RingingActor = 0;
                break;

            case "c.wait":
                // The host sends the wait in seconds, and it is turned into local time here.
                MyCooldownUntil = Time.unscaledTime + Int(a, 0);
                break;
        }
        // Runs after every verb, including unknown ones.
        Hub.Notify();
    }

    private static void ApplyState(int id, byte group, int[] members, int[] arrived, bool team, int startedBy, int secondsLeft, string news)
    {
        // True when the id differs from our current call, which covers joining a call and being
        // moved from one call to another.
        bool first = CallId != id;
        CallId = id; Group = group;
        Members.Clear(); Members.AddRange(members);
        Arrived.Clear(); foreach (int a in arrived) Arrived.Add(a);
        Team = team; StartedBy = startedBy;
        // Converts seconds left into local time: 450 becomes now + 450, and 0 means no limit.
        EndsAt = secondsLeft > 0 ? Time.unscaledTime + secondsLeft : 0f;

        if (first) // a call new to us: say once who is on it
        {
            var others = string.Join(", ", Members.Where(m => m != LocalActor).Select(NameOf));
            StatusOverlay.ShowNotice((team ? L.F("Team call with {0}.", others) : L.F("On a call with {0}.", others)) + " " + L.F("{0} to leave.", KeyName(ModConfig.CallLeaveKey.Value)), 6f);
            ModLog.Calls((team ? "Team call" : "On call") + " #" + id + " with " + others + (secondsLeft > 0 ? ", " + secondsLeft / 60 + " min limit" : "") + ".");
        }
        else if (!string.IsNullOrEmpty(news)) StatusOverlay.ShowNotice(L.F("Call: {0}.", L.Remote(news)), 4f);
    }

    /// <summary>
    /// KeyCode.None shows as "(no key)"; any other key is printed in brackets by its enum name.
    /// </summary>
    internal static string KeyName(KeyCode key) => key == KeyCode.None ? "(no key)" : "[" + key + "]";
}
