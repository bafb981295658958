// Stand-in harness for MenuLib (not part of MenuLib): lists open pages and their elements, presses elements (and the game's buttons) by text and types into fields.
using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib.MonoBehaviors;

namespace MenuLib.StandIn
{
    public static class Menus
    {
        // The open popup pages, bottom first (the last one is on top).
        public static IReadOnlyList<REPOPopupPage> OpenPages => REPOPopupPage.Opened.Where(page => page != null).ToList();

        // The active REPO* elements under the page, in hierarchy order, with the text they show.
        public static IReadOnlyList<(REPOElement Element, string Text)> Elements(REPOPopupPage page)
        {
            return page.GetComponentsInChildren<REPOElement>(false).Select(element => (element, element.Shown)).ToList();
        }

        // Presses the first pressable element whose text is `text` (ignoring case and the text's
        // surrounding spaces), else the first that starts with it (a label with a count after it),
        // else the first that contains it: on the open pages from the top one down, or, with no
        // page open, among the active elements outside pages (the buttons put on the game's menus)
        // and the game's own buttons on its open pages. False when nothing matches.
        public static bool Press(string text)
        {
            var candidates = REPOPopupPage.Opened.Count > 0
                ? OpenPages.Reverse().SelectMany(page => Elements(page).Select(entry => entry.Element))
                : REPOElement.Made.Where(element => element != null && element.gameObject.activeInHierarchy
                    && element.GetComponentInParent<REPOPopupPage>(true) == null);
            var pressable = candidates.Select(element => (element.Shown, (Func<bool>)element.Press)).ToList();
            // The game's buttons that show a text; MenuLib's own buttons carry one without.
            if (REPOPopupPage.Opened.Count == 0)
                pressable.AddRange(UnityEngine.Object.FindObjectsOfType<MenuButton>().Where(button => !string.IsNullOrEmpty(button.buttonTextString))
                    .Select(button => (button.buttonTextString, (Func<bool>)(() => { button.OnSelect(); return true; }))));
            foreach (var matches in new Func<string, bool>[] { shown => string.Equals(shown.Trim(), text, StringComparison.OrdinalIgnoreCase),
                         shown => shown.StartsWith(text, StringComparison.OrdinalIgnoreCase), shown => shown.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 })
                foreach (var (shown, press) in pressable)
                    if (matches(shown) && press()) return true;
            return false;
        }

        // Types into the focused input field, or the first field on the top page; a trailing line
        // break submits. False when there is no field.
        public static bool Type(string text)
        {
            var fields = REPOElement.Made.OfType<REPOInputField>().Where(field => field != null && field.gameObject.activeInHierarchy).ToList();
            var field = fields.FirstOrDefault(f => f.inputStringSystem.isFocused);
            if (field == null && REPOPopupPage.Opened.Count > 0)
                field = Elements(REPOPopupPage.Opened[REPOPopupPage.Opened.Count - 1]).Select(entry => entry.Element).OfType<REPOInputField>().FirstOrDefault();
            if (field == null) return false;
            field.inputStringSystem.isFocused = true;
            field.Type(text);
            return true;
        }
    }
}
