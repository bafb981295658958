/*
 * Shows an IMGUI overlay while the game appears stuck on loading, with a button that opens a panel
 * for previewing and sending a bug report. Draw reads Event.current, so it runs inside an IMGUI
 * pass. It checks Stuck, frees or releases the game cursor, and draws either the open button or
 * the Panel. Panel builds the report lazily through Collect, splits its preview into pages with
 * Paginate and Pieces, and hands sending to BugReport.Send on JoinQueue.Runner, whose callback
 * fills _result. All state sits in static fields shared across frames, and Close resets most of
 * it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using LateJoinPlus.Join;
using MenuLib;
using MenuLib.MonoBehaviors;
using MenuLib.Structs;
using Photon.Pun;
using Photon.Voice.PUN;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using Random = UnityEngine.Random;

namespace LateJoinPlus.Moderation
{
    internal static class StuckReport
    {
        /// <summary>
        /// Lines longer than this are cut into pieces before pagination, so a 1,200-char line
        /// becomes pieces of 500, 500 and 200.
        /// </summary>
        private const int LongLineChars = 500;

        // StuckInLoading() is private, so it is called through reflection.
        private static readonly MethodInfo StuckMethod =
            Core.Reflect.Method(typeof(NetworkManager), "StuckInLoading", null);

        /// <summary>
        /// True while the report panel is shown instead of the small open button.
        /// </summary>
        private static bool _open;
        /// <summary>
        /// Remembers that Draw freed the cursor, so it is released exactly once after the overlay
        /// goes away.
        /// </summary>
        private static bool _cursorFreed;
        private static bool _preview;
        /// <summary>
        /// Index of the preview page being shown; it is clamped against Pages on every draw.
        /// </summary>
        private static int _at;
        private static string? _error;
        private static BugReport.Report? _report;
        private static BugReport.Result? _result;
        private static GUIStyle? _text;
        private static GUIStyle? _title;
        private static GUIStyle? _button;
        /// <summary>
        /// Cached preview pages, kept across frames so measuring runs once per preview; only the
        /// preview button clears it.
        /// </summary>
        private static readonly List<string> Pages = new List<string>();

        /// <summary>
        /// Reports stuck if LevelBuild.NoProgress is set or the game's own check says so; any
        /// exception from the reflective call counts as not stuck, which hides the overlay.
        /// </summary>
        private static bool Stuck()
        {
            try
            {
                var manager = NetworkManager.instance;
                return LevelBuild.NoProgress ||
                       manager != null && StuckMethod != null && (bool)StuckMethod.Invoke(manager, null)!;
            }
            catch
            {
                return false;
            }
        }

        internal static void Draw()
        {
            var current = Event.current;
            if (current == null || Core.ModConfig.ReportsEnabled?.Value != true)
            {
                return;
            }

            bool stuck = Stuck();
            // Auto-closes once loading recovers, but not while a send is running or a result is on
            // screen, so the user still sees the outcome.
            if (!stuck && _open && !BugReport.Sending && _result == null)
            {
                Close();
            }

            if (!stuck && !_open)
            {
                if (_cursorFreed)
                {
                    _cursorFreed = false;
                    GameCursor.Release();
                }
                return;
            }

            // Frees the cursor only on Repaint, once per frame rather than on every input or
            // layout event.
            if (current.type == EventType.Repaint)
            {
                _cursorFreed = true;
                GameCursor.Free(0.1f);
            }

            // Scales the layout to a 1080-pixel-high reference with a floor of 0.75; a 720 screen
            // gives 0.667, raised to 0.75, and a 2160 screen gives 2.
            float s = Mathf.Max(0.75f, Screen.height / 1080f);
            Styles(s);
            var saved = GUI.color;
            // Colour and matrix are saved and reset so the overlay draws unscaled and untinted;
            // the finally block restores them for other GUI code.
            var savedMatrix = GUI.matrix;
            GUI.color = Color.white;
            GUI.matrix = Matrix4x4.identity;
            try
            {
                if (_open)
                {
                    Panel(s);
                }
                else if (GUI.Button(new Rect(12f * s, Screen.height - 190f * s, 330f * s, 44f * s),
                        Core.L.T("Stuck? Send a bug report"), _button))
                {
                    // Opening starts a fresh session: no preview, first page, no error, result or
                    // cached report.
                    _open = true;
                    _preview = false;
                    _at = 0;
                    _error = null;
                    _result = null;
                    _report = null;
                }

                GameCursor.Draw();
            }
            catch (BugReport.ReportException ex)
            {
                // A failed collection never closes the panel; the error stays visible.
                _error = ex.Message;
            }
            finally
            {
                GUI.enabled = true;
                GUI.color = saved;
                GUI.matrix = savedMatrix;
            }
        }

        // Splits the preview into pages that fit the panel; long lines are cut into pieces.
        internal static List<string> Paginate(string text, Func<string, float> height, float room)
        {
            var pages = new List<string>();
            var page = new StringBuilder();
            float used = 0f;
            foreach (string piece in Pieces(text))
            {
                float taller = height(piece);
                // A page breaks only when it already holds something, so a piece taller than the
                // room still gets a page of its own. With room 100 and heights 40, 40, 40, the
                // pages hold two pieces and one.
                if (page.Length > 0 && used + taller > room)
                {
                    pages.Add(page.ToString());
                    page.Clear();
                    used = 0f;
                }
                page.Append(piece).Append('\n');
                used += taller;
            }
            if (page.Length > 0)
            {
                pages.Add(page.ToString());
            }
            return pages;
        }

        private static IEnumerable<string> Pieces(string text)
        {
            string source = text ?? "";
            // A single trailing newline is dropped so it doesn't add an empty last line; null or
            // empty text still yields one empty piece and so one page.
            string[] lines = source.EndsWith("\n", StringComparison.Ordinal)
                ? source.Substring(0, source.Length - 1).Split('\n')
                : source.Split('\n');
            foreach (string line in lines)
            {
                string rest = line;
                while (rest.Length > LongLineChars)
                {
                    // If the 500th char is a high surrogate, the cut moves one char earlier so a
                    // surrogate pair is never split across pieces.
                    int cut = char.IsHighSurrogate(rest[LongLineChars - 1]) ? LongLineChars - 1 : LongLineChars;
                    yield return rest.Substring(0, cut);
                    rest = rest.Substring(cut);
                }
                yield return rest;
            }
        }

        private static void Close()
        {
            _open = false;
            _report = null;
            _result = null;
            _error = null;
        }

        private static void Styles(float s)
        {
            int size = Mathf.RoundToInt(18f * s);
            // Styles are rebuilt only when the scaled font size changes, for example after a
            // resolution change.
            if (_text != null && _text!.fontSize == size)
            {
                return;
            }
            // Rich text is off so report text containing angle brackets shows literally.
            _text = new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                wordWrap = true,
                richText = false,
            };
            _text.normal.textColor = Color.white;
            _title = new GUIStyle(_text) { fontSize = Mathf.RoundToInt(26f * s), fontStyle = FontStyle.Bold };
            _title.normal.textColor = new Color(1f, 0.85f, 0.35f);
            _button = new GUIStyle(GUI.skin.button) { fontSize = size, wordWrap = false };
        }

        private static void Collect()
        {
            // Builds the report at most once per session, so the preview and the sent report are
            // the same object until Close or reopening clears it.
            _report ??= BugReport.Build("join:stuck",
                "Stuck on the loading screen.", false, true);
        }

        private static void Panel(float s)
        {
            float w = 860f * s;
            float h = 640f * s;
            var panel = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.color = new Color(0f, 0f, 0f, 0.92f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = Color.white;

            float pad = 24f * s;
            float x = panel.x + pad;
            float inner = w - pad * 2f;
            float y = panel.y + pad;
            GUI.Label(new Rect(x, y, inner, 40f * s), Core.L.T("Send a bug report"), _title);
            y += 48f * s;
            GUI.Label(new Rect(x, y, inner, 56f * s),
                Core.L.T("Goes to a public GitHub page. Nothing is sent until you press Send."), _text);
            y += 62f * s;

            float buttonsY = panel.yMax - pad - 44f * s;
            if (_preview && _report != null)
            {
                // Leaves 80 scaled pixels above the button row for the page counter and the page
                // buttons.
                float room = buttonsY - y - 80f * s;
                if (Pages.Count == 0)
                {
                    Pages.AddRange(Paginate(_report.Preview,
                        line => _text!.CalcHeight(new GUIContent(line.Length == 0 ? " " : line), inner), room));
                }
                _at = Mathf.Clamp(_at, 0, Math.Max(0, Pages.Count - 1));
                GUI.Label(new Rect(x, y, inner, room), Pages.Count > 0 ? Pages[_at] : "", _text);
                GUI.Label(new Rect(x, buttonsY - 78f * s, inner, 26f * s),
                    (_at + 1) + " / " + Pages.Count, _text);
                float half = (inner - 12f * s) / 2f;
                if (_at > 0 && GUI.Button(new Rect(x, buttonsY - 50f * s, half, 40f * s),
                        Core.L.T("Previous preview page"), _button))
                {
                    _at--;
                }
                if (_at + 1 < Pages.Count && GUI.Button(new Rect(x + half + 12f * s, buttonsY - 50f * s, half, 40f * s),
                        Core.L.T("Next preview page"), _button))
                {
                    _at++;
                }
            }
            else if (_result != null)
            {
                GUI.Label(new Rect(x, y, inner, 120f * s),
                    _result!.Ok
                        ? Core.L.F("Sent — report #{0}. Thank you!", _result.Issue)
                        : BugReport.Shown(_result.Error), _text);
            }
            else if (_error != null)
            {
                GUI.Label(new Rect(x, y, inner, 120f * s), BugReport.Shown(_error), _text);
            }
            else if (BugReport.Sending)
            {
                GUI.Label(new Rect(x, y, inner, 40f * s), Core.L.T("Sending…"), _text);
            }
            else if (BugReport.SecondsLeft > 0)
            {
                GUI.Label(new Rect(x, y, inner, 80f * s),
                    Core.L.T("Reports can be sent once every five minutes. The server may ask you to wait longer."), _text);
            }

            float bw = (inner - 24f * s) / 3f;
            bool posted = _result != null && _result!.Ok;
            // Preview is blocked while sending and after a successful post.
            GUI.enabled = !BugReport.Sending && !posted;
            if (GUI.Button(new Rect(x, buttonsY, bw, 44f * s), Core.L.T("Preview what will be sent"), _button))
            {
                Collect();
                _preview = true;
                _at = 0;
                Pages.Clear();
                _result = null;
                _error = null;
            }
            // Send also waits for the cooldown reported by BugReport.SecondsLeft.
            GUI.enabled = !BugReport.Sending && !posted && BugReport.SecondsLeft <= 0;
            if (GUI.Button(new Rect(x + bw + 12f * s, buttonsY, bw, 44f * s), Core.L.T("Send"), _button))
            {
                Send();
            }
            // Close is blocked only while a send is in flight.
            GUI.enabled = !BugReport.Sending;
            if (GUI.Button(new Rect(x + (bw + 12f * s) * 2f, buttonsY, bw, 44f * s), Core.L.T("Close"), _button))
            {
                Close();
            }
            GUI.enabled = true;
        }

        // The send coroutine runs on JoinQueue.Runner.
        private static void Send()
        {
            // Ensures a report exists even when the user sends without previewing.
            Collect();
            var runner = JoinQueue.Runner;
            // Without a runner there is nothing to start the coroutine on, so the panel shows a
            // message and stays open.
            if (runner == null)
            {
                _error = "The report sender isn't ready yet. Please try again.";
                return;
            }
            _preview = false;
            _result = null;
            _error = null;
            // The callback sets _result, which keeps the panel open in Draw and switches Panel to
            // the result message.
            runner.StartCoroutine(BugReport.Send(_report!, result => _result = result));
        }
    }
}
