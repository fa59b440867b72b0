using System.Collections.Generic;

namespace Installer.InstallTools
{
    /// <summary>
    /// Compares two services based on the follow items in descending order:
    /// 
    /// 1. Whether one service depends upon the other service
    /// 2. Installer dependency - services with a higher installer dependency are put earlier in the list
    /// 3. Delayed-auto-start - services which are delayed start are put later in the list
    /// 4. Registration index, when both services have one
    /// 5. Other criteria are considered to be unimportant, zero order comparisons
    /// </summary>
    public class ServiceInformationStartupComparer : IComparer<ServiceInformation>
    {
        const int START_X_FIRST = -1;
        const int START_Y_FIRST = 1;
        const int ORDER_UNIMPORTANT = 0;

        /// <summary>
        /// Dependencies take precedence over the installer number, then the startup type, then the
        /// registration index. A pair with no rule between them compares as 0.
        /// </summary>
        public int Compare( ServiceInformation x, ServiceInformation y )
        {
            if( x == null )
            {
                throw new System.ArgumentNullException( "x" );
            }
            if( y == null )
            {
                throw new System.ArgumentNullException( "y" );
            }
            if( x.DependsOn( y ) )
            {
                return START_Y_FIRST;
            }
            if( y.DependsOn( x ) )
            {
                return START_X_FIRST;
            }
            // Reverse order so that the service with the higher installer dependency
            // ends up earlier in the list
            var installOrder = CompareInstallerDependency( x, y );
            if( installOrder != 0 )
            {
                return installOrder;
            }
            // Services which are configured for delayed auto start
            // are put later in the list
            var startupOrder = CompareStartupType( x, y );
            if( startupOrder != 0 )
            {
                return startupOrder;
            }
            // Ignored unless both indexes are positive, so -1 (missing) and 0 never take part in
            // the ordering.
            if( x.RegistrationIndex > 0 && y.RegistrationIndex > 0 )
            {
                return x.RegistrationIndex.CompareTo( y.RegistrationIndex );
            }
            return ORDER_UNIMPORTANT;
        }

        /// <summary>
        /// Compares the installer dependency values (integers)
        /// in the dependency lists of each service. The service
        /// with the higher value is shifted earlier in the list.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        static int CompareInstallerDependency( ServiceInformation x, ServiceInformation y )
        {
            var xDep = x.GetInstallerDependency();
            var yDep = y.GetInstallerDependency();
            // The comparison is negated so the higher number sorts first. For example dependency 5
            // is placed before 2, and 0 (none) comes last.
            return -1 * xDep.CompareTo( yDep );
        }

        /// <summary>
        /// Delayed auto-start services are shifted to the end of the list.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        static int CompareStartupType( ServiceInformation x, ServiceInformation y )
        {
            var xType = ServiceStartupType.GetStartupType( x.StartupType );
            var yType = ServiceStartupType.GetStartupType( y.StartupType );

            // Unrecognised startup types give null and count as non-delayed.
            if( xType == "delayed-auto" && yType != "delayed-auto" )
            {
                return START_Y_FIRST;
            }
            if( yType == "delayed-auto" && xType != "delayed-auto" )
            {
                return START_X_FIRST;
            }
            return ORDER_UNIMPORTANT;
        }
    }
}
