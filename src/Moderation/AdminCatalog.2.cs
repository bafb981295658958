/*
 * Builds the item, valuable, enemy and level lists that the admin controls show, as Entry rows,
 * and offers Find methods that turn a chosen Key back into the game's object. Everything is read
 * from the game's singletons (StatsManager, RunManager, EnemyDirector) at call time, so before
 * those exist the lists come back empty and the lookups return null. Where one key turns up more
 * than once, only its first row is kept. Whether a row is modded is asked of REPOLib through
 * reflection, and only when that library is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using LateJoinPlus.Core;
using Reflect = LateJoinPlus.Core.Reflect;

namespace LateJoinPlus.Moderation
{
    internal static class AdminCatalog
    {
        // ----- modded items -----
        //
        // REPOLib's NetworkPrefabs knows every prefab a mod registered. A
        // missing library simply means nothing is modded, not an error.

        private static readonly MethodInfo HasNetworkPrefab = AccessTools.Method(
            AccessTools.TypeByName("REPOLib.Modules.NetworkPrefabs"), "HasNetworkPrefab",
            new Type[] { typeof(string) });

        /// <summary>
        /// Returns false when REPOLib isn't loaded (the method lookup above is then null), when the
        /// path is empty, or when the call throws, so a missing or changed library never throws
        /// into a caller.
        /// </summary>
        internal static bool IsModded(string resourcePath)
        {
            if (HasNetworkPrefab == null || string.IsNullOrEmpty(resourcePath))
                return false;
            // The method is static, so it is invoked with a null target and its boxed result is
            // unboxed to bool.
            try { return (bool)HasNetworkPrefab.Invoke(null, new object[] { resourcePath }); }
            catch { return false; }
        }

        // ----- items -----

        internal sealed class Entry
        {
            /// <summary>
            /// The string each Find method matches on, so it must stay exactly the game object's
            /// name.
            /// </summary>
            internal string Key;
            internal string Name;
            /// <summary>
            /// The heading the row sorts and groups under.
            /// </summary>
            internal string Group;
            internal bool Modded;
        }

        // One line per item name, sorted by type and then by name.
        internal static List<Entry> Items()
        {
            var list = new List<Entry>();
            if (StatsManager.instance == null) return list;
            foreach (Item item in StatsManager.instance.itemDictionary.Values)
            {
                // Only enabled items with a valid prefab are listed. FindItem does not test the
                // prefab, so it can return items that never appear here.
                if (item == null || item.disabled || item.prefab == null || !item.prefab.IsValid()) continue;
                // The display name is itemName unless that is empty or "N/A"; in that case "Item "
                // is stripped from the front of the object name, so "Item Foo" becomes "Foo".
                list.Add(new Entry
                {
                    Key = item.name,
                    Name = string.IsNullOrEmpty(item.itemName) || item.itemName == "N/A"
                        ? Regex.Replace(item.name, "^Item ", "") : item.itemName,
                    Group = Pretty(item.itemType.ToString()),
                    Modded = IsModded(item.prefab.ResourcePath),
                });
            }
            // GroupBy keeps the first row for each key in dictionary order. The rows then sort by
            // group and then by name.
            return list.GroupBy(e => e.Key).Select(g => g.First()).OrderBy(e => e.Group).ThenBy(e => e.Name).ToList();
        }

        // by the same item.name, and always the spawnable copy.
        internal static Item FindItem(string key)
        {
            if (StatsManager.instance == null) return null;
            return StatsManager.instance.itemDictionary.Values
                .FirstOrDefault(i => i != null && !i.disabled && i.name == key);
        }

        // ----- valuables -----
        //
        // Every valuable the levels list, grouped by its size.
        internal static List<Entry> Valuables()
        {
            var list = new List<Entry>();
            foreach ((string size, PrefabRef p) in AllValuables())
            {
                list.Add(new Entry
                {
                    Key = p.PrefabName,
                    Name = Regex.Replace(p.PrefabName, "^Valuable ", ""),
                    Group = Pretty(size),
                    Modded = IsModded(p.ResourcePath),
                });
            }
            // Each group's rank is its index among the prettified Sizes. For example, "veryTall"
            // becomes "Very tall" at index 6 and so comes last. A group that isn't found ranks -1
            // and would sort first.
            return list.GroupBy(e => e.Key).Select(g => g.First())
                // by size rather than alphabetically - small to large, in the
                // order the sizes are listed.
                .OrderBy(e => Array.IndexOf(Sizes.Select(Pretty).ToArray(), e.Group)).ThenBy(e => e.Name).ToList();
        }

        // by prefab name.
        internal static PrefabRef FindValuable(string key)
        {
            // Walks every level's presets again on each call and returns the first prefab whose
            // name matches, or null if none does.
            return AllValuables().Select(v => v.prefab)
                .FirstOrDefault(p => p.PrefabName == key);
        }

        // Every valuable the levels say can appear, from each size list of
        // each of their valuable presets.
        private static IEnumerable<(string size, PrefabRef prefab)> AllValuables()
        {
            // This is an iterator, so nothing is read until it is enumerated, and it yields
            // nothing when there is no run or level list.
            RunManager run = RunManager.instance;
            if (run == null || run.levels == null) yield break;
            foreach (Level level in run.levels)
            {
                if (level == null || level.ValuablePresets == null) continue;
                foreach (LevelValuables preset in level.ValuablePresets)
                {
                    if (preset == null) continue;
                    foreach (string size in Sizes)
                    {
                        // A size whose field is missing on LevelValuables maps to null and is
                        // skipped, as is a field that doesn't hold a List<PrefabRef>.
                        var list = SizeFields[size]?.GetValue(preset) as List<PrefabRef>;
                        if (list == null) continue;
                        foreach (PrefabRef p in list)
                        {
                            if (p != null && p.IsValid()) yield return (size, p);
                        }
                    }
                }
            }
        }

        // ----- enemies -----
        //
        // The three pools the director draws from, nothing else.
        internal static List<Entry> Enemies()
        {
            var list = new List<Entry>();
            EnemyDirector ed = EnemyDirector.instance;
            if (ed == null) return list;
            // Pairs each difficulty pool with its heading. A pool that is null is read as an empty
            // list below.
            foreach (var (pool, group) in new[] {
                (ed.enemiesDifficulty1, "Easy"), (ed.enemiesDifficulty2, "Medium"),
                (ed.enemiesDifficulty3, "Hard") })
            {
                foreach (EnemySetup e in pool ?? new List<EnemySetup>())
                {
                    // Setups with nothing to spawn are left out.
                    if (e == null || e.spawnObjects == null || e.spawnObjects.Count == 0) continue;
                    list.Add(new Entry
                    {
                        Key = e.name,
                        Name = Regex.Replace(e.name, @"^Enemy (- )?", ""),
                        Group = group,
                        // Modded if any prefab it spawns is.
                        Modded = e.spawnObjects.Any(o => o != null && IsModded(o.ResourcePath)),
                    });
                }
            }
            // A setup that sits in two pools is listed once.
            return list.GroupBy(e => e.Key).Select(g => g.First()).ToList();
        }

        // by setup name, searching the pools in order.
        internal static EnemySetup FindEnemy(string key)
        {
            EnemyDirector ed = EnemyDirector.instance;
            if (ed == null) return null;
            // Searches Easy, then Medium, then Hard, treating a null pool as empty, so a setup in
            // two pools is found in the earlier one.
            return (ed.enemiesDifficulty1 ?? new List<EnemySetup>())
                .Concat(ed.enemiesDifficulty2 ?? new List<EnemySetup>())
                .Concat(ed.enemiesDifficulty3 ?? new List<EnemySetup>())
                .FirstOrDefault(s => s != null && s.name == key);
        }

        // ----- levels -----
        //
        // The game's own level list (RunManager.levels) and nothing else.
        // NarrativeName is the level's display name when it has one.
        internal static List<Entry> Levels()
        {
            var list = new List<Entry>();
            RunManager run = RunManager.instance;
            if (run == null || run.levels == null) return list;
            foreach (Level level in run.levels)
            {
                if (level == null) continue;
                // An empty Group puts all levels under one heading, sorted only by name.
                list.Add(new Entry { Key = level.name, Name = LevelName(level), Group = "" });
            }
            return list.OrderBy(e => e.Name).ToList();
        }

        internal static Level FindLevel(string key)
        {
            RunManager run = RunManager.instance;
            if (run == null || run.levels == null) return null;
            return run.levels.FirstOrDefault(l => l != null && l.name == key);
        }

        internal static string LevelName(Level level)
        {
            // Without a NarrativeName, "Level - " is stripped from the object name, so "Level -
            // Foo" shows as "Foo".
            return string.IsNullOrEmpty(level.NarrativeName)
                ? Regex.Replace(level.name, "^Level - ", "") : level.NarrativeName;
        }

        private static string Pretty(string s)
        {
            // The empty-string return here keeps s[0] below from being read on an empty input.
            if (string.IsNullOrEmpty(s)) return "";
            // Underscores become spaces and camel case is split before the casing is fixed. For
            // example, "powerCrystal" becomes "power Crystal" and then "Power crystal".
            s = Regex.Replace(s.Replace('_', ' '), "([a-z])([A-Z])", "$1 $2").Trim();
            return char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
        }

        internal static readonly string[] Kinds = { "item", "valuable", "enemy" };

        /// <summary>
        /// This order does two things: it sets which LevelValuables fields AllValuables reads, and
        /// it sets the small-to-large order of valuable groups. Each name must match a field name
        /// on LevelValuables exactly.
        /// </summary>
        private static readonly string[] Sizes =
        {
            "tiny", "small", "medium", "big", "wide", "tall", "veryTall"
        };

        /// <summary>
        /// GetField with no binding flags finds only public fields, and a name that isn't found
        /// maps to null.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> SizeFields =
            Sizes.ToDictionary(s => s, s => typeof(LevelValuables).GetField(s));

        // ----- upgrades -----
        //
        // Upgrade keys with the names shown for them.
        internal static readonly (string key, string name)[] Upgrades = {
            ("Health", L.N("Health")), ("Stamina", L.N("Stamina")), ("Speed", L.N("Sprint speed")),
            ("Strength", L.N("Grab strength")), ("Range", L.N("Grab range")), ("Throw", L.N("Throw strength")),
            ("ExtraJump", L.N("Extra jump")), ("Launch", L.N("Tumble launch")),
            ("TumbleWings", L.N("Tumble wings")), ("TumbleClimb", L.N("Tumble climb")),
            ("CrouchRest", L.N("Crouch rest")), ("DeathHeadBattery", L.N("Death head battery")),
            ("MapPlayerCount", L.N("Map player count"))
        };

        /// <summary>
        /// The headings are passed through L.N. "Medium" is listed once, though both a valuable
        /// size and an enemy pool use it.
        /// </summary>
        internal static readonly string[] Headings = {
            L.N("Drone"), L.N("Orb"), L.N("Cart"), L.N("Item upgrade"), L.N("Player upgrade"),
            L.N("Power crystal"), L.N("Grenade"), L.N("Melee"), L.N("Health pack"), L.N("Gun"),
            L.N("Tracker"), L.N("Mine"), L.N("Pocket cart"), L.N("Tool"), L.N("Vehicle"), L.N("Launcher"),
            L.N("Tiny"), L.N("Small"), L.N("Medium"), L.N("Big"), L.N("Wide"), L.N("Tall"),
            L.N("Very tall"), L.N("Easy"), L.N("Hard")
        };
    }
}
