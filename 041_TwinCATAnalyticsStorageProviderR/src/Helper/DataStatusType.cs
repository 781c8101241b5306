namespace TwinCAT.Analytics.StorageProvider.RuleEngine.Helper
{
    /// <summary>
    /// State of the data stream of an input source, as the runtime reports it (StreamStatus.State):
    /// only Active (2) means that the source provides data.
    /// </summary>
    public enum DataStatusType : uint
    {
        None = 0,
        Waiting = 1,
        Active = 2,
    }
}
