/*
 * Byte-sized index codes; SLAVECMD takes the implicit value 128.
 */
namespace EtherCAT.ESI
{
    using System.Collections.Concurrent;

    internal enum EC_HEAD_IDX : byte
    {
        DUMMY_CYCLIC = 127,
        SLAVECMD,
        EXTERN_VALUE = 255
    }
}
