using System;
using LateJoinPlus.Core;
using TMPro;
using UnityEngine;

namespace LateJoinPlus.Patches.Late
{
    // Packing: past NativeLimit rows the lobby list is laid out in columns of scaled rows that fit
    // between the list's top and the buttons below it.
    internal static partial class LobbyPlayerListFitPatch
    {
        private static string _shownLayout;

        /// <summary>
        /// Measures new rows while they still have the game's layout, drops rows that left, and
        /// gives every row its cell when the list is packed.
        /// </summary>
        private static void PrepareRows(Transform list)
        {
            if (_list != list)
            {
                // A different list: every row goes back to the game's layout and is measured anew.
                foreach (RowState old in States.Values) old.Restore();
                States.Clear();
            }
            _generation++;
            Rows.Clear();
            for (int i = 0; i < list.childCount; i++)
            {
                Transform child = list.GetChild(i);
                MenuPlayerListed row = child.GetComponent<MenuPlayerListed>();
                if (row == null || row.forceCrown || !child.gameObject.activeInHierarchy) continue;
                if (!States.TryGetValue(row, out RowState state))
                {
                    try { state = new RowState(row); }
                    catch (Exception ex)
                    {
                        // A row that can't be measured keeps the game's layout and takes no cell.
                        Log.Debug("Lobby player list layout: a row could not be measured: " + ex.Message);
                        continue;
                    }
                    States[row] = state;
                }
                state.Seen = _generation;
                Rows.Add(state);
            }
            Remove.Clear();
            foreach (var pair in States)
                if (pair.Key == null || pair.Value.Seen != _generation) Remove.Add(pair.Key);
            foreach (MenuPlayerListed gone in Remove)
            {
                States[gone].Restore();
                States.Remove(gone);
            }
            Rows.Sort(CompareRows);
            if (Rows.Count > 0) _nativeBox = Rows[0].NativeBox;
            _list = list;
            _pack = Rows.Count > NativeLimit;
            if (!_pack)
            {
                _shownLayout = null;
                return;
            }

            Rect panel = Panel(list);
            float nativeWidth = 1f;
            foreach (RowState state in Rows) nativeWidth = Mathf.Max(nativeWidth, state.NativeBox.width);
            Choose(Rows.Count, panel.height, Step, panel.width, nativeWidth, out int columns, out int perColumn, out float scale);
            // Below the smallest readable size the rows run past the room instead of shrinking on.
            scale = Mathf.Max(MinimumScale, scale);
            float width = (panel.width - (columns - 1) * ColumnGap) / columns;
            float height = Step * scale;
            for (int i = 0; i < Rows.Count; i++)
            {
                RowState state = Rows[i];
                int column = i / perColumn, line = i % perColumn;
                state.Metrics = new LayoutMetrics
                {
                    Cell = new Rect(panel.xMin + column * (width + ColumnGap), panel.yMax - line * (height + RowGap) - height, width, height),
                    Scale = scale,
                    NativeNameHeight = state.NativeNameHeight,
                    NativeHeadHeight = state.NativeHead.height,
                    NativeRightInset = state.NativeBox.xMax - state.NativePing.xMax,
                    NativeWidth = state.NativeBox.width,
                };
            }
            string shown = Rows.Count + " rows in " + columns + " columns at " + scale.ToString("0.00");
            if (shown != _shownLayout)
            {
                _shownLayout = shown;
                Log.Debug("Lobby player list layout: " + shown + ", room " + panel + ".");
            }
        }

        private sealed partial class RowState
        {
            /// <summary>
            /// Puts the row into its cell: the whole row scaled, the parts on its right moved to the
            /// cell's right edge and the name and slider widened or narrowed to match. It starts
            /// from the saved game layout each frame, so nothing builds up.
            /// </summary>
            internal void Apply()
            {
                if (Row == null || List == null || Metrics.Scale <= 0f) return;
                if (Applied) RestoreVisuals();
                Rect cell = Metrics.Cell;
                float scale = Metrics.Scale;
                Transform.localScale = RootScale * scale;
                Transform.localPosition = new Vector3(cell.xMin - NativeBox.xMin * scale, cell.yMax - NativeBox.yMax * scale,
                    Transform.localPosition.z);

                // Room left over (or missing) in the cell, in list units.
                float extra = cell.width - NativeBox.width * scale;
                if (Mathf.Abs(extra) > .5f)
                {
                    if (Row.pingText != null && OnRight(NativePing)) MoveX(Row.pingText.transform, List, extra);
                    if (Row.playerHead != null && OnRight(NativeHead)) MoveX(Row.playerHead.transform, List, extra);
                    if (Row.playerName != null)
                        SetWidth(Row.playerName.rectTransform, List, Mathf.Max(1f, RectIn(Row.playerName.rectTransform, List).width + extra));
                    if (Slider != null)
                        SetWidth(Slider, List, Mathf.Max(1f, RectIn(Slider, List).width + extra));
                }

                if (Row.playerName != null)
                {
                    // A name too long for the cell shrinks, then ends in an ellipsis.
                    Row.playerName.enableAutoSizing = true;
                    Row.playerName.fontSizeMax = Font;
                    Row.playerName.fontSizeMin = Font * MinimumScale;
                    Row.playerName.enableWordWrapping = false;
                    Row.playerName.overflowMode = TextOverflowModes.Ellipsis;
                    // Prefix handed the game its colour back before Update, so this is the game's
                    // own. Its near-black grey is lifted, as it would vanish on the darker backing.
                    GameNameColor = Row.playerName.color;
                    HasGameColor = true;
                    if (Mathf.Max(GameNameColor.r, Mathf.Max(GameNameColor.g, GameNameColor.b)) <= QuietGreyGame + .01f)
                        Row.playerName.color = new Color(QuietGreyShown, QuietGreyShown, QuietGreyShown, GameNameColor.a);
                }
                // Packed rows sit closer together and over the lobby's backdrop, so their dark
                // backing is made nearly solid.
                for (int i = 0; i < Backing.Count; i++)
                {
                    Color color = BackingColors[i];
                    if (Backing[i] != null) Backing[i].color = new Color(color.r, color.g, color.b, Mathf.Max(color.a, BackingAlpha));
                }

                if (Row.playerHead != null)
                {
                    Focus?.Apply(Row.playerHead.transform, List);
                    MyFocus?.Apply(Row.playerHead.transform, List);
                }
                UpdateMidScreen(Row, List);
                Applied = true;
            }

            private bool OnRight(Rect part) => part.center.x > NativeBox.center.x;
        }
    }
}
