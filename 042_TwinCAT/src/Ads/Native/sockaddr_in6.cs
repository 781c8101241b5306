using System.Net;

namespace TwinCAT.Ads.Native
{
    /// <summary>
    /// An IPv6 socket address (as marshalled in front of UDP discovery requests).
    /// </summary>
    public class sockaddr_in6
    {
        public sockaddr_in6()
        {
        }

        public sockaddr_in6(IPAddress address, ushort port)
        {
            IPAddress = address;
            Port = port;
        }

        /// <summary>family (2), port (2, network order), flow info (4), address (16), scope id (4).</summary>
        public static int MarshalSize => 28;

        public IPAddress IPAddress { get; set; } = IPAddress.IPv6Any;

        public ushort Port { get; set; }
    }
}
