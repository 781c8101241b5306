namespace TwinCAT.Network
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// An entry of an IP address list of <see cref="IPAdapterInfo"/> (address and mask as text).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct IPAddrString
    {
        public nint Next;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string IpAddress;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string IpMask;
        public int Context;
    }
}
