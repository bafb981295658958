namespace LateJoinPlus.Patches.Late;

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Moderation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Shared by the pause-screen patches: finding the player a slider or button stands for, and cutting a
// name down until it fits the room it has.
internal static class PausePlayers
{
    internal static readonly FieldInfo SliderAvatarField = Reflect.Field(typeof(MenuSliderPlayerMicGain), "playerAvatar");
    internal static readonly FieldInfo SliderField = Reflect.Field(typeof(MenuSliderPlayerMicGain), "menuSlider");
    internal static readonly FieldInfo KickAvatarField = Reflect.Field(typeof(MenuButtonKick), "playerAvatar");
    internal static readonly FieldInfo KickPlayerField = Reflect.Field(typeof(MenuButtonKick), "playerPhoton");
    internal static readonly FieldInfo PlayerNameField = Reflect.Field(typeof(PlayerAvatar), "playerName");

    // The player a kick button stands for: its avatar's owner, or else its Photon player.
    internal static int ActorOf(MenuButtonKick button)
    {
        int actor = ActorOf(Reflect.Get<PlayerAvatar>(KickAvatarField, button));
        // 0 stands for no player, since Photon numbers actors from 1. The avatar is tried first,
        // then the kick button's Photon player.
        return actor > 0 ? actor : Reflect.Get<Photon.Realtime.Player>(KickPlayerField, button)?.ActorNumber ?? 0;
    }

    /// <summary>
    /// 0 when the avatar or its view is gone.
    /// </summary>
    internal static int ActorOf(PlayerAvatar avatar)
        => avatar != null && avatar.photonView != null ? avatar.photonView.OwnerActorNr : 0;

    // Shortens the name one letter at a time, with an ellipsis, until it and its tags fit the room,
    // but never below the given number of letters.
    internal static string CutToFit(
        string name, string tags, float room, int keep, Func<string, string> named, Func<string, float> width)
    {
        string shown = named(name) + tags;
        // Each step cuts more letters from the original name, not from the last result. With keep
        // 4, "Alexander" tries "Alexande…" through "Alex…". The last attempt is returned even if
        // it is still too wide. When keep is at or above the name's length, the whole name is
        // returned.
        for (int cut = name.Length - 1; cut >= keep && width(shown) > room; cut--)
        {
            shown = named(name.Substring(0, cut) + "…") + tags;
        }

        return shown;
    }
}

[HarmonyPatch(typeof(MenuSliderPlayerMicGain), "Update")]
// The pause screen's volume sliders: each name is tinted in its player's colour and, every twentieth
// frame, dressed with its badge and tags.
internal static class PausePlayerTagsPatch
{
    // Labels already set up to fit on one line, by instance id.
    private static readonly HashSet<int> Fitted = new HashSet<int>();

    // Once per label: no wrapping, and shrinking down to about half its size before an ellipsis.
    private static void FitOneLine(TMP_Text label)
    {
        // Add returns false for an id already seen, so each label is set up only once.
        if (!Fitted.Add(label.GetInstanceID()))
        {
            return;
        }

        // The current size becomes the largest. The smallest is the lower of any existing minimum
        // and 55% of that size. A fixed size of 30 gives 30 down to 16.5.
        float size = label.enableAutoSizing ? label.fontSizeMax : label.fontSize;
        label.enableWordWrapping = false;
        label.fontSizeMax = size;
        label.fontSizeMin = Mathf.Min(label.enableAutoSizing ? label.fontSizeMin : size, size * 0.55f);
        label.enableAutoSizing = true;
        label.overflowMode = TextOverflowModes.Ellipsis;
    }

    private static void Postfix(MenuSliderPlayerMicGain __instance)
    {
        try
        {
            PlayerAvatar avatar = Reflect.Get<PlayerAvatar>(PausePlayers.SliderAvatarField, __instance);
            MenuSlider slider = Reflect.Get<MenuSlider>(PausePlayers.SliderField, __instance);
            // The tint is applied every frame. The badge and tags are applied only on the frames
            // below.
            if (slider != null && slider.elementNameText != null
                && NameColors.For(PausePlayers.ActorOf(avatar), out Color tint))
            {
                slider.elementNameText.color = new Color(tint.r, tint.g, tint.b,
                    slider.elementNameText.color.a);
            }

            // True on one frame in twenty (0, 20, 40 and so on), so all sliders are dressed on the
            // same frame.
            if (Time.frameCount % 20 != 0)
            {
                return;
            }

            if (avatar == null || slider == null || slider.elementNameText == null)
            {
                return;
            }

            int actor = PausePlayers.ActorOf(avatar);
            string name = Reflect.Get<string>(PausePlayers.PlayerNameField, avatar);
            Show(__instance, slider, DevBadge.IsAvatar(avatar) ? actor : 0, name,
                PlayerInfo.Tags(actor));
        }
        catch
        {
            // A label dressed up wrong must not break the game's own volume slider.
        }
    }

    private static void Show(MenuSliderPlayerMicGain row, MenuSlider slider, int actor, string name, string tags)
    {
        slider.elementNameText.richText = true;

        // Lobby rows are fitted to their bar by LobbyNameFit. The one-line setup below is for the
        // pause screen only.
        if (LobbyNameFit.InLobby(row))
        {
            LobbyNameFit.Apply(slider, actor, name, tags);
            return;
        }

        FitOneLine(slider.elementNameText);

        string named = DevBadge.Named(actor, name) + tags;
        // Compared first so an unchanged label is not reassigned.
        if (slider.elementNameText.text != named)
        {
            slider.elementNameText.text = named;
        }
    }
}
