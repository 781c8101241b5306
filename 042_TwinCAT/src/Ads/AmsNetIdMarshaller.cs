/*
 * Writes and reads an AmsNetId as a fixed block of AmsNetId.Length bytes, and every call reports
 * that same count so callers can advance an offset.
 */
using System;
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Marshals an <see cref="AmsNetId"/> as its 6 bytes.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class AmsNetIdMarshaller
    {
        public static int MarshalSize => AmsNetId.Length;

        public static byte[] Marshal(AmsNetId netId) => netId.ToBytes();

        public static int Marshal(AmsNetId netId, Span<byte> data)
        {
            // CopyTo throws if data is shorter than the id; bytes past the id are left untouched.
            netId.AsSpan().CopyTo(data);
            return MarshalSize;
        }

        public static int Unmarshal(ReadOnlySpan<byte> data, out AmsNetId netId)
        {
            // Slice throws when data holds fewer than MarshalSize bytes, and extra bytes are
            // ignored.
            netId = new AmsNetId(data.Slice(0, MarshalSize));
            return MarshalSize;
        }
    }
}
