/*
 * Writes a route port registration into a fixed block of 48 bytes after the NetId, always
 * returning that full size whatever the name's length.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using TwinCAT.Ads;

namespace TwinCAT.Router.Native
{
    /// <summary>
    /// Marshals <see cref="AmsRegisterTpPortIn"/>: NetId (6), port (2), fixed/unregister (1 each),
    /// queue size, port type, attributes (4 each) and the name as 32 byte zero padded ANSI string.
    /// </summary>
    public static class AmsRegisterTpPortInMarshaller
    {
        private const int NameSize = 32;

        public static int MarshalSize => AmsNetId.Length + 2 + 1 + 1 + 4 + 4 + 4 + NameSize;

        public static int Marshal(AmsRegisterTpPortIn port, Span<byte> data)
        {
            var d = data.Slice(0, MarshalSize);
            // Clearing makes every unused name byte zero, which pads and terminates the name.
            d.Clear();
            port.m_netId.AsSpan().CopyTo(d);
            int offset = AmsNetId.Length;
            // The int port is written as two little-endian bytes.
            BinaryPrimitives.WriteUInt16LittleEndian(d.Slice(offset), (ushort)port.m_port);
            offset += 2;
            d[offset++] = port.m_bFixedPort ? (byte)1 : (byte)0;
            d[offset++] = port.m_bUnRegister ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteInt32LittleEndian(d.Slice(offset), port.m_queueSize);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(d.Slice(offset), (int)port.m_portType);
            offset += 4;
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(offset), (uint)port.m_dwPortAttrib);
            offset += 4;
            // ASCII encoding turns characters outside ASCII into '?'; at most 31 bytes are copied
            // so the 32nd stays zero, and a 40 character name loses its last 9.
            var name = Encoding.ASCII.GetBytes(port.m_szPortName ?? string.Empty);
            name.AsSpan(0, Math.Min(name.Length, NameSize - 1)).CopyTo(d.Slice(offset));
            return MarshalSize;
        }
    }
}
