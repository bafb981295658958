namespace LateJoinPlus
{
    /// <summary>
    /// A phone button for PhoneApps.Pressed. Every value but Back matches Moderation.Pad, which it
    /// is cast to, so the two keep the same order.
    /// </summary>
    public enum PhoneButton
    {
        Up,
        Down,
        Left,
        Right,
        Ok,
        Action,
        Back,
    }
}
