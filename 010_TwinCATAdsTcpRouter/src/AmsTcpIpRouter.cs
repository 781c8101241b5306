/*
 * Routes ADS/AMS traffic between local clients on a loopback channel and remote systems on TCP.
 * The loopback channel is either a TCP endpoint or a Unix domain socket; remote systems connect to
 * listeners bound to each active local IP address. Every constructor ends in Init, which fixes the
 * channel type, the ports, the accepted loopback sources, the static routes and a local route
 * built from the active interface addresses. StartAsync resolves route host names, then runs the
 * remote and loopback accept loops side by side under one linked stop token. Each accepted socket
 * gets its own receive loop that decodes TCP frames and dispatches commands either to registered
 * loopback clients or, through AmsSendAsync, to remote systems. Remote connections are opened on
 * demand and kept in _remoteConnections, and every status change goes through OnStatusChanged,
 * which raises RouterStatusChanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TwinCAT.Ads.Configuration;
using TwinCAT.Ams;
using TwinCAT.Router;
using TwinCAT.Router.Native;

namespace TwinCAT.Ads.TcpRouter
{
   
    public class AmsTcpIpRouter : IAmsRouter
    {
        /// <summary>
        /// Static, so it is shared by all router instances: Init overwrites it with the NetId of
        /// the most recently initialized router, and LocalNetId exposes it.
        /// </summary>
        private static AmsNetId s_localNetId = null;
        public static int TCP_TIMEOUT = 240000; // 240s
        // The global port shared for different internal communication ports
        private static ushort s_port = 1;

        /// <summary>
        /// Routes taken from configuration or passed to Init, which replaces this collection.
        /// RemoveRoute(string) can still remove entries from it at runtime.
        /// </summary>
        private RouteCollection _staticRoutes = new RouteCollection();
        /// <summary>
        /// Routes added at runtime through AddRoute or TryAddRoute. AllRoutes lists these after the
        /// static routes.
        /// </summary>
        private RouteCollection _dynamicRoutes = new RouteCollection();
        /// <summary>
        /// This and the next three ports start at the AmsConfiguration defaults. Init overwrites
        /// them, so they only apply if no Init runs.
        /// </summary>
        private int _tcpIpPort = AmsConfiguration.RouterPort;
        private IPAddress _loopbackIP = IPAddress.Loopback;
        private int _loopbackPort = AmsConfiguration.RouterLoopbackPort;
        private int _udpDiscoveryPort = AmsConfiguration.UdpDiscoveryPort;
        /// <summary>
        /// The route describing this machine: its name, its NetId and its active IP addresses. It
        /// stays null until Init completes, and most routing methods throw
        /// RouterNotInitializedException while it is null.
        /// </summary>
        private Route _local;
        /// <summary>
        /// Written only by OnStatusChanged, so every change is logged and raised as
        /// RouterStatusChanged.
        /// </summary>
        private RouterStatus _status = RouterStatus.Stopped;
        /// <summary>
        /// Set to true only when Init receives an explicit loopback IP.
        /// </summary>
        private bool _externalMode = false;
        /// <summary>
        /// Connections to remote systems, keyed by NetId. Both accepted incoming sockets and
        /// outgoing sockets opened by registerRemoteConnectionAsync land here. For sub-addressed
        /// NetIds, lookups go through the key rewritten with ChangeSubAddress(1, 1).
        /// </summary>
        private ConcurrentDictionary<AmsNetId, TcpClientConnectionInfo> _remoteConnections = new ConcurrentDictionary<AmsNetId, TcpClientConnectionInfo>();
        /// <summary>
        /// Local client connections, keyed by full AMS address (NetId plus port). Each accepted
        /// loopback socket is stored under port CLIENTPORT_LOOPBACK, and each successful
        /// port-connect request adds another entry for the same socket under the port it was
        /// assigned.
        /// </summary>
        private ConcurrentDictionary<AmsAddress, TcpClientConnectionInfo> _loopbackConnections = new ConcurrentDictionary<AmsAddress, TcpClientConnectionInfo>();
        // The loopback address to accept on other listening ports        
        private IPAddress[] _acceptedLoopbackIPs;
        /// <summary>
        /// Valid Network for incoming connections from IPC Side
        /// Such an IPC Connection can also internally communicate by the loopback connection: 127.0.0.1 (IPv4) or :1 (IPv6)    
        /// Will only used if AcceptedLoopbackIPs is '0'
        /// </summary>
        private IPNetwork? _acceptedLoopbackNetwork;
        /// <summary>
        /// Lock for _connectingClients and for the check-then-add sequences on _remoteConnections
        /// in registerRemoteConnectionAsync and unregisterRemoteConnection.
        /// </summary>
        private readonly Object _syncConnections = new Object();
        /// <summary>
        /// Targets for which an outgoing TCP connect is in progress. A second sender to the same
        /// address waits on this list instead of opening a second socket.
        /// </summary>
        private List<AmsAddress> _connectingClients = new List<AmsAddress>();
        /// <summary>
        /// Sender AMS port given to connections accepted on the loopback channel. The remote
        /// listeners use small counters starting at 1 instead.
        /// </summary>
        internal const ushort CLIENTPORT_LOOPBACK = 0xffff;
        private const ushort CLIENTPORT_START = 0;
        private ChannelPortType _channelPortType;
        private ILogger<AmsTcpIpRouter> _logger;
        private ILoggerFactory _loggerFactory;
        private IConfiguration _configuration;
        /// <summary>
        /// One listener per local IP address. receiveRemoteAsync rebuilds this list on every start
        /// and empties it in its finally block.
        /// </summary>
        private List<TcpListener> _remoteListeners;
        /// <summary>
        /// Linked to the token passed to StartAsync. Stop, a failing remote listener or a failing
        /// loopback listener cancels it, which ends both accept loops and every outgoing connection
        /// linked to it.
        /// </summary>
        private CancellationTokenSource _stopTrigger;
        /// <summary>
        /// Created lazily by createLoopbackSocket and closed by removeLoopbackSocket when
        /// StartAsync ends.
        /// </summary>
        private Socket _loopbackServerSocket;

        public int TcpIpPort { get { return this._tcpIpPort; } }

        public int LoopbackPort { get { return this._loopbackPort; } }

        public bool ExternalMode { get { return this._externalMode; } }

        public int UdpDiscoveryPort => this._udpDiscoveryPort;

        /// <summary>
        /// Static value written by the most recent Init of any instance, not necessarily this one.
        /// </summary>
        public static AmsNetId LocalNetId => s_localNetId;

        public IPAddress Loopback { get { return this._loopbackIP; } }

        /// <summary>
        /// Valid IP V4 Addresses for incoming connections from IPC Side
        /// Such an IPC Connection can also internally communicate by the loopback connection: 127.0.0.1 (IPv4) or :1 (IPv6)
        /// </summary>
        public IPAddress[] AcceptedLoopbackIPs { get { return this._acceptedLoopbackIPs; } }

        /// <summary>
        /// Valid Network for incoming connections from IPC Side
        /// Such an IPC Connection can also internally communicate by the loopback connection: 127.0.0.1 (IPv4) or :1 (IPv6)    
        /// Will only used if AcceptedLoopbackIPs is '0'
        /// </summary>
        public IPNetwork? AcceptedLoopbackNetwork { get { return this._acceptedLoopbackNetwork; } }

        /// <summary>
        /// The ChannelPort TCP or UDS is used
        /// </summary>
        public ChannelPortType ChannelPortType => this._channelPortType;

        /// <summary>
        /// Read from the process-wide AmsConfiguration rather than stored per instance, so changing
        /// that setting affects every router.
        /// </summary>
        public string UnixDomainSocketPath => AmsConfiguration.UnixDomainSocketPath;

        public ILogger<AmsTcpIpRouter> Logger => this._logger;

        #region Constructors

        /// <summary>
        /// Forwards with a null logger factory, so this router logs nothing and CanLog always
        /// returns false.
        /// </summary>
        public AmsTcpIpRouter(IConfiguration configuration) : this(configuration, null)
        {
        }

        /// <summary>
        /// Same as the overload below with no logger factory.
        /// </summary>
        public AmsTcpIpRouter(AmsNetId local) : this(local, null)
        {
        }

        /// <summary>
        /// Takes the channel from the process-wide AmsConfiguration. None and UnixSocket both map
        /// to a Unix domain socket; for any other value no Init runs and _local stays null.
        /// </summary>
        public AmsTcpIpRouter(AmsNetId local, ILoggerFactory loggerFactory)
        {
            if (AmsConfiguration.ChannelPortType == ChannelPortType.Loopback)  
            {
                // A null loopback IP keeps internal mode with IPAddress.Loopback. No accepted
                // external sources and no static routes are configured.
                this.Init(ChannelPortType.Loopback,
                           Environment.MachineName,
                           local,
                           AmsConfiguration.RouterPort,
                           null,
                           AmsConfiguration.RouterLoopbackPort,
                           null, // acceptedLoopbackIPs
                           null, // acceptedLoopbackNetwork
                           null,
                           AmsConfiguration.UdpDiscoveryPort,
                           loggerFactory);
            }
            else if (AmsConfiguration.ChannelPortType == ChannelPortType.None ||
                      AmsConfiguration.ChannelPortType == ChannelPortType.UnixSocket)
            {
                // Identical to the loopback call except for the channel. The loopback IP, port and
                // sources passed here are stored but not used by the Unix socket path.
                this.Init(ChannelPortType.UnixSocket,
                           Environment.MachineName,
                           local,
                           AmsConfiguration.RouterPort,
                           null,
                           AmsConfiguration.RouterLoopbackPort,
                           null, // acceptedLoopbackIPs
                           null, // acceptedLoopbackNetwork
                           null,
                           AmsConfiguration.UdpDiscoveryPort,
                           loggerFactory);
            }
        }

        /// <summary>
        /// Unlike the previous overload, the channel is explicit and ChannelPortType.None is
        /// rejected with ArgumentOutOfRangeException instead of being mapped to a Unix socket.
        /// </summary>
        public AmsTcpIpRouter(AmsNetId local, ChannelPortType portType, ILoggerFactory loggerFactory)
        {
            if (portType == ChannelPortType.Loopback)
            {
                this.Init(ChannelPortType.Loopback,
                           Environment.MachineName,
                           local,
                           AmsConfiguration.RouterPort,
                           null,
                           AmsConfiguration.RouterLoopbackPort,
                           null, // acceptedLoopbackIPs
                           null, // acceptedLoopbackNetwork
                           null,
                           AmsConfiguration.UdpDiscoveryPort,
                           loggerFactory);
            }
            else if (portType == ChannelPortType.UnixSocket)
            {
                this.Init(ChannelPortType.UnixSocket,
                           Environment.MachineName,
                           local,
                           AmsConfiguration.RouterPort,
                           null,
                           AmsConfiguration.RouterLoopbackPort,
                           null, // acceptedLoopbackIPs
                           null, // acceptedLoopbackNetwork
                           null,
                           AmsConfiguration.UdpDiscoveryPort,
                           loggerFactory);
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(portType));
            }
        }

        /// <summary>
        /// Forwards to the overload below with the default UDP discovery port from
        /// AmsConfiguration.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use the overload with udpDiscoveryPort")]
        public AmsTcpIpRouter(AmsNetId local, int externalPort, IPAddress loopbackIP, int loopbackPort, IPAddress[] loopbackCommunicationIPs, ILoggerFactory loggerFactory)
            : this(local, externalPort, loopbackIP, loopbackPort, loopbackCommunicationIPs, AmsConfiguration.UdpDiscoveryPort, loggerFactory)
        { }

        /// <summary>
        /// Passes an empty name, so Init falls back to IPResolver.GetLocalHostName. A non-null
        /// loopbackIP switches Init into external loopback mode.
        /// </summary>
        public AmsTcpIpRouter(AmsNetId local, int externalPort, IPAddress loopbackIP, int loopbackPort, IPAddress[] loopbackCommunicationIPs, int udpDiscoveryPort, ILoggerFactory loggerFactory)
        {
            Init(ChannelPortType.Loopback, string.Empty, local, externalPort, loopbackIP, loopbackPort, loopbackCommunicationIPs, null, null, udpDiscoveryPort, loggerFactory);
        }


        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Use the overload with udpDiscoveryPort")]
        public AmsTcpIpRouter(AmsNetId local,
                       int externalPort,
                       IPAddress loopbackIP,
                       int loopbackPort,
                       IPNetwork? loopbackCommunicationNetwork, ILoggerFactory loggerFactory)
            : this(local, externalPort, loopbackIP, loopbackPort, loopbackCommunicationNetwork, AmsConfiguration.UdpDiscoveryPort, loggerFactory)
        {

        }

        public AmsTcpIpRouter(AmsNetId local,
                              int externalPort,
                              IPAddress loopbackIP,
                              int loopbackPort,
                              IPNetwork? loopbackCommunicationNetwork, int udpDiscoveryPort, ILoggerFactory loggerFactory)
        {
            // Uses the machine name and a network range, not an IP list, as the accepted loopback
            // sources.
            Init(ChannelPortType.Loopback, Environment.MachineName, local, externalPort, loopbackIP, loopbackPort, null, loopbackCommunicationNetwork, null, udpDiscoveryPort, loggerFactory);
        }


        /// <summary>
        /// Creates an AmsTcpIpRouter with a configuration setting
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="loggerFactory"></param>
        public AmsTcpIpRouter(IConfiguration configuration, ILoggerFactory loggerFactory)
        {
            // The logger is created before binding so that binding problems can already be
            // reported.
            this._configuration = configuration;
            this._loggerFactory = loggerFactory; // can be null aleady
            this._logger = loggerFactory != null ? loggerFactory.CreateLogger<AmsTcpIpRouter>() : null;

            // Binds the whole configuration onto AmsRouterConfiguration. The result is null when
            // nothing matching is found, which triggers the first fallback below.
            var conf = ConfigurationBinder.Get<AmsRouterConfiguration>(this._configuration);

            var configRoot = this._configuration as IConfigurationRoot;
            // Provider names are always written at Debug level, and repeated at Warning level when
            // a fallback to defaults happens.
            DumpConfigurationBinders(configRoot, _logger, debug: true);

            if (conf == null)
            {
                // no AdsRouterConfiguration was found.
                DumpConfigurationBinders(configRoot, _logger, debug: false);
                this.Logger?.LogWarning("Couldn't bind AmsRouterSettings. Please check the HostBuilder configuration. Setting default Router configuration!");
                conf = AmsRouterConfiguration.CreateDefault();
            }
            // A configuration that binds but lacks the AmsRouter section also falls back to the
            // defaults, so Init below always receives a non-null RouterConfig.
            if (conf.AmsRouter == null)
            {
                DumpConfigurationBinders(configRoot, _logger, debug: false);
                this.Logger?.LogWarning("No AmsRouterSettings configuration found. Please check the HostBuilder configuration. Setting default Router configuration!");
                conf = AmsRouterConfiguration.CreateDefault();
            }

            conf.Align();
           
            this.Init(conf.AmsRouter, loggerFactory);
        }

        /// <summary>
        /// Returns false when no logger exists, so guarded log blocks and their string formatting
        /// are skipped entirely.
        /// </summary>
        protected bool CanLog(LogLevel level)
        {
            return this._logger?.IsEnabled(level) ?? false;
        }

        /// <summary>
        /// Lists only the type names of the configuration providers. It does nothing when there is
        /// no logger or when the configuration is not an IConfigurationRoot.
        /// </summary>
        private void DumpConfigurationBinders(IConfigurationRoot configRoot, ILogger logger, bool debug)
        {
            if (logger == null) { return; }
            if (configRoot != null)
            {


                if (debug) { logger.LogDebug("Configured Configuration Providers:"); }
                else { logger.LogWarning("Configured Configuration Providers:"); }
                {

                    // Iterates providers in registration order.
                    foreach (var provider in configRoot.Providers)
                    {
                        if (logger != null)
                        {
                            if (debug) { logger.LogDebug("Provider: " + provider.GetType().Name); }
                            else { logger.LogWarning("Provider: " + provider.GetType().Name); }
                        }
                    }

                }
            }
        }


        #endregion


        /// <summary>
        /// Turns bound settings into arguments for the main Init. For a channel type other than
        /// Loopback or UnixSocket, neither branch runs and the router stays uninitialized.
        /// </summary>
        private void Init(RouterConfig settings, ILoggerFactory loggerFactory)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Each configured remote connection becomes a static route from its name, NetId and
            // address. The address is resolved later, in ResolveRoutesAsync or TryAddRoute.
            RouteCollection remoteRoutes = new RouteCollection();
            if (settings.RemoteConnections != null)
            {
                foreach (var route in settings.RemoteConnections)
                {
                    remoteRoutes.Add(new Route(route.Name, route.NetId, route.Address));
                }
            }
            
            

            // init variables
            if (settings.ChannelPortType == ChannelPortType.Loopback)
            {
                IPAddress loopbackIP = null;
                IPAddress.TryParse(settings.LoopbackIP, out loopbackIP); // in case IP is default '127.0.0.1'

                if (!String.IsNullOrEmpty(settings.LoopbackIP))
                {
                    // For a non-empty setting, DNS resolution replaces the parsed value with the
                    // first IPv4 result. If lookup fails or returns no IPv4 address, the exception
                    // is logged and the parsed value (possibly null) stays.
                    try
                    {
                        // The first IPv4 address returned by DNS is used, since the loopback
                        // socket is IPv4.
                        loopbackIP = Dns.GetHostAddresses(settings.LoopbackIP).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                    }
                    catch (Exception ex)
                    {
                        this.Logger?.LogDebug("AmsTcpIpRouter: " + ex.Message);
                        this.Logger?.LogWarning("Could not resolve host address of: '" + settings.LoopbackIP + "'");
                    }
                }

                // A missing or unparsable subnet yields null, which makes Init fall back to the
                // explicit IP list.
                var resLoopbackExternalSubnetParsed = IPNetwork.TryParse(settings.LoopbackExternalSubnet, out var loopbackExternalSubnetParsed);
                // Each configured external loopback IP is parsed with IPAddress.Parse, so a
                // malformed entry throws a FormatException out of the constructor.
                Init(ChannelPortType.Loopback, settings.Name, settings.NetId, settings.TcpPort,
                    loopbackIP,
                    settings.LoopbackPort,
                settings.LoopbackExternalIPs.Select(i => IPAddress.Parse(i.IP)).ToArray(),
                resLoopbackExternalSubnetParsed ? loopbackExternalSubnetParsed : null,
                remoteRoutes,
                settings.UdpDiscoveryPort,
                loggerFactory);
            }
            else if (settings.ChannelPortType == ChannelPortType.UnixSocket)
            {
                // Unix socket mode passes no loopback endpoint and no accepted sources; only the
                // name, NetId, TCP port, routes and discovery port matter.
                Init(ChannelPortType.UnixSocket, settings.Name, settings.NetId, settings.TcpPort, null, 0, null, null, remoteRoutes, settings.UdpDiscoveryPort, loggerFactory);
            }
        }

    


        /// <summary>
        /// Validates the channel type and NetId first, so an invalid call throws before any field
        /// changes. It then stores ports and routes, configures loopback acceptance and builds the
        /// local route.
        /// </summary>
        private void Init(ChannelPortType portType,
            string localName,
                     AmsNetId netId,
            int externalPort,
            IPAddress loopbackIP,
            int loopbackPort,
            IPAddress[] acceptedLoopbackIPs,
            IPNetwork? acceptedLoopbackNetwork,
            RouteCollection routes,
            int udpDiscoveryPort,
            ILoggerFactory loggerFactory)
        {
            if (portType != ChannelPortType.Loopback &&
               portType != ChannelPortType.UnixSocket)
            {
                throw new ArgumentOutOfRangeException(nameof(portType));
            }

            this._channelPortType = portType;

            if (null == netId || netId.IsEmpty)
            {
                throw new ArgumentException("Local NetId not found!", nameof(netId));
            }

            // Zero or negative ports fall back to the default router port. The loopback port is
            // handled the same way below.
            if (externalPort <= 0)
            {
                externalPort = AmsConfiguration.RouterPort;
            }

            // Replaces any static routes collected earlier. Null becomes the empty collection, so
            // AllRoutes never sees a null static set.
            this._staticRoutes = routes ?? RouteCollection.Empty;
            this._loggerFactory = loggerFactory;
            this._logger = loggerFactory != null ? loggerFactory.CreateLogger<AmsTcpIpRouter>() : null;
            this._tcpIpPort = externalPort;
            this._udpDiscoveryPort = udpDiscoveryPort;

            // Get addresses for external routing

            if (portType == ChannelPortType.Loopback)
            {
                // Get the loopback port (default is used if not provided)

                if (loopbackPort <= 0)
                {
                    // A loopback port of 0 from the configuration path ends up here as the default
                    // loopback port.
                    loopbackPort = AmsConfiguration.RouterLoopbackPort;
                }

                this._loopbackPort = loopbackPort;

                // EXTERNAL MODE

                if (null != loopbackIP)
                {
                    // External mode also writes the process-wide
                    // AmsConfiguration.RouterLoopbackEndPoint, so other code reading that setting
                    // sees this endpoint.
                    _loopbackIP = loopbackIP;
                    this.Logger?.LogInformation($"****** EXTERNAL LOOPBACK MODE with LOOPBACK {_loopbackIP}:{_loopbackPort} ******");
                    AmsConfiguration.RouterLoopbackEndPoint = new IPEndPoint(_loopbackIP, _loopbackPort);
                    this._externalMode = true;
                }

                // Only one source filter is stored: a network takes precedence and the IP list is
                // ignored when both are given. Without either, only the loopback IP itself is
                // accepted in external mode.
                if (acceptedLoopbackNetwork != null)
                {
                    _acceptedLoopbackNetwork = acceptedLoopbackNetwork;
                    this.Logger?.LogInformation("Allowed EXTERNAL LOOPBACK NETWORK: " + acceptedLoopbackNetwork.ToString());
                }
                else if (acceptedLoopbackIPs != null)
                {
                    _acceptedLoopbackIPs = acceptedLoopbackIPs;
                    var listAcceptedLoopbackIPs = string.Join(",", acceptedLoopbackIPs);
                    this.Logger?.LogInformation("Allowed EXTERNAL LOOPBACK SOURCES: " + listAcceptedLoopbackIPs);
                }
            }
            // Build local route
            if (String.IsNullOrEmpty(localName))
            {
                // An empty name, as passed by the explicit-IP constructor, is replaced by the
                // resolved host name.
                localName = IPResolver.GetLocalHostName();
            }

            IList<IPAddress> localIPAddresses = new List<IPAddress>();
            // The active interface addresses form the local route. receiveRemoteAsync binds one
            // listener to each of them.
            localIPAddresses = IPResolver.GetActiveIPs2();
            this._local = new Route(localName, netId, localIPAddresses);

            // Sets the NetId that the AmsNetId type treats as local process-wide, and mirrors it
            // in the static s_localNetId.
            AmsNetId.SetLocalNetId(netId, true);
            s_localNetId = netId;

            // Log connection parameters
            LogSettings(LogLevel.Information);
            // Settings are logged before this check so that a failure can still be diagnosed. A
            // machine with no active addresses makes construction throw.
            if (this._local.IPAddresses == null || this._local.IPAddresses.Length == 0)
            {
                throw new Exception("No IPv4 address for server");
            }
        }

        /// <summary>
        /// Log the Router Configuration on the defined Log-Level
        /// </summary>
        /// <param name="level">LogLevel to decide where to log</param>
        private void LogSettings(LogLevel level)
        {
            // The whole block runs only when the given level is enabled. It also assigns
            // IPAddress.Loopback to a null _loopbackIP, so that defaulting happens only when
            // logging is on.
            if (this.CanLog(level))
            {
                string[] localIPs = new string[0];
                if (this._local.IPAddresses != null)
                {
                    localIPs = this._local.IPAddresses.Select(ip => ip.ToString()).ToArray();
                }
                this.Logger?.Log(level, "Local System Name: " + this._local.Name);
                this.Logger?.Log(level, $"Local AmsNetId:    {this._local.NetId}");
                this.Logger?.Log(level, "IPAddresses:       " + string.Join(",", localIPs));
                // Ports are printed in hexadecimal, so a port of 48898 appears as bf02.
                this.Logger?.Log(level, $"External Port:     {this._tcpIpPort:x}");
                this.Logger?.Log(level, $"UDP Discovery Port:{this.UdpDiscoveryPort:x}");
                if (this._channelPortType == ChannelPortType.Loopback)
                {
                    if (this._loopbackIP == null) { this._loopbackIP = IPAddress.Loopback; }  // in case of using default        
                    this.Logger?.Log(level, $"Loopback IP:       {this._loopbackIP}");
                    this.Logger?.Log(level, $"Loopback Port:     {this._loopbackPort:x}");
                    string listAcceptedLoopbackIPs = "";
                    // Mirrors Init's precedence: the network is shown if set, otherwise the IP
                    // list, otherwise an empty string.
                    if (_acceptedLoopbackNetwork != null)
                    {
                        listAcceptedLoopbackIPs = _acceptedLoopbackNetwork.ToString();
                    }
                    else if (_acceptedLoopbackIPs != null)
                    {
                        listAcceptedLoopbackIPs = string.Join(",", _acceptedLoopbackIPs);
                    }
                    this.Logger?.Log(level, "LoopbackExternals: " + listAcceptedLoopbackIPs);
                }
                else if (this._channelPortType == ChannelPortType.UnixSocket)
                {

                    this.Logger?.Log(level, "UnixSocketPath:    " + this.UnixDomainSocketPath);
                }
                this.Logger?.Log(level, "");
                this.Logger?.Log(level, "Static routes:");
                this.Logger?.Log(level, "==================");
                foreach (var route in this.AllRoutes)
                {
                    this.Logger?.Log(level, $"\t{route}");
                }
                this.Logger?.Log(level, "");
            }

            // Runs whenever Error logging is enabled, independent of the level above. It walks all
            // routes and reports every address that appeared in an earlier route or earlier in the
            // same route; the first occurrence is kept silently.
            if (this.CanLog(LogLevel.Error))
            {
                List<IPAddress> ips = new List<IPAddress>();
                foreach (var route in this.AllRoutes)
                {
                    if (route.IPAddresses != null)
                    {
                        foreach (var ip in route.IPAddresses)
                        {
                            if (ips.Contains(ip))
                            {
                                this.Logger?.LogError("Duplicate IPAddress '{IPAddress}' in route '{Route}'", ip, route);
                            }
                            else
                            {
                                ips.Add(ip);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one port-registration record per route (static and dynamic) with the route's
        /// NetId and name and otherwise constant values.
        /// </summary>
        public AmsRegisterTpPortIn[] LoadRouteInfo()
        {
            var routes = this.AllRoutes;
            return this.AllRoutes.Select(r =>
                  new AmsRegisterTpPortIn()
                  {
                      m_bUnRegister = false,
                      m_netId = r.NetId,
                      m_bFixedPort = false,
                      m_port = 42,
                      m_queueSize = 0,
                      m_portType = AmsPortType.TwinCAT,
                      m_dwPortAttrib = AmsPortAttributes.DEFAULT,
                      m_szPortName = r.Name
                  }).ToArray();
        }

        /// <summary>
        /// AllRoutes builds a new collection on every call, so this read-only view is a snapshot
        /// and later route changes do not show up in it.
        /// </summary>
        public IReadOnlyList<TwinCAT.Ads.Configuration.Route> Routes => this.AllRoutes.AsReadOnly();

        /// <summary>
        /// Resolves the address immediately only while the router is running; while stopped,
        /// ResolveRoutesAsync does it on the next start. DNS failures are swallowed, so the route
        /// is still added unresolved.
        /// </summary>
        public bool TryAddRoute(TwinCAT.Ads.Configuration.Route route)
        {
            if (this.IsRunning && !route.IsResolved)
            {
                // try to resolve
                try
                {
                    var hostEntry = Dns.GetHostEntry(route.Address);
                    route.Resolve(hostEntry);
                }
                catch (Exception)
                {
                }
            }
            // The return value is whatever RouteCollection.TryAdd reports for this route.
            return this._dynamicRoutes.TryAdd(route);
        }

        /// <summary>
        /// Same resolution behaviour as TryAddRoute, but delegates to RouteCollection.Add.
        /// </summary>
        public void AddRoute(TwinCAT.Ads.Configuration.Route route)
        {
            if (this.IsRunning && !route.IsResolved)
            {
                // try to resolve
                try
                {
                    var hostEntry = Dns.GetHostEntry(route.Address);
                    route.Resolve(hostEntry);
                }
                catch (Exception)
                {
                }
            }
            this._dynamicRoutes.Add(route);
        }

        /// <summary>
        /// Searches dynamic routes first and static routes only if nothing was removed there. A
        /// name present in both collections loses only its dynamic entry per call.
        /// </summary>
        public bool RemoveRoute(string route)
        {
            var removed = this._dynamicRoutes.Remove(route);
            if (!removed)
            {
                removed = this._staticRoutes.Remove(route);
            }
           
            return removed;
        }

        /// <summary>
        /// Unlike the name overload, this one touches only dynamic routes, so static routes cannot
        /// be removed by NetId.
        /// </summary>
        public bool RemoveRoute(AmsNetId netId)
        {
            return this._dynamicRoutes.Remove(netId);
        }

        /// <summary>
        /// Starts and stops listener on port and initiates communication 
        /// by running UDP server for routes.        
        /// </summary>
        /// <param name="cancel"></param>
        /// <returns></returns>
        public async Task StartAsync(CancellationToken cancel)
        {
            try
            {
                // Both Init overloads reject other channel types, so this guard only matters if
                // the instance was never initialized by one of them.
                if (this.ChannelPortType != ChannelPortType.UnixSocket && this.ChannelPortType != ChannelPortType.Loopback)
                {
                    throw new NotSupportedException($"The ChannelPortType '{this.ChannelPortType}' is not supported!");
                }


                // Starting already counts as IsActive, which receiveLoopbackDataAsync requires.
                // The loopback loop later switches the status to Started.
                this.OnStatusChanged(RouterStatus.Starting);
                // Host names are resolved before any listener opens, so incoming connections can
                // already be matched against route IPs.
                await this.ResolveRoutesAsync(cancel).ConfigureAwait(false);

                // Executes a stop procedure, e.g. because the local loopback address is busy
                CancellationTokenSource cancelSource = new CancellationTokenSource();
                // The stop trigger fires when either the caller cancels or the router stops itself
                // through Stop or a listener failure. Both loops below share its token.
                this._stopTrigger = CancellationTokenSource.CreateLinkedTokenSource(cancelSource.Token, cancel);

                // tcp connections with network interface addresses
                var handleRemote = this.receiveRemoteAsync("External", this._stopTrigger.Token);
                // Both loops start at once. WhenAll completes only after the remote listeners and
                // the loopback listener have both ended.
                var handleLoopback = this.receiveLoopbackDataAsync("Loopback", this._stopTrigger.Token);

                await Task.WhenAll(handleRemote, handleLoopback).ConfigureAwait(false);

                this.Logger?.LogTrace("Router Finished");
            }
            catch (ThreadAbortException)
            {
                // ThreadAbortException is swallowed after stopping, while every other exception is
                // logged and rethrown.
                this.Stop();
            }
            catch (Exception ex)
            {
                this.Stop();
                this.Logger?.LogError(ex.Message);
                throw;
            }
            finally
            {
                // Runs on every exit path, so the loopback socket is released and Stopped is
                // reported even after a failure.
                this.removeLoopbackSocket();
                this.OnStatusChanged(RouterStatus.Stopped);
            }
        }

        async Task ResolveRoutesAsync(CancellationToken cancel)
        {
            // Only routes with an address that are not yet resolved are looked up. Already
            // resolved or address-less routes are left as they are.
            var routesToResolve = this.AllRoutes.Where(r => !String.IsNullOrEmpty(r.Address) && !r.IsResolved).ToArray();
            Func<string, Task<IPHostEntry>> getHost = (h) => Dns.GetHostEntryAsync(h);

            // All lookups start in parallel. The task array keeps the same order as
            // routesToResolve, which the loop below relies on.
            Task<IPHostEntry>[] tasks = routesToResolve.Select(r => getHost(r.Address)).ToArray();
            try
            {
                // WhenAll rethrows only one failure, but by then every task has finished, so each
                // one's status is checked individually afterwards. With three routes and one
                // unknown host, two routes are resolved and one warning is logged.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this.Logger?.LogTrace(ex.Message);
            }
            for (int i = 0; i < routesToResolve.Length; i++)
            {
                var route = routesToResolve[i];
                if (tasks[i].Status == TaskStatus.RanToCompletion)
                {
                    IPHostEntry entry = tasks[i].Result;
                    route.Resolve(entry);
                    if (this.CanLog(LogLevel.Trace))
                    {
                        this.Logger?.LogTrace($"AmsTcpIpRouter: Route '{route}' Address:{route.Address} resolved!");
                    }
                }
                else
                {
                    this.Logger?.LogWarning($"Couldn't resolve route '{route.Name}' Address:{route.Address}!");
                }
            }
        }

        public void Stop()
        {
            // Only a Started router is stopped. Calls while Starting, Linked or Stopping return
            // without doing anything.
            if (!this.IsRunning) { return; }


            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug("Router stopping");
            }

            this.OnStatusChanged(RouterStatus.Stopping);
            // close all the loop back connections 
            // and ensure that all AdsServers are released (=> unregister server)
            foreach (var key in this._loopbackConnections.Keys)
            {
                // The entry is read before OnUnregisterServer removes it from the dictionary.
                // OnUnregisterServer also releases the port in AmsPortManager and cancels the
                // entry itself.
                TcpClientConnectionInfo info;
                this._loopbackConnections.TryGetValue(key, out info);
                var result = this.OnUnregisterServer((ushort)key.Port);
                if (result.Succeeded() && info != null)
                {
                    info.Cancel();
                }
            }
            // Cancelling the trigger ends the accept loops and every outgoing connection whose
            // token is linked to it. StartAsync then completes.
            this._stopTrigger.Cancel();
            // StartAsync's finally sets Stopped again, which OnStatusChanged ignores because the
            // status does not change.
            this.OnStatusChanged(RouterStatus.Stopped);
            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug("Router stopped!");
            }
        }

        public bool IsRunning
        {
            get { return this._status == RouterStatus.Started; }
        }

        public bool IsActive
        {
            get
            {
                // Every state between starting and stopping counts as active. Only Stopped and any
                // other values not listed here count as inactive.
                switch (this._status)
                {
                    case RouterStatus.Starting:
                    case RouterStatus.Started:
                    case RouterStatus.Linked:
                    case RouterStatus.Stopping:
                        return true;
                    default:
                        return false;
                }
            }
        }

        internal RouteCollection AllRoutes
        {
            get
            {
                // A new collection on every access: static routes first, then dynamic ones.
                // Callers iterate a copy and never the live collections.
                var result = new RouteCollection(this._staticRoutes);
                result.AddRange(this._dynamicRoutes);
                return result;
            }
        }

        /// <summary>
        /// Route Exist whenever at least one corresponding route was found
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="netIds"></param>
        /// <returns></returns>
        internal AdsErrorCode CanCommunicate(IPAddress ip, int port, out List<AmsNetId> netIds)
        {
            // Used for accepted remote sockets. The port is the local endpoint port the connection
            // arrived on, not the peer's port.
            if (null == ip)
            {
                throw new ArgumentNullException(nameof(ip));
            }
            if (this._local == null)
            {
                throw new RouterNotInitializedException();
            }

            AdsErrorCode result = AdsErrorCode.TargetPortNotFound;
            netIds = null;

            // is loop back connection
            if (this.IsAcceptedLoopbackSource(ip, port))
            {
                // A connection from an accepted loopback source speaks only for the local NetId.
                netIds = new List<AmsNetId>() { this._local.NetId };
                result = AdsErrorCode.NoError;
            }
            else
            {
                // Every route listing the peer IP counts. If two routes share an address, both
                // NetIds are returned, and receiveTcpDataAsync uses the first one.
                var rs = this.AllRoutes.Where(r => r.IPAddresses != null && r.IPAddresses.Contains(ip)).ToList();
                if (rs.Any())
                {
                    netIds = rs.Select(r => r.NetId).ToList();
                    result = AdsErrorCode.NoError;
                }
                else
                {
                    if (this.CanLog(LogLevel.Debug))
                    {
                        this.LogInvalidIPAccess(ip, port);
                    }
                }
            }
            return result;
        }

        internal AdsErrorCode CanCommunicate(AmsAddress address)
        {
            if (null == address)
            {
                throw new ArgumentNullException(nameof(address));
            }
            if (this._local == null)
            {
                throw new RouterNotInitializedException();
            }

            // This initial value is always replaced by one of the two branches below.
            AdsErrorCode result = AdsErrorCode.InternalError;
            // is loop back connection
            if (address.NetId.IsSameTarget(this._local.NetId))
            {
                // A local target is reachable only if its exact AMS address has a registered
                // loopback connection.
                result = this.IsRegisteredServer(address) ? AdsErrorCode.NoError : AdsErrorCode.TargetPortNotFound;
            }
            else
            {
                // A remote target needs only a route with a matching NetId. Whether a connection
                // exists is checked later in AmsSendAsync.
                var r = this.AllRoutes.FirstOrDefault(r => r.NetId.IsSameTarget(address.NetId));
                bool canCommunicate = r != null;
                result = canCommunicate ? AdsErrorCode.NoError : AdsErrorCode.TargetMachineNotFound;
            }

            if (result.Failed())
            {
                if (this.CanLog(LogLevel.Debug))
                {
                    this.LogInvalidNetAccess(address.NetId);
                }

            }
            return result;
        }

        public AmsNetId NetId { get { return this._local?.NetId; } }

        void LogInvalidNetAccess(AmsNetId target)
        {
            // Lists every NetId of static and dynamic routes for the warning.
            AmsNetId[] netIds = this.AllRoutes.Select(r => r.NetId).ToArray();
            string netIdsStr = string.Empty;
            if (netIds != null)
            {
                netIdsStr = string.Join(",", netIds);
            }

            this._logger?.LogWarning("Cannot send/receive to/from '{TARGET}'. No valid route registered! Registered AmsNetIds are '{NETIDS}'", target, netIdsStr);
        }

        void LogInvalidIPAccess(IPAddress ip, int port)
        {
            // Flattens all route addresses into one list. Routes without addresses contribute
            // nothing.
            var ips = this.AllRoutes.SelectMany(r => r.IPAddresses != null ? r.IPAddresses : Array.Empty<IPAddress>(), (r, i) => i).ToArray();
            string ipsStr = string.Empty;
            if (ips != null)
            {
                ipsStr = string.Join(",", ips);
            }

            this._logger?.LogWarning("Cannot send/receive to/from '{IP}:{PORT}'. No valid route registered! Registered IPs are '{ips}'", ip, port, ipsStr);
        }


        /// <summary>
        /// Reported to clients that send a get-runtime-type request.
        /// </summary>
        public bool UserModeRuntime => true;

        /// <summary>
        /// Returns the Loopback Server Socket depending on the ChannelPort Setting
        /// Either the LoopbackServerSocket was already created and is returned
        /// or a new LoopbackServerSocket is created.
        /// </summary>
        /// <returns></returns>
        Socket createLoopbackSocket()
        {
            try
            {
                // Creates the socket at most once; later calls return the same instance until
                // removeLoopbackSocket clears it.
                if (this._loopbackServerSocket == null)
                {
                    if (this.CanLog(LogLevel.Debug))
                    {
                        this.Logger?.LogDebug("Creating Loopback Socket ...");
                    }

                    if (this._loopbackServerSocket == null && this.ChannelPortType == ChannelPortType.UnixSocket)
                    {
                        // Try to connect by using Unix Domain Sockets           
                        if (UnixDomainSocketPath != null)
                        {
                            // A Unix domain socket bound to the configured path serves as the
                            // loopback channel.
                            if (this.CanLog(LogLevel.Debug))
                            {
                                this.Logger?.LogDebug("Creating UnixDomainSocketEndPoint ...");
                            }

                            this._loopbackServerSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                            var endpoint = new UnixDomainSocketEndPoint(UnixDomainSocketPath);
                            if (this.CanLog(LogLevel.Debug))
                            {
                                this.Logger?.LogDebug("Binding UnixDomainSocketEndPoint: {EndPoint} ...", endpoint.ToString());
                            }

                            this._loopbackServerSocket.Bind(endpoint);
                            this._loopbackServerSocket.Listen();
                        }
                        else
                        {
                            // change the setting so that UDS will not be used anymore
                            AmsConfiguration.ChannelPortType = ChannelPortType.Loopback;
                            // Without a socket path, both the process-wide setting and this
                            // instance switch to TCP loopback, so the block below creates a TCP
                            // socket in the same call.
                            this._channelPortType = ChannelPortType.Loopback;
                        }
                    }

                    if (this._loopbackServerSocket == null && this.ChannelPortType == ChannelPortType.Loopback)
                    {
                        // Try to connect by using Loopback Socket over TCP        
                        this._loopbackServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        // Binds to the configured loopback IP and port; in external mode that may
                        // be a non-loopback address.
                        IPEndPoint endpoint = new IPEndPoint(this.Loopback, this.LoopbackPort);

                        if (this.CanLog(LogLevel.Debug))
                        {
                            this.Logger?.LogDebug("Binding IPEndPoint: {EndPoint} ...", endpoint.ToString());
                        }

                        // Binding fails if another process already holds the endpoint. The
                        // exception is handled by the catch below.
                        this._loopbackServerSocket.Bind(endpoint);
                        // Start listening
                        this._loopbackServerSocket.Listen(100);
                    }

                    // Reached only if neither branch created a socket.
                    if (this._loopbackServerSocket == null)
                    {
                        throw new NotSupportedException($"Cannot create Loopback Server Socket. The ChannelPortType '{this.ChannelPortType}' is not supported!");
                    }
                }
            }
            catch (Exception ex)
            {

                if (this.CanLog(LogLevel.Error))
                {
                    this.Logger?.LogError(ex, "Cannot create Loopback Server Socket (ChannelPortType: {ChannelPort})", this.ChannelPortType);
                    throw;
                }
            }
            return this._loopbackServerSocket;
        }

        void removeLoopbackSocket()
        {
            // The field is cleared so a later start creates a fresh socket.
            if (this._loopbackServerSocket != null)
            {
                this._loopbackServerSocket.Close();
                this._loopbackServerSocket = null;
            }
        }

        /// <summary>
        /// Runs the accept side of the loopback channel until cancellation or an error.
        /// </summary>
        async Task receiveLoopbackDataAsync(string debugHint, CancellationToken cancel)
        {
            // Needs at least the Starting status, which StartAsync sets before calling this.
            if (!this.IsActive)
            {
                throw new RouterNotStartedException();
            }
            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug("Loopback Listener '{DebugHint}' ({LoopbackIP}:{LoopbackPort}) starting ...", debugHint, this._loopbackIP, this._loopbackPort);
            }
            Socket loopbackSocket = null;
            try
            {


                CancellationTokenSource combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                // The first failure here, such as an endpoint already in use, goes to the general
                // catch, which cancels the stop trigger and so also ends the remote listeners.
                loopbackSocket = this.createLoopbackSocket();

                // Each pass accepts one loopback client: receiveAsync with isLoopback true returns
                // right after handing one socket to a background task, and the loop then accepts
                // the next one.
                while (true)
                {
                    if (cancel.IsCancellationRequested) { break; }
                    EndPoint endPoint = loopbackSocket.LocalEndPoint;
                    if (this.CanLog(LogLevel.Debug))
                    {
                        this.Logger?.LogDebug("Loopback Listener '{DebugHint}' ({ep}) started", debugHint, endPoint);
                    }

                    // Repeated every pass, but only the first call actually changes the status and
                    // raises the event.
                    this.OnStatusChanged(RouterStatus.Started);
                    string tid = $"{debugHint}_{endPoint}";
                    await this.receiveAsync(loopbackSocket, CLIENTPORT_LOOPBACK, true, tid, cancel).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                if (this.CanLog(LogLevel.Debug))
                {
                    this.Logger?.LogDebug("Loopback listener {debugHint}' (Endpoint: {loopbackListener.LocalEndpoint}) received 'Cancel' ...", debugHint, loopbackSocket?.LocalEndPoint);
                }
            }
            catch (Exception ex)
            {
                if (this.CanLog(LogLevel.Error))
                {
                    this.Logger?.LogError(ex, "Exception in Loopback listener '{debugHint}' (Endpoint: {loopbackListener.LocalEndpoint})", debugHint, loopbackSocket?.LocalEndPoint);
                }

                // Any listener failure stops the whole router through the shared trigger.
                this._stopTrigger.Cancel();
            }
            finally
            {
                // Stopping is reported whenever this listener ends, including a normal
                // cancellation.
                this.OnStatusChanged(RouterStatus.Stopping);
                // e.g. it was canceled, as the host is shutting down
                // cleanup connections on server side
                string ep = loopbackSocket?.LocalEndPoint?.ToString();
                // This is the same instance as _loopbackServerSocket, which removeLoopbackSocket
                // closes again when StartAsync ends.
                loopbackSocket?.Close();
                this.Logger?.LogInformation("Loopback listener '{Hint}' (Endpoint: {x}) stopped!", debugHint, ep);
            }
        }

        public RouterStatus RouterStatus { get => this._status; }

        public event EventHandler<RouterStatusChangedEventArgs> RouterStatusChanged;
        /// <summary>
        /// Assigns the status and raises RouterStatusChanged synchronously on the calling thread,
        /// but only when the value actually changes.
        /// </summary>
        private void OnStatusChanged(RouterStatus status)
        {

            if (this._status != status)
            {
                this._status = status;
                this.Logger?.LogInformation($"AmsTcpIpRouter Status changed to '{status}'");
                if (this.RouterStatusChanged != null)
                {
                    this.RouterStatusChanged(this, new RouterStatusChangedEventArgs(status));
                }
            }
        }


        /// <summary>
        /// Registers a port-connect request from a loopback client, adding a second connection
        /// entry that shares the client's socket.
        /// </summary>
        bool OnRegisterServer(TcpClientConnectionInfo info, ushort requestedPort, out AdsErrorCode errorCode, out AmsAddress address)
        {
            if (null == info)
            {
                throw new ArgumentNullException(nameof(info));
            }
            if (null == this._local)
            {
                throw new RouterNotInitializedException();
            }
            if (info.Socket == null)
            {
                throw new RouterNotStartedException();
            }

            // Asks AmsPortManager for the requested port. port receives the AMS port that was
            // tried, which goes into the address or the warning.
            var free = AmsPortManager.TryOccupyPort(requestedPort, out var port);

            errorCode = AdsErrorCode.NoError;
            AmsAddress result = AmsAddress.Empty;

            if (free)
            {
                errorCode = AdsErrorCode.NoError;
                result = new AmsAddress(this._local.NetId, port);
                if (this.CanLog(LogLevel.Trace))
                {
                    this.Logger?.LogTrace($"Port '{port}' occupied!");
                }
            }
            else
            {
                // An occupied port yields an empty address and RouterPortAlreadyInUse. Both go
                // back to the client in the port-connect response.
                errorCode = AdsErrorCode.RouterPortAlreadyInUse;
                this.Logger?.LogWarning($"Port '{port}' is already in use. Returning Error Code '{errorCode}'");
                result = AmsAddress.Empty;
            }

            if (free)
            {
                var senderCancelSource = new CancellationTokenSource();
                // The new entry reuses the client's socket but gets its own cancel source.
                // Cancelling it on port close does not cancel the CLIENTPORT_LOOPBACK entry for
                // the same socket.
                var clientInfo = new TcpClientConnectionInfo(result);
                clientInfo.SetClient(info.Socket, senderCancelSource);
                clientInfo.SetActive();

                // If the address is already a key, the existing entry stays and this new one is
                // not stored, while free still reports success.
                var b = this._loopbackConnections.TryAdd(result, clientInfo);

                this.Logger?.LogDebug($"OnRegisterServer AdsServer Address '{result}' registered at loopback connections (TcpConnection: {clientInfo.Dump()})!");
            }
            address = result;
            return free;
        }

        /// <summary>
        /// Reverses OnRegisterServer: removes the loopback entry, cancels it and releases the port.
        /// </summary>
        AdsErrorCode OnUnregisterServer(ushort port)
        {
            if (this._local == null)
            {
                throw new RouterNotInitializedException();
            }

            AdsErrorCode ret = AdsErrorCode.RouterNotRegistered;
            // The key is built from this router's NetId, so it matches only entries registered
            // under that NetId.
            var address = new AmsAddress(this.NetId, port);
            var removed = this._loopbackConnections.TryRemove(address, out var info);
            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug($"OnUnregisterServer AdsServer Address '{address}' unregistered at loopback connections (TcpConnection: {info?.Dump()})!");
            }

            info?.Cancel();
            // The result depends only on the port release. A missing dictionary entry is logged
            // but still yields NoError if the port manager released the port.
            var released = AmsPortManager.ReleasePort(port);
            if (released)
            {
                ret = AdsErrorCode.NoError;
            }

            if (info != null)
            {
                if (this.CanLog(LogLevel.Information))
                {
                    this.Logger?.LogInformation($"OnUnregisterServer AdsServer (Addr: {address}) with Port: '{port}' unregistered (TcpConnection: {info.Dump()}, {this._loopbackConnections.Count} loopback connections left)!");
                }
            }
            else if (this.CanLog(LogLevel.Error))
            {
                this.Logger?.LogError($"OnUnregisterServer Cannot unregister AdsServer Port '{port}'. No loopback connection registered ({this._loopbackConnections.Count} loopback connections left)!");
            }
            return ret;
        }


        private async Task<AdsErrorCode> AmsRequestAsync(AmsCommand packet, CancellationToken cancel)
        {
            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug("Sending AmsRequestAsync: {Dump}", packet.Dump());
            }

            // Routing is decided inside AmsSendAsync from the header's target. The sender port is
            // passed along from the header.
            return await this.AmsSendAsync((ushort)packet.Header.Sender.Port, packet, cancel).ConfigureAwait(false);
        }

        private async Task<AdsErrorCode> AmsResponseAsync(AmsCommand packet, CancellationToken cancel)
        {
            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug("Sending AmsResponseAsync: {Dump}", packet.Dump());
            }
            // Responses take the same path as requests. AmsSendAsync skips the route check for
            // them and refuses to open new remote connections for them.
            return await this.AmsSendAsync((ushort)packet.Header.Sender.Port, packet, cancel).ConfigureAwait(false);
        }

        private async Task<AdsErrorCode> AmsErrorResponse(AmsHeader request, AdsErrorCode error, CancellationToken cancel)
        {
            // The error response is built from the request header and the error code, then sent
            // like any other response.
            AmsErrorResponse packet = new AmsErrorResponse(request, error);
            this.Logger?.LogWarning("Sending AmsErrorResponse: " + packet.Dump());

            return await this.AmsResponseAsync(packet, cancel).ConfigureAwait(false);
        }

        void OnReceiveError(AdsErrorCode errorCode, AmsCommand command)
        {
            this.Logger?.LogWarning("AmsTcpIpRouter:OnReceiveError AdsServer Port '{Port}' ErrorCode: {Error}, {Command}", s_port, errorCode, command.Dump());
        }

        string Dump()
        {
            return $"{this.GetType().Name} (NetId:{this.NetId}, LoopbackEndpoint:{this.Loopback}:{this.LoopbackPort}, ExternalPort:{this._tcpIpPort})";
        }

        /// <summary>
        /// TCP connections to remote (=those which are not Loopback)
        /// </summary>
        /// <param name="debugHint"></param>
        /// <param name="cancel"></param>
        /// <returns></returns>
        private async Task receiveRemoteAsync(string debugHint, CancellationToken cancel)
        {
            // Both checks mean this only works after Init and from inside StartAsync, which
            // creates the stop trigger.
            if (this._local == null)
            {
                throw new RouterNotInitializedException();
            }
            if (this._stopTrigger == null)
            {
                throw new RouterNotStartedException();
            }

            // A fresh list each start, so listeners from an earlier run are never reused.
            this._remoteListeners = new List<TcpListener>();
            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug("Starting remote listeners for '" + debugHint + "' ...");
            }

            try
            {
                // all other addresses (except loopback
                if (this._local.IPAddresses != null)
                {
                    // Tries each local address independently. A bind failure on one address is
                    // logged and the others still get listeners.
                    foreach (var adr in this._local.IPAddresses)
                    {
                        if (this.CanLog(LogLevel.Debug))
                        {
                            this.Logger?.LogDebug($"Starting remote listening on {adr}:{this._tcpIpPort}, DebugHint: {debugHint}");
                        }

                        TcpListener listener = null;
                        try
                        {
                            // Every listener uses the same external TCP port on its own address.
                            listener = new TcpListener(adr, this._tcpIpPort);
                            // Start listening
                            listener.Start();
                            this._remoteListeners.Add(listener);
                        }
                        catch (SocketException ex)
                        {
                            if (this.CanLog(LogLevel.Error))
                            {
                                var msg = $"Could not connect to Adapter IP: '{adr}', TCP Port '{this._tcpIpPort:x}' (ErrorCode: {ex.ErrorCode}, {ex.SocketErrorCode} {ex.Message}, DebugHint: {debugHint}). Please check that no other Software is listening to this port!";
                                this.Logger?.LogError(msg);
                                switch (ex.SocketErrorCode)
                                {
                                    // For an address already in use, active TCP connections on
                                    // that endpoint are logged to help find the process holding
                                    // the port.
                                    case SocketError.AddressAlreadyInUse:
                                        this.LogOpenPorts(adr, this._tcpIpPort, LogLevel.Error);
                                        this.Logger?.LogError("Use 'netstat -ano | findstr :<Port>; tasklist | findstr <PID>' to find the Process");
                                        break;
                                }
                            }
                        }
                    }
                }

                // Numbers the listeners 1, 2, 3 in list order. Each number becomes the sender AMS
                // port of connections accepted on that listener.
                ushort portCounter = 0;
                if (this._remoteListeners.Count > 0)
                {
                    try
                    {
                        Task[] tasks = new Task[this._remoteListeners.Count];
                        for (int i = 0; i < this._remoteListeners.Count; i++)
                        {
                            TcpListener remListener = this._remoteListeners[i];
                            var tid = $"{debugHint}_{remListener.LocalEndpoint}";

                            if (this.CanLog(LogLevel.Information))
                            {
                                this.Logger?.LogInformation($"Listening to external Endpoint: {remListener.LocalEndpoint} (DebugHint: {tid}).");
                            }

                            // Runs on the listener's underlying socket. With isLoopback false,
                            // receiveAsync keeps accepting until cancelled.
                            tasks[i] = this.receiveAsync(remListener.Server, ++portCounter, false, tid, cancel);
                        }

                        // Wait for all tasks to complete.
                        Task finished = Task.WhenAll(tasks);
                        // The accept loops end only on cancellation or error, so this await
                        // normally lasts until the router stops.
                        await finished.ConfigureAwait(false);


                        if (this.CanLog(LogLevel.Information))
                        {
                            this.Logger?.LogInformation("Finishing Listening on " + this.Dump());
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        if (this.CanLog(LogLevel.Debug))
                        {
                            this.Logger?.LogDebug("Operation Cancelled. Disconnect (" + debugHint + ") ...)");
                        }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        this.Logger?.LogError(ex, "Error on listening to remote listeners");
                        this._stopTrigger.Cancel();
                        throw;
                    }
                }
                else
                {
                    // With no listener bound, this logs and returns normally without cancelling
                    // the stop trigger, so the loopback side keeps running on its own.
                    this.Logger?.LogError("Couldn't establish any TcpLister for '{Hint}'. Please check network parametrization!", debugHint);
                }
            }
            catch (Exception)
            {
                // Any failure here cancels the shared trigger so the loopback listener stops as
                // well, then propagates to StartAsync.
                this._stopTrigger.Cancel();
                throw;
            }
            finally
            {
                // Runs on every exit path, so all bound ports are released before the list is
                // cleared.
                foreach (TcpListener remListener in this._remoteListeners)
                {
                    if (this.CanLog(LogLevel.Information))
                    {
                        this.Logger?.LogInformation($"Finishing listening on (external) Endpoint: {remListener.LocalEndpoint}");
                    }
                    remListener.Server.Close();
                    remListener.Stop();
                }
                this._remoteListeners.Clear();
            }
        }

        void LogOpenPorts(IPAddress ip, int tcpIpPort, LogLevel level)
        {
            if (this.CanLog(level))
            {
                // Lists current TCP connections machine-wide and logs those whose local endpoint
                // matches the given IP and port.
                IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
                TcpConnectionInformation[] connections = properties.GetActiveTcpConnections();
                foreach (TcpConnectionInformation info in connections)
                {
                    if (info.LocalEndPoint.Address.Equals(ip) && info.LocalEndPoint.Port == tcpIpPort)
                    {
                        this.Logger?.Log(level, "LocalEndPoint '{Address}' is used (ConnectionState: {State})", info.LocalEndPoint, info.State);
                    }
                }
            }
        }

        bool IsLoopbackConnection(TcpClientConnectionInfo info)
        {
            return info.IsLoopback;
        }

        bool IsLoopbackConnection(TcpClient client)
        {
            var socket = client.Client;
            return this.IsLoopbackConnection(socket);
        }

        /// <summary>
        /// For TCP, a socket is loopback only if its local endpoint equals the configured loopback
        /// IP and port. On the Unix socket channel, every socket counts as loopback.
        /// </summary>
        bool IsLoopbackConnection(Socket socket)
        {
            bool result = false;

            if (this.ChannelPortType == ChannelPortType.Loopback)
            {
                IPEndPoint local = socket.LocalEndPoint as IPEndPoint;
                IPEndPoint remote = socket.RemoteEndPoint as IPEndPoint;

                SocketAddress l2 = local.Serialize();

                result = local.Address.Equals(this._loopbackIP) && local.Port == this._loopbackPort;        
                return result;
            }
            else if (this.ChannelPortType == ChannelPortType.UnixSocket)
            {
                UnixDomainSocketEndPoint local = socket.LocalEndPoint as UnixDomainSocketEndPoint;

                SocketAddress l2 = local.Serialize();

                result = true;
            }
            return result;
        }

        /// <summary>
        /// Compares NetIds only, ignoring the port. It returns false before Init has set a NetId.
        /// </summary>
        bool IsLoopbackConnection(AmsAddress address)
        {
            if (null == this.NetId)
            {
                return false;
            }
            var result = AmsNetId.IsSameTarget(address.NetId, this.NetId);
            return result;
        }


        /// <summary>
        /// Decides whether a peer connecting over TCP counts as a local client; the port must
        /// always equal the loopback port.
        /// </summary>
        bool IsAcceptedLoopbackSource(IPAddress source, int port)
        {
            var result = false;
            bool useLoopbackInternal = IPAddress.IsLoopback(this._loopbackIP);
            if (useLoopbackInternal)
            {
                result = IPAddress.IsLoopback(source) && port == this._loopbackPort;
            }
            else
            {
                result = this._loopbackIP.Equals(source) && port == this._loopbackPort;
                if (!result)
                {
                    if (this._acceptedLoopbackNetwork != null)
                    {
                        result = this._acceptedLoopbackNetwork.Value.Contains(source) && port == this._loopbackPort;
                    }
                }
                if (!result)
                {
                    if (this._acceptedLoopbackIPs != null)
                    {
                        result = this._acceptedLoopbackIPs.Contains(source) && port == this._loopbackPort;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads frames from one connection until the stream ends or its cancel source fires, and
        /// returns NoError or InternalError.
        /// </summary>
        async Task<AdsErrorCode> receiveAsync(TcpClientConnectionInfo info, bool isLoopback, string debugHint)
        {
            AdsErrorCode ret = AdsErrorCode.NoError;
            var stream = info.Socket;
            // The connection must already hold a socket and cancel source, as SetClient provides.
            if (stream == null || info.CancelSource == null)
            {
                throw new RouterNotStartedException();
            }
            // The connection's own token ends this loop. Since those sources are linked to the
            // listener or stop-trigger token, a router stop also ends it.
            var combinedCancel = info.CancelSource.Token;
            int receivedCounter = 0;
            int sendCounter = 0;
            int totalRead = 0;
            int totalWrite = 0;
            var endPointSpec = stream.RemoteEndPoint?.ToString();

            if (this.CanLog(LogLevel.Debug))
            {
                var le = stream.LocalEndPoint;
                var re = stream.RemoteEndPoint;
                this.Logger?.LogDebug("ReceiveAsync 'Hint: {Hint}' RemoteEndPoint: {EndPoint} started", debugHint, endPointSpec);
            }
            // The async handler is wrapped in an Action that waits for it, so frames are handled
            // one after another and exceptions thrown inside it reach the try block below.
            Func<TcpFrame, Task> handleFrame = async (packet) =>
            {
                // Frames with an unhandled flag, or port connect or close frames on a non-loopback
                // connection, fall through without any reply.
                AdsErrorCode result = (AdsErrorCode)(-1);
                // Marks the connection as recently used for every frame, whatever its type.
                info.SetActive();
                totalRead += packet.MarshalSize;
                if (packet.Flags == AmsTcpHeaderFlags.Command)
                {
                    // Only command frames are decoded as AMS commands; the other frame types are
                    // control requests answered directly.
                    AmsCommandFrameMarshaller.Unmarshal(packet.Data, out var command);
                    var ec = await this.onCommandReceived(command, info, debugHint, receivedCounter, sendCounter, combinedCancel).ConfigureAwait(false);
                    result = ec;

                    if (result.Succeeded())
                    {
                        // Counts only commands forwarded successfully. The byte total uses the
                        // marshalled size of the command.
                        sendCounter++;
                        totalWrite += AmsCommandFrameMarshaller.MarshalSize(command);
                    }
                }
                else if (packet.Flags == AmsTcpHeaderFlags.AmsTcpGetLocalNetIdRequest)
                {
                    var ec = await this.onGetNetIdRequest((TcpGetNetIdRequestFrame)packet, info, combinedCancel).ConfigureAwait(false);
                    result = ec;
                }
                else if (packet.Flags == AmsTcpHeaderFlags.AmsTcpPortConnectRequest && info.IsLoopback)
                {
                    var ec = await this.onPortConnectRequest((TcpPortConnectRequestFrame)packet, info, combinedCancel).ConfigureAwait(false);
                    result = ec;
                }
                else if (packet.Flags == AmsTcpHeaderFlags.AmsTcpPortCloseRequest && info.IsLoopback)
                {
                    var ec = await this.onPortCloseRequest((TcpPortCloseRequestFrame)packet, info, combinedCancel).ConfigureAwait(false);
                    result = ec;
                }
                else if (packet.Flags == AmsTcpHeaderFlags.AmsTcpGetRuntimeTypeRequest)
                {
                    var ec = await this.onGetRuntimeTypeRequest((TcpGetRuntimeTypeRequestFrame)packet, info, combinedCancel).ConfigureAwait(false);
                    result = ec;
                }
            };
            Action<TcpFrame> act = (packet) => handleFrame(packet).GetAwaiter().GetResult();

            // The observable produces the TCP frames read from this connection's socket.
            IObservable<TcpFrame> frames = AmsFrameObservable.Create(info, debugHint, this._logger);
            try
            {
                // Completes when the frame sequence ends, for example when the peer disconnects,
                // or throws when the token is cancelled.
                var forEach = frames.ForEachAsync(act, combinedCancel);
                await forEach.ConfigureAwait(false);
            }
            catch (TaskCanceledException ex)
            {
                if (this.CanLog(LogLevel.Information))
                {
                    this.Logger?.LogInformation(ex.Message);
                }
                ret = AdsErrorCode.NoError;
            }
            catch (Exception ex)
            {
                if (this.CanLog(LogLevel.Error))
                {
                    this.Logger?.LogError(ex.Message);
                }
                ret = AdsErrorCode.InternalError;
            }

            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug("ReceiveAsync 'Hint: {Hint}' RemoteEndPoint: {EndPoint} finished with ErrorCode: {ErrorCode} (Received:{Received}, Send:{Send}, TotalRead:{TotalRead}, TotalWrite:{TotalWrite})!"
                    , debugHint, endPointSpec, ret, receivedCounter, sendCounter, totalRead, totalWrite);
            }

            return ret;
        }

        /// <summary>
        /// Answers a NetId request with this router's NetId on the same connection. It is allowed
        /// on loopback and remote connections alike.
        /// </summary>
        async Task<AdsErrorCode> onGetNetIdRequest(TcpGetNetIdRequestFrame frame, TcpClientConnectionInfo info, CancellationToken cancel)
        {
            if (this.NetId == null)
            {
                throw new RouterNotInitializedException();
            }
            if (this.CanLog(LogLevel.Information))
            {
                this.Logger?.LogInformation($"Requests NetId (will be '{this.NetId}')");
            }

            TcpGetNetIdResponseFrame getNetIdResponse = new TcpGetNetIdResponseFrame(this.NetId);
            var ret = await this.writeTcpFrameAsync(getNetIdResponse, info, cancel).ConfigureAwait(false);
            if (this.CanLog(LogLevel.Information))
            {
                this.Logger?.LogInformation($"Responded with NetId '{this.NetId}')");
            }

            if (ret != AdsErrorCode.NoError)
            {
                if (this.CanLog(LogLevel.Error))
                {
                    this.Logger?.LogError($"Request for AmsNetId failed with: '{ret}'");
                }
            }
            return ret;
        }


        /// <summary>
        /// Reports the runtime type, here always a user-mode runtime.
        /// </summary>
        async Task<AdsErrorCode> onGetRuntimeTypeRequest(TcpGetRuntimeTypeRequestFrame frame, TcpClientConnectionInfo info, CancellationToken cancel)
        {
            if (this.CanLog(LogLevel.Information))
            {
                this.Logger?.LogInformation($"Requests GetRuntimeType (will be '{this.UserModeRuntime}'");
            }

            TcpGetRuntimeTypeResponseFrame getNetIdResponse = new TcpGetRuntimeTypeResponseFrame(this.UserModeRuntime);
            var ret = await this.writeTcpFrameAsync(getNetIdResponse, info, cancel).ConfigureAwait(false);
            if (this.CanLog(LogLevel.Information))
            {
                this.Logger?.LogInformation($"Responded with GetRuntimeType'{this.UserModeRuntime}')");
            }

            if (ret != AdsErrorCode.NoError)
            {
                if (this.CanLog(LogLevel.Error))
                {
                    this.Logger?.LogError($"Request GetRuntimeType failed with: '{this.UserModeRuntime}'");
                }
            }
            return ret;
        }

        /// <summary>
        /// Handles a loopback client asking for an AMS port.
        /// </summary>
        async Task<AdsErrorCode> onPortConnectRequest(TcpPortConnectRequestFrame frame, TcpClientConnectionInfo info, CancellationToken cancel)
        {
            AdsErrorCode result = (AdsErrorCode)(-1);
            AmsAddress address = AmsAddress.Empty;
            // The registration outcome and the assigned address are sent back inside the response
            // frame.
            var b = this.OnRegisterServer(info, frame.Port, out result, out address);
            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug("PortConnect request Port '{0}' (RegisteredAddress: '{1}'", frame.Port, address);
            }

            TcpPortConnectResponseFrame portConnectResponseFrame = new TcpPortConnectResponseFrame(result, address);

            var ret = await this.writeTcpFrameAsync(portConnectResponseFrame, info, cancel).ConfigureAwait(false);
            // From here on, result reflects only the write of the response, so a refused port
            // whose error response was delivered is logged as success.
            result = ret;

            if (result.Succeeded() && this.CanLog(LogLevel.Information))
            {
                this.Logger?.LogInformation("Port connected ('{Address}') successfully!", address);
            }

            if (result.Failed() && this.CanLog(LogLevel.Warning))
            {
                this.Logger?.LogWarning("PortConnect request for Port '{Port}', Address: {Address} failed with ErorCode: '{ErrorCode}'", frame.Port, address, result);
            }

            return result;
        }

        /// <summary>
        /// Handles a loopback client releasing its AMS port.
        /// </summary>
        async Task<AdsErrorCode> onPortCloseRequest(TcpPortCloseRequestFrame frame, TcpClientConnectionInfo info, CancellationToken cancel)
        {
            AmsAddress address = new AmsAddress(AmsNetId.Local, frame.Port);

            TcpClientConnectionInfo registeredInfo;
            // The entry is fetched before OnUnregisterServer removes it, because the close
            // response must still be written over that connection.
            var loopbackFound = this._loopbackConnections.TryGetValue(address, out registeredInfo);

            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug($"PortClose request of Address '{address}' (LoopbackFound: {loopbackFound})");
            }

            AdsErrorCode result = this.OnUnregisterServer(frame.Port);
            // The response goes out before the entry's cancel source fires. Without an entry,
            // InternalError is returned and no response is sent.
            if (loopbackFound)
            {
                var r2 = await this.onPortCloseResponse(result, registeredInfo, cancel);
                result = r2;
                registeredInfo.Cancel();
            }
            else
            {
                result = AdsErrorCode.InternalError;
            }

            if (result.Succeeded())
            {
                if (this.CanLog(LogLevel.Information))
                {
                    this.Logger?.LogInformation("Port closed (Port '{Port}', Address: '{Address}')", frame.Port, address);
                }
            }
            else if (this.CanLog(LogLevel.Error))
            {
                this.Logger?.LogError("AmsNetId: {NetId} Port: {Port} close response failed with {ErrorCode}!", address.NetId, address.Port, result);
            }

            return result;
        }


        async Task<AdsErrorCode> onPortCloseResponse(AdsErrorCode errorCode, TcpClientConnectionInfo info, CancellationToken cancel)
        {
            // Returned when the socket is gone or disconnected, in which case no response is
            // written.
            AdsErrorCode finalResult = AdsErrorCode.PortNotConnected;
            TcpPortCloseResponseFrame response = new TcpPortCloseResponseFrame(errorCode);

            var socket = info.Socket;
            if (socket != null && socket.Connected)
            {
                var ret = await this.writeTcpFrameAsync(response, info, cancel).ConfigureAwait(false);
                finalResult = ret;
            }
            return finalResult;
        }


        /// <summary>
        /// Forwards a command arriving from a remote system to the local client registered under
        /// the exact target address.
        /// </summary>
        async Task<AdsErrorCode> onCommandReceivedFromRemoteAsync(AmsCommand command, TcpClientConnectionInfo sender, string debugHint, int receivedCounter, int sendCounter, CancellationToken combinedCancel)
        {
            var ret = (AdsErrorCode)(-1);
            // The counter is a local copy, so the increment shows only in this call's log lines.
            receivedCounter++;

            AmsAddress source = command.Header.Sender;
            AmsAddress target = command.Header.Target;

            var isLoopback = this.IsLoopbackConnection(target);

            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug("onCommandReceivedFromRemote Command: {Command}, (Hint: {Hint})", command.Dump(), sender.DebugHint);
            }

            TcpClientConnectionInfo destination;
            // found target in loop back adresses?
            if (this._loopbackConnections.TryGetValue(target, out destination))
            {
                if (command.Header.ErrCode != 0)
                {
                    this.Logger?.LogWarning("REC:{Command} (Sender{Sender}, CNT:{Counter})", command.Dump(), sender.Dump(), receivedCounter);
                }
                else if (this.CanLog(LogLevel.Debug))
                {
                    this.Logger?.LogDebug("REC:{Command} (Sender{Sender}, CNT:{Counter})", command.Dump(), sender.Dump(), receivedCounter);
                }

                // The command is re-wrapped in a TCP frame and written raw to the client's stream
                // under that client's cancel token.
                TcpAmsCommandFrame frame = new TcpAmsCommandFrame(command);

                var buffer = frame.GetBytes();
                Exception ex = null;

                int ec = 0; // =0 nothing, =1 ioex, =2 other exception 
                try
                {
                    if (destination == null) { throw new RouterPipeException(); }
                    var socket = destination.Socket;
                    if (socket == null) { throw new RouterPipeException(); }

                    var stream = destination.GetStream();
                    await stream.WriteAsync(buffer, 0, buffer.Length, destination.CancelSource.Token).ConfigureAwait(false);
                    if (command.Header.ErrCode > 0)
                    {
                        this.Logger?.LogWarning("REC:{Command} (Sender:{Sender}, Receiver:{Receiver}, Count:{Received}", command.Dump(), sender.Dump(), destination.Dump(), receivedCounter);
                    }
                    else if (this.CanLog(LogLevel.Debug))
                    {
                        this.Logger?.LogDebug("REC:{Command} (Sender:{Sender}, Receiver:{Receiver}, Count:{Received}", command.Dump(), sender.Dump(), destination.Dump(), receivedCounter);
                    }
                    ret = AdsErrorCode.NoError;
                }
                catch (IOException ioex)
                {
                    ex = ioex;
                    ec = 1;
                }
                catch (Exception ex2)
                {
                    ex = ex2;
                    ec = 2;
                }
                switch (ec)
                {
                    // A failed write, whether I/O or any other error, unregisters the target port
                    // and answers a request with ClientPortNotOpen. A failed response is only
                    // logged.
                    case 1:
                        var ioex = (IOException)ex;

                        this.Logger?.LogError($"Cannot send data to target '{destination.Dump()}' (Command: {command.Dump()}, Error: {ioex.Message})");
                        ret = AdsErrorCode.ClientPortNotOpen;
                        this.OnUnregisterServer((ushort)command.Header.Target.Port);

                        if (command.Header.IsRequest)
                        {
                            await this.AmsErrorResponse(command.Header, ret, combinedCancel).ConfigureAwait(false);
                        }
                        break;
                    case 2:
                        var ex2 = ex;

                        this.Logger?.LogError($"Cannot send data to target '{destination.Dump()}' (Command: {command.Dump()}, Error: {ex2.Message})");
                        ret = AdsErrorCode.ClientPortNotOpen;
                        this.OnUnregisterServer((ushort)command.Header.Target.Port);

                        if (command.Header.IsRequest)
                        {
                            await this.AmsErrorResponse(command.Header, ret, combinedCancel).ConfigureAwait(false);
                        }
                        break;
                }
            }
            else
            {
                // With no registered client for the target, requests get TargetPortNotFound as an
                // error response and responses are dropped after the warning.
                ret = AdsErrorCode.TargetPortNotFound;
                if (this.Logger != null && this.Logger.IsEnabled(LogLevel.Warning))
                {
                    var targetsStr = from k in this._loopbackConnections.Keys
                                     select $"{k.ToString()}";

                    var strTargets = string.Join(",", targetsStr);
                    this.Logger?.LogWarning("AdsServer Pipe for Target '{0}' not found (available: {1}). Response with '{2}'", target, strTargets, ret);
                }

                if (command.Header.IsRequest)
                {
                    await this.AmsErrorResponse(command.Header, ret, combinedCancel).ConfigureAwait(false);
                }
            }
            return ret;
        }

        /// <summary>
        /// Routes a command from a local client to its destination through AmsSendAsync.
        /// </summary>
        async Task<AdsErrorCode> onCommandReceivedFromLoopbackAsync(AmsCommand command, TcpClientConnectionInfo sender, string debugHint, int receivedCounter, int sendCounter, CancellationToken combinedCancel)
        {
            AmsAddress source = command.Header.Sender;
            AmsAddress target = command.Header.Target;
            var isResponse = command.IsResponse;

            var isLoopback = this.IsLoopbackConnection(target);

            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug("onCommandReceivedFromLoopback Command: {Command} (Hint: {Hint})", command.Dump(), sender.DebugHint);
            }

            var ret = AdsErrorCode.DeviceNotFound;
            receivedCounter++;

            // Requests must target a known route or a registered local port. Responses skip that
            // check here.
            if (command.IsRequest)
            {
                ret = this.CanCommunicate(target);
            }
            else
            {
                ret = AdsErrorCode.NoError;
            }

            // On success, the command is sent with its source port as sender port, whether the
            // target is another local client or a remote system.
            if (ret.Succeeded())
            {
                // Internal Loopback connection to other than Port 65535: e.g. NC-PLC Runtime
                ret = await this.AmsSendAsync((ushort)source.Port, command, combinedCancel).ConfigureAwait(false);
            }
            else
            {
                // check if we are allowed to        
                if (command.Header.IsRequest)
                {
                    // Lists the known route NetIds and the local NetId in the warning before
                    // rejecting the request.
                    var routes = string.Join(",", this.AllRoutes.Select(r => r.NetId.ToString()));
                    var localRoutes = string.Join(",", new string[] { this._local.NetId.ToString() });

                    var rejectText = $"Cannot handle request from target '{target}' (Valid Remotes: {routes}, Locals: {localRoutes}), responding with ErrorResponse: {ret}";
                    this.Logger?.LogWarning(rejectText);
                    await this.AmsErrorResponse(command.Header, ret, combinedCancel).ConfigureAwait(false);
                }
                else
                {
                    this.Logger?.LogWarning("Ignoring Loopback response. Not a registered target {Dump} ({Error})", command.Dump(), ret);
                }
            }
            return ret;
        }

        /// <summary>
        /// The connection kind, fixed when it was accepted, decides which path handles the command.
        /// </summary>
        async Task<AdsErrorCode> onCommandReceived(AmsCommand command, TcpClientConnectionInfo sender, string debugHint, int receivedCounter, int sendCounter, CancellationToken combinedCancel)
        {
            AdsErrorCode result = AdsErrorCode.InvalidAmsNetId;

            if (sender.IsLoopback)
            {
                var r2 = await this.onCommandReceivedFromLoopbackAsync(command, sender, debugHint, receivedCounter, sendCounter, combinedCancel).ConfigureAwait(false);
                result = r2;
            }
            else
            {
                var r2 = await this.onCommandReceivedFromRemoteAsync(command, sender, debugHint, receivedCounter, sendCounter, combinedCancel).ConfigureAwait(false);
                result = r2;
            }

            return result;
        }

        /// <summary>
        /// Receives data on an accepted TCP connection and registers it as loopback or remote connection
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="senderAmsPort"></param>
        /// <param name="isLoopback"></param>
        /// <param name="debugHint"></param>
        /// <param name="socketCancelSource"></param>
        async Task receiveTcpDataAsync(Socket socket, ushort senderAmsPort, bool isLoopback, string debugHint, CancellationTokenSource socketCancelSource)
        {
            // Tracks whether this call stored its connection, so the finally block removes only an
            // entry it added itself.
            bool added = false;

            AdsErrorCode ecResult = AdsErrorCode.NoError;
            List<AmsNetId> netIds;
            IPEndPoint localEndPoint;
            if (!isLoopback)
            {
                localEndPoint = (IPEndPoint)socket.LocalEndPoint;
                var remoteEndPoint = (IPEndPoint)socket.RemoteEndPoint;
                // Remote peers are checked by their IP address against route addresses or the
                // accepted loopback sources. An unknown peer ends up in the warning branch at the
                // bottom.
                ecResult = this.CanCommunicate(remoteEndPoint.Address, localEndPoint.Port, out netIds);
            }
            else
            {
                localEndPoint = null;
                // A loopback socket always speaks for the local NetId.
                netIds = new List<AmsNetId>() { this._local.NetId };
            }

            if (ecResult.Succeeded())
            {
                // The sender address is the first matching NetId plus the listener's port: 1, 2
                // and so on for remote listeners, CLIENTPORT_LOOPBACK for loopback.
                AmsNetId netId = netIds.First();
                AmsAddress senderAddress = new AmsAddress(netId, senderAmsPort);

                TcpClientConnectionInfo sender = new TcpClientConnectionInfo(senderAddress);

                try
                {
                    sender.SetClient(socket, socketCancelSource);
                    added = false;

                    AdsErrorCode ret = AdsErrorCode.InternalError;
                    if (isLoopback)
                    {
                        // All loopback sockets share the key (local NetId, CLIENTPORT_LOOPBACK). A
                        // second socket accepted while an entry exists is not stored but is still
                        // served.
                        added = this._loopbackConnections.TryAdd(senderAddress, sender);
                        if (this.CanLog(LogLevel.Information))
                        {
                            this.Logger?.LogInformation("AdsServer '{Sender}' registered at LoopbackConnections ({Connection}, Hint: {Hint})!", senderAddress, sender.Dump(), debugHint);
                        }
                    }
                    else
                    {
                        var isSubAddress = senderAddress.NetId.IsSubAddress;
                        // A remote sender with a sub address is refused.
                        if (isSubAddress)
                        {
                            // Returning here skips the receive loop. The finally block still runs
                            // but removes nothing because added is false.
                            this.Logger?.LogError("Address '{Sender}' shouldn't register on RemoteConnections (TcpConnection: {Connection})!", senderAddress, sender.Dump());
                            return;
                        }
                        // Keyed by NetId alone. A second connection from the same NetId is not
                        // stored while the first entry exists.
                        added = this._remoteConnections.TryAdd(senderAddress.NetId, sender);
                        if (this.CanLog(LogLevel.Debug))
                        {
                            this.Logger?.LogInformation("AdsServer '{Sender}' registered on RemoteConnections (TcpConnection: {Connection} Hint: {Hint})!", senderAddress, sender.Dump(), debugHint);
                        }
                    }
                    ret = AdsErrorCode.NoError;

                    // Blocks for the lifetime of the connection. The entries are removed only
                    // after it returns.
                    var ecReceive = await this.receiveAsync(sender, isLoopback, debugHint).ConfigureAwait(false);
                    ret = ecReceive;
                }
                catch (OperationCanceledException ex)
                {
                    this.Logger?.LogInformation(ex.Message);
                    return;
                }
                catch (Exception ex)
                {
                    if (this.CanLog(LogLevel.Error))
                    {
                        this.Logger?.LogError(ex, "Receiving data from {Connection} failed!", sender.Dump());
                    }
                }
                finally
                {
                    TcpClientConnectionInfo info = null;
                    if (isLoopback)
                    {
                        if (added)
                        {
                            var removed = this._loopbackConnections.TryRemove(senderAddress, out info);
                        }
                    }
                    else
                    {
                        var isSubAddress = senderAddress.NetId.IsSubAddress;
                        if (isSubAddress && this.CanLog(LogLevel.Error))
                        {
                            this.Logger?.LogError("Removing SubNet Remote connection '{remoteEndPoint}', SenderAddress: {senderAddress}", socket.RemoteEndPoint, senderAddress);
                        }
                        // Remove key without subnet
                        if (added)
                        {
                            // The key is normalized with ChangeSubAddress(1, 1) before removal,
                            // matching the form TryGetConnection uses for lookups.
                            var resetedKey = senderAddress.NetId.ChangeSubAddress(1, 1);
                            var removed = this._remoteConnections.TryRemove(resetedKey, out info);
                        }
                    }
                    if (info != null)
                    {
                        // The entry that was removed is closed; only an entry this call added is
                        // removed.
                        info.Close();
                    }

                    if (this.CanLog(LogLevel.Debug))
                    {
                        this.Logger?.LogDebug("TCP Disconnect 'Hint: {HINT}' Endpoint: {remoteEndPoint}, SenderAddress: {senderAddress}", debugHint, socket.RemoteEndPoint, senderAddress);
                    }
                }
            }
            else
            {
                // Connections that fail the route check are logged and not served.
                if (this.CanLog(LogLevel.Warning))
                {
                    this.Logger?.LogWarning("Ignoring TCP Connect Socket({Socket})", this.Dump(socket));
                }
            }
        }

        /// <summary>
        /// Accepts connections on a listening socket and hands each one to its own background task.
        /// </summary>
        async Task receiveAsync(Socket listener, ushort senderPort, bool isLoopback, string debugHint, CancellationToken cancel)
        {
            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug("Starting Listener '{debugHint}'", debugHint);
            }

            // Compares the sender port with the loopback marker.
            var isCurrentLoopback = senderPort == CLIENTPORT_LOOPBACK;
            Socket lastSocket = null;
            try
            {
                // For loopback the body runs once, so one call accepts a single client. For remote
                // listeners it loops until AcceptAsync is cancelled.
                do
                {
                    var acceptTask = listener.AcceptAsync(cancel).AsTask();
                    Socket socket = await acceptTask.ConfigureAwait(false);
                    lastSocket = socket;
                    // Each accepted socket gets its own token linked to the listener token, so
                    // cancelling the host ends every connection accepted here.
                    var socketCancel = CancellationTokenSource.CreateLinkedTokenSource(cancel);  // if host gets canceled, cancel all such socket keep alive sockets
                    // The handler task is started as long-running and not awaited. The accept loop
                    // continues at once, and a failing handler does not stop it.
                    Task.Factory.StartNew(async () =>
                    {
                        await this.receiveTcpDataAsync(socket, senderPort, isLoopback, debugHint, socketCancel).ConfigureAwait(false);
                        // We should not close any remote connection on listener A
                        // only because we cannot communicate from B back to A.
                        if (isLoopback)
                        {
                            if (this.CanLog(LogLevel.Debug))
                            {
                                this.Logger?.LogDebug("Closing Listener '{Hint}' actively, (Socket: {Socket})", debugHint, this.Dump(socket));
                            }

                            // Loopback sockets are closed once their handler returns. Remote
                            // sockets are only logged here.
                            socket.Close();
                        }
                        else
                        {
                            if (this.CanLog(LogLevel.Debug))
                            {
                                this.Logger?.LogDebug("Listener '{Hint}' was closed, (Socket: {Socket}). Waiting for further acceptance!", debugHint, this.Dump(socket));
                            }
                        }
                    }, cancel, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                } while (!isLoopback);
            }
            catch (OperationCanceledException)
            {
                if (this.CanLog(LogLevel.Information))
                {
                    this.Logger?.LogInformation("Receiving from Listener '{Hint}' (Socket: {Socket}) is cancelled! Stopping receiving ...", debugHint, this.Dump(lastSocket));
                }
            }

            if (isLoopback && this.CanLog(LogLevel.Information))
            {
                this.Logger?.LogInformation("Loopback Receiver '{Hint}' is closed (Socket: {Socket}). Stopping receiving ...", debugHint, this.Dump(lastSocket));
            }
        }

        /// <summary>
        /// True only for this router's NetId or the LocalHost NetId with an exact address in the
        /// loopback connections. Example: if port 30000 of the local NetId is registered, that
        /// address passes and port 30001 does not.
        /// </summary>
        public bool IsRegisteredServer(AmsAddress serverAddress)
        {
            if (this._local == null)
            {
                return false;
            }
            bool result = serverAddress.NetId == this._local.NetId ||
                       serverAddress.NetId == AmsNetId.LocalHost;
            return result && this._loopbackConnections.Keys.Contains(serverAddress);
        }

        /// <summary>
        /// Local NetIds are looked up by full address among loopback connections, remote ones by
        /// NetId among remote connections.
        /// </summary>
        bool TryGetConnection(AmsAddress address, [MaybeNullWhen(false)] out TcpClientConnectionInfo info)
        {
            bool result = false;
            bool isLocal = address.NetId.IsLocal;
            bool isSubAddress = address.NetId.IsSubAddress;

            if (isLocal)
            {
                result = this._loopbackConnections.TryGetValue(address, out info);
            }
            else
            {
                var key = address.NetId;
                // Sub-addressed NetIds are looked up under the 1.1 form of the NetId.
                if (isSubAddress)
                {
                    // We store the client connection at subnet id of 1.1, so we need to find it
                    key = address.NetId.ChangeSubAddress(1, 1);
                }
                result = this._remoteConnections.TryGetValue(key, out info);
            }
            return result;
        }

        /// <summary>
        /// Opens or reuses a TCP connection to a remote system, returning the error code and the
        /// connection.
        /// </summary>
        async Task<(AdsErrorCode, TcpClientConnectionInfo)> registerRemoteConnectionAsync(AmsAddress address)
        {
            TcpClientConnectionInfo clientInfo = null;
            AdsErrorCode ret = AdsErrorCode.InternalError;
            var isLocal = address.NetId.IsLocal;

            // Local NetIds are never connected over TCP and return InvalidAmsNetId.
            if (isLocal)
            {
                clientInfo = null;
                ret = AdsErrorCode.InvalidAmsNetId;
                return (ret, clientInfo);
            }

            bool connecting = false;
            bool connected = false;
            lock (this._syncConnections)
            {
                // An existing connection stored under the 1.1 form of the NetId is reused at once.
                var resetedKey = address.NetId.ChangeSubAddress(1, 1);
                connected = this._remoteConnections.TryGetValue(resetedKey, out clientInfo);
                connecting = this._connectingClients.Contains(address);
            }

            if (connected)
            {
                return (AdsErrorCode.NoError, clientInfo);
            }

            // If another caller is connecting to the same address, this waits 100 ms once (retries
            // is 1). If that caller is still busy, the cast SocketError.TimedOut is returned.
            if (connecting)
            {
                this._logger?.LogDebug("registerRemoteConnectionAsync({address}) is already connecting", address);
                int count = 0;
                int retries = 1;
                do
                {
                    await Task.Delay(100).ConfigureAwait(false);
                    lock (this._syncConnections)
                    {
                        connecting = this._connectingClients.Contains(address);
                    }
                    count++;
                } while (connecting && count < retries);

                if (connecting)
                {
                    return ((AdsErrorCode)SocketError.TimedOut, clientInfo);
                }
            }

            // After the waiting step the connections are checked again, so a caller that saw the
            // other connect finish uses that connection instead of opening its own socket.
            lock (this._syncConnections)
            {
                // The re-check covers both key forms. Marking the address as connecting happens
                // inside the same lock, so only one caller proceeds to open a socket.
                if (this._remoteConnections.TryGetValue(address.NetId, out clientInfo) || this._remoteConnections.TryGetValue(address.NetId.ChangeSubAddress(1, 1), out clientInfo))
                {
                    return (AdsErrorCode.NoError, clientInfo);
                }
                this._connectingClients.Add(address);
            }

            try
            {
                // The first IP address of the route is used, on the same TCP port this router
                // listens on.
                IPAddress[] addresses = this.getIPAddresses(address.NetId);
                Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint endPoint = null;
                if (addresses != null)
                {
                    endPoint = new IPEndPoint(addresses[0], this._tcpIpPort);
                }

                // Linked to the stop trigger, so stopping the router also cancels this connection.
                CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(this._stopTrigger.Token); // if stop is trigger, all individual communication also ends

                string remoteEndPoinSpec = string.Empty;
                if (client != null && endPoint != null)
                {
                    try
                    {
                        remoteEndPoinSpec = endPoint.ToString();
                    }
                    catch (Exception)
                    {
                    }
                    lock (this._syncConnections)
                    {
                        // The connection is stored before ConnectAsync. A concurrent sender may
                        // find it while the socket is still connecting, in which case IsConnected
                        // reports false.
                        clientInfo = new TcpClientConnectionInfo(address);
                        clientInfo.SetClient(client, cancel);
                        var added = this._remoteConnections.TryAdd(address.NetId, clientInfo);
                    }

                    try
                    {

                        await client.ConnectAsync(endPoint).ConfigureAwait(false);
                    }

                    catch (Exception ex)
                    {
                        // On connect failure the entry is removed and disposed. A SocketException
                        // is then handled by the outer catch; other exceptions propagate after the
                        // finally.
                        this.unregisterRemoteConnection(clientInfo);


                        if (this.CanLog(LogLevel.Error))
                        {
                            this.Logger?.LogError(ex, "Connecting to RemoteSystem '{Address}' failed (TcpConnection: {ClientInfo}, RemoteEndPoint: {EndPoint})!", address, clientInfo?.Dump(), remoteEndPoinSpec);
                        }
                        throw;
                    }

                    if (this.CanLog(LogLevel.Information))
                    {
                        this.Logger?.LogInformation("RemoteSystem '{Address}' registered on RemoteConnections (TcpConnection: {ClientInfo}, RemoteEndPoint: {EndPoint})!", address, clientInfo?.Dump(), remoteEndPoinSpec);
                    }

                    // finished registering remote, now wait until until stopped
                    Task.Run(async () =>
                    {
                        // The receive loop runs in the background for responses from the remote
                        // system, and the connection is unregistered when that loop ends.
                        try
                        {
                            var ret = await this.receiveAsync(clientInfo, false, "AmsSendReceiver_" + address).ConfigureAwait(false);
                        }
                        finally
                        {
                            var removed = this.unregisterRemoteConnection(clientInfo);
                        }
                    });

                    ret = AdsErrorCode.NoError;
                }
                else
                {
                    // No route IP means no connect attempt; the socket created above is left
                    // unconnected and InternalError is returned.
                    this._logger?.LogWarning("Couldn't get IPAddresses for target/route '{Address}'", address);
                    ret = AdsErrorCode.InternalError;
                }

            }
            catch (SocketException ex)
            {
                var errorCode = ex.SocketErrorCode;
                // The socket error code is returned cast to AdsErrorCode.
                ret = (AdsErrorCode)errorCode;
                if (this.CanLog(LogLevel.Warning))
                {
                    this._logger?.Log(LogLevel.Warning, ex, "Cannot register remote Connection '{Address}'. Socket exception with error code '{Error} received. Cannot establish RemoteConnection!", address, ret);
                }
                // indicates no connection was available, cleanup
                if (clientInfo != null)
                {
                    this.unregisterRemoteConnection(clientInfo);
                    clientInfo = null;
                }
            }
            finally
            {
                lock (this._syncConnections)
                {
                    // Runs on every path, so waiting callers stop seeing this address as
                    // connecting.
                    this._connectingClients.Remove(address);
                }
            }
            return (ret, clientInfo);
        }


        /// <summary>
        /// Cancels the connection, removes it under its NetId and disposes it. The return value
        /// says whether an entry was actually removed.
        /// </summary>
        bool unregisterRemoteConnection(TcpClientConnectionInfo info)
        {
            var removed = false;
            lock (this._syncConnections)
            {
                info.Cancel();

                TcpClientConnectionInfo c = null;
                removed = this._remoteConnections.TryRemove(info.Address.NetId, out c);

            }

            if (this.CanLog(LogLevel.Information))
            {
                this.Logger?.LogInformation("RemoteSystem '{Address}' unregistered at RemoteConnections (TcpConnection: {Info})!", info.Address, info.Dump());
            }

            info.Dispose();

            return removed;
        }

        TwinCAT.Ads.Configuration.Route getRoute(AmsNetId targetNetId)
        {
            if (this._local == null)
            {
                return null;
            }
            TwinCAT.Ads.Configuration.Route result = null;
            // The local NetId maps to the local route, so its interface addresses are returned.
            // Any other NetId takes the first matching route.
            if (targetNetId == this._local.NetId)
            {
                result = this._local;
            }
            else
            {
                result = this.AllRoutes.FirstOrDefault(r => r.NetId.IsSameTarget(targetNetId));
            }
            return result;
        }

        IPAddress[] getIPAddresses(AmsNetId targetNetId)
        {
            IPAddress[] result = null;
            var route = this.getRoute(targetNetId);
            if (route != null)
            {
                // Null when no route matches. Callers treat null and an empty array alike.
                result = route.IPAddresses;
            }
            return result;
        }

        private bool IsConnected(TcpClientConnectionInfo clientInfo, [MaybeNullWhen(false)] out Socket socket)
        {
            var result = false;

            socket = clientInfo.Socket;
            // Socket.Connected reflects the state after the last socket operation, so a silently
            // dropped peer can still look connected here.
            if (socket != null && socket.Connected)
            {
                result = true;
            }
            return result;
        }

        private bool IsConnected(AmsAddress targetAddress, [MaybeNullWhen(false)] out TcpClientConnectionInfo clientInfo, [MaybeNullWhen(false)] out Socket socket)
        {
            var result = false;
            bool tcp = false;
            socket = null;
            // The lookup runs under the connections lock, so it does not interleave with
            // registerRemoteConnectionAsync's locked sections.
            lock (this._syncConnections)
            {
                tcp = this.TryGetConnection(targetAddress, out clientInfo);
            }
            if (tcp)
            {
                result = this.IsConnected(clientInfo, out socket);
               
            }
            return result;
        }

        #region Functions=======================================================================================

        /// <summary>
        /// AMS Send allows internal sending when being called with a loopback port and targetAddress.NetId  the local router
        /// by using AmsLoopbackHeader protocol.
        /// In any other case the External routing is used on receiving side.
        /// Sends to a possibly unregistered targetAddress.
        /// </summary>
        /// <param name="senderPort"></param>
        /// <param name="command"></param>
        /// <param name="externalCancel"></param>
        /// <returns></returns>
        internal async Task<AdsErrorCode> AmsSendAsync(ushort senderPort, AmsCommand command, CancellationToken externalCancel)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }
            // An invalid command throws ArgumentNullException with a message, not
            // ArgumentException.
            if (!command.IsValid())
            {
                throw new ArgumentNullException(nameof(command), "Command '" + command.Dump() + "' is not valid!");
            }

            AdsErrorCode ret = AdsErrorCode.NoError;

            AmsAddress source = command.Header.Sender;
            AmsAddress targetAddress = command.Header.Target;
            var isRegisteredServer = this.IsRegisteredServer(targetAddress);
            var isLocalServer = targetAddress.NetId.IsLocal;
            var isRequest = command.Header.IsRequest;
            var isResponse = command.Header.IsResponse;

            // Only requests are checked against routes and registered ports. Responses always pass
            // this stage.
            if (command.IsRequest)
            {
                ret = this.CanCommunicate(targetAddress);
            }

            if (ret.Failed())
            {
                if (this.CanLog(LogLevel.Debug))
                {
                    this.Logger?.LogWarning("Error:{Error}, Not a registered target {Command}", ret, command.Dump());
                }
                return ret;
            }

            TcpClientConnectionInfo clientInfo;
            Socket client = null;

            // Finds a loopback connection for local targets or a remote connection for others.
            var isConnected = this.IsConnected(targetAddress, out clientInfo, out client);

            if (!isLocalServer)
            {
                if (!isConnected)
                {
                    // A response is never the trigger for opening a connection; without an
                    // existing one it is dropped with TargetPortNotFound.
                    if (isResponse)
                    {
                        ret = AdsErrorCode.TargetPortNotFound;
                        if (this.CanLog(LogLevel.Warning))
                        {
                            this.Logger?.LogWarning("Error:{ret}, Client is not available. Ignoring response {Dump}", ret, command.Dump());
                        }
                        return ret;
                    }

                    // A request to an unconnected remote target opens a connection first, but only
                    // if its route has at least one IP address.
                    var ipAddresses = this.getIPAddresses(targetAddress.NetId);
                    if (ipAddresses != null && ipAddresses.Length > 0)
                    {
                        var res = await this.registerRemoteConnectionAsync(targetAddress).ConfigureAwait(false);
                        (ret, clientInfo) = res;

                        if (ret.Succeeded())
                        {
                            isConnected = this.IsConnected(clientInfo, out client);

                            if (isConnected)
                            {
                                if (this.CanLog(LogLevel.Information))
                                {
                                    this.Logger?.LogInformation("Connection to target address '{Address}' ({IP}:{TcpPort}) established.", targetAddress, ipAddresses?[0], this._tcpIpPort);
                                }
                            }

                            else
                            {
                                this.Logger?.LogError("Error:{Error}, Connection to target address '{Address}' failed {Command} ({Time})", ret, targetAddress, command.Dump(), DateTime.Now.ToLongTimeString());
                            }
                        }
                        else
                        {
                            this.Logger?.LogError("Error:{Error}, Registering remote connection target address '{Address}' failed {Command} ({Time})", ret, targetAddress, command.Dump(), DateTime.Now.ToLongTimeString());
                        }
                    }
                    else
                    {
                        this.Logger?.LogWarning("Couldn't determine IP for '{targetAddress}'", targetAddress);
                    }
                }

                if (!isConnected)
                {
                    // Reached only for non-local targets, so the result here is always
                    // TargetMachineNotFound.
                    ret = isLocalServer ? AdsErrorCode.TargetPortNotFound : AdsErrorCode.TargetMachineNotFound;
                    return ret;
                }
            }

            // Local targets without a connected client get TargetPortNotFound in the else branch
            // below.
            if (isConnected && clientInfo != null)
            {
                clientInfo.SetActive();
                try
                {
                    var stream = clientInfo.GetStream();
                    if (stream != null)
                    {
                        // The whole frame is written in one call without a cancellation token.
                        ret = await this.writeCommandAsync(command, stream).ConfigureAwait(false);
                    }
                    else
                    {
                        ret = isLocalServer ? AdsErrorCode.TargetPortNotFound : AdsErrorCode.TargetMachineNotFound;
                        this.Logger?.LogWarning("Error:{Error}, TcpClient Socket not connected, Command:{Command}, ({Message})", ret, command.Dump(), "Stream not available");
                    }
                }
                catch (InvalidOperationException ioex)
                {
                    // Only InvalidOperationException is mapped here. Other exceptions from
                    // writeCommandAsync propagate to the caller.
                    ret = AdsErrorCode.TargetMachineNotFound;
                    this.Logger?.LogWarning("Error:{Error}, TcpClient Socket not connected, Command:{Command}, ({Message})", ret, command.Dump(), ioex.Message);
                }
            }
            else
            {
                ret = isLocalServer ? AdsErrorCode.TargetPortNotFound : AdsErrorCode.TargetMachineNotFound;
                if (this.Logger != null)
                {
                    this.Logger?.LogWarning("Error:{Error}, TcpClient Unknown {Command}", ret, command.Dump());
                }
            }

            return ret;
        }

        /// <summary>
        /// Writes a control frame to one connection and maps disconnection and cancellation to
        /// PortNotConnected.
        /// </summary>
        async Task<AdsErrorCode> writeTcpFrameAsync(TcpFrame frame, TcpClientConnectionInfo connection, CancellationToken cancel)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }
            if (!TcpHeaderExtension.IsValid(frame))
            {
                throw new ArgumentException("Frame '" + frame.Dump() + "' is not valid!", nameof(frame));
            }

            AdsErrorCode ret = AdsErrorCode.InternalError;

            // A cancelled token or a disconnected socket returns PortNotConnected before anything
            // is marshalled.
            if (cancel.IsCancellationRequested) { return AdsErrorCode.PortNotConnected; }

            if (connection.Socket == null || !connection.Socket.Connected)
            {
                return AdsErrorCode.PortNotConnected;
            }

            int offset = 0;
            var buffer = new byte[frame.MarshalSize];
            // Marshal returns the number of bytes written, and only that many are sent from the
            // buffer.
            offset = TcpFrameMarshaller.Marshal(frame, buffer);

            try
            {
                if (this.CanLog(LogLevel.Debug))
                {
                    this.Logger?.LogDebug("--> Sending TcpFrame: {frame}", frame.Dump());
                }

                var ns = connection.GetStream();

                await ns.WriteAsync(buffer, 0, offset, cancel).ConfigureAwait(false);
                ret = AdsErrorCode.NoError;
            }
            catch (Exception ex) when (ex is ObjectDisposedException or OperationCanceledException)
            {
                this.Logger?.LogError(ex.Message);
                return AdsErrorCode.PortNotConnected;
            }
            catch (IOException ex)
            {
                this.Logger?.LogError(ex.Message);
                return AdsErrorCode.PortNotConnected;
            }

            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug("--> Sent TcpFrame: {frame}", frame.Dump());
            }

            return ret;
        }

        async Task<AdsErrorCode> writeCommandAsync(AmsCommand command, Stream targetStream)
        {
            AdsErrorCode result;
            int offset = 0;
            // The buffer is sized for the TCP frame wrapping the command, and only the marshalled
            // byte count is written.
            int len = TcpFrameMarshaller.MarshalSize(command);
            var buffer = new byte[len];
            offset += TcpFrameMarshaller.Marshal(command, buffer);

            // receiver port pipe found
            try
            {
                if (this.CanLog(LogLevel.Debug))
                {
                    this.Logger?.LogDebug("Sending: Sending AmsSend Command: {command}", command.Dump());
                }

                // No cancellation token is passed, so the write ends only when it completes or the
                // stream fails.
                await targetStream.WriteAsync(buffer, 0, offset).ConfigureAwait(false);
                result = AdsErrorCode.NoError;

            }
            catch (IOException ex)
            {

                // Only I/O errors become PortNotConnected. Any other exception reaches the caller.
                this.Logger?.LogError(ex.Message);
                return AdsErrorCode.PortNotConnected;
            }

            if (this.CanLog(LogLevel.Debug))
            {
                this.Logger?.LogDebug("Sent: AmsCommand: {command}", command.Dump());
            }

            return result;
        }


        /// <summary>
        /// Errors while reading the endpoints are swallowed and leave empty strings, so this can be
        /// called on a closed socket. A null socket prints as NULL.
        /// </summary>
        string Dump(Socket socket)
        {
            if (socket != null)
            {
                var local = string.Empty;
                var remote = string.Empty;
                var con = socket.Connected;
                try
                {
                    local = socket.LocalEndPoint?.ToString() ?? string.Empty;
                    remote = socket.RemoteEndPoint?.ToString() ?? string.Empty;
                }
                catch (Exception) { }
                var str = string.Format($"Local: {local}, Endpoint: {remote}, Connected: {socket.Connected}");
                return str;
            }
            return "NULL";
        }
        #endregion
    }
}
