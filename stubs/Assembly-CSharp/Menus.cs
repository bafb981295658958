// Stand-in for the game's menus: the menu manager, its pages (main, lobby, escape, server list) and their elements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

public enum MenuPageIndex { Main, Lobby, Pause, ServerList }

// Opens one page at a time (or one on top), from the pages Game.Boot made.
public class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Close, Action }

    public class MenuPages
    {
        public MenuPageIndex menuPageIndex;
        public GameObject menuPage;
    }

    public static MenuManager instance;
    public List<MenuPages> menuPages = new List<MenuPages>();
    public MenuPage currentMenuPage;
    float textInputUntil;

    void Awake() => instance = this;

    // Escape pauses a level and resumes it; the menu levels have no pause page.
    void Update()
    {
        if (SemiFunc.MenuLevel() || !InputManager.instance.Down(InputKey.Back)) return;
        if (currentMenuPage == null) PageOpen(MenuPageIndex.Pause);
        else if (currentMenuPage.GetComponent<MenuPageEsc>() != null) PageCloseAll();
    }

    internal bool TextInputOn => Time.time < textInputUntil;

    public void PageOpen(MenuPageIndex menuPageIndex, bool addedPageOnTop = false)
    {
        if (!addedPageOnTop) PageCloseAll();
        GameObject page = menuPages.First(p => p.menuPageIndex == menuPageIndex).menuPage;
        page.SetActive(true);
        currentMenuPage = page.GetComponent<MenuPage>();
        MenuEffectPageIntro();
    }

    /// <summary>The page-opening sound; nothing is played here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MenuEffectPageIntro() { }

    public void PageCloseAll()
    {
        foreach (MenuPages page in menuPages) page.menuPage.SetActive(false);
        currentMenuPage = null;
    }

    // The page on top takes input: the highest priority among the open pages, MenuLib's included.
    public int HighestOpenPriority()
    {
        MenuPage[] open = FindObjectsOfType<MenuPage>();
        return open.Length == 0 ? 0 : open.Max(p => p.interactionPriority);
    }

    // A text field has focus this frame.
    public void TextInputActive() => textInputUntil = Time.time + 0.1f;

    public void MenuEffectClick(MenuClickEffectType effectType, MenuPage parentPage = null, float pitch = -1, float volume = -1,
        bool soundOnly = false, bool effectOnly = false)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PagePopUpTextInput(string popUpHeader, string defaultText)
    {
        TextInputActive();
        Debug.Log("Pop-up '" + popUpHeader + "' opened with '" + defaultText + "'.");
    }
}

public class MenuPage : MonoBehaviour
{
    public TextMeshProUGUI menuHeader;
    public int interactionPriority;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
    }
}

public class MenuButton : MonoBehaviour
{
    public string buttonTextString;
    public bool resizeButton;
    public bool middleAutoResize;
    public bool customHoverArea;
    public bool customColors;
    public Color colorNormal = Color.white;
    public Color colorHover = Color.white;
    public Color colorClick = Color.white;
    public bool disabled;
    public Vector2 originalButtonPosition;
    public MenuPage parentPage;
    public Vector3 buttonTextSelectedOriginalPos;
    public Vector3 buttonTextHoverPos;
    internal Action onClick;

    void Awake() => parentPage = GetComponentInParent<MenuPage>(true);

    public void ResizeToText()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RegisterHover() => MenuManager.instance.currentMenuPage = parentPage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelect()
    {
        if (disabled) return;
        RegisterHover();
        onClick?.Invoke();
        GetComponent<UnityEngine.UI.Button>()?.onClick.Invoke();
    }
}

public class MenuSelectableElement : UnityEngine.UI.Selectable
{
    public string menuID { get; private set; }

    void Awake() => menuID = name + GetInstanceID();
}

// The game's own mouse pointer in menus; others may hide it for a while to draw theirs.
public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;
    float hideTimer;

    void Awake() => instance = this;

    void Update() => hideTimer -= Time.deltaTime;

    public void OverrideHide(float time) => hideTimer = time;

    public void OverrideHideReset() => hideTimer = 0f;
}

public class MenuScrollBox : MonoBehaviour
{
    public GameObject scrollBar;
    public RectTransform scrollBarBackground;
    public RectTransform scroller;
    public RectTransform scrollHandle;
    public MenuPage parentPage;
    public float scrollerStartPosition;
    public float scrollerEndPosition;
    public bool isAnimating;
}

public class MenuPageMain : MonoBehaviour
{
    public static MenuPageMain instance;
    public GameObject tutorialButton;

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
}

// The room's lobby: the master starts the run from here once nobody is still joining.
public class MenuPageLobby : MonoBehaviour
{
    public static MenuPageLobby instance;
    public MenuButton startButton;
    public MenuButton inviteButton;
    public MenuButton customizeButton;
    public bool joiningPlayer;
    readonly List<MenuPlayerListed> listed = new List<MenuPlayerListed>();
    RectTransform playerList;

    void Awake()
    {
        instance = this;
        playerList = Rect<RectTransform>(transform, "Player List", 0f, 320f, 200f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    // One row per player, with a kick button for the master; a player still loading holds the start back.
    void Update()
    {
        List<PlayerAvatar> players = GameDirector.instance.PlayerList;
        joiningPlayer = PhotonNetwork.InRoom && PhotonNetwork.PlayerList.Length > players.Count;
        foreach (MenuPlayerListed gone in listed.Where(row => row.playerAvatar == null).ToList())
        {
            listed.Remove(gone);
            Destroy(gone.gameObject);
        }
        for (int i = 0; i < listed.Count; i++) listed[i].listSpot = i;
        foreach (PlayerAvatar avatar in players.Where(a => a != null && listed.All(row => row.playerAvatar != a)).ToList())
        {
            // A row: the head on the left, then the name, the ping on the right.
            var row = Rect<MenuPlayerListed>(playerList, "Player Listed", 0f, 320f, 32f);
            row.playerAvatar = avatar;
            row.listSpot = listed.Count;
            row.playerName = Rect<TextMeshProUGUI>(row.transform, "Name", 40f, 200f, 32f);
            row.pingText = Rect<TextMeshProUGUI>(row.transform, "Ping", 250f, 60f, 32f);
            row.playerHead = Rect<MenuPlayerHead>(row.transform, "Head", 0f, 32f, 32f);
            row.playerHead.focusPoint = row.playerHead.myFocusPoint = row.playerHead.transform;
            if (avatar != PlayerAvatar.instance) MenuButtonKick.Make(row.transform, avatar);
            listed.Add(row);
        }
    }

    // A part laid out from its top-left corner, x units right of its parent's.
    static T Rect<T>(Transform parent, string name, float x, float width, float height) where T : Component
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(width, height);
        rect.localPosition = new Vector3(x, 0f, 0f);
        return rect as T ?? rect.gameObject.AddComponent<T>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonStart()
    {
        if (joiningPlayer || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        RunManager.instance.ChangeLevel(true, false);
    }
}

// The pause page: one microphone-gain slider per other player, each with a kick button.
public class MenuPageEsc : MonoBehaviour
{
    public RectTransform mainMenuRectTransform;
    public Dictionary<PlayerAvatar, MenuSliderPlayerMicGain> playerMicGainSliders = new Dictionary<PlayerAvatar, MenuSliderPlayerMicGain>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => PlayerGainSlidersUpdate();

    void Update() => PlayerGainSlidersUpdate();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void PlayerGainSlidersUpdate()
    {
        foreach (PlayerAvatar gone in playerMicGainSliders.Keys.Where(p => p == null).ToList())
        {
            Destroy(playerMicGainSliders[gone].gameObject);
            playerMicGainSliders.Remove(gone);
        }
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
        {
            if (avatar == PlayerAvatar.instance || playerMicGainSliders.ContainsKey(avatar)) continue;
            var row = new GameObject("Mic Gain " + avatar.playerName);
            row.transform.SetParent(transform);
            var slider = row.AddComponent<MenuSlider>();
            slider.elementNameText = row.AddComponent<TextMeshProUGUI>();
            slider.elementNameText.text = avatar.playerName;
            var gain = row.AddComponent<MenuSliderPlayerMicGain>();
            gain.menuSlider = slider;
            gain.playerAvatar = avatar;
            MenuButtonKick.Make(row.transform, avatar);
            playerMicGainSliders[avatar] = gain;
        }
    }
}

// The public server browser: the rooms on the list, the searched ones shown as one element each. Opening it connects to
// ask the server once for the listed rooms; the public servers among them are those with a server name.
public class MenuPageServerList : MonoBehaviourPunCallbacks
{
    public class ServerListRoom
    {
        public string displayName;
    }

    public Transform serverElementParent;
    public List<ServerListRoom> roomList = new List<ServerListRoom>();
    public List<ServerListRoom> roomListSearched = new List<ServerListRoom>();
    bool asking;

    void Awake()
    {
        serverElementParent = new GameObject("Server Elements").transform;
        serverElementParent.SetParent(transform);
    }

    public override void OnEnable() => asking = PhotonNetwork.ConnectUsingSettings();

    public override void OnConnectedToMaster()
    {
        if (asking) PhotonNetwork.JoinLobby();
    }

    public override void OnRoomListUpdate(List<RoomInfo> rooms)
    {
        if (!asking) return;
        asking = false;
        PhotonNetwork.Disconnect();
        roomList = rooms.Select(r => r.CustomProperties["server_name"] as string).Where(n => n != null).Select(n => new ServerListRoom { displayName = n }).ToList();
        SetPageLogic();
    }

    // One element a listed server; the log says what the page shows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetPageLogic()
    {
        foreach (Transform old in serverElementParent) DestroyImmediate(old.gameObject);
        roomListSearched = roomList.ToList();
        foreach (ServerListRoom room in roomListSearched) CreateServerElement(room);
        Debug.Log("Server list: " + string.Join(" | ", serverElementParent.GetComponentsInChildren<MenuElementServer>().Select(e => e.textName.text)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CreateServerElement(ServerListRoom room)
    {
        var element = new GameObject(room.displayName).AddComponent<MenuElementServer>();
        element.transform.SetParent(serverElementParent);
        element.textName = element.gameObject.AddComponent<TextMeshProUGUI>();
        element.textName.text = room.displayName;
    }
}

public class MenuElementServer : MonoBehaviour
{
    public TextMeshProUGUI textName;
}

public class MenuPlayerHead : MonoBehaviour
{
    public Transform focusPoint;
    public Transform myFocusPoint;
}

public class MenuPlayerListed : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public TextMeshProUGUI playerName;
    public TextMeshProUGUI pingText;
    public MenuPlayerHead playerHead;
    public GameObject leftCrown;
    public bool brightName;
    public bool forceCrown;
    public int listSpot;
    public Vector3 midScreenFocus;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (playerAvatar == null) return;
        // Rows stack down the list in the order of their spots.
        transform.localPosition = new Vector3(0f, -32f * listSpot, 0f);
        playerName.text = playerAvatar.playerName;
        pingText.text = playerAvatar.playerPing + " ms";
    }
}

public class MenuButtonKick : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Player playerPhoton;
    public CanvasGroup canvasGroup;
    public bool setup;

    // A button on the player's row, labelled with whom it kicks; clicking it kicks.
    internal static void Make(Transform row, PlayerAvatar avatar)
    {
        var go = new GameObject("Kick");
        go.transform.SetParent(row);
        var kick = go.AddComponent<MenuButtonKick>();
        kick.playerAvatar = avatar;
        kick.canvasGroup = go.AddComponent<CanvasGroup>();
        var button = go.AddComponent<MenuButton>();
        button.onClick = kick.Kick;
        button.buttonTextString = "Kick " + avatar.photonView.Owner.NickName;
    }

    void Start() => Setup();

    // Only the master's button shows and works; everyone else's stays see-through.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Setup()
    {
        playerPhoton = playerAvatar.photonView.Owner;
        setup = PhotonNetwork.IsMasterClient;
        canvasGroup.alpha = setup ? 1f : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kick()
    {
        if (PhotonNetwork.IsMasterClient) PhotonNetwork.CloseConnection(playerPhoton);
    }
}

public class MenuSlider : MonoBehaviour
{
    public TextMeshProUGUI elementNameText;
    public TextMeshProUGUI segmentText;
    public TextMeshProUGUI segmentMaskText;
    public RectTransform barSizeRectTransform;
    public Transform sliderBG;
}

public class MenuSliderPlayerMicGain : MonoBehaviour
{
    public MenuSlider menuSlider;
    public PlayerAvatar playerAvatar;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (playerAvatar != null && playerAvatar.voiceChat != null)
            playerAvatar.voiceChat.voiceGain = GameManager.instance.PlayerMicrophoneSettingGet(playerAvatar.steamID);
    }
}

public class MenuPageSettingsPage : MonoBehaviour
{
    public DataDirector.SettingType settingType;
}

public class MenuPageSettings : MonoBehaviour
{
}

public class MenuPageSettingsControls : MonoBehaviour
{
}

public class MenuButtonPopUp : MonoBehaviour
{
}

public class MenuBigSettingText : MonoBehaviour
{
}

public class MenuInputToggleSetting : MonoBehaviour
{
}

public class MenuKeybind : MonoBehaviour
{
}

public class MenuSelectionBox : MonoBehaviour
{
}

public class MenuSetting : MonoBehaviour
{
}

public class MenuSettingElement : MonoBehaviour
{
}

public class MenuSliderMicrophone : MonoBehaviour
{
}

public class MenuTwoOptions : MonoBehaviour
{
}

public class LocalizationChangedEvent : MonoBehaviour
{
}

public class InputGlyphText : MonoBehaviour
{
    public string template;

    public void SetTemplate(string _template) => template = _template;
}
