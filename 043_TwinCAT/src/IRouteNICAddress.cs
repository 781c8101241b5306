namespace TwinCAT
{
    using System.ComponentModel.Design;
    using TwinCAT.Ads;
    using TwinCAT.Network;

    /// <summary>
    /// Interface defining a route capable to expose NIC information
    /// </summary>
    public interface IRouteNICAddress : IRouteAddressed
    {
        /// <summary>
        /// Gets the fully qualified network name.
        /// </summary>
        /// <value>The FQDN name.</value>
        string FQDNName { get; }

        /// <summary>
        /// Gets the IP or host name.
        /// </summary>
        /// <value>The name of the hostname or ip address</value>
        string IPOrHostName { get; }

        /// <summary>
        /// Gets the network interfaces.
        /// </summary>
        /// <value>The network interfaces.</value>
        ReadOnlyNICInfoCollection NetworkInterfaces { get; }

        /// <summary>
        /// Gets the route protocol type.
        /// </summary>
        RouteProtocolType RouteProtocol { get; }
    }
}
