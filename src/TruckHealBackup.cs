using System.Collections.Generic;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus
{
    // The truck heal, without the moment that has to be live.
    //
    // Anyone in the truck while it heals gets their health back, and being in the truck at
    // that moment is the whole rule. A player whose own game does not apply it gets nothing,
    // so the host heals them instead.
    internal static class TruckHealBackup
    {
        private const float WaitSeconds = 6f;

        private static object _level;
        private static float _next;
        private static readonly Dictionary<int, float> Since = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> Healed = new Dictionary<int, float>();

        private static readonly System.Reflection.FieldInfo HealerStateField = Reflect.Field(typeof(TruckHealer), "currentState");
        private static readonly FieldInfo FinalHealField = Reflect.Field(typeof(PlayerAvatar), "finalHeal");
        private static readonly FieldInfo DeadSetField = Reflect.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo DisabledField = Reflect.Field(typeof(PlayerAvatar), "isDisabled");
        private static readonly FieldInfo InTruckField = Reflect.Field(typeof(RoomVolumeCheck), "inTruck");

        // A player in the truck while it is healing, whose own heal does not follow: the host
        // heals them, once, WaitSeconds after they arrived.
        internal static void Tick()
        {
            try
            {
                // Runs at most every half second of unscaled time, so a paused or slowed timescale
                // does not stall it.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.5f;

                object level = SemiFunc.RunIsLevel() && RunManager.instance != null ? RunManager.instance.levelCurrent : null;
                // A new level or leaving one drops all timers and healed marks, so a player can be
                // healed once per level.
                if (level == null || level != _level) { _level = level; Since.Clear(); Healed.Clear(); }
                // Only the master client heals, and only while the config option exists and is on.
                if (level == null || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || ModConfig.TruckHealBackup == null || !ModConfig.TruckHealBackup.Value) return;

                TruckHealer healer = TruckHealer.instance;
                if (healer == null) return;
                object state = HealerStateField?.GetValue(healer);
                // A missing field or any state other than Heal stops here, so waiting times only
                // run during the heal phase.
                if (!(state is TruckHealer.State phase) || phase != TruckHealer.State.Heal) return;

                foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
                    Check(avatar);
            }
            catch (System.Exception e) { Log.Debug("Truck heal backup: " + e.Message); }
        }

        private static void Check(PlayerAvatar avatar)
        {
            // The host's own avatar is skipped; its own heal already applies locally.
            if (avatar == null || avatar.photonView == null || avatar.photonView.IsMine) return;
            int view = avatar.photonView.ViewID;

            // Already healed from here: when their own heal lands afterwards, log it once.
            if (Healed.TryGetValue(view, out float healedAt))
            {
                // healedAt is set to -1 once logged, so this message appears at most once per
                // player per level.
                if (Reflect.Get(FinalHealField, avatar, false) && healedAt > 0f)
                {
                    Healed[view] = -1f; // counted once
                    Log.Info("[Truck heal] " + Name(avatar) + "'s own truck heal arrived " + ((int)(Time.unscaledTime - healedAt)) + " s after the backup one (so they got both this time).");
                }
                return;
            }

            bool inTruck = avatar.RoomVolumeCheck != null && Reflect.Get(InTruckField, avatar.RoomVolumeCheck, false);
            bool healedOwn = Reflect.Get(FinalHealField, avatar, false); // their own client applied it
            bool down = Reflect.Get(DeadSetField, avatar, false) || Reflect.Get(DisabledField, avatar, false);

            // Leaving the truck, getting healed or going down resets the wait; it restarts from
            // the next tick they qualify.
            if (!Waiting(inTruck, healedOwn, down) || avatar.playerHealth == null)
            {
                Since.Remove(view);
                return;
            }

            // The first tick only records arrival; the heal comes at least WaitSeconds later, up
            // to about half a second more because of the tick rate.
            if (!Since.TryGetValue(view, out float arrived)) { Since[view] = Time.unscaledTime; return; }
            if (!Due(arrived, Time.unscaledTime)) return;

            // The amount falls as the moon level rises: 0 gives 50, 1 gives 35, 2 or more gives
            // 25.
            int moon = SemiFunc.MoonLevel();
            int amount = Amount(moon);
            avatar.playerHealth.HealOther(amount, true);
            // Marked as healed before any later tick, so the backup never heals the same player
            // twice in a level.
            Healed[view] = Time.unscaledTime;
            Since.Remove(view);
            Log.Info("[Truck heal] " + Name(avatar) + " stood in the truck " + (int)WaitSeconds
                + " s after its heal opened, but their game didn't heal them; healed them from here (+" + amount + ").");
        }

        internal static bool Waiting(bool inTruck, bool healedOwn, bool down) => inTruck && !healedOwn && !down;
        internal static bool Due(float since, float now) => now - since >= WaitSeconds;

        // TruckHealer: 50 / 35 / 25.
        internal static int Amount(int moon) => moon >= 2 ? 25 : moon == 1 ? 35 : 50;

        private static string Name(PlayerAvatar avatar)
        {
            // Falls back to the actor number when the owner is gone.
            return Guard.Guard.Trim(avatar.photonView.Owner?.NickName ?? "player " + avatar.photonView.OwnerActorNr);
        }
    }
}
