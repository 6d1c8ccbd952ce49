using UnityEngine;
using UnityEngine.EventSystems;

namespace MelvaRex.Screen
{
    /// <summary>
    /// Pripoji se na polozku (tlacitko/slider/toggle) - kurzor se pri najeti mysi na ni sam presune.
    /// </summary>
    public class MenuCursorHoverTarget : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Null-conditional calls below make a target with no controller assigned ignore hover
        /// instead of throwing.
        /// </summary>
        public MenuCursorController controller;
        public int index;

        public void OnPointerEnter(PointerEventData eventData)
        {
            controller?.SetIndexFromHover(index);
        }

        /// <summary>
        /// Leaving an item re-applies the current highlight, so the cursor keeps marking its item
        /// after the pointer moves away.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            controller?.ReassertHighlight();
        }
    }
}
