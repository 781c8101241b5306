/*
 * Buffers stream samples given as wrapped samples, raw bytes, or a timestamp plus data, and tracks
 * the count, size and first and last timestamps. Flush then writes the samples with a header to a
 * stream.
 */
using System.IO;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.Diagnositics;
using TwinCAT.IoT.Communication.Stream.Symbols;

namespace TwinCAT.IoT.Communication.Stream
{
    public interface ITcIotBinaryStreamWriter : System.IDisposable
    {
        int SampleCount { get; }
        long TotalDataSize { get; }

        long FirstTimestamp { get; }

        long LastTimestamp { get; }

        int AvgEntryCountPerSample { get; }

        void Write(TcIoTStreamSample sample);
        void Write(byte[] sampleRawBytes);
        void Write(long timestamp, byte[] sampleData);

        /// <summary>
        /// Flush returns an IndexTable, the type the database's AppendIndexEntries accepts.
        /// </summary>
        IndexTable Flush(System.IO.Stream Stream, TcIoTBinaryStreamHeader Header);

        void Reset();
        void Close();
    }

}
