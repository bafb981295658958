namespace LateJoinPlus.Moderation
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using BepInEx.Bootstrap;
    using Core;
    using HarmonyLib;
    using Join;
    using Menu;
    using Photon.Pun;
    using UnityEngine;

    /// <summary>
    /// What the Admin panel can do, kept away from the UI: spawn things where the host is,
    /// change the run, manage the host's objects, and set upgrade levels.
    /// </summary>
    internal static class AdminRun
    {
        /// <summary>
        /// Game members read and written by reflection, found once when the class is first used.
        /// </summary>
        private static readonly FieldInfo DebugLevel = Reflect.Field(typeof(RunManager), "debugLevel");
        private static readonly FieldInfo Restarting = Reflect.Field(typeof(RunManager), "restarting");
        private static readonly FieldInfo SetupDone = Reflect.Field(typeof(EnemyParent), "SetupDone");
        private static readonly FieldInfo FirstSpawnPointUsed = Reflect.Field(typeof(EnemyParent), "firstSpawnPointUsed");
        private static readonly FieldInfo EnemySpawned = Reflect.Field(typeof(EnemyParent), "Spawned");
        private static readonly FieldInfo ExtractionList = Reflect.Field(typeof(RoundDirector), "extractionPointList");
        private static readonly FieldInfo ExtractionActive = Reflect.Field(typeof(RoundDirector), "extractionPointActive");
        private static readonly FieldInfo ExtractionCurrent = Reflect.Field(typeof(RoundDirector), "extractionPointCurrent");
        private static readonly FieldInfo ExtractionState = Reflect.Field(typeof(ExtractionPoint), "currentState");
        private static readonly MethodInfo HaulGoalSet = Reflect.Method(typeof(ExtractionPoint), "HaulGoalSet", new[] { typeof(int) });
        private static readonly FieldInfo CurrentHaul = Reflect.Field(typeof(RoundDirector), "currentHaul");
        private static readonly FieldInfo HaulSurplus = Reflect.Field(typeof(RoundDirector), "extractionPointSurplus");
        private static readonly MethodInfo StateSet = Reflect.Method(typeof(ExtractionPoint), "StateSet", new[] { typeof(ExtractionPoint.State) });
        private static readonly MethodInfo UpgradeRpc = Reflect.Method(typeof(PunManager), "TesterUpgradeCommandRPC", null);

        private static readonly FieldInfo SteamIdOf = Reflect.Field(typeof(PlayerAvatar), "steamID");
        private static readonly FieldInfo Dictionaries = Reflect.Field(typeof(StatsManager), "dictionaryOfDictionaries");
        private static readonly FieldInfo PunView = Reflect.Field(typeof(PunManager), "photonView");

        /// <summary>The host's room objects this panel spawned, oldest first.</summary>
        private static readonly List<GameObject> Objects = new List<GameObject>();

        /// <summary>
        /// Count made by the last Spawn call. It is reset first, so any early return leaves it at
        /// 0.
        /// </summary>
        internal static int LastMade;

        /// <summary>
        /// Raised once for each lowering that LowerSavedOnly wrote to the count alone.
        /// </summary>
        internal static int SavedOnlyCount;

        /// <summary>
        /// True only while the host's own upgrade RPC is being sent. RpcTarget.All runs the call on
        /// the host at once, inside RPC, so anything that checks this flag during that run sees it
        /// set.
        /// </summary>
        internal static bool OwnChange;

        internal static int InCommand;

        /// <summary>
        /// The last effect line logged by NoteEffect or LowerSavedOnly.
        /// </summary>
        internal static string LastEffectLine;

        /// <summary>Enemies spawned from the panel, which the host keeps.</summary>
        internal static readonly HashSet<EnemyParent> KeepHere = new HashSet<EnemyParent>();
        /// <summary>
        /// Every enemy spawned here that is still tracked; MostEnemies caps its size. Destroyed
        /// entries compare equal to null and are swept out before each count.
        /// </summary>
        private static readonly List<EnemyParent> Spawned = new List<EnemyParent>();
        /// <summary>
        /// Caps Spawned. The same value also bounds upgrade levels in SetUpgrade.
        /// </summary>
        internal const int MostEnemies = 30;

        /// <summary>
        /// Spawns <paramref name="count"/> copies of one thing where the host is.
        /// <paramref name="kind"/> is item, valuable, cosmetic or enemy and <paramref name="key"/> is
        /// what that list gave for it.
        /// </summary>
        internal static bool Spawn(PlayerAvatar at, string kind, string key, int count,
            out string what, out string message)
        {
            // The cosmetic-box check runs before the alive check, so a level without boxes gives
            // that message even to a dead host.
            LastMade = 0;

            what = key;

            if (kind == "cosmetic" && (!SemiFunc.RunIsLevel() || AdminCatalog.Cosmetics().Count == 0))
            {
                message = L.N("This level has no cosmetic boxes.");
                return false;
            }

            if (at == null || AdminActions.IsDead(at))
            {
                message = L.N("You need to be alive in the level to spawn things.");
                return false;
            }

            bool inLevel = SemiFunc.RunIsLevel();

            // The start point is 1.3 m ahead of the host and 1 m above its feet. Every kind but
            // enemies spreads out from here.
            Vector3 ahead = at.transform.position + at.transform.forward * 1.3f + Vector3.up * 1f;

            int made = 0;

            switch (kind)
            {
                case "item":
                    Item item = AdminCatalog.FindItem(key);
                    if (item == null)
                    {
                        message = L.NF("The host's game has no item {0}.", key);
                        return false;
                    }

                    if (!inLevel && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())
                    {
                        message = L.N("Items can be spawned in a level, the shop or the truck.");
                        return false;
                    }

                    what = item.itemName;
                    for (int i = 0; i < count; i++)
                    {
                        // Room objects can only be made by the master client, and they belong to
                        // the room, not to whoever made them. Spread: copy 0 sits at the start
                        // point, and rows of three run along world x at −0.6, 0 and +0.6 m. Each
                        // new row is 0.5 m higher, with z alternating between 0.4 m and 0. Copy 5
                        // lands at (+0.6, +0.5, +0.4) and copy 6 at (−0.6, +1.0, 0).
                        GameObject obj = PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath,
                            Spread(ahead, i), Quaternion.identity);
                        // Made destroys copies without ItemAttributes, so made counts only real
                        // items.
                        if (Made(obj))
                        {
                            made++;
                            Objects.Add(obj);
                        }
                    }

                    // Outside the shop, spawned items count as purchased, like bought ones.
                    if (made > 0 && !SemiFunc.RunIsShop() && StatsManager.instance != null)
                    {
                        string name = item.name;
                        // Keyed by the asset name, not the display name in what, and raised only
                        // by the copies actually made. With 3 asked and 2 made, an entry of 4
                        // becomes 6.
                        StatsManager.instance.itemsPurchased[name] =
                            StatsManager.instance.itemsPurchased.TryGetValue(name, out int owned)
                                ? owned + made
                                : made;
                    }

                    break;

                case "valuable":
                    PrefabRef value = AdminCatalog.FindValuable(key);
                    if (value == null)
                    {
                        message = L.NF("The host's game has no valuable {0}.", key);
                        return false;
                    }

                    if (!inLevel)
                    {
                        message = L.N("Valuables can only be spawned in a level.");
                        return false;
                    }

                    // "Valuable Name" is shown as "Name".
                    what = value.PrefabName.Replace("Valuable ", "");
                    for (int i = 0; i < count; i++)
                    {
                        GameObject obj = PhotonNetwork.InstantiateRoomObject(value.ResourcePath,
                            Spread(ahead, i), Quaternion.identity);
                        // A copy without ValuableObject is destroyed again and not counted.
                        ValuableObject script = obj != null ? obj.GetComponent<ValuableObject>() : null;
                        if (script == null)
                        {
                            Discard(obj);
                            continue;
                        }

                        // Each copy gets its dollar value set here, once per copy.
                        script.DollarValueSetLogic();
                        made++;
                        Objects.Add(obj);
                    }

                    break;

                case "cosmetic":
                    ValuableDirector.CosmeticWorldObjectSetup cosmetic = AdminCatalog.FindCosmetic(key);
                    if (cosmetic == null)
                    {
                        message = L.NF("The host's game has no cosmetic box {0}.", key);
                        return false;
                    }

                    // FindCosmetic has already found key, so this lookup for the display name has
                    // a match.
                    what = AdminCatalog.Cosmetics().First(e => e.Key == key).Name;
                    for (int i = 0; i < count; i++)
                    {
                        GameObject obj = PhotonNetwork.InstantiateRoomObject(cosmetic.prefab.ResourcePath,
                            Spread(ahead, i), Quaternion.identity);
                        if (obj == null)
                            continue;

                        made++;
                        Objects.Add(obj);
                    }

                    break;

                case "enemy":
                    EnemySetup setup = AdminCatalog.FindEnemy(key);
                    if (setup == null)
                    {
                        message = L.NF("The host's game has no enemy {0}.", key);
                        return false;
                    }

                    if (!inLevel || RunManager.instance?.levelCurrent == null
                                 || !RunManager.instance.levelCurrent.HasEnemies)
                    {
                        message = L.N("Enemies can only be spawned in a level that has enemies.");
                        return false;
                    }

                    // Both "Enemy - Name" and "Enemy Name" are shown as "Name".
                    what = Regex.Replace(setup.name, @"^Enemy (- )?", "");
                    // The cap is checked before anything spawns and again for each prefab below.
                    // One setup can be several prefabs, and each counts once against MostEnemies.
                    Spawned.RemoveAll(e => e == null);
                    if (Spawned.Count >= MostEnemies)
                    {
                        message = L.NF("At most {0} spawned enemies at once; remove some first.",
                            MostEnemies);
                        return false;
                    }

                    // Enemies come out at the nearest level point, where they can move.
                    Vector3 place = NearestPoint(at.transform.position);
                    for (int i = 0; i < count; i++)
                    {
                        // Every enemy the setup is made of, the same copies the game itself
                        // spawns for it.
                        foreach (PrefabRef enemy in setup.spawnObjects)
                        {
                            if (enemy == null || !enemy.IsValid())
                                continue;

                            // This stops partway through a setup once the cap is reached, so a
                            // group can come out partly. made counts prefabs, not setups.
                            if (Spawned.Count >= MostEnemies)
                                break;

                            GameObject obj = PhotonNetwork.InstantiateRoomObject(enemy.ResourcePath,
                                place, Quaternion.identity);
                            // Anything without EnemyParent is destroyed again and not tracked.
                            EnemyParent enemyParent = obj != null ? obj.GetComponent<EnemyParent>() : null;
                            if (enemyParent == null)
                            {
                                Discard(obj);
                                continue;
                            }

                            // Marked as set up and as having used its first spawn point, then
                            // moved to the chosen place.
                            Reflect.Set(SetupDone, enemyParent, true);
                            obj.GetComponentInChildren<Enemy>()?.EnemyTeleported(place);
                            Reflect.Set(FirstSpawnPointUsed, enemyParent, true);
                            // Added to both sets: KeepHere is the internal one, and Spawned is the
                            // one the cap and RemoveAllEnemies go by.
                            KeepHere.Add(enemyParent);
                            Spawned.Add(enemyParent);
                            made++;
                        }
                    }

                    break;

                default:
                    message = L.N("Unknown kind of spawn.");
                    return false;
            }

            // Only reached when every check passed; 0 here means nothing came out.
            LastMade = made;

            message = made > 0
                ? L.NF("Spawned {0} ×{1}.", what, made)
                : L.NF("{0} couldn't be spawned.", what);

            return made > 0;
        }

        /// <summary>Whether a spawned item came out as a real one; anything else is taken down again.</summary>
        private static bool Made(GameObject obj)
        {
            // Unity's == treats a destroyed object as null.
            if (obj == null)
                return false;

            // ItemAttributes may sit on the root or on a child; either counts.
            if (obj.GetComponent<ItemAttributes>() == null && obj.GetComponentInChildren<ItemAttributes>() == null)
            {
                Discard(obj);
                return false;
            }

            return true;
        }

        private static void Discard(GameObject obj)
        {
            if (obj != null)
                PhotonNetwork.Destroy(obj);
        }

        /// <summary>Copies coming out together do not stack on one spot.</summary>
        private static Vector3 Spread(Vector3 at, int i) =>
            i == 0 ? at : at + new Vector3((i % 3 - 1) * 0.6f, (i / 3) * 0.5f, (i / 3 % 2) * 0.4f);

        /// <summary>The nearest level point at least 3 m from where the host stands, so enemies spawned there can move.</summary>
        private static Vector3 NearestPoint(Vector3 near)
        {
            // With no level point 3 m or more away, the host's own position is returned.
            Vector3 result = near;
            float best = float.MaxValue;
            foreach (LevelPoint point in SemiFunc.LevelPointsGetAll() ?? new List<LevelPoint>())
            {
                if (point == null)
                    continue;

                float distance = Vector3.Distance(point.transform.position, near);
                // Points under 3 m are skipped even when they are nearest. Of the rest, the
                // closest wins.
                if (distance >= 3f && distance < best)
                {
                    best = distance;
                    result = point.transform.position;
                }
            }

            return result;
        }

        /// <summary>How many spawned objects may be out at once.</summary>
        internal static int ObjectCap(bool host) => host ? 120 : 40;

        /// <summary>How many more objects may still be spawned, taking dead references out of the list first.</summary>
        internal static int ObjectRoom(bool host)
        {
            // ObjectCap is 120 for the host and 40 otherwise. Destroyed objects are dropped first
            // so they free room. The result can be below zero when more are out than the cap.
            Objects.RemoveAll(o => o == null);
            return ObjectCap(host) - Objects.Count;
        }

        /// <summary>Destroys every enemy that <paramref name="only"/> lets through, the ones the host spawned or not.</summary>
        internal static int RemoveAllEnemies(Func<EnemyParent, bool> only = null)
        {
            // With only null, every enemy goes. Returns 0 when there is no EnemyDirector.
            int removed = 0;
            EnemyDirector director = EnemyDirector.instance;
            if (director == null)
                return 0;

            // Every enemy in the director's list and every one this panel keeps, but never one twice.
            List<EnemyParent> all = director.enemiesSpawned.ToList();
            // The director's list is copied first because the loop removes from it. Panel enemies
            // missing from the director's list are added once each.
            all.AddRange(Spawned.Where(e => !all.Contains(e)));

            foreach (EnemyParent enemy in all)
            {
                if (enemy == null || (only != null && !only(enemy)))
                    continue;

                // Each enemy is taken out of the director's list and out of both panel sets as
                // well as destroyed, so no list keeps a reference to it.
                director.enemiesSpawned.Remove(enemy);
                PhotonNetwork.Destroy(enemy.gameObject);
                KeepHere.Remove(enemy);
                Spawned.Remove(enemy);
                removed++;
            }

            // Drops entries that were destroyed some other way in the meantime.
            Spawned.RemoveAll(e => e == null);
            return removed;
        }

        /// <summary>The team's money for the run, in thousands.</summary>
        internal static int Money => SemiFunc.StatGetRunCurrency();

        /// <summary>
        /// Money is counted in thousands; 12500 is stored as 9999 and −5 as 0.
        /// </summary>
        internal static void SetMoney(int thousands) =>
            SemiFunc.StatSetRunCurrency(Mathf.Clamp(thousands, 0, 9999));

        /// <summary>The level the run is on, counted the way the game shows it: levels completed plus one.</summary>
        internal static int LevelNumber => (RunManager.instance?.levelsCompleted ?? 0) + 1;

        internal static void SetLevelNumber(int number)
        {
            RunManager manager = RunManager.instance;
            // Shown numbers start at 1. Number 1 stores 0 levels completed, and 1000 is held to
            // 999, so 998 are stored.
            manager.levelsCompleted = Mathf.Clamp(number, 1, 999) - 1;
            SemiFunc.StatSetRunLevel(manager.levelsCompleted);
        }

        internal static bool CanChangeLevel(out string message)
        {
            message = null;

            RunManager manager = RunManager.instance;
            // No change is allowed from the lobby menu, from a menu level or while the run is
            // restarting.
            if (manager == null || SemiFunc.RunIsLobbyMenu() || SemiFunc.MenuLevel()
                || Reflect.Get<bool>(Restarting, manager))
                message = L.N("The level can't change right now.");

            return message == null;
        }

        /// <summary>Takes the run to the level <paramref name="key"/> names.</summary>
        internal static bool ChangeLevel(string key, out string name, out string message)
        {
            name = key;

            if (!CanChangeLevel(out message))
                return false;

            Level level = AdminCatalog.FindLevel(key);
            if (level == null)
            {
                message = L.NF("The host's game has no level {0}.", key);
                return false;
            }

            name = AdminCatalog.LevelName(level);

            // The game's own debug go (RunManager.ChangeLevel with a debug level set), so nothing
            // else about the way it asks its pieces to change levels has to be guessed at.
            RunManager manager = RunManager.instance;
            // Cleared in finally so that a throw from ChangeLevel does not leave this level set
            // for the next, ordinary change.
            Reflect.Set(DebugLevel, manager, level);
            try
            {
                manager.ChangeLevel(false, false);
            }
            finally
            {
                Reflect.Set(DebugLevel, manager, null);
            }

            message = L.NF("Going to {0}.", name);
            return true;
        }

        internal static bool ReloadLevel(out string message)
        {
            if (!CanChangeLevel(out message))
                return false;

            RunManager manager = RunManager.instance;
            // The same debug path with the current level, so the run goes back to the level it is
            // on.
            Reflect.Set(DebugLevel, manager, manager.levelCurrent);
            try
            {
                manager.ChangeLevel(false, false);
            }
            finally
            {
                Reflect.Set(DebugLevel, manager, null);
            }

            return true;
        }

        internal static bool GoToShop(out string message)
        {
            if (!CanChangeLevel(out message))
                return false;

            RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
            message = L.N("Going to the shop.");
            return true;
        }

        internal static bool NextLevel(out string message)
        {
            if (!CanChangeLevel(out message))
                return false;

            RunManager.instance.ChangeLevel(false, false);
            message = L.N("Going to the next level.");
            return true;
        }

        /// <summary>Opens the next extraction point, where one can be opened and none is already.</summary>
        internal static bool OpenExtraction(out string message)
        {
            RoundDirector round = RoundDirector.instance;
            if (!SemiFunc.RunIsLevel() || round == null)
            {
                message = L.N("Only in a level.");
                return false;
            }

            // Only one extraction point is opened at a time.
            if (Reflect.Get<bool>(ExtractionActive, round))
            {
                message = L.N("An extraction point is already open.");
                return false;
            }

            // Points are tried in list order, and the first Idle one is clicked as a player would.
            foreach (GameObject obj in Reflect.Get<List<GameObject>>(ExtractionList, round) ?? new List<GameObject>())
            {
                ExtractionPoint point = obj != null ? obj.GetComponent<ExtractionPoint>() : null;
                if (point != null && Reflect.Get<ExtractionPoint.State>(ExtractionState, point)
                    == ExtractionPoint.State.Idle)
                {
                    point.OnClick();
                    message = L.N("Opened the next extraction point.");
                    return true;
                }
            }

            message = L.N("Every extraction point is done.");
            return false;
        }

        /// <summary>Finishes the open extraction point with what is in it.</summary>
        internal static bool FinishExtraction(out string message)
        {
            RoundDirector round = RoundDirector.instance;
            ExtractionPoint point = round != null ? Reflect.Get<ExtractionPoint>(ExtractionCurrent, round) : null;

            if (!SemiFunc.RunIsLevel() || point == null || !Reflect.Get<bool>(ExtractionActive, round))
            {
                message = L.N("No extraction point is open.");
                return false;
            }

            if (Reflect.Get<ExtractionPoint.State>(ExtractionState, point) != ExtractionPoint.State.Active)
            {
                message = L.N("That extraction is already finishing.");
                return false;
            }

            // Brings the haul up to date before it is read.
            round.HaulCheck();

            // What counts is the haul plus the surplus: a haul of 4000 with 1000 surplus is 5000.
            int worth = Reflect.Get<int>(CurrentHaul, round) + Reflect.Get<int>(HaulSurplus, round);

            if (worth <= 0)
            {
                message = L.N("Nothing is in the extraction point yet.");
                return false;
            }

            // The goal comes down to what is in it, so the point can go straight to its next state.
            if (worth < point.haulGoal)
                HaulGoalSet?.Invoke(point, new object[] { worth });

            // The goal is only ever lowered. With 5000 in it, a goal of 8000 becomes 5000 and a
            // goal of 3000 stays. Either reflective call is skipped when its method was not found.
            StateSet?.Invoke(point, new object[] { ExtractionPoint.State.Success });

            message = L.NF("Finishing the extraction with ${0} in it.",
                SemiFunc.DollarGetString(worth));

            return true;
        }

        /// <summary>The Steam ID a player's upgrades are kept under, which is how they are set remotely.</summary>
        internal static string GameIdOf(PlayerAvatar p) =>
            p != null ? Reflect.Get<string>(SteamIdOf, p) : null;

        /// <summary>An upgrade's level for one player, from the game's own per-player counts or a mod's.</summary>
        internal static int UpgradeLevel(string steamId, string key)
        {
            StatsManager stats = StatsManager.instance;
            if (stats == null || string.IsNullOrEmpty(steamId))
                return 0;

            // The game's own per-player dictionaries.
            IDictionary<string, Dictionary<string, int>> dictionaries = Reflect.Get<IDictionary<string, Dictionary<string, int>>>(Dictionaries, stats);
            // Only game upgrades have a "playerUpgrade"+key dictionary, and a player missing from
            // it is level 0. Any other key is looked up among REPOLib's upgrades.
            if (dictionaries != null && dictionaries.TryGetValue("playerUpgrade" + key, out Dictionary<string, int> perPlayer))
                return perPlayer.TryGetValue(steamId, out int level) ? level : 0;

            return ModUpgradeLevel(steamId, key);
        }

        /// <summary>
        /// Sets an upgrade on one player through the game's own upgrade command, which sets the
        /// real effect on that player as well as the number.
        /// </summary>
        internal static bool SetUpgrade(PlayerAvatar p, string key, int level, out string message)
        {
            string id = Reflect.Get<string>(SteamIdOf, p);
            string name = SemiFunc.PlayerGetName(p);
            // Levels are held between 0 and 30 (MostEnemies).
            level = Mathf.Clamp(level, 0, MostEnemies);

            // Keys not in the game's list go to REPOLib. That path records nothing in Given or
            // LoweredUpgrades, so its levels are neither trimmed at join nor watched.
            if (!AdminCatalog.Upgrades.Any(u => u.Code == key))
                return SetModUpgrade(id, name, key, level, out message);

            // The game command takes a change, not a level: setting 5 on a player at 2 sends +3,
            // and setting 1 sends −1.
            int step = level - UpgradeLevel(id, key);
            if (step == 0)
            {
                message = L.NF("{0} already has that.", name);
                return false;
            }

            PunManager punManager = PunManager.instance;
            PhotonView view = punManager != null ? Reflect.Get<PhotonView>(PunView, punManager) : null;
            if (view == null)
            {
                message = L.N("Upgrades can't be changed right now.");
                return false;
            }

            // Read before the call, so success is judged by the counter actually moving.
            int was = UpgradeLevel(id, key);

            // A lowering is written to the count alone when the player's character has not
            // taken its upgrades yet.
            if (step < 0 && !CarriesUpgrades(p, id))
                return LowerSavedOnly(p, view, id, name, key, was, level, out message);

            // The effect on the host's copy before the change, to check it against afterwards.
            float? before = EffectOnHost(p, key);

            // Reset in finally, so a throw from RPC cannot leave the flag on.
            OwnChange = true;
            try
            {
                // The game's own test command for whole steps.
                view.RPC("TesterUpgradeCommandRPC", RpcTarget.All, id, key, step);
            }
            finally
            {
                OwnChange = false;
            }

            // Read straight after the RPC, which has already run on the host.
            int now = UpgradeLevel(id, key);
            if (now == was)
            {
                message = L.NF("{0}'s {1} didn't change. Another mod may be limiting it.", name, key);
                return false;
            }

            // The effect is checked, then a lowering is watched, then the net change is noted,
            // each against the same was and now.
            NoteEffect(p, name, key, was, now, before);
            WatchLowered(id, key, name, was, now);
            NoteGiven(id, key, now - was);

            message = L.NF("{0}: {1} set to {2}.", name, key, level);
            return true;
        }

        /// <summary>
        /// Whether a player's character carries its game upgrades, judged by its maximum health
        /// against its Health level. The host's own character always does.
        /// </summary>
        internal static bool CarriesUpgrades(PlayerAvatar p, string steamId)
        {
            // The host's own character is never judged by its health.
            if (p == SemiFunc.PlayerAvatarLocal())
                return true;

            return Carries(UpgradeLevel(steamId, "Health"), EffectOnHost(p, "Health"));
        }

        /// <summary>
        /// Whether the maximum health behind <paramref name="healthLevel"/> upgrades has been taken
        /// on. Nothing taken on leaves it at standard.
        /// </summary>
        internal static bool Carries(int healthLevel, float? maxHealth)
        {
            // Health 3 needs a maximum health of at least 100 + 60 − 0.5 = 159.5, so 160 passes
            // and 100 fails. Health 0 never passes, so for anyone but the host, a lowering with no
            // Health level always takes the saved-only path.
            return healthLevel > 0 && maxHealth.HasValue
                && maxHealth.Value >= 100f + 20f * healthLevel - 0.5f;
        }

        /// <summary>
        /// A lowering for a player whose character has not taken its upgrades: only the game's
        /// counter for the player is set, and the effect on the host's copy is lowered where it can be.
        /// </summary>
        private static bool LowerSavedOnly(PlayerAvatar p, PhotonView view, string steamId,
            string name, string key, int before, int level, out string message)
        {
            // Read before the stat update, for the log line.
            int healthLevel = UpgradeLevel(steamId, "Health");
            float? maxHealthBefore = EffectOnHost(p, "Health");
            float? effectBefore = EffectOnHost(p, key);

            // The same flag as in SetUpgrade, set only around this RPC.
            OwnChange = true;
            try
            {
                // The counter alone, through the game's own stat update.
                view.RPC("UpdateStatRPC", RpcTarget.All, "playerUpgrade" + key, steamId, level);
            }
            finally
            {
                OwnChange = false;
            }

            // UpdateStatRPC sets the level itself, unlike the step command.
            int now = UpgradeLevel(steamId, key);
            if (now == before)
            {
                message = L.NF("{0}'s {1} didn't change. Another mod may be limiting it.", name, key);
                return false;
            }

            // What the effect would be at the new level.
            (string Key, string Label, float PerStep) effect = Effects.FirstOrDefault(e => e.Key == key);
            string onHost = "";
            // Expected effect on the host: a grab range of 3.00 lowered by 2 steps gives 1.00. A
            // strength of 1.00 lowered by 5 steps gives 0, which is not above zero, so the host
            // copy is left as it was. Health is never set here.
            float expect = effectBefore.HasValue && effect.Key != null ? effectBefore.Value + effect.PerStep * (now - before) : 0f;

            // The host's copy of the player is set to it where it stays above zero.
            if (effect.Key != null && key != "Health" && effectBefore.HasValue && expect > 0f
                && SetHostCopy(p, key, expect))
                onHost = "; " + effect.Label + " on the host " + effectBefore.Value.ToString("0.00")
                    + " -> " + EffectOnHost(p, key)?.ToString("0.00");
            else if (effect.Key != null && key != "Health")
                onHost = "; " + effect.Label + " on the host left at " + (effectBefore?.ToString("0.00") ?? "?")
                    + " (lowering it would go below zero)";

            LastEffectLine = "[Admin] " + key + " for " + name + ": " + before + " -> " + now
                + " saved only" + onHost + " (their character doesn't carry its upgrades: max health "
                + (maxHealthBefore?.ToString("0") ?? "?") + " with Health " + healthLevel
                + "; their own game applies it from the next level).";
            Log.Info(LastEffectLine);
            // Counts only lowerings that moved the counter.
            SavedOnlyCount++;

            WatchLowered(steamId, key, name, before, now);
            NoteGiven(steamId, key, now - before);

            message = L.NF("{0}: {1} set to {2}. It fully applies from the next level: their character hadn't taken its upgrades yet.",
                name, key, level);
            return true;
        }

        /// <summary>
        /// Changes one effect on the host's own copy of a player. Returns whether the effect
        /// exists and was set.
        /// </summary>
        private static bool SetHostCopy(PlayerAvatar p, string key, float value)
        {
            try
            {
                // Health is not among these keys, so it returns false.
                Traverse grabber = Traverse.Create(p).Field("physGrabber");
                switch (key)
                {
                    case "Strength":
                        grabber.Field("grabStrength").SetValue(value);
                        return true;
                    case "Throw":
                        grabber.Field("throwStrength").SetValue(value);
                        return true;
                    case "Range":
                        grabber.Field("grabRange").SetValue(value);
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception e)
            {
                Log.Debug("Upgrade effect on the host (" + key + "): " + e.Message);
                return false;
            }
        }

        // How many levels of each upgrade the host has given, per player, kept by their Steam ID
        // and cleared whenever the save file changes.

        private static string _givenSave;
        /// <summary>
        /// Net levels given per player and key. A total that comes back to 0 is removed, and a
        /// total can be negative after a lowering.
        /// </summary>
        private static readonly Dictionary<(string SteamId, string Key), int> Given = new Dictionary<(string, string), int>();
        private static readonly FieldInfo SaveFileCurrent = AccessTools.Field(typeof(StatsManager), "saveFileCurrent");

        private static void GivenForThisSave()
        {
            string save = null;
            try
            {
                // Any failure reading the save name leaves null, which is then compared like any
                // other name.
                save = StatsManager.instance != null
                    ? SaveFileCurrent?.GetValue(StatsManager.instance) as string
                    : null;
            }
            catch
            {
            }

            if (save == _givenSave)
                return;

            // A different save, including going from one to none, starts the tally again.
            Given.Clear();

            _givenSave = save;
        }

        private static void NoteGiven(string steamId, string key, int change)
        {
            GivenForThisSave();

            // The save is checked before the early return, so a change of save always clears the
            // tally.
            if (string.IsNullOrEmpty(steamId) || change == 0)
                return;

            var item = (steamId, key);
            // Given 2 and then lowered 2: 2 + (−2) = 0, so the entry is removed.
            int total = (Given.TryGetValue(item, out int was) ? was : 0) + change;
            if (total != 0)
                Given[item] = total;
            else
                Given.Remove(item);
        }

        /// <summary>What of a player's level the host did not give by hand; that part came in some other way.</summary>
        internal static int EarnedLevel(string steamId, string key, int level) =>
            Math.Max(0, level - Math.Max(0, Given.TryGetValue((steamId, key), out int g) ? g : 0));

        /// <summary>
        /// The change per level for each effect the host copy can show. Other upgrades have no
        /// entry and get a log line with levels only.
        /// </summary>
        private static readonly (string Key, string Label, float PerStep)[] Effects =
        {
            ("Strength", "grab strength", 0.2f),
            ("Throw", "throw strength", 0.3f),
            ("Range", "grab range", 1f),
            ("Health", "max health", 20f),
        };

        /// <summary>An upgrade’s method name, mapped to the key the panel and the team save file use.</summary>
        internal static string KeyOfUpgradeMethod(string method)
        {
            // Method names not listed give null.
            switch (method)
            {
                case "UpgradePlayerGrabStrength": return "Strength";
                case "UpgradePlayerThrowStrength": return "Throw";
                case "UpgradePlayerGrabRange": return "Range";
                case "UpgradePlayerHealth": return "Health";
                case "UpgradePlayerEnergy": return "Stamina";
                case "UpgradePlayerSprintSpeed": return "Speed";
                case "UpgradePlayerExtraJump": return "ExtraJump";
                case "UpgradePlayerTumbleLaunch": return "Launch";
                case "UpgradePlayerTumbleWings": return "TumbleWings";
                case "UpgradePlayerTumbleClimb": return "TumbleClimb";
                case "UpgradePlayerCrouchRest": return "CrouchRest";
                case "UpgradeDeathHeadBattery": return "DeathHeadBattery";
                case "UpgradeMapPlayerCount": return "MapPlayerCount";
                default: return null;
            }
        }

        /// <summary>
        /// A lowered player's level that went back up through their own upgrade is accepted as
        /// their new level instead of being reported as given back.
        /// </summary>
        internal static void AcceptBought(string steamId, string key)
        {
            // Only the master client keeps the watch, and only a tracked lowering is touched.
            if (!PhotonNetwork.IsMasterClient || steamId == null || key == null
                || !LoweredUpgrades.TryGetValue((steamId, key), out Lowered lowered))
                return;

            int now = UpgradeLevel(steamId, key);

            // A rise becomes the new floor, so Recheck sees no giveback. A fall leaves the floor
            // where it was.
            if (now > lowered.Level)
            {
                Log.Info("[Admin] " + lowered.Name + "'s " + key + " went from " + lowered.Level
                    + " to " + now + ": they used an upgrade.");
                lowered.Level = now;
            }
        }

        /// <summary>The host's own copy's reading for an upgrade's effect, or null if it has none.</summary>
        internal static float? EffectOnHost(PlayerAvatar p, string key)
        {
            try
            {
                if (p == null)
                    return null;

                Traverse grabber = Traverse.Create(p).Field("physGrabber");
                switch (key)
                {
                    case "Strength":
                        return grabber.Field("grabStrength").GetValue<float>();
                    case "Throw":
                        return grabber.Field("throwStrength").GetValue<float>();
                    case "Range":
                        return grabber.Field("grabRange").GetValue<float>();
                    case "Health":
                        // Maximum health is an int field, returned as a float.
                        return Traverse.Create(p).Field("playerHealth").Field("maxHealth").GetValue<int>();
                    default:
                        return null;
                }
            }
            catch (Exception e)
            {
                Log.Debug("Upgrade effect on the host (" + key + "): " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Logs what a change did to a player on the host's own copy. Levels on their own say
        /// nothing about whether the effect is there: a mod's fault would go unnoticed.
        /// </summary>
        private static void NoteEffect(PlayerAvatar p, string name, string key, int before, int after,
            float? effectBefore)
        {
            (string Key, string Label, float PerStep) effect = Effects.FirstOrDefault(e => e.Key == key);
            float? now = EffectOnHost(p, key);

            if (effect.Key == null || effectBefore == null || now == null)
            {
                Log.Info("[Admin] " + key + " for " + name + ": " + before + " -> " + after + ".");
                return;
            }

            float expected = effectBefore.Value + effect.PerStep * (after - before);
            // The tolerance is 5% of a step and at least 0.01: 0.01 for strength (step 0.2), 0.05
            // for range and 1 for health. Strength at 1.00 raised from level 2 to 4 should read
            // 1.40, so 1.45 counts as another mod's change.
            bool matches = Mathf.Abs(now.Value - expected) <= Mathf.Max(0.01f, effect.PerStep * 0.05f);
            // Mods are only looked up on a mismatch.
            string mods = matches ? "" : OtherUpgradeMods();
            string line = "[Admin] " + key + " for " + name + ": " + before + " -> " + after + "; "
                + effect.Label + " on the host " + effectBefore.Value.ToString("0.00")
                + " -> " + now.Value.ToString("0.00") + " (expected " + expected.ToString("0.00") + (matches
                    ? ")"
                    : ", another mod changed it" + (mods.Length > 0 ? ": " + mods : "") + ")");

            LastEffectLine = line;

            if (matches)
                Log.Info(line);
            else
                Log.Warn(line);
        }

        /// <summary>
        /// Remembers a lowering and checks again three seconds later whether the player's level
        /// went back up.
        /// </summary>
        private static void WatchLowered(string steamId, string key, string name, int before, int after)
        {
            if (string.IsNullOrEmpty(steamId))
                return;

            // A raise or no change ends any watch on that player and key.
            if (after >= before)
            {
                LoweredUpgrades.Remove((steamId, key));
                return;
            }

            // A new lowering replaces any earlier one with Told false, so it can warn again. The
            // room is kept so that a watch does not carry into another room.
            LoweredUpgrades[(steamId, key)] = new Lowered { Level = after, Name = name, Room = PhotonNetwork.CurrentRoom?.Name };
            // This class is static, so the coroutine runs on JoinQueue.Runner.
            JoinQueue.Runner.StartCoroutine(RecheckLater(steamId, key));
        }

        private static IEnumerator RecheckLater(string steamId, string key)
        {
            // Real time, so time scaling in the game does not stretch the wait.
            yield return new WaitForSecondsRealtime(3f);
            Recheck(steamId, key, "3 s later");
        }

        /// <summary>Checks every lowered player again.</summary>
        internal static void RecheckAll(string when)
        {
            // The keys are copied first, since Recheck can clear the dictionary.
            foreach ((string steamId, string key) in LoweredUpgrades.Keys.ToList())
                Recheck(steamId, key, when);
        }

        /// <summary>If a player's level is back above what was lowered, something else put it back.</summary>
        internal static void Recheck(string steamId, string key, string when)
        {
            if (!PhotonNetwork.IsMasterClient || steamId == null || key == null
                || !LoweredUpgrades.TryGetValue((steamId, key), out Lowered lowered))
                return;

            // A watch from another room ends all watches.
            if (lowered.Room != PhotonNetwork.CurrentRoom?.Name)
            {
                LoweredUpgrades.Clear();
                return;
            }

            int now = UpgradeLevel(steamId, key);
            // At or below the floor is fine, and a giveback is reported only once per lowering.
            if (now <= lowered.Level || lowered.Told)
                return;

            // While SharedUpgradesPlus is sharing a teammate's purchase, a rise is not a giveback.
            if (SharedUpgradesSharing())
            {
                Log.Info("[Admin] " + lowered.Name + "'s " + key + " went from " + lowered.Level + " to " + now
                    + ": SharedUpgradesPlus shared a teammate's purchase.");
                lowered.Level = now;
                return;
            }

            // Set before the messages, so a throw below still stops repeats.
            lowered.Told = true;

            string mods = OtherUpgradeMods();
            Log.Warn("[Admin] " + lowered.Name + "'s " + key + " went back up to " + now + " after it was lowered to "
                + lowered.Level + " (" + when + "). Mods that change upgrades: "
                + (mods.Length > 0 ? mods : "none found") + ".");

            string message = mods.Length > 0
                ? L.NF("{0}'s {1} went back up to {2}: another mod gave it back ({3}).", lowered.Name, key, now,
                    mods)
                : L.NF("{0}'s {1} went back up to {2}: another mod gave it back.", lowered.Name, key, now);

            History.Add(HistoryKind.Admin, "LateJoinPlus", "",
                lowered.Name, steamId, message, true);

            StatusOverlay.ShowNotice(L.T(message), 8f);
        }

        /// <summary>The mods that patch the game's upgrades, named as far as can be worked out.</summary>
        internal static string OtherUpgradeMods()
        {
            // Case-insensitive and sorted, so a mod patching several methods is listed once.
            var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Only methods PunManager itself declares, picked by name: the test command, every
                // UpgradePlayer method and two more upgrade methods.
                var methods = typeof(PunManager).GetMethods(BindingFlags.Instance | BindingFlags.Public
                                                                                 | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == "TesterUpgradeCommandRPC" || m.Name.StartsWith("UpgradePlayer", StringComparison.Ordinal)
                                                                    || m.Name == "UpgradeMapPlayerCount" || m.Name == "UpgradeDeathHeadBattery")
                    .Cast<MethodBase>().ToList();

                // PlayerTumble.SetupDone is also checked when it exists.
                MethodBase setup = AccessTools.Method(typeof(PlayerTumble), "SetupDone");
                if (setup != null)
                    methods.Add(setup);

                foreach (MethodBase method in methods)
                {
                    Patches info = Harmony.GetPatchInfo(method);
                    if (info == null)
                        continue;

                    foreach (string owner in info.Owners)
                    {
                        // Null owners and owners with this ID prefix are left out.
                        if (owner == null || owner.StartsWith("brineno.", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // A Harmony ID that matches a BepInEx plugin GUID shows as the plugin's
                        // name; any other shows as the ID itself.
                        found.Add(Chainloader.PluginInfos.TryGetValue(owner, out BepInEx.PluginInfo info2)
                            ? info2.Metadata.Name
                            : owner);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Debug("Upgrade mods lookup: " + e.Message);
            }

            return string.Join(", ", found);
        }

        /// <summary>If SharedUpgradesPlus is sharing right now, that level rise is a teammate's
        /// purchase, not something a mod gave back.</summary>
        private static bool SharedUpgradesSharing()
        {
            try
            {
                // False when the sharing mod is absent, when the value is not a bool, or when
                // reading it throws.
                return (SharingProperty?.GetValue(null) as bool?) == true;
            }
            catch
            {
                return false;
            }
        }

        // SharedUpgradesPlus's IsDistributing, looked up at runtime; null when that mod is not there.
        private static readonly PropertyInfo SharingProperty =
            AccessTools.TypeByName("SharedUpgradesPlus.Services.DistributionService")?.GetProperty("IsDistributing", BindingFlags.Public | BindingFlags.Static);

        /// <summary>
        /// Lowerings being watched, per player and key, with the floor each one is held at.
        /// </summary>
        private static readonly Dictionary<(string SteamId, string Key), Lowered> LoweredUpgrades =
            new Dictionary<(string, string), Lowered>();

        /// <summary>
        /// Starts 10 s in the past, so the first call always reads the setting.
        /// </summary>
        private static float _syncCheckedAt = -10f;
        private static bool _syncOn;

        private sealed class Lowered
        {
            internal int Level;
            internal string Name;
            internal string Room;
            internal bool Told;
        }

        // REPOLib's upgrades, read at runtime so there is no hard reference to it.
        private static readonly Type ModUpgrades = AccessTools.TypeByName("REPOLib.Modules.Upgrades");

        /// <summary>
        /// Keeps SharedUpgradesPlus's late-join sync from spreading levels given in the Admin panel
        /// to a joining player, or from raising a level lowered there.
        /// </summary>
        internal static void TrimTeamSnapshot(string steamId, Dictionary<string, int> snapshot)
        {
            // Edits snapshot in place, and only on the master client.
            if (!PhotonNetwork.IsMasterClient || snapshot == null || string.IsNullOrEmpty(steamId))
                return;

            // What the host itself gave stays where it was given, not spread to everyone else.
            GivenForThisSave();

            // Given levels are trimmed only when some total is above 0. Lowerings are still
            // applied below either way.
            if (Given.Values.Any(g => g > 0))
            {
                // The team level in the snapshot is brought down to the highest level any other
                // player earned without the panel.
                List<string> others = SemiFunc.PlayerGetAll()?
                    .Where(a => a != null).Select(a => Reflect.Get<string>(SteamIdOf, a))
                    .Where(id => !string.IsNullOrEmpty(id) && id != steamId).Distinct().ToList();

                // others leaves out the joining player; with nobody else, the team level is 0.
                if (others != null)
                    foreach (string key in Given.Where(kv => kv.Value > 0).Select(kv => kv.Key.Key).Distinct().ToList())
                    {
                        string stat = "playerUpgrade" + key;
                        // Only stats already in the snapshot are touched.
                        if (!snapshot.TryGetValue(stat, out int given))
                            continue;

                        // What the others really hold, minus what was given on top of it.
                        int team = others.Count == 0
                            ? 0
                            : others.Max(id => EarnedLevel(id, key, UpgradeLevel(id, key)));

                        // Say the host gave player A 3 Strength and A holds 4, so A earned 4 − 3 =
                        // 1. B holds 2 with none given, so B earned 2. A snapshot team level of 4
                        // is cut to 2. A negative total counts as 0 in EarnedLevel, so a lowered
                        // player's full level counts. The value is only lowered, never raised.
                        if (team < given)
                        {
                            snapshot[stat] = team;
                            Log.Info("[Admin] SharedUpgradesPlus join sync for " + steamId + ": " + key + " team level "
                                + given + " -> " + team + " (levels given in the Admin panel stay with that player).");
                        }
                    }
            }

            // A level lowered in the Admin panel in this room is kept where it was set.
            string room = PhotonNetwork.CurrentRoom?.Name;
            // Only this joiner's lowerings from this room apply. The snapshot is brought down to
            // each floor, never raised.
            foreach (var kv in LoweredUpgrades.Where(kv => kv.Key.SteamId == steamId && kv.Value.Room == room).ToList())
            {
                string stat = "playerUpgrade" + kv.Key.Key;

                if (snapshot.TryGetValue(stat, out int value) && value > kv.Value.Level)
                {
                    snapshot[stat] = kv.Value.Level;
                    Log.Info("[Admin] SharedUpgradesPlus rejoin sync for " + kv.Value.Name + ": " + kv.Key.Key + " kept at "
                        + kv.Value.Level + " (team level " + value + "), as set in the Admin panel.");
                }
            }
        }

        /// <summary>Whether SharedUpgradesPlus is installed and syncing players as they join, which is
        /// what <see cref="TrimTeamSnapshot"/> changes; re-read at most every two seconds.</summary>
        internal static bool SharedUpgradesSyncOn()
        {
            // Within 2 s of the last read, the cached value is returned.
            if (Time.unscaledTime - _syncCheckedAt < 2f)
                return _syncOn;

            _syncCheckedAt = Time.unscaledTime;

            // Stays false unless the plugin is loaded with an instance and has a bool LateJoinSync
            // setting.
            _syncOn = false;
            try
            {
                if (Chainloader.PluginInfos.TryGetValue("Vippy.SharedUpgradesPlus", out BepInEx.PluginInfo smu)
                    && smu.Instance != null)
                    foreach (var entry in smu.Instance.Config)
                        if (entry.Key.Key == "LateJoinSync" && entry.Value.BoxedValue is bool on)
                        {
                            _syncOn = on;
                            break;
                        }
            }
            catch (Exception e)
            {
                Log.Debug("SharedUpgradesPlus setting: " + e.Message);
            }

            return _syncOn;
        }

        /// <summary>Every upgrade REPOLib has registered, as its id and display name.</summary>
        internal static List<(string Id, string Name)> ModUpgradeList()
        {
            var result = new List<(string, string)>();
            try
            {
                // Read by reflection on every call. A missing type or property gives an empty
                // list.
                var players = ModUpgrades?.GetProperty("PlayerUpgrades", BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null) as IEnumerable;

                foreach (object up in players ?? Enumerable.Empty<object>())
                {
                    string id = Traverse.Create(up).Field("UpgradeId").GetValue<string>();
                    var item = Traverse.Create(up).Field("Item").GetValue<Item>();
                    // Upgrades without an id are skipped. The item's name is shown when it has
                    // one, and the id otherwise.
                    if (!string.IsNullOrEmpty(id))
                        result.Add((id, item != null && !string.IsNullOrEmpty(item.itemName) ? item.itemName : id));
                }
            }
            catch (Exception e)
            {
                Log.Debug("Mod upgrades: " + e.Message);
            }

            return result;
        }

        private static object ModUpgrade(string key)
        {
            // A linear search by UpgradeId on every call; null when nothing matches.
            var players = ModUpgrades?.GetProperty("PlayerUpgrades", BindingFlags.Public | BindingFlags.Static)
                ?.GetValue(null) as IEnumerable;

            foreach (object up in players ?? Enumerable.Empty<object>())
                if (Traverse.Create(up).Field("UpgradeId").GetValue<string>() == key)
                    return up;

            return null;
        }

        private static int ModUpgradeLevel(string steamId, string key)
        {
            try
            {
                // Any failure, including a missing GetLevel, reads as 0.
                object up = ModUpgrade(key);
                return up != null
                    ? (int)AccessTools.Method(up.GetType(), "GetLevel", new[] { typeof(string) })
                        .Invoke(up, new object[] { steamId })
                    : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static bool SetModUpgrade(string steamId, string name, string key, int level, out string message)
        {
            // Unlike the reads, this is not wrapped in try, so a failure in SetLevel reaches the
            // caller.
            object up = ModUpgrade(key);
            if (up == null)
            {
                message = L.NF("The host's game has no upgrade {0}.", key);
                return false;
            }

            // REPOLib's own SetLevel writes the per-player count.
            AccessTools.Method(up.GetType(), "SetLevel", new[] { typeof(string), typeof(int) })
                .Invoke(up, new object[] { steamId, level });

            message = L.NF("{0}: {1} set to {2}.", name, key, level);
            return true;
        }
    }
}
