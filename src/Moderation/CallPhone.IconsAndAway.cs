/*
 * Draws the phone's round parts, app icons and incoming-call screen with Unity's immediate-mode
 * GUI, and runs the strip of away notifications shown while the phone is closed. Icon prefers art
 * from Art and otherwise paints a coloured tile with a glyph laid out on a 10x10 grid, built from
 * Disc, Handset and the Ui primitives. RingScreen lays out the caller's details above two
 * RoundButtons, and each button routes its action through Do. TickAway runs once per frame: it
 * applies pending settings, clears everything outside a Photon room, and advances the front
 * notification through AdvanceAway. It also holds the game's controls so Esc dismisses the tray
 * instead of opening the pause menu. ClearAway, DismissAway, AdvanceAway and OpenAway share the
 * _awayHead, _awayAge and _awayVisible fields.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LateJoinPlus.Core;
using LateJoinPlus.Lobby;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Moderation
{
    /// <summary>
    /// The call phone and its incoming-call ring, drawn with immediate-mode GUI.
    /// </summary>
    internal static partial class CallPhone
    {
        /// <summary>
        /// A solid, anti-aliased disc tinted with <paramref name="colour"/> - the one primitive the
        /// round parts are built from. The texture is made once and drawn only on repaint.
        /// </summary>
        internal static void Disc(UnityEngine.Rect r, UnityEngine.Color colour)
        {
            // Only the repaint pass draws; the layout and input passes return here, so no texture
            // is built and nothing is drawn on them.
            var e = UnityEngine.Event.current;
            if (e == null || e.type != UnityEngine.EventType.Repaint)
            {
                return;
            }
            // The texture is built lazily on the first repaint and cached in _disc, so every later
            // call reuses it.
            if (_disc == null)
            {
                const int n = 64;
                var alphas = new UnityEngine.Color[n * n];
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        // Offsets are measured from each pixel's centre to the texture's centre;
                        // for example, pixel (0,0) gets dx = dy = -31.5.
                        float dx = x + 0.5f - n / 2f, dy = y + 0.5f - n / 2f;
                        // Alpha is 32 minus the distance, clamped to 0..1. Pixels 32 or more from
                        // the centre are transparent, pixels 31 or less are opaque, and the band
                        // between fades. For pixel (0,0) the distance is about 44.5, so its alpha
                        // is 0.
                        alphas[y * n + x] = new UnityEngine.Color(  // alpha = 1px of antialiased rim
                            1f, 1f, 1f,
                            UnityEngine.Mathf.Clamp01(n / 2f - UnityEngine.Mathf.Sqrt(dx * dx + dy * dy)));
                    }
                }
                _disc = new UnityEngine.Texture2D(n, n, UnityEngine.TextureFormat.RGBA32, false);
                _disc.filterMode = UnityEngine.FilterMode.Bilinear;
                _disc.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                // HideAndDontSave keeps the texture out of the hierarchy and stops scene unloads
                // or UnloadUnusedAssets from freeing it, so the cached reference stays valid.
                _disc.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                _disc.SetPixels(alphas);
                // Passing true for makeNoLongerReadable uploads the pixels and frees the CPU copy,
                // so the texture cannot be read or changed with SetPixels afterwards.
                _disc.Apply(false, true);
            }
            // GUI.color is global state; it is saved and restored so the tint does not leak into
            // later GUI calls.
            var held = UnityEngine.GUI.color;
            UnityEngine.GUI.color = colour;  // the disc carries the alpha; the tint keeps its own
            UnityEngine.GUI.DrawTexture(r, _disc);
            UnityEngine.GUI.color = held;
        }

        /// <summary>An app's square icon, drawn at <paramref name="r"/>.</summary>
        private static void Icon(Tab app, Rect r)
        {
            // Icon uses the same repaint-only guard as Disc.
            var e = UnityEngine.Event.current;
            if (e == null || e.type != UnityEngine.EventType.Repaint)
            {
                return;
            }

            var icon = Art.Get(Art.IconName(app));
            // Drawing the image returns early, so the tile and glyph below are never painted over
            // real art.
            if (icon != null)  // the real icon - the coloured glyph is the fallback
            {
                Ui.Image(r, icon);
                return;
            }

            // the app's base colour
            Color c;
            // Any Tab without a case here gets the brown default, and the default branch of the
            // second switch draws that tab's glyph.
            switch (app)
            {
                case Tab.Calls: c = new Color(0.20f, 0.66f, 0.32f); break;
                case Tab.Info: c = new Color(0.20f, 0.45f, 0.80f); break;
                case Tab.Settings: c = new Color(0.36f, 0.36f, 0.38f); break;
                case Tab.Snake: c = new Color(0.10f, 0.30f, 0.14f); break;
                case Tab.Blocks: c = new Color(0.30f, 0.17f, 0.48f); break;
                case Tab.Hopper: c = new Color(0.12f, 0.27f, 0.42f); break;
                case Tab.Messages: c = new Color(0.16f, 0.62f, 0.30f); break;
                case Tab.GameHub: c = new Color(0.86f, 0.50f, 0.08f); break;
                case Tab.AdminCtrl: c = new Color(0.62f, 0.12f, 0.12f); break;
                case Tab.Raid: c = new Color(0.06f, 0.07f, 0.20f); break;
                case Tab.Rally: c = new Color(0.22f, 0.24f, 0.26f); break;
                case Tab.Loader: c = new Color(0.36f, 0.26f, 0.14f); break;
                case Tab.Duel: c = new Color(0.08f, 0.20f, 0.18f); break;
                case Tab.Merge: c = new Color(0.50f, 0.38f, 0.12f); break;
                case Tab.Echo: c = new Color(0.14f, 0.10f, 0.22f); break;
                case Tab.Flutter: c = new Color(0.15f, 0.42f, 0.55f); break;
                case Tab.Catch: c = new Color(0.30f, 0.10f, 0.26f); break;
                default: c = new Color(0.45f, 0.22f, 0.10f); break;
            }
            // The tile is drawn in four layers: the filled rounded base, a faint highlight strip
            // near the top, a darker band near the bottom, and a transparent panel that adds only
            // a 16% white outline.
            Ui.Panel(r, c, radius: 14f);
            Ui.Line(new Rect(r.x + r.width * 0.16f, r.y + r.height * 0.08f, r.width * 0.68f, r.height * 0.12f), new Color(1f, 1f, 1f, 0.08f));
            Ui.Panel(new Rect(r.x + r.width * 0.12f, r.y + r.height * 0.70f, r.width * 0.76f, r.height * 0.22f), new Color(0f, 0f, 0f, 0.12f), radius: 2f);
            Ui.Panel(r, new Color(0f, 0f, 0f, 0f), Ui.Alpha(Color.white, 0.16f), 14f, 1f);

            // u is one grid unit. For example, a 60px-wide r gives u = 6, so P(2.6, 2.6, 4.8, 4.8)
            // is a 28.8px square inset 15.6px. Heights also use u, so glyphs assume a square r.
            float u = r.width / 10f;  // icons are drawn on a 10x10 grid, scaled to r
            // P maps grid coordinates into r's pixel space.
            Rect P(float x, float y, float width, float height) => new Rect(r.x + x * u, r.y + y * u, width * u, height * u);

            switch (app)
            {
                case Tab.Calls:  // a handset, tilted
                    Handset(P(2.6f, 2.6f, 4.8f, 4.8f), Ink, -45f);
                    break;

                case Tab.Info:  // an "i" in a ring
                    Ui.Panel(P(2.5f, 2.5f, 5f, 5f), new Color(0, 0, 0, 0), Ink, 99f, 2f);
                    Ui.Line(P(4.6f, 3.4f, 0.8f, 0.8f), Ink);
                    Ui.Line(P(4.6f, 4.6f, 0.8f, 2.2f), Ink);
                    break;

                case Tab.Settings:  // a gear
                {
                    var center = r.center;
                    // Each of the eight teeth is drawn upright above the centre after rotating the
                    // GUI matrix by i*45 degrees. The matrix is restored after each tooth so the
                    // rotations do not build up.
                    for (int i = 0; i < 8; i++)
                    {
                        var matrix = UnityEngine.GUI.matrix;
                        UnityEngine.GUIUtility.RotateAroundPivot(i * 45f, center);
                        Ui.Line(new Rect(center.x - 0.6f * u, center.y - 3.3f * u, LargeScale * u, 1.4f * u), Ink);
                        UnityEngine.GUI.matrix = matrix;
                    }

                    // A solid disc forms the gear body, and a smaller disc in the tile colour
                    // reads as its hole.
                    Ui.Panel(P(2.6f, 2.6f, 4.8f, 4.8f), Ink, radius: 99f);
                    Ui.Panel(P(3.9f, 3.9f, 2.2f, 2.2f), c, radius: 99f);
                    break;
                }

                case Tab.Snake:
                    // Seven squares, each 1.1 units apart, form the body. The last one is then
                    // repainted yellow as the head, and a separate red square sits apart from it.
                    foreach (var (x, y) in new[] { (2f, 6.4f), (3.1f, 6.4f), (4.2f, 6.4f), (4.2f, 5.3f), (4.2f, 4.2f), (5.3f, 4.2f), (6.4f, 4.2f) })
                    {
                        Ui.Line(P(x, y, 1f, 1f), new Color(0.45f, 0.9f, 0.45f));
                    }

                    Ui.Line(P(6.4f, 4.2f, 1f, 1f), Ui.Yellow);
                    Ui.Line(P(6.6f, 2f, 0.9f, 0.9f), Ui.Red);
                    break;

                case Tab.Blocks:
                    // Four yellow squares are grouped near the top, and seven light blue ones form
                    // a stepped pile at the bottom.
                    foreach (var (x, y) in new[] { (2.4f, 2.4f), (3.5f, 2.4f), (4.6f, 2.4f), (3.5f, 3.5f) })
                    {
                        Ui.Line(P(x, y, 1f, 1f), Ui.Yellow);
                    }

                    foreach (var (x, y) in new[] { (2.4f, 6.4f), (3.5f, 6.4f), (4.6f, 6.4f), (5.7f, 6.4f), (6.8f, 6.4f), (5.7f, 5.3f), (6.8f, 5.3f) })
                    {
                        Ui.Line(P(x, y, 1f, 1f), new Color(0.37f, 0.84f, 1f));
                    }

                    break;

                case Tab.Hopper:
                    Ui.Line(P(1f, 2f, 8f, 2f), new Color(0.10f, 0.22f, 0.40f));
                    Ui.Line(P(2f, 2.5f, 3f, 1f), new Color(0.6f, 0.4f, 0.2f));
                    Ui.Line(P(1f, 5f, 8f, 2.6f), new Color(0.15f, 0.15f, SlideSeconds));
                    // Draws four short dashes at x = 1.5, 3.5, 5.5 and 7.5.
                    for (int i = 0; i < 4; i++)
                    {
                        Ui.Line(P(1.5f + i * 2f, 6.2f, 1f, 0.3f), Ink);
                    }

                    Ui.Line(P(6f, 5.3f, 1.6f, 0.9f), Ui.Red);
                    Ui.Line(P(4.4f, 7.8f, LargeScale, LargeScale), new Color(0.45f, 0.9f, 0.45f));
                    break;

                case Tab.Messages:  // a speech bubble with a tail and three dots
                    // The bubble and its tail share the Ink colour. The three dots use the tile
                    // colour c, so they read as holes cut into the bubble.
                    Ui.Panel(P(1.8f, 2.4f, 6.4f, 4.4f), Ink, radius: 99f);
                    Ui.Panel(P(2.6f, 5.8f, 1.6f, 1.8f), Ink, radius: 3f);
                    for (int i = 0; i < 3; i++)
                    {
                        Ui.Panel(P(3.3f + i * 1.25f, 4.2f, 0.8f, 0.8f), c, radius: 99f);
                    }

                    break;

                case Tab.GameHub:  // a dark pill chassis with an orange cross and two buttons
                    Ui.Panel(P(LargeScale, 3.3f, 7.6f, 3.8f), Ink, radius: 99f);
                    Ui.Line(P(2.5f, 4.85f, 2.2f, 0.7f), c);
                    Ui.Line(P(3.25f, 4.1f, 0.7f, 2.2f), c);
                    Ui.Panel(P(5.9f, 4f, 1f, 1f), Ui.Red, radius: 99f);
                    Ui.Panel(P(6.9f, 5.1f, 1f, 1f), new Color(0.20f, 0.45f, 0.80f), radius: 99f);
                    break;

                case Tab.AdminCtrl:  // a badge with a cross
                    Ui.Panel(P(2.6f, 1.8f, 4.8f, 4.2f), Ink, radius: 4f);
                    Ui.Panel(P(3.1f, 4.2f, 3.8f, 4f), Ink, radius: 99f);
                    Ui.Line(P(4.6f, 3f, 0.8f, 4.4f), c);
                    Ui.Line(P(3.4f, 4.6f, 3.2f, 0.8f), c);
                    break;

                case Tab.Raid:
                    // For i = 0..5 neither modulo wraps, so the six faint dots step diagonally
                    // from (1, 1.4) to (8.25, 7.9).
                    for (int i = 0; i < 6; i++)
                    {
                        Ui.Line(P(1f + (i * 1.45f % 8f), 1.4f + (i * 1.3f % 7f), 0.35f, 0.35f), new Color(1, 1, 1, 0.6f));
                    }

                    Ui.Line(P(1.8f, 4.4f, 3f, LargeScale), Ink);
                    Ui.Line(P(2.4f, 3.6f, LargeScale, 2.8f), Ink);
                    Ui.Line(P(5.6f, 4.8f, LargeScale, 0.4f), Ui.Yellow);
                    Ui.Line(P(7.4f, 4.8f, LargeScale, 0.4f), Ui.Yellow);
                    Ui.Panel(P(7.2f, 2.2f, 1.6f, 1.6f), Ui.Red, radius: 99f);
                    break;

                case Tab.Rally:
                    Ui.Line(P(1.5f, 0.8f, 7f, 8.4f), new Color(0.13f, 0.13f, 0.14f));
                    // Two columns of dashes, three each, sit at y = LargeScale, LargeScale + 3 and
                    // LargeScale + 6.
                    for (int i = 0; i < 3; i++)
                    {
                        Ui.Line(P(3.75f, LargeScale + i * 3f, 0.3f, 1.5f), Ink);
                        Ui.Line(P(5.95f, LargeScale + i * 3f, 0.3f, 1.5f), Ink);
                    }

                    Ui.Panel(P(4.3f, 5.6f, 1.4f, 2.6f), Ui.Yellow, radius: 3f);
                    Ui.Panel(P(2.1f, 1.6f, 1.4f, 2.4f), Ui.Red, radius: 3f);
                    break;

                case Tab.Loader:
                    Ui.Line(P(5.4f, 5.4f, 3f, 3f), Ui.Alpha(Ui.Yellow, 0.5f));
                    PhoneGames.Bevel(P(1.8f, 1.8f, 3.6f, 3.6f), new Color(0.72f, 0.48f, 0.2f));
                    Ui.Line(P(2.4f, 3.45f, 2.4f, 0.3f), new Color(0.40f, 0.24f, 0.10f));
                    Ui.Panel(P(5.6f, 2.2f, 2.2f, 2.2f), Ink, radius: 99f);
                    break;

                case Tab.Duel:
                    Ui.Line(P(4.85f, 1.8f, 0.3f, 6.4f), new Color(1, 1, 1, 0.35f));
                    Ui.Line(P(1.6f, 2.2f, 0.8f, 3f), Ink);
                    Ui.Line(P(7.6f, 4.6f, 0.8f, 3f), Ink);
                    Ui.Panel(P(5.6f, 3.6f, 1f, 1f), Ui.Yellow, radius: 99f);
                    break;

                case Tab.Merge:
                {
                    var vals = new[] { new Color(0.95f, 0.80f, 0.30f), new Color(0.90f, 0.55f, 0.20f), new Color(0.80f, 0.30f, 0.20f), new Color(1.00f, 0.92f, 0.65f) };
                    // i % 2 picks the column and the integer division i / 2 picks the row, so i =
                    // 3 lands at an offset of (3.3, 3.3): a 2x2 block of bevelled tiles.
                    for (int i = 0; i < 4; i++)
                    {
                        PhoneGames.Bevel(P(1.8f + (i % 2 * 3.3f), 1.8f + (i / 2 * 3.3f), 3f, 3f), vals[i]);
                    }

                    break;
                }

                case Tab.Echo:
                {
                    var cols = new[] { Ui.Green, Ui.Red, Ui.Yellow, new Color(0.30f, 0.55f, 1.00f) };
                    // The four discs sit above, right of, below and left of the grid centre at (5,
                    // 5.2). Only the top one (i == 0) is drawn lightened by 0.35.
                    var at = new[] { new Vector2(5f, 3.2f), new Vector2(7.2f, 5.2f), new Vector2(5f, 7.2f), new Vector2(2.8f, 5.2f) };
                    for (int i = 0; i < 4; i++)
                    {
                        Disc(P(at[i].x - 0.9f, at[i].y - 0.9f, 1.8f, 1.8f), i == 0 ? PhoneGames.Lighter(cols[i], 0.35f) : cols[i]);
                    }

                    break;
                }

                case Tab.Flutter:
                    Ui.Line(P(6.6f, 0.8f, 1.6f, 3f), new Color(0.30f, 0.32f, 0.34f));
                    Ui.Line(P(6.6f, 6.2f, 1.6f, 3f), new Color(0.30f, 0.32f, 0.34f));
                    Ui.Panel(P(2.2f, 4f, 2.6f, 1.8f), Ui.Yellow, radius: 4f);
                    Ui.Line(P(1.6f, 3.4f, 1.6f, 0.35f), Ink);
                    Ui.Line(P(3.8f, 3.4f, 1.6f, 0.35f), Ink);
                    break;

                case Tab.Catch:
                    Ui.Panel(P(4.2f, 1.6f, 1.6f, 1.6f), Ui.Yellow, radius: 99f);
                    Ui.Panel(P(6.6f, 3.4f, LargeScale, LargeScale), new Color(0.5f, 0.9f, 1f), radius: 3f);
                    Ui.Line(P(2.4f, 6.4f, 5.2f, 1.6f), Ink);
                    Ui.Panel(P(2.8f, 7.8f, 1.1f, 1.1f), Ink, radius: 99f);
                    Ui.Panel(P(6.1f, 7.8f, 1.1f, 1.1f), Ink, radius: 99f);
                    break;

                default:
                    var colours = new[] { Ui.Red, Ui.Orange, Ui.Yellow };
                    // Draws three rows of four bars coloured red, orange and yellow from top to
                    // bottom, then a round dot and a wide bar below them.
                    for (int line = 0; line < 3; line++)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            Ui.Line(P(1.6f + i * 1.75f, 1.8f + line * 0.9f, 1.55f, 0.7f), colours[line]);
                        }
                    }

                    Ui.Panel(P(5.4f, 5.8f, 0.9f, 0.9f), Ink, radius: 99f);
                    Ui.Line(P(3.4f, 7.8f, 3.2f, 0.6f), Ink);
                    break;
            }
        }

        /// <summary>A handset glyph, rotated about its centre.</summary>
        private static void Handset(Rect r, Color c, float angle)
        {
            // Handset saves the matrix, rotates about r's centre, draws its three panels on a
            // 10-unit grid of r's width, and then restores the matrix so later GUI drawing is not
            // rotated.
            var matrix = UnityEngine.GUI.matrix;
            UnityEngine.GUIUtility.RotateAroundPivot(angle, r.center);
            float u = r.width / 10f;
            Ui.Panel(new Rect(r.x + 0.5f * u, r.y + 3.6f * u, 2.6f * u, 2.8f * u), c, radius: 4f); // earpiece
            Ui.Panel(new Rect(r.x + 6.9f * u, r.y + 3.6f * u, 2.6f * u, 2.8f * u), c, radius: 4f); // mouthpiece
            Ui.Panel(new Rect(r.x + 1.6f * u, r.y + 3.2f * u, 6.8f * u, 1.8f * u), c, radius: 4f); // the bar between them
            UnityEngine.GUI.matrix = matrix;
        }

        /// <summary>The incoming-call ring: the ringing "phone" takes the whole screen.</summary>
        private static void RingScreen(CallOverlay.RingView ring)
        {
            // Ask separates a call request from an incoming call. OnCall, for requests, and Into,
            // for calls, pick the subtitle.
            string title = ring.Ask ? L.T("CALL REQUEST") : L.T("INCOMING CALL");
            string sub = ring.Ask
                ? (ring.OnCall ? L.T("Wants to join your call") : L.T("Wants a 1-on-1 with you"))
                : (ring.Into ? L.T("Wants you on their call") : L.T("Is calling you"));
            // The drawing runs in a callback that receives the rect r. The two spot names passed
            // last are the same ones the two RoundButtons below register.
            Add(430f, (r) =>
            {
                Ui.Label(new Rect(r.x, r.y + 10 * S, r.width, 20 * S), title, 12, Ui.Muted, UnityEngine.TextAnchor.MiddleCenter);

                // the caller's face
                var c = new Vector2(r.center.x, r.y + 112 * S);
                float face = 96 * S;
                Ui.Panel(new Rect(c.x - face / 2f, c.y - face / 2f, face, face), new Color(0.22f, 0.21f, 0.19f), Ui.Alpha(Ui.Text, 0.25f), radius: 99f);
                string who = PhoneName(ring.Who);
                string ch = Initial(who);
                Ui.Label(new Rect(c.x - face / 2f, c.y - face / 2f, face, face), ch, 35, Ui.Text, UnityEngine.TextAnchor.MiddleCenter, true);
                Ui.Label(new Rect(r.x, r.y + 178 * S, r.width, 30 * S), FitRow(who, Margin, r.width - 10 * S, true), Margin, Ui.Text, UnityEngine.TextAnchor.MiddleCenter, true);
                Ui.Label(new Rect(r.x, r.y + 210 * S, r.width, 18 * S), FitRow(sub, 13, r.width - 10 * S, false), 13, Ui.Muted, UnityEngine.TextAnchor.MiddleCenter);
                var left = ring.Left;
                // The countdown label turns orange once ring.Left drops below 8.
                Ui.Label(new Rect(r.x, r.y + 230 * S, r.width, 18 * S), Calls.Clock(left), 13, left < 8 ? Ui.Orange : Ui.Muted, UnityEngine.TextAnchor.MiddleCenter);

                float b = 66 * S;
                // Both buttons share this top edge, 115*S above the bottom of r, which leaves room
                // for their labels and key chips.
                float buttons = r.yMax - 115 * S;  // a bit of air above each button's key chip; still inside the phone

                // Decline sits at 27% of the width with an upright handset, and Answer at 73% with
                // the handset tilted -45 degrees. Each button passes the spot name that selection
                // and Pressed refer to.
                RoundButton(new Vector2(r.x + r.width * 0.27f, buttons + b / 2f), b, Ui.Red, 0f, L.T("Decline"),
                    ModConfig.CallDeclineKey.Value, "phone:decline", () => Calls.Answer(false), "decline");
                RoundButton(new Vector2(r.x + r.width * 0.73f, buttons + b / 2f), b, Ui.Green, -45f, ring.Ask ? L.T("Accept") : L.T("Answer"),
                    ModConfig.CallAnswerKey.Value, "phone:answer", () => Calls.Answer(true), "answer");
            }, "phone:answer", "phone:decline");
        }

        /// <summary>A round call button with a handset on it, its label and key chip below; a click,
        /// a fake click or the bound key runs <paramref name="real"/>.</summary>
        private static void RoundButton(UnityEngine.Vector2 c, float d, UnityEngine.Color colour, float angle, string label, UnityEngine.KeyCode key, string spot, System.Action real, string what)
        {
            // g is a d-by-d square centred on c; it serves as the drawn disc, the hover area and
            // the click target.
            var g = new Rect(c.x - d / 2, c.y - d / 2, d, d);
            // Hover only counts in mouse mode, so a stale cursor position does not highlight the
            // button during keyboard or pad use.
            bool mouse = UsingMouse && Ui.Hover(g);
            // The rect is registered in Ui.Spots under spot every frame, so the stored position
            // follows the current layout.
            Ui.Spots[spot] = g;
            // The selection ring is drawn only when not using the mouse; it is grown by 5*S on
            // every side so it circles outside the button.
            if (_selected == spot && !UsingMouse)
            {
                float grow = 5 * S;
                Ui.Panel(new Rect(g.x - grow, g.y - grow, g.width + grow * 2, g.height + grow * 2),
                    new UnityEngine.Color(0f, 0f, 0f, 0f), Ui.Text, 99f, 2f);
            }

            // On hover the fill moves 20% of the way towards white.
            Ui.Panel(g, mouse ? UnityEngine.Color.Lerp(colour, UnityEngine.Color.white, 0.2f) : colour, radius: 99f);
            Handset(new Rect(c.x - d * 0.3f, c.y - d * 0.3f, d * 0.6f, d * 0.6f), Ink, angle);
            Ui.Label(new Rect(c.x - d, g.yMax + 6 * S, d * 2, 18 * S), label, 13, Ui.Text, UnityEngine.TextAnchor.MiddleCenter);
            // The key chip is drawn only when a key is bound. Its width is the text width plus
            // 12*S of padding, and it is centred under the button.
            if (key != UnityEngine.KeyCode.None)
            {
                string tag = CallOverlay.KeyCap(key);
                float tag_w = Ui.Width(tag, 11, true) + 12 * S;
                Ui.Key(c.x - tag_w / 2f, g.yMax + 28 * S, 20 * S, tag, null, 11);
            }

            // An invisible GUI.Button catches real clicks. Real clicks, fake clicks and the bound
            // spot's press all take the same path: click sound, LastClicked set, then Do runs the
            // action.
            bool made = UnityEngine.GUI.Button(g, UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none);
            if (made || Ui.FakeClick(g) || Pressed(spot))
            {
                Ui.Click();
                Ui.LastClicked = spot;  // phone tutorial: this click is button-matched (Ui.PhoneClicked)
                Do(what, real);
            }
        }

        /// <summary>Drops every notification and banner and any pending phone request.</summary>
        internal static void ClearAway()
        {
            // The head, age and visibility are reset along with the lists, so AdvanceAway does not
            // keep timing a notification that is gone. Pending admin and notification-time
            // requests and _sure are dropped too.
            Away.Clear();
            Banners.Clear();
            _awayHead = null;
            _awayAge = 0f;
            _awayVisible = false;
            _phoneAdminPending = null;
            _notificationTimePending = null;
            _sure = null;
        }

        /// <summary>How long each notification in the strip stays up before the next replaces it
        /// (PhoneNotificationTime, 2..15s).</summary>
        private static float AwaySeconds
        {
            get
            {
                var time = ModConfig.PhoneNotificationTime;
                // A missing config entry gives 5, and the value is clamped to 2..15; for example,
                // 30 becomes 15 and 1 becomes 2.
                return UnityEngine.Mathf.Clamp(time == null ? 5 : time.Value, 2, 15);
            }
        }

        // whether an away notification may show right now
        private static bool AwayAllowed
        {
            get
            {
                // Any overlay that covers the game, or an open menu, blocks the notification.
                if (!MayOpen || CallOverlay.MenuOpen() || CallOverlay.AnyMenuInLevel() || SemiFunc.RunIsLobbyMenu()
                    || LoadingPlayers.Showing  // the loading ring must never be painted over
                    || LevelUnstick.LoadingLevel
                    || LevelUnstick.WaitedSeconds > 0f  // the cooldown screen overlays the whole game
                    || LateJoinPlus.Lobby.LobbyGate.InTransition)  // the lobby gate's transition overlays the whole game
                {
                    return false;
                }

                // Notifications show only in a level, the shop or the lobby.
                if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())
                {
                    return false;
                }

                // When there is no LevelGenerator instance, nothing is generating, so the
                // notification is allowed.
                return LevelGenerator.Instance == null || LevelGenerator.Instance.Generated;  // not while a level is still generating
            }
        }

        /// <summary>Once-per-frame house-keeping for the away notifications; outside a room
        /// everything is dropped.</summary>
        private static void TickAway()
        {
            // pending phone-admin requests and notification-time changes are handled here too,
            // so they go through even while the screen is hidden
            TickPhoneAdmin();
            if (_notificationTimePending != null)
            {
                // The pending value is cleared before it is applied, so each request is written
                // only once.
                int seconds = _notificationTimePending.Value;
                _notificationTimePending = null;
                var cfg = ModConfig.PhoneNotificationTime;
                if (cfg != null)
                {
                    Do("set phone:notificationtime " + seconds, () => cfg.Value = seconds);
                }
            }

            // Outside a room, everything is cleared every frame, and nothing is advanced or shown.
            if (!PhotonNetwork.InRoom)
            {
                ClearAway();
                return;
            }

            // The timer advances only while the phone is closed, a notification is queued and
            // AwayAllowed holds.
            bool allowed = !IsOpen && Away.Count > 0 && AwayAllowed;
            AdvanceAway(allowed, UnityEngine.Time.unscaledDeltaTime);
            // The hold is renewed every frame while the strip is visible. Typing is excluded so
            // Esc in a text field does not dismiss the tray.
            if (_awayVisible && Away.Count > 0 && !IsOpen && !Typing())
            {
                HoldMenuForAway();
                if (Down(UnityEngine.KeyCode.Escape))
                {
                    DismissAway();
                }
            }
        }

        /// <summary>Esc on a live notification: close the whole tray, not just the head -
        /// otherwise a tray that has filled up cannot be emptied without opening each app.</summary>
        private static void DismissAway()
        {
            // The count is taken before clearing so the log can report it.
            int n = Away.Count;
            Away.Clear();
            _awayHead = null;
            _awayAge = 0f;
            _awayVisible = false;
            Log.Debug("[Phone] Esc closed " + n + " notification(s).");
        }

        // While a tray notification is up, Esc must not pull the pause menu up over it: the
        // game's own controls are held for a short while, renewed every frame.
        private static void HoldMenuForAway()
        {
            var input = InputManager.instance;
            if (input == null)
            {
                return;  // never constructed - the Reflect.Get calls below would throw
            }

            // Reads the input manager's active holds list and its timer by reflection.
            var list = Reflect.Get<System.Collections.Generic.List<InputKey>>(HoldsList, input);
            bool keyboard = list == KeyboardHolds || list == KeyboardHoldsWasd || list == RingHolds;
            // The hold is renewed for 0.2s with RingHolds when the current hold has lapsed or is
            // one of this class's own lists. Because this runs every frame, the hold lasts while
            // the tray is up and ends about 0.2s after. A different list that still has time left
            // is not overridden.
            if (Reflect.Get<float>(HoldsTimer, input) <= 0f || keyboard)
            {
                // renew the hold when it has run out or is one of our own key lists
                input.DisableControlsSpecific(0.2f, RingHolds);
            }
        }

        private static void AdvanceAway(bool allowed, float elapsed)
        {
            // Away is trimmed first, so the head is taken from the trimmed list.
            TrimBanners(Away);
            BannerItem head = Away.Count > 0 ? Away[0] : null;
            // The new front is detected by reference, not by content, so two equal-looking
            // notifications still each get a fresh timer.
            if (!ReferenceEquals(_awayHead, head))
            {
                _awayHead = head;
                _awayAge = 0f;
                _awayVisible = false;  // a new notification slides in fresh
            }

            // On the frame the head changes, _awayVisible has just been cleared, so the age stays
            // 0 for that frame and counting starts on the next one.
            if (allowed && head != null && _awayVisible)
            {
                _awayAge += elapsed;
            }

            // With the default 5s, the front notification is removed once its age reaches 5.36,
            // and the next one becomes the head.
            if (_awayAge >= AwaySeconds + 0.36f)  // the run's length plus its slide-out
            {
                Away.RemoveAt(0);
                _awayAge = 0f;
                _awayHead = Away.Count > 0 ? Away[0] : null;
            }

            // Visibility is recomputed at the end of each tick, so a newly allowed notification
            // becomes visible for the next frame's drawing and aging.
            _awayVisible = allowed && Away.Count > 0;
        }

        /// <summary>Opens the notification at the front: its own app, or a message straight to its thread.</summary>
        private static void OpenAway()
        {
            // OpenAway acts only on a notification that is currently visible, not on one still
            // queued or held back.
            if (!_awayVisible || Away.Count == 0)
            {
                return;
            }

            // The front is removed before opening, so it does not show again after the app opens.
            // A Thread of 0 falls back to opening the app.
            var front = Away[0];
            Away.RemoveAt(0);
            _awayAge = 0f;
            _awayVisible = false;
            if (front.Open == Tab.Messages && front.Thread != 0)
            {
                OpenThread(front.Thread);
            }
            else
            {
                OpenApp(front.Open);
            }
        }
    }
}
