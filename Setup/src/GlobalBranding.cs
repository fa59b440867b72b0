/*
 * Copies product branding from the setup configuration into the application's global property
 * store, and offers lookups of the raw branding element. SetGlobalBranding expects
 * Application.Current.Properties to hold the configuration XElement under ConfigXml and a
 * GlobalPropertyStore under GlobalProp. It fetches all branding children first, then writes to the
 * store only if the seven required elements are present; otherwise it logs an error and changes
 * nothing. When an optional element is absent, the store either keeps its current value or gets a
 * fixed default. GetBrandingElement and GetProductName read the XML directly and return null or an
 * empty string when parts are missing.
 */
namespace Installer
{
    using System.Xml.Linq;
    using System;
    using System.Dynamic;
    using System.Windows;
    using Installer.InstallerUtil;

    public static class GlobalBranding
    {
        public static void SetGlobalBranding()
        {
            XElement configXml = Application.Current.Properties["ConfigXml"] as XElement;
            XElement branding = configXml.Element("Branding");

            if (branding != null)
            {
                // Element returns null for each missing child; the required ones are checked
                // together below, and the optional ones are checked one by one.
                XElement productFormalName = branding.Element("ProductFormalName");
                XElement productRangeName = branding.Element("ProductRangeName");
                XElement companyName = branding.Element("CompanyName");
                XElement previousCompanyName = branding.Element("PreviousCompanyName");
                XElement productName = branding.Element("ProductName");
                XElement previousProductName = branding.Element("PreviousProductName");
                XElement virtualRoot = branding.Element("VirtualRoot");
                XElement secondaryVirtualRoot = branding.Element("SecondaryVirtualRoot");
                XElement networkShareName = branding.Element("NetworkShareName");
                XElement regRoot = branding.Element("RegRoot");
                XElement eemUser = branding.Element("EEMUser");
                XElement sqlUser = branding.Element("SQLUser");
                XElement sqlPassword = branding.Element("SQLPassword");
                XElement ionSqlPassword = branding.Element("IONSQLPassword");
                XElement ionDB = branding.Element("DefaultIONDB");
                XElement productTitle = branding.Element("ProductTitle");
                XElement showHelp = branding.Element("ShowHelp");       
                XElement copySetupFile = branding.Element("CopySetupFile");
                XElement copyUninstallFile = branding.Element("CopyUninstallFile");
                XElement nonInstallSetupTypes = branding.Element("NonInstallSetupTypes");
                XElement invalidSetupTypes = branding.Element("InvalidSetupTypes");
                XElement validUpgradeGuids = branding.Element("ValidUpgradeGuids");
                XElement validUpgradeVersions = branding.Element("ValidUpgradeVersions");
                XElement validUpgradeServicePacks = branding.Element("ValidUpgradeServicePacks");
                XElement ignoreServicePackCheck = branding.Element("IgnoreServicePackCheck");
                XElement invalidUpgradeVersions = branding.Element("InvalidUpgradeVersions");
                XElement invalidUpgradeGuids = branding.Element("InvalidUpgradeGuids");
                XElement estimatedSize = branding.Element("EstimatedSize");
                XElement globalDisableAdvancedModifications = branding.Element("DisableModification");
                XElement copyright = branding.Element("Copyright");
 
                // The required set is CompanyName, ProductName, VirtualRoot, RegRoot, EEMUser,
                // SQLUser and ProductTitle. SQLPassword, IONSQLPassword and DefaultIONDB are not
                // part of it.
                if (companyName == null ||
                    productName == null ||
                    virtualRoot == null ||
                    regRoot == null ||
                    eemUser == null ||
                    sqlUser == null ||
                    productTitle == null)
                {
                    // Logs the branding element itself and leaves every store value unchanged, the
                    // optional ones included.
                    GlobalLog.Log("GlobalBranding", GlobalLog.LogLevel.Error, "Branding in Setup.xml is incomplete.", branding);
                }
                else
                {
                    // This is a direct cast, so any other type stored under GlobalProp throws
                    // InvalidCastException here.
                    GlobalPropertyStore gs = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

                    // Required branding
                    gs.GlobalBrandCompanyName = companyName.Value;
                    gs.GlobalBrandProductName = productName.Value;
                    gs.GlobalVirtualRoot = virtualRoot.Value;
                    gs.GlobalBrandRegistryRoot = regRoot.Value;
                    gs.GlobalBrandSystemUser = eemUser.Value;
                    // The two account passwords come from the branding, as the account names do.
                    gs.GlobalBrandSqlPassword = (string)sqlPassword;
                    // The explicit string conversion of an XElement yields null for a missing
                    // element, so an absent password element stores null instead of throwing.
                    gs.GlobalBrandIonSqlPassword = (string)ionSqlPassword;
                    gs.GlobalBrandSqlUser = sqlUser.Value;
                    // DefaultIONDB is not in the required check above; without it no name is set.
                    gs.GlobalExternalDBName = (string)ionDB; 
                    gs.GlobalBrandProductTitle = productTitle.Value;

                    // Optional branding
                    if (productFormalName != null)
                    {
                        gs.GlobalBrandProductFormalName = productFormalName.Value;
                    }

                    if (productRangeName != null)
                    {
                        gs.GlobalBrandProductRangeName = productRangeName.Value;
                    }

                    if (copyright != null)
                    {
                        gs.GlobalCopyright = copyright.Value;
                    }

                    // Example: ProductRangeName "Suite" and ProductFormalName "Server" give "Suite
                    // Server". With only one of them present, that one is used alone. With
                    // neither, the product name stored above is used, so that assignment must come
                    // first.
                    if (productRangeName != null && productFormalName != null)
                    {
                        gs.GlobalBrandProductRangeAndFormalName = string.Format("{0} {1}", 
                            productRangeName.Value, productFormalName.Value);
                    }
                    else if (productRangeName != null)
                    {
                        gs.GlobalBrandProductRangeAndFormalName = productRangeName.Value;
                    }
                    else if (productFormalName != null)
                    {
                        gs.GlobalBrandProductRangeAndFormalName = productFormalName.Value;
                    }
                    else
                    {
                        gs.GlobalBrandProductRangeAndFormalName = gs.GlobalBrandProductName;
                    }

                    // The previous names are reset to empty first, so an absent element clears any
                    // earlier value instead of keeping it.
                    gs.GlobalBrandPreviousCompanyName = string.Empty;
                    if (previousCompanyName != null)
                    {
                        gs.GlobalBrandPreviousCompanyName = previousCompanyName.Value;
                    }

                    gs.GlobalBrandPreviousProductName = string.Empty;
                    if (previousProductName != null)
                    {
                        gs.GlobalBrandPreviousProductName = previousProductName.Value;
                    }

                    // Help defaults to on. Only a case-insensitive "false" turns it off, so values
                    // such as "0" or "no" leave it shown.
                    gs.GlobalShowHelp = true;
                    if (showHelp != null && showHelp.Value.ToUpperInvariant() == "FALSE")
                    {
                        gs.GlobalShowHelp = false;
                    }

                    // Both copy flags default to off and need a case-insensitive "true" to turn
                    // on; any other text leaves them false.
                    gs.CopySetupFile = false;
                    if (copySetupFile != null && copySetupFile.Value.ToUpperInvariant() == "TRUE")
                    {
                        gs.CopySetupFile = true;
                    }

                    gs.CopyUninstallFile = false;
                    if (copyUninstallFile != null && copyUninstallFile.Value.ToUpperInvariant() == "TRUE")
                    {
                        gs.CopyUninstallFile = true;
                    }

                    // From here on, an absent element leaves the store's existing value untouched.
                    if (secondaryVirtualRoot != null)
                    {
                        gs.GlobalSecondaryVirtualRoot = secondaryVirtualRoot.Value;
                    }

                    if (networkShareName != null)
                    {
                        gs.GlobalNetworkShareName = networkShareName.Value;
                    }

                    if (validUpgradeGuids != null)
                    {
                        gs.GlobalValidUpgradeGuids = validUpgradeGuids.Value;
                    }

                    if (validUpgradeVersions != null)
                    {
                        gs.GlobalValidUpgradeVersions = validUpgradeVersions.Value;
                    }

                    if (validUpgradeServicePacks != null)
                    {
                        gs.GlobalValidUpgradeServicePacks = validUpgradeServicePacks.Value;
                    }

                    if (ignoreServicePackCheck != null)
                    {
                        gs.GlobalIgnoreServicePackCheck = ignoreServicePackCheck.Value;
                    }

                    if (invalidUpgradeVersions != null)
                    {
                        gs.GlobalInvalidUpgradeVersions = invalidUpgradeVersions.Value;
                    }

                    if (invalidUpgradeGuids != null)
                    {
                        gs.GlobalInvalidUpgradeGuids = invalidUpgradeGuids.Value;
                    }

                    if (nonInstallSetupTypes != null)
                    {
                        gs.GlobalNonInstallSetupTypes = nonInstallSetupTypes.Value;
                    }

                    if (invalidSetupTypes != null)
                    {
                        gs.GlobalInvalidSetupTypes = invalidSetupTypes.Value;
                    }

                    if (globalDisableAdvancedModifications != null)
                    {
                        bool value;
                        // bool.TryParse ignores case and surrounding whitespace. Text it cannot
                        // parse yields false, so a present but malformed DisableModification
                        // stores false.
                        bool.TryParse(globalDisableAdvancedModifications.Value, out value);
                        gs.GlobalDisableInstallationModification = value;
                    }

                    if (estimatedSize != null)
                    {
                        try
                        {
                            // Convert.ToInt32 throws FormatException for non-numeric text and
                            // OverflowException outside the Int32 range. Either one is logged as a
                            // warning, and the size keeps its previous value. Example: "2048"
                            // stores 2048, while "2 GB" is only logged.
                            gs.GlobalEstimatedSize = Convert.ToInt32(estimatedSize.Value);
                        }
                        catch (Exception ex)
                        {
                             GlobalLog.Log("GlobalBranding", GlobalLog.LogLevel.Warn, ex.Message, configXml);
                        }   
                    }
                }
            }
            else
            {
                // Without a Branding element nothing is set, and the failure is logged as Fatal
                // with the whole configuration attached.
                GlobalLog.Log("GlobalBranding", GlobalLog.LogLevel.Fatal, "Cannot find Branding in Configuration", configXml);
            }
        }

        public static XElement GetBrandingElement()
        {
            XElement configXml = Application.Current.Properties["ConfigXml"] as XElement;
            // The as cast gives null when ConfigXml is missing or is not an XElement, and this
            // method then returns null instead of throwing.
            if (configXml != null)
            {
                return configXml.Element("Branding");
            }

            return null;
        }

        public static String GetProductName()
        {
            XElement branding = GetBrandingElement();
            if (branding != null)
            {
                // Reads the XML directly rather than the store, so it works before
                // SetGlobalBranding runs. It returns String.Empty when the branding element or
                // ProductName is missing.
                XElement productName = branding.Element("ProductName");
                if (productName != null)
                {
                    return productName.Value;
                }
            }

            return String.Empty;
        }
    }
}
