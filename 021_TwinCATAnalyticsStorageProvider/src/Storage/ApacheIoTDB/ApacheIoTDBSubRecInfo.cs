namespace TwinCAT.Analytics.StorageProvider.Storage.ApacheIoTDB;

using TwinCAT.Analytics.StorageProvider.Info;

/// <summary>
/// Subrecord information structure for Apache IoTDB storage with additional IoTDB-specific metadata.
/// </summary>
public struct ApacheIoTDBSubRecInfo
{
    /// <summary>
    /// Subrecord row linked to its record by RecordID.
    /// </summary>
    public long ID;
    public long RecordID;
    /// <summary>
    /// Text of the event the subrecord marks.
    /// </summary>
    public string EventText;
    public long StartTime;
    public long EndTime;
}
