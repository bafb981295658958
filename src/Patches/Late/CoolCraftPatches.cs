using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;
using LateJoinPlus.Join;
using LateJoinPlus.Lobby;
using LateJoinPlus.Moderation;

namespace LateJoinPlus.Patches.Late
{
    [HarmonyPatch(typeof(ItemEquippable), "ForceGrab")]
    internal static class LeftItemsNoGrabPatch
    {
        private static readonly AccessTools.FieldRef<ItemEquippable, float> Timer =
            AccessTools.FieldRefAccess<ItemEquippable, float>("forceGrabTimer");

        private static bool Prefix(ItemEquippable __instance)
        {
            // An item that was just released is not grabbed again; clearing its timer stops the
            // grab from being retried.
            if (!InventoryGuard.JustReleased(__instance)) return true;

            Timer(__instance) = 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(PhotonNetwork), "ExecuteRpc")]
    internal static class MissingRoomsRpcPatch
    {
        private static void Prefix(Hashtable rpcData, Player sender)
            => MissingRooms.Check(rpcData, sender);
    }

    /// <summary>
    /// Adjusts the local voice before the game's own update while a call is running, and after it
    /// every frame.
    /// </summary>
    [HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
    internal static class CallVoicePatch
    {
        private static void Prefix(PlayerVoiceChat __instance)
        {
            try
            {
                // The pre-update step runs only while a call id is set; the post-update step
                // always runs.
                if (Calls.CallId != 0) CallVoice.Before(__instance);
            }
            catch { }
        }

        private static void Postfix(PlayerVoiceChat __instance)
        {
            try { CallVoice.After(__instance); }
            catch { }
        }
    }

    /// <summary>The call is heard by everyone in the room, whatever range the game has set.</summary>
    [HarmonyPatch(typeof(PlayerVoiceChat), "VoiceTargetPlayersSet", new Type[] { typeof(int[]) })]
    internal static class CallVoiceTargetsPatch
    {
        private static void Prefix(PlayerVoiceChat __instance, ref int[] _voiceActorNumbers)
        {
            try
            {
                // A null target list sends the voice to the whole room.
                if (Calls.OnCall && CallVoice.IsLocal(__instance)) _voiceActorNumbers = null;
            }
            catch { }
        }
    }

    /// <summary>While talking out, the input reads as held.</summary>
    [HarmonyPatch(typeof(SemiFunc), "InputHold", new Type[] { typeof(InputKey) })]
    internal static class CallTalkOutInputPatch
    {
        private static void Postfix(InputKey key, ref bool __result)
        {
            if (key == InputKey.Chat && CallVoice.TalkingOut) __result = true;
        }
    }

    /// <summary>Keep our own source uncovered, or the call is heard with a covered voice.</summary>
    [HarmonyPatch(typeof(AudioLowPassLogic), "CheckLogic")]
    internal static class CallLowPassPatch
    {
        private static void Postfix(AudioLowPassLogic __instance)
        {
            // Checking the count first keeps the lookup off the path when the set is empty.
            if (CallVoice.Clear.Count > 0 && CallVoice.Clear.Contains(__instance)) __instance.LowPass = false;
        }
    }

    /// <summary>The lobby's start button goes through the start countdown.</summary>
    [HarmonyPatch(typeof(MenuPageLobby), "ButtonStart")]
    internal static class StartCountdownPatch
    {
        private static bool Prefix()
        {
            // If the countdown hook throws, the game starts at once, as it would without the
            // patch.
            try { return RunControl.OnStartPressed(); }
            catch (Exception error)
            {
                Log.Debug("Start countdown: " + error.Message);
                return true;
            }
        }
    }

    /// <summary>Names above players in chosen colors.</summary>
    [HarmonyPatch(typeof(WorldSpaceUIPlayerName), "Update")]
    internal static class NameColorTagPatch
    {
        private static readonly AccessTools.FieldRef<WorldSpaceUIPlayerName, PlayerAvatar>
            AvatarOf = AccessTools.FieldRefAccess<WorldSpaceUIPlayerName, PlayerAvatar>("playerAvatar");

        private static void Postfix(WorldSpaceUIPlayerName __instance)
        {
            try
            {
                PlayerAvatar avatar = AvatarOf(__instance);
                if (avatar == null || avatar.photonView == null || __instance.text == null) return;

                Color color;
                if (NameColors.For(avatar.photonView.OwnerActorNr, out color))
                {
                    // Only the hue is replaced; the game's alpha stays, so fades still work.
                    __instance.text.color = new Color(color.r, color.g, color.b, __instance.text.color.a);
                }

                if (DevBadge.Is(avatar.photonView.OwnerActorNr) && DevBadge.PlainName(avatar).Length > 0)
                {
                    string expected = DevBadge.Named(avatar.photonView.OwnerActorNr, DevBadge.PlainName(avatar));
                    // The text is only written when it differs, so TextMeshPro does not rebuild
                    // the mesh every frame.
                    if (__instance.text.text != expected)
                    {
                        __instance.text.richText = true;
                        __instance.text.text = expected;
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>Names in the lobby list in chosen colors, in the game's own tones.</summary>
    [HarmonyPatch(typeof(MenuPlayerListed), "Update")]
    internal static class NameColorLobbyPatch
    {
        private static readonly AccessTools.FieldRef<MenuPlayerListed, PlayerAvatar>
            AvatarOf = AccessTools.FieldRefAccess<MenuPlayerListed, PlayerAvatar>("playerAvatar");

        private static readonly FieldInfo VoiceFetched =
            AccessTools.Field(typeof(PlayerAvatar), "voiceChatFetched");

        private static readonly FieldInfo VoiceOf =
            AccessTools.Field(typeof(PlayerAvatar), "voiceChat");

        private static readonly FieldInfo Talking =
            AccessTools.Field(typeof(PlayerVoiceChat), "isTalking");

        private static readonly FieldInfo DeathHead =
            AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead");

        private static readonly FieldInfo Spectated =
            AccessTools.Field(typeof(PlayerDeathHead), "spectated");

        private static readonly ConditionalWeakTable<MenuPlayerListed, float[]>
            Level = new ConditionalWeakTable<MenuPlayerListed, float[]>();

        /// <summary>The game's own shades: 0.7 idle, brighter while talking, dimmed when spectated.</summary>
        private static float Target(MenuPlayerListed row, PlayerAvatar avatar)
        {
            // A row the game shows bright always gets full brightness, ahead of the spectated or
            // talking states.
            if (row.brightName) return 1f;

            PlayerDeathHead head = DeathHead?.GetValue(avatar) as PlayerDeathHead;
            // A spectated death head dims the name to 0.35, ahead of talking.
            if (head != null && Spectated != null && (bool)Spectated.GetValue(head)) return 0.35f;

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
                if (avatar == null || avatar.photonView == null || __instance.playerName == null) return;

                Color color;
                if (NameColors.For(avatar.photonView.OwnerActorNr, out color))
                {
                    // Move at the game's own speed so the color follows its talk fade.
                    float[] level = Level.GetValue(__instance, _ => new[] { 0.7f });
                    // At 60 fps each frame moves about a sixth of the way to the target.
                    level[0] = Mathf.Lerp(level[0], Target(__instance, avatar), Time.deltaTime * 10f);
                    __instance.playerName.color = new Color(color.r * level[0], color.g * level[0], color.b * level[0],
                        __instance.playerName.color.a);
                }

                if (DevBadge.Is(avatar.photonView.OwnerActorNr) && DevBadge.PlainName(avatar).Length > 0)
                {
                    string expected = DevBadge.Named(avatar.photonView.OwnerActorNr, DevBadge.PlainName(avatar));
                    if (__instance.playerName.text != expected)
                    {
                        __instance.playerName.richText = true;
                        __instance.playerName.text = expected;
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Our lobbies at the top of the server list, only when share permissions are not installed
    /// (that mod orders the list then).
    /// </summary>
    [HarmonyPatch(typeof(MenuPageServerList), "SetPageLogic")]
    internal static class ServerListOrderPatch
    {
        private static readonly FieldInfo RoomList = AccessTools.Field(typeof(MenuPageServerList), "roomList");
        private static readonly FieldInfo Searched = AccessTools.Field(typeof(MenuPageServerList), "roomListSearched");

        private static void Prefix(MenuPageServerList __instance)
        {
            // When the share permissions mod is installed, it orders the list, so this does
            // nothing then.
            if (!ModConfig.HighlightLobbies.Value || Hub.SharePermissionsInstalled) return;
            try
            {
                Front(RoomList?.GetValue(__instance) as System.Collections.IList);
                Front(Searched?.GetValue(__instance) as System.Collections.IList);
            }
            catch { }
        }

        /// <summary>Stable partition: our rooms first, everything else keeps its order.</summary>
        private static void Front(System.Collections.IList list)
        {
            if (list == null || list.Count < 2) return;
            List<object> ours = new List<object>();
            List<object> rest = new List<object>();
            foreach (object element in list)
            {
                // Elements without a display name count as not ours.
                string name = Traverse.Create(element).Field("displayName").GetValue<string>() ?? "";
                (name.IndexOf("[LateJoinPlus]", StringComparison.OrdinalIgnoreCase) >= 0 ? ours : rest).Add(element);
            }
            // When all rooms or none are ours, the list is left as it is.
            if (ours.Count == 0 || rest.Count == 0) return; // nothing to reorder

            // The list is emptied and filled again in place, so the page's own reference still
            // sees the new order.
            list.Clear();
            foreach (object element in Enumerable.Concat(ours, rest)) list.Add(element);
        }
    }

    /// <summary>Our lobbies in the multiplayer server list.</summary>
    [HarmonyPatch(typeof(MenuPageServerList), "CreateServerElement")]
    internal static class ServerListTagPatch
    {
        private static void Postfix(MenuPageServerList __instance)
        {
            if (!ModConfig.HighlightLobbies.Value) return;
            try
            {
                Transform parent = __instance.serverElementParent;
                if (parent == null || parent.childCount == 0) return;

                // The element just created is the last child of the parent.
                MenuElementServer element =
                    parent.GetChild(parent.childCount - 1).GetComponent<MenuElementServer>();
                if (element == null || element.textName == null) return;

                string name = element.textName.text ?? "";
                int index = name.IndexOf("[LateJoinPlus]", StringComparison.OrdinalIgnoreCase);
                // A name that already holds a color tag is not tagged again, so the tag is not
                // wrapped twice.
                if (index >= 0 && name.IndexOf("<color", StringComparison.Ordinal) < 0)
                {
                    element.textName.richText = true;
                    // The tag keeps its original casing, because the substring is taken from the
                    // name itself.
                    element.textName.text = name.Substring(0, index) + "<color=#ffd84a>"
                                            + name.Substring(index, "[LateJoinPlus]".Length) + "</color>"
                                            + name.Substring(index + "[LateJoinPlus]".Length);
                }
            }
            catch { }
        }
    }

    /// <summary>Greets the room and notes every player's name for bug reports.</summary>
    [HarmonyPatch(typeof(NetworkConnect), "OnJoinedRoom")]
    internal static class NetworkConnectJoinedRoomPatch
    {
        private static void Postfix()
        {
            Handshake.Greet();

            // Null players pass a null name through.
            foreach (Player player in PhotonNetwork.PlayerList) BugReport.NoteName(player?.NickName);
        }
    }

    /// <summary>Tags the server name of a public room.</summary>
    [HarmonyPatch(typeof(NetworkConnect), "OnConnectedToMaster")]
    internal static class ServerNamePrefixPatch
    {
        /// <summary>
        /// Very high priority lets the name be tagged before other prefixes read it.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix()
        {
            try
            {
                if (!ModConfig.On || DataDirector.instance == null || GameManager.instance == null) return;
                // Only public rooms, reached through random connect, get the tag; if the field
                // cannot be read, the default is false.
                if (!Reflect.Get(ConnectRandomField, GameManager.instance, false)) return;

                string name = Reflect.Get<string>(ServerNameField, DataDirector.instance, null);
                // An empty or null name is left unchanged.
                string marked = string.IsNullOrEmpty(name) ? name : RoomNamePrefix.Tagged(name);
                if (marked != name)
                {
                    Reflect.Set(ServerNameField, DataDirector.instance, marked);
                    Log.Debug("Public server name set to '" + marked + "'.");
                }
            }
            catch (Exception error)
            {
                Log.Debug("Could not prefix the server name: " + error);
            }
        }

        private static readonly FieldInfo ServerNameField = Reflect.Field(typeof(DataDirector), "networkServerName");
        private static readonly FieldInfo ConnectRandomField = Reflect.Field(typeof(GameManager), "connectRandom");
    }

    /// <summary>
    /// Objects destroyed on the master client are noted and removed from the room cache, so late
    /// joiners do not get them.
    /// </summary>
    [HarmonyPatch(typeof(PhotonView), "OnDestroy")]
    internal static class DestroyedViewCachePatch
    {
        private static readonly FieldInfo RemovedField =
            Reflect.Field(typeof(PhotonView), "removedFromLocalViewList");

        private static void Prefix(PhotonView __instance)
        {
            try
            {
                // The master client alone edits the room cache, so no other client does anything
                // here.
                if (__instance == null || !PunGate.Ready) return;
                if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom) return;

                // Ghost notes are only taken for objects in the active scene, with messages
                // flowing and no lobby transition.
                if (PhotonNetwork.IsMessageQueueRunning
                    && !LobbyGate.InTransition
                    && __instance.gameObject.scene == SceneManager.GetActiveScene())
                {
                    GhostRepair.NoteDestroyed(__instance);
                }

                // Only a view whose id equals its instantiation id is the root of a network
                // instantiation, and only a root has a cached instantiate event to clear; objects
                // in a scene with build index -1 are skipped.
                if (__instance.InstantiationId > 0 && __instance.ViewID == __instance.InstantiationId
                    && __instance.gameObject.scene.buildIndex != -1)
                {
                    PhotonCacheCleaner.NoteDestroyed(__instance.InstantiationId);
                    // While the message queue is paused, the scene is loading, so this id is also
                    // noted apart from the rest.
                    if (!PhotonNetwork.IsMessageQueueRunning)
                    {
                        PhotonCacheCleaner.NoteDestroyedWhileLoading(__instance.InstantiationId);
                    }
                }

                // All cache clearing below needs the message queue running; during a load only the
                // notes above are taken.
                if (!PhotonNetwork.IsMessageQueueRunning) return;
                if (__instance.InstantiationId < 1 || __instance.ViewID != __instance.InstantiationId) return;
                // A view already taken off the local view list counts as handled, and so does a
                // view whose field cannot be read, since the default passed is true.
                if (Reflect.Get(RemovedField, __instance, true)) return;

                Scene scene = __instance.gameObject.scene;
                // Another player's object is only cleared by its ids, and only in the active scene
                // outside a lobby transition, so objects unloaded with a scene change keep their
                // cache entry.
                if (!__instance.IsMine)
                {
                    if (scene.buildIndex != -1 && scene == SceneManager.GetActiveScene() && !LobbyGate.InTransition
                        && PhotonCacheCleaner.ClearById(__instance.InstantiationId, __instance.ViewID))
                    {
                        Log.Info("Removed " + __instance.gameObject.name + " (view " + __instance.ViewID
                                 + ", player #" + __instance.CreatorActorNr
                                 + "'s) from the room cache: the game destroyed it here, so late joiners must not get it.");
                    }
                    return;
                }

                // Our own objects lose both the cached instantiate and their buffered RPCs, so a
                // late joiner neither spawns them nor replays calls on them.
                if (scene.buildIndex != -1)
                {
                    if (PhotonCacheCleaner.ClearOne(__instance))
                    {
                        Log.Debug("Removed destroyed " + __instance.gameObject.name
                                  + " (view " + __instance.ViewID + ") from the room cache.");
                    }

                    PhotonCacheCleaner.ClearBufferedRpcs(__instance);
                }
            }
            catch { }
        }
    }

    /// <summary>Reflected fields of the pause window's player rows.</summary>
    internal static class PausePlayers
    {
        internal static readonly FieldInfo SliderAvatarField =
            Reflect.Field(typeof(MenuSliderPlayerMicGain), "playerAvatar");

        internal static readonly FieldInfo SliderField =
            Reflect.Field(typeof(MenuSliderPlayerMicGain), "menuSlider");

        internal static readonly FieldInfo KickAvatarField =
            Reflect.Field(typeof(MenuButtonKick), "playerAvatar");

        internal static readonly FieldInfo KickPlayerField =
            Reflect.Field(typeof(MenuButtonKick), "playerPhoton");

        internal static readonly FieldInfo PlayerNameField =
            Reflect.Field(typeof(PlayerAvatar), "playerName");

        internal static int ActorOf(MenuButtonKick button)
        {
            int actor = ActorOf(Reflect.Get<PlayerAvatar>(KickAvatarField, button, null));
            // The avatar's owner is used first; the row's Photon player is the fallback, and 0
            // means none was found.
            return actor > 0 ? actor : Reflect.Get<Player>(KickPlayerField, button, null)?.ActorNumber ?? 0;
        }

        internal static int ActorOf(PlayerAvatar avatar)
        {
            return avatar != null && avatar.photonView != null ? avatar.photonView.OwnerActorNr : 0;
        }
    }

    /// <summary>The pause player names in chosen colors and with the players' tags.</summary>
    [HarmonyPatch(typeof(MenuSliderPlayerMicGain), "Update")]
    internal static class PausePlayerTagsPatch
    {
        private static readonly HashSet<int> Fitted = new HashSet<int>();

        /// <summary>A name fits on one line or shrinks.</summary>
        private static void FitOneLine(TMP_Text label)
        {
            // Each label is set up only once per instance id; the font limits are read from its
            // first state, and running this again would shrink it further each time.
            if (!Fitted.Add(label.GetInstanceID())) return;

            // When auto sizing is already on, fontSizeMax is the size the label was meant to show
            // at.
            float natural = label.enableAutoSizing ? label.fontSizeMax : label.fontSize;
            label.enableWordWrapping = false;
            label.fontSizeMax = natural;
            // The smallest size is 55% of the natural size, or the label's own minimum if that is
            // smaller: an 18 pt label can go down to 9.9 pt.
            label.fontSizeMin = Mathf.Min(label.enableAutoSizing ? label.fontSizeMin : natural, natural * 0.55f);
            label.enableAutoSizing = true;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }

        private static void Postfix(MenuSliderPlayerMicGain __instance)
        {
            try
            {
                PlayerAvatar avatar = Reflect.Get<PlayerAvatar>(PausePlayers.SliderAvatarField, __instance, null);
                MenuSlider slider = Reflect.Get<MenuSlider>(PausePlayers.SliderField, __instance, null);

                Color color;
                if (slider != null && slider.elementNameText != null && NameColors.For(PausePlayers.ActorOf(avatar), out color))
                {
                    slider.elementNameText.color = new Color(color.r, color.g, color.b,
                        slider.elementNameText.color.a);
                }

                // Color is set every frame, but the name text is rebuilt only every 20th frame.
                if (Time.frameCount % 20 != 0) return;
                if (avatar == null || slider == null || slider.elementNameText == null) return;

                string expected = DevBadge.Named(PausePlayers.ActorOf(avatar),
                                      Reflect.Get<string>(PausePlayers.PlayerNameField, avatar, null))
                                  + PlayerInfo.Tags(PausePlayers.ActorOf(avatar));
                slider.elementNameText.richText = true;
                FitOneLine(slider.elementNameText);
                if (slider.elementNameText.text != expected) slider.elementNameText.text = expected;
            }
            catch { }
        }
    }

    /// <summary>
    /// Keep the pause player list inside the pause window.
    ///
    /// The rows are laid out from the bottom row's place upwards; once there are too many to fit
    /// below the top row's place, they move closer together and shrink to match.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageEsc), "PlayerGainSlidersUpdate")]
    internal static class PausePlayerListFitPatch
    {
        private static readonly FieldInfo SlidersField =
            AccessTools.Field(typeof(MenuPageEsc), "playerMicGainSliders");

        /// <summary>Row spacing and the y of the lowest row's center.</summary>
        private const float Step = 25f;

        private const float Bottom = 21f;

        /// <summary>y of the highest row's center.</summary>
        private const float Top = 360f;

        private static void Postfix(MenuPageEsc __instance)
        {
            try
            {
                List<Transform> rows = new List<Transform>();
                // If the field is missing or not a dictionary, the layout is left as the game made
                // it.
                if (!(SlidersField?.GetValue(__instance) is System.Collections.IDictionary sliders)) return;
                foreach (object value in sliders.Values)
                {
                    // Values may be components or game objects.
                    Transform row = value is Component component && component != null ? component.transform
                                    : value is GameObject gameObject && gameObject != null ? gameObject.transform : null;
                    if (row != null) rows.Add(row);
                }
                if (rows.Count == 0) return;

                // Bottom of the window up, so the slots below are filled from the bottom up.
                rows.Sort((a, b) => a.localPosition.y.CompareTo(b.localPosition.y));

                // Rows fit between Bottom and Top: with 16 rows, (360 - 21) / 15 = 22.6, below
                // Step, so they close up; with 10 rows, 339 / 9 = 37.7, so Step 25 holds and
                // nothing moves closer.
                float spacing = rows.Count > 1
                    ? Mathf.Min(Step, (Top - Bottom) / (rows.Count - 1))
                    : Step;
                // Rows shrink by the same ratio as their spacing, so 22.6 / 25 gives a scale of
                // 0.904; with few rows the scale stays at 1.
                float scale = spacing / Step;

                for (int i = 0; i < rows.Count; i++)
                {
                    Transform row = rows[i];
                    Vector3 position = row.localPosition;
                    float targetY = Bottom + spacing * i;
                    // Positions and scales are only written when they differ, so a list that
                    // already fits is not touched every frame.
                    if (Mathf.Abs(position.y - targetY) > 0.01f)
                        row.localPosition = new Vector3(position.x, targetY, position.z);

                    if (Mathf.Abs(row.localScale.x - scale) > 0.001f)
                        row.localScale = new Vector3(scale, scale, 1f);
                }
            }
            catch (Exception error)
            {
                Log.Debug("Pause player list layout: " + error.Message);
            }
        }
    }
}
