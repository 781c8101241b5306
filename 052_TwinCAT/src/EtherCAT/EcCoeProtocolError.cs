/*
 * CoE SDO abort codes as 32-bit values whose leading byte separates the groups marked below: 0x05
 * for formal protocol errors, 0x06 for access and parameter errors, and 0x08 for general and
 * transfer errors. Every value stays below 0x80000000, so each fits the signed int base type.
 */
namespace EtherCAT
{
    /// <summary>
    /// CANopen protocol Error
    /// </summary>
    enum EcCoeProtocolError : int
    {
        //Formal SDO Protocol Errors:
        TOGGLE = 0x05030000,
        TIMEOUT = 0x05040000,
        CCS_SCS = 0x05040001,
        BLK_SIZE = 0x05040002,
        SEQNO = 0x05040003,
        CRC = 0x05040004,
        MEMORY = 0x05040005,
        // Access Errors
        ACCESS = 0x06010000,
        WRITEONLY = 0x06010001,
        READONLY = 0x06010002,
        INDEX = 0x06020000,
        // Parameter Errors
        PDO_MAP = 0x06040041,
        PDO_LEN = 0x06040042,
        P_INCOMP = 0x06040043,
        I_INCOMP = 0x06040047,
        HARDWARE = 0x06060000,
        DATA_SIZE = 0x06070010,
        DATA_SIZE1 = 0x06070012,
        DATA_SIZE2 = 0x06070013,
        OFFSET = 0x06090011,
        DATA_RANGE = 0x06090030,
        DATA_RANGE1 = 0x06090031,
        DATA_RANGE2 = 0x06090032,
        MINMAX = 0x06090036,
        /// <summary>
        /// GENERAL and the entries after it start the 0x08 range, though they sit under the
        /// Parameter Errors heading.
        /// </summary>
        GENERAL = 0x08000000,
        TRANSFER = 0x08000020,
        TRANSFER1 = 0x08000021,
        TRANSFER2 = 0x08000022,
        DICTIONARY = 0x08000023

    }
}
