using System.Net;
using TwinCAT.Ads.Native;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// A UDP discovery answer together with the IP address it came from.
    /// </summary>
    internal class UdpDiscoveryAddressed
    {
        public UdpDiscoveryAddressed(IPAddress ipAddress, UdpDiscoveryInfo data)
        {
            IPAddress = ipAddress;
            Data = data;
        }

        public IPAddress IPAddress { get; }

        public UdpDiscoveryInfo Data { get; }
    }
}
