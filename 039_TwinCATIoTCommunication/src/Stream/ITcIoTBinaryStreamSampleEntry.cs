/*
 * Internal contracts for writing binary stream samples: a sample reports its timestamp and data
 * size and writes itself to a stream, while an entry writes against base data and reports its
 * sizes and compression.
 */
using System.IO;
using TwinCAT.IoT.Communication.Diagnositics;
using TwinCAT.IoT.Communication.Stream.Symbols;

namespace TwinCAT.IoT.Communication.Stream
{
    internal interface ITcIoTBinaryStreamSampleEntryList : ITcIoTWriteSample
    {
        int Count { get; }
    }

    internal interface ITcIoTWriteSample
    {
        long Timestamp { get; }
        int SampleDataSize { get; }
        bool Write(System.IO.Stream stream);
    }

    internal interface ITcIoTBinaryStreamSampleEntry
    {
        void Write(System.IO.Stream stream, byte[] baseData);

        short Size { get; }

        int ByteSize { get; }

        bool IsCompressed { get; }
    }

}
