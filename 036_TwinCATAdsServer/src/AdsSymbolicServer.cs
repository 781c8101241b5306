/*
 * Implements an ADS server whose address space is a set of symbols and data types that a derived
 * class builds, and answers ADS read, write, read-write and device-notification requests against
 * that set. Incoming requests are routed by index group to handlers. Each handler finds a symbol
 * by instance path, by a handle from the handle table, or by the symbol's own index group and
 * offset, then calls the abstract raw read and write hooks. Handles map to path strings, and
 * device notifications live in a notification table keyed by notification handle and receiver
 * address. Notifications are sent in two ways: when a caller polls FireNotifications or
 * FireNotificationsAsync, which apply cycle, change and max-delay timing, or at once when SetValue
 * reports a changed value. OnBeforeConnected must run before any handler, because it creates the
 * marshalers, tables and trigger, and only then calls OnCreateSymbols.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads.Internal;
using TwinCAT.Ads.Server.Internal;
using TwinCAT.Ads.Server.TypeSystem;
using TwinCAT.TypeSystem;
using TwinCAT.ValueAccess;
using Microsoft.Extensions.Logging;
using TwinCAT.Ads.TypeSystem;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// An abstract base class for an ADS server using symbolic values. 
    /// Derived class must override <see cref="OnReadRawValue(ISymbol, Span{byte})"/>,
    /// <see cref="OnWriteRawValue(ISymbol, ReadOnlySpan{byte})"/>, 
    /// <see cref="OnSetValue(ISymbol, object?, out bool)"/>, <see cref="OnGetValue(ISymbol, out object?)"/>.
    /// </summary>
    public abstract class AdsSymbolicServer : AdsServer, IInternalSymbolProvider, ISymbolProvider, ISymbolServer, IInternalNotificationProvider, IDataTypeResolver
    {
        /// <summary>
        /// A <see cref="NamespaceCollection"/> containing instances of<see cref="IDataType"/>
        /// </summary>
        private NamespaceCollection namespaces = new NamespaceCollection();

        /// <summary>
        /// Symbol version
        /// </summary>
        protected uint symbolVersion = 1;

        /// <summary>
        /// Maps handles issued by the handle-by-name request to the exact path string the client
        /// sent, RPC method suffix included. Later handle requests parse that stored string again.
        /// It is created fresh in OnBeforeConnected.
        /// </summary>
        protected HandleTable<string> handleTable;
        /// <summary>
        /// Registry of device notifications. Each entry ties a notification handle to its symbol,
        /// settings and receiver address, and also tracks the last-notification timestamp and a
        /// changed flag that the firing code reads and resets.
        /// </summary>
        protected NotificationTable notificationTable;
        /// <summary>
        /// Created in OnBeforeConnected, connected in OnConnected and disconnected in OnDisconnect,
        /// so it is null before the first connect attempt.
        /// </summary>
        protected NotificationTriggerSource notificationTrigger;
        /// <summary>
        /// Created in OnBeforeConnected before OnCreateSymbols is called, so a derived class can
        /// already use it while building its symbols and data types.
        /// </summary>
        protected ServerSymbolFactory symbolFactory;
        /// <summary>
        /// Marshals zero-terminated strings in InstancePathEncoding. It decodes names taken from
        /// request data and also serves the type and symbol entry marshalers, so request names and
        /// uploaded names share one encoding.
        /// </summary>
        protected StringMarshaler symbolNameMarshaler;

        /// <summary>
        /// Collection of symbols
        /// </summary>
        private SymbolCollection symbols = new SymbolCollection(InstanceCollectionMode.PathHierarchy);
        /// <summary>
        /// Key of the only namespace that OnBeforeConnected adds. RootNamespace and
        /// DataTypesInternal look up that namespace by this name.
        /// </summary>
        private string rootNamespaceName = "Global";
        /// <summary>
        /// Converts the data type collection to entries and marshals them for the type upload; it
        /// is built on symbolNameMarshaler.
        /// </summary>
        private TypeEntryMarshaler _typeMarshaler;
        /// <summary>
        /// Converts symbols to entries, resolves virtual structs for the upload info and marshals
        /// the symbol upload; it is built on symbolNameMarshaler.
        /// </summary>
        private SymbolEntryMarshaler _symbolMarshaler;
        /// <summary>
        /// Unmarshals RPC input parameters and marshals return values and output parameters. It is
        /// created with StringMarshaler.DefaultEncoding, not with InstancePathEncoding.
        /// </summary>
        private SymbolRpcMarshaler _rpcMarshaler;
        private SymbolicAnyTypeMarshaler _valueMarshaler;
        private Encoding _defaultValueEncoding = Encoding.Unicode;
        /// <summary>
        /// Read only once, in OnBeforeConnected, to build symbolNameMarshaler; a change after that
        /// does not reach that marshaler. The upload info handler reads the property on every
        /// request.
        /// </summary>
        private Encoding _instancePathEncoding = StringMarshaler.DefaultEncoding;
        /// <summary>
        /// Invoke id for outgoing notification requests. It is pre-incremented before each send, so
        /// the first request carries 1.
        /// </summary>
        private uint _invokeId = 0;

        /// <summary>
        /// Represents  method object used to access values of the symbol
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="span"></param>
        /// <returns></returns>
        protected abstract AdsErrorCode OnReadRawValue(ISymbol symbol, Span<byte> span);

        /// <summary>
        /// Represents  method object used to access values of the symbol
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="span"></param>
        /// <returns></returns>
        protected abstract AdsErrorCode OnWriteRawValue(ISymbol symbol, ReadOnlySpan<byte> span);

        /// <summary>
        /// Represents  method object used to access values of the symbol
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="value"></param>
        /// <param name="valueChanged"></param>
        /// <returns></returns>
        protected abstract AdsErrorCode OnSetValue(ISymbol symbol, object? value, out bool valueChanged);

        /// <summary>
        /// Represents  method object used to access values of the symbol
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        protected abstract AdsErrorCode OnGetValue(ISymbol symbol, out object? value);

        /// <summary>
        /// Only stores port, name and logger through the base class. Tables, marshalers and symbols
        /// do not exist until OnBeforeConnected runs.
        /// </summary>
        protected AdsSymbolicServer(ushort port, string portName, ILogger? logger) : base(port, portName, logger)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsSymbolicServer"/> class.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="portName"></param>
        public AdsSymbolicServer(ushort port, string portName) : this(port, portName, logger: null)
        { }

        /// <summary>
        /// Builds all per-connection state in a fixed order: factory, root namespace, name
        /// marshaler, entry marshalers, handle table, notification table and trigger, then RPC and
        /// value marshalers.
        /// </summary>
        protected override void OnBeforeConnected()
        {
            this.symbolFactory = new ServerSymbolFactory(this);

            // default values
            this.namespaces.Add(new TwinCAT.TypeSystem.Namespace(this.rootNamespaceName));
            // The encoding is captured here, so InstancePathEncoding must be set before connecting
            // to affect name decoding and entry marshalling.
            this.symbolNameMarshaler = new StringMarshaler(this.InstancePathEncoding, StringConvertMode.ZeroTerminated);

            this._typeMarshaler = new TypeEntryMarshaler(this.symbolNameMarshaler);
            this._symbolMarshaler = new SymbolEntryMarshaler(this.symbolNameMarshaler);
            // A new handle table on every connect means handles issued earlier are no longer
            // known.
            this.handleTable = new HandleTable<string>(4096);

            // support for notifications
            this.notificationTable = new NotificationTable();
            this.notificationTrigger = new NotificationTriggerSource(this);

            this._rpcMarshaler = new SymbolRpcMarshaler(this, StringMarshaler.DefaultEncoding);
            this._valueMarshaler = new SymbolicAnyTypeMarshaler(StringMarshaler.DefaultEncoding);

            // base.OnBeforeConnected runs before OnCreateSymbols, so every field assigned above
            // already exists when derived code creates its symbols in the hook.
            base.OnBeforeConnected();
            this.OnCreateSymbols();
        }

        protected override void OnConnected()
        {
            // The base connection is set up before the trigger is connected, so the trigger starts
            // only against a connected server.
            base.OnConnected();
            notificationTrigger.Connect();
        }

        protected override bool OnDisconnect()
        {
            // The null check covers a disconnect when OnBeforeConnected never ran and the trigger
            // was therefore never created.
            if (this.notificationTrigger != null)
            {
                this.notificationTrigger.Disconnect();
            }

            return base.OnDisconnect();
        }

        /// <summary>
        /// Receives notification when the server is connected. Create the address space by using the several methods in the symbol factory
        /// to build up the symbol and data type collection.
        /// </summary>
        protected virtual void OnCreateSymbols()
        {
        }

        #region Notifications

        /// <summary>
        /// Fires the outstanding notifications based on the registered <see cref="NotificationSettings"/>. 
        /// </summary>
        /// <remarks>The outstanding fires are returned in a task</remarks>
        /// <param name="tick"></param>
        /// <param name="cancel"></param>
        /// <returns>The error codes of the fired notifications</returns>
        /// <exception cref="ServerNotConnectedException"></exception>
        public Task<AdsErrorCode[]> FireNotificationsAsync(long tick, CancellationToken cancel)
        {
            // Polling requires a connection; otherwise this throws instead of returning an error
            // code.
            if (!this.IsConnected)
            {
                throw new ServerNotConnectedException();
            }


            // for all outstanding notification settings, fire the associated notifications
            var outstandingSettings = this.notificationTable.WeightedSettings;
            // Collects only the entries that are due under their settings, already read and
            // timestamped, and grouped by receiver address.
            IDictionary<AmsAddress, List<(uint handle, ISymbol symbol, Memory<byte> rawValue, NotificationSettings settings)>> dict
                = this.createOutstandingNotificationInformation(outstandingSettings);

            return this.FireNotificationsAsync(dict, 
                cancel);
        }

        /// <summary>
        /// Sends one request per receiver address that carries all due samples for that address,
        /// instead of one request per notification handle.
        /// </summary>
        private Task<AdsErrorCode[]> FireNotificationsAsync(
            IDictionary<AmsAddress, List<(uint handle, ISymbol symbol, Memory<byte> rawValue, NotificationSettings settings)>> dict,
            CancellationToken cancel)
        {
            // One task per receiver address, in dictionary enumeration order. An empty dictionary
            // gives an empty array, and WhenAll then completes at once with no codes.
            var tasks = new Task<AdsErrorCode>[dict.Count];

            int index = 0;
            foreach (var keyValuePair in dict)
            {
                var address = keyValuePair.Key;
                var handleSymbolValueList = keyValuePair.Value;
                // group by notification stamps (by target)
                NotificationDataSample[] dataSamples = new NotificationDataSample[handleSymbolValueList.Count];

                for (int i = 0; i < handleSymbolValueList.Count; i++)
                {
                    // Each sample pairs the notification handle with the raw bytes read while the
                    // outstanding information was collected; nothing is read again here.
                    dataSamples[i] =
                        new NotificationDataSample(handleSymbolValueList[i].handle, 
                        handleSymbolValueList[i].rawValue);
                }

                tasks[index] = this.OnFireNotificationsAsync(address, dataSamples, cancel);
                index++;
            }

            // The result array follows dictionary enumeration order, so index i is the code for
            // the i-th address. If any send task faults, the combined task faults too.
            return Task.WhenAll(tasks);
        }

        /// <summary>
        /// Synchronous twin of the grouping above, used by SetValue. Error code i belongs to the
        /// i-th address in enumeration order.
        /// </summary>
        private AdsErrorCode[] FireNotifications(
            IDictionary<AmsAddress, List<(uint handle, ISymbol symbol, Memory<byte> rawValue, NotificationSettings settings)>> dict)
        {
            var errCodes = new AdsErrorCode[dict.Count];

            int index = 0;
            foreach (var keyValuePair in dict)
            {
                var address = keyValuePair.Key;
                var handleSymbolValueList = keyValuePair.Value;
                // group by notification stamps (by target)
                NotificationDataSample[] dataSamples = new NotificationDataSample[handleSymbolValueList.Count];

                for (int i = 0; i < handleSymbolValueList.Count; i++)
                {
                    dataSamples[i] =
                        new NotificationDataSample(handleSymbolValueList[i].handle, 
                        handleSymbolValueList[i].rawValue);
                }

                errCodes[index] = this.OnFireNotifications(address, dataSamples);
                index++;
            }

            return errCodes;
        }


        /// <summary>
        /// Fires a notification for the notification handle if the value of its symbol has changed.
        /// </summary>
        /// <param name="address">The ams address.</param>
        /// <param name="handle">The notification handle.</param>
        /// <param name="cancel">The cancellation token.</param>
        /// <returns>The error code.</returns>
        protected async Task<AdsErrorCode> FireNotificationAsync(AmsAddress address,
            uint handle, CancellationToken cancel
            )
        {
            // Sends a single sample for one notification handle. It throws when not connected,
            // like the public polling methods.
            if (!this.IsConnected)
            {
                throw new ServerNotConnectedException();
            }
            // set the handle and check errstatus
            ISymbol? symbol = this.notificationTable.LookupSymbol(handle);

            // A handle unknown to the notification table, or a symbol with no value of its own
            // (HasValue false), yields DeviceNotifyHandleInvalid.
            if (symbol is not null && ((TwinCAT.Ads.TypeSystem.Instance)symbol).HasValue)
            {
                // check change
                if (this.HasValueChanged(symbol))
                {
                    // get the value
                    var length = symbol.GetValueMarshalSize();
                    // The buffer is sized from the symbol's value marshal size and filled by the
                    // derived OnReadRawValue.
                    var values = new byte[length];
                    this.OnReadRawValue(symbol, values.AsSpan());

                    // fire the notification
                    NotificationDataSample[] stampHeaders = new NotificationDataSample[1];
                    stampHeaders[0] = new NotificationDataSample(handle, values);
                    return await this.OnFireNotificationsAsync(address, stampHeaders, cancel)
                        .ConfigureAwait(false);
                }
                else
                {
                    // When the table reports no change, nothing is sent, and the result is -1 cast
                    // to AdsErrorCode. That differs from NoError and from the invalid-handle code,
                    // so a caller can tell that no send took place.
                    return unchecked((AdsErrorCode)(-1));
                }
            }
            else
            {
                return AdsErrorCode.DeviceNotifyHandleInvalid;
            }
        }

        /// <summary>
        /// Fires the outstanding notifications based on the registered <see cref="NotificationSettings"/>.
        /// </summary>
        /// <remarks>The outstanding fires are returned as an array of error codes.</remarks>
        /// <param name="tick"></param>
        /// <returns>The error codes of the fired notifications</returns>
        /// <exception cref="ServerNotConnectedException"></exception>
        public AdsErrorCode[] FireNotifications(long tick)
        {
            // Synchronous counterpart of FireNotificationsAsync. It sends one blocking request per
            // receiver address in turn.
            if (!this.IsConnected)
            {
                throw new ServerNotConnectedException();
            }

            // for all outstanding notification settings, fire the associated notifications
            var outstandingSettings = this.notificationTable.WeightedSettings;
            var dict = createOutstandingNotificationInformation(outstandingSettings);

            // fire the notifications
            var errCodes = new AdsErrorCode[dict.Count];
            int index = 0;
            // Enumerates the keys and indexes the dictionary again; the order of errCodes matches
            // key enumeration order.
            foreach (var target in dict.Keys)
            {
                // group by notification stamps
                var handleSymbolValueList = dict[target];

                // group by notification stamps (by target)
                NotificationDataSample[] dataSamples =
                    new NotificationDataSample[handleSymbolValueList.Count];
                for (int i = 0; i < handleSymbolValueList.Count; i++)
                {
                    dataSamples[i] =
                        new NotificationDataSample(handleSymbolValueList[i].handle, 
                        handleSymbolValueList[i].rawValue);
                }
                // A failure for one address is stored in its slot and does not stop the sends to
                // the remaining addresses.
                errCodes[index] = this.OnFireNotifications(target, dataSamples);
                index++;
            }
            return errCodes;
        }

        /// <summary>
        /// Builds samples for every notification registered on the given symbols, regardless of
        /// timing. SetValue uses it to push changes at once.
        /// </summary>
        private IDictionary<AmsAddress, List<(uint handle, ISymbol symbol, Memory<byte> rawValue, NotificationSettings settings)>> createNotificationInformation(IEnumerable<ISymbol> symbols)
        {
            // Passed as true to every GetNotificationInfo call made by this method.
            bool forceValueReset = true;


            Dictionary<AmsAddress, List<(uint handle, ISymbol symbol, Memory<byte> rawValue, NotificationSettings settings)>
                > map = new Dictionary<AmsAddress, List<(uint handle, ISymbol symbol, Memory<byte> rawValue, NotificationSettings settings)>
                    >();
            foreach (var symbol in symbols)
            {
                foreach (var nSettings in notificationTable.GetNotificationInfo(symbol, forceValueReset))
                {
                    // The first entry for an address creates its list; later entries for the same
                    // address are appended, so each address ends up with one request.
                    if (!map.ContainsKey(nSettings.address))
                    {
                        map.Add(nSettings.address,
                            new List<(uint handle, ISymbol symbol, Memory<byte> rawValue, NotificationSettings settings)>());
                    }

                    // The raw value is read separately for each notification entry, so two
                    // notifications on the same symbol each trigger a call to OnReadRawValue.
                    var values = new byte[symbol.GetValueMarshalSize()];
                    this.OnReadRawValue(symbol, values.AsSpan());

                    map[nSettings.address]
                        .Add((nSettings.handle, symbol, values.AsMemory(), nSettings.settings));
                    // Stamps the entry with the current time, which restarts its cycle and
                    // max-delay timing in the polling path.
                    this.notificationTable.SetNotificationTimeStamp(nSettings.handle, DateTimeOffset.Now);
                }
            }
            return map;
        }

        /// <summary>
        /// Creates the outstanding notification information.
        /// </summary>
        /// <param name="outstandingSettings">The outstanding settings.</param>
        /// <returns>IDictionary&lt;AmsAddress, List&lt;(uint handle, ISymbol symbol, Memory&lt;byte&gt; rawValue, NotificationSettings settings)&gt;&gt;.</returns>
        private IDictionary<AmsAddress, List<(uint handle, ISymbol symbol, Memory<byte> rawValue, NotificationSettings settings)>>
                createOutstandingNotificationInformation(IList<NotificationSettings> outstandingSettings)
        {
            // Decides whether one notification is due. Cyclic fires when more than CycleTime ms
            // have passed since the last send. Example: CycleTime 100 and 150 ms elapsed fires; 80
            // ms does not. OnChange fires if a change is reported and more than CycleTime has
            // passed, or if more than MaxDelay has passed, changed or not. Any other mode never
            // fires here.
            static bool getIsOutstanding(NotificationSettings settings, AmsAddress target, ISymbol symbol,
                DateTimeOffset now, DateTimeOffset lastNotification, Func<ISymbol, bool>? getChanged
                )
            {
                bool fire = false;
                // check the notification settings
                switch (settings.NotificationMode)
                {
                    case AdsTransMode.Cyclic:

                        // check time bound
                        fire = (now - lastNotification) > TimeSpan.FromMilliseconds(
                            settings.CycleTime);
                        break;
                    case AdsTransMode.OnChange:
                        // check time bound
                        var diff = now - lastNotification;
                        // A CycleTime of 0 makes isCycle false, so a change alone can never fire
                        // here. Such pure on-change notifications are sent by SetValue and by the
                        // initial send when they are added.
                        var isCycle = settings.CycleTime > 0 ? diff > TimeSpan.FromMilliseconds(settings.CycleTime) : false;
                        // Example: MaxDelay 500, CycleTime 100, 600 ms elapsed and no change:
                        // isMaxDelay is true, so the notification fires. With 200 ms elapsed and a
                        // change, it fires through isCycle instead.
                        var isMaxDelay = settings.MaxDelay > 0 ? diff > TimeSpan.FromMilliseconds(settings.MaxDelay) : false;
                        // getChanged is HasValueChanged here, which throws when the server is not
                        // connected; the public callers check the connection first.
                        var hasChanged = getChanged is null ? false : getChanged(symbol);
                        fire = (isCycle && hasChanged) || isMaxDelay;
                        break;
                    default:
                        fire = false;
                        break;
                }
                return fire;
            }

            // Captured once, so every entry in this pass is judged against the same instant and
            // stamped with the same time.
            var now = DateTimeOffset.Now;
            Dictionary<
                AmsAddress, List<(uint handle, ISymbol symbol, Memory<byte> rawValue, NotificationSettings settings)>
                    > map = new Dictionary<AmsAddress, List<(uint handle, ISymbol symbol, Memory<byte> rawValue, NotificationSettings settings)>
                        >();
            // Walks the weighted settings from the notification table, then each receiver address
            // registered for those settings, then each notification handle for that pair.
            foreach (var settings in outstandingSettings)
            {
                // select all outstanding symbolic information (by NotificationSettings) for one symbol and store
                // the nessecary information (notification handle, symbolic information) in the notification table                
                foreach (var target in notificationTable.GetAddresses(settings))
                {
                    var symList = new List<(uint handle, ISymbol symbol, Memory<byte> rawValue, NotificationSettings settings)>();
                    foreach (var notificationHandle in notificationTable.GetNotificationHandles(settings, target))
                    {
                        // The looked-up symbol is cast to Symbol. A null result means the handle
                        // has no symbol, and that handle is skipped without any read.
                        var symbolicValue = (Symbol)notificationTable.LookupSymbol(notificationHandle.handle);
                        var isOutstanding = (symbolicValue != null) ? getIsOutstanding(
                            settings, target, symbolicValue
                            , now, notificationHandle.lastNotification, this.HasValueChanged
                        ) : false;
                        if (isOutstanding)
                        {
                            var length = symbolicValue!.GetValueMarshalSize();
                            var values = new byte[length];
                            // A due entry is added only if the raw read succeeds. On failure it is
                            // left out of the send, and its timestamp stays the same, so it is
                            // judged again on the next poll.
                            var rc = this.OnReadRawValue(symbolicValue, values.AsSpan());
                            if (rc.Succeeded())
                            {
                                symList.Add((notificationHandle.handle, symbolicValue!,
                                    values.AsMemory(), settings));
                                this.notificationTable.SetNotificationTimeStamp(notificationHandle.handle, now);
                            }
                            // The changed flag is reset for every due entry, whether or not the
                            // read succeeded.
                            this.notificationTable.ResetNotificationValueChanged(notificationHandle.handle);
                        }
                    }
                    // Addresses with nothing due get no list, so no empty notification request is
                    // sent to them.
                    if (symList.Count > 0)
                    {
                        // Several settings can share a receiver address, so that address's lists
                        // are merged into one entry and sent in a single request.
                        if (map.TryGetValue(target, out var existingList))
                            existingList.AddRange(symList);
                        else
                            map.Add(target, symList);
                    }
                }

            }
            return map;
        }

        /// <summary>
        /// Wraps all samples into one stamp and sends it to the address as a blocking
        /// device-notification request, with a freshly incremented invoke id.
        /// </summary>
        protected AdsErrorCode OnFireNotifications(
                AmsAddress address,
                NotificationDataSample[] stamps)
        {
            var stampStream = new NotificationSamplesStamp(stamps);
            return base.DeviceNotificationRequestSync(address,
                    ++this._invokeId, 1, new NotificationSamplesStamp[] { stampStream });
        }

        /// <summary>
        /// Asynchronous form of OnFireNotifications. It shares the same _invokeId counter, so the
        /// sync and async sends draw from one id sequence.
        /// </summary>
        protected Task<AdsErrorCode> OnFireNotificationsAsync(
                AmsAddress address,
                NotificationDataSample[] stamps,
                CancellationToken cancel)
        {
            var stampStream = new NotificationSamplesStamp(stamps);
            return base.DeviceNotificationRequestAsync(address,
                    ++_invokeId, 1, new NotificationSamplesStamp[] { stampStream }, cancel);
        }
        #endregion Notifications

        /// <summary>
        /// Reports 4 in a 32-bit process and 8 in a 64-bit process.
        /// </summary>
        public int PlatformPointerSize => (!Environment.Is64BitProcess) ? 4 : 8;

        /// <summary>
        /// The internal provider members return the mutable collections themselves, while the
        /// public Namespaces, DataTypes and Symbols properties return read-only views.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        INamespaceCollection IInternalSymbolProvider.NamespacesInternal
            => this.namespaces;

        [EditorBrowsable(EditorBrowsableState.Never)]
        ISymbolCollection IInternalSymbolProvider.SymbolsInternal
            => this.symbols;

        /// <summary>
        /// Only the root namespace's types are returned, cast to IDataTypeCollection. Types in
        /// other namespaces appear through DataTypes but not here.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        IDataTypeCollection IInternalSymbolProvider.DataTypesInternal
            => (IDataTypeCollection)this.namespaces[rootNamespaceName].DataTypes;

        /// <summary>
        /// Registers the symbol in the symbol collection
        /// </summary>
        internal void RegisterSymbol(ISymbol symbol)
        {
            // Adds the symbol to the path-hierarchy collection. Every lookup by path, handle or
            // index group/offset searches this collection.
            this.symbols.Add(symbol);
        }

        /// <summary>
        /// Routes read requests by index group: 0xF00F to the upload info, 0xF008 to the symbol
        /// version, 0xF00B to the symbol upload, 0xF00E to the type upload, and 0xF005 to
        /// value-by-handle with indexOffset as the handle. Any other group falls through to
        /// OnReadIgIoAsync.
        /// </summary>
        protected override Task<ResultReadBytes> OnReadAsync(AmsAddress sender, uint invokeId,
            uint indexGroup, uint indexOffset, int readLength, CancellationToken cancel)
        {
            switch (indexGroup)
            {
                case 0xF00F:
                    return this.OnReadUploadInfo2Async(sender, invokeId, readLength, cancel);
                case 0xF008:
                    return this.OnReadSymbolVersionAsync(sender, invokeId, readLength, cancel);
                case 0xF00B:
                    return this.OnReadUploadSymbolsAsync(sender, invokeId, indexGroup, indexOffset, readLength, cancel);
                case 0xF00E:
                    return this.OnReadUploadTypesAsync(sender, invokeId, indexGroup, indexOffset, readLength, cancel);
                case 0xF005:
                    return this.OnReadValueByHandleAsync(sender, invokeId, indexOffset, readLength, cancel);
                default:
                    return this.OnReadIgIoAsync(sender, invokeId,
                                                indexGroup, indexOffset, readLength, cancel);
            }
        }

        /// <summary>
        /// Default overrideable read processing for index group index offset access (symbolic or device data)
        /// </summary>
        /// <param name="sender">Ams address of the sender</param>
        /// <param name="invokeId">Invoke id</param>
        /// <param name="indexGroup">Index group</param>
        /// <param name="indexOffset">Index offset</param>
        /// <param name="readLength">Read length</param>
        /// <param name="cancel">Cancellation token</param>
        /// <returns></returns>
        protected virtual Task<ResultReadBytes> OnReadIgIoAsync(AmsAddress sender, uint invokeId,
            uint indexGroup, uint indexOffset, int readLength, CancellationToken cancel)
        {
            // With no symbol at the requested group and offset, the result is
            // DeviceServiceNotSupported with empty data.
            AdsErrorCode rc = AdsErrorCode.DeviceServiceNotSupported;
            ReadOnlyMemory<byte> memory = ReadOnlyMemory<byte>.Empty;
            // Walks the symbols with a SymbolIterator and takes the first symbol whose own
            // IndexGroup and IndexOffset equal the request. If several match, the first one in
            // iteration order wins.
            var iterator = new SymbolIterator(this.symbols, true);
            var symbol = iterator
                                .Cast<IAdsSymbol>()
                                .FirstOrDefault(s => s.IndexGroup == indexGroup && s.IndexOffset == indexOffset);

            if (symbol != null)
            {
                // The read length only has to be large enough. Example: a 4-byte symbol read with
                // readLength 8 returns exactly 4 bytes; with readLength 2 it returns
                // DeviceInvalidSize.
                if (readLength >= symbol.GetValueMarshalSize())
                {
                    var span = new byte[symbol.GetValueMarshalSize()];
                    try
                    {
                        rc = this.OnReadRawValue(symbol, span);
                        if (rc.Succeeded())
                        {
                            // Data is attached only on success. A failing OnReadRawValue code is
                            // passed to the client with empty data.
                            memory = span.AsMemory();
                        }
                    }
                    catch (Exception)
                    {
                        // An exception from the derived read hook becomes InternalError, so the
                        // request is still answered.
                        rc = AdsErrorCode.InternalError;
                    }
                }
                else
                {
                    rc = AdsErrorCode.DeviceInvalidSize;
                }
            }

            return Task.FromResult(new ResultReadBytes(rc, memory));
        }

        protected override Task<ResultReadWriteBytes>
            OnReadWriteAsync(AmsAddress sender, uint invokeId,
                uint indexGroup, uint indexOffset,
                int readLength,
                ReadOnlyMemory<byte> writeData,
                CancellationToken cancel)
        {
            // Routes read-write requests: 0xF009 to symbol info by name, 0xF011 to data type info
            // by name, 0xF004 to value by name (and RPC), 0xF003 to handle by name, 0xF005 to RPC
            // by handle. Any other group falls through to OnReadWriteIgIoAsync.
            switch (indexGroup)
            {
                case 0xF009:
                    return this.OnReadWriteSymbolByNameExAsync(sender, invokeId,
                        readLength, writeData, cancel);
                case 0xF011:
                    return this.OnReadWriteDataTypeByNameAsync(sender, invokeId,
                        readLength, writeData, cancel);
                case 0xF004:
                    return this.OnReadWriteValueByNameAsync(sender, invokeId,
                            readLength, writeData, cancel);
                case 0xF003:
                    return this.OnReadWriteHandleByNameAsync(sender, invokeId,
                            readLength, writeData, cancel);
                case 0xF005:
                    return this.OnReadWriteValueByHandleAsync(sender, invokeId,
                                indexOffset, readLength, writeData, cancel);
                default:
                    return this.OnReadWriteIgIoAsync(sender, invokeId,
                                indexGroup, indexOffset, readLength, writeData, cancel);
            }
        }

        /// <summary>
        /// Default overrideable read write processing for index group index offset access (symbolic or device data)
        /// </summary>
        /// <param name="sender">Ams address of the sender</param>
        /// <param name="invokeId">Invoke id</param>
        /// <param name="indexGroup">Index group</param>
        /// <param name="indexOffset">Index offset</param>
        /// <param name="readLength">Read length</param>
        /// <param name="writeData">The write data.</param>
        /// <param name="cancel">Cancellation token</param>
        /// <returns></returns>
        protected virtual Task<ResultReadWriteBytes> OnReadWriteIgIoAsync(AmsAddress sender, uint invokeId,
                        uint indexGroup,
                        uint indexOffset,
                        int readLength,
                        ReadOnlyMemory<byte> writeData,
                        CancellationToken cancel)
        {
            // The default refuses every other read-write group. A derived class overrides this to
            // serve its own groups.
            return Task.FromResult(ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceServiceNotSupported));
        }

        protected override Task<ResultWrite>
            OnWriteAsync(AmsAddress sender, uint invokeId,
                uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeData,
                CancellationToken cancel)
        {
            // Routes write requests: 0xF005 writes a value by the handle in indexOffset, and
            // 0xF006 releases the handle given in the data. Any other group goes to
            // OnWriteIgIoAsync.
            switch (indexGroup)
            {
                case 0xF005:
                    return this.OnWriteValueByHandleAsync(sender, invokeId, indexOffset, writeData, cancel);
                case 0xF006:
                    return this.OnWriteReleaseHandleAsync(sender, invokeId, writeData, cancel);
                default:
                    return this.OnWriteIgIoAsync(sender, invokeId, indexGroup, indexOffset, writeData, cancel);
            }
        }

        /// <summary>
        /// Default overrideable write processing for index group index offset access (symbolic or device data)
        /// </summary>
        /// <param name="sender">Ams address of the sender</param>
        /// <param name="invokeId">Invoke id</param>
        /// <param name="indexGroup">Index group</param>
        /// <param name="indexOffset">Index offset</param>
        /// <param name="writeData">The write data.</param>
        /// <param name="cancel">Cancellation token</param>
        /// <returns></returns>
        protected virtual Task<ResultWrite> OnWriteIgIoAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            // Finds the symbol by index group and offset in the same way as OnReadIgIoAsync. With
            // no match, the result is DeviceServiceNotSupported.
            AdsErrorCode rc = AdsErrorCode.DeviceServiceNotSupported;
            var iterator = new SymbolIterator(this.symbols, true);
            var symbol = iterator
                                .Cast<IAdsSymbol>()
                                .FirstOrDefault(s => s.IndexGroup == indexGroup && s.IndexOffset == indexOffset);

            if (symbol != null)
            {
                // The write must match the value size exactly. Example: 2 bytes sent to a 4-byte
                // symbol give DeviceInvalidSize, and the hook is not called.
                if (writeData.Length == symbol.GetValueMarshalSize())
                {
                    var span = new byte[symbol.GetValueMarshalSize()];
                    try
                    {
                        // The request bytes go straight to the derived write hook, and its code
                        // becomes the response. An exception becomes InternalError.
                        rc = this.OnWriteRawValue(symbol, writeData.Span);
                    }
                    catch (Exception)
                    {
                        rc = AdsErrorCode.InternalError;
                    }
                }
                else
                {
                    rc = AdsErrorCode.DeviceInvalidSize;
                }
            }

            return Task.FromResult(new ResultWrite(rc, invokeId));
        }

        #region Uploading

        /// <summary>
        /// Marshale the type description to the buffer and returns the result bytes
        /// </summary>
        /// <param name="sender">Sender ams address</param>
        /// <param name="indexGroup">Index group</param>
        /// <param name="indexOffset">Index offset how many bytes to skip</param>
        /// <param name="readLength">Read length to have an max array size</param>
        /// <returns></returns>
        private Task<ResultReadBytes> OnReadUploadTypesAsync(AmsAddress sender, uint invokeId,
            uint indexGroup, uint indexOffset, int readLength, CancellationToken cancel)
        {
            ResultReadBytes rr;

            // clear indexOffset legacy information
            var skipBytes = indexOffset & 0x7FFF_FFFF;

            var length = readLength;
            if (this.DataTypes.Count > 0)
            {
                // Converts all data types across namespaces into upload entries, marshalled with
                // the shared name marshaler.
                var adsDataTypeArray = this._typeMarshaler.ConvertToEntries(this.DataTypes);
                var marshalSize = adsDataTypeArray.Select(e => e.MarshalSize(this.symbolNameMarshaler)).Sum();

                // Skips skipBytes bytes of the marshalled stream and writes at most readLength
                // bytes. The top bit of indexOffset is cleared first, so offset 0x8000_0010 skips
                // 16 bytes.
                var memory = this._typeMarshaler.Marshal(adsDataTypeArray, readLength, (int)skipBytes,
                     out var bytesOut);

                rr = ResultReadBytes.CreateSuccess(memory, invokeId);
            }
            else
            {
                // With no data types, the type upload succeeds with empty data.
                rr = ResultReadBytes.CreateSuccess(ReadOnlyMemory<byte>.Empty, invokeId);
            }

            return Task.FromResult(rr);
        }

        /// <summary>
        /// Marshale the symbol description to the buffer and returns the result bytes
        /// </summary>
        /// <param name="sender">Sender ams address</param>
        /// <param name="indexGroup">Index group 61451</param>
        /// <param name="indexOffset">Index offset how many bytes to skip</param>
        /// <param name="readLength">Read length to have an max array size</param>
        /// <returns></returns>
        private Task<ResultReadBytes> OnReadUploadSymbolsAsync(AmsAddress sender, uint invokeId,
            uint indexGroup, uint indexOffset, int readLength, CancellationToken cancel)
        {
            ResultReadBytes rr = ResultReadBytes.Empty;

            // clear indexOffset legacy information
            var skipBytes = indexOffset & 0x7FFF_FFFF;

            var length = readLength;
            ReadOnlyMemory<byte> memory = null;
            if (this.DataTypes.Count > 0)
            {

                // Converts the read-only Symbols view into upload entries. Paging works as in the
                // type upload: the offset's top bit is cleared and the rest is a byte skip.
                var adsSymbolEntryArray = this._symbolMarshaler.ConvertToEntries(this.Symbols);
                var marshalSize = adsSymbolEntryArray.Select(e => e.MarshalSize(this.symbolNameMarshaler)).Sum();

                memory = this._symbolMarshaler.Marshal(adsSymbolEntryArray, readLength, (int)skipBytes,
                     out var bytesOut);

                rr = ResultReadBytes.CreateSuccess(memory, invokeId);
            }
            else
            {
                rr = ResultReadBytes.CreateSuccess(ReadOnlyMemory<byte>.Empty, invokeId);
            }

            return Task.FromResult(rr);
        }

        private Task<ResultReadBytes> OnReadSymbolVersionAsync(AmsAddress sender, uint invokeId,
            int readLength, CancellationToken cancel)
        {
            ResultReadBytes rr = ResultReadBytes.Empty;
            // Only a read of exactly 4 bytes is accepted. Example: symbolVersion 1 is returned as
            // the little-endian bytes 01 00 00 00; any other length gives DeviceInvalidSize.
            if (readLength == 4)
            {
                var memory = new byte[4];
                BinaryPrimitives.WriteUInt32LittleEndian(memory, this.symbolVersion);
                rr = ResultReadBytes.CreateSuccess(memory.AsMemory(), invokeId);
            }
            else
            {
                rr = ResultReadBytes.CreateError(AdsErrorCode.DeviceInvalidSize, invokeId);
            }
            return Task.FromResult(rr);
        }
        #endregion
        #region Reads and writes

        private Task<ResultReadWriteBytes> OnReadWriteDataTypeByNameAsync(AmsAddress sender, uint invokeId, int readLength,
            ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            ResultReadWriteBytes rr;
            // Decodes a zero-terminated type name from the request data in InstancePathEncoding.
            var mc = this.symbolNameMarshaler.Unmarshal(writeData.Span, out var name);

            // Searches all types across namespaces. An unknown name gives DeviceSymbolNotFound.
            if (!this.DataTypes.TryGetType(name, out var dataType))
            {
                rr = ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceSymbolNotFound, invokeId);
            }
            else
            {
                var adsEntry = new AdsDataTypeEntry(dataType, this.symbolNameMarshaler);
                var marshalLength = adsEntry.MarshalSize(this.symbolNameMarshaler);
                // The client must allow at least the entry's marshal size. A smaller read length
                // gives DeviceInvalidAccess, and a larger one returns only the entry's bytes.
                if (readLength >= marshalLength)
                {
                    var span = new byte[marshalLength];
                    adsEntry.Marshal(this.symbolNameMarshaler, span);

                    rr = ResultReadWriteBytes.CreateSuccess(span.AsMemory(), invokeId);
                }
                else
                {
                    rr = ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceInvalidAccess, invokeId);
                }
            }

            return Task.FromResult(rr);
        }

        private Task<ResultReadWriteBytes> OnReadWriteSymbolByNameExAsync(AmsAddress sender, uint invokeId, int readLength, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            ResultReadWriteBytes rr = ResultReadWriteBytes.Empty;
            // The request data holds a zero-terminated instance path in InstancePathEncoding.
            this.symbolNameMarshaler.Unmarshal(writeData.Span, out var path);

            // get the symbol and his meta data
            if (!this.Symbols.TryGetInstance(path, out var symbol))
            {
                rr = ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceSymbolNotFound, invokeId);
            }
            else
            {
                // The found symbol is cast to IAdsSymbol to build its upload entry with the shared
                // name marshaler.
                var adsEntry = new AdsSymbolEntry((IAdsSymbol)symbol, this.symbolNameMarshaler);
                var marshalLength = adsEntry.MarshalSize(this.symbolNameMarshaler);
                // Like the type lookup, a read length below the entry size is rejected, here with
                // DeviceInvalidSize.
                if (readLength >= marshalLength)
                {
                    var span = new byte[marshalLength];
                    adsEntry.Marshal(this.symbolNameMarshaler, span);

                    rr = ResultReadWriteBytes.CreateSuccess(span);
                }
                else
                {
                    rr = ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceInvalidSize, invokeId);
                }

            }

            return Task.FromResult(rr);
        }

        private Task<ResultReadBytes> OnReadUploadInfo2Async(AmsAddress sender, uint invokeId, int readLength, CancellationToken cancel)
        {
            ResultReadBytes rr;
            // The symbol count and size in the upload info come from the resolved virtual structs,
            // not from the raw symbol collection, so they match what the symbol marshaler counts.
            var virtualStructs = this._symbolMarshaler.ResolveVirtualStructs(this.Symbols);
            var typeMarshalSize = this._typeMarshaler.MarshalSize(this.DataTypes);
            var symbolMarshalSize = this._symbolMarshaler.MarshalSize(virtualStructs);

            // Also records InstancePathEncoding, read at request time, next to the counts and byte
            // sizes of symbols and types.
            TwinCAT.Ads.Internal.SymbolUploadInfo info = new TwinCAT.Ads.Internal.SymbolUploadInfo(virtualStructs.Count, symbolMarshalSize,
                this.DataTypes.Count, typeMarshalSize, 0, 0,
                this.InstancePathEncoding);

            var marshalSize = TwinCAT.Ads.Internal.SymbolUploadInfo.GetMarshalSize(3);
            // The client's read length must cover the marshalled info size; a smaller length gives
            // DeviceInvalidSize.
            if (marshalSize <= readLength)
            {
                rr = ReadResponseUploadInfo(AdsErrorCode.NoError, invokeId, info, cancel);
            }
            else
            {
                rr = ResultReadBytes.CreateError(AdsErrorCode.DeviceInvalidSize, invokeId);
            }

            return Task.FromResult(rr);
        }


        private ResultReadBytes ReadResponseUploadInfo(AdsErrorCode adsError, uint invokeId, TwinCAT.Ads.Internal.SymbolUploadInfo info, CancellationToken cancel)
        {
            ResultReadBytes rr;
            // Marshals the info into a buffer of the same fixed size that OnReadUploadInfo2Async
            // checked. A failed code or a null info produces an error result instead.
            if (adsError.Succeeded() && info != null)
            {
                var length = TwinCAT.Ads.Internal.SymbolUploadInfo.GetMarshalSize(3);
                var span = new byte[length];
                var resultLength = info.Marshal(span);

                rr = ResultReadBytes.CreateSuccess(span, invokeId);
            }
            else
            {
                rr = ResultReadBytes.CreateError(adsError, invokeId);
            }
            return rr;
        }

        #endregion Reads and writes

        #region Handles

        private Task<ResultWrite> OnWriteReleaseHandleAsync(AmsAddress sender, uint invokeId, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            ResultWrite rw;
            // The data must be exactly one 4-byte handle; any other length gives
            // DeviceInvalidSize.
            if (writeData.Length == 4)
            {
                var data = writeData.Span;
                var handle = BinaryPrimitives.ReadUInt32LittleEndian(data);
                // Removes the handle from the handle table only; notification entries in the
                // notification table are left as they are.
                var hasHandle = this.handleTable.ReleaseHandle(handle);

                if (hasHandle)
                {
                    rw = ResultWrite.CreateSuccess(invokeId);
                }
                else
                {
                    // An unknown or already released handle gives DeviceInvalidParam.
                    rw = ResultWrite.CreateError(AdsErrorCode.DeviceInvalidParam, invokeId);
                }
            }
            else
            {
                rw = ResultWrite.CreateError(AdsErrorCode.DeviceInvalidSize, invokeId);
            }

            return Task.FromResult(rw);
        }

        private Task<ResultReadWriteBytes> OnReadWriteHandleByNameAsync(AmsAddress sender, uint invokeId, int readLength, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            ResultReadWriteBytes rr;
            var errCode = AdsErrorCode.InternalError;
            var memory = ReadOnlyMemory<byte>.Empty;
            // The client must request exactly 4 bytes, which is the size of the returned handle.
            if (readLength == 4)
            {
                // The path is decoded with InstancePathEncoding, as the other name lookups use.
                var mc = this.symbolNameMarshaler.Unmarshal(writeData.Span, out var path);

                // Splits the path into an instance path and an optional RPC method name. The
                // instance must exist either way.
                RpcInvokeParser.GetInstancePath(path, out var instancePath, out var rpcMethodName);

                bool hasItem = this.Symbols.TryGetInstance(instancePath, out var symbol);

                // When a method name is present, a handle is issued only if the instance supports
                // RPC calls and has a method of that name; otherwise the result is
                // DeviceSymbolNotFound.
                if (rpcMethodName is not null)
                {
                    hasItem = false;
                    if (symbol is IRpcCallableInstance rpcCall)
                    {
                        hasItem = rpcCall.RpcMethods.TryGetMethod(rpcMethodName, out _);
                    }

                }

                if (hasItem)
                {
                    // The handle is keyed by the full path, suffix included, so value-by-handle
                    // requests can parse out the method name again later.
                    var value = this.handleTable.GetHandle(path);
                    var bytes = new byte[4];
                    // The handle is returned as 4 little-endian bytes, the same layout that the
                    // release-handle request reads.
                    BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
                    memory = bytes;
                    errCode = AdsErrorCode.NoError;
                }
                else
                {
                    errCode = AdsErrorCode.DeviceSymbolNotFound;
                }
            }
            else
            {
                errCode = AdsErrorCode.DeviceInvalidSize;
            }

            rr = new ResultReadWriteBytes(errCode, memory, invokeId);

            return Task.FromResult(rr);
        }

        private Task<ResultReadBytes>
            OnReadValueByHandleAsync(AmsAddress sender, uint invokeId, uint handle, int readLength, CancellationToken cancel)
        {
            AdsErrorCode rc = AdsErrorCode.DeviceSymbolNotFound;
            ReadOnlyMemory<byte> memory = ReadOnlyMemory<byte>.Empty;
            string instancePath = null;
            // The handle is the request's indexOffset. An unknown handle, or a path that no longer
            // resolves, leaves the result at DeviceSymbolNotFound.
            if (this.handleTable.TryGetReferencedItem(handle, out instancePath))
            {

                ISymbol symbol = null;
                if (this.Symbols.TryGetInstance(instancePath, out symbol))
                {
                    // Same sizing rule as the group/offset read: at least the value size is
                    // required, and exactly the value size is returned.
                    if (readLength >= symbol.GetValueMarshalSize())
                    {
                        var span = new byte[symbol.GetValueMarshalSize()];
                        try
                        {
                            rc = this.OnReadRawValue(symbol, span);
                            if (rc.Succeeded())
                            {
                                memory = span.AsMemory();
                            }
                        }
                        catch (Exception)
                        {
                            rc = AdsErrorCode.InternalError;
                        }
                    }
                    else
                    {
                        rc = AdsErrorCode.DeviceInvalidSize;
                    }
                }
            }

            return Task.FromResult(new ResultReadBytes(rc, memory, invokeId));
        }

        private Task<ResultReadWriteBytes>
            OnReadWriteValueByHandleAsync(AmsAddress sender, uint invokeId, uint handle, int readLength,
                ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            // Starts as DeviceServiceNotSupported. That is what the client receives when the
            // handle resolves to an existing symbol but names no RPC method.
            var rr = ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceServiceNotSupported);

            if (this.handleTable.TryGetReferencedItem(handle, out string path))
            {
                // parse a possible RPC method name
                RpcInvokeParser.GetInstancePath(path, out var instancePath, out var rpcMethodName);

                bool hasRpcCall = !String.IsNullOrEmpty(rpcMethodName);

                bool hasItem = this.Symbols.TryGetInstance(instancePath, out ISymbol symbol);

                if (hasItem)
                {
                    if (hasRpcCall)
                    {
                        // call the RPC method
                        rr = this.OnRpcInvoke(sender, invokeId, symbol, rpcMethodName, writeData);
                    }
                }
                else
                {
                    // A handle whose instance path is no longer in the collection gives
                    // DeviceSymbolNotFound.
                    rr = ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceSymbolNotFound, invokeId);
                }


            }
            else
            {
                rr = ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceSymbolNotFound, invokeId);
            }

            return Task.FromResult(rr);
        }

        private ResultReadWriteBytes OnRpcInvoke(AmsAddress address, uint invokeId, ISymbol symbol, string methodName, ReadOnlyMemory<byte> writeData)
        {
            ResultReadWriteBytes rr;
            // Only interface instances can be invoked. Any other symbol, or an unknown method
            // name, gives DeviceSymbolNotFound.
            if (symbol is IInterfaceInstance interfaceInstance)
            {
                IRpcMethod rpcMethod = null;
                try
                {
                    if (interfaceInstance.RpcMethods.TryGetMethod(methodName, out rpcMethod))
                    {
                        // One slot per declared parameter. Input values are unmarshalled into
                        // their slots, and output slots are filled by the derived implementation.
                        var allValues = new object?[rpcMethod.Parameters.Count];
                        var readLength = this._rpcMarshaler.UnmarshalInParameters(rpcMethod, writeData.Span,
                            allValues);

                        // Build writeback buffer
                        var writeBackLength = this._rpcMarshaler.GetOutMarshallingSize(rpcMethod,
                            null, null, allValues);
                        // The writeback buffer is sized before the call from the method
                        // description and the current values, then filled after the call with the
                        // return value and outputs.
                        var writeBack = new byte[writeBackLength];

                        var returnSize = rpcMethod.ReturnTypeSize;
                        // The result carries the derived method's error code together with the
                        // writeback buffer, even when the code is a failure.
                        var errCode = this.OnRpcInvoke(interfaceInstance, rpcMethod, allValues, writeBack);
                        rr = new ResultReadWriteBytes(errCode, writeBack, invokeId);
                    }
                    else
                    {
                        rr = ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceSymbolNotFound);
                    }
                }
                catch (AdsErrorException adsEx)
                {
                    // An AdsErrorException from unmarshalling or from the call keeps its own code;
                    // any other exception becomes InternalError.
                    rr = ResultReadWriteBytes.CreateError(adsEx.ErrorCode);
                }
                catch (Exception)
                {
                    rr = ResultReadWriteBytes.CreateError(AdsErrorCode.InternalError);
                }
            }
            else
            {
                rr = ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceSymbolNotFound);
            }
            
            return rr;
        }

        private Task<ResultReadWriteBytes> OnReadWriteValueByNameAsync(AmsAddress sender, uint invokeId, int readLength,
            ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            ResultReadWriteBytes rr;
            // mc is the number of bytes taken up by the zero-terminated path; RPC parameters begin
            // right after it in the same request data.
            var mc = this.symbolNameMarshaler.Unmarshal(writeData.Span, out var path);

            // parse a possible RPC method name
            RpcInvokeParser.GetInstancePath(path, out var instancePath, out var rpcMethodName);

            bool hasRpcCall = !String.IsNullOrEmpty(rpcMethodName);

            // The instance is looked up without the RPC suffix. Reading a plain value and invoking
            // a method both need it to exist.
            bool hasItem = this.Symbols.TryGetInstance(instancePath, out var symbol);

            if (hasItem)
            {
                if (hasRpcCall)
                {
                    // For by-name invocation, the instance must be a struct instance that has the
                    // named method; otherwise the result is DeviceSymbolNotFound.
                    if (symbol is IStructInstance structInstance)
                    {
                        IRpcMethod rpcMethod = null;
                        if (structInstance.RpcMethods.TryGetMethod(rpcMethodName, out rpcMethod))
                        {
                            var allValues = new object?[rpcMethod.Parameters.Count];
                            // Example: the path "A.B#M" encoded as 7 bytes with its terminator
                            // gives mc 7, so the input parameters are read from data offset 7
                            // onward.
                            mc += this._rpcMarshaler.UnmarshalInParameters(rpcMethod, writeData.Slice(mc).Span,
                                allValues);

                            // Build writeback buffer
                            var writeBackLength = this._rpcMarshaler.GetOutMarshallingSize(rpcMethod,
                                null, null, allValues);
                            var writeBack = new byte[writeBackLength];

                            var returnSize = rpcMethod.ReturnTypeSize;

                            // Goes through the same marshalling helper as the handle path, so both
                            // return the return value first and then the outputs.
                            var errCode = this.OnRpcInvoke(structInstance, rpcMethod, allValues, writeBack);
                            rr = new ResultReadWriteBytes(errCode, writeBack, invokeId);
                        }
                        else
                        {
                            rr = ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceSymbolNotFound, invokeId);
                        }
                    }
                    else
                    {
                        rr = ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceSymbolNotFound, invokeId);
                    }
                }
                else if (readLength >= symbol.GetValueMarshalSize())
                {
                    // default marshalling for symboic nodes
                    var span = new byte[symbol.GetValueMarshalSize()];

                    // Without a method name, this is a plain value read. It needs a read length of
                    // at least the value size, and a failing read hook code is returned as the
                    // error.
                    var rc = this.OnReadRawValue(symbol, span);
                    if (rc.Succeeded())
                    {
                        rr = ResultReadWriteBytes.CreateSuccess(span, invokeId);
                    }
                    else
                    {
                        rr = ResultReadWriteBytes.CreateError(rc, invokeId);
                    }
                }
                else
                {
                    // A read length below the value size gives DeviceInvalidSize, and the hook is
                    // not called.
                    rr = ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceInvalidSize, invokeId);
                }


            }
            else
            {
                rr = ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceSymbolNotFound, invokeId);
            }

            return Task.FromResult(rr);
        }

        /// <summary>
        /// Resolves the return type, calls the overridable OnRpcInvoke, then marshals the return
        /// value at offset 0 and the output parameters right after it into the writeback span.
        /// </summary>
        private AdsErrorCode OnRpcInvoke(IInterfaceInstance symbol, IRpcMethod method, object?[] allValues, Span<byte> span)
        {
            AdsErrorCode errorCode;

            var specifierList = new List<Memory<byte>>();
            var outParameters = method.OutParameters.Count;
            object returnValue = null;
            IDataType returnType = null;
            // A declared return type that cannot be resolved gives DeviceSymbolNotFound before the
            // method is called at all.
            if (!String.IsNullOrEmpty(method.ReturnType))
            {
                if (!this.DataTypes.TryGetType(method.ReturnType, out returnType))
                {
                    return AdsErrorCode.DeviceSymbolNotFound;
                }
            }


            // call the method
            errorCode = this.OnRpcInvoke(symbol, method, allValues, out returnValue);

            var index = 0;
            // With no return type, index stays 0, so output parameters start at the beginning of
            // the buffer. Example: a 4-byte return value puts the outputs at offset 4.
            if (returnType is not null)
            {
                // marshal result to writeback buffer
                index = this._rpcMarshaler.MarshalReturnValue(method,
                    null, returnValue, span);
            }

            // marshal all other values
            index += this._rpcMarshaler.MarshalOutParameters(method, allValues, null,
                    span.Slice(index));

            // The code from the derived call is returned even after a failure. The buffer has
            // still been marshalled from whatever values were left in place.
            return errorCode;
        }

        /// <summary>
        /// Default RPC implementation: it sets no return value and returns
        /// DeviceServiceNotSupported. Derived servers override it to execute methods and fill
        /// output slots in values.
        /// </summary>
        protected virtual AdsErrorCode OnRpcInvoke(IInterfaceInstance structInstance,
                IRpcMethod method, object?[] values, out object? returnValue)
        {
            returnValue = null;
            return AdsErrorCode.DeviceServiceNotSupported;
        }
        #endregion

        #region Notifications
        /// <summary>
        /// Checks the change of the saved value to the given value on the notification handle
        /// </summary>
        /// <param name="symbol"></param>
        /// <returns></returns>
        protected virtual bool HasValueChanged(ISymbol symbol)
        {
            // Throws when not connected, because the notification table belongs to the connected
            // state.
            if (!this.IsConnected)
            {
                throw new ServerNotConnectedException();
            }
            // The changed state is kept in the notification table, set by SetValue and reset when
            // the polling path handles a due entry.
            return this.notificationTable.HasSymbolChanged(symbol);
        }

        /// <summary>
        /// Sets the change of the saved value to the given value on the notification handle
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public AdsErrorCode SetValue(ISymbol symbol, object? value)
        {
            // Lets the derived class store the value, and uses its valueChanged flag to decide
            // whether anything is pushed.
            var valueChanged = false;
            var rc = this.OnSetValue(symbol, value, out valueChanged);
            // Both conditions are evaluated with a non-short-circuit '&'. Notifications are pushed
            // only when connected, the set succeeded and the value actually changed.
            if (this.IsConnected && rc.Succeeded() & valueChanged)
            {
                // Set change on current symbol
                var set = new List<ISymbol>();
                // The symbol is flagged as changed so that polled OnChange checks also see it.
                this.notificationTable.SetValueChanged(symbol);
                set.Add(symbol);

                // Set change on all parent nodes if exist, break if there is node without a value e.g. struct
                var parent = symbol.Parent;
                // Walks up the parents while each one has its own value, and flags those too.
                // Example: setting "S.a" where S has a value also pushes S's notifications; a
                // parent without a value stops the walk.
                while (parent is not null && ((TwinCAT.Ads.TypeSystem.Instance)parent).HasValue)
                {
                    this.notificationTable.SetValueChanged(parent);
                    set.Add(parent);
                    parent = parent.Parent;
                }

                // Collect all changed symbols and fire notification
                var notificationInfo = this.createNotificationInformation(set);
                // Sends synchronously right away. The per-address codes are not returned; rc
                // reflects only the OnSetValue result.
                if (notificationInfo.Count > 0)
                {
                    var resCodes = this.FireNotifications(notificationInfo);
                }
            }

            return rc;
        }

        public AdsErrorCode SetValue(string instancePath, object? value)
        {
            ISymbol symbol = null;
            var rc = AdsErrorCode.NoError;
            // Resolves through the internal collection. A path that is not found gives
            // DeviceSymbolNotFound, and OnSetValue is not called.
            if (this.symbols.TryGetInstance(instancePath, out symbol))
            {
                rc = this.SetValue(symbol, value);
            }
            else
            {
                rc = AdsErrorCode.DeviceSymbolNotFound;
            }

            return rc;
        }

        private Task<ResultWrite> OnWriteValueByHandleAsync(AmsAddress sender, uint invokeId, uint indexOffset, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            AdsErrorCode rc = AdsErrorCode.DeviceSymbolNotFound;
            ResultWrite rw;
            // For this group, the index offset is the handle that the handle-by-name request
            // returned.
            uint handle = indexOffset;

            if (this.handleTable.TryGetReferencedItem(handle, out string instancePath)
                && this.Symbols.TryGetInstance(instancePath, out var symbol))
            {
                // The data must equal the value size exactly. An exception in the hook becomes
                // InternalError, and an unknown handle or path gives DeviceSymbolNotFound.
                if (writeData.Length == symbol.GetValueMarshalSize())
                {
                    try
                    {
                        rc = this.OnWriteRawValue(symbol, writeData.Span);
                    }
                    catch (Exception)
                    {
                        rc = AdsErrorCode.InternalError;
                    }
                }
                else
                {
                    rc = AdsErrorCode.DeviceInvalidSize;
                }
            }

            rw = new ResultWrite(rc, invokeId);
            return Task.FromResult(rw);
        }

        protected override async Task<ResultHandle> OnAddDeviceNotificationAsync(AmsAddress sender, uint invokeId,
            uint indexGroup, uint indexOffset, int dataLength, AmsAddress receiver, NotificationSettings settings,
            CancellationToken cancel)
        {
            ResultHandle result;
            // Only notifications on a handle (0xF005, handle in indexOffset) are supported. 0xF008
            // and every other group give DeviceServiceNotSupported.
            switch (indexGroup)
            {
                case 0xF005:
                    result = this.OnAddDeviceNotificationByHandle(sender, invokeId, indexOffset, dataLength, receiver, settings);
                    break;
                case 0xF008:
                    result = ResultHandle.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId);
                    break;
                default:
                    result = ResultHandle.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId);
                    break;
            }

            // fire the initial value for pure change notifications
            if (result.Succeeded && settings.NotificationMode == AdsTransMode.OnChange && settings.CycleTime <= 0)
            {
                // A pure on-change notification (OnChange with CycleTime 0 or less) can never fire
                // when polled. This sends its first value now, but only if HasValueChanged reports
                // a change for the symbol.
                await this.FireNotificationAsync(receiver, result.Handle, cancel).ConfigureAwait(false);
            }

            return result;
        }

        private ResultHandle OnAddDeviceNotificationByHandle(AmsAddress sender, uint invokeId, uint handle,
            int dataLength, AmsAddress receiver, NotificationSettings settings)
        {
            AdsErrorCode rc = AdsErrorCode.DeviceNotifyHandleInvalid;
            uint notificationHandle = 0;

            // The handle must come from the handle table, and its path must still resolve to a
            // symbol; otherwise the result is DeviceNotifyHandleInvalid.
            if (this.handleTable.TryGetReferencedItem(handle, out string instancePath))
            {
                ISymbol symbol = null;
                if (this.Symbols.TryGetInstance(instancePath, out symbol))
                {
                    // Symbols without their own value are rejected, because every sample is a raw
                    // read of the symbol's value.
                    if (((TwinCAT.Ads.TypeSystem.Instance)symbol).HasValue)
                    {
                        // The requested length must cover the full value size. A smaller length
                        // gives DeviceInvalidSize.
                        if (dataLength >= symbol.GetValueMarshalSize())
                        {
                            // The table issues a new notification handle that is separate from the
                            // variable handle. The result carries 0 when registration fails.
                            notificationHandle = this.notificationTable.Add(symbol, handle, settings, receiver);
                            rc = AdsErrorCode.NoError;
                        }
                        else
                        {
                            rc = AdsErrorCode.DeviceInvalidSize;
                        }
                    }
                    else
                    {
                        rc = AdsErrorCode.DeviceNotifyHandleInvalid;
                    }
                }
            }
            else
            {
                rc = AdsErrorCode.DeviceNotifyHandleInvalid;
            }

            return new ResultHandle(rc, notificationHandle, invokeId);
        }

        protected override Task<ResultAds> OnDeleteDeviceNotificationAsync(AmsAddress sender, uint invokeId,
            uint notificationHandle, CancellationToken cancel)
        {
            AdsErrorCode rc = AdsErrorCode.NoError;
            // Removing an unknown or already removed notification handle gives
            // DeviceNotifyHandleInvalid.
            if (!this.notificationTable.Remove(notificationHandle))
            {
                rc = AdsErrorCode.DeviceNotifyHandleInvalid;
            }

            return Task.FromResult(new ResultAds(rc, invokeId));
        }
        #endregion notifications

        #region API
        /// <summary>
        /// Namespaces of data types
        /// </summary>
        public TwinCAT.TypeSystem.INamespaceCollection<IDataType> Namespaces
            => this.namespaces.AsReadOnly();

        /// <summary>
        /// Name of the namespace added in OnBeforeConnected; RootNamespace uses it as the key.
        /// </summary>
        public string RootNamespaceName
            => this.rootNamespaceName;

        public TwinCAT.TypeSystem.Generic.INamespace<IDataType> RootNamespace
            => this.namespaces[rootNamespaceName];

        /// <summary>
        /// A read-only view over the types of all namespaces. The by-name type lookups, uploads and
        /// IDataTypeResolver all search this view.
        /// </summary>
        public IDataTypeCollection<IDataType> DataTypes
            => this.namespaces.AllTypesInternal.AsReadOnly();

        /// <summary>
        /// A read-only view of the symbol collection; symbols are added through RegisterSymbol.
        /// </summary>
        public ISymbolCollection<ISymbol> Symbols
            => this.symbols.AsReadOnly();

        public Encoding DefaultValueEncoding
        {
            get => this._defaultValueEncoding;
            set => this._defaultValueEncoding = value;
        }

        /// <summary>
        /// Encoding of instance paths (they are used as keys int the symbol collection)
        /// </summary>
        public Encoding InstancePathEncoding
        {
            // Must be set before connecting to affect the name marshaler, since OnBeforeConnected
            // reads it only once.
            get => this._instancePathEncoding;
            set => this._instancePathEncoding = value;
        }

        /// <summary>
        /// The resolver's pointer size is IntPtr.Size of the running process.
        /// </summary>
        int IDataTypeResolver.PlatformPointerSize
            => IntPtr.Size;
        #endregion

        #region ISymbolProvider
        /// <summary>
        /// Returns an already completed task with NoError and the read-only symbol view; no request
        /// is made to any device.
        /// </summary>
        public Task<ResultSymbols> GetSymbolsAsync(CancellationToken cancel)
        {
            return Task.FromResult(new ResultSymbols(AdsErrorCode.NoError, this.Symbols));
        }

        /// <summary>
        /// Returns an already completed task with NoError and the read-only view of all data types.
        /// </summary>
        public Task<ResultDataTypes> GetDataTypesAsync(CancellationToken cancel)
        {
            return Task.FromResult(new ResultDataTypes(AdsErrorCode.NoError, this.DataTypes));
        }

        bool IDataTypeResolver.TryResolveType(string typeName, [NotNullWhen(true)] out IDataType? type)
            => this.DataTypes.TryGetType(typeName, out type);

        /// <summary>
        /// Looks up the name among all data types. An unknown name gives a DeviceSymbolNotFound
        /// result, not an exception.
        /// </summary>
        Task<ResultValue<IDataType>> IDataTypeResolver
            .ResolveTypeAsync(string name, CancellationToken cancel)
        {
            ResultValue<IDataType> rc;
            var succeeded = this.DataTypes.TryGetType(name, out var dataType);
            if (succeeded)
            {
                rc = ResultValue<IDataType>.CreateSuccess(dataType!);
            }
            else
            {
                rc = ResultValue<IDataType>.CreateError(AdsErrorCode.DeviceSymbolNotFound);
            }

            return Task.FromResult(rc);
        }

        /// <summary>
        /// Always returns NoError, because the symbols are held locally.
        /// </summary>
        public AdsErrorCode TryGetSymbols(out ISymbolCollection<ISymbol> symbols)
        {
            symbols = this.Symbols;
            return AdsErrorCode.NoError;
        }

        public AdsErrorCode TryGetDataTypes(out IDataTypeCollection<IDataType> dataTypes)
        {
            dataTypes = this.DataTypes;
            return AdsErrorCode.NoError;
        }

        public void ResetCachedSymbolicData()
        {
        }
        #endregion ISymbolProvider
    }
}
