/*
 * Tracks which configured routes are currently reachable by giving each one a two-minute lease
 * that is renewed whenever it is reported alive. Every route is stored twice under the same lock:
 * in a NetId-keyed table that holds its lease record, and in a route collection that serves
 * lookups by NetId, name or IP. Callers push status through SetAlive, which compares the old and
 * new lease state to find routes that came back or were lost, then logs them and raises
 * LivingStatusChanged. Queries such as IsActive, ActiveTargets and GetTargets only read the
 * leases, so a route silently becomes dead once its lease runs out without a new report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Network;
using System.Linq;
using System.Globalization;

namespace TwinCAT.SystemService
{
    public class RouteTargetHeartbeat
    {
        /// <summary>
        /// Per-route lease record; it holds no timer, so liveness is computed on each read from the
        /// last access time.
        /// </summary>
        private class AliveInfo
        {
            /// <summary>
            /// Shared by all routes: a route counts as alive for two minutes after its last
            /// SetAlive, e.g. marked at time T it reads as alive until T + 2 minutes and dead
            /// afterwards.
            /// </summary>
            private static TimeSpan _leaseTime = new TimeSpan(0, 2, 0);
            private ConfiguredRoute _target;
            /// <summary>
            /// MinValue means never seen; MinValue plus the lease is long past, so a new record
            /// reads as dead until SetAlive is called.
            /// </summary>
            private DateTime _lastAccess = DateTime.MinValue;
            public AliveInfo(ConfiguredRoute target)
            {
                _target = target;
            }
            public bool Alive
            {
                get
                {
                    DateTime dateTime = _lastAccess + _leaseTime;
                    return DateTime.Now < dateTime;
                }
            }
            public void SetAlive()
            {
                _lastAccess = DateTime.Now;
            }
            /// <summary>
            /// Passing false resets the access time to MinValue, which expires the lease at once
            /// instead of waiting out the two minutes.
            /// </summary>
            public void SetAlive(bool @set)
            {
                if (@set)
                    _lastAccess = DateTime.Now;
                else
                    _lastAccess = DateTime.MinValue;
            }
            public DateTime LastAccess
            {
                get { return _lastAccess; }
            }
            public ConfiguredRoute Target
            {
                get { return _target; }
            }
        }

        /// <summary>
        /// Keyed with the NetId comparer, so two route objects with the same NetId count as one key
        /// and a second Add with that NetId throws.
        /// </summary>
        private Dictionary<ConfiguredRoute, AliveInfo> pingInfoTable;
        /// <summary>
        /// Secondary index over the same routes that supports lookup by NetId, name and IP;
        /// AddRouteInternal and RemoveRouteInternal keep it in step with pingInfoTable.
        /// </summary>
        private ConfiguredRouteCollection _list;
        private const int ERROR_COUNT_PING_LIMIT = 3;

        public RouteTargetHeartbeat()
        {
            this.pingInfoTable = new Dictionary<ConfiguredRoute, AliveInfo>(128, RouteTargetEqualityComparer<ConfiguredRoute>.NetId);
            this._list = new ConfiguredRouteCollection(RouteTargetEqualityComparer<ConfiguredRoute>.NetId);
            IEqualityComparer<ConfiguredRoute> comparer = this.pingInfoTable.Comparer;
        }

        /// <summary>
        /// Only routes with an IP address are taken; others are skipped without error, and every
        /// accepted route starts with the same alive state.
        /// </summary>
        public RouteTargetHeartbeat(ConfiguredRouteCollection targets, bool alive)
        {
            this.pingInfoTable = new Dictionary<ConfiguredRoute, AliveInfo>(128, RouteTargetEqualityComparer<ConfiguredRoute>.NetId);
            this._list = new ConfiguredRouteCollection(RouteTargetEqualityComparer<ConfiguredRoute>.NetId);
            if (targets != null)
            {
                foreach (ConfiguredRoute route in targets)
                {
                    if (route.IsIPSpecified)
                    {
                        AliveInfo info;
                        string hostName;
                        // A missing host name is filled in from the resolver service by NetId
                        // before the route is stored.
                        if (!route.IsHostNameSpecified && PlugInFramework.SingletonPlugIn<IPResolverService>.GetInstanceOrThrow().ResolveHostName(route.NetId, out hostName))
                        {
                            route.HostNameInternal = hostName;
                        }
                        if (!this.pingInfoTable.ContainsKey(route))
                        {
                            info = new AliveInfo(route);
                            // Routes are keyed by NetId, so a second route with an already-seen
                            // NetId is not added again; the earlier entry is kept and its alive
                            // state is set again instead.
                            this.AddRouteInternal(route, info);
                        }
                        else
                            info = this.pingInfoTable[route];

                        info.SetAlive(alive);                        
                    }
                }
            }            
        }
        /// <summary>
        /// This method enumerates while holding the lock, and each route's alive state is
        /// evaluated at the moment it is visited.
        /// </summary>
        public void GetTargets(out ConfiguredRouteCollection living, out ConfiguredRouteCollection dead)
        {
            living = new ConfiguredRouteCollection();
            dead = new ConfiguredRouteCollection();
            lock (this)
            {
                foreach (KeyValuePair<ConfiguredRoute, AliveInfo> entry in this.pingInfoTable)
                {
                    if (entry.Value.Alive)
                        living.Add(entry.Key);
                    else
                        dead.Add(entry.Key);
                }
            }
        }

        /// <summary>
        /// Central insert path: it validates the route, logs a warning for each network interface
        /// whose IP is already registered, and then adds the route anyway to both indexes.
        /// </summary>
        private void AddRouteInternal(ConfiguredRoute target, AliveInfo info)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }
            if (target.NetId == null)
            {
                throw new ArgumentException("Target has no NetID", "target");
            }
            lock (this)
            {
                if (target.NetworkInterfaces != null)
                {
                    foreach (NICInfo nicIndex in target.NetworkInterfaces)
                    {
                        ConfiguredRouteCollection ipRefs = null;
                        // An IP clash does not block the add; only the first route already listed
                        // under that IP is named in the trace warning.
                        if (_list.TryGetValue(nicIndex.IP, out ipRefs))
                        {
                            ConfiguredRoute oldRoute = ipRefs[0];
                            string s = string.Format(CultureInfo.CurrentCulture,"Conflicting route targets:\n{0}\n{1}", oldRoute, target);
                            SystemServiceModule.Trace.TraceEvent(TraceEventType.Warning, 100, s, Array.Empty<object>());
                        }
                    }
                }
                this.pingInfoTable.Add(target, info);
                this._list.Add(target);
            }
        }

        /// <summary>
        /// The result reflects only the route-collection removal; the lease table entry is removed
        /// whether or not that succeeded.
        /// </summary>
        private bool RemoveRouteInternal(ConfiguredRoute target)
        {
            bool result = false;
            lock (this)
            {
                result = this._list.Remove(target);
                this.pingInfoTable.Remove(target);                
            }
            return result;
        }

        /// <summary>
        /// Returns a clone of the list of all RouteTargets checked
        /// </summary>
        public ConfiguredRouteCollection Targets
        {
            get
            {
                lock (this)
                {
                    ConfiguredRouteCollection result = new ConfiguredRouteCollection();
                    foreach (ConfiguredRoute target in pingInfoTable.Keys)
                    {
                        result.Add(target);
                    }
                    return result;
                }
            }
        }
        /// <summary>
        /// Updates the target or routes with the latest data (if available).
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public bool Refresh2(ConfiguredRoute target)
        {
            bool result = false;
            lock (this)
            {
                ConfiguredRouteCollection nodes = null;
                // The stored route must match both the NetId and the name of the given target;
                // with no match nothing changes.
                if (this._list.TryGet(target.NetId, out nodes) && nodes.TryGet(target.Name, out ConfiguredRouteCollection names))
                {
                    ConfiguredRoute old = names[0];
                    // Removal has to come first, because the new route has the same NetId and
                    // would collide with the old key in pingInfoTable.
                    this.RemoveRouteInternal(old);
                    // The stored route object is updated from the target, but the new target
                    // object is what gets registered and keyed from here on.
                    old.Align(target);
                    AliveInfo info = new AliveInfo(target);
                    this.AddRouteInternal(target, info);
                    // The replaced route starts a fresh lease, so it reads as alive for the next
                    // two minutes regardless of its earlier state.
                    info.SetAlive();
                }
            }
            return result;
        }



        /// <summary>
        /// Unlike Refresh2 this updates the stored route in place, leaving both indexes and its
        /// lease untouched.
        /// </summary>
        public bool Align(ConfiguredRoute target)
        {
            bool result = false;
            lock (this)
            {
                ConfiguredRouteCollection nodes = null;
                if (this._list.TryGet(target.NetId, out nodes) && nodes.TryGet(target.Name, out ConfiguredRouteCollection names))
                {
                    ConfiguredRoute old = names[0];
                    old.Align(target);
                }
            }            
            return result;
        }
        public void Add(ConfiguredRoute target, bool isAlive)
        {
            lock (this)
            {

                // Checked up front so a duplicate NetId gives this message rather than the
                // dictionary's own duplicate-key exception from AddRouteInternal.
                if (this.pingInfoTable.ContainsKey(target))
                {
                    throw new ArgumentException("RouteTarget already registered!");
                }
                AliveInfo info = new AliveInfo(target);
                this.AddRouteInternal(target, info);
                info.SetAlive(isAlive);                
            }
        }
        /// <summary>
        /// Routes are added one by one, so a duplicate part way through throws after the earlier
        /// routes are already registered.
        /// </summary>
        public void AddRange(ConfiguredRouteCollection coll, bool isAlive)
        {
            foreach (ConfiguredRoute route in coll)
            {
                this.Add(route, isAlive);
            }
        }
        /// <summary>
        /// Sets the status of all targets
        /// </summary>
        /// <param name="living">if true all targets are set to alive, else to dead</param>
        internal void SetAlive(bool living)
        {
            ConfiguredRouteCollection alive = new ConfiguredRouteCollection();
            ConfiguredRouteCollection died = new ConfiguredRouteCollection();
            lock (this)
            {
                foreach (KeyValuePair<ConfiguredRoute, AliveInfo> entry in this.pingInfoTable)
                {
                    this.SetAliveInternal(entry.Key, entry.Value, living, alive, died);
                }
            }
            // Raised after the lock is released, so subscribers run without the heartbeat lock
            // held.
            this.OnLivingStatusChanged(alive, died);
        }
        /// <summary>
        /// An unregistered route changes nothing; both lists stay empty and OnLivingStatusChanged
        /// then raises no event.
        /// </summary>
        internal void SetAlive(ConfiguredRoute target, bool living)
        {
            ConfiguredRouteCollection alive = new ConfiguredRouteCollection();
            ConfiguredRouteCollection died = new ConfiguredRouteCollection();
            AliveInfo info = null;
            lock (this)
            {
                if (this.pingInfoTable.TryGetValue(target, out info))
                {
                    this.SetAliveInternal(target, info, living, alive, died);
                }
            }
            this.OnLivingStatusChanged(alive, died);
        }
        /// <summary>
        /// The caller supplies the collecting lists and must raise OnLivingStatusChanged itself;
        /// the dictionary indexer throws KeyNotFoundException for an unregistered route.
        /// </summary>
        internal void SetAliveInternal(ConfiguredRoute target, bool living, ConfiguredRouteCollection alive, ConfiguredRouteCollection died)
        {
            lock (this)
            {
                AliveInfo info = this.pingInfoTable[target];
                this.SetAliveInternal(target, info, living, alive, died);                
            }            
        }

        /// <summary>
        /// Transitions are judged against the lease before it is overwritten: a route whose lease
        /// expired and is now reported living goes to alive, one still leased and now reported dead
        /// goes to died, and renewing an already alive route only extends its lease without being
        /// reported.
        /// </summary>
        private void SetAliveInternal(ConfiguredRoute target, AliveInfo ping, bool living, ConfiguredRouteCollection alive, ConfiguredRouteCollection died)
        {
            // Monitor locks are re-entrant, so the nested lock on the same instance taken by the
            // callers does not deadlock.
            lock (this)
            {
                if (living && !ping.Alive)
                {
                    alive.Add(target);
                }
                else if (!living && ping.Alive)
                {
                    died.Add(target);
                }
                ping.SetAlive(living);
            }
        }

        /// <summary>
        /// Only ConfiguredRoute instances can be removed; any other IRouteAddressed implementation
        /// is ignored without error.
        /// </summary>
        public void RemoveTarget(IRouteAddressed target)
        {
            lock (this)
            {
                ConfiguredRoute configuredRoute = target as ConfiguredRoute;
                if (configuredRoute != null)
                {
                    this.RemoveRouteInternal(configuredRoute);
                }
            }
        }
        public bool Contains(ConfiguredRoute target)
        {
            lock (this)
            {
                return pingInfoTable.ContainsKey(target);
            }
        }

        public bool TryGetRouteTargets(AmsNetId netId, [NotNullWhen(true)] out ConfiguredRouteCollection routes)
        {
            lock (this)
            {
                return this._list.TryGet(netId, out routes);
            }
        }
        public bool TryGetFirstRouteTarget(AmsNetId netId, [NotNullWhen(true)] out ConfiguredRoute target)
        {
            lock (this)
            {
                return this._list.TryGetFirst(netId, out target);
            }
        }

        public bool TryGetFirstRouteTarget(string routeName, [NotNullWhen(true)] out ConfiguredRoute target)
        {
            lock (this)
            {
                return this._list.TryGetFirst(routeName, out target);
            }
        }

        public bool TryGetRouteTargets(string routeName, [NotNullWhen(true)] out ConfiguredRouteCollection routes)
        {
            lock (this)
            {
                return this._list.TryGet(routeName, out routes);
            }
        }

        public bool TryMatch(string addressOrRouteName, [NotNullWhen(true)] out ICollection<ConfiguredRoute> matches)
        {
            lock (this)
            {
                return this._list.TryMatch(addressOrRouteName, out matches);
            }
        }

        public bool Contains(AmsNetId netId)
        {
            lock (this)
            {
                return this._list.Contains(netId);
            }
        }

        public bool TryGetRouteTargets(System.Net.IPAddress ip, [NotNullWhen(true)] out ConfiguredRouteCollection routeTargets)
        {
            lock (this)
            {
                return this._list.TryGetValue(ip, out routeTargets);
            }
        }

        public bool Contains(System.Net.IPAddress ip)
        {
            lock (this)
            {
                return this._list.Contains(ip);
            }
        }

        public ICollection<ConfiguredRoute> this[AmsNetId netId]
        {
            get
            {
                lock (this)
                {
                    return this._list[netId];
                }                
            }
        }

        /// <summary>
        /// Never returns null: an unknown NetId yields a new empty collection.
        /// </summary>
        public ConfiguredRouteCollection LookupRouteTargets(AmsNetId netId)
        {
            ConfiguredRouteCollection results = null;
            TryGetRouteTargets(netId, out results);
            if (results != null)
            {
                return results;
            }
            else
            {
                return new ConfiguredRouteCollection();
            }
        }

        public ConfiguredRoute this[System.Net.IPAddress ip]
        {
            get
            {
                lock (this)
                {
                    // First() throws InvalidOperationException if the collection for this IP is
                    // empty.
                    return this._list[ip].First();
                }
            }
        }
        public bool IsActive(ConfiguredRoute target)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }
            bool active = false;
            lock (this)
            {
                // Local routes are always active, even when they are not registered and have no
                // lease.
                if (target.IsLocal)
                {
                    active = true;
                }
                else if (pingInfoTable.ContainsKey(target))
                {
                    // Only the lease decides; a registered route whose last report is older than
                    // two minutes is inactive.
                    active = pingInfoTable[target].Alive;
                }
                else
                {
                    active = false;
                }
            }
            return active;
        }

        public bool IsActive(AmsNetId netId)
        {
            if (netId == null)
            {
                throw new ArgumentNullException("netId");
            }
            // The local NetId short-cuts to true without consulting the route collection.
            if (netId.IsLocal)
            {
                return true;
            }
            ConfiguredRoute target = null;
            lock (this)
            {
                // Only the first route under this NetId is checked, and the nested IsActive call
                // reuses the already-held lock.
                if (this._list.TryGetFirst(netId, out target))
                {
                    return this.IsActive(target);
                }            
            }
            return false;
        }

        public bool IsActive(System.Net.IPAddress ip)
        {
            if (ip == null)
            {
                throw new ArgumentNullException("ip");
            }
            lock (this)
            {
                ReadOnlyNetworkAdapterCollection localAdapters = null;
                // An address of a local adapter that has an IP counts as active; if the adapters
                // cannot be obtained the check falls through to the registered routes.
                NicResolver.TryGetAdapters(AmsNetId.Local, out localAdapters);
                if (localAdapters != null && localAdapters.AdaptersWithIPAddress.NICs.Contains(ip))
                {
                    return true;
                }
                ConfiguredRouteCollection nodes = null;
                if (this._list.TryGetValue(ip, out nodes))
                {
                    // As with NetId, only the first route registered under the IP decides the
                    // result.
                    return this.IsActive(nodes[0]);
                }
            }
            return false;
        }

        private event EventHandler<HeartbeatEventArgs> _livingStatusChanged;
        /// <summary>
        /// Subscribers receive the routes that changed state in one SetAlive call, not the full set
        /// of live routes.
        /// </summary>
        public event EventHandler<HeartbeatEventArgs> LivingStatusChanged
        {
            add
            {
                this._livingStatusChanged += value;
            }

            remove
            {
                this._livingStatusChanged -= value;
            }
        }

        /// <summary>
        /// Logs newly reachable routes verbosely and lost routes as warnings, then passes the same
        /// two collections to the event; when both are empty nothing is logged or raised.
        /// </summary>
        internal void OnLivingStatusChanged(ConfiguredRouteCollection newAvailableTargets, ConfiguredRouteCollection newLostTargets)
        {
            if (newAvailableTargets.Count > 0 || newLostTargets.Count > 0)
            {
                if (newAvailableTargets.Count > 0)
                {
                    SystemServiceModule.Trace.TraceVerbose("'{0}' new available RouteTargets:", new Object[] { newAvailableTargets.Count });
                }

                foreach (ConfiguredRoute route in newAvailableTargets)
                {
                    SystemServiceModule.Trace.TraceVerbose(route.ToString());
                }

                if (newLostTargets.Count > 0)
                {
                    SystemServiceModule.Trace.TraceWarning("'{0}' RouteTargets not accessible anymore:", new Object[] { newLostTargets.Count });
                }

                foreach (ConfiguredRoute route in newLostTargets)
                {
                    SystemServiceModule.Trace.TraceWarning(route.ToString());
                }
                if (this._livingStatusChanged != null)
                {
                    this._livingStatusChanged(this, new HeartbeatEventArgs(newAvailableTargets, newLostTargets));
                }
            }
        }

        /// <summary>
        /// Fetched from the plug-in singleton on each access rather than cached.
        /// </summary>
        private TwinCAT.Network.IIPResolverService NicResolver
        {
            get
            {
                return PlugInFramework.SingletonPlugIn<IPResolverService>.GetInstanceOrThrow();
            }
        }

        /// <summary>
        /// Returns a new collection on each read, holding the routes whose lease has not yet
        /// expired at that moment.
        /// </summary>
        public ConfiguredRouteCollection ActiveTargets
        {
            get
            {
                ConfiguredRouteCollection local = new ConfiguredRouteCollection();
                lock (this)
                {
                    foreach (KeyValuePair<ConfiguredRoute, AliveInfo> entry in this.pingInfoTable)
                    {
                        if (entry.Value.Alive)
                        {
                            local.Add(entry.Key);
                        }
                    }
                }
                
                return local;
            }
        }

    }

    /// <summary>
    /// Carries the two transition lists built by SetAlive: routes that went from dead to alive and
    /// routes that went from alive to dead.
    /// </summary>
    public class HeartbeatEventArgs : EventArgs
    {
        public readonly ConfiguredRouteCollection ResurrectedTargets;

        public readonly ConfiguredRouteCollection LostTargets;

        public HeartbeatEventArgs(ConfiguredRouteCollection resurrectedTargets, ConfiguredRouteCollection lostTargets)
        {
            this.ResurrectedTargets = resurrectedTargets;
            this.LostTargets = lostTargets;
        }
    }
}
