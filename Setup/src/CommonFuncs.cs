/*
 * Collects static helpers for the installer: path validation, key and secret handling, registry
 * reads, and building combo-box items from page configuration XML. Key-related calls never
 * reference the cryptography types directly; each packs its arguments into a name-to-value
 * dictionary and passes it to MethodHandler.RunStaticMethod together with an assembly name, a type
 * name and a method name, then casts the returned object. Cipher text is read as binary registry
 * values under HKEY_LOCAL_MACHINE and handed back as Base64 text.
 * RetrieveSystemKey(GlobalPropertyStore) is the one helper that reads and writes shared installer
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.IO;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Microsoft.Win32;
using Installer.InstallTools;

namespace Installer
{
    public class CommonFuncs
    {
        /// <summary>
        /// Holds one authentication-type choice as read from the page configuration XML by
        /// GetAuthTypeComboObject.
        /// </summary>
        public class ComboListItem
        {
            public string Name { get; set; }
            public string UIName { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Registry value names under which the Windows-user and SQL-service-account cipher text
        /// are stored; the Exists and Load helpers below pass them to the shared registry readers.
        /// </summary>
        private static string windowsCipherKey = "WindowsUsersCipherTextPassword";
        private static string sqlCipherKey = "SQLServiceAccountsCipherTextPassword";

        /// <summary>
        /// Win32 shlwapi call; true for UNC paths and for drive letters mapped to network shares,
        /// so such paths are rejected below.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shlwapi.dll", EntryPoint = "PathIsNetworkPath")]
        private static extern bool PathIsNetworkPath(string pszPath);

        /// <summary>
        /// Trims and normalizes path in place through ref, and returns false instead of throwing on
        /// any failure. The caller's variable is changed even when false is returned, because the
        /// trim happens first.
        /// </summary>
        public static bool IsPathFormatValid(ref string path, bool checkDrive = true)
        {
            try
            {
                path = path.Trim();

                try
                {
                    // Only used as a syntax check; the result is discarded and any exception means
                    // the format is invalid.
                    Path.GetFullPath(path);
                }
                catch (Exception)
                {
                    return false;
                }

                //Check for illegal chars
                char[] illegalChars = { '/', '#' };
                if (path.Any(p => illegalChars.Contains(p)))
                    return false;

                if (PathIsNetworkPath(path))
                    return false;

                // The DriveInfo constructor throws for a path without a usable drive root, which
                // the outer catch turns into false.
                DriveInfo drive = new DriveInfo(path);

                // When checkDrive is set, the drive must be present on this machine and be a fixed
                // disk; removable, network and optical drives are rejected.
                if (checkDrive)
                {
                    if (DriveInfo.GetDrives().Where(d => d.Name.ToLowerInvariant() == drive.Name.ToLowerInvariant()).Count() <= 0)
                        return false;

                    if (drive.DriveType.ToString().ToLowerInvariant() != "fixed")
                        return false;
                }


                // Turns a drive-relative path into an absolute one. For example "C:folder" has 'f'
                // at index 2, so it becomes "C:\" combined with "folder", giving "C:\folder"; a
                // bare "C:" is shorter than 3 and becomes "C:\".
                if (path.Length >= 3)
                {
                    if (path[2] != '\\')
                    {
                        path = Path.GetFullPath(Path.Combine(drive.RootDirectory.Name, path.Substring(2, path.Length - 2)));
                    }
                }
                else
                {
                    path = drive.RootDirectory.Name;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Generates random string that will satisfy complex password requirements
        /// 2 aA! combinations must be last in the string
        /// </summary>
        /// <returns></returns>
        public static SecureString GenerateSecureStringGuid()
        {
            // The result is the 36-character lowercase GUID text (hex digits and hyphens) followed
            // by "AA!!", 40 characters in all, so uppercase letters and punctuation are both
            // present.
            SecureString ss;

            Guid g = Guid.NewGuid();
            string guid = g.ToString().ToLower();

            ss = new System.Security.SecureString();

            foreach (char c in guid)
                ss.AppendChar(c);

            ss.AppendChar('A');
            ss.AppendChar('A');
            ss.AppendChar('!');
            ss.AppendChar('!');

            return ss;
        }

        /// <summary>
        /// Encrypts ss with encryptionKey through the reflective call; the fixed purpose value is
        /// taken from Globals.c_EncryptionPurpose.
        /// </summary>
        public static byte[] EncryptSecureString(string encryptionKey, SecureString ss)
        {
            Dictionary<string, object> methodParms = new Dictionary<string, object>();
            methodParms.Add("value", ss);
            methodParms.Add("purpose", Globals.c_EncryptionPurpose);
            methodParms.Add("encryptionKey", encryptionKey);

            return (byte[])MethodHandler.RunStaticMethod("Security.Cryptography", 
                                                         "ValreNex.Security.Cryptography.SymmetricEncryption.CryptoProvider", 
                                                         "EncryptSecureString", 
                                                         methodParms);
        }

        /// <summary>
        /// Returns false both when the subkey under HKEY_LOCAL_MACHINE is missing and when it
        /// exists without the named value; the opened key is disposed either way.
        /// </summary>
        public static bool RegistryValueExists(string regRoot, string regKey)
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(regRoot))
            {
                if (rk != null)
                {
                    if (rk.GetValue(regKey) != null)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when setupType occurs anywhere in either list string, compared ignoring case; for
        /// example "primary" and "WEBAPP" both give true. Null or empty gives false without
        /// searching.
        /// </summary>
        public static bool SetupTypeGeneratesKey(string setupType)
        {
            bool generateKey = false;

            if (!string.IsNullOrEmpty(setupType))
                generateKey = "AppServer|ApplicationServer|WebApp".IndexOf(setupType, StringComparison.OrdinalIgnoreCase) > -1 ||
                              "Standalone|Primary".IndexOf(setupType, StringComparison.OrdinalIgnoreCase) > -1;

            return generateKey;
        }

        public static bool SystemKeyAlreadyExists(string registryKey)
        {
            Dictionary<string, object> methodParms = new Dictionary<string, object>();
            methodParms.Add("registryKey", registryKey);

            return (bool)MethodHandler.RunStaticMethod("Security.Cryptography",
                                                       "ValreNex.Security.Cryptography.PmeKeyManager",
                                                       "SystemKeyExists",
                                                       methodParms);
        }

        public static string RetrieveSystemKey(string registryKey)
        {
            Dictionary<string, object> methodParms = new Dictionary<string, object>();
            methodParms.Add("registryKey", registryKey);

            return (string)MethodHandler.RunStaticMethod("Security.Cryptography",
                                                       "ValreNex.Security.Cryptography.PmeKeyManager",
                                                       "RetrieveSystemKey",
                                                       methodParms);
        }

        /// <summary>
        /// Prefers the key already held in the global properties; only when that is empty does it
        /// look up the registry path built as brand root, a backslash, then display version.
        /// </summary>
        public static string RetrieveSystemKey(GlobalPropertyStore globalProperties)
        {
            var key = globalProperties.GlobalAdvancedEncryptionKey;

            // use this to initialize when key is empty
            if (string.IsNullOrEmpty(key))
                key = RetrieveSystemKey(globalProperties.GlobalBrandRegistryRoot + @"\" + globalProperties.GlobalDisplayVersion);

            // Throws when neither source gave a key, so callers never receive an empty key.
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("encryptionKey", "Could not find encryption key");

            // set back the value updated thru the PmeKeyManager's logic
            globalProperties.GlobalAdvancedEncryptionKey = key;

            return key;
        }

        public static string GenerateSystemKey()
        {
            return MethodHandler.RunStaticMethod("Security.Cryptography",
                                                 "ValreNex.Security.Cryptography.KeyManager",
                                                 "GenerateKey",
                                                 null).ToString();
        }

        /// <summary>
        /// Null, empty or nonexistent file names give false without making the reflective call.
        /// </summary>
        public static bool KeyFileIsValid(string fileName)
        {
            bool validFile = false;

            if (!string.IsNullOrEmpty(fileName))
            {
                if (File.Exists(fileName))
                {
                    Dictionary<string, object> methodParms = new Dictionary<string, object>();
                    methodParms.Add("fileName", fileName);

                    validFile = (bool)MethodHandler.RunStaticMethod("Security.Cryptography",
                                                                    "ValreNex.Security.Cryptography.KeyManager",
                                                                    "ValidateKeyFile",
                                                                    methodParms);
                }
            }

            return validFile;
        }

        public static string ExtractSystemKeyFromFile(string fileName)
        {
            Dictionary<string, object> methodParms = new Dictionary<string, object>();
            methodParms.Add("fileName", fileName);

            return (string)MethodHandler.RunStaticMethod("Security.Cryptography",
                                                         "ValreNex.Security.Cryptography.KeyManager",
                                                         "ExtractKeyFromFile",
                                                         methodParms);
        }

        public static bool ExportKeyToFile(string key, string fileName)
        {
            Dictionary<string, object> methodParms = new Dictionary<string, object>();
            methodParms.Add("key", key);
            methodParms.Add("fileName", fileName);

            return (bool)MethodHandler.RunStaticMethod("Security.Cryptography",
                                                        "ValreNex.Security.Cryptography.KeyManager",
                                                        "ExportKeyFromString",
                                                        methodParms);
        }

        public static bool WindowsCipherTextExists(string regKey)
        {
            return RegistryValueExists(regKey, windowsCipherKey);
        }

        public static string LoadWindowsCipherText(string regKey)
        {
            return LoadCipherTextValueFromRegistry(regKey, windowsCipherKey);
        }

        public static bool SqlCipherTextExists(string regKey)
        {
            return RegistryValueExists(regKey, sqlCipherKey);
        }

        public static string LoadSQLCipherText(string regKey)
        {
            return LoadCipherTextValueFromRegistry(regKey, sqlCipherKey);
        }
        #region Utility functions
        /// <summary>
        /// Reads a binary registry value under HKEY_LOCAL_MACHINE and returns it as Base64 text, or
        /// an empty string when the value is absent.
        /// </summary>
        private static string LoadCipherTextValueFromRegistry(string regKey, string valueName)
        {
            string cipherText = string.Empty;

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regKey))
            {
                byte [] cipherTextData = (byte [])key.GetValue(valueName);
                if (cipherTextData != null)
                    cipherText = Convert.ToBase64String(cipherTextData);
            }

            return cipherText;
        }

        /// <summary>
        /// Each AuthenticationTypeItem under the SQLCombo element becomes one item; ToList runs the
        /// projection immediately, so an element lacking Name, UIName or Description throws here
        /// rather than later while the list is enumerated.
        /// </summary>
        public static IEnumerable<ComboListItem> GetAuthTypeComboObject(XElement xmlPageConfig)
        {
            //Convert config nodes to C# object
            return xmlPageConfig.Element("SQLCombo").Elements("AuthenticationTypeItem").Select(
                    x => new ComboListItem()
                    {
                        Name = x.Attribute("Name").Value,
                        UIName = x.Attribute("UIName").Value,
                        Description = x.Attribute("Description").Value
                    }
                ).ToList();
        }
        #endregion
    }
}
