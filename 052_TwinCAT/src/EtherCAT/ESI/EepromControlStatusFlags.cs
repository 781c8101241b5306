/*
 * Bit flags for a 16-bit EEPROM control and status word, with masks to pick out the command field
 * and the unused bits.
 */
namespace EtherCAT.ESI
{
    using System;
    using System.Collections.Concurrent;

    [Flags]
    public enum EepromControlStatusFlags : ushort
    {
        WriteEnable = 1 << 0,
        Reserved1 = 1 << 1,
        Reserved2 = 1 << 2,
        Reserved3 = 1 << 3,
        Reserved4 = 1 << 4,
        EepromEmulation = 1 << 5,
        Read64Bit = 1 << 6,
        Address2Byte = 1 << 7,
        /// <summary>
        /// Bits 8 to 10 together make up the command field that MaskCommandRegister (0x0700)
        /// selects.
        /// </summary>
        ReadReqBusy = 1 << 8,
        WriteReqBusy = 1 << 9,
        Reload = 1 << 10,
        CrcError = 1 << 11,
        LoadFailed = 1 << 12,
        CmdFailed = 1 << 13,
        WriteError = 1 << 14,
        Busy = 1 << 15,
        /// <summary>
        /// Mask [0..2] command register is 3 bits in length
        /// </summary>
        MaskCommandRegister = 7 << 8,
        /// <summary>
        /// Bits 1 to 4 give 0x1E, the same bits as Reserved1 to Reserved4.
        /// </summary>
        MaskReserved = 1 << 1 | 1 << 2 | 1 << 3 | 1 << 4 // Bitmask of not used bits
    }
}
