// Stand-in for UnityEngine's visual objects (textures, sprites, materials, fonts, canvases, cameras, renderers, audio): stored values only.
using System;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's texture, sprite, font, canvas and camera classes as stored values only,
    /// with nothing drawn. Texture2D keeps width times height pixels in an array, and Font derives
    /// its metrics from fontSize by fixed ratios.
    /// </summary>
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        /// <summary>
        /// Always zero here, whereas Unity reports the memory that loaded textures use.
        /// </summary>
        public static ulong currentTextureMemory => 0UL;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] m_Pixels;
        private static Texture2D s_White;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Reinitialize(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4) { name = "UnityWhite" };
                    s_White.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return s_White;
            }
        }

        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        public bool Reinitialize(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color[Math.Max(0, width * height)];
            return true;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, m_Pixels, colors.Length);
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// Always centred on the origin whatever the pivot, whereas Unity shifts the bounds with
        /// the pivot. Example: a 200 by 100 rect at 100 pixels per unit gives a 2 by 1 box.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit);
    }

    public class Shader : Object
    {
        private static readonly System.Collections.Generic.Dictionary<string, Shader> found = new System.Collections.Generic.Dictionary<string, Shader>();

        private Shader() { }

        // Any name resolves, as in a player that includes the shader; one object per name.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            return s;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; mainTexture = source.mainTexture; color = source.color; }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Arial") { fontNames = fontnames, fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => CreateDynamicFontFromOSFont(new[] { fontname }, size);

        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; private set; } = 16;
        public int ascent => (int)Math.Round(fontSize * 0.8f);
        public int lineHeight => (int)Math.Round(fontSize * 1.15f);
        public Material material { get; set; }

        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }

        // Uses the same width model as GUIStyle.CalcSize: 0.55 of the size per character.
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            if (size <= 0) size = fontSize;
            int adv = (int)Math.Round(size * 0.55f);
            info = new CharacterInfo
            {
                index = ch, size = size, style = style, advance = adv,
                minX = 0, maxX = adv, minY = 0, maxY = (int)Math.Round(size * 0.7f),
            };
            return true;
        }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) => GetCharacterInfo(ch, out info, size, FontStyle.Normal);
    }

    public sealed class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases() { }

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.gameObject.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        private float m_Alpha = 1f;
        public void SetAlpha(float alpha) => m_Alpha = alpha;
    }

    public static class RectTransformUtility
    {
        // Overlay canvases and a missing camera map world units to screen pixels one to one.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Gives the first camera on an active object whatever its tag, where Unity gives the first
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
        public Color backgroundColor { get; set; }
        /// <summary>
        /// Gives the point back unchanged rather than projecting it through the camera as Unity
        /// does.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position) => position;
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
    }
}
