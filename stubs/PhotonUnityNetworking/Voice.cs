// Stand-in for Photon Voice (core, Unity and PUN parts): voice connection, recorder and speaker components that keep their settings, with no audio.
using System.Runtime.CompilerServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Voice
{
    public interface ILevelMeter
    {
        float CurrentAvgAmp { get; }
    }

    // A voice client of its own: PunVoiceClient connects it to the relay and keeps it in a voice room beside PUN's room.
    public class LoadBalancingTransport : LoadBalancingClient
    {
        /// <summary>The interest groups this voice client listens to; no audio travels, so only the set is kept.</summary>
        public readonly System.Collections.Generic.HashSet<byte> Groups = new System.Collections.Generic.HashSet<byte>();

        public bool OpChangeGroups(byte[] groupsToRemove, byte[] groupsToAdd)
        {
            if (groupsToRemove != null) foreach (byte g in groupsToRemove) Groups.Remove(g);
            if (groupsToAdd != null) foreach (byte g in groupsToAdd) Groups.Add(g);
            return true;
        }
    }
}

namespace Photon.Voice.Unity
{
    public class VoiceConnection : MonoBehaviour
    {
        public Photon.Voice.LoadBalancingTransport Client { get; } = new Photon.Voice.LoadBalancingTransport();

        public Recorder PrimaryRecorder { get; set; }
    }

    public class Recorder : MonoBehaviour
    {
        public object InputFactory { get; set; }

        public byte InterestGroup { get; set; }

        // No audio is captured, so there is nothing to measure.
        public Photon.Voice.ILevelMeter LevelMeter => null;

        public bool RecordingEnabled { get; set; }

        public int[] TargetPlayers { get; set; }

        public bool TransmitEnabled { get; set; }

        /// <summary>Sent with this recorder's voice; PUN's voice view puts its PhotonView's id here.</summary>
        public object UserData { get; set; }

        // Restarting only makes sense while recording.
        public bool RestartRecording() => RecordingEnabled;
    }

    public class Speaker : MonoBehaviour
    {
    }
}

namespace Photon.Voice.PUN
{
    public class PunVoiceClient : Photon.Voice.Unity.VoiceConnection
    {
        // Photon Voice's own event; here it carries a voice's id and user data to the others in the voice room.
        private const byte VoiceEvent = 202;
        private static PunVoiceClient instance;
        private Room sentIn;

        private void Awake()
        {
            if (instance == null) instance = this;
            Client.EventReceived += e =>
            {
                if (e.Code == VoiceEvent && e.CustomData is object[] voice && InstantiateSpeakerForRemoteVoice(e.Sender, (byte)voice[0], voice[1]) != null)
                    Debug.Log("Playing the voice of voice player #" + e.Sender + ".");
            };
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        // As PUN's voice client does with auto-join: follows PUN into a voice room named after PUN's room, and out of it.
        private void Update()
        {
            var client = Client;
            string room = Photon.Pun.PhotonNetwork.InRoom ? Photon.Pun.PhotonNetwork.CurrentRoom.Name + "_voice_" : null;
            if (client.InRoom && client.CurrentRoom.Name != room) client.OpLeaveRoom();
            else if (room != null && (client.State == ClientState.PeerCreated || client.State == ClientState.Disconnected))
                client.ConnectToServer(Photon.StandIn.Server.Address, Photon.Pun.PhotonNetwork.AuthValues?.UserId);
            else if (room != null && client.State == ClientState.ConnectedToMasterServer)
                client.OpJoinOrCreateRoom(new EnterRoomParams { RoomName = room, RoomOptions = new RoomOptions { IsVisible = false } });
            client.Service();
            // Once in the voice room, this game's recorder goes out as a voice, kept in the room's cache for later joiners.
            if (!client.InRoom || sentIn == client.CurrentRoom) return;
            var recorder = PrimaryRecorder ?? FindObjectOfType<Photon.Voice.Unity.Recorder>();
            if (recorder == null) return;
            sentIn = client.CurrentRoom;
            client.OpRaiseEvent(VoiceEvent, new object[] { (byte)1, recorder.UserData }, new RaiseEventOptions { CachingOption = EventCaching.AddToRoomCache });
        }

        // Called for each remote voice, with the user data its sender gave it; the speaker plays it (no audio here).
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual Photon.Voice.Unity.Speaker InstantiateSpeakerForRemoteVoice(int playerId, byte voiceId, object userData) =>
            new GameObject("Speaker " + playerId).AddComponent<Photon.Voice.Unity.Speaker>();
    }
}
