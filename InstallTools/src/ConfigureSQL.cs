using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using Installer.InstallerUtil;
using Microsoft.Win32;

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

        /// <summary>
        /// The SQL Server instances of this machine and those the network announces (SQL Server
        /// Browser), as "server" for a default instance and "server\instance" for a named one.
        /// </summary>
        public List<string> GetSqlInstanceList()
        {
            IEnumerable<string> local = LocalInstanceNames("SQL").Select(i => i == DefaultInstanceName ? Environment.MachineName : Environment.MachineName + "\\" + i);
            IEnumerable<string> network = SqlDataSourceEnumerator.Instance.GetDataSources().Rows.Cast<DataRow>()
                .Select(r => string.IsNullOrEmpty(r["InstanceName"] as string) ? (string)r["ServerName"] : r["ServerName"] + "\\" + r["InstanceName"]);
            return local.Concat(network).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The machines the network announces as SQL Server hosts.
        /// </summary>
        public List<string> GetServerList()
        {
            return SqlDataSourceEnumerator.Instance.GetDataSources().Rows.Cast<DataRow>()
                .Select(r => (string)r["ServerName"]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The Reporting Services instance names of this machine (MSSQLSERVER for the default one).
        /// </summary>
        public List<string> GetLocalReportServerList()
        {
            return LocalInstanceNames("RS").ToList();
        }

        /// <summary>
        /// Opens the connection; a failure to connect or log on throws with the server's message.
        /// </summary>
        public void VerifyConnection(string ConnectionString)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
            }
        }

        /// <summary>
        /// The edition of the server the connection string names, e.g. "Express Edition (64-bit)".
        /// </summary>
        public string GetSqlEdition(string ConnectionString)
        {
            SetConnectionString(ConnectionString);
            return Convert.ToString(ExecuteScalar("SELECT SERVERPROPERTY('Edition')"));
        }

        /// <summary>
        /// True when the server accepts SQL Server logins (mixed mode), false for Windows
        /// authentication only.
        /// </summary>
        public bool ValidateSQLAuthenticationMode(string ConnectionString)
        {
            SetConnectionString(ConnectionString);
            return Convert.ToInt32(ExecuteScalar("SELECT SERVERPROPERTY('IsIntegratedSecurityOnly')")) == 0;
        }

        /// <summary>
        /// Backs the database up to &lt;folder&gt;\&lt;database name&gt;.bak on the SQL Server machine,
        /// replacing an older backup there; does nothing while backups are switched off.
        /// </summary>
        public void BackupDatabase(string database, string globalDatabaseBackupFolder, bool globalIsDatabaseBackupEnabled = true)
        {
            if (globalIsDatabaseBackupEnabled)
            {
                ExecuteBackupCommand("DECLARE @sql nvarchar(max) = N'BACKUP DATABASE ' + QUOTENAME(@value) + N' TO DISK = @file WITH INIT'; "
                    + "EXEC sp_executesql @sql, N'@file nvarchar(4000)', @file", database, globalDatabaseBackupFolder);
            }
        }

        /// <summary>
        /// True when http://machine/virtualDirectory answers, even if only to ask for a logon;
        /// false when the server has no such folder (404).
        /// </summary>
        public bool CheckVirtualDirectory(string globalRSMachineName, string globalEnteredRSVDir)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + globalRSMachineName + "/" + globalEnteredRSVDir);
            request.UseDefaultCredentials = true;
            try
            {
                request.GetResponse().Close();
                return true;
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                using (HttpWebResponse response = (HttpWebResponse)ex.Response)
                {
                    return response.StatusCode != HttpStatusCode.NotFound;
                }
            }
        }

        /// <summary>
        /// True when the Reporting Services instance exists on the machine and has a report server
        /// URL; the reason tells its version and URL. With updateVersion an instance without a URL is
        /// configured (ConfigureReportingServices) instead of failing.
        /// </summary>
        public bool CheckReportingServices(string globalRSMachineName, string globalRSInstanceName, bool updateVersion, out string reason)
        {
            string version;
            ManagementObject configuration = GetReportServerConfiguration(globalRSMachineName, globalRSInstanceName, out version);
            if (configuration == null)
            {
                reason = "Reporting Services instance " + globalRSInstanceName + " was not found on " + globalRSMachineName + ".";
                return false;
            }
            string virtualDirectory = (string)configuration["VirtualDirectoryReportServer"];
            if (string.IsNullOrEmpty(virtualDirectory))
            {
                reason = "Reporting Services instance " + globalRSInstanceName + " on " + globalRSMachineName + " is not configured.";
                return updateVersion && ConfigureReportingServices(globalRSMachineName + "\\" + globalRSInstanceName, null, out reason);
            }
            reason = "Reporting Services " + version + " on " + globalRSMachineName + "\\" + globalRSInstanceName + " answers at http://" + globalRSMachineName + "/" + virtualDirectory + ".";
            return true;
        }

        /// <summary>
        /// Configures the report server ("machine" or "machine\instance"): an instance without a
        /// report server URL gets the virtual directory (default ReportServer, or ReportServer_instance
        /// for a named one) on port 80, then its Windows service, web service and portal are enabled.
        /// </summary>
        public bool ConfigureReportingServices(string globalReportServer, string globalReportServerVirtualDir, out string reason)
        {
            int split = globalReportServer.LastIndexOf('\\');
            string machine = split < 0 ? globalReportServer : globalReportServer.Substring(0, split);
            string instance = split < 0 ? DefaultInstanceName : globalReportServer.Substring(split + 1);
            string version;
            ManagementObject configuration = GetReportServerConfiguration(machine, instance, out version);
            if (configuration == null)
            {
                reason = "Reporting Services instance " + instance + " was not found on " + machine + ".";
                return false;
            }
            string virtualDirectory = (string)configuration["VirtualDirectoryReportServer"];
            if (string.IsNullOrEmpty(virtualDirectory))
            {
                virtualDirectory = !string.IsNullOrEmpty(globalReportServerVirtualDir) ? globalReportServerVirtualDir
                    : instance == DefaultInstanceName ? "ReportServer" : "ReportServer_" + instance;
                InvokeReportServer(configuration, "SetVirtualDirectory", "Application", "ReportServerWebService", "VirtualDirectory", virtualDirectory, "Lcid", CultureInfo.CurrentCulture.LCID);
                InvokeReportServer(configuration, "ReserveURL", "Application", "ReportServerWebService", "UrlString", "http://+:80", "Lcid", CultureInfo.CurrentCulture.LCID);
            }
            InvokeReportServer(configuration, "SetServiceState", "EnableWindowsService", true, "EnableWebService", true, "EnableReportManager", true);
            reason = "Reporting Services " + version + " on " + machine + "\\" + instance + " answers at http://" + machine + "/" + virtualDirectory + ".";
            return true;
        }

        private const string DefaultInstanceName = "MSSQLSERVER";

        /// <summary>
        /// Value names of HKLM\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\&lt;kind&gt; in the
        /// machine's own registry view.
        /// </summary>
        private static IEnumerable<string> LocalInstanceNames(string kind)
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
            using (RegistryKey names = machine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\" + kind))
            {
                return names == null ? new string[0] : names.GetValueNames();
            }
        }

        /// <summary>
        /// The instance's MSReportServer_ConfigurationSetting in the newest version namespace
        /// (v10, v11, ...) under root\Microsoft\SqlServer\ReportServer\RS_&lt;instance&gt;, or null.
        /// </summary>
        private static ManagementObject GetReportServerConfiguration(string machine, string instance, out string version)
        {
            string root = @"\\" + machine + @"\root\Microsoft\SqlServer\ReportServer\RS_" + instance;
            try
            {
                using (ManagementClass namespaces = new ManagementClass(new ManagementScope(root), new ManagementPath("__NAMESPACE"), null))
                {
                    version = namespaces.GetInstances().Cast<ManagementBaseObject>().Select(n => (string)n["Name"])
                        .Where(n => n.StartsWith("v")).OrderByDescending(n => int.Parse(n.Substring(1).Split('_')[0])).FirstOrDefault();
                }
                if (version == null)
                {
                    return null;
                }
                using (ManagementClass settings = new ManagementClass(new ManagementScope(root + "\\" + version + @"\Admin"), new ManagementPath("MSReportServer_ConfigurationSetting"), null))
                {
                    return settings.GetInstances().Cast<ManagementObject>()
                        .FirstOrDefault(c => string.Equals((string)c["InstanceName"], instance, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (ManagementException ex)
            {
                // An unknown namespace means the instance is not there.
                GlobalLog.LogInfo("No Reporting Services configuration under {0}: {1}", root, ex.Message);
                version = null;
                return null;
            }
        }

        /// <summary>
        /// Calls a configuration method with its named inputs; a non-zero HRESULT throws.
        /// </summary>
        private static void InvokeReportServer(ManagementObject configuration, string method, params object[] namesAndValues)
        {
            ManagementBaseObject input = configuration.GetMethodParameters(method);
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                input[(string)namesAndValues[i]] = namesAndValues[i + 1];
            }
            ManagementBaseObject output = configuration.InvokeMethod(method, input, null);
            int result = Convert.ToInt32(output["HRESULT"]);
            if (result != 0)
            {
                throw new InvalidOperationException(string.Format("Reporting Services {0} failed with HRESULT 0x{1:X8}.", method, result));
            }
        }

        /// <summary>
        /// Runs a backup or restore command, with no time limit, for @value (the database name the
        /// server holds) and @file (&lt;folder&gt;\&lt;that name&gt;.bak).
        /// </summary>
        private void ExecuteBackupCommand(string sql, string database, string folder)
        {
            string name = GetActualDatabaseName(database);
            using (SqlConnection connection = new SqlConnection(_connectionString))
            using (SqlCommand command = new SqlCommand(sql, connection) { CommandTimeout = 0 })
            {
                command.Parameters.AddWithValue("@value", name);
                command.Parameters.AddWithValue("@file", Path.Combine(folder ?? string.Empty, name + ".bak"));
                connection.Open();
                command.ExecuteNonQuery();
            }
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
