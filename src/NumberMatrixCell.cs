/*
 * Shows one cell of a number grid as a Unity UI element: a signed value drawn either as one or two
 * digit sprites or as text, a background tinted by taken state, and player or CPU turn highlights.
 * A bonus icon can replace the number, with an optional hover tooltip found by reflection and an
 * idle animation. Initialize sets the number, SetState and the highlight methods change its look,
 * and SetBonusIcon hides the digits while an icon is shown. PlayPickupAnimation is a coroutine
 * that splits the cell into two fading halves. CreateNumberFlyClone builds a detached copy of the
 * number or icon for other effects to move.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class NumberMatrixCell : MonoBehaviour
{
    [Header("UI")]
    [SerializeField] private Image background;
    /// <summary>
    /// Ones-digit image. It is centered for one-digit values and shifted by onesDigitOffset for
    /// two-digit values.
    /// </summary>
    [SerializeField] private Image numberImage;
    /// <summary>
    /// Tens-digit image. It gets a sprite only for values from 10 to 99.
    /// </summary>
    [SerializeField] private Image numberImageTens;
    /// <summary>
    /// Text shown instead of the digit images when useNumberImageMode is off.
    /// </summary>
    [SerializeField] private TMP_Text numberText;

    [Header("Highlights (active row/column)")]
    [Tooltip("Shown when this row/column is active and it's the PLAYER's turn. Configure its own color/sprite/effect (e.g. FlashColor) directly on this Image.")]
    [SerializeField] private Image playerHighlight;
    [Tooltip("Shown when this row/column is active and it's the CPU's turn. Configure its own color/sprite/effect (e.g. FlashColor) directly on this Image.")]
    [SerializeField] private Image cpuHighlight;

    [Tooltip("Ikonka bonusoveho typu (napr. flaska pro Ultimate) - prekryva cislo, zjevi se jen kdyz bunka MA bonus.")]
    [SerializeField] private Image bonusIconImage;

    [Tooltip("When off, digit sprites render at their original baked colors (no black/red sign tinting). Data below (digitSprites/negativeDigitTints) stays intact for later.")]
    [SerializeField] private bool colorCodeNumbersBySign = false;
    [Tooltip("Optional: a NumberSpriteSet asset (multi-set sheet, e.g. Numbers.png) - if assigned, this is used INSTEAD of the manual digitSprites array below, and its currentSet decides the style for every digit.")]
    [SerializeField] private NumberSpriteSet numberSpriteSet;

    [Tooltip("When on, positive and negative numbers use DIFFERENT SPRITE SETS from numberSpriteSet (e.g. a 'positive set' and a 'negative set' with their own art/font), instead of just tinting the same sprite a different color. Configure which set is which directly on the NumberSpriteSet asset (Positive Set / Negative Set fields). Independent of colorCodeNumbersBySign - both can be combined.")]
    [SerializeField] private bool useSeparateSpriteSetsBySign = false;

    public RectTransform RectTransform
    {
        get
        {
            if (rectTransform != null)
                return rectTransform;

            // Caches the cast so later reads skip the lookup. It is null if the object has no
            // RectTransform.
            return rectTransform = transform as RectTransform;
        }
    }

    public Image TurnHighlight(bool isPlayer)
    {
        // Returns the highlight Image for whoever's turn it is, so callers can style or animate it
        // without knowing which field holds it.
        return isPlayer ? playerHighlight : cpuHighlight;
    }

    private void Awake()
    {
        rectTransform = transform as RectTransform;

        // Makes sure the number displays start active. After this they are shown or hidden through
        // each component's enabled flag, except numberText, which SetBonusIcon and
        // HideNumberDisplay deactivate as a whole.
        if (numberImage != null) numberImage.gameObject.SetActive(true);
        if (numberImageTens != null) numberImageTens.gameObject.SetActive(true);
        if (numberText != null) numberText.gameObject.SetActive(true);
    }

    public void SetBonusIcon(Sprite icon)
    {
        // -1 means no bonus type, so this overload never attaches a tooltip.
        SetBonusIcon(icon, -1, null);
    }

    /// <summary>Ikona s cislem bonusu, ale bez tooltipu (napr. pro padajici kopii pole).</summary>
    public void SetBonusIcon(Sprite icon, int bonusTypeIndex)
    {
        SetBonusIcon(icon, bonusTypeIndex, null);
    }

    public void SetBonusIcon(Sprite icon, int bonusTypeIndex, GameObject tooltipPrefab)
    {
        // Without an icon Image the method does nothing, so no bonus index is stored and no
        // tooltip refresh is possible.
        if (bonusIconImage == null) return;

        // The stored index and prefab are kept only while an icon is set.
        // RefreshBonusTooltipLocalization reads them to rebuild the tooltip later.
        _bonusTypeIndex = icon != null ? bonusTypeIndex : -1;
        _bonusTooltipPrefab = icon != null ? tooltipPrefab : null;

        bonusIconImage.sprite = icon;
        bonusIconImage.gameObject.SetActive(icon != null);

        if (icon != null)
        {
            // The icon takes the number's place. Clearing the icon does not turn the digits back
            // on here; Initialize or SetState does that.
            if (numberImage != null) numberImage.enabled = false;
            if (numberImageTens != null) numberImageTens.enabled = false;
            if (numberText != null) numberText.gameObject.SetActive(false);
        }

        if (icon != null && bonusTypeIndex >= 0 && tooltipPrefab != null)
        {
            // The tooltip component is looked up by type name at runtime, so this code compiles
            // without a direct reference to it. If the lookup returns null, the tooltip steps are
            // skipped.
            System.Type hoverTooltipType = System.Type.GetType("MelvaRex.UI.HoverTooltip, Assembly-CSharp");
            if (hoverTooltipType != null)
            {
                // The icon must receive raycasts for hover events to reach the tooltip component.
                bonusIconImage.raycastTarget = true;
                Component tooltip = bonusIconImage.GetComponent(hoverTooltipType);
                if (tooltip == null)
                    tooltip = bonusIconImage.gameObject.AddComponent(hoverTooltipType);

                ((Behaviour)tooltip).enabled = true;
                // Sets the tooltip's prefab field and then passes it the localized title and body
                // for this bonus index, both by reflection.
                hoverTooltipType.GetField("tooltipPrefab").SetValue(tooltip, tooltipPrefab);

                (string title, string body) = MelvaRex.Utils.Singleton<MelvaRex.LocalizationManager>.Instance.GetBonusTooltip(bonusTypeIndex, null);
                hoverTooltipType.GetMethod("SetBonusStyle").Invoke(tooltip, new object[] { title, body });
            }
        }
        else if (icon == null)
        {
            // Disable tooltip when icon is removed
            System.Type hoverTooltipType = System.Type.GetType("MelvaRex.UI.HoverTooltip, Assembly-CSharp");
            // The tooltip is only disabled, not removed, so a later SetBonusIcon call can enable
            // it again.
            if (hoverTooltipType != null)
            {
                Component tooltip = bonusIconImage.GetComponent(hoverTooltipType);
                if (tooltip != null)
                    ((Behaviour)tooltip).enabled = false;
            }
        }

        // Receives -1 when the icon is cleared, so the idle motion follows the current bonus
        // state.
        ApplyBonusIdleAnimation(icon != null ? bonusTypeIndex : -1);
    }

    /// <summary>
    /// Idle motion for the bonus icon. See BonusIdleAnimation. A no-op if the
    /// icon Image is missing.
    /// </summary>
    private void ApplyBonusIdleAnimation(int bonusTypeIndex)
    {
        if (bonusIconImage == null) return;
        // The animation is attached to the icon's GameObject, so it only shows while that object
        // is active.
        BonusIdleAnimation.Apply(bonusIconImage.gameObject, bonusTypeIndex);
    }

    /// <summary>
    /// Re-resolves this cell's bonus-icon tooltip text from the current localization.
    /// Call this when the active language changes so an inactive tooltip instance
    /// doesn't keep showing the language it was last shown in.
    /// </summary>
    public void RefreshBonusTooltipLocalization()
    {
        // Skips cells with no bonus or no tooltip prefab, since they have no localized text to
        // refresh.
        if (_bonusTypeIndex < 0 || _bonusTooltipPrefab == null)
            return;

        // Calls SetBonusIcon again with the current sprite and stored values, which fetches the
        // title and body again from the localization manager.
        SetBonusIcon(bonusIconImage != null ? bonusIconImage.sprite : null, _bonusTypeIndex, _bonusTooltipPrefab);
    }
    public void Initialize(int value)
    {
        // The absolute value picks the digits, and the sign only picks colors or sprite sets. For
        // example, -12 gives absValue 12, isNegative true, isDoubleDigit true, ones 2 and tens 1.
        int absValue = Mathf.Abs(value);
        bool isNegative = value < 0;
        // Values of 100 or more are not double-digit here. In image mode they show only the ones
        // digit (for example, 105 shows a single 5), while the text shows the full absolute value.
        bool isDoubleDigit = absValue >= 10 && absValue <= 99;
        int onesDigit = Mathf.Clamp(absValue % 10, 0, 9);
        int tensDigit = Mathf.Clamp((absValue / 10) % 10, 0, 9);

        Color digitTint = Color.white;
        // With sign coloring off, the tint stays white, so sprites keep the colors they were drawn
        // with.
        if (colorCodeNumbersBySign)
        {
            digitTint = isNegative ? negativeDigitTint : positiveDigitTint;
        }

        if (numberImage != null)
        {
            // Sprite source, in order of priority: the NumberSpriteSet asset (sign-specific sets
            // if enabled), then the digitSprites array. An index past the array's end gives null,
            // which hides the image.
            Sprite sprite = numberSpriteSet != null
                ? (useSeparateSpriteSetsBySign ? numberSpriteSet.GetSprite(onesDigit, isNegative) : numberSpriteSet.GetSprite(onesDigit))
                : (onesDigit < digitSprites.Length ? digitSprites[onesDigit] : null);
            numberImage.sprite = sprite;
            // The image shows only in image mode and only with a valid sprite.
            numberImage.enabled = useNumberImageMode && sprite != null;
            numberImage.color = digitTint;

            RectTransform ones = numberImage.rectTransform;
            // For 7, the ones digit sits at the center at scale 1. For 47, it moves to
            // onesDigitOffset and shrinks to doubleDigitScale.
            ones.anchoredPosition = isDoubleDigit ? onesDigitOffset : Vector2.zero;
            ones.localScale = Vector3.one * (isDoubleDigit ? doubleDigitScale : 1f);
        }

        if (numberImageTens != null)
        {
            // One-digit values give the tens image a null sprite, so the enabled check below hides
            // it.
            Sprite tensSprite = !isDoubleDigit
                ? null
                : (numberSpriteSet != null
                    ? (useSeparateSpriteSetsBySign ? numberSpriteSet.GetSprite(tensDigit, isNegative) : numberSpriteSet.GetSprite(tensDigit))
                    : (tensDigit < digitSprites.Length ? digitSprites[tensDigit] : null));
            numberImageTens.sprite = tensSprite;
            numberImageTens.enabled = useNumberImageMode && tensSprite != null;
            numberImageTens.color = digitTint;

            RectTransform tens = numberImageTens.rectTransform;
            // The offset and scale are always set, even when the image is hidden, so they are
            // already correct when a later value has two digits.
            tens.anchoredPosition = tensDigitOffset;
            tens.localScale = Vector3.one * doubleDigitScale;
        }

        if (numberText != null)
        {
            // The text shows no minus sign; negative values are marked only by
            // negativeNumberColor.
            numberText.text = absValue.ToString();
            numberText.gameObject.SetActive(true);
            // The text object is kept active in both modes, and only its enabled flag decides
            // whether it renders.
            numberText.enabled = !useNumberImageMode;

            Color color = isNegative ? negativeNumberColor : positiveNumberColor;
            // Alpha is forced to 1 so a partly transparent color set in the Inspector cannot make
            // the number faint.
            color.a = 1f;
            numberText.color = color;
        }
    }

    public void HideNumberDisplay()
    {
        if (numberImage != null)
        {
            numberImage.enabled = false;
        }

        if (numberImageTens != null)
        {
            numberImageTens.enabled = false;
        }

        if (numberText != null)
        {
            // The text is deactivated as a whole GameObject, unlike the images. Initialize or
            // SetState reactivates it.
            numberText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Changes only whether the FlashColor effect runs on both highlights. Which highlight is
    /// visible is set by SetHighlightOnly or SetState.
    /// </summary>
    public void SetHighlightsActive(bool active)
    {
        if (playerHighlight != null)
        {
            FlashColor flash = playerHighlight.GetComponent<FlashColor>();
            if (flash != null)
            {
                flash.SetFlashActive(active);
            }
        }

        if (cpuHighlight != null)
        {
            FlashColor flash = cpuHighlight.GetComponent<FlashColor>();
            if (flash != null)
            {
                flash.SetFlashActive(active);
            }
        }
    }

    public void SetHighlightOnly(bool active, bool isPlayerTurn)
    {
        // At most one highlight is visible at a time, and none when active is false. The
        // background and digits are left unchanged.
        bool showPlayer = active && isPlayerTurn;
        bool showCpu = active && !isPlayerTurn;

        if (playerHighlight != null)
        {
            playerHighlight.gameObject.SetActive(showPlayer);
        }

        if (cpuHighlight != null)
        {
            cpuHighlight.gameObject.SetActive(showCpu);
        }
    }

    /// <summary>Stav bez zvyrazneni tahu: ztlumene (dim) i sebrane pole stoji mimo aktivni radu.</summary>
    public void SetState(bool taken, bool dim)
    {
        SetState(taken, false, false);
    }

    /// <summary>
    /// The background shows the taken state, and a highlight appears only on untaken active cells,
    /// on the current player's side. Numbers stay hidden while taken or while a bonus icon is
    /// active.
    /// </summary>
    public void SetState(bool taken, bool active, bool isPlayerTurn)
    {
        if (background != null)
            background.color = taken ? takenColor : normalColor;

        bool showPlayer = active && !taken && isPlayerTurn;
        bool showCpu = active && !taken && !isPlayerTurn;

        if (playerHighlight != null)
        {
            // Enabling the Image again is needed because PlayPickupAnimation leaves both highlight
            // Images disabled. After that, visibility is controlled only through the GameObject.
            playerHighlight.enabled = true;
            playerHighlight.gameObject.SetActive(showPlayer);
        }

        if (cpuHighlight != null)
        {
            cpuHighlight.enabled = true;
            cpuHighlight.gameObject.SetActive(showCpu);
        }



        // The icon's active state is the only sign that a bonus is shown, since SetBonusIcon
        // activates it only for a non-null sprite.
        bool showingBonusIcon = bonusIconImage != null && bonusIconImage.gameObject.activeSelf;

        if (numberImage != null)
            numberImage.enabled = !taken && !showingBonusIcon && useNumberImageMode && numberImage.sprite != null;

        if (numberImageTens != null)
            numberImageTens.enabled = !taken && !showingBonusIcon && useNumberImageMode && numberImageTens.sprite != null;

        if (numberText != null)
        {
            // Reactivates the text, which SetBonusIcon or HideNumberDisplay may have turned off,
            // and then controls it through enabled.
            numberText.gameObject.SetActive(true);
            numberText.enabled = !taken && !showingBonusIcon && !useNumberImageMode;
        }
    }

    [Header("Number Display Mode")]
    [SerializeField] private bool useNumberImageMode = true;
    [Tooltip("Index = digit 0-9 (abs value). Each sprite (t0..t9) has its own base color in the source art. Only used when Number Sprite Set above is not assigned.")]
    [SerializeField] private Sprite[] digitSprites = new Sprite[10];
    [Tooltip("Number Color Tints.")]
    [SerializeField] private Color positiveDigitTint = Color.green;
    [SerializeField] private Color negativeDigitTint = Color.red;

    [Header("Double-Digit Layout (image mode)")]
    [Tooltip("Local offset applied to the ones-digit image when showing a two-digit number (e.g. 12).")]
    [SerializeField] private Vector2 onesDigitOffset = new Vector2(20f, 0f);
    [Tooltip("Local offset applied to the tens-digit image when showing a two-digit number.")]
    [SerializeField] private Vector2 tensDigitOffset = new Vector2(-20f, 0f);
    [Tooltip("Uniform scale applied to both digit images when showing a two-digit number, so the pair fits inside the cell.")]
    [SerializeField] private float doubleDigitScale = 0.62f;

    [Header("Number Colors (text mode)")]
    [SerializeField] private Color positiveNumberColor = new Color(0.13f, 0.15f, 0.2f, 1f);
    [SerializeField] private Color negativeNumberColor = new Color(0.82f, 0.12f, 0.12f, 1f);

    [Header("Colors")]
    [SerializeField] private Color normalColor = Color.white;
    [SerializeField] private Color takenColor = new Color(0.92f, 0.92f, 0.92f);

    /// <summary>
    /// Set in Awake and used by the RectTransform property and CreateNumberFlyClone.
    /// </summary>
    private RectTransform rectTransform;
    /// <summary>
    /// -1 marks that no bonus tooltip is stored.
    /// </summary>
    private int _bonusTypeIndex = -1;
    private GameObject _bonusTooltipPrefab;

    /// <summary>
    /// One layer (background or highlight) to render into the pickup's temporary split halves.
    /// </summary>
    private struct LayerSource
    {
        /// <summary>
        /// Only the sprite and color are copied. Image type and material are not, so each split
        /// layer draws as a simple sprite.
        /// </summary>
        public Sprite sprite;
        public Color color;
    }

    /// <summary>Top/bottom half-mask containers for the temporary pair the pickup animation spawns.</summary>
    private struct SplitTarget
    {
        public RectTransform top;
        public RectTransform bottom;
        public CanvasGroup topGroup;
        public CanvasGroup bottomGroup;
        public Vector2 topStart;
        public Vector2 bottomStart;
        /// <summary>
        /// How far each half moves from its start position, in the parent's local units.
        /// </summary>
        public float travel;
    }

    /// <summary>
    /// Builds a UI-only copy of this cell's number/icon display (at the cell's position,
    /// using whichever display mode is currently active) as a child of <paramref name="parent"/>.
    /// </summary>
    public GameObject CreateNumberFlyClone(Transform parent)
    {
        // The root has zero size and acts only as a movable pivot. Each child copy sets its own
        // size.
        GameObject cloneObj = new GameObject("NumberFlyClone", typeof(RectTransform));
        cloneObj.transform.SetParent(parent, false);

        RectTransform cloneRT = cloneObj.GetComponent<RectTransform>();
        cloneRT.anchorMin = cloneRT.anchorMax = new Vector2(0.5f, 0.5f);
        cloneRT.pivot = new Vector2(0.5f, 0.5f);
        cloneRT.sizeDelta = Vector2.zero;
        // Places the clone at the cell's world position, so it lines up even when the parent is a
        // different container. It relies on rectTransform having been cached in Awake.
        cloneRT.position = rectTransform.position;

        // Priority: bonus icon first, then digit images, then text. Only one kind is copied.
        bool showingBonusIcon = bonusIconImage != null && bonusIconImage.gameObject.activeSelf && bonusIconImage.sprite != null;
        // The image mode is checked through the ones digit, since a one-digit value has no tens
        // sprite.
        bool usingDigitImages = !showingBonusIcon && useNumberImageMode && numberImage != null && numberImage.sprite != null;

        if (showingBonusIcon)
        {
            CloneImageInto(cloneObj.transform, bonusIconImage);
        }
        else if (usingDigitImages)
        {
            CloneImageInto(cloneObj.transform, numberImage);
            if (numberImageTens != null && numberImageTens.sprite != null)
            {
                CloneImageInto(cloneObj.transform, numberImageTens);
            }
        }
        else if (numberText != null)
        {
            // Text mode: copy the text, color and the layout/look settings of numberText.
            GameObject textObj = new GameObject("TextClone", typeof(RectTransform));
            textObj.transform.SetParent(cloneObj.transform, false);

            TextMeshProUGUI cloneText = textObj.AddComponent<TextMeshProUGUI>();
            cloneText.text = numberText.text;
            cloneText.color = numberText.color;
            cloneText.font = numberText.font;
            cloneText.fontSize = numberText.fontSize;
            cloneText.alignment = numberText.alignment;
            cloneText.enableAutoSizing = numberText.enableAutoSizing;
            cloneText.fontSizeMin = numberText.fontSizeMin;
            cloneText.fontSizeMax = numberText.fontSizeMax;
            cloneText.raycastTarget = false;

            RectTransform cloneTextRT = textObj.GetComponent<RectTransform>();
            RectTransform srcTextRT = numberText.rectTransform;
            cloneTextRT.anchorMin = cloneTextRT.anchorMax = new Vector2(0.5f, 0.5f);
            cloneTextRT.pivot = srcTextRT.pivot;
            // Copies the computed rect size rather than sizeDelta, since the source may use
            // stretched anchors that the center-anchored clone cannot share.
            cloneTextRT.sizeDelta = srcTextRT.rect.size;
            cloneTextRT.localPosition = srcTextRT.localPosition;
        }

        return cloneObj;
    }

    /// <summary>
    /// Duplicates one source digit/icon Image (sprite + tint + size + position)
    /// so the clone reads identically to the cell's own number display.
    /// </summary>
    private void CloneImageInto(Transform parent, Image source)
    {
        GameObject obj = new GameObject(source.name + "Clone", typeof(RectTransform));
        obj.transform.SetParent(parent, false);

        Image img = obj.AddComponent<Image>();
        img.sprite = source.sprite;
        img.color = source.color;
        // The copy does not receive raycasts, so it never blocks clicks on the board behind it.
        img.raycastTarget = false;
        img.preserveAspect = source.preserveAspect;
        img.type = source.type;
        img.material = source.material;

        RectTransform rt = obj.GetComponent<RectTransform>();
        RectTransform srcRT = source.rectTransform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = srcRT.pivot;
        // rect.size is used for the same reason as in the text copy: the clone is center-anchored,
        // so sizeDelta alone gives the full size.
        rt.sizeDelta = srcRT.rect.size;
        rt.localPosition = srcRT.localPosition;
        rt.localScale = Vector3.one;
    }

    /// <summary>
    /// Pickup effect: hides this cell's number display and highlights, builds two temporary
    /// half cards (top and bottom half-masks) that mirror the cell's background and active
    /// highlight, lifts the cell to the top of its sibling order and animates the halves apart
    /// while fading them out. At the end the halves are destroyed, the sibling order is restored,
    /// the background is shown in the taken color and the highlight flashing is re-enabled.
    /// </summary>
    public System.Collections.IEnumerator PlayPickupAnimation(float duration)
    {
        // Hide this cell's own number/highlight display for now - the temporary split slices
        // are what the player sees during the animation.
        if (numberImage != null) numberImage.enabled = false;
        if (numberImageTens != null) numberImageTens.enabled = false;
        if (numberText != null) numberText.enabled = false;

        // Both flashes are stopped during the split and restarted at the end.
        FlashColor playerFlash = playerHighlight != null ? playerHighlight.GetComponent<FlashColor>() : null;
        FlashColor cpuFlash = cpuHighlight != null ? cpuHighlight.GetComponent<FlashColor>() : null;
        if (playerFlash != null) playerFlash.SetFlashActive(false);
        if (cpuFlash != null) cpuFlash.SetFlashActive(false);

        // Checks the CPU highlight first, then the player's. SetState never activates both, so at
        // most one is active.
        Image activeHighlight = cpuHighlight != null && cpuHighlight.gameObject.activeSelf
            ? cpuHighlight
            : (playerHighlight != null && playerHighlight.gameObject.activeSelf ? playerHighlight : null);

        List<LayerSource> layers = new List<LayerSource>();
        if (background != null && background.sprite != null)
        {
            layers.Add(new LayerSource { sprite = background.sprite, color = background.color });
        }

        if (activeHighlight != null && activeHighlight.sprite != null)
        {
            layers.Add(new LayerSource { sprite = activeHighlight.sprite, color = activeHighlight.color });
        }

        // With no layer that has a sprite there is nothing to split, so the coroutine ends here
        // and the following steps do not run.
        if (layers.Count == 0)
            yield break;

        // If background is null, the non-empty layer list means activeHighlight supplied a layer,
        // so it is not null here.
        RectTransform originalRT = background != null ? background.rectTransform : activeHighlight.rectTransform;

        if (background != null)
            background.enabled = false;
        if (playerHighlight != null)
            playerHighlight.enabled = false;
        if (cpuHighlight != null)
            cpuHighlight.enabled = false;

        // Lift this cell above all sibling cells, during the animation only, so its halves
        // aren't rendered underneath a cell that happens to appear later in hierarchy.
        int originalSiblingIndex = transform.GetSiblingIndex();
        // The original index is restored after the loop, so the reordering is only temporary.
        transform.SetAsLastSibling();

        // The halves are created under the background's parent, in the same local space as the
        // cell's visuals.
        SplitTarget split = BeginSplitCombined(originalRT, layers);
        float elapsedTime = 0f;

        while (elapsedTime < duration)
        {
            // Uses the game clock's delta time rather than Unity's, so the split follows whatever
            // timing that clock applies.
            elapsedTime += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsedTime / duration);

            // The motion finishes at 55% of the duration, using the smootherstep curve 6x^5 -
            // 15x^4 + 10x^3. The fade runs from 40% to 75%. For example, at t = 0.5: motionT is
            // about 0.91 and easeT is about 0.99, fadeT is about 0.29, so alpha is about 0.80.
            float motionT = Mathf.Clamp01(t / 0.55f);
            float easeT = motionT * motionT * motionT * (motionT * (motionT * 6f - 15f) + 10f);
            float fadeT = Mathf.Clamp01((t - 0.4f) / 0.35f);
            float groupAlpha = 1f - Mathf.SmoothStep(0f, 1f, fadeT);

            // Both halves move apart by the same eased distance. With a cell 100 high, each ends
            // 90 units from where it started.
            split.top.anchoredPosition = split.topStart + Vector2.up * split.travel * easeT;
            split.bottom.anchoredPosition = split.bottomStart + Vector2.down * split.travel * easeT;
            split.topGroup.alpha = groupAlpha;
            split.bottomGroup.alpha = groupAlpha;

            yield return null;
        }

        // With a duration of zero or less, the loop never runs and the halves are removed right
        // after they are created.
        Destroy(split.top.gameObject);
        Destroy(split.bottom.gameObject);

        transform.SetSiblingIndex(originalSiblingIndex);

        if (background != null)
        {
            // The cell is left looking taken. The highlights stay disabled until SetState enables
            // them again.
            background.color = takenColor;
            background.enabled = true;
        }
        if (playerHighlight != null)
            playerHighlight.enabled = false;
        if (cpuHighlight != null)
            cpuHighlight.enabled = false;

        if (playerFlash != null) playerFlash.SetFlashActive(true);
        if (cpuFlash != null) cpuFlash.SetFlashActive(true);
    }

    private SplitTarget BeginSplitCombined(RectTransform originalRT, List<LayerSource> layers)
    {
        // Size, anchored position and scale are read from the source visual, so the halves cover
        // exactly where the cell was drawn.
        Vector2 fullSize = originalRT.rect.size;
        Vector2 centerPos = originalRT.anchoredPosition;
        Vector3 scale = originalRT.localScale;

        CanvasGroup topGroup;
        RectTransform top = CreateHalfMaskCombined("Split_Top", originalRT.parent, centerPos, fullSize, scale, layers, true, out topGroup);

        CanvasGroup bottomGroup;
        RectTransform bottom = CreateHalfMaskCombined("Split_Bottom", originalRT.parent, centerPos, fullSize, scale, layers, false, out bottomGroup);

        SplitTarget target;
        target.top = top;
        target.bottom = bottom;
        target.topGroup = topGroup;
        target.bottomGroup = bottomGroup;
        target.topStart = top.anchoredPosition;
        target.bottomStart = bottom.anchoredPosition;
        // The travel distance is 90% of the cell height. For example, a height of 80 gives 72.
        target.travel = fullSize.y * 0.9f;
        return target;
    }

    private RectTransform CreateHalfMaskCombined(string objName, Transform parent, Vector2 centerPos, Vector2 fullSize, Vector3 scale, List<LayerSource> layers, bool top, out CanvasGroup group)
    {
        GameObject maskObj = new GameObject(objName, typeof(RectTransform));
        maskObj.transform.SetParent(parent, false);

        RectTransform maskRT = maskObj.GetComponent<RectTransform>();
        maskRT.anchorMin = maskRT.anchorMax = new Vector2(0.5f, 0.5f);
        maskRT.pivot = new Vector2(0.5f, 0.5f);
        maskRT.localScale = scale;

        // Each mask is half the cell's height, placed a quarter-height above or below the center.
        // For a cell 80 high: each mask is 40 high at +20 or -20.
        float quarterH = fullSize.y * 0.25f;
        maskRT.sizeDelta = new Vector2(fullSize.x, fullSize.y * 0.5f);
        maskRT.anchoredPosition = centerPos + new Vector2(0f, top ? quarterH : -quarterH);

        // RectMask2D clips the full-size layers to this half. The CanvasGroup lets the animation
        // fade every layer in the half at once.
        maskObj.AddComponent<RectMask2D>();
        group = maskObj.AddComponent<CanvasGroup>();

        // Layers are added in list order, so the highlight, added after the background, draws on
        // top of it.
        foreach (LayerSource layer in layers)
        {
            GameObject obj = new GameObject("Layer", typeof(RectTransform));
            obj.transform.SetParent(maskObj.transform, false);

            RectTransform rt = obj.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Each layer keeps the full cell size, so the mask shows exactly one half of the
            // original image rather than a squashed copy.
            rt.sizeDelta = fullSize;

            // Shift the layer back onto the original cell center, so the top mask crops it
            // to its top half and the bottom mask to its bottom half.
            rt.anchoredPosition = new Vector2(0f, top ? -quarterH : quarterH);

            Image img = obj.AddComponent<Image>();
            img.sprite = layer.sprite;
            img.color = layer.color;
            img.raycastTarget = false;
        }

        // The caller moves this container, and its clipped layers move with it.
        return maskRT;
    }
}
