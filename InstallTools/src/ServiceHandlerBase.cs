using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    /// <summary>
    /// Template for installing one service: Install runs fixed steps, and subclasses supply only
    /// PerformRegistration. Every sc.exe step throws InvalidOperationException on failure, which
    /// stops the remaining steps.
    /// </summary>
    public abstract class ServiceHandlerBase : IServiceHandler
    {
        /// <summary>
        /// Left unexpanded; whatever runs it must expand %systemroot% for the path to resolve.
        /// </summary>
        protected const string ServiceControlUtility = @"%systemroot%\system32\sc.exe";

        [SuppressMessage( "Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes",
            Justification = "Too risky to change at this point in time." )]
        protected static readonly NTServiceController ServiceController = new NTServiceController();

        [SuppressMessage( "Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes",
            Justification = "Too risky to change at this point in time." )]
        protected static readonly WinUtilities Utilities = new WinUtilities();

        protected abstract void PerformRegistration();

        /// <summary>
        /// Gets the service information settings.
        /// </summary>
        public ServiceInformation Service { get; }

        /// <summary>
        /// Registry store of service information.
        /// </summary>
        protected ServiceInformationStore Store { get; }

        /// <summary>
        /// Formats localized strings.
        /// </summary>
        protected IServiceFormatter Formatter { get; }

        /// <summary>
        /// Constructor.
        /// </summary>
        protected ServiceHandlerBase( ServiceInformation information, ServiceInformationStore store, IServiceFormatter formatter )
        {
            if( information == null )
            {
                throw new ArgumentNullException( "information" );
            }
            if( store == null )
            {
                throw new ArgumentNullException( "store" );
            }
            Service = information;
            Store = store;
            // A null formatter is replaced with the default, so Formatter is never null.
            Formatter = formatter ?? new DefaultServiceFormatter();
        }

        /// <summary>
        /// Registers and prepares the Windows service.
        /// </summary>
        public void Install()
        {
            // The order matters. Validation runs first so a missing executable aborts before
            // anything is registered. Registration must happen before any "sc config" call,
            // because those need an existing service. Metadata is written last, so it is recorded
            // only when every earlier step succeeded.
            ValidateServiceInformation( Service );
            RegisterService();
            SetDependencies();
            SetRestart();
            SetDefaultAccount();
            SetDisplayName();
            SetDescription();
            SetServiceMetadata();
        }

        /// <summary>
        /// Unregisters the service and removes any custom
        /// service metadata added during setup.
        /// </summary>
        public void Uninstall()
        {
            // The service is unregistered before its metadata is removed. If unregistration
            // throws, the metadata stays behind so a later uninstall can still find the command.
            UnregisterService();
            RemoveServiceMetadata();
        }

        /// <summary>
        /// Registers the Windows service.
        /// </summary>
        protected void RegisterService()
        {
            // Skips registration when a service with this name already exists, so reinstall does
            // not fail on duplicate registration. The later config steps still run and overwrite
            // its settings.
            if( Exists() )
            {
                return;
            }
            PerformRegistration();
        }

        /// <summary>
        /// Runs the given service registration command with the given command
        /// line arguments. This method is overridable to provide custom
        /// registration of services.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="args"></param>
        protected virtual void RunRegistrationCommand( string command, string args )
        {
            if( !RunExecutable( command, args ) )
            {
                throw new InvalidOperationException( $"Could not register service {Service.Name}." );
            }
        }

        /// <summary>
        /// Unregisters the Windows service.
        /// </summary>
        protected void UnregisterService()
        {
            // No fallback exists; a service without an unregister command cannot be uninstalled by
            // this method.
            if( string.IsNullOrWhiteSpace( Service.UnregisterCommand ) )
            {
                throw new InvalidOperationException( $"Missing unregister command for service {Service.Name}." );
            }

            // Item1 is the executable and Item2 its arguments.
            var commandParts = ServiceController.ParseServiceCommand( Service.UnregisterCommand );
            if( !RunExecutable( commandParts.Item1, commandParts.Item2 ) )
            {
                throw new InvalidOperationException( $"Could not unregister service {Service.Name}." );
            }
        }

        /// <summary>
        /// Sets metadata used by the service management tool.
        /// This method is virtual to allow more or less metadata
        /// to be stored for a service.
        /// </summary>
        protected virtual void SetServiceMetadata()
        {
            Store.UpdateServiceInformation( Service );
        }

        /// <summary>
        /// Removes service metadata when a service is uninstalled.
        /// This method is virtual to allow more or less metadata
        /// to be removed for a service if necessary.
        /// </summary>
        protected virtual void RemoveServiceMetadata()
        {
            Store.RemoveServiceInformation( Service.Name );
        }

        /// <summary>
        /// Generically starts a service with a timeout.
        /// </summary>
        public void Start( int timeoutSeconds )
        {
            var errMessage = ServiceController.StartServiceWithTimeout( Service.Name, timeoutSeconds );
            if( !string.IsNullOrEmpty( errMessage ) )
            {
                throw new InvalidOperationException( "Service " + Service.Name + ": " + errMessage );
            }
        }

        /// <summary>
        /// Generically stops a service with timeout.
        /// </summary>
        public void Stop( int timeoutSeconds )
        {
            var errMessage = ServiceController.StopServiceWithTimeout( Service.Name, timeoutSeconds );
            if( !string.IsNullOrEmpty( errMessage ) )
            {
                throw new InvalidOperationException( "Service " + Service.Name + ": " + errMessage );
            }
        }

        /// <summary>
        /// Generically restarts a service with timeout.
        /// </summary>
        /// <param name="timeoutSeconds"></param>
        public void Restart( int timeoutSeconds )
        {
            var errMessage = ServiceController.RestartServiceWithTimeout( Service.Name, timeoutSeconds );
            if( !string.IsNullOrEmpty( errMessage ) )
            {
                throw new InvalidOperationException( "Service " + Service.Name + ": " + errMessage );
            }
        }

        /// <summary>
        /// Tests whether an NT Service is running or not.
        /// </summary>
        public bool IsRunning()
        {
            return Utilities.IsServiceRunning( Service.Name );
        }

        /// <summary>
        /// Enables the service by setting the proper startup type.
        /// </summary>
        public void Enable()
        {
            SetStartupType( Service.StartupType );
        }

        /// <summary>
        /// Disables the service by setting the proper startup type.
        /// </summary>
        public void Disable()
        {
            // "disabled" must be a name ServiceStartupType.GetStartupType recognises, otherwise
            // Disable throws.
            SetStartupType( "disabled" );
        }

        /// <summary>
        /// Sets the startup type of the service once it has been registered.
        /// </summary>
        /// <param name="startupType"></param>
        protected void SetStartupType( string startupType )
        {
            // A null result means the name is unknown, which covers a null StartupType passed in
            // by Enable.
            var startCommandText = ServiceStartupType.GetStartupType( startupType );
            if( startCommandText == null )
            {
                throw new InvalidOperationException( "Unrecognized startup type: " + startupType + ". " );
            }
            // The service name is not quoted here, unlike SetServiceUserAccount, so a name
            // containing spaces would be split into separate arguments.
            if( !RunExecutable( ServiceControlUtility, "config " + Service.Name + " start= " + startCommandText ) )
            {
                throw new InvalidOperationException( "Could not set startup type for service " + Service.Name + "." );
            }
        }

        /// <summary>
        /// Tests whether a service exists or not.
        /// </summary>
        public bool Exists()
        {
            return ServiceController.ServiceExists( Service.Name );
        }

        /// <summary>
        /// Tests whether a service is starting automatically or not.
        /// </summary>
        public bool AutoStart()
        {
            var startupType = ServiceStartupType.GetStartupType( Service.StartupType );
            // Both automatic kinds count as auto-start; the comparison is against the sc.exe
            // spellings returned by GetStartupType.
            return startupType == "auto" || startupType == "delayed-auto";
        }

        /// <summary>
        /// Sets the login account to the specified user and password.
        /// </summary>
        /// <param name="account"></param>
        /// <param name="password"></param>
        public virtual void SetServiceUserAccount( string account, string password )
        {
            // Account and password are escaped so embedded quotes or trailing backslashes cannot
            // end the quoted argument early.
            var args = "config \"" + Service.Name + "\" obj= \"" + EscapeQuotedArgument( account ) + "\" password= \"" + EscapeQuotedArgument( password ) + "\"";
            if( !RunExecutable( ServiceControlUtility, args ) )
            {
                throw new InvalidOperationException( "Could not set service user account for service " + Service.Name + "." );
            }
        }

        /// <summary>
        /// Sets the services dependencies each time invoked.
        /// </summary>
        protected virtual void SetDependencies()
        {
            SetDependencies( Service.Dependencies );
        }

        /// <summary>
        /// Given a list of service dependency names, removes those
        /// dependencies which do not already exist.
        /// </summary>
        /// <param name="allDependencies"></param>
        /// <returns></returns>
        protected IEnumerable<string> RemoveMissingServiceDependencies( IEnumerable<string> allDependencies )
        {
            var dependencies = new List<string>();
            var existingServiceNames = GetExistingServiceNames();
            foreach( var dependencyName in allDependencies )
            {
                int notUsed;
                // Numeric entries are installer ordering hints, not services, so they are dropped
                // silently rather than logged as missing.
                if( !int.TryParse( dependencyName, out notUsed ) )
                {
                    if( !existingServiceNames.Contains( dependencyName ) )
                    {
                        // A missing dependency is logged and skipped rather than failing the
                        // install.
                        GlobalLog.LogInfo( $"Service {Service.Name} has a dependency on '{dependencyName}' which was not found. " +
                                           $"This dependency will not be registered with Windows." );
                    }
                    else
                    {
                        dependencies.Add( dependencyName );
                    }
                }
            }
            return dependencies;
        }

        /// <summary>
        /// Sets dependencies of the service, if any.
        /// </summary>
        protected void SetDependencies( IEnumerable<string> dependencies )
        {
            if( dependencies == null )
            {
                return;
            }
            // Remove integer dependencies, they reflect an installer dependency and not an
            // actual service dependency.
            int notUsed;
            // With no service dependencies left, nothing is sent. Existing dependencies in the
            // service control manager are then left as they were rather than cleared.
            dependencies = dependencies.Where( d => !int.TryParse( d, out notUsed ) );

            // Remove dependencies on services which do not already exist.
            dependencies = RemoveMissingServiceDependencies( dependencies );

            // Remove dependencies which are not meant to be added to the registry
            // from the full list.
            dependencies = dependencies.Where( d => !ServiceManager.IsInhibitedDependency( d ) );

            // Construct the dependency list
            var dependencyList = string.Join( "/", dependencies );

            // sc.exe takes dependencies separated by "/", e.g. "A/B".
            if( string.IsNullOrWhiteSpace( dependencyList ) )
            {
                return;
            }

            var args = "config " + Service.Name + " depend= " + dependencyList;
            if( !RunExecutable( ServiceControlUtility, args ) )
            {
                throw new InvalidOperationException( "Could not set dependencies for service " + Service.Name + "." );
            }
        }

        /// <summary>
        /// Sets the recovery restart options for this service
        /// </summary>
        protected void SetRestart()
        {
            // Zero or negative seconds means no recovery actions are configured.
            if( Service.RestartSeconds <= 0 )
            {
                return;
            }
            // Two restart actions are set, each after RestartSeconds, followed by an empty action;
            // reset= 0 never resets the failure count. sc.exe reads action delays in milliseconds.
            string args = $"failure {Service.Name} reset= 0 actions= restart/{Service.RestartSeconds * 1000}/restart/{Service.RestartSeconds * 1000}//";
            if( !RunExecutable( ServiceControlUtility, args ) )
            {
                throw new InvalidOperationException( "Could not set restart for service " + Service.Name + "." );
            }
        }

        /// <summary>
        /// Runs an executable using a timeout.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="args"></param>
        /// <param name="exitCodeLimit"></param>
        /// <param name="timeoutSeconds"></param>
        /// <returns></returns>
        protected static bool RunExecutable( string command, string args, int exitCodeLimit = 1, int timeoutSeconds = 300 )
        {
            // exitCodeLimit is passed through to RunExecutableWithExitCodeAndTimeout as given,
            // default 1, with a default timeout of 300 seconds.
            return Utilities.RunExecutableWithExitCodeAndTimeout( command, args, exitCodeLimit, timeoutSeconds );
        }

        /// <summary>
        /// Escapes a value so that it stays a single argument
        /// when placed between double quotes on a command line.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        static string EscapeQuotedArgument( string value )
        {
            if( string.IsNullOrEmpty( value ) )
            {
                return value;
            }
            // Follows the Windows command-line quoting rules: backslashes before a quote are
            // doubled and the quote is escaped. For example a\"b becomes a\\\"b.
            var escaped = Regex.Replace( value, @"(\\*)""", @"$1$1\""" );
            // Trailing backslashes are doubled so they do not escape the closing quote that the
            // caller appends. For example dir\ becomes dir\\.
            return Regex.Replace( escaped, @"(\\+)$", @"$1$1" );
        }

        /// <summary>
        /// Sets the default user account used by the service,
        /// if this information is available.
        /// </summary>
        protected void SetDefaultAccount()
        {
            if( !String.IsNullOrEmpty( Service.DefaultAccount ) )
            {
                // An empty password is passed explicitly, which suits built-in accounts that have
                // no password.
                var args = "config " + Service.Name + " obj= \"" + EscapeQuotedArgument( Service.DefaultAccount ) + "\" password= \"\"";
                if( !RunExecutable( ServiceControlUtility, args ) )
                {
                    throw new InvalidOperationException( "Could not set account for service " + Service.Name + "." );
                }
            }
        }

        /// <summary>
        /// Sets the service description to be displayed
        /// in the Services console and in its description.
        /// This method is virtual instead of abstract in order
        /// to preserve behaviour from its original implementation.
        /// </summary>
        protected virtual void SetDescription()
        {
            if( string.IsNullOrWhiteSpace( Service.Description ) )
            {
                return;
            }
            var args = "description " + Service.Name + " \"" + EscapeQuotedArgument( Service.Description ) + "\"";
            if( !RunExecutable( ServiceControlUtility, args ) )
            {
                throw new InvalidOperationException( "Could not set description for service " + Service.Name + "." );
            }
        }

        /// <summary>
        /// Sets the display name of the service in the service control database
        /// each time invoked.
        /// </summary>
        protected void SetDisplayName()
        {
            // SetDisplayName always runs, even when DisplayName is empty; the formatter decides
            // what is shown.
            var displayName = Formatter.FormatDisplayName( Service );
            var args = "config " + Service.Name + " DisplayName= \"" + EscapeQuotedArgument( displayName ) + "\"";
            if( !RunExecutable( ServiceControlUtility, args ) )
            {
                throw new InvalidOperationException( "Could not set display name for service " + Service.Name + "." );
            }
        }

        /// <summary>
        /// Retrieves a list of the existing service names
        /// from the OS.
        /// </summary>
        /// <returns></returns>
        static HashSet<string> GetExistingServiceNames()
        {
            // Service names are case-insensitive on Windows, so lookups ignore case.
            var existingServices = new HashSet<string>( StringComparer.InvariantCultureIgnoreCase );
            try
            {
                foreach( var serviceController in System.ServiceProcess.ServiceController.GetServices() )
                {
                    existingServices.Add( serviceController.ServiceName );
                }
            }
            catch( System.ComponentModel.Win32Exception exception )
            {
                // On failure the set is returned empty, which causes every dependency to be
                // treated as missing and skipped.
                GlobalLog.Log( GlobalLog.LogLevel.Error, exception, "Could not retrieve services from operating system: {0}", exception.Message );
            }
            return existingServices;
        }

        /// <summary>
        /// Validates that the service information provided
        /// so as to enable better error handling.
        /// </summary>
        /// <param name="service"></param>
        protected virtual void ValidateServiceInformation( ServiceInformation service )
        {
            // File.Exists returns false for a relative path that does not resolve from the current
            // directory, as well as for a null path.
            if( !File.Exists( service.Executable ) )
            {
                throw new InvalidOperationException( $"Service executable not found for service {service.Name}: " +
                                                     $"\"{service.Executable}\"." );
            }
        }
    }
}
