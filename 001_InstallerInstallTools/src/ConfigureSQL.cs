namespace Installer.InstallTools
{
    /// <summary>
    /// SQL Server helpers for the installer's databases.
    /// </summary>
    public class ConfigureSQL
    {
        /// <summary>
        /// Maps a logical database name to the name the server holds. The installer configures
        /// no prefix or suffix, so the actual name is the logical one without surrounding blanks.
        /// </summary>
        public string GetActualDatabaseName(string database)
        {
            return database == null ? null : database.Trim();
        }
    }
}
