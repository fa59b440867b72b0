// Stand-in for the outside library "Security.Cryptography" (loaded by name by Setup's CommonFuncs), which
// can't be had. Only the members Setup calls, done with the framework's cryptography.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ValreNex.Security.Cryptography
{
    /// <summary>
    /// The system key and its key file. The key is Base64 of 32 random bytes. The key file is two text
    /// lines: Base64 of the key's UTF-8 bytes, then Base64 of the SHA-256 of those bytes; a file whose
    /// hash does not match is refused.
    /// </summary>
    public static class KeyManager
    {
        public static string GenerateKey()
        {
            byte[] bytes = new byte[32];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(bytes);

            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Writes the key file; false when there is no key or the file can't be written.
        /// </summary>
        public static bool ExportKeyFromString(string key, string fileName)
        {
            if (string.IsNullOrEmpty(key))
                return false;

            byte[] keyBytes = Encoding.UTF8.GetBytes(key);

            try
            {
                File.WriteAllLines(fileName, new[] { Convert.ToBase64String(keyBytes), Convert.ToBase64String(Hash(keyBytes)) });
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return false;
            }

            return true;
        }

        public static bool ValidateKeyFile(string fileName)
        {
            return !string.IsNullOrEmpty(ReadKey(fileName));
        }

        /// <summary>
        /// The key held in the file, or an empty string when the file is missing or fails its check.
        /// </summary>
        public static string ExtractKeyFromFile(string fileName)
        {
            return ReadKey(fileName) ?? string.Empty;
        }

        private static string ReadKey(string fileName)
        {
            try
            {
                string[] lines = File.ReadAllLines(fileName);
                if (lines.Length < 2)
                    return null;

                byte[] keyBytes = Convert.FromBase64String(lines[0].Trim());
                byte[] hash = Convert.FromBase64String(lines[1].Trim());

                if (keyBytes.Length == 0 || Convert.ToBase64String(Hash(keyBytes)) != Convert.ToBase64String(hash))
                    return null;

                return Encoding.UTF8.GetString(keyBytes);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException || ex is FormatException)
            {
                return null;
            }
        }

        private static byte[] Hash(byte[] data)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(data);
        }
    }
}
