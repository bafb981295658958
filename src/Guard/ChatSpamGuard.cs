using System.Collections.Generic;

namespace LateJoinPlus.Guard
{
    /// <summary>
    /// Lobby Guard > ChatSpamGuard: a chat-spam cheat froze whole lobbies with long messages sent
    /// many times a second and a truck screen that grew without limit. The patches in
    /// ChatSpamPatches ask here how much to let through.
    /// </summary>
    internal static class ChatSpamGuard
    {
        /// <summary>Set from the config; on only while the guard is on as well.</summary>
        internal static bool Enabled;

        private const int MaxMessage = 300;
        /// <summary>How much of an overgrown truck screen is kept: its newest text.</summary>
        private const int ScreenKeep = 2000;

        /// <summary>Per channel and actor: when the current one-second window began and how many
        /// messages came in it.</summary>
        private static readonly Dictionary<long, (float Start, int Count)> Windows = new Dictionary<long, (float Start, int Count)>();

        /// <summary>SafeText.Cut never ends between the two halves of a surrogate pair.</summary>
        internal static string Shorten(string message) => message == null ? null : Core.SafeText.Cut(message, MaxMessage);

        /// <summary>True when this message is past the chat rate (the same 3 a second the cheat
        /// filter allows), so it is dropped.</summary>
        internal static bool Over(int actor, int channel, float now)
        {
            // Channel in the high 32 bits, the actor (as uint, so a negative one can't spill over)
            // in the low 32.
            long key = ((long)channel << 32) | (uint)actor;
            // A window a second old, or on a clock that went backwards, starts again.
            if (!Windows.TryGetValue(key, out var window) || now - window.Start >= 1f || now < window.Start)
                window = (now, 0);
            window.Count++;
            Windows[key] = window;
            if (window.Count == CheatRpcFilter.TypedPerSecond + 1)
                GuardLog.Source.LogInfo("[Lobby Guard] Ignoring chat from player #" + actor + " past "
                    + CheatRpcFilter.TypedPerSecond + " messages a second.");
            return window.Count > CheatRpcFilter.TypedPerSecond;
        }

        /// <summary>Cuts the truck screen's text to its newest part, from a line start where there
        /// is one.</summary>
        internal static string TrimScreen(string shown)
        {
            int start = shown.Length - ScreenKeep;
            if (start <= 0) return shown;
            int line = shown.IndexOf('\n', start);
            if (line >= 0 && line + 1 < shown.Length) return shown.Substring(line + 1);
            return shown.Substring(char.IsLowSurrogate(shown[start]) ? start + 1 : start);
        }

        internal static bool FaceExists(int expressionIndex, int count) => expressionIndex >= 0 && expressionIndex < count;
    }
}
