/*
 * Host-side moderation actions on a PlayerAvatar: heal, revive, kill, knock over, teleport, send
 * to the truck and hand over the crown, plus read-outs of death and health. Each action checks its
 * preconditions first. If a check fails it returns false with a ready-made message. Otherwise it
 * makes the change and returns true with a confirmation, so callers only need to show message.
 * Death, head and tumble state come from FieldInfo handles looked up once. MoveTo and ToTruck
 * share Where and Move, which choose the body or the dropped head depending on IsDead.
 */
using System.Collections.Generic;
using System.Reflection;
using LateJoinPlus.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus.Moderation;

// The host's one-click fixes for a player, and where they actually are. The state these need lives
// in the game's private fields, so it is read and written through reflection. A living player is
// moved through their own photonView's SpawnRPC rather than by setting the transform.
internal static class AdminActions {
    /// <summary>
    /// These handles are resolved once, when the class is first used. Every read and write below
    /// goes through them, so one renamed game field affects every action that uses it.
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

    /// <summary>
    /// Most actions branch on this first. False is passed as the default value for the read.
    /// </summary>
    internal static bool IsDead(PlayerAvatar p) => Reflect.Get(DeadSet, p, false);
    /// <summary>
    /// Both helpers are null-safe. A missing avatar or PlayerHealth yields 0 health and a max of
    /// 100, so a display of the pair reads 0/100 instead of throwing.
    /// </summary>
    internal static int HealthOf(PlayerAvatar p) => p?.playerHealth != null ? Reflect.Get(Health, p.playerHealth, 0) : 0;
    internal static int MaxHealthOf(PlayerAvatar p) => p?.playerHealth != null ? Reflect.Get(MaxHealth, p.playerHealth, 100) : 100;

    /// <summary>True once a level is loaded and running; otherwise message says to wait.</summary>
    internal static bool InPlay(out string message) {
        // Message starts null and is filled only when the check fails, so the return value is just
        // whether it stayed null.
        message = null;
        // Any one of these blocks actions: no GameDirector yet, any state other than Main, or a
        // menu level.
        if (GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main || SemiFunc.MenuLevel()) {
            message = L.N("Not now: wait until the level has loaded.");
        }
        return message == null;
    }

    /// <summary>A full heal; fails on the dead.</summary>
    internal static bool Heal(PlayerAvatar p, out string message) {
        string who = SemiFunc.PlayerGetName(p);
        if (IsDead(p)) {
            message = L.NF("{0} is dead: revive them first.", who);
            return false;
        }
        p.playerHealth.HealOther(99999, true);
        message = L.NF("Healed {0}.", who);
        return true;
    }

    /// <summary>Stands a dead player back up, but only once their head has actually dropped.</summary>
    internal static bool Revive(PlayerAvatar p, out string message) {
        string who = SemiFunc.PlayerGetName(p);
        // The head is read before the dead check but used only after it, so a living player still
        // gets the isn't-dead message.
        PlayerDeathHead head = Reflect.Get<PlayerDeathHead>(DeathHead, p, null);
        if (!IsDead(p)) {
            message = L.NF("{0} isn't dead.", who);
            return false;
        }
        // The revive waits until triggered is set on the head. Until then this is reported as a
        // retry, not as a hard failure.
        if (head == null || !Reflect.Get(HeadTriggered, head, false)) {
            message = L.NF("{0}'s head hasn't dropped yet; try again in a moment.", who);
            return false;
        }
        // The head is marked as in the extraction point while reviving; the old mark is put back
        // only if the player is still dead afterwards.
        bool wasIn = Reflect.Get(HeadInExtraction, head, false);
        Reflect.Set(HeadInExtraction, head, true);
        // The finally runs even if head.Revive throws, so the forced true never outlives this
        // call. For example, with wasIn false and the player still dead, the flag goes back to
        // false. With the player alive afterwards, it is false regardless of wasIn.
        try { head.Revive(); }
        finally { Reflect.Set(HeadInExtraction, head, IsDead(p) && wasIn); }
        message = L.NF("Revived {0}.", who);
        return true;
    }

    /// <summary>
    /// The kill goes through the game's own PlayerDeath. A player who is already dead is refused
    /// with a message, and the death is not repeated.
    /// </summary>
    internal static bool Kill(PlayerAvatar p, out string message) {
        string who = SemiFunc.PlayerGetName(p);
        if (IsDead(p)) {
            message = L.NF("{0} is already dead.", who);
            return false;
        }
        p.PlayerDeath(-1);
        message = L.NF("{0} was killed.", who);
        return true;
    }

    /// <summary>Drops them on the floor; their "No tumbling" power has to be off for it to happen.</summary>
    internal static bool KnockOver(PlayerAvatar p, out string message) {
        string who = SemiFunc.PlayerGetName(p);
        PlayerTumble tumble = Reflect.Get<PlayerTumble>(TumbleOf, p, null);
        // A missing tumble component and a dead player share one message.
        if (IsDead(p) || tumble == null) {
            message = L.NF("{0} can't be knocked over right now.", who);
            return false;
        }
        if (Reflect.Get(Tumbling, tumble, false)) {
            message = L.NF("{0} is already on the floor.", who);
            return false;
        }
        // The powers are a bit mask keyed by the game id from AdminRun. If the NoTumble bit is
        // set, the knock-down is refused, even when other bits are set alongside it.
        if ((AdminState.PowersOf(AdminRun.GameIdOf(p)) & AdminState.NoTumble) != 0) {
            message = L.NF("{0} has No tumbling on; switch it off first.", who);
            return false;
        }
        tumble.TumbleSet(true, false, false);
        message = L.NF("Knocked {0} over.", who);
        return true;
    }

    /// <summary>
    /// Where picks the destination from the target's body or dropped head. Move then picks between
    /// an RPC and a physics teleport, depending on whether the moved player is dead. A null avatar
    /// on either side is reported as the caller not being in the level.
    /// </summary>
    internal static bool MoveTo(PlayerAvatar who, PlayerAvatar to, out string message) {
        if (who == null || to == null) {
            message = L.N("You need to be in the level for that.");
            return false;
        }
        Transform at = Where(to);
        if (at == null) {
            message = L.N("Couldn't find where they are.");
            return false;
        }
        // Only the height is offset: a destination at y = 3.0 puts them at y = 3.2, with the
        // destination's rotation kept.
        if (!Move(who, at.position + Vector3.up * 0.2f, at.rotation)) {
            message = L.N("Couldn't move them right now.");
            return false;
        }
        message = L.NF("Moved {0} to {1}.", SemiFunc.PlayerGetName(who), SemiFunc.PlayerGetName(to));
        return true;
    }

    internal static bool ToTruck(PlayerAvatar who, out string message) {
        // A null instance is the no-truck case. Unlike MoveTo, the spawn point's position is used
        // as-is, with no upward offset.
        TruckSafetySpawnPoint truck = TruckSafetySpawnPoint.instance;
        if (truck == null) {
            message = L.N("There's no truck in this level.");
            return false;
        }
        if (!Move(who, truck.transform.position, truck.transform.rotation)) {
            message = L.N("Couldn't move them right now.");
            return false;
        }
        message = L.NF("Sent {0} to the truck.", SemiFunc.PlayerGetName(who));
        return true;
    }

    /// <summary>The actor number of whoever holds the crown, or 0 when nobody does.</summary>
    internal static int CrownHolderActor() {
        // Scans the crown table for the first entry with a positive count whose Steam id resolves
        // to an avatar that has a photonView. Entries for players who aren't present are skipped.
        // Any exception during the scan is swallowed and reported as 0, the same as having no
        // holder.
        try {
            Dictionary<string, int> crowns = StatsManager.instance?.playerHasCrown;
            if (crowns == null) return 0;
            foreach (KeyValuePair<string, int> entry in crowns) {
                if (entry.Value > 0) {
                    PlayerAvatar holder = SemiFunc.PlayerAvatarGetFromSteamID(entry.Key);
                    if (holder != null && holder.photonView != null) return holder.photonView.OwnerActorNr;
                }
            }
        }
        catch { }
        return 0;
    }

    /// <summary>Gives the crown to this player alone.</summary>
    internal static bool Crown(PlayerAvatar p, out string message) {
        // The crown table is keyed by Steam id, so a missing id, or a missing StatsManager or
        // SessionManager, all refuse the action.
        string steamId = Reflect.Get<string>(SteamIdOf, p, null);
        if (string.IsNullOrEmpty(steamId) || StatsManager.instance == null || SessionManager.instance == null) {
            message = L.N("The crown can't be given right now.");
            return false;
        }
        // Clearing first guarantees a single holder: with {A:1, B:1} before, the table ends as
        // just {this player:1}, which CrownHolderActor then finds. CrownPlayer is called only
        // after the table holds that one entry.
        StatsManager.instance.playerHasCrown.Clear();
        StatsManager.instance.playerHasCrown[steamId] = 1;
        SessionManager.instance.CrownPlayer();
        message = L.NF("{0} has the crown.", SemiFunc.PlayerGetName(p));
        return true;
    }

    /// <summary>Their body while alive, their head once it has dropped, else null.</summary>
    private static Transform Where(PlayerAvatar p) {
        // While the head hasn't dropped, this returns null, so MoveTo refuses to send anyone to a
        // dead player in that window.
        if (!IsDead(p)) return p.transform;
        PlayerDeathHead head = Reflect.Get<PlayerDeathHead>(DeathHead, p, null);
        return head != null && Reflect.Get(HeadTriggered, head, false) ? head.transform : null;
    }

    /// <summary>Living players move through their own photonView; the dead through their head's
    /// physics object.</summary>
    private static bool Move(PlayerAvatar who, Vector3 position, Quaternion rotation) {
        // The dead are moved by teleporting their head's PhysGrabObject. A missing head or grab
        // object returns false, so the caller can report it.
        if (IsDead(who)) {
            PlayerDeathHead head = Reflect.Get<PlayerDeathHead>(DeathHead, who, null);
            PhysGrabObject obj = head != null ? Reflect.Get<PhysGrabObject>(HeadGrab, head, null) : null;
            if (obj == null) return false;
            obj.Teleport(position, rotation);
            return true;
        }
        if (who.photonView == null) return false;
        // The RPC is sent to RpcTarget.All with the position, the rotation and false, so every
        // client runs SpawnRPC on this player's view.
        who.photonView.RPC("SpawnRPC", RpcTarget.All, position, rotation, false);
        return true;
    }
}
