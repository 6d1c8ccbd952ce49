/*
 * Hands out one rebinding row's UI references by slot index, returning null when an optional array
 * is unassigned or shorter than the slot list. The slots array alone sets how many slots the row
 * has. The other arrays are matched to it by position, so callers looping over SlotCount must
 * handle null from them.
 */
using MelvaRex.Controls;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.UI
{
    public class RebindRowWidgets : MonoBehaviour
    {
        [Tooltip("Kterou akci tenhle radek ukazuje. Nastavuje se u radku POSTAVENYCH VE SCENE; u radku, ktere si hra vyrobi sama z prefabu, si to doplni sama.")]
        public InputActionId action;
        [Tooltip("Popisek akce (NAHORU, POTVRDIT...) - text do nej doplni hra podle jazyka.")]
        public TMP_Text label;
        [Tooltip("Tlacitka jednotlivych slotu (hlavni + zalozni). Kolik jich tu je, tolik slotu radek nabizi.")]
        public Button[] slots; // index 0 = primary, 1.. = alternate slots
        [Tooltip("Nepovinne: texty uvnitr tlacitek. Kdyz zustane prazdne, vezme se text z daneho tlacitka.")]
        public TMP_Text[] slotTexts; // explicit text refs; if left empty, the row uses text from each slot button
        [Tooltip("Nepovinne: obrazek ikonky vazby uvnitr tlacitka (jeden na slot). Prazdne = slot zustane textovy.")]
        public Image[] slotGlyphs;  // optional per-slot glyph image; unused slots keep their text
        [Tooltip("Nepovinne: podklad klavesy pod textem (jeden na slot) - ukaze se u klavesnice, u ovladace se schova. Prazdne = zadny podklad.")]
        public Image[] slotKeyCaps; // optional per-slot key-cap backing; shown on keyboard, hidden on a controller

        public Image SlotKeyCap(int index)
        {
            // With two slots but one key cap, SlotKeyCap(1) returns null, so that slot gets no
            // backing.
            if (slotKeyCaps == null || index >= slotKeyCaps.Length) return null;
            return slotKeyCaps[index];
        }

        public Image SlotGlyph(int index)
        {
            if (slotGlyphs == null || index >= slotGlyphs.Length) return null;
            return slotGlyphs[index];
        }

        public TMP_Text SlotText(int index)
        {
            // A null entry in slotTexts falls through to the button lookup rather than returning
            // null.
            if (slotTexts != null && index < slotTexts.Length && slotTexts[index] != null) return slotTexts[index];
            if (slots != null && index < slots.Length && slots[index] != null)
                return slots[index].GetComponentInChildren<TMP_Text>(true);
            return null;
        }

        public Button Slot(int index)
        {
            if (slots == null || index >= slots.Length) return null;
            return slots[index];
        }

        public int SlotCount => slots == null ? 0 : slots.Length;
    }
}
