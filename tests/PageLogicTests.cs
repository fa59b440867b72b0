/*
 * Tests two page helpers without loading any UI: which setup types offer key generation, and how
 * the SQL login page turns AuthenticationTypeItem elements into combo entries.
 */
using System.Linq;
using System.Xml.Linq;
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
        public void KeyPageOffersGenerateOnlyForKeyGeneratingSetupTypes()
        {
            // Lowercase "primary" is accepted, and a null setup type must give false rather than
            // throw.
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

            // Items are expected in document order, each carrying the Name and UIName attributes
            // of its element.
            var items = CommonFuncs.GetAuthTypeComboObject(page).ToList();

            Assert.Equal(new[] { "SQLServerAuthenticationMode", "WindowsAuthenticationMode" }, items.Select(i => i.Name));
            Assert.Equal("Windows", items[1].UIName);
        }
    }
}
