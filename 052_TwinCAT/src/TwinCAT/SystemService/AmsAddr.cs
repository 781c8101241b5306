using System.Runtime.InteropServices;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Native AMS address as the UDP discovery frames carry it: the 6 NetId bytes and the port.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct AmsAddr
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] netId;
        public ushort port;

        public AmsAddr(AmsNetId netId, int port)
        {
            this.netId = netId.ToBytes();
            this.port = (ushort)port;
        }
    }
}
