using System;
using System.Reflection;
using LateJoinPlus.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus.Join
{
    /// <summary>
    /// Decides where a late joiner appears, on the host.
    ///
    /// The game's own spawn point for a new player sits at the truck. A mid-run joiner is
    /// instead placed next to an existing player, on ground that holds up:
    ///   1. the line from the anchor to the spot must be clear of walls;
    ///   2. a floor under the spot that faces up and lies about at the anchor's height;
    ///   3. no death pit under the spot;
    ///   4. solid floor all around the spot, with no death pit under any of it;
    ///   5. room for a player capsule, leaving out the joiner's own avatar;
    ///   6. the spot must lie in a room volume, and not in an extraction room.
    ///
    /// If nothing checks out the caller keeps the game's own spawn point.
    /// </summary>
    internal static class JoinSpawn
    {
        /// <summary>
        /// Highest a candidate's floor may sit above or below the origin, and the height the
        /// downward probe starts from; the probe reaches 2.4 m, twice this, so it covers the same
        /// band below the spot.
        /// </summary>
        private const float MaxStep = 1.2f;

        // Offsets out from the anchor, tried in this order; every radius is tried at
        // every angle before the next one.
        private static readonly float[] Rings = { 1.5f, 2.5f, 1.0f, 3.5f };
        /// <summary>
        /// Twelve headings 30 degrees apart cover the full circle: i = 11 gives ((11 + 1) / 2) * 30
        /// * -1 = -180.
        /// </summary>
        private const int Directions = 12;

        /// <summary>
        /// Read by reflection; when a field cannot be read, the defaults passed in Alive make the
        /// player count as not spawned, not dead and not disabled.
        /// </summary>
        private static readonly FieldInfo SpawnedField =
            Reflect.Field(typeof(PlayerAvatar), "spawned");
        private static readonly FieldInfo DeadSetField =
            Reflect.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo DisabledField =
            Reflect.Field(typeof(PlayerAvatar), "isDisabled");

        /// <summary>
        /// Moves (position, rotation) — the pair the game would have taken from a spawn
        /// point — to a safe spot next to an existing player, if there is one. Left as it
        /// is (the game's own spawn point) whenever there is no safe spot to be found.
        /// </summary>
        internal static void Choose(PlayerAvatar joiner, ref Vector3 position, ref Quaternion rotation)
        {
            try
            {
                // Only the host places joiners, and only once the level geometry exists for the
                // raycasts to hit.
                if (!PhotonNetwork.IsMasterClient || LevelGenerator.Instance == null
                    || !LevelGenerator.Instance.Generated) return;

                // With any other setting there is no anchor, and candidates fan out from the
                // game's own spawn point instead.
                PlayerAvatar anchor = ModConfig.JoinSpawn.Value == ModConfig.SpawnLocation.Host
                    ? Anchor(joiner) : null;

                // Where the candidates come out around, and which way is "out": the
                // anchor's own position and facing, or with no anchor, the game's own
                // spawn point.
                Vector3 origin = position;
                Vector3 forward = rotation * Vector3.forward;
                bool tryOrigin = true;
                if (anchor != null)
                {
                    Transform t = anchor.playerTransform != null ? anchor.playerTransform
                        : anchor.transform;
                    origin = t.position;
                    forward = t.forward;
                    // The anchor's own spot is skipped, since the capsule check would only find
                    // the anchor standing there.
                    tryOrigin = false;   // standing exactly on someone else's spot: no
                }
                // Flattened so candidates go out level; a facing straight up or down leaves almost
                // nothing, so plain world forward is used.
                forward.y = 0f;
                forward = forward.sqrMagnitude < 0.001f ? Vector3.forward : forward.normalized;

                // The capsule check leaves out colliders under this transform; the parent is used
                // when there is one, so the whole avatar rig is left out, not just the child the
                // component sits on.
                Transform self = joiner == null ? null
                    : joiner.transform.parent != null ? joiner.transform.parent : joiner.transform;

                if (FindSafe(origin, forward, tryOrigin, self, out Vector3 spot))
                {
                    // The spot is to one side of the player; turn to face them instead,
                    // so the joiner is watching whoever they appeared next to.
                    Vector3 toward = origin - spot;
                    toward.y = 0f;
                    position = spot;
                    // A spot at the origin itself gives no direction to face, so the rotation it
                    // came with is kept.
                    rotation = toward.sqrMagnitude > 0.01f
                        ? Quaternion.LookRotation(toward.normalized) : rotation;

                    Log.Debug("Late joiner placed at a safe spot "
                        + (anchor != null ? "next to " + anchor.name : "by the truck")
                        + " (" + Vector3.Distance(origin, spot).ToString("0.0") + " m away).");
                }
                else
                {
                    Log.Debug("No safe spot near "
                        + (anchor != null ? anchor.name : "the truck spawn point")
                        + "; using the level's spawn point.");
                }
            }
            catch (Exception e)
            {
                // Any failure leaves position and rotation as they came in, so the game's own
                // spawn point is still used.
                Log.Debug("Could not pick a safe spawn: " + e);
            }
        }

        /// <summary>
        /// First candidate that holds up all around: the origin itself when asked, then
        /// rings of offsets out and round. Every radius is tried at every angle before
        /// the next radius.
        /// </summary>
        private static bool FindSafe(Vector3 origin, Vector3 forward, bool tryOrigin,
            Transform self, out Vector3 spot)
        {
            spot = origin;
            // On failure IsSafe still sets spot, but the ring loop overwrites it or returns false,
            // so a failed value is never used.
            if (tryOrigin && IsSafe(origin, origin, self, out spot)) return true;

            foreach (float radius in Rings)
                for (int i = 0; i < Directions; i++)
                {
                    // 0, +30, -30, +60, -60, ... degrees either side of straight ahead.
                    float angle = ((i + 1) / 2) * 30f * (i % 2 == 0 ? 1f : -1f);
                    Vector3 candidate = origin + Quaternion.Euler(0f, angle, 0f)
                        * forward * radius;
                    if (IsSafe(origin, candidate, self, out spot)) return true;
                }
            return false;
        }

        /// <summary>True if `candidate` has reachable floor with room to stand on it, no
        /// sheer drop anywhere near, and no death pit under it — and returns that ground
        /// point. NavMesh-free — the checks are all cheap raycasts.</summary>
        private static bool IsSafe(Vector3 origin, Vector3 candidate, Transform self,
            out Vector3 ground)
        {
            ground = candidate;

            const float maxStep = MaxStep;
            // The floor probes only see the Default layer; hinged and static grab objects count as
            // walls in step 1 but not as floor here.
            int level = LayerMask.GetMask("Default");   // the level geometry
            // Death pits are trigger colliders, so they need their own mask and
            // QueryTriggerInteraction.Collide.
            int triggers = LayerMask.GetMask("Triggers");   // death pits
            Vector3 lift = Vector3.up;

            // 1. the way from the origin to the spot must be clear of walls, so a spot
            //    on the far side of one is never chosen.
            if (candidate != origin)
            {
                // Starts and ends 1 m up, so a small bump in the floor does not block the line.
                int walkable = LayerMask.GetMask("Default", "PhysGrabObjectHinge",
                    "StaticGrabObject");
                if (Physics.Linecast(origin + lift, candidate + lift, walkable,
                    QueryTriggerInteraction.Ignore))
                    return false;
            }

            // 2. a floor under the spot that faces up, at about the origin's height.
            Vector3 above = candidate + lift * maxStep;
            if (!Physics.Raycast(above, Vector3.down, out RaycastHit hit, 2.4f,
                    level, QueryTriggerInteraction.Ignore))
                return false;
            // A normal with y below 0.75 is steeper than about 41 degrees from flat.
            if (hit.normal.y < 0.75f
                || Mathf.Abs(hit.point.y - origin.y) > maxStep)
                return false;
            // Lifted 5 cm so the joiner does not start inside the floor they land on.
            ground = hit.point + lift * 0.05f;

            // 3. a death pit under this point.
            if (DeathPitBelow(ground + lift, hit.distance + 1f, triggers))
                return false;

            // 4. no cliff next to it: the floor around the point must be solid too,
            //    and no death pit under it either.
            foreach (float yaw in new float[] { 0f, 60f, 120f, 180f, 240f, 300f })
            {
                // Six points 0.8 m out, raised 1 m; each has to find floor within 3.5 m, so any
                // drop more than about 2.5 m below the spot fails it.
                Vector3 sample = ground + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 0.8f
                    + lift;
                if (!Physics.Raycast(sample, Vector3.down, 3.5f, level,
                        QueryTriggerInteraction.Ignore))
                    return false;
                if (DeathPitBelow(sample, 3.5f, triggers))
                    return false;
            }

            // 5. room to stand in.
            if (!HasRoom(ground, self))
                return false;

            // 6. the spot must lie in a room volume, and never in an extraction room.
            bool inside = false;
            // Several overlapping volumes can be hit; one extraction room among them rejects the
            // spot even when another volume is a plain room.
            foreach (Collider c in Physics.OverlapSphere(ground + lift, 0.3f,
                LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide))
            {
                RoomVolume room = c.GetComponentInParent<RoomVolume>();
                if (room == null) continue;
                if (room.Extraction)
                    return false;
                inside = true;
            }
            return inside;
        }

        /// <summary>True when `from` has a death pit straight down, within `distance`.</summary>
        private static bool DeathPitBelow(Vector3 from, float distance, int triggers)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, distance, triggers,
                QueryTriggerInteraction.Collide))
            {
                // A trigger with no HurtCollider in its parents, or one without deathPit, does not
                // count as a pit.
                HurtCollider hurt = hit.collider.GetComponentInParent<HurtCollider>();
                if (hurt != null && hurt.deathPit)
                    return true;
            }
            return false;
        }

        /// <summary>True if a player capsule standing with its feet at `ground` would fit
        /// there. `self` is the joiner's own avatar, whose colliders are left out.</summary>
        private static bool HasRoom(Vector3 ground, Transform self)
        {
            float radius = 0.4f;
            float height = 1.8f;
            // Starts from the game's own should-hit mask, before any player-collision layers are
            // added.
            int mask = (int)SemiFunc.LayerMaskGetShouldHits();

            // Level geometry folds in the player-collision layers the game uses for
            // its own bodies.
            PlayerCollisionStand stand = PlayerCollisionStand.instance;
            if (stand != null)
            {
                CapsuleCollider cap = stand.GetComponent<CapsuleCollider>();
                if (cap != null)
                {
                    // Sized from the game's standing collider when it exists, so the check matches
                    // the body that will stand there; otherwise 0.4 m by 1.8 m.
                    radius = cap.radius;
                    height = cap.height;
                    mask |= (int)stand.LayerMask;
                }
            }

            // A little margin around the player's own capsule.
            radius += 0.1f;
            // The lower sphere sits a little above the feet so the floor itself does not count as
            // blocking. With radius 0.5 after the margin and height 1.8, the centres are at 0.6 m
            // and 1.3 m.
            Vector3 bottom = ground + Vector3.up * (radius + 0.1f);
            Vector3 top = ground + Vector3.up * Mathf.Max(height - radius, radius + 0.1f);

            // Triggers are ignored.
            foreach (Collider hit in Physics.OverlapCapsule(bottom, top, radius, mask,
                QueryTriggerInteraction.Ignore))
                if (self == null || !hit.transform.IsChildOf(self))
                    return false;
            return true;
        }

        /// <summary>The player new joiners appear next to: the host's own avatar first,
        /// then any alive player in the run. Null when there is nobody left in the level.</summary>
        private static PlayerAvatar Anchor(PlayerAvatar joiner)
        {
            // The host's own avatar is only used while it is alive and is not the joiner itself.
            if (Alive(PlayerAvatar.instance) && PlayerAvatar.instance != joiner)
                return PlayerAvatar.instance;

            if (GameDirector.instance == null) return null;
            foreach (PlayerAvatar pa in GameDirector.instance.PlayerList)
                if (pa != joiner && Alive(pa)) return pa;
            return null;
        }

        /// <summary>A standing player: spawned, not in a death state, not switched off.</summary>
        private static bool Alive(PlayerAvatar avatar)
        {
            return avatar != null
                && Reflect.Get(SpawnedField, avatar, false)
                && !Reflect.Get(DeadSetField, avatar, false)
                && !Reflect.Get(DisabledField, avatar, false);
        }
    }
}
