using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.UI
{
    /// <summary>
    /// Left and right arrow that flank an "options" button and show where the player stands in the
    /// list. An arrow pointing towards more values is full; the one pointing past the end of the
    /// list is faded.
    ///
    /// Carries no input of its own: whoever moves along the list calls <see cref="Refresh"/>
    /// when the position changes.
    /// </summary>
    public class OptionArrows : MonoBehaviour
    {
        [Tooltip("Sipka doleva (predchozi hodnota).")]
        public Graphic left;

        [Tooltip("Sipka doprava (dalsi hodnota).")]
        public Graphic right;

        [Tooltip("Pruhlednost sipky, kterou smerem uz to dal nejde (na kraji seznamu).")]
        [Range(0f, 1f)] public float dimAlpha = 0.25f;

        [Tooltip("Pruhlednost sipky, kterou smerem to jde.")]
        [Range(0f, 1f)] public float normalAlpha = 1f;

        /// <summary>
        /// `index` je pozice v seznamu, `count` jeho delka.
        /// </summary>
        public void Refresh(int index, int count)
        {
            // A list of zero or one values dims both arrows.
            bool canLeft = count > 1 && index > 0;
            // index is not range-checked; a value outside 0..count-1 just dims the arrow on that
            // side.
            bool canRight = count > 1 && index < count - 1;
            SetAlpha(left, canLeft ? normalAlpha : dimAlpha);
            SetAlpha(right, canRight ? normalAlpha : dimAlpha);
        }

        private static void SetAlpha(Graphic graphic, float alpha)
        {
            if (graphic == null)
                return;

            Color color = graphic.color;
            color.a = alpha;
            graphic.color = color;
        }
    }
}
