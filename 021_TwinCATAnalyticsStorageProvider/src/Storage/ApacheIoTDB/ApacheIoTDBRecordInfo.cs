namespace TwinCAT.Analytics.StorageProvider.Storage.ApacheIoTDB;

using TwinCAT.Analytics.StorageProvider.Info;

/// <summary>
/// Record information structure for Apache IoTDB storage with additional IoTDB-specific metadata.
/// </summary>
public struct ApacheIoTDBRecordInfo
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
