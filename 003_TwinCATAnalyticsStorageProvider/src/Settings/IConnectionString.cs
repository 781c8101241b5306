namespace TwinCAT.Analytics.StorageProvider.Settings
{
    /// <summary>
    /// A common interface to transfer database connection informations
    /// </summary>
    public interface IConnectionString
    {
        /// <summary>
        /// plain connection String - no Password informations inside
        /// </summary>
        string ConnString { get; }

        /// <summary>
        /// plain connection String for Database Security
        /// </summary>
        string SecurityString { get; }
    }
}
