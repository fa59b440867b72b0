using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Installer.InstallerUtil;
using System.Xml.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Installer.InstallTools;
using InstResources;

namespace Installer
{
    /// <summary>
    /// Wizard page that runs background checks through brokerUser and gates the Next, Back and
    /// Cancel buttons on the combined result in passedMode.
    /// </summary>
    public class BrokerUserPageBase : Page
    {
        protected enum PassedMode
        {
            NotSet,
            Success,
            Fail,
            Warning,
            UserCancelled
        }

        /// <summary>
        /// Reset to NotSet whenever a check starts; only Success or Warning lets the user move
        /// forward.
        /// </summary>
        protected PassedMode passedMode = PassedMode.NotSet;
        /// <summary>
        /// Holds the mode from before the latest result, with UserCancelled recorded as Fail.
        /// </summary>
        protected PassedMode lastPassedMode = PassedMode.NotSet;

        /// <summary>
        /// Config Xml Element
        /// </summary>
        protected XElement xmlPageConfig;

        protected string PageName; //Assign from StepUi by broker framework

        //Assign from StepUi by broker framework
        protected bool skipConfigurationEnabled;
        protected bool retryConfigurationEnabled;

        protected BrokerUser brokerUser; // This is a reference to the main thread which will do the work in the background

        protected XElement GetPresetRequestListParm()
        {
            // Throws if the "GlobalProp" application property is missing or is not a
            // GlobalPropertyStore.
            return BrokerRequestFactory.ReadPresetRequestList(((GlobalPropertyStore)Application.Current.Properties["GlobalProp"]).GlobalElement, xmlPageConfig);
        }

        private bool m_isChecking = false;    // Indicate if Page is processing checking info
        /// <summary>
        /// While true, Back and Next stay disabled so the frame cannot change before the check
        /// finishes. The setter only acts when the value really changes.
        /// </summary>
        protected bool isChecking        // The main purpose was created for preventing the frame from being changed before checking is finished
        {
            set
            {
                if (m_isChecking != value)
                {
                    m_isChecking = value;

                    ButtonPanel buttonPanel = (ButtonPanel)((Window1)Application.Current.MainWindow).ButtonFrame.Content;
                    if (m_isChecking)
                    {
                        // Clearing the mode here means results from the new check are combined
                        // from scratch rather than mixed with the previous run.
                        passedMode = PassedMode.NotSet;
                        buttonPanel.NextButton.IsEnabled = false;
                        buttonPanel.BackButton.IsEnabled = false;
                    }
                    else
                    {
                        // Next is turned back on only for a passing result; on Fail or
                        // UserCancelled it stays disabled while Back and Cancel are restored.
                        if (passedMode == PassedMode.Success || passedMode == PassedMode.Warning)
                            buttonPanel.NextButton.IsEnabled = true;
                        buttonPanel.BackButton.IsEnabled = true;
                        // Cancel is turned back on here because CanCancel disables it when a
                        // cancel is requested during a check.
                        buttonPanel.CancelButton.IsEnabled = true;
                    }
                }
            }
            get
            {
                return m_isChecking;
            }
        }

        public void NotifyBrokerRequestStarted()
        {
        }

        /// <summary>
        /// 1. Check if any Fail encountered. If any, set current Page to Fail. If Fail is already set, no further change. 
        /// If no Fail found,
        /// 2. Check if any Warning encountered. If any, set current Page to Warning. If Warning is already set, no further change. 
        /// If no Warning found,
        /// 3. Check for any Success, if so, set current Page to Success. If there already is 1 or multiple Success, no further change.
        /// </summary>
        /// <param name="requestResult"></param>
        public virtual void SetPassedMode(RequestResult requestResult)
        {
            if (requestResult == null)
                return;

            // A cancelled run is remembered as Fail in lastPassedMode.
            if (passedMode == PassedMode.UserCancelled)
                lastPassedMode = PassedMode.Fail;
            else
                lastPassedMode = passedMode;

            switch (requestResult.Result)
            {
                case RequestResultState.Success:
                    // Results are merged by priority, Fail over Warning over Success. A later
                    // Success never overwrites an earlier Warning or Fail.
                    if (passedMode == PassedMode.NotSet)    // Set PassedMode to Success only when PassedMode is not set to anything before, 
                        passedMode = PassedMode.Success;    //  this is because after ValidPath, Success can still be passed in by CreateSubDir and CheckUserAccess
                    break;
                case RequestResultState.Fail:
                    GlobalLog.Log(this, GlobalLog.LogLevel.Normal, this.PageName + " request fail. Attached xArg.", requestResult.RequestElement);
                    passedMode = PassedMode.Fail;
                    break;
                case RequestResultState.Warning:
                    if (passedMode != PassedMode.Fail)    // If Fail has been set, do nothing.
                        passedMode = PassedMode.Warning;
                    break;
                case RequestResultState.UserCancelled:
                    // UserCancelled replaces Warning or Success but never an existing Fail.
                    if (passedMode != PassedMode.Fail)    // If Fail has been set, do nothing.
                        passedMode = PassedMode.UserCancelled;
                    break;
                // Error is treated the same as Fail.
                case RequestResultState.Error:
                    GlobalLog.Log(this, GlobalLog.LogLevel.Normal, this.PageName + " request fail. Attached xArg.", requestResult.RequestElement);
                    passedMode = PassedMode.Fail;
                    break;
                default:
                    GlobalLog.Log(this, GlobalLog.LogLevel.Error, this.PageName + " SetPassMode() has new result value not handled.", requestResult.RequestElement);
                    // Any new RequestResultState value must get its own case here, or this line
                    // throws.
                    throw new NotImplementedException(PageName + " SetPassMode() has new result value not handled");
            }
        }

        public virtual bool GetPassedMode()
        {
            if (passedMode == PassedMode.Success || passedMode == PassedMode.Warning)
                return true;

            return false;
        }

        public Dispatcher GetDispatcher()
        {
            return this.Dispatcher;
        }

        public void QueryAndWait(QueryRequest xQueryRequest, XElement xQueryInformation)
        {
            GlobalLog.Log(this, GlobalLog.LogLevel.Verbose, this.PageName + " QueryAndWait() is called. Attached xQueryRequest.xQuery", xQueryRequest.xQuery);
            GlobalLog.Log(this, GlobalLog.LogLevel.Verbose, this.PageName + " QueryAndWait() is called. Attached xQueryInformation", xQueryInformation);
            try
            {
                // Only a "QueryFromRequest" carrying a "SetGlobalProp" query is handled. Anything
                // else throws inside the try and is answered as an exception result.
                if (xQueryInformation.Name == "QueryFromRequest")
                {
                    if (xQueryRequest.xQuery.Name == "SetGlobalProp")
                    {
                        GlobalPropertyStore gp = Application.Current.Properties["GlobalProp"] as GlobalPropertyStore;
                        // Applies the requested values to the global store and returns the whole
                        // updated global element to the caller.
                        gp.SetValueByXml(xQueryRequest.xQuery, false);
                        xQueryRequest.xResult = new XElement("QueryReturn",
                            new XAttribute("Result", "true"),
                            gp.GlobalElement);

                    }
                    else
                    {
                        throw new NotImplementedException("The xQuery.Name is not SetGlobalProp");
                    }


                }
                else
                {
                    throw new NotImplementedException("The xQueryInformation.Name is not QueryFromRequest");
                }
            }
            catch (Exception ex)
            {
                // Failures are never rethrown. The caller receives Result="exception" together
                // with the exception text in xResult.
                xQueryRequest.xResult = new XElement("QueryReturn",
                    new XAttribute("Result", "exception"),
                    new XElement("Exception", ex));
                GlobalLog.Log(this, GlobalLog.LogLevel.Verbose, this.PageName + " QueryAndWait() has exception. Attached xQueryRequest.xResult", xQueryRequest.xResult);
            }
        }

        public virtual bool CanExecuteBackPage()
        {
            if (isChecking == true)
                return false;

            return true;
        }

        public virtual bool CanExecuteNextPage()
        {
            if (isChecking == true)
                return false;

            return GetPassedMode();
        }

        /// <summary>
        /// Returning false during a check stops the wizard from closing; the broker is asked to
        /// cancel instead, and Cancel stays disabled until isChecking is cleared.
        /// </summary>
        public virtual bool CanCancel()
        {
            if (isChecking)
            {
                brokerUser.CancelBroker();

                ((ButtonPanel)((Window1)Application.Current.MainWindow).ButtonFrame.Content).CancelButton.IsEnabled = false;

                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up a resource without throwing when it is missing
        /// </summary>
        /// <param name="resourceObject">.Net class object to find</param>
        /// <returns>object if found, null otherwise</returns>
        public object GetResource(object resourceObject)
        {
            object resource = null;

            // FindResource throws when the key is not found, so the exception is swallowed and
            // null is returned.
            try
            {
                resource = this.FindResource(resourceObject);
            }
            catch
            {
            }

            return resource;
        }
    }
}
