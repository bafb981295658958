using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;
using RT = Photon.Pun.RpcTarget;

namespace LateJoinPlus.Moderation
{
    // A call makes a group's voice private. Photon Voice routes audio by
    // interest group, so putting the group on every member's recorder and
    // listener does it, by changing group membership rather than by
    // filtering captured audio.
    internal static class CallVoice
    {
        /// <summary>
        /// Game-private fields read and written by name. A rename in the game breaks these at type
        /// initialisation, which fails the whole class.
        /// </summary>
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
        static readonly FieldInfo VoiceInstance = AccessTools.Field(typeof(PunVoiceClient), "instance");

        // Low-pass filters we've switched off for call members.
        internal static readonly HashSet<AudioLowPassLogic> Clear = new HashSet<AudioLowPassLogic>();
        // avatars we've pointed at the mixer group the mic plays through, to undo
        static readonly HashSet<PlayerVoiceChat> Moved = new HashSet<PlayerVoiceChat>();

        internal static PunVoiceClient GameVoice
        {
            // Null when the game has no voice client yet or the field lookup failed; any
            // reflection error is also treated as no client.
            get { try { return VoiceInstance?.GetValue(null) as PunVoiceClient; } catch { return null; } }
        }

        /// <summary>
        /// Room-wide player property that tells every client who is currently talking to everyone.
        /// It is removed rather than set to false when released.
        /// </summary>
        internal const string OutKey = "ljp.out";
        static bool _out;
        internal static bool TalkingOut { get { return _out; } }

        /// <summary>
        /// Seconds the talk-out state survives after the key is let go, so a key-bounce or a missed
        /// frame doesn't flip the voice group and restart the stream.
        /// </summary>
        const float ReleaseGrace = 0.3f;

        static readonly AccessTools.FieldRef<ChatManager, bool> ChatActive = AccessTools.FieldRefAccess<ChatManager, bool>("chatActive");
        static readonly AccessTools.FieldRef<DataDirector, bool> GameMute = AccessTools.FieldRefAccess<DataDirector, bool>("toggleMute");

        static float _keyLastDown = -10f;

        /// <summary>
        /// Talk-out only counts while on a call with a key bound, and never while chat is open or
        /// the game's own mute is on.
        /// </summary>
        static bool OutHeld()
        {
            KeyCode key = ModConfig.CallTalkOutKey?.Value ?? KeyCode.None;
            if (!Calls.OnCall || key == KeyCode.None) return false;

            // The grace only extends an existing talk-out; a release before talk-out ever started
            // returns false at once.
            if (Input.GetKey(key)) _keyLastDown = Time.unscaledTime;
            else if (!_out || Time.unscaledTime - _keyLastDown >= ReleaseGrace) return false;

            ChatManager chat = ChatManager.instance;
            if (chat != null && ChatActive(chat)) return false;

            DataDirector dd = DataDirector.instance;
            if (dd != null && GameMute(dd)) return false;
            return true;
        }

        static void UpdateOut()
        {
            bool want = OutHeld();
            // Acts only on a change, so the property is sent once per press or release, not every
            // frame.
            if (want == _out) return;

            _out = want;
            ModLog.Calls(want
                ? "Talking to everyone (holding " + Calls.KeyName(ModConfig.CallTalkOutKey.Value) + ")."
                : "Back to the call only.");
            try
            {
                Player player = PhotonNetwork.LocalPlayer;
                if (player == null) return;
                Hashtable props = new Hashtable();
                // Setting null removes the key from the player's properties, so a stale true never
                // lingers for others.
                props[OutKey] = want ? (object)true : null;
                player.SetCustomProperties(props);
            }
            catch { }
        }

        internal static bool IsTalkingOut(int actor)
        {
            // The local answer comes from our own state, since our property update may not have
            // come back from the server yet.
            if (actor == PhotonNetwork.LocalPlayer?.ActorNumber) return _out;
            Player player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            object value;
            return player != null && player.CustomProperties.TryGetValue(OutKey, out value) && value is bool && (bool)value;
        }

        // ---- the network's groups ----------------------------------------

        const byte None = 0;
        // The group we've joined to listen on.
        static byte _applied = None;
        // The room we applied into. Groups live in the room, so a new room
        // means the old membership is already gone.
        static object _appliedRoom;
        // The call (and group) we've reported as connected.
        static int _ackedCall;

        internal static byte ListeningGroup { get { return _applied; } }

        /// <summary>
        /// 255 means no recorder could be found; it isn't a group we ever assign.
        /// </summary>
        internal static byte SendingGroup
        {
            get
            {
                PunVoiceClient voice = GameVoice;
                Recorder recorder = voice != null ? LocalRecorder(voice) : null;
                return recorder != null ? recorder.InterestGroup : (byte)255;
            }
        }

        // ---- setup --------------------------------------------------------

        internal static int ActorOf(PlayerVoiceChat chat)
        {
            PhotonView view = View(chat);
            return view != null ? view.OwnerActorNr : 0;
        }

        internal static bool IsLocal(PlayerVoiceChat chat)
        {
            PhotonView view = View(chat);
            return view != null && view.IsMine;
        }

        /// <summary>
        /// Per-frame. It joins or leaves the call's interest group, points the recorder at the
        /// group, reports connection once, and undoes local changes when off a call.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                UpdateOut();

                byte want = (byte)(Calls.OnCall ? Calls.Group : 0);
                // Nothing held, nothing sent and nothing to undo, so the network is left alone.
                if (want == 0 && _applied == 0 && _sentOn == 0 && Moved.Count == 0 && Clear.Count == 0) return;

                PunVoiceClient voice = GameVoice;
                Photon.Voice.LoadBalancingTransport transport = voice != null ? voice.Client : null;
                if (transport == null || !transport.InRoom)
                {
                    // Out of a voice room, membership is already gone; forgetting it forces a
                    // fresh join once back in.
                    _applied = None;
                    _appliedRoom = null;
                    return;
                }

                object room = transport.CurrentRoom;

                // Leave the group we hold (only if it's still in this room),
                // then join the call's.
                if (_applied != want || room != _appliedRoom)
                {
                    // Leaving a group from a previous room would be sent to a room that doesn't
                    // hold it, so only the join is sent then.
                    byte[] off = _applied != 0 && room == _appliedRoom ? new byte[] { _applied } : null;
                    byte[] on = want != 0 ? new byte[] { want } : null;

                    // State is recorded only if the operation was accepted; otherwise the next
                    // frame retries.
                    if (transport.OpChangeGroups(off, on))
                    {
                        _applied = want;
                        _appliedRoom = room;
                        ModLog.Calls(want == 0
                            ? "Voice back to everyone (left the call's voice group)."
                            : "Voice now private: listening to and sending on call #" + Calls.CallId + "'s voice group.");
                    }
                }

                Recorder recorder = LocalRecorder(voice);
                bool sendingOnWantedGroup = false;
                if (recorder != null)
                {
                    try
                    {
                        byte send = want;
                        // Talking out sends on group 0, the default that everyone receives, while
                        // still listening on the call's group.
                        if (_out) send = None;
                        // Explicit target players would override the interest group, so they're
                        // cleared while on a call.
                        if (want != None) recorder.TargetPlayers = null;

                        if (recorder.InterestGroup != send)
                        {
                            recorder.InterestGroup = send;
                            PlayerVoiceChat.VoiceTargetPlayersInvalidate();

                            // The group is bound when the recording stream
                            // opens, so restart it to put the change on the
                            // network.
                            _sentOn = send;
                            if (recorder.RestartRecording())
                                Log.Debug("Restarted our voice stream on " + (send == None ? "the lobby's channel" : "call #" + Calls.CallId + "'s voice group") + " so everyone's game starts it fresh.");
                        }

                        sendingOnWantedGroup = recorder.InterestGroup == send;
                        if (sendingOnWantedGroup) _sentOn = send;
                    }
                    catch { }
                }

                // Done when we hold the group AND our voice is actually going
                // out on it.
                int key = (Calls.CallId * 1000) + want;
                if (want != None && _applied == want && sendingOnWantedGroup && _ackedCall != key)
                {
                    _ackedCall = key;
                    Calls.Joined(Calls.CallId);
                    ModLog.Calls("Microphone on the call's voice group; told the host we're connected.");
                }
                // Off a call, the next call re-acknowledges, and mixer and low-pass changes are
                // undone.
                if (want == None) { _ackedCall = 0; Restore(); }
            }
            catch (Exception e)
            {
                Log.Debug("Call voice setup: " + e.Message);
            }
        }

        /// <summary>
        /// The primary recorder comes first. If the client has none, the one on our own voice chat
        /// object is used.
        /// </summary>
        static Recorder LocalRecorder(PunVoiceClient voice)
        {
            Recorder recorder = voice.PrimaryRecorder;
            if (recorder != null) return recorder;

            PlayerVoiceChat mine = PlayerVoiceChat.instance;
            return mine != null ? RecorderOf(mine) : null;
        }

        /// <summary>
        /// Puts moved avatars back on the mixer matching the lobby-mixer flag. Destroyed avatars
        /// are skipped.
        /// </summary>
        static void Restore()
        {
            if (Moved.Count > 0)
            {
                foreach (PlayerVoiceChat chat in Moved)
                {
                    if (chat != null)
                    {
                        try { chat.ToggleMixer(LobbyMixer(chat)); }
                        catch { }
                    }
                }
                Moved.Clear();
            }
            Clear.Clear();
        }

        // ---- each frame, around the game's own voice code ------------------

        internal static void Before(PlayerVoiceChat chat)
        {
            int actor = ActorOf(chat);
            if (actor == 0) return;

            // The host holds the investigation timer up for call members who
            // aren't talking to everyone.
            if (PhotonNetwork.IsMasterClient && Calls.CallId != 0 && Calls.Members.Contains(actor) && !IsTalkingOut(actor))
                Investigate(chat) = 1f;

            // Spatialization is dropped for other call members.
            if (Calls.OnCall && !IsLocal(chat) && Calls.Members.Contains(actor))
                SpatialDisable(chat) = 0.2f;
        }

        static readonly AccessTools.FieldRef<RunManager, List<PlayerVoiceChat>> VoiceChats = AccessTools.FieldRefAccess<RunManager, List<PlayerVoiceChat>>("voiceChats");

        internal static PlayerVoiceChat ChatOf(int actor)
        {
            // Avatars are tried first, then the run manager's voice list, which can hold voices
            // without an avatar.
            foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList() ?? new List<PlayerAvatar>())
            {
                if (avatar == null || avatar.photonView == null || avatar.photonView.OwnerActorNr != actor) continue;
                PlayerVoiceChat chat = VoiceChatOf(avatar);
                if (chat != null) return chat;
            }

            RunManager run = RunManager.instance;
            List<PlayerVoiceChat> chats = run != null ? VoiceChats(run) : null;
            if (chats == null) return null;
            foreach (PlayerVoiceChat chat in chats)
            {
                if (chat != null && ActorOf(chat) == actor) return chat;
            }
            return null;
        }

        /// <summary>
        /// A 0–1 meter value. Amplitude is scaled by 12, so 0.05 shows as 0.6, and anything from
        /// about 0.083 up is full.
        /// </summary>
        internal static float Level(int actor)
        {
            PlayerVoiceChat chat = ChatOf(actor);
            if (chat == null) return 0f;

            if (IsLocal(chat))
            {
                Recorder recorder = chat.GetComponent<Recorder>();
                if (recorder == null || !recorder.TransmitEnabled || recorder.LevelMeter == null) return 0f;
                // Our own mic reads zero whenever transmission is off.
                return Mathf.Clamp01(recorder.LevelMeter.CurrentAvgAmp * 12f);
            }

            return Mathf.Clamp01(ClipLoudness(chat) * 12f);
        }

        internal static bool IsMuted(int actor)
        {
            PlayerVoiceChat chat = ChatOf(actor);
            return chat != null && Muted(chat);
        }

        /// <summary>
        /// Runs after the game's update and scales the volume the game just computed, so each
        /// factor multiplies that frame's value only.
        /// </summary>
        internal static void After(PlayerVoiceChat chat)
        {
            // Our own voice is never played back locally; we only manage what others are told
            // about our talking.
            if (IsLocal(chat)) { Quiet(chat); return; }

            AudioLowPassLogic low = chat.lowPassLogic;
            if (low == null) return;

            // The same local loudness control every voice already has,
            // applied before the call rule below.
            int actor = ActorOf(chat);
            float gain = PlayerVolume.Factor(actor);
            if (gain != 1f) LowPassVolume(low) *= gain;

            if (!Calls.OnCall) return;

            // Per-player gain applies in and out of calls; the call factor comes after it.
            bool members = Calls.Members.Contains(ActorOf(chat));
            if (members)
            {
                // The game deliberately muffles distant voices. Over a call
                // that read as other people being far away.
                Clear.Add(low);
                low.LowPass = false;

                // Call members are played through the mixer group the mic
                // plays through, unless we're in the lobby mixer ourselves.
                //
                // Assigned, never toggled, so a missed update can't leave a
                // voice on the wrong group.
                AudioSource source = Source(chat);
                PlayerVoiceChat mine = PlayerVoiceChat.instance;
                if (mine == null || !LobbyMixer(mine))
                {
                    if (source != null && chat.mixerMicrophoneSound != null && source.outputAudioMixerGroup != chat.mixerMicrophoneSound)
                    {
                        source.outputAudioMixerGroup = chat.mixerMicrophoneSound;
                        Moved.Add(chat);
                    }
                }
                // Scaled by the call volume setting.
                LowPassVolume(low) *= ModConfig.CallVolume.Value / 100f;
            }
            else
            {
                // Undo the clearing if this person was in the call last frame.
                Clear.Remove(low);
                // Someone outside the call, heard at the outside-call level.
                LowPassVolume(low) *= Mathf.Clamp01(ModConfig.OutsideCallVolume.Value / 100f);
            }
        }

        // Whether we've told the others we're not talking, so it's sent once.
        // Reset when we leave the call.
        static bool _sentQuiet;
        // The group our voice was last sent on.
        static byte _sentOn;

        /// <summary>
        /// The talking indicator is reset whenever we leave the call, so the first talk on the next
        /// call is reported again.
        /// </summary>
        static void Quiet(PlayerVoiceChat chat)
        {
            if (!Calls.OnCall) { _sentQuiet = false; return; }

            // Talking to everyone: let the others see it again.
            bool sending = IsTalking(chat);
            if (_out)
            {
                // Only re-announced if we had hidden it and are still talking; otherwise the
                // game's own RPC takes care of it.
                if (_sentQuiet && sending)
                {
                    PhotonView view = View(chat);
                    if (view != null) view.RPC("IsTalkingRPC", RT.Others, true);
                }
                _sentQuiet = false;
                return;
            }

            // While we talk on the call, tell the others once that we're not
            // talking, since they don't hear us.
            if (sending && !_sentQuiet)
            {
                _sentQuiet = true;
                PhotonView view = View(chat);
                if (view != null) view.RPC("IsTalkingRPC", RT.Others, false);
            }
            else if (!sending)
            {
                _sentQuiet = false;
            }
        }
    }
}
