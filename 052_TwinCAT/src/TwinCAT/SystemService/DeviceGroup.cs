/*
 * Numbering differs from FieldbusType: EtherCAT is 13 here and 19 there, so casting between them
 * misnames values.
 */
namespace TwinCAT.SystemService
{
    /// <summary>
    /// Device group
    /// </summary>
    public enum DeviceGroup
    {
        Unknown = 0,
        Lightbus = 1,
        Profibus = 2,
        Interbus = 3,
        CANOpen = 4,
        DeviceNet = 5,
        Sercos = 6,
        Ethernet = 7,
        USB = 8,
        Privalix = 9,
        COM = 10,
        Serial = 11,
        Profinet = 12,
        EtherCAT = 13,
        Misc = 14
    }
}
