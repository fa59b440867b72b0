/*
 * Tests three library jobs. GlobalLog writes level-switched, masked entries to its log file.
 * ProductInstallLib treats a product as installed only when its uninstall registry key is marked
 * complete with the asked version. ResxLoader turns culture-specific .resx files into SQL script
 * lines and a console listing.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Installer.InstallTools.Internationalization;
using Installer.ProductLib;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    // Reads the whole log file while other classes log and rewrite it, so it runs alone.
    [CollectionDefinition("GlobalLog", DisableParallelization = true)]
    public class GlobalLogCollection { }

    [Collection("GlobalLog")]
    public class GlobalLogTests
    {
        [Fact]
        public void WritesEntriesWithTheirLevelsAndAppliesSwitches()
        {
            // The switches turn Debug off and Info on. Among the marker entries, only Error and
            // Normal are expected, logged as Error and Info, so the Verbose line is dropped.
            GlobalLog.SetLogOptionBySetupXml(XElement.Parse("<LogOption><Switch><Debug>OFF</Debug><Info>ON</Info></Switch></LogOption>"));
            try
            {
                string marker = Guid.NewGuid().ToString("N");
                GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, "error " + marker);
                GlobalLog.Log("sender", GlobalLog.LogLevel.Normal, "info " + marker);
                GlobalLog.Log(GlobalLog.LogLevel.Verbose, "debug {0}", marker);
                // The marker is the sender here and not part of the message, so this entry is
                // found by Sender. Its Password attribute is logged as *****.
                GlobalLog.Log(marker, GlobalLog.LogLevel.Warning, "pwd", new XElement("Config", new XAttribute("Password", "secret")));

                var entries = XDocument.Load(GlobalLog.GetLogFileName()).Root.Elements("Log")
                    .Where(e => ((string)e.Attribute("Message") ?? "").Contains(marker)).ToList();
                Assert.Equal(new[] { "Error", "Info" }, entries.Select(e => (string)e.Attribute("Level")));
                Assert.Equal(GetType().ToString(), (string)entries[0].Attribute("Sender"));
                var stripped = XDocument.Load(GlobalLog.GetLogFileName()).Root.Elements("Log").Single(e => (string)e.Attribute("Sender") == marker);
                Assert.Equal("*****", (string)stripped.Element("Config").Attribute("Password"));

                string secret = Guid.NewGuid().ToString("N");
                // After masking, the secret inside the exception text is written as ****.
                GlobalLog.AddStringToMask(secret);
                GlobalLog.LogError(new InvalidOperationException("logon failed for " + secret), "command failed");
                string log = File.ReadAllText(GlobalLog.GetLogFileName());
                Assert.Contains("logon failed for ****", log);
                Assert.DoesNotContain(secret, log);
            }
            finally
            {
                // Both switches are set back to DELAY even when an assertion fails.
                GlobalLog.SetLogOptionBySetupXml(XElement.Parse("<LogOption><Switch><Debug>DELAY</Debug><Info>DELAY</Info></Switch></LogOption>"));
            }
        }
    }

    public class ProductInstallLibTests
    {
        /// <summary>
        /// The test writes under HKLM, so it needs write access there. The GUID suffix keeps the
        /// key from clashing with a real product.
        /// </summary>
        private const string UninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

        [Fact]
        public void InstalledOnlyWhenCompletedWithTheSameVersion()
        {
            string name = "TestProduct" + Guid.NewGuid().ToString("N");
            var lib = new ProductInstallLib();
            Assert.False(lib.IsProductInstalled(null, name, "1.0"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey + name))
            {
                key.SetValue("DisplayVersion", "1.0");
                // Completed is 0, so the matching version alone is not enough.
                key.SetValue("Completed", 0, RegistryValueKind.DWord);
            }
            try
            {
                Assert.False(lib.IsProductInstalled(null, name, "1.0"));
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey + name, true))
                {
                    key.SetValue("Completed", 1, RegistryValueKind.DWord);
                }
                Assert.True(lib.IsProductInstalled(null, name, "1.0"));
                // Even with Completed set to 1, a different asked version gives false.
                Assert.False(lib.IsProductInstalled(null, name, "2.0"));
            }
            finally
            {
                // With false as the second argument, a key that is already gone does not throw.
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + name, false);
            }
        }
    }

    public class ResxLoaderTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "resx" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Creates any subfolders needed, then writes a single resource whose comment is "note".
        /// </summary>
        private void WriteResx(string relativePath, string key, string value)
        {
            string path = Path.Combine(_folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new System.Resources.ResXResourceWriter(path))
            {
                writer.AddResource(new System.Resources.ResXDataNode(key, value) { Comment = "note" });
            }
        }

        /// <summary>
        /// Wires a file reader to three writers: the database writer, the SQL script writer at
        /// sqlFile, and the console listing writer.
        /// </summary>
        private static ResxLoader NewLoader(string sqlFile)
        {
            return new ResxLoader(new ResxFileReader(), new DatabaseResxWriter(),
                new FileResxWriter(new DbLoaderResxDataFormatter(), sqlFile),
                new ConsoleResxWriter(new DescriptiveResxDataFormatter()));
        }

        [Fact]
        public void WritesCultureFilesToConsoleAndSqlScript()
        {
            // Four of these files name a culture: Strings.de, Strings.fr, Images.de and Empty.de.
            // The test expects exactly four script lines, so Strings.resx and Setup.Strings.resx
            // add none.
            WriteResx("Strings.de.resx", "Hello", "Hallo");
            WriteResx("sub/Strings.fr.resx", "Hello", "L'accueil");
            WriteResx("sub/Images.de.resx", "Logo", "Bild");
            WriteResx("Strings.resx", "Hello", "Hello");
            WriteResx("more/Empty.de.resx", "Nothing", null);
            WriteResx("more/Setup.Strings.resx", "Hello", "Hello");
            string sqlFile = Path.Combine(_folder, "out", "load.sql");
            var console = new StringWriter();
            TextWriter previous = Console.Out;
            // Console output is captured for the listing check and restored in the finally block.
            Console.SetOut(console);
            bool result;
            try
            {
                result = NewLoader(sqlFile).LoadResources(_folder, false, true, true);
            }
            finally
            {
                Console.SetOut(previous);
            }

            Assert.True(result);
            string[] lines = File.ReadAllLines(sqlFile);
            Assert.Equal(4, lines.Length);
            // The line holds, in order, the culture, set name, description with today's short
            // date, key, comment and value.
            Assert.Equal("EXEC [Internationalization].[WriteLocalizedString] N'de', N'Strings', N'Imported resources from Strings.de.resx on "
                + DateTime.Today.ToString("d") + "', N'Hello', N'note', N'Hallo'", lines[0]);
            // The apostrophe is doubled inside the SQL literal, so L'accueil becomes
            // N'L''accueil'.
            Assert.Contains("N'fr', N'Strings'", lines.Single(l => l.Contains("N'L''accueil'")));
            // The null value is written as an empty literal N''.
            Assert.Contains("N'de', N'Empty'", lines.Single(l => l.EndsWith("N'Nothing', N'note', N''")));
            string listing = console.ToString();
            Assert.StartsWith("Resources Strings", listing);
            Assert.Contains("ResourceSetName: 'Images', ResourceSetDescription: 'Imported resources from Images.de.resx", listing);
            Assert.Contains("==End of Resources==", listing);
            Assert.DoesNotContain("LanguageSpecifier: ''", listing);
        }

        [Fact]
        public void FolderWithoutCultureFilesWritesNothing()
        {
            WriteResx("Strings.resx", "Hello", "Hello");
            string sqlFile = Path.Combine(_folder, "load.sql");
            Assert.True(NewLoader(sqlFile).LoadResources(_folder, false, true, false));
            // A folder with only a neutral file still returns true, but no script file is created.
            // A folder that does not exist returns false.
            Assert.False(File.Exists(sqlFile));
            Assert.False(NewLoader(sqlFile).LoadResources(Path.Combine(_folder, "missing"), false, true, false));
        }
    }
}
