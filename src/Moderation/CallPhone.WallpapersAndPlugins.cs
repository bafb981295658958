/*
 * Shows a notification card for the first entry in Away, a settings row for how long notifications
 * stay up, three animated phone wallpapers, and the plumbing that lets plugin apps run inside the
 * phone. Each wallpaper clips to the given screen rect, fills the space between a top and bottom
 * bar with a 56-band vertical gradient, draws its scene, and undoes every clip and matrix change
 * in finally blocks. On the plugin side, GridPlugin maps a page and slot to an entry in
 * PhoneApps.All, and OpenPlugin stores PluginId and the frame it opened on. PluginPressed,
 * PluginTick and PluginBack then act on that id, and PluginFocus, PluginSubmitted and
 * ReleasePluginText share the text-focus state.
 */
using LateJoinPlus.Core;
using MenuLib;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    internal static partial class CallPhone
    {
        private static void DrawAway()
        {
            // Nothing is drawn while the card is hidden, the list is empty or away cards are not
            // allowed, so Away[0] below is always valid.
            if (!_awayVisible || Away.Count == 0 || !AwayAllowed) return;
            // Resets the GUI matrix and tint so transforms or colors left by earlier drawing do
            // not move or recolor the card.
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
            GUI.depth = -90;
            var position = ModConfig.PhonePosition?.Value ?? ModConfig.PhoneSpot.BottomRight;
            float cardWidth = 280f * S;
            float cardHeight = 64f * S;
            // Picks the card's x from the phone position setting: centered, flush to the left
            // margin, or (for any other value) flush to the right margin.
            float left = position == ModConfig.PhoneSpot.BottomMiddle ? (Screen.width - cardWidth) / 2f
                : position == ModConfig.PhoneSpot.BottomLeft ? Margin * S
                : Screen.width - cardWidth - Margin * S;
            // Ease-out slide-in over the first 0.2 s. At age 0.1 the clamp gives 0.5 and enter = 1
            // - 0.5² = 0.75.
            float enter = 1f - Mathf.Pow(1f - Mathf.Clamp01(_awayAge / 0.20f), 2f);
            // Ease-in slide-out that starts once the card has been fully in for AwaySeconds and
            // lasts SlideSeconds. It stays 0 until then.
            float leave = Mathf.Pow(Mathf.Clamp01((_awayAge - AwaySeconds - 0.20f) / SlideSeconds), 2f);
            // With enter = 0 or leave = 1 the card sits one card height plus margin below its
            // resting spot. With enter = 1 and leave = 0 its bottom rests on Floor(position).
            var card = new Rect(left, Floor(position) - cardHeight + (1f - enter + leave) * (cardHeight + Margin * S), cardWidth, cardHeight);
            var item = Away[0];
            // Drop shadow: the same rect shifted down 2 px (scaled), drawn before the card so the
            // card covers all but its lower edge.
            Ui.Panel(new Rect(card.x, card.y + 2f * S, cardWidth, cardHeight), new Color(0f, 0f, 0f, 0.65f), null, radius: 12f);
            Ui.Panel(card, new Color(0.08f, 0.08f, 0.09f, 0.96f), new Color(0.32f, 0.30f, 0.28f), 12f);
            Icon(item.Open, new Rect(card.x + 10f * S, card.y + 15f * S, 34f * S, 34f * S));
            float textLeft = card.x + 52f * S;
            float textWidth = 158f * S;
            Ui.Label(new Rect(textLeft, card.y + 5f * S, textWidth, 14f * S), FitRow(AppName(item.Open), 9f, textWidth), 9f, Ui.Muted, TextAnchor.MiddleLeft);
            Ui.Label(new Rect(textLeft, card.y + 20f * S, textWidth, 18f * S), FitRow(item.Title, 11f, textWidth, true), 11f, Ui.Text, TextAnchor.MiddleLeft, true);
            Ui.Label(new Rect(textLeft, card.y + 39f * S, textWidth, 16f * S), FitRow(item.Text, 10f, textWidth), 10f, Ui.Text, TextAnchor.MiddleLeft);
            // Shows how many more notifications are queued behind the one on screen, as "+N".
            int remaining = Away.Count - 1;
            if (remaining > 0)
                Ui.Label(new Rect(card.xMax - 58f * S, card.y + 5f * S, 48f * S, 14f * S), "+" + remaining, 9f, Ui.Yellow, TextAnchor.MiddleRight);
            var action = CallOverlay.KeyCap(ModConfig.CallPhoneKey?.Value ?? KeyCode.P) + " · " + L.T("Open");
            Ui.Label(new Rect(card.xMax - 64f * S, card.y + 20f * S, 56f * S, 16f * S), FitRow(action, 10f, 56f * S), 10f, Ui.Yellow, TextAnchor.MiddleCenter, true);
            // With more than one queued item, Escape is labeled as closing them all.
            var dismiss = "Esc · " + (remaining > 0 ? L.T("Close all") : L.T("Close"));
            Ui.Label(new Rect(card.xMax - 64f * S, card.y + 37f * S, 56f * S, 14f * S), FitRow(dismiss, 9f, 56f * S), 9f, Ui.Muted, TextAnchor.MiddleCenter);
            // Countdown bar: full width at age 0.2 s, shrinking linearly to zero width at 0.2 +
            // AwaySeconds, which is when the slide-out begins.
            Ui.Line(new Rect(card.x + 10f * S, card.yMax - 3f * S, (cardWidth - 20f * S) * Mathf.Clamp01(1f - (_awayAge - 0.2f) / AwaySeconds), 2f * S), Ui.Yellow);
        }

        private static void NotificationSetting()
        {
            Add(60f, r =>
            {
                // Falls back to 5 seconds when the config entry is missing.
                int current = ModConfig.PhoneNotificationTime?.Value ?? 5;
                // The slider is limited to 2–15 seconds and rounded to whole seconds.
                int next = Mathf.RoundToInt(Ui.SliderRow(new Rect(r.x, r.y + 2f * S, r.width, 54f * S), L.T("Notification time"), current, 2, 15, L.F("{0} s", current), out _, "phone:notificationtime"));
                Highlight(r, "phone:notificationtime");
                // While this row is selected, a keyboard nudge overrides the slider value and is
                // clamped to the same 2–15 range.
                if (_selected == "phone:notificationtime" && _nudge != 0) next = Mathf.Clamp(current + _nudge, 2, 15);
                // Only records a pending value; nothing is written here when the value is
                // unchanged.
                if (next != current) _notificationTimePending = next;
            }, "phone:notificationtime");
        }

        private static void WallpaperNight(Rect screen)
        {
            // From here on, all coordinates are relative to the screen rect's top-left. The
            // finally block at the end pops this clip even if drawing throws.
            GUI.BeginClip(screen);
            try
            {
                float width = screen.width;
                float height = screen.height;
                // Bar height is capped at half the width and half the height so the top and bottom
                // bars never overlap. At S = 1 on a 200×400 screen it is 26.
                float bar = Mathf.Min(26f * S, Mathf.Min(width / 2f, height / 2f));
                float t = Time.unscaledTime;

                var sky0 = new Color(0.020f, 0.040f, 0.100f);
                var sky1 = new Color(0.050f, 0.100f, 0.220f);
                var sky2 = new Color(0.110f, 0.190f, 0.340f);
                var ridgeFar = new Color(0.050f, 0.080f, 0.150f);
                var ridgeNear = new Color(0.020f, 0.030f, 0.060f);

                // The top bar is a rounded panel twice the bar height; the gradient, which starts
                // at y = bar, paints over its lower half.
                Ui.Panel(new Rect(0, 0, width, bar * 2f), sky0, null, 26f);
                int bands = 56;
                float top = bar, bottom = height - bar;
                for (int i = 0; i < bands; i++)
                {
                    float y0 = top + (bottom - top) * i / bands;
                    float y1 = top + (bottom - top) * (i + 1) / bands;
                    // v is the band's mid-height as a fraction of the full height. Below 0.52 it
                    // blends sky0→sky1, above that sky1→sky2, reaching sky2 at 0.86. With height
                    // 400, a band centered at y = 104 gives v = 0.26, halfway between sky0 and
                    // sky1.
                    float v = (y0 + y1) / 2f / height;
                    var c = v < 0.52f ? Color.Lerp(sky0, sky1, v / 0.52f) : Color.Lerp(sky1, sky2, Mathf.Clamp01((v - 0.52f) / 0.34f));
                    // Bands are floored, ceiled and grown by one pixel so neighbours overlap with
                    // no gaps, then clamped to stay between the bars.
                    float fy0 = Mathf.Max(top, Mathf.Floor(y0));
                    float fy1 = Mathf.Min(bottom, Mathf.Ceil(y1) + 1f);
                    Ui.Line(new Rect(0, fy0, width, fy1 - fy0), c);
                }

                for (int i = 0; i < 20; i++)
                {
                    // The sin-times-large-constant fractional hash gives a fixed pseudo-random
                    // value per index, so stars keep their positions from frame to frame and only
                    // their alpha changes.
                    float seed = Mathf.Repeat(Mathf.Sin(i * 12.9898f) * 43758.5453f, 1f);
                    // Stars fall within the top 40 % of the height, offset 6 px (scaled) down.
                    float seedY = Mathf.Repeat(Mathf.Sin(i * 78.233f) * 12345.678f, 1f) * 0.4f;
                    float size = (i % 6 == 0 ? 2f : 1.3f) * S;
                    float twinkle = 0.2f + 0.35f * Mathf.Abs(Mathf.Sin(t * (0.4f + (i % 4) * 0.2f) + i));
                    float y = 6f * S + seedY * height;
                    // Stars that land within the top bar's height are kept at least one bar width
                    // from each side.
                    float x = y < bar
                        ? bar + seed * (width - 2f * bar - size)
                        : seed * (width - size);
                    Ui.Panel(new Rect(x, y, size, size), new Color(0.88f, 0.94f, 1f, twinkle), null, 99f);
                }

                var moon = new Vector2(width * 0.76f, height * 0.49f);
                float moonSize = 40f * S;
                // Halos are drawn from the largest to the smallest, so the faint layers stack and
                // the glow is brightest near the moon.
                for (int i = 3; i >= 1; i--)
                {
                    float halo = moonSize + i * 15f * S;
                    Ui.Panel(new Rect(moon.x - halo / 2f, moon.y - halo / 2f, halo, halo), new Color(0.7f, 0.85f, 1f, 0.045f), null, 99f);
                }
                Ui.Panel(new Rect(moon.x - moonSize / 2f, moon.y - moonSize / 2f, moonSize, moonSize), new Color(0.96f, 0.95f, 0.84f), null, 99f);
                // The crescent comes from a slightly smaller disc, offset up and left, painted in
                // the sky color at the moon's height. It uses the gradient's lower blend because
                // moon.y is 0.49 of the height, which is below 0.52.
                var moonBack = Color.Lerp(sky0, sky1, Mathf.Clamp01(moon.y / (height * 0.52f)));
                float moonBackSize = moonSize * 0.84f;
                Ui.Panel(new Rect(moon.x - moonSize * 0.22f - moonBackSize / 2f, moon.y - moonSize * 0.12f - moonBackSize / 2f, moonBackSize, moonBackSize), moonBack, null, 99f);

                for (int i = 0; i < 4; i++)
                {
                    float seed = Mathf.Repeat(Mathf.Sin((i + 7) * 12.9898f) * 43758.5453f, 1f);
                    float streak = (64f + i * 16f) * S;
                    float speed = (1.6f + i * 0.45f) * S;
                    float thick = (5.5f + (i % 2) * 2f) * S;
                    // Each cloud streak wraps over the width plus 1.4 streak lengths and is
                    // shifted left by 0.7, so it enters fully off the left edge and leaves fully
                    // off the right.
                    float cycle = width + streak * 1.4f;
                    float x = Mathf.Repeat(seed * cycle + t * speed, cycle) - streak * 0.7f;
                    float y = height * (0.46f + i * 0.038f);
                    var col = new Color(0.55f, 0.7f, 0.92f, 0.10f);
                    Ui.Panel(new Rect(x, y, streak, thick), col, null, 99f);
                    Ui.Panel(new Rect(x + streak * 0.18f, y - thick * 0.45f, streak * 0.52f, thick * 0.9f), col, null, 99f);
                }

                // The skyline is clipped 1 bar above the bottom. The bottom panel drawn last
                // covers the band from height − 2·bar down.
                GUI.BeginClip(new Rect(0, 0, width, height - bar));
                try
                {
                    int slices = 8;
                    float sliceW = width / slices;
                    for (int s = 0; s < slices; s++)
                    {
                        float h = Mathf.Repeat(Mathf.Sin((s + 20) * 12.9898f) * 43758.5453f, 1f);
                        float peakY = height * (0.6f + h * 0.1f);
                        // Each slice is widened by 1 px on the left and 2 px on the right, with
                        // rounding, so neighbouring ridge slices leave no seams.
                        Ui.Line(new Rect(Mathf.Floor(s * sliceW - 1f), peakY, Mathf.Ceil(sliceW + 3f), height - peakY), ridgeFar);
                        // Only slices 1 and 5 get a tower, each with three puffs that rise, grow
                        // and fade.
                        if (s == 1 || s == 5)
                        {
                            float tx = (s + 0.35f) * sliceW;
                            float towerTop = peakY - Margin * S;
                            Ui.Line(new Rect(tx, towerTop, 5f * S, peakY - towerTop + 2f), ridgeFar);
                            for (int p = 0; p < 3; p++)
                            {
                                // phase runs 0→1 about every 8.3 s (1 / 0.12). The three puffs are
                                // a third of a cycle apart, so one is always mid-rise.
                                float phase = Mathf.Repeat(t * 0.12f + p * 0.33f + s * 0.2f, 1f);
                                float size = (7f + phase * 11f) * S;
                                float rx = tx + 2.5f * S + phase * 10f * S - size / 2f;
                                float ry = towerTop - phase * 18f * S - size / 2f;
                                Ui.Panel(new Rect(rx, ry, size, size), new Color(0.65f, 0.75f, 0.9f, (1f - phase) * 0.08f), null, 99f);
                            }
                        }
                    }

                    int ridgeSlices = 6;
                    float ridgeW = width / ridgeSlices;
                    for (int s = 0; s < ridgeSlices; s++)
                    {
                        float h = Mathf.Repeat(Mathf.Sin((s + 40) * 12.9898f) * 43758.5453f, 1f);
                        // Even slices peak 66–73 % of the way down and odd slices 71–77 %, giving
                        // an alternating skyline. Odd slices also get a narrow roof step.
                        float peakY = height * (0.66f + (s % 2 == 0 ? h * 0.07f : 0.05f + h * 0.06f));
                        float rx = Mathf.Floor(s * ridgeW - 1f), rw = Mathf.Ceil(ridgeW + 3f);
                        Ui.Line(new Rect(rx, peakY, rw, height - peakY), ridgeNear);
                        if (s % 2 == 1)
                            Ui.Line(new Rect(rx + rw * 0.18f, peakY - 6f * S, rw * 0.64f, 7f * S), ridgeNear);

                        float windowW = 4.2f * S, windowH = 6f * S;
                        float step = (rw - 10f * S) / 3f;
                        float floorH = 12f * S;
                        for (int f = 0; f < 5; f++)
                        {
                            float wy = peakY + 8f * S + f * floorH;
                            // Stops adding window rows once a window would reach within 1.2 bars
                            // of the bottom.
                            if (wy + windowH > height - bar * 1.2f) break;
                            for (int c = 0; c < 3; c++)
                            {
                                // Key is distinct for each slice, floor and column, so each window
                                // has its own fixed hash.
                                int key = s * 31 + f * 7 + c + 1;
                                float r = Mathf.Repeat(Mathf.Sin(key * 12.9898f) * 43758.5453f, 1f);
                                // Only windows whose hash falls below 0.34 (roughly a third) can
                                // light at all.
                                if (r >= 0.34f) continue;
                                float seed = Mathf.Repeat(Mathf.Sin(key * 78.233f) * 12345.678f, 1f);
                                float wave = Mathf.Sin(t * (0.22f + seed * 0.28f) + seed * 6.283f);
                                // A window is lit while the wave is above −0.2 and fully bright
                                // from about 0.51. SmoothStep softens the fade in and out.
                                float raw = Mathf.Clamp01((wave + 0.2f) * 1.4f);
                                float lit = Mathf.SmoothStep(0f, 1f, raw);
                                if (lit <= 0.02f) continue;
                                // Windows whose key is a multiple of 5 glow blue-white; the rest
                                // glow warm yellow.
                                var wcol = key % 5 == 0 ? new Color(0.65f, 0.88f, 1f, 0.65f * lit) : new Color(1f, 0.82f, 0.36f, 0.82f * lit);
                                Ui.Line(new Rect(rx + 6f * S + c * step, wy, windowW, windowH), wcol);
                            }
                        }
                    }
                }
                finally { GUI.EndClip(); }

                Ui.Panel(new Rect(0, height - bar * 2f, width, bar * 2f), ridgeNear, null, 26f);
            }
            finally { GUI.EndClip(); }
        }

        private static void WallpaperManor(Rect screen)
        {
            GUI.BeginClip(screen);
            try
            {
                float width = screen.width;
                float height = screen.height;
                // Same bar cap as the night wallpaper, so the top and bottom bars never overlap.
                float bar = Mathf.Min(26f * S, Mathf.Min(width / 2f, height / 2f));
                float t = Time.unscaledTime;

                var sky0 = new Color(0.040f, 0.070f, 0.060f);
                var sky1 = new Color(0.100f, 0.160f, 0.140f);
                var sky2 = new Color(0.220f, 0.310f, 0.260f);
                var hillFar = new Color(0.080f, 0.120f, 0.100f);
                var hillNear = new Color(0.050f, 0.075f, 0.060f);
                var tree = new Color(0.025f, 0.040f, 0.032f);
                var deadTree = new Color(0.018f, 0.028f, 0.022f);

                Ui.Panel(new Rect(0, 0, width, bar * 2f), sky0, null, 26f);
                int bands = 56;
                float top = bar, bottom = height - bar;
                for (int i = 0; i < bands; i++)
                {
                    float y0 = top + (bottom - top) * i / bands;
                    float y1 = top + (bottom - top) * (i + 1) / bands;
                    float v = (y0 + y1) / 2f / height;
                    var c = v < 0.52f ? Color.Lerp(sky0, sky1, v / 0.52f) : Color.Lerp(sky1, sky2, Mathf.Clamp01((v - 0.52f) / 0.34f));
                    float fy0 = Mathf.Max(top, Mathf.Floor(y0));
                    float fy1 = Mathf.Min(bottom, Mathf.Ceil(y1) + 1f);
                    Ui.Line(new Rect(0, fy0, width, fy1 - fy0), c);
                }

                // A soft glow made of three faint, nearly round panels, drawn from largest to
                // smallest.
                var cloud = new Vector2(width * 0.56f, height * 0.56f);
                for (int i = 3; i >= 1; i--)
                {
                    float halo = (46f + i * 26f) * S;
                    Ui.Panel(new Rect(cloud.x - halo / 2f, cloud.y - halo / 2f, halo, halo), new Color(0.68f, 0.84f, 0.74f, 0.04f), null, 999f);
                }

                for (int i = 0; i < 5; i++)
                {
                    // Fixed per-index hashes set each bird's start x and height band, so only the
                    // drift and the wing flap change over time.
                    float h = Mathf.Repeat(Mathf.Sin((i + 11) * 12.9898f) * 43758.5453f, 1f);
                    float h2 = Mathf.Repeat(Mathf.Sin((i + 11) * 78.233f) * 12345.678f, 1f);
                    float cycle = width + 28f * S;
                    float x = Mathf.Repeat(h * cycle + t * (3.2f + i * 0.6f) * S, cycle) - 14f * S;
                    float y = height * (0.45f + h2 * 0.11f) + Mathf.Sin(t * LargeScale + i * 1.7f) * 2.5f * S;
                    float len = (4.8f + (i % 2) * LargeScale) * S;
                    float flap = Mathf.Sin(t * (2.1f + (i % 3) * 0.35f) + i * 1.4f) * 16f;
                    // Each wing rotates about the bird's center. The matrix is restored between
                    // wings so the second rotation is not stacked on the first.
                    var oldMatrix = GUI.matrix;
                    try
                    {
                        GUIUtility.RotateAroundPivot(-14f - flap, new Vector2(x, y));
                        Ui.Panel(new Rect(x - len, y - 0.8f * S, len, 1.6f * S), deadTree, null, 99f);
                        GUI.matrix = oldMatrix;
                        GUIUtility.RotateAroundPivot(14f + flap, new Vector2(x, y));
                        Ui.Panel(new Rect(x, y - 0.8f * S, len, 1.6f * S), deadTree, null, 99f);
                    }
                    finally { GUI.matrix = oldMatrix; }
                }

                GUI.BeginClip(new Rect(0, 0, width, height - bar));
                try
                {
                    // Hills are oversized panels with a very large corner radius; only their
                    // rounded tops show inside the clip.
                    Ui.Panel(new Rect(width * 0.14f - width * 0.55f, height * 0.65f, width * 1.1f, width * 1.1f), hillFar, null, 999f);
                    Ui.Panel(new Rect(width * 0.88f - width * 0.50f, height * 0.67f, width * 1f, width * 1f), hillFar, null, 999f);
                    Ui.Panel(new Rect(width * 0.56f - width * 0.55f, height * 0.62f, width * 1.1f, width * 1.1f), hillNear, null, 999f);

                    // td is the unit for the house silhouette; its body, side wing, tower and
                    // chimney are sized in multiples of it.
                    float td = 3.2f * S;
                    float tdx = width * 0.56f - 7.5f * td;
                    float tdy = height * 0.62f - 10.5f * td;
                    Ui.Line(new Rect(tdx, tdy + 4f * td, 10f * td, 8.5f * td), deadTree);
                    Ui.Line(new Rect(tdx - 3f * td, tdy + 6.2f * td, 4f * td, 6.3f * td), deadTree);
                    Ui.Line(new Rect(tdx + 9.2f * td, tdy + 0.8f * td, 4.8f * td, 11.7f * td), deadTree);
                    Ui.Line(new Rect(tdx + 1.4f * td, tdy + 2f * td, 1.5f * td, 3f * td), deadTree);
                    var branch = GUI.matrix;
                    try
                    {
                        float branchW = 7.2f * td;
                        // Squares rotated 45° around their centers form the roof peaks. The matrix
                        // is reset before each one so the rotations do not accumulate.
                        GUIUtility.RotateAroundPivot(45f, new Vector2(tdx + 5f * td, tdy + 4f * td));
                        Ui.Line(new Rect(tdx + 5f * td - branchW / 2f, tdy + 4f * td - branchW / 2f, branchW, branchW), deadTree);
                        GUI.matrix = branch;
                        float offW = 3f * td;
                        GUIUtility.RotateAroundPivot(45f, new Vector2(tdx - 1.5f * td, tdy + 6.2f * td));
                        Ui.Line(new Rect(tdx - 1.5f * td - offW / 2f, tdy + 6.2f * td - offW / 2f, offW, offW), deadTree);
                        GUI.matrix = branch;
                        float dappleW = 3.6f * td;
                        GUIUtility.RotateAroundPivot(45f, new Vector2(tdx + 11.6f * td, tdy + 0.8f * td));
                        Ui.Line(new Rect(tdx + 11.6f * td - dappleW / 2f, tdy + 0.8f * td - dappleW / 2f, dappleW, dappleW), deadTree);
                    }
                    finally { GUI.matrix = branch; }

                    // Two sines at unrelated speeds give an irregular flicker between about 0.52
                    // and 0.96.
                    float candleFlicker = 0.74f + 0.12f * Mathf.Sin(t * 1.9f) + 0.10f * Mathf.Sin(t * 3.3f + 1.1f);
                    var candle = new Rect(tdx + 10.6f * td, tdy + 2.6f * td, 2f * td, 3.2f * td);
                    Ui.Panel(new Rect(candle.center.x - 4f * td, candle.center.y - 4f * td, 8f * td, 8f * td), new Color(1f, 0.52f, 0.12f, 0.18f * candleFlicker), null, 99f);
                    Ui.Panel(candle, new Color(1f, 0.56f, 0.14f, candleFlicker), null, 99f);
                    // Two dark bars crossing the lit rect divide it into panes.
                    Ui.Line(new Rect(candle.center.x - 0.18f * td, candle.y, 0.36f * td, candle.height), deadTree);
                    Ui.Line(new Rect(candle.x, candle.center.y, candle.width, 0.36f * td), deadTree);

                    // Foreground mounds, again large rounded panels; the gravestones below are
                    // placed along their top arcs.
                    Ui.Panel(new Rect(width * 0.22f - width * 0.65f, height * 0.71f, width * 1.30f, width * 1.30f), tree, null, 999f);
                    Ui.Panel(new Rect(width * 0.84f - width * 0.60f, height * 0.73f, width * 1.20f, width * 1.20f), tree, null, 999f);

                    var churchDark = new Color(0.040f, 0.065f, 0.052f);
                    for (int i = 0; i < 4; i++)
                    {
                        float anchor = width * (0.14f + i * 0.22f);
                        float radiusA = width * 0.65f;
                        float radiusB = width * 0.60f;
                        float dxA = anchor - width * 0.22f;
                        float dxB = anchor - width * 0.84f;
                        // Treats each mound as a circle of radius 0.65·width centered at
                        // (0.22·width, 0.71·height + radius) and solves for the arc height at the
                        // anchor x. Positions outside the circle get infinity. For i = 0, dxA =
                        // −0.08·width, so yA ≈ 0.71·height + 0.005·width.
                        float yA = Mathf.Abs(dxA) <= radiusA ? height * 0.71f + radiusA - Mathf.Sqrt(radiusA * radiusA - dxA * dxA) : float.PositiveInfinity;
                        float yB = Mathf.Abs(dxB) <= radiusB ? height * 0.73f + radiusB - Mathf.Sqrt(radiusB * radiusB - dxB * dxB) : float.PositiveInfinity;
                        // The smaller y is the higher of the two mound surfaces, so each stone
                        // stands on whichever mound is on top.
                        float edgeY = Mathf.Min(yA, yB);
                        float trunkW = (7.5f + (i % 2) * 1.5f) * S;
                        float trunkH = (12f + (i % 3) * 2f) * S;
                        var oldMatrix = GUI.matrix;
                        try
                        {
                            // Stones lean alternately left and right, each a bit more than the one
                            // before. The rotation pivots on the ground point so the base stays
                            // put.
                            GUIUtility.RotateAroundPivot((i % 2 == 0 ? -5f : 4.5f) * (1f + i * 0.15f), new Vector2(anchor, edgeY));
                            Ui.Panel(new Rect(anchor - trunkW / 2f, edgeY - trunkH, trunkW, trunkH + 3f * S), churchDark, null, 99f);
                            // Only the second stone gets a cross on top.
                            if (i == 1)
                            {
                                Ui.Line(new Rect(anchor - 0.9f * S, edgeY - trunkH - 5f * S, 1.8f * S, 6f * S), churchDark);
                                Ui.Line(new Rect(anchor - 2.8f * S, edgeY - trunkH - 3.2f * S, 5.6f * S, 1.6f * S), churchDark);
                            }
                        }
                        finally { GUI.matrix = oldMatrix; }
                    }
                }
                finally { GUI.EndClip(); }

                // The bottom bar uses the foreground tree color so it blends with the mounds.
                Ui.Panel(new Rect(0, height - bar * 2f, width, bar * 2f), tree, null, 26f);
            }
            finally { GUI.EndClip(); }
        }

        private static void WallpaperPlain(Rect screen)
        {
            GUI.BeginClip(screen);
            try
            {
                float width = screen.width;
                float height = screen.height;
                float bar = Mathf.Min(26f * S, Mathf.Min(width / 2f, height / 2f));
                float t = Time.unscaledTime;
                // breathe swings 0..1 about every 14 s (2π / 0.45) and drives the warm glow near
                // the bottom.
                float breathe = 0.5f + 0.5f * Mathf.Sin(t * 0.45f);

                var sky0 = new Color(0.060f, 0.060f, 0.070f);
                var sky1 = new Color(0.110f, 0.085f, 0.065f);
                // The lower sky color is tinted toward Ui.Yellow by 9–12 %, following breathe.
                var sky2 = Color.Lerp(new Color(0.180f, 0.125f, 0.080f), Ui.Yellow, 0.090f + 0.030f * breathe);

                Ui.Panel(new Rect(0, 0, width, bar * 2f), sky0, null, 26f);
                int bands = 56;
                float top = bar, bottom = height - bar;
                for (int i = 0; i < bands; i++)
                {
                    float y0 = top + (bottom - top) * i / bands;
                    float y1 = top + (bottom - top) * (i + 1) / bands;
                    float v = (y0 + y1) / 2f / height;
                    var c = v < 0.52f ? Color.Lerp(sky0, sky1, v / 0.52f) : Color.Lerp(sky1, sky2, Mathf.Clamp01((v - 0.52f) / 0.34f));
                    float fy0 = Mathf.Max(top, Mathf.Floor(y0));
                    float fy1 = Mathf.Min(bottom, Mathf.Ceil(y1) + 1f);
                    Ui.Line(new Rect(0, fy0, width, fy1 - fy0), c);
                }

                // Clips to the area between the two bars. Max keeps the height from going negative
                // when the bars fill the screen.
                GUI.BeginClip(new Rect(0, bar, width, Mathf.Max(0f, height - bar * 2f)));
                try
                {
                    // Bar is subtracted because inside the clip, y = 0 is the bottom edge of the
                    // top bar.
                    Vector2 pivot = new Vector2(width * 0.5f, height * (0.5f + 0.020f * Mathf.Sin(t * 0.3f)) - bar);
                    var raysMatrix = GUI.matrix;
                    try
                    {
                        // All three light rays are tilted 24° around a pivot that slowly bobs up
                        // and down; the saved matrix is restored afterwards.
                        GUIUtility.RotateAroundPivot(-24f, pivot);
                        for (int i = 3; i >= 1; i--)
                        {
                            float size = (Margin + i * 24f) * S;
                            float span = width * 1.6f;
                            Ui.Panel(new Rect(pivot.x - span / 2f, pivot.y - size / 2f, span, size), new Color(1f, 0.92f, 0.78f, 0.016f), null, 999f);
                        }
                    }
                    finally { GUI.matrix = raysMatrix; }

                    // A faint layered glow low on the screen, made of three flattened panels from
                    // widest to narrowest.
                    Vector2 orb = new Vector2(width * 0.5f, height * 0.75f - bar);
                    for (int i = 3; i >= 1; i--)
                    {
                        float w = width * (0.42f + i * 0.18f);
                        float h = height * (0.06f + i * 0.04f);
                        Ui.Panel(new Rect(orb.x - w / 2f, orb.y - h / 2f, w, h), Ui.Alpha(Ui.Yellow, 0.022f), null, 999f);
                    }
                }
                finally { GUI.EndClip(); }

                // The bottom bar uses the same breathing sky2, so it matches the end of the
                // gradient.
                Ui.Panel(new Rect(0, height - bar * 2f, width, bar * 2f), sky2, null, 26f);
            }
            finally { GUI.EndClip(); }
        }

        internal static void RefreshApps()
        {
            // Clearing the cached app list makes it rebuild on next use. The page is clamped
            // because the page count may have shrunk.
            _apps = null;
            _page = Mathf.Clamp(_page, 0, PageCount - 1);
        }

        internal static PhoneApps.App GridPlugin(int slot)
        {
            // The first page begins with built-in icons: 2 slots when StaffApp is on, otherwise 1.
            int reserved = StaffApp ? 2 : 1;
            // Page 0 shows plugins in the slots after the built-ins, and page 1 shows none. From
            // page 2, indexes continue after page 0's 4 − reserved plugins at 4 per page. With
            // StaffApp on, page 2 slot 1 gives 4 − 2 + 0 + 1 = 3.
            int index = _page == 0 ? slot - reserved
                : _page >= 2 ? 4 - reserved + (_page - 2) * 4 + slot
                : -1;
            var installed = PhoneApps.All;
            // Empty slots and slots past the end of the installed list return null.
            if (index < 0 || index >= installed.Length) return null;
            return installed[index];
        }

        internal static void OpenPlugin(string id)
        {
            // Unknown ids are ignored, and the current app is left unchanged.
            if (PhoneApps.Find(id) == null) return;
            PluginId = id;
            OpenApp(Tab.Plugin);
            // The opening frame is remembered so PluginPressed ignores input on that frame, and
            // the keypress that opened the plugin does not reach it.
            _pluginOpenedFrame = Time.frameCount;
        }

        internal static bool BackDown() => Input.GetKeyDown(KeyCode.Backspace);

        internal static bool PluginPressed(PhoneButton button)
        {
            // Presses only count while the phone shows the plugin tab, no text field is being
            // typed in, and the plugin was not opened this frame.
            if (!IsOpen || Current != Tab.Plugin || _texting || Time.frameCount == _pluginOpenedFrame) return false;
            // Every button except Back maps directly onto a pad press; Back is read from the
            // Backspace key.
            if (button != PhoneButton.Back) return Press((Pad)button);
            return BackDown();
        }

        private static void PluginTick()
        {
            var plugin = PhoneApps.Find(PluginId);
            // If the plugin is no longer registered, the phone returns to the home screen instead
            // of ticking it.
            if (plugin == null) { GoHome(); return; }
            PhoneApps.Invoke(plugin, plugin.Tick);
        }

        private static bool PluginBack()
        {
            var plugin = PhoneApps.Find(PluginId);
            bool handled = false;
            // The result stays false when the plugin has no Back handler, when the handler returns
            // false, or when the lambda does not run.
            PhoneApps.Invoke(plugin, () => handled = plugin.Back?.Invoke() ?? false);
            return handled;
        }

        internal static void PluginFocus(string name)
        {
            _pluginFocus = name;
            // Focus is applied later: the pending flag marks that a new target, possibly none, is
            // waiting.
            _pluginFocusPending = true;
            if (name == null)
            {
                _texting = false;
                // Clearing focus ends typing. GUI.FocusControl is only called when an IMGUI event
                // is active.
                if (Event.current != null) GUI.FocusControl(null);
            }
        }

        internal static bool PluginSubmitted(string name)
        {
            // One-shot check: a matching name clears the stored submission, so a second call for
            // the same name returns false.
            if (_pluginSubmit != name) return false;
            _pluginSubmit = null;
            return true;
        }

        private static void ReleasePluginText()
        {
            // Drops all plugin text fields and any unread submission. Focus is cleared through
            // PluginFocus so typing also stops.
            PluginFields.Clear();
            _pluginSubmit = null;
            PluginFocus(null);
            _unfocusType = true;
        }
    }
}
