using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Guard
{
    // Screens every RPC that other clients send before the game runs it. Cheat-menu messages, host-only
    // RPCs from anyone but the host, chat floods and per-RPC floods are refused. The sender isn't kicked
    // or banned, only what they send is ignored.
    internal static class CheatRpcFilter
    {
        /// <summary>
        /// Matched as ordinal prefixes against every sender's method names.
        /// </summary>
        static readonly string[] Prefixes = { "EmpressHack" };

        // Per-second caps for single RPCs from a non-host sender. Going over the cap is reported as a cheat.
        static readonly Dictionary<string, int> RateLimits = new Dictionary<string, int>
        {
            { "HealOtherRPC", 20 },
        };

        // RPCs that only the host may send.
        static readonly HashSet<string> HostOnly = new HashSet<string>
        {
            "ReviveRPC", "OutroStartRPC",
        };

        // RPCs that only the host or the owner of the target object may send.
        static readonly HashSet<string> HostOrOwnerOnly = new HashSet<string>
        {
            "HealOtherRPC",
        };

        // The chat RPCs, capped per sender by TypedSpam.
        static readonly HashSet<string> Typed = new HashSet<string>
        {
            "ChatMessageSendRPC", "MessageSendCustomRPC",
        };

        // Chat at a few lines a second passes. A sender who goes far beyond that inside the strike window
        // is flagged, and after that everything they type is dropped.
        internal const int TypedPerSecond = 3;   // 3 lines a second sent back to back
        /// <summary>
        /// 20 lines in 5 seconds is 4 a second on average, the rate TypedLimit adds per second of
        /// stall.
        /// </summary>
        internal const int TypedStrikeLimit = 20;
        internal const float TypedStrikeSeconds = 5f;

        // What's being sent faster than people read, per client and kind.
        sealed class TypedCount
        {
            public float Start;
            public int Count;                    // messages this window
            public float SecondStart;
            public int ThisSecond;
            public int Dropped;
            public bool Flagged;
        }

        static readonly Dictionary<long, TypedCount> TypedCounts = new Dictionary<long, TypedCount>();

        /// <summary>
        /// -1 means no frame has been seen yet. SinceUpdate then returns 0 and no stall is noted.
        /// </summary>
        static float _lastUpdateAt = -1f;  // the last frame this client ran, read through SinceUpdate

        // Host-only RPCs dropped per sender, so the log reports them now and then rather than each time.
        static readonly Dictionary<int, int> HostOnlyDropped = new Dictionary<int, int>();

        // The RPC methods each object actually has, so that a message for a mod you don't have is caught
        // without a new reflection pass each time.
        static readonly ConditionalWeakTable<PhotonView, RpcMethods> Methods =
            new ConditionalWeakTable<PhotonView, RpcMethods>();

        sealed class RpcMethods
        {
            public int Components;
            public HashSet<string> Names;
        }

        // The same unknown method from the same sender: the first one is let through, later ones are
        // dropped quietly.
        static readonly Dictionary<string, int> UnknownSeen = new Dictionary<string, int>();

        // Counted per sender and per RPC. Reset when the room changes, there's nothing to keep across one.
        sealed class Window
        {
            public float Start;
            public int Count;
            public int Dropped;
        }

        /// <summary>
        /// Cheat keeps the general flood window apart from the RateLimits window. A method like
        /// HealOtherRPC is counted once in each.
        /// </summary>
        struct RpcKey : IEquatable<RpcKey>
        {
            public string Method;
            public bool Cheat;
            public bool Equals(RpcKey other) { return Cheat == other.Cheat && Method == other.Method; }
            public override bool Equals(object obj) { return obj is RpcKey && Equals((RpcKey)obj); }
            public override int GetHashCode() { return Method.GetHashCode() * 397 ^ (Cheat ? 1 : 0); }
        }

        static readonly Dictionary<int, Dictionary<RpcKey, Window>> Windows =
            new Dictionary<int, Dictionary<RpcKey, Window>>();

        // Windows that haven't been bumped for two seconds are dropped.
        static readonly List<RpcKey> ExpiredWindows = new List<RpcKey>();
        static readonly List<int> ExpiredActors = new List<int>();

        static float _nextTrim;

        // Called every frame. It notes the frame for stall tracking and, at most once a second, clears
        // out windows that have gone stale.
        internal static void TrimWindows()
        {
            // The stall clock is realtimeSinceStartup, like TypedSpam's. Windows use unscaledTime,
            // the same clock OverLimit stamps them with.
            NoteFrame(Time.realtimeSinceStartup);
            float now = Time.unscaledTime;
            if (now < _nextTrim) return;
            _nextTrim = now + 1f;
            ExpiredActors.Clear();
            foreach (KeyValuePair<int, Dictionary<RpcKey, Window>> actor in Windows)
            {
                ExpiredWindows.Clear();
                foreach (KeyValuePair<RpcKey, Window> kv in actor.Value)
                    if (now - kv.Value.Start >= 2f) ExpiredWindows.Add(kv.Key);
                foreach (RpcKey key in ExpiredWindows) actor.Value.Remove(key);
                if (actor.Value.Count == 0) ExpiredActors.Add(actor.Key);
            }
            // Removed after the loop because a dictionary can't change while it's enumerated.
            foreach (int actor in ExpiredActors) Windows.Remove(actor);
        }

        // A long gap between our own frames is a stall on our end. Messages then arrive in a burst that
        // the sender can't be blamed for. A stall of half a second or more is remembered for a while after
        // it ends, so the chat limit can allow for it.
        static float _stallSeconds;
        static float _stallUntil;

        internal static void NoteFrame(float real)
        {
            if (_lastUpdateAt >= 0f) NoteStall(real - _lastUpdateAt, real);
            _lastUpdateAt = real;
        }

        internal static void NoteStall(float seconds, float real)
        {
            if (seconds < 0.5f) return;
            // Overlapping stalls keep the longest one. Once the last stall has expired, the next
            // one starts from zero.
            _stallSeconds = Math.Max(real < _stallUntil ? _stallSeconds : 0f, seconds);
            // Lasts one strike window plus a second, so a burst caused by the stall is still
            // allowed for.
            _stallUntil = real + TypedStrikeSeconds + 1f;
        }

        internal static float StallNow(float real)
        {
            return real < _stallUntil ? _stallSeconds : 0f;
        }

        static float SinceUpdate(float real)
        {
            return _lastUpdateAt >= 0f ? real - _lastUpdateAt : 0f;
        }

        // How many chat messages in the strike window are too many. The limit grows with a recent stall
        // on our end, up to two minutes' worth.
        internal static int TypedLimit(float stallSeconds)
        {
            // 4 per second of stall matches 20 in 5 seconds. A 2.5 s stall gives 20 + 10 = 30, and
            // the 120 s ceiling gives 500.
            return TypedStrikeLimit + (int)(4f * Mathf.Clamp(stallSeconds, 0f, 120f));
        }

        internal static bool TypedSpam(int actor, string who, int kind, float now, float sinceUpdate)
        {
            // The gap since our last frame is taken when the RPC arrives. That way a stall we're
            // still in counts before NoteFrame sees it.
            NoteStall(sinceUpdate, now);
            // Kind goes in the high 32 bits and the actor, cast to uint so a negative number can't
            // spill into the kind, in the low 32. For example, kind 1 and actor 5 give
            // 0x0000000100000005.
            long key = ((long)kind << 32) | (uint)actor;
            TypedCount count;
            if (!TypedCounts.TryGetValue(key, out count))
                TypedCounts[key] = count = new TypedCount { Start = now, SecondStart = now };

            // A time earlier than the window start also resets it, so a window never stays open on
            // a clock that went backwards.
            if (now - count.Start >= TypedStrikeSeconds || now < count.Start)
            {
                if (count.Dropped > 0)
                    GuardLog.Source.LogInfo("[Lobby Guard] Ignored " + count.Dropped +
                        " chat message(s) from " + who + " sent faster than " + TypedPerSecond + " a second.");
                count.Start = now;
                count.Count = 0;
                count.Dropped = 0;
            }
            if (now - count.SecondStart >= 1f || now < count.SecondStart)
            {
                count.SecondStart = now;
                count.ThisSecond = 0;
            }
            count.Count++;
            count.ThisSecond++;

            // Flagged is set once per sender and kind. Only a room change clears it.
            if (!count.Flagged && count.Count > TypedLimit(StallNow(now)))
            {
                count.Flagged = true;
                string what = "is sending chat messages far faster than anyone types (" + count.Count +
                              " in " + Math.Max(0f, now - count.Start).ToString("0.0") +
                              " s): chat spam that freezes everyone's game";
                Guard.Flag(actor, what, true, false);
            }

            // Lines over the per-second cap are dropped but still count toward the strike window.
            // Once a sender is flagged, all their lines are dropped.
            if (count.ThisSecond <= TypedPerSecond && !count.Flagged) return false;
            count.Dropped++;
            return true;
        }

        // Counts one RPC from a sender against a per-second limit. The count is kept per sender and per
        // method. Returns false to let it play.
        static bool OverLimit(Player sender, string method, int limit, bool cheat = true)
        {
            return OverLimitAt(sender, method, limit, cheat, Time.unscaledTime);
        }

        internal static bool OverLimitAt(Player sender, string method, int limit, bool cheat, float now)
        {
            RpcKey key = new RpcKey { Method = method, Cheat = cheat };

            Dictionary<RpcKey, Window> actorWindows;
            if (!Windows.TryGetValue(sender.ActorNumber, out actorWindows))
                Windows[sender.ActorNumber] = actorWindows = new Dictionary<RpcKey, Window>();

            Window window;
            bool known = actorWindows.TryGetValue(key, out window);
            // A sender who already holds 128 windows has any new method dropped without counting.
            // Windows only go away through TrimWindows.
            if (!known && actorWindows.Count >= 128) return true; // spraying new names each frame
            // A window older than a second is replaced. The old one's drops are logged first.
            if (!known || now - window.Start >= 1f)
            {
                if (window != null && window.Dropped > 0)
                    GuardLog.Source.LogDebug("[Lobby Guard] Dropped " + window.Dropped + " " + method +
                        " from " + Who(sender) + " in the last second.");

                window = actorWindows[key] = new Window { Start = now };
            }
            window.Count++;
            // Exactly limit messages pass in each window, and the next one is over.
            if (!RpcOverCap(window.Count, limit)) return false;
            window.Dropped++;
            // Only the first excess message in a window reports. With a limit of 20, that's the
            // 21st.
            if (window.Count == limit + 1)
            {
                if (!cheat)
                    GuardLog.Source.LogWarning("[Lobby Guard] " + Who(sender) + " exceeded the per-RPC cap (" +
                        Guard.Trim(method) + ", " + limit + "/s). Excess messages ignored.");
                else
                    Caught(sender, method, Who(sender) + " is sending " + method + " far faster than the game" +
                        " ever does (a cheat). Ignoring everything over " + limit + " a second. They aren't" +
                        " kicked or banned.");
            }
            return true;
        }

        internal static bool RpcOverCap(int count, int limit)
        {
            return count > limit;
        }

        // Marks the sender as a cheater and reports each kind of cheat once per sender.
        static void Caught(Player sender, string what, string message)
        {
            // The sender is added every time. The log and notice happen only once per sender and
            // kind.
            Cheaters.Add(sender.ActorNumber);
            if (!Logged.Add(sender.ActorNumber + "|" + what)) return;
            GuardLog.Source.LogWarning("[Lobby Guard] " + message);
            Report.CheatIgnored();
            LateJoinPlus.Menu.StatusOverlay.ShowNotice(
                L.F("{0} is cheating - blocked the cheat, not the player", Guard.Trim(sender.NickName)), 12f);
        }

        // Noticed once per client per kind, not per RPC, because by definition there's a lot of these
        // coming.
        static readonly HashSet<string> Logged = new HashSet<string>();

        static string Who(Player sender)
        {
            return "'" + Guard.Trim(sender.NickName) + "' (player #" + sender.ActorNumber + ")";
        }

        static string _room;

        static void RoomCheck()
        {
            string name = PhotonNetwork.CurrentRoom?.Name;
            if (name == _room) return;
            _room = name;
            // Everything per room is cleared together, so counts and flags never carry over.
            Windows.Clear();
            TypedCounts.Clear();
            HostOnlyDropped.Clear();
            UnknownSeen.Clear();
            Logged.Clear();
            Cheaters.Clear();
        }

        // The ones already caught this room. Cleared with the room like everything else here.
        static readonly HashSet<int> Cheaters = new HashSet<int>();

        internal static bool IsCheating(int actor) { return Cheaters.Contains(actor); }

        static void HostOnlyDrop(Player sender, string method)
        {
            int count;
            HostOnlyDropped.TryGetValue(sender.ActorNumber, out count);
            HostOnlyDropped[sender.ActorNumber] = ++count;

            // Logged on the first drop and then every thousandth.
            if (count == 1 || count % 1000 == 0)
                GuardLog.Source.LogInfo("[Lobby Guard] Ignored " + count + " " + method + " message(s) from " +
                    Who(sender) + ": the game doesn't accept these from them, so it ignores them anyway " +
                    "(usually another mod, like GameTools' auto revive, not a cheat). Dropped before other " +
                    "mods react to them.");
        }

        // True when the sender is neither the host nor the owner of the view the RPC is aimed at.
        internal static bool GameIgnores(bool senderIsHost, int senderActor, int viewId)
        {
            // The owner's actor number is the view id divided by MAX_VIEW_IDS. With a MAX_VIEW_IDS
            // of 1000, view 3005 belongs to actor 3. Scene views give 0, so for those only the
            // host passes.
            return !senderIsHost && viewId / PhotonNetwork.MAX_VIEW_IDS != senderActor;
        }

        static bool IsUnknown(int viewId, string method)
        {
            PhotonView view = PhotonView.Find(viewId);
            // An id with no view here isn't treated as unknown.
            if (view == null) return false;
            RpcMethods cached;
            bool known = Methods.TryGetValue(view, out cached);
            if (known && cached.Names.Contains(method)) return false;

            // Re-read when the number of components has changed since (a mod attaching a new behaviour to
            // the same view), so its RPCs aren't treated as unknown from then on.
            MonoBehaviour[] components = view.GetComponents<MonoBehaviour>();
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first.
            if (!known || cached.Components != components.Length)
            {
                cached = new RpcMethods { Components = components.Length, Names = new HashSet<string>() };
                foreach (MonoBehaviour c in components)
                    if (c != null)
                        foreach (MethodInfo m in c.GetType().GetMethods(
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                            if (m.IsDefined(typeof(PunRPC), true)) cached.Names.Add(m.Name);
                Methods.Remove(view);
                Methods.Add(view, cached);
            }
            return !cached.Names.Contains(method);
        }

        static bool FirstUnknown(Player sender, string method, int viewId)
        {
            string key = sender.ActorNumber + "|" + method;
            int count;
            UnknownSeen.TryGetValue(key, out count);
            UnknownSeen[key] = ++count;
            if (count == 2)
                GuardLog.Source.LogInfo("[Lobby Guard] Quietly ignoring '" + method + "' messages from " +
                    Who(sender) + " (to object " + viewId + "): they're for a mod your game doesn't have, " +
                    "so the game can't run them and would only log an error each time.");
            // The first one passes, so the game can log its own error once. The second is logged
            // here, and the rest are dropped silently.
            return count == 1;
        }

        // Every RPC, every client.
        [HarmonyPatch(typeof(PhotonNetwork), "ExecuteRpc")]
        internal static class ExecuteRpcPatch
        {
            static bool Prefix(Hashtable rpcData, Player sender)
            {
                try
                {
                    // Returning true runs the game's ExecuteRpc, and false skips it. Null input
                    // and our own RPCs always run.
                    if (rpcData == null || sender == null || sender.IsLocal) return true;
                    // Normally a string, but it may come as an index into the shortcut list instead.
                    string methodName = rpcData[(byte)3] as string;
                    if (methodName == null && !TryShortcut(rpcData, out methodName)) return true;
                    if (methodName == null) return true;
                    if (!Guard.On) return true;

                    // Runs before any counting, so nothing from an earlier room applies. Leaving a
                    // room also counts as a change, since the name becomes null.
                    RoomCheck();

                    // No real RPC name is this long.
                    if (methodName.Length > 128) return false;

                    // A general per-RPC flood cap for everyone but the host.
                    if (!sender.IsMasterClient && !Firewall.Settling &&
                        OverLimit(sender, methodName, Firewall.RpcPerSecond, false))
                    {
                        // This check runs before the chat, cheat-menu and host-only checks, so a
                        // flood is refused here first.
                        LateJoinPlus.Moderation.Hub.FloodNotice(sender.ActorNumber);
                        return false;
                    }

                    // Chat, counted per sender with each kind of message counted on its own, and allowing
                    // for stalls on our end.
                    if (!sender.IsMasterClient && Typed.Contains(methodName) &&
                        TypedSpam(sender.ActorNumber, Who(sender),
                            methodName == "ChatMessageSendRPC" ? 0 : 1,
                            Time.realtimeSinceStartup, SinceUpdate(Time.realtimeSinceStartup))) return false;

                    // The cheat menu's own messages, whoever sends them.
                    foreach (string prefix in Prefixes)
                    {
                        // Ordinal match, and the host isn't exempt.
                        if (methodName.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            Caught(sender, prefix,
                                "Ignoring " + prefix + " cheat-menu messages from " + Who(sender) +
                                " (" + methodName + "). They aren't kicked or banned.");
                            return false;
                        }
                    }
                    if (!sender.IsMasterClient && HostOnly.Contains(methodName))
                    {
                        HostOnlyDrop(sender, methodName);
                        return false;
                    }
                    object viewId;
                    // Index 0 is the target view id. Only an int id is checked here.
                    if (HostOrOwnerOnly.Contains(methodName) &&
                        (viewId = rpcData[(byte)0]) is int &&
                        GameIgnores(sender.IsMasterClient, sender.ActorNumber, (int)viewId))
                    {
                        HostOnlyDrop(sender, methodName);
                        return false;
                    }

                    // A message for a mod the game doesn't have: the first is let through, the rest are
                    // dropped.
                    object targetId = rpcData[(byte)0];
                    if (targetId is int && IsUnknown((int)targetId, methodName) &&
                        !FirstUnknown(sender, methodName, (int)targetId)) return false;

                    // Counted with cheat set, so going over the cap goes to Caught.
                    if (!sender.IsMasterClient && RateLimits.TryGetValue(methodName, out int limit) &&
                        OverLimit(sender, methodName, limit)) return false;
                }
                catch (Exception e) { Suppressed.Report("Lobby Guard cheat RPC filter", e); }
                // When the filter itself throws, the RPC is let through.
                return true;
            }
        }

        // Resolves a method sent as an index into the server settings' RPC list.
        internal static bool TryShortcut(Hashtable rpcData, out string method)
        {
            method = null;

            object raw = rpcData[(byte)5];
            // The index may come as a byte, short or int. Anything else gives -1 and no name.
            int index = raw is byte ? (byte)raw : raw is short ? (short)raw : raw is int ? (int)raw : -1;
            List<string> list = PhotonNetwork.PhotonServerSettings?.RpcList;
            if (list != null && index >= 0 && index < list.Count) method = list[index];
            return method != null;
        }
    }
}
