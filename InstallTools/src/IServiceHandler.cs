namespace Installer.InstallTools
{
    /// <summary>
    /// Operations ServiceManager performs on one service; ServiceHandlerBase implements them.
    /// </summary>
    public interface IServiceHandler
    {
        ServiceInformation Service { get; }
        void Install();
        void Uninstall();
        void Start( int timeoutSeconds );
        void Stop( int timeoutSeconds );
        bool AutoStart();
        bool Exists();
        bool IsRunning();
        void Enable();
        void Disable();
        void SetServiceUserAccount( string account, string password );
    }
}
