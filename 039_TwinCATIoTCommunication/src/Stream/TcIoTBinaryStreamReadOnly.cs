/*
 * Read-only binary stream built from a byte array or from a stream, which is first wrapped in a
 * MemorySafeReadStream before reaching the base class.
 */
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.Stream
{
    public class TcIoTBinaryStreamReadOnly : TcIoTBinaryStream
    {
        public TcIoTBinaryStreamReadOnly(byte[] stream, bool readOnlyHeader = false) : base(stream, readOnlyHeader)
        {
        }

        public TcIoTBinaryStreamReadOnly(System.IO.Stream ms, bool readOnlyHeader = false) : base(new MemorySafeReadStream(ms, true), readOnlyHeader)
        {
        }
    }
}
