namespace TwinCAT.Analytics.StorageProvider.Settings
{
    /// <summary>
    /// A database connection string and, apart from it, the security (password) string.
    /// </summary>
    public class ConnectionString : IConnectionString
    {
        public ConnectionString(string connString, string securityString)
        {
            ConnString = connString;
            SecurityString = securityString;
        }

        public string ConnString { get; }

        public string SecurityString { get; }
    }
}
