/*
 * Full-screen overlay that covers and uncovers the screen, either by fading an Image's alpha or by
 * a diagonal wave of scaling, tilting tiles created as children. Callers can yield on
 * CoverRoutine, UncoverRoutine or FadeAlphaRoutine, or use FadeOut and FadeIn, which run their own
 * coroutine and then invoke one stored callback. All timing uses unscaled time, so transitions
 * keep running while timeScale is zero. Tiles are rebuilt only when the column count or the rect
 * size changes.
 */
using System.Collections;
using System.Collections.Generic;
using MelvaRex.Utils.Debug;
using UnityEngine;
using UnityEngine.UI;

public class TransitionOverlay : MonoBehaviour
{
    [Tooltip("Jak dlouho trva ZAKRYTI (a stejne tak odkryti) obrazovky.")]
    public float speed = 0.5f;

    [Tooltip("Styl prechodu mezi obrazovkami.")]
    public Style style = Style.Tiles;

    public enum Style
    {
        Fade,
        Tiles
    }

    [Tooltip("Podklad zaclony - zaroven blokuje kliky behem prechodu.")]
    public Image image;

    [Header("Dlazdicovy prechod")]
    [Tooltip("Sprite jedne dlazdice - nejlepe ten samy, jaky ma herni tajle. Prazdne = obycejny ctverec.")]
    public Sprite tileSprite;

    [Tooltip("Kolik dlazdic na sirku. Vyska se dopocita, aby dlazdice byly ctvercove.")]
    public int tileColumns = 12;

    [Tooltip("Dve barvy dlazdic, at mrizka neni jednolita placka.")]
    public Color tileColorA = new Color(0.192f, 0.302f, 0.475f, 1f);

    public Color tileColorB = new Color(0.149f, 0.243f, 0.396f, 1f);

    [Tooltip("Jak moc se naskakovani jednotlivych dlazdic rozlozi do sikmé vlny (0 = vsechny naraz).")]
    [Range(0f, 1f)]
    public float tileWaveSpread = 0.65f;

    [Tooltip("O kolik stupnu je dlazdice pootocena, nez doskoci na misto.")]
    public float tileSpawnTilt = 35f;

    /// <summary>
    /// Parallel to _tileDelays; index i in both lists refers to the same tile.
    /// </summary>
    readonly List<RectTransform> _tiles = new List<RectTransform>();

    readonly List<float> _tileDelays = new List<float>();

    /// <summary>
    /// Column count and rect size of the current tiles, compared in EnsureTiles to decide whether a
    /// rebuild is needed.
    /// </summary>
    int _builtForColumns;

    Vector2 _builtForSize;
    
    [Tooltip("Barva, ze ktere se hra pri spusteni rozsvecuje.")] [SerializeField]
    private Color startupColor = Color.black;

    [Tooltip("Jak dlouho trva rozsviceni hry pri spusteni aplikace.")]
    public float startupFadeSeconds = 0.8f;
    
    /// <summary>
    /// Only one pending callback is held; a new FadeOut or FadeIn replaces it.
    /// </summary>
    System.Action completed;

    Coroutine _fadeRoutine;

    public void Init()
    {
        // Forces Fade regardless of the style set in the inspector, and starts fully opaque in
        // startupColor.
        style = Style.Fade;
        if (image != null) image.color = startupColor;
        Activate(1f);
    }
    
    public void Activate(float alpha = 0f)
    {
        // Alpha is set before activation so the first visible frame already shows it.
        SetAlpha(alpha);
        gameObject.SetActive(true);
    }

    public void Deactivate()
    {
        gameObject.SetActive(false);
    }

    void SetAlpha(float alpha)
    {
        if (image != null)
            image.color = new Color(image.color.r, image.color.g, image.color.b, alpha);
    }

    public IEnumerator CoverRoutine()
    {
        gameObject.SetActive(true);
        // EnsureTiles fails when there is no RectTransform or the rect is under 1 pixel, and the
        // transition then falls back to a fade.
        if (style == Style.Tiles && EnsureTiles())
        {
            yield return AnimateTiles(true);
            // Guarantees a fully opaque backing once the tiles have landed.
            SetAlpha(1f);
            yield break;
        }

        yield return FadeAlphaRoutine(0f, 1f);
    }

    public IEnumerator UncoverRoutine()
    {
        gameObject.SetActive(true);
        if (style == Style.Tiles && EnsureTiles())
        {
            yield return AnimateTiles(false);
            // Hiding and deactivating afterwards stops the overlay from blocking clicks.
            HideTiles();
            SetAlpha(0f);
            Deactivate();
            yield break;
        }

        yield return FadeAlphaRoutine(1f, 0f);
        Deactivate();
    }
    
    public IEnumerator FadeAlphaRoutine(float fromAlpha, float toAlpha)
    {
        gameObject.SetActive(true);
        // Hides any tiles left over from a tile transition so they do not show during a plain
        // fade.
        HideTiles();
        float elapsed = 0f;
        SetAlpha(fromAlpha);
        // If speed is zero or negative the loop is skipped and the alpha jumps straight to
        // toAlpha.
        while (elapsed < speed)
        {
            elapsed += Time.unscaledDeltaTime;
            SetAlpha(Mathf.Lerp(fromAlpha, toAlpha, Mathf.Clamp01(elapsed / speed)));
            yield return null;
        }

        SetAlpha(toAlpha);
    }


    IEnumerator AnimateTiles(bool cover)
    {
        // The minimum of 0.01 keeps the divisions below from dividing by zero.
        float total = Mathf.Max(0.01f, speed);
        float longestDelay = 0f;
        for (int i = 0; i < _tileDelays.Count; i++) longestDelay = Mathf.Max(longestDelay, _tileDelays[i]);
        // Each tile animates for perTile seconds starting at delay*perTile, so the last one ends
        // exactly at total; with speed 0.5 and longestDelay 0.65, perTile is about 0.303 s and the
        // last tile runs from 0.197 s to 0.5 s.
        float perTile = total / (1f + longestDelay);

        SetAlpha(cover ? 0f : 1f);
        foreach (var t in _tiles)
        {
            t.gameObject.SetActive(true);
            t.localScale = cover ? Vector3.zero : Vector3.one;
        }

        float elapsed = 0f;
        while (elapsed < total)
        {
            elapsed += Time.unscaledDeltaTime;
            float t01 = Mathf.Clamp01(elapsed / total);
            // The backing fades in over the last 55% of a cover and fades out over the first 40%
            // of an uncover.
            SetAlpha(cover
                ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, t01))
                : Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0f, 0.4f, t01)));
            for (int i = 0; i < _tiles.Count; i++)
            {
                // Uncovering reverses the delays, so the tile that landed last leaves first.
                float delay = (cover ? _tileDelays[i] : longestDelay - _tileDelays[i]) * perTile;
                float p = Mathf.Clamp01((elapsed - delay) / perTile);
                // Ease-out cubic: p = 0.5 gives e = 0.875.
                float e = 1f - (1f - p) * (1f - p) * (1f - p);
                float s = cover ? e : 1f - e;
                _tiles[i].localScale = new Vector3(s, s, 1f);
                // Tilt starts at tileSpawnTilt degrees and settles to zero; an uncover tilts the
                // opposite way.
                _tiles[i].localRotation = Quaternion.Euler(0f, 0f, (1f - e) * tileSpawnTilt * (cover ? 1f : -1f));
            }

            yield return null;
        }

        // Snaps to exact end values whatever the last frame's timing was.
        foreach (var t in _tiles)
        {
            t.localScale = cover ? Vector3.one : Vector3.zero;
            t.localRotation = Quaternion.identity;
        }
    }

    void HideTiles()
    {
        foreach (var t in _tiles)
            if (t != null) t.gameObject.SetActive(false);
    }

    bool EnsureTiles()
    {
        var rect = transform as RectTransform;
        if (rect == null) return false;
        var size = rect.rect.size;
        if (size.x < 1f || size.y < 1f) return false;
        // Reuses the tiles when the squared size difference is under 1 pixel.
        if (_tiles.Count > 0 && _builtForColumns == tileColumns && (_builtForSize - size).sqrMagnitude < 1f)
            return true;

        foreach (var t in _tiles)
            if (t != null) Destroy(t.gameObject);
        _tiles.Clear();
        _tileDelays.Clear();

        // At least two columns and two rows; with a 1080x1920 rect and 12 columns, cell is 90 and
        // rows is ceil(21.33) = 22.
        int columns = Mathf.Max(2, tileColumns);
        float cell = size.x / columns;
        int rows = Mathf.Max(2, Mathf.CeilToInt(size.y / cell));
        // A hair bigger than the grid pitch, so there are no seams left in between once they fly onto eachother.
        float tileSize = cell * 1.18f;
        // Diagonal index of the bottom-right tile (32 for a 12x22 grid), used to normalise delays
        // to the range 0 to tileWaveSpread.
        float maxDelay = columns - 1 + (rows - 1);

        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < columns; col++)
            {
                var go = new GameObject("Tile_" + row + "_" + col, typeof(RectTransform));
                var t = (RectTransform)go.transform;
                t.SetParent(rect, false);
                t.anchorMin = new Vector2(0f, 1f);
                t.anchorMax = new Vector2(0f, 1f);
                t.pivot = new Vector2(0.5f, 0.5f);
                t.sizeDelta = new Vector2(tileSize, tileSize);

                // Anchored to the top-left corner, so y is negative going down and each tile is
                // centred in its grid cell.
                t.anchoredPosition = new Vector2(cell * (col + 0.5f), -cell * (row + 0.5f));

                var img = go.AddComponent<Image>();
                img.sprite = tileSprite;
                img.type = Image.Type.Simple;
                // Checkerboard colouring by the parity of row + col.
                img.color = ((row + col) % 2 == 0) ? tileColorA : tileColorB;
                // Tiles never take raycasts; the backing image is what blocks clicks.
                img.raycastTarget = false;

                _tiles.Add(t);
                // Top-left gets delay 0 and bottom-right gets tileWaveSpread, so tiles on the same
                // diagonal start together.
                _tileDelays.Add(maxDelay > 0f ? (col + row) / maxDelay * tileWaveSpread : 0f);
            }
        }

        _builtForColumns = tileColumns;
        _builtForSize = size;
        // New tiles stay hidden until AnimateTiles activates them.
        HideTiles();
        return true;
    }


    public void FadeOut( System.Action completed = null)
    {
        this.completed = completed;
        
        gameObject.SetActive(true);
        // Stopping the previous routine means its completion handler never runs.
        if (_fadeRoutine != null)
            StopCoroutine(_fadeRoutine);
        // Covers from 0 to 1; on completion the overlay stays active.
        _fadeRoutine = StartCoroutine(FadeRoutine(0f, 1f, FadeOutCompleted));
    }

    void FadeOutCompleted()
    {
        Callback();
        DebugGameUtils.LogScreen("FadeOutCompleted");
    }

    /// <summary>Odkryje scenu od plne zaclony az do pruhledne.</summary>
    public void FadeIn(System.Action completed = null)
    {
        // Uncovers from 1 to 0; FadeInCompleted deactivates the overlay before calling back.
        this.completed = completed;
        if (_fadeRoutine != null)
            StopCoroutine(_fadeRoutine);
        _fadeRoutine = StartCoroutine(FadeRoutine(1f, 0f, FadeInCompleted));
    }

    void FadeInCompleted()
    {
        Deactivate();
        Callback();

        DebugGameUtils.LogScreen("FadeInCompleted");
    }

    void Callback()
    {
        completed?.Invoke();
    }

    IEnumerator FadeRoutine(float fromAlpha, float toAlpha, System.Action onComplete)
    {
        
        yield return FadeAlphaRoutine(fromAlpha, toAlpha);

        // The handle is cleared before onComplete, so a callback that starts a new fade does not
        // find a stale handle.
        _fadeRoutine = null;
        onComplete?.Invoke();
    }
}
