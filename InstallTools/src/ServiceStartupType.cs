namespace Installer.InstallTools
{
    /// <summary>
    /// How a service is registered, and so which handler installs and removes it.
    /// </summary>
    public enum RegistrationType
    {
        SelfRegister,
        DotNet,
        Custom,
        Native
    }

    /// <summary>
    /// Maps startup type names to the words sc.exe takes after "start=".
    /// </summary>
    public static class ServiceStartupType
    {
        /// <summary>
        /// Case is ignored; an unknown or null name gives null.
        /// </summary>
        public static string GetStartupType( string startupType )
        {
            switch( ( startupType ?? string.Empty ).ToUpperInvariant() )
            {
                case "AUTO":
                    return "auto";
                case "DELAYED":
                case "DELAYED-AUTO":
                    return "delayed-auto";
                case "MANUAL":
                case "DEMAND":
                    return "demand";
                case "DISABLED":
                    return "disabled";
                default:
                    return null;
            }
        }
    }
}
