/*
 * A UDP discovery message paired with the IPv4 or IPv6 endpoint it is sent to or came from.
 */
using System;
using System.Runtime.InteropServices;
using TwinCAT.Ams;
using System.Net;
using System.ComponentModel;
using TwinCAT.Ads.Native;
using System.Net.Sockets;

namespace TwinCAT.Ads.Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class UdpDiscoveryRequest
    {
        private IPAddress outAddress;
        private ushort outPort;

        [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "TwinCAT.Ads.Native.UdpDiscoveryMarshaler")]
        private UdpDiscoveryInfo udp;

        public IPAddress OutAddress { get => outAddress; }
        public ushort OutPort { get => outPort; }
        public UdpDiscoveryInfo Udp { get => udp; }

        /// <summary>
        /// Uses the configured UDP discovery port.
        /// </summary>
        public UdpDiscoveryRequest(IPAddress outAddress, UdpDiscoveryInfo udp) : this(outAddress, AmsConfiguration.UdpDiscoveryPort, udp)
        {
        }

        /// <summary>
        /// Only IPv4 and IPv6 addresses are accepted. The port is cast to ushort without a range
        /// check, so 70000 becomes 4464.
        /// </summary>
        public UdpDiscoveryRequest(IPAddress outAddress, int port, UdpDiscoveryInfo udp)
        {
            if (outAddress == null)
            {
                throw new ArgumentNullException(nameof(outAddress));
            }
            if (outAddress.AddressFamily != AddressFamily.InterNetwork && outAddress.AddressFamily != AddressFamily.InterNetworkV6)
            {
                throw new ArgumentOutOfRangeException(nameof(outAddress), "No valid InterNetwork address!");
            }

            this.outAddress = outAddress;
            this.outPort = (ushort)port;
            this.udp = udp;
        }


        public UdpDiscoveryRequest(sockaddr_in outAddr, UdpDiscoveryInfo udp) : this(outAddr.IPAddress, outAddr.Port, udp)
        {
        }


        public UdpDiscoveryRequest(sockaddr_in6 outAddr, UdpDiscoveryInfo udp) : this(outAddr.IPAddress, outAddr.Port, udp)
        {
        }
    }
}
