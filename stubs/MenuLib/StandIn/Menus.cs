// Stand-in harness for MenuLib (not part of MenuLib): lists open pages and their elements, presses elements by text, types into fields and runs the stored menu builders.
using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib.MonoBehaviors;
using UnityEngine;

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

        // Presses the first pressable element whose text contains `text` (ignoring case): on the
        // open pages from the top one down, or, with no page open, among the active elements
        // outside pages (the buttons put on the game's menus). False when nothing matches.
        public static bool Press(string text)
        {
            var candidates = REPOPopupPage.Opened.Count > 0
                ? OpenPages.Reverse().SelectMany(page => Elements(page).Select(entry => entry.Element))
                : REPOElement.Made.Where(element => element != null && element.gameObject.activeInHierarchy
                    && element.GetComponentInParent<REPOPopupPage>(true) == null);
            foreach (var element in candidates.ToList())
                if (element.Shown.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 && element.Press()) return true;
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

        // Runs the builders added with MenuAPI.AddElementToLobbyMenu, as MenuLib does when the
        // game's lobby page opens.
        public static void BuildLobbyMenu(Transform parent)
        {
            foreach (var builder in MenuAPI.LobbyMenuBuilders.ToList()) builder(parent);
        }

        // Runs the builders added with MenuAPI.AddElementToEscapeMenu, as MenuLib does when the
        // game's escape page opens.
        public static void BuildEscapeMenu(Transform parent)
        {
            foreach (var builder in MenuAPI.EscapeMenuBuilders.ToList()) builder(parent);
        }
    }
}
