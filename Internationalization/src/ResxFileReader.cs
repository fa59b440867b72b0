using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using Installer.InstallerUtil;

namespace Installer.InstallTools.Internationalization
{
    /// <summary>
    /// Reads resource file data
    /// </summary>
    public class ResxFileReader : IResxFileReader
    {
        /// <summary>
        /// Search pattern for Directory.GetFiles.
        /// </summary>
        private const string c_ResxFileType = "*.resx";

        /// <summary>
        /// A regular expression to split an resx file name inot it's parts
        ///    a.k.a "Credentials+Invitations.de.resx" -> 'Credentials+Invitations' 'de'
        /// </summary>
        private static readonly Regex ResxFileNameRegex = new Regex(@"(.+)\.([\w-]+)\.resx$",
             RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Accumulates across calls, because it is created only once per reader instance.
        /// </summary>
        private List<ResxData> m_DataNodes;


        /// <summary>
        /// Construction
        /// </summary>
        public ResxFileReader()
        {
            m_DataNodes = new List<ResxData>();
        }


        /// <summary>
        /// Get resx data from a resx file
        /// </summary>
        /// <param name="path">Path to a resx file or a directory containing resx files</param>
        /// <returns></returns>
        public IList<ResxData> GetResxDataFromDirectory(string path)
        {
            // Adds the results to m_DataNodes and returns that same list instead of a copy.
            CollectAllResxDataNodesInDirectory(path);

            return m_DataNodes;
        }


        /// <summary>
        /// Parses a resx <paramref name="resxFileName"/> (e.g. 'Images.de.resx')
        /// to a <paramref name="resourceSetName"/> (e.g. 'Images') and
        /// a <paramref name="languageSpecifier"/> (e.g. 'de')
        /// </summary>
        /// <param name="resxFileName">A resx file name in the pattern xxxx.ll.resx, where xxxx = resource-set name, ll = language specifier</param>
        /// <param name="resourceSetName">A resource set name parsed from <paramref name="resxFileName"/></param>
        /// <param name="languageSpecifier">A language specifier parsed from <paramref name="resxFileName"/></param>
        /// <returns>True if the <paramref name="resxFileName"/> matches the specified pattern and ll is a known culture name, otherwise false</returns>
        public bool ParseFileName(string resxFileName, out string resourceSetName, out string languageSpecifier)
        {
            bool isSuccesfullyParsed = false;
            resourceSetName = null;
            languageSpecifier = null;

            // Checked after the out parameters are set, because out values must be assigned before
            // the method leaves, even when it throws.
            if (resxFileName == null) throw new ArgumentNullException("resxFileName");

            Match match = ResxFileNameRegex.Match(resxFileName);

            if (match.Success && CultureInfo.GetCultures(CultureTypes.AllCultures).Any(c => string.Equals(c.Name, match.Groups[2].Value, StringComparison.OrdinalIgnoreCase)))
            {
                // Both groups always hold text when there is a match, because each pattern
                // requires at least one character.
                isSuccesfullyParsed = true;
                resourceSetName = match.Groups[1].Value;
                languageSpecifier = match.Groups[2].Value;
            }

            return isSuccesfullyParsed;
        }


        /// <summary>
        /// Recursively collect file data from all .resx files contained in a directory
        /// </summary>
        /// <param name="parentDirectory">Parent directory</param>
        private void CollectAllResxDataNodesInDirectory(string parentDirectory)
        {
            // Any failure in a file or subdirectory stops the whole walk. Each recursion level
            // wraps the exception again, so nested folders produce nested exceptions.
            try
            {
                //Process resx files in the current directory
                foreach (string resxFilePath in Directory.GetFiles(parentDirectory, ResxFileReader.c_ResxFileType))
                {
                    // Files in a folder are read before its subfolders, so items from the parent
                    // folder come first in the list.
                    ParseResxFile(resxFilePath);
                }

                //Recursively process subdirectories
                foreach (string subDirectory in Directory.GetDirectories(parentDirectory))
                {
                    CollectAllResxDataNodesInDirectory(subDirectory);
                }
            }
            catch (Exception ex)
            {
                // The inner exception keeps the original cause, such as a bad file or missing
                // access.
                throw new ApplicationException(string.Format("Error collecting resx data from directory '{0}'.", parentDirectory), ex);
            }
        }


        /// <summary>
        /// Parses resource data from a .resx file
        /// </summary>
        /// <param name="resxFileName">A .resx file</param>
        private void ParseResxFile(string resxFileName)
        {
            //Extracting the type information for the values in the RESX file
            ITypeResolutionService typeResolutionService = null; //Use the current assembly for resolving type of object in the file

            // Only the file name is parsed, so dots in directory names do not affect the match.
            string fileName = new FileInfo(resxFileName).Name;

            //Parse the file name because it contains useful information
            string resourceSetName;
            string languageSpecifier;

            // Neutral resource files without a culture part are skipped, so only translated files
            // are loaded.
            if (!ParseFileName(fileName, out resourceSetName, out languageSpecifier))
            {
                //The file name does not match the expected format. skip the file
                return;
            }

            //Load the resource file and insert each resource key/value into the collection
            using (ResXResourceReader resourceReader = new ResXResourceReader(resxFileName))
            {
                // Returns ResXDataNode objects so the comment of each entry can be read; the value
                // cast below depends on this setting.
                resourceReader.UseResXDataNodes = true;

                //Enumerate through all resources in the file
                foreach (DictionaryEntry dataNodeEntry in resourceReader)
                {
                    ResXDataNode dataNode = (ResXDataNode)dataNodeEntry.Value;

                    //Prepare the output object
                    ResxData resxData = new ResxData
                    {
                        ResxFileName = resxFileName,
                        ResourceSetName = resourceSetName,
                        LanguageSpecifier = languageSpecifier,
                        ResourceKeyName = dataNode.Name,
                        LocalizedValue = Convert.ToString(dataNode.GetValue(typeResolutionService)),
                        ResourceKeyComment = dataNode.Comment,
                        ResourceSetDescription = string.Format("Imported resources from {0} on {1:d}", fileName, DateTime.Today)
                    };

                    //Add to the resource collection
                    m_DataNodes.Add(resxData);
                }
            }
        }
    }
}
