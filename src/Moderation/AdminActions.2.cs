using System.Reflection;
using Photon.Pun;
using UnityEngine;
using LateJoinPlus.Core;
using Reflect = LateJoinPlus.Core.Reflect;

namespace LateJoinPlus.Moderation
{
    /// <summary>
    /// What a Controls command DOES, kept here so the panel and a sentence
    /// never carry their own copy of the rules. They validate, perform and
    /// return the words to show - the caller decides how to deliver them.
    /// </summary>
    internal static class AdminActions
    {
        // ----- reading a player's state -----

        internal static bool IsDead(PlayerAvatar p)
        {
            // Reads the game's private deadSet flag; false is the fallback given to Reflect.Get.
            return Reflect.Get(DeadSet, p, false);
        }

        internal static int HealthOf(PlayerAvatar p)
        {
            // A missing player or health component reads as 0 health.
            return (p != null && p.playerHealth != null)
                ? Reflect.Get(Health, p.playerHealth, 0) : 0;
        }

        internal static int MaxHealthOf(PlayerAvatar p)
        {
            // Falls back to 100, never 0, when the player or health component is missing.
            return (p != null && p.playerHealth != null)
                ? Reflect.Get(MaxHealth, p.playerHealth, 100) : 100;
        }

        // ----- preconditions -----

        /// <summary>True once the level is up and the director is running.</summary>
        internal static bool InPlay(out string message)
        {
            message = null;
            // All three must hold: a director exists, it is in its Main state, and the current
            // level is not a menu level.
            if (GameDirector.instance == null
                || GameDirector.instance.currentState != GameDirector.gameState.Main
                || SemiFunc.MenuLevel())
                message = L.N("Not now: wait until the level has loaded.");
            return message == null;
        }

        // ----- the commands themselves -----

        internal static bool Heal(PlayerAvatar p, out string message)
        {
            string name = SemiFunc.PlayerGetName(p);
            if (IsDead(p))
            {
                message = L.NF("{0} is dead: revive them first.", name);
                return false;
            }
            // The max is read once and used both for the full-health test and as the heal amount.
            // Asking for the whole max covers any deficit, e.g. at 30 of 100 it asks for 100.
            int max = MaxHealthOf(p);
            if (HealthOf(p) >= max)
            {
                message = L.NF("{0} already has full health.", name);
                return false;
            }
            p.playerHealth.HealOther(max, true);
            message = L.NF("Healed {0}.", name);
            return true;
        }

        internal static bool Revive(PlayerAvatar p, out string message)
        {
            string name = SemiFunc.PlayerGetName(p);
            PlayerDeathHead head = Reflect.Get<PlayerDeathHead>(DeathHead, p, null);
            // Checked before the head, so a living player gets "isn't dead" rather than a message
            // about their head.
            if (!IsDead(p))
            {
                message = L.NF("{0} isn't dead.", name);
                return false;
            }
            // The head has to exist and have been triggered before it can be
            // revived from.
            if (head == null || !Reflect.Get(HeadTriggered, head, false))
            {
                message = L.NF("{0}'s head hasn't dropped yet; try again in a moment.", name);
                return false;
            }

            // The head counts as in an extraction point for the call, and the
            // flag is put back afterwards - kept only if they are still dead.
            bool extracted = Reflect.Get(HeadInExtraction, head, false);
            Reflect.Set(HeadInExtraction, head, true);
            // The try/finally puts the flag back even if Revive throws.
            try
            {
                head.Revive();
            }
            finally
            {
                // Was true and the revive worked: false. Was true and they're still dead: true.
                // Was false: stays false.
                Reflect.Set(HeadInExtraction, head, extracted && IsDead(p));
            }
            message = L.NF("Revived {0}.", name);
            return true;
        }

        internal static bool Kill(PlayerAvatar p, out string message)
        {
            string name = SemiFunc.PlayerGetName(p);
            if (IsDead(p))
            {
                message = L.NF("{0} is already dead.", name);
                return false;
            }
            p.PlayerDeath(-1);
            message = L.NF("{0} was killed.", name);
            return true;
        }

        internal static bool KnockOver(PlayerAvatar p, out string message)
        {
            string name = SemiFunc.PlayerGetName(p);
            PlayerTumble tumble = Reflect.Get<PlayerTumble>(TumbleOf, p, null);
            if (IsDead(p) || tumble == null)
            {
                message = L.NF("{0} can't be knocked over right now.", name);
                return false;
            }
            if (Reflect.Get(Tumbling, tumble, false))
            {
                message = L.NF("{0} is already on the floor.", name);
                return false;
            }
            // The No tumbling power would fight the knock-over.
            int gameId = AdminRun.GameIdOf(p);
            if ((AdminState.PowersOf(gameId) & 8) != 0)
            {
                message = L.NF("{0} has No tumbling on; switch it off first.", name);
                return false;
            }
            tumble.TumbleSet(true, false, false);
            message = L.NF("Knocked {0} over.", name);
            return true;
        }

        // ----- where they go -----

        /// <summary>Onto another player: next to them if they're walking, onto their head if they're dead.</summary>
        internal static bool MoveTo(PlayerAvatar who, PlayerAvatar to, out string message)
        {
            // Either side missing means there is no avatar to move, or none to move to.
            if (who == null || to == null)
            {
                message = L.N("You need to be in the level for that.");
                return false;
            }
            // Null for a dead player whose head hasn't been triggered yet.
            Transform head = Where(to);
            if (head == null)
            {
                message = L.N("Couldn't find where they are.");
                return false;
            }
            // Nudged up a little so they don't land inside the floor.
            if (!Move(who, head.position + Vector3.up * 0.2f, head.rotation))
            {
                message = L.N("Couldn't move them right now.");
                return false;
            }
            message = L.NF("Moved {0} to {1}.",
                SemiFunc.PlayerGetName(who), SemiFunc.PlayerGetName(to));
            return true;
        }

        /// <summary>Into the truck - the exact spot the game sends a late joiner to.</summary>
        internal static bool ToTruck(PlayerAvatar who, out string message)
        {
            TruckSafetySpawnPoint truck = TruckSafetySpawnPoint.instance;
            if (truck == null)
            {
                message = L.N("There's no truck in this level.");
                return false;
            }
            // The truck spot is used as it is, without the 0.2 nudge that MoveTo adds.
            if (!Move(who, truck.transform.position, truck.transform.rotation))
            {
                message = L.N("Couldn't move them right now.");
                return false;
            }
            message = L.NF("Sent {0} to the truck.", SemiFunc.PlayerGetName(who));
            return true;
        }

        // ----- the level -----

        /// <summary>
        /// The player holding the crown, by the actor of the person who owns
        /// them. The crown is a steam id in here, not an actor, so this maps
        /// one onto the other.
        /// </summary>
        internal static int CrownHolderActor()
        {
            // Any failure while reading the crowns falls through to 0, the same as nobody holding
            // it.
            try
            {
                var crowns = StatsManager.instance?.playerHasCrown;
                if (crowns == null) return 0;
                foreach (var c in crowns)
                {
                    // Entries with a count of 0 or less don't hold the crown. The first positive
                    // entry whose avatar is found and has a PhotonView wins.
                    if (c.Value <= 0) continue;
                    PlayerAvatar p = SemiFunc.PlayerAvatarGetFromSteamID(c.Key);
                    if (p != null && p.photonView != null) return p.photonView.OwnerActorNr;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Gives the crown to a player and puts the wreath on their head.
        /// The dictionary is emptied first so this player is the only one
        /// holding it.
        /// </summary>
        internal static bool Crown(PlayerAvatar p, out string message)
        {
            string steam = Reflect.Get<string>(SteamIdOf, p, null);
            // Every check comes before the dictionary is touched, so a refusal leaves the current
            // holder as they were.
            if (string.IsNullOrEmpty(steam) || StatsManager.instance == null
                || SessionManager.instance == null)
            {
                message = L.N("The crown can't be given right now.");
                return false;
            }
            StatsManager.instance.playerHasCrown.Clear();
            StatsManager.instance.playerHasCrown[steam] = 1;
            SessionManager.instance.CrownPlayer();
            message = L.NF("{0} has the crown.", SemiFunc.PlayerGetName(p));
            return true;
        }

        /// <summary>Where somebody is: their feet alive, their head dead.</summary>
        private static Transform Where(PlayerAvatar p)
        {
            // A living player is found by their own transform. A dead one is found only once their
            // head has been triggered; otherwise this returns null.
            if (!IsDead(p)) return p.transform;
            PlayerDeathHead head = Reflect.Get<PlayerDeathHead>(DeathHead, p, null);
            return head != null && Reflect.Get(HeadTriggered, head, false) ? head.transform : null;
        }

        /// <summary>
        /// Puts somebody at a spot: a dead player's head is teleported, a
        /// living player goes through their own SpawnRPC on every machine.
        /// </summary>
        private static bool Move(PlayerAvatar who, Vector3 position, Quaternion rotation)
        {
            // Returns false, and moves nothing, when a dead player has no head grab object or a
            // living one has no PhotonView.
            if (IsDead(who))
            {
                PlayerDeathHead head = Reflect.Get<PlayerDeathHead>(DeathHead, who, null);
                PhysGrabObject grab = head != null ? Reflect.Get<PhysGrabObject>(HeadGrab, head, null) : null;
                if (grab == null) return false;
                grab.Teleport(position, rotation);
                return true;
            }
            if (who.photonView == null)
            {
                return false;
            }
            // RpcTarget.All runs it on this machine too. True means the call was sent, not that it
            // has arrived.
            who.photonView.RPC("SpawnRPC", RpcTarget.All, position, rotation, false);
            return true;
        }

        /// <summary>
        /// Resolved once for the class. Each string must match the game's field name exactly.
        /// </summary>
        private static readonly FieldInfo DeadSet = Reflect.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo DeathHead = Reflect.Field(typeof(PlayerAvatar), "playerDeathHead");
        private static readonly FieldInfo TumbleOf = Reflect.Field(typeof(PlayerAvatar), "tumble");
        private static readonly FieldInfo SteamIdOf = Reflect.Field(typeof(PlayerAvatar), "steamID");
        private static readonly FieldInfo HeadTriggered = Reflect.Field(typeof(PlayerDeathHead), "triggered");
        private static readonly FieldInfo HeadInExtraction = Reflect.Field(typeof(PlayerDeathHead), "inExtractionPoint");
        private static readonly FieldInfo HeadGrab = Reflect.Field(typeof(PlayerDeathHead), "physGrabObject");
        private static readonly FieldInfo Health = Reflect.Field(typeof(PlayerHealth), "health");
        private static readonly FieldInfo MaxHealth = Reflect.Field(typeof(PlayerHealth), "maxHealth");
        private static readonly FieldInfo Tumbling = Reflect.Field(typeof(PlayerTumble), "isTumbling");
    }
}
