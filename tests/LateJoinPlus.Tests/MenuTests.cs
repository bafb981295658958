using System;
using System.IO;
using System.Linq;
using System.Reflection;
using LateJoinPlus.Core;
using LateJoinPlus.Moderation;
using LateJoinPlus.Settings;
using MenuLib.StandIn;
using Photon.Pun;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace LateJoinPlus.Tests
{
    // The LJ+ menu (MenuLib): its starts, tabs, player page, settings editor and language.
    public class MenuTests
    {
        internal static string Top => Menus.OpenPages.Count > 0 ? Menus.OpenPages[Menus.OpenPages.Count - 1].headerTMP.text : null;

        internal static bool Shows(string text) =>
            Menus.OpenPages.Any(page => Menus.Elements(page).Any(e => e.Text.Contains(text)));

        // Presses an element and runs the frames that deferred menu work needs.
        internal static void Press(string text)
        {
            Assert.True(Menus.Press(text), "nothing to press: " + text);
            World.Frames(0.2f);
        }

        internal static void CloseMenu()
        {
            SettingsMenu.CloseForTest();
            MenuLib.MenuAPI.CloseAllPagesAddedOnTop();
            Assert.Empty(Menus.OpenPages);
        }

        [Fact]
        public void LobbyTitleButtonAndMenuKeyOpenTheLjMenuWithEveryTab()
        {
            World.InLobby();
            var log = World.LogFrom();
            try
            {
                // MenuLib adds its button once the lobby page has started.
                Assert.True(World.Until(() => Menus.Press("LJ+"), 2), "no LJ+ button in the lobby");
                World.Frames(0.2f);
                Assert.Equal("Overview", Top);
                Assert.Equal("LateJoinPlus", Menus.OpenPages[0].headerTMP.text);
                Assert.True(Shows("HOST  open"));
                // Pressed in an order where no page on top shows the next tab's word.
                foreach (var (press, tab) in new[] { ("Players  ", "Players"), ("Moderators  ", "Moderators"), ("Calls", "Calls"),
                             ("History", "History"), ("Block List", "Block List"), ("Settings", "Settings"), ("Overview", "Overview") })
                {
                    Press(press);
                    Assert.Equal(tab, Top);
                    Assert.Contains(log(), l => l == "[LateJoinPlus] [Menu] LATE JOIN menu: " + tab + " (as host).");
                }
                // The call button carries the mic icon and leads to Calls.
                Assert.NotNull(Menus.OpenPages[0].transform.Find("Button - LJ+ call")?.Find("LJ+ Mic"));
                Press("   ");
                Assert.Equal("Calls", Top);
                Press("Close");
                Assert.Empty(Menus.OpenPages);

                // The menu key opens it, and closes it again.
                Keys.Press(KeyCode.F6);
                Assert.True(World.Until(() => Top == "Overview", 2), "F6 did not open the menu");
                Keys.Press(KeyCode.F6);
                Assert.True(World.Until(() => Menus.OpenPages.Count == 0, 2), "F6 did not close the menu");
            }
            finally { CloseMenu(); }
        }

        [Fact]
        public void InALevelTheMenuKeyOpensOverThePauseMenuAndThePauseTitleHasLjPlus()
        {
            World.InLevel();
            var menu = MenuManager.instance;
            try
            {
                Keys.Press(KeyCode.F6);
                Assert.True(World.Until(() => Top == "Overview", 3), "F6 did not open the menu in a level");
                var pause = menu.menuPages.First(p => p.menuPageIndex == MenuPageIndex.Pause).menuPage;
                Assert.True(pause.activeInHierarchy && pause.transform.localScale == Vector3.one, "the pause page is not shown under the menu");
                // Closing with the key resumes play: the pause page it opened goes too.
                Keys.Press(KeyCode.F6);
                Assert.True(World.Until(() => Menus.OpenPages.Count == 0 && !pause.activeInHierarchy, 2), "F6 left a menu open");

                // Escape pauses, and the pause page has the LJ+ button MenuLib put there.
                Keys.Press(KeyCode.Escape);
                World.Frames(0.2f);
                Press("LJ+");
                Assert.Equal("Overview", Top);
            }
            finally
            {
                CloseMenu();
                menu.PageCloseAll();
            }
        }

        [Fact]
        public void MainMenuLateJoinButtonOpensTheMenuOutsideARoom()
        {
            using var lia = new Player("Lia", 76561190000000801);
            Assert.True(lia.WaitFor("LateJoinPlus 1.2.2 loaded", 30));
            // The button is added once the main menu page has started.
            for (int i = 0; i < 20 && !lia.Lines.Contains("pressed LATE JOIN"); i++)
            {
                lia.Send("press LATE JOIN");
                lia.WaitFor("pressed LATE JOIN", 1);
            }
            lia.Send("menu");
            Assert.True(lia.WaitFor("[Menu] LATE JOIN menu: Overview.", 10), string.Join("\n", lia.Lines.TakeLast(20)));
            // Outside a room: the version as status and the tabs for your own lists.
            Assert.True(lia.WaitFor("  [v1.2.2]", 5));
            Assert.Contains("  [Block List]", lia.Lines);
            Assert.Contains("  [Settings]", lia.Lines);
        }

        [Fact]
        public void AnExamplePlayerPressesTheLobbysOwnButtonsAndHoldsShiftToStartAtOnce()
        {
            using var lou = new Player("Lou", 76561190000000803);
            foreach (string step in new[] { "host lou", "wait 5", "press LJ+", "press Players", "wait 0.5", "press Close", "press Invite", "menu",
                         "hold LeftShift", "press Start", "release LeftShift" })
                lou.Send(step);
            Assert.True(lou.WaitFor("Run started at once (Shift-click).", 30), string.Join("\n", lou.Lines.TakeLast(20)));
            // "Players" is the tab's own word, also found in the Overview's "Max Players" above it.
            Assert.Contains(lou.Lines, l => l.EndsWith("LATE JOIN menu: Players (as host)."));
            Assert.Contains(lou.Lines, l => l.StartsWith("  Steam overlay: invite:"));
        }

        [Fact]
        public void HostKicksFromThePauseListWhereNamesShowTheirTags()
        {
            World.InLevel();
            using var max = new Player("Max", 76561190000000804);
            max.Join();
            Assert.True(World.Logged("Late joiner Max finished loading", 30));
            // Max's own pause list shows the host with the host's tag.
            foreach (string step in new[] { "key Escape", "wait 1", "menu" }) max.Send(step);
            Assert.True(max.WaitFor("  row 'Tess", 10), string.Join("\n", max.Lines.TakeLast(20)));
            Assert.Contains(max.Lines, l => l.StartsWith("  row 'Tess") && l.Contains("HOST"));
            try
            {
                Keys.Press(KeyCode.Escape);
                World.Frames(0.2f);
                Press("Kick Max");
                Press("Kick");
                Press("YES");
                Assert.True(World.Until(() => PhotonNetwork.PlayerListOthers.All(p => p.NickName != "Max"), 10), "Max is still here");
            }
            finally
            {
                CloseMenu();
                MenuManager.instance.PageCloseAll();
            }
        }

        [Fact]
        public void PlayerPageMutesMakesModeratorAndBansForGood()
        {
            World.InLevel();
            const ulong mia = 76561190000000802;
            string id = mia.ToString();
            // Mia muted the host in an earlier game; that mute holds as soon as she joins.
            string miaFolder = Path.Combine(World.Root, "players", "Mia", "user", "LateJoinPlus", "Shared");
            Directory.CreateDirectory(miaFolder);
            File.WriteAllText(Path.Combine(miaFolder, "muted.txt"), World.Steam + "\tTess\n");
            using var player = new Player("Mia", mia);
            try
            {
                player.Join();
                Assert.True(World.Logged("Late joiner Mia finished loading", 30));
                int actor = PhotonNetwork.PlayerListOthers.First(p => p.NickName == "Mia").ActorNumber;
                Assert.True(World.Until(() => Hub.SpeaksModeration(actor) && CallVoice.ChatOf(actor) != null, 15), "Mia's LJ+ never answered");

                Keys.Press(KeyCode.F6);
                Assert.True(World.Until(() => Top == "Overview", 2));
                Press("Players  ");
                Press("Mia");
                Assert.Equal("Mia", Top);

                Press("Mute for me");
                Assert.True(CallVoice.IsMuted(actor));
                Assert.Contains(id, File.ReadAllText(Path.Combine(Store.Folder, "muted.txt")));
                Assert.True(Shows("Unmute for me"));

                Press("Make moderator");
                Press("YES");
                Assert.True(Hub.IsModerator(actor));
                Assert.True(player.WaitFor("We're a moderator here", 10));
                // As a moderator she sees the host's row, muted by her saved list.
                Assert.True(World.Until(() => Top == "Players", 2));
                player.Send("key F6");
                player.Send("wait 0.5");
                player.Send("menu");
                Assert.True(player.WaitFor("MUTED", 10), string.Join("\n", player.Lines.TakeLast(20)));
                Assert.Contains(player.Lines, l => l.Contains("Tess") && l.Contains("HOST") && l.Contains("MUTED"));

                // "For good" is the last ban length: Block List for good (0 hours), and out now.
                Press("Mia");
                for (int i = 0; i < 4; i++) Press("Ban length");
                Assert.True(Shows("Ban length: For good"));
                Press("Ban (for good)");
                Assert.Equal("Ban Mia for good?", Top);
                Press("YES");
                Assert.True(World.Until(() => PhotonNetwork.PlayerListOthers.All(p => p.NickName != "Mia"), 10), "Mia is still here");
                Assert.True(Guard.Guard.OnBlockList(id));
                // The Block List shows her for good; a click there lets her back.
                Press("Block List");
                Assert.True(Shows(id + "  for good"));
                Press(id);
                Assert.Equal("Unblock Mia?", Top);
                Press("YES");
                Assert.False(Guard.Guard.OnBlockList(id));
            }
            finally
            {
                CloseMenu();
                MenuManager.instance.PageCloseAll();
                Hub.Unblock(id);
                Hub.Revoke(Grants.ForSteam(id));
                if (MuteList.Muted(id, "Mia")) MuteList.ToggleMute(null, id, "Mia");
                MuteList.SaveIfChanged();
                // The chosen ban length lasts the whole game; the next player page starts at "This lobby" again.
                typeof(SettingsMenu).GetField("_banChoice", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "This lobby");
            }
        }

        [Fact]
        public void SettingsPageEditsEntriesSavesThemAndSwitchesLanguage()
        {
            World.InLobby();
            string cfg = Path.Combine(World.Root, "BepInEx", "config", Plugin.Guid + ".cfg");
            Keys.Press(KeyCode.F6);
            Assert.True(World.Until(() => Top == "Overview", 2));
            try
            {
                Press("Settings");
                Assert.Equal("Settings", Top);
                // Every entry but the relay address, and where the private files are.
                Assert.False(Shows("Relay"));
                Assert.True(Shows(Store.Folder));

                Press("Debug Logging: OFF");
                Assert.True(ModConfig.DebugLogging.Value);
                Assert.Contains("DebugLogging = true", File.ReadAllText(cfg));
                Press("Join Spawn: Truck");
                Assert.Equal(ModConfig.SpawnLocation.Host, ModConfig.JoinSpawn.Value);
                Assert.Contains("JoinSpawn = Host", File.ReadAllText(cfg));

                // A new language reopens the tab in it.
                Press("Language: Same as the game");
                Assert.Equal("en", L.Setting.Value);
                Assert.Contains("Language = en", File.ReadAllText(cfg));
                Assert.True(World.Until(() => Top == "Settings" && Shows("Language: English"), 2));
            }
            finally
            {
                ModConfig.DebugLogging.Value = false;
                ModConfig.JoinSpawn.Value = ModConfig.SpawnLocation.Truck;
                L.Setting.Value = "auto";
                CloseMenu();
            }
        }

        [Fact]
        public void ChineseLanguageDrawsPanelsInAChineseFont()
        {
            World.Hosting();
            // No font file here can become a TextMesh Pro fallback (the stand-in has no rasteriser),
            // and the start-up says so.
            Assert.Contains(World.Log, l => l.Contains("Chinese text: couldn't make a menu font"));
            try
            {
                foreach (var (code, font) in new[] { ("zh-CN", "Microsoft YaHei UI"), ("zh-TW", "Microsoft JhengHei UI") })
                {
                    L.Setting.Value = code;
                    Assert.True(CjkFont.InUse);
                    Assert.Equal(font, Ui.GameFont.fontNames[0]);
                }
                L.Setting.Value = "en";
                Assert.False(CjkFont.InUse);
                Assert.Null(CjkFont.Font);
            }
            finally { L.Setting.Value = "auto"; }
        }
    }
}
