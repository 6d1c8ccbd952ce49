using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace MelvaRex.Utils
{
    /// <summary>
    /// Obfuscated storage for JSON served through StreamingAssets.
    ///
    /// StreamingAssets content is unreachable as code, but a dump of the APK/AAB or the
    /// download cache is still enough to read every level and economy value. This format
    /// makes the data require the game's own runtime to interpret:
    ///   gzip(UTF-8 json) + AES-256-CBC with a key derived from a constant these files do not carry.
    ///
    /// Editor and development builds keep writing readable JSON so the existing assets stay diffable.
    /// The loaders detect the format from the bytes themselves, so both forms work without changing
    /// their metadata.
    ///
    /// This is obfuscation, not DRM - anybody who reads this code can reproduce the key.
    /// </summary>
    public static class BinaryJson
    {
        /// <summary>
        /// Files begin with these 4 magic bytes, then a 16-byte IV, then the ciphertext.
        /// </summary>
        static readonly byte[] Magic = { (byte)'C', (byte)'N', (byte)'R', (byte)'1' };
        const int IvLength = 16;

        public static bool UseReadableFormat =>
            UnityEngine.Application.isEditor || UnityEngine.Debug.isDebugBuild;

        public static bool IsBinary(byte[] bytes)
        {
            // Anything shorter than magic plus IV cannot hold an encrypted payload.
            if (bytes == null || bytes.Length < Magic.Length + IvLength) return false;
            for (int i = 0; i < Magic.Length; i++)
                if (bytes[i] != Magic[i]) return false;
            return true;
        }

        /// <summary>
        /// Detects the readable form even behind a byte-order mark, which Windows tools tend to add.
        /// Without this, readable data would not be recognised and the file is rejected.
        /// </summary>
        public static bool LooksLikeJson(byte[] bytes)
        {
            if (bytes == null) return false;
            // Only the first 8 bytes are checked. Whitespace and the BOM bytes are skipped, and
            // the first other byte must be '{', so a top-level JSON array does not count.
            for (int i = 0; i < bytes.Length && i < 8; i++)
            {
                byte b = bytes[i];
                if (b == 0x20 || b == 0x09 || b == 0x0D || b == 0x0A) continue;
                // UTF-8 BOM
                if (b == 0xEF || b == 0xBB || b == 0xBF) continue;
                return b == (byte)'{';
            }
            return false;
        }

        public static byte[] Encode(string json, string purpose)
        {
            byte[] raw = Encoding.UTF8.GetBytes(json);
            byte[] compressed;
            using (var ms = new MemoryStream())
            {
                // leaveOpen=true lets the gzip stream be disposed, which flushes the gzip trailer,
                // before ms.ToArray reads the buffer.
                using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
                    gz.Write(raw, 0, raw.Length);
                compressed = ms.ToArray();
            }

            using (Aes aes = Aes.Create())
            {
                aes.Key = KeyFor(purpose);
                // A new random IV is made for every encode and stored in the clear after the
                // magic, so encoding the same JSON twice gives different bytes.
                aes.GenerateIV();
                using (var ms = new MemoryStream())
                {
                    ms.Write(Magic, 0, Magic.Length);
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (ICryptoTransform enc = aes.CreateEncryptor())
                    {
                        byte[] cipher = enc.TransformFinalBlock(compressed, 0, compressed.Length);
                        ms.Write(cipher, 0, cipher.Length);
                    }
                    return ms.ToArray();
                }
            }
        }

        public static string Decode(byte[] bytes, string purpose)
        {
            // Assumes IsBinary has already validated the header. A wrong purpose or product name
            // gives the wrong key, which normally shows up as a padding exception.
            int offset = Magic.Length;
            byte[] iv = new byte[IvLength];
            Array.Copy(bytes, offset, iv, 0, IvLength);
            offset += IvLength;

            byte[] compressed;
            using (Aes aes = Aes.Create())
            {
                aes.Key = KeyFor(purpose);
                aes.IV = iv;
                using (ICryptoTransform dec = aes.CreateDecryptor())
                    compressed = dec.TransformFinalBlock(bytes, offset, bytes.Length - offset);
            }

            using (var ms = new MemoryStream(compressed))
            using (var gz = new GZipStream(ms, CompressionMode.Decompress))
            using (var sr = new StreamReader(gz, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>Json text from file bytes, whatever form they are stored in.</summary>
        public static string ToJson(byte[] bytes, string purpose)
        {
            string text;
            if (IsBinary(bytes))
                text = Decode(bytes, purpose);
            else if (LooksLikeJson(bytes))
                text = Encoding.UTF8.GetString(bytes);
            else
                return null;
            return text;
        }

        /// <summary>Builds a file of the right form for the current build.</summary>
        public static byte[] FromObject(object data, string purpose)
        {
            string json = UnityEngine.JsonUtility.ToJson(data, UseReadableFormat);
            // Editor and debug builds write indented plain JSON; release builds write the
            // encrypted form.
            return UseReadableFormat ? Encoding.UTF8.GetBytes(json) : Encode(json, purpose);
        }

        static byte[] KeyFor(string purpose)
        {
            // The key depends on both purpose and productName, so renaming the product makes
            // existing encrypted files unreadable.
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(purpose + "|" + Application.productName + "|BDash"));
        }
    }
}
