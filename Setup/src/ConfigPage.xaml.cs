/*
 * Runs the configuration step of the setup wizard. On initialization it builds a preset request
 * list, hands it to a BrokerUser bound to RequestListView and ProgressInfoText, and starts the
 * broker. While the broker runs, isChecking is true and CanExecuteNextPage refuses to move on;
 * CanExecuteBackPage always refuses. NotifyAllReqExecCompleted clears that state and shows the
 * stack that matches passedMode. When it receives an AllRequestCompleted element, it also records
 * Configured=1 in the product's uninstall registry key. Retry and skip links restart the broker,
 * either from a fresh preset list or from the existing one. When Next is asked for after checking,
 * attributes from the global protected settings are merged into InstallInfo.xml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Microsoft.Win32;

namespace Installer
{
    /// <summary>
    /// The configuration page
    /// </summary>
    public partial class ConfigPage : BrokerUserPageBase, IBrokerUserPage, IPageInFrame
    {
        public const string STEP_NODE_NAME = "ConfigureStepName";

        //Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public ConfigPage()
        {
            // PageName is set before anything else so that Page_Initialized, which looks up the
            // page's configuration by PageName, finds it in place.
            PageName = "ConfigPage";

            InitializeComponent();

            // This runs after InitializeComponent because BrokerUser is given RequestListView and
            // ProgressInfoText, which are only assigned once the XAML has loaded. The same null
            // guard is repeated in Page_Initialized and in every retry or skip handler. Whichever
            // runs first creates the instance, and later ones reuse it.
            if (brokerUser == null)
            {
                // BrokerUser can be initiated in the constructor it could be initiated later on. 
                brokerUser = new BrokerUser(this, RequestListView, ProgressInfoText, InstResources.ResourceStrings.ResourceManager, InstResourcesCustom.ResourceStrings.ResourceManager);
            }

            // Any selection in the list is cleared again by an UnselectAll queued at Render
            // priority, so the current selection change finishes first. The clearing then raises
            // SelectionChanged again with no selected item.
            this.RequestListView.SelectionChanged += (obj, e) => { this.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => { RequestListView.UnselectAll(); })); };
        }

        /// <summary>
        /// Initializes this page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Initialized(object sender, EventArgs e)
        {
            // Set up properties
            GlobalPropertyStore gps = (GlobalPropertyStore)(Application.Current.Properties["GlobalProp"]);
            Window1 appWindow = (Window1)Application.Current.MainWindow;
            // xmlPageConfig holds this page's configuration, looked up on the main window by
            // PageName.
            xmlPageConfig = appWindow.PageConfig(PageName);
            ButtonPanel appButtons = (ButtonPanel)appWindow.ButtonFrame.Content;
            // Back is disabled at once; CanExecuteBackPage and NotifyAllReqExecCompleted keep it
            // disabled afterwards.
            appButtons.BackButton.IsEnabled = false;

            // The page starts with no result recorded; NotifyAllReqExecCompleted treats NotSet the
            // same as Success.
            passedMode = PassedMode.NotSet;

            if (brokerUser == null)
            {
                // BrokerUser can be initiated in the constructor it could be initiated later on. 
                brokerUser = new BrokerUser(this, RequestListView, ProgressInfoText, InstResources.ResourceStrings.ResourceManager, InstResourcesCustom.ResourceStrings.ResourceManager);
            }

            // The retry and skip links are Collapsed in XAML. The flags are remembered so that
            // ResetStackVisibility can show them again after NotifyAllReqExecCompleted hid them.
            if (gps.GlobalEnableRetryConfigurationStep)
            {
                retryConfigurationEnabled = true;
                retryHyperlink_1.Visibility = Visibility.Visible;
                retryHyperlink_2.Visibility = Visibility.Visible;
                retryHyperlink_3.Visibility = Visibility.Visible;
            }

            if (gps.GlobalEnableSkipConfigurationStep)
            {
                skipConfigurationEnabled = true;
                skipHyperlink_1.Visibility = Visibility.Visible;
                skipHyperlink_2.Visibility = Visibility.Visible;
                skipHyperlink_3.Visibility = Visibility.Visible;
            }

            // The preset list must be given to the broker before RunBroker is called;
            // RetryAllSteps_Click repeats this same pair of calls.
            XElement presetParm = GetPresetRequestListParm();
            brokerUser.PresetRequestList(presetParm);
            //ConfigureStepName from presetParm will be passed to RunBroker
            if (brokerUser.RunBroker())
            {
                // The page enters checking state only when RunBroker returns true. isChecking
                // blocks CanExecuteNextPage, the pass stack is hidden, and the list grows from
                // 295, its height while results show, to 380.
                isChecking = true;
                CheckPassStack.Visibility = Visibility.Hidden;

                RequestListView.Height = 380;
            }

            // Restore Setup Type
            if (gps.IsCurrentSetupType("Restore|RestoreDatabase|RestoreFiles"))
            {
                // Each setup-type block replaces the same seven captions with resource strings for
                // that operation. The blocks are independent ifs, so if more than one type
                // matched, the captions of the last matching block would remain. Every block uses
                // the shared Configpage_startagain text.
                tbConfigureSystem.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_restoresystem",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbCancel.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_restorecancel",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfigComplete.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_restorecomplete",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfigFail.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_restorefailed",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfigNext.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_restoresuccessful",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbStartAgain.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_startagain",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfiguringSystem.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_restoreinprogress",
                    System.Globalization.CultureInfo.CurrentUICulture);
            }

            // Backup Setup Type
            if (gps.IsCurrentSetupType("Backup|BackupDatabase|BackupFiles"))
            {
                tbConfigureSystem.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_backupsystem",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbCancel.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_backupcancel",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfigComplete.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_backupcomplete",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfigFail.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_backupfailed",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfigNext.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_backupsuccessful",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbStartAgain.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_startagain",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfiguringSystem.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_backupinprogress",
                    System.Globalization.CultureInfo.CurrentUICulture);
            }

            // Export Subscriptions Setup Type
            if (gps.IsCurrentSetupType("ExportSubscriptions"))
            {
                tbConfigureSystem.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_exportsystem",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbCancel.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_exportcancel",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfigComplete.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_exportcomplete",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfigFail.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_exportfailed",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfigNext.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_exportsuccessful",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbStartAgain.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_startagain",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfiguringSystem.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_exportinprogress",
                    System.Globalization.CultureInfo.CurrentUICulture);
            }

            // Import Subscriptions Setup Type
            if (gps.IsCurrentSetupType("ImportSubscriptions"))
            {
                tbConfigureSystem.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_importsystem",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbCancel.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_importcancel",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfigComplete.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_importcomplete",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfigFail.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_importfailed",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfigNext.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_importsuccessful",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbStartAgain.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_startagain",
                    System.Globalization.CultureInfo.CurrentUICulture);
                tbConfiguringSystem.Text = InstResources.ResourceStrings.ResourceManager.GetString("Configpage_importinprogress",
                    System.Globalization.CultureInfo.CurrentUICulture);
            }
        }
        /// <summary>
        /// Event triggered when the Retry All Steps link is selected.
        /// Resets all request status and restarts all tasks.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RetryAllSteps_Click(object sender, RoutedEventArgs e)
        {
            // All result stacks are hidden and the enabled retry and skip links are shown again
            // before the broker restarts. passedMode is set back to NotSet, so the new run starts
            // with no recorded result.
            ResetStackVisibility();

            if (brokerUser == null)
            {
                // BrokerUser can be initiated in the constructor it could be initiated later on. 
                brokerUser = new BrokerUser(this, RequestListView, ProgressInfoText, InstResources.ResourceStrings.ResourceManager, InstResourcesCustom.ResourceStrings.ResourceManager);
            }

            // Unlike the failed-step handlers, this rebuilds the request list from the preset
            // parameters, so every request is run again from the start.
            XElement presetParm = GetPresetRequestListParm();
            brokerUser.PresetRequestList(presetParm);
            //ConfigureStepName from presetParm will be passed to RunBroker
            if (brokerUser.RunBroker())
            {
                isChecking = true;

                CheckPassStack.Visibility = Visibility.Hidden;

                RequestListView.Height = 380;
            }

            // The cancel button gets its normal caption back, replacing the Exit caption that
            // NotifyAllReqExecCompleted sets after a failure.
            ButtonPanel cancelTextSetter = (ButtonPanel)((Window1)Application.Current.MainWindow).ButtonFrame.Content;
            cancelTextSetter.SetCancelText("BUTTON_TEXT_CANCEL");
        }

        /// <summary>
        /// Resets stack visibility on the Configpage, and the mode, so that RunBroker also runs
        /// again after a warning.
        /// </summary>
        private void ResetStackVisibility()
        {
            passedMode = PassedMode.NotSet;
            CheckWarningStack.Visibility = Visibility.Hidden;
            CheckFailStack.Visibility = Visibility.Hidden;
            CheckPassStack.Visibility = Visibility.Hidden;
            CheckCancelStack.Visibility = Visibility.Hidden;

            // NotifyAllReqExecCompleted hides the in-progress caption; it is shown again here for
            // the next run.
            tbConfiguringSystem.Visibility = Visibility.Visible;

            // A link is shown only when its global flag was recorded in Page_Initialized, so this
            // never reveals links that the XAML left collapsed.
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

        /// <summary>
        /// Event triggered when the Retry Failed Step link is selected.
        /// Resets the status of the failed request and restarts it.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RetryFailedStep_Click(object sender, RoutedEventArgs e)
        {
            ResetStackVisibility();

            if (brokerUser == null)
            {
                // BrokerUser can be initiated in the constructor it could be initiated later on. 
                brokerUser = new BrokerUser(this, RequestListView, ProgressInfoText, InstResources.ResourceStrings.ResourceManager, InstResourcesCustom.ResourceStrings.ResourceManager);
            }

            // This reuses the broker's current request list instead of building a new preset list.
            // The true argument is the only difference from SkipFailedStep_Click, which passes
            // false.
            brokerUser.GetExistingRequestList(true);
            // On success, passedMode is restored from lastPassedMode, which is read after
            // isChecking has been set; SkipFailedStep_Click reads it before setting isChecking.
            if (brokerUser.RunBroker(true))
            {
                isChecking = true;
                passedMode = lastPassedMode;
                CheckPassStack.Visibility = Visibility.Hidden;
                RequestListView.Height = 380;
            }

            ButtonPanel cancelTextSetter = (ButtonPanel)((Window1)Application.Current.MainWindow).ButtonFrame.Content;
            cancelTextSetter.SetCancelText("BUTTON_TEXT_CANCEL");
        }

        /// <summary>
        /// Event triggered when the Skip Failed Step link is selected.
        /// Skips the failed request by marking it as Passed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SkipFailedStep_Click(object sender, RoutedEventArgs e)
        {
            ResetStackVisibility();

            if (brokerUser == null)
            {
                // BrokerUser can be initiated in the constructor it could be initiated later on. 
                brokerUser = new BrokerUser(this, RequestListView, ProgressInfoText, InstResources.ResourceStrings.ResourceManager, InstResourcesCustom.ResourceStrings.ResourceManager);
            }

            // Passing false here, where RetryFailedStep_Click passes true, is what tells skipping
            // apart from retrying over the existing request list.
            brokerUser.GetExistingRequestList(false);
            if (brokerUser.RunBroker(true))
            {
                // The mode from before the failed request is put back after isChecking is set,
                // so the skipped request counts as passed.
                PassedMode currentPassedMode = lastPassedMode;
                isChecking = true;
                passedMode = currentPassedMode;
                CheckPassStack.Visibility = Visibility.Hidden;
                RequestListView.Height = 380;
            }

            ButtonPanel cancelTextSetter = (ButtonPanel)((Window1)Application.Current.MainWindow).ButtonFrame.Content;
            cancelTextSetter.SetCancelText("BUTTON_TEXT_CANCEL");
        }

        /// <summary>
        /// This ends the checking state and turns passedMode into the visible result. Success and
        /// NotSet show the pass stack, and Warning shows the warning stack. Fail shows the fail
        /// stack and sets the cancel button to Exit, and UserCancelled shows the cancel stack. Any
        /// other value is logged and thrown. The x element is examined only at the end.
        /// </summary>
        public void NotifyAllReqExecCompleted(XElement x)
        {
            Window1 appWindow = (Window1)Application.Current.MainWindow;
            ButtonPanel appButtons = (ButtonPanel)appWindow.ButtonFrame.Content;

            // Clearing isChecking lets CanExecuteNextPage answer from GetPassedMode again. The
            // list shrinks to 295 to make room for a result stack.
            isChecking = false;
            appButtons.BackButton.IsEnabled = false;
            CheckPassStack.Visibility = Visibility.Visible;

            RequestListView.Height = 295;

            // All result stacks and the in-progress caption are hidden first, so that exactly one
            // result stack is made visible below.
            CheckWarningStack.Visibility = Visibility.Hidden;
            CheckFailStack.Visibility = Visibility.Hidden;
            CheckPassStack.Visibility = Visibility.Hidden;
            CheckCancelStack.Visibility = Visibility.Hidden;
            tbConfiguringSystem.Visibility = Visibility.Hidden;

            // The skip links stay visible only when skipping is enabled and the broker allows
            // skipping the next request. The retry block below follows the same rule.
            if (skipConfigurationEnabled && !brokerUser.UserSkipNextRequest)
            {
                skipHyperlink_1.Visibility = Visibility.Hidden;
                skipHyperlink_2.Visibility = Visibility.Hidden;
                skipHyperlink_3.Visibility = Visibility.Hidden;
            }

            if (retryConfigurationEnabled && !brokerUser.UserRetryNextRequest)
            {
                retryHyperlink_1.Visibility = Visibility.Hidden;
                retryHyperlink_2.Visibility = Visibility.Hidden;
                retryHyperlink_3.Visibility = Visibility.Hidden;
            }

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
                ButtonPanel cancelTextSetter = (ButtonPanel)((Window1)Application.Current.MainWindow).ButtonFrame.Content;
                cancelTextSetter.SetCancelText("Exit");
            }
            else if (passedMode == PassedMode.UserCancelled)
            {
                CheckCancelStack.Visibility = Visibility.Visible;
            }
            else
            {
                // This branch is reached for any PassedMode value other than the five handled
                // above. The exception stops the method before the admin-mode and registry steps.
                GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, "New passedMode is found, not handled yet. A Not Implemented Exception will to throw. the passed mode is " + passedMode.ToString());
                throw new NotImplementedException("New passedMode is found, not handled yet. A Not Implemented Exception will to throw. the passed mode is " + passedMode.ToString());
            }

            // In admin mode the application is shut down whatever the result; a failed
            // GetPassedMode only adds an error log entry first.
            if (appWindow.IsAdminMode())
            {
                // if AdminMode, after broker op done, just shutdonw anyway. Pass or Failed doesn't matter.
                if (!GetPassedMode())
                {
                    GlobalLog.Log(GlobalLog.LogLevel.ERROR, "Some items failed in Config, Admin Install can not continue. Shutdown");
                }
                Application.Current.Shutdown();
            }

            // Only an element named AllRequestCompleted marks configuration as done; a null x or
            // any other name leaves the registry untouched.
            if (x != null && x.Name == "AllRequestCompleted")
            {
                GlobalPropertyStore gps = (GlobalPropertyStore)(Application.Current.Properties["GlobalProp"]);
                // For example, an uninstall root R and a product name P give the key R\P under
                // HKEY_LOCAL_MACHINE, which is opened writable so the value can be set.
                string regKeyPath = gps.GlobalRegistryUninstallRoot + "\\" + gps.GlobalInstallProductName;
                RegistryKey top = Registry.LocalMachine.OpenSubKey(regKeyPath, true);
                // OpenSubKey returns null when the key does not exist; in that case nothing is
                // written and only a warning is logged.
                if (top != null)
                {
                    //set the value to Config done (which is 1) to Uninstall reg Key. This is to indicate if the Uninstall should have files or data to uninstall.
                    top.SetValue("Configured", 1, RegistryValueKind.DWord);
                    top.Close();
                }
                else
                {
                    GlobalLog.Log(GlobalLog.LogLevel.WARNING, "Configuration Completed, but Uninstall reg key not found.");
                }
            }
        }

        /// <summary>
        /// Determines whether the back page request can be executed
        /// </summary>
        /// <returns>Always returns false</returns>
        public override bool CanExecuteBackPage()
        {
            // Both buttons are disabled each time this check runs, and the answer is always false,
            // so this page never navigates back.
            ButtonPanel appButtons = (ButtonPanel)((Window1)Application.Current.MainWindow).ButtonFrame.Content;
            appButtons.NextButton.IsEnabled = false;
            appButtons.BackButton.IsEnabled = false;
            return false;
        }

        /// <summary>
        /// Determines whether the next page can be displayed
        /// </summary>
        /// <returns>False while checking, otherwise whether the configuration passed</returns>
        public override bool CanExecuteNextPage()
        {
            // While the broker runs, navigation is refused and both buttons are disabled.
            if (isChecking)
            {
                ButtonPanel appButtons = (ButtonPanel)((Window1)Application.Current.MainWindow).ButtonFrame.Content;
                appButtons.NextButton.IsEnabled = false;
                appButtons.BackButton.IsEnabled = false;
                return false;
            }

            // Once checking has ended, InstallInfo.xml is updated before the result is returned,
            // so the file is written even when GetPassedMode returns false.
            UpdateInstallInfoXml();
            return GetPassedMode();

        }

        private void RequestListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected item is null whenever the selection is cleared, including by the
            // UnselectAll queued in the constructor; the help pane is left unchanged then.
            if (RequestListView.SelectedItem == null)
            { return; }

            RequestUI selected = (RequestUI)RequestListView.SelectedItem;
            Window1 appWindow = (Window1)Application.Current.MainWindow;
            // A failed or warning request opens the help pane on the page given by its
            // ReturnAttach; any other status resets the help page and hides the pane.
            if (selected.Status == RequestStatus.Failed || selected.Status == RequestStatus.Warning)
            {
                appWindow.SetHelpPage(selected.ReturnAttach);
                appWindow.HelpWindowVisibility = true;
            }
            else
            {
                appWindow.SetHelpPage();
                appWindow.HelpWindowVisibility = false;
            }

        }

        private void UpdateInstallInfoXml()
        {
            // The store is read with as and a null check, so a missing or wrongly typed store
            // skips the update instead of throwing.
            GlobalPropertyStore gps = (Application.Current.Properties["GlobalProp"]) as GlobalPropertyStore;
            if (gps == null)
            { return; }

            XElement xCurrInstallGlobal = gps.GlobalProtected;
            // For example, a program files folder C:\PF and a brand name B give
            // C:\PF\Uninst_B\InstallInfo.xml. If that file is absent, nothing is written.
            string xmlInfo = Path.Combine(gps.GlobalProgramFileFolder, "Uninst_" + gps.GlobalBrandProductName, "InstallInfo.xml");

            if (!File.Exists(xmlInfo))
            {
                return;
            }

            XElement xInstallInfo = XElement.Load(xmlInfo);
            XElement xInstInfoInstGlobal = xInstallInfo.Element("InstallGlobal");
            var xCurrInstallGlobalAttribs = xCurrInstallGlobal.Attributes();
            if (xInstInfoInstGlobal != null)
            {
                // Only attributes missing from the file are added, so values already in the file
                // win. For example, file A=1 with protected A=2 and B=3 gives A=1 and B=3.
                var toAdd = from a in xCurrInstallGlobalAttribs where xInstInfoInstGlobal.Attribute(a.Name) == null select a;
                foreach (XAttribute a in toAdd)
                {
                    xInstInfoInstGlobal.Add(new XAttribute(a.Name, a.Value));
                }
            }
            // Every InstallGlobal element anywhere in the tree is removed, and the merged one is
            // added back as the last child of the root, leaving a single InstallGlobal. If the
            // file had none, xInstInfoInstGlobal is null, Add ignores it, and the file is saved
            // without one.
            xInstallInfo.Descendants("InstallGlobal").Remove();
            xInstallInfo.Add(xInstInfoInstGlobal);
            xInstallInfo.Save(xmlInfo);
        }
    }
}
