/*
 * Writes the AMS/TCP header as the flags in two little-endian bytes and the payload length in four
 * more at offset 2; reading is left to TcpHeader's span constructor, and each method returns the
 * fixed header size so callers can advance past it.
 */
using System;
using System.Buffers.Binary;
using System.ComponentModel;

namespace TwinCAT.Ams
{
    /// <summary>
    /// Marshals the 6 byte AMS/TCP header (flags, payload length).
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class TcpHeaderMarshaller
    {
        public static int Marshal(TcpHeader header, Span<byte> data)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(data.Slice(0, 2), (ushort)header.bClose);
            BinaryPrimitives.WriteUInt32LittleEndian(data.Slice(2, 4), header.cbSize);
            return TcpHeader.MarshalSize;
        }

        public static int Unmarshal(ReadOnlySpan<byte> data, out TcpHeader header)
        {
            header = new TcpHeader(data);
            return TcpHeader.MarshalSize;
        }

        public static int Unmarshal(byte[] data, int offset, out TcpHeader header)
            => Unmarshal(data.AsSpan(offset), out header);
    }
}
