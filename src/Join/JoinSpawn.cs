/*
 * Picks where a late joiner appears, on the host once the level is generated. The search centres
 * on another living player when the config asks for the host's position, otherwise on the spawn
 * point passed in. It tries rings of candidate spots around that centre, and each spot must pass
 * IsSafe: clear line from the centre, flat floor at about the same height, no death pit under or
 * around it, room for a player capsule, and inside a level room that is not an extraction room.
 * Position and rotation change only when a spot passes; otherwise the values passed in stand.
 */
using System.Reflection;
using LateJoinPlus.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus.Join
{
    internal static class JoinSpawn
    {
        const float MaxStep = 1.2f;
        const float MaxDrop = 2.5f;
        const int Directions = 12;
        /// <summary>
        /// Rings are tried in this order, not sorted by distance. With 12 directions each, that is
        /// up to 48 candidates, plus the origin itself when it is allowed.
        /// </summary>
        static readonly float[] Rings = { 1.5f, 2.5f, 1f, 3.5f };
        static readonly FieldInfo SpawnedField = Reflect.Field(typeof(PlayerAvatar), "spawned");
        static readonly FieldInfo DeadSetField = Reflect.Field(typeof(PlayerAvatar), "deadSet");
        static readonly FieldInfo DisabledField = Reflect.Field(typeof(PlayerAvatar), "isDisabled");

        /// <summary>
        /// Runs only on the master client with a generated level. An exception is logged and leaves
        /// both ref values as they came in.
        /// </summary>
        internal static void Choose(PlayerAvatar joiner, ref Vector3 position, ref Quaternion rotation)
        {
            try
            {
                if (PhotonNetwork.IsMasterClient && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)
                {
                    PlayerAvatar anchor = ModConfig.JoinSpawn.Value == ModConfig.SpawnLocation.Host ? Anchor(joiner) : null;
                    Vector3 origin = position;
                    Vector3 forward = rotation * Vector3.forward;
                    // The spot itself is only tried for the spawn point. With an anchor, the
                    // centre is where that player stands, so the search starts on the ring.
                    bool tryOrigin = true;
                    if (anchor != null)
                    {
                        Transform at = anchor.playerTransform != null ? anchor.playerTransform : anchor.transform;
                        origin = at.position;
                        forward = at.forward;
                        tryOrigin = false;
                    }
                    forward.y = 0f;
                    // Facing is flattened to the ground plane. If it pointed almost straight up or
                    // down, little is left after flattening, so world forward is used instead.
                    forward = forward.sqrMagnitude < 0.001f ? Vector3.forward : forward.normalized;
                    // The joiner's root transform, so HasRoom ignores the joiner's own colliders.
                    Transform self = joiner != null ? (joiner.transform.parent != null ? joiner.transform.parent : joiner.transform) : null;
                    Vector3 spot;
                    if (FindSafe(origin, forward, tryOrigin, self, out spot))
                    {
                        Vector3 look = origin - spot;
                        look.y = 0f;
                        position = spot;
                        // The joiner turns to face the centre. When the spot is the centre itself,
                        // the direction is near zero, so the old rotation is kept.
                        rotation = look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look.normalized) : rotation;
                        Log.Debug($"Late joiner placed at a safe spot {(anchor != null ? "next to " + anchor.name : "by the truck")} ({Vector3.Distance(origin, spot):0.0} m away).");
                    }
                    else
                    {
                        Log.Debug($"No safe spot near {(anchor != null ? anchor.name : "the truck spawn point")}; using the level's spawn point.");
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.Debug("Could not pick a safe spawn: " + e);
            }
        }

        static bool FindSafe(Vector3 origin, Vector3 forward, bool tryOrigin, Transform self, out Vector3 spot)
        {
            spot = origin;
            if (tryOrigin && IsSafe(origin, origin, self, out spot)) return true;
            foreach (float distance in Rings)
            {
                for (int i = 0; i < Directions; i++)
                {
                    // This fans out from straight ahead, alternating sides. For i = 0, 1, 2, 3 the
                    // angles are 0°, -30°, 30°, -60°, and i = 10 and 11 give 180° and -180°.
                    float angle = ((i + 1) / 2) * 30f * (i % 2 == 0 ? 1f : -1f);
                    Vector3 candidate = origin + Quaternion.Euler(0f, angle, 0f) * forward * distance;
                    if (IsSafe(origin, candidate, self, out spot)) return true;
                }
            }
            return false;
        }

        static bool IsSafe(Vector3 origin, Vector3 candidate, Transform self, out Vector3 ground)
        {
            ground = candidate;
            int solid = LayerMask.GetMask("Default");
            int triggers = LayerMask.GetMask("Triggers");
            Vector3 up = Vector3.up;
            if (candidate != origin)
            {
                int blockers = LayerMask.GetMask("Default", "PhysGrabObjectHinge", "StaticGrabObject");
                // The line runs 1 m above the floor, so a wall, hinge or static grab object
                // between the centre and the candidate rules the candidate out.
                if (Physics.Linecast(origin + up, candidate + up, blockers, QueryTriggerInteraction.Ignore)) return false;
            }
            RaycastHit floor = default;
            // The ray starts 1.2 m above the candidate and reaches 2.4 m down, so floor is only
            // found within 1.2 m either way.
            if (!Physics.Raycast(candidate + up * MaxStep, Vector3.down, out floor, 2.4f, solid, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // Slopes whose normal has y below 0.75 are rejected, as are floors more than 1.2 m
            // above or below the centre.
            if (floor.normal.y < 0.75f || Mathf.Abs(floor.point.y - origin.y) > MaxStep) return false;
            ground = floor.point + up * 0.05f;
            if (DeathPitBelow(ground + up, floor.distance + 1f, triggers)) return false;
            for (int i = 0; i < 6; i++)
            {
                // Six points 0.8 m out at 60° steps, each cast from 1 m up. Every one needs floor
                // within 3.5 m and no death pit, which keeps the spot away from ledges.
                Vector3 edge = ground + Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward * 0.8f + up;
                if (!Physics.Raycast(edge, Vector3.down, 3.5f, solid, QueryTriggerInteraction.Ignore))
                {
                    return false;
                }
                if (DeathPitBelow(edge, 3.5f, triggers)) return false;
            }
            if (!HasRoom(ground, self)) return false;
            bool standsInsideALevelRoom = false;
            // At least one room volume must overlap; touching any extraction room rejects the spot
            // outright.
            foreach (Collider c in Physics.OverlapSphere(ground + up, 0.3f, LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide))
            {
                RoomVolume room = c.GetComponentInParent<RoomVolume>();
                if (room == null) continue;
                if (room.Extraction) return false;
                standsInsideALevelRoom = true;
            }
            return standsInsideALevelRoom;
        }

        static bool DeathPitBelow(Vector3 from, float distance, int triggers)
        {
            // Hurt colliders sit on the trigger layer, so all hits, triggers included, are
            // checked.
            foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, distance, triggers, QueryTriggerInteraction.Collide))
            {
                HurtCollider hurt = hit.collider.GetComponentInParent<HurtCollider>();
                if (hurt != null && hurt.deathPit) return true;
            }
            return false;
        }

        static bool HasRoom(Vector3 ground, Transform self)
        {
            float radius = 0.4f, height = 1.8f;
            // Uses the real stand capsule size when there is one, else 0.4 m by 1.8 m. With radius
            // 0.4, padding makes it 0.5, the bottom sits at 0.6 m and the top at 1.3 m.
            int mask = (int)SemiFunc.LayerMaskGetShouldHits();
            PlayerCollisionStand stand = PlayerCollisionStand.instance;
            CapsuleCollider capsule = stand != null ? stand.GetComponent<CapsuleCollider>() : null;
            if (capsule != null)
            {
                radius = capsule.radius;
                height = capsule.height;
                mask |= (int)stand.LayerMask;
            }
            radius += 0.1f;
            Vector3 bottom = ground + Vector3.up * (radius + 0.1f);
            Vector3 top = ground + Vector3.up * Mathf.Max(height - radius, radius + 0.1f);
            foreach (Collider c in Physics.OverlapCapsule(bottom, top, radius, mask, QueryTriggerInteraction.Ignore))
            {
                if (self == null || !c.transform.IsChildOf(self)) return false;
            }
            return true;
        }

        /// <summary>
        /// The local avatar, which is the host's, comes first. Otherwise the first living avatar
        /// other than the joiner in the player list is used.
        /// </summary>
        static PlayerAvatar Anchor(PlayerAvatar joiner)
        {
            if (Alive(PlayerAvatar.instance) && PlayerAvatar.instance != joiner) return PlayerAvatar.instance;
            if (GameDirector.instance == null) return null;
            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            {
                if (avatar != joiner && Alive(avatar)) return avatar;
            }
            return null;
        }

        static bool Alive(PlayerAvatar avatar)
        {
            // Spawned, not dead and not disabled, read through reflection with false as the
            // fallback value.
            return avatar != null
                && Reflect.Get<bool>(SpawnedField, avatar, false)
                && !Reflect.Get<bool>(DeadSetField, avatar, false)
                && !Reflect.Get<bool>(DisabledField, avatar, false);
        }
    }
}
