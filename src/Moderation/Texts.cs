using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    // Phone texting. Messages are text strings, at most 120 characters, sent
    // over the existing Hub "t.*" events.
    //
    // Design points (all defensive):
    //   * Capability handshake: a text only goes to someone who announced the
    //     texting feature, and only when the host allows it.
    //   * Every path through the host re-checks the setting, the mute list,
    //     and the rate limit. We never trust the client.
    //   * Threads are keyed by SteamID when we have one (survives rejoin),
    //     falling back to the actor number while the player is in the lobby.
    //   * Optional local storage: the "Keep Texts" setting keeps a player's
    //     threads between launches.
    internal static class Texts
    {
        internal const int MaxLength = 120;
        internal const int Feature = 2;

        /// <summary>
        /// Minimum spacing for texts, used by Allow alongside the per-minute cap.
        /// </summary>
        private const float Gap = 1.5f;        // seconds between messages
        private const int PerMinute = 20;      // per peer
        /// <summary>
        /// Checked over a one-second window in AckAllowed.
        /// </summary>
        private const int AcksPerSecond = 6;   // read receipts per receiver

        // Quick phrases: fixed list both sides index into by number. A fixed
        // list also means a hostile client can't smuggle arbitrary strings
        // through it.
        //
        // Each entry is displayed through the mod's own translation table, so
        // a quick phrase is the one message whose wording can follow the
        // receiver's language. Typed text is the sender's own and is always
        // sent verbatim.
        internal static readonly string[] Quick =
        {
            L.N("On my way"), L.N("Need help!"), L.N("At the truck"),
            L.N("Found something good"), L.N("Watch out!"),
            L.N("Where are you?"), L.N("OK"), L.N("Thanks!")
        };

        // Per-peer rate limiting for read receipts (host side).
        private static readonly Dictionary<int, List<float>> AckTimes = new Dictionary<int, List<float>>();

        internal sealed class Message
        {
            internal bool Mine;
            internal bool Failed;
            internal string Text;      // typed text when Quick < 0
            /// <summary>
            /// Shown falls back to Text when the index is outside the Quick list.
            /// </summary>
            internal int Quick = -1;   // quick-phrase index, or -1 for typed text
            internal long At;
            // Identity and read state. Kept messages carry Id 0, which simply
            // never gets a receipt or a badge.
            internal int Id;            // per-conversation id, senders own space
            /// <summary>
            /// Receipts compare Status values by order, so enum order matters.
            /// </summary>
            internal Delivery Status;   // outgoing messages only
            internal long ReadAt;
            internal bool ReadSent;     // we sent a read receipt for this one
            // What gets shown: the translated phrase, or the text as typed.
            internal string Shown =>
                Quick >= 0 && Quick < Texts.Quick.Length
                    ? L.T(Texts.Quick[Quick]) : Text ?? "";
        }

        // Plain states only progress forward; a late ack for an older state is
        // simply ignored so the badge never slides backwards.
        internal enum Delivery { None, Sent, Delivered, Read }

        internal sealed class Thread
        {
            internal string Key;
            /// <summary>
            /// Also 0 for threads loaded from the file.
            /// </summary>
            internal int Actor;   // 0 while they're not in the room
            internal string Name;
            internal readonly List<Message> Messages = new List<Message>();
            internal int Unread;
        }

        internal static readonly List<Thread> Threads = new List<Thread>();

        // Whether the host allows texting, as last told by the host.
        internal static bool HostAllows { get; private set; }
        // Who the host says can get texts, used while this client isn't the
        // master client.
        private static readonly HashSet<int> Reachable = new HashSet<int>();
        // Who the host can reach, used when this client is the master client.
        // Can include ourselves, so it isn't exactly the same as "reachable".
        private static readonly HashSet<int> HostReachable = new HashSet<int>();
        // Keys of players the host stopped texting.
        private static readonly HashSet<string> Muted = new HashSet<string>();

        internal static int Unread => Threads.Sum(t => t.Unread);

        // Rate limit, per sending peer (host side).
        private static readonly Dictionary<int, List<float>> Sent = new Dictionary<int, List<float>>();
        // Rate limit for what we send ourselves.
        private static readonly List<float> LocalSent = new List<float>();

        private static bool Hosting =>
            PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
        /// <summary>
        /// 0 when there is no local player. The code treats actor 0 as nobody.
        /// </summary>
        private static int LocalActor => PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;

        // People we can usefully text right now: in the room and reachable.
        internal static List<Player> Contacts()
        {
            List<Player> shown = new List<Player>();
            // When hosting, the setting decides. Otherwise the last value the host sent decides.
            if (!PhotonNetwork.InRoom || !(Hosting ? ModConfig.AllowTexts.Value : HostAllows)) return shown;
            foreach (Player p in PhotonNetwork.PlayerList)
                if (p != null && !p.IsLocal && CanReach(p.ActorNumber)) shown.Add(p);
            return shown;
        }

        // True when that actor has announced texting and the host allows it.
        internal static bool CanReach(int actor) =>
            Hosting ? HostReachable.Contains(actor) : Reachable.Contains(actor);

        // True when the lobby host has stopped this actor texting.
        internal static bool IsMuted(int actor) =>
            Hosting ? Muted.Contains(KeyOf(actor)) : MutedActors.Contains(actor);

        private static string KeyOf(int actor)
        {
            string id = Guard.Guard.SteamIdOf(actor);
            // "actor:" keys never reach the file, because Save and Load both require a SteamID
            // key.
            return Guard.Guard.IsSteamId(id) ? id : "actor:" + actor;
        }

        private static string NameOf(int actor) =>
            Guard.Guard.SafeName(PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName, actor);

        // ----- finding / creating threads -------------------------------

        // Match a thread by SteamID first, then by the player's current actor
        // number. The actor fallback covers a record created before we knew
        // the player's SteamID, which would otherwise fork into two threads.
        internal static Thread FindThread(IEnumerable<Thread> threads, string key, int actor) =>
            threads.FirstOrDefault(x => x.Key == key)
            ?? threads.FirstOrDefault(x => actor > 0 && x.Actor == actor);

        internal static Thread ThreadWith(int actor, bool make = false)
        {
            Load();
            string key = KeyOf(actor);
            Thread t = FindThread(Threads, key, actor);
            // New threads go to the front, because the list is kept newest-first. Send and Receive
            // also move threads to the front.
            if (t == null && make) { t = new Thread { Key = key, Actor = actor, Name = NameOf(actor) }; Threads.Insert(0, t); }
            // Keep an existing thread fresh and merge an actor-keyed one the
            // first time we learn their SteamID.
            Player p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            // Refreshing the key here replaces an "actor:" key with the SteamID once known, so the
            // thread is kept under one key.
            if (t != null && p != null)
            { t.Actor = actor; t.Key = key; t.Name = Guard.Guard.SafeName(p.NickName, actor); }
            return t;
        }

        // ----- sending -------------------------------------------------

        // Send to one actor. Returns false and sets why when we refuse locally
        // (so the UI can say so instead of silently failing).
        internal static bool Send(int to, string text, int quick, out string why)
        {
            why = null;
            // A quick phrase always travels with empty text, and typed text is ignored for it.
            text = quick >= 0 ? "" : Notes.Clean(text ?? "", MaxLength);
            if (quick < 0 && text.Length == 0) return false;
            if (quick >= Quick.Length) return false;
            if (!CanReach(to)) { why = L.T("They can't get texts right now."); return false; }
            if (!Allow(LocalSent)) { why = L.T("Slow down: wait a moment before the next text."); return false; }
            Thread t = ThreadWith(to, true);
            // Ids start at 1, so outgoing messages carry an id that receipts can quote. The
            // counter isn't reset by Reset.
            int id = ++_nextId;
            // The message is shown as Sent before the host checks it. A refusal later flips Failed
            // through MarkFailed.
            t.Messages.Add(new Message { Mine = true, Text = text, Quick = quick, At = Store.Now, Id = id, Status = Delivery.Sent });
            Trim(t); Threads.Remove(t); Threads.Insert(0, t);
            // Host texts go through the same HostPass checks as everyone else's, after the local
            // bucket has already been charged.
            if (Hosting) HostPass(PhotonNetwork.LocalPlayer, to, text, quick, id);
            else Hub.SendToHost("t.send", to, text, quick, id);
            Save();
            return true;
        }

        // ----- host side: inbound events ---------------------------------

        internal static void FromPlayer(Player sender, string verb, object[] a)
        {
            if (!Hosting || sender == null) return;
            if (verb == "t.send")
            {
                // A missing or wrong-typed argument falls back to a default. A target of 0 is
                // refused as unreachable, and an id of 0 gets no receipts.
                int to = a.Length > 0 && a[0] is int t1 ? t1 : 0;
                string text = a.Length > 1 ? a[1] as string ?? "" : "";
                int quick = a.Length > 2 && a[2] is int q1 ? q1 : -1;
                int id = a.Length > 3 && a[3] is int i1 ? i1 : 0;
                HostPass(sender, to, text, quick, id);
            }
            else if (verb == "t.ack")
            {
                int by = a.Length > 0 && a[0] is int b1 ? b1 : 0;
                int id = a.Length > 1 && a[1] is int i2 ? i2 : 0;
                int kind = a.Length > 2 && a[2] is int k1 ? k1 : 0;
                HostAck(sender, by, id, kind);
            }
            else if (verb == "t.mute")
            {
                int actor = a.Length > 0 && a[0] is int a1 ? a1 : 0;
                bool mute = a.Length > 1 && a[1] is bool b && b;
                HostMute(sender, actor, mute);
            }
        }

        private static void HostPass(Player from, int to, string text, int quick, int id)
        {
            int fromActor = from.ActorNumber;
            string refuse = null;
            if (!ModConfig.AllowTexts.Value) refuse = L.N("Texting is off in this lobby.");
            else if (Muted.Contains(KeyOf(fromActor))) refuse = L.N("You can't send texts in this lobby.");
            else if (to == fromActor || PhotonNetwork.CurrentRoom?.GetPlayer(to) == null
                     || !HostReachable.Contains(to)) refuse = L.N("They can't get texts right now.");
            else if (!Allow(fromActor)) refuse = L.N("Slow down: wait a moment before the next text.");
            // Refusals go back to the sender together with the target. The sender can then mark
            // its last message to that target as failed.
            if (refuse != null) { Tell(from, refuse, to); return; }
            // A bad phrase index or empty text is dropped without a reply, because the refusal
            // checks have already passed.
            if (quick >= Quick.Length || quick < -1) return;
            // The host cleans the text again rather than relying on the sender's Clean.
            text = quick >= 0 ? "" : Notes.Clean(text ?? "", MaxLength);
            if (quick < 0 && text.Length == 0) return;

            // The host's own copy is delivered directly instead of sending an event to itself.
            if (to == LocalActor) Receive(fromActor, text, quick, id);
            else Hub.Send(new[] { to }, "t.msg", fromActor, text, quick, id);
        }

        // A read receipt moving through the host: same re-checks as a message,
        // except it is only ever honest grow-only state: kind is Delivered (1)
        // or Read (2), and the receiver clamps it to its own ladder. An unknown
        // kind is dropped without fuss.
        private static void HostAck(Player from, int to, int id, int kind)
        {
            int fromActor = from.ActorNumber;
            if (!ModConfig.AllowTexts.Value || id <= 0) return;
            if (kind != 1 && kind != 2) return;
            if (to == fromActor || to == 0) return;
            // A receipt addressed to the host is always deliverable. Other targets must still be
            // in the room and reachable.
            bool receiptReachable = to == LocalActor
                || (PhotonNetwork.CurrentRoom?.GetPlayer(to) != null && HostReachable.Contains(to));
            if (!receiptReachable || (fromActor != LocalActor && !HostReachable.Contains(fromActor))) return;
            // The host's own receipts skip both the reach check and the rate check.
            if (fromActor != LocalActor && !AckAllowed(fromActor)) return;
            if (to == LocalActor) Acked(fromActor, id, kind);
            else Hub.Send(new[] { to }, "t.ack", fromActor, id, kind);
        }

        // Read receipts are rate-limited per sending actor, a tighter, separate
        // bucket from texts: scrolling a long thread can produce a legitimate
        // burst, but looping can't flood the room.
        private static bool AckAllowed(int actor)
        {
            if (!AckTimes.TryGetValue(actor, out List<float> list)) AckTimes[actor] = list = new List<float>();
            float now = Time.unscaledTime;
            // Sliding one-second window. A seventh receipt within the same second is refused and
            // not recorded.
            list.RemoveAll(x => now - x > 1f);
            if (list.Count >= AcksPerSecond) return false;
            list.Add(now);
            return true;
        }

        // Acknowledge a message at our own level: Delivered when it lands,
        // Read when we actually look at it. Called by both the receive path
        // (delivered) and a thread open (read) so the two stay in one place.
        // No-ops unless we have an id to quote and the peer is in the room.
        internal static bool SendAck(int to, int id, int kind)
        {
            if (id <= 0 || to == 0 || (to >= 9000 && to < 9100)) return false;
            // Our own preference: a player can opt out of sending read receipts.
            if (kind == 2 && !(ModConfig.SendReadReceipts?.Value ?? true)) return false;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom?.GetPlayer(to) == null) return false;
            if (Hosting) HostAck(PhotonNetwork.LocalPlayer, to, id, kind);
            else Hub.SendToHost("t.ack", to, id, kind);
            return true;
        }

        private static void Acked(int by, int id, int kind)
        {
            // The peer has confirmed delivery (1) or that they read it (2):
            // walk our outgoing messages to them and bump only those we
            // actually sent with this id or earlier that haven't gone further
            // yet. Anything in the thread we never sent, or that's already at
            // a higher state, is left alone.
            Thread t = ThreadWith(by, false);
            if (t == null || id <= 0) return;
            Delivery target = kind == 2 ? Delivery.Read : Delivery.Delivered;
            foreach (Message m in t.Messages)
            {
                // Ids come from the sender's single counter shared by all threads, so they rise
                // over time. One receipt for id N therefore also covers every earlier message to
                // that peer. Failed messages and kept ones (Id 0) never change state.
                if (!m.Mine || m.Id <= 0 || m.Id > id || m.Failed) continue;
                // This relies on the enum order None < Sent < Delivered < Read. A late Delivered
                // never overwrites Read.
                if (m.Status >= target) continue;
                m.Status = target;
                if (target == Delivery.Read) m.ReadAt = Store.Now;
            }
        }

        // Called when we look at a thread: send a read receipt for the newest
        // one of theirs we haven't acknowledged as read already. We never ack
        // the same message twice, and we never ack one we sent.
        internal static void SeenThread(Thread t)
        {
            if (t == null) return;
            for (int i = t.Messages.Count - 1; i >= 0; i--)
            {
                Message m = t.Messages[i];
                if (m.Mine || m.Id <= 0) continue;
                if (!m.ReadSent && SendAck(t.Actor, m.Id, 2)) m.ReadSent = true;
                // Only the newest incoming message with an id is looked at. One Read receipt
                // covers everything before it. If SendAck refuses, for example because the peer
                // left, ReadSent stays false and the next open tries again.
                return;
            }
        }

        // ----- rate limits -----

        private static bool Allow(int actor)
        {
            if (!Sent.TryGetValue(actor, out List<float> list)) Sent[actor] = list = new List<float>();
            return Allow(list);
        }

        private static bool Allow(List<float> times)
        {
            float now = Time.unscaledTime;
            times.RemoveAll(x => now - x > 60f);
            // With Gap 1.5 and PerMinute 20: a send at 10.0 then 11.0 is refused, and 11.6 is
            // allowed. Refused attempts aren't recorded, so they don't extend the window.
            if ((times.Count > 0 && now - times[times.Count - 1] < Gap) || times.Count >= PerMinute) return false;
            times.Add(now);
            return true;
        }

        // Rules for muting: the host can mute anyone, a moderator can mute
        // anyone who isn't the host or another moderator.
        internal static void Mute(int actor, bool on)
        {
            if (Hosting) { HostMute(PhotonNetwork.LocalPlayer, actor, on); return; }
            Hub.SendToHost("t.mute", actor, on);
        }

        private static void HostMute(Player by, int actor, bool on)
        {
            bool isHost = by.IsLocal;
            bool mod = isHost
                       || (Hub.IsModerator(by.ActorNumber)
                           && (Hub.CapsOf(by.ActorNumber) & (Caps.Kick | Caps.Ban | Caps.BlockList)) != 0);
            Player target = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            // Nobody can mute the master client, not even the host muting itself. Moderators can't
            // mute other moderators; the host can.
            if (!mod || target == null || target.IsMasterClient
                || (!isHost && Hub.IsModerator(actor)))
            { Tell(by, L.N("You can't stop them texting.")); return; }
            string key = KeyOf(actor);
            // Mutes are stored by key. OnPlayerLeft doesn't touch Muted, so a SteamID-keyed mute
            // still applies if that player rejoins before Reset.
            if (on) Muted.Add(key); else Muted.Remove(key);
            string who = Guard.Guard.SafeName(target.NickName, actor);
            ModLog.Moderators((by.IsLocal ? "You" : Guard.Guard.SafeName(by.NickName, by.ActorNumber))
                              + (on ? " stopped " : " let ") + who + (on ? " texting." : " text again."));
            Tell(by, on ? L.NF("{0} can't send texts now.", who)
                         : L.NF("{0} can text again.", who));
            BroadcastState();
        }

        private static void Tell(Player p, string text, int to = 0)
        {
            if (p == null) return;
            // Mute notices pass to = 0. MarkFailed ignores that, so only text refusals mark a
            // message as failed.
            if (p.IsLocal) { MarkFailed(to); CallPhone.Banner(L.T("Messages"), L.Remote(text), CallPhone.Tab.Messages); return; }
            Hub.Send(new[] { p.ActorNumber }, "t.note", text, to);
        }

        // A host refusal marks our last message in that thread as not sent.
        private static void MarkFailed(int actor)
        {
            if (actor <= 0) return;
            Message last = ThreadWith(actor, false)?.Messages.LastOrDefault(x => x.Mine);
            if (last != null) { last.Failed = true; Save(); }
        }

        // ----- capabilities and the moderation list -------------------

        // A peer's texting bit changed: re-check whether we can text them.
        internal static void OnFeatures(int actor, int bits)
        {
            if (!Hosting) return;
            bool was = HostReachable.Contains(actor);
            bool now = (bits & Feature) != 0;
            // Only broadcasts when the bit actually changed.
            if (now == was) return;
            if (now) HostReachable.Add(actor);
            else HostReachable.Remove(actor);
            BroadcastState();
        }

        // Host: tell every peer whether they can text, and who is stopped.
        // Sent as actor numbers: the host can always resolve its own room
        // players to SteamIDs, receivers can't, and actor numbers aren't PII.
        internal static void BroadcastState()
        {
            if (!Hosting) return;
            WatchSetting();
            // The host is added on every broadcast so peers can text it. OnFeatures only tracks
            // what peers announce.
            HostReachable.Add(LocalActor);
            // Only actors still in the room mean anything, and the host itself
            // gets no copy.
            int[] reachable = HostReachable.Where(a => PhotonNetwork.CurrentRoom?.GetPlayer(a) != null).ToArray();
            int[] recipients = reachable.Where(a => a != LocalActor).ToArray();
            // Mutes are held by key. Here they become current actor numbers, so muted players who
            // aren't in the room are left out.
            int[] mutedActors = PhotonNetwork.PlayerList
                .Where(p => Muted.Contains(KeyOf(p.ActorNumber))).Select(p => p.ActorNumber).ToArray();
            Hub.Send(recipients, "t.state", ModConfig.AllowTexts.Value, reachable, mutedActors);
        }

        private static bool _watching;
        private static bool _watchingKeep;
        // Hooked lazily, once the settings exist.
        private static void WatchSetting()
        {
            // Each setting gets its own flag because either one may still be null when this first
            // runs. Each handler is attached once.
            if (!_watchingKeep && ModConfig.KeepTexts != null)
            {
                _watchingKeep = true;
                ModConfig.KeepTexts.SettingChanged += delegate { ForgetKept(); };
            }
            if (_watching || ModConfig.AllowTexts == null) return;
            _watching = true;
            ModConfig.AllowTexts.SettingChanged += delegate { BroadcastState(); };
        }

        // ----- receiving from the host (and the host's own answer) ------

        internal static void FromHost(string verb, object[] a)
        {
            WatchSetting();
            if (verb == "t.state")
            {
                HostAllows = a.Length > 0 && a[0] is bool b && b;
                Reachable.Clear();
                // The state replaces the lists wholesale. A missing or wrong-typed array leaves
                // them empty, and a missing flag means texting is off.
                if (a.Length > 1 && a[1] is int[] reach) foreach (int x in reach) Reachable.Add(x);
                MutedActors.Clear();
                if (a.Length > 2 && a[2] is int[] mutedActors) foreach (int x in mutedActors) MutedActors.Add(x);
            }
            else if (verb == "t.msg")
            {
                int from = a.Length > 0 && a[0] is int f1 ? f1 : 0;
                string text = a.Length > 1 ? a[1] as string ?? "" : "";
                int quick = a.Length > 2 && a[2] is int q1 ? q1 : -1;
                int id = a.Length > 3 && a[3] is int i1 ? i1 : 0;
                // Repeats the host's upper-bound check on the phrase index and cleans the text
                // again on arrival.
                if (from != 0 && quick < Quick.Length)
                    Receive(from, quick < 0 ? Notes.Clean(text, MaxLength) : "", quick, id);
            }
            else if (verb == "t.ack")
            {
                int by = a.Length > 0 && a[0] is int b1 ? b1 : 0;
                int id = a.Length > 1 && a[1] is int i2 ? i2 : 0;
                int kind = a.Length > 2 && a[2] is int k1 ? k1 : 0;
                Acked(by, id, kind);
            }
            else if (verb == "t.note")
            {
                // A host refusal, usually the answer to a text we sent. The
                // message keeps its place in the thread, marked as not sent.
                int to = a.Length > 1 && a[1] is int t1 ? t1 : 0;
                MarkFailed(to);
                CallPhone.Banner(L.T("Messages"), L.Remote(a.Length > 0 ? a[0] as string ?? "" : ""), CallPhone.Tab.Messages);
            }
        }

        private static void Receive(int from, string text, int quick, int id)
        {
            if (quick < 0 && string.IsNullOrEmpty(text)) return;
            Thread t = ThreadWith(from, true);
            // A negative id is clamped to 0, and such a message never gets or sends a receipt.
            var m = new Message { Mine = false, Text = text, Quick = quick, At = Store.Now, Id = Math.Max(0, id) };
            // Delivered: this client received it, whether or not the thread
            // is open right now.
            SendAck(from, m.Id, 1);
            t.Messages.Add(m);
            Trim(t); Threads.Remove(t); Threads.Insert(0, t);
            bool covering = CallPhone.IsOpen && CallPhone.Current == CallPhone.Tab.Messages
                            && CallPhone.ThreadOpen == from;
            // When the matching thread is already on screen, Unread isn't raised and no banner is
            // shown.
            if (!covering) { t.Unread++; CallPhone.Banner(t.Name, m.Shown, CallPhone.Tab.Messages, from); }
            ModLog.Menu("Text from " + t.Name + ".");
            Save();
        }

        // ----- optional local storage -----------------------------

        private static void Trim(Thread t)
        {
            // Keeps the newest 60 messages. For example, 65 messages drops the oldest 5.
            if (t.Messages.Count > 60) t.Messages.RemoveRange(0, t.Messages.Count - 60);
        }

        private static bool _loaded;
        private const string File = "texts.txt";
        private static int _nextId;

        private static void Load()
        {
            WatchSetting();
            if (_loaded) return;
            _loaded = true;
            if (!(ModConfig.KeepTexts?.Value ?? false)) return;
            try
            {
                IEnumerable<string[]> rows = Store.Read(File) ?? new List<string[]>();
                foreach (string[] row in rows)
                {
                    // Rows need at least 6 fields and a SteamID key. The seventh field, the failed
                    // flag, is optional. Loaded messages have Id 0 and Status None.
                    if (row.Length < 6 || !Guard.Guard.IsSteamId(row[0])) continue;
                    Thread t = Threads.FirstOrDefault(x => x.Key == row[0]);
                    // Loaded threads keep Actor 0 until ThreadWith matches them by key.
                    if (t == null) { t = new Thread { Key = row[0], Name = Guard.Guard.SafeName(row[1], 0) }; Threads.Add(t); }
                    t.Messages.Add(new Message
                    {
                        Mine = row[2] == "1", Quick = Store.ToInt(row[3]), At = Store.ToLong(row[4]),
                        Text = Notes.Clean(row[5], MaxLength), Failed = row.Length > 6 && row[6] == "1"
                    });
                }
                foreach (Thread t in Threads) Trim(t);
            }
            catch (Exception e) { Log.Debug("Texts: couldn't read the kept texts: " + e.Message); }
        }

        private static void Save()
        {
            if (!_loaded || !(ModConfig.KeepTexts?.Value ?? false)) return;
            try
            {
                // The whole file is rewritten on each save. Id, Status, ReadAt and Unread aren't
                // stored.
                IEnumerable<string> rows = Threads
                    .Where(t => Guard.Guard.IsSteamId(t.Key)) // never keep an actor-keyed thread
                    .SelectMany(t => t.Messages.Select(m => Store.Line(
                        t.Key, Guard.Guard.SafeName(t.Name, 0), m.Mine ? 1 : 0, m.Quick, m.At,
                        m.Text ?? "", m.Failed ? 1 : 0)));
                Store.Write(File, rows, "Phone texts you kept (LateJoinPlus: Keep Texts).");
            }
            catch (Exception e) { Log.Debug("Texts: couldn't keep the texts: " + e.Message); }
        }

        private static void ForgetKept()
        {
            // They turned the setting off: empty the file again.
            if (ModConfig.KeepTexts == null || ModConfig.KeepTexts.Value) return;
            List<string[]> rows = Store.Read(File);
            // Only writes when the file still holds rows.
            if (rows != null && rows.Count > 0) Store.Write(File, new List<string>(), "Phone texts you kept (LateJoinPlus: Keep Texts).");
        }

        // Room ended.
        internal static void Reset()
        {
            WatchSetting();
            // Save runs before Threads.Clear so this room's threads reach the file. ForgetKept
            // then empties the file only if the setting is off.
            Save();
            ForgetKept();
            Threads.Clear();
            // Clearing _loaded makes the next room reload from the file.
            _loaded = false;
            HostAllows = false; Reachable.Clear(); HostReachable.Clear(); Muted.Clear();
            MutedActors.Clear();
            Sent.Clear(); LocalSent.Clear();
            AckTimes.Clear();
        }

        // Someone left: forget their rate limits and reach.
        internal static void OnPlayerLeft(int actor)
        {
            Sent.Remove(actor);
            AckTimes.Remove(actor);
            Reachable.Remove(actor);
            // Broadcasts only when the host's reach set actually changed.
            if (HostReachable.Remove(actor)) BroadcastState();
        }

        // Actors the host has stopped texting, as told by the host.
        private static readonly HashSet<int> MutedActors = new HashSet<int>();
    }
}
