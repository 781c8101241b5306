/*
 * Word offsets into a slave EEPROM image, many built from earlier members. Several names share one
 * value, for example ConfigurationArea and PdiControl are both 0.
 */
namespace EtherCAT.ESI
{
    using System;

    public enum EepromWordAddress
    {
        ConfigurationArea = 0,
        PdiControl = 0,
        PdiConfig = 1,
        SyncPulseLen = 2,
        ExtPdiConfig = 3,
        AliasStationAddress = 4,
        Reserved1 = 5,
        Reserved2 = 6,
        SizeKBitV0 = 7,

        /// <summary>
        /// Checksum and SizeKBitV0 are both 7, so ToString on that value may return either name.
        /// </summary>
        Checksum = 7,
        VendorId = 0x8,                        // 0x8 =  8
        ProductCode = VendorId + 2,            // 0xA = 10
        RevisionNo = VendorId + 4,             // 0xC = 12
        SerialNo = VendorId + 6,               // 0xE = 14

        /// <summary>
        /// Execution delay (unit 1 ns)
        /// </summary>
        ExecutionDelay = ProductCode + 6,      // 0x10 = 16


        /// <summary>
        /// DelayPortA, DelayPortB and DelayPortC follow ExecutionDelay (16) as words 17, 18 and 19.
        /// </summary>
        DelayPortA = ExecutionDelay + 1,
        DelayPortB = ExecutionDelay + 2,
        DelayPortC = ExecutionDelay + 3,

        BootRecMailOffset = DelayPortC + 1,   // 0x14 = 20
        BootRecMailSize = DelayPortC + 2,     // 0x15 = 21

        BootSendMailOffset = DelayPortC + 3,  // 0x16 = 22
        BootSendMailSize = DelayPortC + 4,    // 0x17 = 23

        RecMailOffset = DelayPortC + 5,       // 0x18 = 24
        RecMailSize = DelayPortC + 6,         // 0x19 = 25

        SendMailOffset = DelayPortC + 7,      // 0x1A = 26
        SendMailSize = DelayPortC + 8,        // 0x1B = 27

        MailboxProtocol = DelayPortC + 9,     // 0x1C = 28


        /// <summary>
        /// HWVersion is word 33 and ProductionId is word 34. ProductId is word 36, so ProductionId
        /// spans two words.
        /// </summary>
        FWVersion = 32,
        HWVersion = FWVersion + 1,
        ProductionId = FWVersion + 2,
        ProductId = FWVersion + 4,

        /// <summary>
        /// SizeKBit (62) and Version (63) are the last two words before the category area.
        /// </summary>
        SizeKBit = 62,
        Version = 63,

        /// <summary>
        /// The first category starts at word 64 with its type, then its size in words, then its
        /// data from word 66.
        /// </summary>
        Category1Type = 64,
        Category1WordSize = 65,
        Category1Data = 66,

    }

}
