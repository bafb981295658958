using System;
using BepInEx;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;

namespace LateJoinPlus.Moderation;

/// <summary>
/// The mod's log lines, tagged with their area and kept to one line each.
/// </summary>
internal static class ModLog
{
    internal static void Moderators(string text) => Write("Moderators", text);
    internal static void History(string text) => Write("History", text);
    internal static void Calls(string text) => Write("Calls", text);
    internal static void Run(string text) => Write("Run", text);
    /// <summary>Who gets in (the lobby password) and who may glance at the server's moves (watchers).</summary>
    internal static void Admin(string text) => Write("Admin", text);
    /// <summary>The mod menu: hovers, tabs, toggles and searches.</summary>
    internal static void Menu(string text) => Write("Menu", text);

    private static void Write(string area, string text)
    {
        // Line breaks become spaces so each call gives exactly one log line.
        Log.Info("[" + area + "] " + (text ?? "").Replace('\n', ' ').Replace('\r', ' '));
    }
}
