using System;
using UnityEngine;
using UnityEngine.UI;

namespace LateJoinPlus.Settings;

/// <summary>Puts the game's own host crown on the LJ+ button. The crown is borrowed from the game once and looked up by
/// name on the button each time. Anything unexpected leaves the plain button and a line in debug.</summary>
internal static class GameCrown
{
    private const string ChildName = "LJ+ Crown";

    private static Sprite _sprite;
    private static Texture _texture;
    private static Color _colour = Color.white;
    private static bool _looked, _reported;

    /// <summary>Give <paramref name="button"/> its crown; returns whether there is one to give.</summary>
    internal static bool Attach(RectTransform button)
    {
        try
        {
            if (button == null) return false;
            // An existing crown child means it was already attached; calling again adds nothing.
            if (button.Find(ChildName) != null) return true;
            // No crown found in the game leaves the plain button and returns false.
            if (!Find()) return false;

            var go = new GameObject(ChildName, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(button, false);

            // It sits centred on the button's top edge.
            var size = button.sizeDelta;
            // Fallback width-to-height ratio, used when the sprite or texture reports zero height.
            float aspect = 1.4f;
            Graphic graphic;
            if (_sprite != null)
            {
                var image = go.AddComponent<Image>();
                image.sprite = _sprite;
                image.preserveAspect = true;
                aspect = _sprite.rect.height > 0f ? _sprite.rect.width / _sprite.rect.height : aspect;
                graphic = image;
            }
            else
            {
                var raw = go.AddComponent<RawImage>();
                raw.texture = _texture;
                aspect = _texture.height > 0 ? (float)_texture.width / _texture.height : aspect;
                graphic = raw;
            }
            graphic.color = _colour;             // the game's own colour
            graphic.raycastTarget = false;       // clicks go to the button

            // Three quarters of the button's width, never below 18; e.g. a 40-wide button gives
            // 30, with height 30 / aspect.
            float w = Mathf.Max(18f, size.x * 0.75f);
            // The aspect floor of 0.2 caps height at five times the width for very narrow images.
            float h = w / Mathf.Max(0.2f, aspect);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(w, h);
            // Pivot at bottom centre and anchored at the lower-left corner, so this position puts
            // the crown's base 2 units below the button's top edge, centred.
            rt.anchoredPosition = new Vector2(size.x / 2f, size.y - 2f);
            return true;
        }
        catch (Exception e)
        {
            // Only the first failure is logged; later ones stay silent. True is still returned
            // after a failure.
            if (!_reported)
            {
                _reported = true;
                Core.Log.Debug("Couldn't put the crown on LJ+: " + e.Message);
            }
            return true;
        }
    }

    /// <summary>Borrow the game's crown once: from a <c>MenuPlayerListed</c> if one exists, otherwise from the first
    /// loaded sprite whose name holds "crown".</summary>
    private static bool Find()
    {
        if (_sprite != null || _texture != null) return true;
        // Unlike the sprite-name search below, this lookup repeats on every call until a crown is
        // found.
        foreach (var listed in Resources.FindObjectsOfTypeAll<MenuPlayerListed>())
        {
            var crown = listed != null ? listed.leftCrown : null;
            if (crown == null) continue;
            var image = crown.GetComponentInChildren<Image>(true);
            if (image != null && image.sprite != null) { _sprite = image.sprite; _colour = image.color; break; }
            var raw = crown.GetComponentInChildren<RawImage>(true);
            if (raw != null && raw.texture != null) { _texture = raw.texture; _colour = raw.color; break; }
        }
        // The name search runs once; after that only the player-list lookup is retried.
        if (_sprite == null && _texture == null && !_looked)
        {
            _looked = true;
            foreach (var candidate in Resources.FindObjectsOfTypeAll<Sprite>())
                if (candidate != null && candidate.name.IndexOf("crown", StringComparison.OrdinalIgnoreCase) >= 0)
                { _sprite = candidate; break; }
        }
        bool found = _sprite != null || _texture != null;
        // A nearly invisible borrowed colour, alpha below 0.05, is replaced with white so the
        // crown shows.
        if (found && _colour.a < 0.05f) _colour = Color.white;
        if (found) Core.Log.Debug("Found the game's crown for LJ+ (" + (_sprite != null ? $"sprite {_sprite.name}" : $"texture {_texture.name}") + ").");
        return found;
    }
}
