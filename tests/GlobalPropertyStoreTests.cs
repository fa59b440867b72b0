/*
 * Tests the global property store. It covers pipe-list setup-type matching and how secrets are
 * hidden in the encrypted and protected XML forms and restored from them. It also covers applying
 * broker SetGlobalProp values, raising change events, and reading values through the app-domain
 * getter and SetupTypesUtility.
 */
using System;
using System.Collections.Generic;
using Installer.InstallTools;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Installer.InstallTools.Utility;
using Xunit;

namespace Installer.Tests
{
    public class GlobalPropertyStoreTests
    {
        [Fact]
        public void IsCurrentSetupTypeMatchesAnyItemOfEitherPipeList()
        {
            // Matching is by whole item and ignores case, so "backupfiles" matches BackupFiles,
            // but "Back" matches nothing. A store with no setup type matches nothing.
            var store = new GlobalPropertyStore { GlobalSetupType = "Backup|BackupFiles" };
            Assert.True(store.IsCurrentSetupType("Restore|backupfiles"));
            Assert.False(store.IsCurrentSetupType("Restore|RestoreFiles"));
            Assert.False(store.IsCurrentSetupType("Back"));
            Assert.False(new GlobalPropertyStore().IsCurrentSetupType("Backup"));
        }

        [Fact]
        public void EncryptedAndProtectedFormsHideSecretsAndRoundTripThroughIsModify()
        {
            var store = new GlobalPropertyStore
            {
                GlobalSupervisorPassword = "s3cret",
                GlobalConnectionString = "Data Source=db;Password=pw",
                GlobalChangeSupervisorPassword = true,
                GlobalBrandProductName = "Product",
            };
            // Both saved forms are checked with the same assertions.
            foreach (XElement saved in new[] { store.GlobalEncrypted, store.GlobalProtected })
            {
                Assert.Equal("InstallGlobal", saved.Name.LocalName);
                Assert.DoesNotContain("s3cret", saved.ToString());
                Assert.DoesNotContain("Password=pw", saved.ToString());
                Assert.Equal("true", (string)saved.Attribute("globalChangeSupervisorPassword"));

                // With isModify true, the password and connection string come back as plain text.
                // With false, the password stays hidden.
                var restored = new GlobalPropertyStore(saved, isModify: true);
                Assert.Equal("s3cret", restored.GlobalSupervisorPassword);
                Assert.Equal("Data Source=db;Password=pw", restored.GlobalConnectionString);
                Assert.Equal("Product", restored.GlobalBrandProductName);
                Assert.NotEqual("s3cret", new GlobalPropertyStore(saved, false).GlobalSupervisorPassword);
            }
            // A plain value, as an admin-install file holds it, is kept.
            Assert.Equal("Test", new GlobalPropertyStore(XElement.Parse("<InstallGlobal globalBrandSqlPassword='Test'/>"), true).GlobalBrandSqlPassword);
        }

        [Fact]
        public void BrokerQueryValuesAndConnectionStringResetReachTheStore()
        {
            var store = new GlobalPropertyStore { GlobalConnectionString = "a", GlobalIonDataConnectionString = "b", GlobalSetupPath = "c" };
            var changes = new List<string>();
            store.GlobalPropChangedEvent += (s, a) => changes.Add((string)a.xElement.Attribute("PropertyName"));

            // Attributes named like store properties set those properties, while the Custom_
            // prefixed one lands in CustomPropertiesDictionary.
            store.SetValueByXml(XElement.Parse("<SetGlobalProp globalSqlType='Express' Custom_globalRebootRequired='true'/>"), false);
            store.ResetConnectionStrings();

            Assert.Equal("Express", store.GlobalSqlType);
            Assert.True(Convert.ToBoolean(store.CustomPropertiesDictionary["Custom_globalRebootRequired"]));
            Assert.Equal("", store.GlobalConnectionString);
            Assert.Equal("", store.GlobalIonDataConnectionString);
            Assert.Equal("c", store.GlobalSetupPath);
            // One event is raised per change, in the order made: the two set values first, then
            // the two connection strings that were reset. GlobalSetupPath raises none.
            Assert.Equal(new[] { "globalSqlType", "Custom_globalRebootRequired", "globalConnectionString", "globalIonDataConnectionString" }, changes);
        }

        [Fact]
        public void ServiceManagerAndSetupTypesReadTheLatestStoreThroughTheDomainGetter()
        {
            var store = new GlobalPropertyStore { GlobalBrandRegistryRoot = @"SOFTWARE\Company\Product", GlobalSetupType = "Primary|AppServer" };
            // Changing the clone's registry root leaves the value that the domain getter returns
            // at the original's.
            var clone = (GlobalPropertyStore)store.Clone();
            clone.GlobalBrandRegistryRoot = "other";

            // The getter ServiceManager's AutoInitialize reads its registry root through.
            Assert.Equal(@"SOFTWARE\Company\Product", AppDomain.CurrentDomain.GetGlobalProperty<string>("globalBrandRegistryRoot", null));
            // A property that was never set returns the given default, null.
            Assert.Null(AppDomain.CurrentDomain.GetGlobalProperty<string>("globalDisplayVersion", null));
            // "appserver" matches the AppServer item of "Primary|AppServer" without regard to
            // case.
            Assert.True(SetupTypesUtility.IsSetupTypeInGlobalSetupType("appserver"));
            Assert.False(SetupTypesUtility.IsSetupTypeInGlobalSetupType("Secondary"));
        }
    }
}
