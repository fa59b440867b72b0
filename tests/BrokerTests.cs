/*
 * Tests the installer's request broker by standing in as its user. The constructor writes request
 * lists into a temporary folder, and Prepare reads page references to them into numbered requests.
 * Run starts the broker and waits for the end callback. Each callback appends one line to _calls,
 * and the tests compare those lines against the expected call order. RequestComplete hands every
 * result back through ExecuteNextRequest. PromptContinueNextRequestOnFail answers a failure prompt
 * only when _continueOnFail has a value. _onFirstRequestStart runs when request 0 starts, which
 * lets a test cancel mid-run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Installer.InstallerUtil;
using Xunit;

namespace Installer.Tests
{
    public class BrokerTests : IBrokerUser, IDisposable
    {
        private const string Platform = "<Request Name='Platform' Assembly='ProductInstallLib' Type='Installer.ProductLib.ProductInstallLib' Method='IsPlatformPresent'/>";
        /// <summary>
        /// LocalizeXml strips the '$' from the UIName. SetGlobal shows up in the trace as a
        /// QueryFromRequest carrying a SetGlobalProp element.
        /// </summary>
        private const string DbName = "<Request Name='DbName' UIName='$Check name' TimeOut='30' Assembly='InstallTools' Type='Installer.InstallTools.ConfigureSQL' Method='GetActualDatabaseName' SetGlobal='globalDatabaseName'/>";
        /// <summary>
        /// Prepare sets currentProductName to NoSuchProduct, and the Mixed test expects this check
        /// to fail under it.
        /// </summary>
        private const string Installed = "<Request Name='Installed' Assembly='ProductInstallLib' Type='Installer.ProductLib.ProductInstallLib' Method='IsProductInstalled' currentDisplayVersion='1.0'/>";
        /// <summary>
        /// The element is left unclosed so that the Slow list can close it as it is, and the Timed
        /// list can add TimeOut='1' before closing it.
        /// </summary>
        private const string Sleep = "<Request Name='Sleep' Assembly='mscorlib' Type='System.Threading.Thread' Method='Sleep' millisecondsTimeout='20000'";

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "BrokerTests" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _calls = new List<string>();
        /// <summary>
        /// BrokerRequestComplete sets this event, and Run resets it before each run and then waits
        /// on it.
        /// </summary>
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        private readonly Broker _broker;
        /// <summary>
        /// When this is null, the prompt callback logs "Prompt" but gives the broker no answer.
        /// </summary>
        private bool? _continueOnFail;
        /// <summary>
        /// This hook runs only for the request whose RequestID is 0. By default it does nothing.
        /// </summary>
        private Action _onFirstRequestStart = () => { };

        public BrokerTests()
        {
            _broker = new Broker(this);
            Directory.CreateDirectory(_folder);
            // Broker.xml holds four lists: Checks, Mixed, Slow and Timed. Mixed places the failing
            // Installed check between two requests that succeed.
            File.WriteAllText(Path.Combine(_folder, "Broker.xml"), "<Requests><BrokerRequest Name='Checks'>" + DbName + Platform + "</BrokerRequest>"
                + "<BrokerRequest Name='Mixed'>" + Platform + Installed + DbName + "</BrokerRequest>"
                + "<BrokerRequest Name='Slow'>" + Sleep + "/>" + Platform + "</BrokerRequest>"
                + "<BrokerRequest Name='Timed'>" + Sleep + " TimeOut='1'/>" + Platform + "</BrokerRequest></Requests>");
            // Here the Requests element is nested under Setup. A page reaches this list through
            // its FileName attribute.
            File.WriteAllText(Path.Combine(_folder, "More.xml"), "<Setup><Requests><BrokerRequest Name='More'>" + Platform + "</BrokerRequest></Requests></Setup>");
            // This file is malformed XML, so loading it throws XmlException. None.xml has no
            // Requests element, and the test expects NullReferenceException for it.
            File.WriteAllText(Path.Combine(_folder, "Bad.xml"), "<Requests>");
            File.WriteAllText(Path.Combine(_folder, "None.xml"), "<Setup/>");
        }

        /// <summary>
        /// Wraps the page's BrokerRequest references in a Page element and reads them as a preset
        /// list. SetReadyExecuteRequest then returns the numbered requests through its out
        /// parameter.
        /// </summary>
        private List<Request> Prepare(string pageRequests)
        {
            var global = new XElement("InstallGlobal", new XAttribute("globalSetupPath", _folder), new XAttribute("currentProductName", "NoSuchProduct"));
            List<Request> requests;
            _broker.SetReadyExecuteRequest(BrokerRequestFactory.ReadPresetRequestList(global, XElement.Parse("<Page>" + pageRequests + "</Page>")), out requests);
            return requests;
        }

        /// <summary>
        /// Takes the same lock as Add when clearing and copying the log. It asserts that
        /// GoExecuteRequest reports every request and that the end callback arrives within 15000
        /// ms.
        /// </summary>
        private string[] Run(List<Request> requests, bool retry = false)
        {
            lock (_calls) _calls.Clear();
            _done.Reset();
            Assert.Equal(requests.Count, _broker.GoExecuteRequest(requests, retry));
            Assert.True(_done.WaitOne(15000));
            lock (_calls) return _calls.ToArray();
        }

        /// <summary>
        /// Reads the RequestID that the broker stamped on each request element.
        /// </summary>
        private static int[] Ids(List<Request> requests) => requests.Select(r => (int)r.RequestElement.Attribute("RequestID")).ToArray();

        [Fact]
        public void RunsRequestsInOrderReportsThemAndStoresAValue()
        {
            var global = new XElement("InstallGlobal", new XAttribute("globalSetupPath", _folder));
            // The two lists are numbered in order across both: Checks yields 0 and 1, and More.xml
            // yields 2. The database value ' EEM ' comes back trimmed to EEM.
            var input = BrokerRequestFactory.ReadPresetRequestList(global, XElement.Parse("<Page><BrokerRequest Name='Checks' database=' EEM '/><BrokerRequest Name='More' FileName='More.xml'/></Page>"));
            List<Request> requests;
            var infos = _broker.SetReadyExecuteRequest(input, out requests).ToList();
            // Platform has no UIName and no TimeOut, so the info shows an empty name and 0.
            Assert.Equal(new[] { "0 DbName Check name 30", "1 Platform  0", "2 Platform  0" }, infos.Select(i => $"{i.SequenceId} {i.Name} {i.UiName} {i.TimeOut}"));
            Assert.Equal(new[] { 0, 1, 2 }, Ids(requests));
            // Each request logs a start, one progress tick, and a completion with the remaining
            // count going 2, 1, 0. No line carries "not current".
            Assert.Equal(new[] { "Start 0,1,2", "RequestStart 0 DbName", "ProgressChange 0 1/1", "QueryFromRequest <SetGlobalProp globalDatabaseName=\"EEM\" />",
                "Complete 0 Success left 2", "RequestStart 1 Platform", "ProgressChange 1 1/1", "Complete 1 Success left 1",
                "RequestStart 2 Platform", "ProgressChange 2 1/1", "Complete 2 Success left 0", "End AllRequestCompleted" }, Run(requests));
            Assert.Equal("EEM", _firstResult.ReturnData.Value);
        }

        [Fact]
        public void FailureStopsOrContinuesAsAnsweredAndKeepsRetryAndSkipLists()
        {
            // Mixed runs Platform (0), Installed (1) and DbName (2).
            List<Request> requests = Prepare("<BrokerRequest Name='Mixed'/>");
            _continueOnFail = false;
            Assert.Equal(new[] { "Start 0,1,2", "RequestStart 0 Platform", "ProgressChange 0 1/1", "Complete 0 Success left 2", "RequestStart 1 Installed",
                "ProgressChange 1 1/1", "Complete 1 Fail left 1", "Prompt", "End StoppedOnFail" }, Run(requests));
            Assert.Equal(RequestResultState.Fail, _broker.GetCurrentRequestResult().Result);
            List<Request> retry, skip;
            // The retry list starts at the failed request (1, 2), while the skip list holds only
            // the requests after it (2).
            _broker.SetRetryExecuteRequest(out retry);
            _broker.SetContinueExecuteRequest(out skip);
            Assert.Equal(new[] { 1, 2 }, Ids(retry));
            Assert.Equal(new[] { 2 }, Ids(skip));

            // A rerun with retry true keeps the original RequestID of 2.
            Assert.Equal(new[] { "Start 2", "RequestStart 2 DbName", "ProgressChange 2 1/1", "Complete 2 Success left 0", "End AllRequestCompleted" }, Run(skip, true));
            _continueOnFail = true;
            Assert.Equal(new[] { "Start 1,2", "RequestStart 1 Installed", "ProgressChange 1 1/1", "Complete 1 Fail left 1", "Prompt",
                "RequestStart 2 DbName", "ProgressChange 2 1/1", "Complete 2 Success left 0", "End AllRequestCompleted" }, Run(retry, true));
        }

        [Fact]
        public void CancelEndsTheRequestAndTheRunButCancelRequestOnlyTheRequest()
        {
            // Slow sleeps for 20000 ms, longer than Run's 15000 ms wait, so the run can pass only
            // if the cancel ends the sleep early.
            List<Request> requests = Prepare("<BrokerRequest Name='Slow'/>");
            _onFirstRequestStart = _broker.CancelCurrentRequest;
            // A cancelled request logs no ProgressChange. After the prompt, the run goes on to
            // request 1.
            Assert.Equal(new[] { "Start 0,1", "RequestStart 0 Sleep", "Complete 0 UserCancelled left 1", "Prompt",
                "RequestStart 1 Platform", "ProgressChange 1 1/1", "Complete 1 Success left 0", "End AllRequestCompleted" }, Run(requests));
            _onFirstRequestStart = _broker.Cancel;
            // Cancel stops the whole run with no prompt.
            Assert.Equal(new[] { "Start 0,1", "RequestStart 0 Sleep", "Complete 0 UserCancelled left 1", "End StoppedOnFail" }, Run(requests));
        }

        [Fact]
        public void RequestPastItsTimeOutEndsAsTimeOut()
        {
            List<Request> requests = Prepare("<BrokerRequest Name='Timed'/>");
            // Set to true so that the prompt after the time-out lets request 1 run.
            _continueOnFail = true;
            Assert.Equal(new[] { "Start 0,1", "RequestStart 0 Sleep", "Complete 0 TimeOut left 1", "Prompt",
                "RequestStart 1 Platform", "ProgressChange 1 1/1", "Complete 1 Success left 0", "End AllRequestCompleted" }, Run(requests));
            Assert.Equal(RequestResultState.TimeOut, _firstResult.Result);
        }

        [Fact]
        public void LoadErrorsAndUnknownNames()
        {
            Assert.Throws<FileNotFoundException>(() => Prepare("<BrokerRequest Name='X' FileName='Missing.xml'/>"));
            Assert.Throws<XmlException>(() => Prepare("<BrokerRequest Name='X' FileName='Bad.xml'/>"));
            // None.xml has no Requests element.
            Assert.Throws<NullReferenceException>(() => Prepare("<BrokerRequest Name='X' FileName='None.xml'/>"));
            List<Request> none = Prepare("<BrokerRequest Name='Unknown'/>");
            Assert.Empty(none);
            // This calls GoExecuteRequest directly, because Run would also wait for an end
            // callback.
            Assert.Equal(0, _broker.GoExecuteRequest(none, false));
        }

        /// <summary>
        /// RequestComplete stores the result of the request with SequenceId 0 here.
        /// </summary>
        private RequestResult _firstResult;

        public void Dispose() => Directory.Delete(_folder, true);

        private void Add(string call)
        {
            lock (_calls) _calls.Add(call);
        }

        /// <summary>
        /// Logs the RequestIDs of the list's Request children, for example "Start 0,1,2".
        /// </summary>
        public void BrokerRequestStart(XElement x) => Add("Start " + string.Join(",", x.Elements("Request").Select(r => (string)r.Attribute("RequestID"))));
        public void BrokerProgress(XElement x) => BrokerProgress(x, null);
        /// <summary>
        /// Logs the element name, RequestID and step over total ticks, for example "ProgressChange
        /// 0 1/1".
        /// </summary>
        public void BrokerProgress(XElement x, List<Request> requestList) => Add($"{x.Name} {x.Attribute("RequestID").Value} {x.Attribute("CurrentProgressStep").Value}/{x.Attribute("TotalTicks").Value}");

        public void RequestStart(XElement x)
        {
            Add($"RequestStart {x.Attribute("RequestID").Value} {x.Element("Request").Attribute("Name").Value}");
            if (x.Attribute("RequestID").Value == "0") _onFirstRequestStart();
        }

        /// <summary>
        /// The entry adds " not current" if the broker's current result is a different object. The
        /// result then goes back through ExecuteNextRequest, after which the traces show the
        /// prompt, the next request or the end.
        /// </summary>
        public void RequestComplete(RequestResult result)
        {
            if (result.SequenceId == 0) _firstResult = result;
            Add($"Complete {result.SequenceId} {result.RequestElement.Attribute("Result").Value} left {_broker.GetRequestCount()}"
                + (_broker.GetCurrentRequestResult() == result ? "" : " not current"));
            _broker.ExecuteNextRequest(result);
        }

        /// <summary>
        /// The element name is AllRequestCompleted or StoppedOnFail, and setting _done releases
        /// Run.
        /// </summary>
        public void BrokerRequestComplete(XElement x)
        {
            Add("End " + x.Name);
            _done.Set();
        }

        public void PromptContinueNextRequestOnFail()
        {
            Add("Prompt");
            if (_continueOnFail.HasValue) _broker.SetUserSetContinueNextRequestOnFail(_continueOnFail.Value);
        }

        /// <summary>
        /// Answers every query with Result='true' and sets the wait handle so that the waiting side
        /// can resume.
        /// </summary>
        public void QueryAndWait(QueryRequest xQueryRequest, XElement xQueryInformation)
        {
            Add(xQueryInformation.Name + " " + xQueryRequest.xQuery);
            xQueryRequest.xResult = new XElement("QueryReturn", new XAttribute("Result", "true"));
            xQueryRequest.waitHandle.Set();
        }

        public void PresetRequestList(XElement xBrokerRequest) { }
        public bool RunBroker() => false;
        public void CancelBroker() { }
        public void CancelRequest() { }

        /// <summary>
        /// Strips leading '$' from every UIName in the container, so "$Check name" becomes "Check
        /// name".
        /// </summary>
        public void LocalizeXml(XContainer container)
        {
            foreach (XAttribute name in container.Descendants().Attributes("UIName")) name.Value = name.Value.TrimStart('$');
        }
    }
}
