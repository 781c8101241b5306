/*
 * Stores binary sample streams for one record in a Microsoft SQL table and reads them back.
 * _WriteToStore drains the samples queued by the base class into a single row: the record ID, the
 * first and last timestamps, and a blob holding a stream header followed by the samples. It then
 * sends the record's time range to the database and to the base record info. _GetStreamDataAsync
 * runs the base ParseData task alongside a loop that fetches the matching rows and passes each one
 * to AddItem. A second store manager, created on the first delete, trims old rows and refreshes
 * the time range, and _Close detaches and disconnects both managers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Storage.MsSQL;

public class DataStorageItem_MsSQL : DataStorageItem
{
    #region Constructors

    /// <summary>
    /// Keeps the record, table, storage and location descriptions and opens the main connection at
    /// once; the write limits and update mode go to the base class.
    /// </summary>
    public DataStorageItem_MsSQL(
        string                   connString,
        MsSQLDBRecordInfo        recordInfo,
        MsSQLDBDataTableInfo     tableInfo,
        MsSQLDBStorageInfo       storageInfo,
        Info.LocationInfo        locationInfo,
        long                     maxWriteLength,
        long                     minWritePeriodMs,
        StorageUpdates storageUpdate
    )
        : base(storageUpdate, maxWriteLength, minWritePeriodMs) {
        DBRecordInfo  = recordInfo;
        DBStorageInfo = storageInfo;
        DBTableInfo   = tableInfo;
        DBLocationInfo = locationInfo;

        storeManager = new(connString);
        // The handler is attached before Connect, so a connection error event raised while
        // connecting is already forwarded through OnConnectionError.
        storeManager.ConnectionError += OnStoreManager_ConnectionError;
        storeManager.Connect();
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Estimates the buffered bytes as queued samples times the storage's fixed sample size, e.g. 3
    /// samples with DataSize 16 give 48; an empty queue gives 0.
    /// </summary>
    public override long CurrentBufferLength {
        get {
            if (binStreamSampleQueue.Count > 0)
                return binStreamSampleQueue.Count * DBStorageInfo.DataSize;

            return 0;
        }
    }

    #endregion Properties

    /// <summary>
    /// Builds the status record from the stored descriptions; the historical recording status is
    /// always Undefined, and the layout and system ID are passed as strings.
    /// </summary>
    protected override Info.RecordInfo CreateRecordInfo_Status() {
        return new(
            DBRecordInfo.ID,
            DBRecordInfo.Alias,
            false,
            (uint)DBRecordInfo.CycleTime,
            new(
                DBStorageInfo.Topic,
                DBStorageInfo.Layout.ToString(),
                DBStorageInfo.SystemID.ToString(),
                DBStorageInfo.Alias,
                DBStorageInfo.StreamType,
                DBStorageInfo.ID,
                Info.HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined,
                DBStorageInfo.SystemIDAlias,
                DBStorageInfo.SystemSource,
                DBStorageInfo.LoggerStreamType
            ),
            DBLocationInfo
        );
    }

    #region Methods

    /// <summary>
    /// Either manager may be null, since the ring buffer one exists only after a delete. Handlers
    /// are removed before disconnecting, so the closing connections no longer forward errors.
    /// </summary>
    public override void _Close() {
        if (storeManager != null) {
            storeManager.ConnectionError -= OnStoreManager_ConnectionError;
            storeManager.Disconnect();
        }

        if (ringBufferStoreManager != null) {
            ringBufferStoreManager.ConnectionError -= OnStoreManager_ConnectionError;
            ringBufferStoreManager.Disconnect();
        }
    }

    /// <summary>
    /// Drains the whole queue in one pass and inserts it as a single row; with an empty queue the
    /// task completes without touching the database.
    /// </summary>
    public override Task _WriteToStore(CancellationToken token) {
        return Task.Run(async () => {
            if (binStreamSampleQueue.Any()) {
                long    firstTimestamp = 0;
                long    lastTimestamp  = 0;
                using var data = new DataTable();
                data.Columns.Add("_record", typeof(long));
                data.Columns.Add("_start", typeof(long));
                data.Columns.Add("_end", typeof(long));
                data.Columns.Add("Data", typeof(byte[]));

                // The stored blob is uncompressed, with per-sample timestamps and the record's
                // cycle time; the read path describes its stream with RL compression instead.
                TcIoTBinaryStreamHeader header = new(
                    1,
                    1,
                    DBStorageInfo.DataSize,
                    TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_None,
                    TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp,
                    (uint)DBRecordInfo.CycleTime,
                    DBStorageInfo.Layout
                );

                using var writer = BinaryStreamWriterFactory.CreateBinaryStreamWriter(header.CompressionMethod, 8, 100);

                while (binStreamSampleQueue.TryDequeue(out var sample)) {
                    // A zero timestamp counts as unset, so a leading sample stamped 0 does not
                    // become the row's start; the last dequeued sample always sets the end.
                    if (firstTimestamp == 0) {
                        firstTimestamp = sample.Timestamp;
                    }

                    lastTimestamp = sample.Timestamp;
                    writer.Write(sample);
                }

                var dataObjs = new object[4];
                dataObjs[0] = DBRecordInfo.ID;
                dataObjs[1] = firstTimestamp;
                dataObjs[2] = lastTimestamp;

                // The header goes into the stream before the flushed samples, so the byte array
                // starts with it.
                using (MemoryStream ms = new MemoryStream()) {
                    header.WriteToStream(ms);
                    writer.Flush(ms, header);
                    dataObjs[3] = ms.ToArray();
                }

                data.Rows.Add(dataObjs);
                // The record timestamps advance only after the insert completes, so an insert that
                // throws leaves them unchanged.
                await storeManager.AddData(DBTableInfo.TableName, data, 10000, 500, 100);

                // The first successful write fixes StartTimestamp and sends both ends; later
                // writes pass -1 in place of a start value along with the new end.
                if (StartTimestamp == 0) {
                    StartTimestamp = firstTimestamp;
                    UpdateTimestamps(StartTimestamp, lastTimestamp);
                }
                else {
                    UpdateTimestamps(-1, lastTimestamp);
                }

                // Notifies the base class through CloseWritingBlob with a fixed message once the
                // row is stored.
                CloseWritingBlob("Data Written to DB");
            }
        });
    }

    /// <summary>
    /// Empty, because each write pass stores a finished row and leaves nothing open here.
    /// </summary>
    public override void _CloseWritingBlob(string blobMsg) { }

    /// <summary>
    /// Holds the end timestamp of the running read while rows are fetched, and 0 otherwise.
    /// </summary>
    public override long StreamData_CurrTimestamp => streamData_CurrTimestamp;

    /// <summary>
    /// Sets the reader's header, starts ParseData as a separate task, then passes each stored row
    /// in the time window to AddItem until the rows run out or ct is cancelled.
    /// </summary>
    protected override Task _GetStreamDataAsync(long startTimestamp,
                                                long endTimestamp,
                                                long recordId,
                                                List<TcIoTSymbol> symList,
                                                SymbolMode symbolMode,
                                                Guid layout,
                                                long userSampleTime, 
                                                IDataStorageReader reader,
                                                CancellationToken ct) {
        return Task.Run(async () => {
            Task tReader = null;
            try {
                readDataDone = false;

                uint cycleTime = (uint)DBRecordInfo.CycleTime;

                // A positive user sample time replaces the record cycle time after scaling by
                // 10000, e.g. 5 becomes 50000.
                if (userSampleTime > 0) {
                    cycleTime = (uint)(userSampleTime * 10000);
                }

                uint dataSize = 0;

                // The header's sample size is the sum of the requested symbol sizes; with no
                // symbols, or only zero-size ones, it falls back to the storage's full sample
                // size.
                foreach (TcIoTSymbol symbol in symList) {
                    dataSize += (uint)symbol.Size;
                }

                if (dataSize == 0) {
                    dataSize = DBStorageInfo.DataSize;
                }
                
                reader.Header = new(
                    1,
                    1,
                    dataSize,
                    TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL,
                    TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp,
                    cycleTime,
                    layout
                );

                // ParseData runs concurrently with the fetch loop below and uses the same cycle
                // time and sample size as the header.
                tReader = Task.Run(async () => {
                                       await ParseData(reader, startTimestamp, endTimestamp, symList, cycleTime, dataSize);
                                   });

                // Cancellation is checked before each row is added, and the current timestamp is
                // still reset to 0 after a break.
                foreach (var item in storeManager.GetBinaryData(DBTableInfo.TableName, startTimestamp, endTimestamp, DBRecordInfo.ID)) {
                    if (ct.IsCancellationRequested) {
                        break;
                    }

                    AddItem(item);
                    streamData_CurrTimestamp = endTimestamp;
                }

                streamData_CurrTimestamp = 0;
            }
            catch (Microsoft.Data.SqlClient.SqlException sex) when (sex.Number == 208)
            {
                // SQL Server error 208 means the record's table does not exist. The record's
                // management entry is then deleted and listeners are told the record is Deleted; a
                // failure of that cleanup is only logged.
                LogWarning($"Table (from record [{recordId}]) not found: {sex.Message}");
                // Complete deletion of the record
                try {
                    storeManager.DeleteRecord_ManagementEntry(DBRecordInfo.ID, DBRecordInfo.TableID, true);
                    OnStoreChanges(RecordStatus.Deleted);
                } catch (Exception ex1) {
                    LogWarning($"Error delete missing RecordTable: {ex1.Message}");
                }
                readDataError = true;
            }
            catch (Exception ex) {
                // Any other failure is traced with its stack and logged. Both error paths set
                // readDataError instead of rethrowing.
                OnTraceMsgSend(ex.Message + " | " + ex.StackTrace);
                LogWarning("Error getting data: " + ex.Message);
                readDataError = true;
            }

            // Set on every path, including errors and cancellation, before waiting for the parser,
            // so the returned task completes only after ParseData has finished.
            readDataDone = true;
            await tReader;
        });
    }

    // Delete

    public override bool DeleteDataDataBased(long sizeMB, out DateTime newStartDateTime) {
        // Trims rows by size through the separate ring buffer connection, then reads the remaining
        // time range. Only when both start and end are positive are the timestamps force-updated
        // and newStartDateTime set from the start as a Windows file time. Returns true whether or
        // not any rows were removed.
        CreateRingBufferStoreManager();
        newStartDateTime = DateTime.MinValue;

        ringBufferStoreManager.DeleteBinaryDataRows_DataBased(DBTableInfo.TableName, sizeMB, DBRecordInfo.ID);

        if (ringBufferStoreManager.BinaryDataMaxTime(DBTableInfo.TableName, DBRecordInfo.ID, out var newStart, out var newCurr) &&
            newStart > 0                                                                                                        &&
            newCurr  > 0) {
            UpdateTimestamps(newStart, newCurr, true);
            newStartDateTime = DateTime.FromFileTime(newStart);
        }

        return true;
    }

    /// <summary>
    /// Deletes rows only when olderThan is positive and returns whether a delete was issued. The
    /// range refresh here needs only a positive end, so a zero start is still written back.
    /// </summary>
    public override bool DeleteDataTimeBased(long olderThan, out DateTime newStartDateTime) {
        CreateRingBufferStoreManager();
        newStartDateTime = DateTime.MinValue;
        var ret = false;

        if (olderThan > 0) {
            ringBufferStoreManager.DeleteBinaryDataRows_TimeBased(DBTableInfo.TableName, olderThan, DBRecordInfo.ID);
            ret = true;
        }

        if (ringBufferStoreManager.BinaryDataMaxTime(DBTableInfo.TableName, DBRecordInfo.ID, out var newStart, out var newCurr) &&
            newCurr                                                                                                             > 0) {
            UpdateTimestamps(newStart, newCurr, true);
            newStartDateTime = DateTime.FromFileTime(newStart);
        }

        return ret;
    }

    /// <summary>
    /// False when no main manager exists; otherwise the manager's own connection check.
    /// </summary>
    public override bool CheckConnection() {
        if (storeManager == null)
            return false;

        return storeManager.CheckConnection();
    }

    #endregion Methods

    #region Private Methods

    /// <summary>
    /// Created lazily on the first delete from the main connection string, so trimming runs on its
    /// own connection; its errors are forwarded the same way as the main one's.
    /// </summary>
    private void CreateRingBufferStoreManager() {
        if (ringBufferStoreManager == null) {
            ringBufferStoreManager = new(storeManager.ConnectionString);
            ringBufferStoreManager.ConnectionError += OnStoreManager_ConnectionError;
            ringBufferStoreManager.Connect();
        }
    }

    // Update

    private void UpdateTimestamps(long start, long end, bool forceStartUpdate = false) {
        // Does nothing without a main manager. The database update is serialized by
        // UpdateTimesLock because writes and deletes run on different tasks; the base record info
        // update runs outside the lock.
        if (storeManager != null) {
            lock (UpdateTimesLock) {
                storeManager.UpdateRecordTimeStamps(DBRecordInfo.ID, start, end);
            }

            UpDateReordInfo_Timestamps(start, end, forceStartUpdate);
        }
    }

    /// <summary>
    /// Forwards connection errors from either manager to the base class.
    /// </summary>
    private void OnStoreManager_ConnectionError(object sender, string e) {
        OnConnectionError(sender, e);
    }

    #endregion Private Methods

    /// <summary>
    /// Storage info
    /// </summary>
    private MsSQLDBStorageInfo DBStorageInfo;

    /// <summary>
    /// Record info
    /// </summary>
    private MsSQLDBRecordInfo DBRecordInfo;

    /// <summary>
    /// Supplies the table name used for inserts, reads and deletes.
    /// </summary>
    private MsSQLDBDataTableInfo DBTableInfo;

    /// <summary>
    ///     timestamp of the first sample written to the record.
    /// </summary>
    private long StartTimestamp;

    /// <summary>
    /// Passed unchanged into the status record.
    /// </summary>
    private Info.LocationInfo DBLocationInfo;

    /// <summary>
    /// Main connection, opened in the constructor and used for writes, reads and timestamp updates.
    /// </summary>
    private MsSQLStoreManager storeManager;
    /// <summary>
    /// Second connection, null until the first delete.
    /// </summary>
    private MsSQLStoreManager ringBufferStoreManager;

    /// <summary>
    /// lock the update - is called by different tasks.
    /// </summary>
    private object UpdateTimesLock = new object();

    /// <summary>
    /// Backs StreamData_CurrTimestamp and is written inside the read task.
    /// </summary>
    private long streamData_CurrTimestamp;
}
