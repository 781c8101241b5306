/*
 * Reads stored recording data for a time range and hands it out as packaged streams or raw bytes.
 * _Start picks each record overlapping the range and adds one GetStreamDataAsync task per record,
 * passing this reader, the shared cancellation token and the previously added task. Finished
 * streams come back through AddStreams into a sort queue that shares objDataLock. GetStream and
 * GetData poll that queue until a stream arrives, all tasks are done with an empty queue, or
 * cancellation is requested. When HasActiveRecording is set, a final task turns samples fed
 * through AddLiveRecordingSamples into live data. Restart cancels, waits for every task, clears
 * the queue and starts again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// Consumers call Start (or Restart) first and then poll GetData or GetStream; both return null
    /// when paused, finished, canceled or after a logged exception, so EndOfData and Canceled tell
    /// these cases apart.
    /// </summary>
    public class DataStorageReader : IDataStorageReader, IDisposable
    {
        public event EventHandler<TraceMsgEventArgs> TraceMsgSend;

        #region members

        IDataStore _Storage;
        HistoricalRecordingInfo _RecordingInfo;

        /// <summary>
        /// The end of the requested range; IsRecordInsideOfRange treats a value of -1 as an open
        /// end.
        /// </summary>
        long _StartTimestamp;
        long _EndTimestamp;
        List<TcIoTSymbol> _SymList;
        SymbolMode _SymbolMode;
        Guid _Layout;

        TcIoTStreamQueue _RawStreamQueue;
        bool _Paused;
        bool _PausedReading; //Used for signalling IoT-service to stop requesting continuous data

        readonly object objDataLock = new();
        /// <summary>
        /// Replaced by each _Start, so Canceled and Cancel always refer to the most recent run.
        /// </summary>
        CancellationTokenSource cts;

        /// <summary>
        /// Fed by AddLiveRecordingSamples and drained only by the GetLiveRecordingSamples loop.
        /// </summary>
        ConcurrentQueue<TcIoTStreamSample> _LiveRecSampleQueue = new ConcurrentQueue<TcIoTStreamSample>();

        /// <summary>
        /// Read by StreamTasksActive, and therefore by EndOfData and GetStream, to decide whether
        /// more streams can still arrive.
        /// </summary>
        List<Task> _GetStreamDataTasks = new List<Task>();

        List<RecordInfo> _Records;

        TcIoTBinaryStreamHeader _Header;

        bool disposedValue;

        #endregion

        #region construction

        public DataStorageReader(
            IDataStore storage,
            long startTimestamp,
            long endTimestamp,
            HistoricalRecordingInfo recordingInfo,
            List<RecordInfo> records,
            List<TcIoTSymbol> symList,
            SymbolMode symbolMode,
            Guid layout,
            bool startMode_Paused
            )
        {
            _Records = records;
            _StartTimestamp = startTimestamp;
            _EndTimestamp = endTimestamp;
            _SymList = symList;
            _SymbolMode = symbolMode;
            _Layout = layout;
            _Paused = startMode_Paused;

            _Storage = storage;
            _RecordingInfo = recordingInfo;

            // The queue is built with objDataLock, so the queue and this reader share that lock
            // object.
            _RawStreamQueue = new TcIoTStreamQueue(objDataLock);
            _RawStreamQueue.SortCount = 3;

            SendDuration_ms = 10;

            //stream packaging
            MaxStreamDataLengthKB = 1024;     //Max. stream length in KB
            MaxStreamSampleCountFrom = 500;   //Max. sample count per stream (starts at "from" value and changes in "step" value if there are no records available for this setting)
            MaxStreamSampleCountTo = 5000;    //Max. sample count per stream
            MaxStreamSampleCountStep = 500;   //sample count stepping between "from" and "to"
        }

        #endregion


        #region propertys

        /// <summary>
        /// Defaults are set in the constructor; GetLiveRecordingSamples can later lower
        /// MaxStreamSampleCountTo, and that lower value persists on this instance.
        /// </summary>
        public int MaxStreamDataLengthKB { get; set; }
        public int MaxStreamSampleCountFrom { get; set; }
        public int MaxStreamSampleCountTo { get; set; }
        public int MaxStreamSampleCountStep { get; set; }

        public int SendDuration_ms { get; set; }

        public TcIoTBinaryStreamHeader Header
        {
            get => _Header;
            // Assigning a header also tags it as event based when the recording is an event-based
            // stream.
            set => _Header = ApplyEventBasedFlagIfNeeded(value);
        }

        /// <summary>
        /// Returns the same header object after possibly adding the flag; a null header or missing
        /// recording info leaves it unchanged.
        /// </summary>
        private TcIoTBinaryStreamHeader ApplyEventBasedFlagIfNeeded(TcIoTBinaryStreamHeader header)
        {
            if (header == null || _RecordingInfo == null)
                return header;

            if (_RecordingInfo.StreamType == HistoricalRecordingInfo.RecordingStreamType.EventbasedStream)
                header.AddFlag(AnalyticsHeaderFlags.Eventbased);

            return header;
        }

        public int StreamPercentage { get; set; }

        /// <summary>
        /// Last read TX timestamp for history data
        /// </summary>
        public long LastTimestamp { get; private set; }

        /// <summary>
        /// Both conditions are needed: if the tasks are finished but two streams are still queued,
        /// this stays false until both have been dequeued.
        /// </summary>
        public bool EndOfData => !StreamTasksActive() && _RawStreamQueue.Count == 0;

        public bool Restarting { get; private set; }

        public bool Canceled
        {
            get
            {
                if (cts != null)
                    return cts.Token.IsCancellationRequested;

                return false;
            }
        }

        /// <summary>
        /// The getter updates state as it is read, giving a hysteresis band: once the queue reaches
        /// 100 streams it reports paused until the count falls to 20; a count of 50 keeps whichever
        /// value it had last.
        /// </summary>
        public bool PausedReading
        {
            get
            {
                if (_Paused)
                    return true;

                if (_RawStreamQueue != null)
                {
                    if (_RawStreamQueue.Count >= 100)
                        _PausedReading = true;

                    if (_RawStreamQueue.Count <= 20)
                        _PausedReading = false;
                }
                return _PausedReading;
            }
        }

        public bool HasActiveRecording { get; set; }

        #endregion

        #region methods

        /// <summary>
        /// When the storage is not connected nothing is started, cts stays null and Canceled
        /// reports false.
        /// </summary>
        public void Start(long userSampleTime)
        {
            if (_Storage.StorageStatus == eStorageStatus.Connected)
                _Start(_StartTimestamp, userSampleTime);
        }

        public void Cancel()
        {
            // Does nothing if called before any start, because cts is only created in _Start.
            cts?.Cancel();
        }

        /// <summary>
        /// Restarting stays true for the whole sequence, and the finally block clears it even if
        /// waiting or starting throws.
        /// </summary>
        public void Restart(long restartTimestamp, long userSampleTime)
        {
            Restarting = true;
            try
            {
                Cancel();
                // Waiting before clearing ensures that no old task can enqueue a stream after the
                // queue has been emptied.
                Task.WaitAll(_GetStreamDataTasks.ToArray());
                _GetStreamDataTasks.Clear();
                _RawStreamQueue?.Clear();

                // A restart timestamp of zero or less falls back to the start of the original
                // range.
                _Start(restartTimestamp <= 0 ? _StartTimestamp : restartTimestamp, userSampleTime);
            }
            finally
            {
                Restarting = false;
            }
        }

        public void Pause() => _Paused = true;

        public void Continue() => _Paused = false;

        /// <summary>
        /// Exceptions raised while enqueuing are swallowed, so a producer is never interrupted by a
        /// queue failure.
        /// </summary>
        public void AddStreams(TcIoTStream stream)
        {
            try
            {
                _RawStreamQueue?.Enqueue(stream);
            }
            catch (Exception) { }
        }

        public void AddLiveRecordingSamples(TcIoTStreamSample sample)
        {
            try
            {
                _LiveRecSampleQueue?.Enqueue(sample);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A null array throws inside the try and is ignored like any other enqueue failure.
        /// </summary>
        public void AddLiveRecordingSamples(TcIoTStreamSample[] samples)
        {
            try
            {
                if (_LiveRecSampleQueue != null)
                    foreach (var s in samples)
                        _LiveRecSampleQueue.Enqueue(s);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the next received <see cref="TcIoTStreamSample"/>'s as <see cref="TcIoTStream"/>
        /// </summary>
        public async Task<TcIoTStream> GetStream()
        {
            try
            {
                // While paused, the caller gets null after a half-second delay instead of blocking
                // on the queue.
                if (_Paused)
                {
                    await Task.Delay(500);
                    return null;
                }

                TcIoTStream stream = null;
                //get the next stream to send
                do
                {
                    // The second argument is true only once no stream task is still running. The
                    // loop ends on a successful dequeue, on EndOfData or on cancellation, and
                    // Thread.Sleep blocks the calling thread between attempts.
                    if (_RawStreamQueue.TryDequeue(out stream, !StreamTasksActive()))
                        break;

                    Thread.Sleep(50);

                } while (!EndOfData && !Canceled);

                return stream;
            }
            catch (Exception e)
            {
                OnTraceMsgSend(e.Message + " | " + e.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Returns the next asynchronous dequeued raw data (without packaging information)
        /// </summary>
        public async Task<byte[]> GetData()
        {
            try
            {
                var streamTask = GetStream();
                await streamTask;

                // A null result (paused, ended, canceled or failed) falls through and GetData
                // returns null.
                if (streamTask.Result is TcIoTStream stream)
                {
                    // Guard against dividing by zero when the requested range has no known length.
                    if (_EndTimestamp > _StartTimestamp)
                        //percentage of processed data
                        StreamPercentage = (int)(((double)(stream.EndTimestamp - _StartTimestamp) / (_EndTimestamp - _StartTimestamp)) * 100.0D);

                    if (stream.EndTimestamp > 0)
                        LastTimestamp = stream.EndTimestamp;

                    // The whole payload is copied out before the stream is disposed, so the
                    // returned bytes stay valid afterwards.
                    var data = stream.Read(0, (int)stream.DataLength);

                    stream.Dispose();

                    return data;
                }
            }
            catch (Exception e)
            {
                OnTraceMsgSend(e.Message + " | " + e.StackTrace);
            }

            return null;
        }

        #endregion
        
        #region private methods

        /// <summary>
        /// starts a new data backgroud task
        /// </summary>
        private void _Start(long startTimestamp, long userSampleTime)
        {
            // The previous source is disposed before a new one is created, so tokens from earlier
            // runs must not be used once this has run.
            cts?.Dispose();
            cts = new CancellationTokenSource();

            try
            {
                // With no records the new source is canceled at once, so Canceled becomes true and
                // GetStream stops waiting.
                if (_Records != null && _Records.Any())
                {
                    IDataStorageItem item = null;
                    //start download stream tasks for every record
                    foreach (var rec in _Records)
                    {
                        if (IsRecordInsideOfRange(startTimestamp, _EndTimestamp, rec.StartTimestampTicks, rec.EndTimestampTicks))
                        {
                            ASP_Logging.LogServerDebug($"StorageReader: BrowseRecording [{_RecordingInfo.Alias}], Record found - Record [{rec.RecordID}] Start={rec.StartTimestampTicks} End={rec.EndTimestampTicks}", "");

                            item = _Storage.InitializeExistingStorageItem(rec, $"StorageReader:{_RecordingInfo.Alias}|Rec{rec.RecordID}");
                            // Each task receives the task added before it, or null for the first,
                            // together with this reader as the target for its output.
                            _GetStreamDataTasks.Add(
                                item.GetStreamDataAsync(
                                    startTimestamp,
                                    _EndTimestamp,
                                    rec.RecordID,
                                    _SymList,
                                    _SymbolMode,
                                    _Layout,
                                    userSampleTime,
                                    this,
                                    cts.Token,
                                    _GetStreamDataTasks.LastOrDefault()
                                    )
                                );
                        }
                    }

                    //start tasks for currently active (=cyclic) records
                    if (HasActiveRecording && item != null)
                        _GetStreamDataTasks.Add(GetLiveRecordingSamples(item, userSampleTime, cts.Token, _GetStreamDataTasks.LastOrDefault()));
                }
                else
                    Cancel();
            }
            catch (InvalidOperationException)
            {
                // The warning text depends on whether the store can browse any records for this
                // recording.
                if (_Storage.BrowseRecords(_RecordingInfo).Any())
                    ASP_Logging.LogServerWarning($"GetHistoricalStream error: No Records available (Recording ID: \"{_RecordingInfo.HistoricalID}\")");
                else
                    ASP_Logging.LogServerWarning($"GetHistoricalStream error: No Records available with Recording ID: \"{_RecordingInfo.HistoricalID}\")");
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Waits for the previous task first and gives up if that task was canceled or cancellation
        /// was requested, then converts queued live samples until the token is canceled.
        /// </summary>
        private Task GetLiveRecordingSamples(IDataStorageItem storageItem, long userSampleTime, CancellationToken ct, Task lastTask)
        {
            return Task.Run(async () =>
            {
                if (lastTask != null)
                {
                    await lastTask;

                    if (ct.IsCancellationRequested || lastTask.IsCanceled)
                        return;
                }

                // Example: with a record cycle of 2 ms in ticks and userSampleTime 10, nTh becomes
                // 5 and cycleTime becomes 10 ms in ticks.
                int nTh = 1;
                // Settings come from the first record in the list, not from the record that
                // belongs to storageItem.
                var vRecordInfo = _Records.FirstOrDefault();

                uint cycleTime = vRecordInfo.CycleTime;

                if (userSampleTime > 0)
                {
                    if (vRecordInfo.CycleTime > 0)
                        nTh = (int)((userSampleTime * TimeConstants.ticksInMS) / vRecordInfo.CycleTime);

                    cycleTime = (uint)(userSampleTime * TimeConstants.ticksInMS);
                }

                if (nTh <= 0)
                    nTh = 1;

                // The effective cycle never drops below the recorded cycle, so a user sample time
                // faster than the recording is raised to the record's cycle.
                if (cycleTime < vRecordInfo.CycleTime)
                    cycleTime = vRecordInfo.CycleTime;

                //Prevent that the sample-amount exceeds the max-size for a TwinCAT StreamPacket
                if (cycleTime > 0)
                {
                    var sampleCount = MaxStreamSampleCountTo;
                    // Limits a packet to about 500 ms of samples: a 2 ms cycle gives 250, so
                    // MaxStreamSampleCountTo falls from 5000 to 250.
                    var fitInStreamPacket = (int)Math.Round(500D / (cycleTime / (double)TimeConstants.ticksInMS));
                    if(sampleCount > fitInStreamPacket)
                        MaxStreamSampleCountTo = fitInStreamPacket;
                }

                while (!ct.IsCancellationRequested)
                {
                    // Samples are consumed only after a header has been assigned; until then the
                    // loop keeps checking without taking anything from the queue.
                    if (Header != null)
                    {
                        //try get raw stream samples from DataInProvider->DataOutProvider
                        if (_LiveRecSampleQueue.TryDequeue(out TcIoTStreamSample sample))
                            storageItem.CreateLiveRecordingData(sample, _SymList, _SymbolMode, nTh, cycleTime, this, cts.Token);
                        else
                            await Task.Delay(250);
                    }
                }
            });
        }

        /// <summary>
        /// Record start timestamp is inbetween of other time range
        /// </summary>
        public static bool IsRecordInsideOfRange(long rangeStart, long rangeEnd, long recStart, long recEnd) =>
                //start of Record insde of range
                ((recStart >= rangeStart && (recStart <= rangeEnd || rangeEnd == -1)) | 
                //end of Record insde of range
                (recEnd > rangeStart && (recEnd <= rangeEnd || rangeEnd == -1)) | 
                //range is in the middle of the Record
                (recStart < rangeStart && (recEnd >= rangeEnd || rangeEnd == -1)));

        /// <summary>
        /// Returns true as soon as any task has not completed; an empty list counts as inactive.
        /// </summary>
        private bool StreamTasksActive()
        {
            foreach (var task in _GetStreamDataTasks)
            {
                if (!task.IsCompleted && !task.IsCanceled)
                    return true;
            }
            return false;
        }
        #endregion

        #region trace messages

        /// <summary>
        /// Raises TraceMsgSend only when a handler is attached.
        /// </summary>
        protected void OnTraceMsgSend(string msg)
        {
            if (TraceMsgSend != null)
                TraceMsgSend(this, new TraceMsgEventArgs(msg));
        }

        /// <summary>
        /// Re-raises a trace message from another source as this reader's own event.
        /// </summary>
        private void _Item_TraceMsgSend(object sender, TraceMsgEventArgs e)
        {
            OnTraceMsgSend(e.Message);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Cancels and disposes the token source and clears the task list without waiting for the
        /// tasks, then empties and disposes the stream queue; disposedValue makes repeated calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects)
                    cts?.Cancel();
                    cts?.Dispose();
                    _GetStreamDataTasks.Clear();

                    if (_RawStreamQueue != null)
                    {
                        _RawStreamQueue.Clear();
                        _RawStreamQueue.Dispose();
                    }

                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }

        #endregion

    }
}
