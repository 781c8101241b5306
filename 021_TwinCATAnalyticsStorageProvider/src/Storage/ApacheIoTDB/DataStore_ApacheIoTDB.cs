/*
 * Records data streams into an Apache IoTDB server and keeps the metadata for storages, records,
 * locations and sub-records in a separate store manager. _Connect first creates and connects that
 * manager, then creates an IoTDB helper client, verifies it and starts its connection check;
 * storage items can be initialized only after that. Each item raises timestamp events that
 * UpdateTimestamps writes back into the metadata and forwards as store changes. Browse, get and
 * delete calls read the metadata, and deleting a record also removes its time series from IoTDB.
 * CanWrite, CanRead and CanDelete form a write-read-delete self test that shares one test
 * timestamp and series, so they run in that order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.Arm;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Xsl;
using Newtonsoft.Json;
using System.Linq.Expressions;



namespace TwinCAT.Analytics.StorageProvider.Storage.ApacheIoTDB
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.Intrinsics.Arm;
    using System.Threading;
    using System.Threading.Tasks;
    using TwinCAT;
    using TwinCAT.Analytics.StorageProvider.ASP_Enum;
    using TwinCAT.Analytics.StorageProvider.Info;
    using TwinCAT.Analytics.StorageProvider.Storage;
    using TwinCAT.Analytics.StorageProvider.StorageSlave.Storages.ApacheIoTDB;
    using TwinCAT.Analytics.StorageProvider.Storage.Settings;
    using TwinCAT.Analytics.StorageProvider.StorageSlave;
    using TwinCAT.Analytics.StorageProvider.Storage.SQLiteHandling;
    using TwinCAT.Analytics.StorageProvider.Settings;
    using TwinCAT.IoT.Communication.PayLoad;
    using TwinCAT.IoT.Communication.Stream;
    using Apache.IoTDB;
    using System.Runtime.Intrinsics.X86;
    using System.Data.Common;

    /// <summary>
    /// The store manager behind this class must be an ApacheIoTDBStoreManager. Several browse and
    /// get members use it without a null check, so call them only after _Connect has created it.
    /// </summary>
    public class DataStore_ApacheIoTDB : DataStore
    {
        #region Member

        /// <summary>
        /// Background task to check connection
        /// </summary>
        private Task ConnectionCheckTask;
        /// <summary>
        /// Created only by the full constructor. Its token is linked with the caller's token in
        /// _Connect and is passed to the client when CanRead reconnects.
        /// </summary>
        private CancellationTokenSource cancelTokenSource;
        /// <summary>
        /// Cached token of cancelTokenSource. It stays default(CancellationToken) when the
        /// single-argument constructor is used, because only the full constructor assigns it.
        /// </summary>
        private CancellationToken cancelToken;
        /// <summary>
        /// Set only on instances made by CreateNewInstance(Guid). On disconnect such an instance
        /// also calls the static IoTDBHelperClient.ForceRelease_AllSessionPools.
        /// </summary>
        private bool mainStorage = false;

        #endregion



        #region Constructor

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="storageUpdate"></param>
        public DataStore_ApacheIoTDB(StorageUpdates storageUpdate)
            : base(storageUpdate, GetExecutingPath())
        {
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="storageUpdate"></param>
        public DataStore_ApacheIoTDB(ApacheIoTDBStorageSettings settings, StorageUpdates storageUpdate)
            : this(host: settings.Host, port: settings.Port,
                  poolSize: settings.PoolSize, user: settings.UserID, password: settings.GetPassword(), 
                  storagename: settings.StorageInfos.StorageName, storageGuid: settings.StorageInfos.StorageGUID,
                  storageUpdate: storageUpdate, dataWriteLen: settings.MaxWriteLen, minWritePeriodMs: settings.MinWritePeriodMs, cmdTimeout: settings.CmdTimeOut,
                  writeSessionsPerPool: settings.WriteSessionsPerPool, writePoolSize: settings.WritePoolSize,
                  readSessionsPerPool: settings.ReadSessionsPerPool, readPoolSize: settings.ReadPoolSize)
        {}




        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="storageUpdate"></param>
        private DataStore_ApacheIoTDB(ApacheIotDBDataStoreSettings settings, string storagename, Guid storageGuid, StorageUpdates storageUpdate, long dataWriteLen = 202_400, long minWritePeriodMs = 30_000, double cmdTimeout = 60)
            : this(host: settings.Host, port: settings.Port,
                  poolSize: settings.PoolSize, user: settings.User, password: settings.Password,
                  storagename: storagename, storageGuid: storageGuid,
                  storageUpdate: storageUpdate, dataWriteLen: dataWriteLen, minWritePeriodMs: minWritePeriodMs, cmdTimeout: cmdTimeout,
                  writeSessionsPerPool: settings.WriteSessionsPerPool, writePoolSize: settings.WritePoolSize,
                  readSessionsPerPool: settings.ReadSessionsPerPool, readPoolSize: settings.ReadPoolSize)

        { }

#pragma warning disable CS1573 // Parameter hat kein übereinstimmendes param-Tag im XML-Kommentar (andere Parameter jedoch schon)
        /// <summary>
        /// Constructor
        /// </summary>
        public DataStore_ApacheIoTDB(string host, int port, int poolSize,  string user, string password, string storagename, Guid storageGuid, StorageUpdates storageUpdate, long dataWriteLen = 202_400, long minWritePeriodMs = 30_000, double cmdTimeout = 60,
            int writeSessionsPerPool = 10, int writePoolSize = 6, int readSessionsPerPool = 5, int readPoolSize = 3)
            : base(storageUpdate, GetExecutingPath(), dataWriteLen, minWritePeriodMs)
        {
            // The two get-only overrides can be assigned only here, so instances built through the
            // single-argument constructor have no name or Guid.
            this.StorageGuid = storageGuid;
            this.Storagename = storagename;
            // Settings is rebuilt from the individual values. The pool defaults of 10 write
            // sessions per pool, 6 write pools, 5 read sessions per pool and 3 read pools apply
            // only when callers omit them.
            this.Settings = new ApacheIotDBDataStoreSettings(host: host, port: port, poolSize: poolSize, user: user, password: password,
                writeSessionsPerPool: writeSessionsPerPool, writePoolSize: writePoolSize, readSessionsPerPool: readSessionsPerPool, readPoolSize: readPoolSize);
            // Seconds, 60 by default. Every storage item created by this instance receives it as
            // its command timeout.
            this.CommandTimeout = cmdTimeout;
            // The source and its token are created together. _Connect links this token, so
            // cancelling the source also ends a pending connect wait.
            this.cancelTokenSource = new CancellationTokenSource();
            this.cancelToken = cancelTokenSource.Token;
        }
#pragma warning restore CS1573 // Parameter hat kein übereinstimmendes param-Tag im XML-Kommentar (andere Parameter jedoch schon)

        /// <summary>
        /// Static because it is evaluated in the constructor initializer, before the instance
        /// exists. The result is passed to the base constructor as its path.
        /// </summary>
        protected static string GetExecutingPath()
        {
            // Directory of the assembly that contains this class, not of the calling process.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
        #endregion


        #region Properties
        /// <summary>
        /// The settings for the current instane of <see cref="DataStore_ApacheIoTDB"/>
        /// </summary>
        public ApacheIotDBDataStoreSettings Settings { get; private set; }

        /// <summary>
        /// Command timeout in seconds
        /// </summary>
        public double CommandTimeout { get; internal set; }

        /// <summary>
        /// Reference the <see cref="ApacheIoTDBStoreManager"/> object handling SQLite data storage in <see cref="BaseStoreManager"/>
        /// </summary>
        protected ApacheIoTDBStoreManager dbStoreMan => this.dbStoreManBase as ApacheIoTDBStoreManager;
        protected override IBaseStoreManager dbStoreManBase
        {
            get => base.dbStoreManBase;
            set
            {
                // Only an ApacheIoTDBStoreManager or null is accepted, so the dbStoreMan cast
                // never hides a manager of the wrong type behind null. Any other type throws
                // InvalidCastException.
                if (value is ApacheIoTDBStoreManager || value == null)
                    base.dbStoreManBase = value;
                else
                    throw new InvalidCastException("BaseStoreManager must be of type AlyDBStoreManager or null.");
            }
        }

        /// <summary>
        /// The type of the store
        /// </summary>
        public override eStoreType StoreType => eStoreType.Apache_IoTDB;

        public override string Storagename { get; }

        public override Guid StorageGuid { get; }

        /// <summary>
        /// Created lazily in _Connect. It is disposed and set back to null when a connect fails and
        /// on disconnect, and CheckConnection reports a null client as not connected.
        /// </summary>
        private IoTDBHelperClient Client;

        #endregion


        #region Methods

        #region Datastore Instances and Connection

        /// <summary>
        /// Used to create a new instance from within a base instance
        /// </summary>
        /// <param name="args">Additional arguments needed to create a new instance</param>
        /// <returns>A new instance of the IDataStore</returns>
        protected override IDataStore _CreateNewInstance(params object[] args)
        {
            // Copies this instance's settings, identity, write limits and timeout through the
            // private constructor. The args parameter is not used.
            return new DataStore_ApacheIoTDB(this.Settings, this.Storagename, this.StorageGuid, StorageUpdate, this.MaxDataWriteLength, this.MinWritePeriodMs, CommandTimeout);
        }



        /// <summary>
        /// Used to create a new instance from the idle pool
        /// </summary>
        /// <param name="storageGuid">Guid of the storage for the new instance</param>
        /// <returns>The created DataStore instance</returns>
        protected override DataStore CreateNewInstance(Guid storageGuid)
        {
            // Settings come from the Guid alone. The new instance is marked as main storage, so
            // its disconnect also force-releases the session pools.
            return new DataStore_ApacheIoTDB(new ApacheIoTDBStorageSettings(storageGuid), this.StorageUpdate)
            {
                mainStorage = true
            };
        }
        /// <summary>
        /// Used to create a new DataStore from a slave instance 
        /// </summary>
        /// <param name="settings">Settings for the new Datastore</param>
        /// <param name="storageUpdates">Slave instance of <see cref="StorageUpdates"/> for the new Datastore</param>
        /// <returns>Instance of the <see cref="DataStore"/> class</returns>
        public override DataStore CreateNewInstance(SlaveSettings_WithType settings, StorageUpdates storageUpdates)
        {
            // Settings of any other type return null instead of throwing, so a caller can try
            // other store types.
            if (settings is ApacheIoTDBStorageSettings s)
                return new DataStore_ApacheIoTDB(s, storageUpdates);
            else return null;
        }



        #endregion

        #region Store Item
        /// <summary>
        /// Initialize a new Historical Recording and return the storage item
        /// </summary>
        /// <param name="topic">Topic of the stream to the archive</param>
        /// <param name="alias">Alias of the stream</param>
        /// <param name="deviceDesc">Devicedescription for the device of the stream, if available otherwise null</param>
        /// <param name="recordName">The record name</param>
        /// <param name="desc">The TwinCAT.IoT.Communication.PayLoad.TcIoTStream_Desc of the stream(including the layout and cycle time)</param>
        /// <param name="symInfo">The received symbolic information from the stream</param>
        /// <returns></returns>
        /// 
        protected override DataStorageItem _InitializeNewStorageItem(string topic, string alias,
            string recordName, TcIoTDevice_Desc deviceDesc, TcIoTStream_Desc desc, TcIoTSymbolStream symInfo)
        {
            // Declared outside the try so the catch block can roll back a storage that was created
            // before a later step failed.
            long storageID = 0;
            bool storageCreated = false;

            try
            {

                // Get/Create storage ID
                ApacheIoTDBStorageInfo storageEntry;

                // Passes the stream's system ID, raw symbol buffer, layout, data size, topic,
                // aliases, recording kind, stream type and source. IsEvtBsdStream chooses between
                // the event-based and the cyclic recording type, and storageCreated reports
                // whether a new entry was made.
                dbStoreMan.ReturnOrAddStorage(
                        desc.SystemID,
                        symInfo.GetRawBuffer(),
                        desc.Layout,
                        desc.DataSize,
                        topic,
                        deviceDesc?.SystemIDAlias,
                        alias,
                        desc.IsEvtBsdStream ? HistoricalRecordingInfo.RecordingStreamType.EventbasedStream : HistoricalRecordingInfo.RecordingStreamType.CyclicStream,
                        desc.StreamType,
                        out storageEntry,
                        out storageCreated,
                        desc.Source
                );

                // A storage ID of 0 in the catch means the lookup itself failed.
                storageID = storageEntry.StorageID;
                // Marked before the later steps run. If one of them throws,
                // RollBackNewStorageIfNeeded in the catch uses the same flag and ID.
                MarkStorageCreatedIfNew(storageCreated, storageID);


                // get/create LocationID for device
                long LocationID = 0;
                LocationInfo locationInfo;
                // A location is stored only when the device has an address or both coordinates are
                // non-zero. For example, latitude 48.1 with longitude 0 and no address counts as
                // no location: LocationInfo gets ID -1 while the record's LocationID stays 0.
                if (deviceDesc != null && deviceDesc.Location != null && (!string.IsNullOrEmpty(deviceDesc.Location.Address) || (deviceDesc.Location.DD_Latitude != 0 && deviceDesc.Location.DD_Longitude != 0)))
                {
                    // The returned ID is written into the record below, so later lookups go
                    // through the record's LocationID.
                    LocationID = dbStoreMan.ReturnOrAddLocation(deviceDesc.Location.Address, deviceDesc.Location.DD_Latitude, deviceDesc.Location.DD_Longitude);
                    locationInfo = new LocationInfo(LocationID, deviceDesc.Location.Address, deviceDesc.Location.DD_Latitude, deviceDesc.Location.DD_Longitude);
                }
                else
                {
                    locationInfo = new LocationInfo(-1);
                }


                // Get AutoID if needed
                int nextAutoID = 0;
                // The next auto ID is fetched only when the name contains the {AutoID}
                // placeholder. Otherwise 0 is handed to the wildcard replacement.
                if (recordName.Contains("{AutoID}"))
                {
                    nextAutoID = dbStoreMan.GetNextRecordAutoID(storageID: storageEntry.StorageID);
                }
                // Resolves the wildcards with the auto ID, topic and stream description before the
                // record is added, so the stored alias is the final name.
                recordName = Wildcards.CheckAndReplace(recordName, nextAutoID, topic, desc);

                ApacheIoTDBRecordInfo recordEntry;
                // The record is added under the resolved name with the cycle time cast to long.
                dbStoreMan.AddRecord(StorageID: storageEntry.StorageID, locationID: LocationID, cycleTime: (long)desc.CycleTime, recordAlias: recordName, record: out recordEntry);

                // now create a new store item with all neccesary information
                var _item = new DataStorageItem_ApacheIoTDB(Settings: this.Settings, info: recordEntry, storageEntry: storageEntry, location: locationInfo, cmdTimeout: CommandTimeout, maxDataWriteLength: MaxDataWriteLength, minWritePeriodMs: MinWritePeriodMs, StorageUpdate: StorageUpdate);
                // Routes the item's timestamp changes into UpdateTimestamps, which persists them
                // and raises OnStoreChanges.
                _item.UpdateTimestampEvent += this.UpdateTimestamps;

                return _item;
            }
            catch (Exception ex)
            {
                // Any failure is logged and answered with null instead of being rethrown, after a
                // newly created storage is rolled back.
                LogError("Error initializing access to Storage Source: " + ex.Message);
                RollBackNewStorageIfNeeded(storageCreated, storageID);
                return null;
            }

        }


        /// <summary>
        /// Initializes the storage item for appending data to an existing record
        /// </summary>
        /// <param name="info">Information about the historical recording</param>
        /// <returns><see cref="DataStorageItem_ApacheIoTDB"/></returns>
        protected override DataStorageItem _InitializeExistingStorageItem(RecordInfo info)
        {
            try
            {
                // Record and storage are read from the store manager again instead of being taken
                // from the passed info.
                ApacheIoTDBRecordInfo record = dbStoreMan.GetRecord(info.RecordID);
                ApacheIoTDBStorageInfo storage = dbStoreMan.GetStorage(info.HistoricalRecordingInfo.HistoricalID);

                LocationInfo locationInfo;
                // Three cases choose the location. An address with a zero latitude or longitude is
                // read again by its ID; otherwise any address or non-zero coordinate is used as
                // given; otherwise the location is found through the record's stored LocationID.
                // For example, address set with latitude 0 and longitude 11 takes the first case.
                if (info.LocationInfo != null && !string.IsNullOrEmpty(info.LocationInfo.Address) && (info.LocationInfo.Latitude == 0d || info.LocationInfo.Longitude == 0))
                    // Resolving missing Locationinfo from device in case an existing location already has the same address
                    locationInfo = dbStoreMan.GetLocation(info.LocationInfo.ID);
                else if(info.LocationInfo != null && (!string.IsNullOrEmpty(info.LocationInfo.Address) || info.LocationInfo.Latitude != 0 || info.LocationInfo.Longitude != 0))
                    locationInfo = info.LocationInfo;
                else                    
                    locationInfo = dbStoreMan.GetLocation(dbStoreMan.GetRecord(recID: info.RecordID).LocationID);


                var _item = new DataStorageItem_ApacheIoTDB(
                    Settings: this.Settings,
                    info: record,
                    storageEntry: storage,
                    location: locationInfo,
                    cmdTimeout: CommandTimeout,
                    maxDataWriteLength: MaxDataWriteLength,
                    minWritePeriodMs: MinWritePeriodMs,
                    StorageUpdate: StorageUpdate);
                // Same subscription as for new items, so appended data also updates the stored
                // start and end times.
                _item.UpdateTimestampEvent += this.UpdateTimestamps;

                return _item;
            }
            catch (Exception ex)
            {
                // The error is logged with alias, historical ID and stack, and the method then
                // falls through to return null.
                LogError(msg: $"TwinCAT Analytics Storage Provider Stores: IoTDB InitializeExistingStorage: {info.HistoricalRecordingInfo.Alias}_{info.HistoricalRecordingInfo.HistoricalID} {ex.Message}", stack: ex.StackTrace);
            }
            return null;
        }

        #endregion

        #region Connection and Connection Task
        /// <summary>
        /// Connects in a fixed order: store manager, helper client, client connect, connection
        /// check, detected time precision, then connection monitoring. It returns false when the
        /// check fails. Any exception is turned into one with a combined message, and the client is
        /// disposed in both cases so the next call starts fresh.
        /// </summary>
        protected override bool _Connect(CancellationToken cancellationToken)
        {
            try
            {
                // Checks for a cancellation requested before the call, ahead of any side effect.
                cancellationToken.ThrowIfCancellationRequested();

                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Creating Storemanager");
                // Reuses a manager kept from an earlier connect. _Disconnect clears it, so a
                // reconnect creates a new one keyed by the storage Guid string.
                if (dbStoreMan == null)
                {
                    dbStoreManBase = new ApacheIoTDBStoreManager(StorageGuid.ToString());
                }

                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Connecting to the Storemanager");

                // The store manager is connected before the IoTDB client, so a metadata failure
                // stops the connect before any session is opened.
                this.dbStoreMan.Connect();

                if (Client == null)
                {
                    // The client is built from the current Settings and its identification string,
                    // and it is kept across calls until a failure or disconnect clears it.
                    Client = new IoTDBHelperClient(Settings, Settings.IdentificationString);
                }

                // In migration status the whole attempt is capped at 20 seconds through the linked
                // token, and the check uses 10,000 ms instead of the default timeout.
                var _migrationMode = this.StorageStatus == eStorageStatus.Migrate;
                // Linking lets either this instance's token or the caller's token cancel the waits
                // below.
                var cts = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, cancellationToken);

                try
                {
                    if (_migrationMode)
                    {
                        cts.CancelAfter(TimeSpan.FromSeconds(20));
                    }
                    // Wait(cts.Token) throws OperationCanceledException when cancelled. The outer
                    // catch turns it into a plain Exception with the status message.
                    Client.Connect(cts.Token, IoTDBHelperClient.DefaultConnectTimeout).Wait(cts.Token);
                    // _Disconnect can set Client to null while this thread waits; that case is
                    // turned into an error here.
                    if (Client == null)
                    {
                        throw new Exception("IoTDB-Client disposed while Connecting.");
                    }
                    
                    var checkConn = Client.CheckConnection(_migrationMode ? 10_000 : IoTDBHelperClient.DefaultConnectTimeout);
                    checkConn.Wait(cts.Token);

                    if (checkConn.Result)
                    {
                        // The copy, modify and assign steps write the precision back through the
                        // private setter. Storage items created afterwards receive Settings with
                        // the server's detected precision.
                        if (Client.DetectedPrecision is IoTDBTimePrecision _detectedPrecision)
                        {
                            var _settings = Settings;
                            _settings.Precision = _detectedPrecision;
                            Settings = _settings;
                        }


                        // Subscribed only after a successful check, so connection-loss events come
                        // only from established connections. OnClientConnectionError also filters
                        // on Connected status.
                        Client.ConnectionError += OnClientConnectionError;
                        Client.StartConnectionCheck();
                        return true;
                    }
                    else
                    {
                        // A failed check leaves no client behind, so the next _Connect creates a
                        // new one.
                        if (Client != null)
                        {
                            Client.ConnectionError -= OnClientConnectionError;
                            Client.Dispose(true);
                            Client = null;
                        }
                        return false;
                    }
                }
                finally
                {
                    if (cts != null)
                    {
                        // Disposing releases the linked source's registrations on both parent
                        // tokens. The 20-second cap also ends here.
                        cts.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure path unsubscribes, disposes and clears the client before the
                // exception leaves the method.
                if (Client != null)
                {
                    Client.ConnectionError -= OnClientConnectionError;
                    Client.Dispose(true);
                    Client = null;
                }

                // The text looks like "Error while initialising Store: X; Inner Exception: Y". The
                // warning status and the thrown exception carry the same text.
                string errText = "Error while initialising Store: " + e.Message;
                if (e.InnerException != null)
                {
                    errText += "; Inner Exception: " + e.InnerException.Message;
                }
                OnStatusMessageReceived(DataStoreCheckStatus.Warning, errText);

                throw new Exception(errText);
            }
        }
        /// <summary>
        /// Tears down in order: client, session pools for main storage, then store manager. Errors
        /// from disposing the client and releasing the pools are only logged, so the store manager
        /// is still disconnected.
        /// </summary>
        protected override void _Disconnect()
        {
            if(this.ConnectionCheckTask != null && !(this.cancelTokenSource == null))
                cancelTokenSource.Cancel();

            if (this.Client != null)
            {
                try
                {
                    // Unsubscribed before disposal, so a connection error raised while the client
                    // shuts down is not reported as a lost connection.
                    Client.ConnectionError -= OnClientConnectionError;
                    Client.Dispose();
                }
                catch (Exception ex)
                {
                    LogDebug("Error disposing IoTDB client during disconnect: " + ex.Message);
                }
                Client = null;
            }
            if(mainStorage)
            {
                try
                {
                    // Waits at most 5000 ms for the release. The null-conditional covers a release
                    // call that returns no task.
                    IoTDBHelperClient.ForceRelease_AllSessionPools()?.Wait(5000);
                }
                catch (Exception ex)
                {
                    LogDebug("Error releasing IoTDB session pools during disconnect: " + ex.Message);
                }
            }
            if (dbStoreMan != null)
            {
                dbStoreMan.Disconnect();
                // Clearing it makes the next _Connect or UpdateTimestamps create a new manager.
                base.dbStoreManBase = null;
            }

        }


        
        /// <summary>
        /// Checks the connection of the IoTDB client
        /// </summary>
        /// <returns>True if the client is connected</returns>
        public override Task<bool> CheckConnection()
        {
            // Reports only the client's IsConnected flag. A null client yields false, whether it
            // was never connected, failed or was disconnected.
            return Task.Run(() =>
            {
                if (this.Client != null)
                {
                    return this.Client.IsConnected;
                }
                return false;
            });
        }


        #endregion

        #region Browse and Get

        /// <summary>
        /// Browses the history stored in the storage
        /// </summary>
        /// <returns>Returns a <see cref="HistoricalRecordingInfo"/> which contains the name of the historical recording</returns>
        /// <autogeninfo generated="true" version="0.9.1.0" />
        public override IEnumerable<HistoricalRecordingInfo> Browse()
        {
            // An iterator method, so nothing runs until enumeration, and a null store manager
            // yields an empty sequence.
            if (dbStoreMan != null)
            {
                List<ApacheIoTDBStorageInfo> _storages;
                try
                {
                    // The storages are materialized inside the try, so a query error is logged
                    // with the storage Guid and rethrown to the enumerating caller before any item
                    // is yielded.
                    _storages = dbStoreMan.GetStorages().ToList();
                }
                catch (Exception ex)
                {
                    LogDebug($" Error Browsing IoTDB_{StorageGuid}:{ex.Message.ToString()}");
                    throw;
                }
                
                foreach (var _storage in _storages)
                {
                    // Each storage maps to one recording info whose status is always Undefined.
                    yield return new HistoricalRecordingInfo(
                        _storage.Topic,
                        _storage.Layout,
                        _storage.SystemID,
                        _storage.Alias,
                        _storage.StreamType,
                        _storage.StorageID,
                        HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                        _storage.SystemIDAlias,
                        _storage.SystemSource,
                        _storage.LoggerStreamType
                        );
                }
            }
            yield break;
        }


        public override List<RecordInfo> BrowseRecords(HistoricalRecordingInfo info)
        {
            List<RecordInfo> records = new List<RecordInfo>();

            if (dbStoreMan != null)
            {
                // Records without a store manager give an empty, still sorted list.
                foreach (var _record in dbStoreMan.GetRecordsByStorage(info.HistoricalID))
                {
                    records.Add(CreateRecord(_record, info));
                }
            }

            // Ascending by start ticks with null entries first. For example, records starting at
            // ticks 300 and 100 come back in the order 100, 300.
            records.Sort((RecordInfo x, RecordInfo y) =>
            {
                if (x == null && y == null)
                {
                    return 0;
                }
                if (x == null)
                {
                    return -1;
                }
                if (y == null)
                {
                    return 1;
                }
                return x.StartTimestampTicks.CompareTo(y.StartTimestampTicks);
            });

            return records;

        }
        /// <summary>
        /// Builds a RecordInfo without a location, copies the stored start and end times with the
        /// flag false and casts the cycle time to uint.
        /// </summary>
        private RecordInfo CreateRecord(ApacheIoTDBRecordInfo recordInfo, HistoricalRecordingInfo info)
        {
            var _record = new RecordInfo(
                id: recordInfo.RecordID,
                name: recordInfo.RecordAlias,
                hasSubRecords: recordInfo.HasSubRecords,
                cycleTime: (uint)recordInfo.CycleTime,
                historicalRecordingInfo: info,
                locInfo: null
            );
            _record.UpdateTimestamps(recordInfo.StartTime, recordInfo.EndTime, false);
            return _record;
        }
        public override List<SubRecordInfo> BrowseSubRecords(RecordInfo info)
        {
            List<SubRecordInfo> subRecords = new List<SubRecordInfo>();


            // Each raw sub-record keeps its own ID, parent record ID, event text and time range.
            foreach (var _raw in dbStoreMan.getSubRecords(info.RecordID))
            {               
                SubRecordInfo _object = new SubRecordInfo(_raw.ID, _raw.RecordID, _raw.EventText, _raw.StartTime, _raw.EndTime);
                subRecords.Add(_object);
            }
            


            // Same ordering as BrowseRecords, ascending by start time with nulls first.
            subRecords.Sort((SubRecordInfo x, SubRecordInfo y) =>
            {
                if (x == null && y == null)
                {
                    return 0;
                }
                if (x == null)
                {
                    return -1;
                }
                if (y == null)
                {
                    return 1;
                }
                return x.StartTime.CompareTo(y.StartTime);
            });
            return subRecords;
        }

        public override HistoricalRecordingInfo GetRecording(long recordingID)
        {
            // Same mapping as GetHistoricalRecordingInfo, but without the StorageID check, so it
            // converts whatever the manager returns.
            var _result = dbStoreMan.GetStorage(recordingID);
            return new HistoricalRecordingInfo(
                    _result.Topic,
                    _result.Layout,
                    _result.SystemID,
                    _result.Alias,
                    _result.StreamType,
                    _result.StorageID,
                    HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                    _result.SystemIDAlias,
                    _result.SystemSource,
                    _result.LoggerStreamType);
        }

        public override long GetRecordCountByStorage(long storageID)
        {
            return dbStoreMan.GetRecordCount(storageID);
        }

        public override RecordInfo GetRecordInfo(long recordID, HistoricalRecordingInfo histRecordingInfo)
        {
            var _result = dbStoreMan.GetRecord(recordID);
            // When the caller passes no recording info, it is rebuilt from the record's storage
            // ID.
            if(histRecordingInfo == null)
            {
                var _storageRes = dbStoreMan.GetStorage(_result.StorageID);

                histRecordingInfo = new HistoricalRecordingInfo(
                    _storageRes.Topic,
                    _storageRes.Layout,
                    _storageRes.SystemID,
                    _storageRes.Alias,
                    _storageRes.StreamType,
                    _storageRes.StorageID,
                    HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                    _storageRes.SystemIDAlias,
                    _storageRes.SystemSource,
                    _storageRes.LoggerStreamType);
            }

            var _info = new RecordInfo(id: _result.RecordID, name: _result.RecordAlias,
                hasSubRecords: _result.HasSubRecords,
                cycleTime: (uint)_result.CycleTime, historicalRecordingInfo: histRecordingInfo,
                locInfo: null);

            // Timestamps are copied only when the start time is positive, and left unset when it
            // is 0 or negative.
            if(_result.StartTime > 0)
                _info.UpdateTimestamps(start: _result.StartTime, end: _result.EndTime);

            return _info;
        }

        public override HistoricalRecordingInfo GetHistoricalRecordingInfo(long recordingID)
        {
            var _result = dbStoreMan.GetStorage(recordingID);
            // A non-positive StorageID from the manager means not found and yields null.
            if (_result.StorageID <= 0) return null;

            return new HistoricalRecordingInfo(
                    _result.Topic,
                    _result.Layout,
                    _result.SystemID,
                    _result.Alias,
                    _result.StreamType,
                    _result.StorageID,
                    HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                    _result.SystemIDAlias,
                    _result.SystemSource,
                    _result.LoggerStreamType);
        }

        public override void GetHeader(HistoricalRecordingInfo historicalRecordingInfo, out Guid layout, out uint cycleTime, out uint dataSize)
        {
            var storage = dbStoreMan.GetStorage(historicalRecordingInfo.HistoricalID);
            // The layout is stored as a string and parsed back. Guid.Parse throws FormatException
            // for a malformed value.
            layout = Guid.Parse(storage.Layout);
            var _cycletime = dbStoreMan.GetRecordsByStorage(historicalRecordingInfo.HistoricalID).FirstOrDefault();
            // The cycle time is taken from the first record the manager returns for the storage.
            cycleTime = (uint)_cycletime.CycleTime;
            dataSize = (uint)storage.DataSize;
        }
        public override bool GetLocation(HistoricalRecordingInfo historicalRecordingInfo, out string address, out double longitude, out double latitude, out bool varyingRecordLocations)
        {
            address = "";
            longitude = 0.0;
            latitude = 0.0;
            varyingRecordLocations = false;
            try
            {
                // Materialized because the list is scanned twice: once for varying locations and
                // once for the newest record.
                List<ApacheIoTDBRecordInfo> locationList = dbStoreMan.GetRecordsByStorage(historicalRecordingInfo.HistoricalID).ToList();
                // True when the records point to more than one LocationID. For records R1 with
                // location 3, R2 with location 3 and R7 with location 5, it is true.
                varyingRecordLocations = !locationList.All(delegate (ApacheIoTDBRecordInfo item)
                {
                    return item.LocationID == locationList[0].LocationID;
                });
                // The reported location is that of the record with the highest RecordID; R7 with
                // location 5 in the example above.
                var locationID = locationList.OrderByDescending((ApacheIoTDBRecordInfo r) => r.RecordID).FirstOrDefault().LocationID;
                // A LocationID of 0 or less means no location was stored, since new records
                // without one get 0. In that case the out values stay empty and zero.
                if (locationID > 0)
                {
                    var result = dbStoreMan.GetLocation(locationID);
                    address = result.Address;
                    longitude = result.Longitude;
                    latitude = result.Latitude;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any error, including a storage without records, is logged at info level and
                // reported as false with the default out values.
                LogInfo($"Error resolving Location for historical Stream {historicalRecordingInfo.Alias} ({historicalRecordingInfo.HistoricalID})");
                return false;
            }
        }

        public override void GetSymInfo(HistoricalRecordingInfo recordingInfo, out byte[] buffer)
        {
            var result = dbStoreMan.GetStorage(recordingInfo.HistoricalID);
            // Returns the buffer that _InitializeNewStorageItem stored from symInfo.GetRawBuffer()
            // when the storage was created.
            buffer = result.SymInfo;
        }

        #endregion

        #region Delete
        protected override void _DeleteHistoricalRecording(HistoricalRecordingInfo info)
        {
            LogDebug($"Deleting historical Stream {info.Alias} ({info.HistoricalID}) and all related records and subrecords.");

            // The storage is read first because its SystemIDAlias and Alias form the start of each
            // record's time series path.
            var _storage = dbStoreMan.GetStorage(info.HistoricalID);

            // The record list is materialized before the loop, which deletes records through the
            // same manager.
            foreach (var record in dbStoreMan.GetRecordsByStorage(info.HistoricalID).ToList())
            {
                // The path looks like root.{SystemIDAlias}.{Alias}.{RecordAlias}.R{RecordID}, for
                // example root.Sys.Stream.Run.R12, the same pattern _DeleteRecord builds.
                // GetAwaiter().GetResult() blocks and rethrows the original exception, not an
                // AggregateException.
                deleteRecordIfAvailableAsync(record.RecordID, $"root.{_storage.SystemIDAlias}.{_storage.Alias}.{record.RecordAlias}.R{record.RecordID}").GetAwaiter().GetResult();
            }

            // The storage entry is removed only after the loop completes. An exception from a
            // record deletion propagates and leaves the storage in place.
            dbStoreMan.DeleteStorage(info.HistoricalID);
        }

        /// <summary>
        /// Method used to delete an existing record with its SubRecords from the historical Recording
        /// </summary>
        /// <param name="recordID">The id of the record which shall be deleted</param>
        /// <autogeninfo generated="true" version="0.9.1.0" />
        protected override RecordInfo _DeleteRecord(long recordID)
        {
            RecordInfo deletedRecord = null;
            try
            {
                var result = dbStoreMan.GetRecord(recordID);
                // Acts only when the manager returned the requested ID. Otherwise null is returned
                // without deleting anything.
                if (result.RecordID == recordID)
                {
                    var storageResult = dbStoreMan.GetStorage(result.StorageID);

                    deleteRecordIfAvailableAsync(recordID, $"root.{storageResult.SystemIDAlias}.{storageResult.Alias}.{result.RecordAlias}.R{result.RecordID}").GetAwaiter().GetResult();

                    // The returned info describes the deleted record with hasSubRecords false and
                    // no location, built from the storage read above.
                    deletedRecord = new RecordInfo(result.RecordID, result.RecordAlias, false,
                    (uint)result.CycleTime,
                    new HistoricalRecordingInfo(
                        storageResult.Topic,
                        storageResult.Layout,
                        storageResult.SystemID,
                        storageResult.Alias,
                        storageResult.StreamType,
                        storageResult.StorageID,
                        HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                        storageResult.SystemIDAlias,
                        storageResult.SystemSource,
                        storageResult.LoggerStreamType),
                        null);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with their stack and reported as null, the same result as a
                // record that was not found.
                LogError("TwinCAT Analytics Storage Provider Delete Record: " + ex.Message, ex.StackTrace);
                return null;
            }
            return deletedRecord;
        }
        #endregion

        #region Store Check
        // Testing CanWrite, CanRead and CanDelete by using static values

        public override async Task<int> CanWrite(CancellationToken cancellationToken)
        {
            // Result codes shared by the three checks: 0 passed, 2 the operation ran but did not
            // confirm success, 3 cancelled, 1 any other exception, whose message is sent as an
            // error status.
            try
            {
                // Stored on the instance because CanRead and CanDelete query the one-second window
                // starting here, so CanWrite has to run first.
                this.testTimeStamp = DateTime.Now;


                cancellationToken.ThrowIfCancellationRequested();

                // ToFileTime gives 100-nanosecond ticks since 1601 UTC. That is the single
                // timestamp written with the value 32 into TestInt.
                List<long> timestamp = new List<long> { this.testTimeStamp.ToFileTime() };
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Writing: '{testMeasureNames[0]}'-{testdataTypes[0]}-{timestamp.Count}-{string.Join(", ", testValues.SelectMany(inner => inner))}");


                cancellationToken.ThrowIfCancellationRequested();

                // Writes one INT32 value into the fixed test series through the helper client.
                var iotDBWriteTask = Client.Write(testTimeSeries, testMeasureNames, testdataTypes, timestamp, testValues);
                await iotDBWriteTask;

                cancellationToken.ThrowIfCancellationRequested();

                return iotDBWriteTask.IsCompletedSuccessfully ? 0 : 2;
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
        }

        public override async Task<int> CanRead(CancellationToken cancellationToken)
        {
            // Stays false unless at least one row comes back, which turns into result 2.
            bool receivedData = false;
            try
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Trying to read data from time range {this.testTimeStamp} to {this.testTimeStamp} on series {this.testTimeSeries}");


                cancellationToken.ThrowIfCancellationRequested();


                //in case of still on MigrationDB, check if connection is established
                if (!this.Client.IsConnected)
                    await this.Client.Connect(this.cancelToken);


                cancellationToken.ThrowIfCancellationRequested();

                // Success needs at least one row in the one-second window starting at the test
                // timestamp. Each received value is echoed as a pending status.
                await foreach (var _row in this.Client.ReadTimeRange(this.testTimeSeries, this.testMeasureNames, this.testTimeStamp, this.testTimeStamp.AddSeconds(1)))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    receivedData = true;
                    _row.Data.ToList().ForEach(d => OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Received: {d}"));
                }

                // 2 means the query ran but returned nothing, for example when CanWrite was not
                // run or failed.
                return receivedData ? 0 : 2;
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
        }

        public override async Task<int> CanDelete(CancellationToken cancellationToken)
        {
            // Starts as true and is cleared by either emptiness check below.
            bool dataDeleted = true;

            try
            {
                cancellationToken.ThrowIfCancellationRequested();


                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Trying to delete data from {this.testTimeStamp} to {this.testTimeStamp} on series {this.testTimeSeries}");


                // The .* suffix deletes every measurement under the test series.
                var deleteTask = Client.Delete(testTimeSeries + ".*");

                await deleteTask;


                // Checks emptiness twice: AnyData over the series and a read of the written
                // window. Data found by either one gives result 2.
                if (Client.AnyData(testTimeSeries).Result) dataDeleted = false;
                await foreach (var _row in this.Client.ReadTimeRange(this.testTimeSeries, this.testMeasureNames, this.testTimeStamp, this.testTimeStamp.AddSeconds(1)))

                {
                    cancellationToken.ThrowIfCancellationRequested();

                    dataDeleted = false;
                    _row.Data.ToList().ForEach(d => OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Received: {d}"));
                }

                cancellationToken.ThrowIfCancellationRequested();
                // The non-short-circuit & still yields true only when the delete task succeeded
                // and no data remained.
                return deleteTask.IsCompletedSuccessfully & dataDeleted ? 0 : 2;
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
        }





        #endregion

        #region Private Methods
        /// <summary>
        /// Recreates and connects a store manager when none exists, for example after _Disconnect
        /// cleared it. Then it builds record info from the stored record, persists the event's
        /// timestamps and raises a store change.
        /// </summary>
        void UpdateTimestamps(object sender, DataStorageItem_ApacheIoTDB.IoTDBUpdateTimestampEventArgs e)
        {
            if (this.dbStoreMan == null)
            { 
                this.dbStoreManBase = new ApacheIoTDBStoreManager(this.StorageGuid.ToString());
                this.dbStoreMan.Connect();
            }


            // The storage is read so the change notification carries full recording info for the
            // record's storage.
            ApacheIoTDBStorageInfo _storageInfo = this.dbStoreMan.GetStorage(e.Record.StorageID);
            HistoricalRecordingInfo recording = new HistoricalRecordingInfo(
                    _storageInfo.Topic,
                    _storageInfo.Layout,
                    _storageInfo.SystemID,
                    _storageInfo.Alias,
                    _storageInfo.StreamType,
                    _storageInfo.StorageID,
                    HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                    _storageInfo.SystemIDAlias,
                    _storageInfo.SystemSource,
                    _storageInfo.LoggerStreamType);

            RecordInfo info = new RecordInfo(
                id: e.Record.RecordID,
                name: e.Record.RecordAlias,
                hasSubRecords: false,
                cycleTime: (uint)e.Record.CycleTime,
                historicalRecordingInfo: recording,
                locInfo: null
                );
            // The record's stored times are applied first. The event values below override them
            // when the update succeeds.
            info.UpdateTimestamps(start: e.Record.StartTime, end: e.Record.EndTime);

            try
            {
                // A zero timestamp means that side is unchanged and is sent as -1. For example,
                // Oldest 0 and Newest 500 update only the end time; both zero skip the database
                // update.
                if (e.OldestTimestamp != 0)
                {
                    if (e.NewestTimestamp != 0)
                    {
                        this.dbStoreMan.UpdateTimeStamp(recordID: e.Record.RecordID, endTime: e.NewestTimestamp, startTime: e.OldestTimestamp);
                    }
                    else
                    {
                        this.dbStoreMan.UpdateTimeStamp(recordID: e.Record.RecordID, endTime: -1, startTime: e.OldestTimestamp);
                    }
                }
                else if (e.NewestTimestamp != 0)
                {
                    this.dbStoreMan.UpdateTimeStamp(recordID: e.Record.RecordID, endTime: e.NewestTimestamp, startTime: -1);
                }
                // The in-memory info takes the event values even when they are zero.
                info.UpdateTimestamps(start: e.OldestTimestamp, end: e.NewestTimestamp);
            }
            catch (Exception ex)
            {
                // Only the database update is guarded. A failing GetStorage above still propagates
                // to the item raising the event.
                LogError($"UpdateTimestamps Record {info.RecordID} failed - {ex.Message}");
            }

            // Raised even when the update inside the try failed, so listeners still see the record
            // as changed.
            OnStoreChanges(info: info, status: RecordStatus.Changed);
        }

        /// <summary>
        /// Async method to delete a record if the corresponding timeseries is available on IoTDB
        /// </summary>
        /// <param name="recordID">The id of the record which shall be deleted</param>
        /// <autogeninfo generated="true" version="0.9.1.0" />
        private async Task deleteRecordIfAvailableAsync(long recordID,string timeseries)
        {
            // The path is normalized first. IoTDB data is deleted only when AnyData finds some,
            // but the metadata record is deleted in both cases.
            string _timeSeries = IoTDBHelperClient.CheckTimeseriesPath(timeseries);
            if (await Client.AnyData(_timeSeries))
            {
                await Client.Delete(_timeSeries+".*");
                LogDebug($"Deleting Record {recordID} via timeSeries {_timeSeries} from IoTDB.");
            }
            LogDebug($"Deleting Record {recordID} via timeSeries {_timeSeries} from ManagementDB.");
            // Removed last, so an exception from the IoTDB delete keeps the metadata record.
            dbStoreMan.DeleteRecord(recordID);
        }
        /// <summary>
        /// Forwards lost-connection events only while status is Connected, so events while
        /// connecting or after a disconnect are ignored. The message names host, port and user, but
        /// not the password.
        /// </summary>
        private void OnClientConnectionError(object sender, ConnectionCheckError_EventArg e)
        {
            if (base.StorageStatus == eStorageStatus.Connected)
            {
                base.OnStorageConnectionError(sender, $"Connection to IoTDB (Host={this.Settings.Host}, Port={this.Settings.Port}, User={this.Settings.User}) lost: {e.Message}");
            }
        }

        #endregion
        #region Tests

        /// <summary>
        /// Set by CanWrite and read by CanRead and CanDelete. It is default(DateTime) until
        /// CanWrite runs.
        /// </summary>
        DateTime testTimeStamp;
        /// <summary>
        /// Fixed series used only by the store checks. CanDelete removes everything under it.
        /// </summary>
        string testTimeSeries       = "root.DBCheck.TestData.Data";
        /// <summary>
        /// The measurement names, data types and values lists line up by index, so the one name
        /// matches the one INT32 type and the one value.
        /// </summary>
        List<string> testMeasureNames        = new List<string>() { "TestInt"};
        List<IoTDBColumnDataType> testdataTypes   = new List<IoTDBColumnDataType>() { IoTDBColumnDataType.INT32 };
        List<List<object>> testValues = new List<List<object>>(){new List<object>{32}};

        #endregion
        #endregion
    }
}
