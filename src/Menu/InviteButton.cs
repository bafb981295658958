using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LateJoinPlus.Core;
using LateJoinPlus.Join;
using LateJoinPlus.Lobby;
using LateJoinPlus.Settings;

namespace LateJoinPlus.Menu
{
    /// <summary>
    /// Adds a working INVITE button to the escape menu, between the other buttons and
    /// the quit. Steam already knows how to open its overlay for the current lobby, so we
    /// rely on that rather than reimplementing it.
    /// </summary>
    internal static class InviteButton
    {
        private const string CloneName = "LateJoinPlus_InviteButton";

        /// <summary>MenuButton's recorded resting position, kept in step with the clone's.</summary>
        private static readonly FieldInfo OriginalPositionField =
            Reflect.Field(typeof(MenuButton), "originalButtonPosition");

        internal static void TryAdd(MenuPageEsc page)
        {
            if (!PunGate.Ready || !ModConfig.On) return;
            if (page == null) return;
            if (ModConfig.InviteButton == null || !ModConfig.InviteButton.Value) return;
            if (!PhotonNetwork.InRoom || !LobbyGate.SceneAllowsJoin())
            {
                // Nowhere to take anyone if we never load the level, so nothing to offer.
                Log.Debug("Skipping the invite button: this scene does not accept joins.");
                return;
            }

            try
            {
                MenuButton quit = FindQuitButton(page);
                if (quit == null)
                {
                    Log.Debug("Could not find the quit button to anchor the invite button to.");
                    return;
                }

                Transform parent = quit.transform.parent; // the menu's layout column
                // The clone's name marks it, so a page that already has one is left alone when the
                // menu opens again.
                if (parent == null || parent.Find(CloneName) != null) return;

                GameObject clone = UnityEngine.Object.Instantiate(quit.gameObject, parent);
                clone.name = CloneName;

                MenuLibTemplates.RemoveLocalization(clone.transform);

                // MenuButton refreshes its own text from the live game language on every
                // frame, overwriting anything we set here. Hang on to our text instead.
                clone.AddComponent<InviteLabel>().Apply();

                // The cloned MenuButton still carries its popup, whose OnMouseOver()
                // rewrites the caption as "ENABLE ..." / "DISABLE ..." and resizes the
                // button the moment the cursor reaches it before our click lands.
                MenuButtonPopUp popUp = clone.GetComponent<MenuButtonPopUp>();
                if (popUp != null) UnityEngine.Object.Destroy(popUp);

                Button button = clone.GetComponent<Button>();
                if (button != null)
                {
                    // Forced on in case the copied quit button was disabled or not interactable at
                    // that moment.
                    button.enabled = true;
                    button.interactable = true;
                    button.onClick.RemoveAllListeners();
                    button.onClick.AddListener(OpenInviteOverlay);
                }

                // Sit between the cloned buttons and the quit.
                clone.transform.SetSiblingIndex(quit.transform.GetSiblingIndex());
                Vector3 position = quit.transform.localPosition;
                position.y += 1f;
                clone.transform.localPosition = position;

                // Keeps MenuButton's recorded resting position equal to where the clone was just
                // placed.
                Reflect.Set(OriginalPositionField,
                    clone.GetComponent<MenuButton>(), (Vector2)position);

                Log.Debug("Added an INVITE button to the escape menu.");
            }
            catch (Exception e)
            {
                Log.Debug("Could not add the invite button: " + e);
            }
        }

        private static void OpenInviteOverlay()
        {
            try
            {
                // Steam's own friend-invite overlay.
                SteamLobbyManager manager = SteamLobbyManager.instance;
                if (manager != null) manager.OpenSteamOverlayToInvite();
            }
            catch (Exception e)
            {
                Log.Debug("Could not open the Steam invite overlay: " + e);
            }
        }

        /// <summary>
        /// Locates the quit button by content, not hierarchy, so it keeps working when
        /// another mod has already relocated it.
        /// </summary>
        private static MenuButton FindQuitButton(MenuPageEsc page)
        {
            // true so a moved or pooled page is still scanned.
            MenuButton[] buttons = page.GetComponentsInChildren<MenuButton>(true);
            MenuButton fallback = null;
            foreach (MenuButton b in buttons)
            {
                if (b == null) continue;
                // Upper-cased with spaces removed, so "Quit game" matches "QUITGAME". A null
                // caption counts as empty.
                string text = (b.buttonTextString ?? string.Empty)
                    .ToUpperInvariant()
                    .Replace(" ", string.Empty);
                // An exact match wins at once. Otherwise the first caption containing QUIT is
                // used.
                if (text == "QUITGAME") return b;
                if (fallback == null && text.Contains("QUIT")) fallback = b;
            }
            return fallback;
        }

        /// <summary>
        /// Keeps the clone's caption ours, every frame. MenuButton's own update loop
        /// writes its text and resizes the button, so a one-shot label never takes.
        /// </summary>
        internal sealed class InviteLabel : MonoBehaviour
        {
            private string _language;
            private string _label;
            private MenuButton _button;
            private TextMeshProUGUI[] _texts;
            private InputGlyphText[] _glyphs;

            private void Awake()
            {
                _button = GetComponent<MenuButton>();
                // Gathered once, inactive children included. Texts added later are not reached.
                _texts = GetComponentsInChildren<TextMeshProUGUI>(true);
                _glyphs = GetComponentsInChildren<InputGlyphText>(true);
            }

            internal void Apply()
            {
                // The label is translated again only when the language code changes, not every
                // frame.
                if (_label == null || _language != L.Code)
                {
                    _language = L.Code;
                    _label = L.T("INVITE");
                }

                // MenuButton refreshes its OWN label from buttonTextString every frame,
                // so this has to be the source of truth rather than competing with it.
                bool dirty = _button.buttonTextString != _label;
                _button.buttonTextString = _label;

                // Every glyph and text we can reach, deduped by the assignment itself.
                foreach (InputGlyphText g in _glyphs)
                {
                    if (g != null && g.template != _label)
                    {
                        g.SetTemplate(_label);
                        dirty = true;
                    }
                }
                foreach (TextMeshProUGUI text in _texts)
                {
                    if (text != null && text.text != _label)
                    {
                        text.text = _label;
                        dirty = true;
                    }
                }

                if (dirty) _button.ResizeToText();
            }

            private void LateUpdate() => Apply();
        }
    }

    /// <summary>
    /// The status box in the bottom-left: lobby type, openness, player count,
    /// room name, the per-player join status, notices and the key hint. Drawn with
    /// IMGUI; each part shows only when its own setting is on.
    /// </summary>
    internal static class StatusOverlay
    {
        private const float LineHeight = 22f;
        private const float Margin = 12f;
        private static readonly Color Green = new Color(0.65f, 0.95f, 0.65f);
        private static readonly Color Red = new Color(1f, 0.66f, 0.66f);
        private static readonly Color Yellow = new Color(1f, 0.91f, 0.63f);

        private static GUIStyle _style;
        private static GUIStyle _shadow;
        private static string _notice;
        private static float _noticeUntil;
        private static string _noticeLine;
        private static bool _noticeLogged;

        private static Texture2D _backing;
        private static Texture2D Backing
        {
            get
            {
                // Unity's null check also catches a destroyed texture, which is then rebuilt.
                if (_backing == null)
                {
                    _backing = new Texture2D(1, 1);
                    _backing.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.6f));
                    _backing.Apply();
                }
                return _backing;
            }
        }

        /// <summary>
        /// Top edge of the box as last drawn; the screen height when nothing was drawn,
        /// and -1 until the first repaint.
        /// </summary>
        internal static float Top = -1;

        /// <summary>
        /// A notice that does not belong to any one player's join feed, such as having
        /// been moved somewhere far away.
        /// </summary>
        internal static void ShowNotice(string text, float seconds = 4f)
        {
            _notice = text;
            // Unscaled time, so pausing or a changed time scale does not stretch the notice.
            _noticeUntil = Time.unscaledTime + seconds;
            // Lets the new notice be logged once on its first draw.
            _noticeLogged = false;
        }

        /// <summary>
        /// The line naming the keys that open this mod's menus.
        /// </summary>
        internal static string KeyHint(KeyCode menuKey, bool admin, KeyCode adminKey,
            bool phone, KeyCode phoneKey, int missed = 0)
        {
            return Paint("LJ+", Yellow) + " [" + menuKey + "]"
                + (admin
                    ? "   " + Paint(L.T("ADMIN"), new Color(1f, 0.667f, 0.2f)) + " [" + adminKey + "]"
                    : "")
                + (phone
                    ? "   "
                        + Paint(L.T("Phone").ToUpperInvariant(), new Color(0.37f, 0.84f, 1f))
                        + " [" + phoneKey + "]"
                        + (missed > 0 ? " " + Paint("(" + missed + ")", Red) : "")
                    : "");
        }

        internal static void MigrateOnce()
        {
            // "Show Status" is switched on once, the first time this version runs, and
            // never again, so switching it back off afterwards still sticks.
            try
            {
                string flag = System.IO.Path.Combine(BepInEx.Paths.ConfigPath,
                    "brineno.latejoinplus.showstatus-v1.done");
                // The flag file in BepInEx's config folder makes this run once. If writing it
                // throws, the setting has still been switched on, and the whole step runs again at
                // the next start.
                if (System.IO.File.Exists(flag)) return;

                ModConfig.ShowStatus.Value = true;
                System.IO.File.WriteAllText(flag,
                    "Show Status switched on once by LateJoinPlus 1.2.2.");
            }
            catch (Exception e)
            {
                Log.Debug("Could not update the Show Status setting: " + e.Message);
            }
        }

        private static readonly System.Text.RegularExpressions.Regex ColorTags =
            new System.Text.RegularExpressions.Regex("</?color[^>]*>");

        private static readonly List<string> Lines = new List<string>();

        internal static void Draw()
        {
            bool inRoom = PunGate.PhotonInitialised
                && PhotonNetwork.InRoom
                && PhotonNetwork.CurrentRoom != null;

            // The lobby lines show only to the master client or a moderator.
            bool status = inRoom
                && ModConfig.ShowStatus != null && ModConfig.ShowStatus.Value
                && (PhotonNetwork.IsMasterClient || Moderation.Hub.LocalIsModerator);

            // Join status is everyone's business; it is only whether this mod's door
            // handling is on that decides whether anyone gets in.
            bool join = inRoom
                && ModConfig.ShowJoinStatus != null && ModConfig.ShowJoinStatus.Value
                && ModConfig.On;

            bool note = _notice != null && Time.unscaledTime < _noticeUntil;

            // So nobody has to remember which key opens the menu.
            KeyCode menuKey = ModConfig.MenuKey == null ? KeyCode.None : ModConfig.MenuKey.Value;
            bool hint = menuKey != KeyCode.None
                && ModConfig.ShowMenuKeyHint != null && ModConfig.ShowMenuKeyHint.Value
                && SettingsLink.KeyUseful != null
                && PhotonNetwork.InRoom && SettingsLink.KeyUseful();

            // IMGUI calls Draw for several event types, but only Repaint draws. Outside a room
            // only a live notice could show.
            if ((!status && !join && !note && !hint)
                || Event.current == null || Event.current.type != EventType.Repaint
                || (!note && !inRoom))
            {
                // Nothing on screen this frame, so nothing for anyone to stay clear of.
                if (Event.current != null && Event.current.type == EventType.Repaint)
                    Top = Screen.height;
                return;
            }

            // Rebuilt when missing or when its size is no longer 16. The shadow copies it, so both
            // change together.
            if (_style == null || _style.fontSize != 16)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 16,
                    richText = true,
                    wordWrap = false,
                    // Overflow past the row rather than wrap.
                    clipping = TextClipping.Overflow,
                };
                _style.normal.textColor = Color.white;
                _shadow = new GUIStyle(_style);
                _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            }

            float lineHeight = LineHeight;

            // Shared list, cleared and refilled on every drawn frame.
            Lines.Clear();
            _noticeLine = null;

            if (note)
            {
                // First, so the player who triggered it is the one who knows why
                // someone else is suddenly standing next to them.
                _noticeLine = Paint(_notice, Yellow);
                Lines.Add(_noticeLine);
            }

            int lobbyTop = 0, lobbyEnd = 0;
            if (status)
            {
                Photon.Realtime.Room r = PhotonNetwork.CurrentRoom;
                // MaxPlayers 0 means no limit, so the room is open whenever IsOpen is true.
                bool open = r.IsOpen && (r.MaxPlayers == 0 || r.PlayerCount < r.MaxPlayers);
                bool privateLobby = LobbyGate.IsPrivateLobby();
                string type = privateLobby
                    ? L.T("Private")
                    : (LobbyGate.IsMatchmaking() ? L.T("Matchmaking") : L.T("Public"));

                Lines.Add(L.T("Players:") + " " + r.PlayerCount + "/"
                    + (r.MaxPlayers > 0 ? r.MaxPlayers : r.PlayerCount));
                Lines.Add(L.T("Room:") + " " + type + " - "
                    + (open ? Paint(L.T("Open"), Green) : Paint(L.T("Closed"), Red)));
                Lines.Add(L.T("Name:") + " "
                    + (privateLobby ? L.T("Private Game") : RoomName(r)));
            }
            // Status lines end here, so lobbyTop..lobbyEnd spans only the join rows.
            lobbyTop = Lines.Count;

            if (join)
            {
                // A person rather than a player number.
                foreach (System.ValueTuple<string, JoinStatus.Phase> entry in JoinStatus.Current())
                {
                    string nickname = entry.Item1;
                    JoinStatus.Phase phase = entry.Item2;

                    Lines.Add(nickname + ": "
                        + Paint(L.T(phase.ToString()), PhaseColor(phase)));
                }
            }
            lobbyEnd = Lines.Count;

            if (hint)
            {
                KeyCode adminKey = ModConfig.AdminKey == null
                    ? KeyCode.None : ModConfig.AdminKey.Value;
                bool adminHints = adminKey != KeyCode.None && Moderation.AdminHub.MayUse;

                KeyCode phoneKey = ModConfig.CallPhoneKey == null
                    ? KeyCode.None : ModConfig.CallPhoneKey.Value;
                bool phoneHints = phoneKey != KeyCode.None && Moderation.Hub.Enabled;

                Lines.Add(KeyHint(menuKey, adminHints, adminKey, phoneHints, phoneKey,
                                  Moderation.CallPhone.Unseen + Moderation.Texts.Unread));
            }

            Color prevColor = GUI.color;
            Matrix4x4 prevMatrix = GUI.matrix;
            // Another mod, or the game's own canvas scaler, can leave these non-identity.
            GUI.color = Color.white;
            GUI.contentColor = Color.white;
            GUI.matrix = Matrix4x4.identity;

            // The block is placed so its last line ends Margin + 4 above the screen bottom.
            // Example: three lines on a 1080 screen give y = 1080 - 12 - 66 - 4 = 998 and Top =
            // 996.
            float y = Screen.height - Margin - Lines.Count * lineHeight - 4f;
            Top = y - 2f;

            for (int i = 0; i < Lines.Count; i++)
            {
                string line = Lines[i];

                // Measured on the text with colour tags stripped, since the tags take no space on
                // screen. The width is capped at the screen width minus 24.
                float width = Mathf.Min(Screen.width - 24f,
                    _style.CalcSize(new GUIContent(ColorTags.Replace(line, ""))).x + Margin);
                // The notice and the join rows get a dark backing to stand out.
                if (line == _noticeLine || (i >= lobbyTop && i < lobbyEnd))
                {
                    GUI.DrawTexture(new Rect(6f, y - 2f, width + 4f, lineHeight + 2f), Backing);
                }
                // A shadow one unit right of and below the label, drawn without colour tags so the
                // tags cannot tint it.
                GUI.Label(new Rect(13f, y + 1f, width, lineHeight + 4f),
                          ColorTags.Replace(line, ""), _shadow);
                GUI.Label(new Rect(Margin, y, width, lineHeight + 4f), line, _style);

                y += lineHeight;
            }

            GUI.color = prevColor;
            GUI.matrix = prevMatrix;

            if (note && !_noticeLogged)
            {
                _noticeLogged = true;
                Log.Debug("Drew the notice bottom-left (screen " + Screen.width + "x" + Screen.height + ").");
            }
        }

        private static Color PhaseColor(JoinStatus.Phase phase)
        {
            switch (phase)
            {
                case JoinStatus.Phase.Joined: return Green;
                case JoinStatus.Phase.Left:   return Red;
                default:                      return Yellow;
            }
        }

        private static string Paint(string text, Color color)
        {
            return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
        }

        private static string RoomName(Photon.Realtime.Room room)
        {
            // The name the host gave the room, when one was set.
            try
            {
                object name;
                // Used only when it is a non-empty string. Anything else, including an exception,
                // falls back to the room's own name.
                if (room.CustomProperties.TryGetValue("server_name", out name)
                    && name is string n && n.Length > 0)
                {
                    return n;
                }
            }
            catch (Exception) { /* fall through to the plain room name */ }

            return room.Name;
        }
    }

    /// <summary>
    /// Keeps the game's own column down the middle of the pause menu inside the screen
    /// once the controls page has been added and taken the room it used to have.
    /// </summary>
    internal sealed class PauseColumn : MonoBehaviour
    {
        private Transform _parent;
        private float _x;
        private float _top;
        private float _bottom;
        private int _startFrame;

        public bool OwnsLayout
        {
            get { return isActiveAndEnabled && ModConfig.On && _parent != null; }
        }

        internal static void Attach(MenuPageEsc page)
        {
            // One PauseColumn per page; reopening the menu does not add another.
            if (page == null || page.mainMenuRectTransform == null
                || page.GetComponent<PauseColumn>() != null) return;

            PauseColumn column = page.gameObject.AddComponent<PauseColumn>();
            column._parent = page.mainMenuRectTransform.parent;
            column._x = page.mainMenuRectTransform.localPosition.x;
            column._startFrame = Time.frameCount;
            column.Collect();

            // The resting box, measured at the buttons' native sizes.
            column._top = float.MinValue;
            // Seeded inverted so the first measured button sets both edges.
            column._bottom = float.MaxValue;
            foreach (MenuButton b in column._buttons)
            {
                // MenuLib's added buttons are left out of the resting box, so only the game's own
                // buttons set its top and bottom.
                if (b.GetComponent<MenuLib.MonoBehaviors.REPOButton>() != null) continue;
                float low, high;
                column.Edges(b, out low, out high);
                column._top = Mathf.Max(column._top, high);
                column._bottom = Mathf.Min(column._bottom, low);
            }
        }

        private readonly List<MenuButton> _buttons = new List<MenuButton>();
        private readonly Dictionary<MenuButton, Vector3> _scales = new Dictionary<MenuButton, Vector3>();
        private readonly Vector3[] _corners = new Vector3[4];

        private void Collect()
        {
            _buttons.Clear();
            for (int i = 0; i < _parent.childCount; i++)
            {
                Transform child = _parent.GetChild(i);
                MenuButton button;
                // A child counts as part of the column only when it is active, carries a
                // MenuButton and sits within 20 units of the column's recorded x.
                if (child.gameObject.activeSelf
                    && Mathf.Abs(child.localPosition.x - _x) <= 20f
                    && child.TryGetComponent<MenuButton>(out button))
                {
                    _buttons.Add(button);
                }
            }
            _buttons.Sort((a, b) =>
            {
                // Top to bottom by height. Buttons at the same height keep their sibling order.
                int vertical = b.transform.localPosition.y.CompareTo(a.transform.localPosition.y);
                return vertical != 0
                    ? vertical
                    : a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex());
            });
        }

        /// <summary>
        /// A button's own world corners give its real height once it has been squeezed.
        /// </summary>
        private void Edges(MenuButton button, out float low, out float high)
        {
            ((RectTransform)button.transform).GetWorldCorners(_corners);
            low = float.MaxValue;
            high = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                // Measured in the parent's space from all four corners, so the button's own scale
                // and any rotation are included.
                float y = _parent.InverseTransformPoint(_corners[i]).y;
                low = Mathf.Min(low, y);
                high = Mathf.Max(high, y);
            }
        }

        private void LateUpdate()
        {
            // Skips the frame Attach ran in and the two after it.
            if (!ModConfig.On || Time.frameCount <= _startFrame + 2 || _parent == null) return;
            Reflow();
        }

        /// <summary>
        /// Spreads the column's buttons between its resting top and bottom, kept inside
        /// the canvas, and shrinks them vertically when they no longer fit.
        /// </summary>
        internal void Reflow()
        {
            Collect();
            // Below two buttons there is no gap to divide by. _top <= _bottom means Attach
            // measured no button, because the float.MinValue/MaxValue seeds were never replaced.
            if (_buttons.Count < 2 || _top <= _bottom) return;

            float top = _top;
            float bottom = _bottom;

            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                ((RectTransform)canvas.rootCanvas.transform).GetWorldCorners(_corners);
                // GetWorldCorners gives bottom-left at index 0 and top-right at index 2. The
                // column is kept 8 units inside the root canvas at both ends.
                bottom = Mathf.Max(bottom, _parent.InverseTransformPoint(_corners[0]).y + 8f);
                top = Mathf.Min(top, _parent.InverseTransformPoint(_corners[2]).y - 8f);
            }

            float used = 0f;
            foreach (MenuButton button in _buttons)
            {
                Vector3 native;
                // The scale is recorded the first time a button is seen. Later runs reuse it, even
                // after this method has shrunk the button.
                if (!_scales.TryGetValue(button, out native))
                    _scales[button] = native = button.transform.localScale;

                // Walk back down anything an earlier reflow shrank, so this always
                // compresses from the size the button was built at rather than from
                // wherever the last run left it.
                button.transform.localScale = native;

                float low, high;
                Edges(button, out low, out high);
                used += high - low;
            }

            float spacing = top - bottom;
            float gaps = (_buttons.Count - 1) * 3f;

            // Only ever compress, and from the native size.
            if (used + gaps > spacing && used > 0f)
            {
                // Floored at 0.01 so that when the gaps alone exceed the spacing, the scale never
                // reaches zero or turns negative.
                float compress = Mathf.Max(0.01f, (spacing - gaps) / used);
                foreach (MenuButton button in _buttons)
                {
                    Transform rect = button.transform;
                    Vector3 scale = rect.localScale;
                    scale.y *= compress;
                    rect.localScale = scale;
                }
                used *= compress;
            }

            // Divides the room left over into equal gaps between buttons. Reflow returns early
            // below two buttons, so the divisor is at least 1. Example: spacing 400 with five
            // buttons 100 tall gives used 500 and gaps 12. Since 512 > 400, compress is 388/500 =
            // 0.776, used becomes 388, and step is (400 - 388)/4 = 3, the same 3-unit gap reserved
            // above.
            float step = (spacing - used) / (_buttons.Count - 1);
            float cursor = top;
            foreach (MenuButton button in _buttons)
            {
                float low, high;
                Edges(button, out low, out high);

                Vector3 position = button.transform.localPosition;
                // Shifts the button so its top edge lands on the cursor. Buttons are then stacked
                // downward from the clamped top.
                position.y += cursor - high;
                // Only writes when the button actually moves. Each move also rewrites the recorded
                // resting position so the two stay together.
                if (Mathf.Abs(cursor - high) > 0.01f)
                {
                    button.transform.localPosition = position;
                    Original?.SetValue(button, (Vector2)position);
                }
                cursor -= (high - low) + step;
            }
        }

        /// <summary>
        /// MenuButton's recorded resting position, updated alongside each move.
        /// </summary>
        private static readonly FieldInfo Original = Reflect.Field(typeof(MenuButton), "originalButtonPosition");
    }
}
