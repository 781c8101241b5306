using System;
using System.Buffers.Binary;
using System.Text;

namespace TwinCAT.Router.Native
{
    /// <summary>
    /// Reads the port records of the router's port list (index group 2): the layout of
    /// <see cref="AmsRegisterTpPortInMarshaller"/> without the NetId and the unregister flag — port (2),
    /// fixed flag (1), one reserved byte, queue size (4), port type (4), attributes (4), name (32).
    /// </summary>
    internal static class AmsRegisterPortMarshaller
    {
        private const int NameSize = 32;

        public static int MarshalSize => 2 + 1 + 1 + 4 + 4 + 4 + NameSize;

        public static int Unmarshal(ReadOnlySpan<byte> data, out AmsRegisterPort port)
        {
            var name = data.Slice(16, NameSize);
            int end = name.IndexOf((byte)0);
            port = new AmsRegisterPort
            {
                m_port = BinaryPrimitives.ReadUInt16LittleEndian(data),
                m_bFixedPort = data[2] != 0,
                m_queueSize = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4)),
                m_portType = (AmsPortType)BinaryPrimitives.ReadInt32LittleEndian(data.Slice(8)),
                m_dwPortAttrib = (AmsPortAttributes)BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(12)),
                m_szPortName = Encoding.ASCII.GetString(end < 0 ? name : name.Slice(0, end)),
            };
            return MarshalSize;
        }
    }
}
