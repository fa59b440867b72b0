using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Installer.InstallTools.Internationalization
{
    /// <summary>
    /// Writes resource data to a file
    /// </summary>
    public class FileResxWriter : IResxWriter
    {
        private IResxDataFormatter m_Formatter;
        private StreamWriter m_streamWriter;


        public string OutputFileName { get; set; }


        /// <summary>
        /// Construction
        /// </summary>
        /// <param name="formatter">Resx data formatter</param>
        public FileResxWriter(IResxDataFormatter formatter)
            : this(formatter, string.Empty)
        {
        }


        /// <summary>
        /// Construction
        /// </summary>
        /// <param name="formatter">Resx data formatter</param>
        /// <param name="outputFileName">Output file path</param>
        public FileResxWriter(IResxDataFormatter formatter, string outputFileName)
        {
            m_Formatter = formatter;
            OutputFileName = outputFileName;
        }


        /// <summary>
        /// Connect to a file
        /// </summary>
        public void Open()
        {
            try
            {
                CheckParameters();
                // Creates the folder if needed. CreateText replaces any existing file with the
                // same name.
                FileInfo outputFileInfo = new FileInfo(OutputFileName);
                outputFileInfo.Directory.Create();
                m_streamWriter = File.CreateText(OutputFileName);
            }
            catch (Exception ex)
            {
                throw new ApplicationException(string.Format("Error opening file '{0}'", OutputFileName), ex);
            }
        }


        /// <summary>
        /// Write a resx data to a file
        /// </summary>
        /// <param name="resxData"></param>
        public void WriteResxData(ResxData resxData)
        {
            // Does nothing when Open has not succeeded, so entries are skipped silently instead of
            // throwing.
            if (m_Formatter != null && m_streamWriter != null)
            {
                try
                {
                    //Format the resource data into an output string
                    string dataEntry = m_Formatter.FormatResxData(resxData);

                    //Write the strings to the stream
                    m_streamWriter.WriteLine(dataEntry);
                }
                catch (Exception ex)
                {
                    throw new ApplicationException(string.Format("Error writing resx data to file '{0}'", OutputFileName), ex);
                }
            }
        }


        /// <summary>
        /// Write a collection of <see cref="ResxData"/> object to a file
        /// </summary>
        /// <param name="resxData">A collection of resx data object</param>
        public void WriteResxDataBulk(IEnumerable<ResxData> resxData)
        {
            //Enumerate through the collection
            foreach (ResxData resxDataEntry in resxData)
            {
                WriteResxData(resxDataEntry);
            }
        }


        /// <summary>
        /// Disconnect from the output file
        /// </summary>
        public void Close()
        {
            // Close disposes the writer but leaves the field set.
            if (m_streamWriter != null)
            {
                m_streamWriter.Close();
            }
        }


        private void CheckParameters()
        {
            //Check that the output file name is set
            if (string.IsNullOrEmpty(OutputFileName))
            {
                // Thrown inside Open's try block, so it arrives wrapped in the "Error opening
                // file" exception.
                throw new ApplicationException("Output file name must be supplied");
            }
        }
    }
}
