/*
 * Writes area-tagged lines to the mod's log through Core.Log.Info, where each public helper fixes
 * one area name and passes its text on to Write.
 */
using System;

using LateJoinPlus.Core;

using LateJoinPlus.Menu;

using ExitGames.Client.Photon;

using HarmonyLib;

using Photon.Pun;

using Photon.Realtime;

using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

using UnityEngine.SceneManagement;

namespace LateJoinPlus.Moderation {
    // Area-tagged lines in the mod's log, for investigating mod problems; not sent anywhere.
    internal static class ModLog
    {
        internal static void Moderators(string text) => Write("Moderators", text);
        internal static void History(string text) => Write("History", text);
        internal static void Calls(string text) => Write("Calls", text);
        internal static void Run(string text) => Write("Run", text);
        internal static void Admin(string text) => Write("Admin", text);
        internal static void Menu(string text) => Write("Menu", text);

        private static void Write(string area, string text)
        {
            // Null text becomes empty, and every CR or LF becomes a space, so each call stays on
            // one log line; "a\r\nb" logs as "[Run] a  b" with two spaces.
            Core.Log.Info("[" + area + "] " + (text ?? "").Replace('\n', ' ').Replace('\r', ' '));
        }
    }
}
