using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using BepInEx.Bootstrap;

namespace LateJoinPlus.Guard;

/// <summary>GameTools reads two Photon properties: GT_Active and GT_ProhibitOthers.
/// A host without GameTools can set GT_ProhibitOthers so that GameTools switches
/// itself off for everyone else. The mark key records that this lock set GT_Active,
/// so only its own value is cleared again on unlock.</summary>
internal static class GameToolsLock
{
    internal const string GameToolsGuid = "author.gametools";
    private const string ActiveKey = "GT_Active";
    private const string ProhibitKey = "GT_ProhibitOthers";
    internal const string MarkKey = "ljp.gtlock";

    internal static bool HostHasGameTools => Chainloader.PluginInfos.ContainsKey(GameToolsGuid);
    internal static bool Wanted;
    internal static bool Locked { get; private set; }
    private static Room? _room;
    private static float _next;

    /// <summary>
    /// Runs at most every 2 s. Values that already hold are not sent again.
    /// </summary>
    internal static void Tick()
    {
        if (UnityEngine.Time.unscaledTime < _next)
        {
            return;
        }
        _next = UnityEngine.Time.unscaledTime + 2f;
        var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        if (Wanted && room != null && PhotonNetwork.IsMasterClient && !HostHasGameTools)
        {
            if (room.CustomProperties.TryGetValue(ProhibitKey, out var prohibit)
                && prohibit is bool hasProhibit
                && hasProhibit) { }
            else
            {
                room.SetCustomProperties(new Hashtable { [ProhibitKey] = true });
            }
            var me = PhotonNetwork.LocalPlayer;
            // GT_Active alone is not enough. The mark must also be present, so a true value
            // without it is rewritten together with the mark.
            if (me.CustomProperties.TryGetValue(ActiveKey, out var active)
                && active is bool hasActive
                && hasActive && me.CustomProperties.ContainsKey(MarkKey)) { }
            else
            {
                me.SetCustomProperties(new Hashtable { [ActiveKey] = true, [MarkKey] = true });
            }
            // Logged once per lock, and again after moving to another room.
            if (!Locked || room != _room)
            {
                GuardLog.Source.LogInfo("[Lobby Guard] GameTools is locked in this lobby: it switches itself off for everyone else (moderators too).");
            }
            Locked = true;
            _room = room;
            return;
        }
        if (!Locked)
        {
            return;
        }
        // If the room is gone or different, only the local state is dropped and no properties are
        // written.
        if (room != null && room == _room)
        {
            // The lobby is still here, so this was an unlock: release what the lock set.
            if (PhotonNetwork.IsMasterClient && !HostHasGameTools)
            {
                // The key is set to false rather than removed.
                room.SetCustomProperties(new Hashtable { [ProhibitKey] = false });
            }
            if (PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(MarkKey))
            {
                PhotonNetwork.LocalPlayer.SetCustomProperties(
                    new Hashtable { [ActiveKey] = null, [MarkKey] = null });
            }
            GuardLog.Source.LogInfo("[Lobby Guard] GameTools is no longer locked in this lobby.");
        }
        Locked = false;
        _room = null;
    }
}
