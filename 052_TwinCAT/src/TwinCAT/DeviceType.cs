namespace TwinCAT
{
    /// <summary>
    /// Type of an I/O device as the target's I/O server reports it (a 16-bit number). Only the types
    /// that this library tells apart are named; the numbers of the two named device types are this
    /// library's own.
    /// </summary>
    public enum DeviceType : ushort
    {
        Unknown = 0,
        Misc_SystemManagementBus = 0xFF01,
        Misc_NOV_DPRAM = 0xFF02,
    }
}
