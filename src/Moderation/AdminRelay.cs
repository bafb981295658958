/*
 * Gives moderators on a client access to RepoAdminMenu's menu while the host carries out the
 * actions. Apply patches RAM's menu toggle and a set of its action methods. On a moderator's
 * client the prefixes turn calls into messages to the host: a.do with arguments encoded by Wire,
 * a.settings, a.money buffered by MoneyPrefix and sent by Tick, or a removal through Hub. On the
 * host, FromPlayer checks the sender's rights and a rate limit. Do then rebuilds the arguments
 * with Read and Lookup and invokes RAM's method with _executing set and PlayerAvatar.instance
 * pointed at the moderator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Menu;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    /// <summary>
    /// Lets RepoAdminMenu's own menu show for moderators: their "Admin Menu" button
    /// opens it, and each action there is carried out by the host, with the host's
    /// check before it. Moderators the host didn't give the right don't see the
    /// button, and one asking anyway gets a refusal.
    /// </summary>
    internal static class AdminRelay
    {
        /// <summary>
        /// Plugin id looked up in BepInEx's loaded plugins: Init does nothing when it is absent,
        /// and FromAdminMenu uses it to find RAM's assembly.
        /// </summary>
        internal const string RamGuid = "proferabg.REPO.RepoAdminMenu";

        /// <summary>True while one of RAM's actions is running on the host (its own check lets it through).</summary>
        private static bool _executing;
        /// <summary>
        /// Set in Apply from the type lookup; null means RAM's menu class wasn't found and nothing
        /// was patched.
        /// </summary>
        private static Type _menu;

        /// <summary>RAM's own actions, by "Class.method", with their caption.</summary>
        private static readonly Dictionary<string, (MethodInfo Method, string What)> Actions
            = new Dictionary<string, (MethodInfo, string)>();

        /// <summary>
        /// Set only at the end of Apply, so it stays false when the toggle hook failed, unless
        /// everyHook let Apply continue; FromPlayer refuses every request while it is false.
        /// </summary>
        internal static bool Installed { get; private set; }
        /// <summary>
        /// Set from outside this class; MayOpen requires it, so the moderator's button stays hidden
        /// until it is true.
        /// </summary>
        internal static bool HostHasIt { get; set; }

        /// <summary>For this client's menu button and the status overlay.</summary>
        internal static bool MayOpen =>
            Installed && HostHasIt
            && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient
            && Hub.ModeratorView && Hub.May(Caps.AdminMenu);

        /// <summary>True on a moderator's client while the menu they opened is local.</summary>
        private static bool Relaying { get => MayOpen && !_executing; }

        /// <summary>
        /// Needs the plugin's Harmony instance; does nothing when Hub is disabled or RAM isn't
        /// loaded, and otherwise patches once and logs the outcome.
        /// </summary>
        internal static void Init(Harmony harmony)
        {
            if (!Hub.Enabled || !Chainloader.PluginInfos.ContainsKey(RamGuid)) return;
            var issues = Apply(harmony);
            if (!Installed)
            {
                // Only the first problem is shown, because a failed toggle hook returns from Apply
                // with a single entry before any action is patched.
                ModLog.Admin("RepoAdminMenu found, but its menu couldn't be opened up for moderators"
                             + (issues.Count > 0 ? " (" + issues[0] + ")" : "")
                             + "; it stays host-only.");
                return;
            }
            // Here issues lists the action, kick, ban, settings or money hooks that failed; the
            // others still relay.
            ModLog.Admin("RepoAdminMenu found: moderators you give \"Admin Menu\" can use it ("
                         + Actions.Count + " actions, carried out by the host)"
                         + (issues.Count > 0 ? "; not available: " + string.Join("; ", issues) : "") + ".");
        }

        /// <summary>
        /// Opens RAM's menu up for moderators and redirects its actions to the host.
        /// With everyHook, the actions are patched even when the menu hook failed.
        /// </summary>
        internal static List<string> Apply(Harmony harmony, bool everyHook = false)
        {
            var failed = new List<string>();

            // If RAM's menu type or its toggleMenu can't be found, nothing is patched and
            // Installed stays false.
            _menu = AccessTools.TypeByName("RepoAdminMenu.Menu");
            var toggle = _menu != null ? AccessTools.Method(_menu, "toggleMenu") : null;
            if (toggle == null)
            {
                failed.Add("Menu.toggleMenu not found");
                return failed;
            }
            try
            {
                // The prefix decides whether the toggle runs at all; the transpiler replaces RAM's
                // host check inside it.
                harmony.Patch(toggle,
                    prefix: new HarmonyMethod(typeof(AdminRelay), nameof(TogglePrefix)),
                    transpiler: new HarmonyMethod(typeof(AdminRelay), nameof(ToggleTranspiler)));
            }
            catch (Exception e)
            {
                failed.Add("opening the menu: " + Why(e));
                // Without everyHook, a failed menu hook leaves the actions unpatched, so RAM stays
                // host-only instead of being partly relayed.
                if (!everyHook) return failed;
            }

            // Each Add patches one RAM method with ActionPrefix and registers it under its
            // Class.method key; the caption is what logs, notices and history show.
            Add(harmony, failed, "RepoAdminMenu.Utils.PlayerUtil", "killPlayer",     L.N("Kill"));
            Add(harmony, failed, "RepoAdminMenu.Utils.PlayerUtil", "revivePlayer",   L.N("Revive"));
            Add(harmony, failed, "RepoAdminMenu.Utils.PlayerUtil", "healPlayer",     L.N("Heal"));
            Add(harmony, failed, "RepoAdminMenu.Utils.PlayerUtil", "giveCrown",      L.N("Crown"));
            Add(harmony, failed, "RepoAdminMenu.Utils.PlayerUtil", "teleportTo",     L.N("Teleport to"));
            Add(harmony, failed, "RepoAdminMenu.Utils.PlayerUtil", "summon",         L.N("Summon"));
            Add(harmony, failed, "RepoAdminMenu.Utils.PlayerUtil", "returnToTruck",  L.N("Back to the truck"));
            Add(harmony, failed, "RepoAdminMenu.Utils.ItemUtil",   "spawnItem",      L.N("Spawn item"));
            Add(harmony, failed, "RepoAdminMenu.Utils.ValuableUtil", "spawnValuable", L.N("Spawn valuable"));
            Add(harmony, failed, "RepoAdminMenu.Utils.EnemyUtil",  "spawnEnemy",     L.N("Spawn enemy"));
            Add(harmony, failed, "RepoAdminMenu.Utils.MapUtil",    "changeLevel",    L.N("Change level"));
            Add(harmony, failed, "RepoAdminMenu.Utils.MapUtil",    "setMapEnabled",  L.N("Map on/off"));
            Add(harmony, failed, "RepoAdminMenu.Utils.ExtractionPointUtil", "discoverNext", L.N("Open extraction point"));
            Add(harmony, failed, "RepoAdminMenu.Utils.ExtractionPointUtil", "complete",     L.N("Complete extraction point"));

            // Kick, ban and settings get their own prefixes instead of the generic relay and are
            // not put in Actions, so an a.do request can't invoke them on the host.
            Patch(harmony, failed, "RepoAdminMenu.Utils.PlayerUtil", "KickPlayer", nameof(KickPrefix));
            Patch(harmony, failed, "RepoAdminMenu.Utils.PlayerUtil", "BanPlayer",  nameof(BanPrefix));
            Patch(harmony, failed, "RepoAdminMenu.Settings", "UpdateClients", nameof(SettingsPrefix));

            try
            {
                // Money goes through PunManager.SetRunStatSet.
                harmony.Patch(AccessTools.Method(typeof(PunManager), nameof(PunManager.SetRunStatSet)),
                    prefix: new HarmonyMethod(typeof(AdminRelay), nameof(MoneyPrefix)));
            }
            catch (Exception e) { failed.Add("money: " + Why(e)); }

            // Reached even when some actions failed to patch; those are only reported through the
            // returned list.
            Installed = true;
            return failed;
        }

        /// <summary>
        /// Patches RAM's upgrade action once, the first time a moderator opens the
        /// menu, or the host is asked for an action, while the game's PunManager is up.
        /// </summary>
        private static bool _upgradeHooked;
        /// <summary>
        /// Remembered by Add, so that HookUpgrades can patch later with the same Harmony instance.
        /// </summary>
        private static Harmony _harmony;
        private static void HookUpgrades()
        {
            // While PunManager.instance is null this returns without setting the flag, so a later
            // call from TogglePrefix or Do tries again.
            if (_upgradeHooked || !Installed || _harmony == null || PunManager.instance == null) return;
            // Set before patching, so a failed patch is logged once and not retried.
            _upgradeHooked = true;
            var failed = new List<string>();
            // Unlike the other actions, this one is left out of Apply and registered only here.
            Add(_harmony, failed, "RepoAdminMenu.Utils.UpgradeUtil", "UpgradeLevel", L.N("Upgrade"));
            if (failed.Count > 0) ModLog.Admin("Mod upgrades stay host-only: " + failed[0]);
        }

        /// <summary>
        /// Reports the innermost exception, because Harmony and reflective Invoke can wrap the real
        /// cause in outer exceptions.
        /// </summary>
        private static string Why(Exception e)
        {
            var inner = e.GetBaseException();
            return inner.GetType().Name + ": " + inner.Message;
        }

        /// <summary>
        /// Stores harmony on each call for the deferred upgrade patch.
        /// </summary>
        private static void Add(Harmony harmony, List<string> failed, string type, string method, string what)
        {
            _harmony = harmony;
            // A missing type gives null from TypeByName, and Method then also gives null, which
            // lands in the not-found branch.
            var info = AccessTools.Method(AccessTools.TypeByName(type), method);
            if (info == null) { failed.Add(what + " (not found)"); return; }
            try
            {
                harmony.Patch(info, prefix: new HarmonyMethod(typeof(AdminRelay), nameof(ActionPrefix)));
                // The key is built the same way as in ActionPrefix, so killPlayer on PlayerUtil is
                // PlayerUtil.killPlayer on both client and host.
                Actions[info.DeclaringType!.Name + "." + info.Name] = (info, what);
            }
            // One method failing costs nothing else - the rest are patched.
            catch (Exception e) { failed.Add(what + " (" + Why(e) + ")"); }
        }

        /// <summary>
        /// Like Add, but with a named prefix and no entry in Actions.
        /// </summary>
        private static void Patch(Harmony harmony, List<string> failed, string type, string method, string prefix)
        {
            var info = AccessTools.Method(AccessTools.TypeByName(type), method);
            if (info == null) { failed.Add(method + " (not found)"); return; }
            try { harmony.Patch(info, prefix: new HarmonyMethod(typeof(AdminRelay), prefix)); }
            catch (Exception e) { failed.Add(method + " (" + Why(e) + ")"); }
        }

        // --- opening the menu ----------------------------------------------------

        /// <summary>
        /// While one of RAM's actions runs on the host, the menu isn't toggled. On a
        /// moderator's client, RAM's lists are filled first and the upgrade action is
        /// hooked; the transpiler lets the menu open there.
        /// </summary>
        private static bool TogglePrefix()
        {
            // Returning false skips RAM's toggle entirely while Do is invoking an action.
            if (_executing) return false;
            if (Relaying)
            {
                ModLog.Admin("Opening RepoAdminMenu as a moderator (actions are carried out by the host).");
                // Each util's Init is looked up and invoked reflectively; a missing one is skipped
                // by the null-conditional call, and an exception costs only that list.
                foreach (var util in new[] { "ItemUtil", "ValuableUtil", "EnemyUtil", "MapUtil", "UpgradeUtil" })
                {
                    try
                    {
                        AccessTools.Method(AccessTools.TypeByName("RepoAdminMenu.Utils." + util), "Init")?.Invoke(null, null);
                    }
                    catch (Exception e) { Log.Debug("Admin Menu list " + util + ": " + e.GetBaseException().Message); }
                }
                // Opening the menu is one of the two points where the deferred upgrade patch can
                // be applied once PunManager exists.
                HookUpgrades();
            }
            // True lets RAM's own toggle run in every other case, including on the host.
            return true;
        }

        /// <summary>RAM's own host check, changed to accept a moderator the host gave it to.</summary>
        private static IEnumerable<CodeInstruction> ToggleTranspiler(IEnumerable<CodeInstruction> code)
        {
            // Each call to SemiFunc.IsMasterClientOrSingleplayer in toggleMenu becomes a call to
            // MayOpenMenu; both take no arguments and return bool, so the stack is unchanged, and
            // labels and exception blocks are copied so that branches into the old call still land
            // on the new one.
            var ours = AccessTools.Method(typeof(AdminRelay), nameof(MayOpenMenu));
            foreach (var instruction in code)
                yield return instruction.Calls(IsMasterOrSingle)
                    ? new CodeInstruction(OpCodes.Call, ours) { labels = instruction.labels, blocks = instruction.blocks }
                    : instruction;
        }

        /// <summary>Host/singleplayer, or a moderator with the right.</summary>
        private static bool MayOpenMenu() => SemiFunc.IsMasterClientOrSingleplayer() || MayOpen;

        /// <summary>
        /// Resolved once when the class is initialised; ToggleTranspiler matches instructions
        /// against it.
        /// </summary>
        private static readonly MethodInfo IsMasterOrSingle = AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.IsMasterClientOrSingleplayer));

        // --- one button's action: relayed to the host ------------------------------

        private static bool ActionPrefix(MethodBase __originalMethod, object[] __args)
        {
            // On the host, in singleplayer, for a client without the right, or while Do runs the
            // action, RAM's original runs normally.
            if (!Relaying) return true;
            // The same Class.method shape that Add used as the key in Actions.
            var key = __originalMethod.DeclaringType!.Name + "." + __originalMethod.Name;
            // A null argument array counts as no arguments.
            var wire = (__args ?? new object[0]).Select(Wire).ToArray();
            // If Wire couldn't encode any one argument, nothing is sent, because the host couldn't
            // rebuild it.
            if (wire.Any(a => a == null))
            {
                StatusOverlay.ShowNotice(L.T("The host can't do that one for you."), 4f);
                return false;
            }
            // The host looks each argument up again in its own data.
            Hub.SendToHost("a.do", key, wire);
            // The log strips each two-character tag, so p:123 shows as 123.
            ModLog.Admin("Asked the host: "
                         + (Actions.TryGetValue(key, out var known) ? known.What : key)
                         + " " + string.Join(" ", wire.Select(x => x.Length > 2 ? x.Substring(2) : x)) + ".");
            // Falls back to the raw key when this client has no caption for the method.
            StatusOverlay.ShowNotice(L.F("Asked the host: {0}.", Actions.TryGetValue(key, out var entry) ? L.T(entry.What) : key), 3f);
            return false;   // the host runs the original
        }

        // --- moderation from the player list ---------------------------------------

        /// <summary>RAM's kick and ban, carried out through our own removal for a moderator.</summary>
        private static bool KickPrefix(PlayerAvatar avatar) => RemoveVia(avatar, "kick");
        private static bool BanPrefix(PlayerAvatar avatar) => RemoveVia(avatar, "ban");

        /// <summary>
        /// Hands the target's Photon actor number to Hub.Remove and shows its reply; when not
        /// relaying, or without a photon view, RAM's own kick or ban runs.
        /// </summary>
        private static bool RemoveVia(PlayerAvatar avatar, string how)
        {
            if (!Relaying || avatar == null || avatar.photonView == null) return true;
            Hub.Remove(avatar.photonView.OwnerActorNr, how, 0, out var said);
            StatusOverlay.ShowNotice(L.Remote(said), 4f);
            return false;
        }

        /// <summary>
        /// On a moderator's client, replaces RAM's broadcast of its settings with one message to
        /// the host.
        /// </summary>
        private static bool SettingsPrefix()
        {
            if (!Relaying) return true;
            // RAM's options go to the host, which applies them and sends them to everyone.
            try
            {
                // Reads RAM's settings singleton through reflection and serialises it with RAM's
                // own toJson.
                var type = AccessTools.TypeByName("RepoAdminMenu.Settings");
                var instance = AccessTools.Field(type, "instance")?.GetValue(null);
                var json = instance != null ? AccessTools.Method(type, "toJson")?.Invoke(instance, null) as string : null;
                // Empty output, or a string of 60000 characters or more, is not sent.
                if (!string.IsNullOrEmpty(json) && json.Length < 60000)
                {
                    Hub.SendToHost("a.settings", json);
                    ModLog.Admin("Sent our changed Admin Menu options to the host.");
                }
            }
            catch (Exception e) { Log.Debug("Admin Menu settings: " + e.Message); }
            // Returns false even when sending failed, so while relaying the client never
            // broadcasts RAM's settings itself.
            return false;
        }

        // --- money -----------------------------------------------------------------

        private static readonly FieldInfo PlayerInstance = AccessTools.Field(typeof(PlayerAvatar), "instance");
        /// <summary>
        /// A money change from RAM's panel on a moderator's client is held back and
        /// sent to the host once it has settled.
        /// </summary>
        private static bool MoneyPrefix(string statName, int value)
        {
            // Only writes of currency are held back; any other stat goes through.
            if (!Relaying || statName != "currency") return true;
            // Only when RAM is the caller.
            if (!FromAdminMenu()) return true;
            // Setting money back to the current amount cancels a pending send; the local write is
            // skipped either way.
            if (CurrentMoney() == value) { _moneyPending = -1; return false; }
            // One message per change once it settles.
            _moneyPending = value;
            // Each new value restarts the half-second wait, so values of 100, 200 and 300 set
            // within 0.5 s end with only 300 being sent by Tick.
            _moneySendAt = Time.unscaledTime + 0.5f;
            // The local amount is left unchanged; only the host sets it.
            return false;
        }

        /// <summary>
        /// RAM's assembly, cached by FromAdminMenu on first success.
        /// </summary>
        private static Assembly _ram;

        /// <summary>True when RAM's code is on the call stack.</summary>
        private static bool FromAdminMenu()
        {
            try
            {
                // Retried on each call until the plugin instance is available.
                if (_ram == null && Chainloader.PluginInfos.TryGetValue(RamGuid, out var info) && info.Instance != null)
                    _ram = info.Instance.GetType().Assembly;
                if (_ram == null) return false;
                // Skips two frames, this method and MoneyPrefix, and then counts any frame whose
                // method comes from RAM's assembly.
                foreach (var frame in new StackTrace(2, false).GetFrames() ?? new StackFrame[0])
                    if (frame.GetMethod()?.DeclaringType?.Assembly == _ram) return true;
            }
            catch { }
            // Any failure is treated as not coming from RAM, which lets the money write through
            // unchanged.
            return false;
        }

        /// <summary>
        /// Formats amounts for logs and replies with the game's own formatter, falling back to
        /// invariant grouping, so 1500 becomes $1,500K.
        /// </summary>
        private static string Dollars(int value)
        {
            try { return "$" + SemiFunc.DollarGetString(value) + "K"; }
            catch { return "$" + value.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + "K"; }
        }

        /// <summary>
        /// Returns -1 when the stats can't be read, which never equals an amount the host accepts
        /// (0 to 9999), so callers treat it as a change.
        /// </summary>
        private static int CurrentMoney()
        {
            try
            {
                var stats = StatsManager.instance;
                return stats != null && stats.runStats != null && stats.runStats.TryGetValue("currency", out var money) ? money : -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// The Time.unscaledTime value from which Tick may send the pending amount.
        /// </summary>
        private static float _moneySendAt;

        /// <summary>Sends a settled amount once it has stopped changing.</summary>
        internal static void Tick()
        {
            // Waits until the amount has gone unchanged for the full delay.
            if (_moneyPending < 0 || Time.unscaledTime < _moneySendAt) return;
            var value = _moneyPending;
            // Cleared before the room check, so an amount held while outside a room is dropped and
            // not sent later.
            _moneyPending = -1;
            if (!PhotonNetwork.InRoom) return;
            Hub.SendToHost("a.money", value);
            ModLog.Admin("Asked the host to set money to " + value + ".");
        }

        /// <summary>
        /// One argument as one message argument - the host builds its own objects from
        /// these, and only for things it can match in its own data.
        /// </summary>
        private static string Wire(object a)
        {
            // A null return makes ActionPrefix cancel the whole request.
            if (a == null) return null;
            switch (a)
            {
                // Players are sent by Steam id, and items, levels and valuable prefabs by name;
                // Read on the host maps each tag back to the host's own object.
                case PlayerAvatar p: return "p:" + SemiFunc.PlayerGetSteamID(p);
                case string s: return "s:" + s;
                case bool b: return "b:" + (b ? "1" : "0");
                case int i: return "n:" + i;
                case Item item: return "i:" + item.name;
                case Level lvl: return "l:" + lvl.name;
                case PrefabRef pref: return "v:" + pref.PrefabName;
            }
            // A mod upgrade - by its id.
            var id = Traverse.Create(a).Property("UpgradeId").GetValue<string>();
            return id != null ? "u:" + id : null;
        }

        // --- receiving our actions (host) -------------------------------------------

        internal static void FromPlayer(Player sender, string verb, object[] a)
        {
            // Rights are taken from the host's own records for the sender's actor number, not from
            // the message.
            int actor = sender.ActorNumber;
            // A sender who isn't a moderator or lacks the AdminMenu cap, or a host without RAM
            // patched, gets only a refusal note.
            if (!Installed || !Hub.IsModerator(actor) || (Hub.CapsOf(actor) & Caps.AdminMenu) == 0)
            {
                ModLog.Admin(Guard.Guard.Trim(sender.NickName) + " asked for an Admin Menu action without the permission (refused).");
                Hub.Send(new[] { actor }, "r.note", L.N("You don't have the Admin Menu here."));
                return;
            }
            // Null when no avatar in the player list belongs to the sender; Do then refuses the
            // actions that need one.
            var modAvatar = AvatarOf(actor);
            var who = Guard.Guard.Trim(sender.NickName);
            // Only a.do requests count toward the rate limit; settings and money are not limited.
            if (verb == "a.do" && !WithinRate(actor))
            {
                ModLog.Admin(who + " (moderator): too many Admin Menu actions at once; this one was refused.");
                Hub.Send(new[] { actor }, "r.note", L.NF("Slow down: at most {0} Admin Menu actions every {1} s.", RateCount, (int)RateWindow));
                return;
            }
            string note;
            try
            {
                switch (verb)
                {
                    case "a.do":
                        // A missing or wrongly typed key or argument array arrives as null, which
                        // Do answers with a refusal.
                        note = Do(modAvatar, who, a.Length >= 1 ? a[0] as string : null, a.Length >= 2 ? a[1] as string[] : null);
                        break;
                    case "a.settings":
                        note = ApplySettings(a.Length >= 1 ? a[0] as string : null, who);
                        break;
                    case "a.money":
                        // Values out of range clamp, so 12000 becomes 9999, and a missing or
                        // non-integer value becomes 0.
                        int value = Mathf.Clamp(a.Length >= 1 && a[0] is int i ? i : 0, 0, 9999);
                        // An unchanged amount is only logged; the moderator gets no reply.
                        if (CurrentMoney() == value) { ModLog.Admin(who + " (moderator) money: already " + Dollars(value) + ", ignored."); return; }
                        PunManager.instance?.SetRunStatSet("currency", value);
                        History.Add(HistoryKind.Admin, who, Guard.Guard.SteamIdOf(actor), L.N("Money"), "", L.NF("set to {0}", Dollars(value)), true);
                        note = L.NF("Money set to {0}.", Dollars(value));
                        break;
                    default: note = L.N("Unknown Admin Menu request."); break;
                }
            }
            catch (Exception e)
            {
                // Any exception from the action, including one wrapped by reflective Invoke,
                // becomes the reply instead of escaping.
                note = L.NF("That didn't work on the host ({0}).", e.GetBaseException().Message);
            }
            // Each path that reaches here replies once and logs once; the log drops the first two
            // characters of the verb, so a.do shows as do.
            Hub.Send(new[] { actor }, "r.note", note);
            ModLog.Admin(who + " (moderator) " + verb.Substring(2) + ": " + note);
        }

        /// <summary>
        /// At most RateCount a.do requests per actor within any RateWindow seconds.
        /// </summary>
        private const int RateCount = 10;
        private const float RateWindow = 10f;
        /// <summary>
        /// Per-actor times of accepted a.do requests, oldest first.
        /// </summary>
        private static readonly Dictionary<int, Queue<float>> Recent = new Dictionary<int, Queue<float>>();
        /// <summary>
        /// -1 means no money change is waiting for Tick.
        /// </summary>
        private static int _moneyPending = -1;

        private static bool WithinRate(int actor)
        {
            // Times older than the window are dropped first; with 10 entries at times 0 to 9, a
            // request at 10.5 drops the one at 0 and is accepted as the tenth.
            float now = Time.unscaledTime;
            if (!Recent.TryGetValue(actor, out var q)) Recent[actor] = q = new Queue<float>();
            while (q.Count > 0 && now - q.Peek() > RateWindow) q.Dequeue();
            // A refused request isn't recorded, so it doesn't extend the wait.
            if (q.Count >= RateCount) return false;
            q.Enqueue(now);
            return true;
        }

        private static string Do(PlayerAvatar mod, string by, string key, string[] wire)
        {
            // Runs first, so that the upgrade action can already be in Actions when the key is
            // looked up.
            HookUpgrades();
            // Only keys registered by Add can run, so kick, ban and unknown methods are refused
            // here.
            if (key == null || wire == null || !Actions.TryGetValue(key, out var entry))
                return L.N("The host's Admin Menu doesn't have that.");
            var ps = entry.Method.GetParameters();
            // The parameter count is the only version check, and a mismatch refuses before
            // anything is decoded.
            if (ps.Length != wire.Length) return L.N("The host's Admin Menu is a different version.");

            // Everything resolved to the host's objects first - a sentence for the
            // player acting, and a call that always gets what its method expects.
            var args = new object[ps.Length];
            string target = "";
            for (int i = 0; i < ps.Length; i++)
            {
                args[i] = Read(wire[i], ps[i].ParameterType);
                // An argument that can't be matched stops the action, and the reply names it
                // without its two-character tag.
                if (args[i] == null) return L.NF("The host couldn't find {0}.", wire[i].Substring(System.Math.Min(2, wire[i].Length)));
                // A player argument always sets the target name; otherwise the first tagged
                // string, item, level or similar does, so i:Gun gives the target Gun, while b: and
                // n: values are never used.
                if (args[i] is PlayerAvatar p) target = SemiFunc.PlayerGetName(p);
                else if (target.Length == 0 && wire[i].Length > 2 && !wire[i].StartsWith("b:") && !wire[i].StartsWith("n:")) target = wire[i].Substring(2);
            }
            // Placement in the level needs the moderator's own avatar.
            if (mod == null && (key.StartsWith("ItemUtil") || key.StartsWith("ValuableUtil")
                || key.StartsWith("EnemyUtil") || key.EndsWith("teleportTo") || key.EndsWith("summon")))
                return L.N("You need to be in the level for that.");

            // PlayerAvatar.instance is read here and restored in finally, even when the action
            // throws.
            var current = PlayerInstance?.GetValue(null);
            // Makes Relaying false on the host, so RAM's patched methods run their originals and
            // TogglePrefix skips toggles during the call.
            _executing = true;
            try
            {
                // RAM code that reads PlayerAvatar.instance sees the moderator instead of the
                // host.
                if (mod != null) PlayerInstance?.SetValue(null, mod);
                entry.Method.Invoke(null, args);
            }
            finally
            {
                PlayerInstance?.SetValue(null, current);
                _executing = false;
            }

            // Recorded only after the call returned; a throwing action skips history and notice,
            // and FromPlayer replies with the error.
            History.Add(HistoryKind.Admin, by, mod != null ? SemiFunc.PlayerGetSteamID(mod) : "", entry.What, "", target, true);
            StatusOverlay.ShowNotice(L.F("{0} (Admin Menu): {1}.", by, L.T(entry.What) + (target.Length > 0 ? " " + target : "")), 4f);
            return L.NF("{0}: done.", entry.What + (target.Length > 0 ? " " + target : ""));
        }

        private static object Read(string wire, Type type)
        {
            // Anything shorter than a tag, or an unknown tag, yields null, which Do treats as not
            // found.
            if (wire == null || wire.Length < 2) return null;
            var value = wire.Substring(2);
            switch (wire[0])
            {
                case 'p': return SemiFunc.PlayerGetFromSteamID(value);
                case 's': return value;
                // Any value other than 1 reads as false.
                case 'b': return value == "1";
                case 'n': return int.TryParse(value, out var n) ? (object)n : null;
                // Items and valuables must be present in the host's RAM lists, matched by name.
                case 'i': return Lookup(AccessTools.TypeByName("RepoAdminMenu.Utils.ItemUtil"), new[] { "getItems" },
                                        x => x is Item item && item.name == value);
                case 'v': return Lookup(AccessTools.TypeByName("RepoAdminMenu.Utils.ValuableUtil"),
                                        new[] { "getTinyValuables", "getSmallValuables", "getMediumValuables",
                                                "getBigValuables", "getWideValuables", "getTallValuables", "getVeryTallValuables" },
                                        x => x is PrefabRef pref && pref.PrefabName == value);
                case 'l':
                    // The lobby first, then RAM's own lists.
                    var run = RunManager.instance;
                    // The lobby level is matched first because the lookup below only checks RAM's
                    // map, arena and shop lists.
                    if (run != null && run.levelLobby != null && run.levelLobby.name == value) return run.levelLobby;
                    return Lookup(AccessTools.TypeByName("RepoAdminMenu.Utils.MapUtil"), new[] { "getMaps", "getArenas", "getShops" },
                                  x => x is Level lvl && lvl.name == value);
                case 'u': return Lookup(AccessTools.TypeByName("RepoAdminMenu.Utils.UpgradeUtil"), new[] { "GetModUpgrades" },
                                        x => Traverse.Create(x).Property("UpgradeId").GetValue<string>() == value);
            }
            return null;
        }

        /// <summary>The host's own list entry for that name, if it has one.</summary>
        private static object Lookup(Type util, string[] getters, Func<object, bool> match)
        {
            // Each getter is called statically and must return an IDictionary; other results are
            // skipped, and the first matching value wins.
            if (util == null) return null;
            foreach (var getter in getters)
            {
                if (!(AccessTools.Method(util, getter)?.Invoke(null, null) is System.Collections.IDictionary dict)) continue;
                foreach (var value in dict.Values)
                    if (value != null && match(value)) return value;
            }
            return null;
        }

        /// <summary>Loads RAM's options sent by a moderator and sends them to everyone.</summary>
        private static string ApplySettings(string json, string by)
        {
            // An empty payload changes nothing and isn't recorded in history.
            if (string.IsNullOrEmpty(json)) return "Nothing to change.";
            var type = AccessTools.TypeByName("RepoAdminMenu.Settings");
            // Loads the moderator's JSON, then calls RAM's UpdateClients; on the host,
            // SettingsPrefix lets that call run because Relaying is false there.
            AccessTools.Method(type, "loadFromJson")?.Invoke(null, new object[] { json });
            AccessTools.Method(type, "UpdateClients")?.Invoke(null, null);
            History.Add(HistoryKind.Admin, by, "", L.N("Admin Menu options"), "", L.N("changed"), true);
            return "Options changed for everyone.";
        }

        /// <summary>
        /// Searches the player list for the avatar whose photon view the actor owns; a null list
        /// counts as empty.
        /// </summary>
        private static PlayerAvatar AvatarOf(int actor)
        {
            foreach (var p in SemiFunc.PlayerGetList() ?? new List<PlayerAvatar>())
                if (p != null && p.photonView != null && p.photonView.OwnerActorNr == actor) return p;
            return null;
        }
    }
}
