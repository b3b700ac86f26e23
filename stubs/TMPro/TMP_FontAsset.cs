// Stand-in for TextMeshPro: font assets hold their name, fallbacks and the characters they were given; no glyph is rendered.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public enum AtlasPopulationMode
    {
        Static,
        Dynamic,
        DynamicOS,
    }

    public class TMP_TextElement
    {
        public uint unicode { get; set; }
        public uint glyphIndex { get; set; }
        public Glyph glyph { get; set; }
        public float scale { get; set; } = 1f;
    }

    public class TMP_Character : TMP_TextElement
    {
    }

    public class TMP_FontAsset : ScriptableObject
    {
        private readonly Dictionary<uint, TMP_Character> m_CharacterLookupDictionary = new Dictionary<uint, TMP_Character>();

        public Material material;
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        public Texture2D[] atlasTextures = new Texture2D[0];

        public FaceInfo faceInfo { get; set; } = new FaceInfo { pointSize = 90f, scale = 1f, lineHeight = 110f, ascentLine = 85f, capLine = 64f, meanLine = 46f, descentLine = -25f };
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public GlyphRenderMode atlasRenderMode { get; set; } = GlyphRenderMode.SDFAA;
        public int atlasWidth { get; set; } = 1024;
        public int atlasHeight { get; set; } = 1024;
        public int atlasPadding { get; set; } = 9;
        public int atlasTextureCount => atlasTextures.Length;
        public Texture2D atlasTexture => atlasTextures.Length > 0 ? atlasTextures[0] : null;
        public List<Glyph> glyphTable { get; set; } = new List<Glyph>();

        public Dictionary<uint, TMP_Character> characterLookupTable => m_CharacterLookupDictionary;
        public List<TMP_Character> characterTable => new List<TMP_Character>(m_CharacterLookupDictionary.Values);

        public bool HasCharacter(int character)
        {
            return m_CharacterLookupDictionary.ContainsKey((uint)character);
        }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (m_CharacterLookupDictionary.ContainsKey(character)) return true;
            if (searchFallbacks && fallbackFontAssetTable != null)
            {
                foreach (TMP_FontAsset fallback in fallbackFontAssetTable)
                {
                    if (fallback != null && fallback != this && fallback.HasCharacter(character, false, tryAddCharacter)) return true;
                }
            }
            return false;
        }

        public bool HasCharacters(string text)
        {
            foreach (char c in text)
            {
                if (!HasCharacter(c)) return false;
            }
            return true;
        }

        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            // Every character is taken, so none is missing.
            missingCharacters = string.Empty;
            return TryAddCharacters(characters);
        }

        public bool TryAddCharacters(string characters)
        {
            foreach (char c in characters)
            {
                if (!m_CharacterLookupDictionary.ContainsKey(c)) m_CharacterLookupDictionary[c] = new TMP_Character { unicode = c };
            }
            return true;
        }

        /// <summary>A font asset for a font family of the system, holding its name.</summary>
        public static TMP_FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90)
        {
            var asset = CreateInstance<TMP_FontAsset>();
            asset.name = familyName + " - " + styleName;
            asset.faceInfo = new FaceInfo { familyName = familyName, styleName = styleName, pointSize = pointSize, scale = 1f, lineHeight = pointSize * 1.2f, ascentLine = pointSize * 0.95f, capLine = pointSize * 0.7f, meanLine = pointSize * 0.5f, descentLine = -pointSize * 0.25f };
            asset.atlasPopulationMode = AtlasPopulationMode.DynamicOS;
            return asset;
        }
    }

    public static class TMP_Settings
    {
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }
}
