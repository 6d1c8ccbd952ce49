using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelvaRex.Controls
{
    /// <summary>
    /// Swaps short input-system names for something readable, in one place instead
    /// of scattering ObjectText copies around the scene.
    ///
    /// Lives in Resources (Controls/InputLabelTable), so any scene picks it up with
    /// no wiring - the same pattern as KeyBindDefaults and PadGlyphMap.
    /// </summary>
    [CreateAssetMenu(menuName = "MelvaRex/Tabulka nazvu klaves", fileName = "InputLabelTable")]
    public class InputLabelTable : ScriptableObject
    {
        [Serializable]
        public class Entry
        {
            [Tooltip("Puvodni nazev vazby, jak ho hra vyrobi - napr. UPARROW, ESCAPE, MOUSE RIGHT, DPAD UP.")]
            public string binding;
            [Tooltip("Cim ho nahradit v Nastaveni (tam je mista dost). Prazdne = nechat puvodni.")]
            public string label;
            [Tooltip("Cim ho nahradit na malych odznacich u tlacitek. Prazdne = pouzije se Label, a kdyz je prazdny taky, zustane puvodni.")]
            public string shortLabel;
        }

        [Tooltip("Prepisy nazvu klaves. Co tu neni, zustava tak, jak to hra vyrobi sama.")]
        public Entry[] entries;

        public const string ResourcePath = "Controls/InputLabelTable";

        Dictionary<string, Entry> _map;
        static InputLabelTable _active;
        static bool _loadAttempted;

        Dictionary<string, Entry> Map
        {
            get
            {
                // The map is built lazily once. Duplicate binding names resolve to the last entry,
                // and null or nameless entries are skipped.
                if (_map != null) return _map;
                _map = new Dictionary<string, Entry>();
                if (entries != null)
                    foreach (var e in entries)
                        if (e != null && !string.IsNullOrEmpty(e.binding)) _map[e.binding] = e;
                return _map;
            }
        }

        /// <summary>
        /// Inspector edits clear the cached map, so the next lookup rebuilds it from the new
        /// entries.
        /// </summary>
        void OnValidate() { _map = null; }

        /// <summary>The long form for the Nastaveni list, or null when not in the table.</summary>
        public string Full(string raw)
        {
            // An entry with an empty label counts as absent, so the caller keeps the raw name.
            return raw != null && Map.TryGetValue(raw, out var e) && !string.IsNullOrEmpty(e.label)
                ? e.label
                : null;
        }

        /// <summary>The small form for badges, or null when not in the table.</summary>
        public string Short(string raw)
        {
            // The short form falls back to the long label, then to null, so callers keep the raw
            // name.
            if (raw == null || !Map.TryGetValue(raw, out var e)) return null;
            if (!string.IsNullOrEmpty(e.shortLabel)) return e.shortLabel;
            if (!string.IsNullOrEmpty(e.label)) return e.label;
            return null;
        }

        // ---- The asset KeyBinds actually reads. ----

        public static InputLabelTable Active
        {
            get
            {
                // Loading is attempted only once, even when the asset is missing. A null result
                // stays cached until Forget is called.
                if (!_loadAttempted)
                {
                    _loadAttempted = true;
                    _active = Resources.Load<InputLabelTable>(ResourcePath);
                }
                return _active;
            }
        }

        /// <summary>Drop the cache - the editor calls this after rewriting the asset.</summary>
        public static void Forget()
        {
            _active = null;
            _loadAttempted = false;
        }
    }
}
