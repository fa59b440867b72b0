using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    /// <summary>
    /// Settings for one service, as held in memory and persisted by ServiceInformationStore. Name
    /// and Executable are required and cannot change after construction.
    /// </summary>
    public class ServiceInformation
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ServiceInformation( string serviceName, string executable )
        {
            if( string.IsNullOrWhiteSpace( serviceName ) )
            {
                throw new ArgumentNullException( "serviceName" );
            }
            if( string.IsNullOrWhiteSpace( executable ) )
            {
                throw new ArgumentNullException( "executable" );
            }
            Name = serviceName;
            Executable = executable;
        }

        /// <summary>
        /// Canonical service name - required.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Executable assembly - required.
        /// </summary>
        public string Executable { get; }

        /// <summary>
        /// Display name - user visible service-specific name or translation key.
        /// This value should be a combination of the application name plus a specific service name,
        /// so that users can clearly distinguish which services belong to the application.
        /// A localization key can also be used, in which case it will be translated before being
        /// set in the registry database for the service.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Displayed in the services console. The name of the service that is currently not part of the service name.
        /// A localization key can also be used, in which case it will be translated before being
        /// set in the registry database for the service.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Service dependency list - each time a service is
        /// registered, services which this service depends upon
        /// will also be registered.
        /// </summary>
        public string[] Dependencies { get; set; }

        /// <summary>
        /// Indicates whether the service is automatically started as part of
        /// the system boot process, or only when explicitly started.
        /// </summary>
        public string StartupType { get; set; }

        /// <summary>
        /// Logon user account name. If no account is specified, the service will
        /// be unable to start before installation. At that time, an account and password
        /// can be specified to start the service.
        /// </summary>
        public string DefaultAccount { get; set; }

        /// <summary>
        /// Optional register command, typically registering the service
        /// to itself. If empty, registration is presumed to be self-contained
        /// within the service.
        /// </summary>
        public string RegisterCommand { get; set; }

        /// <summary>
        /// Optional unregister command, typically unregistering the service.
        /// If empty, registration is presumed to be self-contained within
        /// the service.
        /// </summary>
        public string UnregisterCommand { get; set; }

        /// <summary>
        /// A short identification of the class of service so that it can be
        /// grouped with other services of a similar type in the service
        /// control panel applet.
        /// </summary>
        public string ServiceClass { get; set; }

        /// <summary>
        /// Type of registration to use.
        /// </summary>
        public RegistrationType RegistrationType { get; set; }

        /// <summary>
        /// Extra options to pass to the registration command.
        /// Optional.
        /// </summary>
        public string RegisterCommandOptions { get; set; }

        /// <summary>
        /// Number of seconds to wait before restarting the service
        /// after a service fail. 
        /// </summary>
        public int RestartSeconds { get; set; }

        /// <summary>
        /// Optional index indicating the order in which services
        /// were registered.
        /// </summary>
        public int RegistrationIndex { get; set; }

        public override string ToString()
        {
            return $"[SERVICE {this.Name} ({RegistrationType}) Startup:{StartupType}]";
        }

        /// <summary>
        /// Updates empty items of this service information with the
        /// given service information.
        /// </summary>
        internal void UpdateEmptyServiceInformation( ServiceInformation information )
        {
            if( string.IsNullOrEmpty( DisplayName ) && !string.IsNullOrEmpty( information.DisplayName ) )
            {
                DisplayName = information.DisplayName;
            }
            if( string.IsNullOrEmpty( Description ) && !string.IsNullOrEmpty( information.Description ) )
            {
                Description = information.Description;
            }
            // Both arrays must be non-null, otherwise this throws NullReferenceException.
            // StartupType, RestartSeconds, RegistrationType and the other remaining fields are
            // never merged.
            if( Dependencies.Length == 0 && information.Dependencies.Length > 0 )
            {
                Dependencies = information.Dependencies;
            }
            if( string.IsNullOrEmpty( DefaultAccount ) && !string.IsNullOrEmpty( information.DefaultAccount ) )
            {
                DefaultAccount = information.DefaultAccount;
            }
            if( string.IsNullOrEmpty( RegisterCommand ) && !string.IsNullOrEmpty( information.RegisterCommand ) )
            {
                RegisterCommand = information.RegisterCommand;
            }
            if( string.IsNullOrEmpty( UnregisterCommand ) && !string.IsNullOrEmpty( information.UnregisterCommand ) )
            {
                UnregisterCommand = information.UnregisterCommand;
            }
            if( string.IsNullOrEmpty( ServiceClass ) && !string.IsNullOrEmpty( information.ServiceClass ) )
            {
                ServiceClass = information.ServiceClass;
            }
        }
    }

    /// <summary>
    /// Manages a store of service registry information in the
    /// registry database.
    /// </summary>
    public sealed class ServiceInformationStore
    {
        public string RegistryRoot { get; }

        // Service Registry constants
        const string SERVICE_METADATA_SUB_KEY = "ServiceMetadata";
        /// <summary>
        /// The value name is null, so the service name is written to and read from the key's
        /// default value. Its presence is what marks a key as the current format rather than
        /// legacy.
        /// </summary>
        const string SERVICE_NAME = null;
        const string SERVICE_CLASS = "ServiceClass";
        const string EXECUTABLE = "Executable";
        const string DISPLAY_NAME = "DisplayName";
        const string DEFAULT_ACCOUNT = "DefaultAccount";
        const string DESCRIPTION = "Description";
        const string STARTUP_TYPE = "StartupType";
        const string REGISTER_COMMAND = "RegisterCommand";
        const string UNREGISTER_COMMAND = "UnregisterCommand";
        const string DEPENDENCIES = "Dependencies";
        const string REGISTRATION_TYPE = "RegistrationType";
        const string REGISTRATION_OPTIONS = "RegisterCommandOptions";
        const string RESTART_SECONDS = "RestartSeconds";
        const string REGISTRATION_INDEX = "RegistrationIndex";
        /// <summary>
        /// Indicates if the new service manager installer is in use.
        /// </summary>
        const string SERVICE_MANAGER_FLAG = "ServiceManager";

        // Service Registration Parameters

        // Manual start type as default
        public const string DefaultStartupType = "MANUAL";

        /// <summary>
        /// Also the separator sc.exe expects in "depend=", so stored lists can be passed on
        /// unchanged.
        /// </summary>
        public const char DependencyListSeparator = '/';

        public ServiceInformationStore( string registryRoot )
        {
            if( string.IsNullOrWhiteSpace( registryRoot ) )
            {
                throw new ArgumentNullException( "registryRoot" );
            }
            RegistryRoot = registryRoot;
        }

        /// <summary>
        /// Retrieves the service information for the given service
        /// if it exists in the database.
        /// </summary>
        public ServiceInformation GetServiceInformation( string serviceName )
        {
            if( string.IsNullOrWhiteSpace( serviceName ) )
            {
                throw new ArgumentNullException( "serviceName" );
            }

            ServiceInformation info = null;
            var path = SERVICE_METADATA_SUB_KEY + @"\" + serviceName;
            RegistryKeyAction( path, serviceKey =>
            {
                info = ReadServiceInformationFromRegistryKey( serviceKey );
            } );
            return info;
        }

        /// <summary>
        /// Retrieves a list of all registered service information.
        /// </summary>
        public List<ServiceInformation> GetAllServiceInformation()
        {
            var infoList = new List<ServiceInformation>();
            RegistryKeyAction( SERVICE_METADATA_SUB_KEY, metadataKey =>
            {
                if( metadataKey != null )
                {
                    infoList = ReadAllServiceInformation( metadataKey );
                }
            } );
            return infoList;
        }

        /// <summary>
        /// Retrieves service information for all registered services.
        /// </summary>
        public IEnumerable<ServiceInformation> GetServiceInformation()
        {
            var information = new List<ServiceInformation>();
            foreach( var serviceName in GetRegisteredServiceNames() )
            {
                var serviceInfo = GetServiceInformation( serviceName );
                if( serviceInfo == null )
                {
                    throw new InvalidOperationException( "Could not read service information for " + serviceName + "." );
                }
                information.Add( serviceInfo );
            }
            return information;
        }

        /// <summary>
        /// Removes registry metadata information for the given service name.
        /// </summary>
        public void RemoveServiceInformation( string serviceName )
        {
            if( string.IsNullOrWhiteSpace( serviceName ) )
            {
                throw new ArgumentNullException( "serviceName" );
            }
            RegistryKeyAction( SERVICE_METADATA_SUB_KEY, serviceMetadataKey =>
            {
                if( serviceMetadataKey == null )
                {
                    return;
                }
                if( serviceMetadataKey.GetSubKeyNames().Contains( serviceName ) )
                {
                    serviceMetadataKey.DeleteSubKeyTree( serviceName );
                }
            } );
        }

        /// <summary>
        /// Updates the metadata of a service in the registry.
        /// </summary>
        public void UpdateServiceInformation( ServiceInformation serviceInformation )
        {
            if( serviceInformation == null )
            {
                throw new ArgumentNullException( "serviceInformation" );
            }

            RegistryKeyAction( SERVICE_METADATA_SUB_KEY, serviceMetadataKey =>
            {
                if( serviceMetadataKey == null )
                {
                    throw new InvalidOperationException( "Service metadata key does not exist." );
                }
                // The write access requested here is needed for the SetValue calls that follow.
                using( RegistryKey serviceKey = serviceMetadataKey.CreateSubKey( serviceInformation.Name, true ) )
                {
                    if( serviceKey == null )
                    {
                        throw new InvalidOperationException( "Could not create or open service registry key." );
                    }

                    // Write required fields
                    serviceKey.SetValue( SERVICE_NAME, serviceInformation.Name );
                    serviceKey.SetValue( EXECUTABLE, serviceInformation.Executable );
                    serviceKey.SetValue( REGISTRATION_TYPE, serviceInformation.RegistrationType.ToString() );
                    // Written even when it is 0 or -1; the comparer only uses an index that is
                    // above 0.
                    serviceKey.SetValue( REGISTRATION_INDEX, serviceInformation.RegistrationIndex );
                    // A null StartupType is stored as MANUAL, so a read never yields null from a
                    // key in the current format.
                    serviceKey.SetValue( STARTUP_TYPE, serviceInformation.StartupType ?? DefaultStartupType );

                    // Write set-if-present fields
                    serviceKey.SetValueIfPresent( DEFAULT_ACCOUNT, serviceInformation.DefaultAccount );
                    serviceKey.SetValueIfPresent( SERVICE_CLASS, serviceInformation.ServiceClass );
                    serviceKey.SetValueIfPresent( DISPLAY_NAME, serviceInformation.DisplayName );
                    serviceKey.SetValueIfPresent( DESCRIPTION, serviceInformation.Description );
                    // Never null, so an empty string is written when there are no dependencies,
                    // overwriting any older list.
                    serviceKey.SetValueIfPresent( DEPENDENCIES, JoinDependencies( serviceInformation.Dependencies ) );
                    serviceKey.SetValueIfPresent( REGISTRATION_OPTIONS, serviceInformation.RegisterCommandOptions );
                    // Skipped when 0 or less, through the int overload's default cutoff.
                    serviceKey.SetValueIfPresent( RESTART_SECONDS, serviceInformation.RestartSeconds );

                    // These values can be empty
                    serviceKey.SetValueIfPresent( REGISTER_COMMAND, serviceInformation.RegisterCommand );
                    serviceKey.SetValueIfPresent( UNREGISTER_COMMAND, serviceInformation.UnregisterCommand );
                }
            }, true );
        }

        /// <summary>
        /// Parses the dependencies string into an array of dependencies.
        /// </summary>
        public static string[] ParseDependencies( string dependencies )
        {
            if( string.IsNullOrWhiteSpace( dependencies ) )
            {
                return new string[ 0 ];
            }
            // No trimming or removal of empty entries is done, so "A//B" gives three entries, one
            // of them empty.
            return dependencies.Split( DependencyListSeparator );
        }

        /// <summary>
        /// Joins a dependency list into a single string.
        /// Returns the empty string of the dependency array is empty
        /// or null.
        /// </summary>
        public static string JoinDependencies( IEnumerable<string> dependencies )
        {
            if( dependencies == null )
            {
                // The null case actually occurs, it's a weird edge/error case
                return string.Empty;
            }
            return string.Join( DependencyListSeparator.ToString(), dependencies );
        }

        /// <summary>
        /// Sets the service manager flag to the given value.
        /// </summary>
        public void SetServiceManagerFlag( bool value = true )
        {
            this.RegistryKeyAction( SERVICE_METADATA_SUB_KEY, key =>
            {
                // Stored as the string "True" or "False", because SetValue writes a bool as
                // REG_SZ.
                key?.SetValue( SERVICE_MANAGER_FLAG, value );
            } );
        }

        /// <summary>
        /// Retrieves the service manager flag from the service metadata registry key.
        /// </summary>
        public bool GetServiceManagerFlag()
        {
            bool flag = false;
            this.RegistryKeyAction( SERVICE_METADATA_SUB_KEY, key =>
            {
                // Convert.ChangeType turns the stored "True" back into a bool. Any other text
                // fails to parse and yields false.
                flag = key?.GetValue<bool>( SERVICE_MANAGER_FLAG, false ) ?? false;
            } );
            return flag;
        }

        /// <summary>
        /// Parses registry information for the given service name
        /// if available in the registry store.
        /// </summary>
        static ServiceInformation ReadServiceInformationFromRegistryKey( RegistryKey serviceKey )
        {
            if( serviceKey == null )
            {
                return null;
            }

            // If this key is not processed by this revision of the
            // Service Manager, then it is using the old registry model.
            if( serviceKey.GetValue<string>( SERVICE_NAME, null ) == null )
            {
                // Keys without the default value use the older layout. Such a key has no name
                // stored in it, so the name comes from the key itself.
                return ReadSerivceInformationFromLegacyRegistryKey( serviceKey );
            }

            // The strict overload throws if Executable is missing, which fails the whole read.
            var name = serviceKey.GetValue<string>( SERVICE_NAME );
            var executable = serviceKey.GetValue<string>( EXECUTABLE );

            var info = new ServiceInformation( name, executable )
            {
                ServiceClass = serviceKey.GetValue<string>( SERVICE_CLASS, null ),
                DefaultAccount = serviceKey.GetValue<string>( DEFAULT_ACCOUNT, null ),
                DisplayName = serviceKey.GetValue<string>( DISPLAY_NAME, null ),
                Description = serviceKey.GetValue<string>( DESCRIPTION, null ),
                StartupType = serviceKey.GetValue<string>( STARTUP_TYPE, DefaultStartupType ),
                RegistrationIndex = serviceKey.GetValue<int>( REGISTRATION_INDEX, -1 ),
                RegisterCommand = serviceKey.GetValue<string>( REGISTER_COMMAND, null ),
                UnregisterCommand = serviceKey.GetValue<string>( UNREGISTER_COMMAND, null ),
                RegisterCommandOptions = serviceKey.GetValue<string>( REGISTRATION_OPTIONS, null ),
                RestartSeconds = serviceKey.GetValue<int>( RESTART_SECONDS, 0 )
            };

            var dependencies = serviceKey.GetValue<string>( DEPENDENCIES, string.Empty );
            info.Dependencies = ParseDependencies( dependencies );

            // Read after construction because older keys may lack the type, in which case it is
            // inferred.
            info.RegistrationType = GetRegistrationType( serviceKey, name );

            return info;
        }

        static List<ServiceInformation> ReadAllServiceInformation( RegistryKey serviceMetadata )
        {
            var infoList = new List<ServiceInformation>();
            // Read all service bits from the registry
            foreach( var serviceKeyName in serviceMetadata.GetSubKeyNames() )
            {
                using( RegistryKey serviceKey = serviceMetadata.OpenSubKey( serviceKeyName, false ) )
                {
                    var info = ReadServiceInformationFromRegistryKey( serviceKey );
                    if( info != null )
                    {
                        infoList.Add( info );
                    }
                }
            }
            return infoList;
        }

        /// <summary>
        /// Creates a new service information object from the specified offline service key.
        /// </summary>
        /// <param name="serviceKey"></param>
        /// <returns></returns>
        static ServiceInformation ReadSerivceInformationFromLegacyRegistryKey( RegistryKey serviceKey )
        {
            if( serviceKey == null )
            {
                return null;
            }

            var serviceName = serviceKey.GetLocalName();
            var unregisterCommand = serviceKey.GetValue<string>( UNREGISTER_COMMAND, null );
            var serviceClass = serviceKey.GetValue<string>( SERVICE_CLASS, null );

            // Nothing to read - empty key
            if( string.IsNullOrEmpty( unregisterCommand ) )
            {
                return null;
            }

            var scController = new NTServiceController();
            // Quotes are stripped so a quoted path such as "C:\x y\s.exe" becomes a plain file
            // path.
            var executable = scController.ParseServiceCommand( unregisterCommand ).Item1.Replace( "\"", "" );
            var info = new ServiceInformation( serviceName, executable )
            {
                RegistrationType = RegistrationType.SelfRegister,
                StartupType = GetStandardServiceStartupType( serviceName ),
                UnregisterCommand = unregisterCommand,
                Dependencies = new string[]{},
                ServiceClass = serviceClass
            };

            GlobalLog.LogInfo( "Loaded service information from legacy service metadata: {0}", serviceName );
            return info;
        }

        /// <summary>
        /// For legacy support only, determines whether a given old-style registered
        /// service should be registered as delayed start or not.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        private static string GetStandardServiceStartupType( string serviceName )
        {
            string startupType = "AUTO";
            switch( serviceName )
            {
                case "IONRS":
                    startupType = "DELAYED";
                    break;
                case "PMLMK":
                case "PMLAlertMonitor":
                case "PMLCM":
                case "PMLOPC":
                case "PQDIFExporter":
                case "SWMDBUS":
                    startupType = DefaultStartupType;
                    break;
                default:
                    break;
            }
            return startupType;
        }

        /// <summary>
        /// Retrieves the registration type from the service key.
        /// If the registration type is not found, infers it based on
        /// the service registration data.
        /// </summary>
        /// <param name="serviceKey"></param>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        static RegistrationType GetRegistrationType( RegistryKey serviceKey, string serviceName )
        {
            RegistrationType type;
            var registrationTypeStr = serviceKey.GetValue<string>( REGISTRATION_TYPE, null );
            if( registrationTypeStr != null )
            {
                if( !Enum.TryParse( registrationTypeStr, out type ) )
                {
                    throw new InvalidOperationException( "Unknown service registration type for " + serviceName + ": " + registrationTypeStr + "." );
                }
            }
            else
            {
                // Infer from the type of registration command
                var unregisterCommand = serviceKey.GetValue<string>( UNREGISTER_COMMAND, null );
                // Rule as coded: with no unregister command the type is SelfRegister, otherwise
                // Native.
                type = string.IsNullOrWhiteSpace( unregisterCommand )
                    ? RegistrationType.SelfRegister
                    : RegistrationType.Native;
            }
            return type;
        }

        /// <summary>
        /// Retrieves the names of registered services which have metadata
        /// stored in the registry.
        /// </summary>
        IEnumerable<string> GetRegisteredServiceNames()
        {
            string[] serviceNames = new string[ 0 ];
            RegistryKeyAction( SERVICE_METADATA_SUB_KEY, serviceMetadataKey =>
            {
                if( serviceMetadataKey != null )
                {
                    serviceNames = serviceMetadataKey.GetSubKeyNames();
                }
            } );
            return serviceNames;
        }

        /// <summary>
        /// Gets a registry key root or subkey from HKLM (does not need 32-bit parent).
        /// </summary>
        RegistryKey GetRegistryKey( string subKeyPath = null, bool createIfMissing = false )
        {
            // Opening the root writable means callers that only read still need write access to
            // the root key.
            using( RegistryKey rootKey = Registry.LocalMachine.OpenSubKey( RegistryRoot, true ) )
            {
                // Assume empty path is root
                subKeyPath = ( subKeyPath == null ) ? string.Empty : subKeyPath;

                // A missing root always throws; only the subkey may be created on demand.
                if( rootKey == null )
                {
                    throw new InvalidOperationException( "Registry root key does not exist: " + RegistryRoot + "." );
                }
                // An empty path returns a new handle to the root itself.
                RegistryKey serviceKey = rootKey.OpenSubKey( subKeyPath, true );
                if( serviceKey == null && createIfMissing )
                {
                    serviceKey = rootKey.CreateSubKey( subKeyPath, true );
                }
                // The returned subkey outlives the disposed root handle; the caller owns it and
                // must dispose it.
                return serviceKey;
            }
        }

        /// <summary>
        /// Handles the boilerplate of opening a registry key, providing
        /// a proper using() context for the action given, and then
        /// closing after the work has been completed.
        /// </summary>
        /// <param name="subKeyPath"></param>
        /// <param name="keyAction"></param>
        void RegistryKeyAction( string subKeyPath, Action<RegistryKey> keyAction, bool createIfMissing = false )
        {
            using( RegistryKey subKey = GetRegistryKey( subKeyPath, createIfMissing ) )
            {
                // The action may receive null when the subkey is missing and createIfMissing is
                // false, so every action has to handle a null key.
                keyAction.Invoke( subKey );
            }
        }
    }
}
