/*
 * Runs the page's preset list of broker requests as soon as the page is initialized, and shows the
 * broker's XML progress messages as a per-package progress bar, an overall bar weighted by each
 * package's SizeInMB, and a localized action text. While requests run, CanLeaveThisPage is false
 * and the back and next buttons are disabled. When the broker reports it is done, the flag turns
 * true: on success the overall bar is filled and the main window's admin-mode auto-continue is
 * called, and otherwise the buttons are enabled again. Broker callbacks go through
 * BrokerUser.DispatchRequired, and a callback returns at once whenever that call reports a
 * dispatch. A HowManyTotalMsiFiles message must come before InstallWhichMsiFile or ProgressChange
 * can act on any bars. Queries from the MSI launcher become message boxes, or automatic answers
 * during an admin install, and the answer is passed back to the launcher.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Xml.Linq;
using Installer.InstallerUtil;

namespace Installer
{
    /// <summary>
    /// Interaction logic for LaunchMsiPage.xaml
    /// </summary>
    public partial class LaunchMsiPage : Page, IPageInFrame,
                                          IBrokerUser
    {
        /// <summary>
        /// These raw progress texts are matched exactly and case-sensitively in
        /// TranslateProgressInfo, and any text not listed here is shown unchanged.
        /// </summary>
        private const string _progressInfoCopyFiles = "Copying new files";
        private const string _progressInfoRegisterProduct = "Registering product";
        private const string _progressInfoValidatingInstall = "Validating install";
        private const string _progressInfoRemovingBackupFiles = "Removing backup files";
        private const string _progressInfoRemovingFiles = "Removing files";
        private const string _progressInfoGenerateScriptOperationsForAction = "Generating script operations for action:";
        private const string _progressInfoUpdateComponentRegistration = "Updating component registration";
        private const string _progressInfoComputingSpaceRequirements = "Computing space requirements";
        private const string _progressInfoPublishingProductInformation = "Publishing product information";
        /// <summary>
        /// Holds one bar per MsiFile element, in the same order as overallProgressBarStepSizes, so
        /// index i refers to the same package in both lists.
        /// </summary>
        private List<ProgressBar> listOfProgressBar;
        /// <summary>
        /// Holds each package's SizeInMB. These values are the weights that ProgressChange uses to
        /// place one package's progress on the overall bar.
        /// </summary>
        private List<Double> overallProgressBarStepSizes;
        /// <summary>
        /// Holds the position of the package being installed, which InstallWhichMsiFile sets. It
        /// stays 0 until then, so progress is first counted against the first package.
        /// </summary>
        private int currentOverallProgressBarStepSizesIndex;
        /// <summary>
        /// Stays null until a HowManyTotalMsiFiles message sets it to the first bar. ProgressChange
        /// and the timeout path check for null before using it.
        /// </summary>
        private ProgressBar currentProgressBar;


        #region Delegates

        /// <summary>
        /// Matches the signature of DependencyObject.SetValue, so the overall bar's value can be
        /// set through Dispatcher.Invoke.
        /// </summary>
        private delegate void UpdateProgressBarDelegate(DependencyProperty dp,
                                                        object value);

        #endregion Delegates
        /// <summary>
        /// The setter stores the flag and then queues the button update with BeginInvoke, so the
        /// buttons change some time after the setter returns rather than immediately.
        /// </summary>
        private bool CanLeaveThisPage
        {
            get { return _CanLeaveThisPage;}
            set
            {
                _CanLeaveThisPage = value;
                try
                {
                    if (_CanLeaveThisPage)
                    {
                        // If the page has no Dispatcher, the null-conditional call skips the
                        // update entirely.
                        Dispatcher?.BeginInvoke(new Action(delegate ()
                        {
                            var mainWindow = (Window1)Application.Current.MainWindow;
                            if (mainWindow == null)
                                return;
                            var buttonPanel = (ButtonPanel)mainWindow.ButtonFrame.Content;
                            // _msiExecuteSuccess stays true unless some request ended with
                            // TIMEOUT, CANCEL or FAILED.
                            if(_msiExecuteSuccess)
                            {
                                
                                // Sets the overall bar to its Maximum, so it shows full even when
                                // the last ProgressChange stopped short of 100 percent.
                                var setValueDelegate = new UpdateProgressBarDelegate(OverallProgressBar.SetValue);
                                this.Dispatcher.Invoke(setValueDelegate,
                                                       System.Windows.Threading.DispatcherPriority.Background,
                                                       new object[]
                                                       {ProgressBar.ValueProperty, OverallProgressBar.Maximum});



                                // On the success path the buttons are not enabled here. Moving on
                                // is left to the main window.
                                mainWindow.AdminModeAutoContinueToNextPage();
                                
                            }
                            else
                            {
                                // After a failed, timed-out or cancelled request, the user can
                                // navigate back or forward by hand.
                                buttonPanel.BackButton.IsEnabled = true;
                                buttonPanel.NextButton.IsEnabled = true;
                            }
                           
                        }));
                    }
                    else
                    {
                        Dispatcher?.BeginInvoke(new Action(delegate ()
                        {
                            var mainWindow = (Window1)Application.Current.MainWindow;
                            if (mainWindow == null)
                                return;
                            var buttonPanel = (ButtonPanel)mainWindow.ButtonFrame.Content;
                            buttonPanel.BackButton.IsEnabled = false;
                            buttonPanel.NextButton.IsEnabled = false;                      
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Only errors raised while queueing the update are caught here. The queued
                    // delegates run later, outside this try block.
                    GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, "Installer encountered an error: " + ex, null);
                }

            }
            
        }

        /// <summary>
        /// This is the key that Page_Initialized uses to look up this page's configuration on the
        /// main window.
        /// </summary>
        private string pageName = "LaunchMsiPage";
        private readonly Broker _broker;
        /// <summary>
        /// Starts as true, so the page can be left until Page_Initialized sets it to false.
        /// </summary>
        private bool _CanLeaveThisPage = true;
        /// <summary>
        /// Starts as true. Only BrokerRequestCompleted changes it, and only ever to false.
        /// </summary>
        private bool _msiExecuteSuccess = true;

        #region Constructor

        public LaunchMsiPage()
        {
            // If Page_Initialized is hooked to the Initialized event in XAML, it runs inside
            // InitializeComponent, so _broker has to exist before that call.
            _broker = new Broker(this);
            InitializeComponent();
        }

        #endregion

        #region EventHandler


        /// <summary>
        /// Reads this page's configuration, builds the preset request list, locks navigation and
        /// starts the broker. A broker file that is missing or malformed shows a message and shuts
        /// the application down with exit code 1.
        /// </summary>
        private void Page_Initialized(object sender
                                      , EventArgs e)
        {
            var mainWindow = (Window1)Application.Current.MainWindow;
            // The margin is set before the null check, so it applies even when there is no main
            // window.
            OverallProgressBar.Margin = new Thickness(-2);
            if (mainWindow == null)
                return;
            var pageConfig = mainWindow.PageConfig(pageName);
            if (pageConfig == null)
            {
                GlobalLog.Log(this
                              , GlobalLog.LogLevel.ERROR
                              , "pageConfig format error in LaunchMsiPage"
                              , pageConfig);
                return;
            }


            GlobalPropertyStore g = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            GlobalLog.Log(this
                          , GlobalLog.LogLevel.DEBUG
                          , "In LaunchMsiPage, the xBrokerRequest is attached"
                          , pageConfig);
            // Builds the requests from the page configuration together with the GlobalProtected
            // part of the global property store.
            var specialRequests = BrokerRequestFactory.ReadPresetRequestList(g.GlobalProtected, pageConfig);


            // Navigation is locked before ExecuteRequest starts. BrokerRequestComplete later sets
            // the flag back to true.
            CanLeaveThisPage = false;
            try
            {
                // Only the three exception types caught below are handled here. Any other
                // exception propagates to the caller of the Initialized handler.
                _broker.ExecuteRequest(specialRequests);
            }
            catch (FileNotFoundException fnfex)
            {
                MessageBox.Show(InstResources.ResourceStrings.CouldNotLoadBroker);
                Application.Current.Shutdown(1);
            }
            catch (System.Xml.XmlException xex)
            {
                MessageBox.Show(InstResources.ResourceStrings.BrokerHasMalformedXml);
                Application.Current.Shutdown(1);
            }
            catch (NullReferenceException ne)
            {
                // Only this case also writes the exception to the log, at FATAL level, before
                // shutting down.
                MessageBox.Show(InstResources.ResourceStrings.BrokerFileMissingRequestsTag);
                GlobalLog.Log(this, GlobalLog.LogLevel.FATAL, "Null Reference exception when using Broker: " + ne, null);
                Application.Current.Shutdown(1);
            }
        }

        #region Implementation of IBrokerUser

        /// <summary>
        /// Nothing happens at the start of the broker run. The page reacts only to progress,
        /// completion and query callbacks.
        /// </summary>
        void IBrokerUser.BrokerRequestStart(XElement x)
        {

        }
        /// <summary>
        /// Both BrokerProgress overloads end in the same handler. This overload has no request
        /// list, so it passes null.
        /// </summary>
        void IBrokerUser.BrokerProgress(XElement xElement)
        {
            UpdateBrokerProgress(xElement);
        }

        void IBrokerUser.BrokerProgress(XElement xElement, List<Request> requestList)
        {
            UpdateBrokerProgress(xElement, requestList);
        }

        private void UpdateBrokerProgress(XElement xElement)
        {

            // With a null request list, ProcessXmlInformation reads MsiFile elements from the
            // message itself, and InstallWhichMsiFile uses the Index attribute instead of matching
            // paths.
            UpdateBrokerProgress(xElement, null);
        }


        /// <summary>
        /// Maps a known raw progress text to its localized resource string. For example, "Copying
        /// new files" becomes ResourceStrings.CopyingNewFiles, while an unlisted text such as
        /// "Copying files" is returned as is. A null input matches no case and is returned as null.
        /// </summary>
        private string TranslateProgressInfo(string progressInfo)
        {
            string translatedMesage = progressInfo;
            switch (progressInfo)
            {
                case _progressInfoCopyFiles:
                    translatedMesage = InstResources.ResourceStrings.CopyingNewFiles;
                    break;
                case _progressInfoRegisterProduct:
                    translatedMesage = InstResources.ResourceStrings.RegisterProduct;
                    break;
                case _progressInfoValidatingInstall:
                    translatedMesage = InstResources.ResourceStrings.ValidatingInstall;
                    break;
                case _progressInfoRemovingBackupFiles:
                    translatedMesage = InstResources.ResourceStrings.RemovingBackupFiles;
                    break;
                case _progressInfoRemovingFiles:
                    translatedMesage = InstResources.ResourceStrings.RemovingFiles;
                    break;
                case _progressInfoGenerateScriptOperationsForAction:
                    translatedMesage = InstResources.ResourceStrings.GenerateScriptOperationsForAction;
                    break;
                case _progressInfoUpdateComponentRegistration:
                    translatedMesage = InstResources.ResourceStrings.UpdateComponentRegistration;
                    break;
                case _progressInfoComputingSpaceRequirements:
                    translatedMesage = InstResources.ResourceStrings.ComputingSpaceRequirements;
                    break;
                case _progressInfoPublishingProductInformation:
                    translatedMesage = InstResources.ResourceStrings.PublishingProductInformation;
                    break;
                
            }

            return translatedMesage;
        }


        /// <summary>
        /// Handles one progress message on the UI thread, choosing what to do from the element's
        /// name. An unknown name is logged at FATAL level and then raises NotSupportedException.
        /// </summary>
        private void UpdateBrokerProgress(XElement xElement, List<Request> requestList)
        {
            if (BrokerUser.DispatchRequired(Dispatcher, new Action<XElement, List<Request>>(UpdateBrokerProgress), xElement, requestList))
                return;
            switch (xElement.Name.ToString())
            {
                case "Indeterminate":
                    // Passes "True" as the fallback for the TrueOrFalse attribute and compares
                    // without regard to case, so any value other than "true" turns the
                    // indeterminate state off.
                    if ((BrokerXml.GetAttributeValue(xElement, "TrueOrFalse", "True")).Equals("True", StringComparison.OrdinalIgnoreCase))
                    {
                        currentProgressBar.IsIndeterminate = true;
                        System.Diagnostics.Trace.Write("Trace: Progress bar IsIndeterminate\r\n");
                        break;
                    }
                    else
                    {
                        currentProgressBar.IsIndeterminate = false;
                        System.Diagnostics.Trace.Write("Trace: Progress not indeterminate\r\n");
                        break;
                    }
                case "ProgressInfo":
                    {
                        //localize the progress info
                        var ProgressInfoAttr = xElement.Attribute("ProgressInfo");
                        // If the ProgressInfo attribute is missing, the text is null and the
                        // action text is set to null.
                        var progrssInfoStr = ProgressInfoAttr?.Value;

                        progrssInfoStr = TranslateProgressInfo(progrssInfoStr);
                        // Shows the localized text, or the raw text when it is unlisted, as the
                        // current action.
                        ActionStart.Text = progrssInfoStr;


                    }
                    break;
                // Restarts the current package's bar with a new tick count. The bar is made
                // determinate first, so the new Maximum and Value are drawn.
                case "ResetProgressBarTotalTicks":
                    currentProgressBar.IsIndeterminate = false;
                    try
                    {
                        var totalTicks =
                                    BrokerXml.GetAttributeValue(xElement, "TotalTicks", null);
                        // If TotalTicks is missing or not a number, int.Parse throws and the error
                        // is logged. Maximum then keeps its old value, but Value is still reset to
                        // 0.
                        currentProgressBar.Maximum = int.Parse(totalTicks);
                    }
                    catch (Exception e)
                    {
                        GlobalLog.Log(this
                                      , GlobalLog.LogLevel.ERROR
                                      , e.ToString()
                                      , xElement);
                    }
                    // Set the current step to 0.
                    currentProgressBar.Value = 0;
                    break;


                case "ProgressChange":
                    {
                        try
                        {
                            // If the step cannot be parsed or no current bar exists, this stays
                            // 0.0, and the overall bar is then set to 0.
                            Double totalPreviousProgress = 0.0;

                            var stepAttr = xElement.Attribute("CurrentProgressStep");
                            int intValue;




                            if ((int.TryParse(stepAttr?.Value, out intValue)) && (currentProgressBar != null))
                            {
                                /*Keep track of the progress status for each MsiFile, Update the progress bar for each MSI file
                                 */
                                currentProgressBar.Value = intValue;

                                // The value is read back from the bar because WPF coerces Value
                                // into the range Minimum to Maximum. A step above Maximum
                                // therefore counts as exactly Maximum.
                                Double currentPercentage = currentProgressBar.Value;
                                // Adds up the full sizes of every package that comes before the
                                // current one.
                                for (int i = 0; i < currentOverallProgressBarStepSizesIndex; i++)
                                    totalPreviousProgress += overallProgressBarStepSizes[i];

                                // This reduces to the current fraction times the current package's
                                // size. For example, with sizes [30, 70], index 1 and the current
                                // bar at 50 of 200: 30 + 50/200 × 70 = 47.5 on an overall bar
                                // whose Maximum is 100.
                                totalPreviousProgress += (currentPercentage / currentProgressBar.Maximum * (overallProgressBarStepSizes[ currentOverallProgressBarStepSizesIndex ] / OverallProgressBar.Maximum) * OverallProgressBar.Maximum);
                            }


                            // A current or overall Maximum of 0 makes the sum NaN, for example
                            // 0/0. In that case the update is skipped and the overall bar keeps
                            // its last value.
                            if (!double.IsNaN(totalPreviousProgress) && !double.IsInfinity(totalPreviousProgress))
                                OverallProgressBar.Value = totalPreviousProgress;

                        }
                        catch (NullReferenceException nre)
                        {
                            // A NullReferenceException is logged only at INFO level when the first
                            // request's runtime type is named GeneralRequest, and at ERROR level
                            // otherwise. In neither case is it rethrown.
                            GlobalLog.LogLevel logLevel = (requestList != null && requestList.Count > 0 && requestList[0].GetType().Name == "GeneralRequest") ? GlobalLog.LogLevel.INFO : GlobalLog.LogLevel.ERROR;

                            GlobalLog.Log(this, logLevel, nre.ToString(), xElement);
                        }
                        catch (Exception e)
                        {
                            GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, e.ToString(), xElement);
                        }
                    }
                    break;
                case "XmlInformation":
                    // XmlInformation messages set up the per-package bars or switch between them.
                    ProcessXmlInformation(xElement, requestList);
                    break;
                default:
                    GlobalLog.Log(this
                                  , GlobalLog.LogLevel.FATAL
                                  , "In BrokerProgress, found new tag in XML. Attach xElement"
                                  , xElement);
                    // The exception is thrown after the dispatch check, so it comes out of
                    // whichever call ran the handler.
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Looks for three child elements in a fixed order, and only the first one found is
        /// handled. HowManyTotalMsiFiles builds the bars and weights, and InstallWhichMsiFile
        /// chooses which bar is shown.
        /// </summary>
        private void ProcessXmlInformation(XElement xElement, List<Request> requestList)
        {
            XElement informationElement = xElement.Element("HowManyTotalMsiFiles");
            if (informationElement != null)
            {
                // Both lists are replaced with new ones, so a repeated HowManyTotalMsiFiles
                // message throws away all earlier bars and their progress.
                overallProgressBarStepSizes = new List<Double>();
                this.listOfProgressBar = new List<ProgressBar>();

                // Despite its name, this holds the sum of all SizeInMB values, not the number of
                // files.
                int totalMsiFiles = 0;
                try
                {
                   


                    // With no request list, the MsiFile children of HowManyTotalMsiFiles are used.
                    // Otherwise the MsiFile children of each request's RequestElement are used in
                    // list order, and the children of HowManyTotalMsiFiles are ignored.
                    if (requestList == null)
                    {
                        foreach (XElement xe in informationElement.Elements("MsiFile"))
                        {
                            
                            // A missing SizeInMB attribute raises NullReferenceException, which
                            // becomes a FormatException below. A value that is not a number makes
                            // int.Parse throw its own FormatException.
                            var msiSizeInMb = int.Parse(xe.Attribute("SizeInMB").Value);
                            overallProgressBarStepSizes.Add(msiSizeInMb);
                            totalMsiFiles += msiSizeInMb;
                        }
                    }
                    else
                    {
                 
                        foreach (var rq in requestList)
                        {
                            foreach (XElement xe in rq.RequestElement.Elements("MsiFile"))
                            {
                                var msiSizeInMb = int.Parse(xe.Attribute("SizeInMB").Value);
                                overallProgressBarStepSizes.Add(msiSizeInMb);
                                totalMsiFiles += msiSizeInMb;
                            }
                        }
                    }

                    
                    

                    // For example, packages of 30 MB and 70 MB give an overall Maximum of 100. A
                    // finished first package then places the overall bar at 30.
                    OverallProgressBar.Maximum = totalMsiFiles;

                    // Each package gets its own ProgressBar in the list below.
                    ProgressBar newProgressBar;


                    if (requestList == null)
                    {
                        foreach (XElement xe in informationElement.Elements("MsiFile"))
                        {
                            newProgressBar = new ProgressBar();
                            newProgressBar.Width = (int)ProgressBarStack.Width;
                            newProgressBar.Height = 15;
                            newProgressBar.IsIndeterminate = false;
                            newProgressBar.Value = 0.0;
                            // Each bar starts at 0 of 100 until a ResetProgressBarTotalTicks
                            // message sets its real tick count.
                            newProgressBar.Maximum = 100;

                            newProgressBar.Margin = new Thickness(-2.0);

                            listOfProgressBar.Add(newProgressBar);
                            // A bar is added to the stack only while the stack is empty, so at
                            // most the first package's bar is visible. The others wait in the list
                            // until InstallWhichMsiFile swaps them in.
                            if (ProgressBarStack.Children.Count == 0)
                                ProgressBarStack.Children.Add(newProgressBar);
                        }
                    }
                    else
                    {
                        foreach (var rq in requestList)
                        {
                            foreach (XElement xe in rq.RequestElement.Elements("MsiFile"))
                            {
                                newProgressBar = new ProgressBar();
                                newProgressBar.Width = (int)ProgressBarStack.Width;
                                newProgressBar.Height = 15;
                                newProgressBar.IsIndeterminate = false;
                                newProgressBar.Value = 0.0;
                                newProgressBar.Maximum = 100;

                                newProgressBar.Margin = new Thickness(-2.0);

                                listOfProgressBar.Add(newProgressBar);
                                if (ProgressBarStack.Children.Count == 0)
                                    ProgressBarStack.Children.Add(newProgressBar);
                            }
                        }
                    }
                    
                    
                        // With no MsiFile elements the list is empty, and indexing [0] throws
                        // ArgumentOutOfRangeException. The catches below do not convert that
                        // exception.
                        currentProgressBar = this.listOfProgressBar[0];
                }
                catch (NullReferenceException )
                {
                    // Both catches rethrow as a FormatException with the same message.
                    throw new FormatException("The 'Size In MB' attribute in 'How Many Total MSI Files' is missing.");
                }
                catch (ArgumentNullException )
                {
                    throw new FormatException("The 'Size In MB' attribute in 'How Many Total MSI Files' is missing.");
                }



             
                return;
            }

            // Chooses which package's bar is shown and which weight ProgressChange counts against.
            informationElement = xElement.Element("InstallWhichMsiFile");
            if (informationElement != null)
            {
                try
                {
                    int index = 0;
                    if (requestList == null)
                    {
                        // With no request list, the Index attribute gives the position directly.
                        index = int.Parse(informationElement.Attribute("Index").Value);
                    }
                    else
                    {
                        // Otherwise the element's text is compared with Path.Combine(Path, Name)
                        // for each MsiFile, counting positions across all requests. For example,
                        // if request A holds a.msi and b.msi and request B holds c.msi with Path
                        // "dir", then the text "dir\c.msi" gives index 2. A file without a Path
                        // attribute is matched by its Name alone.
                        foreach (var rq in requestList)
                        {
                            bool found = false;
                            foreach (XElement xe in rq.RequestElement.Elements("MsiFile"))
                            {
                                var msiPath = xe.Attribute("Path") == null? String.Empty: xe.Attribute("Path").Value;
                                var msiFile = xe.Attribute("Name").Value;
                                if (informationElement.Value == Path.Combine(msiPath, msiFile))
                                {
                                    found = true;
                                    break;
                                }
                                index++;


                            }
                            // The outer loop stops once a match is found or once the count reaches
                            // the number of known packages.
                            if (found || index == overallProgressBarStepSizes.Count)
                                break;
                        }


                    }
                    // When nothing matches, index equals the count, and the shown bar and current
                    // index stay unchanged.
                    if (index < overallProgressBarStepSizes.Count)
                    {
                        // Replaces the visible bar with this package's bar. Bars taken off the
                        // stack keep their values in listOfProgressBar.
                        ProgressBarStack.Children.Clear();
                        ProgressBarStack.Children.Add(this.listOfProgressBar[index]);
                        currentProgressBar = this.listOfProgressBar[index];
                        // ProgressChange now adds up every earlier package's size before this
                        // index.
                        currentOverallProgressBarStepSizesIndex = index;

                    }
                }
                catch (NullReferenceException )
                {
                    throw new FormatException("The 'Index' attribute in 'Install Which MSI File' is missing.");
                }
                catch (ArgumentNullException )
                {
                    throw new FormatException("The 'Index' attribute in 'Install Which MSI File' is missing.");
                }
                return;

            }

            informationElement = xElement.Element("AllDone");

        }

        /// <summary>
        /// Nothing happens when a single request starts.
        /// </summary>
        void IBrokerUser.RequestStart(XElement x)
        {

        }

        /// <summary>
        /// A completion is recorded on the UI thread, and then the broker is told to go on to the
        /// next request.
        /// </summary>
        void IBrokerUser.RequestComplete(RequestResult arg)
        {
            BrokerRequestCompleted(arg);
        }

        /// <summary>
        /// TIMEOUT, CANCEL and FAILED each mark the run as unsuccessful, but ExecuteNextRequest is
        /// called in every case, so the remaining requests still run. Exceptions are logged and are
        /// not rethrown.
        /// </summary>
        private void BrokerRequestCompleted(RequestResult arg)
        {
            if (BrokerUser.DispatchRequired(Dispatcher, new Action<RequestResult>(BrokerRequestCompleted), arg))
                return;
            try
            {
                if (arg.Result == RequestResultState.TIMEOUT)
                {
                    // Hide the progress bar when the Broker has an error for the Msi file progress
                    // display; before the package count arrives there is no bar yet.
                    if (currentProgressBar != null)
                    {
                        // Resets the current bar to a determinate 0 of 100 after a timeout.
                        currentProgressBar.IsIndeterminate = false;
                        currentProgressBar.Maximum = 100;
                        currentProgressBar.Value = 0;
                    }

                    GlobalLog.Log(GlobalLog.LogLevel.ERROR, "LaunchMsiPage, Request Timeout. Attached request return XML", arg.RequestElement);

                    _msiExecuteSuccess = false;
      


                }
                else if (arg.Result == RequestResultState.CANCEL)
                {
                    _msiExecuteSuccess = false;
                    GlobalLog.Log(this, GlobalLog.LogLevel.WARN, "LaunchMsiPage did not handle Cancel request", arg.RequestElement);
                }
                else if (arg.Result == RequestResultState.FAILED)
                {

                    GlobalLog.Log(GlobalLog.LogLevel.ERROR, "LaunchMsiPage, Request Failed. Attached request return XML", arg.RequestElement);

                    _msiExecuteSuccess = false;
                }
                // This is called after a failure too. The page's final success is decided only by
                // _msiExecuteSuccess.
                _broker.ExecuteNextRequest(arg);
            }
            catch (Exception e)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, "LaunchMsiPage Exception: " + e.Message, arg.RequestElement);
            }
        }

        /// <summary>
        /// Setting the flag triggers the setter's dispatched step, which either fills the bar and
        /// auto-continues or enables the buttons again.
        /// </summary>
        void IBrokerUser.BrokerRequestComplete(XElement x)
        {
            CanLeaveThisPage = true;
        }

        /// <summary>
        /// Nothing is done here when a request fails.
        /// </summary>
        void IBrokerUser.PromptContinueNextRequestOnFail()
        {
        }

        void IBrokerUser.QueryAndWait(InstallerUtil.QueryRequest xQueryRequest, XElement xQueryInformation)
        {
            BrokerQueryAndWait(xQueryRequest, xQueryInformation);
        }

        /// <summary>
        /// Answers a launcher query on the UI thread, either by showing a message box or by
        /// choosing an answer automatically.
        /// </summary>
        private void BrokerQueryAndWait(InstallerUtil.QueryRequest xQueryRequest, XElement xQueryInformation)
        {
            if (BrokerUser.DispatchRequired(Dispatcher, new Action<InstallerUtil.QueryRequest, XElement>(BrokerQueryAndWait), xQueryRequest, xQueryInformation))
                return;

            // Any other kind of query is only logged, and the launcher gets no answer from this
            // method.
            if (xQueryInformation.Name != "QueryFromMsiLauncherRequest")//check if we are doing MsiLauncher
            {

                // The log records the raw query value without localization.
                string msgStr = string.Format("Error - Probable cause: {0}"                                             // show original query info in the log (unlocalized)
                                             ,(xQueryRequest.xQuery.Value.ToString()));

                GlobalLog.Log(this, GlobalLog.LogLevel.ERROR, msgStr, null);
                return;
            }
            else 
            {

                // A buttons value that matches none of the four names below leaves this default of
                // OK. If the buttons, messageBoxLevel, icon or messageString element is missing,
                // reading its Value throws.
                var buttons = MessageBoxButton.OK;
                var caption = "MSI Launcher";
                var icon = MessageBoxImage.None;

                //pick button by its name
                var buttonsString = xQueryInformation.Element("buttons").Value;
                if (buttonsString == Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxButton.OK.ToString())
                {
                    buttons = MessageBoxButton.OK;
                }
                else if (buttonsString == Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxButton.OK_CANCEL.ToString())
                {
                    buttons = MessageBoxButton.OKCancel;
                }
                else if (buttonsString == Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxButton.YES_NO.ToString())
                {
                    buttons = MessageBoxButton.YesNo;
                }
                else if (buttonsString == Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxButton.YES_NO_CANCEL.ToString())
                {
                    buttons = MessageBoxButton.YesNoCancel;
                }


                //set caption 
                var messageBoxLevel = xQueryInformation.Element("messageBoxLevel").Value;
                // A level that matches no branch throws InvalidOperationException, and the message
                // box is never shown.
                if (messageBoxLevel == Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxLevel.WARNING
                    .ToString())
                {
                    caption = "Warning";
                }
                else if (messageBoxLevel == Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxLevel.ERROR
                    .ToString())
                {
                    caption = "Error";
                }
                else if (messageBoxLevel == Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxLevel.FATAL_ERROR
                    .ToString())
                {
                    caption = "Fatal_Error";
                }
                else if (messageBoxLevel == Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxLevel.WARNING
                    .ToString())
                {
                    caption = "Warning";
                }
                else
                {
                    // This exception and the icon exception below come out of the dispatched call,
                    // and in those cases the launcher gets no answer.
                    throw new InvalidOperationException("Unsupported message box caption type");
                }

                //icon
                var iconString = xQueryInformation.Element("icon").Value;
                // Only these two icon names are accepted, and anything else throws.
                if (iconString == Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxIcon.ICONEXCLAMATION
                    .ToString())
                {
                    icon = MessageBoxImage.Exclamation;
                }
                else if (iconString == Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxIcon.ICONINFO.ToString())
                {
                    icon = MessageBoxImage.Information;
                }
                else
                {
                    throw new InvalidOperationException("Unsupported icon type");
                }

                //message
                var messageString = xQueryInformation.Element("messageString").Value;

                MessageBoxResult result;

                // Any non-null AdminInstall property switches to automatic answers, so no dialog
                // blocks the launcher.
                if (Application.Current.Properties["AdminInstall"] != null)
                {
                    //we don't want to pop up any message box if it is an adminInstall. The Launcher will
                    //fail to proceed if the dialog blocks
                    if (buttons == (MessageBoxButton.OK) || buttons == MessageBoxButton.OKCancel)
                        result = MessageBoxResult.OK;
                    else if (buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel)
                        result = MessageBoxResult.Yes;
                    else
                        result = MessageBoxResult.None;

                    // The logged answer can be Yes, for example for YesNo buttons, but the next
                    // line replaces it, so in admin mode the launcher always receives OK.
                    GlobalLog.Log(this, GlobalLog.LogLevel.INFO,
                        $"In Admin Mode, a message box is overridden by automatic default answer. the message is {messageString}, caption is {caption}, The answer is {result} ",
                        null);

                    //return back MessageBoxResult OK to let the instlaler continue
                    result = MessageBoxResult.OK;
                }
                else
                {
                    //normal mode
                    result = MessageBox.Show(messageString, caption, buttons, icon);
                }

                // Translates the WPF result into the launcher's own result enum. A result outside
                // these five cases sends nothing to the launcher.
                switch (result)
                {
                    case MessageBoxResult.OK:
                        Msi.MsiLauncher.UserClickButtonInMessageBox(Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxResult.OK);
                        break;
                    case MessageBoxResult.Cancel:
                        Msi.MsiLauncher.UserClickButtonInMessageBox(Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxResult.CANCEL);
                        break;
                    case MessageBoxResult.Yes:
                        Msi.MsiLauncher.UserClickButtonInMessageBox(Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxResult.YES);
                        break;
                    case MessageBoxResult.No:
                        Msi.MsiLauncher.UserClickButtonInMessageBox(Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxResult.NO);
                        break;
                    case MessageBoxResult.None:
                        //NOTE: this will tell the launcher that the dialog was cancelled so the installation cancels.
                        Msi.MsiLauncher.UserClickButtonInMessageBox(Msi.MsiLauncher.MsiMessageBoxEventArgs.MessageBoxResult.NONE);
                        break;
                }

            }


        }
        #endregion




        /// <summary>
        /// This page only receives broker callbacks, so the broker-control members of the interface
        /// throw NotSupportedException.
        /// </summary>
        void IBrokerUser.PresetRequestList(XElement xBrokerRequest)
        {
            throw new NotSupportedException();
        }

        bool IBrokerUser.RunBroker()
        {
            throw new NotSupportedException();
        }

        void IBrokerUser.CancelBroker()
        {
            throw new NotSupportedException();
        }

        void IBrokerUser.CancelRequest()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Replaces resource-string references in the container using the main resource manager,
        /// with the custom resource manager passed as an additional source.
        /// </summary>
        public void LocalizeXml(XContainer container)
        {
            var localizer = new InstallTools.Utility.XmlTextLocalizer(InstResources.ResourceStrings.ResourceManager,
                                                                      new[] { InstResourcesCustom.ResourceStrings.ResourceManager });
            localizer.SubstituteResourceStrings(container);
        }

 


        #endregion

        #region IPageInFrame implementation

        /// <summary>
        /// Tells server whether we can go back
        /// </summary>
        /// <returns>true if we can go back to predecessor</returns>
        bool IPageInFrame.CanExecuteBackPage()
        {
            // Back and next both follow CanLeaveThisPage, so both are blocked for the whole broker
            // run.
            return CanLeaveThisPage;
        }

        /// <summary>
        /// Tells server whether we can go to next page
        /// </summary>
        /// <returns>true if we can go to next page</returns>
        bool IPageInFrame.CanExecuteNextPage()
        {
            return CanLeaveThisPage;
           }

        /// <summary>
        /// Check if cancel button should be enabled.
        /// Note this function is called periodically by server page, so does not
        /// need to register for event.
        /// </summary>
        /// <returns>true if we want to enable cancel button</returns>
        bool IPageInFrame.CanCancel()
        {
            // Cancelling is always allowed while the page is idle. While the broker runs, the user
            // is asked to confirm. A yes answer notifies the launcher, saves status to the
            // registry and shuts down the application.
            if (CanLeaveThisPage == true)
                return true;
            else
            {
                if (MessageBox.Show(InstResources.ResourceStrings.ConfirmFileExit, Application.Current.MainWindow.Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    Msi.MsiLauncher.UserClickCancelButton();
                    App app = (App)Application.Current;
                    app.SaveStatusToRegistry();
                    app.Shutdown();
                }
                // Returns false even after a shutdown has been requested, so the frame itself does
                // not run its own cancel step.
                return false;
            }
        }


        #endregion
    }
}
