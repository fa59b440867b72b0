using System;
using System.Collections.Generic;
using Installer.InstallerUtil;

namespace Installer.InstallTools.Internationalization
{
    /// <summary>
    /// Provides methods to parse a resource files and write resource data to destinations
    /// </summary>
    public class ResxLoader
    {
        /// <summary>
        /// These flags are set again on every LoadResources call and read by
        /// ProcessResxFilesInDirectory.
        /// </summary>
        private bool m_OutputToSqlFile;
        private bool m_OutputToConsole;
        private bool m_OutputToDatabase;
        private IResxFileReader m_FileReader;
        private IResxWriter m_SqlFileResxWriter;
        private IResxWriter m_ConsoleResxWriter;
        private IResxWriter m_DatabaseResxWriter;


        /// <summary>
        /// Construction
        /// </summary>
        public ResxLoader(IResxFileReader fileReader, 
            IResxWriter databaseResxWriter, 
            IResxWriter sqlFileResxWriter,
            IResxWriter consoleResxWriter)
        {
            m_FileReader = fileReader;
            m_DatabaseResxWriter = databaseResxWriter;
            m_SqlFileResxWriter = sqlFileResxWriter;
            m_ConsoleResxWriter = consoleResxWriter;
        }


        /// <summary>
        /// Loads the resources of every RESX file under the directory into the database (its name
        /// is mapped as ConfigureSQL.GetActualDatabaseName does) on the server the connection string names.
        /// </summary>
        public static bool LoadResourcesIntoDatabase(string resourceDirectory, string globalConnectionString, string database)
        {
            return new ResxLoader(new ResxFileReader(), new DatabaseResxWriter(globalConnectionString, database), null, null).LoadResources(resourceDirectory, true, false, false);
        }


        /// <summary>
        /// Load resources in a RESX file
        /// </summary>
        /// <param name="resourceDirectory">A directory containing one or more RESX files. Directories are searched recursively.</param>
        /// <param name="outputToConsole">Flag indicating whether to output the resources found in the RESX file to the console</param>
        /// <param name="outputToDatabase">Flag indicating whether to write the resources found in the RESX file to the database</param>
        /// <param name="outputToSqlFile">Flag indicating whether to write the resources found in the RESX file to a SQL file</param>
        /// <returns>True if data is succesfully output the destination, otherwise false</returns>
        public bool LoadResources(string resourceDirectory, bool outputToDatabase, bool outputToSqlFile, bool outputToConsole)
        {
            // False is returned on any exception; the error is logged rather than passed to the
            // caller.
            bool isSuccess = false;

            m_OutputToDatabase = outputToDatabase;
            m_OutputToSqlFile = outputToSqlFile;
            m_OutputToConsole = outputToConsole;

            try
            {
                // isSuccess is set only when every selected writer has finished without throwing.
                ProcessResxFilesInDirectory(resourceDirectory);
                isSuccess = true;
            }
            catch (Exception ex)
            {
                GlobalLog.LogError(ex, "ResxLoader.LoadResources encountered a problem.");
            }

            return isSuccess;
        }


        /// <summary>
        /// Recursively process resx files in <paramref name="directoryPath"/> parsing the
        /// resx and outputting the resources to the database, SQL file, and console.
        /// </summary>
        /// <param name="directoryPath">The directory to process resources from</param>
        private void ProcessResxFilesInDirectory(string directoryPath)
        {
            //Parse the resources from the contained resx files
            IList<ResxData> resxItems = m_FileReader.GetResxDataFromDirectory(directoryPath);

            // An empty result is logged as an error, but LoadResources still returns true.
            if (resxItems.Count > 0)
            {
                //Write the data to its destination(s)

                if (m_OutputToConsole) WriteResxDataToWriter(m_ConsoleResxWriter, resxItems);

                if (m_OutputToSqlFile) WriteResxDataToWriter(m_SqlFileResxWriter, resxItems);

                if (m_OutputToDatabase) WriteResxDataToWriter(m_DatabaseResxWriter, resxItems);
            }
            else
            {
                GlobalLog.LogError("ResxLoader.ProcessResxFilesInDirectory found no resources in directory '{0}' or its subdirectories", directoryPath);
            }
        }


        /// <summary>
        /// Write <paramref name="resxDataItems"/> to <paramref name="resxWriter"/>
        /// </summary>
        /// <param name="resxWriter">A resx writer</param>
        /// <param name="resxDataItems">A collection of resx data items</param>
        private void WriteResxDataToWriter(IResxWriter resxWriter, IList<ResxData> resxDataItems)
        {
            try
            {
                // Close runs even when Open fails, so each writer's Close must cope with a
                // destination that was never opened.
                resxWriter.Open();
                resxWriter.WriteResxDataBulk(resxDataItems);
            }
            finally
            {
                resxWriter.Close();
            }
        }
    }
}
