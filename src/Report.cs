/*
 * Gathers late-join counters for each level through static calls, and writes them to the log as
 * one line per level and one line per session. Each LevelStarting call flushes the level that is
 * ending, folds its Counts into the session totals and starts fresh Counts. When no Photon room is
 * active, it also flushes the session totals and resets them. A quit handler, hooked on the first
 * LevelStarting call, adds the open level to the session and flushes it. Counts with no activity
 * are never written.
 */
using System.Linq;
using LateJoinPlus.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus
{
    // Ends each level with a catch-up report in the LogOutput, and a session summary when the
    // host returns to the main menu or quits.
    //
    // Counts add up, per level, when the player who joined late loaded in:
    //
    //   joins = loaded + left while loading + still loading at level end + stuck
    //
    // A player's steam name is never written to the report: reports get attached to bug
    // reports. Everything here is a counter.
    internal static class Report
    {
        // ---- Counters ---------------------------------------------------------------------

        internal static void Joined() { if (Hosting) _level.Joins++; }
        /// <summary>
        /// Unlike Joined, this counts whether or not we are hosting, and keeps each load time as a
        /// sample for the average and slowest figures.
        /// </summary>
        internal static void Loaded(float seconds, bool withMod) { _level.Loaded++; _level.LoadSeconds.Add(seconds); if (withMod) _level.WithMod++; }

        internal static void LeftEarly() { _level.LeftEarly++; }
        internal static void Stuck() { _level.Stuck++; }

        internal static void MapRevealed(int rooms) { _level.MapReveals++; _level.RoomsRevealed += rooms; }
        internal static void ExtractionOpened() { _level.ExtractionOpened++; }
        internal static void ExtractionSkipped() { _level.ExtractionSkipped++; }
        internal static void SoftlockPrevented() { _level.SoftlocksPrevented++; }
        internal static void AutoPressIgnored() { _level.AutoPressesIgnored++; }

        internal static void Blocked() { _level.Blocked++; }
        internal static void Banned() { _level.Banned++; }
        internal static void CheatIgnored() { _level.CheatsIgnored++; }

        internal static void SteamLobbyRebuilt() { _level.SteamRebuilt++; }
        internal static void SteamLobbyResent() { _level.SteamResent++; }

        /// <summary>
        /// The count rises on every call, but only the largest step time is kept.
        /// </summary>
        internal static void SlowStep(double ms) { _level.SlowSteps++; _level.SlowestStepMs = System.Math.Max(_level.SlowestStepMs, ms); }

        /// <summary>
        /// Only the master client inside a room counts joins.
        /// </summary>
        private static bool Hosting => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

        // ---- Reporting --------------------------------------------------------------------

        private static Counts _level = new Counts();
        private static string _levelName;
        /// <summary>
        /// Counts only levels whose Counts were not Empty, for the session heading.
        /// </summary>
        private static int _levels;

        internal static void LevelStarting()
        {
            // Safe to call on every level start, because the hook is added only once.
            HookQuit();
            // The name saved by the previous call labels the level that is ending, and null shows
            // as '?'. On the first call the Counts are empty, so nothing is written.
            Flush("Level '" + (_levelName ?? "?") + "'", _level);
            Session.Add(_level);
            if (!_level.Empty) _levels++;
            _level = new Counts();
            _levelName = SafeLevelName();
            // Outside a room the session is over, so its totals are written and cleared for the
            // next one.
            if (!PhotonNetwork.InRoom && !Session.Empty) { Flush("Session (" + _levels + " level(s) with activity)", Session); Session = new Counts(); _levels = 0; }
        }

        private static void HookQuit()
        {
            // Without this flag, each level start would add another handler, and the session would
            // be logged several times on quit.
            if (_quitHooked) return;
            _quitHooked = true;
            Application.quitting += () =>
            {
                // A level started and nothing ended it (app force-closed): report what we have.
                try { Session.Add(_level); Flush("Session (" + _levels + " level(s) with activity)", Session); }
                catch { }
            };
        }

        private static bool _quitHooked;

        private static void Flush(string what, Counts c)
        {
            // Empty Counts produce no line at all.
            if (c.Empty) return;
            // For load samples of 2.0 and 4.0 s this gives "avg 3.0 s, slowest 4.0 s", and "-"
            // when there are none.
            string load = c.LoadSeconds.Count == 0 ? "-"
                : "avg " + c.LoadSeconds.Average().ToString("0.0") + " s, slowest " + c.LoadSeconds.Max().ToString("0.0") + " s";
            // Derived from the identity in the class comment. For joins 5, loaded 3, left 1 and
            // stuck 0 this gives 1. It is clamped at 0 because Loaded is counted even when Joined
            // was not, for example 2 joins with 3 loads.
            int stillLoading = System.Math.Max(0, c.Joins - c.Loaded - c.LeftEarly - c.Stuck);
            // Any stuck player turns the line from OK into CHECK.
            bool healthy = c.Stuck == 0;
            Log.Info("[Report] " + what + ": " + (healthy ? "OK" : "CHECK")
                + " | joins " + c.Joins + " (" + c.WithMod + " with LateJoinPlus), loaded " + c.Loaded + " (" + load + ")"
                + ", left while loading " + c.LeftEarly
                + ", still loading at level end " + stillLoading + ", stuck " + c.Stuck
                + " | map reveal " + c.MapReveals + " (" + c.RoomsRevealed + " rooms)"
                + " | extraction: opened for joiner " + c.ExtractionOpened + ", already had it " + c.ExtractionSkipped + ", softlocks prevented " + c.SoftlocksPrevented + ", auto-presses ignored " + c.AutoPressesIgnored
                + " | Lobby Guard: blocked " + c.Blocked + ", banned " + c.Banned + ", cheats ignored " + c.CheatsIgnored
                + " | Steam lobby: rebuilt " + c.SteamRebuilt + ", re-sent to players " + c.SteamResent
                + " | slow catch-up steps " + c.SlowSteps + (c.SlowSteps > 0 ? " (slowest " + c.SlowestStepMs.ToString("0") + " ms)" : ""));
        }

        private static string SafeLevelName()
        {
            // Any failure reading the level gives null, which Flush later shows as '?'.
            try { return RunManager.instance != null && RunManager.instance.levelCurrent != null ? RunManager.instance.levelCurrent.name : null; } catch { return null; }
        }

        private static Counts Session = new Counts();

        private sealed class Counts
        {
            internal int Joins;
            internal int WithMod;
            internal int Loaded;
            internal int LeftEarly;
            internal int Stuck;
            internal int MapReveals;
            internal int RoomsRevealed;
            internal int ExtractionOpened;
            internal int ExtractionSkipped;
            internal int SoftlocksPrevented;
            internal int AutoPressesIgnored;
            internal int Blocked;
            internal int Banned;
            internal int SlowSteps;
            internal int SteamRebuilt;
            internal int SteamResent;
            internal int CheatsIgnored;
            internal double SlowestStepMs;

            internal void Add(Counts o)
            {
                // Sums every integer counter, so session totals are plain sums over the levels.
                Joins += o.Joins; WithMod += o.WithMod; Loaded += o.Loaded; LeftEarly += o.LeftEarly; Stuck += o.Stuck;
                MapReveals += o.MapReveals; RoomsRevealed += o.RoomsRevealed;
                ExtractionOpened += o.ExtractionOpened; ExtractionSkipped += o.ExtractionSkipped; SoftlocksPrevented += o.SoftlocksPrevented; AutoPressesIgnored += o.AutoPressesIgnored;
                Blocked += o.Blocked; Banned += o.Banned; SlowSteps += o.SlowSteps; SteamRebuilt += o.SteamRebuilt; SteamResent += o.SteamResent; CheatsIgnored += o.CheatsIgnored;
                // A maximum, not a sum: the session keeps the slowest step of any level.
                SlowestStepMs = System.Math.Max(SlowestStepMs, o.SlowestStepMs);
                // Appends the raw samples, so the session average is taken over every load and not
                // over per-level averages.
                LoadSeconds.AddRange(o.LoadSeconds);
            }

            /// <summary>
            /// Activity means any non-zero value among these counters. Loads, map reveals and the
            /// other extraction counters alone do not make Counts non-empty.
            /// </summary>
            internal bool Empty =>
                Joins == 0 && Blocked == 0 && Banned == 0 && SoftlocksPrevented == 0 && SlowSteps == 0 && SteamRebuilt == 0 && SteamResent == 0 && CheatsIgnored == 0;

            internal readonly System.Collections.Generic.List<float> LoadSeconds = new System.Collections.Generic.List<float>();
        }
    }
}
