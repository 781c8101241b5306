/*
 * Describes one uncompressed slice of a shared buffer by offset and size, and writes it as a
 * negated size header followed by the slice bytes.
 */
namespace TwinCAT.IoT.Communication.Stream
{
    internal class TcIoTBinaryUncompressedStreamSampleEntry : ITcIoTBinaryStreamSampleEntry
    {
        public TcIoTBinaryUncompressedStreamSampleEntry(short size, int offset)
        {
            Size = size;
            Offset = offset;
        }

        public int Offset { get; }

        public short Size { get; }

        public int ByteSize => 2 + Size;

        public bool IsCompressed => false;

        public void Write(System.IO.Stream stream, byte[] baseData)
        {
            // Example: with Size 4 this writes the short -4, then four bytes starting at Offset,
            // so ByteSize is 6 including the 2-byte header.
            stream.Write(BitConverter.GetBytes((short)(Size * -1)), 0, sizeof(short));
            stream.Write(baseData, Offset, Size);
        }
    }
}
