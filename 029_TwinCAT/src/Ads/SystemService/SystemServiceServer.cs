/*
 * Runs an ADS symbolic server on the system service port that exposes the router's state as
 * symbols and answers route and discovery requests. OnCreateSymbols builds types, symbols and
 * their backing values in _symbolValues, and raw reads and writes go through _symbolMarshaler
 * against that dictionary. Index group overrides send route enumeration, adding and deleting to
 * the AmsTcpIpRouter, and send discovery requests and notifications to a UdpDiscoveryServer. That
 * discovery server exists only between OnConnected and OnDisconnect, so each discovery handler
 * checks IsConnected before using it. At most one discovery notification subscriber is kept, in
 * _discoAddress and _discoHandle, guarded by lock(this).
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Ads.Native;
using TwinCAT.Ads.Server;
using TwinCAT.Ads.Server.TypeSystem;
using TwinCAT.Ads.TcpRouter;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.Router.Native;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.SystemService;

public class SystemServiceServer : AdsSymbolicServer
{
    /// <summary>
    /// Index group shared by three paths: discovery read-write requests, forwarded discovery writes
    /// and discovery notification registration.
    /// </summary>
    private const uint DeviceDiscoveryGroup = 141;
    /// <summary>
    /// Index groups for adding, deleting and enumerating routes; enumeration is a read, the other
    /// two are writes.
    /// </summary>
    private const uint AddRemoteGroup = 801;
    private const uint DeleteRemoteGroup = 802;
    private const uint EnumRemoteGroup = 803;

    /// <summary>
    /// Source of the route table, net ID and discovery port; every route operation delegates to it.
    /// </summary>
    readonly AmsTcpIpRouter _router;
    /// <summary>
    /// Created in OnConnected and set to null in OnDisconnect, so it is only usable while
    /// connected.
    /// </summary>
    private UdpDiscoveryServer _discoServer;
    /// <summary>
    /// Its token is passed to the discovery receive loop started in OnCreateDiscoveryServer.
    /// </summary>
    readonly CancellationTokenSource _cancelSource = new();

    /// <summary>
    /// Reported with _adsState by OnReadDeviceStateAsync; nothing in this class assigns it.
    /// </summary>
    ushort _deviceState;
    /// <summary>
    /// Receiver and handle of the single discovery notification subscriber; a null address means no
    /// subscriber, and a new registration overwrites the previous one.
    /// </summary>
    private AmsAddress _discoAddress;
    private uint _discoHandle;

    /// <summary>
    /// Kept in step with the "AmsState" symbol by OnSetAdsState.
    /// </summary>
    private AdsState _adsState = AdsState.Stop;
    /// <summary>current symbol values</summary>
    private readonly Dictionary<ISymbol, object?> _symbolValues = [];
    /// <summary>
    /// Converts between symbol values and raw bytes using the default string encoding.
    /// </summary>
    private readonly SymbolicAnyTypeMarshaler _symbolMarshaler = new(StringMarshaler.DefaultEncoding);

    /// <summary>
    /// Registers the server under the SystemService AMS port.
    /// </summary>
    public SystemServiceServer(AmsTcpIpRouter router, Microsoft.Extensions.Logging.ILogger logger)
        : base((ushort)AmsPort.SystemService, "SystemService", logger)
    {
        _router = router;
    }

    #region Implementation
    /// <summary>
    /// Published through the "TcVersion" symbol, whose VERSION struct has Version, Revision and
    /// Build members.
    /// </summary>
    public Version TcVersion => new Version(6, 0, 42);

    public string Fingerprint => "1111111111111111111111111111111111111111111111111111111111111111";

    /// <summary>The UDP port of the ADS discovery, as the router is configured.</summary>
    internal int UdpDiscoveryPort => _router.UdpDiscoveryPort;

    /// <summary>
    /// Static, so every instance draws from one counter; Interlocked.Increment makes the first
    /// issued handle 257.
    /// </summary>
    private static long _firstDiscoHandle = 256;

    #region Discovery
    /// <summary>
    /// The receive loop runs on the thread pool and is not awaited, so exceptions from it do not
    /// reach the caller.
    /// </summary>
    private void OnCreateDiscoveryServer()
    {
        _discoServer = new UdpDiscoveryServer(this);
        _discoServer.Connect();
        // receive async messages
        Task.Run(() => _discoServer.ReceiveAsync(_cancelSource.Token));
    }
    #endregion

    #region ISymbolServerImpl
    /// <summary>
    /// Returns DeviceSymbolNotFound for symbols without a stored value and DeviceInvalidSize when
    /// the value cannot be marshaled into the span.
    /// </summary>
    protected override AdsErrorCode OnReadRawValue(ISymbol symbol, Span<byte> span)
    {
        if (_symbolValues.TryGetValue(symbol, out var value))
        {
            if (_symbolMarshaler.TryMarshal(symbol, value, span, out var _))
            {
                return AdsErrorCode.Success;
            }
            else
            {
                return AdsErrorCode.DeviceInvalidSize;   // ADSERR_DEVICE_INVALIDSIZE
            }
        }
        else
        {
            return AdsErrorCode.DeviceSymbolNotFound;    // ADSERR_DEVICE_SYMBOLNOTFOUND
        }
    }

    /// <summary>
    /// Decodes the bytes by the symbol's type and stores the result through SetValue, returning
    /// Success in every case.
    /// </summary>
    protected override AdsErrorCode OnWriteRawValue(ISymbol symbol, ReadOnlySpan<byte> span)
    {
        _ = _symbolMarshaler.Unmarshal(symbol, span, null, out var value);
        SetValue(symbol, value);
        return AdsErrorCode.Success;
    }

    /// <summary>Get the value of a symbol</summary>
    /// <param name="symbol"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    protected override AdsErrorCode OnGetValue(ISymbol symbol, out object value)
    {
        // On a miss, value is left at its default (null) alongside the error code.
        if (!_symbolValues.TryGetValue(symbol, out value))
        {
            return AdsErrorCode.DeviceSymbolNotFound;
        }
        return AdsErrorCode.Success;
    }

    /// <summary>Set the value of a symbol</summary>
    /// <param name="symbol"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    protected override AdsErrorCode OnSetValue(ISymbol symbol, object value, out bool valueChanged)
    {
        // Only replaces values of symbols registered in OnCreateSymbols and never adds keys;
        // valueChanged is true even when the new value equals the old one.
        if (_symbolValues.ContainsKey(symbol))
        {
            _symbolValues[symbol] = value;
            valueChanged = true;
            return AdsErrorCode.Success;
        }
        else
        {
            valueChanged = false;
            return AdsErrorCode.DeviceSymbolNotFound;
        }
    }
    #endregion

    /// <summary>
    /// The base connection is established first, then the published values are updated, the
    /// discovery server is started, and finally the state moves to Config.
    /// </summary>
    protected override void OnConnected()
    {
        base.OnConnected();

        SetValue("LocalNetID", ServerAddress.NetId);
        SetValue("Connected", true);

        OnCreateDiscoveryServer();
        // Set ADS state
        OnSetAdsState(AdsState.Config);
    }

    /// <summary>
    /// The state is set to Stop before the discovery server is torn down, and base.OnDisconnect
    /// runs last.
    /// </summary>
    protected override bool OnDisconnect()
    {
        OnSetAdsState(AdsState.Stop);
        if (_discoServer != null)
        {
            _discoServer.Disconnect();
            _discoServer = null;
        }
        return base.OnDisconnect();
    }

    /// <summary>
    /// Updates the field read by OnReadDeviceStateAsync together with the symbol visible to ADS
    /// clients.
    /// </summary>
    private void OnSetAdsState(AdsState state)
    {
        _adsState = state;
        SetValue("AmsState", state);
    }

    /// <summary>
    /// Returns the live dictionary itself, so callers see and cause changes to the served values.
    /// </summary>
    public IDictionary<ISymbol, object> SymbolValues => _symbolValues;

    /// <summary>
    /// Types are registered before the symbols that use them, and symbols before the Symbols
    /// lookups that seed _symbolValues; each lookup needs its symbol to exist already.
    /// </summary>
    protected override void OnCreateSymbols()
    {
        if (_router is null)
        {
            // _router is needed below to seed the Routes and LocalNetID values.
            throw new Exception("Not initialized!");
        }

        // define primitive types
        var dataTypeBool = new PrimitiveType("BOOL", typeof(bool));
        // Each PrimitiveType ties a PLC type name to the .NET type used when marshaling.
        var dataTypeInt16 = new PrimitiveType("INT", typeof(short));
        var dataTypeUInt16 = new PrimitiveType("UINT", typeof(ushort));
        var dataTypeInt32 = new PrimitiveType("DINT", typeof(int));
        var dataTypeUInt8 = new PrimitiveType("BYTE", typeof(byte));

        // Fixed 80-character Unicode string type shared by the name, address and fingerprint
        // symbols.
        var dataTypeString80 = new StringType(80, Encoding.Unicode);

        // define array types
        var dataTypeByteArray6 = new ArrayType(dataTypeUInt8, new DimensionCollection(new int[] { AmsNetId.Length }));
        // Route struct layout that the "Routes" symbol exposes as a fixed array of 32 entries.
        var dataTypeStructRoute = new StructType("Route")
            .AddAligned(new Member("Name", dataTypeString80))
            .AddAligned(new Member("NetId", dataTypeByteArray6))
            .AddAligned(new Member("Address", dataTypeString80));
        var dataTypeRouteArray = new ArrayType(dataTypeStructRoute, new DimensionCollection(new int[] { 32 }));

        // ADSSTATE enum stored as UINT, so the "AmsState" value marshals as a ushort.
        var adsStates = new EnumValueCollection<ushort>()
            .AddValue("Config", (ushort)AdsState.Config)
            .AddValue("Run", (ushort)AdsState.Run)
            .AddValue("Stop", (ushort)AdsState.Stop);
        var dataTypeAdsState = new EnumType<ushort>("ADSSTATE", dataTypeUInt16, adsStates);

        var dataTypeTcVersion = new StructType("VERSION")
            .AddAligned(new Member("Version", dataTypeUInt8))
            .AddAligned(new Member("Revision", dataTypeUInt8))
            .AddAligned(new Member("Build", dataTypeUInt16));

        // add type to lookup
        _ = symbolFactory
            .AddType(dataTypeBool)
            .AddType(dataTypeInt16)
            .AddType(dataTypeUInt16)
            .AddType(dataTypeInt32)
            .AddType(dataTypeString80)
            .AddType(dataTypeAdsState)
            .AddType(dataTypeStructRoute)
            .AddType(dataTypeRouteArray)
            .AddType(dataTypeTcVersion)
        ;

        // create data area
        var dataArea = new DataArea("General", 1, 4096, 4096);
        // Every symbol below lives in this single data area.
        symbolFactory.AddDataArea(dataArea);

        // define symbols
        _ = symbolFactory
            .AddSymbol("AdsServer.Name", dataTypeString80, dataArea)
            .AddSymbol("AdsServer.Port", dataTypeInt16, dataArea)
            .AddSymbol("Connected", dataTypeBool, dataArea)
            .AddSymbol("AmsState", dataTypeAdsState, dataArea)
            .AddSymbol("Routes", dataTypeRouteArray, dataArea)
            .AddSymbol("LocalNetID", dataTypeByteArray6, dataArea)
            .AddSymbol("TcVersion", dataTypeTcVersion, dataArea)
            .AddSymbol("Fingerprint", dataTypeString80, dataArea)
        ;

        // create ads mapping to symbol
        _symbolValues.Add(Symbols["AdsServer.Name"], ServerName);
        // Each entry pairs a symbol with its starting value; Routes holds the router's route
        // collection object rather than a copy made here.
        _symbolValues.Add(Symbols["AdsServer.Port"], ServerPort);
        _symbolValues.Add(Symbols["Connected"], false);
        _symbolValues.Add(Symbols["AmsState"], AdsState.Stop);
        _symbolValues.Add(Symbols["Routes"], _router.Routes);
        _symbolValues.Add(Symbols["LocalNetID"], _router.NetId);
        _symbolValues.Add(Symbols["TcVersion"], TcVersion);
        _symbolValues.Add(Symbols["Fingerprint"], Fingerprint);
    }

    /// <summary>
    /// Only route enumeration is handled here; other index groups go to the symbolic base
    /// implementation.
    /// </summary>
    protected override Task<ResultReadBytes> OnReadIgIoAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength, CancellationToken cancel)
    {
        if (indexGroup == EnumRemoteGroup)
        {
            return Task.FromResult(OnReadRemotesIndication(sender, invokeId, indexGroup, indexOffset, readLength));
        }
        return base.OnReadIgIoAsync(sender, invokeId, indexGroup, indexOffset, readLength, cancel);
    }

    /// <summary>
    /// indexOffset is the route index, so a client can enumerate by reading offsets 0, 1, 2 and so
    /// on until this reply. With two routes, offsets 0 and 1 return entries and offset 2 returns
    /// DeviceNoMoreHandles with empty data.
    /// </summary>
    private ResultReadBytes OnReadRemotesIndication(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength)
    {
        var errorCode = AdsErrorCode.DeviceNoMoreHandles;
        var routes = _router.Routes;
        var data = ReadOnlyMemory<byte>.Empty;
        if (indexOffset < routes.Count)
        {
            var route = routes[(int)indexOffset];

            // Each route is reported as a static TCP/IP entry in the add-remote request format,
            // with string byte counts taken from the default string marshaler.
            AdsSysAddRemoteRequest req = new AdsSysAddRemoteRequest();
            req.netId = route.NetId;
            req.nTransType = RouteProtocolType.TcpIp;
            req.dwFlags = AdsSysAddRemoteFlag.Static;
            req.nTimeout = 5000;
            req.nMaxFragment = 0;
            req.reserved2 = 0;
            req.reserved3 = 0;
            req.reserved4 = 0;
            req.cbAddress = (uint)StringMarshaler.Default.MarshalSize(route.Address);
            req.cbName = (uint)StringMarshaler.Default.MarshalSize(route.Name);
            req.cbAddNetIds = 0;
            req.address = route.Address;
            req.name = route.Name;
            req.addNetIds = null;
            req.tls = null;
            req.remoteNetId = null;

            // The buffer is sized from the request itself, and readLength is not compared against
            // it.
            int size = AdsSysAddRemoteMarshaller.SizeOf(req);
            byte[] dest = new byte[size];
            AdsSysAddRemoteMarshaller.Marshal(req, dest, ReadOnlySpan<byte>.Empty);

            data = dest;
            errorCode = AdsErrorCode.Success;
        }

        return new ResultReadBytes(errorCode, data, invokeId);
    }

    /// <summary>
    /// Discovery read-write requests are intercepted here; everything else goes to the base.
    /// </summary>
    protected override Task<ResultReadWriteBytes> OnReadWriteIgIoAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
    {
        if (indexGroup == DeviceDiscoveryGroup)
        {
            return OnDeviceDiscoveryAsync(sender, invokeId, indexGroup, indexOffset, readLength, writeData, cancel);
        }
        return base.OnReadWriteIgIoAsync(sender, invokeId, indexGroup, indexOffset, readLength, writeData, cancel);
    }

    /// <summary>
    /// Decodes the request, waits for the discovery server's answer and returns it marshaled into
    /// the read buffer.
    /// </summary>
    private async Task<ResultReadWriteBytes> OnDeviceDiscoveryAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
    {
        if (!IsConnected)
        {
            throw new ServerNotConnectedException();
        }

        // marshal request
        UdpDiscoveryRequestMarshaler.Unmarshal(writeData.Span, out var request);

        // wait for answer
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        // The wait ends at 8 seconds or when the caller cancels, whichever comes first.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, timeout.Token);

        var response = await _discoServer.ReadWriteDiscoveryIndicationAsync(request, linked.Token).ConfigureAwait(false);

        var data = Array.Empty<byte>();
        var errorCode = response.ErrorCode;
        if (errorCode.Succeeded())
        {
            var disco = response.Value;
            var discoSize = UdpDiscoveryRequestMarshaler.MarshalSize(disco);
            // A response larger than readLength returns DeviceInvalidSize with empty data, so the
            // client must supply a large enough read length.
            if (discoSize <= readLength)
            {
                data = new byte[discoSize];
                _ = UdpDiscoveryRequestMarshaler.Marshal(disco, data);
            }
            else
            {
                errorCode = AdsErrorCode.DeviceInvalidSize;
            }
        }

        return new ResultReadWriteBytes(errorCode, data, invokeId);
    }

    /// <summary>
    /// Discovery writes are forwarded asynchronously, while route add and delete complete
    /// synchronously; other groups go to the base.
    /// </summary>
    protected override Task<ResultWrite> OnWriteIgIoAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
    {
        switch (indexGroup)
        {
            case DeviceDiscoveryGroup:
                return OnDiscoverAsync(sender, invokeId, writeData, cancel);

            case AddRemoteGroup:
                return Task.FromResult(OnAddRemote(sender, invokeId, indexGroup, indexOffset, writeData));

            case DeleteRemoteGroup:
                return Task.FromResult(OnDelRemote(sender, invokeId, indexGroup, indexOffset, writeData));
        }
        return base.OnWriteIgIoAsync(sender, invokeId, indexGroup, indexOffset, writeData, cancel);
    }

    /// <summary>
    /// The payload is an add-remote request, and its name, net ID and address become the new route.
    /// </summary>
    private ResultWrite OnAddRemote(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeData)
    {
        AdsErrorCode errorCode;

        _ = AdsSysAddRemoteMarshaller.Unmarshal(writeData.Span, out var request);
        errorCode = AddRoute(request);

        return new ResultWrite(errorCode, invokeId);
    }

    internal AdsErrorCode AddRoute(AdsSysAddRemoteRequest request)
    {
        AdsErrorCode errorCode = AdsErrorCode.Success;
        var route = new Configuration.Route(request.name, request.netId, request.address);
        var added = _router.TryAddRoute(route);
        if (!added)
        {
            // TryAddRoute returning false is reported as DeviceExists.
            errorCode = AdsErrorCode.DeviceExists;
        }
        return errorCode;
    }
    /// <summary>
    /// The payload is only a route name, decoded with the default string marshaler.
    /// </summary>
    private ResultWrite OnDelRemote(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeData)
    {
        AdsErrorCode errorCode;

        _ = StringMarshaler.Default.Unmarshal(writeData.Span, out var name);
        errorCode = DeleteRoute(name, AmsNetId.Empty, false);

        return new ResultWrite(errorCode, invokeId);
    }

    /// <summary>
    /// Routes are removed by name only; netId and temporary do not affect the result. A name with
    /// no matching route gives DeviceNotFound.
    /// </summary>
    internal AdsErrorCode DeleteRoute(string name, AmsNetId netId, bool temporary)
    {
        AdsErrorCode errorCode = AdsErrorCode.Success;

        var removed = _router.RemoveRoute(name);
        if (!removed)
        {
            errorCode = AdsErrorCode.DeviceNotFound;
        }
        return errorCode;
    }

    /// <summary>
    /// Pass-through to the router's route info.
    /// </summary>
    internal AmsRegisterTpPortIn[] LoadRouteInfo()
    {
        return _router.LoadRouteInfo();
    }

    /// <summary>
    /// The discovery server's task is returned as the ADS write result.
    /// </summary>
    private Task<ResultWrite> OnDiscoverAsync(AmsAddress sender, uint invokeId, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
    {
        if (!IsConnected)
        {
            throw new ServerNotConnectedException();
        }

        // marshal request
        UdpDiscoveryRequestMarshaler.Unmarshal(writeData.Span, out var request);

        // forward request
        return _discoServer.DiscoverAsync(request, cancel);
    }

    /// <summary>
    /// Answers from the cached state fields without awaiting anything.
    /// </summary>
    protected override Task<ResultReadDeviceState> OnReadDeviceStateAsync(AmsAddress sender, uint invokeId, CancellationToken cancel)
    {
        var result = ResultReadDeviceState.CreateSuccess(new StateInfo(_adsState, _deviceState), invokeId);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Only discovery registrations are handled here; other index groups use the base notification
    /// handling.
    /// </summary>
    protected override Task<ResultHandle> OnAddDeviceNotificationAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int dataLength, AmsAddress receiver, NotificationSettings settings, CancellationToken cancel)
    {
        if (indexGroup == DeviceDiscoveryGroup)
        {
            return OnAddDiscoveryNotification(sender, invokeId, indexGroup, indexOffset, dataLength, receiver, settings, cancel);
        }
        return base.OnAddDeviceNotificationAsync(sender, invokeId, indexGroup, indexOffset, dataLength, receiver, settings, cancel);
    }

    /// <summary>
    /// Every delete request goes to the discovery server; only when it clears the handle is the
    /// stored subscriber reset, otherwise DeviceNotifyHandleInvalid is returned.
    /// </summary>
    protected override Task<ResultAds> OnDeleteDeviceNotificationAsync(AmsAddress sender, uint invokeId, uint notificationHandle, CancellationToken cancel)
    {
        if (!IsConnected)
        {
            throw new ServerNotConnectedException();
        }

        // find notification
        ResultAds result;
        if (_discoServer.ClearNotification(notificationHandle))
        {
            lock (this)
            {
                _discoAddress = null;
                _discoHandle = 0;
            }
            result = ResultAds.CreateSuccess(invokeId);
        }
        else
        {
            result = ResultAds.CreateError(AdsErrorCode.DeviceNotifyHandleInvalid, invokeId);
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// The new handle is stored as the single subscriber only if the discovery server accepts it,
    /// otherwise DeviceError is returned.
    /// </summary>
    private Task<ResultHandle> OnAddDiscoveryNotification(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int dataLength, AmsAddress receiver, NotificationSettings settings, CancellationToken cancel)
    {
        if (!IsConnected)
        {
            throw new ServerNotConnectedException();
        }

        // create handle
        ResultHandle result;
        var handle = (uint)Interlocked.Increment(ref _firstDiscoHandle);

        // create notification
        if (_discoServer.SetNotification(handle, receiver))
        {
            lock (this)
            {
                _discoHandle = handle;
                _discoAddress = receiver;
            }
            result = ResultHandle.CreateSuccess(_discoHandle, invokeId);
        }
        else
        {
            result = ResultHandle.CreateError(AdsErrorCode.DeviceError, invokeId);
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// Sends one notification sample, carrying the marshaled discovery, to the current subscriber,
    /// or returns DeviceNotifyHandleInvalid when none is registered.
    /// </summary>
    internal Task<AdsErrorCode> OnFireDiscoveryNotificationAsync(UdpDiscoveryRequest discovery, CancellationToken cancel)
    {
        if (_discoAddress != null)
        {
            // marshal
            var writeData = new byte[UdpDiscoveryRequestMarshaler.MarshalSize(discovery)];
            _ = UdpDiscoveryRequestMarshaler.Marshal(discovery, writeData);

            // fill notification data
            var sample = new NotificationDataSample(_discoHandle, writeData);

            // fire notification
            return OnFireNotificationsAsync(_discoAddress, [sample], cancel);
        }

        // no notification so far
        return Task.FromResult(AdsErrorCode.DeviceNotifyHandleInvalid);
    }

    #endregion
}
