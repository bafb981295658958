/*
 * Screens incoming Photon events through a Harmony prefix on LoadBalancingClient.OnEvent and drops
 * those that break host-only rules. The game client's events go through GameEvent, and the game's
 * voice client's events only through the voice block. Every dropped event is counted for
 * LevelSummary. Along the way GameEvent records per-sender messages and bytes, and EndSecond, when
 * called with the current time, turns them into per-second rates, flood streaks and outgoing-queue
 * checks before clearing them. Flood findings go through FloodFlag, which only the host turns into
 * Guard.Flag. Reset starts a new level with all counters empty and settling on.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;
using LateJoinPlus.Guard;
using LateJoinPlus.Moderation;

namespace LateJoinPlus.Guard;

internal static class Firewall
{
    /// <summary>
    /// ObserveQueue's memory of its previous call: the queued command count, the dominant incoming
    /// sender then, and when the current growth run began (moved to now whenever growth stops).
    /// </summary>
    private static int _lastQueue;
    private static int _queueSender;
    private static float _queueSince;
    /// <summary>Seconds in a row over the data limit before a sender is flagged.</summary>
    internal const int DataFloodSeconds = 3;
    /// <summary>The game sends this once per character per scene, never more.</summary>
    private const string OncePerCharacterRpc = "AddToStatsManagerRPC";
    /// <summary>
    /// Used twice: a once-per-character RPC is dropped once more than ten arrive in one window, and
    /// DestroyStrike gives a soft flag on every tenth foreign destroy in total.
    /// </summary>
    internal const int RepeatLimit = 10;
    /// <summary>More than ten of these from one player in ten seconds is never done by mistake.</summary>
    private const float RepeatSeconds = 10f;
    /// <summary>
    /// The joiner rule applies only in the first 30 s after a Join event. With at least four
    /// messages, the average must reach 512 bytes, or 2048 while loading. For example, four
    /// 600-byte messages clear the loaded bar but not the loading one.
    /// </summary>
    internal const float JoinerSeconds = 30f;
    internal const int JoinerMinMessages = 4;
    internal const int JoinerMinAverageBytes = 512;
    internal const int JoinerMinAverageBytesSettling = 2048;
    /// <summary>
    /// Foreign destroys are counted in bursts: five within 60 s of the burst's first strike give a
    /// clear-cut flag.
    /// </summary>
    private const float DestroyBurstSeconds = 60;
    private const int DestroyStrikeLimit = 5;
    /// <summary>
    /// Start of the current counting window; EndSecond divides the counts by the time since this
    /// point.
    /// </summary>
    private static float _windowStart;
    /// <summary>
    /// After the level becomes generated, settling lasts 15 s more, up to _quietUntil.
    /// </summary>
    private const float SettleSeconds = 15f;
    private static float _quietUntil;
    /// <summary>
    /// Remembers whether the level was generated at the last EndSecond, so that the quiet window
    /// starts only on the not-generated to generated transition.
    /// </summary>
    private static bool _wasGenerated;
    /// <summary>
    /// Events the prefix blocked since the last LevelSummary.
    /// </summary>
    private static int _dropped;

    private const byte KickEvent = 199;
    private const byte RpcEvent = 200;
    private const byte DestroyEvent = 204;
    private const byte DestroyPlayerEvent = 207;
    private const byte OwnershipUpdateEvent = 212;
    /// <summary>
    /// Key in an RPC event's hashtable where IsOncePerCharacter looks for the method name as a
    /// string.
    /// </summary>
    private const byte RpcNameKey = 3;

    /// <summary>
    /// Also sets _windowStart to now, so the first EndSecond measures from the reset. LastHeard is
    /// left alone; it is cleared only when GameEvent sees the room name change.
    /// </summary>
    internal static void Reset()
    {
        CountThisSecond.Clear();
        _lastQueue = 0;
        _queueSender = 0;
        _queueSince = 0f;
        _settling = true;
        _wasGenerated = false;
        _quietUntil = 0f;
        _windowStart = Time.unscaledTime;
        PeakThisLevel.Clear();
        BytesThisSecond.Clear();
        MessagesThisSecond.Clear();
        JoinedAt.Clear();
        JoinerFlagged.Clear();
        JoinerPeak.Clear();
        DataStreak.Clear();
        PeakKilobytes.Clear();
        RepeatCount.Clear();
        RepeatStart.Clear();
        DestroyStrikes.Clear();
        DestroyBurstStart.Clear();
        DestroyTotal.Clear();
        _dropped = 0;
    }

    /// <summary>
    /// Returns whether the event may reach the game. Bytes and the joiner rule are handled before
    /// Photon's own events return early, so those events still count toward data floods. Message
    /// counts, the block check and the per-code rules apply only to the game's own events.
    /// </summary>
    private static bool GameEvent(LoadBalancingClient client, EventData ev)
    {
        var sender = ev.Sender;
        var code = ev.Code;
        var room = client.CurrentRoom;
        var masterActor = room?.MasterClientId ?? 0;
        // Actor numbers belong to one room, so a new room name, or null after leaving, wipes every
        // map that holds join times and last-heard times.
        if (room?.Name != _heardRoom)
        {
            _heardRoom = room?.Name;
            LastHeard.Clear();
            JoinedAt.Clear();
            JoinerFlagged.Clear();
            JoinerPeak.Clear();
        }
        // Every event, Photon's own included, refreshes the time that HeardAgo reads.
        LastHeard[sender] = Time.unscaledTime;
        if (code == (byte)EventCode.Join)
        {
            Guard.RoomCheck();
            JoinedAt[sender] = Time.unscaledTime;
        }
        CountEventBytes(client, sender, ev.CustomData);
        JoinerCheck(sender, Time.unscaledTime);
        if (code >= (byte)EventCode.PropertiesChanged)
        {
            // Join, Leave and property changes are Photon's own and always pass.
            // A room property change that names a new master client, sent by anyone
            // but the host, is an attempt to take the host role.
            if (code == (byte)EventCode.PropertiesChanged
                && sender != masterActor
                && IsHostChange(ev))
            {
                HostHijack.Attempt(sender, masterActor);
            }
            return true;
        }
        // The count is taken before the block check, so a blocked sender's messages still show in
        // the per-second rate and the level peaks.
        Count(sender);

        if (Guard.IsBlocked(sender))
        {
            return false;
        }

        switch (code)
        {
            // Only the host keeps the stats, so only the host counts the
            // once-per-character registration against its sender.
            case RpcEvent:
                // If this client is host and the RPC is the once-per-character one, RepeatStrike
                // decides. For example, the eleventh within ten seconds is flagged and dropped,
                // and the first ten pass.
                if (masterActor == client.LocalPlayer.ActorNumber
                    && ev.CustomData is Hashtable bufferRpc
                    && IsOncePerCharacter(bufferRpc)
                    && RepeatStrike(sender))
                {
                    return false;
                }
                break;

            // A "you were kicked" message is the host's alone to send.
            case KickEvent:
                if (sender != masterActor)
                {
                    Guard.Flag(sender, "sent a fake \"you were kicked\" message to throw players out", clearCut: true);
                    return false;
                }
                break;

            // Deleting all of a player's objects: anyone but the host may only name themselves.
            case DestroyPlayerEvent:
                // The actor to wipe is read at key 0. If it is missing or not an int, it counts as
                // naming someone else. For example, actor 3 naming actor 5 is flagged and dropped.
                if (sender != masterActor
                    && !(ev.CustomData is Hashtable destroyAll
                        && destroyAll[(byte)0] is int ownerId
                        && ownerId == sender))
                {
                    Guard.Flag(sender, "tried to delete other players' (or everyone's) objects", clearCut: true);
                    return false;
                }
                break;

            // Deleting an object that neither belongs to nor was created by the sender.
            case DestroyEvent:
                // Only int view IDs found locally are judged. An unknown view passes, and so does
                // anything from the host. While settling, the event is still dropped, but
                // DestroyStrike records nothing.
                if (sender != masterActor && ev.CustomData is Hashtable group)
                {
                    var groupId = group[(byte)0];
                    if (groupId is int viewId)
                    {
                        var target = PhotonView.Find(viewId);
                        if (target != null && target.OwnerActorNr != sender && target.CreatorActorNr != sender)
                        {
                            DestroyStrike(sender);
                            return false;
                        }
                    }
                }
                break;

            // Only the host decides who owns an object.
            case OwnershipUpdateEvent:
                if (sender != masterActor)
                {
                    Guard.Flag(sender, "tried to take ownership of everything (only the host can)", clearCut: true);
                    return false;
                }
                break;
        }
        return true;
    }

    /// <summary>
    /// Keeps two counts per sender. The burst count restarts once more than 60 s have passed since
    /// the burst began. The total runs until Reset. For example, five strikes within 60 s give a
    /// clear-cut flag. Otherwise the 10th, 20th and so on give a soft flag. A strike that reaches
    /// five skips the soft check even on a multiple of ten.
    /// </summary>
    private static void DestroyStrike(int sender)
    {
        if (_settling)
        {
            return;
        }
        var now = Time.unscaledTime;
        if (!DestroyBurstStart.TryGetValue(sender, out var burstStart)
            || now - burstStart > DestroyBurstSeconds)
        {
            DestroyBurstStart[sender] = now;
            DestroyStrikes[sender] = 0;
        }
        DestroyStrikes.TryGetValue(sender, out var strikes);
        DestroyStrikes[sender] = ++strikes;
        DestroyTotal.TryGetValue(sender, out var total);
        DestroyTotal[sender] = ++total;
        if (strikes >= DestroyStrikeLimit)
        {
            Guard.Flag(sender, "keeps deleting objects that belong to other players", clearCut: true);
        }
        else if (total % RepeatLimit == 0)
        {
            Guard.Flag(sender, $"has tried to delete other players' objects {total} times", clearCut: false);
        }
    }

    /// <summary>
    /// If key 3 holds no string, CheatRpcFilter.TryShortcut is asked to supply the name. Only an
    /// exact match with the once-per-character name counts.
    /// </summary>
    private static bool IsOncePerCharacter(Hashtable rpc)
    {
        var name = rpc[RpcNameKey] as string;
        return (name != null || CheatRpcFilter.TryShortcut(rpc, out name)) && name == OncePerCharacterRpc;
    }

    /// <summary>
    /// The window opens at the first message and lasts ten seconds. Within it the count runs 1, 2
    /// and so on. From the 11th onward every message is flagged and dropped, until a message after
    /// the window restarts the count at 1.
    /// </summary>
    private static bool RepeatStrike(int sender)
    {
        var now = Time.unscaledTime;
        if (!RepeatStart.TryGetValue(sender, out var start) || now - start > RepeatSeconds)
        {
            RepeatStart[sender] = now;
            RepeatCount[sender] = 0;
        }
        RepeatCount.TryGetValue(sender, out var count);
        RepeatCount[sender] = ++count;
        if (!TooManyRepeats(count)) return false;
        Guard.Flag(sender, $"keeps re-sending a message the game only sends once per character ({OncePerCharacterRpc}, {count} times in {RepeatSeconds:0} seconds)", clearCut: true);
        return true;
    }

    internal static bool TooManyRepeats(int count) => count > RepeatLimit;

    internal static void CountEventBytes(LoadBalancingClient client, int sender, object payload)
    {
        // The bytes Photon consumed decoding this packet, attributed to the sender
        // it arrived from. Zero when unavailable; the payload estimate is the fallback.
        CountBytes(sender, payload, client?.LoadBalancingPeer?.ByteCountCurrentDispatch ?? 0);
    }

    /// <summary>
    /// The sum is taken in long and capped at int.MaxValue, so a huge second cannot wrap to a
    /// negative total. Every event adds one message, Photon's own included.
    /// </summary>
    private static void CountBytes(int sender, object payload, int dispatchBytes)
    {
        BytesThisSecond.TryGetValue(sender, out var bytes);
        var size = dispatchBytes > 0 ? dispatchBytes : SerializedBytes(payload);
        BytesThisSecond[sender] = (int)Math.Min(int.MaxValue, bytes + (long)size);
        MessagesThisSecond.TryGetValue(sender, out var messages);
        MessagesThisSecond[sender] = messages + 1;
    }

    /// <summary>Flags a player who sends heavy data within their first seconds in the lobby.</summary>
    private static void JoinerCheck(int sender, float now)
    {
        // Applies only to senders with a join time in this room who are neither already flagged
        // nor blocked. It runs on every event against the running totals of the current window.
        if (!JoinedAt.TryGetValue(sender, out var joined)
            || JoinerFlagged.Contains(sender)
            || Guard.IsBlocked(sender))
        {
            return;
        }
        BytesThisSecond.TryGetValue(sender, out var bytes);
        MessagesThisSecond.TryGetValue(sender, out var messages);
        var age = now - joined;
        // Time since the last EndSecond; JoinerFlood floors it at one second.
        var windowSeconds = now - _windowStart;
        // While the level is still loading, the average message must be heavier
        // before it is called a flood.
        if (!JoinerFlood(bytes, messages, windowSeconds, age, FloodKilobytesPerSecond,
                LoadingNow(_settling, LevelGenerator.Instance && LevelGenerator.Instance.Generated)))
        {
            return;
        }
        // Marked before flagging, so the same joiner is flagged at most once per room.
        JoinerFlagged.Add(sender);
        FloodFlag(sender,
            $"is flooding the lobby with data right after joining (about {bytes / 1024} KB in {Math.Max(0f, windowSeconds):0.0} s, {messages} messages; limit {FloodKilobytesPerSecond} KB a second)",
            clearCut: true);
    }

    /// <summary>The joiner rule's two bars: while loading, the average message must be
    /// four times heavier; once loaded, the strict bar stands.</summary>
    internal static bool JoinerFlood(int bytes, int messages, float windowSeconds,
        float sinceJoin, int limitKilobytes, bool settling)
    {
        // A negative age is rejected, and fewer than four messages returns early, which also keeps
        // the division below from being by zero. Trace with a 100 KB limit, after loading: 10
        // messages totalling 122880 bytes 0.4 s into the window give an average of 12288, which
        // clears the 512 bar. The rate is 122880 / max(1, 0.4) = 122880 ≥ 102400, so this is a
        // flood. The same bytes after 1.5 s give 81920, which is not.
        if (sinceJoin < 0 || sinceJoin >= JoinerSeconds || messages < JoinerMinMessages) return false;
        if (bytes / messages < (settling ? JoinerMinAverageBytesSettling : JoinerMinAverageBytes)) return false;
        return bytes / Math.Max(1f, windowSeconds) >= limitKilobytes * 1024;
    }

    /// <summary>Loading lasts while the settle window is open or the level is not generated.</summary>
    internal static bool LoadingNow(bool settling, bool levelGenerated) =>
        settling || !levelGenerated;

    /// <summary>
    /// For senders who joined within the last 31 s, keeps the busiest window's raw bytes and
    /// message count. The extra second lets the last window before 30 s be recorded. Once a sender
    /// is 30 s past joining, or no longer has a join time, the peak is logged once and dropped.
    /// </summary>
    private static void NoteJoinerPeaks(float now)
    {
        foreach (var pair in BytesThisSecond)
        {
            if (!JoinedAt.TryGetValue(pair.Key, out var joined) || now - joined > JoinerSeconds + 1) continue;
            MessagesThisSecond.TryGetValue(pair.Key, out var messages);
            if (!JoinerPeak.TryGetValue(pair.Key, out var peak) || pair.Value > peak.Item1)
            {
                JoinerPeak[pair.Key] = (pair.Value, messages);
            }
        }
        // Iterates a copy because entries are removed inside the loop.
        foreach (var actor in new List<int>(JoinerPeak.Keys))
        {
            if (JoinedAt.TryGetValue(actor, out var joined) && now - joined < JoinerSeconds)
            {
                continue;
            }
            var peak = JoinerPeak[actor];
            JoinerPeak.Remove(actor);
            GuardLog.Source.LogInfo($"[Lobby Guard] Joiner {Guard.Describe(PhotonNetwork.CurrentRoom?.GetPlayer(actor), actor)}, first {JoinerSeconds:0} s: busiest second {peak.Item1 / 1024} KB in {peak.Item2} messages (about {peak.Item1 / Math.Max(1, peak.Item2)} bytes each).");
        }
    }

    /// <summary>
    /// Estimates under 1 KB are returned as they are. Larger payloads are serialized with the
    /// protocol the peer uses (Protocol18 for GpBinaryV18, otherwise Protocol16, including when
    /// there is no peer) to get the exact length. Any exception falls back to the estimate.
    /// </summary>
    internal static int SerializedBytes(object value)
    {
        var estimate = PayloadBytes(value);
        if (estimate < 1024)
        {
            return estimate;
        }
        try
        {
            IProtocol protocol = PhotonNetwork.NetworkingClient?.LoadBalancingPeer?.SerializationProtocolType
                == SerializationProtocol.GpBinaryV18 ? new Protocol18() : new Protocol16();
            return protocol.Serialize(value).Length;
        }
        catch
        {
            return estimate;
        }
    }

    /// <summary>
    /// A rough size. Strings count their UTF-8 length and byte arrays their length. Dictionaries
    /// and object arrays are summed recursively while depth is under 6. Any other array counts 4
    /// bytes per element, and any other value 4 bytes. For example, a dictionary mapping "a" to
    /// "hello" is 1 + 5 = 6.
    /// </summary>
    internal static int PayloadBytes(object? value, int depth = 0) => value switch
    {
        null => 0,
        string s => System.Text.Encoding.UTF8.GetByteCount(s),
        byte[] b => b.Length,
        _ when depth < 6 && value is System.Collections.IDictionary dict => DictionaryBytes(dict, depth),
        _ when depth < 6 && value is object[] a => ArrayBytes(a, depth),
        _ => value is Array raw ? raw.Length * 4 : 4,
    };

    private static int DictionaryBytes(System.Collections.IDictionary value, int depth)
    {
        var total = 0;
        foreach (System.Collections.DictionaryEntry entry in value)
        {
            total += PayloadBytes(entry.Key, depth + 1) + PayloadBytes(entry.Value, depth + 1);
        }
        return total;
    }

    private static int ArrayBytes(object?[] value, int depth)
    {
        var total = 0;
        foreach (var element in value)
        {
            total += PayloadBytes(element, depth + 1);
        }
        return total;
    }

    /// <summary>
    /// One step up for a window over the limit, one step down otherwise, never below zero. With a
    /// limit of 100, windows of 150, 150, 50 and 150 give streaks of 1, 2, 1 and 2.
    /// </summary>
    internal static int NextDataStreak(int streak, int kilobytesPerSecond, int limit) =>
        kilobytesPerSecond > limit ? streak + 1 : Math.Max(0, streak - 1);

    /// <summary>
    /// Converts each sender's window bytes to whole KB per second over span. For example, 307200
    /// bytes over 1.5 s is 200. It then updates the level peak and the streak, and flags on every
    /// window in which the streak is at least three.
    /// </summary>
    private static void EndSecondData(float span)
    {
        foreach (var pair in BytesThisSecond)
        {
            var kilobytes = (int)(pair.Value / span / 1024f);
            PeakKilobytes.TryGetValue(pair.Key, out var peak);
            if (kilobytes > peak)
            {
                PeakKilobytes[pair.Key] = kilobytes;
            }
            DataStreak.TryGetValue(pair.Key, out var streak);
            // While settling the streak is forced to 0, so loading traffic never builds up toward
            // a flag.
            streak = DataStreakAfter(streak, kilobytes, FloodKilobytesPerSecond, _settling);
            DataStreak[pair.Key] = streak;
            if (streak >= DataFloodSeconds && !Guard.IsBlocked(pair.Key))
            {
                FloodFlag(pair.Key,
                    $"is flooding the lobby with data (about {kilobytes} KB a second; limit {FloodKilobytesPerSecond})"
                    , clearCut: true);
            }
        }
        // Senders silent this window step down by one, and entries that reach zero are removed. A
        // copy of the keys is used because the map changes in the loop.
        foreach (var actor in new List<int>(DataStreak.Keys))
        {
            if (!BytesThisSecond.ContainsKey(actor))
            {
                DataStreak[actor] = NextDataStreak(DataStreak[actor], 0, FloodKilobytesPerSecond);
            }
            if (DataStreak[actor] == 0)
            {
                DataStreak.Remove(actor);
            }
        }
        // Must come before the clears below, because it reads this window's totals.
        NoteJoinerPeaks(Time.unscaledTime);
        BytesThisSecond.Clear();
        MessagesThisSecond.Clear();
    }

    internal static int DataStreakAfter(int streak, int kilobytes, int limit, bool settling) =>
        settling ? 0 : NextDataStreak(streak, kilobytes, limit);

    /// <summary>
    /// Only the host reads the peer's queued outgoing commands. Anyone else passes 0 and is reset
    /// in ObserveQueue.
    /// </summary>
    private static void WatchOutgoing(float now, float span)
    {
        var queued = PhotonNetwork.IsMasterClient
            ? PhotonNetwork.NetworkingClient?.LoadBalancingPeer?.QueuedOutgoingCommands ?? 0
            : 0;
        ObserveQueue(queued, now, span, PhotonNetwork.IsMasterClient, _settling,
            PhotonNetwork.LocalPlayer?.ActorNumber ?? 0);
    }

    /// <summary>
    /// Reads BytesThisSecond, so it has to run before EndSecondData clears it. Trace with a limit
    /// of 1024 and one-second windows where sender 7 dominates: 1500 sets no run because the
    /// previous sender was 0. Then 1800, 2100 and 2500 make the run 1, 2 and 3 seconds old, so the
    /// third flags sender 7 and restarts the run.
    /// </summary>
    internal static void ObserveQueue(int commands, float now, float span, bool hosting, bool settling,
        int localActor = 0)
    {
        // Level changes, scene instantiation and ownership handovers queue honest
        // commands while everyone loads; only the host outside loading is judged here.
        if (!hosting || settling)
        {
            _lastQueue = 0;
            _queueSender = 0;
            _queueSince = now;
            return;
        }
        var sender = DominantSender(BytesThisSecond, span, FloodKilobytesPerSecond, localActor);
        // Growth without one dominant incoming sender is ignored.
        if (!QueueGrowing(commands, _lastQueue, OutgoingQueueCommands, sender, _queueSender))
        {
            _queueSince = now;
        }
        else if (now - _queueSince >= Firewall.DataFloodSeconds)
        {
            GuardLog.Source.LogWarning($"[Lobby Guard] Outgoing queue grew to {commands} commands; dominant incoming flood sender player #{sender}.");
            FloodFlag(sender,
                $"is flooding while the host's outgoing queue grows ({commands} queued commands)",
                clearCut: true);
            _queueSince = now;
        }
        _lastQueue = commands;
        _queueSender = sender;
    }

    /// <summary>
    /// A non-host, or a host while HostHijack.StandIn holds, sends Hub.FloodNotice each time but
    /// logs only once per actor. The real host flags through Guard and then calls Lockdown.Offer.
    /// </summary>
    private static void FloodFlag(int actor, string reason, bool clearCut = true)
    {
        // Only the host can block; anyone else shows one private warning and
        // passes the notice on to the host.
        if (!PhotonNetwork.IsMasterClient || HostHijack.StandIn)
        {
            Hub.FloodNotice(actor);
            if (Watch.WarnOnce(actor, "network flood"))
            {
                GuardLog.Source.LogWarning(
                    $"[Lobby Guard] {Guard.Describe(PhotonNetwork.CurrentRoom?.GetPlayer(actor), actor)} {reason}. Tell the host; no local player block applied.");
            }
            return;
        }
        Guard.Flag(actor, reason, clearCut, false);
        Lockdown.Offer();
    }

    /// <summary>A queue over the limit, still rising, with the same dominant sender as last time.</summary>
    internal static bool QueueGrowing(int current, int previous, int limit, int sender, int previousSender) =>
        current > limit && current > previous && sender > 0 && sender == previousSender;

    /// <summary>
    /// Returns the remote actor whose bytes over span (floored at 0.25 s) exceed the limit and make
    /// up at least 70% of all remote bytes, otherwise 0. With span 1 and limit 100: 150 KB against
    /// 30 KB from another sender gives 150 ≥ 126, so that actor. Against 80 KB it gives 150 &lt;
    /// 161, so 0. Ties keep the first found.
    /// </summary>
    internal static int DominantSender(
        Dictionary<int, int> bytes, float span, int limit, int localActor = 0)
    {
        var actor = 0;
        var biggest = 0;
        long total = 0;
        foreach (var pair in bytes)
        {
            if (pair.Key <= 0 || pair.Key == localActor)
            {
                continue;
            }
            total += pair.Value;
            if (pair.Value > biggest)
            {
                biggest = pair.Value;
                actor = pair.Key;
            }
        }
        return biggest / Math.Max(0.25f, span) > limit * 1024 && biggest >= total * 0.7 ? actor : 0;
    }

    /// <summary>
    /// True only when the client handling the event is the Client of the game's current voice
    /// connection.
    /// </summary>
    private static bool IsGameVoice(LoadBalancingClient client)
    {
        var voice = CallVoice.GameVoice;
        return voice != null && ((VoiceConnection)voice).Client == client;
    }

    private static bool VoiceEvent(EventData ev)
    {
        // Photon's own room events always pass; the rest only while the sender's voice is not blocked.
        return ev.Code >= (byte)EventCode.PropertiesChanged || !Guard.IsVoiceBlocked(ev.Sender);
    }

    /// <summary>
    /// A nonzero target actor marks a player property change. Only a change without one, whose
    /// Properties hashtable holds the master-client key, counts as a host change.
    /// </summary>
    private static bool IsHostChange(EventData ev)
    {
        var targetActor = ev.Parameters.ContainsKey((byte)ParameterCode.TargetActorNr)
            && ev[(byte)ParameterCode.TargetActorNr] is int actor ? actor : 0;
        if (targetActor == 0
            && ev[(byte)ParameterCode.Properties] is Hashtable properties)
        {
            return properties.ContainsKey((byte)GamePropertyKey.MasterClientId);
        }
        return false;
    }

    /// <summary>
    /// Whole seconds since the actor's last event in the current room, or -1 if nothing was heard
    /// since the room was entered.
    /// </summary>
    internal static int HeardAgo(int actor) =>
        LastHeard.TryGetValue(actor, out var at) ? (int)(Time.unscaledTime - at) : -1;

    private static void Count(int sender)
    {
        CountThisSecond.TryGetValue(sender, out var count);
        CountThisSecond[sender] = count + 1;
    }

    /// <summary>
    /// Order matters: settling is decided first, then the outgoing queue is checked, then the data
    /// totals, which clears the byte counts, then the message rates. Span is floored at 0.25 s, so
    /// close calls do not inflate rates. For example, 600 messages over 1.2 s is 500 per second,
    /// which is not over the limit.
    /// </summary>
    internal static void EndSecond(float now)
    {
        var span = Math.Max(0.25f, now - _windowStart);
        _windowStart = now;
        var generated = LevelGenerator.Instance && LevelGenerator.Instance.Generated;
        if (generated && !_wasGenerated) _quietUntil = now + SettleSeconds;
        _wasGenerated = generated;
        // Settling while the level is not generated, and for 15 s after it becomes generated.
        var settling = !generated || now < _quietUntil;
        _settling = settling;
        WatchOutgoing(now, span);
        EndSecondData(span);
        foreach (var pair in CountThisSecond)
        {
            var perSecond = (int)(pair.Value / span);
            PeakThisLevel.TryGetValue(pair.Key, out var peak);
            if (perSecond > peak)
            {
                PeakThisLevel[pair.Key] = perSecond;
            }
            // Loading a level legitimately erupts for a few seconds; never count it.
            if (perSecond > FloodPerSecond && !settling)
            {
                FloodFlag(pair.Key, $"is flooding the lobby ({perSecond} messages per second; limit {FloodPerSecond})", false);
            }
        }
        CountThisSecond.Clear();
    }

    /// <summary>
    /// Skips the log when nothing was recorded and nothing dropped. The busiest player is picked by
    /// message rate, and the data peak can belong to a different player. Only the level peaks and
    /// the drop count are cleared here.
    /// </summary>
    internal static void LevelSummary()
    {
        if (PeakThisLevel.Count == 0 && _dropped == 0)
        {
            return;
        }
        var busiest = 0;
        var peak = 0;
        foreach (var pair in PeakThisLevel)
        {
            if (pair.Value > peak)
            {
                peak = pair.Value;
                busiest = pair.Key;
            }
        }
        var info = PhotonNetwork.CurrentRoom?.GetPlayer(busiest);
        var dataPeak = 0;
        foreach (var pair in PeakKilobytes)
        {
            dataPeak = Math.Max(dataPeak, pair.Value);
        }
        GuardLog.Source.LogInfo($"[Lobby Guard] Last level: busiest player '{Guard.Trim(info?.NickName)}' peaked at {peak} messages/s (flood limit {FloodPerSecond}); most data from one player {dataPeak} KB/s (limit {FloodKilobytesPerSecond}); {_dropped} messages dropped.");
        PeakThisLevel.Clear();
        PeakKilobytes.Clear();
        _dropped = 0;
    }

    /// <summary>
    /// Limits that can be changed at run time: messages per second, KB per second from one sender,
    /// and queued outgoing commands on the host.
    /// </summary>
    internal static int FloodPerSecond = 500;
    internal static int FloodKilobytesPerSecond = 100;
    internal static int OutgoingQueueCommands = 1024;
    internal static int RpcPerSecond = 250;
    /// <summary>
    /// Join times, joiner flags and joiner peaks are per room and are also cleared when the room
    /// name changes.
    /// </summary>
    private static readonly Dictionary<int, float> JoinedAt = new();
    private static readonly Dictionary<int, int> MessagesThisSecond = new();
    private static readonly HashSet<int> JoinerFlagged = new();
    private static readonly Dictionary<int, (int, int)> JoinerPeak = new();
    /// <summary>
    /// Per-window totals, cleared at the end of each EndSecondData.
    /// </summary>
    private static readonly Dictionary<int, int> BytesThisSecond = new();
    private static readonly Dictionary<int, int> DataStreak = new();
    private static readonly Dictionary<int, int> PeakKilobytes = new();
    private static readonly Dictionary<int, int> RepeatCount = new();
    private static readonly Dictionary<int, float> RepeatStart = new();
    private static readonly Dictionary<int, int> CountThisSecond = new();
    private static readonly Dictionary<int, int> PeakThisLevel = new();
    /// <summary>
    /// Destroy strike counts and burst starts run per burst, and the totals run per level.
    /// </summary>
    private static readonly Dictionary<int, int> DestroyStrikes = new();
    private static readonly Dictionary<int, float> DestroyBurstStart = new();
    private static readonly Dictionary<int, int> DestroyTotal = new();
    /// <summary>
    /// Starts true, so nothing is judged before the first EndSecond has looked at the level.
    /// </summary>
    private static bool _settling = true;

    /// <summary>
    /// Time of each actor's latest event in the room named by _heardRoom.
    /// </summary>
    private static readonly Dictionary<int, float> LastHeard = new();
    private static string? _heardRoom;
    internal static bool Settling => _settling;

    /// <summary>
    /// Returning false skips the original OnEvent, so a dropped event never reaches the game.
    /// Events pass untouched when the guard is off, when this client is outside a room or has no
    /// local player, and for sender 0 or below or this client's own actor. An exception is reported
    /// and the event passes.
    /// </summary>
    [HarmonyPatch(typeof(LoadBalancingClient), nameof(LoadBalancingClient.OnEvent))]
    internal static class OnEventPatch
    {
        // Game events are screened in full; events on the game's voice client only
        // pass through the voice block.
        private static bool Prefix(LoadBalancingClient __instance, EventData photonEvent)
        {
            try
            {
                if (!Guard.On || photonEvent == null || photonEvent.Sender <= 0
                    || !__instance.InRoom || __instance.LocalPlayer == null
                    || photonEvent.Sender == __instance.LocalPlayer.ActorNumber)
                {
                    return true;
                }
                // The main game client is screened in full, the game's voice client only by the
                // voice block, and any other client passes.
                var forward = __instance == PhotonNetwork.NetworkingClient
                    ? GameEvent(__instance, photonEvent)
                    : !IsGameVoice(__instance) || VoiceEvent(photonEvent);
                if (!forward)
                {
                    _dropped++;
                }
                return forward;
            }
            catch (Exception e)
            {
                Suppressed.Report("Lobby Guard firewall", e);
                return true;
            }
        }
    }
}
