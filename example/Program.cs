// The host example: plays the part of BepInEx, Unity and the game for one player, reading commands on standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.StandIn;
using Game = StandIn.Game;

internal static class Program
{
    internal const float Step = 1f / 30f;
    private static readonly ConcurrentQueue<string> Commands = new ConcurrentQueue<string>();
    private static volatile bool _inputClosed;

    private static int Main(string[] args)
    {
        var options = Options(args);
        if (options.TryGetValue("relay", out string relayPort))
        {
            // The relay process holds the rooms and the bug-report relay (on the next port) until it is stopped.
            int port = int.Parse(relayPort);
            var reports = BugReportRelay.Relay.Start(port + 1);
            Console.WriteLine($"Photon relay on 127.0.0.1:{port}, bug-report relay on {reports.Url}");
            Photon.StandIn.Relay.Start(port).Wait();
            return 0;
        }

        Start(options);
        new Thread(ReadInput) { IsBackground = true }.Start();
        return Run();
    }

    /// <summary>Sets up one player's machine: Steam, BepInEx's folders and log, the plug-ins (unless --no-mod) and the game.</summary>
    internal static void Start(Dictionary<string, string> options)
    {
        string name = options.GetValueOrDefault("name", "Player");
        ulong steam = ulong.Parse(options.GetValueOrDefault("steam", "76561190000000001"));
        string server = options.GetValueOrDefault("server", "127.0.0.1:5055");
        string root = options.GetValueOrDefault("root", Path.Combine(Path.GetTempPath(), "latejoinplus-example", name));
        var friends = options.GetValueOrDefault("friends", "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(ulong.Parse);

        // Each player stands for another machine, so the plug-in's per-user folder lives under the player's root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "user")).FullName);
        Photon.StandIn.Server.Address = server;
        Steamworks.StandIn.Steam.Start(steam, name, friends);
        BepInEx.StandIn.Host.SetRoot(root);
        BepInEx.StandIn.Host.AddDefaultListeners();
        Application.logMessageReceived += (text, trace, type) => Console.WriteLine($"[Unity  :{type}] {text}");
        PointBugReportsAtRelay(options.GetValueOrDefault("reports", null) ?? ReportsNextTo(server));

        LoadPlugins(!options.ContainsKey("no-mod"));
        Game.Boot();
        Loop.Frame(Step);
    }

    /// <summary>Runs frames paced to the clock, so the other players' processes keep step, and carries out commands between them.</summary>
    private static int Run()
    {
        float waitUntil = 0f;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        double next = 0;
        while (!App.QuitRequested)
        {
            if (Time.time >= waitUntil && Commands.TryDequeue(out string line))
            {
                float wait = Execute(line.Trim());
                if (wait < 0f) break;
                waitUntil = Time.time + wait;
                continue;
            }
            if (_inputClosed && Commands.IsEmpty && Time.time >= waitUntil) break;
            Loop.Frame(Step);
            next += Step;
            double ahead = next - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }
        Loop.Quit();
        return 0;
    }

    /// <summary>One command; returns the game seconds to run before the next one, or -1 to stop.</summary>
    private static float Execute(string line)
    {
        if (line.Length == 0 || line.StartsWith("#")) return 0f;
        Console.WriteLine("> " + line);
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? "" : line.Substring(space + 1);
        switch (verb)
        {
            case "host": Game.Host(rest); break;
            case "join": Game.Join(rest); break;
            case "public": Game.HostPublic(rest); break;
            case "servers": Game.ServerList(); break;
            case "create": Game.CreateServer(); break;
            case "level": Game.NextLevel(); break;
            case "shop": Game.Shop(); break;
            case "lobby": Game.Lobby(); break;
            case "chat": Game.Chat(rest); break;
            case "walk": Game.Walk(int.Parse(rest)); break;
            case "grab": Game.Grab(); break;
            case "finish": Game.Finish(); break;
            case "break": Console.WriteLine(Game.Break()); break;
            case "wait": return float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture);
            case "key": Keys.Press((KeyCode)Enum.Parse(typeof(KeyCode), rest, true)); break;
            case "hold": Keys.Hold(Enum.Parse<KeyCode>(rest, true)); break;
            case "release": Keys.Release(Enum.Parse<KeyCode>(rest, true)); break;
            case "click": Gui.Click(rest); break;
            case "type": Gui.Type(rest.Replace("\\n", "\n")); break;
            case "press": Console.WriteLine(MenuLib.StandIn.Menus.Press(rest) ? "pressed " + rest : "no menu element " + rest); break;
            case "enter": MenuLib.StandIn.Menus.Type(rest.Replace("\\n", "\n")); break;
            case "menu": PrintMenus(); break;
            case "screen": Console.WriteLine(Gui.Screen()); break;
            case "status": Console.WriteLine(Game.Describe()); break;
            case "quit": return -1f;
            default: Console.WriteLine("unknown command: " + verb); break;
        }
        return Step;
    }

    /// <summary>What BepInEx does at start: the patchers in BepInEx/patchers run, then the chainloader lists every
    /// BaseUnityPlugin with [BepInPlugin] in BepInEx/plugins and starts them. LateJoinPlus (with its preloader) and
    /// MenuLib count as installed, from the example's own folder, unless --no-mod.</summary>
    private static void LoadPlugins(bool mod)
    {
        foreach (var patcher in Installed(Paths.PatcherPluginPath, mod ? new[] { "LateJoinPlus.Preloader.dll" } : new string[0])
                     .SelectMany(dll => Assembly.LoadFrom(dll).GetTypes())
                     .Where(t => t.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static) != null && t.GetMethod("Patch") != null))
            patcher.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
        var plugins = Installed(Paths.PluginPath, mod ? new[] { "MenuLib.dll", "LateJoinPlus.dll" } : new string[0])
            .SelectMany(dll => Assembly.LoadFrom(dll).GetTypes().Select(type => (type, info: Chainloader.ToPluginInfo(type, dll))))
            .Where(plugin => plugin.info != null).ToList();
        foreach (var (_, info) in plugins) Chainloader.PluginInfos[info.Metadata.GUID] = info;
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        var started = new HashSet<string>();
        // Each plug-in starts after the installed plug-ins it names as a dependency, hard or soft.
        void Start(Type type, PluginInfo info)
        {
            if (!started.Add(info.Metadata.GUID)) return;
            var dependencies = type.GetCustomAttributes<BepInDependency>().Select(dependency => dependency.DependencyGUID).ToList();
            foreach (var (needed, neededInfo) in plugins.Where(plugin => dependencies.Contains(plugin.info.Metadata.GUID)))
                Start(needed, neededInfo);
            Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Metadata.Name} {info.Metadata.Version}]");
            info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
        }
        foreach (var (type, info) in plugins) Start(type, info);
    }

    /// <summary>The named files of the example's own folder, then every DLL the player put into the folder.</summary>
    private static IEnumerable<string> Installed(string folder, string[] own) =>
        own.Select(file => Path.Combine(AppContext.BaseDirectory, file)).Concat(Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories));

    /// <summary>The relay process runs the bug-report relay on the port after the Photon relay's.</summary>
    private static string ReportsNextTo(string server)
        => $"http://127.0.0.1:{int.Parse(server.Substring(server.LastIndexOf(':') + 1)) + 1}/report";

    private static void PointBugReportsAtRelay(string url)
    {
        string cfg = Path.Combine(Paths.ConfigPath, "brineno.repo.latejoinplus.cfg");
        var lines = File.Exists(cfg) ? File.ReadAllLines(cfg).Where(l => !l.StartsWith("RelayUrl")).ToList() : new List<string>();
        int section = lines.IndexOf("[Bug reports]");
        if (section < 0) { lines.Add("[Bug reports]"); section = lines.Count - 1; }
        lines.Insert(section + 1, "RelayUrl = " + url);
        File.WriteAllLines(cfg, lines);
    }

    /// <summary>The open MenuLib pages, the player rows on the game's open pages (lobby list, pause sliders) and the last Steam overlay asked for.</summary>
    private static void PrintMenus()
    {
        foreach (var page in MenuLib.StandIn.Menus.OpenPages)
            foreach (var element in MenuLib.StandIn.Menus.Elements(page))
                Console.WriteLine("  [" + element.Text + "]");
        foreach (var name in UnityEngine.Object.FindObjectsOfType<MenuPlayerListed>().Select(row => row.playerName)
                     .Concat(UnityEngine.Object.FindObjectsOfType<MenuSlider>().Select(slider => slider.elementNameText)))
            Console.WriteLine($"  row '{name.text}' #{ColorUtility.ToHtmlStringRGB(name.color)} scale {name.transform.lossyScale.y:0.00}");
        if (Steamworks.StandIn.Steam.LastOverlay != null) Console.WriteLine("  Steam overlay: " + Steamworks.StandIn.Steam.LastOverlay);
    }

    private static void ReadInput()
    {
        string line;
        while ((line = Console.ReadLine()) != null) Commands.Enqueue(line);
        _inputClosed = true;
    }

    private static Dictionary<string, string> Options(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) continue;
            bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
            options[args[i].Substring(2)] = hasValue ? args[++i] : "";
        }
        return options;
    }
}
