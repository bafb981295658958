/*
 * Re-lays out the lobby player list after each row's game Update so that more than the usual
 * number of rows can fit. The Postfix rebuilds shared per-row state at most once per frame, or
 * sooner when the parent list or its child count changes, and then applies or restores each row
 * depending on the shared _pack flag. RowState snapshots each row's geometry, name-text settings,
 * focus points and dark backing graphics when the row is first measured, so Restore can put them
 * back once packing stops or the row leaves the lobby. Panel and Choose turn the space between the
 * list top and the lobby buttons into a column count and scale.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LateJoinPlus.Core;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LateJoinPlus.Patches.Late
{
    [HarmonyPatch(typeof(MenuPlayerListed), nameof(MenuPlayerListed.Update))]
    internal static partial class LobbyPlayerListFitPatch
    {
        /// <summary>
        /// Row counts up to this value keep the unscaled Step spacing in StepFor.
        /// </summary>
        private const int NativeLimit = 6;
        /// <summary>
        /// Unscaled height of one row in list-space units, used both as the default row height and
        /// as the height Choose scales.
        /// </summary>
        private const float Step = 32f;
        private const float MinimumScale = 0.6f;
        /// <summary>
        /// Upper bound on any scale Choose returns, so rows never grow past this even when there is
        /// spare room.
        /// </summary>
        private const float PreferredScale = 0.85f;
        /// <summary>
        /// Gaps are in list-space units and are subtracted once for each gap between columns
        /// (ColumnGap) or rows (RowGap) before dividing the remaining space.
        /// </summary>
        private const float ColumnGap = 8f;
        private const float RowGap = 1f;
        /// <summary>
        /// Space kept between the highest lobby button found by Panel and the bottom of the usable
        /// area.
        /// </summary>
        private const float ButtonGap = 4f;
        /// <summary>
        /// Height Panel assumes below the list top when no lobby button overlaps the list
        /// horizontally.
        /// </summary>
        private const float FallbackRoom = 205f;
        private const float ScreenMargin = 8f;
        private const float QuietGreyGame = 0.2f;
        private const float QuietGreyShown = 0.45f;
        private const float BackingAlpha = 0.9f;

        /// <summary>
        /// Per-row sort key read through a Harmony field ref; CompareRows orders rows by it.
        /// </summary>
        private static readonly AccessTools.FieldRef<MenuPlayerListed, int> ListSpot =
            AccessTools.FieldRefAccess<MenuPlayerListed, int>("listSpot");
        /// <summary>
        /// These reflection lookups may be null, so every use goes through ?. or a null check.
        /// </summary>
        private static readonly FieldInfo FocusField =
            AccessTools.Field(typeof(MenuPlayerHead), "focusPoint");
        private static readonly FieldInfo MyFocusField =
            AccessTools.Field(typeof(MenuPlayerHead), "myFocusPoint");
        private static readonly FieldInfo RowMidField =
            AccessTools.Field(typeof(MenuPlayerListed), "midScreenFocus");
        /// <summary>
        /// Keyed by the row component and kept across frames, so the snapshot taken when a row is
        /// first measured is what Restore writes back.
        /// </summary>
        private static readonly Dictionary<MenuPlayerListed, RowState> States =
            new Dictionary<MenuPlayerListed, RowState>();
        private static readonly List<RowState> Rows = new List<RowState>();
        private static readonly List<MenuPlayerListed> Remove = new List<MenuPlayerListed>();
        private static readonly List<MenuButton> Buttons = new List<MenuButton>();
        private static readonly List<TMP_Text> ButtonLabels = new List<TMP_Text>();
        /// <summary>
        /// Reused buffer for GetWorldCorners in RectIn; each call overwrites all four entries
        /// before reading them.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Last list seen; Postfix re-prepares when it changes, and Panel measures a real row only
        /// for a list other than this one.
        /// </summary>
        private static Transform _list;
        /// <summary>
        /// Together with _list, these make PrepareRows run once per frame unless the child count
        /// changes mid-frame.
        /// </summary>
        private static int _frame = -1;
        private static int _childCount = -1;
        private static int _generation;
        private static bool _pack;
        /// <summary>
        /// Starts far in the past so the first caught error is logged at once; later ones are
        /// logged at most every 120 frames.
        /// </summary>
        private static int _errorFrame = -1000;
        /// <summary>
        /// Default row box, one Step tall and hanging below y = 0, used by Panel until a real row
        /// can be measured.
        /// </summary>
        private static Rect _nativeBox = new Rect(0f, -Step, 320f, Step);

        /// <summary>
        /// Snapshot of one transform's local position, scale and, for RectTransforms, sizeDelta,
        /// taken before any layout change.
        /// </summary>
        private sealed class Part
        {
            internal readonly Transform Transform;
            internal readonly Vector3 Position;
            internal readonly Vector3 Scale;
            internal readonly RectTransform Rect;
            internal readonly Vector2 SizeDelta;

            internal Part(Transform t)
            {
                Transform = t;
                Position = t.localPosition;
                Scale = t.localScale;
                Rect = t as RectTransform;
                SizeDelta = Rect != null ? Rect.sizeDelta : Vector2.zero;
            }

            /// <summary>
            /// Skips transforms that Unity has since destroyed; a non-RectTransform keeps a zero
            /// SizeDelta and its size is never written.
            /// </summary>
            internal void Restore()
            {
                if (Transform == null) return;
                Transform.localPosition = Position;
                Transform.localScale = Scale;
                if (Rect != null) Rect.sizeDelta = SizeDelta;
            }
        }

        /// <summary>
        /// Keeps a camera focus point at the same spot relative to a player head while the head is
        /// moved or scaled.
        /// </summary>
        private sealed class FocusState
        {
            internal readonly Transform Point;
            internal readonly Vector3 OriginalPosition;
            internal readonly Vector3 HeadLocalPosition;

            internal FocusState(Transform point, Transform head)
            {
                Point = point;
                OriginalPosition = point.localPosition;
                // Stored in the head's local space, so Apply can follow the head's new position,
                // rotation and scale through TransformPoint.
                HeadLocalPosition = head.InverseTransformPoint(point.position);
            }

            internal void Apply(Transform head, Transform list)
            {
                // Only points that are still direct children of the list are moved or restored; a
                // point that has been reparented is left alone.
                if (Point != null && Point.parent == list)
                    Point.position = head.TransformPoint(HeadLocalPosition);
            }

            internal void Restore(Transform list)
            {
                if (Point != null && Point.parent == list)
                    Point.localPosition = OriginalPosition;
            }
        }

        private sealed partial class RowState
        {
            internal readonly MenuPlayerListed Row;
            internal readonly Transform Transform;
            internal readonly Transform List;
            internal readonly List<Part> Parts = new List<Part>();
            internal readonly Vector3 RootScale;
            internal readonly Rect NativeBox;
            internal readonly Rect NativePing;
            internal readonly Rect NativeHead;
            internal readonly float NativeNameHeight;
            internal readonly float Font;
            internal readonly float OldFont;
            internal readonly float OldMin;
            internal readonly float OldMax;
            internal readonly bool OldAuto;
            internal readonly bool OldWrap;
            internal readonly TextOverflowModes OldOverflow;
            internal readonly FocusState Focus;
            internal readonly FocusState MyFocus;
            internal readonly object OldRowMid;
            internal readonly List<Graphic> Backing = new List<Graphic>();
            internal readonly List<Color> BackingColors = new List<Color>();
            internal readonly RectTransform Slider;
            internal readonly Rect NativeSlider;
            internal Color GameNameColor;
            internal bool HasGameColor;
            internal int Seen;
            internal bool Applied;
            internal LayoutMetrics Metrics;

            /// <summary>
            /// Measures the row in list space, then subtracts the row's own local x/y so that
            /// NativeBox, NativePing, NativeHead and NativeSlider are relative to the row origin.
            /// For example, a row at (0, -64) whose name spans y -80 to -48 gives a box from -16 to
            /// 16.
            /// </summary>
            internal RowState(MenuPlayerListed row)
            {
                Row = row;
                Transform = row.transform;
                List = Transform.parent;
                RootScale = Transform.localScale;
                Vector2 offset = new Vector2(Transform.localPosition.x, Transform.localPosition.y);
                Rect root = RectIn(Transform as RectTransform, List);
                Rect name = TextIn(row.playerName, List);
                Rect ping = TextIn(row.pingText, List);
                Rect head = HeadIn(row, List);
                // The vertical span covers the name, the ping text and the head, whichever reaches
                // furthest.
                float highest = Mathf.Max(name.yMax, Mathf.Max(ping.yMax, head.yMax));
                float lowest = Mathf.Min(name.yMin, Mathf.Min(ping.yMin, head.yMin));
                // The root rect widens the span only when it has a row-like height (above 0.1 and
                // at most 48 units); taller or collapsed roots are ignored.
                if (root.height > .1f && root.height <= 48f)
                {
                    highest = Mathf.Max(highest, root.yMax);
                    lowest = Mathf.Min(lowest, root.yMin);
                }
                // A root with almost no width is replaced by the horizontal span from the leftmost
                // of ping and name to the rightmost of head and name.
                if (root.width < 1f)
                    root = Rect.MinMaxRect(Mathf.Min(ping.xMin, name.xMin), lowest, Mathf.Max(head.xMax, name.xMax), highest);
                NativeBox = Rect.MinMaxRect(root.xMin - offset.x, lowest - offset.y, root.xMax - offset.x, highest - offset.y);
                NativePing = Offset(ping, -offset);
                NativeHead = Offset(head, -offset);
                Log.Debug("Lobby player list layout: measured row '" + row.playerName.text + "' at " + offset + ": root " + root + " name " + name + " (box " + RectIn(row.playerName.rectTransform, List) + ", margin " + row.playerName.margin + ", align " + row.playerName.alignment + ", size " + row.playerName.fontSize.ToString("0.#") + (row.playerName.enableAutoSizing ? " auto " + row.playerName.fontSizeMin.ToString("0.#") + "-" + row.playerName.fontSizeMax.ToString("0.#") : "") + ") ping " + ping + " head " + head + " -> box " + NativeBox);
                TMP_Text text = row.playerName;
                OldFont = text.fontSize;
                OldMin = text.fontSizeMin;
                OldMax = text.fontSizeMax;
                OldAuto = text.enableAutoSizing;
                OldWrap = text.enableWordWrapping;
                OldOverflow = text.overflowMode;
                // With auto-sizing on, the largest allowed size is the one used as the name's
                // reference font size.
                Font = OldAuto ? OldMax : OldFont;
                // Converts the font size to list units by how long one local up-unit of the text
                // is in list space; text scaled 0.5 relative to the list with font 20 gives 10.
                NativeNameHeight = Font * List.InverseTransformVector(text.transform.TransformVector(Vector3.up)).magnitude;
                AddPart(row.playerName.transform);
                AddPart(row.pingText.transform);
                AddPart(row.playerHead.transform);
                // The mic-gain slider is optional and may be inactive; when present it is
                // snapshotted and its rect recorded.
                MenuSliderPlayerMicGain slider = row.GetComponentInChildren<MenuSliderPlayerMicGain>(true);
                if (slider != null)
                {
                    Slider = slider.transform as RectTransform;
                    AddPart(slider.transform);
                    if (Slider != null)
                        NativeSlider = Offset(RectIn(Slider, List), -offset);
                }
                Transform focus = AsTransform(FocusField?.GetValue(row.playerHead));
                Transform myFocus = AsTransform(MyFocusField?.GetValue(row.playerHead));
                if (focus != null && focus.parent == List)
                    Focus = new FocusState(focus, row.playerHead.transform);
                // A second focus point is tracked only when it differs from the first, so no point
                // is restored twice.
                if (myFocus != null && myFocus != focus && myFocus.parent == List)
                    MyFocus = new FocusState(myFocus, row.playerHead.transform);
                OldRowMid = RowMidField?.GetValue(row);
                // Backing collects dark non-text graphics outside the head and slider, with their
                // colours, so they can be recoloured and later restored.
                foreach (Graphic graphic in row.GetComponentsInChildren<Graphic>(true))
                {
                    Transform transform = graphic.transform;
                    Color color = graphic.color;
                    if (graphic is TMP_Text || transform.IsChildOf(row.playerHead.transform))
                        continue;
                    if (Slider != null && transform.IsChildOf(Slider))
                        continue;
                    // Graphics with any colour channel above 0.3 are skipped; (0.1, 0.1, 0.2) is
                    // kept, (0.5, 0.1, 0.1) is not.
                    if (Mathf.Max(color.r, Mathf.Max(color.g, color.b)) > .3f)
                        continue;
                    Backing.Add(graphic);
                    BackingColors.Add(color);
                }
            }

            /// <summary>
            /// Deduplicates by transform, so a part shared by two references is snapshotted and
            /// restored once.
            /// </summary>
            private void AddPart(Transform t)
            {
                for (int i = 0; i < Parts.Count; i++)
                    if (Parts[i].Transform == t) return;
                Parts.Add(new Part(t));
            }

            /// <summary>
            /// Puts back scale, every snapshotted part, the name's font settings and the backing
            /// colours, but leaves focus points and name colour alone.
            /// </summary>
            internal void RestoreVisuals()
            {
                Transform.localScale = RootScale;
                for (int i = 0; i < Parts.Count; i++)
                    Parts[i].Restore();
                if (Row.playerName != null)
                {
                    Row.playerName.enableAutoSizing = OldAuto;
                    Row.playerName.fontSizeMin = OldMin;
                    Row.playerName.fontSizeMax = OldMax;
                    Row.playerName.fontSize = OldFont;
                    Row.playerName.enableWordWrapping = OldWrap;
                    Row.playerName.overflowMode = OldOverflow;
                }
                for (int i = 0; i < Backing.Count; i++)
                    if (Backing[i] != null) Backing[i].color = BackingColors[i];
            }

            internal void Restore()
            {
                // Does nothing until the row has been applied, so restoring an untouched row
                // cannot overwrite values the game set later.
                if (!Applied || Row == null) return;
                RestoreVisuals();
                Focus?.Restore(List);
                MyFocus?.Restore(List);
                // Hands the stored game name colour back to the text and clears the flag, so
                // Prefix stops reapplying it.
                if (HasGameColor && Row.playerName != null)
                {
                    Row.playerName.color = GameNameColor;
                    HasGameColor = false;
                }
                // A null captured value is never written back.
                if (RowMidField != null && OldRowMid != null)
                    RowMidField.SetValue(Row, OldRowMid);
                Applied = false;
            }
        }

        /// <summary>
        /// Layout results for one applied row, exposed to other code through TryGetMetrics.
        /// </summary>
        internal struct LayoutMetrics
        {
            internal Rect Cell;
            internal float Scale;
            internal float NativeNameHeight;
            internal float NativeHeadHeight;
            internal float NativeRightInset;
            internal float NativeWidth;
        }

        /// <summary>
        /// Focus fields may hold either a component or a GameObject; anything else yields null.
        /// </summary>
        private static Transform AsTransform(object value)
        {
            if (value is Component component) return component.transform;
            if (value is GameObject go) return go.transform;
            return null;
        }

        private static Rect Offset(Rect rect, Vector2 delta)
        {
            rect.position += delta;
            return rect;
        }

        /// <summary>
        /// Axis-aligned bounds, in the given space, of the rect's four world corners; throws for a
        /// missing RectTransform, which Postfix catches.
        /// </summary>
        internal static Rect RectIn(RectTransform rect, Transform space)
        {
            if (rect == null) throw new InvalidOperationException("A lobby element has no RectTransform.");
            rect.GetWorldCorners(Corners);
            Vector3 first = space.InverseTransformPoint(Corners[0]);
            float left = first.x, right = first.x, bottom = first.y, top = first.y;
            for (int i = 1; i < 4; i++)
            {
                Vector3 p = space.InverseTransformPoint(Corners[i]);
                left = Mathf.Min(left, p.x); right = Mathf.Max(right, p.x);
                bottom = Mathf.Min(bottom, p.y); top = Mathf.Max(top, p.y);
            }
            return Rect.MinMaxRect(left, bottom, right, top);
        }

        /// <summary>
        /// Same as RectIn but for the text's rendered bounds rather than its RectTransform box.
        /// </summary>
        internal static Rect TextIn(TMP_Text text, Transform space)
        {
            Bounds b = text.textBounds;
            Vector3 min = b.min, max = b.max;
            float left = float.PositiveInfinity, bottom = float.PositiveInfinity;
            float right = float.NegativeInfinity, top = float.NegativeInfinity;
            for (int i = 0; i < 4; i++)
            {
                // Bit 0 picks the x extreme and bit 1 the y extreme, so i = 0 to 3 visits
                // (min,min), (max,min), (min,max) and (max,max).
                Vector3 p = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, 0f);
                Vector3 q = space.InverseTransformPoint(text.transform.TransformPoint(p));
                left = Mathf.Min(left, q.x); right = Mathf.Max(right, q.x);
                bottom = Mathf.Min(bottom, q.y); top = Mathf.Max(top, q.y);
            }
            return Rect.MinMaxRect(left, bottom, right, top);
        }

        /// <summary>
        /// Unions the bounds of active, enabled graphics with alpha at least 0.01, skipping blank
        /// texts; with nothing visible it falls back to the root's own rect.
        /// </summary>
        internal static Rect VisibleIn(Transform root, Transform space)
        {
            Rect bounds = new Rect();
            bool any = false;
            foreach (Graphic graphic in root.GetComponentsInChildren<Graphic>(false))
            {
                if (!graphic.enabled || graphic.color.a < .01f)
                    continue;
                Rect rect;
                if (graphic is TMP_Text text)
                {
                    if (string.IsNullOrWhiteSpace(text.text)) continue;
                    rect = TextIn(text, space);
                }
                else
                    rect = RectIn(graphic.rectTransform, space);
                bounds = any
                    ? Rect.MinMaxRect(Mathf.Min(bounds.xMin, rect.xMin), Mathf.Min(bounds.yMin, rect.yMin),
                        Mathf.Max(bounds.xMax, rect.xMax), Mathf.Max(bounds.yMax, rect.yMax))
                    : rect;
                any = true;
            }
            return any ? bounds : RectIn(root as RectTransform, space);
        }

        internal static Rect HeadIn(MenuPlayerListed row, Transform space)
        {
            return RectIn(row.playerHead.transform as RectTransform, space);
        }

        /// <summary>
        /// The amount is in list x units and is converted into the transform's parent space, so
        /// nested parts move by the same visible distance.
        /// </summary>
        private static void MoveX(Transform t, Transform list, float amount)
        {
            Vector3 shift = list.TransformVector(new Vector3(amount, 0f, 0f));
            t.localPosition += t.parent.InverseTransformVector(shift);
        }

        /// <summary>
        /// unit is how long one local x unit of the rect is in list space; a target width of 100
        /// with unit 2 sets a local width of 50. Near-zero units are skipped to avoid dividing by
        /// zero.
        /// </summary>
        private static void SetWidth(RectTransform rect, Transform list, float width)
        {
            float unit = list.InverseTransformVector(rect.TransformVector(Vector3.right)).magnitude;
            if (unit > .0001f)
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width / unit);
        }

        /// <summary>
        /// Maps a fixed point from the list's grandparent space into list space and stores it in
        /// the row's field, but only when that field is a Vector3.
        /// </summary>
        private static void UpdateMidScreen(MenuPlayerListed row, Transform list)
        {
            if (list.parent == null || list.parent.parent == null || MenuManager.instance == null) return;
            Vector3 native = new Vector3(360f, 202.5f, 0f);
            Vector3 projected = list.InverseTransformPoint(list.parent.parent.TransformPoint(native));
            if (RowMidField != null && RowMidField.FieldType == typeof(Vector3))
                RowMidField.SetValue(row, projected);
        }

        /// <summary>
        /// Usable list area in list space: the top and horizontal extent come from a measured row
        /// box, adjusted by the list's own rect, and the bottom sits just above the lobby buttons.
        /// </summary>
        internal static Rect Panel(Transform list)
        {
            if (list == null) return new Rect();
            Rect box = _nativeBox;
            // A real row is measured only for a list other than the cached one; the first
            // non-crown row with a RectTransform wins.
            if (_list != list)
            {
                for (int i = 0; i < list.childCount; i++)
                {
                    MenuPlayerListed candidate = list.GetChild(i).GetComponent<MenuPlayerListed>();
                    if (candidate == null || candidate.forceCrown) continue;
                    if (candidate.transform is RectTransform rect)
                    {
                        box = Offset(RectIn(rect, list), -new Vector2(candidate.transform.localPosition.x, candidate.transform.localPosition.y));
                        break;
                    }
                }
            }
            if (list is RectTransform panel)
            {
                Rect rect = RectIn(panel, list);
                // The list rect replaces the box's sides and top only when its width is within 80%
                // to 125% of the row width, so an unrelated panel size is not adopted.
                if (rect.width >= box.width * .8f && rect.width <= box.width * 1.25f && rect.height > 1f)
                {
                    box.xMin = rect.xMin;
                    box.xMax = rect.xMax;
                    box.yMax = rect.yMax;
                }
            }
            // Extends the right edge to x = 712 in grandparent space, but only when that lies
            // beyond the box and less than 720 units past it.
            float rightEdge = list.InverseTransformPoint(list.parent.parent.TransformPoint(new Vector3(712f, 0f, 0f))).x;
            if (rightEdge > box.xMax && rightEdge < box.xMax + 720f) box.xMax = rightEdge;
            float buttonTop = float.NegativeInfinity;
            // Falls back to the lobby singleton when the list is not under a lobby page.
            MenuPageLobby lobby = list.GetComponentInParent<MenuPageLobby>();
            if (lobby == null) lobby = MenuPageLobby.instance;
            if (lobby != null)
            {
                MeasureButton(lobby.startButton, list, box.xMin, box.xMax, box.yMax, ref buttonTop);
                MeasureButton(lobby.inviteButton, list, box.xMin, box.xMax, box.yMax, ref buttonTop);
                MeasureButton(lobby.customizeButton, list, box.xMin, box.xMax, box.yMax, ref buttonTop);
                // Besides the three named buttons, every MenuButton under the lobby, including
                // inactive ones, is passed in; MeasureButton then skips the inactive ones.
                Buttons.Clear();
                lobby.GetComponentsInChildren<MenuButton>(true, Buttons);
                for (int i = 0; i < Buttons.Count; i++)
                    MeasureButton(Buttons[i], list, box.xMin, box.xMax, box.yMax, ref buttonTop);
            }
            // The returned rect runs from this bottom edge up to the box top, so its height is the
            // vertical room for rows.
            float ceiling = float.IsNegativeInfinity(buttonTop) ? box.yMax - FallbackRoom : buttonTop + ButtonGap;
            return Rect.MinMaxRect(box.xMin, ceiling, box.xMax, box.yMax);
        }

        /// <summary>
        /// Skips null, inactive buttons and buttons inside the list itself, then considers the
        /// button rect and each active label rect.
        /// </summary>
        private static void MeasureButton(MenuButton button, Transform list, float left, float right, float top, ref float highest)
        {
            if (button == null || !button.gameObject.activeInHierarchy || button.transform.IsChildOf(list)) return;
            if (button.transform is RectTransform rect)
                ConsiderButtonRect(RectIn(rect, list), left, right, top, ref highest);
            ButtonLabels.Clear();
            button.GetComponentsInChildren(false, ButtonLabels);
            for (int i = 0; i < ButtonLabels.Count; i++)
                ConsiderButtonRect(RectIn(ButtonLabels[i].rectTransform, list), left, right, top, ref highest);
        }

        /// <summary>
        /// A rect counts only when it overlaps the list horizontally and its centre is below the
        /// list top; the highest top among these wins.
        /// </summary>
        private static void ConsiderButtonRect(Rect rect, float left, float right, float top, ref float highest)
        {
            if (rect.xMax > left && rect.xMin < right && rect.center.y < top)
                highest = Mathf.Max(highest, rect.yMax);
        }

        internal static float Room(Transform list)
        {
            return Mathf.Max(0f, Panel(list).height);
        }

        /// <summary>
        /// Tries 2 to rows columns and keeps the largest scale, capped at PreferredScale, that fits
        /// both height and width. Example: 8 rows, room 200, height 32, width 700, native width 320
        /// gives 2 columns at 0.85, because 3 columns only reach (700-16)/960 = 0.71. With fewer
        /// than 2 rows the loop is skipped and scale stays negative infinity.
        /// </summary>
        private static void Choose(int rows, float room, float height, float roomWidth, float nativeWidth, out int columns, out int perColumn, out float scale)
        {
            columns = 2;
            perColumn = (rows + 1) / 2;
            scale = float.NegativeInfinity;
            for (int candidate = 2; candidate <= rows; candidate++)
            {
                int count = (rows + candidate - 1) / candidate;
                float fitted = Mathf.Min(PreferredScale, Mathf.Min((room - (count - 1) * RowGap) / (count * height),
                    (roomWidth - (candidate - 1) * ColumnGap) / (candidate * nativeWidth)));
                // A candidate must beat the current scale by more than 0.001, so ties keep the
                // smaller column count.
                if (fitted > scale + .001f)
                {
                    columns = candidate;
                    perColumn = count;
                    scale = fitted;
                }
                // Once each column holds one row, more columns cannot shorten anything.
                if (count == 1) break;
            }
        }

        /// <summary>
        /// Row pitch for a given row count: Step up to NativeLimit; above it, only the height
        /// limits the fit (width is unbounded). Example: 10 rows in room 200 give scale 0.85 and a
        /// pitch of 32 × 0.85 + 1 = 28.2.
        /// </summary>
        internal static float StepFor(int rows, float room)
        {
            if (rows <= NativeLimit) return Step;
            Choose(rows, room, Step, float.MaxValue, 1f, out _, out _, out float fitted);
            return Step * Mathf.Max(0f, fitted) + RowGap;
        }

        /// <summary>
        /// Metrics are reported only for rows currently applied; otherwise a default struct and
        /// false are returned.
        /// </summary>
        internal static bool TryGetMetrics(MenuPlayerListed row, out LayoutMetrics metrics)
        {
            if (row != null && States.TryGetValue(row, out RowState state) && state.Applied)
            {
                metrics = state.Metrics;
                return true;
            }
            metrics = new LayoutMetrics();
            return false;
        }

        /// <summary>
        /// Orders by listSpot, then by sibling index when two rows share a spot.
        /// </summary>
        private static int CompareRows(RowState a, RowState b)
        {
            int spot = ListSpot(a.Row).CompareTo(ListSpot(b.Row));
            return spot != 0 ? spot : a.Transform.GetSiblingIndex().CompareTo(b.Transform.GetSiblingIndex());
        }

        /// <summary>
        /// Before the game's Update, puts the stored game colour back on the name so the game
        /// updates from its own value; errors are swallowed.
        /// </summary>
        private static void Prefix(MenuPlayerListed __instance)
        {
            try
            {
                if (States.TryGetValue(__instance, out RowState state) && state.HasGameColor && __instance.playerName != null)
                    __instance.playerName.color = state.GameNameColor;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs after each row's Update; any exception is caught so the game's row update is not
        /// interrupted.
        /// </summary>
        private static void Postfix(MenuPlayerListed __instance)
        {
            try
            {
                // Crown rows and any menu other than the lobby get their original layout back
                // instead of being packed.
                if (__instance.forceCrown || !SemiFunc.RunIsLobbyMenu())
                {
                    if (States.TryGetValue(__instance, out RowState leaving))
                        leaving.Restore();
                    return;
                }
                Transform parent = __instance.transform.parent;
                if (parent == null) return;
                // Re-prepares when a new frame starts, the row's parent differs from the cached
                // list, or children were added or removed.
                if (_frame != Time.frameCount || _list != parent || _childCount != parent.childCount)
                {
                    PrepareRows(parent);
                    _frame = Time.frameCount; _childCount = parent.childCount;
                }
                if (!States.TryGetValue(__instance, out RowState state)) return;
                // _pack is decided for the whole list during preparation; when it is false,
                // previously applied rows are restored.
                if (_pack)
                {
                    state.Apply();
                }
                else
                    state.Restore();
            }
            catch (Exception ex)
            {
                // Logs at most once per 120 frames so a repeating failure does not flood the log.
                if (Time.frameCount - _errorFrame >= 120)
                {
                    _errorFrame = Time.frameCount;
                    Log.Debug("Lobby player list layout: " + ex.Message);
                }
            }
        }
    }
}
