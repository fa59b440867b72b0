using System.Collections.Generic;
using System.Xml.Linq;

namespace Installer.InstallerUtil
{
	/// <summary>
	/// Receiver of a Broker's callbacks. They arrive on the broker's worker threads, except
	/// PromptContinueNextRequestOnFail and BrokerRequestComplete, which run on the thread that calls
	/// Broker.ExecuteNextRequest.
	/// </summary>
	public interface IBrokerUser
	{
		void BrokerRequestStart(XElement x);

		void BrokerProgress(XElement x);

		void BrokerProgress(XElement x, List<Request> requestList);

		void RequestStart(XElement x);

		/// <summary>
		/// Must end by calling Broker.ExecuteNextRequest with the result.
		/// </summary>
		void RequestComplete(RequestResult result);

		void BrokerRequestComplete(XElement x);

		/// <summary>
		/// Answers through Broker.SetUserSetContinueNextRequestOnFail; no answer means continue.
		/// </summary>
		void PromptContinueNextRequestOnFail();

		void QueryAndWait(QueryRequest xQueryRequest, XElement xQueryInformation);

		void PresetRequestList(XElement xBrokerRequest);

		bool RunBroker();

		void CancelBroker();

		void CancelRequest();

		/// <summary>
		/// Replaces the resource references in the request definitions before they are used.
		/// </summary>
		void LocalizeXml(XContainer container);
	}
}
