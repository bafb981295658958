using MenuLib.MonoBehaviors;
using UnityEngine;
using UnityEngine.UI;

namespace LateJoinPlus.Settings;

/// <summary>The icon on the menu's call button, whose own label is blank. The art is a blank
/// placeholder: a see-through image that only holds the icon's place on the button.</summary>
internal static class MicIcon
{
    private const string ChildName = "LJ+ Mic";

    private static Sprite _blank;

    internal static void Attach(REPOButton button, float size)
    {
        if (button == null || button.transform.Find(ChildName) != null) return;
        if (_blank == null)
        {
            var texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, Color.clear);
            texture.Apply();
            _blank = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        }
        var go = new GameObject(ChildName, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(button.transform, false);
        // Centred on the button, a little inside its edge.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(size * 0.8f, size * 0.8f);
        rt.anchoredPosition = Vector2.zero;
        var image = go.AddComponent<Image>();
        image.sprite = _blank;
        image.preserveAspect = true;
        // Clicks go to the button.
        image.raycastTarget = false;
    }
}
