/*
 * Serves as the shared base for storage back ends. It finds and builds concrete store types from
 * plugin assemblies by reflection. It tracks connection state and retries connecting in the
 * background. It caches per-record and per-recording metadata in static dictionaries that every
 * instance shares, and it reports changes to a StorageUpdates sink. Derived stores supply the
 * underscore hooks for connecting, browsing, deleting and creating items, while the public
 * wrappers here add log prefixes, alias uniqueness, metadata persistence callbacks and change
 * notifications. Disconnect cancels the one reconnect token an instance owns, which stops running
 * retries and turns every later Connect into a cancelled attempt.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    using static TwinCAT.Analytics.StorageProvider.Storage.AssemblyResolver;

    /// <summary>
    /// Implements both the data store contract and the cleanup contract; CheckCleanupSupport and
    /// the cleanup properties near the end serve the latter.
    /// </summary>
    public abstract class DataStore : IDataStore, ICleanupStore
    {
        /// <summary>
        /// Taken once from ReconnectSource in the constructor; Connect, the retry loop and the
        /// connection error handler all observe this same token.
        /// </summary>
        private CancellationToken reconnect_CancellationToken;
        public abstract eStoreType StoreType { get; }
        public abstract string Storagename { get; }
        public abstract Guid StorageGuid { get; }

        /// <summary>
        /// Called by the public CreateNewInstance(logIdentifier, args), which wraps whatever is
        /// returned with connection-closed handling and a first connection check.
        /// </summary>
        protected abstract IDataStore _CreateNewInstance(params object[] args);
        /// <summary>
        /// Called on a prototype by CreateStorage(type, Guid); a null result makes that method log
        /// and return null.
        /// </summary>
        protected abstract DataStore CreateNewInstance(Guid storageGuid);
        /// <summary>
        /// Called on a prototype by CreateStorage(type, settingsXml) to build the configured
        /// instance.
        /// </summary>
        public abstract DataStore CreateNewInstance(SlaveSettings_WithType settings, StorageUpdates storageUpdates);
        /// <summary>
        /// Wrapped by InitializeExistingStorageItem, which passes a null result straight through
        /// and otherwise attaches metadata persistence.
        /// </summary>
        protected abstract DataStorageItem _InitializeExistingStorageItem(RecordInfo info);
        /// <summary>
        /// Wrapped by InitializeNewStorageItem, which computes a unique alias and waits for the
        /// rescan before calling this.
        /// </summary>
        protected abstract DataStorageItem _InitializeNewStorageItem(string topic, string alias, string recordName, TcIoTDevice_Desc deviceDesc, TcIoTStream_Desc desc, TcIoTSymbolStream symInfo);

        /// <summary>
        /// An identifier attached to every log statement this DataStore produces.
        /// When set, log messages are prefixed with "[identifier] " to distinguish
        /// DataStores sharing the same storage type (e.g. multiple ADS storages).
        /// Falls back to Storagename if not set.
        /// </summary>
        public string LogIdentifier { get; set; } = "";

        /// <summary>
        /// Example: LogIdentifier "" with Storagename "ADS1" gives "ADS1"; if both are empty, the
        /// identifier is empty and LogPrefix below becomes "".
        /// </summary>
        private string EffectiveLogIdentifier => string.IsNullOrEmpty(LogIdentifier) ? Storagename : LogIdentifier;
        private string LogPrefix
        {
            get
            {
                var id = EffectiveLogIdentifier;
                // Example: an identifier of "ADS1" gives the prefix "[ADS1] ", including the
                // trailing space.
                return string.IsNullOrEmpty(id) ? "" : $"[{id}] ";
            }
        }

        /// <summary>
        /// Each log helper passes LogPrefix so that messages from several stores of the same type
        /// can be told apart in one log.
        /// </summary>
        protected void LogOK(string msg) => ASP_Logging.LogStorageOK(msg, LogPrefix);
        protected void LogError(string msg, string stack = "") => ASP_Logging.LogStorageError(msg, stack, LogPrefix);
        protected void LogWarning(string msg) => ASP_Logging.LogStorageWarning(msg, LogPrefix);
        protected void LogInfo(string msg) => ASP_Logging.LogStorageInfo(msg, LogPrefix);
        protected void LogDebug(string msg, string stack = "") => ASP_Logging.LogStorageDebug(msg, stack, LogPrefix);

        /// <summary>
        /// Created once per instance and never replaced in this class, so a cancel from Disconnect
        /// is final for the instance.
        /// </summary>
        private CancellationTokenSource ReconnectSource = new CancellationTokenSource();
        /// <summary>
        /// Starts Disconnected and captures the reconnect token; MaxDataWriteLength and
        /// MinWritePeriodMs stay 0 unless the overload below is used.
        /// </summary>
        public DataStore(StorageUpdates storageUpdates, string executingPath)
        {
            Initialize(executingPath);
            LoadAllDependencies();
            StorageUpdate = storageUpdates;
            storageStatus = eStorageStatus.Disconnected;
            reconnect_CancellationToken = ReconnectSource.Token;
        }


        /// <summary>
        /// Chains to the base constructor first, then sets the write limits, which default to
        /// 204800 and 30000 ms.
        /// </summary>
        public DataStore(StorageUpdates storageUpdates, string executingPath, long dataWriteLen = 204800, long minWritePeriodMs = 30000) : this(storageUpdates, executingPath)
        {
            MaxDataWriteLength = dataWriteLen;
            MinWritePeriodMs = minWritePeriodMs;
        }

        /// <summary>
        /// Lets derived stores stop their own long-running work when Disconnect cancels the source.
        /// </summary>
        protected CancellationToken ReconnectToken
        {
            get { return reconnect_CancellationToken; }
        }

        public StorageUpdates StorageUpdate { get; }
        public event EventHandler<ConnectionClosed_EventArg> ConnectionClosed;
        public event EventHandler<EventArgs> ConnectionEstablished;
        public event EventHandler<DataStoreStatusMessageEventArgs> StoreCheckStatusMessage;

        /// <summary>
        /// Written from Connect, Disconnect, the background retry task and
        /// OnStorageConnectionError, so it can change on a thread other than the caller's.
        /// </summary>
        private eStorageStatus storageStatus;
        public eStorageStatus StorageStatus => storageStatus;

        /// <summary>
        /// Creates a DataStore instance.
        /// </summary>
        public static DataStore CreateStorage(eStoreType dataStorageType, string settingsXml, StorageUpdates storageUpdates, string logIdentifier = "")
        {
            // The store type actually built comes from the parsed settings' StorageInfos, not
            // directly from dataStorageType.
            var specificSettings = SlaveSettings.CreateTypespecificSlaveSettings_Xml(dataStorageType, settingsXml);

            // Builds a throwaway prototype of the matching type and asks it for the configured
            // instance; there is no catch here, so failures from either step reach the caller.
            var storage = _CreateStorage(specificSettings.StorageInfos.DataStorageType, storageUpdates);
            var ds = storage.CreateNewInstance(specificSettings, storageUpdates);
            // A null instance is returned as is; the identifier is applied only when one was
            // given.
            if (ds != null && !string.IsNullOrEmpty(logIdentifier))
                ds.LogIdentifier = logIdentifier;
            return ds;
        }


        /// <summary>
        /// Creates an new DataStore instance and overwrite the StorageGuid
        /// </summary>
        /// <param name="storageGuid">Guid of Storage that will be instantiated.</param>
        public static DataStore CreateStorage(eStoreType dataStorageType, Guid storageGuid, StorageUpdates storageUpdates, string logIdentifier = "", bool throwExeption = false)
        {
            try
            {
                // Any exception is logged as a warning and, unless throwExeption is set, falls
                // through to the info log and a null return, the same outcome as a null from
                // CreateNewInstance.
                var storage = _CreateStorage(dataStorageType, storageUpdates);
                storage = storage.CreateNewInstance(storageGuid);
                if (storage != null)
                {
                    if (!string.IsNullOrEmpty(logIdentifier))
                        storage.LogIdentifier = logIdentifier;
                    return storage;
                }
            }
            catch (Exception exxx)
            {
                ASP_Logging.LogStorageWarning($"Cannot create Storage {storageGuid}, because: {exxx.Message}");
                if (throwExeption)
                    throw;
            }

            ASP_Logging.LogStorageInfo($"Created default DataStore for Storage with Guid {storageGuid}, because Storage based on Settings could not be initialized!");

            return null;
        }


        private static DataStore _CreateStorage(eStoreType dataStorageType, StorageUpdates storageUpdates)
        {
            // Looks in every subfolder of the service folder's Storages directory and takes files
            // whose full path starts with that folder plus the StorageSlave.Storages prefix and
            // ends in ".dll".
            var dataStorageAssemblies = new List<System.Reflection.Assembly>();
            try
            {
                foreach(var dir in Directory.EnumerateDirectories(Path.Combine(ASPDefinitions.sServiceFolder, "Storages")))
                {
                    var fileNames = Directory
                    .GetFiles(dir)
                    .Where(x => x.StartsWith(Path.Combine(dir, $"TwinCAT.Analytics.StorageProvider.StorageSlave.Storages")) && x.EndsWith(".dll"));
                    foreach (var assemblyFile in fileNames)
                    {
                        dataStorageAssemblies.Add(System.Reflection.Assembly.LoadFrom(string.Format(System.Globalization.CultureInfo.InvariantCulture, assemblyFile)));
                    }
                } 


                // Searches assemblies in load order; the first concrete DataStore subclass with a
                // public constructor taking only StorageUpdates whose StoreType matches wins. Each
                // candidate is constructed just to read StoreType, so constructors of non-matching
                // types run too.
                foreach (var dataStorageAssembly in dataStorageAssemblies)
                {
                    var dataStorageTypes = dataStorageAssembly
                    .GetTypes()
                    .Where(type => type.IsClass && !type.IsAbstract && type.IsSubclassOf(typeof(DataStore)));

                    foreach (var type in dataStorageTypes)
                    {
                        if (type != null)
                        {
                            var ci = type.GetConstructor(new Type[] { typeof(StorageUpdates) });

                            if (ci != null)
                            {
                                var storage = (DataStore)ci.Invoke(new object[] { storageUpdates });

                                if (storage.StoreType == dataStorageType)
                                    return storage;

                            }
                        }
                    }
                }
            }
            catch (Exception exx)
            {
                // Any exception, such as a missing Storages folder or a type that fails to load,
                // ends the whole search; both that case and a search with no match end in the
                // throw below.
                ASP_Logging.LogStorageWarning($"Cannot create Storage of type {dataStorageType}, because: {exx.Message}");
            }
            // If no storage configured and no instance found.

            throw new Exception($"Error Creating Storage, no assembly could be found to create instance of type {dataStorageType}.");
        }


        /// <summary>
        /// Set only by the constructor overload with write limits; it is 0 when built through the
        /// shorter constructor.
        /// </summary>
        public long MaxDataWriteLength { get; private set; }

        public long MinWritePeriodMs { get; private set; }

        /// <summary>
        /// Derived stores must assign this before any metadata getter, setter or reset runs,
        /// because those call it directly.
        /// </summary>
        protected virtual IBaseStoreManager dbStoreManBase { get; set; }

        /// <summary>
        /// When true, an existing recording only blocks an alias if its SystemIDAlias equals the
        /// device's SystemIDAlias or the stream's SystemID text.
        /// </summary>
        protected virtual bool UseSystemIDAliasForAliasUniqueness => false;





        /// <summary>
        /// The handler below runs CheckConnection and OnStorageConnectionError of the instance this
        /// method is called on, with the new instance as sender, so that status changes and
        /// reconnects happen on this instance.
        /// </summary>
        public IDataStore CreateNewInstance(string logIdentifier = "", params object[] args)
        {
            var storageSlave = _CreateNewInstance(args);
            if (storageSlave is DataStore dsImpl && !string.IsNullOrEmpty(logIdentifier))
                dsImpl.LogIdentifier = logIdentifier;

            //Check for Disconnection -> and react according on Check-Result
            storageSlave.ConnectionClosed += async (sender, evt) =>
                                            {
                                                try
                                                {
                                                    // Only a failed check counts as a connection error;
                                                    // an exception thrown by the check is reported the
                                                    // same way, with its message prefixed.
                                                    if (!await CheckConnection())
                                                        OnStorageConnectionError(sender, evt.Message);
                                                }
                                                catch (Exception e)
                                                {
                                                    OnStorageConnectionError(sender, "Error while checking connection: " + e.Message);
                                                }
                                            };
            try
            {

                // Blocks the caller until the first check finishes; a failure, which Wait wraps in
                // an AggregateException, is only logged at debug level, and the new instance is
                // returned regardless.
                CheckConnection().Wait();
            }
            catch (Exception exx)
            {
                LogDebug($"Error creating DataStore instance of Storage \"{StorageGuid}\": {exx.Message}; Stack-Trace: {exx.StackTrace}");
            }

            return storageSlave;
        }
        /// <summary>
        /// Attaching persistence makes later runtime metadata changes on the item reach
        /// dbStoreManBase through PersistRuntimeMetadataUpdate.
        /// </summary>
        public DataStorageItem InitializeExistingStorageItem(RecordInfo info, string logIdentifier = null)
        {
            var item = _InitializeExistingStorageItem(info);
            if (item == null) return null;
            AttachRuntimeMetadataPersistence(item);
            return item;
        }

        /// <summary>
        /// The store's background rescan of what already lies in it (StartRescan); a new record
        /// waits for it, so that the rescan does not take the new record for an unknown one.
        /// </summary>
        private Task rescan = Task.CompletedTask;

        /// <summary>
        /// Each call replaces the stored task, so InitializeNewStorageItem waits only for the most
        /// recently started rescan.
        /// </summary>
        protected void StartRescan(Action rescanStore) => rescan = Task.Run(rescanStore);

        public DataStorageItem InitializeNewStorageItem(string topic, string alias, string recordName, TcIoTDevice_Desc deviceDesc, TcIoTStream_Desc desc, TcIoTSymbolStream symInfo, string logIdentifier = null)
        {
            // Suffixes are always built from the original alias. Example: if "Motor" and "Motor_1"
            // already exist with the same layout, SystemID and stream type, the loop tries
            // "Motor_1" and then settles on "Motor_2".
            string newAlias = alias;
            int idx = 1;
            var browsed = Browse();
            if (browsed != null && browsed.Any())
            {
                // A clash needs the same alias, layout, SystemID text and stream type, where
                // event-based or cyclic follows desc.IsEvtBsdStream; the Browse result is
                // enumerated again for every candidate alias.
                while (browsed.Where(s => s.Alias == newAlias && s.Layout == desc.Layout && s.SystemID == desc.SystemID.ToString() && (int)s.StreamType == (desc.IsEvtBsdStream ? (int)HistoricalRecordingInfo.RecordingStreamType.EventbasedStream : (int)HistoricalRecordingInfo.RecordingStreamType.CyclicStream) && (!UseSystemIDAliasForAliasUniqueness || string.Equals(s.SystemIDAlias ?? string.Empty, deviceDesc?.SystemIDAlias ?? string.Empty, StringComparison.Ordinal) || string.Equals(s.SystemIDAlias ?? string.Empty, desc?.SystemID.ToString() ?? string.Empty, StringComparison.Ordinal))).Any())
                {
                    newAlias = $"{alias}_{idx}";
                    idx++;
                }
            }

            // Task.WaitAny with a single task blocks until that task ends and does not rethrow its
            // exception, so a failed rescan does not stop item creation.
            Task.WaitAny(rescan);
            var item = _InitializeNewStorageItem(topic, newAlias, recordName, deviceDesc, desc, symInfo);
            if (item == null) return null;

            AttachRuntimeMetadataPersistence(item);
            // An explicit logIdentifier wins; otherwise the item logs with the store's identifier
            // or Storagename.
            item.LogIdentifier = logIdentifier ?? EffectiveLogIdentifier;
            // The status is prepared for recording and published before the item is returned, so
            // StorageUpdates knows the record before any data arrives.
            item.RecInfo_Status.InitializeForRecording_StatusUpdate();

            OnStoreChanges(item.RecInfo_Status);

            // Item-level connection errors go through the same status transition as store-level
            // ones in OnStorageConnectionError.
            item.ConnectionError += OnStorageItemConnectionError;

            LogDebug($"NewStorageItem Created ({newAlias}, {recordName})");
            return item;
        }
        /// <summary>
        /// Undoes a partly created recording: it does nothing unless isNewStorage is set and
        /// storageID is positive. Example: with storageID 7 and a record count of 1, recording 7 is
        /// deleted through the hook without a Deleted notification; with a count of 2 it is kept.
        /// Errors are only logged.
        /// </summary>
        protected void RollBackNewStorageIfNeeded(bool isNewStorage, long storageID)
        {
            if (!isNewStorage || storageID <= 0)
                return;

            try
            {
                if (GetRecordCountByStorage(storageID) > 1)
                    return;

                var recordingInfo = GetRecording(storageID);
                if (recordingInfo == null || recordingInfo.HistoricalID <= 0)
                    return;

                _DeleteHistoricalRecording(recordingInfo);
            }
            catch (Exception e)
            {
                LogWarning($"Failed to roll back partially created recording {storageID}: {e.Message}");
            }
        }

        /// <summary>
        /// Does nothing when the store has no StorageUpdates sink.
        /// </summary>
        protected void MarkStorageCreatedIfNew(bool isNewStorage, long storageID)
        {
            if (isNewStorage)
                StorageUpdate?.MarkStorageCreatedThisSession(storageID);
        }

        /// <summary>
        /// These caches are static, so they are shared by every DataStore in the process and keyed
        /// only by ID; equal IDs from different stores use the same entry.
        /// </summary>
        private static ConcurrentDictionary<long, TcIoTAlySP_PropertyObject> HistoricalProperties_Record = new ConcurrentDictionary<long, TcIoTAlySP_PropertyObject>();
        private static ConcurrentDictionary<long, TcIoTAlySP_PropertyObject> HistoricalProperties_Recording = new ConcurrentDictionary<long, TcIoTAlySP_PropertyObject>();
        private static ConcurrentDictionary<long, List<TcIoTAlySP_SymbolPropertyObject>> HistoricalProperties_Symbols = new ConcurrentDictionary<long, List<TcIoTAlySP_SymbolPropertyObject>>();

        /// <summary>
        /// Logger and stream properties are cached per record and device properties per recording,
        /// each as a string dictionary.
        /// </summary>
        private static ConcurrentDictionary<long, Dictionary<string, string>> LoggerProperties_Record = new ConcurrentDictionary<long, Dictionary<string, string>>();
        private static ConcurrentDictionary<long, Dictionary<string, string>> StreamProperties_Record = new ConcurrentDictionary<long, Dictionary<string, string>>();
        private static ConcurrentDictionary<long, Dictionary<string, string>> DeviceProperties_Recording = new ConcurrentDictionary<long, Dictionary<string, string>>();


        #region Connection

        /// <summary>
        /// Makes one synchronous attempt. On failure it sets WaitingForConnection, reports Failed
        /// and starts the background retry without awaiting it, so the method returns while retries
        /// continue.
        /// </summary>
        public void Connect(bool bLogErrors = false, string storeName = "")
        {
            var ctsToken = reconnect_CancellationToken;
            try
            {
                // After Disconnect has cancelled the source, every later call stops here and ends
                // Disconnected.
                ctsToken.ThrowIfCancellationRequested();

                bool bOk = _Connect(ctsToken);

                if (bOk)
                    try
                    {
                        storageStatus = eStorageStatus.Connected;
                        ConnectionEstablished?.Invoke(this, EventArgs.Empty);
                        OnStatusMessageReceived(DataStoreCheckStatus.Successfull, "DataStore '" + this.Storagename + "' connected.");
                    }
                    catch (Exception exx)
                    {
                        // An exception from a ConnectionEstablished subscriber or the status event
                        // undoes the connection and is rethrown into the general catch below.
                        Disconnect();
                        OnStatusMessageReceived(DataStoreCheckStatus.Error, exx.Message);
                        throw;
                    }
                else
                {
                    storageStatus = eStorageStatus.WaitingForConnection;
                    // The store name is added to the message only when storeName is not blank.
                    string message = (string.IsNullOrWhiteSpace(storeName) ? "Could not establish connection to Storage!" : "Could not establish connection for Storage: " + storeName);
                    if (bLogErrors)
                        LogError(message);
                    OnStatusMessageReceived(DataStoreCheckStatus.Failed, message);
                    WaitStorageConnection(ctsToken);
                }
            }
            catch (OperationCanceledException)
            {
                storageStatus = eStorageStatus.Disconnected;
                LogDebug($"Connecting DataStore \"{StorageGuid}\" was cancelled due to shutdown/disconnect.");
            }
            catch (Exception e)
            {
                // bLogErrors decides whether WaitStorageConnection also logs the error text as an
                // error before retrying.
                storageStatus = eStorageStatus.WaitingForConnection;
                if (bLogErrors)
                    WaitStorageConnection(ctsToken, e.Message);
                else
                    WaitStorageConnection(ctsToken);

                LogDebug($"Error while Connecting DataStore \"{StorageGuid}\":{e.Message}; StackTrace: {e.StackTrace}");
                OnStatusMessageReceived(DataStoreCheckStatus.Error, e.Message);
            }
        }

        /// <summary>
        /// Cancels first so that retry loops and in-progress _Connect calls watching the token stop
        /// before _Disconnect releases the connection; otherwise a retry could reconnect after
        /// disconnecting.
        /// </summary>
        public void Disconnect()
        {
            ReconnectSource.Cancel();
            _Disconnect();
            storageStatus = eStorageStatus.Disconnected;
        }

        /// <summary>
        /// Retries _Connect every 5 seconds until it succeeds or the token is cancelled, and
        /// returns false on cancellation. Exceptions other than cancellation count as a failed
        /// attempt. Because the token is passed to Task.Run, an already cancelled token means the
        /// body never runs.
        /// </summary>
        private Task<bool> WaitStorageConnection(CancellationToken cancellationToken, string errMsg = "")
        {
            bool storeConnected = false;
            // The error text is logged once, before the retries start.
            if (errMsg != "")
                LogError($"Error connecting to storage Source: {errMsg}");
            return Task.Run(async () =>
                        {
                            try
                            {
                                do
                                {
                                    if (cancellationToken.IsCancellationRequested)
                                        break;

                                    try
                                    {
                                        storeConnected = _Connect(cancellationToken);
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        break;
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    if (!storeConnected)
                                    {
                                        // Task.Delay throws OperationCanceledException when the
                                        // token is cancelled; the outer catch turns that into a
                                        // false result.
                                        await Task.Delay(5000, cancellationToken);
                                    }
                                } while (!storeConnected && !cancellationToken.IsCancellationRequested);
                            }
                            catch (OperationCanceledException)
                            {
                            }

                            // Success sets Connected and raises ConnectionEstablished but sends no
                            // status message, unlike the first attempt in Connect.
                            if (storeConnected)
                            {
                                storageStatus = eStorageStatus.Connected;
                                ConnectionEstablished?.Invoke(this, EventArgs.Empty);
                            }
                            return storeConnected;
                        }, cancellationToken);
        }

        protected abstract bool _Connect(CancellationToken cancellationToken);
        protected abstract void _Disconnect();
        #endregion



        #region BrowseStore

        public abstract Task<bool> CheckConnection();

        public abstract IEnumerable<HistoricalRecordingInfo> Browse();
        public abstract List<RecordInfo> BrowseRecords(HistoricalRecordingInfo info);
        public abstract List<SubRecordInfo> BrowseSubRecords(RecordInfo info);
        public abstract RecordInfo GetRecordInfo(long recordID, HistoricalRecordingInfo histRecordingInfo = null);
        public abstract HistoricalRecordingInfo GetHistoricalRecordingInfo(long recordingID);
        public abstract void GetHeader(HistoricalRecordingInfo recordingInfo, out Guid layout, out uint cycleTime, out uint dataSize);
        public abstract bool GetLocation(HistoricalRecordingInfo recordingInfo, out string address, out double longitude, out double latitude, out bool varyingRecordLocations);
        public abstract void GetSymInfo(HistoricalRecordingInfo recordingInfo, out byte[] buffer);
        public abstract long GetRecordCountByStorage(long storageID);

        /// <summary>
        /// Gives a suffix index when several recordings sanitize to the same key. An entry whose
        /// original key already equals the sanitized key sorts first, and ties sort by
        /// HistoricalID. Example: current ID 5 with original "a/b" and sanitized "a_b", and
        /// existing ID 3 with original "a_b" and ID 8 with original "a:b", both sanitized "a_b".
        /// The order is 3, 5, 8, so the index is 1.
        /// </summary>
        protected int GetPathDisambiguationIndex(long currentHistoricalID, string currentOriginalKey, string currentSanitizedKey, Func<HistoricalRecordingInfo, string> originalKeySelector, Func<HistoricalRecordingInfo, string> sanitizedKeySelector)
        {
            var browsed = Browse();
            var collidingKeys = (browsed ?? Enumerable.Empty<HistoricalRecordingInfo>())
                .Where(existing => existing != null
                                 && existing.HistoricalID != currentHistoricalID
                                 && string.Equals(sanitizedKeySelector(existing), currentSanitizedKey, StringComparison.Ordinal))
                .Select(existing => (existing.HistoricalID, Key: originalKeySelector(existing)));
            var index = collidingKeys
                .Concat(new[]
                        {
                            (HistoricalID: currentHistoricalID, Key: currentOriginalKey)
                        })
                .GroupBy(tuple => tuple.HistoricalID)
                .Select(group => group.First())
                .OrderBy(tuple => string.Equals(tuple.Key, currentSanitizedKey, StringComparison.Ordinal) ? 0 : 1)
                .ThenBy(tuple => tuple.HistoricalID)
                .ToList()
                .FindIndex(tuple => tuple.HistoricalID == currentHistoricalID);

            // The current recording is always concatenated, so FindIndex finds it; Math.Max keeps
            // the result non-negative in any case.
            return Math.Max(index, 0);
        }

        /// <summary>
        /// Index 0 leaves the segment unchanged; index 2 turns "seg" into "seg_2".
        /// </summary>
        protected static string ApplyDisambiguationSuffix(string segment, int disambiguationIndex)
            => disambiguationIndex <= 0 ? segment : $"{segment}_{disambiguationIndex}";

        /// <summary>
        /// Returns null by default, for stores that have no specific info to report.
        /// </summary>
        public virtual TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo(HistoricalRecordingInfo recordingInfo)
        {
            return null;
        }

        #endregion BrowseStore

        #region Storage Specific
        public abstract Task<int> CanWrite(CancellationToken cancellationToken);
        public abstract Task<int> CanRead(CancellationToken cancellationToken);
        public abstract Task<int> CanDelete(CancellationToken cancellationToken);

        /// <summary>
        /// The checks of a store in a folder (analytics file, CSV) on one test file there: the
        /// write check writes it, the read check reads it back, the delete check removes it.
        /// Results: 0 success, 1 error, 2 check failed, 3 canceled.
        /// </summary>
        protected Task<int> CanWriteFolder(string folder, CancellationToken cancellationToken)
            => RunFolderCheck(folder, "write", file =>
            {
                // Creates the folder first so that the write check also works when the folder does
                // not exist yet.
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(file, FolderCheckContent);
                return File.Exists(file);
            }, cancellationToken);

        /// <summary>
        /// Passes only if the file holds exactly the bytes written by the write check, so the write
        /// check has to run first.
        /// </summary>
        protected Task<int> CanReadFolder(string folder, CancellationToken cancellationToken)
            => RunFolderCheck(folder, "read", file => File.Exists(file) && File.ReadAllBytes(file).SequenceEqual(FolderCheckContent), cancellationToken);

        protected Task<int> CanDeleteFolder(string folder, CancellationToken cancellationToken)
            => RunFolderCheck(folder, "delete", file =>
            {
                // File.Delete does not throw for a missing file in an existing folder, so this
                // check can pass even when no file was written.
                File.Delete(file);
                return !File.Exists(file);
            }, cancellationToken);

        /// <summary>
        /// Fixed eight-byte content that the write check writes and the read check compares.
        /// </summary>
        private static readonly byte[] FolderCheckContent = BitConverter.GetBytes(32L);

        private Task<int> RunFolderCheck(string folder, string action, Func<string, bool> check, CancellationToken cancellationToken)
        {
            // The file name is fixed, so the write, read and delete checks on one folder all act
            // on the same file.
            string file = Path.Combine(folder, "StorageCheck.tmp");
            return Task.Run(() =>
            {
                try
                {
                    // A token that is already cancelled gives 3 without touching the file; the
                    // token is not passed to Task.Run, so this body always runs.
                    cancellationToken.ThrowIfCancellationRequested();
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Trying to {action} {file}");
                    return check(file) ? 0 : 2;
                }
                catch (OperationCanceledException)
                {
                    OnStatusMessageReceived(DataStoreCheckStatus.Timedout, "Operation canceled!");
                    return 3;
                }
                catch (Exception ex)
                {
                    OnStatusMessageReceived(DataStoreCheckStatus.Error, ex.Message);
                    return 1;
                }
            });
        }
        #endregion

        #region Force Reload of StoreChanges

        /// <summary>
        /// Loads from dbStoreManBase when the entry is missing, null or reload is set; otherwise it
        /// returns the cached object until a reset removes it or reload is requested.
        /// </summary>
        public virtual TcIoTAlySP_PropertyObject GetHistoricalStreamMetadata(long historicalID, bool reload = false)
        {
            if ((!HistoricalProperties_Recording.ContainsKey(historicalID) || HistoricalProperties_Recording[historicalID] == null) || reload)
                HistoricalProperties_Recording[historicalID] = dbStoreManBase.GetHistoricalPropertiesOfRecording(historicalID);

            return HistoricalProperties_Recording[historicalID];
        }

        public virtual List<TcIoTAlySP_SymbolPropertyObject> GetHistoricalSymbolPropertiesOfRecording(long historicalID, bool reload = false)
        {
            if ((!HistoricalProperties_Symbols.ContainsKey(historicalID) || HistoricalProperties_Symbols[historicalID] == null) || reload)
                HistoricalProperties_Symbols[historicalID] = dbStoreManBase.GetHistoricalSymbolPropertiesOfRecording(historicalID);

            return HistoricalProperties_Symbols[historicalID];
        }



        public virtual TcIoTAlySP_PropertyObject GetHistoricalPropertiesOfRecord(long recordID, bool reload = false)
        {

            if ((!HistoricalProperties_Record.ContainsKey(recordID) || HistoricalProperties_Record[recordID] == null) || reload)
                HistoricalProperties_Record[recordID] = dbStoreManBase.GetHistoricalPropertiesOfRecord(recordID);

            return HistoricalProperties_Record[recordID];

        }

        /// <summary>
        /// Merges into the cached dictionary: keys already there are overwritten and other keys are
        /// kept. Example: cached {A:1, B:2} plus {B:3, C:4} gives {A:1, B:3, C:4}. A first entry is
        /// stored as a copy so that later changes by the caller do not reach the cache.
        /// </summary>
        public virtual void SetLoggerPropertiesOfRecord(long recordID, Dictionary<string, string> loggerProperties)
        {
            if (loggerProperties == null) loggerProperties = new Dictionary<string, string>();

            LoggerProperties_Record.AddOrUpdate(recordID, new Dictionary<string, string>(loggerProperties), (id, existing) =>
            {
                if (existing == null) existing = new Dictionary<string, string>();
                foreach (var kvp in loggerProperties)
                    existing[kvp.Key] = kvp.Value;
                return existing;
            });
            dbStoreManBase.SetLoggerPropertiesOfRecord(recordID, loggerProperties);
        }

        public virtual Dictionary<string, string> GetLoggerPropertiesOfRecord(long recordID, bool reload = false)
        {
            if ((!LoggerProperties_Record.ContainsKey(recordID) || LoggerProperties_Record[recordID] == null) || reload)
                LoggerProperties_Record[recordID] = dbStoreManBase.GetLoggerPropertiesOfRecord(recordID);

            return LoggerProperties_Record[recordID];
        }

        /// <summary>
        /// Removing the cache entry makes the next getter call load again from dbStoreManBase.
        /// </summary>
        public virtual void ResetLoggerPropertiesOfRecord(long recordID)
        {
            LoggerProperties_Record.TryRemove(recordID, out _);
            dbStoreManBase.ResetLoggerPropertiesOfRecord(recordID);
        }


        /// <summary>
        /// Same merge behaviour as the logger properties: cached keys are updated or added, and the
        /// others are kept.
        /// </summary>
        public virtual void SetStreamPropertiesOfRecord(long recordID, Dictionary<string, string> streamProperties)
        {
            if (streamProperties == null) streamProperties = new Dictionary<string, string>();

            StreamProperties_Record.AddOrUpdate(recordID, new Dictionary<string, string>(streamProperties), (id, existing) =>
            {
                if (existing == null) existing = new Dictionary<string, string>();
                foreach (var kvp in streamProperties)
                    existing[kvp.Key] = kvp.Value;
                return existing;
            });
            dbStoreManBase.SetStreamPropertiesOfRecord(recordID, streamProperties);
        }

        public virtual Dictionary<string, string> GetStreamPropertiesOfRecord(long recordID, bool reload = false)
        {
            if ((!StreamProperties_Record.ContainsKey(recordID) || StreamProperties_Record[recordID] == null) || reload)
                StreamProperties_Record[recordID] = dbStoreManBase.GetStreamPropertiesOfRecord(recordID);

            return StreamProperties_Record[recordID];
        }

        public virtual void ResetStreamPropertiesOfRecord(long recordID)
        {
            StreamProperties_Record.TryRemove(recordID, out _);
            dbStoreManBase.ResetStreamPropertiesOfRecord(recordID);
        }
        /// <summary>
        /// Unlike logger and stream properties, device properties replace the cached dictionary as
        /// a whole instead of merging into it.
        /// </summary>
        public virtual void SetDevicePropertiesOfRecording(long storageID, Dictionary<string, string> deviceProperties)
        {
            if (deviceProperties == null) deviceProperties = new Dictionary<string, string>();

            DeviceProperties_Recording[storageID] = new Dictionary<string, string>(deviceProperties);
            dbStoreManBase.SetDevicePropertiesOfRecording(storageID, deviceProperties);
        }

        public virtual Dictionary<string, string> GetDevicePropertiesOfRecording(long storageID, bool reload = false)
        {
            if ((!DeviceProperties_Recording.ContainsKey(storageID) || DeviceProperties_Recording[storageID] == null) || reload)
                DeviceProperties_Recording[storageID] = dbStoreManBase.GetDevicePropertiesOfRecording(storageID);

            return DeviceProperties_Recording[storageID];
        }

        public virtual void ResetDevicePropertiesOfRecording(long storageID)
        {
            DeviceProperties_Recording.TryRemove(storageID, out _);
            dbStoreManBase.ResetDevicePropertiesOfRecording(storageID);
        }


        /// <summary>
        /// Overwrite this function when store has specific index-functionality
        /// </summary>
        protected virtual void _SetHistoricalPropertiesOfRecording(long historicalID, TcIoTAlySP_PropertyObject recordingProperties, List<TcIoTAlySP_SymbolPropertyObject> symbolProperties)
        {
            // Stores the value under the ID either way; a stored null makes the next getter call
            // load from dbStoreManBase again.
            if (HistoricalProperties_Recording.ContainsKey(historicalID))
                HistoricalProperties_Recording[historicalID] = recordingProperties;
            else
                HistoricalProperties_Recording.TryAdd(historicalID, recordingProperties);

            if (HistoricalProperties_Symbols.ContainsKey(historicalID))
                HistoricalProperties_Symbols[historicalID] = symbolProperties;
            else
                HistoricalProperties_Symbols.TryAdd(historicalID, symbolProperties);


            dbStoreManBase.SetHistoricalPropertiesOfRecording(historicalID, recordingProperties, symbolProperties);
        }
        /// <summary>
        /// Clears both the recording and the symbol cache so that the next getter calls reload from
        /// dbStoreManBase.
        /// </summary>
        protected virtual void _ResetHistoricalPropertiesOfRecording(long historicalID)
        {
            HistoricalProperties_Recording.TryRemove(historicalID, out _);
            HistoricalProperties_Symbols.TryRemove(historicalID, out _);
            dbStoreManBase.ResetHistoricalPropertiesOfRecording(historicalID);
        }

        /// <summary>
        /// Overwrite this function when store has specific index-functionality
        /// </summary>
        protected virtual void _SetHistoricalPropertiesOfRecord(long recordID, TcIoTAlySP_PropertyObject recordProperties)
        {
            if (HistoricalProperties_Record.ContainsKey(recordID))
                HistoricalProperties_Record[recordID] = recordProperties;
            else
                HistoricalProperties_Record.TryAdd(recordID, recordProperties);

            dbStoreManBase.SetHistoricalPropertiesOfRecord(recordID, recordProperties);
        }

        protected virtual void _ResetHistoricalPropertiesOfRecord(long recordID)
        {
            HistoricalProperties_Record.TryRemove(recordID, out _);
            dbStoreManBase.ResetHistoricalPropertiesOfRecord(recordID);
        }
        #endregion Force Reload of StoreChanges



        #region Changing
        protected abstract void _DeleteHistoricalRecording(HistoricalRecordingInfo info);
        protected abstract RecordInfo _DeleteRecord(long recordId);
        public abstract HistoricalRecordingInfo GetRecording(long recordingID);

        /// <summary>
        /// The hook runs first; if it throws, the status stays unchanged and no Deleted
        /// notification is sent.
        /// </summary>
        public void DeleteHistoricalRecording(HistoricalRecordingInfo info)
        {
            _DeleteHistoricalRecording(info);

            info.Status = HistoricalRecordingInfo.HistoricalRecordingStatus.Deleted;
            OnStoreChanges(info);
        }

        public bool DeleteRecord(long recordId)
        {
            return DeleteRecord(recordId, out _);
        }
        /// <summary>
        /// Deletes only while Connected; a null from the hook is treated as a record that was not
        /// found.
        /// </summary>
        public bool DeleteRecord(long recordId, out RecordInfo recordinfo)
        {
            recordinfo = null;
            if (StorageStatus == eStorageStatus.Connected)
            {
                recordinfo = _DeleteRecord(recordId);
                if (recordinfo != null)
                {
                    OnStoreChanges(recordinfo, RecordStatus.Deleted);
                    return true;
                }
                LogWarning($"Cannot delete Record {recordId} because Record Info not found.");
                return false;
            }
            LogWarning($"Cannot delete Record {recordId} because Storage is not connected");
            return false;
        }

        /// <summary>
        /// Runs on the thread pool and publishes every recording from GetRecordingsForReset again
        /// as a change.
        /// </summary>
        public Task ResetAllStoreChanges()
        {
            return Task.Run(() =>
            {
                ReadStores();
            });
        }
        protected void ReadStores()
            => OnStoreChanges(new List<HistoricalRecordingInfo>(GetRecordingsForReset()));

        /// <summary>
        /// Derived stores can override this to narrow which recordings get published again.
        /// </summary>
        protected virtual IEnumerable<HistoricalRecordingInfo> GetRecordingsForReset()
            => Browse();

        public void ResetStoreChanges(long historicalID)
        {
            var histRec = GetRecording(historicalID);
            // Publishes only when the returned recording has a positive HistoricalID.
            if (histRec.HistoricalID > 0)
                OnStoreChanges(histRec);
        }


        #region Error-Handling
        public string LatestStorageStatusMessage { get; protected set; }


        #endregion


        #endregion Changing



        #region SetStoreInfo

        /// <summary>
        /// RESET only clears, ADDORUPDATE only sets, and OVERRIDE clears and then sets; every
        /// command value, including others, marks the recording MetaDataUpdate and publishes it.
        /// </summary>
        public void SetHistoricalPropertiesOfRecording(HistoricalRecordingInfo histRecordingInfo, TcIoTAlySP_PropertyObject recordingProperties, List<TcIoTAlySP_SymbolPropertyObject> symbolProperties, TcIoTAlySP_SetHistoricalPropertiesCmd cmdType)
        {
            if (cmdType == TcIoTAlySP_SetHistoricalPropertiesCmd.RESET || cmdType == TcIoTAlySP_SetHistoricalPropertiesCmd.OVERRIDE)
                _ResetHistoricalPropertiesOfRecording(histRecordingInfo.HistoricalID);

            if (cmdType == TcIoTAlySP_SetHistoricalPropertiesCmd.ADDORUPDATE || cmdType == TcIoTAlySP_SetHistoricalPropertiesCmd.OVERRIDE)
                _SetHistoricalPropertiesOfRecording(histRecordingInfo.HistoricalID, recordingProperties, symbolProperties);

            histRecordingInfo.Status = HistoricalRecordingInfo.HistoricalRecordingStatus.MetaDataUpdate;
            OnStoreChanges(histRecordingInfo);
        }

        /// <summary>
        /// Uses the same command handling as the recording overload, but for one record, and
        /// publishes the record with MetaDataUpdate.
        /// </summary>
        public void SetHistoricalPropertiesOfRecord(RecordInfo recordInfo, TcIoTAlySP_PropertyObject recordingProperties, TcIoTAlySP_SetHistoricalPropertiesCmd cmdType)
        {
            if (cmdType == TcIoTAlySP_SetHistoricalPropertiesCmd.RESET || cmdType == TcIoTAlySP_SetHistoricalPropertiesCmd.OVERRIDE)
                _ResetHistoricalPropertiesOfRecord(recordInfo.RecordID);

            if (cmdType == TcIoTAlySP_SetHistoricalPropertiesCmd.ADDORUPDATE || cmdType == TcIoTAlySP_SetHistoricalPropertiesCmd.OVERRIDE)
                _SetHistoricalPropertiesOfRecord(recordInfo.RecordID, recordingProperties);

            OnStoreChanges(recordInfo, RecordStatus.MetaDataUpdate);
        }
        #endregion

        /// <summary>
        /// Type is the enum name of StoreType; Info comes from CreateInfo, which is empty unless a
        /// derived store overrides it.
        /// </summary>
        public StorageStatisticInfo GetInfo()
        {
            StorageStatisticInfo info = new StorageStatisticInfo();

            info.Type = StoreType.ToString();
            info.Info = CreateInfo();

            return info;
        }

        /// <summary>
        /// Maps each mode to its support flag, and unknown modes return false. With the default
        /// SupportedModes, DataBased returns false unless a store overrides it.
        /// </summary>
        public bool CheckCleanupSupport(CleanupMode mode)
        {
            switch (mode)
            {
                case CleanupMode.SampleCntBased:
                    return SupportedModes.HasFlag(CleanupModeSupport.SampleCnt);
                case CleanupMode.TimeBased:
                    return SupportedModes.HasFlag(CleanupModeSupport.TimeBased);
                case CleanupMode.DataBased:
                    return SupportedModes.HasFlag(CleanupModeSupport.DataBased);
                default:
                    return false;
            }
        }

        public virtual CleanupModeSupport SupportedModes => CleanupModeSupport.TimeBased | CleanupModeSupport.SampleCnt;

        public virtual CleanupDeleteGranularity DeleteGranularity => CleanupDeleteGranularity.Exact;

        /// <summary>
        /// Defaults to 0 for stores that do not report a blob duration.
        /// </summary>
        public virtual int MaxBlobDurationSeconds => 0;

        protected virtual Dictionary<string, string> CreateInfo()
        {
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Points the item's runtime metadata callback at PersistRuntimeMetadataUpdate; a null item
        /// is ignored.
        /// </summary>
        protected void AttachRuntimeMetadataPersistence(DataStorageItem storageItem)
        {
            if (storageItem == null)
                return;

            storageItem.RuntimeMetadataPersistence = PersistRuntimeMetadataUpdate;
        }

        /// <summary>
        /// Returns false when there is no recording info; otherwise it writes the HistoricalID,
        /// RecordID, SystemIDAlias and location to dbStoreManBase and returns true.
        /// </summary>
        protected virtual bool PersistRuntimeMetadataUpdate(RecordInfo_Status recordInfo)
        {
            if (recordInfo?.HistoricalRecordingInfo == null)
                return false;

            dbStoreManBase.UpdateRuntimeMetadata(
                recordInfo.HistoricalRecordingInfo.HistoricalID,
                recordInfo.RecordID,
                recordInfo.HistoricalRecordingInfo.SystemIDAlias,
                recordInfo.LocationInfo);
            return true;
        }

        /// <summary>
        /// Each OnStoreChanges overload forwards to the StorageUpdates sink and does nothing when
        /// there is none.
        /// </summary>
        protected void OnStoreChanges(RecordInfo_Status info)
        {
            StorageUpdate?.AddStorageUpdate(info);
        }
        protected void OnStoreChanges(RecordInfo info, RecordStatus status)
        {
            StorageUpdate?.AddStorageUpdate(info, status);

        }
        protected void OnStoreChanges(HistoricalRecordingInfo info)
        {
            StorageUpdate?.AddStorageUpdate(info);
        }
        protected void OnStoreChanges(List<HistoricalRecordingInfo> infos)
        {
            StorageUpdate?.AddStorageUpdates(infos);
        }
        #region DataStoreStatus
        private void OnStorageItemConnectionError(object sender, DataStorageItem.ConnectionError_EventArg e)
            => OnStorageConnectionError(sender, e.Message);

        /// <summary>
        /// Only a Connected store changes state, so repeated errors while WaitingForReconnection do
        /// not start more retry loops. The status is set before the loop starts and before
        /// ConnectionClosed is raised.
        /// </summary>
        protected void OnStorageConnectionError(object sender, string message)
        {
            // When shutdown/disconnect is in progress, cancellation paths are expected:
            // suppress reconnect/status spam by exiting before status transitions.
            if (reconnect_CancellationToken.IsCancellationRequested)
                return;

            if (storageStatus == eStorageStatus.Connected)
            {
                storageStatus = eStorageStatus.WaitingForReconnection;
                WaitStorageConnection(reconnect_CancellationToken);

                ConnectionClosed?.Invoke(this, new ConnectionClosed_EventArg(message));
            }
        }

        /// <summary>
        /// Tags each status message with this store's Guid; the message is also logged at debug
        /// level.
        /// </summary>
        protected void OnStatusMessageReceived(DataStoreCheckStatus status, string message) =>
            OnStatusMessageReceived(StorageGuid, status, message);

        private void OnStatusMessageReceived(Guid targetId, DataStoreCheckStatus status, string message)
        {
            LogDebug(message);
            StoreCheckStatusMessage?.Invoke(this, new DataStoreStatusMessageEventArgs(targetId, status, message));
        }
        #endregion
    }
}
