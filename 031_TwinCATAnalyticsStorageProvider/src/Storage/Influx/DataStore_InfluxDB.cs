/*
 * Implements a data store on an InfluxDB server: measurement points are written to and deleted
 * from an InfluxDB bucket, while storage, record, sub-record and location metadata go through an
 * InfluxDBStoreManager held in the base class. _Connect parses the connection string, builds the
 * InfluxDBClient, pings the server, makes sure the bucket and organisation exist, and then starts
 * a background loop that pings every 30 seconds; _Disconnect cancels that loop and disposes the
 * client and the manager. Storage items built for new or existing records get the same connection
 * settings and report timestamp changes back through updateTimestamps, which saves them through
 * the manager. The store check methods CanWrite, CanRead and CanDelete share startTime and
 * endTime, so they must run in that order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using InfluxDB.Client;
using InfluxDB.Client.Api.Domain;
using InfluxDB.Client.Core.Exceptions;
using InfluxDB.Client.Core.Flux.Domain;
using InfluxDB.Client.Writes;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using static TwinCAT.IoT.Communication.Stream.TcIoTSymbolStream;

namespace TwinCAT.Analytics.StorageProvider.Storage.Influx
{
    public class DataStore_InfluxDB : DataStore
    {
        /// <summary>
        /// Created by _Connect, disposed and set to null by _Disconnect or by the background check
        /// when the connection is lost; every InfluxDB call in this class goes through it.
        /// </summary>
        private InfluxDBClient Client;
        /// <summary>
        /// Parsed from ConnectionString in _Connect; Bucket and Org are passed to every write,
        /// query and delete call.
        /// </summary>
        private string Bucket, Org, Server;
        /// <summary>
        /// Handle of the background ping loop started at the end of a successful _Connect;
        /// _Disconnect checks it before cancelling.
        /// </summary>
        private Task ConnectionCheckTask;
        /// <summary>
        /// Ping timeout used by CheckConnection: lowered to 10 s for the first ping in _Connect and
        /// set back to 30 s only after that ping succeeds, so after a failed connect it stays at 10
        /// s.
        /// </summary>
        int timeoutMs = _DefaultConnTimeoutMs;
        private const int _DefaultConnTimeoutMs = 30000;
        /// <summary>
        /// Owned by the background ping loop; cancelling it ends the 30 s wait in ConnectionCheck.
        /// </summary>
        private CancellationTokenSource cancelTokenSource;
        private CancellationToken cancelToken;

        #region Variables for Store Check
        /// <summary>
        /// startTime is set by CanWrite as the test point's timestamp and endTime by CanRead; both
        /// bound the query in CanRead and the delete in CanDelete.
        /// </summary>
        private DateTime startTime, endTime;
        /// <summary>
        /// Flags written by the Flux query callbacks during CanRead and evaluated after the query
        /// task finishes.
        /// </summary>
        bool ReadSuccessfull, ReadErrorOccured, ReadDone, ReadDataReceived;
        readonly string _testMeasurementName = "StoreCheckTestData";
        readonly string _tagName = "StoreCheckTest";
        readonly string _tagDataName = "StorecheckTestData";
        #endregion

        #region Constructors
        /// <summary>
        /// Sets only the base class; ConnectionString, Storagename and StorageGuid stay at their
        /// defaults with this constructor.
        /// </summary>
        public DataStore_InfluxDB(StorageUpdates storageUpdate) : base(storageUpdate, GetExecutingPath())
        {

        }

        ///<summary>
        ///If the bucket is not existing and createBucket is true, a new bucket will be created
        ///</summary>
        public DataStore_InfluxDB(string connectionString, string password, bool createBucket, string storagename, Guid storageGuid, StorageUpdates storageUpdate,
            double cmdTimeout = 60, long dataWriteLen = 200 * 1024, long minWritePeriodMs = 30 * 1000) : this(connectionString.Replace(@"***", password), createBucket, storagename, storageGuid, storageUpdate, cmdTimeout, dataWriteLen, minWritePeriodMs)
        {

        }
        /// <summary>
        /// Only stores the settings; no connection is opened until _Connect runs.
        /// </summary>
        public DataStore_InfluxDB(string connectionString, bool createBucket, string storagename, Guid storageGuid, StorageUpdates storageUpdate,
            double cmdTimeout = 60, long dataWriteLen = 200 * 1024, long minWritePeriodMs = 30 * 1000) : base(storageUpdate, GetExecutingPath(), dataWriteLen, minWritePeriodMs)
        {
            this.StorageGuid = storageGuid;
            this.Storagename = storagename;
            this.ConnectionString = connectionString;
            this.CreateNewDB = createBucket;
            this.CommandTimeout = cmdTimeout;
        }

        /// <summary>
        /// Reads every value from the settings object, including the password, and passes them
        /// through the password constructor so the placeholder gets replaced.
        /// </summary>
        public DataStore_InfluxDB(InfluxDBStorageSettings settings, StorageUpdates storageUpdate) : this(settings.ConnectionString, settings.GetPassword(),
            settings.CreateBucket, settings.StorageInfos.StorageName, settings.StorageInfos.StorageGUID, storageUpdate, settings.CmdTimeOut, settings.MaxWriteLen, settings.MinWritePeriodMs)
        {

        }

        /// <summary>
        /// Directory of the assembly that contains this class; handed to the base class
        /// constructor.
        /// </summary>
        protected static string GetExecutingPath()
        {
            return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
        #endregion


        /// <summary>
        /// Typed view of the base class manager; null when no manager is set, because of the "as"
        /// cast.
        /// </summary>
        protected InfluxDBStoreManager dbStoreMan => dbStoreManBase as InfluxDBStoreManager;

        /// <summary>
        /// The setter guards the typed view above: only an InfluxDBStoreManager or null is
        /// accepted, anything else throws an InvalidCastException.
        /// </summary>
        protected override IBaseStoreManager dbStoreManBase
        {
            get => base.dbStoreManBase;
            set
            {
                if (value is InfluxDBStoreManager || value == null)
                    base.dbStoreManBase = value;
                else
                    throw new InvalidCastException("BaseStoreManager must be of type AlyDBStoreManager or null.");
            }
        }

        #region Public Properties

        public string ConnectionString { get; }

        public bool CreateNewDB { get; internal set; }

        public double CommandTimeout { get; internal set; }

        public override eStoreType StoreType => eStoreType.InfluxDB_Plain;

        public override string Storagename { get; }

        public override Guid StorageGuid { get; }

        #endregion

        /// <summary>
        /// Copies the connection string (with the password already inserted), the creation flag,
        /// names, timeouts and write limits of this instance.
        /// </summary>
        protected override IDataStore _CreateNewInstance(params object[] args)
        {
            return new DataStore_InfluxDB(ConnectionString, CreateNewDB, Storagename, StorageGuid, StorageUpdate, CommandTimeout,
                MaxDataWriteLength, MinWritePeriodMs);
        }

        /// <summary>
        /// Builds the copy from a settings object constructed from the given GUID rather than from
        /// this instance's values.
        /// </summary>
        protected override DataStore CreateNewInstance(Guid storageGuid)
        {
            return new DataStore_InfluxDB(new InfluxDBStorageSettings(storageGuid), StorageUpdate);
        }

        /// <summary>
        /// Returns null for any settings object that is not an InfluxDBStorageSettings, so callers
        /// must check the result.
        /// </summary>
        public override DataStore CreateNewInstance(SlaveSettings_WithType settings, StorageUpdates storageUpdates)
        {
            if (settings is InfluxDBStorageSettings s)
            {
                return new DataStore_InfluxDB(s, storageUpdates);
            }
            return null;

        }

        /// <summary>
        /// Finds or creates the storage entry for the stream, creates a new record under it with
        /// optional location and generated name, and returns an item that writes to InfluxDB.
        /// Returns null on any failure.
        /// </summary>
        protected override DataStorageItem _InitializeNewStorageItem(string topic, string alias, string recordName, TcIoTDevice_Desc deviceDesc,
            TcIoTStream_Desc desc, TcIoTSymbolStream symInfo)
        {
            // Declared outside the try so the catch block can roll back a storage entry that this
            // call created.
            long storageID = 0;
            bool recordingCreated = false;

            try
            {
                long locationID = 0;
                InfluxDBStorageInfo sinfo;
                // Looks up the storage by system ID, layout and related stream data, or creates
                // it; recordingCreated reports whether a new entry was made.
                dbStoreMan.ReturnOrAddStorage(desc.SystemID, symInfo.GetRawBuffer(), desc.Layout, desc.DataSize,
                    topic, deviceDesc?.SystemIDAlias, alias,
                    desc.IsEvtBsdStream ? HistoricalRecordingInfo.RecordingStreamType.EventbasedStream : HistoricalRecordingInfo.RecordingStreamType.CyclicStream,
                    desc.StreamType, out sinfo, out recordingCreated, desc.Source, false);
                storageID = sinfo.StorageID;
                // Marks the storage as new only when it was created here, so the rollback in the
                // catch block removes nothing that existed before.
                MarkStorageCreatedIfNew(recordingCreated, storageID);

                LocationInfo location;
                // A device location is stored only when it has an address or both coordinates are
                // non-zero; a location at latitude 0 and longitude 5 without an address is
                // ignored.
                if (deviceDesc?.Location is GeoData aLocation &&
                    (!string.IsNullOrEmpty(aLocation.Address) || (aLocation.DD_Latitude != 0 && aLocation.DD_Longitude != 0)))
                {
                    locationID = dbStoreMan.ReturnOrAddLocation(aLocation.Address, aLocation.DD_Latitude, aLocation.DD_Longitude);
                    location = new LocationInfo(locationID, aLocation.Address, aLocation.DD_Latitude, aLocation.DD_Longitude);
                }
                else
                {
                    // Without a usable location the item gets ID -1, while locationID passed to
                    // addRecord stays 0.
                    location = new LocationInfo(-1);
                }

                var rec = 0;
                // The next auto ID is fetched only when the name asks for it; otherwise 0 is
                // passed to the wildcard replacement.
                if (recordName.Contains(@"{AutoID}"))
                {
                    rec = dbStoreMan.GetNextRecordAutoID(sinfo.StorageID);
                }
                recordName = Wildcards.CheckAndReplace(recordName, rec, topic, desc, true);

                InfluxDBRecordInfo record;
                // The record is created with the final, wildcard-free name and the stream's cycle
                // time.
                dbStoreMan.addRecord(sinfo.StorageID, locationID, (long)desc.CycleTime, recordName, out record);

                DataStorageItem_InfluxDB storageItem = new DataStorageItem_InfluxDB(this.ConnectionString, record, sinfo, location, this.CommandTimeout,
                    MaxDataWriteLength, MinWritePeriodMs, StorageUpdate);

                // Lets the item report oldest and newest timestamps so updateTimestamps can save
                // them in the metadata.
                storageItem.UpdateTimestampEvent += updateTimestamps;
                return storageItem;
            }
            catch (Exception ex)
            {
                LogError(@"Error initializing access to Storage Source: " + ex.Message, "");
                // storageID is still 0 and recordingCreated false if the failure happened before
                // or inside ReturnOrAddStorage.
                RollBackNewStorageIfNeeded(recordingCreated, storageID);
                return null;
            }

        }

        /// <summary>
        /// Rebuilds a storage item for a record that already exists in the metadata; returns null
        /// and logs if any lookup fails.
        /// </summary>
        protected override DataStorageItem _InitializeExistingStorageItem(RecordInfo info)
        {
            try
            {
                var record = dbStoreMan.getRecord(info.RecordID);
                var storage = dbStoreMan.getStorage(info.HistoricalRecordingInfo.HistoricalID);

                LocationInfo location;
                // A given location is trusted when it has full coordinates or no address; when it
                // has an address but a zero coordinate, the stored location with the same ID is
                // loaded instead.
                if (info.LocationInfo is LocationInfo targetLoc)
                {
                    if (!string.IsNullOrEmpty(targetLoc.Address) && (targetLoc.Latitude == 0 || targetLoc.Longitude == 0))
                        location = dbStoreMan.getLocation(targetLoc.ID);
                    else
                        location = targetLoc;
                }
                else
                    location = dbStoreMan.getLocation(dbStoreMan.getRecord(info.RecordID).LocationID);

                DataStorageItem_InfluxDB storageItem = new DataStorageItem_InfluxDB(this.ConnectionString, record, storage, location,
                    this.CommandTimeout, MaxDataWriteLength, MinWritePeriodMs, StorageUpdate);

                storageItem.UpdateTimestampEvent += updateTimestamps;
                return storageItem;
            }
            catch (Exception ex)
            {
                LogError(@"TwinCAT Analytics Storage Provider Stores: InfluxDB InitializeExistingStorage: " + info.HistoricalRecordingInfo.Alias + @"_"
                    + info.HistoricalRecordingInfo.HistoricalID.ToString() + " " + ex.Message, ex.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Opens the metadata manager first, then the InfluxDB client; any failure, including
        /// cancellation, ends up as a plain Exception whose message also carries the inner message.
        /// </summary>
        protected override bool _Connect(CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Creating Storemanager");
                if (dbStoreMan == null)
                {
                    // The manager is created lazily, keyed by the storage GUID, and reused on
                    // later connects.
                    dbStoreManBase = new InfluxDBStoreManager(StorageGuid.ToString());
                }

                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Trying to connect to the dbStoreMan for InfluxDB\"");
                dbStoreMan.Connect();

                var split = ConnectionString.Split(@"?&".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // Fewer than four parts means server, organisation, bucket and credentials cannot
                // all be present.
                if (split.Length < 4)
                {
                    OnStatusMessageReceived(DataStoreCheckStatus.Error, "Can't connect. Invalid Connectionstring.");
                    throw new Exception("Can't connect. Invalid Connectionstring.");
                }
                Server = split[0];
                Org = split[1].Substring(4);
                Bucket = split[2].Substring(7);
                InfluxDBClientOptions.Builder opb = InfluxDBClientOptions.Builder.CreateNew();
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Created new InfluxDBClientOptions for InfluxDB");
                if (split[3].StartsWith(@"token"))
                {
                    opb.AuthenticateToken(split[3].Substring(6));
                }
                else
                {
                    opb.Authenticate(split[3].Substring(9), split[4].Substring(9).ToCharArray());
                }

                // CommandTimeout is in seconds and applies to every request made by this client.
                opb.TimeOut(TimeSpan.FromSeconds(CommandTimeout));
                opb.Url(Server);

                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Creating new Client");
                Client = new InfluxDBClient(opb.Build());

                // The first ping gets a shorter timeout so a server that cannot be reached fails
                // the connect after 10 s instead of 30 s.
                timeoutMs = 10000;
                if (CheckConnection().Result)
                {
                    timeoutMs = _DefaultConnTimeoutMs;
                    //Looking for the right bucket
                    BucketsApi bucketsApi = Client.GetBucketsApi();

                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, @"Searching for bucket");
                    // A missing bucket is created only when CreateNewDB is set; otherwise the
                    // connect fails.
                    if (bucketsApi.FindBucketByNameAsync(Bucket).Result == null)
                    {
                        OnStatusMessageReceived(DataStoreCheckStatus.Warning, @"Bucket not found!");
                        if (CreateNewDB)
                        {
                            OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Getting Organisation ID");
                            // The bucket needs the organisation ID; First throws when no
                            // organisation matches the name, which the outer catch turns into a
                            // connect error.
                            var orgID = Client.GetOrganizationsApi().FindOrganizationsAsync(org: Org).GetAwaiter().GetResult().First().Id;
                            OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Trying to create new bucket");
                            // The new bucket gets an expire rule of 0 seconds, and the lookup
                            // below confirms the server really created it.
                            bucketsApi.CreateBucketAsync(Bucket, new BucketRetentionRules(BucketRetentionRules.TypeEnum.Expire, 0), orgID).Wait();

                            OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Checking if created bucket exists");
                            if (bucketsApi.FindBucketByNameAsync(Bucket).Result == null)
                            {
                                OnStatusMessageReceived(DataStoreCheckStatus.Error, @"Created Bucket not found!");
                                throw new Exception($"Bucket \"{Bucket}\" could not be created!");
                            }
                        }
                        else
                        {
                            throw new Exception($"Bucket \"{Bucket}\" does not exist!");
                        }
                    }

                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, @"Bucket found, searching for organisation");
                    // The organisation is checked even when the bucket already existed, since
                    // writes and deletes name it explicitly.
                    if (!Client.GetOrganizationsApi().FindOrganizationsAsync(org: Org).GetAwaiter().GetResult().Any())
                    {
                        throw new Exception($"Organisation (ID=\"{Org}\") could not be found!");
                    }
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Organisation found!");

                    // A fresh token source is made on each successful connect, so the loop started
                    // here is independent of earlier ones.
                    cancelTokenSource = new CancellationTokenSource();
                    cancelToken = cancelTokenSource.Token;
                    ConnectionCheckTask = Task.Run(ConnectionCheck, cancelToken);
                    LogDebug(@"Starting connectionCheck for InfluxDB.", "");

                    OnStatusMessageReceived(DataStoreCheckStatus.Successfull, @"Connected to InfluxDB!");
                    return true;
                }
                else
                {
                    // On a failed ping, a second organisation lookup is tried only to make the
                    // error message more precise; its own failure is appended to the message as
                    // well.
                    string outputmsg = $"ConnectionCheck to {Server}, Org={Org}, Bucket={Bucket} was not successfull";

                    try
                    {
                        if (!Client.GetOrganizationsApi().FindOrganizationsAsync(org: Org).GetAwaiter().GetResult().Any())
                        {
                            outputmsg += ", because Organisation (\"" + Org + "\") could not be found!";
                        }
                    }
                    catch (Exception ex)
                    {
                        outputmsg += ":" + ex.Message + " ";
                    }

                    // The client is disposed before throwing so no half-open client stays in the
                    // field.
                    OnStatusMessageReceived(DataStoreCheckStatus.Failed, @"Connection failed, disposing Client.");
                    if (Client != null)
                    {
                        LogDebug(@"Disposing Client for InfluxDB", "");
                        Client.Dispose();
                        Client = null;
                    }

                    throw new Exception(outputmsg);
                }
            }
            catch (Exception e)
            {
                var expMsg = @"Error while initialising Store: " + e.Message;
                if (e.InnerException != null)
                    expMsg += "; Inner Exception: " + e.InnerException.Message;
                OnStatusMessageReceived(DataStoreCheckStatus.Error, expMsg);
                throw new Exception(expMsg);
            }
        }

        /// <summary>
        /// Cancels the background loop first so it stops pinging before the client it uses is
        /// disposed, then releases the metadata manager; calling it twice is harmless because every
        /// step checks for null.
        /// </summary>
        protected override void _Disconnect()
        {
            if (ConnectionCheckTask != null && cancelTokenSource != null)
            {
                cancelTokenSource.Cancel();
            }

            OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Disposing Client");
            if (Client != null)
            {
                Client.Dispose();
                Client = null;
            }
            OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Disposing Storemanager");
            if (dbStoreMan != null)
            {
                dbStoreMan.Disconnect();
                dbStoreManBase = null;
            }
        }

        /// <summary>
        /// Races a ping against a delay of timeoutMs and blocks until one finishes. If the ping
        /// wins, its own task is returned, which may still hold false; if the delay wins or there
        /// is no client, the result is false.
        /// </summary>
        public override Task<bool> CheckConnection()
        {
            if (Client != null)
            {
                Task<bool> r = Client.PingAsync();
                Task t = Task.Delay(timeoutMs);

                if (Task.WhenAny(r, t).Result == r)
                {
                    return r;
                }
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Background loop started by _Connect that pings every 30 seconds until cancelled. As
        /// async void, its exceptions never reach a caller; they are handled in the catch blocks
        /// below.
        /// </summary>
        private async void ConnectionCheck()
        {
            try
            {
                if (Client == null)
                    return;

                while (!cancelToken.IsCancellationRequested)
                {
                    // Cancelling the token ends this wait with a TaskCanceledException, which the
                    // first catch handles as a normal stop.
                    await Task.Delay(TimeSpan.FromSeconds(30), cancelToken);

                    // The lost-connection report and the client disposal happen only when the ping
                    // fails while the status is Connected.
                    if (!await CheckConnection() && this.StorageStatus == eStorageStatus.Connected)
                    {
                        OnStatusMessageReceived(DataStoreCheckStatus.Failed,
                            $"Connection to InfluxDB lost: Server={Server}, Organisation={Org}, Bucket={Bucket}");
                        OnStorageConnectionError(sender: this, message: $"Connection to InfluxDB lost: Server={Server}, Organisation={Org}, Bucket={Bucket}");
                        if (Client != null)
                        {
                            Client.Dispose();
                            Client = null;
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                //Expected during normal shutdown - exit quietly
                return;
            }
            catch (Exception ex)
            {
                if (!await CheckConnection() && this.StorageStatus == eStorageStatus.Connected)
                {
                    OnStatusMessageReceived(DataStoreCheckStatus.Failed,
                        $"Connection to InfluxDB lost: Server={Server}, Organisation={Org}, Bucket={Bucket}");
                    OnStorageConnectionError(sender: this, message: $"Connection to InfluxDB lost: Server={Server}, Organisation={Org}, Bucket={Bucket}");
                    if (Client != null)
                    {
                        Client.Dispose();
                        Client = null;
                    }
                }
                OnStatusMessageReceived(DataStoreCheckStatus.Error, "Connection Check Error: " + ex.Message);
                LogError("Connection Check Error: " + ex.Message, string.Empty);
            }
        }

        /// <summary>
        /// Lists every storage entry as a HistoricalRecordingInfo. As an iterator, nothing runs
        /// until enumeration starts, so a failure in getStorages is logged and rethrown to the code
        /// that enumerates.
        /// </summary>
        public override IEnumerable<HistoricalRecordingInfo> Browse()
        {
            // Without a manager, e.g. after _Disconnect, the sequence is empty.
            if (dbStoreMan == null)
                yield break;

            IList<InfluxDBStorageInfo> list;

            try
            {
                // Materialized up front so the manager is queried only once per enumeration.
                list = dbStoreMan.getStorages().ToList();
            }
            catch (Exception ex)
            {
                this.LogDebug($" Error Browsing InfluxDB_{this.StorageGuid}:{ex.Message.ToString()}", "");
                throw;
            }

            foreach (var item in list)
            {
                yield return new HistoricalRecordingInfo(item.Topic, item.Layout, item.SystemID, item.Alias, item.StreamType, item.StorageID,
                HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, item.SystemIDAlias, item.SystemSource, item.LoggerStreamType);
            }
        }

        /// <summary>
        /// Returns the records of one storage ordered by start time, oldest first; the list is
        /// empty when no manager is set.
        /// </summary>
        public override List<RecordInfo> BrowseRecords(HistoricalRecordingInfo info)
        {
            List<RecordInfo> list = new List<RecordInfo>();

            if (dbStoreMan != null)
            {
                foreach (var item in dbStoreMan.getRecordsByStorage(info.HistoricalID))
                {
                    list.Add(CreateRecord(item, info));
                }
            }

            // Null entries sort before all others, and two nulls count as equal.
            list.Sort((x, y) =>
             {
                 if (x == null && y == null) return 0;
                 if (x == null) return -1;
                 if (y == null) return 1;
                 return x.StartTimestampTicks.CompareTo(y.StartTimestampTicks);
             });

            return list;
        }

        /// <summary>
        /// Converts a metadata record into a RecordInfo; the cycle time is cast to uint and the
        /// stored start and end times are copied over.
        /// </summary>
        private RecordInfo CreateRecord(InfluxDBRecordInfo recordInfo, HistoricalRecordingInfo info)
        {
            RecordInfo ri = new RecordInfo(recordInfo.RecordID, recordInfo.RecordAlias, recordInfo.HasSubRecords, (uint)recordInfo.CycleTime, info, null);
            ri.UpdateTimestamps(recordInfo.StartTime, recordInfo.EndTime, false);
            return ri;
        }

        /// <summary>
        /// Returns the sub-records of a record sorted by start time, nulls first, the same way as
        /// BrowseRecords.
        /// </summary>
        public override List<SubRecordInfo> BrowseSubRecords(RecordInfo info)
        {
            List<SubRecordInfo> list = new List<SubRecordInfo>();

            foreach (InfluxDBSubRecInfo item in dbStoreMan.getSubRecords(info.RecordID))
            {
                SubRecordInfo sri = new SubRecordInfo(item.ID, item.RecordID, item.EventText, item.StartTime, item.EndTime);
                list.Add(sri);
            }

            list.Sort((x, y) =>
             {
                 if (x == null && y == null) return 0;
                 if (x == null) return -1;
                 if (y == null) return 1;
                 return x.StartTime.CompareTo(y.StartTime);
             });

            return list;
        }

        /// <summary>
        /// Builds the info straight from the metadata storage entry with status Undefined, without
        /// checking the storage ID.
        /// </summary>
        public override HistoricalRecordingInfo GetRecording(long recordingID)
        {
            var storage = dbStoreMan.getStorage(recordingID);
            return new HistoricalRecordingInfo(storage.Topic, storage.Layout, storage.SystemID, storage.Alias, storage.StreamType, storage.StorageID,
                HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, storage.SystemIDAlias, storage.SystemSource, storage.LoggerStreamType);
        }

        public override long GetRecordCountByStorage(long storageID)
        {
            return dbStoreMan.getRecordCount(storageID);
        }

        /// <summary>
        /// When no HistoricalRecordingInfo is passed, one is built from the storage that owns the
        /// record.
        /// </summary>
        public override RecordInfo GetRecordInfo(long recordID, HistoricalRecordingInfo histRecordingInfo)
        {
            var record = dbStoreMan.getRecord(recordID);

            if (histRecordingInfo == null)
            {
                var storage = dbStoreMan.getStorage(record.StorageID);
                histRecordingInfo = new HistoricalRecordingInfo(storage.Topic, storage.Layout, storage.SystemID,
                    storage.Alias, storage.StreamType, storage.StorageID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                    storage.SystemIDAlias, storage.SystemSource, storage.LoggerStreamType);
            }

            RecordInfo ri = new RecordInfo(record.RecordID, record.RecordAlias, record.HasSubRecords, (uint)record.CycleTime, histRecordingInfo, null);


            // Timestamps are copied only when a start time has been stored, i.e. StartTime is
            // above 0.
            if (record.StartTime > 0)
            {
                ri.UpdateTimestamps(record.StartTime, record.EndTime, false);
            }
            return ri;
        }

        public override HistoricalRecordingInfo GetHistoricalRecordingInfo(long recordingID)
        {
            var storage = dbStoreMan.getStorage(recordingID);
            // A storage ID of 0 or below is treated as not found and gives null.
            if (storage.StorageID > 0)
            {
                return new HistoricalRecordingInfo(storage.Topic, storage.Layout, storage.SystemID, storage.Alias, storage.StreamType, storage.StorageID,
                    HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, storage.SystemIDAlias, storage.SystemSource, storage.LoggerStreamType);
            }
            return null;
        }

        /// <summary>
        /// Layout comes from the storage's stored string and must parse as a GUID; the cycle time
        /// is taken from the first record of the storage.
        /// </summary>
        public override void GetHeader(HistoricalRecordingInfo historicalRecordingInfo, out Guid layout, out uint cycleTime, out uint dataSize)
        {
            var storage = dbStoreMan.getStorage(historicalRecordingInfo.HistoricalID);
            layout = Guid.Parse(storage.Layout);
            cycleTime = (uint)dbStoreMan.getRecordsByStorage(historicalRecordingInfo.HistoricalID).FirstOrDefault().CycleTime;
            dataSize = (uint)storage.DataSize;
        }

        /// <summary>
        /// Reports the location of a storage's newest record and whether its records use different
        /// locations. Example: records 3 (location 5) and 7 (location 9) give location 9 and
        /// varyingRecordLocations true.
        /// </summary>
        public override bool GetLocation(HistoricalRecordingInfo historicalRecordingInfo, out string address, out double longitude, out double latitude, out bool varyingRecordLocations)
        {
            address = String.Empty;
            longitude = latitude = 0;
            varyingRecordLocations = false;

            try
            {
                var locationList = dbStoreMan.getRecordsByStorage(historicalRecordingInfo.HistoricalID).ToList();
                // True as soon as any record's location ID differs from the first record's.
                varyingRecordLocations = !locationList.All(item => item.LocationID == locationList[0].LocationID);
                var locationId = locationList.OrderByDescending(r => r.RecordID).FirstOrDefault().LocationID;

                // Location IDs of 0 or below mean no location was stored, so false is returned
                // with empty outputs.
                if (locationId > 0)
                {
                    var loc = dbStoreMan.getLocation(locationId);
                    address = loc.Address;
                    longitude = loc.Longitude;
                    latitude = loc.Latitude;

                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                LogInfo($"Error resolving Location for historical Stream {historicalRecordingInfo.Alias} ({historicalRecordingInfo.HistoricalID})");
                return false;
            }
        }

        /// <summary>
        /// Returns the raw symbol buffer that was saved when the storage was created.
        /// </summary>
        public override void GetSymInfo(HistoricalRecordingInfo recordingInfo, out byte[] buffer)
        {
            var storage = dbStoreMan.getStorage(recordingInfo.HistoricalID);
            buffer = storage.SymInfo;
        }

        /// <summary>
        /// Deletes each record of the storage, points and metadata, before the storage entry
        /// itself.
        /// </summary>
        protected override void _DeleteHistoricalRecording(HistoricalRecordingInfo info)
        {
            // Copied to a list first so records are not deleted while the manager's result is
            // still being enumerated.
            foreach (var rec in dbStoreMan.getRecordsByStorage(info.HistoricalID).ToList())
            {
                // Record errors are caught inside _DeleteRecord, so the storage entry below is
                // deleted even if a record could not be removed.
                _DeleteRecord(rec.RecordID);
            }
            dbStoreMan.DeleteStorage(info.HistoricalID);
        }

        /// <summary>
        /// Removes a record's points from InfluxDB, then its metadata; returns the removed record's
        /// info, or null when the record is not found or anything fails.
        /// </summary>
        protected override RecordInfo _DeleteRecord(long recordID)
        {
            RecordInfo rInfo = null;
            try
            {
                var record = dbStoreMan.getRecord(recordID);
                // A returned record with a different ID counts as not found and nothing is
                // deleted.
                if (record.RecordID == recordID)
                {
                    var storage = dbStoreMan.getStorage(record.StorageID);

                    // The predicate selects the points of this record by storage alias and record
                    // ID.
                    string predicate = InfluxQueryHelper.BuildDeletePredicate(storage.Alias, recordID.ToString());

                    // Deletes over the whole range from the Unix epoch to now and waits for it, so
                    // metadata is removed only after the points are gone.
                    Client.GetDeleteApi()
                        .Delete(
                            new DeletePredicateRequest(start: DateTimeOffset.FromUnixTimeSeconds(0).DateTime,
                            stop: DateTime.Now,
                            predicate), Bucket, Org)
                        .Wait();

                    dbStoreMan.DeleteRecord(recordID);
                    rInfo = new RecordInfo(record.RecordID, record.RecordAlias, false, (uint)record.CycleTime,
                        new HistoricalRecordingInfo(storage.Topic, storage.Layout, storage.SystemID, storage.Alias,
                        storage.StreamType, storage.StorageID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                        storage.SystemIDAlias, storage.SystemSource, storage.LoggerStreamType), null);
                }
            }
            catch (HttpException influxhex)
            {
                // HTTP errors from InfluxDB are reported as connection errors; other errors are
                // only logged.
                this.OnStorageConnectionError(sender: this, message: $"Error in connection to InfluxDB while Delete Record [{recordID}]: {influxhex.Message}");
            }
            catch (Exception ex)
            {
                this.LogError(@"TwinCAT Analytics Storage Provider Delete Record: " + ex.Message, ex.StackTrace);
            }

            return rInfo;
        }

        #region Storecheck

        /// <summary>
        /// Store check step one: writes a single test point and records its timestamp in startTime
        /// for CanRead and CanDelete. Returns 0 on success, 1 on an error, 2 when the write did not
        /// complete within 5 s or did not succeed, 3 when the caller's token was cancelled.
        /// </summary>
        public override async Task<int> CanWrite(CancellationToken cancellationToken)  //0 - Success, 1 - Error
        {
            try
            {
                //Create Data Sample
                cancellationToken.ThrowIfCancellationRequested();
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Initializing test data samples...");

                var writeData = new ConcurrentBag<PointData>();

                cancellationToken.ThrowIfCancellationRequested();
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Creating Measurement: '" + this._testMeasurementName + @"'");
                PointData point = PointData.Measurement(this._testMeasurementName);

                cancellationToken.ThrowIfCancellationRequested();
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, @"Creating Tags: 'StoreCheckTest'-'StorecheckTestData'");
                point = point.Tag(this._tagName, this._tagDataName);

                cancellationToken.ThrowIfCancellationRequested();
                startTime = DateTime.Now;
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Setting Timestamp to: {startTime}");
                cancellationToken.ThrowIfCancellationRequested();
                // The point's timestamp is startTime with nanosecond precision, which keeps it
                // inside the range later queried and deleted.
                point = point.Timestamp(startTime, InfluxDB.Client.Api.Domain.WritePrecision.Ns);

                cancellationToken.ThrowIfCancellationRequested();
                // Random integer from 0 to 2499, stored as field "TestInt".
                var name = new Random().Next(2500);
                point = point.Field("TestInt", name);
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Adding datafield: {name.GetType().ToString()}={name}");

                cancellationToken.ThrowIfCancellationRequested();
                writeData.Add(point);

                cancellationToken.ThrowIfCancellationRequested();
                // Separate token so the write can be cancelled by the 5 s timeout independently of
                // the caller's token.
                CancellationTokenSource cts = new CancellationTokenSource();
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, @"Writing data...");
                Task timeoutTask = Task.Delay(5000);
                Task influxWriteTask = Client.GetWriteApiAsync().WritePointsAsync(writeData.ToList(), this.Bucket, this.Org, cts.Token);

                cancellationToken.ThrowIfCancellationRequested();
                if (await Task.WhenAny(timeoutTask, influxWriteTask).ConfigureAwait(false) == timeoutTask)
                {
                    cts.Cancel();
                }
                // A write that failed with an exception is not successfully completed and
                // therefore also gives 2.
                if (influxWriteTask.IsCompletedSuccessfully && !cts.IsCancellationRequested)
                {
                    return 0; //Success
                }
                return 2; //Canceled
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

        /// <summary>
        /// Store check step two: queries the test points written by CanWrite between startTime and
        /// now. Returns 0 when data was received and the query completed, 1 when the callbacks
        /// reported no data, 2 otherwise, 3 when cancelled.
        /// </summary>
        public override async Task<int> CanRead(CancellationToken cancellationToken)     //0 - Success, 1 - Error
        {
            endTime = DateTime.Now;
            // Times are written in round-trip ISO 8601 format; bucket, measurement and tag value
            // are quoted by InfluxQueryHelper.
            string flux = $@"from(bucket: {InfluxQueryHelper.QuoteStringLiteral(this.Bucket)})
						|> range(start: {startTime.ToString("o")}, stop:{endTime.ToString("o")})
						|> filter(fn: (r) => r._measurement == {InfluxQueryHelper.QuoteStringLiteral(this._testMeasurementName)} and r.{_tagName} == {InfluxQueryHelper.QuoteStringLiteral(this._tagDataName)}";

            // Closes the filter call, turns each field into a column per timestamp and sorts by
            // time ascending.
            flux += @")
						|> pivot(rowKey:[""_time""], columnKey: [""_field""], valueColumn: ""_value"")
						|> sort(columns: [""_time""], desc: false)";

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // OnNextItem runs per returned row, SendErrorUpdates on a query error and
                // ReadCompleted at the end; together they set the flags checked below.
                Task readTask = Client.GetQueryApi().QueryAsync(flux, OnNextItem, SendErrorUpdates, ReadCompleted, Org);
                await readTask;

                cancellationToken.ThrowIfCancellationRequested();

                if (readTask.IsCompletedSuccessfully && ReadSuccessfull && ReadDone)
                {
                    return 0;   //Success
                }
                else
                {
                    if (ReadErrorOccured)
                        return 1;
                    return 2;
                }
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
        /// <summary>
        /// Marks that at least one row came back and reports each of its columns as a status
        /// message.
        /// </summary>
        private void OnNextItem(FluxRecord fluxRecord)
        {
            if (fluxRecord == null)
                return;

            ReadDataReceived = true;
            OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Parsing read values:");
            foreach (var fluxColumn in fluxRecord.Values)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"{fluxColumn.Key}-{fluxColumn.Value}");
            }
        }

        /// <summary>
        /// Reports the error as a pending status message and clears the success flag;
        /// ReadErrorOccured is not set here.
        /// </summary>
        private void SendErrorUpdates(Exception ex)
        {
            ReadSuccessfull = false;
            OnStatusMessageReceived(DataStoreCheckStatus.Pending, "An error occurred while reading: " + ex.Message);
        }

        /// <summary>
        /// Decides the read result at query end: rows received means success; none means an error.
        /// ReadDataReceived is cleared afterwards for the next query.
        /// </summary>
        private void ReadCompleted()
        {
            if (ReadDataReceived)
            {
                ReadDone = true;
                ReadSuccessfull = true;
            }
            else
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Error, "No Data available for Record from Measurement " + this._testMeasurementName + " with id " + this._tagDataName);
                ReadSuccessfull = false;
                ReadErrorOccured = true;
            }
            ReadDataReceived = false;
        }

        /// <summary>
        /// Store check step three: deletes the test measurement between startTime from CanWrite and
        /// endTime from CanRead, so both must have run first. Returns 0 on success, 1 on an error,
        /// 3 when cancelled.
        /// </summary>
        public override async Task<int> CanDelete(CancellationToken cancellationToken)  //0 - Success, 1 - Error
        {
            // With a null value the predicate is built from the test measurement name alone.
            string deletePredicate = InfluxQueryHelper.BuildDeletePredicate(this._testMeasurementName, value: null);

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Trying to delete previous written data -> from measurement {this._testMeasurementName} from {startTime} to {endTime}");
                var deleteTask = Client.GetDeleteApi().Delete(new DeletePredicateRequest(start: startTime, stop: endTime, predicate: deletePredicate), this.Bucket, this.Org);
                await deleteTask;
                cancellationToken.ThrowIfCancellationRequested();
                if (deleteTask.IsCompletedSuccessfully)
                {
                    return 0;   //Success
                }
                else
                {
                    return 2;       //Canceled
                }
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

        /// <summary>
        /// Saves timestamps reported by a storage item to the metadata and raises a change notice
        /// for the record. Records with a negative ID are ignored.
        /// </summary>
        private void updateTimestamps(object sender, DataStorageItem_InfluxDB.InfluxUpdateTimestampEventArgs e)
        {
            if (e.Record.RecordID < 0)
            {
                return;
            }

            // Recreates and connects the manager when it is missing, e.g. after _Disconnect set it
            // to null while an item still reports.
            if (dbStoreMan == null)
            {
                dbStoreManBase = new InfluxDBStoreManager(StorageGuid.ToString());
                dbStoreMan.Connect();
            }

            var storage = dbStoreMan.getStorage(e.Record.StorageID);
            HistoricalRecordingInfo historicalInfo = new HistoricalRecordingInfo(storage.Topic, storage.Layout, storage.SystemID, storage.Alias, storage.StreamType, storage.StorageID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, storage.SystemIDAlias, storage.SystemSource, storage.LoggerStreamType);
            RecordInfo recordInfo = new RecordInfo(e.Record.RecordID, e.Record.RecordAlias, false, (uint)e.Record.CycleTime, historicalInfo, null);
            recordInfo.UpdateTimestamps(e.Record.StartTime, e.Record.EndTime, false);

            try
            {
                // A zero timestamp means no new value; -1 is passed for that side. Example: oldest
                // 0 and newest 500 give updateTimeStamp(id, 500, -1); both 0 write nothing.
                if (e.OldestTimestamp != 0)
                {
                    if (e.NewestTimestamp != 0)
                        dbStoreMan.updateTimeStamp(e.Record.RecordID, e.NewestTimestamp, e.OldestTimestamp);
                    else
                        dbStoreMan.updateTimeStamp(e.Record.RecordID, -1, e.OldestTimestamp);
                }
                else if (e.NewestTimestamp != 0)
                {
                    dbStoreMan.updateTimeStamp(e.Record.RecordID, e.NewestTimestamp, -1);
                }

                // The reported values, zeros included, replace the ones loaded from the record
                // above.
                recordInfo.UpdateTimestamps(e.OldestTimestamp, e.NewestTimestamp, false);
            }
            catch (Exception ex)
            {
                this.LogError($"UpdateTimestamps Record {recordInfo.RecordID} failed - {ex.Message}", string.Empty);
            }

            // Raised even when the update failed or wrote nothing.
            OnStoreChanges(recordInfo, RecordStatus.Changed);
        }
    }
}
