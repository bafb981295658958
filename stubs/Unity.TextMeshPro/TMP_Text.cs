// Stand-in for TextMeshPro's text components: text and style are stored, and sizes come from a fixed width model (no rendering).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public enum TextAlignmentOptions { Center = 514, MidlineLeft = 4097, Midline = 4098 }

    public abstract class TMP_Text : MaskableGraphic
    {
        // Width model: every visible character is this share of the font size wide; a line is
        // LineHeight times the font size tall.
        internal const float CharWidth = 0.55f;
        internal const float LineHeight = 1.2f;

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public bool richText { get; set; } = true;
        public bool parseCtrlCharacters { get; set; } = true;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public FontStyles fontStyle { get; set; }
        public Vector4 margin { get; set; }
        public TextAlignmentOptions alignment { get; set; }

        public float preferredWidth => GetPreferredValues(text).x;

        // The laid-out text in local space: the preferred size placed in the rect by the
        // horizontal alignment, centred vertically. Empty text gives empty bounds.
        public Bounds textBounds
        {
            get
            {
                Vector2 size = GetPreferredValues(text);
                if (size.x <= 0f) return new Bounds(Vector3.zero, Vector3.zero);
                Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
                int horizontal = (int)alignment & 0xFF;
                float left = horizontal == 2 ? r.center.x - size.x / 2f
                    : horizontal == 4 ? r.xMax - margin.z - size.x
                    : r.xMin + margin.x;
                return new Bounds(new Vector3(left + size.x / 2f, r.center.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string shown = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
            if (shown.Length == 0) return new Vector2(0f, 0f);
            float charWidth = CharWidth * fontSize;
            float room = width - margin.x - margin.z;
            float widest = 0f;
            int lines = 0;
            foreach (string line in shown.Split('\n'))
            {
                // With word wrapping and a finite width, words move to a new line once the line
                // is full.
                int length = 0;
                foreach (string word in line.Split(' '))
                {
                    int next = length == 0 ? word.Length : length + 1 + word.Length;
                    if (length > 0 && enableWordWrapping && next * charWidth > room)
                    {
                        widest = Math.Max(widest, length * charWidth);
                        lines++;
                        next = word.Length;
                    }
                    length = next;
                }
                widest = Math.Max(widest, length * charWidth);
                lines++;
            }
            return new Vector2(widest + margin.x + margin.z, lines * LineHeight * fontSize + margin.y + margin.w);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
