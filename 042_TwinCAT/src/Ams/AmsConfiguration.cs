using System;
using System.IO;
using System.Net;
using TwinCAT.Ads;

namespace TwinCAT.Ams
{
    /// <summary>
    /// Process wide AMS settings: where the local router listens and how to reach it.
    /// A program points its ADS connections at another router by setting <see cref="RouterLoopbackEndPoint"/>.
    /// </summary>
    public static class AmsConfiguration
    {
        /// <summary>The default TCP port of the AMS router.</summary>
        public const int DefaultRouterPort = 48898;

        /// <summary>The default UDP port of the ADS discovery.</summary>
        public const int DefaultUdpDiscoveryPort = 48899;

        private static IPEndPoint s_loopbackEndPoint = new IPEndPoint(IPAddress.Loopback, DefaultRouterPort);

        /// <summary>TCP port on which the router accepts remote systems.</summary>
        public static int RouterPort { get; set; } = DefaultRouterPort;

        /// <summary>End point on which the local router accepts local (loopback) connections.</summary>
        public static IPEndPoint RouterLoopbackEndPoint
        {
            get => s_loopbackEndPoint;
            set => s_loopbackEndPoint = value ?? throw new ArgumentNullException(nameof(value));
        }

        public static IPAddress RouterLoopbackAddress => s_loopbackEndPoint.Address;

        public static int RouterLoopbackPort => s_loopbackEndPoint.Port;

        /// <summary>UDP port of the ADS discovery.</summary>
        public static int UdpDiscoveryPort { get; set; } = DefaultUdpDiscoveryPort;

        /// <summary>Path of the unix domain socket of the router (when it uses one).</summary>
        public static string UnixDomainSocketPath { get; set; } = Path.Combine(Path.GetTempPath(), ".ams-router.sock");

        /// <summary>How the router is reached (<see cref="ChannelPortType.None"/>: find out).</summary>
        public static ChannelPortType ChannelPortType { get; set; } = ChannelPortType.None;

        /// <summary>The protocol of the router connection (<see cref="ChannelProtocol.All"/>: any).</summary>
        public static ChannelProtocol RouterProtocol { get; set; } = ChannelProtocol.All;
    }
}
