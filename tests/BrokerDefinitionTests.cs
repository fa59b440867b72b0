/*
 * Runs request lists from the shipped broker definition through a real Broker, with this class as
 * the broker's user, and checks both the definitions themselves and what a few requests do. Load
 * builds a BrokerRequest element from a list name, page attributes and an InstallGlobal element.
 * Run keeps only the chosen requests, starts them and blocks on _done until BrokerRequestComplete
 * arrives. The IBrokerUser callbacks write each finished request and each global-property query
 * into _calls as text, which Run returns and clears. The tests create temporary folders and HKLM
 * keys and delete them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// The shipped setup\Broker.xml, loaded and run through the broker.
    /// </summary>
    public class BrokerDefinitionTests : IBrokerUser
    {
        /// <summary>
        /// Passed as globalSetupPath in every InstallGlobal element the tests build.
        /// </summary>
        private static readonly string SetupFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup");

        /// <summary>
        /// Every list the code names, with the attributes the page writes on its BrokerRequest.
        /// </summary>
        private static readonly Dictionary<string, string[]> Named = new Dictionary<string, string[]>
        {
            ["Initialization"] = new string[0], ["UpgradeRequest"] = new string[0],
            ["PreInstCheckPage"] = new string[0],
            ["PreUpgradePage"] = new string[0], ["PreUpgradeUninstallPage"] = new string[0], ["PreUpgradeUninstallPage71"] = new string[0],
            ["PreUpgradeUninstallPage80"] = new string[0], ["LaunchMsiPage"] = new string[0], ["ConfigPage"] = new string[0], ["PasswordResetPage"] = new string[0],
            ["GetSqlInstanceList"] = new string[0], ["GetServerList"] = new string[0], ["GetLocalReportServerList"] = new string[0],
            ["CheckVirtualDirectory"] = new[] { "globalEnteredRSVDir", "globalRSMachineName" },
            ["CheckReportingServices"] = new[] { "globalRSInstanceName", "globalRSMachineName", "updateVersion" },
            ["ConfigureReportingServices"] = new string[0],
            ["VerifyEEMDbPassword"] = new[] { "ConnectionString" }, ["VerifyIONDbPassword"] = new[] { "ConnectionString" },
            ["GetSqlEdition"] = new[] { "ConnectionString" }, ["ValidateSQLAuthenticationMode"] = new[] { "ConnectionString" },
            ["InstallSQLExpress_x86"] = new[] { "globalSRCDIR", "InstanceName", "SQLExpressSAPassword" },
            ["InstallSQLExpress_x64"] = new[] { "globalSRCDIR", "InstanceName", "SQLExpressSAPassword" },
        };

        /// <summary>
        /// xUnit makes a new class instance for each fact, so each test gets its own broker, call
        /// list and event.
        /// </summary>
        private readonly Broker _broker;
        /// <summary>
        /// The broker callbacks and Run can be on different threads, so every access takes a lock
        /// on this list.
        /// </summary>
        private readonly List<string> _calls = new List<string>();
        /// <summary>
        /// A manual-reset event: BrokerRequestComplete sets it, and Run resets it after each wait.
        /// </summary>
        private readonly ManualResetEvent _done = new ManualResetEvent(false);

        public BrokerDefinitionTests()
        {
            // Passing this as the user sends every broker callback to the explicit IBrokerUser
            // members below.
            _broker = new Broker(this);
        }

        private List<Request> Load(string name, XElement global, params string[] pageAttributes)
        {
            List<Request> requests;
            // Each page attribute gets the dummy value "x", and the global element goes inside as
            // a child.
            _broker.SetReadyExecuteRequest(new XElement("BrokerRequest", new XAttribute("Name", name), pageAttributes.Select(a => new XAttribute(a, "x")), global), out requests);
            return requests;
        }

        /// <summary>
        /// Runs the named requests of a list and gives the calls the broker made.
        /// </summary>
        private string[] Run(string list, XElement global, params string[] requestNames)
        {
            // Where keeps the order of the loaded list, not the order of requestNames.
            List<Request> requests = Load(list, global).Where(r => requestNames.Contains((string)r.RequestElement.Attribute("Name"))).ToList();
            Assert.Equal(requestNames.Length, _broker.GoExecuteRequest(requests, false));
            // Waits at most 30 seconds, so a broker that never finishes makes the test fail
            // instead of hanging.
            Assert.True(_done.WaitOne(30000));
            // Without this reset, the next Run in the same test would return before its own
            // requests finish.
            _done.Reset();
            lock (_calls)
            {
                // The copy and the clear happen under the same lock, so each Run returns only the
                // calls of its own requests.
                string[] calls = _calls.ToArray();
                _calls.Clear();
                return calls;
            }
        }

        [Fact]
        public void EveryNamedListIsDefinedAndReachesMethodsWithAValueForEachParameter()
        {
            // Turns each GlobalPropertyStore property whose name starts with "Global" into the
            // attribute name with a lowercase first letter; for example, GlobalSetupPath becomes
            // globalSetupPath.
            var globals = new HashSet<string>(typeof(GlobalPropertyStore).GetProperties().Where(p => p.Name.StartsWith("Global"))
                .Select(p => char.ToLowerInvariant(p.Name[0]) + p.Name.Substring(1)));
            foreach (KeyValuePair<string, string[]> named in Named)
            {
                // Only globalSetupPath is supplied; any other value must come from the request
                // itself, the page attributes or the global names.
                List<Request> requests = Load(named.Key, new XElement("InstallGlobal", new XAttribute("globalSetupPath", SetupFolder)), named.Value);
                Assert.True(requests.Count > 0, named.Key);
                foreach (XElement request in requests.Select(r => r.RequestElement))
                {
                    string where = named.Key + "/" + (string)request.Attribute("Name");
                    // Every {name} placeholder in any attribute of the request or its descendants
                    // must name a global or a page attribute; for example, {globalSRCDIR} is
                    // matched as globalSRCDIR.
                    foreach (Match reference in request.DescendantsAndSelf().Attributes().SelectMany(a => Regex.Matches(a.Value, @"\{(\w+)\}").Cast<Match>()))
                    {
                        Assert.True(globals.Contains(reference.Groups[1].Value) || named.Value.Contains(reference.Groups[1].Value), where + " " + reference.Value);
                    }
                    // Requests with MsiFile children get only the placeholder check above.
                    if (request.Elements("MsiFile").Any())
                    {
                        continue;
                    }

                    // GetType is called with throwOnError true, so a type name that does not
                    // resolve throws instead of returning null.
                    Type type = Assembly.Load((string)request.Attribute("Assembly")).GetType((string)request.Attribute("Type"), true);
                    // SingleOrDefault throws when the type has two public methods with this name,
                    // so Method must pick out exactly one.
                    MethodInfo method = type.GetMethods().SingleOrDefault(m => m.Name == (string)request.Attribute("Method"));
                    // An instance method can pass only if its type has a public parameterless
                    // constructor.
                    Assert.True(method != null && (method.IsStatic || type.GetConstructor(Type.EmptyTypes) != null), where);
                    ParameterInfo[] parameters = method.GetParameters();
                    Assert.All(named.Value, a => Assert.Contains(parameters, p => p.Name == a));
                    // Out parameters, parameters with defaults and IDictionary parameters are left
                    // out; every other parameter must be filled by a request attribute, a page
                    // attribute or a global.
                    Assert.All(parameters.Where(p => !p.IsOut && !p.HasDefaultValue && p.ParameterType != typeof(System.Collections.IDictionary)),
                        p => Assert.True(request.Attribute(p.Name) != null || named.Value.Contains(p.Name) || globals.Contains(p.Name), where + " " + p.Name));
                    string setGlobal = (string)request.Attribute("SetGlobal");
                    // SetGlobal must name a known global or start with "Custom_", as
                    // Custom_RebootPending does in the test below.
                    Assert.True(setGlobal == null || globals.Contains(setGlobal) || setGlobal.StartsWith("Custom_"), where);
                }
            }
        }

        [Fact]
        public void ChangedFilesAreHeldWhileTheOlderVersionIsRemovedAndPutBack()
        {
            // A unique temporary folder stands in for the program folder, and a random version
            // gives the manifest a file name no other run uses.
            string root = Path.Combine(Path.GetTempPath(), "held" + Guid.NewGuid().ToString("N"));
            string version = Guid.NewGuid().ToString("N");
            string manifest = Path.Combine(Path.GetDirectoryName(typeof(Installer.InstallTools.Md5Utilities).Assembly.Location), "MasterFileLists", "en_" + version + ".csv");
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "Uninst_P"));
                File.WriteAllText(Path.Combine(root, "same.txt"), "same");
                File.WriteAllText(Path.Combine(root, "changed.txt"), "changed");
                File.WriteAllText(Path.Combine(root, "Uninst_P", "setup.xml"), "<Setup/>");
                Directory.CreateDirectory(Path.GetDirectoryName(manifest));
                // Each manifest line is a relative path, a comma and the uppercase hex MD5.
                // same.txt matches its recorded hash, while changed.txt is recorded with the hash
                // of "original", so its content "changed" no longer matches.
                File.WriteAllLines(manifest, new[] { @".\same.txt," + Md5("same"), @".\changed.txt," + Md5("original") });
                var global = new XElement("InstallGlobal", new XAttribute("globalSetupPath", SetupFolder), new XAttribute("globalProgramFileFolder", root), new XAttribute("globalDisplayVersion", version));

                Assert.Contains("Complete HoldChangedFiles Success", Run("PreUpgradeUninstallPage", global, "HoldChangedFiles"));
                // After the hold only the matching file is left in the root; the changed file is
                // now under UpgradeHold, and the Uninst_P folder stays where it was.
                Assert.Equal(new[] { "same.txt" }, Directory.GetFiles(root).Select(Path.GetFileName));
                Assert.True(File.Exists(Path.Combine(root, "UpgradeHold", "changed.txt")));
                Assert.True(File.Exists(Path.Combine(root, "Uninst_P", "setup.xml")));

                // Acts as a newer install writing its own copy of the changed file.
                File.WriteAllText(Path.Combine(root, "changed.txt"), "installed again");
                Assert.Contains("Complete RestoreChangedFiles Success", Run("PreUpgradeUninstallPage", global, "RestoreChangedFiles"));
                // The restore puts the held copy back and moves the newer copy aside into
                // UpgradeReplaced.
                Assert.Equal("changed", File.ReadAllText(Path.Combine(root, "changed.txt")));
                Assert.Equal("installed again", File.ReadAllText(Path.Combine(root, "UpgradeReplaced", "changed.txt")));
            }
            finally
            {
                Directory.Delete(root, true);
                File.Delete(manifest);
            }
        }

        [Fact]
        public void ProductAndStartupChecksReportAndStoreTheirFindings()
        {
            // A unique product name keeps the uninstall key from matching any real entry.
            string product = "BrokerDefinitionTests" + Guid.NewGuid().ToString("N");
            string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + product;
            const string reboot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
            // globalValidUpgradeVersions is a semicolon-separated list of registry keys; the first
            // entry does not exist, so only the second can match.
            var global = new XElement("InstallGlobal", new XAttribute("globalSetupPath", SetupFolder), new XAttribute("globalAction", "Install"), new XAttribute("globalInstallProductName", product),
                new XAttribute("globalDisplayVersion", "9.1"), new XAttribute("globalValidUpgradeVersions", @"SOFTWARE\NoSuchProduct\1.0;" + uninstall));
            try
            {
                Assert.Contains("Complete CheckPlatform Success", Run("PreInstCheckPage", global, "CheckPlatform"));
                // Before any key is created, the product check fails, the reboot flag is false and
                // no upgrade source is stored, so the action stays Install.
                Assert.Contains("Complete CheckProductInstalled Fail", Run("PasswordResetPage", global, "CheckProductInstalled"));
                Assert.Equal(new[] { "SetGlobalProp Custom_RebootPending=false", "Complete CheckPendingReboot Success" }, Run("Initialization", global, "CheckPendingReboot"));
                Assert.Equal(new[] { "Complete FindUpgradeVersion Success", "SetGlobalProp globalAction=Install", "Complete SetUpgradeAction Success" },
                    Run("UpgradeRequest", global, "FindUpgradeVersion", "SetUpgradeAction"));

                // Completed=1 and a DisplayVersion equal to globalDisplayVersion (9.1) make the
                // same checks now find the product.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(uninstall))
                {
                    key.SetValue("Completed", 1, RegistryValueKind.DWord);
                    key.SetValue("DisplayVersion", "9.1");
                }
                // The key is created empty; only its presence matters.
                Registry.LocalMachine.CreateSubKey(reboot).Dispose();
                Assert.Contains("Complete CheckProductInstalled Success", Run("PasswordResetPage", global, "CheckProductInstalled"));
                Assert.Equal(new[] { "SetGlobalProp Custom_RebootPending=true", "Complete CheckPendingReboot Success" }, Run("Initialization", global, "CheckPendingReboot"));
                // The stored globalUpgradeFromRegKey is the second list entry, and the action
                // switches to Upgrade.
                Assert.Equal(new[] { "SetGlobalProp globalUpgradeFromRegKey=" + uninstall, "Complete FindUpgradeVersion Success", "SetGlobalProp globalAction=Upgrade", "Complete SetUpgradeAction Success" },
                    Run("UpgradeRequest", global, "FindUpgradeVersion", "SetUpgradeAction"));
            }
            finally
            {
                // Passing false means a key that is already gone does not throw.
                Registry.LocalMachine.DeleteSubKeyTree(uninstall, false);
                Registry.LocalMachine.DeleteSubKeyTree(reboot, false);
            }
        }

        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                // BitConverter gives "AB-CD…"; removing the dashes leaves the uppercase hex form
                // the manifest lines use.
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            }
        }

        private void Add(string call)
        {
            lock (_calls) _calls.Add(call);
        }

        void IBrokerUser.RequestComplete(RequestResult result)
        {
            // Records "Complete <Name> <Result>", reading both values from attributes of the
            // finished request element.
            Add($"Complete {result.RequestElement.Attribute("Name").Value} {result.RequestElement.Attribute("Result").Value}");
            // The user has to hand each result back itself to keep the list moving.
            _broker.ExecuteNextRequest(result);
        }

        void IBrokerUser.BrokerRequestComplete(XElement x) => _done.Set();
        /// <summary>
        /// Every prompt is answered with continue, so a request that fails, such as
        /// CheckProductInstalled, does not stop the requests after it.
        /// </summary>
        void IBrokerUser.PromptContinueNextRequestOnFail() => _broker.SetUserSetContinueNextRequestOnFail(true);

        void IBrokerUser.QueryAndWait(QueryRequest xQueryRequest, XElement xQueryInformation)
        {
            // Single throws unless the query carries exactly one attribute; the line is recorded
            // as, for example, "SetGlobalProp globalAction=Install".
            XAttribute value = xQueryRequest.xQuery.Attributes().Single();
            Add($"{xQueryRequest.xQuery.Name} {value.Name}={value.Value}");
            xQueryRequest.xResult = new XElement("QueryReturn", new XAttribute("Result", "true"));
            // Signalling the wait handle after setting xResult releases the broker thread that is
            // waiting for the answer.
            xQueryRequest.waitHandle.Set();
        }

        /// <summary>
        /// The remaining callbacks do nothing here, and RunBroker returns false.
        /// </summary>
        void IBrokerUser.BrokerRequestStart(XElement x) { }
        void IBrokerUser.BrokerProgress(XElement x) { }
        void IBrokerUser.BrokerProgress(XElement x, List<Request> requestList) { }
        void IBrokerUser.RequestStart(XElement x) { }
        void IBrokerUser.PresetRequestList(XElement xBrokerRequest) { }
        bool IBrokerUser.RunBroker() => false;
        void IBrokerUser.CancelBroker() { }
        void IBrokerUser.CancelRequest() { }
        void IBrokerUser.LocalizeXml(XContainer container) { }
    }
}
