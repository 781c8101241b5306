namespace TwinCAT.Ams
{
    /// <summary>
    /// The command id of the AMS header: the ADS commands (1 - 9) and the system commands the router
    /// sends to its ports.
    /// </summary>
    public enum AmsCommandId : ushort
    {
        AdsInvalid = 0,
        AdsReadDeviceInfo = 1,
        AdsRead = 2,
        AdsWrite = 3,
        AdsReadState = 4,
        AdsWriteControl = 5,
        AdsAddDeviceNotification = 6,
        AdsDeleteDeviceNotification = 7,
        AdsDeviceNotification = 8,
        AdsReadWrite = 9,
        /// <summary>System command: the router was started (a port was added).</summary>
        Add = 0x0100,
        /// <summary>System command: the router was stopped (the port was deleted).</summary>
        Del = 0x0101,
        /// <summary>System command: the system was removed.</summary>
        Remove = 0x0102,
        /// <summary>System command: the connection was closed.</summary>
        AdsCloseConnection = 0x0103,
    }
}
