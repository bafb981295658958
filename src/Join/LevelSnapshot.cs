using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Join
{
    /// <summary>
    /// Sends the host's level state to arriving clients, because what the host's game has
    /// already decided never happens on their client.
    /// 
    /// The host tells a client that joins which rooms are explored, and which way each
    /// two-position valuable prop stands (valuable parent vs prop parent). The client marks
    /// those rooms explored and sets the props to match.
    /// </summary>
    internal static class LevelSnapshot
    {
        private static readonly System.Reflection.FieldInfo ExploredField =
            Reflect.Field(typeof(RoomVolume), "Explored");

        /// <summary>
        /// Custom event code for this message; the sender and Apply have to agree on it.
        /// </summary>
        private const byte Event = 172;
        private const float CoverWait = 15f;
        private static readonly List<RoomVolume> WaitingForCover = new List<RoomVolume>();
        private static float _waitUntil;

        internal static void Listen() =>
            PhotonNetwork.NetworkingClient.EventReceived += Apply;

        /// <summary>Sends the current level state to one client (mod host only).</summary>
        internal static bool SendTo(Player target)
        {
            if (!PunGate.Ready) return false;
            if (target == null || !PhotonNetwork.IsMasterClient) return false;

            try
            {
                // Every room the host has explored so far this level.
                List<int> rooms = new List<int>();
                // Each room adds a (view id, index) pair to the flat list.
                foreach (RoomVolume room in UnityEngine.Object.FindObjectsOfType<RoomVolume>())
                    if (IsExplored(room)) AddKey(rooms, room);

                // Every two-position valuable prop, with whether its prop parent is active.
                List<int> switches = new List<int>();
                foreach (ValuablePropSwitch sw in
                    UnityEngine.Object.FindObjectsOfType<ValuablePropSwitch>(true))
                {
                    if (sw.PropParent == null) continue;
                    // A switch with no key adds nothing; one with a key adds a third int, its
                    // state, so the list holds triples.
                    if (!AddKey(switches, sw)) continue;
                    switches.Add(sw.PropParent.activeSelf ? 1 : 0);
                }

                // Sent reliably to the target alone: a lost snapshot would never be sent again.
                return PhotonNetwork.RaiseEvent(
                    Event,
                    new object[] { rooms.ToArray(), switches.ToArray() },
                    new RaiseEventOptions { TargetActors = new[] { target.ActorNumber } },
                    SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                Log.Debug("Could not send the level snapshot: " + e);
                return false;
            }
        }

        // Explored is not public; read it by reflection.
        internal static bool IsExplored(RoomVolume room) =>
            Reflect.Get(ExploredField, room, false);

        /// <summary>Adds the component's key: its PhotonView's id and its index among the
        /// view's components of the same type.</summary>
        internal static bool AddKey<T>(List<int> into, T item) where T : Component
        {
            PhotonView view = item.GetComponentInParent<PhotonView>(true);
            if (view == null || view.ViewID < 1) return false;
            // The index only means the same thing on the client if both sides build the same
            // component order under the view.
            int index = Array.IndexOf(view.GetComponentsInChildren<T>(true), item);
            if (index < 0) return false;
            into.Add(view.ViewID);
            into.Add(index);
            return true;
        }

        private static void Apply(EventData photonEvent)
        {
            if (photonEvent.Code != Event || !ModConfig.On) return;
            // Client-side only: the host's own state is what it sends.
            if (PhotonNetwork.IsMasterClient) return;

            int sender = photonEvent.Sender;
            Photon.Realtime.Player master = PhotonNetwork.MasterClient;
            // Only snapshots from the current master client are applied.
            if (master == null || sender != master.ActorNumber) return;

            if (!(photonEvent.CustomData is object[] data) || data.Length < 2) return;
            try
            {
                int rooms = 0, waiting = 0, props = 0;
                if (data[0] is int[] explored)
                    for (int i = 0; i + 1 < explored.Length; i += 2)
                    {
                        // A room whose map cover does not exist yet waits for it (see Tick).
                        RoomVolume room = Find<RoomVolume>(explored[i], explored[i + 1]);
                        if (room == null) continue;
                        // SetExplored is delayed for rooms whose MapModule is not there yet; Tick
                        // marks them once it appears.
                        if (room.MapModule == null) { WaitingForCover.Add(room); waiting++; }
                        else { if (room.SetExplored()) rooms++; }
                    }
                // Every snapshot that parks a room moves the deadline on to 15 s from now, for all
                // rooms still waiting.
                if (waiting > 0) _waitUntil = Time.unscaledTime + CoverWait;

                if (data[1] is int[] states)
                    for (int i = 0; i + 2 < states.Length; i += 3)
                    {
                        ValuablePropSwitch sw = Find<ValuablePropSwitch>(states[i], states[i + 1]);
                        if (sw == null) continue;

                        bool propActive = states[i + 2] == 1;
                        // The two parents are set opposite ways so only one of the pair is shown.
                        sw.PropParent.SetActive(propActive);
                        if (sw.ValuableParent != null) sw.ValuableParent.SetActive(!propActive);
                        props++;
                    }

                Log.Debug("Applied the host's level snapshot: " + rooms + " explored room(s) ("
                    + waiting + " more once their map cover exists), " + props + " prop switch(es).");
            }
            catch (Exception e)
            {
                Log.Debug("Could not apply the level snapshot: " + e);
            }
        }

        /// <summary>Marks a pending room explored once its map cover exists, or anyway
        /// once the wait has run out.</summary>
        internal static void Tick()
        {
            if (WaitingForCover.Count == 0) return;
            // Past the deadline every room still waiting is marked explored, map cover or not;
            // destroyed rooms are just dropped.
            bool giveUp = Time.unscaledTime > _waitUntil;
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = WaitingForCover.Count - 1; i >= 0; i--)
            {
                RoomVolume room = WaitingForCover[i];
                if (room == null || room.MapModule != null || giveUp)
                {
                    if (room != null) room.SetExplored();
                    WaitingForCover.RemoveAt(i);
                }
            }
        }

        /// <summary>nth component of type T under a photon view, or null.</summary>
        internal static T Find<T>(int viewId, int index) where T : Component
        {
            PhotonView view = PhotonView.Find(viewId);
            if (view == null) return null;
            T[] all = view.GetComponentsInChildren<T>(true);
            return index < 0 || index >= all.Length ? null : all[index];
        }
    }
}
