/*
 * Runs the pre-installation checks through a BrokerUser and shows their outcome. Page_Initialized
 * registers the broker request sets that match the current setup type in the global property
 * store, presets the request list from page configuration and starts the broker; TryAgain_Click
 * resets the result panels and starts it the same way again. NotifyAllReqExecCompleted ends a run:
 * it shows the result panel that matches passedMode and, in admin mode, either continues to the
 * next page or shuts the application down. While isChecking is set, Back is refused, and picking a
 * failed or warned row opens help for that row.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace Installer
{
    /// <summary>
    /// Interaction logic for PreInstCheckPage.xaml
    /// </summary>
    public partial class PreInstCheckPage : BrokerUserPageBase, IBrokerUserPage, IPageInFrame
    {
        public PreInstCheckPage()
        {
            PageName = "PreInstCheckPage";
            InitializeComponent();

            // brokerUser is inherited; the same null check is repeated in Page_Initialized and
            // TryAgain_Click, so each path has a broker whichever one runs first.
            if (brokerUser == null)
            {
                brokerUser = new BrokerUser(this, RequestListView, ProgressText, InstResources.ResourceStrings.ResourceManager, InstResourcesCustom.ResourceStrings.ResourceManager);
            }

            // UnselectAll is queued at Render priority rather than called directly, so the current
            // selection change completes and can be handled before the row is cleared; the change
            // that clearing raises has no selected item and is ignored by the null check in
            // RequestListView_SelectionChanged.
            RequestListView.SelectionChanged += new SelectionChangedEventHandler((object obj, SelectionChangedEventArgs e) => {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    RequestListView.UnselectAll();
                }));
            });
        }

        private void Page_Initialized(object sender, EventArgs e)
        {
            GlobalPropertyStore globPropStore = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            Window1 mainWindow = (Window1)Application.Current.MainWindow;
            mainWindow.HelpWindowVisibility = false;

            xmlPageConfig = mainWindow.PageConfig(this.PageName);

            // IsCurrentSetupType takes a pipe-separated list, and the lists overlap: a setup type
            // of Backup matches the second and third tests, so both BackupBrokerRequests and Misc
            // are registered, while a type in none of the lists registers nothing.
            if (globPropStore.IsCurrentSetupType("Restore|RestoreDatabase|RestoreFiles"))
            {
                mainWindow.RunInitializeRequest("RestoreBrokerRequests", null);
            }
            if (globPropStore.IsCurrentSetupType("Backup|BackupFiles|BackupDatabase"))
            {
                mainWindow.RunInitializeRequest("BackupBrokerRequests", null);
            }
            if (globPropStore.IsCurrentSetupType("Restore|RestoreFiles|RestoreDatabase|Backup|BackupFiles|BackupDatabase|ImportSubscriptions|ExportSubscriptions"))
            {
                mainWindow.RunInitializeRequest("Misc", null);
            }

            if (brokerUser == null)
            {
                brokerUser = new BrokerUser(this, RequestListView, ProgressText, InstResources.ResourceStrings.ResourceManager, InstResourcesCustom.ResourceStrings.ResourceManager);
            }

            // The request list must be preset before RunBroker starts the run.
            System.Xml.Linq.XElement presetRequests = GetPresetRequestListParm();
            brokerUser.PresetRequestList(presetRequests);

            // Only a started run enters the checking state, which hides the pass panel and grows
            // the list to 380; on completion it shrinks to 295, leaving 85 units for the result
            // panel.
            if (brokerUser.RunBroker())
            {
                isChecking = true;
                CheckPassStack.Visibility = Visibility.Collapsed;
                RequestListView.Height = 380;
            }
        }

        private void TryAgain_Click(object sender, RoutedEventArgs e)
        {
            Window1 mainWindow = (Window1)Application.Current.MainWindow;
            mainWindow.HelpWindowVisibility = false;

            // Clearing the old result first keeps it from carrying over into the new run; a run
            // that never sets a result ends as NotSet.
            passedMode = PassedMode.NotSet;
            CheckWarningStack.Visibility = Visibility.Collapsed;
            CheckFailStack.Visibility = Visibility.Collapsed;
            CheckPassStack.Visibility = Visibility.Collapsed;
            CheckCancelStack.Visibility = Visibility.Collapsed;
            tbAction.Visibility = Visibility.Collapsed;

            if (brokerUser == null)
            {
                brokerUser = new BrokerUser(this, RequestListView, ProgressText, InstResources.ResourceStrings.ResourceManager, InstResourcesCustom.ResourceStrings.ResourceManager);
            }

            System.Xml.Linq.XElement presetRequests = GetPresetRequestListParm();
            brokerUser.PresetRequestList(presetRequests);

            if (brokerUser.RunBroker())
            {
                isChecking = true;
                CheckPassStack.Visibility = Visibility.Collapsed;
                RequestListView.Height = 380;
            }
        }

        /// <summary>
        /// Reports whether the checks passed, with or without warnings
        /// </summary>
        /// <returns>
        /// True if the run passed or ended with warnings, otherwise false
        /// </returns>
        public override bool GetPassedMode()
        {
            // A warning counts as passing, and either outcome also hides the help window.
            if (this.passedMode == PassedMode.Success || this.passedMode == PassedMode.Warning)
            {
                Window1 mainWindow = (Window1)Application.Current.MainWindow;
                mainWindow.HelpWindowVisibility = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// All requests have completed their work, so summarize the work.
        /// </summary>
        public void NotifyAllReqExecCompleted(System.Xml.Linq.XElement x)
        {
            // Ends the checking state, so CanExecuteBackPage allows Back again.
            isChecking = false;
            RequestListView.Height = 295;
            CheckWarningStack.Visibility = Visibility.Collapsed;
            CheckFailStack.Visibility = Visibility.Collapsed;
            CheckPassStack.Visibility = Visibility.Collapsed;
            CheckCancelStack.Visibility = Visibility.Collapsed;
            tbAction.Visibility = Visibility.Collapsed;

            // A passedMode still NotSet is treated as a pass, so a run that never set a result
            // shows the pass message.
            if (this.passedMode == PassedMode.Success || this.passedMode == PassedMode.NotSet)
            {
                CheckPassStack.Visibility = System.Windows.Visibility.Visible;
            }
            else if (this.passedMode == PassedMode.Warning)
            {
                CheckWarningStack.Visibility = System.Windows.Visibility.Visible;
            }
            else if (this.passedMode == PassedMode.Fail)
            {
                CheckFailStack.Visibility = System.Windows.Visibility.Visible;
            }
            else if (this.passedMode == PassedMode.UserCancelled)
            {
                CheckCancelStack.Visibility = System.Windows.Visibility.Visible;
            }

            // In admin mode there is no user to read the panels, so the result alone decides
            // whether setup goes on.
            Window1 mainWindow = (Window1)Application.Current.MainWindow;
            if (mainWindow.IsAdminMode())
            {
                // A NotSet result shows the pass panel above but makes GetPassedMode return false,
                // so in admin mode such a run logs a fatal message and shuts down.
                if (GetPassedMode())
                {
                    InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Info,
                        "PreCheck passed, Admin Install continue...");

                    mainWindow.AdminModeAutoContinueToNextPage();
                }
                else
                {
                    InstallerUtil.GlobalLog.Log(InstallerUtil.GlobalLog.LogLevel.Fatal,
                        "Some items failed in PreCheck, Admin Install can not continue. Shutdown");

                    Application.Current.Shutdown();
                }
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Window1 mainWindow = (Window1)Application.Current.MainWindow;
        }

        public override bool CanExecuteBackPage()
        {
            Window1 mainWindow = (Window1)Application.Current.MainWindow;
            // Back is refused while checks are running; when allowed, the help window is hidden as
            // a side effect.
            if (isChecking)
            {
                return false;
            }
            else
            {
                mainWindow.HelpWindowVisibility = false;
                return true;
            }

        }

        /// <summary>
        /// Run this when the SelectionChanged event occurs in the ListView object 
        /// </summary>
        private void RequestListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection has just been cleared, for example by the
            // queued UnselectAll.
            if (RequestListView.SelectedItem == null)
            {
                return;
            }

            RequestUI requestUi = (RequestUI)this.RequestListView.SelectedItem;
            Window1 mainWindow = (Window1)Application.Current.MainWindow;

            // Only failed or warned rows show help, using the page attached to that request; any
            // other row resets the help page and hides the window.
            if (requestUi.Status == RequestStatus.Failed || requestUi.Status == RequestStatus.Warning)
            {
                mainWindow.SetHelpPage(requestUi.ReturnAttach);
                mainWindow.HelpWindowVisibility = true;
            }
            else
            {
                mainWindow.SetHelpPage();
                mainWindow.HelpWindowVisibility = false;
            }
        }

    }
}
