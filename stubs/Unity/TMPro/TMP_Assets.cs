// Stand-in for TextMeshPro (the Unity text package): font and sprite assets as plain data. A font
// or sprite asset the game loads is a blank placeholder: no glyphs, no face metrics. Nothing here
// is Unity's or the package's own code.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace UnityEngine.TextCore
{
    public struct GlyphMetrics
    {
        public float width;
        public float height;
        public float horizontalBearingX;
        public float horizontalAdvance;
    }

    public struct FaceInfo
    {
        public float pointSize;
        public float scale;
        public float ascentLine;
    }

    public class Glyph
    {
        public GlyphMetrics metrics { get; set; }
        public float scale { get; set; } = 1f;
    }
}

namespace TMPro
{
    public class TMP_Character
    {
        public Glyph glyph { get; set; }
    }

    public class TMP_FontAsset : Object
    {
        public FaceInfo faceInfo { get; set; }
        public float normalSpacingOffset { get; set; }
        public float boldSpacing { get; set; } = 7f;
        public Dictionary<uint, TMP_Character> characterLookupTable { get; } = new Dictionary<uint, TMP_Character>();

        /// <summary>
        /// Only this asset's own table is looked up here, and both flags are ignored; in
        /// TextMeshPro, searchFallbacks also searches the fallback font assets, and tryAddCharacter
        /// can add a missing glyph to a dynamic font asset.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            characterLookupTable.ContainsKey(character);
    }

    [System.Serializable]
    public class TMP_SpriteGlyph : Glyph
    {
        public Sprite sprite;
    }

    [System.Serializable]
    public class TMP_SpriteCharacter
    {
        [SerializeField] string m_Name;
        [SerializeField] float m_Scale = 1f;
        [SerializeField] uint m_Unicode;
        [SerializeField] uint m_GlyphIndex;
        Glyph glyphValue;

        public TMP_SpriteCharacter() { }

        public TMP_SpriteCharacter(uint unicode, TMP_SpriteAsset spriteAsset, TMP_SpriteGlyph glyph)
        {
            m_Unicode = unicode;
            glyphValue = glyph;
            int index = spriteAsset != null ? spriteAsset.spriteGlyphTable.IndexOf(glyph) : -1;
            m_GlyphIndex = index >= 0 ? (uint)index : 0u;
        }

        public string name { get => m_Name; set => m_Name = value; }
        public float scale { get => m_Scale; set => m_Scale = value; }
        public uint glyphIndex { get => m_GlyphIndex; set => m_GlyphIndex = value; }
        public Glyph glyph { get => glyphValue; set => glyphValue = value; }
    }

    public class TMP_SpriteAsset : Object
    {
        public Texture spriteSheet;
        public Material material;
        [SerializeField] List<TMP_SpriteCharacter> m_SpriteCharacterTable = new List<TMP_SpriteCharacter>();
        [SerializeField] List<TMP_SpriteGlyph> m_SpriteGlyphTable = new List<TMP_SpriteGlyph>();
        [SerializeField] List<TMP_SpriteAsset> m_FallbackSpriteAssets = new List<TMP_SpriteAsset>();

        public List<TMP_SpriteCharacter> spriteCharacterTable => m_SpriteCharacterTable;
        public List<TMP_SpriteGlyph> spriteGlyphTable => m_SpriteGlyphTable;
        public List<TMP_SpriteAsset> fallbackSpriteAssets { get => m_FallbackSpriteAssets; set => m_FallbackSpriteAssets = value; }

        /// <summary>Nothing is cached here, so the tables are read as they stand.</summary>
        public void UpdateLookupTables() { }
    }

    public static class TMP_Settings
    {
        public static string defaultFontAssetPath => "Fonts & Materials/";
        /// <summary>
        /// This is always null in this stub, while TextMeshPro returns the sprite asset named in
        /// its settings asset.
        /// </summary>
        public static TMP_SpriteAsset defaultSpriteAsset => null;
    }
}
