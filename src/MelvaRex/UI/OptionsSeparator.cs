/*
 * Sizes its own rect to lineWidth by height so it adds extra space between stacked items. It can
 * also keep a centred child image named "Line" of lineWidth by lineThickness. Because of
 * ExecuteAlways, this also runs in edit mode on enable, reset and inspector edits.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.UI
{
    /// <summary>
    /// Oddělovač mezi dvěma položkami stacku, které mají mít větší rozestup než `spacing`.
    ///
    /// Nastaví si vlastní velikost (šířka = `lineWidth`, výška = `height`) a podle potřeby
    /// vytvoří a nastaví potomka "Line" — tenkou čáru uprostřed mezery.
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(RectTransform))]
    public class OptionsSeparator : MonoBehaviour
    {
        [Tooltip("Vyska oddelovace = mezera navic mezi polozkami (px).")]
        public float height = 12f;

        [Tooltip("Ukazat uprostred mezery tenkou caru.")]
        public bool line = true;

        [Tooltip("Barva cary.")]
        public Color lineColor = new Color(0.35f, 0.7f, 1f, 0.35f);

        [Tooltip("Sirka cary (px).")]
        public float lineWidth = 380f;

        [Tooltip("Tloustka cary (px).")]
        public float lineThickness = 2f;

        private const string LineName = "Line";

        private void OnEnable()
        {
            Apply();
        }

        private void Reset()
        {
            Apply();
        }

        private void OnValidate()
        {
            // Inspector edits never create the child, but an existing line is still resized,
            // recoloured or hidden.
            Apply(false);
        }

        /// <summary>
        /// createLine=false jen pri OnValidate
        /// </summary>
        public void Apply(bool createLine = true)
        {
            RectTransform rect = (RectTransform)transform;
            // Writes only when a value differs, so repeated calls leave an unchanged rect alone.
            if (!Mathf.Approximately(rect.sizeDelta.y, height) || !Mathf.Approximately(rect.sizeDelta.x, lineWidth))
                rect.sizeDelta = new Vector2(lineWidth, height);

            var lineRect = transform.Find(LineName) as RectTransform;
            if (lineRect == null)
            {
                // With no child, nothing more happens when the line is off or creation is not
                // allowed.
                if (!line || !createLine)
                    return;

                var go = new GameObject(LineName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                lineRect = (RectTransform)go.transform;
                lineRect.SetParent(transform, false);
                // Keeps the decorative line from catching pointer clicks.
                go.GetComponent<Image>().raycastTarget = false;
            }

            // Toggles an existing line off instead of destroying it, so turning it back on reuses
            // the child.
            lineRect.gameObject.SetActive(line);
            if (!line)
                return;

            // Centres the line in the separator, with the same width as the separator and
            // lineThickness as its height.
            lineRect.anchorMin = lineRect.anchorMax = new Vector2(0.5f, 0.5f);
            lineRect.pivot = new Vector2(0.5f, 0.5f);
            lineRect.anchoredPosition = Vector2.zero;
            lineRect.sizeDelta = new Vector2(lineWidth, lineThickness);
            var image = lineRect.GetComponent<Image>();
            if (image != null && image.color != lineColor)
                image.color = lineColor;
        }
    }
}
