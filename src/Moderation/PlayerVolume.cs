using System;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using LateJoinPlus.Core;

namespace LateJoinPlus.Moderation;

// Two voice controls for the management screen.
//
// Per-player volume: 0% to 200% in steps of 25, stored through the game's own
// per-player microphone setting (100% is 0.5 raw) and applied at once to the
// player's voice chat, if it exists.
//
// Call mic boost: while on a call, the local player's boost is published as a
// player property; Factor reads it back for the people on the call.
internal static class PlayerVolume
{
    // The player property holding a caller's boost. Absent means no boost.
    internal const string BoostKey = "ljp.cb";

    // The stored volume for a player, 100% when there is none.
    internal static int Percent(string steamId)
    {
        GameManager game = GameManager.instance;
        if (game == null || string.IsNullOrEmpty(steamId)) return 100;
        // Raw 0.5 reads as 100 and 0.75 as 150. Nothing is clamped here; Label clamps and snaps to
        // a step.
        return Mathf.RoundToInt(game.PlayerMicrophoneSettingGet(steamId) * 200f);
    }

    // "150%", rounded to the step list.
    internal static string Label(string steamId)
        => Mathf.Clamp(Mathf.RoundToInt(Percent(steamId) / 25f) * 25, 0, 200) + "%";

    internal static void Set(int actor, string steamId, string label)
    {
        GameManager game = GameManager.instance;
        if (game == null || string.IsNullOrEmpty(steamId)) return;
        // The label comes from Steps, e.g. "125%". Text that is not a number once the percent sign
        // is trimmed changes nothing.
        if (!int.TryParse(label.TrimEnd('%'), out int percent)) return;
        // 125% stores 0.625. Percentages outside 0 to 200 are clamped before storing.
        float value = Mathf.Clamp(percent, 0, 200) / 200f;
        game.PlayerMicrophoneSettingSet(steamId, value);
        // And the player's voice chat now, if it exists yet.
        PlayerVoiceChat chat = CallVoice.ChatOf(actor);
        // The chat gets the same raw value as the stored setting, so both stay in step.
        if (chat != null) VoiceGain(chat) = value;
        ModLog.Menu($"Volume for {Calls.NameOf(actor)} set to {percent}%.");
    }

    // The boost a caller published, as a factor between 0.5 and 2; 1 when the
    // actor is not on the call or published nothing.
    internal static float Factor(int actor)
    {
        if (!Calls.OnCall || !Calls.Members.Contains(actor)) return 1f;
        Player player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        if (player != null && player.CustomProperties.TryGetValue(BoostKey, out object boost)
            && boost is int percent)
        {
            // A published 300 gives a factor of 2, and 10 gives 0.5.
            int bounded = Math.Max(50, Math.Min(200, percent));
            return bounded / 100f;
        }
        return 1f;
    }

    // Publishes the local boost on change only. 100 removes the property,
    // since absent and 100 mean the same.
    internal static void Tick()
    {
        try
        {
            // Outside a room the marker goes back to -1, so the next room counts as a first
            // publish.
            if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null) { _published = -1; return; }
            int mine = Calls.OnCall ? ModConfig.CallMicBoost.Value : 100;
            if (mine == _published) return;
            bool first = _published < 0;
            _published = mine;
            // On entering a room, a 100 is only worth sending if an old boost
            // of ours is still on the player.
            if (first && mine == 100 && !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(BoostKey)) return;
            // A null value removes the key from the player's properties, so 100 leaves no property
            // behind.
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [BoostKey] = mine == 100 ? null : (object)mine });
            if (mine != 100) ModLog.Calls($"Call mic boost {mine}% published for the people on the call.");
        }
        catch (Exception e) { Log.Debug("Call mic boost: " + e.Message); }
    }

    // The values the management screen offers.
    internal static readonly string[] Steps = { "0%", "25%", "50%", "75%", "100%",
        "125%", "150%", "175%", "200%" };

    /// <summary>
    /// Reads and writes the game's private voiceGain field directly.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerVoiceChat, float> VoiceGain = AccessTools.FieldRefAccess<PlayerVoiceChat, float>("voiceGain");
    /// <summary>
    /// -1 means nothing has been published in this room yet.
    /// </summary>
    static int _published = -1;
}
