/*
 * Wraps a pluggable AMS server transport behind one port-level object. It resolves a channel
 * protocol and port type from configuration or static defaults, builds a matching IAmsServer (a
 * built-in socket or native class, or one from a factory found in a lazily composed catalog),
 * registers itself as that transport's receiver and connects a port. Incoming commands flow from
 * the transport into OnReceivedAsync, which filters them by target address before handing them to
 * one registered receiver. Outgoing commands pass through SendSync or SendAsync to the transport.
 * Router notifications update a lock-guarded router state that the send paths read and reset.
 * ConnectServer or ConnectServerAndWaitAsync must run first, because they create the transport.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using TwinCAT.Ads.Configuration;
using TwinCAT.Ams;
using TwinCAT.Router;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// Sits between the transport and a single upstream receiver: it receives from the transport
    /// and sends to it through the same interfaces it exposes upward.
    /// </summary>
    public class AmsServer
        : IAmsCommandSender, IAmsCommandReceiver, IRouterNotificationReceiver
    {
        #region Fields

        /// <summary>
        /// Requested port before a connect and the assigned port after one; 0 asks the transport to
        /// choose a port.
        /// </summary>
        private ushort _port;
        private string _portName;
        private ILogger<AmsServer> _logger;
        private ILoggerFactory _loggerFactory;
        private IConfiguration _configuration;
        /// <summary>
        /// Shared by every instance and built on first use with the configuration and logger
        /// factory of whichever instance asks first.
        /// </summary>
        private static AmsServerComposition s_serverImplementationComposition = null;

        private int _timeout;
        private bool _isDynamicPort;
        private IAmsCommandReceiver _receiver;
        private IAmsServer _impl;
        /// <summary>
        /// Passed as the user handle whenever a send path raises a Start router notification
        /// itself.
        /// </summary>
        private IntPtr hUser;
        /// <summary>
        /// Static defaults used when configuration names no value; a successful connect with
        /// protocol All overwrites the protocol default for every later instance.
        /// </summary>
        private static ChannelProtocol s_DefaultChannelProtocol = AmsConfiguration.RouterProtocol;
        private static ChannelPortType s_DefaultChannelPort = AmsConfiguration.ChannelPortType;
        /// <summary>
        /// Guards only _routerState, which notification callbacks write and the send paths read.
        /// </summary>
        private object _sync = new();
        /// <summary>
        /// Starts as Start, so sends take the normal path until a router notification says
        /// otherwise.
        /// </summary>
        private AmsRouterState _routerState = AmsRouterState.Start;


        #endregion Fields


        #region Constructors

        /// <summary>
        /// Router settings are applied to the global AmsConfiguration here, at construction, before
        /// any connect reads them.
        /// </summary>
        internal AmsServer(ushort port, string portName, IConfiguration configuration, ILoggerFactory loggerFactory)
        {

            _port = port;
            _portName = portName;
            _configuration = configuration;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory?.CreateLogger<AmsServer>();

            // Writes into the static AmsConfiguration, so it also affects instances created
            // afterwards.
            SetRouterConfiguration(configuration, _logger);

            // Fixed at construction; Disconnect uses it to put _port back to 0 so the next connect
            // asks for a fresh port.
            _isDynamicPort = _port == 0;

            if (CanLog(LogLevel.Debug))
                _logger?.LogDebug("AmsServer (PortName: {PortName} Port: {Port}) created", portName, port);

            if (_configuration != null)
            {
                _configuration.Dump(_logger, LogLevel.Trace);
            }
        }

        /// <summary>
        /// Uses port 0, which makes the server a dynamic-port server.
        /// </summary>
        internal AmsServer(string portName, IConfiguration configuration, ILoggerFactory loggerFactory)
            : this(0, portName, configuration, loggerFactory)
        {
        }

        #endregion Constructors

        #region Configuration

        private void SetRouterConfiguration(IConfiguration config, ILogger logger)
        {
            if (config != null)
            {
                var amsrouter = config.Get<AmsRouterConfiguration>();
                var routerConfig = amsrouter?.AmsRouter;
                if (routerConfig != null)
                {
                    if (!string.IsNullOrEmpty(routerConfig.LoopbackIP))
                    {
                        logger?.LogInformation("RouterConfiguration.LoopbackIP: {Address}", routerConfig.LoopbackIP);
                    }

                    logger?.LogInformation("RouterConfiguration.LoopbackPort: {Port}", routerConfig.LoopbackPort);
                    if (IPAddress.TryParse(routerConfig.LoopbackIP, out var ip))
                    {
                        AmsConfiguration.RouterLoopbackEndPoint = new IPEndPoint(ip, routerConfig.LoopbackPort);
                    }
                }
            }
        }
        /// <summary>
        /// Only stores the value; it reaches the transport when ConnectServer or
        /// ConnectServerAndWaitAsync create one.
        /// </summary>
        public int Timeout
        {
            get
            {
                return _timeout;
            }
            set
            {
                _timeout = value;
            }
        }

        /// <summary>
        /// Unlike the Timeout setter, also pushes the value to a transport that already exists.
        /// </summary>
        private void OnSetTimeout(int timeout)
        {
            _timeout = timeout;
            if (_impl != null)
            {
                _impl.Timeout = timeout;
            }
        }

        #endregion Configuration

        #region Logging

        /// <summary>
        /// False when no logger factory was given, so callers skip building log arguments.
        /// </summary>
        protected bool CanLog(LogLevel level) => _logger?.IsEnabled(level) == true;

        #endregion Logging

        /// <summary>
        /// Ads uses only the built-in socket or native classes; All tries those first and then a
        /// catalog factory for Ads with no port type; any other protocol goes straight to the
        /// catalog. A created transport gets its timeout, connection-change handler and this object
        /// as receiver before OnServerStartup is called. Returns null when nothing could be
        /// created.
        /// </summary>
        private IAmsServer createServerImplementation(ChannelProtocol requestedProtocol, ChannelPortType requestedPortType, int timeout)
        {
            IAmsServer server = null;

            if (CanLog(LogLevel.Information))
                _logger?.LogInformation("Requested Protocol: '{Protocol}', Requested PortType: {PortType}", requestedProtocol, requestedPortType);

            // Other already handled by MEF interface factory calling IAmsServerFactory::Create
            if (requestedProtocol == ChannelProtocol.Ads)
            {
                // Throws NotImplementedException for a port type it does not handle, and that
                // exception propagates out of the connect call.
                server = createRouterSocketImplementation(requestedPortType);
            }
            else if (requestedProtocol == ChannelProtocol.All)
            {
                server = createRouterSocketImplementation(requestedPortType);
                // Null here only when port type None found no usable Unix socket, loopback or
                // native channel.
                if (server == null)
                {
                    // try neutral
                    server = createDIChannel(ChannelProtocol.Ads, ChannelPortType.None);
                }
            }
            else
            {
                // try external channel
                server = createDIChannel(requestedProtocol, requestedPortType);
            }

            if (server != null)
            {
                if (CanLog(LogLevel.Information))
                    _logger?.LogInformation("Created server implementation class '{Impl}'", server.GetType());
            }
            else
            {
                if (CanLog(LogLevel.Information))
                    _logger?.LogWarning("Couldn't create protocol implementation '{Protocol}':'{PortType}'", requestedProtocol, requestedPortType);
            }
            if (server != null)
            {
                server.Timeout = timeout;
                server.ServerConnectionChanged += _impl_ServerConnectionChanged;
                server.RegisterReceiver(this);
                server.OnServerStartup();
            }
            return server;
        }

        /// <summary>
        /// The factory is looked up by protocol alone; the port type appears only in log messages.
        /// Returns null when the catalog has no factory for the protocol.
        /// </summary>
        private IAmsServer createDIChannel(ChannelProtocol requestedProtocol, ChannelPortType requestedPortType)
        {
            IAmsServer server = null;
            if (CanLog(LogLevel.Debug))
                _logger?.LogDebug("Getting 'IAmsServerFactory' from MEF catalog ({Protocol}:{PortType})",
                    requestedProtocol, requestedPortType);

            var factory = ServerImplementationComposition.GetServerFactory(requestedProtocol);
            if (factory == null)
            {
                _logger?.LogWarning("No IAmsServerFactory for protocol {Protocol}:{PortType} found!",
                    requestedProtocol, requestedPortType);
            }
            else
            {
                if (CanLog(LogLevel.Debug))
                    _logger?.LogDebug("IAmsServerFactory factory class for protocol {Protocol}:{PortType} found!",
                        requestedProtocol, requestedPortType);

                server = factory?.Create(_configuration, _loggerFactory);
                if (CanLog(LogLevel.Debug))
                    _logger?.LogDebug("IAmsServer created ({Protocol}:{PortType})!", requestedProtocol, requestedPortType);
            }
            return server;
        }
        /// <summary>
        /// UnixSocket and Loopback create the .NET socket server with that type, PInvoke creates
        /// the native server, and None probes Unix sockets, then loopback TCP, then PInvoke, taking
        /// the first one available and returning null if none is. Any other port type throws.
        /// </summary>
        private IAmsServer createRouterSocketImplementation(ChannelPortType requestedPortType)
        {
            IAmsServer server = null;
            if (requestedPortType == ChannelPortType.UnixSocket || requestedPortType == ChannelPortType.Loopback)
            {
                server = new AmsServerNet(_configuration, requestedPortType, _loggerFactory);
            }
            else if (requestedPortType == ChannelPortType.PInvoke)
            {
                server = new Native.AmsServerNative(_configuration, _loggerFactory);
            }
            else if (requestedPortType == ChannelPortType.None)
            {
                var availUnix = ChannelProtocolEvaluator.CheckUnixSocketsAvailable(_logger);
                if (availUnix)
                {
                    server = new AmsServerNet(_configuration, ChannelPortType.UnixSocket, _loggerFactory);
                }
                else
                {
                    var availTCP = ChannelProtocolEvaluator.CheckLoopbackAvailable(_logger);
                    if (availTCP)
                    {
                        server = new AmsServerNet(_configuration, ChannelPortType.Loopback, _loggerFactory);
                    }
                    else
                    {
                        var availPInvoke = ChannelProtocolEvaluator.CheckPInvokeAvailable(_logger);
                        if (availPInvoke)
                        {
                            server = new Native.AmsServerNative(_configuration, _loggerFactory);
                        }
                    }
                }
            }
            else
            {
                throw new NotImplementedException($"Cannot instantiate Server implementation class. Requested PortType '{requestedPortType}' is not available!");
            }
            return server;
        }

        /// <summary>
        /// Reports the transport's protocol, or None before a transport exists.
        /// </summary>
        public ChannelProtocol ChannelProtocol
        {
            get
            {
                if (_impl != null)
                {
                    return _impl.ChannelProtocol;
                }
                else
                {
                    return ChannelProtocol.None;
                }
            }
        }


        /// <summary>
        /// Reports the transport's port type, or None before a transport exists.
        /// </summary>
        public ChannelPortType ChannelPortType
        {
            get
            {
                if (_impl != null)
                {
                    return _impl.ChannelPortType;
                }
                else
                {
                    return ChannelPortType.None;
                }
            }
        }

        /// <summary>
        /// Creates and composes the shared catalog on first access; later calls return the same
        /// instance.
        /// </summary>
        private AmsServerComposition ServerImplementationComposition
        {
            get
            {
                if (s_serverImplementationComposition == null)
                {
                    try
                    {
                        s_serverImplementationComposition = new AmsServerComposition(_configuration, _loggerFactory);
                        s_serverImplementationComposition.Compose();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                return s_serverImplementationComposition;
            }
        }

        public event EventHandler<ServerConnectionStateChangedEventArgs> ConnectionStateChanged;

        /// <summary>
        /// Raised from the transport's connection-change event via _impl_ServerConnectionChanged.
        /// </summary>
        protected virtual void OnServerConnectionChanged(ServerConnectionStateChangedEventArgs args)
        {
            ConnectionStateChanged?.Invoke(this, args);
        }

        internal event EventHandler<ErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// A null argument throws. An AmsServerException is rewrapped as AdsServerException keeping
        /// its message, error code and the original as inner exception; any other exception is
        /// passed on unchanged.
        /// </summary>
        protected virtual void OnAmsServerException(ErrorEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));

            // encapsulate AmsServerException into a normal ADS exception
            if (e.Exception is AmsServerException ex)
            {
                e = new ErrorEventArgs(new AdsServerException(e.Exception.Message, ex.ErrorCode, e.Exception));
            }

            ErrorOccurred?.Invoke(this, e);
        }

        /// <summary>
        /// Resolves protocol and port type, creates the transport, copies Timeout to it and
        /// connects under the current port and name. A missing transport or a returned port of 0
        /// throws ConnectPortFailed. For a dynamic server _port goes from 0 to the assigned port,
        /// say 30000, which Port then reports until Disconnect resets it.
        /// </summary>
        internal ushort ConnectServer()
        {
            var port = (ushort)0;

            var requestedProtocol = GetRequestedChannelProtocol();
            var requestedPortType = GetRequestedChannelPort();

            _impl = createServerImplementation(requestedProtocol, requestedPortType, _timeout);

            if (_impl != null)
            {
                _impl.Timeout = Timeout;
                if (requestedProtocol == ChannelProtocol.All)
                {
                    // Stores the protocol the All probe settled on as the static default, so later
                    // instances request it directly instead of probing.
                    s_DefaultChannelProtocol = _impl.ChannelProtocol;
                }
                port = _impl.AmsConnect(Port, PortName);
            }

            if (port == 0)
            {
                throw new AmsServerException(
                    string.Format(CultureInfo.CurrentCulture, "Connect to Server with client port PortName: '{0}' Port: {1} failed!", _portName, _port),
                    AmsServerErrorCode.ConnectPortFailed);
            }
            else
            {
                _port = port;
                return port;
            }
        }

        /// <summary>
        /// Returns an error code instead of throwing, and does not store an assigned port in _port.
        /// </summary>
        internal async Task<AdsErrorCode> ConnectServerAndWaitAsync(CancellationToken cancel)
        {
            var requestedProtocol = GetRequestedChannelProtocol();
            var requestedPortType = GetRequestedChannelPort();

            AdsErrorCode state;

            _impl = createServerImplementation(requestedProtocol, requestedPortType, _timeout);
            if (_impl != null)
            {
                if (requestedProtocol == ChannelProtocol.All)
                {
                    s_DefaultChannelProtocol = _impl.ChannelProtocol;
                }
                state = await _impl.AmsConnectAndWaitAsync(this.Port, PortName, cancel).ConfigureAwait(false);
            }
            else
            {
                // Result returned when no transport could be created.
                state = (AdsErrorCode)10043;
            }

            return state;
        }

        /// <summary>
        /// Reads the "AmsRouter:ChannelProtocol" key and parses it with a case-sensitive
        /// Enum.TryParse. A non-empty value is also written to AmsConfiguration.RouterProtocol; if
        /// it fails to parse, the static default is written back instead. An empty or missing key
        /// returns the default and leaves the global unchanged.
        /// </summary>
        private ChannelProtocol GetRequestedChannelProtocol()
        {
            var yaml = _configuration != null
                ? _configuration["AmsRouter:ChannelProtocol"]
                : null;

            var requestedProtocol = s_DefaultChannelProtocol;

            if (!String.IsNullOrEmpty(yaml))
            {
                if (Enum.TryParse(yaml, out ChannelProtocol p))
                {
                    requestedProtocol = p;
                }
                AmsConfiguration.RouterProtocol = requestedProtocol;
            }

            if (CanLog(LogLevel.Debug))
                _logger?.LogDebug("The Requested ChannelProtocol is '{Protocol}'", requestedProtocol);
            return requestedProtocol;
        }
        /// <summary>
        /// Same scheme as GetRequestedChannelProtocol for the "AmsRouter:ChannelPortType" key and
        /// AmsConfiguration.ChannelPortType.
        /// </summary>
        private ChannelPortType GetRequestedChannelPort()
        {
            var yaml = _configuration != null
                ? _configuration["AmsRouter:ChannelPortType"]
                : null;

            var requestedPortType = s_DefaultChannelPort;

            if (!String.IsNullOrEmpty(yaml))
            {
                if (Enum.TryParse(yaml, out ChannelPortType p))
                {
                    requestedPortType = p;
                }
                AmsConfiguration.ChannelPortType = requestedPortType;
            }

            if (CanLog(LogLevel.Debug))
                _logger?.LogDebug("The Requested ChannelPortType is '{PortType}'", requestedPortType);
            return requestedPortType;
        }

        /// <summary>
        /// Does nothing when no transport exists. OnDisconnect runs only after the transport
        /// disconnects without error, and any error from either step throws DisconnectPortFailed
        /// with _port unchanged. On success a dynamic port returns to 0; the transport object
        /// itself is kept.
        /// </summary>
        internal void Disconnect()
        {
            if (_impl == null)
                return;
            var err = _impl.AmsDisconnect(Port);
            if (err == AdsErrorCode.NoError)
            {
                err = OnDisconnect();
            }
            if (err != AdsErrorCode.NoError)
            {
                throw new AmsServerException("Disconnect failed for port " + _port + ", ADS error code : " + err.ToString(),
                    AmsServerErrorCode.DisconnectPortFailed);
            }
            else
            {
                if (_isDynamicPort)
                {
                    _port = 0;
                }
            }
        }

        internal bool IsDynamicPort
        {
            get
            {
                return _isDynamicPort;
            }
        }

        internal ushort Port
        {
            get
            {
                return _port;
            }
        }

        internal string PortName
        {
            get
            {
                return _portName;
            }
        }

        public AmsAddress ServerAddress
        {
            get
            {
                if (_impl != null)
                {
                    return _impl.ServerAddress;
                }
                else
                {
                    return null;
                }
            }
        }


        /// <summary>
        /// One receiver slot: registering replaces any earlier receiver.
        /// </summary>
        public void RegisterReceiver(IAmsCommandReceiver receiver)
        {
            _receiver = receiver;
        }

        /// <summary>
        /// Clears the slot whatever receiver is passed.
        /// </summary>
        public void UnregisterReceiver(IAmsCommandReceiver receiver)
        {
            _receiver = null;
        }


        public AmsRouterState RouterState
        {
            get
            {
                lock (_sync)
                {
                    return _routerState;
                }
            }
        }
        /// <summary>
        /// Stores the state under the lock and then forwards it to the receiver outside the lock.
        /// </summary>
        public void OnRouterNotification(AmsRouterState state, IntPtr hUser)
        {
            lock (_sync)
            {
                _routerState = state;
            }
            if (_receiver != null)
            {
                _receiver.OnRouterNotification(state, hUser);
            }
        }

        /// <summary>
        /// Treats removal of the system service as a Stop state and forwards the event.
        /// </summary>
        public void OnSystemServiceRemoved()
        {
            lock (_sync)
            {
                _routerState = AmsRouterState.Stop;
            }
            if (_receiver != null)
            {
                _receiver.OnSystemServiceRemoved();
            }
        }

        public IAmsServer InternalImplementation => _impl;



        private void _impl_ServerConnectionChanged(object sender, ServerConnectionStateChangedEventArgs e)
        {
            OnServerConnectionChanged(e);
        }

        /// <summary>
        /// Always reports an empty queue.
        /// </summary>
        public int QueueSize => 0;


        /// <summary>
        /// Hook for derived classes; returning an error from here makes Disconnect throw.
        /// </summary>
        protected virtual AdsErrorCode OnDisconnect()
        {
            return AdsErrorCode.NoError;
        }

        /// <summary>
        /// Returns PortNotConnected when the transport is not connected or no receiver is
        /// registered. A frame is accepted if its target equals ServerAddress, or if it targets a
        /// loopback NetId with the same port: with a server on port 30000, a loopback frame to port
        /// 30000 is forwarded and one to 30001 gets InvalidAmsNetId.
        /// </summary>
        public Task<AdsErrorCode> OnReceivedAsync(AmsCommand amsCommand, CancellationToken cancel)
        {
            AdsErrorCode state;

            if (IsServerConnected)
            {
                if (_receiver != null)
                {
                    var target = amsCommand.Header.Target;
                    var isforMe = (target == this.ServerAddress) || (target.NetId.IsLoopback && target.Port == this.ServerAddress.Port);
                    if (!isforMe)
                    {
                        if (CanLog(LogLevel.Warning))
                        {
                            // The header is dumped only when warning logging is enabled, so
                            // rejected frames cost nothing extra otherwise.
                            var frameText = amsCommand.Header.Dump();
                            _logger?.LogWarning("OnReceivedAsync(ServerAddress:{ServerAddress}): Received a frame that is not for me. Header: {Header}", this.ServerAddress, frameText);
                        }
                        return Task.FromResult(AdsErrorCode.InvalidAmsNetId);
                    }

                    return _receiver.OnReceivedAsync(amsCommand, cancel);
                }
                else
                {
                    state = AdsErrorCode.PortNotConnected;
                }
            }
            else
            {
                state = AdsErrorCode.PortNotConnected;
            }
            return Task.FromResult(state);
        }

        public bool IsServerConnected => _impl != null && _impl.IsServerConnected;

        /// <summary>
        /// Throws on a null command or a missing transport. With server and router both connected
        /// it simply sends; with only the server connected it still sends and, unless the result is
        /// connection refused, raises a Start notification when the state was NoRouterMemory and
        /// the router is connected again. Without a server connection it returns PortDisabled.
        /// </summary>
        public AdsErrorCode SendSync(AmsCommand command)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            if (_impl == null)
                throw new AmsServerException("Server protocol implementation not available!");

            var state = AdsErrorCode.NoError;
            if (_impl.IsServerConnected && _impl.IsRouterConnected)
            {
                state = _impl.AmsSendSync(command);
            }
            else if (_impl.IsServerConnected && !_impl.IsRouterConnected)
            {
                state = _impl.AmsSendSync(command);
                if (state != AdsErrorCode.WSA_ConnRefused)
                {
                    if (RouterState == AmsRouterState.NoRouterMemory && _impl.IsRouterConnected)
                    {
                        OnRouterNotification(AmsRouterState.Start, hUser);
                    }
                }
            }
            else
            {
                state = AdsErrorCode.PortDisabled;
            }
            return state;
        }

        /// <summary>
        /// Sends directly only when the state is Start and server and router are both connected.
        /// Otherwise, if the server is connected, it still sends, and a successful send moves a
        /// NoRouterMemory or Stop state back to Start through OnRouterNotification, which also
        /// informs the receiver. Without a server connection it returns PortDisabled.
        /// </summary>
        public async Task<AdsErrorCode> SendAsync(AmsCommand command, CancellationToken cancel)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            AdsErrorCode state;
            if (RouterState == AmsRouterState.Start && _impl.IsServerConnected && _impl.IsRouterConnected)
            {
                state = await _impl.AmsSendAsync(command, cancel).ConfigureAwait(false);
            }
            else if (_impl.IsServerConnected)
            {
                state = await _impl.AmsSendAsync(command, cancel).ConfigureAwait(false);
                if (state.Succeeded())
                {
                    // Reset state when router manager is invalid
                    if (RouterState == AmsRouterState.NoRouterMemory || RouterState == AmsRouterState.Stop)
                    {
                        OnRouterNotification(AmsRouterState.Start, hUser);
                    }
                }
            }
            else
            {
                state = AdsErrorCode.PortDisabled;
            }
            return state;
        }

    }
}
