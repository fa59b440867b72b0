using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Installer.InstallTools.Utility
{
    /// <summary>
    /// Puts resource texts into configuration XML. An attribute value or text node that is
    /// exactly "$Key" (blanks around it allowed) becomes the text of Key in the current UI
    /// culture, looked up in the custom managers in order and then in the main one. A key found
    /// in none, and any other value, is left as it is. For example
    /// &lt;Page StepUIName="$Welcome"/&gt; gets the Welcome text.
    /// </summary>
    public class XmlTextLocalizer
    {
        private static readonly Regex Placeholder = new Regex(@"^\s*\$(\w+)\s*$");

        private readonly ResourceManager[] _managers;

        public XmlTextLocalizer(ResourceManager main, params ResourceManager[] custom)
        {
            _managers = (custom ?? new ResourceManager[0]).Concat(new[] { main }).Where(m => m != null).ToArray();
        }

        /// <summary>
        /// Replaces the placeholders of the node and everything under it in place, and returns the
        /// same node.
        /// </summary>
        public T SubstituteResourceStrings<T>(T node) where T : XContainer
        {
            var element = node as XElement;
            foreach (XAttribute attribute in (element != null ? element.DescendantsAndSelf() : node.Descendants()).SelectMany(e => e.Attributes()))
            {
                attribute.Value = Substitute(attribute.Value);
            }
            foreach (XText text in node.DescendantNodes().OfType<XText>())
            {
                text.Value = Substitute(text.Value);
            }
            return node;
        }

        private string Substitute(string value)
        {
            Match match = Placeholder.Match(value);
            if (!match.Success)
            {
                return value;
            }
            string key = match.Groups[1].Value;
            return _managers.Select(m => m.GetString(key)).FirstOrDefault(s => s != null) ?? value;
        }
    }
}
