using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Join;
using Photon.Pun;
using Photon.Realtime;
using Steamworks.Data;
using UnityEngine;
using Log = LateJoinPlus.Core.Log;
using SteamLobby = Steamworks.Data.Lobby;

namespace LateJoinPlus.Lobby
{
    /// <summary>
    /// The host keeps owning its Steam lobby and makes sure every player is in it, so everyone can invite
    /// friends: players missing from the lobby are sent it one by one, and a new lobby is made when the
    /// host loses its lobby or a player can't get into it.
    /// </summary>
    internal static class SteamLobbyCheck
    {
        private static readonly FieldInfo LobbyField = Reflect.Field(typeof(SteamLobbyManager), "currentLobby");

        /// <summary>Joiners not in the lobby yet, by actor number; lobby ID each one was sent.</summary>
        private static readonly Dictionary<int, Missing> MissingPlayers = new Dictionary<int, Missing>();
        private const float CheckEvery = 2f;
        /// <summary>
        /// Seconds without owning the lobby before a new one is made; the warning comes at 4 s.
        /// </summary>
        private const float LostGrace = 10f;
        private const float LostWarnAfter = 4f;
        private static bool _lostWarned;
        private const float FirstSendAfter = 5f;
        private const float BounceAfter = 10f;
        /// <summary>
        /// At most one rebuild per 120 s for stuck players; within that, stuck players are given up
        /// instead.
        /// </summary>
        private const float RebuildCooldown = 120f;
        /// <summary>After a level (re)generates, the lobby check waits before treating missing lobby members as stuck: joining gates move players across scenes over tens of seconds.</summary>
        private const float LoadingGrace = 60f;
        /// <summary>Seconds the current level has been generated (rebuilds generate a new one, so each restart re-arms the wait).</summary>
        private static float LevelAge()
        {
            LevelGenerator level = LevelGenerator.Instance;
            if (level != _level) { _level = level; _levelSince = Time.unscaledTime; }
            // Returns 0 while no level is generated, so the loading wait holds until a new level
            // is ready.
            return level == null || !level.Generated ? 0f : Time.unscaledTime - _levelSince;
        }
        private static LevelGenerator _level;
        private static float _levelSince;
        /// <summary>How many players are in the Steam lobby, for the status notice.</summary>
        internal static int InLobby { get; private set; }
        internal static int Players { get; private set; }
        private sealed class Missing { internal float Since, SentAt; internal ulong Lobby; internal bool GaveUp; }
        private static MonoBehaviour _runner;
        /// <summary>
        /// Starts far in the past so the first rebuild isn't held back by the cooldown.
        /// </summary>
        private static float _lastRebuild = -1000f;
        private static float _next;
        private static float _lostSince;
        private static bool _rebuilding;
        /// <summary>The room being watched; a new room starts the checks over.</summary>
        private static string _room;

        internal static void Attach(MonoBehaviour runner) => _runner = runner;

        /// <summary>Called every frame by the plugin; the checks run every few seconds.</summary>
        internal static void Tick()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + CheckEvery;
            try { Check(); }
            catch (Exception e) { Log.Debug("Steam lobby check failed: " + e.Message); }
        }

        /// <summary>The game's current Steam lobby; its field is private, hence reflection.</summary>
        internal static SteamLobby? Current()
        {
            if (SteamLobbyManager.instance == null || LobbyField == null) return null;
            return LobbyField.GetValue(SteamLobbyManager.instance) is SteamLobby lobby ? (SteamLobby?)lobby : null;
        }

        private static bool Active => PunGate.Ready && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient
                                       && Steamworks.SteamClient.IsValid && GameManager.instance != null && !GameManager.instance.localTest;

        private static void Check()
        {
            string room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.Name : null;
            // A new room clears all lobby state, including the rebuild cooldown.
            if (room != _room) { _room = room; MissingPlayers.Clear(); _lostSince = 0f; _lastRebuild = -1000f; }
            if (!Active || _rebuilding || LobbyGate.InTransition) return;
            SteamLobby? current = Current();
            if (!current.HasValue) return;
            SteamLobby lobby = current.Value;
            var me = Steamworks.SteamClient.SteamId;
            var inLobby = lobby.Id.IsValid ? new HashSet<ulong>(lobby.Members.Select(m => m.Id.Value)) : new HashSet<ulong>();
            // Ownership needs a valid lobby that contains the host and names it owner.
            bool iOwn = lobby.Id.IsValid && inLobby.Contains(me.Value) && lobby.IsOwnedBy(me);
            if (!iOwn)
            {
                string state = lobby.Id.IsValid ? "owner " + lobby.Owner.Name + ", " + inLobby.Count + " member(s)" : "no lobby";
                // The first check without ownership only starts the timer; a short loss often
                // recovers by itself.
                if (_lostSince <= 0f) { _lostSince = Time.unscaledTime; _lostWarned = false; Log.Debug("Steam lobby not owned yet (" + state + "); checking again."); }
                else if (!_lostWarned && Time.unscaledTime - _lostSince >= LostWarnAfter)
                {
                    _lostWarned = true;
                    Log.Warn("Your game isn't the owner of its Steam lobby any more (" + state + "). Players can't invite friends like this; making a new one in " + LostGrace + " s if it doesn't recover.");
                }
                if (Time.unscaledTime - _lostSince >= LostGrace) StartRebuild(lobby.Id.Value, "your game lost its Steam lobby");
                return;
            }
            if (_lostSince > 0f)
            {
                _lostSince = 0f;
                if (_lostWarned) Log.Info("Your Steam lobby recovered by itself.");
                _lostWarned = false;
            }
            CheckPlayers(lobby, inLobby);
        }

        /// <summary>Send the lobby to joiners who aren't in it; make a new lobby when one of them still can't get in.</summary>
        private static void CheckPlayers(SteamLobby lobby, HashSet<ulong> members)
        {
            int players = 0, inLobby = 0;
            var present = new HashSet<int>();
            string stuck = null;
            var loading = JoinQueue.StillLoading(); // players still being moved by a join gate are not ready for an invite yet
            foreach (Player player in PhotonNetwork.PlayerListOthers)
            {
                int actor = player.ActorNumber;
                // Blocked players and players without a readable Steam ID are neither counted nor
                // invited.
                if (Guard.Guard.IsBlocked(actor) || !ulong.TryParse(Guard.Guard.SteamIdOf(actor), out ulong member)) continue;
                players++;
                present.Add(actor);
                if (members.Contains(member))
                {
                    inLobby++;
                    if (MissingPlayers.Remove(actor)) Log.Debug("'" + Guard.Guard.Trim(player.NickName) + "' is in the Steam lobby now.");
                    continue;
                }
                // A new record starts when the player first goes missing or the lobby ID changed,
                // so each new lobby gets a fresh 5 s wait.
                if (!MissingPlayers.TryGetValue(actor, out Missing m) || m.Lobby != lobby.Id.Value)
                    MissingPlayers[actor] = m = new Missing { Since = Time.unscaledTime, Lobby = lobby.Id.Value };
                if (m.GaveUp) continue;
                if (m.SentAt <= 0f)
                {
                    // Invites start 5 s after the player first went missing; SentAt stays 0 until
                    // a send works, so a failed send is retried on the next check.
                    if (Time.unscaledTime - m.Since >= FirstSendAfter && SendLobby(lobby.Id.Value, player))
                    {
                        m.SentAt = Time.unscaledTime;
                        Log.Debug("Sent '" + Guard.Guard.Trim(player.NickName) + "' your Steam lobby (they aren't in it yet).");
                    }
                }
                else if (loading.Contains(actor) || LevelAge() < LoadingGrace)
                {
                    // Still being moved by a join gate or the level is new: not a stuck invite yet.
                    m.SentAt = Time.unscaledTime;
                }
                else if (Time.unscaledTime - m.SentAt >= BounceAfter)
                {
                    // Only the first stuck name is kept; it is enough to explain the rebuild.
                    stuck ??= Guard.Guard.Trim(player.NickName);
                }
            }
            // Players who left are forgotten, so their records can't cause a rebuild.
            foreach (int actor in MissingPlayers.Keys.Where(a => !present.Contains(a)).ToList()) MissingPlayers.Remove(actor);
            Players = players;
            InLobby = inLobby;
            if (stuck == null) return;
            // Within the cooldown, every player stuck over 10 s is given up, so one stubborn
            // client can't force a rebuild every 2 minutes.
            if (Time.unscaledTime - _lastRebuild >= RebuildCooldown) StartRebuild(lobby.Id.Value, "'" + stuck + "' couldn't get into it (their game already holds this lobby's ID)");
            else
                foreach (var entry in MissingPlayers.Where(p => !p.Value.GaveUp && p.Value.SentAt > 0f && Time.unscaledTime - p.Value.SentAt >= BounceAfter))
                {
                    entry.Value.GaveUp = true;
                    Player p = PhotonNetwork.CurrentRoom?.GetPlayer(entry.Key);
                    Log.Info("'" + Guard.Guard.Trim(p?.NickName) + "' still isn't in your Steam lobby after a new one was made; they can play, but can't invite friends this session.");
                }
        }

        /// <summary>Make a new lobby, follow it, and send it to every player.</summary>
        private static void StartRebuild(ulong oldLobby, string why)
        {
            if (_rebuilding || _runner == null) return;
            // The cooldown is set before the coroutine starts, so a failing rebuild still waits
            // 120 s before a player-triggered retry.
            _lastRebuild = Time.unscaledTime;
            _runner.StartCoroutine(Rebuild(oldLobby, why));
        }

        private static IEnumerator Rebuild(ulong oldLobby, string why)
        {
            _rebuilding = true;
            try
            {
                bool everyone = !LobbyGate.IsPrivateLobby();
                Log.Warn("Making a new Steam lobby so everyone can invite friends: " + why + ".");
                SteamLobbyManager.instance.HostLobby(everyone);
                float until = Time.unscaledTime + 15f;
                SteamLobby? made = null;
                while (Time.unscaledTime < until)
                {
                    yield return null;
                    SteamLobby? current = Current();
                    // A lobby only counts as new when its ID differs from the old one and the host
                    // owns it; waits up to 15 s, checking every frame.
                    if (current.HasValue && current.Value.Id.IsValid && current.Value.Id.Value != oldLobby && current.Value.IsOwnedBy(Steamworks.SteamClient.SteamId)) { made = current; break; }
                }
                if (!made.HasValue || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                {
                    Log.Warn("Could not make a new Steam lobby; trying again in a moment.");
                    // Restarts the loss timer, so the next try comes after another 10 s instead of
                    // on the next check.
                    _lostSince = Time.unscaledTime; // keep waiting briefly before trying again
                    yield break;
                }
                SteamLobbyManager.instance.SetLobbyData(PhotonNetwork.CurrentRoom.Name);
                LobbyGate.Apply("new Steam lobby", forceSteam: true);
                // Cleared before sending so a buffered old invite doesn't reach players joining
                // later.
                RemoveBroadcast(); // its invites would throw out players already in the new lobby
                int sent = 0;
                foreach (Player player in PhotonNetwork.PlayerListOthers)
                    if (!Guard.Guard.IsBlocked(player.ActorNumber) && SendLobby(made.Value.Id.Value, player)) sent++;
                MissingPlayers.Clear();
                _lostSince = 0f;
                Report.SteamLobbyRebuilt();
                Log.Info("New Steam lobby ready (" + made.Value.Id.Value + "); sent it to " + sent + " player(s).");
            }
            finally { _rebuilding = false; }
        }

        private static bool SendLobby(ulong lobbyId, Player player)
        {
            var view = PhotonCacheCleaner.RunManagerView();
            if (view == null) return false;
            view.RPC("JoinSteamLobbyRPC", player, lobbyId.ToString());
            Report.SteamLobbyResent();
            return true;
        }

        /// <summary>The game buffers its lobby invite on the run-manager view, so players who join later would get it too; clear it.</summary>
        private static void RemoveBroadcast()
        {
            var view = PhotonCacheCleaner.RunManagerView();
            if (view != null) PhotonNetwork.RemoveBufferedRPCs(view.ViewID, "JoinSteamLobbyRPC");
        }

        /// <summary>A joiner's status report just arrived: re-check now and forgive earlier give-ups.</summary>
        internal static void CheckNow()
        {
            _next = 0f;
            // Moving Since back by 5 s makes the first invite due at once for players who were
            // waiting; given-up players are tried again.
            foreach (Missing m in MissingPlayers.Values) { m.Since -= FirstSendAfter; m.GaveUp = false; }
        }

        /// <summary>
        /// The game's Steam lobby broadcast throws players already in the lobby out of it. While this host
        /// is active it is skipped, and players not in the lobby are sent it one by one instead.
        /// </summary>
        [HarmonyPatch(typeof(RunManagerPUN), "SendJoinSteamLobby")]
        internal static class BroadcastPatch
        {
            private static bool Prefix()
            {
                try
                {
                    // When the host checks aren't active, the game's own broadcast runs.
                    if (!Active) return true;
                    SteamLobbyManager.instance.UnlockLobby(true);
                    LobbyGate.Apply("Steam lobby ready", forceSteam: true);
                    RemoveBroadcast();
                    _next = 0f; // let the check find players who still need the invite
                    Log.Debug("Skipped the game's Steam lobby broadcast (it throws players already in the lobby out of it); players not in it are sent it one by one.");
                    return false;
                }
                catch (Exception e)
                {
                    Log.Debug("Steam lobby broadcast check failed: " + e.Message);
                    // On failure the game's broadcast runs, so players still get an invite.
                    return true;
                }
            }
        }
    }
}
