using UnityEngine;
using MelvaRex.Utils;
using TMPro;

namespace MelvaRex.UI
{
    /// <summary>
    /// Drží text komponenty přeložený podle klíče ze <see cref="LocalizationManager"/>.
    /// Překlady se berou z lokalizačního XLSX/JSON souboru — text v prefabu nebo scéně
    /// není nutné udržovat na dvou místech.
    /// </summary>
    [RequireComponent(typeof(TMP_Text))]
    public class LocalizedText : MonoBehaviour
    {
        [Tooltip("Klic v lokalizacnim XLSX/JSON souboru (viz Assets/Game/Texts/MelvaRex_Localization.xlsx).")]
        public string key;

        private TMP_Text _text;

        private void Awake()
        {
            _text = GetComponent<TMP_Text>();
        }

        private void OnEnable()
        {
            // Refreshes on every enable, so a language change made while the object was disabled
            // still shows up.
            Refresh();

            // Subscribes only if the manager already exists; a manager created later will not
            // notify this label.
            if (LocalizationManager.Instance != null)
                LocalizationManager.Instance.OnLanguageChanged += Refresh;
        }

        private void OnDisable()
        {
            if (LocalizationManager.Instance != null)
                LocalizationManager.Instance.OnLanguageChanged -= Refresh;
        }

        public void Refresh()
        {
            // Refresh may be called from outside before Awake has run.
            if (_text == null)
                _text = GetComponent<TMP_Text>();

            // An empty key leaves the text from the prefab or scene untouched.
            if (LocalizationManager.Instance == null || string.IsNullOrEmpty(key))
                return;

            _text.text = LocalizationManager.Instance.Get(key);
        }
    }
}
