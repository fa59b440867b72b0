using System.Collections.Generic;
using System.Linq;

namespace Installer.InstallTools.Internationalization
{
    /// <summary>
    /// Interface used to write resource data to a destination
    /// </summary>
    public interface IResxWriter
    {
        /// <summary>
        /// Connects to the destination 
        /// </summary>
        void Open();


        /// <summary>
        /// Write a resx data object
        /// </summary>
        /// <param name="resxData">A resx data object</param>
        void WriteResxData(ResxData resxData);


        /// <summary>
        /// Write a collection of <see cref="ResxData"/> object
        /// </summary>
        /// <param name="resxData">A collection of resx data object</param>
        void WriteResxDataBulk(IEnumerable<ResxData> resxData);


        /// <summary>
        /// Disconnect from the destination
        /// </summary>
        void Close();
    }
}
