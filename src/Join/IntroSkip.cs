using HarmonyLib;
using LateJoinPlus.Core;
using Photon.Pun;

namespace LateJoinPlus.Join
{
    /// <summary>
    /// A client joining a level or shop the others are already playing skips the level intro:
    /// everyone else saw it long ago, and the joiner would otherwise sit behind it.
    /// </summary>
    internal static class IntroSkip
    {
        private static readonly AccessTools.FieldRef<LoadingUI, bool> AnimationDone =
            AccessTools.FieldRefAccess<LoadingUI, bool>("levelAnimationCompleted");

        /// <summary>The room and our actor number at the previous level start; a different
        /// value means this is our first level in the current room.</summary>
        private static string _lastRoom;
        private static bool _firstInRoom;
        private static PlayerAvatar _avatar;
        private static bool _skipped;

        /// <summary>Each level start, on every client.</summary>
        internal static void Reset()
        {
            // Our actor number changes on every join, so a rejoin of the same room counts as new.
            string room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Name + "#" + PhotonNetwork.LocalPlayer.ActorNumber : null;
            _firstInRoom = room != null && room != _lastRoom;
            _lastRoom = room;
            _avatar = null;
            _skipped = false;
        }

        /// <summary>Our own avatar has started, on a client.</summary>
        internal static void OnLocalAvatarStart(PlayerAvatar avatar)
        {
            _avatar = avatar;
            // An intro already playing ends now; one still to come is skipped by Prefix. Before
            // the level is built there is no intro to end yet.
            LoadingUI ui = LoadingUI.instance;
            LevelGenerator level = LevelGenerator.Instance;
            if (ui != null && level != null && level.Generated && !AnimationDone(ui)) Skip(ui);
        }

        /// <summary>Prefix of LoadingUI.LevelAnimationStart; false skips the intro.</summary>
        internal static bool Prefix(LoadingUI ui) => _avatar == null || !Skip(ui);

        /// <summary>Does what the end of the intro does: the loading screen is done, and everyone
        /// hears that our intro has finished. Returns whether the intro is skipped.</summary>
        private static bool Skip(LoadingUI ui)
        {
            // Joining in the truck isn't mid-level: the whole party goes on to the next level together.
            if (ui == null || _avatar == null || _avatar.photonView == null || !_firstInRoom || PhotonNetwork.IsMasterClient
                || !(SemiFunc.RunIsLevel() || SemiFunc.RunIsShop())) return false;
            AnimationDone(ui) = true;
            if (!_skipped)
            {
                _skipped = true;
                _avatar.photonView.RPC("LoadingLevelAnimationCompletedRPC", RpcTarget.All);
                Log.Info("Joined mid-level: skipped the level intro.");
            }
            return true;
        }
    }
}
