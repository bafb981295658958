using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LateJoinPlus.Core;
using LateJoinPlus.Moderation;
using UnityEngine;

namespace LateJoinPlus
{
    /// <summary>
    /// Switches off other mods that do a job LJ+ does (late joining, moderation, the lobby
    /// player list): two of them fight over the same lobby. ModSwitch does the stopping.
    /// </summary>
    internal static class OtherLateJoinMods
    {
        /// <param name="mods">GUID to the name shown in the log.</param>
        /// <param name="moderationEntry">The setting that allows switching this list off; none
        /// means always. A list without a page is late-join mods, which Late Join >
        /// OtherLateJoinMods decides.</param>
        /// <param name="moderationPage">What LJ+ does instead, for the log; none means late joining.</param>
        /// <param name="switchedOff">Called with each mod switched off.</param>
        internal static IEnumerator TakeOver(Dictionary<string, string> mods, ConfigEntry<bool> moderationEntry = null,
            string moderationPage = null, Action<PluginInfo> switchedOff = null)
        {
            // As Parts.TakeOver: the other plugins have finished Awake by then.
            yield return new WaitForSeconds(5f);
            ConfigEntry<bool> allowed = moderationPage == null ? ModConfig.SwitchOffOtherLateJoinMods : moderationEntry;
            if (allowed != null && !allowed.Value) yield break;
            foreach (var (guid, name) in mods)
            {
                // A failure with one mod does not stop the others from being handled.
                try
                {
                    if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || ModSwitch.IsStopped(guid)) continue;
                    ModSwitch.Stopped stopped = ModSwitch.Off(info);
                    if (stopped.Changed)
                    {
                        Log.Warn(name + " was switched off so that only LateJoinPlus handles " + (moderationPage ?? "late joining") + ". You can uninstall it.");
                        switchedOff?.Invoke(info);
                    }
                    if (stopped.Problems.Count > 0) Log.Warn("Could not fully switch off " + name + ": " + stopped);
                    else Log.Debug("Switched off " + name + ": " + stopped);
                }
                catch (Exception ex)
                {
                    Log.Warn("Could not switch off " + name + ": " + ex.Message);
                }
            }
        }
    }
}
