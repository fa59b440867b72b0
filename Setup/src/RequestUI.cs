/*
 * Tracks how each installer request looks on screen and updates that from progress messages.
 * RequestUI holds one request's status, message and progress-bar values; its notifying setters
 * raise PropertyChanged only when the value actually changes, so bound controls refresh.
 * RequestUIListControl keeps a list of these objects and sends each incoming XML element or
 * RequestResult to the matching one by comparing its RequestID or SequenceId with SeqId. The
 * expected order is a broker start that resets every listed request to Pending, then for each
 * request a start, any progress or cancel messages, and a completion. CurrentRunningRequestUI
 * points at a request from its start until the next completion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Installer.InstallerUtil;
using System.Xml.Linq;
using System.Windows;

namespace Installer
{
    public class RequestUI : INotifyPropertyChanged
    {
        #region properites

        public RequestResult ReturnAttach { get; set; }
        /// <summary>
        /// Every handler matches incoming RequestID or SequenceId values against this key; like
        /// ReturnAttach it raises no change notification.
        /// </summary>
        public int SeqId { get; set; }

        private string requestMessage_priv;
        public string RequestMessage
        {
            get
            {
                return requestMessage_priv;
            }
            set
            {
                if (requestMessage_priv != value)
                {
                    requestMessage_priv = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("RequestMessage"));
                }
            }
        }

        private RequestStatus status_priv;
        public RequestStatus Status
        {
            get
            {
                return status_priv;
            }
            // The cancel and progress values are set before the Status notification at the end, so
            // a listener reacting to Status already sees them. Assigning the current status again
            // does nothing, including these side effects.
            set
            {
                if (status_priv != value)
                {
                    status_priv = value;

                    // the cancel button is only enabled while the request is running.
                    // In all other cases, it is disbaled
                    if (value == RequestStatus.Running)
                    {
                        IsCancelEnable = true;
                    }
                    else
                    {
                        IsCancelEnable = false;
                    }

                    // if the request is complete, keep the progress bar at 100% full.
                    switch (value)
                    {
                        // Pending and Canceling are not in this list, so they leave the progress
                        // values as they were. For example, Failed after 10 of 50 ticks sets
                        // TotalProgressSteps 100 and ProgressStep 100, a full bar.
                        case RequestStatus.Completed:
                        case RequestStatus.Failed:
                        case RequestStatus.Canceled:
                        case RequestStatus.Warning:
                            IsDeterminateProgress = false;
                            TotalProgressSteps = 100;
                            ProgressStep = 100;
                            VisibilityProgress = Visibility.Visible;
                            break;
                    }

                    OnPropertyChanged(new PropertyChangedEventArgs("Status"));
                }
            }
        }

        public string RequestUIName { get; set; }

        public int Timeout { get; set; }

        private int progressStep_priv;
        public int ProgressStep
        {
            get
            {
                return progressStep_priv;
            }
            set
            {
                if (progressStep_priv != value)
                {
                    progressStep_priv = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ProgressStep"));
                }
            }
        }

        /// <summary>
        /// Starting at 100 matters because RequestStartEventHandler treats a total of 1 or less
        /// differently, so a new request accepts progress messages.
        /// </summary>
        private int totalProgressSteps_priv = 100;
        public int TotalProgressSteps
        {
            get
            {
                return totalProgressSteps_priv;
            }
            set
            {
                if (totalProgressSteps_priv != value)
                {
                    totalProgressSteps_priv = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("TotalProgressSteps"));
                }
            }
        }

        private string progressInfo_priv = string.Empty;
        public string ProgressInfo
        {
            get
            {
                return progressInfo_priv;
            }
            set
            {
                if (progressInfo_priv != value)
                {
                    progressInfo_priv = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ProgressInfo"));
                }
            }
        }

        private bool isDeterminateProgress_priv = false;
        public bool IsDeterminateProgress
        {
            get
            {
                return isDeterminateProgress_priv;
            }
            set
            {
                if (isDeterminateProgress_priv != value)
                {
                    isDeterminateProgress_priv = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsDeterminateProgress"));
                }
            }
        }

        /// <summary>
        /// With no initializer this starts as Visibility.Visible, the enum's zero value.
        /// </summary>
        private Visibility visibilityProgress_priv;
        public Visibility VisibilityProgress
        {
            get
            {
                return visibilityProgress_priv;
            }
            set
            {
                if (visibilityProgress_priv != value)
                {
                    visibilityProgress_priv = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("VisibilityProgress"));
                }
            }
        }

        private bool isCancelEnalbe_priv;

        public bool IsCancelEnable
        {
            get
            {
                return isCancelEnalbe_priv;
            }
            set
            {
                if (isCancelEnalbe_priv != value)
                {
                    isCancelEnalbe_priv = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsCancelEnable"));
                }
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when at least one handler is subscribed.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
    }

    public class RequestUIListControl
    {
        private Collection<RequestUI> requestList = new Collection<RequestUI>();

        public RequestUIListControl(IEnumerable<RequestUI> value)
        {
            this.CurrentRunningRequestUI = null;

            if (value == null)
            {
                throw new System.ArgumentNullException("value");
            }

            // Items are added once here, so the list does not follow later changes to the source
            // sequence. An empty sequence gives an empty list, and every lookup then returns null.
            foreach (RequestUI requestUI in value)
            {
                RequestList.Add(requestUI);
            }
        }

        public Collection<RequestUI> RequestList
        {
            get
            {
                return requestList;
            }
        }

        public RequestUI CurrentRunningRequestUI { get; set; }

        /// <summary>
        /// Linear search that returns the first match when SeqIds repeat, or null when none
        /// matches. Every caller treats null as a request to ignore or log, never as an error
        /// thrown.
        /// </summary>
        private RequestUI GetRequestUIBySeqID(int seqID)
        {
            foreach (RequestUI reqUI in RequestList)
            {
                if (reqUI.SeqId == seqID)
                {
                    return reqUI;
                }
            }

            return null;
        }

        public void ProgressEventHandler(XElement element)
        {
            if (element == null)
            {
                throw new System.ArgumentNullException("element");
            }

            // int.Parse throws FormatException on non-numeric text, unlike
            // RequestStartEventHandler, which logs and returns.
            int reqID = int.Parse(element.Attribute("RequestID").Value);

            RequestUI reqUI = GetRequestUIBySeqID(reqID);
            if (reqUI == null)
            {
                return;
            }

            // The element name picks the action. Any other name is logged and then throws
            // NotImplementedException to the caller.
            switch (element.Name.ToString())
            {
                case "ProgressInfo":
                    {
                        // The same text goes to both the progress line and the request message.
                        reqUI.ProgressInfo = element.Attribute("ProgressInfo").Value;
                        reqUI.RequestMessage = element.Attribute("ProgressInfo").Value;
                    }
                    break;
                case "ProgressChange":
                    {
                        // While IsDeterminateProgress is true, set at start when the total was 1
                        // or less, tick messages are ignored until the completion handler clears
                        // the flag.
                        if (!reqUI.IsDeterminateProgress)
                        {
                            // For example, TotalTicks="50" with CurrentProgressStep="10" gives
                            // ProgressStep 10 of TotalProgressSteps 50.
                            int totalTicks = int.Parse(element.Attribute("TotalTicks").Value);
                            int currentProgressSteps = int.Parse(element.Attribute("CurrentProgressStep").Value);
                            //this relies on property "OnPropertyChanged". currently, these values have to be set in this order
                            reqUI.ProgressStep = currentProgressSteps;
                            reqUI.TotalProgressSteps = totalTicks;
                        }
                    }
                    break;
                case "ResetProgressBarTotalTicks":
                    {
                        if (!reqUI.IsDeterminateProgress)
                        {
                            int totalTicks = int.Parse(element.Attribute("TotalTicks").Value);
                            // Totals of 0 or 1 are ignored. TotalTicks="40" gives a bar reset to 0
                            // of 40.
                            if (totalTicks > 1)
                            {
                                reqUI.TotalProgressSteps = totalTicks;
                                reqUI.ProgressStep = 0;
                                reqUI.IsDeterminateProgress = false;
                                reqUI.VisibilityProgress = Visibility.Visible;
                            }
                        }
                    }
                    break;
                default:
                    GlobalLog.Log(this, GlobalLog.LogLevel.Error, "New progress type not recognized. See attachment", element);
                    throw new NotImplementedException("Invalid Progress Type Requested.");
            }
        }

        public void RequestStartEventHandler(XElement element)
        {
            if (element == null)
            {
                throw new System.ArgumentNullException("element");
            }

            int reqIDInt;
            // TryParse lets a bad id be logged instead of thrown, and also clears the running
            // request.
            if (!int.TryParse(element.Attribute("RequestID").Value, out reqIDInt))
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, "Could not parse the RequestID to an int", element);
                CurrentRunningRequestUI = null;
                return;
            }

            RequestUI reqUI = GetRequestUIBySeqID(reqIDInt);
            if (reqUI == null)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, "Could not load RequestUI by sequence/request ID.", element);
                CurrentRunningRequestUI = null;
                return;
            }

            // Status and CurrentRunningRequestUI are set before the Request child is checked, so
            // after the throw below the request stays Running with cancel enabled.
            reqUI.Status = RequestStatus.Running;
            CurrentRunningRequestUI = reqUI;
            if (element.Element("Request") == null)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, "Malformed XML passed to RequestUI. Missign 'Request' element.", element);
                throw new System.InvalidOperationException("'Request' element was missing from Xml blob.");
            }

            // After BrokerStartEventHandler the total is 100, so this gives false and later
            // ProgressChange messages apply. A total of 0 or 1, left by an earlier ProgressChange,
            // gives true and blocks them.
            reqUI.IsDeterminateProgress = reqUI.TotalProgressSteps <= 1;

            reqUI.VisibilityProgress = Visibility.Visible;
        }

        public void RequestCompletedEventHandler(RequestResult requestResult)
        {
            if (requestResult == null)
            {
                throw new System.ArgumentNullException("requestResult");
            }

            // Cleared first, so even a result with an unknown SequenceId ends the current running
            // request.
            CurrentRunningRequestUI = null;
            int reqIDint = requestResult.SequenceId;

            RequestUI reqUI = GetRequestUIBySeqID(reqIDint);
            if (reqUI == null)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, "Cannot find Request by the ReqID in xElement", requestResult.RequestElement);
                return;
            }

            //attach prpoeprties of RequestResult to RequestUI
            reqUI.ReturnAttach = requestResult;

            // Clearing the flag here leaves it false in every outcome, including the default case
            // where Status is not changed.
            if (reqUI.IsDeterminateProgress)
            {
                reqUI.IsDeterminateProgress = false;
            }

            switch (requestResult.Result)
            {
                case RequestResultState.Success:
                    reqUI.Status = RequestStatus.Completed;
                    // A non-empty Reason replaces the message. Otherwise the last text from
                    // progress or cancel handling stays visible.
                    if (!String.IsNullOrEmpty(requestResult.Reason))
                    {
                        reqUI.RequestMessage = requestResult.Reason;
                    }
                    break;
                case RequestResultState.Failure:
                    reqUI.Status = RequestStatus.Failed;
                    if (!String.IsNullOrEmpty(requestResult.Reason))
                    {
                        reqUI.RequestMessage = requestResult.Reason;
                    }
                    break;
                case RequestResultState.Cancel:
                    reqUI.Status = RequestStatus.Canceled;
                    if (!String.IsNullOrEmpty(requestResult.Reason))
                    {
                        reqUI.RequestMessage = requestResult.Reason;
                    }
                    break;
                case RequestResultState.warning:
                    reqUI.Status = RequestStatus.Warning;
                    if (!String.IsNullOrEmpty(requestResult.Reason))
                    {
                        reqUI.RequestMessage = requestResult.Reason;
                    }
                    break;
                // A timeout is shown as Failed with the localized timeout text, which replaces any
                // earlier message.
                case RequestResultState.TimeOut:
                        reqUI.Status = RequestStatus.Failed;
                        reqUI.RequestMessage = Installer.InstallerUtil.LocalizationString.GetGeneralString("TimeOut");
                    break;
                // An unknown result only logs. Status and message keep their previous values,
                // though ReturnAttach is already set.
                default:
                    GlobalLog.Log(this, GlobalLog.LogLevel.Error, "New notimplemented 'Reason' found in XML. attached xElement", requestResult.RequestElement);
                    break;
            }
        }

        public void RequestCancelEventHandler(XElement element)
        {
            if (element == null)
            {
                throw new System.ArgumentNullException("element");
            }

            // int.Parse throws on a non-numeric id, while an unknown id is silently ignored below.
            int reqID = int.Parse(element.Attribute("RequestID").Value);

            RequestUI reqUI = GetRequestUIBySeqID(reqID);
            if (reqUI != null)
            {
                // Canceling is neither Running nor a finished state, so the setter disables cancel
                // and leaves the progress values as they were.
                reqUI.Status = RequestStatus.Canceling;
                reqUI.RequestMessage = Installer.InstallerUtil.LocalizationString.GetGeneralString("Cancelling");
            }
        }

        /// <summary>
        /// Elements("Request") reads only direct children, so requests nested deeper are not reset.
        /// </summary>
        public void BrokerStartEventHandler(XContainer element)
        {
            if (element == null)
            {
                throw new System.ArgumentNullException("element");
            }

            // we need to set all the requests to pending ASAP
            IEnumerable<XElement> requests = element.Elements("Request");
            foreach (XElement request in requests)
            {
                string reqIDstr = request.Attribute("RequestID").Value;


                // A bad id on one request is caught and skipped, so the remaining requests are
                // still reset.
                try
                {
                    int reqIDInt = int.Parse(reqIDstr);

                    // An unknown id gives null and is skipped, like the other handlers do.
                    RequestUI reqUI = GetRequestUIBySeqID(reqIDInt);
                    if (reqUI == null)
                    {
                        continue;
                    }
                    // Pending disables cancel, and the bar goes back to 0 of 100 even when an
                    // earlier run left it at 100 of 100.
                    reqUI.Status = RequestStatus.Pending;
                    reqUI.ProgressInfo = string.Empty;
                    reqUI.ProgressStep = 0;
                    reqUI.TotalProgressSteps = 100;
                    reqUI.IsDeterminateProgress = false;
                    reqUI.RequestMessage = string.Empty;   
                }
                catch(ArgumentNullException)
                {
                    // object is not in list a reqID is null
                    // or corrupted XML an does not contain a reqID attribute
                }
                catch(FormatException)
                {
                    // object is not in list a reqID is null
                    // or corrupted XML an does not contain a reqID attribute
                }
                catch(OverflowException)
                {
                    // object is not in list a reqID is null
                    // or corrupted XML an does not contain a reqID attribute
                }





            }
        }
    }
}
