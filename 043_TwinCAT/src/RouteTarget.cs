namespace TwinCAT
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Net;
    using TwinCAT.Ads;
    using TwinCAT.Network;

    /// <summary>
    /// A route target: a system reached by its AmsNetId, named by the route, seen from the
    /// <see cref="Context"/> system. Base of the configured, registered and gateway routes.
    /// </summary>
    public class RouteTarget : IRouteInfo, IRouteAddressed, IFormattable
    {
        protected string name = string.Empty;
        protected AmsNetId netId;
        protected AmsNetId context;
        protected string address = string.Empty;
        protected RouteAddressingType addressing = RouteAddressingType.Unknown;
        protected string hostName = string.Empty;
        protected NICInfoCollection nics = new NICInfoCollection();

        public RouteTarget(string name, AmsNetId netId, AmsNetId context)
        {
            this.name = name ?? throw new ArgumentNullException(nameof(name));
            this.netId = netId ?? throw new ArgumentNullException(nameof(netId));
            this.context = context ?? AmsNetId.Local;
        }

        /// <summary>A target reached by <paramref name="address"/> (IP address or host name).</summary>
        public RouteTarget(string name, AmsNetId netId, string address, AmsNetId context)
            : this(name, netId, context)
        {
            setAddress(address);
        }

        /// <summary>A target reached at the IP address of <paramref name="nic"/> (none where it is null).</summary>
        public RouteTarget(string name, AmsNetId netId, NICInfo nic, AmsNetId context)
            : this(name, netId, nic == null ? null : new[] { nic }, context)
        {
        }

        /// <summary>A target reached at the IP addresses of <paramref name="nics"/>.</summary>
        public RouteTarget(string name, AmsNetId netId, IList<NICInfo> nics, AmsNetId context)
            : this(name, netId, context)
        {
            if (nics != null) this.nics.AddRange(nics);
            if (this.nics.Count > 0) this.addressing = RouteAddressingType.IPAddress;
            this.address = createAddress();
        }

        protected RouteTarget(RouteTarget copy)
        {
            if (copy == null) throw new ArgumentNullException(nameof(copy));
            this.name = copy.name;
            this.netId = copy.netId;
            this.context = copy.context;
            this.address = copy.address;
            this.addressing = copy.addressing;
            this.hostName = copy.hostName;
            this.nics = new NICInfoCollection(copy.nics);
        }

        /// <summary>Empty target of the given context, filled afterwards (e.g. from XML).</summary>
        protected RouteTarget(AmsNetId context)
        {
            this.context = context ?? AmsNetId.Local;
        }

        /// <summary>The route the local system has to itself.</summary>
        public static RouteTarget Local => RegisteredRoute.Local;

        /// <summary>The loopback route of the local system (NetId 127.0.0.1.1.1).</summary>
        public static RouteTarget Loopback => new RouteTarget("Loopback", AmsNetId.LocalHost, new NICInfo(IPAddress.Loopback, IPAddress.Broadcast), AmsNetId.Local);

        public string Name => name;

        public AmsNetId NetId => netId;

        public AmsNetId Context => context;

        /// <summary>The target is the context system itself.</summary>
        public bool IsLocal => netId != null && (netId.IsLocal || netId.Equals(context));

        public bool IsLoopback => netId != null && netId.IsLoopback;

        public virtual bool IsSubRoute => false;

        /// <summary>The address as the route is entered: IP address, host name or NetId text.</summary>
        public string Address => address;

        public RouteAddressingType Addressing => addressing;

        public IPAddress[] IPAddresses => nics.IPAddresses;

        public string HostName => hostName;

        public string HostNameInternal
        {
            get => hostName;
            set => hostName = value ?? string.Empty;
        }

        public string IPOrHostName => nics.Count > 0 ? nics[0].IP.ToString() : hostName;

        public bool IsIPSpecified => nics.Count > 0;

        public bool IsHostNameSpecified => !string.IsNullOrEmpty(hostName);

        public ReadOnlyNICInfoCollection NetworkInterfaces => nics.AsReadOnly();

        /// <summary>NetId and a way to reach the target (IP or host name) are known.</summary>
        public bool IsComplete => netId != null && !netId.IsEmpty && (IsIPSpecified || IsHostNameSpecified || !string.IsNullOrEmpty(address));

        /// <summary>The route was registered with an address (IP address or host name).</summary>
        public bool IsAddressRegistered => !string.IsNullOrEmpty(address);

        /// <summary>Takes over how <paramref name="other"/> reaches the target: its address, host name and network interfaces.</summary>
        public virtual void Align(RouteTarget other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            this.address = other.address;
            this.addressing = other.addressing;
            this.hostName = other.hostName;
            this.nics = new NICInfoCollection(other.nics);
        }

        /// <summary>Sets the network interfaces the target is reached at (e.g. its host name resolved); the addressing stays.</summary>
        public void SetIPAddress(IList<NICInfo> nics)
        {
            this.nics = new NICInfoCollection();
            if (nics != null) this.nics.AddRange(nics);
        }

        /// <summary>One of the target's network interfaces lies in a subnet of one of <paramref name="other"/>'s.</summary>
        public bool IsInSameSubnet(RouteTarget other)
            => other != null && nics.Exists(nic => other.nics.Exists(o => o.SameSubNet(nic.IP)));

        /// <summary>The target has a network interface in one of the <paramref name="networks"/> (network addresses).</summary>
        public bool SupportsNetworks(IList<IPAddress> networks)
            => networks != null && nics.Exists(nic => networks.Contains(nic.NetworkIP));

        protected string createAddress()
        {
            switch (addressing)
            {
                case RouteAddressingType.HostName:
                    return hostName;
                case RouteAddressingType.NetId:
                    return netId?.ToString() ?? string.Empty;
                default:
                    return nics.Count > 0 ? nics[0].IP.ToString() : hostName;
            }
        }

        /// <summary>
        /// Sets the address; an IP address text adds a NIC and selects IP addressing, anything else
        /// is taken as host name.
        /// </summary>
        protected void setAddress(string value)
        {
            address = value ?? string.Empty;
            if (IPAddress.TryParse(address, out var ip))
            {
                if (nics.TrueForAll(n => !n.IP.Equals(ip)))
                    nics.Add(new NICInfo(ip, IPAddress.None));
                if (addressing == RouteAddressingType.Unknown) addressing = RouteAddressingType.IPAddress;
            }
            else if (address.Length > 0)
            {
                hostName = address;
                if (addressing == RouteAddressingType.Unknown) addressing = RouteAddressingType.HostName;
            }
        }

        /// <summary>
        /// Same NetId; <paramref name="full"/> also compares the names (ignoring case).
        /// </summary>
        public virtual bool Equals(bool full, RouteTarget? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (!Equals(netId, other.netId)) return false;
            return !full || StringComparer.OrdinalIgnoreCase.Equals(name, other.name);
        }

        public override bool Equals(object? obj) => obj is RouteTarget other && Equals(true, other);

        public virtual int GetHashCode(bool full) => netId?.GetHashCode() ?? 0;

        public override int GetHashCode() => GetHashCode(true);

        public override string ToString() => ToString("g", null);

        /// <summary>
        /// "n": name, "i": NetId, "g" (or none): name with NetId.
        /// </summary>
        public virtual string ToString(string? format, IFormatProvider? formatProvider)
        {
            switch (format)
            {
                case "n": return name;
                case "i": return netId?.ToString() ?? string.Empty;
                default: return string.Format(formatProvider ?? CultureInfo.CurrentCulture, "{0} ({1})", name, netId);
            }
        }
    }
}
