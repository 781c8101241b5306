namespace TwinCAT.Ads
{
    /// <summary>
    /// Specifies the port type, which is used for the transportation of data.
    /// </summary>
    public enum ChannelPortType : int
    {
        /// <summary>
        /// Values count up instead of using one bit each, so PInvoke (3) equals UnixSocket |
        /// Loopback (1 | 2). All is -1, with every bit set.
        /// </summary>
        None = 0,
        /// <summary>
        /// The unix socket type used e.g. on BSD
        /// </summary>
        UnixSocket = 0x0001,
        /// <summary>
        /// The loopback using local host connection
        /// </summary>
        Loopback = 0x0002,
        /// <summary>
        /// The pinvoke, used e.g. on Windows
        /// </summary>
        PInvoke = 0x0003,

        /// <summary>
        /// The all port type
        /// </summary>
        All = unchecked((int)0xffffffff),
    }

    /// <summary>
    /// Describes the application protocol for which the connection should be suitable
    /// </summary>
    public enum ChannelProtocol : int
    {
        /// <summary>
        /// Ads (1) and AdsOverMqtt (2) are separate bits. All is -1, so All &amp; either one keeps
        /// it.
        /// </summary>
        None = 0,
        /// <summary>
        /// Application protocol is ADS
        /// </summary>
        Ads = 0x0001,

        /// <summary>
        /// Application protocol is ADS over MQTT
        /// </summary>
        AdsOverMqtt = 0x0002,

        /// <summary>
        /// The all protocol
        /// </summary>
        All = unchecked((int)0xffffffff),
    }
}
