/*
 * Shows a hover bubble for a UI object after the pointer has rested on it for a short delay. Every
 * HoverTooltip shares one static bubble, created on first use from a prefab under the root canvas.
 * Pointer enter records the start time. Update waits out showDelay, then ShowTooltip fills in and
 * sizes the text, maps the object's corners into the bubble parent's space and picks a placement.
 * It then starts a fade-and-slide coroutine on a host component on the bubble. Pointer exit,
 * disabling, or HideNow stops the animation and deactivates the bubble, and ShowNow skips the
 * delay.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using System.Collections;

namespace MelvaRex.UI
{
    /// <summary>
    /// Tooltip (bublina), ktery se zobrazi, kdyz mys chvili zustane nad objektem.
    /// Vsechny HoverTooltipy sdili jednu instanci bubliny, vytvorenou z 'tooltipPrefab' pod korenovym canvasem.
    /// SetBonusStyle() sestavi text ve stylu bonusu (zvyrazneny nazev a pod nim popis).
    /// </summary>
    public class HoverTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("Obsah")]
        [Tooltip("Predloha bubliny (uzivatelsky SharedHoverTooltip prefab) - pokud je prazdne, pouzije se sdilena instance nastavena jinde ve scene skrz SetSharedPrefab().")]
        public GameObject tooltipPrefab;
        
        [TextArea]
        [Tooltip("Text bubliny. Muze obsahovat rich-text znacky primo (napr. <color=\"yellow\">Nazev</color> - popis) - kdyz je nastaveno pres SetBonusStyle(), tohle pole se preepise automaticky.")]
        public string tooltipText = "";
        
        [Header("Chovani")]
        [Tooltip("Jak dlouho musi mys zustat NAD objektem, nez se tooltip zacne zobrazovat (sekundy).")]
        public float showDelay = 0.6f;
        [Tooltip("Mezera mezi objektem a bublinkou (v pixelech).")]
        public float gap = 12f;

        /// <summary>
        /// These statics are shared by all instances, so the first tooltip that builds the bubble
        /// decides its prefab and parent canvas; while the bubble exists, other instances' prefabs
        /// are ignored.
        /// </summary>
        static GameObject      _sharedInstance;
        static RectTransform   _sharedRect;
        static UnityEngine.UI.Image       _sharedBg;
        static TMP_Text        _sharedText;
        static Canvas          _rootCanvas;

        /// <summary>
        /// The coroutine runs on the bubble's own component rather than on whichever HoverTooltip
        /// started it, and the shared handle lets the next show stop the animation already running.
        /// </summary>
        static Coroutine       _activeAnimRoutine;
        static MonoBehaviour   _animHost;

        /// <summary>
        /// A value of -1 means not waiting; any non-negative value is the unscaled time the pointer
        /// entered.
        /// </summary>
        float _hoverStartTime = -1f;
        bool _isShowing;

        /// <summary>Nastavi text bubliny ve stylu bonusu - nazev zlute, pod nim popis.</summary>
        public void SetBonusStyle(string bonusName, string description)
        {
            // Only tooltipText changes here; the bubble picks it up on the next ShowTooltip, which
            // is why ShowNow re-shows an open bubble.
            tooltipText = $"<color=\"yellow\">{bonusName}</color>\n{description}";
        }

        void EnsureSharedInstanceExists()
        {
            // This early return is why a later caller's tooltipPrefab has no effect once the
            // shared bubble exists.
            if (_sharedInstance != null) return;

            _rootCanvas = GetComponentInParent<Canvas>();
            if (_rootCanvas == null) return;

            Transform parent = _rootCanvas.rootCanvas != null ? _rootCanvas.rootCanvas.transform : _rootCanvas.transform;
            // With no prefab, _sharedInstance stays null, so every later show attempt comes back
            // here and logs the warning again.
            if (tooltipPrefab == null)
            {
                Debug.LogWarning("HoverTooltip: zadny SharedHoverTooltip prefab neni prirazen - tooltip se nezobrazi.");
                return;
            }

            _sharedInstance = Instantiate(tooltipPrefab, parent);
            _sharedInstance.name = "SharedHoverTooltip(Instance)";

            _sharedRect = _sharedInstance.GetComponent<RectTransform>();
            _sharedBg = _sharedInstance.GetComponent<UnityEngine.UI.Image>();
            _sharedText = _sharedInstance.GetComponentInChildren<TMP_Text>();

            // Raycasts are turned off so a bubble that appears under the pointer does not block
            // the object beneath and trigger OnPointerExit on it.
            if (_sharedBg != null)     _sharedBg.raycastTarget = false;
            if (_sharedText != null)   _sharedText.raycastTarget = false;

            _animHost = _sharedInstance.GetComponent<TooltipAnimationHost>();
            if (_animHost == null)
            {
                _animHost = _sharedInstance.AddComponent<TooltipAnimationHost>();
            }

            // The bubble stays inactive until ShowTooltip has positioned it.
            _sharedInstance.SetActive(false);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hoverStartTime = Time.unscaledTime;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hoverStartTime = -1f;
            HideTooltip();
        }

        void Update()
        {
            // A hover opens the bubble at most once; it opens again only after exit or ShowNow.
            if (_hoverStartTime < 0f || _isShowing) return;
            if (Time.unscaledTime - _hoverStartTime >= showDelay)
                ShowTooltip();
        }

        void ShowTooltip()
        {
            // With empty text, _isShowing stays false, so Update calls this again every frame
            // while the pointer stays.
            if (string.IsNullOrEmpty(tooltipText)) return;

            EnsureSharedInstanceExists();
            if (_sharedInstance == null) return;

            _isShowing = true;

            // Text bubliny a jeji vyska podle obsahu (sirka zustava z prefabu)
            if (_sharedText != null)
            {
                _sharedText.text = tooltipText;
                _sharedText.fontStyle = FontStyles.Normal;
                _sharedText.alignment = TextAlignmentOptions.TopLeft;

                RectTransform textRect = _sharedText.rectTransform;
                // This assumes the text rect is stretched inside the bubble, so its negative
                // sizeDelta is the total padding. Example: text sizeDelta (-20, -16) and bubble
                // width 300 give maxTextW 280 and vertPad 16, so a preferred height of 40 makes
                // the bubble 56 high.
                float vertPad = -textRect.sizeDelta.y;
                float maxTextW = _sharedRect.sizeDelta.x + textRect.sizeDelta.x;
                Vector2 pref = _sharedText.GetPreferredValues(tooltipText, maxTextW, 0f);
                float neededH = pref.y + vertPad;

                _sharedRect.sizeDelta = new Vector2(_sharedRect.sizeDelta.x, neededH);
            }

            RectTransform rect = transform as RectTransform;
            RectTransform parent = _sharedRect.parent as RectTransform;
            if (rect == null || parent == null) return;

            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // Each canvas's camera is used (null for screen-space overlay). Both corners are mapped into
            // the bubble parent's space and then re-ordered into min and max.
            Camera objCam = CanvasCamera(GetComponentInParent<Canvas>());
            Camera parentCam = CanvasCamera(parent.GetComponentInParent<Canvas>());
            // Corners 0 and 2 are the bottom-left and top-right world corners.
            Vector2 screenMin = RectTransformUtility.WorldToScreenPoint(objCam, corners[0]);
            Vector2 screenMax = RectTransformUtility.WorldToScreenPoint(objCam, corners[2]);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screenMin, parentCam, out Vector2 localCornerMin);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screenMax, parentCam, out Vector2 localCornerMax);
            // The min and max are rebuilt per axis because the camera mapping can swap which
            // corner ends up lower or further left.
            Vector2 localMin = new Vector2(Mathf.Min(localCornerMin.x, localCornerMax.x), Mathf.Min(localCornerMin.y, localCornerMax.y));
            Vector2 localMax = new Vector2(Mathf.Max(localCornerMin.x, localCornerMax.x), Mathf.Max(localCornerMin.y, localCornerMax.y));

            Rect objectRect = new Rect(localMin.x, localMin.y, localMax.x - localMin.x, localMax.y - localMin.y);
            Vector2 bubbleSize = _sharedRect.sizeDelta;
            Rect parentRect = parent.rect;

            // Umisteni: nad objekt, kdyz se nevejde, tak pod nej, pak vlevo, nakonec vpravo;
            // vysledek se jeste orizne do rodice.

            float clampedX = Mathf.Clamp(objectRect.center.x, parentRect.xMin + bubbleSize.x * 0.5f, parentRect.xMax - bubbleSize.x * 0.5f);
            bool cameFromAbove = true;
            // Example: object yMax 100, gap 12 and bubble height 56 give a centre y of 140, with
            // the bubble's bottom at 112.
            Vector2 pos = new Vector2(clampedX, objectRect.yMax + gap + bubbleSize.y * 0.5f);
            if (!FitsOnScreen(pos, bubbleSize, parentRect))
            {
                cameFromAbove = false;
                pos = new Vector2(clampedX, objectRect.yMin - gap - bubbleSize.y * 0.5f);
                if (!FitsOnScreen(pos, bubbleSize, parentRect))
                {
                    pos = new Vector2(objectRect.xMin - gap - bubbleSize.x * 0.5f, objectRect.center.y);
                    if (!FitsOnScreen(pos, bubbleSize, parentRect))
                    {
                        // The right-hand placement is used without a fit check; only the clamp
                        // below corrects it.
                        pos = new Vector2(objectRect.xMax + gap + bubbleSize.x * 0.5f, objectRect.center.y);
                    }
                }
            }

            // This final clamp also pulls side placements back inside the parent on both axes.
            pos.x = Mathf.Clamp(pos.x, parentRect.xMin + bubbleSize.x * 0.5f, parentRect.xMax - bubbleSize.x * 0.5f);
            pos.y = Mathf.Clamp(pos.y, parentRect.yMin + bubbleSize.y * 0.5f, parentRect.yMax - bubbleSize.y * 0.5f);

            _sharedInstance.SetActive(true);
            // Moving the bubble to the last sibling makes it draw over the other children of the
            // root canvas.
            _sharedInstance.transform.SetAsLastSibling();
            _sharedRect.anchoredPosition = pos;

            if (_activeAnimRoutine != null && _animHost != null)
                _animHost.StopCoroutine(_activeAnimRoutine);
            if (_animHost != null)
                _activeAnimRoutine = _animHost.StartCoroutine(AnimateShow(cameFromAbove));
        }

        IEnumerator AnimateShow(bool cameFromAbove)
        {
            // The rest position is the one set just before the coroutine started; the bubble
            // slides into it from an offset.
            Vector2 restPos = _sharedRect.anchoredPosition;
            Vector2 size    = _sharedRect.sizeDelta;
            // Above placements start half a bubble lower and rise into place; other placements
            // start half a bubble higher. A bubble 56 high moves 28 units.
            float offY      = cameFromAbove ? -size.y * 0.5f : size.y * 0.5f;
            Vector2 startPos = restPos + new Vector2(0f, offY);

            // Alpha is reset to 0 here, so an animation stopped half-way by HideTooltip does not
            // leave the next show partly faded.
            if (_sharedBg != null)
            {
                var c = _sharedBg.color;
                c.a = 0f;
                _sharedBg.color = c;
            }
            if (_sharedText != null)
            {
                var c = _sharedText.color;
                c.a = 0f;
                _sharedText.color = c;
            }

            float t = 0f;
            // The animation uses unscaled time, so it still plays when the time scale is 0.
            const float duration = 0.12f;

            while (t < duration)
            {
                t += Time.unscaledDeltaTime;
                float p = Mathf.Clamp01(t / duration);
                // Ease-out quadratic: at p = 0.5 the value is 0.75, so most of the movement
                // happens early.
                float easeOutQuad = 1f - (1f - p) * (1f - p);
                _sharedRect.anchoredPosition = Vector2.Lerp(startPos, restPos, easeOutQuad);
                if (_sharedBg != null)
                {
                    var c = _sharedBg.color;
                    c.a = easeOutQuad;
                    _sharedBg.color = c;
                }
                if (_sharedText != null)
                {
                    var c = _sharedText.color;
                    c.a = easeOutQuad;
                    _sharedText.color = c;
                }
                yield return null;
            }

            // After the loop, position and alpha are set exactly to their rest values.
            _sharedRect.anchoredPosition = restPos;
            if (_sharedBg != null)
            {
                var c = _sharedBg.color;
                c.a = 1f;
                _sharedBg.color = c;
            }
            if (_sharedText != null)
            {
                var c = _sharedText.color;
                c.a = 1f;
                _sharedText.color = c;
            }
        }

        /// <summary>
        /// The root canvas decides the camera, and screen-space overlay needs a null camera in
        /// RectTransformUtility calls.
        /// </summary>
        static Camera CanvasCamera(Canvas canvas)
        {
            if (canvas == null) return null;
            Canvas root = canvas.rootCanvas;
            return root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
        }

        /// <summary>
        /// The check passes only when the whole bubble lies inside the parent rect; touching an
        /// edge still counts as fitting.
        /// </summary>
        bool FitsOnScreen(Vector2 center, Vector2 size, Rect parentRect)
        {
            float halfW = size.x * 0.5f;
            float halfH = size.y * 0.5f;
            return center.x - halfW >= parentRect.xMin && center.x + halfW <= parentRect.xMax &&
                   center.y - halfH >= parentRect.yMin && center.y + halfH <= parentRect.yMax;
        }

        void HideTooltip()
        {
            // Hiding is skipped unless a show has set _isShowing, so pointer exits during the
            // delay do nothing here.
            if (!_isShowing) return;
            _isShowing = false;

            if (_activeAnimRoutine != null && _animHost != null)
                _animHost.StopCoroutine(_activeAnimRoutine);
            if (_sharedInstance != null)
                _sharedInstance.SetActive(false);
        }

        void OnDisable()
        {
            // The hover time is cleared so re-enabling the object does not show a bubble from an
            // old hover.
            _hoverStartTime = -1f;
            HideTooltip();
        }

        /// <summary>Zobrazi bublinu hned, bez cekani; je-li uz otevrena, zobrazi ji znovu s aktualnim textem.</summary>
        public void ShowNow()
        {
            // Hiding first restarts the placement and animation with the current text, and
            // clearing the hover time keeps Update from reopening the bubble after a later hide.
            if (_isShowing) HideTooltip();
            _hoverStartTime = -1f;
            ShowTooltip();
        }

        /// <summary>Skryje bublinu a zrusi cekani na jeji zobrazeni.</summary>
        public void HideNow()
        {
            // Unlike OnPointerExit, callers such as code that places the bubble over a text link
            // use this to close the bubble without a pointer event.
            _hoverStartTime = -1f;
            HideTooltip();
        }
    }
}
