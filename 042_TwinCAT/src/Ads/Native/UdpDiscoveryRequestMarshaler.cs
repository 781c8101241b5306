/*
 * Converts a discovery request to and from a socket address followed by the encoded discovery
 * message. The address family decides whether that address uses the sockaddr_in or the
 * sockaddr_in6 layout.
 */
using System;
using System.ComponentModel;

namespace TwinCAT.Ads.Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class UdpDiscoveryRequestMarshaler
    {
        /// <summary>
        /// Reads the address family from the start of data to pick the socket-address layout, then
        /// decodes the message right after it. Other families throw NotSupportedException, and the
        /// return value is the total number of bytes consumed.
        /// </summary>
        public static int Unmarshal(ReadOnlySpan<byte> data, out UdpDiscoveryRequest s)
        {
            var offset = 0;
            var af = SockAddrInMarshaler.GetAddressFamily(data);
            if (af == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                offset += SockAddrInMarshaler.Unmarshal(data, out sockaddr_in sock_addr);
                offset += UdpDiscoveryMarshaler.Unmarshal(data.Slice(offset), out var udp);
                s = new UdpDiscoveryRequest(sock_addr, udp);
            }
            else if (af == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                offset += SockAddrInMarshaler.Unmarshal(data, out sockaddr_in6 sock_addr);
                offset += UdpDiscoveryMarshaler.Unmarshal(data.Slice(offset), out var udp);
                s = new UdpDiscoveryRequest(sock_addr, udp);
            }
            else
            {
                throw new NotSupportedException();
            }
            return offset;
        }

        public static int MarshalSize(UdpDiscoveryRequest s)
        {
            var size = 0;
            // Any address that is not IPv6 is sized as sockaddr_in; the constructor only allows
            // IPv4 and IPv6.
            if (s.OutAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                size += sockaddr_in6.MarshalSize;
            else
                size += sockaddr_in.MarshalSize;
            size += UdpDiscoveryMarshaler.MarshalSize(s.Udp);
            return size;
        }

        /// <summary>
        /// Writes the socket address followed by the message; data must hold at least
        /// MarshalSize(s) bytes.
        /// </summary>
        public static int Marshal(UdpDiscoveryRequest s, Span<byte> data)
        {
            var offset = 0;
            if (s.OutAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                var sockAddr = new sockaddr_in(s.OutAddress, s.OutPort);
                offset += SockAddrInMarshaler.Marshal(sockAddr, data.Slice(offset));
            }
            else if (s.OutAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                var sockAddr = new sockaddr_in6(s.OutAddress, s.OutPort);
                offset += SockAddrInMarshaler.Marshal(sockAddr, data.Slice(offset));
            }
            offset += UdpDiscoveryMarshaler.Marshal(s.Udp, data.Slice(offset));
            return offset;
        }
    }
}
