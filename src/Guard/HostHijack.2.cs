using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Guard;

// Host hijack defence: when someone takes the host role while the real host is still in the lobby, the
// game is kept from hearing the host change (so the local player stays in the lobby), the hijacker is
// flagged, and the real host takes the role back.
internal static class HostHijack
{
    internal static bool Enabled = true;

    private static int _trustedHost;
    private static bool _hijacked;
    private static float _reclaimAt;

    internal static void Reset()
    {
        _trustedHost = 0;
        _hijacked = false;
    }

    // Someone tried to become host: remember who the real host was and flag the sender.
    internal static void Attempt(int sender, int host)
    {
        if (!Enabled) return;
        // Only the first attempt records the host; later attempts during the same hijack keep the
        // earlier trusted host.
        if (!_hijacked) _trustedHost = host;
        _hijacked = true;
        Guard.Flag(sender, "tried to take over as host (this throws everyone without protection out of the lobby)", true);
    }

    internal static void Tick()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
        var room = PhotonNetwork.CurrentRoom;
        if (!_hijacked)
        {
            int host = room.MasterClientId;
            // Learn who really is host: whoever has it now is trusted until someone proves otherwise.
            if (host > 0 && !Guard.IsBlocked(host)) _trustedHost = host;
            return;
        }
        if (room.MasterClientId == _trustedHost)
        {
            // The master switched back: nothing left to fight.
            _hijacked = false;
            GuardLog.Source.LogInfo("[Lobby Guard] The real host has the host role again.");
            return;
        }
        // Checked only while hijacked, with the seat still held by someone else.
        if (room.GetPlayer(_trustedHost, false) == null)
        {
            // The real host left: we're in a lobby we can't admin, so leave the way the game normally would.
            _hijacked = false;
            GuardLog.Source.LogWarning("[Lobby Guard] The real host left after the hijack; leaving the lobby like the game normally would.");
            // The game never heard the master switch, so the forced leave stands in for what it
            // would have done.
            NetworkManager.instance?.TriggerLeavePhotonRoomForced();
            return;
        }
        // We are the real host: keep asking for the seat back, at most once a second.
        if (_trustedHost == PhotonNetwork.LocalPlayer.ActorNumber && Time.unscaledTime >= _reclaimAt)
            Reclaim();
    }

    private static void Reclaim()
    {
        // The next try is set before the request, so failures also wait one second.
        _reclaimAt = Time.unscaledTime + 1f;
        bool ok = PhotonNetwork.CurrentRoom.SetMasterClient(PhotonNetwork.LocalPlayer);
        GuardLog.Source.LogWarning($"[Lobby Guard] Taking the host role back{(ok ? "" : " (request failed, retrying)")}.");
    }

    // Decides whether the game gets to hear about a host change.
    [HarmonyPatch(typeof(NetworkManager), "OnMasterClientSwitched")]
    internal static class MasterSwitchPatch
    {
        private static bool Prefix(Player _newMasterClient)
        {
            try
            {
                // Returning true lets NetworkManager's own handler run.
                if (!Enabled || _newMasterClient == null || _trustedHost <= 0 || !PhotonNetwork.InRoom)
                    return true; // honest host change, or we don't know the real host yet: run normally
                if (_newMasterClient.ActorNumber == _trustedHost)
                    return !_hijacked; // the seat came back: the game never heard it leave, so it needn't hear it return
                var trusted = PhotonNetwork.CurrentRoom.GetPlayer(_trustedHost, false);
                // An inactive real host counts as gone, so the switch is treated as honest.
                if (trusted == null || trusted.IsInactive) return true; // real host already gone: the master switch is the game working
                if (!_hijacked)
                {
                    _hijacked = true;
                    Guard.Flag(_newMasterClient.ActorNumber, "became host while the real host is still in the lobby", clearCut: true);
                }
                GuardLog.Source.LogWarning($"[Lobby Guard] Host hijack by '{Guard.Trim(_newMasterClient.NickName)}' - staying in the lobby instead of being sent to the main menu.");
                // Asked at once here; Tick repeats it each second until the seat returns.
                if (_trustedHost == PhotonNetwork.LocalPlayer.ActorNumber) Reclaim();
                return false; // the game never hears the host change: nobody gets sent to the main menu
            }
            catch (System.Exception e) { Suppressed.Report("Lobby Guard host-change check", e); return true; }
        }
    }
}
