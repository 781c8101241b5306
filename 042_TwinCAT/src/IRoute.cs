using TwinCAT.Ads;

namespace TwinCAT
{
    /// <summary>
    /// Describes a framework independent basic route connection
    /// </summary>
    public interface IRoute
    {
        /// <summary>
        /// Gets the name of the host as defined in the remote routing configuration.
        /// </summary>
        /// <value>
        /// The name of the target.
        /// </value>
        string Name { get; }

        /// <summary>
        /// Gets the ams net identifier as defined in the remote routing configuration.
        /// </summary>
        /// <value>
        /// The remote ams net identifier.
        /// </value>
        AmsNetId NetId { get; }

        /// <summary>
        /// Gets a value indicating whether this route refers to the local ams router
        /// </summary>
        bool IsLocal { get; }

        /// <summary>
        /// Gets a value indicating whether this route refers to a local transport by means of loopback
        /// </summary>
        bool IsLoopback { get; }

        /// <summary>
        /// Gets the context (connection) identifier which is used as default if transmitting or recieving data from a peer not implementing the routing mechanism
        /// </summary>
        AmsNetId Context { get; }
    }
}
