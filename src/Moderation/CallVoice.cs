using System;
using System.Reflection;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    // Puts the people on a call on their own voice group: we listen to it and send on it, out of the
    // lobby's channel. After the recorder's group changes the recording is restarted, so everyone's game
    // starts our stream fresh. Once the call is over we go back to the everyone group.
    //
    // The other half is the people's sound: callers' voices lose the lowpass and get the call volume,
    // everyone else gets the outside-call volume, our own talking light stays off for the lobby while
    // we speak only to the call, and the host is told when our microphone is on the call's group.
    internal static class CallVoice
    {
        /// <summary>
        /// The group we listen to, and _appliedRoom is the room it was joined in. 0 means no call
        /// group is joined.
        /// </summary>
        private static byte _applied;
        private static object _appliedRoom;
        /// <summary>
        /// This holds the last host acknowledgement as CallId * 1000 + group. For example, call 7
        /// on group 12 gives 7012. A group is at most 255, so each call/group pair gets its own
        /// value.
        /// </summary>
        private static int _ackedCall;
        private static bool _sentQuiet;
        private static byte _sentOn; // the group our mic stream was last set to
        /// <summary>
        /// This is set while TargetPlayers has been nulled for a call, so the game's voice targets
        /// are invalidated only once after the call ends.
        /// </summary>
        private static bool _targetsCleared;
        internal static PunVoiceClient GameVoice
        {
            get
            {
                // VoiceInstance is null if the field isn't found, and any failure to read it also
                // gives null.
                try { return VoiceInstance?.GetValue(null) as PunVoiceClient; }
                catch { return null; }
            }
        }
        internal static bool TalkingOut => _out;
        internal static byte ListeningGroup => _applied;
        internal static byte SendingGroup
        {
            get
            {
                var voice = GameVoice;
                var rec = voice != null ? LocalRecorder(voice) : null;
                // 255 is returned when no recorder is found, so it can't be mistaken for 0
                // (everyone).
                return rec != null ? rec.InterestGroup : (byte)255;
            }
        }
        // While talking out, the mic stays on the everyone group. The state is a player property, so
        // the others can tell whose voice goes to everyone.
        internal const string OutKey = "ljp.out";
        private static bool _out;
        // For a grace window after the key was last seen down, talking out is still held.
        private const float ReleaseGrace = 0.3f;
        private static float _keyLastDown = -10f;
        // The talk-out toggle. It stays until it is turned off, the call ends, or the mic is muted.
        internal static bool TalkOutKept { get; private set; }
        private static int _keptFor;
        internal static void ToggleTalkOut()
        {
            // The toggle can only be switched on during a call. Switching it off always works. It
            // is tied to this CallId, so a new call drops it.
            TalkOutKept = !TalkOutKept && Calls.OnCall;
            _keptFor = Calls.CallId;
        }
        // The local player's mute: DataDirector.instance's toggleMute.
        internal static bool MyMicMuted
        {
            get { var dir = DataDirector.instance; return dir != null && GameMute(dir); }
        }
        internal static void ToggleMyMic()
        {
            var dir = DataDirector.instance;
            if (dir != null) GameMute(dir) = !GameMute(dir);
        }
        private static bool OutHeld()
        {
            KeyCode key = ModConfig.CallTalkOutKey?.Value ?? KeyCode.None;
            if (!Calls.OnCall || Calls.CallId != _keptFor) TalkOutKept = false; // call over, or a new one
            if (!Calls.OnCall) return false;
            if (!TalkOutKept)
            {
                if (key == KeyCode.None) return false;
                // Holding the key refreshes the grace timer. If the key is released at t=5.0,
                // talking out lasts until t=5.3. This only applies if talking out was already on,
                // so a key that is up never starts it.
                if (Input.GetKey(key)) _keyLastDown = Time.unscaledTime;
                // Off once the key's been GONE for ReleaseGrace (or not pressed at all).
                else if (!_out || Time.unscaledTime - _keyLastDown >= ReleaseGrace) return false;
            }
            var chat = ChatManager.instance;
            // An open chat blocks both the key and the toggle but keeps the toggle set.
            if (chat != null && ChatActive(chat)) return false; // not while chat is open
            var dir = DataDirector.instance;
            if (dir != null && GameMute(dir))                  // and not while muted
            {
                TalkOutKept = false;                           // mute ends the toggle
                return false;
            }
            return true;
        }
        private static void UpdateOut()
        {
            bool now = OutHeld();
            // The property is sent only when the state changes, not every tick.
            if (now == _out) return;
            _out = now;
            ModLog.Calls(now
                ? "Talking to everyone ("
                    + (TalkOutKept ? "from the phone" : "holding " + Calls.KeyName(ModConfig.CallTalkOutKey.Value))
                    + ")."
                : "Back to the call only.");
            try
            {
                var me = PhotonNetwork.LocalPlayer;
                if (me == null) return;
                // A null value removes the property, so players who aren't talking out carry no
                // key.
                me.SetCustomProperties(new Hashtable { [OutKey] = now ? (object)true : null }, null, (WebFlags)null);
            }
            catch { }
        }
        internal static bool IsTalkingOut(int actor)
        {
            // Our own state is read from _out, because our property round-trip lags behind it.
            if (actor == PhotonNetwork.LocalPlayer?.ActorNumber) return _out;
            var p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            // A missing or non-bool property counts as not talking out.
            return p != null && p.CustomProperties.TryGetValue(OutKey, out var v) && v is bool b && b;
        }
        // The actor number behind a voice chat, from its photonView; 0 when it has none.
        internal static int ActorOf(PlayerVoiceChat chat)
        {
            var view = View(chat);
            return view != null ? view.OwnerActorNr : 0;
        }
        internal static bool IsLocal(PlayerVoiceChat chat)
        {
            var view = View(chat);
            return view != null && view.IsMine;
        }
        internal static void Tick()
        {
            try
            {
                UpdateOut();
                byte group = (byte)(Calls.OnCall ? Calls.Group : 0);
                // Nothing to set up or undo: we're off a call, no group is joined, the mic is on
                // everyone, and no voice is moved or opened up.
                if (group == 0 && _applied == 0 && _sentOn == 0 && Moved.Count == 0 && OpenedLowPass.Count == 0) return;
                var voice = GameVoice;
                var client = voice != null ? voice.Client : null;
                // Group subscriptions belong to a room. Forgetting them here makes the next room
                // join the group again from scratch.
                if (client == null || !client.InRoom)
                {
                    _applied = 0;
                    _appliedRoom = null;
                    return;
                }
                object room = client.CurrentRoom;
                // What we listen to: drop the old group (if it was set in this room) and join the new one.
                if (_applied != group || room != _appliedRoom)
                {
                    // The old group is removed only if it was joined in this same room. A new room
                    // has nothing to remove.
                    byte[] remove = _applied != 0 && room == _appliedRoom ? new[] { _applied } : null;
                    byte[] add = group != 0 ? new[] { group } : null;
                    // If the request isn't sent, the state stays unchanged and it is tried again
                    // on the next Tick.
                    if (client.OpChangeGroups(remove, add))
                    {
                        _applied = group;
                        _appliedRoom = room;
                        ModLog.Calls(group == 0
                            ? "Voice back to everyone (left the call's voice group)."
                            : "Voice now private: listening to and sending on call #" + Calls.CallId + "'s voice group.");
                    }
                }
                // What we send on: the call's group, or everyone's while talking out.
                var rec = LocalRecorder(voice);
                bool sending = false;
                if (rec != null)
                {
                    try
                    {
                        byte target = _out ? (byte)0 : group;
                        if (group != 0)
                        {
                            // On a call, TargetPlayers is nulled so the interest group alone
                            // decides who hears us. After the call, invalidating once makes the
                            // game rebuild its targets.
                            rec.TargetPlayers = null;
                            _targetsCleared = true;
                        }
                        else if (_targetsCleared)
                        {
                            _targetsCleared = false;
                            PlayerVoiceChat.VoiceTargetPlayersInvalidate();
                        }
                        if (rec.InterestGroup != target)
                        {
                            rec.InterestGroup = target;
                            PlayerVoiceChat.VoiceTargetPlayersInvalidate();
                            _sentOn = target;
                            if (rec.RestartRecording())
                                Log.Debug("Restarted our voice stream on "
                                    + (target == 0 ? "the lobby's channel" : "call #" + Calls.CallId + "'s voice group")
                                    + " so everyone's game starts it fresh.");
                        }
                        // Sending counts only when the recorder really reports the target group.
                        sending = rec.InterestGroup == target;
                        if (sending) _sentOn = target;
                    }
                    catch { }
                }
                int ack = Calls.CallId * 1000 + group;
                // The host is told once per call and group, and only when we both listen to and
                // send on that group. Talking out stops this until the mic is back on the group.
                if (group != 0 && _applied == group && sending && _ackedCall != ack)
                {
                    _ackedCall = ack;
                    Calls.Joined(Calls.CallId);
                    ModLog.Calls("Microphone on the call's voice group; told the host we're connected.");
                }
                // Resetting the acknowledgement means rejoining the same call tells the host
                // again. Restore runs on every off-call tick and does nothing once both sets are
                // empty.
                if (group == 0)
                {
                    _ackedCall = 0;
                    Restore();
                }
            }
            catch (Exception e) { Log.Debug("Call voice setup: " + e.Message); }
        }
        /// <summary>
        /// PrimaryRecorder is preferred. Without it, the local voice chat's own recorder is used.
        /// </summary>
        private static Recorder LocalRecorder(PunVoiceClient voice)
        {
            var rec = voice.PrimaryRecorder;
            if (rec != null) return rec;
            var mine = PlayerVoiceChat.instance;
            return mine != null ? RecorderOf(mine) : null;
        }
        // Puts the voices we moved onto the microphone mixer back where the game wants them.
        private static void Restore()
        {
            if (Moved.Count > 0)
            {
                foreach (var chat in Moved)
                {
                    if (chat == null) continue;
                    try { chat.ToggleMixer(LobbyMixer(chat), false); }
                    catch { }
                }
                Moved.Clear();
            }
            OpenedLowPass.Clear();
        }
        /// <summary>
        /// Actor 0 means the voice chat has no photonView, so it is skipped.
        /// </summary>
        internal static void Before(PlayerVoiceChat chat)
        {
            int actor = ActorOf(chat);
            if (actor == 0) return;
            // The host applies this to the call's members whenever a call exists (CallId != 0),
            // even if the host isn't on it.
            if (PhotonNetwork.IsMasterClient && Calls.CallId != 0 && Calls.Members.Contains(actor) && !IsTalkingOut(actor))
                Investigate(chat) = 1f;
            // This applies only to other callers' voices, and only while we are on a call
            // ourselves.
            if (Calls.OnCall && !IsLocal(chat) && Calls.Members.Contains(actor))
                SpatialDisable(chat) = 0.2f;
        }
        internal static void After(PlayerVoiceChat chat)
        {
            if (IsLocal(chat))
            {
                Quiet(chat);
                return;
            }
            var lowPass = chat.lowPassLogic;
            if (lowPass == null) return;
            int actor = ActorOf(chat);
            float factor = PlayerVolume.Factor(actor);
            // The per-player factor comes first, then the call or outside volume multiplies on
            // top. For example, a factor of 0.5 with CallVolume 150 gives Volume × 0.75.
            if (factor != 1f) LowPassVolume(lowPass) *= factor;
            if (!Calls.OnCall) return;
            if (Calls.Members.Contains(actor))
            {
                OpenedLowPass.Add(lowPass);
                lowPass.LowPass = false;
                var source = Source(chat);
                var mine = PlayerVoiceChat.instance;
                // The voice is moved to the microphone mixer only when our own voice chat isn't in
                // the lobby mixer. Moved remembers it so Restore can put it back.
                if (!(mine != null && LobbyMixer(mine)) && source != null && chat.mixerMicrophoneSound != null
                    && source.outputAudioMixerGroup != chat.mixerMicrophoneSound)
                {
                    source.outputAudioMixerGroup = chat.mixerMicrophoneSound;
                    Moved.Add(chat);
                }
                // Call volume isn't clamped, so values over 100 make callers louder than the
                // game's level.
                LowPassVolume(lowPass) *= ModConfig.CallVolume.Value / 100f;
                return;
            }
            // This actor isn't a caller, for example after leaving the call, so its lowpass logic
            // is no longer counted as opened up.
            OpenedLowPass.Remove(lowPass);
            // Outside volume is clamped to 0..1. OutsideCallVolume 40 gives × 0.4, and 150 gives ×
            // 1.0.
            LowPassVolume(lowPass) *= Mathf.Clamp01(ModConfig.OutsideCallVolume.Value / 100f);
        }
        // While we talk only to the call, the others are told we're not talking.
        private static void Quiet(PlayerVoiceChat chat)
        {
            if (!Calls.OnCall)
            {
                _sentQuiet = false;
                return;
            }
            bool talking = IsTalking(chat);
            // When we switch to talking out mid-sentence, the lobby is told we're talking again.
            if (_out)
            {
                if (_sentQuiet && talking)
                {
                    var view = View(chat);
                    if (view != null) view.RPC("IsTalkingRPC", RpcTarget.Others, true);
                }
                _sentQuiet = false;
                return;
            }
            // One "not talking" RPC is sent when we start talking. It is re-armed once we stop, so
            // the next sentence sends it again.
            if (talking && !_sentQuiet)
            {
                _sentQuiet = true;
                var view = View(chat);
                if (view != null) view.RPC("IsTalkingRPC", RpcTarget.Others, false);
            }
            else if (!talking) _sentQuiet = false;
        }
        internal static float Level(int actor)
        {
            var chat = ChatOf(actor);
            if (chat == null) return 0f;
            if (IsLocal(chat))
            {
                var rec = chat.GetComponent<Recorder>();
                if (rec == null || !rec.TransmitEnabled || rec.LevelMeter == null) return 0f;
                // The amplitude is scaled by 12 and clamped. For example, 0.05 gives 0.6, and
                // anything from about 0.083 up gives 1. A recorder that isn't transmitting reads
                // 0.
                return Mathf.Clamp01(rec.LevelMeter.CurrentAvgAmp * 12f);
            }
            return Mathf.Clamp01(ClipLoudness(chat) * 12f);
        }
        internal static bool IsMuted(int actor)
        {
            var chat = ChatOf(actor);
            return chat != null && Muted(chat);
        }
        internal static PlayerVoiceChat ChatOf(int actor)
        {
            // The avatars' voice chats are searched first, then RunManager's list for voices with
            // no matching avatar. A null player list is treated as empty.
            foreach (var player in SemiFunc.PlayerGetList() ?? new List<PlayerAvatar>())
            {
                if (player != null && player.photonView != null && player.photonView.OwnerActorNr == actor)
                {
                    var chat = VoiceChatOf(player);
                    if (chat != null) return chat;
                }
            }
            var run = RunManager.instance;
            var chats = run != null ? VoiceChats(run) : null;
            if (chats != null)
            {
                foreach (var chat in chats)
                    if (chat != null && ActorOf(chat) == actor) return chat;
            }
            return null;
        }
        internal static readonly AccessTools.FieldRef<PlayerVoiceChat, bool> IsTalking = AccessTools.FieldRefAccess<PlayerVoiceChat, bool>("isTalking");
        internal static readonly AccessTools.FieldRef<PlayerVoiceChat, float> ClipLoudness = AccessTools.FieldRefAccess<PlayerVoiceChat, float>("clipLoudness");
        internal static readonly AccessTools.FieldRef<PlayerVoiceChat, bool> Muted = AccessTools.FieldRefAccess<PlayerVoiceChat, bool>("toggleMute");
        internal static readonly AccessTools.FieldRef<PlayerVoiceChat, PhotonView> View = AccessTools.FieldRefAccess<PlayerVoiceChat, PhotonView>("photonView");
        internal static readonly AccessTools.FieldRef<PlayerVoiceChat, AudioSource> Source = AccessTools.FieldRefAccess<PlayerVoiceChat, AudioSource>("audioSource");
        internal static readonly AccessTools.FieldRef<PlayerVoiceChat, Recorder> RecorderOf = AccessTools.FieldRefAccess<PlayerVoiceChat, Recorder>("recorder");
        internal static readonly AccessTools.FieldRef<PlayerVoiceChat, float> SpatialDisable = AccessTools.FieldRefAccess<PlayerVoiceChat, float>("SpatialDisableTimer");
        internal static readonly AccessTools.FieldRef<PlayerVoiceChat, float> Investigate = AccessTools.FieldRefAccess<PlayerVoiceChat, float>("investigateTimer");
        internal static readonly AccessTools.FieldRef<PlayerVoiceChat, bool> LobbyMixer = AccessTools.FieldRefAccess<PlayerVoiceChat, bool>("inLobbyMixer");
        internal static readonly AccessTools.FieldRef<PlayerAvatar, PlayerVoiceChat> VoiceChatOf = AccessTools.FieldRefAccess<PlayerAvatar, PlayerVoiceChat>("voiceChat");
        internal static readonly AccessTools.FieldRef<AudioLowPassLogic, float> LowPassVolume = AccessTools.FieldRefAccess<AudioLowPassLogic, float>("Volume");
        /// <summary>
        /// AccessTools.Field gives null when the field isn't found, which GameVoice's ?. handles.
        /// </summary>
        private static readonly FieldInfo VoiceInstance = AccessTools.Field(typeof(PunVoiceClient), "instance"); // not public
        // Callers' lowpass logics we opened up, and the voices we moved onto the microphone mixer.
        internal static readonly HashSet<AudioLowPassLogic> OpenedLowPass = new HashSet<AudioLowPassLogic>();
        private static readonly HashSet<PlayerVoiceChat> Moved = new HashSet<PlayerVoiceChat>();
        private static readonly AccessTools.FieldRef<ChatManager, bool> ChatActive = AccessTools.FieldRefAccess<ChatManager, bool>("chatActive");
        private static readonly AccessTools.FieldRef<DataDirector, bool> GameMute = AccessTools.FieldRefAccess<DataDirector, bool>("toggleMute");
        private static readonly AccessTools.FieldRef<RunManager, List<PlayerVoiceChat>> VoiceChats = AccessTools.FieldRefAccess<RunManager, List<PlayerVoiceChat>>("voiceChats");
    }
}
