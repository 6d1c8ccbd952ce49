using System.IO;
using MelvaRex.Utils;
using UnityEngine;

namespace MelvaRex
{
    /// <summary>
    /// Jedno misto, ktere vi o formatu ulozenych dat na disku (binarni JSON).
    ///
    /// Stary save ve formatu BinaryFormatter BinaryJson nepozna. Pri nacteni se vrati
    /// jako prazdny zaznam a dalsi ulozeni ho prepise novym formatem.
    /// </summary>
    public static class SaveFormat
    {
        /// <summary>
        /// Passed to both FromObject and ToJson; data written under another purpose is read back as
        /// null.
        /// </summary>
        private const string Purpose = "MelvaRex.Save.v1";

        /// <summary>
        /// Zapise data pres docasny soubor, ktery pak prejmenuje na cilovy.
        /// </summary>
        public static void Write(string path, object data)
        {
            byte[] bytes = BinaryJson.FromObject(data, Purpose);

            // Writing to a side file first keeps the old save whole if writing fails part way.
            string tempPath = path + ".tmp";
            File.WriteAllBytes(tempPath, bytes);
            // File.Move does not overwrite an existing target, so the old save has to go first; a
            // crash between these two steps leaves only the .tmp file.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tempPath, path);
        }

        /// <summary>
        /// Existuje soubor a vypada jeho hlavicka jako binarni nebo textovy JSON?
        /// </summary>
        public static bool IsReadable(string path)
        {
            if (!File.Exists(path)) return false;
            try
            {
                // Staci hlavicka, cely save muze byt klidne desitky kB.
                byte[] head = ReadHead(path, 32);
                // Looks at the header only, so a file that starts right but is broken past byte 32
                // still counts as readable and fails later in Read.
                return BinaryJson.IsBinary(head) || BinaryJson.LooksLikeJson(head);
            }
            catch { return false; }
        }

        private static byte[] ReadHead(string path, int count)
        {
            using (var stream = File.OpenRead(path))
            {
                var buffer = new byte[count];
                int read = stream.Read(buffer, 0, count);
                if (read == count) return buffer;
                // A file shorter than count returns only the bytes read; an empty file returns an
                // empty array.
                var shorter = new byte[read < 0 ? 0 : read];
                System.Array.Copy(buffer, shorter, shorter.Length);
                return shorter;
            }
        }

        /// <summary>
        /// Nacte data vytvorena pres <see cref="Write"/>.
        /// </summary>
        /// <param name="defaults">non-null => prepise jejich hodnoty (JsonUtility.FromJsonOverwrite).</param>
        /// <remarks>
        /// Pokud je soubor ve starem formatu, <b>nehlasi chybu, pouze vrati null</b>.
        /// </remarks>
        public static T Read<T>(string path, T defaults = null) where T : class
        {
            if (!File.Exists(path)) return null;

            string json = BinaryJson.ToJson(File.ReadAllBytes(path), Purpose);
            if (json == null)
            {
                // Stary format, nebo cizi soubor.
                Debug.Log("[SaveFormat] " + Path.GetFileName(path) + " je ve starem formatu (BinaryFormatter)"
                    + " - bere se jako prazdny, prvni ulozeni ho prepise.");
                return null;
            }

            // Without defaults fields missing from the JSON get type defaults, not field
            // initializers; with defaults they keep the values already in that object.
            if (defaults == null) return JsonUtility.FromJson<T>(json);

            JsonUtility.FromJsonOverwrite(json, defaults);
            return defaults;
        }
    }
}
