// Stand-in for TextMeshPro (the Unity text package): TMP_Text keeps its text and settings and
// lays the text out plainly so that code that reads or animates characters runs: rich-text tags
// are left out, each character gets one entry in textInfo and one quad (four vertices) in its one
// mesh, at a fixed advance of half the font size. Nothing is drawn. Nothing here is Unity's or the
// package's own code.
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }

    /// <summary>
    /// TextMeshPro's FontStyles also has Superscript, Subscript and Highlight, which are missing
    /// here.
    /// </summary>
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public int vertexIndex;
        public int materialReferenceIndex;
        public Color32 color;
        public Vector3 bottomLeft, topRight;
        public float origin, xAdvance;
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public Vector3[] vertices;
        public Color32[] colors32;
    }

    public struct TMP_LinkInfo
    {
        internal string linkId;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        public string GetLinkID() => linkId;
    }

    public struct TMP_LineInfo
    {
        public float ascender;
        public float descender;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int linkCount;
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];
    }

    /// <summary>The plain layout: tags left out, one fixed-width cell a character.</summary>
    internal static class TextLayout
    {
        internal const float Advance = 0.5f;

        /// <summary>The characters shown and the colour each gets from color tags.</summary>
        internal static List<(char c, Color32 color)> Parse(string text, bool richText, Color32 baseColor) =>
            Parse(text, richText, baseColor, null);

        /// <summary>The same, also noting each link tag's id and the characters it covers.</summary>
        internal static List<(char c, Color32 color)> Parse(string text, bool richText, Color32 baseColor, List<TMP_LinkInfo> links)
        {
            var result = new List<(char, Color32)>();
            var colors = new Stack<Color32>();
            colors.Push(baseColor);
            for (int i = 0; i < (text ?? "").Length; i++)
            {
                // When rich text is on, this stub drops any text between a < and the next >, even
                // an unknown tag. TextMeshPro removes only the tags it knows and shows unknown
                // ones as plain text.
                int close = richText && text[i] == '<' ? text.IndexOf('>', i) : -1;
                if (close > i)
                {
                    string tag = text.Substring(i + 1, close - i - 1).Trim();
                    if (tag.StartsWith("color"))
                    {
                        string value = tag.Substring(5).TrimStart('=', ' ').Trim('"');
                        colors.Push(ParseColor(value) ?? colors.Peek());
                    }
                    else if (tag == "/color" && colors.Count > 1) colors.Pop();
                    else if (tag.StartsWith("link=") && links != null)
                        links.Add(new TMP_LinkInfo { linkId = tag.Substring(5).Trim('"'), linkTextfirstCharacterIndex = result.Count });
                    else if (tag == "/link" && links != null && links.Count > 0)
                    {
                        TMP_LinkInfo last = links[links.Count - 1];
                        last.linkTextLength = result.Count - last.linkTextfirstCharacterIndex;
                        links[links.Count - 1] = last;
                    }
                    i = close;
                    continue;
                }
                result.Add((text[i], colors.Peek()));
            }
            return result;
        }

        static Color32? ParseColor(string value)
        {
            // This stub knows only these six colour names, and any other name goes to the hex
            // parse below. TextMeshPro also knows names such as orange and purple.
            switch (value)
            {
                case "white": return new Color32(255, 255, 255, 255);
                case "black": return new Color32(0, 0, 0, 255);
                case "red": return new Color32(255, 0, 0, 255);
                case "green": return new Color32(0, 255, 0, 255);
                case "blue": return new Color32(0, 0, 255, 255);
                case "yellow": return new Color32(255, 255, 0, 255);
            }
            string hex = value.TrimStart('#');
            if (hex.Length == 3 || hex.Length == 4)
                hex = string.Concat(System.Linq.Enumerable.Select(hex, ch => new string(ch, 2)));
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint v)) return null;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            return new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        internal static string Plain(string text, bool richText)
        {
            var sb = new StringBuilder();
            foreach (var (c, _) in Parse(text, richText, default)) sb.Append(c);
            return sb.ToString();
        }
    }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected FontStyles m_fontStyle;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected TMP_SpriteAsset m_spriteAsset;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected Vector4 m_margin;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;
        [SerializeField] protected Material m_sharedMaterial;

        readonly TMP_TextInfo info = new TMP_TextInfo();
        bool dirty = true;

        public virtual string text
        {
            get => m_text;
            set
            {
                if (m_text == (value ?? "")) return;
                m_text = value ?? "";
                dirty = true;
            }
        }

        public override Color color
        {
            get => m_Color;
            set
            {
                m_Color = value;
                dirty = true;
            }
        }

        public float fontSize { get => m_fontSize; set => Change(ref m_fontSize, value); }
        public FontStyles fontStyle { get => m_fontStyle; set => Change(ref m_fontStyle, value); }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => Change(ref m_textAlignment, value); }
        public HorizontalAlignmentOptions horizontalAlignment => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF);
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => Change(ref m_TextWrappingMode, value); }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => Change(ref m_overflowMode, value); }
        public bool richText { get => m_isRichText; set => Change(ref m_isRichText, value); }
        public TMP_FontAsset font { get => m_fontAsset; set => Change(ref m_fontAsset, value); }
        public TMP_SpriteAsset spriteAsset { get => m_spriteAsset; set => Change(ref m_spriteAsset, value); }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => Change(ref m_enableAutoSizing, value); }
        public float fontSizeMin { get => m_fontSizeMin; set => Change(ref m_fontSizeMin, value); }
        public float fontSizeMax { get => m_fontSizeMax; set => Change(ref m_fontSizeMax, value); }
        public Vector4 margin { get => m_margin; set => Change(ref m_margin, value); }
        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set => Change(ref m_maxVisibleCharacters, value); }
        /// <summary>
        /// Setting the shared material here does not mark the text as changed. In TextMeshPro, this
        /// setter flags the material for an update.
        /// </summary>
        public Material fontSharedMaterial { get => m_sharedMaterial; set => m_sharedMaterial = value; }

        /// <summary>The colour's alpha.</summary>
        public float alpha
        {
            get => m_Color.a;
            set => color = new Color(m_Color.r, m_Color.g, m_Color.b, value);
        }

        /// <summary>The box around the visible characters, in the text's own space.</summary>
        public Bounds textBounds
        {
            get
            {
                TMP_TextInfo ti = textInfo;
                if (ti.characterCount == 0) return new Bounds(Vector3.zero, Vector3.zero);
                Vector3 min = ti.characterInfo[0].bottomLeft, max = ti.characterInfo[ti.characterCount - 1].topRight;
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        void Change<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            dirty = true;
        }

        /// <summary>True when the text or a setting changed since the mesh was last built.</summary>
        public bool havePropertiesChanged => dirty;

        public TMP_TextInfo textInfo
        {
            get
            {
                // Reading textInfo here lays the text out again whenever a setting has changed.
                // TextMeshPro's getter only returns the stored info, which is refreshed when the
                // text is rebuilt or ForceMeshUpdate is called.
                if (dirty) ForceMeshUpdate();
                return info;
            }
        }

        /// <summary>The text without its rich-text tags.</summary>
        public string GetParsedText() => TextLayout.Plain(m_text, m_isRichText);

        public float preferredWidth => TextLayout.Parse(m_text, m_isRichText, default).Count * m_fontSize * TextLayout.Advance;
        /// <summary>
        /// The height here is just the font size. TextMeshPro takes it from the font's line
        /// metrics.
        /// </summary>
        public float preferredHeight => string.IsNullOrEmpty(m_text) ? 0f : m_fontSize;

        /// <summary>The size the text needs within a width (0: no limit), wrapping at the fixed advance.</summary>
        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, 0f, 0f);

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float w = TextLayout.Parse(text, m_isRichText, default).Count * m_fontSize * TextLayout.Advance;
            // Lines are counted as the total width divided by the given width, breaking anywhere.
            // TextMeshPro breaks at word boundaries using the real glyph widths.
            int lines = width > 0f && m_TextWrappingMode != TextWrappingModes.NoWrap ? Mathf.Max(1, Mathf.CeilToInt(w / width)) : 1;
            return new Vector2(lines > 1 ? width : w, string.IsNullOrEmpty(text) ? 0f : lines * m_fontSize);
        }

        /// <summary>Lays the text out again: a quad per character, on one line, aligned in the rect.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // This layout ignores wrapping, margins, overflow, font style, auto-sizing and
            // maxVisibleCharacters, and puts every character on one line at the fixed advance.
            // TextMeshPro wraps to the rect and uses the glyph metrics of the font asset.
            dirty = false;
            var links = new List<TMP_LinkInfo>();
            List<(char c, Color32 color)> chars = TextLayout.Parse(m_text, m_isRichText, color, links);
            float advance = m_fontSize * TextLayout.Advance;
            float width = chars.Count * advance;
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, width, m_fontSize);
            HorizontalAlignmentOptions h = horizontalAlignment;
            float x = h == HorizontalAlignmentOptions.Right ? r.xMax - width : h == HorizontalAlignmentOptions.Center ? r.center.x - width / 2f : r.xMin;
            float bottom = r.center.y - m_fontSize / 2f, top = bottom + m_fontSize;

            info.characterCount = chars.Count;
            info.linkCount = links.Count;
            info.linkInfo = links.ToArray();
            info.lineInfo = new[] { new TMP_LineInfo { ascender = top, descender = bottom } };
            info.characterInfo = new TMP_CharacterInfo[chars.Count];
            var vertices = new Vector3[chars.Count * 4];
            var colors = new Color32[chars.Count * 4];
            for (int i = 0; i < chars.Count; i++, x += advance)
            {
                var ci = new TMP_CharacterInfo
                {
                    isVisible = !char.IsWhiteSpace(chars[i].c), vertexIndex = i * 4,
                    color = chars[i].color, origin = x, xAdvance = x + advance,
                    bottomLeft = new Vector3(x, bottom),
                    topRight = new Vector3(x + advance, top),
                };
                info.characterInfo[i] = ci;
                vertices[i * 4] = ci.bottomLeft;
                vertices[i * 4 + 1] = new Vector3(x, top);
                vertices[i * 4 + 2] = ci.topRight;
                vertices[i * 4 + 3] = new Vector3(x + advance, bottom);
                for (int k = 0; k < 4; k++) colors[i * 4 + k] = ci.color;
            }
            var mesh = new Mesh { vertices = (Vector3[])vertices.Clone(), colors32 = (Color32[])colors.Clone() };
            info.meshInfo = new[] { new TMP_MeshInfo { mesh = mesh, vertices = vertices, colors32 = colors } };
        }

        /// <summary>Takes the mesh the caller changed (kept, not drawn).</summary>
        public void UpdateGeometry(Mesh mesh, int index) { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public static class TMP_TextUtilities
    {
        /// <summary>The index of the link whose characters lie under a screen point, or -1.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out Vector2 local)) return -1;
            TMP_TextInfo info = text.textInfo;
            for (int i = 0; i < info.linkCount; i++)
                for (int k = 0; k < info.linkInfo[i].linkTextLength; k++)
                {
                    int c = info.linkInfo[i].linkTextfirstCharacterIndex + k;
                    if (c >= info.characterCount) break;
                    TMP_CharacterInfo ch = info.characterInfo[c];
                    if (local.x >= ch.bottomLeft.x && local.x <= ch.topRight.x && local.y >= ch.bottomLeft.y && local.y <= ch.topRight.y) return i;
                }
            return -1;
        }
    }
}
