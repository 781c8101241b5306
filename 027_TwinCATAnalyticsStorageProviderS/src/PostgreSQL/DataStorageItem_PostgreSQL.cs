/*
 * Stores and reads back a record's binary stream samples in a PostgreSQL table. On each write it
 * empties the sample queue it inherits into a DataTable, then bulk-adds the table through the
 * store manager and moves the record's start and end timestamps forward. In Single mode each
 * symbol gets its own column and each sample makes one row. In Grouped mode each symbol of each
 * sample makes its own row, placed in the value column for its type. Reads fetch rows for a time
 * range and pass each to AddItem while ParseData runs on another task. Ring-buffer deletions use a
 * second store manager that is created on first use.
 */
using Npgsql;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.IoT;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.Definition.StreamService;

namespace TwinCAT.Analytics.StorageProvider.Storage.PostgreSQL
{
    /// <summary>
    /// Represents a data storage item for PostgreSQL.
    /// </summary>
    public class DataStorageItem_PostgreSQL : DataStorageItem
    {
        /// <summary>
        /// Gets the column mode of the DataStorageItem.
        /// </summary>
        public PlainDBColumnMode ColumnMode { get; }

        private PostgreSQLDBStorageInfo DBStorageInfo;
        private PostgreSQLDBRecordInfo DBRecordInfo;
        private PostgreSQLDBDataTableInfo DBTableInfo;
        /// <summary>
        /// Column layout of the record's table, fetched once in the constructor; Grouped writes
        /// build their DataTable columns and find their value columns from it.
        /// </summary>
        private PostgreSQLDBTableSchemaItem[] DBTableSchema;

        /// <summary>
        /// Symbols written on each sample, in a fixed order that sets the column order in Single
        /// mode and the row order in Grouped mode.
        /// </summary>
        private List<SymbolParameter> DBSymbolParameter;


        /// <summary>
        /// FILETIME of the first sample written by this instance; 0 means nothing has been written
        /// yet, so the next write sets the record's start timestamp.
        /// </summary>
        private long StartTimestamp;

        /// <summary>
        /// Serialises the record timestamp updates in the database between the write task and the
        /// deletion calls.
        /// </summary>
        private object UpdateTimesLock = new object();

        private LocationInfo DBLocationInfo;
        private PostgreSQLStoreManager storeManager;
        /// <summary>
        /// Separate connection used only by the ring-buffer deletions, opened on first use by
        /// CreateRingBufferStoreManager; it stays null until then.
        /// </summary>
        private PostgreSQLStoreManager ringBufferStoreManager;

        /// <summary>
        /// Types the symbol values are read as when converted from a binary sample (numbers and BOOL
        /// always keep their own types; the date and time types fill the timestamp, interval and
        /// time columns, byte arrays the bytea columns).
        /// </summary>
        private AllowedDataTypesFlags DefaultDataTypeFlags => AllowedDataTypesFlags.DateTime | AllowedDataTypesFlags.Time | AllowedDataTypesFlags.TimeOfDay | AllowedDataTypesFlags.ByteArray;


        /// <summary>
        /// Initializes a new instance of the DataStorageItem_PostgreSQL class.
        /// </summary>
        /// <param name="connString">The connection string to the database.</param>
        /// <param name="columnMode">The column mode for the data storage item.</param>
        /// <param name="recordInfo">The record information for the data storage item.</param>
        /// <param name="tableInfo">The table information for the data storage item.</param>
        /// <param name="storageInfo">The storage information for the data storage item.</param>
        /// <param name="locationInfo">The location information for the data storage item.</param>
        /// <param name="maxWriteLength">The maximum write length for the data storage item.</param>
        /// <param name="minWritePeriodMs">The minimum write period in milliseconds for the data storage item.</param>
        /// <param name="storageUpdate">The storage update callback for the data storage item.</param>
        public DataStorageItem_PostgreSQL(string connString, PlainDBColumnMode columnMode, PostgreSQLDBRecordInfo recordInfo, PostgreSQLDBDataTableInfo tableInfo, PostgreSQLDBStorageInfo storageInfo, LocationInfo locationInfo, long maxWriteLength, long minWritePeriodMs, StorageUpdates storageUpdate) :
            base(storageUpdate, maxWriteLength, minWritePeriodMs)
        {
            // The record, table and storage infos are kept as given; the table name, record ID and
            // DataSize used by the write, read and delete paths all come from them.
            DBRecordInfo = recordInfo;
            DBStorageInfo = storageInfo;
            DBTableInfo = tableInfo;
            DBLocationInfo = locationInfo;
            this.ColumnMode = columnMode;

            storeManager = new PostgreSQLStoreManager(connString);
            storeManager.ConnectionError += OnStoreManager_ConnectionError;
            storeManager.Connect(30);

            // The schema is read once here, so later changes to the table's columns are not seen
            // by Grouped writes until a new item is created.
            DBTableSchema = storeManager.GetDataTableSchema(DBRecordInfo.TableID);

            //get symbols for single writing
            this.DBSymbolParameter = this.GetSymbolParameter(DBStorageInfo.SymbolInfo, true, true).ToList();

        }
        /// <summary>
        /// Reports the record's status from the stored record and storage info, with the recording
        /// status left Undefined and the cycle time narrowed to uint.
        /// </summary>
        protected override RecordInfo CreateRecordInfo_Status()
        {
            return new RecordInfo(DBRecordInfo.ID, DBRecordInfo.Alias, false, (uint)DBRecordInfo.CycleTime,
                new HistoricalRecordingInfo(
                    DBStorageInfo.Topic,
                    DBStorageInfo.Layout.ToString(),
                    DBStorageInfo.SystemID.ToString(),
                    DBStorageInfo.Alias,
                    DBStorageInfo.StreamType,
                    DBStorageInfo.ID,
                    HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                    DBStorageInfo.SystemIDAlias,
                    DBStorageInfo.SystemSource,
                    DBStorageInfo.LoggerStreamType
                    ), DBLocationInfo);
        }
        /// <summary>
        /// Estimates queued bytes as samples times the fixed sample size, e.g. 50 queued samples of
        /// 64 bytes give 3200.
        /// </summary>
        public override long CurrentBufferLength
        {
            get
            {
                if (binStreamSampleQueue.Count <= 0) return 0;
                else return binStreamSampleQueue.Count * DBStorageInfo.DataSize;
            }
        }
        #region DataStorageItem Overrides

        /// <summary>
        /// Unhooks and disconnects both managers; the ring-buffer one is only present if a deletion
        /// ran.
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
        /// The cancellation token is not passed into the work, and an empty queue returns without
        /// touching the database.
        /// </summary>
        public override Task _WriteToStore(CancellationToken token)
        {
            return Task.Run(async () =>
            {
                if (binStreamSampleQueue.Any())
                {
                    long firstTimestamp = 0, lastTimestamp = 0;


                    // create a DataTable from the samples in the queue
                    using (DataTable data = new DataTable())
                    {
                        // Npgsql type hints for AddData; in Single mode the table builder fills
                        // them, in Grouped mode they are the table schema.
                        List<PostgreSQLDBTableSchemaItem> symbolDataTypes = new List<PostgreSQLDBTableSchemaItem>();
                        switch (this.ColumnMode)
                        {
                            case PlainDBColumnMode.Single:  //Create Columns according to the Symbols
                                data.Columns.Add("_record", typeof(long));
                                data.Columns.Add("_time", typeof(DateTime));
                                _CreateDataTable_Single(data, symbolDataTypes, out firstTimestamp, out lastTimestamp);
                                break;
                            case PlainDBColumnMode.Group: //Create Columns according to the table schema
                                _CreateDataTable_Group(data, DBTableSchema, out firstTimestamp, out lastTimestamp);
                                symbolDataTypes.AddRange(DBTableSchema);
                                break;
                        }

                        await storeManager.AddData(DBTableInfo.TableName, data, symbolDataTypes, 10000, 500, 100);
                    }
                    // The first write sets both the start and end timestamps; later writes pass -1
                    // as the start and move only the end.
                    if (StartTimestamp == 0)
                    {
                        StartTimestamp = firstTimestamp;
                        UpdateTimestamps(StartTimestamp, lastTimestamp);
                    }
                    else
                        UpdateTimestamps(-1, lastTimestamp);

                    // The _CloseWritingBlob override in this class is empty.
                    CloseWritingBlob("Data Written to DB");
                    this.UpDateReordInfo_Timestamps(firstTimestamp, lastTimestamp);
                }
            }
            );
        }

        /// <summary>
        /// Drains the whole queue into one row per sample: record ID, then the UTC time, then one
        /// value per symbol in DBSymbolParameter order.
        /// </summary>
        private void _CreateDataTable_Single(DataTable data, List<PostgreSQLDBTableSchemaItem> symbolDataTypes, out long firstTimestamp, out long lastTimestamp)
        {
            firstTimestamp = 0; lastTimestamp = 0;
            // Columns are added only while the first sample is handled, so each symbol column
            // takes its CLR type from that first converted value.
            bool create_Coloumn = true;

            // write them to the buffer a data table
            while (binStreamSampleQueue.TryDequeue(out TcIoTBinaryStreamSample item))
            {
                // save the first added timestamp in the buffer
                if (firstTimestamp == 0)
                    firstTimestamp = item.Timestamp;

                // Two leading slots for _record and _time, so symbol n sits at index n+2; e.g. 3
                // symbols give 5 values per row.
                object[] values = new object[DBSymbolParameter.Count + 2];
                values[0] = DBRecordInfo.ID;
                symbolDataTypes.Add(PostgreSQLStoreManager.ToPostgreSchemaItem("_record", 8, "LINT"));

                // Sample timestamps are Windows FILETIME values (100 ns units since 1601), read
                // here as UTC.
                values[1] = DateTime.FromFileTimeUtc(item.Timestamp);
                symbolDataTypes.Add(PostgreSQLStoreManager.ToPostgreSchemaItem("_time", 8, "LDATE"));

                // get the symbols
                for (int n = 0; n < DBSymbolParameter.Count; n++)
                {
                    // CheckObjectValue widens unsigned and signed-byte values first, so a UDINT
                    // symbol yields an Int64 column.
                    values[n + 2] = CheckObjectValue(GetObjectBySymbol(DBSymbolParameter[n], item, this.DefaultDataTypeFlags));
                    // add the symbol value to data table
                    if (create_Coloumn)
                    {
                        // The name goes through the same CheckAndUpdateColumnName as the
                        // Single-mode read query, so written and read column names match.
                        data.Columns.Add(PostgreSQLStoreManager.CheckAndUpdateColumnName(DBSymbolParameter[n].Name), values[n + 2].GetType());
                        symbolDataTypes.Add(PostgreSQLStoreManager.ToPostgreSchemaItem("", 0, DBSymbolParameter[n].DataType));
                    }
                }
                // Ends as the last dequeued sample's timestamp; both outs stay 0 if the queue was
                // already empty.
                lastTimestamp = item.Timestamp;

                data.Rows.Add(values);

                create_Coloumn = false;
            }
        }

        /// <summary>
        /// Lays out the DataTable from the schema: record ID at 0, time at 1, symbol name at 2,
        /// then one value column per data type.
        /// </summary>
        private void _CreateDataTable_Group(DataTable data, PostgreSQLDBTableSchemaItem[] schema, out long firstTimestamp, out long lastTimestamp)
        {
            firstTimestamp = 0; lastTimestamp = 0;

            // Cache of each symbol's value column index; 0 means not yet found, because any real
            // value column index is 2 or more.
            int[] colIndices = new int[DBSymbolParameter.Count];
            for(int n = 0; n < schema.Length; n++)
            {
                data.Columns.Add(schema[n].ColumnName, GetColumnType(schema[n].PostgresDBType));
            }
            if (binStreamSampleQueue.TryDequeue(out TcIoTBinaryStreamSample item))
            {
                firstTimestamp = item.Timestamp;

                do
                {
                    // Each sample gives one row per symbol whose type has a value column, e.g. 3
                    // symbols over 100 samples give up to 300 rows.
                    for (int n = 0; n < DBSymbolParameter.Count; n++)
                    {
                        // Value columns other than the symbol's own are left null in the row.
                        object[] values = new object[schema.Length];
                        values[0] = DBRecordInfo.ID;
                        values[1] = DateTime.FromFileTimeUtc(item.Timestamp);
                        values[2] = DBSymbolParameter[n].Name;
                        // The lookup runs only until it succeeds, after which the cached index is
                        // used; a symbol whose type has no column is looked up again for every
                        // sample and its rows are dropped.
                        if (colIndices[n]>0 || GetColumnIndex(schema, DBSymbolParameter[n].DataType, out colIndices[n]))
                        {
                            values[colIndices[n]] = ConvertValueObject(
                                schema[colIndices[n]], GetObjectBySymbol(DBSymbolParameter[n], item, this.DefaultDataTypeFlags));
                            data.Rows.Add(values);
                        }
                    }
                    lastTimestamp = item.Timestamp;

                } while (binStreamSampleQueue.TryDequeue(out item));
            }
        }

        /// <summary>
        /// Turns a symbol value into the CLR type that GetColumnType gave its column; numeric,
        /// boolean and text columns use Convert, the rest take only the types listed below.
        /// </summary>
        private object ConvertValueObject(PostgreSQLDBTableSchemaItem columnItem, object value)
        {
            if (columnItem.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Boolean)
                return Convert.ToBoolean(value);
            else if (columnItem.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Double)
                return Convert.ToDouble(value);
            else if (columnItem.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Bigint)
                return Convert.ToInt64(value);
            else if (columnItem.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Numeric)
                return Convert.ToDecimal(value);
            else if (columnItem.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Text)
                return value.ToString();

            Type valueType = value.GetType();
            // byte[] is passed through; strings are stored as their UTF-16 bytes.
            if (columnItem.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Bytea)
            {
                if (valueType == typeof(byte[])) return (byte[])value;
                else if (valueType == typeof(string)) return Encoding.Unicode.GetBytes((string)value);
            }
            else if (columnItem.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Timestamp)
            {
                if (valueType == typeof(DateTime)) return (DateTime)value;
            }
            else if (columnItem.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Interval)
            {
                // A UInt64 is taken as nanoseconds and divided by 100 to get ticks, e.g. 1,500,000
                // becomes 15,000 ticks (1.5 ms); a UInt32 is taken as milliseconds.
                if (valueType == typeof(UInt64)) return TimeSpan.FromTicks((long)((UInt64)value / 100));
                else if (valueType == typeof(UInt32)) return TimeSpan.FromMilliseconds((UInt32)value);
                else if (valueType == typeof(TimeSpan)) return (TimeSpan)value;
            }
            // Values that none of the cases can take are written as null.
            return null;
        }

        /// <summary>
        /// Must stay in step with ConvertValueObject, because DataTable rejects row values that do
        /// not fit the column type; unlisted Npgsql types become object columns.
        /// </summary>
        private Type GetColumnType(NpgsqlTypes.NpgsqlDbType dbType)
        {
            if (dbType == NpgsqlTypes.NpgsqlDbType.Boolean) return typeof(bool);
            if (dbType == NpgsqlTypes.NpgsqlDbType.Double) return typeof(double);
            if (dbType == NpgsqlTypes.NpgsqlDbType.Bigint) return typeof(Int64);
            if (dbType == NpgsqlTypes.NpgsqlDbType.Numeric) return typeof(decimal);
            if (dbType == NpgsqlTypes.NpgsqlDbType.Text) return typeof(string);
            if (dbType == NpgsqlTypes.NpgsqlDbType.Bytea) return typeof(byte[]);
            if (dbType == NpgsqlTypes.NpgsqlDbType.Timestamp) return typeof(DateTime);
            if (dbType == NpgsqlTypes.NpgsqlDbType.Interval) return typeof(TimeSpan);
            return typeof(object);
        }

        /// <summary>
        /// Maps the symbol's PLC type to its database type, then to the name of the Grouped value
        /// column for that type, and searches from index 2 on, past the record and time columns.
        /// </summary>
        private bool GetColumnIndex(PostgreSQLDBTableSchemaItem[] schema, string symDataType, out int colIndex)
        {
            string colType = PostgreSQLStoreManager.GetGroupValueColumnName(PostgreSQLStoreManager.PlcDataTypeToDBDataType(symDataType, out short size));
            if (colType != null)
            {
                for (int n = 2; n < schema.Length; n++)
                {
                    if (schema[n].ColumnName == colType)
                    {
                        colIndex = n;
                        return true;
                    }
                }
            }
            // Not found leaves the index at 0, which the caller treats as not yet cached.
            colIndex = 0;
            return false;
        }

        public override void _CloseWritingBlob(string blobMsg)
        {
        }
        #endregion


        private long streamData_CurrTimestamp;
        /// <summary>
        /// Moves to the requested end timestamp as Single-mode rows arrive and returns to 0 when
        /// reading ends; Grouped reads do not set it.
        /// </summary>
        public override long StreamData_CurrTimestamp
        {
            get { return this.streamData_CurrTimestamp; }
        }

        /// <summary>
        /// Fetching rows and parsing them run at the same time: ParseData runs as its own task
        /// while this task passes each fetched row to AddItem, and the parse task is awaited at the
        /// end.
        /// </summary>
        protected override Task _GetStreamDataAsync(long startTimestamp, long endTimestamp, long recordId, List<TcIoTSymbol> symList, SymbolMode symbolMode, Guid layout, long userSampleTime, IDataStorageReader reader, CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                Task parseTask = null;
                try
                {
                    List<SymbolParameter> symbolStreamList;
                    readDataDone = false;

                    // user can provide a different sample time via service
                    uint cycleTime = (uint)DBRecordInfo.CycleTime;
                    // Converts the user sample time from ms to 100 ns units, e.g. 10 ms becomes
                    // 100000.
                    if (userSampleTime > 0)
                        cycleTime = (uint)(userSampleTime * 10000); // convert ms to 100ns

                    // Only the overload that takes an explicit symbol list sets dataSize;
                    // otherwise the stored sample size is used.
                    uint dataSize = 0;
                    if (symList.Count == 0)
                        symbolStreamList = this.GetSymbolParameter(DBStorageInfo.SymbolInfo, true, true).ToList();
                    else
                        symbolStreamList = this.GetSymbolParameter(symList, true, true, out dataSize);

                    if (dataSize == 0) dataSize = DBStorageInfo.DataSize;

                    // ParseData packs the rows with the run-length compressed stream writer.
                    reader.Header = new TcIoTBinaryStreamHeader(1, 1, dataSize, TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL, TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp, cycleTime, layout, 0);

                    List<object[]> data;
                    TcIoTBinaryStreamSample samples;

                    // ParseData gets both the recorded cycle time and the requested one, so it can
                    // resample when the user chose a different sample time.
                    parseTask = Task.Run(async () => { await ParseData(reader, startTimestamp, endTimestamp, symbolStreamList, (uint)DBRecordInfo.CycleTime, cycleTime, dataSize); });

                    DataRow[] colums;
                    switch (DBTableInfo.ColumnMode)
                    {
                        case PlainDBColumnMode.Single:
                            // _time comes first because ParseDataTimestamp reads the timestamp
                            // from element 0 of each row.
                            List<string> colNames = new List<string>() { "_time" };
                            foreach (var symbol in symbolStreamList)
                            {
                                colNames.Add(PostgreSQLStoreManager.CheckAndUpdateColumnName(symbol.Name));
                            }

                            foreach (var row in storeManager.GetData(DBTableInfo.TableName, colNames.ToArray(), DateTime.FromFileTimeUtc(startTimestamp), DateTime.FromFileTimeUtc(endTimestamp)))
                            {
                                // Cancelling stops fetching rows, but the parse task is still
                                // awaited.
                                if (ct.IsCancellationRequested) break;
                                AddItem(row);
                                this.streamData_CurrTimestamp = endTimestamp;
                            }
                            break;
                        case PlainDBColumnMode.Group:
                            foreach (var row in storeManager.GetDataGrouped(DBTableInfo.TableName, symbolStreamList.Select(s => s.Name).ToArray(), DateTime.FromFileTimeUtc(startTimestamp), DateTime.FromFileTimeUtc(endTimestamp)))
                            {
                                if (ct.IsCancellationRequested) break;
                                AddItem(row);
                            }
                            break;
                    }
                    this.streamData_CurrTimestamp = 0;

                }
                catch (NpgsqlException nse)when (nse.SqlState == "42P01")
                {
                    LogWarning($"Table (from record [{recordId}]) not found: {nse.Message}");
                    try
                    {
                        storeManager.DeleteRecord_ManagementEntry(this.DBRecordInfo.ID, DBRecordInfo.TableID, deleteDataTable_ManagementEntry: true);
                        OnStoreChanges(RecordStatus.Deleted);
                    }
                    catch (Exception ex)
                    {
                        LogWarning($"Error delete missing RecordTable: " + ex.Message);
                    }

                    readDataError = true;
                }
                catch(Exception ex)
                {
                    OnTraceMsgSend(ex.Message + " | " + ex.StackTrace);
                    LogWarning("Error getting data: " + ex.Message);
                    readDataError = true;
                }

                // readDataDone is set only on success; after a failure, readDataError stays set
                // instead.
                if (!readDataError) readDataDone = true;
                await parseTask;
            });
        }

        /// <summary>
        /// Deletes rows by size, then reloads the remaining time range and forces the start
        /// timestamp to its new minimum. The out value is MinValue when no rows are left, and the
        /// method returns true in every case.
        /// </summary>
        public override bool DeleteDataDataBased(long sizeMB, out DateTime newStartDateTime)
        {
            CreateRingBufferStoreManager();

            newStartDateTime = DateTime.MinValue;
            ringBufferStoreManager.DeleteDataRows_DataBased(this.DBTableInfo.TableName, DBStorageInfo.DataSize, sizeMB,DBRecordInfo.ID);
            if (ringBufferStoreManager.DataMaxTime(this.DBTableInfo.TableName, this.DBRecordInfo.ID, out var minTime, out var maxTime))
            {
                UpdateTimestamps(minTime.ToFileTimeUtc(), maxTime.ToFileTimeUtc(), true);
                newStartDateTime = minTime.ToLocalTime();
            }
            return true;
        }

        /// <summary>
        /// An olderThan of 0 or less skips the deletion but still refreshes the timestamps from the
        /// remaining rows.
        /// </summary>
        public override bool DeleteDataTimeBased(long olderThan, out DateTime newStartDateTime)
        {
            CreateRingBufferStoreManager();

            newStartDateTime = DateTime.MinValue;
            try
            {
                if (olderThan > 0)
                {
                    // FromFileTime reads olderThan as local time, unlike the UTC conversions
                    // elsewhere in this class.
                    DateTime olderThanDateTime = DateTime.FromFileTime(olderThan);
                    ringBufferStoreManager.DeleteDataRows_TimeBased(DBTableInfo.TableName, olderThanDateTime,DBRecordInfo.ID);
                }

                if (ringBufferStoreManager.DataMaxTime(this.DBTableInfo.TableName, this.DBRecordInfo.ID, out var minTime, out var maxTime))
                {
                    UpdateTimestamps(minTime.ToFileTimeUtc(), maxTime.ToFileTimeUtc(), true);
                    newStartDateTime = minTime.ToLocalTime();
                }
            }
            catch (NpgsqlException nse) when (nse.SqlState == "42P01")
            {
            }

            return true;
        }
        /// <summary>
        /// Checks only the writing connection, not the ring-buffer one.
        /// </summary>
        public override bool CheckConnection()
        {
            if (storeManager == null)
                return false;
            return this.storeManager.CheckConnection();
        }
        /// <summary>
        /// Rows from the read path hold the _time value at index 0; any other shape gives 0.
        /// </summary>
        protected override long ParseDataTimestamp(object data)
        {
            if ((data is object[] values) && values.Length > 0)
            {
                if (values[0] is DateTime)
                {
                    DateTime dTime = (DateTime)values[0];
                    return dTime.ToFileTimeUtc();
                }
            }
            return 0;
        }

        /// <summary>
        /// Takes the value at the symbol's Index in the row and returns null when the row is
        /// shorter than that.
        /// </summary>
        protected override byte[] ParseDataValue(SymbolParameter sym, object data)
        {
            if ((data is object[] values) && sym.Index < values.Length)
            {
                return GetBytesByObject(sym, values[sym.Index]);
            }
            return null;
        }


        #region private functions

        /// <summary>
        /// Opens a second connection with the writer's connection string, so deletions do not share
        /// the writing connection; its errors are routed the same way.
        /// </summary>
        private void CreateRingBufferStoreManager()
        {
            if (ringBufferStoreManager == null)
            {
                ringBufferStoreManager = new PostgreSQLStoreManager(storeManager.ConnectionString);
                ringBufferStoreManager.ConnectionError += OnStoreManager_ConnectionError;
                ringBufferStoreManager.Connect(30);
            }
        }

        /// <summary>
        /// The database update is locked, but the in-memory record info update after it is not;
        /// start is -1 when only the end should move.
        /// </summary>
        private void UpdateTimestamps(long start, long end, bool forceStartUpdate = false)
        {
            if (storeManager != null)
            {
                lock (UpdateTimesLock)
                {
                    storeManager.UpdateRecordTimeStamps(this.DBRecordInfo.ID, start, end);
                }
                UpDateReordInfo_Timestamps(start, end, forceStartUpdate);
            }
        }

        /// <summary>
        /// Convert unsigned values to bigger types. (Because Npgsql has no conversions for it)
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private object CheckObjectValue(object value)
        {
            // Example: a UINT64 of 18,446,744,073,709,551,615 does not fit Int64, so it becomes a
            // BigInteger; smaller unsigned values go to the next wider signed type, and byte stays
            // as it is.
            if(value is UInt64)
            {
                UInt64 v = (UInt64)value;
                return new BigInteger(v);
            }
            if (value is UInt16)
            {
                UInt16 v = (UInt16)value;
                return (Int32)v;
            }
            if (value is UInt32)
            {
                UInt32 v = (UInt32)value;
                return (Int64)v;
            }
            if (value is SByte)
            {
                SByte v = (SByte)value;
                return (Int16)v;
            }
            return value;
        }

        #endregion

        /// <summary>
        /// Both store managers report through this handler, so a failure on either connection
        /// reaches the base class's connection error handling.
        /// </summary>
        private void OnStoreManager_ConnectionError(object sender, string e)
        {
            base.OnConnectionError(sender, e);
        }
    }
}
