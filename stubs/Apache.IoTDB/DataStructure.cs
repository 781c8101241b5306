// Stand-in for the Apache IoTDB client library (not served): the tablet a write sends and the result set of a query,
// called members only, written from the callers in the IoTDB store (021).
namespace Apache.IoTDB.DataStructure
{
    /// <summary>Rows of one device: values[row][column] of the measurements at timestamps[row].</summary>
    public class Tablet
    {
        public Tablet(string deviceId, List<string> measurements, List<TSDataType> dataTypes, List<List<object>> values, List<long> timestamps)
        {
            if (measurements.Count != dataTypes.Count || values.Count != timestamps.Count || values.Any(r => r.Count != measurements.Count))
                throw new ArgumentException("Tablet: measurements, data types, rows and timestamps do not match.");
            DeviceId = deviceId; Measurements = measurements; DataTypes = dataTypes; Values = values; Timestamps = timestamps;
        }

        public string DeviceId { get; }
        public List<string> Measurements { get; }
        public List<TSDataType> DataTypes { get; }
        public List<List<object>> Values { get; }
        public List<long> Timestamps { get; }
    }

    /// <summary>One row of a result: its time (in the server's precision) and the values of the columns after Time.</summary>
    public class RowRecord
    {
        public RowRecord(long timestamps, List<object> values)
        {
            Timestamps = timestamps; Values = values;
        }

        public long Timestamps { get; }
        public List<object> Values { get; }
    }

    /// <summary>The rows of a query, read one after another with HasNext/Next.</summary>
    public class SessionDataSet : IDisposable
    {
        readonly List<RowRecord> rows;
        int next;

        public SessionDataSet(List<string> columnNames, List<RowRecord> rows)
        {
            ColumnNames = columnNames; this.rows = rows;
        }

        public List<string> ColumnNames { get; }

        public bool HasNext() => next < rows.Count;

        public RowRecord Next() => next < rows.Count ? rows[next++] : throw new InvalidOperationException("SessionDataSet: no more rows.");

        public RowRecord GetRow() => Next();

        public void Dispose() { }
    }
}
