using System.Net;

namespace TwinCAT
{
    /// <summary>
    /// Defines a routing peer which is directy addressed by IPAddress to serve as gateway for another hop routes
    /// </summary>
    public interface IGatewayRouteInfo : IRouteAddressed
    {
        /// <summary>
        /// Gets the gateway.
        /// </summary>
        /// <value>
        /// The gateway.
        /// </value>
        IRouteAddressed Gateway { get; }

        /// <summary>
        /// Gets the gateway ip.
        /// </summary>
        /// <value>
        /// The gateway ip.
        /// </value>
        IPAddress GatewayIP { get; }
    }
}
