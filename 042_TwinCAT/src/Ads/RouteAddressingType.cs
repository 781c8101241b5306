namespace TwinCAT.Ads
{
    /// <summary>
    /// Identifies the addressing
    /// </summary>
    public enum RouteAddressingType
    {
        /// <summary>
        /// The unknown addressing type
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The IP Adddress
        /// </summary>
        IPAddress = 1,

        /// <summary>
        /// The host name resolvable by name service
        /// </summary>
        HostName = 2,

        /// <summary>
        /// The Ams Net Id number
        /// </summary>
        NetId = 3,
    }
}
