namespace TwinCAT
{
    /// <summary>
    /// Declares only the reconnection switch and does not extend ISessionSettings.
    /// </summary>
    public interface  IAdsClientSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether automatic reconnection is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [automatic reconnection]; otherwise, <c>false</c>.
        /// </value>
        bool AutomaticReconnection { get; set; }
    }
}
