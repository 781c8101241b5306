using System;
using System.Buffers.Binary;
using System.Text;
using TwinCAT.Ads;

namespace TwinCAT.Router.Native
{
    /// <summary>
    /// The kind of an AMS port.
    /// </summary>
    public enum AmsPortType
    {
        Unknown = 0,
        /// <summary>A port of the TwinCAT system.</summary>
        TwinCAT = 1,
        /// <summary>A variable (dynamically assigned) port.</summary>
        Variable = 2,
    }

    /// <summary>
    /// Attributes of an AMS port.
    /// </summary>
    [Flags]
    public enum AmsPortAttributes : uint
    {
        DEFAULT = 0,
        /// <summary>The port is a client port.</summary>
        Client = 0x0001,
        /// <summary>The port is a server port.</summary>
        Server = 0x0002,
        /// <summary>The port offers symbols.</summary>
        HasSymbols = 0x0004,
        Symbols = HasSymbols,
        /// <summary>The port is synchronized.</summary>
        IsSync = 0x0008,
        Synchronized = IsSync,
        /// <summary>The port is only reachable secured (ADS secure).</summary>
        AdsSecure = 0x0010,
        Secure = AdsSecure,
        Secured = AdsSecure,
        /// <summary>The port replies to transmissions.</summary>
        ReplyTransm = 0x0020,
    }

    /// <summary>
    /// A port registered at the router.
    /// </summary>
    public class AmsRegisterPort
    {
        public string m_szPortName = string.Empty;
        public bool m_bFixedPort;
        public int m_port;
        public int m_queueSize;
        public AmsPortType m_portType;
        public AmsPortAttributes m_dwPortAttrib;
    }

    /// <summary>
    /// A port of a remote system (route) registered at the router.
    /// </summary>
    public class AmsRegisterTpPortIn : AmsRegisterPort
    {
        public AmsNetId m_netId = AmsNetId.Empty;
        public bool m_bUnRegister;
    }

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
            d.Clear();
            port.m_netId.AsSpan().CopyTo(d);
            int offset = AmsNetId.Length;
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
            var name = Encoding.ASCII.GetBytes(port.m_szPortName ?? string.Empty);
            name.AsSpan(0, Math.Min(name.Length, NameSize - 1)).CopyTo(d.Slice(offset));
            return MarshalSize;
        }
    }
}
