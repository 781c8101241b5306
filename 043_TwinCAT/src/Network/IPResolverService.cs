/*
 * Caches and resolves network adapter lists, host names and address-to-NetId mappings for ADS
 * targets, and picks the local interface best suited to reach a remote target. Four dictionaries
 * hold that state, all guarded by one lock object: adapter collections per AmsNetId, host names
 * per AmsNetId, and IP addresses mapped to AmsNetIds and to host names. The Resolve methods look
 * in these tables first. On a miss they read adapters over ADS or query names and DNS through
 * AdsNICHelper, then register what they learn so later calls are served from memory. The public
 * TryGet methods read only the tables, and the static TryGetBestInterface overloads do the subnet
 * matching on collections passed to them. Startup registers the local adapters under
 * AmsNetId.Local, so routes from the local system can be matched without a remote read.
 */
namespace TwinCAT.Network
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using TwinCAT.Ads;
    using TwinCAT.Core;
    using TwinCAT.PlugInFramework;
    using TwinCAT.Services;
    using TwinCAT.Utilities;

    /// <summary>
    /// Provides utilities to determine the network interface card of a remote target by search for logical names,
    /// hostnames or IPAddresses in the local and remote interface tables.
    /// </summary>
    public class IPResolverService : SingletonPlugIn<IPResolverService>, IIPResolverService
    {
        /// <summary>
        /// <see cref="TwinCAT.PlugInFramework.IPlugIn"/> of this instance
        /// </summary>
        public const string ServiceName = "TwinCAT.System.IPAddressResolver";

        /// <summary>
        /// Instance Guid
        /// </summary>
        public static readonly Guid ServiceGuid = new Guid("{5638B87D-EEE8-4c55-9C56-B0337DF5E5B5}");

        /// <summary>
        /// Plugin issuer / factory version
        /// </summary>
        public static readonly Version ServiceVersion = new Version(1, 0, 0, 0);

        /// <summary>
        /// Default timeout
        /// </summary>
        public static TimeSpan DefaultTimeout = new TimeSpan(0, 1, 0);

        /// <summary>
        /// Lock for every table access. The constructor points it at _adaptersDict, so all four
        /// dictionaries share one monitor. C# locks are reentrant, which lets locked code such as
        /// Register(gateway, coll) or TryGetBestInterface(source, hostName, ...) call other locking
        /// members on the same thread.
        /// </summary>
        object _syncObject;

        /// <summary>
        /// Adapter lists per target. An entry is added once, and only Unregister removes it, so a
        /// later successful read of the same target does not replace the cached list.
        /// </summary>
        Dictionary<AmsNetId, ReadOnlyNetworkAdapterCollection> _adaptersDict = new Dictionary<AmsNetId, ReadOnlyNetworkAdapterCollection>();

        /// <summary>
        /// One host name per AmsNetId, and the first registered name is kept. Several NetIds may
        /// carry the same name, and TryGetNetId(string) returns whichever it meets first while
        /// enumerating.
        /// </summary>
        Dictionary<AmsNetId, string> _hostNameTable = new Dictionary<AmsNetId, string>();

        /// <summary>
        /// Maps each registered non-loopback NIC address to the NetId of the target that owns it.
        /// The first NetId to claim an address keeps it, even if another target later reports the
        /// same address.
        /// </summary>
        Dictionary<IPAddress, AmsNetId> _ipAddressTable = new Dictionary<IPAddress, AmsNetId>();

        /// <summary>
        /// Host names learned from reverse lookups through AdsNICHelper, keyed by address. The
        /// first name stored for an address is kept.
        /// </summary>
        Dictionary<IPAddress, string> _ipHostTable = new Dictionary<IPAddress, string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="IPResolverService"/> class.
        /// </summary>
        public IPResolverService() : base(ServiceName, ServiceGuid, ServiceVersion)
        {
            selfRegistering = true;
            // The adapter dictionary itself serves as the monitor. It is not reassigned anywhere
            // in this class, so every lock statement here locks the same object.
            _syncObject = _adaptersDict;
        }

        private CommunicationService? Communication
        {
            get
            {
                return SingletonPlugIn<CommunicationService>.Instance;
            }
        }

        private AdsSessions? Connections
        {
            get
            {
                // Yields null when no CommunicationService singleton is available, so any caller
                // has to handle a missing session list.
                if (Communication != null)
                {
                    return Communication.Sessions;
                }
                return null;
            }
        }

        /// <summary>
        /// Stores a target's adapter list and indexes its addresses. It returns false without
        /// touching any table when the gateway already has a list. The caller's list is copied into
        /// a new NetworkAdapterCollection before it is wrapped, so later changes to coll do not
        /// reach the cache.
        /// </summary>
        bool Register(AmsNetId gateway, IList<NetworkAdapter> coll)
        {
            if (gateway == null)
            {
                throw new ArgumentNullException(nameof(gateway));
            }

            if (coll == null)
            {
                throw new ArgumentNullException(nameof(coll));
            }

            lock (_syncObject)
            {
                if (!_adaptersDict.ContainsKey(gateway))
                {
                    ReadOnlyNetworkAdapterCollection instance = new ReadOnlyNetworkAdapterCollection(new NetworkAdapterCollection(coll));

                    _adaptersDict.Add(gateway, instance);

                    // Every non-loopback NIC address is mapped to this gateway. An address the
                    // inner Register refuses (IPAddress.Any or IPAddress.None) raises
                    // ArgumentException here. By then the adapter list is already stored, and only
                    // the addresses before it are indexed.
                    foreach (NetworkAdapter adapter in instance)
                    {
                        foreach (NICInfo nic in adapter.NICs)
                        {
                            if (!IPAddress.IsLoopback(nic.IP))
                            {
                                this.Register(gateway, nic.IP);
                            }
                        }
                    }

                    return true;
                }

                return false;
            }
        }

        bool Register(AmsNetId netId, IPAddress ip)
        {
            lock (_syncObject)
            {
                // Only these three exact values are refused. Other special addresses, and
                // addresses already owned by another NetId, pass this check, and the second case
                // gives false below.
                if (!ip.Equals(IPAddress.None) && !ip.Equals(IPAddress.Any) && !ip.Equals(IPAddress.Loopback))
                {
                    if (!_ipAddressTable.ContainsKey(ip))
                    {
                        _ipAddressTable.Add(ip, netId);
                        return true;
                    }
                    return false;
                }
                throw new ArgumentException(nameof(ip));
            }
        }

        bool Register(AmsNetId netId, string hostName)
        {
            IPAddress? ip = null;
            if (IPAddress.TryParse(hostName, out ip))
            {
                return this.Register(netId, ip);
            }

            lock (_syncObject)
            {
                if (!_hostNameTable.ContainsKey(netId))
                {
                    _hostNameTable.Add(netId, hostName);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Caches a reverse lookup result. If the address already has a name, that name is kept and
        /// false is returned; the lock is released before the final return.
        /// </summary>
        bool Register(IPAddress ip, string hostName)
        {
            lock (_syncObject)
            {
                if (!_ipHostTable.ContainsKey(ip))
                {
                    _ipHostTable.Add(ip, hostName);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resolves the network adapters of the specified target.
        /// </summary>
        /// <param name="gateway"></param>
        /// <returns></returns>
        public ResultValue<ReadOnlyNetworkAdapterCollection> ResolveAdapters(AmsNetId gateway)
        {
            // Cache first: a registered list is returned with no ADS traffic. On a miss the list
            // is read from the target and registered. A failed read is logged and not cached, so
            // the next call tries again. When two callers miss at once, both read; only the first
            // Register stores its list, but each caller returns its own read.
            ResultValue<ReadOnlyNetworkAdapterCollection> result;

            ReadOnlyNetworkAdapterCollection? adapters;
            if (TryGetAdapters(gateway, out adapters))
            {
                result = new ResultValue<ReadOnlyNetworkAdapterCollection>(adapters);
            }
            else
            {
                result = AdsNICHelper.ReadNetworkAdapters(gateway);
                if (result.Succeeded)
                {
                    this.Register(gateway, result.Value);
                }
                else
                {
                    // The failed ResultValue is returned unchanged, so callers can still inspect
                    // its ErrorCode.
                    UtilitiesModule.Trace.TraceWarning($"Could not resolve Nics of target '{gateway.ToString()} ({result.ErrorCode})'!");
                }
            }
            return result;
        }

        /// <summary>Resolves the network adapters of the specified target; false where they cannot be read.</summary>
        public bool ResolveAdapters(AmsNetId gateway, [NotNullWhen(true)] out ReadOnlyNetworkAdapterCollection? adapters)
        {
            // The out value depends only on Succeeded. The method returns true only when a
            // non-null collection comes out.
            var result = ResolveAdapters(gateway);
            adapters = result.Succeeded ? result.Value : null;
            return adapters != null;
        }

        /// <summary>
        /// Resolves the network adapters of the specified target asynchronously.
        /// </summary>
        /// <param name="gateway"></param>
        /// <param name="cancel"></param>
        /// <returns></returns>
        public async Task<ResultValue<ReadOnlyNetworkAdapterCollection>> ResolveAdaptersAsync(AmsNetId gateway, CancellationToken cancel)
        {
            // Same flow as the synchronous overload. After ConfigureAwait(false), registration may
            // run on a pool thread, and the lock in Register covers that. The token is passed only
            // to the ADS read, so a cache hit returns without checking it.
            ResultValue<ReadOnlyNetworkAdapterCollection> result;

            ReadOnlyNetworkAdapterCollection? adapters;
            if (TryGetAdapters(gateway, out adapters))
            {
                result = new ResultValue<ReadOnlyNetworkAdapterCollection>(adapters);
            }
            else
            {
                result = await AdsNICHelper.ReadNetworkAdaptersAsync(gateway, cancel).ConfigureAwait(false);
                if (result.Succeeded)
                {
                    this.Register(gateway, result.Value);
                }
                else
                {
                    UtilitiesModule.Trace.TraceWarning($"Could not resolve Nics of target '{gateway} ({result.ErrorCode})'!");
                }
            }
            return result;
        }

        /// <summary>
        /// Checks if an <see cref="AmsNetId"/> is already resolved.
        /// </summary>
        /// <param name="gateway"></param>
        /// <returns></returns>
        public bool IsResolved(AmsNetId gateway)
        {
            // True once adapters for the gateway are cached, whether they came from
            // OnStartupComplete or from a ResolveAdapters call.
            lock (_syncObject)
            {
                return _adaptersDict.ContainsKey(gateway);
            }
        }

        /// <summary>
        /// Removes the adapters registered for the specified target.
        /// </summary>
        /// <param name="gateway"></param>
        /// <returns></returns>
        public bool Unregister(AmsNetId gateway)
        {
            // Drops only the adapter list. Addresses in _ipAddressTable and the host name in
            // _hostNameTable stay mapped to this NetId, so TryGetNetId and TryGetHostName still
            // answer for it. A later ResolveAdapters reads and registers the list again.
            lock (_syncObject)
            {
                return _adaptersDict.Remove(gateway);
            }
        }

        /// <summary>
        /// Tries to get the registered adapters of the specified target.
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="nics"></param>
        /// <returns></returns>
        public bool TryGetAdapters(AmsNetId netId, [NotNullWhen(true)] out ReadOnlyNetworkAdapterCollection? nics)
        {
            lock (_syncObject)
            {
                return _adaptersDict.TryGetValue(netId, out nics);
            }
        }

        /// <summary>
        /// Tries to get the best source interface to reach the target IP address.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <param name="sourceNic"></param>
        /// <returns></returns>
        public bool TryGetBestInterface(AmsNetId source, IPAddress target, [NotNullWhen(true)] out NICInfo? sourceNic)
        {
            // Uses the cache only. TryGetBestAdapter is called with includeDefaultGateway true, so
            // when no NIC shares the target's subnet, the first gateway port is chosen. The result
            // is always that adapter's first NIC, which may differ from the NIC whose subnet
            // matched when an adapter has several.
            ReadOnlyNetworkAdapterCollection? sourceAdapters = null;

            lock (_syncObject)
            {
                if (_adaptersDict.TryGetValue(source, out sourceAdapters))
                {
                    NetworkAdapter? bestSource = null;
                    if (sourceAdapters.TryGetBestAdapter(target, true, out bestSource))
                    {
                        sourceNic = bestSource.NICs[0];
                        return true;
                    }
                }
                sourceNic = null;
                return false;
            }
        }

        /// <summary>
        /// Tries to get the best source interface and target IP address.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="targetIPs"></param>
        /// <param name="sourceNic"></param>
        /// <param name="bestTargetIp"></param>
        /// <returns></returns>
        public bool TryGetBestInterface(AmsNetId source, IPAddress[] targetIPs, [NotNullWhen(true)] out NICInfo? sourceNic, [NotNullWhen(true)] out IPAddress? bestTargetIp)
        {
            ReadOnlyNetworkAdapterCollection? sourceAdapters = null;

            lock (_syncObject)
            {
                // Uses the cache only. Each target address is tried in order, with subnet matching
                // alone, so a direct subnet match for any address beats the gateway fallback.
                // Example: with targets [A, B] where only B shares a subnet, B is returned. If
                // neither matches and a gateway port exists, the first gateway port's first NIC is
                // paired with A.
                if (_adaptersDict.TryGetValue(source, out sourceAdapters))
                {
                    NetworkAdapter? bestSource = null;
                    foreach (IPAddress ip in targetIPs)
                    {
                        if (sourceAdapters.TryGetBestAdapter(ip, false, out bestSource))
                        {
                            sourceNic = bestSource.NICs[0];
                            bestTargetIp = ip;
                            return true;
                        }
                    }

                    if (sourceAdapters.GatewayPorts.Count > 0)
                    {
                        bestSource = sourceAdapters.GatewayPorts[0];
                        sourceNic = bestSource.NICs[0];
                        bestTargetIp = targetIPs[0];
                        return true;
                    }
                }
            }

            sourceNic = null;
            bestTargetIp = null;

            return false;
        }

        /// <summary>
        /// Tries to get the best source and target interfaces for the host name.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="hostName"></param>
        /// <param name="sourceNic"></param>
        /// <param name="targetNic"></param>
        /// <returns></returns>
        public bool TryGetBestInterface(AmsNetId source, string hostName, [NotNullWhen(true)] out NICInfo? sourceNic, [NotNullWhen(true)] out NICInfo? targetNic)
        {
            // Both sides must already be cached: the source's adapters, a NetId registered for
            // hostName, and that NetId's adapters. The actual NIC pairing is done by the static
            // overload on the two collections.
            ReadOnlyNetworkAdapterCollection? localAdapters = null;

            lock (_syncObject)
            {
                if (_adaptersDict.TryGetValue(source, out localAdapters))
                {
                    AmsNetId? remoteNetId = null;
                    if (TryGetNetId(hostName, out remoteNetId))
                    {
                        ReadOnlyNetworkAdapterCollection? remoteAdapters = null;
                        if (_adaptersDict.TryGetValue(remoteNetId, out remoteAdapters))
                        {
                            return TryGetBestInterface(localAdapters, remoteAdapters, out sourceNic, out targetNic);
                        }
                    }
                }
            }

            sourceNic = null;
            targetNic = null;

            return false;
        }

        /// <summary>
        /// Tries to get the registered host name of the specified target.
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public bool TryGetHostName(AmsNetId netId, [NotNullWhen(true)] out string? hostName)
        {
            // Reads the cache only; ResolveHostName(AmsNetId) is what fills this table from the
            // target.
            lock (_syncObject)
            {
                return _hostNameTable.TryGetValue(netId, out hostName);
            }
        }

        /// <summary>
        /// For each address in order, a direct reverse-lookup entry is preferred, then the host
        /// name of the NetId that owns the address. The first address that yields a name ends the
        /// search. found is reassigned for each address, so an array with no hit returns false.
        /// </summary>
        bool TryGetHostName(IPAddress[] ipAddresses, [NotNullWhen(true)] out string? hostName)
        {
            bool found = false;
            hostName = null;

            // try get hostname for ips
            lock (_syncObject)
            {
                foreach (IPAddress tryAddress in ipAddresses)
                {
                    found = _ipHostTable.TryGetValue(tryAddress, out hostName);
                    if (!found)
                    {
                        AmsNetId? netId = null;

                        if (_ipAddressTable.TryGetValue(tryAddress, out netId))
                        {
                            // try get hostname for ams net id
                            found = _hostNameTable.TryGetValue(netId, out hostName);
                        }
                    }

                    if (found)
                    {
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Works in two passes. The first runs the cached lookups over all addresses. The second
        /// repeats the NetId lookup for each address and then asks AdsNICHelper. An external hit is
        /// cached in _ipHostTable, so a repeat call is answered by the first pass. The lock stays
        /// held while the external lookups run.
        /// </summary>
        bool ResolveHostName(IPAddress[] ips, [NotNullWhen(true)] out string? hostName)
        {
            bool found = false;
            hostName = null;

            // try get hostname for ips
            found = TryGetHostName(ips, out hostName);
            if (!found)
            {
                lock (_syncObject)
                {
                    foreach (IPAddress tryIp in ips)
                    {
                        AmsNetId? netId = null;

                        if (_ipAddressTable.TryGetValue(tryIp, out netId))
                        {
                            // try get hostname for ams net id
                            found = _hostNameTable.TryGetValue(netId, out hostName);
                        }

                        // The external lookup runs only when the NetId path gave nothing for this
                        // address. Addresses later in the array are not tried once a name is
                        // found.
                        if (!found && AdsNICHelper.TryGetHostName(tryIp, out hostName))
                        {
                            // host name found, store it..
                            Register(tryIp, hostName);
                            found = true;
                        }

                        if (found)
                        {
                            break;
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Resolves the host name of the route.
        /// </summary>
        /// <param name="route"></param>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public bool ResolveHostName(IRouteAddressed route, [NotNullWhen(true)] out string? hostName)
        {
            // Route addresses are tried first. Only when they give no name, and the route is
            // addressed by NetId, is its AmsNetId resolved, and that step can start an ADS read of
            // the target's adapters.
            bool found = false;

            hostName = null;

            if (!found)
            {
                if ((route.IPAddresses != null) && (route.IPAddresses.Length > 0))
                {
                    found = this.ResolveHostName(route.IPAddresses, out hostName);
                }
            }

            // try get hostname by ams net id
            if (!found)
            {
                if (route.Addressing == RouteAddressingType.NetId)
                {
                    found = this.ResolveHostName(route.NetId, out hostName);
                }
            }

            return found;
        }

        /// <summary>
        /// Resolves the host name of the specified target.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public bool ResolveHostName(AmsNetId source, [NotNullWhen(true)] out string? hostName)
        {
            // The cached name for the NetId is checked first. Otherwise the target's adapters are
            // resolved, which may mean an ADS read, and the addresses of each adapter that has an
            // IP are resolved in adapter order. The first name found is registered for the NetId,
            // so the cache answers next time.
            bool found = false;

            hostName = null;

            // get hostname from a previously saved one
            found = this.TryGetHostName(source, out hostName);

            // try get hostname from ADS communication
            if (!found)
            {
                ResultValue<ReadOnlyNetworkAdapterCollection> adaptersRes = this.ResolveAdapters(source);
                // An empty adapter list returns false without any name lookups.
                if (adaptersRes.Succeeded && adaptersRes.Value!.Count > 0)
                {
                    foreach (NetworkAdapter na in adaptersRes.Value.AdaptersWithIPAddress)
                    {
                        foreach (NICInfo nic in na.NICs)
                        {
                            // This resolves the adapter's whole address list once per NIC; the
                            // loops stop at the first hit.
                            found = this.ResolveHostName(na.NICs.IPAddresses, out hostName);
                            if (found)
                            {
                                // If the name found is itself an address literal, Register stores
                                // it in the address table, and the NetId stays without a cached
                                // name.
                                this.Register(source, hostName!);
                                break;
                            }
                        }

                        if (found)
                        {
                            break;
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Checks if the host name is already resolved.
        /// </summary>
        /// <returns></returns>
        public bool IsResolved(string hostName)
        {
            // True only when some cached host name matches, compared case-insensitively. No DNS or
            // ADS lookup is made.
            AmsNetId? netId;
            return this.TryGetNetId(hostName, out netId);
        }

        /// <summary>
        /// Resolves the network adapters of the host.
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="context"></param>
        /// <param name="adapters"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        public bool ResolveAdapters(string hostName, ReadOnlyNICInfoCollection? context, [NotNullWhen(true)] out ReadOnlyNetworkAdapterCollection? adapters)
        {
            // A null name throws ArgumentNullException and an empty name throws ArgumentException.
            // Whitespace-only names pass on to the lookups.
            if (hostName == null)
            {
                throw new ArgumentNullException(nameof(hostName));
            }

            if (hostName == string.Empty)
            {
                throw new ArgumentException("HostName not specified!", nameof(hostName));
            }

            if (context == null)
            {
                // With no context, the NICs of local adapters that have addresses are used.
                // NetworkAdapterCollection.Local reads those once and keeps them in a static
                // field.
                context = NetworkAdapterCollection.Local.AdaptersWithIPAddress.NICs;
            }

            AmsNetId? netId;
            bool found = false;

            adapters = null;

            // check for last adapters stored with hostname 'hostName'
            if (this.TryGetNetId(hostName, out netId))
            {
                found = this.TryGetAdapters(netId, out adapters);
            }

            // Any exception from the DNS path is swallowed and reported as false, with adapters
            // left null.
            if (!found)
            {
                // no stored session - query dns interface
                try
                {
                    // since the .NetId is not considered as the 'unique' ID of a remote server anymore, we don't return the nics of the local ads target 
                    // but we query all interfaces.. and get the .NetId and set of nics from there
                    ReadOnlyNICInfoCollection? serverNics = AdsNICHelper.GetNicsViaDns(hostName, context);
                    // The DNS answer leads to adapters only when one of its addresses is already
                    // in _ipAddressTable and that NetId's adapters are still cached. This method
                    // registers nothing, so it cannot resolve a host unknown to the cache.
                    if (serverNics != null && serverNics.Count > 0)
                    {
                        // get net id from any of the nics
                        foreach (NICInfo nic in serverNics)
                        {
                            // The first DNS address with a known owner decides the NetId; later
                            // addresses are not checked.
                            found = this.TryGetNetId(nic.IP, out netId);
                            if (found)
                            {
                                break;
                            }
                        }
                    }

                    if (found)
                    {
                        found = this.TryGetAdapters(netId!, out adapters);
                    }
                }
                catch
                {
                }
            }
            return found;
        }

        /// <summary>
        /// Tries to get the <see cref="AmsNetId"/> registered for the IP address.
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="netId"></param>
        /// <returns></returns>
        public bool TryGetNetId(IPAddress ip, [NotNullWhen(true)] out AmsNetId? netId)
        {
            // Exact address lookup with no subnet logic; only addresses registered from adapter
            // lists or host name literals are found.
            lock (_syncObject)
            {
                return _ipAddressTable.TryGetValue(ip, out netId);
            }
        }

        /// <summary>
        /// Tries to get the <see cref="AmsNetId"/> registered for the host name.
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="netId"></param>
        /// <returns></returns>
        public bool TryGetNetId(string hostName, [NotNullWhen(true)] out AmsNetId? netId)
        {
            // Linear scan using an ordinal, case-insensitive compare, so "PLC01" matches "plc01".
            // With duplicate names, the first one met in dictionary enumeration order wins.
            lock (_syncObject)
            {
                var comparer = StringComparer.OrdinalIgnoreCase;

                foreach (KeyValuePair<AmsNetId, string> kvp in _hostNameTable)
                {
                    if (comparer.Compare(kvp.Value, hostName) == 0)
                    {
                        netId = kvp.Key;
                        return true;
                    }
                }

                netId = null;
                return false;
            }
        }

        /// <summary>
        /// Resolves the best source interface to reach the target IP address.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="targetIp"></param>
        /// <param name="sourceNic"></param>
        /// <returns></returns>
        public bool ResolveBestInterface(AmsNetId source, IPAddress targetIp, [NotNullWhen(true)] out NICInfo? sourceNic)
        {
            // The cached attempt runs first, and it may already settle on a gateway port. On a
            // miss, ResolveAdapters reads the source over ADS; if the source was already cached,
            // it returns that same list. The retry uses the static overload, which also checks
            // each gateway port's gateway address against the target's subnet.
            if (!this.TryGetBestInterface(source, targetIp, out sourceNic))
            {
                ResultValue<ReadOnlyNetworkAdapterCollection> adaptersRes = this.ResolveAdapters(source);
                if (adaptersRes.Succeeded)
                {
                    // A one-element array reuses the multi-target overload. The chosen target can
                    // only be this input address, so it is discarded.
                    IPAddress[] ips = new IPAddress[] { targetIp };

                    IPAddress? _;
                    return TryGetBestInterface(adaptersRes.Value!, ips, out sourceNic, out _);
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resolves the best source interface and target IP address of the route.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="route"></param>
        /// <param name="sourceNic"></param>
        /// <param name="targetIp"></param>
        /// <returns></returns>
        public bool ResolveBestInterface(AmsNetId source, IRouteAddressed route, [NotNullWhen(true)] out NICInfo? sourceNic, [NotNullWhen(true)] out IPAddress? targetIp)
        {
            // Works in three stages and stops at the first success: cached data only, then the
            // route's IP list with the source's adapters resolved, then the host name with DNS
            // lookups. Example: a route with no IP list and host name "plc1" skips stage two. If
            // the cache cannot pair it, it reaches stage three, and the target NIC's IP found
            // there becomes targetIp.
            bool result = false;

            sourceNic = null;
            targetIp = null;

            result = this.TryGetBestInterface(source, route, out sourceNic, out targetIp);

            if (!result)
            {
                if ((route.IPAddresses != null) && (route.IPAddresses.Length > 0))
                {
                    result = this.ResolveBestInterface(source, route.IPAddresses, out sourceNic, out targetIp);
                }
            }

            if (!result)
            {
                if (!string.IsNullOrEmpty(route.HostName))
                {
                    NICInfo? targetNic = null;

                    result = this.ResolveBestInterface(source, route.HostName, out sourceNic, out targetNic);
                    if (result)
                    {
                        targetIp = targetNic!.IP;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A route with addresses tries only the IP overload. Otherwise, when the route is
        /// NetId-addressed, its HostName is matched against registered names rather than its NetId
        /// being looked up. A route with neither returns false.
        /// </summary>
        bool TryGetBestInterface(AmsNetId source, IRouteAddressed route, [NotNullWhen(true)] out NICInfo? sourceNic, [NotNullWhen(true)] out IPAddress? targetIp)
        {
            bool result = false;

            sourceNic = null;
            targetIp = null;

            if ((route.IPAddresses != null) && (route.IPAddresses.Length > 0))
            {
                result = this.TryGetBestInterface(source, route.IPAddresses, out sourceNic, out targetIp);
            }
            else if (route.Addressing == RouteAddressingType.NetId)
            {
                NICInfo? targetNic = null;

                result = this.TryGetBestInterface(source, route.HostName, out sourceNic, out targetNic);
                if (result)
                {
                    targetIp = targetNic!.IP;
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves the best source interface and target IP address.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="targetIPs"></param>
        /// <param name="sourceNic"></param>
        /// <param name="targetIp"></param>
        /// <returns></returns>
        public bool ResolveBestInterface(AmsNetId source, IPAddress[] targetIPs, [NotNullWhen(true)] out NICInfo? sourceNic, [NotNullWhen(true)] out IPAddress? targetIp)
        {
            // Null arguments are rejected before any network access.
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (targetIPs == null)
            {
                throw new ArgumentNullException(nameof(targetIPs));
            }

            // Unlike the cached overloads, this always goes through ResolveAdapters, so the
            // source's adapters are read over ADS when they are not cached.
            ResultValue<ReadOnlyNetworkAdapterCollection> adaptersRes = this.ResolveAdapters(source);
            if (adaptersRes.Succeeded)
            {
                return TryGetBestInterface(adaptersRes.Value!, targetIPs, out sourceNic, out targetIp);
            }
            else
            {
                sourceNic = null;
                targetIp = null;
                return false;
            }
        }

        /// <summary>
        /// Resolves the best source and target interfaces for the host name.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="hostName"></param>
        /// <param name="sourceNic"></param>
        /// <param name="targetNic"></param>
        /// <returns></returns>
        public bool ResolveBestInterface(AmsNetId source, string hostName, [NotNullWhen(true)] out NICInfo? sourceNic, [NotNullWhen(true)] out NICInfo? targetNic)
        {
            // Resolves the local side first. Remote adapters come from the cache or from the
            // DNS-to-NetId mapping. Failing that, the raw DNS NICs are paired directly, which
            // needs no NetId for the host. The method returns false when the source cannot be read
            // or when no pair shares a subnet.
            bool found = false;

            // HostName hardly can be resolved by DNS by the service, but by the client
            ResultValue<ReadOnlyNetworkAdapterCollection> localAdapters = this.ResolveAdapters(source);
            if (localAdapters.Succeeded)
            {
                ReadOnlyNetworkAdapterCollection? remoteAdapters;
                // The source adapters' NICs act as the DNS context in place of the local machine's
                // NICs.
                if (this.ResolveAdapters(hostName, localAdapters.Value!.AdaptersWithIPAddress.NICs, out remoteAdapters))
                {
                    return TryGetBestInterface(localAdapters.Value, remoteAdapters, out sourceNic, out targetNic);
                }
                else
                {
                    // dns query via ams a.s.o..
                    ReadOnlyNICInfoCollection? remoteNics = AdsNICHelper.GetNicsViaDns(hostName, localAdapters.Value!.AdaptersWithIPAddress.NICs);
                    if (remoteNics != null && remoteNics.Count > 0)
                    {
                        return TryGetBestInterface(localAdapters.Value, remoteNics, out sourceNic, out targetNic);
                    }
                }
            }

            sourceNic = null;
            targetNic = null;

            return found;
        }

        /// <summary>
        /// Order of preference: first, any NIC of an adapter with addresses that shares a subnet
        /// with any target (loop order is adapter, then NIC, then address). Next, a gateway port
        /// whose first gateway address shares a subnet with a target. Last, the first gateway
        /// port's first NIC paired with ips[0]. Example: adapters [eth0 with no match, eth1 a
        /// gateway port] and ips [A, B], where eth1's gateway shares B's subnet, yield eth1's first
        /// NIC and B.
        /// </summary>
        static bool TryGetBestInterface(INetworkAdapterCollection adapters, IPAddress[] ips, [NotNullWhen(true)] out NICInfo? bestSource, [NotNullWhen(true)] out IPAddress? bestTarget)
        {
            foreach (NetworkAdapter info in adapters.AdaptersWithIPAddress)
            {
                if (TryGetBestInterface(info.NICs, ips, out bestSource, out bestTarget))
                {
                    return true;
                }
            }

            if (adapters.GatewayPorts.Count > 0)
            {
                foreach (NetworkAdapter info in adapters.GatewayPorts)
                {
                    foreach (IPAddress ip in ips)
                    {
                        // Only the first gateway entry of each port is tested.
                        if (info.GatewayList[0].SameSubNet(ip))
                        {
                            bestSource = info.NICs[0];
                            bestTarget = ip;
                            return true;
                        }
                    }
                }

                // With gateway ports present, this fallback means the method returns true even
                // when no subnet relation exists at all.
                bestSource = adapters.GatewayPorts[0].NICs[0];
                bestTarget = ips[0];

                return true;
            }

            bestSource = null;
            bestTarget = null;

            return false;
        }

        /// <summary>
        /// Flattens the target's NICs once and matches them against each source adapter in turn, so
        /// the order of source adapters decides ties. Gateway ports are not considered in this
        /// overload.
        /// </summary>
        static bool TryGetBestInterface(INetworkAdapterCollection adapters, INetworkAdapterCollection targets, [NotNullWhen(true)] out NICInfo? bestSource, [NotNullWhen(true)] out NICInfo? bestTarget)
        {
            var targetNics = targets.AdaptersWithIPAddress.NICs;

            foreach (NetworkAdapter info in adapters.AdaptersWithIPAddress)
            {
                if (TryGetBestInterface(info.NICs, targetNics, out bestSource, out bestTarget))
                {
                    return true;
                }
            }

            bestSource = null;
            bestTarget = null;

            return false;
        }

        /// <summary>
        /// Same as the collection-to-collection overload, but the targets are loose NICs, such as
        /// those returned by a DNS query.
        /// </summary>
        static bool TryGetBestInterface(INetworkAdapterCollection adapters, ReadOnlyNICInfoCollection targetAddresses, [NotNullWhen(true)] out NICInfo? bestSource, [NotNullWhen(true)] out NICInfo? bestTarget)
        {
            foreach (NetworkAdapter info in adapters.AdaptersWithIPAddress)
            {
                if (TryGetBestInterface(info.NICs, targetAddresses, out bestSource, out bestTarget))
                {
                    return true;
                }
            }

            bestSource = null;
            bestTarget = null;

            return false;
        }

        /// <summary>
        /// Source NICs form the outer loop, so the first source NIC with any subnet partner wins.
        /// It is paired with the first matching target NIC.
        /// </summary>
        static bool TryGetBestInterface(IEnumerable<NICInfo> sourceNics, IEnumerable<NICInfo> targetNics, [NotNullWhen(true)] out NICInfo? bestSource, [NotNullWhen(true)] out NICInfo? bestTarget)
        {
            foreach (NICInfo localNic in sourceNics)
            {
                foreach (NICInfo remoteNic in targetNics)
                {
                    if (localNic.SameSubNet(remoteNic))
                    {
                        bestSource = localNic;
                        bestTarget = remoteNic;
                        return true;
                    }
                }
            }

            bestSource = null;
            bestTarget = null;
            return false;
        }

        /// <summary>
        /// Null arguments throw ArgumentException. Empty inputs return false. Loop order is NIC
        /// outer and address inner, so the NIC order decides before the address order.
        /// </summary>
        static bool TryGetBestInterface(IEnumerable<NICInfo> source, IPAddress[] ips, [NotNullWhen(true)] out NICInfo? bestSource, [NotNullWhen(true)] out IPAddress? bestTarget)
        {
            if (source == null)
            {
                throw new ArgumentException(nameof(source));
            }

            if (ips == null)
            {
                throw new ArgumentException(nameof(ips));
            }

            foreach (NICInfo nic in source)
            {
                foreach (IPAddress ip in ips)
                {
                    if (nic.SameSubNet(ip))
                    {
                        bestSource = nic;
                        bestTarget = ip;
                        return true;
                    }
                }
            }

            bestSource = null;
            bestTarget = null;

            return false;
        }

        /// <inheritdoc/>
        public override void OnStartupComplete(IProgressProvider progress)
        {
            // register our adapter list
            this.Register(AmsNetId.Local, NetworkAdapterCollection.Local);

            // The local adapters are registered before the base completion runs, so they are
            // cached by the time startup finishes. A repeated call leaves the existing entry
            // unchanged.
            base.OnStartupComplete(progress);
        }
    }
}
