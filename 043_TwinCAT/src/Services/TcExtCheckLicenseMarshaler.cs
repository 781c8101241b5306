using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace TwinCAT.Services
{
    /// <summary>
    /// Marshal/unmarshal <see cref="ST_TcExtCheckLicence"/>.
    /// </summary>
    /// <remarks>
    /// The struct is read as a packed 64-byte layout.
    /// </remarks>
    internal static class TcExtCheckLicenseMarshaler
    {
        /// <summary>
        /// Wire size of the packed <see cref="ST_TcExtCheckLicence"/>.
        /// </summary>
        internal static int MarshalSize { get => 64; }

        /// <summary>
        /// Read the packed response struct from a little-endian AMS buffer.
        /// </summary>
        internal static int Unmarshal(ReadOnlySpan<byte> data, out ST_TcExtCheckLicence license)
        {
            // Field sizes sum to 16+16+8+8+4*4 = 64, which matches MarshalSize; the returned
            // offset tells callers how many bytes were consumed.
            int offset = 0;
            license = new ST_TcExtCheckLicence();

            // GUIDs: 16 bytes each, no endian swap
            license.oemId = new Guid(data.Slice(0, Marshal.SizeOf<Guid>()).ToArray());
            // oemId is always read from offset 0, so offset is 16 here and 32 after licenseId.
            offset += Marshal.SizeOf<Guid>();
            license.licenseId = new Guid(data.Slice(offset, Marshal.SizeOf<Guid>()).ToArray());
            offset += Marshal.SizeOf<Guid>();

            // Timestamps: int64, little-endian
            license.tIssueTime = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset));
            offset += sizeof(Int64);
            license.tExpireTime = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset));
            offset += sizeof(Int64);

            // Validation result, count, target match result and dongle disposition: 4 bytes each
            license.licensValResult = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += sizeof(UInt32);
            license.nCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset));
            offset += sizeof(Int32);
            license.targetMatchResult = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += sizeof(UInt32);
            // The raw value is cast without a range check, so values not defined in
            // DongleDisposition pass through unchanged.
            license.dongleDisp = (DongleDisposition)BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += sizeof(UInt32);

            return offset;
        }
    }
}
