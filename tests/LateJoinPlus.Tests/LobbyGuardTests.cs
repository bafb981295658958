/*
 * Drives the plug-in's lobby protections against a running host and checks their effects. Each
 * test puts the World harness into a state (lobby, hosting or in a level) and adds guests through
 * Player or a raw Cheat client. It then feeds in traffic and checks the log, blocked.txt, the room
 * and what the guest sees. Receive and Rpc push events straight into the local Photon client's
 * OnEvent under any sender actor, while Cheat runs a second LoadBalancingClient for actions only a
 * live room member can take. Settings and static values a test changes are restored in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Moderation;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using UnityEngine;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LateJoinPlus.Tests
{
    // Lobby Guard (J31-J42). Remote attacks that a game can't send are delivered where the plug-in reads them:
    // an event into the Photon client as the relay hands it over, with the attacking player's actor as sender.
    public class LobbyGuardTests : IDisposable
    {
        /// <summary>
        /// Parameter keys Receive fills on every fabricated event: the sender's actor number under
        /// one, the payload under the other.
        /// </summary>
        private const byte SenderKey = 254, ContentKey = 245;

        // Test players' Steam IDs (group 4); whatever a test blocked is let in again afterwards.
        public void Dispose()
        {
            // Id(1) through Id(12) cover every Steam ID this class uses, e.g. Id(1) is
            // 76561190000000401, Flo's. xUnit makes a new instance per test and disposes it, so
            // this runs after each test and no block carries into the next one.
            for (int n = 1; n <= 12; n++) Guard.Guard.Unblock(Id(n));
        }

        /// <summary>
        /// Adds n to a fixed base and renders it in decimal, the form UserId and blocked.txt hold:
        /// Id(6) gives "76561190000000406", the ID Bix joins with.
        /// </summary>
        private static string Id(int n) => (76561190000000400UL + (ulong)n).ToString();

        /// <summary>
        /// Matches the room member whose UserId is the player's Steam ID; First throws if they are
        /// not in the room yet, so call it only after Join.
        /// </summary>
        private static int ActorOf(Player p) => PhotonNetwork.PlayerList.First(x => x.UserId == p.Steam.ToString()).ActorNumber;

        /// <summary>
        /// True once no room member carries the player's Steam ID, polled through World.Until with
        /// a limit of 15.
        /// </summary>
        private static bool Gone(Player p) => World.Until(() => PhotonNetwork.PlayerList.All(x => x.UserId != p.Steam.ToString()), 15);

        /// <summary>
        /// The `a &amp;&amp;` test uses Unity's object truthiness, so destroyed avatars still in
        /// the list are skipped; null if the actor has no avatar.
        /// </summary>
        private static PlayerAvatar AvatarOf(int actor) => GameDirector.instance.PlayerList.FirstOrDefault(a => a && a.photonView.OwnerActorNr == actor);

        private static string Read(string path)
        {
            // FileShare.ReadWrite lets the read succeed while another handle keeps the file open
            // for writing.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(file).ReadToEnd();
        }

        /// <summary>
        /// Read from disk on every access, so each assertion sees what has been written so far.
        /// </summary>
        private static string BlockList => Read(Path.Combine(Store.Folder, "blocked.txt"));

        private static ConfigEntry<T> Setting<T>(string key)
        {
            // Fails the test outright if the Lobby Guard section has no entry of that key and
            // type.
            Assert.True(ModConfig.ReportsConfig.TryGetEntry("Lobby Guard", key, out ConfigEntry<T> entry));
            return entry;
        }

        private static void Receive(int sender, byte code, object content)
        {
            // Going straight into OnEvent, the event skips the relay entirely, so the sender can
            // be any actor number the test likes.
            var ev = new EventData { Code = code };
            ev[SenderKey] = sender;
            // A null content leaves the key out, so handlers see an event with no payload at all,
            // not a null one.
            if (content != null) ev[ContentKey] = content;
            PhotonNetwork.NetworkingClient.OnEvent(ev);
        }

        /// <summary>
        /// Packs an RPC into event 200: view ID under key 0, current server timestamp under 2,
        /// method name under 3, arguments under 4.
        /// </summary>
        private static void Rpc(int sender, int view, string method, params object[] args) =>
            Receive(sender, 200, new Hashtable { [(byte)0] = view, [(byte)2] = PhotonNetwork.ServerTimestamp, [(byte)3] = method, [(byte)4] = args });

        // A modified client on the relay, for what no game sends through the server (a host takeover; joining and never loading).
        private sealed class Cheat : IDisposable
        {
            /// <summary>
            /// A second Photon client with its own player; nothing else services it, so every wait
            /// goes through Pump.
            /// </summary>
            internal readonly LoadBalancingClient Client = new LoadBalancingClient();

            internal Cheat(string name, string steamId, string room = null)
            {
                // Set before connecting, so the name is already in place when the host logs the
                // join, which J35 checks.
                AccessTools.Property(typeof(Photon.Realtime.Player), "NickName").SetValue(Client.LocalPlayer, name);
                // The given Steam ID goes with the connection; J33 later finds that same ID in
                // blocked.txt.
                Call("ConnectToServer", Photon.StandIn.Server.Address, steamId);
                Assert.True(Pump(() => Client.State == ClientState.ConnectedToMasterServer));
                // Tried again while the room is closed for a level change.
                Assert.True(Pump(() =>
                {
                    // A join is sent only from the master-server state, so no second request goes
                    // out while one is pending, and a refused join that lands back there is tried
                    // again on a later poll.
                    if (Client.State == ClientState.ConnectedToMasterServer) Client.OpJoinRoom(new EnterRoomParams { RoomName = room ?? World.Room });
                    return Client.InRoom;
                }));
            }

            /// <summary>
            /// Each poll first services this client's traffic, then tests the condition, so
            /// requests go out and replies come in while waiting.
            /// </summary>
            internal bool Pump(Func<bool> until) => World.Until(() => { Call("Service"); return until(); }, 15);

            /// <summary>
            /// Resolves the method by name on every call and invokes it on Client, so tests can
            /// name any client operation with a plain argument list.
            /// </summary>
            internal void Call(string method, params object[] args) => AccessTools.Method(typeof(LoadBalancingClient), method).Invoke(Client, args);

            public void Dispose()
            {
                // Half a second of frames after disconnecting gives the host time to handle the
                // departure before the next step.
                Client.Disconnect();
                World.Frames(0.5f);
            }
        }

        [Fact]
        public void J31_FirewallDropsAFakeKickBansTheSenderAndWarnsOfAMessageFlood()
        {
            World.InLevel();
            using var p = new Player("Flo", 76561190000000401);
            p.Join();
            int actor = ActorOf(p);
            // The flood starts only after the firewall stops reporting Settling; the test fails
            // with a message if that exceeds the limit of 30.
            Assert.True(World.Until(() => !Guard.Firewall.Settling, 30), "the level never settled");
            // log() is called again at each check, giving the lines written since this point, so
            // earlier lines can't satisfy later checks.
            var log = World.LogFrom();
            // Twice FloodPerSecond payload-less events in one frame, so the count passes the limit
            // whatever its value: with a limit of 50, 100 events.
            for (int i = 0; i < 2 * Guard.Firewall.FloodPerSecond; i++) Receive(actor, 77, null);
            // The warning must name the player and say no block happened because EnforceHeuristics
            // is off, so Flo is still there for the next step.
            Assert.True(World.Until(() => log().Any(l => l.Contains("'Flo'") && l.Contains("is flooding the lobby (") && l.Contains("Not blocked: EnforceHeuristics is off")), 5));

            // "You were kicked" from a guest: dropped (we stay), and they are blocked and banned.
            Receive(actor, 199, null);
            // Still being in the room shows the event was dropped before the game could act on it.
            Assert.True(PhotonNetwork.InRoom);
            Assert.True(World.Until(() => log().Any(l => l.Contains("BLOCKED 'Flo'") && l.Contains("fake \"you were kicked\"")), 3));
            Assert.True(p.WaitFor("Banned by the host", 10));
            Assert.True(Gone(p));
            // The block reaches blocked.txt, not only memory.
            Assert.Contains(Id(1), BlockList);
        }

        [Fact]
        public void J32_RpcFilterDropsCheatMenuHostOnlyAndRepeatedUnknownRpcs()
        {
            World.Hosting();
            using var p = new Player("Rip", 76561190000000402);
            p.Join();
            int actor = ActorOf(p);
            var log = World.LogFrom();
            // A method with the cheat menu's prefix flags the sender as cheating and is never run,
            // so no [PunRPC] line for it appears.
            Rpc(actor, 2, "EmpressHackGodMode");
            // A host-only method from a guest is dropped and counted in the log.
            Rpc(actor, 2, "ReviveRPC", false);
            Rpc(actor, 2, "NoSuchModRPC");
            // Sent twice: the first reaches the game and logs its own error, the second is quietly
            // dropped.
            Rpc(actor, 2, "NoSuchModRPC");
            // Frames pass so the injected events are handled before the log is read.
            World.Frames(0.3f);
            var lines = log();
            Assert.Contains(lines, l => l.Contains("Ignoring EmpressHack cheat-menu messages from 'Rip'"));
            Assert.DoesNotContain(lines, l => l.Contains("[PunRPC] EmpressHack"));
            Assert.True(Guard.CheatRpcFilter.IsCheating(actor));
            Assert.Contains("CHEAT", Guard.PlayerInfo.Tags(actor));
            Assert.Contains(lines, l => l.Contains("Ignored 1 ReviveRPC message(s) from 'Rip'"));
            // The first message for a method nobody here has reaches the game (its own error), the rest are dropped.
            Assert.Single(lines, l => l.Contains("has no [PunRPC] NoSuchModRPC"));
            Assert.Contains(lines, l => l.Contains("Quietly ignoring 'NoSuchModRPC' messages from 'Rip'"));
            // Only what they send is refused; they stay.
            Assert.Contains(PhotonNetwork.PlayerList, x => x.ActorNumber == actor);
        }

        [Fact]
        public void J33_HostTakeoverIsUndoneAndTheTakerBlocked()
        {
            World.InLobby();
            using var cheat = new Cheat("Hax", Id(3));
            // The actor number this client got in the room, which the host's hijack line must
            // name.
            int actor = cheat.Client.LocalPlayer.ActorNumber;
            var log = World.LogFrom();
            // Only asserts the request went out; whether the role moved and came back is read from
            // the host's log next.
            Assert.True(cheat.Client.CurrentRoom.SetMasterClient(cheat.Client.LocalPlayer));
            // Pumping the cheat client sends the request and receives the host's response; on
            // failure the whole log is printed.
            Assert.True(cheat.Pump(() => log().Any(l => l.Contains("The real host has the host role again"))), string.Join("\n", log()));
            Assert.True(PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient);
            // The host is still at the lobby menu, so taking the role back neither reloaded nor
            // left the lobby.
            Assert.True(SemiFunc.RunIsLobbyMenu());
            Assert.Contains(log(), l => l.Contains("BLOCKED 'Hax'") && l.Contains("tried to take over as host"));
            Assert.Contains(log(), l => l.Contains("Host hijack by player #" + actor));
            Assert.Contains(Id(3), BlockList);
        }

        [Fact]
        public void J34_VoiceGuardGivesJunkVoiceDataNoSpeaker()
        {
            World.Hosting();
            // PunVoiceClient's static instance field, read through reflection to reach the voice
            // client and its room.
            var voice = (PunVoiceClient)AccessTools.Field(typeof(PunVoiceClient), "instance").GetValue(null);
            // Speakers are found by GameObject name, "Speaker " plus the voice actor number, so no
            // such object means no playback for that actor.
            bool Speaks(int actor) => UnityEngine.Object.FindObjectsOfType<Photon.Voice.Unity.Speaker>().Any(s => s.name == "Speaker " + actor);
            // A joiner's voice names their character: it is played.
            using var p = new Player("Vic", 76561190000000411, mod: false);
            p.Join();
            int vic = 0;
            // vic is looked up by Steam ID in the voice room, not the game room, since Speaks and
            // IsVoiceBlocked take voice-room actor numbers.
            Assert.True(World.Until(() => (vic = voice.Client.CurrentRoom?.Players.Values.FirstOrDefault(x => x.UserId == p.Steam.ToString())?.ActorNumber ?? 0) != 0
                && Speaks(vic), 20), "the joiner's voice got no speaker");
            // A client in the voice room whose voice carries anything else is not.
            using var cheat = new Cheat("Vox", Id(12), World.Room + "_voice_");
            // Event 202 carrying a byte and a string of 300 emoji, content the voice guard must
            // refuse.
            cheat.Call("OpRaiseEvent", (byte)202, new object[] { (byte)1, string.Concat(Enumerable.Repeat("😀", 300)) }, new RaiseEventOptions());
            Assert.True(cheat.Pump(() => World.Log.Any(l => l.Contains("BLOCKED voice from"))));
            int vox = cheat.Client.LocalPlayer.ActorNumber;
            Assert.True(Guard.Guard.IsVoiceBlocked(vox));
            Assert.False(Speaks(vox));
            // Only the junk sender is blocked; the ordinary joiner's voice stays untouched.
            Assert.False(Guard.Guard.IsVoiceBlocked(vic));
        }

        [Fact]
        public void J35_JoinWatchLogsIdsAndCatchesNameCopiesSuspiciousNamesAndGhosts()
        {
            World.InLevel();
            // Saved so the finally block can restore this static value for later tests.
            int ghostSeconds = Guard.Watch.GhostSeconds;
            // Protects the name under Id(12), so a look-alike joining from any other account is
            // caught.
            Hub.SetProtected(Id(12), "Marigold", true);
            try
            {
                // A look-alike of a protected player's name, from another Steam account.
                using (var copy = new Player("M@rig0ld", 76561190000000404))
                {
                    copy.Join();
                    Assert.True(World.Logged("uses the name of protected player 'Marigold' from a different Steam account", 10));
                    // Unlike the heuristic warnings below, a name copy gets the player removed.
                    Assert.True(Gone(copy));
                }
                // A client that joins and never loads a character, under a name with a link in it.
                Guard.Watch.GhostSeconds = 2;
                using var ghost = new Cheat("Zed discord.gg/x", Id(5));
                int actor = ghost.Client.LocalPlayer.ActorNumber;
                // The join line carries name, actor and Steam ID, tying the later warnings to one
                // account.
                Assert.True(ghost.Pump(() => World.Log.Any(l => l.Contains("Joined: 'Zed discord.gg/x' (player #" + actor + ", Steam " + Id(5)))));
                Assert.True(World.Logged("Suspicious name: 'Zed discord.gg/x'", 2));
                // Only a warning while EnforceHeuristics is off.
                Assert.True(ghost.Pump(() => World.Log.Any(l => l.Contains("has been in the lobby 2+ seconds without a character (invisible in the player list). (Not blocked"))));
                // The ghost is still in the room after the warning.
                Assert.Contains(PhotonNetwork.PlayerList, x => x.ActorNumber == actor);
            }
            finally
            {
                Guard.Watch.GhostSeconds = ghostSeconds;
                Hub.Unprotect(Id(12));
            }
        }

        [Fact]
        public void J36_BlockedSteamIdsMoveToTheBlockListAndAreBannedOnSight()
        {
            World.Hosting();
            var log = World.LogFrom();
            // One 17-digit ID and one too short; writing the entry hands its IDs to the block
            // list.
            Guard.Guard.BlockedSteamIdsEntry.Value = Id(6) + ", 12345";
            // The field is emptied at once, inside the setter's handling, whether each ID was
            // accepted or not.
            Assert.Equal("", Guard.Guard.BlockedSteamIdsEntry.Value);
            Assert.Contains(Id(6), BlockList);
            // 12345 is refused for not having 17 digits, and the log says why.
            Assert.DoesNotContain("12345", BlockList);
            Assert.True(World.Until(() => log().Any(l => l.Contains("Not added to your Block List (a Steam ID is 17 digits): 12345")), 2));
            using var p = new Player("Bix", 76561190000000406);
            p.Join();
            // Bix is banned as they join, without doing anything in the room.
            Assert.True(World.Logged("is on your block list (blocked on entry)", 10));
            Assert.True(p.WaitFor("Banned by the host", 10));
            Assert.True(Gone(p));
        }

        [Fact]
        public void J37_ChatSpamGuardLimitsChatPerSecondShortensLinesTrimsTheScreenAndIgnoresUnknownFaces()
        {
            World.InLevel();
            using var p = new Player("Pat", 76561190000000407);
            p.Join();
            int actor = ActorOf(p);
            // Waits until the avatar exists and carries the guest's name, so the view ID read next
            // belongs to it.
            Assert.True(World.Until(() => AvatarOf(actor)?.playerName == "Pat", 30));
            var avatar = AvatarOf(actor);
            int view = avatar.photonView.ViewID;
            // View 13 holds the truck screen's TruckScreenText in this level.
            var screen = PhotonView.Find(13).GetComponent<TruckScreenText>();
            var log = World.LogFrom();
            // In one frame: five lines of our own, then three of theirs and one on their truck screen.
            for (int i = 1; i <= 5; i++) StandIn.Game.Chat("mine " + i);
            // The limit is counted per sender, so all three of Pat's lines pass after the host's
            // five.
            for (int i = 1; i <= 3; i++) Rpc(actor, view, "ChatMessageSendRPC", "theirs " + i);
            Rpc(actor, 13, "MessageSendCustomRPC", "Pat", "on the screen");
            World.Frames(0.1f);
            var lines = log();
            Assert.Contains(lines, l => l.EndsWith("Chat Tess: mine 3"));
            Assert.DoesNotContain(lines, l => l.EndsWith("Chat Tess: mine 4") || l.EndsWith("Chat Tess: mine 5"));
            Assert.Contains(lines, l => l.Contains("Ignoring chat from player #" + PhotonNetwork.LocalPlayer.ActorNumber + " past 3 messages a second"));
            Assert.Contains(lines, l => l.EndsWith("Chat Pat: theirs 3"));
            // The screen shows the message as name, colon, text.
            Assert.Equal("Pat: on the screen", screen.textMesh.text);

            // A new second: chat passes again, cut to 300 characters but not through an emoji.
            World.Frames(1.1f);
            // 299 x's then an emoji of two UTF-16 chars: a 300-char cut would split it at char
            // 300, so the cut moves back before it and 299 characters remain.
            StandIn.Game.Chat(new string('x', 299) + "😀" + new string('y', 100));
            Assert.Contains(log(), l => l.EndsWith("Chat Tess: " + new string('x', 299)));

            // A truck screen blown up by a huge name keeps only its newest text, from a line start.
            Rpc(actor, 13, "MessageSendCustomRPC", string.Join("\n", Enumerable.Repeat(new string('n', 99), 60)), "end");
            // The trimmed text stays between 100 and 2000 characters, starts at a line start and
            // still ends with the newest message.
            Assert.InRange(screen.textMesh.text.Length, 100, 2000);
            Assert.StartsWith("nnn", screen.textMesh.text);
            Assert.EndsWith(": end", screen.textMesh.text);

            // A face their character doesn't have is ignored.
            Rpc(actor, view, "PlayerExpressionSetRPC", 9, 1f);
            Rpc(actor, view, "PlayerExpressionSetRPC", 1, 1f);
            Assert.Equal(new[] { 1 }, Traverse.Create(avatar).Field("playerExpression").Field("active").GetValue<HashSet<int>>());
        }

        [Fact]
        public void J38_ModOnlyObjectGuardWatchesSpawnsAndHoldsBackNothingWithoutThePrefabLibrary()
        {
            World.Hosting();
            // Spawns are watched; holding back needs the third-party prefab library, which isn't here.
            var types = new[] { typeof(string), typeof(Vector3), typeof(Quaternion), typeof(byte), typeof(object[]) };
            foreach (string method in new[] { nameof(PhotonNetwork.Instantiate), nameof(PhotonNetwork.InstantiateRoomObject) })
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(PhotonNetwork), method, types)).Owners);
            Assert.False(Guard.ModOnlyObjects.RepoLibFound);
            Assert.Equal("none seen", Guard.ModOnlyObjects.SpawnedNames);
            // In the cases checked, holding back happens only when the first two arguments are
            // both true.
            Assert.True(Guard.ModOnlyObjects.ShouldHoldBack(true, true, true));
            Assert.False(Guard.ModOnlyObjects.ShouldHoldBack(true, false, true));
            Assert.False(Guard.ModOnlyObjects.ShouldHoldBack(false, true, true));
        }

        [Fact]
        public void J39_LockGameToolsSetsTheRoomFlagAndReleasesIt()
        {
            World.Hosting();
            var setting = Setting<bool>("LockGameTools");
            bool was = setting.Value;
            var room = PhotonNetwork.CurrentRoom;
            var me = PhotonNetwork.LocalPlayer;
            try
            {
                setting.Value = true;
                // Turning it on sets a room property forbidding others and marks the host's own
                // player as active.
                Assert.True(World.Until(() => room.CustomProperties["GT_ProhibitOthers"] is true && me.CustomProperties["GT_Active"] is true, 5));
                Assert.True(World.Logged("GameTools is locked in this lobby", 1));
                // The host's own mark doesn't make it look like a GameTools user.
                Assert.False(Guard.PlayerInfo.HasGameTools(me.ActorNumber));
            }
            finally
            {
                setting.Value = was;
            }
            // With the setting back at its earlier value, taken here to be off, the room flag
            // reads false and the host's mark is removed, not set to false.
            Assert.True(World.Until(() => room.CustomProperties["GT_ProhibitOthers"] is false && me.CustomProperties["GT_Active"] == null, 5));
        }

        [Fact]
        public void J40_OnlyStaffStartRefusesAGuestAtTheTruck()
        {
            World.InLevel();
            using var p = new Player("Gus", 76561190000000409);
            p.Join();
            int actor = ActorOf(p);
            Assert.True(World.Until(() => AvatarOf(actor) != null, 30));
            var grabber = AvatarOf(actor).physGrabber;
            var grabbing = PhotonView.Find(13).GetComponent<TruckScreenText>().staticGrabObject.playerGrabbing;
            var setting = Setting<bool>("OnlyStaffStart");
            bool was = setting.Value;
            // Kept to show the guest's grab did not start the truck.
            var level = RunManager.instance.levelCurrent;
            try
            {
                setting.Value = true;
                // The guest grabs the truck screen; the host's game makes them let go.
                p.Send("grab");
                Assert.True(World.Logged("Refused starting the truck by Gus", 5));
                // The host forces the guest to let go by setting overrideGrabRelease to 0.5, and
                // their grabber leaves the screen's grabbing list.
                Assert.Equal(0.5f, grabber.overrideGrabRelease);
                Assert.DoesNotContain(grabber, grabbing);
                Assert.Same(level, RunManager.instance.levelCurrent);
                const string note = "Only the host and moderators they allow can start the truck here.";
                // On failure the guest's last 30 output lines are printed.
                Assert.True(p.ScreenShows(note, 5), string.Join("\n", p.Lines.TakeLast(30)));
                // The host's own grab starts the truck.
                StandIn.Game.Grab();
                Assert.True(World.Until(() => RunManager.instance.levelCurrent != level, 3), "the host's grab did not start the truck");
                // The next tests find the room open again once the shop has loaded.
                Assert.True(World.Until(() => SemiFunc.RunIsShop() && LevelGenerator.Instance.Generated && PhotonNetwork.CurrentRoom.IsOpen, 20));
            }
            finally { setting.Value = was; }
        }

        [Fact]
        public void J41_RoomsThisClientMakesPublishSteamIds()
        {
            World.Hosting();
            // The host's UserId is its Steam ID, as a published room shows it.
            Assert.Equal(World.Steam.ToString(), PhotonNetwork.LocalPlayer.UserId);
            // Each way of making a room is asked to publish (the client here isn't connected, so nothing is sent).
            var client = new LoadBalancingClient();
            var made = new[] { new EnterRoomParams { RoomOptions = new RoomOptions() }, new EnterRoomParams { RoomOptions = new RoomOptions() },
                new EnterRoomParams { RoomOptions = new RoomOptions() } };
            // Each RoomOptions object must come back with PublishUserId set after the call.
            client.OpCreateRoom(made[0]);
            client.OpJoinOrCreateRoom(made[1]);
            client.OpJoinRandomOrCreateRoom(new OpJoinRandomRoomParams(), made[2]);
            Assert.All(made, p => Assert.True(p.RoomOptions.PublishUserId));

            // A client in our room sees the host's Steam ID; in a room made by a host without the plug-in, as the game
            // makes it, it sees none.
            using (var seen = new Cheat("Pia", Id(11)))
                Assert.Equal(World.Steam.ToString(), seen.Client.CurrentRoom.GetPlayer(PhotonNetwork.LocalPlayer.ActorNumber).UserId);
            using var plain = new Player("Pim", 76561190000000403, mod: false);
            // The guest without the plug-in makes its own room "plain".
            plain.Send("host plain");
            Assert.True(plain.WaitFor("Joined room 'plain'", 30));
            using var there = new Cheat("Pia", Id(11), "plain");
            // The single non-local member is the plain host.
            Assert.Null(there.Client.CurrentRoom.Players.Values.Single(x => !x.IsLocal).UserId);
        }

        [Fact]
        public void J42_ConsoleShowsUnprintableNamesAsQuestionMarksAndDropsAFailingConsole()
        {
            World.Hosting();
            var console = Console.Out;
            var seen = new StringWriter();
            // Console output goes into a StringWriter so the test can read what the console log
            // shows.
            Console.SetOut(seen);
            try
            {
                // Four emoji are eight UTF-16 chars but show as four question marks, one per
                // character, giving "????Zoe".
                using var p = new Player("😀😀😀😀Zoe", 76561190000000410);
                p.Join();
                Assert.True(World.Until(() => seen.ToString().Contains("Joined: '????Zoe'"), 10), seen.ToString());
                // One such character is enough for a cleaned copy.
                using var q = new Player("😀Ann", 76561190000000412);
                q.Join();
                Assert.True(World.Until(() => seen.ToString().Contains("Joined: '?Ann'"), 10), seen.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
            // Other logs keep the real name.
            Assert.Contains(World.Log, l => l.Contains("Joined: '😀😀😀😀Zoe'"));

            // A console that throws is taken off the log and a note goes to the disk log.
            Console.SetOut(new Failing());
            try
            {
                // A fresh log source sends the line through every BepInEx listener, the console
                // one included.
                Logger.CreateLogSource("Lobby Guard tests").LogInfo("a line the console can't write");
            }
            finally
            {
                // The real console is restored before asserting, so later output is not lost.
                Console.SetOut(console);
            }
            try
            {
                World.Frames(0.2f);
                Assert.DoesNotContain(Logger.Listeners, l => l is ConsoleLogListener);
                // The note goes to BepInEx's disk log, read with shared access while it is still
                // open.
                Assert.Contains("Console window switched off", Read(Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log")));
            }
            finally
            {
                // Puts a console listener back if it was removed, so later tests log to the
                // console again.
                if (!Logger.Listeners.Any(l => l is ConsoleLogListener)) Logger.Listeners.Add(new ConsoleLogListener());
            }
        }

        /// <summary>
        /// Only Write(char) is overridden; TextWriter's other Write overloads end up calling it by
        /// default, so every write throws.
        /// </summary>
        private sealed class Failing : TextWriter
        {
            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value) => throw new IOException("the console is gone");
        }
    }
}
