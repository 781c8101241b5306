using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT
{
    /// <summary>
    /// Defines the extensible connection interface for bespoke connections
    /// </summary>
    public interface IConnection : IConnectionStateProvider
    {
        /// <summary>
        /// Gets the connection identifier.
        /// </summary>
        /// <value>
        /// The connection identifier.
        /// </value>
        int Id { get; }

        /// <summary>
        /// Indicates that the implementation is connected
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Closes this connection
        /// </summary>
        void Close();

        /// <summary>
        /// Connects this connection client synchronously
        /// </summary>
        bool Connect();

        /// <summary>
        /// Connects the asynchronous.
        /// </summary>
        /// <param name="cancel">The cancel.</param>
        /// <returns></returns>
        Task<bool> ConnectAsync(CancellationToken cancel);

        /// <summary>
        /// Disconnects the synchronous.
        /// </summary>
        /// <returns></returns>
        bool Disconnect();

        /// <summary>
        /// Disconnects the asynchronous.
        /// </summary>
        /// <param name="cancel">The cancel.</param>
        /// <returns></returns>
        Task<bool> DisconnectAsync(CancellationToken cancel);

        /// <summary>
        /// Gets or sets the time out in [ms]. The default is 5000 ms.
        /// </summary>
        /// <value>
        /// The time out.
        /// </value>
        int Timeout { get; set; }

        /// <summary>
        /// Parent session of this observer.
        /// </summary>
        /// <value>
        /// The session.
        /// </value>
        ISession Session { get; }

        /// <summary>
        /// Gets or sets the encoding of the strings, directly read from device. The default encoding for subsequent sessions is determined by <see cref="ValueAccess.AdsValueFactory.DefaultValueEncoding" />
        /// </summary>
        /// <value>
        /// The default encoding.
        /// </value>
        Encoding DefaultValueEncoding { get; set; }

        /// <summary>
        /// Gets or sets the encoding to interpret string symbols. The default encoding for subsequent sessions is determined by <see cref="ValueAccess.AdsValueFactory.SymbolEncoding" />
        /// </summary>
        /// <value>
        /// The symbol encoding.
        /// </value>
        Encoding SymbolEncoding { get; set; }

        /// <summary>
        /// Connects to the ads server resource given by this connection and wait until connection has established.
        /// </summary>
        /// <param name="cancel">The cancel.</param>
        /// <returns></returns>
        Task ConnectAndWaitAsync(CancellationToken cancel);

        /// <summary>
        /// Gets the logger factory.
        /// </summary>
        /// <value>
        /// The logger factory.
        /// </value>
        ILoggerFactory LoggerFactory { get; }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        /// <value>
        /// The logger.
        /// </value>
        ILogger Logger { get; }

        /// <summary>
        /// Gets the configuration.
        /// </summary>
        /// <value>
        /// The configuration.
        /// </value>
        IConfiguration Configuration { get; }

        /// <summary>
        /// Gets or sets the capabilities.
        /// </summary>
        /// <value>
        /// The capabilities.
        /// </value>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        AccessCapabilities Capabilities { get; set; }
    }
}
