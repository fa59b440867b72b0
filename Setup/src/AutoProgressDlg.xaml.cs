namespace Installer
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Threading;
    using System.Windows;
    using System.Xml.Linq;
    using Installer.InstallerUtil;
    using Installer.InstallTools.Utility;

    /// <summary>
    /// A modal progress dialog that runs one broker request (or list) and closes when it ends.
    /// ShowDialog returns true when every request succeeded (or IgnoreResult is set); otherwise
    /// DialogErrorCode tells why. Only one such dialog runs the broker at a time.
    /// </summary>
    public partial class AutoProgressDlg : Window, IBrokerUser
    {
        public enum ErrorCode
        {
            NoError,
            Fail,
            BrokerBusy,
            Timeout
        }

        private static int running;

        private readonly Broker broker;

        private readonly List<Request> requests;

        private bool owningBroker;

        /// <summary>
        /// Reads the requests the BrokerRequest element names; a missing, malformed or
        /// incomplete definition file raises FileNotFoundException, XmlException or
        /// NullReferenceException.
        /// </summary>
        public AutoProgressDlg(XElement brokerRequest)
        {
            InitializeComponent();
            broker = new Broker(this);
            broker.SetReadyExecuteRequest(brokerRequest, out requests);
            if (running != 0)
            {
                DialogErrorCode = ErrorCode.BrokerBusy;
            }
        }

        /// <summary>
        /// Set when the caller does not look at the outcome: the run then goes on past failures
        /// and the dialog answers true.
        /// </summary>
        public bool IgnoreResult { get; set; }

        public RequestResult RequestResult { get; private set; }

        public ErrorCode DialogErrorCode { get; private set; }

        public bool IsRequestAvailable()
        {
            return requests.Count > 0;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (DialogErrorCode == ErrorCode.NoError && Interlocked.CompareExchange(ref running, 1, 0) == 0)
            {
                owningBroker = true;
                if (broker.GoExecuteRequest(requests, false) > 0)
                {
                    return;
                }
                DialogErrorCode = ErrorCode.Fail;
            }
            else
            {
                DialogErrorCode = ErrorCode.BrokerBusy;
            }
            DialogResult = false;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (owningBroker)
            {
                broker.Cancel();
                Interlocked.Exchange(ref running, 0);
                owningBroker = false;
            }
        }

        public void BrokerRequestStart(XElement x)
        {
        }

        public void BrokerProgress(XElement x)
        {
        }

        public void BrokerProgress(XElement x, List<Request> requestList)
        {
        }

        public void RequestStart(XElement x)
        {
        }

        public void RequestComplete(RequestResult result)
        {
            RequestResult = result;
            broker.ExecuteNextRequest(result);
        }

        public void BrokerRequestComplete(XElement x)
        {
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                // A dialog the user has closed is no longer waiting for the outcome.
                if (!owningBroker)
                {
                    return;
                }
                RequestResultState state = RequestResult == null ? RequestResultState.Fail : RequestResult.Result;
                bool passed = state == RequestResultState.Success || state == RequestResultState.Warning;
                DialogErrorCode = passed || IgnoreResult ? ErrorCode.NoError
                    : state == RequestResultState.TimeOut ? ErrorCode.Timeout : ErrorCode.Fail;
                DialogResult = DialogErrorCode == ErrorCode.NoError;
            }));
        }

        public void PromptContinueNextRequestOnFail()
        {
            broker.SetUserSetContinueNextRequestOnFail(IgnoreResult);
        }

        /// <summary>
        /// A request's SetGlobalProp query sets those values in the global store.
        /// </summary>
        public void QueryAndWait(QueryRequest xQueryRequest, XElement xQueryInformation)
        {
            var globalProp = (GlobalPropertyStore)Application.Current.Properties["GlobalProp"];
            bool known = xQueryRequest.xQuery.Name == "SetGlobalProp";
            if (known)
            {
                globalProp.SetValueByXml(xQueryRequest.xQuery, false);
            }
            xQueryRequest.xResult = new XElement("QueryReturn", new XAttribute("Result", known ? "true" : "false"), globalProp.GlobalElement);
            xQueryRequest.waitHandle.Set();
        }

        public void PresetRequestList(XElement xBrokerRequest)
        {
        }

        public bool RunBroker()
        {
            return broker.GoExecuteRequest(requests, false) > 0;
        }

        public void CancelBroker()
        {
            broker.Cancel();
        }

        public void CancelRequest()
        {
            broker.CancelCurrentRequest();
        }

        public void LocalizeXml(XContainer container)
        {
            new XmlTextLocalizer(InstResources.ResourceStrings.ResourceManager, InstResourcesCustom.ResourceStrings.ResourceManager).SubstituteResourceStrings(container);
        }
    }
}
