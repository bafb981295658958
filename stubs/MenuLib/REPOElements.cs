// Stand-in for MenuLib's menu elements (button, label, toggle, slider, input field): live components that keep their callbacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace MenuLib.MonoBehaviors
{
    public class REPOElement : MonoBehaviour
    {
        // Every element made, in creation order; the harness looks up menu buttons here.
        internal static readonly List<REPOElement> Made = new List<REPOElement>();

        public RectTransform rectTransform => transform as RectTransform;

        // What a player reads on the element, rich-text tags removed.
        internal virtual string Shown => Strip(Text(this is REPOButton b ? b.labelTMP : this is REPOLabel l ? l.labelTMP : null));

        // What pressing the element does; false when it cannot be pressed.
        internal virtual bool Press() => false;

        internal static string Text(TMP_Text text) => text != null ? text.text ?? "" : "";

        internal static string Strip(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");

        // An element's object: bottom-left pivot and anchors, at localPosition in its parent.
        internal static T Make<T>(string name, Transform parent, Vector2 localPosition, Vector2 size) where T : REPOElement
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            rect.sizeDelta = size;
            rect.localPosition = new Vector3(localPosition.x, localPosition.y, 0f);
            var element = rect.gameObject.AddComponent<T>();
            Made.Add(element);
            return element;
        }

        // A text child stretched over its parent.
        internal static TextMeshProUGUI Label(Transform parent, string name, string text, float fontSize)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text ?? "";
            label.fontSize = fontSize;
            return label;
        }
    }

    public sealed class REPOButton : REPOElement
    {
        public TextMeshProUGUI labelTMP;
        public MenuButton menuButton;
        public Vector2? overrideButtonSize;
        internal Action onClick;

        public Vector2 GetLabelSize() => labelTMP.GetPreferredValues(labelTMP.text);

        internal override bool Press()
        {
            onClick?.Invoke();
            return true;
        }
    }

    public sealed class REPOLabel : REPOElement
    {
        public TextMeshProUGUI labelTMP;
    }

    public sealed class REPOToggle : REPOElement
    {
        internal TextMeshProUGUI labelTMP, leftTMP, rightTMP;
        internal Action<bool> onToggle;
        internal bool state;

        internal override string Shown => Strip(Text(labelTMP)) + ": " + Strip(Text(state ? leftTMP : rightTMP));

        internal override bool Press()
        {
            state = !state;
            onToggle?.Invoke(state);
            return true;
        }
    }

    public sealed class REPOSlider : REPOElement
    {
        public enum BarBehavior { UpdateWithValue, StaticAtMinimum, StaticAtMaximum }

        public TextMeshProUGUI descriptionTMP;
        internal TextMeshProUGUI labelTMP, valueTMP;
        internal float min, max, value;
        internal int precision;
        internal string prefix, postfix;
        internal string[] options;
        internal Action<float> onFloat;
        internal Action<int> onInt;
        internal Action<string> onString;

        internal override string Shown => Strip(Text(labelTMP)) + ": " + Strip(Text(valueTMP));

        // The value is clamped to the range and rounded to the precision; an option slider shows
        // the option at that index.
        public void SetValue(float newValue, bool invokeCallback)
        {
            value = (float)Math.Round(Mathf.Clamp(newValue, min, max), precision, MidpointRounding.AwayFromZero);
            string shown = options != null ? options.Length > 0 ? options[(int)value] : ""
                : value.ToString(precision > 0 ? "F" + precision : "0", CultureInfo.InvariantCulture);
            valueTMP.text = prefix + shown + postfix;
            if (!invokeCallback) return;
            onFloat?.Invoke(value);
            onInt?.Invoke((int)value);
            if (options != null && options.Length > 0) onString?.Invoke(options[(int)value]);
        }

        // Pressing steps to the next option, or a tenth of the range, wrapping at the end.
        internal override bool Press()
        {
            float step = options != null || precision == 0 ? 1f : (max - min) / 10f;
            SetValue(value + step > max + 0.0001f ? min : value + step, true);
            return true;
        }
    }

    public sealed class REPOInputField : REPOElement
    {
        internal TextMeshProUGUI labelTMP;
        internal REPOInputStringSystem inputStringSystem;
        internal Action<string> onValueChanged;
        internal bool onlyNotifyOnSubmit;

        internal override string Shown => Strip(Text(labelTMP)) + ": " + Text(inputStringSystem.inputTMP);

        // Pressing the field focuses it; every other field loses focus.
        internal override bool Press()
        {
            foreach (var made in Made) if (made is REPOInputField other && other) other.inputStringSystem.isFocused = false;
            inputStringSystem.isFocused = true;
            return true;
        }

        // Typed text is added to the value; a line break submits and leaves the field.
        internal void Type(string typed)
        {
            bool submit = typed.EndsWith("\n");
            inputStringSystem.SetValue(inputStringSystem.value + typed.TrimEnd('\n'));
            if (!onlyNotifyOnSubmit && typed.TrimEnd('\n').Length > 0 || submit) onValueChanged?.Invoke(inputStringSystem.value);
            if (submit) inputStringSystem.isFocused = false;
        }
    }

    public sealed class REPOInputStringSystem : MonoBehaviour
    {
        internal TextMeshProUGUI inputTMP;
        internal string value = "", placeholder = "";

        public bool isFocused { get; internal set; }

        internal void SetValue(string text)
        {
            value = text;
            inputTMP.text = value.Length > 0 ? value : placeholder;
        }

        // While focused the field tells the game that text is being typed, as the game's own
        // text inputs do.
        private void Update()
        {
            if (isFocused && MenuManager.instance != null) MenuManager.instance.TextInputActive();
        }
    }
}
