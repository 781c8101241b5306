namespace TwinCAT
{
    /// <summary>
    /// describes the cause when the connection state has changed
    /// </summary>
    public enum ConnectionStateChangedReason
    {
        /// <summary>
        ///  No description available
        /// </summary>
        None = 0,

        /// <summary>
        /// The connection has been established
        /// </summary>
        Established,

        /// <summary>
        /// The connection has been closed directrly by the client
        /// </summary>
        Closed,

        /// <summary>
        /// The connection has been lost (either connection error or send/recieve error or credit invalid)
        /// </summary>
        Lost,

        /// <summary>
        /// An error occurred, but the connection is still alive
        /// </summary>
        Error,

        /// <summary>
        /// The connection has been resurrected, after an period of lost connection state
        /// </summary>
        Resurrected,

        /// <summary>Names of <see cref="Established"/>, <see cref="Closed"/> and <see cref="Lost"/> that some callers use.</summary>
        Connected = Established,
        ConnectionEstablished = Established,
        Disconnected = Closed,
        ConnectionLost = Lost,
    }
}
