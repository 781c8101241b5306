namespace TwinCAT.Network
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;

    /// <summary>
    /// Collection of <see cref="NICInfo"/> objects
    /// </summary>
    public class NICInfoCollection : List<NICInfo>
    {
        /// <summary>
        /// Initializes an empty collection
        /// </summary>
        public NICInfoCollection()
            : base()
        {
        }

        /// <summary>
        /// Initializes the collection with the specified NICs
        /// </summary>
        /// <param name="coll"></param>
        public NICInfoCollection(IEnumerable<NICInfo> coll)
            : base(coll)
        {
        }

        /// <summary>
        /// Gets a readonly version of this collection
        /// </summary>
        /// <returns></returns>
        public new ReadOnlyNICInfoCollection AsReadOnly()
        {
            // The wrapper is a live view of this list, not a copy.
            return new ReadOnlyNICInfoCollection(this);
        }

        /// <summary>
        /// Tries to get the NIC in the same subnet as the IP address
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="nic"></param>
        /// <returns></returns>
        public bool TryGetAdapterOfIP(IPAddress ip, [NotNullWhen(true)] out NICInfo? nic)
        {
            // The first NIC in list order sharing a subnet with the address is returned; an exact
            // address match is not preferred over it.
            foreach (NICInfo info in this)
            {
                if (info.SameSubNet(ip))
                {
                    nic = info;
                    return true;
                }
            }
            nic = null;
            return false;
        }

        /// <summary>
        /// Gets the NIC in the same subnet as the IP address
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public NICInfo GetAdapterOfIP(IPAddress ip)
        {
            NICInfo? nic;
            if (!TryGetAdapterOfIP(ip, out nic))
            {
                // The message does not contain the address that was looked up.
                throw new ArgumentException("Adapter for IP not found!");
            }
            return nic;
        }

        /// <summary>
        /// Checks whether a NIC in the same subnet as the IP address exists
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        public bool Contains(IPAddress ip)
        {
            // This hides List.Contains for an IPAddress argument and tests subnet membership, not
            // equality with a NIC's address.
            NICInfo? nic;
            return TryGetAdapterOfIP(ip, out nic);
        }

        /// <summary>
        /// Gets the IP addresses of the NICs
        /// </summary>
        public IPAddress[] IPAddresses
        {
            get
            {
                // Addresses keep NIC order and include duplicates when two NICs share an address.
                List<IPAddress> list = new List<IPAddress>();
                foreach (NICInfo info in this)
                {
                    list.Add(info.IP);
                }
                return list.ToArray();
            }
        }
    }
}
