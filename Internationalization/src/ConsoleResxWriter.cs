using System.Collections.Generic;
using Installer.InstallerUtil;

namespace Installer.InstallTools.Internationalization
{
    /// <summary>
    /// Writes resx data to the console
    /// </summary>
    public class ConsoleResxWriter : IResxWriter
    {
        private IResxDataFormatter m_Formatter;


        /// <summary>
        /// Construction
        /// </summary>
        /// <param name="formatter">A data formatter</param>
        public ConsoleResxWriter(IResxDataFormatter formatter)
        {
            m_Formatter = formatter;
        }


        /// <summary>
        /// Connect to the output destination
        /// </summary>
        public void Open()
        {
            // The header is printed in Open, so it appears only when the loader sends output to
            // the console.
            System.Console.WriteLine("Resources Strings");
            System.Console.WriteLine("====================");
            System.Console.WriteLine();
        }


        /// <summary>
        /// Write a resx data object
        /// </summary>
        /// <param name="resxData">A resx data object</param>
        public void WriteResxData(ResxData resxData)
        {
            System.Console.WriteLine(m_Formatter.FormatResxData(resxData));
        }


        /// <summary>
        /// Write a collection of <see cref="ResxData"/> object
        /// </summary>
        /// <param name="resxData">A collection of resx data object</param>
        public void WriteResxDataBulk(IEnumerable<ResxData> resxData)
        {
            foreach (ResxData resxDataItem in resxData)
            {
                WriteResxData(resxDataItem);
            }
        }


        /// <summary>
        /// Disconnec from the output destination
        /// </summary>
        public void Close()
        {
            // Runs from the loader's finally block, so the footer also prints after a failure.
            System.Console.WriteLine("==End of Resources==");
        }
    }
}
