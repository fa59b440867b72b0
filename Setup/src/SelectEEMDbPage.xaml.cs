/*
 * Lets the user pick the database server for the installer, then checks SQL Server credentials
 * against it before the wizard moves on. On initialization the page binds to the shared
 * GlobalPropertyStore and loads its XML config from the main window. If no server is stored yet,
 * it asks the broker for the SQL instance list through an AutoProgressDlg, and the same lookup
 * runs when the combo box drops down. When Next is pressed, CanExecuteNextPage runs
 * VerifyInputValue, which builds a SQL-authentication connection string to master, writes it and
 * the login into the global store, and sends it in a verify request.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using System.ComponentModel;
using InstResources;
using System.Data.SqlClient;
using Installer.InstallerUtil;
using System.Diagnostics.CodeAnalysis;

namespace Installer
{
    /// <summary>
    /// Interaction logic for SelectEEMDbPage.xaml
    /// </summary>
    public partial class SelectEEMDbPage : System.Windows.Controls.Page, IPageInFrame
    {
        /// <summary>
        /// Config section for this page, fetched by name from the main window in Page_Initialized.
        /// The lookup and verify methods read their broker request templates from it, so it must be
        /// set before either of them runs.
        /// </summary>
        private XElement xmlPageConfig;
        private string pageName = "SelectEEMDbPage";

        public SelectEEMDbPage()
        {
            InitializeComponent();
        }

        private void Page_Initialized(object sender, EventArgs e)
        {
            GlobalPropertyStore global = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            this.DataContext = global;
            Window1 window = (Window1)Application.Current.MainWindow;
            this.xmlPageConfig = window.PageConfig(pageName);

            // When a server is already stored, the broker lookup is skipped here, and the list is
            // filled only when the drop-down opens.
            if (string.IsNullOrEmpty(global.GlobalSystemDatabaseServer))
            {
                GetSQLServerList();
            }
        }

        private void SelectDbServer_Drop(object sender, EventArgs e)
        {
            GetSQLServerList();
        }

        private void GetSQLServerList()
        {
            // The list is fetched only while it is empty: once a lookup has added items, later
            // drop-downs send no request. An empty or failed result leaves the list empty, so the
            // next drop-down tries again.
            if (SelectDbServer.Items.Count == 0)
            {
                // Kept closed while the modal dialog runs, and reopened below only if servers were
                // found.
                SelectDbServer.IsDropDownOpen = false;
                XElement xGetSQLServerList = this.xmlPageConfig.Element("GetSqlInstanceList").Element("BrokerRequest");
                AutoProgressDlg progressDlg = new AutoProgressDlg(xGetSQLServerList);
                progressDlg.Owner = Application.Current.MainWindow;
                // Dims the main window while the modal progress dialog is up; both branches set it
                // back to 1.
                Application.Current.MainWindow.Opacity = 0.7;
                if ((bool)progressDlg.ShowDialog())
                {
                    Application.Current.MainWindow.Opacity = 1;
                    if (null != progressDlg.RequestResult)
                    {
                        {
                            // ReturnData holds names separated by '|', and empty pieces are
                            // skipped, so "A|B|" yields two entries.
                            foreach (string server in progressDlg.RequestResult.ReturnData.Value.Split('|'))
                            {
                                if (!string.IsNullOrEmpty(server))
                                {
                                    SelectDbServer.Items.Add(server);
                                }
                            }
                        }

                        if (SelectDbServer.Items.Count > 0)
                        {
                            System.ComponentModel.SortDescription sortDescription = new System.ComponentModel.SortDescription();
                            sortDescription.Direction = System.ComponentModel.ListSortDirection.Ascending;
                            SelectDbServer.Items.SortDescriptions.Add(sortDescription);
                            // Preselects the first item and opens the drop-down so the result is
                            // visible at once.
                            SelectDbServer.SelectedIndex = 0;
                            SelectDbServer.IsDropDownOpen = true;
                        }
                    }
                }
                else
                {
                    Application.Current.MainWindow.Opacity = 1;
                    // A failed lookup is only logged; the list stays empty, so the next drop-down
                    // retries.
                    GlobalLog.Log(GlobalLog.LogLevel.Error, "SelectEEMDbPage launch AutoProgressDlg to search for available DB returns false. Dialog Error Code {0}", progressDlg.DialogErrorCode);
                }
            }
        }

        private bool VerifyInputValue()
        {
            GlobalPropertyStore global = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            // Without a server a tooltip is shown on the combo box, and the page refuses to
            // advance without sending any request.
            if (string.IsNullOrEmpty(global.GlobalSystemDatabaseServer))
            {
                ToolTipFunctions.ShowToolTipsOnDemand(
                    SelectDbServer, 
                    LocalizationString.GetGeneralString("PleaseSelectDatabaseServer"), 
                    3, 
                    "Center");
                return false;
            }

            XElement xVerifyEEMDbPassword = this.xmlPageConfig.Element("VerifyEEMDbPassword").Element("BrokerRequest");
            // Always uses SQL Server authentication against master. A null user or password
            // becomes an empty string, because SqlConnectionStringBuilder rejects null values.
            string strConnectionString = new SqlConnectionStringBuilder { DataSource = global.GlobalSystemDatabaseServer, InitialCatalog = "master", UserID = global.GlobalBrandSqlUser ?? string.Empty, Password = global.GlobalBrandIonSqlPassword ?? string.Empty }.ConnectionString;
            global.GlobalConnectionString = strConnectionString;

            // The login mode and credentials are written to the global store before the check, so
            // they remain set even when verification fails.
            global.GlobalSqlLogOnMode = "SQLServerAuthenticationMode";
            global.GlobalSystemDatabaseLogOn = global.GlobalBrandSqlUser;
            global.GlobalSystemDatabasePassword = global.GlobalBrandIonSqlPassword;
            // The shared request template is edited in place, so each verify sends the latest
            // connection string.
            xVerifyEEMDbPassword.Attribute("ConnectionString").Value = strConnectionString;
            AutoProgressDlg progressDlg = new AutoProgressDlg(xVerifyEEMDbPassword);
            progressDlg.Owner = Application.Current.MainWindow;
            Application.Current.MainWindow.Opacity = 0.7;
            bool ret = false;
            if ((bool)progressDlg.ShowDialog())
            {
                ret = true;
            }

            Application.Current.MainWindow.Opacity = 1;
            // Only Fail, BrokerBusy and Timeout get a message box; any other error code returns
            // false without telling the user.
            if (ret == false)
            {
                if (progressDlg.DialogErrorCode == AutoProgressDlg.ErrorCode.Fail)
                {
                    MessageBox.Show(LocalizationString.GetGeneralString("VerifyCredentialFail"), LocalizationString.GetGeneralString("Error"));
                }
                else if (progressDlg.DialogErrorCode == AutoProgressDlg.ErrorCode.BrokerBusy)
                {
                    MessageBox.Show(LocalizationString.GetGeneralString("BrokerBusyTryagain"));
                }
                else if (progressDlg.DialogErrorCode == AutoProgressDlg.ErrorCode.Timeout)
                {
                    MessageBox.Show(LocalizationString.GetGeneralString("DbServerNoResponse"));
                }

                return false;
            }

            return true;
        }

        public bool CanExecuteBackPage()
        {
            return true;
        }

        public bool CanExecuteNextPage()
        {
            return this.VerifyInputValue();
        }

        public bool CanCancel()
        {
            return true;
        }

        /// <summary>
        /// Returns null instead of throwing when the key is missing, since FindResource throws in
        /// that case.
        /// </summary>
        public object GetResource(object resourceObject)
        {
            object retVal = null;
            try
            {
                retVal = this.FindResource(resourceObject);
            }
            catch
            {
                // if no, do nothing
            }

            return retVal;
        }
    }
}
