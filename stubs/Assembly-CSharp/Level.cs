// Stand-in for the game's level: the generator that lays out a small level from its name, its rooms, the truck, extraction points and the round director.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

// Every game builds the same level from its name, so the level's scene views get the same ids everywhere; the
// master then sends the room connections and values, as the game's generator does.
public class LevelGenerator : MonoBehaviour
{
    public enum LevelState { Loading, Generating, Props, Environment, Items, Valuables, Enemies, Extras, Finished, Completed }

    public static LevelGenerator Instance;
    public static float ModuleWidth = 3f;
    public static float TileSize = 5f;

    public bool Generated;
    public LevelState State;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public bool AllPlayersReady;
    public int EnemiesSpawnTarget;
    public int ModulesSpawnedTarget;
    public bool moduleAmountReceived;
    public bool generateDonePending;
    public List<Player> ModulesReadyPlayerList = new List<Player>();
    public List<Player> SpawnedReadyPlayerList = new List<Player>();
    public List<Player> EnemyReadyPlayerList = new List<Player>();
    PhotonView photonView;
    Level level;
    readonly List<Module> modules = new List<Module>();
    readonly List<PlayerAvatar> spawnAsked = new List<PlayerAvatar>();

    public PhotonView PhotonView => photonView;

    static float Cell => ModuleWidth * TileSize;

    void Awake()
    {
        Instance = this;
        photonView = gameObject.AddComponent<PhotonView>();
        photonView.ViewID = 10;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => StartCoroutine(Generate());

    IEnumerator Generate()
    {
        level = RunManager.instance.levelCurrent;
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList) avatar.outroDone = false;
        State = LevelState.Loading;
        yield return null;
        State = LevelState.Generating;
        Build(level);
        foreach (LevelState step in new[] { LevelState.Props, LevelState.Environment, LevelState.Items, LevelState.Valuables, LevelState.Enemies, LevelState.Extras, LevelState.Finished })
        {
            State = step;
            yield return null;
        }
        if (SemiFunc.IsMasterClientOrSingleplayer()) HostSetup(level);
        // The players here while the level is generated are spawned as part of it.
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) SpawnPlayers();
        generateDonePending = true;
        yield return null;
        Generated = true;
        generateDonePending = false;
        State = LevelState.Completed;
        // The level is built: the messages held back while it loaded come in now.
        PhotonNetwork.IsMessageQueueRunning = true;

        bool menu = SemiFunc.MenuLevel();
        GameDirector.instance.currentState = menu ? GameDirector.gameState.Main : GameDirector.gameState.Start;
        if (PhotonNetwork.InRoom && PlayerAvatar.instance == null)
            PhotonNetwork.Instantiate("Player", SpawnPoint(PhotonNetwork.LocalPlayer.ActorNumber), Quaternion.identity);
        if (level == RunManager.instance.levelMainMenu) MenuManager.instance.PageOpen(MenuPageIndex.Main);
        else if (level == RunManager.instance.levelLobbyMenu)
        {
            MenuManager.instance.PageOpen(MenuPageIndex.Lobby);
            if (PhotonNetwork.IsMasterClient) SteamLobbyManager.instance.UnlockLobby(!SteamLobbyManager.instance.privateLobby);
        }
        else
        {
            MenuManager.instance.PageCloseAll();
            LoadingUI.instance.LevelAnimationStart();
        }
    }

    // Once the level is generated, the master spawns the players who arrive later: late joiners.
    void Update()
    {
        if (!Generated || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || RunManager.instance.restarting) return;
        List<PlayerAvatar> players = GameDirector.instance.PlayerList;
        AllPlayersReady = PhotonNetwork.PlayerList.All(p => players.Any(a => a != null && a.photonView.OwnerActorNr == p.ActorNumber));
        SpawnPlayers();
    }

    // The master spawns every player who has no place in this level yet.
    void SpawnPlayers()
    {
        if (SemiFunc.MenuLevel()) return;
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList.Where(a => a != null && !a.spawned && !spawnAsked.Contains(a)).ToList())
        {
            spawnAsked.Add(avatar);
            avatar.Spawn(SpawnPoint(avatar.photonView.OwnerActorNr), Quaternion.identity);
        }
    }

    static Vector3 SpawnPoint(int actor)
    {
        Vector3 truck = TruckSafetySpawnPoint.instance != null ? TruckSafetySpawnPoint.instance.transform.position : Vector3.zero;
        return truck + new Vector3((actor % 4 - 1.5f) * 1.2f, 0f, 0f);
    }

    // The layout depends only on the level's name: the truck below cell (0,0), then a path of rooms going up or right.
    void Build(Level level)
    {
        Part<RoundDirector>("Round Director", transform, Vector3.zero, 11);
        Part<ValuableDirector>("Valuable Director", transform, Vector3.zero, 12);
        Part<EnemyDirector>("Enemy Director", transform, Vector3.zero);
        Part<LightManager>("Light Manager", transform, Vector3.zero);
        ShopManager shopManager = Part<ShopManager>("Shop Manager", transform, Vector3.zero);
        if (SemiFunc.MenuLevel()) return;

        int seed = 0;
        foreach (char c in level.name) seed = unchecked(seed * 31 + c);
        seed &= int.MaxValue;
        bool run = SemiFunc.RunIsLevel();
        int count = run ? 3 + seed % 3 : 1;

        Module truck = Room("Truck", new Vector3(0f, 0f, -Cell / 2f), 99, Module.Type.Spawn);
        truck.gameObject.AddComponent<StartRoom>();
        Part<TruckSafetySpawnPoint>("Truck Safety Spawn Point", truck.transform, truck.transform.position + Vector3.up * 0.1f);
        Part<TruckHealer>("Truck Healer", truck.transform, truck.transform.position, 14);
        TruckScreenText screen = Part<TruckScreenText>("Truck Screen", truck.transform, truck.transform.position + Vector3.forward * 3f, 13);
        screen.staticGrabObject = screen.gameObject.AddComponent<StaticGrabObject>();

        int x = 0, z = 0;
        LevelPoint previous = truck.GetComponentInChildren<LevelPoint>();
        for (int i = 0; i < count; i++)
        {
            Module module = Room("Module " + i, new Vector3(x * Cell, 0f, z * Cell + Cell / 2f), 100 + i, Module.Type.Normal);
            modules.Add(module);
            LevelPoint point = module.GetComponentInChildren<LevelPoint>();
            point.ConnectedPoints.Add(previous);
            previous.ConnectedPoints.Add(point);
            previous = point;
            if (run) Part<ValuableObject>("Valuable Vase " + i, module.transform, module.transform.position + Vector3.up, 400 + i)
                .gameObject.AddComponent<PhysGrabObject>();
            if ((seed >> i & 1) == 1) x++;
            else z++;
        }
        ModulesSpawnedTarget = count;
        moduleAmountReceived = true;

        if (run || SemiFunc.RunIsShop())
        {
            List<Module> exits = run ? new List<Module> { modules[0], modules[count - 1] } : new List<Module> { modules[0] };
            for (int i = 0; i < exits.Count; i++)
            {
                exits[i].GetComponentInChildren<RoomVolume>().Extraction = true;
                var point = Part<ExtractionPoint>("Extraction Point " + i, exits[i].transform, exits[i].transform.position, 200 + i);
                RoundDirector.instance.extractionPointList.Add(point.gameObject);
            }
        }
        if (run)
        {
            Item(truck.transform, "Item Gun", 300);
            var parent = Part<EnemyParent>("Enemy - Duck", modules[count - 1].transform, modules[count - 1].transform.position, 500);
            Enemy enemy = Part<Enemy>("Enemy", parent.transform, parent.transform.position);
            enemy.gameObject.AddComponent<EnemyHealth>();
            enemy.gameObject.AddComponent<EnemyVision>();
            enemy.gameObject.AddComponent<EnemyOnScreen>();
            enemy.gameObject.AddComponent<EnemyDuck>();
            enemy.NavMeshAgent = enemy.gameObject.AddComponent<EnemyNavMeshAgent>();
            enemy.HasNavMeshAgent = true;
            enemy.EnemyParent = parent;
            parent.Enemy = enemy;
            parent.SetupDone = true;
            enemy.gameObject.SetActive(false);
            EnemyDirector.instance.enemiesSpawned.Add(parent);
            EnemiesSpawnTarget = 1;
        }
        if (SemiFunc.RunIsShop())
        {
            Part<ShopKeeper>("Shop Keeper", modules[0].transform, modules[0].transform.position);
            Item(modules[0].transform, "Item Health Pack", 300);
            Item(modules[0].transform, "Item Grenade", 301);
            shopManager.totalCost = 0;
        }
    }

    // A room: a floor, a room volume the size of the cell, a level point and a prop that shows a door when connected.
    Module Room(string name, Vector3 position, int viewId, Module.Type type)
    {
        Module module = Part<Module>(name, transform, position, viewId);
        module.type = type;
        var floor = module.gameObject.AddComponent<BoxCollider>();
        floor.center = new Vector3(0f, -0.1f, 0f);
        floor.size = new Vector3(Cell, 0.2f, Cell);
        RoomVolume volume = Part<RoomVolume>("Room Volume", module.transform, position + Vector3.up * 2f);
        volume.gameObject.layer = LayerMask.NameToLayer("RoomVolume");
        var box = volume.gameObject.AddComponent<BoxCollider>();
        box.size = new Vector3(Cell, 4f, Cell);
        box.isTrigger = true;
        volume.MapModule = volume.gameObject.AddComponent<MapModule>();
        Part<LevelPoint>("Level Point", module.transform, position).ModuleConnect = true;
        Part<ModulePropSwitch>("Prop Switch", module.transform, position).ConnectionSide = ModulePropSwitch.Connection.Top;
        return module;
    }

    void Item(Transform parent, string itemName, int viewId)
    {
        ItemAttributes attributes = Part<ItemAttributes>(itemName, parent, parent.position + Vector3.up, viewId);
        attributes.item = StatsManager.instance.itemDictionary[itemName];
        attributes.instanceName = itemName + "/" + viewId;
        attributes.value = 1000;
        attributes.gameObject.AddComponent<PhysGrabObject>();
        attributes.gameObject.AddComponent<PhysGrabObjectImpactDetector>();
        attributes.gameObject.AddComponent<ItemEquippable>();
        if (attributes.item.itemType == SemiFunc.itemType.gun) attributes.gameObject.AddComponent<ItemBattery>();
        ItemManager.instance.spawnedItems.Add(attributes);
    }

    static T Part<T>(string name, Transform parent, Vector3 position, int viewId = 0) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        go.transform.position = position;
        if (viewId != 0) go.AddComponent<PhotonView>().ViewID = viewId;
        return go.AddComponent<T>();
    }

    // What the game's master decides once the level is laid out: how the rooms connect, what valuables are worth, the haul.
    void HostSetup(Level level)
    {
        var cells = new HashSet<(int, int)>(modules.Select(Cells));
        foreach (Module module in modules)
        {
            (int x, int z) = Cells(module);
            bool first = x == 0 && z == 0;
            bool[] sides = { cells.Contains((x, z + 1)), cells.Contains((x, z - 1)) || first, cells.Contains((x + 1, z)), cells.Contains((x - 1, z)), first };
            module.ModuleConnectionSetRPC(sides[0], sides[1], sides[2], sides[3], sides[4], default);
            if (PhotonNetwork.InRoom) module.photonView.RPC("ModuleConnectionSetRPC", RpcTarget.Others, sides[0], sides[1], sides[2], sides[3], sides[4]);
        }
        ValuableObject[] valuables = GetComponentsInChildren<ValuableObject>();
        foreach (ValuableObject valuable in valuables) valuable.DollarValueSetLogic();
        // The haul goal is half of what the level's valuables are worth, so the extraction points can all be filled.
        if (SemiFunc.RunIsLevel() && PhotonNetwork.InRoom)
            RoundDirector.instance.photonView.RPC("StartRoundRPC", RpcTarget.All, (int)valuables.Sum(v => v.dollarValueCurrent) / 2);
    }

    static (int, int) Cells(Module module) =>
        (Mathf.RoundToInt(module.transform.position.x / Cell), Mathf.RoundToInt((module.transform.position.z - Cell / 2f) / Cell));

    [PunRPC]
    public void ModuleAmountRPC(int _amount)
    {
        ModulesSpawnedTarget = _amount;
        moduleAmountReceived = true;
    }

    [PunRPC]
    public void EnemySpawnTargetRPC(int _amount) => EnemiesSpawnTarget = _amount;

    // Walkable areas are not simulated; the rooms are already joined when this comes.
    [PunRPC]
    void NavMeshSetupRPC(PhotonMessageInfo _info)
    {
    }
}

public class Module : MonoBehaviour
{
    public enum Type { Normal, Extraction, Spawn, MegaStart, Mega }

    public Type type;
    public PhotonView photonView;
    public bool SetupDone;
    public bool First;
    public bool ConnectingTop;
    public bool ConnectingBottom;
    public bool ConnectingRight;
    public bool ConnectingLeft;
    public bool ConnectingTopRight;
    public bool ConnectingTopLeft;
    public bool ConnectingRightTop;
    public bool ConnectingRightBot;
    public bool ConnectingBottomRight;
    public bool ConnectingBottomLeft;
    public bool ConnectingLeftTop;
    public bool ConnectingLeftBot;

    void Awake() => photonView = GetComponent<PhotonView>();

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModuleConnectionSetRPC(bool _top, bool _bottom, bool _right, bool _left, bool _first, PhotonMessageInfo _info)
    {
        ConnectingTop = _top;
        ConnectingBottom = _bottom;
        ConnectingRight = _right;
        ConnectingLeft = _left;
        First = _first;
        Setup();
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModuleConnectionSetMegaRPC(bool _topRight, bool _topLeft, bool _rightTop, bool _rightBot, bool _botRight, bool _botLeft,
        bool _leftTop, bool _leftBot, bool _first, PhotonMessageInfo _info)
    {
        ConnectingTopRight = _topRight;
        ConnectingTopLeft = _topLeft;
        ConnectingRightTop = _rightTop;
        ConnectingRightBot = _rightBot;
        ConnectingBottomRight = _botRight;
        ConnectingBottomLeft = _botLeft;
        ConnectingLeftTop = _leftTop;
        ConnectingLeftBot = _leftBot;
        First = _first;
        Setup();
    }

    void Setup()
    {
        SetupDone = true;
        foreach (ModulePropSwitch propSwitch in GetComponentsInChildren<ModulePropSwitch>()) propSwitch.Setup();
    }
}

// Shows a doorway when the room is connected on its side, a wall otherwise.
public class ModulePropSwitch : MonoBehaviour
{
    public enum Connection { Top, Bottom, Right, Left }

    public Connection ConnectionSide;
    public bool Connected;

    public void Setup()
    {
        Module module = GetComponentInParent<Module>();
        Connected = ConnectionSide == Connection.Top ? module.ConnectingTop
            : ConnectionSide == Connection.Bottom ? module.ConnectingBottom
            : ConnectionSide == Connection.Right ? module.ConnectingRight : module.ConnectingLeft;
    }
}

// Switches the lights near players on and off; nothing is rendered here, so only the state is kept.
public class LightManager : MonoBehaviour
{
    public bool lightsOn = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleLightActivation() => lightsOn = GameDirector.instance.PlayerList.Count > 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleEmissionActivation() => lightsOn = GameDirector.instance.PlayerList.Count > 0;

    void Update()
    {
        HandleLightActivation();
        HandleEmissionActivation();
    }
}

public class StartRoom : MonoBehaviour
{
}

public class LevelPoint : MonoBehaviour
{
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();
    public bool ModuleConnect;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => LevelGenerator.Instance.LevelPathPoints.Add(this);
}

public class MapModule : MonoBehaviour
{
}

public class RoomVolume : MonoBehaviour
{
    public bool Extraction;
    public bool Explored;
    public MapModule MapModule;

    // True the first time the room is walked into.
    public bool SetExplored()
    {
        if (Explored) return false;
        Explored = true;
        return true;
    }
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    void Awake() => instance = this;
}

// Once the level's extraction points are all done the master opens the truck's heal for everyone, a live moment
// that later joiners don't hear of; while it is open each game heals its own player once they stand in the truck.
public class TruckHealer : MonoBehaviour
{
    public enum State { Idle, Heal }

    public static TruckHealer instance;
    public State currentState;
    PhotonView photonView;

    void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        if (currentState == State.Idle && SemiFunc.IsMasterClientOrSingleplayer() && RoundDirector.instance.allExtractionPointsCompleted)
        {
            currentState = State.Heal;
            if (PhotonNetwork.InRoom) photonView.RPC("StateSetRPC", RpcTarget.Others, State.Heal);
        }
        PlayerAvatar me = PlayerAvatar.instance;
        if (currentState == State.Heal && me != null && me.RoomVolumeCheck.inTruck && !me.finalHeal && !me.deadSet) me.FinalHeal();
    }

    [PunRPC]
    public void StateSetRPC(State state) => currentState = state;
}

// The truck's screen: chat lines, and holding it starts the truck.
public class TruckScreenText : MonoBehaviour
{
    public TextMeshProUGUI textMesh;
    public PhotonView photonView;
    public StaticGrabObject staticGrabObject;
    public List<string> lines = new List<string> { "WELCOME BACK" };
    int currentLine;

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        textMesh = gameObject.AddComponent<TextMeshProUGUI>();
        textMesh.text = lines[0];
    }

    void Update()
    {
        if (staticGrabObject.playerGrabbing.Count > 0) HoldChat();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HoldChat()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && !RunManager.instance.restarting) RunManager.instance.ChangeLevel(true, false);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MessageSendCustomRPC(string playerName, string message, PhotonMessageInfo _info)
    {
        lines.Add(playerName + ": " + message);
        textMesh.text = lines[lines.Count - 1];
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NextLineRPC()
    {
        currentLine++;
        textMesh.text = lines[currentLine];
    }
}

// One level's haul: the goal, the extraction points and what has been brought to them.
public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public PhotonView photonView;
    public int haulGoal;
    public int currentHaul;
    public int totalHaul;
    public int extractionPointSurplus;
    public bool extractionPointActive;
    public bool allExtractionPointsCompleted;
    public ExtractionPoint extractionPointCurrent;
    public List<GameObject> extractionPointList = new List<GameObject>();
    public List<GameObject> dollarHaulList = new List<GameObject>();
    public List<SemiFunc.Rarity> cosmeticWorldObjectsExtracted = new List<SemiFunc.Rarity>();

    void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    public void HaulCheck()
    {
        dollarHaulList.RemoveAll(v => v == null);
        currentHaul = (int)dollarHaulList.Sum(v => v.GetComponent<ValuableObject>().dollarValueCurrent);
    }

    [PunRPC]
    public void StartRoundRPC(int _haulGoal) => haulGoal = _haulGoal;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestExtractionPointActivationRPC(int photonViewID) => ExtractionPointActivate(photonViewID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractionPointActivate(int photonViewID)
    {
        if (!extractionPointActive) photonView.RPC("ExtractionPointActivateRPC", RpcTarget.All, photonViewID);
    }

    [PunRPC]
    public void ExtractionPointActivateRPC(int photonViewID)
    {
        extractionPointCurrent = PhotonView.Find(photonViewID).GetComponent<ExtractionPoint>();
        extractionPointActive = true;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        extractionPointCurrent.HaulGoalSet(haulGoal / Mathf.Max(1, extractionPointList.Count));
        extractionPointCurrent.StateSet(ExtractionPoint.State.Active);
    }

    [PunRPC]
    public void ExtractionPointsUnlockRPC()
    {
        extractionPointActive = false;
        foreach (GameObject point in extractionPointList) point.GetComponent<ExtractionPoint>().isLocked = false;
    }

    [PunRPC]
    public void ExtractionCompletedAllRPC() => allExtractionPointsCompleted = true;

    // The master ships what the finished point holds, keeps what it had over its goal for the next point and unlocks the
    // points; once every point is done, everyone hears it.
    internal void ExtractionCompleted()
    {
        extractionPointSurplus = Mathf.Max(0, currentHaul + extractionPointSurplus - extractionPointCurrent.haulGoal);
        foreach (GameObject valuable in dollarHaulList) valuable.GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
        dollarHaulList.Clear();
        extractionPointCurrent.StateSet(ExtractionPoint.State.Passed);
        photonView.RPC("ExtractionPointsUnlockRPC", RpcTarget.All);
        if (extractionPointList.All(p => p.GetComponent<ExtractionPoint>().currentState == ExtractionPoint.State.Passed))
            photonView.RPC("ExtractionCompletedAllRPC", RpcTarget.All);
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Activate, Active, Success, Complete, ChargingStation, Haul, CardDropping, Passed }

    public PhotonView photonView;
    public State currentState;
    public int haulGoal;
    public bool haulGoalFetched;
    public bool isLocked;

    void Awake() => photonView = GetComponent<PhotonView>();

    // The master watches the open point: once what it holds, with what earlier points had over their goal, meets its
    // goal, it succeeds and the round moves on.
    void Update()
    {
        RoundDirector round = RoundDirector.instance;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || round.extractionPointCurrent != this || !round.extractionPointActive) return;
        if (currentState == State.Active && GoalMet()) StateSet(State.Success);
        if (currentState == State.Success) round.ExtractionCompleted();
    }

    // What the point holds, with what earlier points had over their goal, meets its goal.
    internal bool GoalMet()
    {
        RoundDirector round = RoundDirector.instance;
        round.HaulCheck();
        return round.currentHaul + round.extractionPointSurplus >= haulGoal;
    }

    // Pressing the button asks the master to start this point.
    public void OnClick()
    {
        if (isLocked || currentState != State.Idle)
        {
            photonView.RPC("ButtonDenyRPC", RpcTarget.All);
            return;
        }
        if (SemiFunc.IsMasterClientOrSingleplayer()) RoundDirector.instance.ExtractionPointActivate(photonView.ViewID);
        else RoundDirector.instance.photonView.RPC("RequestExtractionPointActivationRPC", RpcTarget.MasterClient, photonView.ViewID);
    }

    // In the shop the point is the checkout: the master settles it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnShopClick()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) StateSet(State.Success);
    }

    internal void HaulGoalSet(int value) => photonView.RPC("HaulGoalSetRPC", RpcTarget.All, value);

    [PunRPC]
    public void HaulGoalSetRPC(int value)
    {
        haulGoal = value;
        haulGoalFetched = true;
    }

    internal void StateSet(State state) => photonView.RPC("StateSetRPC", RpcTarget.All, state);

    [PunRPC]
    public void StateSetRPC(State state) => currentState = state;

    // Only the button's sound and flash.
    [PunRPC]
    public void ButtonDenyRPC()
    {
    }
}
