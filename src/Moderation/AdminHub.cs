using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Menu;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Moderation;

// The AdminHub: the host's side of the Admin page, and a moderator's way to reach it.
//
// The host runs every admin action itself, whether it asked or a moderator with Admin did
// ("ad.do", answered with "ad.res"). Moderators are sent the admin state ("ad.state") or, with
// only Start setting, the "Only Staff Start" value ("ad.start"). Requests are rate-limited per
// sender.

/// <summary>
/// The script behind the Admin page: admin actions, the state moderators see, the
/// "Only Staff Start" setting, and the rate limit on moderators' requests.
/// </summary>
internal static class AdminHub
{
    /// <summary>The Admin protocol a host must have announced before a moderator may use the Admin page.</summary>
    internal const int Protocol = 1;

    /// <summary>Admin-page capability bits: 1 = can use the Admin page.</summary>
    internal const int Features = 1;

    /// <summary>The Admin protocol the host has announced.</summary>
    internal static int HostProtocol;

    /// <summary>The Admin-page capability bits each client has announced, by actor.</summary>
    private static readonly Dictionary<int, int> PlayerFeatures = new();

    /// <summary>Requests we made that have not been answered yet: id to a label for the status line.</summary>
    private static readonly Dictionary<int, string> Pending = new();

    private static int _nextId = 1;

    /// <summary>The newest "Only Staff Start" value the host sent.</summary>
    private static bool _remoteStaffStart;

    /// <summary>True while the host has state it has not yet sent to the moderators.</summary>
    private static bool _stateDirty;

    /// <summary>The host's "Only Staff Start" value last sent out.</summary>
    private static bool _lastStaffStart;

    /// <summary>When we last asked the host for its settings, so the request is rare.</summary>
    private static float _stateAskedAt = -999f;

    /// <summary>Clicks waiting a moment before they are sent (see <see cref="RequestSoon"/>).</summary>
    private static readonly Dictionary<string, (float at, string action, int target, string name, int n)> Soon = new();

    internal const string RepoAdminMenuGuid = "proferabg.REPO.RepoAdminMenu";

    internal static bool QuietDemo;

    static AdminHub()
    {
        // Any change to the admin state marks it dirty, so the next Tick sends it out.
        AdminState.Changed = () => _stateDirty = true;
    }

    private static bool Hosting => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

    internal static bool MayUse
    {
        get
        {
            if (!PhotonNetwork.InRoom) return false;
            // HostProtocol is 0 after Reset, so a moderator can't use the page until the host has
            // announced its protocol again.
            if (!PhotonNetwork.IsMasterClient) return Hub.ModeratorView && (Hub.May(Caps.Admin) || Hub.May(Caps.StartSetting)) && HostProtocol >= Protocol;
            return true;
        }
    }

    /// <summary>Only the host, or a moderator with Start setting, may change "Only Staff Start".</summary>
    internal static bool MaySetStart => Hosting || (MayUse && Hub.May(Caps.StartSetting));

    /// <summary>The host's "Only Staff Start" setting.</summary>
    internal static ConfigEntry<bool> StartEntry => Parts.OnlyStaffStart!;
    /// <summary>
    /// Only the host reads its config; others see the last value the host sent.
    /// </summary>
    internal static bool OnlyStaffStart => Hosting ? StartEntry.Value : _remoteStaffStart;
    /// <summary>
    /// This is only ever true on the host. The host's own actor is always allowed.
    /// </summary>
    internal static bool StartSettingAllowed(int actor)
        => Hosting && (actor == LocalActor || (Hub.IsModerator(actor) && (Hub.CapsOf(actor) & Caps.StartSetting) != 0));
    /// <summary>
    /// This is 0 when there is no local player.
    /// </summary>
    internal static int LocalActor => PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;

    /// <summary>Has this client announced the Admin page? The local player always has.</summary>
    internal static bool HasAdminFeatures(int actor) => actor == LocalActor || (PlayerFeatures.TryGetValue(actor, out int bits) && (bits & Features) != 0);

    /// <summary>What "ad.state" carries, in the same order FromHost reads it back: the admin
    /// state, the actors that can use the Admin page, then "Only Staff Start".</summary>
    internal static object[] StateWire()
    {
        // The order here must match FromHost's "ad.state" branch: three admin-state fields, then
        // a[3] as int[] of actors, then a[4] as the bool. This needs AdminState.Wire to return at
        // least three elements.
        object[] s = AdminState.Wire();
        int[] admins = PlayerFeatures.Where(kv => (kv.Value & Features) != 0).Select(kv => kv.Key).ToArray();
        return new object[] { s[0], s[1], s[2], admins, OnlyStaffStart };
    }

    /// <summary>Asks the host for its admin state, at most every few seconds; after a change of
    /// permissions the old state is dropped and asked for again at once.</summary>
    internal static void AskState(bool permissionsChanged = false)
    {
        // A change of permissions clears the throttle so the ask goes out at once. "Only Staff
        // Start" reads false until the host answers. Without Admin, the admin state gets an empty
        // wire and the announced actors are forgotten, so nothing from the old permissions stays
        // on screen.
        if (permissionsChanged)
        {
            _stateAskedAt = -999f;
            _remoteStaffStart = false;
            if (!Hub.May(Caps.Admin))
            {
                AdminState.FromWire(new object[0]);
                PlayerFeatures.Clear();
            }
        }
        // At most one ask every 4 seconds: an ask at t=10 allows the next after t=14. The -999
        // start lets the first ask through at once.
        if (!Hosting && MayUse && Time.unscaledTime - _stateAskedAt > 4f)
        {
            _stateAskedAt = Time.unscaledTime;
            Hub.SendToHost("ad.state?");
        }
    }

    /// <summary>Queues a click for a slot, to be sent half a second later; a newer click for the
    /// same slot replaces it.</summary>
    internal static void RequestSoon(string slot, string action, int target, string name, int n)
    {
        // A click at t=3.2 would go at 3.7. A second click for the same slot at 3.5 replaces it
        // and goes at 4.0 with the newer values.
        Soon[slot] = (Time.unscaledTime + 0.5f, action, target, name, n);
    }

    internal static void Tick()
    {
        AdminState.Tick();
        // The config value is polled every tick because it can change outside Run. It is checked
        // before the send below so a change goes out in the same tick.
        if (Hosting && _lastStaffStart != OnlyStaffStart)
        {
            _lastStaffStart = OnlyStaffStart;
            _stateDirty = true;
        }
        if (_stateDirty && Hosting)
        {
            _stateDirty = false;
            // Admin moderators get the full state, which already holds the start value. The second
            // send only reaches moderators with Start setting but without Admin.
            var staff = Hub.ModeratorsWith(Caps.Admin);
            Hub.Send(staff, "ad.state", StateWire());
            Hub.Send(Hub.ModeratorsWith(Caps.StartSetting).Where(actor => (Hub.CapsOf(actor) & Caps.Admin) == 0).ToArray(), "ad.start", OnlyStaffStart);
        }
        if (Soon.Count == 0) return;
        // The keys are copied with ToList so entries can be removed while looping. Entries not yet
        // due stay queued.
        foreach (var slot in Soon.Keys.ToList())
        {
            var q = Soon[slot];
            if (Time.unscaledTime < q.at) continue;
            Soon.Remove(slot);
            Request(q.action, q.target, q.name, q.n);
        }
    }

    /// <summary>
    /// This is a coroutine, so it runs only when started as one.
    /// </summary>
    internal static IEnumerator NoteOtherAdminMod()
    {
        // Wait a frame so every plugin has been loaded.
        yield return null;
        if (Chainloader.PluginInfos.ContainsKey(RepoAdminMenuGuid))
            ModLog.Admin("RepoAdminMenu is installed too. LateJoinPlus has its own Admin page now (LJ+ menu > Admin), so RepoAdminMenu isn't needed.");
    }

    internal static void OnFeatures(int actor, int bits)
    {
        // An announcement with the same bits as before does nothing, so powers are only sent again
        // when the bits change.
        bool changed = !PlayerFeatures.TryGetValue(actor, out int had) || had != bits;
        if (!changed) return;
        ModLog.Admin(NameOf(actor) + "'s LateJoinPlus " + ((bits & Features) != 0 ? "has the Admin page (1.2)." : "has no Admin page (older than 1.2): as a moderator they can't use Admin here."));
        PlayerFeatures[actor] = bits;
        _stateDirty = true;
        // Powers that run on the player's own game are sent again once their Admin page is known.
        if (!Hosting || (bits & Features) == 0) return;
        // The low three power bits (mask 7) are the powers that run on the player's own game, the
        // same mask the "power" case checks.
        int mask = AdminState.PowersOf(Guard.Guard.SteamIdOf(actor)) & AdminState.OwnGame;
        if (mask != 0)
        {
            Hub.Send(new[] { actor }, "ad.power", mask);
            ModLog.Admin(NameOf(actor) + " is back: their God mode / stamina were sent again.");
        }
    }

    /// <summary>
    /// Marking the state dirty makes the first Tick while hosting send it to the moderators.
    /// </summary>
    internal static void Reset()
    {
        CallPhone.ClearAway();
        HostProtocol = 0;
        _remoteStaffStart = false;
        _lastStaffStart = false;
        _stateDirty = true;
        _stateAskedAt = -999f;
        PlayerFeatures.Clear();
        Pending.Clear();
        Recent.Clear();
        Soon.Clear();
        AdminState.Reset();
    }

    /// <summary>A player left the room: forget what was announced of them.</summary>
    internal static void OnPlayerLeft(int actor) => PlayerFeatures.Remove(actor);

    internal static bool Disruptive(string action) => action is "kill" or "tumble" or "sendto" or "bring" or "truck" or "power" or "upgrade" or "upgradeall";

    /// <summary>Whether <paramref name="requester"/> may do <paramref name="action"/> to <paramref name="target"/>:
    /// a disruptive action may not target the host or another moderator, unless it is done to
    /// oneself or by the host.</summary>
    internal static bool TargetAllowed(int requester, int target, string action, out string reason)
    {
        reason = null;
        var wanted = PhotonNetwork.CurrentRoom?.GetPlayer(target);
        if (wanted == null) { reason = L.N("That player has left."); return false; }
        // Targeting oneself, or being the host acting locally, is never disruptive. A
        // non-disruptive action only needs the target to still be in the room.
        bool disruptive = Disruptive(action) && target != requester && !(Hosting && requester == LocalActor);
        if (disruptive && wanted.IsMasterClient) reason = L.N("Not on the host.");
        else if (disruptive && Hub.IsModerator(target)) reason = L.N("Not on other moderators.");
        return reason == null;
    }

    /// <summary>Runs an admin action: right here on the host, otherwise by asking the host over our
    /// channel (which the host only answers if we really are its moderator, and only if they
    /// allowed Admin).</summary>
    internal static void Request(string action, int target = 0, string name = "", int n = 0)
    {
        if (Hosting)
        {
            bool ok = Run(PhotonNetwork.LocalPlayer, action, target, name ?? "", n, out string said);
            if (AdminPanel.IsOpen) StatusOverlay.ShowNotice((ok ? "" : L.T("Not done:") + " ") + L.Remote(said), ok ? 4f : 6f);
            CallPhone.Banner(L.T("Admin Ctrl"), (ok ? "" : L.T("Not done:") + " ") + L.Remote(said), CallPhone.Tab.AdminCtrl);
            ModLog.Admin("Host " + action + (target != 0 ? " " + NameOf(target) : "") + ": " + (ok ? "done" : "not done") + " - " + said);
            Hub.Notify();
            return;
        }
        if (!MayUse) { StatusOverlay.ShowNotice(L.T("The Admin page is for the host and moderators allowed Admin."), 5f); return; }
        // The id ties the host's "ad.res" answer back to this label.
        int id = _nextId++;
        string label = action + (target != 0 ? " " + NameOf(target) : "") + (string.IsNullOrEmpty(name) ? "" : " " + name);
        Pending[id] = label;
        // FromPlayer reads the fields by position: a[0] id, a[1] action, a[2] target, a[3] name,
        // a[4] n.
        Hub.SendToHost("ad.do", id, action, target, name ?? "", n, false, Vector3.zero);
        ModLog.Admin("Asked the host: " + label + ".");
    }


    // ------------------------------------------------------------- Host side: the answerings

    internal static void FromHost(string verb, object[] a)
    {
        if (verb == "ad.start")
        {
            // A missing or non-bool value reads as off.
            _remoteStaffStart = a.Length != 0 && a[0] is bool on && on;
            Hub.Notify();
        }
        else if (verb == "ad.state")
        {
            AdminState.FromWire(a);
            // A missing actor list leaves nobody marked, and the host's list replaces ours whole.
            _remoteStaffStart = a.Length > 4 && a[4] is bool on && on;
            PlayerFeatures.Clear();
            foreach (int actor in (a.Length > 3 ? a[3] as int[] : null) ?? Array.Empty<int>()) PlayerFeatures[actor] = Features;
            Hub.Notify();
        }
        else if (verb == "ad.power")
        {
            AdminState.SetMine(Int(a, 0));
        }
        else if (verb == "ad.res")
        {
            int id = Int(a, 0);
            bool ok = a.Length > 1 && a[1] is bool done && done;
            string said = Str(a, 2);
            // An id we never sent is logged as "?".
            Pending.TryGetValue(id, out string label);
            Pending.Remove(id);
            ModLog.Admin("Host answered '" + (label ?? "?") + "': " + (ok ? "done" : "refused") + " - " + said);
            if (AdminPanel.IsOpen) StatusOverlay.ShowNotice((ok ? "" : L.T("Not done:") + " ") + L.Remote(said), ok ? 4f : 6f);
            CallPhone.Banner(L.T("Admin Ctrl"), (ok ? "" : L.T("Not done:") + " ") + L.Remote(said), CallPhone.Tab.AdminCtrl);
            Hub.Notify();
        }
    }

    internal static void FromPlayer(Player sender, string verb, object[] a)
    {
        int who = sender.ActorNumber;
        if (verb == "ad.state?")
        {
            // Moderators with Admin get the full state, and those with only Start setting get just
            // the start value. Anyone else gets no answer.
            if (Hub.IsModerator(who) && (Hub.CapsOf(who) & (Caps.Admin | Caps.StartSetting)) != 0)
            {
                if ((Hub.CapsOf(who) & Caps.Admin) != 0) Hub.Send(new[] { who }, "ad.state", StateWire());
                else Hub.Send(new[] { who }, "ad.start", OnlyStaffStart);
            }
            return;
        }
        if (verb != "ad.do") return;

        // The action is clipped to 24 characters before any comparison. Only "staffstart" needs
        // Start setting; every other action needs Admin.
        int id = Int(a, 0);
        string caller = Guard.Guard.Trim(sender.NickName);
        string action = Clip(Str(a, 1), 24);
        Caps required = action == "staffstart" ? Caps.StartSetting : Caps.Admin;
        if (!Hub.IsModerator(who) || (Hub.CapsOf(who) & required) == 0)
        {
            ModLog.Admin(caller + " asked for an Admin action without the permission (refused).");
            Hub.Send(new[] { who }, "ad.res", id, false, required == Caps.StartSetting ? L.N("You don't have Start setting here.") : L.N("You don't have Admin here."));
            return;
        }
        // A spawn costs one rate slot per copy asked, clamped to 1..RateCount. Asking for 0 costs
        // 1 and asking for 50 costs 10, which fills the whole window at once.
        int cost = action == "spawn" ? Mathf.Clamp(Int(a, 4), 1, RateCount) : 1;
        if (!WithinRate(who, cost))
        {
            ModLog.Admin(caller + " (moderator): too many Admin actions at once; '" + action + "' was refused.");
            Hub.Send(new[] { who }, "ad.res", id, false, L.NF("Slow down: at most {0} Admin actions every {1} s.", RateCount, RateWindow));
            return;
        }
        bool ok; string said;
        try
        {
        if (action == "staffstart" && !(a.Length > 4 && a[4] is int flag && (flag == 0 || flag == 1)))
            { ok = false; said = L.N("Invalid setting value."); }
        else ok = Run(sender, action, Int(a, 2), Clip(Str(a, 3), 80), Int(a, 4), out said);
        }
        catch (Exception e) { ok = false; said = L.NF("That didn't work on the host ({0}).", e.GetBaseException().Message); }
        // The answer never carries null.
        Hub.Send(new[] { who }, "ad.res", id, ok, said ?? "");
        ModLog.Admin(caller + " (moderator) " + action + ": " + (ok ? "done" : "refused") + " - " + said);
    }

    /// <param name="by">Who asked.</param>
    /// <returns>Whether it was done, and what was said about it.</returns>
    private static bool Run(Player by, string action, int target, string name, int n, out string message)
    {
        if (!Hosting) { message = L.N("Only the host's game can do that."); return false; }

        // "staffstart" is handled before the InPlay check, so it also works outside a level.
        // Saving the file keeps the value after a restart.
        if (action == "staffstart")
        {
            if (!StartSettingAllowed(by.ActorNumber)) { message = L.N("You don't have Start setting here."); return false; }
            if (n != 0 && n != 1) { message = L.N("Invalid setting value."); return false; }
            StartEntry.Value = n == 1;
            StartEntry.ConfigFile.Save();
            _stateDirty = true;
            message = n == 1 ? L.N("Only Staff Start is on.") : L.N("Only Staff Start is off.");
            History.Add(HistoryKind.Admin, Guard.Guard.Trim(by.NickName), by.IsLocal ? Hub.LocalSteamId : Guard.Guard.SteamIdOf(by.ActorNumber), "", "", message, true);
            return true;
        }
        // Every action below this point needs the game to be in play.
        if (!AdminActions.InPlay(out message)) return false;

        var requester = by.ActorNumber;
        string by_name = Guard.Guard.Trim(by.NickName);
        string by_id = by.IsLocal ? Hub.LocalSteamId : Guard.Guard.SteamIdOf(requester);
        bool done; string caption, toWhom, groupId;

        // Every upgrade at level 30, for every player (including whoever asked).
        if (action == "upgradeeveryone")
        {
            // Each player goes through Run again as "upgradeall" at 30, so every target check and
            // history entry of that path applies per player. Moderators can't reach the host or
            // other moderators this way. This returns before the History.Add at the end, and
            // succeeds if at least one player was upgraded.
            int n0 = 0;
            foreach (var who in PhotonNetwork.PlayerList)
                if (Run(by, "upgradeall", who.ActorNumber, "", 30, out _)) n0++;
            message = L.NF("Upgraded {0} players to level {1}.", n0, 30);
            return n0 > 0;
        }

        // This may be null; the move actions below use it as it stands.
        var mine = Guard.Watch.AvatarOf(requester);

        switch (action)
        {
            case "healall" or "reviveall":
            {
                int n0 = 0;
                // The list is copied first and null entries are skipped.
                foreach (var who in GameDirector.instance!.PlayerList.ToList())
                    if (who != null && (action == "healall" ? AdminActions.Heal(who, out _) : AdminActions.Revive(who, out _))) n0++;
                done = n0 > 0;
                message = action == "healall" ? done ? L.NF("Sent a heal to {0} player(s).", n0) : L.N("Nobody needed healing.")
                                              : done ? L.NF("Revived {0} player(s).", n0) : L.N("Nobody is dead.");
                toWhom = L.N("Everyone"); groupId = ""; caption = action == "healall" ? L.N("healed") : L.N("revived");
                break;
            }
            case "spawn":
            {
                // The name is "kind:item". With no colon, or a colon first, kind is empty and the
                // whole name is the item.
                int colon = name.IndexOf(':');
                string kind = colon > 0 ? name.Substring(0, colon) : "";
                string item = colon > 0 ? name.Substring(colon + 1) : name;
                // A moderator's request is capped by the host's setting; the host's own by the rate limit.
                int cap = by.IsLocal ? RateCount : ModConfig.ModeratorSpawnMax?.Value ?? 5;
                // Three of a monster, or the ask, whichever is smaller.
                int copies = Mathf.Clamp(n, 1, kind == "enemy" ? Mathf.Min(3, cap) : cap);
                // Spawning at another player uses the "bring" rules for that player.
                var at = mine;
                if (target != 0 && target != requester)
                {
                    if (!TargetAllowed(requester, target, "bring", out message)) return false;
                    at = Guard.Watch.AvatarOf(target);
                    if (at == null) { message = L.NF("{0} has no character right now.", NameOf(target)); return false; }
                }
                // Cosmetic boxes exist only in a level that has some.
                if (kind == "cosmetic" && (!SemiFunc.RunIsLevel() || AdminCatalog.Cosmetics().Count == 0))
                    { message = L.N("This level has no cosmetic boxes."); return false; }
                // Items and valuables are limited by the room left for spawned objects.
                if (kind != "enemy")
                {
                    // The room left for spawned objects caps the copies further. Five wanted with
                    // room for two spawns two.
                    int room = AdminRun.ObjectRoom(by.IsLocal);
                    if (room <= 0) { message = L.NF("At most {0} spawned items and valuables at once; some have to go first (or wait for the next level).", AdminRun.ObjectCap(by.IsLocal)); return false; }
                    copies = Mathf.Min(copies, room);
                }
                done = AdminRun.Spawn(at, kind, item, copies, out caption, out message);
                // Spawn's caption becomes the target shown in history, and the caption then shows
                // how many were actually made.
                toWhom = caption; groupId = ""; caption = L.NF("spawned ×{0}", AdminRun.LastMade); break;
            }
            case "bringall" or "truckall":
            {
                int n0 = 0;
                foreach (var who in PhotonNetwork.PlayerList)
                {
                    // "bringall" skips the requester, while "truckall" sends them too.
                    if (action == "bringall" && who.ActorNumber == requester) continue;
                    // Players this requester can't bring, such as the host or other moderators for
                    // a moderator, are skipped without a message.
                    if (!TargetAllowed(requester, who.ActorNumber, "bring", out _)) continue;
                    var c = Guard.Watch.AvatarOf(who.ActorNumber);
                    if (c != null && (action == "bringall" ? AdminActions.MoveTo(c, mine!, out _) : AdminActions.ToTruck(c, out _))) n0++;
                }
                done = n0 > 0;
                message = done ? action == "bringall" ? L.NF("Brought {0} player(s) to you.", n0) : L.NF("Sent {0} player(s) to the truck.", n0) : L.N("Nobody could be moved.");
                toWhom = L.N("Everyone"); groupId = ""; caption = action == "bringall" ? L.NF("brought to {0}", by_name) : L.N("sent to the truck");
                break;
            }
            case "despawn":
            {
                int removed = AdminRun.RemoveAllEnemies();
                done = removed > 0; message = done ? L.NF("Removed {0} enemies.", removed) : L.N("There are no enemies.");
                toWhom = L.N("Enemies"); groupId = ""; caption = L.NF("removed {0}", removed);
                break;
            }
            case "items":
            case "itemsslots":
            {
                // Only the host may take items from players' slots.
                if (action == "itemsslots" && !by.IsLocal) { message = L.N("Only the host can take items from players' slots."); return false; }
                int removed = AdminItems.Remove(name, Mathf.Clamp(n, 1, 9999), slotsToo: action == "itemsslots");
                done = removed > 0; string item = AdminItems.DisplayName(name);
                message = done ? L.NF("Removing {0} of {1}.", removed, item) : L.N("Nothing to remove: what's left is in use or has to stay.");
                toWhom = item; groupId = ""; caption = L.NF("removed {0}", removed);
                break;
            }
            case "money":
            case "money.delta":
            {
                // While free shopping holds the money, the change applies to what is left after it.
                int current = AdminState.HoldingShopMoney ? AdminState.MoneyAfterShopping : AdminRun.Money;
                // The delta is added in long, so a huge n can't overflow int before the clamp to
                // 0..9999. For example, 9990 + 50 gives 9999, and 20 - 100 gives 0.
                int amount = action == "money.delta"
                    ? (int)Math.Max(0L, Math.Min(9999L, (long)current + n))
                    : Mathf.Clamp(n, 0, 9999);
                if (AdminState.HoldingShopMoney)
                {
                    AdminState.ShopMoneyAfter(amount);
                    done = true;
                    message = L.NF("Money set to ${0}K (after free shopping).", amount);
                }
                else
                {
                    // Setting the same amount is not done and leaves no history.
                    done = amount != AdminRun.Money;
                    if (done) AdminRun.SetMoney(amount);
                    message = done ? L.NF("Money set to ${0}K.", amount) : L.N("The money is already that.");
                }
                toWhom = L.N("Money"); groupId = ""; caption = L.NF("set to ${0}K", amount);
                break;
            }
            case "levelnum":
            {
                int number = Mathf.Clamp(n, 1, 999);
                done = number != AdminRun.LevelNumber;
                if (done) AdminRun.SetLevelNumber(number);
                message = done ? L.NF("Level number set to {0}, from the next level.", number) : L.N("The level number is already that.");
                toWhom = L.N("Level number"); groupId = ""; caption = L.NF("set to {0}", number);
                break;
            }
            case "level" or "shop" or "next":
            {
                // If the setting isn't there, moderators may change the level.
                if (!by.IsLocal && !(ModConfig.ModeratorsMayChangeLevel?.Value ?? true))
                { message = L.N("The host doesn't let moderators change the level."); return false; }
                string levelName = name;
                done = action == "shop" ? AdminRun.GoToShop(out message)
                     : action == "next" ? AdminRun.NextLevel(out message)
                     : AdminRun.ChangeLevel(name, out levelName, out message);
                if (action == "next") levelName = L.N("Next level");
                toWhom = action == "shop" ? L.N("Shop") : levelName; groupId = "";
                caption = L.N("everyone went there");
                break;
            }
            case "extract.open":
                {
                    done = AdminRun.OpenExtraction(out message);
                    toWhom = L.N("Extraction"); groupId = "";
                    caption = L.N("opened the next one");
                    break;
                }
            case "extract.done":
                {
                    done = AdminRun.FinishExtraction(out message);
                    toWhom = L.N("Extraction"); groupId = "";
                    caption = L.N("finished");
                    break;
                }
            case "world":
            {
                // The rows are value tuples, so an unknown id gives a default row with bit 0.
                var rule = AdminState.World.FirstOrDefault(w => w.key == name);
                if (rule.bit == 0) { message = L.NF("This host's LateJoinPlus doesn't know that ({0}).", name); return false; }
                bool wanted = n != 0;
                // This counts as done only if the switch really changes, though SetWorld is called
                // either way.
                done = ((AdminState.WorldBits & rule.bit) != 0) != wanted;
                AdminState.SetWorld(rule.bit, wanted);
                message = L.NF("{0}: {1}.", rule.label, wanted ? "on" : "off");
                toWhom = rule.label; groupId = "";
                caption = wanted ? L.N("on") : L.N("off");
                break;
            }
            case "alloff":
            {
                // The host clears everything. A moderator only clears the powers that
                // MayClearPowers allows for each ID.
                if (by.IsLocal) AdminState.AllOff();
                else AdminState.AllOff(id => MayClearPowers(requester, id));
                message = L.N(by.IsLocal ? "Every world switch and power is off." : "Every world switch is off, and the powers of everyone you may change.");
                done = true;
                toWhom = L.N("Everything"); groupId = ""; caption = L.N("switched off");
                break;
            }
            default:
            {
                // The target is checked first with the rule of the action itself.
                if (!TargetAllowed(requester, target, action, out message)) return false;
                Player other = null;
                if (action == "sendto")
                {
                    // The destination player is named by their Steam ID.
                    if (ulong.TryParse(name, out ulong destinationId))
                        other = PhotonNetwork.PlayerList.FirstOrDefault(p => (p.IsLocal ? Hub.LocalSteamId : Guard.Guard.SteamIdOf(p.ActorNumber)) == destinationId.ToString());
                    if (other == null) { message = L.N("That player has left."); return false; }
                    if (!TargetAllowed(requester, target, "bring", out message) || !TargetAllowed(requester, other.ActorNumber, "bring", out message)) return false;
                    if (target == other.ActorNumber) { message = L.N("Choose another player."); return false; }
                }
                var them = Guard.Watch.AvatarOf(target);
                toWhom = NameOf(target);
                groupId = Guard.Guard.SteamIdOf(target);
                if (them == null) { message = L.NF("{0} has no character right now.", toWhom); return false; }
                // Upgrades and powers only go to a character whose own ID is the account's.
                if ((action is "upgrade" or "upgradeall" or "power") && !IdMatches(them, groupId))
                {
                    ModLog.Admin(by_name + " " + action + " " + toWhom + ": refused, their character's Steam ID doesn't match their account.");
                    message = L.NF("{0}'s character doesn't match their account; not changed.", toWhom);
                    return false;
                }
                switch (action)
                {
                    case "power":
                    {
                        var row = AdminState.Powers.FirstOrDefault(x => x.key == name);
                        if (row.bit == 0) { message = L.NF("This host's LateJoinPlus doesn't know that ({0}).", name); return false; }
                        // Powers that run on the target's own game need their Admin page.
                        if ((row.bit & AdminState.OwnGame) != 0 && !HasAdminFeatures(target))
                        { message = L.NF("{0} needs LateJoinPlus 1.2 for that.", toWhom); return false; }
                        bool wanted = n != 0;
                        // This counts as done even when the power already had that value.
                        AdminState.SetPower(them, row.bit, wanted);
                        done = true;
                        message = L.NF("{0} for {1}: {2}.", row.label, toWhom, wanted ? "on" : "off");
                        caption = row.label + ": " + (wanted ? L.N("on") : L.N("off"));
                        break;
                    }
                    case "heal":
                        done = AdminActions.Heal(them, out message); caption = L.N("healed"); break;
                    case "revive":
                        done = AdminActions.Revive(them, out message); caption = L.N("revived"); break;
                    case "kill":
                        done = AdminActions.Kill(them, out message); caption = L.N("killed"); break;
                    case "tumble":
                        done = AdminActions.KnockOver(them, out message); caption = L.N("knocked over"); break;
                    case "goto":
                        done = AdminActions.MoveTo(mine!, them, out message); caption = L.NF("{0} went to them", by_name); break;
                    case "bring":
                        done = AdminActions.MoveTo(them, mine!, out message); caption = L.NF("brought to {0}", by_name); break;
                    case "sendto":
                    {
                        var to = Guard.Watch.AvatarOf(other!.ActorNumber); string targetName = NameOf(other.ActorNumber);
                        if (to == null) { message = L.NF("{0} has no character right now.", targetName); return false; }
                        done = AdminActions.MoveTo(them, to, out message); caption = L.NF("sent to {0}", targetName); break;
                    }
                    case "truck":
                        done = AdminActions.ToTruck(them, out message); caption = L.N("sent to the truck"); break;
                    case "crown":
                    {
                        // A moderator may not take the crown from somebody they couldn't kill.
                        int holder = AdminActions.CrownHolderActor();
                        // A moderator can take the crown only from nobody, from themself, or from
                        // somebody they could kill.
                        if (!by.IsLocal && holder != 0 && holder != requester && !TargetAllowed(requester, holder, "kill", out _))
                        { message = L.NF("{0} has the crown; a moderator can't take it from them.", NameOf(holder)); return false; }
                        done = AdminActions.Crown(them, out message); caption = L.N("given the crown"); break;
                    }
                    case "upgrade":
                        done = AdminRun.SetUpgrade(them, name, n, out message);
                        // The caption shows the level clamped to 0..30, while SetUpgrade gets n as
                        // sent.
                        caption = L.NF("{0} set to {1}", name, Mathf.Clamp(n, 0, 30));
                        break;
                    case "upgradeall":
                        int level = Mathf.Clamp(n, 0, 30), rows = 0;
                        int savedBefore = AdminRun.SavedOnlyCount;
                        foreach (var (key, _) in AdminCatalog.Upgrades)
                            if (AdminRun.SetUpgrade(them, key, level, out _)) rows++;
                        done = rows > 0;
                        // A changed SavedOnlyCount means some rows were only saved: they apply from the next level.
                        if (!done) message = L.NF("{0} already has that.", toWhom);
                        else if (AdminRun.SavedOnlyCount != savedBefore)
                            message = L.NF("{0}: every upgrade set to {1}. Lowered ones fully apply from the next level: their character hadn't taken its upgrades yet.", toWhom, level);
                        else message = L.NF("{0}: every upgrade set to {1}.", toWhom, level);
                        caption = L.NF("every upgrade set to {0}", level);
                        break;
                    default:
                        message = L.NF("This host's LateJoinPlus doesn't know that ({0}).", action);
                        return false;
                }
                break;
            }
        }

        // Only a done action is recorded, so every early return leaves no history.
        if (done) History.Add(HistoryKind.Admin, by_name, by_id, toWhom, groupId, caption, true);
        return done;
    }

    // ------------------------------------------------------------- Admin page: helpers

    /// <summary>Whether the character's own game ID is the account's Steam ID.</summary>
    private static bool IdMatches(PlayerAvatar who, string accountId)
    {
        string gameId = AdminRun.GameIdOf(who);
        // Both IDs must be non-empty, so two missing IDs never match.
        return !string.IsNullOrEmpty(gameId) && !string.IsNullOrEmpty(accountId) && gameId == accountId;
    }

    /// <summary>Whether the requester may clear the powers kept for <paramref name="steamId"/>: the
    /// player with that ID decides if present; otherwise no character carrying it may be protected.</summary>
    private static bool MayClearPowers(int requester, string steamId)
    {
        // If a player with that Steam ID is present, their own target rules decide. Otherwise, any
        // character carrying that game ID who is protected from the requester blocks the clear.
        foreach (var who in PhotonNetwork.PlayerList)
            if (Guard.Guard.SteamIdOf(who.ActorNumber) == steamId) return TargetAllowed(requester, who.ActorNumber, "power", out _);
        foreach (var who in PhotonNetwork.PlayerList)
            if (AdminRun.GameIdOf(Guard.Watch.AvatarOf(who.ActorNumber)) == steamId && !TargetAllowed(requester, who.ActorNumber, "power", out _)) return false;
        return true;
    }

    /// <summary>
    /// When the actor isn't in the room, "player #" and the actor number stand in for the name.
    /// </summary>
    internal static string NameOf(int actor) => Guard.Guard.Trim(PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? "player #" + actor);
    /// <summary>
    /// A missing or wrongly typed element reads as "" or 0, never null.
    /// </summary>
    private static string Str(object[] a, int i) => i < a.Length ? a[i] as string ?? "" : "";
    private static int Int(object[] a, int i) => i < a.Length && a[i] is int x ? x : 0;
    private static string Clip(string s, int max) => s.Length <= max ? s : s.Substring(0, max);

    /// <summary>Most Admin requests per sender per window.</summary>
    internal const int RateCount = 10;
    /// <summary>
    /// This is in seconds of unscaled time.
    /// </summary>
    internal const float RateWindow = 10f;
    /// <summary>When each sender's recent requests were made, by <see cref="RateKey"/>.</summary>
    private static readonly Dictionary<string, Queue<float>> Recent = new();

    /// <summary>Keyed by the Steam ID where known, otherwise by the actor number.</summary>
    private static string RateKey(int actor) => Guard.Guard.SteamIdOf(actor) ?? "actor " + actor;

    /// <summary>Whether a request costing <paramref name="cost"/> still fits in the sender's
    /// window; if so, it is counted.</summary>
    private static bool WithinRate(int actor, int cost)
    {
        float now = Time.unscaledTime;
        string id = RateKey(actor);
        if (!Recent.TryGetValue(id, out var q)) Recent[id] = q = new Queue<float>();
        while (q.Count > 0 && now - q.Peek() > RateWindow) q.Dequeue();
        // A request that doesn't fit is refused whole, and none of its cost is counted.
        if (q.Count + cost > RateCount) return false;
        for (int i = 0; i < cost; i++) q.Enqueue(now);
        return true;
    }
}
