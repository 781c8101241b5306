/*
 * Writes and reads an add route request as a 44 byte block of little-endian fields followed by the
 * address and the name, each taking exactly the byte count in cbAddress and cbName. Marshal and
 * Unmarshal use the same offsets and both return the total count, which matches SizeOf; the
 * additional NetIds and TLS data of the request are not handled here.
 */
using System;
using System.Buffers.Binary;
using TwinCAT.Ads;
using TwinCAT.TypeSystem;

namespace TwinCAT.Router.Native
{
    /// <summary>
    /// Marshals <see cref="AdsSysAddRemoteRequest"/>: NetId (6), transport type (2), flags, timeout,
    /// max fragment, 3 reserved values, address length, name length, count of additional NetIds (4 each),
    /// then address and name (zero terminated).
    /// </summary>
    public static class AdsSysAddRemoteMarshaller
    {
        /// <summary>
        /// NetId 6 bytes, transport type 2, then nine 4 byte values: 6 + 2 + 36 = 44.
        /// </summary>
        private const int FixedSize = 44;

        /// <summary>
        /// With cbAddress 12 and cbName 8 this gives 64; the counts are taken as set, nothing here
        /// derives them from the strings.
        /// </summary>
        public static int SizeOf(AdsSysAddRemoteRequest request) => FixedSize + (int)request.cbAddress + (int)request.cbName;

        public static int Marshal(AdsSysAddRemoteRequest request, Span<byte> destination, ReadOnlySpan<byte> hash)
        {
            // A destination shorter than SizeOf makes this slice throw before anything is written.
            var d = destination.Slice(0, SizeOf(request));
            // Clearing first leaves every byte the writes below skip at zero, including any
            // padding after a shorter string.
            d.Clear();
            request.netId.AsSpan().CopyTo(d);
            BinaryPrimitives.WriteUInt16LittleEndian(d.Slice(6), (ushort)request.nTransType);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(8), (uint)request.dwFlags);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(12), request.nTimeout);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(16), request.nMaxFragment);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(20), request.reserved2);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(24), request.reserved3);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(28), request.reserved4);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(32), request.cbAddress);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(36), request.cbName);
            // The count of additional NetIds is always written as zero.
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(40), 0);
            int offset = FixedSize;
            StringMarshaler.Default.Marshal(request.address, d.Slice(offset, (int)request.cbAddress));
            offset += (int)request.cbAddress;
            StringMarshaler.Default.Marshal(request.name, d.Slice(offset, (int)request.cbName));
            offset += (int)request.cbName;
            return offset;
        }

        public static int Unmarshal(ReadOnlySpan<byte> data, out AdsSysAddRemoteRequest request)
        {
            // The count of additional NetIds is read but not the NetIds themselves, so the
            // returned offset ends after the name.
            request = new AdsSysAddRemoteRequest
            {
                netId = new AmsNetId(data.Slice(0, AmsNetId.Length)),
                nTransType = (RouteProtocolType)BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(6)),
                dwFlags = (AdsSysAddRemoteFlag)BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(8)),
                nTimeout = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(12)),
                nMaxFragment = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(16)),
                reserved2 = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(20)),
                reserved3 = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(24)),
                reserved4 = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(28)),
                cbAddress = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(32)),
                cbName = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(36)),
                cbAddNetIds = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(40)),
            };
            int offset = FixedSize;
            // Address and name are cut out by their stored counts; a span shorter than the counts
            // claim makes the slicing throw.
            StringMarshaler.Default.Unmarshal(data.Slice(offset, (int)request.cbAddress), out request.address);
            offset += (int)request.cbAddress;
            StringMarshaler.Default.Unmarshal(data.Slice(offset, (int)request.cbName), out request.name);
            offset += (int)request.cbName;
            return offset;
        }
    }
}
