/*
 * Lazily parses a little-endian init-data block. A 12-byte header supplies the entry count; each
 * entry then has index group, index offset and size (12 bytes), followed by that many data bytes
 * padded to a 4-byte boundary.
 */
using System.Collections.Generic;
using System.IO;

namespace TwinCAT.Measurement.Engine
{
    public static class ParseInitDataHelper
    {
        public static IEnumerable<InitDataEntry> ParseInitDataEntries(byte[] initData)
        {
            // As this is an iterator, the stream and reader are created on the first MoveNext and
            // disposed when enumeration ends or the enumerator is disposed.
            using var stream = new MemoryStream(initData);
            using var reader = new BinaryReader(stream);

            var header = new InitDataHeader
            {
                DataSize = reader.ReadUInt32(),
                EntryCount = reader.ReadUInt16(),
                Reserved1 = reader.ReadUInt16(),
                Reserved2 = reader.ReadUInt32(),
            };

            for (int i = 0; i < header.EntryCount; i++)
            {
                var entry = new InitDataEntry()
                {
                    IndexGroup = reader.ReadUInt32(),
                    IndexOffset = reader.ReadUInt32(),
                    DataSize = reader.ReadUInt32(),
                };
                entry.Data = reader.ReadBytes((int)entry.DataSize);
                // Example: DataSize 5 gives mod 1, so 3 padding bytes are skipped and the next
                // entry starts 4-byte aligned.
                var mod = entry.DataSize % 4;
                if (mod != 0)
                {
                    stream.Seek(4 - mod, SeekOrigin.Current);
                }
                yield return entry;
            }
        }
    }
}
