using UnityEngine;
using TMPro;
using UnityEngine.InputSystem;
using System;

namespace MelvaRex.UI
{
    /// <summary>
    /// Tooltip nad odkazy (<link>) v TMP textu: kdyz mys chvili zustane na odkazu, nad nim se zobrazi bublina
    /// s jeho popisem. Bublinu obstarava <see cref="HoverTooltip"/>; zde se jen urcuje odkaz pod mysi a jeho text.
    /// </summary>
    [RequireComponent(typeof(TMP_Text))]
    public class HistoryLinkTooltip : MonoBehaviour
    {
        [Tooltip("Jak dlouho musi mys zustat na slove, nez se bublina ukaze.")]
        public float showDelay = 0.35f;

        /// <summary>Prelozi ID odkazu na (zobrazit tooltip?, nazev bonusu, jeho popis).</summary>
        public Func<string, (bool, string, string)> resolveLink;

        /// <summary>Oblast, ve ktere jsou odkazy skutecne videt (napr. viewport scroll-view). Mimo ni se odkazy
        /// ignoruji.</summary>
        public RectTransform visibleArea;

        /// <summary>Predloha bubliny - preda se HoverTooltipu, pokud ten zadnou nema.</summary>
        public GameObject tooltipPrefab;

        private TMP_Text _text;
        private RectTransform _anchor;          // neviditelny RectTransform nad slovem odkazu
        private HoverTooltip _tooltip;          // bublina
        private string _hoveredLinkId;          // ID odkazu, na kterem je mys prave ted
        private float _hoverStart;
        private bool _shown;

        private void Awake()
        {
            _text = GetComponent<TMP_Text>();

            // The anchor is a child of the text, so it follows scrolling. Its HoverTooltip
            // positions the bubble over the anchor's rect.
            var anchorGo = new GameObject("HistoryLinkTooltipAnchor", typeof(RectTransform));
            _anchor = (RectTransform)anchorGo.transform;
            _anchor.SetParent(transform, false);
            _anchor.anchorMin = _anchor.anchorMax = new Vector2(0.5f, 0.5f);
            _anchor.pivot = new Vector2(0.5f, 0.5f);

            // Bublina: HoverTooltip na objektu kotvy. Text se naplni az pri zobrazeni, viz Update().
            _tooltip = anchorGo.AddComponent<HoverTooltip>();
            _tooltip.gap = 6f;
        }

        /// <summary>
        /// This does not hide the bubble unless it was actually shown.
        /// </summary>
        private void OnDisable()
        {
            // Kdyz se text schova, nesmi zustat otevrena bublina.
            Clear();
        }

        private void Update()
        {
            if (_text == null || Mouse.current == null) return;

            // The prefab is passed on lazily every frame until set, so it can be assigned after
            // Awake.
            if (_tooltip.tooltipPrefab == null) _tooltip.tooltipPrefab = tooltipPrefab;

            Vector2 mouse = Mouse.current.position.ReadValue();
            Camera cam = null;
            Canvas canvas = _text.canvas;
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                cam = canvas.worldCamera;

            // ID odkazu pod mysi - jen kdyz je mys ve viditelne oblasti.
            string linkId = null;
            // The link lookup is skipped outside the visible area, so links scrolled out of a
            // viewport but still under the mouse show nothing.
            int linkIndex = (visibleArea == null || RectTransformUtility.RectangleContainsScreenPoint(visibleArea, mouse, cam))
                ? TMP_TextUtilities.FindIntersectingLink(_text, mouse, cam)
                : -1;
            // Bounds-checking against linkCount guards against an index from text info that has
            // not been updated yet.
            if (linkIndex >= 0 && linkIndex < _text.textInfo.linkCount)
                linkId = _text.textInfo.linkInfo[linkIndex].GetLinkID();

            // Zmena odkazu (vcetne odchodu z odkazu): zavri bublinu a zacni znovu cekat
            if (linkId != _hoveredLinkId)
            {
                Clear();
                _hoveredLinkId = linkId;
                _hoverStart = Time.unscaledTime;
                if (linkId != null) PlaceAnchorOver(linkIndex);
            }

            // Mys zustala dost dlouho na odkazu -> podle jeho ID naplnit a zobrazit bublinu
            if (_hoveredLinkId != null && !_shown && Time.unscaledTime - _hoverStart >= showDelay && resolveLink != null)
            {
                var (isBonus, bonusName, description) = resolveLink(_hoveredLinkId);
                // A link that the resolver rejects is never marked as shown, so it is resolved
                // again every frame while hovered.
                if (!isBonus) return;
                _tooltip.SetBonusStyle(bonusName, description);
                _tooltip.ShowNow();
                _shown = true;
            }
        }

        private void Clear()
        {
            _hoveredLinkId = null;
            if (_shown && _tooltip != null) _tooltip.HideNow();
            _shown = false;
        }

        /// <summary>Presune a roztahne neviditelny _anchor pres znaky odkazu linkIndex - nad nim se bublina
        /// otevre.</summary>
        private void PlaceAnchorOver(int linkIndex)
        {
            TMP_LinkInfo info = _text.textInfo.linkInfo[linkIndex];

            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < info.linkTextLength; i++)
            {
                int c = info.linkTextfirstCharacterIndex + i;
                if (c < 0 || c >= _text.textInfo.characterCount) continue;
                var ch = _text.textInfo.characterInfo[c]; // lokalni souradnice textu
                min = Vector2.Min(min, ch.bottomLeft);
                max = Vector2.Max(max, ch.topRight);
            }
            // When no character of the link is in range, min stays at MaxValue, and the anchor
            // keeps its previous place.
            if (min.x > max.x) return; // zadny znak odkazu

            RectTransform textRect = _text.rectTransform;
            Vector2 pivotOffset = new Vector2(
                (0.5f - textRect.pivot.x) * textRect.rect.width,
                (0.5f - textRect.pivot.y) * textRect.rect.height);
            // Character positions are relative to the text pivot, while the anchor's centered
            // anchors are relative to the rect centre. Subtracting the pivot offset converts
            // between them. For a 200-wide rect with pivot x 0, the offset is -100, so local x 0
            // becomes anchored x 100.
            _anchor.anchoredPosition = (min + max) * 0.5f - pivotOffset;
            _anchor.sizeDelta = max - min;
        }
    }
}
