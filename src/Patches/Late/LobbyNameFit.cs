namespace LateJoinPlus.Patches.Late;

using System.Collections.Generic;
using HarmonyLib;
using LateJoinPlus.Moderation;
using TMPro;
using UnityEngine;

// In the lobby the volume rows are narrow: each name is fitted into its slider's bar, and shortened
// with an ellipsis when even the smallest text size does not fit it.
internal static class LobbyNameFit
{
    /// <summary>
    /// The smallest autosize as a share of the full size. It also scales measured widths down to
    /// that size.
    /// </summary>
    private const float SmallestText = 0.55f;

    internal static bool InLobby(MenuSliderPlayerMicGain row)
        => row.GetComponentInParent<MenuPlayerListed>() != null;

    // The slider's bar-size rect marks the bar; while it has no width, the background is used instead.
    private static RectTransform BarOf(MenuSlider slider)
    {
        RectTransform gauge = slider.barSizeRectTransform;
        // A bar one unit wide or less is taken as not yet laid out.
        return gauge != null && gauge.rect.width > 1f
            ? gauge
            : slider.sliderBG as RectTransform;
    }

    // That bar's left and right edges in a text's own coordinates; false when there is no usable bar.
    private static bool BarIn(MenuSlider slider, TMP_Text text, out float left, out float right)
    {
        left = right = 0f;
        RectTransform bar = BarOf(slider);
        if (bar == null)
        {
            return false;
        }

        // Corners is one shared buffer, refilled on each call.
        bar.GetWorldCorners(Corners);
        left = float.PositiveInfinity;
        right = float.NegativeInfinity;
        foreach (Vector3 corner in Corners)
        {
            // Each corner is brought into the text's own space, so the edges compare directly with
            // its rect and margins.
            float x = text.rectTransform.InverseTransformPoint(corner).x;
            left = Mathf.Min(left, x);
            right = Mathf.Max(right, x);
        }

        // A bar 20 units wide or less counts as unusable.
        return right - left > 20f;
    }

    // The name label, its mask copy when the slider's segment text is the label, and any other child
    // text showing the same words, so all of them are fitted the same way.
    private static TMP_Text[] TextsOf(MenuSlider slider)
    {
        TMP_Text nameText = slider.elementNameText;
        List<TMP_Text> texts = new List<TMP_Text> { nameText };
        if (slider.segmentMaskText != null && slider.segmentText == nameText && slider.segmentMaskText != nameText)
        {
            texts.Add(slider.segmentMaskText);
        }

        foreach (TMP_Text extra in slider.GetComponentsInChildren<TMP_Text>(true))
        {
            // Matched by its words, so any child showing the same name is fitted along with the
            // label. Empty texts never match.
            if (!texts.Contains(extra) && !string.IsNullOrEmpty(extra.text) && extra.text == nameText.text)
            {
                texts.Add(extra);
            }
        }

        return texts.ToArray();
    }

    internal static void Apply(MenuSlider slider, int actor, string name, string tags)
    {
        name = name ?? "";

        TMP_Text label = slider.elementNameText;
        int id = label.GetInstanceID();
        // Built once per label and kept by instance id. The set of texts and their full sizes are
        // fixed at that point.
        if (!States.TryGetValue(id, out State state))
        {
            TMP_Text[] texts = TextsOf(slider);
            state = new State { Texts = texts, Full = new float[texts.Length] };
            for (int i = 0; i < texts.Length; i++)
            {
                // Full size is the autosize maximum when autosizing is on, otherwise the current
                // size.
                state.Full[i] = texts[i].enableAutoSizing ? texts[i].fontSizeMax : texts[i].fontSize;
            }

            States[id] = state;
        }

        // Without a usable bar the whole name is shown as it is.
        if (!BarIn(slider, label, out float barLeft, out float barRight))
        {
            string plain = DevBadge.Named(actor, name) + tags;
            foreach (TMP_Text text in state.Texts)
            {
                if (text != null && text.text != plain)
                {
                    text.text = plain;
                }
            }

            return;
        }

        // The name is fitted afresh only when the name, its tags or the layout change.
        Rect box = label.rectTransform.rect;
        // Edges are rounded to whole units, so sub-unit jitter does not trigger a refit.
        string key = name + "|" + tags + "|" + Mathf.RoundToInt(barLeft) + "|" + Mathf.RoundToInt(barRight)
            + "|" + Mathf.RoundToInt(box.xMin) + "|" + Mathf.RoundToInt(box.width);
        if (state.Key != key)
        {
            state.Key = key;

            // Measured on the label at its full size, without autosizing or margins, then restored.
            float frame = 0.04f;
            // 4% of the bar is kept free at each end, leaving 92%. A 200-unit bar leaves 184.
            float barRoom = (barRight - barLeft) * (1f - frame * 2f);
            bool wasAutosizing = label.enableAutoSizing;
            float wasSize = label.fontSize;
            Vector4 wasMargin = label.margin;
            label.enableAutoSizing = false;
            // The width is measured at full size with the side margins off, so the previous fit
            // does not skew it. That width × 0.55 stands for the width at the smallest size: a
            // name 300 wide counts as 165, which fits in 184.
            label.fontSize = state.Full[0];
            label.margin = new Vector4(0f, wasMargin.y, 0f, wasMargin.w);

            // Shortened only where even the smallest text size is too wide for the bar.
            state.Text = PausePlayers.CutToFit(name, tags, barRoom, 4,
                n => DevBadge.Named(actor, n), text => label.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x * SmallestText);

            // Restored before the texts are refit, so the label's settings are unchanged outside
            // this block.
            label.margin = wasMargin;
            label.enableAutoSizing = wasAutosizing;
            label.fontSize = wasSize;
            for (int i = 0; i < state.Texts.Length; i++)
            {
                TMP_Text text = state.Texts[i];
                // Texts without a usable bar of their own keep their current settings.
                if (text == null || !BarIn(slider, text, out float left, out float right))
                {
                    continue;
                }

                Rect rect = text.rectTransform.rect;
                // The margins push each side in to the bar's edge plus the inset, capped at 45% of
                // the width. A rect from -100 to 100 with the bar from -60 to 80 gets an inset of
                // 5.6, giving margins of 45.6 and 25.6.
                float inset = (right - left) * frame;
                // Margins that keep the text within the bar, each at most under half the text's width.
                float pad = Mathf.Clamp(left - rect.xMin + inset, 0f, rect.width * 0.45f);
                float end = Mathf.Clamp(rect.xMax - right + inset, 0f, rect.width * 0.45f);

                text.enableWordWrapping = false;
                // Overflow rather than ellipsis, because the name has already been cut to fit.
                text.overflowMode = TextOverflowModes.Overflow;
                text.fontSizeMax = state.Full[i];
                text.fontSizeMin = state.Full[i] * SmallestText;
                text.enableAutoSizing = true;
                text.margin = new Vector4(pad, text.margin.y, end, text.margin.w);

                // Cleared and set again so the text is laid out anew with its new settings.
                text.text = "";
                text.text = state.Text;
                text.ForceMeshUpdate(false, false);
            }

            // Logged once per label.
            if (!state.Logged)
            {
                state.Logged = true;
                Core.Log.Debug("Lobby volume bar: " + state.Texts.Length + " name text(s), bar "
                    + (barRight - barLeft).ToString("0") + " wide, name box " + box.width.ToString("0")
                    + ", now " + label.fontSize.ToString("0.#") + " of " + state.Full[0].ToString("0.#") + ".");
            }
        }

        // On every call, any text changed since the fit gets the fitted name back. An unchanged
        // text is not reassigned.
        foreach (TMP_Text text in state.Texts)
        {
            if (text != null && text.text != state.Text)
            {
                text.text = state.Text;
            }
        }
    }

    private static readonly Dictionary<int, LobbyNameFit.State> States = new Dictionary<int, LobbyNameFit.State>();
    private static readonly Vector3[] Corners = new Vector3[4];

    private sealed class State
    {
        internal TMP_Text[] Texts;
        internal float[] Full;
        internal string Key;
        internal string Text;
        internal bool Logged;
    }
}
