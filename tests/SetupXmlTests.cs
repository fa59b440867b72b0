/*
 * Checks the shipped Setup.xml against what the setup code reads, finding the Setup folder from
 * the test binaries and loading the XML once into static fields. One test localizes the whole
 * config and looks for leftover $ placeholders, one matches flow steps with XAML files, page
 * classes and help files, one resolves the flow pointer elements to steps, and one follows the
 * PageReads paths through each page config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Installer.InstallTools.Utility;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// The shipped Setup/setup/Setup.xml against what Setup.exe's code reads from it.
    /// </summary>
    public class SetupXmlTests
    {
        /// <summary>
        /// Static initializers run in textual order, so this must come before the folders and the
        /// loaded Config built on it; a failed search or load makes the type initializer throw and
        /// fails every test of the class.
        /// </summary>
        private static readonly string SetupProjectFolder = FindInstallerFolder();
        private static readonly string SetupFolder = Path.Combine(SetupProjectFolder, "setup");
        private static readonly string SourceFolder = Path.Combine(SetupProjectFolder, "src");
        private static readonly XElement Config = XElement.Load(Path.Combine(SetupFolder, "Setup.xml"));
        private static readonly XElement Flow = Config.Element("FlowControl");

        // Per page config: the paths its page code reads ("Element/Child@attribute@attribute").
        private static readonly Dictionary<string, string[]> PageReads = new Dictionary<string, string[]>
        {
            { "Initialize", new[] { "BrokerRequest@Name" } },
            { "StepPanelPage", new[] { "StepTextBlock/Style@FontFamily@FontSize@FontColor", "SubStepTextBlock/Style@FontFamily@FontSize@FontColor" } },
            { "LanguageSelectPage", new[] { "EnableBackButton", "Languages/Language@Name@NameDisplayFormatSpecifier@Description" } },
            { "SetupTypePage", new[] { "Combo/SetupTypeItem@Name@UIName@Description" } },
            { "LicensePage", new[] { "LicenseFile@Name", "EnableBackButton" } },
            { "ConfigureSecureSystemUserPage", new[] { "Meter@Show" } },
            { "ConfigureWindowsUsersPage", new[] { "Meter@Show" } },
            { "ConfigureDatabaseLoginsPage", new[] { "Meter@Show" } },
            { "EEMConfigSqlInstPage", new[] { "DialogTitleText", "DialogMessageText", "SQLCombo/AuthenticationTypeItem@Name@UIName@Description", "InstallExpressOption", "ExpressInstanceName", "RequireMixedAuth",
                "GetSqlInstanceList/BrokerRequest@Name", "VerifyEEMDbPassword/BrokerRequest@Name@ConnectionString", "ValidateSQLAuthenticationMode/BrokerRequest@Name@ConnectionString",
                "GetSqlEdition/BrokerRequest@Name@ConnectionString", "InstallSQLExpress_x86/BrokerRequest@Name@globalSRCDIR@InstanceName@SQLExpressSAPassword",
                "InstallSQLExpress_x64/BrokerRequest@Name@globalSRCDIR@InstanceName@SQLExpressSAPassword" } },
            { "DatabaseFileDestPage", new[] { "DatabasePathInfo@SetupTypes" } },
            { "EEMConfigLocationPage", new[] { "EEMDataMDFLoc", "EEMDataLDFLoc", "EEMDataSysLogMDFLoc", "EEMDataSysLogLDFLoc", "BackupLoc", "ArchiveLoc" } },
            { "EEMConfigDbSizePage", new[] { "SlideMarks/DataGrowDataFile@DefaultValue", "SlideMarks/DataGrowLogFile@DefaultValue", "SlideMarks/SyslogGrowDataFile@DefaultValue", "SlideMarks/SyslogGrowLogFile@DefaultValue" } },
            { "DatabaseBackupPage", new[] { "BackupLoc" } },
            { "SelectServerPage", new[] { "GetServerList/BrokerRequest@Name" } },
            { "SelectEEMDbPage", new[] { "GetSqlInstanceList/BrokerRequest@Name", "VerifyEEMDbPassword/BrokerRequest@Name@ConnectionString" } },
            { "IonWebConfigPage", new[] { "InvalidURLs" } },
            { "SelectReportServerPage", new[] { "GetLocalReportServerList/BrokerRequest@Name", "CheckVirtualDirectory/BrokerRequest@Name@globalEnteredRSVDir@globalRSMachineName",
                "CheckReportingServices/BrokerRequest@Name@globalRSInstanceName@globalRSMachineName@updateVersion", "ConfigureReportingServices/BrokerRequest@Name" } },
            { "SqlInstancePage", new[] { "GetSqlInstanceList/BrokerRequest@Name", "VerifyIONDbPassword/BrokerRequest@Name@ConnectionString" } },
            { "DataSourceDriverConfigPage", new[] { "SQLCombo/AuthenticationTypeItem@Name@UIName@Description", "DefaultUser", "GetSqlInstanceList/BrokerRequest@Name", "VerifyIONDbPassword/BrokerRequest@Name@ConnectionString" } },
            { "ReadyPage", new[] { "DialogNextButtonText" } },
            { "PreInstCheckPage", new[] { "BrokerRequest@Name" } },
            { "PreUpgradePage", new[] { "BrokerRequest@Name" } },
            { "PreUpgradeUninstallPage", new[] { "BrokerRequest@Name" } },
            { "PreUpgradeUninstallPage71", new[] { "BrokerRequest@Name" } },
            { "PreUpgradeUninstallPage80", new[] { "BrokerRequest@Name" } },
            { "LaunchMsiPage", new[] { "BrokerRequest@Name" } },
            { "ConfigPage", new[] { "BrokerRequest@Name" } },
            { "PasswordResetPage", new[] { "BrokerRequest@Name" } },
            { "FinishPage", new[] { "WebLink@Show@Url@AppendVirtualRoot", "HideText" } },
        };

        private static string FindInstallerFolder()
        {
            // Walks up from the test output folder to the first ancestor holding Setup/setup,
            // whatever the depth of the build output.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (Directory.Exists(Path.Combine(dir.FullName, "Setup", "setup")))
                {
                    return Path.Combine(dir.FullName, "Setup");
                }
            }
            // Reaching the drive root with no match throws, naming the relative path that was
            // sought.
            throw new DirectoryNotFoundException("Setup/setup");
        }

        private static XElement PageConfig(string name)
        {
            // Returns null when no top-level Page has the name; the (string) cast of a missing
            // attribute gives null rather than throwing.
            return Config.Elements("Page").FirstOrDefault(p => (string)p.Attribute("Name") == name);
        }

        [Fact]
        public void EveryTextOfTheShippedSetupXmlIsLocalised()
        {
            // The localizer works on a copy, so the shared static Config stays unlocalized for the
            // other tests and for the Dialog loop below.
            XElement config = new XmlTextLocalizer(InstResources.ResourceStrings.ResourceManager, InstResourcesCustom.ResourceStrings.ResourceManager).SubstituteResourceStrings(new XElement(Config));

            // A value made only of $ and a word, with optional surrounding whitespace, is an
            // unresolved reference: " $Title " is caught, "Pay $5" is not.
            var placeholder = new Regex(@"^\s*\$\w+\s*$");
            string[] left = config.DescendantsAndSelf().Attributes().Select(a => a.Value)
                .Concat(config.DescendantNodes().OfType<XText>().Select(t => t.Value)).Where(v => placeholder.IsMatch(v)).ToArray();
            Assert.Empty(left);
            Assert.Equal("ConfigXml", config.Name.LocalName);
            // The step names the side panel shows are texts by then.
            Assert.Equal("Finish", config.Element("FlowControl").Elements("Page").Last().Attribute("StepUIName").Value);

            // Texts the pages look up by resource name themselves.
            foreach (XElement key in Config.Descendants().Where(e => e.Name.LocalName.StartsWith("Dialog", StringComparison.Ordinal)))
            {
                // Dialog elements are read from the unlocalized Config because their values are
                // resource names the pages resolve themselves, so each must exist in the main
                // resources.
                Assert.NotNull(InstResources.ResourceStrings.ResourceManager.GetString(key.Value));
            }
        }

        [Fact]
        public void EveryWizardPageIsAStepWhoseUriIsItsXaml()
        {
            // Page classes are found by scanning source text for class declarations whose base
            // list, group 2 up to the opening brace, mentions IPageInFrame; group 1 is the class
            // name.
            var pageClasses = Directory.GetFiles(SourceFolder, "*.cs", SearchOption.AllDirectories)
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"class\s+(\w+)\s*:([^{]*)").Cast<Match>())
                .Where(m => m.Groups[2].Value.Contains("IPageInFrame")).Select(m => m.Groups[1].Value).ToList();
            // Keys are paths relative to src with forward slashes, compared ignoring case, so a
            // step Uri matches however the file is cased on disk.
            var xamlFiles = Directory.GetFiles(SourceFolder, "*.xaml", SearchOption.AllDirectories)
                .ToDictionary(f => f.Substring(SourceFolder.Length + 1).Replace('\\', '/'), StringComparer.OrdinalIgnoreCase);

            // A step is any flow element with a PageName, at top level or nested.
            var steps = Flow.Descendants().Where(e => e.Attribute("PageName") != null).ToList();
            var shownClasses = new List<string>();
            foreach (XElement step in steps.Where(s => s.Attribute("Uri") != null))
            {
                // A Uri with no matching XAML file throws KeyNotFoundException and fails the test.
                string xaml = xamlFiles[step.Attribute("Uri").Value];
                string xClass = Regex.Match(File.ReadAllText(xaml), "x:Class=\"([\\w.]+)\"").Groups[1].Value;
                // x:Class is namespace-qualified; only the part after the last dot is kept to
                // compare with the scanned class names.
                shownClasses.Add(xClass.Substring(xClass.LastIndexOf('.') + 1));
                Assert.Contains(shownClasses.Last(), pageClasses);
                Assert.True(File.Exists(Path.Combine(SetupFolder, "help", step.Attribute("HelpUri").Value)), step.Attribute("HelpUri").Value);
                // Top-level Page steps need StepUIName, nested steps PageUIName.
                Assert.NotNull(step.Attribute(step.Name == "Page" ? "StepUIName" : "PageUIName"));
            }

            // Each wizard page once, but the other versions of shown pages and the backup folder page (README).
            Assert.Equal(pageClasses.Except(new[] { "CustomerExperienceProgram", "GenericFileLocationPage", "GenericFileLocationPage1", "ConfigureSystemUserPage" }).OrderBy(c => c), shownClasses.Distinct().OrderBy(c => c));
            // The distinct count equals the step count only when no two steps share a PageName.
            Assert.Equal(steps.Count, steps.Select(s => s.Attribute("PageName").Value).Distinct().Count());
            // Containers: no Uri, no HelpUri, sub-pages only.
            Assert.All(Flow.Elements("Page").Where(p => p.Attribute("Uri") == null), p => Assert.True(p.Attribute("HelpUri") == null && p.Elements("SubPage").Any()));
            Assert.True(Flow.Elements("Page").Any(p => p.Attribute("PageName").Value == "ConfigPage") && Flow.Elements("Page").Any(p => p.Attribute("PageName").Value == "ReadyPage"));
        }

        [Fact]
        public void FlowPointersNameStepsWhereTheCodeUsesThem()
        {
            List<XElement> mainSteps = Flow.Elements("Page").ToList();
            // Each pointer element under FlowControl holds a PageName; Single fails when no step,
            // or more than one, has it.
            Func<string, XElement> step = pointer => Flow.Descendants().Single(e => (string)e.Attribute("PageName") == Flow.Element(pointer).Value);

            Assert.Contains(step("PointOfNoReturn"), mainSteps);
            Assert.Contains(step("ConfigureStepName"), mainSteps);
            Assert.Contains(step("ResetPasswordStepName"), mainSteps.Where(p => p.Attribute("Uri") == null));
            Assert.Equal("SubPage", step("ExportSystemKeyStepName").Name.LocalName);
            Assert.Equal("SubPage", step("ImportSystemKeyStepName").Name.LocalName);
            // Resuming with integrated authentication also shows the sub-page before this one.
            XElement resume = step("PageToShowOnResume");
            // The resume step must directly follow ConfigureDatabaseLoginsPage among its siblings;
            // the cast fails if the previous node is a comment or text.
            Assert.Equal("ConfigureDatabaseLoginsPage", ((XElement)resume.PreviousNode).Attribute("PageName").Value);
            // The page containing the resume step must come before the point of no return in the
            // main step list.
            Assert.True(mainSteps.IndexOf(resume.Parent) < mainSteps.IndexOf(step("PointOfNoReturn")));

            // The first page is kept in the step list only when shown; a hidden last page makes Next loop.
            Assert.All(new[] { mainSteps.First(), mainSteps.Last() }.Select(p => PageConfig(p.Attribute("PageName").Value)),
                config => Assert.True(config == null || (config.Element("ConditionTrue") == null && config.Element("ConditionFalse") == null)));
        }

        [Fact]
        public void PageConfigsHoldWhatThePagesRead()
        {
            // Each read path is followed element by element from the page config, and every
            // matched element must carry each attribute after '@';
            // "SQLCombo/AuthenticationTypeItem@Name@UIName" needs at least one
            // AuthenticationTypeItem under SQLCombo, each with Name and UIName.
            foreach (KeyValuePair<string, string[]> page in PageReads)
            {
                XElement config = PageConfig(page.Key);
                Assert.True(config != null, page.Key);
                foreach (string read in page.Value)
                {
                    string[] parts = read.Split('@');
                    IEnumerable<XElement> found = new[] { config };
                    foreach (string name in parts[0].Split('/'))
                    {
                        // Elements on a sequence gathers children of that name under all current
                        // matches, so several parents widen the search.
                        found = found.Elements(name).ToList();
                    }
                    Assert.True(found.Any(), page.Key + ": " + parts[0]);
                    Assert.All(found, e => Assert.All(parts.Skip(1), a => Assert.True(e.Attribute(a) != null, page.Key + ": " + read)));
                }
            }

            // The license file named by LicensePage must exist in the setup folder beside
            // Setup.xml.
            Assert.True(File.Exists(Path.Combine(SetupFolder, PageConfig("LicensePage").Element("LicenseFile").Attribute("Name").Value)));
            // Every top-level Page needs a Name, since PageConfig matches on it.
            Assert.All(Config.Elements("Page"), p => Assert.NotNull(p.Attribute("Name")));
        }
    }
}
