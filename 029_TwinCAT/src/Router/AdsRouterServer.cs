/*
 * Publishes this router's state as an ADS symbolic server on the router port. OnCreateSymbols
 * defines the types and symbols in one data area and seeds _symbolValues, which every read, write,
 * get and set override then serves or updates. Connecting and disconnecting update the LocalNetID,
 * Connected and AmsState symbols. Reads of index group Remotes are answered directly from the
 * router's route list, and other index-group traffic falls through to the base server.
 * Device-state reads report the locally held state fields.
 */
using System.Buffers.Binary;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;
using TwinCAT.Ads.TcpRouter;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.Router.Native;
using TwinCAT.TypeSystem;

namespace TwinCAT.Router;

public class AdsRouterServer : AdsSymbolicServer
{
    /// <summary>
    /// Supplies Routes and NetId for the symbol seed and the Remotes replies; OnCreateSymbols
    /// throws if it is unset.
    /// </summary>
    AmsTcpIpRouter _router;
    CancellationTokenSource _cancelSource = new();
    /// <summary>
    /// Starts as Stop, becomes Config on connect and Stop again on disconnect; returned by
    /// OnReadDeviceStateAsync.
    /// </summary>
    AdsState _adsState = AdsState.Stop;
    /// <summary>
    /// Not assigned in this class, so device-state reads report 0 here.
    /// </summary>
    ushort _deviceState;
    Version _version = new(42, 42, 815);
    /// <summary>
    /// Holds the current value per symbol; keys are added only in OnCreateSymbols, and OnSetValue
    /// can replace existing keys but never add new ones.
    /// </summary>
    Dictionary<ISymbol, object> _symbolValues = new();
    /// <summary>
    /// Converts between stored values and raw bytes for raw reads and writes, using the default
    /// string encoding.
    /// </summary>
    SymbolicAnyTypeMarshaler _symbolMarshaler = new(StringMarshaler.DefaultEncoding);

    private AdsVersion TcVersion => AdsVersionConverter.Convert(_version);

    /// <summary>
    /// Registers under the router AMS port with the server name "Router".
    /// </summary>
    public AdsRouterServer(AmsTcpIpRouter router, Microsoft.Extensions.Logging.ILogger logger) : base((ushort)AmsPort.Router, "Router", logger)
    {
        _router = router;
    }

    /// <summary>
    /// Marshals the stored value into span. A symbol without a stored value yields
    /// DeviceSymbolNotFound, and a failed TryMarshal yields DeviceInvalidSize.
    /// </summary>
    protected override AdsErrorCode OnReadRawValue(ISymbol symbol, Span<byte> span)
    {
        if (_symbolValues.TryGetValue(symbol, out var value))
        {
            if (_symbolMarshaler.TryMarshal(symbol, value, span, out var size))
            {
                return AdsErrorCode.NoError;
            }
            else
            {
                return AdsErrorCode.DeviceInvalidSize;
            }
        }
        return AdsErrorCode.DeviceSymbolNotFound;
    }

    /// <summary>
    /// Decodes the raw bytes into a value object and routes it through SetValue, so raw writes
    /// update the same dictionary as value writes.
    /// </summary>
    protected override AdsErrorCode OnWriteRawValue(ISymbol symbol, ReadOnlySpan<byte> span)
    {
        _symbolMarshaler.Unmarshal(symbol, span, null, out var value);
        SetValue(symbol, value);
        return AdsErrorCode.NoError;
    }

    protected override AdsErrorCode OnGetValue(ISymbol symbol, out object value)
    {
        var result = AdsErrorCode.NoError;

        if (!_symbolValues.TryGetValue(symbol, out value))
            result = AdsErrorCode.DeviceSymbolNotFound;
        return result;
    }

    /// <summary>
    /// valueChanged is set on every replacement, even when the new value equals the old one.
    /// </summary>
    protected override AdsErrorCode OnSetValue(ISymbol symbol, object value, out bool valueChanged)
    {
        valueChanged = false;
        if (_symbolValues.ContainsKey(symbol))
        {
            _symbolValues[symbol] = value;
            valueChanged = true;
            return AdsErrorCode.NoError;
        }
        else
            return AdsErrorCode.DeviceSymbolNotFound;
    }

    /// <summary>
    /// Base connect runs first, then the server's NetId and connected flag are published and the
    /// state moves to Config.
    /// </summary>
    protected override void OnConnected()
    {
        base.OnConnected();

        SetValue("LocalNetID", ServerAddress.NetId);
        SetValue("Connected", true);
        OnSetAdsState(AdsState.Config);
    }

    /// <summary>
    /// The state is reset to Stop before the base disconnect runs.
    /// </summary>
    protected override bool OnDisconnect()
    {
        OnSetAdsState(AdsState.Stop);
        return base.OnDisconnect();
    }

    /// <summary>
    /// Keeps the field used for device-state replies and the AmsState symbol in step.
    /// </summary>
    private void OnSetAdsState(AdsState state)
    {
        _adsState = state;
        SetValue("AmsState", state);
    }

    /// <summary>
    /// Returns the live dictionary itself, so callers can change values without going through
    /// OnSetValue.
    /// </summary>
    public IDictionary<ISymbol, object> SymbolValues => _symbolValues;

    /// <summary>
    /// Builds the type set and symbols and then seeds their values; the Symbols lookups below
    /// depend on the AddSymbol calls coming first.
    /// </summary>
    protected override void OnCreateSymbols()
    {
        if (_router == default)
        {
            throw new Exception("Not initialized!");
        }

        // Primitive types
        var adsBool = new PrimitiveType("BOOL", typeof(bool));
        var adsInt = new PrimitiveType("INT", typeof(short));
        var adsUInt = new PrimitiveType("UINT", typeof(ushort));
        var adsDInt = new PrimitiveType("DINT", typeof(int));
        var adsByte = new PrimitiveType("BYTE", typeof(byte));

        // String types
        var adsString80 = new StringType(80, System.Text.Encoding.Unicode);
        // Array types
        var adsByteArray6 = new ArrayType(adsByte, new TwinCAT.TypeSystem.DimensionCollection(new int[] { AmsNetId.Length }));
        // Structure types
        var route = new StructType(
                            "Route", null
                        )
                        .AddAligned(new Member("Name", adsString80))
                        .AddAligned(new Member("NetId", adsByteArray6))
                        .AddAligned(new Member("Address", adsString80));
        // The Routes symbol always has room for exactly 32 Route entries.
        var adsRouteArray32 = new ArrayType(route, new TwinCAT.TypeSystem.DimensionCollection(new int[] { 32 }));
        // Maps each ADSSTATE name to the numeric AdsState value, stored as UINT.
        var adsStateValues = new EnumValueCollection<ushort>()
            .AddValue("Config", (ushort)AdsState.Config)
            .AddValue("Run", (ushort)AdsState.Run)
            .AddValue("Stop", (ushort)AdsState.Stop);
        var adsStateEnum = new EnumType<ushort>("ADSSTATE", adsUInt, adsStateValues);
        // Version, Revision and Build as byte, byte and UINT, the layout given to the TcVersion
        // value.
        var adsAdsVersion = new StructType(
                                "VERSION")
                            .AddAligned(new Member("Version", adsByte))
                            .AddAligned(new Member("Revision", adsByte))
                            .AddAligned(new Member("Build", adsUInt));
                            
        // Add types to factory
        symbolFactory
            .AddType(adsBool)        
            .AddType(adsInt)
            .AddType(adsUInt)
            .AddType(adsDInt)
            .AddType(adsString80)
            .AddType(adsStateEnum)
            .AddType(route)
            .AddType(adsRouteArray32)
            .AddType(adsAdsVersion);

        // Add memory data area
        var general = new Ads.Server.TypeSystem.DataArea("General", (uint)RouterIndexGroup.SystemData, 4096, 4096);
        // All symbols below are placed in this area under index group SystemData.
        symbolFactory.AddDataArea(general);

        // Add symbols
        symbolFactory
            .AddSymbol("AdsServer.Name", adsString80, general)
            .AddSymbol("AdsServer.Port", adsInt, general)
            .AddSymbol("Connected", adsBool, general)
            .AddSymbol("AmsState", adsStateEnum, general)
            .AddSymbol("Routes", adsRouteArray32, general)
            .AddSymbol("LocalNetID", adsByteArray6, general)
            .AddSymbol("TcVersion", adsAdsVersion, general);

        // Initial values: server name and port, not connected, Stop state, the router's routes and
        // NetId, and the converted version.
        _symbolValues.Add(Symbols["AdsServer.Name"], ServerName);
        _symbolValues.Add(Symbols["AdsServer.Port"], ServerPort);
        _symbolValues.Add(Symbols["Connected"], false);
        _symbolValues.Add(Symbols["AmsState"], AdsState.Stop);
        _symbolValues.Add(Symbols["Routes"], _router.Routes);
        _symbolValues.Add(Symbols["LocalNetID"], _router.NetId);
        _symbolValues.Add(Symbols["TcVersion"], TcVersion);
    }

    // Inherited symbol server methods
    protected override Task<ResultReadBytes> OnReadIgIoAsync(AmsAddress sender, uint invokeId,
        uint indexGroup, uint indexOffset, int readLength, CancellationToken cancel)
    {
        // Only index group Remotes is handled here: offset Count returns the route count, offset
        // All returns the route records, and any other offset returns DeviceInvalidOffset.
        if (indexGroup == (uint)RouterIndexGroup.Remotes)
        {
            if (indexOffset == (uint)IndexOffsetRemotes.Count)
            {
                return Task.FromResult(OnReadRemotesCountIndication(sender, invokeId, indexGroup, indexOffset, readLength));
            }
            else if (indexOffset == (uint)IndexOffsetRemotes.All)
            {
                return Task.FromResult(OnReadRemotesIndication(sender, invokeId, indexGroup, indexOffset, readLength));
            }
            else
            {
                return Task.FromResult(ResultReadBytes.CreateError(AdsErrorCode.DeviceInvalidOffset, invokeId));
            }
        }

        // Every other index group uses the base symbolic handling.
        return base.OnReadIgIoAsync(sender, invokeId, indexGroup, indexOffset, readLength, cancel);
    }

    /// <summary>
    /// Needs at least 4 bytes. With readLength 8 and 5 routes, 4 bytes holding 5 in little-endian
    /// order are returned; a readLength of 2 gets DeviceInvalidSize and empty data.
    /// </summary>
    private ResultReadBytes OnReadRemotesCountIndication(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength)
    {
        AdsErrorCode ret;
        var data = new byte[sizeof(uint)];
        if (readLength >= sizeof(uint))
        {
            data = new byte[sizeof(uint)];
            BinaryPrimitives.WriteUInt32LittleEndian(data, (uint)_router.Routes.Count);
            ret = AdsErrorCode.NoError;
        }
        else
        {
            ret = AdsErrorCode.DeviceInvalidSize;
            data = Array.Empty<byte>();
        }
        return new ResultReadBytes(ret, data, invokeId);
    }

    private ResultReadBytes OnReadRemotesIndication(AmsAddress address, uint invokeId, uint indexGroup, uint indexOffset, int readLength)
    {
        AdsErrorCode ret;
        // Each route takes MarshalSize bytes, so 3 routes need 3 × MarshalSize; with no routes,
        // size is 0 and any readLength succeeds with empty data.
        var size = AmsRegisterTpPortInMarshaller.MarshalSize * _router.Routes.Count;
        byte[] data;
        if (readLength >= size)
        {
            data = new byte[size];
            var pos = 0;
            // Records are packed back to back; pos advances by the bytes each Marshal call
            // reports.
            foreach (var route in _router.Routes)
            {
                // Only NetId and Name come from the route; every other field is the same constant
                // for all records.
                var info = new AmsRegisterTpPortIn
                {
                    m_bUnRegister = false,
                    m_netId = route.NetId,
                    m_bFixedPort = false,
                    m_port = 42,
                    m_queueSize = 42,
                    m_portType = AmsPortType.Variable,
                    m_dwPortAttrib = AmsPortAttributes.ReplyTransm,
                    m_szPortName = route.Name
                };
                pos += AmsRegisterTpPortInMarshaller.Marshal(info, data.AsSpan(pos));
            }
            ret = AdsErrorCode.NoError;
        }
        else
        {
            data = Array.Empty<byte>();
            ret = AdsErrorCode.DeviceInvalidSize;
        }


        return new ResultReadBytes(ret, data);
    }

    /// <summary>
    /// Read-write, write and notification requests are passed to the base server unchanged.
    /// </summary>
    protected override Task<ResultReadWriteBytes> OnReadWriteIgIoAsync(AmsAddress sender, uint invokeId,
        uint indexGroup, uint indexOffset, int readLength, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
    {
        return base.OnReadWriteIgIoAsync(sender, invokeId, indexGroup, indexOffset, readLength, writeData, cancel);
    }

    protected override Task<ResultWrite> OnWriteIgIoAsync(AmsAddress sender, uint invokeId,
        uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
    {
        return base.OnWriteIgIoAsync(sender, invokeId, indexGroup, indexOffset, writeData, cancel);
    }

    /// <summary>
    /// Always reports NoError with the current AMS state and device state.
    /// </summary>
    protected override Task<ResultReadDeviceState> OnReadDeviceStateAsync(AmsAddress sender, uint invokeId, CancellationToken cancel)
    {
        var info = new ResultReadDeviceState(AdsErrorCode.NoError, new StateInfo(_adsState, _deviceState), invokeId);
        return Task.FromResult(info);
    }

    protected override Task<ResultHandle> OnAddDeviceNotificationAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int dataLength, AmsAddress receiver, NotificationSettings settings, CancellationToken cancel)
    {
        return base.OnAddDeviceNotificationAsync(sender, invokeId, indexGroup, indexOffset, dataLength, receiver, settings, cancel);
    }

    protected override Task<ResultAds> OnDeleteDeviceNotificationAsync(AmsAddress sender, uint invokeId, uint notificationHandle, CancellationToken cancel)
    {
        return base.OnDeleteDeviceNotificationAsync(sender, invokeId, notificationHandle, cancel);
    }

}
