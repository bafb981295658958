/*
 * Carries out admin requests on the host's client. It spawns items, valuables and enemies in front
 * of a player, removes enemies, sets run money and the level number, changes level or goes to the
 * shop, opens and finishes extraction points, and reads or sets player upgrades. It reaches
 * private game fields and methods through FieldInfo and MethodInfo handles, each looked up once
 * when the class is first used. Spawn adds what it makes to the shared lists Objects and Spawned,
 * which ObjectRoom and RemoveAllEnemies later clear of destroyed entries. Upgrades go through the
 * game's stats dictionaries and an RPC, or through REPOLib's upgrade registry, found by type name,
 * when the game does not list the key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using LateJoinPlus.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    /// <summary>
    /// Things an admin asks for, done by the host's client: items and valuables
    /// through PhotonNetwork.InstantiateRoomObject, enemies from their setup's
    /// spawn objects at a nearby level point.
    /// </summary>
    internal static class AdminRun
    {
        /// <summary>
        /// ChangeLevel sets this to the chosen level just around the game's own ChangeLevel call
        /// and clears it in a finally block, so it is not left set when that call throws.
        /// </summary>
        private static readonly FieldInfo DebugLevel = Reflect.Field(typeof(RunManager), "debugLevel");
        /// <summary>
        /// Read by CanChangeLevel, which refuses any level change while it is true; a failed read
        /// counts as false.
        /// </summary>
        private static readonly FieldInfo Restarting = Reflect.Field(typeof(RunManager), "restarting");
        /// <summary>
        /// Both are set to true on every enemy that Spawn makes, one before and one after it is
        /// teleported to the chosen level point.
        /// </summary>
        private static readonly FieldInfo SetupDone = Reflect.Field(typeof(EnemyParent), "SetupDone");
        private static readonly FieldInfo FirstSpawnPointUsed = Reflect.Field(typeof(EnemyParent), "firstSpawnPointUsed");
        private static readonly FieldInfo EnemySpawned = Reflect.Field(typeof(EnemyParent), "Spawned");
        /// <summary>
        /// The round director's list of extraction point objects, its open flag and the current
        /// point, read by OpenExtraction and FinishExtraction.
        /// </summary>
        private static readonly FieldInfo ExtractionList = Reflect.Field(typeof(RoundDirector), "extractionPointList");
        private static readonly FieldInfo ExtractionActive = Reflect.Field(typeof(RoundDirector), "extractionPointActive");
        private static readonly FieldInfo ExtractionCurrent = Reflect.Field(typeof(RoundDirector), "extractionPointCurrent");
        private static readonly FieldInfo ExtractionState = Reflect.Field(typeof(ExtractionPoint), "currentState");
        /// <summary>
        /// Called through ?.Invoke, so when this handle is null, FinishExtraction skips the call.
        /// </summary>
        private static readonly MethodInfo HaulGoalSet = Reflect.Method(typeof(ExtractionPoint), "HaulGoalSet", new[] { typeof(int) });
        /// <summary>
        /// Summed by FinishExtraction to get what is in the open extraction point.
        /// </summary>
        private static readonly FieldInfo CurrentHaul = Reflect.Field(typeof(RoundDirector), "currentHaul");
        private static readonly FieldInfo HaulSurplus = Reflect.Field(typeof(RoundDirector), "extractionPointSurplus");
        private static readonly MethodInfo StateSet = Reflect.Method(typeof(ExtractionPoint), "StateSet", new[] { typeof(ExtractionPoint.State) });

        /// <summary>
        /// Items and valuables made by Spawn; ObjectRoom removes destroyed entries before counting
        /// them against ObjectCap.
        /// </summary>
        private static readonly List<GameObject> Objects = new List<GameObject>();

        /// <summary>Enemies our admin asked for, so a host can tell them
        /// from the director's own and keep only ours at a point.</summary>
        internal static readonly HashSet<EnemyParent> KeepHere = new HashSet<EnemyParent>();
        /// <summary>
        /// Enemies made by Spawn. Destroyed ones are removed before each cap check, so only live
        /// ones count toward MostEnemies.
        /// </summary>
        private static readonly List<EnemyParent> Spawned = new List<EnemyParent>();

        /// <summary>The most enemies spawned here that may be out at once.</summary>
        internal const int MostEnemies = 30;

        /// <summary>
        /// Reset to 0 at the start of every Spawn call and set only when a kind runs to the end, so
        /// an early refusal leaves it at 0.
        /// </summary>
        internal static int LastMade;

        /// <summary>
        /// Makes count copies of the item, valuable or enemy found by key and returns true only
        /// when at least one was made. what starts as the key and becomes the game's own name once
        /// the key is found, so later messages use that name.
        /// </summary>
        internal static bool Spawn(PlayerAvatar at, string kind, string key, int count, out string what, out string message)
        {
            LastMade = 0;
            what = key;
            // A missing or dead avatar is refused before anything is looked up.
            if (at == null || AdminActions.IsDead(at))
            {
                message = L.N("You need to be alive in the level to spawn things.");
                return false;
            }
            bool inLevel = SemiFunc.RunIsLevel();
            // The spot is 1.3 units ahead of the avatar and 1 unit up; an avatar at the origin
            // facing +z gives (0, 1, 1.3).
            Vector3 point = at.transform.position + at.transform.forward * 1.3f + Vector3.up * 1f;
            int made = 0;

            switch (kind)
            {
                case "item":
                    {
                        Item item = AdminCatalog.FindItem(key);
                        if (item == null)
                        {
                            message = L.NF("The host's game has no item {0}.", key);
                            return false;
                        }
                        // Items are refused outside a level, the shop and the lobby; the message
                        // calls the lobby the truck.
                        if (!inLevel && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())
                        {
                            message = L.N("Items can be spawned in a level, the shop or the truck.");
                            return false;
                        }
                        what = item.itemName;
                        // A count of zero or less skips the loop, so made stays 0 and the
                        // "couldn't be spawned" message follows.
                        for (int i = 0; i < count; i++)
                        {
                            GameObject obj = PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, Spread(point, i), Quaternion.identity);
                            // Made destroys an object with no ItemAttributes on it or its
                            // children, so only real items are counted and tracked.
                            if (Made(obj))
                            {
                                made++;
                                Objects.Add(obj);
                            }
                        }
                        // Outside the shop, what was made is counted as bought.
                        if (made > 0 && !SemiFunc.RunIsShop() && StatsManager.instance != null)
                        {
                            // The purchase record is keyed by the Unity object name, not itemName.
                            string listed = ((UnityEngine.Object)item).name;
                            // Adds to any earlier count: 2 recorded and 3 made gives 5; no entry
                            // gives 3.
                            StatsManager.instance.itemsPurchased[listed] = StatsManager.instance.itemsPurchased.TryGetValue(listed, out int bought) ? bought + made : made;
                        }
                        break;
                    }
                case "valuable":
                    {
                        PrefabRef prefab = AdminCatalog.FindValuable(key);
                        if (prefab == null)
                        {
                            message = L.NF("The host's game has no valuable {0}.", key);
                            return false;
                        }
                        if (!inLevel)
                        {
                            message = L.N("Valuables can only be spawned in a level.");
                            return false;
                        }
                        // Replace removes every "Valuable " in the name, not only a leading one,
                        // so "Valuable Clock" is shown as "Clock".
                        what = prefab.PrefabName.Replace("Valuable ", "");
                        for (int i = 0; i < count; i++)
                        {
                            GameObject obj = PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, Spread(point, i), Quaternion.identity);
                            ValuableObject valuable = obj != null ? obj.GetComponent<ValuableObject>() : null;
                            if (valuable == null)
                            {
                                Discard(obj);
                                continue;
                            }
                            // Each kept valuable gets DollarValueSetLogic once, right after it is
                            // made. An object without ValuableObject is destroyed above and not
                            // counted.
                            valuable.DollarValueSetLogic();
                            made++;
                            Objects.Add(obj);
                        }
                        break;
                    }
                case "enemy":
                    {
                        EnemySetup setup = AdminCatalog.FindEnemy(key);
                        if (setup == null)
                        {
                            message = L.NF("The host's game has no enemy {0}.", key);
                            return false;
                        }
                        if (!inLevel || RunManager.instance?.levelCurrent == null || !RunManager.instance.levelCurrent.HasEnemies)
                        {
                            message = L.N("Enemies can only be spawned in a level that has enemies.");
                            return false;
                        }
                        // Strips a leading "Enemy " or "Enemy - ", so both "Enemy - Duck" and
                        // "Enemy Duck" become "Duck".
                        what = Regex.Replace(((UnityEngine.Object)setup).name, "^Enemy (- )?", "");
                        // Unity's == null is true for destroyed objects, so enemies killed or
                        // removed elsewhere stop counting toward the cap.
                        Spawned.RemoveAll(e => e == null);
                        if (Spawned.Count >= MostEnemies)
                        {
                            message = L.NF("At most {0} spawned enemies at once; remove some first.", MostEnemies);
                            return false;
                        }
                        // One level point is chosen for all copies, so every enemy of this call
                        // starts at the same spot.
                        Vector3 at2 = NearestPoint(at.transform.position);
                        for (int n = 0; n < count; n++)
                        {
                            // Every valid spawn object of the setup is made for each copy, so made
                            // counts objects: a setup with 3 spawn objects and count 2 gives up to
                            // 6.
                            foreach (PrefabRef prefab in setup.spawnObjects)
                            {
                                if (prefab == null || !prefab.IsValid())
                                {
                                    continue;
                                }
                                // The break leaves only this foreach; the outer loop goes on, but
                                // each later pass breaks here at once. With 29 out and count 2,
                                // one enemy is made.
                                if (Spawned.Count >= MostEnemies)
                                {
                                    break;
                                }
                                GameObject obj = PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, at2, Quaternion.identity);
                                EnemyParent parent = obj != null ? obj.GetComponent<EnemyParent>() : null;
                                if (parent == null)
                                {
                                    Discard(obj);
                                    continue;
                                }
                                // The instance is marked as set up, moved to the point with
                                // EnemyTeleported, then marked as having used its first spawn
                                // point.
                                Reflect.Set(SetupDone, parent, true);
                                obj.GetComponentInChildren<Enemy>()?.EnemyTeleported(at2);
                                Reflect.Set(FirstSpawnPointUsed, parent, true);
                                // KeepHere marks the enemy as the admin's, and Spawned counts it
                                // toward the cap and lets RemoveAllEnemies find it.
                                KeepHere.Add(parent);
                                Spawned.Add(parent);
                                made++;
                            }
                        }
                        break;
                    }
                default:
                    message = L.N("Unknown kind of spawn.");
                    return false;
            }

            LastMade = made;
            // A kind that ran to the end but made nothing returns false with a message naming the
            // thing.
            message = made > 0 ? L.NF("Spawned {0} ×{1}.", what, made) : L.NF("{0} couldn't be spawned.", what);
            return made > 0;
        }

        /// <summary>An instantiated object is checked, and put away, when it
        /// is not the thing it was asked to be.</summary>
        private static bool Made(GameObject obj)
        {
            if (obj == null)
            {
                return false;
            }
            // The component may sit on the root or on a child; either one is enough.
            if (obj.GetComponent<ItemAttributes>() == null && obj.GetComponentInChildren<ItemAttributes>() == null)
            {
                Discard(obj);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Null objects are skipped, so callers may pass a failed instantiation straight in.
        /// </summary>
        private static void Discard(GameObject obj)
        {
            if (obj != null)
            {
                PhotonNetwork.Destroy(obj);
            }
        }

        /// <summary>
        /// Copies after the first are laid out in rows of three across x at -0.6, 0 and 0.6. Each
        /// row is 0.5 higher, and z alternates between 0 and 0.4 from row to row: i=2 gives (+0.6,
        /// 0, 0), i=3 gives (-0.6, 0.5, 0.4) and i=6 gives (-0.6, 1.0, 0).
        /// </summary>
        private static Vector3 Spread(Vector3 at, int i)
        {
            return i == 0 ? at : at + new Vector3((i % 3 - 1) * 0.6f, (i / 3) * 0.5f, ((i / 3) % 2) * 0.4f);
        }

        /// <summary>The nearest level point at least 3 units away, or the
        /// spot itself when there is none.</summary>
        private static Vector3 NearestPoint(Vector3 near)
        {
            // Starts at the spot itself with an unreachable distance, so when no point qualifies,
            // the spot is returned.
            Vector3 found = near;
            float foundDistance = float.MaxValue;
            // A null point list is treated as empty.
            foreach (LevelPoint point in SemiFunc.LevelPointsGetAll() ?? new List<LevelPoint>())
            {
                if (point == null)
                {
                    continue;
                }
                float distance = Vector3.Distance(point.transform.position, near);
                // Points closer than 3 units are skipped, so the result is never within 3 units of
                // the spot unless it is the spot.
                if (distance >= 3f && distance < foundDistance)
                {
                    foundDistance = distance;
                    found = point.transform.position;
                }
            }
            return found;
        }

        /// <summary>The most spawned things kept track of; a host may have more.</summary>
        internal static int ObjectCap(bool host)
        {
            // 120 for a host and 40 otherwise.
            return host ? 120 : 40;
        }

        internal static int ObjectRoom(bool host)
        {
            // Destroyed objects are dropped first. The result is negative when more live objects
            // are tracked than the cap allows, for example -10 with 50 live and the cap at 40.
            Objects.RemoveAll(o => o == null);
            return ObjectCap(host) - Objects.Count;
        }

        /// <summary>Removes every enemy the director has out, and those spawned
        /// here, that the filter accepts; returns how many went.</summary>
        internal static int RemoveAllEnemies(Func<EnemyParent, bool> only = null)
        {
            int removed = 0;
            EnemyDirector director = EnemyDirector.instance;
            if (director == null)
            {
                return 0;
            }
            // The loop runs over a copy, so removing entries from the director's list inside it
            // does not disturb the loop.
            List<EnemyParent> all = director.enemiesSpawned.ToList();
            // Adds enemies made here that the director does not list, without adding any twice.
            all.AddRange(Spawned.Where(e => !all.Contains(e)));
            foreach (EnemyParent enemy in all)
            {
                // A null filter removes every enemy; destroyed entries are skipped and not
                // counted.
                if (enemy == null || (only != null && !only(enemy)))
                {
                    continue;
                }
                director.enemiesSpawned.Remove(enemy);
                PhotonNetwork.Destroy(enemy.gameObject);
                KeepHere.Remove(enemy);
                Spawned.Remove(enemy);
                removed++;
            }
            // Clears destroyed entries that the loop skipped.
            Spawned.RemoveAll(e => e == null);
            return removed;
        }

        internal static int Money => SemiFunc.StatGetRunCurrency();

        internal static void SetMoney(int thousands)
        {
            // Clamped to 0 through 9999, so 12000 becomes 9999 and -5 becomes 0.
            SemiFunc.StatSetRunCurrency(Mathf.Clamp(thousands, 0, 9999));
        }

        /// <summary>
        /// One more than the levels completed, or 1 when there is no RunManager.
        /// </summary>
        internal static int LevelNumber => (RunManager.instance?.levelsCompleted ?? 0) + 1;

        internal static void SetLevelNumber(int number)
        {
            // Needs a RunManager. Setting 5 stores 4 levels completed, so LevelNumber then reads
            // 5; values outside 1 to 999 are clamped first.
            RunManager.instance.levelsCompleted = Mathf.Clamp(number, 1, 999) - 1;
            SemiFunc.StatSetRunLevel(RunManager.instance.levelsCompleted);
        }

        internal static bool CanChangeLevel(out string message)
        {
            message = null;
            RunManager run = RunManager.instance;
            // Refused with no run, in the lobby menu or a menu level, or while the run is
            // restarting. A null message means the change may go ahead.
            if (run == null || SemiFunc.RunIsLobbyMenu() || SemiFunc.MenuLevel() || Reflect.Get(Restarting, run, false))
            {
                message = L.N("The level can't change right now.");
            }
            return message == null;
        }

        /// <summary>
        /// name starts as the key and becomes the catalog's level name once the level is found.
        /// </summary>
        internal static bool ChangeLevel(string key, out string name, out string message)
        {
            name = key;
            if (!CanChangeLevel(out message))
            {
                return false;
            }
            Level level = AdminCatalog.FindLevel(key);
            if (level == null)
            {
                message = L.NF("The host's game has no level {0}.", key);
                return false;
            }
            name = AdminCatalog.LevelName(level);
            RunManager run = RunManager.instance;
            Reflect.Set(DebugLevel, run, level);
            // The finally block clears the chosen level even when the game's call throws.
            try
            {
                run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
            }
            finally
            {
                Reflect.Set(DebugLevel, run, null);
            }
            message = L.NF("Going to {0}.", name);
            return true;
        }

        internal static bool GoToShop(out string message)
        {
            if (!CanChangeLevel(out message))
            {
                return false;
            }
            // Uses the same CanChangeLevel gate as ChangeLevel, but asks for the shop type and
            // sets no level.
            RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
            message = L.N("Going to the shop.");
            return true;
        }

        /// <summary>Opens the next idle extraction point of the level through
        /// the game's own click handler.</summary>
        internal static bool OpenExtraction(out string message)
        {
            RoundDirector round = RoundDirector.instance;
            if (!SemiFunc.RunIsLevel() || round == null)
            {
                message = L.N("Only in a level.");
                return false;
            }
            // Only one extraction point may be open at a time.
            if (Reflect.Get(ExtractionActive, round, false))
            {
                message = L.N("An extraction point is already open.");
                return false;
            }
            // A missing list is treated as empty, which gives the "every point is done" message.
            foreach (GameObject obj in Reflect.Get<List<GameObject>>(ExtractionList, round, null) ?? new List<GameObject>())
            {
                ExtractionPoint point = obj != null ? obj.GetComponent<ExtractionPoint>() : null;
                // Only points in the Idle state qualify. A state that cannot be read defaults to
                // None, so that point is skipped.
                if (point == null || Reflect.Get(ExtractionState, point, ExtractionPoint.State.None) != ExtractionPoint.State.Idle)
                {
                    continue;
                }
                // The first idle point in list order is opened, and the method returns at once.
                point.OnClick();
                message = L.N("Opened the next extraction point.");
                return true;
            }
            message = L.N("Every extraction point is done.");
            return false;
        }

        /// <summary>Closes the open extraction point with what is in it. When
        /// less than the goal is in it, the goal is lowered to that first.</summary>
        internal static bool FinishExtraction(out string message)
        {
            RoundDirector round = RoundDirector.instance;
            ExtractionPoint current = round != null ? Reflect.Get<ExtractionPoint>(ExtractionCurrent, round, null) : null;
            if (!SemiFunc.RunIsLevel() || current == null || !Reflect.Get(ExtractionActive, round, false))
            {
                message = L.N("No extraction point is open.");
                return false;
            }
            // Points in any other state, for example already at Success, are refused.
            if (Reflect.Get(ExtractionState, current, ExtractionPoint.State.None) != ExtractionPoint.State.Active)
            {
                message = L.N("That extraction is already finishing.");
                return false;
            }
            // HaulCheck runs first. The amount read after it is currentHaul plus
            // extractionPointSurplus: 4000 plus 500 gives 4500.
            round.HaulCheck();
            int inIt = Reflect.Get(CurrentHaul, round, 0) + Reflect.Get(HaulSurplus, round, 0);
            if (inIt <= 0)
            {
                message = L.N("Nothing is in the extraction point yet.");
                return false;
            }
            // With a goal of 6000 and 4500 in it, the goal is set to 4500 before Success. With
            // 7000 in it, the goal is kept.
            if (inIt < current.haulGoal)
            {
                HaulGoalSet?.Invoke(current, new object[] { inIt });
            }
            StateSet?.Invoke(current, new object[] { ExtractionPoint.State.Success });
            message = L.NF("Finishing the extraction with ${0} in it.", SemiFunc.DollarGetString(inIt));
            return true;
        }

        /// <summary>The game's own id of a player.</summary>
        internal static string GameIdOf(PlayerAvatar p)
        {
            // Reads the avatar's steamID field; a null avatar gives null.
            return p != null ? Reflect.Get<string>(SteamIdOf, p, null) : null;
        }

        /// <summary>A player's level of one of the game's own upgrades, or of
        /// a mod's upgrade when the game does not record it.</summary>
        internal static int UpgradeLevel(string steamId, string key)
        {
            // Without stats or a player id, the level is 0.
            StatsManager stats = StatsManager.instance;
            if (stats == null || string.IsNullOrEmpty(steamId))
            {
                return 0;
            }
            IDictionary<string, Dictionary<string, int>> all = Reflect.Get<IDictionary<string, Dictionary<string, int>>>(Dictionaries, stats, null);
            // Looks for the dictionary named "playerUpgrade" plus the key, such as
            // "playerUpgradeSpeed". A player missing from that dictionary has level 0; a missing
            // dictionary hands the lookup to REPOLib.
            return all != null && all.TryGetValue("playerUpgrade" + key, out Dictionary<string, int> levels)
                ? (levels.TryGetValue(steamId, out int level) ? level : 0)
                : ModUpgradeLevel(steamId, key);
        }

        /// <summary>Sets one of the game's upgrades through its tester upgrade
        /// RPC, by the change from the current level. What a mod records
        /// through REPOLib is set there, by its own recorded level.</summary>
        internal static bool SetUpgrade(PlayerAvatar p, string key, int level, out string message)
        {
            string steamId = Reflect.Get<string>(SteamIdOf, p, null);
            string name = SemiFunc.PlayerGetName(p);
            level = Mathf.Clamp(level, 0, MostEnemies);
            // Keys not in the catalog's game upgrades go to SetModUpgrade, which sets the level
            // directly instead of by a change.
            if (!AdminCatalog.Upgrades.Any(u => u.Item1 == key))
            {
                return SetModUpgrade(steamId, name, key, level, out message);
            }
            // The RPC carries a difference: from 2 to 5 sends 3, and from 2 to 0 sends -2.
            int change = level - UpgradeLevel(steamId, key);
            if (change == 0)
            {
                message = L.NF("{0} already has that.", name);
                return false;
            }
            // PunManager's photonView is read by reflection; without it, no RPC can be sent.
            PhotonView view = PunManager.instance != null ? Reflect.Get<PhotonView>(PunView, PunManager.instance, null) : null;
            if (view == null)
            {
                message = L.N("Upgrades can't be changed right now.");
                return false;
            }
            // Sent to every client with the player id, the key and the difference, not the target
            // level.
            view.RPC("TesterUpgradeCommandRPC", RpcTarget.All, steamId, key, change);
            message = L.NF("{0}: {1} set to {2}.", name, key, level);
            return true;
        }

        /// <summary>The upgrades a mod recorded through REPOLib: name and key.</summary>
        internal static List<(string Key, string Label)> ModUpgradeList()
        {
            // Entries with an empty UpgradeId are left out. The label is the item's name when it
            // has one, otherwise the key.
            List<(string, string)> list = new List<(string, string)>();
            try
            {
                IEnumerable upgrades = ModUpgrades?.GetProperty("PlayerUpgrades", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) as IEnumerable;
                if (upgrades == null)
                {
                    return list;
                }
                foreach (object upgrade in upgrades)
                {
                    string key = Traverse.Create(upgrade).Field("UpgradeId").GetValue<string>();
                    Item item = Traverse.Create(upgrade).Field("Item").GetValue<Item>();
                    if (!string.IsNullOrEmpty(key))
                    {
                        list.Add((key, item != null && !string.IsNullOrEmpty(item.itemName) ? item.itemName : key));
                    }
                }
            }
            catch (Exception e)
            {
                // Any reflection failure is logged at debug level, and the entries gathered before
                // it are still returned.
                Log.Debug("Mod upgrades: " + e.Message);
            }
            return list;
        }

        /// <summary>
        /// Null when REPOLib's type is not found, and every use goes through ?., so the mod paths
        /// then find no upgrades.
        /// </summary>
        private static readonly Type ModUpgrades = AccessTools.TypeByName("REPOLib.Modules.Upgrades");

        /// <summary>
        /// Returns the first registry entry whose UpgradeId equals the key exactly, or null when
        /// none matches or the registry is absent.
        /// </summary>
        private static object ModUpgrade(string key)
        {
            IEnumerable upgrades = ModUpgrades?.GetProperty("PlayerUpgrades", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) as IEnumerable;
            if (upgrades != null)
            {
                foreach (object upgrade in upgrades)
                {
                    if (Traverse.Create(upgrade).Field("UpgradeId").GetValue<string>() == key)
                    {
                        return upgrade;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Calls the entry's GetLevel(string) by reflection; any exception, including a missing
        /// method, gives 0.
        /// </summary>
        private static int ModUpgradeLevel(string steamId, string key)
        {
            try
            {
                object upgrade = ModUpgrade(key);
                return upgrade != null ? (int)AccessTools.Method(upgrade.GetType(), "GetLevel", new[] { typeof(string) }).Invoke(upgrade, new object[] { steamId }) : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Sets the absolute level through the entry's SetLevel(string, int). There is no try block
        /// here, so a failing call throws to the caller.
        /// </summary>
        private static bool SetModUpgrade(string steamId, string name, string key, int level, out string message)
        {
            object upgrade = ModUpgrade(key);
            if (upgrade == null)
            {
                message = L.NF("The host's game has no upgrade {0}.", key);
                return false;
            }
            AccessTools.Method(upgrade.GetType(), "SetLevel", new[] { typeof(string), typeof(int) }).Invoke(upgrade, new object[] { steamId, level });
            message = L.NF("{0}: {1} set to {2}.", name, key, level);
            return true;
        }

        /// <summary>
        /// The avatar's steamID is the player key used by GameIdOf, the game's upgrade
        /// dictionaries, the RPC and REPOLib's level calls.
        /// </summary>
        private static readonly FieldInfo SteamIdOf = Reflect.Field(typeof(PlayerAvatar), "steamID");
        private static readonly FieldInfo Dictionaries = Reflect.Field(typeof(StatsManager), "dictionaryOfDictionaries");
        private static readonly FieldInfo PunView = Reflect.Field(typeof(PunManager), "photonView");
        private static readonly MethodInfo UpgradeRpc = Reflect.Method(typeof(PunManager), "TesterUpgradeCommandRPC", null);
    }
}
