/*
 * Keeps the HorizontalLayoutGroup spacing at one fifth of the glyph's height. It does this on
 * enable, every LateUpdate and on resize, in edit mode too.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.UI
{
    [ExecuteAlways]
    [RequireComponent(typeof(HorizontalLayoutGroup))]
    public class ProportionalHintLayout : MonoBehaviour
    {
        [SerializeField] private RectTransform glyph;

        private HorizontalLayoutGroup _layout;

        private void OnEnable()
        {
            RefreshSpacing();
        }

        private void LateUpdate()
        {
            RefreshSpacing();
        }

        private void OnRectTransformDimensionsChange()
        {
            RefreshSpacing();
        }

        private void RefreshSpacing()
        {
            if (glyph == null)
                return;

            if (_layout == null)
                _layout = GetComponent<HorizontalLayoutGroup>();

            float glyphHeight = LayoutUtility.GetPreferredHeight(glyph);
            // Uses the rect height when the glyph reports no preferred height.
            if (glyphHeight <= 0f)
                glyphHeight = glyph.rect.height;

            if (_layout.childScaleHeight)
                glyphHeight *= Mathf.Abs(glyph.localScale.y);

            // For example, a 40 px glyph gives a spacing of 8 px.
            float wantedSpacing = Mathf.Max(0f, glyphHeight) * 0.2f;
            if (!Mathf.Approximately(_layout.spacing, wantedSpacing))
                _layout.spacing = wantedSpacing;
        }
    }
}
