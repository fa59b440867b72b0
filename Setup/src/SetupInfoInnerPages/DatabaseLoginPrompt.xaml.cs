using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Installer.InstallerUtil;
using InstResources;

namespace Installer.SetupInfoInnerPages
{
    /// <summary>
    /// Asks for the database server, the authentication mode and, for SQL Server authentication,
    /// the login and password; it also runs the broker checks on that connection.
    /// </summary>
    public partial class DatabaseLoginPrompt : UserControl
    {
        public DatabaseLoginPrompt()
        {
            InitializeComponent();
            ServerLabel.Text = ResourceStrings.ResourceManager.GetString("DatabaseServerTitle");
            PasswordLabel.Text = ResourceStrings.Password;
        }

        public string Server
        {
            get { return ServerComboBox.Text; }
        }

        /// <summary>
        /// With Windows authentication this is the current Windows identity, which the box shows.
        /// </summary>
        public string Username
        {
            get { return tbUserName.Text; }
        }

        public string Password
        {
            get { return pbPassword.Password; }
        }

        /// <summary>
        /// The Name of the selected mode, for example "WindowsAuthenticationMode".
        /// </summary>
        public string AuthenticationMode
        {
            get { return AuthenticationModeComboBox.SelectedValue as string; }
        }

        private bool IsWindowsAuthentication
        {
            get { return AuthenticationMode == InstallTools.Constants.WindowsAuthenticationMode; }
        }

        public void BindAuthenticationModes(IEnumerable<CommonFuncs.ComboListItem> modes)
        {
            AuthenticationModeComboBox.ItemsSource = modes;
        }

        /// <summary>
        /// Selects the mode with this Name; the first mode when it is null or not in the list.
        /// </summary>
        public void SetAuthenticationMode(string modeName)
        {
            if (modeName != null)
            {
                AuthenticationModeComboBox.SelectedValue = modeName;
            }
            if (AuthenticationModeComboBox.SelectedIndex < 0)
            {
                AuthenticationModeComboBox.SelectedIndex = 0;
            }
            ApplyAuthenticationMode();
        }

        public void EnableServer(bool enabled)
        {
            ServerComboBox.IsEnabled = enabled;
        }

        public bool HasServers()
        {
            return ServerComboBox.Items.Count > 0;
        }

        /// <summary>
        /// Fills the server list and selects the given server; null selects none.
        /// </summary>
        public void BindServerList(IEnumerable<string> servers, string selected)
        {
            ServerComboBox.ItemsSource = servers.ToList();
            ServerComboBox.SelectedItem = selected;
        }

        /// <summary>
        /// The server is required; with SQL Server authentication the login and password are too.
        /// The first missing value gets a tooltip.
        /// </summary>
        public bool IsValid()
        {
            if (string.IsNullOrWhiteSpace(Server))
            {
                ToolTipFunctions.ShowToolTipsOnDemand(ServerComboBox, LocalizationString.GetGeneralString("PleaseSelectDatabaseServer"), 3, "Right");
                return false;
            }
            if (IsWindowsAuthentication)
            {
                return true;
            }
            if (string.IsNullOrWhiteSpace(Username))
            {
                ToolTipFunctions.ShowToolTipsOnDemand(tbUserName, LocalizationString.GetGeneralString("PleaseInputValidUserName"), 3, "Right");
                return false;
            }
            if (string.IsNullOrEmpty(Password))
            {
                ToolTipFunctions.ShowToolTipsOnDemand(pbPassword, LocalizationString.GetGeneralString("Pleaseenteravalidpassword"), 3, "Right");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the credential check request on the entered connection.
        /// </summary>
        public bool VerifyDbConnection(XElement brokerRequest)
        {
            return RunBrokerRequest(brokerRequest, dialog => LocalizationString.GetGeneralString("VerifyCredentialFail"));
        }

        /// <summary>
        /// Runs the request that checks the server accepts SQL Server logins. On failure the
        /// broker's reason is shown, else the description of mixed mode authentication.
        /// </summary>
        public bool VerifySQLAuthMode(XElement brokerRequest)
        {
            return RunBrokerRequest(brokerRequest, dialog =>
                string.IsNullOrEmpty(dialog.RequestResult?.Reason) ? ResourceStrings.UseSQLMixedModeAuthDescription : dialog.RequestResult.Reason);
        }

        /// <summary>
        /// A connection string to the server's master database: integrated security for Windows
        /// authentication, else the entered login and password.
        /// </summary>
        public string GenerateConnectionString()
        {
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = Server;
            builder.InitialCatalog = "master";
            if (IsWindowsAuthentication)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = Username;
                builder.Password = Password;
            }
            return builder.ConnectionString;
        }

        /// <summary>
        /// Writes the connection string into the request and runs it in a progress dialog; returns
        /// true only if the dialog reports success, otherwise shows a message for the known error
        /// codes.
        /// </summary>
        private bool RunBrokerRequest(XElement brokerRequest, Func<AutoProgressDlg, string> failMessage)
        {
            brokerRequest.SetAttributeValue("ConnectionString", GenerateConnectionString());

            var autoProgressDlg = new AutoProgressDlg(brokerRequest);
            autoProgressDlg.Owner = Application.Current.MainWindow;

            // The main window is dimmed while the modal dialog runs and restored afterwards.
            Application.Current.MainWindow.Opacity = 0.7;
            bool dialogResult = autoProgressDlg.ShowDialog() == true;
            Application.Current.MainWindow.Opacity = 1;
            if (dialogResult)
            {
                return true;
            }

            if (autoProgressDlg.DialogErrorCode == AutoProgressDlg.ErrorCode.Fail)
            {
                MessageBox.Show(failMessage(autoProgressDlg));
            }
            else if (autoProgressDlg.DialogErrorCode == AutoProgressDlg.ErrorCode.BrokerBusy)
            {
                MessageBox.Show(LocalizationString.GetGeneralString("BrokerBusyTryagain"));
            }
            else if (autoProgressDlg.DialogErrorCode == AutoProgressDlg.ErrorCode.Timeout)
            {
                MessageBox.Show(LocalizationString.GetGeneralString("DbServerNoResponse"));
            }
            return false;
        }

        private void AuthenticationModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyAuthenticationMode();
        }

        /// <summary>
        /// Windows authentication shows the current identity and disables login and password; SQL
        /// Server authentication enables them, clearing the identity left by Windows mode.
        /// </summary>
        private void ApplyAuthenticationMode()
        {
            if (IsWindowsAuthentication)
            {
                tbUserName.Text = WindowsIdentity.GetCurrent().Name;
                pbPassword.Password = string.Empty;
                UserNameLabel.Text = ResourceStrings.ResourceManager.GetString("UserName");
                tbUserName.IsEnabled = false;
                pbPassword.IsEnabled = false;
            }
            else
            {
                if (!tbUserName.IsEnabled)
                {
                    tbUserName.Text = string.Empty;
                }
                UserNameLabel.Text = ResourceStrings.ResourceManager.GetString("LoginID");
                tbUserName.IsEnabled = true;
                pbPassword.IsEnabled = true;
            }
        }
    }
}
