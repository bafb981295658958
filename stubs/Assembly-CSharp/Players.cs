// Stand-in for the game's players: the networked avatar ("Player" prefab) with its health, grabber, tumble, death head and voice parts.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

// One per player in the room, made by PhotonNetwork.Instantiate("Player") on its owner's game once that game has
// its first level; it lives across levels, and the per-level flags are reset when a level is left.
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public PhysGrabber physGrabber;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerVoiceChat voiceChat;
    public PlayerDeathHead playerDeathHead;
    public RoomVolumeCheck RoomVolumeCheck;
    public Transform playerTransform;
    public PlayerLocalCamera localCamera;
    PlayerExpression playerExpression;

    public string playerName;
    public string steamID;
    public int playerPing;
    public bool spawned;
    public bool deadSet;
    public bool isDisabled;
    public bool finalHeal;
    public bool outroDone;
    public bool levelAnimationCompleted;
    public bool voiceChatFetched;

    // Builds the prefab's parts; the Photon stand-in instantiates it and gives its view an id and owner.
    internal static GameObject Make()
    {
        var go = new GameObject("Player");
        // Built inactive: Photon wakes it once its views have their ids.
        go.SetActive(false);
        go.AddComponent<PhotonView>();
        go.AddComponent<PlayerHealth>();
        go.AddComponent<PhysGrabber>();
        go.AddComponent<PlayerTumble>();
        go.AddComponent<RoomVolumeCheck>();
        go.AddComponent<PlayerExpression>();
        go.AddComponent<PlayerVoiceChat>();
        var eyes = new GameObject("Camera");
        eyes.transform.SetParent(go.transform);
        eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        eyes.AddComponent<PlayerLocalCamera>();
        var head = new GameObject("Death Head");
        head.transform.SetParent(go.transform);
        head.AddComponent<PhysGrabObject>();
        head.AddComponent<PlayerCosmetics>();
        head.AddComponent<PlayerDeathHead>();
        head.SetActive(false);
        go.AddComponent<PlayerAvatar>();
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabber = GetComponent<PhysGrabber>();
        playerHealth = GetComponent<PlayerHealth>();
        tumble = GetComponent<PlayerTumble>();
        RoomVolumeCheck = GetComponent<RoomVolumeCheck>();
        playerExpression = GetComponent<PlayerExpression>();
        playerDeathHead = GetComponentInChildren<PlayerDeathHead>(true);
        playerTransform = transform;
        localCamera = GetComponentInChildren<PlayerLocalCamera>();
        physGrabber.playerAvatar = this;
        physGrabber.photonView = photonView;
        playerHealth.playerAvatar = this;
        tumble.playerAvatar = this;
        playerDeathHead.playerAvatar = this;
        DontDestroyOnLoad(gameObject);
        GameDirector.instance.PlayerList.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        playerName = photonView.Owner.NickName;
        // Known at once where the room publishes user IDs; elsewhere the owner's own message brings it.
        steamID ??= photonView.Owner.UserId;
        name = "Player " + playerName;
        if (photonView.IsMine)
        {
            instance = this;
            PlayerController.instance.playerAvatarScript = this;
        }
        if (!NetworkManager.instance.instantiatedPlayerAvatarsList.Contains(photonView.Owner))
            NetworkManager.instance.instantiatedPlayerAvatarsList.Add(photonView.Owner);
        StartCoroutine(LateStart());
    }

    void OnDestroy()
    {
        GameDirector.instance?.PlayerList.Remove(this);
        NetworkManager.instance?.instantiatedPlayerAvatarsList.Remove(photonView.Owner);
    }

    // Name tag and the voice link, once the avatar has settled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator LateStart()
    {
        yield return null;
        if (photonView.IsMine) photonView.RPC("AddToStatsManagerRPC", RpcTarget.OthersBuffered, playerName, steamID);
        if (steamID != null && !StatsManager.instance.playerHasCrown.ContainsKey(steamID)) StatsManager.instance.playerHasCrown[steamID] = 0;
        if (!photonView.IsMine)
        {
            var tag = new GameObject("Name Tag").AddComponent<WorldSpaceUIPlayerName>();
            tag.transform.SetParent(transform);
            tag.playerAvatar = this;
            tag.text = tag.gameObject.AddComponent<TextMeshProUGUI>();
            tag.text.text = playerName;
        }
        VoiceChatFetch();
    }

    // The owner tells the others which voice object is its own; players who join later never hear it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void VoiceChatFetch()
    {
        if (!photonView.IsMine) return;
        voiceChat = GetComponent<PlayerVoiceChat>();
        voiceChat.recorder = gameObject.AddComponent<Recorder>();
        voiceChat.recorder.UserData = photonView.ViewID;
        voiceChatFetched = true;
        photonView.RPC("UpdateMyPlayerVoiceChat", RpcTarget.Others, photonView.ViewID);
    }

    // The owner's name and Steam ID, sent to the others (and later joiners) once its character has settled.
    [PunRPC]
    public void AddToStatsManagerRPC(string _playerName, string _steamID)
    {
        playerName = _playerName;
        steamID = _steamID;
    }

    [PunRPC]
    public void UpdateMyPlayerVoiceChat(int photonViewID, PhotonMessageInfo _info)
    {
        voiceChat = PhotonView.Find(photonViewID)?.GetComponent<PlayerVoiceChat>();
        voiceChatFetched = voiceChat != null;
        if (voiceChatFetched) voiceChat.playerAvatar = this;
    }

    // Forgets the level being left; the master spawns everyone again in the next one.
    internal void LevelLeft()
    {
        spawned = false;
        levelAnimationCompleted = false;
        deadSet = false;
        isDisabled = false;
        finalHeal = false;
        playerDeathHead.gameObject.SetActive(false);
        if (photonView.IsMine && PhotonNetwork.InRoom) photonView.RPC("OutroDoneRPC", RpcTarget.All);
    }

    [PunRPC]
    public void OutroDoneRPC() => outroDone = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(Vector3 position, Quaternion rotation) => photonView.RPC("SpawnRPC", RpcTarget.All, position, rotation, false);

    [PunRPC]
    public void SpawnRPC(Vector3 position, Quaternion rotation, bool _revive)
    {
        transform.SetPositionAndRotation(position, rotation);
        spawned = true;
    }

    [PunRPC]
    public void LoadingLevelAnimationCompletedRPC() => levelAnimationCompleted = true;

    // The truck's heal, once per level: less on later moons; everyone is told it was applied.
    internal void FinalHeal()
    {
        finalHeal = true;
        int moon = SemiFunc.MoonLevel();
        playerHealth.HealOther(moon >= 2 ? 25 : moon == 1 ? 35 : 50, true);
        photonView.RPC("FinalHealRPC", RpcTarget.Others);
    }

    [PunRPC]
    public void FinalHealRPC() => finalHeal = true;

    public void PlayerDeath(int enemyIndex) => photonView.RPC("PlayerDeathRPC", RpcTarget.All, enemyIndex);

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC(int enemyIndex)
    {
        deadSet = true;
        isDisabled = true;
        playerHealth.health = 0;
        playerDeathHead.transform.position = transform.position;
        playerDeathHead.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive(bool _revivedByTruck) => photonView.RPC("ReviveRPC", RpcTarget.All, _revivedByTruck);

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveRPC(bool _revivedByTruck, PhotonMessageInfo _info)
    {
        deadSet = false;
        isDisabled = false;
        playerHealth.health = 1;
        transform.position = playerDeathHead.transform.position;
        playerDeathHead.gameObject.SetActive(false);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSendRPC(string _message, PhotonMessageInfo _info) =>
        Debug.Log("Chat " + playerName + ": " + _message);

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerExpressionSetRPC(int _expressionIndex, float _percent) => playerExpression.active.Add(_expressionIndex);

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerExpressionStopRPC(int _expressionIndex) => playerExpression.active.Remove(_expressionIndex);
}

// The player's view: where the eyes are.
public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    PhotonView photonView;
    public int health = 100;
    public int maxHealth = 100;
    public bool godMode;

    void Awake() => photonView = GetComponent<PhotonView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (godMode || playerAvatar.deadSet || !photonView.IsMine) return;
        health = Mathf.Max(0, health - damage);
        photonView.RPC("UpdateHealthRPC", RpcTarget.Others, health, maxHealth, true, false);
        if (health == 0) playerAvatar.PlayerDeath(enemyIndex);
    }

    public void HealOther(int healAmount, bool effect) =>
        photonView.RPC("UpdateHealthRPC", RpcTarget.All, Mathf.Min(maxHealth, health + healAmount), maxHealth, effect, false);

    [PunRPC]
    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool _setInstant)
    {
        health = healthNew;
        maxHealth = healthMax;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public Transform grabbedObjectTransform;
    public float grabRange = 4f;
    public float grabStrength = 1f;
    public float throwStrength = 1f;
    public float overrideGrabRelease;

    // Holding a static object (the truck screen) shows on every game: each copy of this grabber takes or lets go of it there.
    [PunRPC]
    public void GrabStaticRPC(int photonViewId, bool grab)
    {
        StaticGrabObject held = PhotonView.Find(photonViewId)?.GetComponent<StaticGrabObject>();
        if (held == null) return;
        held.playerGrabbing.Remove(this);
        if (grab) held.playerGrabbing.Add(this);
    }

    // The master makes a player let go: every game's copy of the grabber drops the object.
    public void OverrideGrabRelease(int photonViewId, float time) => photonView.RPC("OverrideGrabReleaseRPC", RpcTarget.All, photonViewId, time);

    [PunRPC]
    public void OverrideGrabReleaseRPC(int photonViewId, float time)
    {
        overrideGrabRelease = time;
        GrabStaticRPC(photonViewId, false);
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isTumbling;
    public bool setupDone;

    void Start() => StartCoroutine(Setup());

    // Tumbling is set up with the owner's Steam ID as it stands at this moment; without one it stays broken.
    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator Setup()
    {
        setupDone = !string.IsNullOrEmpty(playerAvatar.steamID);
        yield break;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSet(bool _isTumbling, bool _playerInput, bool _setTumbleTimer = false) => isTumbling = _isTumbling;
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PlayerCosmetics playerCosmetics;
    public PhysGrabObject physGrabObject;
    public bool inExtractionPoint;
    public bool spectated;
    public bool triggered;

    void Awake()
    {
        playerCosmetics = GetComponent<PlayerCosmetics>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    public void Revive() => playerAvatar.Revive(false);

    // The head shows when its player dies and has dropped to the floor a moment later; only then can they be revived.
    void OnEnable() => StartCoroutine(Drop());

    IEnumerator Drop()
    {
        triggered = false;
        yield return new WaitForSeconds(1f);
        triggered = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateParticleColors()
    {
        if (playerCosmetics.colorsEquipped.Length == 0) return;
    }

    [PunRPC]
    public void SetupColorsRPC(int[] _colors)
    {
        playerCosmetics.colorsEquipped = _colors;
        UpdateParticleColors();
    }

    [PunRPC]
    public void SetupRPC(string _steamID) => triggered = false;
}

public class PlayerCosmetics : MonoBehaviour
{
    public int[] colorsEquipped = new int[0];
}

public class PlayerExpression : MonoBehaviour
{
    public class ExpressionSettings
    {
    }

    public List<ExpressionSettings> expressions = new List<ExpressionSettings> { new ExpressionSettings(), new ExpressionSettings() };
    internal readonly HashSet<int> active = new HashSet<int>();
}

public class PlayerVoiceChat : MonoBehaviour
{
    public static PlayerVoiceChat instance;
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public Recorder recorder;
    public AudioSource audioSource;
    public AudioLowPassLogic lowPassLogic;
    public AudioMixerGroup mixerMicrophoneSound;
    public float SpatialDisableTimer;
    public float clipLoudness;
    public float investigateTimer;
    public float voiceGain = 0.5f;
    public bool inLobbyMixer;
    public bool isTalking;
    public bool toggleMute;
    public int[] voiceTargets = new int[0];

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        audioSource = gameObject.AddComponent<AudioSource>();
        lowPassLogic = gameObject.AddComponent<AudioLowPassLogic>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (photonView.IsMine) instance = this;
        ToggleMixer(SemiFunc.MenuLevel());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (recorder == null || !photonView.IsMine) return;
        bool talking = recorder.TransmitEnabled && !toggleMute;
        if (talking == isTalking) return;
        isTalking = talking;
        photonView.RPC("IsTalkingRPC", RpcTarget.Others, talking);
    }

    [PunRPC]
    public void IsTalkingRPC(bool _isTalking) => isTalking = _isTalking;

    public void ToggleMixer(bool _lobby, bool _spectate = false) => inLobbyMixer = _lobby;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VoiceTargetPlayersSet(int[] _voiceActorNumbers) => voiceTargets = _voiceActorNumbers;

    public static void VoiceTargetPlayersInvalidate() => instance?.VoiceTargetPlayersSet(new int[0]);
}

public class AudioLowPassLogic : MonoBehaviour
{
    public bool LowPass;
    public float Volume = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CheckLogic() => Volume = LowPass ? 0.5f : 1f;
}

public class AudioButtonPushToTalk : MonoBehaviour
{
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public bool DebugEnergy;

    void Awake() => instance = this;
}

public class PlayerCollisionStand : MonoBehaviour
{
    public static PlayerCollisionStand instance;
    public LayerMask LayerMask;

    void Awake() => instance = this;
}

public class PlayerAvatarMenu : MonoBehaviour
{
    public Transform cameraAndStuff;
}

public class PlayerAvatarMenuHover : MonoBehaviour
{
    public PlayerAvatarMenu playerAvatarMenu;
}

public class WorldSpaceUIPlayerName : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public TextMeshProUGUI text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() => text.text = playerAvatar.playerName;
}

public class EyeLines : MonoBehaviour
{
    public readonly List<PlayerAvatar> players = new List<PlayerAvatar>();

    public void InitializeLine(PlayerAvatar _player) => players.Add(_player);
}

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;

    // Every game uncovers on its map the room it sees a spawned player standing in, and knows when that room is the truck.
    void Update()
    {
        if (!GetComponent<PlayerAvatar>().spawned) return;
        inTruck = false;
        foreach (Collider room in Physics.OverlapSphere(transform.position + Vector3.up, 0.1f, LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide))
        {
            room.GetComponent<RoomVolume>()?.SetExplored();
            inTruck |= (SemiFunc.RunIsLevel() || SemiFunc.RunIsLobby()) && room.GetComponentInParent<StartRoom>() != null;
        }
    }
}
