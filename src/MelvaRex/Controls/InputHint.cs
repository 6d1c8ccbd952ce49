using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MelvaRex.Controls
{
    // Sits on a little badge and shows the right button or key next to the thing
    // it names. Follows both the control scheme and the active pad brand.
    [ExecuteAlways]
    public class InputHint : MonoBehaviour
    {
        /// <summary>
        /// Action follows the live binding, Binding shows one fixed encoded binding, and Manual
        /// shows keyboardLabel or padControlIndex depending on the scheme.
        /// </summary>
        public enum Source { Action, Manual, Binding }

        [SerializeField] Source source;
        [SerializeField] int fixedBinding;

        [Header("Podle akce")]
        [SerializeField] InputActionId action = InputActionId.MenuCancel;
        [Tooltip("Ktery slot akce se ma ukazat (1 = hlavni).")]
        [SerializeField] int slot = 1;

        [Header("Pevna napoveda")]
        [Tooltip("Co ukazat na klavesnici (napr. TAB).")]
        [SerializeField] string keyboardLabel = "TAB";
        [Tooltip("Index prvku ovladace (viz KeyBinds) - napr. 3 = Y, 13 = SELECT.")]
        [SerializeField] int padControlIndex = 3;

        [Header("Co prekreslovat")]
        [SerializeField] Image badgeImage;
        [Tooltip("Volitelny samostatny obrazek ovladace; umoznuje stejne rozlozeni jako slot vazby.")]
        [SerializeField] Image padImage;
        [SerializeField] TMP_Text badgeText;
        [Tooltip("Obrazek rameccku pro klavesnici (prazdne = necha se ten, co uz na obrazku je).")]
        [SerializeField] Sprite keyboardSprite;
        [Tooltip("Co schovat, kdyz se hraje na ovladac - napr. ikonka mysi vedle napovedy.")]
        [SerializeField] GameObject hideOnGamepad;
        [Tooltip("Nepovinne - popisek pod mysi s nazvem tlacitka/klavesy. Prazdne = najde se na tomhle objektu, kdyz tam je.")]
        [SerializeField] MelvaRex.UI.HoverTooltip labelTooltip;

        [Header("Vzhled popisku")]
        [Tooltip("Zapnute = velikost pisma si komponenta dopocita sama podle velikosti odznaku. Vypnute = NESAHNE na nic a plati tve nastaveni ze sceny.")]
        [SerializeField] bool autoFitText = true;
        [Tooltip("Podil vysky odznaku, ktery zabere pismo, kdyz se Max Font Size nechá na 0.")]
        [SerializeField, Range(0.1f, 0.6f)] float fontSizeRatio = 0.34f;
        [Tooltip("Nejvetsi velikost pisma. 0 = spocitat z vysky odznaku (viz Font Size Ratio).")]
        [SerializeField] float maxFontSize = 0;
        [Tooltip("Vnitrni okraj jako podil vysky odznaku - aby text nelezel na hranach klavesy.")]
        [SerializeField, Range(0f, 0.4f)] float paddingRatio = 0.20f;
        [Tooltip("Pod tuhle velikost uz se pismo nezmensi, i kdyby se nevesло.")]
        [SerializeField] float minFontSize = 9f;

        // What the badge looked like as a keyboard key, so it can be put back after it
        // has been a plain pad glyph for a while.
        bool _padIconApplied;
        Image.Type _keyboardImageType;
        bool _keyboardPreserveAspect;

        LocalizationManager _languageSource;

        // Read-only views for the rebinding dialog, which needs the exact same artwork.
        internal Sprite KeyboardSprite => keyboardSprite;
        internal TMP_FontAsset KeyboardFont => badgeText != null ? badgeText.font : null;

        void Awake()
        {
            if (badgeImage == null) badgeImage = GetComponent<Image>();
            if (badgeText == null) badgeText = GetComponentInChildren<TMP_Text>(true);
            // Whatever sprite the badge has at wake-up becomes the keyboard keycap, so later
            // refreshes can switch back to it.
            if (keyboardSprite == null && badgeImage != null) keyboardSprite = badgeImage.sprite;
            if (labelTooltip == null) labelTooltip = GetComponent<MelvaRex.UI.HoverTooltip>();
        }

        // The keyboard size button art is blocky pixel art, so when it turns into a pad
        // glyph it needs the same Simple/auto-size treatment the binding picker slots get.
        void ApplyBadgeShape(bool padIcon)
        {
            if (padIcon)
            {
                // The keyboard settings are captured only on the first switch to a pad icon.
                // Capturing on every call would record the pad settings and overwrite the
                // originals.
                if (!_padIconApplied)
                {
                    _keyboardImageType = badgeImage.type;
                    _keyboardPreserveAspect = badgeImage.preserveAspect;
                    _padIconApplied = true;
                }
                badgeImage.type = Image.Type.Simple;
                badgeImage.preserveAspect = true;
            }
            else if (_padIconApplied)
            {
                badgeImage.type = _keyboardImageType;
                badgeImage.preserveAspect = _keyboardPreserveAspect;
                _padIconApplied = false;
            }
        }
        void OnEnable()
        {
            KeyBinds.SchemeChanged += HandleSchemeChanged;
            // The localization singleton is looked up only in play mode, so edit-mode previews
            // never create or reach it.
            _languageSource = Application.isPlaying ? MelvaRex.Utils.Singleton<LocalizationManager>.Instance : null;
            if (_languageSource != null) _languageSource.OnLanguageChanged += Refresh;
            // Refreshing on enable catches scheme or language changes that happened while
            // disabled, because the events were unsubscribed then.
            Refresh();
        }

        void OnDisable()
        {
            KeyBinds.SchemeChanged -= HandleSchemeChanged;
            // The handler is removed from the same instance it was added to, even if the singleton
            // has changed since.
            if (_languageSource != null) _languageSource.OnLanguageChanged -= Refresh;
            _languageSource = null;
        }

        void HandleSchemeChanged(InputScheme scheme) { Refresh(); }

        // The manual label is still the v1 author-facing field. The readable label is
        // resolved from its parsed enum name, matching KeyBinds.FullLabel's custom layer.
        string ManualKeyboardFullLabel()
        {
            // Spaces are stripped and case is ignored, so "up arrow" parses as UpArrow. Text that
            // does not parse is shown unchanged.
            if (!string.IsNullOrEmpty(keyboardLabel) &&
                Enum.TryParse(keyboardLabel.Replace(" ", ""), true, out UnityEngine.InputSystem.Key key) &&
                key != UnityEngine.InputSystem.Key.None)
            {
                return KeyBinds.FullLabel((int)key);
            }
            return keyboardLabel;
        }

        public void SetAction(InputActionId newAction)
        {
            source = Source.Action;
            action = newAction;
            // A new action always resets to the main slot.
            slot = 1;
            Refresh();
        }

        public void SetBinding(int binding)
        {
            source = Source.Binding;
            fixedBinding = binding;
            Refresh();
        }

        public void Refresh()
        {
            // With nothing to draw into, the scheme is not read and the tooltip is not updated
            // either.
            if (badgeImage == null && badgeText == null) return;

            // In edit mode this uses the default scheme rather than live input
            // state, so the scene preview is deterministic.
            InputScheme scheme = Application.isPlaying ? KeyBinds.ActiveScheme : default(InputScheme);

            InputGlyph glyph;
            string fullLabel;
            if (source == Source.Binding)
            {
                glyph = InputGlyphs.For(fixedBinding);
                fullLabel = KeyBinds.FullLabel(fixedBinding);
            }
            else if (source == Source.Action)
            {
                int bound = KeyBinds.Get(scheme, action, slot);
                // Same reasoning as RebindDialog.Refresh. Without the fallback, an
                // unset badge here showed a keyboard outline with no letter at all.
                if (KeyBinds.IsUnset(bound))
                {
                    int other = KeyBinds.Get(scheme, action, slot == 1 ? 2 : 1);
                    if (!KeyBinds.IsUnset(other)) bound = other;
                }
                glyph = InputGlyphs.For(bound);
                fullLabel = KeyBinds.FullLabel(bound);
            }
            else if (scheme == InputScheme.Gamepad)
            {
                // The Manual source picks a pad index and encodes it only on the gamepad scheme.
                // On keyboard it shows the raw keyboardLabel.
                int bound = KeyBinds.EncodePad(padControlIndex);
                glyph = InputGlyphs.For(bound);
                fullLabel = KeyBinds.FullLabel(bound);
            }
            else
            {
                glyph = new InputGlyph { label = keyboardLabel, color = Color.white, sprite = null, isPad = false };
                fullLabel = ManualKeyboardFullLabel();
            }

            // On a pad the glyph is already that button, so the readable name is
            // what belongs in the hover text.
            if (labelTooltip != null) labelTooltip.tooltipText = fullLabel;

            // A pad binding without a sprite still counts as text, so it keeps the keycap and a
            // visible label.
            bool padIcon = glyph.isPad && glyph.sprite != null;
            if (badgeImage != null)
            {
                if (padImage != null)
                {
                    // Size buttons are deliberately fixed keycaps. A controller glyph
                    // needs the separate icon slot, while the original text/keyboard
                    // badge stays byte-for-byte in the same layout.
                    badgeImage.sprite = keyboardSprite;
                    badgeImage.color = Color.white;
                    badgeImage.enabled = !padIcon;
                    padImage.sprite = padIcon ? glyph.sprite : null;
                    padImage.color = glyph.color;
                    padImage.preserveAspect = true;
                    padImage.enabled = padIcon;
                    if (badgeText != null) badgeText.enabled = !padIcon;
                }
                else
                {
                    // Without a separate pad slot, the badge image itself switches sprites.
                    // ApplyBadgeShape then swaps its type and aspect and restores them on the way
                    // back.
                    badgeImage.sprite = padIcon ? glyph.sprite : keyboardSprite;
                    // Pad face buttons keep their own identity colour while the
                    // badge shape stays consistent.
                    badgeImage.color = glyph.isPad ? glyph.color : Color.white;
                    ApplyBadgeShape(padIcon);
                }
            }
            // This uses isPad rather than the scheme, so a fixed keyboard binding keeps the mouse
            // icon even while on a pad.
            if (hideOnGamepad != null) hideOnGamepad.SetActive(!glyph.isPad);

            if (badgeText != null)
            {
                badgeText.text = glyph.label;
                // Black only where it sits on the pale button sprite, never on a logo.
                badgeText.color = glyph.isPad && !string.IsNullOrEmpty(glyph.label) &&
                    glyph.sprite != null && glyph.sprite.name == "glyph_button"
                        ? new Color(0.08f, 0.10f, 0.15f) : Color.white;
                ApplyBadgeTextFit();
            }
        }

        // Fits the label to the badge: auto-size between the minimum and a size
        // derived from the badge height, on one line, centred inside a margin.
        void ApplyBadgeTextFit()
        {
            if (badgeText == null || !autoFitText) return;

            float badgeHeight = 0f;
            var badgeRect = badgeImage != null ? (RectTransform)badgeImage.transform : transform as RectTransform;
            if (badgeRect != null) badgeHeight = badgeRect.rect.height;
            // An unlaid-out rect in edit mode or on the first frame reports about zero height, so
            // 56 is used instead. At the default ratios that gives a max of 19.04 and padding of
            // 11.2.
            if (badgeHeight <= 1f) badgeHeight = 56f;

            float fontSizeCap = maxFontSize > 0f ? maxFontSize : badgeHeight * fontSizeRatio;
            float padding = badgeHeight * paddingRatio;

            badgeText.enableAutoSizing = true;
            // Min is clamped to max so that a tiny badge cannot end up with min above max. For
            // example, fontSizeCap 6 against min 9 gives a range of 6 to 6.
            badgeText.fontSizeMin = Mathf.Min(minFontSize, fontSizeCap);
            badgeText.fontSizeMax = fontSizeCap;
            // Vertical margins are three quarters of the horizontal ones, because keycaps have
            // less room above and below the text.
            badgeText.margin = new Vector4(padding, padding * 0.75f, padding, padding * 0.75f);
            badgeText.textWrappingMode = TextWrappingModes.NoWrap;
            badgeText.overflowMode = TextOverflowModes.Overflow;
            badgeText.alignment = TextAlignmentOptions.Center;
        }
    }
}
