/*
 * Runs the pre-upgrade uninstall step of a WPF setup wizard. It finds the old product's Uninst_
 * folder and loads that folder's setup.xml and InstallInfo.xml. It then swaps the application-wide
 * global property store for one describing the old install, and starts a broker request list
 * filtered by IgnoreBroker.xml. Page_Initialized drives Initialization, GetPresetRequestListParm
 * and the broker start in that order, and any failure disables Next and Back.
 * NotifyAllReqExecCompleted then puts back the property store saved before the swap and either
 * auto-advances or leaves the user to choose.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Xml.Linq;
using System.IO;

using Installer.InstallerUtil;
using InstResources;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;


namespace Installer
{
    public partial class UninstallPage : BrokerUserPageBase, IBrokerUserPage, IPageInFrame
    {
        /// <summary>
        /// Static initializers run once, on first use of the type, reading the store that exists
        /// before Initialization replaces "GlobalProp"; this field keeps pointing at that original
        /// store afterwards.
        /// </summary>
        static GlobalPropertyStore GlobalProperties = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
        readonly static string[] RegistryStrings = GlobalProperties.GlobalUpgradeFromRegKey.Split('\\');
        /// <summary>
        /// The last backslash-separated segment of the upgrade-from key, e.g. a key ending in
        /// "\8.0" gives "8.0"; a key with no backslash yields the whole string.
        /// </summary>
        readonly static string ProductVersionToUninstall = RegistryStrings[RegistryStrings.Count() - 1];

        private const string SetupFileName = "setup.xml";
        private const string InstallInfoFileName = "InstallInfo.xml";
        private const string IgnoreBrokerFileName = "IgnoreBroker.xml";
        private const string IgnoreBrokerUninstallNodeName = "IgnoreUninstallBrokersForUpgrade";
        
        XElement _xmlPageConfig;
        XElement _configXml;
        XElement _globalXml;
        /// <summary>
        /// Replaced in Initialization by a clone of the pre-swap store; Page_Initialized reads its
        /// setup path to find IgnoreBroker.xml.
        /// </summary>
        GlobalPropertyStore _savedGlobalProperty = new GlobalPropertyStore();
        /// <summary>
        /// Pre-swap store as XML, kept so NotifyAllReqExecCompleted can rebuild the original store
        /// after the brokers finish.
        /// </summary>
        XElement _savedGlobalPropertyAsXElement;
        /// <summary>
        /// Static so the integrated-auth password survives the store swap and can be written back
        /// on completion.
        /// </summary>
        static string _sqlIntegratedAuthPassword = string.Empty;

        public UninstallPage()
        {
            // Default page name; it selects the page configuration read in Page_Initialized.
            PageName = "PreUpgradeUninstallPage";

            // Only keys containing WinPM.Net (any case) get a version-specific page, and the
            // comparison is exact, so "8.0.1" keeps the default name.
            if (RegistryStrings.Any(s => s.IndexOf("WinPM.Net", StringComparison.CurrentCultureIgnoreCase) > -1))
            {
                if (string.Equals(ProductVersionToUninstall, "7.1"))
                {
                    PageName = "PreUpgradeUninstallPage71";
                }
                else if (string.Equals(ProductVersionToUninstall, "8.0"))
                {
                    PageName = "PreUpgradeUninstallPage80";
                }
            }

            InitializeComponent();

            //This is the Aux Broker UI Handler, which needs to be created before executing PageLoaded (to Create Corresponding Broker Request UI's in RequestListView.
            if (brokerUser == null)
            {
                // Page_Initialized can already have created it during InitializeComponent, which
                // is why both places check for null first.
                brokerUser = new BrokerUser(this, RequestListView, ProgressText, ResourceStrings.ResourceManager, InstResourcesCustom.ResourceStrings.ResourceManager);
            }

        }

        private void Page_Initialized(object sender, EventArgs e)
        {
            Window1 window1 = (Window1)Application.Current.MainWindow;
            // Without the main window the page does no setup at all and no brokers run.
            if (window1 == null)
                return;

            ButtonPanel btnPanel = (ButtonPanel)window1.ButtonFrame.Content;

	        _xmlPageConfig = window1.PageConfig(PageName);

	        if (brokerUser == null)
            {
                brokerUser = new BrokerUser(this, RequestListView, ProgressText, ResourceStrings.ResourceManager, InstResourcesCustom.ResourceStrings.ResourceManager);
            }

            // On success the global "GlobalProp" and "MainPath" now describe the old install being
            // removed.
            if (!Initialization())
            {
                tbAction.Text = ResourceStrings.UninstallStepFailed;
                btnPanel.NextButton.IsEnabled = false;
                btnPanel.BackButton.IsEnabled = false;
                return;
            }

            // Null means ReadPresetRequestList threw; the failure is logged and the step stops
            // with both buttons disabled.
            XElement reqPresetBrokerList = GetPresetRequestListParm();
            if (reqPresetBrokerList == null)
            {
                GlobalLog.LogError("Broker list for uninstall system step is empty.");

                tbAction.Text = ResourceStrings.UninstallStepFailed;
                btnPanel.NextButton.IsEnabled = false;
                btnPanel.BackButton.IsEnabled = false;
                return;
            }

            XmlDocument xmlConfigFile = new System.Xml.XmlDocument();

            List<string> brokersToExclude = new List<string>();
            try
            {
                // The file is read from the pre-swap setup path, not the Uninst_ folder; a missing
                // file is logged, the buttons are disabled and the exception is rethrown.
                xmlConfigFile.Load(Path.Combine(_savedGlobalProperty.GlobalSetupPath, IgnoreBrokerFileName));
                // Looked up relative to the document, so it matches only a root element of that
                // name; each child's inner text is one broker name to leave out of the preset
                // list.
                XmlNode xmlIgnoreBrokerUninstallNode = xmlConfigFile.SelectSingleNode(IgnoreBrokerUninstallNodeName);
                if (xmlIgnoreBrokerUninstallNode != null)
                {
                    foreach (XmlNode property in xmlIgnoreBrokerUninstallNode.ChildNodes)
                    {
                        brokersToExclude.Add(property.InnerText);
                    }
                }

                brokerUser.PresetRequestListWithExclusion(reqPresetBrokerList, brokersToExclude);
            }
            catch (FileNotFoundException ex)
            {
                GlobalLog.LogError(ex, "Uninstall encountered an exception loading file {0} with exception {1}", IgnoreBrokerFileName, ex.Message);
                tbAction.Text = ResourceStrings.UninstallStepFailed;
                btnPanel.NextButton.IsEnabled = false;
                btnPanel.BackButton.IsEnabled = false;
                throw;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "Uninstall encountered a problem:", IgnoreBrokerFileName, ex.Message);
                tbAction.Text = ResourceStrings.UninstallStepFailed;
                btnPanel.NextButton.IsEnabled = false;
                btnPanel.BackButton.IsEnabled = false;
                throw;
            }

            // An empty list after exclusions is treated as a failure, not as nothing to do.
            if (brokerUser.reqListObj.Count != 0)
            {

                try
                {
                    GlobalLog.LogInfo("START OF UNINSTALL");

                    // While brokers run, the list is enlarged to 360 and isChecking is set;
                    // NotifyAllReqExecCompleted clears the flag and shrinks the list back to 295.
                    if (brokerUser.RunBroker() == true)
                    {
                        isChecking = true;
                        RequestListView.Height = 360;
                    }
                }
                catch (Exception excp)
                {
                    GlobalLog.LogError(excp, "Unable to run uninstall brokers.");

                    tbAction.Text = ResourceStrings.UninstallStepFailed;
                    btnPanel.NextButton.IsEnabled = false;
                    btnPanel.BackButton.IsEnabled = false;

                    throw;
                }
            }
            else
            {
                GlobalLog.LogError("Broker list for uninstall system step is empty.");
                tbAction.Text = ResourceStrings.UninstallStepFailed;
                btnPanel.NextButton.IsEnabled = false;
                btnPanel.BackButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Returns false if either XML file cannot be loaded. Before the swap it clones the current
        /// store and saves its XElement, password and connection string, so the completion handler
        /// can restore them.
        /// </summary>
        private bool Initialization()
        {
            GlobalPropertyStore _setupProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            _savedGlobalProperty = (GlobalPropertyStore)_setupProp.Clone();
            _savedGlobalPropertyAsXElement = _setupProp.GlobalElement;

            string connStr = _setupProp.GlobalConnectionString;
            _sqlIntegratedAuthPassword = _setupProp?.GlobalSQLIntegratedAuthPassword;
            var productName = _setupProp.GlobalInstallProductName;

            // Read-only HKLM key formed from the brand root plus the version being uninstalled,
            // e.g. root\7.1.
            var regKey = $"{_setupProp.GlobalBrandRegistryRoot}\\{ProductVersionToUninstall}";

            using (var key = Registry.LocalMachine.OpenSubKey(regKey, false))
            {
                // Product name overrides apply only to versions below 9.0 that have this key;
                // otherwise the installer's own product name is used.
                if (key != null && IsLessThan90(ProductVersionToUninstall))
                {
                    // Determine Product Based on SolutionBuild, otherwise on FormalName
                    var solutionBuild = (string)key.GetValue("SolutionBuild");
                    if (!string.IsNullOrEmpty(solutionBuild))
                    {
                        // "Standard" and any unrecognised value keep the default product name;
                        // only Healthcare and DataCenter change it.
                        switch (solutionBuild)
                        {
                            case "Standard":
                                break;

                            case "Healthcare":
                                productName = "Healthcare";
                                break;

                            case "DataCenter":
                                productName = "PowerMonitoringExpertDCEd";
                                break;
                        }
                    }
                    else
                    {
                        var formalName = (string)key.GetValue("FormalName");
                        // Used only when SolutionBuild is absent or empty.
                        if (!string.IsNullOrEmpty(formalName) && formalName.Contains("Power Monitoring Expert DC Ed"))
                        {
                            productName = "PowerMonitoringExpertDCEd";
                        }
                    }
                }
            }

            // E.g. product "Healthcare" gives <program files folder>\Uninst_Healthcare; both XML
            // files are read from here.
            string  tarMainPath = System.IO.Path.Combine(_setupProp.GlobalProgramFileFolder, "Uninst_" + productName);
            // GetPresetRequestListParm later stamps this path on the global XML as
            // globalSetupPath.
            Application.Current.Properties["MainPath"] = tarMainPath;

            string xmlConfigFileName = System.IO.Path.Combine(tarMainPath, SetupFileName);
            _configXml = ReadXml(xmlConfigFileName);
            if(_configXml == null)
            {
                GlobalLog.LogError("Unable to load {0} for uninstall system.", SetupFileName);
                return false;
            }

            string xmlInstallInfo = System.IO.Path.Combine(tarMainPath, InstallInfoFileName);
            XElement xmlGlobalInstallInfo = ReadXml(xmlInstallInfo);
            if (xmlGlobalInstallInfo == null)
            {
                GlobalLog.LogError("Unable to load {0} for uninstall system.", InstallInfoFileName);
                return false;
            }

            GlobalPropertyStore globalProperty = new GlobalPropertyStore(xmlGlobalInstallInfo.Element("InstallGlobal"), true);

            _globalXml = globalProperty.GlobalElement;
            // Brokers now see the old install's properties; the connection string from the running
            // setup is carried over and the action is forced to Uninstall.
            Application.Current.Properties["GlobalProp"] = globalProperty;

            _setupProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            _setupProp.GlobalConnectionString = connStr;
            _setupProp.GlobalAction = "Uninstall";

            return true;
        }

        /// <summary>
        /// Any load or parse error is logged and turned into null, which callers check instead of
        /// catching.
        /// </summary>
        private static XElement ReadXml(string xmlConfigFileName)
        {
            try
            {
                return XElement.Load(xmlConfigFileName);
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "Uninstall encountered an exception loading file {0} with exception {1}", xmlConfigFileName, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Marks the old install's InstallGlobal element with the Uninstall action and the Uninst_
        /// folder before building the preset list. Any exception from the factory yields null.
        /// </summary>
        private XElement GetPresetRequestListParm()
        {

            if (_globalXml != null)
            {
                _globalXml.SetAttributeValue("globalAction", "Uninstall");
                _globalXml.SetAttributeValue("globalSetupPath", Application.Current.Properties["MainPath"]);
            }

            XElement reqPresetBrokerList;

            try
            {
                reqPresetBrokerList = BrokerRequestFactory.ReadPresetRequestList(_globalXml, this._xmlPageConfig);
            }
            catch
            {
                GlobalLog.Log(GlobalLog.LogLevel.Error, "Unable to Read Preset Request List.");
                return null;
            }
            return reqPresetBrokerList;
        }

        private void TryAgainAllSteps_Click(object sender, RoutedEventArgs e)
        {
            // This is Defined in the XAML but not used 
        }

        /// <summary>
        /// "7.1" and "8.0" give true, "9.0" and "10.2" give false, and a string that does not parse
        /// as a version also gives false.
        /// </summary>
        bool IsLessThan90(string productVersionToUpgrade)
        {
            var parsedProductVersionToUpgrade = Version.TryParse(productVersionToUpgrade, out var parsedVersion);
            var versionToBeat = Version.Parse("9.0");
            return (parsedProductVersionToUpgrade && parsedVersion < versionToBeat);
        }

        /// <summary>
        /// Completion callback; x is the completion element, whose local name StoppedOnFail
        /// suppresses the continue prompt on failure.
        /// </summary>
        public void NotifyAllReqExecCompleted(XElement x)
        {
            isChecking = false;
            RequestListView.Height = 295;

            // Rebuilds the store from the XML saved before the swap, so later pages see the new
            // install's settings and setup path again.
            var setupGlobal = new GlobalPropertyStore(_savedGlobalPropertyAsXElement, false);
            Application.Current.Properties["GlobalProp"] = setupGlobal;

            GlobalPropertyStore _setupProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            Application.Current.Properties["MainPath"] = _setupProp.GlobalSetupPath;

            // The saved password is written back only when it is non-empty and the restored store
            // has integrated auth enabled.
            if (!string.IsNullOrEmpty(_sqlIntegratedAuthPassword) && _setupProp.GlobalSQLIntegratedAuthEnabled)
            {
                _setupProp.GlobalSQLIntegratedAuthPassword = _sqlIntegratedAuthPassword;
            }

            // All result panels start hidden; at most one is shown below, depending on passedMode.
            CheckWarningStack.Visibility = Visibility.Hidden;
            CheckFailStack.Visibility = Visibility.Hidden;
            CheckCancelStack.Visibility = Visibility.Hidden;
            tbAction.Visibility = Visibility.Hidden;

            Window1 window1 = (Window1)Application.Current.MainWindow;
            if (window1 != null)
            {
                ButtonPanel btnPanel = (ButtonPanel)window1.ButtonFrame.Content;
                // Back stays disabled in every outcome, matching CanExecuteBackPage.
                btnPanel.BackButton.IsEnabled = false;

                GlobalLog.LogInfo("END OF UNINSTALL");

                // Success or NotSet moves on automatically without enabling Next.
                if (passedMode == PassedMode.Success || passedMode == PassedMode.NotSet)
                {
                    window1.AdminModeAutoContinueToNextPage();
                    return;
                }
                else if (passedMode == PassedMode.Warning)
                {
                    // Warning shows its panel and falls through to enable Next for the user.
                    CheckWarningStack.Visibility = Visibility.Visible;
                }
                else if (passedMode == PassedMode.Fail)
                {
                    CheckFailStack.Visibility = Visibility.Visible;
                    // The Yes/No prompt appears only if continuing after failures is allowed and
                    // the completion element is not named StoppedOnFail; answering No leaves Next enabled
                    // for a manual choice.
                    if (!(brokerUser.UserContinueNextRequestOnFail == false) && x.Name.LocalName != "StoppedOnFail")
                        if (Application.Current?.MainWindow != null)
                            if (MessageBox.Show(Application.Current?.MainWindow,
                                    ResourceStrings.Prepareforupgradecompletedwithunsucc,
                                    ResourceStrings.Prepareforupgradeunsuccessfulsteps, MessageBoxButton.YesNo) ==
                                MessageBoxResult.Yes)
                            {
                                window1.AdminModeAutoContinueToNextPage();
                                return;
                            }
                }
                else if(passedMode == PassedMode.UserCancelled)
                {
                    // A cancelled run returns before Next is enabled, so the wizard cannot move
                    // forward from here.
                    CheckCancelStack.Visibility = Visibility.Visible;
                    return;
                }

                btnPanel.NextButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returning to earlier pages is never allowed once this step is reached.
        /// </summary>
        public bool ExecuteBackPage()
        {
            return false;
        }

        /// <summary>
        /// Moves to a fresh pre-installation check page; returns false when the page is not hosted
        /// by a navigation service.
        /// </summary>
        public bool ExecuteNextPage()
        {
            System.Windows.Navigation.NavigationService ns = System.Windows.Navigation.NavigationService.GetNavigationService(this);
            PreInstCheckPage infoPage = new PreInstCheckPage();
            
            if (ns != null)
                return ns.Navigate(infoPage);
            else
                return false;
         }

        public bool CanExecuteBackPage()
        {
            return false;
        }

        public bool CanExecuteNextPage()
        {
            return true;
        }

        public bool CanCancel()
        {
            return true;
        }

        /// <summary>
        /// FindResource throws when the key is missing; that is swallowed and null returned.
        /// </summary>
        public object GetResource(object resourceObject)
        {
            object resourceValue = null;

            try
            {
                resourceValue = this.FindResource(resourceObject);
            }
            catch { }
            return resourceValue;

        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Window1 window1 = (Window1)Application.Current.MainWindow;

        }


        /// <summary>
        /// Selecting a failed or warning request shows its ReturnAttach content in the help pane;
        /// any other status clears and hides the pane.
        /// </summary>
        private void RequestListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {

            if (RequestListView.SelectedItem == null)
                return;
                
            RequestUI reqSelected = (RequestUI)RequestListView.SelectedItem;

            Window1 window1 = (Window1)Application.Current.MainWindow;
            if (window1 == null)
                return;

            if (reqSelected.Status == RequestStatus.Failed || reqSelected.Status == RequestStatus.Warning)
            {
                window1.SetHelpPage(reqSelected.ReturnAttach);
                window1.HelpWindowVisibility = true;
            }
            else
            {
                window1.SetHelpPage(); // Reset to show nothing
                window1.HelpWindowVisibility = false;
            }

        }
    }

}   // namespace
