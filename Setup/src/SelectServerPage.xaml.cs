/*
 * Lets the user name a server, either by typing it or by choosing from a list fetched through a
 * broker request described in the page's GetServerList configuration. The refresh button runs that
 * request in a modal progress dialog. It splits the returned pipe-separated names into the list
 * box, sorts them and selects the first. A list selection copies the chosen name into the text
 * box, and Next is allowed only when that box is not empty. The shared GlobalPropertyStore serves
 * as the page's data context.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using InstResources;

namespace Installer
{
    /// <summary>
    /// Interaction logic for SelectServerPage.xaml
    /// </summary>
    public partial class SelectServerPage : Page, IPageInFrame
    {
        private XElement xmlPageConfig;
        private GlobalPropertyStore globalProp;

        /// <summary>
        /// Key for this page's configuration element in the main window.
        /// </summary>
        private string pageName = "SelectServerPage";

        #region Page Members

        public SelectServerPage()
        {
            InitializeComponent();
        }

        private void Page_Initialized(object sender, System.EventArgs e)
        {
            globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            DataContext = globalProp;
            var mainFrame = (Window1)System.Windows.Application.Current.MainWindow;
            xmlPageConfig = mainFrame.PageConfig(pageName);
        }

        /// <summary>
        /// The list box is made visible after every refresh, even when no names came back.
        /// </summary>
        private void cmdRefresh_Click(object sender, RoutedEventArgs e)
        {
            GetServerList();
            lbSources.Visibility = Visibility.Visible;
        }
        #endregion

        #region event members
        private void lbSources_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            object selectedValue = lbSources.SelectedValue;
            if (selectedValue != null)
            {
                txtSource.Text = selectedValue.ToString();
            }
        }
        #endregion

        #region private members
        private void GetServerList()
        {
            // A request runs only while the list is empty, so once it is filled, later clicks do
            // not query again. An empty or failed result leaves the list empty, which allows a
            // retry.
            if (lbSources.Items.Count == 0)
            {
                #region driven by getServerList request intial broker config
                // Requires the page configuration to hold GetServerList with a BrokerRequest
                // child. Otherwise Element returns null and the chained call throws.
                AutoProgressDlg brokerRequestDlg = new AutoProgressDlg(xmlPageConfig.
                    Element(XName.Get("GetServerList")).
                    Element(XName.Get("BrokerRequest")));
                brokerRequestDlg.Owner = System.Windows.Application.Current.MainWindow;
                // give some sort of indication of background operation
                System.Windows.Application.Current.MainWindow.Opacity = 0.70;
                // The dialog is modal, and only a true result counts as success, so false and null
                // both take the error branch. Window opacity is restored in both branches.
                bool? dr = brokerRequestDlg.ShowDialog();
                if (dr == true)
                {
                    System.Windows.Application.Current.MainWindow.Opacity = 1.0;

                    if (brokerRequestDlg.RequestResult != null)
                    {
                        // Get return data as XElement from broker result.
                        var returnData = brokerRequestDlg.RequestResult.ReturnData;

                        // Check xml element and that its value is not empty.
                        if (returnData == null || string.IsNullOrEmpty(returnData.Value))
                        {
                            // The window opacity has already been reset, so returning here leaves
                            // the page usable with an empty list.
                            return;
                        }

                        // Iterate over splitted value string and add each value to the list box
                        foreach (string source in returnData.Value.Split(new[] { '|' }))
                        {
                            // Empty entries are skipped, so "srvA||srvB|" yields srvA and srvB.
                            if (!String.IsNullOrEmpty(source))
                            {
                                lbSources.Items.Add(source);
                            }
                        }

                        // Verify
                        if (lbSources.Items.Count > 0)
                        {
                            // Sort list box items.
                            var sortDesc = new System.ComponentModel.SortDescription
                                               {
                                                   Direction = System.ComponentModel.ListSortDirection.Ascending
                                               };

                            // A SortDescription with no property name sorts the string items
                            // themselves in ascending order. Selecting index 0 then raises
                            // lbSources_SelectionChanged, which fills txtSource.
                            lbSources.Items.SortDescriptions.Add(sortDesc);

                            // Select first item.
                            lbSources.SelectedIndex = 0;
                        }
                    }
                }
                else
                {
                    System.Windows.Application.Current.MainWindow.Opacity = 1.0;
                    // Logs the dialog's error code together with any return data. The
                    // null-conditional allows for a missing request result.
                    InstallerUtil.GlobalLog.Log(
                        InstallerUtil.GlobalLog.LogLevel.Error,
                        "SelectServerPage Error. Errorcode is " +
                        brokerRequestDlg.DialogErrorCode.ToString() + ", attached ReturnData",
                        brokerRequestDlg.RequestResult?.ReturnData);
                }
                #endregion
            }
        }
        #endregion

        #region IPageInFrame Members
        /// <summary>
        /// Only an empty text box is rejected, so a name made of spaces passes.
        /// </summary>
        private bool VerifyInputValue()
        {
            if (string.IsNullOrEmpty(txtSource.Text))
            {
                ToolTipFunctions.ShowToolTipsOnDemand(
                    txtSource,
                    ResourceStrings.Pleaseenteravalidservername,
                    3,
                    "Bottom");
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
            return VerifyInputValue();
        }

        public bool CanCancel()
        {
            return true;
        }

        /// <summary>
        /// Any exception from FindResource is swallowed, and the method returns null.
        /// </summary>
        public Object GetResource(Object resourceObject)
        {
            Object resource = null;
            try
            {
                resource = FindResource(resourceObject);
            }
            catch
            {
                // Resource key is not found (intended for control)
            }

            return resource;
        }
        #endregion
    }
}
