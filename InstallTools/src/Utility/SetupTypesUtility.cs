using System;
using System.Linq;

namespace Installer.InstallTools.Utility
{
    /// <summary>
    /// Setup type tests against the running setup's globals.
    /// </summary>
    public static class SetupTypesUtility
    {
        /// <summary>
        /// True when any '|' item of setupTypes equals, ignoring case, one of the '|' items of
        /// globalSetupType, read through the getter the current GlobalPropertyStore publishes as
        /// GlobalPropertyStore.GetGlobalDataName (the same rule as GlobalPropertyStore.IsCurrentSetupType).
        /// </summary>
        public static bool IsSetupTypeInGlobalSetupType(string setupTypes)
        {
            var getGlobal = AppDomain.CurrentDomain.GetData(GlobalPropertyStore.GetGlobalDataName) as Func<string, object>;
            string current = getGlobal == null ? null : getGlobal("globalSetupType") as string;
            if (string.IsNullOrEmpty(setupTypes) || string.IsNullOrEmpty(current))
            {
                return false;
            }
            string[] currentTypes = current.Split(Constants.PipeSeparatorCharacter).Select(s => s.Trim()).ToArray();
            return setupTypes.Split(Constants.PipeSeparatorCharacter).Any(s => currentTypes.Contains(s.Trim(), StringComparer.OrdinalIgnoreCase));
        }
    }
}
