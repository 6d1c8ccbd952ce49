/*
 * Loads a localized text resource and turns each of its lines into a UI row (text, header, spacer,
 * image or bonus card) under one container. The container stays invisible until the layout is
 * rebuilt one frame later, and the measured height is then cached for scrolling. The rows then
 * either scroll upward on their own, with pause, speed control and completion callbacks, or a
 * ScrollRect is driven from player input toward a smoothed target position. OnEnable and a
 * language change both run the same sequence: hide, rebuild, then deferred measuring. Update does
 * nothing until that sequence sets _layoutReady.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MelvaRex.Utils;
using MelvaRex.Controls;

namespace MelvaRex.Screen
{
    public class ScrollingTextController : MonoBehaviour
    {
        /// <summary>
        /// Parent of all generated rows. Every rebuild destroys its children, and in auto-scroll
        /// mode its anchoredPosition is moved every frame.
        /// </summary>
        public RectTransform contentContainer;
        public GameObject textLinePrefab;
        public GameObject headerLinePrefab;
        public GameObject spacerPrefab;
        public GameObject imageLinePrefab;

        /// <summary>
        /// Base resource name; the loader appends "_" and the language code, so "credits" becomes
        /// "credits_en".
        /// </summary>
        public string textResourcePath = "credits";

        [Tooltip("Velikost obrazku z [IMG:] PRO TUHLE OBRAZOVKU (0 = nechat tak, jak je v prefabu ImageLine).\n\nPrefab je SDILENY mezi titulky a napovedou - kdyz se zvetsi kvuli jedne, rozbije to druhou. Tohle je ta spravna cesta, jak je odlisit. Vyska u konkretniho obrazku ([IMG:foot|120]) ma porad prednost.")]
        public Vector2 defaultImageSize = Vector2.zero;
        public string imagesResourceFolder = "CreditsImages";

        [Header("Auto-scroll (Credits)")]
        public float scrollSpeed = 60f;
        /// <summary>
        /// Extra distance below the panel where the content starts, so the first row enters from
        /// off screen.
        /// </summary>
        public float startOffsetBelow = 100f;
        /// <summary>
        /// Applied as speedStep * 5 per second of holding, so the default of 20 changes the speed
        /// by 100 px/s each second.
        /// </summary>
        public float speedStep = 20f;
        public float minScrollSpeed = 10f;
        public float maxScrollSpeed = 300f;

        [Tooltip("Kolik pixelu PRED skutecnym koncem scrollovani (viz endOnComplete) se ma spustit OnScrollNearComplete - hodi se napr. pro fade-out hudby JESTE PRED koncem titulku, ne az po nem.")]
        public float nearCompleteThreshold = 250f;

        [Tooltip("Kdyz zapnuto, po doscrollovani celeho obsahu MIMO panel se scrollovani UKONCI (viz OnScrollComplete) misto aby zacalo dokola od zacatku. Hodi se pro Credits (jednorazovy prubeh); pro Help (rucni/opakovane scrollovani) nechat vypnute.")]
        public bool endOnComplete = false;

        /// <summary>Volano, jen kdyz je zapnute endOnComplete a obsah dojede uplne nahoru z panelu. Sem navesit prechod (napr. ScreenManager.BackToMenu).</summary>
        public System.Action OnScrollComplete;

        /// <summary>Volano (je-li endOnComplete zapnute) o nearCompleteThreshold pixelu drive nez OnScrollComplete - nejvyse jednou za prubeh.</summary>
        public System.Action OnScrollNearComplete;

        [Header("Manualni scrollovani (Help)")]
        [Tooltip("Kdyz zapnuto, obsah NEJEDE sam - hrac ho scrolluje sam. Vyzaduje ScrollRect na tomto objektu.")]
        public bool manualScrollMode = false;
        public ScrollRect scrollRect;

        [Tooltip("Rychlost plynuleho scrollovani drzenou klavesou/packou (pixelu za sekundu).")]
        public float manualScrollSpeed = 900f;

        [Tooltip("O kolik procent vysky okna skoci jedno strankovani (PageUp/PageDown, LB/RB).")]
        [Range(0.2f, 1f)]
        public float pageStepFraction = 0.85f;

        [Tooltip("Jak rychle scroll dojede na cil - vetsi cislo = svizneji. 0 = skokem bez animace.")]
        public float scrollSmoothing = 12f;

        [Tooltip("O kolik pixelu posune obsah JEDEN zarez kolecka mysi. Mensi cislo = pomalejsi scrollovani koleckem.")]
        public float wheelScrollStep = 140f;

        /// <summary>
        /// Normalized position that manual scrolling eases toward. All input edits this value,
        /// never the ScrollRect directly.
        /// </summary>
        float _targetNormalized = 1f; // 1 = nahore, 0 = dole
        /// <summary>
        /// Last position written to the ScrollRect. A difference from it means something else moved
        /// the view. It starts at -1, so it never matches a real position before the first
        /// assignment.
        /// </summary>
        float _lastAppliedNormalized = -1f;

        [Tooltip("Sipka/napoveda 'jde jeste nahoru' - schova se, kdyz jsme uplne nahore.")]
        public GameObject scrollUpIndicator;

        [Tooltip("Sipka/napoveda 'jde jeste dolu' - schova se, kdyz jsme uplne dole.")]
        public GameObject scrollDownIndicator;

        [Tooltip("Jak rychle sipky 'jde jeste nahoru/dolu' perutí (kmitu za sekundu). 0 = vypnuto.")]
        public float indicatorFlutterSpeed = 2.6f;

        [Tooltip("O kolik pixelu sipky perutí nahoru a dolu.")]
        public float indicatorFlutterDistance = 7f;

        bool _targetInitialized;

        bool _isPaused = false;
        bool _completed = false;
        bool _nearCompleteFired = false;
        /// <summary>
        /// Content height measured in InitLayoutDeferred. It is used for the auto-scroll start
        /// position, the manual scroll range and the indicator visibility.
        /// </summary>
        float _contentHeight;
        RectTransform _panelRect;

        /// <summary>
        /// Gates Update until the deferred layout pass has measured the content and positioned it.
        /// </summary>
        bool _layoutReady;
        /// <summary>
        /// CanvasGroup on the container whose alpha hides the rows while they are rebuilt.
        /// </summary>
        CanvasGroup _layoutVisibility;

        /// <summary>
        /// Pending deferred layout routine, kept so that a new rebuild or OnDisable can stop it
        /// before it runs.
        /// </summary>
        Coroutine _layoutRoutine;

        /// <summary>
        /// Resting positions of the two indicators, captured once so the flutter offset is always
        /// applied to a fixed base.
        /// </summary>
        Vector2 _upIndicatorRest;
        Vector2 _downIndicatorRest;
        bool _upRestCaptured;
        bool _downRestCaptured;

        [Header("Karty bonusu v napovede ([BONUS:n])")]
        public GameObject bonusCardPrefab;

        [Tooltip("Ikony bonusu ve STEJNEM poradi jako LevelData.BonusTypeNames (index 0 = Double ... 6 = TNT). Prazdne policko = bonus se v napovede neukaze.")]
        public Sprite[] bonusIcons;

        [Tooltip("Obrazek pro jeste neobjeveny bonus (otaznik).")]
        public Sprite unknownBonusIcon;

        // Pokud scrollovani zapnete mimo OnEnable, staci zavolat.
        void HideUntilLayoutReady()
        {
            // Stops a pending deferred layout pass so that an earlier one cannot reveal or
            // position content that is about to be replaced.
            if (_layoutRoutine != null)
            {
                StopCoroutine(_layoutRoutine);
            }

            if (contentContainer == null)
            {
                return;
            }

            // Reuses an existing CanvasGroup and adds one only when the container has none.
            if (_layoutVisibility == null)
            {
                _layoutVisibility = contentContainer.GetComponent<CanvasGroup>();
            }
            if (_layoutVisibility == null)
            {
                _layoutVisibility = contentContainer.gameObject.AddComponent<CanvasGroup>();
            }

            _layoutVisibility.alpha = 0f;
        }

        void Awake()
        {
            _panelRect = GetComponent<RectTransform>();
        }

        /// <summary>
        /// Resets all per-run state, so re-enabling the object starts the credits over and allows
        /// both callbacks to fire again.
        /// </summary>
        void OnEnable()
        {
            _isPaused = false;
            _completed = false;
            _nearCompleteFired = false;
            _layoutReady = false;

            HideUntilLayoutReady();

            if (contentContainer != null)
            {
                // Parks the content below the panel before the rows exist. On the first enable
                // _contentHeight is still 0, so Max gives 1. The real position is set after
                // measuring.
                contentContainer.anchoredPosition =
                    new Vector2(0f, -Mathf.Max(_contentHeight, 1f) - startOffsetBelow);
            }

            BuildContent();
            _layoutRoutine = StartCoroutine(InitLayoutDeferred());

            if (LocalizationManager.Instance != null)
            {
                // Subscribed only when the manager already exists at enable time. OnDisable
                // removes the same handler, so repeated enables do not stack subscriptions.
                LocalizationManager.Instance.OnLanguageChanged += HandleLanguageChanged;
            }
        }

        void OnDisable()
        {
            if (_layoutRoutine != null)
            {
                StopCoroutine(_layoutRoutine);
            }
            _layoutRoutine = null;

            if (LocalizationManager.Instance != null)
            {
                LocalizationManager.Instance.OnLanguageChanged -= HandleLanguageChanged;
            }
        }

        /// <summary>
        /// Repeats the OnEnable sequence, so a language switch rebuilds the rows from the new
        /// language file and restarts scrolling from the beginning.
        /// </summary>
        void HandleLanguageChanged()
        {
            _isPaused = false;
            _completed = false;
            _nearCompleteFired = false;
            _layoutReady = false;

            HideUntilLayoutReady();
            BuildContent();
            _layoutRoutine = StartCoroutine(InitLayoutDeferred());
        }

        IEnumerator InitLayoutDeferred()
        {
            // Waits one frame so the freshly instantiated rows exist for the layout system before
            // they are measured.
            yield return null; // 1 frame

            // Forcing the canvas update and an immediate layout rebuild makes rect.height reflect
            // all the new rows in this frame.
            Canvas.ForceUpdateCanvases();

            if (contentContainer != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(contentContainer);
            }

            _contentHeight = contentContainer != null
                ? contentContainer.rect.height
                : 0f;

            if (manualScrollMode)
            {
                // Pohled nahoru, aby text zacinal od zacatku.
                if (scrollRect != null)
                {
                    // Normalized position 1 is the top of a vertical ScrollRect.
                    scrollRect.verticalNormalizedPosition = 1f;
                    // Kolecko mysi obsluhuje UpdateManualScroll (wheelScrollStep), ne ScrollRect.
                    scrollRect.scrollSensitivity = 0f;
                }
                _targetNormalized = 1f;
                _targetInitialized = true;
                // Matching the position just written keeps the drift check in UpdateManualScroll
                // from treating this reset as a drag.
                _lastAppliedNormalized = 1f;
                UpdateScrollIndicators();
            }
            else
            {
                ResetScrollPosition();
            }

            _layoutReady = true;

            // Content is shown only after it has been positioned, so no frame displays it at a
            // stale spot.
            if (_layoutVisibility != null)      
            {
                _layoutVisibility.alpha = 1f;
            }

            _layoutRoutine = null;
        }

        void ResetScrollPosition()
        {
            if (contentContainer == null)
            {
                return;
            }

            contentContainer.anchoredPosition =
                new Vector2(0f, -_contentHeight - startOffsetBelow);
        }

        void Update()
        {
            // Flutter runs before every early return, so the indicators animate even while the
            // layout is pending or input is blocked.
            TickScrollIndicatorFlutter();

            if (contentContainer == null)
            {
                return;
            }

            if (!_layoutReady)
            {
                return;
            }

            if (_completed)
            {
                return;
            }

            if (manualScrollMode)
            {
                UpdateManualScroll();
                return;
            }

            // MenuConfirm toggles the pause, and the speed keys below still work while paused.
            if (KeyBinds.WasPressed(InputActionId.MenuConfirm, KeyBinds.InputContext.Screen))
            {
                _isPaused = !_isPaused;
            }

            // Down speeds up and Up slows down; Down wins when both are held. The speed stays
            // within minScrollSpeed and maxScrollSpeed.
            if (KeyBinds.IsHeld(InputActionId.MenuDown, KeyBinds.InputContext.Screen))
            {
                scrollSpeed = Mathf.Clamp(
                    scrollSpeed + speedStep * Time.unscaledDeltaTime * 5f,
                    minScrollSpeed,
                    maxScrollSpeed
                );
            }
            else if (KeyBinds.IsHeld(InputActionId.MenuUp, KeyBinds.InputContext.Screen))
            {
                scrollSpeed = Mathf.Clamp(
                    scrollSpeed - speedStep * Time.unscaledDeltaTime * 5f,
                    minScrollSpeed,
                    maxScrollSpeed
                );
            }

            if (_isPaused)
            {
                return;
            }

            // Uses unscaled time, so scrolling continues when Time.timeScale is 0.
            contentContainer.anchoredPosition +=
                new Vector2(0f, scrollSpeed * Time.unscaledDeltaTime);

            // Falls back to 1080 pixels when no RectTransform was found in Awake.
            float panelHeight = _panelRect != null
                ? _panelRect.rect.height
                : 1080f;

            // With a 1080 panel and the default threshold of 250, this fires once the content's y
            // passes 830, which is 250 px before completion. The flag limits it to one call per
            // run.
            if (endOnComplete && !_nearCompleteFired && !_completed &&
                contentContainer.anchoredPosition.y > panelHeight - nearCompleteThreshold)
            {
                _nearCompleteFired = true;
                OnScrollNearComplete?.Invoke();
            }

            // The content started at -height - offset, so y passing the panel height means it has
            // moved past the top.
            if (contentContainer.anchoredPosition.y > panelHeight)
            {
                if (endOnComplete)
                {
                    _completed = true;
                    OnScrollComplete?.Invoke();
                }
                else
                {
                    // Without endOnComplete the content jumps back below the panel and scrolls
                    // again in a loop.
                    ResetScrollPosition();
                }
            }
        }

        /// <summary>
        /// Hrac scrolluje sam (rezim manualScrollMode). Kazdy vstup jen upravi CIL, a obsah si
        /// k nemu prikracuje sam (Lerp pres scrollSmoothing) – takze pomale scrollovani i
        /// jednotlive odskoky jsou plynule misto skoku.
        /// </summary>
        void UpdateManualScroll()
        {
            if (scrollRect == null)
            {
                return;
            }

            // While the Screen input context is not allowed, no input is read and no easing is
            // done, but the indicators still track the current position.
            if (!KeyBinds.Allows(KeyBinds.InputContext.Screen))
            {
                UpdateScrollIndicators();
                return;
            }

            if (!_targetInitialized)
            {
                _targetNormalized = scrollRect.verticalNormalizedPosition;
                _targetInitialized = true;
            }

            // A drag, inertia, or a position that differs from the last written value by more than
            // 0.0005 means the ScrollRect moved on its own. The target adopts that position so the
            // easing does not pull against the player.
            if (scrollRect.velocity.sqrMagnitude > 1f ||
                Mathf.Abs(scrollRect.verticalNormalizedPosition - _lastAppliedNormalized) > 0.0005f)
            {
                _targetNormalized = scrollRect.verticalNormalizedPosition;
            }

            float viewportHeight = scrollRect.viewport != null
                ? scrollRect.viewport.rect.height
                : 600f;
            // Converts pixels to normalized units. The floor of 1 avoids dividing by zero when the
            // content fits in the viewport. For example, 2600 px of content in a 600 px viewport
            // gives 2000.
            float scrollable = Mathf.Max(1f, _contentHeight - viewportHeight);

            // Kolecko mysi.
            var mouse = KeyBinds.MouseFor(KeyBinds.InputContext.Screen);
            if (mouse != null)
            {
                float wheel = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(wheel) > 0.01f)
                {
                    // The step is the notch fraction |wheel| / 120, capped at 1 and signed. A
                    // reading of 120 moves by wheelScrollStep, so 140 px of a 2000 px range is
                    // 0.07. A reading of 1 moves by only 1/120 of that.
                    float normalizedStep = Mathf.Sign(wheel)
                        * Mathf.Min(1f, Mathf.Abs(wheel) / 120f > 0f ? Mathf.Abs(wheel) / 120f : 1f);
                    _targetNormalized = Mathf.Clamp01(
                        _targetNormalized + normalizedStep * wheelScrollStep / scrollable);
                }
            }

            // Klavesnice / packa - dolu / nahoru (cil je normalizovana pozice 0..1).
            float wantMove = 0f;
            if (KeyBinds.IsHeld(InputActionId.MenuDown, KeyBinds.InputContext.Screen))
            {
                // Normalized 1 is the top, so moving down decreases the target.
                wantMove = -1f;
            }
            else if (KeyBinds.IsHeld(InputActionId.MenuUp, KeyBinds.InputContext.Screen))
            {
                wantMove = 1f;
            }

            if (wantMove != 0f)
            {
                _targetNormalized = Mathf.Clamp01(
                    _targetNormalized + wantMove * manualScrollSpeed * Time.unscaledDeltaTime / scrollable);
            }

            // Strankovani o kus okna (PageUp/PageDown, LB/RB).
            float pageNormalized = viewportHeight * pageStepFraction / scrollable;
            if (PagePressed(up: false))
            {
                _targetNormalized = Mathf.Clamp01(_targetNormalized - pageNormalized);
            }
            if (PagePressed(up: true))
            {
                _targetNormalized = Mathf.Clamp01(_targetNormalized + pageNormalized);
            }

            // Skok na zacatek / konec.
            bool jumpTop = KeyBinds.WasPressed(InputActionId.MenuSubTabPrev, KeyBinds.InputContext.Screen);
            bool jumpBottom = KeyBinds.WasPressed(InputActionId.MenuSubTabNext, KeyBinds.InputContext.Screen);

            // Bottom is applied last, so it wins if both jumps are pressed in the same frame.
            if (jumpTop) _targetNormalized = 1f;
            if (jumpBottom) _targetNormalized = 0f;

            // Plynule dojizdeni k cili.
            float next = scrollSmoothing <= 0f
                ? _targetNormalized
                : Mathf.Lerp(scrollRect.verticalNormalizedPosition, _targetNormalized,
                    1f - Mathf.Exp(-scrollSmoothing * Time.unscaledDeltaTime));

            scrollRect.verticalNormalizedPosition = next;
            // Recording the value just written lets the next frame tell this change apart from
            // player dragging.
            _lastAppliedNormalized = next;

            UpdateScrollIndicators();
        }

        /// <summary>
        /// Paging uses the GameHistory page actions, read in the Screen input context.
        /// </summary>
        static bool PagePressed(bool up)
        {
            return KeyBinds.WasPressed(
                up ? InputActionId.GameHistoryPageUp : InputActionId.GameHistoryPageDown,
                KeyBinds.InputContext.Screen);
        }

        /// <summary>
        /// Sipky a napovedy "jde jeste nahoru/dolu" perutí (kmitají nahoru a dolu), aby hrac
        /// v textu NEPREHLEDL, ze tam jeste neco je.
        /// </summary>
        void TickScrollIndicatorFlutter()
        {
            if (indicatorFlutterSpeed <= 0f || indicatorFlutterDistance <= 0f)
            {
                return;
            }

            // One full sine cycle every 1 / indicatorFlutterSpeed seconds, with an amplitude of
            // indicatorFlutterDistance. The down arrow gets the negated offset, so the two arrows
            // move in opposite directions.
            float offset = Mathf.Sin(Time.unscaledTime * indicatorFlutterSpeed * Mathf.PI * 2f)
                * indicatorFlutterDistance;

            Flutter(scrollUpIndicator, ref _upIndicatorRest, ref _upRestCaptured, offset);
            Flutter(scrollDownIndicator, ref _downIndicatorRest, ref _downRestCaptured, -offset);
        }

        static void Flutter(GameObject indicator, ref Vector2 rest, ref bool captured, float offset)
        {
            if (indicator == null)
            {
                return;
            }

            var rect = indicator.transform as RectTransform;
            if (rect == null)
            {
                return;
            }

            // Klidovou pozici zaznamename az u zobrazene sipky.
            if (!indicator.activeInHierarchy)
            {
                return;
            }

            // Captured only once. Each frame writes rest plus offset instead of adding to the
            // current position, so the arrow cannot drift.
            if (!captured)
            {
                rest = rect.anchoredPosition;
                captured = true;
            }

            rect.anchoredPosition = rest + new Vector2(0f, offset);
        }

        void UpdateScrollIndicators()
        {
            if (scrollRect == null)
            {
                return;
            }
            float viewportHeight = scrollRect.viewport != null
                ? scrollRect.viewport.rect.height
                : 0f;

            // The 1 px tolerance keeps the arrows hidden when the content is only marginally
            // taller than the viewport.
            bool canScroll = _contentHeight > viewportHeight + 1f;

            if (scrollUpIndicator != null)
            {
                // The thresholds 0.999 and 0.001 hide an arrow once the view is within a hair of
                // that end, so the easing never has to reach it exactly.
                scrollUpIndicator.SetActive(
                    canScroll && scrollRect.verticalNormalizedPosition < 0.999f);
            }

            if (scrollDownIndicator != null)
            {
                scrollDownIndicator.SetActive(
                    canScroll && scrollRect.verticalNormalizedPosition > 0.001f);
            }
        }

        void BuildContent()
        {
            if (contentContainer == null)
            {
                return;
            }

            // Iterates backwards so the remaining child indices stay valid. Immediate destruction
            // keeps the old rows out of the next layout measurement.
            for (int i = contentContainer.childCount - 1; i >= 0; i--)
            {
                DestroyImmediate(contentContainer.GetChild(i).gameObject);
            }

            string language = LocalizationManager.Instance != null
                ? LocalizationManager.Instance.CurrentLanguage
                : null;

            TextAsset asset = LoadLocalizedText(language);

            if (asset == null)
            {
                Debug.LogWarning($"[ScrollingTextController] Nenalezen soubor Resources/{textResourcePath}_{language}.txt ani anglicky fallback {textResourcePath}_en.txt");
                return;
            }

            // Normalizing CRLF first means splitting on '\n' leaves no stray '\r' characters.
            // TrimEnd only strips the right side, so leading indentation is kept.
            string[] lines = asset.text.Replace("\r\n", "\n")
                .Split('\n');

            foreach (string rawLine in lines)
            {
                string line = rawLine.TrimEnd();

                // Each blank or whitespace-only line becomes its own spacer, so two empty lines
                // give two spacers.
                if (string.IsNullOrWhiteSpace(line))
                {
                    InstantiateSpacer();
                    continue;
                }

                if (line.StartsWith("## "))
                {
                    InstantiateHeader(line.Substring(3));
                }
                else if (line.StartsWith("[IMG:") && line.EndsWith("]"))
                {
                    // "[IMG:foot|120]" loses its first 5 and last 1 characters and becomes
                    // "foot|120". "[BONUS:3]" likewise becomes "3" below.
                    InstantiateImage(line.Substring(5, line.Length - 6));
                }
                else if (line.StartsWith("[BONUS:") && line.EndsWith("]"))
                {
                    InstantiateBonusCard(line.Substring(7, line.Length - 8));
                }
                else
                {
                    InstantiateTextLine(line);
                }
            }
        }

        TextAsset LoadLocalizedText(string language)
        {
            // A null or empty language skips straight to the English file. If the language is "en"
            // and its file is missing, null is returned.
            TextAsset asset = !string.IsNullOrEmpty(language)
                ? Resources.Load<TextAsset>(textResourcePath + "_" + language)
                : null;

            if (asset == null && language != "en")
            {
                asset = Resources.Load<TextAsset>(textResourcePath + "_en");
            }

            return asset;
        }

        void InstantiateTextLine(string text)
        {
            if (textLinePrefab == null)
            {
                return;
            }

            GameObject go = Instantiate(textLinePrefab, contentContainer);
            TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();

            if (label != null)
            {
                label.text = text;
            }
        }

        void InstantiateHeader(string text)
        {
            // Headers fall back to the plain text prefab when no header prefab is set.
            GameObject prefab = headerLinePrefab != null ? headerLinePrefab : textLinePrefab;

            if (prefab == null)
            {
                return;
            }

            GameObject go = Instantiate(prefab, contentContainer);
            TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();

            if (label != null)
            {
                label.text = text;
            }
        }

        void InstantiateImage(string raw)
        {
            if (imageLinePrefab == null)
            {
                return;
            }

            string name = raw;
            float maxHeight = -1f;

            int pipe = raw.IndexOf('|');
            // A pipe at index 0, as in "|120", is not treated as a separator, so the whole string
            // is used as the name. The name is trimmed only when a pipe splits it.
            if (pipe > 0)
            {
                name = raw.Substring(0, pipe).Trim();
                string heightText = raw.Substring(pipe + 1).Trim();
                // The height is parsed with the invariant culture, so "120.5" works in any locale.
                // Values of 1 or less, or unparseable text, leave the prefab or default height in
                // place.
                if (float.TryParse(heightText, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float parsedHeight)
                    && parsedHeight > 1f)
                {
                    maxHeight = parsedHeight;
                }
            }

            string language = LocalizationManager.Instance != null
                ? LocalizationManager.Instance.CurrentLanguage
                : null;

            Sprite sprite = LoadLocalizedImage(name, language);

            if (sprite == null)
            {
                Debug.LogWarning($"[ScrollingTextController] Nenalezen obrazek Resources/{imagesResourceFolder}/{name}");
                return;
            }

            GameObject go = Instantiate(imageLinePrefab, contentContainer);
            Image image = go.GetComponent<Image>();

            if (image != null)
            {
                image.sprite = sprite;
                // The sprite keeps its aspect ratio inside the rect instead of stretching to fill
                // it.
                image.preserveAspect = true;
                image.useSpriteMesh = false;
            }

            RectTransform rect = (RectTransform)go.transform;
            var layoutElement = go.GetComponent<LayoutElement>();

            // Sirka/vyska z Inspectoru, kdyz je nastavena - jinak to, co je uz v prefabu.
            if (defaultImageSize.x > 0f || defaultImageSize.y > 0f)
            {
                rect.sizeDelta = new Vector2(
                    defaultImageSize.x > 0f ? defaultImageSize.x : rect.sizeDelta.x,
                    defaultImageSize.y > 0f ? defaultImageSize.y : rect.sizeDelta.y);

                if (layoutElement != null)
                {
                    if (defaultImageSize.x > 0f) layoutElement.preferredWidth = defaultImageSize.x;
                    if (defaultImageSize.y > 0f) layoutElement.preferredHeight = defaultImageSize.y;
                }
            }

            // Runs after the screen-wide size, so a height given on the line takes precedence.
            if (maxHeight > 0f)
            {
                rect.sizeDelta = new Vector2(rect.sizeDelta.x, maxHeight);

                // O skutecne vysce v layoutu rozhoduje LayoutElement, ne rect.sizeDelta.
                if (layoutElement != null)
                {
                    layoutElement.preferredHeight = maxHeight;
                }
            }
        }

        Sprite LoadLocalizedImage(string imageName, string language)
        {
            // Lookup order is name_language, then name_en, then the bare name. So "foot" with
            // Czech selected tries "foot_cs", "foot_en" and "foot".
            string basePath = imagesResourceFolder + "/" + imageName;

            Sprite sprite = !string.IsNullOrEmpty(language)
                ? Resources.Load<Sprite>(basePath + "_" + language)
                : null;

            if (sprite == null && language != "en")
            {
                sprite = Resources.Load<Sprite>(basePath + "_en");
            }

            if (sprite == null)
            {
                sprite = Resources.Load<Sprite>(basePath);
            }

            return sprite;
        }

        /// <summary>
        /// Karta se zobrazi JEN kdyz ji BonusHelpCard.IsVisibleInHelp pusti (podle dema a
        /// postupu v pribehu) - jinak by napoveda prozradila bonus driv, nez ho hrac potka.
        /// </summary>
        void InstantiateBonusCard(string raw)
        {
            if (bonusCardPrefab == null)
            {
                return;
            }

            // Text that does not parse as an integer produces no card, and no warning is logged.
            if (!int.TryParse(raw.Trim(), out int typeIndex))
            {
                return;
            }

            if (!UI.BonusHelpCard.IsVisibleInHelp(typeIndex, BuildVariant.IsDemo,
                StoryModeManager.Instance))
            {
                return;
            }

            GameObject go = Instantiate(bonusCardPrefab, contentContainer);
            UI.BonusHelpCard card = go.GetComponent<UI.BonusHelpCard>();

            if (card != null)
            {
                // The card receives the whole icon array and the unknown icon, along with the type
                // index.
                card.Bind(typeIndex, bonusIcons, unknownBonusIcon);
            }
        }

        void InstantiateSpacer()
        {
            if (spacerPrefab == null)
            {
                return;
            }

            // The spacer's height comes entirely from the prefab.
            Instantiate(spacerPrefab, contentContainer);
        }
    }
}
