// Stand-in for TextMeshPro's assets: font and sprite assets and settings hold their tables; no glyphs are rasterised.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }
        public Font sourceFontFile { get; }

        // There is no font rasteriser here, so no asset can be made from a font file.
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            return null;
        }

        // Without glyph data every requested character is missing.
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            missingCharacters = characters ?? "";
            return missingCharacters.Length == 0;
        }
    }

    public class TMP_Settings : ScriptableObject
    {
        private static TMP_Settings s_Instance;
        private TMP_SpriteAsset m_defaultSpriteAsset;

        public static TMP_Settings instance => s_Instance != null ? s_Instance : s_Instance = CreateInstance<TMP_Settings>();
        public static TMP_SpriteAsset defaultSpriteAsset => instance.m_defaultSpriteAsset;
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        private string m_Version = "";
        private readonly Dictionary<string, int> m_NameLookup = new Dictionary<string, int>();

        public List<TMP_SpriteAsset> fallbackSpriteAssets;
        public Texture spriteSheet;
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; } = new List<TMP_SpriteGlyph>();
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; } = new List<TMP_SpriteCharacter>();

        // Rebuilds the name lookup, so characters added to the table are found by name.
        public void UpdateLookupTables()
        {
            m_NameLookup.Clear();
            for (int i = 0; i < spriteCharacterTable.Count; i++)
            {
                string name = spriteCharacterTable[i].name;
                if (name != null && !m_NameLookup.ContainsKey(name)) m_NameLookup[name] = i;
            }
        }
    }

    public class TMP_TextElement
    {
    }

    public class TMP_SpriteCharacter : TMP_TextElement
    {
        public TMP_SpriteCharacter(uint unicode, TMP_SpriteAsset spriteAsset, TMP_SpriteGlyph glyph)
        {
        }

        public string name { get; set; }
    }

    public class TMP_SpriteGlyph : Glyph
    {
        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex)
        {
        }
    }
}
