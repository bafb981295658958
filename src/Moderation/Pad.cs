namespace LateJoinPlus.Moderation;

/// <summary>
/// The phone's navigation buttons. PhoneButton casts its values straight to Pad, so both enums
/// keep the same members in the same order.
/// </summary>
internal enum Pad
{
    Up,
    Down,
    Left,
    Right,
    Ok,
    Action,
}
