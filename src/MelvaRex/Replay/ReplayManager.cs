using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MelvaRex.Utils;
using UnityEngine;

namespace MelvaRex.Replay
{
    /// <summary>
    /// Správa uložených zaznamů - ukládání do složky Replays v persistentDataPath,
    /// buď jako čitelný JSON (.json), nebo v binárním formátu (.cnr) přes BinaryJson.
    /// </summary>
    public class ReplayManager : Singleton<ReplayManager>
    {
        /// <summary>Maximální počet uložených zaznamů (nejstarší mizí samy).</summary>
        private const int MaxReplays = 30;

        private const string JsonExtension = ".json";
        private const string BinaryExtension = ".cnr";
        /// <summary>
        /// Passed to both Encode and Decode. Files written under one value are decoded with the
        /// same value.
        /// </summary>
        private const string BinaryPurpose = "MelvaRex.Replay.v1";

        /// <summary>
        /// The shown code never reads this array. Format detection goes through
        /// BinaryJson.IsBinary.
        /// </summary>
        private static readonly byte[] BinaryMagic = { 67, 78, 82, 49 };

        private string FolderPath => Path.Combine(Application.persistentDataPath, "Replays");

        /// <summary>Stejne prepinani formatu jako u save souboru - viz BinaryJson.</summary>
        private static bool UseReadableFormat => BinaryJson.UseReadableFormat;

        /// <summary>Seznam uložených souborů (nejnovější první).</summary>
        public List<string> ListReplayFiles()
        {
            try
            {
                // A missing folder means there are no recordings yet, and that is not an error.
                if (!Directory.Exists(FolderPath)) return new List<string>();
                // Název souboru obsahuje datum a čas (yyyy-MM-dd_HH-mm-ss) - řazení podle
                // názvu DESC je i řazení od nejnovějšího, netřeba číst soubory z disku.
                return Directory.GetFiles(FolderPath)
                    .Where(f => f.EndsWith(JsonExtension, StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(BinaryExtension, StringComparison.OrdinalIgnoreCase))
                    .Select(Path.GetFileName)
                    .OrderByDescending(f => f)
                    .ToList();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ReplayManager] ListReplayFiles falhou: " + e.Message);
                return new List<string>();
            }
        }

        /// <summary>Načte záznam ze souboru (null při chybě).</summary>
        public ReplayData LoadReplay(string fileName)
        {
            try
            {
                string path = Path.Combine(FolderPath, fileName);
                if (!File.Exists(path)) return null;
                byte[] bytes = File.ReadAllBytes(path);
                // Files are recognised by their content, not their extension, so a renamed file
                // still loads in the right format.
                string json = IsBinary(bytes) ? DecodeBinary(bytes) : Encoding.UTF8.GetString(bytes);
                return JsonUtility.FromJson<ReplayData>(json);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ReplayManager] LoadReplay({fileName}) falhou: {e.Message}");
                return null;
            }
        }

        /// <summary>Uloží záznam pod datem/časem v názvu. Vrací název souboru.</summary>
        public string SaveReplay(ReplayData data)
        {
            try
            {
                Directory.CreateDirectory(FolderPath);
                // Uses a resolution of one second. Two saves within the same second in the same
                // format overwrite each other's file.
                string fileName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");

                // Citelny format -> JSON .json, jinak binarne .cnr.
                string saved;
                if (UseReadableFormat)
                {
                    saved = fileName + JsonExtension;
                    // The pretty-printed output is only for the readable format. The binary form
                    // encodes compact JSON.
                    File.WriteAllText(Path.Combine(FolderPath, saved), JsonUtility.ToJson(data, true));
                }
                else
                {
                    saved = fileName + BinaryExtension;
                    File.WriteAllBytes(Path.Combine(FolderPath, saved), EncodeBinary(JsonUtility.ToJson(data)));
                }

                // Trimming comes after the write, so the new file counts toward the limit and can
                // never be the one removed, because it sorts first.
                TrimOldReplays();
                return saved;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[ReplayManager] SaveReplay selhalo: " + e.Message);
                return null;
            }
        }

        /// <summary>Existuje dany soubor zaznamu?</summary>
        public bool ReplayExists(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            try
            {
                // The catch turns a malformed name, which makes Path.Combine throw, into a plain
                // false.
                return File.Exists(Path.Combine(FolderPath, fileName));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Je soubor v binarnim formatu, nebo je to JSON? Rozhoduje BinaryJson.</summary>
        private static bool IsBinary(byte[] bytes) => BinaryJson.IsBinary(bytes);

        /// <summary>Zakoduje JSON text do binarniho formatu (BinaryJson).</summary>
        private static byte[] EncodeBinary(string json) => BinaryJson.Encode(json, BinaryPurpose);

        /// <summary>Obracene k EncodeBinary (bytes → JSON text).</summary>
        private static string DecodeBinary(byte[] bytes) => BinaryJson.Decode(bytes, BinaryPurpose);

        /// <summary>
        /// Trvale smaze jeden ulozeny zaznam ze souboru. Vraci true pokud se soubor
        /// skutecne smazal, false pri chybe/neexistujicim souboru.
        /// Cesta je slozena stejne jako v LoadReplay/SaveReplay (Path.Combine(FolderPath, fileName)).
        /// </summary>
        public bool DeleteReplay(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            try
            {
                string path = Path.Combine(FolderPath, fileName);
                if (!File.Exists(path)) return false;
                File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError("[ReplayManager] Mazani zaznamu '" + fileName + "' selhalo: " + e.Message);
                return false;
            }
        }

        /// <summary>Ponechá jen nejposlednějších MaxReplays zaznamy (starší smaže).</summary>
        private void TrimOldReplays()
        {
            var files = ListReplayFiles();
            if (files.Count <= MaxReplays) return;

            // Everything from index MaxReplays onward is older than the newest thirty. For
            // example, with 33 files, indexes 30 to 32 are deleted.
            for (int i = MaxReplays; i < files.Count; i++)
            {
                try
                {
                    // A file that fails to delete is skipped, so the rest of the trim still runs
                    // and the save still succeeds.
                    File.Delete(Path.Combine(FolderPath, files[i]));
                }
                catch
                {
                }
            }
        }
    }
}
