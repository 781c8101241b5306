using System.Net;

namespace TwinCAT.Ads.Native
{
    /// <summary>
    /// An IPv4 socket address (as marshalled in front of UDP discovery requests).
    /// </summary>
    public class sockaddr_in
    {
        public sockaddr_in()
        {
        }

        public sockaddr_in(IPAddress address, ushort port)
        {
            IPAddress = address;
            Port = port;
        }

        /// <summary>family (2), port (2, network order), address (4), zero (8).</summary>
        public static int MarshalSize => 16;

        public IPAddress IPAddress { get; set; } = IPAddress.Any;

        public ushort Port { get; set; }
    }
}
