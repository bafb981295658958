/*
 * Levels of who may join a lobby, from everyone to closed.
 */
namespace LateJoinPlus.Lobby;

internal enum Access
{
    Everyone,
    Friends,
    Invites,
    Closed
}
