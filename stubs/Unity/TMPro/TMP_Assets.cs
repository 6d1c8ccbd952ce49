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

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            characterLookupTable.ContainsKey(character);
    }

    public class TMP_SpriteGlyph : Glyph { }

    public class TMP_SpriteCharacter
    {
        public string name { get; set; }
        public float scale { get; set; } = 1f;
        public Glyph glyph { get; set; }
    }

    public class TMP_SpriteAsset : Object
    {
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; } = new List<TMP_SpriteCharacter>();
        public List<TMP_SpriteAsset> fallbackSpriteAssets { get; set; } = new List<TMP_SpriteAsset>();
    }

    public static class TMP_Settings
    {
        public static string defaultFontAssetPath => "Fonts & Materials/";
        public static TMP_SpriteAsset defaultSpriteAsset => null;
    }
}
