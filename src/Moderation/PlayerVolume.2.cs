using System;
using System.Linq;
using Photon.Pun;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using UnityEngine;

namespace LateJoinPlus.Moderation;

/// <summary>
/// Per-player voice volume, through the game's own microphone setting per steam id, and the mic boost
/// for this mod's calls, published as a player property while a call runs.
/// </summary>
internal static class PlayerVolume
{
    private static readonly HarmonyLib.AccessTools.FieldRef<PlayerVoiceChat, float> VoiceGain =
        AccessTools.FieldRefAccess<PlayerVoiceChat, float>("voiceGain");

    /// <summary>Volume of one player in percent, from GameManager's microphone setting for that steam id (0..1 maps to 0..200%).</summary>
    internal static int Percent(string steamId)
    {
        GameManager gm = GameManager.instance;
        if (gm == null || string.IsNullOrEmpty(steamId))
            return 100;
        // The setting runs 0..1, so 0.5 gives 100% and 0.37 gives 74%.
        return Mathf.RoundToInt(gm.PlayerMicrophoneSettingGet(steamId) * 200f);
    }

    internal static string Label(string steamId)
    {
        // Rounded to the nearest 25% step so the label matches an entry of Steps; 74% shows as
        // "75%".
        return Mathf.Clamp(Mathf.RoundToInt(Percent(steamId) / 25f) * 25, 0, 200) + "%";
    }

    /// <summary>Sets a value from Steps: saved in the game's setting and applied to the player's voice at once.</summary>
    internal static void Set(int actor, string steamId, string label)
    {
        GameManager gm = GameManager.instance;
        if (gm == null || string.IsNullOrEmpty(steamId) || !int.TryParse(label.TrimEnd('%'), out int percent))
            return;
        // Clamped to 0..200% and then halved to the game's 0..1, so "150%" gives 0.75.
        float volume = Mathf.Clamp(percent, 0, 200) / 200f;
        gm.PlayerMicrophoneSettingSet(steamId, volume);
        PlayerVoiceChat pvc = CallVoice.ChatOf(actor);
        if (pvc != null)
            VoiceGain(pvc) = volume;
        ModLog.Menu("Volume for " + Calls.NameOf(actor) + " set to " + percent + "%.");
    }

    /// <summary>The multiplier on an actor's own voice, when a call of this mod's own is running: the player's boost ("cb" in its player properties, clamped to 0.5..2.0), 1 for anyone else or off-call.</summary>
    internal static float Factor(int actor)
    {
        if (!Calls.OnCall || !Calls.Members.Contains(actor))
            return 1f;
        Photon.Realtime.Player p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        // Non-int values are ignored; 300 is capped to 2.0 and 20 is raised to 0.5.
        if (p != null && p.CustomProperties.TryGetValue(BoostKey, out object v) && v is int percent)
            return Math.Max(50, Math.Min(200, percent)) / 100f;
        return 1f;
    }

    internal const string BoostKey = "ljp.cb";
    internal static readonly string[] Steps = { "0%", "25%", "50%", "75%", "100%", "125%", "150%", "175%", "200%" };

    private static int _published = -1;

    /// <summary>Our own boost, published while a mod call runs and cleared afterwards (100 means plain).</summary>
    internal static void Tick()
    {
        try
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null)
            {
                _published = -1;
                return;
            }
            int wanted = Calls.OnCall ? ModConfig.CallMicBoost.Value : 100;
            if (wanted == _published)
                return;
            bool firstTick = _published < 0;
            _published = wanted;
            // On joining with no boost and none set before, nothing is written, so idle players
            // send no property.
            if (firstTick && wanted == 100 && !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(BoostKey))
                return;
            // Null removes the property, so plain volume leaves nothing behind on the player.
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { BoostKey, wanted == 100 ? null : (object)wanted } });
            if (wanted != 100)
                ModLog.Calls("Call mic boost " + wanted + "% published for the people on the call.");
        }
        catch (Exception e)
        {
            Log.Debug("Call mic boost: " + e.Message);
        }
    }
}
