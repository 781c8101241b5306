namespace TwinCAT.Analytics.StorageProvider.InternalComm.Helper
{
    /// <summary>
    /// The values rise with severity, so comparisons against a threshold can filter traces; None is
    /// 0.
    /// </summary>
    public enum InternalCommunicationTraceSeverity
    {
        None =  0,
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4
    }
}
