// Stand-in for the game's managers: game settings, build, stats, the PUN manager, input, chat and the Steam lobby wrapper.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Steamworks.Data;
using Steamworks.StandIn;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public enum LobbyTypes { Private, Public, Match }

    public static GameManager instance;
    public bool localTest;
    public int maxPlayers = 6;
    public int maxPlayersPhoton = 6;
    public bool connectRandom;
    public LobbyTypes lobbyType = LobbyTypes.Public;
    readonly Dictionary<string, float> microphoneSettings = new Dictionary<string, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => instance = this;

    public static bool Multiplayer() => PhotonNetwork.InRoom;

    public float PlayerMicrophoneSettingGet(string _name) => microphoneSettings.TryGetValue(_name, out float value) ? value : 0.5f;

    public void PlayerMicrophoneSettingSet(string _name, float _value) => microphoneSettings[_name] = _value;

    public void SetConnectRandom(bool _connectRandom) => connectRandom = _connectRandom;

    // The new limit also applies at once to the room this game hosts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxPlayers(int _target)
    {
        maxPlayers = _target;
        maxPlayersPhoton = _target;
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) PhotonNetwork.CurrentRoom.MaxPlayers = maxPlayersPhoton;
    }
}

public class DataDirector : MonoBehaviour
{
    public enum SettingType { Text }

    public static DataDirector instance;
    public string networkServerName;
    public bool toggleMute;

    void Awake() => instance = this;
}

public class BuildManager : MonoBehaviour
{
    public class Version
    {
        public string title;
    }

    public static BuildManager instance;
    public Version version = new Version { title = "v0.2.1" };

    void Awake() => instance = this;
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;

    void Awake() => instance = this;
}

// The run's numbers, kept in dictionaries by name (keys are Steam IDs or item names).
public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, string> item = new Dictionary<string, string>();
    public Dictionary<string, int> runStats = new Dictionary<string, int> { ["level"] = 0, ["currency"] = 0, ["save level"] = 0 };
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> itemStatBattery = new Dictionary<string, int>();
    public Dictionary<string, int> playerHasCrown = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot1 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot2 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot3 = new Dictionary<string, int>();
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries;
    public string saveFileCurrent;
    Dictionary<string, Dictionary<string, int>> saved;

    void Awake()
    {
        instance = this;
        dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>
        {
            ["runStats"] = runStats, ["itemsPurchased"] = itemsPurchased, ["itemStatBattery"] = itemStatBattery,
            ["playerHasCrown"] = playerHasCrown, ["playerUpgradeHealth"] = playerUpgradeHealth,
            ["playerInventorySpot1"] = playerInventorySpot1, ["playerInventorySpot2"] = playerInventorySpot2,
            ["playerInventorySpot3"] = playerInventorySpot3,
        };
        // One count a player for each of the game's other player upgrades.
        foreach (string upgrade in new[] { "Stamina", "Speed", "Strength", "Range", "Throw", "ExtraJump", "Launch", "TumbleWings", "TumbleClimb", "CrouchRest", "DeathHeadBattery", "MapPlayerCount" })
            dictionaryOfDictionaries["playerUpgrade" + upgrade] = new Dictionary<string, int>();
        AddItem("Item Gun", SemiFunc.itemType.gun);
        AddItem("Item Health Pack", SemiFunc.itemType.healthPack);
        AddItem("Item Grenade", SemiFunc.itemType.grenade);
    }

    void AddItem(string name, SemiFunc.itemType type)
    {
        var made = ScriptableObject.CreateInstance<Item>();
        made.name = made.itemName = name;
        made.itemType = type;
        made.prefab = new PrefabRef { PrefabName = name, ResourcePath = "Items/" + name };
        itemDictionary[name] = made;
        itemsPurchased[name] = 0;
        // The master spawns more copies as room objects; every client builds one like the level's own.
        Photon.StandIn.Prefabs.Register(made.prefab.ResourcePath, () =>
        {
            var go = new GameObject(name);
            go.AddComponent<PhotonView>();
            go.AddComponent<ItemAttributes>().item = made;
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<PhysGrabObjectImpactDetector>();
            go.AddComponent<ItemEquippable>();
            if (type == SemiFunc.itemType.gun) go.AddComponent<ItemBattery>();
            return go;
        });
    }

    public void ItemRemove(string instanceName)
    {
        item.Remove(instanceName);
        itemStatBattery.Remove(instanceName);
    }

    // A player's inventory slot holds the item's instance (by its name's hash); an empty name clears the slot.
    public void PlayerInventoryUpdate(string _steamID, string itemName, int spot, bool sync = false)
    {
        Dictionary<string, int> slots = spot == 0 ? playerInventorySpot1 : spot == 1 ? playerInventorySpot2 : playerInventorySpot3;
        if (string.IsNullOrEmpty(itemName)) slots.Remove(_steamID);
        else slots[_steamID] = itemName.GetHashCode();
        if (sync && SemiFunc.IsMultiplayer() && SemiFunc.IsMasterClient())
            PunManager.instance.photonView.RPC("UpdateStatRPC", RpcTarget.Others, "playerInventorySpot" + (spot + 1), _steamID, slots.TryGetValue(_steamID, out int held) ? held : 0);
    }

    // Keeps a copy of every dictionary as the save file.
    public void SaveFileSave()
    {
        saveFileCurrent ??= "REPO_SAVE_1";
        // The save stays in memory here and no file is written, unlike the game, whose saved runs
        // can still be loaded after it restarts.
        saved = dictionaryOfDictionaries.ToDictionary(d => d.Key, d => new Dictionary<string, int>(d.Value));
    }
}

// Carries the run's stats between games on a scene view with the same id everywhere.
public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    public PhotonView photonView;
    public bool syncStripPlayers;

    void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunStatSet(string statName, int value)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        StatsManager.instance.runStats[statName] = value;
        if (SemiFunc.IsMultiplayer()) photonView.RPC("UpdateStatRPC", RpcTarget.Others, "runStats", statName, value);
    }

    // The master sends every dictionary; with syncStripPlayers the per-player ones stay out.
    public void SyncAllDictionaries()
    {
        if (!SemiFunc.IsMasterClient()) return;
        foreach (var dictionary in StatsManager.instance.dictionaryOfDictionaries)
        {
            if (syncStripPlayers && dictionary.Key.StartsWith("player")) continue;
            foreach (var entry in dictionary.Value)
                photonView.RPC("UpdateStatRPC", RpcTarget.Others, dictionary.Key, entry.Key, entry.Value);
        }
    }

    [PunRPC]
    public void UpdateStatRPC(string dictionaryName, string key, int value) =>
        StatsManager.instance.dictionaryOfDictionaries[dictionaryName][key] = value;

    [PunRPC]
    public void TesterUpgradeCommandRPC(string _steamID, string upgradeName, int upgradeNum)
    {
        Dictionary<string, int> upgrades = StatsManager.instance.dictionaryOfDictionaries["playerUpgrade" + upgradeName];
        upgrades[_steamID] = (upgrades.TryGetValue(_steamID, out int had) ? had : 0) + upgradeNum;
        // Each step also changes the player's character on every game.
        PlayerAvatar avatar = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
        if (avatar == null) return;
        if (upgradeName == "Health") avatar.playerHealth.maxHealth += 20 * upgradeNum;
        else if (upgradeName == "Strength") avatar.physGrabber.grabStrength += 0.2f * upgradeNum;
        else if (upgradeName == "Throw") avatar.physGrabber.throwStrength += 0.3f * upgradeNum;
        else if (upgradeName == "Range") avatar.physGrabber.grabRange += upgradeNum;
    }

    [PunRPC]
    public void SetItemNameRPC(string name, int photonViewID)
    {
        ItemAttributes attributes = PhotonView.Find(photonViewID)?.GetComponent<ItemAttributes>();
        if (attributes != null) attributes.instanceName = name;
    }

    [PunRPC]
    public void UpdateShoppingCostRPC(int value) => ShopManager.instance.totalCost = value;

    [PunRPC]
    public void SyncHaul(int value) => RoundDirector.instance.totalHaul = value;
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public bool chatActive;

    void Awake() => instance = this;

    public bool StateIsActive() => chatActive;
}

public enum InputKey { Chat, QuickChat, Back, Left, Right, Up, Down, Sprint, Tab, Interact, Jump }

// Keys the player holds, and controls the game takes away for a while.
public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public List<InputKey> disableControlsIncludeList = new List<InputKey>();
    public float disableControlsIncludeTimer;
    public float disableMovementTimer;
    public float disableAimingTimer;
    readonly Dictionary<InputKey, KeyCode> keys = new Dictionary<InputKey, KeyCode>
    {
        [InputKey.Chat] = KeyCode.T, [InputKey.QuickChat] = KeyCode.Y, [InputKey.Back] = KeyCode.Escape, [InputKey.Left] = KeyCode.A,
        [InputKey.Right] = KeyCode.D, [InputKey.Up] = KeyCode.W, [InputKey.Down] = KeyCode.S, [InputKey.Sprint] = KeyCode.LeftShift,
        [InputKey.Tab] = KeyCode.Tab, [InputKey.Interact] = KeyCode.E, [InputKey.Jump] = KeyCode.Space,
    };

    void Awake() => instance = this;

    void Update()
    {
        disableMovementTimer -= Time.deltaTime;
        disableAimingTimer -= Time.deltaTime;
        if ((disableControlsIncludeTimer -= Time.deltaTime) <= 0f) disableControlsIncludeList.Clear();
    }

    internal bool Held(InputKey key) => !disableControlsIncludeList.Contains(key) && Input.GetKey(keys[key]);

    internal bool Down(InputKey key) => !disableControlsIncludeList.Contains(key) && Input.GetKeyDown(keys[key]);

    public string GetKeyString(InputKey key) => keys[key].ToString();

    public void DisableMovement(float time) => disableMovementTimer = time;

    public void DisableAiming(float time) => disableAimingTimer = time;

    public void DisableControlsSpecific(float time, List<InputKey> keys)
    {
        disableControlsIncludeList = keys.ToList();
        disableControlsIncludeTimer = time;
    }

    public void DisableControlsExcept(float time, List<InputKey> keys)
    {
        disableControlsIncludeList = this.keys.Keys.Except(keys).ToList();
        disableControlsIncludeTimer = time;
    }
}

// Frees the mouse for a while (menus, overlays); otherwise it stays locked to the game outside menu levels.
public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    float unlockTimer;

    void Awake() => instance = this;

    internal void Unlock(float time) => unlockTimer = time;

    void Update()
    {
        unlockTimer -= Time.deltaTime;
        Cursor.lockState = unlockTimer > 0f || SemiFunc.MenuLevel() ? CursorLockMode.None : CursorLockMode.Locked;
    }
}

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;

    void Awake() => instance = this;

    // The game's lock of the whole lobby when a run gets under way.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LockLobby() => SteamLobbyManager.instance.LockLobby();
}

// Wraps the Steam lobby that goes with the Photon room. Members are told by the players themselves through a
// Photon player property (the stand-in's route for what Steam's servers would report).
public class SteamLobbyManager : MonoBehaviour
{
    const string LobbyKey = "steamLobby";
    public static SteamLobbyManager instance;
    public Lobby currentLobby;
    public bool privateLobby;
    public string lobbyRoomName;

    void Awake() => instance = this;

    public void HostLobby(bool _open)
    {
        privateLobby = !_open;
        currentLobby = Steam.CreateLobby();
        if (privateLobby) currentLobby.SetPrivate();
        if (PhotonNetwork.InRoom) Announce();
    }

    public void SetLobbyData(string _roomName) => lobbyRoomName = _roomName;

    internal void JoinLobby(ulong lobbyId, ulong ownerId)
    {
        currentLobby = Steam.JoinLobby(lobbyId, ownerId);
        Announce();
    }

    internal void Announce() =>
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [LobbyKey] = currentLobby.Id.Value.ToString() });

    // Nobody new can come in through the room or the Steam lobby.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LockLobby()
    {
        currentLobby.SetJoinable(false);
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.CurrentRoom.IsOpen = false;
        PhotonNetwork.CurrentRoom.IsVisible = false;
    }

    public void UnlockLobby(bool _open)
    {
        currentLobby.SetJoinable(true);
        if (!_open) currentLobby.SetPrivate();
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.CurrentRoom.IsOpen = true;
        PhotonNetwork.CurrentRoom.IsVisible = _open;
    }

    // Steam's overlay lists friends to invite to this lobby.
    public void OpenSteamOverlayToInvite() => Steamworks.SteamFriends.OpenGameInviteOverlay(currentLobby.Id);

    // The owner's lobby lists the room's players who say they are in it.
    void Update()
    {
        if (!PhotonNetwork.InRoom || !currentLobby.Id.IsValid || !currentLobby.IsOwnedBy(Steamworks.SteamClient.SteamId)) return;
        var present = new HashSet<ulong> { Steamworks.SteamClient.SteamId.Value };
        foreach (Player player in PhotonNetwork.PlayerListOthers)
        {
            if (!ulong.TryParse(player.UserId, out ulong id)) continue;
            Steam.Name(id, player.NickName);
            if (player.CustomProperties[LobbyKey] as string != currentLobby.Id.Value.ToString()) continue;
            present.Add(id);
            Steam.AddMember(currentLobby, id);
        }
        foreach (var member in currentLobby.Members.Where(m => !present.Contains(m.Id.Value)).ToList()) Steam.RemoveMember(currentLobby, member.Id.Value);
    }
}

// The room's own callbacks: players coming and going, and the master leaving.
public class NetworkManager : MonoBehaviourPunCallbacks
{
    public static NetworkManager instance;
    public List<Player> instantiatedPlayerAvatarsList = new List<Player>();
    float loadingSince = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnEnable()
    {
        base.OnEnable();
        instance = this;
        PhotonNetwork.NetworkingClient.EventReceived -= KickOrBan;
        PhotonNetwork.NetworkingClient.EventReceived += KickOrBan;
    }

    // The host's kick (123) and ban (124) name one actor; that player leaves the room.
    void KickOrBan(EventData photonEvent)
    {
        if ((photonEvent.Code != 123 && photonEvent.Code != 124) || !(photonEvent.CustomData is object[] named) || named.Length == 0
            || !(named[0] is int actor) || actor != PhotonNetwork.LocalPlayer.ActorNumber || photonEvent.Sender != PhotonNetwork.CurrentRoom?.MasterClientId)
            return;
        Debug.Log(photonEvent.Code == 123 ? "Kicked by the host; left the room." : "Banned by the host; left the room.");
        TriggerLeavePhotonRoomForced();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerEnteredRoom(Player newPlayer) => Debug.Log(newPlayer.NickName + " joined the room.");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        Debug.Log(otherPlayer.NickName + " left the room.");
        instantiatedPlayerAvatarsList.Remove(otherPlayer);
    }

    // The game sends everyone back to the main menu when its host goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnMasterClientSwitched(Player _newMasterClient)
    {
        Debug.Log("The host left; back to the main menu.");
        TriggerLeavePhotonRoomForced();
    }

    public void TriggerLeavePhotonRoomForced()
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
    }

    // A level that takes over half a minute to load counts as stuck (the loading screen offers to leave).
    bool StuckInLoading() => loadingSince >= 0f && Time.unscaledTime - loadingSince > 30f;

    void Update()
    {
        bool loading = PhotonNetwork.InRoom && (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated);
        if (!loading) loadingSince = -1f;
        else if (loadingSince < 0f) loadingSince = Time.unscaledTime;
    }
}

// Connects to Photon and hosts or joins the room named in DataDirector.networkServerName.
public class NetworkConnect : MonoBehaviourPunCallbacks
{
    internal bool hosting;

    void Start()
    {
        PhotonNetwork.NickName = Steamworks.SteamClient.Name;
        PhotonNetwork.AuthValues = new AuthenticationValues(Steamworks.SteamClient.SteamId.ToString());
        PhotonNetwork.ConnectUsingSettings();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnConnectedToMaster()
    {
        string room = DataDirector.instance.networkServerName;
        if (!hosting) PhotonNetwork.JoinRoom(room);
        else PhotonNetwork.CreateRoom(room, new RoomOptions { MaxPlayers = GameManager.instance.maxPlayersPhoton });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnJoinedRoom()
    {
        Debug.Log("Joined room '" + PhotonNetwork.CurrentRoom.Name + "'.");
        if (!PhotonNetwork.IsMasterClient) return;
        // A public server is listed under its name.
        if (GameManager.instance.connectRandom) PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["server_name"] = PhotonNetwork.CurrentRoom.Name });
        SteamLobbyManager.instance.Announce();
        SteamLobbyManager.instance.SetLobbyData(PhotonNetwork.CurrentRoom.Name);
        RunManager.instance.runManagerPUN.SendJoinSteamLobby();
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
    }

    public override void OnJoinRoomFailed(short returnCode, string message)
    {
        Debug.LogWarning("Could not join room '" + DataDirector.instance.networkServerName + "': " + message);
        PhotonNetwork.Disconnect();
        Destroy(gameObject);
    }

    // Back in the main menu, without the room's players or Steam lobby.
    public override void OnLeftRoom()
    {
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList.ToList()) Destroy(avatar.gameObject);
        SteamLobbyManager.instance.currentLobby = default;
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu);
        PhotonNetwork.Disconnect();
        Destroy(gameObject);
    }
}
