/*
 * Defines moderation permission flags and the kinds of entries in moderation history. Each Caps
 * value is a distinct power of two, so any set of permissions combines with bitwise OR.
 */
using System;

namespace LateJoinPlus.Moderation;

[Flags]
internal enum Caps
{
    None = 0,
    Kick = 1,
    Ban = 2,
    BlockList = 4,
    Notes = 8,
    Calls = 16,
    RunControl = 32,
    Admin = 64,
    StartRun = 128,
    StartSetting = 256,
    AdminMenu = 512,
}

internal enum HistoryKind
{
    Kick,
    Ban,
    Block,
    Unblock,
    BlockEnded,
    Promote,
    Revoke,
    Permissions,
    Protect,
    Unprotect,
    NoteAdded,
    NoteDeleted,
    LobbyGuard,
    Refused,
    Call,
    Run,
    Admin,
    Imported,
    HostTakeover
}
