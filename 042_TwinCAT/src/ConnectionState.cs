namespace TwinCAT
{
    /// <summary>
    /// Describes the state of the connection
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// None is the zero default, separate from an explicit Disconnected.
        /// </summary>
        None,
        Disconnected,
        Connected,
        Lost,
    }
}
