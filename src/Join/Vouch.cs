using System;
using System.Collections.Generic;
using System.Reflection;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Join;

/// <summary>
/// Keeps a late joiner's local client consistent with what the room already knows about other players.
///
/// Each operation temporarily lends the relevant views to the local client on one target client through
/// PhotonNetwork.OwnershipUpdate, sends targeted RPCs from those views, and then restores the original
/// owners on that client.
/// </summary>
internal static class Vouch
{
    /// <summary>
    /// Null when the method cannot be found. Every public method then returns 0 without sending
    /// anything.
    /// </summary>
    private static readonly MethodInfo OwnershipUpdate = Reflect.Method(typeof(PhotonNetwork), "OwnershipUpdate");

    private static readonly FieldInfo IsDisabledField = Reflect.Field(typeof(PlayerAvatar), "isDisabled");
    private static readonly FieldInfo VoiceChatField = Reflect.Field(typeof(PlayerAvatar), "voiceChat");
    private static readonly FieldInfo DeathHeadField = Reflect.Field(typeof(PlayerAvatar), "playerDeathHead");
    private static readonly FieldInfo ColoursField = Reflect.Field(typeof(PlayerCosmetics), "colorsEquipped");

    /// <summary>
    /// For every other player's avatar, lends its views to us on the joiner's client and calls
    /// LoadingLevelAnimationCompletedRPC for the joiner only. With <paramref name="full"/> set, the
    /// avatar's voice link and cosmetics colours are resent as well.
    /// </summary>
    internal static int ForOthers(Player joiner, bool full)
    {
        if (OwnershipUpdate == null || GameDirector.instance == null)
        {
            return 0;
        }

        int announced = 0;
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
        {
            PhotonView view = avatar != null ? avatar.photonView : null;
            // Skips the joiner's own avatar. Only other players are vouched for.
            if (view == null || view.ViewID == 0 || view.OwnerActorNr == joiner.ActorNumber)
            {
                continue;
            }

            // Cosmetics are looked up only on a full pass. Otherwise cosmeticsView stays null and
            // Lend skips it.
            PlayerCosmetics cosmetics = full ? Reflect.Get<PlayerDeathHead>(DeathHeadField, avatar, null)?.playerCosmetics : null;
            PhotonView cosmeticsView = cosmetics != null ? cosmetics.GetComponent<PhotonView>() : null;

            PlayerVoiceChat voiceChat = Reflect.Get<PlayerVoiceChat>(VoiceChatField, avatar, null);
            PhotonView voiceView = voiceChat != null ? voiceChat.GetComponent<PhotonView>() : null;

            // Null entries are allowed here, because Lend ignores null and unassigned views.
            PhotonView[] views = new[] { view, cosmeticsView, voiceView };
            try
            {
                // The ownership lent here is visible only on the joiner's client. The finally
                // block sends the restore even if this lend or the RPC threw partway through.
                Lend(views, joiner, toUs: true);

                view.RPC("LoadingLevelAnimationCompletedRPC", joiner);

                if (full)
                {
                    SendVoice(avatar, view, joiner);
                    SendColours(cosmetics, cosmeticsView, joiner);
                }

                announced++;
            }
            catch (Exception e)
            {
                Log.Debug("Could not vouch for " + avatar.name + ": " + e);
            }
            finally
            {
                // A failed restore is logged as a warning, since the joiner's client may keep
                // seeing us as the owner of these views.
                try
                {
                    Lend(views, joiner, toUs: false);
                }
                catch (Exception e)
                {
                    // The count includes only avatars whose whole try block finished without
                    // throwing.
                    Log.Warn("Could not restore " + avatar.name + "'s owner on " + JoinQueue.Name(joiner) + "'s client (" + e + ").");
                }
            }
        }

        return announced;
    }

    /// <summary>
    /// Resends every other enabled avatar's voice link ONLY, targeted at the joiner. Cosmetics are not
    /// part of this pass.
    /// </summary>
    internal static int VoicesToJoiner(Player joiner)
    {
        if (OwnershipUpdate == null || GameDirector.instance == null)
        {
            return 0;
        }

        int sent = 0;
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
        {
            PhotonView view = avatar != null ? avatar.photonView : null;
            if (view == null || view.ViewID == 0 || view.OwnerActorNr == joiner.ActorNumber)
            {
                continue;
            }

            // Disabled avatars are skipped.
            if (Reflect.Get<bool>(IsDisabledField, avatar, false))
            {
                continue;
            }

            PlayerVoiceChat voiceChat = Reflect.Get<PlayerVoiceChat>(VoiceChatField, avatar, null);
            PhotonView voiceView = voiceChat != null ? voiceChat.GetComponent<PhotonView>() : null;
            PhotonView[] views = new[] { view, voiceView };
            try
            {
                Lend(views, joiner, toUs: true);
                SendVoice(avatar, view, joiner);
                sent++;
            }
            catch (Exception e)
            {
                Log.Debug("Could not resend " + avatar.name + "'s voice: " + e.Message);
            }
            finally
            {
                try { Lend(views, joiner, toUs: false); }
                catch (Exception e) { Log.Warn("Could not restore " + avatar.name + "'s owner on " + JoinQueue.Name(joiner) + "'s client (" + e + ")."); }
            }
        }

        return sent;
    }

    /// <summary>
    /// The reverse direction: links the joiner's avatar to its voice view on our side, then sends
    /// UpdateMyPlayerVoiceChat to every other client in the room.
    /// </summary>
    internal static int VoiceToOthers(Player joiner, PlayerAvatar avatar)
    {
        if (OwnershipUpdate == null || avatar == null || Reflect.Get<bool>(IsDisabledField, avatar, false))
        {
            return 0;
        }

        PhotonView view = avatar.photonView;
        PlayerVoiceChat voiceChat = Reflect.Get<PlayerVoiceChat>(VoiceChatField, avatar, null);
        PhotonView voiceView = voiceChat != null ? voiceChat.GetComponent<PhotonView>() : null;
        if (view == null || voiceView == null)
        {
            return 0;
        }

        int sent = 0;

        // Our own side first, as if the joiner had sent it.
        try
        {
            // The local avatar is updated directly with a message info naming the joiner as
            // sender. No RPC goes to ourselves.
            avatar.UpdateMyPlayerVoiceChat(voiceView.ViewID, new PhotonMessageInfo(joiner, PhotonNetwork.ServerTimestamp, view));
            sent++;
        }
        catch (Exception e)
        {
            Log.Debug("Could not relink " + JoinQueue.Name(joiner) + "'s voice on our side: " + e);
        }

        // Every other client except the joiner itself.
        PhotonView[] views = new[] { view, voiceView };
        // PlayerListOthers already excludes the local player. The joiner is skipped explicitly
        // below.
        foreach (Player audience in PhotonNetwork.PlayerListOthers)
        {
            if (audience.ActorNumber == joiner.ActorNumber)
            {
                continue;
            }

            try
            {
                // Each audience client gets its own lend and restore, because an ownership update
                // reaches one client only.
                Lend(views, audience, toUs: true);
                view.RPC("UpdateMyPlayerVoiceChat", audience, voiceView.ViewID);
                sent++;
            }
            catch (Exception e)
            {
                Log.Debug("Could not relink " + JoinQueue.Name(joiner) + "'s voice for " + JoinQueue.Name(audience) + ": " + e);
            }
            finally
            {
                try { Lend(views, audience, toUs: false); }
                catch (Exception e) { Log.Warn("Could not restore " + JoinQueue.Name(joiner) + "'s owner on " + JoinQueue.Name(audience) + "'s client (" + e + ")."); }
            }
        }

        return sent;
    }

    /// <summary>
    /// Sends an ownership update for the given views to one client: either to the local player, or back
    /// to each view's current owner. Views we already own are left out.
    /// </summary>
    private static void Lend(PhotonView[] views, Player client, bool toUs)
    {
        List<int> update = new List<int>();
        foreach (PhotonView view in views)
        {
            // Views we already own need no lend. Restoring them would send the same owner back.
            if (view == null || view.ViewID == 0 || view.IsMine)
            {
                continue;
            }

            update.Add(view.ViewID);
            // On restore this sends the owner as seen on our side, which the lend never changed.
            // For example, with view 1001 owned by actor 3 and us as actor 1, the lend sends
            // [1001, 1] and the restore sends [1001, 3].
            update.Add(toUs ? PhotonNetwork.LocalPlayer.ActorNumber : view.OwnerActorNr);
        }

        // The update is a flat array of view id and actor number pairs, sent in one call to one
        // client. Nothing is sent if every view was skipped.
        if (update.Count > 0)
        {
            OwnershipUpdate.Invoke(null, new object[] { update.ToArray(), client.ActorNumber });
        }
    }

    private static void SendVoice(PlayerAvatar avatar, PhotonView view, Player joiner)
    {
        // Checked again here because ForOthers does not filter disabled avatars.
        if (Reflect.Get<bool>(IsDisabledField, avatar, false))
        {
            return;
        }

        PlayerVoiceChat voiceChat = Reflect.Get<PlayerVoiceChat>(VoiceChatField, avatar, null);
        PhotonView voiceView = voiceChat != null ? voiceChat.GetComponent<PhotonView>() : null;
        if (voiceView != null)
        {
            view.RPC("UpdateMyPlayerVoiceChat", joiner, voiceView.ViewID);
        }
    }

    private static void SendColours(PlayerCosmetics cosmetics, PhotonView cosmeticsView, Player joiner)
    {
        int[] colours = cosmetics != null ? Reflect.Get<int[]>(ColoursField, cosmetics, null) : null;
        if (cosmeticsView == null || colours == null)
        {
            return;
        }

        // Colours that are not set yet (negative entries) are not sent.
        if (Array.Exists(colours, c => c < 0))
        {
            return;
        }

        cosmeticsView.RPC("SetupColorsRPC", joiner, colours);
    }
}
