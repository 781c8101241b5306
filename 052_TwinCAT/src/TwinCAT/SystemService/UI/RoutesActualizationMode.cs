namespace TwinCAT.SystemService.UI
{
    /// <summary>
    /// describes the method of the route pings
    /// </summary>
    public enum RoutesActualizationMode
    {
        /// <summary>
        /// every route with IP address or DNS name is pinged
        /// </summary>
        Automatic = 0x00,
        /// <summary>
        /// routes must be activated explicitly
        /// </summary>
        Manual = 0x01
    }
}
