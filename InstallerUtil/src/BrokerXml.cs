using System.Xml.Linq;

namespace Installer
{
	/// <summary>
	/// Helpers for reading broker and page configuration XML.
	/// </summary>
	public static class BrokerXml
	{
		/// <summary>
		/// The attribute's value, or defaultValue when the element is null or has no such
		/// attribute.
		/// </summary>
		public static string GetAttributeValue(XElement element, string attributeName, string defaultValue)
		{
			XAttribute attribute = element == null ? null : element.Attribute(attributeName);
			return attribute == null ? defaultValue : attribute.Value;
		}
	}
}
