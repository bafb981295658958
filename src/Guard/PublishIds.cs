/*
 * Harmony prefixes on the three LoadBalancingClient operations that can create a room set
 * RoomOptions.PublishUserId. They do so when this switch or the moderation hub is enabled, so
 * rooms this client creates share each user's ID. Parameters without room options are left as they
 * are.
 */
using Photon.Realtime;
using HarmonyLib;

namespace LateJoinPlus.Guard;

/// <summary>Ask the server to publish every user's ID in rooms this client creates.</summary>
internal static class PublishIds
{
    internal static bool Enabled = true;

    static void Publish(EnterRoomParams? p)
    {
        if (Enabled || LateJoinPlus.Moderation.Hub.Enabled)
        {
            if (p?.RoomOptions != null)
            {
                p.RoomOptions.PublishUserId = true;
            }
        }
    }

    [HarmonyPatch(typeof(LoadBalancingClient), nameof(LoadBalancingClient.OpCreateRoom))]
    internal static class CreatePatch
    {
        static void Prefix(EnterRoomParams enterRoomParams) => Publish(enterRoomParams);
    }

    [HarmonyPatch(typeof(LoadBalancingClient), nameof(LoadBalancingClient.OpJoinOrCreateRoom))]
    internal static class JoinOrCreatePatch
    {
        static void Prefix(EnterRoomParams enterRoomParams) => Publish(enterRoomParams);
    }

    [HarmonyPatch(typeof(LoadBalancingClient), nameof(LoadBalancingClient.OpJoinRandomOrCreateRoom))]
    internal static class RandomOrCreatePatch
    {
        /// <summary>
        /// Harmony binds prefix arguments by name, so this one must match the patched method's
        /// parameter name.
        /// </summary>
        static void Prefix(EnterRoomParams createRoomParams) => Publish(createRoomParams);
    }
}
