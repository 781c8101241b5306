/*
 * Represents one run-length entry of a compressed sample: Write emits only the signed 16-bit Size
 * in the platform's byte order and ignores baseData, so ByteSize is always 2.
 */
using System;
using System.IO;
using System.Text;

namespace TwinCAT.IoT.Communication.Stream
{
    class TcIotBinaryCompressedStreamSampleEntry : ITcIoTBinaryStreamSampleEntry
    {
        public TcIotBinaryCompressedStreamSampleEntry(short size)
        {
            Size = size;
        }
        public short Size { get; }

        public int ByteSize => 2;

        public bool IsCompressed => true;
        public void Write(System.IO.Stream stream, byte[] baseData)
        {
            stream.Write(BitConverter.GetBytes(this.Size), 0, 2);
        }
    }
}
