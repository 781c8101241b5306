using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.File;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.DataBase;

namespace TwinCAT.Analytics.StorageProvider.Storage.CSV
{
    /// <summary>
    /// One record of the CSV store. Its folder holds the symbols (Analytics.tas), the description
    /// (Analytics.tad), the CSV data files and their catalogue Analytics.db (TcIoTSqLiteDB), which
    /// reading and cleanup go through. Each line is the timestamp and one column per symbol (per
    /// array item with ArrayMode Single); a data file is closed after MaxTimeRangePerFileInSek or
    /// FileSizeThresholdMB, and on CloseWritingBlob.
    /// </summary>
    public class DataStorageItem_CSV : DataStorageItem_Files
    {
        /// <summary>
        /// Values read back from a file: strings for strings, wide strings, arrays and byte arrays,
        /// the raw number for times and dates, so that every column parses back to its bytes.
        /// </summary>
        private const AllowedDataTypesFlags CsvDataTypes = AllowedDataTypesFlags.ByteArray | AllowedDataTypesFlags.Array | AllowedDataTypesFlags.Wstring;

        private readonly CsvDBRecordInfo recordInfo;
        private readonly CsvStorageSettings settings;
        private TcIoTSymbolStream symbols;
        private List<SymbolParameter> columns;
        private TcIoTFileCsvDataWriter dataWriter;

        /// <summary>A new record, written through the file writer that created its folder.</summary>
        public DataStorageItem_CSV(TcIoTFileWriter iotFile, TcIoTSymbolStream symInfo, CsvDBRecordInfo recordInfo, CsvStorageSettings settings, long maxWriteLength, long minWritePeriodMs, StorageUpdates storageUpdate)
            : this(recordInfo, settings, maxWriteLength, minWritePeriodMs, storageUpdate)
        {
            fileWriter = iotFile;
            symbols = symInfo;
        }

        /// <summary>An existing record (reading, cleanup).</summary>
        public DataStorageItem_CSV(CsvDBRecordInfo recordInfo, CsvStorageSettings settings, long maxWriteLength, long minWritePeriodMs, StorageUpdates storageUpdate)
            : base(storageUpdate, maxWriteLength, minWritePeriodMs)
        {
            this.recordInfo = recordInfo;
            this.settings = settings;
        }

        /// <summary>Seconds after which a data file is closed and the next one begun.</summary>
        public int MaxTimeRangePerFileInSek { get; set; }

        private bool SingleArrayItems => settings.ArrayMode != CsvStorageSettings.ArrayMode_Group;

        protected override string DataPath => recordInfo.DataPath;

        protected override string DataFileExtension => ".csv";

        protected override TcIoTDataBaseFile OpenFolder() => new TcIoTSqLiteFile(recordInfo.DataPath, true, false, -1, TcIoTFile_DataFileType.CSV);

        protected override ITcIoTDataBase OpenCatalogue() => new TcIoTSqLiteDB(recordInfo.DataPath);

        protected override RecordInfo CreateRecordInfo_Status()
        {
            CsvDBStorageInfo storage = recordInfo.Storage;
            return WithDataFilesSpan(new RecordInfo(recordInfo.ID, recordInfo.Alias, false, (uint)recordInfo.CycleTime,
                new HistoricalRecordingInfo(storage.Topic, storage.Layout, storage.SystemID, storage.Alias, storage.StreamType, storage.ID,
                    HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, storage.SystemIDAlias, storage.SystemSource, storage.LoggerStreamType),
                recordInfo.Location));
        }

        #region Writing

        public override Task _WriteToStore(CancellationToken token)
        {
            return Task.Run(() =>
            {
                lock (writeLock)
                {
                    bool written = false;
                    while (binStreamSampleQueue.TryDequeue(out TcIoTBinaryStreamSample sample))
                    {
                        if (dataWriter != null && IsDataFileFull(sample.Timestamp))
                            CloseDataFile();
                        dataWriter ??= CreateDataFile(sample.Timestamp);
                        dataWriter.Write(sample.Timestamp, columns.Select(c => GetObjectBySymbol(c, sample, CsvDataTypes)).ToArray());
                        written = true;
                    }
                    if (written)
                    {
                        // The open file is in the catalogue with its current span, so it is read
                        // back before it is closed; its index entries follow when it is closed.
                        dataWriter.Flush();
                        using (ITcIoTDataBase catalogue = OpenCatalogue())
                            catalogue.AppendFile(dataWriter.FileName, dataWriter.FirstSampleTime, dataWriter.LastSampleTime, recordInfo.CycleTime);
                        UpDateReordInfo_Timestamps(dataWriter.FirstSampleTime, dataWriter.LastSampleTime);
                    }
                }
            });
        }

        private bool IsDataFileFull(long timestamp)
            => (MaxTimeRangePerFileInSek > 0 && timestamp - dataWriter.FirstSampleTime >= MaxTimeRangePerFileInSek * TimeSpan.TicksPerSecond)
            || (settings.FileSizeThresholdMB > 0 && dataWriter.FileSize >= settings.FileSizeThresholdMB * 1024L * 1024L);

        private TcIoTFileCsvDataWriter CreateDataFile(long timestamp)
        {
            // An existing record gets a writer on its own folder when it is written again.
            symbols ??= new TcIoTSymbolStream(File.ReadAllBytes(Path.Combine(recordInfo.DataPath, "Analytics.tas")));
            fileWriter ??= new TcIoTFileWriter(recordInfo.DataPath, symbols, false);
            columns ??= GetSymbolParameter(symbols, !SingleArrayItems, SingleArrayItems).ToList();
            var header = new TcIoTCsvStreamHeader(recordInfo.CycleTime, ';', 0, CsvTimestampFormat.DateTimeString, settings.TimestampFormat, settings.DecimalPlaces, settings.FileEncoding,
                columns.Select(c => c.Name).Prepend("Timestamp").ToArray());
            return fileWriter.CreateCsvDataFileWriter(header, null, timestamp);
        }

        protected override void CloseDataFile()
        {
            if (dataWriter == null)
                return;
            dataWriter.Flush();
            FileTableIndexEntry entry = dataWriter.FileTableEntries((uint)recordInfo.CycleTime);
            dataWriter.Dispose();
            dataWriter = null;
            using (ITcIoTDataBase catalogue = OpenCatalogue())
                catalogue.AppendFile(entry);
        }

        #endregion

        #region Reading

        /// <summary>A line read back: its timestamp and its values by column name.</summary>
        private sealed record CsvLine(long Timestamp, Dictionary<string, string> Values);

        protected override Task _GetStreamDataAsync(long startTimestamp, long endTimestamp, long recordId, List<TcIoTSymbol> symList, SymbolMode symbolMode, Guid layout, long userSampleTime, IDataStorageReader reader, CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                Task parseTask = null;
                try
                {
                    readDataDone = false;
                    List<SymbolParameter> requested = GetSymbolParameter(symList, !SingleArrayItems, SingleArrayItems, out uint dataSize);
                    // The user sample time is in ms, the cycle time in 100 ns ticks.
                    uint cycleTime = userSampleTime > 0 ? (uint)(userSampleTime * TimeConstants.ticksInMS) : (uint)recordInfo.CycleTime;
                    reader.Header = new TcIoTBinaryStreamHeader(1, 1, dataSize, TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL,
                        TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp, cycleTime, layout);
                    parseTask = ParseData(reader, startTimestamp, endTimestamp, requested, (uint)recordInfo.CycleTime, cycleTime, dataSize);
                    using (TcIoTDataBaseFile file = OpenFolder())
                    {
                        // Files the catalogue lacks are added before it is queried.
                        _ = file.Records;
                        string[] names = GetSymbolParameter(file.SymbolInfo, !SingleArrayItems, SingleArrayItems).Select(c => c.Name).ToArray();
                        foreach (TcIoTCsvStreamSample sample in file.GetCsvStreamSamples(startTimestamp, endTimestamp))
                        {
                            if (ct.IsCancellationRequested || reader.Canceled)
                                break;
                            streamData_CurrTimestamp = sample.Timestamp;
                            AddItem(new CsvLine(sample.Timestamp, names.Zip(sample.Values).ToDictionary(v => v.First, v => v.Second)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnTraceMsgSend(ex.Message + " | " + ex.StackTrace);
                    LogWarning("Error getting data: " + ex.Message);
                    readDataError = true;
                }
                readDataDone = true;
                streamData_CurrTimestamp = 0;
                if (parseTask != null)
                    await parseTask;
            });
        }

        protected override long ParseDataTimestamp(object data) => ((CsvLine)data).Timestamp;

        protected override byte[] ParseDataValue(SymbolParameter sym, object data)
        {
            Dictionary<string, string> values = ((CsvLine)data).Values;
            if (values.TryGetValue(sym.Name, out string value))
                return GetBytesByString(sym, value);
            // an array written item by item (ArrayMode Single) is put together again
            if (sym.IsArray && sym.SubSymbols.Any() && sym.SubSymbols.All(s => values.ContainsKey(s.Name)))
                return GetBytesByString(sym, "[" + string.Join(",", sym.SubSymbols.Select(s => values[s.Name])) + "]");
            return null;
        }

        #endregion
    }
}
