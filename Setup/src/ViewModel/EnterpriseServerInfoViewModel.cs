/*
 * Backs a page where the user enters database server entries, verifies them and keeps them in a
 * list. Each entry holds a server, a database name, and either Windows authentication or a user ID
 * with a password; the password is read from the owner page. Changing a field marks the form
 * dirty, which demands verification and turns saving off. VerifyCmd runs a broker check through a
 * modal progress dialog, and on success SaveCmd may append the form to the list as a new entry.
 * RetrieveEnterpriseServerList and SaveEnterpriseServerList move the list to and from four
 * pipe-separated strings in a GlobalPropertyStore, matched by position. IDataErrorInfo reports
 * missing values for three fields.
 */
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using Installer.Model;
using System.Linq;
using GalaSoft.MvvmLight.Command;
using System.Windows;
using Installer.InstallTools.Utility;
using System;
using System.Xml.Linq;
using Installer.InstallTools;
using Installer.InstallerUtil;
using System.Diagnostics;
using System.Data.SqlClient;


namespace Installer.ViewModel
{
    public class EnterpriseServerInfoViewModel : ViewModelBase, System.ComponentModel.IDataErrorInfo
    {
        /// <summary>
        /// These three flags form a chain. Setting IsDirty copies its value into IsVerifyNeeded,
        /// and a change of IsVerifyNeeded sets IsSaveAllowed to the opposite value. For example, an
        /// edit gives dirty true, verify-needed true and save-allowed false.
        /// </summary>
        private bool _IsDirty = false;
        private bool _IsVerifyNeeded = false;
        private bool _IsSaveAllowed = false;
        private string _enterpriseDatabaseName = string.Empty;
        private string _enterpriseDatabaseServer;
        /// <summary>
        /// Starts true while _logOnGridEnabled starts false, so the log-on fields begin disabled,
        /// which matches Windows authentication.
        /// </summary>
        private bool _UseWindowsAuth = true;
        private bool _logOnGridEnabled;
        private string _logOnId;
        private RelayCommand _VerifyCmd;
        private RelayCommand _NewCmd;
        private EnterpriseServerInfo _currentSelectedEnterpriseServerInfo;
        private RelayCommand<EnterpriseServerInfo> _RemoveCmd;
        private RelayCommand _SaveCmd;

        /// <summary>
        /// Must be set before NewCmd, VerifyCmd, SaveCmd or a selection change runs, because all of
        /// them read or write the owner page's password field.
        /// </summary>
        public SqlInstancePage Owner { get; set; }
        public bool IsDirty
        {
            get
            {
                return _IsDirty;
            }
            set
            {
                // This setter has no equality guard, so every assignment reaches IsVerifyNeeded.
                // Assigning false after an edit therefore clears the demand for verification as
                // well.
                _IsDirty = value;
                IsVerifyNeeded = _IsDirty;
                RaisePropertyChanged("IsDirty");
            }
        }
        public bool IsVerifyNeeded
        {
            get
            {
                return _IsVerifyNeeded;
            }

            set
            {
                // IsSaveAllowed is recomputed only when this flag actually flips. If the flag is
                // already false, another false leaves IsSaveAllowed exactly as it was.
                if (_IsVerifyNeeded == value)
                {
                    return;
                }
                _IsVerifyNeeded = value;
                IsSaveAllowed = _IsVerifyNeeded ? false : true;
                RaisePropertyChanged("IsVerifyNeeded");
            }
        }
        public bool IsSaveAllowed
        {
            get
            {
                return _IsSaveAllowed;
            }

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
            get
            {
                return _enterpriseDatabaseServer;
            }
            set
            {
                if (_enterpriseDatabaseServer == value)
                {
                    return;
                }
                _enterpriseDatabaseServer = value;
                // Any real change to a field marks the form dirty, so an edited entry needs a new
                // verification before it can be saved. The other field setters follow the same
                // rule.
                IsDirty = true;
                RaisePropertyChanged("EnterpriseDatabaseServer");
            }
        }
        public string EnterpriseDatabaseName
        {
            get
            {
                return _enterpriseDatabaseName;
            }
            set
            {
                if (_enterpriseDatabaseName == value)
                {
                    return;
                }
                _enterpriseDatabaseName = value;
                IsDirty = true;
                RaisePropertyChanged("EnterpriseDatabaseName");
            }
        }
        public bool UseWindowsAuth
        {
            get
            {
                return _UseWindowsAuth;
            }
            set
            {
                if (_UseWindowsAuth == value)
                {
                    return;
                }
                _UseWindowsAuth = value;
                IsDirty = true;
                RaisePropertyChanged("UseWindowsAuth");
                // The log-on fields are enabled only when Windows authentication is off. The
                // equality guard above means this runs only on an actual switch.
                LogOnGridEnabled = _UseWindowsAuth ? false : true;
            }
        }
        public bool LogOnGridEnabled
        {
            get
            {
                return _logOnGridEnabled;
            }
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
        public Visibility DBInfoListVisibility
        {
            get
            {
                // Recomputed on every read; callers that change the list must raise
                // DBInfoListVisibility themselves, as RemoveCmd, SaveCmd and ClearIONServerList do.
                if (EnterpriseServerList.Count != 0)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        public string LogOnId
        {
            get
            {
                return _logOnId;
            }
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
        public RelayCommand VerifyCmd
        {
            get
            {
                return _VerifyCmd
                    ?? (_VerifyCmd = new RelayCommand(delegate
                    {
                        // A failed check sets IsVerifyNeeded to true, which keeps saving off. A
                        // passed check sets it to false, which turns saving on through the
                        // IsVerifyNeeded setter.
                        if (VerifyDatabasePassword())
                        {
                            IsVerifyNeeded = false;
                        }
                        else
                        {
                            IsVerifyNeeded = true;
                        }
                    }));//Save button will be enabled
            }
        }
        public RelayCommand NewCmd
        {
            get
            {
                return _NewCmd
                    ?? (_NewCmd = new RelayCommand(delegate
                    {
                        // Each assignment goes through its setter, so clearing the form marks it
                        // dirty whenever at least one field actually changes. Setting
                        // UseWindowsAuth to true also disables the log-on fields.
                        EnterpriseDatabaseName = string.Empty;
                        EnterpriseDatabaseServer = string.Empty;
                        UseWindowsAuth = true;
                        LogOnId = string.Empty;
                        // The password lives in the owner page's field rather than in this view
                        // model, so it is cleared there.
                        Owner.Password.Password = string.Empty;
                    }));
            }
        }
        public EnterpriseServerInfo CurrentSelectedEnterpriseServerInfo
        {
            get
            {
                return _currentSelectedEnterpriseServerInfo;
            }
            set
            {
                // A null value keeps the current selection and reloads its values into the form. A
                // different non-null value replaces the selection, and choosing the same entry
                // again does nothing.
                if (value != null)
                {
                    if (_currentSelectedEnterpriseServerInfo == value)
                    {
                        return;
                    }
                    _currentSelectedEnterpriseServerInfo = value;
                }
                EnterpriseDatabaseName = _currentSelectedEnterpriseServerInfo.EnterpriseDatabaseName;
                EnterpriseDatabaseServer = _currentSelectedEnterpriseServerInfo.EnterpriseServerName;
                UseWindowsAuth = _currentSelectedEnterpriseServerInfo.IsUsingWindowAuth;
                LogOnId = _currentSelectedEnterpriseServerInfo.EnterpriseServerUserId;
                Owner.Password.Password = _currentSelectedEnterpriseServerInfo.EnterpriseServerPassword;
                // Copying the values in runs setters that set IsDirty to true, so it is cleared
                // last to mark the loaded entry as unedited. Clearing it also clears
                // IsVerifyNeeded, and if that flag was true, saving becomes allowed.
                IsDirty = false;
                RaisePropertyChanged("CurrentSelectedEnterpriseServerInfo");
            }
        }
        public RelayCommand<EnterpriseServerInfo> RemoveCmd
        {
            get
            {
                return _RemoveCmd
                    ?? (_RemoveCmd = new RelayCommand<EnterpriseServerInfo>(
                    rm =>
                    {
                        // A null parameter is ignored.
                        if (rm == null)
                        {
                            return;
                        }
                        EnterpriseServerList.Remove(rm);
                        // After a removal the first remaining entry is selected, which loads it
                        // into the form. When the list becomes empty, the form keeps its current
                        // values.
                        if (EnterpriseServerList.Count > 0)
                        {
                            CurrentSelectedEnterpriseServerInfo = EnterpriseServerList[0];
                        }
                        RaisePropertyChanged("EnterpriseServerList");
                        RaisePropertyChanged("DBInfoListVisibility");
                    }));
            }
        }
        public RelayCommand SaveCmd
        {
            get
            {
                return _SaveCmd
                    ?? (_SaveCmd = new RelayCommand(delegate
                    {
                        // Appends the form as a new entry; duplicates are not checked. Credentials
                        // are copied only for SQL authentication, so a Windows entry's user ID and
                        // password are not assigned here.
                        var newInfo = new EnterpriseServerInfo();
                        newInfo.EnterpriseServerName = EnterpriseDatabaseServer;
                        newInfo.EnterpriseDatabaseName = EnterpriseDatabaseName;
                        newInfo.IsUsingWindowAuth = UseWindowsAuth;
                        if (!UseWindowsAuth)
                        {
                            newInfo.EnterpriseServerUserId = LogOnId;
                            newInfo.EnterpriseServerPassword = Owner.Password.Password;
                        }
                        EnterpriseServerList.Add(newInfo);

                        // IsSaveAllowed is cleared directly because the next line reaches it only
                        // when IsVerifyNeeded changes. After a passed verify, IsVerifyNeeded is
                        // already false, so without this line saving would stay on; with it, the
                        // next save needs a new edit and verify.
                        IsSaveAllowed = false;
                        IsDirty = false;
                        RaisePropertyChanged("EnterpriseServerList");
                        RaisePropertyChanged("DBInfoListVisibility");
                    }));
            }
        }

        private bool VerifyDatabasePassword()
        {
            // Builds the connection string from the form and the owner page's password. It writes
            // that string into the ConnectionString attribute of the BrokerRequest element under
            // VerifyIONDbPassword in the main window's SqlInstancePage configuration, then hands
            // that element to the progress dialog.
            var connectionString = GetConnectionString(Owner.Password.Password);

            // The cast throws InvalidCastException unless the main window is a Window1.
            var mainWin = (Window1)Application.Current.MainWindow;
            var resId = "SqlInstancePage";
            var brokerReq =
            mainWin.PageConfig(resId).Element("VerifyIONDbPassword").Element("BrokerRequest");

            brokerReq.Attribute("ConnectionString").Value = connectionString;

            var autoProgressDlg = new AutoProgressDlg(brokerReq);
            autoProgressDlg.Owner = Application.Current.MainWindow;

            // The main window is dimmed while the modal dialog is open, and it is restored before
            // any message box appears.
            Application.Current.MainWindow.Opacity = 0.7;
            bool dialogResult = false;
            if (autoProgressDlg.ShowDialog() == true)
            {
                dialogResult = true;
            }
            Application.Current.MainWindow.Opacity = 1;
            // Only a dialog result of true counts as success; false or null falls through to the
            // error codes. A code other than Fail, BrokerBusy or Timeout returns false without
            // showing a message.
            if (dialogResult)
            {
                return true;
            }
            else
            {
                if (autoProgressDlg.DialogErrorCode == AutoProgressDlg.ErrorCode.Fail)
                {
                    MessageBox.Show(LocalizationString.GetGeneralString("VerifyCredentialFail"));
                }
                else if (autoProgressDlg.DialogErrorCode == AutoProgressDlg.ErrorCode.BrokerBusy)
                {
                    MessageBox.Show(LocalizationString.GetGeneralString("BrokerBusyTryagain"));
                }
                else if (autoProgressDlg.DialogErrorCode == AutoProgressDlg.ErrorCode.Timeout)
                {
                    MessageBox.Show(LocalizationString.GetGeneralString("DbServerNoResponse"));
                }
            }
            return false;
        }
        private string GetConnectionString(string Password)
        {
            string connectionString = string.Empty;
            // With Windows authentication the string uses SSPI against the master database and
            // appends the server name as it stands, ignoring the database name; for server SRV1 it
            // ends in server=SRV1. The Password argument is used only in the SQL branch.
            if (UseWindowsAuth)
            {
                connectionString = "Persist Security Info=False;Integrated Security=SSPI;database=master;server=" + EnterpriseDatabaseServer;
            }
            else
            {
                // For SQL authentication the builder forms the string. It targets the entered
                // database, maps null values to empty strings and enables multiple active result
                // sets.
                var builder = new SqlConnectionStringBuilder();
                builder.DataSource = EnterpriseDatabaseServer ?? string.Empty;
                builder.InitialCatalog = EnterpriseDatabaseName ?? string.Empty;
                builder.UserID = LogOnId ?? string.Empty;
                builder.Password = Password ?? string.Empty;
                builder.MultipleActiveResultSets = true;
                connectionString = builder.ConnectionString;
            }
            return connectionString;
        }

        #region list model of the ION databases
        private ObservableCollection<EnterpriseServerInfo> _IONServerList;
        public ObservableCollection<EnterpriseServerInfo> EnterpriseServerList
        {
            get
            {
                // Created on first read, so it is never null. ObservableCollection raises its own
                // collection-change events, separate from the property-change notices that
                // RemoveCmd and SaveCmd raise.
                return _IONServerList ?? (_IONServerList = new ObservableCollection<EnterpriseServerInfo>());
            }
        }
        #endregion list model of the ION databases

        #region reminder at first time into the page
        public bool VerifyInformationSaved()
        {
            // Always returns true, so it never stops the caller. A warning about unsaved data
            // appears only when the form holds a server or database name and has unsaved edits.
            if (string.IsNullOrEmpty(EnterpriseDatabaseName) && string.IsNullOrEmpty(EnterpriseDatabaseServer))
            {
                return true;
            }
            if (IsDirty == true)
            {
                MessageBox.Show(LocalizationString.GetGeneralString("UnsavedIONData"), LocalizationString.GetGeneralString("SQLDbConfig_rul_210"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return true;
        }
        #endregion

        #region add support for multiple ION database selection
        /// <summary>
        /// Loads entries only when the list is empty, so a second call keeps the user's edits. The
        /// four stored strings are split on '|' and matched by index; for example "A|B" with
        /// "db1|db2" gives two entries. An empty server string holds no entries.
        /// </summary>
        public void RetrieveEnterpriseServerList(GlobalPropertyStore globalProp)
        {
            if (globalProp == null)
            {
                throw new ArgumentNullException("GlobalProp");
            }
            // A null server string passes this check because it is not equal to string.Empty.
            if (EnterpriseServerList.Count() == 0 && globalProp.GlobalDatabaseServer != string.Empty)
            {
                string[] serverArray;
                string[] dbNameArray;
                string[] logOnArray;
                string[] passArray;
                try
                {
                    // If any of the four stored strings is null, Split throws, and the catch ends
                    // the load before any entry is added.
                    serverArray = globalProp.GlobalDatabaseServer.Split('|');
                    dbNameArray = globalProp.GlobalExternalDBName.Split('|');
                    logOnArray = globalProp.GlobalLogOn.Split('|');
                    passArray = globalProp.GlobalDBPassword.Split('|');
                }
                catch (NullReferenceException)
                {
                    return;
                }

                // The server array sets the entry count, and the other three arrays are read at
                // the same index.
                for (int i = 0; i < serverArray.Length; i++)
                {
                    var tmp = new EnterpriseServerInfo();
                    tmp.EnterpriseServerName = serverArray[i].Trim();
                    tmp.EnterpriseDatabaseName = dbNameArray[i].Trim();
                    // An empty log-on slot, which SaveEnterpriseServerList writes for a Windows
                    // entry, restores Windows authentication with blank credentials. For example,
                    // a stored log-on of "|sa" gives a Windows first entry and an SQL second entry
                    // with user sa.
                    if (string.IsNullOrEmpty(logOnArray[i]))
                    {
                        tmp.IsUsingWindowAuth = true;
                        tmp.EnterpriseServerUserId = string.Empty;
                        tmp.EnterpriseServerPassword = string.Empty;
                    }
                    else
                    {
                        tmp.IsUsingWindowAuth = false;
                        tmp.EnterpriseServerUserId = logOnArray[i].Trim();
                        tmp.EnterpriseServerPassword = passArray[i].Trim();
                    }
                    EnterpriseServerList.Add(tmp);
                }
            }
        }
        public void SaveEnterpriseServerList(GlobalPropertyStore globalProp)
        {
            if (globalProp == null)
            {
                throw new ArgumentNullException("GlobalProp");
            }
            // Joins the list into four parallel strings, putting a pipe after every entry and then
            // dropping the last pipe. A Windows entry on server A followed by an SQL entry on
            // server B with user sa gives servers "A|B" and log-ons "|sa". An empty list writes
            // four empty strings.
            string serverString = string.Empty;
            string passString = string.Empty;
            string logOnString = string.Empty;
            string dbNameString = string.Empty;
            foreach (var tmp in EnterpriseServerList)
            {
                serverString += tmp.EnterpriseServerName + '|';
                dbNameString += tmp.EnterpriseDatabaseName + '|';
                // A password is written for every entry, whatever its authentication, which keeps
                // the four strings the same length in slots.
                passString += tmp.EnterpriseServerPassword + '|';
                if (tmp.IsUsingWindowAuth)
                {
                    logOnString += '|';
                }
                else
                {
                    logOnString += tmp.EnterpriseServerUserId + '|';
                }
            }

            globalProp.GlobalDatabaseServer = RemoveLastPipeSign(serverString);
            globalProp.GlobalExternalDBName = RemoveLastPipeSign(dbNameString);
            globalProp.GlobalLogOn = RemoveLastPipeSign(logOnString);
            globalProp.GlobalDBPassword = RemoveLastPipeSign(passString);
        }
        private static string RemoveLastPipeSign(string inputString)
        {
            // Drops exactly one final character from a non-empty string, and returns null or empty
            // unchanged; "a|b|" becomes "a|b". SaveEnterpriseServerList always passes either an
            // empty string or one that ends in a pipe.
            if (!string.IsNullOrEmpty(inputString))
            {
                return inputString.Substring(0, inputString.Length - 1);
            }
            return inputString;
        }
        #endregion add support for multiple ION database selection 

        #region IDataErrorInfo Implementation
        public string Error
        {
            // Returning null means no object-level error is reported; only per-property errors
            // apply.
            get { return null; }
        }

        public string this[string columnName]
        {
            get
            {
                return GetValidationError(columnName);
            }
        }

        private string GetValidationError(string columnName)
        {
            // A property outside ValidatedProperties gets null here and never reaches the switch.
            if (Array.IndexOf(ValidatedProperties, columnName) < 0)
                return null;

            string error = null;
            switch (columnName)
            {
                case "EnterpriseDatabaseName":
                    error = IsStringMissing(EnterpriseDatabaseName) ? "ION Database Name is Missing" : null;
                    break;
                case "EnterpriseDatabaseServer":
                    error = IsStringMissing(EnterpriseDatabaseServer) ? "ION Server Name is Missing" : null;
                    break;
                case "LogOnId":
                    // The user name is required only when Windows authentication is off.
                    error = UseWindowsAuth ? null : IsStringMissing(LogOnId) ? "Please Input User Name" : null;
                    break;
                default:
                    Debug.Fail("Unexpected property being validated on Service: " + columnName);
                    break;
            }
            return error;
        }
        private static bool IsStringMissing(string name)
        {
            // Null, empty and whitespace-only strings all count as missing. The null check comes
            // first because Trim cannot run on null.
            if (string.IsNullOrEmpty(name)) return true;
            if (string.IsNullOrEmpty(name.Trim())) return true;
            return false;
        }
        private static readonly string[] ValidatedProperties = new string[]
        {
            "EnterpriseDatabaseName",
            "EnterpriseDatabaseServer",
            "LogOnId",
        };
        #endregion

        internal void ClearIONServerList(GlobalPropertyStore globalProp)
        {
            // Empties both the list and the four stored strings. After this,
            // RetrieveEnterpriseServerList loads nothing, because the server string is empty.
            EnterpriseServerList.Clear();
            RaisePropertyChanged("DBInfoListVisibility");
            globalProp.GlobalLogOn = string.Empty;
            globalProp.GlobalDBPassword = string.Empty;
            globalProp.GlobalDatabaseServer = string.Empty;
            globalProp.GlobalExternalDBName = string.Empty;
        }
    }
}
