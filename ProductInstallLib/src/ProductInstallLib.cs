/*
 * Reports whether the platform is ready and whether a given product version is fully installed, by
 * reading that product's uninstall entry under HKEY_LOCAL_MACHINE.
 */
using System;
using System.Collections;
using Microsoft.Win32;
using System.Collections.Generic;
using Installer.InstallerUtil;

namespace Installer.ProductLib
{
    public class ProductInstallLib
    {
        public bool IsPlatformPresent(IDictionary properties, out string errorMessage)
        {
            // Reports success unconditionally with an empty message; properties is not read.
            errorMessage = "";
            return true;
        }

        public bool IsProductInstalled(IDictionary properties, string currentProductName, string currentDisplayVersion)
        {
            string sRegistryPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + currentProductName;

            try
            {
                using (RegistryKey oReg = Registry.LocalMachine.OpenSubKey(sRegistryPath))
                {
                    if (oReg != null)
                    {
                        // A missing Completed value counts as 0; a missing DisplayVersion makes
                        // the next line throw, which the catch below turns into false.
                        int nCompleted = (int)oReg.GetValue("Completed", 0);
                        string sCurrentDisplayVersion = oReg.GetValue("DisplayVersion").ToString();

                        // Both must hold: Completed exactly 1 and an exact, case-sensitive version
                        // match.
                        if (nCompleted == 1 && sCurrentDisplayVersion == currentDisplayVersion)
                            return true;
                    }
                }
            }
            catch (Exception e)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Low, "Exception caught in IsProductInstalled() -->" + e);
            }

            return false;
        }
    }
}
