/*
 * Runs SecurityUpdater.exe under the program folder with an operation and a key file, returning
 * false and logging when an exception is thrown.
 */
using System;
using Installer.InstallTools;
using static Installer.InstallerUtil.GlobalLog;

namespace Installer.SetupInfoInnerPages.Security
{
    internal class SecureKeyOperator
    {
        /// <summary>
        /// {0} takes the program folder; for example "D:\App" gives
        /// "D:\App\system\bin\SecurityUpdater.exe".
        /// </summary>
        public const string PathToSecurityUpdater = @"{0}\system\bin\SecurityUpdater.exe";
        public const string KeyFileFilter = "Key (*.key)|*.key";
        public const string ImportKeyOperation = "importkey";
        public const string ExportKeyOperation = "exportkey";

        public static bool RunSecurityUpdater(string operation, string fileName, string globalProgramFileFolder)
        {
            bool retVal = true;
            try
            {
                string filePath = string.Format(PathToSecurityUpdater, globalProgramFileFolder);
                // The file name is quoted so paths with spaces stay one argument, e.g. importkey
                // "D:\my keys\a.key".
                string arguments = operation + " \"" + fileName + "\"";
                // The call's return value is ignored; only an exception makes the method return
                // false.
                new WinUtilities().RunExecutableWithReturn(filePath, arguments);
            }
            catch (Exception ex)
            {
                string msg = $"SecurityUpdater.exe was attempting to {operation} on file {fileName} in globalProgramFileFolder {globalProgramFileFolder} and could not complete.";
                Log(LogLevel.Error, ex, msg);
                retVal = false;
            }

            return retVal;
        }
    }
}
