/*
 * Supplies MenuLib's static widget templates when they are empty or, when the loaded MenuLib
 * module matches a fixed ID, unsuitable. It finds matching objects among the game's menu pages and
 * writes them into MenuLib's template fields through reflection. FillMissing drives each pass: it
 * installs Harmony prefixes once, picks the fields NeedsFill reports, and searches registered
 * pages and then page prefabs with Find. For slider, toggle and label templates it builds adapted
 * copies with WidgetCopy under a hidden persistent holder. The copies lose the game's behaviours
 * and are resized by CompactSlider and CompactToggle against the measured toggle row, so
 * toggleTemplate must hold a usable toggle before a slider is adapted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Core;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LateJoinPlus.Settings
{
    internal static class MenuLibTemplates
    {
        /// <summary>
        /// Inactive, scene-persistent parent of every adapted copy. WidgetCopy creates it on first
        /// use, and NeedsFill uses it to tell whether labelTemplate already points at one of this
        /// class's copies.
        /// </summary>
        private static GameObject _widgetTemplates;
        /// <summary>
        /// Once-only log keys, prefixed "filled:" or "warning:" so that a fill message and a
        /// warning for the same name never block each other. The set is static, so a key lasts for
        /// the whole session.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        /// <summary>
        /// Behaviours removed from every level of an adapted slider copy, leaving only its visual
        /// parts, texts and buttons.
        /// </summary>
        private static readonly Type[] SliderScripts =
        {
            typeof(MenuSliderMicrophone), typeof(MenuSlider), typeof(MenuSetting),
            typeof(MenuSettingElement), typeof(MenuBigSettingText)
        };
        /// <summary>
        /// Behaviours removed in the same way from an adapted toggle copy.
        /// </summary>
        private static readonly Type[] ToggleScripts =
        {
            typeof(AudioButtonPushToTalk), typeof(MenuTwoOptions), typeof(MenuSetting),
            typeof(MenuSettingElement)
        };
        /// <summary>
        /// Child paths a slider must have as RectTransforms before it is adapted; CompactSlider
        /// looks up several of them directly with Find.
        /// </summary>
        private static readonly string[] SliderPaths =
        {
            "SliderBG", "Bar Text", "MaskedText", "Bar Pointer", "Bar/RawImage",
            "Bar/Extra Bar", "BarSize",
            "SliderBG/RawImage (1)", "SliderBG/RawImage (2)", "SliderBG/RawImage (3)",
            "SliderBG/RawImage (4)", "SliderBG/RawImage (5)"
        };

        /// <summary>
        /// The reflection results are held in static readonly fields, so each is computed once, no
        /// later than the first use of Lookups, and is never refreshed.
        /// </summary>
        private static class Lookups
        {
            /// <summary>
            /// This is null when MenuLib's template class cannot be found. Every use below
            /// tolerates that, leaving LegacyWidgets false and Fields empty.
            /// </summary>
            private static readonly Type Templates = AccessTools.TypeByName("MenuLib.REPOTemplates");
            /// <summary>
            /// True only when the loaded MenuLib module's ID equals this fixed value; it gates all
            /// widget adaptation and all runtime prefixes.
            /// </summary>
            internal static readonly bool LegacyWidgets =
                Templates?.Module.ModuleVersionId == new Guid("47458051-189f-4c49-87ce-84823db6c0f5");
            /// <summary>
            /// Keeps only names that exist as static fields of a UnityEngine.Object type, in the
            /// listed order. FillMissing handles them in that order, so toggleTemplate is filled
            /// before sliderTemplate, whose adapted copy is sized from it.
            /// </summary>
            internal static readonly FieldInfo[] Fields = new[]
            {
                "simplePageTemplate", "buttonTemplate", "popupPageTemplate",
                "toggleTemplate", "sliderTemplate", "labelTemplate",
                "pageDimmerTemplate", "avatarPreviewTemplate"
            }
                .Select(name => Templates?.GetField(
                    name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
                .Where(field => field != null && typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType))
                .ToArray();
        }

        /// <summary>
        /// Can be called repeatedly: fields that are already filled are skipped, and a failure on
        /// one field is logged while the others are still tried.
        /// </summary>
        internal static void FillMissing()
        {
            try
            {
                // The runtime prefixes are installed first, even when the menu is not ready yet;
                // Install only does its work once.
                Runtime.Install();
                MenuManager manager = MenuManager.instance;
                // Without registered pages there is nothing to search, so the pass is left for a
                // later call.
                if (manager == null || manager.menuPages == null || manager.menuPages.Count == 0) return;

                FieldInfo[] fields = Lookups.Fields.Where(NeedsFill).ToArray();
                if (fields.Length == 0) return;

                // Registered pages, skipping empty entries and repeats of the same MenuPage.
                MenuPage[] pages = manager.menuPages
                    .Where(entry => entry != null && entry.menuPage != null)
                    .Select(entry => entry.menuPage.GetComponent<MenuPage>())
                    .Where(page => page != null)
                    .Distinct()
                    .ToArray();
                // Loaded lazily below, at most once per pass, and only when a registered page
                // cannot supply a template.
                MenuPage[] scenePages = null;

                foreach (FieldInfo field in fields)
                {
                    try
                    {
                        // Anything other than a live Transform is treated as absent here.
                        Transform current = field.GetValue(null) as Transform;
                        // An existing value is reused as the source; for example, a slider still
                        // carrying the microphone script is copied and stripped. The dimmer is the
                        // exception: it only needs filling when its current value fails IsDimmer,
                        // so it is searched for afresh.
                        Transform source = current != null && field.Name != "pageDimmerTemplate"
                            ? current
                            : Find(field.Name, pages);
                        if (source == null)
                        {
                            // FindObjectsOfTypeAll also returns loaded assets. Pages whose scene
                            // is not valid are those outside any scene, such as prefabs.
                            scenePages ??= Resources.FindObjectsOfTypeAll<MenuPage>()
                                .Where(page => page != null && !page.gameObject.scene.IsValid())
                                .ToArray();
                            source = Find(field.Name, scenePages);
                        }
                        // The field may be typed more narrowly than Transform, for instance as
                        // RectTransform, so the found object must fit that type.
                        if (source == null || !field.FieldType.IsInstanceOfType(source))
                        {
                            WarnOnce(field.Name, "No compatible prefab for " + field.Name + ".");
                            continue;
                        }

                        // The field may have been reloaded while we were searching.
                        if (!NeedsFill(field)) continue;
                        // This is either the source itself or an adapted copy under
                        // _widgetTemplates.
                        Transform replacement = WidgetCopy(field.Name, source);
                        try
                        {
                            field.SetValue(null, replacement);
                            // The value is read back, so a write that has no effect is treated as
                            // a failure.
                            if (field.GetValue(null) != replacement)
                                throw new InvalidOperationException(
                                    "Template write did not stick: " + field.Name);
                        }
                        catch
                        {
                            // Keep the inactive holder while the caller may retry.
                            if (replacement != source && field.GetValue(null) != replacement)
                                UnityEngine.Object.DestroyImmediate(replacement.gameObject);
                            throw;
                        }
                        // Logged once per field for the whole session, even if the field is filled
                        // again later.
                        if (Reported.Add("filled:" + field.Name))
                            Log.Info("[MenuLib compatibility] Filled " + field.Name
                                + " from " + PathOf(replacement) + ".");
                    }
                    catch (Exception exception)
                    {
                        // This shares its key with the "No compatible prefab" warning, so only the
                        // first warning about a given field is ever logged.
                        WarnOnce(field.Name, "Could not fill " + field.Name + ": " + exception);
                    }
                }
            }
            catch (Exception exception)
            {
                // Covers failures outside the per-field loop, such as reading the menu manager or
                // building the page list.
                WarnOnce("templates", "Could not inspect templates: " + exception);
            }
        }

        /// <summary>
        /// Also true for a destroyed Unity object: it compares equal to null through Unity's
        /// overloaded operator even though the reference itself is not null.
        /// </summary>
        private static bool Empty(object value)
        {
            return value == null || value is UnityEngine.Object unityObject && unityObject == null;
        }

        /// <summary>
        /// An empty field always needs filling. A filled field is reconsidered only under
        /// LegacyWidgets, and only when it holds a Transform.
        /// </summary>
        private static bool NeedsFill(FieldInfo field)
        {
            object value = field.GetValue(null);
            if (Empty(value)) return true;
            if (!Lookups.LegacyWidgets || !(value is Transform root)) return false;
            // A slider or toggle still needs work while it carries the microphone or push-to-talk
            // script, which WidgetCopy strips. A label is kept only once it sits under this
            // class's holder, and a dimmer must pass IsDimmer.
            switch (field.Name)
            {
                case "sliderTemplate":
                    return root.GetComponent<MenuSliderMicrophone>() != null;
                case "toggleTemplate":
                    return root.GetComponent<AudioButtonPushToTalk>() != null;
                case "labelTemplate":
                    return _widgetTemplates == null || root.parent != _widgetTemplates.transform;
                case "pageDimmerTemplate":
                    return !IsDimmer(root);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns source unchanged outside LegacyWidgets, or when the field is not a scripted
        /// slider, a scripted toggle or the label. Otherwise it returns a new active copy, or it
        /// throws after destroying the partial copy.
        /// </summary>
        private static Transform WidgetCopy(string field, Transform source)
        {
            // A slider is adapted only while its source still has the microphone script, the same
            // test NeedsFill applies.
            bool slider = field == "sliderTemplate"
                && source.GetComponent<MenuSliderMicrophone>() != null;
            bool toggle = field == "toggleTemplate"
                && source.GetComponent<AudioButtonPushToTalk>() != null;
            bool label = field == "labelTemplate";
            if (!Lookups.LegacyWidgets || (!slider && !toggle && !label)) return source;
            // The layout is checked before anything is copied, so an unexpected hierarchy fails
            // here and not halfway through resizing.
            if (slider && !SliderLayout(source) || toggle && !ToggleLayout(source))
                throw new InvalidOperationException("Unrecognised widget layout: " + field);

            // Because the holder is inactive, copies under it stay inactive in the hierarchy and
            // their behaviours do not start. DontDestroyOnLoad keeps them across scene loads.
            if (_widgetTemplates == null)
            {
                _widgetTemplates = new GameObject("LateJoinPlus MenuLib templates");
                _widgetTemplates.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_widgetTemplates);
            }

            // A label is rebuilt as a bare RectTransform holding only a clone of the source's
            // first text, not as a full copy of the source.
            Transform copy = label
                ? new GameObject(source.name, typeof(RectTransform)).transform
                : UnityEngine.Object.Instantiate(source, _widgetTemplates.transform, false);
            if (label) copy.SetParent(_widgetTemplates.transform, false);
            try
            {
                if (label)
                {
                    TextMeshProUGUI text = UnityEngine.Object.Instantiate(
                        source.GetComponentInChildren<TextMeshProUGUI>(true), copy, false);
                    // Both the holder and its text become 200 by 30, with a bottom-left pivot
                    // placed at the parent's origin.
                    WidgetRect(copy, 200f, 30f, 0f, 0f, 0f, 0f);
                    WidgetRect(text.transform, 200f, 30f, 0f, 0f, 0f, 0f);
                }
                // Labels have nothing to strip. DestroyImmediate removes the scripts at once, so
                // none of them is still present when the copy is resized and returned.
                foreach (Type script in label ? Type.EmptyTypes : slider ? SliderScripts : ToggleScripts)
                    foreach (Component behaviour in copy.GetComponentsInChildren(script, true))
                        UnityEngine.Object.DestroyImmediate(behaviour);

                // A slider copy that lacks a big setting text gets one cloned from its element
                // name. The clone is emptied and its localisation hook is removed, so the game
                // does not refill it.
                if (slider && copy.Find("Big Setting Text") == null)
                {
                    TextMeshProUGUI banner = UnityEngine.Object.Instantiate(
                        copy.Find("Element Name").GetComponent<TextMeshProUGUI>(), copy, false);
                    banner.name = "Big Setting Text";
                    banner.text = "";
                    banner.fontSize = 20f;
                    banner.raycastTarget = false;
                    foreach (LocalizationChangedEvent localized
                        in banner.GetComponents<LocalizationChangedEvent>())
                        UnityEngine.Object.DestroyImmediate(localized);
                }
                if (toggle)
                {
                    // ToggleLayout accepts either naming of the two halves; renaming them to the
                    // short names lets CompactToggle find them in both layouts.
                    Alias(copy, "RawImage (1)", "RawImage (1) Left");
                    Alias(copy, "RawImage (2)", "RawImage (1) Right");
                    // WidgetRowSize runs before the toggle field is replaced, so it measures the
                    // toggle the field still holds.
                    CompactToggle(copy, WidgetRowSize());
                }
                if (slider) CompactSlider(copy, WidgetRowSize());
                // This sets only the copy's own active flag. The copy stays inactive in the
                // hierarchy under the holder, but objects instantiated from it start active.
                copy.gameObject.SetActive(true);
                return copy;
            }
            catch
            {
                // A failed copy is never left under the holder.
                UnityEngine.Object.DestroyImmediate(copy.gameObject);
                throw;
            }
        }

        /// <summary>
        /// The width comes from the current toggleTemplate's "SliderBG/RawImage (3)" bar and the
        /// height from the toggle's own rect. It throws when the field is empty or lacks that bar,
        /// which fails the adaptation.
        /// </summary>
        private static Vector2 WidgetRowSize()
        {
            Transform toggle = Lookups.Fields.First(field => field.Name == "toggleTemplate").GetValue(null) as Transform;
            if (toggle == null || !(toggle.Find("SliderBG/RawImage (3)") is RectTransform bar))
                throw new InvalidOperationException("No toggle row to size the legacy widgets.");
            return new Vector2(bar.rect.width, ((RectTransform)toggle).rect.height);
        }

        /// <summary>
        /// Both anchors sit at the parent's bottom-left, so sizeDelta becomes the exact size.
        /// localPosition is measured from the parent's pivot, so where the root's pivot is (0,0),
        /// child positions count from the row's bottom-left corner.
        /// </summary>
        private static void WidgetRect(Transform part, float width, float height,
            float x, float y, float pivotX = 0.5f, float pivotY = 0.5f)
        {
            RectTransform rect = (RectTransform)part;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(pivotX, pivotY);
            rect.sizeDelta = new Vector2(width, height);
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            rect.localPosition = new Vector3(x, y, 0f);
        }

        /// <summary>
        /// With fit, the text shrinks automatically down to half of size; for example, 18 allows 9
        /// to 18. Text never wraps and ends in an ellipsis when it is too long.
        /// </summary>
        private static void WidgetText(TextMeshProUGUI text, float size,
            TextAlignmentOptions alignment, bool fit = false)
        {
            text.fontSize = size;
            text.enableAutoSizing = fit;
            if (fit) { text.fontSizeMin = size * 0.5f; text.fontSizeMax = size; }
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.alignment = alignment;
            text.margin = Vector4.zero;
        }

        /// <summary>
        /// Lays the slider out in a row of row.x by row.y, with every part at row.y / 2, the
        /// vertical middle. With row.x 300, sliderLeft is 175, the fill starts at 180.3, and the
        /// background is centred at 230.3, so it spans 180.3 to 280.3.
        /// </summary>
        private static void CompactSlider(Transform root, Vector2 row)
        {
            WidgetRect(root, row.x, row.y, 0f, 0f, 0f, 0f);
            float y = row.y / 2f, sliderLeft = row.x - 125f;
            var label = root.Find("Element Name").GetComponent<TextMeshProUGUI>();
            // The label takes the space left of the slider controls; with row.x 300 it is 144 wide
            // and starts at 5.3.
            WidgetRect(label.transform, row.x - 156f, row.y, 5.3f, y, 0f, 0.5f);
            WidgetText(label, 18f, TextAlignmentOptions.MidlineLeft, true);

            Transform box = root.Find("SliderBG");
            WidgetRect(box, 100f, 10f, sliderLeft + 50f + 5.3f, y, 0.5f, 0.5f);
            // These positions are relative to SliderBG's centre. A 15-high image with its pivot at
            // the top, placed at 7.5, spans 7.5 down to -7.5 and so is centred on the background.
            WidgetRect(box.Find("RawImage (2)"), 109.8f, 15f, 0f, 7.5f, 0.5f, 1f);
            WidgetRect(box.Find("RawImage (3)"), 108f, 15f, 0f, 7.5f, 0.5f, 1f);
            WidgetRect(box.Find("RawImage (1)"), 100f, 10f, 0f, 0f, 0.5f, 0.5f);

            Transform fill = root.Find("Bar");
            WidgetRect(fill, 100f, 10f, sliderLeft + 5.3f, y, 0f, 0.5f);
            // The fill's pivot is at its left middle, so an image at y -5 with a bottom-left pivot
            // covers -5 to 5, the bar's full height.
            WidgetRect(fill.Find("RawImage"), 100f, 10f, 0f, -5f, 0f, 0f);
            WidgetRect(root.Find("BarSize"), 100f, 10f, sliderLeft + 5.3f, y, 0f, 0.5f);
            WidgetRect(root.Find("Bar Pointer"), 4f, 10f, sliderLeft - 2f, y, 0f, 0.5f);

            var value = root.Find("Bar Text").GetComponent<TextMeshProUGUI>();
            WidgetRect(value.transform, 100f, row.y, sliderLeft + 50f + 5.3f, y, 0.5f, 0.5f);
            WidgetText(value, 14f, TextAlignmentOptions.Center, true);

            Transform hint = root.Find("MaskedText");
            WidgetRect(hint, 100f, 10f, sliderLeft + 5.3f, y - 5f, 0f, 0f);
            var hintText = hint.GetComponentInChildren<TextMeshProUGUI>(true);
            WidgetRect(hintText.transform, 100f, row.y, 0f, 5f, 0f, 0.5f);
            WidgetText(hintText, 14f, TextAlignmentOptions.Center, true);

            // The first button found goes left of the bar and every later one to its right. With
            // sliderLeft 175, their centres are at 165.3 and 295.3.
            var buttons = root.GetComponentsInChildren<Button>(true);
            for (int index = 0; index < buttons.Length; index++)
            {
                buttons[index].GetComponent<MenuButton>().resizeButton = false;
                WidgetRect(buttons[index].transform, 20f, 20f,
                    sliderLeft + (index == 0 ? -15f : 115f) + 5.3f, y, 0.5f, 0.5f);
                var text = buttons[index].GetComponentInChildren<TextMeshProUGUI>(true);
                WidgetRect(text.transform, 20f, row.y, 0f, 0f, 0.5f, 0.5f);
                WidgetText(text, 26f, TextAlignmentOptions.Midline);
                // Overflow replaces the ellipsis set by WidgetText, so the button's text is never
                // cut short.
                text.overflowMode = TextOverflowModes.Overflow;
            }
            // The banner spans the full row width and is centred 10 units below the row's bottom
            // edge.
            var banner = root.Find("Big Setting Text").GetComponent<TextMeshProUGUI>();
            WidgetRect(banner.transform, row.x, 20f, 5.3f, -10f, 0f, 0.5f);
            WidgetText(banner, 20f, TextAlignmentOptions.Center);
        }

        /// <summary>
        /// The toggle's parts are centred at height 12.3. The first button's left edge is at 137.8
        /// - 137.5 = 0.3 and the second's at 212.644 - 137.5 = 75.144. Each button is 75 wide and
        /// starts at 1.8 with height 21, so it is centred at 12.3 like the rest.
        /// </summary>
        private static void CompactToggle(Transform root, Vector2 row)
        {
            WidgetRect(root, row.x, row.y, 0f, 0f, 0f, 0f);
            Transform option = root.Find("SliderBG");
            float width = row.x - 5f;
            // The option background is row.x - 5 wide and centred at width / 2 - 100, so its left
            // edge sits at -100, where the label also starts.
            WidgetRect(option, width, row.y, width / 2f - 100f, 12.3f, 0.5f, 0.5f);
            WidgetRect(option.Find("RawImage (3)"), width, 23f, 0f, 0f, 0.5f, 0.5f);
            WidgetRect(option.Find("RawImage (2)"), width - 2f, 21f, 0f, 0f, 0.5f, 0.5f);
            var label = root.Find("Element Name").GetComponent<TextMeshProUGUI>();
            WidgetRect(label.transform, 96f, row.y + 10f, -100f, row.y / 2f, 0f, 0.5f);
            WidgetText(label, 18f, TextAlignmentOptions.MidlineLeft, true);
            WidgetRect(root.Find("RawImage"), 150f, 23f, 75f, 12.3f, 0.5f, 0.5f);
            WidgetRect(root.Find("RawImage (1)"), 73f, 21f, 37.8f, 12.3f, 0.5f, 0.5f);
            WidgetRect(root.Find("RawImage (2)"), 74f, 21f, 112.644f, 12.3f, 0.5f, 0.5f);
            WidgetRect(root.Find("Option Box"), 10f, 9.545455f, 137.8f, 12.3f, 0.5f, 0.5f);
            WidgetRect(root.Find("Option Box Behind"), 9.743589f, 9.583333f, 137.8f, 12.3f, 0.5f, 0.5f);

            var buttons = root.GetComponentsInChildren<Button>(true);
            for (int index = 0; index < buttons.Length; index++)
            {
                buttons[index].GetComponent<MenuButton>().resizeButton = false;
                float x = index == 0 ? 137.8f : 212.644f;
                WidgetRect(buttons[index].transform, 75f, 21f, x - 137.5f, 1.8f, 0f, 0f);
                var text = buttons[index].GetComponentInChildren<TextMeshProUGUI>(true);
                // Zero size with anchors running from (0,0) to (1,1) makes the text stretch over
                // exactly its button.
                WidgetRect(text.transform, 0f, 0f, 0f, 0f, 0.5f, 0.5f);
                text.rectTransform.anchorMax = Vector2.one;
                text.rectTransform.anchoredPosition = Vector2.zero;
                WidgetText(text, 18f, TextAlignmentOptions.Midline);
                text.overflowMode = TextOverflowModes.Overflow;
            }
        }

        /// <summary>
        /// Renames actual to expected only when expected is absent; ToggleLayout has already made
        /// sure that one of the two exists.
        /// </summary>
        private static void Alias(Transform root, string expected, string actual)
        {
            if (root.Find(expected) == null) root.Find(actual).name = expected;
        }

        /// <summary>
        /// Counts only active buttons, and each one must have an active text below it.
        /// </summary>
        private static bool WidgetButtons(Transform root)
        {
            Button[] buttons = root.GetComponentsInChildren<Button>();
            return buttons.Length == 2 && buttons.All(button =>
                button.GetComponentInChildren<TextMeshProUGUI>() != null);
        }

        /// <summary>
        /// Every child that CompactSlider and the banner code look up is checked here, so the
        /// adaptation does not reach a missing part.
        /// </summary>
        private static bool SliderLayout(Transform root)
        {
            return HasParts(root, SliderPaths)
                && WidgetButtons(root)
                && root.GetComponent<MenuSelectableElement>() != null
                && root.Find("Element Name")?.GetComponent<TextMeshProUGUI>() != null
                && root.Find("Bar Text")?.GetComponent<TextMeshProUGUI>() != null
                && root.Find("MaskedText")?.GetComponentInChildren<TextMeshProUGUI>() != null;
        }

        /// <summary>
        /// The two halves may carry either pair of names; WidgetCopy renames the long names before
        /// the layout is applied.
        /// </summary>
        private static bool ToggleLayout(Transform root)
        {
            return HasParts(root, "Option Box", "Option Box Behind", "SliderBG", "RawImage",
                "SliderBG/RawImage (2)", "SliderBG/RawImage (3)")
                && WidgetButtons(root)
                && root.Find("Element Name")?.GetComponent<TextMeshProUGUI>() != null
                && (HasParts(root, "RawImage (1)", "RawImage (2)")
                    || HasParts(root, "RawImage (1) Left", "RawImage (1) Right"));
        }

        /// <summary>
        /// Searches inactive descendants too, but keeps only parts whose own object is active,
        /// whatever the state of their parents.
        /// </summary>
        private static IEnumerable<T> Parts<T>(IEnumerable<MenuPage> pages) where T : Component
        {
            return pages.SelectMany(page => page.GetComponentsInChildren<T>(true))
                .Where(part => part != null && part.gameObject.activeSelf);
        }

        /// <summary>
        /// OrderBy with a bool key puts false first and keeps the rest in order, so each ordering
        /// below only moves the preferred pages or parts to the front.
        /// </summary>
        private static Transform Find(string field, MenuPage[] pages)
        {
            switch (field)
            {
                case "simplePageTemplate":
                    return pages.FirstOrDefault(page => page.GetComponent<MenuPageMain>() != null)?.transform;
                case "buttonTemplate":
                    // Prefers buttons on the main page, with its tutorial button first of all, and
                    // skips buttons inside setting, slider or two-option widgets.
                    return Parts<MenuButton>(pages.OrderBy(page => page.GetComponent<MenuPageMain>() == null))
                        .OrderBy(button => button.GetComponentInParent<MenuPageMain>(true)?.tutorialButton != button)
                        .FirstOrDefault(button => button.GetComponent<Button>() != null
                            && button.GetComponentInChildren<TextMeshProUGUI>() != null
                            && button.GetComponentInParent<MenuSettingElement>(true) == null
                            && button.GetComponentInParent<MenuSlider>(true) == null
                            && button.GetComponentInParent<MenuTwoOptions>(true) == null)?.transform;
                case "popupPageTemplate":
                    // Settings pages of the text type are tried first, and the first page that
                    // passes PopupLayout is used.
                    return pages.Where(page => page.GetComponent<MenuPageSettingsPage>() != null)
                        .OrderBy(page => page.GetComponent<MenuPageSettingsPage>().settingType != DataDirector.SettingType.Text)
                        .FirstOrDefault(PopupLayout)?.transform;
                case "toggleTemplate":
                    // Toggles that are input-toggle settings are skipped.
                    return Parts<MenuTwoOptions>(pages)
                        .FirstOrDefault(toggle => toggle.GetComponent<MenuInputToggleSetting>() == null
                            && ToggleLayout(toggle.transform))?.transform;
                case "sliderTemplate":
                    // Microphone sliders come first; under LegacyWidgets, that makes WidgetCopy
                    // adapt the slider it chooses.
                    return Parts<MenuSlider>(pages.Where(page => page.GetComponent<MenuPageSettingsPage>() != null))
                        .OrderBy(slider => slider.GetComponent<MenuSliderMicrophone>() == null)
                        .FirstOrDefault(slider => SliderLayout(slider.transform))?.transform;
                case "labelTemplate":
                    // Looks for a free-standing text inside a scroll box that is not part of any
                    // control, preferring the controls page. If none is found, it falls back to
                    // the first active page header.
                    TextMeshProUGUI label = Parts<TextMeshProUGUI>(pages.OrderBy(page => page.GetComponent<MenuPageSettingsControls>() == null)).FirstOrDefault(text =>
                        text.GetComponentInParent<MenuScrollBox>(true) != null
                        && text.GetComponentInParent<MenuSettingElement>(true) == null
                        && text.GetComponentInParent<MenuSelectableElement>(true) == null
                        && text.GetComponentInParent<MenuButton>(true) == null
                        && text.GetComponentInParent<MenuSlider>(true) == null
                        && text.GetComponentInParent<MenuTwoOptions>(true) == null
                        && text.GetComponentInParent<MenuKeybind>(true) == null);
                    if (label == null)
                        label = pages.Select(page => page.menuHeader).FirstOrDefault(text =>
                            text != null && text.gameObject.activeSelf);
                    return label != null ? label.rectTransform : null;
                case "pageDimmerTemplate":
                    // Settings pages are checked first.
                    return Dimmer(pages.OrderBy(page => page.GetComponent<MenuPageSettings>() == null));
                case "avatarPreviewTemplate":
                    return Avatar(pages.Where(page => page.GetComponent<MenuPageEsc>() != null));
                default:
                    return null;
            }
        }

        /// <summary>
        /// The page must be active, and its header must be the first active text on it. It also
        /// needs a selection box, a "Panel" child, and a scroll box whose scroller, bar, handle,
        /// background and named bar children are all present.
        /// </summary>
        private static bool PopupLayout(MenuPage page)
        {
            MenuScrollBox box = page.GetComponentInChildren<MenuScrollBox>();
            return page.gameObject.activeSelf
                && page.menuHeader != null
                && page.GetComponentInChildren<TextMeshProUGUI>() == page.menuHeader
                && page.GetComponentInChildren<MenuSelectionBox>() != null
                && box != null
                && box.scroller != null
                && box.scroller.parent is RectTransform
                && box.scroller.childCount >= 2
                && box.scrollBar != null
                && box.scrollHandle != null
                && box.scrollBarBackground != null
                && HasParts(page.transform, "Panel")
                && HasParts(box.scrollBar.transform, "Scroll Bar Bg (1)", "Scroll Bar Bg (2)");
        }

        private static bool HasParts(Transform root, params string[] paths)
        {
            // The "is RectTransform" test also rejects paths that are not found.
            return paths.All(path => root.Find(path) is RectTransform);
        }

        private static Transform Dimmer(IEnumerable<MenuPage> pages)
        {
            // Only the direct children of each page are considered.
            return pages.SelectMany(page => page.transform.Cast<Transform>())
                .FirstOrDefault(IsDimmer);
        }

        /// <summary>
        /// A dimmer is an active, near-black image with no text or controls below it that covers
        /// the whole page within one unit; alpha is not checked. On a 960 by 540 page, a 959.5 by
        /// 540 image passes and a 900-wide one does not.
        /// </summary>
        private static bool IsDimmer(Transform root)
        {
            // GetComponentInParent includes root itself.
            MenuPage page = root.GetComponentInParent<MenuPage>(true);
            RawImage image = root.GetComponentInChildren<RawImage>(true);
            if (page == null || !(page.transform is RectTransform panel) || image == null
                || !root.gameObject.activeSelf || !image.gameObject.activeSelf
                || root.GetComponentsInChildren<TMP_Text>(true).Length != 0
                || root.GetComponentsInChildren<MenuSelectableElement>(true).Length != 0
                || root.GetComponentsInChildren<MenuTwoOptions>(true).Length != 0
                || root.GetComponentsInChildren<MenuSettingElement>(true).Length != 0) return false;
            Rect rect = image.rectTransform.rect;
            Color colour = image.color;
            return colour.r <= 0.05f && colour.g <= 0.05f && colour.b <= 0.05f
                && rect.width > 0f && rect.height > 0f
                && rect.width >= panel.rect.width - 1f && rect.height >= panel.rect.height - 1f;
        }

        /// <summary>
        /// Returns the first ancestor of a hover, below its page, that is active and a plain
        /// Transform. Its second child must be a RectTransform holding the hover, and it must also
        /// contain the avatar and the avatar's cameraAndStuff.
        /// </summary>
        private static Transform Avatar(IEnumerable<MenuPage> pages)
        {
            foreach (MenuPage page in pages)
                foreach (PlayerAvatarMenuHover hover in page.GetComponentsInChildren<PlayerAvatarMenuHover>(true))
                {
                    PlayerAvatarMenu avatar = hover.playerAvatarMenu;
                    if (avatar == null || avatar.cameraAndStuff == null) continue;
                    for (Transform current = hover.transform.parent; current != null && current != page.transform;
                        current = current.parent)
                    {
                        if (!current.gameObject.activeSelf || current is RectTransform
                            || current.childCount <= 1 || !(current.GetChild(1) is RectTransform)
                            || !hover.transform.IsChildOf(current.GetChild(1))
                            || !avatar.transform.IsChildOf(current)
                            || !avatar.cameraAndStuff.IsChildOf(current)) continue;
                        return current;
                    }
                }
            return null;
        }

        /// <summary>
        /// Builds the name path from the topmost parent down; a copy under the holder reads
        /// "LateJoinPlus MenuLib templates/" followed by the copy's name.
        /// </summary>
        private static string PathOf(Transform transform)
        {
            var parts = new List<string>();
            for (Transform current = transform; current != null; current = current.parent)
                parts.Add(current.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Drops the game's localisation hooks under root, which would otherwise overwrite this
        /// mod's text with the game's own on every language refresh.
        /// </summary>
        internal static void RemoveLocalization(Transform root)
        {
            if (root == null) return;
            foreach (LocalizationChangedEvent localized in root.GetComponentsInChildren<LocalizationChangedEvent>(true))
                UnityEngine.Object.DestroyImmediate(localized);
        }

        internal static void OpenPage(REPOPopupPage page, bool onTop)
        {
            if (page != null) page.OpenPage(onTop);
        }

        /// <summary>
        /// Puts a slider's hint at its anchored origin; SliderHintPosition keeps it there if
        /// anything moves it later.
        /// </summary>
        internal static void PlaceSliderHint(RectTransform hint)
        {
            if (hint == null) return;
            hint.anchoredPosition = Vector2.zero;
            if (hint.GetComponent<SliderHintPosition>() == null) hint.gameObject.AddComponent<SliderHintPosition>();
        }

        private static void WarnOnce(string key, string message)
        {
            // The "warning:" prefix keeps these keys apart from the "filled:" entries in the same
            // set.
            if (Reported.Add("warning:" + key)) Log.Warn("[MenuLib compatibility] " + message);
        }

        /// <summary>
        /// Harmony prefixes used only with the recognised MenuLib module. Its reflection fields are
        /// resolved once, when Runtime is first used.
        /// </summary>
        private static class Runtime
        {
            /// <summary>
            /// Set before patching starts, so a failed install is never retried.
            /// </summary>
            private static bool _checked;
            /// <summary>
            /// This is a property, so MenuLib's cache field is looked up again on every access.
            /// </summary>
            private static FieldInfo _menuIdCache => AccessTools.Field(
                AccessTools.TypeByName("MenuLib.REPOReflection"), "menuSelectableElement_MenuID");
            private static readonly FieldInfo _menuId =
                Reflect.Field(typeof(MenuSelectableElement), "<menuID>k__BackingField");
            private static readonly FieldInfo _pagePriority =
                Reflect.Field(typeof(MenuPage), "interactionPriority");
            private static readonly MethodInfo _highestPriority =
                Reflect.Method(typeof(MenuManager), "HighestOpenPriority");
            private static Type _popup;

            // MenuLib's MenuID reads a *static* element index that is only
            // valid during construction. Supply the backing field instead, and
            // keep MenuLib popups selectable and in front of the open pages.
            internal static void Install()
            {
                // Runs only for the recognised MenuLib module, and only once.
                if (_checked || !Lookups.LegacyWidgets) return;
                _checked = true;
                try
                {
                    // Install gives up without a warning unless the ID field is a string, no plain
                    // field named menuID exists, and MenuLib's cache field holds a FieldInfo.
                    if (_menuId?.FieldType != typeof(string)) return;
                    if (AccessTools.Field(typeof(MenuSelectableElement), "menuID") != null) return;
                    if (_menuIdCache?.FieldType != typeof(FieldInfo)) return;
                    SupplyMenuId();
                    Harmony harmony = new Harmony("brineno.repo.latejoinplus.menulib.runtime");
                    Type slider = AccessTools.TypeByName("MenuLib.MonoBehaviors.REPOSlider");
                    Type input = AccessTools.TypeByName("MenuLib.MonoBehaviors.REPOInputField");
                    _popup = AccessTools.TypeByName("MenuLib.MonoBehaviors.REPOPopupPage");
                    // Each prefix returns void, so the patched method always runs after it.
                    // SupplyMenuId runs before every Update of MenuLib sliders and input fields,
                    // so the cache is refilled whenever it is found empty.
                    InstallPrefix(harmony, slider, "Update", nameof(SupplyMenuId));
                    InstallPrefix(harmony, input, "Update", nameof(SupplyMenuId));
                    InstallPrefix(harmony, input, "Awake", nameof(InputSelectable));
                    // Covers popup Awake and every MenuPage Start; PopupOrigin itself ignores
                    // anything that is not a popup.
                    InstallPrefix(harmony, _popup, "Awake", nameof(PopupOrigin));
                    InstallPrefix(harmony, typeof(MenuPage), "Start", nameof(PopupOrigin));
                    // The priority prefix is installed only when both reflected members have the
                    // int types it relies on.
                    if (_pagePriority?.FieldType == typeof(int)
                        && _highestPriority?.ReturnType == typeof(int))
                    {
                        InstallPrefix(harmony, AccessTools.TypeByName("MenuLib.MenuAPI"),
                            "OpenMenuPage", nameof(PagePriority), typeof(MenuPage), typeof(bool));
                    }
                }
                catch (Exception exception)
                {
                    MenuLibTemplates.WarnOnce("runtime",
                        "Could not install runtime compatibility: " + exception);
                }
            }

            private static void InstallPrefix(Harmony harmony, Type type,
                string method, string prefix, params Type[] parameters)
            {
                MethodInfo source = AccessTools.Method(type, method, parameters);
                // A method that cannot be found throws and ends Install at that point; patches
                // already applied stay in place.
                if (source == null) throw new MissingMethodException(type?.FullName, method);
                harmony.Patch(source, prefix: new HarmonyMethod(typeof(Runtime), prefix));
            }

            // MenuLib's own property is used instead of recomposing its MenuID string.
            private static void SupplyMenuId()
            {
                try
                {
                    // Writes only into an empty cache and leaves any value already there alone.
                    if (_menuIdCache.GetValue(null) == null)
                        _menuIdCache.SetValue(null, _menuId);
                }
                catch (Exception exception)
                {
                    MenuLibTemplates.WarnOnce("menu-id",
                        "Could not supply the selectable ID field: " + exception);
                }
            }

            private static void InputSelectable(Component __instance)
            {
                // __instance is the patched object, passed in by Harmony; the selectable is added
                // before the input field's own Awake runs.
                if (__instance.GetComponent<MenuSelectableElement>() == null)
                    __instance.gameObject.AddComponent<MenuSelectableElement>();
            }

            // Raise MenuLib popups above the highest open page.
            // Keep this bounded to MenuLib popups.
            private static void PagePriority(MenuPage __0, bool __1)
            {
                MenuManager manager = MenuManager.instance;
                // Only pages with a MenuLib popup component are changed.
                if (manager == null || __0 == null || __0.GetComponent(_popup) == null) return;
                int highest = (int)_highestPriority.Invoke(manager, null);
                // If the highest open priority is 3, a call whose second argument is true gives
                // the popup 3, and a call with false gives it 4.
                _pagePriority.SetValue(__0, highest + (__1 ? 0 : 1));
            }

            // Reset MenuLib popups to the local origin and unit scale.
            private static void PopupOrigin(Component __instance)
            {
                // Ordinary pages, which also reach this prefix through the MenuPage.Start patch,
                // are left untouched.
                if (_popup == null || __instance.GetComponent(_popup) == null) return;
                __instance.transform.localPosition = Vector3.zero;
                __instance.transform.localScale = Vector3.one;
            }
        }
    }
}
