// Stand-in for the Apache IoTDB client library (not served): the column data types of a tablet, written from the
// store's own IoTDBColumnDataType, which maps one to one onto them.
namespace Apache.IoTDB
{
    public enum TSDataType
    {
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
}
