using System.IO;
using System.Runtime.InteropServices;

namespace Installer.InstallTools
{
    /// <summary>
    /// A service whose executable registers itself when run with RegisterCommandOptions. Without
    /// an unregister command it is removed with "sc.exe delete".
    /// </summary>
    public class SelfRegisteringServiceHandler : ServiceHandlerBase
    {
        public SelfRegisteringServiceHandler( ServiceInformation information, ServiceInformationStore store, IServiceFormatter formatter )
            : base( information, store, formatter )
        {
            if( string.IsNullOrWhiteSpace( Service.UnregisterCommand ) )
            {
                Service.UnregisterCommand = ServiceControlUtility + " delete \"" + Service.Name + "\"";
            }
        }

        protected override void PerformRegistration()
        {
            RunRegistrationCommand( Service.Executable, Service.RegisterCommandOptions );
        }
    }

    /// <summary>
    /// A .NET service, registered and removed with the framework's InstallUtil.exe.
    /// </summary>
    public class DotNetServiceHandler : ServiceHandlerBase
    {
        static readonly string InstallUtil = Path.Combine( RuntimeEnvironment.GetRuntimeDirectory(), "InstallUtil.exe" );

        public DotNetServiceHandler( ServiceInformation information, ServiceInformationStore store, IServiceFormatter formatter )
            : base( information, store, formatter )
        {
            if( string.IsNullOrWhiteSpace( Service.UnregisterCommand ) )
            {
                Service.UnregisterCommand = "\"" + InstallUtil + "\" /u \"" + Service.Executable + "\"";
            }
        }

        protected override void PerformRegistration()
        {
            RunRegistrationCommand( InstallUtil, Service.RegisterCommandOptions + " \"" + Service.Executable + "\"" );
        }
    }

    /// <summary>
    /// A service registered and removed by the caller's own commands. An empty register command
    /// means the registration is self-contained within the service.
    /// </summary>
    public class CustomServiceHandler : ServiceHandlerBase
    {
        public CustomServiceHandler( ServiceInformation information, ServiceInformationStore store, IServiceFormatter formatter )
            : base( information, store, formatter )
        {
        }

        protected override void PerformRegistration()
        {
            if( string.IsNullOrWhiteSpace( Service.RegisterCommand ) )
            {
                return;
            }
            var commandParts = ServiceController.ParseServiceCommand( Service.RegisterCommand );
            RunRegistrationCommand( commandParts.Item1, commandParts.Item2 );
        }
    }
}
