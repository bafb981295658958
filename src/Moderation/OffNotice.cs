using System.Linq;
using BepInEx;
using UnityEngine;
using LateJoinPlus.Core;

namespace LateJoinPlus.Moderation
{
    // Shown on the main menu while LateJoinPlus is off because a conflicting mod was kept.
    // The button clears that choice and closes the game, so it starts again with LateJoinPlus on.
    // The notice comes back each game until the choice is saved.
    internal sealed class OffNotice : MonoBehaviour
    {
        bool _request, _failed;
        float _quitAt;
        bool _mainMenu;
        GUIStyle _label, _button;

        ModConfig.Conflict[] _kept;                                    // conflicts that were kept
        string _names;

        void Awake()
        {
            _kept  = ModConfig.KeptConflicts;
            _names = string.Join(", ", _kept.Select(e => e.Name));
        }

        void Update()
        {
            // Zero means no quit is scheduled; once a save succeeds, the game quits on the first
            // frame past the deadline.
            if (_quitAt > 0f && Time.realtimeSinceStartup >= _quitAt) Application.Quit();
            var rm = RunManager.instance;
            // Checked every frame, so the notice hides as soon as the menu is left.
            _mainMenu = rm != null && rm.levelCurrent != null && rm.levelCurrent == rm.levelMainMenu;
            if (!_request) return;
            // The click is acted on here rather than in OnGUI, which can run several times a
            // frame; clearing it first means one click saves once.
            _request = false;
            // On failure no quit is scheduled, so the button stays and the save can be retried.
            if (ModConfig.SaveConflicts(_kept, false)) _quitAt = Time.realtimeSinceStartup + 4f;
            else _failed = true;
        }

        void OnGUI()
        {
            if (!_mainMenu || Event.current == null) return;
            // Built here because GUI.skin can only be read during OnGUI.
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
                _label.normal.textColor = new Color(1f, 0.82f, 0.13f);
                _button = new GUIStyle(GUI.skin.button) { wordWrap = true };
            }
            // At 720 rows, 720/1080 is about 0.67, clamped to 0.7, so the font is 14 × 0.7 = 9.8,
            // rounded to 10.
            float k = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);
            _label.fontSize = _button.fontSize = Mathf.RoundToInt(14f * k);
            // At the top right corner, stepped in from the screen's edge.
            float w = Mathf.Min(380f * k, Screen.width - 20f);
            var box = new Rect(Screen.width - w - 16f * k, 16f * k, w, 118f * k);
            int depth = GUI.depth; GUI.depth = -110;
            GUI.Box(box, GUIContent.none);
            string text = _quitAt > 0f
                ? ConflictPopup.ClosingText(_quitAt)
                : _failed ? L.T("Could not save the choice. Check the config file and try again.")
                          : L.F("LateJoinPlus is off because {0} is installed.", _names);
            // The label takes the button's space once closing starts.
            GUI.Label(new Rect(box.x + 10f, box.y + 6f * k, w - 20f, (_quitAt > 0f ? 106f : 54f) * k), text, _label);
            if (_quitAt == 0f && GUI.Button(new Rect(box.x + 16f, box.y + 66f * k, w - 32f, 40f * k),
                L.T("Use LateJoinPlus instead"), _button)) _request = true;
            // Clicks inside the box are consumed so they do not fall through to anything drawn
            // beneath it.
            if (box.Contains(Event.current.mousePosition) && (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseUp)) Event.current.Use();
            GUI.depth = depth;
        }
    }
}
