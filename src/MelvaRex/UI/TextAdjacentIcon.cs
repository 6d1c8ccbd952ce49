using TMPro;
using UnityEngine;

namespace MelvaRex.UI
{
    /// <summary>
    /// Ikonka, ktera je svou PRAVOU stranou pripnuta k levemu okraji vycentrovaneho textu
    /// (s nastavitelnou mezerou).
    /// </summary>
    public class TextAdjacentIcon : MonoBehaviour
    {
        [Tooltip("Text, vedle jehoz LEVEHO okraje se ma tahle ikonka drzet.")]
        [SerializeField]
        private TMP_Text text;

        [Tooltip("Mezera mezi pravym okrajem ikonky a levym okrajem textu, v pixelech.")]
        [SerializeField]
        private float gap = 8f;

        private RectTransform _rect;

        // Anchor uprostred, pivot na prave strane (x 1) — pozice ikonky je pak
        // primo jeji pravy okraj.
        private void Awake()
        {
            _rect = GetComponent<RectTransform>();
            _rect.anchorMin = new Vector2(0.5f, _rect.anchorMin.y);
            _rect.anchorMax = new Vector2(0.5f, _rect.anchorMax.y);
            _rect.pivot = new Vector2(1f, _rect.pivot.y);
        }

        private void LateUpdate()
        {
            if (text == null || _rect == null)
            {
                return;
            }
            // This assumes the text is centred on the same parent centre as the icon's anchor;
            // otherwise the icon will not sit at the text's edge.
            float left = -text.preferredWidth * 0.5f; // anchor je take uprostred
            Vector2 pos = _rect.anchoredPosition;
            // With the pivot on the right edge, this position places the icon's right side a
            // distance of gap before the text.
            pos.x = left - gap;
            _rect.anchoredPosition = pos;
        }
    }
}
