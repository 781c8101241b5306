/*
 * Reads a 32-byte little-endian license check record into ST_TcCheckLicence: a 16-byte Guid, a
 * 64-bit expire time, a 32-bit result and a 32-bit reserved field, in that order. Unmarshal
 * returns the bytes consumed, always 32, which matches MarshalSize. Input shorter than that throws
 * ArgumentOutOfRangeException from Slice or BinaryPrimitives.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace TwinCAT.Services
{
    internal static class TcCheckLicenseMarshaler
    {
        internal static int MarshalSize => 32;


        internal static int Unmarshal(ReadOnlySpan<byte> data, out ST_TcCheckLicence license)
        {
            int streamOffset = 0;
            license = new ST_TcCheckLicence();
            license.licenseId = new Guid(data.Slice(0, Marshal.SizeOf<Guid>()).ToArray());
            streamOffset += Marshal.SizeOf<Guid>();
            license.tExpireTime = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(streamOffset));
            streamOffset += sizeof(Int64);
            license.result = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(streamOffset));
            streamOffset += sizeof(UInt32);
            license.reserved = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(streamOffset));
            streamOffset += sizeof(UInt32);
            return streamOffset;
        }
    }
}
