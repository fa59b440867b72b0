using System.Collections.Generic;

namespace Installer.InstallTools
{
    /// <summary>
    /// Named string flags shared by the setup's parts for the running process (for example
    /// SuppressGlobalPropertySave and IsReconfiguring); they are not saved. Setup.xml page
    /// conditions test them beside the global properties.
    /// </summary>
    public class VariableStore
    {
        private static readonly VariableStore _instance = new VariableStore();

        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>();

        public static VariableStore Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// A variable never set reads null.
        /// </summary>
        public string this[string name]
        {
            get
            {
                lock (_variables)
                {
                    string value;
                    return _variables.TryGetValue(name, out value) ? value : null;
                }
            }
            set
            {
                lock (_variables)
                {
                    _variables[name] = value;
                }
            }
        }
    }
}
