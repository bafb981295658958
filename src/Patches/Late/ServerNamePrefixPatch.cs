/*
 * Before the game's OnConnectedToMaster runs, while the mod is on and GameManager's connectRandom
 * flag is set, the host's server name is saved through RoomNamePrefix and replaced with its tagged
 * form in DataDirector's networkServerName field, so the game's own connect code reads the tagged
 * name.
 */
namespace LateJoinPlus.Patches.Late;

using System;
using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Lobby;

[HarmonyPatch(typeof(NetworkConnect), "OnConnectedToMaster")]
internal static class ServerNamePrefixPatch
{
    private static readonly FieldInfo ServerNameField = Reflect.Field(typeof(DataDirector), "networkServerName");

    private static readonly FieldInfo ConnectRandomField = Reflect.Field(typeof(GameManager), "connectRandom");

    [HarmonyPriority(Priority.First)] // run ahead of other mods' OnConnectedToMaster prefixes
    private static void Prefix()
    {
        try
        {
            if (!ModConfig.On || DataDirector.instance == null || GameManager.instance == null)
            {
                return;
            }

            // Connections without connectRandom set keep their name untouched.
            if (!Reflect.Get(ConnectRandomField, GameManager.instance, false))
            {
                return;
            }

            // Remember the real name so the next create dialog starts from it, not from the tag.
            string original = Reflect.Get<string>(ServerNameField, DataDirector.instance);
            if (!string.IsNullOrEmpty(original))
            {
                RoomNamePrefix.Remember(original);
            }

            // An empty or null name passes through as it is; the write and log below are skipped
            // whenever Tagged returns the same string.
            string named = string.IsNullOrEmpty(original) ? original : RoomNamePrefix.Tagged(original);
            if (named != original)
            {
                Reflect.Set(ServerNameField, DataDirector.instance, named);
                Log.Debug("Public server name set to '" + named + "'.");
            }
        }
        catch (Exception ex)
        {
            // Swallowed after logging so the game's own connect path still runs.
            Log.Debug("Could not prefix the server name: " + ex);
        }
    }
}
