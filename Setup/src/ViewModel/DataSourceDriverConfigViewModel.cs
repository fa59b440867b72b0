/*
 * Backs a page where the user enters a database server, a data and a network database name, and
 * either Windows or SQL login, then tests the connections and keeps a list of saved server
 * entries. Editing any connection field sets IsDirty, which sets IsVerifyNeeded and so clears
 * IsSaveAllowed. A passed VerifyCmd clears IsVerifyNeeded, which lets SaveCmd append the entry.
 * The password lives in the owner page's Password control, not here, so Owner must be set before
 * the commands or the verification run. The list is exchanged with GlobalPropertyStore as
 * pipe-separated strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using GalaSoft.MvvmLight.Command;
using Installer.Model;
using Installer.InstallerUtil;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Installer.ViewModel
{
    public class DataSourceDriverConfigViewModel : GalaSoft.MvvmLight.ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Initial values, so the form starts filled in rather than empty, which also means
        /// VerifyInformationSaved does not take its early all-empty exit on a fresh form.
        /// </summary>
        private string _enterpriseDatabaseServer = @"localhost\ION";
        private string _enterpriseDataDatabaseName = @"ION_Data";
        private string _enterpriseNetworkDatabaseName = @"ION_Network";

        /// <summary>
        /// Is the form dirty and not verified?
        /// </summary>
        private bool _IsDirty;
        /// <summary>
        /// The IsVerifyNeeded setter keeps this flag the opposite of _IsSaveAllowed.
        /// </summary>
        private bool _IsVerifyNeeded;
        private bool _EnableTestConnectionButton;
        private bool _IsSaveAllowed;
        /// <summary>
        /// Shown after a passed verification and cleared again on failure.
        /// </summary>
        private string _PassText = string.Empty;
        /// <summary>
        /// Index 0 selects SQL login and any other index selects Windows authentication, as mapped
        /// in SelectedIndex.
        /// </summary>
        private int _SelectedIndex = 0;
        private bool _logOnGridEnabled;
        private string _logOnId;

        private ObservableCollection<EnterpriseServerInfo> _IONServerList;
        private bool _SuccessfulConnections;
        private RelayCommand _VerifyCmd;
        private RelayCommand _NewCmd;
        private RelayCommand _SaveCmd;
        private RelayCommand<EnterpriseServerInfo> _RemoveCmd;
        private EnterpriseServerInfo _currentSelectedEnterpriseServerInfo;
        private bool _UseWindowsAuth;

#region get/set

        public DataSourceDriverConfigPage Owner { get; set; }

        /// <summary>
        /// Has no equality check, so every assignment pushes its value into IsVerifyNeeded. Setting
        /// IsDirty to false after loading an entry therefore also marks verification as not needed.
        /// </summary>
        public bool IsDirty
        {
            get => _IsDirty;
            set
            {
                _IsDirty = value;
                IsVerifyNeeded = _IsDirty;
                RaisePropertyChanged("IsDirty");
            }
        }

        public bool IsVerifyNeeded
        {
            get => _IsVerifyNeeded;
            set
            {
                if (_IsVerifyNeeded == value)
                {
                    return;
                }
                _IsVerifyNeeded = value;
                // Dirty means verification is needed, which disables saving. A passed verification
                // re-enables it.
                IsSaveAllowed = !_IsVerifyNeeded;
                RaisePropertyChanged("IsVerifyNeeded");
            }
        }

        public bool EnableTestConnectionButton
        {
            get => _EnableTestConnectionButton;
            set
            {
                if (_EnableTestConnectionButton == value)
                {
                    return;
                }
                // The stored flag is computed from the fields rather than taken from the incoming
                // value: it requires all three names to be non-empty and either Windows
                // authentication or a non-empty password in the owner page's control.
                _EnableTestConnectionButton = (!string.IsNullOrEmpty(EnterpriseDataDatabaseName) &&
                                               !string.IsNullOrEmpty(EnterpriseNetworkDatabaseName) &&
                                               !string.IsNullOrEmpty(EnterpriseDatabaseServer) &&
                                               (UseWindowsAuth || !string.IsNullOrEmpty(Owner.Password.Password))) ? true : false;
            
                RaisePropertyChanged("EnableTestConnectionButton");
            }
        }

        public bool IsSaveAllowed
        {
            get => _IsSaveAllowed;
            set
            {
                if (_IsSaveAllowed == value)
                {
                    return;
                }
                _IsSaveAllowed = value;
                RaisePropertyChanged("IsSaveAllowed");
            }
        }

        public string EnterpriseDatabaseServer
        {
            get => _enterpriseDatabaseServer;
            set
            {
                if (_enterpriseDatabaseServer == value)
                {
                    return;
                }
                _enterpriseDatabaseServer = value;
                IsDirty = true;
                RaisePropertyChanged("EnterpriseDatabaseServer");
            }
        }

        public string EnterpriseDataDatabaseName
        {
            get => _enterpriseDataDatabaseName;
            set
            {
                if (_enterpriseDataDatabaseName == value)
                {
                    return;
                }
                _enterpriseDataDatabaseName = value;
                IsDirty = true;
                RaisePropertyChanged("EnterpriseDataDatabaseName");
            }
        }

        public string EnterpriseNetworkDatabaseName
        {
            get => _enterpriseNetworkDatabaseName;
            set
            {
                if (_enterpriseNetworkDatabaseName == value)
                {
                    return;
                }
                _enterpriseNetworkDatabaseName = value;
                IsDirty = true;
                RaisePropertyChanged("EnterpriseNetworkDatabaseName");
            }
        }
        public bool UseWindowsAuth
        {
            get => _UseWindowsAuth;
            set
            {
                if (_UseWindowsAuth == value) return;
                _UseWindowsAuth = value;
                IsDirty = true;
                RaisePropertyChanged("UseWindowsAuth");
                // The user name and password grid is usable only for SQL logins; Windows
                // authentication needs no credentials. The selector's index follows the choice.
                LogOnGridEnabled = !_UseWindowsAuth;
                // UseWindowsAuth and SelectedIndex set each other, and their equality checks end
                // the cycle. Setting true sets SelectedIndex to 1, whose setter assigns true again
                // and returns at once.
                SelectedIndex = _UseWindowsAuth ? 1 : 0;
            }
        }
        public int SelectedIndex
        {
            get => _SelectedIndex;
            set
            {
                if (_SelectedIndex == value)return;
                _SelectedIndex = value;
                // Example: going from 0 to 2 turns Windows authentication on, which sets
                // SelectedIndex back to 1, so the index settles at 1.
                UseWindowsAuth = _SelectedIndex == 0 ? false : true;
                RaisePropertyChanged("SelectedIndex");
            }
        }

        public bool LogOnGridEnabled
        {
            get => _logOnGridEnabled;
            set
            {
                if (_logOnGridEnabled == value)
                {
                    return;
                }
                _logOnGridEnabled = value;
                RaisePropertyChanged("LogOnGridEnabled");
            }
        }

        /// <summary>
        /// Computed from the list with no notification of its own, so the code that changes the
        /// list raises DBInfoListVisibility explicitly.
        /// </summary>
        public Visibility DBInfoListVisibility => (EnterpriseServerList.Count == 0 ? Visibility.Collapsed : Visibility.Visible);

        public string LogOnId
        {
            get => _logOnId;
            set
            {
                if (_logOnId == value)
                {
                    return;
                }
                _logOnId = value;
                RaisePropertyChanged("LogOnId");
                IsDirty = true;
            }
        }
        #endregion

        /// <summary>
        /// The command is created once on first read, with no can-execute check, so whether it is
        /// enabled is left to the bound flags.
        /// </summary>
        public RelayCommand VerifyCmd
        {
            get
            {
                if (_VerifyCmd == null)
                {
                    _VerifyCmd = new RelayCommand(() =>
                        {  
                            // Assumes the application properties already hold a
                            // GlobalPropertyStore under "GlobalProp"; the cast fails otherwise.
                            GlobalPropertyStore GlobalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

                            // The && short-circuits, so the network database is checked only after
                            // the data database passes. A failure therefore shows at most one
                            // message, and each check opens its own modal dialog.
                            if (VerifyDataDatabasePassword() && VerifyNetworkDatabasePassword())
                            {
                                GlobalProp.GlobalIsDsdConfigured = true;
                                SuccessfulConnections = true;
                                PassText = "Passed";                                
                                IsVerifyNeeded = false;
                            }
                            else
                            {
                                // A failure records the server as not configured and demands
                                // verification again, which keeps saving disabled.
                                GlobalProp.GlobalIsDsdConfigured = false;
                                PassText = string.Empty;
                                SuccessfulConnections = false;
                                IsVerifyNeeded = true;
                            }
                        });
                }
                return _VerifyCmd;

            }
        }

        public string PassText { get => _PassText; set { if (_PassText == value) return; _PassText = value; RaisePropertyChanged("PassText"); } }

        public bool SuccessfulConnections
        {
            get => _SuccessfulConnections;
            set
            {
                if (_SuccessfulConnections == value) {return;}
                _SuccessfulConnections = value;
                RaisePropertyChanged("SuccessfulConnections");
            }
        }

        public RelayCommand NewCmd
        {
            get
            {
                if (_NewCmd == null)
                {
                    _NewCmd = new RelayCommand(() =>
                    {
                        // Each cleared field sets IsDirty. Setting UseWindowsAuth to true also
                        // sets the selector index to 1 and disables the log-on grid. The password
                        // is cleared directly on the page control.
                        EnterpriseDataDatabaseName = string.Empty;
                        EnterpriseNetworkDatabaseName = string.Empty;
                        EnterpriseDatabaseServer = string.Empty;
                        UseWindowsAuth = true;
                        LogOnId = string.Empty;
                        Owner.Password.Password = string.Empty;
                    });
                }
                return _NewCmd;

            }
        }

        public EnterpriseServerInfo CurrentSelectedEnterpriseServerInfo
        {
            get => _currentSelectedEnterpriseServerInfo;
            set
            {
                // A null value keeps the entry already held and reloads its fields into the form
                // instead of clearing the selection.
                if (value != null)
                {
                    if (_currentSelectedEnterpriseServerInfo == value)
                    {
                        return;
                    }
                    _currentSelectedEnterpriseServerInfo = value;
                }
                EnterpriseDataDatabaseName = _currentSelectedEnterpriseServerInfo.EnterpriseDataDatabaseName;
                EnterpriseNetworkDatabaseName = _currentSelectedEnterpriseServerInfo.EnterpriseNetworkDatabaseName;
                EnterpriseDatabaseServer = _currentSelectedEnterpriseServerInfo.EnterpriseServerName;
                UseWindowsAuth = _currentSelectedEnterpriseServerInfo.IsUsingWindowAuth;
                LogOnId = _currentSelectedEnterpriseServerInfo.EnterpriseServerUserId;
                Owner.Password.Password = _currentSelectedEnterpriseServerInfo.EnterpriseServerPassword;

                // Must come after the field assignments, since each of them sets IsDirty to true.
                // A loaded entry thus counts as verified and can be saved again.
                IsDirty = false;
                RaisePropertyChanged("CurrentSelectedEnterpriseServerInfo");
            }
        }

        public RelayCommand<EnterpriseServerInfo> RemoveCmd
        {
            get
            {
                if (_RemoveCmd == null)
                {
                    _RemoveCmd = new RelayCommand<EnterpriseServerInfo>(
                        (rm) =>
                        {
                            // A null parameter is ignored. After removal the first remaining entry
                            // is selected and loaded into the form. When the list becomes empty
                            // the form keeps its current values.
                            if (rm == null) { return; }
                            EnterpriseServerList.Remove(rm);
                            if (EnterpriseServerList.Count > 0)
                                CurrentSelectedEnterpriseServerInfo = EnterpriseServerList[0];
                            RaisePropertyChanged("EnterpriseServerList");
                            RaisePropertyChanged("DBInfoListVisibility");
                        });

                }
                return _RemoveCmd;
            }
        }

        public RelayCommand SaveCmd
        {
            get
            {
                if (_SaveCmd == null)
                {
                    _SaveCmd = new RelayCommand(() =>
                    {
                        // Builds a new entry from the form. User ID and password are copied only
                        // for SQL login. The list is not checked for an equal entry, so saving
                        // twice adds two.
                        EnterpriseServerInfo item = new EnterpriseServerInfo();

                        item.EnterpriseServerName = EnterpriseDatabaseServer;
                        item.EnterpriseDataDatabaseName = EnterpriseDataDatabaseName;
                        item.EnterpriseNetworkDatabaseName = EnterpriseNetworkDatabaseName;
                        item.IsUsingWindowAuth = UseWindowsAuth;
                        if (!UseWindowsAuth)
                        {
                            item.EnterpriseServerUserId = LogOnId;
                            item.EnterpriseServerPassword = Owner.Password.Password;
                            }

                        EnterpriseServerList.Add(item);

                        // IsVerifyNeeded is already false after a passed verification, so IsDirty
                        // = false reaches its early return and does not set IsSaveAllowed back to
                        // true. Saving stays disabled until the next edit and verification.
                        IsSaveAllowed = false;
                        IsDirty = false;
                        RaisePropertyChanged("EnterpriseServerList");
                        RaisePropertyChanged("DBInfoListVisibility");
                    });

                }
                return _SaveCmd;
            }
        }
        /// <summary>
        /// Writes the connection string into the page-configuration element, so that path and its
        /// ConnectionString attribute must exist. The dialog is built from that element. The main
        /// window is dimmed to 0.7 opacity while it is modal and then restored. A true result
        /// stores the string in the global store. Otherwise the error code picks a localized
        /// message, and any other code shows nothing.
        /// </summary>
        private bool VerifyDataDatabasePassword()
        {
            string connectionString = GetDataConnectionString(Owner.Password.Password);
            Window1 win = (Window1)Application.Current.MainWindow;
            string pageName = "DataSourceDriverConfigPage";
            XElement verifyIonDbPasswordElement = win.PageConfig(pageName).Element("VerifyIONDbPassword").Element("BrokerRequest");
            verifyIonDbPasswordElement.Attribute("ConnectionString").Value = connectionString;

            AutoProgressDlg dialog = new AutoProgressDlg(verifyIonDbPasswordElement);
            dialog.Owner = Application.Current.MainWindow;                     
            Application.Current.MainWindow.Opacity = 0.7;
            bool result = false;

            if (dialog.ShowDialog() == true)
            {
                result = true;
            }
            Application.Current.MainWindow.Opacity = 1;
            if (result)
            {
                GlobalPropertyStore GlobalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
                GlobalProp.GlobalIonDataConnectionString = connectionString;
                return true;
            }
            else
            {
                switch (dialog.DialogErrorCode)
                {
                    case AutoProgressDlg.ErrorCode.Fail:
                        MessageBox.Show(LocalizationString.GetGeneralString("VerifyCredentialFail"));
                        break;
                    case AutoProgressDlg.ErrorCode.BrokerBusy:
                        MessageBox.Show(LocalizationString.GetGeneralString("BrokerBusyTryagain"));
                        break;
                    case AutoProgressDlg.ErrorCode.Timeout:
                        MessageBox.Show(LocalizationString.GetGeneralString("DbServerNoResponse"));
                        break;
                }
                return false;
            }
        }

        /// <summary>
        /// Works the same way as the data check but uses the network database name and stores the
        /// network connection string. Both checks overwrite the same XML element.
        /// </summary>
        private bool VerifyNetworkDatabasePassword()
        {
            string connectionString = GetNetworkConnectionString(Owner.Password.Password);
            Window1 win = (Window1)Application.Current.MainWindow;
            string pageName = "DataSourceDriverConfigPage";
            XElement verifyIonDbPasswordElement = win.PageConfig(pageName).Element("VerifyIONDbPassword").Element("BrokerRequest");
            verifyIonDbPasswordElement.Attribute("ConnectionString").Value = connectionString;

            AutoProgressDlg dialog = new AutoProgressDlg(verifyIonDbPasswordElement);
            dialog.Owner = Application.Current.MainWindow;
            Application.Current.MainWindow.Opacity = 0.7;
            bool result = false;

            if (dialog.ShowDialog() == true)
            {
                result = true;
            }
            Application.Current.MainWindow.Opacity = 1;
            if (result)
            {
                GlobalPropertyStore GlobalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
                GlobalProp.GlobalIonNetworkConnectionString = connectionString;
                return true;
            }
            else
            {
                switch (dialog.DialogErrorCode)
                {
                    case AutoProgressDlg.ErrorCode.Fail:
                        MessageBox.Show(LocalizationString.GetGeneralString("VerifyCredentialFail"));
                        break;
                    case AutoProgressDlg.ErrorCode.BrokerBusy:
                        MessageBox.Show(LocalizationString.GetGeneralString("BrokerBusyTryagain"));
                        break;
                    case AutoProgressDlg.ErrorCode.Timeout:
                        MessageBox.Show(LocalizationString.GetGeneralString("DbServerNoResponse"));
                        break;
                }
                return false;
            }
        }

        private string GetDataConnectionString(string Password)
        {
            string connectionString;
            if (UseWindowsAuth)
            {
                // Windows authentication uses integrated security and omits the user and password,
                // so the Password argument is ignored in this branch. The builder quotes values
                // that hold ';' or '=', and takes no null.
                connectionString = new SqlConnectionStringBuilder { DataSource = EnterpriseDatabaseServer, InitialCatalog = EnterpriseDataDatabaseName, IntegratedSecurity = true, MultipleActiveResultSets = true }.ConnectionString;
            }
            else
            {
                // SQL login: a null LogOnId becomes an empty string because the builder takes no
                // null, and the password is passed exactly as read from the page.
                connectionString = new SqlConnectionStringBuilder { DataSource = EnterpriseDatabaseServer, InitialCatalog = EnterpriseDataDatabaseName, UserID = LogOnId ?? string.Empty, Password = Password, MultipleActiveResultSets = true }.ConnectionString;
            }
            return connectionString;
        }

        /// <summary>
        /// Same construction as GetDataConnectionString, with the network database as the initial
        /// catalog.
        /// </summary>
        private string GetNetworkConnectionString(string Password)
        {
            string connectionString;
            if (UseWindowsAuth)
            {
                connectionString = new SqlConnectionStringBuilder { DataSource = EnterpriseDatabaseServer, InitialCatalog = EnterpriseNetworkDatabaseName, IntegratedSecurity = true, MultipleActiveResultSets = true }.ConnectionString;
            }
            else
            {
                connectionString = new SqlConnectionStringBuilder { DataSource = EnterpriseDatabaseServer, InitialCatalog = EnterpriseNetworkDatabaseName, UserID = LogOnId ?? string.Empty, Password = Password, MultipleActiveResultSets = true }.ConnectionString;
            }
            return connectionString;
        }

        /// <summary>
        /// Created on first read, so callers never see null.
        /// </summary>
        public ObservableCollection<EnterpriseServerInfo> EnterpriseServerList
        {
            get
            {
                if (_IONServerList == null)
                {
                    _IONServerList = new ObservableCollection<EnterpriseServerInfo>();
                }
                return _IONServerList;
            }
        }
        /// <summary>
        /// Returns true on every path. It only warns when the form holds edits that were not saved,
        /// and stays silent when all three names are empty.
        /// </summary>
        public bool VerifyInformationSaved()
        {
            if (string.IsNullOrEmpty(EnterpriseDataDatabaseName) &&
                    string.IsNullOrEmpty(EnterpriseNetworkDatabaseName) &&
                    string.IsNullOrEmpty(EnterpriseDatabaseServer)) 
            { return true; }
            if (IsDirty)
            {
                MessageBox.Show(
                    LocalizationString.GetGeneralString("UnsavedIONData"),
                    LocalizationString.GetGeneralString("SQLDbConfig_rul_210"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            return true;
        }

        /// <summary>
        /// Entries are matched by position: segment i of each pipe-separated string belongs to
        /// server i. An empty log-on segment means Windows authentication with empty credentials. A
        /// null store string throws on Split, is caught, and leaves the list empty. Example:
        /// servers "a|b", names "x|y", log-ons "|sa" and passwords "|pw" give a/x with Windows
        /// authentication and b/y with user sa and password pw.
        /// </summary>
        public void RetrieveEnterpriseServerList(GlobalPropertyStore globalProp)
        {
            if (globalProp == null)
            {
                throw new ArgumentNullException("GlobalProp");
            }

            // Loading happens only once; a list that already holds entries is not reloaded from
            // the settings, and an empty server string holds no entries.
            if (EnterpriseServerList.Count() == 0 && globalProp.GlobalDatabaseServer != string.Empty)
            {
                string[] enterpriseDBServerArray;
                string[] enterpriseDBArray;
                string[] enterpriseLogOnArray;
                string[] enterpriseDBPasswordArray;

                try
                {
                    enterpriseDBServerArray = globalProp.GlobalDatabaseServer.Split('|');
                    enterpriseDBArray = globalProp.GlobalExternalDBName.Split('|');
                    enterpriseLogOnArray = globalProp.GlobalLogOn.Split('|');
                    enterpriseDBPasswordArray = globalProp.GlobalDBPassword.Split('|');
                }
                catch (NullReferenceException)
                {
                    return;
                }

                // The server array sets the count, and the other arrays are read at the same
                // index.
                for (int index = 0; index < enterpriseDBServerArray.Length; ++index)
                {
                    EnterpriseServerInfo eInfo = new EnterpriseServerInfo();
                    eInfo.EnterpriseServerName = enterpriseDBServerArray[index].Trim();
                    eInfo.EnterpriseDataDatabaseName = enterpriseDBArray[index].Trim();
                    if (string.IsNullOrEmpty(enterpriseLogOnArray[index]))
                        {
                        eInfo.IsUsingWindowAuth = true;
                        eInfo.EnterpriseServerUserId = string.Empty;
                        eInfo.EnterpriseServerPassword = string.Empty;
                        }
                    else
                    {
                        eInfo.IsUsingWindowAuth = false;
                        eInfo.EnterpriseServerUserId = enterpriseLogOnArray[index].Trim();
                        eInfo.EnterpriseServerPassword = enterpriseDBPasswordArray[index].Trim();
                    }
                    EnterpriseServerList.Add(eInfo);

                }
            }
        }

        /// <summary>
        /// Each field is appended with a trailing "|" in list order, then the last pipe is dropped.
        /// A Windows-authentication entry contributes an empty log-on segment, which
        /// RetrieveEnterpriseServerList reads back as Windows authentication. Example: a Windows
        /// entry followed by SQL user sa gives "|sa". An empty list stores four empty strings.
        /// </summary>
        public void SaveEnterpriseServerList(GlobalPropertyStore globalProp)
        {
            if (globalProp == null)
            {
                throw new ArgumentNullException("GlobalProp");
            }

            string dbserverStr = string.Empty;
            string logonStr = string.Empty;
            string passwordStr = string.Empty;
            string dbStr = string.Empty;

            foreach (EnterpriseServerInfo ioninfo in EnterpriseServerList)
            {
                dbserverStr += ioninfo.EnterpriseServerName + "|";
                dbStr += ioninfo.EnterpriseDataDatabaseName + "|";
                // The password is appended for every entry, whatever its authentication mode, so
                // positions stay aligned with the server string.
                passwordStr += ioninfo.EnterpriseServerPassword + "|";
                if (ioninfo.IsUsingWindowAuth)
                {
                    logonStr += "|";
                    }
                else
                {
                    logonStr += ioninfo.EnterpriseServerUserId + "|";
                }
            }

            globalProp.GlobalDatabaseServer = RemoveLastPipeSign(dbserverStr);
            globalProp.GlobalExternalDBName = RemoveLastPipeSign(dbStr);

            globalProp.GlobalLogOn = RemoveLastPipeSign(logonStr);
            globalProp.GlobalDBPassword = RemoveLastPipeSign(passwordStr);
        }

        /// <summary>
        /// Drops the final character only when the string is non-empty, so "a|b|" becomes "a|b" and
        /// an empty string stays empty.
        /// </summary>
        static string RemoveLastPipeSign(string inputString)
        {
            if (!String.IsNullOrEmpty(inputString))
            {
                return inputString.Substring(0, inputString.Length - 1);    // Remove the last pipe sign (|)
            }
            return inputString;
        }
        #region Error handling

        /// <summary>
        /// Returning null reports no object-level error. Validation is per property, through the
        /// indexer.
        /// </summary>
        public string Error
        {
            get { return null; }
        }

        static readonly string[] ValidatedProperties = 
        { 
            "EnterpriseDataDatabaseName", 
            "EnterpriseNetworkDatabaseName", 
            "EnterpriseDatabaseServer", 
            "LogOnId" 
        };
        /// <summary>
        /// Bindings query this indexer by property name, and names that are not in
        /// ValidatedProperties always report no error.
        /// </summary>
        public string this[string columnName]
        {
            get { return GetValidationError(columnName); }
        }

        string GetValidationError(string columnName)
        {
            if (Array.IndexOf(ValidatedProperties, columnName) < 0)
                return null;

            string error = null;
            switch (columnName)
            {
                case "EnterpriseDataDatabaseName":
                    // IsStringMissing also treats whitespace-only text as missing.
                    error = !IsStringMissing(EnterpriseDataDatabaseName) ? null : "ION Database Name is Missing";
                    break;
                case "EnterpriseNetworkDatabaseName":
                    error = !IsStringMissing(EnterpriseNetworkDatabaseName) ? null : "ION Database Name is Missing";
                    break;
                case "EnterpriseDatabaseServer":
                    error = !IsStringMissing(EnterpriseDatabaseServer) ? null : "ION Server Name is Missing";
                    break;
                case "LogOnId":
                    // A user name is required only for SQL login.
                    if (UseWindowsAuth) { error = null; }
                    else
                    {
                        error = IsStringMissing(LogOnId) ?  "Please Input User Name" : null;
                    }
                    break;
                default:
                    break;
            }

            return error;
        }

        /// <summary>
        /// True for null, empty or whitespace-only text. Example: "  " trims to "" and counts as
        /// missing.
        /// </summary>
        static bool IsStringMissing(string name)
        {
            if (String.IsNullOrEmpty(name))
                return true;
            if (String.IsNullOrEmpty(name.Trim()))
                return true;
            return false;
        }
        #endregion

        /// <summary>
        /// This method used to clear ION Server List
        /// </summary>
        /// <param name="globalProp"></param>
        internal void ClearIONServerList(GlobalPropertyStore globalProp)
        {

            // The collection raises its own change event. DBInfoListVisibility is computed, so it
            // is raised here to collapse the list. The form fields are left as they are, while the
            // four store strings are emptied.
            EnterpriseServerList.Clear();
            RaisePropertyChanged("DBInfoListVisibility");
            globalProp.GlobalLogOn = string.Empty;
            globalProp.GlobalDBPassword = string.Empty;
            globalProp.GlobalDatabaseServer = string.Empty;
            globalProp.GlobalExternalDBName = string.Empty;
        }
    }
}
