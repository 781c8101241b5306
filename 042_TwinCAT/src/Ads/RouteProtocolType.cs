namespace TwinCAT.Ads
{
    /// <summary>
    /// How a route reaches the remote system.
    /// </summary>
    public enum RouteProtocolType : ushort
    {
        None = 0,
        /// <summary>ADS over TCP/IP.</summary>
        TcpIp = 1,
        /// <summary>Through a gateway (sub route).</summary>
        Gateway = 2,
    }
}
