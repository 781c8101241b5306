/*
 * Resolves host names to IP addresses and compares two brokers by whether they share an address
 * and use the same port. It also reduces an address to a canonical string form.
 */
using System.Net;

namespace TwinCAT.Analytics.StorageProvider.Helper
{
    public static class IPAddressHelper
    {
        /// <summary>
        /// Any resolution failure is swallowed and yields an empty array, so callers never see a
        /// DNS exception.
        /// </summary>
        public static IPAddress[] GetHostAddresses(string broker)
        {
            try
            {
                return Dns.GetHostAddresses(broker);
            }
            catch
            {
            }

            return Array.Empty<IPAddress>();
        }

        public static bool DoesHostMatch(IPAddress[] broker1_hosts, int broker1_port, IPAddress[] broker2_hosts, int broker2_port)
        {
            // IPAddress equality includes the address family, so an IPv4 address does not match
            // its IPv4-mapped IPv6 form; empty arrays never match.
            var first = broker1_hosts.Intersect(broker2_hosts).FirstOrDefault();

            if (first != null && broker1_port == broker2_port) return true;

            return false;
        }

        public static string StandardiseIPAddress(IPAddress ip)
        {
            if (ip.IsIPv4MappedToIPv6)
            {
                ip = ip.MapToIPv4();
            }

            if (IPAddress.IsLoopback(ip))
            {
                return "127.0.0.1";
            }

            return ip.ToString();
        }

        public static bool DoesHostMatch(string broker1, int broker1_port, string broker2, int broker2_port)
        {
            try
            {
                var hosts = Dns.GetHostAddresses(broker1);
                var hosts2 = Dns.GetHostAddresses(broker2);

                return DoesHostMatch(hosts, broker1_port, hosts2, broker2_port);
            }
            catch
            {
                // A failed lookup on either name counts as no match.
                return false;
            }
        }
    }
}
