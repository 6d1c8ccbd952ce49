using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace MelvaRex.Controls
{
    /// <summary>
    /// Runs before default scripts, so the scheme and selection are settled before hints and menus
    /// update in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class InputModeWatcher : MonoBehaviour
    {
        void Update()
        {
            KeyBinds.UpdateLastUsedScheme();
            EnforceSingleNavigationOwner();
        }

        static void EnforceSingleNavigationOwner()
        {
            var system = EventSystem.current;
            if (system == null) return;

            // The critical half: without this, every keyboard move would still
            // fire Submit through the legacy Input Manager bindings.
            if (system.sendNavigationEvents)
                system.sendNavigationEvents = false;

            var selected = system.currentSelectedGameObject;
            if (selected == null) return;
            // Text fields and dropdowns keep their selection, because they need focus to take
            // input.
            if (selected.GetComponent<TMP_InputField>() != null) return;
            if (selected.GetComponentInParent<TMP_Dropdown>() != null) return;
            // Neither does the open dropdown list, which lives elsewhere in the
            // hierarchy and must keep its own Tab / Arrow / Enter navigation.
            for (Transform it = selected.transform; it != null; it = it.parent)
                if (it.name == "Dropdown List") return;

            // Every other selection is cleared each frame, so no button stays highlighted or
            // receives Submit from a stale focus.
            system.SetSelectedGameObject(null);
        }
    }
}
