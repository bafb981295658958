using System;
using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;

namespace LateJoinPlus.Join
{
    /// <summary>
    /// Sends a late joiner the state of the round's extraction points: the round's haul goal,
    /// the point in progress, and which points are finished.
    /// </summary>
    internal static class ExtractionSync
    {
        /// <summary>
        /// Each field is looked up once by name; a missing one is left null and every read through
        /// it falls back to its default.
        /// </summary>
        private static readonly FieldInfo RoundHaulGoalField = Reflect.Field(typeof(RoundDirector), "haulGoal");
        private static readonly FieldInfo PointActiveField = Reflect.Field(typeof(RoundDirector), "extractionPointActive");
        private static readonly FieldInfo PointCurrentField = Reflect.Field(typeof(RoundDirector), "extractionPointCurrent");
        private static readonly FieldInfo PointListField = Reflect.Field(typeof(RoundDirector), "extractionPointList");
        private static readonly FieldInfo PointStateField = Reflect.Field(typeof(ExtractionPoint), "currentState");
        private static readonly FieldInfo PointViewField = Reflect.Field(typeof(ExtractionPoint), "photonView");
        private static readonly FieldInfo PointHaulFetchedField = Reflect.Field(typeof(ExtractionPoint), "haulGoalFetched");
        private static readonly FieldInfo AllCompletedField = Reflect.Field(typeof(RoundDirector), "allExtractionPointsCompleted");

        /// <summary>The extraction states each player had when they last entered, by actor
        /// number then point view id. Lets a later event be told apart as one that happened
        /// while they were in, or as one they already carry in their own entry.</summary>
        private static readonly Dictionary<int, Dictionary<int, ExtractionPoint.State>> AtEntry =
            new Dictionary<int, Dictionary<int, ExtractionPoint.State>>();

        /// <summary>
        /// Returns how many extraction events were sent to the joiner. Zero when this is not
        /// the host or there is no round.
        /// </summary>
        internal static int SendTo(Player target)
        {
            // Raising RPCs before Photon is ready is skipped outright.
            if (!PunGate.Ready)
            {
                return 0;
            }
            // Only the host holds the authoritative round state, so only the host sends it.
            if (target == null || !PhotonNetwork.IsMasterClient || RoundDirector.instance == null)
            {
                return 0;
            }

            // All three parts are always attempted; the total is their sum, so a failure in one
            // does not stop the others.
            int sent = SendHaulGoal(target) + SendActivation(target) + SendPointStates(target);
            if (sent > 0)
            {
                Log.Debug("Sent extraction point state to late joiners.");
            }
            return sent;
        }

        private static int SendHaulGoal(Player target)
        {
            int goal = Reflect.Get(RoundHaulGoalField, RoundDirector.instance, 0);
            // A goal of zero or less means the round has not set one yet, so there is nothing to
            // send.
            if (goal <= 0)
            {
                return 0;
            }
            var view = ViewOf(RoundDirector.instance);
            if (view == null)
            {
                return 0;
            }
            try
            {
                // The goal is delivered through the round's start RPC, aimed at this one joiner
                // only.
                view.RPC("StartRoundRPC", target, goal);
                return 1;
            }
            catch (Exception ex)
            {
                Log.Debug("Could not send the haul goal: " + ex);
                return 0;
            }
        }

        /// <summary>Forgets the entry snapshots.</summary>
        internal static void Clear()
        {
            AtEntry.Clear();
        }

        /// <summary>Records the extraction states this player is arriving with, per point.</summary>
        internal static void RememberAtEntry(Player player)
        {
            try
            {
                if (player == null || !PhotonNetwork.IsMasterClient || RoundDirector.instance == null)
                {
                    return;
                }
                // A fresh dictionary per entry, so points seen on an earlier entry do not carry
                // over.
                var records = new Dictionary<int, ExtractionPoint.State>();
                foreach (var point in Points())
                {
                    var view = point != null ? ViewOf(point) : null;
                    // Points without a network id are left out, since later lookups go by view id.
                    if (view != null && view.ViewID != 0)
                    {
                        records[view.ViewID] = StateOf(point);
                    }
                }
                // Overwrites any earlier record for this actor number.
                AtEntry[player.ActorNumber] = records;
            }
            catch (Exception ex)
            {
                Log.Debug("Could not record extraction states for a joiner: " + ex.Message);
            }
        }

        /// <summary>The state a player was recorded arriving with at a point. Idle when no
        /// state was recorded for them.</summary>
        private static ExtractionPoint.State EntryState(Player target, PhotonView view)
        {
            if (AtEntry.TryGetValue(target.ActorNumber, out var records) &&
                records.TryGetValue(view.ViewID, out var state))
            {
                return state;
            }
            // Idle as the fallback means an unrecorded point counts as not yet started when
            // compared later.
            return ExtractionPoint.State.Idle;
        }

        private static bool Known(Player target)
        {
            // A player with no entry record gets everything sent, because there is nothing to tell
            // later events apart from.
            return AtEntry.ContainsKey(target.ActorNumber);
        }

        /// <summary>Whether a point in this state is being worked on. Idle and passed points
        /// are not.</summary>
        private static bool InProgress(ExtractionPoint.State state)
        {
            // Passed and Idle are deliberately absent; a finished point is handled by
            // SendPointStates instead.
            return state == ExtractionPoint.State.Activate ||
                   state == ExtractionPoint.State.Active ||
                   state == ExtractionPoint.State.Complete ||
                   state == ExtractionPoint.State.ChargingStation ||
                   state == ExtractionPoint.State.Haul ||
                   state == ExtractionPoint.State.CardDropping;
        }

        private static ExtractionPoint.State StateOf(ExtractionPoint point)
        {
            // A missing field or a value of another type reads as Idle.
            return PointStateField?.GetValue(point) is ExtractionPoint.State state
                ? state
                : ExtractionPoint.State.Idle;
        }

        /// <summary>
        /// Tells the joiner which extraction point is in progress, its haul goal, and sets it
        /// to the activated state on their side. When the point started after the joiner
        /// entered, only the activation is sent. With no point in progress the points are
        /// unlocked, and the joiner is told when all of them are completed.
        /// </summary>
        private static int SendActivation(Player target)
        {
            var director = RoundDirector.instance;
            var directorView = ViewOf(director);
            if (directorView == null)
            {
                return 0;
            }
            try
            {
                // Only the first point found in progress is used; the order is that of Points().
                ExtractionPoint active = null;
                foreach (var point in Points())
                {
                    if (point != null && InProgress(StateOf(point)))
                    {
                        active = point;
                        break;
                    }
                }

                if (active != null)
                {
                    var activeView = ViewOf(active);
                    if (activeView == null || activeView.ViewID == 0)
                    {
                        // Without a network id the joiner could not resolve which point is meant,
                        // so nothing is sent.
                        return 0;
                    }
                    // The activation is always sent, including the case below where the rest is
                    // skipped.
                    directorView.RPC("ExtractionPointActivateRPC", target, activeView.ViewID);
                    int sent = 1;
                    // If the point was not yet in progress when they entered, they saw it start
                    // live and would otherwise get its haul goal and state twice.
                    if (Known(target) && !InProgress(EntryState(target, activeView)))
                    {
                        Log.Debug("Extraction point " + activeView.ViewID + " started after " +
                            JoinQueue.Name(target) + " entered; they already got it.");
                        Report.ExtractionSkipped();
                        return sent;
                    }
                    // The haul goal is sent only once the point has fetched it, so a goal not yet
                    // settled is not passed on.
                    if (active.haulGoal > 0 && Reflect.Get(PointHaulFetchedField, active, false))
                    {
                        activeView.RPC("HaulGoalSetRPC", target, active.haulGoal);
                        sent++;
                    }
                    // Always sets Activate on their side, whatever later stage the point has
                    // reached on the host.
                    activeView.RPC("StateSetRPC", target, ExtractionPoint.State.Activate);
                    sent++;
                    Log.Debug("Told the joiner extraction point " + activeView.ViewID +
                        " is in progress (" + StateOf(active) + ") and opened it on their side.");
                    Report.ExtractionOpened();
                    return sent;
                }

                // Nothing in progress: make sure the points are unlocked on their side.
                directorView.RPC("ExtractionPointsUnlockRPC", target);
                if (Reflect.Get(AllCompletedField, director, false))
                {
                    directorView.RPC("ExtractionCompletedAllRPC", target);
                    Log.Debug("Told the joiner every extraction point is done.");
                    // Two RPCs went out: the unlock and the completion notice.
                    return 2;
                }
                return 1;
            }
            catch (Exception ex)
            {
                Log.Debug("Could not send the extraction activation state: " + ex);
                return 0;
            }
        }

        /// <summary>Sends each point's haul goal and each passed point's state. A point that
        /// passed after the joiner entered is skipped, so its finish event is not sent a
        /// second time.</summary>
        private static int SendPointStates(Player target)
        {
            int sent = 0;
            foreach (var point in Points())
            {
                if (point == null)
                {
                    continue;
                }
                var view = ViewOf(point);
                if (view == null || view.ViewID == 0)
                {
                    continue;
                }
                try
                {
                    // The haul goal is sent for every point with a fetched goal, in progress or
                    // not, so SendActivation may already have sent the same goal for the active
                    // point.
                    if (point.haulGoal > 0 && Reflect.Get(PointHaulFetchedField, point, false))
                    {
                        view.RPC("HaulGoalSetRPC", target, point.haulGoal);
                        sent++;
                    }
                    var state = StateOf(point);
                    // A point passed after they entered was seen passing live; sending Passed
                    // again would replay its finish.
                    if (state == ExtractionPoint.State.Passed &&
                        Known(target) && EntryState(target, view) != ExtractionPoint.State.Passed)
                    {
                        Log.Debug("Extraction point " + view.ViewID + " finished after " +
                            JoinQueue.Name(target) + " entered; they already got it.");
                        Report.ExtractionSkipped();
                    }
                    else if (state == ExtractionPoint.State.Passed)
                    {
                        view.RPC("StateSetRPC", target, state);
                        sent++;
                        Log.Debug("Sent extraction point " + view.ViewID + " state " + state + ".");
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug("Could not send state for extraction point " + view.ViewID + ": " + ex);
                }
            }
            return sent;
        }

        /// <summary>
        /// Lazily evaluated, so each caller walks the list again and sees the current objects.
        /// </summary>
        private static IEnumerable<ExtractionPoint> Points()
        {
            // The round's own list of extraction point objects.
            var raw = PointListField?.GetValue(RoundDirector.instance);
            // Only a list of GameObjects is read; any other type falls back to the scene search.
            if (raw is System.Collections.Generic.List<UnityEngine.GameObject> objects)
            {
                foreach (var go in objects)
                {
                    if (go == null)
                    {
                        continue;
                    }
                    var point = go.GetComponent<ExtractionPoint>();
                    if (point != null)
                    {
                        yield return point;
                    }
                }
                // A list that is present but empty yields no points and does not fall back to the
                // scene.
                yield break;
            }
            // No list to read; fall back to the scene.
            ExtractionPoint[] found;
            try
            {
                // Includes inactive points, so points not yet switched on are still found.
                found = UnityEngine.Object.FindObjectsOfType<ExtractionPoint>(true);
            }
            catch
            {
                yield break;
            }
            foreach (var point in found)
            {
                if (point != null)
                {
                    yield return point;
                }
            }
        }

        private static PhotonView ViewOf(RoundDirector director)
        {
            return director == null ? null : director.GetComponent<PhotonView>();
        }

        private static PhotonView ViewOf(ExtractionPoint point)
        {
            if (point == null)
            {
                return null;
            }
            // The point's own cached view first; a destroyed one counts as missing.
            object raw = PointViewField?.GetValue(point);
            var cached = raw as PhotonView;
            if (cached != null && cached != null)
            {
                return cached;
            }
            // Falls back to a component lookup when the reflected field is missing or holds
            // nothing.
            return point.GetComponent<PhotonView>();
        }
    }
}
