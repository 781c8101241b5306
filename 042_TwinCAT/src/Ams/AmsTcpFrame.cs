/*
 * Builds and parses AMS/TCP frames: a 6-byte header holding 2 bytes of flags and a 4-byte
 * little-endian payload length, followed by the payload. TcpFrame keeps the flags, the declared
 * size and the payload bytes. Each constructor fills these from one of three sources: flags plus
 * bytes, a TcpHeader plus bytes, or a raw buffer that still includes the header. It then calls the
 * IsValid extension, which requires the payload length to equal the declared size and the flags to
 * fall in the accepted ranges. Each subclass fixes the flags for one request or response kind and
 * decodes its payload in properties. GetBytes and TryWriteBytes hand the frame to
 * TcpFrameMarshaller.Marshal for serialization.
 */
using System;
using System.Buffers.Binary;
using System.ComponentModel;
using TwinCAT.Ads;

namespace TwinCAT.Ams
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class TcpFrame
    {
        /// <summary>
        /// Protected so that subclasses such as TcpPortConnectResponseFrame can assign the fields
        /// directly. The invariant checked by IsValid is that data.Length equals dataSize.
        /// </summary>
        protected AmsTcpHeaderFlags flags;
        protected uint dataSize;
        protected byte[] data;
        public AmsTcpHeaderFlags Flags => flags;

        public int DataSize => (int)dataSize;

        /// <summary>
        /// Wraps the stored array without copying, so callers see the same bytes the frame holds.
        /// </summary>
        public ReadOnlySpan<byte> Data => data.AsSpan();

        /// <summary>
        /// Gets the size of the marshal.
        /// </summary>
        /// <value>The size of the TCP frame.</value>
        public int MarshalSize => TcpHeader.MarshalSize + (int)dataSize;


        /// <summary>
        /// Initializes a new instance of the <see cref="TcpFrame"/> class.
        /// </summary>
        protected TcpFrame()
        {
            // A Command frame with no payload passes IsValid, because 0 equals 0 and Command lies
            // at the start of the first accepted flag range.
            this.flags = AmsTcpHeaderFlags.Command;
            this.dataSize = 0;
            this.data = Array.Empty<byte>();

            // Validate the flags
            if (!this.IsValid())
            {
                // Dump is called before throwing so the message carries the flags and sizes that
                // failed.
                throw new ArgumentException("The TcpFrame '" + Dump() + "' is not valid!");
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpFrame"/> class.
        /// </summary>
        /// <param name="flags">The tcp header flags.</param>
        /// <param name="tcpData">The tcp data.</param>
        protected TcpFrame(AmsTcpHeaderFlags flags, byte[] tcpData)
        {
            if (tcpData == null)
            {
                throw new ArgumentNullException("tcpData");
            }

            this.flags = flags;
            // The size is taken from the array itself, so only the flags check in IsValid can fail
            // here.
            this.dataSize = (uint)tcpData.Length;
            this.data = tcpData;

            // Validate the flags
            if (!this.IsValid())
            {
                throw new ArgumentException("The TcpFrame '" + Dump() + "' is not valid!", nameof(tcpData));
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="TcpFrame" /> class.
        /// </summary>
        /// <param name="header">The tcp header.</param>
        /// <param name="data">The data.</param>
        /// <exception cref="ArgumentException">header is not valid.</exception>
        /// <exception cref="ArgumentNullException">header</exception>
        protected TcpFrame(TcpHeader header, byte[] data)
        {
            if (header == null)
            {
                throw new ArgumentNullException(nameof(header));
            }

            if (!header.IsValid())
            {
                throw new ArgumentException("The TcpHeader '" + header.Dump() + "' is not valid!", nameof(header));
            }

            // The size comes from the header while the payload array is stored as given. IsValid
            // therefore rejects any header whose cbSize differs from the array length.
            this.flags = header.bClose;
            this.dataSize = header.cbSize;
            this.data = data;

            // Validate the flags
            if (!this.IsValid())
            {
                throw new ArgumentException("The TcpFrame '" + Dump() + "' is not valid!", nameof(data));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpFrame" /> class.
        /// </summary>
        /// <param name="bufferIncludingHeader">The buffer.</param>
        protected TcpFrame(ReadOnlySpan<byte> bufferIncludingHeader)
        {
            // The flags are read from offsets 0–1 and the size from offsets 2–5, both
            // little-endian. The payload is copied from offset 6 onward. For a buffer whose bytes
            // 2–5 are 04 00 00 00, dataSize is 4 and bytes 6–9 are copied. A buffer shorter than 6
            // + dataSize makes Slice throw before validation runs.
            this.flags = (AmsTcpHeaderFlags)BinaryPrimitives.ReadUInt16LittleEndian(bufferIncludingHeader.Slice(0, 2));
            this.dataSize = BinaryPrimitives.ReadUInt32LittleEndian(bufferIncludingHeader.Slice(2, 4));
            this.data = bufferIncludingHeader.Slice(TcpHeader.MarshalSize, (int)dataSize).ToArray();

            if (!this.IsValid())
            {
                throw new ArgumentException("The TcpFrame '" + Dump() + "' is not valid!", nameof(bufferIncludingHeader));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpFrame" /> class.
        /// </summary>
        /// <param name="header">The header.</param>
        /// <param name="tcpData">The TCP data.</param>
        /// <exception cref="ArgumentNullException">header</exception>
        protected TcpFrame(TcpHeader header, ReadOnlySpan<byte> tcpData)
        {
            if (header == null)
            {
                throw new ArgumentNullException(nameof(header));
            }

            if (!header.IsValid())
            {
                throw new ArgumentException("TcpHeader '" + header.Dump() + "' is not valid!", nameof(header));
            }

            this.flags = header.bClose;
            this.dataSize = header.cbSize;
            // Here tcpData excludes the header. Only the first cbSize bytes are copied and any
            // trailing bytes are ignored. A shorter span makes Slice throw.
            this.data = tcpData.Slice(0, (int)dataSize).ToArray();

            // Validate the flags
            if (!this.IsValid())
            {
                throw new ArgumentException("The TcpFrame '" + Dump() + "' is not valid!", nameof(tcpData));
            }
        }

        /// <summary>
        /// Gets an empty tcp frame.
        /// </summary>
        /// <value>The empty.</value>
        public static TcpFrame Empty => new TcpFrame();

        /// <summary>
        /// Dumps this instance in a human readable string.
        /// </summary>
        /// <returns>A human readable string.</returns>
        public string Dump()
        {
            return string.Format("TcpFrame Flags: {0}, DataSize: {1} (TcpFrameSize: {2})", this.Flags, this.DataSize, this.MarshalSize);
        }

        public byte[] GetBytes()
        {
            var buffer = new byte[this.MarshalSize];
            // The buffer is sized exactly to MarshalSize, so the marshaller must fill header and
            // payload without spare room.
            TcpFrameMarshaller.Marshal(this, buffer);
            return buffer;
        }

        public bool TryWriteBytes(Span<byte> buffer)
        {
            // Returns false without writing when the span is too small. Larger spans are accepted.
            if (buffer.Length >= MarshalSize)
            {
                TcpFrameMarshaller.Marshal(this, buffer);
                return true;
            }
            return false;
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class TcpAmsCommandFrame : TcpFrame
    {
        /// <summary>
        /// The base constructor runs first, so AmsCommandFrameMarshaller.Marshal receives the
        /// command before the null and validity checks in this body execute.
        /// </summary>
        public TcpAmsCommandFrame(AmsCommand command) : base(AmsTcpHeaderFlags.Command, AmsCommandFrameMarshaller.Marshal(command))
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            if (!command.IsValid())
            {
                throw new ArgumentException("Command is not valid!", nameof(command));
            }

            if (!this.IsValid())
            {
                throw new ArgumentException("The TcpFrame '" + Dump() + "' is not valid!", nameof(command));
            }
        }

        public TcpAmsCommandFrame(TcpHeader header, ReadOnlySpan<byte> buffer) : base(header, buffer)
        {
            if (header.bClose != AmsTcpHeaderFlags.Command)
            {
                throw new ArgumentOutOfRangeException(nameof(header));
            }

            // Checks that header.cbSize equals AmsHeader.MarshalSize plus the command's CbData. It
            // also requires a command id of 1 through 9 and a command data length equal to CbData.
            if (!TcpHeaderExtension.IsValid(header, this.Command))
            {
                throw new ArgumentException("The TcpFrame '" + Dump() + "' is not valid!", nameof(buffer));
            }
        }

        public AmsCommand Command
        {
            get
            {
                // The payload is decoded again on every access, so repeated reads return separate
                // results.
                AmsCommandFrameMarshaller.Unmarshal(this.Data, out var cmd);
                return cmd;
            }
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class TcpGetNetIdRequestFrame : TcpFrame
    {
        /// <summary>
        /// The request carries a 4-byte zero payload.
        /// </summary>
        public TcpGetNetIdRequestFrame() : base(AmsTcpHeaderFlags.GetLocalNetId, new byte[4])
        { }

        public TcpGetNetIdRequestFrame(ReadOnlySpan<byte> buffer) : base(buffer)
        { }

        public TcpGetNetIdRequestFrame(TcpHeader header, ReadOnlySpan<byte> buffer) : base(header, buffer)
        {
            if (header.bClose != AmsTcpHeaderFlags.GetLocalNetId)
            {
                throw new ArgumentOutOfRangeException(nameof(header));
            }
        }

        /// <summary>
        /// Reads the first 4 payload bytes little-endian. A payload shorter than 4 bytes makes the
        /// read throw.
        /// </summary>
        public uint Reserved => BinaryPrimitives.ReadUInt32LittleEndian(Data);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class TcpGetRuntimeTypeRequestFrame : TcpFrame
    {
        public TcpGetRuntimeTypeRequestFrame() : base(AmsTcpHeaderFlags.GetRuntimeType, new byte[4])
        { }

        public TcpGetRuntimeTypeRequestFrame(ReadOnlySpan<byte> buffer) : base(buffer)
        { }

        public TcpGetRuntimeTypeRequestFrame(TcpHeader header, ReadOnlySpan<byte> buffer) : base(header, buffer)
        { }

        /// <summary>
        /// Returns the constant 4 and does not read the payload.
        /// </summary>
        public uint Reserved => 4;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class TcpGetNetIdResponseFrame : TcpFrame
    {
        /// <summary>
        /// The payload is whatever AmsNetIdMarshaller.Marshal produces for the id.
        /// </summary>
        public TcpGetNetIdResponseFrame(AmsNetId netId) : base(AmsTcpHeaderFlags.GetLocalNetId, AmsNetIdMarshaller.Marshal(netId))
        { }

        public TcpGetNetIdResponseFrame(ReadOnlySpan<byte> buffer) : base(buffer)
        { }

        public TcpGetNetIdResponseFrame(TcpHeader header, ReadOnlySpan<byte> buffer) : base(header, buffer)
        {
            if (header.bClose != AmsTcpHeaderFlags.GetLocalNetId)
            {
                throw new ArgumentOutOfRangeException(nameof(header));
            }
        }

        public AmsNetId NetId
        {
            get
            {
                AmsNetIdMarshaller.Unmarshal(this.Data, out var id);
                return id;
            }
            
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class TcpGetRuntimeTypeResponseFrame : TcpFrame
    {
        /// <summary>
        /// BitConverter.GetBytes on an int yields 4 bytes in machine byte order, holding 1 for true
        /// and 0 for false.
        /// </summary>
        public TcpGetRuntimeTypeResponseFrame(bool userModeRuntime) : base(AmsTcpHeaderFlags.GetRuntimeType, BitConverter.GetBytes(userModeRuntime?1:0))
        { }

        public TcpGetRuntimeTypeResponseFrame(ReadOnlySpan<byte> buffer) : base(buffer)
        { }

        public TcpGetRuntimeTypeResponseFrame(TcpHeader header, ReadOnlySpan<byte> buffer) : base(header, buffer)
        {
            if (header.bClose != AmsTcpHeaderFlags.GetRuntimeType)
            {
                throw new ArgumentOutOfRangeException(nameof(header));
            }
        }

        public bool UserModeRuntime
        {
            get
            {
                // Any nonzero 32-bit value counts as true.
                var val = BinaryPrimitives.ReadUInt32LittleEndian(this.Data);
                return val != 0;
            }
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class TcpPortConnectRequestFrame : TcpFrame
    {
        /// <summary>
        /// The port becomes 2 bytes in machine byte order. On a little-endian machine, port 1000 is
        /// stored as E8 03.
        /// </summary>
        public TcpPortConnectRequestFrame(ushort port) : base(AmsTcpHeaderFlags.PortConnect, BitConverter.GetBytes(port))
        { }

        public TcpPortConnectRequestFrame(ReadOnlySpan<byte> buffer) : base(buffer)
        { }

        public TcpPortConnectRequestFrame(TcpHeader header, ReadOnlySpan<byte> buffer) : base(header, buffer)
        {
            if (header == null) throw new ArgumentNullException(nameof(header));

            if (header.bClose != AmsTcpHeaderFlags.PortConnect)
            {
                throw new ArgumentOutOfRangeException(nameof(header));
            }
        }

        public ushort Port
        {
            get
            {
                // Reads the 2 bytes back little-endian; E8 03 gives 1000.
                return BinaryPrimitives.ReadUInt16LittleEndian(this.Data);
            }
        }
    }


    /// <summary>
    /// TcpPortConnectResponseFrame 
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class TcpPortConnectResponseFrame : TcpFrame
    {
        /// <summary>
        /// Implicitly runs the parameterless base constructor, which builds and validates an empty
        /// Command frame. This body then overwrites all three fields with PortConnect flags and a
        /// payload holding only the marshalled address.
        /// </summary>
        public TcpPortConnectResponseFrame(AdsErrorCode errorCode, AmsAddress address)
        {
            this.flags = AmsTcpHeaderFlags.PortConnect;
            this.dataSize = (uint)AmsAddressMarshaller.MarshalSize;
            this.data = new byte[this.dataSize];
            AmsAddressMarshaller.Marshal(address, this.data);
        }

        public TcpPortConnectResponseFrame(ReadOnlySpan<byte> buffer) : base(buffer)
        {
            // The base constructor accepts any valid flags, so this extra check narrows the parsed
            // frame to PortConnect.
            if (this.flags != AmsTcpHeaderFlags.PortConnect)
            {
                throw new ArgumentOutOfRangeException(nameof(buffer));
            }
        }

        public TcpPortConnectResponseFrame(TcpHeader header, ReadOnlySpan<byte> buffer) : base(header, buffer)
        {
            if (header == null)
            {
                throw new ArgumentNullException(nameof(header));
            }

            if (header.bClose != AmsTcpHeaderFlags.PortConnect)
            {
                throw new ArgumentOutOfRangeException(nameof(header));
            }
        }

        public AmsAddress Address
        {
            get
            {
                // Decodes only the first AmsAddressMarshaller.MarshalSize bytes; any further
                // payload bytes are ignored.
                AmsAddressMarshaller.Unmarshal(Data.Slice(0, AmsAddressMarshaller.MarshalSize), out var ams);
                return ams;
            }
        }

        /// <summary>
        /// Returns NoError regardless of the payload.
        /// </summary>
        public AdsErrorCode ErrorCode => AdsErrorCode.NoError;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class TcpPortCloseRequestFrame : TcpFrame
    {
        public TcpPortCloseRequestFrame(ushort port) : base(AmsTcpHeaderFlags.PortClose, BitConverter.GetBytes(port))
        { }

        public TcpPortCloseRequestFrame(ReadOnlySpan<byte> buffer) : base(buffer)
        {
            // Rejects a parsed frame whose flags are valid but are not PortClose.
            if (this.flags != AmsTcpHeaderFlags.PortClose)
            {
                throw new ArgumentOutOfRangeException(nameof(buffer));
            }
        }

        public TcpPortCloseRequestFrame(TcpHeader header, ReadOnlySpan<byte> buffer) : base(header, buffer)
        {
            if (header == null) throw new ArgumentNullException(nameof(header));

            if (header.bClose != AmsTcpHeaderFlags.PortClose)
            {
                throw new ArgumentOutOfRangeException(nameof(header));
            }
        }

        public ushort Port 
        {
            get {
                // Reads the first 2 bytes of the stored array in machine byte order.
                return BitConverter.ToUInt16(this.data, 0);
            }
    
        }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public class TcpPortCloseResponseFrame : TcpFrame
    {
        /// <summary>
        /// The error code is stored as 4 bytes in machine byte order.
        /// </summary>
        public TcpPortCloseResponseFrame(AdsErrorCode errorCode) : base(AmsTcpHeaderFlags.PortClose, BitConverter.GetBytes((uint)errorCode))
        { }

        /// <summary>
        /// The array converts to a ReadOnlySpan, so this reaches the base constructor that parses a
        /// buffer including the 6-byte header.
        /// </summary>
        public TcpPortCloseResponseFrame(byte[] buffer) : base(buffer)
        {
            if (this.flags != AmsTcpHeaderFlags.PortClose)
            {
                throw new ArgumentOutOfRangeException();
            }
        }

        public AdsErrorCode ErrorCode
        {
            get
            {
                // Reads the first 4 payload bytes in machine byte order and casts them to the
                // error code enum without checking the range.
                var val = BitConverter.ToUInt32(this.data, 0);
                return (AdsErrorCode)val;
            }
        }
    }

    /// <summary>
    /// Wird vom TwinCAT-Router verschickt, wenn sich dieser aus eine RUN- oder CONFIG-Mode schaltet
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class TcpRouterNotificationFrame : TcpFrame
    {
        /// <summary>
        /// The state is stored as a 4-byte unsigned value in machine byte order.
        /// </summary>
        public TcpRouterNotificationFrame(AmsRouterState state) : base(AmsTcpHeaderFlags.RouterNotification, BitConverter.GetBytes((uint)state))
        { }

        public TcpRouterNotificationFrame(ReadOnlySpan<byte> buffer) : base(buffer)
        {
            if (this.flags != AmsTcpHeaderFlags.RouterNotification)
            {
                // The exception carries no parameter name when the parsed flags are not
                // RouterNotification.
                throw new ArgumentOutOfRangeException();
            }
        }

        public TcpRouterNotificationFrame(TcpHeader header, ReadOnlySpan<byte> buffer) : base(header, buffer)
        {
            if (header == null) throw new ArgumentNullException(nameof(header));

            if (header.bClose != AmsTcpHeaderFlags.RouterNotification)
            {
                throw new ArgumentOutOfRangeException(nameof(header));
            }
        }
    }
}
