namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// Result of a store check; values from Warning upward come with a message that explains them.
    /// </summary>
    public enum DataStoreCheckStatus
    {
        None = 0,
        /// <summary>
        /// check status is pending. Check not done yet
        /// </summary>
        Pending = 1,
        /// <summary>
        /// Check was successfull. All checks passed
        /// </summary>
        Successfull = 2,
        /// <summary>
        /// CHeck result is a warning. Message has more details
        /// </summary>
        Warning = 3,
        /// <summary>
        /// Check returned a failure. Message has more details
        /// </summary>
        Failed = 4,
        /// <summary>
        /// Check returned a simple error. Message has more details
        /// </summary>
        Error = 5,
        /// <summary>
        /// Check returned a critic error. Message has more details
        /// </summary>
        Fatal = 6, 
        /// <summary>
        /// Check timed out
        /// </summary>
        Timedout = 7,
    }
}
