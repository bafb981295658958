using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    // The moderation hub. One Photon event carries every moderation message as a verb followed by
    // its arguments. Players only ever talk to the host; the host checks each request against its
    // own records for the sender's actor number, carries out what is allowed and answers.
    //
    // The moderator check: when a player announces LateJoinPlus the host sends "h.hello" with a
    // fresh nonce. The player answers "h.auth" with the id of each key it holds from this host and
    // an HMAC of the nonce made with that key. A key the host issued to that same Steam ID makes
    // the player a moderator with the grant's permissions; the key itself never travels again.
    internal static class Hub
    {
        /// <summary>Custom event code for every hub message. 172 and 173 belong to the join code.</summary>
        private const byte Event = 174;

        /// <summary>Feature bit a host announces when its moderators may use RepoAdminMenu through it.</summary>
        private const int RelayFeature = 8;

        private const string SharePermissionsGuid = "RED.SharePermissions";

        /// <summary>A field, not a property: another moderation mod switches it off by reflection,
        /// and RestoreOwnRuntime sets it back.</summary>
        internal static bool Enabled = true;

        internal static event Action Changed;

        /// <summary>Run at the end of every tick; the settings menu puts its refresh here.</summary>
        internal static Action RefreshDriver;

        // The room and host the state below belongs to. Either changing clears it.
        private static string _room;
        private static int _master;
        private static float _roomSince;
        private static readonly Dictionary<int, float> JoinedAt = new Dictionary<int, float>();
        private static LevelGenerator _level;
        private static float _levelSince;

        // Roles in this room. The host fills them from its own grants, everyone else from the
        // host's "h.roles".
        private static readonly Dictionary<int, Caps> Mods = new Dictionary<int, Caps>();
        private static readonly HashSet<int> Speakers = new HashSet<int>();
        private static readonly HashSet<int> ProtectedHere = new HashSet<int>();

        // Host only: the grant each moderator proved, and the nonce each player was asked to sign.
        private static readonly Dictionary<int, string> KeyOf = new Dictionary<int, string>();
        private static readonly Dictionary<int, string> Nonces = new Dictionary<int, string>();
        private static bool _rolesDirty;

        // A moderator's copies of the host's notes and block list.
        private static readonly Dictionary<string, List<Note>> NotesCopy = new Dictionary<string, List<Note>>();
        private static readonly Dictionary<string, float> NotesAsked = new Dictionary<string, float>();
        private static List<(string Id, string Name, long Until)> _blocks = new List<(string Id, string Name, long Until)>();

        private static readonly Dictionary<string, float> Quiet = new Dictionary<string, float>();
        private static bool _relayTried;

        private static bool Hosting => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
        private static int LocalActor => PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
        private static string HostSteamId => Guard.Guard.SteamIdOf(_master);

        /// <summary>What this build can do: the Admin page, texts, call cancels, and on a host
        /// the Admin Menu relay.</summary>
        private static int Features => AdminHub.Features | Texts.Feature | Calls.CancelFeature
            | (AdminRelay.Installed ? RelayFeature : 0);

        // ------------------------------------------------------------------ start-up and the wire

        internal static void Init()
        {
            Enabled = true;
        }

        internal static void Listen()
        {
            // Removed first, so a second call (after another mod dropped the handler) still leaves
            // exactly one subscription.
            PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            // Every plug-in is loaded by the time Photon is up, so RepoAdminMenu can be found now.
            if (_relayTried) return;
            _relayTried = true;
            try { AdminRelay.Init(new Harmony(Plugin.Guid)); }
            catch (Exception e) { Log.Debug("Admin Menu relay: " + e.Message); }
        }

        internal static void RestoreOwnRuntime()
        {
            if (Enabled) return;
            Enabled = true;
            ModLog.Moderators("Another mod had switched LateJoinPlus moderation off; it is on again.");
        }

        /// <summary>Another moderation mod is running, so NameColors, RunControl and the menu step aside.</summary>
        internal static bool SharePermissionsInstalled =>
            Chainloader.PluginInfos.TryGetValue(SharePermissionsGuid, out var info) && info?.Instance != null
            && !ModSwitch.IsStopped(SharePermissionsGuid);

        /// <summary>Out of a game, and as host, the lists on this PC are your own to manage.</summary>
        internal static bool OwnLists => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        internal static void Send(int[] to, string verb, params object[] args)
        {
            if (!Enabled || !PhotonNetwork.InRoom || to == null) return;
            // Our own copy is never sent; callers apply it directly.
            int[] targets = to.Where(a => a > 0 && a != LocalActor).Distinct().ToArray();
            if (targets.Length > 0) Raise(targets, verb, args);
        }

        internal static void SendToHost(string verb, params object[] args)
        {
            Player host = PhotonNetwork.MasterClient;
            if (!Enabled || !PhotonNetwork.InRoom || host == null || host.IsLocal) return;
            Raise(new[] { host.ActorNumber }, verb, args);
        }

        private static void Raise(int[] to, string verb, object[] args)
        {
            // The payload is the verb, then the arguments in order; OnEvent splits them the same way.
            args = args ?? Array.Empty<object>();
            var data = new object[args.Length + 1];
            data[0] = verb;
            args.CopyTo(data, 1);
            try { PhotonNetwork.RaiseEvent(Event, data, new RaiseEventOptions { TargetActors = to }, SendOptions.SendReliable); }
            catch (Exception e) { Log.Debug("Could not send moderation message '" + verb + "': " + e.Message); }
        }

        private static void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != Event || !Enabled || !(photonEvent.CustomData is object[] data)
                || data.Length == 0 || !(data[0] is string verb)) return;
            Watch();
            Player sender = PhotonNetwork.CurrentRoom?.GetPlayer(photonEvent.Sender);
            if (sender == null || sender.IsLocal) return;
            object[] a = data.Skip(1).ToArray();
            try
            {
                // Only the host is listened to as the host, and only the host takes requests.
                if (sender.IsMasterClient) FromHost(verb, a);
                else if (PhotonNetwork.IsMasterClient) FromPlayer(sender, verb, a);
            }
            catch (Exception e) { Log.Debug("Moderation message '" + verb + "' from " + Guard.Guard.Trim(sender.NickName) + ": " + e.Message); }
        }

        private static void FromHost(string verb, object[] a)
        {
            if (verb.StartsWith("ad.", StringComparison.Ordinal)) { AdminHub.FromHost(verb, a); return; }
            if (verb.StartsWith("c.", StringComparison.Ordinal)) { Calls.FromHost(verb, a); return; }
            if (verb.StartsWith("t.", StringComparison.Ordinal)) { Texts.FromHost(verb, a); return; }
            if (verb.StartsWith("r.", StringComparison.Ordinal)) { RunControl.FromHost(verb, a); return; }
            if (verb == "build") { LevelBuild.FromHost(a); return; }
            switch (verb)
            {
                case "h.hello":
                {
                    int bits = Int(a, 1);
                    Calls.HostFeatures(bits);
                    AdminHub.HostProtocol = Int(a, 2);
                    AdminRelay.HostHasIt = (bits & RelayFeature) != 0;
                    Speakers.Add(_master);
                    Answer(Str(a, 0));
                    break;
                }
                case "h.roles":
                    Roles(a);
                    break;
                case "h.key":
                {
                    byte[] key;
                    try { key = Convert.FromBase64String(Str(a, 0)); } catch (FormatException) { return; }
                    if (key.Length == 0 || string.IsNullOrEmpty(HostSteamId)) return;
                    HeldKeys.Add(HostSteamId, Str(a, 1), key);
                    ModLog.Moderators(Guard.Guard.Trim(Str(a, 1)) + " made us a moderator; the key is kept for their lobbies.");
                    break;
                }
                case "h.you":
                    // Which of our keys the host took, and which it no longer knows.
                    if (string.IsNullOrEmpty(HostSteamId)) return;
                    if (Str(a, 0).Length > 0) HeldKeys.KeepOnly(HostSteamId, Str(a, 0));
                    foreach (string id in Strs(a, 1)) if (!string.IsNullOrEmpty(id)) HeldKeys.Forget(HostSteamId, id);
                    break;
                case "h.hist":
                {
                    var entries = Strs(a, 0).Select(l => HistoryEntry.Parse(Store.Fields(l))).Where(e => e != null).ToList();
                    bool replace = Bool(a, 1);
                    History.ReceivedFromHost(entries, replace);
                    // New entries, not the copy sent on arrival, pop up as action cards.
                    if (!replace)
                        foreach (HistoryEntry e in entries.Where(e => !string.IsNullOrEmpty(e.BySteamId) && e.BySteamId != LocalSteamId))
                            CallOverlay.ShowAction(e);
                    break;
                }
                case "m.notes":
                {
                    string steamId = Str(a, 0);
                    var notes = Strs(a, 1).Select(Note.Parse).Where(n => n != null).ToList();
                    // Only a real change is announced, so a page that asks again on every rebuild
                    // settles.
                    if (NotesCopy.TryGetValue(steamId, out var had) && had.Select(n => n.Wire()).SequenceEqual(notes.Select(n => n.Wire()))) return;
                    NotesCopy[steamId] = notes;
                    break;
                }
                case "m.blocks":
                {
                    var rows = Strs(a, 0).Select(Store.Fields).Where(f => f.Length >= 3)
                        .Select(f => (f[0], f[1].Length == 0 ? "" : Guard.Guard.SafeName(f[1]), Store.ToLong(f[2]))).ToList();
                    if (rows.SequenceEqual(_blocks)) return;
                    _blocks = rows;
                    break;
                }
                default:
                    return;
            }
            Notify();
        }

        private static void FromPlayer(Player sender, string verb, object[] a)
        {
            if (verb.StartsWith("ad.", StringComparison.Ordinal)) AdminHub.FromPlayer(sender, verb, a);
            else if (verb.StartsWith("a.", StringComparison.Ordinal)) AdminRelay.FromPlayer(sender, verb, a);
            else if (verb.StartsWith("c.", StringComparison.Ordinal)) Calls.FromPlayer(sender, verb, a);
            else if (verb.StartsWith("t.", StringComparison.Ordinal)) Texts.FromPlayer(sender, verb, a);
            else if (verb.StartsWith("r.", StringComparison.Ordinal)) RunControl.FromPlayer(sender, verb, a);
            else if (verb == "h.auth") Check(sender, a);
            else if (verb == "m.flood") FloodHeard(sender, Int(a, 0));
            else if (verb.StartsWith("m.", StringComparison.Ordinal)) Request(sender, verb, a);
        }

        // A moderator's request to the host. Each is checked against the sender's proved grant.
        private static void Request(Player by, string verb, object[] a)
        {
            int who = by.ActorNumber;
            string message;
            switch (verb)
            {
                case "m.remove":
                {
                    string how = Str(a, 1);
                    Caps cap = CapFor(how);
                    if (cap == Caps.None || !Allowed(by, cap, how + " a player")) return;
                    HostRemove(by, Int(a, 0), how, Int(a, 2), out message);
                    break;
                }
                case "m.block":
                    if (!Allowed(by, Caps.BlockList, "block a Steam ID")) return;
                    HostBlock(by, Str(a, 0), Str(a, 1), Int(a, 2), out message);
                    SendBlocks(who);
                    break;
                case "m.unblock":
                    if (!Allowed(by, Caps.BlockList, "unblock a Steam ID")) return;
                    HostUnblock(by, Str(a, 0), out message);
                    SendBlocks(who);
                    break;
                case "m.blocks?":
                    if (Allowed(by, Caps.BlockList, "see the Block List")) SendBlocks(who);
                    return;
                case "m.notes?":
                    if (Allowed(by, Caps.Notes, "read notes")) SendNotes(who, Str(a, 0));
                    return;
                case "m.note+":
                    if (!Allowed(by, Caps.Notes, "add a note")) return;
                    HostAddNote(by, Str(a, 0), Str(a, 1), Str(a, 2), out message);
                    SendNotes(who, Str(a, 0));
                    break;
                case "m.note-":
                    if (!Allowed(by, Caps.Notes, "delete a note")) return;
                    HostDeleteNote(by, Str(a, 0), out message);
                    SendNotes(who, Str(a, 1));
                    break;
                default:
                    return;
            }
            ModLog.Moderators(Guard.Guard.Trim(by.NickName) + " (moderator) " + verb.Substring(2) + ": " + message);
            Send(new[] { who }, "r.note", message);
        }

        private static bool Allowed(Player by, Caps cap, string what)
        {
            int actor = by.ActorNumber;
            if (Mods.TryGetValue(actor, out Caps caps) && (caps & cap) == cap) return true;
            bool mod = Mods.ContainsKey(actor);
            // Refusals are logged and answered at most every few seconds per player.
            if (Once("refused " + actor, 5f))
            {
                ModLog.Moderators(Guard.Guard.Trim(by.NickName) + " asked to " + what
                    + (mod ? " without the permission" : " without a valid moderator key") + " (refused).");
                Send(new[] { actor }, "r.note", mod ? L.N("You don't have that permission here.") : L.N("You're not a moderator here."));
            }
            return false;
        }

        // ---------------------------------------------------------------- per frame, room changes

        internal static void Tick()
        {
            Watch();
            if (_rolesDirty && Hosting) SendRoles();
            TrackLevel();
            Run("Calls", Calls.Tick);
            Run("RunControl", RunControl.Tick);
            Run("LevelUnstick", LevelUnstick.Tick);
            Run("LevelBuild", LevelBuild.Tick);
            Run("AdminHub", AdminHub.Tick);
            Run("AdminRelay", AdminRelay.Tick);
            Run("NameColors", NameColors.Tick);
            Run("GameToolsLock", Guard.GameToolsLock.Tick);
            Run("DevBadge", DevBadge.Tick);
            Run("BlockExpiry", EndTimedBlocks);
            // Last, so a refresh sees everything this tick took in.
            Run("RefreshDriver", RefreshDriver);
        }

        private static void Run(string what, Action tick)
        {
            // Each part on its own, so one fault doesn't stop the others.
            if (tick == null) return;
            try { tick(); }
            catch (Exception e) { PhoneErrors.Report("Moderation.Hub.Tick " + what, e); }
        }

        /// <summary>A new room, or a new host in the same room, clears what belonged to the old one.</summary>
        private static void Watch()
        {
            Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
            string name = room?.Name;
            int master = room?.MasterClientId ?? 0;
            if (name == _room && master == _master) return;
            bool newRoom = name != _room;
            _room = name;
            _master = master;
            ClearRoles();
            AdminHub.Reset();
            Calls.Reset();
            RunControl.Reset();
            if (newRoom)
            {
                _roomSince = Time.unscaledTime;
                JoinedAt.Clear();
                Quiet.Clear();
                Texts.Reset();
                Guard.StartLock.Reset();
            }
            // A player who became host asks everyone for the moderator check again: the old host's
            // grants count for nothing here. Clients without the mod ignore the event.
            else if (Hosting)
            {
                foreach (Player p in PhotonNetwork.PlayerListOthers) Hello(p);
            }
            Notify();
        }

        private static void ClearRoles()
        {
            Mods.Clear();
            Speakers.Clear();
            ProtectedHere.Clear();
            KeyOf.Clear();
            Nonces.Clear();
            _rolesDirty = false;
            AdminRelay.HostHasIt = false;
            ForgetCopies();
        }

        private static void ForgetCopies()
        {
            NotesCopy.Clear();
            NotesAsked.Clear();
            _blocks = new List<(string Id, string Name, long Until)>();
            History.ClearCopy();
        }

        private static void TrackLevel()
        {
            LevelGenerator level = LevelGenerator.Instance;
            if (level == null || !level.Generated) _levelSince = 0f;
            else if (_levelSince <= 0f || level != _level) _levelSince = Time.unscaledTime;
            _level = level;
        }

        internal static void OnPlayerEntered(Player player)
        {
            Watch();
            if (player != null) JoinedAt[player.ActorNumber] = Time.unscaledTime;
        }

        internal static void OnPlayerLeft(Player player)
        {
            if (player == null) return;
            Watch();
            int actor = player.ActorNumber;
            AdminHub.OnPlayerLeft(actor);
            Calls.OnPlayerLeft(actor);
            Calls.Forget(actor);
            Texts.OnPlayerLeft(actor);
            if (KeyOf.TryGetValue(actor, out string keyId) && Grants.ById(keyId) is Grant g)
            {
                g.LastSeen = Store.Now;
                Grants.Save();
            }
            bool known = Mods.Remove(actor) | Speakers.Remove(actor) | ProtectedHere.Remove(actor);
            KeyOf.Remove(actor);
            Nonces.Remove(actor);
            JoinedAt.Remove(actor);
            if (known && Hosting) _rolesDirty = true;
            Notify();
        }

        /// <summary>Host: a joiner announced LateJoinPlus, so it is asked for the moderator check.</summary>
        internal static void OnModdedPlayer(Player player)
        {
            Watch();
            if (!Enabled || !Hosting || player == null || player.IsLocal) return;
            Hello(player);
        }

        // ------------------------------------------------------------------------ the key check

        private static void Hello(Player p)
        {
            var bytes = new byte[16];
            RandomNumberGenerator.Fill(bytes);
            string nonce = Store.Hex(bytes, bytes.Length);
            Nonces[p.ActorNumber] = nonce;
            Send(new[] { p.ActorNumber }, "h.hello", nonce, Features, AdminHub.Protocol);
        }

        // The player's side: every key held for this host, each with its proof.
        private static void Answer(string nonce)
        {
            List<HeldKey> keys = string.IsNullOrEmpty(HostSteamId) ? new List<HeldKey>() : HeldKeys.For(HostSteamId);
            SendToHost("h.auth", Features,
                keys.Select(k => Grants.KeyIdOf(k.Key)).ToArray(),
                keys.Select(k => Proof(k.Key, nonce)).ToArray());
        }

        private static string Proof(byte[] key, string nonce)
        {
            using (var mac = new HMACSHA256(key)) return Store.Hex(mac.ComputeHash(Encoding.UTF8.GetBytes(nonce ?? "")), 32);
        }

        // The host's side: the answer to our own hello, checked against the grants on this PC.
        private static void Check(Player sender, object[] a)
        {
            int actor = sender.ActorNumber;
            if (!Nonces.TryGetValue(actor, out string nonce)) return;
            Speakers.Add(actor);
            int bits = Int(a, 0);
            AdminHub.OnFeatures(actor, bits);
            Texts.OnFeatures(actor, bits);

            string[] ids = Strs(a, 1), proofs = Strs(a, 2);
            string steamId = Guard.Guard.SteamIdOf(actor);
            Grant proved = null;
            var gone = new List<string>();
            // A holder keeps at most three keys per host, so no more are looked at.
            for (int i = 0; i < ids.Length && i < 3; i++)
            {
                if (string.IsNullOrEmpty(ids[i])) continue;
                Grant g = Grants.ById(ids[i]);
                if (g == null) gone.Add(ids[i]);
                else if (proved == null && g.SteamId == steamId && i < proofs.Length && Same(proofs[i], Proof(g.Key, nonce))) proved = g;
            }
            if (proved != null) Verified(sender, proved);
            else if (ids.Length > 0) ModLog.Moderators(Guard.Guard.Trim(sender.NickName) + " offered a moderator key that isn't valid here (refused).");
            Send(new[] { actor }, "h.you", proved?.KeyId ?? "", gone.ToArray());
            _rolesDirty = true;
            Notify();
        }

        private static bool Same(string a, string b) =>
            a != null && b != null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));

        private static void Verified(Player p, Grant g)
        {
            Mods[p.ActorNumber] = g.Caps;
            KeyOf[p.ActorNumber] = g.KeyId;
            g.LastSeen = Store.Now;
            Grants.Save();
            ModLog.Moderators(Guard.Guard.Trim(p.NickName) + " is your moderator here (" + CapsInfo.Short(g.Caps) + ").");
            SendHistory(p.ActorNumber);
            _rolesDirty = true;
        }

        // Host: who speaks the protocol, who is a moderator with which permissions, and, for
        // moderators only, who is protected.
        private static void SendRoles()
        {
            _rolesDirty = false;
            int[] speak = Speakers.Append(LocalActor).ToArray();
            int[] mods = Mods.Keys.ToArray();
            int[] caps = mods.Select(m => (int)Mods[m]).ToArray();
            int[] shielded = PhotonNetwork.PlayerList.Where(p => Protected.Is(Guard.Guard.SteamIdOf(p.ActorNumber)))
                .Select(p => p.ActorNumber).ToArray();
            int[] to = ProtocolPlayers;
            Send(to.Where(Mods.ContainsKey).ToArray(), "h.roles", speak, mods, caps, shielded);
            Send(to.Where(x => !Mods.ContainsKey(x)).ToArray(), "h.roles", speak, mods, caps, new int[0]);
        }

        private static void Roles(object[] a)
        {
            bool was = LocalIsModerator;
            Caps had = LocalCaps;
            Speakers.Clear();
            foreach (int x in Ints(a, 0)) Speakers.Add(x);
            Speakers.Add(_master);
            int[] mods = Ints(a, 1), caps = Ints(a, 2);
            Mods.Clear();
            for (int i = 0; i < mods.Length; i++) Mods[mods[i]] = i < caps.Length ? (Caps)caps[i] & CapsInfo.All : Caps.None;
            ProtectedHere.Clear();
            foreach (int x in Ints(a, 3)) ProtectedHere.Add(x);
            if (was == LocalIsModerator && had == LocalCaps) return;
            ModLog.Moderators(LocalIsModerator ? "We're a moderator here (" + CapsInfo.Short(LocalCaps) + ")." : "We're no longer a moderator here.");
            if (!LocalIsModerator) ForgetCopies();
            AdminHub.AskState(true);
        }

        // ------------------------------------------------------------------------------- roles

        internal static bool IsModerator(int actor) => Mods.ContainsKey(actor);

        internal static Caps CapsOf(int actor) => Mods.TryGetValue(actor, out Caps caps) ? caps : Caps.None;

        /// <summary>The host has confirmed our key in this room.</summary>
        internal static bool LocalIsModerator => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && Mods.ContainsKey(LocalActor);

        internal static bool ModeratorView => Enabled && LocalIsModerator;

        internal static Caps LocalCaps => Hosting ? CapsInfo.All : LocalIsModerator ? CapsOf(LocalActor) : Caps.None;

        /// <summary>The local player's rights here: the host may do everything.</summary>
        internal static bool May(Caps cap) => Hosting || (ModeratorView && (LocalCaps & cap) == cap);

        /// <summary>Moderators here with all of <paramref name="cap"/>; Caps.None gives every moderator.</summary>
        internal static int[] ModeratorsWith(Caps cap) =>
            Mods.Where(kv => kv.Key != LocalActor && (kv.Value & cap) == cap).Select(kv => kv.Key).ToArray();

        /// <summary>The other players that answered the moderator check, so they read hub messages.</summary>
        internal static int[] ProtocolPlayers =>
            Speakers.Where(a => a != LocalActor && PhotonNetwork.CurrentRoom?.GetPlayer(a) != null).ToArray();

        internal static bool SpeaksModeration(int actor) => Speakers.Contains(actor);

        /// <summary>Host: announced LateJoinPlus and was asked, but hasn't answered its moderator check yet.</summary>
        internal static bool NotAnswering(int actor) =>
            Hosting && Nonces.ContainsKey(actor) && !Speakers.Contains(actor) && Join.Handshake.IsLateJoinPlus(actor);

        internal static bool Promote(int actor, out string message)
        {
            Player p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            string steamId = Guard.Guard.SteamIdOf(actor);
            if (!Hosting) message = L.N("Only the host can make moderators.");
            else if (p == null || p.IsLocal) message = L.N("That player has left.");
            else if (!Guard.Guard.IsSteamId(steamId)) message = L.N("Their Steam ID is unknown, so they can't be made a moderator.");
            else
            {
                Grant g = Grants.Issue(steamId, p.NickName, CapsInfo.Default);
                // The key goes to their game alone, which keeps it for this host's lobbies.
                Send(new[] { actor }, "h.key", Convert.ToBase64String(g.Key), LocalName);
                Verified(p, g);
                string name = Guard.Guard.Trim(p.NickName);
                History.Add(HistoryKind.Promote, LocalName, LocalSteamId, name, steamId, CapsInfo.Short(g.Caps), true);
                message = L.NF("{0} is now a moderator.", name);
                Notify();
                return true;
            }
            return false;
        }

        internal static void SetCaps(Grant grant, Caps caps)
        {
            if (grant == null) return;
            grant.Caps = caps & CapsInfo.All;
            Grants.Save();
            foreach (int actor in KeyOf.Where(kv => kv.Value == grant.KeyId).Select(kv => kv.Key).ToList()) Mods[actor] = grant.Caps;
            History.Add(HistoryKind.Permissions, LocalName, LocalSteamId, grant.Name, grant.SteamId, CapsInfo.Short(grant.Caps), true);
            _rolesDirty = true;
            Notify();
        }

        internal static void Revoke(Grant grant)
        {
            if (grant == null) return;
            foreach (int actor in KeyOf.Where(kv => kv.Value == grant.KeyId).Select(kv => kv.Key).ToList())
            {
                KeyOf.Remove(actor);
                Mods.Remove(actor);
                Send(new[] { actor }, "h.you", "", new[] { grant.KeyId });
            }
            // With the grant gone its key proves nothing, even if they are offline now.
            Grants.Remove(grant);
            History.Add(HistoryKind.Revoke, LocalName, LocalSteamId, grant.Name, grant.SteamId, "", true);
            _rolesDirty = true;
            Notify();
        }

        internal static Player OnlineFor(Grant grant)
        {
            if (grant == null || !PhotonNetwork.InRoom) return null;
            return PhotonNetwork.PlayerList.FirstOrDefault(p => !p.IsLocal && Guard.Guard.SteamIdOf(p.ActorNumber) == grant.SteamId);
        }

        /// <summary>Whether we may remove <paramref name="actor"/>: never the host, and for a
        /// moderator never another moderator or a protected player.</summary>
        internal static bool CanTarget(int actor, out string whyNot) => TargetRule(LocalActor, actor, out whyNot);

        private static bool TargetRule(int by, int actor, out string whyNot)
        {
            Room room = PhotonNetwork.CurrentRoom;
            Player target = room?.GetPlayer(actor);
            bool byHost = room?.GetPlayer(by)?.IsMasterClient == true;
            whyNot = target == null ? L.N("That player has left.")
                : actor == by ? L.N("That's you.")
                : target.IsMasterClient ? L.N("Not on the host.")
                : byHost ? null
                : IsModerator(actor) ? L.N("Not on other moderators.")
                : IsProtected(actor) ? L.N("The host protects this player from moderators.")
                : null;
            return whyNot == null;
        }

        // -------------------------------------------------------------------- actions and data

        private static Caps CapFor(string how) =>
            how == "kick" ? Caps.Kick : how == "ban" ? Caps.Ban : how == "block" ? Caps.BlockList : Caps.None;

        /// <summary>Kick, ban (this lobby) or block (Block List for <paramref name="hours"/>, 0 for
        /// good). The host does it at once; a moderator's request goes to the host, which answers.</summary>
        internal static bool Remove(int actor, string how, int hours, out string message)
        {
            Caps cap = CapFor(how);
            if (cap == Caps.None) { message = L.N("Unknown request."); return false; }
            if (!CanTarget(actor, out message)) return false;
            if (Hosting) return HostRemove(PhotonNetwork.LocalPlayer, actor, how, hours, out message);
            if (!May(cap)) { message = L.N("You don't have that permission here."); return false; }
            SendToHost("m.remove", actor, how, hours);
            message = L.N("Sent to the host.");
            return true;
        }

        private static bool HostRemove(Player by, int actor, string how, int hours, out string message)
        {
            if (!TargetRule(by.ActorNumber, actor, out message)) return false;
            Player p = PhotonNetwork.CurrentRoom.GetPlayer(actor);
            if (how == "block") return HostBlock(by, Guard.Guard.SteamIdOf(actor), p.NickName, hours, out message);
            bool kick = how == "kick";
            if (!(kick ? Guard.Guard.Kick(actor) : Guard.Guard.Ban(actor, false))) { message = L.N("That didn't work."); return false; }
            string name = Guard.Guard.Trim(p.NickName);
            History.Add(kick ? HistoryKind.Kick : HistoryKind.Ban, NameOf(by), SteamOf(by), name, Guard.Guard.SteamIdOf(actor), "", true);
            message = kick ? L.NF("{0} was kicked.", name) : L.NF("{0} was banned from this lobby.", name);
            return true;
        }

        internal static bool BlockId(string steamId, string name, int hours, out string message)
        {
            steamId = (steamId ?? "").Trim();
            // Anyone but a moderator blocks on their own list; a moderator's block goes to the host's.
            if (!ModeratorView) return HostBlock(PhotonNetwork.LocalPlayer, steamId, name, hours, out message);
            if (!May(Caps.BlockList)) { message = L.N("You don't have that permission here."); return false; }
            if (!Guard.Guard.IsSteamId(steamId)) { message = L.N("A Steam ID is 17 digits."); return false; }
            SendToHost("m.block", steamId, name ?? "", hours);
            message = L.N("Sent to the host.");
            return true;
        }

        private static bool HostBlock(Player by, string steamId, string name, int hours, out string message)
        {
            bool local = by == null || by.IsLocal;
            Player here = PhotonNetwork.InRoom ? PhotonNetwork.PlayerList.FirstOrDefault(p => Guard.Guard.SteamIdOf(p.ActorNumber) == steamId) : null;
            if (!Guard.Guard.IsSteamId(steamId)) message = L.N("A Steam ID is 17 digits.");
            else if (steamId == LocalSteamId) message = local ? L.N("That's you.") : L.N("Not on the host.");
            else if (here != null) TargetRule(local ? LocalActor : by.ActorNumber, here.ActorNumber, out message);
            else message = !local && (Protected.Is(steamId) || Grants.ForSteam(steamId) != null) ? L.N("Not on moderators or protected players.") : null;
            if (message != null) return false;
            if (string.IsNullOrEmpty(name)) name = here?.NickName ?? Guard.Guard.NameOf(steamId) ?? "";
            if (!Guard.Guard.Block(steamId, name)) { message = L.N("The Block List couldn't be saved."); return false; }
            BlockExpiry.Set(steamId, hours);
            // Someone here now is removed at once, not only when they next join.
            if (here != null && Hosting) Guard.Guard.Ban(here.ActorNumber, false);
            string length = BlockExpiry.LengthName(hours);
            History.Add(HistoryKind.Block, NameOf(by), SteamOf(by), name, steamId, length, true);
            message = L.NF("{0} is on the Block List ({1}).", Guard.Guard.Trim(name.Length > 0 ? name : steamId), length);
            return true;
        }

        internal static void Unblock(string steamId)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            if (!ModeratorView) HostUnblock(PhotonNetwork.LocalPlayer, steamId, out _);
            else if (May(Caps.BlockList)) SendToHost("m.unblock", steamId);
        }

        private static bool HostUnblock(Player by, string steamId, out string message)
        {
            if (!Guard.Guard.OnBlockList(steamId)) { message = L.N("Not on the Block List."); return false; }
            string name = Lift(steamId, HistoryKind.Unblock, NameOf(by), SteamOf(by));
            message = L.NF("{0} is off the Block List.", name.Length > 0 ? name : steamId);
            return true;
        }

        /// <summary>Takes a player off the Block List, clears the block's end and records it; gives the name it was listed under.</summary>
        private static string Lift(string steamId, HistoryKind kind, string by, string bySteamId)
        {
            string name = Guard.Guard.NameOf(steamId) ?? "";
            Guard.Guard.Unblock(steamId);
            BlockExpiry.Set(steamId, 0);
            History.Add(kind, by, bySteamId, name, steamId, "", true);
            return name;
        }

        /// <summary>Lifts each timed block whose end has passed: off the Block List, its end cleared, and recorded as
        /// "Block ended" by nobody. Checked twice a minute: a block's end is only ever given in hours.</summary>
        private static void EndTimedBlocks()
        {
            if (!Once("block-expiry", 30f)) return;
            foreach (string steamId in BlockExpiry.All.Where(e => e.Value > 0 && e.Value <= Store.Now).Select(e => e.Key).ToList())
                Lift(steamId, HistoryKind.BlockEnded, "", "");
        }

        /// <summary>A moderator's copy of the host's Block List, as RefreshBlocks last brought it.</summary>
        internal static List<(string Id, string Name, long Until)> BlocksCopy => _blocks;

        internal static void RefreshBlocks()
        {
            if (ModeratorView && May(Caps.BlockList)) SendToHost("m.blocks?");
        }

        private static void SendBlocks(int actor)
        {
            string[] rows = Guard.Guard.BlockList.Select(id => Store.Line(id, Guard.Guard.NameOf(id) ?? "", BlockExpiry.Until(id))).ToArray();
            // Cast to object so the rows go as one argument, not as the argument list.
            Send(new[] { actor }, "m.blocks", (object)rows);
        }

        internal static void SetProtected(string steamId, string name, bool on)
        {
            if (string.IsNullOrEmpty(steamId) || Protected.Is(steamId) == on) return;
            Protected.Set(steamId, name, on);
            History.Add(on ? HistoryKind.Protect : HistoryKind.Unprotect, LocalName, LocalSteamId, name ?? "", steamId, "", true);
            _rolesDirty = true;
            Notify();
        }

        internal static void SetProtected(int actor, bool on) =>
            SetProtected(Guard.Guard.SteamIdOf(actor), PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName, on);

        internal static void Unprotect(string steamId) =>
            SetProtected(steamId, Protected.All.TryGetValue(steamId ?? "", out string name) ? name : "", false);

        internal static bool IsProtected(int actor) =>
            Hosting ? Protected.Is(Guard.Guard.SteamIdOf(actor)) : ProtectedHere.Contains(actor);

        /// <summary>Notes on a player: a moderator sees the host's (asked for now and then), anyone
        /// else their own.</summary>
        internal static List<Note> NotesFor(string steamId)
        {
            if (!ModeratorView) return Notes.For(steamId);
            steamId = steamId ?? "";
            if (May(Caps.Notes) && (!NotesAsked.TryGetValue(steamId, out float at) || Time.unscaledTime - at > 30f))
            {
                NotesAsked[steamId] = Time.unscaledTime;
                SendToHost("m.notes?", steamId);
            }
            return NotesCopy.TryGetValue(steamId, out var notes) ? notes : new List<Note>();
        }

        internal static void AddNote(string steamId, string name, string text)
        {
            if (ModeratorView)
            {
                if (May(Caps.Notes)) SendToHost("m.note+", steamId ?? "", name ?? "", text ?? "");
                return;
            }
            HostAddNote(PhotonNetwork.LocalPlayer, steamId, name, text, out _);
            Notify();
        }

        internal static void DeleteNote(Note note)
        {
            if (note == null) return;
            if (ModeratorView)
            {
                if (May(Caps.Notes)) SendToHost("m.note-", note.Id ?? "", note.SteamId ?? "");
                return;
            }
            HostDeleteNote(PhotonNetwork.LocalPlayer, note.Id, out _);
            Notify();
        }

        private static bool HostAddNote(Player by, string steamId, string name, string text, out string message)
        {
            Note note = Notes.Add(steamId, name, text, NameOf(by), SteamOf(by));
            if (note == null) { message = L.N("The note was empty."); return false; }
            History.Add(HistoryKind.NoteAdded, NameOf(by), SteamOf(by), note.Name, steamId, note.Text, true);
            message = L.N("Note saved.");
            return true;
        }

        private static bool HostDeleteNote(Player by, string id, out string message)
        {
            Note note = Notes.All.FirstOrDefault(n => n.Id == id);
            // The host deletes any note; a moderator only their own.
            if (note == null) message = L.N("That note is gone.");
            else if (by != null && !by.IsLocal && note.AuthorSteamId != SteamOf(by)) message = L.N("Only the host or the note's writer can delete it.");
            else
            {
                Notes.Remove(id);
                History.Add(HistoryKind.NoteDeleted, NameOf(by), SteamOf(by), note.Name, note.SteamId, note.Text, true);
                message = L.N("Note deleted.");
                return true;
            }
            return false;
        }

        private static void SendNotes(int actor, string steamId)
        {
            Send(new[] { actor }, "m.notes", steamId ?? "", Notes.For(steamId).Select(n => n.Wire()).ToArray());
        }

        /// <summary>Host: a new history entry goes to the moderators here.</summary>
        internal static void BroadcastHistory(HistoryEntry entry)
        {
            if (entry == null || !Hosting) return;
            Send(ModeratorsWith(Caps.None), "h.hist", new[] { entry.Wire() }, false);
        }

        // A moderator who arrives gets the newest part of the history, replacing any copy held.
        private static void SendHistory(int actor)
        {
            List<HistoryEntry> all = History.Hosted;
            string[] lines = all.Skip(Math.Max(0, all.Count - History.SentOnArrival)).Select(e => e.Wire()).ToArray();
            Send(new[] { actor }, "h.hist", lines, true);
        }

        /// <summary>Lobby Guard blocked a player; the host keeps it in the history.</summary>
        internal static void LobbyGuardEvent(int actor, string reason)
        {
            if (!Hosting) return;
            string name = PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? "";
            History.Add(HistoryKind.LobbyGuard, "", "", name, Guard.Guard.SteamIdOf(actor), reason ?? "", true);
        }

        /// <summary>Someone is flooding this client. The host sees floods itself; anyone else tells it.</summary>
        internal static void FloodNotice(int actor)
        {
            if (!Enabled || Hosting || !PhotonNetwork.InRoom || actor <= 0 || !Once("flood " + actor, 30f)) return;
            SendToHost("m.flood", actor);
        }

        private static void FloodHeard(Player from, int actor)
        {
            Player flooder = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            if (!Speakers.Contains(from.ActorNumber) || flooder == null || !Once("heard " + actor, 30f)) return;
            ModLog.Moderators(Guard.Guard.Trim(from.NickName) + " reports that " + Guard.Guard.Describe(flooder, actor) + " is flooding their game.");
        }

        /// <summary>Seconds since the player joined; players here before us count from when we joined.</summary>
        internal static float JoinedAgo(int actor) =>
            Time.unscaledTime - (JoinedAt.TryGetValue(actor, out float at) ? at : _roomSince);

        /// <summary>Seconds since the current level finished building; 0 while none is built.</summary>
        internal static float LevelRunningFor => _levelSince > 0f ? Time.unscaledTime - _levelSince : 0f;

        internal static string LocalName
        {
            get
            {
                string name = PhotonNetwork.LocalPlayer?.NickName;
                return string.IsNullOrEmpty(name) ? "" : Guard.Guard.Trim(name);
            }
        }

        internal static string LocalSteamId =>
            Steamworks.SteamClient.IsValid ? Steamworks.SteamClient.SteamId.Value.ToString() : PhotonNetwork.LocalPlayer?.UserId ?? "";

        internal static void Notify() => Changed?.Invoke();

        private static string NameOf(Player by) => by == null || by.IsLocal ? LocalName : Guard.Guard.Trim(by.NickName);
        private static string SteamOf(Player by) => by == null || by.IsLocal ? LocalSteamId : Guard.Guard.SteamIdOf(by.ActorNumber);

        private static bool Once(string key, float seconds)
        {
            float now = Time.unscaledTime;
            if (Quiet.TryGetValue(key, out float until) && now < until) return false;
            Quiet[key] = now + seconds;
            return true;
        }

        // --- wire arguments: a missing or mistyped one reads as empty

        private static int Int(object[] a, int i) => i < a.Length && a[i] is int v ? v : 0;
        private static bool Bool(object[] a, int i) => i < a.Length && a[i] is bool v && v;
        private static string Str(object[] a, int i) => i < a.Length ? a[i] as string ?? "" : "";
        private static int[] Ints(object[] a, int i) => i < a.Length ? a[i] as int[] ?? new int[0] : new int[0];
        private static string[] Strs(object[] a, int i) => i < a.Length ? a[i] as string[] ?? new string[0] : new string[0];
    }
}
