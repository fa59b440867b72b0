// Stand-in for the outside library "Security.Cryptography" (loaded by name by Setup's CommonFuncs), which
// can't be had. Only the members Setup calls, done with the framework's cryptography.
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace ValreNex.Security.Cryptography.SymmetricEncryption
{
    /// <summary>
    /// AES-256-CBC (PKCS7) with the key HMAC-SHA256(UTF-8 key, UTF-8 purpose); the result is the random
    /// 16-byte IV followed by the cipher text. A SecureString is encrypted as its UTF-8 bytes.
    /// </summary>
    public static class CryptoProvider
    {
        public static byte[] EncryptSecureString(SecureString value, string purpose, string encryptionKey)
        {
            byte[] plain = ToUtf8(value);
            try
            {
                return Encrypt(plain, purpose, encryptionKey);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
            }
        }

        internal static byte[] Encrypt(byte[] plain, string purpose, string encryptionKey)
        {
            if (string.IsNullOrEmpty(encryptionKey))
                throw new ArgumentNullException(nameof(encryptionKey));

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(encryptionKey)))
            using (var aes = Aes.Create())
            {
                aes.Key = hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose ?? string.Empty));
                aes.GenerateIV();

                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    byte[] result = new byte[aes.IV.Length + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                    return result;
                }
            }
        }

        internal static byte[] ToUtf8(SecureString value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                char[] chars = new char[value.Length];
                Marshal.Copy(ptr, chars, 0, chars.Length);
                byte[] bytes = Encoding.UTF8.GetBytes(chars);
                Array.Clear(chars, 0, chars.Length);
                return bytes;
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
