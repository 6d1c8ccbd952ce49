/*
 * Loads one language's key/value string table from a JSON text asset, serves lookups with
 * placeholder substitution, and builds bonus tooltips from those keys. Awake picks the language
 * from the saved PlayerPrefs value or else the system language. SetLanguage swaps the table,
 * persists the choice and, unless told not to, raises OnLanguageChanged. A missing key comes back
 * as the key itself, and the tooltip code relies on that to detect absent entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelvaRex
{
    public class LocalizationManager : Utils.Singleton<LocalizationManager>
    {
        const string PrefsKey = "language";
        const string DefaultLanguage = "en";

        /// <summary>
        /// Order here sets the cycling order in CycleLanguage, and a stored preference is accepted
        /// only if it matches an entry exactly.
        /// </summary>
        public static readonly string[] AvailableLanguages = { "cs", "en" };
        public static readonly string[] AvailableLanguageNames = { "Čeština", "English" };

        public string CurrentLanguage { get; private set; }

        Dictionary<string, string> _strings = new Dictionary<string, string>();
        /// <summary>
        /// An empty value means no specific ultimate, and GetBonusTooltip uses this value when the
        /// caller passes null.
        /// </summary>
        public string ActiveUltimateId { get; set; } = "";

        [Serializable]
        class Entry
        {
            public string key;
            public string value;
        }
        [Serializable]
        class LocalizationFile
        {
            public List<Entry> entries;
        }

        public event Action OnLanguageChanged;

        protected override void Awake()
        {
            base.Awake();
            // The initial load raises no OnLanguageChanged event.
            SetLanguage(ResolveInitialLanguage(), notify: false);
        }

        string ResolveInitialLanguage()
        {
            if (PlayerPrefs.HasKey(PrefsKey))
            {
                string stored = PlayerPrefs.GetString(PrefsKey, DefaultLanguage);
                // Older stored codes are mapped case-insensitively, "cz" to "cs" and "en" to the
                // default. Other values must match AvailableLanguages case-sensitively, or else
                // the system language decides.
                if (string.Equals(stored, "CZ", StringComparison.OrdinalIgnoreCase)) return "cs";
                if (string.Equals(stored, "EN", StringComparison.OrdinalIgnoreCase)) return DefaultLanguage;
                if (Array.IndexOf(AvailableLanguages, stored) >= 0) return stored;
            }
            SystemLanguage sys = Application.systemLanguage;
            return sys == SystemLanguage.Czech ? "cs" : DefaultLanguage;
        }

        public void SetLanguage(string langCode, bool notify = true)
        {
            TextAsset asset = Resources.Load<TextAsset>($"Game/Localization/{langCode}");
            // A missing asset leaves the previous table, CurrentLanguage and saved preference
            // untouched.
            if (asset == null)
            {
                Debug.LogWarning($"[LocalizationManager] Lokalizacni soubor pro '{langCode}' nenalezen, zustavam na '{CurrentLanguage}'.");
                return;
            }

            LocalizationFile file = JsonUtility.FromJson<LocalizationFile>(asset.text);
            // The table is cleared before filling, so keys absent from the new file fall back to
            // the key text. A repeated key keeps its last value.
            _strings.Clear();
            if (file?.entries != null)
                foreach (Entry e in file.entries)
                    _strings[e.key] = e.value;

            CurrentLanguage = langCode;
            PlayerPrefs.SetString(PrefsKey, langCode);
            PlayerPrefs.Save();

            if (notify) OnLanguageChanged?.Invoke();
        }

        public string Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            // Returning the key itself lets callers test whether a translation exists by comparing
            // the result to the key.
            return _strings.TryGetValue(key, out string value) ? value : key;
        }

        public string Get(string key, params (string name, string value)[] args)
        {
            string result = Get(key);
            // Each pair replaces every "{name}" in turn, so "Hit {n} times" with ("n", "3") gives
            // "Hit 3 times". Placeholders without a matching pair stay in the text.
            foreach ((string name, string value) in args)
                result = result.Replace("{" + name + "}", value);
            return result;
        }

        public (string title, string description) GetBonusTooltip(int bonusTypeIndex, string ultimateId = null)
        {
            // Only null selects ActiveUltimateId. An explicit empty string skips the
            // ultimate-specific lookup.
            if (ultimateId == null) ultimateId = ActiveUltimateId;
            if (bonusTypeIndex == LevelData.UltimateBonusTypeIndex && !string.IsNullOrEmpty(ultimateId))
            {
                string nameKey = $"bonus.ultimate.{ultimateId}.tooltip_name";
                string descKey = $"bonus.ultimate.{ultimateId}.tooltip_desc";
                string name = Get(nameKey);
                string desc = Get(descKey);
                // If only one of the two specific keys exists, the other half falls back to the
                // generic ultimate text. If neither exists, the generic path below handles it.
                if (name != nameKey || desc != descKey)
                {
                    return (
                        name != nameKey ? name : Get("bonus.ultimate.tooltip_name"),
                        desc != descKey ? desc : Get("bonus.ultimate.tooltip_desc")
                    );
                }
            }
            return GetBonusTooltipGeneric(bonusTypeIndex);
        }

        (string title, string description) GetBonusTooltipGeneric(int bonusTypeIndex)
        {
            string id = bonusTypeIndex switch
            {
                LevelData.UltimateBonusTypeIndex => "ultimate",
                LevelData.BombBonusTypeIndex => "bomb",
                LevelData.DiamondBonusTypeIndex => "diamond",
                LevelData.TntBonusTypeIndex => "tnt",
                LevelData.TeleportBonusTypeIndex => "teleport",
                _ => LevelData.MatrixEffectKey(bonusTypeIndex),
            };

            // A null id clamps the index into BonusTypeNames and returns that name with an empty
            // description.
            if (id == null)
            {
                string fallback = LevelData.BonusTypeNames[Mathf.Clamp(bonusTypeIndex, 0, LevelData.BonusTypeNames.Length - 1)];
                return (fallback, "");
            }

            return (Get($"bonus.{id}.tooltip_name"), Get($"bonus.{id}.tooltip_desc"));
        }

        public void CycleLanguage(int direction)
        {
            if (AvailableLanguages.Length == 0) return;
            int idx = Array.IndexOf(AvailableLanguages, CurrentLanguage);
            if (idx < 0) idx = 0;
            // The double modulo keeps the result non-negative. From "cs" (0) with -1:
            // ((0-1)%2+2)%2 = 1, giving "en". An unknown current language counts as index 0.
            int next = ((idx + direction) % AvailableLanguages.Length + AvailableLanguages.Length) % AvailableLanguages.Length;
            SetLanguage(AvailableLanguages[next]);
        }
    }
}
