// Stand-in for the game's SemiFunc helpers: what level the run is in, who the players are, network role, stats and input.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class SemiFunc : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare, UltraRare }

    public enum itemType { gun, healthPack, grenade }

    static RunManager Run => RunManager.instance;

    public static bool RunIsLevel() => Run.levels.Contains(Run.levelCurrent);

    public static bool RunIsLobby() => Run.levelCurrent == Run.levelLobby;

    public static bool RunIsLobbyMenu() => Run.levelCurrent == Run.levelLobbyMenu;

    public static bool RunIsShop() => Run.levelCurrent == Run.levelShop;

    public static bool RunIsArena() => Run.levelCurrent == Run.levelArena;

    public static bool RunIsTutorial() => Run.levelCurrent == Run.levelTutorial;

    public static bool MenuLevel() => Run.levelCurrent == Run.levelMainMenu || Run.levelCurrent == Run.levelLobbyMenu;

    // The moon waxes every five levels.
    public static int MoonLevel() => Mathf.Clamp(Run.levelsCompleted / 5, 0, 4);

    public static bool IsMultiplayer() => GameManager.Multiplayer();

    public static bool IsMasterClient() => PhotonNetwork.IsMasterClient;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance.PlayerList;

    public static List<PlayerAvatar> PlayerGetAll() => GameDirector.instance.PlayerList;

    public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;

    public static PlayerAvatar PlayerAvatarGetFromPhotonPlayer(Player player) =>
        PlayerGetList().FirstOrDefault(p => p != null && p.photonView.OwnerActorNr == player.ActorNumber);

    public static PlayerAvatar PlayerAvatarGetFromSteamID(string steamID) => PlayerGetList().FirstOrDefault(p => p != null && p.steamID == steamID);

    public static PlayerAvatar PlayerGetFromSteamID(string steamID) => PlayerAvatarGetFromSteamID(steamID);

    public static string PlayerGetName(PlayerAvatar player) => player.playerName;

    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;

    public static List<LevelPoint> LevelPointsGetAll() => FindObjectsOfType<LevelPoint>().ToList();

    public static LayerMask LayerMaskGetShouldHits() => LayerMask.GetMask("Default");

    public static bool NoTextInputsActive() => !ChatManager.instance.StateIsActive() && !MenuManager.instance.TextInputOn;

    public static string DollarGetString(int value) => value.ToString("N0");

    public static int StatGetItemsPurchased(string itemName) =>
        StatsManager.instance.itemsPurchased.TryGetValue(itemName, out int bought) ? bought : 0;

    public static int StatGetRunCurrency() => StatsManager.instance.runStats["currency"];

    public static void StatSetRunCurrency(int value) => StatsManager.instance.runStats["currency"] = value;

    public static void StatSetRunLevel(int value) => StatsManager.instance.runStats["level"] = value;

    public static void StatSetSaveLevel(int value) => StatsManager.instance.runStats["save level"] = value;

    // An enemy spawns at the level point farthest from the truck; false when the level has none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool EnemySpawn(Enemy enemy)
    {
        LevelPoint point = LevelPointsGetAll().OrderByDescending(p => p.transform.position.sqrMagnitude).FirstOrDefault();
        if (point == null) return false;
        enemy.EnemyTeleported(point.transform.position);
        return true;
    }

    // The pointer counts as over a page's element while that page is the one on top.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool UIMouseHover(MenuPage parentPage) => parentPage != null && parentPage == MenuManager.instance.currentMenuPage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InputHold(InputKey key) => InputManager.instance.Held(key);

    public static float InputMovementY() => (InputHold(InputKey.Up) ? 1f : 0f) - (InputHold(InputKey.Down) ? 1f : 0f);

    public static void CursorUnlock(float time) => CursorManager.instance.Unlock(time);
}
