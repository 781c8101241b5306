/*
 * Writes and reads one analytics record in its folder. Writing drains the queued binary samples
 * into the open compressed data file, starting a new file when the current one is full, and then
 * stores the open file's span in the catalogue. A file's index entry is appended only when the
 * file is closed. Reading takes the folder's samples in a time range and re-encodes them into
 * compressed streams that are handed to the reader. Writing goes through dataWriter while
 * writeLock is held, and reading reports its state through readDataDone and readDataError.
 */
namespace TwinCAT.Analytics.StorageProvider.Storage.AlyFile
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using TwinCAT.Analytics.StorageProvider.ASP_Enum;
    using TwinCAT.Analytics.StorageProvider.Info;
    using TwinCAT.IoT.Communication.DataBase;
    using TwinCAT.IoT.Communication.File;
    using TwinCAT.IoT.Communication.Stream;
    using TwinCAT.IoT.DataBase;

    /// <summary>
    /// One record of the analytics-file store. Its folder holds the symbols (Analytics.tas), the
    /// description (Analytics.tad), the data files (.tay, compressed, one sample timestamp each),
    /// and their catalogue Analytics.db (TcIoTSqLiteDB), which reading and cleanup go through. A
    /// data file is closed after MaxDuration seconds or FileSizeThresholdMB, and on
    /// CloseWritingBlob.
    /// </summary>
    public class DataStorageItem_AnalyticsFile2 : DataStorageItem_Files
    {
        private readonly AlyDBRecordInfo recordInfo;
        /// <summary>
        /// Length limit of a data file in seconds; a value of 0 or less disables it.
        /// </summary>
        private readonly int maxDuration;
        /// <summary>
        /// Size limit of a data file in MB; a value of 0 or less disables it.
        /// </summary>
        private readonly int fileSizeThresholdMB;
        /// <summary>
        /// The open data file, or null when none is open; it is created on the first queued sample
        /// and cleared by CloseDataFile.
        /// </summary>
        private TcIoTFileDataWriter dataWriter;

        /// <summary>A new record, written through the file writer that created its folder.</summary>
        public DataStorageItem_AnalyticsFile2(TcIoTFileWriter fileWriter, AlyDBRecordInfo recordInfo, long maxWriteLength, long minWritePeriodMs, int maxDuration, StorageUpdates storageUpdate, int fileSizeThresholdMB)
            : this(recordInfo, maxWriteLength, minWritePeriodMs, maxDuration, storageUpdate, fileSizeThresholdMB)
        {
            // Records opened through the other constructor get their file writer later, in
            // CreateDataFile.
            this.fileWriter = fileWriter;
        }

        /// <summary>An existing record (reading, cleanup).</summary>
        public DataStorageItem_AnalyticsFile2(AlyDBRecordInfo recordInfo, long maxWriteLength, long minWritePeriodMs, int maxDuration, StorageUpdates storageUpdate, int fileSizeThresholdMB)
            : base(storageUpdate, maxWriteLength, minWritePeriodMs)
        {
            this.recordInfo = recordInfo;
            this.maxDuration = maxDuration;
            this.fileSizeThresholdMB = fileSizeThresholdMB;
        }

        protected override string DataPath => recordInfo.DataPath;

        protected override string DataFileExtension => ".tay";

        protected override TcIoTDataBaseFile OpenFolder() => new TcIoTSqLiteFile(recordInfo.DataPath);

        protected override ITcIoTDataBase OpenCatalogue() => new TcIoTSqLiteDB(recordInfo.DataPath);

        protected override RecordInfo CreateRecordInfo_Status()
        {
            AlyDBStorageInfo storage = recordInfo.Storage;
            return WithDataFilesSpan(new RecordInfo(recordInfo.ID, recordInfo.Alias, false, (uint)recordInfo.CycleTime,
                new HistoricalRecordingInfo(storage.Topic, storage.Layout, storage.SystemID, storage.Alias, storage.StreamType, storage.ID,
                    HistoricalRecordingInfo.HistoricalRecordingStatus.Undefined, storage.SystemIDAlias, storage.SystemSource, storage.LoggerStreamType),
                recordInfo.Location));
        }

        #region Writing

        /// <summary>
        /// The queue is drained on a pool thread, and writeLock keeps two writes from sharing the
        /// same dataWriter.
        /// </summary>
        public override Task _WriteToStore(CancellationToken token)
        {
            return Task.Run(() =>
            {
                lock (writeLock)
                {
                    bool written = false;
                    while (binStreamSampleQueue.TryDequeue(out TcIoTBinaryStreamSample sample))
                    {
                        // The check comes before the write, so a sample that would overflow the
                        // file becomes the first sample of a new file.
                        if (dataWriter != null && IsDataFileFull(sample.Timestamp))
                            CloseDataFile();
                        // A new file takes its header timestamp and sample size from the sample
                        // that opens it.
                        dataWriter ??= CreateDataFile(sample);
                        dataWriter.Write(sample);
                        written = true;
                    }
                    // Without this flag, an empty queue with no open file would make dataWriter
                    // null here.
                    if (written)
                    {
                        // The open file is in the catalogue with its current span, so it is read
                        // back before it is closed; its index entries follow when it is closed.
                        dataWriter.Flush();
                        using (ITcIoTDataBase catalogue = OpenCatalogue())
                            catalogue.AppendFile(Path.GetFileNameWithoutExtension(dataWriter.FilePath), dataWriter.FirstSampleTime, dataWriter.LastSampleTime, recordInfo.CycleTime);
                        UpDateReordInfo_Timestamps(dataWriter.FirstSampleTime, dataWriter.LastSampleTime);
                    }
                }
            });
        }

        /// <summary>
        /// The length is measured from the file's first sample in ticks, so maxDuration 60 gives 60
        /// × 10,000,000 = 600,000,000 ticks. The size limit for 5 MB is 5 × 1024 × 1024 = 5,242,880
        /// bytes, and the long factors keep large limits from overflowing.
        /// </summary>
        private bool IsDataFileFull(long timestamp)
            => (maxDuration > 0 && timestamp - dataWriter.FirstSampleTime >= maxDuration * TimeSpan.TicksPerSecond)
            || (fileSizeThresholdMB > 0 && dataWriter.FileSize >= fileSizeThresholdMB * 1024L * 1024L);

        private TcIoTFileDataWriter CreateDataFile(TcIoTBinaryStreamSample first)
        {
            // An existing record gets a writer on its own folder when it is written again.
            fileWriter ??= new TcIoTFileWriter(recordInfo.DataPath, new TcIoTSymbolStream(File.ReadAllBytes(Path.Combine(recordInfo.DataPath, "Analytics.tas"))), false);
            // The layout GUID is parsed from the storage layout string, so a layout that is not a
            // GUID throws here.
            var header = new TcIoTBinaryStreamHeader(1, 1, (uint)first.SampleDataSize, TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL,
                TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.HeadTimeStamp | TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp,
                (uint)recordInfo.CycleTime, Guid.Parse(recordInfo.Storage.Layout), first.Timestamp);
            return fileWriter.CreateDataFileCompressWriter(header);
        }

        /// <summary>
        /// Returns at once when no file is open, so repeated calls are harmless.
        /// </summary>
        protected override void CloseDataFile()
        {
            if (dataWriter == null)
                return;
            // The index entry is read while the writer is still open, before it is disposed.
            FileTableIndexEntry entry = dataWriter.FileTableEntries();
            dataWriter.Dispose();
            dataWriter = null;
            using (ITcIoTDataBase catalogue = OpenCatalogue())
                catalogue.AppendFile(entry);
        }

        #endregion

        #region Reading

        protected override Task _GetStreamDataAsync(long startTimestamp, long endTimestamp, long recordId, List<TcIoTSymbol> symList, SymbolMode symbolMode, Guid layout, long userSampleTime, IDataStorageReader reader, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                TcIoTBinaryStreamWriter streamWriter = null;
                try
                {
                    readDataDone = false;
                    // The sample size is the sum of the requested symbols; with no symbols, or
                    // only zero-size ones, the record's full data size is used instead.
                    uint dataSize = (uint)symList.Sum(s => s.Size);
                    if (dataSize == 0)
                        dataSize = (uint)recordInfo.Storage.DataSize;
                    // The user sample time is in ms, the cycle time in 100 ns ticks.
                    uint cycleTime = userSampleTime > 0 ? (uint)(userSampleTime * TimeConstants.ticksInMS) : (uint)recordInfo.CycleTime;
                    reader.Header = new TcIoTBinaryStreamHeader(1, 1, dataSize, TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL,
                        TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.SampleTimeStamp, cycleTime, layout);
                    // All samples of the range are collected into this one compressed writer; the
                    // helper flushes it into the reader as it fills.
                    streamWriter = new TcIoTBinaryCompressedStreamWriter(reader.Header.CompressionMethod, 8);
                    long lastTimestamp = 0;
                    // Passed by reference so that the stream sample limit is counted across all
                    // samples of the range.
                    int maxStreamCount = reader.MaxStreamSampleCountFrom;
                    using (TcIoTDataBaseFile file = OpenFolder())
                    {
                        // Files the catalogue lacks are added before it is queried.
                        _ = file.Records;
                        foreach (TcIoTBinaryStreamSample sample in file.GetBinaryStreamSamples(startTimestamp, endTimestamp))
                        {
                            // On cancellation the samples still held by the writer are not
                            // flushed, and the finally block still marks the read as done.
                            if (ct.IsCancellationRequested || reader.Canceled)
                                return;
                            streamData_CurrTimestamp = sample.Timestamp;
                            _ParseDataIoTBinary(reader, streamWriter, symList, sample, cycleTime, dataSize, ref lastTimestamp, ref maxStreamCount);
                        }
                    }
                    // Flushes the last, partly filled stream.
                    if (streamWriter.SampleCount > 0)
                        reader.AddStreams(FlushStreamWriter(streamWriter, reader.Header));
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown: the task ends normally and only readDataError
                    // reports the failure.
                    OnTraceMsgSend(ex.Message + " | " + ex.StackTrace);
                    LogWarning("Error getting data: " + ex.Message);
                    readDataError = true;
                }
                finally
                {
                    streamWriter?.Dispose();
                    // Set on every path, so a reader waiting on readDataDone stops waiting after
                    // success, cancellation or error.
                    readDataDone = true;
                    streamData_CurrTimestamp = 0;
                }
            });
        }

        #endregion
    }
}
