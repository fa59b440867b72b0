using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Installer.InstallTools.Utility;
using Xunit;

namespace Installer.Tests
{
    public class LocalizationTests
    {
        private class TableResourceManager : ResourceManager
        {
            private readonly Dictionary<string, string> _texts;

            public TableResourceManager(Dictionary<string, string> texts)
            {
                _texts = texts;
            }

            public override string GetString(string name, CultureInfo culture)
            {
                string text;
                return _texts.TryGetValue(name, out text) ? text : null;
            }
        }

        [Fact]
        public void LocalizerReplacesPlaceholdersInPlaceCustomFirstAndLeavesTheRest()
        {
            var main = new TableResourceManager(new Dictionary<string, string> { { "Welcome", "Welcome" }, { "Title", "Main title" } });
            var custom = new TableResourceManager(new Dictionary<string, string> { { "Title", "Brand title" } });
            var config = XElement.Parse(
                "<ConfigXml><Page StepUIName='$Welcome' PageName='$Unknown'><Text> $Title </Text><Price>Costs $5 or $Title</Price></Page></ConfigXml>");

            XElement result = new XmlTextLocalizer(main, custom).SubstituteResourceStrings(config);

            Assert.Same(config, result);
            XElement page = config.Element("Page");
            Assert.Equal("Welcome", (string)page.Attribute("StepUIName"));
            Assert.Equal("$Unknown", (string)page.Attribute("PageName"));
            Assert.Equal("Brand title", (string)page.Element("Text"));
            Assert.Equal("Costs $5 or $Title", (string)page.Element("Price"));
        }

        [Fact]
        public void LocalizationStringFormatsItsArgumentsAndReturnsUnknownKeys()
        {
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
