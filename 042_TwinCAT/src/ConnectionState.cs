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
        /// <summary>Name of <see cref="Connected"/> that some callers use.</summary>
        Good = Connected,
        /// <summary>Name of <see cref="Disconnected"/> that some callers use.</summary>
        Bad = Disconnected,
    }
}
