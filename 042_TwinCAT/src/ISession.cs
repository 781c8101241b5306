using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT
{
    /// <summary>
    /// Defines the connection state
    /// </summary>
    public interface ISession : IConnectionStateProvider
    {
        /// <summary>
        /// Gets the session provide which created the session
        /// </summary>
        ISessionProvider Provider { get; }

        /// <summary>
        /// Gets the basic ams address specifier the sessin will connect to
        /// </summary>
        string AddressSpecifier { get; }

        /// <summary>
        /// Gets the session identifier.
        /// </summary>
        /// <value>
        /// The session identifier.
        /// </value>
        int Id { get; }

        /// <summary>
        /// Indicates that the session is connected
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Gets the connection.
        /// </summary>
        /// <value>
        /// The connection.
        /// </value>
        IConnection Connection { get; }

        /// <summary>
        /// Connects this session synchronously
        /// </summary>
        /// <returns></returns>
        IConnection Connect();

        /// <summary>
        /// Connects the asynchronous.
        /// </summary>
        /// <param name="cancel">The cancel.</param>
        /// <returns></returns>
        Task<IConnection> ConnectAsync(CancellationToken cancel);

        /// <summary>
        /// Disconnects the synchronous.
        /// </summary>
        /// <returns></returns>
        bool Disconnect();

        /// <summary>
        /// Closes this session.
        /// </summary>
        void Close();

        /// <summary>
        /// Gets the establish date.
        /// </summary>
        /// <value>
        /// The date the established was established.
        /// </value>
        DateTimeOffset EstablishedAt { get; }

        /// <summary>
        /// Ensures the connection.
        /// </summary>
        /// <returns></returns>
        IConnection EnsureConnection();

        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        ISessionSettings Settings { get; }
    }
}
