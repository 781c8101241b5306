namespace TwinCAT.Network
{
    using System.Collections.Generic;
    using System.Net;
    using System.Net.NetworkInformation;

    /// <summary>
    /// A network adapter of a system with its IP addresses (NICs) and gateways.
    /// </summary>
    public class NetworkAdapter
    {
        private readonly NICInfoCollection _nics;
        private readonly NICInfoCollection _gateways;

        public NetworkAdapter(string name, string description, PhysicalAddress macAddress, NetworkInterfaceType type, IEnumerable<NICInfo> nics, IEnumerable<IPAddress> gateways)
        {
            Name = name ?? string.Empty;
            Description = description ?? string.Empty;
            MacAddress = macAddress ?? PhysicalAddress.None;
            Type = type;
            _nics = new NICInfoCollection(nics);
            // A gateway is held with the mask of the adapter's first address (the subnet it serves).
            IPAddress mask = _nics.Count > 0 ? _nics[0].Mask : IPAddress.None;
            _gateways = new NICInfoCollection();
            foreach (IPAddress gateway in gateways)
                _gateways.Add(new NICInfo(gateway, mask));
        }

        public string Name { get; }

        public string Description { get; }

        public PhysicalAddress MacAddress { get; }

        public NetworkInterfaceType Type { get; }

        public ReadOnlyNICInfoCollection NICs => _nics.AsReadOnly();

        public ReadOnlyNICInfoCollection GatewayList => _gateways.AsReadOnly();

        /// <summary>The adapter has a (default) gateway other than 0.0.0.0.</summary>
        public bool IsGatewayPort => _gateways.Exists(g => !g.IP.Equals(IPAddress.Any));

        public override string ToString() => $"{Name} ({string.Join(", ", _nics)})";
    }
}
