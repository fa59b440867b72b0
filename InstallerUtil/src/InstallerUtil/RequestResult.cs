using System.Threading;
using System.Xml.Linq;

namespace Installer.InstallerUtil
{
	/// <summary>
	/// Outcome of one broker request. The pages use three spellings (BrokerUserPageBase, RequestUI and
	/// LaunchMsiPage), so each value has its aliases; TimeOut is reported as Error.
	/// </summary>
	public enum RequestResultState
	{
		Success = 0,
		Fail = 1,
		Warning = 2,
		UserCancelled = 3,
		Error = 4,
		TimeOut = Error,
		Failure = Fail,
		FAILED = Fail,
		warning = Warning,
		Cancel = UserCancelled,
		CANCEL = UserCancelled,
		TIMEOUT = TimeOut
	}

	/// <summary>
	/// Result of one request, handed to IBrokerUser.RequestComplete.
	/// </summary>
	public class RequestResult
	{
		public RequestResultState Result { get; set; }

		/// <summary>
		/// The request's RequestID: its 0-based position in the preset request list.
		/// </summary>
		public int SequenceId { get; set; }

		/// <summary>
		/// A copy of the request element with Result, Reason and ReturnData attached.
		/// </summary>
		public XElement RequestElement { get; set; }

		public string Reason { get; set; }

		/// <summary>
		/// What the request's method returned (a list is joined with '|'); null when nothing.
		/// </summary>
		public XElement ReturnData { get; set; }
	}

	/// <summary>
	/// A question a running request asks its IBrokerUser. The user fills xResult and sets waitHandle.
	/// </summary>
	public class QueryRequest
	{
		public XElement xQuery;

		public XElement xResult;

		public EventWaitHandle waitHandle = new ManualResetEvent(false);

		public QueryRequest(XElement query)
		{
			xQuery = query;
		}
	}
}
