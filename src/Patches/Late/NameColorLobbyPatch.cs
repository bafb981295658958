namespace LateJoinPlus.Patches.Late;

using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LateJoinPlus.Moderation;
using TMPro;
using UnityEngine;

[HarmonyPatch(typeof(MenuPlayerListed), "Update")]
// The lobby's player rows, one per player. The game repaints them every frame, so this acts at once.
internal static class NameColorLobbyPatch
{
    // The game brightens whoever is talking: pulse the colour's own brightness so it dims and lifts
    // rather than flashing white, and leave it where it lands when nobody is talking.
    private static readonly ConditionalWeakTable<MenuPlayerListed, float[]> Level = new ConditionalWeakTable<MenuPlayerListed, float[]>();

    private static readonly AccessTools.FieldRef<MenuPlayerListed, PlayerAvatar> AvatarOf
        = AccessTools.FieldRefAccess<MenuPlayerListed, PlayerAvatar>("playerAvatar");
    private static readonly FieldInfo VoiceFetched = AccessTools.Field(typeof(PlayerAvatar), "voiceChatFetched");
    private static readonly FieldInfo VoiceOf = AccessTools.Field(typeof(PlayerAvatar), "voiceChat");
    private static readonly FieldInfo Talking = AccessTools.Field(typeof(PlayerVoiceChat), "isTalking");

    private static readonly FieldInfo DeathHead = AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead");
    private static readonly FieldInfo Spectated = AccessTools.Field(typeof(PlayerDeathHead), "spectated");

    // Full brightness for a row the game marks bright or for anyone talking, dim for a dead player
    // being spectated, and quieter for everyone else.
    private static float Target(MenuPlayerListed row, PlayerAvatar avatar)
    {
        // Checked first, so a row the game marks bright always wins over the dead and talking
        // states.
        if (row.brightName)
        {
            return 1f;
        }

        // Each reflected field is null-checked, so a field the game no longer has only drops that
        // one state instead of throwing every frame.
        if (DeathHead?.GetValue(avatar) is PlayerDeathHead head && head != null && Spectated != null && (bool)Spectated.GetValue(head))
        {
            return 0.35f;
        }

        bool talking = VoiceFetched != null && (bool)VoiceFetched.GetValue(avatar)
            && VoiceOf?.GetValue(avatar) is PlayerVoiceChat voice
            && Talking != null && (bool)Talking.GetValue(voice);
        return talking ? 1f : 0.7f;
    }

    private static void Postfix(MenuPlayerListed __instance)
    {
        try
        {
            PlayerAvatar avatar = AvatarOf(__instance);
            if (avatar == null || avatar.photonView == null || __instance.playerName == null)
            {
                return;
            }

            if (NameColors.For(avatar.photonView.OwnerActorNr, out Color c))
            {
                // One level per row, starting at the quiet 0.7. The weak table lets a destroyed
                // row take its entry with it.
                float[] level = Level.GetValue(__instance, _ => new[] { 0.7f });
                // Eases toward the target by ten times the frame time. At 60 fps, going from 0.7
                // to 1 moves 0.3 × 10/60 = 0.05 in the first frame. A frame longer than 0.1 s
                // jumps straight to the target, since Lerp clamps its step to 1.
                level[0] = Mathf.Lerp(level[0], Target(__instance, avatar), Time.deltaTime * 10f);
                // The level scales only the colour channels and keeps the row's alpha, so the name
                // dims toward black rather than fading out.
                __instance.playerName.color = new Color(c.r * level[0], c.g * level[0], c.b * level[0], __instance.playerName.color.a);
            }

            if (DevBadge.IsAvatar(avatar) && DevBadge.PlainName(avatar).Length > 0)
            {
                string named = DevBadge.Named(avatar.photonView.OwnerActorNr, DevBadge.PlainName(avatar));
                if (__instance.playerName.text != named)
                {
                    __instance.playerName.richText = true;
                    // The game repaints this label every frame with the plain name, so set the dressed one.
                    __instance.playerName.text = named;
                }
            }
        }
        catch
        {
            // A row dressed up wrong must not break the game's own painting of it.
        }
    }
}
