namespace TwinCAT.PlugInFramework
{
    /// <summary>
    /// Reason for PlugIn connection
    /// </summary>
    public enum ConnectReason
    {
        /// <summary>PlugIn has been started</summary>
        StartUp,
        /// <summary>PlugIn has been connected on demand</summary>
        OnDemand,
        /// <summary>PlugIn has been installed</summary>
        Install
    }
}
