using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Installer.InstallTools;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    // Calls the Security.Cryptography stand-in by name through MethodHandler, as CommonFuncs does.
    public class CryptographyStubTests
    {
        private const string Asm = "Security.Cryptography";
        private const string KeyManager = "ValreNex.Security.Cryptography.KeyManager";

        private static object Run(string type, string method, params object[] nameValues)
        {
            Dictionary<string, object> parms = null;
            if (nameValues.Length > 0)
            {
                parms = new Dictionary<string, object>();
                for (int i = 0; i < nameValues.Length; i += 2)
                    parms.Add((string)nameValues[i], nameValues[i + 1]);
            }
            return MethodHandler.RunStaticMethod(Asm, type, method, parms);
        }

        private static SecureString Secure(string s)
        {
            var ss = new SecureString();
            foreach (char c in s)
                ss.AppendChar(c);
            return ss;
        }

        // The cipher format the installed product reads: 16-byte IV, then AES-CBC under HMAC-SHA256(key, purpose).
        private static byte[] Decrypt(byte[] data, string purpose, string key)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            using (var aes = Aes.Create())
            {
                aes.Key = hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose));
                aes.IV = data.Take(16).ToArray();
                using (var d = aes.CreateDecryptor())
                    return d.TransformFinalBlock(data, 16, data.Length - 16);
            }
        }

        [Fact]
        public void GeneratedKeyIsExportedValidatedAndReadBack()
        {
            string key = Run(KeyManager, "GenerateKey").ToString();
            string file = Path.GetTempFileName();
            try
            {
                Assert.True((bool)Run(KeyManager, "ExportKeyFromString", "key", key, "fileName", file));
                Assert.True((bool)Run(KeyManager, "ValidateKeyFile", "fileName", file));
                Assert.Equal(key, (string)Run(KeyManager, "ExtractKeyFromFile", "fileName", file));
                Assert.NotEqual(key, Run(KeyManager, "GenerateKey").ToString());
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void MissingOrCorruptKeyFileIsRefused()
        {
            string file = Path.GetTempFileName();
            try
            {
                Run(KeyManager, "ExportKeyFromString", "key", "0123456789abcdef", "fileName", file);
                string[] lines = File.ReadAllLines(file);
                lines[0] = (lines[0][0] == 'A' ? "B" : "A") + lines[0].Substring(1);
                File.WriteAllLines(file, lines);

                Assert.False((bool)Run(KeyManager, "ValidateKeyFile", "fileName", file));
                Assert.Equal("", Run(KeyManager, "ExtractKeyFromFile", "fileName", file));
                Assert.Equal("", Run(KeyManager, "ExtractKeyFromFile", "fileName", file + ".missing"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void PasswordIsEncryptedWithKeyAndPurpose()
        {
            string key = Run(KeyManager, "GenerateKey").ToString();
            var cipher = (byte[])Run("ValreNex.Security.Cryptography.SymmetricEncryption.CryptoProvider", "EncryptSecureString",
                                     "value", Secure("Pa55word!"), "purpose", Globals.c_EncryptionPurpose, "encryptionKey", key);

            Assert.Equal("Pa55word!", Encoding.UTF8.GetString(Decrypt(cipher, Globals.c_EncryptionPurpose, key)));
            Assert.NotEqual(cipher, (byte[])Run("ValreNex.Security.Cryptography.SymmetricEncryption.CryptoProvider", "EncryptSecureString",
                                                "value", Secure("Pa55word!"), "purpose", Globals.c_EncryptionPurpose, "encryptionKey", key));

            // The supervisor password: a 16-byte salt and its PBKDF2 hash, encrypted the same way.
            var saltedHash = Decrypt((byte[])Run(" ValreNex.Security.Cryptography.Hash.SaltedHashProvider", "HashAndEncryptPassword",
                                                 "value", Secure("Pa55word!"), "purpose", Globals.c_EncryptionPurpose, "encryptionKey", key),
                                     Globals.c_EncryptionPurpose, key);
            using (var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes("Pa55word!"), saltedHash.Take(16).ToArray(), 10000))
                Assert.Equal(pbkdf2.GetBytes(32), saltedHash.Skip(16).ToArray());
        }

        [Fact]
        public void SystemKeyIsReadFromTheVersionRegistryKey()
        {
            string root = @"SOFTWARE\InstallerTests\" + Guid.NewGuid().ToString("N");
            const string PmeKeyManager = "ValreNex.Security.Cryptography.PmeKeyManager";
            try
            {
                Assert.False((bool)Run(PmeKeyManager, "SystemKeyExists", "registryKey", root));
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(root))
                    rk.SetValue("SystemKey", "the key");

                Assert.True((bool)Run(PmeKeyManager, "SystemKeyExists", "registryKey", root));
                Assert.Equal("the key", Run(PmeKeyManager, "RetrieveSystemKey", "registryKey", root));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(root, false);
            }
        }
    }
}
