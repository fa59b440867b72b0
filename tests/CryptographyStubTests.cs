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
    // The key and password jobs through CommonFuncs, which calls the Security.Cryptography stand-in by name.
    public class CryptographyStubTests
    {
        private const string Asm = "Security.Cryptography";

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
            string key = CommonFuncs.GenerateSystemKey();
            string file = Path.GetTempFileName();
            try
            {
                Assert.True(CommonFuncs.ExportKeyToFile(key, file));
                Assert.True(CommonFuncs.KeyFileIsValid(file));
                Assert.Equal(key, CommonFuncs.ExtractSystemKeyFromFile(file));
                Assert.NotEqual(key, CommonFuncs.GenerateSystemKey());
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
                CommonFuncs.ExportKeyToFile("0123456789abcdef", file);
                string[] lines = File.ReadAllLines(file);
                lines[0] = (lines[0][0] == 'A' ? "B" : "A") + lines[0].Substring(1);
                File.WriteAllLines(file, lines);

                Assert.False(CommonFuncs.KeyFileIsValid(file));
                Assert.Equal("", CommonFuncs.ExtractSystemKeyFromFile(file));
                Assert.False(CommonFuncs.KeyFileIsValid(file + ".missing"));
                Assert.Equal("", CommonFuncs.ExtractSystemKeyFromFile(file + ".missing"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void PasswordIsEncryptedWithKeyAndPurpose()
        {
            string key = CommonFuncs.GenerateSystemKey();
            byte[] cipher = CommonFuncs.EncryptSecureString(key, Secure("Pa55word!"));

            Assert.Equal("Pa55word!", Encoding.UTF8.GetString(Decrypt(cipher, Globals.c_EncryptionPurpose, key)));
            Assert.NotEqual(cipher, CommonFuncs.EncryptSecureString(key, Secure("Pa55word!")));

            // The supervisor password, as ConfigureSecureSystemUserPage asks for it: a 16-byte salt
            // and its PBKDF2 hash, encrypted the same way.
            var saltedHash = Decrypt((byte[])Run("ValreNex.Security.Cryptography.Hash.SaltedHashProvider", "HashAndEncryptPassword",
                                                 "value", Secure("Pa55word!"), "purpose", Globals.c_EncryptionPurpose, "encryptionKey", key),
                                     Globals.c_EncryptionPurpose, key);
            using (var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes("Pa55word!"), saltedHash.Take(16).ToArray(), 10000))
                Assert.Equal(pbkdf2.GetBytes(32), saltedHash.Skip(16).ToArray());
        }

        [Fact]
        public void SystemKeyIsReadFromTheVersionRegistryKey()
        {
            string root = @"SOFTWARE\InstallerTests\" + Guid.NewGuid().ToString("N");
            try
            {
                Assert.False(CommonFuncs.SystemKeyAlreadyExists(root));
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(root))
                    rk.SetValue("SystemKey", "the key");

                Assert.True(CommonFuncs.SystemKeyAlreadyExists(root));
                Assert.Equal("the key", CommonFuncs.RetrieveSystemKey(root));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(root, false);
            }
        }
    }
}
