using System;
using System.Buffers.Binary;
using System.ComponentModel;

namespace TwinCAT.Ams
{
    /// <summary>
    /// Validity checks shared by the frame and header types. Each check only reports true or false,
    /// and the frame constructors turn a false into an exception.
    /// </summary>
    public static class TcpHeaderExtension
    {
        /// <summary>
        /// Determines whether the specified tcp header is valid.
        /// </summary>
        /// <param name="tcpHeader">The tcp header.</param>
        /// <param name="amsHeader">The ams header.</param>
        /// <returns>
        ///   <c>true</c> if the specified tcp header is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValid(TcpHeader tcpHeader, AmsHeader amsHeader)
        {
            // All three parts are computed before combining, so every sub-check runs even when an
            // earlier one has already failed.
            bool tcpheaderValid = tcpHeader.IsValid();
            bool amsHeaderValid = amsHeader.IsValid();
            // The TCP length must cover exactly the marshalled AMS header plus the payload length
            // the AMS header announces. A header that announces more or fewer bytes fails.
            bool sumValid = tcpHeader.cbSize == AmsHeader.MarshalSize + amsHeader.CbData;
            return tcpheaderValid && amsHeaderValid && sumValid;
        }

        /// <summary>
        /// Determines whether the specified tcp header is valid.
        /// </summary>
        /// <param name="tcpHeader">The tcp header.</param>
        /// <param name="amsCommand">The ams command.</param>
        /// <returns>
        ///   <c>true</c> if the specified tcp header is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValid(TcpHeader tcpHeader, AmsCommand amsCommand)
        {
            // The AMS header is checked twice: once through the TCP/AMS sum check and once inside
            // the command check.
            bool tcpHeaderValid = IsValid(tcpHeader, amsCommand.Header);
            bool amsCommandValid = amsCommand.IsValid();
            return tcpHeaderValid && amsCommandValid;
        }

        /// <summary>
        /// Determines whether the specified AMS command is valid.
        /// </summary>
        /// <param name="amsCommand">The AMS command.</param>
        /// <returns>
        ///   <c>true</c> if the specified AMS command is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValid(this AmsCommand amsCommand)
        {
            bool headerValid = amsCommand.Header.IsValid();
            // The announced payload length must match the bytes actually held. Length is cast to
            // uint so both sides compare as unsigned values.
            bool modelVald = amsCommand.Header.CbData == (uint)amsCommand.Data.Length;
            return headerValid && modelVald;
        }

        /// <summary>
        /// Determines whether the specified ams header is valid.
        /// </summary>
        /// <param name="amsHeader">The ams header.</param>
        /// <returns>
        ///   <c>true</c> if the specified ams header is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValid(this AmsHeader amsHeader)
        {
            // Only command ids 1 through 9 inclusive are accepted, and 0 is rejected.
            return amsHeader.CommandId > 0 && amsHeader.CommandId <= 9;
        }

        /// <summary>
        /// Determines whether the specified tcp header is valid.
        /// </summary>
        /// <param name="header">The header.</param>
        /// <returns>
        ///   <c>true</c> if the specified tcp header is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValid(this TcpHeader header)
        {
            // Only the flags are checked here. Any cbSize passes, so a length can only be checked
            // against a payload or an AMS header.
            return IsValid(header.bClose);
        }

        /// <summary>
        /// Determines whether the specified tcp frame is valid.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <returns>
        ///   <c>true</c> if the specified tcp frame is valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValid(this TcpFrame frame)
        {
            bool datasizeValid = frame.Data.Length == frame.DataSize;
            bool flagsValid = IsValid(frame.Flags);
            return datasizeValid && flagsValid;
        }

        /// <summary>
        /// Determines whether the specified tcp header flags are valid.
        /// </summary>
        /// <param name="flags">The tcp header flags.</param>
        /// <returns>
        ///   <c>true</c> if the specified tcp header flags are valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValid(ushort flags)
        {
            // A raw value read from the wire may not match any named flag. The range checks below
            // decide validity rather than enum membership.
            return IsValid((AmsTcpHeaderFlags)flags);
        }

        /// <summary>
        /// Determines whether the specified tcp header flags are valid.
        /// </summary>
        /// <param name="flags">The tcp header flags.</param>
        /// <returns>
        ///   <c>true</c> if the specified tcp header flags are valid; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValid(this AmsTcpHeaderFlags flags)
        {
            // There are two accepted bands: Command through PortClose, and PortConnect up to
            // 0x100F. Values between the bands, or above 0x100F, are invalid.
            if (flags >= AmsTcpHeaderFlags.Command && flags <= AmsTcpHeaderFlags.PortClose)
            {
                return true;

            }

            if (flags >= AmsTcpHeaderFlags.PortConnect && (ushort)flags <= 0x100F)
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>  
    /// The AMS TCP Header enables us to use AMS over a TCP connection. 
    /// It consists of the following members:     
    /// 1)   Reserved (2 bytes): Is set to 0.                                                   
    /// 2)   Length (4 bytes): This length field defines how many bytes follow this header. 
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class TcpHeader
    {
        /// <summary>
        /// These fields are set only in the constructors, so a header never changes after it is
        /// built.
        /// </summary>
        private AmsTcpHeaderFlags _bClose;
        private uint _cbSize;

        /// <summary>
        /// Gets the tcp flags.
        /// </summary>
        /// <value>The tcp flags.</value>
        public AmsTcpHeaderFlags bClose => _bClose;

        /// <summary>
        /// Gets the size of the CB.
        /// </summary>
        /// <value>The size of the CB.</value>
        public uint cbSize => _cbSize;

        /// <summary>
        /// The size to marshal a tcp header.
        /// </summary>
        public static int MarshalSize => 2 + 4;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpHeader"/> class.
        /// </summary>
        /// <param name="size">The size of the tcp header.</param>
        public TcpHeader(int size)
        {
            _bClose = AmsTcpHeaderFlags.Command;
            // In an unchecked context a negative size wraps around. For example, -1 becomes
            // 4294967295.
            _cbSize = (uint)size;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpHeader"/> class.
        /// </summary>
        /// <param name="flags">The tcp header flags.</param>
        /// <param name="size">The size of the tcp header.</param>
        public TcpHeader(AmsTcpHeaderFlags flags, int size)
        {
            _bClose = flags;
            _cbSize = (uint)size;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpHeader"/> class.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        public TcpHeader(ReadOnlySpan<byte> buffer)
        {
            // Both fields are little-endian. The buffer needs at least 6 bytes, otherwise Slice
            // throws ArgumentOutOfRangeException.
            _bClose = (AmsTcpHeaderFlags)BinaryPrimitives.ReadUInt16LittleEndian(buffer.Slice(0, 2));
            _cbSize = BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(2, 4));
        }

        /// <summary>
        /// Gets an empty tcp header.
        /// </summary>
        /// <value>The empty.</value>
        public static TcpHeader Empty => new TcpHeader(AmsTcpHeaderFlags.Command, 0);

        /// <summary>
        /// Dumps this instance as a string for debug purpose.
        /// </summary>
        /// <returns>The dump string.</returns>
        public string Dump()
        {
            // The {0:x} format prints the flags and the size a second time in hexadecimal.
            return string.Format("TcpHeader Flags: {0} ({0:x}), DataSize: {1} ({1:x})", bClose, this.cbSize);
        }
    }
}
