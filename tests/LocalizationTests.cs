/*
 * Checks the installer's localized text lookups under the invariant UI culture: general strings
 * fill their format arguments, a string asked for without arguments keeps its placeholder, an
 * unknown key comes back as itself, every public string property of the main resource class has a
 * non-empty text, and the custom resources expose an invariant resource set.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Installer.InstallerUtil;
using Xunit;

namespace Installer.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void LocalizationStringFormatsItsArgumentsAndReturnsUnknownKeys()
        {
            // The UI culture is switched to invariant so the expected English texts match on any
            // machine language; the finally block restores it so later tests on this thread keep
            // their culture.
            CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal("Cannot find the configuration file C:\\Setup.xml.", LocalizationString.GetGeneralString("CannotFindConfigXml", "C:\\Setup.xml"));
                Assert.Equal("The folder {0} does not exist.", LocalizationString.GetGeneralString("FolderNotExistNotCreate"));
                Assert.Equal("NoSuchKey", LocalizationString.GetGeneralString("NoSuchKey"));
                Assert.False(string.IsNullOrEmpty(LocalizationString.GetLogString("GeneralUtilities_rul_2")));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = saved;
            }
        }

        [Fact]
        public void EveryResourcePropertyHasAnEnglishText()
        {
            var missing = typeof(InstResources.ResourceStrings).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string) && string.IsNullOrEmpty((string)p.GetValue(null)))
                .Select(p => p.Name).ToList();
            Assert.Empty(missing);
            Assert.NotNull(InstResourcesCustom.ResourceStrings.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, false));
        }
    }
}
