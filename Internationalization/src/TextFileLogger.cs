using System;
using System.IO;

namespace Installer.InstallTools.Internationalization
{
    /// <summary>
    /// Logs messages to a text file
    /// </summary>
    public class TextFileLogger : ILogger
    {
        /// <summary>
        /// A relative path, so the log folder is resolved against the process working directory.
        /// </summary>
        private const string c_DefaultLogPath = @".\Logs";

        private string LogFilePath { get; set; }


        /// <summary>
        /// Construction
        /// </summary>
        public TextFileLogger()
        {
            LogFilePath = c_DefaultLogPath;
        }


        /// <summary>
        /// Construction
        /// </summary>
        public TextFileLogger(string logFilePath)
        {
            LogFilePath = logFilePath;
        }


        /// <summary>
        /// Write a log entry
        /// </summary>
        /// <param name="logEntry">Log entry text</param>
        public void Write(string logEntry)
        {
            // A new log file is used each day; for example, with the default path, a write on 4
            // March 2024 goes to .\Logs\Log_03_04_24.txt.
            string logPath = string.Format(@"{0}\Log_{1:MM_dd_yy}.txt", LogFilePath, DateTime.Today);

            // The file is opened and closed on every call, so each entry is flushed to disk right
            // away.
            using (StreamWriter streamWriter = GetStreamWriter(logPath))
            {
                string logLine = string.Format("{0:G}: {1}.", DateTime.Now, logEntry);
                streamWriter.WriteLine(logLine);
            }
        }


        /// <summary>
        /// Gets a stream writer object for an output file
        /// </summary>
        /// <param name="filePath">Output file path</param>
        /// <returns>Stream writer object</returns>
        private StreamWriter GetStreamWriter(string filePath)
        {
            //Create the log directory if it does not exist
            if (!Directory.Exists(LogFilePath))
            {
                Directory.CreateDirectory(LogFilePath);
            }

            StreamWriter streamWriter;

            // Appends when the day's file already exists, so earlier entries from the same day are
            // kept.
            if (File.Exists(filePath))
            {
                streamWriter = File.AppendText(filePath);
            }
            else
            {
                streamWriter = File.CreateText(filePath);
            }

            return streamWriter;
        }
    }
}
