namespace LateJoinPlus.Patches.Late;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Moderation;

[HarmonyPatch(typeof(MenuPageServerList), "SetPageLogic")]
// Lobbies whose name holds the mod's tag are moved to the front of the browser's lists before each
// refresh, the searched list too, so whatever matches a search stays tagged first as well.
internal static class ServerListOrderPatch
{
    private static readonly FieldInfo RoomList = AccessTools.Field(typeof(MenuPageServerList), "roomList");
    private static readonly FieldInfo Searched = AccessTools.Field(typeof(MenuPageServerList), "roomListSearched");

    private static void Prefix(MenuPageServerList __instance)
    {
        if (!Core.ModConfig.HighlightLobbies.Value || Hub.SharePermissionsInstalled)
        {
            return;
        }

        try
        {
            Front(RoomList?.GetValue(__instance) as IList);
            Front(Searched?.GetValue(__instance) as IList);
        }
        catch
        {
            // A list grown strange under an update loses its order, not the page.
        }
    }

    // Keeps the order within each half: tagged lobbies first, then the rest.
    private static void Front(IList list)
    {
        // An empty or single-entry list has nothing to reorder.
        if (list == null || list.Count < 2)
        {
            return;
        }

        List<object> ours = new();
        List<object> others = new();
        foreach (object room in list)
        {
            // A room whose name cannot be read counts as untagged.
            string name = Traverse.Create(room).Field("displayName").GetValue<string>() ?? "";
            (name.IndexOf("[LateJoinPlus]", StringComparison.OrdinalIgnoreCase) >= 0 ? ours : others).Add(room);
        }

        // When every lobby is tagged, or none is, the list is left exactly as it was.
        if (ours.Count == 0 || others.Count == 0)
        {
            return;
        }

        // Rewritten in place because this is the very list the page holds. A new list would never
        // be seen by it.
        list.Clear();
        foreach (object room in ours.Concat(others))
        {
            list.Add(room);
        }
    }
}
