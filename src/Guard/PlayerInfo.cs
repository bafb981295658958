/*
 * Works out what each remote player is running and enforces the host's lobby rules. PlayerInfo
 * reads the handshake and Photon custom properties to build the short tags shown beside names.
 * StartLock acts only while the host has it switched on. It then stops players who are not allowed
 * from using the shop checkout, the extraction button or the truck screen: it sends a deny RPC,
 * forces their grab to release and tells them why. VoiceGuard refuses to create a speaker for
 * remote voice whose user data is not an int. Watch runs once per unscaled second and drives the
 * other guard ticks, then checks every other player for block-list entries, copied names, a Steam
 * ID mismatch and lingering without a character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Menu;
using LateJoinPlus.Moderation;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Guard
{

    /// <summary>
    /// Read-only helpers; every lookup goes through the current room, so outside a room they report
    /// nothing found.
    /// </summary>
    internal static class PlayerInfo
    {
        /// What late-join mod a player uses. Receiving their handshake counts too,
        /// it means their mod is running right now even if it does not publish its name (LJN).
        internal static string LateJoinMod(int actor)
        {
            // A received handshake takes precedence over anything in the properties, because it
            // proves the mod is running now.
            string hs = Join.Handshake.ModOf(actor);
            if (hs != null) return hs;
            var props = Props(actor);
            if (props == null) return null;
            object value;
            // LateJoinNow publishes its version under a fixed key, so the result reads
            // "LateJoinNow " plus that value, which ShortMod later turns into "LJN".
            if (props.TryGetValue("LateJoinNow.Version", out value))
                return "LateJoinNow " + (value != null ? value.ToString() : null);
            // Otherwise the first key mentioning latejoin or laterepo wins; which one is first
            // depends on the hashtable's enumeration order.
            foreach (object key in props.Keys)
            {
                string text = key as string;
                // The mod name is the key up to its first '.' or '_': "LateRepo_Sync.x" gives
                // "LateRepo".
                if (text != null && (text.IndexOf("latejoin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     text.IndexOf("laterepo", StringComparison.OrdinalIgnoreCase) >= 0))
                    return text.Split('.', '_')[0];
            }
            // No handshake and no matching key means no late-join mod is known.
            return null;
        }

        /// GameTools publishes itself plainly (several GT_* keys);
        /// a player carrying the "ljp.gtlock" key does not count.
        internal static bool HasGameTools(int actor)
        {
            // One key with the case-sensitive prefix "GT_" is enough, but the "ljp.gtlock" key
            // overrides it and the result is false.
            var props = Props(actor);
            return props != null && !props.ContainsKey("ljp.gtlock") && props.Keys.Any(key => key is string s && s.StartsWith("GT_", StringComparison.Ordinal));
        }

        /// Short marks shown next to a player's name.
        internal static string Tags(int actor)
        {
            // Tags appear in a fixed order: role, muted, cheat, late-join mod, GameTools,
            // differing version.
            var tags = new List<string>();
            Player player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            // Host and MOD are exclusive; the host never also gets the moderator tag.
            if (player != null && player.IsMasterClient) tags.Add("<color=#ffd84a>HOST</color>");
            else if (Hub.IsModerator(actor)) tags.Add("<color=#5fd7ff>MOD</color>");
            if (CallVoice.IsMuted(actor)) tags.Add("<color=#ff7a7a>MUTED</color>");
            if (CheatRpcFilter.IsCheating(actor)) tags.Add("<color=#ff5a5a>CHEAT</color>");
            string mod = LateJoinMod(actor);
            if (mod != null) tags.Add(ShortMod(mod));
            if (HasGameTools(actor)) tags.Add("GT");
            // The version is shown only when both sides are known and differ, e.g. theirs "1.4"
            // against mine "1.5" adds the tag "1.4".
            string theirVersion = Join.Handshake.VersionOf(actor);
            string myVersion = Join.Handshake.MyVersion();
            if (theirVersion != null && myVersion != null && theirVersion != myVersion) tags.Add(theirVersion);
            // Returns an empty string when there are no tags, so callers can append the result
            // without checking. The inner colour tags override the shared grey.
            return tags.Count > 0 ? "  <size=55%><color=#c8d0d8>" + string.Join("  ", tags.ToArray()) + "</color></size>" : "";
        }

        internal static string LateJoinText(int actor) => LateJoinMod(actor) ?? L.T("none");

        /// <summary>
        /// The order of the checks matters: LateJoinPlus and LateJoinNow must be tested before the
        /// generic "LateJoin" prefix, or both would shorten to "LJ".
        /// </summary>
        internal static string ShortMod(string mod)
        {
            if (mod.StartsWith("LateJoinPlus", StringComparison.OrdinalIgnoreCase)) return "LJ+";
            if (mod.StartsWith("LateJoinNow", StringComparison.OrdinalIgnoreCase)) return "LJN";
            if (mod.StartsWith("LateRepo", StringComparison.OrdinalIgnoreCase)) return "LR";
            if (mod.StartsWith("LateJoin", StringComparison.OrdinalIgnoreCase) || mod.StartsWith("Late Join", StringComparison.OrdinalIgnoreCase)) return "LJ";
            // Unknown names are cut to six characters, e.g. "GameMod123" becomes "GameMo".
            return mod.Length > 6 ? mod.Substring(0, 6) : mod;
        }

        /// <summary>
        /// Describes the other player's version next to our own. Only the handshake supplies a
        /// version, so players without a handshake get the explanation text.
        /// </summary>
        internal static string VersionText(int actor)
        {
            string their = Join.Handshake.VersionOf(actor);
            if (their != null)
            {
                string mine = Join.Handshake.MyVersion();
                return their + " " + (mine != null && their != mine ? L.F("(yours: {0})", mine) : L.T("(same as yours)"));
            }
            return L.T("not sent (only players with LateJoinPlus send it)");
        }

        /// <summary>
        /// Null when not in a room, when the actor is not in it, or when the player has no
        /// properties table.
        /// </summary>
        private static Hashtable Props(int actor) => PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.CustomProperties;
    }

    /// <summary>
    /// Restricts starting a run to the host and to moderators who hold the StartRun capability.
    /// </summary>
    internal static class StartLock
    {
        /// <summary>
        /// Set from the menu. It has an effect only while this client is the host, because Active
        /// also requires Hosting.
        /// </summary>
        internal static bool Wanted;
        internal static bool Active => Wanted && Hosting;
        private static bool Hosting => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

        /// <summary>
        /// The host is always allowed and an actor missing from the room never is. Anyone else
        /// needs the moderation hub enabled, a moderator role and the StartRun bit in their
        /// capabilities.
        /// </summary>
        internal static bool Allowed(int actor)
        {
            Player player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            // One return covers both cases: true for the master client and false for a null
            // player.
            if (player == null || player.IsMasterClient) return player != null;
            return Hub.Enabled && Hub.IsModerator(actor) && (Hub.CapsOf(actor) & Caps.StartRun) != 0;
        }

        /// <summary>
        /// Maps "actor|action" to the unscaled time until which further refusals of that pair stay
        /// silent.
        /// </summary>
        private static readonly Dictionary<string, float> Quiet = new Dictionary<string, float>();

        /// <summary>
        /// An empty set counts as allowed: with nobody holding the control there is no one to
        /// refuse, so the original action proceeds.
        /// </summary>
        internal static bool AnyAllowed(ICollection<int> actors)
        {
            if (actors.Count == 0) return true;
            foreach (int actor in actors) if (Allowed(actor)) return true;
            return false;
        }

        private static void Refused(Player who, string what, string note)
        {
            // A held button keeps retrying, the same person is announced
            // at most once every five seconds.
            string key = who.ActorNumber + "|" + what;
            float until;
            if (Quiet.TryGetValue(key, out until) && Time.unscaledTime < until) return;
            Quiet[key] = Time.unscaledTime + 5f;
            GuardLog.Source.LogInfo("[Lobby Guard] Refused " + what + " by " + Guard.Trim(who.NickName) +
                                    " (#" + who.ActorNumber + "): only you and moderators with Truck & extract can (Lobby Guard > OnlyStaffStart).");
            // The note goes only to the refused player and is throttled together with the log
            // line.
            Hub.Send(new[] { who.ActorNumber }, "r.note", note);
        }

        /// <summary>
        /// Clears the refusal throttle so the next refusal is announced at once.
        /// </summary>
        internal static void Reset() => Quiet.Clear();

        /// <summary>
        /// Returns 0 when the grabber, its avatar or its view is missing; every caller treats 0 as
        /// "unknown" and neither blocks nor allows it.
        /// </summary>
        private static int ActorOf(PhysGrabber g)
        {
            PlayerAvatar avatar = g != null ? g.playerAvatar : null;
            return avatar != null && avatar.photonView != null ? avatar.photonView.OwnerActorNr : 0;
        }

        /// <summary>
        /// Only players who are not allowed are forced to let go; allowed players keep holding.
        /// Players with an unknown actor are left alone.
        /// </summary>
        private static void ReleaseNotAllowed(IEnumerable<PhysGrabber> grabbers, int objectView, string what, string note)
        {
            foreach (PhysGrabber g in grabbers)
            {
                int actor = ActorOf(g);
                if (actor == 0 || Allowed(actor)) continue;
                g.OverrideGrabRelease(objectView, 0.5f);
                Player who = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
                if (who != null) Refused(who, what, note);
            }
        }

        /// <summary>
        /// The Prefix returns false to skip the original OnShopClick and true to let it run.
        /// </summary>
        [HarmonyPatch(typeof(ExtractionPoint), "OnShopClick")]
        internal static class ShopCheckoutPatch
        {
            private static bool Prefix(ExtractionPoint __instance)
            {
                try
                {
                    if (!Active) return true;
                    var grabbers = new List<PhysGrabber>();
                    var actors = new HashSet<int>();
                    int objectView = 0;
                    // Collects the grabbers from every child grab object. objectView ends up as
                    // the view of the last grabbed object that has one.
                    var grabObjects = __instance.GetComponentsInChildren<StaticGrabObject>();
                    for (int i = 0; i < grabObjects.Length; i++)
                    {
                        StaticGrabObject go = grabObjects[i];
                        if (go == null || go.playerGrabbing == null || go.playerGrabbing.Count == 0) continue;
                        PhotonView gv = go.GetComponent<PhotonView>();
                        if (gv != null) objectView = gv.ViewID;
                        foreach (PhysGrabber g in go.playerGrabbing)
                        {
                            grabbers.Add(g);
                            int actor = ActorOf(g);
                            if (actor != 0) actors.Add(actor);
                        }
                    }
                    // A single allowed grabber is enough to let the checkout go ahead for everyone
                    // holding it.
                    if (AnyAllowed(actors)) return true;
                    var me = __instance.GetComponent<PhotonView>();
                    // The deny RPC goes to all clients so that everyone sees the button refuse.
                    if (me != null) me.RPC("ButtonDenyRPC", RpcTarget.All);
                    ReleaseNotAllowed(grabbers, objectView, "the shop checkout",
                        L.N("Only the host and moderators they allow can use the shop checkout here."));
                    return false;
                }
                catch (Exception e) { Suppressed.Report("Lobby Guard checkout lock", e); return true; }
            }
        }

        [HarmonyPatch]
        internal static class ExtractButtonPatch
        {
            /// <summary>
            /// The button belongs to another mod and is looked up by its type name; when that type
            /// is absent, Prepare returns false and Harmony skips this patch.
            /// </summary>
            internal static readonly System.Reflection.MethodBase Target =
                AccessTools.Method(AccessTools.TypeByName("BigFriendlyButton.Services.ExtractionButton"), "OnPress");
            private static bool Prepare() => Target != null;
            private static System.Reflection.MethodBase TargetMethod() => Target;

            private static bool Prefix(object __instance, PhysGrabber grabber)
            {
                try
                {
                    if (!Active || grabber == null) return true;
                    int actor = ActorOf(grabber);
                    // The press goes ahead when the presser is unknown or allowed.
                    if (actor == 0 || Allowed(actor)) return true;
                    var me = __instance as Component;
                    var view = me != null ? me.GetComponent<PhotonView>() : null;
                    if (view != null) view.RPC("ButtonDenyRPC", RpcTarget.All);
                    // The grab is released on the view of the object the grabber is holding, or on
                    // 0 when that object has no view.
                    var heldView = grabber.grabbedObjectTransform != null
                        ? grabber.grabbedObjectTransform.GetComponentInParent<PhotonView>() : null;
                    ReleaseNotAllowed(new[] { grabber }, heldView != null ? heldView.ViewID : 0,
                        "the extraction button", L.N("Only the host and moderators they allow can press the extraction button here."));
                    return false;
                }
                catch (Exception e) { Suppressed.Report("Lobby Guard extraction button lock", e); return true; }
            }
        }

        [HarmonyPatch(typeof(TruckScreenText), "HoldChat")]
        internal static class TruckHoldPatch
        {
            /// <summary>
            /// Field accessors for the screen's non-public grab object and view fields.
            /// </summary>
            private static readonly AccessTools.FieldRef<TruckScreenText, StaticGrabObject> Grab =
                AccessTools.FieldRefAccess<TruckScreenText, StaticGrabObject>("staticGrabObject");
            private static readonly AccessTools.FieldRef<TruckScreenText, PhotonView> View =
                AccessTools.FieldRefAccess<TruckScreenText, PhotonView>("photonView");

            private static bool Prefix(TruckScreenText __instance)
            {
                try
                {
                    if (!Active) return true;
                    StaticGrabObject go = Grab(__instance);
                    // With nobody holding the screen, the original HoldChat runs unchanged.
                    if (go == null || go.playerGrabbing == null || go.playerGrabbing.Count == 0) return true;
                    var grabbers = new List<PhysGrabber>(go.playerGrabbing);
                    bool anyAllowed = false;
                    foreach (PhysGrabber g in grabbers)
                    {
                        int actor = ActorOf(g);
                        // Every grabber is checked so that anyAllowed covers all holders of the
                        // screen.
                        anyAllowed |= actor != 0 && Allowed(actor);
                    }
                    // Players who are not allowed are released even when an allowed holder lets
                    // the truck start. A missing view throws into the catch, which then lets the
                    // original run.
                    ReleaseNotAllowed(grabbers, View(__instance).ViewID, "starting the truck", L.N("Only the host and moderators they allow can start the truck here."));
                    return anyAllowed;
                }
                catch (Exception e) { Suppressed.Report("Lobby Guard truck lock", e); return true; }
            }
        }
    }

    internal static class VoiceGuard
    {
        internal static bool Enabled = true;
        private static readonly Dictionary<int, int> LinkedVoice = new Dictionary<int, int>();
        internal static void Reset() => LinkedVoice.Clear();

        [HarmonyPatch(typeof(Photon.Voice.PUN.PunVoiceClient), "InstantiateSpeakerForRemoteVoice")]
        internal static class SpeakerPatch
        {
            private static bool Prefix(Photon.Voice.PUN.PunVoiceClient __instance, int playerId, object userData, ref Photon.Voice.Unity.Speaker __result)
            {
                try
                {
                    // Only null or int user data passes; any other type is reported through
                    // Guard.FlagVoice.
                    if (!Enabled || userData == null || userData is int) return true;
                    Guard.FlagVoice(playerId, __instance.Client?.CurrentRoom?.GetPlayer(playerId), "sent junk voice data (" + userData.GetType().Name + ", " + (userData.ToString()?.Length ?? 0) + " characters) instead of a character ID");
                    // Setting the result to null and skipping the original means no speaker is
                    // created for that voice.
                    __result = null;
                    return false;
                }
                catch (Exception e) { Suppressed.Report("Lobby Guard voice check", e); return true; }
            }
        }
    }

    /// <summary>
    /// Per-second scanner for players who are impersonating someone, are on the block list, or
    /// never load a character.
    /// </summary>
    internal static class Watch
    {
        /// The player list trick: join, never load, and appear in everyone else's list.
    internal static int GhostSeconds = 90;
        /// <summary>
        /// Per-actor state, created on first sight and removed once the actor leaves the room.
        /// </summary>
        private static readonly Dictionary<int, Seen> Players = new Dictionary<int, Seen>();
        private static readonly HashSet<string> Warned = new HashSet<string>();
        /// <summary>
        /// Matches rich-text tags such as "&lt;color=red&gt;", "&lt;/b&gt;" or "&lt;#fff&gt;" in a
        /// nickname.
        /// </summary>
        private static readonly Regex FormattingTag = new Regex("<\\s*/?\\s*[a-zA-Z#][^<>]*>", RegexOptions.Compiled);

        /// <summary>
        /// Logged marks the one-time join checks, AvatarChecked marks the Steam ID comparison, and
        /// the counter counts ticks without a character.
        /// </summary>
        private sealed class Seen { internal bool Logged; internal bool AvatarChecked; internal int SecondsWithoutAvatar; }

        internal static void Reset() { Players.Clear(); Warned.Clear(); }

        /// Log a finding once per player and reason, the scanner runs every second.
        internal static bool WarnOnce(int actor, string reason) => Warned.Add(actor + "|" + reason.Split('(')[0]);

        /// <summary>
        /// Returns the first avatar whose view was created by the actor, or null when the game
        /// director or its list is missing.
        /// </summary>
        internal static PlayerAvatar AvatarOf(int actor)
        {
            var list = GameDirector.instance ? GameDirector.instance.PlayerList : null;
            if (list == null) return null;
            foreach (PlayerAvatar avatar in list)
                if (avatar && avatar.photonView && avatar.photonView.CreatorActorNr == actor) return avatar;
            return null;
        }

        private static float _nextTick;
        private static LevelGenerator _level;

        /// <summary>
        /// Throttled to once per unscaled second. RoomCheck runs before the in-room test, and the
        /// remaining guard ticks, bans and strikes run only inside a room.
        /// </summary>
        internal static void Update()
        {
            float now = Time.unscaledTime;
            if (now < _nextTick) return;
            _nextTick = now + 1f;
            try
            {
                Guard.RoomCheck();
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;

                HostHijack.Tick();
                Lockdown.Tick();
                Firewall.EndSecond(now);

                Guard.TryBans();
                Guard.LoadStrikes();
                Guard.SaveStrikes();
                // A different LevelGenerator instance means a new level has loaded, so the
                // firewall summary is written once per level.
                if (LevelGenerator.Instance != _level)
                {
                    _level = LevelGenerator.Instance;
                    Firewall.LevelSummary();
                }
                // Ghost counting happens only while a generated level, shop or lobby is running,
                // when every player should have a character.
                bool levelRunning = LevelGenerator.Instance && LevelGenerator.Instance.Generated &&
                                    (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());

                var here = new HashSet<int>();
                foreach (Player player in PhotonNetwork.PlayerListOthers)
                {
                    if (player == null) continue;
                    here.Add(player.ActorNumber);
                    Seen seen;
                    if (!Players.TryGetValue(player.ActorNumber, out seen)) Players[player.ActorNumber] = seen = new Seen();
                    Check(player, seen, levelRunning);
                }
                // The keys are copied before removal because the dictionary cannot change while it
                // is being enumerated.
                foreach (int gone in new List<int>(Players.Keys)) if (!here.Contains(gone)) Players.Remove(gone);
            }
            catch (Exception e) { Suppressed.Report("Lobby Guard watch", e); }
        }

        // Catches someone using the name of another player with a different
        // Steam account - fake moderators, fake hosts.
        internal static void CheckNameCopy(Player player, string uid, bool seenBefore)
        {
            try
            {
                // NameCopies decides whether the nickname copies another Steam account's name; a
                // null Who means no match.
                int actor = player.ActorNumber;
                NameCopies.Hit hit = NameCopies.Check(actor, uid, player.NickName, seenBefore);
                if (hit.Who == null) return;
                string reason = "uses the name of " + hit.Who + " from a different Steam account";
                // A match that is not blocked is only warned about, once per player, and the check
                // ends there.
                if (!hit.Block) { if (WarnOnce(actor, "name copy"))
                    GuardLog.Source.LogWarning("[Lobby Guard] " + Guard.Describe(player, actor) + " " + reason + ". Not blocked: the name is short, or neither account was seen before, so it may be a coincidence."); return; }
                // The notice appears only when this flag moves the player from unblocked to
                // blocked, not when they were already blocked.
                bool wasBlocked = Guard.IsBlocked(actor);
                Guard.Flag(actor, reason, true, true);
                if (!wasBlocked && Guard.IsBlocked(actor))
                    StatusOverlay.ShowNotice(L.F("Blocked {0}: same name as {1}, from a different Steam account.", Guard.Trim(player.NickName), hit.WhoShown), 8f);
            }
            catch (Exception e) { Suppressed.Report("Lobby Guard name copy check", e); }
        }

        private static void Check(Player player, Seen seen, bool levelRunning)
        {
            int actor = player.ActorNumber;

            // The first tick that sees this player runs the join logging and the name checks
            // exactly once.
            if (!seen.Logged)
            {
                seen.Logged = true;
                string uid = player.UserId;
                GuardLog.Source.LogInfo("[Lobby Guard] Joined: '" + Guard.Trim(player.NickName) + "' (player #" + actor + ", " +
                    (string.IsNullOrEmpty(uid) ? "Steam ID not published by this lobby's host" : Guard.SteamText(uid)) + ").");
                // SeenBefore must be read before RememberName stores the ID, or the account would
                // always count as seen.
                bool seenBefore = Guard.SeenBefore(uid);
                Guard.RememberName(uid, player.NickName);
                if (Guard.OnBlockList(uid)) Guard.Flag(actor, "is on your block list", true, true);
                else CheckNameCopy(player, uid, seenBefore);
                // SafeText returns a printable form of the name and the count of odd characters it
                // had to change.
                string nick = player.NickName ?? "", plain = SafeText.Name(nick, actor, out int odd);
                // Links, formatting tags, names over 40 characters or any odd character trigger a
                // warning in the log only; nothing is blocked here.
                if (nick.IndexOf("http", StringComparison.OrdinalIgnoreCase) >= 0 || nick.IndexOf("t.me/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nick.IndexOf("discord.gg", StringComparison.OrdinalIgnoreCase) >= 0 || FormattingTag.IsMatch(nick) || nick.Length > 40 || odd > 0)
                    GuardLog.Source.LogWarning("[Lobby Guard] Suspicious name: '" + plain + "', player #" + actor + " (name shortened: " + odd + " odd characters).");
            }

            // The name check runs once, then keeps watching by avatar.
            if (Guard.IsBlocked(actor)) return;

            // Finding a character resets the ghost counter; the Steam ID comparison is done at
            // most once per player.
            PlayerAvatar avatar = AvatarOf(actor);
            if (avatar)
            {
                seen.SecondsWithoutAvatar = 0;
                if (!seen.AvatarChecked)
                {
                    string steamId = Guard.SteamIdRef(avatar);
                    // An empty ID or "0" counts as not yet known, so the check is retried on the
                    // next tick.
                    if (!string.IsNullOrEmpty(steamId) && steamId != "0")
                    {
                        seen.AvatarChecked = true;
                        if (Guard.OnBlockList(steamId)) Guard.Flag(actor, "is on your block list", true, true);
                        else if (!string.IsNullOrEmpty(player.UserId) && player.UserId != steamId)
                            Guard.Flag(actor, "is faking their identity (logged in as Steam " + player.UserId + ", but their character claims Steam " + Guard.Trim(steamId) + ")", true, true);
                    }
                }
                return;
            }

            // Outside a running level the counter neither grows nor resets.
            if (!levelRunning) return;
            seen.SecondsWithoutAvatar++;
            // With the default 90, the flag comes on the 90th counted tick and is raised again on
            // each later tick while the player still has no character.
            if (seen.SecondsWithoutAvatar >= GhostSeconds)
                Guard.Flag(actor, "has been in the lobby " + GhostSeconds + "+ seconds without a character (invisible in the player list)", false, true);
        }

        [HarmonyPatch(typeof(NetworkManager), "OnPlayerEnteredRoom")]
        internal static class EnteredPatch
        {
            private static void Postfix(Player newPlayer)
            {
                try
                {
                    // Runs only while the guard is on and never for the local player.
                    if (!Guard.On || newPlayer == null || newPlayer.IsLocal) return;
                    Guard.RoomCheck();
                    // Catches block-listed players at the moment they enter, before the next Watch
                    // tick.
                    if (Guard.OnBlockList(newPlayer.UserId)) Guard.Flag(newPlayer.ActorNumber, "is on your block list (blocked on entry)", true, true);
                }
                catch (Exception e) { Suppressed.Report("Lobby Guard entry check", e); }
            }
        }
    }

}
