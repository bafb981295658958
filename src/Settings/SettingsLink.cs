/*
 * Static settings callbacks, each null until something assigns it.
 */
using System;

namespace LateJoinPlus.Settings;

internal static class SettingsLink
{
    internal static Action Open;
    internal static Action<int> OpenKick;
    internal static Action Tick;
    internal static Func<bool> KeyUseful;
}
