namespace LateJoinPlus.Patches.Late;

using System;
using HarmonyLib;
using TMPro;
using UnityEngine;

// Every browser row whose name holds the mod's tag gets that tag tinted gold as the row is built.
[HarmonyPatch(typeof(MenuPageServerList), "CreateServerElement")]
internal static class ServerListTagPatch
{
    private static void Postfix(MenuPageServerList __instance)
    {
        if (!Core.ModConfig.HighlightLobbies.Value)
        {
            return;
        }

        try
        {
            Transform parent = __instance.serverElementParent;
            if (parent == null || parent.childCount == 0)
            {
                return;
            }

            // The element just built is taken to be the last child of the server element parent.
            MenuElementServer element = parent.GetChild(parent.childCount - 1).GetComponent<MenuElementServer>();
            if (element == null || element.textName == null)
            {
                return;
            }

            string name = element.textName.text ?? "";
            int at = name.IndexOf("[LateJoinPlus]", StringComparison.OrdinalIgnoreCase);
            // A name that already holds a colour tag is skipped, so a row is never wrapped twice
            // and a host's own markup is not disturbed.
            if (at >= 0 && name.IndexOf("<color", StringComparison.Ordinal) < 0)
            {
                element.textName.richText = true;
                // The match ignores case, so the tag keeps its own casing. For example, "My
                // [latejoinplus] room" becomes "My <color=#ffd84a>[latejoinplus]</color> room".
                element.textName.text = name.Substring(0, at)
                    + "<color=#ffd84a>" + name.Substring(at, "[LateJoinPlus]".Length) + "</color>"
                    + name.Substring(at + "[LateJoinPlus]".Length);
            }
        }
        catch
        {
            // A row dressed up wrong must not break the game's own building of it.
        }
    }
}
