/*
 * Converts IPv4 and IPv6 socket addresses to and from a byte layout: the family as a little-endian
 * ushort, the port big-endian at offset 2, then the address bytes. GetAddressFamily reads only the
 * first two bytes, so a caller can use it to pick the Unmarshal overload. Both Marshal overloads
 * zero their whole block first, so padding and flow info stay zero, and every method returns the
 * fixed size of its layout.
 */
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace TwinCAT.Ads.Native
{
    /// <summary>
    /// Marshals <see cref="sockaddr_in"/> and <see cref="sockaddr_in6"/> (family as little-endian ushort: 2 = IPv4, 23 = IPv6).
    /// </summary>
    public static class SockAddrInMarshaler
    {
        /// <summary>
        /// Family codes as written in the first two bytes; 23 is the IPv6 value this layout uses.
        /// </summary>
        private const ushort AF_INET = 2;
        private const ushort AF_INET6 = 23;

        public static AddressFamily GetAddressFamily(ReadOnlySpan<byte> data)
        {
            var family = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(0, 2));
            // Any other value, including two zero bytes, maps to AddressFamily.Unknown rather than
            // throwing.
            return family switch
            {
                AF_INET => AddressFamily.InterNetwork,
                AF_INET6 => AddressFamily.InterNetworkV6,
                _ => AddressFamily.Unknown,
            };
        }

        public static int Marshal(sockaddr_in addr, Span<byte> data)
        {
            var d = data.Slice(0, sockaddr_in.MarshalSize);
            // Clearing leaves bytes 8 to 15 zero, the padding of the 16-byte layout.
            d.Clear();
            BinaryPrimitives.WriteUInt16LittleEndian(d, AF_INET);
            // The port is written in network order, e.g. 48898 (0xBF02) becomes the bytes BF 02.
            BinaryPrimitives.WriteUInt16BigEndian(d.Slice(2), addr.Port);
            // An IPv6 address does not fit in 4 bytes, so TryWriteBytes returns false, the result
            // is discarded and the four bytes stay zero.
            addr.IPAddress.TryWriteBytes(d.Slice(4, 4), out _);
            return sockaddr_in.MarshalSize;
        }

        public static int Marshal(sockaddr_in6 addr, Span<byte> data)
        {
            var d = data.Slice(0, sockaddr_in6.MarshalSize);
            d.Clear();
            BinaryPrimitives.WriteUInt16LittleEndian(d, AF_INET6);
            BinaryPrimitives.WriteUInt16BigEndian(d.Slice(2), addr.Port);
            // Bytes 4 to 7 (flow info) stay zero from the Clear, and the address fills bytes 8 to
            // 23.
            addr.IPAddress.TryWriteBytes(d.Slice(8, 16), out _);
            BinaryPrimitives.WriteUInt32LittleEndian(d.Slice(24), (uint)addr.IPAddress.ScopeId);
            return sockaddr_in6.MarshalSize;
        }

        public static int Unmarshal(ReadOnlySpan<byte> data, out sockaddr_in addr)
        {
            // The port is read big-endian to match Marshal; the family bytes are not checked here.
            addr = new sockaddr_in(new IPAddress(data.Slice(4, 4).ToArray()), BinaryPrimitives.ReadUInt16BigEndian(data.Slice(2, 2)));
            return sockaddr_in.MarshalSize;
        }

        public static int Unmarshal(ReadOnlySpan<byte> data, out sockaddr_in6 addr)
        {
            var scope = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(24, 4));
            // The scope id from bytes 24 to 27 is passed into the IPAddress, so a link-local
            // address keeps its interface index.
            addr = new sockaddr_in6(new IPAddress(data.Slice(8, 16).ToArray(), scope), BinaryPrimitives.ReadUInt16BigEndian(data.Slice(2, 2)));
            return sockaddr_in6.MarshalSize;
        }
    }
}
