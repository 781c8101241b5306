namespace TwinCAT.Analytics.StorageProvider.Storage.Influx;

/// <summary>
/// Storage information structure for the InfluxDB storage: one row of tbl_Storages in the
/// management database; Alias is the measurement the samples are written to.
/// </summary>
public struct InfluxDBStorageInfo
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
