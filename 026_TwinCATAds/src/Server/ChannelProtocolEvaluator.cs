using System;
using System.IO;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using TwinCAT.Ams;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// Finds out which channels to the local AMS router this system offers.
    /// </summary>
    internal static class ChannelProtocolEvaluator
    {
        /// <summary>A router listens on the unix domain socket of <see cref="AmsConfiguration.UnixDomainSocketPath"/>.</summary>
        internal static bool CheckUnixSocketsAvailable(ILogger logger)
        {
            var available = Socket.OSSupportsUnixDomainSockets && File.Exists(AmsConfiguration.UnixDomainSocketPath);
            logger?.LogDebug("Unix domain socket '{Path}' available: {Available}", AmsConfiguration.UnixDomainSocketPath, available);
            return available;
        }

        /// <summary>The router is reached by TCP on <see cref="AmsConfiguration.RouterLoopbackEndPoint"/>.</summary>
        internal static bool CheckLoopbackAvailable(ILogger logger)
        {
            var available = AmsConfiguration.RouterLoopbackEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ? Socket.OSSupportsIPv6 : Socket.OSSupportsIPv4;
            logger?.LogDebug("Loopback '{EndPoint}' available: {Available}", AmsConfiguration.RouterLoopbackEndPoint, available);
            return available;
        }

        /// <summary>The native router API is not available here (its stand-in reports no router).</summary>
        internal static bool CheckPInvokeAvailable(ILogger logger)
        {
            logger?.LogDebug("Native router API available: {Available}", false);
            return false;
        }
    }
}
