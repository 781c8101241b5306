using System;

namespace TwinCAT
{
    /// <summary>
    /// Defines the connection state
    /// </summary>
    public interface IConnectionStateProvider
    {
        /// <summary>
        /// Gets the connection state.
        /// </summary>
        /// <value>
        /// The state of the connection.
        /// </value>
        ConnectionState ConnectionState { get; }

        /// <summary>
        /// Notify the subscriber when connection state has changed
        /// </summary>
        event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

    }
}
