/*
 * Stores recorded streams as folders of files under FolderPath and keeps a database index of
 * storages, records and locations through an AlyDBStoreManager. _Connect has to run first: it
 * creates the root folder and the manager, and the browse, lookup and delete methods then call
 * that manager; _Disconnect drops it again. A new recording goes through
 * _InitializeNewStorageItem, which finds or adds a storage row, adds a record row, builds the
 * record folder from system ID alias or system ID, alias, record name and record ID, writes the
 * description and symbol files there, and hands the writer to a DataStorageItem_AnalyticsFile2.
 * When the manager reports a newly created database, RescanStore walks the folder tree, rebuilds
 * rows from the files it finds and reports the storages through OnStoreChanges. Deleting a record
 * removes its folder and row and then prunes empty parent folders upward.
 */
namespace TwinCAT.Analytics.StorageProvider.Storage.AlyFile
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using TwinCAT.Analytics.StorageProvider.ASP_Enum;
    using TwinCAT.Analytics.StorageProvider.Helper;
    using TwinCAT.Analytics.StorageProvider.Helper.Properties;
    using TwinCAT.Analytics.StorageProvider.Info;
    using TwinCAT.Analytics.StorageProvider.Settings;
    using TwinCAT.Analytics.StorageProvider.Storage.Settings;
    using TwinCAT.Analytics.StorageProvider.Storage.SQLiteHandling;
    using TwinCAT.IoT.Communication.PayLoad;
    using TwinCAT.IoT.Communication.Stream;
    using TwinCAT.IoT.DataBase;

    /// <summary>
    /// Store for analytics files on disk. The manager behind dbStoreMan exists only between
    /// _Connect and _Disconnect, and several members below call it without a null check, so they
    /// need a connected store.
    /// </summary>
    public class DataStore_AnalyticsFile2 : DataStore, IDataStore_AlyFile
    {
        /// <summary>
        /// Supplies folder count, file count and size for the count properties. Every constructor
        /// that takes a folder path creates it, but only _Connect starts it, and only when
        /// WithStoreWatcher is set.
        /// </summary>
        private AlyFileStoreWatcher storeWatcher;
        /// <summary>
        /// System ID given to rescanned record folders that have neither MetaData.xml nor a stored
        /// description in their files.
        /// </summary>
        private Guid UnknownAlyFileSystemID = Guid.Parse("53FAE9BF-03FA-48AC-81E7-74F042EEC6C2");

        #region CTR

        /// <summary>
        /// Sets only the base values; FolderPath, names and the watcher stay unset, so FolderCount,
        /// FileCount and Store_Size return 0.
        /// </summary>
        public DataStore_AnalyticsFile2(StorageUpdates storageUpdate)
          : base(storageUpdate, GetExecutingPath())
        { }

        /// <summary>
        /// Unpacks the settings object into the full constructor below.
        /// </summary>
        public DataStore_AnalyticsFile2(AlyFileStorageSettings settings, StorageUpdates storageUpdate)
          : this(settings.FolderPath, settings.StorageInfos.StorageName, settings.StorageInfos.StorageGUID, storageUpdate, settings.MaxWriteLen, settings.MinWritePeriodMs, settings.MaxDuration, settings.WithStoreWatcher, settings.FileSizeThresholdMB)
        { }

        /// <summary>
        /// Defaults when omitted: write length 2048, minimum write period 2000 ms, data duration
        /// 120, watcher off, file size threshold -1. The duration and threshold are passed
        /// unchanged to every storage item this store creates.
        /// </summary>
        public DataStore_AnalyticsFile2(string folderPath, string storagename, Guid storageGuid, StorageUpdates storageUpdate, long dataWriteLen = 2048, long minWritePeriodMs = 2000, int dataDuration = 120, bool withStoreWatcher = false, int fileSizeThresholdMB = -1)
          : base(storageUpdate, GetExecutingPath(), dataWriteLen, minWritePeriodMs)
        {
            StorageGuid = storageGuid;
            Storagename = storagename;
            FolderPath = folderPath;
            MaxDataDuration = dataDuration;
            FileSizeThresholdMB = fileSizeThresholdMB;
            WithStoreWatcher = withStoreWatcher;
            storeWatcher = new AlyFileStoreWatcher(FolderPath);
        }

        /// <summary>
        /// Folder of the running assembly, handed to the base constructor.
        /// </summary>
        protected static string GetExecutingPath()
          => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        #endregion CTR

        #region FieldsProperties

        /// <summary>
        /// Typed view of the base manager; null before _Connect and after _Disconnect.
        /// </summary>
        protected AlyDBStoreManager dbStoreMan
          => dbStoreManBase as AlyDBStoreManager;

        /// <summary>
        /// The setter accepts only an AlyDBStoreManager or null and throws InvalidCastException for
        /// anything else, so the cast in dbStoreMan gives null only when no manager is set.
        /// </summary>
        protected override IBaseStoreManager dbStoreManBase
        {
            get => base.dbStoreManBase;
            set
            {
                if (value is AlyDBStoreManager || value == null)
                {
                    base.dbStoreManBase = value;
                }
                else
                {
                    throw new InvalidCastException("BaseStoreManager must be of type AlyDBStoreManager or null.");
                }
            }
        }

        public bool WithStoreWatcher { get; set; }
        public string FolderPath { get; }
        /// <summary>
        /// Root folder that _Connect creates; the same value as FolderPath.
        /// </summary>
        private string ContainerPath => FolderPath;
        public int MaxDataDuration { get; }
        public int FileSizeThresholdMB { get; }

        /// <summary>
        /// These values come from the watcher and are 0 when none exists; CreateInfo reports them.
        /// </summary>
        public long FolderCount => storeWatcher is not null ? storeWatcher.FolderCount : 0;
        public long FileCount => storeWatcher is not null ? storeWatcher.FileCount : 0;
        public double Store_Size => storeWatcher is not null ? storeWatcher.FullSize : 0;

        #endregion FieldsProperties

        #region Overrides

        public override eStoreType StoreType => eStoreType.AnalyticsFile;
        /// <summary>
        /// Set only by the full constructor; the short constructor leaves both at their default
        /// values.
        /// </summary>
        public override string Storagename { get; }
        public override Guid StorageGuid { get; }

        protected override bool UseSystemIDAliasForAliasUniqueness => true;

        /// <summary>
        /// Copies this store's folder, names and limits into a new instance. An optional first
        /// argument sets WithStoreWatcher and has to be a bool, because the cast throws otherwise;
        /// with no arguments the watcher is off.
        /// </summary>
        protected override IDataStore _CreateNewInstance(params object[] args)
        {
            bool r = false;
            if (args.Length > 0)
            {
                r = (bool)args[0];
            }
            return new DataStore_AnalyticsFile2(
              FolderPath,
              Storagename, StorageGuid,
              StorageUpdate,
              MaxDataWriteLength, MinWritePeriodMs, MaxDataDuration,
              r, FileSizeThresholdMB);
        }

        /// <summary>
        /// Builds its settings from the GUID alone and keeps only StorageUpdate from this instance.
        /// </summary>
        protected override DataStore CreateNewInstance(Guid storageGuid)
        {
            return new DataStore_AnalyticsFile2(
              new AlyFileStorageSettings(storageGuid),
              StorageUpdate);
        }

        /// <summary>
        /// Returns null for any settings type other than AlyFileStorageSettings.
        /// </summary>
        public override DataStore CreateNewInstance(SlaveSettings_WithType settings, StorageUpdates storageUpdates)
        {
            DataStore r = null;
            if (settings is AlyFileStorageSettings alyFileSettings)
            {
                r = new DataStore_AnalyticsFile2(alyFileSettings, storageUpdates);
            }
            return r;
        }

        /// <summary>
        /// Creates the database rows and the record folder for a new recording and returns a writer
        /// item for it. On any failure it logs the message, rolls back a storage row that this call
        /// created, and returns null.
        /// </summary>
        protected override DataStorageItem _InitializeNewStorageItem(string topic, string alias, string recordName, TcIoTDevice_Desc deviceDesc, TcIoTStream_Desc desc, TcIoTSymbolStream symInfo)
        {
            long storageID = 0;
            bool newStore = false;

            try
            {
                // The layout is set from the symbol header hash before the lookup, so storages are
                // matched on the layout of the symbols actually being written.
                desc.Layout = symInfo.Header.Hash;

                // find store

                storageID = dbStoreMan.FindStorage(topic, desc.SystemID.ToString(), desc.Layout.ToString(), desc.DataSize, desc.IsEvtBsdStream ? HistoricalRecordingInfo.RecordingStreamType.EventbasedStream : HistoricalRecordingInfo.RecordingStreamType.CyclicStream, desc.StreamType, out newStore, alias, deviceDesc?.SystemIDAlias, desc.Source);
                MarkStorageCreatedIfNew(newStore, storageID);

                // record name
                long recordID = -1;
                // The per-storage auto ID is fetched only when the name contains {AutoID};
                // otherwise -1 goes to the wildcard replacer.
                if (recordName.Contains("{AutoID}"))
                {
                    recordID = dbStoreMan.GetRecordAutoID(storageID);
                }
                string alyRecordName = Wildcards.CheckAndReplace(recordName, recordID, topic, desc);
                // A true result from TrySanitizePathSegment logs a warning. The folder uses the
                // sanitized name, while AddRecord below stores the unsanitized alyRecordName. The
                // record folder is then FolderPath, the sanitized system ID alias or system ID,
                // the sanitized and possibly suffixed alias, and the record name; GetRecordingPath
                // is called with logWarning set so that changed parts are reported.
                if (AliasNameValidator.TrySanitizePathSegment(alyRecordName, out string sanitizedAlyRecordName))
                {
                    LogWarning(AliasNameValidator.BuildSanitizationWarning("record name", alyRecordName, sanitizedAlyRecordName));
                }
                // recording
                string recordPath = Path.Combine(GetRecordingPath(desc.SystemID.ToString(), deviceDesc?.SystemIDAlias, alias, storageID, true), sanitizedAlyRecordName);

                // A location row is looked up only for an address or for two non-zero coordinates;
                // otherwise locationID stays 0 and a LocationInfo with ID -1 is used. Example:
                // latitude 48.1 with longitude 0 and no address counts as no location.
                long locationID = 0;
                LocationInfo location;
                if ((deviceDesc is not null) && (deviceDesc.Location is not null))
                {
                    if (!String.IsNullOrEmpty(deviceDesc.Location.Address) || ((deviceDesc.Location.DD_Latitude != 0) && (deviceDesc.Location.DD_Longitude != 0)))
                    {
                        // location id
                        locationID = dbStoreMan.FindLocation(deviceDesc.Location.Address, deviceDesc.Location.DD_Latitude, deviceDesc.Location.DD_Longitude);
                        location = dbStoreMan.GetLocation(locationID);
                    }
                    else
                    {
                        location = new LocationInfo(-1);
                    }
                }
                else
                {
                    location = new LocationInfo(-1);
                }

                // Add new Record
                long dbRecordID = dbStoreMan.AddRecord(
                  recordPath,
                  alyRecordName,
                  (long)desc.CycleTime,
                  desc.DataSize,
                  storageID,
                  (int)desc.UtcTimeOffs,
                  locationID);

                // A returned ID of 0 counts as a failed insert. The throw goes to the catch below,
                // which rolls back a storage created in this call.
                if (dbRecordID == 0)
                {
                    throw new Exception("Error creating new Record in AlyFile Storage. ID was 0");
                }

                // The record ID becomes the last folder level, so two records with the same name
                // under one alias get separate folders.
                recordPath = Path.Combine(recordPath, dbRecordID.ToString());

                // The record path saved in the database is the writer's Folder, not recordPath.
                var fileWriter = new global::TwinCAT.IoT.Communication.File.TcIoTFileWriter(recordPath, symInfo, true);

                // Save Description in file
                fileWriter.WriteDescription(desc, "Analytics.tad");

                // Save symbols in file
                fileWriter.WriteSymbolFile(symInfo, "Analytics.tas");

                // update DB recordInfos
                AlyDBRecordInfo recordInfo = dbStoreMan.UpdateRecordPath(dbRecordID, fileWriter.Folder, false, false);
                // The record info handed to the item carries the full storage row.
                recordInfo.Storage = dbStoreMan.GetStorage(storageID);

                // update Location
                if ((location.Address is not null) || ((location.Latitude != 0) && (location.Longitude != 0)))
                {
                    // The same address-or-both-coordinates test as above decides whether the
                    // record info carries the location.
                    recordInfo.Location = location;
                }

                // The item gets the writer and record info together with this store's write
                // length, write period, duration and file size threshold.
                return new DataStorageItem_AnalyticsFile2(
                  fileWriter,
                  recordInfo,
                  MaxDataWriteLength, MinWritePeriodMs, MaxDataDuration,
                  StorageUpdate,
                  FileSizeThresholdMB);
            }
            catch (Exception e)
            {
                LogError($"Error initializing access to Storage Source: {e.Message}", "");
                // Only a storage created by this call is rolled back; a storage that FindStorage
                // found is left as it was.
                RollBackNewStorageIfNeeded(newStore, storageID);
                return null;
            }
        }

        /// <summary>
        /// Reopens a record that already exists so writing can continue. It loads the record with
        /// both GetRecord flags set, as GetDBRecordInfo does. Errors are logged with alias and
        /// historical ID, and the method then returns null.
        /// </summary>
        protected override DataStorageItem _InitializeExistingStorageItem(RecordInfo info)
        {
            try
            {
                return new DataStorageItem_AnalyticsFile2
                (dbStoreMan.GetRecord(info.RecordID, true, true),
                  MaxDataWriteLength, MinWritePeriodMs, MaxDataDuration, StorageUpdate, FileSizeThresholdMB);
            }
            catch (Exception e)
            {
                LogError($"TwinCAT Analytics Storage Provider Stores: AnalyticsFile InitializeExistingStorage: {info.HistoricalRecordingInfo.Alias}_{info.HistoricalRecordingInfo.HistoricalID.ToString()} {e.Message}", e.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Cancellation is checked only at the start. On first connect it creates the database
        /// manager; if the manager reports a newly created database, RescanStore is passed to
        /// StartRescan to rebuild the rows from the files, and the watcher starts if enabled. Later
        /// connects reuse the existing manager. Errors are logged at debug level and rethrown.
        /// </summary>
        protected override bool _Connect(CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!Directory.Exists(ContainerPath))
                {
                    Directory.CreateDirectory(ContainerPath);
                }
                if (dbStoreMan == null)
                {
                    dbStoreManBase = new AlyDBStoreManager(FolderPath, true);
                    if (dbStoreMan.NewCreated)
                    {
                        StartRescan(RescanStore);
                    }
                    if (WithStoreWatcher && storeWatcher is not null)
                    {
                        storeWatcher.StartWatch();
                    }
                }
                else
                {
                    dbStoreMan.Connect();
                }
                return true;
            }
            catch (Exception e)
            {
                LogDebug("AlyConnectError: " + e.Message, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Dropping the manager makes the next _Connect build a new one, which may trigger a rescan
        /// again. The watcher is stopped only when a manager existed.
        /// </summary>
        protected override void _Disconnect()
        {
            if (dbStoreMan != null)
            {
                dbStoreMan.Disconnect();
                dbStoreManBase = null;
                if (WithStoreWatcher && storeWatcher != null)
                {
                    storeWatcher.StopWatch();
                }
            }
        }

        /// <summary>
        /// Always reports true and touches neither the folder nor the database.
        /// </summary>
        public override Task<bool> CheckConnection()
          => Task<bool>.Run(() => true);

        /// <summary>
        /// A lazy iterator: nothing runs until it is enumerated, and the sequence is empty when the
        /// store is not connected.
        /// </summary>
        public override IEnumerable<HistoricalRecordingInfo> Browse()
        {
            if (dbStoreMan != null)
            {
                List<AlyDBStorageInfo> storages;
                try
                {
                    // The storages are copied inside the try because C# does not allow a yield
                    // return inside a try block that has a catch clause. This way a database error
                    // is logged and rethrown before any item is yielded.
                    storages = [.. dbStoreMan.GetStorages()];
                }
                catch (Exception e)
                {
                    LogDebug($" Error Browsing AlyData_{StorageGuid}:{e.Message.ToString()}");
                    throw;
                }
                foreach (var strg in storages)
                {
                    yield return new HistoricalRecordingInfo(
                      strg.Topic,
                      strg.Layout,
                      strg.SystemID,
                      strg.Alias,
                      strg.StreamType,
                      strg.ID,
                      HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                      strg.SystemIDAlias,
                      strg.SystemSource,
                      strg.LoggerStreamType);
                }
            }
        }

        /// <summary>
        /// Runs one CreateRecord per database record of the storage, in parallel. CreateRecord
        /// opens each record's files, returns null on read errors and deletes rows whose folder is
        /// gone, so those records are left out of the result.
        /// </summary>
        public override List<RecordInfo> BrowseRecords(HistoricalRecordingInfo info)
        {
            ConcurrentBag<RecordInfo> recordBag = new ConcurrentBag<RecordInfo>();

            List<AlyDBRecordInfo> sessions = [];
            sessions.AddRange(dbStoreMan.GetRecords(info.HistoricalID, false, false).ToList());

            Parallel.ForEach(sessions, (rec) =>
            {
                var session = CreateRecord(rec, info);
                if (session != null)
                {
                    recordBag.Add(session);
                }
            });

            List<RecordInfo> sortedList = recordBag.ToList();
            // The bag has no order, so the list is sorted by start timestamp ticks with nulls
            // first. Example: starts 300, null and 100 sort to null, 100, 300.
            sortedList.Sort((x, y) => x is null && y is null ? 0 : x is null ? -1 : y is null ? 1 : x.StartTimestampTicks.CompareTo(y.StartTimestampTicks));

            return sortedList;
        }

        /// <summary>
        /// This store returns null for sub-records.
        /// </summary>
        public override List<SubRecordInfo> BrowseSubRecords(RecordInfo info)
        {
            return null;
        }

        /// <summary>
        /// Builds the recording info from the storage attached to the first record of the given
        /// storage ID.
        /// </summary>
        public override HistoricalRecordingInfo GetRecording(long recordingID)
        {
            AlyDBRecordInfo rec = dbStoreMan.GetFirstRecordByStorageID(recordingID, true);

            return new HistoricalRecordingInfo(
              rec.Storage.Topic,
              rec.Storage.Layout,
              rec.Storage.SystemID,
              rec.Storage.Alias,
              rec.Storage.StreamType,
              rec.Storage.ID,
              HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
              rec.Storage.SystemIDAlias,
              rec.Storage.SystemSource,
              rec.Storage.LoggerStreamType);
        }

        public override long GetRecordCountByStorage(long storageID)
        {
            return dbStoreMan.GetRecordCount(storageID);
        }

        /// <summary>
        /// The second GetRecord argument is true only when storageInfo is null; the recording info
        /// is then built from the record's storage. Otherwise the caller's info is reused. Errors
        /// are logged and rethrown.
        /// </summary>
        public override RecordInfo GetRecordInfo(long recordID, HistoricalRecordingInfo storageInfo)
        {
            try
            {
                var dbRec = dbStoreMan.GetRecord(recordID, storageInfo is null, false);

                if (storageInfo is null)
                {
                    storageInfo = new HistoricalRecordingInfo(
                      dbRec.Storage.Topic,
                      dbRec.Storage.Layout,
                      dbRec.Storage.SystemID,
                      dbRec.Storage.Alias,
                      dbRec.Storage.StreamType,
                      dbRec.Storage.ID,
                      HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                      dbRec.Storage.SystemIDAlias,
                      dbRec.Storage.SystemSource,
                      dbRec.Storage.LoggerStreamType);
                }

                return CreateRecord(dbRec, storageInfo);
            }
            catch (Exception e)
            {
                LogDebug($" Error Browsing AlyData_{StorageGuid}:{e.Message.ToString()}");
                throw;
            }
        }

        /// <summary>
        /// Returns null when the store is not connected or when the storage lookup gives an ID of 0
        /// or less.
        /// </summary>
        public override HistoricalRecordingInfo GetHistoricalRecordingInfo(long recordingID)
        {
            try
            {
                if (dbStoreMan is not null)
                {
                    var strg = dbStoreMan.GetStorage(recordingID);
                    if (strg.ID > 0)
                    {
                        return new HistoricalRecordingInfo(
                          strg.Topic,
                          strg.Layout,
                          strg.SystemID,
                          strg.Alias,
                          strg.StreamType,
                          strg.ID,
                          HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                          strg.SystemIDAlias,
                          strg.SystemSource,
                          strg.LoggerStreamType);
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                LogDebug($" Error Browsing AlyData_{StorageGuid}:{e.Message.ToString()}");
                throw;
            }
        }

        /// <summary>
        /// Layout and data size come from the storage row and cycle time from its first record.
        /// When the store is not connected, all three are zero or default. Guid.Parse throws if the
        /// stored layout text is not a GUID.
        /// </summary>
        public override void GetHeader(HistoricalRecordingInfo recordingInfo, out Guid layout, out uint cycleTime, out uint dataSize)
        {
            if (dbStoreMan is null)
            {
                layout = default;
                cycleTime = 0;
                dataSize = 0;
                return;
            }
            var storageInfo = dbStoreMan.GetStorage(recordingInfo.HistoricalID);
            layout = Guid.Parse(storageInfo.Layout);

            var record = dbStoreMan.GetFirstRecordByStorageID(recordingInfo.HistoricalID);
            cycleTime = (uint)record.CycleTime;

            dataSize = (uint)storageInfo.DataSize;
        }

        /// <summary>
        /// Reads the location of the newest record that has one. The result is true only for a
        /// non-empty address or for two non-zero coordinates. When the store is not connected,
        /// address is null; when it is connected, address starts as empty.
        /// </summary>
        public override bool GetLocation(HistoricalRecordingInfo recordingInfo, out string address, out double longitude, out double latitude, out bool varyingRecordLocations)
        {
            if (dbStoreMan is null)
            {
                address = null;
                longitude = 0.0;
                latitude = 0.0;
                varyingRecordLocations = false;
                return false;
            }
            varyingRecordLocations = false;
            address = string.Empty;
            longitude = 0.0;
            latitude = 0.0;

            var storageInfo = dbStoreMan.GetStorage(recordingInfo.HistoricalID);
            // Ordering by descending ID and taking the first record with a location picks the most
            // recently added located record.
            var dbRecord = dbStoreMan.GetRecords(recordingInfo.HistoricalID, false, true)
              .OrderByDescending(r => r.ID)
              .FirstOrDefault(r => r.Location is not null);

            if (dbRecord.Location is not null)
            {
                address = dbRecord.Location.Address;
                longitude = dbRecord.Location.Longitude;
                latitude = dbRecord.Location.Latitude;
                return !string.IsNullOrEmpty(address) || ((longitude != 0.0) && (latitude != 0.0));
            }
            return false;
        }

        /// <summary>
        /// Returns null when FolderPath is empty. Otherwise the storage path is three directory
        /// levels above the first record's data path, so a data path A/B/C/D/E gives A/B.
        /// GetRecordingPath is the fallback when no usable record or path exists.
        /// </summary>
        public override TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo(HistoricalRecordingInfo recordingInfo)
        {
            if (string.IsNullOrEmpty(FolderPath))
            {
                return null;
            }
            string storagePath = null;
            AlyDBRecordInfo dbRecord = dbStoreMan.GetFirstRecordByStorageID(recordingInfo.HistoricalID);
            // Only a record with a positive ID and a non-empty data path is used.
            if (dbRecord.ID > 0 && !string.IsNullOrEmpty(dbRecord.DataPath))
            {
                string recordingPath = Path.GetDirectoryName(Path.GetDirectoryName(dbRecord.DataPath));
                if (!string.IsNullOrEmpty(recordingPath))
                {
                    storagePath = Path.GetDirectoryName(recordingPath);
                }
            }
            if (string.IsNullOrEmpty(storagePath))
            {
                storagePath = GetRecordingPath(recordingInfo.SystemID, recordingInfo.SystemIDAlias, recordingInfo.Alias, recordingInfo.HistoricalID);
            }
            return new AlyFileSpecificInfo() { StoragePath = storagePath };
        }

        /// <summary>
        /// Reads the whole Analytics.tas file of the storage's first record into buffer and throws
        /// when the storage has no record. FileShare.ReadWrite allows the read while another stream
        /// still has the file open for writing.
        /// </summary>
        public override void GetSymInfo(HistoricalRecordingInfo recordingInfo, out byte[] buffer)
        {
            string recordPath = "";
            var dbRecord = dbStoreMan.GetFirstRecordByStorageID(recordingInfo.HistoricalID);
            if (dbRecord.ID > 0)
            {
                recordPath = dbRecord.DataPath;
            }
            else
            {
                throw new Exception("No SymbolInfo found.");
            }

            using (var fileStream = new FileStream(Path.Combine(recordPath, "Analytics.tas"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                buffer = new byte[fileStream.Length];
                fileStream.Read(buffer, 0, buffer.Length);
            }
        }

        protected override void _DeleteHistoricalRecording(HistoricalRecordingInfo info)
        {
            // The IDs are copied into a list before any record is deleted. Each record's folder
            // and row go first, and the storage row is deleted last.
            foreach (long recordID in dbStoreMan.GetRecordIDs(info.HistoricalID).ToList())
            {
                deleteRecord(recordID);
            }
            dbStoreMan.DeleteStorage(info.HistoricalID);
        }

        /// <summary>
        /// Returns the deleted record's info, or null when GetRecord gives back a different ID; in
        /// that case nothing is deleted. The returned info is built from rec, which was read before
        /// the delete.
        /// </summary>
        protected override RecordInfo _DeleteRecord(long recordID)
        {
            var rec = dbStoreMan.GetRecord(recordID, true);
            if (rec.ID == recordID)
            {
                deleteRecord(recordID);
                return new RecordInfo(rec.ID, rec.Alias, false, (uint)rec.CycleTime,
                  new HistoricalRecordingInfo(
                    rec.Storage.Topic,
                    rec.Storage.Layout,
                    rec.Storage.SystemID,
                    rec.Storage.Alias,
                    rec.Storage.StreamType,
                    rec.Storage.ID,
                    HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                    rec.Storage.SystemIDAlias,
                    rec.Storage.SystemSource,
                    rec.Storage.LoggerStreamType),
                  null);
            }
            return null;
        }

        /// <summary>
        /// Loads the record with both GetRecord flags set, as _InitializeExistingStorageItem does.
        /// </summary>
        public AlyDBRecordInfo GetDBRecordInfo(RecordInfo info)
        {
            return dbStoreMan.GetRecord(info.RecordID, true, true);
        }

        /// <summary>
        /// Builds the recording info from the record's own storage and passes both to CreateRecord,
        /// which may return null.
        /// </summary>
        public RecordInfo GetRecordInfo(AlyDBRecordInfo dbRec, bool useLiveTimestamps = false)
        {
            var storageInfo = new HistoricalRecordingInfo(
            dbRec.Storage.Topic,
                    dbRec.Storage.Layout,
                    dbRec.Storage.SystemID,
                    dbRec.Storage.Alias,
                    dbRec.Storage.StreamType,
                    dbRec.Storage.ID,
                    HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                    dbRec.Storage.SystemIDAlias,
                    dbRec.Storage.SystemSource,
                    dbRec.Storage.LoggerStreamType) ;

            return CreateRecord(dbRec, storageInfo);
        }

        /// <summary>
        /// Data-based cleanup is added to the base modes, deletion runs in batches, and
        /// MaxDataDuration is reported as the longest blob duration.
        /// </summary>
        public override CleanupModeSupport SupportedModes => base.SupportedModes | CleanupModeSupport.DataBased;
        public override CleanupDeleteGranularity DeleteGranularity => CleanupDeleteGranularity.Batch;
        public override int MaxBlobDurationSeconds => MaxDataDuration;

        /// <summary>
        /// The size is formatted with three decimals and any comma is replaced by a dot, so 12.5
        /// under a comma-decimal culture gives 12,500 and then 12.500.
        /// </summary>
        protected override Dictionary<string, string> CreateInfo()
        {
            return new()
            {
                { "path", FolderPath },
                { "size_mb", Store_Size.ToString("0.000").Replace(",", ".") },
                { "folder", FolderCount.ToString() },
                { "files", FileCount.ToString() }
            };
        }

        /// <summary>
        /// All three access checks run against FolderPath with the base helpers.
        /// </summary>
        public override Task<int> CanWrite(CancellationToken cancellationToken) => CanWriteFolder(FolderPath, cancellationToken);
        public override Task<int> CanRead(CancellationToken cancellationToken) => CanReadFolder(FolderPath, cancellationToken);
        public override Task<int> CanDelete(CancellationToken cancellationToken) => CanDeleteFolder(FolderPath, cancellationToken);

        #endregion Overrides

        #region PrivateFunctions

        /// <summary>
        /// Adds a record row for a folder found during rescan. It reuses or creates the storage row
        /// but, unlike _InitializeNewStorageItem, writes no files and stores recordPath as given.
        /// Returns the new record ID from AddRecord.
        /// </summary>
        private long InitializeRescanStorage(string topic, string alias, string recordName, TcIoTDevice_Desc deviceDesc, TcIoTStream_Desc streamDesc, string recordPath)
        {
            // Check storages
            long storageID = dbStoreMan.FindStorage(topic, streamDesc.SystemID.ToString(), streamDesc.Layout.ToString(), streamDesc.DataSize, streamDesc.IsEvtBsdStream ? HistoricalRecordingInfo.RecordingStreamType.EventbasedStream : HistoricalRecordingInfo.RecordingStreamType.CyclicStream, streamDesc.StreamType, alias, deviceDesc.SystemIDAlias, streamDesc.Source);

            long locationID = 0;
            if ((deviceDesc is not null) && (deviceDesc.Location is not null))
            {
                if (!String.IsNullOrEmpty(deviceDesc.Location.Address) || ((deviceDesc.Location.DD_Latitude != 0) && (deviceDesc.Location.DD_Longitude != 0)))
                {
                  // location id
                  locationID = dbStoreMan.FindLocation(deviceDesc.Location.Address, deviceDesc.Location.DD_Latitude, deviceDesc.Location.DD_Longitude);
                }
            }
            // Add new Record
            return dbStoreMan.AddRecord(
              recordPath,
              recordName,
              (long)streamDesc.CycleTime,
              streamDesc.DataSize,
              storageID,
              (int)streamDesc.UtcTimeOffs,
              locationID);
        }

        /// <summary>
        /// Opens the record's data folder and feeds each stored record's start and end timestamps
        /// to UpdateTimestamps, in order of end timestamp. A read error is logged and gives null.
        /// When the folder no longer exists, the record row is deleted and null is returned, so
        /// browsing also removes rows for folders deleted from disk.
        /// </summary>
        private RecordInfo CreateRecord(AlyDBRecordInfo recInfo, HistoricalRecordingInfo storageInfo)
        {
            RecordInfo newSession = null;

            if (Directory.Exists(recInfo.DataPath))
            {
                // try to open logger
                using (TcIoTSqLiteFile file = new(recInfo.DataPath))
                {
                    try
                    {
                        newSession = new RecordInfo(recInfo.ID, recInfo.Alias, false, (uint)recInfo.CycleTime, storageInfo, recInfo.Location);

                        foreach (var r in file.Records.OrderBy(r => r.EndTimestamp))
                        {
                            newSession.UpdateTimestamps(r.StartTimestamp, r.EndTimestamp, false);
                        }
                    }
                    catch (Exception e)
                    {
                        LogError("TwinCAT Analytics Storage Provider Create Record: " + e.Message, e.StackTrace);
                        newSession = null;
                    }
                }
            }
            else
            {
                dbStoreMan.DeleteRecord(recInfo.ID);
            }
            return newSession;
        }

        /// <summary>
        /// A failed folder delete is logged and ignored. The row is deleted either way, and then
        /// empty folders are pruned, starting with the one that contained the data folder.
        /// </summary>
        private void deleteRecord(long recordID)
        {
            var rec = dbStoreMan.GetRecord(recordID);
            if (Directory.Exists(rec.DataPath))
            {
                try
                {
                    Directory.Delete(rec.DataPath, true);
                }
                catch (Exception e)
                {
                    LogError("TwinCAT Analytics Storage Provider Delete Record: " + e.Message, e.StackTrace);
                }
            }
            dbStoreMan.DeleteRecord(rec.ID);
            CheckEmptyFolder(Path.GetDirectoryName(rec.DataPath));
        }

        /// <summary>
        /// Walks upward, deleting each empty folder. It stops at a null path, at the first folder
        /// that still has entries, or when reading a folder throws. If deleting one folder fails,
        /// the parent still contains it and so ends the walk.
        /// </summary>
        private void CheckEmptyFolder(string path)
        {
            try
            {
                if (path != null)
                {
                    if (Directory.GetFileSystemEntries(path).Length == 0)
                    {
                        try
                        {
                            Directory.Delete(path, false);
                        }
                        catch (Exception e)
                        {
                            LogError("TwinCAT Analytics Storage Provider Delete Empty Folder: " + e.Message, e.StackTrace);
                        }
                        // After the folder is removed, the parent may now be empty, so the check
                        // repeats one level up.
                        CheckEmptyFolder(Path.GetDirectoryName(path));
                    }
                }
            }
            catch (Exception e)
            {
                LogError("TwinCAT Analytics Storage Provider Delete Empty Folder: " + e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// The folder name is the system ID alias if set, otherwise the system ID. Both parts are
        /// sanitized, and the base class compares the original and sanitized keys against other
        /// recordings through the two key builders below. The index it returns is applied to the
        /// sanitized alias as a suffix.
        /// </summary>
        private string GetRecordingPath(string systemID, string systemIDAlias, string alias, long historicalID, bool logWarning = false)
        {
            string folderName = !String.IsNullOrEmpty(systemIDAlias) ? systemIDAlias : systemID;
            AliasNameValidator.TrySanitizePathSegment(folderName, out string sanitizedFolderName);
            AliasNameValidator.TrySanitizePathSegment(alias, out string sanitizedAlias);

            string originalFolderPathKey = folderName + "/" + alias;
            string sanitizedFolderPathKey = sanitizedFolderName + "/" + sanitizedAlias;
            int disambiguationIndex = GetPathDisambiguationIndex(historicalID, originalFolderPathKey, sanitizedFolderPathKey, BuildOriginalFolderKey, BuildSanitizedFolderKey);
            sanitizedAlias = ApplyDisambiguationSuffix(sanitizedAlias, disambiguationIndex);

            // These comparisons run after the suffix is applied, so the alias warning is also
            // logged when only a suffix was added.
            if (logWarning)
            {
                if (!String.Equals(sanitizedFolderName, folderName, StringComparison.Ordinal))
                {
                    LogWarning(AliasNameValidator.BuildSanitizationWarning("system ID alias", folderName, sanitizedFolderName));
                }
                if (!String.Equals(sanitizedAlias, alias, StringComparison.Ordinal))
                {
                    LogWarning(AliasNameValidator.BuildSanitizationWarning("recording alias", alias, sanitizedAlias));
                }
            }

            return Path.Combine(FolderPath, sanitizedFolderName, sanitizedAlias);
        }

        /// <summary>
        /// Key made from the unsanitized names, in the same form as originalFolderPathKey in
        /// GetRecordingPath.
        /// </summary>
        private string BuildOriginalFolderKey(HistoricalRecordingInfo recording)
        {
            string folderName = !String.IsNullOrEmpty(recording.SystemIDAlias) ? recording.SystemIDAlias : recording.SystemID;
            return folderName + "/" + recording.Alias;
        }

        /// <summary>
        /// Key made from the sanitized names, in the same form as sanitizedFolderPathKey in
        /// GetRecordingPath.
        /// </summary>
        private string BuildSanitizedFolderKey(HistoricalRecordingInfo recording)
        {
            string folderName = !String.IsNullOrEmpty(recording.SystemIDAlias) ? recording.SystemIDAlias : recording.SystemID;
            AliasNameValidator.TrySanitizePathSegment(folderName, out string sanitizedFolderName);
            AliasNameValidator.TrySanitizePathSegment(recording.Alias, out string sanitizedAlias);
            return sanitizedFolderName + "/" + sanitizedAlias;
        }


        #region Rescan

        private void RescanStore()
        {
            LogDebug("TwinCAT Analytics Storage Provider Rescan Store...");
            // Nothing in this method cancels the token source, so the whole tree is walked before
            // the storage list is pushed to OnStoreChanges.
            CancellationTokenSource cts = new CancellationTokenSource();
            var information = new DirectoryInfo(FolderPath);

            Rescan_Browse(information, cts.Token);
            OnStoreChanges(Browse().ToList());
            LogDebug("TwinCAT Analytics Storage Provider Rescan Store...Done");
        }

        /// <summary>
        /// Works depth-first, handling subfolders before their parent. A folder counts as a record
        /// when it holds any .tas file. Its metadata comes from MetaData.xml in the parent folder
        /// when that file exists; otherwise from the description stored in the folder's files;
        /// otherwise from the first header and the symbol hash, with the fixed unknown system ID.
        /// </summary>
        private void Rescan_Browse(DirectoryInfo dirInfo, CancellationToken ct)
        {
            foreach (var dir in dirInfo.GetDirectories())
            {
                Rescan_Browse(dir, ct);
                if (ct.IsCancellationRequested)
                {
                    return;
                }
            }

            // Check for AlyRecords
            if (dirInfo.EnumerateFiles("*.tas").FirstOrDefault() != null)
            {
                try
                {
                    // MetaData.xml is looked for one level above the folder that holds the .tas
                    // file.
                    FileInfo metaData = dirInfo.Parent.EnumerateFiles("MetaData.xml").FirstOrDefault();

                    TcIoTDevice_Desc deviceDesc = new TcIoTDevice_Desc();
                    deviceDesc.SystemIDAlias = "";
                    deviceDesc.Location = new GeoData();

                    TcIoTStream_Desc streamDesc = new TcIoTStream_Desc();
                    streamDesc.Source = "";

                    string topic = string.Empty;

                    string stackID = string.Empty;
                    string streamID = string.Empty;
                    string logName = string.Empty;
                    string recordName = string.Empty;

                    // Without metadata, stackID, streamID and logName stay empty, so the topic
                    // becomes the fixed unknown-file topic and the alias is empty.
                    if (metaData == null)
                    {
                        using (var file = new TcIoTSqLiteFile(dirInfo.FullName, false))
                        {
                            if ((file.Description is not null) && file.Description.Description is not null)
                            {
                                streamDesc.Source = file.Description.Description.Source;
                                streamDesc.SystemID = file.Description.Description.SystemID;
                                streamDesc.CycleTime = file.Description.Description.CycleTime;
                                streamDesc.DataSize = file.Description.Description.DataSize;
                                streamDesc.Layout = file.Description.Description.Layout;
                                streamDesc.IsEvtBsdStream = file.Description.Description.IsEvtBsdStream;
                                streamDesc.StreamType = file.Description.Description.StreamType;
                            }
                            else
                            {
                                // Without a stored description, cycle time and data size come from
                                // the first header, and the layout comes from the symbol header
                                // hash.
                                var header = file.GetFirstHeader();

                                streamDesc.Source = "";
                                streamDesc.SystemID = UnknownAlyFileSystemID;
                                streamDesc.CycleTime = header.CycleTime;
                                streamDesc.DataSize = header.DataSize;
                                streamDesc.Layout = file.SymbolInfo.Header.Hash;
                            }
                        }
                    }
                    else
                    {
                        // Load logger meta data
                        var xmlDoc = new XmlDocument();
                        xmlDoc.Load(metaData.FullName);
                        // Only the direct children of the first ASP_MetaData element are read, and
                        // unknown elements are skipped. A malformed GUID or number throws into the
                        // catch below, which skips this folder.
                        foreach (XmlNode node in xmlDoc.SelectSingleNode("//ASP_MetaData").ChildNodes)
                        {
                            switch (node.Name)
                            {
                                case "StackID":
                                    stackID = node.InnerText;
                                    break;

                                case "StreamID":
                                    streamID = node.InnerText;
                                    break;

                                case "SystemID":
                                    streamDesc.SystemID = Guid.Parse(node.InnerText);
                                    break;

                                case "Layout":
                                    streamDesc.Layout = Guid.Parse(node.InnerText);
                                    break;

                                case "CycleTime":
                                    streamDesc.CycleTime = uint.Parse(node.InnerText);
                                    break;

                                case "DataSize":
                                    streamDesc.DataSize = uint.Parse(node.InnerText);
                                    break;

                                case "Alias":
                                    logName = node.InnerText;
                                    break;

                                case "RecordName":
                                    recordName = node.InnerText;
                                    break;

                                case "Address":
                                    deviceDesc.Location.Address = node.InnerText;
                                    break;

                                case "Latitude":
                                    deviceDesc.Location.Latitude = node.InnerText;
                                    break;

                                case "Longitude":
                                    deviceDesc.Location.Longitude = node.InnerText;
                                    break;

                                default:
                                    break;
                            }
                        }
                    }

                    // The fixed topic is used only when both IDs are blank. Trailing slashes are
                    // trimmed from the stack ID: StackID Plant/A/ with StreamID S1 gives
                    // Plant/A/S1, and an empty StackID with S1 gives /S1.
                    if (string.IsNullOrWhiteSpace(stackID) && string.IsNullOrWhiteSpace(streamID))
                    {
                        topic = "AnalyticsStorageProvider/UnknownAnalyticsFile";
                    }
                    else
                    {
                        topic = stackID.TrimEnd('/') + "/" + streamID;
                    }

                    // Falls back to the parent folder's name. Record(Run 5) gives Run 5: seven
                    // characters are cut and the trailing parentheses trimmed. Any other name
                    // gives Record.
                    if (string.IsNullOrWhiteSpace(recordName))
                    {
                        if (dirInfo.Parent.Name.StartsWith("Record("))
                        {
                            recordName = dirInfo.Parent.Name.Substring(7).TrimEnd(')');
                        }
                        else
                        {
                            recordName = "Record";
                        }
                    }

                    // The record path stored for a rescanned record is the folder that holds the
                    // .tas file itself.
                    InitializeRescanStorage(topic, logName, recordName, deviceDesc, streamDesc, dirInfo.FullName);
                }
                catch (Exception e)
                {
                    // An error skips only this folder; the walk has already handled the
                    // subfolders, and the caller goes on with the remaining sibling folders.
                    LogError("TwinCAT Analytics Storage Provider Rescan Store: " + e.Message, e.StackTrace);
                }
            }
        }

        #endregion Rescan

        #endregion PrivateFunctions
    }
}
