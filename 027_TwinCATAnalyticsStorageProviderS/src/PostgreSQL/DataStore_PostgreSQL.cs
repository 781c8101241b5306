/*
 * Provides a PostgreSQL-backed data store on top of the shared DataStore base class. All database
 * work goes through a PostgreSQLStoreManager kept in the base class's dbStoreManBase slot and
 * reached through the storeManager cast. After _Connect has created any missing base tables,
 * storage items are created for new streams or reopened for known records. Management entries
 * whose data tables have vanished are removed along the way. Recordings and records can be browsed
 * and deleted, and CanWrite, CanRead and CanDelete form a self-test that must run in that order,
 * because they share TestTimeStamp and the test table.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.Data.Common;
using global::System.IO;
using global::System.Linq;
using global::System.Reflection;
using global::System.Runtime.InteropServices;
using global::System.Threading;
using global::System.Threading.Tasks;
using global::TwinCAT.Analytics.StorageProvider.ASP_Enum;
using global::TwinCAT.Analytics.StorageProvider.Info;
using static TwinCAT.Analytics.StorageProvider.Storage.PostgreSQL.PostgreSQLStoreManager;

namespace TwinCAT.Analytics.StorageProvider.Storage.PostgreSQL;


public class DataStore_PostgreSQL : DataStore
{
    /// <summary>
    /// Written only by CanWrite; CanRead and CanDelete use it as the start of their one-second
    /// window. If CanWrite has not run on this instance, it is DateTime.MinValue.
    /// </summary>
    private DateTime TestTimeStamp;

    /// <summary>
    /// Scratch table used by the write/read/delete self-test; CanWrite creates it when missing and
    /// CanDelete drops it.
    /// </summary>
    private string TestTableName = "TestDataTable";

    /// <summary>
    /// Sets none of this class's own properties, so ConnectionString stays null, StorageGuid stays
    /// Guid.Empty and ColumnMode keeps its default value.
    /// </summary>
    public DataStore_PostgreSQL(StorageUpdates storageUpdate)
        : base(storageUpdate, GetExecutingPath())
    {
    }

    /// <summary>
    /// Reads every constructor argument from the settings object, including the password from
    /// GetPassword, and forwards them to the overload below.
    /// </summary>
    public DataStore_PostgreSQL(Settings.PostgreSQLStorageSettings settings, StorageUpdates storageUpdate)
        : this(settings.ConnectionString, settings.GetPassword(), settings.ColumnMode, settings.StorageInfos.StorageName, settings.StorageInfos.StorageGUID, storageUpdate, settings.MaxWriteLen, settings.MinWritePeriodMs)
    {
    }

    /// <summary>
    /// Every occurrence of "***" in connString is replaced by the password before the string is
    /// stored, so ConnectionString and any copies made by _CreateNewInstance already hold it. The
    /// defaults 202400 and 30000 are passed to the base class as the maximum write length and the
    /// minimum write period in milliseconds.
    /// </summary>
    public DataStore_PostgreSQL(string connString, string password, string columnMode, string storagename, Guid storageGuid, StorageUpdates storageUpdate, long dataWriteLen = 202400L, long minWritePeriodMs = 30000L)
        : this(connString.Replace("***", password), columnMode, storagename, storageGuid, storageUpdate, dataWriteLen, minWritePeriodMs)
    {
    }

    /// <summary>
    /// Main constructor; the other full overloads end here, so this is where the store manager is
    /// created and the connection-error event is subscribed.
    /// </summary>
    public DataStore_PostgreSQL(string connString, string columnMode, string storagename, Guid storageGuid, StorageUpdates storageUpdate, long dataWriteLen = 202400L, long minWritePeriodMs = 30000L)
        : base(storageUpdate, GetExecutingPath(), dataWriteLen, minWritePeriodMs)
    {
        StorageGuid = storageGuid;
        Storagename = storagename;
        ConnectionString = connString;
        // The match is exact and case-sensitive: only "Grouped" selects Group. "Single",
        // "grouped", null or any other text all give Single.
        switch (columnMode)
        {
            case "Single":
                ColumnMode = PlainDBColumnMode.Single;
                break;
            case "Grouped":
                ColumnMode = PlainDBColumnMode.Group;
                break;
            default:
                ColumnMode = PlainDBColumnMode.Single;
                break;
        }
        // The manager is assigned before the event subscription because storeManager reads
        // dbStoreManBase; the setter below accepts it only because it is a PostgreSQLStoreManager.
        dbStoreManBase = new PostgreSQLStoreManager(ConnectionString);
        storeManager.ConnectionError += OnStorageConnectionError;
    }

    /// <summary>
    /// Returns the directory that contains this assembly, which both base constructor calls
    /// receive.
    /// </summary>
    protected static string GetExecutingPath()
    {
        return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }

    /// <summary>
    /// An 'as' cast, so this yields null whenever dbStoreManBase is null. That is why many methods
    /// below check it before use.
    /// </summary>
    protected PostgreSQLStoreManager storeManager => dbStoreManBase as PostgreSQLStoreManager;

    /// <summary>
    /// Narrows the base slot so that only a PostgreSQLStoreManager or null can be stored. This
    /// keeps the storeManager cast from silently turning a different manager into null.
    /// </summary>
    protected override IBaseStoreManager dbStoreManBase
    {
        get
        {
            return base.dbStoreManBase;
        }
        set
        {
            // Any non-null value of another type throws here, and the previous manager stays in
            // place.
            if (!(value is PostgreSQLStoreManager) && value != null)
            {
                throw new InvalidCastException("BaseStoreManager must be of type AlyDBStoreManager or null.");
            }
            base.dbStoreManBase = value;
        }
    }

    public string ConnectionString { get; }

    public PlainDBColumnMode ColumnMode { get; }

    public override eStoreType StoreType => eStoreType.PostgreSQL;

    public override string Storagename { get; }

    public override Guid StorageGuid { get; }

    /// <summary>
    /// Ignores args and maps ColumnMode back to the string the main constructor parses, so the mode
    /// survives the round trip. For example, Group becomes "Grouped", which is parsed back to
    /// Group. The connection string, name, GUID and write limits are copied unchanged.
    /// </summary>
    protected override IDataStore _CreateNewInstance(params object[] args)
    {
        string columnMode = "Single";
        if (ColumnMode == PlainDBColumnMode.Group)
        {
            columnMode = "Grouped";
        }
        return new DataStore_PostgreSQL(ConnectionString, columnMode, Storagename, StorageGuid, StorageUpdate, base.MaxDataWriteLength, base.MinWritePeriodMs);
    }

    /// <summary>
    /// Builds fresh settings from the GUID alone and goes through the settings constructor, so the
    /// connection string, password and limits come from whatever those settings supply.
    /// </summary>
    protected override DataStore CreateNewInstance(Guid storageGuid)
    {
        return new DataStore_PostgreSQL(new Settings.PostgreSQLStorageSettings(storageGuid), StorageUpdate);
    }

    /// <summary>
    /// Accepts only PostgreSQL settings; any other settings type, including null, returns null
    /// rather than throwing.
    /// </summary>
    public override DataStore CreateNewInstance(TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings_WithType settings, StorageUpdates storageUpdates)
    {
        if (settings is Settings.PostgreSQLStorageSettings settings2)
        {
            return new DataStore_PostgreSQL(settings2, storageUpdates);
        }
        return null;
    }

    /// <summary>
    /// Resolves or creates the storage row for the stream, resolves or creates its location,
    /// expands the record name, and registers the data table and the record. Only then does it
    /// create the physical table. If any step throws, it logs the error, removes the partly built
    /// record and removes the storage if this call created it, then returns null.
    /// </summary>
    protected override DataStorageItem _InitializeNewStorageItem(string topic, string alias, string recordName, TwinCAT.IoT.Communication.PayLoad.TcIoTDevice_Desc deviceDesc, TwinCAT.IoT.Communication.PayLoad.TcIoTStream_Desc desc, TwinCAT.IoT.Communication.Stream.TcIoTSymbolStream symInfo)
    {
        // Initialised to default values before the try block so the catch block can read their
        // IDs. A default ID of 0 makes both rollback helpers do nothing.
        PostgreSQLDBStorageInfo storageInfo = default(PostgreSQLDBStorageInfo);
        PostgreSQLDBRecordInfo recordInfo = default(PostgreSQLDBRecordInfo);
        bool createdNewStorage = false;
        try
        {
            // The symbol header hash is written back into desc.Layout and also used as the layout
            // key for the lookup and creation calls below.
            Guid layout = (desc.Layout = symInfo.Header.Hash);
            HistoricalRecordingInfo.RecordingStreamType recordingStreamType = (desc.IsEvtBsdStream ? HistoricalRecordingInfo.RecordingStreamType.EventbasedStream : HistoricalRecordingInfo.RecordingStreamType.CyclicStream);
            // A storage matches on topic, system ID, layout, stream type and alias, so a change in
            // any of them, such as a new symbol layout, creates a separate storage.
            if (!storeManager.FindStorage(topic, desc.SystemID, layout, recordingStreamType, alias, out storageInfo))
            {
                storeManager.AddStorage(topic, desc.SystemID, layout, recordingStreamType, desc.StreamType, alias, deviceDesc.SystemIDAlias, symInfo.GetRawBuffer(), symInfo.CalculateSampleSize(), out storageInfo, desc.Source);
                createdNewStorage = true;
                // createdNewStorage is set before this call, so if this call throws, the catch
                // block still removes the new storage.
                MarkStorageCreatedIfNew(createdNewStorage, storageInfo.ID);
            }
            else
            {
                // An existing storage only gains a source when it has none stored; a stored source
                // is never overwritten from here.
                if (!string.IsNullOrEmpty(desc.Source) && string.IsNullOrEmpty(storageInfo.SystemSource))
                {
                    storeManager.UpdateSystemSourceIfEmpty(storageInfo.ID, desc.Source);
                }
                if (!string.IsNullOrEmpty(deviceDesc?.SystemIDAlias))
                {
                    storeManager.UpdateSystemIDAliasIfDifferent(storageInfo.ID, deviceDesc.SystemIDAlias);
                }
            }
            // A negative storage ID returns null before any location, table or record is created,
            // so nothing needs rolling back.
            if (storageInfo.ID < 0)
            {
                return null;
            }
            LocationInfo locationInfo;
            // Known locations are matched on address, latitude and longitude; a new location row
            // is added only when all three do not match an existing one.
            if (deviceDesc.Location != null)
            {
                if (!storeManager.FindLocation(deviceDesc.Location.Address, deviceDesc.Location.DD_Latitude, deviceDesc.Location.DD_Longitude, out locationInfo))
                {
                    storeManager.AddLocation(deviceDesc.Location.Address, deviceDesc.Location.DD_Latitude, deviceDesc.Location.DD_Longitude, out locationInfo);
                }
            }
            else
            {
                // A device without a location is assigned the location row with ID 1.
                locationInfo = storeManager.GetLocation(1L);
            }
            // The next auto ID is fetched only when the name contains "{AutoID}"; otherwise 0 is
            // passed to the wildcard replacement.
            int recordAutoID = 0;
            if (recordName.Contains("{AutoID}"))
            {
                recordAutoID = storeManager.GetNextRecordAutoID(storageInfo.ID);
            }
            recordName = Wildcards.CheckAndReplace(recordName, recordAutoID, topic, desc);
            // The management entries come first: data table, then record, with both timestamps set
            // to 0. The physical table is created last, so a failure in ConvertSymbolInfoToSchema
            // or CreateDataTable leaves a record that the catch block deletes together with its
            // data table.
            storeManager.AddDataTable(alias, recordName, layout, ColumnMode, out var dataTableInfo);
            storeManager.AddRecord(storageInfo.ID, dataTableInfo.ID, locationInfo.ID, recordName, (long)desc.CycleTime, 0L, 0L, ColumnMode, out recordInfo);
            PostgreSQLDBTableSchemaItem[] schema = PostgreSQLStoreManager.ConvertSymbolInfoToSchema(symInfo, ColumnMode);
            storeManager.CreateDataTable(dataTableInfo.TableName, schema, ColumnMode);
            return new DataStorageItem_PostgreSQL(ConnectionString, ColumnMode, recordInfo, dataTableInfo, storageInfo, locationInfo, base.MaxDataWriteLength, base.MinWritePeriodMs, StorageUpdate);
        }
        catch (Exception ex)
        {
            LogError("Error initializing access to Storage Source: " + ex.Message);
            // The record is rolled back before the storage, so the storage no longer has this
            // record when RollBackNewStorageIfNeeded runs.
            RollBackPartialRecord(recordInfo);
            RollBackNewStorageIfNeeded(createdNewStorage, storageInfo.ID);
            return null;
        }
    }

    /// <summary>
    /// Deletes a record that this class started creating, together with its data table. An ID of 0
    /// or less means no record was added, so the method returns. A failed delete is only logged as
    /// a warning, so the caller's rollback still goes on to the storage.
    /// </summary>
    private void RollBackPartialRecord(PostgreSQLDBRecordInfo recordInfo)
    {
        if (recordInfo.ID <= 0)
        {
            return;
        }
        try
        {
            storeManager.DeleteRecord(recordInfo.ID, deleteDataTable: true);
        }
        catch (Exception ex)
        {
            LogWarning($"Failed to roll back partially created record {recordInfo.ID}: {ex.Message}");
        }
    }

    /// <summary>
    /// Reopens a known record for writing. All four lookups run before any check, and a record ID
    /// that differs from the requested one means the record row could not be read. Missing pieces
    /// are cleaned up through SelfHealDanglingRecord, and null is returned so the caller skips this
    /// record.
    /// </summary>
    protected override DataStorageItem _InitializeExistingStorageItem(RecordInfo info)
    {
        PostgreSQLDBStorageInfo storageInfo = storeManager.GetStorage(info.HistoricalRecordingInfo.HistoricalID);
        PostgreSQLDBRecordInfo recordInfo = storeManager.GetRecord(info.RecordID);
        PostgreSQLDBDataTableInfo dataTableInfo = storeManager.GetDataTable(recordInfo.TableID);
        LocationInfo locationInfo = storeManager.GetLocation(recordInfo.LocationID);
        if (recordInfo.ID != info.RecordID)
        {
            SelfHealDanglingRecord(recordInfo, info.RecordID);
            return null;
        }
        // An empty table name can mean the table row is gone or only that the read failed. Only a
        // confirmed absence leads to cleanup; an unreadable state just skips this call and deletes
        // nothing.
        if (string.IsNullOrEmpty(dataTableInfo.TableName))
        {
            bool tableRowAbsent;
            try
            {
                tableRowAbsent = storeManager.IsDataTableRowAbsent(recordInfo.TableID);
            }
            catch (Exception ex)
            {
                LogDebug($"Data table lookup for record [{recordInfo.ID}] unreadable ({ex.Message}) - skipping this pass without deleting.");
                return null;
            }
            if (tableRowAbsent)
            {
                SelfHealDanglingRecord(recordInfo, info.RecordID);
            }
            else
            {
                LogDebug($"Data table row for record [{recordInfo.ID}] still present despite an empty name read - skipping this pass.");
            }
            return null;
        }
        try
        {
            return new DataStorageItem_PostgreSQL(ConnectionString, ColumnMode, recordInfo, dataTableInfo, storageInfo, locationInfo, base.MaxDataWriteLength, base.MinWritePeriodMs, StorageUpdate);
        }
        catch (Npgsql.NpgsqlException ex2) when (ex2.SqlState == "42P01")
        {
            SelfHealDanglingRecord(recordInfo, info.RecordID);
            return null;
        }
    }

    /// <summary>
    /// Removes only the management entries of the record and of its data table. It does not drop a
    /// physical table, because callers reach it when that table is already missing. An ID of 0 or
    /// less means the record row is gone as well, so there is nothing left to delete. A failed
    /// delete is logged, and the entry is seen again on a later call.
    /// </summary>
    private void SelfHealDanglingRecord(PostgreSQLDBRecordInfo recordInfo, long requestedRecordID)
    {
        if (recordInfo.ID <= 0)
        {
            LogDebug($"Record [{requestedRecordID}] already removed - skipping (data table and management row are gone).");
            return;
        }
        LogDebug($"Data table of record [{recordInfo.ID}] already gone - removing its dangling management entry.");
        try
        {
            storeManager.DeleteRecord_ManagementEntry(recordInfo.ID, recordInfo.TableID, deleteDataTable_ManagementEntry: true);
        }
        catch (Exception ex)
        {
            LogDebug($"Could not remove dangling management entry for record [{recordInfo.ID}] (will retry next pass): {ex.Message}");
        }
    }

    /// <summary>
    /// Returns false without any status message when Connect fails. On success, it creates only the
    /// base tables reported missing and then ensures the cleanup indexes before reporting success.
    /// "Basetables found!" is sent in both branches, including right after the tables were created.
    /// </summary>
    protected override bool _Connect(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A reconnect after a lost connection (WaitingForReconnection) uses 10 as the first Connect
        // argument, a first connect uses 30.
        if (storeManager.Connect((base.StorageStatus == eStorageStatus.WaitingForReconnection) ? 10 : 30, cancellationToken))
        {
            OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Connected to PostgreSQL, Checking if base tables exist!");
            if (!storeManager.CheckIfBaseTableExist(out var missingTables))
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Warning, "Base tables not found! -> Creating base tables");
                storeManager.CreateBaseTables(missingTables);
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Basetables created");
            }
            OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Basetables found!");
            OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Ensuring cleanup indexes on data tables...");
            storeManager.EnsureDataTableIndexes(cancellationToken);
            return true;
        }
        return false;
    }

    protected override void _Disconnect()
    {
        // Passes the disconnect straight to the store manager.
        storeManager.Disconnect();
    }

    /// <summary>
    /// Runs the check on the thread pool and reports false when no store manager is set, without
    /// calling into the database.
    /// </summary>
    public override Task<bool> CheckConnection()
    {
        return Task.Run(() => storeManager != null && storeManager.CheckConnection());
    }

    /// <summary>
    /// An iterator, so the null check, the storage query and the logging run only when the caller
    /// starts enumerating. The storage list is fully read before the first yield, so a query
    /// failure is logged and rethrown to the enumerating caller. Storages with no record in the
    /// current ColumnMode are left out.
    /// </summary>
    public override IEnumerable<HistoricalRecordingInfo> Browse()
    {
        if (storeManager != null)
        {
            List<PostgreSQLDBStorageInfo> storageInfos;
            try
            {
                storageInfos = storeManager.GetStorages().ToList();
            }
            catch (Exception ex)
            {
                LogError($" Error Browsing PostgreSQLData_{StorageGuid}:{ex.Message.ToString()}");
                throw;
            }
            foreach (PostgreSQLDBStorageInfo si in storageInfos)
            {
                PostgreSQLDBStorageInfo postgreSQLDBStorageInfo = si;
                if (!storeManager.GetRecords(postgreSQLDBStorageInfo.ID, ColumnMode).Any())
                {
                    LogDebug($"Skip recording [{postgreSQLDBStorageInfo.Alias}, ID={postgreSQLDBStorageInfo.ID}] during browse because no records exist for column mode {ColumnMode}.");
                    continue;
                }
                yield return new HistoricalRecordingInfo(postgreSQLDBStorageInfo.Topic, postgreSQLDBStorageInfo.Layout.ToString(), postgreSQLDBStorageInfo.SystemID.ToString(), postgreSQLDBStorageInfo.Alias, postgreSQLDBStorageInfo.StreamType, postgreSQLDBStorageInfo.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, "", "", postgreSQLDBStorageInfo.LoggerStreamType);
            }
        }
    }

    /// <summary>
    /// Differs from Browse in which storages it keeps. A storage with no records at all is
    /// returned, so it can be reset. A storage is skipped only when all its records belong to the
    /// other column mode: for example, in Single mode, a storage holding 2 Grouped records gives an
    /// empty GetRecords result with a count of 2, so it is skipped.
    /// </summary>
    protected override IEnumerable<HistoricalRecordingInfo> GetRecordingsForReset()
    {
        if (storeManager != null)
        {
            List<PostgreSQLDBStorageInfo> storageInfos;
            try
            {
                storageInfos = storeManager.GetStorages().ToList();
            }
            catch (Exception ex)
            {
                LogDebug($" Error Browsing PostgreSQLData_{StorageGuid}:{ex.Message.ToString()}");
                throw;
            }
            foreach (PostgreSQLDBStorageInfo si in storageInfos)
            {
                PostgreSQLDBStorageInfo postgreSQLDBStorageInfo = si;
                if (!storeManager.GetRecords(postgreSQLDBStorageInfo.ID, ColumnMode).Any() && storeManager.GetRecordCount(postgreSQLDBStorageInfo.ID) > 0)
                {
                    LogDebug($"Skip recording [{postgreSQLDBStorageInfo.Alias}, ID={postgreSQLDBStorageInfo.ID}] during reset because it only has records of another column mode (current: {ColumnMode}).");
                    continue;
                }
                yield return new HistoricalRecordingInfo(postgreSQLDBStorageInfo.Topic, postgreSQLDBStorageInfo.Layout.ToString(), postgreSQLDBStorageInfo.SystemID.ToString(), postgreSQLDBStorageInfo.Alias, postgreSQLDBStorageInfo.StreamType, postgreSQLDBStorageInfo.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, "", "", postgreSQLDBStorageInfo.LoggerStreamType);
            }
        }
    }

    /// <summary>
    /// Returns an empty list when no store manager is set. Otherwise the records of the current
    /// column mode are sorted by StartTimestampTicks in ascending order, with null entries placed
    /// first.
    /// </summary>
    public override List<RecordInfo> BrowseRecords(HistoricalRecordingInfo info)
    {
        List<RecordInfo> records = new List<RecordInfo>();
        if (storeManager != null)
        {
            foreach (PostgreSQLDBRecordInfo recordInfo in storeManager.GetRecords(info.HistoricalID, ColumnMode))
            {
                records.Add(CreateRecord(recordInfo, info));
            }
        }
        records.Sort(delegate (RecordInfo x, RecordInfo y)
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
    /// Always copies both timestamps, unlike GetRecordInfo, which copies them only when
    /// StartTimestamp is above 0.
    /// </summary>
    private RecordInfo CreateRecord(PostgreSQLDBRecordInfo recordInfo, HistoricalRecordingInfo info)
    {
        RecordInfo record = new RecordInfo(recordInfo.ID, recordInfo.Alias, hasSubRecords: false, (uint)recordInfo.CycleTime, info);
        record.UpdateTimestamps(recordInfo.StartTimestamp, recordInfo.EndTimestamp);
        return record;
    }

    /// <summary>
    /// Records here are built with hasSubRecords set to false, and this method returns null instead
    /// of a list.
    /// </summary>
    public override List<SubRecordInfo> BrowseSubRecords(RecordInfo info)
    {
        return null;
    }

    /// <summary>
    /// Without a store manager, the result is built from a default storage struct, so its ID is 0
    /// and its layout is Guid.Empty. It is never null, unlike GetHistoricalRecordingInfo, which
    /// returns null for such an ID.
    /// </summary>
    public override HistoricalRecordingInfo GetRecording(long recordingID)
    {
        PostgreSQLDBStorageInfo storageInfo = default(PostgreSQLDBStorageInfo);
        if (storeManager != null)
        {
            storageInfo = storeManager.GetStorage(recordingID);
        }
        return new HistoricalRecordingInfo(storageInfo.Topic, storageInfo.Layout.ToString(), storageInfo.SystemID.ToString(), storageInfo.Alias, storageInfo.StreamType, storageInfo.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, storageInfo.SystemIDAlias, storageInfo.SystemSource, storageInfo.LoggerStreamType);
    }

    public override long GetRecordCountByStorage(long storageID)
    {
        return storeManager.GetRecordCount(storageID);
    }

    /// <summary>
    /// When no recording is passed in, it is rebuilt from the record's StorageID. Timestamps are
    /// copied only when StartTimestamp is positive, so a record added with 0 keeps whatever
    /// RecordInfo holds by default.
    /// </summary>
    public override RecordInfo GetRecordInfo(long recordID, HistoricalRecordingInfo histRecordingInfo)
    {
        PostgreSQLDBRecordInfo recordInfo = storeManager.GetRecord(recordID);
        if (histRecordingInfo == null)
        {
            PostgreSQLDBStorageInfo storageInfo = storeManager.GetStorage(recordInfo.StorageID);
            histRecordingInfo = new HistoricalRecordingInfo(storageInfo.Topic, storageInfo.Layout.ToString(), storageInfo.SystemID.ToString(), storageInfo.Alias, storageInfo.StreamType, storageInfo.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, storageInfo.SystemIDAlias, storageInfo.SystemSource, storageInfo.LoggerStreamType);
        }
        RecordInfo recordInfo2 = new RecordInfo(recordInfo.ID, recordInfo.Alias, hasSubRecords: false, (uint)recordInfo.CycleTime, histRecordingInfo);
        if (recordInfo.StartTimestamp > 0)
        {
            recordInfo2.UpdateTimestamps(recordInfo.StartTimestamp, recordInfo.EndTimestamp);
        }
        return recordInfo2;
    }

    /// <summary>
    /// Returns null when the storage lookup yields an ID of 0 or less, meaning there is no such
    /// recording.
    /// </summary>
    public override HistoricalRecordingInfo GetHistoricalRecordingInfo(long recordingID)
    {
        PostgreSQLDBStorageInfo storageInfo = storeManager.GetStorage(recordingID);
        if (storageInfo.ID <= 0)
        {
            return null;
        }
        return new HistoricalRecordingInfo(storageInfo.Topic, storageInfo.Layout.ToString(), storageInfo.SystemID.ToString(), storageInfo.Alias, storageInfo.StreamType, storageInfo.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, storageInfo.SystemIDAlias, storageInfo.SystemSource, storageInfo.LoggerStreamType);
    }

    /// <summary>
    /// The out values start empty or zero and stay that way without a store manager. Layout and
    /// data size come from the storage, and the cycle time comes from the first record in the
    /// current column mode, cast to uint. On undefined_table (42P01), the loop removes that
    /// record's management entries and tries again. The loop ends after a clean read or a failed
    /// cleanup, and whatever values were assigned before the failure are kept.
    /// </summary>
    public override void GetHeader(HistoricalRecordingInfo recordingInfo, out Guid layout, out uint cycleTime, out uint dataSize)
    {
        layout = Guid.Empty;
        cycleTime = 0u;
        dataSize = 0u;
        if (storeManager == null)
        {
            return;
        }
        while (true)
        {
            PostgreSQLDBRecordInfo recordInfo = default(PostgreSQLDBRecordInfo);
            try
            {
                PostgreSQLDBStorageInfo storageInfo = storeManager.GetStorage(recordingInfo.HistoricalID);
                layout = storageInfo.Layout;
                dataSize = storageInfo.DataSize;
                recordInfo = storeManager.GetRecords(recordingInfo.HistoricalID, ColumnMode).FirstOrDefault();
                cycleTime = (uint)recordInfo.CycleTime;
            }
            catch (Npgsql.NpgsqlException ex) when (ex.SqlState == "42P01")
            {
                LogWarning($"Table (from recording [{recordingInfo.HistoricalID}]) not found: {ex.Message}");
                try
                {
                    storeManager.DeleteRecord_ManagementEntry(recordInfo.ID, recordInfo.TableID, deleteDataTable_ManagementEntry: true);
                    continue;
                }
                catch (Exception ex2)
                {
                    LogWarning("Error delete missing RecordTable: " + ex2.Message);
                }
            }
            break;
        }
    }

    /// <summary>
    /// Uses the location of the record with the highest ID in the current column mode;
    /// varyingRecordLocations is always false. The result is true when an address is present or
    /// both coordinates are non-zero. For example, no address with latitude 0.0 and longitude 8.5
    /// returns false.
    /// </summary>
    public override bool GetLocation(HistoricalRecordingInfo recordingInfo, out string address, out double longitude, out double latitude, out bool varyingRecordLocations)
    {
        address = null;
        longitude = 0.0;
        latitude = 0.0;
        varyingRecordLocations = false;
        if (storeManager != null)
        {
            PostgreSQLDBRecordInfo recordInfo = storeManager.GetRecords(recordingInfo.HistoricalID, ColumnMode).OrderByDescending((PostgreSQLDBRecordInfo r) => r.ID).FirstOrDefault();
            LocationInfo l = storeManager.GetLocation(recordInfo.LocationID);
            address = l.Address;
            longitude = l.Longitude;
            latitude = l.Latitude;
            varyingRecordLocations = false;
        }
        return !string.IsNullOrEmpty(address) || (longitude != 0.0 && latitude != 0.0);
    }

    /// <summary>
    /// The symbol buffer is taken from the storage that the first record in the current column mode
    /// points to, not looked up directly by recordingInfo.HistoricalID.
    /// </summary>
    public override void GetSymInfo(HistoricalRecordingInfo recordingInfo, out byte[] buffer)
    {
        buffer = null;
        if (storeManager != null)
        {
            PostgreSQLDBRecordInfo firstRecordInfo = storeManager.GetRecords(recordingInfo.HistoricalID, ColumnMode).FirstOrDefault();
            PostgreSQLDBStorageInfo storageInfo = storeManager.GetStorage(firstRecordInfo.StorageID);
            buffer = storageInfo.SymbolInfo;
        }
    }

    /// <summary>
    /// Deletes the storage together with its data tables; nothing happens without a store manager.
    /// </summary>
    protected override void _DeleteHistoricalRecording(HistoricalRecordingInfo info)
    {
        if (storeManager != null)
        {
            storeManager.DeleteStorage(info.HistoricalID, deleteDataTables: true);
        }
    }

    /// <summary>
    /// Returns a RecordInfo for the deleted record, built before the delete. It returns null and
    /// deletes nothing when the record lookup gives a different ID, when the owning storage reads
    /// back as the default struct, or when there is no store manager.
    /// </summary>
    protected override RecordInfo _DeleteRecord(long recordId)
    {
        RecordInfo recordInfo = null;
        if (storeManager != null)
        {
            PostgreSQLDBRecordInfo record = storeManager.GetRecord(recordId);
            if (record.ID == recordId)
            {
                PostgreSQLDBStorageInfo storageInfo = storeManager.GetStorage(record.StorageID);
                if (!storageInfo.Equals(default(PostgreSQLDBStorageInfo)))
                {
                    HistoricalRecordingInfo recording = new HistoricalRecordingInfo(storageInfo.Topic, storageInfo.Layout.ToString(), storageInfo.SystemID.ToString(), storageInfo.Alias, storageInfo.StreamType, storageInfo.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, storageInfo.SystemIDAlias, storageInfo.SystemSource, storageInfo.LoggerStreamType);
                    recordInfo = new RecordInfo(record.ID, record.Alias, hasSubRecords: false, (uint)record.CycleTime, recording);
                    storeManager.DeleteRecord(recordId, deleteDataTable: true);
                }
                else
                {
                    LogWarning($"Recording with ID [{record.StorageID}] not available.");
                }
            }
        }
        return recordInfo;
    }

    /// <summary>
    /// Self-test step one, which sets TestTimeStamp for the later steps. It creates the test table
    /// if it is missing and writes one row (TestTimeStamp, 32). The result is 0 when the write task
    /// succeeds, 3 on cancellation and 1 on any other exception; each failure is also reported as a
    /// status message.
    /// </summary>
    public override async Task<int> CanWrite(CancellationToken cancellationToken)
    {
        TestTimeStamp = DateTime.Now;
        PostgreSQLDBTableColumnInfo[] testTableColumns = new PostgreSQLDBTableColumnInfo[2]
        {
            new PostgreSQLDBTableColumnInfo("_time", "timestamp"),
            new PostgreSQLDBTableColumnInfo("Data", "bigint")
        };
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Checking if TestDataTable exists...");
            if (!storeManager.TableExist(TestTableName))
            {
                cancellationToken.ThrowIfCancellationRequested();
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "TestTable not found! Creating TestDataTable");
                storeManager.CreateTESTTable(storeManager.Namespace, TestTableName, testTableColumns);
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Created TestDataTable");
            }
            else
            {
                OnStatusMessageReceived(DataStoreCheckStatus.Pending, "TestDataTable found!");
            }
            cancellationToken.ThrowIfCancellationRequested();
            using System.Data.DataTable writeData = new System.Data.DataTable();
            // These schema items describe the DataTable columns for AddData; the two-column layout
            // must match both the test table and the writeData columns below.
            List<PostgreSQLDBTableSchemaItem> schemaItems = new List<PostgreSQLDBTableSchemaItem>
                {
                    PostgreSQLStoreManager.ToPostgreSchemaItem("_time", 8, "DATE"),
                    PostgreSQLStoreManager.ToPostgreSchemaItem("Data", 8, "LINT")
                };
            writeData.Columns.Add("_time", typeof(DateTime));
            writeData.Columns.Add("Data", typeof(long));
            writeData.Rows.Add(TestTimeStamp, 32);
            cancellationToken.ThrowIfCancellationRequested();
            // The three numeric arguments are passed unchanged to AddData.
            Task writeTask = storeManager.AddData(TestTableName, writeData, schemaItems, 10000, 500, 100);
            await writeTask;
            if (writeTask.IsCompletedSuccessfully)
            {
                return 0;
            }
            return 2;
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
    /// Self-test step two: reads the one-second window starting at the TestTimeStamp from CanWrite
    /// and returns 0 once any row arrives. Errors inside the worker delegate, including a
    /// cancellation raised in its loop, are caught there and reported as Error. They never reach
    /// the outer catch blocks, so such a run returns 2, or 0 if a row was read first.
    /// </summary>
    public override async Task<int> CanRead(CancellationToken cancellationToken)
    {
        bool dataReceived = false;
        DateTime start = TestTimeStamp;
        DateTime end = start.AddSeconds(1.0);
        string[] columns = new string[2] { "_time", "Data" };
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Trying to read data between: {start} and {end} in table: {TestTableName}");
            await Task.Run(delegate
            {
                try
                {
                    // Each row arrives as an object array in the order of the columns array, _time
                    // first and Data second, and each value is reported as its own status message.
                    foreach (object[] rows in storeManager.GetData(TestTableName, columns, start, end))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        dataReceived = true;
                        for (int i = 0; i < rows.Length; i++)
                        {
                            if (rows[i] is long d)
                            {
                                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Received data: {d}");
                            }
                            else
                            {
                                OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Received data: {rows[i]}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnStatusMessageReceived(DataStoreCheckStatus.Error, ex.Message);
                }
            });
            if (dataReceived)
            {
                return 0;
            }
            return 2;
        }
        catch (OperationCanceledException)
        {
            OnStatusMessageReceived(DataStoreCheckStatus.Timedout, "Operation canceled!");
            return 3;
        }
        catch (Exception ex2)
        {
            OnStatusMessageReceived(DataStoreCheckStatus.Error, ex2.Message);
            return 1;
        }
    }

    /// <summary>
    /// Self-test step three. It deletes rows up to end, the upper edge of the same one-second
    /// window, then reads that window again: any row still there clears dataDeleted and gives 2. It
    /// then drops the test table and checks that it is gone, reporting Fatal and giving 2 if it
    /// remains. Exceptions here are not caught inside the delegate, so cancellation gives 3 and
    /// other failures give 1.
    /// </summary>
    public override async Task<int> CanDelete(CancellationToken cancellationToken)
    {
        bool dataDeleted = true;
        string[] columns = new string[2] { "_time", "Data" };
        DateTime start = TestTimeStamp;
        DateTime end = start.AddSeconds(1.0);
        try
        {
            await Task.Run(delegate
             {
                 cancellationToken.ThrowIfCancellationRequested();
                 OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Trying to delete data prior to {TestTimeStamp}!");
                 storeManager.DeleteDataRows_TimeBased(TestTableName, end);
                 OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Looking if deleted data is gone");
                 foreach (object[] rows in storeManager.GetData(TestTableName, columns, start, end))
                 {
                     cancellationToken.ThrowIfCancellationRequested();
                     dataDeleted = false;
                     for (int i = 0; i < rows.Length; i++)
                     {
                         if (rows[i] is long d)
                         {
                             OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Received data: {d}");
                         }
                         else
                         {
                             OnStatusMessageReceived(DataStoreCheckStatus.Pending, $"Received data: {rows[i]}");
                         }
                     }
                 }
                 OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Trying to drop the test data table");
                 // Dropping the table means the next CanWrite has to create it again, so each
                 // self-test run starts from an empty table.
                 storeManager.DeleteTable(storeManager.Namespace, TestTableName);
                 if (!storeManager.TableExist(TestTableName))
                 {
                     OnStatusMessageReceived(DataStoreCheckStatus.Pending, "Deleted test-data table");
                 }
                 else
                 {
                     OnStatusMessageReceived(DataStoreCheckStatus.Fatal, "Deletion of test-data table failed!");
                     dataDeleted = false;
                 }
             });
            if (dataDeleted)
            {
                return 0;
            }
            return 2;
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
}
