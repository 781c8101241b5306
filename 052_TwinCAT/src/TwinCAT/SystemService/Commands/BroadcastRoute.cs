/*
 * Wraps discovery data as a registered route with fixed settings, exposing its version and
 * real-time system through IBroadcastRoute.
 */
namespace TwinCAT.SystemService.Commands
{
    using System;
    using System.Collections.Generic;
    using TwinCAT.Ads;
    using TwinCAT.Network;

    internal class BroadcastRoute : RegisteredRoute, IBroadcastRoute
    {
        /// <summary>
        /// The base call always passes AllowAdsec with AllowAdr, NetId addressing, TCP/IP and an
        /// empty string. Only the arguments vary.
        /// </summary>
        internal BroadcastRoute(string name, AmsNetId netId, string fqdnname, string fingerprint, IList<NICInfo> ipAddresses, RTOperatingSystem osVersion, string description, AmsNetId context)
            : base(name, netId, AdsSecureSettings.AllowAdsec | AdsSecureSettings.AllowAdr, fingerprint, RouteAddressingType.NetId, ipAddresses, string.Empty, RouteProtocolType.TcpIp, description, context)
        {
            this.osVersion = osVersion;
            this.fqdnName = fqdnname;
        }

        /// <summary>
        /// These are explicit implementations, reachable only through an IBroadcastRoute reference,
        /// and they forward base values.
        /// </summary>
        Version IBroadcastRoute.TcVersion => base.TcVersion;

        RTOperatingSystem IBroadcastRoute.RTSystem => base.RTSystem;
    }
}
