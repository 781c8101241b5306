/*
 * Provides the shared base for a storage backend that buffers incoming binary stream samples,
 * writes them to a store in batches, and reads stored data back as size-bounded compressed streams
 * for a reader. On the write path, BufferStreamData queues samples and tracks buffer bounds,
 * WriteToStore runs the subclass write and folds those bounds into the current blob bounds, and
 * CloseWritingBlob resets them. On the read path, a subclass feeds raw items into a locked queue
 * through AddItem while a ParseData overload drains it, filters by time range and cycle, and hands
 * finished streams to the reader via FlushStreamWriter. Record metadata lives in one lazily
 * created RecordInfo_Status whose changes OnStoreChanges pushes to StorageUpdate as copies.
 * Conversion helpers map PLC data type names to raw bytes and .NET values in both directions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.IoT.Communication.File;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// Subclasses supply the store-specific connect, write, read and delete steps as the abstract
    /// members; the public wrappers around them keep the buffer, blob and record bookkeeping
    /// consistent, so callers should use the wrappers rather than the underscore members.
    /// </summary>
    public abstract class DataStorageItem : IDataStorageItem, ICleanupStorageItem
    {
        #region Properties

        // Logging

        // Allows to set an identifier for log messages (e.g., system name) to easily differentiate between log messages from different data storage items.
        public string LogIdentifier { get; set; } = "";

        // IStorageItem
        public event EventHandler<TraceMsgEventArgs> TraceMsgSend;

        // Current Store/Write Blob values.
        public StorageUpdates StorageUpdate { get; }
        /// <summary>
        /// Called by ApplyRuntimeMetadataUpdate with the current record whenever the alias or
        /// location actually changed; its return value is ignored and any exception it throws is
        /// swallowed there.
        /// </summary>
        public Func<RecordInfo_Status, bool> RuntimeMetadataPersistence { get; set; }

        #endregion


        #region IDataStorageItem

        #region events

        // connection
        public event EventHandler<ConnectionError_EventArg> ConnectionError;

        /// <summary>
        /// Wraps the message in a ConnectionError_EventArg and does nothing when no handler is
        /// attached.
        /// </summary>
        protected void OnConnectionError(object sender, string msg) => ConnectionError?.Invoke(sender, new ConnectionError_EventArg(msg));

        #endregion

        #region Properties

        /// <summary>
        /// Calls the abstract CheckConnection on every read, so each access costs whatever the
        /// subclass check costs.
        /// </summary>
        public bool bConnectionError => !CheckConnection();
        /// <summary>
        /// Polled by the ParseData loops: once set, a loop stops waiting for new items as soon as
        /// the item queue is empty.
        /// </summary>
        protected bool readDataDone = false;
        /// <summary>
        /// Checked only by the SymbolParameter ParseData loop and CreateLiveRecordingData; when
        /// set, both cancel the reader if it is not already canceled.
        /// </summary>
        protected bool readDataError = false;
        private RecordInfo_Status _Record = null;
        /// <summary>
        /// Created on first access from CreateRecordInfo_Status with status New, then the same
        /// instance is returned every time, so every caller reads and mutates one shared record.
        /// </summary>
        public RecordInfo_Status RecInfo_Status { get => _Record ??= new RecordInfo_Status(CreateRecordInfo_Status(), RecordStatus.New); }

        /// <summary>
        /// Compared with MaxWriteLength during file import to decide when the buffer is written
        /// out.
        /// </summary>
        public abstract long CurrentBufferLength { get; }
        public abstract long StreamData_CurrTimestamp { get; }

        #endregion

        #region buffered StreamData
        /// <summary>
        /// Guards DataItems; every access through AddItem, GetItem and PendingItemCount takes this
        /// lock.
        /// </summary>
        protected object objLockData = new();
        /// <summary>
        /// Raw items queued for a ParseData loop; GetItem returns them in arrival order.
        /// </summary>
        protected Queue<object> DataItems = new Queue<object>();
        /// <summary>
        /// Write buffer filled by the default _BufferStreamData; concurrent so producers and a
        /// snapshot via GetBufferDataSamples need no extra lock.
        /// </summary>
        protected ConcurrentQueue<TcIoTBinaryStreamSample> binStreamSampleQueue = new ConcurrentQueue<TcIoTBinaryStreamSample>();
        /// <summary>
        /// Buffer size at which InsertAlyFileData triggers a WriteToStore.
        /// </summary>
        public long MaxWriteLength { get; }
        /// <summary>
        /// Span in milliseconds that ShouldFlushByMinWritePeriod compares with the buffered time
        /// range; zero or less turns that check off.
        /// </summary>
        public long MinWritePeriodMs { get; }
        /// <summary>
        /// A value of 0 means the buffer is empty; it is set by the first buffered sample and reset
        /// by WriteToStore.
        /// </summary>
        public long CurrentBuffer_FirstTimestamp { get; private set; }
        public virtual long CurrentBuffer_LastTimestamp { get; private set; }
        /// <summary>
        /// Bounds of the blob being written: WriteToStore widens them from the buffer bounds and
        /// CloseWritingBlob resets both to 0.
        /// </summary>
        public long CurrentBlob_FirstTimestamp { get; protected set; }
        public long CurrentBlob_LastTimestamp { get; protected set; }
        #endregion

        #region live recording data
        /// <summary>
        /// State kept between CreateLiveRecordingData calls: the writer, the last written
        /// timestamp, the decimation counter and the per-sample data size all persist until the
        /// object is discarded.
        /// </summary>
        private TcIoTBinaryStreamWriter _CLRD_streamWriter;
        private long _CLRD_lastTimestamp;
        private int _CLRD_sampleCounter;
        private uint _CLRD_dataSize;
        /// <summary>
        /// -1 marks that the stream sample limit has not been taken from a reader yet.
        /// </summary>
        private int _CLRD_maxStreamCount = -1;
        #endregion
        #endregion

        /// <summary>
        /// Ticks of the Unix epoch, used to convert between DateTime and PLC date values counted
        /// from 1970 in seconds or nanoseconds.
        /// </summary>
        private static long Ticks1970 = new DateTime(1970, 1, 1).Ticks;

        #region structs

        /// <summary>
        /// A struct that holds a reference to its sub-symbol list, so copies share one list, and a
        /// default instance has no list at all, so AddSubSymbol on it would throw.
        /// </summary>
        protected struct SymbolParameter
        {
            /// <summary>
            /// Complete constructor.
            /// </summary>
            /// <param name="index">Index of Symbol</param>
            /// <param name="size">Size.</param>
            /// <param name="name">Name.</param>
            /// <param name="offset">Offset.</param>
            /// <param name="dataType">DataType (string overloaded version of <see cref="TwinCAT.PlcOpen.AdsDataType"/>).</param>
            /// <param name="isTag">true, if it is a tag, false otherwise.</param>
            public SymbolParameter(int index, int size, string name, uint offset, bool isBitType, long bitOffset, int bitSize, string dataType, bool isTag, bool utf8 = false)
            {
                Index = index;
                Size = size;
                Name = name;
                Offset = offset;
                IsBitType = isBitType;
                BitOffset = bitOffset;
                BitSize = bitSize;
                IsTag = isTag;
                DataType = dataType;
                UTF8Encoding = utf8;


                // If DataType starts with ARRAY, the symbol is an array.
                IsArray = dataType.ToUpperInvariant().StartsWith("ARRAY ");
                // Each constructed parameter starts with its own empty list; sub-symbols are added
                // afterwards for array types.
                _SubSymbols = new List<SymbolParameter>();
            }
            public int Index;
            public int Size;
            public string Name;
            public uint Offset;
            public bool IsBitType;
            public long BitOffset;
            public int BitSize;
            public bool IsTag;
            public string DataType;
            public bool UTF8Encoding;
            /// <summary>
            /// Derived in the constructor from an "ARRAY " prefix, compared case-insensitively, not
            /// from the caller's array flag.
            /// </summary>
            public bool IsArray;

            #region SubSymbols
            private List<SymbolParameter> _SubSymbols;
            public IEnumerable<SymbolParameter> SubSymbols => _SubSymbols;
            /// <summary>
            /// Appends to the list shared by every copy of this struct.
            /// </summary>
            public void AddSubSymbol(SymbolParameter subSymPara) => _SubSymbols.Add(subSymPara);
            #endregion
        }


        #region sub classes
        /// <summary>
        /// Carries the text passed to OnConnectionError to ConnectionError handlers.
        /// </summary>
        public class ConnectionError_EventArg : EventArgs
        {
            public string Message;
            public ConnectionError_EventArg(string msg)
            {
                Message = msg;
            }
        }
        #endregion
        #endregion

        #region Logging
        /// <summary>
        /// Produces "[id] " when LogIdentifier is set and an empty string otherwise, so unnamed
        /// items log without brackets.
        /// </summary>
        private string LogPrefix
        {
            get
            {
                if (!string.IsNullOrEmpty(LogIdentifier))
                    return "[" + LogIdentifier + "] ";
                else
                    return "";
            }
        }

        /// <summary>
        /// Every log helper forwards to ASP_Logging with LogPrefix, so messages from several items
        /// can be told apart.
        /// </summary>
        protected void LogOK(string msg) => ASP_Logging.LogStorageOK(msg, LogPrefix);
        protected void LogError(string msg, string stack = "") => ASP_Logging.LogStorageError(msg, stack, LogPrefix);
        protected void LogWarning(string msg) => ASP_Logging.LogStorageWarning(msg, LogPrefix);
        protected void LogInfo(string msg) => ASP_Logging.LogStorageInfo(msg, LogPrefix);
        protected void LogDebug(string msg, string stack = "") => ASP_Logging.LogStorageDebug(msg, stack, LogPrefix);

        #endregion

        /// <summary>
        /// Stores the update sink and write limits; StorageUpdate may be null, which makes the
        /// OnStoreChanges methods do nothing.
        /// </summary>
        public DataStorageItem(StorageUpdates storageUpdate, long maxWriteLength, long minWritePeriodMs)
        {
            StorageUpdate = storageUpdate;
            MaxWriteLength = maxWriteLength;
            MinWritePeriodMs = minWritePeriodMs;
        }

        #region methods

        #region _Create overrider
        /// <summary>
        /// Store-specific operations; the non-underscore methods below wrap them with the shared
        /// timestamp and record bookkeeping.
        /// </summary>
        public abstract bool CheckConnection();
        protected abstract RecordInfo CreateRecordInfo_Status();
        public abstract void _Close();
        public abstract Task _WriteToStore(CancellationToken token);
        public abstract void _CloseWritingBlob(string blobMsg);
        /// <summary>
        /// Called only through GetStreamDataAsync, which may first wait for a preceding read task.
        /// </summary>
        protected abstract Task _GetStreamDataAsync(long startTimestamp, long endTimestamp, long recordId, List<TcIoTSymbol> symList, SymbolMode symbolMode, Guid layout, long userSampleTime, IDataStorageReader reader, CancellationToken ct);
        /// <summary>
        /// Both deletes report the record's new start through newStartDateTime; DeleteOldestSamples
        /// reuses the time-based one.
        /// </summary>
        public abstract bool DeleteDataDataBased(long size, out DateTime newStartDateTime);
        public abstract bool DeleteDataTimeBased(long olderThan, out DateTime newStartDateTime);
        #endregion
        #region Runtime metadata update helpers

        /// <summary>
        /// Serializes the two runtime update methods so alias, location and start changes on
        /// RecInfo_Status do not interleave.
        /// </summary>
        private readonly object _recordInfoUpdateLock = new object();

        /// <summary>
        /// Applies runtime metadata updates that must be visible through the storage provider
        /// without re-opening the storage and without waiting for a buffer flush/Head overwrite.
        ///
        /// SystemIDAlias updates are applied only when they really differ from the current record.
        /// This prevents redundant records without changes and avoids unnecessary Head/Blob rewrites.
        /// </summary>
        public virtual bool ApplyRuntimeMetadataUpdate(string systemIDAlias, LocationInfo locationInfo)
        {
            lock (_recordInfoUpdateLock)
            {
                // Without historical recording info there is nothing to update, so the method
                // reports no change and leaves location untouched too.
                HistoricalRecordingInfo historicalRecordingInfo = RecInfo_Status.HistoricalRecordingInfo;
                if (historicalRecordingInfo == null)
                    return false;

                bool changed = false;

                // A null alias keeps the current one, so passing null can never clear it;
                // comparison is ordinal and case-sensitive.
                string newSystemIDAlias = systemIDAlias ?? historicalRecordingInfo.SystemIDAlias;
                if (!string.Equals(historicalRecordingInfo.SystemIDAlias, newSystemIDAlias, StringComparison.Ordinal))
                {
                    historicalRecordingInfo.SystemIDAlias = newSystemIDAlias;
                    changed = true;
                }

                // A null location leaves the stored location as it is.
                if (locationInfo != null)
                {
                    // A placeholder is created so the three fields below have an object to be
                    // copied into.
                    if (RecInfo_Status.LocationInfo == null)
                        RecInfo_Status.LocationInfo = new LocationInfo(-1);

                    // Doubles are compared exactly, so any difference in latitude or longitude
                    // counts as a change.
                    if (!string.Equals(RecInfo_Status.LocationInfo.Address, locationInfo.Address, StringComparison.Ordinal) ||
                        RecInfo_Status.LocationInfo.Latitude != locationInfo.Latitude ||
                        RecInfo_Status.LocationInfo.Longitude != locationInfo.Longitude)
                    {
                        RecInfo_Status.LocationInfo.Address = locationInfo.Address;
                        RecInfo_Status.LocationInfo.Latitude = locationInfo.Latitude;
                        RecInfo_Status.LocationInfo.Longitude = locationInfo.Longitude;
                        changed = true;
                    }
                }

                if (changed)
                {
                    // A failing persistence callback does not stop the update: the change still
                    // gets marked and pushed below.
                    try
                    {
                        RuntimeMetadataPersistence?.Invoke(RecInfo_Status);
                    }
                    catch
                    {
                    }

                    // Marking Changed is what makes OnStoreChanges push a copy; it then resets the
                    // status to UnChanged.
                    RecInfo_Status.Status = RecordStatus.Changed;
                    OnStoreChanges();
                }

                return changed;
            }
        }

        /// <summary>
        /// Applies an external start update from another storage/provider instance.
        /// The update is ignored unless the start timestamp is later than the current one.
        /// </summary>
        public virtual bool ApplyExternalStartUpdate(long startTicks)
        {
            // Non-positive ticks are rejected before taking the lock.
            if (startTicks <= 0)
                return false;

            lock (_recordInfoUpdateLock)
            {
                // Only a later start is accepted: with a current start of 100, an update of 90 or
                // 100 returns false and changes nothing.
                if (startTicks <= RecInfo_Status.StartTimestampTicks)
                    return false;

                // Passes end 0 with a forced start and the status-updating variant, so the record
                // is marked before OnStoreChanges pushes it.
                UpDateReordInfo_Timestamps(startTicks, 0, updateStart_force: true, statusUpdate: true);
                OnStoreChanges();
                return true;
            }
        }

        #endregion

        #region Writing

        /// <summary>
        /// Order matters: the subclass closes first, then the record is finalized, then the
        /// finalized record is pushed to StorageUpdate.
        /// </summary>
        public void Close()
        {
            _Close();
            RecInfo_Status.FinalizeWithoutData_StatusUpdate();
            OnStoreChanges();
        }

        /// <summary>
        /// Overrides can route samples elsewhere; the public wrapper still updates the buffer
        /// timestamps either way.
        /// </summary>
        protected virtual void _BufferStreamData(TcIoTBinaryStreamSample sample) => binStreamSampleQueue.Enqueue(sample);

        public void BufferStreamData(TcIoTBinaryStreamSample sample)
        {
            _BufferStreamData(sample);
            // The last timestamp is the largest seen, but the first is simply the first buffered:
            // samples at 50 then 40 leave first 50 and last 50.
            if (CurrentBuffer_LastTimestamp < sample.Timestamp)
                CurrentBuffer_LastTimestamp = sample.Timestamp;
            // Zero means an empty buffer, so a sample with timestamp 0 leaves the first timestamp
            // unset.
            if (CurrentBuffer_FirstTimestamp == 0)
                CurrentBuffer_FirstTimestamp = sample.Timestamp;
        }

        /// <summary>
        /// Returns a snapshot; samples enqueued afterwards are not in the array.
        /// </summary>
        public TcIoTBinaryStreamSample[] GetBufferDataSamples() => binStreamSampleQueue.ToArray();

        public bool ShouldFlushByMinWritePeriod()
        {
            // Timestamps are compared in ticks: with MinWritePeriodMs 1000 the threshold is
            // 10,000,000 ticks, so a buffer spanning one second or more asks for a flush.
            return MinWritePeriodMs > 0
                && CurrentBuffer_FirstTimestamp != 0
                && CurrentBuffer_LastTimestamp - CurrentBuffer_FirstTimestamp >= MinWritePeriodMs * TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Empty hook for subclasses that keep file-level metadata.
        /// </summary>
        public virtual void UpdateFileMetadata()
        {
        }

        public Task WriteToStore(CancellationToken token = default)
        {
            // Runs on the thread pool; only after the subclass write finishes are the buffer
            // bounds merged into the blob bounds and cleared.
            return Task.Run(async () =>
            {
                await _WriteToStore(token);
                // The blob start is taken only once per blob, from the first written buffer, until
                // CloseWritingBlob resets it.
                if (CurrentBlob_FirstTimestamp == 0)
                    CurrentBlob_FirstTimestamp = CurrentBuffer_FirstTimestamp;
                if (CurrentBlob_LastTimestamp < CurrentBuffer_LastTimestamp)
                    CurrentBlob_LastTimestamp = CurrentBuffer_LastTimestamp;
                // Resetting to 0 marks the buffer empty so the next BufferStreamData sets a fresh
                // first timestamp.
                CurrentBuffer_FirstTimestamp = 0;
                CurrentBuffer_LastTimestamp = 0;
                // Pushes any record change the subclass write made.
                OnStoreChanges();
            });
        }

        public void CloseWritingBlob(string blobMsg)
        {
            // Clearing the blob bounds lets the next WriteToStore start a new blob span from its
            // buffer.
            _CloseWritingBlob(blobMsg);
            CurrentBlob_FirstTimestamp = 0;
            CurrentBlob_LastTimestamp = 0;
        }

        #endregion

        #region Reading

        public Task GetStreamDataAsync(long startTimestamp, long endTimestamp, long recordId, List<TcIoTSymbol> symList, SymbolMode symbolMode, Guid layout, long userSampleTime, IDataStorageReader reader, CancellationToken ct, Task lastTask)
        {
            // Reads are chained: the previous task is awaited first, so a faulted predecessor
            // faults this task, and a canceled token or predecessor skips the read.
            return Task.Run(async () =>
            {
                if (lastTask != null)
                {
                    await lastTask;
                    if (ct.IsCancellationRequested || lastTask.IsCanceled)
                        return;
                }
                await _GetStreamDataAsync(startTimestamp, endTimestamp, recordId, symList, symbolMode, layout, userSampleTime, reader, ct);
            });
        }

        /// <summary>
        /// Feeds one live sample into a writer kept across calls, decimating by nTh and handing
        /// full streams to the reader; any exception is reported through TraceMsgSend instead of
        /// thrown.
        /// </summary>
        public void CreateLiveRecordingData(TcIoTStreamSample sample, List<TcIoTSymbol> symList, SymbolMode symbolMode, int nTh, uint cycleTime, IDataStorageReader reader, CancellationToken ct)
        {
            try
            {
                // Runs on the first call only; event-based headers force one sample per stream and
                // set the reader's limits to match, others start at the reader's upper limit.
                if (_CLRD_maxStreamCount < 0)
                {
                    if (reader.Header.HasFlag(AnalyticsHeaderFlags.Eventbased))
                    {
                        _CLRD_maxStreamCount = 1;
                        reader.MaxStreamSampleCountStep = 1;
                        reader.MaxStreamSampleCountFrom = 1;
                        reader.MaxStreamSampleCountTo = 1;
                    }
                    else
                    {
                        _CLRD_maxStreamCount = reader.MaxStreamSampleCountTo;
                    }
                }
                if (_CLRD_streamWriter == null)
                {
                    // The writer and the data size are fixed on the first call, so a different
                    // symList in later calls keeps the first total size.
                    _CLRD_streamWriter = new TcIoTBinaryCompressedStreamWriter(TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_RL, 8);
                    _CLRD_dataSize = (uint)symList.Sum(s => s.Size);
                }
                // Keeps every nTh sample: with nTh 5 the fifth, tenth and so on are parsed; nTh 1
                // or less keeps every sample.
                _CLRD_sampleCounter++;
                if (_CLRD_sampleCounter >= nTh)
                {
                    _ParseDataIoTBinary(reader, _CLRD_streamWriter, symList, sample, cycleTime, _CLRD_dataSize, ref _CLRD_lastTimestamp, ref _CLRD_maxStreamCount);
                    _CLRD_sampleCounter = 0;
                }
                // Propagates a read error set elsewhere by canceling the reader once.
                if (readDataError && !reader.Canceled)
                    reader.Cancel();
            }
            catch (Exception ex)
            {
                OnTraceMsgSend($"{ex.Message} | {ex.StackTrace}");
            }
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// The samples of a cyclic record: its span at its cycle time (0 without a cycle time or data).
        /// </summary>
        public virtual long GetSampleCount()
        {
            // Counts both ends: start 1000, end 5000 and cycle time 1000 give 5 samples; a missing
            // start, cycle or an end before start gives 0.
            RecordInfo info = RecInfo_Status;
            return info.CycleTime > 0 && info.StartTimestampTicks > 0 && info.EndTimestampTicks >= info.StartTimestampTicks
                ? (info.EndTimestampTicks - info.StartTimestampTicks) / info.CycleTime + 1 : 0;
        }

        /// <summary>
        /// Deletes the oldest <paramref name="count"/> samples of a cyclic record through the
        /// store's time-based delete: the data before the sample count cycles after the start.
        /// </summary>
        public bool DeleteOldestSamples(long count, out DateTime newStartDateTime)
        {
            // Deletes everything older than start plus count cycles: start 1000, cycle 100 and
            // count 3 delete data before 1300; a non-positive count or cycle returns false without
            // deleting.
            newStartDateTime = DateTime.MinValue;
            RecordInfo info = RecInfo_Status;
            return count > 0 && info.CycleTime > 0
                && DeleteDataTimeBased(info.StartTimestampTicks + count * info.CycleTime, out newStartDateTime);
        }

        #endregion

        #region File import

        public virtual Task InsertAlyFileData(string filePath, bool copyData, CancellationToken ct, IProgress<(int, string)> info = null)
        {
            return Task.Run(async () =>
            {
                // The file and its data are disposed when the task ends, also after cancellation
                // or an exception.
                using (TcIoTFile iotFile = new TcIoTFile(filePath, true, true, false, false, -1, default(TcIoTFile_DataFileType)))
                {
                    double fileCounter = 0;
                    // Progress is files handled over file names in percent: after 3 of 4 files the
                    // report is 75 with the current file name.
                    double files = iotFile.TayFileNames.Count();
                    foreach (TcIoTFile_Data<TcIoTBinaryStream> file in iotFile.DataList)
                    {
                        // Cancellation stops at a file boundary; the buffer still gets written by
                        // the final check below.
                        if (ct.IsCancellationRequested)
                            break;

                        // Data is read only when not already loaded and released once its samples
                        // are buffered.
                        if (!file.DataAvailable)
                            file.ReadData();

                        foreach (TcIoTBinaryStreamSample sample in file.Data.GetBinaryStreamSamples(default(QueryFlags)))
                        {
                            BufferStreamData(sample);
                            // Awaiting the write pauses buffering, so the buffer grows past
                            // MaxWriteLength by at most the samples of one call.
                            if (CurrentBufferLength >= MaxWriteLength)
                                await WriteToStore(ct);
                        }
                        file.ReleaseData();

                        if (info != null)
                        {
                            fileCounter++;
                            info.Report(((int)(fileCounter / files * 100), file.FileName));
                        }
                    }
                    // Writes the remainder that never reached MaxWriteLength.
                    if (CurrentBufferLength > 0)
                        await WriteToStore(ct);
                }
            });
        }

        #endregion

        #region Data items

        /// <summary>
        /// Count of raw items still waiting for a ParseData loop, read under the same lock as the
        /// queue.
        /// </summary>
        protected int PendingItemCount
        {
            get
            {
                lock (objLockData)
                {
                    return DataItems.Count;
                }
            }
        }

        protected virtual void AddItem(object data)
        {
            lock (objLockData)
            {
                DataItems.Enqueue(data);
            }
        }

        /// <summary>
        /// Returns null on an empty queue, so a null item added with AddItem is indistinguishable
        /// from no data and gets dropped.
        /// </summary>
        protected virtual object GetItem()
        {
            lock (objLockData)
            {
                if (DataItems.Count > 0)
                    return DataItems.Dequeue();
            }
            return null;
        }

        #endregion

        #region Parsing

        /// <summary>
        /// Drains raw binary items, pulling out the requested symbols and time range and passing
        /// finished streams to the reader; it waits while the queue is empty until data reading is
        /// done or the reader is canceled.
        /// </summary>
        protected async Task ParseData(IDataStorageReader reader, long startTimestamp, long endTimestamp, List<TcIoTSymbol> symList, uint cycleTime, uint dataSize)
        {
            long lastTimestamp = 0;
            TcIoTBinaryStreamWriter streamWriter = null;
            try
            {
                long start = startTimestamp;
                long end = endTimestamp;
                // The per-stream sample limit starts at the reader's lower bound and grows by the
                // step after each flushed stream, capped at the upper bound.
                int maxStreamCount = reader.MaxStreamSampleCountFrom;
                // Uses the compression method of the reader's header so produced streams match
                // what the reader expects.
                streamWriter = new TcIoTBinaryCompressedStreamWriter(reader.Header.CompressionMethod, 8);
                do
                {
                    object item = GetItem();
                    if (item != null)
                    {
                        // Byte arrays and binary streams are parsed; any other item type is
                        // dropped.
                        if (item is byte[] data)
                        {
                            // A false result means the data passed the requested end, so the loop
                            // stops and whatever is buffered is flushed.
                            if (!_ParseDataIoTBinary(reader, streamWriter, symList, data, start, end, cycleTime, dataSize, ref lastTimestamp, ref maxStreamCount))
                                break;
                            continue;
                        }
                        if (item is TcIoTBinaryStream binStream && !_ParseDataIoTBinary(reader, streamWriter, symList, binStream, start, end, cycleTime, dataSize, ref lastTimestamp, ref maxStreamCount))
                            break;
                        continue;
                    }
                    // Polls every 500 ms while the queue is empty; the loop continues until the
                    // reader is canceled or reading is done and the queue is empty.
                    await Task.Delay(500);
                } while (!reader.Canceled && (!readDataDone || DataItems.Count > 0));

                // On cancellation queued items are discarded and the partially filled writer is
                // not sent.
                if (reader.Canceled)
                {
                    DataItems.Clear();
                    return;
                }
                // Sends the last partial stream that never hit the size or count limit.
                if (streamWriter != null && streamWriter.SampleCount > 0)
                    reader.AddStreams(FlushStreamWriter(streamWriter, reader.Header));
            }
            catch (Exception ex)
            {
                OnTraceMsgSend($"{ex.Message} | {ex.StackTrace}");
            }
            finally
            {
                // The writer is closed and disposed on every path, including cancellation and
                // exceptions.
                if (streamWriter != null)
                {
                    streamWriter.Close();
                    streamWriter.Dispose();
                }
            }
        }

        /// <summary>
        /// Plain variant: no old cycle time, so no decimation happens.
        /// </summary>
        protected async Task ParseData(IDataStorageReader reader, long startTimestamp, long endTimestamp, List<SymbolParameter> symList, uint cycleTime, uint dataSize)
        {
            await ParseData(reader, startTimestamp, endTimestamp, symList, 0, cycleTime, dataSize, false);
        }

        /// <summary>
        /// Downsampling variant: items are decimated by the ratio of new to old cycle time.
        /// </summary>
        protected async Task ParseData(IDataStorageReader reader, long startTimestamp, long endTimestamp, List<SymbolParameter> symList, uint oldCycleTime, uint cycleTime, uint dataSize)
        {
            await ParseData(reader, startTimestamp, endTimestamp, symList, oldCycleTime, cycleTime, dataSize, true);
        }

        /// <summary>
        /// Drains subclass-specific items, turning each into one sample through ParseDataTimestamp
        /// and ParseDataValue; unlike the binary loop it keeps draining queued items after
        /// cancellation or error and only then discards them.
        /// </summary>
        private async Task ParseData(IDataStorageReader reader, long startTimestamp, long endTimestamp, List<SymbolParameter> symList, uint oldCycleTime, uint cycleTime, uint dataSize, bool downsampling)
        {
            TcIoTBinaryStreamWriter streamWriter = null;
            try
            {
                long start = startTimestamp;
                long end = endTimestamp;
                int maxStreamCount = reader.MaxStreamSampleCountFrom;
                streamWriter = new TcIoTBinaryCompressedStreamWriter(reader.Header.CompressionMethod, 8);

                int nTh = 1;
                // Decimation needs a coarser, known old cycle: 100 over 30 rounds to every 3rd
                // item; an equal or finer target keeps every item.
                if (downsampling && cycleTime > oldCycleTime && oldCycleTime > 0)
                    nTh = (int)Math.Round((double)cycleTime / oldCycleTime);

                int sampleCounter = 0;
                do
                {
                    object item = GetItem();
                    if (item != null)
                    {
                        // The counter advances on every item, so the items in between are consumed
                        // and skipped.
                        sampleCounter++;
                        if (sampleCounter >= nTh)
                        {
                            // Stops at the first item past the requested end.
                            if (!_ParseData(reader, streamWriter, symList, item, start, end, cycleTime, dataSize, ref maxStreamCount))
                                break;
                            sampleCounter = 0;
                        }
                    }
                    else
                    {
                        // Waits 500 ms when empty; the loop exits once it is canceled, errored or
                        // done and also the queue is empty.
                        await Task.Delay(500);
                    }
                } while ((!reader.Canceled && !readDataError && !readDataDone) || DataItems.Count > 0);

                // Turns a read error into reader cancellation, which then clears the queue and
                // drops the partial stream below.
                if (readDataError && !reader.Canceled)
                    reader.Cancel();

                if (reader.Canceled)
                {
                    DataItems.Clear();
                    return;
                }
                if (streamWriter != null && streamWriter.SampleCount > 0)
                    reader.AddStreams(FlushStreamWriter(streamWriter, reader.Header));
            }
            catch (Exception ex)
            {
                OnTraceMsgSend($"{ex.Message} | {ex.StackTrace}");
            }
            finally
            {
                if (streamWriter != null)
                {
                    streamWriter.Close();
                    streamWriter.Dispose();
                }
            }
        }

        protected bool _ParseDataIoTBinary(IDataStorageReader reader, TcIoTBinaryStreamWriter streamWriter, List<TcIoTSymbol> symList, byte[] data, long start, long end, uint cycleTime, uint dataSize, ref long lastTimestamp, ref int maxStreamCount)
        {
            // Wraps the bytes so the stream overload can parse them; that overload disposes the
            // wrapper.
            TcIoTBinaryStream binStream = new TcIoTBinaryStream(data, false);
            return _ParseDataIoTBinary(reader, streamWriter, symList, binStream, start, end, cycleTime, dataSize, ref lastTimestamp, ref maxStreamCount);
        }

        /// <summary>
        /// Returns false to stop the caller once the data reaches or passes the requested end; the
        /// stream is disposed in every case, including streams taken from the item queue.
        /// </summary>
        protected virtual bool _ParseDataIoTBinary(IDataStorageReader reader, TcIoTBinaryStreamWriter streamWriter, List<TcIoTSymbol> symList, TcIoTBinaryStream binStream, long start, long end, uint cycleTime, uint dataSize, ref long lastTimestamp, ref int maxStreamCount)
        {
            try
            {
                // Only streams overlapping the requested range are read; a stream wholly before it
                // just returns true.
                if (CheckRangeWhithinRange(start, end, binStream.StartTimestamp, binStream.EndTimestamp))
                {
                    int step = 1;
                    // Skips samples when the target cycle is coarser: target 100 with stream cycle
                    // 10 reads every 10th sample; an unknown or finer stream cycle reads all.
                    if (cycleTime > binStream.Header.CycleTime && binStream.Header.CycleTime > 0)
                        step = (int)Math.Round((double)cycleTime / binStream.Header.CycleTime);

                    // Materialized so the loop can index with a step.
                    List<TcIoTStreamSample> samples = binStream.GetSamples(start, end).ToList();
                    for (int i = 0; i < samples.Count; i += step)
                    {
                        if (reader.Canceled)
                            break;
                        _ParseDataIoTBinary(reader, streamWriter, symList, samples[i], cycleTime, dataSize, ref lastTimestamp, ref maxStreamCount);
                    }
                    // Reaching the end timestamp ends the whole parse, not just this stream.
                    if (lastTimestamp >= end)
                        return false;
                }
                else if (binStream.StartTimestamp > end)
                {
                    // A stream starting after the range means no later data can match.
                    return false;
                }
                // Earlier or matching streams let the caller continue with the next item.
                return true;
            }
            finally
            {
                binStream?.Dispose();
            }
        }

        /// <summary>
        /// Writes one sample if at least one cycle has passed since the last written one, then
        /// flushes the writer to the reader when it is full.
        /// </summary>
        protected void _ParseDataIoTBinary(IDataStorageReader reader, TcIoTBinaryStreamWriter streamWriter, List<TcIoTSymbol> symList, TcIoTStreamSample iotSample, uint cycleTime, uint dataSize, ref long lastTimestamp, ref int maxStreamCount)
        {
            // With last 1000 and cycle 100, a sample at 1050 is skipped and one at 1100 is
            // written; the starting last timestamp of 0 lets the first sample through.
            if (iotSample.Timestamp >= lastTimestamp + cycleTime)
            {
                // Selected symbols are packed back to back in list order, so dataSize must be at
                // least the sum of their sizes.
                if (symList.Count > 0)
                {
                    using (TcIoTBinaryStreamSampleWriter sampleWriter = new TcIoTBinaryStreamSampleWriter(dataSize))
                    {
                        sampleWriter.Timestamp = iotSample.Timestamp;
                        uint offset = 0;
                        foreach (TcIoTSymbol symbol in symList)
                        {
                            byte[] value = iotSample.GetValue(symbol.Offset, symbol.Size);
                            sampleWriter.Write(offset, value);
                            offset += (uint)value.Length;
                        }
                        sampleWriter.Flush();
                        streamWriter.Write(sampleWriter.Sample);
                    }
                }
                else
                {
                    // Without a symbol selection the whole sample is copied unchanged.
                    streamWriter.Write(iotSample);
                }
                lastTimestamp = iotSample.Timestamp;
            }
            // When full, the thread blocks in 200 ms steps while the reader pauses, then the
            // stream is handed over and the next stream may hold more samples.
            if (IsStreamFull(streamWriter, reader, maxStreamCount))
            {
                while (!reader.Canceled && reader.PausedReading)
                    Thread.Sleep(200);
                reader.AddStreams(FlushStreamWriter(streamWriter, reader.Header));
                maxStreamCount += reader.MaxStreamSampleCountStep;
                if (maxStreamCount > reader.MaxStreamSampleCountTo)
                    maxStreamCount = reader.MaxStreamSampleCountTo;
            }
        }

        /// <summary>
        /// Converts one subclass item to a sample if its timestamp is positive and inside the
        /// range; returns false only when the timestamp lies past the end.
        /// </summary>
        protected virtual bool _ParseData(IDataStorageReader reader, TcIoTBinaryStreamWriter streamWriter, List<SymbolParameter> symList, object data, long start, long end, uint cycleTime, uint dataSize, ref int maxStreamCount)
        {
            // The default parser returns 0, so without an override every item is skipped and true
            // is returned.
            long timestamp = ParseDataTimestamp(data);
            if (timestamp > 0 && CheckRangeWhithinRange(start, end, timestamp, timestamp))
            {
                using (TcIoTBinaryStreamSampleWriter sampleWriter = new TcIoTBinaryStreamSampleWriter(dataSize))
                {
                    sampleWriter.Timestamp = timestamp;
                    foreach (SymbolParameter symbol in symList)
                    {
                        byte[] value = ParseDataValue(symbol, data);
                        // A symbol without a value leaves its bytes zero in the sample.
                        if (value == null)
                            continue;
                        // Bit symbols are written at the bit position within their byte, for
                        // example bit offset 10 becomes position 2.
                        if (symbol.IsBitType)
                            sampleWriter.Write(symbol.Offset, symbol.BitOffset % 8, symbol.BitSize, value);
                        else
                            sampleWriter.Write(symbol.Offset, value);
                    }
                    sampleWriter.Flush();
                    streamWriter.Write(sampleWriter.Sample);
                }
                // Same full-stream handling as the binary path: wait while paused, hand over, grow
                // the limit up to the reader's maximum.
                if (IsStreamFull(streamWriter, reader, maxStreamCount))
                {
                    while (!reader.Canceled && reader.PausedReading)
                        Thread.Sleep(200);
                    reader.AddStreams(FlushStreamWriter(streamWriter, reader.Header));
                    maxStreamCount += reader.MaxStreamSampleCountStep;
                    if (maxStreamCount > reader.MaxStreamSampleCountTo)
                        maxStreamCount = reader.MaxStreamSampleCountTo;
                }
            }
            else if (timestamp > end)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Override to extract a sample timestamp from a subclass item; 0 means unusable.
        /// </summary>
        protected virtual long ParseDataTimestamp(object data) => 0;

        /// <summary>
        /// Override to extract one symbol's bytes from a subclass item; null means no value.
        /// </summary>
        protected virtual byte[] ParseDataValue(SymbolParameter sym, object data) => null;

        #endregion

        #region Value conversion

        /// <summary>
        /// Converts a .NET value to the PLC byte layout for a symbol; tag symbols take the string
        /// path, every other type is chosen by exact type name.
        /// </summary>
        protected byte[] GetBytesByObject(SymbolParameter sym, object data)
        {
            if (sym.IsTag)
                return GetBytesByString(sym, (string)data);

            switch (sym.DataType)
            {
                case "LREAL":
                    // A direct unbox, so the value must already be a boxed double.
                    return BitConverter.GetBytes((double)data);
                case "REAL":
                    return BitConverter.GetBytes(Convert.ToSingle(data));
                case "ULINT":
                case "LWORD":
                case "LDATE":
                case "LTIME":
                case "LTOD":
                case "LDATE_AND_TIME":
                case "LDT":
                case "LTIME_OF_DAY":
                    {
                        // 64-bit time values are nanoseconds: one millisecond is 10,000 ticks,
                        // written as 1,000,000.
                        if (data is TimeSpan timeSpan)
                            return BitConverter.GetBytes((ulong)(timeSpan.Ticks * 100));
                        // Dates become nanoseconds since 1970, taken from the tick difference to
                        // the epoch times 100.
                        if (data is DateTime dateTime)
                            return BitConverter.GetBytes((ulong)((dateTime.Ticks - Ticks1970) * 100));
                        return BitConverter.GetBytes(Convert.ToUInt64(data));
                    }
                case "LINT":
                    return BitConverter.GetBytes(Convert.ToInt64(data));
                case "INT":
                    return BitConverter.GetBytes(Convert.ToInt16(data));
                case "DWORD":
                case "UDINT":
                    return BitConverter.GetBytes(Convert.ToUInt32(data));
                case "DATE":
                case "TIME":
                case "TOD":
                case "DATE_AND_TIME":
                case "DT":
                case "TIME_OF_DAY":
                    {
                        // 32-bit times are milliseconds, truncated to whole milliseconds.
                        if (data is TimeSpan timeSpan)
                            return BitConverter.GetBytes((uint)timeSpan.TotalMilliseconds);
                        // 32-bit dates are whole seconds since 1970.
                        if (data is DateTime dateTime)
                            return BitConverter.GetBytes((uint)((dateTime.Ticks - Ticks1970) / TimeSpan.TicksPerSecond));
                        return BitConverter.GetBytes(Convert.ToUInt32(data));
                    }
                case "DINT":
                    return BitConverter.GetBytes(Convert.ToInt32(data));
                case "UINT":
                case "WORD":
                    return BitConverter.GetBytes(Convert.ToUInt16(data));
                case "SINT":
                    {
                        byte[] bytes;
                        // Each numeric input is cut to its low byte, so an int of -1 becomes 0xFF;
                        // any other type must be a boxed byte or the cast throws.
                        if (data is long longValue)
                            bytes = new byte[] { (byte)longValue };
                        else if (data is byte byteValue)
                            bytes = new byte[] { byteValue };
                        else if (data is short shortValue)
                            bytes = new byte[] { (byte)shortValue };
                        else if (data is int intValue)
                            bytes = new byte[] { (byte)intValue };
                        else if (data is sbyte sbyteValue)
                            bytes = new byte[] { (byte)sbyteValue };
                        else
                            bytes = new byte[] { (byte)data };
                        Array.Resize(ref bytes, 1);
                        return bytes;
                    }
                case "USINT":
                case "BYTE":
                    {
                        byte[] bytes;
                        // A decimal or short is converted to its full byte array and then cut to
                        // one byte, keeping the first byte BitConverter produced; anything
                        // unmatched must already be a byte array.
                        if (data is long longValue)
                            bytes = new byte[] { (byte)longValue };
                        else if (data is decimal decimalValue)
                            bytes = BitConverter.GetBytes((ulong)decimalValue);
                        else if (data is short shortValue)
                            bytes = BitConverter.GetBytes(shortValue);
                        else if (data is byte byteValue)
                            bytes = new byte[] { byteValue };
                        else if (data is int intValue)
                            bytes = new byte[] { (byte)intValue };
                        else
                            bytes = (byte[])data;
                        // Trims multi-byte results to the single byte a BYTE or USINT occupies.
                        Array.Resize(ref bytes, 1);
                        return bytes;
                    }
                case "BOOL":
                    // BitConverter writes a boolean as one byte, 1 or 0.
                    return BitConverter.GetBytes(Convert.ToBoolean(data));
                default:
                    {
                        // The buffer has the symbol's size: shorter encoded text is zero-padded
                        // and longer text makes CopyTo throw.
                        byte[] bytes = new byte[sym.Size];
                        if (sym.DataType.ToUpperInvariant().StartsWith("STRING"))
                        {
                            if (sym.UTF8Encoding)
                                Encoding.UTF8.GetBytes((string)data).CopyTo(bytes, 0);
                            else
                                Encoding.Default.GetBytes((string)data).CopyTo(bytes, 0);
                        }
                        else if (sym.DataType.ToUpperInvariant().StartsWith("WSTRING"))
                        {
                            // WSTRING accepts ready-made bytes or text, which is encoded as
                            // UTF-16.
                            if (data is byte[] rawBytes)
                                rawBytes.CopyTo(bytes, 0);
                            else
                                Encoding.Unicode.GetBytes((string)data).CopyTo(bytes, 0);
                        }
                        else if (data is byte[] rawBytes)
                        {
                            // Other types accept only raw bytes; any other value yields all zeros.
                            rawBytes.CopyTo(bytes, 0);
                        }
                        return bytes;
                    }
            }
        }

        /// <summary>
        /// Parses a textual value into the PLC byte layout; dates and times here must be given as
        /// plain integers, unlike the object variant.
        /// </summary>
        protected byte[] GetBytesByString(SymbolParameter sym, string data)
        {
            switch (sym.DataType)
            {
                case "LREAL":
                    // A dot is turned into the current culture's separator first, so "1.5" also
                    // parses where the separator is a comma.
                    return BitConverter.GetBytes(Convert.ToDouble(data.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)));
                case "REAL":
                    return BitConverter.GetBytes(Convert.ToSingle(data.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)));
                case "ULINT":
                case "LWORD":
                case "LDATE":
                case "LTIME":
                case "LTOD":
                case "LDATE_AND_TIME":
                case "LDT":
                case "LTIME_OF_DAY":
                    return BitConverter.GetBytes(Convert.ToUInt64(data));
                case "LINT":
                    return BitConverter.GetBytes(Convert.ToInt64(data));
                case "INT":
                    return BitConverter.GetBytes(Convert.ToInt16(data));
                case "DWORD":
                case "UDINT":
                case "DATE":
                case "TIME":
                case "TOD":
                case "DATE_AND_TIME":
                case "DT":
                case "TIME_OF_DAY":
                    return BitConverter.GetBytes(Convert.ToUInt32(data));
                case "DINT":
                    return BitConverter.GetBytes(Convert.ToInt32(data));
                case "UINT":
                case "WORD":
                    return BitConverter.GetBytes(Convert.ToUInt16(data));
                case "SINT":
                    {
                        // The text is parsed as a signed byte and its bit pattern is kept, so "-1"
                        // becomes 0xFF.
                        byte[] bytes = new byte[] { (byte)Convert.ToSByte(data) };
                        Array.Resize(ref bytes, 1);
                        return bytes;
                    }
                case "USINT":
                case "BYTE":
                    {
                        byte[] bytes = new byte[] { Convert.ToByte(data) };
                        Array.Resize(ref bytes, 1);
                        return bytes;
                    }
                case "BOOL":
                    return BitConverter.GetBytes(Convert.ToBoolean(data));
                default:
                    {
                        byte[] bytes = new byte[sym.Size];
                        if (sym.DataType.ToUpperInvariant().StartsWith("STRING"))
                        {
                            if (sym.UTF8Encoding)
                                Encoding.UTF8.GetBytes(data).CopyTo(bytes, 0);
                            else
                                Encoding.Default.GetBytes(data).CopyTo(bytes, 0);
                        }
                        else if (sym.DataType.ToUpperInvariant().StartsWith("WSTRING"))
                        {
                            Encoding.Unicode.GetBytes(data).CopyTo(bytes, 0);
                        }
                        else if (sym.IsArray && sym.DataType.ToUpperInvariant().EndsWith("OF BYTE"))
                        {
                            // Byte arrays arrive as Base64 text and must fit the symbol's size.
                            Convert.FromBase64String(data).CopyTo(bytes, 0);
                        }
                        else if (sym.IsArray && sym.SubSymbols.Any() && data.StartsWith("[") && data.EndsWith("]"))
                        {
                            // A bracketed list such as "[1,2,3]" is split on commas and each
                            // element is converted with the first sub-symbol's type; for INT
                            // elements the offsets are 0, 2 and 4.
                            data = data.TrimStart('[');
                            data = data.TrimEnd(']');
                            string[] items = data.Split(',');
                            SymbolParameter itemSymbol = sym.SubSymbols.First();
                            int offset = 0;
                            foreach (string item in items)
                            {
                                GetBytesByString(itemSymbol, item).CopyTo(bytes, offset);
                                offset += itemSymbol.Size;
                            }
                        }
                        return bytes;
                    }
            }
        }

        /// <summary>
        /// Reads one symbol from a sample as a .NET value; date and time types become DateTime or
        /// TimeSpan only when the matching flag is allowed, otherwise their raw integer is
        /// returned.
        /// </summary>
        protected virtual object GetObjectBySymbol(SymbolParameter symbol, TcIoTBinaryStreamSample sample, AllowedDataTypesFlags allowedTypesFlags)
        {
            switch (symbol.DataType.ToUpper())
            {
                case "ULINT":
                case "LWORD":
                    return sample.GetValue<ulong>(symbol.Offset, symbol.Size, false, 0, 0);
                case "LDATE":
                case "LDATE_AND_TIME":
                case "LDT":
                    if (allowedTypesFlags.HasFlag(AllowedDataTypesFlags.DateTime))
                    {
                        // 64-bit dates are nanoseconds since 1970; dividing by 100 gives ticks to
                        // add to the epoch.
                        long nanoseconds = (long)sample.GetValue<ulong>(symbol.Offset, symbol.Size, false, 0, 0);
                        return new DateTime(Ticks1970 + nanoseconds / 100);
                    }
                    return sample.GetValue<ulong>(symbol.Offset, symbol.Size, false, 0, 0);
                case "LTIME_OF_DAY":
                case "LTOD":
                    if (allowedTypesFlags.HasFlag(AllowedDataTypesFlags.TimeOfDay))
                        return new TimeSpan((long)sample.GetValue<ulong>(symbol.Offset, symbol.Size, false, 0, 0) / 100);
                    return sample.GetValue<ulong>(symbol.Offset, symbol.Size, false, 0, 0);
                case "LTIME":
                    if (allowedTypesFlags.HasFlag(AllowedDataTypesFlags.Time))
                        return new TimeSpan((long)sample.GetValue<ulong>(symbol.Offset, symbol.Size, false, 0, 0) / 100);
                    return sample.GetValue<ulong>(symbol.Offset, symbol.Size, false, 0, 0);
                case "LINT":
                    return sample.GetValue<long>(symbol.Offset, symbol.Size, false, 0, 0);
                case "INT":
                    return sample.GetValue<short>(symbol.Offset, symbol.Size, false, 0, 0);
                case "DWORD":
                case "UDINT":
                    return sample.GetValue<uint>(symbol.Offset, symbol.Size, false, 0, 0);
                case "DATE":
                case "DATE_AND_TIME":
                case "DT":
                    if (allowedTypesFlags.HasFlag(AllowedDataTypesFlags.DateTime))
                    {
                        // 32-bit dates are seconds since 1970.
                        long seconds = sample.GetValue<uint>(symbol.Offset, symbol.Size, false, 0, 0);
                        return new DateTime(Ticks1970 + seconds * TimeSpan.TicksPerSecond);
                    }
                    return sample.GetValue<uint>(symbol.Offset, symbol.Size, false, 0, 0);
                case "TOD":
                case "TIME_OF_DAY":
                    if (allowedTypesFlags.HasFlag(AllowedDataTypesFlags.TimeOfDay))
                        return new TimeSpan(sample.GetValue<uint>(symbol.Offset, symbol.Size, false, 0, 0) * 10000L);
                    return sample.GetValue<uint>(symbol.Offset, symbol.Size, false, 0, 0);
                case "TIME":
                    if (allowedTypesFlags.HasFlag(AllowedDataTypesFlags.Time))
                        return new TimeSpan(sample.GetValue<uint>(symbol.Offset, symbol.Size, false, 0, 0) * 10000L);
                    return sample.GetValue<uint>(symbol.Offset, symbol.Size, false, 0, 0);
                case "DINT":
                    return sample.GetValue<int>(symbol.Offset, symbol.Size, false, 0, 0);
                case "UINT":
                case "WORD":
                    return sample.GetValue<ushort>(symbol.Offset, symbol.Size, false, 0, 0);
                case "SINT":
                    // The raw byte is reinterpreted, so 0xFF reads as -1.
                    return (sbyte)sample.GetValue<byte>(symbol.Offset, symbol.Size, false, 0, 0);
                case "USINT":
                case "BYTE":
                    return sample.GetValue<byte>(symbol.Offset, symbol.Size, false, 0, 0);
                case "LREAL":
                    return sample.GetValue<double>(symbol.Offset, symbol.Size, false, 0, 0);
                case "REAL":
                    return sample.GetValue<float>(symbol.Offset, symbol.Size, false, 0, 0);
                case "BOOL":
                    if (symbol.IsBitType)
                        return (sample.GetValue<byte>(symbol.Offset, symbol.Size, false, 0, 0) & 1 << (int)(symbol.BitOffset % 8)) != 0;
                    return sample.GetValue<bool>(symbol.Offset, symbol.Size, false, 0, 0);
                default:
                    if (symbol.DataType.ToUpperInvariant().StartsWith("STRING"))
                    {
                        string text = sample.GetValue<string>(symbol.Offset, symbol.Size, false, 0, 0);
                        // Text ends at the first null character, dropping the zero padding.
                        if (text.Contains('\0'))
                            text = text.Substring(0, text.IndexOf('\0'));
                        return text;
                    }
                    if (symbol.DataType.ToUpperInvariant().StartsWith("WSTRING"))
                    {
                        // Raw UTF-16 bytes are returned unless decoding to text is allowed.
                        byte[] raw = sample.GetValue(symbol.Offset, symbol.Size);
                        if (allowedTypesFlags.HasFlag(AllowedDataTypesFlags.Wstring))
                            return Encoding.Unicode.GetString(raw);
                        return raw;
                    }
                    if (symbol.IsArray && symbol.DataType.ToUpperInvariant().EndsWith(" BYTE") && allowedTypesFlags.HasFlag(AllowedDataTypesFlags.ByteArray))
                        return sample.GetValue(symbol.Offset, symbol.Size);
                    // Arrays become object arrays built by reading each sub-symbol recursively
                    // with the same flags.
                    if (symbol.IsArray && allowedTypesFlags.HasFlag(AllowedDataTypesFlags.Array))
                    {
                        List<object> values = new List<object>();
                        foreach (SymbolParameter subSymbol in symbol.SubSymbols)
                            values.Add(GetObjectBySymbol(subSymbol, sample, allowedTypesFlags));
                        return values.ToArray();
                    }
                    // Reached for types outside the known names and for arrays whose flag is not
                    // allowed.
                    throw new Exception("Unknown DataType \"" + symbol.DataType + "\". Value Can't be read.");
            }
        }

        /// <summary>
        /// Recognizes the exact PLC type names handled by the converters, plus any STRING or
        /// WSTRING prefix and any name ending in " BYTE"; everything else is unknown.
        /// </summary>
        protected bool IsUnknownDataType(string dataType)
        {
            switch (dataType)
            {
                case "ULINT":
                case "LWORD":
                case "DWORD":
                case "LDATE":
                case "UDINT":
                case "LTIME":
                case "USINT":
                case "LREAL":
                case "LDATE_AND_TIME":
                case "LDT":
                case "INT":
                case "TOD":
                case "LTIME_OF_DAY":
                case "LTOD":
                case "LINT":
                case "DATE":
                case "DINT":
                case "TIME":
                case "UINT":
                case "WORD":
                case "SINT":
                case "BYTE":
                case "BOOL":
                case "REAL":
                case "DATE_AND_TIME":
                case "DT":
                case "TIME_OF_DAY":
                    return false;
                default:
                    if (dataType.ToUpperInvariant().StartsWith("STRING") || dataType.ToUpperInvariant().StartsWith("WSTRING"))
                        return false;
                    if (dataType.ToUpperInvariant().EndsWith(" BYTE"))
                        return false;
                    return true;
            }
        }

        #endregion

        #region Symbol parameters

        protected IEnumerable<SymbolParameter> GetSymbolParameter(byte[] symInfo, bool byteArrayAllowed = false, bool useSingleArrayItems = true)
        {
            // Parses the symbol description bytes and flattens them the same way as the stream
            // overload.
            return GetSymbolParameter(new TcIoTSymbolStream(symInfo), byteArrayAllowed, useSingleArrayItems);
        }

        protected IEnumerable<SymbolParameter> GetSymbolParameter(TcIoTSymbolStream symStream, bool byteArrayAllowed = false, bool useSingleArrayItems = true)
        {
            int index = 0;
            // Indexes start at 1 for the first returned parameter; the enumeration is lazy, so
            // parsing happens only when it is iterated.
            return _GetSymbolParameter(index, symStream.Symbols, byteArrayAllowed, useSingleArrayItems);
        }

        /// <summary>
        /// Builds one parameter per top-level symbol with contiguous offsets: sizes 8, 2 and 4 give
        /// offsets 0, 8 and 10 and a dataSize of 14.
        /// </summary>
        protected List<SymbolParameter> GetSymbolParameter(List<TcIoTSymbol> symbols, bool byteArrayAllowed, bool useSingleArrayItems, out uint dataSize)
        {
            dataSize = 0;
            List<SymbolParameter> parameters = new List<SymbolParameter>();
            int index = 0;
            foreach (TcIoTSymbol symbol in symbols)
            {
                ArrayDimensions dimensions = symbol.GetArrayDimensions();
                parameters.Add(_GetSymbolParameter(++index, symbol, dataSize, !dimensions.IsEmpty, byteArrayAllowed, useSingleArrayItems));
                dataSize += (uint)symbol.Size;
            }
            return parameters;
        }

        /// <summary>
        /// Flattens a symbol tree lazily in offset order; structured symbols are replaced by their
        /// leaves unless the array rules below keep them whole.
        /// </summary>
        private IEnumerable<SymbolParameter> _GetSymbolParameter(int index, TcIoTSymbolCollection symbols, bool byteArrayAllowed = false, bool useSingleArrayItems = true)
        {
            foreach (TcIoTSymbol symbol in symbols.OrderBy(s => s.Offset))
            {
                ArrayDimensions dimensions = symbol.GetArrayDimensions();
                bool isArray = !dimensions.IsEmpty;
                bool hasSubSymbols = symbol.HasSubSymbols;
                bool splitByteArray = true;
                bool useArrayItems = true;
                if (isArray)
                {
                    // A byte array whose first sub-symbol is BYTE stays whole only when byte
                    // arrays are allowed; otherwise it is split like any structure.
                    splitByteArray = !byteArrayAllowed || !(symbol.GetTypeCode() == TypeCode.Byte && hasSubSymbols && symbol.SubSymbols.FirstOrDefault().DataType.Equals("BYTE"));
                    // With single array items off, arrays of simple types stay whole, while arrays
                    // of objects are still split.
                    useArrayItems = useSingleArrayItems || symbol.GetTypeCode() == TypeCode.Object;
                }

                // The nested call numbers leaves from the current index and this loop advances it
                // once per yielded leaf, so numbering continues without gaps: two members after
                // index 0 get 1 and 2, and the next symbol gets 3.
                if (hasSubSymbols && splitByteArray && useArrayItems)
                {
                    foreach (SymbolParameter subParameter in _GetSymbolParameter(index, symbol.SubSymbols, byteArrayAllowed, useSingleArrayItems))
                    {
                        index++;
                        yield return subParameter;
                    }
                    continue;
                }

                // Leaves keep their own offset as reported by the symbol.
                yield return _GetSymbolParameter(++index, symbol, symbol.Offset, isArray, byteArrayAllowed, useSingleArrayItems);
            }
        }

        /// <summary>
        /// Creates one parameter: reads the isTag attribute, maps unknown type names to PLC names
        /// through the .NET type code, marks UTF-8 strings, and adds sub-symbols for arrays.
        /// </summary>
        private SymbolParameter _GetSymbolParameter(int index, TcIoTSymbol sym, uint offset, bool isArray, bool byteArrayAllowed, bool useSingleArrayItems)
        {
            bool isTag = false;
            List<TcIoTSymbolAttribute> attributes = sym.Attributes.ToList();
            // Only the exact value "true" marks a tag; a missing attribute means not a tag.
            if (attributes.Any(x => x.Name.Equals("isTag")))
                isTag = attributes.Find(x => x.Name.Equals("isTag")).Value.Equals("true");

            string dataType = sym.DataType;
            // Whole arrays kept as one symbol keep their declared type name; elements and
            // non-arrays with unknown names are renamed by type code.
            if ((useSingleArrayItems || !isArray) && IsUnknownDataType(dataType))
            {
                switch (sym.GetTypeCode())
                {
                    case TypeCode.Empty:
                    case TypeCode.Object:
                    case TypeCode.DBNull:
                        // Types without a usable type code cannot be stored, so the whole symbol
                        // list fails.
                        throw new Exception($"No valid Datatype \"{sym.DataType}\" from Symbol \"{sym.Name}\"");
                    case TypeCode.Boolean:
                        dataType = "BOOL";
                        break;
                    case TypeCode.Char:
                        dataType = "STRING";
                        break;
                    case TypeCode.SByte:
                        dataType = "SINT";
                        break;
                    case TypeCode.Byte:
                        // A single-bit byte is treated as BOOL so bit reads and writes apply.
                        dataType = sym.IsBitType && sym.BitSize == 1 ? "BOOL" : "BYTE";
                        break;
                    case TypeCode.Int16:
                        dataType = "INT";
                        break;
                    case TypeCode.UInt16:
                        dataType = "UINT";
                        break;
                    case TypeCode.Int32:
                        dataType = "DINT";
                        break;
                    case TypeCode.UInt32:
                        dataType = "UDINT";
                        break;
                    case TypeCode.Int64:
                        dataType = "LINT";
                        break;
                    case TypeCode.UInt64:
                        dataType = "ULINT";
                        break;
                    case TypeCode.Single:
                        dataType = "REAL";
                        break;
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        dataType = "LREAL";
                        break;
                    case TypeCode.DateTime:
                        dataType = "DATE_AND_TIME";
                        break;
                    case TypeCode.String:
                        dataType = "STRING";
                        break;
                }
            }

            bool utf8 = false;
            // Only names beginning with uppercase STRING can be UTF-8, and only with a TcEncoding
            // attribute of exactly "UTF-8".
            if (dataType.StartsWith("STRING"))
            {
                TcIoTSymbolAttribute encoding = sym.Attributes.FirstOrDefault(a => a.Name == "TcEncoding");
                if (encoding != null && encoding.Value == "UTF-8")
                    utf8 = true;
            }

            SymbolParameter parameter = new SymbolParameter(index, sym.Size, sym.Name, offset, sym.IsBitType, sym.BitOffset, sym.BitSize, dataType, isTag, utf8);
            // Array elements are built with the array flag off, so unknown element types are
            // always renamed.
            if (parameter.IsArray)
            {
                foreach (TcIoTSymbol subSymbol in sym.SubSymbols)
                    parameter.AddSubSymbol(_GetSymbolParameter(index, subSymbol, subSymbol.Offset, false, byteArrayAllowed, useSingleArrayItems));
            }
            return parameter;
        }

        #endregion

        #region Stream helpers

        /// <summary>
        /// Full when the sample limit is reached or the encoded size reaches the reader's limit:
        /// 4000 data bytes, a head of 64 and 100 samples with 8-byte heads give 4864, which fills a
        /// 4 KB limit of 4096.
        /// </summary>
        protected bool IsStreamFull(TcIoTBinaryStreamWriter streamWriter, IDataStorageReader reader, int maxStreamCount)
        {
            if (streamWriter.SampleCount >= maxStreamCount)
                return true;

            long size = streamWriter.TotalDataSize + reader.Header.HeadSize;
            if (reader.Header.SampleHeadSize > 0)
                size += reader.Header.SampleHeadSize * streamWriter.SampleCount;
            return size >= reader.MaxStreamDataLengthKB * 1024L;
        }

        /// <summary>
        /// Fills the shared header with the writer's count and time span, writes header then
        /// samples into a new memory stream, and resets the writer for reuse; the header keeps the
        /// values of the last flush.
        /// </summary>
        protected TcIoTBinaryStream FlushStreamWriter(TcIoTBinaryStreamWriter streamWriter, TcIoTBinaryStreamHeader header)
        {
            MemoryStream memoryStream = new MemoryStream();
            header.Samples = (uint)streamWriter.SampleCount;
            header.StreamStartTime = streamWriter.FirstTimestamp;
            header.StreamStopTime = streamWriter.LastTimestamp;
            header.WriteToStream(memoryStream);
            streamWriter.Flush(memoryStream, header);
            streamWriter.Reset();
            return new TcIoTBinaryStream(memoryStream, false, false);
        }

        /// <summary>
        /// True when the data overlaps the range: range 100 to 200 with data 150 to 250 matches,
        /// data 50 to 100 does not, and a single timestamp matches only through the third test,
        /// when it lies within the range.
        /// </summary>
        protected bool CheckRangeWhithinRange(long rangeStart, long rangeEnd, long dataStart, long dataEnd)
        {
            bool startInData = dataStart <= rangeStart && rangeStart < dataEnd;
            bool endInData = dataStart < rangeEnd && rangeEnd <= dataEnd;
            bool dataInRange = dataStart >= rangeStart && dataEnd <= rangeEnd;
            return startInData | endInData | dataInRange;
        }

        #endregion

        #region Record updates

        /// <summary>
        /// Chooses between the record update that also marks the status and the one that only sets
        /// timestamps.
        /// </summary>
        protected void UpDateReordInfo_Timestamps(long start = 0, long end = 0, bool updateStart_force = false, bool statusUpdate = true)
        {
            if (statusUpdate)
            {
                RecInfo_Status.UpdateTimestamps_StatusUpdate(start, end, updateStart_force);
                return;
            }
            RecInfo_Status.UpdateTimestamps(start, end, updateStart_force);
        }

        /// <summary>
        /// Pushes a copy so later edits do not alter the queued update, then marks the record
        /// unchanged; without a sink the status is left as it is.
        /// </summary>
        protected void OnStoreChanges()
        {
            if (StorageUpdate == null)
                return;

            if (RecInfo_Status.Status != RecordStatus.UnChanged)
            {
                RecordInfo_Status update = RecInfo_Status.Copy();
                StorageUpdate.AddStorageUpdate(update);
                RecInfo_Status.Status = RecordStatus.UnChanged;
            }
        }

        /// <summary>
        /// Forces a status first so the push happens even if the record was unchanged.
        /// </summary>
        protected void OnStoreChanges(RecordStatus status)
        {
            RecInfo_Status.Status = status;
            OnStoreChanges();
        }

        /// <summary>
        /// Always pushes, and only the copy carries the rescan status; the live record is reset to
        /// unchanged.
        /// </summary>
        protected void OnStoreChangesWithRescan()
        {
            if (StorageUpdate == null)
                return;

            RecordInfo_Status update = RecInfo_Status.Copy();
            update.Status = RecordStatus.TimesRescan;
            StorageUpdate.AddStorageUpdate(update);
            RecInfo_Status.Status = RecordStatus.UnChanged;
        }

        /// <summary>
        /// Sends the message with this item as sender; nothing happens without a handler.
        /// </summary>
        protected void OnTraceMsgSend(string msg) => TraceMsgSend?.Invoke(this, new TraceMsgEventArgs(msg));

        #endregion
        #endregion
    }
}
