using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.Screen
{
    /// <summary>
    /// Prida se na stromecek polozky v grafu menu. Je-li pod nim v hierarchii (tohoto nebo vnorenych
    /// stromecku) selektovatelny widget, stane se z podstrome jedna polozka menu - sipky nahoru/dole
    /// po nich preskakuji. Bez tohoto komponentu se stromecek v kurzoru zacleni primo podle sveho
    /// prvniho selektovatelneho widgetu.
    /// </summary>
    [DisallowMultipleComponent]
    public class MenuCursorItem : MonoBehaviour
    {
        /// <summary>
        /// When forceOrder is off, items are ordered by screen position, top to bottom and then
        /// left to right. When it is on, the item takes exactly the slot given by order.
        /// </summary>
        [Tooltip("Vypnuto (AUTO) = poradi podle polohy na obrazovce (shora dolu, zleva doprava). Zapnuto = polozka bude v kurzoru presne na indexu 'order'.")]
        public bool forceOrder;
        /// <summary>
        /// Read only with forceOrder on. Index 0 is first, and a value past the item count places
        /// the item last.
        /// </summary>
        [Tooltip("Index v kurzoru (0 = prvni). Plati jen se zapnutym forceOrder; vetsi nez pocet polozek = posledni.")]
        public int order;
        /// <summary>
        /// Left and right arrows press the button directly, so this is only for reversible value
        /// toggles.
        /// </summary>
        [Tooltip("Sipky vlevo/vpravo tlacitko rovnou zmacknou - jen pro prepinace hodnoty (ZTISIT...). Nikdy ne pro nevratne akce.")]
        public bool arrowsActivate;
        [Tooltip("Zvyraznit a pulzovat i podklad tlacitka, kdyz ma viditelny text (napr. slot vazby).")]
        public bool highlightButtonWithLabel;
        /// <summary>
        /// Used only when highlightButtonWithLabel is on, and pulses in step with the label
        /// highlight.
        /// </summary>
        [Tooltip("Barva podkladu tlacitka pod kurzorem (jen se zapnutym highlightButtonWithLabel). Pulzuje stejne jako zlaty popisek.")]
        public Color buttonHighlightColor = new Color(0.35f, 1f, 0.15f);
        [Tooltip("Texty/grafiky, ktere se zvyrazni spolu s polozkou (napr. popisek radku vazby).")]
        public Graphic[] alsoHighlight;
    }
}
