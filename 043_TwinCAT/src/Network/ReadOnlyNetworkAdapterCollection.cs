namespace TwinCAT.Network
{
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;

    /// <summary>
    /// ReadOnly version of <see cref="NetworkAdapterCollection"/>
    /// </summary>
    public class ReadOnlyNetworkAdapterCollection : ReadOnlyCollection<NetworkAdapter>, INetworkAdapterCollection
    {
        /// <summary>
        /// Wraps the given collection without copying, so the read-only view follows changes made
        /// to that collection.
        /// </summary>
        internal ReadOnlyNetworkAdapterCollection(NetworkAdapterCollection adapters)
            : base(adapters)
        {
        }

        NetworkAdapterCollection Adapters
        {
            get
            {
                // The cast holds because the only constructor takes a NetworkAdapterCollection,
                // which ReadOnlyCollection stores as Items.
                return (NetworkAdapterCollection)Items;
            }
        }

        /// <summary>
        /// Returns the <see cref="NetworkAdapter"/>
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public NetworkAdapter? Lookup(IPAddress ipAddress)
        {
            return Adapters.Lookup(ipAddress);
        }

        /// <summary>
        /// Gets the network interface of the ip address.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="adapter"></param>
        /// <returns></returns>
        public bool TryGet(IPAddress ipAddress, [NotNullWhen(true)] out NetworkAdapter? adapter)
        {
            return Adapters.TryGet(ipAddress, out adapter);
        }

        /// <summary>
        /// Gets the gateway ports from the list.
        /// </summary>
        public ReadOnlyNetworkAdapterCollection GatewayPorts
        {
            get
            {
                // Each call builds a new filtered collection from the underlying list.
                return Adapters.GatewayPorts;
            }
        }

        /// <summary>
        /// Tries to get the adapter that fits to the given IP address
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="includeDefaultGateway"></param>
        /// <param name="adapter"></param>
        /// <returns></returns>
        public bool TryGetBestAdapter(IPAddress ipAddress, bool includeDefaultGateway, [NotNullWhen(true)] out NetworkAdapter? adapter)
        {
            return Adapters.TryGetBestAdapter(ipAddress, includeDefaultGateway, out adapter);
        }

        /// <summary>
        /// Gets a <see cref="ReadOnlyNetworkAdapterCollection"/> of the NICs on localhost
        /// </summary>
        public static ReadOnlyNetworkAdapterCollection Local
        {
            // Shares the cached local table of NetworkAdapterCollection, so both properties return
            // the same instance.
            get { return NetworkAdapterCollection.Local; }
        }

        /// <summary>
        /// Adapters with valid IP
        /// </summary>
        public ReadOnlyNetworkAdapterCollection AdaptersWithIPAddress
        {
            get { return Adapters.AdaptersWithIPAddress; }
        }

        /// <summary>
        /// Returns a list of NICs from the network adapter list 
        /// </summary>
        public ReadOnlyNICInfoCollection NICs
        {
            get { return Adapters.NICs; }
        }
    }
}
