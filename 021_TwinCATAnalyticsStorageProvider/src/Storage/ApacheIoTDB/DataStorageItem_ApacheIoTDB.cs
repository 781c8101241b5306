using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Storages.ApacheIoTDB;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage.ApacheIoTDB
{
    /// <summary>
    /// One record of an IoTDB storage. Its samples go to the device
    /// root.&lt;system alias&gt;.&lt;storage alias&gt;.&lt;record alias&gt;.R&lt;record ID&gt; (the path
    /// DataStore_ApacheIoTDB deletes), one measurement per symbol, through the session pool the store
    /// shares under the identification string of its settings.
    /// </summary>
    public class DataStorageItem_ApacheIoTDB : DataStorageItem
    {
        #region Members

        private readonly IoTDBHelperClient Client;
        private readonly ApacheIoTDBRecordInfo RecordEntry;
        private readonly ApacheIoTDBStorageInfo StorageEntry;
        private readonly LocationInfo Location;
        private readonly List<SymbolParameter> SymbolList;
        private long StartTimestamp;
        private long EndTimestamp;
        private long _CurrentTimeStamp;
        /// <summary>
        /// Names of the measurements of the rows being read, in the order of their values.
        /// </summary>
        private List<string> ReadMeasures = new List<string>();

        /// <summary>
        /// Raised after a write or a delete moved the oldest or newest timestamp of the record.
        /// </summary>
        public event EventHandler<IoTDBUpdateTimestampEventArgs> UpdateTimestampEvent;

        #endregion

        public class IoTDBUpdateTimestampEventArgs : EventArgs
        {
            public IoTDBUpdateTimestampEventArgs(ApacheIoTDBRecordInfo record, long oldestTimestamp, long newestTimestamp)
            {
                Record = record;
                OldestTimestamp = oldestTimestamp;
                NewestTimestamp = newestTimestamp;
            }

            public ApacheIoTDBRecordInfo Record { get; }

            /// <summary>
            /// 0 means unchanged.
            /// </summary>
            public long OldestTimestamp { get; }

            /// <summary>
            /// 0 means unchanged.
            /// </summary>
            public long NewestTimestamp { get; }
        }

        public DataStorageItem_ApacheIoTDB(ApacheIotDBDataStoreSettings Settings, ApacheIoTDBRecordInfo info, ApacheIoTDBStorageInfo storageEntry, LocationInfo location,
            double cmdTimeout, long maxDataWriteLength, long minWritePeriodMs, StorageUpdates StorageUpdate)
            : base(StorageUpdate, maxDataWriteLength, minWritePeriodMs)
        {
            RecordEntry = info;
            StorageEntry = storageEntry;
            Location = location;
            CommandTimeout = cmdTimeout;
            StartTimestamp = info.StartTime;
            EndTimestamp = info.EndTime;
            SymbolList = GetSymbolParameter(storageEntry.SymInfo, false, true).ToList();
            TimeSeries = IoTDBHelperClient.CheckTimeseriesPath($"root.{storageEntry.SystemIDAlias}.{storageEntry.Alias}.{info.RecordAlias}.R{info.RecordID}");
            Client = new IoTDBHelperClient(Settings, Settings.IdentificationString, (int)storageEntry.DataSize);
        }

        #region Properties

        /// <summary>
        /// The device path of the record.
        /// </summary>
        public string TimeSeries { get; }

        /// <summary>
        /// Command timeout in seconds
        /// </summary>
        public double CommandTimeout { get; }

        public override long CurrentBufferLength => binStreamSampleQueue.Count * StorageEntry.DataSize;

        public override long StreamData_CurrTimestamp => _CurrentTimeStamp;

        #endregion

        protected override RecordInfo CreateRecordInfo_Status()
        {
            return new RecordInfo(RecordEntry.RecordID, RecordEntry.RecordAlias, RecordEntry.HasSubRecords, (uint)RecordEntry.CycleTime,
                new HistoricalRecordingInfo(StorageEntry.Topic, StorageEntry.Layout, StorageEntry.SystemID, StorageEntry.Alias, StorageEntry.StreamType,
                    StorageEntry.StorageID, HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, StorageEntry.SystemIDAlias,
                    StorageEntry.SystemSource, StorageEntry.LoggerStreamType),
                Location);
        }

        private void OnUpdateTimestamps(long oldestTimestamp, long newestTimestamp, bool forceStartUpdate = false)
        {
            UpDateReordInfo_Timestamps(oldestTimestamp, newestTimestamp, updateStart_force: forceStartUpdate);
            UpdateTimestampEvent?.Invoke(this, new IoTDBUpdateTimestampEventArgs(RecordEntry, oldestTimestamp, newestTimestamp));
        }

        public override bool CheckConnection() => Client.IsConnected;

        public override void _Close() => Client.Dispose();

        public override void _CloseWritingBlob(string blobMsg)
        {
            // IoTDB keeps no blobs: every write goes straight into the series.
        }

        #region Write

        /// <summary>
        /// Writes the buffered samples as one tablet (one row per sample, one column per symbol). On a
        /// failed write the samples go back into the queue.
        /// </summary>
        public override Task _WriteToStore(CancellationToken token)
        {
            return Task.Run(async () =>
            {
                if (!binStreamSampleQueue.Any())
                    return;

                var samples = binStreamSampleQueue.ToList();
                binStreamSampleQueue.Clear();
                try
                {
                    if (!Client.IsConnected)
                        await Client.Connect(token);
                    var rows = samples.Select(s => SymbolList.Select(sym => ToColumnValue(sym, GetObjectBySymbol(sym, s, AllowedDataTypesFlags.Wstring))).ToList()).ToList();
                    await Client.Write(TimeSeries, SymbolList.Select(s => IoTDBHelperClient.CheckMeasureName(s.Name)).ToList(),
                        SymbolList.Select(s => ColumnType(s.DataType)).ToList(), samples.Select(s => s.Timestamp).ToList(), rows);
                }
                catch (Exception ex)
                {
                    foreach (var sample in samples)
                        binStreamSampleQueue.Enqueue(sample);
                    OnConnectionError(this, "Error writing to IoTDB: " + ex.Message);
                    throw;
                }

                long first = samples.Min(s => s.Timestamp), last = samples.Max(s => s.Timestamp);
                // The first write of the record sets both ends, later writes only the end.
                if (StartTimestamp == 0)
                {
                    StartTimestamp = first;
                    OnUpdateTimestamps(StartTimestamp, last);
                }
                else
                {
                    OnUpdateTimestamps(0, last);
                }
                EndTimestamp = last;
                CloseWritingBlob("Data Written to DB");
            });
        }

        /// <summary>
        /// The IoTDB column type of a PLC data type; time and date types are kept as their integer values.
        /// </summary>
        private static IoTDBColumnDataType ColumnType(string dataType)
        {
            switch (dataType.ToUpperInvariant())
            {
                case "BOOL": return IoTDBColumnDataType.BOOLEAN;
                case "SINT": case "USINT": case "BYTE": case "INT": case "UINT": case "WORD": case "DINT":
                    return IoTDBColumnDataType.INT32;
                case "REAL": return IoTDBColumnDataType.FLOAT;
                case "LREAL": return IoTDBColumnDataType.DOUBLE;
                default:
                    return dataType.ToUpperInvariant().StartsWith("STRING") || dataType.ToUpperInvariant().StartsWith("WSTRING")
                        ? IoTDBColumnDataType.TEXT : IoTDBColumnDataType.INT64;
            }
        }

        private static object ToColumnValue(SymbolParameter symbol, object value)
        {
            switch (ColumnType(symbol.DataType))
            {
                case IoTDBColumnDataType.BOOLEAN: return Convert.ToBoolean(value);
                case IoTDBColumnDataType.INT32: return Convert.ToInt32(value);
                case IoTDBColumnDataType.FLOAT: return Convert.ToSingle(value);
                case IoTDBColumnDataType.DOUBLE: return Convert.ToDouble(value);
                case IoTDBColumnDataType.TEXT: return value as string ?? Convert.ToString(value);
                // ULINT and LWORD keep their bits in the signed column.
                default: return value is ulong u ? unchecked((long)u) : Convert.ToInt64(value);
            }
        }

        #endregion

        #region Read

        protected override Task _GetStreamDataAsync(long startTimestamp, long endTimestamp, long recordId, List<TcIoTSymbol> symList, SymbolMode symbolMode, Guid layout, long userSampleTime, IDataStorageReader reader, CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                Task parseTask = null;
                try
                {
                    uint cycleTime = (uint)RecordEntry.CycleTime;
                    // The user's sample time is in ms, the stream's cycle time in 100 ns.
                    uint newCycleTime = userSampleTime > 0 ? (uint)(userSampleTime * 10_000) : cycleTime;
                    uint dataSize = (uint)StorageEntry.DataSize;
                    List<SymbolParameter> symbols = SymbolList;
                    if (symList.Count > 0)
                        symbols = GetSymbolParameter(symList, false, true, out dataSize);
                    ReadMeasures = symbols.Select(s => IoTDBHelperClient.CheckMeasureName(s.Name)).ToList();

                    readDataDone = false;
                    reader.Header = new TcIoTBinaryStreamHeader(0x01, 0x01, dataSize, TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL,
                        TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp, newCycleTime, layout, 0);
                    parseTask = Task.Run(async () => await ParseData(reader, startTimestamp, endTimestamp, symbols, cycleTime, newCycleTime, dataSize), ct);

                    if (!Client.IsConnected)
                        await Client.Connect(ct);
                    _CurrentTimeStamp = 0;
                    // The raw data query excludes its end: a millisecond (the coarsest server precision) more
                    // keeps the sample at the end, and ParseData drops the rows past it.
                    await foreach (var row in Client.ReadTimeRange(TimeSeries, ReadMeasures, DateTime.FromFileTimeUtc(startTimestamp), DateTime.FromFileTimeUtc(endTimestamp + TimeSpan.TicksPerMillisecond)).WithCancellation(ct))
                    {
                        _CurrentTimeStamp = ParseDataTimestamp(row);
                        AddItem(row);
                    }
                    readDataDone = true;
                }
                catch (Exception e)
                {
                    readDataError = true;
                    OnTraceMsgSend(e.Message + " | " + e.StackTrace);
                }

                if (parseTask != null)
                    await parseTask;
            });
        }

        protected override long ParseDataTimestamp(object data)
            => data is IoTDBDataRow row ? row.Timestamp.UtcDateTime.ToFileTimeUtc() : 0;

        protected override byte[] ParseDataValue(SymbolParameter sym, object data)
        {
            if (data is IoTDBDataRow row)
            {
                int index = ReadMeasures.IndexOf(IoTDBHelperClient.CheckMeasureName(sym.Name));
                if (index >= 0 && index < row.Data.Count && row.Data[index] != null)
                    return GetBytesByObject(sym, row.Data[index]);
            }
            return null;
        }

        #endregion

        #region Cleanup

        public override bool DeleteDataDataBased(long size, out DateTime newStartDateTime)
        {
            // Deleting by size is not supported.
            newStartDateTime = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Deletes the samples up to olderThan (a file time) and moves the record's start to the oldest
        /// sample left.
        /// </summary>
        public override bool DeleteDataTimeBased(long olderThan, out DateTime newStartDateTime)
        {
            newStartDateTime = EndTimestamp > 0 ? DateTime.FromFileTime(EndTimestamp) : DateTime.MinValue;
            if (!(StartTimestamp > 0 && EndTimestamp > 0 && StartTimestamp < olderThan))
                return false;

            if (!Client.IsConnected)
                Client.Connect(CancellationToken.None).Wait();
            Client.DeleteOlderThan(TimeSeries + ".*", DateTime.FromFileTimeUtc(olderThan)).Wait();
            DateTime first = Client.GetStartTime(TimeSeries).Result;
            if (first > DateTime.MinValue)
            {
                StartTimestamp = first.ToFileTimeUtc();
                OnUpdateTimestamps(StartTimestamp, 0, true);
                newStartDateTime = first.ToLocalTime();
            }
            return true;
        }

        #endregion
    }
}
