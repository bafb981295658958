using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LateJoinPlus.Core;
using LateJoinPlus.Menu;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus.Moderation;

/// <summary>
/// Balance switches set by the host: world bits that apply to everybody, and per-player powers.
/// The share of the powers that the host gave us is kept in <see cref="Mine"/>.
/// </summary>
internal static class AdminState
{
    /// <summary>
    /// World bits and power bits are separate sets, so the same values mean different things in
    /// WorldBits and in PowerBits.
    /// </summary>
    internal const int Blind = 1, Deaf = 2, OneHit = 4, NoBreak = 8, NoTraps = 16, Batteries = 32, FriendlyDuck = 64, FreeShop = 128;
    internal const int God = 1, CantDie = 2, Stamina = 4, NoTumble = 8, Ignored = 16;

    /// <summary>
    /// Blind | Deaf | OneHit, which is 1 | 2 | 4 = 7.
    /// </summary>
    internal const int OwnGame = Blind | Deaf | OneHit;

    internal static int WorldBits;
    private static readonly Dictionary<string, int> PowerBits = new();
    /// <summary>What the host last gave us personally. Everything we apply to ourselves keys
    /// off this, and a <c>0</c> undoes all of it.</summary>
    internal static int Mine;
    internal static Action Changed;
    private static readonly FieldInfo SteamIdOf = Reflect.Field(typeof(PlayerAvatar), "steamID");
    private static readonly FieldInfo GodMode = Reflect.Field(typeof(PlayerHealth), "godMode");
    private static readonly FieldInfo DebugNoVision = Reflect.Field(typeof(EnemyDirector), "debugNoVision");

    /// <summary>The world switches: bit, key, name and description.</summary>
    internal static readonly (int Bit, string Key, string Name, string Desc)[] World =
    {
        (Blind, "blind", L.N("Enemies can't see anyone"), L.N("They wander, but never spot or chase a player.")),
        (Deaf, "deaf", L.N("Enemies can't hear"), L.N("Noise doesn't draw them over.")),
        (OneHit, "onehit", L.N("Enemies die in one hit"), L.N("Any hit on an enemy kills it.")),
        (FriendlyDuck, "duck", L.N("The duck stays friendly"), L.N("Grabbing or hurting the duck doesn't turn it into the monster.")),
        (NoBreak, "nobreak", L.N("Valuables don't break"), L.N("Drops and throws don't damage them.")),
        (NoTraps, "notraps", L.N("No traps"), L.N("Trapped valuables and traps never go off.")),
        (Batteries, "battery", L.N("Endless batteries"), L.N("Item batteries and ammo stay full.")),
        (FreeShop, "freeshop", L.N("Free shopping"), L.N("In the shop the money stays at $9999K; it goes back to what it was after.")),
    };

    /// <summary>What the host can hand out per player.</summary>
    internal static readonly (int Bit, string Key, string Name, string Desc)[] Powers =
    {
        (God | CantDie, "god", L.N("God mode"), L.N("Takes no damage and can't die.")),
        (Stamina, "stamina", L.N("Endless stamina"), L.N("Sprint never runs out.")),
        (Ignored, "ignored", L.N("Enemies ignore them"), L.N("Enemies don't see or chase them.")),
        (NoTumble, "notumble", L.N("No tumbling"), L.N("Hits and throws don't knock them over (they can still tumble themselves).")),
    };

    /// <summary>Reset on leaving the room: if the last host took them away, nothing sticks.</summary>
    internal static void Reset()
    {
        WorldBits = 0;
        PowerBits.Clear();
        // The previous Mine is passed on, so god mode and endless stamina that were on get
        // switched off on our avatar.
        SetMine(0);
        // Only the ids we added come off the debug list; the shop money goes back too.
        try
        {
            var d = EnemyDirector.instance;
            var list = d != null ? Reflect.Get<List<string>>(DebugNoVision, d) : null;
            // Only ids in Managed come off, so ids put on the list by anything else stay.
            if (list != null) foreach (var id in Managed) list.Remove(id);
        }
        catch { }
        Managed.Clear();
        RestoreShopMoney();
    }

    /// <summary>Turns one world bit on or off.</summary>
    internal static void SetWorld(int bit, bool on)
    {
        WorldBits = on ? WorldBits | bit : WorldBits & ~bit;
        Sync();
    }

    /// <summary>Sets one bit of <paramref name="p"/>'s powers and applies it straight away.</summary>
    internal static void SetPower(PlayerAvatar p, int bit, bool on)
    {
        var id = Reflect.Get<string>(SteamIdOf, p);
        // A player without an id can't be keyed, so nothing changes.
        if (string.IsNullOrEmpty(id)) return;
        var before = PowersOf(id);
        var after = on ? before | bit : before & ~bit;
        // Empty entries are dropped, so Wire only carries players who hold a power.
        if (after == 0) PowerBits.Remove(id); else PowerBits[id] = after;

        // Only these bits are applied by the player's own client; Ignored and NoTumble reach
        // others only through Sync.
        if ((bit & (God | CantDie | Stamina)) != 0)
        {
            // For example, after = God | CantDie | Ignored = 19 sends 3.
            if (p.photonView != null && p.photonView.IsMine) SetMine(after & (God | CantDie | Stamina));
            else if (p.photonView != null) Hub.Send(new[] { p.photonView.OwnerActorNr }, "ad.power", after & (God | CantDie | Stamina));
        }
        Sync();
    }

    /// <summary>Clears the powers of every player <paramref name="mayClear"/> accepts, and all
    /// world bits. <c>null</c> clears everyone, ourselves included.</summary>
    internal static void AllOff(Func<string, bool> mayClear = null)
    {
        // The players who lose a power are told first.
        foreach (var id in PowerBits.Keys.ToList())
        {
            // This pass runs before any removal because it still reads PowerBits[id].
            if (mayClear != null && !mayClear(id)) continue;
            var p = SemiFunc.PlayerAvatarGetFromSteamID(id);
            if ((PowerBits[id] & (God | CantDie | Stamina)) != 0 && p != null && p.photonView != null && !p.photonView.IsMine)
                Hub.Send(new[] { p.photonView.OwnerActorNr }, "ad.power", 0);
        }
        // mayClear is asked a second time here, so it should give the same answer for each id.
        foreach (var id in PowerBits.Keys.ToList()) if (mayClear == null || mayClear(id)) PowerBits.Remove(id);
        WorldBits = 0;
        // With a filter, our own powers stay as they are.
        if (mayClear == null) SetMine(0);
        Sync();
    }

    private static void Sync()
    {
        // A zero deadline lets the next Tick pass its once-a-second gate straight away.
        _nextVision = 0f; // re-decide on the next loop pass
        Changed?.Invoke();
    }

    internal static int PowersOf(string steamId) => !string.IsNullOrEmpty(steamId) && PowerBits.TryGetValue(steamId, out var b) ? b : 0;

    /// <summary>
    /// Layout is [world, ids, bits], where ids and bits are parallel arrays of the same order.
    /// </summary>
    internal static object[] Wire() => new object[] { WorldBits, PowerBits.Keys.ToArray(), PowerBits.Values.ToArray() };
    internal static void FromWire(object[] a)
    {
        // Missing or mistyped entries read as empty, and unequal arrays stop at the shorter one.
        // Mine is not touched here.
        var world = a.Length > 0 && a[0] is int w ? w : 0;
        WorldBits = world;
        PowerBits.Clear();
        var ids = a.Length > 1 ? a[1] as string[] ?? Array.Empty<string>() : Array.Empty<string>();
        var bits = a.Length > 2 ? a[2] as int[] ?? Array.Empty<int>() : Array.Empty<int>();
        for (var i = 0; i < ids.Length && i < bits.Length; i++) PowerBits[ids[i]] = bits[i];
    }

    /// <summary>Our own health and stamina: the instance only exists while the avatar does;
    /// while it doesn't, every call is a no-op and we keep the state.</summary>
    private static void ApplyMine(int before = -1)
    {
        var my = PlayerController.instance;
        var pa = my != null ? my.playerAvatarScript : null;
        if (pa == null) return;
        var god = (Mine & God) != 0;
        var stam = (Mine & Stamina) != 0;
        // Tick passes no before, so then godMode is only written while god is on; switching it off
        // needs SetMine's before.
        if (god || (before >= 0 && (before & God) != 0))
        {
            if (pa.playerHealth != null && Reflect.Get<bool>(GodMode, pa.playerHealth) != god)
                Reflect.Set(GodMode, pa.playerHealth, god);
        }
        // As with godMode, DebugEnergy is only cleared when stamina was on before.
        if (stam || (before >= 0 && (before & Stamina) != 0)) my!.DebugEnergy = stam;
    }

    internal static void SetMine(int bits)
    {
        // This compares the unmasked input, before the mask below is applied.
        var tell = bits != Mine;
        var before = Mine;
        Mine = bits & (God | CantDie | Stamina);
        ApplyMine(before);
        if (tell && Mine != 0)
        {
            var names = Powers.Where(p => (Mine & p.Bit) != 0).Select(p => L.T(p.Name));
            StatusOverlay.ShowNotice(L.F("The host gave you: {0}.", string.Join(", ", names)), 5f);
        }
        if (tell) ModLog.Admin("Our powers from the host: " + (Mine == 0 ? "none" : string.Join(", ", Powers.Where(p => (Mine & p.Bit) != 0).Select(p => p.Name))) + ".");
    }
    /// <summary>The ids we added to EnemyDirector's debug no-vision list; ours alone and ours
    /// to remove.</summary>
    private static readonly HashSet<string> Managed = new();
    private static float _nextVision;

    /// <summary>True while the money from before the shop is held.</summary>
    internal static bool HoldingShopMoney => _moneyBefore >= 0;
    private static int _moneyBefore = -1;

    /// <summary>Sets the money to put back after the shop.</summary>
    internal static void ShopMoneyAfter(int value) => _moneyBefore = Mathf.Clamp(value, 0, 9999);

    /// <summary>Puts the host's money back where it was. A no-op without a stored value.</summary>
    internal static void RestoreShopMoney()
    {
        if (_moneyBefore < 0) return;
        try
        {
            // The held value is dropped once this runs without throwing, even when we aren't host;
            // only an exception keeps it for a retry.
            if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) AdminRun.SetMoney(_moneyBefore);
            _moneyBefore = -1;
        }
        catch (Exception e) { Log.Debug("Free shopping: couldn't put the money back yet: " + e.Message); }
    }

    /// <summary>While free shopping is on in the shop, the money is held at 9999 and what it was
    /// is remembered; afterwards it is put back.</summary>
    private static void ShopMoney()
    {
        if ((WorldBits & FreeShop) != 0 && SemiFunc.RunIsShop())
        {
            // Only the first pass in the shop records the money, so later passes don't store 9999.
            if (_moneyBefore < 0) _moneyBefore = AdminRun.Money;
            if (AdminRun.Money != 9999) AdminRun.SetMoney(9999);
        }
        else if (_moneyBefore >= 0)
        {
            AdminRun.SetMoney(_moneyBefore);
            _moneyBefore = -1;
        }
    }
    internal static void Tick()
    {
        ApplyMine(); // instantly, no waiting for the next change of mind
        // Everything after this is host-only and runs at most once per second of unscaled time.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || Time.unscaledTime < _nextVision) return;
        _nextVision = Time.unscaledTime + 1f;

        ShopMoney();
        var d = EnemyDirector.instance;
        if (d == null) return;
        var list = Reflect.Get<List<string>>(DebugNoVision, d);
        if (list == null) return; // the debug list is missing: rather nothing than a crash

        var want = new HashSet<string>();
        foreach (var pla in GameDirector.instance?.PlayerList ?? new List<PlayerAvatar>())
        {
            var id = pla != null ? Reflect.Get<string>(SteamIdOf, pla) : null;
            if (string.IsNullOrEmpty(id)) continue;
            // Blind adds every player, while Ignored adds only that player.
            if ((WorldBits & Blind) != 0 || (PowersOf(id) & Ignored) != 0) want.Add(id);
        }

        // Ids already on the list are not taken into Managed, so we never remove them.
        foreach (var id in want.Where(i => !list.Contains(i)).ToList()) { list.Add(id); Managed.Add(id); }
        foreach (var id in Managed.Where(i => !want.Contains(i)).ToList()) { list.Remove(id); Managed.Remove(id); }
    }
}
