/*
 * A Harmony postfix on MenuPageMain.Start adds the LATE JOIN button, while TitleButtons holds
 * helpers for laying out title-row buttons against the page header and other Mod buttons.
 * ToggleFrameBounds scales and shifts a toggle's option boxes back inside its frame every frame.
 * SliderHintPosition pins a hint to its anchored origin every frame.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using TMPro;
using MenuLib.MonoBehaviors;
using LateJoinPlus.Core;
using LateJoinPlus.Moderation;
using static MenuLib.MenuAPI;

namespace LateJoinPlus.Settings
{
    internal static partial class SettingsMenu
    {
        /// <summary>Puts the LATE JOIN button in the main menu.</summary>
        [HarmonyPatch(typeof(MenuPageMain), "Start")]
        internal static class MainMenuPatch
        {
            private static void Postfix(MenuPageMain __instance)
            {
                // A failure here is only logged as a warning, so the game's own Start is not
                // disturbed.
                try { AddMainMenuButton(__instance); }
                catch (Exception ex) { Log.Warn("Could not add the LATE JOIN button to the main menu: " + ex.Message); }
            }
        }
        internal sealed partial class TitleButtons : MonoBehaviour
        {
            /// <summary>
            /// Uses unscaled time so the timestamp ignores Time.timeScale, and clears the report
            /// flag on each enable.
            /// </summary>
            private void OnEnable() { _shownAt = Time.unscaledTime; _reportChecked = false; }
            /// <summary>Rightmost edge of the other title buttons labelled "Mod". Only with SharePermissions installed.</summary>
            private float OtherTitleButtonRight()
            {
                // float.MinValue means no such button, so callers can still combine it with
                // Mathf.Max.
                if (!Hub.SharePermissionsInstalled) return float.MinValue;
                var right = float.MinValue;
                // Passing false skips inactive children. Lj itself is excluded, and the match is
                // an ordinal search for "Mod" followed by a closing colour tag.
                foreach (var b in Page.GetComponentsInChildren<REPOButton>(false))
                    if (b != Lj && b.labelTMP != null && b.labelTMP.text.IndexOf("Mod</color>", StringComparison.Ordinal) >= 0)
                        right = Mathf.Max(right, b.rectTransform.localPosition.x + b.rectTransform.sizeDelta.x);
                return right;
            }
            private static void Place(REPOButton b, float x, float midY)
            {
                // Centres the button vertically on midY, so a height of 40 and a midY of 100 give
                // a y of 80.
                var target = new Vector3(x, midY - b.rectTransform.sizeDelta.y / 2f, 0f);
                // Offsets under 0.5 units (squared 0.25) are left alone, avoiding rewrites every
                // frame.
                if ((b.rectTransform.localPosition - target).sqrMagnitude > 0.25f) b.rectTransform.localPosition = target;
            }
            /// <summary>
            /// Right end of the page header's text in page space (the header's rect when the text bounds are empty).
            /// Also the left edge of that text.
            /// </summary>
            private static bool TitleRight(Transform page, out Vector2 at, out float left)
            {
                at = default;
                left = 0f;
                // Returns false when neither the page nor a parent has a MenuPage with a header.
                var owner = page.GetComponent<MenuPage>() ?? page.GetComponentInParent<MenuPage>();
                var title = owner != null ? owner.menuHeader : null;
                if (title == null) return false;
                // Refreshes the mesh so textBounds match the current text.
                title.ForceMeshUpdate();
                var b = title.textBounds;
                // Zero extents mean no laid-out text, so the rect's edge at its vertical centre is
                // used instead.
                var rightWorld = b.extents.x > 0f
                    ? title.transform.TransformPoint(new Vector3(b.max.x, b.center.y, 0f))
                    : title.rectTransform.TransformPoint(new Vector3(title.rectTransform.rect.xMax, title.rectTransform.rect.center.y, 0f));
                var leftWorld = b.extents.x > 0f
                    ? title.transform.TransformPoint(new Vector3(b.min.x, b.center.y, 0f))
                    : title.rectTransform.TransformPoint(new Vector3(title.rectTransform.rect.xMin, title.rectTransform.rect.center.y, 0f));
                // Converts through world space into the page's local space.
                var local = page.InverseTransformPoint(rightWorld);
                at = new Vector2(local.x, local.y);
                left = page.InverseTransformPoint(leftWorld).x;
                return true;
            }
        }
    }

    /// <summary>Keeps a toggle's option boxes inside its frame: shrinks and shifts them so nothing clips.</summary>
    internal sealed class ToggleFrameBounds : MonoBehaviour
    {
        /// <summary>
        /// All three are null if Find misses. LateUpdate then stops, or Fit skips that part.
        /// </summary>
        private RectTransform frame;     // SliderBG/RawImage (3): the frame
        private RectTransform front;     // Option Box
        private RectTransform behind;    // Option Box Behind
        /// <summary>
        /// Reused by Bounds so each frame allocates no new array.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];

        private void Awake()
        {
            frame = transform.Find("SliderBG/RawImage (3)") as RectTransform;
            front = transform.Find("Option Box") as RectTransform;
            behind = transform.Find("Option Box Behind") as RectTransform;
        }

        private void LateUpdate()
        {
            if (frame == null) return;
            Fit(front);
            Fit(behind);
        }

        private void Fit(RectTransform part)
        {
            if (part == null || !part.gameObject.activeInHierarchy) return;
            var inside = Bounds(part);
            var allowed = frame.rect;
            // Zero-sized boxes are skipped, which also avoids dividing by zero.
            if (inside.width <= 0f || inside.height <= 0f || allowed.width <= 0f || allowed.height <= 0f) return;
            if (inside.width > allowed.width || inside.height > allowed.height)
            {
                var scale = part.localScale;
                // Each axis shrinks by at most its own ratio, so a width of 120 in a frame of 100
                // scales x by about 0.833.
                scale.x *= Mathf.Min(1f, allowed.width / inside.width);
                scale.y *= Mathf.Min(1f, allowed.height / inside.height);
                part.localScale = scale;
                // Recomputed so the shift below uses the shrunk size.
                inside = Bounds(part);
            }
            // Pushes back inside from whichever side overflows, so an xMin of -60 against -50
            // gives a dx of 10.
            float dx = inside.xMin < allowed.xMin ? allowed.xMin - inside.xMin : inside.xMax > allowed.xMax ? allowed.xMax - inside.xMax : 0f;
            float dy = inside.yMin < allowed.yMin ? allowed.yMin - inside.yMin : inside.yMax > allowed.yMax ? allowed.yMax - inside.yMax : 0f;
            // dx and dy are in frame space, so TransformVector converts them before adding them to
            // the world position.
            part.position += frame.TransformVector(new Vector3(dx, dy, 0f));
        }

        private Rect Bounds(RectTransform part)
        {
            part.GetWorldCorners(corners);
            // The box spans all four corners in frame space, so rotation or scale between part and
            // frame is covered.
            var min = (Vector2)frame.InverseTransformPoint(corners[0]);
            var max = min;
            for (int i = 1; i < corners.Length; i++)
            {
                var p = (Vector2)frame.InverseTransformPoint(corners[i]);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }

    /// <summary>Keeps a hint at its anchored origin.</summary>
    internal sealed class SliderHintPosition : MonoBehaviour
    {
        private RectTransform hint;
        private void Awake() { hint = transform as RectTransform; }
        private void LateUpdate()
        {
            // Undoes any drift each frame and writes only when the position differs.
            if (hint != null && hint.anchoredPosition != Vector2.zero) hint.anchoredPosition = Vector2.zero;
        }
    }
}
