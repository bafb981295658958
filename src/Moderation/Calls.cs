/*
 * Runs moderator voice calls in a Photon room, with the master client as the only authority over
 * them. Local actions either call the Host* handlers directly when this client is host, or send
 * "c.*" verbs to the host, whose replies arrive through FromHost. The host keeps every call in
 * _calls and every pending ring in Rings, checks each request against capacity and cooldowns, and
 * pushes each call's roster and voice group to its members with c.state; ApplyState mirrors that
 * into the local CallId, Group, Members and Arrived. Tick must run regularly, since it alone
 * expires rings, unanswered asks and calls past their time limit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using LateJoinPlus.Core;
using LateJoinPlus.Menu;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    // Moderator calls. The host rings people (or answers a request to the host) and runs every call:
    // the roster, a private voice group for the members, and an optional time limit. The voice group is
    // re-keyed whenever someone leaves, so whoever left can't listen in.
    //
    // Wire verbs are "c.*"; clients without calls support simply ignore them.
    internal static class Calls
    {
        /// <summary>
        /// How long a ring or ask stays pending, on both the host and the rung client; it is also
        /// the cooldown given after an ask goes unanswered.
        /// </summary>
        internal const float RingSeconds = 30f;
        /// <summary>
        /// Feature bit the host advertises when it understands c.cancel; it is checked with a
        /// bitwise AND, so other bits in the same mask are ignored.
        /// </summary>
        internal const int CancelFeature = 4;
        /// <summary>
        /// Feature mask received from the host through HostFeatures; it starts at 0, and Reset sets
        /// it back to 0, so until the host reports, cancel is only offered while hosting.
        /// </summary>
        private static int _hostFeatures;
        private const float DeclineCooldown = 30f;
        /// <summary>
        /// Counter behind the request ids this client puts on its rings and asks; the pre-increment
        /// means the first id is 1, so 0 can mean "no request" everywhere.
        /// </summary>
        private static int _requestSequence;
        /// <summary>
        /// Request id of this client's current ring or ask; Cancel sends it so the host can find
        /// the matching ring or the call it produced.
        /// </summary>
        private static int _outgoingRequest;
        /// <summary>
        /// Cap on concurrent calls the host runs; it is checked only when a ring or ask would
        /// create a new call, not when someone joins an existing one.
        /// </summary>
        private const int MostCalls = 8;
        /// <summary>
        /// Seconds an asker must wait after the host declines their ask.
        /// </summary>
        private const float AskWait = 60f;

        /// <summary>
        /// Stores the host's advertised feature bits as given; nothing here validates them.
        /// </summary>
        internal static void HostFeatures(int bits) => _hostFeatures = bits;

        /// <summary>
        /// Example: bits 6 (binary 110) includes 4, so this is true; bits 3 does not, so it is
        /// false.
        /// </summary>
        internal static bool SupportsCancel(int bits) => (bits & CancelFeature) != 0;
        /// <summary>
        /// A hosting client handles cancels itself, so it never needs the bit.
        /// </summary>
        private static bool HostSupportsCancel => Hosting || SupportsCancel(_hostFeatures);
        /// <summary>
        /// Cancel is possible only while an outgoing ring or ask is pending (RingingActor non-zero)
        /// and whoever handles it understands c.cancel.
        /// </summary>
        internal static bool CanCancel => RingingActor != 0 && HostSupportsCancel;

        // --- local calls ------------------------------------------------

        internal static int CallId { get; private set; }
        /// <summary>
        /// Voice group byte of the current call as last sent by the host; it changes on every
        /// rekey.
        /// </summary>
        internal static int Group { get; private set; }
        internal static bool Team { get; private set; }
        internal static int StartedBy { get; private set; }
        /// <summary>
        /// Built by ApplyState from the host's remaining seconds, so it drifts with message delay;
        /// the host ends the call from its own clock, not from this value.
        /// </summary>
        internal static float EndsAt { get; private set; }   // local time estimate for the UI, 0 = no limit
        /// <summary>
        /// Requires both a call id and our own actor in the roster, so a stale CallId alone does
        /// not count as being on a call.
        /// </summary>
        internal static bool OnCall => CallId != 0 && Members.Contains(LocalActor);
        /// <summary>
        /// Returns 0 when there is no local player, which never matches a real actor number.
        /// </summary>
        internal static int LocalActor => PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;

        // --- incoming ----------------------------------------------------

        internal static Ring Incoming { get; private set; }

        /// <summary>
        /// Set when we ring someone or ask the host, and cleared by RingDone, Tell, c.rung, c.note,
        /// Cancel, the RingingUntil timeout in Tick, or that actor leaving.
        /// </summary>
        internal static int RingingActor { get; private set; }  // who we're ringing right now (0 = nobody)
        /// <summary>
        /// Local fallback deadline: if the host never replies, Tick clears RingingActor once this
        /// passes.
        /// </summary>
        internal static float RingingUntil { get; private set; }

        // Cooldown end (local clock), from the host's c.wait.
        internal static float MyCooldownUntil { get; private set; }

        // --- host state --------------------------------------------------

        private static HostCall CallOf(int actor) => _calls.FirstOrDefault(c => c.Members.Contains(actor));
        /// <summary>
        /// Linear search; there are at most MostCalls calls, so this stays small.
        /// </summary>
        private static HostCall ById(int id) => _calls.FirstOrDefault(c => c.Id == id);

        /// <summary>
        /// Snapshot for display; SecondsLeft is rounded up and clamped at 0, and is also 0 for
        /// calls with no limit. Example: Started 100, Limit 600, now 650.2 gives ceil(49.8) = 50.
        /// </summary>
        internal static List<(int Id, bool Team, int[] Members, int SecondsLeft)> HostCalls()
            => _calls.Select(c => (c.Id, c.Team, c.Members.ToArray(),
                c.Limit > 0f ? Mathf.Max(0, Mathf.CeilToInt(c.Started + c.Limit - UnityEngine.Time.unscaledTime)) : 0)).ToList();

        /// <summary>
        /// Copies each roster so callers can't change the host's lists through the result.
        /// </summary>
        internal static List<(int CallId, byte Group, int[] Members)> HostGroups()
            => _calls.Select(c => (c.Id, c.Group, c.Members.ToArray())).ToList();

        /// <summary>
        /// Drops the cooldowns recorded for a departed actor, including every pair cooldown in
        /// which they are either the caller or the target.
        /// </summary>
        internal static void Forget(int actor)
        {
            Cooldowns.Remove(actor);
            AskCooldown.Remove(actor);
            // The matching keys are copied with ToList first, because removing entries while
            // enumerating the dictionary's key collection would throw.
            foreach (var k in PairCooldown.Keys.Where(k => k.Item1 == actor || k.Item2 == actor).ToList()) PairCooldown.Remove(k);
        }

        /// <summary>
        /// Only the host knows the other calls, so on a client this is always false, even for
        /// players who are on a call.
        /// </summary>
        internal static bool OnAnyCall(int actor) => Hosting && CallOf(actor) != null;
        /// <summary>
        /// Host logic runs on whichever client is master right now; if the master changes, this
        /// flips without any handover of the call state.
        /// </summary>
        private static bool Hosting => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

        /// <summary>
        /// Shown text for an actor: "You" for ourselves, otherwise the trimmed nickname, or "player
        /// #N" once the player is gone from the room.
        /// </summary>
        internal static string NameOf(int actor)
        {
            if (actor == LocalActor) return "You";
            return Guard.Guard.Trim(PhotonNetwork.CurrentRoom?.GetPlayer(actor, false)?.NickName ?? "player #" + actor);
        }

        // Session end: forget everything - a call left running across sessions would hold everyone forever.
        internal static void Reset()
        {
            _hostFeatures = 0;
            _calls.Clear();
            Rings.Clear();
            Cooldowns.Clear();
            PairCooldown.Clear();
            AskCooldown.Clear();
            Incoming = null;
            RingingActor = 0;
            MyCooldownUntil = 0f;
            CallPhone.ForgetMissed();
            ClearLocal();
        }

        /// <summary>
        /// Clears only this client's view of its call; host-side _calls and Rings are left alone.
        /// </summary>
        private static void ClearLocal()
        {
            CallId = 0;
            Group = 0;
            Members.Clear();
            Arrived.Clear();
            Team = false;
            StartedBy = 0;
            EndsAt = 0f;
        }

        /// <summary>
        /// The host may always ring; anyone else needs the moderator view open and the Calls
        /// capability. The host enforces its own check in HostRing regardless.
        /// </summary>
        internal static bool MayRing => Hosting || (Hub.ModeratorView && Hub.May(Caps.Calls));
        /// <summary>
        /// A player can be rung only if they are in the room, are not us, and either are the master
        /// or run a client that speaks the moderation protocol.
        /// </summary>
        internal static bool Callable(int actor)
        {
            var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
            return p != null && !p.IsLocal && (p.IsMasterClient || Hub.SpeaksModeration(actor));
        }

        // --- actions -----------------------------------------------------

        internal static void RingPlayer(int actor)
        {
            // Only one outgoing ring at a time; a second click while one is pending is silently
            // ignored.
            if (RingingActor != 0) return;
            _outgoingRequest = ++_requestSequence;
            RingingActor = actor;
            RingingUntil = UnityEngine.Time.unscaledTime + RingSeconds;
            // Captured before the ring is sent: if we are on a call, the target is brought into it
            // instead of starting a new one.
            bool into = OnCall;
            if (Hosting)
            {
                HostRing(PhotonNetwork.LocalPlayer, actor, into, _outgoingRequest);
                // HostRing refuses through Tell, which clears RingingActor for the local caller,
                // so a zero here means the ring was refused and the "Ringing" notice must not be
                // shown.
                if (RingingActor == 0) return;  // refused
            }
            else Hub.SendToHost("c.ring", actor, into, _outgoingRequest);
            ModLog.Calls("Ringing " + NameOf(actor) + (into ? " to bring them into our call." : "."));
            StatusOverlay.ShowNotice(Core.L.F("Ringing {0}…", NameOf(actor)), 4f);
            Hub.Notify();
        }

        /// <summary>
        /// Incoming is cleared before anything is sent, so a double press can't answer twice.
        /// </summary>
        internal static void Answer(bool accept)
        {
            var r = Incoming; if (r == null) return;
            Incoming = null;

            // Ask rings are only created by HostAsk on the host; if this client is no longer host,
            // the ask is just dropped.
            if (r.Ask)
            {
                if (Hosting) HostAnswerAsk(r, accept);
                Hub.Notify();
                return;
            }
            ModLog.Calls((accept ? "Answered" : "Declined") + " the call from " + NameOf(r.From) + ".");
            // The host answers its own ring through the same code a remote answer goes through,
            // passing itself as the answering player.
            if (Hosting) HostAnswer(PhotonNetwork.LocalPlayer, r.Id, accept);
            else Hub.SendToHost("c.answer", r.Id, accept);
            Hub.Notify();
        }

        // Leave a call you're on (the host can always drop themselves, which ends the call if it strands a
        // member).
        internal static void Leave()
        {
            // Does nothing unless we are on a call.
            if (!OnCall) return;
            ModLog.Calls("Leaving the call.");
            if (Hosting) HostLeave(LocalActor, "left");
            else
            {
                // A client clears its state straight away without waiting for the host; the host's
                // later c.end for this call is ignored because CallId is already 0.
                Hub.SendToHost("c.leave");
                ClearLocal();
                StatusOverlay.ShowNotice(Core.L.T("You left the call."), 4f);
            }
            Hub.Notify();
        }

        internal static void Cancel()
        {
            if (!CanCancel) return;
            // The id is read before RingingActor is cleared, and the host uses it to tell this
            // ring apart from earlier ones by the same caller.
            int request = _outgoingRequest;
            RingingActor = 0;
            if (Hosting) HostCancel(PhotonNetwork.LocalPlayer, request);
            else Hub.SendToHost("c.cancel", request);
            Hub.Notify();
        }

        /// <summary>
        /// Host side of a cancel: first a still-pending ring is withdrawn, otherwise whoever that
        /// request already brought onto a call is taken back off.
        /// </summary>
        private static void HostCancel(Photon.Realtime.Player sender, int request)
        {
            // Request 0 means the ring carried no id, so there is nothing to match.
            if (request == 0) return;
            int actor = sender.ActorNumber;
            var ring = Rings.FirstOrDefault(r => r.From == actor && r.Request == request);
            // An ask to the host lives in Incoming rather than in Rings, so it is matched there
            // too; Rings.Remove then finds nothing, which is harmless.
            if (ring == null && Incoming != null && Incoming.Ask && Incoming.From == actor && Incoming.Request == request)
                ring = Incoming;
            if (ring != null)
            {
                Rings.Remove(ring);
                // When the target is the host itself, c.ringend is fed through FromHost locally,
                // which clears Incoming just as it would on a client.
                if (ring.To == LocalActor) FromHost("c.ringend", new object[] { ring.Id });
                else Hub.Send(new[] { ring.To }, "c.ringend", ring.Id);
                RingDone(sender);
                Hub.Notify();
                return;
            }
            // Already answered: the cancel takes back whoever that request brought onto the call.
            var call = CallOf(actor);
            // Requests records the target per requester. For a call that the ring itself started,
            // the target is the caller, so cancelling removes the caller and a two-person call
            // ends as cancelled.
            if (call != null && call.Requests.TryGetValue(actor, out var req) && req.Request == request)
            {
                call.Requests.Remove(actor);
                // cancelled=true keeps this from giving the starter a cooldown or a separate
                // history line when the call ends because of it.
                HostLeave(req.Target, "cancelled", true);
            }
        }

        /// <summary>
        /// Asking is for players who can't ring themselves: not the host, no ring permission, and a
        /// host whose client speaks the moderation protocol.
        /// </summary>
        internal static bool CanAsk
            => PhotonNetwork.InRoom && !Hosting && !MayRing
               && Hub.SpeaksModeration(PhotonNetwork.MasterClient?.ActorNumber ?? 0);

        internal static void AskHost()
        {
            if (!CanAsk) return;
            if (OnCall) { StatusOverlay.ShowNotice(Core.L.T("You're already on a call."), 4f); return; }
            if (RingingActor != 0) { StatusOverlay.ShowNotice(Core.L.T("Still waiting for an answer…"), 4f); return; }
            int host = PhotonNetwork.MasterClient.ActorNumber;
            _outgoingRequest = ++_requestSequence;
            Hub.SendToHost("c.ask", _outgoingRequest);
            // The host is stored as the rung actor so the waiting state, CanCancel and the
            // RingingUntil timeout work for asks just as for rings.
            RingingActor = host;
            RingingUntil = UnityEngine.Time.unscaledTime + RingSeconds;
            ModLog.Calls("Asked the host (" + NameOf(host) + ") for a call.");
            StatusOverlay.ShowNotice(Core.L.F("Asked {0} for a call…", NameOf(host)), 4f);
            Hub.Notify();
        }

        /// <summary>
        /// With no id, the call the host itself is on is ended; clients can never end a call for
        /// everyone.
        /// </summary>
        internal static void EndForAll(int callId = 0)
        {
            var call = callId != 0 ? ById(callId) : CallOf(LocalActor);
            if (Hosting && call != null) End(call, Core.L.N("ended by the host"));
        }

        internal static void Drop(int actor)
        {
            var call = CallOf(actor);
            if (!Hosting || call == null) return;
            // Sent before HostLeave, so the member sees this reason; HostLeave's own c.end with an
            // empty reason arrives after their CallId is cleared and is ignored.
            Hub.Send(new[] { actor }, "c.end", call.Id, Core.L.N("The host took you off the call."));
            HostLeave(actor, "taken off");
        }

        /// <summary>
        /// Gathers every moderator in the room with the host into a new team call, pulling each of
        /// them off any call they are on first.
        /// </summary>
        internal static bool StartTeamCall(out string message)
        {
            message = null;
            if (!Hosting) return false;
            var mods = PhotonNetwork.PlayerListOthers.Where(p => Hub.IsModerator(p.ActorNumber)).Select(p => p.ActorNumber).ToList();
            if (mods.Count == 0) { message = "No moderators here right now."; return false; }
            foreach (var actor in mods.Concat(new[] { LocalActor }).ToList())
                if (CallOf(actor) != null) HostLeave(actor, "moved to the team call");
            // By this point people may already have been taken off their calls even though the
            // team call then fails.
            if (_calls.Count >= MostCalls) { message = "Too many calls at once."; return false; }
            var members = new List<int> { LocalActor };
            members.AddRange(mods);
            Start(members, LocalActor, true);
            message = "Team call started with " + mods.Count + " moderator" + (mods.Count == 1 ? "" : "s") + ".";
            return true;
        }

        /// <summary>
        /// Host-side checks for a ring; the first matching rule wins, and a refusal goes back to
        /// the caller through Tell, which also ends their ringing state.
        /// </summary>
        private static void HostRing(Photon.Realtime.Player from, int to, bool into, int request = 0)
        {
            int caller = from.ActorNumber;
            var target = PhotonNetwork.CurrentRoom?.GetPlayer(to, false);
            bool local = from.IsLocal;
            float now = UnityEngine.Time.unscaledTime;
            string refusal = null;

            // The host's own rings skip the moderator and Calls-capability check; everyone else
            // needs both.
            if (!local && (!Hub.IsModerator(caller) || (Hub.CapsOf(caller) & Caps.Calls) == 0))
                refusal = Core.L.N("Only the host and moderators with Calls can ring people.");
            else if (target == null || to == caller)
                refusal = Core.L.N("That player isn't here.");
            else if (!target.IsMasterClient && !Hub.SpeaksModeration(to))
                refusal = Core.L.NF("{0} needs LateJoinPlus 1.1.0 or later for calls.", Guard.Guard.Trim(target.NickName));
            else if (CallOf(to) != null)
                refusal = Core.L.NF("{0} is already on a call.", Guard.Guard.Trim(target.NickName));
            else if (into && CallOf(caller) == null)
                refusal = Core.L.N("You're not on a call to bring them into.");
            else if (!into && CallOf(caller) == null && _calls.Count >= MostCalls)
                refusal = Core.L.NF("There are already {0} calls going; try again when one ends.", MostCalls);
            else if (!local && !into && Cooldowns.TryGetValue(caller, out var ready) && now < ready)
                refusal = Core.L.NF("You can start another call in {0}.", Clock(ready - now));
            else if (PairCooldown.TryGetValue((caller, to), out var pairReady) && now < pairReady)
                refusal = Core.L.NF("{0} didn't answer; you can ring them again in {1}.", Guard.Guard.Trim(target.NickName), Clock(pairReady - now));
            else if (Rings.Any(r => r.To == to) || (target.IsLocal && Incoming != null))
                refusal = Core.L.NF("{0} is already being rung.", Guard.Guard.Trim(target.NickName));

            if (refusal != null)
            {
                ModLog.Calls("Ring from " + Guard.Guard.Trim(from.NickName) + " to " + NameOf(to) + " refused: " + refusal);
                Tell(from, refusal);
                return;
            }

            // Only a remote caller's new call gets the configured limit. Example: CallMaxMinutes
            // 10 gives 600 seconds; rings from the host or into an existing call get 0, meaning no
            // limit.
            int limit = !local && !into && Core.ModConfig.CallMaxMinutes.Value > 0 ? Core.ModConfig.CallMaxMinutes.Value * 60 : 0;
            // Ring ids and call ids come from the same counter, so they never repeat within a
            // session.
            var ring = new Ring { Id = _nextId++, Request = request, From = caller, To = to, Into = into, LimitSeconds = limit, Expires = now + RingSeconds };
            Rings.Add(ring);
            ModLog.Calls(Guard.Guard.Trim(from.NickName) + " rings " + Guard.Guard.Trim(target.NickName) + (into ? " (into their call)" : "")
                + (limit > 0 ? ", limit " + (limit / 60) + " min" : "") + ".");
            // When the host is the target, no message is sent: Incoming is set directly, so the
            // host answers it through Answer.
            if (target.IsLocal)
            {
                Incoming = ring;
                CallOverlay.RingStarted();
                Hub.Notify();
                return;
            }
            Hub.Send(new[] { to }, "c.ring", ring.Id, caller, into, limit);
        }

        private static void HostAnswer(Photon.Realtime.Player by, int ringId, bool accept)
        {
            // The ring must be addressed to whoever answers, so nobody can answer a ring meant for
            // someone else.
            var ring = Rings.FirstOrDefault(r => r.Id == ringId && r.To == by.ActorNumber);
            // Nothing here means the ring already expired, was cancelled, or was removed when
            // someone left.
            if (ring == null) return;  // expired or superseded
            Rings.Remove(ring);
            var from = PhotonNetwork.CurrentRoom?.GetPlayer(ring.From, false);
            ModLog.Calls(Guard.Guard.Trim(by.NickName) + (accept ? " answered " : " declined ") + NameOf(ring.From) + ".");

            if (!accept)
            {
                // Declining stops that caller from ringing the same person again for
                // DeclineCooldown seconds.
                PairCooldown[(ring.From, ring.To)] = UnityEngine.Time.unscaledTime + DeclineCooldown;
                if (from != null) { Tell(from, Core.L.NF("{0} declined.", NameFor(from, ring.To))); RingDone(from); }
                return;
            }
            if (from == null)
            {
                Tell(by, Core.L.N("They left before you answered."));
                return;
            }
            // The caller's ring is finished from here on, whether the checks below end in a call
            // or not.
            RingDone(from);
            if (CallOf(ring.To) != null)
            {
                Tell(from, Core.L.NF("{0} is on another call now.", NameFor(from, ring.To)));
                return;
            }
            // If the caller is on a call now, the answerer joins it, even when the ring was not
            // marked Into.
            var call = CallOf(ring.From);
            // Team calls take only moderators and the host; the answer is turned down even though
            // the ring itself was accepted.
            if (call != null && call.Team && ring.To != LocalActor && !Hub.IsModerator(ring.To))
            {
                Tell(by, Core.L.N("That call is now a moderators' call."));
                Tell(from, Core.L.NF("{0} can't join the team call.", NameFor(from, ring.To)));
                return;
            }
            if (call != null)
            {
                call.Members.Add(ring.To);
                // Recording the request lets a later cancel from the caller take this answerer
                // back off the call.
                call.Requests[ring.From] = (ring.Request, ring.To);
                Rekey(call, Core.L.N("joined"));
                CallHistory(call, ring.To, "joined (brought in by " + Guard.Guard.Trim(from.NickName) + ")");
                return;
            }
            if (_calls.Count >= MostCalls)
            {
                Tell(by, Core.L.N("Too many calls at once; try again soon."));
                Tell(from, Core.L.N("Too many calls at once; try again soon."));
                return;
            }
            // A new call records the caller as its own target, so cancelling that request
            // afterwards removes the caller, and with two members the call ends.
            Start(new List<int> { ring.From, ring.To }, ring.From, false, ring.LimitSeconds, ring.Request != 0)
                .Requests[ring.From] = (ring.Request, ring.From);
        }

        /// <summary>
        /// Host-side checks for a player asking the host for a call; an accepted ask becomes the
        /// host's Incoming ring rather than an entry in Rings.
        /// </summary>
        private static void HostAsk(Photon.Realtime.Player from, int request = 0)
        {
            int a = from.ActorNumber;
            string who = Guard.Guard.Trim(from.NickName);
            string refusal = null;

            if (!Core.ModConfig.AllowCallRequests.Value)
                refusal = Core.L.N("The host isn't taking call requests.");
            else if (CallOf(a) != null)
                refusal = Core.L.N("You're already on a call.");
            else if (CallOf(LocalActor) == null && _calls.Count >= MostCalls)
                refusal = Core.L.N("Too many calls at once; try again later.");
            else if (Incoming != null)  // somebody else is being rung right now
                refusal = Core.L.N("The host is answering someone else; try again in a moment.");
            else if (AskCooldown.TryGetValue(a, out var ready) && UnityEngine.Time.unscaledTime < ready)
                refusal = Core.L.NF("You can ask again in {0}.", Clock(ready - UnityEngine.Time.unscaledTime));

            if (refusal != null)
            {
                ModLog.Calls(who + " asked for a call; refused: " + refusal);
                Tell(from, refusal);
                // A refused asker also gets c.rung, so their waiting state clears even if the note
                // arrives later.
                RingDone(from);
                return;
            }
            // Asks get no time limit and are not added to Rings, so Tick expires them through
            // Incoming instead.
            Incoming = new Ring { Id = _nextId++, Request = request, From = a, To = LocalActor, Ask = true, Expires = UnityEngine.Time.unscaledTime + RingSeconds };
            ModLog.Calls(who + " asks for a call.");
            CallOverlay.RingStarted();
            Hub.Notify();
        }

        /// <summary>
        /// Runs when the host answers an ask. If the asker has gone, there is nothing to do except
        /// tell the host.
        /// </summary>
        private static void HostAnswerAsk(Ring ring, bool accept)
        {
            var from = PhotonNetwork.CurrentRoom?.GetPlayer(ring.From, false);
            if (from == null)
            {
                StatusOverlay.ShowNotice(Core.L.T("They left."), 4f);
                return;
            }
            string who = Guard.Guard.Trim(from.NickName);
            RingDone(from);
            if (!accept)
            {
                // Declining blocks further asks from this player for AskWait seconds; an ask that
                // simply goes unanswered gets RingSeconds instead, set in Tick.
                AskCooldown[ring.From] = UnityEngine.Time.unscaledTime + AskWait;
                Tell(from, Core.L.N("The host can't take a call right now."));
                ModLog.Calls("Declined " + who + "'s call request.");
                History.Add(HistoryKind.Call, Hub.LocalName, Hub.LocalSteamId, who, Guard.Guard.SteamIdOf(ring.From), "call request declined", false);
                return;
            }
            ModLog.Calls("Accepted " + who + "'s call request.");
            if (CallOf(ring.From) != null)
            {
                Tell(from, Core.L.N("You're on another call now."));
                return;
            }
            var ours = CallOf(LocalActor);
            // If the host is already on a call, the asker joins it, which rekeys the voice group.
            if (ours != null)
            {
                ours.Members.Add(ring.From);
                ours.Requests[ring.From] = (ring.Request, ring.From);
                Rekey(ours, Core.L.NF("{0} joined", who));
                CallHistory(ours, ring.From, "joined (asked for a call)");
                return;
            }
            // A new call from an ask is always started by the host and has no time limit.
            var call = Start(new List<int> { LocalActor, ring.From }, LocalActor, false, 0, ring.Request != 0);
            call.Requests[ring.From] = (ring.Request, ring.From);
            CallHistory(call, ring.From, "asked for a call");
        }

        // The caller's ring is over, one way or another: they may ring again.
        private static void RingDone(Photon.Realtime.Player caller)
        {
            // Locally this just clears the ringing state; a remote caller is sent c.rung, which
            // does the same on their side.
            if (caller.IsLocal)
            {
                RingingActor = 0;
                Hub.Notify();
                return;
            }
            Hub.Send(new[] { caller.ActorNumber }, "c.rung");
        }

        /// <summary>
        /// Falls back to "They" once the player has left the room.
        /// </summary>
        private static string NameFor(Photon.Realtime.Player viewer, int actor)
            => Guard.Guard.Trim(PhotonNetwork.CurrentRoom?.GetPlayer(actor, false)?.NickName ?? "They");

        /// <summary>
        /// Creates and registers a host-side call, broadcasts it, and records it in history;
        /// callers must check MostCalls first, because this doesn't.
        /// </summary>
        private static HostCall Start(List<int> members, int startedBy, bool team, int limitSeconds = 0, bool requested = false)
        {
            var call = new HostCall { Id = _nextId++, Group = NewGroup(), Team = team, StartedBy = startedBy, Started = UnityEngine.Time.unscaledTime, Limit = limitSeconds };
            // Distinct keeps an actor listed twice from appearing twice in the roster.
            call.Members.AddRange(members.Distinct());
            // The host is marked as connected from the start, whether or not it is a member of the
            // call.
            call.Arrived.Add(LocalActor);
            _calls.Add(call);
            Broadcast(call);

            string names = string.Join(", ", call.Members.Select(a => Guard.Guard.Trim(PhotonNetwork.CurrentRoom?.GetPlayer(a, false)?.NickName)));
            bool onIt = call.Members.Contains(LocalActor);
            string what = requested
                ? (limitSeconds > 0 ? Core.L.NF("answered: {0} (limit {1} min)", names, limitSeconds / 60) : Core.L.NF("answered: {0}", names))
                : (limitSeconds > 0 ? Core.L.NF("started: {0} (limit {1} min)", names, limitSeconds / 60) : Core.L.NF("started: {0}", names));
            History.Add(HistoryKind.Call,
                Guard.Guard.Trim(PhotonNetwork.CurrentRoom?.GetPlayer(startedBy, false)?.NickName), Guard.Guard.SteamIdOf(startedBy),
                team ? Core.L.N("Team call") : Core.L.N("Call"), "", what, !onIt);
            if (!onIt) StatusOverlay.ShowNotice(Core.L.F("Call started: {0}.", names), 6f);
            ModLog.Calls((team ? "Team call" : "Call") + " #" + call.Id + " started: " + names
                + (limitSeconds > 0 ? " (limit " + (limitSeconds / 60) + " min)" : "")
                + (_calls.Count > 1 ? "; " + _calls.Count + " calls going" : "") + ".");
            return call;
        }

        /// <summary>
        /// Removes one member from their call on the host; the call ends once fewer than two
        /// remain, otherwise the group is rekeyed for the rest.
        /// </summary>
        private static void HostLeave(int actor, string how, bool cancelled = false)
        {
            var call = CallOf(actor);
            // Does nothing for someone who is not on a call, which makes repeated leaves harmless.
            if (call == null || !call.Members.Remove(actor)) return;
            call.Arrived.Remove(actor);
            // Entries where this actor is the requester or the target are dropped, so a later
            // cancel can't refer to someone who is already gone.
            foreach (var key in call.Requests.Where(p => p.Key == actor || p.Value.Target == actor).Select(p => p.Key).ToArray())
                call.Requests.Remove(key);

            ModLog.Calls(NameOf(actor) + " " + how + " (call #" + call.Id + ", " + call.Members.Count + " left on it).");
            if (actor != LocalActor) Hub.Send(new[] { actor }, "c.end", call.Id, "");
            else ClearLocal();

            // A cancelled leave that ends the call skips its own history line; End then records
            // the whole call as cancelled.
            if (!cancelled || call.Members.Count >= 2) CallHistory(call, actor, how);
            if (call.Members.Count < 2)
            {
                End(call, cancelled ? Core.L.N("cancelled") : Core.L.N("everyone else left"), cancelled);
                return;
            }
            // Any how other than "taken off" and "left the lobby" is worded simply as left.
            Rekey(call, how == "taken off" ? Core.L.NF("{0} taken off", NameOf(actor))
                : how == "left the lobby" ? Core.L.NF("{0} left the lobby", NameOf(actor))
                : Core.L.NF("{0} left", NameOf(actor)));
        }

        private static void End(HostCall call, string reason, bool cancelled = false)
        {
            // The Remove check means ending a call that is already gone does nothing.
            if (call == null || !_calls.Remove(call)) return;
            Hub.Send(call.Members.Where(a => a != LocalActor).ToArray(), "c.end", call.Id, Core.L.NF("The call ended ({0}).", reason));
            if (call.Members.Contains(LocalActor))
            {
                ClearLocal();
                StatusOverlay.ShowNotice(Core.L.F("The call ended ({0}).", Core.L.T(reason)), 5f);
            }
            // The starter gets a cooldown before starting another call, but not for cancelled
            // calls or calls the host started. Example: CallWaitMinutes 5 gives 300 seconds, both
            // stored here and sent in c.wait.
            if (!cancelled && call.StartedBy != LocalActor && Core.ModConfig.CallWaitMinutes.Value > 0)
            {
                Cooldowns[call.StartedBy] = UnityEngine.Time.unscaledTime + Core.ModConfig.CallWaitMinutes.Value * 60f;
                Hub.Send(new[] { call.StartedBy }, "c.wait", Core.ModConfig.CallWaitMinutes.Value * 60);
            }
            bool onIt = call.Members.Contains(LocalActor);
            History.Add(HistoryKind.Call, "", "", call.Team ? Core.L.N("Team call") : Core.L.N("Call"), "",
                cancelled ? Core.L.N("cancelled") : Core.L.NF("ended after {0} ({1})", Clock(UnityEngine.Time.unscaledTime - call.Started), reason), !onIt);
            ModLog.Calls("Call #" + call.Id + " ended after " + Clock(UnityEngine.Time.unscaledTime - call.Started) + " (" + reason + ").");
            Hub.Notify();
        }

        private static void CallHistory(HostCall call, int actor, string what)
        {
            if (call == null) return;
            // A line counts as involving the host if the host is on the call or is the actor it is
            // about.
            bool involved = call.Members.Contains(LocalActor) || actor == LocalActor;
            History.Add(HistoryKind.Call, "", "",
                Guard.Guard.Trim(PhotonNetwork.CurrentRoom?.GetPlayer(actor, false)?.NickName ?? NameOf(actor)), Guard.Guard.SteamIdOf(actor),
                what, !involved);
        }

        // A fresh private voice group, so whoever left can't keep listening.
        private static void Rekey(HostCall call, string why)
        {
            // The new group comes from NewGroup, which can't return a group any call is using, and
            // the call's old group is still listed, so the group always changes.
            if (call == null) return;
            call.Group = NewGroup();
            ModLog.Calls("New private voice group for call #" + call.Id + " (" + why + "), so whoever left can't listen in.");
            // Arrival is reset to the host alone, so each member has to report c.joined again for
            // the new group.
            call.Arrived.Clear();
            call.Arrived.Add(LocalActor);
            Broadcast(call, why);
        }

        /// <summary>
        /// Draws random bytes until one is at least 10 and not used by any current call, so the
        /// result lies in 10 to 255.
        /// </summary>
        private static byte NewGroup()
        {
            var buffer = new byte[1];
            using (var rng = RandomNumberGenerator.Create())
            {
                while (true)
                {
                    rng.GetBytes(buffer);
                    if (buffer[0] >= 10 && !_calls.Any(c => c.Group == buffer[0])) break;
                }
            }
            return buffer[0];
        }

        private static void Broadcast(HostCall c, string news = "")
        {
            if (c == null) return;
            // Computed the same way as in HostCalls, so clients get the time left at the moment of
            // sending.
            int secondsLeft = c.Limit > 0f ? Mathf.Max(0, Mathf.CeilToInt(c.Started + c.Limit - UnityEngine.Time.unscaledTime)) : 0;
            int[] members = c.Members.ToArray();
            int[] arrived = c.Arrived.ToArray();
            // The host gets no network copy of c.state; it applies the state directly below.
            Hub.Send(members.Where(a => a != LocalActor).ToArray(), "c.state",
                c.Id, (int)c.Group, members, arrived, c.Team, c.StartedBy, secondsLeft, news ?? "");
            if (members.Contains(LocalActor)) ApplyState(c.Id, c.Group, members, arrived, c.Team, c.StartedBy, secondsLeft, news);
            else if (CallId == c.Id) ClearLocal();
            Hub.Notify();
        }

        /// <summary>
        /// Delivers a host-side message to a player; both paths also end that player's ringing
        /// state, so every refusal or outcome frees the caller to ring again.
        /// </summary>
        private static void Tell(Photon.Realtime.Player p, string text)
        {
            if (p == null) return;
            if (p.IsLocal)
            {
                StatusOverlay.ShowNotice(Core.L.Remote(text), 5f);
                RingingActor = 0;
                Hub.Notify();
                return;
            }
            Hub.Send(new[] { p.ActorNumber }, "c.note", text);
        }

        /// <summary>
        /// Rounds up to whole seconds and clamps at zero. Example: 75.2 becomes 76, shown as
        /// "1:16"; negative values show "0:00".
        /// </summary>
        internal static string Clock(float seconds)
        {
            int s = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        internal static void Tick()
        {
            CallVoice.Tick();
            PlayerVolume.Tick();
            CallOverlay.Keys();
            float now = UnityEngine.Time.unscaledTime;

            // A ring or ask aimed at us that nobody answered in time is logged as missed.
            if (Incoming != null && now >= Incoming.Expires)
            {
                var r = Incoming;
                Incoming = null;
                CallPhone.NoteMissed(r.From, NameOf(r.From), r.Ask);
                if (r.Ask)
                {
                    ModLog.Calls("Didn't answer " + NameOf(r.From) + "'s call request in 30 s.");
                    StatusOverlay.ShowNotice(Core.L.F("Missed a call request from {0}.", NameOf(r.From)), 6f);
                    var from = PhotonNetwork.CurrentRoom?.GetPlayer(r.From, false);
                    // Only the host can act on a missed ask, so the asker's cooldown and reply
                    // happen only while hosting.
                    if (from != null && Hosting)
                    {
                        AskCooldown[r.From] = now + RingSeconds;
                        Tell(from, Core.L.N("The host didn't answer."));
                        RingDone(from);
                    }
                }
                else
                {
                    ModLog.Calls("Missed the call from " + NameOf(r.From) + " (no answer in 30 s).");
                    StatusOverlay.ShowNotice(Core.L.F("Missed call from {0}.", NameOf(r.From)), 6f);
                }
                Hub.Notify();
            }

            // Clears an outgoing ring whose answer never came back.
            if (RingingActor != 0 && now >= RingingUntil)
            {
                RingingActor = 0;
                Hub.Notify();
            }

            // Everything below runs only on the host.
            if (!Hosting) return;

            // The expired rings are copied with ToList, because Rings is changed inside the loop.
            foreach (var ring in Rings.Where(r => now >= r.Expires).ToList())
            {
                Rings.Remove(ring);
                ModLog.Calls(NameOf(ring.To) + " didn't answer " + NameOf(ring.From) + ".");
                // An unanswered ring gets the same pair cooldown as a declined one.
                PairCooldown[(ring.From, ring.To)] = now + DeclineCooldown;
                Tell(PhotonNetwork.CurrentRoom?.GetPlayer(ring.From, false), Core.L.NF("{0} didn't answer.", NameFor(null, ring.To)));
                if (ring.To != LocalActor) Hub.Send(new[] { ring.To }, "c.ringend", ring.Id);
            }

            // Calls are copied with ToList first, because End removes from _calls.
            foreach (var call in _calls.Where(c => c.Limit > 0f && now >= c.Started + c.Limit).ToList())
                End(call, Core.L.N("time limit"));
        }

        /// <summary>
        /// Cleanup when a player leaves the room, run on every client; the host also removes them
        /// from its rings and calls.
        /// </summary>
        internal static void OnPlayerLeft(int actor)
        {
            if (Hosting)
            {
                // Rings this player made are ended at their targets; a target that is the host is
                // covered by the Incoming check below.
                foreach (var ring in Rings.Where(r => r.From == actor && r.To != LocalActor))
                    Hub.Send(new[] { ring.To }, "c.ringend", ring.Id);
                Rings.RemoveAll(r => r.From == actor || r.To == actor);
                if (CallOf(actor) != null) HostLeave(actor, "left the lobby");
            }
            // Covers both roles: a ring or ask from the leaver, and a ring we made to them.
            if (Incoming != null && Incoming.From == actor) Incoming = null;
            if (RingingActor == actor) RingingActor = 0;
        }

        // Our voice is connected to the call's group.
        internal static void Joined(int callId)
        {
            // The host marks its own arrival. HashSet.Add returns false if it was already marked,
            // so nothing is broadcast a second time.
            if (Hosting)
            {
                var call = ById(callId);
                if (call != null && call.Arrived.Add(LocalActor)) Broadcast(call);
            }
            else Hub.SendToHost("c.joined", callId);
        }

        // --- wire ----------------------------------------------------------

        private static int Int(object[] a, int i) => i < a.Length && a[i] is int v ? v : 0;
        /// <summary>
        /// Reads an argument, returning 0, false or "" when it is missing or has the wrong type.
        /// </summary>
        private static bool Bool(object[] a, int i) => i < a.Length && a[i] is bool v && v;
        private static string Str(object[] a, int i) => i >= a.Length ? "" : a[i] as string ?? "";

        /// <summary>
        /// Host-side handler for verbs that players send; unknown verbs fall through and are
        /// ignored.
        /// </summary>
        internal static void FromPlayer(Photon.Realtime.Player sender, string verb, object[] a)
        {
            switch (verb)
            {
                case "c.ring":
                    HostRing(sender, Int(a, 0), Bool(a, 1), Int(a, 2));
                    return;
                case "c.ask":
                    HostAsk(sender, Int(a, 0));
                    return;
                case "c.cancel":
                    HostCancel(sender, Int(a, 0));
                    return;
                case "c.answer":
                    HostAnswer(sender, Int(a, 0), Bool(a, 1));
                    return;
                case "c.leave":
                    HostLeave(sender.ActorNumber, "left");
                    return;
                case "c.joined":
                    var call = ById(Int(a, 0));
                    // Arrival counts only for members of that call, and only the first time, so
                    // repeats cause no broadcast.
                    if (call != null && call.Members.Contains(sender.ActorNumber) && call.Arrived.Add(sender.ActorNumber))
                    {
                        ModLog.Calls(Guard.Guard.Trim(sender.NickName) + " is connected to call #" + call.Id + ".");
                        Broadcast(call);
                    }
                    return;
            }
        }

        /// <summary>
        /// Handles verbs arriving from the host, including ones the host feeds in directly; it ends
        /// with Notify for every verb, even ignored ones.
        /// </summary>
        internal static void FromHost(string verb, object[] a)
        {
            switch (verb)
            {
                case "c.ring":
                {
                    // Rings from the host carry no request id, so Request stays 0 here; cancels
                    // use the id kept in _outgoingRequest instead.
                    var ring = new Ring { Id = Int(a, 0), From = Int(a, 1), To = LocalActor, Into = Bool(a, 2), LimitSeconds = Int(a, 3), Expires = UnityEngine.Time.unscaledTime + RingSeconds };
                    Incoming = ring;
                    CallOverlay.RingStarted();
                    ModLog.Calls(NameOf(ring.From) + " is ringing us (" + (ring.Into ? "to join their call" : "a call")
                        + (ring.LimitSeconds > 0 ? ", limit " + (ring.LimitSeconds / 60) + " min" : "") + ").");
                    break;
                }
                case "c.ringend":
                    // A ringend that doesn't match the pending ring is ignored, since it belongs
                    // to a ring already handled.
                    if (Incoming == null || Incoming.Id != Int(a, 0)) break;
                    StatusOverlay.ShowNotice(Core.L.F("Missed call from {0}.", NameOf(Incoming.From)), 6f);
                    if (PhotonNetwork.CurrentRoom?.GetPlayer(Incoming.From, false) != null)
                        CallPhone.NoteMissed(Incoming.From, NameOf(Incoming.From), Incoming.Ask);
                    Incoming = null;
                    break;
                case "c.rung":
                    RingingActor = 0;
                    break;
                case "c.state":
                {
                    // A missing or malformed roster becomes an empty array rather than null.
                    int[] members = a.Length > 2 ? a[2] as int[] ?? new int[0] : new int[0];
                    int[] arrived = a.Length > 3 ? a[3] as int[] ?? new int[0] : new int[0];
                    ApplyState(Int(a, 0), (byte)Int(a, 1), members, arrived, Bool(a, 4), Int(a, 5), Int(a, 6), Str(a, 7));
                    break;
                }
                case "c.end":
                {
                    // A c.end for any call other than our current one is ignored.
                    if (CallId == 0 || CallId != Int(a, 0)) break;
                    string why = Str(a, 1);
                    ModLog.Calls("Off call #" + CallId + ": " + (why.Length > 0 ? why : "we left") + ".");
                    ClearLocal();
                    StatusOverlay.ShowNotice(why.Length > 0 ? Core.L.Remote(why) : Core.L.T("You left the call."), 5f);
                    break;
                }
                case "c.note":
                    StatusOverlay.ShowNotice(Core.L.Remote(Str(a, 0)), 6f);
                    RingingActor = 0;
                    break;
                case "c.wait":
                    MyCooldownUntil = UnityEngine.Time.unscaledTime + Int(a, 0);
                    break;
            }
            Hub.Notify();
        }

        /// <summary>
        /// Replaces the local mirror with the host's state; a new call id gets the joining notice,
        /// while an update to the same call only shows its news text.
        /// </summary>
        private static void ApplyState(int id, byte group, int[] members, int[] arrived, bool team, int startedBy, int secondsLeft, string news)
        {
            bool fresh = CallId != id;
            CallId = id;
            Group = group;
            Members.Clear();
            Members.AddRange(members);
            Arrived.Clear();
            foreach (var actor in arrived) Arrived.Add(actor);
            Team = team;
            StartedBy = startedBy;
            // The host's remaining seconds are turned into a local deadline; 0 means no limit.
            EndsAt = secondsLeft > 0 ? UnityEngine.Time.unscaledTime + secondsLeft : 0f;

            if (fresh)
            {
                string others = string.Join(", ", Members.Where(m => m != LocalActor).Select(NameOf));
                StatusOverlay.ShowNotice((team ? Core.L.F("Team call with {0}.", others) : Core.L.F("On a call with {0}.", others))
                    + " " + Core.L.F("{0} to leave.", KeyName(Core.ModConfig.CallLeaveKey.Value)), 6f);
                ModLog.Calls((team ? "Team call" : "On call") + " #" + id + " with " + others
                    + (secondsLeft > 0 ? ", " + (secondsLeft / 60) + " min limit" : "") + ".");
                return;
            }
            if (!string.IsNullOrEmpty(news))
                StatusOverlay.ShowNotice(Core.L.F("Call: {0}.", Core.L.Remote(news)), 4f);
        }

        /// <summary>
        /// Formats a key binding for notices, shown in brackets, or "(no key)" when unbound.
        /// </summary>
        internal static string KeyName(KeyCode key) => key != KeyCode.None ? "[" + key + "]" : "(no key)";

        /// <summary>
        /// Local mirror of the current call's roster, filled by ApplyState and emptied by
        /// ClearLocal.
        /// </summary>
        internal static List<int> Members { get; } = new List<int>();
        internal static HashSet<int> Arrived { get; } = new HashSet<int>();

        /// <summary>
        /// Host-side list of every call in progress; it stays empty on clients.
        /// </summary>
        private static readonly List<HostCall> _calls = new List<HostCall>();
        /// <summary>
        /// Shared id counter for rings and calls; Reset doesn't touch it, so ids keep climbing
        /// across sessions.
        /// </summary>
        private static int _nextId = 1;
        private static readonly List<Ring> Rings = new List<Ring>();

        /// <summary>
        /// Per-starter times before which they may not start another call; the host itself is
        /// exempt.
        /// </summary>
        private static readonly Dictionary<int, float> Cooldowns = new Dictionary<int, float>();   // caller -> ready at
        /// <summary>
        /// Keyed by (caller, target); set when a ring is declined or goes unanswered, and Forget
        /// removes it when either player leaves.
        /// </summary>
        private static readonly Dictionary<(int, int), float> PairCooldown = new Dictionary<(int, int), float>();
        /// <summary>
        /// Per-asker times before which another ask is refused.
        /// </summary>
        private static readonly Dictionary<int, float> AskCooldown = new Dictionary<int, float>();

        /// <summary>
        /// One pending ring or ask. Rings to other players live in the host's Rings list; the one
        /// aimed at this client is held in Incoming.
        /// </summary>
        internal sealed class Ring
        {
            internal int Id;
            internal int From;
            internal int To;
            internal bool Into;         // ringing them into the caller's current call
            internal int LimitSeconds;  // 0 = no limit
            internal float Expires;
            internal bool Ask;          // a request to the host rather than a ring
            internal int Request;       // caller-assigned; what a cancel names
        }

        /// <summary>
        /// The host's full record of one call, including who is connected to its current voice
        /// group.
        /// </summary>
        private sealed class HostCall
        {
            internal int Id;
            internal byte Group;
            internal bool Team;
            internal int StartedBy;
            internal float Started;
            /// <summary>
            /// Seconds, measured from Started; Tick ends the call once that much time has passed.
            /// </summary>
            internal float Limit;       // host enforces a per-call limit; 0 = none
            internal readonly List<int> Members = new List<int>();
            internal readonly HashSet<int> Arrived = new HashSet<int>();
            // requester -> the request and who it brought onto the call
            internal readonly Dictionary<int, (int Request, int Target)> Requests = new Dictionary<int, (int Request, int Target)>();
        }
    }
}
