using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Menu;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    /// The host's powers over other people (and over the world of others).
    ///
    /// The model is the admin one: the host holds a bag of powers, writes who they're about and what,
    /// and the world around those people changes.
    internal static class AdminState
    {
        /// <summary>
        /// World rules are bit flags, each a distinct power of two, so any mix of them fits in
        /// WorldBits. They share values with the per-person flags below, so the two sets never go
        /// in the same int.
        /// </summary>
        internal const int Blind = 1;
        internal const int Deaf = 2;
        internal const int OneHit = 4;
        internal const int NoBreak = 8;
        internal const int NoTraps = 16;
        internal const int Batteries = 32;
        internal const int FriendlyDuck = 64;
        internal const int FreeShop = 128;
        internal const int Freeze = 256;
        internal const int Shopkeeper = 512;

        /// About people: what they hold.
        internal const int God = 1;
        internal const int CantDie = 2;
        internal const int Stamina = 4;
        internal const int NoTumble = 8;
        internal const int Ignored = 16;

        /// <summary>
        /// The powers only the person's own client can apply to its body; 1|2|4 = 7. Ignored and
        /// NoTumble stay outside this mask.
        /// </summary>
        internal const int OwnGame = God | CantDie | Stamina;

        internal static readonly (int bit, string key, string label, string explain)[] World =
        {
            (Blind, "blind", L.N("Enemies can't see anyone"), L.N("They wander, but never spot or chase a player.")),
            (Deaf, "deaf", L.N("Enemies can't hear"), L.N("Noise doesn't draw them over.")),
            (OneHit, "onehit", L.N("Enemies die in one hit"), L.N("Any hit on an enemy kills it.")),
            (FriendlyDuck, "duck", L.N("The duck stays friendly"), L.N("Grabbing or hurting the duck doesn't turn it into the monster.")),
            (NoBreak, "nobreak", L.N("Valuables don't break"), L.N("Drops and throws don't damage them.")),
            (NoTraps, "notraps", L.N("No traps"), L.N("Trapped valuables and traps never go off.")),
            (Batteries, "battery", L.N("Endless batteries"), L.N("Item batteries and ammo stay full.")),
            (FreeShop, "freeshop", L.N("Free shopping"), L.N("In the shop the money stays at $9999K; it goes back to what it was after.")),
            (Freeze, "freeze", L.N("Enemies are frozen"), L.N("Every enemy stops where it is until this is off.")),
            (Shopkeeper, "shopkeeper", L.N("The shopkeeper sleeps"), L.N("In the shop he never wakes up, reacts or shoots.")),
        };

        /// <summary>
        /// The "god" row carries two bits (God|CantDie = 3), so toggling it sets or clears both
        /// together.
        /// </summary>
        internal static readonly (int bit, string key, string label, string explain)[] Powers =
        {
            (God | CantDie, "god", L.N("God mode"), L.N("Takes no damage and can't die.")),
            (Stamina, "stamina", L.N("Endless stamina"), L.N("Sprint never runs out.")),
            (Ignored, "ignored", L.N("Enemies ignore them"), L.N("Enemies don't see or chase them.")),
            (NoTumble, "notumble", L.N("No tumbling"), L.N("Hits and throws don't knock them over (they can still tumble themselves).")),
        };

        internal static int WorldBits;
        private static readonly Dictionary<string, int> PowerBits = new Dictionary<string, int>();

        /// <summary>
        /// A null or empty id, or an id with no entry, reads as no powers.
        /// </summary>
        internal static int PowersOf(string steamId) =>
            string.IsNullOrEmpty(steamId) || !PowerBits.TryGetValue(steamId, out int b) ? 0 : b;

        internal static void Reset()
        {
            WorldBits = 0;
            PowerBits.Clear();
            // Our own powers come off, and whatever we'd made walls see.
            SetMine(0);
            // Only ids this class added to the enemies' no-vision list are removed; ids put there
            // by anything else stay.
            try
            {
                EnemyDirector d = EnemyDirector.instance;
                var list = d != null ? Reflect.Get<List<string>>(DebugNoVision, d) : null;
                if (list != null)
                    foreach (string id in Managed)
                        list.Remove(id);
            }
            catch { }
            // Cleared even if the removal above threw, so stale ids are never removed later.
            Managed.Clear();
            RestoreShopMoney();
        }

        internal static void SetWorld(int bit, bool on)
        {
            WorldBits = on ? WorldBits | bit : WorldBits & ~bit;
            Sync();
        }

        /// One person's powers. Their own client hears; so does everyone else's, to paint the lights.
        internal static void SetPower(PlayerAvatar p, int bit, bool on)
        {
            string id = Reflect.Get<string>(SteamIdOf, p);
            // Without a Steam id nothing is stored and nothing syncs.
            if (string.IsNullOrEmpty(id)) return;
            int bits = PowersOf(id);
            bits = on ? bits | bit : bits & ~bit;
            // A person whose bits reach zero is dropped, so the wire never carries empty entries.
            if (bits == 0) PowerBits.Remove(id);
            else PowerBits[id] = bits;
            // About our own game: our own body changes now, not on the next relay.
            if ((bit & OwnGame) != 0)
            {
                // The full OwnGame mask is sent, not just the changed bit, so the receiver can
                // replace its state outright.
                if (p.photonView != null && p.photonView.IsMine) SetMine(bits & OwnGame);
                else if (p.photonView != null) Hub.Send(new[] { p.photonView.OwnerActorNr }, "ad.power", bits & OwnGame);
            }
            Sync();
        }

        /// Everything back off (the admin ending, or the menu closing for good).
        /// mayClear decides which people's powers are ours to clear; the rest are somebody
        /// else's and only stop showing in our lights.
        internal static void AllOff(Func<string, bool> mayClear = null)
        {
            // Clients are told first, while PowerBits still shows who had own-game powers. A
            // cleared id with no matching player in the room gets no message.
            foreach (string id in PowerBits.Keys.ToList())
                if (mayClear == null || mayClear(id))
                    if ((PowerBits[id] & OwnGame) != 0)
                        foreach (Player x in PhotonNetwork.PlayerListOthers)
                            if (Guard.Guard.SteamIdOf(x.ActorNumber) == id)
                                Hub.Send(new[] { x.ActorNumber }, "ad.power", 0);
            // ToList because entries are removed while iterating.
            foreach (string id in PowerBits.Keys.ToList())
                if (mayClear == null || mayClear(id))
                    PowerBits.Remove(id);
            // World rules go off whatever mayClear says.
            WorldBits = 0;
            // Our own body is only reset when everyone is being cleared.
            if (mayClear == null) SetMine(0);
            Sync();
        }

        private static void Sync()
        {
            // The list is about to look different; look again now.
            _nextVision = 0f;
            Changed?.Invoke();
        }

        internal static Action Changed;

        // --- the wire: the whole state in one array, since a new client needs all of it. ---

        internal static object[] Wire()
        {
            // Keys and Values come from the same unchanged dictionary, so index i of one matches
            // index i of the other.
            return new object[] { WorldBits, PowerBits.Keys.ToArray(), PowerBits.Values.ToArray() };
        }

        internal static void FromWire(object[] a)
        {
            // A short or mistyped array reads as zeros and empties. Mismatched id and bit lengths
            // keep only the shorter count.
            WorldBits = a.Length > 0 && a[0] is int w ? w : 0;
            PowerBits.Clear();
            string[] ids = a.Length > 1 ? a[1] as string[] ?? new string[0] : new string[0];
            int[] bits = a.Length > 2 ? a[2] as int[] ?? new int[0] : new int[0];
            for (int i = 0; i < ids.Length && i < bits.Length; i++) PowerBits[ids[i]] = bits[i];
        }

        private static readonly FieldInfo SteamIdOf = Reflect.Field(typeof(PlayerAvatar), "steamID");
        private static readonly FieldInfo GodMode = Reflect.Field(typeof(PlayerHealth), "godMode");
        private static readonly FieldInfo DebugNoVision = Reflect.Field(typeof(EnemyDirector), "debugNoVision");
        private static readonly FieldInfo ParentEnemy = Reflect.Field(typeof(EnemyParent), "Enemy");
        private static readonly FieldInfo HasNavigation = Reflect.Field(typeof(Enemy), "HasNavMeshAgent");
        private static readonly FieldInfo Navigation = Reflect.Field(typeof(Enemy), "NavMeshAgent");

        /// Per second: top up what needs it, and hold every enemy still while freezing.
        internal static void Tick()
        {
            // Unscaled time keeps both timers running while the game's time scale is zero.
            float now = Time.unscaledTime;
            ApplyMine();
            bool me = PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
            if ((WorldBits & Freeze) != 0 && SemiFunc.IsMasterClientOrSingleplayer() && now >= _nextFreeze)
            {
                // Refreshing every 0.1 s against a 0.3 s hold leaves two spare refreshes. Once
                // freeze is off, enemies move again within 0.3 s.
                _nextFreeze = now + 0.1f;
                try
                {
                    var spawned = EnemyDirector.instance?.enemiesSpawned;
                    if (spawned != null)
                        foreach (EnemyParent parent in spawned)
                        {
                            Enemy e = parent != null ? Reflect.Get<Enemy>(ParentEnemy, parent) : null;
                            if (e == null) continue;
                            // The AI's own timer, topped up a few times a second.
                            e.FreezeTimer = 0.3f;
                            // And they stop where they are, not part-way through the rest of a path.
                            if (Reflect.Get<bool>(HasNavigation, e))
                            {
                                var agent = Reflect.Get<EnemyNavMeshAgent>(Navigation, e);
                                if (agent != null) agent.Disable(0.3f);
                            }
                        }
                }
                catch (Exception ex) { Log.Debug($"[Admin] Enemy freeze: {ex.Message}"); }
            }
            // The rest only runs for the one client every enemy reads from.
            if (!me || now < _nextVision) return;
            _nextVision = now + 1f;
            ShopMoney();
            EnemyDirector d = EnemyDirector.instance;
            var list = d != null ? Reflect.Get<List<string>>(DebugNoVision, d) : null;
            if (list == null) return;
            var want = new HashSet<string>();
            IEnumerable<PlayerAvatar> players = GameDirector.instance?.PlayerList ?? new List<PlayerAvatar>();
            foreach (PlayerAvatar p in players)
            {
                string id = p != null ? Reflect.Get<string>(SteamIdOf, p) : null;
                if (string.IsNullOrEmpty(id)) continue;
                // Blind puts every player on the list; Ignored puts only that person on it.
                if ((WorldBits & Blind) != 0 || (PowersOf(id) & Ignored) != 0) want.Add(id);
            }
            // Only ids not already listed are added to Managed, so an id something else listed is
            // never claimed or later removed here.
            foreach (string id in want)
                if (!list.Contains(id))
                {
                    list.Add(id);
                    Managed.Add(id);
                }
            // ToList because Managed is changed inside the loop.
            foreach (string id in Managed.Where(id => !want.Contains(id)).ToList())
            {
                list.Remove(id);
                Managed.Remove(id);
            }
        }

        /// The host's other money while free shopping: what they had, put back when they're not.
        private static int _moneyBefore = -1;

        /// Is the host's money the shop's, for the moment?
        internal static bool HoldingShopMoney => _moneyBefore >= 0;

        /// What the host had when free shopping took over (what was left of it).
        internal static int MoneyAfterShopping => _moneyBefore;

        /// What's left of the host's money once a shopkeeper's purchases are written off.
        internal static void ShopMoneyAfter(int value) =>
            _moneyBefore = Mathf.Clamp(value, 0, 9999);

        internal static void RestoreShopMoney()
        {
            if (_moneyBefore < 0) return;
            try
            {
                // Off the master client the saved amount is dropped without being written back. If
                // SetMoney throws, the amount stays saved for a later call.
                if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) AdminRun.SetMoney(_moneyBefore);
                _moneyBefore = -1;
            }
            catch (Exception e) { Log.Debug($"Free shopping: couldn't put the money back yet: {e.Message}"); }
        }

        private static void ShopMoney()
        {
            if ((WorldBits & FreeShop) != 0 && SemiFunc.RunIsShop())
            {
                // Captured only once, so later ticks don't save the 9999 over the real amount.
                if (_moneyBefore < 0) _moneyBefore = AdminRun.Money;
                if (AdminRun.Money != 9999) AdminRun.SetMoney(9999);
            }
            else if (_moneyBefore >= 0)
            {
                AdminRun.SetMoney(_moneyBefore);
                _moneyBefore = -1;
            }
        }

        internal static int Mine;

        internal static void SetMine(int bits)
        {
            bool changed = bits != Mine;
            int before = Mine;
            // Masked so Ignored and NoTumble never reach our own body.
            Mine = bits & OwnGame;
            ApplyMine(before);
            // The notice appears only when powers change to a non-empty set; losing them all is
            // only logged.
            if (changed && Mine != 0)
            {
                string[] got = Powers.Where(p => (Mine & p.bit) != 0).Select(p => L.T(p.label)).ToArray();
                StatusOverlay.ShowNotice(L.F("The host gave you: {0}.", string.Join(", ", got)), 5);
            }
            if (changed) ModLog.Admin("Our powers from the host: " + (Mine == 0 ? "none" : string.Join(", ", Powers.Where(p => (Mine & p.bit) != 0).Select(p => p.label))) + ".");
        }

        /// Our own body: god mode and endless stamina, switched on and back off.
        private static void ApplyMine(int before = -1)
        {
            PlayerController pc = PlayerController.instance;
            PlayerAvatar p = pc != null ? pc.playerAvatarScript : null;
            if (p == null) return;
            bool god = (Mine & God) != 0, stamina = (Mine & Stamina) != 0;
            // From Tick, before is -1, so a field is only rewritten while its power is on. A god
            // mode or DebugEnergy set by something else is not switched off every second.
            if (god || (before >= 0 && (before & God) != 0))
            {
                if (p.playerHealth != null && Reflect.Get<bool>(GodMode, p.playerHealth) != god)
                    Reflect.Set(GodMode, p.playerHealth, god);
            }
            if (stamina || (before >= 0 && (before & Stamina) != 0)) pc.DebugEnergy = stamina;
        }

        private static float _nextVision;
        private static float _nextFreeze;
        private static readonly HashSet<string> Managed = new HashSet<string>();
    }
}
