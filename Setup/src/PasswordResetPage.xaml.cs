/*
 * Runs a list of broker requests for a password reset inside the installer frame and shows whether
 * they passed, passed with warnings, failed or were cancelled. Page_Initialized loads the request
 * list, turns on the retry and skip links that the global settings allow, and starts the broker.
 * The broker then reports back through NotifyAllReqExecCompleted, which picks the result message
 * from passedMode. The retry and skip links reset the message area and run the broker again,
 * either on the full list or on the existing list. When the global action is the password reset
 * itself, this is the last page: Next becomes Close, and Back and Cancel are turned off.
 */
using System;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;


namespace Installer
{
    public partial class PasswordResetPage : BrokerUserPageBase, IBrokerUserPage, IPageInFrame
    {
        public const string STEP_NODE_NAME = "ResetPasswordStepName";

        /// <summary>
        /// Main window, set in Page_Initialized; SetupNavigation reads its ButtonFrame, so it
        /// cannot be called before that handler has run.
        /// </summary>
        Window1 _mainFrame;
        /// <summary>
        /// True only when the global action is "PasswordReset"; it makes Next and Cancel close the
        /// application instead of moving to another page.
        /// </summary>
        bool _isLastPage;

        /// <summary>
        /// The broker may be created either here or in Page_Initialized, whichever finds it null
        /// first. Every later path checks for null again before using it.
        /// </summary>
        public PasswordResetPage()
        {
            PageName = "PasswordResetPage";
            InitializeComponent();

            if (brokerUser == null)
            {

                brokerUser = new BrokerUser(
                        this,
                        this.RequestListView,
                        this.ProgressText,
                        InstResources.ResourceStrings.ResourceManager,
                        InstResourcesCustom.ResourceStrings.ResourceManager
                        );
            }

            // The list is for display only. Each selection is undone on the dispatcher at Render
            // priority, after the current selection change has finished. The SelectionChanged
            // event raised by UnselectAll then has a null SelectedItem.
            RequestListView.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(
                delegate(object obj, SelectionChangedEventArgs e) 
                {
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(delegate
                    {               
                        this.RequestListView.UnselectAll();
                        
                    }));
                
                }
                );
        }

        private void Page_Initialized(object sender, EventArgs e)
        {
            // The cast assumes the application stored a GlobalPropertyStore under "GlobalProp"
            // before this page was initialized.
            GlobalPropertyStore globalProperties = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            _mainFrame = (Window1)Application.Current.MainWindow;
            _mainFrame.HelpWindowVisibility = false;
            xmlPageConfig = _mainFrame.PageConfig(PageName);
            // Start from NotSet so that a run with no reported outcome still shows the pass
            // message in NotifyAllReqExecCompleted.
            passedMode = PassedMode.NotSet;

            if (brokerUser == null)
            {

                brokerUser = new BrokerUser(
                        this,
                        this.RequestListView,
                        this.ProgressText,
                        InstResources.ResourceStrings.ResourceManager,
                        InstResourcesCustom.ResourceStrings.ResourceManager
                        );
            }

            // The two flags are kept in fields so that ResetStackVisibility and
            // NotifyAllReqExecCompleted can show the links again later, or hide them.
            if (globalProperties.GlobalEnableRetryConfigurationStep)
            {
                retryConfigurationEnabled = true;
                retryHyperlink_1.Visibility = Visibility.Visible;
                retryHyperlink_2.Visibility = Visibility.Visible;
                retryHyperlink_3.Visibility = Visibility.Visible;
            }
            if (globalProperties.GlobalEnableSkipConfigurationStep)
            {
                skipConfigurationEnabled = true;
                skipHyperlink_1.Visibility = Visibility.Visible;
                skipHyperlink_2.Visibility = Visibility.Visible;
                skipHyperlink_3.Visibility = Visibility.Visible;
            }
            //Populates the Request list:
            XElement parm = GetPresetRequestListParm();
            // The list has to be preset before RunBroker, which runs the requests in it.
            brokerUser.PresetRequestList(parm);

            //If this configuration page is used as the last page, the next button is used as a close button
            if (globalProperties.GlobalAction == "PasswordReset")
            {
                this._isLastPage = true;
                // Passing false turns Next into a disabled Close button. NotifyAllReqExecCompleted
                // enables it when the run ends.
                SetupNavigation(false);
            }


            // If the broker starts, the pass message is hidden and the list grows to 380 while the
            // requests run. NotifyAllReqExecCompleted shrinks it to 295 to make room for the
            // result message.
            if (brokerUser.RunBroker())
            {
                passedMode = PassedMode.NotSet;
                CheckPassStack.Visibility = Visibility.Collapsed;
                RequestListView.Height = 380;

            }



        }

        

        #region MainFrame

        /// <summary>
        /// Used only on the last page. Back is disabled and Cancel is hidden, and Next is
        /// relabelled Close. The argument only decides whether Close can be clicked: false while
        /// requests run, true after they finish.
        /// </summary>
        private void SetupNavigation(bool enableCloseButton)
        {
            ButtonPanel buttonPanel = (ButtonPanel)this._mainFrame.ButtonFrame.Content;
            buttonPanel.BackButton.IsEnabled = false;
            buttonPanel.NextButton.IsEnabled = enableCloseButton;
            buttonPanel.SetNextText("Close");
            buttonPanel.CancelButton.Visibility = Visibility.Hidden;

        }
        #endregion


        #region Navigation button control

        #region LinkClick events

        /// <summary>
        /// Rebuilds the whole request list from the preset parameters and runs all of it again,
        /// rather than reusing the existing list as the other two links do.
        /// </summary>
        private void RetryAllSteps_Click(object sender, RoutedEventArgs e)
        {
            ResetStackVisibility();
            // Only the last page turns Next into Close; elsewhere the buttons stay as they are.
            if (this._isLastPage)
            {
                SetupNavigation(false);
            }
            if (brokerUser == null)
            {

                brokerUser = new BrokerUser(
                        this,
                        this.RequestListView,
                        this.ProgressText,
                        InstResources.ResourceStrings.ResourceManager,
                        InstResourcesCustom.ResourceStrings.ResourceManager
                        );
            }
            XElement parm = GetPresetRequestListParm();
            brokerUser.PresetRequestList(parm);



            if (brokerUser.RunBroker())
            {
                // Unlike the other two links, no saved mode is restored here, so the full rerun
                // starts from the mode that ResetStackVisibility cleared.
                isChecking = true;
                CheckPassStack.Visibility = Visibility.Collapsed;
                RequestListView.Height = 380;
            }
        }

        /// <summary>
        /// Hides every result message and shows the wait text again; the retry and skip links are
        /// re-shown when enabled, as NotifyAllReqExecCompleted may have hidden them. The mode is
        /// cleared so that RunBroker also runs again after a warning.
        /// </summary>
        private void ResetStackVisibility()
        {
            passedMode = PassedMode.NotSet;
            CheckWarningStack.Visibility = Visibility.Collapsed;
            CheckFailStack.Visibility = Visibility.Collapsed;
            CheckPassStack.Visibility = Visibility.Collapsed;
            CheckCancelStack.Visibility = Visibility.Collapsed;
            tbAction.Visibility = Visibility.Visible;
            if (skipConfigurationEnabled)
            {
                skipHyperlink_1.Visibility = Visibility.Visible;
                skipHyperlink_2.Visibility = Visibility.Visible;
                skipHyperlink_3.Visibility = Visibility.Visible;
            }
            if (retryConfigurationEnabled)
            {
                retryHyperlink_1.Visibility = Visibility.Visible;
                retryHyperlink_2.Visibility = Visibility.Visible;
                retryHyperlink_3.Visibility = Visibility.Visible;
            }
        }

        private void RetryFailedStep_Click(object sender, RoutedEventArgs e)
        {


            ResetStackVisibility();
            if (this._isLastPage)
            {
                SetupNavigation(false);
            }
            if (brokerUser == null)
            {
                brokerUser = new BrokerUser(
                        this,
                        this.RequestListView,
                        this.ProgressText,
                        InstResources.ResourceStrings.ResourceManager,
                        InstResourcesCustom.ResourceStrings.ResourceManager
                        );
            }

            // Passing true continues from the existing list and retries the failed request.
            // SkipFailedStep_Click passes false to step past that request instead.
            brokerUser.GetExistingRequestList(true);


            // RunBroker(true) runs the existing list rather than a fresh one.
            if (brokerUser.RunBroker(true))
            {
                isChecking = true;
                // The mode saved before the failure is restored after isChecking is set, so
                // requests that passed earlier keep their outcome.
                this.passedMode = this.lastPassedMode;
                CheckPassStack.Visibility = Visibility.Collapsed;
                RequestListView.Height = 380;
            }
        }

        private void SkipFailedStep_Click(object sender, RoutedEventArgs e)
        {
            ResetStackVisibility();
            if (this._isLastPage)
            {
                SetupNavigation(false);
            }

            if (brokerUser == null)
            {
                brokerUser = new BrokerUser(
                        this,
                        this.RequestListView,
                        this.ProgressText,
                        InstResources.ResourceStrings.ResourceManager,
                        InstResourcesCustom.ResourceStrings.ResourceManager
                        );
            }

            brokerUser.GetExistingRequestList(false);


            if (brokerUser.RunBroker(true))
            {
                // The mode from before the skipped request is put back after isChecking is set, so
                // the skipped request counts as passed.
                BrokerUserPageBase.PassedMode tempMode = this.lastPassedMode;
                isChecking = true;
                this.passedMode = tempMode;
                CheckPassStack.Visibility = Visibility.Collapsed;
                RequestListView.Height = 380;
            }
        }
        #endregion


        #endregion


        /// <summary>
        /// Success and Warning both let the user move on, and the help window is closed when they
        /// do. Fail, UserCancelled and NotSet block navigation.
        /// </summary>
        public override bool GetPassedMode()
        {
            if ((passedMode == PassedMode.Success || passedMode == PassedMode.Warning))
            {
                ((Window1)Application.Current.MainWindow).HelpWindowVisibility = false;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Called when all requests have run; it shows exactly one result message for the current
        /// passedMode.
        /// </summary>
        public void NotifyAllReqExecCompleted(XElement x)
        {
            RequestListView.Height = 295;
            CheckWarningStack.Visibility = Visibility.Collapsed;
            CheckFailStack.Visibility = Visibility.Collapsed;
            CheckPassStack.Visibility = Visibility.Collapsed;
            CheckCancelStack.Visibility = Visibility.Collapsed;
            tbAction.Visibility = Visibility.Collapsed;
            // The skip links stay visible only while the broker still allows the next request to
            // be skipped. The retry links below follow the same rule.
            if (skipConfigurationEnabled && (!brokerUser.UserSkipNextRequest))
            {
                skipHyperlink_1.Visibility = Visibility.Collapsed;
                skipHyperlink_2.Visibility = Visibility.Collapsed;
                skipHyperlink_3.Visibility = Visibility.Collapsed;
            }
            if (retryConfigurationEnabled && (!brokerUser.UserRetryNextRequest))
            {
                retryHyperlink_1.Visibility = Visibility.Collapsed;
                retryHyperlink_2.Visibility = Visibility.Collapsed;
                retryHyperlink_3.Visibility = Visibility.Collapsed;
            }
            // NotSet counts as a pass, so a run that never recorded an outcome shows the pass
            // message.
            if ((passedMode == PassedMode.Success) || (passedMode == PassedMode.NotSet))
            {
                //Checks passed
                CheckPassStack.Visibility = Visibility.Visible;



            }
            else if (passedMode == PassedMode.Warning)
            {
                //Checks passed with warnings
                CheckWarningStack.Visibility = Visibility.Visible;

            }
            else if (passedMode == PassedMode.Fail)
            { //Checks failed
                CheckFailStack.Visibility = Visibility.Visible;


            }
            else if (passedMode == PassedMode.UserCancelled)
            {
                CheckCancelStack.Visibility = Visibility.Visible;
            }
            else
            {
                // Any other mode is logged and then thrown as NotImplementedException, so a new
                // mode value stops the page here instead of leaving no message shown.
                InstallerUtil.GlobalLog.Log(this, InstallerUtil.GlobalLog.LogLevel.Error, "New passedMode is found, not handled yet. A Not Implemented Exception will to throw. the passed mode is " + passedMode.ToString());
                throw new NotImplementedException("New passedMode is found, not handled yet. A Not Implemented Exception will to throw. the passed mode is " + passedMode.ToString());

            }
            if (this._isLastPage)
            {
                // Once the run has finished, the Close button on the last page can be clicked.
                SetupNavigation(true);

            }
        }


        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Window1 mainFrame = (Window1)Application.Current.MainWindow;


        }
        public override bool CanExecuteBackPage()
        {
            // This page never allows going back.
            return false;
        }

        public override bool CanExecuteNextPage()
        {
            // GetPassedMode is called first even on the last page, so the help window is hidden
            // after a pass. On the last page the window is then closed and false is returned, so
            // no navigation follows.
            bool result = GetPassedMode();
            if (_isLastPage)
            {
                Application.Current.MainWindow.Close();
                result = false;
            }
            return result;

        }

        public override bool CanCancel()
        {
            // On the last page, Cancel shuts the whole application down and returns false so the
            // frame takes no further cancel action.
            if (_isLastPage)
            {
                Application.Current.Shutdown();
                return false;
            }
            return true;
        }

        private void RequestListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RequestListView.SelectedItem != null)
            {
                RequestUI SelectedValue = (RequestUI)RequestListView.SelectedItem;
                Window1 mainFrame = (Window1)Application.Current.MainWindow;
                // Failed and warning requests open their attached help content from ReturnAttach.
                // Any other status resets the help page and hides it.
                if (SelectedValue.Status == RequestStatus.Failed || SelectedValue.Status == RequestStatus.Warning)
                {
                    mainFrame.SetHelpPage(SelectedValue.ReturnAttach);
                    mainFrame.HelpWindowVisibility = true;
                }
                else
                {
                    mainFrame.SetHelpPage();
                    mainFrame.HelpWindowVisibility = false;
                }
            }
        }

    }
}
