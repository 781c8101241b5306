/*
 * Read-only view over a NICInfoCollection that forwards IP lookups to it. The constructor accepts
 * only that type, so casting Items back always holds, and later changes to the wrapped collection
 * show through.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace TwinCAT.Network
{
    public class ReadOnlyNICInfoCollection : ReadOnlyCollection<NICInfo>
    {
        public ReadOnlyNICInfoCollection(NICInfoCollection coll) : base(coll) { }

        public bool TryGetAdapterOfIP(IPAddress ip, [NotNullWhen(true)] out NICInfo? nic)
            => ((NICInfoCollection)Items).TryGetAdapterOfIP(ip, out nic);

        public NICInfo GetAdapterOfIP(IPAddress ip)
            => ((NICInfoCollection)Items).GetAdapterOfIP(ip);

        public bool Contains(IPAddress ip)
            => ((NICInfoCollection)Items).Contains(ip);

        public IPAddress[] IPAddresses
            => ((NICInfoCollection)Items).IPAddresses;
    }
}
