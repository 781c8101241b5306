using System;

namespace EtherCAT
{
    /// <summary>
    /// EtherCAT state of a device: the state machine bits in the low nibble, the slave error bits in
    /// 0x00F0 and the port condition (0x0F00) with the port (0xF000) it is about (see
    /// <see cref="TwinCAT.SystemService.EcOperationalStateConverter"/>).
    /// </summary>
    [Flags]
    public enum EcState : ushort
    {
        None = 0x0000,
        Init = 0x0001,
        PreOp = 0x0002,
        Boot = 0x0003,
        SafeOp = 0x0004,
        Op = 0x0008,
        SlaveError = 0x0010,
        InvalidVendorProductRevision = 0x0020,
        InitializationError = 0x0040,
        NotPresent = 0x0100,
        LinkError = 0x0200,
        MissingLink = 0x0400,
        UnexpectedLink = 0x0800,
        PortA = 0x1000,
        PortB = 0x2000,
        PortC = 0x4000,
        PortD = 0x8000,
    }
}
