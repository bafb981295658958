using System.Linq;
using LateJoinPlus.Core;
using LateJoinPlus.Moderation;
using Photon.Pun;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace LateJoinPlus.Tests
{
    // Calls, the phone and its apps (jobs J55-J62), driven by keys and clicks as a player would.
    public class CallsAndPhoneTests
    {
        // Each key down for a frame, then a few frames for the phone to act on it.
        private static void Press(params KeyCode[] keys)
        {
            foreach (var key in keys)
            {
                Keys.Press(key);
                World.Frames(0.3f);
            }
        }

        // Keys steer the phone (the mouse setting off): from anywhere on the home screen down to the dock, to its
        // left end, then along to the app.
        private static void OpenDockApp(int slot)
        {
            ModConfig.PhoneUsesMouse.Value = false;
            Press(KeyCode.P, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.LeftArrow, KeyCode.LeftArrow);
            for (int i = 0; i < slot; i++) Press(KeyCode.RightArrow);
            Press(KeyCode.Return);
        }

        // The player joins and answers the host's moderation hello, which calls and texts need; gives its actor.
        private static int Join(Player player)
        {
            player.Join();
            int actor = 0;
            Assert.True(World.Until(() => (actor = PhotonNetwork.PlayerListOthers.FirstOrDefault(p => p.NickName == player.Name)?.ActorNumber ?? 0) != 0
                && Hub.SpeaksModeration(actor), 15));
            return actor;
        }

        private static bool Shows(string text, float seconds = 3f) => World.Until(() => Gui.Screen().Contains(text), seconds);

        // Leaves the world as the tests found it: no call, no phone, settings back.
        private static void PutAway()
        {
            Calls.Leave();
            CallPhone.GoHome();
            CallPhone.Close();
            ModConfig.PhoneUsesMouse.Value = true;
            World.Frames(0.3f);
        }

        [Fact]
        public void J55_HostRingsFromThePhone_PlayerAnswersWithItsKey_VoiceGoesPrivateUntilTheCallEnds()
        {
            World.InLevel();
            using var cal = new Player("Cal", 76561190000000701);
            int calActor = Join(cal);
            var log = World.LogFrom();
            // Our voice on calls, published for the members while we are on one.
            ModConfig.CallMicBoost.Value = 150;
            try
            {
                // The Calls app is first in the dock; the first contact row is Cal's.
                OpenDockApp(0);
                Press(KeyCode.DownArrow, KeyCode.Return);
                Assert.True(cal.WaitFor("Tess is ringing us", 10));
                // Cal's phone comes up on the ring, showing the answer key.
                Assert.True(cal.WaitFor("Call phone opened", 5));
                cal.Send("key Y");
                Assert.True(World.Until(() => log().Any(l => l.Contains("Cal is connected to call #")), 10));
                Assert.True(cal.WaitFor("Voice now private", 5));

                var recorder = PlayerVoiceChat.instance.recorder;
                var groups = CallVoice.GameVoice.Client.Groups;
                Assert.True(Calls.OnCall);
                Assert.Equal(new[] { (byte)Calls.Group }, groups.ToArray());
                Assert.Equal(Calls.Group, recorder.InterestGroup);
                Assert.True(World.Until(() => PhotonNetwork.LocalPlayer.CustomProperties[PlayerVolume.BoostKey] is 150, 3));
                // Cal's voice loses the game's muffling here while we share the call.
                var calVoice = CallVoice.ChatOf(calActor).lowPassLogic;
                Assert.True(World.Until(() => CallVoice.OpenedLowPass.Contains(calVoice) && !calVoice.LowPass, 3));

                // Holding the talk-out key sends on everyone's channel and says so in ljp.out.
                Keys.Hold(KeyCode.CapsLock);
                Assert.True(World.Until(() => recorder.InterestGroup == 0
                    && PhotonNetwork.LocalPlayer.CustomProperties[CallVoice.OutKey] is true, 5));
                Keys.Release(KeyCode.CapsLock);
                Assert.True(World.Until(() => recorder.InterestGroup == Calls.Group
                    && !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(CallVoice.OutKey), 5));

                // The leave key ends a two-person call for both, and voice goes back to everyone.
                Keys.Press(KeyCode.End);
                Assert.True(cal.WaitFor("Off call #", 10));
                Assert.True(World.Until(() => groups.Count == 0 && recorder.InterestGroup == 0 && !CallVoice.OpenedLowPass.Contains(calVoice), 5));
                Assert.False(Calls.OnCall);
                Assert.True(World.Until(() => !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(PlayerVolume.BoostKey), 3));
            }
            finally
            {
                ModConfig.CallMicBoost.Value = 100;
                PutAway();
            }
        }

        [Fact]
        public void J56_APlayersAskRingsTheHostsPrompt_AndTheCallPanelShowsTheCall()
        {
            World.InLobby();
            using var cass = new Player("Cass", 76561190000000702);
            Join(cass);
            // The prompt, not the phone, shows the ring.
            ModConfig.PhoneOnRing.Value = false;
            try
            {
                // The LJ+ menu's Calls page on Cass's side.
                cass.Send("key F6");
                cass.Send("wait 0.5");
                cass.Send("press Calls");
                cass.Send("press Ask Tess");
                Assert.True(Shows("Cass would like a 1-on-1 with you", 10), string.Join("\n", cass.Lines.TakeLast(30)));
                Assert.Contains("Accept", Gui.Screen());
                Assert.Contains("\"Y\"", Gui.Screen());

                Keys.Press(KeyCode.Y);
                Assert.True(World.Until(() => Calls.OnCall, 5));
                Assert.True(Shows("ON A CALL"));
                string panel = Gui.Screen();
                Assert.Contains("\"Cass\"", panel);
                Assert.Contains("hold: everyone", panel);
                Assert.Contains("\"END\"", panel);
                // Cass, already on our call, still counts as someone who could be on one.
                ModerationTests.HostMenu("Calls");
                string page = ModerationTests.MenuText();
                Assert.Contains("bring someone in", page.ToLowerInvariant());
                Assert.DoesNotContain("Nobody to ring", page);
                ModerationTests.CloseMenu();

                Keys.Press(KeyCode.End);
                Assert.True(cass.WaitFor("Off call #", 10));
                Assert.True(World.Until(() => !Gui.Screen().Contains("ON A CALL"), 3));
            }
            finally
            {
                ModConfig.PhoneOnRing.Value = true;
                PutAway();
            }
        }

        [Fact]
        public void J57_PhoneKeyOpensThePhone_InfoTellsWhereAndWhoYouAre()
        {
            World.InLobby();
            try
            {
                Press(KeyCode.P);
                Assert.True(CallPhone.IsOpen);
                Gui.Click("Info");
                Assert.True(Shows("You are"));
                string info = Gui.Screen();
                Assert.Contains("\"Lobby\"", info);
                Assert.Contains($"\"{PhotonNetwork.CurrentRoom.PlayerCount}/{PhotonNetwork.CurrentRoom.MaxPlayers}\"", info);
                Assert.Contains("\"HOST\"", info);
                Press(KeyCode.P);
                Assert.False(CallPhone.IsOpen);
            }
            finally { PutAway(); }
        }

        [Fact]
        public void J58_ATextGoesThroughTheHost_IsReadAndKept()
        {
            World.InLevel();
            using var tex = new Player("Tex", 76561190000000703);
            Join(tex);
            var log = World.LogFrom();
            ModConfig.KeepTexts.Value = true;
            try
            {
                // Messages is second in the dock; Tex is the first "new text" row; Enter again focuses the reply box.
                OpenDockApp(1);
                Press(KeyCode.DownArrow, KeyCode.Return, KeyCode.Return);
                Gui.Type("hi Tex");
                World.Frames(0.3f);
                Press(KeyCode.Return);
                Assert.True(tex.WaitFor("Text from Tess.", 10));
                Assert.True(Shows("Delivered"));
                Assert.Contains(Store.Read("texts.txt"), row => row.Contains("hi Tex") && row[0] == "76561190000000703");

                // Tex opens the thread from the badge on the Messages icon and answers with a quick reply.
                tex.Send("key P");
                tex.Send("wait 0.5");
                tex.Send("click 1");
                tex.Send("wait 0.5");
                tex.Send("click Tess");
                tex.Send("wait 0.5");
                tex.Send("click " + Texts.Quick[0].Substring(0, 5));
                Assert.True(World.Until(() => log().Any(l => l.Contains("Text from Tex.")), 10));
                // Tex read ours when the thread opened.
                Assert.True(Shows("\"Read "));
            }
            finally
            {
                ModConfig.KeepTexts.Value = false;
                PutAway();
            }
        }

        [Fact]
        public void J59_AGameFromTheGameHubPlaysAndCountsTheRound()
        {
            World.InLevel();
            int Plays() => Store.Read("phone-games.txt")?.Where(r => r[0] == "SnakeGame").Select(r => Store.ToInt(r[2])).FirstOrDefault() ?? 0;
            int before = Plays();
            try
            {
                // GameHub is third in the dock, Snake its first game; Enter starts a round.
                OpenDockApp(2);
                Press(KeyCode.Return);
                Assert.True(Shows("Enter to start"));
                Press(KeyCode.Return);
                // Left alone, the snake runs into a wall.
                Assert.True(Shows("GAME OVER", 10));
                Assert.Equal(before + 1, Plays());
            }
            finally { PutAway(); }
        }

        [Fact]
        public void J60_AdminCtrlHealsEveryoneThroughTheHost()
        {
            World.InLevel();
            var health = PlayerAvatar.instance.playerHealth;
            health.health = 40;
            try
            {
                Press(KeyCode.P);
                Gui.Click("Admin Ctrl");
                Assert.True(Shows("HEAL EVERYONE"));
                Gui.Click("HEAL EVERYONE");
                Assert.True(World.Logged("Host healall: done", 5));
                Assert.True(World.Until(() => health.health == health.maxHealth, 5));
            }
            finally { PutAway(); }
        }

        [Fact]
        public void J61_AnotherModsAppOpensFromTheHomeScreen_AndIsHiddenOnceItFaults()
        {
            World.InLobby();
            int count = 0;
            bool fault = false;
            void Draw(Rect r)
            {
                if (fault) throw new System.InvalidOperationException("broken app");
                PhoneApps.Label(new Rect(r.x, r.y, r.width, 26f), "Count " + count, 15f, PhoneApps.Colors.Text);
                if (PhoneApps.Button(new Rect(r.x, r.y + 40f, r.width, 38f), "ADD ONE", PhoneApps.Colors.Green)) count++;
            }
            void Tick()
            {
                if (PhoneApps.Pressed(PhoneButton.Right)) count += 10;
            }
            PhoneApps.Register("grpg.counter", "Counter", r => PhoneApps.Panel(r, PhoneApps.Colors.Green), Draw, Tick);
            try
            {
                Press(KeyCode.P);
                Gui.Click("Counter");
                Assert.True(Shows("Count 0"));
                Assert.True(PhoneApps.IsActive("grpg.counter"));
                Gui.Click("ADD ONE");
                Press(KeyCode.RightArrow);
                Assert.True(Shows("Count 11"));
                PhoneApps.Banner("Tally", "Eleven now");
                Assert.True(Shows("Eleven now"));

                fault = true;
                Assert.True(World.Until(() => CallPhone.Current == CallPhone.Tab.Home, 3));
                Assert.False(Shows("Counter", 0.5f));
            }
            finally
            {
                PhoneApps.Unregister("grpg.counter");
                PutAway();
            }
        }

        [Fact]
        public void J62_VolumeArrowSetsTheGamesMicSettingForThatPlayerAndTheirVoice()
        {
            World.InLevel();
            using var val = new Player("Val", 76561190000000704);
            int actor = Join(val);
            string steam = val.Steam.ToString();
            Assert.True(World.Until(() => CallVoice.ChatOf(actor) != null, 10));
            try
            {
                // The admin panel's Lobby page lists each player with their volume: ">" is one step (25 %) up.
                Press(KeyCode.F8);
                Gui.Click("LOBBY");
                Assert.True(Shows("100%"));
                Gui.Click(">");
                World.Frames(0.3f);
                Assert.Equal(0.625f, GameManager.instance.PlayerMicrophoneSettingGet(steam));
                Assert.Equal(0.625f, CallVoice.ChatOf(actor).voiceGain);
                Assert.Equal("125%", PlayerVolume.Label(steam));
            }
            finally
            {
                if (AdminPanel.IsOpen) Press(KeyCode.F8);
            }
        }
    }
}
