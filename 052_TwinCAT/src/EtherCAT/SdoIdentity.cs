/*
 * The explicit layout puts Symbols over the first two bytes of Identity, since both start at
 * offset 0.
 */
namespace EtherCAT
{
    using System.Runtime.InteropServices;
    using TwinCAT;

    [StructLayout(LayoutKind.Explicit)]
    internal struct SdoIdentity
    {
        [FieldOffset(0)]
        public ushort Symbols;
        [FieldOffset(0)]
        public ProductIdentity Identity;
    }
}
