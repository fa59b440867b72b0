using System.Collections.Generic;
using System.Resources;

namespace Installer.InstallTools.Internationalization
{
    /// <summary>
    /// Reads resource file data and supplies resx data items
    /// </summary>
    public interface IResxFileReader
    {
        /// <summary>
        /// Despite the name, the reader searches subdirectories as well.
        /// </summary>
        IList<ResxData> GetResxDataFromDirectory(string path);   
    }
}
