/*
 * Keeps three numbered save slots, each stored in its own file under the persistent data path and
 * named after the product and the slot number. Every entry point checks the slot range first; Load
 * and Delete also check that the file exists and that its header is readable. Load and Save
 * delegate the format to SaveFormat. Exceptions are logged and swallowed, so callers see null or
 * no effect instead of an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelvaRex.Utils.Debug;
using UnityEngine;

namespace MelvaRex
{
    /// <summary>
    /// Data jednoho slotu ulozene hry. Kazdy slot ma vlastni soubor.
    /// </summary>
    [Serializable]
    public class SaveSlotData
    {
        public int storyLevelIndex;
        public int totalScore;
        public double playSeconds;
        public List<string> inventory = new List<string>();
        /// <summary>Verze formatu slotu.</summary>
        public int formatVersion = 1;
        /// <summary>
        /// Cas ulozeni v UTC, format ISO 8601 ("o").
        /// </summary>
        public string savedAtIso;

        /// <summary>Lokalni cas posledniho ulozeni.</summary>
        public DateTime SavedAtLocal
        {
            get
            {
                // RoundtripKind keeps the UTC kind from the "o" string, which ends in Z, so
                // ToLocalTime converts it correctly.
                if (!string.IsNullOrEmpty(savedAtIso)
                    && DateTime.TryParse(savedAtIso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var utc))
                {
                    return utc.ToLocalTime();
                }
                // A missing or unparsable timestamp gives DateTime.MinValue, which callers can
                // treat as never saved.
                return DateTime.MinValue;
            }
        }

        /// <summary>Pocet slotu (#1..#3).</summary>
        public const int SlotCount = 3;
    }

    public static class SaveSlots
    {
        private static string PathFor(int slot)
        {
            // Slot 2 becomes productName_save_2.dat in the persistent data folder.
            string name = Application.productName + "_save_" + slot + ".dat";
            return Path.Combine(Application.persistentDataPath, name);
        }

        public static bool Exists(int slot)
        {
            // The range check short-circuits, so slot 0 or 4 returns false without touching the
            // disk.
            return slot >= 1 && slot <= SaveSlotData.SlotCount && SaveFormat.IsReadable(PathFor(slot));
        }

        /// <summary>
        /// Stejne jako <see cref="SaveFormat.Read{T}"/>: soubor ve starem formatu (BinaryFormatter) vrati
        /// null, nespadne.
        /// </summary>
        public static SaveSlotData Load(int slot)
        {
            if (!Exists(slot)) return null;
            // An old-format file passes the header check but comes back as null from Read, the
            // same as an empty slot.
            try { return SaveFormat.Read<SaveSlotData>(PathFor(slot)); }
            catch (Exception e)
            {
                DebugUtils.LogError("SaveSlots.Load(" + slot + ") selhalo: " + e, e);
                return null;
            }
        }

        public static void Save(int slot, SaveSlotData data)
        {
            if (slot < 1 || slot > SaveSlotData.SlotCount || data == null) return;
            try
            {
                // The timestamp is written into the caller's object before the write, so it stays
                // changed even if the write then fails.
                data.savedAtIso = System.DateTime.UtcNow.ToString("o");
                SaveFormat.Write(PathFor(slot), data);
            }
            catch (Exception e)
            {
                DebugUtils.LogError("SaveSlots.Save(" + slot + ") selhalo: " + e, e);
            }
        }

        public static void Delete(int slot)
        {
            // A file whose header isn't recognized fails Exists and is therefore left on disk.
            try { if (Exists(slot)) File.Delete(PathFor(slot)); }
            catch (Exception e) { DebugUtils.LogError("SaveSlots.Delete(" + slot + ") selhalo: " + e, e); }
        }
    }
}
