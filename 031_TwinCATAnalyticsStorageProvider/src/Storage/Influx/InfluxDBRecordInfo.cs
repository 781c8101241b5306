namespace TwinCAT.Analytics.StorageProvider.Storage.Influx;

/// <summary>
/// Record information structure for the InfluxDB storage: one row of tbl_Records in the
/// management database.
/// </summary>
public struct InfluxDBRecordInfo
{
    /// <summary>
    /// Row for one record; StorageID ties it to its storage.
    /// </summary>
    public long RecordID;
    public long StorageID;
    public long LocationID;
    public string RecordAlias;
    public long StartTime;
    public long EndTime;
    public long CycleTime;
    public long RecordAliasID;
    /// <summary>
    /// Set when subrecords exist for this record.
    /// </summary>
    public bool HasSubRecords;
}
