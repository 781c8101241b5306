namespace TwinCAT.PlugInFramework
{
    /// <summary>
    /// Zero is AppShutdown, so an unset reason reads as application shutdown.
    /// </summary>
    public enum ShutdownReason
    {
        /// <summary>
        /// The default
        /// </summary>
        AppShutdown = 0,
        WindowsShutdown = 1
    }
}
