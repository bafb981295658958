using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LateJoinPlus.Core;
using LateJoinPlus.Guard;

namespace LateJoinPlus.Moderation
{
    /// <summary>
    /// The one sprite sheet every game cabinet has always shared - the same one the host's own boards
    /// are drawn from (attract/MyPictures.png). A cabinet's board asks for a region of this sheet and
    /// nothing else, so the host's picture never has to travel with it. On the host, the guest and the
    /// in-game boards are built the one way, so they read exactly alike.
    /// </summary>
    internal static class GameArtMap
    {
        /// <summary>Region name -> the slice of the sheet, in the same 0-1 texture coordinates everything else uses here.</summary>
        internal static readonly Dictionary<string, Rect> Regions = new Dictionary<string, Rect>
        {
            { "snake/food",       new Rect(0.0036764706f, 0.91032606f,  0.11764706f, 0.08695652f) },
            { "snake/body",       new Rect(0.12867647f,  0.91032606f,  0.11764706f, 0.08695652f) },
            { "blocks/ghost",     new Rect(0.25367647f,  0.91032606f,  0.11764706f, 0.08695652f) },
            { "blocks/mino",      new Rect(0.37867647f,  0.91032606f,  0.11764706f, 0.08695652f) },
            { "hopper/player",    new Rect(0.5036765f,   0.9368206f,   0.11764706f, 0.060461957f) },
            { "hopper/car",       new Rect(0.6286765f,   0.9504076f,   0.11764706f, 0.046875f) },
            { "hopper/truck",     new Rect(0.7536765f,   0.9504076f,   0.11764706f, 0.046875f) },
            { "hopper/log",       new Rect(0.8786765f,   0.9694294f,   0.11764706f, 0.027853262f) },
            { "bricks/brick",     new Rect(0.0036764706f, 0.86141306f,  0.11764706f, 0.04347826f) },
            { "bricks/paddle",    new Rect(0.12867647f,  0.87703806f,  0.11764706f, 0.027853262f) },
            { "bricks/ball",      new Rect(0.25367647f,  0.8179348f,   0.11764706f, 0.08695652f) },
            { "raid/ship",        new Rect(0.37867647f,  0.8179348f,   0.089154415f, 0.08695652f) },
            { "raid/enemy",       new Rect(0.5036765f,   0.8179348f,   0.106617644f, 0.08695652f) },
            { "raid/rock",        new Rect(0.6286765f,   0.83288044f,  0.11764706f,  0.07201087f) },
            { "raid/explosion",   new Rect(0.7536765f,   0.8199728f,   0.11764706f,  0.08491848f) },
            { "rally/car",        new Rect(0.8786765f,   0.8179348f,   0.06341912f,  0.08695652f) },
            { "rally/traffic",    new Rect(0.0036764706f, 0.7255435f,   0.06341912f,  0.08695652f) },
            { "duel/divider",     new Rect(0.12867647f,  0.7255435f,   0.11764706f,  0.08695652f) },
            { "duel/paddle",      new Rect(0.25367647f,  0.7255435f,   0.037683822f, 0.08695652f) },
            { "duel/ball",        new Rect(0.37867647f,  0.7255435f,   0.11764706f,  0.08695652f) },
            { "echo/hub",         new Rect(0.5036765f,   0.7255435f,   0.11764706f,  0.08695652f) },
            { "flutter/plane",    new Rect(0.6286765f,   0.7404891f,   0.11764706f,  0.07201087f) },
            { "flutter/rock-down",new Rect(0.7536765f,   0.7255435f,   0.053308822f, 0.08695652f) },
            { "flutter/rock-up",  new Rect(0.8786765f,   0.7255435f,   0.053308822f, 0.08695652f) },
            { "catch/cart",       new Rect(0.0036764706f, 0.69225544f,  0.11764706f, 0.027853262f) },
            { "catch/coin",       new Rect(0.12867647f,  0.6351902f,   0.11764706f,  0.08491848f) },
            { "catch/cup",        new Rect(0.25367647f,  0.6351902f,   0.11764706f,  0.08491848f) },
            { "catch/gem",        new Rect(0.37867647f,  0.6331522f,   0.11764706f,  0.08695652f) },
            { "catch/ingot",      new Rect(0.5036765f,   0.67663044f,  0.11764706f,  0.04347826f) },
            { "catch/bomb",       new Rect(0.6286765f,   0.6331522f,   0.11764706f,  0.08695652f) },
            { "loader/worker",    new Rect(0.7536765f,   0.6331522f,   0.0992647f,   0.08695652f) },
            { "loader/crate",     new Rect(0.8786765f,   0.6331522f,   0.11764706f,  0.08695652f) },
            { "loader/loaded",    new Rect(0.0036764706f, 0.5407609f,   0.11764706f, 0.08695652f) },
            { "loader/target",    new Rect(0.12867647f,  0.5407609f,   0.11764706f,  0.08695652f) },
            { "loader/wall",      new Rect(0.25367647f,  0.5407609f,   0.11764706f,  0.08695652f) },
            { "loader/floor",     new Rect(0.37867647f,  0.5407609f,   0.11764706f,  0.08695652f) },
            { "merge/tier0",      new Rect(0.5036765f,   0.5407609f,   0.11764706f,  0.08695652f) },
            { "merge/tier1",      new Rect(0.6286765f,   0.5407609f,   0.11764706f,  0.08695652f) },
            { "merge/tier2",      new Rect(0.7536765f,   0.5407609f,   0.11764706f,  0.08695652f) },
            { "merge/tier3",      new Rect(0.8786765f,   0.5407609f,   0.11764706f,  0.08695652f) },
            { "merge/tier4",      new Rect(0.0036764706f, 0.44836956f,  0.11764706f, 0.08695652f) },
            { "merge/tier5",      new Rect(0.12867647f,  0.44836956f,  0.11764706f,  0.08695652f) },
            { "merge/tier6",      new Rect(0.25367647f,  0.44836956f,  0.11764706f,  0.08695652f) },
            { "merge/tier7",      new Rect(0.37867647f,  0.44836956f,  0.11764706f,  0.08695652f) },
            { "merge/tier8",      new Rect(0.5036765f,   0.44836956f,  0.11764706f,  0.08695652f) },
            { "merge/tier9",      new Rect(0.6286765f,   0.44836956f,  0.11764706f,  0.08695652f) },
            { "merge/tier10",     new Rect(0.7536765f,   0.44836956f,  0.11764706f,  0.08695652f) },
            { "echo/up",          new Rect(0.8786765f,   0.44836956f,  0.11764706f,  0.08695652f) },
            { "echo/right",       new Rect(0.0036764706f, 0.35597825f,  0.11764706f, 0.08695652f) },
            { "echo/down",        new Rect(0.12867647f,  0.35597825f,  0.11764706f,  0.08695652f) },
            { "echo/left",        new Rect(0.25367647f,  0.35597825f,  0.11764706f,  0.08695652f) },
            { "flutter/background", new Rect(0.0036764706f, 0.1419837f,   0.47058824f, 0.20855978f) },
        };
    }

    /// <summary>
    /// The cursor the game is actually drawing. R.E.P.O. draws its own - a small sprite with a glow
    /// behind it - and leaves the Windows cursor where it is, so a guest who has never seen it has
    /// nothing to follow. The game's own is found once, through MenuCursor (game code - Assembly-CSharp.dll)
    /// - a UI image inside - and drawn at the same place, so what the host sees and what the guest
    /// sees are the same cursor. Drawn last, over everything, and not shared: it is the same for
    /// every state a game is in, and on the host it is the same thing Windows is already drawing.
    /// </summary>
    internal static class GameCursor
    {
        /// <summary>Where it came from, for the debug log.</summary>
        internal static string Source { get; private set; } = "not looked for yet";

        /// <summary>
        /// Set only by Find. _coords is the sprite's slice of _picture in 0-1 texture coordinates,
        /// and _size and _offset are already in screen pixels.
        /// </summary>
        private static Texture _picture;
        private static Rect _coords;
        private static Color _color;
        private static Vector2 _size;
        private static Vector2 _offset;
        /// <summary>
        /// Once true, Find never looks again, whether it found a picture, found none, or threw.
        /// </summary>
        private static bool _looked;

        /// <summary>Whether the game's own cursor was found. Without it the Windows cursor stays, and a host is asked to share the file instead.</summary>
        internal static bool HasPicture => _picture != null;

        /// <summary>
        /// An overlay - the backup list, a page - wants the mouse for itself, between rounds. Kept
        /// different from each game's lock, so closing it hands the cursor back to whatever the game
        /// wants next. Windows' cursor is shown only where the game's cannot be seen.
        /// </summary>
        internal static void Free(float seconds)
        {
            // The seconds go to the game's own unlock, and the same seconds go to OverrideHide
            // below, so both are asked for the same span.
            if (CursorManager.instance != null)
            {
                SemiFunc.CursorUnlock(seconds);
            }
            else
            {
                // No CursorManager here - take the lock directly.
                UnityEngine.Cursor.lockState = CursorLockMode.None;
            }
            // Find runs before visibility is decided, because HasPicture only turns true after a
            // successful Find. Deciding first would show the Windows cursor on the first open even
            // when the game's picture exists.
            Find();
            // Exactly one cursor is shown: Windows' only when there is no picture to draw in its
            // place.
            UnityEngine.Cursor.visible = !HasPicture;

            // The game's own cursor is hidden while this one is drawn in its place.
            if (HasPicture && MenuCursor.instance != null)
            {
                MenuCursor.instance.OverrideHide(seconds);
            }
        }

        /// <summary>An overlay closed - the game gets its mouse back, as it left it.</summary>
        internal static void Release()
        {
            // Hidden whether or not Free showed it, since the game draws its own.
            UnityEngine.Cursor.visible = false;
            if (MenuCursor.instance != null)
            {
                MenuCursor.instance.OverrideHideReset();
            }
            // With a CursorManager the lock is left to it, and in a menu level the mouse stays
            // free. Only otherwise is it locked here.
            if (CursorManager.instance == null && !SemiFunc.MenuLevel())
            {
                UnityEngine.Cursor.lockState = CursorLockMode.Locked;
            }
        }

        /// <summary>From OnGUI, over the menus and the pop-ups, while the overlay is open.</summary>
        internal static void Draw()
        {
            Event current = Event.current;
            // OnGUI runs once per event, and only Repaint draws. Drawing on layout or input events
            // as well would do nothing useful.
            if (current == null || current.type != EventType.Repaint || !HasPicture)
            {
                return;
            }

            // Colour and matrix are put back afterwards, so whatever draws after this in the same
            // OnGUI is not tinted or unscaled.
            Color keepColor = GUI.color;
            Matrix4x4 keepMatrix = GUI.matrix;
            // _size and _offset were scaled to screen pixels in Find, so drawing them under the
            // resolution matrix would scale them twice.
            GUI.matrix = Matrix4x4.identity;     // after the resolution scale the rest of Ui.Draw sets up
            GUI.color = _color;
            Vector2 p = current.mousePosition;
            GUI.DrawTextureWithTexCoords(
                new Rect(p.x + _offset.x, p.y + _offset.y, _size.x, _size.y), _picture, _coords);
            GUI.color = keepColor;
            GUI.matrix = keepMatrix;
        }

        /// <summary>Asked once, the first time there is UI to ask of; nothing to find yet is asked again.</summary>
        private static void Find()
        {
            MenuCursor cursor = MenuCursor.instance;
            // Nothing to look in yet: return without setting _looked, so the next Free asks again.
            if (_looked || cursor == null || cursor.transform.childCount == 0)
            {
                return;
            }
            // Set before the work, so a cursor with no picture, or one that throws, is not
            // searched every time an overlay opens.
            _looked = true;

            try
            {
                // The first child's graphic, searched including inactive objects, since the
                // picture may be switched off while the menu is closed.
                Graphic graphic = cursor.transform.GetChild(0).GetComponentInChildren<Graphic>(true);
                if (graphic is Image image && image.sprite != null)
                {
                    _picture = image.sprite.texture;
                    // textureRect is in pixels of a texture that may hold other sprites. Dividing
                    // by the texture size gives the 0-1 slice. For example, 64x64 at (128, 0) on a
                    // 512x256 texture gives (0.25, 0, 0.125, 0.25).
                    Rect r = image.sprite.textureRect;
                    _coords = new Rect(
                        r.x / _picture.width, r.y / _picture.height, r.width / _picture.width, r.height / _picture.height);
                }
                else if (graphic is RawImage raw && raw.texture != null)
                {
                    _picture = raw.texture;
                    _coords = raw.uvRect;
                }
                if (!HasPicture)
                {
                    Source = "no picture on it (" + (graphic != null ? graphic.GetType().Name : "no UI graphic")
                        + "); using Windows' cursor";
                    Log.Debug("Game cursor: " + Source + ".");
                    return;
                }
                // The graphic's own tint, so the drawn copy has the same colour as the game's.
                _color = graphic.color;

                // The cursor rectangle is in the canvas' own units, and the overlay is drawn at the
                // game's resolution - so those units are scaled at the same size Ui does.
                RectTransform rect = graphic.rectTransform;
                Canvas canvas = graphic.canvas;
                RectTransform rootCanvas = canvas != null ? canvas.rootCanvas.GetComponent<RectTransform>() : null;
                // Canvas units to screen pixels: a 720-high canvas on a 1080-high screen gives
                // 1.5. With no canvas, or one of zero height, the overlay's own scale is used
                // instead.
                float scale = rootCanvas != null && rootCanvas.rect.height > 0f
                    ? Screen.height / rootCanvas.rect.height
                    : Ui.S;
                // Only the x scale is read; it is applied to both sides.
                _size = rect.rect.size * Mathf.Abs(rect.localScale.x) * scale;
                // Under 8 px either way is taken as unusable, and a fixed 32 is used, scaled like
                // the rest of the overlay.
                if (_size.x < 8f || _size.y < 8f)
                {
                    _size = new Vector2(32f, 32f) * Ui.S;   // shaped and sized by the texture itself
                }
                // Anchored to its centre, so where it sits is where its pivot is. Screen coordinates
                // here start at the top, the canvas' at the bottom.
                _offset = new Vector2(
                    rect.localPosition.x * scale - _size.x * rect.pivot.x,
                    -rect.localPosition.y * scale - _size.y * (1f - rect.pivot.y));

                Source = _picture.name + ", " + (int)_size.x + "x" + (int)_size.y + " px";
                Log.Debug("Game cursor: drawing " + Source + ".");
            }
            catch (Exception e)
            {
                // Cleared so HasPicture is false after a part-finished read. _looked stays true,
                // so this is final.
                _picture = null;
                Source = "failed: " + e.Message;
                Log.Debug("Game cursor: " + Source);
            }
        }
    }
}
