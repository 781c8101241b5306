using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TwinCAT
{
    /// <summary>
    /// Defines a struct to configure an AdsClient
    /// </summary>
    public interface ISessionProvider
    {
        /// <summary>
        /// Create an session connection
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="configuration">The configuration.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <returns></returns>
        ISession Create(object address, ISessionSettings settings, IConfiguration configuration, ILoggerFactory loggerFactory);

        /// <summary>
        /// Gets the name of the provider (used as ams address specification)
        /// </summary>
        /// <value>
        /// The name of the provider.
        /// </value>
        string Name { get; }

        /// <summary>
        /// Gets the capabilities.
        /// </summary>
        /// <value>
        /// The capabilities.
        /// </value>
        AccessCapabilities Capabilities { get; }
    }

    /// <summary>
    /// Defines a generic extension struct
    /// </summary>
    /// <typeparam name="TSession">The type of the connection.</typeparam>
    /// <typeparam name="TSettings">The type of the connection.</typeparam>
    public interface ISessionProvider<TSession,TAddress,TSettings> : ISessionProvider
        where TSession : ISession
    {
        /// <summary>
        /// Create an session connection
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="configuration">The configuration.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        /// <returns></returns>
        TSession Create(TAddress address, TSettings settings, IConfiguration configuration, ILoggerFactory loggerFactory);
    }
}
