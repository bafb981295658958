namespace LateJoinPlus.Patches.Late;

using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Core;
using UnityEngine;

[HarmonyPatch(typeof(MenuPageEsc), "PlayerGainSlidersUpdate")]
// With many players the pause screen's volume rows run off the top. Each row is placed here from the
// bottom anchor at a fixed pitch, and when the rows do not fit below the top anchor the pitch and the
// rows' scale shrink together so that all of them do.
internal static class PausePlayerListFitPatch
{
    private static readonly FieldInfo SlidersField = AccessTools.Field(typeof(MenuPageEsc), "playerMicGainSliders");

    private const float Bottom = 21f;
    private const float Step = 25f;
    private const float Top = 360f;

    private static void Postfix(MenuPageEsc __instance)
    {
        try
        {
            List<Transform> rows = new List<Transform>();
            // When the field cannot be read, the layout is left as it was.
            IDictionary sliders = SlidersField?.GetValue(__instance) as IDictionary;
            if (sliders == null)
            {
                return;
            }

            foreach (object row in sliders.Values)
            {
                // Entries may be components or GameObjects. Destroyed ones compare equal to null
                // and are skipped.
                Transform transform = row is Component component && component != null
                    ? component.transform
                    : (row is GameObject go && go != null ? go.transform : null);
                if (transform != null)
                {
                    rows.Add(transform);
                }
            }

            if (rows.Count == 0)
            {
                return;
            }

            // Sorted by current height, so the rows keep their bottom-up order.
            rows.Sort((a, b) => a.localPosition.y.CompareTo(b.localPosition.y));
            // The pitch stays 25 while the rows fit between 21 and 360, which holds for up to 14
            // rows (339/13 ≈ 26.1). With 20 rows the pitch is 339/19 ≈ 17.84, giving a scale of
            // about 0.71.
            float pitch = rows.Count > 1 ? Mathf.Min(Step, (Top - Bottom) / (rows.Count - 1)) : Step;
            float scale = pitch / Step;

            for (int i = 0; i < rows.Count; i++)
            {
                Transform row = rows[i];
                Vector3 at = row.localPosition;
                float y = Bottom + pitch * i;

                // Moved only when off by more than a small tolerance, so the transform is not
                // rewritten on every call.
                if (Mathf.Abs(at.y - y) > 0.01f)
                {
                    row.localPosition = new Vector3(at.x, y, at.z);
                }

                if (Mathf.Abs(row.localScale.x - scale) > 0.001f)
                {
                    // Only x and y are scaled. z stays at 1.
                    row.localScale = new Vector3(scale, scale, 1f);
                }
            }
        }
        catch (System.Exception ex)
        {
            Log.Debug("Pause player list layout: " + ex.Message);
        }
    }
}
