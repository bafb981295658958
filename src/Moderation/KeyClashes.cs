using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using LateJoinPlus.Core;

namespace LateJoinPlus.Moderation;

// Looks for other loaded mods that bind one of our keys, so that a press doing two things
// at once gets a warning in the log.
internal static class KeyClashes
{
    internal sealed class Clash { internal KeyCode Key; internal string Ours, Mod, Theirs; }

    private static List<Clash> _found;

    // Our own keys, read fresh each time the list is built.
    private static (Func<KeyCode> key, string name)[] OurKeys => new (Func<KeyCode>, string)[]
    {
        (() => ModConfig.MenuKey?.Value ?? KeyCode.None, L.N("LJ+ menu")),
        (() => ModConfig.AdminKey?.Value ?? KeyCode.None, L.N("Admin page")),
        (() => ModConfig.CallPhoneKey?.Value ?? KeyCode.None, L.N("Phone")),
        (() => ModConfig.CallAnswerKey?.Value ?? KeyCode.None, L.N("Answer")),
        (() => ModConfig.CallDeclineKey?.Value ?? KeyCode.None, L.N("Decline")),
        (() => ModConfig.CallLeaveKey?.Value ?? KeyCode.None, L.N("Leave")),
        (() => ModConfig.CallTalkOutKey?.Value ?? KeyCode.None, L.N("Hold: everyone")),
    };

    internal static void Invalidate() { _found = null; }

    // Which other loaded mods bind one of our keys, and to what. Read from the other mods'
    // own config files in the BepInEx config folder; the result is cached until invalidated.
    internal static List<Clash> Found()
    {
        if (_found != null) return _found;
        // Assigned before the try so a failed scan still caches what it found so far; it is not
        // retried until Invalidate.
        _found = new List<Clash>();
        try
        {
            var ours = new Dictionary<KeyCode, string>();
            foreach (var (key, name) in OurKeys)
            {
                var k = key();
                // If two of our options share a key, the first name in OurKeys is kept.
                if (k != KeyCode.None && !ours.ContainsKey(k)) ours[k] = name;
            }
            foreach (var file in Directory.GetFiles(Paths.ConfigPath, "*.cfg"))
            {
                var guid = Path.GetFileNameWithoutExtension(file);
                // Our own config file holds the keys we compare against, so reading it would
                // report every key as a clash.
                if (guid == "brineno.repo.latejoinplus" || ModSwitch.IsStopped(guid)) continue;
                // Only files named after a loaded plugin's GUID count; leftover configs of removed
                // mods are ignored.
                if (!Chainloader.PluginInfos.TryGetValue(guid, out var info)) continue;
                foreach (var (name, key) in KeysIn(file))
                {
                    if (!ours.TryGetValue(key, out var ours_)) continue;
                    _found.Add(new Clash
                    {
                        Key = key, Ours = ours_, Mod = info.Metadata.Name, Theirs = name
                    });
                }
            }
        }
        catch (Exception ex) { Log.Debug("Key clash check: " + ex.Message); }
        return _found;
    }

    // Every binding in a config file: the option's name and the key it binds. BepInEx
    // writes a "# Setting type:" comment before every option, and its value follows.
    // A value with '+' is a chord of several keys and is skipped.
    internal static IEnumerable<(string, KeyCode)> KeysIn(string file)
    {
        string type = null;
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            if (line.StartsWith("# Setting type:", StringComparison.Ordinal))
                type = line.Substring("# Setting type:".Length).Trim();
            else if (line.Length == 0 || line[0] == '#' || line[0] == '[') continue;
            else
            {
                var eq = line.IndexOf('=');
                if (eq <= 0 || (type != "KeyCode" && type != "KeyboardShortcut"))
                {
                    // The type applies only to the next option line; clearing it keeps a later
                    // untyped line from being read as a key.
                    type = null;
                    continue;
                }
                var v = line.Substring(eq + 1).Trim();
                type = null;
                // Matching ignores case, and None is dropped since an unbound option clashes with
                // nothing.
                if (!v.Contains("+") && Enum.TryParse(v, true, out KeyCode key) && key != KeyCode.None)
                    yield return (line.Substring(0, eq).Trim(), key);
            }
        }
    }

    // Waits a few seconds after startup, then logs each clash found.
    internal static IEnumerator LogLater()
    {
        yield return new WaitForSeconds(8f);
        // Found() caches its list, so any later call reuses this scan.
        foreach (var c in Found())
            Log.Warn("Key " + c.Key + " is LateJoinPlus's " + c.Ours + " key and also " +
                c.Mod + "'s " + c.Theirs + ": one press does both. Change one of them.");
    }
}
