using System.Net;
using TwinCAT.Ads;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// A sub route as a system reaches it through a gateway: the sub route's name and NetId at the
    /// gateway's address on that system's network.
    /// </summary>
    public class GatewayRouteInfo : IGatewayRouteInfo
    {
        private readonly IRouteAddressed _subRoute;

        public GatewayRouteInfo(IRouteAddressed subRoute, IRouteAddressed gateway, IPAddress gatewayIP)
        {
            _subRoute = subRoute;
            Gateway = gateway;
            GatewayIP = gatewayIP;
        }

        public IRouteAddressed Gateway { get; }

        public IPAddress GatewayIP { get; }

        public string Name => _subRoute.Name;

        public AmsNetId NetId => _subRoute.NetId;

        public bool IsLocal => false;

        public bool IsLoopback => false;

        public AmsNetId Context => _subRoute.Context;

        /// <summary>The gateway's address: the system sends to the sub route through it.</summary>
        public string Address => GatewayIP.ToString();

        public RouteAddressingType Addressing => RouteAddressingType.IPAddress;

        public IPAddress[] IPAddresses => new[] { GatewayIP };

        public string HostName => _subRoute.HostName;

        public bool IsComplete => true;

        public override string ToString() => $"{Name} ({NetId}) via {GatewayIP}";
    }
}
