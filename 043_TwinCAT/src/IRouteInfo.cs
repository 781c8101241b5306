namespace TwinCAT
{
    using System.Net;
    using TwinCAT.Ads;

    /// <summary>
    /// Route info interface
    /// </summary>
	public interface IRouteInfo : IRoute
	{
        /// <summary>
        /// Gets the target address string.
        /// </summary>
        /// <value>The target address string.</value>
        string Address
        {
            get;
        }

        /// <summary>
        /// Gets the IP address type
        /// </summary>
        /// <value>The target addressing.</value>
        RouteAddressingType Addressing
        {
            get;
        }

        /// <summary>
        /// Gets the Target IP address
        /// </summary>
        /// <value>The target IP addresses.</value>
        IPAddress[] IPAddresses
        {
            // An array, so one route can carry several IP addresses for the same target;
            // Addressing gives the IP address type they belong to.
            get;
        }

        /// <summary>
        /// Gets the host name, if one was provided
        /// </summary>
        /// <value>The name of the host.</value>
        string HostName
        {
            get;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is complete.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is complete; otherwise, <c>false</c>.
        /// </value>
        bool IsComplete
        {
            get;
        }
	}
}
