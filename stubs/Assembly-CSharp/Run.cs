// Stand-in for the game's run: levels, the run manager that moves everyone between them, and the game director.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Level : ScriptableObject
{
    public string NarrativeName;
    public bool HasEnemies;
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>();
    public List<PrefabRef> small = new List<PrefabRef>();
    public List<PrefabRef> medium = new List<PrefabRef>();
    public List<PrefabRef> big = new List<PrefabRef>();
    public List<PrefabRef> wide = new List<PrefabRef>();
    public List<PrefabRef> tall = new List<PrefabRef>();
    public List<PrefabRef> veryTall = new List<PrefabRef>();
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Shop, Outro, EndWait }

    public static GameDirector instance;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    void Awake() => instance = this;

    // Play starts once this player's level intro is over, however it ended (a joiner's may be skipped).
    void Update()
    {
        if (currentState == gameState.Start && LoadingUI.instance != null && LoadingUI.instance.levelAnimationCompleted) currentState = gameState.Main;
    }
}

// Moves the run between levels. The master picks the next level and tells the others (a buffered RPC, so a
// player who joins later loads the level being played); everyone then reloads the scene and generates it.
public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, LobbyMenu, MainMenu, Shop }

    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    public Level levelMainMenu;
    public Level levelLobbyMenu;
    public Level levelLobby;
    public Level levelShop;
    public Level levelArena;
    public Level levelTutorial;
    public Level debugLevel;
    public int levelsCompleted;
    public bool gameOver;
    public bool restarting;
    public bool restartingDone;
    public int loadLevel;
    public float cosmeticWorldObjectCooldown;
    public RunManagerPUN runManagerPUN;
    public List<PlayerVoiceChat> voiceChats = new List<PlayerVoiceChat>();

    void Awake()
    {
        instance = this;
        levelMainMenu = Make("Main Menu", "Main Menu", false);
        levelLobbyMenu = Make("Lobby Menu", "Lobby", false);
        levelLobby = Make("Lobby", "The Truck", false);
        levelShop = Make("Shop", "Service Station", false);
        levelArena = Make("Arena", "Disposal Arena", false);
        levelTutorial = Make("Tutorial", "Tutorial", false);
        levels.Add(Make("Manor", "Headman Manor", true));
        levels.Add(Make("Wizard", "Swiftbroom Academy", true));
        levels.Add(Make("Arctic", "McJannek Station", true));
        levelCurrent = levelMainMenu;
        // The master spawns more valuables as room objects; every client builds one like the level's own.
        Photon.StandIn.Prefabs.Register("Valuables/02 Small/Valuable Vase", () =>
        {
            var go = new GameObject("Valuable Vase");
            go.AddComponent<PhotonView>();
            go.AddComponent<ValuableObject>();
            go.AddComponent<PhysGrabObject>();
            return go;
        });
    }

    static Level Make(string name, string narrative, bool enemies)
    {
        var level = ScriptableObject.CreateInstance<Level>();
        level.name = "Level - " + name;
        level.NarrativeName = narrative;
        level.HasEnemies = enemies;
        if (enemies)
        {
            var presets = ScriptableObject.CreateInstance<LevelValuables>();
            presets.name = "Valuables - " + name;
            presets.small.Add(new PrefabRef { PrefabName = "Valuable Vase", ResourcePath = "Valuables/02 Small/Valuable Vase" });
            level.ValuablePresets.Add(presets);
        }
        return level;
    }

    internal IEnumerable<Level> All() =>
        levels.Concat(new[] { levelMainMenu, levelLobbyMenu, levelLobby, levelShop, levelArena, levelTutorial });

    void Update()
    {
        if (restarting && !restartingDone) RestartScene();
    }

    // Only the master (or a player alone) changes the level; going back to the main menu is every player's own choice.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (_changeLevelType != ChangeLevelType.MainMenu && !SemiFunc.IsMasterClientOrSingleplayer()) return;
        bool fromLobbyMenu = SemiFunc.RunIsLobbyMenu();
        gameOver = false;
        if (_changeLevelType == ChangeLevelType.MainMenu) levelCurrent = levelMainMenu;
        else if (_changeLevelType == ChangeLevelType.LobbyMenu) levelCurrent = levelLobbyMenu;
        else if (_changeLevelType == ChangeLevelType.Shop) levelCurrent = levelShop;
        else if (_levelFailed) levelCurrent = levelArena;
        else if (SemiFunc.RunIsArena())
        {
            SessionManager.instance.CrownPlayer();
            levelsCompleted = 0;
            gameOver = true;
            levelCurrent = levelLobbyMenu;
        }
        else if (SemiFunc.RunIsLevel())
        {
            if (_completedLevel) levelsCompleted++;
            levelCurrent = levelShop;
        }
        else if (SemiFunc.RunIsShop()) levelCurrent = levelLobby;
        else levelCurrent = levels[levelsCompleted % levels.Count];

        if (fromLobbyMenu && !SemiFunc.MenuLevel()) SteamManager.instance.LockLobby();
        if (_changeLevelType != ChangeLevelType.MainMenu && PhotonNetwork.InRoom)
            runManagerPUN.photonView.RPC("UpdateLevelRPC", RpcTarget.OthersBuffered, levelCurrent.name, levelsCompleted, gameOver);
        BeginRestart();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLevel(string _levelName, int _levelsCompleted, bool _gameOver)
    {
        // Whatever comes after the master's level change belongs to the new level: held back until it is generated.
        PhotonNetwork.IsMessageQueueRunning = false;
        levelCurrent = All().First(l => l.name == _levelName);
        levelsCompleted = _levelsCompleted;
        gameOver = _gameOver;
        BeginRestart();
    }

    void BeginRestart()
    {
        GameDirector.instance.currentState = GameDirector.gameState.Outro;
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList) avatar.LevelLeft();
        restarting = true;
        restartingDone = false;
    }

    // Runs every frame while restarting; the master waits until every player has finished the outro.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartScene()
    {
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && GameDirector.instance.PlayerList.Any(p => p != null && !p.outroDone)) return;
        restartingDone = true;
        StartCoroutine(LoadScene());
    }

    IEnumerator LoadScene()
    {
        yield return null;
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        PhotonNetwork.IsMessageQueueRunning = false;
        SceneManager.LoadScene("Main");
        loadLevel++;
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        LoadingUI.instance.Show();
        restarting = false;
        restartingDone = false;
    }
}

// Carries the run manager's network messages on a scene view that has the same id in every game.
public class RunManagerPUN : MonoBehaviour
{
    public PhotonView photonView;

    void Awake() => photonView = GetComponent<PhotonView>();

    // The master hands its Steam lobby to everyone in the room, and to everyone who joins later.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendJoinSteamLobby() =>
        photonView.RPC("JoinSteamLobbyRPC", RpcTarget.OthersBuffered, SteamLobbyManager.instance.currentLobby.Id.Value.ToString());

    // The owner is known only where the room publishes user IDs.
    [PunRPC]
    public void JoinSteamLobbyRPC(string _lobbyID, PhotonMessageInfo _info)
    {
        ulong.TryParse(_info.Sender.UserId, out ulong owner);
        SteamLobbyManager.instance.JoinLobby(ulong.Parse(_lobbyID), owner);
    }

    [PunRPC]
    public void UpdateLevelRPC(string _levelName, int _levelsCompleted, bool _gameOver) =>
        RunManager.instance.UpdateLevel(_levelName, _levelsCompleted, _gameOver);
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public bool levelAnimationCompleted;

    void Awake() => instance = this;

    internal void Show()
    {
        levelAnimationCompleted = false;
        gameObject.SetActive(true);
    }

    // The screen goes once the level's name card is over, or once a menu level is built.
    void Update()
    {
        LevelGenerator level = LevelGenerator.Instance;
        if (levelAnimationCompleted || (level != null && level.Generated && SemiFunc.MenuLevel())) gameObject.SetActive(false);
    }

    // The level's name card; when it is over the player tells everyone and the level starts for them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelAnimationStart()
    {
        levelAnimationCompleted = false;
        StartCoroutine(LevelAnimation());
    }

    IEnumerator LevelAnimation()
    {
        yield return new WaitForSeconds(1f);
        levelAnimationCompleted = true;
        PlayerAvatar.instance?.photonView.RPC("LoadingLevelAnimationCompletedRPC", RpcTarget.All);
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        // The game shuts the lobby whenever a level gets under way.
        if (PhotonNetwork.IsMasterClient) SteamManager.instance.LockLobby();
    }
}

public class ResultScreenUI : MonoBehaviour
{
    public static ResultScreenUI instance;
    public bool fetched;
    public bool skip;

    void Awake() => instance = this;

    // The results are fetched once per level end; skipping closes the screen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (GameDirector.instance.currentState == GameDirector.gameState.Outro) fetched = true;
        if (skip || GameDirector.instance.currentState == GameDirector.gameState.Main) fetched = skip = false;
    }
}

public class SessionManager : MonoBehaviour
{
    public static SessionManager instance;

    void Awake() => instance = this;

    // The last player standing in the arena wears the crown.
    public void CrownPlayer()
    {
        PlayerAvatar winner = GameDirector.instance.PlayerList.FirstOrDefault(p => p != null && !p.deadSet);
        foreach (string steamID in StatsManager.instance.playerHasCrown.Keys.ToList()) StatsManager.instance.playerHasCrown[steamID] = 0;
        if (winner != null) StatsManager.instance.playerHasCrown[winner.steamID] = 1;
    }
}
