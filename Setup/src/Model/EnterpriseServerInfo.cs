namespace Installer.Model
{
    /// <summary>
    /// One saved database server entry of the enterprise server and data source driver pages. The
    /// user ID and password stay empty for an entry that uses Windows sign-in.
    /// </summary>
    public class EnterpriseServerInfo
    {
        public string EnterpriseServerName { get; set; }

        public string EnterpriseDatabaseName { get; set; }

        public string EnterpriseDataDatabaseName { get; set; }

        public string EnterpriseNetworkDatabaseName { get; set; }

        public bool IsUsingWindowAuth { get; set; }

        public string EnterpriseServerUserId { get; set; }

        public string EnterpriseServerPassword { get; set; }
    }
}
