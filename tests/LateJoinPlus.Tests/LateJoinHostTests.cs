using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using LateJoinPlus.Core;
using LateJoinPlus.Lobby;
using MenuLib.StandIn;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using static LateJoinPlus.Tests.ModerationTests;

namespace LateJoinPlus.Tests
{
    /// <summary>Late join, host side (jobs J9-J21): what the host does so players can join a run under way.</summary>
    public class LateJoinHostTests
    {
        /// <summary>The Steam lobby's flags, kept inside the Steam stand-in's lobby handle.</summary>
        private static (bool Joinable, bool Private) SteamLobby()
        {
            object state = typeof(Steamworks.Data.Lobby).GetField("State", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(SteamLobbyManager.instance.currentLobby);
            bool Flag(string name) => (bool)state.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(state);
            return (Flag("Joinable"), Flag("Private"));
        }

        /// <summary>Walks the host's character through the first rooms of the level, which uncovers them on its map, and back to the truck.</summary>
        private static void ExploreRooms(int count)
        {
            for (int room = 1; room <= count; room++)
            {
                StandIn.Game.Walk(room);
                World.Frames(0.1f);
            }
            StandIn.Game.Walk(0);
        }

        /// <summary>Ends the level, so the next test gets a fresh one, and waits until the shop after it has loaded.</summary>
        private static void EndLevel()
        {
            StandIn.Game.NextLevel();
            World.Until(() => SemiFunc.RunIsShop() && LevelGenerator.Instance.Generated, 20);
        }

        private static int ExploredRooms() => LevelGenerator.Instance.GetComponentsInChildren<RoomVolume>().Count(r => r.Explored);

        /// <summary>The other player's own status line.</summary>
        private static string Status(Player player)
        {
            int from = player.Lines.Length;
            player.Send("status");
            Assert.True(World.Until(() => player.Lines.Skip(from).Any(l => l.Contains("master Tess")), 5));
            return player.Lines.Skip(from).Last(l => l.Contains("master Tess"));
        }

        /// <summary>The instantiation ids of the spawns the relay keeps in the room's cache for later joiners.</summary>
        private static int[] CachedSpawns()
        {
            const BindingFlags Inner = BindingFlags.Instance | BindingFlags.NonPublic;
            object Get(object o, string name) => o.GetType().GetField(name, Inner).GetValue(o);
            lock (Get(World.Relay, "_gate"))
            {
                object game = ((IDictionary)Get(World.Relay, "_games"))[World.Room];
                return ((IEnumerable)Get(game, "Cache")).Cast<object>()
                    .Where(c => (byte)Get(c, "Code") == 202 && Get(c, "Content") is Hashtable spawn && spawn[(byte)7] is int)
                    .Select(c => (int)((Hashtable)Get(c, "Content"))[(byte)7]).ToArray();
            }
        }

        [Fact]
        public void J9_TheLobbyStaysJoinableDuringALevel()
        {
            World.InLevel();
            var room = PhotonNetwork.CurrentRoom;
            // The game shuts the lobby as a level gets under way; the plug-in refuses that lock.
            SteamManager.instance.LockLobby();
            World.Frames(0.2f);
            Assert.True(room.IsOpen && room.IsVisible, "the game's lock went through");
            Assert.True(SteamLobby().Joinable, "the Steam lobby was locked");

            // A joiner loads the scene the room names, so a wrong one is put right.
            var log = World.LogFrom();
            room.SetCustomProperties(new Hashtable { ["curScn"] = "Arena" });
            Assert.True(World.Until(() => log().Any(l => l.Contains("Room scene property was 'Arena'")), 3), "the scene property was not corrected");
            Assert.Equal(SceneManager.GetActiveScene().name, room.CustomProperties["curScn"]);

            // With joining in levels switched off the room closes, and opens again when it is back on.
            ModConfig.JoinInLevel.Value = false;
            try
            {
                Assert.True(World.Until(() => !room.IsOpen, 3), "the room stayed open with Late Join > Level off");
                Assert.False(SteamLobby().Joinable);
            }
            finally { ModConfig.JoinInLevel.Value = true; }
            Assert.True(World.Until(() => room.IsOpen && SteamLobby().Joinable, 3), "the room did not reopen");
        }

        [Fact]
        public void J10_WhoCanJoinAndTheLockdownAfterAnAttack()
        {
            World.InLevel();
            var room = PhotonNetwork.CurrentRoom;
            try
            {
                HostMenu("Who Can Join");   // Everyone -> Friends only
                Assert.Equal(Access.Friends, LobbyAccess.Current);
                Assert.True(room.IsOpen && !room.IsVisible, "friends only is open but unlisted");
                HostMenu("Who Can Join");   // -> Invites only
                Assert.Equal(Access.Invites, LobbyAccess.Current);
                Assert.True(World.Until(() => SteamLobby() == (true, true), 6), "invites only keeps the Steam lobby private and joinable");
                HostMenu("Who Can Join");   // -> Nobody
                Assert.Equal(Access.Closed, LobbyAccess.Current);
                Assert.True(!room.IsOpen && !SteamLobby().Joinable, "nobody can still join");
                // The game opening the room again doesn't let anyone in.
                SteamLobbyManager.instance.UnlockLobby(true);
                Assert.True(World.Until(() => !room.IsOpen, 3), "the game reopened a room closed to new players");
                HostMenu("Who Can Join");   // -> Everyone
                Assert.True(room.IsOpen && room.IsVisible, "everyone is open and listed");
                CloseMenu();

                // After an attack the host is offered friends only for a while, and it is undone when the time is up.
                Guard.Lockdown.Offer();
                Guard.Lockdown.LockSeconds = 2f;
                HostMenu("Friends only for 10 minutes");
                Assert.Equal(Access.Friends, LobbyAccess.Current);
                Assert.False(room.IsVisible);
                Assert.True(World.Logged("Lockdown over: Who Can Join is back to what it was.", 5));
                Assert.Equal(Access.Everyone, LobbyAccess.Current);
                Assert.True(World.Until(() => room.IsOpen && room.IsVisible, 3));
            }
            finally
            {
                CloseMenu();
                Guard.Lockdown.LockSeconds = 600f;
                LobbyAccess.Set(Access.Everyone);
            }
        }

        [Fact]
        public void J11_AMidLevelJoinerGetsTheRoundStateAndTheMapUncovered()
        {
            World.InLevel();
            var director = RoundDirector.instance;
            var point = director.extractionPointList[0].GetComponent<ExtractionPoint>();
            ExploreRooms(2);
            int explored = ExploredRooms();
            director.ExtractionPointActivate(point.photonView.ViewID);
            Assert.True(World.Until(() => point.currentState == ExtractionPoint.State.Active, 3));
            try
            {
                // A joiner without the mod: the round's start and the extraction went out before they came.
                using var joiner = new Player("Bexley", 76561190000000211, mod: false);
                joiner.Join();
                Assert.True(World.Logged("Late joiner Bexley finished loading", 30));
                Assert.True(World.Logged($"Uncovered {explored} explored room(s) on Bexley's map.", 15));
                string status = Status(joiner);
                Assert.Contains($"haul goal {director.haulGoal}, extraction Activate/Idle, rooms explored {explored}/", status);
                // Once the host fills the point, the joiner's game follows it to its end.
                StandIn.Game.Finish();
                World.Frames(0.5f);
                Assert.Contains("extraction Passed/Idle", Status(joiner));
            }
            finally { EndLevel(); }
        }

        [Fact]
        public void J12_ALateJoinerAppearsOnSafeFloorBesideTheHost()
        {
            // Those here as a level starts are spawned as part of it, where the level puts them.
            World.InLobby();
            ModConfig.JoinSpawn.Value = ModConfig.SpawnLocation.Host;
            ModConfig.DebugLogging.Value = true;
            var log = World.LogFrom();
            World.InLevel();
            Assert.True(World.Until(() => PlayerAvatar.instance.spawned, 5));
            Assert.DoesNotContain(log(), l => l.Contains("Late joiner placed"));
            var me = PlayerAvatar.instance;
            // The host walks into the middle of an ordinary room, away from the truck.
            Module[] rooms = LevelGenerator.Instance.GetComponentsInChildren<Module>();
            Module room = rooms.First(m => m.type == Module.Type.Normal && !m.GetComponentInChildren<RoomVolume>().Extraction);
            StandIn.Game.Walk(System.Array.IndexOf(rooms, room));
            try
            {
                using var joiner = new Player("Dariela", 76561190000000213, mod: false);
                joiner.Join();
                PlayerAvatar avatar = null;
                Assert.True(World.Until(() => (avatar = GameDirector.instance.PlayerList.FirstOrDefault(a => a != null && a.playerName == "Dariela")) != null && avatar.spawned, 30));
                Assert.True(World.Logged("Late joiner placed at a safe spot next to Player Tess", 2));
                float distance = Vector3.Distance(avatar.transform.position, me.transform.position);
                Assert.InRange(distance, 0.5f, 3.6f);
                Assert.InRange(avatar.transform.position.y - room.transform.position.y, 0f, 0.1f);   // on the floor
                // Spawning an avatar that is already in the level again would take it away from there.
                Vector3 placed = avatar.transform.position;
                avatar.Spawn(Vector3.zero, Quaternion.identity);
                World.Frames(0.3f);
                Assert.Equal(placed, avatar.transform.position);
            }
            finally
            {
                ModConfig.JoinSpawn.Value = ModConfig.SpawnLocation.Truck;
                ModConfig.DebugLogging.Value = false;
                StandIn.Game.Walk(0);
            }
        }

        [Fact]
        public void J13_AModdedJoinerGetsTheExploredRoomsFromTheHost()
        {
            World.InLevel();
            ExploreRooms(3);
            int explored = ExploredRooms();
            ModConfig.DebugLogging.Value = true;
            try
            {
                // The joiner's debug log says what its game applied.
                string config = Path.Combine(World.Root, "players", "Calloway", "BepInEx", "config");
                Directory.CreateDirectory(config);
                File.WriteAllText(Path.Combine(config, Plugin.Guid + ".cfg"), "[Debug]\nDebugLogging = true\n");
                using var joiner = new Player("Calloway", 76561190000000212);
                joiner.Join();
                Assert.True(World.Logged("Map Sync: sent " + explored + " explored room(s) to Calloway.", 30));
                // Map sync and the level snapshot both name the rooms; the joiner's map shows them, without a tour.
                Assert.True(joiner.WaitFor("Map Sync: uncovered " + explored + " of " + explored + " room(s) the host has explored.", 20));
                Assert.True(World.Logged("Late joiner Calloway finished loading", 20));
                Assert.True(World.Logged("Level snapshot to Calloway sent."));
                Assert.True(joiner.WaitFor("Applied the host's level snapshot", 5));
                Assert.Contains("rooms explored " + explored + "/", Status(joiner));
                Assert.DoesNotContain(World.Log, l => l.Contains("on Calloway's map"));
            }
            finally { ModConfig.DebugLogging.Value = false; }
        }

        [Fact]
        public void J14_DestroyedObjectsLeaveTheRoomCacheAndAGhostIsRemoved()
        {
            World.InLevel();
            // Two grenades spawned from the Admin panel in room 1, one of which the host breaks: the game destroys it with a
            // plain destroy on every game, and its spawn must not reach later joiners.
            StandIn.Game.Walk(1);
            int[] Grenades() => Object.FindObjectsOfType<ItemAttributes>().Where(i => i.name == "Item Grenade").Select(i => i.GetComponent<PhotonView>().ViewID).ToArray();
            int[] before = Grenades();
            AdminTests.OpenPanel();
            AdminTests.Click("Spawn");
            AdminTests.Click("Grenade");
            AdminTests.Click("Grenade");
            AdminTests.ClosePanel();
            var grenades = Grenades().Except(before).ToList();
            Assert.Equal(2, grenades.Count);
            Assert.True(World.Until(() => grenades.All(CachedSpawns().Contains), 2), "the spawns were not cached");
            int brokenId = int.Parse(StandIn.Game.Break().Split("view ")[1].TrimEnd(')'));
            int liveId = grenades.Single(id => id != brokenId);
            Assert.True(World.Until(() => PhotonView.Find(brokenId) == null && !CachedSpawns().Contains(brokenId), 2), "the broken item's spawn stayed in the room cache");
            ModConfig.DebugLogging.Value = true;
            try
            {
                using var joiner = new Player("Jolyon", 76561190000000219, mod: false);
                joiner.Join();
                Assert.True(World.Logged("Late joiner Jolyon finished loading", 30));
                // The cached spawn reached the joiner's level: breaking it there breaks it here too, and the host takes it
                // out of the room cache. The broken one never reached the joiner's game.
                joiner.Send("walk 1");
                joiner.Send("break");
                Assert.True(joiner.WaitFor($"broke Item Grenade (view {liveId})", 5));
                Assert.True(World.Logged($"Removed destroyed Item Grenade (view {liveId}) from the room cache.", 5));
                Assert.Null(PhotonView.Find(liveId));
                joiner.Send("break");
                Assert.True(joiner.WaitFor("nothing within reach to break", 5));
                // An item at their feet in room 1 that the host's game then loses: theirs still has it.
                Vector3 feet = LevelGenerator.Instance.GetComponentsInChildren<Module>()[1].transform.position;
                GameObject kept = PhotonNetwork.InstantiateRoomObject("Items/Item Grenade", feet + Vector3.up * 0.5f, Quaternion.identity);
                int keptId = kept.GetComponent<PhotonView>().ViewID;
                World.Frames(0.5f);
                Object.Destroy(kept);
                World.Frames(3.5f);
                var log = World.LogFrom();
                joiner.Send("key Alpha1");
                Assert.True(World.Until(() => log().Any(l => l.Contains($"'Jolyon' still had Item Grenade (view {keptId}), which is gone here; told their game to remove it.")), 5));
                // Told once: their game has removed it, so the next reach goes to another item.
                joiner.Send("key Alpha1");
                World.Frames(1f);
                Assert.Single(log(), l => l.Contains("still had Item Grenade"));
            }
            finally
            {
                ModConfig.DebugLogging.Value = false;
                EndLevel();
            }
        }

        [Fact]
        public void J15_ItemsOfAJoinerWithoutTheModStayInHandOrAreDroppedWhenTheyLeave()
        {
            World.InLevel();
            ItemEquippable gun = LevelGenerator.Instance.GetComponentsInChildren<ItemEquippable>().First(i => i.name == "Item Gun");
            var log = World.LogFrom();
            try
            {
                using (var joiner = new Player("Esperanza", 76561190000000214, mod: false))
                {
                    joiner.Join();
                    Assert.True(World.Logged("Late joiner Esperanza finished loading", 30));
                    // With slots for joiners without the mod off, their game's slot would lose the item.
                    joiner.Send("key Alpha1");
                    Assert.True(World.Until(() => log().Any(l => l.Contains("Esperanza (without LateJoinPlus) tried an inventory slot, but Slots For Joiners Without Mod is off")), 5));
                    Assert.False(gun.IsEquipped());
                    ModConfig.SlotsForJoinersWithoutMod.Value = true;
                    ModConfig.DebugLogging.Value = true;
                    joiner.Send("key Alpha2");
                    Assert.True(World.Until(() => gun.IsEquipped(), 5), "the item did not go into the slot");
                    // With debug logging on, the slot calls are written down for bug reports.
                    Assert.Contains(log(), l => l.Contains("[slots] 'Item Gun' asked for slot"));
                    Assert.Contains(log(), l => l.Contains("Esperanza (joined mid-level without LateJoinPlus) put an item in inventory slot 2."));
                    Assert.Equal("Esperanza", gun.GetOwnerPlayerAvatar().playerName);
                }
                // They left holding it: it is dropped where they last stood.
                Assert.True(World.Until(() => log().Any(l => l.Contains("Dropped 1 item(s) left in the inventory of a player who is no longer here where they last stood.")), 5));
                Assert.False(gun.IsEquipped());
            }
            finally
            {
                ModConfig.SlotsForJoinersWithoutMod.Value = false;
                ModConfig.DebugLogging.Value = false;
            }
        }

        [Fact]
        public void J16_AnExtractionPointThatIsNotReadyIsNotStarted()
        {
            World.InLevel();
            var director = RoundDirector.instance;
            var point = director.extractionPointList[0].GetComponent<ExtractionPoint>();
            var log = World.LogFrom();
            // A point already done would lock every other point if started again.
            point.currentState = ExtractionPoint.State.Complete;
            try
            {
                director.ExtractionPointActivate(point.photonView.ViewID);
                World.Frames(0.3f);
                Assert.False(director.extractionPointActive);
                Assert.Contains(log(), l => l.Contains("Ignored a request to start extraction point " + point.photonView.ViewID) && l.Contains("(prevented)"));
            }
            finally { point.currentState = ExtractionPoint.State.Idle; }
            // An idle one starts as usual.
            director.ExtractionPointActivate(point.photonView.ViewID);
            Assert.True(World.Until(() => director.extractionPointActive && point.currentState == ExtractionPoint.State.Active, 3));
            // While it runs, the game refuses a second one itself, and so does the guard, quietly.
            var other = director.extractionPointList[1].GetComponent<ExtractionPoint>();
            director.ExtractionPointActivate(other.photonView.ViewID);
            World.Frames(0.3f);
            Assert.Equal(point, director.extractionPointCurrent);
            director.photonView.RPC("ExtractionPointsUnlockRPC", RpcTarget.All);
            point.photonView.RPC("StateSetRPC", RpcTarget.All, ExtractionPoint.State.Idle);
            World.Frames(0.3f);
        }

        [Fact]
        public void J17_APlayerStillLoadingDoesNotHoldUpTheLevelChange()
        {
            World.InLevel();
            using var joiner = new Player("Florin", 76561190000000215, mod: false);
            joiner.Join();
            // Their character is here but they are still being caught up when the level ends.
            Assert.True(World.Until(() => GameDirector.instance.PlayerList.Any(a => a != null && a.playerName == "Florin"), 30));
            Assert.DoesNotContain(World.Log, l => l.Contains("Late joiner Florin finished loading"));
            StandIn.Game.NextLevel();
            Assert.False(PhotonNetwork.CurrentRoom.IsOpen, "joins must wait while the level changes");
            Assert.True(World.Logged("Not waiting for Florin at the end of the level: they are still on the loading screen.", 3));
            Assert.True(World.Until(() => SemiFunc.RunIsShop() && LevelGenerator.Instance.Generated, 15), "the shop did not load");
            Assert.Contains("Shop", Status(joiner));
        }

        [Fact]
        public void J18_TheHostHealsAJoinerWhoseGameMissedTheTruckHeal()
        {
            World.InLevel();
            try
            {
                // The host fills the level's extraction points one after the other; after the last, the truck's heal
                // opens and the host's own game heals the host, who stands in the truck.
                foreach (GameObject _ in RoundDirector.instance.extractionPointList)
                {
                    StandIn.Game.Finish();
                    World.Frames(0.3f);
                }
                Assert.True(World.Until(() => TruckHealer.instance.currentState == TruckHealer.State.Heal && PlayerAvatar.instance.finalHeal, 3));
                // A joiner arriving in the truck now never hears that the heal opened.
                using var joiner = new Player("Gaspard", 76561190000000216, mod: false);
                joiner.Join();
                Assert.True(World.Logged("[Truck heal] Gaspard stood in the truck 6 s after its heal opened, but their game didn't heal them; healed them from here (+50).", 30));
            }
            finally { EndLevel(); }
        }

        [Fact]
        public void J19_AReviveIsRefusedUntilTheDeathHeadHasDropped()
        {
            World.InLevel();
            var me = PlayerAvatar.instance;
            var log = World.LogFrom();
            me.Revive(false);
            Assert.True(World.Until(() => log().Any(l => l.Contains("[Revive guard] Refused a revive for Tess: they aren't dead")), 2));
            // Sent straight as the revive's network call, as another mod might.
            me.photonView.RPC("ReviveRPC", RpcTarget.All, false);
            Assert.True(World.Until(() => log().Any(l => l.Contains("[Revive guard] Refused a sent revive for Tess")), 2));
            me.PlayerDeath(-1);
            Assert.True(World.Until(() => me.deadSet, 2));
            me.Revive(false);
            World.Frames(0.2f);
            Assert.True(me.deadSet, "revived before the head dropped");
            Assert.True(World.Until(() => log().Any(l => l.Contains("their death head hasn't dropped yet")), 2));
            Assert.True(World.Until(() => me.playerDeathHead.triggered, 5), "the death head never dropped");
            me.Revive(false);
            Assert.True(World.Until(() => !me.deadSet, 2), "not revived once the head had dropped");
        }

        [Fact]
        public void J20_TheHostWaitsForAJoinersSteamIdBeforeSettingUpTheirTumble()
        {
            World.InLevel();
            using var joiner = new Player("Hollis", 76561190000000217, mod: false);
            joiner.Join();
            PlayerAvatar avatar = null;
            Assert.True(World.Until(() => (avatar = GameDirector.instance.PlayerList.FirstOrDefault(a => a != null && a.playerName == "Hollis")) != null, 30));
            // Their character's tumble is set up before its Steam ID is filled in, unless the host waits for it.
            Assert.True(World.Logged("s for Hollis's Steam ID before setting up their tumble", 5));
            Assert.True(avatar.tumble.setupDone, "their tumble was set up without a Steam ID");
        }

        [Fact]
        public void J21_MaxPlayersSetsTheRoomLimitAndSaysWhenTheLobbyIsFull()
        {
            World.Hosting();
            var room = PhotonNetwork.CurrentRoom;
            // The game's own limit of 6 is raised to the setting.
            Assert.Equal(ModConfig.MaxPlayers.Value, room.MaxPlayers);
            var log = World.LogFrom();
            GameManager.instance.SetMaxPlayers(4);
            Assert.Equal(ModConfig.MaxPlayers.Value, room.MaxPlayers);
            int before = ModConfig.MaxPlayers.Value;
            try
            {
                ModConfig.MaxPlayers.Value = 2;
                Assert.True(World.Until(() => room.MaxPlayers == 2, 3), "the room limit did not follow the setting");
                using var joiner = new Player("Ingram", 76561190000000218, mod: false);
                joiner.Join();
                Assert.True(World.Until(() => log().Any(l => l.Contains("Your lobby is full: 2 players, and LJ+ menu > Max Players is 2.")), 5));
            }
            finally { ModConfig.MaxPlayers.Value = before; }
            Assert.True(World.Until(() => room.MaxPlayers == before, 3));
        }
    }
}
