// Stand-in for the ADS client of the maker's ADS library (not served): called members only, written from the callers.
// It speaks AMS/TCP through the wire layer of 042 to the local AMS router (AmsConfiguration.RouterLoopbackEndPoint).
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TwinCAT.Ams;
using TwinCAT.Ams.TcpSockets;

namespace TwinCAT.Ads
{
    /// <summary>
    /// ADS client: registers a dynamic port at the local AMS router and sends ADS requests to the target address
    /// given by Connect. The loopback NetId (127.0.0.1.1.1) stands for the router's own system.
    /// Every request is counted in <see cref="Statistics"/>; a communication error (no answer, router or route error)
    /// sets the connection state to Lost, the next answer back to Connected. With <see cref="FailFast"/>, requests
    /// are refused at once for one <see cref="Timeout"/> after a request timed out.
    /// </summary>
    public partial class AdsClient : IAdsDisposableConnection
    {
        private const uint IndexGroupHandleByName = 0xF003;
        private const uint IndexGroupValueByHandle = 0xF005;
        private const uint IndexGroupReleaseHandle = 0xF006;

        private readonly ILogger? _logger;
        private readonly ConcurrentDictionary<uint, TaskCompletionSource<AmsCommand>> _pending = new();
        private readonly ConcurrentDictionary<uint, object?> _notificationUserData = new();
        private readonly ConcurrentDictionary<uint, uint> _notificationVariableHandles = new();
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private Task _notificationDispatch = Task.CompletedTask;
        private Socket? _socket;
        private NetworkStream? _stream;
        private CancellationTokenSource? _receiveCancel;
        private AmsAddress? _clientAddress;
        private AmsAddress? _address;
        private int _invokeId;
        private bool _disposed;
        private readonly ISession? _session;
        private readonly IConfiguration? _configuration;
        private readonly ILoggerFactory? _loggerFactory;
        private ConnectionState _connectionState = ConnectionState.Disconnected;
        private DateTimeOffset _failFastUntil;
        private int _failFastDisabled;
        private int _rejectPrevented;

        public AdsClient()
        {
        }

        public AdsClient(ILogger? logger)
        {
            _logger = logger;
        }

        /// <summary>The client of a session (<see cref="AdsConnection"/>).</summary>
        protected AdsClient(ISession session, SessionSettings settings, AdsCommunicationStatistics statistics, IConfiguration? configuration, ILoggerFactory? loggerFactory)
        {
            _session = session;
            _configuration = configuration;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory?.CreateLogger(GetType());
            Timeout = settings.Timeout;
            FailFast = settings.FailFast;
            Statistics = statistics;
        }

        /// <summary>The counts of the requests of this client.</summary>
        public AdsCommunicationStatistics Statistics { get; } = new();

        /// <summary>After a request timed out, requests are refused at once (<see cref="AdsErrorCode.ClientSyncTimeout"/>) for one <see cref="Timeout"/>.</summary>
        public bool FailFast { get; set; }

        public ISession Session => _session!;

        public IConfiguration Configuration => _configuration!;

        public ILoggerFactory LoggerFactory => _loggerFactory!;

        public ILogger Logger => _logger!;

        public ConnectionState ConnectionState => _connectionState;

        /// <summary>The last request ended in a communication error (and no answer came since).</summary>
        public bool IsLost => _connectionState == ConnectionState.Lost;

        public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;

        private void SetConnectionState(ConnectionState state, ConnectionStateChangedReason reason, Exception? exception = null)
        {
            var old = _connectionState;
            if (old == state)
            {
                return;
            }
            _connectionState = state;
            Statistics.ConnectionActiveSince = state == ConnectionState.Connected ? DateTimeOffset.Now : Statistics.ConnectionActiveSince;
            ConnectionStateChanged?.Invoke(this, new SessionConnectionStateChangedEventArgs(reason, state, old, _session!, this, exception!));
        }

        /// <summary>Clears the fail-fast state: the next request is sent.</summary>
        public void ResetFailFast() => _failFastUntil = default;

        /// <summary>While disabled (counted), every request is sent.</summary>
        internal void DisableFailFast(bool disable) => Interlocked.Add(ref _failFastDisabled, disable ? 1 : -1);

        /// <summary>While prevented (counted), failed requests neither mark the connection lost nor arm fail fast.</summary>
        internal void PreventRejection(bool prevent) => Interlocked.Add(ref _rejectPrevented, prevent ? 1 : -1);

        /// <summary>An error of the transport, the router or a route rather than an answer of the target device.</summary>
        private static bool IsCommunicationError(AdsErrorCode error) => error != AdsErrorCode.NoError && ((int)error < (int)AdsErrorCode.DeviceError || (int)error >= (int)AdsErrorCode.ClientError);

        private AdsErrorCode Record(AdsErrorCode error)
        {
            var communicationError = IsCommunicationError(error);
            Statistics.Record(error == AdsErrorCode.NoError, communicationError);
            if (!communicationError)
            {
                if (_connectionState == ConnectionState.Lost)
                {
                    SetConnectionState(ConnectionState.Connected, ConnectionStateChangedReason.Resurrected);
                }
            }
            else if (_rejectPrevented == 0)
            {
                if (error == AdsErrorCode.ClientSyncTimeout && FailFast && _failFastDisabled == 0)
                {
                    _failFastUntil = DateTimeOffset.UtcNow.AddMilliseconds(Timeout);
                }
                if (_connectionState == ConnectionState.Connected)
                {
                    SetConnectionState(ConnectionState.Lost, ConnectionStateChangedReason.Lost, AdsErrorException.Create(error));
                }
            }
            return error;
        }

        /// <summary>Timeout of a request in ms.</summary>
        public int Timeout { get; set; } = SessionSettings.DefaultCommunicationTimeout;

        /// <summary>The port of this client is registered at the router.</summary>
        public bool IsConnected => _clientAddress is not null && _socket is not null && _socket.Connected;

        /// <summary>The target address.</summary>
        public AmsAddress? Address => _address;

        /// <summary>The address of this client (router NetId and the port the router assigned).</summary>
        public AmsAddress? ClientAddress => _clientAddress;

        public event EventHandler<AdsNotificationEventArgs>? AdsNotification;

        #region Connection

        /// <summary>Connects to <paramref name="port"/> of the local system.</summary>
        public void Connect(int port)
        {
            ConnectRouter();
            _address = new AmsAddress(_clientAddress?.NetId ?? AmsNetId.Local, port);
        }

        public void Connect(AmsNetId netId, int port)
        {
            ConnectRouter();
            _address = new AmsAddress(netId, port);
        }

        public void Connect(AmsAddress address) => Connect(address.NetId, address.Port);

        /// <summary>Opens the connection to the router and registers a port; without a router the client stays unconnected.</summary>
        private void ConnectRouter()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(AdsClient));
            }
            if (IsConnected)
            {
                return;
            }
            try
            {
                _socket = SocketFactory.CreateAndConnect(_logger);
                _stream = new NetworkStream(_socket, true) { ReadTimeout = Timeout };
                _stream.Write(new TcpPortConnectRequestFrame(0).GetBytes());
                var response = new byte[TcpHeader.MarshalSize + AmsAddressMarshaller.MarshalSize];
                _stream.ReadExactly(response);
                var frame = new TcpPortConnectResponseFrame(response);
                _clientAddress = frame.Address;
                _stream.ReadTimeout = System.Threading.Timeout.Infinite;
                AmsNetId.SetLocalNetId(_clientAddress.NetId, false);
                _receiveCancel = new CancellationTokenSource();
                var cancel = _receiveCancel.Token;
                _ = Task.Run(() => ReceiveLoopAsync(_stream, cancel));
                _logger?.LogDebug("AdsClient port {Address} registered", _clientAddress);
                SetConnectionState(ConnectionState.Connected, ConnectionStateChangedReason.Established);
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException || ex is ArgumentException)
            {
                _logger?.LogWarning("AdsClient cannot register a port at the AMS router ({EndPoint}): {Message}", AmsConfiguration.RouterLoopbackEndPoint, ex.Message);
                CloseSocket();
            }
        }

        /// <summary>Unregisters the port and closes the connection to the router.</summary>
        public bool Disconnect()
        {
            if (!IsConnected)
            {
                CloseSocket();
                return false;
            }
            try
            {
                _stream!.Write(new TcpPortCloseRequestFrame((ushort)_clientAddress!.Port).GetBytes());
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                _logger?.LogDebug("AdsClient port close failed: {Message}", ex.Message);
            }
            CloseSocket();
            SetConnectionState(ConnectionState.Disconnected, ConnectionStateChangedReason.Closed);
            return true;
        }

        private void CloseSocket()
        {
            _receiveCancel?.Cancel();
            _stream?.Dispose();
            _socket?.Dispose();
            _stream = null;
            _socket = null;
            _clientAddress = null;
            FailPending();
        }

        private void FailPending()
        {
            foreach (var key in _pending.Keys)
            {
                if (_pending.TryRemove(key, out var tcs))
                {
                    tcs.TrySetResult(null!);
                }
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _stateObserver?.Dispose();
                Disconnect();
                _disposed = true;
            }
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Transport

        private async Task ReceiveLoopAsync(NetworkStream stream, CancellationToken cancel)
        {
            var headerBuffer = new byte[TcpHeader.MarshalSize];
            try
            {
                while (!cancel.IsCancellationRequested)
                {
                    await stream.ReadExactlyAsync(headerBuffer, cancel).ConfigureAwait(false);
                    TcpHeaderMarshaller.Unmarshal(headerBuffer, out var header);
                    var payload = new byte[header.cbSize];
                    await stream.ReadExactlyAsync(payload, cancel).ConfigureAwait(false);
                    if (header.bClose == AmsTcpHeaderFlags.Command)
                    {
                        AmsCommandFrameMarshaller.Unmarshal(payload, out var command);
                        OnCommand(command);
                    }
                    else if (header.bClose == AmsTcpHeaderFlags.RouterNotification && payload.Length >= 4)
                    {
                        RouterStateChanged?.Invoke(this, new AmsRouterNotificationEventArgs((AmsRouterState)BinaryPrimitives.ReadUInt32LittleEndian(payload)));
                    }
                    else if (header.bClose == AmsTcpHeaderFlags.PortClose)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException || ex is EndOfStreamException)
            {
                _logger?.LogDebug("AdsClient receive loop ended: {Message}", ex.Message);
            }
            FailPending();
        }

        private void OnCommand(AmsCommand command)
        {
            if (command.IsResponse)
            {
                if (_pending.TryRemove(command.Header.HUser, out var tcs))
                {
                    tcs.TrySetResult(command);
                }
            }
            else if (command.Header.CommandId == (ushort)AmsCommandId.AdsDeviceNotification)
            {
                // Raised in order, but off the receive loop, so a callback may send requests on this connection
                // (e.g. delete its notification) and the loop still reads their answers.
                _notificationDispatch = _notificationDispatch.ContinueWith(_ => OnDeviceNotification(command.Data), TaskScheduler.Default);
            }
        }

        /// <summary>Device notification: length, stamp count, then per stamp time stamp (FILETIME), sample count and samples (handle, size, data).</summary>
        private void OnDeviceNotification(ReadOnlyMemory<byte> data)
        {
            var span = data.Span;
            var stamps = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(4));
            int offset = 8;
            for (uint s = 0; s < stamps; s++)
            {
                var timeStamp = DateTimeOffset.FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(data.Span.Slice(offset)));
                var samples = BinaryPrimitives.ReadUInt32LittleEndian(data.Span.Slice(offset + 8));
                offset += 12;
                for (uint i = 0; i < samples; i++)
                {
                    var handle = BinaryPrimitives.ReadUInt32LittleEndian(data.Span.Slice(offset));
                    var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.Span.Slice(offset + 4));
                    var sample = data.Slice(offset + 8, size);
                    offset += 8 + size;
                    _notificationUserData.TryGetValue(handle, out var userData);
                    AdsNotification?.Invoke(this, new AdsNotificationEventArgs(new Notification(handle, timeStamp, userData!, sample)));
                    OnDeviceNotificationEx(handle, userData, sample.Span);
                }
            }
        }

        /// <summary>Sends a request to the target and waits for its answer; returns the AMS error and the ADS payload of the answer.</summary>
        private async Task<(AdsErrorCode error, ReadOnlyMemory<byte> data, uint invokeId)> RequestAsync(AmsAddress? target, AmsCommandId commandId, ITcAdsHeader? requestHeader, ReadOnlyMemory<byte> data, CancellationToken cancel)
        {
            var stream = _stream;
            var client = _clientAddress;
            if (!IsConnected || target is null || stream is null || client is null)
            {
                return (Record(AdsErrorCode.ClientPortNotOpen), ReadOnlyMemory<byte>.Empty, 0);
            }
            if (FailFast && _failFastDisabled == 0 && DateTimeOffset.UtcNow < _failFastUntil)
            {
                return (Record(AdsErrorCode.ClientSyncTimeout), ReadOnlyMemory<byte>.Empty, 0);
            }
            var invokeId = unchecked((uint)Interlocked.Increment(ref _invokeId));
            var payload = new byte[(requestHeader?.MarshalSize ?? 0) + data.Length];
            int offset = requestHeader?.Marshal(payload) ?? 0;
            data.Span.CopyTo(payload.AsSpan(offset));
            var to = target.NetId.IsLoopback ? new AmsAddress(client.NetId, target.Port) : target;
            var header = new AmsHeader(to, client, (ushort)commandId, AmsStateFlags.MaskAdsRequest, (uint)payload.Length, 0, invokeId);
            var frame = TcpFrameMarshaller.Marshal(new AmsCommand(header, payload));

            var tcs = new TaskCompletionSource<AmsCommand>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[invokeId] = tcs;
            try
            {
                await _sendLock.WaitAsync(cancel).ConfigureAwait(false);
                try
                {
                    await stream.WriteAsync(frame, cancel).ConfigureAwait(false);
                }
                finally
                {
                    _sendLock.Release();
                }
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                timeout.CancelAfter(Timeout);
                var response = await tcs.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
                if (response is null)
                {
                    return (Record(AdsErrorCode.ClientPortNotOpen), ReadOnlyMemory<byte>.Empty, invokeId);
                }
                return (Record((AdsErrorCode)response.Header.ErrCode), response.Data, invokeId);
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                return (Record(AdsErrorCode.ClientSyncTimeout), ReadOnlyMemory<byte>.Empty, invokeId);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                return (Record(AdsErrorCode.ClientPortNotOpen), ReadOnlyMemory<byte>.Empty, invokeId);
            }
            finally
            {
                _pending.TryRemove(invokeId, out _);
            }
        }

        private static AdsErrorCode Result(ReadOnlyMemory<byte> data) => (AdsErrorCode)BinaryPrimitives.ReadInt32LittleEndian(data.Span);

        private static T Wait<T>(Task<T> task) => task.GetAwaiter().GetResult();

        #endregion

        #region State

        public async Task<ResultReadDeviceState> ReadStateAsync(CancellationToken cancel) => await ReadStateAsync(_address, cancel).ConfigureAwait(false);

        private async Task<ResultReadDeviceState> ReadStateAsync(AmsAddress? target, CancellationToken cancel)
        {
            var (error, data, invokeId) = await RequestAsync(target, AmsCommandId.AdsReadState, null, ReadOnlyMemory<byte>.Empty, cancel).ConfigureAwait(false);
            if (error != AdsErrorCode.NoError)
            {
                return ResultReadDeviceState.CreateError(error, invokeId);
            }
            var result = Result(data);
            return result == AdsErrorCode.NoError
                ? ResultReadDeviceState.CreateSuccess(new StateInfo(data.Span.Slice(4)), invokeId)
                : ResultReadDeviceState.CreateError(result, invokeId);
        }

        public AdsErrorCode TryReadState(out StateInfo stateInfo)
        {
            var result = Wait(ReadStateAsync(CancellationToken.None));
            stateInfo = result.State;
            return result.ErrorCode;
        }

        public StateInfo ReadState()
        {
            var error = TryReadState(out var state);
            if (error != AdsErrorCode.NoError)
            {
                throw new AdsErrorException($"ReadState of '{_address}' failed!", error);
            }
            return state;
        }

        /// <summary>Reads the state of the system service (port 10000) of the target system.</summary>
        public ResultValue<StateInfo> ReadSysServState()
        {
            var target = new AmsAddress(_address?.NetId ?? AmsNetId.Local, AmsPort.SystemService);
            var result = Wait(ReadStateAsync(target, CancellationToken.None));
            return new ResultValue<StateInfo>(result.ErrorCode, result.State, result.InvokeId);
        }

        #endregion

        #region Read / Write

        public async Task<ResultRead> ReadAsync(uint indexGroup, uint indexOffset, Memory<byte> buffer, CancellationToken cancel)
        {
            var (error, data, invokeId) = await RequestAsync(_address, AmsCommandId.AdsRead, new AdsReadRequestHeader(indexGroup, indexOffset, (uint)buffer.Length), ReadOnlyMemory<byte>.Empty, cancel).ConfigureAwait(false);
            if (error == AdsErrorCode.NoError && (error = Result(data)) == AdsErrorCode.NoError)
            {
                var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.Span.Slice(4));
                data.Slice(8, length).CopyTo(buffer);
                return new ResultRead(error, length, invokeId);
            }
            return new ResultRead(error, 0, invokeId);
        }

        public AdsErrorCode TryRead(uint indexGroup, uint indexOffset, Memory<byte> buffer, out int readBytes)
        {
            var result = Wait(ReadAsync(indexGroup, indexOffset, buffer, CancellationToken.None));
            readBytes = result.ReadBytes;
            return result.ErrorCode;
        }

        public async Task<ResultWrite> WriteAsync(uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeBuffer, CancellationToken cancel)
        {
            var (error, data, invokeId) = await RequestAsync(_address, AmsCommandId.AdsWrite, new AdsWriteRequestHeader(indexGroup, indexOffset, (uint)writeBuffer.Length), writeBuffer, cancel).ConfigureAwait(false);
            return new ResultWrite(error == AdsErrorCode.NoError ? Result(data) : error, invokeId);
        }

        public AdsErrorCode TryWrite(uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeBuffer)
            => Wait(WriteAsync(indexGroup, indexOffset, writeBuffer, CancellationToken.None)).ErrorCode;

        public async Task<ResultReadWrite> ReadWriteAsync(uint indexGroup, uint indexOffset, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, CancellationToken cancel)
        {
            var header = new AdsReadWriteRequestHeader(indexGroup, indexOffset, (uint)readBuffer.Length, (uint)writeBuffer.Length);
            var (error, data, invokeId) = await RequestAsync(_address, AmsCommandId.AdsReadWrite, header, writeBuffer, cancel).ConfigureAwait(false);
            if (error == AdsErrorCode.NoError && (error = Result(data)) == AdsErrorCode.NoError)
            {
                var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.Span.Slice(4));
                data.Slice(8, length).CopyTo(readBuffer);
                return new ResultReadWrite(error, length, invokeId);
            }
            return new ResultReadWrite(error, 0, invokeId);
        }

        public AdsErrorCode TryReadWrite(uint indexGroup, uint indexOffset, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, out int readBytes)
        {
            var result = Wait(ReadWriteAsync(indexGroup, indexOffset, readBuffer, writeBuffer, CancellationToken.None));
            readBytes = result.ReadBytes;
            return result.ErrorCode;
        }

        #endregion

        #region Variable handles

        /// <summary>Gets a handle of the symbol (the symbol name is sent as zero terminated string).</summary>
        public async Task<ResultHandle> CreateVariableHandleAsync(string symbolPath, CancellationToken cancel)
        {
            var name = TwinCAT.TypeSystem.StringMarshaler.Default.ToByteArray(symbolPath);
            var handle = new byte[4];
            var result = await ReadWriteAsync(IndexGroupHandleByName, 0, handle, name, cancel).ConfigureAwait(false);
            return new ResultHandle(result.ErrorCode, result.Succeeded ? BinaryPrimitives.ReadUInt32LittleEndian(handle) : 0, result.InvokeId);
        }

        public async Task<ResultAds> DeleteVariableHandleAsync(uint variableHandle, CancellationToken cancel)
        {
            var data = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(data, variableHandle);
            return await WriteAsync(IndexGroupReleaseHandle, 0, data, cancel).ConfigureAwait(false);
        }

        public Task<ResultRead> ReadAsync(uint variableHandle, Memory<byte> readBuffer, CancellationToken cancel)
            => ReadAsync(IndexGroupValueByHandle, variableHandle, readBuffer, cancel);

        public Task<ResultWrite> WriteAsync(uint variableHandle, ReadOnlyMemory<byte> writeBuffer, CancellationToken cancel)
            => WriteAsync(IndexGroupValueByHandle, variableHandle, writeBuffer, cancel);

        #endregion

        #region Notifications

        /// <summary>Adds a device notification on index group / offset; the samples raise <see cref="AdsNotification"/>.</summary>
        public async Task<ResultHandle> AddDeviceNotificationAsync(uint indexGroup, uint indexOffset, int dataLength, NotificationSettings settings, object? userData, CancellationToken cancel)
        {
            var header = new AdsAddDeviceNotificationRequestHeader(indexGroup, indexOffset, dataLength, settings);
            var (error, data, invokeId) = await RequestAsync(_address, AmsCommandId.AdsAddDeviceNotification, header, ReadOnlyMemory<byte>.Empty, cancel).ConfigureAwait(false);
            if (error == AdsErrorCode.NoError && (error = Result(data)) == AdsErrorCode.NoError)
            {
                var handle = BinaryPrimitives.ReadUInt32LittleEndian(data.Span.Slice(4));
                _notificationUserData[handle] = userData;
                return new ResultHandle(error, handle, invokeId);
            }
            return new ResultHandle(error, 0, invokeId);
        }

        /// <summary>Adds a device notification on the value of a symbol (through a variable handle that is released with the notification).</summary>
        public async Task<ResultHandle> AddDeviceNotificationAsync(string symbolPath, int dataSize, NotificationSettings settings, object? userData, CancellationToken cancel)
        {
            var variableHandle = await CreateVariableHandleAsync(symbolPath, cancel).ConfigureAwait(false);
            if (variableHandle.Failed)
            {
                return variableHandle;
            }
            var result = await AddDeviceNotificationAsync(IndexGroupValueByHandle, variableHandle.Handle, dataSize, settings, userData, cancel).ConfigureAwait(false);
            if (result.Succeeded)
            {
                _notificationVariableHandles[result.Handle] = variableHandle.Handle;
            }
            else
            {
                await DeleteVariableHandleAsync(variableHandle.Handle, cancel).ConfigureAwait(false);
            }
            return result;
        }

        public AdsErrorCode TryAddDeviceNotification(uint indexGroup, uint indexOffset, int dataSize, NotificationSettings settings, object? userData, out uint handle)
        {
            var result = Wait(AddDeviceNotificationAsync(indexGroup, indexOffset, dataSize, settings, userData, CancellationToken.None));
            handle = result.Handle;
            return result.ErrorCode;
        }

        public AdsErrorCode TryAddDeviceNotification(string symbolPath, int dataSize, NotificationSettings settings, object? userData, out uint handle)
        {
            var result = Wait(AddDeviceNotificationAsync(symbolPath, dataSize, settings, userData, CancellationToken.None));
            handle = result.Handle;
            return result.ErrorCode;
        }

        public async Task<ResultAds> DeleteDeviceNotificationAsync(uint notificationHandle, CancellationToken cancel)
        {
            var (error, data, invokeId) = await RequestAsync(_address, AmsCommandId.AdsDeleteDeviceNotification, new AdsDeleteDeviceNotificationRequestHeader(notificationHandle), ReadOnlyMemory<byte>.Empty, cancel).ConfigureAwait(false);
            _notificationUserData.TryRemove(notificationHandle, out _);
            if (_notificationVariableHandles.TryRemove(notificationHandle, out var variableHandle))
            {
                await DeleteVariableHandleAsync(variableHandle, cancel).ConfigureAwait(false);
            }
            return new ResultAds(error == AdsErrorCode.NoError ? Result(data) : error, invokeId);
        }

        public AdsErrorCode TryDeleteDeviceNotification(uint notificationHandle)
            => Wait(DeleteDeviceNotificationAsync(notificationHandle, CancellationToken.None)).ErrorCode;

        #endregion
    }
}
