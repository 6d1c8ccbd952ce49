/*
 * Lifts a UI object to the front of its sibling order whenever it is enabled, optionally moving it
 * under a chosen layer first. It also turns off raycast hits on its decorative graphics so clicks
 * pass through to whatever lies beneath. OnEnable drives both steps, and RaiseToTop is also public
 * for callers that need it outside enabling.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.UI
{
    /// <summary>
    /// Vyzvedne hlasku navrch - nad vsechny HUD prvky, listy popup okna i
    /// dialog - v okamziku, kdy je objekt videt. Nemusi se rodicovsky objekt
    /// enable/disable.
    /// </summary>
    [DisallowMultipleComponent]
    public class AlwaysOnTopUi : MonoBehaviour
    {
        [Tooltip("Vrstva, v ramci ktere se ma objekt vyzvednout navrch. Prazdne = primy rodic. " +
                 "Nastav jen kdyz objekt sedi hloubeji a ma se vyzvednout nad celou obrazovku - " +
                 "objekt se pak pod tuhle vrstvu PREPARENTUJE (pozice zustava vizualne stejna).")]
        [SerializeField] private RectTransform layer;

        [Tooltip("Vyzvednout navrch i pri kazdem zapnuti rodicovske hierarchie (ne jen tohoto objektu). " +
                 "Nech zapnute - stoji to jedno volani a resi to i pripady, kdy se objekt nezapina sam.")]
        [SerializeField] private bool raiseOnEnable = true;

        [Tooltip("Hlaska nad vsim je dekorace - nema pod sebou brat kliknuti (klik projde na to, " +
                 "co je pod ni). Skutecna tlacitka si klikani drzi vzdycky, i kdyz je tohle zapnute.")]
        [SerializeField] private bool clickThrough = true;

        private void OnEnable()
        {
            if (raiseOnEnable)
            {
                RaiseToTop();
            }

            MakeClickThrough();
        }

        private void MakeClickThrough()
        {
            if (!clickThrough)
            {
                return;
            }

            // Passing true includes inactive children, so graphics that are switched on later are
            // already set. Once cleared here, raycastTarget is not restored by this component.
            foreach (var graphic in GetComponentsInChildren<Graphic>(true))
            {
                if (graphic == null || !graphic.raycastTarget)
                {
                    continue;
                }

                // Pod skutecnym tlacitkem nechame klikani.
                // Overuje se pres parenty, ne jen na tomhle GameObjectu.
                if (graphic.GetComponentInParent<Selectable>(true) != null)
                {
                    continue;
                }

                graphic.raycastTarget = false;
            }
        }

        public void RaiseToTop()
        {
            if (layer != null && transform.parent != layer)
            {
                // worldPositionStays is true, so the object keeps its on-screen position while its
                // parent changes.
                transform.SetParent(layer, true);
            }

            // Unity UI draws later siblings over earlier ones, so moving to the last slot puts the
            // object on top within its parent.
            transform.SetAsLastSibling();
        }
    }
}
