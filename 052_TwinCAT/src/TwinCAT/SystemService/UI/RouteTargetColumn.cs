using System;

namespace TwinCAT.SystemService.UI
{
    /// <summary>
    /// describes the control mode for displaying columns
    /// </summary>
    [Flags]
    public enum RouteControlMode
    {
        /// <summary>
        /// a simple write group, all columns are write disabled
        /// </summary>
        Write = 1,
        /// <summary>
        /// a group with extended read abilities
        /// </summary>
        ReadExtended = 2,
        /// <summary>
        /// a group with extended write abilities
        /// </summary>
        WriteExtended = 4,
        /// <summary>
        /// indicates a broadcast discover group,
        /// with changeble target-ips and host names
        /// </summary>
        Browse = 8,

        /// <summary>
        /// Combined mask describing the complete extended mode
        /// </summary>
        MaskWriteExtended = WriteExtended | ReadExtended,

        /// <summary>
        /// all styles are combined within this mask
        /// </summary>
        MaskAll = Write | MaskWriteExtended | Browse
    }

    /// <summary>
    /// specifies the routetarget column behavior
    /// </summary>
    public enum RouteControlStyle
    {
        /// <summary>
        /// sets a host address possibly as IP, host name, ads address triple or FQDN
        /// </summary>
        IPAddress = 0x00,
        /// <summary>
        /// common host address interface (e.g. FQDN and IP-Address field)
        /// </summary>
        AddressString = 0x01
    }

    /// <summary>
    /// providing definition for the different columns of a RouteTargetGridView
    /// </summary>
    [Flags]
    public enum RouteTargetColumnFlags
    {
        /// <summary>
        /// The is no column displayed
        /// </summary>
        None = 0x0,

        /// <summary>
        /// The name column containing the remote host name
        /// </summary>
        Name = 0x1,
        /// <summary>
        /// The name column containing the target NetID
        /// </summary>
        NetId = 0x2,
        /// <summary>
        /// The name column containing the local IP address
        /// </summary>
        IPAddresses = 0x4,
        /// <summary>
        /// The address column can be set to an IP Address, the NetID or a hostname
        /// </summary>
        Address = 0x8,
        /// <summary>
        /// The hostname column contains either the given or the resolved
        /// host name
        /// </summary>
        HostName = 0x10,
        /// <summary>
        /// The twincat version as installed on the target device
        /// </summary>
        TwinCATVersion = 0x20,
        /// <summary>
        /// The operating system version as installed on the target device
        /// </summary>
        OSVersion = 0x40,
        /// <summary>
        /// Shows whether the route is registered or not
        /// </summary>
        Registered = 0x80,
        /// <summary>
        /// Indicates the system state
        /// </summary>
        SystemState = 0x0100,
        /// <summary>
        /// Indicates whether the route is connected or not.
        /// </summary>
        Connected = 0x1000,

        /// <summary>
        /// A combined mask corresponding to
        /// the simple write mode
        /// </summary>
        MaskSimple = NetId | IPAddresses | TwinCATVersion,

        /// <summary>
        /// A combined mask corresponding
        /// to the RouteManager view
        /// </summary>
        MaskRegisteredRoutes = Name | NetId | IPAddresses | Address | TwinCATVersion | OSVersion | Registered,

        /// <summary>
        /// A combined mask corresponding
        /// to the route state diagnosis
        /// </summary>
        MaskRouteStates = NetId | IPAddresses | Address | TwinCATVersion | OSVersion | SystemState,

        /// <summary>
        /// A combined mask corresponding to broadcast search
        /// which only displays reachable systems
        /// </summary>
        MaskDistributedSystems = NetId | IPAddresses | Address | TwinCATVersion | OSVersion | Connected,

        /// <summary>
        /// A combined mask corresponding to broadcast search
        /// </summary>
        MaskBroadcastSearch = Name | NetId | IPAddresses | TwinCATVersion | OSVersion | Registered | Connected,

        /// <summary>
        /// the combined mask containing all columns
        /// </summary>
        MaskAll = 0xFFFF
    }
}
