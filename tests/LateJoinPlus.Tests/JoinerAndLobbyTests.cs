using System;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Join;
using LateJoinPlus.Moderation;
using LateJoinPlus.Patches.Late;
using MenuLib.StandIn;
using Photon.Pun;
using Steamworks.StandIn;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace LateJoinPlus.Tests
{
    public class JoinerAndLobbyTests
    {
        /// <summary>
        /// Looks players up by their Photon nickname among the other players in the room.
        /// </summary>
        private static Photon.Realtime.Player Other(string name) => PhotonNetwork.PlayerListOthers.FirstOrDefault(p => p.NickName == name);

        /// <summary>
        /// Unlike the Admin tests, this matches on the avatar's Photon owner nickname, which is set
        /// before the in-game name.
        /// </summary>
        private static PlayerAvatar AvatarOf(string name) =>
            GameDirector.instance.PlayerList.FirstOrDefault(a => a != null && a.photonView.Owner?.NickName == name);

        /// <summary>
        /// Polls until any host log line written since the marker contains the text, or until time
        /// runs out.
        /// </summary>
        private static bool Has(Func<string[]> log, string text, float seconds) => World.Until(() => log().Any(l => l.Contains(text)), seconds);

        [Fact]
        public void J22_HandshakeTellsHostAndJoinerBothRunTheMod()
        {
            World.InLobby();
            var log = World.LogFrom();
            // The host is on another game version than the joiner: both are warned.
            string version = BuildManager.instance.version.title;
            // The host pretends to run another game version, so both the host and the joiner must
            // report the mismatch.
            BuildManager.instance.version.title = "v9.9";
            try
            {
                using var cal = new Player("Cal", 76561190000000301);
                cal.Join();
                Assert.True(Has(log, "Cal is running a compatible late-join mod (LJ+ " + Plugin.Version + ").", 10));
                Assert.True(cal.WaitFor("The host is running a compatible late-join mod (LJ+ " + Plugin.Version + "), late join on", 10));
                // The host names the joiner's real version and then its own faked one. The
                // joiner's line below mirrors it.
                Assert.True(Has(log, "Cal is on game version " + version + " (yours: v9.9).", 1));
                Assert.True(cal.WaitFor("Tess is on game version v9.9 (yours: " + version + ").", 1));
                int actor = Other("Cal").ActorNumber;
                Assert.True(Handshake.HasMod(actor));
                // The joiner's tags list the mod tag with their game version, separated by two
                // spaces.
                Assert.Contains("LJ+  " + version, PlayerInfo.Tags(actor));
            }
            finally { BuildManager.instance.version.title = version; }
        }

        [Fact]
        public void J23_MidLevelJoinerSkipsTheIntroAndIsToldOfRoomsItNeverGot()
        {
            World.InLevel();
            using var cid = new Player("Cid", 76561190000000302);
            cid.Join();
            // Joining mid-level must skip the level intro on the joiner's side.
            Assert.True(cid.WaitFor("Joined mid-level: skipped the level intro.", 30));
            Assert.True(cid.WaitFor("Host room connections received:", 20));
            // The host must also see the joiner's level animation as completed.
            Assert.True(World.Until(() => AvatarOf("Cid") != null && AvatarOf("Cid").levelAnimationCompleted, 10));
            cid.Send("status");
            Assert.True(cid.WaitFor("(Main), room 'tests'", 5));

            // The host sets up a room the joiner never got.
            var ghost = new GameObject("Module Ghost");
            // The object exists only on the host. The room-connection RPC goes to the others, and
            // the object is destroyed right after.
            ghost.AddComponent<PhotonView>().ViewID = 990;
            ghost.AddComponent<Module>().photonView.RPC("ModuleConnectionSetRPC", RpcTarget.Others, true, false, false, false, false);
            Object.Destroy(ghost);
            // The joiner counts the room it never received, here 1.
            Assert.True(cid.WaitFor("The host's late-join mod didn't send 1 of this level's rooms", 10));
        }

        [Fact]
        public void J24_EnemiesSeeAMidLevelJoinerAndHostQuirksDontThrowForThem()
        {
            World.InLevel();
            // Dee writes debug lines, where the swallowed faults are noted.
            string config = Path.Combine(World.Root, "players", "Dee", "BepInEx", "config");
            Directory.CreateDirectory(config);
            // The config file is written before Dee's game starts, so debug logging is on from
            // launch.
            File.WriteAllText(Path.Combine(config, "brineno.repo.latejoinplus.cfg"), "[Debug]\nDebugLogging = true\n");
            using var dee = new Player("Dee", 76561190000000303);
            dee.Join();
            Assert.True(World.Logged("Late joiner Dee finished loading", 30));
            int view = AvatarOf("Dee").photonView.ViewID;
            // Both enemy sight lists must contain the late joiner's view, so enemies can see and
            // track them.
            Assert.Contains(view, Object.FindObjectsOfType<EnemyVision>(true).Single().players);
            Assert.Contains(view, Object.FindObjectsOfType<EnemyOnScreen>(true).Single().players);

            // The host moves the truck screen on to a line Dee never got.
            Object.FindObjectOfType<TruckScreenText>().photonView.RPC("NextLineRPC", RpcTarget.Others);
            Assert.True(dee.WaitFor("Skipped a truck screen line the host sent", 10));
            // The skipped line must not surface as an out-of-range exception in the joiner's
            // output.
            Assert.DoesNotContain(dee.Lines, l => l.Contains("ArgumentOutOfRangeException"));
        }

        [Fact]
        public void J25_ServerNameIsTaggedRememberedAndOurLobbiesListFirst()
        {
            World.Hosting();
            var room = PhotonNetwork.CurrentRoom;
            var log = World.LogFrom();
            // A listed server: the game names it in the room's server_name.
            room.SetCustomProperties(new Hashtable { ["server_name"] = "Tess den" });
            try
            {
                // The mod must add its tag to the server name and log who changed it.
                Assert.True(World.Until(() => room.CustomProperties["server_name"] as string == "[LateJoinPlus] Tess den", 10));
                Assert.True(Has(log, "Server name changed: 'Tess den' -> '[LateJoinPlus] Tess den' (set on this game by RoomNamePrefix.Ask", 5));
            }
            finally { room.SetCustomProperties(new Hashtable { ["server_name"] = null }); }

            // Hosting a public server: the name is tagged for the list and remembered for the next Create Server pop-up.
            using var bob = new Player("Bob", 76561190000000308, mod: false);
            using var wren = new Player("Wren", 76561190000000309);
            using var vera = new Player("Vera", 76561190000000311);
            bob.Send("public Bob's room");
            wren.Send("public Wren den");
            Assert.True(bob.WaitFor("Joined room 'Bob's room'", 30));
            Assert.True(wren.WaitFor("Joined room '[LateJoinPlus] Wren den'", 30));
            wren.Send("create");
            // The Create Server pop-up must remember the name without the tag.
            Assert.True(wren.WaitFor("Pop-up 'Create Server' opened with 'Wren den'.", 5));

            // The server browser, opened from the main menu: tagged lobbies first, their tag in gold.
            vera.Send("wait 1");
            vera.Send("servers");
            // Mod lobbies are listed first, with the tag coloured gold. On failure, the last 20
            // lines of output are shown.
            Assert.True(vera.WaitFor("Server list: <color=#ffd84a>[LateJoinPlus]</color> Wren den | Bob's room", 30), string.Join("\n", vera.Lines.TakeLast(20)));
        }

        [Fact]
        public void J26_HostKeepsEveryoneInItsSteamLobbyAndRebuildsALostOne()
        {
            World.InLobby();
            using var eve = new Player("Eve", 76561190000000304);
            eve.Join();
            // True once the joiner's Steam ID is among the members of the host's current Steam
            // lobby.
            Func<bool> eveInLobby = () => SteamLobbyManager.instance.currentLobby.Members.Any(m => m.Id.Value == eve.Steam);
            Assert.True(World.Until(eveInLobby, 20), "Eve never got the Steam lobby");

            // The host's game ends up in someone else's lobby: after a grace a new one is made and sent round.
            var log = World.LogFrom();
            ulong old = SteamLobbyManager.instance.currentLobby.Id.Value;
            // Swaps in a lobby owned by another account, as if the host's game had moved into
            // someone else's lobby.
            SteamLobbyManager.instance.currentLobby = Steam.JoinLobby(109775240000999901, 76561190000000399);
            Assert.True(Has(log, "Making a new Steam lobby so everyone can invite friends: your game lost its Steam lobby.", 20));
            Assert.True(Has(log, "sent it to 1 player(s).", 5));
            // The new lobby must belong to the host and differ from the old one, and the joiner
            // must then follow it.
            Assert.True(SteamLobbyManager.instance.currentLobby.IsOwnedBy(Steamworks.SteamClient.SteamId));
            Assert.NotEqual(old, SteamLobbyManager.instance.currentLobby.Id.Value);
            Assert.True(World.Until(eveInLobby, 10), "Eve didn't follow the new Steam lobby");
        }

        [Fact]
        public void J27_InviteButtonOnThePauseMenuAndFriendInviteFromTheMenu()
        {
            World.InLevel();
            Keys.Press(KeyCode.Escape);
            try
            {
                MenuButton invite = null;
                // The button is found by its object name and captured inside the lambda, because
                // its text may not be set yet.
                Assert.True(World.Until(() => (invite = UnityEngine.Object.FindObjectsOfType<MenuButton>().FirstOrDefault(b => b.name == "LateJoinPlus_InviteButton")) != null, 3));
                World.Frames(0.1f);
                Assert.Equal("INVITE", invite.buttonTextString);
                // Reset first, so the assertion below only sees the overlay this press opens.
                Steam.LastOverlay = null;
                Assert.True(Menus.Press("INVITE"));
                // The Steam overlay must open an invite to the host's current lobby.
                Assert.Equal("invite:" + SteamLobbyManager.instance.currentLobby.Id.Value, Steam.LastOverlay);
                // The invite button is built from the Quit button, so pressing it must not also
                // leave the room.
                Assert.True(PhotonNetwork.InRoom, "the copied Quit button left the room");
            }
            finally { MenuManager.instance.PageCloseAll(); }

            // LJ+ menu > Invite a friend: the online friend gets a Steam invite.
            const ulong finn = 76561190000000305;
            Steam.Start(World.Steam, World.Name, new[] { finn });
            Steam.Name(finn, "Finn");
            var log = World.LogFrom();
            try
            {
                Keys.Press(KeyCode.F6);
                Assert.True(World.Until(() => Menus.OpenPages.Count > 0, 3), "the LJ+ menu did not open");
                Assert.True(Menus.Press("Invite a friend"));
                World.Frames(0.2f);
                Assert.True(Menus.Press("Finn"));
                Assert.True(Has(log, "Sent a Steam invite to a friend.", 2));
                Assert.True(World.Until(() => Gui.Screen().Contains("Invite sent to Finn."), 2));
            }
            finally
            {
                // Closes at most five pages, and stops early if no Close button is left.
                for (int i = 0; i < 5 && Menus.OpenPages.Count > 0; i++)
                {
                    if (!Menus.Press("Close")) break;
                    World.Frames(0.2f);
                }
                Steam.Start(World.Steam, World.Name, new ulong[0]);
            }
        }

        [Fact]
        public void J28_LobbyListFitsSevenRowsAndShowsColoursAndTags()
        {
            World.InLobby();
            var names = new[] { "Ivy", "Kai", "Lea", "Max", "Ned", "Oli" };
            // Six joiners, of whom only the first runs the mod. With the host that makes seven
            // rows.
            var players = names.Select((n, i) => new Player(n, 76561190000000310 + (ulong)i, mod: i == 0)).ToList();
            try
            {
                foreach (var p in players) p.Join();
                Func<MenuPlayerListed[]> rows = () => MenuPageLobby.instance.GetComponentsInChildren<MenuPlayerListed>();
                Assert.True(World.Until(() => rows().Length == 7, 30), "no seven rows in the lobby");
                World.Frames(0.2f);
                // The lobby panel's rectangle, which every scaled row must fit inside.
                Rect panel = LobbyPlayerListFitPatch.Panel(rows()[0].transform.parent);
                foreach (var row in rows())
                {
                    Assert.True(LobbyPlayerListFitPatch.TryGetMetrics(row, out var metrics), row.playerName.text + " has no cell");
                    // With seven rows, each is scaled down to between 0.6 and 0.85.
                    Assert.InRange(metrics.Scale, 0.6f, 0.85f);
                    // Each cell must fit inside the panel, with 0.01 of slack for rounding.
                    Assert.True(metrics.Cell.xMin >= panel.xMin - 0.01f && metrics.Cell.xMax <= panel.xMax + 0.01f
                        && metrics.Cell.yMin >= panel.yMin - 0.01f && metrics.Cell.yMax <= panel.yMax + 0.01f, row.playerName.text + " sits outside the panel");
                    // The scale the patch computed must match the row's actual local scale.
                    Assert.Equal(metrics.Scale, row.transform.localScale.x, 3);
                }

                // The host's colour, and the mod user's tag on the pause screen's volume row.
                NameColors.Set(NameColors.HostKey, "Gold");
                try
                {
                    var mine = rows().First(r => r.playerAvatar == PlayerAvatar.instance);
                    // Gold is taken to mean a blue channel below half the red channel.
                    Assert.True(World.Until(() => mine.playerName.color.b < 0.5f * mine.playerName.color.r, 8), "the host's name isn't gold");
                }
                finally { NameColors.Set(NameColors.HostKey, "Default"); }
                MenuManager.instance.PageOpen(MenuPageIndex.Pause, true);
                try
                {
                    var pause = MenuManager.instance.menuPages.First(p => p.menuPageIndex == MenuPageIndex.Pause).menuPage;
                    // The mod user's tag must appear on the volume slider row named after them.
                    Assert.True(World.Until(() => pause.GetComponentsInChildren<MenuSliderPlayerMicGain>()
                        .Any(s => s.menuSlider.elementNameText.text.StartsWith("Ivy") && s.menuSlider.elementNameText.text.Contains("LJ+")), 5), "no LJ+ tag on Ivy's row");
                }
                finally { MenuManager.instance.PageCloseAll(); MenuManager.instance.PageOpen(MenuPageIndex.Lobby); }

                // Back to six rows: the game's own layout again.
                players.Last().Dispose();
                players.RemoveAt(players.Count - 1);
                Assert.True(World.Until(() => rows().Length == 6, 10));
                World.Frames(0.2f);
                foreach (var row in rows())
                {
                    // Six rows get no metrics, and the scale returns to 1.
                    Assert.False(LobbyPlayerListFitPatch.TryGetMetrics(row, out _));
                    Assert.Equal(1f, row.transform.localScale.x, 3);
                }
            }
            finally { foreach (var p in players) p.Dispose(); }
        }

        [Fact]
        public void J29_StatusOverlayShowsTheRoomAndJoinRows()
        {
            // Join rows are for joins mid-run.
            World.InLevel();
            using var gil = new Player("Gil", 76561190000000306);
            gil.Join();
            string screen = "";
            // The last screen text is kept, so a failure shows what was on screen.
            Assert.True(World.Until(() => (screen = Gui.Screen()).Contains("[O] Gil:"), 10), screen);
            // The host plus one joiner, followed by the room's limit.
            Assert.Contains("Players: 2/", screen);
            Assert.Contains("Room: Public - Open", screen);
            Assert.Contains("Name: tests", screen);
            Assert.Contains("LJ+ [F6]", screen);

            // Show Status off: the room lines go, the join rows stay.
            ModConfig.ShowStatus.Value = false;
            try
            {
                World.Frames(0.2f);
                screen = Gui.Screen();
                Assert.DoesNotContain("Players:", screen);
                Assert.Contains("Gil:", screen);
            }
            finally { ModConfig.ShowStatus.Value = true; }
        }

        [Fact]
        public void J30_StartCountsDownForModUsersCanBeCalledOffThenStarts()
        {
            World.InLobby();
            using var hal = new Player("Hal", 76561190000000307);
            hal.Join();
            Assert.True(World.Until(() => AvatarOf("Hal") != null, 20));
            var log = World.LogFrom();
            // NextLevel plays the part of the host pressing Start, which begins a five-second
            // countdown.
            StandIn.Game.NextLevel();
            Assert.True(Has(log, "[Run] Run starts in 5 s (Tess).", 2));
            Assert.True(hal.ScreenShows("RUN STARTS IN", 4));

            // Start again calls it off.
            StandIn.Game.NextLevel();
            Assert.True(Has(log, "[Run] Run start called off by the host.", 2));
            Assert.True(World.Until(() => Gui.Screen().Contains("Run start called off by the host."), 2));
            // Six seconds is longer than the countdown, so staying in the lobby proves it was
            // really cancelled.
            World.Frames(6);
            Assert.True(SemiFunc.RunIsLobbyMenu());

            // A third press starts a fresh countdown, which runs out into the level.
            StandIn.Game.NextLevel();
            Assert.True(World.Until(SemiFunc.RunIsLevel, 15), "the run didn't start after the countdown");
            Assert.True(Has(log, "[Run] Run starting (countdown ended).", 1));
        }
    }
}
