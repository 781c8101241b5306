namespace TwinCAT.Analytics.StorageProvider.Storage.Influx;

/// <summary>
/// Subrecord information structure for the InfluxDB storage: one row of tbl_RecordSeparations.
/// </summary>
public struct InfluxDBSubRecInfo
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
