/*
 * Builds the drop-down lists of spawnable items, valuables, cosmetic boxes, enemies and levels
 * from the game's live managers, and resolves a chosen Key back to the game object. Each list
 * method returns Entry records whose Key is the game's own asset name, which the matching Find
 * method looks up again by string. A list is empty when its manager instance is null. Lists drop
 * nulls and invalid prefabs and keep only the first entry per Key. Pretty turns game identifiers
 * into the headings used as Group, and IsModded flags entries whose prefab the reflected
 * HasNetworkPrefab reports as registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using LateJoinPlus.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus.Moderation;

// Everything the menu can offer as a drop-down choice, enumerated from the same pools the game uses
// itself.
internal static class AdminCatalog {
    /// <summary>REPOLib's registry tells apart an entry whose prefab was registered in code. Null when
    /// REPOLib isn't installed, in which case nothing is flagged.</summary>
    private static readonly MethodInfo HasNetworkPrefab =
        AccessTools.Method(AccessTools.TypeByName("REPOLib.Modules.NetworkPrefabs"), "HasNetworkPrefab", new[] { typeof(string) });

    /// <summary>
    /// A missing method, an empty path or any exception from the reflected call all count as not
    /// modded. Otherwise the bool is unboxed from what Invoke returns.
    /// </summary>
    internal static bool IsModded(string resourcePath) {
        if (HasNetworkPrefab == null || string.IsNullOrEmpty(resourcePath)) return false;
        try { return (bool)HasNetworkPrefab.Invoke(null, new object[] { resourcePath }); }
        catch { return false; }
    }

    /// <summary>
    /// One menu choice. Key is the identifier the Find methods match on, Name is the displayed
    /// text, Group is the heading it sorts under, and Modded is the IsModded result.
    /// </summary>
    internal sealed class Entry {
        internal string Key;
        internal string Name;
        internal string Group;
        internal bool Modded;
    }

    /// <summary>The kinds of thing the menu can spawn.</summary>
    internal static readonly string[] Kinds = { "item", "valuable", "enemy", "cosmetic" };

    /// <summary>Everything in the game's item catalog that can be spawned: disabled items and ones
    /// without a valid prefab are skipped.</summary>
    internal static List<Entry> Items() {
        var list = new List<Entry>();
        if (StatsManager.instance == null) return list;
        foreach (Item item in StatsManager.instance.itemDictionary.Values) {
            // Skips null items, disabled items, items without a prefab, and items whose prefab
            // fails IsValid.
            if (item == null || item.disabled || item.prefab == null || !item.prefab.IsValid()) continue;
            // When itemName is empty or the placeholder N/A, the display falls back to the asset
            // name without its leading "Item ". For example, an asset "Item Foo" with no itemName
            // shows as "Foo".
            string name = string.IsNullOrEmpty(item.itemName) || item.itemName == "N/A"
                ? Regex.Replace(item.name, "^Item ", "") : item.itemName;
            // Sets the whip apart from the other melee items in the menu.
            if (item.name == "Item Melee Whip") name += " (Whip)";
            // Key stays the raw asset name so FindItem can match it. Group is the item type passed
            // through Pretty, so a value such as "power_crystal" becomes "Power crystal".
            list.Add(new Entry { Key = item.name, Name = name,
                Group = Pretty(item.itemType.ToString()), Modded = IsModded(item.prefab.ResourcePath) });
        }
        // GroupBy with First keeps the first item seen for each asset name, then the list is
        // sorted by heading and then by name.
        return list.GroupBy(e => e.Key).Select(g => g.First()).OrderBy(e => e.Group).ThenBy(e => e.Name).ToList();
    }

    internal static Item FindItem(string key) => StatsManager.instance == null ? null
        : StatsManager.instance.itemDictionary.Values.FirstOrDefault(i => i != null && !i.disabled && i.name == key);

    /// <summary>
    /// These names serve as the LevelValuables field names read through SizeFields and as the
    /// display order of the valuable groups.
    /// </summary>
    private static readonly string[] Sizes = { "tiny", "small", "medium", "big", "wide", "tall", "veryTall" };
    /// <summary>
    /// GetField returns null for a name that isn't a public field. The ?. in AllValuables then
    /// skips that size.
    /// </summary>
    private static readonly Dictionary<string, FieldInfo> SizeFields =
        Sizes.ToDictionary(s => s, s => typeof(LevelValuables).GetField(s));

    /// <summary>Every distinct prefab across all valuable pools of all levels, each under its size.
    /// Invalid prefabs are skipped.</summary>
    internal static List<Entry> Valuables() {
        var list = new List<Entry>();
        // A prefab that sits in several pools arrives once per pool, possibly under different
        // sizes.
        foreach ((string size, PrefabRef prefab) in AllValuables()) {
            list.Add(new Entry { Key = prefab.PrefabName,
                Name = Regex.Replace(prefab.PrefabName, "^Valuable ", ""), Group = Pretty(size),
                Modded = IsModded(prefab.ResourcePath) });
        }
        // Groups are ordered by their position in Sizes, not alphabetically. "veryTall" becomes
        // "Very tall" at index 6, so it sorts after "Tall" at index 5. Duplicates keep the size
        // from the first pool that yielded them.
        return list.GroupBy(e => e.Key).Select(g => g.First()).OrderBy(e => Array.IndexOf(Sizes.Select(Pretty).ToArray(), e.Group)).ThenBy(e => e.Name).ToList();
    }

    /// <summary>
    /// Rescans every level's pools on each call and returns the first valid prefab with that name,
    /// or null when none match.
    /// </summary>
    internal static PrefabRef FindValuable(string key) =>
        AllValuables().Select(v => v.Prefab).FirstOrDefault(p => p.PrefabName == key);

    /// <summary>
    /// Lazily yields (size, prefab) pairs over every level, preset and size list, without
    /// deduplicating. Null levels, null presets, missing fields and invalid prefabs are skipped. A
    /// missing RunManager yields nothing.
    /// </summary>
    private static IEnumerable<(string Size, PrefabRef Prefab)> AllValuables() {
        RunManager runs = RunManager.instance;
        if (runs == null) yield break;
        foreach (Level level in runs.levels ?? new List<Level>()) {
            if (level == null || level.ValuablePresets == null) continue;
            foreach (LevelValuables preset in level.ValuablePresets) {
                if (preset == null) continue;
                foreach (string size in Sizes) {
                    // The as-cast gives null for a field of any other type, which is skipped the
                    // same way as a missing field.
                    List<PrefabRef> pool = SizeFields[size]?.GetValue(preset) as List<PrefabRef>;
                    if (pool == null) continue;
                    foreach (PrefabRef p in pool)
                        if (p != null && p.IsValid()) yield return (size, p);
                }
            }
        }
    }

    /// <summary>The cosmetic box rarities the menu offers.</summary>
    private static readonly (SemiFunc.Rarity Rarity, string Key, string Title)[] BoxRarities = {
        (SemiFunc.Rarity.Common, "common", L.N("Common box")), (SemiFunc.Rarity.Uncommon, "uncommon", L.N("Uncommon box")),
        (SemiFunc.Rarity.Rare, "rare", L.N("Rare box")), (SemiFunc.Rarity.UltraRare, "ultrarare", L.N("Ultra rare box")),
    };

    /// <summary>
    /// Lists only the rarities for which FindCosmetic finds a usable setup, in BoxRarities order
    /// and unsorted. An empty list means there is no ValuableDirector or no valid box prefab.
    /// </summary>
    internal static List<Entry> Cosmetics() {
        var list = new List<Entry>();
        foreach (var (_, key, title) in BoxRarities)
            if (FindCosmetic(key) != null) list.Add(new Entry { Key = key, Name = L.T(title), Group = L.N("Cosmetic boxes") });
        return list;
    }

    /// <summary>The first setup of that box's rarity with a valid prefab, or null.</summary>
    internal static ValuableDirector.CosmeticWorldObjectSetup FindCosmetic(string key) {
        ValuableDirector dir = ValuableDirector.instance;
        if (dir == null || dir.cosmeticWorldObjectSetups == null) return null;
        // For an unknown key, FirstOrDefault on a value-tuple array returns the default tuple,
        // whose Key is null. That is the test in the next line.
        var box = BoxRarities.FirstOrDefault(b => b.Key == key);
        return box.Key == null ? null : dir.cosmeticWorldObjectSetups.FirstOrDefault(s =>
            s != null && s.rarity == box.Rarity && s.prefab != null && s.prefab.IsValid());
    }

    internal static List<Entry> Enemies() {
        var list = new List<Entry>();
        EnemyDirector dir = EnemyDirector.instance;
        if (dir == null) return list;
        // The three difficulty pools are read in a fixed order and labelled Easy, Medium and Hard.
        // These labels also become each entry's Group.
        var tiers = new (List <EnemySetup> pool, string label)[] {
            (dir.enemiesDifficulty1, "Easy"), (dir.enemiesDifficulty2, "Medium"), (dir.enemiesDifficulty3, "Hard")
        };
        foreach ((List<EnemySetup> pool, string label) in tiers) {
            foreach (EnemySetup setup in pool ?? new List<EnemySetup>()) {
                // Setups without spawn objects are left out. An entry counts as modded if any of
                // its spawn objects' paths is registered.
                if (setup == null || setup.spawnObjects == null || setup.spawnObjects.Count == 0) continue;
                list.Add(new Entry { Key = setup.name, Name = Regex.Replace(setup.name, "^Enemy (- )?", ""),
                    Group = label, Modded = setup.spawnObjects.Any(o => o != null && IsModded(o.ResourcePath)) });
            }
        }
        // Duplicates keep the first tier they appear in, so a setup listed in both Easy and Hard
        // shows under Easy. The list stays in tier order, without sorting.
        return list.GroupBy(e => e.Key).Select(g => g.First()).ToList();
    }

    internal static EnemySetup FindEnemy(string key) {
        EnemyDirector dir = EnemyDirector.instance;
        // Searches the same three pools in the same order, treating a null pool as empty, and
        // returns the first setup with that asset name.
        return dir == null ? null : (dir.enemiesDifficulty1 ?? new List<EnemySetup>()).Concat(dir.enemiesDifficulty2 ?? new List<EnemySetup>())
            .Concat(dir.enemiesDifficulty3 ?? new List<EnemySetup>()).FirstOrDefault(s => s != null && s.name == key);
    }

    /// <summary>Every level the run knows, sorted by name.</summary>
    internal static List<Entry> Levels() {
        var list = new List<Entry>();
        RunManager runs = RunManager.instance;
        if (runs == null || runs.levels == null) return list;
        // Group is empty, so levels form one ungrouped list sorted by displayed name.
        foreach (Level level in runs.levels) {
            if (level != null)
                list.Add(new Entry { Key = level.name, Name = LevelName(level), Group = "" });
        }
        return list.OrderBy(e => e.Name).ToList();
    }

    internal static Level FindLevel(string key) {
        RunManager runs = RunManager.instance;
        return runs == null || runs.levels == null ? null : runs.levels.FirstOrDefault(l => l != null && l.name == key);
    }

    /// <summary>
    /// NarrativeName is preferred. Otherwise a leading "Level - " is stripped from the asset name,
    /// so "Level - Foo" becomes "Foo". The level itself must not be null.
    /// </summary>
    internal static string LevelName(Level level) =>
        string.IsNullOrEmpty(level.NarrativeName) ? Regex.Replace(level.name, "^Level - ", "") : level.NarrativeName;

    /// <summary>
    /// Code is the identifier kept for each upgrade and Label is its displayed text, in menu order.
    /// </summary>
    internal static readonly (string Code, string Label)[] Upgrades = {
        ("Health", L.N("Health")), ("Stamina", L.N("Stamina")), ("Speed", L.N("Sprint speed")),
        ("Strength", L.N("Grab strength")), ("Range", L.N("Grab range")), ("Throw", L.N("Throw strength")),
        ("ExtraJump", L.N("Extra jump")), ("Launch", L.N("Tumble launch")), ("TumbleWings", L.N("Tumble wings")),
        ("TumbleClimb", L.N("Tumble climb")), ("CrouchRest", L.N("Crouch rest")),
        ("DeathHeadBattery", L.N("Death head battery")), ("MapPlayerCount", L.N("Map player count")),
    };

    /// <summary>Turns an enum or field name into a heading: "veryTall" becomes "Very tall".</summary>
    private static string Pretty(string s) {
        // Underscores become spaces, and a space is inserted at each lowercase-to-uppercase
        // change. Then only the first character is upper-cased and the rest lowered, so
        // "ItemUpgrade" becomes "Item Upgrade" and then "Item upgrade".
        if (string.IsNullOrEmpty(s)) return "";
        s = Regex.Replace(s.Replace('_', ' '), "([a-z])([A-Z])", "$1 $2").Trim();
        return char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
    }

    /// <summary>The game's own group headings, for the GroupLabel translation lines.</summary>
    internal static readonly string[] Headings = {
        L.N("Drone"), L.N("Orb"), L.N("Cart"), L.N("Item upgrade"), L.N("Player upgrade"),
        L.N("Power crystal"), L.N("Grenade"), L.N("Melee"), L.N("Health pack"), L.N("Gun"),
        L.N("Tracker"), L.N("Mine"), L.N("Pocket cart"), L.N("Tool"), L.N("Vehicle"), L.N("Launcher"),
        L.N("Tiny"), L.N("Small"), L.N("Medium"), L.N("Big"), L.N("Wide"), L.N("Tall"),
        L.N("Very tall"), L.N("Easy"), L.N("Hard")
    };
}
