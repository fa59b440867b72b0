using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// The WPF-free helpers of Setup's pages (Setup.exe referenced; its view models hold page-typed
    /// fields and do not load under Mono).
    /// </summary>
    public class PageLogicTests
    {
        [Fact]
        public void KeyImportRestoresEachAccountsStoredCipherValue()
        {
            string root = @"SOFTWARE\PageLogicTests\" + Guid.NewGuid().ToString("N");
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(root))
                {
                    key.SetValue("SQLServiceAccountsCipherTextPassword", new byte[] { 1, 2, 3 });
                    key.SetValue("WindowsUsersCipherTextPassword", new byte[] { 9 });
                }

                Assert.True(CommonFuncs.SqlCipherTextExists(root));
                Assert.Equal(Convert.ToBase64String(new byte[] { 1, 2, 3 }), CommonFuncs.LoadSQLCipherText(root));
                Assert.Equal(Convert.ToBase64String(new byte[] { 9 }), CommonFuncs.LoadWindowsCipherText(root));
                Assert.False(CommonFuncs.SqlCipherTextExists(root + @"\missing"));
                Assert.Throws<NullReferenceException>(() => CommonFuncs.LoadSQLCipherText(root + @"\missing"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(root, false);
            }
        }

        [Fact]
        public void KeyPageOffersGenerateOnlyForKeyGeneratingSetupTypes()
        {
            Assert.True(CommonFuncs.SetupTypeGeneratesKey("primary"));
            Assert.True(CommonFuncs.SetupTypeGeneratesKey("WebApp"));
            Assert.False(CommonFuncs.SetupTypeGeneratesKey("Secondary"));
            Assert.False(CommonFuncs.SetupTypeGeneratesKey(null));
        }

        [Fact]
        public void SqlLoginPageTakesItsAuthenticationChoicesFromThePageConfig()
        {
            XElement page = XElement.Parse("<Page><SQLCombo>" +
                "<AuthenticationTypeItem Name='SQLServerAuthenticationMode' UIName='SQL' Description='d1'/>" +
                "<AuthenticationTypeItem Name='WindowsAuthenticationMode' UIName='Windows' Description='d2'/>" +
                "</SQLCombo></Page>");

            var items = CommonFuncs.GetAuthTypeComboObject(page).ToList();

            Assert.Equal(new[] { "SQLServerAuthenticationMode", "WindowsAuthenticationMode" }, items.Select(i => i.Name));
            Assert.Equal("Windows", items[1].UIName);
            page.Element("SQLCombo").Element("AuthenticationTypeItem").Attribute("Description").Remove();
            Assert.Throws<NullReferenceException>(() => CommonFuncs.GetAuthTypeComboObject(page));
        }
    }
}
