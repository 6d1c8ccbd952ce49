/*
 * Animates a TextMeshPro text as a scrolling, waving marquee by moving each character's quad every
 * frame and optionally recoloring it. Awake turns line breaks into runs of spaces and can load the
 * text from StreamingAssets. OnEnable then forces a layout and places the text just outside one
 * Canvas edge. Each Update rebuilds the cached baseline vertices only when the text changed,
 * advances and wraps anchoredPosition, and calls AnimateCharacters. AnimateCharacters writes
 * baseline-plus-offset positions and colors into TMP's mesh arrays and uploads them.
 * SetHighlighted switches the vertical amplitude and the recoloring together.
 */
using System;
using System.IO;
using UnityEngine;
using TMPro;

[RequireComponent(typeof(TMP_Text))]
public class WaveText : MonoBehaviour
{
    /// <summary>
    /// How the highlighted item is colored:
    /// Rainbow = full hue spectrum cycling over time and per character.
    /// RainbowNoBlue = hue confined to a window centered on pink, so blue is left out.
    /// GoldPulse = gold color with a gentle brightness pulse.
    /// </summary>
    public enum HighlightColorMode
    {
        Rainbow = 0,
        RainbowNoBlue = 1,
        GoldPulse = 2,
    }

    /// <summary>
    /// What the rainbow hue offset is derived from: the character's index, or its
    /// current vertical wave offset.
    /// </summary>
    public enum HueAxis
    {
        PerCharacterIndex = 0,
        PerVerticalOffset = 1,
    }

    [HeaderAttribute("Zdroj textu")]
    [SerializeField] private bool loadFromFile = false;
    /// <summary>
    /// Relative to Application.streamingAssetsPath; it is read only in Awake, and only when
    /// loadFromFile is set.
    /// </summary>
    [SerializeField] private string textFilePath = "text/scrolltext.txt";

    [HeaderAttribute("Svisly pohyb pismen")]
    [SerializeField] private DemoEasing.WaveMode verticalMode;
    [SerializeField] private float amplitude = 8f;
    [SerializeField] private float frequency = 2f;
    /// <summary>
    /// Phase added per character index, so neighboring letters sit at different points on the wave;
    /// the horizontal wiggle reuses it.
    /// </summary>
    [SerializeField] private float phasePerChar = 0.35f;

    [HeaderAttribute("Vodorovne vlneni pismen")]
    [SerializeField] private bool horizontalWiggle = false;
    [SerializeField] private float wiggleAmplitude = 4f;
    [SerializeField] private float wiggleFrequency = 1.5f;

    [HeaderAttribute("Self-wave (kazde pismeno se vlni/krouti samo uvnitr sebe - 'zelly' efekt)")]
    [Tooltip("Navic k celkovemu pohybu pismene se horni a dolni hrana pismene vychyluji opacne (strih) - vypada to, jako by se kazde pismeno samo vlnilo/kroutilo.")]
    [SerializeField] private bool selfWarp = false;
    /// <summary>
    /// Horizontal shear of each letter's top edge; the bottom edge moves in opposite phase at 0.6
    /// of this amplitude.
    /// </summary>
    [SerializeField] private float selfWarpAmplitude = 3f;
    [SerializeField] private float selfWarpFrequency = 4f;

    [HeaderAttribute("Scrollovani (vodorovny pohyb celeho textu)")]
    [SerializeField] private bool scrollHorizontally = true;
    /// <summary>
    /// Pixels per second added to anchoredPosition.x; the sign picks the start edge and the wrap
    /// edge, and zero leaves the text parked just off the left edge.
    /// </summary>
    [SerializeField] private float scrollSpeed = -200f;

    /// <summary>
    /// Used only when no Canvas is found above this object.
    /// </summary>
    [Tooltip("Pouzije se jen kdyz se nenajde zadny Canvas nad timto objektem.")]
    [SerializeField] private float fallbackCanvasHalfWidth = 960f;

    /// <summary>
    /// Kolik pixelu navic za viditelnou hranou Canvasu se jeste animuje (aby
    /// pismena na kraji nezmizela/nenaskocila trhane). Tohle omezuje jen
    /// per-znak matematiku.
    /// </summary>
    [HeaderAttribute("Vykon")]
    [Tooltip("Kolik pixelu navic za viditelnou hranou Canvasu se jeste animuje (aby pismena na kraji nezmizela/nenaskocila trhane). Vetsi = presnejsi, ale drazsi.")]
    [SerializeField] private float cullMargin = 100f;

    [HeaderAttribute("Barvy (duha)")]
    [SerializeField] private bool rainbow = true;
    [SerializeField] private float hueSpeed = 0.6f;
    /// <summary>
    /// Hue step per character index, or per normalized vertical offset when hueAxis is
    /// PerVerticalOffset.
    /// </summary>
    [SerializeField] private float huePerChar = 0.08f;
    [SerializeField] private HueAxis hueAxis;
    [SerializeField] [Range(0f, 1f)] private float saturation = 1f;
    [SerializeField] [Range(0f, 1f)] private float value = 1f;

    [Tooltip("Jak se barvi ZVYRAZNENA polozka. GoldPulse = zlata s mirnym pulzovanim (Nastaveni), RainbowNoBlue = duha s vyrizlou modrou (hlavni menu).")]
    [SerializeField] private HighlightColorMode highlightColorMode;
    [Tooltip("Zlata barva pro GoldPulse - stejna jako MenuEntry.labelHighlightColor.")]
    [SerializeField] private Color goldColor = new Color(1f, 0.85f, 0.2f);
    [Tooltip("Jak rychle zlata pulzuje (pulzu za sekundu).")]
    [SerializeField] private float goldPulseSpeed = 1.6f;
    [Tooltip("Jak SILNE zlata pulzuje (0 = vubec, 1 = az do cerna). Schvalne mirne.")]
    [SerializeField] [Range(0f, 1f)] private float goldPulseAmount = 0.22f;
    [Tooltip("Fazovy posun pulzu na znak - male cislo udela jemnou 'vlnku' pres slovo, 0 = cele slovo pulzuje naráz.")]
    [SerializeField] private float goldPulsePerChar = 0.12f;

    public void SetHighlightColorMode(HighlightColorMode mode) => highlightColorMode = mode;

    public void SetSelfWarp(bool enabled) => selfWarp = enabled;

    [HeaderAttribute("Highlight")]
    [SerializeField] private Color highlightOffColor = Color.white;

    /// <summary>
    /// Sets the color this text shows when it is not highlighted, and applies it
    /// right away if the text is currently unhighlighted.
    /// </summary>
    public void SetHighlightOffColor(Color c) {
        highlightOffColor = c;
        // While highlighted, the per-vertex colors come from HighlightColorFor, so the new color
        // is only stored and shows at the next unhighlight.
        if (!_isHighlighted && _text != null) {
            _text.color = highlightOffColor;
            _text.ForceMeshUpdate();
        }
    }

    [HeaderAttribute("Pauza")]
    [Tooltip("Pokud zapnuto, tenhle konkretni WaveText behem hraci pauzy (viz MelvaRex.Managers.PauseUtil) zamrzne na miste - pouzij pro herni/gameplay prvky (napr. banner hlasky), NE pro tlacitka v menu/pause menu, ktera maji zustat animovana i behem pauzy.")]
    [SerializeField] private bool pauseWithGame;

    private TMP_Text _text;
    private RectTransform _rect;
    private RectTransform _canvasRect;
    private bool _positionInitialized;
    /// <summary>
    /// Unanimated vertex positions per TMP sub-mesh, indexed like textInfo.meshInfo; each frame's
    /// positions are computed from these, so offsets never accumulate.
    /// </summary>
    private Vector3[][] _baselineVertices;
    /// <summary>
    /// Text at the last rebuild, compared in each Update to detect a content change.
    /// </summary>
    private string _lastLayoutText;
    private float _cachedPreferredWidth;
    /// <summary>
    /// Set each frame by AnimateCharacters; true as soon as one visible character has no tag color
    /// of its own.
    /// </summary>
    private bool _keepTaggedColors;
    /// <summary>
    /// Stays -1 until the first position initialization, then counts the frames logged by
    /// debugLogging, up to five.
    /// </summary>
    private int _framesSinceInit = -1;

    private void Awake()
    {
        _text = GetComponent<TMP_Text>();
        _rect = GetComponent<RectTransform>();

        // GetComponentInParent includes this object itself; the Canvas width bounds both the
        // scroll wrap and the culling.
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas == null)
            Debug.LogWarning($"[WaveText] Objekt '{name}' nema nad sebou zadny Canvas - pouzije se nouzova sirka (Fallback Canvas Half Width).");
        else
            _canvasRect = canvas.GetComponent<RectTransform>();

        // RebuildLayoutIfNeeded sets sizeDelta from the preferred width, and a ContentSizeFitter
        // would drive the same size.
        if (GetComponent<UnityEngine.UI.ContentSizeFitter>() != null)
            Debug.LogError($"[WaveText] Objekt '{name}' ma ContentSizeFitter - odeber ho.");

        if (GetComponent<EntranceEffect>() != null)
            Debug.LogWarning($"[WaveText] Objekt '{name}' ma i EntranceEffect - zkontroluj, ze ma Position Control = VerticalOnly nebo None (NE Full/HorizontalOnly).");

        if (_text != null)
        {
            // Scrolling text is centered, kept on one line and allowed to overflow its rect, so
            // preferredWidth measures the whole line.
            if (scrollHorizontally)
            {
                _text.alignment = TextAlignmentOptions.Center;
            }
            if (scrollHorizontally)
            {
                _text.textWrappingMode = TextWrappingModes.NoWrap;
                _text.overflowMode = TextOverflowModes.Overflow;
            }
            // Also applies to text entered in the inspector, so it scrolls as one line even
            // without a file.
            _text.text = ConvertNewLines(_text.text);
        }
        // Runs after the conversion above and replaces the text entirely; a missing file or a read
        // error is only logged, and the existing text stays.
        if (loadFromFile)
            LoadTextFromFile();
    }

    [HeaderAttribute("Diagnostika")]
    [Tooltip("Vypise do Console podrobny log o pozici pri startu a par snimku pote - pro ladeni.")]
    [SerializeField] private bool debugLogging = false;

    /// <summary>
    /// A value of -1 means not yet captured; SetHighlighted stores the inspector amplitude here so
    /// it can restore it after zeroing.
    /// </summary>
    private float _baseAmplitude = -1f;
    /// <summary>
    /// Starts true, so a text never passed to SetHighlighted animates and recolors fully.
    /// </summary>
    private bool _isHighlighted = true;

    private void OnEnable()
    {
        // Cleared so every enable restarts the scroll from just off-screen instead of resuming.
        _positionInitialized = false;
        // Forced so that _cachedPreferredWidth is current before InitializePositionAndSize derives
        // the start position from it.
        RebuildLayoutIfNeeded(force: true);
        InitializePositionAndSize();
    }

    /// <summary>
    /// Rebuilds the text mesh and the cached baseline vertices only when the
    /// content changed or TMP reports changed properties (or when forced).
    /// </summary>
    private void RebuildLayoutIfNeeded(bool force = false)
    {
        if (_text == null || !_text.isActiveAndEnabled)
            return;
        if (!force && _lastLayoutText == _text.text && !_text.havePropertiesChanged)
            return;
        _text.ForceMeshUpdate();
        _lastLayoutText = _text.text;
        // Floored at 10, so an empty string still gives a nonzero width for the edge offsets and
        // sizeDelta.
        _cachedPreferredWidth = Mathf.Max(_text.preferredWidth, 10f);
        TMP_TextInfo info = _text.textInfo;
        _baselineVertices = new Vector3[info.meshInfo.Length][];
        for (int m = 0; m < info.meshInfo.Length; m++)
        {
            Vector3[] src = info.meshInfo[m].vertices;
            // Cloned because AnimateCharacters overwrites the meshInfo vertices in place every
            // frame; a null array becomes an empty one, so the per-sub-mesh indexing still lines
            // up.
            _baselineVertices[m] = src != null ? (Vector3[])src.Clone() : Array.Empty<Vector3>();
        }
        // The rect width follows the measured text width, so the pivot-based edge offsets match
        // the drawn text.
        if (_rect != null && scrollHorizontally)
            _rect.sizeDelta = new Vector2(_cachedPreferredWidth, _rect.sizeDelta.y);
    }

    private void InitializePositionAndSize()
    {
        // Runs once per enable; the flag set at the end keeps Update from repositioning the text
        // again.
        if (_positionInitialized || _text == null || _rect == null) return;

        if (scrollHorizontally)
        {
            float leftEdge = LeftEdgeOffset(_cachedPreferredWidth);
            float rightEdge = RightEdgeOffset(_cachedPreferredWidth);
            // Example: with pivot.x 0.5, width 400 and half width 960, leftEdge is -200 and
            // rightEdge is 200. A negative speed starts at x 1160, spanning 960 to 1360. A
            // positive speed starts at -1160, spanning -1360 to -960.
            float halfWidth = CanvasHalfWidth;
            // scrollSpeed < 0 starts fully off the RIGHT edge (moving left into
            // view); otherwise off the LEFT edge (moving right into view).
            float startX = scrollSpeed < 0f
                ? halfWidth - leftEdge     // just off the right edge
                : -halfWidth - rightEdge;  // just off the left edge
            _rect.anchoredPosition = new Vector2(startX, _rect.anchoredPosition.y);

            if (debugLogging)
            {
                Debug.Log($"[{nameof(WaveText)}] INIT: canvasHalfWidth={halfWidth:F1}, " +
                          $"textWidth={_cachedPreferredWidth:F1}, pivot.x={_rect.pivot.x:F2}, startX={startX:F1}");
            }
        }
        _positionInitialized = true;
        // Starts the five-frame debug log in Update.
        _framesSinceInit = 0;
    }

    private void LoadTextFromFile()
    {
        string path = Path.Combine(Application.streamingAssetsPath, textFilePath);
        try
        {
            if (File.Exists(path))
                _text.text = ConvertNewLines(File.ReadAllText(path));
            else
                Debug.LogError($"[WaveText] Soubor s textem nenalezen: {path}.");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[WaveText] Chyba pri cteni souboru {path}: {ex.Message}");
        }
    }

    private string ConvertNewLines(string text)
    {
        // Double newline -> long run of spaces; single newline -> short run of spaces,
        // so the whole paragraph flows as one scrolling line.
        text = text.Replace(Environment.NewLine + Environment.NewLine, new string(' ', 59));
        return text.Replace(Environment.NewLine, new string(' ', 5));
    }

    /// <summary>
    /// Half of the enclosing Canvas's own width, or fallbackCanvasHalfWidth when
    /// no Canvas was found.
    /// </summary>
    private float CanvasHalfWidth =>
        _canvasRect != null ? _canvasRect.rect.width / 2f : fallbackCanvasHalfWidth;

    // With pivot P, the content's X span is [-P*T, (1-P)*T] for text width T.
    private float LeftEdgeOffset(float textWidth) => -_rect.pivot.x * textWidth;
    private float RightEdgeOffset(float textWidth) => (1f - _rect.pivot.x) * textWidth;

    private void Update()
    {
        if (_text == null || !_text.isActiveAndEnabled) return;
        // Runs before the edge offsets are read, so a text change this frame updates the width
        // used for wrapping.
        RebuildLayoutIfNeeded();

        float halfWidth = CanvasHalfWidth;
        float leftEdge = LeftEdgeOffset(_cachedPreferredWidth);
        float rightEdge = RightEdgeOffset(_cachedPreferredWidth);

        // Retries initialization while it has not completed; the scrolling and wrapping below run
        // only once a start position is set.
        if (!_positionInitialized)
            InitializePositionAndSize();
        else if (scrollHorizontally && _rect != null)
        {
            Vector2 pos = _rect.anchoredPosition;
            pos.x += scrollSpeed * Time.deltaTime;

            // Wraps once the trailing edge passes the far side. Example: pivot 0.5, width 400,
            // half width 960. A leftward text wraps when pos.x drops below -1160 (right edge under
            // -960) and jumps back to 1160.
            if (scrollSpeed < 0f && pos.x + rightEdge < -halfWidth)
                pos.x = halfWidth - leftEdge;
            else if (scrollSpeed > 0f && pos.x + leftEdge > halfWidth)
                pos.x = -halfWidth - rightEdge;
            _rect.anchoredPosition = pos;
        }

        // Logs the position for the first five frames after each initialization; the counter then
        // stays at 5 and logging stops.
        if (debugLogging && _framesSinceInit >= 0 && _framesSinceInit < 5)
        {
            Debug.Log($"[{nameof(WaveText)}] frame+{_framesSinceInit}: anchoredPosition={_rect.anchoredPosition}");
            _framesSinceInit++;
        }
        // Runs every frame even without scrolling, using the same half width for culling.
        AnimateCharacters(halfWidth);
    }

    private Color HighlightColorFor(int charIndex, float offsetY)
    {
        // PerVerticalOffset divides by amplitude. The divisor is guarded because
        // SetHighlighted(false) sets amplitude to 0. With amplitude 8 and offsetY 4, the base is
        // 0.5 times huePerChar.
        float hueBase = hueAxis == HueAxis.PerVerticalOffset
            ? (offsetY / Mathf.Max(amplitude, 0.001f)) * huePerChar
            : charIndex * huePerChar;

        switch (highlightColorMode)
        {
            case HighlightColorMode.RainbowNoBlue:
            {
                // Remap the hue into a 0.64-wide window starting at pink (0.78),
                // which leaves the blue part of the spectrum out.
                const float PinkCenter = 0.78f;
                const float Window = 0.64f;
                // PingPong keeps raw in 0..1 and sweeps it back and forth, so the hue never jumps.
                // raw 0 gives 0.78, raw 0.5 gives 1.10 wrapped to 0.10, and raw 1 gives 0.42. Hues
                // between 0.42 and 0.78 never occur.
                float raw = Mathf.PingPong(Time.time * hueSpeed + hueBase, 1f);
                float hue = Mathf.Repeat(PinkCenter + raw * Window, 1f);
                return Color.HSVToRGB(hue, saturation, value);
            }
            case HighlightColorMode.GoldPulse:
            {
                // pulse runs from 0 to 1 at goldPulseSpeed cycles per second, shifted by
                // goldPulsePerChar per character. Brightness then spans 1 - goldPulseAmount to 1,
                // so 0.78 to 1 with the default 0.22.
                float pulse = Mathf.Sin((Time.time * goldPulseSpeed + charIndex * goldPulsePerChar) * Mathf.PI * 2f) * 0.5f + 0.5f;
                float brightness = 1f - goldPulseAmount * (1f - pulse);
                Color c = goldColor * brightness;
                // Multiplying the Color also scaled its alpha, so the gold color's own alpha is
                // put back.
                c.a = goldColor.a;
                return c;
            }
            default:
            {
                // Repeat wraps the hue into 0..1, so the full spectrum cycles hueSpeed times per
                // second, offset per character by hueBase.
                return Color.HSVToRGB(Mathf.Repeat(Time.time * hueSpeed + hueBase, 1f), saturation, value);
            }
        }
    }

    /// <summary>
    /// True when this character's color (RGB) differs from the text's base color,
    /// i.e. it was set by a color tag.
    /// </summary>
    private bool HasOwnTagColor(TMP_CharacterInfo charInfo)
    {
        // Both colors are compared as Color32 bytes with alpha ignored, so a tag that changes only
        // alpha does not count.
        Color32 baseColor = (Color32)_text.color;
        Color32 c = charInfo.color;
        return c.r != baseColor.r || c.g != baseColor.g || c.b != baseColor.b;
    }

    /// <summary>
    /// Applies the wave/wiggle/self-warp offsets and highlight colors to every
    /// visible character within the culling range, then pushes the meshes.
    /// </summary>
    private void AnimateCharacters(float canvasHalfWidth)
    {
        // Nothing to animate until RebuildLayoutIfNeeded has captured a baseline.
        if (_text == null || _baselineVertices == null) return;

        TMP_TextInfo textInfo = _text.textInfo;
        // Added to each character's first baseline vertex x to place the character against the
        // cull bounds.
        float textX = _rect.anchoredPosition.x;
        // Recomputed each frame. If every visible character is tag-colored, the flag stays false
        // and the color step recolors all of them. Otherwise, tag-colored characters keep their
        // own colors.
        _keepTaggedColors = false;
        for (int i = 0; i < textInfo.characterCount; i++)
        {
            TMP_CharacterInfo charInfo = textInfo.characterInfo[i];
            if (charInfo.isVisible && !HasOwnTagColor(charInfo))
            {
                _keepTaggedColors = true;
                break;
            }
        }

        // Example: half width 960 and cullMargin 100 animate the characters whose x lies within
        // -1060 to 1060.
        float cullLeft = -canvasHalfWidth - cullMargin;
        float cullRight = canvasHalfWidth + cullMargin;

        for (int i = 0; i < textInfo.characterCount; i++)
        {
            TMP_CharacterInfo charInfo = textInfo.characterInfo[i];
            // Invisible characters such as spaces have no quad and are skipped, but their index
            // still advances the wave phase.
            if (!charInfo.isVisible) continue;

            int matIndex = charInfo.materialReferenceIndex;
            int vertexIndex = charInfo.vertexIndex;
            // Each character owns four consecutive vertices, starting at vertexIndex, in the
            // sub-mesh of its material.
            Vector3[] baseVerts = _baselineVertices[matIndex];
            Vector3[] meshVerts = textInfo.meshInfo[matIndex].vertices;

            float charCenterX = textX + baseVerts[vertexIndex].x;
            bool offScreen = charCenterX < cullLeft || charCenterX > cullRight;

            if (offScreen)
            {
                // Reset to the baseline so an off-screen character keeps no stale offset from when
                // it was last visible; its colors are left unchanged.
                meshVerts[vertexIndex] = baseVerts[vertexIndex];
                meshVerts[vertexIndex + 1] = baseVerts[vertexIndex + 1];
                meshVerts[vertexIndex + 2] = baseVerts[vertexIndex + 2];
                meshVerts[vertexIndex + 3] = baseVerts[vertexIndex + 3];
            }
            else
            {
                // Computed afresh from Time.time with phase i * phasePerChar, never accumulated
                // across frames.
                float offsetY = DemoEasing.Evaluate(verticalMode, Time.time, frequency, amplitude, i * phasePerChar);
                float offsetX = horizontalWiggle
                    ? DemoEasing.Evaluate(DemoEasing.WaveMode.Sine, Time.time, wiggleFrequency, wiggleAmplitude, i * phasePerChar)
                    : 0f;

                Vector3 offset = new Vector3(offsetX, offsetY, 0f);
                Vector3 b0 = baseVerts[vertexIndex];
                Vector3 b1 = baseVerts[vertexIndex + 1];
                Vector3 b2 = baseVerts[vertexIndex + 2];
                Vector3 b3 = baseVerts[vertexIndex + 3];

                // Vertices 1 and 2, the top edge in TMP's quad order, get topWarp; vertices 0 and
                // 3 get bottomWarp, which is opposite in phase and 0.6 as large.
                if (selfWarp)
                {
                    float topWarp = Mathf.Sin(Time.time * selfWarpFrequency + i * 1.7f) * selfWarpAmplitude;
                    float bottomWarp = Mathf.Sin(Time.time * selfWarpFrequency + i * 1.7f + Mathf.PI) * selfWarpAmplitude * 0.6f;

                    meshVerts[vertexIndex] = b0 + offset + new Vector3(bottomWarp, 0f, 0f);
                    meshVerts[vertexIndex + 1] = b1 + offset + new Vector3(topWarp, 0f, 0f);
                    meshVerts[vertexIndex + 2] = b2 + offset + new Vector3(topWarp, 0f, 0f);
                    meshVerts[vertexIndex + 3] = b3 + offset + new Vector3(bottomWarp, 0f, 0f);
                }
                else
                {
                    meshVerts[vertexIndex] = b0 + offset;
                    meshVerts[vertexIndex + 1] = b1 + offset;
                    meshVerts[vertexIndex + 2] = b2 + offset;
                    meshVerts[vertexIndex + 3] = b3 + offset;
                }

                // Colors are written only while rainbow is on; after SetHighlighted(false) the
                // mesh keeps the colors from ForceMeshUpdate.
                if (rainbow && (!_keepTaggedColors || !HasOwnTagColor(charInfo)))
                {
                    Color32[] meshColors = textInfo.meshInfo[matIndex].colors32;
                    Color32 c = HighlightColorFor(i, offsetY);
                    meshColors[vertexIndex] = c;
                    meshColors[vertexIndex + 1] = c;
                    meshColors[vertexIndex + 2] = c;
                    meshColors[vertexIndex + 3] = c;
                }
            }
        }

        // Every sub-mesh is uploaded, including ones with no visible characters. Colors are
        // uploaded only while rainbow is on, so the base colors from the last mesh regeneration
        // stay in place.
        for (int m = 0; m < textInfo.meshInfo.Length; m++)
        {
            TMP_MeshInfo meshInfo = textInfo.meshInfo[m];
            if (meshInfo.mesh == null || meshInfo.vertices == null) continue;

            // Assigning the edited arrays back to the Mesh makes this frame's in-place changes
            // visible.
            meshInfo.mesh.vertices = meshInfo.vertices;
            if (rainbow)
                meshInfo.mesh.colors32 = meshInfo.colors32;
            _text.UpdateGeometry(meshInfo.mesh, m);
        }
    }

    public bool IsHighlighted => _isHighlighted;

    /// <summary>
    /// Switches the vertical wave amplitude and the recoloring together.
    /// </summary>
    public void SetHighlighted(bool on)
    {
        // Captured on the first call only; a later capture after an off call would store 0.
        if (_baseAmplitude < 0f)
            _baseAmplitude = amplitude;

        _isHighlighted = on;
        // Overwrites the inspector's rainbow setting from the first call onward.
        rainbow = on;
        amplitude = on ? _baseAmplitude : 0f;
        if (!on && _text != null)
        {
            // Repaint right away with the off color instead of leaving the last
            // highlight colors on the mesh.
            _text.color = highlightOffColor;
            _text.ForceMeshUpdate();
        }
    }

    /// <summary>
    /// Subtracts, so a positive argument speeds up a leftward scroll: -200 becomes -250 after
    /// adding 50, while a rightward 200 becomes 150.
    /// </summary>
    public void AddScrollSpeed(float speed) => scrollSpeed -= speed;
}
