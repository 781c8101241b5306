/*
 * Four 16-bit per-port values laid out in sequence, 8 bytes in total.
 */
namespace EtherCAT
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct PortInfo
    {
        public ushort PortA;
        public ushort PortB;
        public ushort PortC;
        public ushort PortD;
    }
}
