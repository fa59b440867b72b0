using System;
using System.Xml.Linq;

namespace Installer.InstallerUtil
{
	/// <summary>
	/// Event data carried as XML; GlobalPropertyStore sends
	/// &lt;GlobalPropChanged PropertyName="globalSetupType" PropertyValue="..."/&gt;.
	/// </summary>
	public class XElementArgs : EventArgs
	{
		public XElementArgs(XElement element)
		{
			xElement = element;
		}

		public XElement xElement { get; private set; }
	}
}
