namespace TwinCAT.Ads.Native
{
    /// <summary>
    /// These numbers identify discovery messages and must match what the remote side uses. Values
    /// between 0x01 and 0x06 are not defined here, so an incoming ID may fall outside this enum.
    /// </summary>
    public enum UdpDiscoveryServiceID
    {
        ServerInfo = 0x01,
        AddRoute = 0x06,
        DeleteRoute = 0x07,
        ReadRoutes = 0x08,
    }

    /// <summary>
    /// The underlying type is uint, so tags convert to uint without a sign change. Every value is
    /// an identifier that the other side must read the same way, so existing values must not
    /// change. New tags follow after 0x14.
    /// </summary>
    public enum UdpDiscoveryTagID : uint
    {
        /// <summary>
        /// Count or result
        /// </summary>
        Result = 0x01,
        /// <summary>
        /// The password (unencrypted)
        /// </summary>
        Password = 0x02,
        /// <summary>
        /// twincat version
        /// </summary>
        TcVersion = 0x03,
        /// <summary>
        /// target OS
        /// </summary>
        TargetOs = 0x04,
        /// <summary>
        /// machine name as unicode
        /// </summary>
        ComputerName = 0x05,
        /// <summary>
        /// target device description as unicode
        /// </summary>
        Description = 0x06,
        /// <summary>
        /// ams netid of the target machine
        /// </summary>
        NetId = 0x07,
        /// <summary>
        /// ip address(es) (may comprise an ipv6 address as well)
        /// </summary>
        IPAddress = 0x08,
        /// <summary>
        /// is it a temporary route?!
        /// </summary>
        Temporary = 0x09,
        /// <summary>
        /// temporary route index to delete
        /// </summary>
        RouteIndex = 0x0a,
        /// <summary>
        /// This is the only tag without a description here. It sits between RouteIndex and
        /// RouteName, and its value must stay 0x0b.
        /// </summary>
        RouteInfo = 0x0b,
        /// <summary>
        /// target device name as unicode
        /// </summary>
        RouteName = 0x0c,
        /// <summary>
        /// route username as unicode
        /// </summary>
        UserName = 0x0d,
        /// <summary>
        /// route password aes encrypted as unicode
        /// </summary>
        PasswordAes = 0x0e,
        /// <summary>
        /// route username aes encrypted as unicode
        /// </summary>
        UsernameAes = 0x0f,
        /// <summary>
        /// Max Fragment Length
        /// </summary>
        MaxFragment = 0x10,
        /// <summary>
        /// destination security flags
        /// </summary>
        SecurityFlags = 0x11,
        /// <summary>
        /// destination fingerprint
        /// </summary>
        Fingerprint = 0x12,
        /// <summary>
        /// search option flags
        /// </summary>
        SearchServer = 0x13,
        /// <summary>
        /// target fqdn name as unicode
        /// </summary>
        FQDNName = 0x14,
        /// <summary>
        /// target identifier (hardware/virtualization id) as unicode
        /// </summary>
        TargetIdentifier = 0x15,
    }
}
