/*
 * Compares the first IP addresses that SorterRouteIP passes in, with null standing for a target
 * without an address.
 */
namespace TwinCAT.SystemService.UI
{
    using System.Collections.Generic;
    using System.Net;

    /// <summary>Orders IP addresses by their value (address family, then byte by byte), not by their text.</summary>
    public class SorterIP : IComparer<IPAddress>
    {
        public int Compare(IPAddress x, IPAddress y)
        {
            if (x == null || y == null)
            {
                // Null sorts first: a null x against a set y gives 0 - 1 = -1, and two nulls give
                // 0.
                return (x == null ? 0 : 1) - (y == null ? 0 : 1);
            }
            byte[] a = x.GetAddressBytes();
            byte[] b = y.GetAddressBytes();
            if (a.Length != b.Length)
            {
                // IPv4 addresses (4 bytes) sort before IPv6 addresses (16 bytes).
                return a.Length.CompareTo(b.Length);
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i].CompareTo(b[i]);
                }
            }
            return 0;
        }
    }
}
