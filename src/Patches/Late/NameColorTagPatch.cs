namespace LateJoinPlus.Patches.Late;

using HarmonyLib;
using LateJoinPlus.Moderation;
using TMPro;
using UnityEngine;

[HarmonyPatch(typeof(WorldSpaceUIPlayerName), "Update")]
// The player's name tag in the level. Update runs every frame, so this acts at once.
internal static class NameColorTagPatch
{
    private static readonly AccessTools.FieldRef<WorldSpaceUIPlayerName, PlayerAvatar> AvatarOf
        = AccessTools.FieldRefAccess<WorldSpaceUIPlayerName, PlayerAvatar>("playerAvatar");

    private static void Postfix(WorldSpaceUIPlayerName __instance)
    {
        try
        {
            PlayerAvatar avatar = AvatarOf(__instance);
            if (avatar == null || avatar.photonView == null || __instance.text == null)
            {
                return;
            }

            if (NameColors.For(avatar.photonView.OwnerActorNr, out Color c))
            {
                // Only the hue comes from the player's colour. The label's own alpha is kept, so
                // any fading the game applies to the tag still shows.
                __instance.text.color = new Color(c.r, c.g, c.b, __instance.text.color.a);
            }

            // Skipped for an empty plain name, so a tag is never dressed before the game has
            // filled in a name.
            if (DevBadge.IsAvatar(avatar) && DevBadge.PlainName(avatar).Length > 0)
            {
                string named = DevBadge.Named(avatar.photonView.OwnerActorNr, DevBadge.PlainName(avatar));
                // Compared first so the label is only reassigned when it differs, not on every
                // frame.
                if (__instance.text.text != named)
                {
                    __instance.text.richText = true;
                    // The game repaints this label each frame with the plain name.
                    __instance.text.text = named;
                }
            }
        }
        catch
        {
            // A name dressed up wrong must not break the game's own painting of it.
        }
    }
}
