// The test run's own player: the plug-in started in this process as the example host starts it, hosting a room on an in-process relay.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LateJoinPlus.Tests
{
    internal static class World
    {
        internal const string Name = "Tess";
        internal const ulong Steam = 76561190000000101;
        private static readonly object Gate = new object();
        private static readonly List<string> Lines = new List<string>();
        internal static Photon.StandIn.Relay Relay;
        internal static BugReportRelay.Relay Reports;
        internal static string Root;
        internal static string Room;

        /// <summary>Starts the plug-in once for the whole run, as the example does for one player.</summary>
        internal static void Start()
        {
            lock (Gate)
            {
                if (Root != null) return;
                Relay = Photon.StandIn.Relay.Start(0);
                Reports = BugReportRelay.Relay.Start(0);
                Root = Path.Combine(Path.GetTempPath(), "latejoinplus-tests", Guid.NewGuid().ToString("N"));
                Logger.Listeners.Add(new Recorder());
                Application.logMessageReceived += (text, trace, type) => Record("[Unity] " + text);
                Program.Start(new Dictionary<string, string>
                {
                    ["name"] = Name, ["steam"] = Steam.ToString(), ["server"] = "127.0.0.1:" + Relay.Port,
                    ["root"] = Root, ["reports"] = Reports.Url,
                });
            }
        }

        /// <summary>Starts the plug-in and hosts a room in the lobby, once for the whole run.</summary>
        internal static void Hosting()
        {
            Start();
            if (Room != null) return;
            Room = "tests";
            StandIn.Game.Host(Room);
            Assert.True(Until(() => Photon.Pun.PhotonNetwork.InRoom && SemiFunc.RunIsLobbyMenu() && MenuPageLobby.instance != null, 15), "the room was not hosted");
        }

        /// <summary>Hosting, with a level running and the room open again for late joiners.</summary>
        internal static void InLevel()
        {
            Hosting();
            // A level where an earlier test left our own player dead or hurt is left for a fresh one.
            var me = PlayerAvatar.instance;
            if (SemiFunc.RunIsLevel() && Photon.Pun.PhotonNetwork.CurrentRoom.IsOpen && me != null && !me.deadSet
                && me.playerHealth.health == me.playerHealth.maxHealth) return;
            if (!SemiFunc.RunIsLobbyMenu()) StandIn.Game.Lobby();
            Assert.True(Until(() => SemiFunc.RunIsLobbyMenu() && MenuPageLobby.instance != null, 20), "not back in the lobby");
            StandIn.Game.NextLevel();
            Assert.True(Until(() => SemiFunc.RunIsLevel() && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated
                && Photon.Pun.PhotonNetwork.CurrentRoom.IsOpen, 30), "no level running");
            // Health carries over from level to level, as in the game: a host left hurt or revived is healed for the next test.
            PlayerAvatar.instance.playerHealth.HealOther(PlayerAvatar.instance.playerHealth.maxHealth, false);
            Frames(0.1f);
        }

        /// <summary>Hosting, back in the lobby menu.</summary>
        internal static void InLobby()
        {
            Hosting();
            if (!SemiFunc.RunIsLobbyMenu()) StandIn.Game.Lobby();
            // The lobby page is only shown once its level is built; a menu opened before that goes with the old scene.
            Assert.True(Until(() => SemiFunc.RunIsLobbyMenu() && MenuPageLobby.instance != null && LevelGenerator.Instance != null
                && LevelGenerator.Instance.Generated && MenuPageLobby.instance.gameObject.activeInHierarchy, 20), "not back in the lobby");
        }

        /// <summary>Runs frames for this many game seconds, paced to the clock so other players' processes keep step.</summary>
        internal static void Frames(float seconds)
        {
            var clock = Stopwatch.StartNew();
            for (float t = 0; t < seconds; t += Program.Step)
            {
                Loop.Frame(Program.Step);
                double ahead = t + Program.Step - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
        }

        /// <summary>Runs frames until the condition holds or the seconds run out; true if it held.</summary>
        internal static bool Until(Func<bool> condition, float seconds)
        {
            for (float t = 0; t < seconds; t += 0.1f)
            {
                if (condition()) return true;
                Frames(0.1f);
            }
            return condition();
        }

        /// <summary>The log so far (BepInEx and Unity lines).</summary>
        internal static string[] Log
        {
            get { lock (Lines) return Lines.ToArray(); }
        }

        /// <summary>Log lines added from now on, for a test that looks for what its own step wrote.</summary>
        internal static Func<string[]> LogFrom()
        {
            int from = Log.Length;
            return () => Log.Skip(from).ToArray();
        }

        internal static bool Logged(string text, float seconds = 0f) => Until(() => Log.Any(l => l.Contains(text)), seconds);

        private static void Record(string line)
        {
            lock (Lines) Lines.Add(line);
        }

        private sealed class Recorder : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs) => Record($"[{eventArgs.Source.SourceName}] {eventArgs.Data}");
            public void Dispose() { }
        }
    }
}
