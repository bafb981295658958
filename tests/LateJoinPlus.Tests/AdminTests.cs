/*
 * Drives the mod's Admin panel the way a player would and checks each action against the live game
 * state. It presses keys, clicks panel text through the test GUI, and then waits a few frames so
 * the host can act before asserting. Moderator cases first promote a joined player and widen their
 * grant, then always revoke it in a finally. The RepoAdminMenu namespaces at the end supply the
 * members that AdminRelay finds by name and record every call, so a test can see whom the relayed
 * action touched and whose game it ran as.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Moderation;
using Photon.Pun;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace LateJoinPlus.Tests
{
    public class AdminTests
    {
        // A click on the Admin panel, then a few frames for the host to carry it out.
        internal static void Click(string text, float seconds = 0.3f)
        {
            // The click lands first and the frames run after it, so the assertion below runs only
            // once the host has had time to act on it.
            Gui.Click(text);
            World.Frames(seconds);
            // The check comes after the wait, so a label that was never on screen fails here,
            // naming the text that was missing.
            Assert.True(Gui.LastClicked != null, "nothing to click showing " + text);
        }

        internal static void OpenPanel()
        {
            Keys.Press(KeyCode.F8);
            // Polls for up to two seconds. Clicking Home then puts every test on the same starting
            // page, whatever page the panel last showed.
            Assert.True(World.Until(() => AdminPanel.IsOpen, 2), "the Admin key didn't open the Admin panel");
            Click("Home");
        }

        internal static void ClosePanel()
        {
            Keys.Press(KeyCode.Escape);
            // No assertion here, because this also runs from finally blocks after another
            // assertion may already have failed.
            World.Until(() => !AdminPanel.IsOpen, 2);
        }

        /// <summary>
        /// Looks players up by their in-game playerName. It returns null until the joiner's avatar
        /// has spawned, so callers poll on it.
        /// </summary>
        private static PlayerAvatar AvatarOf(string name)
            => GameDirector.instance.PlayerList.FirstOrDefault(p => p != null && p.playerName == name);

        [Fact]
        public void J50_AdminKeyAndPauseMenuButtonOpenThePanelWithItsPages()
        {
            World.InLevel();
            OpenPanel();
            try
            {
                Assert.Contains(Gui.Controls, c => c.Text == "HEAL EVERYONE");
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                // Each label must switch AdminPanel.Current to the enum value with the same name.
                // Ending on Home leaves the panel where OpenPanel left it.
                foreach (var page in new[] { "Lobby", "Players", "Upgrades", "Spawn", "Items", "Run", "World", "Home" })
                {
                    Click(page);
                    Assert.Equal(page, AdminPanel.Current.ToString());
                }
                // A star on the Spawn page keeps that entry in the favourites file.
                string favourites = Path.Combine(World.Root, "BepInEx", "config", "LateJoinPlus-admin-favourites.txt");
                Click("Spawn");
                // An empty star adds the entry to the file. After that the same button shows a
                // filled star, which removes the entry again, so the file ends empty.
                Click("☆");
                Assert.True(File.Exists(favourites) && File.ReadAllText(favourites).Trim().Length > 0, "no favourite saved");
                Click("★");
                Assert.Equal("", File.ReadAllText(favourites).Trim());
            }
            finally { ClosePanel(); }
            Assert.False(AdminPanel.IsOpen);

            // Escape opens the game's pause page, where MenuLib has added the ADMIN title button
            // (once the panel's hold on the game's keys has run out).
            World.Frames(0.3f);
            Keys.Press(KeyCode.Escape);
            World.Frames(0.2f);
            try
            {
                // Press returns false when no button with that text is on any open page, so a
                // missing MenuLib button fails with a message rather than a null error.
                Assert.True(MenuLib.StandIn.Menus.Press("ADMIN"), "no ADMIN button on the pause page");
                Assert.True(World.Until(() => AdminPanel.IsOpen, 2));
            }
            finally
            {
                ClosePanel();
                // Also closes the pause page, which would otherwise stay open into the next test.
                MenuManager.instance.PageCloseAll();
            }
        }

        [Fact]
        public void J51_PlayerActionsOfTheHostAndOfAModeratorChangeTheGame()
        {
            World.InLevel();
            using var fay = new Player("Fay", 76561190000000601);
            fay.Join();
            // The avatar and its tumble setup must both be ready, and the joiner's game must speak
            // the moderation protocol, before promotion can work.
            Assert.True(World.Until(() => AvatarOf("Fay") != null && AvatarOf("Fay").tumble.setupDone
                && Hub.SpeaksModeration(AvatarOf("Fay").photonView.OwnerActorNr), 30), "Fay has no character");
            var me = PlayerAvatar.instance;

            // A moderator allowed Admin asks from their own panel; the host's game heals.
            Assert.True(Hub.Promote(AvatarOf("Fay").photonView.OwnerActorNr, out _));
            var grant = Grants.ForSteam(fay.Steam.ToString());
            try
            {
                // ORs Admin into the caps the grant already has, leaving its other rights in
                // place.
                Hub.SetCaps(grant, grant.Caps | Caps.Admin);
                // Matches the tail of the line the moderator's game prints once the new right
                // arrives.
                Assert.True(fay.WaitFor("Admin).", 20), "Fay didn't get Admin");
                me.playerHealth.Hurt(60, false);
                // From full health, a 60-point hurt leaves 40. The heal below must bring it back
                // to 100.
                Assert.Equal(40, me.playerHealth.health);
                // Each string is a script step run in the moderator's own process: open the panel,
                // wait, go Home, press heal, close.
                foreach (string step in new[] { "key F8", "wait 0.5", "click Home", "wait 0.3", "click HEAL EVERYONE", "wait 0.3", "key Escape" })
                    fay.Send(step);
                // The host's log tags the action with the moderator's name and role, which shows
                // it was carried out on the host.
                Assert.True(World.Logged("Fay (moderator) healall: done", 20));
                Assert.True(World.Until(() => me.playerHealth.health == 100, 2), "the moderator's heal didn't heal");
            }
            finally { Hub.Revoke(grant); }

            me.playerHealth.Hurt(60, false);
            OpenPanel();
            try
            {
                // The host's own panel. A second 60-point hurt just before this proves this heal,
                // not the moderator's one.
                Click("HEAL");
                Assert.True(World.Until(() => me.playerHealth.health == 100, 2), "HEAL didn't heal");

                Click("Players");
                Click("Fay");
                Click("UPGRADES  >");
                // The longer one-second wait lets the upgrade level reach the stats and the
                // avatar's maximum health.
                Click("30", 1f);
                // Upgrade levels are keyed by the player's Steam ID as a string. The asserted 700
                // is the maximum health after 30 health upgrades.
                Assert.Equal(30, StatsManager.instance.playerUpgradeHealth[fay.Steam.ToString()]);
                Assert.Equal(700, AvatarOf("Fay").playerHealth.maxHealth);

                Click("Players");
                Click("KNOCK OVER");
                Assert.True(AvatarOf("Fay").tumble.isTumbling);
                // Kill needs a second click.
                Click("KILL");
                // One KILL click only arms the action and shows SURE?. The player must still be
                // alive at this point.
                Assert.False(AvatarOf("Fay").deadSet);
                Click("SURE?");
                Assert.True(World.Until(() => AvatarOf("Fay").deadSet, 3), "KILL didn't kill");
            }
            finally { ClosePanel(); }
        }

        [Fact]
        public void J52_WorldRulesAndPowersHoldUntilSwitchedOff()
        {
            World.InLevel();
            using var gus = new Player("Gus", 76561190000000602);
            gus.Join();
            // The joiner must report admin features before a per-player power can be sent to their
            // game.
            Assert.True(World.Until(() => AvatarOf("Gus") != null && AdminHub.HasAdminFeatures(AvatarOf("Gus").photonView.OwnerActorNr), 30), "Gus isn't ready");
            // The level's duck, spawned as the game's enemy director does.
            var parent = EnemyDirector.instance.enemiesSpawned.First();
            parent.GetComponent<PhotonView>().RPC("SpawnRPC", RpcTarget.All);
            var duck = parent.Enemy.GetComponent<EnemyDuck>();
            // stateTimer is a private field, so it is read by reflection to watch whether the
            // duck's state is counting down.
            var thinking = AccessTools.Field(typeof(EnemyDuck), "stateTimer");
            OpenPanel();
            try
            {
                Click("Enemies are frozen");
                Click("No tumbling");
                // WorldBits is a bit mask, and the Freeze bit must be set after the first toggle.
                Assert.NotEqual(0, AdminState.WorldBits & AdminState.Freeze);
                duck.UpdateState(EnemyDuck.State.Investigate);
                World.Frames(1f);
                // A full second later the timer still reads exactly 5, so freezing stops it from
                // ticking down.
                Assert.Equal(5f, (float)thinking.GetValue(duck));
                PlayerAvatar.instance.tumble.TumbleSet(true, false);
                // TumbleSet is called directly, and the No tumbling rule must undo it.
                Assert.False(PlayerAvatar.instance.tumble.isTumbling);

                // A power that runs on the player's own game goes there.
                Click("Players");
                Click("Gus");
                Click("God mode");
                // The power runs in the joiner's own game, so its confirmation is read from that
                // process's output.
                Assert.True(gus.WaitFor("Our powers from the host: God mode", 20));

                Click("World");
                Click("Turn every switch and power off");
                // Every world bit is cleared, and the per-player powers are cleared too, as the
                // next wait shows.
                Assert.Equal(0, AdminState.WorldBits);
                Assert.True(gus.WaitFor("Our powers from the host: none", 20));
                World.Frames(1f);
                // The same one-second wait now lowers the timer, which proves the freeze was
                // lifted.
                Assert.True((float)thinking.GetValue(duck) < 5f, "the duck is still frozen");
            }
            finally
            {
                ClosePanel();
                // Clears the rules again in case an assertion failed before the panel switched
                // them off, so no later test starts frozen.
                AdminState.AllOff();
                parent.GetComponent<PhotonView>().RPC("DespawnRPC", RpcTarget.All);
            }
        }

        [Fact]
        public void J53_MoneyExtractionSpawnAndShopFromThePanel()
        {
            World.InLevel();
            // Baselines are read before the panel opens, so each check below is relative to this
            // level's own state.
            int money = AdminRun.Money;
            int grenades = Object.FindObjectsOfType<ItemAttributes>().Count(i => i.name == "Item Grenade");
            int vases = Object.FindObjectsOfType<ValuableObject>().Length;
            OpenPanel();
            try
            {
                Click("+10K", 1f);
                // A +10K click raises the run's currency stat by 10.
                Assert.Equal(money + 10, StatsManager.instance.runStats["currency"]);
                Click("Open the next extraction point");
                Assert.True(RoundDirector.instance.extractionPointActive);

                Click("Spawn");
                Click("Grenade");
                // Grenades are counted by object name, so one click must add exactly one.
                Assert.Equal(grenades + 1, Object.FindObjectsOfType<ItemAttributes>().Count(i => i.name == "Item Grenade"));
                Click("Vase");
                Assert.Equal(vases + 1, Object.FindObjectsOfType<ValuableObject>().Length);

                Click("Run");
                Click("The shop");
                // Travelling to the shop needs a confirmation click, like KILL.
                Click("Sure?");
                // Changing level takes a while, so this polls for up to 20 seconds.
                Assert.True(World.Until(() => SemiFunc.RunIsShop(), 20), "not in the shop");
            }
            finally { ClosePanel(); }
        }

        [Fact]
        public void J54_AdminMenuActionOfAModeratorRunsOnTheHostOnlyWithTheRight()
        {
            // The third-party admin menu isn't here: RepoAdminMenu below stands in for it with the members AdminRelay
            // looks up by name. The moderator's game (an example process) can't load it, so the host is handed that
            // game's "a.do" message as its Photon client would receive it.
            World.InLevel();
            // Listing the menu's GUID in the chainloader makes it look installed. The finally
            // removes it so other tests see it as absent.
            Chainloader.PluginInfos[AdminRelay.RamGuid] = new PluginInfo { Metadata = new BepInPlugin(AdminRelay.RamGuid, "RepoAdminMenu", "1.0.0") };
            using var ida = new Player("Ida", 76561190000000603);
            Grant grant = null;
            try
            {
                // What Hub.Listen does once Photon is up, if that was before this test listed the menu.
                if (!AdminRelay.Installed) AdminRelay.Init(new Harmony(Plugin.Guid));
                Assert.True(AdminRelay.Installed);
                ida.Join();
                Assert.True(World.Until(() => AvatarOf("Ida") != null && Hub.SpeaksModeration(AvatarOf("Ida").photonView.OwnerActorNr), 30), "Ida isn't ready");
                var avatar = AvatarOf("Ida");
                int actor = avatar.photonView.OwnerActorNr;
                // Feeds the host's Photon client an event from the moderator's actor. Its content
                // is "a.do", the action name and its arguments with nulls dropped: for example
                // ["p:<steam>"] for a heal, or ["p:<steam>", "u:Jump"] for an upgrade.
                void Ask(string action = "PlayerUtil.healPlayer", string extra = null)
                {
                    var message = new EventData { Code = 174 };
                    message[254] = actor;
                    message[245] = new object[] { "a.do", action, new[] { "p:" + ida.Steam, extra }.Where(w => w != null).ToArray() };
                    PhotonNetwork.NetworkingClient.OnEvent(message);
                }

                Assert.True(Hub.Promote(actor, out _));
                grant = Grants.ForSteam(ida.Steam.ToString());
                // Promotion alone doesn't carry the AdminMenu right, so this first request must be
                // refused and must not reach the menu's heal.
                Ask();
                Assert.True(World.Logged("Ida asked for an Admin Menu action without the permission (refused).", 2));
                Assert.Empty(RepoAdminMenu.Utils.PlayerUtil.Healed);

                // Adds only AdminMenu to the grant's caps. The moderator's game must receive it
                // before the request is sent again.
                Hub.SetCaps(grant, grant.Caps | Caps.AdminMenu);
                Assert.True(ida.WaitFor("Admin Menu).", 20), "the Admin Menu right didn't reach the moderator");
                Ask();
                Assert.True(World.Logged("Ida (moderator) do: Heal Ida: done.", 2));
                // The host ran the menu's own action on its copy of the player, acting as the moderator.
                Assert.Equal(new[] { (avatar, avatar) }, RepoAdminMenu.Utils.PlayerUtil.Healed);
                // The recorded acting avatar equals the target rather than the host's own avatar,
                // so the action ran as the moderator's copy and not as the host.
                Assert.NotEqual(avatar, PlayerAvatar.instance);
                // The upgrade action is hooked on the host as well.
                Ask("UpgradeUtil.UpgradeLevel", "u:Jump");
                Assert.True(World.Logged("Ida (moderator) do: Upgrade Ida: done.", 2));
                Assert.Equal(new[] { (avatar, "Jump") }, RepoAdminMenu.Utils.UpgradeUtil.Upgraded);
            }
            finally
            {
                // grant is still null if setup failed before promotion, and then there is nothing
                // to revoke.
                if (grant != null) Hub.Revoke(grant);
                Chainloader.PluginInfos.Remove(AdminRelay.RamGuid);
            }
        }
    }
}

namespace RepoAdminMenu
{
    // Stands in for the third-party admin menu: only what AdminRelay opens up by name.
    public static class Menu
    {
        /// <summary>
        /// NoInlining keeps each of these a real call that a Harmony patch can hook. The body only
        /// calls the game's master-client check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void toggleMenu() => SemiFunc.IsMasterClientOrSingleplayer();
    }
}

namespace RepoAdminMenu.Utils
{
    /// <summary>
    /// Its recorded list is static, so entries remain for the rest of the test run.
    /// </summary>
    public static class PlayerUtil
    {
        // Whom the menu healed, and whose game it was acting as.
        public static readonly List<(PlayerAvatar, PlayerAvatar)> Healed = new List<(PlayerAvatar, PlayerAvatar)>();

        /// <summary>
        /// Records the target together with PlayerAvatar.instance at the moment of the call, which
        /// is how the test sees whose game the action ran as.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void healPlayer(PlayerAvatar avatar) => Healed.Add((avatar, PlayerAvatar.instance));
    }

    public static class UpgradeUtil
    {
        /// <summary>
        /// Only UpgradeId is needed, because the relay resolves upgrades by that name.
        /// </summary>
        public sealed class ModUpgrade
        {
            public string UpgradeId { get; set; }
        }

        // Whose upgrade went up, and which one.
        public static readonly List<(PlayerAvatar, string)> Upgraded = new List<(PlayerAvatar, string)>();

        /// <summary>
        /// Builds a new dictionary on each call, with Jump as its only entry.
        /// </summary>
        public static Dictionary<string, ModUpgrade> GetModUpgrades() => new Dictionary<string, ModUpgrade> { ["Jump"] = new ModUpgrade { UpgradeId = "Jump" } };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpgradeLevel(PlayerAvatar avatar, ModUpgrade upgrade) => Upgraded.Add((avatar, upgrade.UpgradeId));
    }
}
