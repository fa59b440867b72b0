namespace Installer
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Animation;
    using System.Windows.Navigation;
    using System.Xml.Linq;
    using Installer.InstallerUtil;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using InstResources;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// This is the main frame of the UI
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// This is a flag to indicate whether there is a previous installation in the system
        /// </summary>
        private bool prevInstallExists;

        /// <summary>
        /// This is a global xml element which is setup.xml
        /// </summary>
        public XElement xmlConfig;

        /// <summary>
        /// This flag indication whether the help window is visible or not, this can be refresh each time we get in a new page
        /// </summary>
        private bool helpWindowVisibility;

        /// <summary>
        /// Set once the user has confirmed the exit; the window's closing during the shutdown then asks nothing more
        /// </summary>
        private bool shuttingDown;

        /// <summary>
        /// The frame's navigation failure handler, replaced on each navigation so only one is attached
        /// </summary>
        private NavigationFailedEventHandler navigationFailed;

        /// <summary>
        /// This is the empty constructor for the constructor
        /// We need to make sure all the flag is correctly load before everything starts
        /// </summary>
        public Window1()
        {
            App application = (App)Application.Current;
            if (!application.StartupOK)
            {
                Application.Current.Shutdown(1);
                return;
            }

            this.prevInstallExists = application.PrevInstall;
            this.xmlConfig = Application.Current.Properties["ConfigXml"] as XElement;
            if (this.xmlConfig == null)
            {
                Application.Current.Shutdown(1);
                return;
            }

            this.InitializeComponent();

            application.MainWindow = this;
        }

        /// <summary>
        /// This is a flag to control the flow of our GUI
        /// We have a new flow: Administration mode -> Customer mode
        /// </summary>
        public GlobalFlowControl globalFlowControl = new GlobalFlowControl(false);

        /// <summary>
        /// This function is to see whether we are currently running the install in administrator mode
        /// </summary>
        /// <returns>If only if we are in Administrator mode, we will return true, otherwise we will return false</returns>
        public bool IsAdminMode()
        {
            return Application.Current.Properties["AdminInstall"] != null;
        }

        /// <summary>
        /// This function is to set and see whether we should show the help screen or not.
        /// </summary>      
        public bool HelpWindowVisibility
        {
            get
            {
                return helpWindowVisibility;
            }

            set
            {                
                if (value != helpWindowVisibility)
                {
                    helpWindowVisibility = value;
                    if (helpWindowVisibility)
                    {
                        DoubleAnimation anim = new DoubleAnimation() { From = Width, To = Width + 230, Duration = TimeSpan.FromSeconds(0.1) };
                        this.BeginAnimation(FrameworkElement.WidthProperty, anim);
                    }
                    else
                    {
                        DoubleAnimation anim = new DoubleAnimation() { From = Width, To = Width - 230, Duration = TimeSpan.FromSeconds(0.1) };
                        this.BeginAnimation(FrameworkElement.WidthProperty, anim);
                    }
                }
            }
        }

        /// <summary>
        /// This function gives a page configuration element using the XML configuration file
        /// </summary>
        /// <param name="pageName">pageName is the name of the input pageName, we use this name to lookup the page configuration element</param>
        /// <returns>If we got the element, this function will returns a page configuration XElement otherwise returns null.</returns>
        public XElement PageConfig(string pageName)
        {
            try
            {
                return (from p in xmlConfig.Elements("Page") where p.Attribute("Name").Value == pageName select p).FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }        

        /// <summary>
        /// This is the initial event of the loaded frame.
        /// It runs the initialization requests, navigates to the first page and checks the basic prerequisites.
        /// </summary>
        /// <param name="sender">the function caller object</param>
        /// <param name="e">this is the event argument we get</param>
        private void MainFrame_Loaded(object sender, RoutedEventArgs e)
        {
            // The frames navigate to their pages after the window has loaded; the start waits for them.
            if (this.ButtonFrame.Content == null || this.StepPanelFrame.Content == null || this.HelpFrame.Content == null)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() => this.MainFrame_Loaded(sender, e)));
                return;
            }

            this.Topmost = false;
            this.ResetButtonText();

            this.RunInitializeRequests();
            this.globalFlowControl.InitGlobalFlowControl();

            string outPage = string.Empty;
            string initPage = this.UpdateStepPanel(0, out outPage);

            this.NaviToPage(initPage, outPage);

            // update help screen to relevant context sensitive help
            SetHelpPage();

            this.CheckBasicPrereqs();          
        }

        #region EventHandler

        /// <summary>
        /// This is the initialized event for the frame
        /// It sets the window title and the default validation flags.
        /// </summary>
        /// <param name="sender">the function caller object</param>
        /// <param name="e">this is the event argument we get</param>
        private void MainFrame_Initialized(object sender, EventArgs e)
        {
            if (xmlConfig == null)
            {
                return;
            }

            GlobalPropertyStore glbProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            Title = glbProp.GlobalBrandProductTitle;

            glbProp.GlobalValidUser = true;
            glbProp.GlobalLocalUser = true;
            glbProp.GlobalValidOperatingSystem = true;           

            this.xmlConfig = Application.Current.Properties["ConfigXml"] as XElement;
            if (this.xmlConfig == null)
            {
                throw new InvalidOperationException("xmlConfig should not be null. If it is null, Application.Start_Up should show error and stop before");
            }
        }        

        /// <summary>
        /// This is the function to navigate the navigation window to a certain page
        /// </summary>
        /// <param name="uri">uri is the URI of the page, the URI is provided in the xmlConfig file. You can lookup in setup.xml</param>
        /// <param name="newPageName">newPageName is the current new page name, it should follow the format in the setup.xml</param>
        private void NaviToPage(string uri, string newPageName)
        {
            this.NavPageFrame.Source = new Uri(uri, UriKind.Relative);

            var ss = this.NavPageFrame.NavigationService;

            this.SetHelpPage();

            ss.NavigationFailed -= this.navigationFailed;
            this.navigationFailed = (s, e) =>
            {
                e.Handled = true;
                this.NavPageFrame.Source = null;

                var errorMsg = string.Format("Navigation to {0} failed. \r\nPossible reason is the setup.xml has wrong Uri which doesn't exist in the application. \r\nThis application cannot continue. Please click 'OK' and the installer will close\r\nError message is : {1}", e.Uri.OriginalString, e.Exception.Message);
                Dispatcher.BeginInvoke(
                    new Action<string>(msg =>
                    {
                        if (MessageBox.Show(msg, "STOP!", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                        {
                            Application.Current.Shutdown();
                        }
                    }),
                    errorMsg);
            };
            ss.NavigationFailed += this.navigationFailed;
        }

        /// <summary>
        /// This function is for the backward button, we will call this function each time we click the backward button in the button frame
        /// </summary>
        /// <param name="sender">the function caller object</param>
        /// <param name="e">this is the event argument we get</param>
        private void BackButtonClick(object sender, ExecutedRoutedEventArgs e)
        {
            IPageInFrame current = (IPageInFrame)this.NavPageFrame.NavigationService.Content;
            if (Keyboard.GetKeyStates(Key.H) != KeyStates.Down && !current.CanExecuteBackPage())
            {
                return;
            }

            string newPageName = string.Empty;
            string newPage = this.UpdateStepPanel(-1, out newPageName);

            if (newPage != null)
            {
                this.ResetButtonText();
                this.NaviToPage(newPage, newPageName);
            }
        }

        /// <summary>
        /// This is a callback function to handle the close button's event - put some hook here
        /// </summary>
        /// <param name="sender">the function caller object</param>
        /// <param name="e">this is the event argument we get</param>
        private void MainFrame_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this.shuttingDown)
            {
                return;
            }

            IPageInFrame currentPage = (IPageInFrame)this.NavPageFrame.NavigationService.Content;
            if (currentPage == null)
            {
                e.Cancel = true;
                return;
            }            

            if (currentPage.CanCancel() && MessageBox.Show(LocalizationString.GetGeneralString("ConfirmExit"), Application.Current.MainWindow.Title, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                App application = (App)Application.Current;
                application.SaveStatusToRegistry();

                e.Cancel = false;
                this.shuttingDown = true;
                application.Shutdown();
            }

            e.Cancel = true;
        }
        
        /// <summary>
        /// This function is to auto continue in to the next page.
        /// This function is to handle the automatically continuesly installation
        /// if there is a administration mode, and we cannot run these two apps in parallel,
        /// we will automatically continue them one by one
        /// </summary>
        public void AdminModeAutoContinueToNextPage()
        {
            string newPageName = string.Empty;
            string newPage = this.UpdateStepPanel(1, out newPageName);

            if (newPage != null)
            {
                this.ResetButtonText();
                this.NaviToPage(newPage, newPageName);
            }
        }

        /// <summary>
        /// This function is the callback function of the MVVM when we click the next button
        /// </summary>
        /// <param name="sender">the function caller object</param>
        /// <param name="e">this is the event argument we get</param>
        private void NextButtonClick(object sender, ExecutedRoutedEventArgs e)
        {
            IPageInFrame current = (IPageInFrame)this.NavPageFrame.NavigationService.Content;
            if (Keyboard.GetKeyStates(Key.H) != KeyStates.Down && !current.CanExecuteNextPage())
            {
                return;
            }

            string newPageName = string.Empty;
            string newPage = this.UpdateStepPanel(1, out newPageName);

            if (newPage != null)
            {
                this.ResetButtonText();
                this.NaviToPage(newPage, newPageName);
            }
        }

        private void ResetButtonText()
        {
            ButtonPanel btn = (ButtonPanel)((Window1)Application.Current.MainWindow).ButtonFrame.Content;
            btn.SetNextText("Next");
            btn.NextButton.IsEnabled = true;
            btn.BackButton.IsEnabled = true;
            btn.CancelButton.IsEnabled = true;

            GlobalPropertyStore glbProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            if (glbProp != null && !glbProp.GlobalShowHelp)
            {
                btn.HelpButton.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// This function is to update the current step frame, we are going to use the first parameter to indicate the direction
        /// if this value is 1, we are going to move to the next step, if this value is -1, we are going to move back the step
        /// </summary>
        /// <param name="direction">direction is our moving direction, it can only be 1 or -1, otherwise this function will return null</param>
        /// <returns>If we have a page to move, we will return the new page's name, otherwise we will return null</returns>
        private string UpdateStepPanel(int direction)
        {
            string newPageName = string.Empty;
            return this.UpdateStepPanel(direction, out newPageName);
        }

        /// <summary>
        /// This function is to update the current step frame, we are going to use the first parameter to indicate the direction
        /// if this value is 1, we are going to move to the next step, if this value is -1, we are going to move back the step
        /// </summary>
        /// <param name="direction">This is direction is our moving direction, it can only be 1 or -1, otherwise this function will return null</param>
        /// <param name="newPageName">newPageName will return us the new page name</param>
        /// <returns>Return the new page</returns>
        private string UpdateStepPanel(int direction, out string newPageName)
        {
            newPageName = string.Empty;

            // First time when we run install, we need to find out which steps are enabled
            if (direction == 0)
            {
                XElement statusElement = Application.Current.Properties["SavedStatus"] as XElement;
                return this.globalFlowControl.InitBasedOnSavedStatus(statusElement);
            }

            if (direction != 1 && direction != -1)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, "UpdateStepPanel direction should be either 1 or -1, current value is" + direction.ToString());
                return null;
            }

            GlobalFlowControl.RevalidateAllSteps();
            return this.globalFlowControl.UpdateStepUntilNoSkipPage(direction, out newPageName);
        }     

        /// <summary>
        /// This is the callback function of the MVVM Design Pattern, will be called when we click the cancel button on the button frame
        /// </summary>
        /// <param name="sender">the function caller object</param>
        /// <param name="e">this is the event argument we get</param>
        private void CancelButtonClick(object sender, ExecutedRoutedEventArgs e)
        {
            IPageInFrame page = (IPageInFrame)this.NavPageFrame.NavigationService.Content;
            
            bool allowCancel = true;
            if (page != null)
            {
                allowCancel = page.CanCancel();
            }

            if (!allowCancel)
            {
                return;
            }

            if (MessageBox.Show(LocalizationString.GetGeneralString("ConfirmExit"), Application.Current.MainWindow.Title, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                App application = (App)Application.Current;
                application.SaveStatusToRegistry();
                this.shuttingDown = true;
                application.Shutdown();
            }
        }

        /// <summary>
        /// This is the callback function of the help button, will be called when we click the help button
        /// It will toggle the visibility of the help window
        /// </summary>
        /// <param name="sender">the function caller object</param>
        /// <param name="e">this is the event argument we get</param>
        private void HelpButtonClick(object sender, ExecutedRoutedEventArgs e)
        {
            this.HelpWindowVisibility = !this.HelpWindowVisibility;
        }

        /// <summary>
        /// 	This is a callback function to show the verbose installation log 
        /// </summary>
        /// <param name="sender">the function caller object</param>
        /// <param name="e">this is the event argument we get</param>
        private void LogButtonClick(object sender, ExecutedRoutedEventArgs e)
        {
            string setupExePath = ((GlobalPropertyStore)Application.Current.Properties["GlobalProp"]).GlobalSetupPath;

            try
            {
                Process.Start(setupExePath + @"\LogViewer.exe", "\"" + GlobalLog.GetLogFileName() + "\"");
            }
            catch (Win32Exception)
            {
                try
                {
                    Process.Start("LogViewer.exe", "\"" + GlobalLog.GetLogFileName() + "\"");
                }
                catch (Exception)
                {
                    try
                    {
                        Process.Start("\"" + GlobalLog.GetLogFileName() + "\"");
                    }
                    catch (Exception ex)
                    {
                        GlobalLog.Log(GlobalLog.LogLevel.WARNING, ex, "Could not open the log file.");
                    }
                }
            }
        }

        /// <summary>
        /// This is the callback function for the return function, this value will call this function when we click the return button
        /// </summary>
        /// <param name="sender">The function caller object</param>
        /// <param name="e">This is the event arg we get</param>
        private void EnterKeyClick(object sender, ExecutedRoutedEventArgs e)
        {
            IPageInFrame current = (IPageInFrame)this.NavPageFrame.NavigationService.Content;
            if (Keyboard.GetKeyStates(Key.H) != KeyStates.Down && !current.CanExecuteNextPage())
            {
                return;
            }

            string newPageName = string.Empty;
            string newPage = this.UpdateStepPanel(1, out newPageName);

            if (newPage != null)
            {
                this.ResetButtonText();
                this.NaviToPage(newPage, newPageName);
            }
        }

        /// <summary>
        /// 	This is a callback function to determine whether we can enable the next button, because it may relies on whether it is validated or not.
        /// </summary>
        /// <param name="sender">the function caller object</param>
        /// <param name="e">this is the event argument we get</param>
        private void CanExecuteNextButton(object sender, CanExecuteRoutedEventArgs e)
        {
            IPageInFrame currentPage = (IPageInFrame)this.NavPageFrame.NavigationService.Content;
            e.CanExecute = currentPage.CanExecuteNextPage();
        }

        /// <summary>
        /// 	This is a callback function to determine whether we can enable the Back button, because it may relies on whether it is validated or not.
        /// </summary>
        /// <param name="sender">the function caller object</param>
        /// <param name="e">this is the event argument we get</param>
        private void CanExecuteBackButton(object sender, CanExecuteRoutedEventArgs e)
        {
            IPageInFrame currentPage = (IPageInFrame)this.NavPageFrame.NavigationService.Content;
            e.CanExecute = currentPage.CanExecuteBackPage();
        }

        /// <summary>
        /// 	This is a callback function to determine whether we can enable the cancel button, because it may relies on whether it is validated or not.
        /// </summary>
        /// <param name="sender">the function caller object</param>
        /// <param name="e">this is the event argument we get</param>
        private void CanExecuteCancelButton(object sender, CanExecuteRoutedEventArgs e)
        {
            IPageInFrame currentPage = (IPageInFrame)this.NavPageFrame.NavigationService.Content;
            e.CanExecute = currentPage.CanCancel();
        }

        #endregion

        /// <summary>
        /// Set the help screen frame's content to this input page name
        /// </summary>
        /// <param name="input">The input is the input name, in the resource string, we need to define how we should call this via the name, the name should be follow the name in the setup.xml file, but it could have * in the end</param>
        public void SetHelpPage(string input)
        {
            try
            {
                object content = this.HelpFrame.NavigationService.Content;

                if (content == null)
                {
                    return;
                }

                if (content is HelpPage)
                {
                    HelpPage help = this.HelpFrame.NavigationService.Content as HelpPage;
                    if (help != null)
                    {
                        help.SetHelpPage(input);
                    }
                }
                else if (content is RequestFailHelpPage)
                {
                    HelpPage help = new HelpPage();
                    help.SetHelpPage(input);

                    this.HelpFrame.Navigate(help);
                }
                else
                {
                    throw new NotSupportedException("Help Page is not a supported type");
                }
            }
            catch (Exception ex)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.DEBUG, string.Format("Exception at SetHelpPage({0}, Exception is {1}", input, ex));
            }
        }

        /// <summary>
        /// Set the help screen frame's content for the input RequestResult
        /// </summary>
        /// <param name="requestResult">The input is the input region result; this is the answer that we get after service discovery.</param>
        public void SetHelpPage(RequestResult requestResult)
        {
            RequestFailHelpPage help = new RequestFailHelpPage();
            help.ShowErrorLog(requestResult);

            this.HelpFrame.Navigate(help);
        }

        /// <summary>
        /// This function runs initialization code
        /// It runs the broker requests found on the "Initialize" page, or the default
        /// Initialization and UpgradeRequest requests when there is no such page.
        /// </summary>
        public void RunInitializeRequests()
        {
            if (this.prevInstallExists)
            {
                return;
            }

            GlobalPropertyStore glbProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];

            XElement initializePage = this.PageConfig("Initialize");
            if (initializePage == null)
            {
                RunInitializeRequest("Initialization");
                RunInitializeRequest("UpgradeRequest");
                return;
            }

            try
            {
                // Find all initialization brokers and run those.
                IEnumerable<BrokerRequest> brokerRequestsInInitPage = BrokerRequestFactory.GetBrokerRequestList(initializePage);                
                foreach (BrokerRequest request in brokerRequestsInInitPage)
                {
                    XElement subRoot = new XElement("BrokerRequests");
                    XElement brokerRequestElement = new XElement("BrokerRequest");
                    brokerRequestElement.Add(new XAttribute("Name", request.RequestName));
                    if (request.BrokerFileName != null)
                    {
                        brokerRequestElement.Add(new XAttribute("FileName", request.BrokerFileName));
                    }

                    brokerRequestElement.Add(glbProp.GlobalElement);
                    subRoot.Add(brokerRequestElement);

                    RunInitializeRequest(string.Empty, subRoot);
                }
            }
            catch (Exception e)
            {
                GlobalLog.LogError(e, "Window1.RunInitializeRequests encountered a problem.");
                throw;
            }
        }

        /// <summary>
        /// Executes the specified broker request that was found on the "Initialize" page
        /// The broker request can either be embedded in "xBroker" or loaded from a .dll
        /// </summary>
        /// <param name="brokerRequestName">
        /// The broker request to execute.  If null, then the broker request is in "xBroker".
        /// If not null, then the broker request can be loaded from the "Broker.dll"
        /// </param>
        /// <param name="xBroker">
        /// xBroker is non null only if the Broker was included inside the "Setup.xml" directly and not in the .dll
        /// </param>            
        public void RunInitializeRequest(string brokerRequestName, XElement xBroker = null)
        {
            if (this.prevInstallExists)
            {
                return;
            }
            
            XElement globalElement = ((GlobalPropertyStore)Application.Current.Properties["GlobalProp"]).GlobalElement;
            if (xBroker == null)
            {
                xBroker = new XElement("BrokerRequest", new XAttribute("Name", brokerRequestName), globalElement);
            }

            try
            {
                AutoProgressDlg dlg = new AutoProgressDlg(xBroker);
                if (dlg.IsRequestAvailable())
                {
                    dlg.IgnoreResult = true;
                    dlg.Owner = Application.Current.MainWindow;
                                      
                    dlg.Info.Text = InstResources.ResourceStrings.Initializing;

                    // we don't want user to be able to access main dialog so show dialog
                    Application.Current.MainWindow.Opacity = 0.7;
                    dlg.ShowDialog();

                    // return to original state                       
                    Application.Current.MainWindow.Opacity = 1;    
                }
                else
                {
                    GlobalLog.Log(this, GlobalLog.LogLevel.INFO, "Broker request not defined", xBroker);
                }
            }
            catch (FileNotFoundException)
            {
                MessageBox.Show(ResourceStrings.CouldNotLoadBroker);
                Application.Current.Shutdown(1);
            }
            catch (XmlException)
            {
                MessageBox.Show(ResourceStrings.BrokerHasMalformedXml);
                Application.Current.Shutdown(1);
            }
            catch (NullReferenceException ex)
            {
                MessageBox.Show(ResourceStrings.BrokerFileMissingRequestsTag);
                GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, "Null Reference exception when using Broker: " + ex);
                Application.Current.Shutdown(1);
            }
        }

        /// <summary>
        /// check for the admin privs
        /// if not provide a warning and close the application
        /// 
        /// if user is running as non local admin then provide a warning.
        /// </summary>
        private void CheckBasicPrereqs()
        {            
            GlobalPropertyStore gProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            if (!gProp.GlobalValidUser)
            {
                System.Windows.MessageBox.Show(InstResources.ResourceStrings.AdminPrivsReq, InstResources.ResourceStrings.CheckUserPrivilegesRequirement, MessageBoxButton.OK, MessageBoxImage.Stop);
                Application.Current.Shutdown(1);
                return;
            }

            if (!gProp.GlobalLocalUser)
            {
                if (System.Windows.MessageBox.Show(InstResources.ResourceStrings.LocalAcctRecommended, InstResources.ResourceStrings.CheckUserPrivilegesRequirement, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Application.Current.Shutdown(1);
                    return;
                }   
            }

            if (!gProp.GlobalValidOperatingSystem)
            {
                System.Windows.MessageBox.Show(InstResources.ResourceStrings.InvalidOSMessage, InstResources.ResourceStrings.InvalidOS, MessageBoxButton.OK, MessageBoxImage.Stop);
                Application.Current.Shutdown(1);
                return;
            }

            if (gProp.CustomPropertiesDictionary != null && gProp.CustomPropertiesDictionary.ContainsKey("Custom_IONEPrevVersioninstalled"))
            {
                if (Convert.ToBoolean(gProp.CustomPropertiesDictionary["Custom_IONEPrevVersioninstalled"]) == false)
                {
                    System.Windows.MessageBox.Show(InstResources.ResourceStrings.NoExistingInstallMessage, InstResources.ResourceStrings.NoExistingInstall, MessageBoxButton.OK, MessageBoxImage.Stop);
                    Application.Current.Shutdown(1);
                    return;
                }
            }

            if (gProp.CustomPropertiesDictionary != null && gProp.CustomPropertiesDictionary.ContainsKey("Custom_RebootPending"))
            {
                if (Convert.ToBoolean(gProp.CustomPropertiesDictionary["Custom_RebootPending"]))
                {
                    System.Windows.MessageBox.Show(InstResources.ResourceStrings.SetupDetectedAPendingReboot, InstResources.ResourceStrings.CheckPendingReboot, MessageBoxButton.OK, MessageBoxImage.Stop);
                    Application.Current.Shutdown(1);
                }
            }
        }

        private void NaviFrame_Navigated(object sender, NavigationEventArgs e)
        {
        }

        /// <summary>
        /// This function is to set the help page according to the text page content
        /// </summary>
        internal void SetHelpPage()
        {
            string currentPageStep = GlobalFlowControl.LookupCurrentHelp();
            if (currentPageStep != null)
            {
                this.SetHelpPage(currentPageStep);
            }
        }
    }

    /// <summary>
    /// This is the code behind class for the banner.xaml
    /// Nomarlly, we don't have anything special in this code behind file, it acts as a placeholder for us to handle all the banner related stuffs 
    /// </summary>
    public partial class banner : Page
    {
        /// <summary>
        /// This is the empty constructor for this class 
        /// </summary>
        public banner()
        {
            this.InitializeComponent();
        }
    }
}
