// Stand-in harness for the game's flow: boots the managers and main menu, hosts or joins a room, moves the run and chats.
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace StandIn
{
    /// <summary>
    /// StandIn.Game (the example host drives the game through these; each needs frames run by UnityEngine.StandIn.Loop):
    ///   Game.Boot()              Makes the persistent managers (one DontDestroyOnLoad "Game" object with GameManager,
    ///                            RunManager, StatsManager, SteamLobbyManager, MenuManager and pages, ...), registers the
    ///                            "Player" prefab with the Photon stand-in and generates the main menu level. Call once,
    ///                            after Steamworks.StandIn.Steam.Start and after Photon.StandIn.Server.Address is set;
    ///                            before or after the plug-in is loaded (after it, GameManager.Awake is patched too).
    ///   Game.Host(string room)   Makes NetworkManager (its OnEnable marks Photon as initialised), the voice client and NetworkConnect, opens
    ///                            a Steam lobby, connects, creates the room and takes everyone to the lobby menu.
    ///   Game.Join(string room)   The same, joining the room; the game then follows the master to the level being played.
    ///   Game.HostPublic(string name) Hosts a public server named NAME (connectRandom; the room is listed under its server name).
    ///   Game.ServerList()        Opens the server list page, which lists the public servers ("Server list: ..." in the log).
    ///   Game.CreateServer()      Opens the server list's Create Server pop-up ("Pop-up 'Create Server' opened with '...'").
    ///   Game.NextLevel()         Master: from the lobby menu presses Start (into the first level); otherwise moves the run on
    ///                            (level -> shop -> truck lobby -> next level).
    ///   Game.Shop()              Master: straight to the shop.
    ///   Game.Lobby()             Master: back to the lobby menu.
    ///   Game.Chat(string text)   Says a line in chat (every player's log shows "Chat NAME: text").
    ///   Game.Walk(int room)      Walks this player's character into room N of the level (0 is the truck).
    ///   Game.Grab()              Grabs the truck's screen, which starts the truck when the master sees it held.
    ///   Game.Break()             Breaks the item nearest this player's character, within reach, on every game; says which.
    ///   Game.Finish()            Presses the next extraction point's button when none is open, and carries the level's
    ///                            valuables into the open one until its goal is met (the master then finishes it).
    ///   Game.Describe()          One status line: level and its state, room open/closed, players, master; in a level also
    ///                            the haul goal, the extraction points' states and the rooms explored on this game's map.
    /// </summary>
    public static class Game
    {
        public static void Boot()
        {
            var root = new GameObject("Game");
            Object.DontDestroyOnLoad(root);
            root.AddComponent<GameManager>();
            root.AddComponent<DataDirector>();
            root.AddComponent<BuildManager>();
            root.AddComponent<HUDCanvas>();
            root.AddComponent<StatsManager>();
            root.AddComponent<SteamManager>();
            root.AddComponent<SteamLobbyManager>();
            root.AddComponent<GameDirector>();
            root.AddComponent<ItemManager>();
            root.AddComponent<RunManager>().runManagerPUN = View<RunManagerPUN>(root, "Run Manager PUN", 1);
            View<PunManager>(root, "Pun Manager", 2);
            root.AddComponent<SessionManager>();
            root.AddComponent<ChatManager>();
            root.AddComponent<InputManager>();
            // The loading screen is a screen of its own, shown only while a level loads.
            var loading = new GameObject("Loading UI");
            loading.transform.SetParent(root.transform);
            loading.AddComponent<LoadingUI>();
            root.AddComponent<ResultScreenUI>();
            root.AddComponent<PlayerController>();
            root.AddComponent<PlayerCollisionStand>();
            root.AddComponent<Inventory>();
            root.AddComponent<CursorManager>();
            root.AddComponent<MenuCursor>();
            var menus = root.AddComponent<MenuManager>();

            var main = Page<MenuPageMain>(menus, MenuPageIndex.Main, "Main Menu");
            main.tutorialButton = Button(main, "Tutorial", null).gameObject;
            var lobby = Page<MenuPageLobby>(menus, MenuPageIndex.Lobby, "Lobby");
            // The lobby's buttons sit in a row under its player list.
            lobby.startButton = Button(lobby, "Start", lobby.ButtonStart, 60f, -240f);
            lobby.inviteButton = Button(lobby, "Invite", () => SteamLobbyManager.instance.OpenSteamOverlayToInvite(), 190f, -240f);
            lobby.customizeButton = Button(lobby, "Customize", null, 320f, -240f);
            Page<MenuPageServerList>(menus, MenuPageIndex.ServerList, "Server List");
            var pause = Page<MenuPageEsc>(menus, MenuPageIndex.Pause, "Paused");
            pause.mainMenuRectTransform = new GameObject("Main Menu").AddComponent<RectTransform>();
            pause.mainMenuRectTransform.SetParent(pause.transform, false);
            // Quit is a UI button: its click runs the button's onClick event.
            Button(pause, "Quit game", null, 0f, -120f).gameObject.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() => PhotonNetwork.LeaveRoom());

            Photon.StandIn.Prefabs.Register("Player", PlayerAvatar.Make);
            new GameObject("Level Generator").AddComponent<LevelGenerator>();
        }

        static T View<T>(GameObject root, string name, int viewId) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform);
            go.AddComponent<PhotonView>().ViewID = viewId;
            return go.AddComponent<T>();
        }

        static T Page<T>(MenuManager menus, MenuPageIndex index, string header) where T : Component
        {
            var go = new GameObject("Menu Page " + header);
            go.transform.SetParent(menus.transform);
            go.SetActive(false);
            var page = go.AddComponent<MenuPage>();
            page.menuHeader = go.AddComponent<TMPro.TextMeshProUGUI>();
            page.menuHeader.text = header;
            menus.menuPages.Add(new MenuManager.MenuPages { menuPageIndex = index, menuPage = go });
            return go.AddComponent<T>();
        }

        static MenuButton Button(Component page, string text, System.Action onClick, float x = 0f, float y = 0f)
        {
            var go = new GameObject("Button " + text);
            var rect = go.AddComponent<RectTransform>();
            rect.SetParent(page.transform, false);
            rect.sizeDelta = new Vector2(120f, 30f);
            rect.localPosition = new Vector3(x, y, 0f);
            var button = go.AddComponent<MenuButton>();
            button.buttonTextString = text;
            button.onClick = onClick;
            go.AddComponent<MenuSelectableElement>();
            return button;
        }

        public static void Host(string room) => Connect(room, true, false);

        public static void HostPublic(string name) => Connect(name, true, true);

        public static void Join(string room) => Connect(room, false, false);

        static void Connect(string room, bool hosting, bool listed)
        {
            DataDirector.instance.networkServerName = room;
            GameManager.instance.SetConnectRandom(listed);
            Network();
            if (hosting) SteamLobbyManager.instance.HostLobby(GameManager.instance.lobbyType != GameManager.LobbyTypes.Private);
            var connect = new GameObject("Network Connect");
            Object.DontDestroyOnLoad(connect);
            connect.AddComponent<NetworkConnect>().hosting = hosting;
        }

        public static void ServerList()
        {
            Network();
            MenuManager.instance.PageOpen(MenuPageIndex.ServerList);
        }

        public static void CreateServer()
        {
            Network();
            MenuManager.instance.PagePopUpTextInput("Create Server", "");
        }

        // The game sets up its network manager (which initialises Photon) before it first goes online.
        static void Network()
        {
            if (NetworkManager.instance != null) return;
            var network = new GameObject("Network Manager");
            network.AddComponent<NetworkManager>();
            // The game's voice connection lives beside it and follows PUN into each room.
            network.AddComponent<Photon.Voice.PUN.PunVoiceClient>();
            Object.DontDestroyOnLoad(network);
        }

        public static void NextLevel()
        {
            if (SemiFunc.RunIsLobbyMenu()) MenuPageLobby.instance.startButton.OnSelect();
            else RunManager.instance.ChangeLevel(true, false);
        }

        public static void Shop() => RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Shop);

        public static void Lobby() => RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);

        public static void Chat(string text) => PlayerAvatar.instance?.photonView.RPC("ChatMessageSendRPC", RpcTarget.All, text);

        public static void Walk(int room)
        {
            Module module = LevelGenerator.Instance.GetComponentsInChildren<Module>().ElementAtOrDefault(room);
            if (module != null && PlayerAvatar.instance != null) PlayerAvatar.instance.transform.position = module.transform.position;
        }

        public static void Grab()
        {
            TruckScreenText screen = Object.FindObjectOfType<TruckScreenText>();
            if (screen != null) PlayerAvatar.instance?.photonView.RPC("GrabStaticRPC", RpcTarget.All, screen.photonView.ViewID, true);
        }

        public static string Break()
        {
            PlayerAvatar me = PlayerAvatar.instance;
            PhysGrabObjectImpactDetector item = me == null ? null : Object.FindObjectsOfType<PhysGrabObjectImpactDetector>()
                .Where(i => Vector3.Distance(i.transform.position, me.transform.position) <= me.physGrabber.grabRange)
                .OrderBy(i => Vector3.Distance(i.transform.position, me.transform.position)).FirstOrDefault();
            item?.Break();
            return item == null ? "nothing within reach to break" : $"broke {item.name} (view {item.GetComponent<PhotonView>()?.ViewID})";
        }

        public static void Finish()
        {
            RoundDirector round = RoundDirector.instance;
            if (!SemiFunc.RunIsLevel()) return;
            if (!round.extractionPointActive)
                round.extractionPointList.Select(p => p.GetComponent<ExtractionPoint>()).FirstOrDefault(p => p.currentState == ExtractionPoint.State.Idle)?.OnClick();
            if (!round.extractionPointActive) return;
            ExtractionPoint point = round.extractionPointCurrent;
            foreach (ValuableObject valuable in Object.FindObjectsOfType<ValuableObject>())
            {
                if (point.GoalMet()) break;
                if (round.dollarHaulList.Contains(valuable.gameObject)) continue;
                valuable.transform.position = point.transform.position;
                valuable.GetComponent<PhotonView>().RPC("AddToDollarHaulListRPC", RpcTarget.All);
            }
        }

        public static string Describe()
        {
            RunManager run = RunManager.instance;
            LevelGenerator level = LevelGenerator.Instance;
            string state = level == null || !level.Generated ? "loading" : GameDirector.instance.currentState.ToString();
            if (!PhotonNetwork.InRoom) return $"{run.levelCurrent.name} ({state}), not in a room";
            var room = PhotonNetwork.CurrentRoom;
            string players = string.Join(", ", PhotonNetwork.PlayerList.Select(p =>
                p.NickName + (SemiFunc.PlayerAvatarGetFromPhotonPlayer(p) != null ? "" : " (no avatar)")));
            return $"{run.levelCurrent.name} ({state}), room '{room.Name}' {(room.IsOpen ? "open" : "closed")}, " +
                $"players {room.PlayerCount}: {players}; master {PhotonNetwork.MasterClient?.NickName}" + Round(level);
        }

        // What this game knows of the level's round: the haul goal, the extraction points and the rooms uncovered on its map.
        static string Round(LevelGenerator level)
        {
            if (level == null || !level.Generated || !SemiFunc.RunIsLevel()) return "";
            RoomVolume[] rooms = level.GetComponentsInChildren<RoomVolume>();
            string points = string.Join("/", RoundDirector.instance.extractionPointList.Select(p => p.GetComponent<ExtractionPoint>().currentState));
            return $"; haul goal {RoundDirector.instance.haulGoal}, extraction {points}, rooms explored {rooms.Count(r => r.Explored)}/{rooms.Length}";
        }
    }
}
