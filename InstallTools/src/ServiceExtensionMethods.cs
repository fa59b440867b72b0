using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Installer.InstallerUtil;

namespace Installer.InstallTools
{
    /// <summary>
    /// Extension helpers for registry access, service ordering and service metadata. Every helper
    /// rejects a null receiver with ArgumentNullException, except GetGlobalProperty, which falls
    /// back to the current domain.
    /// </summary>
    public static class ServiceExtensionMethods
    {
        /// <summary>
        /// Type-safe get value from registry for value of type T.
        /// The registry value may be of another type, but must be
        /// castable to type T or an exception is thrown.
        /// If the value cannot be cast to type T, or is not present,
        /// the default value is returned.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="name"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static T GetValue<T>( this RegistryKey key, string name, T defaultValue )
        {
            // Only cast and format failures map to the default. A null key still throws
            // ArgumentNullException, and an overflow from Convert.ChangeType (for example
            // 5000000000 read as int) still escapes to the caller.
            try
            {
                // A missing value surfaces here as InvalidCastException from the strict overload,
                // which is what lets "not present" fall through to the default.
                return GetValue<T>( key, name );
            }
            catch( InvalidCastException /*_*/ ) { }
            catch( FormatException /*_*/ ) { }
            return defaultValue;
        }

        /// <summary>
        /// Type-safe get value from registry for value of type T.
        /// The registry value may be of another type, but must be
        /// castable to type T or an exception is thrown.
        /// If the value cannot be cast to type T, or is not present,
        /// an exception is thrown.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static T GetValue<T>( this RegistryKey key, string name )
        {
            if( key == null )
            {
                throw new ArgumentNullException( "key" );
            }
            // A null name reads the key's default (unnamed) value, which is how the store reads
            // SERVICE_NAME.
            var value = key.GetValue( name );
            if( value == null )
            {
                // InvalidCastException is used on purpose so the defaulting overload treats an
                // absent value the same as a wrong type.
                throw new InvalidCastException( $"Value '{name}' for registry key {key} is not set." );
            }
            // Convert.ChangeType converts rather than casts, so a REG_SZ "12" reads as int 12 and
            // "true" as bool true. A string-to-int read that fails throws FormatException, which
            // only the defaulting overload catches.
            return (T) Convert.ChangeType( value, typeof( T ) );
        }

        /// <summary>
        /// Return the value of a registry key with the given name.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetValue( this RegistryKey key, string name )
        {
            if( key == null )
            {
                throw new ArgumentNullException( "key" );
            }
            // Returns null rather than throwing when the value is absent.
            return key.GetValue( name )?.ToString();
        }

        /// <summary>
        /// Return the object name of the given registry key.
        /// Path elements are stripped to leave only
        /// the top key name.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetLocalName( this RegistryKey key )
        {
            if( key == null )
            {
                throw new ArgumentNullException( "key" );
            }
            // Path.GetFileName takes the text after the last backslash, e.g.
            // "HKEY_LOCAL_MACHINE\...\ServiceMetadata\Foo" gives "Foo".
            return Path.GetFileName( key.Name );
        }

        /// <summary>
        /// Checks the value to be set. If its value is null,
        /// returns without setting it to the registry.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public static void SetValueIfPresent( this RegistryKey key, string name, object value )
        {
            if( key == null )
            {
                throw new ArgumentNullException( "key" );
            }
            // A blank name is rejected here even though RegistryKey.SetValue accepts null for the
            // default value, so this overload can never write the unnamed default value.
            if( string.IsNullOrWhiteSpace( name ) )
            {
                throw new ArgumentNullException( "name" );
            }
            // A null value leaves any existing registry value untouched; it is not deleted.
            if( value == null )
            {
                return;
            }

            key.SetValue( name, value );
        }

        /// <summary>
        /// Checks the value to be set. If the value is less than
        /// or equal to cutOffValue, returns without setting it to
        /// the registry.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="cutOffValue"></param>
        public static void SetValueIfPresent( this RegistryKey key, string name, int value, int cutOffValue = 0 )
        {
            if( key == null )
            {
                throw new ArgumentNullException( "key" );
            }
            if( string.IsNullOrWhiteSpace( name ) )
            {
                throw new ArgumentNullException( "name" );
            }
            // With the default cutoff of 0, zero and negative values are skipped, so
            // RestartSeconds of 0 is never written and reads back through its default of 0.
            if( value <= cutOffValue )
            {
                return;
            }

            key.SetValue( name, value );
        }

        /// <summary>
        /// Sort a list of services into an order
        /// suitable for starting which takes into account:
        /// - Inter-service dependencies
        /// - Delayed-start services
        /// </summary>
        /// <param name="services"></param>
        public static void SortForStartup( this List<ServiceInformation> services )
        {
            if( services == null )
            {
                throw new ArgumentNullException( "services" );
            }
            services.Sort( new ServiceInformationStartupComparer() );
            // The comparer sees only direct dependencies, so the services are then taken in its
            // order, each first one that depends on none left, which keeps chains (A on B on C).
            var ordered = new List<ServiceInformation>();
            while( services.Count > 0 )
            {
                var next = services.FirstOrDefault( s => !services.Any( s.DependsOn ) ) ?? services[ 0 ];
                ordered.Add( next );
                services.Remove( next );
            }
            services.AddRange( ordered );
        }

        /// <summary>
        /// Sort for shutdown is simply the reverse of the
        /// startup sort.
        /// </summary>
        /// <param name="services"></param>
        public static void SortForShutdown( this List<ServiceInformation> services )
        {
            // Shutdown reuses the startup comparer and only reverses it, so dependents stop before
            // the services they depend on.
            SortForStartup( services );
            services.Reverse();
        }

        /// <summary>
        /// Retrieves an application-scope property from the
        /// domains application store and converts it to the
        /// requested type. If any of the value retrieval or
        /// conversion fails, the defaultValue is returned.
        /// If no AppDomain is provided, the current domain is used.
        /// </summary>
        public static T GetGlobalProperty<T>( this AppDomain domain, string key, T defaultValue )
        {
            if( domain == null )
            {
                domain = AppDomain.CurrentDomain;
            }

            T value = defaultValue;
            // The getter is looked up under this name in the domain data. If it is absent, or is
            // not a Func<string, object>, raw is null and the conversion below runs on null.
            object raw = (domain.GetData( "PM_INST_GET_GLOBAL" ) as Func<string, object>)?.Invoke( key );

            // When raw is already a T it is returned unchanged, with no conversion attempted.
            if( raw is T )
            {
                value = (T) raw;
            }
            else
            {
                try
                {
                    // Convert.ChangeType(null, value type) throws and falls back to the default,
                    // while for a reference type it yields null instead of defaultValue.
                    value = (T)Convert.ChangeType( raw, typeof( T ) );
                }
                catch
                {
                    GlobalLog.LogInfo( $"GlobalPropertyStore: could not convert value for property '{key}'='{raw}' to requested type: {typeof(T).FullName}" );
                    value = defaultValue;
                }
            }
            return value;
        }

        /// <summary>
        /// Tests whether this service depends on another service.
        /// </summary>
        /// <param name="me"></param>
        /// <param name="other"></param>
        /// <returns></returns>
        public static bool DependsOn( this ServiceInformation me, ServiceInformation other )
        {
            if( me == null )
            {
                throw new ArgumentNullException( "me" );
            }
            if( other == null )
            {
                throw new ArgumentNullException( "other" );
            }
            // Matching is ordinal and case-sensitive on the service name. A null Dependencies
            // array throws NullReferenceException here.
            return me.Dependencies.Length > 0 && me.Dependencies.Contains( other.Name );
        }

        /// <summary>
        /// Returns the first numeric dependency for a service
        /// and indicates the proper sequence of installation.
        /// The lower the number, the earlier the service should
        /// be installed in the list. Services with no installer
        /// dependency are defined as order 0 and should be installed
        /// as early in the list as possible.
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        public static int GetInstallerDependency( this ServiceInformation service )
        {
            if( service == null )
            {
                throw new ArgumentNullException( "service" );
            }

            // TryParse writes 0 into dependency on every failed parse, so the value kept is the
            // one from the first numeric entry, or 0 if none. For ["Foo","3","5"] the result is 3.
            int dependency = 0;
            if( service.Dependencies?.Length > 0 &&
                ( service.Dependencies.FirstOrDefault( d => int.TryParse( d, out dependency ) ) == null ) )
            {
                // Resets dependency after the scan also left it at the failed-parse value; when
                // Dependencies is null or empty the initial 0 stands.
                dependency = 0;
            }
            return dependency;
        }
    }
}
