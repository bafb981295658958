// Another player: the example host in its own process, on the in-process relay, driven through its standard input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LateJoinPlus.Tests
{
    internal sealed class Player : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        internal readonly string Name;
        internal readonly ulong Steam;

        internal Player(string name, ulong steam, bool mod = true)
        {
            World.Start();
            Name = name;
            Steam = steam;
            string root = Path.Combine(World.Root, "players", name);
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), "--server", "127.0.0.1:" + World.Relay.Port,
                         "--name", name, "--steam", steam.ToString(), "--root", root, "--reports", World.Reports.Url })
                start.ArgumentList.Add(arg);
            if (!mod) start.ArgumentList.Add("--no-mod");
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add("[stderr] " + e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        internal string[] Lines
        {
            get { lock (_lines) return _lines.ToArray(); }
        }

        /// <summary>The player's game has closed (its own Quit, or a crash).</summary>
        internal bool Exited => _process.HasExited;

        internal void Send(string command) => _process.StandardInput.WriteLine(command);

        /// <summary>Keeps this process's own game running while the other player works; true once a line holds the text.</summary>
        internal bool WaitFor(string text, float seconds) => World.Until(() => Lines.Any(l => l.Contains(text)), seconds);

        /// <summary>Reads the screen again, a second apart, until it shows the text: what it waits for may still be on its
        /// way over the network.</summary>
        internal bool ScreenShows(string text, int tries)
        {
            for (int i = 0; i < tries; i++)
            {
                Send("screen");
                if (WaitFor(text, 1)) return true;
            }
            return false;
        }

        /// <summary>Joins the test run's room and waits until this player is in it.</summary>
        internal void Join()
        {
            Send("join " + World.Room);
            if (!WaitFor("Joined room", 30)) throw new Exception(Name + " could not join:\n" + string.Join("\n", Lines.TakeLast(20)));
        }

        public void Dispose()
        {
            try
            {
                Send("quit");
                if (!_process.WaitForExit(5000)) _process.Kill(true);
            }
            catch (Exception) { }
            // The others see the player leave only on frames of their own.
            World.Frames(0.5f);
        }
    }
}
