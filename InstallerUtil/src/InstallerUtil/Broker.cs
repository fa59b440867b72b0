using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Installer.InstallTools.Broker;

namespace Installer.InstallerUtil
{
	/// <summary>
	/// Runs request lists for an IBrokerUser, one request at a time on worker threads. A run is
	/// BrokerRequestStart, then for each request RequestStart, BrokerProgress and RequestComplete,
	/// whose handler calls ExecuteNextRequest; that starts the next request, or after a failure asks
	/// PromptContinueNextRequestOnFail, and ends with BrokerRequestComplete(AllRequestCompleted or
	/// StoppedOnFail). The last run is kept for retry and skip.
	/// </summary>
	public class Broker
	{
		/// <summary>
		/// The definition file used when a BrokerRequest names none.
		/// </summary>
		public const string DefaultBrokerFileName = "Broker.xml";

		private readonly IBrokerUser _user;
		private readonly object _lock = new object();
		private List<Request> _runList = new List<Request>();
		private int _nextIndex;
		private RequestResult _lastResult;
		private Request _currentRequest;
		private bool _running;
		private bool _cancelled;
		private bool? _continueOnFail;

		public Broker(IBrokerUser user)
		{
			_user = user;
		}

		/// <summary>
		/// Reads the requests that the BrokerRequest (or each BrokerRequest of a BrokerRequests
		/// element) names: the &lt;BrokerRequest Name=".."&gt; list of the Requests element in its
		/// FileName (default Broker.xml), relative to the globalSetupPath of its global element. The
		/// requests are localised and numbered from 0. A missing file throws FileNotFoundException,
		/// malformed XML XmlException, a file without Requests NullReferenceException. An unknown
		/// name gives no requests.
		/// </summary>
		public IEnumerable<RequestInfomation> SetReadyExecuteRequest(XElement xBrokerRequest, out List<Request> requests)
		{
			requests = new List<Request>();
			foreach (XElement brokerRequest in xBrokerRequest.Name == "BrokerRequests" ? xBrokerRequest.Elements("BrokerRequest") : new[] { xBrokerRequest })
			{
				XElement global = brokerRequest.Elements().LastOrDefault();
				global = global == null ? null : new XElement(global);
				string folder = (string)global?.Attribute("globalSetupPath") ?? AppDomain.CurrentDomain.BaseDirectory;
				string file = Path.Combine(folder, (string)brokerRequest.Attribute("FileName") ?? DefaultBrokerFileName);
				if (!File.Exists(file))
				{
					throw new FileNotFoundException("Broker request file not found.", file);
				}

				XElement definitions = XDocument.Load(file).Root.DescendantsAndSelf("Requests").FirstOrDefault();
				if (definitions == null)
				{
					throw new NullReferenceException(file + " has no Requests element.");
				}

				XElement list = definitions.Elements("BrokerRequest").FirstOrDefault(x => (string)x.Attribute("Name") == (string)brokerRequest.Attribute("Name"));
				if (list == null)
				{
					continue;
				}

				_user.LocalizeXml(list);
				foreach (XElement definition in list.Elements("Request"))
				{
					var element = new XElement(definition);
					element.SetAttributeValue("RequestID", requests.Count);
					requests.Add(element.Elements("MsiFile").Any()
						? (Request)new MsiRequest(element, brokerRequest, global, Path.GetDirectoryName(file))
						: new GeneralRequest(element, brokerRequest, global, Path.GetDirectoryName(file)));
				}
			}

			return requests.Select(r => new RequestInfomation
			{
				SequenceId = r.SequenceId,
				UiName = (string)r.RequestElement.Attribute("UIName"),
				TimeOut = r.TimeOut,
				Name = (string)r.RequestElement.Attribute("Name")
			}).ToList();
		}

		/// <summary>
		/// SetReadyExecuteRequest, then GoExecuteRequest.
		/// </summary>
		public int ExecuteRequest(XElement xBrokerRequest)
		{
			List<Request> requests;
			SetReadyExecuteRequest(xBrokerRequest, out requests);
			return GoExecuteRequest(requests, false);
		}

		/// <summary>
		/// Starts running the requests on a worker thread and returns their count at once; 0 when
		/// the list is empty or a run is still going. retry keeps the last result until the first
		/// new one.
		/// </summary>
		public int GoExecuteRequest(List<Request> requests, bool retry)
		{
			lock (_lock)
			{
				if (requests == null || requests.Count == 0 || _running)
				{
					return 0;
				}

				_running = true;
				_cancelled = false;
				_runList = new List<Request>(requests);
				_nextIndex = 0;
				if (!retry)
				{
					_lastResult = null;
				}
			}

			var start = new XElement("BrokerRequestStart", _runList.Select(r => new XElement(r.RequestElement)));
			StartWorker(() =>
			{
				_user.BrokerRequestStart(start);
				RunNextRequest();
			});
			return _runList.Count;
		}

		/// <summary>
		/// Called by the user when it has handled RequestComplete; it does not wait for any request.
		/// </summary>
		public void ExecuteNextRequest(RequestResult last)
		{
			bool stop;
			lock (_lock)
			{
				if (!_running)
				{
					return;
				}

				stop = _cancelled;
			}

			if (!stop && GetRequestCount() > 0 && last != null && last.Result != RequestResultState.Success && last.Result != RequestResultState.Warning)
			{
				_continueOnFail = null;
				_user.PromptContinueNextRequestOnFail();
				stop = _continueOnFail == false;
			}

			lock (_lock)
			{
				stop = stop || _cancelled;
			}

			if (stop || GetRequestCount() == 0)
			{
				Finish(stop ? "StoppedOnFail" : "AllRequestCompleted");
			}
			else
			{
				StartWorker(RunNextRequest);
			}
		}

		/// <summary>
		/// Requests of the current or last run still to run.
		/// </summary>
		public int GetRequestCount()
		{
			lock (_lock)
			{
				return _runList.Count - _nextIndex;
			}
		}

		public RequestResult GetCurrentRequestResult()
		{
			return _lastResult;
		}

		public void SetUserSetContinueNextRequestOnFail(bool continueOnFail)
		{
			_continueOnFail = continueOnFail;
		}

		/// <summary>
		/// The last run's last request run and the requests after it.
		/// </summary>
		public void SetRetryExecuteRequest(out List<Request> requests)
		{
			lock (_lock)
			{
				int from = _lastResult != null && _nextIndex > 0 ? _nextIndex - 1 : _nextIndex;
				requests = _runList.GetRange(from, _runList.Count - from);
			}
		}

		/// <summary>
		/// The last run's requests not yet run.
		/// </summary>
		public void SetContinueExecuteRequest(out List<Request> requests)
		{
			lock (_lock)
			{
				requests = _runList.GetRange(_nextIndex, _runList.Count - _nextIndex);
			}
		}

		/// <summary>
		/// Cancels the running request and ends the run after it.
		/// </summary>
		public void Cancel()
		{
			lock (_lock)
			{
				if (_running)
				{
					_cancelled = true;
					_currentRequest?.CancelEvent.Set();
				}
			}
		}

		/// <summary>
		/// Cancels the running request only.
		/// </summary>
		public void CancelCurrentRequest()
		{
			lock (_lock)
			{
				_currentRequest?.CancelEvent.Set();
			}
		}

		private void RunNextRequest()
		{
			Request request;
			bool cancelled;
			lock (_lock)
			{
				request = _runList[_nextIndex];
				request.CancelEvent.Reset();
				_currentRequest = request;
				cancelled = _cancelled;
			}

			_user.RequestStart(new XElement("RequestStart", new XAttribute("RequestID", request.SequenceId), new XElement(request.RequestElement)));
			RequestResult result = request.Run(_user, _runList, cancelled);
			lock (_lock)
			{
				_nextIndex++;
				_lastResult = result;
				_currentRequest = null;
			}

			_user.RequestComplete(result);
		}

		private void Finish(string completion)
		{
			lock (_lock)
			{
				if (!_running)
				{
					return;
				}

				_running = false;
			}

			_user.BrokerRequestComplete(new XElement(completion));
		}

		private void StartWorker(Action work)
		{
			var thread = new Thread(() =>
			{
				try
				{
					work();
				}
				catch (Exception ex)
				{
					GlobalLog.LogError(ex, "The broker stopped on an error of its user.");
					Finish("StoppedOnFail");
				}
			});
			thread.IsBackground = true;
			thread.Name = "Broker";
			thread.Start();
		}
	}
}
