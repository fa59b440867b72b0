// Stand-in for the outside library "Security.Cryptography" (loaded by name by Setup's
// ConfigureSecureSystemUserPage), which can't be had. Only the members Setup calls, done with the
// framework's cryptography.
using System;
using System.Security;
using System.Security.Cryptography;
using ValreNex.Security.Cryptography.SymmetricEncryption;

namespace ValreNex.Security.Cryptography.Hash
{
    /// <summary>
    /// The password's salted hash: a random 16-byte salt followed by 32 bytes of PBKDF2 (HMAC-SHA1,
    /// 10000 rounds) of its UTF-8 bytes; those 48 bytes are then encrypted as CryptoProvider does.
    /// </summary>
    public static class SaltedHashProvider
    {
        private const int SaltSize = 16;
        private const int HashSize = 32;
        private const int Iterations = 10000;

        public static byte[] HashAndEncryptPassword(SecureString value, string purpose, string encryptionKey)
        {
            byte[] plain = CryptoProvider.ToUtf8(value);
            byte[] salt = new byte[SaltSize];
            byte[] saltedHash = new byte[SaltSize + HashSize];
            try
            {
                using (var rng = new RNGCryptoServiceProvider())
                    rng.GetBytes(salt);

                Buffer.BlockCopy(salt, 0, saltedHash, 0, SaltSize);
                using (var pbkdf2 = new Rfc2898DeriveBytes(plain, salt, Iterations))
                    Buffer.BlockCopy(pbkdf2.GetBytes(HashSize), 0, saltedHash, SaltSize, HashSize);

                return CryptoProvider.Encrypt(saltedHash, purpose, encryptionKey);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                Array.Clear(saltedHash, 0, saltedHash.Length);
            }
        }
    }
}
