namespace TwinCAT.Analytics.StorageProvider.InternalComm.Helper
{
    /// <summary>
    /// The values rise with severity from None (0) to Error, so comparisons against a threshold can
    /// filter traces; Notice and USER carry the logger's notice and success entries of the slaves.
    /// </summary>
    public enum InternalCommunicationTraceSeverity
    {
        None =  0,
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4,
        /// <summary>The logger's notice entries (Logging.Severity.Notice).</summary>
        Notice = 5,
        /// <summary>The logger's success entries (Logging.Severity.Success).</summary>
        USER = 6
    }
}
