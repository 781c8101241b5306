namespace TwinCAT.Ams
{
    /// <summary>
    /// The flags (first two bytes) of the AMS/TCP header: what the frame carries.
    /// </summary>
    public enum AmsTcpHeaderFlags : ushort
    {
        /// <summary>An AMS command frame.</summary>
        Command = 0x0000,
        /// <summary>An AMS command frame (alias of <see cref="Command"/>).</summary>
        Data = Command,
        /// <summary>Closes a port at the router.</summary>
        PortClose = 0x0001,
        AmsTcpPortClose = PortClose,
        AmsTcpPortCloseRequest = PortClose,
        /// <summary>Connects (registers) a port at the router.</summary>
        PortConnect = 0x1000,
        AmsTcpPortConnect = PortConnect,
        AmsTcpPortConnectRequest = PortConnect,
        /// <summary>Router state notification.</summary>
        RouterNotification = 0x1001,
        AmsTcpPortRouterNotification = RouterNotification,
        /// <summary>Requests the NetId of the router.</summary>
        GetLocalNetId = 0x1002,
        AmsTcpGetLocalNetIdRequest = GetLocalNetId,
        /// <summary>Requests the runtime type of the router.</summary>
        GetRuntimeType = 0x1003,
        AmsTcpGetRuntimeTypeRequest = GetRuntimeType,
    }
}
