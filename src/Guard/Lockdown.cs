using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus.Guard;

/// <summary>
/// Sets the lobby to friends only for a while after an attack. Offered to the host once a takeover is seen, applied
/// from the menu, and put back to the earlier setting when the time is up.
/// </summary>
internal static class Lockdown
{
    /// <summary>
    /// The offer notice says 10 minutes, which is 600 s.
    /// </summary>
    internal static float LockSeconds = 600f;  // how long the lockdown lasts
    internal const float OfferSeconds = 300f;  // how long after an attack the click applies the lockdown

    /// <summary>
    /// -1 means no offer. Apply also clears it.
    /// </summary>
    private static float _offeredUntil = -1f;
    private static string _offerRoom;       // the offer was made in this room; it doesn't carry across a room change
    /// <summary>
    /// -1 means nothing to restore.
    /// </summary>
    private static float _restoreAt = -1f;
    private static string _restoreRoom;     // the room whose lockdown this is, so a leftover deadline can't undo a newer one
    /// <summary>
    /// Who Can Join before the lockdown, put back by Tick.
    /// </summary>
    private static Lobby.Access _before;

    private static string Room => PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.Name : null;
    private static float Now => Time.unscaledTime;

    /// <summary>Whether the offer is up right now.</summary>
    internal static bool Offered => PhotonNetwork.IsMasterClient && _offerRoom is not null && _offerRoom == Room && Now < _offeredUntil && Lobby.LobbyAccess.Current == Lobby.Access.Everyone;

    internal static void Offer()
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || HostHijack.StandIn || Lobby.LobbyAccess.Current != Lobby.Access.Everyone)
            return;
        // A repeat attack extends the window without showing the notice again.
        bool fresh = !Offered;
        _offeredUntil = Now + OfferSeconds;
        _offerRoom = Room;
        if (fresh)
            LateJoinPlus.Menu.StatusOverlay.ShowNotice(LateJoinPlus.Core.L.T("Attack stopped. LJ+ menu (F6) > Overview: Friends only for 10 minutes."), 8f);
    }

    internal static void Apply()
    {
        // Read before the change and kept only when the change went through.
        var before = Lobby.LobbyAccess.Current;
        if (!Lobby.LobbyAccess.Set(Lobby.Access.Friends))
            return;
        _before = before;
        _restoreAt = Now + LockSeconds;
        _restoreRoom = Room;
        _offeredUntil = -1f;
        GuardLog.Source.LogInfo($"[Lobby Guard] Lobby set to friends only for {LockSeconds / 60f:0} minutes after an attack.");
    }

    internal static void Tick()
    {
        if (_restoreAt < 0f || Now < _restoreAt)
            return;
        // Cleared first, so the restore is tried once even if the checks below skip it.
        _restoreAt = -1f;
        // Skipped in another room, when not hosting, or when Who Can Join was changed away from
        // Friends meanwhile; that later choice is kept.
        if (_restoreRoom is null || _restoreRoom != Room || !PhotonNetwork.IsMasterClient || Lobby.LobbyAccess.Current != Lobby.Access.Friends)
            return;
        if (Lobby.LobbyAccess.Set(_before))
        {
            GuardLog.Source.LogInfo("[Lobby Guard] Lockdown over: Who Can Join is back to what it was.");
            LateJoinPlus.Menu.StatusOverlay.ShowNotice(LateJoinPlus.Core.L.T("Lockdown over: Who Can Join is back to what it was."), 6f);
        }
    }
}
