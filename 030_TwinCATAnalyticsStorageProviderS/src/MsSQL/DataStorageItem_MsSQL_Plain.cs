/*
 * Buffers binary samples from a TwinCAT stream, writes them to a SQL Server table in one of two
 * layouts, reads them back for stream replay, and trims old rows. On each write, the base class's
 * sample queue is drained into a DataTable. In Single mode each sample becomes one wide row. In
 * Group mode each symbol of a sample becomes its own row. The table is then handed to
 * MsSQLStoreManager, and the record's start and end timestamps are updated. Reading runs a row
 * fetch loop next to a ParseData task, joined by the readDataDone and readDataError flags. A
 * second, lazily created store manager does the size-based and time-based row deletion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.IoT.Communication.Stream;
using Microsoft.Data.SqlClient;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.Storage.MsSQL
{
    /// <summary>
    /// Holds one record's table metadata and two MsSQLStoreManager connections. The main one is
    /// opened in the constructor; the one used for deletion is opened on first use.
    /// </summary>
    public class DataStorageItem_MsSQL_Plain : DataStorageItem
    {
        // Storage & Record properties
        private MsSQLDBStorageInfo DBStorageInfo;
        /// <summary>
        /// Record metadata; its ID is written into every row and is the key for timestamp updates
        /// and deletion.
        /// </summary>
        private MsSQLDBRecordInfo DBRecordInfo;
        private MsSQLDBDataTableInfo DBTableInfo;
        /// <summary>
        /// Column schema of the target table, read once in the constructor and used to build
        /// Group-mode DataTables.
        /// </summary>
        private MsSQLDBTableSchemaItem[] DBTableSchema;
        /// <summary>
        /// Symbols of the storage. Their order sets the order of the value columns after _record
        /// and _time in Single mode.
        /// </summary>
        private List<SymbolParameter> DBSymbolParameter;

        /// <summary>
        /// Zero until the first write that drains samples. After that, writes pass -1 as the start
        /// to UpdateTimestamps.
        /// </summary>
        private long StartTimestamp;
        private LocationInfo DBLocationInfo;

        /// <summary>
        /// Serialises the record timestamp updates on storeManager, which can come from the write
        /// task and from the deletion methods.
        /// </summary>
        private object UpdateTimesLock = new object();

        // StoreManager
        private MsSQLStoreManager storeManager;
        /// <summary>
        /// Created only by CreateRingBufferStoreManager, so it stays null until DeleteDataDataBased
        /// or DeleteDataTimeBased runs.
        /// </summary>
        private MsSQLStoreManager ringBufferStoreManager;

        /// <summary>
        /// Defines the structure of a table in a MsSQLServer DB
        /// </summary>
        public DataStorageItem_MsSQL_Plain(string connString, PlainDBColumnMode columnMode, MsSQLDBRecordInfo recordInfo, MsSQLDBDataTableInfo tableInfo, MsSQLDBStorageInfo storageInfo, LocationInfo locationInfo, long maxWriteLength, long minWritePeriodMs, StorageUpdates storageUpdate) : base(storageUpdate, maxWriteLength, minWritePeriodMs)
        {
            // The infos are stored first; the store manager must be connected before
            // GetDataTableSchema can read the schema for DBRecordInfo.TableID.
            this.DBRecordInfo = recordInfo;
            this.DBStorageInfo = storageInfo;
            this.DBTableInfo = tableInfo;
            this.DBLocationInfo = locationInfo;
            this.ColumnMode = columnMode;

            // init the storeManager 
            storeManager = new MsSQLStoreManager(connString);
            storeManager.ConnectionError += OnStoreManager_ConnectionError;
            storeManager.Connect();

            // prepare additional table data information
            DBTableSchema = storeManager.GetDataTableSchema(DBRecordInfo.TableID);
            
            // prepare additional storage (symbol) data information            
            DBSymbolParameter = GetSymbolParameter(DBStorageInfo.SymbolInfo, true, true).ToList();
        }

        /// <summary>
        /// Chooses the DataTable layout in _WriteToStore. Reading instead switches on
        /// DBTableInfo.ColumnMode.
        /// </summary>
        public PlainDBColumnMode ColumnMode { get; }

        /// <summary>
        /// Default flags for the data type calulation 
        /// </summary>
        private AllowedDataTypesFlags DefaultDataTypeFlags
        {
            get => AllowedDataTypesFlags.Wstring; // bool, numeric and STRING values need no flag
        }

        /// <summary>
        /// record info for the streaming status, contains all information about the table
        /// </summary>
        protected override RecordInfo CreateRecordInfo_Status()
        {
            // Builds the status info from the stored record, storage and location data. The
            // historical recording status is always Undefined here.
            return new RecordInfo(DBRecordInfo.ID, DBRecordInfo.Alias, false, (uint)DBRecordInfo.CycleTime,
                new HistoricalRecordingInfo(DBStorageInfo.Topic, DBStorageInfo.Layout.ToString(), DBStorageInfo.SystemID.ToString(), DBStorageInfo.Alias,
                    DBStorageInfo.StreamType, DBStorageInfo.ID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, DBStorageInfo.SystemIDAlias,
                    DBStorageInfo.SystemSource, DBStorageInfo.LoggerStreamType),
                DBLocationInfo);
        }

        /// <summary>
        /// Estimated byte size of the queued samples: queue count times DataSize. For example, 50
        /// samples of 24 bytes give 1200.
        /// </summary>
        public override long CurrentBufferLength
        {
            get
            {
                if (binStreamSampleQueue.Count <= 0) return 0;
                else return binStreamSampleQueue.Count * DBStorageInfo.DataSize;
            }
        }

        /// <summary>
        /// Detaches the error handler before disconnecting each manager. The deletion manager is
        /// skipped if it was never created.
        /// </summary>
        public override void _Close()
        {
            if (storeManager != null)
            {
                storeManager.ConnectionError -= OnStoreManager_ConnectionError;
                storeManager.Disconnect();
            }

            if (ringBufferStoreManager != null)
            {
                ringBufferStoreManager.ConnectionError -= OnStoreManager_ConnectionError;
                ringBufferStoreManager.Disconnect();
            }
        }

        /// <summary>
        /// Write current binary data queue to the database asynchronously
        /// </summary>
        /// <returns></returns>
        public override Task _WriteToStore(CancellationToken token)
        {
            // All work runs on a pool thread. If the queue is empty nothing is written and no
            // timestamps change.
            return Task.Run(async () =>
            {
                if (binStreamSampleQueue.Any())
                {
                    long firstTimestamp = 0;
                    long lastTimestamp = 0;

                    // create DataTable with underlying types -> ProcessorTime := ulong, Timestamp := DateTime, Data/Variables := depending on type
                    using (DataTable data = new DataTable())
                    {
                        // Each case both adds the columns and drains binStreamSampleQueue
                        // completely, filling firstTimestamp and lastTimestamp.
                        switch (ColumnMode)
                        {
                            case PlainDBColumnMode.Single:

                                // create columns
                                data.Columns.Add("_record", typeof(long));
                                data.Columns.Add("_time", typeof(DateTime));

                                // Only _record and _time are created here; the symbol columns are
                                // added while the first sample is converted.
                                _CreateDataTable_Single(data, out firstTimestamp, out lastTimestamp);
                                break;

                            case PlainDBColumnMode.Group:

                                // In Group mode every column comes from the stored table schema.
                                _CreateDataTable_Group(data, DBTableSchema, out firstTimestamp, out lastTimestamp);
                                break;
                        }

                        // commit data to database async
                        await storeManager.AddData(DBTableInfo.TableName, data, 10000, 500, 100);
                    }

                    // The first successful write sets both start and end. Later writes pass -1 as
                    // the start and only move the end.
                    if (StartTimestamp == 0)
                    {
                        StartTimestamp = firstTimestamp;
                        UpdateTimestamps(StartTimestamp, lastTimestamp);
                    }
                    else
                    {
                        UpdateTimestamps(-1, lastTimestamp);
                    }

                    CloseWritingBlob("Data Written to DB");
                    // The record info gets this batch's range, while UpdateTimestamps above also
                    // sends it to the database.
                    UpDateReordInfo_Timestamps(firstTimestamp, lastTimestamp);
                }
            });
        }

        /// <summary>
        /// build a data table by all given binary data information
        /// </summary>
        private void _CreateDataTable_Single(DataTable data, out long firstTimestamp, out long lastTimestamp)
        {
            firstTimestamp = 0;
            lastTimestamp = 0;

            // create datatable
            bool isFirst = true;
            // Dequeues until empty, so samples enqueued during this loop end up in the same table.
            while (binStreamSampleQueue.TryDequeue(out var sample))
            {
                // The first sample with a nonzero timestamp sets firstTimestamp.
                if (firstTimestamp == 0) firstTimestamp = sample.Timestamp;

                // add table row values & column infos
                object[] objs = new object[DBSymbolParameter.Count + 2];
                // Row layout is record ID, UTC time converted from the FILETIME timestamp, then
                // one value per symbol in DBSymbolParameter order.
                objs[0] = DBRecordInfo.ID;
                objs[1] = DateTime.FromFileTimeUtc(sample.Timestamp);

                for (int i = 0; i < DBSymbolParameter.Count; i++)
                {
                    objs[i + 2] = GetObjectBySymbol(DBSymbolParameter[i], sample, DefaultDataTypeFlags);
                    if (isFirst)
                    {
                        // Column names pass through CheckAndUpdateColumnName, and column types are
                        // taken from the runtime types of the first sample's values. Later samples
                        // must produce values of the same types for Rows.Add to accept them.
                        data.Columns.Add(MsSQLStoreManager.CheckAndUpdateColumnName(DBSymbolParameter[i].Name), objs[i + 2].GetType());
                    }
                }

                lastTimestamp = sample.Timestamp;
                data.Rows.Add(objs);
                isFirst = false;
            }
        }

        /// <summary>
        /// build a data table by all given binary data information
        /// </summary>
        private void _CreateDataTable_Group(DataTable data, MsSQLDBTableSchemaItem[] schema, out long firstTimestamp, out long lastTimestamp)
        {
            firstTimestamp = 0;
            lastTimestamp = 0;

            // value column index per symbol
            int[] idxArr = new int[DBSymbolParameter.Count];

            // create datatable
            for (int i = 0; i < schema.Length; i++)
            {
                data.Columns.Add(schema[i].ColumnName, GetColumnType(schema[i].DBDataType));
            }

            // Each sample yields one row per symbol. For example, 3 symbols and 100 samples give
            // up to 300 rows.
            while (binStreamSampleQueue.TryDequeue(out var sample))
            {
                if (firstTimestamp == 0) firstTimestamp = sample.Timestamp;

                // add table row values & column infos
                for (int i = 0; i < DBSymbolParameter.Count; i++)
                {
                    // add row
                    object[] objs = new object[schema.Length];
                    objs[0] = DBRecordInfo.ID;
                    objs[1] = DateTime.FromFileTimeUtc(sample.Timestamp);

                    // The third column gets the symbol name. Only the one value column matching
                    // the symbol's data type gets the value; the others stay null.
                    objs[2] = DBSymbolParameter[i].Name;
                    if (idxArr[i] == 0)
                    {
                        // get value column index
                        if (!GetColumnIndex(schema, DBSymbolParameter[i].DataType, out idxArr[i])) continue;
                    }

                    // The value is converted to the .NET type that GetColumnType chose for that
                    // column.
                    objs[idxArr[i]] = this.ConvertValueObject(schema[idxArr[i]], GetObjectBySymbol(DBSymbolParameter[i], sample, DefaultDataTypeFlags));

                    data.Rows.Add(objs);
                }

                lastTimestamp = sample.Timestamp;
            }
        }

        /// <summary>
        /// convert the value object to the type of the target column
        /// </summary>
        private object ConvertValueObject(MsSQLDBTableSchemaItem columnItem, object value)
        {
            // handle binary data type
            if (columnItem.DBDataType == "bit") return Convert.ToBoolean(value);

            // handle numeric and text data types
            if (columnItem.DBDataType == "float" || columnItem.DBDataType == "real") return Convert.ToDouble(value);
            // All integer column types are widened to Int64, matching the long column type from
            // GetColumnType. A value outside the Int64 range makes Convert throw an
            // OverflowException.
            if (columnItem.DBDataType == "smallint" || columnItem.DBDataType == "tinyint" || columnItem.DBDataType == "int" || columnItem.DBDataType == "bigint") return Convert.ToInt64(value);
            if (columnItem.DBDataType == "nvarchar") return value.ToString();
            // decimal(p,s) columns take UInt64 values, again matching GetColumnType.
            if (columnItem.DBDataType.StartsWith("decimal(")) return Convert.ToUInt64(value);
            // varbinary, datetime2 and time values are only passed through when the runtime type
            // already matches. Otherwise, like any unknown column type, they become null.
            if (columnItem.DBDataType == "varbinary")
            {
                if (value.GetType() != typeof(byte[])) return null;
                return (byte[])(value);
            }
            if (columnItem.DBDataType.StartsWith("datetime2("))
            {
                if (value.GetType() != typeof(DateTime)) return null;
                return (DateTime)(value);
            }
            if (columnItem.DBDataType.StartsWith("time("))
            {
                if (value.GetType() != typeof(TimeSpan)) return null;
                return (TimeSpan)(value);
            }
            return null;
        }

        /// <summary>
        /// get the target column type of a valeu object
        /// </summary>
        private Type GetColumnType(string dbType)
        {
            // handle binary data type
            if (dbType == "bit") return typeof(Boolean);

            // handle numeric and text data types
            if (dbType == "float" || dbType == "real") return typeof(double);
            // Must stay in step with ConvertValueObject: each type returned here is the type of
            // the value stored into such a column. For example, "int" maps to long and
            // "decimal(20,0)" to ulong. Unknown types become object columns.
            if (dbType == "smallint" || dbType == "tinyint" || dbType == "int" || dbType == "bigint") return typeof(long);
            if (dbType == "nvarchar") return typeof(string);
            if (dbType == "varbinary") return typeof(byte[]);
            if (dbType.StartsWith("decimal(")) return typeof(ulong);
            if (dbType.StartsWith("datetime2(")) return typeof(DateTime);
            if (dbType.StartsWith("time(")) return typeof(TimeSpan);
            return typeof(Object);
        }

        /// <summary>
        /// Maps the symbol's PLC data type to a DB data type and then to the group value column
        /// name. It looks for that name from index 2 onward, skipping the record and time columns.
        /// It returns false with index 0 when the name is null or not in the schema.
        /// </summary>
        private bool GetColumnIndex(MsSQLDBTableSchemaItem[] schema, string symDataType, out int colIndex)
        {
            // get value column name by db data type
            var idxColName = MsSQLStoreManager.GetGroupValueColumnName(MsSQLStoreManager.PlcDataTypeToDBDataType(symDataType));

            if (idxColName != null)
            {
                for (int i = 2; i < schema.Length; i++)
                {
                    if (schema[i].ColumnName == idxColName)
                    {
                        colIndex = i;
                        return true;
                    }
                }
            }
            colIndex = 0;
            return false;
        }

        /// <summary>
        /// Intentionally empty override: there is no blob state to close when writing to SQL.
        /// </summary>
        public override void _CloseWritingBlob(string blobMsg)
        {
        }

        /// <summary>
        /// current timestamp during reading data from store
        /// </summary>
        public override long StreamData_CurrTimestamp { get => streamData_CurrTimestamp; }
        /// <summary>
        /// Set to endTimestamp after a Single-mode read, but reset to 0 at the end of every
        /// successful read.
        /// </summary>
        private long streamData_CurrTimestamp = 0;

        /// <summary>
        /// get the current stored stream data
        /// </summary>
        protected override Task _GetStreamDataAsync(long startTimestamp, long endTimestamp, long recordId, List<TcIoTSymbol> symList, SymbolMode symbolMode, Guid layout, long userSampleTime, IDataStorageReader reader, CancellationToken ct)
        {
            // Rows are fetched on this task while a second task runs ParseData against the same
            // reader. readDataDone is set true only after fetching has ended, by completion,
            // cancellation or error, and before the parse task is awaited.
            return Task.Run(async () =>
            {
                Task tskRead = null;
                try
                {
                    this.readDataDone = false;

                    List<DataStorageItem.SymbolParameter> symbolStreamList;
                    uint cycleTime = (uint)this.DBRecordInfo.CycleTime;
                    // A positive user sample time overrides the record cycle time, multiplied by
                    // 10000. For example, 5 becomes 50000. ParseData gets both the record's and
                    // the chosen cycle time.
                    if (userSampleTime > 0) cycleTime = (uint)(userSampleTime * 10000);

                    uint dataSize = 0;
                    // An empty symbol list means all stored symbols. In that case dataSize stays 0
                    // and falls back to the storage DataSize below.
                    if (symList.Count == 0)
                    {
                        // use all symbols
                        symbolStreamList = GetSymbolParameter(DBStorageInfo.SymbolInfo, true, true).ToList();
                    }
                    else
                    {
                        // use given symbols subset
                        symbolStreamList = GetSymbolParameter(symList, true, true, out dataSize);
                    }

                    // Also covers a symbol subset for which GetSymbolParameter reported a size of
                    // 0.
                    if (dataSize == 0) dataSize = this.DBStorageInfo.DataSize;

                    // set header by available informations
                    reader.Header = new TcIoTBinaryStreamHeader(1, 1, dataSize, TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL, TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp, cycleTime, layout);

                    // collect the data from db asynchronously
                    tskRead = Task.Run(async () =>
                    {
                        // parse database sql stream data by definition into TwinCAT(R) binary stream format
                        await this.ParseData(reader, startTimestamp, endTimestamp, symbolStreamList, (uint)this.DBRecordInfo.CycleTime, cycleTime, dataSize);
                    });

                    // The header is set before the read task starts, so ParseData sees it from its
                    // first use.
                    List<string> cols;
                    switch (DBTableInfo.ColumnMode)
                    {
                        // The column list starts with _time and has no _record column. That puts
                        // the DateTime at index 0 of each row, which is where ParseDataTimestamp
                        // looks for it.
                        case PlainDBColumnMode.Single:
                            {
                                cols = new List<string>();
                                cols.Add("_time");
                                foreach (var sym in symbolStreamList)
                                {
                                    cols.Add(MsSQLStoreManager.CheckAndUpdateColumnName(sym.Name));
                                }

                                // The time range is converted from FILETIME to UTC DateTime, as on
                                // write. Cancellation only stops the loop; the flags are still
                                // set.
                                foreach (var r in storeManager.GetData(DBTableInfo.TableName, cols.ToArray(), DateTime.FromFileTimeUtc(startTimestamp), DateTime.FromFileTimeUtc(endTimestamp)))
                                {
                                    if(ct.IsCancellationRequested == true) break;
                                    this.AddItem(r);
                                }

                                this.streamData_CurrTimestamp = endTimestamp;
                            }
                            break;
                        case PlainDBColumnMode.Group:
                            {
                                // Group mode queries by symbol names rather than by column names.
                                foreach (var r in storeManager.GetDataGrouped(DBTableInfo.TableName, symbolStreamList.Select(s => s.Name).ToArray(), DateTime.FromFileTimeUtc(startTimestamp), DateTime.FromFileTimeUtc(endTimestamp)))
                                {
                                    if (ct.IsCancellationRequested == true) break;
                                    this.AddItem(r);
                                }
                            }
                            break;
                    }

                    this.streamData_CurrTimestamp = 0;
                }
                catch (SqlException sqlEx) when (sqlEx.Number == 208)
                {
                    // table missing
                    LogWarning($"Table (from record [{recordId}]) not found: {sqlEx.Message}"); 

                    // delete database entry for { record, table, data }
                    try
                    {
                        this.storeManager.DeleteRecord_ManagementEntry(DBRecordInfo.ID, DBRecordInfo.TableID, deleteDataTable_ManagementEntry: true, deleteDataTable: false);
                        OnStoreChanges(RecordStatus.Deleted);
                    }
                    catch (Exception dbr)
                    {
                        // A failure of this cleanup is only logged, so the read still finishes
                        // with readDataError set.
                        LogWarning($"Error delete missing RecordTable: {dbr.Message}");
                    }
                    readDataError = true;
                }
                catch (Exception ex)
                {
                    OnTraceMsgSend($"{ex.Message} | {ex.StackTrace}");
                    LogWarning("Error getting data: " + ex.Message);
                    readDataError = true;
                }
                readDataDone = true;
                if (tskRead != null) await tskRead;
            });
        }

        /// <summary>
        /// Delete all older data rows in DB than specified in sizeMB
        /// </summary>
        public override bool DeleteDataDataBased(long sizeMB, out DateTime newStartDateTime)
        {
            // Runs on the separate deletion connection. After trimming rows by size, the remaining
            // time range is read back and the start is force-updated. If no range is found,
            // newStartDateTime stays DateTime.MinValue. The method returns true in every case that
            // does not throw.
            CreateRingBufferStoreManager();
            newStartDateTime = DateTime.MinValue;
            ringBufferStoreManager.DeleteDataRows_DataBased(this.DBTableInfo.TableName, this.DBStorageInfo.DataSize, sizeMB, this.DBRecordInfo.ID);
            DateTime start, end;
            if (ringBufferStoreManager.DataMaxTime(this.DBTableInfo.TableName, this.DBRecordInfo.ID, out start, out end))
            {
                UpdateTimestamps(start.ToFileTimeUtc(), end.ToFileTimeUtc(), true);
                newStartDateTime = start.ToLocalTime();
            }
            return true;
        }


        /// <summary>
        /// Delete all data rows in DB that are older than the DateTime in olderThan
        /// </summary>
        public override bool DeleteDataTimeBased(long olderThan, out DateTime newStartDateTime)
        {
            CreateRingBufferStoreManager();
            newStartDateTime = DateTime.MinValue;
            // A value of 0 or less deletes nothing, but the start and end are still refreshed from
            // the table.
            if (olderThan > 0)
            {
                // DateTime.FromFileTime gives local time, unlike the FromFileTimeUtc used
                // elsewhere in this class.
                DateTime timeTo = DateTime.FromFileTime(olderThan);
                ringBufferStoreManager.DeleteDataRows_TimeBased(DBTableInfo.TableName, timeTo, DBRecordInfo.ID);
            }

            DateTime start, end;
            if (ringBufferStoreManager.DataMaxTime(this.DBTableInfo.TableName, this.DBRecordInfo.ID, out start, out end))
            {
                // The forced start update lets the start move forward past deleted rows.
                // newStartDateTime is reported in local time.
                UpdateTimestamps(start.ToFileTimeUtc(), end.ToFileTimeUtc(), true);
                newStartDateTime = start.ToLocalTime();
            }
            return true;
        }

        /// <summary>
        /// Check Connection via Reconnect if connection is lost
        /// </summary>
        public override bool CheckConnection()
        {
            // Returns false if there is no main store manager; otherwise
            // storeManager.CheckConnection decides.
            if (storeManager == null) return false;
            else return storeManager.CheckConnection();
        }


        /// <summary>
        /// get the timestamp of the object
        /// </summary>
        protected override long ParseDataTimestamp(object data)
        {
            // convert data to object array
            if (data is object[] objArr && objArr.Length > 0)
            {
                // try convert time column to file time
                if (objArr[0] is DateTime dt) return dt.ToFileTimeUtc();
            }

            return 0;
        }
        /// <summary>
        /// get the data value of the object
        /// </summary>
        protected override byte[] ParseDataValue(SymbolParameter sym, object data)
        {
            // convert data to object array
            if (data is object[] objArr && sym.Index < objArr.Length)
            {
                return GetBytesByObject(sym, objArr[sym.Index]);
            }

            return null;
        }

        #region backroundwork buffer queue methods

        /// <summary>
        /// create a separate storemanager for the bufferqueue methods
        /// </summary>
        private void CreateRingBufferStoreManager()
        {
            // Created at most once per instance, with the main manager's connection string and the
            // same connection error handler.
            if (ringBufferStoreManager == null)
            {
                ringBufferStoreManager = new MsSQLStoreManager(storeManager.ConnectionString);
                ringBufferStoreManager.ConnectionError += OnStoreManager_ConnectionError;
                ringBufferStoreManager.Connect();
            }
        }
        #endregion

        #region utils
        /// <summary>
        /// Update the min and max of the starttime
        /// </summary>
        private void UpdateTimestamps(long start, long end, bool forceStartUpdate = false)
        {
            // Nothing is updated, in the database or in the base record info, when the main
            // manager is null.
            if (storeManager != null)
            {
                lock (UpdateTimesLock)
                {
                    // Only the database update is inside the lock; the base record info update
                    // happens after it is released.
                    storeManager.UpdateRecordTimeStamps(DBRecordInfo.ID, start, end);
                }
                base.UpDateReordInfo_Timestamps(start, end, updateStart_force: forceStartUpdate);
            }
        }
        private void OnStoreManager_ConnectionError(object sender, string e)
        {
            // Errors from either store manager are forwarded to the base class's connection error
            // handling.
            base.OnConnectionError(sender, e);
        }
        #endregion
    }
}
