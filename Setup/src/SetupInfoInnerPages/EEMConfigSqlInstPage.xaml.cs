/*
 * Lets the user pick an existing SQL Server instance or install a local SQL Express one, takes the
 * login details and checks them before the wizard moves on. The constructor loads the page's XML
 * config and the shared GlobalPropertyStore, resets the connection strings and builds the
 * ApplicationModules one. On load, LoadSqlInstances fills the server list, either from the stored
 * server or from a broker search run in an AutoProgressDlg. TogglePanelsVisiblility then picks
 * which panels and radio buttons show. CanExecuteNextPage runs a chain of checks in which each
 * step runs only if the one before succeeded, and it clears the connection strings if any step
 * fails. The _databases list links these steps: it is filled by loading or by an Express install
 * and read when choosing panels.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Installer.InstallerUtil;
using Installer.InstallTools;
using System.Xml.Linq;
using InstResources;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace Installer.SetupInfoInnerPages
{
    public partial class EEMConfigSqlInstPage : Page, IPageInFrame
    {
        /// <summary>
        /// Key passed to Window1.PageConfig to fetch this page's XML config element.
        /// </summary>
        private const string PAGE_NAME = "EEMConfigSqlInstPage";
        private readonly XElement _xmlPageConfig;
        private readonly GlobalPropertyStore _globalProperties;
        /// <summary>
        /// Stays false unless VariableStore holds a value that parses as a bool; when true the page
        /// behaves as for a non-install action and the Back button is disabled.
        /// </summary>
        private bool _isReconfiguring = false;
        /// <summary>
        /// Server names known to the page: starts empty and is replaced by LoadSqlInstances or
        /// CheckInstallExpress; TogglePanelsVisiblility searches it for the default Express name.
        /// </summary>
        private IEnumerable<string> _databases;

        public EEMConfigSqlInstPage()
        {
            InitializeComponent();

            _globalProperties = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            DataContext = _globalProperties;

            var window = (Window1)Application.Current.MainWindow;
            _xmlPageConfig = window.PageConfig(PAGE_NAME);
            SetTitleAndMessageTextFromXml();
            IEnumerable<CommonFuncs.ComboListItem> authenticationModes = CommonFuncs.GetAuthTypeComboObject(_xmlPageConfig);
            DatabaseLoginPrompt.BindAuthenticationModes(authenticationModes);

            // CanExecuteNextPage calls the same reset whenever validation fails, so the page
            // begins and ends a failed attempt in the same state.
            _globalProperties.ResetConnectionStrings();
            _databases = new List<string>();
            // Catalog and user are fixed; server and password come from the store, with null
            // replaced by an empty string so the builder always gets a string.
            _globalProperties.GlobalAppModsConnectionString =
                new SqlConnectionStringBuilder
                {
                    DataSource = _globalProperties.GlobalSystemDatabaseServer ?? string.Empty, InitialCatalog = "ApplicationModules",
                    UserID = "AMUser", Password = _globalProperties.GlobalAppModsUserPassword ?? string.Empty, MultipleActiveResultSets = true
                }.ConnectionString;
            // Hidden until TogglePanelsVisiblility decides whether the install-or-use-existing
            // choice applies.
            InstallTypeRadioButtonPanel.Visibility = Visibility.Collapsed;
            Boolean.TryParse(global::Installer.InstallTools.VariableStore.Instance["IsReconfiguring"], out _isReconfiguring);

            // The server field starts read-only; only the fresh-install branch of
            // TogglePanelsVisiblility enables it.
            DatabaseLoginPrompt.EnableServer(false);

            if ( _isReconfiguring )
            {
                ((ButtonPanel)window.ButtonFrame.Content).BackButton.IsEnabled = false;
            }
            
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            // Order matters: the panel choice reads HasServers and _databases, so the server list
            // must be loaded first.
            LoadSqlInstances();
            DatabaseLoginPrompt.SetAuthenticationMode(_globalProperties.GlobalSqlLogOnMode);
            TogglePanelsVisiblility();
        }

        private void SetTitleAndMessageTextFromXml()
        {
            // Both elements must exist and be non-blank, or the texts from the XAML stay; their
            // values are resource keys looked up in the current UI culture.
            if (_xmlPageConfig.Element("DialogTitleText") != null &&
                _xmlPageConfig.Element("DialogMessageText") != null &&
                !string.IsNullOrWhiteSpace(_xmlPageConfig.Element("DialogTitleText").Value) &&
                !string.IsNullOrWhiteSpace(_xmlPageConfig.Element("DialogMessageText").Value))
            {
                tbTitle.Text = InstResources.ResourceStrings.ResourceManager.GetString(_xmlPageConfig.Element("DialogTitleText").Value,
                    CultureInfo.CurrentUICulture);
                tbMessage.Text = InstResources.ResourceStrings.ResourceManager.GetString(_xmlPageConfig.Element("DialogMessageText").Value,
                    CultureInfo.CurrentUICulture);
            }
        }

        private void TogglePanelsVisiblility()
        {
            // Any action other than Install, compared ignoring case, or a reconfigure only asks
            // for credentials against the stored server, which cannot be changed.
            if (_globalProperties.GlobalAction.Equals("Install",
                StringComparison.InvariantCultureIgnoreCase) == false || _isReconfiguring)
            {
                tbMessage.Text =
                    ResourceStrings.ResourceManager.GetString("ProvideAuthenticationForTheDBServer", CultureInfo.CurrentUICulture);
                DatabaseLoginPrompt.EnableServer(false);
                DisplaySelectFromLocalServers();
            }
            else
            {
                DatabaseLoginPrompt.EnableServer(true);

                // Fresh install: non-primary setups, or primary ones where Express may not be
                // installed, just choose a server. With no servers found on 64-bit, "install new
                // Express" is preselected. Otherwise "use existing" is checked.
                if (!IsPrimarySetupType())
                {
                    DisplaySelectFromLocalServers();
                }
                else if (!DisplayInstallExpress())
                {
                    DisplaySelectFromLocalServers();
                }
                else if (!DatabaseLoginPrompt.HasServers() && GlobalPropertyStore.GlobalIs64Bit)
                {
                    rbInstallNewSQLExpressInstance.IsChecked = true;
                    DisplayFullInstallOptions();
                }
                else
                {
                    rbUseExistingSQL.IsChecked = true;
                    // Example: on machine HOST1 with no ExpressInstanceName element, the default
                    // is "HOST1\ION"; if the list holds "host1\ion" (case is ignored), the install
                    // option is hidden.
                    if (_databases.Where(database => IsDefaultLocalExpressServerName(database)).Count() > 0)
                    {
                        DisplaySelectFromLocalServers();
                    }
                    else
                    {
                        DisplayFullInstallOptions();
                    }
                }
            }
        }

        private bool IsPrimarySetupType()
        {
            if (_globalProperties.IsCurrentSetupType("Primary|PrimaryOnly"))
            {
                return true;
            }
            return false;
        }

        private bool DisplayInstallExpress()
        {
            XElement installXe = _xmlPageConfig.Element("InstallExpressOption");
            if (installXe != null)
            {
                // Matches "true" in any case, because bool.ToString gives "True" and both sides
                // are lower-cased; surrounding spaces are not trimmed, and 32-bit machines always
                // get false.
                if (installXe.Value.ToLowerInvariant() == true.ToString().ToLowerInvariant())
                {
                    if (GlobalPropertyStore.GlobalIs64Bit)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Shows the server grid and, on 64-bit only, the radio buttons for choosing between a new
        /// Express instance and an existing server.
        /// </summary>
        private void DisplayFullInstallOptions()
        {
            InstallSqlExpressTextBlock.Visibility = Visibility.Collapsed;
            ConfigureExistingSqlServerGrid.Visibility = Visibility.Visible;

            if (GlobalPropertyStore.GlobalIs64Bit)
            {
                InstallTypeRadioButtonPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Same grid, but the install-type choice is hidden.
        /// </summary>
        private void DisplaySelectFromLocalServers()
        {
            InstallSqlExpressTextBlock.Visibility = Visibility.Collapsed;
            ConfigureExistingSqlServerGrid.Visibility = Visibility.Visible;
            InstallTypeRadioButtonPanel.Visibility = Visibility.Collapsed;
        }

        private void LoadSqlInstances()
        {
            // An already filled prompt means the list was loaded before, so the broker search is
            // not repeated when the page loads again.
            if (DatabaseLoginPrompt.HasServers())
            {
                return;
            }

            // Unlike TogglePanelsVisiblility, this comparison is case-sensitive; no search runs
            // here, only the stored server is bound, and with none stored the list stays empty.
            if (_globalProperties.GlobalAction.Equals("Install") == false || _isReconfiguring)
            {
                string selectedServer = _globalProperties.GlobalSystemDatabaseServer;
                if (string.IsNullOrWhiteSpace(selectedServer) == false)
                {
                    _databases = new List<string> {selectedServer};
                    DatabaseLoginPrompt.BindServerList(_databases, selectedServer);
                }
                return;
            }

            if (Application.Current.MainWindow.IsActive == false)
            {
                return;
            }

            // The config must hold GetSqlInstanceList with a BrokerRequest child, because the
            // second Element call runs on the result of the first.
            var requestElement = _xmlPageConfig.Element("GetSqlInstanceList").Element("BrokerRequest");
            var loadInstancesProgressDialog = new AutoProgressDlg(requestElement);
            if (loadInstancesProgressDialog.IsRequestAvailable() == false)
            {
                GlobalLog.Log(this,
                    GlobalLog.LogLevel.Error,
                    $"Broker request not defined", requestElement);
                MessageBox.Show(ResourceStrings.BrokerRequestIsNotDefined);
                return;
            }

            loadInstancesProgressDialog.Info.Text = LocalizationString.GetGeneralString("GetSQLServerList");
            // The error code is checked before the dialog is shown; a non-NoError code leaves the
            // list empty with no message.
            if (loadInstancesProgressDialog.DialogErrorCode != AutoProgressDlg.ErrorCode.NoError)
            {
                return;
            }

            loadInstancesProgressDialog.Owner = Application.Current.MainWindow;
            // Dims the main window while the modal dialog runs; both outcomes restore full
            // opacity.
            Application.Current.MainWindow.Opacity = 0.7;
            if (loadInstancesProgressDialog.ShowDialog() != true)
            {
                Application.Current.MainWindow.Opacity = 1;
                GlobalLog.Log(
                    GlobalLog.LogLevel.Info,
                    "EEMConfigSqlInstPage launch AutoProgressDlg to search for available DB returns false. Errorcode is {0}",
                    loadInstancesProgressDialog.DialogErrorCode);
                return;
            }
            Application.Current.MainWindow.Opacity = 1;

            if (loadInstancesProgressDialog.RequestResult == null)
            {
                return;   
            }

            // The result is a deferred LINQ query, so the split and machine filter run again each
            // time _databases is enumerated.
            _databases = GetAvailableDatabases(loadInstancesProgressDialog.RequestResult);

            if (_databases == null || _databases.Count() <= 0)
            {
                return;
            }

           string serverToSelect = GetSelectedServer(_databases);

            DatabaseLoginPrompt.BindServerList(_databases, serverToSelect);
        }

        private string GetSelectedServer(IEnumerable<string> databases)
        {
            // Preference order: an exact, case-sensitive match of the stored server, then the
            // default Express name ignoring case; if neither matches, FirstOrDefault leaves null.
            string selectedServer = string.Empty;

            if (string.IsNullOrEmpty(_globalProperties.GlobalSystemDatabaseServer) == false)
            {
                selectedServer = databases.Where(database => database == _globalProperties.GlobalSystemDatabaseServer).FirstOrDefault();
            }

            if (string.IsNullOrEmpty(selectedServer))
            {
                selectedServer = databases.Where(database => IsDefaultLocalExpressServerName(database)).FirstOrDefault();
            }

            return selectedServer;
        }

        private IEnumerable<string> GetAvailableDatabases(RequestResult requestResult)
        {
            if (requestResult == null)
            {
                throw new ArgumentNullException(nameof(requestResult));
            }

            // ReturnData is a pipe-separated list and empty entries are dropped; for example
            // "HOST1\ION|HOST2|" yields "HOST1\ION" and "HOST2".
            var databases = requestResult.ReturnData.Value.Split('|').Where(database => string.IsNullOrEmpty(database) == false);

            // Primary setups may only use instances on this machine. The test compares the part
            // before the instance name with the machine name, ignoring case.
            if (IsPrimarySetupType())
            {
                // On machine HOST1: "host1\SQL" is kept, "HOST1" with no backslash is kept because
                // Split returns the whole name, and "HOST2\ION" is dropped.
                databases = databases.Where(
                    database => string.Equals(database.Split('\\')[0], Environment.MachineName, StringComparison.OrdinalIgnoreCase));
            }

            return databases;
        }

        /// <summary>
        /// Returns true without a query if GetSqlEdition is absent from the config. On success it
        /// stores the returned edition, if any; on Fail, BrokerBusy or Timeout it shows a message
        /// and returns false, and any other failure code returns false silently.
        /// </summary>
        private bool GetSQLEdition()
        {
            if (_xmlPageConfig.Element("GetSqlEdition") == null)
            {
                return true;
            }

            var element = _xmlPageConfig.Element("GetSqlEdition").Element("BrokerRequest");
            // Writes the current connection string into the shared config element in place, so
            // CanExecuteNextPage must set GlobalConnectionString before calling this.
            element.Attribute("ConnectionString").Value = _globalProperties.GlobalConnectionString;
            var getEditionProgressDialog = new AutoProgressDlg(element);
            getEditionProgressDialog.Owner = Application.Current.MainWindow;
            Application.Current.MainWindow.Opacity = 0.7;
            bool retVal = false;
            if (getEditionProgressDialog.ShowDialog() == true)
            {
                retVal = true;
            }
            Application.Current.MainWindow.Opacity = 1;

            if (retVal)
            {
                if (getEditionProgressDialog.RequestResult?.ReturnData != null)
                {
                    _globalProperties.GlobalSQLEdition = getEditionProgressDialog.RequestResult.ReturnData.Value;
                }
                return true;
            }
            else
            {
                if (getEditionProgressDialog.DialogErrorCode == AutoProgressDlg.ErrorCode.Fail)
                {
                    MessageBox.Show(LocalizationString.GetGeneralString("errordeterminingedition"));
                }
                else if (getEditionProgressDialog.DialogErrorCode == AutoProgressDlg.ErrorCode.BrokerBusy)
                {
                    MessageBox.Show(LocalizationString.GetGeneralString("BrokerBusyTryagain"));
                }
                else if (getEditionProgressDialog.DialogErrorCode == AutoProgressDlg.ErrorCode.Timeout)
                {
                    MessageBox.Show(LocalizationString.GetGeneralString("DbServerNoResponse"));
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when Express is not being installed, or when the config has no install
        /// element for this architecture. Otherwise it runs the install and, on success, makes
        /// machine\instance the only server offered; any failure returns false, with a message for
        /// Fail, BrokerBusy or Timeout.
        /// </summary>
        private bool CheckInstallExpress()
        {
            if (IsInstallExpress() == false)
            {
                return true;
            }

            string installXmlElementName = "InstallSQLExpress_x86";
            // The element name follows the machine's bitness, so x86 and x64 installs use separate
            // config entries.
            if (GlobalPropertyStore.GlobalIs64Bit)
            {
                installXmlElementName = "InstallSQLExpress_x64";
            }

            if (_xmlPageConfig.Element(installXmlElementName) == null)
            {
                return true;
            }

             XElement element = _xmlPageConfig.Element(installXmlElementName).Element("BrokerRequest");
            // The source path comes from the application-wide "MainPath" property; each of the
            // three attributes must already exist on the BrokerRequest element.
            element.Attribute("globalSRCDIR").Value = (string)Application.Current.Properties["MainPath"];
            element.Attribute("InstanceName").Value = GetExpressInstanceName();
            // A new random GUID each time; the page keeps no copy of it.
            element.Attribute("SQLExpressSAPassword").Value = Guid.NewGuid().ToString();

            var getExpressSqlInstanceProgressDialog = new AutoProgressDlg(element);
            getExpressSqlInstanceProgressDialog.Owner = Application.Current.MainWindow;
            getExpressSqlInstanceProgressDialog.Info.Text = ResourceStrings.InstallSQLExpress;
            Application.Current.MainWindow.Opacity = 0.7;
            bool retVal = false;
            if (getExpressSqlInstanceProgressDialog.ShowDialog() == true)
            {
                retVal = true;
            }
            Application.Current.MainWindow.Opacity = 1;

            if (retVal)
            {
                var defaultServerName = GetDefaultLocalExpressServerName();
                if (string.IsNullOrWhiteSpace(defaultServerName) == false)
                {
                    _databases = new List<string> {defaultServerName};
                    DatabaseLoginPrompt.BindServerList(_databases, defaultServerName);

                    return true;
                }
            }

            if (getExpressSqlInstanceProgressDialog.DialogErrorCode == AutoProgressDlg.ErrorCode.Fail)
            {
                MessageBox.Show(LocalizationString.GetGeneralString("ErrorInstallingExpress"));
            }
            else if (getExpressSqlInstanceProgressDialog.DialogErrorCode == AutoProgressDlg.ErrorCode.BrokerBusy)
            {
                MessageBox.Show(LocalizationString.GetGeneralString("BrokerBusyTryagain"));
            }
            else if (getExpressSqlInstanceProgressDialog.DialogErrorCode == AutoProgressDlg.ErrorCode.Timeout)
            {
                MessageBox.Show(LocalizationString.GetGeneralString("DbServerNoResponse"));
            }

            return false;
        }

        private string GetExpressInstanceName()
        {
            // Falls back to "ION" only when the element is missing; an empty element gives an
            // empty instance name.
            string instanceName = "ION";
            XElement element = _xmlPageConfig.Element("ExpressInstanceName");
            if (element != null)
            {
                instanceName = element.Value;
            }
            return instanceName;
        }

        public object GetResource(object resourceObject)
        {
            object obj = null;
            try
            {
                // FindResource throws when the key is not found, so a missing resource makes this
                // method return null.
                obj = FindResource(resourceObject);
            }
            catch
            {
                // ignored
            }
            return obj;
        }

        public bool CanExecuteBackPage()
        {
            return true;
        }

        public bool CanExecuteNextPage()
        {
            // Each check below runs only if every earlier one passed; the first false result ends
            // the chain.
            bool retVal = CheckInstallExpress();
            if (retVal)
            {
                retVal = DatabaseLoginPrompt.IsValid();
                // These copies into the store happen even when IsValid returns false, as long as
                // the Express step passed.
                _globalProperties.GlobalSystemDatabasePassword = DatabaseLoginPrompt.Password;
                _globalProperties.GlobalSystemDatabaseServer = DatabaseLoginPrompt.Server;
                _globalProperties.GlobalSystemDatabaseLogOn = DatabaseLoginPrompt.Username;
                _globalProperties.GlobalSqlLogOnMode = DatabaseLoginPrompt.AuthenticationMode;
            }

            if (retVal)
            {
                // The config must contain VerifyEEMDbPassword with a BrokerRequest child.
                retVal = DatabaseLoginPrompt.VerifyDbConnection(_xmlPageConfig.Element("VerifyEEMDbPassword").Element("BrokerRequest"));
            }

            if (retVal)
            {
                XElement element = _xmlPageConfig.Element("RequireMixedAuth");
                if (element != null)
                {
                    // The mixed-auth check runs only when RequireMixedAuth reads "true" in any
                    // case.
                    if (element.Value.ToUpperInvariant() == true.ToString().ToUpperInvariant())
                    {
                        retVal = DatabaseLoginPrompt.VerifySQLAuthMode(_xmlPageConfig.Element("ValidateSQLAuthenticationMode").Element("BrokerRequest"));
                    }
                }
            }

            // Exact, case-sensitive match; when an account password change or integrated auth is
            // involved, the login must pass LocalLoginIsSA or the page refuses to continue.
            if (retVal && _globalProperties.GlobalAction == "PasswordReset")
            {
                if (_globalProperties.GlobalChangeDatabaseAccountPassword ||
                    _globalProperties.GlobalSQLIntegratedAuthEnabled)
                {
                    ConfigureSQL configureSQL = new ConfigureSQL();
                    configureSQL.SetConnectionString(DatabaseLoginPrompt.GenerateConnectionString());
                    if (!configureSQL.LocalLoginIsSA(DatabaseLoginPrompt.Username))
                    {
                        MessageBox.Show(ResourceStrings.NeedSASQLAccountPermissions,
                        LocalizationString.GetGeneralString("SqlAuthentication"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        retVal = false;
                    }
                }
            }

            if (retVal)
            {
                // Set before GetSQLEdition because that method copies GlobalConnectionString into
                // its broker request.
                _globalProperties.GlobalConnectionString = DatabaseLoginPrompt.GenerateConnectionString();
                retVal = GetSQLEdition();
            }

            if (retVal == false)
            {
                // Clears the connection strings on any failure, including the one just set above.
                _globalProperties.ResetConnectionStrings();
            }

            return retVal;
        }

        public bool CanCancel()
        {
            return true;
        }

        private void rbInstallNewSQLExpressInstance_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so the indeterminate state leaves the grid unchanged;
            // choosing "install new" disables the server grid.
            if (rbInstallNewSQLExpressInstance.IsChecked != null)
            {
                ToggleExistingSQLInstanceSelection(!rbInstallNewSQLExpressInstance.IsChecked.Value);
            }
        }

        private void rbUseExistingSQL_Click(object sender, RoutedEventArgs e)
        {
            if (rbUseExistingSQL.IsChecked != null)
            {
                ToggleExistingSQLInstanceSelection(rbUseExistingSQL.IsChecked.Value);
            }
        }

        private void ToggleExistingSQLInstanceSelection(bool isEnabled)
        {
            // Does nothing if the grid field is null.
            if (ConfigureExistingSqlServerGrid != null)
            {
                ConfigureExistingSqlServerGrid.IsEnabled = isEnabled;
            }
        }

        private bool IsInstallExpress()
        {
            // Unchecked and indeterminate both count as not installing Express.
            if (rbInstallNewSQLExpressInstance.IsChecked != null)
            {
                return rbInstallNewSQLExpressInstance.IsChecked.Value;
            }

            return false;
        }

        private string GetDefaultLocalExpressServerName()
        {
            // Example: machine HOST1 with no ExpressInstanceName element gives "HOST1\ION".
            return $@"{Environment.MachineName}\{GetExpressInstanceName()}";
        }

        private bool IsDefaultLocalExpressServerName(string serverName)
        {
            return serverName.Equals(GetDefaultLocalExpressServerName(), StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
