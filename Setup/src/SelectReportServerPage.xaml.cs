/*
 * Lets the user choose the Reporting Services instance the installer will use, shows or hides that
 * choice according to the setup type, and checks or reconfigures the chosen server through broker
 * requests run in an AutoProgressDlg. Page_Initialized binds to the shared GlobalPropertyStore,
 * loads this page's XML config, and sets up the controls for the current setup type;
 * GetReportServerList fills the server list once from the broker. On Next, a server on this
 * machine is checked with VerifyReportServer, and VerifyInputValue then probes a remote server for
 * its virtual directory. The Test, Force and Configure buttons reuse these checks and the request
 * templates in xmlPageConfig, which several methods edit in place.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Xml.Linq;
using InstResources;
using System.Data.SqlClient;
using Installer.InstallerUtil;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;

namespace Installer
{
    /// <summary>
    /// Interaction logic for SelectReportServerPage.xaml
    /// </summary>
    public partial class SelectReportServerPage : System.Windows.Controls.Page, IPageInFrame
    {
        /// <summary>
        /// Config section for this page, taken from the main window. Its request templates are
        /// edited in place and reused, so values written for one request stay in the template for
        /// the next one.
        /// </summary>
        private XElement xmlPageConfig;
        private string pageName = "SelectReportServerPage";
        private string selectedRS = string.Empty;

        public SelectReportServerPage()
        {
            InitializeComponent();
        }

        private void Page_Initialized(object sender, EventArgs e)
        {
            GlobalPropertyStore global = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            this.DataContext = global;

            Window1 window = (Window1)Application.Current.MainWindow;
            this.xmlPageConfig = window.PageConfig(pageName);
            ForceRSConfig.IsEnabled = false;
            ForceRSConfig.Visibility = Visibility.Hidden;
            // For the setup types matched by "Database|DbServer", hosting a report server is
            // optional. The checkbox starts unchecked and the server panel hidden, and the
            // checkbox is offered only when the local lookup finds at least one instance.
            if (global.IsCurrentSetupType("Database|DbServer"))
            {
                LocalReportServer.IsChecked = false;
                global.GlobalReportServerSelected = false;
                RSBorder.Visibility = Visibility.Hidden;
                LocalReportServer.Visibility = Visibility.Visible;
                GetReportServerList();
                if (SelectReportServer.Items.Count == 0)
                {
                    RSText.Text = LocalizationString.GetGeneralString("HostRSNoRS");
                    LocalReportServer.Visibility = Visibility.Hidden;
                }
                else
                {
                    RSText.Text = LocalizationString.GetGeneralString("HostRS");
                }
            }
            else if (global.IsCurrentSetupType("ReportServer"))
            {
                // A ReportServer setup always uses a server, so the checkbox is forced on, locked
                // and hidden. The list is fetched only when no server is stored yet.
                global.GlobalReportServerSelected = true;
                LocalReportServer.IsChecked = true;
                LocalReportServer.IsEnabled = false;
                LocalReportServer.Visibility = Visibility.Hidden;
                RSBorder.Visibility = Visibility.Visible;
                RSText.Text = LocalizationString.GetGeneralString("SelectRS");
                if (string.IsNullOrEmpty(global.GlobalReportServer))
                {
                    GetReportServerList();
                }
            }
            else
            {
                // Every other setup type is set up the same way as ReportServer.
                global.GlobalReportServerSelected = true;
                LocalReportServer.IsChecked = true;
                LocalReportServer.IsEnabled = false;
                LocalReportServer.Visibility = Visibility.Hidden;
                RSBorder.Visibility = Visibility.Visible;
                RSText.Text = LocalizationString.GetGeneralString("SelectRS");
                if (string.IsNullOrEmpty(global.GlobalReportServer))
                {
                    GetReportServerList();
                }
            }
        }

        private void SelectReportServer_Drop(object sender, EventArgs e)
        {
            GetReportServerList();
        }

        private void GetReportServerList()
        {
            // Fetches only while the list is empty, so once a lookup has added items, later
            // drop-downs send no new request.
            if (SelectReportServer.Items.Count == 0)
            {
                // When the main window is not active the lookup is skipped and the list stays
                // empty, so a later call tries again.
                if (!Application.Current.MainWindow.IsActive)
                {
                    return;
                }

                SelectReportServer.IsDropDownOpen = false;
                XElement xGetRSServerList = this.xmlPageConfig.Element("GetLocalReportServerList").Element("BrokerRequest");
                GlobalPropertyStore global = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
                // The request element comes from the shared page config, so the global element
                // added on an earlier call is replaced.
                xGetRSServerList.Elements(global.GlobalElement.Name).Remove();
                xGetRSServerList.Add(global.GlobalElement);
                AutoProgressDlg progressDlg = new AutoProgressDlg(xGetRSServerList);
                progressDlg.Owner = Application.Current.MainWindow;
                progressDlg.Info.Text = LocalizationString.GetGeneralString("GetReportServerList");
                Application.Current.MainWindow.Opacity = 0.7;
                if ((bool)progressDlg.ShowDialog())
                {
                    Application.Current.MainWindow.Opacity = 1;
                    if (progressDlg.RequestResult != null)
                    {
                        {
                            foreach (string server in progressDlg.RequestResult.ReturnData.Value.Split('|'))
                            {
                                {
                                    if (!string.IsNullOrEmpty(server))
                                    {
                                        {
                                            // The broker returns bare instance names joined by
                                            // '|', and each one is prefixed with this machine's
                                            // name. For example, "MSSQLSERVER|RS2" on host PC1
                                            // gives "PC1\MSSQLSERVER" and "PC1\RS2", and empty
                                            // pieces are skipped.
                                            SelectReportServer.Items.Add(Environment.MachineName + "\\" + server);
                                        }
                                    }
                                }
                            }
                        }

                        if (SelectReportServer.Items.Count > 0)
                        {
                            // Preselects the entry equal to GlobalSystemDatabaseServer when it is
                            // in the list; otherwise the first entry is selected.
                            int index = SelectReportServer.Items.IndexOf(global.GlobalSystemDatabaseServer);
                            SelectReportServer.SelectedIndex = index >= 0 ? index : 0;
                        }
                    }
                }
                else
                {
                    Application.Current.MainWindow.Opacity = 1;
                    GlobalLog.Log(GlobalLog.LogLevel.Error, "SelectReportServerPage launch AutoProgressDlg to search for available Report Servers returns false. Errorcode is {0}", progressDlg.DialogErrorCode);
                }
            }
        }

        private bool VerifyInputValue()
        {
            // get current selected Report server
            GlobalPropertyStore global = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            if (string.IsNullOrEmpty(global.GlobalReportServer))
            {
                ToolTipFunctions.ShowToolTipsOnDemand(SelectReportServer, LocalizationString.GetGeneralString("PleaseInputOrSelectReportServerName"), 3, "Right");
                return false;
            }

            // The name is split at the last backslash: "SRV\RS" gives machine SRV and instance RS.
            // A name without a backslash is taken as the default instance, so "SRV" gives machine
            // SRV and instance MSSQLSERVER.
            int ii = global.GlobalReportServer.LastIndexOf('\\');
            string machineName;
            string instanceName;
            if (-1 == ii)
            {
                machineName = global.GlobalReportServer;
                instanceName = "MSSQLSERVER";
            }
            else
            {
                machineName = global.GlobalReportServer.Substring(0, ii);
                instanceName = global.GlobalReportServer.Substring(ii + 1);
            }

            // The machine name is compared case-insensitively with this computer's name, LOCALHOST
            // and (local); anything else counts as remote.
            if (machineName.ToUpper() != Environment.MachineName.ToUpper() && machineName.ToUpper() != "LOCALHOST" && machineName.ToUpper() != "(local)".ToUpper())
            {
                // A remote server is marked as not selected, and three virtual directory names are
                // tried in order; the first one the broker confirms is kept in
                // GlobalReportServerVirtualDir. For instance RS the candidates are ReportServer,
                // ReportServer$RS and ReportServer_RS.
                global.GlobalReportServerSelected = false;

                global.GlobalReportServerVirtualDir = "ReportServer";
                if (VerifyVirtualDir(global.GlobalReportServerVirtualDir, machineName))
                {
                    return true;
                }

                global.GlobalReportServerVirtualDir = "ReportServer$" + instanceName;
                if (VerifyVirtualDir(global.GlobalReportServerVirtualDir, machineName))
                {
                    return true;
                }

                global.GlobalReportServerVirtualDir = "ReportServer_" + instanceName;
                if (VerifyVirtualDir(global.GlobalReportServerVirtualDir, machineName))
                {
                    return true;
                }

                // When none is confirmed, the last name tried stays stored and the page does not
                // advance.
                MessageBox.Show(ResourceStrings.RSVDirNotFound, LocalizationString.GetGeneralString("Information"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }
            else
            {
                // A server on this machine skips the virtual directory probe.
                global.GlobalReportServerSelected = true;
            }

            return true;
        }

        /// <summary>
        /// Writes the directory and machine into the shared CheckVirtualDirectory template, sends
        /// one request, and returns whether the dialog succeeded; a failure is logged but not shown
        /// to the user.
        /// </summary>
        private bool VerifyVirtualDir(string virtualDir, string machineName)
        {
            XElement xVerifyVirtualDir = xmlPageConfig.Element("CheckVirtualDirectory").Element("BrokerRequest");
            xVerifyVirtualDir.Attribute("globalEnteredRSVDir").Value = virtualDir;
            xVerifyVirtualDir.Attribute("globalRSMachineName").Value = machineName;
            AutoProgressDlg progressDlg = new AutoProgressDlg(xVerifyVirtualDir);
            progressDlg.Owner = Application.Current.MainWindow;
            Application.Current.MainWindow.Opacity = 0.7;
            if ((bool)progressDlg.ShowDialog())
            {
                Application.Current.MainWindow.Opacity = 1;
            }
            else
            {
                Application.Current.MainWindow.Opacity = 1;
                GlobalLog.Log(GlobalLog.LogLevel.Error, "SelectReportServerPage verifying virtual directory returns false. Errorcode is {0}", progressDlg.DialogErrorCode);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Splits GlobalReportServer into the machine and instance names kept in the global store.
        /// A remote machine returns true at once with the RemoteRS text; otherwise the broker
        /// checks the local instance. retString defaults to ProblemCheckingRS and is replaced by
        /// the broker's Reason on success when one is given.
        /// </summary>
        private bool VerifyReportServer(out string retString)
        {
            GlobalPropertyStore global = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            XElement xVerifyReportServer = this.xmlPageConfig.Element("CheckReportingServices").Element("BrokerRequest");

            // With no server chosen, the method returns false with the NoReportServSelected text
            // and sends no request.
            if (string.IsNullOrEmpty(global.GlobalReportServer))
            {
                retString = ResourceStrings.NoReportServSelected;
                return false;
            }

            int pos = global.GlobalReportServer.LastIndexOf('\\');
            if (-1 == pos)
            {
                global.GlobalReportServerMachineName = global.GlobalReportServer;
                global.GlobalReportServerInstanceName = "MSSQLSERVER";
            }
            else
            {
                global.GlobalReportServerMachineName = global.GlobalReportServer.Substring(0, pos);
                global.GlobalReportServerInstanceName = global.GlobalReportServer.Substring(pos + 1);
            }

            // Remote servers are not checked here; VerifyInputValue probes their virtual directory
            // afterwards.
            if (global.GlobalReportServerMachineName.ToUpper() != Environment.MachineName.ToUpper() && global.GlobalReportServerMachineName.ToUpper() != "LOCALHOST" && global.GlobalReportServerMachineName.ToUpper() != "(local)".ToUpper())
            {
                retString = ResourceStrings.RemoteRS;
                return true;     // not need to prevent
            }

            xVerifyReportServer.Attribute("globalRSInstanceName").Value = global.GlobalReportServerInstanceName;
            xVerifyReportServer.Attribute("globalRSMachineName").Value = global.GlobalReportServerMachineName;
            xVerifyReportServer.Attribute("updateVersion").Value = "false";
            // Any global element left by an earlier call is removed before the current one is
            // added, because the template is reused.
            xVerifyReportServer.Elements(global.GlobalElement.Name).Remove();
            xVerifyReportServer.Add(global.GlobalElement);

            retString = ResourceStrings.ProblemCheckingRS;
            AutoProgressDlg progressDlg = new AutoProgressDlg(xVerifyReportServer);
            progressDlg.Owner = Application.Current.MainWindow;
            progressDlg.Info.Text = LocalizationString.GetGeneralString("VerifyReportServer");
            Application.Current.MainWindow.Opacity = 0.7;
            if ((bool)progressDlg.ShowDialog())
            {
                Application.Current.MainWindow.Opacity = 1;
            }
            else
            {
                Application.Current.MainWindow.Opacity = 1;
                // On failure the request element from the result, when there is one, is attached
                // to the log entry, and retString keeps ProblemCheckingRS.
                XElement result = null;
                if (null != progressDlg.RequestResult)
                {
                    result = progressDlg.RequestResult.RequestElement;
                }

                GlobalLog.Log(GlobalLog.LogLevel.Error, "SelectReportServerPage verifying report server returned false. Errorcode is " + progressDlg.DialogErrorCode + ", attached xResult", result);
                return false;
            }

            if (null != progressDlg.RequestResult)
            {
                if (null != progressDlg.RequestResult.Reason)
                {
                    retString = progressDlg.RequestResult.Reason;
                }
            }

            return true;
        }

        public bool CanExecuteBackPage()
        {
            return true;
        }

        public bool CanExecuteNextPage()
        {
            // With the checkbox cleared, the page advances without any check.
            if (LocalReportServer.IsChecked == false)
            {
                return true;
            }

            // verify Report Server
            string retString;
            // A failed check shows its message, or InvalidReportServer2 when the message is empty.
            // VerifyInputValue runs only after this check passes.
            if (!VerifyReportServer(out retString))
            {
                if (string.IsNullOrEmpty(retString))
                {
                    retString = LocalizationString.GetGeneralString("InvalidReportServer2");
                }

                MessageBox.Show(retString, LocalizationString.GetGeneralString("Information"), MessageBoxButton.OK, MessageBoxImage.Asterisk);

                return false;
            }

            if (!VerifyInputValue())
            {
                return false;
            }

            return true;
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

        /// <summary>
        /// Shows the server panel only while the box is checked, and tries the list lookup on every
        /// toggle; that lookup does nothing once the list has items.
        /// </summary>
        private void LocalReportServer_Checked(object sender, RoutedEventArgs e)
        {
            GlobalPropertyStore global = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            if ((bool)LocalReportServer.IsChecked)
            {
                RSBorder.Visibility = Visibility.Visible;
            }
            else
            {
                RSBorder.Visibility = Visibility.Hidden;
            }

            GetReportServerList();
        }

        private void Test_Click(object sender, RoutedEventArgs e)
        {
            // The boolean result of VerifyReportServer is not used here: the message it sets is
            // shown whether the check passed or failed.
            if (VerifyInputValue())
            {
                string retString = string.Empty;
                VerifyReportServer(out retString);

                if (string.IsNullOrEmpty(retString))
                {
                    retString = LocalizationString.GetGeneralString("InvalidReportServer2");
                }

                MessageBox.Show(retString, LocalizationString.GetGeneralString("Information"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private void ForceRSConfig_Click(object sender, RoutedEventArgs e)
        {
            // Reacts only when the box is being checked; clearing it needs no confirmation.
            if (false == ForceRSConfig.IsChecked)
            {
                return;
            }

            GlobalPropertyStore global = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            string machineName;
            // Without a chosen server the box is cleared again.
            if (string.IsNullOrEmpty(global.GlobalReportServer))
            {
                ForceRSConfig.IsChecked = false;
                return;
            }

            int ii = global.GlobalReportServer.LastIndexOf('\\');
            if (-1 == ii)
            {
                machineName = global.GlobalReportServer;
            }
            else
            {
                machineName = global.GlobalReportServer.Substring(0, ii);
            }

            // Forcing applies only to a server on this machine. For a remote one a message is
            // shown and the box is unchecked; a local one gets a warning but stays checked.
            if (machineName.ToUpper() != Environment.MachineName.ToUpper() && machineName.ToUpper() != "LOCALHOST" && machineName.ToUpper() != "(local)".ToUpper())
            {
                MessageBox.Show(LocalizationString.GetGeneralString("LocalReportServer"), LocalizationString.GetGeneralString("SQLDbConfig_rul_210"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                ForceRSConfig.IsChecked = false;
                return;
            }

            MessageBox.Show(LocalizationString.GetGeneralString("WarnForce"), LocalizationString.GetGeneralString("SQLDbConfig_rul_210"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        private void ConfigureButton_Click(object sender, RoutedEventArgs e)
        {
            if (VerifyInputValue() &&
                MessageBoxResult.Yes == MessageBox.Show(ResourceStrings.ReconfigureYesNo, ResourceStrings.ConfigRS, MessageBoxButton.YesNo, MessageBoxImage.Exclamation))
            {
                // MessageBox.Show blocks, so the saved force state is restored only after the user
                // closes the result box.
                bool force = ForceRSConfig.IsChecked.GetValueOrDefault(false);
                ForceRSConfig.IsChecked = true; // set true, so we can always configure reportServer
                MessageBox.Show(ConfigureReportingServices(), ResourceStrings.ConfigRS);
                ForceRSConfig.IsChecked = force; // set back
            }
        }

        /// <summary>
        /// Returns the text to show after configuring: the broker's Reason when the dialog succeeds
        /// and provides one, otherwise NoresultofConfig. A failure is logged with the error code
        /// and any reason, and an inactive main window returns NoresultofConfig without sending a
        /// request.
        /// </summary>
        private string ConfigureReportingServices()
        {
            if (!Application.Current.MainWindow.IsActive)
            {
                return ResourceStrings.NoresultofConfig;
            }

            XElement xConfigReportingService = xmlPageConfig.Element("ConfigureReportingServices").Element("BrokerRequest");
            GlobalPropertyStore global = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            // As in the other requests, the global element is replaced rather than added a second
            // time to the reused template.
            xConfigReportingService.Elements(global.GlobalElement.Name).Remove();
            xConfigReportingService.Add(global.GlobalElement);
            AutoProgressDlg progressDlg = new AutoProgressDlg(xConfigReportingService);
            progressDlg.Owner = Application.Current.MainWindow;
            progressDlg.Info.Text = ResourceStrings.ConfiguringRS;
            Application.Current.MainWindow.Opacity = 0.7;
            if ((bool)progressDlg.ShowDialog())
            {
                Application.Current.MainWindow.Opacity = 1;

                if (null != progressDlg.RequestResult)
                {
                    if (null != progressDlg.RequestResult.Reason)
                    {
                        return progressDlg.RequestResult.Reason;
                    }
                }
            }
            else
            {
                Application.Current.MainWindow.Opacity = 1;
                string retString = string.Empty;
                if (null != progressDlg.RequestResult)
                {
                    if (null != progressDlg.RequestResult.Reason)
                    {
                        retString = progressDlg.RequestResult.Reason;
                    }
                }

                GlobalLog.Log(GlobalLog.LogLevel.Error, "SelectReportServerPage launch AutoProgressDlg to configure Report Server. Errorcode is {0} result: {1} ", progressDlg.DialogErrorCode, retString);
            }

            return ResourceStrings.NoresultofConfig;
        }
    }
}
