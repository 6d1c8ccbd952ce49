using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelvaRex.UI
{
    /// <summary>
    /// Button that indicates that the player does not meet the requirements
    ///
    /// Plays a "denied" sound cue on click while the button is non-interactable. Otherwise the
    /// disabled button just ignores the click silently, and the player can't tell whether the
    /// game heard them.
    /// </summary>
    [RequireComponent(typeof(Selectable))]
    public class LockedButtonFeedback : MonoBehaviour, IPointerClickHandler
    {
        private Selectable _selectable;

        private void Awake()
        {
            _selectable = GetComponent<Selectable>();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // A missing Selectable counts as locked.
            if (_selectable != null && _selectable.interactable)
                return; // normální stav: klik projde dál a udělá, co má

            if (UiSfx.Instance != null)
                UiSfx.Instance.PlayDenied();
        }
    }
}
