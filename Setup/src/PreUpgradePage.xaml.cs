/*
 * Runs a list of pre-upgrade requests through a BrokerUser, which is wired to the request list
 * view, the progress text and both resource string sets. A run starts in three ways. Page
 * initialization and "try again all" each build a fresh preset list, while the retry and skip
 * handlers reuse the existing list. While a run is active, isChecking is true and the list view is
 * enlarged. NotifyAllReqExecCompleted takes the completion element, clears isChecking, shows the
 * one result panel that matches passedMode, and then decides whether to advance, prompt the user
 * or shut down. Selecting a failed or warning item opens its help page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Installer.InstallerUtil;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;

namespace Installer
{
    /// <summary>
    /// Interaction logic for PreUpgradePage.xaml
    /// </summary>
    public partial class PreUpgradePage : BrokerUserPageBase, IBrokerUserPage, IPageInFrame
    {
        public PreUpgradePage()
        {
            // PageName is set before InitializeComponent, so it is already in place whenever
            // Page_Initialized reads it to load the page config.
            PageName = "PreUpgradePage";
            InitializeComponent();

            // to handle extensibility in the future where a dervied class would pass its own broker user object.
            if (brokerUser == null)
            {
                // The broker needs the named XAML controls, so it is created after
                // InitializeComponent, and only if no broker exists yet.
                brokerUser = new BrokerUser(this,
                                   RequestListView,
                                   ProgressText,
                                   InstResources.ResourceStrings.ResourceManager,
                                   InstResourcesCustom.ResourceStrings.ResourceManager);
            }
        }

        #region IPageInFrame
        private void Page_Initialized(object sender, EventArgs e)
        {
            Window1 topWin = (Window1)Application.Current.MainWindow;
            xmlPageConfig = topWin.PageConfig(this.PageName);

            // to handle extensibility in the future where a dervied class would pass its own broker user object.
            if (brokerUser == null)
            {
                // The same null guard appears here, so whichever of the constructor or this
                // handler runs first creates the broker and the other reuses it.
                brokerUser = new BrokerUser(this,
                                            RequestListView,
                                            ProgressText,
                                            InstResources.ResourceStrings.ResourceManager,
                                            InstResourcesCustom.ResourceStrings.ResourceManager);
            }

            GlobalPropertyStore globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];
            // The three retry links stay hidden unless the global store enables retrying a
            // pre-upgrade step, and the skip links below follow their own flag in the same way.
            if (globalProp.GlobalEnableRetryPreUpgradeStep)
            {
                retryHyperlink_1.Visibility = Visibility.Visible;
                retryHyperlink_2.Visibility = Visibility.Visible;
                retryHyperlink_3.Visibility = Visibility.Visible;
            }

            if (globalProp.GlobalEnableSkipPreUpgradeStep)
            {
                skipHyperlink_1.Visibility = Visibility.Visible;
                skipHyperlink_2.Visibility = Visibility.Visible;
                skipHyperlink_3.Visibility = Visibility.Visible;
            }

                // A fresh request list is built from config and handed to the broker before it
                // runs.
                XElement xeReqList = GetPresetRequestListParm();
                brokerUser.PresetRequestList(xeReqList);

            // A true result from RunBroker means a run started, so the pass panel is hidden and
            // the list grows to 380 until the completion handler shrinks it back to 295.
            if ( brokerUser.RunBroker() )
            {
                isChecking = true;
                CheckPassStack.Visibility = Visibility.Collapsed;

                RequestListView.Height = 380;
            }
        }
        #endregion IPageInFrame

        private void TryAgainAllSteps_Click(object sender, RoutedEventArgs e)
        {
            // Resetting passedMode stops the previous run's result from deciding the panels shown
            // after this one, whereas the retry and skip handlers keep it.
            passedMode = PassedMode.NotSet;

            CheckWarningStack.Visibility = Visibility.Collapsed;
            CheckFailStack.Visibility = Visibility.Collapsed;
            CheckPassStack.Visibility = Visibility.Collapsed;
            CheckCancelStack.Visibility = Visibility.Collapsed;
            tbAction.Visibility = Visibility.Visible;

            if (brokerUser == null)
                brokerUser = new BrokerUser(this,
                   RequestListView,
                   ProgressText,
                   InstResources.ResourceStrings.ResourceManager,
                   InstResourcesCustom.ResourceStrings.ResourceManager);

            // create request list again (don't take it over)
            XElement xeReqList = GetPresetRequestListParm();
            brokerUser.PresetRequestList(xeReqList);

            // now we've got it, broker user to run it
            if (brokerUser.RunBroker())
            {
                isChecking = true;
                CheckPassStack.Visibility = Visibility.Collapsed;
                RequestListView.Height = 380;
            }
        }

        /// <summary>
        /// Try again a specific request
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RetryFailedStep_Click(object sender, RoutedEventArgs e)
        {
            CheckWarningStack.Visibility = Visibility.Collapsed;
            CheckFailStack.Visibility = Visibility.Collapsed;
            CheckPassStack.Visibility = Visibility.Collapsed;
            CheckCancelStack.Visibility = Visibility.Collapsed;
            tbAction.Visibility = Visibility.Visible;

            if (brokerUser == null)
                brokerUser = new BrokerUser(this,
                   RequestListView,
                   ProgressText,
                   InstResources.ResourceStrings.ResourceManager,
                   InstResourcesCustom.ResourceStrings.ResourceManager);

            // With true the existing list is reused so the failed request runs again, whereas the
            // skip handler passes false to go past it.
            brokerUser.GetExistingRequestList( true );

            // now retry the same request, broker user to run it
            if (brokerUser.RunBroker(true))
            {
                isChecking = true;
                CheckPassStack.Visibility = Visibility.Collapsed;
                RequestListView.Height = 380;
            }

            // Puts the Cancel button text back to the plain cancel label while the rerun is in
            // progress.
            Window1 topWin = (Window1)System.Windows.Application.Current.MainWindow;
            ((ButtonPanel)topWin.ButtonFrame.Content).SetCancelText("BUTTON_TEXT_CANCEL");
        }

        /// <summary>
        /// Skip a specific request
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SkipFailedStep_Click(object sender, RoutedEventArgs e)
        {
            CheckWarningStack.Visibility = Visibility.Collapsed;
            CheckFailStack.Visibility = Visibility.Collapsed;
            CheckPassStack.Visibility = Visibility.Collapsed;
            CheckCancelStack.Visibility = Visibility.Collapsed;
            tbAction.Visibility = Visibility.Visible;

            if (brokerUser == null)
                brokerUser = new BrokerUser(this,
                   RequestListView,
                   ProgressText,
                   InstResources.ResourceStrings.ResourceManager,
                   InstResourcesCustom.ResourceStrings.ResourceManager);

            // Passing false reuses the existing list without repeating the failed request, so the
            // run continues after it.
            brokerUser.GetExistingRequestList( false );

            // broker user to run the existing request list
            if (brokerUser.RunBroker(true))
            {
                isChecking = true;
                CheckPassStack.Visibility = Visibility.Collapsed;
                RequestListView.Height = 380;
            }

            Window1 topWin = (Window1)System.Windows.Application.Current.MainWindow;
            ((ButtonPanel)topWin.ButtonFrame.Content).SetCancelText("BUTTON_TEXT_CANCEL");
        }

        /// <summary>
        /// Every panel and the action text are hidden first, so exactly one result panel is visible
        /// afterwards, chosen by passedMode.
        /// </summary>
        public void NotifyAllReqExecCompleted(XElement x)
        {
            isChecking = false;

            RequestListView.Height = 295;
            CheckWarningStack.Visibility = Visibility.Collapsed;
            CheckFailStack.Visibility = Visibility.Collapsed;
            CheckPassStack.Visibility = Visibility.Collapsed;
            CheckCancelStack.Visibility = Visibility.Collapsed;
            tbAction.Visibility = Visibility.Collapsed;

            // NotSet counts as success, for example when no request set a result mode during the
            // run.
            if (passedMode == PassedMode.Success || passedMode == PassedMode.NotSet)
            {
                CheckPassStack.Visibility = Visibility.Visible;
            }
            else if (passedMode == PassedMode.Warning)
            {
                CheckWarningStack.Visibility = Visibility.Visible;
            }
            else if (passedMode == PassedMode.Fail)
            {
                CheckFailStack.Visibility = Visibility.Visible;
                GlobalPropertyStore globalProp = (GlobalPropertyStore)System.Windows.Application.Current.Properties["GlobalProp"];

                // All four conditions must hold, and because && stops at the first false one, the
                // message box appears only when the global flag is set, the broker's continue
                // choice is true or unset, and the run did not end with a "StoppedOnFail" element.
                if(  globalProp.GlobalEnableContinueOnPreupgradeFailure &&
                     brokerUser.UserContinueNextRequestOnFail != false && // intentionally != false because UserContinueNextRequestOnFail is a nullable type
                     x.Name.LocalName != "StoppedOnFail" && 
                     MessageBox.Show(Application.Current.MainWindow, InstResources.ResourceStrings.Prepareforupgradecompletedwithunsucc, InstResources.ResourceStrings.Prepareforupgradeunsuccessfulsteps, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    ((Window1)Application.Current.MainWindow).AdminModeAutoContinueToNextPage();
                    // Returning here skips the admin-mode handling below, because the user already
                    // chose to continue.
                    return;
                }
            }
            else if (passedMode == PassedMode.UserCancelled)
            {
                CheckCancelStack.Visibility = Visibility.Visible;
            }

            Window1 topWindow = (Window1)Application.Current.MainWindow;
            // In admin mode no one can react to a failure, so a passing run advances on its own
            // and anything else logs an error and shuts the application down.
            if (topWindow.IsAdminMode() )
            {
                if( GetPassedMode() )
                    topWindow.AdminModeAutoContinueToNextPage();
                else
                {
                    GlobalLog.Log(GlobalLog.LogLevel.Error, "Some items failed in PreUpgradePage, Admin Install can not continue. Shutdown");
                    Application.Current.Shutdown();
                }
            }
            // Outside admin mode, a passing run also moves to the next page without the user
            // pressing Next.
            if (GetPassedMode() )
                topWindow.AdminModeAutoContinueToNextPage();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Window1 topWin = (Window1)System.Windows.Application.Current.MainWindow;
        }

        private void RequestListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection, for example while the list is being refilled, changes nothing
            // in the help pane.
            if (this.RequestListView.SelectedItem == null)
                return;

            RequestUI item = (RequestUI)this.RequestListView.SelectedItem;

            Window1 topWin = (Window1)System.Windows.Application.Current.MainWindow;
            // Only failed or warning items show their ReturnAttach help page, and any other status
            // resets the help page and hides the window.
            if (item.Status == RequestStatus.Failed || item.Status == RequestStatus.Warning)
            {
                topWin.SetHelpPage(item.ReturnAttach);
                topWin.HelpWindowVisibility = true;
            }
            else
            {
                topWin.SetHelpPage();
                topWin.HelpWindowVisibility = false;
            }
        }
    }
}
