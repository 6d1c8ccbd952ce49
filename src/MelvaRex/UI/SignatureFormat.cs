/*
 * Sanitizes player signatures into a limited set of TextMeshPro rich-text tags and prepares them
 * for display. Sanitize walks the raw text once. It keeps only tags that NormalizeTag rewrites
 * into a canonical form, drops line breaks and tabs, caps visible characters and sprites, and
 * closes any still-open tags at the end. ForDisplay runs Sanitize, splits the result into text,
 * sprite and tag tokens, and inserts <space> tags around each sprite using glyph metrics from
 * TextMeshPro font and sprite assets. Per-font gap medians and loaded font assets are cached in
 * static dictionaries shared by all calls, and VisibleLength, StripTags and Literal follow the
 * same <noparse> convention.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;

namespace MelvaRex.UI
{
    /// <summary>
    /// Podpis hrace: jmeno s omezenou sadou rich-text tagu (barva, tucne, kurziva,
    /// font, ikonky). Sanitize propusti jen povolene tagy, zahodi radkovani a omezi
    /// pocet viditelnych znaku a ikonek.
    /// </summary>
    public static class SignatureFormat
    {
        /// <summary>
        /// Counts each kept text character and each kept sprite. Once the count is reached, further
        /// text characters are dropped, but tags and sprites are still appended. Example: 20 plain
        /// letters keep only the first 16.
        /// </summary>
        public const int MaxVisibleChars = 16;
        /// <summary>
        /// Checked in NormalizeTag against the number of sprites already accepted, so the fifth
        /// sprite tag and every later one is removed.
        /// </summary>
        public const int MaxSprites = 4;
        /// <summary>
        /// Strop syroveho textu PRED Sanitize.
        /// </summary>
        public const int MaxRawChars = 400;
        // Pismena, ze kterych se odhaduje typicka mezera mezi znaky fontu (median
        // souctu leveho a praveho bocniho odstupu).
        private const string GapSampleLetters = "ABCDEHKLMNOPRSTUXZabcdehkmnopsuxz";
        /// <summary>
        /// Font names accepted by &lt;font=...&gt;. Matching ignores case, and the output always
        /// uses the spelling stored here, so these are also the names later passed to FontByName
        /// during display.
        /// </summary>
        public static readonly string[] AllowedFonts = { "amiga4ever pro2 SDF", "Computer SDF", "Gamer SDF" };
        /// <summary>
        /// Median gap per font and bold flag, filled by TypicalGapEm. A NaN result is cached too,
        /// so a font without usable glyph data is not sampled again.
        /// </summary>
        private static readonly Dictionary<(TMP_FontAsset, bool), float> s_gaps =
            new Dictionary<(TMP_FontAsset, bool), float>();
        /// <summary>
        /// Font assets by name, filled by FontByName. An entry that has become null is loaded again
        /// on the next request.
        /// </summary>
        private static readonly Dictionary<string, TMP_FontAsset> s_fonts =
            new Dictionary<string, TMP_FontAsset>();
        // <noparse> nese literalni uzivatelsky text — uvnitr se nehledaji tagy ani ikonky.
        private const string NoParseOpen = "<noparse>";
        /// <summary>
        /// Matched case-insensitively everywhere in this class. Text from the opening tag up to
        /// this tag, or to the end when it is missing, is treated as plain characters.
        /// </summary>
        private const string NoParseClose = "</noparse>";

        /// <summary>
        /// Vrati signaturu jen z povolenych tagu; cokoli jineho padne, ale text zustane.
        /// </summary>
        public static string Sanitize(string raw)
        {
            // Null and empty input give an empty signature.
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }
            // Length is capped before parsing, so a tag that crosses this limit is cut, and its
            // '<' then has no matching '>'.
            if (raw.Length > MaxRawChars)
            {
                raw = raw.Substring(0, MaxRawChars);
            }

            StringBuilder sb = new StringBuilder(raw.Length);
            // One shared limit for plain characters, <noparse> content and sprites.
            int visibleChars = 0;
            // Passed by ref to NormalizeTag, which increments it for each accepted sprite.
            int sprites = 0;
            // Open counts per tag kind. A closing tag is only kept while its count is above zero,
            // and whatever remains open is closed after the loop.
            int colorDepth = 0;
            int boldDepth = 0;
            int italicDepth = 0;
            int fontDepth = 0;

            // Otevrene tagy se na konci uzavrou; uzaviraci tagy se nepocitaji
            // do zadneho limitu.
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];

                if (c == '<')
                {
                    // A <noparse> block is copied as literal text instead of being scanned for
                    // tags, but its characters still count toward the visible limit.
                    if (string.Compare(raw, i, NoParseOpen, 0, NoParseOpen.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // literalni blok: radkovani a tabulatory se zahodi
                        int contentStart = i + NoParseOpen.Length;
                        // Without a closing tag, the block runs to the end of the input.
                        int close = raw.IndexOf(NoParseClose, contentStart, StringComparison.OrdinalIgnoreCase);
                        if (close < 0)
                        {
                            close = raw.Length;
                        }
                        StringBuilder literal = new StringBuilder();
                        for (int j = contentStart; j < close; j++)
                        {
                            char lc = raw[j];
                            if (lc == '\n' || lc == '\r' || lc == '\t')
                            {
                                continue;
                            }
                            // Characters past the limit end the copy. The rest of the block is not
                            // read, because i is moved past the whole block below.
                            if (visibleChars >= MaxVisibleChars)
                            {
                                break;
                            }
                            visibleChars++;
                            literal.Append(lc);
                        }
                        // An empty block, or one made only of line breaks, or one reached after
                        // the limit, is left out entirely.
                        if (literal.Length > 0)
                        {
                            // obsah bloku se vklada doslova
                            sb.Append(NoParseOpen).Append(literal).Append(NoParseClose);
                        }
                        // Moves i to just before the character after the closing tag, so the
                        // loop's i++ continues there. When the closing tag was missing, Mathf.Min
                        // keeps i at the last index and the loop ends.
                        i = Mathf.Min(raw.Length, close + NoParseClose.Length) - 1;
                        continue;
                    }
                    // Ordinary tag: everything up to the next '>' is the tag body, even if it
                    // contains another '<'.
                    int tagEnd = raw.IndexOf('>', i + 1);
                    if (tagEnd < 0)
                    {
                        // A '<' with no later '>' is emitted as an escaped literal, and the scan
                        // goes on with the next character.
                        sb.Append("<noparse><</noparse>"); // osamocene < projde jako text pres noparse
                        continue;
                    }
                    string inner = raw.Substring(i + 1, tagEnd - i - 1);
                    // The whole tag is consumed even when NormalizeTag rejects it, so a rejected
                    // tag vanishes without leaving its body as text.
                    i = tagEnd;

                    // Returns a canonical tag or null. Null means the tag is dropped.
                    string normalized = NormalizeTag(inner, ref sprites);
                    if (normalized == null)
                    {
                        continue;
                    }
                    // Canonical forms make exact comparisons enough here. For example, ' B ' and
                    // '/B' arrive as <b> and </b>.
                    if (normalized == "</color>")
                    {
                        // An unmatched </color> is dropped rather than appended, which keeps
                        // colorDepth from going below zero.
                        if (colorDepth == 0)
                        {
                            continue;
                        }
                        colorDepth--;
                    }
                    else if (normalized.StartsWith("<color"))
                    {
                        colorDepth++;
                    }
                    else if (normalized == "</b>")
                    {
                        if (boldDepth == 0)
                        {
                            continue; // </b> bez <b> se zahodi
                        }
                        boldDepth--;
                    }
                    else if (normalized == "<b>")
                    {
                        boldDepth++;
                    }
                    else if (normalized == "</i>")
                    {
                        if (italicDepth == 0)
                        {
                            continue;
                        }
                        italicDepth--;
                    }
                    else if (normalized == "<i>")
                    {
                        italicDepth++;
                    }
                    else if (normalized == "</font>")
                    {
                        if (fontDepth == 0)
                        {
                            continue;
                        }
                        fontDepth--;
                    }
                    else if (normalized.StartsWith("<font"))
                    {
                        fontDepth++;
                    }
                    else if (normalized.StartsWith("<sprite"))
                    {
                        // A sprite takes one place of MaxVisibleChars, so four sprites leave room
                        // for only 12 text characters. The sprite itself is appended even when the
                        // limit was already reached.
                        visibleChars++; // ikonka se pocita jako jeden viditelny znak
                    }
                    sb.Append(normalized);
                    continue;
                }

                // radkovani a tabulatory se zahodi
                if (c == '\n' || c == '\r' || c == '\t')
                {
                    continue;
                }

                // After 16 kept characters, later plain characters are skipped, but the loop keeps
                // running so that later tags are still kept.
                if (visibleChars >= MaxVisibleChars)
                {
                    continue;
                }
                visibleChars++;
                sb.Append(c);
            }

            // Open tags are closed in a fixed order: fonts, then italics, then bold, then color.
            // For example, an unclosed '<b><i>x' ends as '<b><i>x</i></b>'.
            for (int i = 0; i < fontDepth; i++)
            {
                sb.Append("</font>");
            }
            for (int i = 0; i < italicDepth; i++)
            {
                sb.Append("</i>");
            }
            for (int i = 0; i < boldDepth; i++)
            {
                sb.Append("</b>");
            }
            for (int i = 0; i < colorDepth; i++)
            {
                sb.Append("</color>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Jediny vstup pro zobrazeni: signatura projde Sanitize a kolem vykreslenych
        /// ikonek se doplni &lt;space&gt; tak, aby mezera od okraju ikonky odpovidala
        /// typicke mezere mezi znaky sousedniho fontu.
        /// </summary>
        public static string ForDisplay(string signature, TMP_FontAsset baseFont)
        {
            // Display always starts from sanitized text, so the token scan below sees only
            // canonical tags, <noparse> blocks and the escaped '<'.
            string display = Sanitize(signature);
            // Without a base font or any sprite there is nothing to measure, and the sanitized
            // text is returned unchanged.
            if (baseFont == null || display.IndexOf("<sprite", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return display;
            }

            // rozklad na tokeny: text (vcetne celych <noparse> bloku), ikonky
            // a ostatni tagy beze zmeny
            List<DisplayToken> tokens = new List<DisplayToken>();
            // Stack of open <font> names and the count of open <b> tags. Both are recorded on each
            // text token, so spacing uses the font and weight that text is drawn with.
            List<string> fonts = new List<string>();
            int boldDepth = 0;
            for (int i = 0; i < display.Length; i++)
            {
                // State is read before the current position is handled, so a token reflects only
                // the tags before it.
                string activeFont = fonts.Count > 0 ? fonts[fonts.Count - 1] : null;
                bool bold = boldDepth > 0;
                // A whole <noparse> block becomes one text token. Its first and last fields are
                // the first and last content characters, the ones that can sit beside a sprite.
                if (string.Compare(display, i, NoParseOpen, 0, NoParseOpen.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    int contentStart = i + NoParseOpen.Length;
                    int close = display.IndexOf(NoParseClose, contentStart, StringComparison.OrdinalIgnoreCase);
                    if (close < 0)
                    {
                        close = display.Length;
                    }
                    int end = Mathf.Min(display.Length, close + NoParseClose.Length);
                    // An empty block gives no token and so is also dropped from the output.
                    if (close > contentStart)
                    {
                        tokens.Add(new DisplayToken
                        {
                            raw = display.Substring(i, end - i), // cely blok vcetne tagu
                            kind = TokenKind.Text,
                            first = display[contentStart],
                            last = display[close - 1],
                            font = activeFont,
                            bold = bold,
                        });
                    }
                    i = end - 1;
                }
                else if (display[i] == '<')
                {
                    // A missing '>' makes the tag run to the end of the text.
                    int tagEnd = display.IndexOf('>', i + 1);
                    if (tagEnd < 0)
                    {
                        tagEnd = display.Length - 1;
                    }
                    // Here inner includes the angle brackets, unlike in Sanitize.
                    string inner = display.Substring(i, tagEnd - i + 1);
                    string lower = inner.ToLowerInvariant();
                    // aktivni font a tucnost pro okolni text
                    if (lower.StartsWith("<font="))
                    {
                        // Skips '<font=' (6 characters) and the final '>'. For <font="Gamer SDF">
                        // the quotes are then trimmed, leaving Gamer SDF.
                        fonts.Add(inner.Substring(6, inner.Length - 7).Trim().Trim('"'));
                    }
                    else if (lower == "</font>" && fonts.Count > 0)
                    {
                        fonts.RemoveAt(fonts.Count - 1);
                    }
                    else if (lower == "<b>")
                    {
                        boldDepth++;
                    }
                    else if (lower == "</b>" && boldDepth > 0)
                    {
                        boldDepth--;
                    }
                    // Sprite tags become sprite tokens that carry the quoted name. Every other
                    // tag, including font and bold tags, is kept as an unmeasured tag token.
                    if (lower.StartsWith("<sprite"))
                    {
                        tokens.Add(new DisplayToken
                        {
                            raw = inner,
                            kind = TokenKind.Sprite,
                            sprite = SpriteNameOf(inner),
                            bold = bold,
                        });
                    }
                    else
                    {
                        tokens.Add(new DisplayToken { raw = inner, kind = TokenKind.Tag });
                    }
                    i = tagEnd;
                }
                else
                {
                    // Each plain character is its own text token, so a sprite's neighbour is the
                    // single character beside it.
                    tokens.Add(new DisplayToken
                    {
                        raw = display[i].ToString(),
                        kind = TokenKind.Text,
                        first = display[i],
                        last = display[i],
                        font = activeFont,
                        bold = bold,
                    });
                }
            }

            // Second pass: rebuilds the string from the tokens, adding a <space> before and after
            // each sprite where both sides can be measured.
            StringBuilder sb = new StringBuilder(display.Length + 32);
            for (int i = 0; i < tokens.Count; i++)
            {
                DisplayToken token = tokens[i];
                if (token.kind != TokenKind.Sprite)
                {
                    sb.Append(token.raw);
                    continue;
                }
                float spriteLeft;
                float spriteRight;
                // known is false when the sprite or its metrics cannot be found. In that case no
                // space is added on either side.
                bool known = SpriteSidesEm(token.sprite, baseFont, token.bold, out spriteLeft, out spriteRight);

                // Nearest text before the sprite, skipping tags. It is null when another sprite or
                // the start comes first, so adjacent sprites get no space between them.
                DisplayToken before = NeighbourText(tokens, i, -1);
                if (known && before != null)
                {
                    // Text with no active <font> is measured with the base font.
                    TMP_FontAsset beforeFont = before.font != null ? FontByName(before.font) : baseFont;
                    // The space is the typical gap of the neighbouring font minus the gap the
                    // glyphs already have. Example: a gap of 0.1em, a letter right side of 0.03em
                    // and a sprite left side of 0.02em give <space=0.05em>. A negative result
                    // pulls the sprite closer.
                    AppendSpace(sb, TypicalGapEm(beforeFont, before.bold)
                        - (RightSideEm(beforeFont, before.last, before.bold) + spriteLeft));
                }

                sb.Append(token.raw);

                DisplayToken after = NeighbourText(tokens, i, +1);
                if (known && after != null)
                {
                    TMP_FontAsset afterFont = after.font != null ? FontByName(after.font) : baseFont;
                    // Mirror of the case above: the sprite's right side plus the left side bearing
                    // of the following character.
                    AppendSpace(sb, TypicalGapEm(afterFont, after.bold)
                        - (spriteRight + LeftSideEm(afterFont, after.first)));
                }
            }
            return sb.ToString();
        }
        private enum TokenKind { Text, Sprite, Tag }
        /// <summary>
        /// One piece of the display string. first, last and font are set only for text tokens,
        /// sprite only for sprite tokens, and bold for both.
        /// </summary>
        private class DisplayToken
        {
            public string raw;
            public TokenKind kind;
            public char first;
            public char last;
            public string font; // aktivni <font> (jen pro text)
            public bool bold;
            public string sprite; // jen pro TokenKind.Sprite
        }

        /// <summary>
        /// Takes the text between the first two double quotes, or returns null. Sanitize always
        /// writes sprite tags as &lt;sprite name="..."&gt;, so this yields the name there.
        /// </summary>
        private static string SpriteNameOf(string tag)
        {
            int q1 = tag.IndexOf('"');
            int q2 = q1 >= 0 ? tag.IndexOf('"', q1 + 1) : -1;
            return q1 < 0 || q2 <= q1 ? null : tag.Substring(q1 + 1, q2 - q1 - 1);
        }

        /// <summary>
        /// Levy a pravy bocni odstup vykresleneho obrazku ikonky v em zakladniho fontu.
        /// </summary>
        private static bool SpriteSidesEm(string name, TMP_FontAsset font, bool bold,
            out float left, out float right)
        {
            // Both sides stay zero whenever false is returned.
            left = right = 0f;
            TMP_SpriteCharacter sprite = FindSprite(name);
            if (sprite == null || sprite.glyph == null || font == null || font.faceInfo.pointSize <= 0f)
            {
                return false;
            }
            UnityEngine.TextCore.GlyphMetrics m = sprite.glyph.metrics;
            if (m.height <= 0f)
            {
                return false;
            }
            // Converts sprite pixels to em of the base font. The glyph height is mapped onto the
            // font's ascent line, multiplied by the sprite, glyph and face scales, then divided by
            // the point size. Example: ascent 80, height 100, all scales 1 and point size 100 give
            // 0.008em per pixel.
            float pxInEm = font.faceInfo.ascentLine / m.height * sprite.scale * sprite.glyph.scale * font.faceInfo.scale
                / font.faceInfo.pointSize;
            left = m.horizontalBearingX * pxInEm;
            // The right side is whatever advance is left after the bearing and the drawn width.
            right = (m.horizontalAdvance - m.horizontalBearingX - m.width) * pxInEm;
            return true;
        }

        private static TMP_SpriteCharacter FindSprite(string name)
        {
            // The visited set keeps the search from entering any asset twice, so cycles among
            // fallbacks end.
            HashSet<TMP_SpriteAsset> visited = new HashSet<TMP_SpriteAsset>();
            // Only the default sprite asset from TMP_Settings and its fallbacks are searched.
            return FindSpriteIn(TMP_Settings.defaultSpriteAsset, name, visited);
        }

        private static TMP_SpriteCharacter FindSpriteIn(TMP_SpriteAsset asset, string name,
            HashSet<TMP_SpriteAsset> visited)
        {
            if (asset == null || !visited.Add(asset))
            {
                return null;
            }
            // Names are compared exactly, including case. A match in this asset's own table wins
            // before any fallback is tried.
            foreach (TMP_SpriteCharacter character in asset.spriteCharacterTable)
            {
                if (character.name == name)
                {
                    return character;
                }
            }
            if (asset.fallbackSpriteAssets != null)
            {
                // Fallbacks are searched depth-first, in list order.
                foreach (TMP_SpriteAsset fallback in asset.fallbackSpriteAssets)
                {
                    TMP_SpriteCharacter found = FindSpriteIn(fallback, name, visited);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Median of left plus right side bearing over GapSampleLetters, in em. Returns NaN when
        /// the font is null or no letter can be measured.
        /// </summary>
        private static float TypicalGapEm(TMP_FontAsset font, bool bold)
        {
            if (font == null)
            {
                return float.NaN;
            }
            var key = (font, bold);
            if (s_gaps.TryGetValue(key, out float cached))
            {
                return cached;
            }
            List<float> samples = new List<float>();
            foreach (char c in GapSampleLetters)
            {
                float left = LeftSideEm(font, c);
                float right = RightSideEm(font, c, bold);
                // Letters the font cannot measure are skipped rather than counted as zero.
                if (!float.IsNaN(left) && !float.IsNaN(right))
                {
                    samples.Add(left + right);
                }
            }
            float median = float.NaN;
            if (samples.Count > 0)
            {
                samples.Sort();
                // For an even count this takes the upper middle value. For example, the samples
                // 0.02, 0.05, 0.07 and 0.1 give 0.07.
                median = samples[samples.Count / 2];
            }
            s_gaps[key] = median;
            return median;
        }

        /// <summary>Nejblizsi sousedni text; tagy se preskakuji, ikonka hledani ukonci.</summary>
        private static DisplayToken NeighbourText(List<DisplayToken> tokens, int from, int step)
        {
            // step is -1 or +1. The loop stops at either end of the list.
            for (int i = from + step; i >= 0 && i < tokens.Count; i += step)
            {
                if (tokens[i].kind == TokenKind.Tag)
                {
                    continue;
                }
                return tokens[i].kind == TokenKind.Text ? tokens[i] : null;
            }
            return null;
        }

        private static void AppendSpace(StringBuilder sb, float em)
        {
            // NaN, which comes from missing metrics, and differences under 0.005em add nothing.
            if (float.IsNaN(em) || Mathf.Abs(em) < 0.005f)
            {
                return;
            }
            // Example: -0.5 becomes <space=-0.3em>, and 0.12345 becomes <space=0.123em>. Invariant
            // culture keeps the decimal separator a dot.
            em = Mathf.Clamp(em, -0.3f, 0.3f);
            sb.Append("<space=")
                .Append(em.ToString("0.###", CultureInfo.InvariantCulture))
                .Append("em>");
        }

        /// <summary>Asset fontu z Resources (cesta TMP_Settings.defaultFontAssetPath),
        /// s cache; null pro prazdne jmeno.</summary>
        private static TMP_FontAsset FontByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // A cached null is not reused, so loading is tried again on each request.
            if (!s_fonts.TryGetValue(name, out TMP_FontAsset font) || font == null)
            {
                // The font name is appended directly to the default font asset path from
                // TMP_Settings.
                font = Resources.Load<TMP_FontAsset>(TMP_Settings.defaultFontAssetPath + name);
                s_fonts[name] = font;
            }
            return font;
        }

        private static float LeftSideEm(TMP_FontAsset font, char c)
        {
            UnityEngine.TextCore.GlyphMetrics? m = GlyphMetrics(font, c, out float unit);
            // Left side bearing in em. NaN for whitespace or for a glyph the font lacks.
            return m == null ? float.NaN : m.Value.horizontalBearingX * unit;
        }

        private static float RightSideEm(TMP_FontAsset font, char c, bool bold)
        {
            UnityEngine.TextCore.GlyphMetrics? m = GlyphMetrics(font, c, out float unit);
            if (m == null)
            {
                return float.NaN;
            }
            // The font's normal spacing offset, plus its bold spacing for bold text, is scaled by
            // 0.01 and added to the right side.
            float boldSpacing = (font.normalSpacingOffset + (bold ? font.boldSpacing : 0f)) * 0.01f;
            return (m.Value.horizontalAdvance - m.Value.horizontalBearingX - m.Value.width) * unit + boldSpacing;
        }

        /// <summary>Metriky znaku a prevod jejich jednotek na em zakladniho fontu.</summary>
        private static UnityEngine.TextCore.GlyphMetrics? GlyphMetrics(TMP_FontAsset font, char c, out float unit)
        {
            unit = 0f;
            // Whitespace has no side bearings to measure, so it returns null.
            if (font == null || char.IsWhiteSpace(c))
            {
                return null;
            }
            // HasCharacter muze chybejici znak do fontu doplnit.
            if (!font.characterLookupTable.TryGetValue(c, out TMP_Character character))
            {
                // The arguments false and true mean no fallback search, but the character may be
                // added to the font. The lookup table is read again afterwards.
                if (!font.HasCharacter(c, false, true) || !font.characterLookupTable.TryGetValue(c, out character))
                {
                    return null;
                }
            }
            if (character.glyph == null || font.faceInfo.pointSize <= 0f)
            {
                return null;
            }
            // unit converts glyph metrics to em: the face scale divided by the point size.
            unit = font.faceInfo.scale / font.faceInfo.pointSize;
            return character.glyph.metrics;
        }

        /// <summary>
        /// Zabali prosty text do &lt;noparse&gt; bloku; uzaviraci tag se z textu odstrani.
        /// </summary>
        public static string Literal(string plain)
        {
            if (string.IsNullOrEmpty(plain))
            {
                return "";
            }
            // Every spelling of the closing tag is removed, case-insensitively, until none is left,
            // including copies that earlier removals join together.
            int idx;
            // Example: '</no</noparse>parse>' first loses the inner tag, and then the '</noparse>'
            // that this removal forms.
            while ((idx = plain.IndexOf(NoParseClose, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                plain = plain.Remove(idx, NoParseClose.Length);
            }
            // The result holds exactly one closing tag, at the end, so the scans in this class
            // read all of plain as literal text.
            return NoParseOpen + plain + NoParseClose;
        }

        /// <summary>Pocet viditelnych znaku po zahozeni tagu; ikonka se pocita jako jeden znak.</summary>
        public static int VisibleLength(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            // Counts the way Sanitize does: plain characters, <noparse> content and sprite tags
            // count one each, and other tags count nothing.
            int visible = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (string.Compare(text, i, NoParseOpen, 0, NoParseOpen.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    int contentStart = i + NoParseOpen.Length;
                    int close = text.IndexOf(NoParseClose, contentStart, StringComparison.OrdinalIgnoreCase);
                    if (close < 0)
                    {
                        close = text.Length;
                    }
                    // Every character inside <noparse> counts, including any line breaks.
                    visible += close - contentStart;
                    i = Mathf.Min(text.Length, close + NoParseClose.Length) - 1;
                    continue;
                }
                if (text[i] != '<')
                {
                    visible++;
                    continue;
                }
                int end = text.IndexOf('>', i + 1);
                if (end < 0)
                {
                    // A '<' with no later '>' counts as one character.
                    visible++;
                    continue;
                }
                string inner = text.Substring(i + 1, end - i - 1).TrimStart();
                // The comparison is case-sensitive, so only lowercase sprite tags count, which is
                // how Sanitize writes them.
                if (inner.StartsWith("sprite"))
                {
                    visible++;
                }
                i = end;
            }
            return visible;
        }

        /// <summary>
        /// Plain text of a signature. &lt;noparse&gt; content and ordinary characters are kept,
        /// every tag including sprites is removed, and a '&lt;' with no later '&gt;' is kept as it
        /// is.
        /// </summary>
        public static string StripTags(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (string.Compare(text, i, NoParseOpen, 0, NoParseOpen.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    int contentStart = i + NoParseOpen.Length;
                    int close = text.IndexOf(NoParseClose, contentStart, StringComparison.OrdinalIgnoreCase);
                    if (close < 0)
                    {
                        close = text.Length;
                    }
                    sb.Append(text, contentStart, close - contentStart);
                    i = Mathf.Min(text.Length, close + NoParseClose.Length) - 1;
                    continue;
                }
                if (text[i] != '<')
                {
                    sb.Append(text[i]);
                    continue;
                }
                int end = text.IndexOf('>', i + 1);
                if (end < 0)
                {
                    sb.Append(text[i]);
                    continue;
                }
                i = end;
            }
            return sb.ToString();
        }

        /// <summary>Vrati null, kdyz tag neni povoleny; jinak normalizovany tag.
        /// <c>sprites</c> je pocitadlo uz propustenych ikonek.</summary>
        private static string NormalizeTag(string tag, ref int sprites)
        {
            // Tag body without the brackets. Surrounding spaces are ignored, and keywords match in
            // any case.
            string trimmed = tag.Trim();
            string lower = trimmed.ToLowerInvariant();
            if (lower == "b") return "<b>";
            if (lower == "/b") return "</b>";
            if (lower == "i") return "<i>";
            if (lower == "/i") return "</i>";
            if (lower == "/color") return "</color>";
            if (lower == "/font") return "</font>";
            // Example: 'font= gamer sdf' becomes <font="Gamer SDF">. A name not in AllowedFonts
            // drops the tag.
            if (lower.StartsWith("font="))
            {
                // jen fonty z AllowedFonts
                string name = trimmed.Substring("font=".Length).Trim().Trim('"');
                foreach (string allowed in AllowedFonts)
                {
                    if (string.Equals(allowed, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return "<font=\"" + allowed + "\">"; // jmeno v zapisu ze seznamu
                    }
                }
                return null;
            }
            // Only hex values pass, so named colors are dropped. The value keeps its original
            // letter case and loses its quotes.
            if (lower.StartsWith("color="))
            {
                string value = trimmed.Substring("color=".Length).Trim().Trim('"');
                if (!IsHexColor(value))
                {
                    return null;
                }
                return "<color=" + value + ">";
            }
            // The cap is checked before the name, and the counter grows only for sprites that are
            // actually returned.
            if (lower.StartsWith("sprite"))
            {
                if (sprites >= MaxSprites)
                {
                    return null;
                }
                string name = ExtractSpriteName(tag);
                if (name == null)
                {
                    return null;
                }
                sprites++;
                // propusti se jen name, ostatni atributy se zahodi
                return "<sprite name=\"" + name + "\">";
            }
            return null;
        }

        /// <summary>
        /// Accepts '#' followed by 3, 4, 6 or 8 hex digits in either case. For example, '#F80' and
        /// '#FF8800' pass, while '#FF880' does not.
        /// </summary>
        private static bool IsHexColor(string value)
        {
            if (string.IsNullOrEmpty(value) || value[0] != '#')
            {
                return false;
            }
            if (value.Length != 4 && value.Length != 5 && value.Length != 7 && value.Length != 9)
            {
                return false;
            }
            for (int i = 1; i < value.Length; i++)
            {
                char c = char.ToLowerInvariant(value[i]);
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                {
                    return false;
                }
            }
            return true;
        }

        private static string ExtractSpriteName(string tag)
        {
            // Searches the whole tag, so the first 'name=' found is the one used.
            int nameIndex = tag.IndexOf("name=", StringComparison.OrdinalIgnoreCase);
            if (nameIndex < 0)
            {
                return null;
            }
            string value = tag.Substring(nameIndex + "name=".Length).Trim();
            // A quoted value ends at the next quote, and an unclosed quote rejects the tag. An
            // unquoted value ends at the first space.
            if (value.Length > 0 && value[0] == '"')
            {
                int close = value.IndexOf('"', 1);
                if (close < 0)
                {
                    return null;
                }
                value = value.Substring(1, close - 1);
            }
            else
            {
                int space = value.IndexOf(' ');
                if (space >= 0)
                {
                    value = value.Substring(0, space);
                }
            }
            // Names must be 1 to 64 letters, digits, '_' or '-'. For example, sprite name="coin_2"
            // tint=1 gives coin_2.
            if (value.Length == 0 || value.Length > 64)
            {
                return null;
            }
            foreach (char c in value)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-')
                {
                    return null;
                }
            }
            return value;
        }
    }
}
