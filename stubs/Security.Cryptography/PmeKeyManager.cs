// Stand-in for the outside library "Security.Cryptography" (loaded by name by Setup's CommonFuncs), which
// can't be had. Only the members Setup calls, done with the framework's cryptography.
using Microsoft.Win32;

namespace ValreNex.Security.Cryptography
{
    /// <summary>
    /// The installed system key: the string value "SystemKey" under HKLM\&lt;registryKey&gt;, the key
    /// (&lt;brand root&gt;\&lt;display version&gt;) that also holds the encrypted account passwords. Setup
    /// only reads it; the installed product writes it.
    /// </summary>
    public static class PmeKeyManager
    {
        private const string SystemKeyValueName = "SystemKey";

        public static bool SystemKeyExists(string registryKey)
        {
            return !string.IsNullOrEmpty(RetrieveSystemKey(registryKey));
        }

        /// <summary>
        /// The stored key, or null when the registry key or its value is missing.
        /// </summary>
        public static string RetrieveSystemKey(string registryKey)
        {
            if (string.IsNullOrEmpty(registryKey))
                return null;

            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(registryKey))
                return rk?.GetValue(SystemKeyValueName) as string;
        }
    }
}
