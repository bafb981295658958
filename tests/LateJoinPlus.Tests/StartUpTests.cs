/*
 * Start-up tests for the plug-in's handling of other mods. Each test fakes another mod the way the
 * BepInEx chainloader would load it: either in memory (a dynamic assembly, a
 * Chainloader.PluginInfos entry, a live component and a Harmony prefix on Target) or on disk (a
 * saved assembly in a player's plugins folder). In-process tests run the start-up coroutines on
 * JoinQueue.Runner and poll the log with World.Until. Others start a separate Player process and
 * wait for lines in its output. Chainloader.PluginInfos is shared static state, so every entry a
 * test adds is removed in a finally block before the next test reads it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Join;
using LateJoinPlus.Moderation;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace LateJoinPlus.Tests
{
    public class StartUpTests
    {
        /// <summary>
        /// The one method every in-memory fake mod patches, so removal of a mod's patches can be
        /// checked by owner on a single known method.
        /// </summary>
        private static readonly MethodInfo Target = typeof(StartUpTests).GetMethod(nameof(Patched), BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// NoInlining keeps the empty body a real call, so a Harmony patch on it is not bypassed by
        /// inlined callers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Patched() { }

        /// <summary>
        /// The null-conditional turns an unpatched method, which has no patch info, into false
        /// instead of an exception.
        /// </summary>
        private static bool PatchedBy(MethodBase method, string owner) => Harmony.GetPatchInfo(method)?.Owners.Contains(owner) == true;

        /// <summary>The other mod's plug-in class, in an assembly of its own.</summary>
        private static TypeBuilder PluginType(AssemblyBuilder assembly, string guid, string name)
        {
            // Every fake type is called OtherMod in a module named GrpA; the names can repeat
            // because each call gets a fresh assembly.
            var type = assembly.DefineDynamicModule("GrpA").DefineType("OtherMod", TypeAttributes.Public, typeof(BaseUnityPlugin));
            // The fixed version makes the chainloader's log lines read "Name 1.0.0", which several
            // tests match exactly.
            type.SetCustomAttribute(new CustomAttributeBuilder(typeof(BepInPlugin).GetConstructors()[0], new object[] { guid, name, "1.0.0" }));
            // The chainloader and AddComponent both need a public parameterless constructor.
            type.DefineDefaultConstructor(MethodAttributes.Public);
            return type;
        }

        /// <summary>Another mod as the chainloader loads one: its plug-in class in an assembly of its own (ModSwitch stops a
        /// mod's whole assembly), listed and started, with a Harmony prefix of its own on Target.</summary>
        private static PluginInfo Install(string guid, string name)
        {
            // Run access keeps the assembly in memory; the "GrpA." prefix plus the guid gives each
            // fake mod its own assembly name.
            var type = PluginType(AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("GrpA." + guid), AssemblyBuilderAccess.Run), guid, name);
            // The prefix body is a lone ret, so the patch changes nothing when Target runs; it
            // only records Target as patched under the mod's id.
            type.DefineMethod("Prefix", MethodAttributes.Public | MethodAttributes.Static).GetILGenerator().Emit(OpCodes.Ret);
            var plugin = type.CreateType();
            // Location points at the test assembly, so code that reads a mod's file path finds a
            // file that exists.
            var info = new PluginInfo { Metadata = plugin.GetCustomAttribute<BepInPlugin>(), Location = Target.Module.Assembly.Location };
            // This entry is what makes the mod count as installed; it replaces any earlier entry
            // under the same guid.
            Chainloader.PluginInfos[guid] = info;
            // The plug-in runs as a component on a new GameObject, so destroying that object is
            // how it gets switched off.
            info.Instance = (BaseUnityPlugin)new GameObject(name).AddComponent(plugin);
            // The Harmony id equals the guid, which is the owner that PatchedBy looks for.
            new Harmony(guid).Patch(Target, new HarmonyMethod(plugin.GetMethod("Prefix")));
            return info;
        }

        /// <summary>Another mod installed into a player's BepInEx/plugins: an assembly of its own holding one plug-in class,
        /// which, given a game method, patches it with a Harmony prefix as it starts.</summary>
        private static void InstallFor(string player, string guid, string name, Type patchedType = null, string patchedMethod = null)
        {
            World.Start();
            // Unlike the Run builder in Install, this builder can Save to disk, which the player's
            // own game process needs in order to load the mod from its plugins folder.
            var assembly = new PersistedAssemblyBuilder(new AssemblyName("GrpA." + guid), typeof(object).Assembly);
            var type = PluginType(assembly, guid, name);
            if (patchedType != null)
            {
                // The class-level HarmonyPatch(Type, string) attribute names the game method, so
                // PatchAll on this assembly applies the class's Prefix to it.
                type.SetCustomAttribute(new CustomAttributeBuilder(typeof(HarmonyPatch).GetConstructor(new[] { typeof(Type), typeof(string) }), new object[] { patchedType, patchedMethod }));
                type.DefineMethod("Prefix", MethodAttributes.Public | MethodAttributes.Static).GetILGenerator().Emit(OpCodes.Ret);
                // The emitted Awake does new Harmony(guid).PatchAll(typeof(OtherMod).Assembly), so
                // the patch goes on when Unity wakes the plug-in component as the mod starts.
                var awake = type.DefineMethod("Awake", MethodAttributes.Private).GetILGenerator();
                awake.Emit(OpCodes.Ldstr, guid);
                awake.Emit(OpCodes.Newobj, typeof(Harmony).GetConstructor(new[] { typeof(string) }));
                awake.Emit(OpCodes.Ldtoken, type);
                awake.Emit(OpCodes.Call, typeof(Type).GetMethod(nameof(Type.GetTypeFromHandle)));
                awake.Emit(OpCodes.Callvirt, typeof(Type).GetProperty(nameof(Type.Assembly)).GetMethod);
                awake.Emit(OpCodes.Callvirt, typeof(Harmony).GetMethod(nameof(Harmony.PatchAll), new[] { typeof(Assembly) }));
                awake.Emit(OpCodes.Ret);
            }
            // The type must be finished before Save; without a patched method the mod only carries
            // its plug-in attribute and constructor.
            type.CreateType();
            string plugins = Path.Combine(World.Root, "players", player, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            // Named after the guid, for example nolra.latejoin.dll.
            assembly.Save(Path.Combine(plugins, guid + ".dll"));
        }

        /// <summary>A player with RepoCasino installed beside LateJoinPlus and this choice saved in LateJoinPlus's config.</summary>
        private static Player WithCasino(string name, ulong steam, string mode)
        {
            InstallFor(name, "y_meny_IJJu3a.Casino", "RepoCasino");
            Directory.CreateDirectory(Config(name));
            // Writes the section and key the plug-in reads the player's conflict choice from; the
            // tests later read this same file to see the choice rewritten.
            File.WriteAllText(Path.Combine(Config(name), Plugin.Guid + ".cfg"), "[Mod conflicts]\n\nRepoCasino = " + mode + "\n");
            // The player starts only after the mod and the config exist, so its start-up sees
            // both.
            return new Player(name, steam);
        }

        private static string Config(string player) => Path.Combine(World.Root, "players", player, "BepInEx", "config");

        [Fact]
        public void SupersededAndOldSeparateModsAreSwitchedOffAndKeptOff()
        {
            World.Hosting();
            var log = World.LogFrom();
            // Reads the private Superseded map by reflection so the same map the plug-in uses can
            // be handed to OtherLateJoinMods.TakeOver.
            var superseded = (Dictionary<string, string>)typeof(Plugin).GetField("Superseded", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var other = Install("nolra.latejoin", "LateJoin (Nolra)");
            // The prefix is taken now because the mod's instance is destroyed below, after which
            // other.Instance.GetType() can no longer be called.
            var prefix = other.Instance.GetType().GetMethod("Prefix");
            var guard = Install(Parts.LobbyGuardGuid, "Lobby Guard");
            // An entry with metadata only, and no instance or location, is enough for the
            // admin-mod note.
            Chainloader.PluginInfos[AdminHub.RepoAdminMenuGuid] = new PluginInfo { Metadata = new BepInPlugin(AdminHub.RepoAdminMenuGuid, "RepoAdminMenu", "1.0.0") };
            // The property the other mod publishes; the test expects it cleared once that mod is
            // switched off.
            PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["LateJoin(Nolra).on"] = true });
            try
            {
                // The coroutines are started directly so the test controls when the takeover runs.
                JoinQueue.Runner.StartCoroutine(AdminHub.NoteOtherAdminMod());
                JoinQueue.Runner.StartCoroutine(Parts.TakeOver());
                JoinQueue.Runner.StartCoroutine(OtherLateJoinMods.TakeOver(superseded));
                Assert.True(World.Until(() => log().Any(l => l.Contains("LateJoin (Nolra) was switched off so that only LateJoinPlus handles late joining. You can uninstall it.")), 8));
                Assert.Contains(log(), l => l.Contains("the separate Lobby Guard was switched off. You can uninstall it."));
                Assert.Contains(log(), l => l.Contains("[Admin] RepoAdminMenu is installed too."));
                Assert.False(PatchedBy(Target, Parts.LobbyGuardGuid));
                // The guard mod's component is only disabled, while the other mod's object is
                // destroyed, as checked below.
                Assert.False(guard.Instance.enabled);
                Assert.False(PatchedBy(Target, "nolra.latejoin"));
                // Unity's overloaded == makes a destroyed component equal null, so this proves the
                // mod's object was destroyed.
                Assert.True(World.Until(() => other.Instance == null && PhotonNetwork.LocalPlayer.CustomProperties["LateJoin(Nolra).on"] == null, 2));

                // The switched-off mod patches again later: the next sweep takes it off again.
                log = World.LogFrom();
                new Harmony("nolra.latejoin").Patch(Target, new HarmonyMethod(prefix));
                // The count is 1 because only the single prefix re-added above has to be removed.
                Assert.True(World.Until(() => log().Any(l => l.Contains("[Conflicts] Kept LateJoin (Nolra) switched off: 1 patch(es) removed")), 8));
                Assert.False(PatchedBy(Target, "nolra.latejoin"));
            }
            finally
            {
                Chainloader.PluginInfos.Remove("nolra.latejoin");
                Chainloader.PluginInfos.Remove(Parts.LobbyGuardGuid);
                Chainloader.PluginInfos.Remove(AdminHub.RepoAdminMenuGuid);
                // The other mod's object is already destroyed, so only the guard's GameObject is
                // left to remove.
                UnityEngine.Object.Destroy(guard.Instance.gameObject);
            }
        }

        [Fact]
        public void AModInTheirPluginsFolderIsLoadedAndOneThatDoesTheSameJobSwitchedOff()
        {
            // The mod is saved before the player process starts, so that process's chainloader
            // finds it.
            InstallFor("Lena", "nolra.latejoin", "LateJoin (Nolra)");
            using var player = new Player("Lena", 76561190000000115);
            Assert.True(player.WaitFor("LateJoin (Nolra) was switched off so that only LateJoinPlus handles late joining. You can uninstall it.", 20));
            // Shows the mod really loaded before being switched off, not that it was skipped.
            Assert.Contains("[Info   :   BepInEx] Loading [LateJoin (Nolra) 1.0.0]", player.Lines);
        }

        [Fact]
        public void APlayerLimitModAndRepoAdminMenuInstalledBesideAreTakenOverAtStart()
        {
            // The fake mod patches GameManager.SetMaxPlayers in its Awake, which is the single
            // patch the next assertion counts.
            InstallFor("Mira", "ozoka.moreplayers", "MorePlayers", typeof(GameManager), nameof(GameManager.SetMaxPlayers));
            InstallFor("Mira", "proferabg.REPO.RepoAdminMenu", "RepoAdminMenu");
            using var player = new Player("Mira", 76561190000000116);
            Assert.True(player.WaitFor("MorePlayers is installed: LateJoinPlus Max Players (10) takes over, so its 1 patch(es) are switched off", 20));
            // The chainloader starts a mod that LateJoinPlus names as a dependency before LateJoinPlus.
            var lines = player.Lines.ToList();
            int mod = lines.IndexOf("[Info   :   BepInEx] Loading [MorePlayers 1.0.0]");
            // Fails if the other mod never logged its load (index -1) or logged it after the
            // plug-in; if the plug-in's line is missing, the upper bound becomes -2 and nothing
            // passes.
            Assert.InRange(mod, 0, lines.IndexOf("[Info   :   BepInEx] Loading [LateJoinPlus " + Plugin.Version + "]") - 1);
            Assert.True(player.WaitFor("RepoAdminMenu is installed too. LateJoinPlus has its own Admin page now", 10));
        }

        [Fact]
        public void ConflictPopUpAsksAtTheMainMenuSavesTheChoiceAndClosesTheGame()
        {
            using (var player = WithCasino("Askia", 76561190000000111, "Ask"))
            {
                Assert.True(player.WaitFor("[Conflicts] Asked what to do about: RepoCasino 1.0.0.", 20));
                // Commands go to the game process through Send, and their results are read from
                // its output lines.
                player.Send("screen");
                Assert.True(player.WaitFor("Keep RepoCasino", 5));
                player.Send("click Keep LateJoinPlus");
                // The half-second wait gives the pop-up time to change after the click before the
                // screen is read again.
                player.Send("wait 0.5");
                player.Send("screen");
                Assert.True(player.WaitFor("Saved. The game closes in", 5));
                Assert.True(World.Until(() => player.Exited, 10), "the game did not close");
                // The saved value is the click's choice, replacing the Ask written by WithCasino.
                Assert.Contains("RepoCasino = KeepLateJoinPlus", File.ReadAllText(Path.Combine(Config("Askia"), Plugin.Guid + ".cfg")));
            }

            // The next start: the preloader holds RepoCasino back, nothing asks, and the run starts.
            using var again = new Player("Askia", 76561190000000111);
            Assert.True(again.WaitFor("Held back RepoCasino: you chose to keep LateJoinPlus.", 20));
            again.Send("host askia");
            again.Send("wait 8");
            again.Send("level");
            again.Send("wait 10");
            again.Send("status");
            // On failure, the whole output is shown.
            Assert.True(again.WaitFor("Level - Manor (", 40), string.Join("\n", again.Lines));
            // Neither a load of the conflicting mod nor any conflict line may appear in the second
            // run.
            Assert.DoesNotContain(again.Lines, l => l.Contains("Loading [RepoCasino") || l.Contains("[Conflicts]"));
        }

        [Fact]
        public void KeptConflictLeavesThePlugInOffAndItsNoticeTakesTheChoiceBack()
        {
            using var player = WithCasino("Kepa", 76561190000000112, "KeepRepoCasino");
            Assert.True(player.WaitFor("LateJoinPlus is off: you chose to keep RepoCasino. Late joining stays off too.", 20));
            player.Send("screen");
            Assert.True(player.WaitFor("LateJoinPlus is off because RepoCasino is installed.", 5));
            // "loaded. Late join" is the plug-in's started line, also used below, so its absence
            // shows the plug-in stayed off.
            Assert.DoesNotContain(player.Lines, l => l.Contains("loaded. Late join"));
            Assert.Contains("[Info   :   BepInEx] Loading [RepoCasino 1.0.0]", player.Lines);
            player.Send("click Use LateJoinPlus instead");
            Assert.True(World.Until(() => player.Exited, 10), "the game did not close");
            // The notice's button flips the saved choice the other way before the game closes.
            Assert.Contains("RepoCasino = KeepLateJoinPlus", File.ReadAllText(Path.Combine(Config("Kepa"), Plugin.Guid + ".cfg")));
        }

        [Fact]
        public void ALoadedConflictingModMakesMenuButtonsAndLevelChangesInert()
        {
            World.InLobby();
            const string casino = "y_meny_IJJu3a.Casino";
            // Only a registry entry is needed; nothing runs for that mod, yet the start button and
            // level changes must do nothing.
            Chainloader.PluginInfos[casino] = new PluginInfo { Metadata = new BepInPlugin(casino, "RepoCasino", "1.0.0"), Location = Target.Module.Assembly.Location };
            try
            {
                // Start would begin the start countdown; a level change would leave the lobby at once.
                MenuPageLobby.instance.startButton.OnSelect();
                RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Shop);
                World.Frames(0.2f);
                Assert.False(RunControl.CountingDown);
                Assert.True(SemiFunc.RunIsLobbyMenu());
            }
            finally { Chainloader.PluginInfos.Remove(casino); }
        }

        [Fact]
        public void PatchesAModRemovedArePutBack()
        {
            World.Start();
            var log = World.LogFrom();
            var onSelect = AccessTools.Method(typeof(MenuButton), "OnSelect");
            // The plug-in's own prefixes are counted first, so the repair can be compared with the
            // state before removal.
            int ours = Harmony.GetPatchInfo(onSelect).Prefixes.Count(p => p.owner == Plugin.Guid);
            // Unpatching with Plugin.Guid as the owner removes only the plug-in's prefixes;
            // "grpA.remover" is just the instance making the call.
            new Harmony("grpA.remover").Unpatch(onSelect, HarmonyPatchType.Prefix, Plugin.Guid);
            Assert.False(PatchedBy(onSelect, Plugin.Guid));
            JoinQueue.Runner.StartCoroutine(PatchRepair.CheckAfterStartup());
            // Put back by this check, or sooner by ModSwitch's sweep while another mod was switched off lately.
            Assert.True(World.Until(() => log().Any(l => l.Contains("Put back " + ours + " ")), 15), "the patches were not put back");
            // The same count, not more, shows nothing was added twice.
            Assert.Equal(ours, Harmony.GetPatchInfo(onSelect).Prefixes.Count(p => p.owner == Plugin.Guid));
        }

        [Fact]
        public void KeysAndVersionsOfOtherModsThatClashAreWarnedAboutInTheLogAndOnTheOverview()
        {
            World.InLobby();
            var log = World.LogFrom();
            string cfg = Path.Combine(Paths.ConfigPath, "grpA.keys.cfg");
            // A BepInEx-style config whose key equals the plug-in's menu key, so a clash can be
            // found by reading config files.
            File.WriteAllText(cfg, "[Keys]\n\n## Opens it.\n# Setting type: KeyCode\n# Default value: F1\nOpenKey = " + ModConfig.MenuKey.Value + "\n");
            Chainloader.PluginInfos["grpA.keys"] = new PluginInfo { Metadata = new BepInPlugin("grpA.keys", "Key Mod", "1.0.0"), Location = Target.Module.Assembly.Location };
            // A version the plug-in marks with KnownConflicts.TooOld on the overview.
            Chainloader.PluginInfos["REPOLib"] = new PluginInfo { Metadata = new BepInPlugin("REPOLib", "REPOLib", "4.2.0"), Location = Target.Module.Assembly.Location };
            // Dropped so the clash check reads the new files; it is dropped again in finally so
            // later tests don't see them.
            KeyClashes.Invalidate();
            try
            {
                JoinQueue.Runner.StartCoroutine(KeyClashes.LogLater());
                Assert.True(World.Until(() => log().Any(l => l.Contains("Key " + ModConfig.MenuKey.Value
                    + " is LateJoinPlus's LJ+ menu key and also Key Mod's OpenKey: one press does both.")), 10));
                UnityEngine.StandIn.Keys.Press(ModConfig.MenuKey.Value);
                Assert.True(World.Until(() => MenuLib.StandIn.Menus.OpenPages.Count > 0, 3), "the LJ+ menu did not open");
                string overview = string.Join("\n", MenuLib.StandIn.Menus.OpenPages.SelectMany(p => MenuLib.StandIn.Menus.Elements(p)).Select(e => e.Text));
                Assert.Contains("LJ+ menu, and Key Mod's OpenKey: one press does both.", overview);
                Assert.Contains("REPOLib 4.2.0  " + KnownConflicts.TooOld, overview);
            }
            finally
            {
                // Presses Close up to five times, a fifth of a second apart, stopping once no page
                // is open or Press returns false.
                for (int i = 0; i < 5 && MenuLib.StandIn.Menus.OpenPages.Count > 0 && MenuLib.StandIn.Menus.Press("Close"); i++) World.Frames(0.2f);
                Chainloader.PluginInfos.Remove("grpA.keys");
                Chainloader.PluginInfos.Remove("REPOLib");
                File.Delete(cfg);
                KeyClashes.Invalidate();
            }
        }

        [Fact]
        public void OldSettingsAndDataAreMovedOnceAtStart()
        {
            const string name = "Mig";
            string root = Path.Combine(World.Root, "players", name), config = Config(name);
            string oldProfile = Path.Combine(root, "user", "LateJoinPlus", "OldProfile");
            Directory.CreateDirectory(config);
            Directory.CreateDirectory(oldProfile);
            // Old-format settings: CallVolume 1.5 is expected back as CallVolumePercent = 150, and
            // TalkToEveryoneKey as TalkToEveryoneHoldKey.
            File.WriteAllText(Path.Combine(config, Plugin.Guid + ".cfg"), "[Calls]\nCallVolume = 1.5\nHearLobbyInCalls = true\nOutsideCallVolume = 0\n"
                + "PhoneKey = Home\nTalkToEveryoneKey = J\n\n[Players]\nMaxPlayersEnabled = false\n\n[Lobby Guard]\nBlockedSteamIds = 76561190000000151\n");
            // A player limit of 12 in the other mod's config is expected to switch Max Players on
            // at 12.
            File.WriteAllText(Path.Combine(config, "ozoka.moreplayers.cfg"), "[General]\nMax Players = 12\n");
            // Two more blocked IDs in the separate guard's config, added to the one in the
            // plug-in's own list.
            File.WriteAllText(Path.Combine(config, Parts.LobbyGuardGuid + ".cfg"), "[General]\nBlockedSteamIds = 76561190000000152, 76561190000000153\n");
            // Old profile data as a tab-separated ID and note.
            File.WriteAllText(Path.Combine(oldProfile, "notes.txt"), "76561190000000154\told note\n");

            using (var player = new Player(name, 76561190000000113))
            {
                Assert.True(player.WaitFor("loaded. Late join", 20));
                Assert.Contains(player.Lines, l => l.Contains("Max Players switched on at 12 (MorePlayers' setting)."));
                // Counts only the guard config's two IDs, not the one already in the plug-in's own
                // list.
                Assert.Contains(player.Lines, l => l.Contains("Copied 2 Steam ID(s) from the separate Lobby Guard's block list."));
                Assert.Contains(player.Lines, l => l.Contains("Moderation files from 1 mod profile folder(s) are now in"));
            }
            string cfg = File.ReadAllText(Path.Combine(config, Plugin.Guid + ".cfg"));
            foreach (string line in new[] { "CallVolumePercent = 150", "OutsideCallVolume = 25", "PhoneKey = P", "TalkToEveryoneHoldKey = J",
                         "MaxPlayersEnabled = true", "MaxPlayers = 12", "BlockedSteamIds = \n" })
                Assert.Contains(line, cfg);
            // The leading newline keeps this from matching inside "OutsideCallVolume = ".
            Assert.DoesNotContain("\nCallVolume = ", cfg);
            Assert.DoesNotContain("TalkToEveryoneKey", cfg);
            string shared = Path.Combine(root, "user", "LateJoinPlus", "Shared");
            string blocked = File.ReadAllText(Path.Combine(shared, "blocked.txt"));
            Assert.All(new[] { "76561190000000151", "76561190000000152", "76561190000000153" }, id => Assert.Contains(id, blocked));
            Assert.Contains("old note", File.ReadAllText(Path.Combine(shared, "notes.txt")));
            // The marker left in the old folder is what keeps the move from running a second time.
            Assert.True(File.Exists(Path.Combine(oldProfile, "moved-to-Shared.txt")));
        }

        [Fact]
        public void EachLevelEndsWithAReportOfItsJoins()
        {
            World.InLobby();
            World.InLevel();
            // The name is read before NextLevel changes the current level.
            string level = RunManager.instance.levelCurrent.name;
            using var joiner = new Player("Rhea", 76561190000000114);
            joiner.Join();
            Assert.True(World.Logged("Late joiner Rhea finished loading", 30));
            // Log reading starts after the join finished, so the report searched for is the one
            // the level change writes.
            var log = World.LogFrom();
            StandIn.Game.NextLevel();
            Assert.True(World.Until(() => log().Any(l => l.Contains("[Report] Level '" + level + "': OK | joins 1 (1 with LateJoinPlus), loaded 1 (")), 10));
        }
    }
}
