namespace Installer.InstallTools
{
    using Installer.InstallerUtil;

    /// <summary>
    /// Writes setup progress lines to GlobalLog at its SetupLog level.
    /// </summary>
    public static class SetupLog
    {
        public static void Write(string message)
        {
            GlobalLog.Log("SetupLog", GlobalLog.LogLevel.SetupLog, message);
        }
    }
}
