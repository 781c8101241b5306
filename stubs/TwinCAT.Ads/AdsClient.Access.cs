// Stand-in for the ADS client of the maker's ADS library (not served): the rest of the IAdsConnection surface.
// The synchronous members wait for the requests of AdsClient.cs. Symbolic access, RPC calls, symbol version
// notifications and error injection are not used by the program: they throw NotSupportedException.
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ams;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads
{
    public partial class AdsClient
    {
        private static int s_id;
        private readonly int _id = Interlocked.Increment(ref s_id);
        private AdsStateObserver? _stateObserver;

        public int Id => _id;

        public bool IsDisposed => _disposed;

        public ChannelProtocol ChannelProtocol => ChannelProtocol.Ads;

        public ChannelPortType ChannelPortType => AmsConfiguration.ChannelPortType;

        /// <summary>The target is the local system (the router's NetId or the loopback NetId).</summary>
        public bool IsLocal => _address is not null && _address.NetId.IsLocal;

        public Encoding DefaultValueEncoding { get; set; } = StringMarshaler.DefaultEncoding;

        public Encoding SymbolEncoding { get; set; } = StringMarshaler.DefaultEncoding;

        public AccessCapabilities Capabilities { get; set; }

        public event EventHandler<AmsRouterNotificationEventArgs>? RouterStateChanged;

        private static NotSupportedException Unsupported() => new("Not used by this program: the ADS client stand-in does not implement it.");

        #region Connection

        /// <summary>Connects (again) to the address of the last Connect.</summary>
        public bool Connect()
        {
            if (_address is null)
            {
                throw new InvalidOperationException("No target address: call Connect(address) first.");
            }
            Connect(_address);
            return IsConnected;
        }

        public Task<bool> ConnectAsync(CancellationToken cancel) => Task.Run(Connect, cancel);

        public Task ConnectAndWaitAsync(CancellationToken cancel) => ConnectAsync(cancel);

        public void Connect(string netId, int port) => Connect(AmsNetId.Parse(netId), port);

        public Task ConnectAsync(AmsAddress address, CancellationToken cancel) => Task.Run(() => Connect(address), cancel);

        public Task ConnectAndWaitAsync(AmsAddress address, CancellationToken cancel) => ConnectAsync(address, cancel);

        public Task<bool> DisconnectAsync(CancellationToken cancel) => Task.Run(Disconnect, cancel);

        public void Close() => Disconnect();

        #endregion

        #region Device info, state and control

        public async Task<ResultDeviceInfo> ReadDeviceInfoAsync(CancellationToken cancel)
        {
            var (error, data, invokeId) = await RequestAsync(_address, AmsCommandId.AdsReadDeviceInfo, null, ReadOnlyMemory<byte>.Empty, cancel).ConfigureAwait(false);
            if (error == AdsErrorCode.NoError && (error = Result(data)) == AdsErrorCode.NoError)
            {
                var span = data.Span;
                var name = Encoding.ASCII.GetString(span.Slice(8, 16)).TrimEnd('\0');
                return new ResultDeviceInfo(error, name, new AdsVersion(span.Slice(4, 4).ToArray()), invokeId);
            }
            return new ResultDeviceInfo(error, string.Empty, AdsVersion.Empty, invokeId);
        }

        public DeviceInfo ReadDeviceInfo()
        {
            var result = Wait(ReadDeviceInfoAsync(CancellationToken.None));
            result.ThrowOnError();
            return result.DeviceInfo;
        }

        public Task<ResultAds> WriteControlAsync(AdsState state, ushort deviceState, CancellationToken cancel)
            => WriteControlAsync(state, deviceState, ReadOnlyMemory<byte>.Empty, cancel);

        public async Task<ResultAds> WriteControlAsync(AdsState state, ushort deviceState, ReadOnlyMemory<byte> data, CancellationToken cancel)
        {
            var header = new AdsWriteControlRequestHeader(state, deviceState, (uint)data.Length);
            var (error, response, invokeId) = await RequestAsync(_address, AmsCommandId.AdsWriteControl, header, data, cancel).ConfigureAwait(false);
            return new ResultAds(error == AdsErrorCode.NoError ? Result(response) : error, invokeId);
        }

        public AdsErrorCode TryWriteControl(StateInfo stateInfo, ReadOnlyMemory<byte> writeBuffer)
            => Wait(WriteControlAsync(stateInfo.AdsState, (ushort)stateInfo.DeviceState, writeBuffer, CancellationToken.None)).ErrorCode;

        public AdsErrorCode TryWriteControl(StateInfo stateInfo) => TryWriteControl(stateInfo, ReadOnlyMemory<byte>.Empty);

        public void WriteControl(StateInfo stateInfo, ReadOnlyMemory<byte> writeBuffer) => ThrowOnError(TryWriteControl(stateInfo, writeBuffer));

        public void WriteControl(StateInfo stateInfo) => WriteControl(stateInfo, ReadOnlyMemory<byte>.Empty);

        /// <summary>Watches the ADS state of the target (polling it while someone listens).</summary>
        public IAdsStateObserver AdsStateObserver => _stateObserver ??= new AdsStateObserver(this);

        /// <summary>The ADS state of the target has changed (seen by polling it, see <see cref="AdsStateObserver"/>).</summary>
        public event EventHandler<AdsStateChangedEventArgs> AdsStateChanged
        {
            add => ((AdsStateObserver)AdsStateObserver).Add(value);
            remove => ((AdsStateObserver)AdsStateObserver).Remove(value);
        }

        public Task<ResultAds> RegisterAdsStateChangedAsync(EventHandler<AdsStateChangedEventArgs> handler, CancellationToken cancel)
        {
            AdsStateChanged += handler;
            return Task.FromResult(ResultAds.CreateSuccess());
        }

        public Task<ResultAds> UnregisterAdsStateChangedAsync(EventHandler<AdsStateChangedEventArgs> handler, CancellationToken cancel)
        {
            AdsStateChanged -= handler;
            return Task.FromResult(ResultAds.CreateSuccess());
        }

        #endregion

        #region Synchronous read / write

        private static void ThrowOnError(AdsErrorCode error)
        {
            if (error != AdsErrorCode.NoError)
            {
                throw AdsErrorException.Create(error);
            }
        }

        public int Read(uint indexGroup, uint indexOffset, Memory<byte> readBuffer)
        {
            ThrowOnError(TryRead(indexGroup, indexOffset, readBuffer, out var readBytes));
            return readBytes;
        }

        public int ReadWrite(uint indexGroup, uint indexOffset, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer)
        {
            ThrowOnError(TryReadWrite(indexGroup, indexOffset, readBuffer, writeBuffer, out var readBytes));
            return readBytes;
        }

        public void Write(uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeBuffer) => ThrowOnError(TryWrite(indexGroup, indexOffset, writeBuffer));

        public void Write(uint indexGroup, uint indexOffset) => Write(indexGroup, indexOffset, ReadOnlyMemory<byte>.Empty);

        public AdsErrorCode TryRead(uint variableHandle, Memory<byte> readBuffer, out int readBytes) => TryRead(IndexGroupValueByHandle, variableHandle, readBuffer, out readBytes);

        public AdsErrorCode TryWrite(uint variableHandle, ReadOnlyMemory<byte> writeBuffer) => TryWrite(IndexGroupValueByHandle, variableHandle, writeBuffer);

        public AdsErrorCode TryReadWrite(uint variableHandle, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, out int readBytes)
            => TryReadWrite(IndexGroupValueByHandle, variableHandle, readBuffer, writeBuffer, out readBytes);

        public Task<ResultReadWrite> ReadWriteAsync(uint variableHandle, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, CancellationToken cancel)
            => ReadWriteAsync(IndexGroupValueByHandle, variableHandle, readBuffer, writeBuffer, cancel);

        public int Read(uint variableHandle, Memory<byte> readBuffer) => Read(IndexGroupValueByHandle, variableHandle, readBuffer);

        public int ReadWrite(uint variableHandle, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer) => ReadWrite(IndexGroupValueByHandle, variableHandle, readBuffer, writeBuffer);

        public void Write(uint variableHandle, ReadOnlyMemory<byte> writeBuffer) => Write(IndexGroupValueByHandle, variableHandle, writeBuffer);

        public AdsErrorCode TryCreateVariableHandle(string symbolPath, out uint variableHandle)
        {
            var result = Wait(CreateVariableHandleAsync(symbolPath, CancellationToken.None));
            variableHandle = result.Handle;
            return result.ErrorCode;
        }

        public AdsErrorCode TryDeleteVariableHandle(uint variableHandle) => Wait(DeleteVariableHandleAsync(variableHandle, CancellationToken.None)).ErrorCode;

        public uint CreateVariableHandle(string symbolPath)
        {
            ThrowOnError(TryCreateVariableHandle(symbolPath, out var handle));
            return handle;
        }

        public void DeleteVariableHandle(uint variableHandle) => ThrowOnError(TryDeleteVariableHandle(variableHandle));

        public uint AddDeviceNotification(uint indexGroup, uint indexOffset, int dataSize, NotificationSettings settings, object? userData)
        {
            ThrowOnError(TryAddDeviceNotification(indexGroup, indexOffset, dataSize, settings, userData, out var handle));
            return handle;
        }

        public void DeleteDeviceNotification(uint notificationHandle) => ThrowOnError(TryDeleteDeviceNotification(notificationHandle));

        #endregion

        #region Not used by the program

        /// <summary>
        /// The library's client raises this event when the target's symbol version changes. In this
        /// stub nothing raises it, and each of the four register and unregister members below
        /// throws NotSupportedException instead of subscribing.
        /// </summary>
        public event EventHandler<AdsSymbolVersionChangedEventArgs>? AdsSymbolVersionChanged;

        public AdsErrorCode RegisterSymbolVersionChanged(EventHandler<AdsSymbolVersionChangedEventArgs> handler) => throw Unsupported();
        public AdsErrorCode UnregisterSymbolVersionChanged(EventHandler<AdsSymbolVersionChangedEventArgs> handler) => throw Unsupported();
        public Task<ResultAds> RegisterSymbolVersionChangedAsync(EventHandler<AdsSymbolVersionChangedEventArgs> handler, CancellationToken cancel) => throw Unsupported();
        public Task<ResultAds> UnregisterSymbolVersionChangedAsync(EventHandler<AdsSymbolVersionChangedEventArgs> handler, CancellationToken cancel) => throw Unsupported();

        public AdsErrorCode InjectError(AdsErrorCode errorCode) => throw Unsupported();
        public void InjectSymbolVersionChanged() => throw Unsupported();
        /// <summary>This client sends no sum commands.</summary>
        public void DisableSumCommands(bool disable) { }

        /// <summary>
        /// The library's client calls the named method of a PLC function block instance over ADS
        /// and returns its return value and out parameters. Every overload here throws
        /// NotSupportedException instead.
        /// </summary>
        public object InvokeRpcMethod(string symbolPath, string methodName, object[] inParameters) => throw Unsupported();
        public object InvokeRpcMethod(string symbolPath, string methodName, object[] inParameters, out object[] outParameters) => throw Unsupported();
        public object InvokeRpcMethod(string symbolPath, string methodName, object[] inParameters, AnyTypeSpecifier retSpecifier) => throw Unsupported();
        public object InvokeRpcMethod(string symbolPath, string methodName, object[] inParameters, AnyTypeSpecifier[] outSpecifiers, AnyTypeSpecifier retSpecifier, out object[] outParameters) => throw Unsupported();
        public AdsErrorCode TryInvokeRpcMethod(string symbolPath, string methodName, object[] inParameters, out object retValue) => throw Unsupported();
        public AdsErrorCode TryInvokeRpcMethod(string symbolPath, string methodName, object[] inParameters, out object[] outParameters, out object retValue) => throw Unsupported();
        public AdsErrorCode TryInvokeRpcMethod(string symbolPath, string methodName, object[] inParameters, AnyTypeSpecifier[] outSpecifiers, AnyTypeSpecifier retSpecifier, out object[] outParameters, out object retValue) => throw Unsupported();
        public AdsErrorCode TryInvokeRpcMethod(IRpcCallableInstance symbol, IRpcMethod method, object[] inParameters, AnyTypeSpecifier[] outSpecifiers, AnyTypeSpecifier retSpecifier, out object[] outParameters, out object retValue) => throw Unsupported();
        public Task<ResultRpcMethod> InvokeRpcMethodAsync(string symbolPath, string methodName, object[] inParameters, CancellationToken cancel) => throw Unsupported();
        public Task<ResultRpcMethod> InvokeRpcMethodAsync(string symbolPath, string methodName, object[] inParameters, AnyTypeSpecifier[] outSpecifiers, AnyTypeSpecifier retSpecifier, CancellationToken cancel) => throw Unsupported();
        public Task<ResultRpcMethod> InvokeRpcMethodAsync(IRpcCallableInstance symbol, IRpcMethod method, object[] inParameters, AnyTypeSpecifier[] outSpecifiers, AnyTypeSpecifier retSpecifier, CancellationToken cancel) => throw Unsupported();

        /// <summary>
        /// The library's client resolves these instance paths, symbols and data types from the
        /// target's symbol information and reads or writes the values over ADS. Each member here
        /// throws NotSupportedException. Values are reached only through variable handles or index
        /// group and offset, as in AdsClient.cs.
        /// </summary>
        public object ReadValue(ISymbol symbol) => throw Unsupported();
        public T ReadValue<T>(ISymbol symbol) => throw Unsupported();
        public AdsErrorCode TryReadValue(ISymbol symbol, out object value) => throw Unsupported();
        public AdsErrorCode TryReadValue<T>(ISymbol symbol, out T value) => throw Unsupported();
        public Task<ResultAnyValue> ReadValueAsync(ISymbol symbol, CancellationToken cancel) => throw Unsupported();
        public Task<ResultValue<T>> ReadValueAsync<T>(ISymbol symbol, CancellationToken cancel) => throw Unsupported();
        public object ReadValue(string instancePath, Type type) => throw Unsupported();
        public object ReadValue(string instancePath) => throw Unsupported();
        public T ReadValue<T>(string instancePath) => throw Unsupported();
        public AdsErrorCode TryReadValue(string instancePath, Type type, out object value) => throw Unsupported();
        public AdsErrorCode TryReadValue<T>(string instancePath, out T value) => throw Unsupported();
        public Task<ResultAnyValue> ReadValueAsync(string instancePath, Type type, CancellationToken cancel) => throw Unsupported();
        public Task<ResultValue<T>> ReadValueAsync<T>(string instancePath, CancellationToken cancel) => throw Unsupported();
        public IAdsSymbol ReadSymbol(string instancePath) => throw Unsupported();
        public AdsErrorCode TryReadSymbol(string instancePath, out IAdsSymbol symbol) => throw Unsupported();
        public Task<ResultValue<IAdsSymbol>> ReadSymbolAsync(string instancePath, CancellationToken cancel) => throw Unsupported();
        public IDataType ReadDataType(string typeName) => throw Unsupported();
        public AdsErrorCode TryReadDataType(string typeName, out IDataType dataType) => throw Unsupported();
        public Task<ResultValue<IDataType>> ReadDataTypeAsync(string typeName, CancellationToken cancel) => throw Unsupported();
        public void WriteValue(ISymbol symbol, object value) => throw Unsupported();
        public void WriteValue<T>(ISymbol symbol, T value) => throw Unsupported();
        public AdsErrorCode TryWriteValue(ISymbol symbol, object value) => throw Unsupported();
        public AdsErrorCode TryWriteValue<T>(ISymbol symbol, T value) => throw Unsupported();
        public Task<ResultWrite> WriteValueAsync(ISymbol symbol, object value, CancellationToken cancel) => throw Unsupported();
        public Task<ResultWrite> WriteValueAsync<T>(ISymbol symbol, T value, CancellationToken cancel) => throw Unsupported();
        public void WriteValue(string symbolPath, object value) => throw Unsupported();
        public void WriteValue<T>(string symbolPath, T value) => throw Unsupported();
        public AdsErrorCode TryWriteValue(string symbolPath, object value) => throw Unsupported();
        public AdsErrorCode TryWriteValue<T>(string symbolPath, T value) => throw Unsupported();
        public Task<ResultWrite> WriteValueAsync<T>(string symbolPath, T value, CancellationToken cancel) => throw Unsupported();
        public void CleanupSymbolTable() => throw Unsupported();

        #endregion
    }
}
