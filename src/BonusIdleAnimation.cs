/*
 * Drives a looping idle animation on a UI bonus icon, with the style picked from a bonus type
 * index by StyleFor and Apply. Each frame, Update poses the icon's RectTransform and Image, plus a
 * few child images created on first use, from GameClock.Time plus a random per-instance phase. The
 * resting scale, colour and sprite-mesh flag are captured once. RestoreRest puts them back, and
 * ApplyOffset removes the position offset, whenever the style changes or the component is
 * disabled. Swirl and sparkle sprites are generated in code once and shared by all instances
 * through static fields.
 */
using UnityEngine;
using UnityEngine.UI;

public class BonusIdleAnimation : MonoBehaviour
{
    /// <summary>
    /// None turns the component off. Each other value has its own case in Update.
    /// </summary>
    public enum Style
    {
        None,
        BombBreathe,
        FlaskWiggle,
        DiamondGlint,
        TntJitter,
        TeleportSwirl,
        SwapSpin,
        LightningFlicker,
        FlagFlutter,
        MagicAura,
        PawTap,
    }

    [Header("Teleport - toceni vnitrku")]
    [Tooltip("Rychlost otaceni vnitrku ve stupnich za sekundu.")]
    [SerializeField] float swirlSpeed = 110f;
    [Tooltip("Velikost virivky vuci ikonce (1 = pres celou ikonku).")]
    [SerializeField] float swirlSize = 0.62f;
    [Tooltip("Pruhlednost virivky.")]
    [SerializeField] float swirlAlpha = 0.8f;
    [Tooltip("Barva virivky uvnitr portalu.")]
    [SerializeField] Color swirlTint = Color.white;
    [SerializeField] float swirlPulseSpeed = 2.6f;
    [SerializeField] float swirlPulseAmount = 0.08f;
    /// <summary>
    /// Child created by EnsureSwirl on the first TeleportSwirl frame. It is shown only while that
    /// style is active.
    /// </summary>
    RectTransform _swirl;
    Image _swirlImage;
    /// <summary>
    /// Shared by every instance. It is built once by SwirlSprite and never rebuilt.
    /// </summary>
    static Sprite s_swirlSprite;

    [SerializeField] Style style = Style.None;

    [Header("TNT - nervozni cukani")]
    [SerializeField] float jitterMinInterval = 1.2f;
    [SerializeField] float jitterMaxInterval = 3.0f;
    [SerializeField] float jitterDuration = 0.35f;
    [SerializeField] float jitterAngle = 9f;
    [SerializeField] float jitterOffset = 2.5f;

    [Header("Bomba - nadechovani")]
    [SerializeField] float breatheSpeed = 2.2f;
    [SerializeField] float breatheAmount = 0.06f;

    [Header("Flaska - poskakovani a kyvani")]
    [SerializeField] float wiggleSpeed = 3.4f;
    [SerializeField] float wiggleAngle = 7f;
    [SerializeField] float hopHeight = 3.5f;

    [Header("Diamant - obcasne blejsknuti")]
    [SerializeField] float glintMinInterval = 2.5f;
    [SerializeField] float glintMaxInterval = 6.0f;
    [SerializeField] float glintDuration = 0.45f;
    [SerializeField] float glintScalePop = 0.12f;
    [Tooltip("Velikost odlesku (hvezdicky) vuci ikonce diamantu.")]
    [SerializeField] float glintSparkleSize = 1.2f;
    [Tooltip("Kde na diamantu se odlesk objevi (0..1 v ramci ikonky, 0.5/0.5 = stred).")]
    [SerializeField] Vector2 glintSparkleAnchor = new Vector2(0.68f, 0.68f);
    /// <summary>
    /// One child image serves two roles: the DiamondGlint sparkle, and the accent that ShowAccent
    /// positions for LightningFlicker and MagicAura.
    /// </summary>
    RectTransform _sparkle;
    Image _sparkleImage;
    static Sprite s_sparkleSprite;

    /// <summary>
    /// Found or added on the first FlagFlutter frame, and enabled only while that style is active.
    /// </summary>
    BonusFlagWave _flagWave;
    /// <summary>
    /// Three motes created by AnimateMagicAura on its first frame. They are hidden, not destroyed,
    /// by RestoreRest.
    /// </summary>
    Image[] _magicMotes;

    RectTransform _rect;
    Image _image;
    Vector3 _restScale = Vector3.one;
    Color _restColor = Color.white;
    /// <summary>
    /// Rest values are captured only once, so later outside changes to scale or colour are not
    /// picked up.
    /// </summary>
    bool _restCaptured;
    bool _restUseSpriteMesh;
    /// <summary>
    /// Offset currently added to anchoredPosition. ApplyOffset subtracts it first, so offsets
    /// replace each other instead of accumulating.
    /// </summary>
    Vector2 _appliedOffset;

    /// <summary>
    /// Random offset into the time base, so several icons with the same style do not move in step.
    /// </summary>
    float _phase;
    /// <summary>
    /// The -999 sentinel makes elapsed time exceed any duration, so no glint or jitter plays until
    /// one is triggered.
    /// </summary>
    float _glintStartedAt = -999f;
    /// <summary>
    /// Shared by DiamondGlint and TntJitter, each of which reschedules it with its own interval
    /// range.
    /// </summary>
    float _nextGlintAt;

    /// <summary>
    /// Example: base (10,0) with applied (0,3) sits at (10,3). Calling with (0,1) recovers base
    /// (10,0) and moves to (10,1).
    /// </summary>
    void ApplyOffset(Vector2 offset)
    {
        if (_rect == null) return;
        Vector2 basePos = _rect.anchoredPosition - _appliedOffset;
        _rect.anchoredPosition = basePos + offset;
        _appliedOffset = offset;
    }

    /// <summary>
    /// The int is cast to BonusType. Any index that matches none of the listed bonuses yields None.
    /// </summary>
    public static Style StyleFor(int bonusTypeIndex)
    {
        if ((BonusType)bonusTypeIndex == BonusType.BombTrigger) return Style.BombBreathe;
        if ((BonusType)bonusTypeIndex == BonusType.TntTrigger) return Style.TntJitter;
        if ((BonusType)bonusTypeIndex == BonusType.FireballTrigger) return Style.FlaskWiggle;
        if ((BonusType)bonusTypeIndex == BonusType.DiamondSpawn) return Style.DiamondGlint;
        if ((BonusType)bonusTypeIndex == BonusType.Teleport) return Style.TeleportSwirl;
        if ((BonusType)bonusTypeIndex == BonusType.Swap) return Style.SwapSpin;
        if ((BonusType)bonusTypeIndex == BonusType.LightningDestroy) return Style.LightningFlicker;
        if ((BonusType)bonusTypeIndex == BonusType.FixedFlag) return Style.FlagFlutter;
        if ((BonusType)bonusTypeIndex == BonusType.MagicWand) return Style.MagicAura;
        if ((BonusType)bonusTypeIndex == BonusType.CatPaw) return Style.PawTap;
        return Style.None;
    }

    /// <summary>
    /// A None style never adds a component; an existing one is switched to None, which disables it.
    /// Enabling before SetStyle runs OnEnable, which captures the rest pose before SetStyle
    /// restores it.
    /// </summary>
    public static void Apply(GameObject target, int bonusTypeIndex)
    {
        if (target == null) return;

        var animation = target.GetComponent<BonusIdleAnimation>();
        var style = StyleFor(bonusTypeIndex);
        if (style == Style.None)
        {
            if (animation != null) animation.SetStyle(Style.None);
            return;
        }
        if (animation == null)
            animation = target.AddComponent<BonusIdleAnimation>();

        animation.enabled = true;
        animation.SetStyle(style);
    }

    /// <summary>
    /// Restoring first undoes any scale, rotation, offset or colour left by the previous style
    /// before the new one starts.
    /// </summary>
    public void SetStyle(Style newStyle)
    {
        RestoreRest();
        style = newStyle;
        // The flag style needs sprite mesh off. RestoreRest later puts back the captured value.
        if (style == Style.FlagFlutter && _image != null) _image.useSpriteMesh = false;
        _glintStartedAt = -999f;
        ScheduleNextGlint();
        // Turning enabled off triggers OnDisable, which also calls RestoreRest.
        enabled = style != Style.None;
        // The sparkle is re-anchored and resized to its glint defaults, because ShowAccent may
        // have moved it for another style.
        if (_sparkle != null)
        {
            _sparkle.gameObject.SetActive(false);
            _sparkle.anchorMin = _sparkle.anchorMax = glintSparkleAnchor;
            _sparkle.sizeDelta = Vector2.one * Mathf.Min(_rect.rect.width, _rect.rect.height) * glintSparkleSize;
        }
        if (_swirl != null)
            _swirl.gameObject.SetActive(style == Style.TeleportSwirl);
        if (_flagWave != null)
            _flagWave.enabled = style == Style.FlagFlutter;
        // Runs again after the visibility changes above, so a None style leaves every child hidden
        // and the icon at rest.
        if (!enabled)
            RestoreRest();
    }

    void Awake()
    {
        _rect = transform as RectTransform;
        _image = GetComponent<Image>();
    }

    void OnEnable()
    {
        CaptureRest();
        // Phase 0..100 seconds, re-rolled on every enable.
        _phase = Random.Range(0f, 100f);
        ScheduleNextGlint();
    }

    void OnDisable()
    {
        RestoreRest();
    }

    /// <summary>
    /// Fetches _rect and _image itself when they are still null, so it works even if Awake has not
    /// filled them.
    /// </summary>
    void CaptureRest()
    {
        if (_restCaptured) return;
        if (_rect == null) _rect = transform as RectTransform;
        if (_image == null) _image = GetComponent<Image>();
        if (_rect != null) _restScale = _rect.localScale;
        if (_image != null)
        {
            _restColor = _image.color;
            _restUseSpriteMesh = _image.useSpriteMesh;
        }
        _restCaptured = true;
    }

    void RestoreRest()
    {
        // Runs even before capture, because the offset is tracked separately from the rest values.
        ApplyOffset(Vector2.zero);
        if (!_restCaptured) return;
        if (_rect != null)
        {
            _rect.localScale = _restScale;
            // Rotation goes back to identity, not to a captured value, so any rotation set outside
            // this component is lost.
            _rect.localRotation = Quaternion.identity;
        }
        if (_image != null)
        {
            _image.color = _restColor;
            _image.useSpriteMesh = _restUseSpriteMesh;
        }
        if (_sparkle != null) _sparkle.gameObject.SetActive(false);
        if (_swirl != null) _swirl.gameObject.SetActive(false);
        if (_flagWave != null) _flagWave.enabled = false;
        if (_magicMotes != null)
        {
            foreach (var mote in _magicMotes)
                if (mote != null) mote.gameObject.SetActive(false);
        }
    }

    void EnsureSwirl()
    {
        if (_swirl != null || _rect == null) return;
        var go = new GameObject("TeleportSwirl", typeof(RectTransform));
        _swirl = go.transform as RectTransform;
        _swirl.SetParent(_rect, false);
        _swirl.anchorMin = _swirl.anchorMax = new Vector2(0.5f, 0.5f);
        _swirl.pivot = new Vector2(0.5f, 0.5f);
        _swirl.anchoredPosition = Vector2.zero;
        // Example: on a 100x80 icon with swirlSize 0.62, the side is 80*0.62=49.6. The 0.05 floor
        // stops a zero or negative setting from collapsing it.
        float size = Mathf.Min(_rect.rect.width, _rect.rect.height) * Mathf.Max(0.05f, swirlSize);
        // Falls back to 40 when the icon rect has no positive size.
        if (size <= 0f) size = 40f;
        _swirl.sizeDelta = new Vector2(size, size);
        _swirlImage = go.AddComponent<Image>();
        _swirlImage.sprite = SwirlSprite();
        _swirlImage.raycastTarget = false;
    }

    /// <summary>
    /// Pixels are white with only alpha varying, so the Image colour set in Update decides the
    /// visible tint.
    /// </summary>
    public static Sprite SwirlSprite()
    {
        if (s_swirlSprite != null) return s_swirlSprite;
        const int size = 256;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "TeleportSwirl" };
        tex.wrapMode = TextureWrapMode.Clamp;
        var pixels = new Color32[size * size];
        float center = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Maps pixel coordinates to -1..1, so r is the distance from the centre, with 1 at
                // the edge of the inscribed circle.
                float nx = (x - center) / center;
                float ny = (y - center) / center;
                float r = Mathf.Sqrt(nx * nx + ny * ny);
                float alpha = 0f;
                if (r <= 1f)
                {
                    float ang = Mathf.Atan2(ny, nx);
                    // The factor 3 on the angle gives three arms, and adding r*4.2 to the angle
                    // bends each arm into a spiral.
                    float spiral = Mathf.Sin(3f * (ang + r * 4.2f)) * 0.5f + 0.5f;
                    float band = Mathf.Clamp01(spiral);
                    band = band * band;
                    // falloff fades the outer third: at r=0.9, (1-0.9)*3=0.3. core fades the
                    // centre below r=0.25: at r=0.1, core=0.4. Between them, at r=0.5, both are 1.
                    float falloff = Mathf.Clamp01((1f - r) * 3f);
                    float core = Mathf.Clamp01(r * 4f);
                    alpha = band * falloff * core;
                }
                byte a = (byte)(Mathf.Clamp01(alpha) * 255f);
                pixels[y * size + x] = new Color32(255, 255, 255, a);
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        s_swirlSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        return s_swirlSprite;
    }

    void EnsureSparkle()
    {
        if (_sparkle != null || _rect == null) return;
        // Uses the same sizing and fallback as EnsureSwirl. It starts hidden until a glint or
        // accent shows it.
        var go = new GameObject("DiamondGlint", typeof(RectTransform));
        _sparkle = go.transform as RectTransform;
        _sparkle.SetParent(_rect, false);
        _sparkle.anchorMin = _sparkle.anchorMax = glintSparkleAnchor;
        _sparkle.pivot = new Vector2(0.5f, 0.5f);
        _sparkle.anchoredPosition = Vector2.zero;
        float size = Mathf.Min(_rect.rect.width, _rect.rect.height) * glintSparkleSize;
        if (size <= 0f) size = 40f;
        _sparkle.sizeDelta = new Vector2(size, size);
        _sparkleImage = go.AddComponent<Image>();
        _sparkleImage.sprite = SparkleSprite();
        _sparkleImage.raycastTarget = false;
        go.SetActive(false);
    }

    public static Sprite SparkleSprite()
    {
        if (s_sparkleSprite != null) return s_sparkleSprite;
        const int size = 64;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "DiamondGlintSparkle" };
        tex.wrapMode = TextureWrapMode.Clamp;
        var pixels = new Color32[size * size];
        float c = size * 0.5f - 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // dx and dy are distances from the centre scaled to 0..1 per axis.
                float dx = Mathf.Abs(x - c) / c;
                float dy = Mathf.Abs(y - c) / c;
                // Each arm is a thin bar that narrows to zero at |dy| or |dx| = 1/9 and tapers
                // toward the edge. Together the two bars make a four-point star.
                float armH = Mathf.Clamp01(1f - dx) * Mathf.Clamp01(1f - dy * 9f);
                float armV = Mathf.Clamp01(1f - dy) * Mathf.Clamp01(1f - dx * 9f);
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // Adds a round glow of radius 1/2.2 at the centre. Squaring it softens its edge.
                float core = Mathf.Clamp01(1f - d * 2.2f);
                float a = Mathf.Clamp01(Mathf.Max(armH, armV) + core * core);
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        s_sparkleSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        return s_sparkleSprite;
    }

    /// <summary>
    /// size is a fraction of the icon's shorter side. Strength scales alpha and size, and hides the
    /// accent at or below 0.001.
    /// </summary>
    void ShowAccent(Vector2 anchor, float size, Color tint, float strength, float angle)
    {
        EnsureSparkle();
        if (_sparkle == null) return;
        _sparkle.anchorMin = _sparkle.anchorMax = anchor;
        float px = Mathf.Min(_rect.rect.width, _rect.rect.height) * size;
        _sparkle.sizeDelta = Vector2.one * px;
        _sparkle.gameObject.SetActive(strength > 0.001f);
        _sparkle.localScale = Vector3.one * Mathf.Lerp(0.25f, 1f, strength);
        _sparkle.localRotation = Quaternion.Euler(0f, 0f, angle);
        tint.a *= strength;
        _sparkleImage.color = tint;
    }

    void AnimateMagicAura(float t)
    {
        if (_rect == null) return;
        // Motes are created once and reuse the shared sparkle sprite, anchored at the icon centre.
        if (_magicMotes == null)
        {
            _magicMotes = new Image[3];
            for (int i = 0; i < _magicMotes.Length; i++)
            {
                var go = new GameObject("MagicMote" + i, typeof(RectTransform), typeof(Image));
                go.transform.SetParent(_rect, false);
                var image = go.GetComponent<Image>();
                image.sprite = SparkleSprite();
                image.raycastTarget = false;
                image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                _magicMotes[i] = image;
            }
        }

        float min = Mathf.Min(_rect.rect.width, _rect.rect.height);
        for (int i = 0; i < _magicMotes.Length; i++)
        {
            var mote = _magicMotes[i];
            mote.gameObject.SetActive(true);
            // Motes are evenly spaced at 120 degrees and orbit together at 1.5 radians per second.
            float angle = t * 1.5f + i * Mathf.PI * 2f / _magicMotes.Length;
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 3.7f + i * 2.1f);
            // The ellipse is 0.42 of the shorter side wide and 0.30 tall, and its centre is raised
            // by 0.08.
            var pos = new Vector2(Mathf.Cos(angle) * 0.42f, Mathf.Sin(angle) * 0.30f + 0.08f) * min;
            mote.rectTransform.anchoredPosition = pos;
            mote.rectTransform.sizeDelta = Vector2.one * min * Mathf.Lerp(0.12f, 0.24f, pulse);
            mote.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -t * 65f + i * 40f);
            var tint = i == 1 ? new Color(1f, 0.65f, 1f) : (i == 0 ? new Color(0.55f, 0.9f, 1f) : new Color(1f, 0.9f, 0.45f));
            tint.a = Mathf.Lerp(0.25f, 0.85f, pulse);
            mote.color = tint;
        }

        // Strength stays between 0.05 and 0.85, so the accent never hides in this style.
        ShowAccent(new Vector2(0.73f, 0.78f), 0.48f, new Color(1f, 0.9f, 0.65f), 0.45f + 0.4f * Mathf.Sin(t * 4.1f), t * 45f);
    }

    void ScheduleNextGlint()
    {
        // The glint fires at a random time between the min and max interval from now.
        _nextGlintAt = GameClock.Time + Random.Range(glintMinInterval, glintMaxInterval);
    }

    void Update()
    {
        if (style == Style.None) return;
        // Called every frame but acts only once, because of the _restCaptured guard.
        CaptureRest();

        // t drives the shape of each motion. GameClock.Time alone drives the glint and jitter
        // timing.
        float t = GameClock.Time + _phase;

        switch (style)
        {
            case Style.SwapSpin:
                if (_rect != null)
                    _rect.localRotation = Quaternion.Euler(0f, 0f, -t * 65f);
                break;


            case Style.LightningFlicker:
            {
                // The 2.4 s cycle has two flashes: one fading from cycle 0 over 0.16 s, and a
                // second peaking at 0.24 s. Example: at cycle 0.24 the first term is 0 and the
                // second is 1.
                float cycle = Mathf.Repeat(t, 2.4f);
                float flash = Mathf.Max(Mathf.Clamp01(1f - cycle / 0.16f), Mathf.Clamp01(1f - Mathf.Abs(cycle - 0.24f) / 0.09f));
                // The shake and tilt fade out over the first 0.42 s of each cycle, then the icon
                // stays still until the next cycle.
                float active = Mathf.Clamp01(1f - cycle / 0.42f);
                if (_rect != null)
                {
                    float min = Mathf.Min(_rect.rect.width, _rect.rect.height);
                    ApplyOffset(new Vector2(Mathf.Sin(t * 105f), Mathf.Cos(t * 83f)) * min * 0.025f * active);
                    _rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 95f) * 3f * active);
                }
                if (_image != null)
                    _image.color = _restColor;
                ShowAccent(new Vector2(0.57f, 0.60f), 0.85f, new Color(0.65f, 0.9f, 1f), flash, t * 30f);
                break;
            }

            case Style.FlagFlutter:
                // Set every frame, because SetStyle and RestoreRest can put the captured value
                // back.
                if (_image != null) _image.useSpriteMesh = false;
                if (_flagWave == null) _flagWave = gameObject.GetComponent<BonusFlagWave>();
                if (_flagWave == null) _flagWave = gameObject.AddComponent<BonusFlagWave>();
                _flagWave.enabled = true;
                _flagWave.SetTime(t);
                break;

            case Style.PawTap:
            {
                // Only the positive half of the sine counts, and the 6th power makes short sharp
                // taps, about every 1.8 s, of up to 10% growth.
                float tap = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 3.5f)), 6f);
                if (_rect != null)
                {
                    _rect.localScale = _restScale * (1f + tap * 0.1f);
                    _rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 1.75f) * 9f);
                }
                break;
            }

            case Style.MagicAura:
                AnimateMagicAura(t);
                break;

            case Style.BombBreathe:
            {
                // With defaults, the scale swings between 0.94 and 1.06 of rest.
                float s = 1f + Mathf.Sin(t * breatheSpeed) * breatheAmount;
                if (_rect != null)
                    _rect.localScale = _restScale * s;
                break;
            }

            case Style.FlaskWiggle:
            {
                if (_rect != null)
                {
                    float angle = Mathf.Sin(t * wiggleSpeed) * wiggleAngle;
                    // The absolute value at half the frequency gives a bounce period equal to the
                    // sway period. The hop only rises above rest, never below.
                    float hop = Mathf.Abs(Mathf.Sin(t * wiggleSpeed * 0.5f)) * hopHeight;
                    _rect.localRotation = Quaternion.Euler(0f, 0f, angle);
                    ApplyOffset(new Vector2(0f, hop));
                }
                break;
            }

            case Style.TntJitter:
            {
                // After SetStyle, the first jitter is timed by the glint interval range. Later
                // ones use the jitter range.
                if (GameClock.Time >= _nextGlintAt)
                {
                    _glintStartedAt = GameClock.Time;
                    _nextGlintAt = GameClock.Time + Random.Range(jitterMinInterval, jitterMaxInterval);
                }
                float elapsed = GameClock.Time - _glintStartedAt;
                if (_rect != null)
                {
                    if (elapsed >= 0f && elapsed <= jitterDuration)
                    {
                        // Strength falls linearly from 1 to 0 over the burst, so the shake dies
                        // out.
                        float strength = 1f - elapsed / jitterDuration;
                        float w = t * 60f;
                        _rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(w) * jitterAngle * strength);
                        ApplyOffset(new Vector2(Mathf.Sin(w * 1.3f), Mathf.Cos(w * 0.9f)) * jitterOffset * strength);
                    }
                    else
                    {
                        // Between bursts, rotation and offset are cleared every frame.
                        _rect.localRotation = Quaternion.identity;
                        ApplyOffset(Vector2.zero);
                    }
                }
                break;
            }

            case Style.TeleportSwirl:
                // Only the first call creates the swirl. After that it returns at once.
                EnsureSwirl();
                if (_swirl != null)
                {
                    if (!_swirl.gameObject.activeSelf) _swirl.gameObject.SetActive(true);
                    // The swirl child spins inside the icon, which itself stays still.
                    _swirl.localRotation = Quaternion.Euler(0f, 0f, -t * swirlSpeed);
                    float swirlPulseScale = 1f + Mathf.Sin(t * swirlPulseSpeed) * swirlPulseAmount;
                    _swirl.localScale = Vector3.one * swirlPulseScale;
                    if (_swirlImage != null)
                        _swirlImage.color = new Color(swirlTint.r, swirlTint.g, swirlTint.b, swirlTint.a * swirlAlpha);
                }
                break;

            case Style.DiamondGlint:
            {
                if (GameClock.Time >= _nextGlintAt)
                {
                    _glintStartedAt = GameClock.Time;
                    ScheduleNextGlint();
                }
                EnsureSparkle();
                float elapsed = GameClock.Time - _glintStartedAt;
                // Example: with duration 0.45, at elapsed 0.225, p=0.5 and flash=1. The icon grows
                // by glintScalePop, and the sparkle is at full size and alpha and turned 45
                // degrees.
                if (elapsed >= 0f && elapsed <= glintDuration)
                {
                    float p = Mathf.Clamp01(elapsed / glintDuration);
                    float flash = Mathf.Sin(p * Mathf.PI);
                    if (_rect != null)
                        _rect.localScale = _restScale * (1f + glintScalePop * flash);
                    if (_sparkle != null)
                    {
                        if (!_sparkle.gameObject.activeSelf) _sparkle.gameObject.SetActive(true);
                        _sparkle.localScale = Vector3.one * Mathf.Lerp(0.2f, 1f, flash);
                        _sparkle.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(0f, 90f, p));
                        // Alpha follows flash, rising from 0 to 1 and back over the glint.
                        _sparkleImage.color = new Color(1f, 1f, 1f, flash);
                    }
                }
                else
                {
                    if (_rect != null)
                        _rect.localScale = _restScale;
                    if (_sparkle != null && _sparkle.gameObject.activeSelf)
                        _sparkle.gameObject.SetActive(false);
                }
                break;
            }
        }
    }
}
