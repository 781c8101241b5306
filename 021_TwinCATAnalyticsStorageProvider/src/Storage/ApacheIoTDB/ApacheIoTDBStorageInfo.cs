namespace TwinCAT.Analytics.StorageProvider.Storage.ApacheIoTDB;

/// <summary>
/// Storage information structure for Apache IoTDB storage with additional IoTDB-specific metadata.
/// </summary>
public struct ApacheIoTDBStorageInfo
{
    /// <summary>
    /// Row for one storage; fields are public so the struct can be filled field by field.
    /// </summary>
    public long StorageID;
    public string SystemIDAlias;
    public string SystemSource;
    public byte[] SymInfo;
    public long DataSize;
    public string SystemID;
    public string Topic;
    public string Layout;
    public string Alias;
    /// <summary>
    /// Stream type as an enum, alongside the logger's own text form in LoggerStreamType.
    /// </summary>
    public Info.HistoricalRecordingInfo.RecordingStreamType StreamType;
    public string LoggerStreamType;
    public long RecordAutoID;
}
