namespace TwinCAT
{
    using System;
    using System.ComponentModel.Design;
    using System.Diagnostics.CodeAnalysis;
    using TwinCAT.Ads;
    using TwinCAT.Network;

    /// <summary>
    /// A broadcast route that is available within the routing configuration 
    /// </summary>
    public interface IBroadcastRoute : IRouteNICAddress, IIdentifiedRoute
    {
        /// <summary>
        /// Gets the TwinCAT Version.
        /// </summary>
        Version TcVersion { get; }

        /// <summary>
        /// Gets the operating system.
        /// </summary>
        RTOperatingSystem RTSystem { get; }
    }
}
