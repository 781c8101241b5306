namespace TwinCAT.Ads.Server;
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TwinCAT.Ads.Configuration;
using TwinCAT.Ads.Internal;
using TwinCAT.Ams;
using TwinCAT.Router;

/// <summary>
/// Base class for TwinCAT AMS servers.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public abstract class AmsServerImplBase : IAmsServer, IAmsCommandSender, IRouterNotificationReceiver, IDisposable
{
    /// <summary>
    /// Channel protocol
    /// </summary>
    protected ChannelProtocol channelProtocol;
    /// <summary>
    /// Port type
    /// </summary>
    protected ChannelPortType channelPortType;
    /// <summary>
    /// Static receiver id last received
    /// </summary>
    private static int s_lastReceived;
    /// <summary>
    /// Static local NetId
    /// </summary>
    protected static AmsNetId s_localNetId;
    /// <summary>
    /// Static loopback receiver timeout
    /// </summary>
    protected static int s_loopbackReceiveTimeout;
    /// <summary>
    /// Cancellation token source
    /// </summary>
    protected CancellationTokenSource _connectionCancel;
    /// <summary>
    /// Is connected flag
    /// </summary>
    protected bool _isConnected;
    /// <summary>
    /// Dynamic port usage state
    /// </summary>
    private bool _isDynamicPort;
    /// <summary>
    /// Logger factory provided by external components
    /// </summary>
    protected ILoggerFactory loggerFactory;
    /// <summary>
    /// Logger instance
    /// </summary>
    protected ILogger<AmsServerImplBase> logger;
    /// <summary>
    /// Port name
    /// </summary>
    protected string portName;
    /// <summary>
    /// Command receiver
    /// </summary>
    protected IAmsCommandReceiver amsCommandReceiver;
    /// <summary>
    /// Receiver thread
    /// </summary>
    private Thread _receiverThread;
    /// <summary>
    /// Receive Scheduler
    /// </summary>
    private EventLoopScheduler _receiveScheduler;
    /// <summary>
    /// Send timeout
    /// </summary>
    protected int _sendTimeout = -1;
    /// <summary>
    /// Receiver thread id
    /// </summary>
    private int _receiverThreadId = -1;
    /// <summary>
    /// Synchronization object
    /// </summary>
    protected object sync = new object();
    /// <summary>
    /// Sendlock
    /// </summary>
    protected TwinCAT.Ads.AsyncLock syncRouterNotification = new TwinCAT.Ads.AsyncLock();
    /// <summary>
    /// User handle
    /// </summary>
    protected nint hUser;

    /// <summary>
    /// Server address
    /// </summary>
    protected AmsAddress serverAddress;
    /// <summary>
    /// Application configuration
    /// </summary>
    private IConfiguration _configuration;
    /// <summary>
    /// Flag if already disposed
    /// </summary>
    protected bool disposed;
    private RouterConfig _routerConfiguration;

    /// <summary>
    /// Initializes a new instance of the <see cref="AmsServerImplBase"/> class.
    /// </summary>
    private AmsServerImplBase() {}

    /// <summary>
    /// Initializes a new instance of the <see cref="AmsServerImplBase"/> class.
    /// </summary>
    /// <param name="loggerFactory">External logger factory</param>
    /// <param name="channelProtocol">Channel protocol</param>
    /// <param name="portType">Port type</param>
    /// <param name="configuration">application configuration</param>
    protected AmsServerImplBase(ChannelProtocol channelProtocol, ChannelPortType portType, IConfiguration configuration, ILoggerFactory loggerFactory)
    {
        this.channelProtocol = channelProtocol;
        this.channelPortType = portType;

        this.loggerFactory = loggerFactory;
        // The logger factory may be null. Every logging call below is guarded with ?. or CanLog
        // for that reason.
        this.logger = loggerFactory?.CreateLogger<AmsServerImplBase>();

        this._configuration = configuration;
        if (this._configuration != null)
        {
            // Router settings are bound from the configuration root. If the section is missing,
            // _routerConfiguration stays null.
            AmsRouterConfiguration amsConfig = this._configuration.Get<AmsRouterConfiguration>();
            this._routerConfiguration = amsConfig?.AmsRouter;
        }
        else
        {
            // Without configuration, only the default loopback endpoint is logged. Nothing is
            // stored in _routerConfiguration.
            if (this.CanLog(LogLevel.Debug))
            {
                this.logger?.LogDebug("RouterConfiguration (Default): {EndPoint} ", AmsConfiguration.RouterLoopbackEndPoint.ToString());
            }
        }
        if (this.CanLog(LogLevel.Information)) this.logger?.LogInformation("Server implementation '{Server}' with channel protocol '{Channel}' created", this.GetType(), this.channelProtocol);
    }

    /// <summary>
    /// Application configuration
    /// </summary>
    public IConfiguration Configuration => this._configuration;
    /// <summary>
    /// Server adress events
    /// </summary>
    public event EventHandler<ServerConnectionStateChangedEventArgs> ServerConnectionChanged;
    /// <summary>
    /// Channel protocol
    /// </summary>
    public ChannelProtocol ChannelProtocol => this.channelProtocol;
    /// <summary>
    /// Port type
    /// </summary>
    public ChannelPortType ChannelPortType => this.channelPortType;
    /// <summary>
    /// Gets or sets send timeout in milliseconds. -1 is default and indicates use of default infinit timeout.
    /// </summary>
    /// <value>
    /// Timeout
    /// </value>
    public int Timeout { get => this._sendTimeout; set => this._sendTimeout = value; }

    /// <summary>
    /// Is router connected
    /// </summary>
    public abstract bool IsRouterConnected { get; }
    /// <summary>
    /// Connect peer
    /// </summary>
    /// <param name="port">port</param>
    /// <param name="portName">port name</param>
    /// <returns>Port (if dynamically assigned)</returns>
    protected abstract ResultValue<AmsAddress> OnAmsConnect(ushort port, string portName);
    /// <summary>
    /// Task based connect peer
    /// </summary>
    /// <param name="port">port</param>
    /// <param name="portName">port name</param>
    /// <param name="cancel">Cancellation Token</param>
    /// <returns>Port (if dynamically assigned)</returns>
    protected abstract Task<ResultValue<AmsAddress>> OnAmsConnectAsync(ushort port, string portName, CancellationToken cancel);
    /// <summary>
    /// Disconnect (close peer)
    /// </summary>
    /// <param name="port">port</param>
    /// <returns>Ads Error code</returns>
    protected abstract ResultAds OnAmsDisconnect(ushort port);
    /// <summary>
    /// Marshal AmsCommand to frame bytes including eventual header for network transport
    /// </summary>
    /// <param name="command">Ams command</param>
    /// <returns>Marshalled bytes</returns>
    protected abstract byte[] OnMarshalAmsCommandForNetwork(AmsCommand command);
    /// <summary>
    /// Send bytes
    /// </summary>
    /// <param name="source">AmsAddress</param>
    /// <param name="target">AmsAddress</param>
    /// <param name="bytes">bytes buffer</param>
    /// <param name="offset">offset</param>
    /// <param name="length">data length</param>
    /// <returns>AdsErrorCode</returns>
    protected abstract AdsErrorCode OnSend(AmsAddress source, AmsAddress target, byte[] bytes, int offset, int length);
    /// <summary>
    /// Task based Send bytes
    /// </summary>
    /// <param name="source">AmsAddress</param>
    /// <param name="target">AmsAddress</param>
    /// <param name="bytes">bytes buffer</param>
    /// <param name="offset">offset</param>
    /// <param name="length">data length</param>
    /// <param name="cancel">Cancellation token</param>
    /// <returns>AdsErrorCode</returns>
    protected abstract Task<AdsErrorCode> OnSendAsync(AmsAddress source, AmsAddress target, byte[] bytes, int offset, int length, CancellationToken cancel);
    /// <summary>
    /// Receive AmsCommands
    /// </summary>
    /// <param name="observer">IObserver</param>
    /// <param name="debugHint">Debug hint</param>
    /// <returns>Completion state, Received bytes</returns>
    protected abstract (bool, int) OnReceiveAmsCommands(IObserver<AmsCommand> observer, string debugHint);
    /// <summary>
    /// Close connection
    /// </summary>
    /// <returns>Closed</returns>
    protected abstract bool OnCloseConnection();
    /// <summary>
    /// Restart router communication (asynchronous)
    /// </summary>
    /// <param name="cancel">Cancellation token</param>
    /// <returns>Server AmsAddress</returns>
    protected abstract Task<ResultValue<AmsAddress>> OnRestartRouterCommunicationAsync(CancellationToken cancel);
    /// <summary>
    /// Restart local Router communication
    /// </summary>
    /// <returns>Server AmsAddress</returns>
    protected abstract ResultValue<AmsAddress> OnRestartRouterCommunication();
    /// <summary>
    /// Can log
    /// </summary>
    /// <param name="level">LogLevel</param>
    /// <returns>enabled</returns>
    protected bool CanLog(LogLevel level) => this.logger?.IsEnabled(level) ?? false;

    /// <summary>
    /// AmsCommand receiver thread ID
    /// </summary>
    public int CommandReceiverThreadId => this._receiverThreadId;
    /// <summary>
    /// Dynamic port indicator
    /// </summary>
    public bool IsDynamicPort => this._isDynamicPort;
    /// <summary>
    /// Is server connected indicator
    /// </summary>
    public bool IsServerConnected => this._isConnected;
    /// <summary>
    /// Gets the logger.
    /// </summary>
    /// <value>
    /// The logger.
    /// </value>
    public ILogger<AmsServerImplBase> Logger => this.logger;
    /// <summary>
    /// Gets the server address.
    /// </summary>
    /// <value>
    /// The server address.
    /// </value>
    public AmsAddress ServerAddress => this.serverAddress;

    /// <summary>
    /// Connects as an asynchronous operation.
    /// </summary>
    /// <param name="port">Ams port</param>
    /// <param name="portName">Port name</param>
    /// <param name="cancel">Cancellation</param>
    /// <returns>The asynchronous task.</returns>
    public async Task<ushort> AmsConnectAsync(ushort port, string portName, CancellationToken cancel)
    {
        // Port 0 asks the implementation for a dynamically assigned port. The real port is read
        // back from serverAddress after the connect succeeds.
        this._isDynamicPort = port == 0;
        ushort resultPort = port;

        // A new cancel source is created on every connect. The receiver task started below depends
        // on it, and startReceiverTask throws if it is missing.
        this._connectionCancel = new CancellationTokenSource();

        ResultValue<AmsAddress> result = await this.OnAmsConnectAsync(port, portName, cancel).ConfigureAwait(false);
        if (result.Succeeded)
        {
            this.serverAddress = result.Value;
            this.Logger?.LogDebug("Server Address is {Address}", this.serverAddress);
            this.portName = portName;

            // The connected server's NetId is published as the process-wide local NetId.
            AmsNetId.SetLocalNetId(this.serverAddress.NetId, false);
        }
        else
        {
            Exception ex = new AmsPortNotAvailableException(this.channelProtocol.ToString(), portName, this._isDynamicPort, port, result.ErrorCode, AmsServerErrorCode.ConnectPortFailed);
            if (this.CanLog(LogLevel.Error)) this.logger?.LogError(ex.Message);
            throw ex;
        }

        // For a dynamic port this is the port the router assigned, not the 0 that was requested.
        resultPort = (ushort)this.serverAddress.Port;

        this._isConnected = true;

        // The receive loop is started before Connected is raised, so handlers of the event can
        // already get incoming commands.
        this.startReceiverTask($"AmsConnectResponse_{portName}_{resultPort}");

        this.OnConnectionStatusChanged(this, new ServerConnectionStateChangedEventArgs(this.ServerAddress, ServerConnectionState.Connected));

        return resultPort;
    }
    /// <summary>
    /// Connects the specified port. This method blocks the calling thread until successful connect or timeout.
    /// </summary>
    /// <param name="port">Ams port</param>
    /// <param name="portName">Port name</param>
    /// <returns>connected</returns>
    public ushort AmsConnect(ushort port, string portName)
    {
        this._isDynamicPort = port == 0;
        ushort resultPort = port;
        // The synchronous connect holds sync for the whole setup, which keeps it from overlapping
        // with Dispose. The Connected event is raised after the lock is released.
        lock (this.sync)
        {
            this._connectionCancel = new CancellationTokenSource();

            ResultValue<AmsAddress> result = this.OnAmsConnect(port, portName);
            if (result.Succeeded)
            {
                this.serverAddress = result.Value;
                this.Logger?.LogDebug("Server Address is {Address}", this.serverAddress);
                this.portName = portName;

                AmsNetId.SetLocalNetId(this.serverAddress.NetId, false);
            }
            else
            {
                Exception ex = new AmsPortNotAvailableException(this.channelProtocol.ToString(), portName, this._isDynamicPort, port, result.ErrorCode, AmsServerErrorCode.ConnectPortFailed);
                if (this.CanLog(LogLevel.Error)) this.logger?.LogError(ex.Message);
                throw ex;
            }

            resultPort = (ushort)this.serverAddress.Port;

            this._isConnected = true;

            this.startReceiverTask($"AmsConnectResponse_{portName}_{resultPort}");
        }
        this.OnConnectionStatusChanged(this, new ServerConnectionStateChangedEventArgs(this.ServerAddress, ServerConnectionState.Connected));

        return resultPort;
    }
    /// <summary>
    /// Connects the specified port and receives commands until the connection is closed or cancelled.
    /// </summary>
    /// <param name="port">Ams port</param>
    /// <param name="portName">Port name</param>
    /// <param name="cancel">Cancellation</param>
    /// <returns>Ads Error Code</returns>
    public async Task<AdsErrorCode> AmsConnectAndWaitAsync(ushort port, string portName, CancellationToken cancel)
    {
        this._isDynamicPort = port == 0;
        ResultValue<AmsAddress> result = ResultValue<AmsAddress>.Empty;

        try
        {
            result = await this.OnAmsConnectAsync(port, portName, cancel).ConfigureAwait(false);
            // serverAddress and portName are set even when the connect failed. The success check
            // follows afterwards.
            this.serverAddress = result.Value;
            this.Logger?.LogDebug("Server Address is {Address}", this.serverAddress);
            this.portName = portName;

            if (result.Succeeded)
            {
                this._isConnected = true;
                // The connection token is linked to the caller's token. Cancelling the caller's
                // token ends the receive loop, and this method then returns.
                this._connectionCancel = CancellationTokenSource.CreateLinkedTokenSource(cancel);

                this.OnConnectionStatusChanged(this, new ServerConnectionStateChangedEventArgs(this.ServerAddress, ServerConnectionState.Connected));

                Task<int> receiveTask = Task.Run(() => this.receiveAmsCommandsAsync("AmsConnectAndWaitAsyncChannel"));
                // Unlike AmsConnect, this method waits for the whole receive session to end before
                // it returns.
                int bytes = await receiveTask.ConfigureAwait(false);

                if (this.CanLog(LogLevel.Debug)) this.logger?.LogDebug("AmsServer disconnected. Port '{PortName}' ({Port}) received {Bytes} bytes!", portName, port, bytes);
            }
            else
            {
                if (this.CanLog(LogLevel.Error)) this.logger?.LogError("AmsServer connection failed with error: {ErrorCode}. Port '{PortName}' ({Port})!", result.ErrorCode, portName, port);
            }
        }
        catch (TaskCanceledException)
        {
            // Cancellation is treated as an ordinary shutdown and reported as NoError.
            result.SetError(AdsErrorCode.NoError);
        }
        catch (OperationCanceledException)
        {
            result.SetError(AdsErrorCode.NoError);
        }
        catch (Exception ex)
        {
            // Any other failure during connect or receive is mapped to PortNotConnected after
            // logging.
            result.SetError(AdsErrorCode.PortNotConnected);
            if (this.CanLog(LogLevel.Error)) this.logger?.LogError("AmsServer connection failed with error: {Message}. Port '{PortName}' ({Port})!", ex.Message, portName, port);
        }

        return result.ErrorCode;
    }
    /// <summary>
    /// Disconnect port
    /// </summary>
    /// <param name="port">port</param>
    /// <returns>Ads Error Code</returns>
    public AdsErrorCode AmsDisconnect(ushort port)
    {
        ResultAds result = this.OnAmsDisconnect(port);

        // Disconnected is raised before _isConnected is cleared, so handlers still see
        // IsServerConnected as true. The event is raised whatever OnAmsDisconnect returned.
        this.OnConnectionStatusChanged(this, new ServerConnectionStateChangedEventArgs(this.ServerAddress, ServerConnectionState.Disconnected));

        this._isConnected = false;

        return result.ErrorCode;
    }
    /// <summary>
    /// Send AmsCommand as an asynchronous task.
    /// </summary>
    /// <param name="command">Ams command</param>
    /// <param name="cancel">Cancellation</param>
    /// <returns>The asynchronous task.</returns>
    public async Task<AdsErrorCode> AmsSendAsync(AmsCommand command, CancellationToken cancel)
    {
        if (command is null)
        {
            throw new ArgumentNullException(nameof(command));
        }
        if (!command.IsValid())
        {
            throw new ArgumentException($"Command '{command.Dump()}' is not valid!", nameof(command));
        }
        if (!this.IsServerConnected)
        {
            throw new ServerNotConnectedException();
        }

        if (this.CanLog(LogLevel.Trace)) this.Logger?.LogTrace("[AmsSendAsync] Command: {Command}", command.Dump());

        AdsErrorCode ecResult = AdsErrorCode.NoError;
        // Marshalling happens outside the send lock, so building the frame does not hold up other
        // senders.
        byte[] bytes = this.OnMarshalAmsCommandForNetwork(command);

        (IDisposable, bool) lockinfo = await this.syncRouterNotification.LockAsync(this._sendTimeout, cancel).ConfigureAwait(false);
        using (lockinfo.Item1)
        {
            if (!lockinfo.Item2)
            {
                ecResult = AdsErrorCode.ClientSyncTimeout;
                return ecResult;
            }

            // This check runs while the send lock is held, so only one sender can trigger a router
            // restart at a time. The rest wait and then see the restored link.
            if (!this.IsRouterConnected)
            {
                // Restart the local interface connection and update local server address
                ResultValue<AmsAddress> resultServerAddress = await this.RestartRouterCommunicationAsync(cancel).ConfigureAwait(false);
                if (resultServerAddress.Failed)
                {
                    return resultServerAddress.ErrorCode;
                }
                else
                {
                    // A restart may give the server a new address. Later sends use it as the
                    // source address.
                    this.serverAddress = resultServerAddress.Value;
                }
            }
            // The send stops if either the server connection is cancelled or the caller's token is
            // cancelled. The linked source is disposed in finally so it does not stay registered
            // on both tokens.
            CancellationTokenSource combined = CancellationTokenSource.CreateLinkedTokenSource(this._connectionCancel.Token, cancel);
            try
            {
                ecResult = await this.OnSendAsync(this.serverAddress, command.Header.Target, bytes, 0, bytes.Length, combined.Token).ConfigureAwait(false);
            }
            catch(OperationCanceledException)
            {
                // Cancellation is reported as this fixed error code rather than thrown. Any other
                // exception becomes InternalError, so the async send does not throw once the
                // checks above have passed.
                ecResult = (AdsErrorCode)1878;
            }
            catch (Exception)
            {
                ecResult = AdsErrorCode.InternalError;
            }
            finally
            {
                combined.Dispose();
            }
        }

        return ecResult;
    }
    /// <summary>
    /// Sends an AMS command and blocks the calling thread until acknowledge.
    /// </summary>
    /// <param name="command">Command</param>
    /// <returns>AdsErrorCode</returns>
    /// <exception cref="System.ArgumentNullException">command</exception>
    /// <exception cref="System.ArgumentException">Command '{command.Dump()}' is not valid!</exception>
    /// <exception cref="ArgumentNullException">command</exception>
    /// <exception cref="ArgumentException">Command '{command.Dump()}' is not valid!</exception>
    /// <exception cref="ArgumentNullException">command</exception>
    /// <exception cref="ArgumentException">Command '{command.Dump()}' is not valid!</exception>
    public AdsErrorCode AmsSendSync(AmsCommand command)
    {
        if (command is null)
        {
            throw new ArgumentNullException(nameof(command));
        }
        if (!command.IsValid())
        {
            throw new ArgumentException($"Command '{command.Dump()}' is not valid!", nameof(command));
        }

        AdsErrorCode ecResult = AdsErrorCode.NoError;
        byte[] bytes = this.OnMarshalAmsCommandForNetwork(command);

        if (this.CanLog(LogLevel.Trace)) this.Logger?.LogTrace("[AmsSendSync] Command: {Command}", command.Dump());

        (IDisposable, bool) lockinfo = this.syncRouterNotification.Lock(this._sendTimeout);
        using (lockinfo.Item1)
        {
            if (lockinfo.Item2==false)
            {
                ecResult = AdsErrorCode.ClientSyncTimeout;
                return ecResult;
            }

            if (!this.IsRouterConnected)
            {
                // Restart the local interface connection and update local server address
                ResultValue<AmsAddress> resultServerAddress = this.RestartRouterCommunication();
                if (resultServerAddress.Failed)
                {
                    return resultServerAddress.ErrorCode;
                }
                else
                {
                    this.serverAddress = resultServerAddress.Value;
                }
            }

            try
            {
                ecResult = this.OnSend(this.serverAddress, command.Header.Target, bytes, 0, bytes.Length);
            }
            catch (OperationCanceledException)
            {
                ecResult = (AdsErrorCode)1878;
            }
            catch(System.IO.IOException ex)
            {
                // Only an IOException wrapping a SocketException is turned into a return code, by
                // casting the socket error number to AdsErrorCode. Any other IOException is
                // rethrown to the caller.
                int hresult = ex.HResult;
                if (ex.InnerException is SocketException socket)
                {
                    ecResult = (AdsErrorCode)socket.SocketErrorCode;
                }
                else
                {
                    throw;
                }
            }
            catch (Exception)
            {
                ecResult = AdsErrorCode.InternalError;
            }
        }

        return ecResult;
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Called when [server shut down].
    /// </summary>
    public void OnServerShutDown()
    {
    }

    /// <summary>
    /// Called when [server startup].
    /// </summary>
    public void OnServerStartup()
    {
    }
    /// <summary>
    /// Registers the AmsReceiver
    /// </summary>
    /// <param name="receiver">Command receiver</param>
    public void RegisterReceiver(IAmsCommandReceiver receiver)
    {
        if (receiver is null)
        {
            throw new ArgumentNullException(nameof(receiver));
        }

        this.amsCommandReceiver = receiver;
    }
    /// <summary>
    /// Unregisters the receiver.
    /// </summary>
    /// <param name="receiver">The receiver.</param>
    public void UnregisterReceiver(IAmsCommandReceiver receiver)
    {
        // The argument is not compared with the registered receiver. Whatever receiver is
        // registered is cleared.
        this.amsCommandReceiver = null;
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing">Is disposing</param>
    protected virtual void Dispose(bool disposing)
    {
        // A repeated Dispose returns right away. The flag is set only inside the lock, after
        // managed resources have been released.
        if (this.disposed)
        {
            return;
        }

        lock (this.sync)
        {
            if (disposing)
            {
                if(null != this._connectionCancel)
                {
                    this._connectionCancel.Dispose();
                }
                if(null != this._receiveScheduler)
                {
                    // The thread id is reset before the scheduler is disposed, so
                    // CommandReceiverThreadId never points at a thread that is being shut down.
                    this._receiverThreadId = -1;
                    this._receiveScheduler.Dispose();
                    this._receiveScheduler = null;
                }
            }

            this.disposed = true;
        }
    }

    /// <summary>
    /// Signals the client connection state changed.
    /// </summary>
    /// <param name="sender">sender</param>
    /// <param name="args">ClientConnectionStateChangedEventArgs</param>
    internal void OnConnectionStatusChanged(object sender, ServerConnectionStateChangedEventArgs args)
    {
        this.ServerConnectionChanged?.Invoke(this, args);
    }
    internal Task<AdsErrorCode> OnReceivedAsync(AmsCommand frame, CancellationToken cancel)
    {
        if (frame is null)
        {
            throw new ArgumentNullException(nameof(frame));
        }

        if (null == this.amsCommandReceiver)
        {
            this.logger?.LogError("Ignoring AmsCommand. No command receiver registered!");
            // With no receiver registered, the command is dropped and -1 cast to AdsErrorCode is
            // returned instead of an exception.
            return Task.FromResult(unchecked((AdsErrorCode)(-1)));
        }

        return this.amsCommandReceiver.OnReceivedAsync(frame, cancel);
    }

    /// <summary>
    /// Creates the observable that receives the AmsCommands.
    /// </summary>
    /// <param name="debugHint">debug hint for debug logging</param>
    /// <returns>AmsCommand observable</returns>
    private IObservable<AmsCommand> createReceiverObservable(string debugHint)
    {
        // The observable does its work inside Create. Each subscription runs a blocking loop that
        // pulls commands through OnReceiveAmsCommands until cancellation, a router disconnect, or
        // a finished result. The returned disposer does nothing, so disposing the subscription
        // cannot stop the loop.
        return Observable.Create<AmsCommand>(ob =>
        {
            bool finish = false;

            while (!finish)
            {
                try
                {
                    ulong bytesCount = 0;

                    // The loop checks before every receive call. Cancelling _connectionCancel or
                    // losing the router link ends the stream with OnCompleted instead of another
                    // blocking read.
                    finish = this._connectionCancel.IsCancellationRequested || !this.IsRouterConnected;
                    if (finish)
                    {
                        ob.OnCompleted();
                        if (this.CanLog(LogLevel.Trace)) this.Logger?.LogTrace("createReceiverObservable(ServerAddress:{ServerAddress},Hint:{Hint}): Receive Observable Completed", this.ServerAddress, debugHint);
                        break;
                    }

                    (bool, int) result = this.OnReceiveAmsCommands(ob, debugHint);
                    bytesCount += (ulong)result.Item2;
                    // Item1 from the implementation decides whether to stop. bytesCount is reset
                    // on every pass and never read after it is summed.
                    finish = result.Item1;
                }
                catch(OperationCanceledException)
                {
                    if (this.CanLog(LogLevel.Debug)) this.Logger?.LogDebug("createReceiverObservable(ServerAddress:{ServerAddress},Hint:{Hint}) OperationCanceled received!", this.ServerAddress, debugHint);
                    // Cancellation counts as a normal end. The stream completes, the connection is
                    // closed, and the loop stops without OnError.
                    ob.OnCompleted();
                    this.OnCloseConnection();
                    finish = true;
                }

                catch (Exception ex)
                {
                    // Any other failure is first reported through OnError, then the stream is
                    // completed and the connection closed. The loop never retries after an
                    // exception.
                    ob.OnError(ex);
                    ob.OnCompleted();
                    this.OnCloseConnection();
                    finish = true;
                }
            }

            if(this.CanLog(LogLevel.Trace)) this.logger?.LogTrace("createReceiverObservable(ServerAddress:{ServerAddress},Hint:{Hint}: Observer Finished", this.ServerAddress, debugHint);

            return () => { };
        });
    }
    private EventLoopScheduler createReceiverScheduler()
    {
        // EventLoopScheduler calls this factory when it needs its worker thread. The thread is a
        // background thread so it never keeps the process alive, and its name carries the server
        // port when that is known.
        return new EventLoopScheduler(ts =>
        {
            if (this.ServerAddress != null)
            {
                this._receiverThread = new Thread(ts)
                {
                    Name = $"ReceiveFrameLoop_{this.ServerAddress.Port}",
                    IsBackground = true
                };
            }
            else
            {
                this._receiverThread = new Thread(ts)
                {
                    Name = "ReceiveFrameLoop_None",
                    IsBackground = true
                };
            }
            // The id is recorded so callers can compare CommandReceiverThreadId with the current
            // thread to tell whether code runs on the receive loop.
            this._receiverThreadId = this._receiverThread.ManagedThreadId;
            return this._receiverThread;
        });
    }
    private async Task<ResultValue<AmsAddress>> RestartRouterCommunicationAsync(CancellationToken cancel)
    {
        ResultValue<AmsAddress> result = await this.OnRestartRouterCommunicationAsync(cancel).ConfigureAwait(false);
        if (result.Succeeded)
        {
            this.serverAddress = result.Value;
            this.startReceiverTask($"RestartedReceiverLoop_{this.portName}_{this.serverAddress.Port}");
            // After a restart the router may not be ready at once. The short delay gives it time
            // before the pending send goes out.
            await Task.Delay(50).ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>
    /// Restart the AMS Communication
    /// </summary>
    /// <remarks>
    /// This method is only supported on IP/UDP server implementations.
    /// The server closes and reestablishes the UDP socket and restarts the asynchronous receive task.
    /// This is only required in disconnected environments e.g. USB connections.
    /// </remarks>
    /// <returns>New server local server address</returns>
    protected virtual ResultValue<AmsAddress> RestartRouterCommunication()
    {
        this.logger?.LogInformation("RestartRouterCommunication");
        ResultValue<AmsAddress> result = this.OnRestartRouterCommunication();
        if (result.Succeeded)
        {
            this.serverAddress = result.Value;
            this.startReceiverTask($"RestartedReceiverLoop_{this.portName}_{this.serverAddress.Port}");

            // The router manager might not be up and running immediately.
            // So, wait a little time before we can operate/sync with the router manager.
            Thread.Sleep(50);
        }
        return result;
    }

    protected Task startReceiverTask(string debugHint)
    {
        // A receive loop needs _connectionCancel to stop it. Calling this before any connect
        // method has created the source is rejected.
        if (null == this._connectionCancel)
        {
            throw new ServerNotConnectedException();
        }
        // The receive loop blocks for the life of the connection, so LongRunning asks for a
        // dedicated thread rather than a pool thread. The delegate is async, so the returned Task
        // is the outer task and completes at the first await, not when receiving ends.
        return Task.Factory.StartNew(async () =>
        {
            int bytes = 0;
            string portName = this.portName;
            try
            {
                var t = this.receiveAmsCommandsAsync(debugHint);
                bytes = await t.ConfigureAwait(false);

                if (this.CanLog(LogLevel.Debug)) this.Logger?.LogDebug("[AmsServerImplBase::startReceiverTask] AmsServer disconnected. Port '{0}' ({1}) received {2} bytes!", portName, this.serverAddress.Port, bytes);
            }
            // Is expected when a port is closed by Abort to unblock the ReadBlocking.
            // So we do not log any error message.
            catch (OperationCanceledException)
            {
                this.Logger?.LogInformation($"AmsServer disconnected (Port '{portName}' ({this.serverAddress.Port}))!");
            }
            catch (Exception exc)
            {
                string message = $"AmsServer failed with Error: {exc.Message}  (Port '{portName}' ({this.serverAddress.Port}))!";
                if (this.CanLog(LogLevel.Error)) logger?.LogError(exc, message);
                // This exception is raised inside the inner task. Because callers do not await
                // that task, it surfaces only as an unobserved task exception.
                throw new AdsException(message, exc);
            }
        }, this._connectionCancel.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Routers the notification.
    /// </summary>
    /// <param name="amsRouterState">State of the ams router.</param>
    /// <param name="hUser">HUser</param>
    public virtual void OnRouterNotification(AmsRouterState amsRouterState, nint hUser)
    {
        // Router notifications are passed on only when a receiver is registered. Otherwise they
        // are dropped.
        if (this.amsCommandReceiver is not null)
        {
            this.amsCommandReceiver.OnRouterNotification(amsRouterState, hUser);
        }
    }

    /// <summary>
    /// Receivers the system service removed.
    /// </summary>
    public virtual void OnSystemServiceRemoved()
    {
        if (this.amsCommandReceiver is not null)
        {
            this.amsCommandReceiver.OnSystemServiceRemoved();
        }
    }
    /// <summary>
    /// AmsCommand observation, read & process as an asynchronous task
    /// </summary>
    /// <param name="debugHint">debug hint for debug logging</param>
    /// <returns>Task>int</returns>
    private async Task<int> receiveAmsCommandsAsync(string debugHint)
    {
        int bytes = 0;
        int frames = 0;

        if (this.CanLog(LogLevel.Debug)) this.Logger?.LogDebug("[AmsServerImplBase::receiveAmsCommandsAsync] Starting AmsCommands receiving scheduler (ServerAddress:{Address} Hint:{Hint})", this.ServerAddress, debugHint);
        // A new scheduler is created on every receive start, including restarts after a router
        // drop. The field is overwritten without disposing any earlier scheduler.
        EventLoopScheduler scheduler = this.createReceiverScheduler();
        this._receiveScheduler = scheduler;

        try
        {
            IObservable<AmsCommand> observableReceive = this.createReceiverObservable(debugHint);
            // ObserveOn moves each command's dispatch onto the dedicated receive thread, so
            // commands reach the receiver one at a time and in the order they were received.
            IObservable<AmsCommand> observableFrame = observableReceive.ObserveOn(scheduler);

            if (!this._connectionCancel.IsCancellationRequested)
            {
                try
                {
                    // The handler returns the receiver's task, but Subscribe only takes an Action.
                    // The task is therefore dropped, and its result or fault is not observed here.
                    Func<AmsCommand, CancellationToken, Task<AdsErrorCode>> dispatchCommand = (cmd, ct) =>
                    {
                        if (ct.IsCancellationRequested)
                        {
                            // Once the connection token is cancelled, commands already queued are
                            // not passed on. They get the fixed error code instead.
                            return Task.FromResult((AdsErrorCode)1878);
                        }

                        if (cmd is null)
                        {
                            return Task.FromResult(AdsErrorCode.InternalError);
                        }

                        // s_lastReceived is static, so it holds the HUser of the last command
                        // received by any server instance in the process, not just this one.
                        s_lastReceived = (int)cmd.Header.HUser;
                        if (this.CanLog(LogLevel.Trace)) this.Logger?.LogTrace("[AmsServerImplBase::receiveAmsCommandsAsync] Receiving Frame InvokeId:{InvokeId},Hint:{Hint}", s_lastReceived, debugHint);

                        // bytes and frames are captured by this lambda and updated on the receive
                        // thread. The method returns bytes after the subscription finishes.
                        bytes += AmsCommandFrameMarshaller.MarshalSize(cmd);
                        frames++;

                        return this.OnReceivedAsync(cmd, ct);
                    };

                    Action<Exception> onError = (ex) =>
                    {
                        if (this.CanLog(LogLevel.Error)) this.Logger?.LogError("createReceiverObservable(ServerAddress:{ServerAddress},Hint:{Hint}), Exception: {Error}!", this.ServerAddress, debugHint, ex.ToString());
                    };

                    Action onCompleted = () =>
                    {
                        if (this.CanLog(LogLevel.Information)) this.Logger?.LogInformation("createReceiverObservable(ServerAddress:{ServerAddress},Hint:{Hint}) Frames observation is completed!", this.ServerAddress, debugHint);
                    };

                    if (!this._connectionCancel.IsCancellationRequested)
                    {
                        IDisposable disposable = observableFrame.Subscribe(
                            f => dispatchCommand(f, this._connectionCancel.Token),
                            onError,
                            onCompleted);
                    }
                }
                catch (IOException e)
                {
                    //expected if socket operation can not be processed successfully
                    if (this.CanLog(LogLevel.Trace)) this.Logger?.LogTrace("IOException consumed in receiveAmsCommandsAsync (" + e.Message + ")");
                }
                catch (TaskCanceledException)
                {
                    //expected if socket operation can not be processed successfully
                    this.Logger?.LogTrace("TaskCanceledException consumed in receiveAmsCommandsAsync");
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception exc)
                {
                    if (this.CanLog(LogLevel.Error)) this.logger?.LogError(exc, "Unexpected error in receiveAmsCommandsAsync Error: {Error}", exc);
                }
            }

            if (this.CanLog(LogLevel.Debug)) this.Logger?.LogDebug("Finishing AmsCommands receiving scheduler");
        }
        finally
        {
            // The scheduler is torn down whichever way receiving ends. Unless a newer receive
            // loop has taken over, CommandReceiverThreadId goes back to -1, showing that no
            // receive thread is active.
            scheduler.Dispose();
            if (Interlocked.CompareExchange(ref this._receiveScheduler, null, scheduler) == scheduler)
            {
                this._receiverThreadId = -1;
                this._receiverThread = null;
            }
        }

        return bytes;
    }
}
