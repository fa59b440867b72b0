using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Installer.InstallerUtil
{
	/// <summary>
	/// A named request list a page config points at, with the file that defines it (null: the default).
	/// </summary>
	public class BrokerRequest
	{
		public string RequestName { get; set; }

		public string BrokerFileName { get; set; }
	}

	/// <summary>
	/// Builds broker input from a page config's BrokerRequest children.
	/// </summary>
	public static class BrokerRequestFactory
	{
		/// <summary>
		/// Gives &lt;BrokerRequests&gt; holding a copy of each BrokerRequest child of the page config,
		/// each with the global element appended as the source of global values.
		/// </summary>
		public static XElement ReadPresetRequestList(XElement globalElement, XElement pageConfig)
		{
			return new XElement("BrokerRequests",
				pageConfig.Elements("BrokerRequest").Select(x => new XElement("BrokerRequest", x.Attributes(), globalElement)));
		}

		public static IEnumerable<BrokerRequest> GetBrokerRequestList(XElement pageConfig)
		{
			return pageConfig.Elements("BrokerRequest").Select(x => new BrokerRequest
			{
				RequestName = (string)x.Attribute("Name"),
				BrokerFileName = (string)x.Attribute("FileName")
			}).ToList();
		}
	}
}
