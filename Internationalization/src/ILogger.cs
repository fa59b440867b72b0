namespace Installer.InstallTools.Internationalization
{
    /// <summary>
    /// Interface for a logger class
    /// </summary>
    public interface ILogger
    {
        void Write(string logEntry);
    }
}
