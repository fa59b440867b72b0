/*
 * Gives the license manager's web admin account a new random password: it stops the service, runs
 * the admin executable's user-modify command, then restarts the service.
 */
using Installer.InstallerUtil;
using System;

namespace Installer.InstallTools
{
    public class LicenseManagerTools
    {
        private static readonly NTServiceController ntServiceController = new NTServiceController();
        private static readonly WinUtilities winUtils = new WinUtilities();

        private const string lmAdminServiceName = "lmadminZallanex";

        public bool SetFloatingLicenseManagerWebAdminPassword()
        {
            try
            {
                ntServiceController.StopServiceWithTimeout(lmAdminServiceName, 120);
                int lmAdminProcessId;
                // The new password is a fresh GUID string on each call.
                var pass = Guid.NewGuid().ToString();
                var args = $@"-userMod admin -configDir ""%PROGRAMDATA%\Schneider Electric\Floating License Manager\FLEXnet Publisher License Server Manager\conf"" -pass {pass}";
                var workingDirectory = @"%PROGRAMFILES(x86)%\Schneider Electric\Floating License Manager\FLEXnet Publisher License Server Manager";
                var filePath = $@"{workingDirectory}\lmadmin.exe";
                // Runs while the service is stopped, and the returned process id is not used
                // afterwards.
                winUtils.RunExecutableFull(filePath, args, out lmAdminProcessId, false, workingDirectory);
            }
            catch (Exception ex){
                GlobalLog.LogError(ex, "SetFloatingLicenseManagerWebAdminPassword encountered a problem.");
            }
            finally {
                // Restarts the service whether or not the password change threw.
                ntServiceController.StartServiceWithTimeout(lmAdminServiceName, 120);
            }
            // Returns true even when an exception was caught and logged.
            return true;
        }
    }
}
