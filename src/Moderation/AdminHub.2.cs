/*
 * Runs the host-side Admin page and the moderator's side of it. Moderators queue or send requests
 * through Request, which tags each one with an id in Pending and sends an "ad.do" message to the
 * host. The host's FromPlayer checks the sender's Admin permission and rate limit before Run
 * carries the action out, then answers with "ad.res". The host also keeps moderators' copy of the
 * switch and power state current: AdminState.Changed and OnFeatures mark it dirty, and Tick
 * broadcasts "ad.state". Tick must be called every frame so that slider requests waiting in Soon
 * are sent once they settle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Menu;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
   /// <summary>
   /// The <b>1.2 Admin page</b>: the host's drawer where moderators who hold <b>Admin</b> can
   /// manage the round — who is dead or stumbling, heal or revive folks, spawn items or
   /// enemies, give money, open the shop, take the crown, change a character.
   /// An action carries the requester's actor number.
   /// </summary>
   internal static class AdminHub
   {
      /// <summary>
      /// Admin protocol level this build speaks; moderators need the host's HostProtocol to be at
      /// least 1 before MayUse lets them act.
      /// </summary>
      internal const int Protocol = 1;
      /// <summary>
      /// Bit tested with "&amp; Features" against the bits players announce; only bit 0 is checked
      /// in this file.
      /// </summary>
      internal const int Features = 1;   // bit 0: this build has the Admin page

      /// <summary>This host's Admin protocol; 0 = nothing learned yet (or refused).</summary>
      internal static int HostProtocol;

      /// <summary>Other players' feature bits (from their 1.2 'hi'); older builds aren't listed.</summary>
      private static readonly Dictionary<int, int> PlayerFeatures = new Dictionary<int, int>();

      /// <summary>On a moderator's page: requests in flight, by the number put on them.</summary>
      private static readonly Dictionary<int, string> Pending = new Dictionary<int, string>();
      /// <summary>
      /// Request ids start at 1 and only grow, so a late "ad.res" can't match a newer request's
      /// entry in Pending.
      /// </summary>
      private static int _nextId = 1;

      /// <summary>
      /// Set by AdminState.Changed and OnFeatures; the host's Tick clears it after broadcasting the
      /// state.
      /// </summary>
      private static bool _stateDirty;
      /// <summary>
      /// Starts far in the past so the first AskState passes its 4-second check at once.
      /// </summary>
      private static float _stateAskedAt = -999f;

      /// <summary>Slider changes wait, so dragging one across its range sends one message, not many.</summary>
      private static readonly Dictionary<string, (float due, string action, int target, string name, int n)> Soon =
         new Dictionary<string, (float, string, int, string, int)>();

      /// <summary>The plugin GUID of RepoAdminMenu, another admin mod.</summary>
      internal const string RepoAdminMenuGuid = "someauthor.REPO.RepoAdminMenu";

      internal static bool QuietDemo;

      /// <summary>The most Admin actions one moderator may do in a window — a spawn counts what it costs (up to this, as N).</summary>
      internal const int RateCount = 10;
      /// <summary>
      /// Length of the rate window in seconds, measured with Time.unscaledTime.
      /// </summary>
      internal const float RateWindow = 10f;
      /// <summary>
      /// Timestamps of recent Admin actions, keyed by RateKey; a spawn adds one entry per item it
      /// counts as.
      /// </summary>
      private static readonly Dictionary<string, Queue<float>> Recent = new Dictionary<string, Queue<float>>();

      /// <summary>
      /// The host is the Photon master client while in a room; Run refuses everything unless this
      /// holds.
      /// </summary>
      private static bool Hosting => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
      /// <summary>
      /// A moderator also needs the moderator view, the Admin capability, and a host protocol
      /// already learned; Reset sets HostProtocol to 0, which closes the page until the host
      /// replies again.
      /// </summary>
      internal static bool MayUse => PhotonNetwork.InRoom && (PhotonNetwork.IsMasterClient || (Hub.ModeratorView && Hub.May(Caps.Admin) && HostProtocol >= 1));
      /// <summary>
      /// 0 when there is no local player, which then matches no real actor.
      /// </summary>
      internal static int LocalActor => PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;

      /// <summary>True for the host, and for anyone who said hello with their 1.2 build; older hosts can't be asked for Admin.</summary>
      internal static bool HasAdminFeatures(int actor) =>
         actor == LocalActor || (PlayerFeatures.TryGetValue(actor, out var f) && (f & Features) != 0);

      /// <summary>
      /// Builds the "ad.state" payload from the first three entries of AdminState.Wire plus a
      /// fourth entry: the actor numbers whose announced bits include Features. FromHost reads the
      /// same layout back.
      /// </summary>
      internal static object[] StateWire()
      {
         var s = AdminState.Wire();
         var players = PlayerFeatures.Where(kv => (kv.Value & Features) != 0).Select(kv => kv.Key).ToArray();
         return new object[] { s[0], s[1], s[2], players };
      }

      /// <summary>
      /// Hooks AdminState's change callback the first time the class is used, so any switch or
      /// power change marks the state dirty and the next host Tick sends it out.
      /// </summary>
      static AdminHub()
      {
         AdminState.Changed = () => _stateDirty = true;
      }

      /// <summary>Ask the host for their switch states and powers — at most once every few seconds.</summary>
      internal static void AskState()
      {
         // Only a non-host who may use the page asks, and at most once per 4 seconds of unscaled
         // time; the host already holds the state.
         if (!Hosting && MayUse && Time.unscaledTime - _stateAskedAt > 4f)
         {
            _stateAskedAt = Time.unscaledTime;
            Hub.SendToHost("ad.state?");
         }
      }

      /// <summary>
      /// Debounces sliders: each call on the same slot overwrites the earlier entry and pushes its
      /// due time 0.5 s ahead, so only the last value is sent.
      /// </summary>
      internal static void RequestSoon(string slot, string action, int target, string name, int n)
      {
         Soon[slot] = (Time.unscaledTime + 0.5f, action, target, name, n);
      }

      /// <summary>Host: send the state on change and to newcomers. Everyone: send any queued slider changes once they've settled.</summary>
      internal static void Tick()
      {
         // AdminState ticks first, so a change it makes this frame is broadcast in the same Tick.
         AdminState.Tick();
         if (_stateDirty && Hosting)
         {
            _stateDirty = false;
            // Goes only to moderators holding Admin; players without it never receive the state.
            Hub.Send(Hub.ModeratorsWith(Caps.Admin), "ad.state", StateWire());
         }

         if (Soon.Count == 0) return;
         // Keys are copied to a list because entries are removed inside the loop.
         foreach (var key in Soon.Keys.ToList())
         {
            var s = Soon[key];
            // Not settled yet; a later Tick picks it up. Entries that are due are removed before
            // Request runs.
            if (Time.unscaledTime < s.due) continue;
            Soon.Remove(key);
            Request(s.action, s.target, s.name, s.n);
         }
      }

      /// <summary>After a short wait (so LateJoinPlus's own joins went first) say RepoAdminMenu is here too, in this player's log.</summary>
      internal static IEnumerator NoteOtherAdminMod()
      {
         // Waits one frame before checking the loaded plugins.
         yield return null;
         if (Chainloader.PluginInfos.ContainsKey(RepoAdminMenuGuid))
            ModLog.Admin("RepoAdminMenu is installed too. LateJoinPlus has its own Admin page now (LJ+ menu > Admin), so RepoAdminMenu isn't needed.");
      }

      /// <summary>
      /// Records the feature bits a player announced. A repeat with identical bits returns at once,
      /// with no log line and no rebroadcast.
      /// </summary>
      internal static void OnFeatures(int actor, int bits)
      {
         if (PlayerFeatures.TryGetValue(actor, out var old) && old == bits) return;
         ModLog.Admin($"{NameOf(actor)}'s LateJoinPlus {((bits & Features) != 0 ? "has the Admin page (1.2)." : "has no Admin page (older than 1.2): as a moderator they can't use Admin here.")}");
         PlayerFeatures[actor] = bits;
         // Marks the state dirty so the host's next Tick sends moderators the updated list of
         // players who have the Admin page.
         _stateDirty = true;

         // Send the host's God-mode / Unlimited-stamina choices for them again.
         if (Hosting && (bits & Features) != 0)
         {
            // Looks up this account's stored powers, keeping the low three bits; the player gets
            // them again only if their build has the Admin page.
            var mine = AdminState.PowersOf(Guard.Guard.SteamIdOf(actor)) & 7;
            if (mine != 0)
            {
               Hub.Send(new[] { actor }, "ad.power", mine);
               ModLog.Admin($"{NameOf(actor)} is back: their God mode / stamina were sent again.");
            }
         }
      }

      /// <summary>
      /// Clears everything learned in the room, including rate windows and slider changes still
      /// waiting, and resets AdminState.
      /// </summary>
      internal static void Reset()
      {
         HostProtocol = 0;
         PlayerFeatures.Clear();
         Pending.Clear();
         Recent.Clear();
         Soon.Clear();
         AdminState.Reset();
      }

      /// <summary>
      /// Only the feature entry is dropped; rate windows are keyed by account and remain.
      /// </summary>
      internal static void OnPlayerLeft(int actor) => PlayerFeatures.Remove(actor);

      /// <summary>
      /// Actions that act against a player; for these, TargetAllowed also protects the host and
      /// other moderators.
      /// </summary>
      internal static bool Disruptive(string action) => action is
         "kill" or "tumble" or "bring" or "truck" or "power" or "upgrade" or "upgradeall";

      /// <summary>May <paramref name="requester"/> touch <paramref name="target"/>? Disruptive actions still keep the host off-limits.</summary>
      internal static bool TargetAllowed(int requester, int target, string action, out string reason)
      {
         // A null reason at the end means allowed.
         reason = null;
         var p = PhotonNetwork.CurrentRoom?.GetPlayer(target);
         if (p == null)
         {
            reason = L.N("That player has left.");
            return false;
         }
         // A player may always target themselves, and the host acting from its own game may target
         // anyone. Any other requester may not hit the host or another moderator with a disruptive
         // action. Non-disruptive actions only need the target to be in the room.
         if (Disruptive(action) && target != requester && !(Hosting && requester == LocalActor))
         {
            if (p.IsMasterClient) reason = L.N("Not on the host.");
            else if (Hub.IsModerator(target)) reason = L.N("Not on other moderators.");
         }
         return reason == null;
      }

      /// <summary>Ask the host to act; the host does it at once (target: a player's actor number; 0 = everyone or not a person).</summary>
      internal static void Request(string action, int target = 0, string name = "", int n = 0)
      {
         if (Hosting)
         {
            // The host runs the action directly in its own game, with no id, rate limit or network
            // round trip.
            bool okay = Run(PhotonNetwork.LocalPlayer, action, target, name ?? "", n, out var msg);
            // Success shows for 4 s; a refusal shows for 6 s with a "Not done:" prefix.
            StatusOverlay.ShowNotice((okay ? "" : L.T("Not done:") + " ") + L.Remote(msg), okay ? 4f : 6f);
            ModLog.Admin("Host " + action + (target != 0 ? " " + NameOf(target) : "") + ": " + (okay ? "done" : "not done") + " - " + msg);
            Hub.Notify();
            return;
         }
         if (!MayUse)
         {
            StatusOverlay.ShowNotice(L.T("The Admin page is for the host and moderators allowed Admin."), 5f);
            return;
         }
         // The id travels with the request and comes back in "ad.res", where it finds the
         // description stored in Pending.
         int id = _nextId++;
         string what = action + (target != 0 ? " " + NameOf(target) : "") + (string.IsNullOrEmpty(name) ? "" : " " + name);
         Pending[id] = what;
         // Argument order is the wire layout FromPlayer reads: id, action, target, name, n. The
         // last two values are sent but not read there.
         Hub.SendToHost("ad.do", id, action, target, name ?? "", n, false, Vector3.zero);
         ModLog.Admin("Asked the host: " + what + ".");
      }

      // ---- Incoming and results ----

      internal static void FromHost(string verb, object[] a)
      {
         // A full state replaces the known player list: every actor in the fourth entry gets
         // Features, and anyone missing from it is treated as having no Admin page.
         if (verb == "ad.state")
         {
            AdminState.FromWire(a);
            PlayerFeatures.Clear();
            foreach (int actor in (a.Length > 3 ? a[3] as int[] : null) ?? new int[0])
               PlayerFeatures[actor] = Features;
            Hub.Notify();
         }
         else if (verb == "ad.power") AdminState.SetMine(Int(a, 0));   // God mode / Unlimited stamina, from the host
         else if (verb == "ad.res")
         {
            int reqId = Int(a, 0);
            // Success only when the second entry is a bool that is true; a missing or differently
            // typed value counts as a refusal.
            bool okay = a.Length > 1 && a[1] is bool b && b;
            string message = Str(a, 2);
            // An id not found in Pending, such as after Reset, gives a null description, which the
            // log shows as "?".
            Pending.TryGetValue(reqId, out var what);
            Pending.Remove(reqId);
            ModLog.Admin($"Host answered '{what ?? "?"}': {(okay ? "done" : "refused")} - {message}");
            StatusOverlay.ShowNotice((okay ? "" : L.T("Not done:") + " ") + L.Remote(message), okay ? 4f : 6f);
            Hub.Notify();
         }
      }

      /// <summary>
      /// Host side of the protocol. A state request gets an answer only from a moderator holding
      /// Admin, and anything other than "ad.do" is ignored.
      /// </summary>
      internal static void FromPlayer(Player sender, string verb, object[] a)
      {
         int actor = sender.ActorNumber;
         if (verb == "ad.state?")
         {
            if (Hub.IsModerator(actor) && (Hub.CapsOf(actor) & Caps.Admin) != 0)
               Hub.Send(new[] { actor }, "ad.state", StateWire());
            return;
         }
         if (verb != "ad.do") return;

         // The request id is read first so that even a refusal can be matched on the moderator's
         // page.
         int reqId = Int(a, 0);
         string who = Guard.Guard.Trim(sender.NickName);
         if (!Hub.IsModerator(actor) || (Hub.CapsOf(actor) & Caps.Admin) == 0)
         {
            ModLog.Admin($"{who} asked for an Admin action without the permission (refused).");
            Hub.Send(new[] { actor }, "ad.res", reqId, false, L.N("You don't have Admin here."));
            return;
         }

         // The action is cut to 24 characters and the name to 80 before use.
         string action = Clip(Str(a, 1), 24);
         // A spawn costs its requested count, clamped to 1..RateCount, against the window; every
         // other action costs 1.
         if (!WithinRate(actor, action == "spawn" ? Mathf.Clamp(Int(a, 4), 1, RateCount) : 1))
         {
            ModLog.Admin($"{who} (moderator): too many Admin actions at once; '{action}' was refused.");
            Hub.Send(new[] { actor }, "ad.res", reqId, false, L.NF("Slow down: at most {0} Admin actions every {1} s.", RateCount, RateCount));
            return;
         }

         bool ok;
         string message;
         // An exception thrown while acting becomes a refusal whose message carries the base
         // exception's text back to the moderator.
         try { ok = Run(sender, action, Int(a, 2), Clip(Str(a, 3), 80), Int(a, 4), out message); }
         catch (Exception e) { ok = false; message = L.NF("That didn't work on the host ({0}).", e.GetBaseException().Message); }

         Hub.Send(new[] { actor }, "ad.res", reqId, ok, message ?? "");
         ModLog.Admin($"{who} (moderator) {action}: {(ok ? "done" : "refused")} - {message}");
      }

      // ---- The host acts ----

      private static bool Run(Player by, string action, int target, string name, int n, out string message)
      {
         // Also guards the host's own Request path. InPlay may refuse and fill in the message
         // itself.
         if (!Hosting) { message = L.N("Only the host's game can do that."); return false; }
         if (!AdminActions.InPlay(out message)) return false;

         // The requester's actor number, account id and character are fetched once; spawn, bring
         // and goto use the character as the origin or destination.
         int requester = by.ActorNumber;
         string who = Guard.Guard.Trim(by.NickName);
         // The host's own account comes from Hub.LocalSteamId; any other requester's is looked up
         // by actor number.
         string requesterId = by.IsLocal ? Hub.LocalSteamId : Guard.Guard.SteamIdOf(requester);
         var requesterAvatar = Watch.AvatarOf(requester);

         // Each successful branch fills in okay, message, whoStr, idStr and what, which together
         // make the history entry. Early returns record nothing.
         bool okay; string what, whoStr, idStr;
         switch (action)
         {
            case "healall":
            case "reviveall":
            {
               int count = 0;
               // Iterates over a copy, counting only the players actually healed or revived; null
               // entries are skipped.
               foreach (var avatar in GameDirector.instance.PlayerList.ToList())   // healing can flip them over while we loop
                  if (avatar != null
                      && (action == "healall" ? AdminActions.Heal(avatar, out _) : AdminActions.Revive(avatar, out _)))
                     count++;
               okay = count > 0;
               message = action == "healall"
                  ? okay ? L.NF("Healed {0} player(s).", count) : L.N("Nobody needed healing.")
                  : okay ? L.NF("Revived {0} player(s).", count) : L.N("Nobody is dead.");
               whoStr = L.N("Everyone"); idStr = ""; what = action == "healall" ? L.N("healed") : L.N("revived");
               break;
            }
            // The name is "kind:object"; with no colon, or a colon at index 0, the kind is empty
            // and the whole name is the object.
            case "spawn":
            {
               int sepAt = name.IndexOf(':');
               string kind = sepAt > 0 ? name.Substring(0, sepAt) : "";
               string obj = sepAt > 0 ? name.Substring(sepAt + 1) : name;
               // The host may spawn up to RateCount at once, a moderator up to the configured
               // maximum (5 if the setting is missing). Enemies are also capped at 3. Example: a
               // moderator asks for 7 enemies with the limit at 5, so Clamp(7, 1, Min(3, 5)) gives
               // 3.
               int perAilmentMax = by.IsLocal ? RateCount : Core.ModConfig.ModeratorSpawnMax?.Value ?? 5;
               int howManyMax = Mathf.Clamp(n, 1, kind == "enemy" ? Mathf.Min(3, perAilmentMax) : perAilmentMax);
               var spot = requesterAvatar;
               if (target != 0 && target != requester)
               {
                  // Spawning at another player is checked as a "bring", so a moderator can't drop
                  // things on the host or another moderator.
                  if (!TargetAllowed(requester, target, "bring", out message)) return false;
                  spot = Watch.AvatarOf(target);
                  if (spot == null) { message = L.NF("{0} has no character right now.", NameOf(target)); return false; }
               }
               // Valuables and items share one global cap; enemies don't count against it.
               if (kind != "enemy")
               {
                  // Free room under the spawned-object cap. At 0 or below the spawn is refused;
                  // otherwise the count shrinks to fit, so room 2 and a request for 5 gives 2.
                  int room = AdminRun.ObjectRoom(by.IsLocal);
                  if (room <= 0) { message = L.NF("At most {0} spawned items and valuables at once; some have to go first (or wait for the next level).", AdminRun.ObjectCap(by.IsLocal)); return false; }
                  howManyMax = Mathf.Min(howManyMax, room);
               }
               okay = AdminRun.Spawn(spot, kind, obj, howManyMax, out whoStr, out message);
               idStr = "";
               // The history records how many were actually made, which can be fewer than asked
               // for.
               what = L.NF("spawned ×{0}", AdminRun.LastMade);
               break;
            }
            case "bringall":
            case "truckall":
            {
               int count = 0;
               // Copies the room's player list; "truckall" includes the requester, while
               // "bringall" skips them below.
               foreach (var p in PhotonNetwork.PlayerList.ToList())   // ours included (we join the truck pile)
               {
                  if (action == "bringall" && p.ActorNumber == requester) continue;   // we know where we are
                  // Players this requester may not move are skipped silently, as are players with
                  // no character.
                  if (!TargetAllowed(requester, p.ActorNumber, "bring", out _)) continue;   // e.g. the host, for a moderator
                  var pAv = Watch.AvatarOf(p.ActorNumber);
                  if (pAv == null) continue;
                  if (action == "bringall" ? AdminActions.MoveTo(pAv, requesterAvatar, out _) : AdminActions.ToTruck(pAv, out _))
                     count++;
               }
               okay = count > 0;
               message = okay
                  ? action == "bringall" ? L.NF("Brought {0} player(s) to you.", count) : L.NF("Sent {0} player(s) to the truck.", count)
                  : L.N("Nobody could be moved.");
               whoStr = L.N("Everyone"); idStr = "";
               what = action == "bringall" ? L.NF("brought to {0}", who) : L.N("sent to the truck");
               break;
            }
            case "despawn":
               // Succeeds only if at least one enemy was removed.
               int removed = AdminRun.RemoveAllEnemies();
               okay = removed > 0;
               message = okay ? L.NF("Removed {0} enemies.", removed) : L.N("There are no enemies.");
               whoStr = L.N("Enemies"); idStr = "";
               what = L.NF("removed {0}", removed);
               break;
            case "money":
               // The amount is clamped to 0..9999 and shown with a K suffix.
               int want = Mathf.Clamp(n, 0, 9999);
               // While shop money is being held, the amount is stored for when the shop ends and
               // always succeeds. Otherwise it succeeds only when the value actually changes.
               if (AdminState.HoldingShopMoney)
               {
                  // Mid-shop: the shop ends with this amount.
                  AdminState.ShopMoneyAfter(want);
                  okay = true;
                  message = L.NF("Money set to ${0}K (after free shopping).", want);
               }
               else
               {
                  okay = want != AdminRun.Money;
                  if (okay) AdminRun.SetMoney(want);
                  message = okay ? L.NF("Money set to ${0}K.", want) : L.N("The money is already that.");
               }
               whoStr = L.N("Money"); idStr = ""; what = L.NF("set to ${0}K", want);
               break;
            case "levelnum":
               // Clamped to 1..999; an unchanged value is refused, and the change takes effect
               // from the next level.
               int want3 = Mathf.Clamp(n, 1, 999);
               okay = want3 != AdminRun.LevelNumber;
               if (okay) AdminRun.SetLevelNumber(want3);
               message = okay ? L.NF("Level number set to {0}, from the next level.", want3) : L.N("The level number is already that.");
               whoStr = L.N("Level number"); idStr = ""; what = L.NF("set to {0}", want3);
               break;
            case "level":
            case "shop":
               // The host can always change the level; a moderator can only when the setting
               // allows it, which defaults to allowed if the setting is missing.
               if (!by.IsLocal && !(Core.ModConfig.ModeratorsMayChangeLevel?.Value ?? true))
               {
                  message = L.N("The host doesn't let moderators change the level.");
                  return false;                 // refusal: named in the host's log, nothing set
               }
               string shown = name;
               // ChangeLevel also returns the name to show, which becomes whoStr; "shop" shows a
               // fixed label instead.
               okay = action == "shop" ? AdminRun.GoToShop(out message) : AdminRun.ChangeLevel(name, out shown, out message);
               whoStr = action == "shop" ? L.N("Shop") : shown; idStr = "";
               what = L.N("everyone went there");
               break;
            case "extract.open":
               okay = AdminRun.OpenExtraction(out message);
               whoStr = L.N("Extraction"); idStr = ""; what = L.N("opened the next one");
               break;
            case "extract.done":
               okay = AdminRun.FinishExtraction(out message);
               whoStr = L.N("Extraction"); idStr = ""; what = L.N("finished");
               break;
            case "world":
            {
               // FirstOrDefault returns a default entry with bit 0 when no switch has this id, and
               // that is treated as unknown.
               var w = AdminState.World.FirstOrDefault(x => x.id == name);
               if (w.bit == 0) { message = L.NF("This host's LateJoinPlus doesn't know that ({0}).", name); return false; }
               bool on = n != 0;
               // The switch is set either way, but okay is true only when it flips. Asking for a
               // switch's current value therefore gets a refusal and no history entry.
               okay = ((AdminState.WorldBits & w.bit) != 0) != on;
               AdminState.SetWorld(w.bit, on);
               message = L.NF("{0}: {1}.", w.label, on ? "on" : "off");
               whoStr = w.label; idStr = ""; what = on ? L.N("on") : L.N("off");
               break;
            }
            case "alloff":
               // The host clears every power. A moderator's filter clears only accounts that
               // MayClearPowers allows, while the world switches are cleared either way.
               if (by.IsLocal) { AdminState.AllOff(null); message = L.N("Every world switch and power is off."); }
               else { AdminState.AllOff(id => MayClearPowers(requester, id)); message = L.N("Every world switch is off, and the powers of everyone you may change."); }
               okay = true;
               whoStr = L.N("Everything"); idStr = ""; what = L.N("switched off");
               break;
            default:
            {
               // Per-player actions: the target must be in the room and allowed for this action,
               // and must have a character.
               if (!TargetAllowed(requester, target, action, out message)) return false;
               var av = Watch.AvatarOf(target);
               whoStr = NameOf(target);
               // The history records the target's account id, not their actor number.
               idStr = Guard.Guard.SteamIdOf(target);    // the history records the steam id
               if (av == null) { message = L.NF("{0} has no character right now.", whoStr); return false; }
               // Upgrades and powers change only a character whose game-side id matches the
               // target's account.
               if (action is "upgrade" or "upgradeall" or "power")
               {
                  // The character must play under the target's own account.
                  if (!IdMatches(av, idStr))
                  {
                     ModLog.Admin(who + " " + action + " " + whoStr + ": refused, their character's Steam ID doesn't match their account.");
                     message = L.NF("{0}'s character doesn't match their account; not changed.", whoStr);
                     return false;
                  }
               }

               switch (action)
               {
                  case "heal": okay = AdminActions.Heal(av, out message); what = L.N("healed"); break;
                  case "revive": okay = AdminActions.Revive(av, out message); what = L.N("revived"); break;
                  case "kill": okay = AdminActions.Kill(av, out message); what = L.N("killed"); break;
                  case "tumble": okay = AdminActions.KnockOver(av, out message); what = L.N("knocked over"); break;
                  case "goto": okay = AdminActions.MoveTo(requesterAvatar, av, out message); what = L.NF("{0} went to them", who); break;
                  case "bring": okay = AdminActions.MoveTo(av, requesterAvatar, out message); what = L.NF("brought to {0}", who); break;
                  case "truck": okay = AdminActions.ToTruck(av, out message); what = L.N("sent to the truck"); break;
                  case "crown":
                     // When nobody holds the crown (0), or the requester holds it, it can be given
                     // freely. A moderator can't take it from a holder they couldn't kill, such as
                     // the host or another moderator.
                     int holder = AdminActions.CrownHolderActor();
                     if (!by.IsLocal && holder != 0 && holder != requester && !TargetAllowed(requester, holder, "kill", out _))
                     { message = L.NF("{0} has the crown; a moderator can't take it from them.", NameOf(holder)); return false; }
                     okay = AdminActions.Crown(av, out message); what = L.N("given the crown");
                     break;
                  // The history label shows the level clamped to 0..30.
                  case "upgrade": okay = AdminRun.SetUpgrade(av, name, n, out message); what = L.NF("{0} set to {1}", name, Mathf.Clamp(n, 0, 30)); break;
                  case "upgradeall":
                     int to = Mathf.Clamp(n, 0, 30);
                     int done = 0;
                     // Sets every catalog upgrade in turn, and succeeds if at least one was
                     // actually set.
                     foreach (var (id, _) in AdminCatalog.Upgrades)
                        if (AdminRun.SetUpgrade(av, id, to, out _)) done++;
                     okay = done > 0;
                     message = okay ? L.NF("{0}: every upgrade set to {1}.", whoStr, to) : L.NF("{0} already has that.", whoStr);
                     what = L.NF("every upgrade set to {0}", to);
                     break;
                  case "power":
                     // Some powers need the person's own copy of LateJoinPlus.
                     var pw = AdminState.Powers.FirstOrDefault(x => x.id == name);
                     if (pw.bit == 0) { message = L.NF("This host's LateJoinPlus doesn't know that ({0}).", name); return false; }
                     // Powers in the low three bits need the target's own 1.2 build;
                     // HasAdminFeatures is true for the host itself.
                     if ((pw.bit & 7) != 0 && !HasAdminFeatures(target))
                     { message = L.NF("{0} needs LateJoinPlus 1.2 for that.", whoStr); return false; }
                     bool on = n != 0;
                     AdminState.SetPower(av, pw.bit, on);
                     okay = true;
                     message = L.NF("{0} for {1}: {2}.", pw.label, whoStr, on ? "on" : "off");
                     what = pw.label + ": " + (on ? L.N("on") : L.N("off"));
                     break;
                  default: message = L.NF("This host's LateJoinPlus doesn't know that ({0}).", action); return false;
               }
               break;
            }
         }

         // Only successes go to the history, credited to the requester's name and account.
         if (okay)
            History.Add(HistoryKind.Admin, who, requesterId, whoStr, idStr, what, true);
         return okay;
      }

      /// <summary>True if this character plays under the account <paramref name="accountId"/> — the game's own ID (<see cref="AdminRun.GameIdOf"/>).</summary>
      private static bool IdMatches(PlayerAvatar who, string accountId)
      {
         // An empty id on either side never matches, so two empty ids don't count as the same
         // account.
         string fromCharacter = AdminRun.GameIdOf(who);
         return !string.IsNullOrEmpty(fromCharacter) && !string.IsNullOrEmpty(accountId) && fromCharacter == accountId;
      }

      /// <summary>May this moderator clear the powers of the account <paramref name="steamId"/>? Every player on it must be one they may change.</summary>
      private static bool MayClearPowers(int requester, string steamId)
      {
         // The first player whose account matches decides the answer. Only if none does are
         // characters checked through their game-side id, and any forbidden one refuses the
         // request.
         foreach (var p in PhotonNetwork.PlayerList)
            if (Guard.Guard.SteamIdOf(p.ActorNumber) == steamId) return TargetAllowed(requester, p.ActorNumber, "power", out _);
         foreach (var p in PhotonNetwork.PlayerList)
            if (AdminRun.GameIdOf(Watch.AvatarOf(p.ActorNumber)) == steamId && !TargetAllowed(requester, p.ActorNumber, "power", out _))
               return false;
         return true;
      }

      /// <summary>
      /// Keyed by account so that one account shares a single window; falls back to "actor N" when
      /// no id is found.
      /// </summary>
      private static string RateKey(int actor) => Guard.Guard.SteamIdOf(actor) ?? ("actor " + actor);

      /// <summary>Count this action against the moderator's window; false = too many recently.</summary>
      private static bool WithinRate(int actor, int cost)
      {
         float now = Time.unscaledTime;
         string key = RateKey(actor);
         if (!Recent.TryGetValue(key, out var q)) Recent[key] = q = new Queue<float>();
         // Drops timestamps more than RateWindow seconds old from the front; they were added in
         // order, so the oldest come first.
         while (q.Count > 0 && now - q.Peek() > RateWindow)
            q.Dequeue();
         // Example: with 8 actions in the last 10 s, a spawn of 3 gives 8 + 3 = 11 > 10 and is
         // refused, with nothing added to the window.
         if (q.Count + cost > RateCount) return false;   // so a 30-spawn request can't slip through as one
         // One timestamp per unit of cost, all at the current time, so a large spawn fills the
         // window until they expire together.
         for (int i = 0; i < cost; i++) q.Enqueue(now);
         return true;
      }

      /// <summary>
      /// Falls back to "player #N" when the actor isn't in the current room.
      /// </summary>
      internal static string NameOf(int actor) =>
         Guard.Guard.Trim(PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? ("player #" + actor));

      /// <summary>
      /// A missing entry, or one that isn't a string, reads as an empty string, never null.
      /// </summary>
      private static string Str(object[] a, int i) => i < a.Length ? (a[i] as string ?? "") : "";
      /// <summary>
      /// A missing entry, or one that isn't an int, reads as 0.
      /// </summary>
      private static int Int(object[] a, int i) => i < a.Length && a[i] is int v ? v : 0;
      /// <summary>
      /// Keeps at most max characters from the start.
      /// </summary>
      private static string Clip(string s, int max) => s.Length <= max ? s : s.Substring(0, max);
   }
}
