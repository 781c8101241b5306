using System.Net;
using System.Runtime.CompilerServices;
using TwinCAT.Ads;

namespace TwinCAT
{
    /// <summary>
    /// Defines a route which is addressable by static IP, host name or dynamic amsNetId
    /// </summary>
    public interface IRouteAddressed : IRoute
    {
        /// <summary>
        /// Gets the address of the route, where IP addresses, host names or Ams Net ID are allowed.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
        string Address { get; }

        /// <summary>
        /// Gets the type of Addressing by which the route is specified.
        /// </summary>
        /// <value>
        /// The address type.
        /// </value>
        RouteAddressingType Addressing { get; }

        /// <summary>
        /// Gets the IP addresses of the host, which do not include the TwinCAT 3 SSL port (e.g. 51847 for SSC). All IP address will be given by IP V4
        /// </summary>
        /// <value>
        /// The target IP addresses.
        /// </value>
        IPAddress[] IPAddresses { get; }

        /// <summary>
        /// Gets the name of the host as resolvable by the net bios name, DNS, or by hosts file.
        /// </summary>
        /// <value>
        /// The name of the host.
        /// </value>
        string HostName { get; }

        /// <summary>
        /// Gets a value indicating whether this route is complete as by Addressing, IPAddresses, HostName and Ams Net Id specified.
        /// </summary>
        bool IsComplete { get; }
    }
}
