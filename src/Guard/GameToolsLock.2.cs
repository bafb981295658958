using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Guard;

// Keeps GameTools switched off in this lobby while Wanted is set. Every two seconds the host (when it
// doesn't run GameTools itself) marks the room GT_ProhibitOthers = true, and the local player claims
// GT_Active = true together with this mod's mark. When the lock is no longer wanted, only our own
// writes in the same lobby are undone: the host clears the room flag, and our claim is removed if it
// still carries the mark.
internal static class GameToolsLock
{
    /// <summary>
    /// Both keys are also read by PlayerInfo, which treats any GT_* key without MarkKey as
    /// GameTools, so the mark keeps our own claim from tagging us.
    /// </summary>
    private const string ActiveKey = "GT_Active";
    private const string ProhibitKey = "GT_ProhibitOthers";

    private static Room _room;
    private static float _next;

    internal const string GameToolsGuid = "gtmaker.gametools";
    internal const string MarkKey = "ljp.gtlock";

    internal static bool HostHasGameTools =>
        Chainloader.PluginInfos.ContainsKey(GameToolsGuid);

    // Whether GameTools should be locked in the current lobby.
    internal static bool Wanted;
    internal static bool Locked { get; private set; }

    internal static void Tick()
    {
        if (Time.unscaledTime < _next) return;
        // Runs at most every two seconds of real time, so a paused or slowed timeScale does not
        // stall the lock.
        _next = Time.unscaledTime + 2f;

        var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        // A host that runs GameTools itself is left alone: prohibiting others there would also
        // switch off its own copy's peers.
        if (Wanted && room != null && PhotonNetwork.IsMasterClient && !HostHasGameTools)
        {
            // Room flag first, then our own claim with the mark, each only when not already set.
            bool prohibit = room.CustomProperties.TryGetValue(ProhibitKey, out object p) && p is true;
            if (!prohibit)
                room.SetCustomProperties(new Hashtable { { ProhibitKey, true } });

            var me = PhotonNetwork.LocalPlayer;
            bool mine = me.CustomProperties.TryGetValue(ActiveKey, out object a) && a is true;
            // Rewritten when either key is missing, so a claim someone else cleared or a bare
            // GT_Active without our mark gets the mark back.
            if (!mine || !me.CustomProperties.ContainsKey(MarkKey))
                me.SetCustomProperties(new Hashtable { { ActiveKey, true }, { MarkKey, true } });

            // Logs once per lobby: again only after a room change or after the lock was released.
            if (!Locked || room != _room)
                GuardLog.Source.LogInfo("[Lobby Guard] GameTools is locked in this lobby: it switches itself off for everyone else (moderators too).");
            Locked = true;
            _room = room;
            return;
        }

        if (!Locked) return;

        // In a different lobby, or with no room, nothing is written back; only the local state is
        // reset below.
        if (room != null && room == _room)
        {
            // Same lobby: undo only what this mod wrote.
            if (PhotonNetwork.IsMasterClient && !HostHasGameTools)
                room.SetCustomProperties(new Hashtable { { ProhibitKey, false } });
            // Without the mark the GT_Active claim is not ours, so it stays untouched.
            if (PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(MarkKey))
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { ActiveKey, null }, { MarkKey, null } });
            GuardLog.Source.LogInfo("[Lobby Guard] GameTools is no longer locked in this lobby.");
        }
        Locked = false;
        _room = null;
    }
}
