/*
 * Decides, as master client, whether the Photon room and the Steam lobby should accept late
 * joiners right now, and pushes that decision onto both. JoinAllowedNow combines several inputs:
 * the network state, a cooldown started by BeginTransition, the configured access level, the
 * per-scene settings and a readiness check on the level generator. Apply compares that answer with
 * the decision stored in _appliedState and calls OpenRoom or CloseRoom only on a change or when
 * forced. Tick runs once per second of unscaled time. It reapplies the decision, rewrites the
 * room's "curScn" property while open, and through KeepAccess restores open or listed state the
 * game has changed.
 */
using System;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LateJoinPlus.Lobby;

internal static class LobbyGate
{
    // The game does not reopen the lobby when a level ends, and its own SteamLobbyManager marks the Steam lobby closed the moment someone goes into explore.
    private const float TransitionCooldown = 4f;

    /// <summary>
    /// Unscaled time until which InTransition is true; BeginTransition sets it to now plus
    /// TransitionCooldown, e.g. 100 + 4 = 104.
    /// </summary>
    private static float _cooldownUntil;

    /// <summary>
    /// Generator that was current when the last transition began; ReadyForJoiners refuses while
    /// LevelGenerator.Instance is still this object, so only a newer generator can reopen the
    /// lobby.
    /// </summary>
    private static LevelGenerator _staleGenerator;

    /// <summary>
    /// Uses unscaled time so the cooldown runs out at the same rate whatever Time.timeScale is.
    /// </summary>
    internal static bool InTransition =>
    Time.unscaledTime < _cooldownUntil;

    /// <summary>
    /// The lobby menu is checked first and always allows joining; lobby, shop and level each follow
    /// their own config switch. A scene matching none of these, or any exception from the checks,
    /// counts as not allowed.
    /// </summary>
    internal static bool SceneAllowsJoin()
    {
        try
        {
            if (SemiFunc.RunIsLobbyMenu())
            {
                return true;
            }

            if (SemiFunc.RunIsLobby())
            {
                return ModConfig.JoinInLobby.Value;
            }
            if (SemiFunc.RunIsShop())
            {
                return ModConfig.JoinInShop.Value;
            }
            if (SemiFunc.RunIsLevel())
            {
                return ModConfig.JoinInLevel.Value;
            }
            return false;
        }
        catch (Exception ex)
        {
            Log.Debug("Scene gate could not be evaluated: " + ex);
            return false;
        }
    }

    /// <summary>
    /// True only when a generator other than the stale one has finished generating and the game
    /// director is in Main or Shop; any exception counts as not ready.
    /// </summary>
    internal static bool ReadyForJoiners()
    {
        try
        {
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                return false;
            }
            // Generated flips to true one frame before Start() gets to reopen the lobby, so trust it only for levels generated after the transition we are watching.
            if (LevelGenerator.Instance == _staleGenerator)
            {
                return false;
            }
            if (GameDirector.instance == null)
            {
                return false;
            }
            GameDirector.gameState state = GameDirector.instance.currentState;
            return state == GameDirector.gameState.Main || state == GameDirector.gameState.Shop;
        }
        catch (Exception ex)
        {
            Log.Debug("Ready gate could not be evaluated: " + ex);
            return false;
        }
    }

    internal static bool JoinAllowedNow()
    {
        // Cheap network checks come first, so the scene and generator checks run only for a master
        // client that is in a room.
        if (!PunGate.Ready || !PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
        {
            return false;
        }
        if (InTransition)
        {
            return false;
        }
        if (LobbyAccess.Current == Access.Closed)
        {
            return false;
        }
        if (!SceneAllowsJoin())
        {
            return false;
        }
        if (!ReadyForJoiners())
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// The stale generator is captured together with the cooldown so the old level's Generated flag
    /// cannot reopen the lobby once the cooldown ends. Clearing _appliedState and forcing Apply
    /// pushes a close even if the last decision was already closed; during the cooldown
    /// JoinAllowedNow is false, so Apply can only close.
    /// </summary>
    internal static void BeginTransition()
    {
        _appliedState = null;
        _staleGenerator = LevelGenerator.Instance;
        _cooldownUntil = Time.unscaledTime + TransitionCooldown;
        Apply("level transition started", true);
    }

    /// <summary>
    /// Next unscaled time at which Tick does work.
    /// </summary>
    private static float _nextTick;

    /// <summary>
    /// Last decision Apply acted on: null before any decision and right after BeginTransition, true
    /// for open, false for closed.
    /// </summary>
    private static bool? _appliedState;

    internal static void Tick()
    {
        if (!PunGate.Ready || Time.unscaledTime < _nextTick)
        {
            return;
        }
        // Scheduled from the current time, so Tick acts at most once per second.
        _nextTick = Time.unscaledTime + 1f;
        Apply("periodic refresh");
        // The scene property is checked only while the room is open, which is when joiners can
        // arrive and load from it.
        if (_appliedState == true && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
        {
            EnsureSceneProperty(PhotonNetwork.CurrentRoom);
        }
        KeepAccess();
    }

    /// <summary>
    /// Earliest unscaled time KeepAccess will reassert the invites-only Steam settings; each
    /// reassert pushes it 5 seconds ahead.
    /// </summary>
    private static float _invitesAt;

    /// <summary>
    /// Set to true only for the duration of CloseRoom's LockLobby call and reset in a finally, so
    /// it cannot stay set if that call throws.
    /// </summary>
    internal static bool SelfLocking;

    // The game relocks the Steam lobby whenever someone goes into explore, marks the Steam listing closed at each level, and reopens its search requests whenever the room is open.
    private static void KeepAccess()
    {
        Room room = PhotonNetwork.CurrentRoom;
        // During the cooldown the close done by BeginTransition is left to stand; before the first
        // decision there is nothing to keep.
        if (_appliedState == null || !PhotonNetwork.IsMasterClient || room == null || InTransition)
        {
            return;
        }
        if (_appliedState == true && LobbyAccess.Current == Access.Invites && Time.unscaledTime >= _invitesAt)
        {
            _invitesAt = Time.unscaledTime + 5f;
            InvitesOnly();
        }
        // When open, drift means the room's visibility no longer matches Advertised(); when
        // closed, it means the room was opened again. For example, a closed decision with
        // room.IsOpen true forces Apply to close again.
        bool drifted = _appliedState == true ? room.IsVisible != Advertised() : room.IsOpen;
        // Drift is set back whatever the access setting, including Closed.
        if (drifted)
        {
            Log.Debug("The game changed the room's open/listed state; set it back (lobby is " + LobbyAccess.Describe(LobbyAccess.Current) + ").");
            Apply("lobby access kept", true);
        }
    }

    /// <summary>
    /// A missing or non-string value counts as a mismatch. Mismatches are logged at Info; a forced
    /// rewrite of an already matching value is logged at Debug.
    /// </summary>
    private static void EnsureSceneProperty(Room room, bool force = false)
    {
        try
        {
            Scene active = SceneManager.GetActiveScene();
            string scene = active.name;
            room.CustomProperties.TryGetValue("curScn", out object current);
            bool matches = current is string text && text == scene;
            if (!matches || force)
            {
                Hashtable properties = new Hashtable();
                properties.Add("curScn", scene);
                room.SetCustomProperties(properties);
                if (!matches)
                {
                    Log.Info("Room scene property was '" + (current ?? "unset") + "' while we are in '" + scene + "'; corrected so late joiners load the right scene.");
                    return;
                }
                Log.Debug("Re-wrote the room scene property '" + scene + "' before opening.");
            }
        }
        catch (Exception ex)
        {
            Log.Debug("Could not check the room scene property: " + ex);
        }
    }

    /// <summary>
    /// Acts only when the open/closed decision changes, unless forceSteam is set; it records the
    /// decision before acting, so a failed open or close is not retried until the decision changes
    /// or something forces it.
    /// </summary>
    internal static void Apply(string reason, bool forceSteam = false)
    {
        if (!PunGate.Ready || !PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
        {
            return;
        }
        bool open = JoinAllowedNow();
        if (!forceSteam && _appliedState.HasValue && _appliedState.Value == open)
        {
            return;
        }
        _appliedState = open;
        if (open)
        {
            OpenRoom(reason);
            return;
        }
        CloseRoom(reason);
    }

    /// <summary>
    /// Reflected handles to private game fields; when they come back null, IsPrivateLobby and
    /// LobbyType fall back or give up.
    /// </summary>
    private static readonly FieldInfo PrivateLobbyField = Reflect.Field(typeof(SteamLobbyManager), "privateLobby");

    /// <summary>
    /// Yields a ref to the manager's stored Steam lobby struct, so calls through it act on that
    /// field rather than on a copy.
    /// </summary>
    private static readonly AccessTools.FieldRef<SteamLobbyManager, Steamworks.Data.Lobby> SteamLobby = AccessTools.FieldRefAccess<SteamLobbyManager, Steamworks.Data.Lobby>("currentLobby");

    private static readonly FieldInfo LobbyTypeField = Reflect.Field(typeof(GameManager), "lobbyType");

    /// <summary>
    /// Listed publicly only when access is Everyone and the lobby is not private.
    /// </summary>
    private static bool Advertised() =>
    !IsPrivateLobby() && LobbyAccess.Current == Access.Everyone;

    private static void OpenRoom(string reason)
    {
        bool advertised = Advertised();
        try
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room != null)
            {
                // The scene property is rewritten before the room opens, so the first joiner reads
                // the current scene.
                EnsureSceneProperty(room, true);
                PhotonNetwork.SetRoomOpen(true);
                room.IsVisible = advertised;
            }
            if (SteamLobbyManager.instance != null)
            {
                // With Invites access, the unlock is immediately narrowed by InvitesOnly to a
                // private but joinable Steam lobby.
                SteamLobbyManager.instance.UnlockLobby(advertised);
                if (LobbyAccess.Current == Access.Invites)
                {
                    InvitesOnly();
                }
            }
            // Random connects are toggled only for matchmaking lobbies, and follow the advertised
            // flag.
            if (IsMatchmaking() && GameManager.instance != null)
            {
                GameManager.instance.SetConnectRandom(advertised);
            }
            Log.Debug("Lobby open for late joins (" + reason + "), advertised=" + advertised + ".");
        }
        catch (Exception ex)
        {
            Log.Debug("Could not open the lobby after " + reason + ": " + ex);
        }
    }

    /// <summary>
    /// Returns Steam's own result, or false when there is no manager or the call throws.
    /// </summary>
    internal static bool InviteFriend(ulong steamId)
    {
        try
        {
            SteamLobbyManager manager = SteamLobbyManager.instance;
            if (manager == null)
            {
                return false;
            }
            return SteamLobby(manager).InviteFriend(new SteamId { Value = steamId });
        }
        catch (Exception ex)
        {
            Log.Debug("Could not send a Steam invite: " + ex.Message);
            return false;
        }
    }

    private static void InvitesOnly()
    {
        try
        {
            SteamLobbyManager manager = SteamLobbyManager.instance;
            if (manager == null)
            {
                return;
            }
            // Taken by ref so both calls change the manager's stored lobby.
            ref Steamworks.Data.Lobby lobby = ref SteamLobby(manager);
            lobby.SetPrivate();
            lobby.SetJoinable(true);
        }
        catch (Exception ex)
        {
            Log.Debug("Could not make the Steam lobby invites-only: " + ex.Message);
        }
    }

    private static void CloseRoom(string reason)
    {
        try
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room != null)
            {
                // Hidden as well as closed, so the room is neither joinable nor listed.
                PhotonNetwork.SetRoomOpen(false);
                room.IsVisible = false;
            }
            if (IsMatchmaking() && GameManager.instance != null)
            {
                GameManager.instance.SetConnectRandom(false);
            }
            if (SteamLobbyManager.instance != null)
            {
                SelfLocking = true;
                try
                {
                    SteamLobbyManager.instance.LockLobby();
                }
                finally
                {
                    SelfLocking = false;
                }
            }
            Log.Debug("Lobby closed to new joins (" + reason + ").");
        }
        catch (Exception ex)
        {
            Log.Debug("Could not close the lobby after " + reason + ": " + ex);
        }
    }

    /// <summary>
    /// Prefers the game's lobbyType. Without it, the manager's privateLobby field decides, and a
    /// missing manager or field counts as private, which keeps Advertised false when the type
    /// cannot be read.
    /// </summary>
    internal static bool IsPrivateLobby()
    {
        GameManager.LobbyTypes? kind = LobbyType();
        if (kind.HasValue)
        {
            return kind.Value == GameManager.LobbyTypes.Private;
        }
        return SteamLobbyManager.instance == null || PrivateLobbyField == null || Reflect.Get(PrivateLobbyField, SteamLobbyManager.instance, true);
    }

    internal static bool IsMatchmaking()
    {
        GameManager.LobbyTypes? kind = LobbyType();
        return kind.HasValue && kind.Value == GameManager.LobbyTypes.Match;
    }

    /// <summary>
    /// Null when GameManager or the field is missing, when the read throws, or when the value is
    /// not a LobbyTypes.
    /// </summary>
    private static GameManager.LobbyTypes? LobbyType()
    {
        if (GameManager.instance == null || LobbyTypeField == null)
        {
            return null;
        }
        try
        {
            object value = LobbyTypeField.GetValue(GameManager.instance);
            if (value is GameManager.LobbyTypes lobbyType)
            {
                return lobbyType;
            }
        }
        catch
        {
        }
        return null;
    }
}
