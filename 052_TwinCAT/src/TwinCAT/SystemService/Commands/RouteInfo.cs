using System;
using System.Net;
using TwinCAT.Ads;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// What a target search looks for: a NetId, an IP address or a name/address text; the other two stay empty.
    /// </summary>
    internal class RouteInfo
    {
        public RouteInfo(AmsNetId netId)
        {
            NetId = netId ?? throw new ArgumentNullException(nameof(netId));
        }

        public RouteInfo(IPAddress address)
        {
            IPAddresses = new[] { address ?? throw new ArgumentNullException(nameof(address)) };
            Address = address.ToString();
        }

        public RouteInfo(string address)
        {
            Address = address ?? throw new ArgumentNullException(nameof(address));
        }

        public AmsNetId NetId { get; } = AmsNetId.Empty;

        public IPAddress[] IPAddresses { get; } = Array.Empty<IPAddress>();

        public string Address { get; } = string.Empty;
    }
}
