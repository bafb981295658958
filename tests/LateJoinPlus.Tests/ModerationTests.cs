using System.IO;
using System.Linq;
using LateJoinPlus.Moderation;
using MenuLib.StandIn;
using Photon.Pun;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace LateJoinPlus.Tests
{
    public class ModerationTests
    {
        private static int ActorOf(Player p) =>
            PhotonNetwork.PlayerList.FirstOrDefault(x => x.NickName == p.Name)?.ActorNumber ?? 0;

        private static string Shared(Player p) => Path.Combine(World.Root, "players", p.Name, "user", "LateJoinPlus", "Shared");

        /// <summary>A player with this group's Steam IDs (7656119000000050n) and a private folder of its own: the example
        /// points XDG_DATA_HOME at ROOT/user, which .NET only takes once it exists.</summary>
        private static Player NewPlayer(string name, int n)
        {
            World.Start();
            Directory.CreateDirectory(Path.Combine(World.Root, "players", name, "user"));
            return new Player(name, 76561190000000500UL + (ulong)n);
        }

        /// <summary>Joins the players and waits until the host's hub has their answer to its moderator check.</summary>
        private static int[] Joined(params Player[] players)
        {
            foreach (Player p in players) p.Join();
            int[] actors = players.Select(ActorOf).ToArray();
            Assert.True(World.Until(() => actors.All(Hub.SpeaksModeration), 15), "no moderator check answered\n" + string.Join("\n", World.Log.TakeLast(40)) + string.Join("\n", players[0].Lines.TakeLast(30)));
            return actors;
        }

        /// <summary>The host's own hands on the LJ+ menu: the menu key, then each element pressed by its text.</summary>
        internal static void HostMenu(params string[] presses)
        {
            if (Menus.OpenPages.Count == 0)
            {
                Keys.Press(KeyCode.F6);
                Assert.True(World.Until(() => Menus.OpenPages.Count > 0, 3), "the LJ+ menu did not open");
            }
            foreach (string text in presses)
            {
                Assert.True(Menus.Press(text), "nothing to press: " + text + "\n" + MenuText());
                World.Frames(0.2f);
            }
        }

        internal static string MenuText() =>
            string.Join("\n", Menus.OpenPages.SelectMany(p => Menus.Elements(p)).Select(e => e.Text));

        internal static void CloseMenu()
        {
            for (int i = 0; i < 5 && Menus.OpenPages.Count > 0; i++)
            {
                if (!Menus.Press("Close") && !Menus.Press("NO")) break;
                World.Frames(0.2f);
            }
        }

        /// <summary>A hub message from another player's actor, handed to this client's incoming event path as the relay
        /// delivers it (a forged request: that player's game would not send it).</summary>
        private static void FromActor(int actor, params object[] data)
        {
            var ev = new ExitGames.Client.Photon.EventData { Code = 174 };
            // Photon's parameter codes for the sender's actor number and the event's content.
            ev[254] = actor;
            ev[245] = data;
            PhotonNetwork.NetworkingClient.OnEvent(ev);
            World.Frames(0.2f);
        }

        /// <summary>What a player's LJ+ menu shows on another player's page.</summary>
        private static string[] PageOn(Player p, string of, string waitFor)
        {
            int from = p.Lines.Length;
            foreach (string c in new[] { "key F6", "wait 0.5", "press " + of, "wait 0.5", "menu", "press Close" }) p.Send(c);
            Assert.True(World.Until(() => p.Lines.Skip(from).Any(l => l.Contains(waitFor)), 10), string.Join("\n", p.Lines.Skip(from)));
            return p.Lines.Skip(from).ToArray();
        }

        private static void Promote(Player p, int actor)
        {
            Assert.True(Hub.Promote(actor, out string message), message);
            Assert.True(p.WaitFor("We're a moderator here", 10));
        }

        private static void RevokeAll(params Player[] players)
        {
            foreach (Player p in players)
                if (Grants.ForSteam(p.Steam.ToString()) is Grant g) Hub.Revoke(g);
        }

        [Fact]
        public void HostPromotesAPlayerWhoThenKicksThroughTheHost()
        {
            World.InLobby();
            using var emma = NewPlayer("Emma", 1);
            using var ewan = NewPlayer("Ewan", 2);
            int[] a = Joined(emma, ewan);
            try
            {
                // J43: the host's Players page, Emma's page, Make moderator, confirmed.
                HostMenu("Players  ", "Emma  ", "Make moderator", "YES");
                Assert.True(emma.WaitFor("We're a moderator here", 10));
                Assert.Contains(emma.Lines, l => l.Contains("Tess made us a moderator; the key is kept for their lobbies."));
                Assert.Contains(emma.Steam.ToString(), File.ReadAllText(Path.Combine(Store.Folder, "moderators.txt")));
                Assert.Contains(World.Steam.ToString(), File.ReadAllText(Path.Combine(Shared(emma), "held-keys.txt")));
                CloseMenu();
                HostMenu("Players  ");
                Assert.Contains("Emma  MOD", MenuText());
                CloseMenu();

                // J44/J45: Emma's LJ+ menu, Ewan's page, Kick; the host carries it out and answers.
                var log = World.LogFrom();
                emma.Send("key F6");
                emma.Send("wait 0.5");
                emma.Send("press Ewan");
                emma.Send("wait 0.5");
                emma.Send("press Kick");
                emma.Send("press YES");
                Assert.True(World.Until(() => PhotonNetwork.CurrentRoom.GetPlayer(a[1]) == null, 15), "Ewan was not kicked");
                Assert.Contains(log(), l => l.Contains("Emma (moderator) remove: Ewan was kicked."));
                Assert.Contains(log(), l => l.Contains("[History] Kicked Ewan by Emma"));
                // J48: the host gets the moderator's action as a card over the game.
                Assert.True(World.Until(() => Gui.Screen().Contains("KICKED"), 3), Gui.Screen());

                // Back in the lobby later, her game proves the held key and she is a moderator again.
                Assert.True(Hub.Remove(a[0], "kick", 0, out string said), said);
                Assert.True(World.Until(() => PhotonNetwork.CurrentRoom.GetPlayer(a[0]) == null, 10), "Emma was not kicked");
                log = World.LogFrom();
                emma.Send("join " + World.Room);
                Assert.True(World.Until(() => log().Any(l => l.Contains("Emma is your moderator here")), 20));
                Assert.True(Hub.IsModerator(ActorOf(emma)));
            }
            finally
            {
                CloseMenu();
                RevokeAll(emma);
            }
        }

        [Fact]
        public void HostRemovesPlayersFromTheKickButtonTheLjMenuAndTheLoadingScreen()
        {
            World.InLobby();
            using var egon = NewPlayer("Egon", 3);
            using var enzo = NewPlayer("Enzo", 4);
            using var esme = NewPlayer("Esme", 5);
            int[] a = Joined(egon, enzo, esme);
            string enzoId = enzo.Steam.ToString();
            try
            {
                // The lobby list's kick button opens the LJ+ choice instead of the game's own kick.
                var log = World.LogFrom();
                MenuButtonKick button = null;
                Assert.True(World.Until(() => (button = UnityEngine.Object.FindObjectsOfType<MenuButtonKick>()
                    .FirstOrDefault(k => k.playerAvatar != null && k.playerAvatar.photonView.OwnerActorNr == a[0])) != null, 10));
                button.GetComponent<MenuButton>().OnSelect();
                World.Frames(0.3f);
                HostMenu("Kick", "YES");
                Assert.True(World.Until(() => PhotonNetwork.CurrentRoom.GetPlayer(a[0]) == null, 10), "Egon was not kicked");
                Assert.Contains(log(), l => l.Contains("[History] Kicked Egon by Tess"));
                CloseMenu();

                // A ban of one day puts Enzo on the Block List with an end, and removes him now.
                HostMenu("Players  ", "Enzo  ", "Ban length", "Ban (1 day)", "YES");
                Assert.True(World.Until(() => PhotonNetwork.CurrentRoom.GetPlayer(a[1]) == null, 10), "Enzo was not removed");
                Assert.True(Guard.Guard.OnBlockList(enzoId));
                long until = BlockExpiry.Until(enzoId);
                Assert.InRange(until - Store.Now, 23 * 3600, 24 * 3600);
                Assert.Contains(log(), l => l.Contains("[History] Blocked Enzo by Tess: 1 day"));
                // The ban length goes back to "This lobby" for whoever opens a page next.
                HostMenu("Players  ", "Esme  ", "Ban length", "Ban length", "Ban length", "Ban length");
                Assert.Contains("Ban (this lobby)", MenuText());
                CloseMenu();

                // The loading screen's players panel: Kick, then Sure? on Esme's row.
                StandIn.Game.NextLevel();
                Assert.True(World.Until(() => LoadingPlayers.Showing, 30), "no loading screen panel");
                Gui.Click("Kick");
                World.Frames(0.05f);
                Gui.Click("Sure?");
                World.Frames(0.05f);
                Assert.True(World.Until(() => PhotonNetwork.CurrentRoom.GetPlayer(a[2]) == null, 10), "Esme was not kicked");
                Assert.Contains(log(), l => l.Contains("[History] Kicked Esme by Tess"));
            }
            finally
            {
                CloseMenu();
                Hub.Unblock(enzoId);
            }
        }

        [Fact]
        public void ATimedBanEndsOnItsOwnWhileOneStillRunningKeepsThePlayerOut()
        {
            World.Hosting();
            using var ulla = NewPlayer("Ulla", 14);
            using var uwe = NewPlayer("Uwe", 15);
            string ullaId = ulla.Steam.ToString(), uweId = uwe.Steam.ToString();
            try
            {
                Assert.True(Hub.BlockId(ullaId, "Ulla", 24, out _) && Hub.BlockId(uweId, "Uwe", 24, out _));
                // Ulla's day is over: her end time now lies an hour back.
                BlockExpiry.All[ullaId] = Store.Now - 3600;
                Assert.True(World.Until(() => !Guard.Guard.OnBlockList(ullaId), 35), "the ended ban was not lifted");
                Assert.Equal(0, BlockExpiry.Until(ullaId));
                // Recorded as a block that ended, by nobody, not as the host's own unblock.
                Assert.True(World.Logged("[History] Block ended Ulla", 1), string.Join("\n", World.Log.TakeLast(30)));
                Assert.DoesNotContain(World.Log, l => l.Contains("Unblocked Ulla"));
                ulla.Join();
                uwe.Send("join " + World.Room);
                Assert.True(uwe.WaitFor("Banned by the host", 15));
                Assert.NotEqual(0, ActorOf(ulla));
                Assert.True(Guard.Guard.OnBlockList(uweId));
            }
            finally { Hub.Unblock(uweId); }
        }

        [Fact]
        public void APlayerWithoutAValidModeratorKeyIsRefused()
        {
            World.InLobby();
            using var ezra = NewPlayer("Ezra", 6);
            using var evan = NewPlayer("Evan", 7);
            int[] a = Joined(ezra, evan);
            Grant issued = null;
            try
            {
                var log = World.LogFrom();
                FromActor(a[0], "m.remove", a[1], "kick", 0);
                Assert.Contains(log(), l => l.Contains("Ezra asked to kick a player without a valid moderator key (refused)."));
                Assert.NotNull(PhotonNetwork.CurrentRoom.GetPlayer(a[1]));
                ezra.Send("screen");
                Assert.True(ezra.WaitFor("You're not a moderator here.", 5));

                // A real grant's key id without its key: the proof of the host's nonce fails.
                issued = Grants.Issue(ezra.Steam.ToString(), "Ezra", CapsInfo.Default);
                FromActor(a[0], "h.auth", 0, new[] { issued.KeyId }, new[] { new string('0', 64) });
                Assert.Contains(log(), l => l.Contains("Ezra offered a moderator key that isn't valid here (refused)."));
                Assert.False(Hub.IsModerator(a[0]));
            }
            finally
            {
                if (issued != null) Grants.Remove(issued);
            }
        }

        [Fact]
        public void PermissionsAndProtectionLimitWhatAModeratorMayDo()
        {
            World.InLobby();
            using var elin = NewPlayer("Elin", 8);
            using var edda = NewPlayer("Edda", 9);
            int[] a = Joined(elin, edda);
            string eddaId = edda.Steam.ToString();
            try
            {
                Promote(elin, a[0]);
                // The host takes Kicking away on the moderator's page; her own menu stops offering it.
                HostMenu("Moderators  ", "Elin", "Kicking: ON");
                Assert.Equal(CapsInfo.Default & ~Caps.Kick, Grants.ForSteam(elin.Steam.ToString()).Caps);
                CloseMenu();
                Assert.True(elin.WaitFor("We're a moderator here (Banning, Block List", 10));
                string[] page = PageOn(elin, "Edda", "Ban (this lobby)");
                Assert.DoesNotContain(page, l => l.Contains("Kick (can rejoin)"));
                var log = World.LogFrom();
                FromActor(a[0], "m.remove", a[1], "kick", 0);
                Assert.Contains(log(), l => l.Contains("Elin asked to kick a player without the permission (refused)."));

                // Protected from moderators: her ban is refused too.
                HostMenu("Players  ", "Edda  ", "Protect from moderators: OFF");
                CloseMenu();
                Assert.Contains(eddaId, File.ReadAllText(Path.Combine(Store.Folder, "protected.txt")));
                page = PageOn(elin, "Edda", "The host protects this player from moderators.");
                FromActor(a[0], "m.remove", a[1], "ban", 0);
                Assert.Contains(log(), l => l.Contains("Elin (moderator) remove: The host protects this player from moderators."));
                Assert.NotNull(PhotonNetwork.CurrentRoom.GetPlayer(a[1]));
            }
            finally
            {
                CloseMenu();
                Hub.Unprotect(eddaId);
                RevokeAll(elin);
            }
        }

        [Fact]
        public void ModeratorWithRunControlStartsAndCallsOffTheRunThroughTheHost()
        {
            World.InLobby();
            using var eva = NewPlayer("Eva", 10);
            int[] a = Joined(eva);
            try
            {
                Promote(eva, a[0]);
                Assert.True(eva.WaitFor("START shown on the lobby screen", 10));
                var log = World.LogFrom();
                // The lobby's START button on the moderator's screen asks the host.
                eva.Send("level");
                Assert.True(World.Until(() => log().Any(l => l.Contains("Eva asked to start: The run starts in")), 10));
                Assert.True(RunControl.CountingDown);
                eva.Send("wait 0.5");
                eva.Send("level");
                Assert.True(World.Until(() => log().Any(l => l.Contains("Eva asked to cancel: Called off.")), 10));
                Assert.False(RunControl.CountingDown);
                Assert.True(SemiFunc.RunIsLobbyMenu());

                // Without Run control her START goes, and the host turns down a request all the same.
                Grant g = Grants.ForSteam(eva.Steam.ToString());
                Hub.SetCaps(g, g.Caps & ~Caps.RunControl);
                Assert.True(eva.WaitFor("START hidden on the lobby screen again (no Run control).", 10));
                FromActor(a[0], "r.start");
                Assert.False(RunControl.CountingDown);
                eva.Send("screen");
                Assert.True(eva.WaitFor("You don't have Run control.", 5));
            }
            finally
            {
                RevokeAll(eva);
            }
        }

        [Fact]
        public void ModeratorsNoteGoesToTheHostsNotesAndHistoryBesideItsTagsAndExport()
        {
            World.InLobby();
            using var noor = NewPlayer("Noor", 11);
            using var pia = NewPlayer("Pia", 12);
            int[] a = Joined(noor, pia);
            string piaId = pia.Steam.ToString();
            string export = null;
            try
            {
                Promote(noor, a[0]);
                var log = World.LogFrom();
                foreach (string c in new[] { "key F6", "wait 0.5", "press Pia", "wait 0.5", "press Add note", "enter Plays fair\\n", "press Close" }) noor.Send(c);
                Assert.True(World.Until(() => log().Any(l => l.Contains("Noor (moderator) note+: Note saved.")), 10));
                Assert.Contains(log(), l => l.Contains("[History] Note added Pia by Noor: Plays fair"));
                Assert.Contains("Plays fair", File.ReadAllText(Path.Combine(Store.Folder, "notes.txt")));
                // The moderator's page shows the host's notes.
                PageOn(noor, "Pia", "Plays fair");

                // A personal tag stays with the host; the History tab exports to a file of its own.
                HostMenu("Players  ", "Pia  ", "Reliable: OFF");
                Assert.Equal(1, PlayerTags.Bits(piaId));
                Assert.Contains(piaId, File.ReadAllText(Path.Combine(Store.Folder, "player-tags.txt")));
                HostMenu("History  ", "Export to a text file");
                export = Directory.GetFiles(Store.Folder, "history-*.txt").OrderBy(File.GetLastWriteTimeUtc).Last();
                Assert.Contains("Note added Pia (" + piaId + ") by Noor - Plays fair", File.ReadAllText(export));
            }
            finally
            {
                CloseMenu();
                PlayerTags.Set(piaId, 0, false);
                foreach (Note n in Notes.For(piaId).ToList()) Notes.Remove(n.Id);
                if (export != null) File.Delete(export);
                RevokeAll(noor);
            }
        }

        [Fact]
        public void HostsNameColourForAPlayerReachesTheRoomAndTheNames()
        {
            World.InLobby();
            using var cleo = NewPlayer("Cleo", 13);
            int[] a = Joined(cleo);
            string id = cleo.Steam.ToString();
            try
            {
                // The player page's colour steps from Default to Gold.
                HostMenu("Players  ", "Cleo  ", "Name colour: Default");
                Assert.Contains("Name colour: Gold", MenuText());
                Assert.Contains(id + "\tffd84a", File.ReadAllText(Path.Combine(Store.Folder, "name-colors.txt")));
                Assert.True(World.Until(() => PhotonNetwork.CurrentRoom.CustomProperties["ljp.nc"] as string == id + "=ffd84a", 5));
                // The lobby list shows Cleo's name in gold (dimmed while she isn't talking).
                MenuPlayerListed row = UnityEngine.Object.FindObjectsOfType<MenuPlayerListed>()
                    .First(r => r.playerAvatar != null && r.playerAvatar.photonView.OwnerActorNr == a[0]);
                World.Frames(0.3f);
                Color shown = row.playerName.color;
                Assert.True(shown.b < shown.g * 0.5f && shown.g < shown.r, shown.ToString());
            }
            finally
            {
                CloseMenu();
                NameColors.Set(id, "Default");
            }
        }
    }
}