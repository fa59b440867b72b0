using System;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using Installer.InstallerUtil;
using Microsoft.Win32;

namespace Installer.InstallTools
{
    /// <summary>
    /// Runs executables, reads service state and checks Windows accounts. Environment variables such
    /// as %systemroot% are expanded in executable paths and working folders.
    /// </summary>
    public class WinUtilities
    {
        /// <summary>
        /// Runs the executable, expanding variables in the arguments too, waits for it to exit and
        /// returns its exit code.
        /// </summary>
        public int RunExecutableFull(string filePath, string arguments, out int processId, bool useShellExecute, string workingDirectory)
        {
            using (var process = Start(filePath, Environment.ExpandEnvironmentVariables(arguments ?? string.Empty), useShellExecute, workingDirectory))
            {
                processId = process.Id;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// True when the executable exits within the timeout with an exit code from 0 up to, not
        /// including, exitCodeLimit. The arguments are not logged: they may hold a password.
        /// </summary>
        public bool RunExecutableWithExitCodeAndTimeout(string command, string arguments, int exitCodeLimit, int timeoutSeconds)
        {
            using (var process = Start(command, arguments, false, null))
            {
                if (!process.WaitForExit(timeoutSeconds * 1000))
                {
                    GlobalLog.LogWarning("{0} did not exit within {1} seconds.", command, timeoutSeconds);
                    return false;
                }
                return process.ExitCode >= 0 && process.ExitCode < exitCodeLimit;
            }
        }

        /// <summary>
        /// Runs the executable and waits for it; a failed launch throws. Returns the exit code.
        /// </summary>
        public int RunExecutableWithReturn(string filePath, string arguments)
        {
            using (var process = Start(filePath, arguments, false, null))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public bool IsServiceRunning(string serviceName)
        {
            try
            {
                using (var controller = new ServiceController(serviceName))
                {
                    return controller.Status == ServiceControllerStatus.Running;
                }
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// "DOMAIN\user" and "user@domain" give "user".
        /// </summary>
        public string ParseLogonName(string userName)
        {
            return SplitUserName(userName)[1];
        }

        /// <summary>
        /// "DOMAIN\user" gives "DOMAIN" and "user@domain" gives "domain"; a bare name gives "".
        /// </summary>
        public string ParseDomainName(string userName)
        {
            return SplitUserName(userName)[0];
        }

        /// <summary>
        /// True for "DOMAIN\user", and for "user@domain" when allowUserPrincipalName is set.
        /// </summary>
        public bool IsUserNameFullyQualified(string userName, bool allowUserPrincipalName)
        {
            return (allowUserPrincipalName || userName.Contains("\\"))
                && ParseDomainName(userName).Length > 0 && ParseLogonName(userName).Length > 0;
        }

        public bool CheckValidUserInActiveDirectory(string domainName, string userName, string password)
        {
            return ValidateCredentials(ContextType.Domain, domainName, userName, password);
        }

        /// <summary>
        /// Checks the account against the machine named by domainName.
        /// </summary>
        public bool CheckLocalUserExists(string domainName, string userName, string password)
        {
            return ValidateCredentials(ContextType.Machine, domainName, userName, password);
        }

        /// <summary>
        /// Runs an installer (msiexec, a setup program) and waits for it; exit codes 0, 1641 and
        /// 3010 (restart started or needed) are success, any other is the reason of a failure.
        /// </summary>
        public bool RunInstaller(string filePath, string arguments, out string reason)
        {
            int exitCode = RunExecutableWithReturn(filePath, arguments);
            reason = exitCode == 0 ? null : Path.GetFileName(filePath) + " exited with code " + exitCode + ".";
            return exitCode == 0 || exitCode == 1641 || exitCode == 3010;
        }

        /// <summary>
        /// Installs a SQL Server Express instance (database engine, SQL Server and Windows logons,
        /// local administrators as sysadmins, TCP on) from the setup program under the setup
        /// folder. Its own wizard shows, where the user accepts its licence terms.
        /// </summary>
        public bool InstallSqlExpress(string globalSRCDIR, string setupFile, string InstanceName, string SQLExpressSAPassword, out string reason)
        {
            return RunInstaller(Path.Combine(globalSRCDIR, setupFile), string.Format(
                "/ACTION=Install /FEATURES=SQLEngine /INSTANCENAME=\"{0}\" /SECURITYMODE=SQL /SAPWD=\"{1}\" /SQLSYSADMINACCOUNTS=\"BUILTIN\\Administrators\" /TCPENABLED=1",
                InstanceName, SQLExpressSAPassword), out reason);
        }

        public bool IsUserAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// True when the current user is an account of this machine rather than of a domain.
        /// </summary>
        public bool IsLocalUser()
        {
            return ParseDomainName(WindowsIdentity.GetCurrent().Name).Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when Windows waits for a restart: servicing or Windows Update asks for one, or files
        /// are queued to be replaced at the next start.
        /// </summary>
        public bool IsRebootPending()
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
            using (RegistryKey servicing = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            using (RegistryKey update = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            using (RegistryKey session = machine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
            {
                var renames = session?.GetValue("PendingFileRenameOperations") as string[];
                return servicing != null || update != null || (renames != null && renames.Any(r => r.Length > 0));
            }
        }

        /// <summary>
        /// The first key of a ';' list (paths under HKLM, e.g. SOFTWARE\Vendor\Product\8.0) that
        /// exists, or null.
        /// </summary>
        public string FindRegistryKey(string keys)
        {
            return (keys ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim()).FirstOrDefault(k =>
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(k))
                {
                    return key != null;
                }
            });
        }

        /// <summary>
        /// The setup's action: Upgrade once an older version to upgrade from has been found, else
        /// the action as it is.
        /// </summary>
        public string GetUpgradeAction(string globalUpgradeFromRegKey, string globalAction)
        {
            return string.IsNullOrEmpty(globalUpgradeFromRegKey) ? globalAction : Constants.GlobalAction_Upgrade;
        }

        private static bool ValidateCredentials(ContextType contextType, string name, string userName, string password)
        {
            try
            {
                using (var context = new PrincipalContext(contextType, name))
                {
                    return context.ValidateCredentials(userName, password);
                }
            }
            catch (Exception ex)
            {
                GlobalLog.LogInfo("Could not validate {0} against {1} {2}: {3}", userName, contextType, name, ex.Message);
                return false;
            }
        }

        private static string[] SplitUserName(string userName)
        {
            var slash = userName.IndexOf('\\');
            if (slash >= 0)
            {
                return new[] { userName.Substring(0, slash), userName.Substring(slash + 1) };
            }
            var at = userName.LastIndexOf('@');
            return at >= 0 ? new[] { userName.Substring(at + 1), userName.Substring(0, at) } : new[] { string.Empty, userName };
        }

        private static Process Start(string filePath, string arguments, bool useShellExecute, string workingDirectory)
        {
            var startInfo = new ProcessStartInfo(Environment.ExpandEnvironmentVariables(filePath).Trim('"'), arguments ?? string.Empty)
            {
                UseShellExecute = useShellExecute,
                CreateNoWindow = true,
                WorkingDirectory = Environment.ExpandEnvironmentVariables(workingDirectory ?? string.Empty)
            };
            return Process.Start(startInfo);
        }
    }
}
