namespace Installer.InstallTools
{
    /// <summary>
    /// Values shared by the setup's callers of the cryptography library.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// The purpose the setup's passwords are encrypted and hashed for; the same value must be
        /// given to decrypt them.
        /// </summary>
        public const string c_EncryptionPurpose = "InstallerPasswordEncryption";
    }
}
