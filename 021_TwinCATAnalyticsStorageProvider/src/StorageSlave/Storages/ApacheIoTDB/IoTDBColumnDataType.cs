namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Storages.ApacheIoTDB;


/// <summary>
/// Custom enum for Apache IoTDB data types.
/// </summary>
public enum IoTDBColumnDataType
{
    /// <summary>
    /// Values 0 to 5 run implicitly; NONE is pinned at 7, so 6 is unused.
    /// </summary>
    BOOLEAN,
    INT32,
    INT64,
    FLOAT,
    DOUBLE,
    TEXT,
    NONE = 7,
    TIMESTAMP,
    DATE,
    BLOB,
    STRING,
}
