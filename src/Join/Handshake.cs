using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;

namespace LateJoinPlus.Join
{
    /// <summary>
    /// Finds out, once the player is in a room, whether the host (master client) and the other
    /// players are running a late-join mod, and which game version they are on.
    ///
    /// PUN custom event, so only clients that listen for its code act on it.
    /// </summary>
    internal static class Handshake
    {
        /// <summary>Clients known to be running this plugin, by actor number, from whichever
        /// side has heard them: the host learns of a joiner from their greeting, a joiner
        /// learns of the host from the reply.</summary>
        private static readonly HashSet<int> ModdedActors = new HashSet<int>();

        /// <summary>The game version each seen client reported.</summary>
        private static readonly Dictionary<int, string> Versions = new Dictionary<int, string>();

        /// <summary>Each seen client's mod and version, exactly as they sent it.</summary>
        private static readonly Dictionary<int, string> Mods = new Dictionary<int, string>();

        internal static string ModOf(int actor)
        {
            if (!Mods.TryGetValue(actor, out string mod))
            {
                return null;
            }
            // Greetings starting "LJ+" come from this plugin and become "LateJoinPlus " plus the
            // version; anything else is labelled "LateJoin" plus the raw text.
            return mod.StartsWith("LJ+", StringComparison.Ordinal) ? "LateJoinPlus " + mod.Substring(3).Trim() : "LateJoin " + mod;
        }

        internal static bool HasMod(int actor)
        {
            // Set by a received greeting or reply, so a client that never sent one counts as
            // unmodded.
            return ModdedActors.Contains(actor);
        }

        /// <summary>Whether this actor's client announced itself as LateJoinPlus rather than
        /// another compatible late-join mod.</summary>
        internal static bool IsLateJoinPlus(int actor)
        {
            return Mods.TryGetValue(actor, out string mod) && mod.StartsWith("LJ+", StringComparison.Ordinal);
        }

        internal static string VersionOf(int actor)
        {
            return Versions.TryGetValue(actor, out string version) ? version : null;
        }

        internal static string MyVersion()
        {
            try
            {
                // Any failure reading the build version is treated as unknown.
                return BuildManager.instance != null ? BuildManager.instance.version.title : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Event code shared with every compatible late-join mod; changing it, or the tag, stops
        /// them recognising each other.
        /// </summary>
        private const byte Event = 173;
        private const string Tag = "RepoLateJoin";

        /// <summary>How long to wait for the host's reply before concluding it does not run
        /// this plugin. The clock is held while the message queue is paused.</summary>
        private const float ReplyTimeout = 15f;

        /// <summary>
        /// Zero means no reply is awaited; any other value is the time the wait started.
        /// </summary>
        private static float _greetedAt;

        internal static void Listen()
        {
            // Should be subscribed only once; a second subscription would handle every event
            // twice.
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        /// <summary>
        /// Greets the room once we are in it.
        /// </summary>
        internal static void Greet()
        {
            // Per-room sightings: names whoever is here now, not whoever was seen before.
            ModdedActors.Clear();
            // Versions and mods are per room too, for the same reason.
            Versions.Clear();
            Mods.Clear();
            _greetedAt = 0f;

            if (PhotonNetwork.IsMasterClient)
            {
                // The host hears each joiner greet and answers them directly.
                return;
            }
            // The greeting goes to everyone else, so other joiners learn of this client as well as
            // the host.
            if (Send(new RaiseEventOptions { Receivers = ReceiverGroup.Others }))
            {
                // The reply clock starts only when the send succeeded; a failed send leaves no
                // wait pending.
                _greetedAt = UnityEngine.Time.unscaledTime;
                Log.Debug("Asked the host whether it runs LateJoinPlus.");
            }
        }

        internal static void Tick()
        {
            // Nothing is awaited, either because no greeting was sent or the host already
            // answered.
            if (_greetedAt == 0f)
            {
                return;
            }
            // While the message queue is paused the clock is held too, otherwise a pause that
            // happens after the greeting would read as the host ignoring it.
            if (!PhotonNetwork.IsMessageQueueRunning)
            {
                _greetedAt = UnityEngine.Time.unscaledTime;
                return;
            }
            // Reply within 15 s of unpaused time, or the host is treated as not running this
            // plugin.
            if (UnityEngine.Time.unscaledTime - _greetedAt < ReplyTimeout)
            {
                return;
            }
            // Cleared before logging, so the notice is given only once per greeting.
            _greetedAt = 0f;
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                Log.Info("The host did not answer within " + ReplyTimeout +
                    " s: the host is not running LateJoinPlus, so joining mid-run relies on the host's own late-join mod or the game alone.");
            }
        }

        private static bool Send(RaiseEventOptions options)
        {
            try
            {
                // Payload order is tag, mod label, on/off, game version; OnEvent reads the same
                // positions.
                return PhotonNetwork.RaiseEvent(Event,
                    new object[] { Tag, "LJ+ " + Plugin.Version, ModConfig.On, MyVersion() ?? "" }, options, SendOptions.SendReliable);
            }
            catch (Exception ex)
            {
                Log.Debug("Could not send the late-join handshake: " + ex);
                return false;
            }
        }

        private static void OnEvent(EventData photonEvent)
        {
            // At least three entries are required; the game version in slot 3 is optional.
            if (photonEvent.Code != Event || !(photonEvent.CustomData is object[] data) ||
                data.Length < 3 || !(data[0] is string tag) || tag != Tag)
            {
                return;
            }
            string mod = data[1] as string ?? "?";
            // Mod labels longer than 16 characters are cut to 16, and versions to 24, to keep what
            // is stored and logged bounded.
            if (mod.Length > 16)
            {
                mod = mod.Substring(0, 16);
            }
            // Anything other than a true bool reads as off.
            bool enabled = data[2] is bool value && value;

            Room room = PhotonNetwork.CurrentRoom;
            var player = room != null ? room.GetPlayer(photonEvent.Sender) : null;
            // Events from senders no longer in the room are dropped.
            if (player == null)
            {
                return;
            }

            Mods[player.ActorNumber] = mod;
            if (data.Length >= 4 && data[3] is string version && version.Length > 0)
            {
                Versions[player.ActorNumber] = version.Length > 24 ? version.Substring(0, 24) : version;
                string mine = MyVersion();
                // Compared with the full version received, not the cut copy stored above.
                if (mine != null && version != mine)
                {
                    Log.Warn(JoinQueue.Name(player) + " is on game version " + Versions[player.ActorNumber] +
                        " (yours: " + mine + ").");
                }
            }

            if (PhotonNetwork.IsMasterClient)
            {
                // A joiner greeting: answer the first one from each joiner directly.
                if (ModdedActors.Add(player.ActorNumber))
                {
                    Log.Info(JoinQueue.Name(player) + " is running a compatible late-join mod (" + mod + ").");
                    Send(new RaiseEventOptions { TargetActors = new[] { player.ActorNumber } });
                    // Only players announcing this plugin are passed on to moderation.
                    if (mod.StartsWith("LJ+", StringComparison.Ordinal))
                    {
                        Moderation.Hub.OnModdedPlayer(player);
                    }
                }
                return;
            }

            // A greeting or the host's reply: either way that client runs a late-join mod.
            ModdedActors.Add(player.ActorNumber);
            // Only the host's reply ends the wait; greetings from other joiners leave the reply
            // clock running.
            if (player.IsMasterClient)
            {
                _greetedAt = 0f;
                Log.Info("The host is running a compatible late-join mod (" + mod + "), late join " +
                    (enabled ? "on: the host catches us up on the run in progress." : "off."));
            }
        }
    }
}
