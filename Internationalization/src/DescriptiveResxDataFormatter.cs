namespace Installer.InstallTools.Internationalization
{
    /// <summary>
    /// Format <see cref="ResxData"/> as an output value
    /// </summary>
    public class DescriptiveResxDataFormatter : IResxDataFormatter
    {

        /// <summary>
        /// Formats a resx data output text
        /// </summary>
        /// <param name="resxData">Resx data</param>
        /// <returns>Formatted string</returns>
        public string  FormatResxData(ResxData resxData)
        {
            // Every field is shown in single quotes, so empty values stay visible on the console.
            return string.Format("ResxFileName: '{0}', LanguageSpecifier: '{1}', ResourceSetName: '{2}', ResourceSetDescription: '{3}', ResourceKeyName: '{4}', ResourceKeyComment: '{5}', LocalizedValue: '{6}'", 
                resxData.ResxFileName,
                resxData.LanguageSpecifier,
                resxData.ResourceSetName,
                resxData.ResourceSetDescription,
                resxData.ResourceKeyName,
                resxData.ResourceKeyComment,
                resxData.LocalizedValue); 
        }
    }
}
