namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Storages.ApacheIoTDB;

/// <summary>
/// A mutable struct, so copies made by assignment or by reading it from a list do not share field
/// updates, although every copy shares the same Data list.
/// </summary>
internal struct IoTDBDataRow
{
    public long RawTimestamp;
    public IoTDBTimePrecision Precision;
    public System.Collections.Generic.List<object> Data;

    public IoTDBDataRow(long rawTimestamp, IoTDBTimePrecision precision, System.Collections.Generic.List<object> data)
    {
        RawTimestamp = rawTimestamp;
        Precision = precision;
        Data = data;
    }

    /// <summary>
    /// Timestamp as DateTimeOffset, computed from the raw timestamp on each access.
    /// </summary>
    public System.DateTimeOffset Timestamp => IoTDBTimestamp.ToDateTimeOffset(RawTimestamp, Precision);
}
