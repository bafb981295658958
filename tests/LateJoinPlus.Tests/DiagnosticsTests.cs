/*
 * Covers the mod's bug reports, its per-game session logs, its error containment, and its
 * developer badge. Reports go through the report relay that World runs: tests count its stored
 * reports before acting and then parse the new JSON to check what was masked or included. Log and
 * settings tests read the host's log from a marked point, while the session-log test starts two
 * games one after the other for the same player. Each test restores the settings, callbacks and
 * player properties it changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using LateJoinPlus.Core;
using LateJoinPlus.Moderation;
using LateJoinPlus.Settings;
using MenuLib.StandIn;
using Photon.Pun;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using static LateJoinPlus.Tests.MenuTests;

namespace LateJoinPlus.Tests
{
    // Bug reports and session logs, area logs and error containment, and the developer badge.
    public class DiagnosticsTests
    {
        // Presses a MenuLib button in another player's game, once it is there.
        private static void PressIn(Player player, string text)
        {
            // Up to 20 tries, each sending the press and waiting up to a second for the echo,
            // because the button may not exist yet while that game's menu is still loading.
            for (int i = 0; i < 20 && !player.Lines.Contains("pressed " + text); i++)
            {
                player.Send("press " + text);
                player.WaitFor("pressed " + text, 1);
            }
            Assert.Contains("pressed " + text, player.Lines);
        }

        [Fact]
        public void BugReportFromOverviewIsPreviewedSentOpenedAndThenCoolsDown()
        {
            World.InLobby();
            Keys.Press(KeyCode.F6);
            // F6 opens the LJ+ settings menu, and Top is the name of its topmost page.
            Assert.True(World.Until(() => Top == "Overview", 2));
            // Reports are stored in order, so the new one sits at this index and carries the
            // number before + 1.
            int before = World.Reports.Reports.Count;
            try
            {
                Press("Send a bug report");
                Press("Crash or error");
                // The picked category is shown with a check mark in front of it.
                Assert.True(Shows("✓  Crash or error"));
                Press("Describe it");
                // The description holds a link and a Steam-ID-shaped number. The preview must show
                // both masked.
                Assert.True(Menus.Type("Froze at https://cheat.example/x with 76561190000000899\n"));
                Press("Preview what will be sent");
                World.Frames(0.2f);
                Assert.Equal("Report preview", Top);
                Assert.True(Shows("Category: crash"));
                Assert.True(Shows("What happened: Froze at [link] with [steam id]"));

                Press("Send");
                Assert.True(World.Until(() => Shows("Sent — report #" + (before + 1)), 15), "the report was not sent");
                // The stored JSON is what was actually sent, so masking is checked on the payload
                // as well as on the screen.
                using (var sent = JsonDocument.Parse(World.Reports.Reports[before]))
                {
                    Assert.Equal("crash", sent.RootElement.GetProperty("category").GetString());
                    Assert.Equal("Froze at [link] with [steam id]", sent.RootElement.GetProperty("description").GetString());
                    Assert.Contains("=== This game ===", sent.RootElement.GetProperty("log").GetString());
                    // No Steam ID prefix may appear anywhere in the text or the attached log.
                    Assert.DoesNotContain("7656119", sent.RootElement.GetProperty("text").GetString() + sent.RootElement.GetProperty("log").GetString());
                    // Every plug-in the chainloader listed was started, MenuLib included.
                    Assert.DoesNotContain("Didn't start", sent.RootElement.GetProperty("text").GetString());
                }
                Press("Open the report");
                // The opened address is built from the relay address plus "s/" and the report
                // number.
                Assert.Equal(World.Reports.Url + "s/" + (before + 1), App.LastOpenedUrl);

                // One report each five minutes.
                Assert.True(Shows("Reports can be sent once every five minutes"));
                // A second send within the cooldown must not add a report.
                Press("Send");
                World.Frames(0.5f);
                Assert.Equal(before + 1, World.Reports.Reports.Count);
            }
            finally { SettingsMenu.CloseForTest(); }
        }

        [Fact]
        public void BugReportKeepsOnlyTheUsefulLogLinesAndOpensOnlyItsOwnLinks()
        {
            World.Start();
            // Mixes the mod's lines, debug and history lines, other mods' lines with and without
            // error signs, continuations, a chat logger line, and an error-level chat line.
            string log = string.Join("\n",
                "[Info   :LateJoinPlus] ours",
                "  continued under ours",
                "[Debug  :LateJoinPlus] our debug",
                "[Info   :LateJoinPlus] [History] Tess kicked Bob",
                "[Info   :OtherMod] other info",
                "  continued under other info",
                "[Info   :OtherMod] NullReferenceException in other",
                "[Info   :OtherMod] You were kicked",
                "[Warning:OtherMod] other warning",
                "[Info   :ChatLogger] said something",
                "[Error  :OtherMod] Chat: hello");
            // Going by the expected output, the filter keeps the mod's plain lines with their
            // continuations, plus other mods' lines that name an exception, a kick or a warning.
            // It drops debug and [History] lines, other mods' plain info lines with their
            // continuations, chat lines even at error level, and the chat logger.
            Assert.Equal(string.Join("\n", "[Info   :LateJoinPlus] ours", "  continued under ours",
                "[Info   :OtherMod] NullReferenceException in other", "[Info   :OtherMod] You were kicked",
                "[Warning:OtherMod] other warning") + "\n", BugReport.FilterLog(log));

            string relay = World.Reports.Url;
            // Cuts the relay address back to its last slash, the base that report pages hang from.
            string root = relay.Substring(0, relay.LastIndexOf('/'));
            Assert.True(BugReport.IsReportUrl(root + "/reports/12"));
            // Only the exact scheme, host and port count. A changed scheme, another loopback
            // address, or embedded user info is refused.
            Assert.False(BugReport.IsReportUrl(root.Replace("http:", "https:") + "/reports/12"));
            Assert.False(BugReport.IsReportUrl("http://127.0.0.2:" + World.Reports.Port + "/reports/12"));
            Assert.False(BugReport.IsReportUrl("http://user@127.0.0.1:" + World.Reports.Port + "/reports/12"));
            // Report numbers must be positive digits, so 0 and x12 are refused.
            Assert.False(BugReport.IsReportUrl(root + "/reports/0"));
            Assert.False(BugReport.IsReportUrl(root + "/reports/x12"));

            // Building a report with an empty category fails with this user-facing message.
            Assert.Equal("Pick what happened first.",
                Assert.Throws<BugReport.ReportException>(() => BugReport.Build("nothing", "", false)).Message);
        }

        [Fact]
        public void SessionLogsStartFreshEachGameAndTheMainMenuReportCarriesTheLastOne()
        {
            const ulong bea = 76561190000000803;
            // Disposing the first player ends that game normally, so its session log must close
            // with the normal-exit marker.
            using (var first = new Player("Bea", bea))
                Assert.True(first.WaitFor("LateJoinPlus 1.2.2 loaded", 30));
            string logs = Path.Combine(World.Root, "players", "Bea", "BepInEx", "LateJoinPlus-logs");
            var sessions = Directory.GetFiles(logs, "session-*.log");
            Assert.Single(sessions);
            Assert.EndsWith("=== game closed normally ===", File.ReadAllText(sessions[0]).TrimEnd());

            int before = World.Reports.Reports.Count;
            // The same name and Steam ID reuse the same player folder, so the second game sees the
            // first game's log.
            using var second = new Player("Bea", bea);
            Assert.True(second.WaitFor("LateJoinPlus 1.2.2 loaded", 30));
            PressIn(second, "REPORT A BUG");
            second.Send("menu");
            // The report menu must default to including the last game's log. On failure, the last
            // 20 lines of output are shown.
            Assert.True(second.WaitFor("[Include my last game: on]", 10), string.Join("\n", second.Lines.TakeLast(20)));
            PressIn(second, "Send");
            Assert.True(World.Until(() => World.Reports.Reports.Count > before, 15), "no report arrived");
            // The second game has started its own session file beside the first.
            Assert.Equal(2, Directory.GetFiles(logs, "session-*.log").Length);

            using var sent = JsonDocument.Parse(World.Reports.Reports[before]);
            string log = sent.RootElement.GetProperty("log").GetString();
            // Index of the marker that splits this game's log from the last game's log. It must be
            // past the start.
            int last = log.IndexOf("\n=== Last game ===\n", StringComparison.Ordinal);
            Assert.True(last > 0, "the last game's log is missing");
            // This game's part is this game's log alone: BepInEx starts its log anew each game.
            string thisGame = log.Substring(0, last);
            // A single load line before the marker shows the current game's section holds nothing
            // from the earlier game.
            Assert.Single(thisGame.Split('\n'), l => l.Contains("LateJoinPlus 1.2.2 loaded"));
            Assert.Contains("LateJoinPlus 1.2.2 loaded", log.Substring(last));
        }

        [Fact]
        public void AreaLogsTagTheirLinesAndAFaultyPartWarnsOnceWhileTheRestRuns()
        {
            World.InLevel();
            // Returns a function that reads the host's log lines written after this point.
            var log = World.LogFrom();
            var me = PlayerAvatar.instance;
            // Saved so the finally can put the real callback back.
            var tick = SettingsLink.Tick;
            int health = me.playerHealth.health;
            try
            {
                // A death in a level: the host logs what the player held.
                me.PlayerDeath(-1);
                // The host logs the items it sees the dead player holding, here none.
                Assert.True(World.Logged("[LateJoinPlus] [Death drop] Tess died; the host shows them holding 0 item(s).", 3));
                // Revived once the head has dropped, as the game allows.
                Assert.True(World.Until(() => me.playerDeathHead.triggered, 3));
                me.playerDeathHead.Revive();
                Assert.True(World.Until(() => !me.deadSet, 3));

                const string fault = "[LateJoinPlus] Settings.SettingsLink.Tick?.Invoke: InvalidOperationException: part broke";
                // Every tick now throws. The mod must contain the fault and keep running.
                SettingsLink.Tick = () => throw new InvalidOperationException("part broke");
                World.Frames(0.5f);
                // Many frames pass, yet the warning appears exactly once.
                Assert.Single(log(), l => l == fault);
                // Without debug logging, the repeats stay silent.
                Assert.DoesNotContain(log(), l => l.Contains("[debug] Settings.SettingsLink.Tick"));
                // With debug logging the repeats show, still as one warning.
                ModConfig.DebugLogging.Value = true;
                World.Frames(0.3f);
                // Debug logging adds a line for the repeats, while the warning itself stays
                // single.
                Assert.Contains(log(), l => l.StartsWith("[LateJoinPlus] [debug] Settings.SettingsLink.Tick?.Invoke: InvalidOperationException"));
                Assert.Single(log(), l => l == fault);
                // The parts ticked after it still run: the room's limit is put back.
                PhotonNetwork.CurrentRoom.MaxPlayers = 3;
                Assert.True(World.Until(() => PhotonNetwork.CurrentRoom.MaxPlayers == ModConfig.MaxPlayers.Value, 5));
            }
            finally
            {
                SettingsLink.Tick = tick;
                ModConfig.DebugLogging.Value = false;
                // Revives the player only if an assertion failed while they were still dead. The
                // heal then restores the health saved at the start.
                if (me.deadSet && World.Until(() => me.playerDeathHead.triggered, 3)) me.playerDeathHead.Revive();
                World.Until(() => !me.deadSet, 3);
                me.playerHealth.HealOther(health - me.playerHealth.health, false);
                World.Until(() => me.playerHealth.health == health, 3);
            }
        }

        [Fact]
        public void DevBadgeNeedsAValidSignature()
        {
            World.InLobby();
            var me = PhotonNetwork.LocalPlayer;
            // The right length for an RSA-2048 signature, but signed by nobody.
            string forged = Convert.ToBase64String(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray());
            Assert.Equal(344, forged.Length);
            try
            {
                // Dropping the first four characters leaves valid Base64 for 253 bytes, so the
                // wrong length must be refused as well.
                foreach (string note in new[] { forged, forged.Substring(4) })
                {
                    me.SetCustomProperties(new Hashtable { ["ljp.dev"] = note });
                    World.Frames(0.3f);
                    // Both the actor check and the avatar check must refuse the badge.
                    Assert.False(DevBadge.Is(me.ActorNumber));
                    Assert.False(DevBadge.IsAvatar(PlayerAvatar.instance));
                    // The lobby's row keeps the plain name.
                    var row = MenuPageLobby.instance.GetComponentsInChildren<MenuPlayerListed>().First(r => r.playerAvatar == PlayerAvatar.instance);
                    Assert.Equal(World.Name, row.playerName.text);
                }
            }
            finally { me.SetCustomProperties(new Hashtable { ["ljp.dev"] = null }); }
        }
    }
}
