/*
 * Maps IoTDB column data types onto the driver's TSDataType values by same-named members, and
 * defines event arguments that carry a connection-check error message.
 */
using Apache.IoTDB;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Storages.ApacheIoTDB;

internal static class Extensions
{
    /// <summary>
    /// Converts IoTDBColumnDataType to the Driver's TSDataType.
    /// </summary>
    public static TSDataType ToDriverDataType(this IoTDBColumnDataType iotDT)
    {
        switch (iotDT)
        {
            case IoTDBColumnDataType.BOOLEAN: return TSDataType.BOOLEAN;
            case IoTDBColumnDataType.INT32: return TSDataType.INT32;
            case IoTDBColumnDataType.INT64: return TSDataType.INT64;
            case IoTDBColumnDataType.FLOAT: return TSDataType.FLOAT;
            case IoTDBColumnDataType.DOUBLE: return TSDataType.DOUBLE;
            case IoTDBColumnDataType.TEXT: return TSDataType.TEXT;
            case IoTDBColumnDataType.TIMESTAMP: return TSDataType.TIMESTAMP;
            case IoTDBColumnDataType.DATE: return TSDataType.DATE;
            case IoTDBColumnDataType.BLOB: return TSDataType.BLOB;
            case IoTDBColumnDataType.STRING: return TSDataType.STRING;
            // Any column type not listed above, including values outside the enum, yields NONE
            // rather than throwing, so callers must treat NONE as an unsupported type.
            default: return TSDataType.NONE;
        }
    }
}

public class ConnectionCheckError_EventArg : System.EventArgs
{
    /// <summary>
    /// Public mutable field, assigned only by the constructor here; handlers can still overwrite
    /// it.
    /// </summary>
    public string Message;
    public ConnectionCheckError_EventArg(string _msg) => Message = _msg;
}
