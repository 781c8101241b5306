/*
 * Decodes the 32-byte little-endian legacy license reply into ST_TcCheckLicence: a 16-byte GUID, a
 * 64-bit expiry time and two 32-bit words.
 */
namespace TwinCAT.Measurement.Engine.License
{
    using System;
    using System.Buffers.Binary;
    using System.Runtime.InteropServices;

    internal static class TcCheckLicenseMarshaler
    {
        internal static int MarshalSize { get { return 32; } }

        internal static int Unmarshal(ReadOnlySpan<byte> data, out ST_TcCheckLicence license)
        {
            var offset = 0;

            license = new ST_TcCheckLicence();
            // The span must hold at least 32 bytes, or the slices and reads throw.
            license.licenseId = new Guid(data.Slice(0, Marshal.SizeOf<Guid>()));
            offset += Marshal.SizeOf<Guid>();

            license.tExpireTime = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset));
            offset += Marshal.SizeOf<long>();

            license.result = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += Marshal.SizeOf<uint>();

            license.reserved = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += Marshal.SizeOf<uint>();

            // Returns 32, which equals MarshalSize.
            return offset;
        }
    }
}
