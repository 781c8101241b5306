namespace TwinCAT.Management
{
    /// <summary>
    /// Route change mode
    /// </summary>
    public enum RouteChangeMode
    {
        /// <summary>
        /// Changes the route on one side only
        /// </summary>
        Single = 0,
        /// <summary>
        /// Changes the route on both sides
        /// </summary>
        Both = 1
    }
}
