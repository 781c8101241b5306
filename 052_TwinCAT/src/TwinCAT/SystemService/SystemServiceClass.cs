using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.Management;
using TwinCAT.PlugInFramework;
using TwinCAT.Router.Native;
using TwinCAT.Services;
using TwinCAT.SystemService.Commands;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// The local system service as a plug-in: the route table of the local system (the "actual"
    /// routes, which the system service lists at index group 803, one route an index offset), the
    /// route tables of other systems, whether systems are reachable and online, their ADS states and
    /// the <see cref="DeviceStateController"/>. A change of the local route table is reported by
    /// <see cref="ActualRoutesChanged"/>; when the local system service stops or starts answering,
    /// <see cref="ServiceStatusChanged"/> and <see cref="CommunicationSuspended"/>/<see cref="CommunicationResumed"/> tell it.
    /// </summary>
    [PlugInExport("TwinCAT.SystemService", "1.0", "{5C1B4D8E-7A42-4F0B-9E61-3D2A8C9F1B70}")]
    public partial class SystemServiceClass : SingletonPlugIn<SystemServiceClass>, IDisposable
    {
        private const uint EnumRemoteIndexGroup = 803;
        private const int RouteReadLength = 0x800;

        private readonly object _sync = new object();
        private RouteTargetCollection _actualRoutes = new RouteTargetCollection();
        private bool _routesRead;
        private bool _online;
        private DeviceStateController? _deviceStateController;
        private bool _disposed;

        public SystemServiceClass()
        {
            selfRegistering = true;
        }

        public event EventHandler<RoutesChangedArgs>? ActualRoutesChanged;

        public event EventHandler<ServiceStatusChangedEventArgs>? ServiceStatusChanged;

        public event EventHandler? CommunicationSuspended;

        public event EventHandler? CommunicationResumed;

        /// <summary>Raised when the <see cref="DeviceStateController"/> reads a new state of the local system service.</summary>
        public event EventHandler<DeviceStateChangedEventArgs>? LocalSystemStateChanged;

        /// <summary>Raised when the <see cref="DeviceStateController"/> reads a new state of another system's service.</summary>
        public event EventHandler<DeviceStateChangedEventArgs>? RemoteSystemStateChanged;

        /// <summary>Gets whether systems are accessed online (the mode of the communication service).</summary>
        public OnlineModeType OnlineMode => SingletonPlugIn<CommunicationService>.GetInstanceOrThrow().OnlineMode;

        /// <summary>Gets the ADS state of the local system service.</summary>
        public AdsState LocalAdsState => GetCurrentTargetState(AmsNetId.Local);

        /// <summary>Gets the NetId of the local system.</summary>
        public AmsNetId NetId => AmsNetId.Local;

        /// <summary>Gets the AMS port of the system service.</summary>
        public int Port => (int)AmsPort.SystemService;

        public bool Disposed => _disposed;

        /// <summary>Gets the controller that watches and sets the ADS states of systems.</summary>
        public DeviceStateController DeviceStateController
        {
            get
            {
                lock (_sync)
                {
                    if (_deviceStateController == null)
                    {
                        _deviceStateController = new DeviceStateController(DeviceStateUpdateMode.OnAccess);
                        _deviceStateController.DeviceStateChanged += onDeviceStateChanged;
                    }
                    return _deviceStateController;
                }
            }
        }

        /// <summary>Gets the routes of the local system, read anew from the system service.</summary>
        public RouteTargetCollection ActualRoutes
        {
            get
            {
                RefreshRoutes();
                lock (_sync)
                {
                    return _actualRoutes.Clone();
                }
            }
        }

        /// <summary>Gets the routes of the local system as last read (<see cref="RegisteredRoute"/>s).</summary>
        public RouteTargetCollection ActualRoutesInternal
        {
            get
            {
                if (!_routesRead)
                {
                    RefreshRoutes();
                }
                lock (_sync)
                {
                    return _actualRoutes.Clone();
                }
            }
        }

        /// <summary>
        /// Reads the route table of the local system service and reports the routes that were added
        /// or removed since the last read. A system service that does not answer leaves the routes as
        /// they were.
        /// </summary>
        public void RefreshRoutes()
        {
            RouteTargetCollection routes;
            try
            {
                routes = readRoutes(AmsNetId.Local);
            }
            catch (Exception ex)
            {
                SystemServiceModule.Trace.TraceWarning($"Reading the local routes failed: {ex.Message}");
                setOnline(false);
                return;
            }
            setOnline(true);

            RouteTargetCollection added = new RouteTargetCollection();
            RouteTargetCollection removed = new RouteTargetCollection();
            lock (_sync)
            {
                foreach (RouteTarget route in routes)
                {
                    if (!_actualRoutes.Contains(route))
                    {
                        added.Add(route);
                    }
                }
                foreach (RouteTarget route in _actualRoutes)
                {
                    if (!routes.Contains(route))
                    {
                        removed.Add(route);
                    }
                }
                _actualRoutes = routes;
                _routesRead = true;
            }
            if (removed.Count > 0)
            {
                ActualRoutesChanged?.Invoke(this, new RoutesChangedArgs(RouteTargetChangedReason.Removed, removed));
            }
            if (added.Count > 0)
            {
                ActualRoutesChanged?.Invoke(this, new RoutesChangedArgs(RouteTargetChangedReason.Added, added));
            }
        }

        /// <summary>Reads the route table of the system service of <paramref name="remoteSystem"/>.</summary>
        public RouteTargetCollection GetRemoteRoutes(AmsNetId remoteSystem, IProgressProvider? progress = null)
        {
            var routes = readRoutes(remoteSystem);
            if (progress != null)
            {
                progress.ProgressPercentage = 100;
            }
            return routes;
        }

        /// <summary>Reads the <paramref name="type"/> route table of the system service of <paramref name="remoteSystem"/>.</summary>
        public RouteTargetCollection GetRemoteRoutes(AmsNetId remoteSystem, RouteType type, IProgressProvider? progress) => GetRemoteRoutes(remoteSystem, progress);

        /// <summary>Gets whether the local system service answers.</summary>
        public bool IsOnline()
        {
            RefreshRoutes();
            return _online;
        }

        /// <summary>Gets whether the system service of <paramref name="target"/> is reachable and answers.</summary>
        public bool IsOnline(AmsNetId target) => IsReachable(target) && GetCurrentTargetState(target) != AdsState.Invalid;

        public bool IsOnline(IRoute target) => IsOnline(target.NetId);

        /// <summary>Gets whether the local system has a route to <paramref name="target"/> (or is it).</summary>
        public bool IsReachable(AmsNetId target)
        {
            if (target == null)
            {
                return false;
            }
            if (target.IsLocal)
            {
                return true;
            }
            lock (_sync)
            {
                if (_routesRead && _actualRoutes.Contains(target))
                {
                    return true;
                }
            }
            return ActualRoutes.Contains(target);
        }

        public bool IsReachable(IRoute target) => target != null && IsReachable(target.NetId);

        /// <summary>Gets whether the system service of <paramref name="destinationSystem"/> has routes to all <paramref name="netIds"/>.</summary>
        public bool AreConnectedFrom(AmsNetId destinationSystem, ICollection<AmsNetId> netIds, IProgressProvider? progress = null)
        {
            if (destinationSystem.IsLocal)
            {
                return netIds.All(IsReachable);
            }
            var routes = GetRemoteRoutes(destinationSystem, progress);
            return netIds.All(netId => netId.Equals(destinationSystem) || routes.Contains(netId));
        }

        /// <summary>Gets whether the system service of <paramref name="destinationSystem"/> has a route to <paramref name="netId"/>.</summary>
        public bool IsConnectedFrom(AmsNetId destinationSystem, AmsNetId netId, IProgressProvider? progress = null) => AreConnectedFrom(destinationSystem, new[] { netId }, progress);

        /// <summary>Gets whether <paramref name="source"/> reaches <paramref name="target"/> (has a route to it, or is it).</summary>
        public bool IsReachableFrom(AmsNetId source, AmsNetId target, IProgressProvider? progress = null) => AreConnectedFrom(source, new[] { target }, progress);

        public bool AreReachableFrom(AmsNetId source, IEnumerable<AmsNetId> targets, IProgressProvider? progress = null) => AreConnectedFrom(source, targets.ToList(), progress);

        /// <summary>Gets whether the local system has a route to <paramref name="target"/> (or is it).</summary>
        public bool IsConnected(AmsNetId target) => IsReachable(target);

        public bool IsConnected(IRoute target) => IsReachable(target);

        public bool AreConnected(IEnumerable<IRoute> targets) => targets.All(IsConnected);

        public bool AreReachable(IEnumerable<IRoute> targets) => targets.All(IsReachable);

        /// <summary>Pings <paramref name="target"/> from the local system; false where it does not answer within <paramref name="timeout"/>.</summary>
        public bool TryPing(IRoute target, TwinCAT.PingStrategy method, TimeSpan timeout, out PingResult? result, IProgressProvider progress)
        {
            using var ping = new PingCommand(AmsNetId.Local, target, method, new SystemServiceContext(this)) { Timeout = timeout };
            ping.Execute(progress);
            result = ping.Result;
            return ping.IsSucceeded;
        }

        /// <summary>Searches <paramref name="address"/> from <paramref name="executingSystem"/> (broadcast search); null where it is not found.</summary>
        public RouteTarget? SearchTarget(IRoute executingSystem, AmsNetId address, TimeSpan timeout, IProgressProvider progress)
        {
            using var search = new SearchTargetsCommand(executingSystem.NetId, address, true, false,
                timeout > TimeSpan.Zero ? timeout : CommunicationService.DefaultDiscoveryDuration, new SystemServiceContext(this));
            search.Execute(progress);
            search.ThrowOnError();
            return search.ResultTargets.TryGetFirst(address, out RouteTarget? found) ? found : null;
        }

        /// <summary>Removes the route <paramref name="route"/> of the local system (and, by <paramref name="mode"/>, its route back).</summary>
        public void RemoveRoute(IRoute route, RouteChangeMode mode = RouteChangeMode.Both, IProgressProvider? progress = null)
        {
            var command = new RemoveRouteCommand(route, mode, new SystemServiceContext(this));
            command.Execute(progress ?? new NullProgress());
            command.ThrowOnError();
            RefreshRoutes();
        }

        /// <summary>Gets the route to <paramref name="target"/>, the local system's own route for itself; null where there is none.</summary>
        public RouteTarget? LookupReachableRoute(AmsNetId target)
        {
            if (target == null)
            {
                return null;
            }
            if (target.IsLocal)
            {
                return RegisteredRoute.Local;
            }
            return IsReachable(target) ? LookupTarget(target) : null;
        }

        /// <summary>Gets the known route to <paramref name="target"/> (null where there is none).</summary>
        public RouteTarget? LookupTarget(AmsNetId target)
        {
            if (target == null)
            {
                return null;
            }
            if (target.IsLocal)
            {
                return RegisteredRoute.Local;
            }
            bool known;
            lock (_sync)
            {
                known = _routesRead && _actualRoutes.Contains(target);
            }
            if (!known)
            {
                RefreshRoutes();
            }
            lock (_sync)
            {
                return _actualRoutes.TryGetFirst(target, out RouteTarget? route) ? route : null;
            }
        }

        /// <summary>Gets the route whose addresses hold <paramref name="address"/> (null where there is none).</summary>
        public RouteTarget? LookupActualRouteInternal(IPAddress address)
        {
            foreach (RouteTarget route in ActualRoutesInternal)
            {
                if (route is IRouteAddressed addressed && addressed.IPAddresses != null && addressed.IPAddresses.Contains(address))
                {
                    return route;
                }
            }
            return null;
        }

        /// <summary>Reads the ADS state of the system service of <paramref name="targetSystem"/> (<see cref="AdsState.Invalid"/> without an answer).</summary>
        public AdsState GetCurrentTargetState(AmsNetId targetSystem)
        {
            try
            {
                return connect(targetSystem).TryReadState(out StateInfo state) == AdsErrorCode.NoError ? state.AdsState : AdsState.Invalid;
            }
            catch (Exception)
            {
                return AdsState.Invalid;
            }
        }

        private AdsConnection connect(AmsNetId netId)
        {
            var address = new AmsAddress(netId, AmsPort.SystemService);
            var sessions = SingletonPlugIn<CommunicationService>.GetInstanceOrThrow().EnsureSessions();
            if (!sessions.TryGetSession(address, out AdsSession? session))
            {
                session = sessions.CreateSession(address, this);
            }
            return session.EnsureConnection();
        }

        private RouteTargetCollection readRoutes(AmsNetId system)
        {
            var connection = connect(system);
            var routes = new RouteTargetCollection();
            for (uint index = 0; ; index++)
            {
                var result = connection.ReadAsResult(EnumRemoteIndexGroup, index, RouteReadLength);
                if (result.ErrorCode == AdsErrorCode.DeviceNoMoreHandles)
                {
                    break;
                }
                result.ThrowOnError();
                AdsSysAddRemoteMarshaller.Unmarshal(result.Data.Span, out var request);
                routes.Add(new RegisteredRoute(request.name, request.netId, AdsSecureSettings.None, string.Empty, request.address,
                    request.nTransType, string.Empty, system));
            }
            return routes;
        }

        private void onDeviceStateChanged(object? sender, DeviceStateChangedEventArgs e)
        {
            var local = e.DeviceInfos.Where(info => info.Address.NetId.IsLocal).ToList();
            var remote = e.DeviceInfos.Where(info => !info.Address.NetId.IsLocal).ToList();
            if (local.Count > 0)
            {
                LocalSystemStateChanged?.Invoke(this, new DeviceStateChangedEventArgs(local));
            }
            if (remote.Count > 0)
            {
                RemoteSystemStateChanged?.Invoke(this, new DeviceStateChangedEventArgs(remote));
            }
        }

        private void setOnline(bool online)
        {
            bool changed;
            lock (_sync)
            {
                changed = _online != online;
                _online = online;
            }
            if (!changed)
            {
                return;
            }
            var running = online ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            ServiceStatusChanged?.Invoke(this, new ServiceStatusChangedEventArgs(running, online ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running));
            (online ? CommunicationResumed : CommunicationSuspended)?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _deviceStateController?.Dispose();
            SingletonPlugIn<CommunicationService>.Instance?.Sessions?.RemoveOwned(this);
            GC.SuppressFinalize(this);
        }
    }
}
