using System;
using System.Data.SqlClient;
using System.Net;

namespace Installer.InstallTools
{
    /// <summary>
    /// SQL Server helpers for the installer's databases. They work on the server the connection
    /// string names: the one given to SetConnectionString, else the global connection string.
    /// </summary>
    public class ConfigureSQL
    {
        private string _connectionString = AppDomain.CurrentDomain.GetGlobalProperty<string>("globalConnectionString", null);

        public void SetConnectionString(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Maps a logical database name to the name the server holds: the name followed by the
        /// setup's database name suffix (Setup.xml DBNameSuffix), if any.
        /// </summary>
        public string GetActualDatabaseName(string database)
        {
            return database == null ? null : database.Trim() + AppDomain.CurrentDomain.GetGlobalProperty("globalDBNameSuffix", string.Empty);
        }

        /// <summary>
        /// True for SQL Server 2008 and 2008 R2 (major version 10).
        /// </summary>
        public bool IsSqlVersion2008()
        {
            return Convert.ToString(ExecuteScalar("SELECT SERVERPROPERTY('ProductVersion')")).StartsWith("10.");
        }

        public string GetSqlInstanceDefaultDataPath()
        {
            return Convert.ToString(ExecuteScalar("SELECT SERVERPROPERTY('InstanceDefaultDataPath')"));
        }

        /// <summary>
        /// True when the server (name, name\instance or name,port) is this machine.
        /// </summary>
        public bool IsServerLocal(string server)
        {
            string host = (server ?? string.Empty).Split('\\', ',')[0].Trim();
            return host == "." || host == string.Empty || host.Equals("(local)", StringComparison.OrdinalIgnoreCase)
                || host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1"
                || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || host.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the folder exists on the SQL Server machine.
        /// </summary>
        public bool FolderExistsOnServer(string path)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            using (SqlCommand command = new SqlCommand("EXEC master.dbo.xp_fileexist @path", connection))
            {
                command.Parameters.AddWithValue("@path", path);
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // The columns are: file exists, file is a directory, parent directory exists.
                    return reader.Read() && Convert.ToInt32(reader[1]) == 1;
                }
            }
        }

        /// <summary>
        /// Creates the folder, and any missing parent, on the SQL Server machine.
        /// </summary>
        public void CreateFolderOnServer(string path)
        {
            ExecuteScalar("EXEC master.dbo.xp_create_subdir @value", path);
        }

        /// <summary>
        /// True when the login is a member of the server's sysadmin role.
        /// </summary>
        public bool LocalLoginIsSA(string login)
        {
            return Convert.ToInt32(ExecuteScalar("SELECT IS_SRVROLEMEMBER('sysadmin', @value)", login)) == 1;
        }

        private object ExecuteScalar(string sql, string value = null)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                if (value != null)
                {
                    command.Parameters.AddWithValue("@value", value);
                }
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }
}
