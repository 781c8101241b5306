/*
 * Byte-sized codes naming areas, each tied to a fixed numeric value.
 */
namespace TwinCAT.Obreren
{
    public enum ObrerenArea: byte
    {
        General = 1,
        Configuration = 8,
        ServiceTransfer = 11,
        Device = 15
    }
}
