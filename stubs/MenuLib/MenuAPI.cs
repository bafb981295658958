// Stand-in for MenuLib's MenuAPI and REPOTemplates: stores the menu builders (run as the game's lobby and escape pages start) and template slots, and makes live REPO* elements and popup pages from code.
using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        public delegate void BuilderDelegate(Transform parent);

        // Builders run on each of the game's lobby and escape pages as the page starts.
        internal static readonly List<BuilderDelegate> LobbyMenuBuilders = new List<BuilderDelegate>();
        internal static readonly List<BuilderDelegate> EscapeMenuBuilders = new List<BuilderDelegate>();

        // The postfix that MenuLib's plug-in puts on the pages' Start.
        internal static void PageStarted(MonoBehaviour __instance)
        {
            foreach (var builder in (__instance is MenuPageLobby ? LobbyMenuBuilders : EscapeMenuBuilders).ToList()) builder(__instance.transform);
        }

        internal static Dictionary<MenuPage, REPOPopupPage> customMenuPages = new Dictionary<MenuPage, REPOPopupPage>();

        public static void AddElementToLobbyMenu(BuilderDelegate builderDelegate) => LobbyMenuBuilders.Add(builderDelegate);

        public static void AddElementToEscapeMenu(BuilderDelegate builderDelegate) => EscapeMenuBuilders.Add(builderDelegate);

        public static void CloseAllPagesAddedOnTop()
        {
            foreach (var page in REPOPopupPage.Opened.ToArray())
                if (page.addedOnTop) page.ClosePage(false);
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            var button = REPOElement.Make<REPOButton>("Button - " + text, parent, localPosition, Vector2.zero);
            button.labelTMP = REPOElement.Label(button.transform, "Label", text, 30f);
            button.onClick = onClick;
            button.menuButton = button.gameObject.AddComponent<MenuButton>();
            button.gameObject.AddComponent<MenuSelectableElement>();
            button.rectTransform.sizeDelta = button.GetLabelSize();
            return button;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition = default)
        {
            var label = REPOElement.Make<REPOLabel>("Label - " + text, parent, localPosition, Vector2.zero);
            label.labelTMP = REPOElement.Label(label.transform, "Label", text, 30f);
            label.rectTransform.sizeDelta = label.labelTMP.GetPreferredValues(text);
            return label;
        }

        public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition = default,
            string leftButtonText = "ON", string rightButtonText = "OFF", bool defaultValue = false)
        {
            var toggle = REPOElement.Make<REPOToggle>("Toggle - " + text, parent, localPosition, new Vector2(300f, 30f));
            toggle.labelTMP = REPOElement.Label(toggle.transform, "Label", text, 24f);
            toggle.leftTMP = REPOElement.Label(toggle.transform, "Left", leftButtonText, 24f);
            toggle.rightTMP = REPOElement.Label(toggle.transform, "Right", rightButtonText, 24f);
            toggle.onToggle = onToggle;
            toggle.state = defaultValue;
            return toggle;
        }

        /// <summary>
        /// barBehavior is ignored by all three slider overloads here, while MenuLib uses it to
        /// choose how the slider's bar follows the value.
        /// </summary>
        public static REPOSlider CreateREPOSlider(string text, string description, Action<float> onValueChanged, Transform parent,
            Vector2 localPosition = default, float min = 0f, float max = 1f, int precision = 2, float defaultValue = 0f,
            string prefix = "", string postfix = "", REPOSlider.BarBehavior barBehavior = REPOSlider.BarBehavior.UpdateWithValue)
        {
            var slider = NewSlider(text, description, parent, localPosition, min, max, precision, prefix, postfix);
            slider.onFloat = onValueChanged;
            slider.SetValue(defaultValue, false);
            return slider;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onValueChanged, Transform parent,
            Vector2 localPosition = default, int min = 0, int max = 1, int defaultValue = 0,
            string prefix = "", string postfix = "", REPOSlider.BarBehavior barBehavior = REPOSlider.BarBehavior.UpdateWithValue)
        {
            var slider = NewSlider(text, description, parent, localPosition, min, max, 0, prefix, postfix);
            slider.onInt = onValueChanged;
            slider.SetValue(defaultValue, false);
            return slider;
        }

        // An option slider's value is the index of the chosen option.
        public static REPOSlider CreateREPOSlider(string text, string description, Action<string> onOptionChanged, Transform parent,
            string[] stringOptions, string defaultOption, Vector2 localPosition = default, string prefix = "", string postfix = "",
            REPOSlider.BarBehavior barBehavior = REPOSlider.BarBehavior.UpdateWithValue)
        {
            var slider = NewSlider(text, description, parent, localPosition, 0, Math.Max(0, stringOptions.Length - 1), 0, prefix, postfix);
            slider.options = stringOptions;
            slider.onString = onOptionChanged;
            slider.SetValue(Math.Max(0, Array.IndexOf(stringOptions, defaultOption)), false);
            return slider;
        }

        private static REPOSlider NewSlider(string text, string description, Transform parent, Vector2 localPosition,
            float min, float max, int precision, string prefix, string postfix)
        {
            var slider = REPOElement.Make<REPOSlider>("Slider - " + text, parent, localPosition, new Vector2(300f, 40f));
            slider.labelTMP = REPOElement.Label(slider.transform, "Label", text, 24f);
            slider.descriptionTMP = REPOElement.Label(slider.transform, "Description", description, 12f);
            slider.valueTMP = REPOElement.Label(slider.transform, "Value", "", 20f);
            REPOElement.Label(slider.transform, "Left Arrow", "<", 20f);
            REPOElement.Label(slider.transform, "Right Arrow", ">", 20f);
            slider.min = min;
            slider.max = max;
            slider.precision = precision;
            slider.prefix = prefix;
            slider.postfix = postfix;
            return slider;
        }

        public static REPOInputField CreateREPOInputField(string labelText, Action<string> onValueChanged, Transform parent,
            Vector2 localPosition = default, bool onlyNotifyOnSubmit = false, string placeholder = "", string defaultValue = "")
        {
            var field = REPOElement.Make<REPOInputField>("Input Field - " + labelText, parent, localPosition, new Vector2(300f, 40f));
            field.labelTMP = REPOElement.Label(field.transform, "Label", labelText, 24f);
            var input = REPOElement.Label(field.transform, "Input", "", 20f);
            field.inputStringSystem = input.gameObject.AddComponent<REPOInputStringSystem>();
            field.inputStringSystem.inputTMP = input;
            field.inputStringSystem.placeholder = placeholder;
            field.inputStringSystem.SetValue(defaultValue ?? "");
            field.onValueChanged = onValueChanged;
            field.onlyNotifyOnSubmit = onlyNotifyOnSubmit;
            return field;
        }

        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide, bool pageDimmerVisibility = false,
            bool shouldCachePage = false, float spacing = 0f)
        {
            return REPOPopupPage.Make(headerText, presetSide, pageDimmerVisibility, shouldCachePage, spacing);
        }

        // A confirmation popup: the header, the content and two buttons; either answer closes it.
        public static void OpenPopup(string header, Color headerColor, string content, Action onLeftClicked, Action onRightClicked = null)
        {
            var popup = CreateREPOPopupPage(header, REPOPopupPage.PresetSide.Right, true);
            popup.headerTMP.color = headerColor;
            popup.AddElement(parent => CreateREPOLabel(content, parent, new Vector2(20f, 150f)));
            popup.AddElement(parent => CreateREPOButton("YES", () => { popup.ClosePage(false); onLeftClicked?.Invoke(); }, parent, new Vector2(120f, 40f)));
            popup.AddElement(parent => CreateREPOButton("NO", () => { popup.ClosePage(false); onRightClicked?.Invoke(); }, parent, new Vector2(280f, 40f)));
            popup.OpenPage(true);
        }
    }

    // Template slots that MenuLib copies its elements from; this stand-in builds elements in code
    // and only keeps what is stored here.
    internal static class REPOTemplates
    {
        internal static RectTransform simplePageTemplate, buttonTemplate, popupPageTemplate, toggleTemplate, sliderTemplate, labelTemplate, pageDimmerTemplate;
        internal static Transform avatarPreviewTemplate;
    }
}
