namespace Installer.InstallTools.Internationalization
{
    /// <summary>
    /// Formats resource data before outputting it to its destination
    /// </summary>
    public interface IResxDataFormatter
    {
        /// <summary>
        /// Formats a resource data entry
        /// </summary>
        /// <param name="resxData">Resx file data object</param>
        string FormatResxData(ResxData resxData);
    }
}
