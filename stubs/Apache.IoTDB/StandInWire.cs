// Stand-in for the Apache IoTDB client library (not served): the wire form between the client stand-in's SessionPool
// and the server stand-in (stubs/IoTDBStandIn). It is their own, not IoTDB's RPC protocol: a request is the command
// name and its arguments, the answer true and its result or false and the error message, written with
// BinaryWriter (strings length-prefixed UTF-8); values carry a type tag so that they are read back as written.
using Apache.IoTDB.DataStructure;

namespace Apache.IoTDB
{
    /// <summary>
    /// Writes and reads string lists, tagged values, tablets and query results so that each Read
    /// method mirrors its Write method field for field. Counts come before their items, and a
    /// tablet's data types travel as enum names that Enum.Parse reads back. Each value is a tag
    /// byte followed by its payload, and only seven tags are known. WriteDataSet drains the data
    /// set it is given, so HasNext is false afterwards.
    /// </summary>
    public static class StandInWire
    {
        public static void WriteStrings(BinaryWriter writer, IReadOnlyCollection<string> strings)
        {
            writer.Write(strings.Count);
            foreach (string s in strings) writer.Write(s);
        }

        public static List<string> ReadStrings(BinaryReader reader)
            => Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadString()).ToList();

        static void WriteValue(BinaryWriter writer, object? value)
        {
            switch (value)
            {
                case null: writer.Write((byte)0); break;
                case bool b: writer.Write((byte)1); writer.Write(b); break;
                case int i: writer.Write((byte)2); writer.Write(i); break;
                case long l: writer.Write((byte)3); writer.Write(l); break;
                case float f: writer.Write((byte)4); writer.Write(f); break;
                case double d: writer.Write((byte)5); writer.Write(d); break;
                case string s: writer.Write((byte)6); writer.Write(s); break;
                default: throw new ArgumentException($"Value of type {value.GetType()} is not supported by the IoTDB stand-in.");
            }
        }

        static object? ReadValue(BinaryReader reader) => reader.ReadByte() switch
        {
            0 => null,
            1 => reader.ReadBoolean(),
            2 => reader.ReadInt32(),
            3 => reader.ReadInt64(),
            4 => reader.ReadSingle(),
            5 => reader.ReadDouble(),
            6 => reader.ReadString(),
            var tag => throw new InvalidDataException($"Unknown value tag {tag}."),
        };

        static void WriteValues(BinaryWriter writer, List<object> values)
        {
            writer.Write(values.Count);
            foreach (object value in values) WriteValue(writer, value);
        }

        static List<object> ReadValues(BinaryReader reader)
            => Enumerable.Range(0, reader.ReadInt32()).Select(_ => ReadValue(reader)).ToList()!;

        public static void WriteTablet(BinaryWriter writer, Tablet tablet)
        {
            writer.Write(tablet.DeviceId);
            WriteStrings(writer, tablet.Measurements);
            WriteStrings(writer, tablet.DataTypes.Select(t => t.ToString()).ToList());
            writer.Write(tablet.Timestamps.Count);
            for (int row = 0; row < tablet.Timestamps.Count; row++)
            {
                writer.Write(tablet.Timestamps[row]);
                WriteValues(writer, tablet.Values[row]);
            }
        }

        public static Tablet ReadTablet(BinaryReader reader)
        {
            string deviceId = reader.ReadString();
            var measurements = ReadStrings(reader);
            var dataTypes = ReadStrings(reader).Select(Enum.Parse<TSDataType>).ToList();
            var timestamps = new List<long>();
            var values = new List<List<object>>();
            for (int rows = reader.ReadInt32(); rows > 0; rows--)
            {
                timestamps.Add(reader.ReadInt64());
                values.Add(ReadValues(reader));
            }
            return new Tablet(deviceId, measurements, dataTypes, values, timestamps);
        }

        /// <summary>Writes the rows that are left in the data set.</summary>
        public static void WriteDataSet(BinaryWriter writer, SessionDataSet dataSet)
        {
            WriteStrings(writer, dataSet.ColumnNames);
            var rows = new List<RowRecord>();
            while (dataSet.HasNext()) rows.Add(dataSet.Next());
            writer.Write(rows.Count);
            foreach (var row in rows)
            {
                writer.Write(row.Timestamps);
                WriteValues(writer, row.Values);
            }
        }

        public static SessionDataSet ReadDataSet(BinaryReader reader)
        {
            var columnNames = ReadStrings(reader);
            var rows = Enumerable.Range(0, reader.ReadInt32())
                .Select(_ => new RowRecord(reader.ReadInt64(), ReadValues(reader))).ToList();
            return new SessionDataSet(columnNames, rows);
        }
    }
}
