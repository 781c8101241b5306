/*
 * Stores recordings as folders of CSV data under a configured root folder and keeps a
 * CSVStoreManager index of storages, records and locations beside them. A new stream gets an index
 * entry first, then a folder built from sanitized system, alias and record names plus the new
 * record ID, where a TcIoTFileWriter writes description and symbol files before a
 * DataStorageItem_CSV takes over writing. Browse and info calls read the index, and record time
 * ranges come from opening each record folder. Connecting creates the root folder and the manager;
 * when the manager reports a freshly created index, a rescan rebuilds entries from folders holding
 * .tas files. Deleting removes record folders and index rows, then prunes parent folders upward
 * while they are empty.
 */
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
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.Analytics.StorageProvider.Storage.SQLiteHandling;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.File;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.DataBase;

namespace TwinCAT.Analytics.StorageProvider.Storage.CSV
{
    /// <summary>
    /// Data store whose index access goes through dbStoreMan; every member that calls dbStoreMan
    /// expects _Connect to have run first, because the manager is only created there.
    /// </summary>
    public class DataStore_CSV : DataStore, IDataStore_AlyFile
    {
        /// <summary>
        /// Fixed SystemID given to rescanned record folders that have neither a MetaData.xml file
        /// nor a description block in their data.
        /// </summary>
        Guid UnknownCSVSystemID = Guid.Parse("53FAE9BF-03FA-48AC-81E7-74F042EEC6C2");

        /// <summary>
        /// Settings stays unset with this constructor, so FolderPath yields null and StorageGuid
        /// and Storagename keep their defaults.
        /// </summary>
        public DataStore_CSV(StorageUpdates storageUpdate) : base(storageUpdate, GetExecutingPath())
        {

        }

        public DataStore_CSV(CsvStorageSettings settings, StorageUpdates storageUpdate) :
            this(settings, storageUpdate, settings.WithStoreWatcher)
        {
            
        }

        /// <summary>
        /// A MaxWriteLen of 0 is replaced by 2048, so 0 gives 2048 while 4096 is passed on as 4096;
        /// MinWritePeriodMs is passed through unchanged.
        /// </summary>
        public DataStore_CSV(CsvStorageSettings settings, StorageUpdates storageUpdate, bool withStoreWatcher) :
            base(storageUpdate, GetExecutingPath(), settings.MaxWriteLen != 0 ? settings.MaxWriteLen : 2048, settings.MinWritePeriodMs)
        {
            StorageGuid = settings.StorageInfos.StorageGUID;
            Storagename = settings.StorageInfos.StorageName;
            WithStoreWatcher = withStoreWatcher;
            this.Settings = settings;
        }

        protected static string GetExecutingPath()
        {
            // Directory of the executing assembly, passed to the base constructor as its path
            // argument.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Typed view of the base manager; because the setter below only accepts a CSVStoreManager
        /// or null, this cast yields null only when no manager is set.
        /// </summary>
        protected CSVStoreManager? dbStoreMan
        {
            get { return dbStoreManBase as CSVStoreManager; }
        }

        protected override IBaseStoreManager? dbStoreManBase
        {
            get { return base.dbStoreManBase; }
            // Guards the base slot so the typed dbStoreMan view can never hide a manager of
            // another type; anything else throws InvalidCastException.
            set
            {
                if (value is CSVStoreManager || value == null)
                {
                    base.dbStoreManBase = value;
                }
                else
                {
                    throw new InvalidCastException($"BaseStoreManager must be of type AlyDBStoreManager or null.");
                }
            }
        }


        public CsvStorageSettings Settings { get; }

        public bool WithStoreWatcher { get; set; }
        /// <summary>
        /// Null when Settings is null, which is the case after the storage-update-only constructor.
        /// </summary>
        public string? FolderPath { get => Settings?.FolderPath; }

        /// <summary>
        /// FolderCount, FileCount and Store_Size are fixed at zero, so CreateInfo always reports
        /// "0", "0" and "0.000" for them.
        /// </summary>
        public long FolderCount { get => 0; }

        public long FileCount { get => 0; }

        public double Store_Size { get => 0; }

        public override eStoreType StoreType { get => eStoreType.CSVFile; }

        public override string Storagename { get;}
        public override Guid StorageGuid { get; }
        protected override bool UseSystemIDAliasForAliasUniqueness => true;

        /// <summary>
        /// args[0], when present, must be a bool or the cast throws; empty args give a copy without
        /// the store watcher. The copy shares this instance's Settings object.
        /// </summary>
        protected override IDataStore _CreateNewInstance(params object[] args)
        {
            var withStoreWatcher = false;
            if (args.Length != 0)
            {
                withStoreWatcher = (bool)args[0];
            }
            return new DataStore_CSV(Settings, StorageUpdate, withStoreWatcher);
        }

        /// <summary>
        /// Builds settings from the GUID alone, so the watcher flag comes from those fresh settings
        /// and not from this instance.
        /// </summary>
        protected override DataStore CreateNewInstance(Guid storageGuid)
        {
            return new DataStore_CSV(new CsvStorageSettings(storageGuid), StorageUpdate);
        }

        /// <summary>
        /// Only CsvStorageSettings produce a store; any other settings type returns null.
        /// </summary>
        public override DataStore? CreateNewInstance(SlaveSettings_WithType settings, StorageUpdates storageUpdates)
        {
           if (settings is CsvStorageSettings csvSettings)
           {
                return new DataStore_CSV(csvSettings, storageUpdates);
           }
            return null;
        }

        /// <summary>
        /// Finds or creates the storage row, resolves the record name and folder, adds the record
        /// row, then creates the record folder with its .tad and .tas files and returns a writer
        /// bound to that record. On any exception it logs, rolls back a storage row created by this
        /// call and returns null.
        /// </summary>
        protected override DataStorageItem? _InitializeNewStorageItem(string topic, string alias, string recordName, TcIoTDevice_Desc deviceDesc,
            TcIoTStream_Desc desc, TcIoTSymbolStream symInfo)
        {
            long analyticsDevID = 0;
            bool wasNewStorage = false;
            try
            {
                // The layout is taken from the symbol header hash before FindStorage, so storages
                // are matched on the actual symbol layout and not on a value supplied by the
                // caller.
                desc.Layout = symInfo.Header.Hash;

                // wasNewStorage is declared outside the try so the catch block knows whether this
                // call created the storage row and must roll it back.
                analyticsDevID = dbStoreMan.FindStorage(topic, desc.SystemID.ToString(), desc.Layout.ToString(), desc.DataSize, desc.IsEvtBsdStream ? HistoricalRecordingInfo.RecordingStreamType.EventbasedStream : HistoricalRecordingInfo.RecordingStreamType.CyclicStream, desc.StreamType, out wasNewStorage, alias, deviceDesc?.SystemIDAlias, desc.Source);
                MarkStorageCreatedIfNew(wasNewStorage, analyticsDevID);

                long recID = -1;
                // An auto ID is only fetched from the index when the name holds the {AutoID}
                // placeholder; otherwise -1 is passed to the wildcard replacement.
                if (recordName.Contains("{AutoID}"))
                {
                    recID = dbStoreMan.GetRecordAutoID(analyticsDevID);
                }
                var recordNameRaw = Wildcards.CheckAndReplace(recordName, recID, topic, desc);
                // When sanitizing changes the name a warning is logged; the raw name is still
                // stored in the index, while the sanitized one becomes the folder name.
                if (AliasNameValidator.TrySanitizePathSegment(recordNameRaw, out var sanitizedRecordName))
                {
                    LogWarning(AliasNameValidator.BuildSanitizationWarning("record name", recordNameRaw, sanitizedRecordName));
                }
                // Passing true makes GetRecordingPath log warnings for sanitized system and alias
                // folder names as well.
                var tmpPath = Path.Combine(GetRecordingPath(desc.SystemID.ToString(), deviceDesc?.SystemIDAlias, alias, analyticsDevID, true), sanitizedRecordName);

                long locID = 0;
                LocationInfo location;
                // A location is looked up only if there is an address or both coordinates are
                // non-zero; for example latitude 0 with longitude 8.5 and no address skips the
                // lookup, leaving locID 0 and a placeholder LocationInfo with ID -1.
                if (deviceDesc != null && deviceDesc.Location != null && (!String.IsNullOrEmpty(deviceDesc.Location.Address) ||
                deviceDesc.Location.DD_Latitude != 0d && deviceDesc.Location.DD_Longitude != 0d))
                {
                    locID = dbStoreMan.FindLocation(deviceDesc.Location.Address, deviceDesc.Location.DD_Latitude, deviceDesc.Location.DD_Longitude);
                    location = dbStoreMan.GetLocation(locID);
                }
                else
                {
                    location = new LocationInfo(-1);
                }

                // The record row is added with the folder path before its ID exists; the ID is
                // then appended and the final folder is written back below.
                long analyticsRecID = dbStoreMan.AddRecord(tmpPath, recordNameRaw, (long)desc.CycleTime, desc.DataSize, analyticsDevID, desc.UtcTimeOffs, locID);
                
                // Each record gets its own subfolder named by its index ID, e.g. record 17 under
                // the record-name folder becomes a folder named 17.
                tmpPath = Path.Combine(tmpPath, analyticsRecID.ToString());

                // Creates the record folder and writes Analytics.tad and Analytics.tas; GetSymInfo
                // later reads Analytics.tas back from the record's DataPath.
                TcIoTFileWriter iotFile = new TcIoTFileWriter(tmpPath, symInfo, true);
                iotFile.WriteDescription(desc, "Analytics.tad");
                iotFile.WriteSymbolFile(symInfo, "Analytics.tas");

                // Stores the folder the writer actually uses, so later lookups by DataPath hit the
                // real files.
                var analyticsRec = dbStoreMan.UpdateRecordPath(analyticsRecID, iotFile.Folder);
                analyticsRec.Storage = dbStoreMan.GetStorage(analyticsDevID);
                // The location is attached only if it carries an address or both coordinates are
                // non-zero, the same rule used for the lookup above.
                if (location.Address != null || location.Latitude != 0d && location.Longitude != 0d)
                {
                    analyticsRec.Location = location;
                }

                var streamWriter = new DataStorageItem_CSV(iotFile, symInfo, analyticsRec, Settings, MaxDataWriteLength, MinWritePeriodMs, StorageUpdate);
                // Settings.MaxDuration caps the time range per file; MaxBlobDurationSeconds
                // reports the same value.
                streamWriter.MaxTimeRangePerFileInSek = Settings.MaxDuration;
                return streamWriter;
            }
            catch (Exception e)
            {
                LogError("Error initializing access to Storage Source: " + e.Message, "");

                RollBackNewStorageIfNeeded(wasNewStorage, analyticsDevID);
                return null;
            }
        }

        /// <summary>
        /// Reopens a record known to the index: loads its row, attaches storage and, if present,
        /// location from the index, and wraps it in a writer configured like a new one. Errors are
        /// logged with alias and storage ID, and null is returned.
        /// </summary>
        protected override DataStorageItem? _InitializeExistingStorageItem(RecordInfo info)
        {
            try
            {
                var record = dbStoreMan.GetRecord(info.RecordID);
                record.Storage = dbStoreMan.GetStorage(info.HistoricalRecordingInfo.HistoricalID);
                if(info.LocationInfo != null)
                {
                    record.Location = dbStoreMan.GetLocation(info.LocationInfo.ID);
                }

                var streamWriter = new DataStorageItem_CSV(record, Settings, MaxDataWriteLength, MinWritePeriodMs, StorageUpdate);
                streamWriter.MaxTimeRangePerFileInSek = Settings.MaxDuration;
                return streamWriter;
            }
            catch (Exception e)
            {
                LogError("TwinCAT Analytics Storage Provider Stores: AnalyticsFile InitializeExistingStorage: " + info.HistoricalRecordingInfo.Alias + "_" + info.HistoricalRecordingInfo.HistoricalID.ToString() + " " + e.Message, e.StackTrace);
            }
            return null;
        }

        protected override bool _Connect(CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation is checked once before any filesystem or index work; later steps do
                // not observe the token.
                cancellationToken.ThrowIfCancellationRequested();
                if (!Directory.Exists(Settings.FolderPath))
                {
                    Directory.CreateDirectory(Settings.FolderPath);
                }
                
                // The first connect creates the manager; if it reports a newly created index, the
                // existing folders are rescanned to rebuild storages and records from disk.
                if (dbStoreMan == null)
                {
                    dbStoreManBase = new CSVStoreManager(FolderPath, true);
                    if (dbStoreMan.NewCreated)
                    {
                        StartRescan(RescanStore);
                    }
                }
                else
                {
                    // After a disconnect the manager is null again, so this branch applies only
                    // when a manager is still held.
                    dbStoreMan.Connect();
                }

                return true;
            }
            catch (Exception e)
            {
                // Logged at debug level and rethrown, so the caller still sees the failure.
                LogDebug("CSV-ConnectError: " + e.Message, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Dropping the manager makes the next _Connect construct a new one, which may again
        /// trigger a rescan if it reports a new index.
        /// </summary>
        protected override void _Disconnect()
        {
            if (dbStoreMan != null)
            {
                dbStoreMan.Disconnect();
                dbStoreManBase = null;
            }
        }

        /// <summary>
        /// Always reports true without touching the folder or the index.
        /// </summary>
        public override Task<bool> CheckConnection()
        {
            return Task.Run(() => { return true; });
        }

        /// <summary>
        /// Iterator method: it runs only when enumerated and yields nothing while no manager is
        /// set. The storages are copied to a list first, so an index error is logged and rethrown
        /// before any item is yielded.
        /// </summary>
        public override IEnumerable<HistoricalRecordingInfo> Browse()
        {
            if (dbStoreMan != null)
            {
                List<CsvDBStorageInfo> allVirtualStorges;
                try
                {
                    allVirtualStorges = dbStoreMan.GetStorages().ToList();
                }
                catch (Exception e)
                {
                    LogDebug($" Error Browsing CsvData_{StorageGuid}:{e.Message.ToString()}", "");
                    throw;
                }
                foreach (CsvDBStorageInfo item in allVirtualStorges)
                {
                    yield return new HistoricalRecordingInfo(
                        item.Topic, item.Layout, item.SystemID,
                        item.Alias, item.StreamType, item.ID, 0, item.SystemIDAlias, item.SystemSource, item.LoggerStreamType
                    );
                }
            }
        }

        /// <summary>
        /// Builds RecordInfos in parallel because CreateRecord opens each record folder; records
        /// whose folder is missing have their row deleted and are left out, and the results are
        /// sorted by start time.
        /// </summary>
        public override List<RecordInfo> BrowseRecords(HistoricalRecordingInfo info)
        {
            ConcurrentBag<RecordInfo> recordBag = new ConcurrentBag<RecordInfo>();
            List<CsvDBRecordInfo> allVirtualRecords = new List<CsvDBRecordInfo>();
            allVirtualRecords.AddRange(dbStoreMan.GetRecords(info.HistoricalID).ToList());
            Parallel.ForEach(allVirtualRecords, rec =>
            {
                var recordInfo = CreateRecord(rec);
                if (recordInfo != null)
                {
                    recordBag.Add(recordInfo);
                }
            });
            var recs = recordBag.ToList();
            // Orders by StartTimestampTicks ascending with nulls first, although null entries are
            // already kept out of the bag.
            recs.Sort(delegate (RecordInfo x, RecordInfo y)
            {
                if (x == null && y == null) return 0;
                else if (x == null) return -1;
                else if (y == null) return 1;
                else return x.StartTimestampTicks.CompareTo(y.StartTimestampTicks);
            });
            return recs;
        }

        /// <summary>
        /// Sub-records are not provided by this store; callers receive null.
        /// </summary>
        public override List<SubRecordInfo> BrowseSubRecords(RecordInfo info)
        {
            return null;
        }

        /// <summary>
        /// Unlike GetHistoricalRecordingInfo, this builds an info from whatever the index returns
        /// without checking its ID.
        /// </summary>
        public override HistoricalRecordingInfo GetRecording(long recordingID)
        {
            var histVirtDevice = dbStoreMan.GetStorage(recordingID);
            return new HistoricalRecordingInfo(
                histVirtDevice.Topic, histVirtDevice.Layout, histVirtDevice.SystemID,
                histVirtDevice.Alias, histVirtDevice.StreamType, histVirtDevice.ID, 0, histVirtDevice.SystemIDAlias, histVirtDevice.SystemSource, histVirtDevice.LoggerStreamType
            );
        }

        public override long GetRecordCountByStorage(long storageID)
        {
            return dbStoreMan.GetRecordCount(storageID);
        }

        /// <summary>
        /// Goes through CreateRecord, so a record whose folder no longer exists has its row deleted
        /// and yields null; the passed recording info is not used.
        /// </summary>
        public override RecordInfo GetRecordInfo(long recordID, HistoricalRecordingInfo histRecordingInfo)
        {
            var record = dbStoreMan.GetRecord(recordID);
            return GetRecordInfo(record);
        }

        /// <summary>
        /// Returns null unless the index returns a storage with a positive ID.
        /// </summary>
        public override HistoricalRecordingInfo GetHistoricalRecordingInfo(long recordingID)
        {
            var histVirtDevice = dbStoreMan.GetStorage(recordingID);
            return histVirtDevice.ID > 0 ? new HistoricalRecordingInfo(
                histVirtDevice.Topic, histVirtDevice.Layout, histVirtDevice.SystemID,
                histVirtDevice.Alias, histVirtDevice.StreamType, histVirtDevice.ID, 0, histVirtDevice.SystemIDAlias, histVirtDevice.SystemSource, histVirtDevice.LoggerStreamType
            ) : null;
        }

        /// <summary>
        /// Layout and data size come from the storage row, while the cycle time is taken from the
        /// first record the index returns for that storage.
        /// </summary>
        public override void GetHeader(HistoricalRecordingInfo recordingInfo, out Guid layout, out uint cycleTime, out uint dataSize)
        {
            var histVirtDevice = dbStoreMan.GetStorage(recordingInfo.HistoricalID);
            var allVirtualRecords = dbStoreMan.GetRecords(recordingInfo.HistoricalID);
            layout = Guid.Parse(histVirtDevice.Layout);
            cycleTime = (uint)allVirtualRecords.FirstOrDefault().CycleTime;
            dataSize = (uint)histVirtDevice.DataSize;
        }

        /// <summary>
        /// Uses the newest record (highest ID) that has a location, and returns true only for a
        /// non-empty address or two non-zero coordinates; for example latitude 0 with longitude 8.5
        /// and no address returns false but still sets the out values.
        /// </summary>
        public override bool GetLocation(HistoricalRecordingInfo recordingInfo, out string address, out double longitude, out double latitude, out bool varyingRecordLocations)
        {
            address = String.Empty;
            longitude = 0;
            latitude = 0;
            varyingRecordLocations = false;
            var histVirtDevice = dbStoreMan.GetStorage(recordingInfo.HistoricalID);
            var allVirtualRecords = dbStoreMan.GetRecords(recordingInfo.HistoricalID).OrderByDescending(r => r.ID);
            var locRec = allVirtualRecords.FirstOrDefault(r => r.Location is not null);
            if (locRec.Location != null)
            {
                address = locRec.Location.Address;
                longitude = locRec.Location.Longitude;
                latitude = locRec.Location.Latitude;
                return !String.IsNullOrEmpty(address) || longitude != 0d && latitude != 0d;
            }
            return false;
        }

        /// <summary>
        /// Returns null when no root folder is configured. Otherwise the storage path is three
        /// directory levels above the lowest-ID record's DataPath, falling back to the path
        /// GetRecordingPath computes when no usable record path exists.
        /// </summary>
        public override TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo(HistoricalRecordingInfo recordingInfo)
        {
            if (String.IsNullOrEmpty(FolderPath))
            {
                return null;
            }

            string storagePath = null;
            var firstRecord = dbStoreMan.GetRecords(recordingInfo.HistoricalID)
                .OrderBy(r => r.ID)
                .FirstOrDefault();
            if (firstRecord.ID > 0 && !String.IsNullOrEmpty(firstRecord.DataPath))
            {
                var recordPath = Path.GetDirectoryName(Path.GetDirectoryName(firstRecord.DataPath));
                if (!String.IsNullOrEmpty(recordPath))
                {
                    storagePath = Path.GetDirectoryName(recordPath);
                }
            }

            if (String.IsNullOrEmpty(storagePath))
            {
                storagePath = GetRecordingPath(recordingInfo.SystemID, recordingInfo.SystemIDAlias, recordingInfo.Alias, recordingInfo.HistoricalID);
            }

            return new CSVSpecificInfo()
            {
                StoragePath = storagePath
            };
        }

        /// <summary>
        /// Reads Analytics.tas from the first record's folder into a new buffer; with no records
        /// the path is just the file name, resolved against the process's current directory.
        /// </summary>
        public override void GetSymInfo(HistoricalRecordingInfo recordingInfo, out byte[] buffer)
        {
            string firstPath = "";
            var recs = dbStoreMan.GetRecords(recordingInfo.HistoricalID);
            if (recs.Any())
            {
                firstPath = recs.First().DataPath;
            }

            // FileShare.ReadWrite lets the symbol file be read while a writer still has it open.
            using (FileStream fs = new FileStream(Path.Combine(firstPath, "Analytics.tas"),
           FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                //read binary file
                buffer = new byte[fs.Length];
                fs.Read(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// The record list is copied before the loop because each deletion changes the index; the
        /// storage row goes last, after all of its records.
        /// </summary>
        protected override void _DeleteHistoricalRecording(HistoricalRecordingInfo info)
        {
            foreach (var item in dbStoreMan.GetRecords(info.HistoricalID).ToList())
            {
                _deleteRecord(item);
            }

            dbStoreMan.DeleteStorage(info.HistoricalID);
        }

        /// <summary>
        /// Returns null when the index returns a record whose ID differs from the one requested.
        /// The returned RecordInfo is built from the deleted row and carries no location.
        /// </summary>
        protected override RecordInfo _DeleteRecord(long recordID)
        {

            var rec = dbStoreMan.GetRecord(recordID);
            if (rec.ID == recordID)
            {
                _deleteRecord(rec);

                HistoricalRecordingInfo histInfo = new HistoricalRecordingInfo(
                    rec.Storage.Topic, rec.Storage.Layout, rec.Storage.SystemID,
                    rec.Storage.Alias, rec.Storage.StreamType, rec.Storage.ID, 0, rec.Storage.SystemIDAlias, rec.Storage.SystemSource, rec.Storage.LoggerStreamType);

                return new RecordInfo(rec.ID, rec.Alias, false, (uint)rec.CycleTime, histInfo, null);
            }
            return null;
        }

        private CsvDBRecordInfo GetDBRecordInfo(RecordInfo info)
        {
            return dbStoreMan.GetRecord(info.RecordID);
        }

        public RecordInfo GetRecordInfo(CsvDBRecordInfo dbRec)
        {
            return CreateRecord(dbRec);
        }

        /// <summary>
        /// Adds data-based cleanup to whatever cleanup modes the base class supports.
        /// </summary>
        public override CleanupModeSupport SupportedModes => base.SupportedModes | CleanupModeSupport.DataBased;

        public override CleanupDeleteGranularity DeleteGranularity => CleanupDeleteGranularity.Batch;

        public override int MaxBlobDurationSeconds => Settings.MaxDuration;

        /// <summary>
        /// Write, read and delete checks all run against the configured root folder.
        /// </summary>
        public override Task<int> CanWrite(CancellationToken cancellationToken) => CanWriteFolder(FolderPath, cancellationToken);
        public override Task<int> CanRead(CancellationToken cancellationToken) => CanReadFolder(FolderPath, cancellationToken);
        public override Task<int> CanDelete(CancellationToken cancellationToken) => CanDeleteFolder(FolderPath, cancellationToken);

        /// <summary>
        /// Sizes are formatted with three decimals and any comma becomes a dot, so under a
        /// comma-decimal culture "0,000" becomes "0.000".
        /// </summary>
        protected override Dictionary<string, string> CreateInfo()
        {
            return new Dictionary<string, string>
            {
                { "path", FolderPath },
                { "size_mb", Store_Size.ToString("0.000").Replace(",", ".") },
                { "folder", FolderCount.ToString() },
                { "files", FileCount.ToString() },
            };
        }

        /// <summary>
        /// Rescan counterpart of _InitializeNewStorageItem: finds or creates the storage and an
        /// optional location, then adds a record whose DataPath is the existing folder, without
        /// creating files or tracking new storages for rollback. It returns the new record ID.
        /// </summary>
        private long InitializeRescanStorage(string topic, string alias, string recordName, TcIoTDevice_Desc deviceDesc,
            TcIoTStream_Desc streamDesc, string recordPath)
        {
            var analyticsDevID = dbStoreMan.FindStorage(topic, streamDesc.SystemID.ToString(), streamDesc.Layout.ToString(), streamDesc.DataSize,
                streamDesc.IsEvtBsdStream ? HistoricalRecordingInfo.RecordingStreamType.EventbasedStream : HistoricalRecordingInfo.RecordingStreamType.CyclicStream, 
                streamDesc.StreamType, alias, deviceDesc.SystemIDAlias, streamDesc.Source);

            long locID = 0;
            if (deviceDesc != null && deviceDesc.Location != null && (!String.IsNullOrEmpty(deviceDesc.Location.Address) ||
                deviceDesc.Location.DD_Latitude != 0d && deviceDesc.Location.DD_Longitude != 0d))
            {
                locID = dbStoreMan.FindLocation(deviceDesc.Location.Address, deviceDesc.Location.DD_Latitude, deviceDesc.Location.DD_Longitude);
            }

            return dbStoreMan.AddRecord(recordPath, recordName, (long)streamDesc.CycleTime, streamDesc.DataSize, analyticsDevID, streamDesc.UtcTimeOffs, locID);
        }

        /// <summary>
        /// Returns a RecordInfo whose time range is widened by every record found in the folder's
        /// CSV data, visited in end-timestamp order. If the folder is missing, the index row is
        /// deleted and null is returned; read errors are logged and also give null.
        /// </summary>
        private RecordInfo CreateRecord(CsvDBRecordInfo recInfo)
        {
            RecordInfo info = null;
            if (Directory.Exists(recInfo.DataPath))
            {
                using (TcIoTSqLiteFile slffile = new TcIoTSqLiteFile(recInfo.DataPath, true, false, -1, TcIoTFile_DataFileType.CSV))
                {
                    try
                    {
                        HistoricalRecordingInfo histInfo = new HistoricalRecordingInfo(recInfo.Storage.Topic, recInfo.Storage.Layout, recInfo.Storage.SystemID, recInfo.Storage.Alias,
                            recInfo.Storage.StreamType, recInfo.Storage.ID, 0, recInfo.Storage.SystemIDAlias, recInfo.Storage.SystemSource, recInfo.Storage.LoggerStreamType);

                        info = new RecordInfo(recInfo.ID, recInfo.Alias, false, (uint)recInfo.CycleTime, histInfo, recInfo.Location);
                        foreach (var rec in slffile.Records.OrderBy(r => r.EndTimestamp))
                        {
                            info.UpdateTimestamps(rec.StartTimestamp, rec.EndTimestamp, false);
                        }
                    }
                    catch (Exception e)
                    {
                        LogError("TwinCAT Analytics Storage Provider Create Record: " + e.Message, e.StackTrace);
                        info = null;
                    }
                }
            }
            else
            {
                dbStoreMan.DeleteRecord(recInfo.ID);
            }
            return info;
        }

        /// <summary>
        /// A failed recursive folder delete is only logged, and the index row is removed either
        /// way. Pruning then starts at the parent of the record folder.
        /// </summary>
        private void _deleteRecord(CsvDBRecordInfo recInfo)
        {
            if (Directory.Exists(recInfo.DataPath))
            {
                try
                {
                    Directory.Delete(recInfo.DataPath, true);
                }
                catch (Exception e)
                {
                    LogError("TwinCAT Analytics Storage Provider Delete Record: " + e.Message, e.StackTrace);
                }
            }
            dbStoreMan.DeleteRecord(recInfo.ID);
            CheckEmptyFolder(Path.GetDirectoryName(recInfo.DataPath));
        }

        /// <summary>
        /// Builds root/systemFolder/aliasFolder, where systemFolder is the system ID alias when set
        /// and the system ID otherwise. Both segments are sanitized, and a disambiguation index
        /// from the base class is applied as a suffix to the alias folder. Original and sanitized
        /// keys are compared so that distinct recordings whose names sanitize to the same folder
        /// can be told apart.
        /// </summary>
        private string GetRecordingPath(string systemID, string systemIDAlias, string alias, long historicalID, bool logWarning = false)
        {
            var baseFolderName = !String.IsNullOrEmpty(systemIDAlias) ? systemIDAlias : systemID;
            AliasNameValidator.TrySanitizePathSegment(baseFolderName, out var sanitizedDriveFolderName);
            AliasNameValidator.TrySanitizePathSegment(alias, out var sanitizedRecordingFolderName);

            // These keys must be built exactly like BuildOriginalFolderKey and
            // BuildSanitizedFolderKey, which compute the same keys for other recordings in the
            // comparison.
            var originalPathKey = baseFolderName + "/" + alias;
            var sanitizedPathKey = sanitizedDriveFolderName + "/" + sanitizedRecordingFolderName;
            var disambiguationIndex = GetPathDisambiguationIndex(
                historicalID,
                originalPathKey,
                sanitizedPathKey,
                BuildOriginalFolderKey,
                BuildSanitizedFolderKey);
            sanitizedRecordingFolderName = ApplyDisambiguationSuffix(sanitizedRecordingFolderName, disambiguationIndex);

            if (logWarning)
            {
                if (!string.Equals(sanitizedDriveFolderName, baseFolderName, StringComparison.Ordinal))
                {
                    LogWarning(AliasNameValidator.BuildSanitizationWarning("system ID alias", baseFolderName, sanitizedDriveFolderName));
                }
                // The sanitized alias is compared after the suffix is applied, so a disambiguation
                // suffix alone also produces a warning.
                if (!string.Equals(sanitizedRecordingFolderName, alias, StringComparison.Ordinal))
                {
                    LogWarning(AliasNameValidator.BuildSanitizationWarning("recording alias", alias, sanitizedRecordingFolderName));
                }
            }

            return Path.Combine(FolderPath, sanitizedDriveFolderName, sanitizedRecordingFolderName);
        }

        /// <summary>
        /// Same alias-or-system-ID choice and "/" join as originalPathKey in GetRecordingPath.
        /// </summary>
        private string BuildOriginalFolderKey(HistoricalRecordingInfo recording)
        {
            return (!String.IsNullOrEmpty(recording.SystemIDAlias) ? recording.SystemIDAlias : recording.SystemID) + "/" + recording.Alias;
        }

        /// <summary>
        /// Same sanitizing steps as sanitizedPathKey in GetRecordingPath, minus the disambiguation
        /// suffix.
        /// </summary>
        private string BuildSanitizedFolderKey(HistoricalRecordingInfo recording)
        {
            AliasNameValidator.TrySanitizePathSegment(!String.IsNullOrEmpty(recording.SystemIDAlias) ? recording.SystemIDAlias : recording.SystemID, out var sanitizedDriveFolderName);
            AliasNameValidator.TrySanitizePathSegment(recording.Alias, out var sanitizedRecordingFolderName);
            return sanitizedDriveFolderName + "/" + sanitizedRecordingFolderName;
        }

        /// <summary>
        /// Deletes the folder when it is empty and repeats on its parent, stopping at the first
        /// non-empty folder. Any exception, including one from reaching the top where the parent
        /// path is null, is logged and ends the walk.
        /// </summary>
        private void CheckEmptyFolder(string path)
        {
            try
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
                    // Runs even if the delete above failed; the parent then still lists this
                    // folder, so the walk stops there.
                    CheckEmptyFolder(Path.GetDirectoryName(path));
                }
            }
            catch (Exception e)
            {
                LogError("TwinCAT Analytics Storage Provider Delete Empty Folder: " + e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// The token source is local and never cancelled, so the whole tree under the root folder
        /// is always walked.
        /// </summary>
        private void RescanStore()
        {
            LogDebug("TwinCAT Analytics Storage Provider Rescan Store...", "");
            CancellationTokenSource cts = new CancellationTokenSource();
            DirectoryInfo diStream = new DirectoryInfo(FolderPath);
            Rescan_Browse(diStream, cts.Token);
            LogDebug("TwinCAT Analytics Storage Provider Rescan Store...Done", "");
        }

        /// <summary>
        /// Depth-first: subfolders are handled before the current folder. A folder counts as a
        /// record folder when it directly holds any .tas file, and each one is registered in the
        /// index; a failure is logged and only that folder is skipped.
        /// </summary>
        private void Rescan_Browse(DirectoryInfo dirInfo, CancellationToken ct)
        {
            foreach (DirectoryInfo dirRecording in dirInfo.GetDirectories())
            {
                Rescan_Browse(dirRecording, ct);
                if (ct.IsCancellationRequested)
                {
                    return;
                }
            }
            if (dirInfo.EnumerateFiles("*.tas").FirstOrDefault() is not null)
            {
                try
                {
                    // Metadata is looked for in the parent folder, the one holding the record-ID
                    // folders.
                    FileInfo metaInfo = dirInfo.Parent.EnumerateFiles("MetaData.xml").FirstOrDefault();
                    TcIoTDevice_Desc deviceDesc = new TcIoTDevice_Desc();
                    deviceDesc.SystemIDAlias = "";
                    deviceDesc.Location = new GeoData();
                    TcIoTStream_Desc streamDesc = new TcIoTStream_Desc();
                    streamDesc.Source = "";
                    string topic = String.Empty;
                    string stackID = String.Empty;
                    string streamID = String.Empty;
                    string alias = String.Empty;
                    string recordName = String.Empty;
                    if (metaInfo != null)
                    {
                        var doc = new XmlDocument();
                        doc.Load(metaInfo.FullName);
                        // Only children of the first ASP_MetaData element are read and unknown
                        // tags are ignored. A GUID or number that fails to parse throws, and the
                        // folder is skipped with an error log.
                        foreach (XmlNode node in doc.SelectSingleNode("//ASP_MetaData").ChildNodes)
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
                                    streamDesc.CycleTime = UInt32.Parse(node.InnerText);
                                    break;
                                case "DataSize":
                                    streamDesc.DataSize = UInt32.Parse(node.InnerText);
                                    break;
                                case "Alias":
                                    alias = node.InnerText;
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
                            }
                        }
                    }
                    else
                    {
                        // Without metadata the stream description is read from the data in the
                        // folder itself; when it has no description block, the first header and
                        // the symbol hash are used with the fixed unknown SystemID.
                        using (TcIoTSqLiteFile tcData = new TcIoTSqLiteFile(dirInfo.FullName, false, false, -1, default(TcIoTFile_DataFileType)))
                        {
                            if (tcData.Description != null && tcData.Description.Description != null)
                            {
                                streamDesc.Source = tcData.Description.Description.Source;
                                streamDesc.SystemID = tcData.Description.Description.SystemID;
                                streamDesc.CycleTime = tcData.Description.Description.CycleTime;
                                streamDesc.DataSize = tcData.Description.Description.DataSize;
                                streamDesc.Layout = tcData.Description.Description.Layout;
                                streamDesc.IsEvtBsdStream = tcData.Description.Description.IsEvtBsdStream;
                                streamDesc.StreamType = tcData.Description.Description.StreamType;
                            }
                            else
                            {
                                var header = tcData.GetFirstHeader();
                                streamDesc.Source = "";
                                streamDesc.SystemID = UnknownCSVSystemID;
                                streamDesc.CycleTime = header.CycleTime;
                                streamDesc.DataSize = header.DataSize;
                                streamDesc.Layout = tcData.SymbolInfo.Header.Hash;
                            }
                        }
                    }
                    // Topic is StackID with trailing slashes removed plus "/" plus StreamID, e.g.
                    // "Line1/" and "S2" give "Line1/S2"; only when both are blank is a fixed
                    // fallback topic used.
                    if (String.IsNullOrWhiteSpace(stackID) && String.IsNullOrWhiteSpace(streamID))
                    {
                        topic = "AnalyticsStorageProvider/UnknownAnalyticsFile";
                    }
                    else
                    {
                        topic = stackID.TrimEnd('/') + "/" + streamID;
                    }
                    // A parent named "Record(Run 3)" gives "Run 3": Substring(7) drops "Record("
                    // and TrimEnd removes the closing parenthesis. Any other parent name gives
                    // "Record".
                    if (String.IsNullOrWhiteSpace(recordName))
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
                    // Registers the folder as found, with its own full path as DataPath; the alias
                    // stays empty when no metadata supplied one.
                    var devId = InitializeRescanStorage(topic, alias, recordName, deviceDesc, streamDesc, dirInfo.FullName);
                }
                catch (Exception e)
                {
                    LogError("TwinCAT Analytics Storage Provider Rescan Store: " + e.Message, e.StackTrace);
                }
            }
        }
    }
}
