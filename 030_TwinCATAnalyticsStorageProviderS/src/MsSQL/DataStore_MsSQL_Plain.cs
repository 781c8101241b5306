/*
 * Connects the analytics storage provider to a Microsoft SQL Server database that stores each
 * recording as plain table rows, with all database work going through one MsSQLStoreManager held
 * by the base class. New streams become rows in management tables (storage, location, data table,
 * record) plus their own data table; existing records are loaded back by their IDs. Each path
 * returns a DataStorageItem_MsSQL_Plain for writing. Browse and lookup methods turn the management
 * rows into HistoricalRecordingInfo and RecordInfo objects. CanWrite, CanRead and CanDelete form a
 * self-test on a scratch table and share the test time window kept in fields, so they must run in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage.MsSQL
{
    public class DataStore_MsSQL_Plain : DataStore
    {
        /// <summary>
        /// Windows file time of the test row written by CanWrite; CanRead and CanDelete turn it
        /// back into a DateTime, so it stays zero until CanWrite has run.
        /// </summary>
        long TestStartTimeStamp;
        /// <summary>
        /// One second after TestStartTimeStamp, also set by CanWrite; it closes the read window and
        /// is the cutoff for the time-based delete.
        /// </summary>
        long TestEndTimeStamp;

        /// <summary>
        /// Scratch table that CanWrite creates when it is missing and CanDelete drops at the end of
        /// the self-test.
        /// </summary>
        string TestTableName = "TestDataTable";

        /// <summary>
        /// Passes only the update channel and the assembly folder to the base class and sets no
        /// connection string or store manager here.
        /// </summary>
        public DataStore_MsSQL_Plain(StorageUpdates storageUpdate)
            : base(storageUpdate, GetExecutingPath()) { }

        /// <summary>
        /// Unpacks the settings object, taking the password from GetPassword so it can replace the
        /// placeholder in the connection string.
        /// </summary>
        public DataStore_MsSQL_Plain(MsSQLPlainStorageSettings settings, StorageUpdates storageUpdate)
            : this(settings.ConnectionString, settings.GetPassword(), settings.ColumnMode,
                  settings.StorageInfos.StorageName, settings.StorageInfos.StorageGUID, storageUpdate, settings.MaxWriteLen, settings.MinWritePeriodMs) { }

        /// <summary>
        /// Every "***" in the connection string is replaced by the password before it is stored, so
        /// ConnectionString and all copies made from it hold the real credential.
        /// </summary>
        public DataStore_MsSQL_Plain(string connString, string password, string columnMode, string storagename,
            Guid storageGuid, StorageUpdates storageUpdate, long dataWriteLen = 202400, long minWritePeriodMs = 30000)
            : this(connString.Replace("***", password), columnMode,
                  storagename, storageGuid, storageUpdate, dataWriteLen, minWritePeriodMs)
        {
        }

        /// <summary>
        /// Main constructor; the write-length and write-period defaults (202400 and 30000 ms) are
        /// forwarded to the base class, which exposes them as MaxDataWriteLength and
        /// MinWritePeriodMs.
        /// </summary>
        public DataStore_MsSQL_Plain(string connString, string columnMode, string storagename, 
            Guid storageGuid, StorageUpdates storageUpdate, long DataWriteLen = 202400, long minWritePeriodMs = 30000)
            : base(storageUpdate, GetExecutingPath(), DataWriteLen, minWritePeriodMs)
        {
            this.StorageGuid = storageGuid;
            this.Storagename = storagename;
            this.ConnectionString = connString;

            // The match is exact and case-sensitive: only "Grouped" selects Group, and "grouped",
            // an empty string or null all fall to Single.
            switch (columnMode)
            {
                case "Single":
                    this.ColumnMode = PlainDBColumnMode.Single;
                    break;
                case "Grouped":
                    this.ColumnMode = PlainDBColumnMode.Group;
                    break;
                default:
                    this.ColumnMode = PlainDBColumnMode.Single;
                    break;
            }

            // Assignment goes through the overridden setter, and the event hookup must follow it
            // because storeManager reads this same value back and is null before it is set.
            dbStoreManBase = new MsSQLStoreManager(ConnectionString);
            storeManager.ConnectionError += base.OnStorageConnectionError;
        }

        /// <summary>
        /// Directory of the assembly that contains this class, passed to the base class as its
        /// working path.
        /// </summary>
        protected static string GetExecutingPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Typed view of the base store manager; the `as` cast yields null only when no manager has
        /// been set, because the setter below rejects every other type.
        /// </summary>
        protected MsSQLStoreManager storeManager { get { return dbStoreManBase as MsSQLStoreManager; } }

        /// <summary>
        /// Override that keeps the base field limited to MsSQLStoreManager or null, which lets
        /// storeManager use a plain `as` cast everywhere.
        /// </summary>
        protected override IBaseStoreManager dbStoreManBase
        {
            get { return base.dbStoreManBase; }
            set 
            {
                // Any other store manager type is refused with an exception, so a mismatched
                // manager cannot be stored.
                if (value is MsSQLStoreManager || value == null)
                    base.dbStoreManBase = value;
                else 
                    throw new InvalidCastException($"BaseStoreManager must be of type AlyDBStoreManager or null.");
            }
        }


        public string ConnectionString { get; }
        public PlainDBColumnMode ColumnMode { get; }

        public override eStoreType StoreType => eStoreType.MsSQL_Plain;

        public override string Storagename { get; }
        public override Guid StorageGuid { get; }

        /// <summary>
        /// Turns the enum back into the string the constructor expects, so a copy made with Group
        /// gets "Grouped" and keeps the same column mode.
        /// </summary>
        protected override IDataStore _CreateNewInstance(params object[] args)
        {
            string columnMode = "Single";
            if (this.ColumnMode == PlainDBColumnMode.Group)
                columnMode = "Grouped";
            // The stored connection string already has the password in it, so the copy uses the
            // password-free constructor.
            return new DataStore_MsSQL_Plain(ConnectionString, columnMode, Storagename, StorageGuid, this.StorageUpdate, this.MaxDataWriteLength, this.MinWritePeriodMs);
        }

        /// <summary>
        /// Builds fresh settings from the GUID alone and goes through the settings constructor, so
        /// the connection details come from those settings and not from this instance.
        /// </summary>
        protected override DataStore CreateNewInstance(Guid storageGuid)
        {
            return new DataStore_MsSQL_Plain(new MsSQLPlainStorageSettings(storageGuid), this.StorageUpdate);
        }

        /// <summary>
        /// Returns null when the settings are not MsSQLPlainStorageSettings, leaving the caller to
        /// handle other store types.
        /// </summary>
        public override DataStore CreateNewInstance(SlaveSettings_WithType settings, StorageUpdates storageUpdates)
        {
            var mssqlConfig = settings as MsSQLPlainStorageSettings;
            if (mssqlConfig != null) 
            {
                return new DataStore_MsSQL_Plain(mssqlConfig, storageUpdates);
            }
            return null;
        }

        /// <summary>
        /// Finds or registers the storage for this stream, then its location, then registers a data
        /// table and a record, and creates the physical table last. Any exception is logged and a
        /// storage added by this call is rolled back, and null is returned in that case.
        /// </summary>
        protected override DataStorageItem _InitializeNewStorageItem(
            string topic, string alias, string recordName, 
            TcIoTDevice_Desc deviceDesc, TcIoTStream_Desc desc, TcIoTSymbolStream symInfo)
        {
            // Set up front so the catch block can read storageInfo.ID even if an exception occurs
            // before FindStorage assigns it.
            MsSQLDBStorageInfo storageInfo = new();
            // True only when this call added the storage row, so the rollback in the catch block
            // never removes a storage that already existed.
            bool newEntry = false;
            try
            {
                Guid header = symInfo.Header.Hash;
                // The symbol header hash becomes the stream layout; the same GUID keys the storage
                // lookup and the data table entry below.
                desc.Layout = header;

                LocationInfo locationInfo;

                // The stream kind is part of the lookup key, so the same topic, system and header
                // recorded once as event-based and once as cyclic gives two separate storages.
                HistoricalRecordingInfo.RecordingStreamType streamType = desc.IsEvtBsdStream
                    ? HistoricalRecordingInfo.RecordingStreamType.EventbasedStream
                    : HistoricalRecordingInfo.RecordingStreamType.CyclicStream;
                 
                string currentStorageAlias = alias;
                
                if (!storeManager.FindStorage(
                    topic, desc.SystemID, header, currentStorageAlias, streamType, out storageInfo))
                {
                    storeManager.AddStorage(
                        topic, desc.SystemID, header, alias, deviceDesc.SystemIDAlias, symInfo.GetRawBuffer(),
                        symInfo.CalculateSampleSize(), streamType, desc.StreamType, out storageInfo, desc.Source);

                    newEntry = true;
                    // Only the add branch reaches this call, so newEntry is always true here.
                    MarkStorageCreatedIfNew(newEntry, storageInfo.ID);
                }
                else
                {
                    // An existing storage gets the source only when it has none yet; a stored
                    // source is never overwritten.
                    if (!string.IsNullOrEmpty(desc.Source)
                        && String.IsNullOrEmpty(storageInfo.SystemSource))
                    {
                        storeManager.UpdateSystemSourceIfEmpty(storageInfo.ID, desc.Source);
                    }
                    // The alias update runs only when a non-empty alias is supplied, so a missing
                    // alias leaves the stored one unchanged.
                    if (!string.IsNullOrEmpty(deviceDesc?.SystemIDAlias)) 
                    {
                        storeManager.UpdateSystemIDAliasIfDifferent(storageInfo.ID, deviceDesc.SystemIDAlias);
                    }
                }
                // A negative ID means no usable storage came back; the method returns null here
                // without any rollback.
                if (storageInfo.ID < 0)
                    return null;

                // check if location is set and write it to the MSSQL location table
                if (deviceDesc.Location != null)
                {
                    // Locations are matched on address plus both coordinates and added if no match
                    // exists; a device without a location is linked to location ID 0 instead.
                    if( !storeManager.FindLocation(deviceDesc.Location.Address, deviceDesc.Location.DD_Latitude,
                            deviceDesc.Location.DD_Longitude, out locationInfo))
                    {
                        storeManager.AddLocation(deviceDesc.Location.Address, deviceDesc.Location.DD_Latitude,
                            deviceDesc.Location.DD_Longitude, out locationInfo);
                    }
                       
                }
                else
                    locationInfo = storeManager.GetLocation(0);

                int id = 0;
                // The next auto ID is fetched only when the placeholder is present; otherwise 0
                // goes into the wildcard replacement.
                if (recordName.Contains("{AutoID}"))
                {
                    id = storeManager.GetNextRecordAutoID(storageInfo.ID);
                }
                // The expanded name is used both as the data table's record name and as the record
                // alias, so both entries agree.
                recordName = Wildcards.CheckAndReplace(recordName, id, topic, desc, true);

                //create datatable for the MSSQL DB
                MsSQLDBDataTableInfo tableInfo;
                // Registers the data table entry and returns its generated ID and TableName, which
                // the record and CreateDataTable depend on.
                storeManager.AddDataTable(alias, recordName, header, false, this.ColumnMode, out tableInfo);

                // The record links the storage, table and location IDs, so it can only be added
                // after all three exist.
                MsSQLDBRecordInfo recordInfo;
                // add the new record to the set
                storeManager.AddRecord(storageInfo.ID, tableInfo.ID, locationInfo.ID, recordName, (long)desc.CycleTime, 0, 0, false, this.ColumnMode, out recordInfo);

                // create the new datatable and its columns
                MsSQLDBTableSchemaItem[] schema = MsSQLStoreManager.ConvertSymbolInfoToSchema(symInfo, this.ColumnMode);
                // The physical table is created after the management rows, with columns derived
                // from the symbol info for the chosen column mode.
                storeManager.CreateDataTable(tableInfo.TableName, schema);

                // The item gets all four management entries plus the write limits, so it can write
                // rows without further lookups.
                return new DataStorageItem_MsSQL_Plain(ConnectionString, this.ColumnMode, recordInfo, tableInfo,
                    storageInfo, locationInfo, MaxDataWriteLength, MinWritePeriodMs, 
                    StorageUpdate);
            }
            catch (Exception ex)
            {
                // Only the message text is logged, and the exception does not propagate past this
                // method.
                LogError("Error initializing access to Storage Source: " + ex.Message);
                // Removes the storage only when newEntry shows this call created it; with newEntry
                // false nothing is rolled back.
                RollBackNewStorageIfNeeded(newEntry, storageInfo.ID);
            }
            return null;
        }

        /// <summary>
        /// Loads each entry by the ID taken from the previous one: storage from the recording,
        /// record by its ID, then table and location from the record. The order is needed, and none
        /// of the results is checked before use.
        /// </summary>
        protected override DataStorageItem _InitializeExistingStorageItem(RecordInfo info)
        {
             MsSQLDBStorageInfo storageInfo = storeManager.GetStorage(info.HistoricalRecordingInfo.HistoricalID);

            // get recordset
            MsSQLDBRecordInfo recordInfo = storeManager.GetRecord(info.RecordID);

            // get table
            MsSQLDBDataTableInfo tableInfo = storeManager.GetDataTable(recordInfo.TableID);

            // get location
            LocationInfo locationInfo = storeManager.GetLocation(recordInfo.LocationID);

            // create the instance for managing the new storage item, will use the existing entries as defined in the 
            // parameters to prevent inconsistencies or errors
            return new DataStorageItem_MsSQL_Plain(ConnectionString, this.ColumnMode, recordInfo, tableInfo, 
                storageInfo, locationInfo, MaxDataWriteLength, MinWritePeriodMs, this.StorageUpdate);
        }

        /// <summary>
        /// Checks cancellation only once, before connecting. On success it makes sure the base
        /// tables exist. On failure it reports Failed and throws, so it never returns false.
        /// </summary>
        protected override bool _Connect(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Trying to connect...");
            
            if (storeManager.Connect()) {
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, 
                    "Connected, checking if base tables exist.");
                string[] createCmds;
                if (!storeManager.CheckIfBaseTableExist(out createCmds))
                {
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, 
                        "Base tables not found! -> Creating base tables");
                    // The commands returned by the existence check are the ones used to create the
                    // tables.
                    storeManager.CreateBaseTables(createCmds);
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Basetables created");
                }
                else
                {
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Basetables found!");
                }
                return true;
            }
            else
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Failed,
                                        $"Connection to MsSQL ({this.Storagename}) could not be established.");
                throw new Exception($"Connection to MsSQL ({this.Storagename}) could not be established.");
            }
        }

        protected override void _Disconnect()
        {
            storeManager.Disconnect();
        }

        /// <summary>
        /// Runs the check on the thread pool and yields false when no store manager is set.
        /// </summary>
        public override Task<bool> CheckConnection()
        {
            return Task.Run(() => 
            { 
                return storeManager==null ? false : storeManager.CheckConnection(); 
            } );
        }

        /// <summary>
        /// Iterator, so nothing runs until enumeration; all storages are read into a list before
        /// the first yield, so a query error is logged and rethrown to the enumerating caller.
        /// Yields nothing when there is no store manager.
        /// </summary>
        public override IEnumerable<HistoricalRecordingInfo> Browse()
        {
            if (storeManager != null)
            {
                List<MsSQLDBStorageInfo> storages;
                try
                {
                    storages = storeManager.GetStorages().ToList();
                }
                catch (Exception ex)
                {
                    LogDebug($" Error Browsing MsSQLData_{this.StorageGuid}:{ex.Message.ToString()}");
                    throw;
                }
                foreach (var item in storages)
                {
                    var storageInfo = item;

                    yield return new HistoricalRecordingInfo(storageInfo.Topic, storageInfo.Layout.ToString(),
                        storageInfo.SystemID.ToString(), storageInfo.Alias, storageInfo.StreamType,
                        storageInfo.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                        storageInfo.SystemIDAlias, storageInfo.SystemSource, storageInfo.LoggerStreamType);
                }
            }
        }

        /// <summary>
        /// Returns an empty list when there is no store manager; otherwise the list is sorted by
        /// start time in ticks, oldest first, with null entries placed first.
        /// </summary>
        public override List<RecordInfo> BrowseRecords(HistoricalRecordingInfo info)
        {
            var recordings = new List<RecordInfo>();

            if (storeManager != null)
            {
                // get all records within a recording.
                if (storeManager != null)
                {
                    foreach (var item in storeManager.GetRecords(info.HistoricalID, this.ColumnMode))
                    {
                        recordings.Add(CreateRecord(item, info));
                    }
                }
            }
            recordings.Sort(delegate (RecordInfo x, RecordInfo y)
            {
                if (x == null && y == null) return 0;
                else if (x == null) return -1;
                else if (y == null) return 1;
                else return x.StartTimestampTicks.CompareTo(y.StartTimestampTicks);
            });
            return recordings;
        }

        /// <summary>
        /// The cycle time is cast to uint, and the timestamps are always applied, unlike
        /// GetRecordInfo, which skips them when the start is not positive.
        /// </summary>
        private RecordInfo CreateRecord(MsSQLDBRecordInfo recordInfo, HistoricalRecordingInfo info)
        {
            var record = new RecordInfo(recordInfo.ID, recordInfo.Alias, false,
                (uint)recordInfo.CycleTime, info);

            record.UpdateTimestamps(recordInfo.StartTimestamp, recordInfo.EndTimestamp, false);
            return record;
        }

        /// <summary>
        /// Sub-records are not supported by this store; callers get null rather than an empty list.
        /// </summary>
        public override List<SubRecordInfo> BrowseSubRecords(RecordInfo info)
        {
            return null;
        }

        /// <summary>
        /// Without a store manager the result is built from a default struct: ID 0, empty GUIDs and
        /// null strings, rather than returning null.
        /// </summary>
        public override HistoricalRecordingInfo GetRecording(long recordingID)
        {
            MsSQLDBStorageInfo storageInfo = new();
            if (storeManager != null)
            {
                storageInfo = storeManager.GetStorage(recordingID);
            }

            // create an instance of Storageinfo that we want to send back;
            return new HistoricalRecordingInfo(
                storageInfo.Topic, storageInfo.Layout.ToString(), storageInfo.SystemID.ToString(),
                storageInfo.Alias, storageInfo.StreamType, storageInfo.ID,
                HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                storageInfo.SystemIDAlias, storageInfo.SystemSource, storageInfo.LoggerStreamType);
        }

        /// <summary>
        /// Passes the count query straight to the store manager, with no null check on it.
        /// </summary>
        public override long GetRecordCountByStorage(long storageID)
        {
            return storeManager.GetRecordCount(storageID);
        }

        /// <summary>
        /// When no recording info is supplied, it is rebuilt from the storage the record belongs
        /// to.
        /// </summary>
        public override RecordInfo GetRecordInfo(long recordID, HistoricalRecordingInfo histRecordingInfo)
        {
            MsSQLDBRecordInfo recordInfo = storeManager.GetRecord(recordID);

            if(histRecordingInfo == null)
            {
                MsSQLDBStorageInfo storageInfo = storeManager.GetStorage(recordInfo.StorageID);
                histRecordingInfo = new HistoricalRecordingInfo(
                    storageInfo.Topic, storageInfo.Layout.ToString(), storageInfo.SystemID.ToString(),
                    storageInfo.Alias, storageInfo.StreamType, storageInfo.ID,
                    HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                    storageInfo.SystemIDAlias, storageInfo.SystemSource, storageInfo.LoggerStreamType);
            }
            RecordInfo info = new(recordInfo.ID, recordInfo.Alias, false, (uint)recordInfo.CycleTime, histRecordingInfo);
            
            // A start timestamp of 0 or less leaves the RecordInfo with its default timestamps, so
            // a record without data is not given a file-time epoch range.
            if( recordInfo.StartTimestamp > 0)
                info.UpdateTimestamps(recordInfo.StartTimestamp, recordInfo.EndTimestamp, false);

            return info;
        }

        /// <summary>
        /// Returns null when the storage lookup yields an ID of 0 or less, which lets callers tell
        /// a missing recording apart.
        /// </summary>
        public override HistoricalRecordingInfo GetHistoricalRecordingInfo(long recordingID)
        {
            MsSQLDBStorageInfo storageInfo = storeManager.GetStorage(recordingID);
            if (storageInfo.ID <= 0)
                return null;

            return new HistoricalRecordingInfo(storageInfo.Topic, storageInfo.Layout.ToString(),
                storageInfo.SystemID.ToString(), storageInfo.Alias, storageInfo.StreamType, storageInfo.ID,
                HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                storageInfo.SystemIDAlias, storageInfo.SystemSource, storageInfo.LoggerStreamType);
        }

        /// <summary>
        /// Reads the layout from the storage, and the cycle time and data size from the first
        /// record's table. SQL Server error 208 (invalid object name) means that table is gone; the
        /// record's management entry is then deleted and the loop tries again with the next first
        /// record. Other exceptions propagate, and outputs already set keep their values.
        /// </summary>
        public override void GetHeader(HistoricalRecordingInfo recordingInfo,
            out Guid layout, out uint cycleTime, out uint dataSize)
        {
            layout = Guid.Empty;
            cycleTime = 0;
            dataSize = 0;

            if (storeManager != null)
            {
                while (true)
                {
                    // Declared inside the loop so the catch clause can see which record's table
                    // was missing.
                    MsSQLDBRecordInfo recordInfo = new();
                    try
                    {
                        MsSQLDBStorageInfo storageInfo = storeManager.GetStorage(recordingInfo.HistoricalID);
                        layout = storageInfo.Layout;

                        recordInfo = storeManager.GetRecords(recordingInfo.HistoricalID, this.ColumnMode).FirstOrDefault();
                        cycleTime = (uint)recordInfo.CycleTime;
                        dataSize = storeManager.GetDataTableSize(recordInfo.TableID);
                    }
                    catch(Microsoft.Data.SqlClient.SqlException sqlex) 
                        when (sqlex.Number == 208)
                    {                    
                        LogWarning($"Table (from recording [{recordingInfo.HistoricalID}]) not found: {sqlex.Message}");
                        try{
                            storeManager.DeleteRecord_ManagementEntry(
                                recordInfo.ID, recordInfo.TableID, true, false);
                            // After the entry is deleted the next pass picks up a different first
                            // record; this continues until one has a readable table.
                            continue;
                        }
                        catch (Exception ex) { LogWarning($"Error delete missing RecordTable: {ex.Message}"); }
                    }
                    // Reached after a successful read or after a failed cleanup, which ends the
                    // retries.
                    break;
                }
            }
        }

        /// <summary>
        /// Uses the record with the highest ID, taken as the newest, and never reports varying
        /// locations. Returns true for a non-empty address or when both coordinates are non-zero;
        /// for example, no address with latitude 0 and longitude 8.5 gives false.
        /// </summary>
        public override bool GetLocation(HistoricalRecordingInfo recordingInfo,
            out string address, out double longitude, out double latitude, out bool varyingRecordLocations)
        {
            address = null;
            longitude = 0;
            latitude = 0;
            varyingRecordLocations = false;

            if (storeManager != null)
            {
                MsSQLDBRecordInfo recordInfo = storeManager.GetRecords(recordingInfo.HistoricalID, this.ColumnMode)
                    .OrderByDescending(r => r.ID).FirstOrDefault();
                LocationInfo locationInfo = storeManager.GetLocation(recordInfo.LocationID);

                address = locationInfo.Address;
                longitude = locationInfo.Longitude;
                latitude = locationInfo.Latitude;
                varyingRecordLocations = false;
            }
            return (!string.IsNullOrEmpty(address) || longitude != 0 && latitude != 0);
        }

        /// <summary>
        /// The symbol buffer stored when the storage was added is read from the first record's
        /// storage; it stays null when there is no store manager.
        /// </summary>
        public override void GetSymInfo(HistoricalRecordingInfo recordingInfo, out byte[] buffer)
        {
            buffer = null;
            if (storeManager != null)
            {
                MsSQLDBRecordInfo recordInfo = storeManager.GetRecords(recordingInfo.HistoricalID, this.ColumnMode).FirstOrDefault();

                // read all storage infos with the given record id
                MsSQLDBStorageInfo storageInfo = storeManager.GetStorage(recordInfo.StorageID);

                buffer = storageInfo.SymbolInfo;
            }
        }

        /// <summary>
        /// Deletes the whole storage entry for the recording through the store manager; nothing
        /// happens without one.
        /// </summary>
        protected override void _DeleteHistoricalRecording(HistoricalRecordingInfo info)
        {
            if (storeManager != null)
            {
                storeManager.DeleteStorage(info.HistoricalID, true);
            }
        }

        /// <summary>
        /// Builds the returned RecordInfo before deleting, since the record and its storage can no
        /// longer be read afterwards. Returns null when there is no manager or when the looked-up
        /// record's ID differs from the requested one.
        /// </summary>
        protected override RecordInfo _DeleteRecord(long recordId)
        {
            RecordInfo retVal = null;
            if (storeManager != null)
            {
                MsSQLDBRecordInfo recordInfo = storeManager.GetRecord(recordId);
                if (recordInfo.ID == recordId)
                {
                    MsSQLDBStorageInfo storageInfo = storeManager.GetStorage(recordInfo.StorageID);
                    HistoricalRecordingInfo histRecordingInfo = new(
                                storageInfo.Topic, storageInfo.Layout.ToString(), storageInfo.SystemID.ToString(),
                                storageInfo.Alias, storageInfo.StreamType, storageInfo.ID,
                                HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                                storageInfo.SystemIDAlias, storageInfo.SystemSource, storageInfo.LoggerStreamType);
                    retVal = new RecordInfo(recordInfo.ID, recordInfo.Alias, false, (uint)recordInfo.CycleTime, histRecordingInfo);
                    storeManager.DeleteRecord(recordId, true);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Sets the shared test window (now to now plus one second) and creates the test table if
        /// needed, then writes one row (now, 32). Result codes: 0 written, 2 add task not completed
        /// successfully, 3 cancelled, 1 any other error. The token is not passed on to the store
        /// manager.
        /// </summary>
        public override async Task<int> CanWrite(CancellationToken cancellationToken)
        {
            var refDateNow = DateTime.Now;
            TestStartTimeStamp = refDateNow.ToFileTime();
            TestEndTimeStamp = refDateNow.AddSeconds(1).ToFileTime();

            int errorCode = 0;

            MsSQLStoreManager.MsSQLDBTableColumnInfo[] testTableSchema = 
            {
                new MsSQLStoreManager.MsSQLDBTableColumnInfo( "_time", "datetime2(3)", null, false),
                new MsSQLStoreManager.MsSQLDBTableColumnInfo( "Data", "bigint", null, false)
            };

            try
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Checking if {TestTableName} exists...");

                if (!storeManager.TableExist(TestTableName))
                {
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"TestTable not found! Creating {TestTableName}");
                    storeManager.CreateTestTable(storeManager.Namespace, TestTableName, testTableSchema);
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Created {TestTableName}");
                }
                else
                {
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"{TestTableName} found!");
                }

                using (DataTable data = new DataTable())
                {
                    data.Columns.Add("_time", typeof(DateTime));
                    data.Columns.Add("Data", typeof(long));
                    data.Rows.Add(new Object[] { refDateNow, 32 });

                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Trying to write: _time ({refDateNow}) Data (32)");

                    var addTask = storeManager.AddData(TestTableName, data, 1000, 500, 100);
                    await addTask;

                    // A faulted or cancelled task throws at the await above and is handled by the
                    // catch clauses, so this line sees only completed tasks.
                    errorCode = addTask.IsCompletedSuccessfully ? 0 : 2;
                }
            }
            catch (OperationCanceledException)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Timedout, "Operation canceled!");
                errorCode = 3;
            }
            catch (Exception ex)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Error, ex.Message);
                errorCode = 1;
            }

            return errorCode;
        }

        /// <summary>
        /// Reads the test table between the two timestamps CanWrite stored, enumerating on the
        /// thread pool. Returns 0 if any row arrives, 2 if none, 3 if cancelled and 1 on other
        /// errors. If CanWrite has not run, both fields are 0 and the window collapses to the file
        /// time epoch.
        /// </summary>
        public override async Task<int> CanRead(CancellationToken cancellationToken)
        {
            bool dataReceived = false;

            DateTime start = DateTime.FromFileTime(TestStartTimeStamp);
            DateTime end = DateTime.FromFileTime(TestEndTimeStamp);
            List<string> columns = new List<string> { "_time", "Data" };

            int errorCode = 0;
            try
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Trying to read data between: {start} and {end} in table: {TestTableName}");

                await Task.Run(() =>
                {
                    foreach (var item in storeManager.GetData(TestTableName, columns.ToArray(), start, end))
                    {
                        dataReceived = true;
                        OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Received data: " + item.ToString());
                    }
                });

                errorCode = dataReceived ? 0 : 2;
            }
            catch (OperationCanceledException)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Timedout, "Operation canceled!");
                errorCode = 3;
            }
            catch (Exception ex)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Error, ex.Message);
                errorCode = 1;
            }

            return errorCode;
        }

        /// <summary>
        /// Deletes the test rows older than the end timestamp, checks the window is empty, and then
        /// drops the test table. The drop result only produces a status message; the return code
        /// (0, 2, 3 or 1, as in CanRead) reflects the row check alone.
        /// </summary>
        public override async Task<int> CanDelete(CancellationToken cancellationToken)
        {
            // Starts as true and is cleared if rows survive the time-based delete; the table check
            // only reports its own result.
            bool deleted = true;
            DateTime start = DateTime.FromFileTime(TestStartTimeStamp);
            DateTime end = DateTime.FromFileTime(TestEndTimeStamp);
            List<string> columns = new List<string> { "_time", "Data" };

            int errorCode = 0;
            try
            {
                await Task.Run(() =>
                {
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Trying to delete data prior to {TestEndTimeStamp} -> ({DateTime.FromFileTime(TestEndTimeStamp)})!");
                    // The cutoff is the end timestamp, one second after the row CanWrite wrote, so
                    // that row falls before it and should be removed.
                    storeManager.DeleteDataRows_TimeBased(TestTableName, TestEndTimeStamp);

                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Looking if deleted data is gone");
                    foreach (var item in storeManager.GetData(TestTableName, columns.ToArray(), start, end))
                    {
                        deleted = false;
                        OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Received data: " + item.ToString());
                    }

                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Trying to drop the test data table");
                    storeManager.DeleteTable(storeManager.Namespace, TestTableName);

                    // check if table delete was successful;
                    if (!storeManager.TableExist(TestTableName))
                    {
                        OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Deleted test-data table");
                    }
                    else
                    {
                        OnStatusMessageReceived(DataStoreCheckStatus.Failed, $"Deletion of test-data table failed!");
                    }
                });

                errorCode = deleted ? 0 : 2;
            }
            catch (OperationCanceledException)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Timedout, "Operation canceled!");
                errorCode = 3;
            }
            catch (Exception ex)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Error, ex.Message);
                errorCode = 1;
            }

            return errorCode;
        }
    }



    /// <summary>
    /// Management entry for one data table; ID is what records point to through TableID, and
    /// TableName is the physical table that CreateDataTable makes.
    /// </summary>
    public struct MsSQLDBDataTableInfo
    {
        public long ID;
        public string TableName;
        public Guid Layout;
        public bool Binary;
        public PlainDBColumnMode ColumnMode;
    }

    /// <summary>
    /// Management entry for one record, tying a storage, a data table and a location together by
    /// their IDs.
    /// </summary>
    public struct MsSQLDBRecordInfo
    {
        public long ID;
        public long StorageID;
        public long TableID;
        public long LocationID;
        public string Alias;
        /// <summary>
        /// Cast to uint when RecordInfo objects are built from this entry.
        /// </summary>
        public long CycleTime; // us (10E-6s)
        public long StartTimestamp; //FileTimeUTC
        public long EndTimestamp;//FileTimeUTC
        public bool BinaryData;
        public PlainDBColumnMode ColumnMode;
    }

    /// <summary>
    /// Management entry for one recording storage; a default instance has ID 0, which
    /// GetHistoricalRecordingInfo treats as not found. SymbolInfo is the raw symbol buffer that
    /// GetSymInfo returns.
    /// </summary>
    public struct MsSQLDBStorageInfo
    {
        public long ID;
        public string Topic;
        public Guid Layout;
        public Guid SystemID;
        public string Alias;
        public string SystemIDAlias;
        public string SystemSource;
        public int RecordAutoID;
        public byte[] SymbolInfo;
        public UInt32 DataSize;
        public HistoricalRecordingInfo.RecordingStreamType StreamType;
        public string LoggerStreamType;
    }
}
