/*
 * Draws a scrolling field of stars inside a UI canvas as one quad per star, keeping the per-star
 * data in parallel arrays indexed by star number. Rebuild fills those arrays. Update moves live
 * stars along the flight direction, recycles or kills the ones that leave the padded area, and
 * revives dead ones on a timer. OnPopulateMesh turns the arrays into vertices. Up to three looks
 * (texture, rainbow, spin, colour) are kept in slots; with the runtime multi-shader material each
 * star carries its own slot index, so a look change spreads as stars get recycled. Outside callers
 * adjust speed, direction, spawning and looks through public methods, which mark vertices or the
 * material dirty so the canvas redraws.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public class StarField : MaskableGraphic
{
    [Header("Vzhled")]
    [Tooltip("Volitelne - vlastni textura/sprite pro hvezdy (napr. hvezdicka misto ctverecku). Prazdne = bily ctverecek.")]
    [SerializeField] private Texture starTexture;

    [Tooltip("Kdyz zapnuto, quady hvezd respektuji SKUTECNY pomer stran 'Star Texture' (misto vzdy ctverce) - zabranuje 'rozjeti' u nectvercovych obrazku (napr. flaska).")]
    [SerializeField] private bool preserveTextureAspect;

    [Header("Pohyb")]
    [Tooltip("Ma pole zmrznout spolu s hrou (pauza)? Od konsolidace na JEDNO pozadi pro celou hru se to uz NENASTAVUJE tady, ale ZA BEHU podle kontextu - viz SetPauseWithGame a ScreenManager.")]
    [SerializeField] private bool pauseWithGame;

    /// <summary>
    /// Za behu prepina, zda pole zamrzne spolu s pauzou hry (viz Update).
    /// </summary>
    public void SetPauseWithGame(bool value) => pauseWithGame = value;

    /// <summary>
    /// Set in Awake, so it refers to the most recently awakened field; nothing here clears it.
    /// </summary>
    public static StarField Instance { get; private set; }

    [Header("Vlneni uhlu letu (volitelne, lze zapnout za behu treba pres DemoEventTimeline)")]
    [SerializeField] private bool angleBounceEnabled;
    [SerializeField] private DemoEasing.WaveMode angleBounceMode = DemoEasing.WaveMode.Bounce;
    [SerializeField] private float angleBounceAmplitudeDegrees = 25f;
    [SerializeField] private float angleBounceFrequency = 0.3f;

    [Header("Rozmery plochy")]
    [SerializeField] private bool useCanvasSize = true;
    [SerializeField] private Vector2 areaSize = new Vector2(1920f, 1080f);
    [SerializeField] private float edgeMargin = 200f;

    [Tooltip("Jak daleko ZA hranu se nove hvezdy nahodne rozhazuji. 0 = vsechny vznikaji presne na hrane, tedy na jedne care - pri plneni prazdneho pole je pak videt, jak se valí jako vlna. Vyssi hodnota = rovnomerne sypani.")]
    [SerializeField] private float spawnSpread;

    [Header("Hudebni pulzovani (volitelne, viz MusicAnalyzer - heretic mod)")]
    [Tooltip("Kdyz zapnuto, hvezdy PULZUJI VELIKOSTI na detekovany beat - jako maly ekvalizer, pak plynule odeznivaji zpet.")]
    [SerializeField] private bool musicPulseEnabled;

    /// <summary>
    /// Size boost read by OnPopulateMesh as 1 + _beatPulse * pulseStrength. With a pulse of 1 and a
    /// strength of 0.6, stars are drawn 60% larger. SetMusicPulseEnabled(false) sets it to zero.
    /// </summary>
    private float _beatPulse;

    [Header("Rotace jednotlivych hvezd (volitelne)")]
    [Tooltip("Kdyz zapnuto, kazda hvezda se otaci kolem sveho stredu vlastni nahodnou rychlosti (viz Min/Max Rotation Speed).")]
    [SerializeField] private bool enableRotation;
    [SerializeField] private float minRotationSpeed = -90f;
    [SerializeField] private float maxRotationSpeed = 90f;

    [Header("Duha jednotlivych hvezd (volitelne)")]
    [Tooltip("Kdyz zapnuto, kazda hvezda plynule prochazi barevnym spektrem - kazda ma vlastni nahodnou fazi, takze neblikaji synchronne.")]
    [SerializeField] private bool enableRainbow;
    [SerializeField] private float rainbowSpeed = 0.3f;
    [SerializeField, Range(0f, 1f)] private float rainbowSaturation = 1f;
    [SerializeField, Range(0f, 1f)] private float rainbowValue = 1f;

    [Header("Reakce na hraci pohyb / udalosti (volitelne, ovladano zvenci)")]
    [Tooltip("Jak rychle se aktualni rychlostni multiplikator priblizuje k cilovemu - vyssi = rychlejsi/ostrejsi prechod.")]
    [SerializeField] private float speedMultiplierLerpRate = 2.5f;
    [Tooltip("O kolik hrac ovlivnuje rychlost hvezd svym vertikalnim pohybem (nahoru=zrychli, dolu=zpomali).")]
    [SerializeField] private float playerVerticalInfluence = 0.35f;
    [Tooltip("O kolik hrac ovlivnuje smer letu hvezd svym vodorovnym pohybem (jemny parallax stranou).")]
    [SerializeField] private float playerHorizontalInfluence = 0.12f;
    [Tooltip("Jak rychle dozniva vliv hracova pohybu, kdyz prestane hybat (nizsi = drzi se dele).")]
    [SerializeField] private float playerInfluenceDecay = 4f;

    /// <summary>
    /// Current multiplier, eased each Update toward _targetSpeedMultiplier and then combined with
    /// the player's vertical pull into speedScale.
    /// </summary>
    private float _speedMultiplier = 1f;
    private float _targetSpeedMultiplier = 1f;
    /// <summary>
    /// Set by ReactToPlayerMovement (overwritten, not accumulated) and decayed toward zero in every
    /// Update. The vertical pull scales speed; the horizontal pull bends the direction sideways.
    /// </summary>
    private float _playerVerticalPull;
    private float _playerHorizontalPull;

    private const int MaxLooks = 3;
    /// <summary>
    /// _looks holds the three slot looks, _currentLook is the slot given to newly spawned or
    /// recycled stars, and _starLook stores each star's slot index.
    /// </summary>
    private Look[] _looks;
    private int _currentLook;
    private int[] _starLook;

    [Header("Pocet a velikost")]
    [SerializeField] private int starCount = 250;
    [SerializeField] private float minSize = 2f;
    [SerializeField] private float maxSize = 6f;
    [SerializeField] private Color starColor = Color.white;

    [SerializeField] private Vector2 direction = new Vector2(-1f, 0f);
    [SerializeField] private float minSpeed = 60f;
    [SerializeField] private float maxSpeed = 260f;

    [Tooltip("O kolik procent vetsi jsou hvezdy na vrcholu pulzu (0.6 = az o 60% vetsi).")]
    [SerializeField] private float pulseStrength = 0.6f;

    [Tooltip("Jak rychle pulz odeznivá zpet na normal - vyssi = rychlejsi kop.")]
    [SerializeField] private float pulseDecaySpeed = 4f;

    [Tooltip("Jak dlouho (s) trva, nez se prazdne pole po StartSpawning(fromEmpty) znovu naplni - rozlozi se rovnomerne mezi vsechny hvezdy, at je jich 20 nebo 300.")]
    [SerializeField] private float refillDuration = 2.5f;
    /// <summary>
    /// When false, stars that leave the area are marked dead instead of being recycled, and no
    /// revivals happen.
    /// </summary>
    private bool _spawningEnabled = true;

    // --- Materialovy mod ---
    // Sdileny runtime material s multi-shaderem, ktery kresli hvezdy az se 3 vzhledy (sloty).
    private static Shader s_multiShader;
    private static bool s_multiShaderLoaded;
    /// <summary>
    /// Per-instance material built from the shared shader. OnDestroy releases it.
    /// </summary>
    private Material _multiMaterial;

    // --- Data per hvezda ---
    private Vector2[] _positions;
    /// <summary>
    /// Parallel per-star arrays, all sized to starCount by Rebuild. Speeds are in canvas units per
    /// second, rotations and rotation speeds are in degrees, and hue offsets lie in 0..1.
    /// </summary>
    private float[] _speeds;
    private float[] _sizes;
    private float[] _rotations;
    private float[] _rotationSpeeds;
    private float[] _hueOffsets;
    /// <summary>
    /// Clock for the rainbow hue. Without pauseWithGame it advances by the clamped real frame time
    /// scaled by GameClock.Speed, while movement uses the unscaled frame time.
    /// </summary>
    private float _rainbowTime;

    /// <summary>
    /// Star indices sorted by ascending size, so OnPopulateMesh emits small stars first and larger
    /// ones cover them.
    /// </summary>
    private int[] _drawOrder;
    /// <summary>
    /// Normalized copy of direction made by Rebuild, falling back to left for a near-zero vector.
    /// RespawnPosition picks entry edges from it, not from the bounced direction.
    /// </summary>
    private Vector2 _dir;
    private RectTransform _canvasRect;
    /// <summary>
    /// Set during play by ConfigureField and AddSpeed. Update then rebuilds on its next frame and
    /// skips movement for that frame.
    /// </summary>
    private bool _dirty;

    /// <summary>
    /// Elapsed bounce time counts from SetAngleBounceEnabled. The first wave value sampled is
    /// stored, so the rotation starts at zero instead of jumping.
    /// </summary>
    private float _angleBounceStartTime;
    private float _angleBounceInitialOffset;
    private bool _angleBounceInitialCaptured;

    /// <summary>
    /// _deadCount tracks the number of false entries in _alive. _reviveTimer counts down to the
    /// next revival. _resumeAtNaturalRate switches pacing to GetReviveInterval's exit rate.
    /// _startEmptyPending makes Update empty the field once the component is active.
    /// </summary>
    private bool[] _alive;
    private int _deadCount;
    private float _reviveTimer;
    private bool _resumeAtNaturalRate;
    private bool _startEmptyPending;

    public Texture CurrentTexture => starTexture;
    public bool RainbowEnabled => enableRainbow;
    public bool RotationEnabled => enableRotation;
    public Color CurrentStarColor => starColor;

    public void SetMusicPulseEnabled(bool enabled)
    {
        // Turning the pulse off also zeroes _beatPulse, so stars return to their base size at the
        // next mesh rebuild.
        musicPulseEnabled = enabled;
        if (!enabled) _beatPulse = 0f;
    }

    /// <summary>
    /// Vzhled jedne hvezdy (textura, duha, rotace, barva) - v materialovem modu jeden slot.
    /// </summary>
    private struct Look
    {
        public Texture texture;
        public bool rainbow;
        public bool spin;
        public Color color;
    }

    public void SetStarTexture(Texture texture)
    {
        // This setter and the three below write their field and then rewrite only the current
        // slot. Stars still assigned to other slots keep their look.
        starTexture = texture;
        SyncCurrentLookFromFields();
    }

    public void SetEnableRotation(bool enabled)
    {
        enableRotation = enabled;
        SyncCurrentLookFromFields();
    }

    public void SetEnableRainbow(bool enabled)
    {
        enableRainbow = enabled;
        SyncCurrentLookFromFields();
    }

    public void SetStarColor(Color color)
    {
        starColor = color;
        SyncCurrentLookFromFields();
    }

    /// <summary>
    /// Zmeni vzhled hvezd. Nove vznikle hvezdy dostanou novy vzhled, existujici si drzi
    /// svuj, dokud nejsou recyklovany. Pri instant (nebo bez multi-materialu) se zmeni vsechny hned.
    /// </summary>
    public void ChangeLook(Texture texture, bool rainbow, bool spin, Color? color = null,
        bool instant = false)
    {
        EnsureLooks();
        // The colour falls back to the current starColor when none is passed.
        var target = new Look
        {
            texture = texture,
            rainbow = rainbow,
            spin = spin,
            color = color ?? starColor
        };

        // Per-object mod (viz defaultMaterial) - NEMA CO prekladat (zadny slot/index vzhledu,
        // kazda hvezda nese svou barvu sama) -> vzdycky okamzita zmena.
        if (!UsesMultiMaterial) instant = true;

        // FindSlotFor may reuse a slot with a matching look. The inspector-facing fields are then
        // overwritten with the new look.
        int slot = FindSlotFor(target);
        _looks[slot] = target;
        _currentLook = slot;
        starTexture = target.texture;            // zpetna kompatibilita s cestami co ctou pole
        enableRainbow = target.rainbow;
        enableRotation = target.spin;
        starColor = target.color;

        // Instant moves every star, dead ones included, onto the new slot. Otherwise only stars
        // spawned or recycled from now on pick it up.
        if (instant && _starLook != null)
        {
            for (int i = 0; i < _starLook.Length; i++) _starLook[i] = slot;
        }
        SetMaterialDirty();
        SetVerticesDirty();
    }

    /// <summary>
    /// Najde slot pro novy vzhled. Priorita:
    ///  1) aktualni slot, pokud uz ma stejny vzhled;
    ///  2) jiny pouzivany slot se stejnym vzhledem;
    ///  3) nepouzivany slot;
    ///  4) nejmene zastoupeny neaktualni slot - jeho hvezdy prejdou na aktualni vzhled.
    /// </summary>
    private int FindSlotFor(Look target)
    {
        // Counts stars per slot. For example, if _starLook holds 120 zeros and 130 twos, used is
        // {120, 0, 130}, and with current slot 0 a new look lands in the unused slot 1.
        var used = new int[MaxLooks];
        if (_starLook != null)
            foreach (int sl in _starLook)
                if (sl >= 0 && sl < MaxLooks) used[sl]++;

        if (LooksEqual(_looks[_currentLook], target)) return _currentLook;
        for (int i = 0; i < MaxLooks; i++)
            if (i != _currentLook && used[i] > 0 && LooksEqual(_looks[i], target)) return i;

        // A slot with no stars. When _starLook is null every count is zero and a non-current slot
        // always exists, so this returns and the victim search below only runs with _starLook
        // present.
        for (int i = 0; i < MaxLooks; i++)
            if (i != _currentLook && used[i] == 0) return i;

        // The victim is the least used non-current slot. With counts {100, 50, 100} and current
        // slot 0, slot 1 is chosen, its 50 stars move to slot 0, and slot 1 is then overwritten by
        // the caller.
        int victim = -1;
        for (int i = 0; i < MaxLooks; i++)
            if (i != _currentLook && (victim < 0 || used[i] < used[victim])) victim = i;
        for (int i = 0; i < _starLook.Length; i++)
            if (_starLook[i] == victim) _starLook[i] = _currentLook;
        return victim;
    }

    private static bool LooksEqual(Look a, Look b)
    {
        // Barvy se porovnavaji s toleranci ~1/255.
        return a.texture == b.texture && a.rainbow == b.rainbow && a.spin == b.spin &&
               Mathf.Abs(a.color.r - b.color.r) < 0.004f &&
               Mathf.Abs(a.color.g - b.color.g) < 0.004f &&
               Mathf.Abs(a.color.b - b.color.b) < 0.004f &&
               Mathf.Abs(a.color.a - b.color.a) < 0.004f;
    }

    private void EnsureLooks()
    {
        // Creates the slot table lazily and fills all three slots with the look from the inspector
        // fields, so any stored slot index draws the same look until a slot changes.
        if (_looks != null) return;
        _looks = new Look[MaxLooks];
        _currentLook = 0;
        Look fromFields = new Look
        {
            texture = starTexture,
            rainbow = enableRainbow,
            spin = enableRotation,
            color = starColor
        };
        for (int i = 0; i < MaxLooks; i++) _looks[i] = fromFields;
    }

    /// <summary>
    /// Prepise prave zobrazeny slot (_currentLook) podle poli inspektoru.
    /// </summary>
    private void SyncCurrentLookFromFields()
    {
        EnsureLooks();
        _looks[_currentLook] = new Look
        {
            texture = starTexture,
            rainbow = enableRainbow,
            spin = enableRotation,
            color = starColor
        };
        // Marking the material dirty makes the canvas fetch textures again through
        // GetModifiedMaterial and mainTexture. Marking vertices dirty re-emits colours and
        // rotation.
        SetMaterialDirty();
        SetVerticesDirty();
    }

    private Material MultiMaterial
    {
        get
        {
            if (_multiMaterial != null) return _multiMaterial;
            if (!s_multiShaderLoaded)
            {
                // The flag is set before the load, so the load is attempted once per process. A
                // missing shader is reported once and stays null; the property then returns null
                // and the field uses per-object mode.
                s_multiShaderLoaded = true;
                s_multiShader = Resources.Load<Shader>("Shaders/StarFieldMulti");
                if (s_multiShader == null)
                    Debug.LogWarning("[StarField] Chybi shader Resources/Shaders/StarFieldMulti - " +
                                     "zmena vzhledu bude okamzita.");
            }
            if (s_multiShader == null) return null;

            // HideAndDontSave keeps the runtime material out of the hierarchy and out of saved
            // scenes.
            _multiMaterial = new Material(s_multiShader)
            {
                name = "StarFieldMulti (runtime)",
                hideFlags = HideFlags.HideAndDontSave
            };
            return _multiMaterial;
        }
    }

    // Vlastni Material nastaveny v inspektoru ma prednost; jinak se pouzije runtime multi-shader.
    private bool UsesMultiMaterial => m_Material == null && MultiMaterial != null;

    /// <summary>
    /// Returning the multi-shader material as the default makes Graphic use it whenever no material
    /// is assigned in the inspector.
    /// </summary>
    public override Material defaultMaterial =>
        MultiMaterial != null ? MultiMaterial : base.defaultMaterial;

    /// <summary>
    /// Doplni do materialu textury slotu 1 a 2 (slot 0 jde pres mainTexture).
    /// </summary>
    public override Material GetModifiedMaterial(Material baseMaterial)
    {
        // The base call may hand back a modified copy for masking. Slot textures are set on
        // whatever it returns, and the _Tex1 check skips materials without that property.
        Material m = base.GetModifiedMaterial(baseMaterial);
        if (UsesMultiMaterial && m != null && m.HasProperty("_Tex1"))
        {
            m.SetTexture("_Tex1", LookTexture(1));
            m.SetTexture("_Tex2", LookTexture(2));
        }
        return m;
    }

    private Texture LookTexture(int slot)
    {
        EnsureLooks();
        Texture t = _looks[slot].texture;
        // An empty slot texture is drawn as a plain white square.
        return t != null ? t : Texture2D.whiteTexture;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (_multiMaterial != null)
        {
            // Destroy only works in play mode, so the editor path needs DestroyImmediate.
            if (Application.isPlaying) Destroy(_multiMaterial);
            else DestroyImmediate(_multiMaterial);
            _multiMaterial = null;
        }
    }

    public void ConfigureField(int count, float starMinSize, float starMaxSize,
        float starMinSpeed, float starMaxSpeed, Vector2 flyDirection)
    {
        // A negative count becomes zero. In play mode the rebuild waits for Update's _dirty check;
        // in the editor Update returns early, so the rebuild happens here. A rebuild re-randomizes
        // every star and makes all of them alive.
        starCount = Mathf.Max(0, count);
        minSize = starMinSize;
        maxSize = starMaxSize;
        minSpeed = starMinSpeed;
        maxSpeed = starMaxSpeed;
        direction = flyDirection;
        if (Application.isPlaying)
        {
            _dirty = true;
        }
        else
        {
            Rebuild();
        }
    }

    public override Texture mainTexture
    {
        get
        {
            // V materialovem modu je _MainTex textura slotu 0.
            Texture tex = starTexture;
            // In multi-material mode the main texture is slot 0's, even when the current slot is
            // another one.
            if (UsesMultiMaterial) { EnsureLooks(); tex = _looks[0].texture; }
            return tex != null ? tex : s_WhiteTexture;
        }
    }

    private Vector2 CurrentAreaSize
    {
        get
        {
            // Uses the parent canvas rectangle found in Awake. Otherwise it uses the fixed
            // areaSize.
            if (useCanvasSize && _canvasRect != null)
            {
                return _canvasRect.rect.size;
            }
            return areaSize;
        }
    }

    protected override void Awake()
    {
        base.Awake();
        Instance = this;

        // Rozmery plochy se berou z nadrazeneho Canvasu.
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            Debug.LogError("[StarField] Objekt '" + name + "' NENI pod zadnym Canvasem!");
        }
        else
        {
            _canvasRect = canvas.GetComponent<RectTransform>();
        }
        // The field is decoration, so it does not catch UI raycasts.
        raycastTarget = false;
        // Seeds the slots from the inspector fields before the first rebuild and the first mesh.
        EnsureLooks();
        Rebuild();
    }

    public void AddSpeed(float speed)
    {
        // Only the top of the speed range rises, because speed is interpolated by size: the
        // smallest stars keep minSpeed and the largest gain the full amount. The rebuild on the
        // next frame also re-randomizes positions.
        maxSpeed += speed;
        _dirty = true;
    }

    /// <summary>
    /// Nastavi cilovy multiplikator rychlosti letu - aktualni hodnota se k nemu
    /// plynule priblizuje v Update.
    /// </summary>
    public void SetSpeedMultiplier(float multiplier)
    {
        // Negative targets are clamped to zero, but speedScale in Update never drops below 0.1.
        _targetSpeedMultiplier = Mathf.Max(0f, multiplier);
    }

    /// <summary>
    /// Posun hrace za snimek ovlivni rychlost (svisly pohyb) a smer (vodorovny pohyb)
    /// hvezd; vliv v Update postupne dozniva.
    /// </summary>
    public void ReactToPlayerMovement(Vector2 frameDelta)
    {
        // Zero-length frames are skipped to avoid dividing by zero. Example: moving up at 500
        // units/s with an influence of 0.35 gives a pull of 1.75, so speedScale becomes 2.75 at
        // multiplier 1. The same speed downward gives -0.75, which Update clamps to 0.1.
        if (Time.deltaTime <= 0f) return;
        Vector2 velocity = frameDelta / Time.deltaTime;
        _playerVerticalPull = velocity.y * playerVerticalInfluence * 0.01f;
        _playerHorizontalPull = velocity.x * playerHorizontalInfluence * 0.01f;
    }

    public void SetAngleBounceEnabled(bool enabled)
    {
        angleBounceEnabled = enabled;
        // Restarting the clock and clearing the captured offset makes the wave start again without
        // a sudden turn.
        _angleBounceStartTime = Time.time;
        _angleBounceInitialCaptured = false;
    }

    // refillDuration rozlozeny rovnomerne mezi vsechny hvezdy.
    private float ReviveInterval => Mathf.Max(0.001f, refillDuration / Mathf.Max(1, starCount));

    private float GetReviveInterval(Vector2 area, Vector2 flightDirection, float speedMultiplier)
    {
        // Uses the even refill pace unless ResumeSpawning asked for the natural rate.
        if (!_resumeAtNaturalRate || _speeds == null) return ReviveInterval;

        // axisExit is the share of the padded area crossed per unit travelled. Flying left across
        // 1920 + 2×200 gives 1/2320. With 250 stars averaging speed 160 (sum 40000), hazardRate is
        // about 17.2 exits per second, so the interval becomes about 0.058 s instead of the
        // planned 2.5/250 = 0.01 s.
        float axisExit = Mathf.Abs(flightDirection.x) / Mathf.Max(1f, area.x + 2f * edgeMargin)
            + Mathf.Abs(flightDirection.y) / Mathf.Max(1f, area.y + 2f * edgeMargin);
        float hazardRate = 0f;
        for (int i = 0; i < _speeds.Length; i++)
        {
            hazardRate += Mathf.Max(0f, _speeds[i]) * speedMultiplier * axisExit;
        }

        // Pomalejsi z planovaneho tempa a tempa, jakym hvezdy prirozene opousteji plochu.
        return Mathf.Max(ReviveInterval, 1f / Mathf.Max(0.001f, hazardRate));
    }

    public bool HasAliveStars
    {
        get
        {
            // No arrays yet means no stars. Otherwise it scans for the first live star.
            if (_alive == null) return false;
            for (int i = 0; i < _alive.Length; i++)
                if (_alive[i]) return true;
            return false;
        }
    }

    /// <summary>Zastavi oziveni mrtvych hvezd - hvezdy, ktere opusti plochu, uz se nevraci.</summary>
    public void StopSpawning()
    {
        _spawningEnabled = false;
        // With the timer at zero, the first Update after spawning is re-enabled revives a star
        // right away.
        _reviveTimer = 0f;
    }

    /// <summary>
    /// Obnovi oziveni v tempu, v jakem hvezdy prirozene opousteji plochu (viz GetReviveInterval).
    /// </summary>
    public void ResumeSpawning()
    {
        // Dead stars return no faster than stars naturally leave, so the visible count stays
        // roughly steady while the field refills.
        _resumeAtNaturalRate = true;
        _spawningEnabled = true;
    }

    /// <summary>
    /// Spusti oziveni. Bez fromEmpty jsou hned vsechny hvezdy zive; s fromEmpty se pole
    /// vyprazdni a znovu naplni behem refillDuration.
    /// </summary>
    public void StartSpawning(bool fromEmpty = false)
    {
        // Clears the natural-rate mode from ResumeSpawning, so refilling uses the even
        // refillDuration pace.
        _resumeAtNaturalRate = false;
        _spawningEnabled = true;
        _startEmptyPending = false;
        if (!fromEmpty)
        {
            // Dead stars come back at the positions where they stopped, not at the edge.
            RestoreAllAlive();
            return;
        }
        // The flag stays set, so Update empties the field again on its next active frame. This
        // covers a call made while the component is inactive. Rebuild runs first if starCount
        // changed since the arrays were sized.
        _startEmptyPending = true;
        if (_alive == null || _alive.Length != starCount)
        {
            Rebuild();
        }
        ApplyStartEmpty();
    }

    private void ApplyStartEmpty()
    {
        if (_alive == null) return;
        for (int i = 0; i < _alive.Length; i++) _alive[i] = false;
        _deadCount = _alive.Length;
        _reviveTimer = 0f;
        SetVerticesDirty();
    }

    private void RestoreAllAlive()
    {
        if (_alive == null) return;
        for (int i = 0; i < _alive.Length; i++) _alive[i] = true;
        _deadCount = 0;
        SetVerticesDirty();
    }

    /// <summary>
    /// Ozivi prvni mrtvou hvezdu na hrane plochy s aktualnim vzhledem.
    /// </summary>
    private void ReviveOneStar(Vector2 area)
    {
        // Takes the lowest-index dead star and places it on the entry edge. If none is found, the
        // counter had drifted; resetting it to zero stops Update's revive loop.
        if (_alive == null) return;
        for (int i = 0; i < _alive.Length; i++)
        {
            if (!_alive[i])
            {
                _alive[i] = true;
                _deadCount--;
                _positions[i] = RespawnPosition(area);
                _starLook[i] = _currentLook;
                return;
            }
        }
        _deadCount = 0;
    }

    /// <summary>
    /// Prevezme vzhled a stav hvezd z jineho pole. Vraci false, kdyz neni z ceho kopirovat.
    /// </summary>
    public bool CopyStateFrom(StarField other)
    {
        if (other == null || other == this) return false;
        EnsureLooks();
        other.EnsureLooks();
        // This field's arrays are sized to its own starCount before anything is copied.
        if (_positions == null || _positions.Length != starCount) Rebuild();
        if (other._positions == null) return false;
        Array.Copy(other._looks, _looks, MaxLooks);
        _currentLook = other._currentLook;
        starTexture = other.starTexture;
        enableRainbow = other.enableRainbow;
        enableRotation = other.enableRotation;
        starColor = other.starColor;
        // Only as many stars as both fields hold are copied, index by index.
        int n = Mathf.Min(_positions.Length, other._positions.Length);
        for (int i = 0; i < n; i++)
        {
            _positions[i] = other._positions[i];
            _speeds[i] = other._speeds[i];
            _sizes[i] = other._sizes[i];
            _rotations[i] = other._rotations[i];
            _rotationSpeeds[i] = other._rotationSpeeds[i];
            _hueOffsets[i] = other._hueOffsets[i];
            _starLook[i] = other._starLook[i];
            if (_alive != null && other._alive != null && i < other._alive.Length) _alive[i] = other._alive[i];
        }
        _rainbowTime = other._rainbowTime;
        _deadCount = 0;
        // The dead count is recomputed from the copied alive flags, not taken from the other
        // field.
        if (_alive != null) foreach (bool a in _alive) if (!a) _deadCount++;
        // Sizes changed, so the draw order is sorted again to keep small stars underneath.
        if (_drawOrder != null && _drawOrder.Length == _sizes.Length)
        {
            for (int i = 0; i < _drawOrder.Length; i++) _drawOrder[i] = i;
            Array.Sort(_drawOrder, (a, b) => _sizes[a].CompareTo(_sizes[b]));
        }
        SetMaterialDirty();
        SetVerticesDirty();
        // Hvezdy nad poctem kopirovaneho pole zustanou mrtve.
        if (_alive != null)
            for (int i = n; i < _alive.Length; i++)
                if (_alive[i]) { _alive[i] = false; _deadCount++; }
        // Clearing the pending flag stops Update from wiping the copied stars.
        _startEmptyPending = false;
        return true;
    }

    private void Rebuild()
    {
        _dir = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.left;
        starCount = Mathf.Max(0, starCount);

        _positions = new Vector2[starCount];
        _speeds = new float[starCount];
        _sizes = new float[starCount];
        _rotations = new float[starCount];
        _rotationSpeeds = new float[starCount];
        _hueOffsets = new float[starCount];
        _drawOrder = new int[starCount];
        _starLook = new int[starCount];
        _alive = new bool[starCount];
        // Every star starts alive on the current slot, so a rebuild cancels any partly emptied
        // field.
        _deadCount = 0;

        for (int i = 0; i < starCount; i++)
        {
            _starLook[i] = _currentLook;
            _alive[i] = true;
        }

        for (int i = 0; i < starCount; i++)
        {
            // With sizes 2..6 and speeds 60..260, a size-4 star gets an InverseLerp of 0.5 and a
            // speed of 160.
            float size = UnityEngine.Random.Range(minSize, maxSize);
            _sizes[i] = size;

            // Mensi hvezdy = vzdalenejsi od pozorovatele = pomalejsi (vrstveny parallax).
            _speeds[i] = Mathf.Lerp(minSpeed, maxSpeed, Mathf.InverseLerp(minSize, maxSize, size));
            // Initial positions cover the whole padded area, unlike respawns, which sit on an
            // entry edge.
            _positions[i] = RandomPositionInArea();

            _rotations[i] = UnityEngine.Random.Range(0f, 360f);
            _rotationSpeeds[i] = UnityEngine.Random.Range(minRotationSpeed, maxRotationSpeed);
            _hueOffsets[i] = UnityEngine.Random.value;

            _drawOrder[i] = i;
        }

        // Nejprve nejmensi (nejvzdalenejsi), vetsi hvezdy se kresli pres ne.
        Array.Sort(_drawOrder, (a, b) => _sizes[a].CompareTo(_sizes[b]));

        SetVerticesDirty();
    }

    private Vector2 GetEffectiveDirection()
    {
        if (!angleBounceEnabled) return _dir;

        float elapsed = Time.time - _angleBounceStartTime;
        float current = DemoEasing.Evaluate(angleBounceMode, elapsed,
            angleBounceFrequency, angleBounceAmplitudeDegrees, 0f);

        if (!_angleBounceInitialCaptured)
        {
            _angleBounceInitialOffset = current;
            _angleBounceInitialCaptured = true;
        }

        // Rotates _dir by the change since the first sample. A current value of 25° against an
        // initial 0° turns the flight 25° counterclockwise.
        float deltaRad = (current - _angleBounceInitialOffset) * Mathf.Deg2Rad;
        float cos = Mathf.Cos(deltaRad);
        float sin = Mathf.Sin(deltaRad);
        return new Vector2(_dir.x * cos - _dir.y * sin, _dir.x * sin + _dir.y * cos);
    }

    private void Update()
    {
        // In edit mode nothing moves; ConfigureField rebuilds directly instead.
        if (!Application.isPlaying) return;

        if (_dirty)
        {
            _dirty = false;
            Rebuild();
            return;
        }
        if (_positions == null) return;

        // Applied before revival, so a pending empty field is cleared before any star can come
        // back this frame.
        if (_startEmptyPending && isActiveAndEnabled)
        {
            _startEmptyPending = false;
            ApplyStartEmpty();
        }

        // S pauseWithGame bezi pole na hernim case (zastavi se s pauzou hry),
        // jinak na Time.deltaTime.
        float dt = pauseWithGame ? GameClock.DeltaTime : Time.deltaTime;
        // With pauseWithGame and a paused game clock, movement, revival and mesh updates all stop.
        if (dt <= 0f) return;
        dt = Mathf.Min(dt, 0.1f); // omezeni skoku hvezd po dlouhem snimku

        _rainbowTime += pauseWithGame ? dt : Mathf.Min(Time.deltaTime, 0.1f) * GameClock.Speed;

        Vector2 area = CurrentAreaSize;
        Vector2 flightDirection = GetEffectiveDirection();

        // Plynule priblizeni ke cilovemu/atmosferickemu multiplikatoru z externi udalosti.
        _speedMultiplier = Mathf.Lerp(_speedMultiplier, _targetSpeedMultiplier, dt * speedMultiplierLerpRate);

        // Vliv hracova pohybu postupne dozniva k 0.
        _playerVerticalPull = Mathf.Lerp(_playerVerticalPull, 0f, dt * playerInfluenceDecay);
        _playerHorizontalPull = Mathf.Lerp(_playerHorizontalPull, 0f, dt * playerInfluenceDecay);

        // The sideways push is not renormalized. A pull of 0.12 makes the direction vector about
        // 1.007 long, so sideways movement also raises the net speed slightly.
        Vector2 perpendicular = new Vector2(-flightDirection.y, flightDirection.x);
        Vector2 effectiveFlightDirection = flightDirection + perpendicular * _playerHorizontalPull;
        float speedScale = _speedMultiplier * (1f + _playerVerticalPull);
        speedScale = Mathf.Max(0.1f, speedScale); // (nikdy ne uplne)

        // Each pass adds one interval, so with 0.01 s intervals and a 0.016 s frame one or two
        // stars revive, and the remainder carries into the next frame.
        if (_spawningEnabled && _deadCount > 0)
        {
            _reviveTimer -= dt;
            while (_reviveTimer <= 0f && _deadCount > 0)
            {
                _reviveTimer += GetReviveInterval(area, effectiveFlightDirection, speedScale);
                ReviveOneStar(area);
            }
        }

        for (int i = 0; i < _positions.Length; i++)
        {
            // Skips dead stars; their positions are only reset when they are revived.
            if (_alive != null && !_alive[i]) continue; // mrtve, cekaji na oziveni

            _positions[i] += effectiveFlightDirection * (_speeds[i] * speedScale) * dt;

            // Stars born on the edge sit exactly on the boundary, which the strict comparison
            // counts as inside.
            if (IsOutsideArea(_positions[i], area))
            {
                if (!_spawningEnabled)
                {
                    if (_alive == null) continue;
                    _alive[i] = false;
                    _deadCount++;
                    continue;
                }

                // Recyklace = zrod nove hvezdy na hrane s aktualnim vzhledem.
                _positions[i] = RespawnPosition(area);
                // A recycled star takes the current look, which is how a non-instant ChangeLook
                // spreads.
                _starLook[i] = _currentLook;
            }
            // Rotation advances whatever the look's spin flag, so turning spin on shows varied
            // angles at once.
            _rotations[i] += _rotationSpeeds[i] * dt;
        }
        // The mesh is regenerated every played frame.
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        if (_positions == null) return;
        EnsureLooks(); // OnPopulateMesh muze prijit drive nez Awake
        bool multi = UsesMultiMaterial;

        // Walks the stars in size order. Each live star adds four vertices and two triangles.
        for (int k = 0; k < _drawOrder.Length; k++)
        {
            int idx = _drawOrder[k];
            if (_alive != null && idx < _alive.Length && !_alive[idx]) continue; // mrtva = neexistuje

            // V materialovem modu nese slot kazda hvezda sama, jinak plati aktualni vzhled.
            int slot = multi ? (_starLook != null && idx < _starLook.Length ? _starLook[idx] : _currentLook)
                             : _currentLook;
            // In per-object mode every star uses the current slot, so a look change applies to all
            // stars at once.
            Look look = _looks[slot];
            Texture tex = look.texture;
            Color32 baseCol = look.color;
            // Slot se koduje do posunu U souradnice (slot * 2).
            float uvz = multi ? slot * 2f : 0f;

            // The beat pulse scales both half extents before the aspect correction.
            float grow = 1f + _beatPulse * pulseStrength;
            float halfW = _sizes[idx] * 0.5f * grow;
            float halfH = halfW;
            // Example: a 64×128 texture gives an aspect of 0.5, so a size-6 star keeps halfH 3 and
            // narrows to halfW 1.5. A wide texture shrinks the height instead.
            if (preserveTextureAspect && tex != null && tex.height > 0)
            {
                float aspect = (float)tex.width / tex.height;
                if (aspect >= 1f) halfH = halfW / aspect;
                else halfW = halfH * aspect;
            }

            Vector2 p = _positions[idx];
            Color32 col = baseCol;
            // Each star's hue is its random offset plus the shared clock, wrapped into 0..1, so
            // stars are out of phase.
            if (look.rainbow)
            {
                // Alfa zustava z barvy vzhledu.
                col = (Color32)Color.HSVToRGB(
                    Mathf.Repeat(_rainbowTime * rainbowSpeed + _hueOffsets[idx], 1f),
                    rainbowSaturation,
                    rainbowValue);
                col.a = baseCol.a;
            }

            // The index of the first new vertex, so the triangles below refer to this quad only.
            int i0 = vh.currentVertCount;
            float u0 = uvz;
            float u1 = uvz + 1f;
            if (look.spin)
            {
                float rad = _rotations[idx] * Mathf.Deg2Rad;
                float cos = Mathf.Cos(rad);
                float sin = Mathf.Sin(rad);
                // Rotates a corner offset around the star centre p by the star's angle.
                Vector2 Rot(float lx, float ly) =>
                    new Vector2(p.x + lx * cos - ly * sin, p.y + lx * sin + ly * cos);

                vh.AddVert(Rot(-halfW, -halfH), col, new Vector2(u0, 0f));
                vh.AddVert(Rot(-halfW,  halfH), col, new Vector2(u0, 1f));
                vh.AddVert(Rot( halfW,  halfH), col, new Vector2(u1, 1f));
                vh.AddVert(Rot( halfW, -halfH), col, new Vector2(u1, 0f));
            }
            else
            {
                vh.AddVert(new Vector3(p.x - halfW, p.y - halfH, 0f), col, new Vector2(u0, 0f));
                vh.AddVert(new Vector3(p.x - halfW, p.y + halfH, 0f), col, new Vector2(u0, 1f));
                vh.AddVert(new Vector3(p.x + halfW, p.y + halfH, 0f), col, new Vector2(u1, 1f));
                vh.AddVert(new Vector3(p.x + halfW, p.y - halfH, 0f), col, new Vector2(u1, 0f));
            }
            // Two triangles share the diagonal from the bottom-left to the top-right corner.
            vh.AddTriangle(i0, i0 + 1, i0 + 2);
            vh.AddTriangle(i0 + 2, i0 + 3, i0);
        }
    }

    private Vector2 RandomPositionInArea()
    {
        Vector2 area = CurrentAreaSize;
        // The box includes edgeMargin on every side, so stars start partly off-screen.
        float halfW = area.x / 2f + edgeMargin;
        float halfH = area.y / 2f + edgeMargin;
        return new Vector2(UnityEngine.Random.Range(-halfW, halfW), UnityEngine.Random.Range(-halfH, halfH));
    }

    private bool IsOutsideArea(Vector2 pos, Vector2 area)
    {
        // A star counts as outside once it passes the margin on either axis.
        return Mathf.Abs(pos.x) > area.x / 2f + edgeMargin || Mathf.Abs(pos.y) > area.y / 2f + edgeMargin;
    }

    private Vector2 RespawnPosition(Vector2 area)
    {
        float halfW = area.x / 2f + edgeMargin;
        float halfH = area.y / 2f + edgeMargin;
        // Vzdy na hrane "proti" smeru letu.
        float x = -Mathf.Sign(_dir.x) * halfW;
        float y = -Mathf.Sign(_dir.y) * halfH;

        // Pokud je jedna komponenta smeru skoro 0 (cisty vodorovny/svisly let),
        // pozice na teto ose se voli nahodne.
        bool onX = Mathf.Abs(_dir.x) > 0.01f;
        bool onY = Mathf.Abs(_dir.y) > 0.01f;
        // Diagonal flight: one of the two entry edges is picked, weighted by how many stars
        // cross it, and the position along that edge is random.
        if (onX && onY)
        {
            // Each edge is weighted by its length times the flight component crossing it. For a
            // normalized (-0.707, -0.707) flight with halfW 1160 and halfH 740, wx ≈ 523 and wy ≈
            // 820, so about 39% of spawns use the vertical edge.
            float wx = Mathf.Abs(_dir.x) * halfH;
            float wy = Mathf.Abs(_dir.y) * halfW;
            if (UnityEngine.Random.value * (wx + wy) < wx) onY = false;
            else onX = false;
        }
        float posX = onX ? x : UnityEngine.Random.Range(-halfW, halfW);
        float posY = onY ? y : UnityEngine.Random.Range(-halfH, halfH);
        Vector2 spawn = new Vector2(posX, posY);

        // Nahodne rozhozeni za hranu (viz spawnSpread).
        if (spawnSpread > 0.01f)
        {
            // Moves the spawn backward along the flight direction by up to spawnSpread, further
            // outside the field.
            Vector2 towardField = _dir.normalized;
            spawn -= towardField * UnityEngine.Random.Range(0f, spawnSpread);
        }
        return spawn;
    }

}
