/*
 * Connects a broker that runs a sequence of install requests to a WPF page. It loads the request
 * list from broker XML, can filter it by name, and builds list-view rows for it. It then takes the
 * broker's callbacks to update those rows, the progress text and the page. DispatchRequired
 * re-sends callbacks that arrive off the UI thread through the page's Dispatcher, so the UI work
 * in those handlers runs on that thread. When a request completes, it records retry and skip flags
 * and asks the broker to run the next request. PresetRequestList or PresetRequestListWithExclusion
 * must run before the broker raises events, because they create the row controller that the
 * handlers use.
 */
namespace Installer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using System.Xml;
    using System.Xml.Linq;
    using Installer.InstallerUtil;
    using InstallTools.Broker;

    public class BrokerUser : IBrokerUser
    {
        private readonly System.Resources.ResourceManager _resourceManager;
        private readonly System.Resources.ResourceManager _resourceManagerCustom;
        private readonly TextBlock _progressInfoText;
        private readonly ListView _requestListView;
        private readonly IBrokerUserPage _interfaceBrokerUserPage;
        private readonly Broker _broker;
        /// <summary>
        /// The requests the broker will run. getRequestinformation and GetExistingRequestList fill
        /// it through out parameters, the exclusion list prunes it, and RunBroker passes it to
        /// GoExecuteRequest.
        /// </summary>
        public List<Request> reqListObj ;
        /// <summary>
        /// Created by prepareUI and null until then, so every broker callback that uses it needs a
        /// preset list first.
        /// </summary>
        private RequestUIListControl _requestUiListControl;
        /// <summary>
        /// Null until PromptContinueNextRequestOnFail runs. That method sets it to false first and
        /// sets it to true only when the user answers Yes.
        /// </summary>
        private bool? _setUserContinueNextRequestOnFail;
        /// <summary>
        /// This flag and the skip flag below are recomputed from each finished request's result in
        /// SetSkipRetryNextRequest.
        /// </summary>
        private bool _setUserRetryNextRequest;
        private bool _setUserSkipNextRequest;
        /// <summary>
        /// Read by checkExclusionList; stays null unless PresetRequestListWithExclusion has run.
        /// </summary>
        private List<string> _requestExclusionList;
 
        public BrokerUser(IBrokerUserPage interfaceBrokerUserPage, ListView requestListView, TextBlock progressInfoText, System.Resources.ResourceManager resourceManager, System.Resources.ResourceManager resourceManagerCustom)
        {
            _interfaceBrokerUserPage = interfaceBrokerUserPage;
            _requestListView = requestListView;
            _progressInfoText = progressInfoText;
            _resourceManager = resourceManager;
            _resourceManagerCustom = resourceManagerCustom;
  
            // The broker gets this instance as its IBrokerUser and calls back into it for request
            // start, progress and completion.
            _broker = new Broker(this);
        }

        /// <summary>
        /// The methods of this class use the page passed to the constructor, not this property.
        /// </summary>
        public IBrokerUserPage BrokerUserPage { get; set; }
        public bool? UserContinueNextRequestOnFail 
        { 
          get { return _setUserContinueNextRequestOnFail; } 
        }

        public bool UserRetryNextRequest
        {
          get{ return _setUserRetryNextRequest;}
        }

        public bool UserSkipNextRequest
        {
          get{ return _setUserSkipNextRequest;}
        }

        public void BrokerRequestStart(XElement x)
        {
            // Called off the UI thread, this re-invokes itself on the dispatcher and returns. The
            // re-entered call passes the check and updates the rows.
            if (DispatchRequired(this.GetDispatcher(), this.BrokerRequestStart, x))
            {
                return;
            }            

            this._requestUiListControl.BrokerStartEventHandler(x);
        }

        public void BrokerProgress(XElement x)
        {
            BrokerProgress(x, null);
        }

        public void BrokerProgress(XElement x, List<Request> requestList)
        {
            if (DispatchRequired<XElement, List<Request>>(this.GetDispatcher(), this.BrokerProgress, x, requestList))
            {
                return;
            }

            if (x == null)
            {
                throw new ArgumentNullException("x");
            }

            if (x.Name.ToString() == "ProgressInfo")
            {
                // Update the ProgressEventHandler Event handler with the request element and request list
                 this._requestUiListControl.ProgressEventHandler(x);
            }
            else
            {
                // Update the ProgressEventHandler Event handler with the request element and request list
                this._requestUiListControl.ProgressEventHandler(x);
            }
            
        }

        public void RequestStart(XElement x)
        {
            if (DispatchRequired(this.GetDispatcher(), this.RequestStart, x))
            {
                return;
            }

            if (x == null)
            {
                throw new ArgumentNullException("x");
            }

            // XName converts from the string implicitly, so only an element named exactly
            // RequestStart with no namespace passes.
            if (x.Name != "RequestStart")
            {
                throw new ArgumentException("XElement Name attribute must be RequestStart");
            }

            this._requestUiListControl.RequestStartEventHandler(x);          
            // Scrolls only after the handler has run, so the list view follows the row that the
            // handler marked as currently running.
            this._requestListView.ScrollIntoView(this._requestUiListControl.CurrentRunningRequestUI);
        }
        
        public void RequestComplete(RequestResult result)
        {
            if (DispatchRequired(this.GetDispatcher(), this.RequestComplete, result))
            {
                 return;
            }    
            
            // The steps run in a fixed order: update the finished row, clear the progress line,
            // derive the retry and skip flags from this result, and pass the result to the page.
            // Only then does the broker continue, which can start the next request's callbacks.
            this._requestUiListControl.RequestCompletedEventHandler(result);
            this._progressInfoText.Text = string.Empty;   

            this.SetSkipRetryNextRequest(result);
            
            this._interfaceBrokerUserPage.SetPassedMode(result);

            // This method will also execute the next request or exit.
            // When no request to run, it will set value for the request completent flag, passed flag.
            this._broker.ExecuteNextRequest(result);
        }

        public void BrokerRequestComplete(XElement x)
        {
            if (DispatchRequired(this.GetDispatcher(), this.BrokerRequestComplete, x))
            {
                return;
            }
            
            // all request executed will set flags for completion and passed related to whole broker xml.
            this._interfaceBrokerUserPage.NotifyAllReqExecCompleted(x);
        }

        private void SetSkipRetryNextRequest(RequestResult result)
        {
            // Example: a success resets both flags. A failure with two requests still queued gives
            // retry true and skip true. A failure when GetRequestCount() is 0 gives retry true and
            // skip false, since nothing is left to skip to.
            if (result.Result == RequestResultState.Success)
            {
              _setUserRetryNextRequest = false;
              _setUserSkipNextRequest = false;
              return;
            }
            
            _setUserRetryNextRequest = true;
            
            if (this._broker.GetRequestCount() == 0)
            {
              _setUserSkipNextRequest = false; 
            }
            else
            {
              _setUserSkipNextRequest = true; 
            }
        }

        public void PromptContinueNextRequestOnFail()
        {

            // Defaults to false, so an admin install, where no prompt appears, always reports to
            // the broker that the run should not continue.
            _setUserContinueNextRequestOnFail = false;

            // Only prompt if it's not an Admin install
            if (Application.Current.Properties["AdminInstall"] == null)
            {
                RequestResult lastResult = _broker.GetCurrentRequestResult();

                // The selection moves only when the broker has a current result, and the result's
                // SequenceId is used as the list index.
                if (lastResult != null)
                {
                    // Scroll to the last request that was displayed
                    this._requestListView.SelectedIndex = lastResult.SequenceId;
                }

               if (
                    MessageBox.Show(
                        InstallerUtil.LocalizationString.GetGeneralString("RequestFailContinue"),
                            InstallerUtil.LocalizationString.GetGeneralString("Error"), MessageBoxButton.YesNo) ==
                    MessageBoxResult.Yes)
                {
                    // User wants to continue to next request
                    _setUserContinueNextRequestOnFail = true;
              }
              
            }

 
            // The cast cannot fail because the field was given a value above. The broker receives
            // the choice on both the prompted and the unprompted path.
            _broker.SetUserSetContinueNextRequestOnFail((bool)_setUserContinueNextRequestOnFail);
        }

        public void PresetRequestList(XElement xBrokerRequest)
        {
            // Fills reqListObj and the display list from the broker XML, then rebuilds the rows
            // from the display list.
            IEnumerable<RequestInfomation> requestInfomations = getRequestinformation(xBrokerRequest);
            this.prepareUI(requestInfomations);
        }

        public void PresetRequestListWithExclusion(XElement xBrokerRequest, List<string> brokerExclusionList)
        {
            IEnumerable<RequestInfomation> requestInfomations = getRequestinformation(xBrokerRequest);
            // Filtering happens before prepareUI, so an excluded request never gets a row.
            requestInfomations = this.removeUnwantedBrokerRequests(requestInfomations, brokerExclusionList);
            prepareUI(requestInfomations);
        }

        private IEnumerable<RequestInfomation> getRequestinformation(XElement xBrokerRequest)
        {

            IEnumerable<RequestInfomation> requestInfomations = null;
            // Each of these three load failures shows a localized message and shuts the
            // application down with exit code 1. Other exception types propagate to the caller.
            try
            {
                // Also fills reqListObj through the out parameter, alongside the returned display
                // information.
                requestInfomations = this._broker.SetReadyExecuteRequest(xBrokerRequest, out reqListObj);  
            }
            catch (System.IO.FileNotFoundException)
            {
                System.Windows.MessageBox.Show(this._resourceManager.GetString("CouldNotLoadBroker"));
                System.Windows.Application.Current.Shutdown(1);
            }
            catch (XmlException)
            {
                System.Windows.MessageBox.Show(this._resourceManager.GetString("BrokerHasMalformedXml"));
                System.Windows.Application.Current.Shutdown(1);
            }
            catch (NullReferenceException exx)
            {
                System.Windows.MessageBox.Show(this._resourceManager.GetString("BrokerFileMissingRequestsTag"));
                GlobalLog.Log(this, InstallerUtil.GlobalLog.LogLevel.Error, "Null Reference exception when using Broker: " + exx, null);
                System.Windows.Application.Current.Shutdown(1);
            }

            if (requestInfomations == null)
            {
                throw new InvalidOperationException("Broker.SetReadyExecuteRequest returned null.");
            }

            return requestInfomations;
        }
    
     /// <summary>
     ///  Builds the request UI items from the request sequence id, UI name and time out value
     ///  and binds them to the request list view.
     /// </summary>
        private void prepareUI(IEnumerable<RequestInfomation> requestInfomations)
        {
            // Create the UI to run with this broker execution
            var requestUis = from req in requestInfomations
                             select new RequestUI()
                             {
                                 // Sequence id and timeout are copied as given; a null UiName
                                 // shows as a fixed placeholder text.
                                 SeqId = req.SequenceId,
                                 RequestUIName = req.UiName ?? "Unknown UIName",    
                                 Timeout = req.TimeOut                                
                             };

            this._requestUiListControl = new RequestUIListControl(requestUis);
            // Replaces any earlier controller and binding, so calling a preset method again
            // discards the previous rows.
            this._requestListView.ItemsSource = _requestUiListControl.RequestList;
        }

     /// <summary>
     /// Removes the requests whose name matches an entry of the exclusion list, so that they
     /// are neither run nor displayed.
     /// </summary>
        private IEnumerable<RequestInfomation> removeUnwantedBrokerRequests(IEnumerable<RequestInfomation> requestInfomations, List<string> brokerExclusionList)
        {
            // Stored before the RemoveAll calls, because both predicates read it through
            // checkExclusionList.
            this._requestExclusionList = brokerExclusionList;

            // getRequestinformation filled reqListObj just before this, so the run list and the
            // display list are pruned by the same names.
            var filteredRequests = requestInfomations.ToList();

            // Remove the unwanted requests with matching request name given in the exclusion list.
            reqListObj.RemoveAll(this.ContainsUnwantedRequest);
            filteredRequests.RemoveAll(this.ContainsUnwantedRequest);

            return filteredRequests.AsEnumerable();
        }

        /// <summary>
        /// Matches the request's Name attribute, as the displayed list does, so a request is run
        /// exactly when it is shown.
        /// </summary>
        private bool ContainsUnwantedRequest(Request request)
        {
            return checkExclusionList((string)request.RequestElement.Attribute("Name"));
        }

        private bool ContainsUnwantedRequest(RequestInfomation request)
        {
            return checkExclusionList(request.Name);
         
        }

        private  bool checkExclusionList(string request)
        {
            foreach (string exclusion in this._requestExclusionList)
            {
                // The match is a case-sensitive ordinal substring test, and the first match ends
                // the scan. Example: exclusion "Sql" removes a request named "InstallSqlServer"
                // but not one named "InstallSQLServer".
                if (request.Contains(exclusion))
                {
                    return true;
                }
            }

            return false;
        }

        public void GetExistingRequestList(bool include_last = false)
        {
            // include the last element for retry
            if (include_last)
            {
                // Both branches replace reqListObj with a list from the broker, and RunBroker then
                // executes that list.
                this._broker.SetRetryExecuteRequest(out this.reqListObj);
            }
            else
            {
                this._broker.SetContinueExecuteRequest(out this.reqListObj);
            }

        }

        public bool RunBroker()
        {
            // Returns false without running when the page reports passed mode, or when
            // GoExecuteRequest returns 0; otherwise returns true.
            if (this._interfaceBrokerUserPage.GetPassedMode())
            {
                // if failure on request, we wont run
                // broker, go back
                return false;
            }
            else
            {
                // Passes retry as false; RunBroker(bool) follows the same path with the flag
                // supplied by the caller.
                if (this._broker.GoExecuteRequest(this.reqListObj, false) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        public bool RunBroker(bool retry)
        {
            if (this._interfaceBrokerUserPage.GetPassedMode())
            {
                // if failure on request, we wont run
                // broker, go back
                return false;
            }
            else
            {
                if (this._broker.GoExecuteRequest(this.reqListObj, retry) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        public void CancelBroker()
        {
            this._broker.Cancel();
        }

        public void CancelRequest()
        {
            this._broker.CancelCurrentRequest();
        }

        public void LocalizeXml(XContainer container)
        {
            // Builds a new localizer on each call from the main and the custom resource managers.
            new InstallTools.Utility.XmlTextLocalizer(this._resourceManager, this._resourceManagerCustom).SubstituteResourceStrings(container);
        }

        private Dispatcher GetDispatcher()
        {
            // The dispatcher comes from the page, so every DispatchRequired call in this class
            // marshals to that page's thread.
            return this._interfaceBrokerUserPage.GetDispatcher();
        }

        public void QueryAndWait(InstallerUtil.QueryRequest xQueryRequest, XElement xQueryInformation)
        {
            if (xQueryRequest == null)
            {
                throw new ArgumentNullException("xQueryRequest");
            }

            if (xQueryInformation == null)
            {
                throw new ArgumentNullException("xQueryInformation");
            }

            // Unlike the broker callbacks, this does not marshal to the UI thread itself. The
            // request's wait handle is set after the page's call returns, so a thread blocked on
            // it can continue.
            this._interfaceBrokerUserPage.QueryAndWait(xQueryRequest, xQueryInformation);
            xQueryRequest.waitHandle.Set();
        }

  
        // Use the pattern below with methods that use the 
        // Dispatcher to invoke
        public static bool DispatchRequired(Dispatcher dispatcher, Action method)
        {
            if (dispatcher == null)
            {
                throw new ArgumentNullException("dispatcher");
            }

            if (method == null)
            {
                throw new ArgumentNullException("method");
            }

            // Example: from a worker thread CheckAccess is false, so Invoke runs the method
            // synchronously on the dispatcher thread, and true tells the caller to stop. On the UI
            // thread it returns false, and the caller does the work itself.
            if (!dispatcher.CheckAccess())
            {
                dispatcher.Invoke(method);
                return true;
            }

            return false;
        }

        public static bool DispatchRequired<T>(
            Dispatcher dispatcher,
            Action<T> method,
            T argument)
        {
            // Each generic overload wraps its arguments in a closure and hands it to the Action
            // version, which does the dispatcher null check and the thread test.
            if (method == null)
            {
                throw new ArgumentNullException("method");
            }

            return
                DispatchRequired(dispatcher, () => method(argument));
        }

        public static bool DispatchRequired<T1, T2>(
            Dispatcher dispatcher,
            Action<T1, T2> method,
            T1 argument1,
            T2 argument2)
        {
            if (method == null)
            {
                throw new ArgumentNullException("method");
            }

            return
                DispatchRequired(dispatcher, () => method(argument1, argument2));
        }
    }
}
