using System.ComponentModel.Design;
using System.Resources;

namespace Installer.InstallTools.Internationalization
{
    /// <summary>
    /// Data model for a data element in a resource file
    /// </summary>
    public class ResxData
    {
        /// <summary>
        /// Full path of the source file as passed to the reader, not just the file name.
        /// </summary>
        public string ResxFileName { get; set; }
        /// <summary>
        /// Resource set name parsed from the file name, for example 'Images' from 'Images.de.resx'.
        /// </summary>
        public string ResourceSetName { get; set; }
        public string ResourceSetDescription { get; set; }
        /// <summary>
        /// Culture part of the file name, for example 'de'.
        /// </summary>
        public string LanguageSpecifier { get; set; }
        public string ResourceKeyName { get; set; }
        public string LocalizedValue { get; set; }
        public string ResourceKeyComment { get; set; }
    }
}
