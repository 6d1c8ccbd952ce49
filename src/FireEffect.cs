using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

// Klasicky PS1-style "Doom fire" efekt: male pixelovane rozliseni, jednoducha paleta barev,
// Unity textura s Filter Mode = Point, vse obsluhuje jeden RawImage.
// Ovladani: Extinguish() plynule stahne zdroj tepla na 0, Reignite() ho plynule vrati
// na puvodni hodnotu z Inspectoru.
[RequireComponent(typeof(RawImage))]
public class FireEffect : MonoBehaviour
{
    [Header("Rozliseni simulace (male = autenticky 'pixelovany' retro vzhled)")]
    [SerializeField] private int width = 60;   // drive 32 (velmi 'krabaty'); 60 je detailnejsi, porad vyrazne pixelovany vzhled
    [SerializeField] private int height = 40;  // drive 24; zarazene tak, aby pomer stran zustal ~4:3 jako drivejsich 32x24

    [Header("Chovani ohne")]
    [SerializeField] private int updatesPerSecond = 20;   // jak casto se krok zopakuje (nezavisle na snimkove frekvenci)
    [SerializeField][Range(0, 36)] private int sourceIntensity = 36; // zdroj tepla na spodnim radku (36 = nejteplejsi barva v palete)
    [SerializeField][Range(0, 3)] private int maxDecay = 2;          // jak rychle teplota sleze pri stoupani (vyssi = kratsi plameny)

    private Texture2D _texture;
    private byte[] _heat;            // teploty pixelu, 0 = cerna (pruhledna), 36 = nejteplejsi barva
    private Color32[] _pixelsCache;  // buffer pixelu pro texturu
    private Color32[] _palette;      // gradient cerna->cervena->oranzova->zluta
    private float _timer;

    private int _baseSourceIntensity;  // puvodni zdroj tepla (z Inspectoru) - cil pro Reignite
    private bool _extinguishing;       // prave probiha plynule uhasinani
    private float _extinguishTimer;    // casovac uhoceni
    private float _extinguishDuration;
    private int _extinguishStartIntensity; // zdroj tepla v momente zacatku uhoceni (plynuly pokles ... -> 0)
    private int _currentSourceIntensity;   // aktualni zdroj tepla
    void Awake()
    {
        // Upozorneni na prilis velke rozliseni - nic se nemeni, jen se to vypise do konzole.
        if ((long)width * height > 150 * 150) {
            Debug.LogWarning($"[{nameof(FireEffect)}] Rozliseni {width}x{height} je hodne velke pro " +
                             "tenhle typ efektu - je to MALA pixelovana textura, ktera se stejne jen " +
                             "roztahne pres RawImage na libovolnou velikost. Vetsi rozliseni = " +
                             "mnohem vyssi narok na vykon bez vizualniho zlepseni. Doporuceno zustat " +
                             "pod cca 150x150.");
        }
        _texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        _texture.filterMode = FilterMode.Point;   // ostre pixely, zadne rozmazani pri zvetseni
        _texture.wrapMode = TextureWrapMode.Clamp;

        _heat = new byte[width * height];
        // The heat grid is row-major, index = y * width + x, with row 0 at the top and row
        // height-1 as the heat source; the texture is filled from the same array with rows flipped.
        _pixelsCache = new Color32[width * height];

        BuildPalette();

        _baseSourceIntensity = sourceIntensity;
        _currentSourceIntensity = sourceIntensity;

        // Spodni radek je zdroj tepla - z nej stoupaji plameny.
        for (int x = 0; x < width; x++)
            _heat[(height - 1) * width + x] = (byte)sourceIntensity;

        GetComponent<RawImage>().texture = _texture;
        Render();
    }

    private void BuildPalette()
    {
        // 37 entries so every heat value 0..36 maps to a colour; heat 18 gives t = 0.5, the start
        // of the red-to-orange band.
        _palette = new Color32[37];
        for (int i = 0; i <= 36; i++)
            _palette[i] = FireGradient(i / 36f);
    }

    // Paleta je pruhledna -> tmave cervena -> cervena -> oranzova -> svetle zluta.
    private static Color32 FireGradient(float t)
    {
        Color32 black = new Color32(0, 0, 0, 0);          // plne pruhledna, aby bylo videt pozadi
        Color32 darkRed = new Color32(90, 0, 0, 255);
        Color32 red = new Color32(200, 30, 0, 255);
        Color32 orange = new Color32(255, 140, 0, 255);
        Color32 yellow = new Color32(255, 255, 200, 255);

        // Bands split t at 0.2, 0.5 and 0.8; each divisor is that band's width, so the lerp factor
        // runs 0..1 inside it.
        if (t < 0.2f) return Color32.Lerp(black, darkRed, t / 0.2f);
        if (t < 0.5f) return Color32.Lerp(darkRed, red, (t - 0.2f) / 0.3f);
        if (t < 0.8f) return Color32.Lerp(red, orange, (t - 0.5f) / 0.3f);
        return Color32.Lerp(orange, yellow, (t - 0.8f) / 0.2f);
    }

    // ---------- Verejne API ----------

    // Plynule uhasnuti: zdroj tepla klesne na 0 behem `duration` sekund misto okamziteho skoku.
    public void Extinguish(float duration = 1.5f)
    {
        _extinguishing = true;
        _extinguishTimer = 0f;
        // The floor keeps the division in Update from dividing by zero when duration is 0 or
        // negative.
        _extinguishDuration = Mathf.Max(0.01f, duration);
        _extinguishStartIntensity = _currentSourceIntensity; // zacneme z aktualni hodnoty (i uprostred predchoziho prechodu)
    }

    // Plynule znovuzapaleni: zdroj tepla stoupa z aktualni hodnoty na _baseSourceIntensity behem `duration` sekund.
    public void Reignite(float duration = 1f)
    {
        _extinguishing = false;
        _timer = 0f;
        // Clearing _extinguishing first stops Update from pulling the source back toward 0 while
        // the coroutine raises it.
        StartCoroutineReigniteInternal(duration);
    }

    private void StartCoroutineReigniteInternal(float duration) {
        // This stops every coroutine on the component, not only a previous ReigniteRoutine.
        StopAllCoroutines(); // zastavi predchozi Reignite coroutine
        StartCoroutine(ReigniteRoutine(duration));
    }

    private IEnumerator ReigniteRoutine(float duration) {
        float start = _currentSourceIntensity;
        float t = 0f;
        // With duration 0 or less the loop is skipped and the source jumps straight to the base
        // value.
        while (t < duration) {
            t += Time.deltaTime;
            _currentSourceIntensity = Mathf.RoundToInt(Mathf.Lerp(start, _baseSourceIntensity, Mathf.Clamp01(t / duration)));
            yield return null;
        }
        _currentSourceIntensity = _baseSourceIntensity; // konecne nastaveni na base
    }

    void Update()
    {
        // Plynule uhoceni: zdroj tepla klesa z pocatecni hodnoty na 0.
        if (_extinguishing) {
            _extinguishTimer += Time.deltaTime;
            float t = Mathf.Clamp01(_extinguishTimer / _extinguishDuration);
            // With start 36 and a 1.5 s duration, after 0.75 s the source is round(18) = 18.
            _currentSourceIntensity = Mathf.RoundToInt(Mathf.Lerp(_extinguishStartIntensity, 0, t));
        }

        _timer += Time.deltaTime;
        // At least one step per second even if updatesPerSecond is 0 or negative; at 20 the
        // interval is 0.05 s.
        float interval = 1f / Mathf.Max(1, updatesPerSecond);
        if (_timer < interval) return;
        // The timer is reset, not reduced by interval, so steps never catch up after a long frame.
        _timer = 0f;

        // Obnoveni spodniho radku (zdroje tepla) aktualni hodnotou.
        for (int x = 0; x < width; x++)
            _heat[(height - 1) * width + x] = (byte)_currentSourceIntensity;

        StepFire();
        Render();
    }

    // Jeden krok simulace: kazdy pixel se posune o radek vys, nahodne ochladi
    // a nahodne posune do strany, aby plamen kmital.
    private void StepFire()
    {
        for (int x = 0; x < width; x++)
        {
            // Starting at y = 1 skips the top row, which has no row above to move into.
            for (int y = 1; y < height; y++)
            {
                int src = y * width + x;

                // 1) Snizeni teploty
                int decay = UnityEngine.Random.Range(0, maxDecay + 1);

                // 2) "Vitr" - posun v ose X
                int wind = UnityEngine.Random.Range(-1, 2);  // -1, 0 nebo 1
                // Clamping at the edges makes border columns take more writes; the last write to a
                // cell in the loop order wins.
                int dstX = Mathf.Clamp(x + wind, 0, width - 1);
                int dst = (y - 1) * width + dstX;

                // Floors at 0 so the byte never wraps to 255.
                int cooled = Mathf.Max(0, _heat[src] - decay);
                _heat[dst] = (byte)cooled;
            }
        }
    }

    // Prevod teplot na pixely pres paletu.
    private void Render()
    {
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                _pixelsCache[(height - 1 - y) * width + x] = _palette[Mathf.Clamp(_heat[y * width + x], 0, 36)];

        _texture.SetPixels32(_pixelsCache);
        // Apply uploads to the GPU; false skips mipmaps, which the texture was created without.
        _texture.Apply(false);
    }
}
