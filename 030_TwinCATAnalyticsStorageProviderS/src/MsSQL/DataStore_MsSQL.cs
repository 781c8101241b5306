/*
 * Connects the storage provider's data store model to an MsSQL database through an
 * MsSQLStoreManager held in the base class's dbStoreManBase slot. Constructors turn settings into
 * a connection string and a store identity. _Connect opens the connection and creates the base
 * tables when they are missing. New storage items are built by finding or adding storage,
 * location, data table and record entries. The browse and lookup methods turn management rows into
 * HistoricalRecordingInfo and RecordInfo objects. CanWrite, CanRead and CanDelete form a self-test
 * that relies on running in that order, because CanWrite sets the shared test timestamps the other
 * two use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.Storage.MsSQL
{
    public class DataStore_MsSQL : DataStore
    {
        /// <summary>
        /// Start of the self-test window as a Windows file time (100-ns ticks since 1601 UTC).
        /// CanWrite sets it and CanRead and CanDelete read it; it is zero until CanWrite runs.
        /// </summary>
        long TestStartTimeStamp;
        /// <summary>
        /// End of the test window, one second (10,000,000 file-time ticks) after
        /// TestStartTimeStamp.
        /// </summary>
        long TestEndTimeStamp;
        string TestTableName = "TestDataTable";
        /// <summary>
        /// Record ID passed with the time-based row delete in CanDelete.
        /// </summary>
        long TestReordID = 1;
        /// <summary>
        /// One-byte payload written to the Data column of the test row and echoed in the CanWrite
        /// status message.
        /// </summary>
        byte[] testData = { 32 };

        /// <summary>
        /// Passes only the update sink and the assembly folder to the base class. ConnectionString,
        /// Storagename and StorageGuid stay unset, and this constructor creates no store manager
        /// itself.
        /// </summary>
        public DataStore_MsSQL(StorageUpdates storageUpdate)
            : base(storageUpdate, GetExecutingPath())
        {

        }
        /// <summary>
        /// Unpacks MsSQL settings, including the password from GetPassword and the write length and
        /// period limits, and forwards them to the password-aware constructor.
        /// </summary>
        public DataStore_MsSQL(MsSQLStorageSettings settings, StorageUpdates storageUpdate)
            : this(settings.ConnectionString, settings.GetPassword(), settings.StorageInfos.StorageName, settings.StorageInfos.StorageGUID, storageUpdate, settings.MaxWriteLen, settings.MinWritePeriodMs)
        {

        }
        /// <summary>
        /// Puts the password into the connection string by replacing every "***" occurrence. For
        /// example, "User Id=u;Password=***" with password p becomes "User Id=u;Password=p".
        /// </summary>
        public DataStore_MsSQL(string connString, string password, string storagename, Guid storageGuid, StorageUpdates storageUpdate, long dataWriteLen = 10240000, long minWritePeriodMs = 30000)
            : this(connString.Replace("***", password), storagename, storageGuid, storageUpdate, dataWriteLen, minWritePeriodMs)
        {

        }

        /// <summary>
        /// Stores the identity and connection string, then creates the MsSQLStoreManager. The
        /// ConnectionError subscription must come after that assignment, because storeManager reads
        /// dbStoreManBase and would be null before it.
        /// </summary>
        public DataStore_MsSQL(string connString, string storagename, Guid storageGuid, StorageUpdates storageUpdate, long DataWriteLen = 10240000, long minWritePeriodMs = 30000)
            : base(storageUpdate, GetExecutingPath(), DataWriteLen, minWritePeriodMs)
        {
            this.StorageGuid = storageGuid;
            this.Storagename = storagename;
            this.ConnectionString = connString;
            dbStoreManBase = new MsSQLStoreManager(this.ConnectionString);
            this.storeManager.ConnectionError += OnStorageConnectionError;
        }

        /// <summary>
        /// Folder of the assembly that contains this code, passed to the base constructor.
        /// </summary>
        protected static string GetExecutingPath()
        {
            return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Typed view of dbStoreManBase. The as-cast gives null when no manager is set, which the
        /// null checks in later methods handle.
        /// </summary>
        protected MsSQLStoreManager storeManager => dbStoreManBase as MsSQLStoreManager;

        protected override IBaseStoreManager dbStoreManBase
        {
            get
            {
                return base.dbStoreManBase;
            }

            // Accepts only null or an MsSQLStoreManager and throws InvalidCastException for any
            // other manager type. This keeps the storeManager cast from quietly yielding null for
            // a wrong type.
            set
            {
                if (value is null or MsSQLStoreManager)
                {
                    base.dbStoreManBase = value;
                }
                else
                {
                    throw new InvalidCastException("BaseStoreManager must be of type AlyDBStoreManager or null.");
                }
            }
        }

        public string ConnectionString { get; }

        public override eStoreType StoreType => eStoreType.MsSQL;

        public override string Storagename { get; }
        public override Guid StorageGuid { get; }

        /// <summary>
        /// Copies this store's connection string, identity and write limits into a fresh instance;
        /// args is not consulted.
        /// </summary>
        protected override IDataStore _CreateNewInstance(params object[] args)
        {
            return new DataStore_MsSQL(this.ConnectionString, this.Storagename, this.StorageGuid, this.StorageUpdate, this.MaxDataWriteLength, this.MinWritePeriodMs);
        }
        /// <summary>
        /// Builds an instance from settings created from the given GUID alone, keeping only this
        /// store's update sink.
        /// </summary>
        protected override DataStore CreateNewInstance(Guid storageGuid)
        {
            return new DataStore_MsSQL(new MsSQLStorageSettings(storageGuid), this.StorageUpdate);
        }
        /// <summary>
        /// Returns null for settings that are not MsSQL settings, leaving other store types to
        /// handle them.
        /// </summary>
        public override DataStore CreateNewInstance(SlaveSettings_WithType settings, StorageUpdates storageUpdates)
        {
            if (settings is MsSQLStorageSettings msSQLSettings)
            {
                return new DataStore_MsSQL(msSQLSettings, storageUpdates);
            }

            return null;
        }

        protected override DataStorageItem _InitializeNewStorageItem(string topic, string alias, string recordName, TcIoTDevice_Desc deviceDesc, TcIoTStream_Desc desc, TcIoTSymbolStream symInfo)
        {
            // Created up front so the catch block can read an ID even if an exception occurs
            // before a storage entry is found or added.
            MsSQLDBStorageInfo recordingInfo = new MsSQLDBStorageInfo();
            bool isNew = false;

            try
            {
                Guid symHash = symInfo.Header.Hash;
                // Writes the symbol header hash into the caller's stream descriptor as its layout.
                // The same hash keys the storage lookup and the data table registration.
                desc.Layout = symHash;
                LocationInfo locationInfo;
                var recType = desc.IsEvtBsdStream ? HistoricalRecordingInfo.RecordingStreamType.EventbasedStream : HistoricalRecordingInfo.RecordingStreamType.CyclicStream;

                // Storages are matched on topic, system ID, layout hash, alias and stream type. On
                // a miss, a new storage is added with the raw symbol buffer and the computed
                // sample size.
                if (!storeManager.FindStorage(topic, desc.SystemID, symHash, alias, recType, out recordingInfo, ""))
                {
                    storeManager.AddStorage(topic, desc.SystemID, symHash, alias, deviceDesc.SystemIDAlias, symInfo.GetRawBuffer(), symInfo.CalculateSampleSize(), recType, desc.StreamType,out recordingInfo, desc.Source);
                    // Set only after AddStorage returns, so the rollback in the catch block undoes
                    // only a storage that this call created.
                    isNew = true;
                    MarkStorageCreatedIfNew(isNew, recordingInfo.ID);
                }
                else
                {
                    // For an existing storage, the source is filled in only when the stored one is
                    // empty. A non-empty device alias is passed on every time, and the manager
                    // updates it if it differs.
                    if (!string.IsNullOrEmpty(desc.Source) && string.IsNullOrEmpty(recordingInfo.SystemSource))
                    {
                        storeManager.UpdateSystemSourceIfEmpty(recordingInfo.ID, desc.Source);
                    }

                    if(!string.IsNullOrEmpty(deviceDesc?.SystemIDAlias))
                    {
                        storeManager.UpdateSystemIDAliasIfDifferent(recordingInfo.ID, deviceDesc.SystemIDAlias);
                    }
                }

                // A negative storage ID makes this return null before any location, table or
                // record entries are created.
                if (recordingInfo.ID < 0)
                {
                    return null;
                }

                // A device location is reused when an entry with the same address and coordinates
                // exists, otherwise it is added. Devices without a location fall back to location
                // entry 0.
                if (deviceDesc.Location != null)
                {
                    if (!storeManager.FindLocation(deviceDesc.Location.Address, deviceDesc.Location.DD_Latitude, deviceDesc.Location.DD_Longitude, out locationInfo))
                    {
                        storeManager.AddLocation(deviceDesc.Location.Address, deviceDesc.Location.DD_Latitude, deviceDesc.Location.DD_Longitude,  out locationInfo);
                    }
                }
                else
                {
                    locationInfo = storeManager.GetLocation(0);
                }

                // The auto ID counter is queried only when the name contains "{AutoID}"; otherwise
                // 0 goes to the wildcard replacement.
                int cnt = 0;
                if (recordName.Contains("{AutoID}"))
                {
                    cnt = storeManager.GetNextRecordAutoID(recordingInfo.ID);
                }

                // From here on, the resolved name is used for both the data table and the record
                // entry, not the template.
                recordName = Wildcards.CheckAndReplace(recordName, cnt, topic, desc);

                MsSQLDBDataTableInfo dataTableInfo;
                // Order matters here. The record needs the data table ID, and the physical binary
                // table is created under the registered table name.
                storeManager.AddDataTable(alias, recordName, symHash, true, out dataTableInfo);

                MsSQLDBRecordInfo dataInfo;
                storeManager.AddRecord(recordingInfo.ID, dataTableInfo.ID, locationInfo.ID, recordName, (long)desc.CycleTime, 0, 0, true, PlainDBColumnMode.None, out dataInfo);

                storeManager.CreateBinaryDataTable(dataTableInfo.TableName);
                                
                // The item receives all four management entries plus this store's write length and
                // write period limits.
                return new DataStorageItem_MsSQL(this.ConnectionString, dataInfo, dataTableInfo, recordingInfo, locationInfo, maxWriteLength: this.MaxDataWriteLength, minWritePeriodMs: this.MinWritePeriodMs, this.StorageUpdate);
            }
            catch (Exception ex)
            {
                // Any failure is logged, a storage added by this call is rolled back, and null is
                // returned instead of rethrowing.
                LogError($"Error initializing access to Storage Source: {ex.Message}");
                this.RollBackNewStorageIfNeeded(isNew, recordingInfo.ID);
                return null;
            }
        }

        /// <summary>
        /// Rebuilds a storage item for an existing record. It loads the storage by the recording's
        /// ID, then the record, then its data table and location through the IDs stored on the
        /// record.
        /// </summary>
        protected override DataStorageItem _InitializeExistingStorageItem(RecordInfo info)
        {
            MsSQLDBStorageInfo recordingInfo = storeManager.GetStorage(info.HistoricalRecordingInfo.HistoricalID);
            MsSQLDBRecordInfo recordInfo = storeManager.GetRecord(info.RecordID);
            MsSQLDBDataTableInfo dataTableInfo = storeManager.GetDataTable(recordInfo.TableID);
            LocationInfo locationInfo = storeManager.GetLocation(recordInfo.LocationID);
            return new DataStorageItem_MsSQL(this.ConnectionString, recordInfo, dataTableInfo, recordingInfo, locationInfo, this.MaxDataWriteLength, minWritePeriodMs: this.MinWritePeriodMs, this.StorageUpdate);
        }

        /// <summary>
        /// Cancellation is checked only before connecting. After a successful connect, the base
        /// tables are checked on every call and created when missing.
        /// </summary>
        protected override bool _Connect(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            this.OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Trying to connect...");
            if (this.storeManager.Connect())
            {
                this.OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Connected, checking if base tables exists");

                if (!this.storeManager.CheckIfBaseTableExist(out string[] partialResults))
                {
                    this.OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Base tables not found! -> Creating base tables");

                    this.storeManager.CreateBaseTables(partialResults);

                    this.OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Basetables created");
                }
                else
                {
                    this.OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Basetables found!");
                }

                return true;
            }
            // A Failed status is raised before the exception, so status listeners see the failure
            // even though the caller receives an exception rather than false.
            this.OnStatusMessageReceived(DataStoreCheckStatus.Failed, "Connection to MsSQL (" + this.Storagename + ") could not be established.");
            throw new Exception("Connection to MsSQL (" + this.Storagename + ") could not be established.");
        }
        protected override void _Disconnect()
        {
            this.storeManager.Disconnect();
        }

        public override Task<bool> CheckConnection()
        {
            // Runs the check on the thread pool and resolves to false when no store manager is
            // set.
            return Task.Run(() => { return this.storeManager != null ? this.storeManager.CheckConnection() : false; });
        }

        /// <summary>
        /// Iterator method: nothing runs until enumeration starts. A null store manager yields an
        /// empty sequence.
        /// </summary>
        public override IEnumerable<HistoricalRecordingInfo> Browse()
        {
            if (this.storeManager != null)
            {
                List<MsSQLDBStorageInfo> list;
                // C# does not allow yield return inside a try block that has a catch clause, so
                // all storages are loaded into a list here and yielded afterwards. A loading error
                // is logged at debug level and rethrown on the first MoveNext.
                try
                {
                    list = this.storeManager.GetStorages().ToList();
                }
                catch (Exception ex)
                {
                    LogDebug($" Error Browsing MsSQLData_{StorageGuid}:{ex.Message.ToString()}");
                    throw;
                }

                
                foreach (MsSQLDBStorageInfo storInfo in list)
                {
                    var storageInfo = storInfo;
                    // Each storage row becomes a recording with Undefined status, with layout and
                    // system ID converted to strings.
                    yield return new HistoricalRecordingInfo(storageInfo.Topic, storageInfo.Layout.ToString(), storageInfo.SystemID.ToString(), storageInfo.Alias, storageInfo.StreamType,
                        storageInfo.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, storageInfo.SystemIDAlias,storageInfo.SystemSource, storageInfo.LoggerStreamType);
                }
            }
        }
        /// <summary>
        /// Returns an empty list when no store manager is set.
        /// </summary>
        public override List<RecordInfo> BrowseRecords(HistoricalRecordingInfo info)
        {
            List<RecordInfo> recordInfos = new List<RecordInfo>();

            if (this.storeManager != null)
            {
                foreach (var r in this.storeManager.GetRecords(info.HistoricalID, true))
                {
                    recordInfos.Add(this.CreateRecord(r, info));
                }
            }

            // Sorts nulls first, then by ascending start ticks. For example, entries with starts
            // 300, null and 100 come out as null, 100, 300.
            recordInfos.Sort((x, y) =>
            {
                if (x == null && y == null) return 0;
                else if (x == null) return -1;
                else if (y == null) return 1;
                else return x.StartTimestampTicks.CompareTo(y.StartTimestampTicks);
            });

            return recordInfos;
        }

        /// <summary>
        /// Narrows CycleTime to uint and always applies the timestamps. GetRecordInfo, by contrast,
        /// skips them for a non-positive start.
        /// </summary>
        private RecordInfo CreateRecord(MsSQLDBRecordInfo recordInfo, HistoricalRecordingInfo info)
        {
            RecordInfo recInfo = new RecordInfo(
                recordInfo.ID,
                recordInfo.Alias,
                false,
                (uint)recordInfo.CycleTime,
                info);

            recInfo.UpdateTimestamps(recordInfo.StartTimestamp, recordInfo.EndTimestamp, false);

            return recInfo;
        }

        /// <summary>
        /// This store offers no sub-records and returns null, not an empty list.
        /// </summary>
        public override List<SubRecordInfo> BrowseSubRecords(RecordInfo info)
        {
            return null;
        }

        /// <summary>
        /// With no store manager, a default storage entry is converted, so the result is a
        /// HistoricalRecordingInfo object in both cases.
        /// </summary>
        public override HistoricalRecordingInfo GetRecording(long recordingID)
        {
            MsSQLDBStorageInfo recordingInfo = new MsSQLDBStorageInfo();

            if (this.storeManager != null)
            {
                recordingInfo = this.storeManager.GetStorage(recordingID);
            }

            return new HistoricalRecordingInfo(recordingInfo.Topic, recordingInfo.Layout.ToString(), recordingInfo.SystemID.ToString(), recordingInfo.Alias, recordingInfo.StreamType,
                        recordingInfo.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, recordingInfo.SystemIDAlias,recordingInfo.SystemSource, recordingInfo.LoggerStreamType);

        }

        public override long GetRecordCountByStorage(long storageID)
        {
            return this.storeManager.GetRecordCount(storageID);
        }

        public override RecordInfo GetRecordInfo(long recordID, HistoricalRecordingInfo histRecordingInfo)
        {
            MsSQLDBRecordInfo recordInfo = this.storeManager.GetRecord(recordID);
            
            // When no recording info is supplied, it is rebuilt from the storage entry that the
            // record points to.
            if (histRecordingInfo == null)
            {
                MsSQLDBStorageInfo recordingInfo = this.storeManager.GetStorage(recordInfo.StorageID);
                histRecordingInfo = new HistoricalRecordingInfo(recordingInfo.Topic, recordingInfo.Layout.ToString(), recordingInfo.SystemID.ToString(), recordingInfo.Alias, recordingInfo.StreamType,
                            recordingInfo.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, recordingInfo.SystemIDAlias, recordingInfo.SystemSource, recordingInfo.LoggerStreamType);
            }

            RecordInfo rInfo = new RecordInfo(recordInfo.ID, recordInfo.Alias, false, (uint)recordInfo.CycleTime,histRecordingInfo);
            
            // Timestamps are applied only for a positive start, so a record that was never written
            // keeps the initial timestamps RecordInfo gives it.
            if (recordInfo.StartTimestamp > 0)
            {
                rInfo.UpdateTimestamps(recordInfo.StartTimestamp, recordInfo.EndTimestamp, false);
            }

            return rInfo;
        }

        public override HistoricalRecordingInfo GetHistoricalRecordingInfo(long recordingID)
        {
            MsSQLDBStorageInfo recordingInfo = this.storeManager.GetStorage(recordingID);
            // A non-positive storage ID makes this return null instead of an info object.
            if (recordingInfo.ID > 0)
            {
                return new HistoricalRecordingInfo(recordingInfo.Topic, recordingInfo.Layout.ToString(), recordingInfo.SystemID.ToString(), recordingInfo.Alias, recordingInfo.StreamType,
                   recordingInfo.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, recordingInfo.SystemIDAlias, recordingInfo.SystemSource, recordingInfo.LoggerStreamType);
            }

            return null;
        }

        /// <summary>
        /// The outputs stay Guid.Empty and zero when no store manager is set. Otherwise layout
        /// comes from the storage, and cycle time and data size come from the recording's first
        /// record.
        /// </summary>
        public override void GetHeader(HistoricalRecordingInfo recordingInfo, out Guid layout, out uint cycleTime, out uint dataSize)
        {
            layout = Guid.Empty;
            cycleTime = 0;
            dataSize = 0;

            if (this.storeManager != null)
            {
                while (true)
                {
                    // Reset on every pass so the catch block removes the record read in this pass.
                    MsSQLDBRecordInfo recordInfo = new MsSQLDBRecordInfo();
                    try
                    {
                        MsSQLDBStorageInfo storageInfo = this.storeManager.GetStorage(recordingInfo.HistoricalID);
                        layout = storageInfo.Layout;


                        recordInfo = this.storeManager.GetRecords(recordingInfo.HistoricalID, true).FirstOrDefault<MsSQLDBRecordInfo>();
                        cycleTime = (uint)recordInfo.CycleTime;
                        dataSize = this.storeManager.GetDataTableSize(recordInfo.TableID);

                        break;
                    }
                    catch (Microsoft.Data.SqlClient.SqlException e) when (e.Number == 208)
                    {
                        LogWarning($"Table (from recording [{recordingInfo.HistoricalID}]) not found: {e.Message}");
                        try
                        {
                            this.storeManager.DeleteRecord_ManagementEntry(recordInfo.ID, recordInfo.TableID, true, false);
                            continue;
                        }
                        catch (Exception ex)
                        {
                            // If removing the entry fails, the loop ends, keeping whatever outputs
                            // were already set in this pass.
                            LogWarning("Error delete missing RecordTable: " + ex.Message);
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Location is taken from the record with the highest ID, and varyingRecordLocations is
        /// always reported as false.
        /// </summary>
        public override bool GetLocation(HistoricalRecordingInfo recordingInfo, out string address, out double longitude, out double latitude, out bool varyingRecordLocations)
        {
            address = null;
            longitude = 0.0;
            latitude = 0.0;
            varyingRecordLocations = false;

            if (this.storeManager != null)
            {
                MsSQLDBRecordInfo recordInfo = 
                    this.storeManager.GetRecords(recordingInfo.HistoricalID, true).
                    OrderByDescending(r => r.ID).
                    FirstOrDefault<MsSQLDBRecordInfo>();

                LocationInfo locationInfo = this.storeManager.GetLocation(recordInfo.LocationID);
                address = locationInfo.Address;
                longitude = locationInfo.Longitude;
                latitude = locationInfo.Latitude;
                varyingRecordLocations = false;
            }

            // && binds tighter than ||, so the result is true when an address is present or both
            // coordinates are nonzero. For example, a null address with longitude 8.5 and latitude
            // 0.0 gives false.
            return !string.IsNullOrEmpty(address) || longitude != 0.0 && latitude != 0.0;
        }

        /// <summary>
        /// Reads the symbol buffer from the storage entry of the recording's first record; buffer
        /// stays null when no store manager is set.
        /// </summary>
        public override void GetSymInfo(HistoricalRecordingInfo recordingInfo, out byte[] buffer)
        {
            buffer = null;

            if (this.storeManager != null)
            {
                MsSQLDBRecordInfo recordInfo = this.storeManager.GetRecords(recordingInfo.HistoricalID, true).FirstOrDefault<MsSQLDBRecordInfo>();
                MsSQLDBStorageInfo storageInfo = this.storeManager.GetStorage(recordInfo.StorageID);
                buffer = storageInfo.SymbolInfo;
            }
        }

        protected override void _DeleteHistoricalRecording(HistoricalRecordingInfo info)
        {
            // Does nothing when no store manager is set.
            if (this.storeManager != null)
            {
                this.storeManager.DeleteStorage(info.HistoricalID, true);
            }
        }

        /// <summary>
        /// The returned RecordInfo is built before DeleteRecord, so it still describes the removed
        /// record. Null is returned when no store manager is set or when the lookup returns a
        /// different ID.
        /// </summary>
        protected override RecordInfo _DeleteRecord(long recordId)
        {
            RecordInfo recInfo = null;
            if (this.storeManager != null)
            {
                MsSQLDBRecordInfo recordInfo = this.storeManager.GetRecord(recordId);
                if (recordInfo.ID == recordId)
                {
                    MsSQLDBStorageInfo recordingInfo = this.storeManager.GetStorage(recordInfo.StorageID);
                    HistoricalRecordingInfo histRecordingInfo = new HistoricalRecordingInfo(recordingInfo.Topic, recordingInfo.Layout.ToString(), recordingInfo.SystemID.ToString(), recordingInfo.Alias, recordingInfo.StreamType,
                             recordingInfo.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, recordingInfo.SystemIDAlias, recordingInfo.SystemSource, recordingInfo.LoggerStreamType);

                    recInfo = new RecordInfo(recordInfo.ID, recordInfo.Alias, false, (uint)recordInfo.CycleTime, histRecordingInfo);
                    this.storeManager.DeleteRecord(recordId, true);
                }
            }

            return recInfo;
        }

        /// <summary>
        /// Adds data-based cleanup to the modes the base class supports.
        /// </summary>
        public override CleanupModeSupport SupportedModes => base.SupportedModes | CleanupModeSupport.DataBased;

        /// <summary>
        /// Write self-test, using result codes shared with CanRead and CanDelete: 0 for success, 1
        /// for an exception, 2 when the check fails and 3 when canceled. It creates the test table
        /// when missing and writes one row spanning the test window.
        /// </summary>
        public override async Task<int> CanWrite(CancellationToken cancellationToken)
        {
            // Both timestamps come from a single DateTime.Now reading, so the window is exactly
            // one second wide.
            var now = DateTime.Now;
            this.TestStartTimeStamp = now.ToFileTime();
            this.TestEndTimeStamp = now.AddSeconds(1).ToFileTime();
            // Test table schema, with two bigint time columns and a varbinary(max) payload. The
            // DataTable built below uses the same column names.
            MsSQLStoreManager.MsSQLDBTableColumnInfo[] columnInfo =
               new MsSQLStoreManager.MsSQLDBTableColumnInfo[]{
                  new MsSQLStoreManager.MsSQLDBTableColumnInfo("_start","bigint",null,false),
                  new MsSQLStoreManager.MsSQLDBTableColumnInfo("_end","bigint",null,false),
                  new MsSQLStoreManager.MsSQLDBTableColumnInfo("Data","varbinary","(max)",false)
                      };
            try
            {
                // A cancellation check before each database step lets a timeout stop the test
                // before the next call.
                cancellationToken.ThrowIfCancellationRequested();
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Checking if {TestTableName} exists...");
                if (!storeManager.TableExist(TestTableName))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"TestTable not found! Creating {TestTableName}");
                    storeManager.CreateTestTable(storeManager.Namespace, TestTableName, columnInfo);
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Created {TestTableName}");
                }
                else
                {
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"{TestTableName} found!");
                }
                cancellationToken.ThrowIfCancellationRequested();

                using DataTable dTable = new DataTable();

                dTable.Columns.Add("_start", typeof(long));
                dTable.Columns.Add("_end", typeof(long));
                dTable.Columns.Add("Data", typeof(byte[]));

                dTable.Rows.Add(this.TestStartTimeStamp, this.TestEndTimeStamp, testData);
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Trying to write: _start {TestStartTimeStamp}->({now}) _end {TestEndTimeStamp}->({now.AddSeconds(1)}) Data ({testData[0]})");
                cancellationToken.ThrowIfCancellationRequested();
                // A faulted task rethrows at the await and maps to 1; a canceled one maps to 3.
                var t = this.storeManager.AddData(TestTableName, dTable, 1000, 500, 100);
                await t;
                return t.IsCompletedSuccessfully ? 0 : 2;
            }
            catch (OperationCanceledException)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Timedout, "Operation canceled!");
                return 3;
            }
            catch (Exception e)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Error, e.Message);
                return 1;
            }
        }
        /// <summary>
        /// Read self-test: returns 0 if at least one row is read back within the window CanWrite
        /// set, and 2 if none is. Without a prior CanWrite, both timestamps are 0 and the window
        /// sits at the file-time epoch.
        /// </summary>
        public override async Task<int> CanRead(CancellationToken cancellationToken)
        {
            bool dataReceived = false;
            var from = DateTime.FromFileTime(TestStartTimeStamp);
            var to = DateTime.FromFileTime(TestEndTimeStamp);
            try
            {            
                cancellationToken.ThrowIfCancellationRequested();
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Trying to select data between: {from} and {to} in table: {TestTableName}");
                // The blocking enumeration runs on the thread pool and checks cancellation per
                // row. An OperationCanceledException raised inside passes through the await to the
                // catch below.
                await Task.Run(() =>
                {
                    foreach (byte[] data in storeManager.GetBinaryData(TestTableName, TestStartTimeStamp, TestEndTimeStamp))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        dataReceived = true;
                        OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Received data: " + data.ToString());
                    }
                });
                return dataReceived ? 0 : 2;
            }
            catch (OperationCanceledException)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Timedout, "Operation canceled!");
                return 3;
            }
            catch (Exception e)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Error, e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Delete self-test: deletes test rows bounded by the window end, re-reads the window to
        /// confirm they are gone, then drops the test table.
        /// </summary>
        public override async Task<int> CanDelete(CancellationToken cancellationToken)
        {
            // Starts true and becomes false if rows are still found after the delete; the table drop
            // only reports its own result.
            bool deleted = true;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Run(async () =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Trying to delete data prior to {TestEndTimeStamp} -> ({DateTime.FromFileTime(TestEndTimeStamp)})!");
                    // The delete uses the same end bound as the read that follows, so any row
                    // still returned counts as not deleted.
                    storeManager.DeleteTESTBinaryDataRows_TimeBased(TestTableName, TestEndTimeStamp, TestReordID);
                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Looking if deleted data is gone");
                    foreach (byte[] data in storeManager.GetBinaryData(TestTableName, TestStartTimeStamp, TestEndTimeStamp))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        deleted = false;
                        OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Received data: " + data.ToString());
                    }

                    OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Trying to drop the test data table");
                    // The table is dropped whether or not the row delete succeeded, so a later
                    // CanWrite starts by creating it again.
                    storeManager.DeleteTable(storeManager.Namespace, TestTableName);

                    if (!storeManager.TableExist(TestTableName))
                    {
                        OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Deleted test-data table");
                    }
                    else
                    {
                        OnStatusMessageReceived(DataStoreCheckStatus.Failed, "Deletion of test-data table failed!");
                    }
                });


                return deleted ? 0 : 2;
            }
            catch (OperationCanceledException)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Timedout, "Operation canceled!");
                return 3;
            }
            catch (Exception e)
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Error, e.Message);
                return 1;
            }
        }
    }
}
