/*
 * Connects a server endpoint to the local AMS router over one loopback socket, which is either a
 * TCP connection or a Unix domain socket, and exchanges AMS/TCP frames over it. Connecting first
 * opens the socket through SocketFactory and then sends a port-connect request, whose fixed-size
 * reply is parsed into the server's AmsAddress. Outgoing commands are written straight to the
 * socket, and the base class calls OnReceiveAmsCommands repeatedly; each call reads one frame,
 * dispatches on its TCP header flags, records it in a short history and forwards AMS commands to
 * an observer. The shared _loopbackClient field is created by the register methods and cleared by
 * OnCloseConnection or by the receive path when the stream can no longer be trusted, and
 * IsRouterConnected depends on it. The static LocalNetId getter opens its own short-lived
 * connection and does not use the loopback client.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Ads.Internal;
using TwinCAT.Ams;
using TwinCAT.Ams.TcpSockets;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// Supplies the socket-level half of the server: the base class drives connect, disconnect,
    /// restart, send and the receive loop, and this class fills each of those hooks with loopback
    /// socket I/O.
    /// </summary>
    public class AmsServerNet : AmsServerImplBase, IDisposable
    {
        /// <summary>
        /// The single router connection that every send and receive of this instance goes through.
        /// It is null before connecting and after OnCloseConnection, and IsRouterConnected reports
        /// false while it is null.
        /// </summary>
        private TcpClient _loopbackClient;
        private string _debugHint = string.Empty;
        /// <summary>
        /// Has a count of 1, so only one OnReceiveAmsCommands call at a time reads from the stream
        /// and one frame's header and body cannot interleave with another's.
        /// </summary>
        private SemaphoreSlim _receiveLock = new SemaphoreSlim(1);
        /// <summary>
        /// History of recently received frames, constructed with 5. It is dumped into the error log
        /// when a TCP header fails validation, so the log shows the frames that came just before
        /// the bad one.
        /// </summary>
        private ReceiveStack _receivedStack = new ReceiveStack(5);

        /// <summary>
        /// AmsServerNet
        /// </summary>
        internal AmsServerNet(IConfiguration configuration, ChannelPortType portType, ILoggerFactory loggerFactory) : base(ChannelProtocol.Ads, portType, configuration, loggerFactory)
        {
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~AmsServerNet()
        {
            // The finalizer passes false, so only the base cleanup runs; OnCloseConnection is
            // skipped because the loopback client may already have been finalized.
            this.Dispose(false);
        }

        /// <summary>
        /// Dispose of the object.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The disposed check makes repeated Dispose calls do nothing after the first.
            if (!disposed)
            {
                // Holding sync keeps the loopback shutdown and the base disposal from running at
                // the same time as other code that locks on sync.
                lock (sync)
                {
                    // Only an explicit Dispose closes the socket, because managed objects must not
                    // be touched from the finalizer.
                    if (disposing)
                    {
                        OnCloseConnection();
                    }
                    base.Dispose(disposing);
                }
            }
        }

        /// <summary>
        /// Asks the router for the local NetId once and caches it in s_localNetId. A failed request
        /// leaves the cache null, so the getter returns null and a later access tries again with a
        /// new connection.
        /// </summary>
        public static new AmsNetId LocalNetId
        {
            get
            {
                if (s_localNetId == null)
                {
                    // A separate connection is opened with no logger, so this static getter works
                    // before any server instance has registered its loopback.
                    Stream commandStream = registerCommandStream(null);
                    try
                    {
                        ResultValue<AmsNetId> resultRead = sendGetLocalNetId(commandStream, null);
                        if (resultRead.Succeeded)
                        {
                            s_localNetId = resultRead.Value;
                            // Publishes the received id through AmsNetId.SetLocalNetId, so code
                            // that reads the local NetId from AmsNetId sees the same value.
                            AmsNetId.SetLocalNetId(s_localNetId, true);
                        }
                    }
                    finally
                    {
                        // The finally block closes the temporary connection even when the request
                        // throws, so each access leaves no socket open.
                        unregisterCommandStream(commandStream);
                    }
                }
                return s_localNetId;
            }
        }

        /// <summary>
        /// registers the command stream
        /// </summary>
        private static Stream registerCommandStream(ILogger logger)
        {
            // Wraps the socket from SocketFactory in a TcpClient only to obtain a NetworkStream on
            // which the frame helpers can read and write.
            var socket = SocketFactory.CreateAndConnect(logger);
            TcpClient client = new TcpClient();
            client.Client = socket;

            return client.GetStream();
        }

        /// <summary>
        /// Flushes before closing, so any buffered request bytes are written before the stream
        /// shuts.
        /// </summary>
        private static void unregisterCommandStream(Stream networkStream)
        {
            networkStream.Flush();
            networkStream.Close();
        }

        public override bool IsRouterConnected
        {
            get
            {
                // All three parts must hold. Socket.Connected reflects the last completed I/O, so
                // a router that has gone away is only seen here after a send or receive has
                // failed.
                return IsServerConnected && _loopbackClient is not null && _loopbackClient.Connected;
            }
        }

        /// <summary>
        /// The order matters: the unregister frame is written while the loopback is still open,
        /// then the receive loop is cancelled, and only then is the socket closed.
        /// </summary>
        protected override ResultAds OnAmsDisconnect(ushort port)
        {
            // LoopbackConnection
            var result = sendUnregisterPortCommand(port);

            // Cancelling _connectionCancel makes a blocked OnReceiveAmsCommands call stop waiting
            // and report a break.
            _connectionCancel?.Cancel();
            if (_loopbackClient is not null)
            { 
                OnCloseConnection();
            }
            return result;
        }

        /// <summary>
        /// Returns null when no loopback exists; OnReceive checks for null and then returns 0 bytes
        /// read, which callers treat as the end of the stream.
        /// </summary>
        private Stream GetLoopbackStream()
        {
            if(this._loopbackClient is not null)
            {
                return this._loopbackClient.GetStream();
            }
            return null;
        }

        /// <summary>
        /// Opens the loopback and then registers the port over it. A false return from
        /// RegisterLoopbackClient only means an open connection already existed, and registration
        /// still goes ahead on that connection. If no socket could be made, _loopbackClient stays
        /// null and sendRegisterPortCommand throws LoopbackNotRegisteredException.
        /// </summary>
        protected override ResultValue<AmsAddress> OnAmsConnect(ushort port, string portName)
        {
            try
            {
                RegisterLoopbackClient();
            }
            catch(SocketException se)
            {
                // Turns the SocketException into a LoopbackNotRegisteredException whose message
                // names the router endpoint; the call always throws, so the registration line is
                // never reached after a socket failure.
                rethrowLoopbackNotRegistered(port, portName, se);
            }
            return sendRegisterPortCommand(portName, port);
        }

        /// <summary>
        /// The asynchronous form of OnAmsConnect, with the same order of steps: open the loopback
        /// first, then register the port with cancellation passed through.
        /// </summary>
        protected override async Task<ResultValue<AmsAddress>> OnAmsConnectAsync(ushort port, string portName, CancellationToken cancel)
        {
            try
            {
                var registered = await RegisterLoopbackClientAsync(cancel);
            }
            catch (SocketException se)
            {
                rethrowLoopbackNotRegistered(port, portName, se);
            }
            return await sendRegisterPortCommandAsync(portName, port, cancel).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the message from the port type as it stands when the connect fails. Loopback
        /// messages name the configured router IP address and port, UnixSocket messages name the
        /// socket path, and any other type throws NotSupportedException without keeping the
        /// SocketException.
        /// </summary>
        private void rethrowLoopbackNotRegistered(ushort port, string portName, SocketException se)
        {
            string msg;
            if (ChannelPortType == ChannelPortType.Loopback)
            {
                msg = $"Cannot connect {portName} ({port}) to AMS router. Is the TwinCAT Router running (IPAddress: {AmsConfiguration.RouterLoopbackAddress}:{AmsConfiguration.RouterLoopbackPort})?";
            }
            else if (ChannelPortType == ChannelPortType.UnixSocket)
            {
                msg = $"Cannot connect {portName} ({port}) to the AMS router. Is the TwinCAT Router running (Socket path: {AmsConfiguration.UnixDomainSocketPath})?";
            }
            else
            {
                throw new NotSupportedException();
            }
            throw new LoopbackNotRegisteredException(msg, se);
        }

        /// <summary>
        /// Performs a blocking request and reply on the loopback stream. It writes a port-connect
        /// frame and reads exactly TcpHeader.MarshalSize plus AmsAddressMarshaller.MarshalSize
        /// bytes, and the resulting address is the one the router assigned to this server.
        /// </summary>
        private ResultValue<AmsAddress> sendRegisterPortCommand(string portName, ushort port)
        {
            if (_loopbackClient is null)
            {
                throw new LoopbackNotRegisteredException();
            }
            // The marshaller receives the whole reply, TCP header included, which is why
            // TcpPortConnectResponseFrame is given all of the bytes instead of just the address
            // part.
            var resultMarshaller = new Func<ReadOnlyMemory<byte>, AmsAddress>((data) =>
            {
                TcpPortConnectResponseFrame tcpAmsAddress = new TcpPortConnectResponseFrame(data.Span);
                return tcpAmsAddress.Address;
            });

            // request the dynamic port
            var port2Send = this.IsDynamicPort ? (ushort)0 : port;
            // For a dynamic port 0 is sent, which asks the router to choose one, so the port in
            // the returned address can differ from the port argument.
            var request = new TcpPortConnectRequestFrame(port2Send);
            var data = request.GetBytes();
            // Only the payload size is given here; sendFrameDataAndReceive adds the TCP header
            // size to work out how many bytes to read.
            var bytes2Read = AmsAddressMarshaller.MarshalSize;

            // wait for response
            if (CanLog(LogLevel.Debug)) { 
                Logger?.LogDebug("Sending RegisterPort '{Name}' ({Port}) to router", portName, port);
            }
            // A zero-byte reply gives error 1864, a reply of any other wrong size gives 28, and
            // any exception, including one thrown by the marshaller, also gives 1864.
            var result = this.sendFrameDataAndReceive<AmsAddress>(data, _loopbackClient.GetStream(), bytes2Read, resultMarshaller);
            
            if (result.ErrorCode.Succeeded())
            {
                if (CanLog(LogLevel.Information))
                {
                    Logger?.LogInformation("Port '{Name}' ({Port}) registered at router", portName, port);
                }
            }
            else
            {
                if (CanLog(LogLevel.Error))
                {
                    Logger?.LogError("Couldn't register port '{PortName}' ({Port}, ErrorCode: {ErrorCode})", portName, port, result.ErrorCode);
                }
            }

            return result;
        }

        /// <summary>
        /// Same request as sendRegisterPortCommand, but with asynchronous I/O and cancellation. Its
        /// helper catches only IOException, so a cancellation or other exception reaches the caller
        /// instead of becoming an error code.
        /// </summary>
        private async Task<ResultValue<AmsAddress>> sendRegisterPortCommandAsync(string portName, ushort port, CancellationToken cancel)
        {
            if (_loopbackClient is null)
            {
                throw new LoopbackNotRegisteredException();
            }
            var resultMarshaller = new Func<ReadOnlyMemory<byte>, AmsAddress>((data) =>
            {
                TcpPortConnectResponseFrame tcpAmsAddress = new TcpPortConnectResponseFrame(data.Span);
                return tcpAmsAddress.Address;
            });

            // request the dynamic port
            var port2Send = this.IsDynamicPort ? (ushort)0 : port;
            var request = new TcpPortConnectRequestFrame(port2Send);
            var data = request.GetBytes();
            var bytes2Read = AmsAddressMarshaller.MarshalSize;

            // wait for response
            if (CanLog(LogLevel.Debug))
            {
                Logger?.LogDebug("Sending RegisterPort '{Name}' ({Port}) to router", portName, port);
            }
            var result = await this.sendFrameDataAndReceiveAsync<AmsAddress>(data, _loopbackClient.GetStream(), bytes2Read, resultMarshaller, cancel).ConfigureAwait(false);

            if (result.ErrorCode.Succeeded())
            {
                if (CanLog(LogLevel.Information))
                {
                    Logger?.LogInformation("Port '{Name}' ({Port}) registered at router", portName, port);
                }
            }
            else
            {
                if (CanLog(LogLevel.Error))
                {
                    Logger?.LogError("Couldn't register port '{PortName}' ({Port}, ErrorCode: {ErrorCode})", portName, port, result.ErrorCode);
                }
            }
            return result;
        }
        /// <summary>
        /// Writes a port-close frame without waiting for a reply. Any PortClose reply from the
        /// router is read later by the receive loop, whose PortClose branch ends that loop.
        /// </summary>
        private ResultAds sendUnregisterPortCommand(ushort port)
        {
            ResultAds result;

            // When the base state already says disconnected, it returns error 6 and writes
            // nothing.
            if (!this._isConnected)
            {
                // Close has already been called, so no action is required
                return ResultAds.CreateError((AdsErrorCode)6);
            }

            // on Windows loopback might be deregistered by the time that we are called. So register it again
            // before trying to send CloseRequest
            if (_loopbackClient is null || !_loopbackClient.Connected)
            {
                // Reopens the loopback once. If that fails, the method returns a NoError result
                // without sending, so the disconnect that called it can still go on.
                var resultRegisterAndReceive = TryRegisterLoopbackClient();
                if (resultRegisterAndReceive.Failed())
                {
                    if (CanLog(LogLevel.Information))
                    {
                        Logger?.LogWarning("Cannot send PortClose (Address: '{Address}', ClosingPort '{Port}') because Loopback is not existant!", serverAddress, port);
                    }
                    return ResultAds.CreateError(AdsErrorCode.NoError);
                }
            }
            if (CanLog(LogLevel.Debug))
            {
                Logger?.LogDebug("Sending UnregisterPort '{Address}' to router", serverAddress);
            }

            var closeReq = new TcpPortCloseRequestFrame(port);

            // Goes through sendTcpFrame, which checks IsRouterConnected and throws
            // LoopbackNotRegisteredException if the reconnect above did not produce a working
            // socket.
            int size2Transmit = sendTcpFrame(closeReq);

            // The result is set directly because no reply is read here, so reaching this line
            // means the frame was written without an exception.
            result = ResultAds.CreateError(AdsErrorCode.NoError);

            if (result.ErrorCode.Succeeded())
            {
                if (CanLog(LogLevel.Information))
                {
                    Logger?.LogInformation("Port '{Name}' ({Port}) unregistered at router", portName, port);
                }
            }
            else
            { 
                if (CanLog(LogLevel.Error))
                {
                    Logger?.LogError("Couldn't unregister port '{PortName}' ({Port}, ErrorCode: {ErrorCode})", portName, port, result.ErrorCode);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false both when an open client already exists and when no socket could be made;
        /// true means a new connection replaced the old one.
        /// </summary>
        private async Task<bool> RegisterLoopbackClientAsync(CancellationToken cancel)
        {
            if (_loopbackClient is not null && _loopbackClient.Connected)
            {
                return false;
            }
            // A client object whose socket is no longer connected is closed first, so its socket
            // is released before the field is replaced.
            if (_loopbackClient is not null)
            {
                OnCloseConnection();
            }
            
            var socket = await SocketFactory.CreateAndConnectAsync(Logger, cancel).ConfigureAwait(false);
            if (socket is not null)
            {
                _loopbackClient = new TcpClient();
                _loopbackClient.Client = socket;
                // The receive timeout bounds each blocking read on the loopback, so a silent
                // router cannot hold a reader forever.
                _loopbackClient.ReceiveTimeout = s_loopbackReceiveTimeout;
                Logger?.LogInformation("Internal connection for AmsServer established for RouterAddress '{IPAddress}:{Port} ({Type})'", AmsConfiguration.RouterLoopbackAddress, AmsConfiguration.RouterLoopbackPort, channelPortType);
            }
            return socket is not null;
        }

        /// <summary>
        /// Same connect steps as the async form. It also records whether the socket is a Unix
        /// domain socket or an IPv4 socket, so log messages and rethrowLoopbackNotRegistered can
        /// name the right endpoint.
        /// </summary>
        private bool RegisterLoopbackClient()
        {
            if (_loopbackClient is not null && _loopbackClient.Connected)
            {
                return false;
            }
            if (_loopbackClient is not null)
            {
                OnCloseConnection();
            }

            var socket = SocketFactory.CreateAndConnect(Logger);
            
            if (socket is not null)
            {
                // Only Unix and InterNetwork are mapped; any other address family leaves
                // channelPortType at its previous value.
                switch (socket.AddressFamily) 
                {
                    case AddressFamily.Unix: 
                        channelPortType = ChannelPortType.UnixSocket;
                        break;
                    case AddressFamily.InterNetwork:
                        channelPortType = ChannelPortType.Loopback;
                        break;
                }
                _loopbackClient = new TcpClient();
                _loopbackClient.Client = socket;
                _loopbackClient.ReceiveTimeout = s_loopbackReceiveTimeout;
                if (CanLog(LogLevel.Information))
                { 
                    Logger?.LogInformation("Internal connection for AmsServer established for Address '{Address}' (PortType: {PortType})", getAddressInfo(this.channelPortType), this.channelPortType);
                }
            }
            return (socket is not null);
        }

        /// <summary>
        /// Produces text for log messages only; port types other than UnixSocket and Loopback give
        /// an empty string.
        /// </summary>
        string getAddressInfo(ChannelPortType channelPortType)
        {
            string result = string.Empty;
            if(channelPortType == ChannelPortType.UnixSocket)
            {
                result = "UnixSocketPath: " + AmsConfiguration.UnixDomainSocketPath;
            }
            else if (channelPortType == ChannelPortType.Loopback)
            {
                result = $"LoopbackAddress: {AmsConfiguration.RouterLoopbackAddress} LoopbackPort: {AmsConfiguration.RouterLoopbackPort}";
            }
            return result;
        }

        /// <summary>
        /// Returns true only when a client was actually closed. The port type is reset to None
        /// after logging, so the shutdown log still shows the endpoint that was in use.
        /// </summary>
        protected override bool OnCloseConnection()
        {
            if (_loopbackClient is not null)
            {
                _loopbackClient.Close();
                _loopbackClient = null;
                if (CanLog(LogLevel.Information))
                {
                    Logger?.LogInformation("Internal connection for AmsServer shutdown for Address '{Address}' (PortType: {PortType})", getAddressInfo(this.channelPortType), this.channelPortType);
                }
                this.channelPortType = ChannelPortType.None;
                
                return true;
            }
            return false;
        }

        /// <summary>
        /// When the loopback is still connected this reports success with the current serverAddress
        /// and sends nothing. Otherwise it reconnects and registers the same port name and port
        /// again, and raises Reconnected only when that registration succeeds.
        /// </summary>
        protected override async Task<ResultValue<AmsAddress>> OnRestartRouterCommunicationAsync(CancellationToken cancel)
        {
            ResultValue<AmsAddress> result = ResultValue<AmsAddress>.Empty;
            if (_loopbackClient is null || !_loopbackClient.Connected)
            {
                try
                {
                    var registered = await RegisterLoopbackClientAsync(cancel);
                    // A null client here means SocketFactory returned no socket. The
                    // LoopbackNotRegisteredException thrown is not a SocketException, so the catch
                    // below does not handle it and it reaches the caller.
                    if(_loopbackClient is null)
                    {
                        throw new LoopbackNotRegisteredException();
                    }
                    result = await sendRegisterPortCommandAsync(this.portName, (ushort)this.serverAddress.Port, cancel).ConfigureAwait(false);

                    if (result.Succeeded)
                    {
                        OnConnectionStatusChanged(this, new ServerConnectionStateChangedEventArgs(ServerAddress, ServerConnectionState.Reconnected));
                    }
                }
                catch (SocketException se2)
                {
                    if (CanLog(LogLevel.Error))
                    {
                        Logger?.LogError(se2, "[OnRestartRouterCommunicationAsync] Failed to reconnect to the router (SocketErrorCode: {ErrorCode})", se2.SocketErrorCode);
                    }
                    // Only refused and aborted connections become error results, with
                    // ConnectionRefused mapped to 10061 and ConnectionAborted to 1878, so the
                    // caller can retry later. Any other socket error is wrapped and thrown.
                    if (se2.SocketErrorCode == SocketError.ConnectionRefused)
                    {
                        result = ResultValue<AmsAddress>.CreateError((AdsErrorCode)10061);
                    }
                    else if (se2.SocketErrorCode == SocketError.ConnectionAborted)
                    {
                        result = ResultValue<AmsAddress>.CreateError((AdsErrorCode)1878);
                    }
                    else
                    {
                        throw new LoopbackNotRegisteredException($"Couldn't register Loopback port (SocketException: {se2.SocketErrorCode}, {se2.Message})!", se2);
                    }
                }
            }
            else
            {
                result = ResultValue<AmsAddress>.CreateSuccess(this.serverAddress);
            }
            return result;
        }
        /// <summary>
        /// Synchronous counterpart of the async restart. When the loopback is still connected it
        /// returns ResultValue&lt;AmsAddress&gt;.Empty without touching the connection.
        /// </summary>
        protected override ResultValue<AmsAddress> OnRestartRouterCommunication()
        {
            ResultValue<AmsAddress> result = ResultValue<AmsAddress>.Empty;
            if (_loopbackClient is null || !_loopbackClient.Connected)
            {
                try
                {
                    this.RegisterLoopbackClient();
                    if(_loopbackClient is null)
                    {
                        throw new LoopbackNotRegisteredException();
                    }
                    result = sendRegisterPortCommand(this.portName, (ushort)this.serverAddress.Port);

                    if (result.Succeeded)
                    {
                        OnConnectionStatusChanged(this, new ServerConnectionStateChangedEventArgs(ServerAddress, ServerConnectionState.Reconnected));
                    }

                }
                catch (SocketException se2)
                {
                    if (CanLog(LogLevel.Error))
                    {
                        Logger?.LogError(se2, "[OnRestartRouterCommunication] Failed to reconnect to the router (SocketErrorCode: {ErrorCode})", se2.SocketErrorCode);
                    }
                    if (se2.SocketErrorCode == SocketError.ConnectionRefused)
                    {
                        result = ResultValue<AmsAddress>.CreateError((AdsErrorCode)10061);
                    }
                    else if (se2.SocketErrorCode == SocketError.ConnectionAborted)
                    {
                        result = ResultValue<AmsAddress>.CreateError((AdsErrorCode)1878);
                    }
                    else
                    {
                        throw new LoopbackNotRegisteredException($"Couldn't register Loopback port (SocketException: {se2.SocketErrorCode}, {se2.Message})!", se2);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Requires an open loopback client. On success it returns NoError; write failures are
        /// turned into error codes instead of exceptions.
        /// </summary>
        protected override async Task<AdsErrorCode> OnSendAsync(AmsAddress source,
                                                                AmsAddress target,
                                                                byte[] bytes,
                                                                int offset,
                                                                int length,
                                                                CancellationToken cancel)
        {
            AdsErrorCode result;
            EndPoint ep = _loopbackClient.Client.LocalEndPoint;
            EndPoint ep2 = _loopbackClient.Client.RemoteEndPoint;
            if (CanLog(LogLevel.Debug))
            {
                Logger?.LogDebug("OnSendAsync '{Length}' bytes {Source} --> {Dest} ({local} --> {remote})", length, source, target, ep, ep2);
            }
            try
            {
                await _loopbackClient.GetStream().WriteAsync(bytes, 0, bytes.Length, cancel).ConfigureAwait(false);
                result = AdsErrorCode.NoError;
            }
            catch (IOException ioex)
            {
                int hr = ioex.HResult;
                // The numeric SocketError value becomes the ADS error code, so a ConnectionReset
                // (10054) returns AdsErrorCode 10054.
                if (ioex.InnerException is SocketException se)
                {
                    switch (se.SocketErrorCode)
                    {
                        case SocketError.ConnectionAborted:
                        case SocketError.ConnectionReset:
                        case SocketError.ConnectionRefused:
                            {
                                // Aborted, reset or refused connections drop the loopback, so
                                // IsRouterConnected turns false and a later restart builds a new
                                // connection; other socket errors keep the client.
                                UnregisterLoopback();
                                result = (AdsErrorCode)se.SocketErrorCode;
                            }
                            break;
                        default:
                            result = (AdsErrorCode)se.SocketErrorCode;
                            break;
                    }
                }
                else
                {
                    result = (AdsErrorCode)1;
                }
            }
            catch (InvalidOperationException)
            {
                // GetStream throws InvalidOperationException when the socket is not connected, so
                // the stale client is dropped and error 1 is returned.
                UnregisterLoopback();
                result = (AdsErrorCode)1;
            }
            return result;
        }

        /// <summary>
        /// Blocking send with no exception handling, so I/O errors reach the caller; source and
        /// target are used only in the debug log.
        /// </summary>
        protected override AdsErrorCode OnSend(AmsAddress source, AmsAddress target, byte[] bytes, int offset, int length)
        {

            EndPoint ep = _loopbackClient.Client.LocalEndPoint;
            EndPoint ep2 = _loopbackClient.Client.RemoteEndPoint;
            if (CanLog(LogLevel.Debug))
            {
                Logger?.LogDebug("OnSend '{Length}' bytes {Source} --> {Dest} ({local} --> {remote})", length, source, target, ep, ep2);
            }
            _loopbackClient.GetStream().Write(bytes, 0, bytes.Length);
            return AdsErrorCode.NoError;
        }

        /// <summary>
        /// Returns how many bytes ReadExactBytes delivered. It returns 0 without reading when there
        /// is no stream or the stream cannot be read, and every frame reader uses that 0 to end the
        /// receive loop.
        /// </summary>
        private int OnReceive(byte[] stateBuffer, int offset, int length, string debugHint, CancellationToken cancel)
        {
            EndPoint ep = _loopbackClient.Client.LocalEndPoint;
            EndPoint ep2 = _loopbackClient.Client.RemoteEndPoint;
            int readBytes = 0;
            Stream loopbackStream = GetLoopbackStream();
            if(loopbackStream is not null)
            { 
                if (loopbackStream.CanRead)
                {
                    readBytes = loopbackStream.ReadExactBytes(stateBuffer, offset, length, debugHint, logger, cancel);
                }
                else
                {
                    if (CanLog(LogLevel.Warning))
                    {
                        Logger?.LogWarning("[OnReceive] Stream '{Hint}'  is not open for read, Local:{local} <-- Remote:{remote}", debugHint, ep, ep2);
                    }
                }
            }
            else
            {
                if (CanLog(LogLevel.Warning))
                {
                    Logger?.LogWarning("[OnReceive] Stream '{Hint}' is not open, Local:{local} <-- Remote:{remote}", debugHint, ep, ep2);
                }
            }            

            if (CanLog(LogLevel.Trace))
            {
                Logger?.LogTrace("[OnReceive] {ByteCount} bytes ({Hint}), Local:{local} <-- Remote:{remote})", readBytes, debugHint, ep, ep2);
            }
            return readBytes;
        }

        /// <summary>
        /// Maps refused and aborted connections to the same codes used by the restart methods, and
        /// wraps other socket errors in LoopbackNotRegisteredException. NoError is also returned
        /// when a connection already existed.
        /// </summary>
        protected AdsErrorCode TryRegisterLoopbackClient()
        {
            try
            {
                RegisterLoopbackClient(); //Try again to connect to TwinCATRouter
                return (AdsErrorCode.NoError);
            }
            catch (SocketException se3)
            {
                if (se3.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    return (AdsErrorCode)10061;
                }
                if (se3.SocketErrorCode == SocketError.ConnectionAborted)
                {
                    return (AdsErrorCode)1878;
                }
                throw new LoopbackNotRegisteredException($"Couldn't register Loopback port (SocketException: {se3.SocketErrorCode}, {se3.Message})!", se3);
            }
        }

        /// <summary>
        /// Wraps each outgoing AMS command in its TCP frame before OnSend writes it to the socket.
        /// </summary>
        protected override byte[] OnMarshalAmsCommandForNetwork(AmsCommand command)
        {
            return TcpFrameMarshaller.Marshal(command);
        }

        /// <summary>
        /// Reads the fixed-size TCP header that starts every frame. After a cancellation the header
        /// stays null and the caller stops; a gap between the bytes read and the bytes parsed is
        /// only logged, because the caller judges the result by its count and by IsValid.
        /// </summary>
        private int receiveTcpHeader(string debugHint, CancellationToken cancel, out TcpHeader header)
        {
            if (!IsRouterConnected)
            {
                throw new LoopbackNotConnectedException();
            }
            int threadId = Thread.CurrentThread.ManagedThreadId;
            int readBytesHeader = 0;
            header = null;
            int bytesNeeded = TcpHeader.MarshalSize;
            byte[] headerBytes = new byte[bytesNeeded];

            readBytesHeader = OnReceive(headerBytes, 0, bytesNeeded, debugHint, cancel);
            if (!cancel.IsCancellationRequested)
            {
                int parsedBytes = TcpHeaderMarshaller.Unmarshal(headerBytes, 0, out header);
                if (parsedBytes != readBytesHeader && !cancel.IsCancellationRequested)
                {
                    if (CanLog(LogLevel.Information))
                    {
                        Logger?.LogInformation("Receive loop is broken from opposite side (Unmarshaled: {UnmarshaledBytes}, ReadBytes: {ReadBytes}, ThreadId: {Thread})", parsedBytes, readBytesHeader, threadId);
                    }
                }
            }
            if (CanLog(LogLevel.Debug))
            {
                Logger?.LogTrace("[receiveTcpHeader] TcpHeader with {ByteCount} bytes received (ThreadId: {Thread})", readBytesHeader, threadId);
            }
            return readBytesHeader;
        }

        /// <summary>
        /// Reads exactly one frame per call and returns whether the loop should stop, together with
        /// the total bytes consumed. The read order is fixed: TCP header first, then a body chosen
        /// by the header flags, so that the next call starts on a frame boundary.
        /// </summary>
        protected override (bool, int) OnReceiveAmsCommands(IObserver<AmsCommand> ob, string debugHint)
        {
            bool doBreak = false;
            int readBytesTcpHeader = 0;
            // Waiting with the connection token means a disconnect during the wait throws
            // OperationCanceledException before anything is read.
            this._receiveLock.Wait(_connectionCancel.Token);

            try
            {
                readBytesTcpHeader = receiveTcpHeader(debugHint, _connectionCancel.Token, out var header);
                // A count of 0 means the peer closed or no stream exists, and a null header means
                // the read was cancelled; either way there is nothing left to parse.
                doBreak = (readBytesTcpHeader == 0) || (header is null) || (_connectionCancel.IsCancellationRequested);

                if (!doBreak)
                {
                    bool tcpVerified = header.IsValid();
                    // A header that fails IsValid gives no length the reader can trust, so the
                    // stream cannot be brought back to a frame boundary. The loopback is therefore
                    // closed and nulled, which ends the loop and makes IsRouterConnected false
                    // until a restart.
                    if (!tcpVerified)
                    {
                        // Errors are logged only while still connected and not cancelled, so a
                        // normal shutdown, which can leave a garbled final read, does not log
                        // them.
                        if (IsRouterConnected && !_connectionCancel.IsCancellationRequested && CanLog(LogLevel.Error))
                        {
                            Logger?.LogError("[OnReceiveAmsCommands] TcpHeader invalid. Dump: {Header}", header.Dump());
                            var bytesNeeded = header.cbSize;
                            Logger?.LogError("[OnReceiveAmsCommands] TcpHeader indicates '{Bytes}' bytes of data content. This frame will be ignored!.", bytesNeeded);
                            Logger?.LogError("[OnReceiveAmsCommands] The last '{Count}' received AMS frames are\r\n{Stack}", _receivedStack.Count, _receivedStack.Dump());
                        }
                        doBreak = true;
                        if (_loopbackClient is not null)
                        {
                            _loopbackClient.Close();
                            _loopbackClient = null;
                        }
                    }
                    else if (header.bClose == AmsTcpHeaderFlags.AmsTcpPortRouterNotification)
                    {
                        if (CanLog(LogLevel.Trace))
                        {
                            Logger?.LogTrace("[OnReceiveAmsCommands] Receiving RouterNotification");
                        }
                        // The body is a 4-byte state. receiveRouterState returns state 0 for raw
                        // values it does not know, and that state is recorded in the history but
                        // not forwarded.
                        int readRouterState = receiveRouterState(debugHint, _connectionCancel.Token, out var amsRouterState);

                        readBytesTcpHeader += readRouterState;

                        doBreak = (readRouterState == 0) || _connectionCancel.IsCancellationRequested;

                        _receivedStack.Push(new ReceiveFrameInfoRouterNotification(amsRouterState, header, readBytesTcpHeader));

                        // unknown router states are not forwarded
                        if (amsRouterState != 0)
                        {
                            if (CanLog(LogLevel.Debug))
                            {
                                Logger?.LogDebug("[OnReceiveAmsCommands] RouterNotification State: {State} received", amsRouterState);
                            }

                            this.OnRouterNotification(amsRouterState, this.hUser);
                        }
                    }
                    else if (header.bClose == AmsTcpHeaderFlags.Data)
                    {
                        if (CanLog(LogLevel.Trace))
                        {
                            Logger?.LogTrace("[OnReceiveAmsCommands] Receiving AmsCommand header");
                        }

                        AmsCommand command = null;
                        int readAmsHeader = receiveAmsHeader(debugHint, _connectionCancel.Token, out var amsHeader);
                        readBytesTcpHeader += readAmsHeader;
                        // The AMS header must be read before its CbData can say how many payload
                        // bytes follow.
                        doBreak = readAmsHeader == 0 || amsHeader is null || _connectionCancel.IsCancellationRequested;

                        if (amsHeader is not null)
                        {
                            uint cbData = amsHeader.CbData;
                            // The TCP length covers the AMS header plus the data. With a 32-byte
                            // AMS header and a TCP cbSize of 40, CbData has to be 8 for the frame
                            // to be accepted.
                            uint cbSizeAmsHeader = header.cbSize - (uint)AmsHeaderMarshaller.MarshalSize();
                            if (cbData == cbSizeAmsHeader)
                            {
                                // A payload is read only when CbData is above 0; otherwise a
                                // command with an empty data array is built from the header alone.
                                if (amsHeader.CbData > 0)
                                {
                                    int readCmd = receiveAmsCommandPayload(amsHeader, debugHint, _connectionCancel.Token, out command);
                                    readBytesTcpHeader += readCmd;
                                    doBreak = readCmd == 0 || command is null || _connectionCancel.Token.IsCancellationRequested;
                                }
                                else
                                {
                                    AdsErrorCode errorCode = (AdsErrorCode)amsHeader.ErrCode;
                                    if (!doBreak)
                                    {
                                        command = new AmsCommand(amsHeader, Array.Empty<byte>());
                                    }
                                }
                            }
                            else
                            {
                                if (CanLog(LogLevel.Error))
                                {
                                    string sCommand = amsHeader.Dump();
                                    Logger?.LogError("[OnReceiveAmsCommands] ServerAddress:{ServerAddress},Hint:{debugHint}: AmsHeader Data mismatch (CbSize: {AmsSize}), TcpHeader (CbSize: {TcpSize}), AmsHeader: {Header}", ServerAddress, debugHint, cbSizeAmsHeader, cbData, sCommand);
                                }
                                /* the receive loop is out of order => break */
                                doBreak = true;
                                command = new AmsErrorResponse(amsHeader, (AdsErrorCode)14, false);
                                if (_loopbackClient is not null)
                                {
                                    _loopbackClient.Close();
                                    _loopbackClient = null;
                                }
                            }
                        }

                        if (command is not null)
                        {
                            var target = command.Header.Target;
                            // A command is accepted as addressed to this server when its target
                            // equals ServerAddress, or when the target uses a loopback NetId with
                            // the same port. A mismatch only logs a warning; the command is still
                            // recorded and forwarded.
                            bool isOk = (target == ServerAddress) || (target.NetId.IsLoopback && target.Port == ServerAddress.Port);

                            if (!isOk)
                            {
                                if (CanLog(LogLevel.Warning))
                                {
                                    string s = command.Header.Dump();
                                    Logger?.LogWarning("[OnReceiveAmsCommands] ServerAddress:{ServerAddress},Hint:{debugHint}: Package is not for me, Header: {Header}", ServerAddress, debugHint, s);
                                }
                            }
                            if (CanLog(LogLevel.Trace))
                            {
                                Logger?.LogTrace("[OnReceiveAmsCommands] AmsCommand {Command} received", command.Dump());
                            }

                            // The frame is recorded before OnNext, so the history already contains
                            // it if the observer's handling leads to an error dump.
                            _receivedStack.Push(new ReceiveFrameInfoCommand(command, header, readBytesTcpHeader));

                            ob.OnNext(command);
                        }
                        else
                        {
                            // Frames whose command could not be built are recorded as well, with a
                            // null command, so the history also shows failed reads.
                            _receivedStack.Push(new ReceiveFrameInfoCommand(command, header, readBytesTcpHeader));
                        }
                    }
                    else if (header.bClose == AmsTcpHeaderFlags.AmsTcpPortConnect)
                    {
                        if (CanLog(LogLevel.Trace))
                        {
                            Logger?.LogTrace("[OnReceiveAmsCommands] Receiving PortConnect");
                        }
                        // The 12-byte port-connect reply is only logged and recorded; the loop
                        // continues unless nothing was read or the connection was cancelled.
                        int readConnectResponse = receiveConnectResponse(debugHint, _connectionCancel.Token, out var adsError, out var address);
                        if (CanLog(LogLevel.Debug))
                        {
                            Logger?.LogDebug("[OnReceiveAmsCommands] PortConnect ErrorCode: {Error}, Address:{Address} received", adsError, address);
                        }

                        readBytesTcpHeader += readConnectResponse;
                        doBreak = readConnectResponse == 0 || _connectionCancel.IsCancellationRequested;

                        _receivedStack.Push(new ReceiveFrameInfoPortConnect(address, header, readBytesTcpHeader));
                    }
                    else if (header.bClose == AmsTcpHeaderFlags.AmsTcpPortClose)
                    {
                        if (CanLog(LogLevel.Trace))
                        {
                            Logger?.LogTrace("[OnReceiveAmsCommands] Receiving PortClose");
                        }
                        // A port-close reply always ends the loop, whatever error code it carries.
                        int readConnectRepsonse = receiveCloseResponse(debugHint, _connectionCancel.Token, out var adsError);
                        if (CanLog(LogLevel.Debug))
                        {
                            Logger?.LogDebug("[OnReceiveAmsCommands] PortClose ErrorCode: {Error} received", adsError);
                        }
                        readBytesTcpHeader += readConnectRepsonse;
                        _receivedStack.Push(new ReceiveFrameInfoPortClose(adsError, header, readBytesTcpHeader));
                        doBreak = true;
                    }
                    else if (IsRouterConnected && !_connectionCancel.IsCancellationRequested)
                    {
                        Logger?.LogWarning("[OnReceiveAmsCommands] Unknown TcpHeader flags. Dump: {Header}", header.Dump());
                        // The body of a frame with unknown flags is read into a buffer of cbSize
                        // bytes and discarded, so the next call starts at the following TCP
                        // header.
                        var bytesNeeded = header.cbSize;
                        byte[] data = new byte[bytesNeeded];
                        int readData = OnReceive(data, 0, (int)bytesNeeded, debugHint, _connectionCancel.Token);
                        Logger?.LogWarning("[OnReceiveAmsCommands] Unknown AMS Data received (Bytes: {Bytes}). This will be ignored!", readData);
                        readBytesTcpHeader += readData;
                        doBreak = readData == 0 || _connectionCancel.IsCancellationRequested;
                    }
                    else
                    {
                        // Unknown flags that arrive after the router disconnected or during
                        // cancellation end the loop without reading further.
                        doBreak = true;
                    }
                }
            }
            finally
            {
                // The lock is released in finally, so an exception in any branch, including a
                // cancellation, does not block the next receive call.
                _receiveLock.Release();
            }
            return (doBreak, readBytesTcpHeader);
        }

        /// <summary>
        /// Reads a 4-byte value in host byte order through BitConverter and maps it: raw 0 becomes
        /// state 1, 1 becomes 2, 2 becomes 3, and anything else becomes 0. For example, a raw 1
        /// becomes state 2.
        /// </summary>
        private int receiveRouterState(string debugHint, CancellationToken cancel, out AmsRouterState state)
        {
            if (!IsRouterConnected)
            {
                throw new LoopbackNotRegisteredException();
            }

            int readBytesTcpHeader = 0;
            state = 0;

            // Cancellation throws here instead of returning 0, so it leaves OnReceiveAmsCommands
            // as an exception after the lock is released.
            if (cancel.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancel);
            }
            uint stateLength = 4;
            byte[] dataBuffer = new byte[stateLength];
            readBytesTcpHeader = OnReceive(dataBuffer, 0, (int)stateLength, debugHint, cancel);

            switch (BitConverter.ToUInt32(dataBuffer, 0))
            {
                case 0:
                    state = (AmsRouterState)1;
                    break;
                case 1:
                    state = (AmsRouterState)2;
                    break;
                case 2:
                    state = (AmsRouterState)3;
                    break;
                default:
                    state = 0;
                    break;
            }
            return readBytesTcpHeader;
        }

        /// <summary>
        /// Waits up to _sendTimeout for the notification lock. If the wait fails it logs an error
        /// but still forwards the notification to the base class, and the using block disposes the
        /// lock token either way.
        /// </summary>
        public override void OnRouterNotification(AmsRouterState amsRouterState, nint hUser)
        {
            var (lockToken, isLockSuccessfull) = syncRouterNotification.Lock(this._sendTimeout);
            using (lockToken)
            {
                if (!isLockSuccessfull)
                {
                    if (CanLog(LogLevel.Error))
                    {
                        Logger?.LogError("Failed to get RouterNotification lock");
                    }
                }
                base.OnRouterNotification(amsRouterState, hUser);
            }
        }

        /// <summary>
        /// Takes the same lock as OnRouterNotification, so router notifications and service removal
        /// are handled one at a time. The loopback is dropped before the base class reacts.
        /// </summary>
        public override void OnSystemServiceRemoved()
        {
            var (lockToken, isLockSuccessfull) = syncRouterNotification.Lock(this._sendTimeout);
            using (lockToken)
            {
                if (!isLockSuccessfull)
                {
                    if (CanLog(LogLevel.Error))
                    {
                        Logger?.LogError("Failed to get RouterNotification lock");
                    }
                }
                this.UnregisterLoopback();

                base.OnSystemServiceRemoved();
            }
        }

        /// <summary>
        /// Named entry point used by the send and service-removal paths; it closes and clears the
        /// loopback through OnCloseConnection.
        /// </summary>
        private void UnregisterLoopback()
        {
            OnCloseConnection();
        }

        /// <summary>
        /// Reads the 12-byte port-connect reply: a 4-byte error code followed by the marshalled
        /// address, both read through BinaryReader, which reads little-endian. The error starts as
        /// 1 and the address as Empty until parsed.
        /// </summary>
        private int receiveConnectResponse(string debugHint, CancellationToken cancel, out AdsErrorCode errorCode, out AmsAddress address)
        {
            if (!IsRouterConnected)
            {
                throw new LoopbackNotRegisteredException();
            }
            int readBytesTcpHeader = 0;
            errorCode = (AdsErrorCode)1;
            address = AmsAddress.Empty;
            // A cancellation returns 0 with error 1878 before any read, and the caller treats the
            // 0 as a break.
            if (cancel.IsCancellationRequested)
            {
                errorCode = (AdsErrorCode)1878;
                return 0;
            }

            // error (4) + address(8) = 12
            uint portLength = 12;
            byte[] dataBuffer = new byte[portLength];
            readBytesTcpHeader = OnReceive(dataBuffer, 0, (int)portLength, debugHint, cancel);

            using (MemoryStream mem = new MemoryStream(dataBuffer))
            {
                using (BinaryReader reader = new BinaryReader(mem))
                {
                    errorCode = (AdsErrorCode)reader.ReadUInt32();
                    AmsAddressMarshaller.Unmarshal(reader, out address);
                }
            }
            return readBytesTcpHeader;
        }

        /// <summary>
        /// Reads the 4-byte error code of a port-close reply in host byte order; as in
        /// receiveConnectResponse, a cancellation returns 0 with error 1878 and reads nothing.
        /// </summary>
        private int receiveCloseResponse(string debugHint, CancellationToken cancel, out AdsErrorCode errorCode)
        { 
            if (!IsRouterConnected)
            {
                throw new LoopbackNotRegisteredException();
            }
            int readBytesTcpHeader = 0;
            errorCode = (AdsErrorCode)1;
            AmsAddress address = AmsAddress.Empty;
            if (cancel.IsCancellationRequested)
            {
                errorCode = (AdsErrorCode)1878;
                return 0;
            }

            // error (4)
            int errorLength = 4;
            byte[] dataBuffer = new byte[errorLength];
            readBytesTcpHeader = OnReceive(dataBuffer, 0, errorLength, debugHint, cancel);
            errorCode = (AdsErrorCode)BitConverter.ToUInt32(dataBuffer, 0);
            return readBytesTcpHeader;
        }

        /// <summary>
        /// Reads the fixed-size AMS header. Unlike the connect and close readers, cancellation
        /// throws OperationCanceledException here instead of returning 0.
        /// </summary>
        private int receiveAmsHeader(string debugHint, CancellationToken cancel, out AmsHeader header)
        {
            if (!IsRouterConnected)
            {
                throw new LoopbackNotConnectedException();
            }
            int readBytesTcpHeader = 0;

            if (cancel.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancel);
            }

            int bytesNeeded = AmsHeaderMarshaller.MarshalSize();
            byte[] buffer = new byte[bytesNeeded];
            readBytesTcpHeader = OnReceive(buffer, 0, bytesNeeded, debugHint, cancel);

            // The parsed count is not compared with the bytes read; the caller checks
            // readAmsHeader and whether the header is null.
            int parsedBytes = AmsHeaderMarshaller.Unmarshal(buffer, out header);
            return readBytesTcpHeader;
        }

        /// <summary>
        /// Reads exactly CbData payload bytes and pairs them with the header to form the
        /// AmsCommand. It throws for a null header, an unconnected router or a prior cancellation.
        /// </summary>
        private int receiveAmsCommandPayload(AmsHeader header, string debugHint, CancellationToken cancel, out AmsCommand command)
        {
            if (header is null)
            {
                throw new ArgumentNullException(nameof(header));
            }
            if (!IsRouterConnected)
            {
                throw new LoopbackNotRegisteredException();
            }

            int readBytesTcpHeader = 0;
            command = null;

            if (cancel.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancel);
            }

            // 104857600 is 100 × 1024 × 1024. Larger frames are only logged as a warning and are
            // still allocated and read.
            if (header.CbData > 104857600u)
            {
                string largeDataInfo = $"LargeFrame: {header}";
                Logger?.LogWarning(largeDataInfo);
            }
            try
            {
                var data = new byte[header.CbData];
                readBytesTcpHeader = OnReceive(data, 0, (int)header.CbData, debugHint, cancel);
                command = new AmsCommand(header, data);
            }
            catch (OutOfMemoryException oom)
            {
                string info = $"{oom.Message} (AmsHeader: {header.Dump()}, Hint: {debugHint})";
                Logger?.LogCritical(info);
                throw new OutOfMemoryException(info, oom);
            }

            return readBytesTcpHeader;
        }

        private static int s_loopbackCancelCheckTime = 5000;

        /// <summary>
        /// Instance shortcut that passes this server's logger to the static helper.
        /// </summary>
        private ResultValue<T> sendFrameDataAndReceive<T>(ReadOnlyMemory<byte> command,
                                                           Stream stream,
                                                           int valueMarshalSize,
                                                           Func<ReadOnlyMemory<byte>, T> resultMarshaller)
         => sendFrameDataAndReceive<T>(command, stream, valueMarshalSize, resultMarshaller, this.logger);

        /// <summary>
        /// Instance shortcut that passes this server's logger and the cancellation token to the
        /// async helper.
        /// </summary>
        private Task<ResultValue<T>> sendFrameDataAndReceiveAsync<T>(ReadOnlyMemory<byte> command,
                                                                       Stream stream,
                                                                       int valueMarshalSize,
                                                                       Func<ReadOnlyMemory<byte>, T> resultMarshaller,
                                                                       CancellationToken cancel)
         => sendFrameDataAndReceiveAsync<T>(command, stream, valueMarshalSize, resultMarshaller, this.logger, cancel);

        /// <summary>
        /// Sends a request frame and reads a reply of known size. Zero bytes gives 1864, a wrong
        /// count gives 28, and a full buffer, TCP header included, goes to resultMarshaller. With a
        /// 6-byte TCP header and an 8-byte value, 14 bytes are expected.
        /// </summary>
        private static ResultValue<T> sendFrameDataAndReceive<T>(ReadOnlyMemory<byte> command,
                                                                   Stream stream,
                                                                   int valueMarshalSize,
                                                                   Func<ReadOnlyMemory<byte>, T> resultMarshaller,
                                                                   ILogger logger)
        {
            if (stream is null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (resultMarshaller is null)
            {
                throw new ArgumentNullException(nameof(resultMarshaller));
            }

            var result = ResultValue<T>.Empty;
            try
            {
                // send the first byte0, then the dynamic package
                sendData(stream, command);
                // receive response and read into data buffer
                int expectedResponseSize = valueMarshalSize + TcpHeader.MarshalSize;
                byte[] data = new byte[expectedResponseSize];
                // Blocks until the buffer is full or the stream ends. A receive timeout on the
                // socket surfaces as an exception, which the catch below turns into 1864.
                int n = receiveResponse(stream, data);
                if (n == 0)
                {
                    if (logger is not null)
                        logger.LogError("AmsServerNet: The Endpoint refused to send data and closed the connection!");

                    result = new ResultValue<T>((AdsErrorCode)1864, default(T));
                }
                else if (n != expectedResponseSize)
                {
                    if (logger is not null)
                        logger.LogError("AmsServerNet: The Request Response has a wrong size");

                    result = new ResultValue<T>((AdsErrorCode)28, default(T));
                }
                else
                {
                    AdsErrorCode errorCode = result.ErrorCode;
                    errorCode = AdsErrorCode.NoError;

                    T dataResponse = resultMarshaller(data.AsMemory());
                    result = new ResultValue<T>(errorCode, dataResponse);
                }
            }
            catch (Exception ex)
            {
                if (logger is not null)
                    logger.LogError(ex.Message);

                result = new ResultValue<T>((AdsErrorCode)1864, default(T));
            }
            return result;
        }

        /// <summary>
        /// Asynchronous form of sendFrameDataAndReceive with the same size checks. Only IOException
        /// is caught; its inner SocketError number becomes the ADS code, otherwise 1864 is used,
        /// and cancellations and other exceptions reach the caller.
        /// </summary>
        private async Task<ResultValue<T>> sendFrameDataAndReceiveAsync<T>(ReadOnlyMemory<byte> command,
                                                                                    Stream stream,
                                                                                    int valueMarshalSize,
                                                                                    Func<ReadOnlyMemory<byte>, T> resultMarshaller,
                                                                                    ILogger logger,
                                                                                    CancellationToken cancel)
        {
            if (stream is null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (resultMarshaller is null)
            {
                throw new ArgumentNullException(nameof(resultMarshaller));
            }

            var result = ResultValue<T>.Empty;
            try
            {
                // send the first byte0, then the dynamic package
                await sendDataAsync(stream, command, cancel).ConfigureAwait(false);

                // receive response and read into data buffer
                int expectedResponseSize = valueMarshalSize + TcpHeader.MarshalSize;
                byte[] data = new byte[expectedResponseSize];
                int n = await receiveResponseAsync(stream, data, cancel).ConfigureAwait(false);
                if (n == 0)
                {
                    if (logger is not null)
                        logger.LogError("AmsServerNet: The Endpoint refused to send data and closed the connection!");

                    result = new ResultValue<T>((AdsErrorCode)1864, default(T));
                }
                else if (n != expectedResponseSize)
                {
                    if (logger is not null)
                        logger.LogError("AmsServerNet: The Request Response has a wrong size");

                    result = new ResultValue<T>((AdsErrorCode)28, default(T));
                }
                else
                {
                    AdsErrorCode errorCode = result.ErrorCode;
                    errorCode = AdsErrorCode.NoError;

                    T dataResponse = resultMarshaller(data.AsMemory());
                    result = new ResultValue<T>(errorCode, dataResponse);
                }
            }
            catch (IOException ex)
            {
                logger?.LogError(ex.Message);

                if (ex.InnerException is SocketException se)
                {
                    result = new ResultValue<T>((AdsErrorCode)se.SocketErrorCode, default(T));
                }
                else
                {
                    result = new ResultValue<T>((AdsErrorCode)1864, default(T));
                }
            }
            return result;
        }

        /// <summary>
        /// Sends a request and expects exactly 4 reply bytes, read as a little-endian error code. A
        /// missing reply gives 1864, a different size gives 28, and any exception gives 1864.
        /// </summary>
        private ResultAds sendRequestAndReceive(ReadOnlyMemory<byte> data, Stream stream)
        {
            if (stream is null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            ResultAds result = ResultAds.Empty;
            try
            {
                // send the first byte0, then the dynamic package
                sendData(stream, data);

                // receive response and read into data buffer
                const int ErrorCodeLength = 4; // 4 bytes read
                byte[] errorCodeResponse = new byte[4];
                int n = receiveResponse(stream, errorCodeResponse);
                if (n == 0)
                {
                    if (CanLog(LogLevel.Error))
                    {
                        Logger?.LogError("No Request Response. Endpoint closed!");
                    }
                    result = ResultAds.CreateError((AdsErrorCode)1864);
                }
                else if (n != ErrorCodeLength)
                {
                    if (CanLog(LogLevel.Error))
                    {
                        Logger?.LogError("Request Response wrong size");
                    }
                    result = ResultAds.CreateError((AdsErrorCode)28);
                }
                else
                {
                    AdsErrorCode resultError = (AdsErrorCode)BinaryPrimitives.ReadUInt32LittleEndian(errorCodeResponse);
                    result = ResultAds.CreateError(resultError);
                }
            }
            catch (Exception ex)
            {
                if (CanLog(LogLevel.Error))
                {
                    Logger?.LogError(ex, "sendRequestAndReceive() failed with error!");
                }
                return ResultAds.CreateError((AdsErrorCode)1864);
            }
            return result;
        }

        /// <summary>
        /// Requests the local NetId over the given stream; the reply is a TCP header plus an
        /// AmsNetId. Errors are logged and returned, and an unexpected exception gives 1864 with
        /// AmsNetId.Empty.
        /// </summary>
        private static ResultValue<AmsNetId> sendGetLocalNetId(Stream stream, ILogger logger)
        {
            if (stream is null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            var resultMarshaller = new Func<ReadOnlyMemory<byte>, AmsNetId>((data) =>
            {
                TcpGetNetIdResponseFrame tcpNetIdResponse = new TcpGetNetIdResponseFrame(data.Span);
                return tcpNetIdResponse.NetId;
            });

            var resultAmsAddress = ResultValue<AmsNetId>.Empty;
            try
            {
                var outBuffer = new TcpGetNetIdRequestFrame().GetBytes();

                // wait for response

                resultAmsAddress = sendFrameDataAndReceive<AmsNetId>(outBuffer, stream, AmsNetIdMarshaller.MarshalSize, resultMarshaller, logger);

                if (resultAmsAddress.ErrorCode != AdsErrorCode.NoError)
                {
                    if (logger is not null && logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("Couldn't get local NetId (Error: {Error})", resultAmsAddress.ErrorCode);
                    }
                }
                else
                {
                    if (logger is not null && logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("LocalNetId '{NetId}' received from router", resultAmsAddress.Value);
                    }
                }

            }
            catch (Exception e)
            {
                resultAmsAddress = new ResultValue<AmsNetId>((AdsErrorCode)1864, AmsNetId.Empty);

                if (logger is not null && logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Getting Local AmsNetId from Router failed.");
                }
            }
            return resultAmsAddress;
        }

        /// <summary>
        /// Fills readBuffer with repeated reads because one Read can return only part of the reply.
        /// For example, a 14-byte buffer filled by reads of 6 and then 8 returns 14; an end of
        /// stream returns the count reached so far, which callers compare with the buffer length.
        /// </summary>
        private static int receiveResponse(Stream registerPipe, byte[] readBuffer)
        {
            if (registerPipe is null)
            {
                throw new ArgumentNullException(nameof(registerPipe));
            }
            if (readBuffer is null)
            {
                throw new ArgumentNullException(nameof(readBuffer));
            }

            // wait read data
            Stream nStream = registerPipe;
            int readBufferSize = readBuffer.Length;
            int nTotalBytes = 0;
            do
            {
                int nBytesRemaining = readBufferSize - nTotalBytes;
                int nBytesRead = nStream.Read(readBuffer.AsSpan(nTotalBytes));

                nTotalBytes += nBytesRead;
                // A read of 0 means the peer closed the stream; the loop stops so that it does not
                // spin on a closed connection.
                if (nBytesRead == 0)
                {
                    break;
                }
            } while (nTotalBytes > 0 && nTotalBytes < readBufferSize);

            return nTotalBytes;
        }

        /// <summary>
        /// Asynchronous form of receiveResponse: it fills the buffer across partial reads and stops
        /// at end of stream, and cancellation surfaces from ReadAsync as an exception.
        /// </summary>
        private static async Task<int> receiveResponseAsync(Stream registerPipe, byte[] readBuffer, CancellationToken cancel)
        {
            if (registerPipe is null)
            {
                throw new ArgumentNullException(nameof(registerPipe));
            }
            int nTotalBytes = 0;

            // wait read data
            Stream nStream = registerPipe;
            int readBufferSize = readBuffer.Length;

            do
            {
                var bytesRemaining = readBufferSize - nTotalBytes;
                var temp = nTotalBytes;
                var bytesRead = await nStream.ReadAsync(readBuffer.AsMemory(nTotalBytes), cancel).ConfigureAwait(false);

                nTotalBytes = temp + bytesRead;
                if (bytesRead == 0)
                {
                    break;
                }
            } while (nTotalBytes > 0 && nTotalBytes < readBufferSize);

            return nTotalBytes;
        }


        /// <summary>
        /// Writes the whole span in one call and returns its length; the caller's reply read
        /// follows on the same stream.
        /// </summary>
        private static int sendData(Stream commandStream, ReadOnlyMemory<byte> data)
        {
            if (commandStream is null)
            {
                throw new ArgumentNullException(nameof(commandStream));
            }
            commandStream.Write(data.Span);
            return data.Length;
        }

        /// <summary>
        /// Asynchronous form of sendData, with cancellation passed to WriteAsync.
        /// </summary>
        private static async Task<int> sendDataAsync(Stream commandStream, ReadOnlyMemory<byte> data, CancellationToken cancel)
        {
            if (commandStream is null)
            {
                throw new ArgumentNullException(nameof(commandStream));
            }

            await commandStream.WriteAsync(data, cancel).ConfigureAwait(false);
            return data.Length;
        }

        /// <summary>
        /// Sends a router-level frame over the loopback through OnSend. The target address is used
        /// only in OnSend's debug log, and the return value is the frame length, not an error code.
        /// </summary>
        private int sendTcpFrame(TcpFrame frame)
        {
            if (frame is null)
            {
                throw new ArgumentNullException(nameof(frame));
            }
            if (!this.IsRouterConnected)
            {
                throw new LoopbackNotRegisteredException();
            }

            byte[] data = frame.GetBytes();
            var result = OnSend(this.serverAddress, new AmsAddress(AmsNetId.Local, 1), data, 0, data.Length);
            return data.Length;
        }

        internal delegate void AmsServerReceiveDelegate(IntPtr pAmsCmd);
    }

}
