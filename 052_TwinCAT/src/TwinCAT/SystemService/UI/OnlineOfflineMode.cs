namespace TwinCAT.SystemService.UI
{
    /// <summary>
    /// determines the current online offline mode
    /// </summary>
    public enum OnlineOfflineMode
    {
        /// <summary>
        /// Online targets only
        /// </summary>
        Online = 0x00,
        /// <summary>
        /// Offline targets only
        /// </summary>
        Offline = 0x01,
        /// <summary>
        /// Both online and offline targets
        /// </summary>
        Both = 0x02
    }
}
