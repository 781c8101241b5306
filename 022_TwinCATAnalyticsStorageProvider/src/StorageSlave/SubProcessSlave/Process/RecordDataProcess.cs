/*
 * Records a live binary symbol stream into a data store. Start runs Init on the thread pool. Init
 * waits until the stream client reports an online device, a SymbolInfo and a stream description,
 * packs the selected or all symbols into a compact outgoing layout, creates a storage item and
 * attaches the data, description and symbol handlers. The data callback copies each payload into a
 * queue and releases a semaphore, and a single write task drains that queue, remaps every sample
 * from incoming to outgoing offsets, buffers it and writes in batches. Symbol changes during
 * recording are absorbed either by an in-place offset remap or by a layout built in the background
 * and swapped in by the write task. Stop, Close, storage disconnects and failures all end in
 * OnRecordingDone, which raises RecordingDone once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.Helper;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Process
{
    /// <summary>
    /// Data of the Live Stream will be records by this process.
    /// A <see cref="RecordDataProcess"/> read the streaming data from a <see cref="TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave"/>
    /// App a <see cref="RecordDataProcess"/> can be created by the command <see cref="TcIoTAlySPAppCmd_Jsonkeys.AspCmdRecData"/>
    /// </summary>
    public class RecordDataProcess
    {
        /// <summary>
        /// Carries no data. Subscribers read Status from the sender, because the Status setter
        /// raises this event on every actual change of value.
        /// </summary>
        public class StatusUpdateEventArgs : EventArgs
        {
            public StatusUpdateEventArgs() : base() { }
        }

        /// <summary>
        /// Carries the newest end timestamp seen by the data callback. It is timeline-based file
        /// time when a timeline channel exists, otherwise the payload's own EndTimestamp.
        /// </summary>
        public class TimeStampUpdateEventArgs : EventArgs
        {
            public long Endtimestamp;

            public TimeStampUpdateEventArgs(long endTimeStamp) : base()
            {
                Endtimestamp = endTimeStamp;
            }
        }

        /// <summary>
        /// Pairs a byte offset with a byte length for one symbol inside a sample.
        /// </summary>
        public struct SymInfo
        {
            public uint Offset;
            public int Length;

            public SymInfo(uint off, int len)
            {
                Offset = off;
                Length = len;
            }
        }

        /// <summary>
        /// Bundles everything one layout build produces, so that ApplyPendingLayoutAsync can
        /// replace the outgoing stream, both incoming maps, the timeline position and the storage
        /// item in one step. Hash is the incoming SymbolInfo hash the offsets were read from, not
        /// the hash of the compact outgoing layout.
        /// </summary>
        private sealed class LayoutBuildResult
        {
            public Guid Hash;
            public TcIoTSymbolStream OutgoingStream;
            public Dictionary<string, uint> Offsets;
            public Dictionary<string, int> Sizes;
            public bool TimeLineExist;
            public uint TimeLineOffset;
            public IDataStorageItem StorageItem;
        }

        /// <summary>
        /// Characters that open a subsymbol path. BuildLayout cuts a name back at the last of them
        /// to find its parent, so "A.B[2]" yields "A.B" and then "A".
        /// </summary>
        private static readonly char[] SubSymbolSeparators = new char[] { '[', '.' };

        // Recorder Parameters
        private ProviderSetting.DebugLogmodes debugLogMode;

        // Recorder vars
        private RecordingState _Status;
        private IDataStore DataStore;
        private IDataStorageItem DataStorageItem;
        /// <summary>
        /// Maps each recorded symbol name to its byte offset inside an incoming sample, and the
        /// write task reads source bytes from these offsets. A layout swap replaces the whole map,
        /// while an in-place remap overwrites single entries.
        /// </summary>
        private Dictionary<string, uint> Incoming_SymbolOffsets = new Dictionary<string, uint>();
        /// <summary>
        /// Incoming symbol sizes captured at layout build. TryRemapIncomingOffsets compares a new
        /// SymbolInfo against them to tell a symbol that only moved from one that changed size.
        /// </summary>
        private Dictionary<string, int> Incoming_SymbolSizes = new Dictionary<string, int>();
        /// <summary>
        /// Handed to TcIoTStreamQueue as its lock object when Init creates the queue.
        /// </summary>
        private readonly object dataLock = new object();
        /// <summary>
        /// Ends the write task's queue enumeration. startRecording replaces it with a fresh source
        /// and passes that same instance to WriteToDataStore, so cancelling the field cancels the
        /// instance the running writer observes.
        /// </summary>
        private CancellationTokenSource writeCancelTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Cancels the stream-info wait in Init and the reconnect loop. Init replaces it at every
        /// initialization, and Stop cancels whichever instance is current.
        /// </summary>
        private CancellationTokenSource liveStreamClientCancelTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Stream Parameters
        /// </summary>
        private TcIoTSymbolStream Outgoing_SymbolStream;
        private TcIoTBinaryStreamClient binLiveStreamClient;
        private TcIoTStream_Desc tcIoTStream_Desc;
        private TcIoTDevice_Desc tcIoTDevice_Desc;
        private readonly TcIoTAlySPRecordSourceMetadata SourceMetadata;
        /// <summary>
        /// Hash of the SymbolInfo that the current incoming offsets belong to. Any queued stream
        /// whose header GUID differs makes the write task adopt a new layout before reading that
        /// stream's bytes.
        /// </summary>
        private Guid ParentSymbolHash = Guid.Empty;
        /// <summary>
        /// Counts queued streams. The data callback releases it once per enqueue, and
        /// ReadStreamsFromQueue waits on it before each dequeue.
        /// </summary>
        private SemaphoreSlim dataReceived;
        /// <summary>
        /// Holds copies of incoming payloads between the communication callback and the write task.
        /// Init recreates it, and Close disposes and nulls it.
        /// </summary>
        TcIoTStreamQueue rawStreamQueue;
        /// <summary>
        /// Set when the incoming layout has the timeline channel. Sample timestamps are then read
        /// from eight bytes at TimeLineOffset instead of from the stream header.
        /// </summary>
        private bool TimeLineExist;
        private uint TimeLineOffset;
        private const string TimeLineChannel = "_Timeline";
        /// <summary>
        /// Event will be invoked after process no longer needed (after cancel)
        /// </summary>
        public event EventHandler<StatusUpdateEventArgs> StatusUpdate;
        /// <summary>
        /// Event will be invoked if end of buffered data is received
        /// </summary>
        public event EventHandler<TimeStampUpdateEventArgs> TimestampUpdate;
        /// <summary>
        /// Event will be invoked after recording has been stopped.
        /// </summary>
        public event EventHandler RecordingDone;
        /// <summary>
        /// Invoked after a prepared layout has replaced the storage item.
        /// </summary>
        public event EventHandler LayoutSwapped;
        /// <summary>
        /// Set only by Stop. Once it is set, a new SymbolInfo arriving on the symbol callback no
        /// longer starts a layout rebuild.
        /// </summary>
        private volatile bool _explicitStopRequested;
        /// <summary>
        /// Serializes background layout builds so that two BuildLayout calls never run at the same
        /// time.
        /// </summary>
        private readonly object _layoutBuildLock = new object();
        /// <summary>
        /// Written by a thread-pool build and read and cleared by the write task, hence volatile. A
        /// non-null value is a finished storage item not yet in use, and it must be closed if
        /// nobody adopts it.
        /// </summary>
        private volatile LayoutBuildResult _pendingLayout;
        /// <summary>
        /// Hash of the layout build currently wanted. It suppresses duplicate requests and lets a
        /// finished build see whether its result is still needed. Guid.Empty means no request.
        /// </summary>
        private Guid _pendingLayoutRequestHash = Guid.Empty;

        /// <summary>
        /// DataStream queue hysteresis switching between overload (true) and normal queueing (false)
        /// </summary>
        private volatile bool queueHyst = false;
        /// <summary>
        /// Makes the Not_Initialized check and the move to Initializing in Start a single atomic
        /// step.
        /// </summary>
        private readonly object _startLock = new object();
        /// <summary>
        /// No Data Received Timer
        /// </summary>
        private Timer noDataReceivedTimer;
        /// <summary>
        /// Period of the one-shot no-data timer in ms. The data callback recomputes it from the
        /// cycle time and the sample count of each payload.
        /// </summary>
        private int noDataReceivedTimerInterval;
        /// <summary>
        /// Starts true so the timer callback does nothing before Init arms the timer.
        /// releaseLiveStreamEvents sets it again before disposing, so a callback already queued on
        /// the thread pool returns early.
        /// </summary>
        private volatile bool noDataReceivedTimer_Disposed = true;
        private readonly object _closeLock = new object();
        private readonly Action<long, bool> _onRecordIdAssigned;
        /// <summary>
        /// False until the first NotifyRecordIdAssigned call. It tells the callback whether this is
        /// the first record or a replacement.
        /// </summary>
        private bool _recordIdAssignedBefore;
        private readonly Action<long, long> _onRecordingReplaced;
        private readonly object _reconnectLock = new object();
        /// <summary>
        /// Marks a Close in progress. It is checked and set under _closeLock.
        /// </summary>
        private volatile bool _isClosing;
        /// <summary>
        /// Start timestamp of the payload that last raised TimestampUpdate, used to throttle that
        /// event.
        /// </summary>
        private long lastTimeUpdate_Event;
        /// <summary>
        /// Last reconnect loop started. It is checked under _reconnectLock so that only one loop
        /// runs at a time.
        /// </summary>
        private Task reconnectTask;
        /// <summary>
        /// The running write task. Stop, Close, startRecording and the data callback read it to
        /// tell whether a writer exists and whether it has finished.
        /// </summary>
        private Task writeToStore_Task;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="com"></param>
        /// <param name="store"></param>
        /// <param name="cmd"></param>
        /// <param name="recordDataGuid"></param>
        /// <param name="_debugLogMode"></param>
        /// <param name="onRecordIdAssigned">Invoked with false on initial assign, true on record replacement.</param>
        /// <param name="sourceMetadata">Descriptive source metadata from the APPSRC plugin, applied over the device discovery.</param>
        /// <param name="onRecordingReplaced">Invoked with (oldRecordingID, newRecordingID) when an adopted layout replaces the running recording.</param>
        public RecordDataProcess(ITcIoTCommunication com, IDataStore store, TcIoTAlySPRecordData_Cmd cmd, Guid recordDataGuid, ProviderSetting.DebugLogmodes _debugLogMode, Action<long, bool> onRecordIdAssigned=null, TcIoTAlySPRecordSourceMetadata sourceMetadata = null, Action<long, long> onRecordingReplaced = null)
        {
            Communication = com;
            // Subscribing here logs communication traces from construction on, before Init runs.
            // Close removes the handler again.
            Communication.Communication_Trace_Receive += Communication_Trace_Receive;

            debugLogMode = _debugLogMode;
            DataStore = store;
            Command = cmd;
            RecordDataGuid = recordDataGuid;
            _onRecordIdAssigned = onRecordIdAssigned;
            SourceMetadata = sourceMetadata;
            _onRecordingReplaced = onRecordingReplaced;

            StatisticInfo = new RecordingStatisticInfo();
        }

        /// <summary>
        /// Current Recorind Status
        /// </summary>
        public RecordingState Status
        {
            get => _Status;
            private set
            {
                // StatusUpdate is raised synchronously on the calling thread, and only on a real
                // change. The setter is reached from the data callback, the timer, the write task,
                // Init and Stop, so handlers can run on any of those threads.
                if (value != _Status)
                {
                    _Status = value;
                    StatusUpdate?.Invoke(this, new StatusUpdateEventArgs());
                }
            }
        }

        /// <summary>
        /// recordName (from IDataStorageItem)
        /// </summary>
        public long RecordID { get; private set; }
        /// <summary>
        /// recordName (from IDataStorageItem)
        /// </summary>
        public string RecordName => DataStorageItem == null ? Command == null ? "" : Command.RecordName : DataStorageItem.RecInfo_Status?.RecordName;
        /// <summary>
        /// RecordingName (from IDataStorageItem)
        /// </summary>
        public string RecordingName => DataStorageItem == null ? Command == null ? "" : Command.Alias : DataStorageItem.RecInfo_Status?.HistoricalRecordingInfo?.Alias;
        /// <summary>
        /// SymbolLayout
        /// </summary>
        public Guid SymbolLayout => tcIoTStream_Desc == null ? new Guid() : tcIoTStream_Desc.Layout;
        /// <summary>
        /// StatisticInfo
        /// </summary>
        public RecordingStatisticInfo StatisticInfo { get; }
        /// <summary>
        /// Communication via ITcIoTCommunication
        /// </summary>
        public ITcIoTCommunication Communication { get; }
        /// <summary>
        /// Data recording command
        /// </summary>
        public TcIoTAlySPRecordData_Cmd Command { get; private set; }

        /// <summary>
        /// Applies RingBuffer settings from a follow-up Record cmd to a recording that is continued under the same alias.
        /// </summary>
        public bool UpdateRingBuffer(CleanupMode ringBufferMode, int ringBufferParameter)
        {
            // Returns false without touching anything when there is no command or both values
            // already match. Otherwise the shared Command object is changed in place, so every
            // later reader of Command sees the new ring-buffer settings.
            if (Command == null || (Command.RingBuffer == ringBufferMode && Command.RingBufferParameter == ringBufferParameter))
            {
                return false;
            }
            Command.RingBuffer = ringBufferMode;
            Command.RingBufferParameter = ringBufferParameter;
            return true;
        }
        /// <summary>
        /// GUID used to identify all recording data produced by this record data process.
        /// </summary>
        public Guid RecordDataGuid { get; private set; }

        /// <summary>
        /// The first record item timestamp - which represents the real start time of the recording.
        /// </summary>
        public long InitialStartTimestamp { get; private set; }

        /// <summary>
        /// Shifts the start boundary (report transition: [S,E] -> [S',E]). Returns false if the new
        /// start is not strictly inside (old start, end].
        /// </summary>
        public bool ApplyCleanupStartTrim(long startTicks)
        {
            // Returns false while no storage item exists, which is the case before Init finishes
            // and after the item was released.
            return DataStorageItem?.ApplyExternalStartUpdate(startTicks) ?? false;
        }

        /// <summary>
        /// End timestamp of the last received stream data.
        /// </summary>
        public long Received_EndTimestamp
        {
            get => _Received_EndTimestamp;
            private set
            {
                if (value != _Received_EndTimestamp)
                {
                    _Received_EndTimestamp = value;
                }
            }
        }
        private long _Received_EndTimestamp;

        /// <summary>
        /// Indicates whether the TcIoT Stream is event based. 
        /// </summary>    
        public bool IsEventBased { get; private set; }

        /// <summary>
        /// Stream description cycletime in ms
        /// </summary>
        public int StreamCycleTime { get; private set; }

        /// <summary>
        /// Start a new record data process
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            lock (_startLock)
            {
                // Only the first call moves Not_Initialized to Initializing. Any later call,
                // during or after a recording, returns true without starting a second run.
                if (Status != RecordingState.Not_Initialized)
                {
                    return true;
                }

                Status = RecordingState.Initializing;
            }

            // Init runs off the caller's thread. If Stop already cancelled the write token before
            // this task ran, Init is skipped and the process reports done straight away.
            _ = Task.Run(() =>
            {
                if (!writeCancelTokenSource.IsCancellationRequested)
                {
                    Run();
                }
                else
                {
                    Status = RecordingState.Stopping_ReceivingDataStopped;
                    OnRecordingDone();
                }
            }
            );


            return true;
        }

        /// <summary>
        /// Stop the recording of this process.
        /// Unsubscribe from stream and initiate save to store
        /// </summary>
        public void Stop()
        {
            // The flag is set first so that a SymbolInfo arriving concurrently queues no rebuild.
            // Cancelling both sources ends the writer's queue wait and any pending Init or
            // reconnect delay.
            _explicitStopRequested = true;
            writeCancelTokenSource.Cancel();
            liveStreamClientCancelTokenSource.Cancel();

            Status = RecordingState.Stopping_ReceivingDataStopped;


            // Init did not finish or no write is running -> nothing will write, finish immediately.
            if (DataStorageItem == null || DataStorageItem.bConnectionError || writeToStore_Task == null || writeToStore_Task.IsCompleted)
            {
                OnRecordingDone();
                return;
            }

            // Detaching the stream handlers stops new payloads from being queued while the writer
            // drains what is already there.
            releaseLiveStreamEvents();
        }

        /// <summary>
        /// Immediate cleanup e.g for dispose the recording process. All subscription and events will be released. 
        /// </summary>
        public void Close()
        {
            // Close() can be reached concurrently. Only the first call runs and
            // tears down; the rest return immediately.
            lock (_closeLock)
            {
                if (_isClosing)
                {
                    return;
                }
                _isClosing = true;
            }

            try
            {
                // Stream handlers and the timer are released first, so no callback enqueues into
                // the queue that is disposed below.
                releaseLiveStreamEvents();
                binLiveStreamClient?.Dispose();

                if (Communication != null)
                {
                    Communication.Communication_Trace_Receive -= Communication_Trace_Receive;
                    Communication.Dispose();
                }

                if (rawStreamQueue != null)
                {
                    // With the queue and semaphore nulled, the data callback, which works on local
                    // copies and checks them for null, drops payloads instead of using disposed
                    // objects.
                    rawStreamQueue.Clear();
                    rawStreamQueue.Dispose();
                    rawStreamQueue = null;
                }

                if (dataReceived != null)
                {
                    dataReceived.Dispose();
                    dataReceived = null;
                }

                // Let an in-flight write finish before tearing the storage down (otherwise it writes into a disposed connection).
                if (writeToStore_Task != null && !writeToStore_Task.IsCompleted && !insideWriteToDataStore.Value)
                {
                    try { writeToStore_Task.Wait(TimeSpan.FromSeconds(5)); } catch (Exception e) { ASP_Logging.LogStorageWarning($"Error waiting for in-flight write to finish before Close ({RecordDataGuid}): {e.Message}"); }
                }

                // Closed only after the bounded wait above, so a write that finished within the 5
                // s is not cut off by the item going away.
                if (DataStorageItem != null)
                {
                    DataStorageItem.Close();
                    DataStorageItem = null;
                }

                // Recording stopped before a finished layout build was adopted -> release the idle row it created.
                ClosePendingLayoutIfAny();

                // Release the storage connection.
                if (DataStore != null)
                {
                    DataStore.ConnectionEstablished -= OnStorageConnectionEstablished;
                    DataStore.ConnectionClosed -= OnStorageConnectionClosed;
                    DataStore.Disconnect();
                    DataStore = null;
                }

                // Zero out the per-recording statistic.
                StatisticInfo.ReceivedData(0, true);
            }
            catch (Exception e)
            {
                ASP_Logging.LogStorageWarning($"Error during Close ({RecordDataGuid}): {e.Message}");
            }
            finally
            {
                // _isClosing is cleared at the end, so the guard only turns away concurrent calls.
                // A later call runs the teardown again, and the null checks skip the fields
                // cleared above.
                _isClosing = false;
            }
        }

        /// <summary>
        /// Removes the data notification and every live-stream handler, then stops the no-data
        /// timer. It can be called repeatedly and from several threads, and exceptions are only
        /// logged, so shutdown paths can call it without guarding.
        /// </summary>
        private void releaseLiveStreamEvents()
        {
            try
            {
                if (binLiveStreamClient != null)
                {
                    // Remove data-notification params from live topic before unsubscribing
                    binLiveStreamClient.DeleteDataNotification();

                    binLiveStreamClient.Data_Bin_Receive -= BinLiveStreamClient_Data_Bin_Receive;
                    binLiveStreamClient.SymbolInfo_Receive -= BinLiveStreamClient_SymbolInfo_Receive;
                    binLiveStreamClient.Desc_Receive -= BinLiveStreamClient_Desc_Receive;
                    binLiveStreamClient.DeviceDesc_Receive -= BinLiveStreamClient_DeviceDesc_Receive;

                    if (binLiveStreamClient.Communication != null)
                    {
                        binLiveStreamClient.Communication.ConnectionClosed -= BinLiveStreamClient_Communication_ConnectionClosed;
                        binLiveStreamClient.Communication.ConnectionEstablished -= BinLiveStreamClient_Communication_ConnectionEstablished;
                    }

                    // Release waiting write thread after live events are removed to avoid timeout path on recording stop.
                    Status = RecordingState.RecordingCanceled;
                }

                // Release the timer only once, even if called from several threads.
                Timer t = Interlocked.Exchange(ref noDataReceivedTimer, null);
                if (t != null)
                {
                    // The flag is set before disposing, so a timer callback that is already
                    // running sees it and returns.
                    noDataReceivedTimer_Disposed = true;
                    t.Change(Timeout.Infinite, Timeout.Infinite);
                    t.Dispose();
                }
            }
            catch (Exception e)
            {
                ASP_Logging.LogStorageWarning("Error releasing LiveStreamEvents: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true only when the client has a device description reporting online, a
        /// SymbolInfo and a stream description. Each failed check throws and is caught here so the
        /// reason reaches the log. createNewClient builds a fresh client and attaches connection
        /// handlers even if one exists. disposeOnError removes those handlers and disposes the
        /// client on failure.
        /// </summary>
        private bool CheckLiveStreamAvailability(bool logMsg = true, bool disposeOnError = false, bool createNewClient = false)
        {
            try
            {
                if ((binLiveStreamClient == null)||(createNewClient))
                {
                    binLiveStreamClient = new TcIoTBinaryStreamClient
                    {
                        MainTopic = Command.Topic
                    };

                    binLiveStreamClient.Init(Communication);
                    binLiveStreamClient.Communication.ConnectionEstablished += BinLiveStreamClient_Communication_ConnectionEstablished;
                    binLiveStreamClient.Communication.ConnectionClosed += BinLiveStreamClient_Communication_ConnectionClosed;
                }

                // Check if Logger Device is online
                if (binLiveStreamClient.DeviceDescription != null)
                {
                    if (!binLiveStreamClient.DeviceDescription.Online)
                    {
                        throw (new Exception("Logger Device not online."));
                    }
                }
                else
                {
                    throw (new Exception("No DeviceDesc found at " + binLiveStreamClient.MainTopic));
                }

                // Check if SymbolInfo of the Stream is available
                if (binLiveStreamClient.SymbolInfo == null)
                {
                    throw (new Exception("No SymbolInfo found at " + binLiveStreamClient.MainTopic));
                }

                // Check if Description of the Stream is available
                if (binLiveStreamClient.Description == null)
                {
                    throw (new Exception("No Description found at " + binLiveStreamClient.MainTopic));
                }
                return true;
            }
            catch (Exception x)
            {
                if (logMsg)
                {
                    if(Communication is TcIoTCommunication_MQTT comMQTT)
                    {
                        ASP_Logging.LogStorageWarning($"LiveStreamCheck for Recording {Command.Alias} ({RecordDataGuid}) on Broker {comMQTT.Settings.Broker}: {x.Message}");
                    }
                    else
                    {
                        ASP_Logging.LogStorageWarning($"LiveStreamCheck for Recording {Command.Alias} ({RecordDataGuid}) on Communication {Command.SubBroker}: {x.Message}");
                    }
                }
                if ((binLiveStreamClient != null)&&(disposeOnError))
                {
                    binLiveStreamClient.Communication.ConnectionClosed -= BinLiveStreamClient_Communication_ConnectionClosed;
                    binLiveStreamClient.Communication.ConnectionEstablished -= BinLiveStreamClient_Communication_ConnectionEstablished;
                    binLiveStreamClient.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Prepares everything the write task needs and returns true when recording can start. The
        /// order matters: the queue and semaphore exist before the data handler is attached, the
        /// storage item exists before properties are stored, and AddDataNotification comes after
        /// all handlers. A cancelled wait ends in the TaskCanceledException branch. Any other
        /// failure sets Error and cancels both token sources, so Run reports done.
        /// </summary>
        private async Task<bool> Init()
        {
            try
            {
                Status = RecordingState.Initializing;

                // A fresh source per initialization, so only a Stop issued from now on can end the
                // wait below.
                liveStreamClientCancelTokenSource = new CancellationTokenSource();

                // Attest the tcIoTStream payload
                if (!CheckLiveStreamAvailability(true, false, true))
                {
                    ASP_Logging.LogStorageInfo($"Waiting for LiveStream Info for Record: {Command.Alias} ({RecordDataGuid}). Stop Recording to cancel the await.");
                    await Task.Delay(3000, liveStreamClientCancelTokenSource.Token);
                    int waitCounter = 0; // Used for Log information reduction.
                    while (!CheckLiveStreamAvailability(false) && !liveStreamClientCancelTokenSource.IsCancellationRequested)
                    {
                        if (++waitCounter % 20 == 0)
                        {
                            ASP_Logging.LogStorageDebug($"Waiting for LiveStream Info for Record: {Command.Alias} ({RecordDataGuid}). LiveStream Info missing.");
                        }
                        await Task.Delay(3000, liveStreamClientCancelTokenSource.Token);
                    }
                    if (liveStreamClientCancelTokenSource.IsCancellationRequested)
                    {
                        return false;
                    }
                }
                // Get TcIoTStream_Desc
                tcIoTStream_Desc = new TcIoTStream_Desc(binLiveStreamClient.Description.RawData);

                // Get TcIoTDevice_Desc
                tcIoTDevice_Desc = new TcIoTDevice_Desc(binLiveStreamClient.DeviceDescription.RawData);

                if (binLiveStreamClient.SymbolInfo.Symbols==null)
                {
                    throw new Exception("No Symbols available in SymbolInfo.");
                }

                // Becomes the reference hash that every incoming stream header is compared with.
                ParentSymbolHash = binLiveStreamClient.SymbolInfo.SymbolStream.Header.Hash;
                // Determine the sort count of the streaming data queue
                int SortCount = 10;
                // Dividing by 10000 turns the 100 ns cycle time into ms: 100000 gives 10 ms. A
                // result of zero, as for any cycle under 1 ms, falls back to 10 ms.
                StreamCycleTime = (int)(tcIoTStream_Desc.CycleTime / 10000UL);
                if (StreamCycleTime <= 0)
                    StreamCycleTime = 10;

                // Event-based streams get SortCount 0, never trip the overload switch in the data
                // callback, and skip the no-data timer.
                if (tcIoTStream_Desc.IsEvtBsdStream)
                {
                    SortCount = 0;
                    IsEventBased = true;
                }
                else if (tcIoTStream_Desc.CycleTime > 0)
                {
                    try
                    {
                        // 1,000,000 units of 100 ns are 100 ms, so this is the number of cycles in
                        // 100 ms. A 1 ms cycle (10000) gives 100 and a 10 ms cycle gives 10. A 100
                        // ms cycle gives 1, which Math.Max raises to 2. SortCount also scales the
                        // overload thresholds in the data callback.
                        SortCount = 1000000 / (int)tcIoTStream_Desc.CycleTime;
                    }
                    catch (Exception e)
                    {
                        ASP_Logging.LogStorageDebug("Calculate Queue SortCount failed - " + e.Message);
                    }

                    SortCount = Math.Max(2, SortCount);
                }

                // A queue left from an earlier Init is emptied and disposed before its replacement
                // is created.
                if (rawStreamQueue != null)
                {
                    rawStreamQueue.Clear();
                    rawStreamQueue.Dispose();
                }
                rawStreamQueue = new TcIoTStreamQueue(dataLock) ;
                // Queue sort count
                rawStreamQueue.SortCount = SortCount;

                if (dataReceived == null)
                {
                    dataReceived = new SemaphoreSlim(0);
                }

                // Subscribed before Connect, so a close reported while connecting already reaches
                // the handler.
                DataStore.ConnectionClosed += OnStorageConnectionClosed;
                DataStore.Connect();

                // Apply source metadata from the APPSRC plugin over the device discovery
                if (Command.SourceSystemID != Guid.Empty)
                {
                    tcIoTStream_Desc.SystemID = Command.SourceSystemID;
                    if (string.IsNullOrEmpty(tcIoTDevice_Desc.SystemIDAlias) && !string.IsNullOrEmpty(Command.SourceSystemIDAlias))
                    {
                        tcIoTDevice_Desc.SystemIDAlias = Command.SourceSystemIDAlias;
                    }
                }

                // Apply the configured Symbolset (or all symbols for Auto mode) and create the storage item.
                LayoutBuildResult layout = BuildLayout(binLiveStreamClient.SymbolInfo, ParentSymbolHash);
                Outgoing_SymbolStream = layout.OutgoingStream;
                Incoming_SymbolOffsets = layout.Offsets;
                Incoming_SymbolSizes = layout.Sizes;
                TimeLineExist = layout.TimeLineExist;
                TimeLineOffset = layout.TimeLineOffset;
                DataStorageItem = layout.StorageItem;
                RecordID = DataStorageItem.RecInfo_Status.RecordID;

                // Store logger-, stream- and device-properties
                StoreLoggerProperties();
                StoreStreamProperties();
                StoreDeviceProperties();
                UpdateRuntimeRecordingInfoFromLatestDescriptions();

                // Live SymbolInfo changes follow the recorder symbol mode:
                //  - Auto     -> a changed SymbolInfo triggers a layout rebuild (re-discover everything)
                //  - Symbolset -> offsets are re-mapped by name; a resized symbol triggers a rebuild, a missing symbol stops the recording
                binLiveStreamClient.SymbolInfo_Receive += BinLiveStreamClient_SymbolInfo_Receive;

                // The data handler is attached only after all layout fields above are set, because
                // the write task reads them for the first queued stream.
                binLiveStreamClient.Data_Bin_Receive += BinLiveStreamClient_Data_Bin_Receive;
                // Receive cycle time change
                binLiveStreamClient.Desc_Receive += BinLiveStreamClient_Desc_Receive;
                binLiveStreamClient.DeviceDesc_Receive += BinLiveStreamClient_DeviceDesc_Receive;
                binLiveStreamClient.AddDataNotification();

                // If no data received for 5*cycletime
                if (!IsEventBased)
                {
                    // At least 5 s: a 10 ms cycle gives max(50, 5000) = 5000 ms. The timer is
                    // one-shot, and each payload pushes it out again.
                    noDataReceivedTimerInterval = Math.Max(5 * StreamCycleTime, 5000);
                    noDataReceivedTimer = new Timer(OnNoDataReceivedTimer, null, noDataReceivedTimerInterval, Timeout.Infinite);
                    noDataReceivedTimer_Disposed = false;
                }

                return true;
            }
            catch (TaskCanceledException)
            {
                string reasonStr = $"Recording [{Command.Alias} ({RecordDataGuid})] was cancelled during initialization. Record not Started.";
                // A cancellation that follows a requested stop is logged as OK, otherwise as a
                // warning.
                if ((Status == RecordingState.RecordingCanceled) || (Status == RecordingState.Stopping_ReceivingDataStopped))
                {
                    ASP_Logging.LogStorageOK(reasonStr);
                }
                else
                {
                    ASP_Logging.LogStorageWarning(reasonStr);
                }
            }
            catch (Exception e)
            {
                Status = RecordingState.Error;
                ASP_Logging.LogStorageError($"Recording ({RecordDataGuid}) Init: {e.Message}", e.StackTrace);
                writeCancelTokenSource.Cancel();
                liveStreamClientCancelTokenSource.Cancel();
            }

            return false;
        }

        /// <summary>
        /// Builds the compact outgoing layout together with the incoming offset and size maps, then
        /// creates a new storage item for it. Outgoing symbols are packed back to back from offset
        /// zero, while the maps keep each symbol's offset in the incoming sample, and the timeline
        /// is tracked separately. Throws when a configured symbol is absent or no storage item can
        /// be created. It also sets Layout and DataSize on the shared tcIoTStream_Desc.
        /// </summary>
        private LayoutBuildResult BuildLayout(TcIoTStream_Symbols symbolInfo, Guid hash)
        {
            var offsets = new Dictionary<string, uint>();
            var sizes = new Dictionary<string, int>();
            bool timeLineExist = false;
            uint timeLineOffset = 0;
            TcIoTSymbolStream outgoingStream;

            using (var builder = new TcIoTSymbolFactory(ASPDefinitions.TcBaseTypes_tmc, false))
            {
                // Compact layout to avoid unused Memory (eg if 8 HistoricalSymbols -> 8*Samples)
                uint runningOffset = 0;

                // In Auto mode every symbol except the timeline is packed, so sizes 4, 8 and 2
                // land at outgoing offsets 0, 4 and 12. The timeline is only mapped, not packed,
                // because timestamps are read from it.
                if (Command.Mode == SymbolMode.All)
                {
                    // Use all symbols from the stream layout (incl. existing Timeline offset)
                    foreach (var symInfo in symbolInfo.Symbols)
                    {
                        if (symInfo.Name == TimeLineChannel)
                        {
                            timeLineExist = true;
                            timeLineOffset = symInfo.Offset;
                        }
                        else
                        {
                            builder.AddNewSymbol(symInfo, 0, runningOffset, "", GetSymbolAttributes(symInfo.Attributes));
                            runningOffset += (uint)symInfo.Size;
                        }
                        // Add throws if the stream lists a name twice.
                        offsets.Add(symInfo.Name, symInfo.Offset);
                        sizes[symInfo.Name] = symInfo.Size;
                    }
                }
                else
                {
                    // Add existing Timeline offset if exist in cmd
                    TcIoTSymbol timeLine = symbolInfo.Symbols.FindSymbol(TimeLineChannel, false);
                    // In Symbolset mode the timeline is mapped whenever the stream has one, even
                    // if it is not configured. It becomes part of the outgoing layout only if
                    // Command.Symbols also lists it.
                    if (timeLine != null)
                    {
                        timeLineExist = true;
                        timeLineOffset = timeLine.Offset;
                        offsets.Add(timeLine.Name, timeLine.Offset);
                        sizes[timeLine.Name] = timeLine.Size;
                    }

                    // Generate symbol layout by HistoricalSymbols
                    // Check if configured symbols has the same parent SubSymbol with different sub symbol.
                    // if so, only the parent SubSymbol is recorded.
                    var useParentSymbol = false;

                    foreach (var subSymbol in Command.Symbols)
                    {
                        // Search Symbols
                        var hitSymbol = symbolInfo.Symbols.FindSymbol(subSymbol.Name, false);
                        if (hitSymbol == null)
                        {
                            throw new Exception($"Symbol not found: {subSymbol.Name}");
                        }

                        // Check if parent SubSymbol exists - do not add if Parent SubSymbol exists
                        var symbolName = hitSymbol.Name;
                        var parentSubsymbolExists = false;
                        // Walks the name back one level at a time: for "Main.Axis.Pos" it tests
                        // "Main.Axis" and then "Main". If either is configured, this child is
                        // skipped, because the parent's bytes already contain it. Cancellation is
                        // checked on every step.
                        while (SubSymbolSeparators.Any(c => symbolName.Contains(c)))
                        {
                            symbolName = symbolName.Substring(0, symbolName.LastIndexOfAny(SubSymbolSeparators));
                            var hasParentSubSymbol = Command.Symbols.Where(s => s.Name == symbolName).Any();
                            if (hasParentSubSymbol)
                            {
                                parentSubsymbolExists = true;
                                useParentSymbol = true;
                                break;
                            }
                            writeCancelTokenSource.Token.ThrowIfCancellationRequested();
                        }

                        if (!parentSubsymbolExists)
                        {
                            // Add symbol to layout, if parent SubSymbol does not exist.                   
                            builder.AddNewSymbol(hitSymbol, 0, runningOffset, "", GetSymbolAttributes(hitSymbol.Attributes));
                            // The timeline was already added to the maps above, and adding it
                            // again would throw on the duplicate key.
                            if ((!timeLineExist) || (subSymbol.Name != TimeLineChannel))
                            {
                                offsets.Add(hitSymbol.Name, hitSymbol.Offset);
                                sizes[hitSymbol.Name] = hitSymbol.Size;
                            }
                            runningOffset += (uint)hitSymbol.Size;
                            // The logged offset is the running offset after this symbol, which is
                            // where the next symbol starts.
                            ASP_Logging.LogStorageDebug($"TwinCAT Analytics StorageProvider: Symbol from Command ({RecordDataGuid}) found: {subSymbol.Name} Offset:{runningOffset}");
                        }
                    }
                    if (useParentSymbol)
                    {
                        ASP_Logging.LogStorageWarning($"Recording Command '{Command.Alias}' has duplicate Subsymbols. Recording will start without duplicates.");
                    }
                }

                // The builder's hash identifies the outgoing layout, while the result's Hash keeps
                // the incoming SymbolInfo hash passed in.
                outgoingStream = new TcIoTSymbolStream(builder.GetRawBytes(out Guid layoutHash));
                tcIoTStream_Desc.Layout = layoutHash;
                tcIoTStream_Desc.DataSize = builder.CurrentSampleSize;
            }

            IDataStorageItem item = DataStore.InitializeNewStorageItem(Command.Topic, Command.Alias, Command.RecordName, tcIoTDevice_Desc, tcIoTStream_Desc, outgoingStream, $"Recorder:{RecordDataGuid}");
            if (item == null)
            {
                throw new Exception("Storage Source could not be initialized.");
            }

            return new LayoutBuildResult
            {
                Hash = hash,
                OutgoingStream = outgoingStream,
                Offsets = offsets,
                Sizes = sizes,
                TimeLineExist = timeLineExist,
                TimeLineOffset = timeLineOffset,
                StorageItem = item
            };
        }

        // Queue a fresh layout build for a new SymbolInfo pushed mid-recording. The build may be
        // expensive, so the communication callback must not wait for it - the running recording keeps
        // streaming with the old layout and the write thread swaps once the new one is ready.
        private void RequestLayoutRebuild(Guid newHash)
        {
            if (_pendingLayoutRequestHash == newHash)
            {
                // Same SymbolInfo re-emitted while a build for it is already in flight.
                return;
            }
            _pendingLayoutRequestHash = newHash;

            // Taken now, so a SymbolInfo that arrives later cannot change what this build uses.
            TcIoTStream_Symbols symbolInfoSnapshot = binLiveStreamClient.SymbolInfo;
            // Thread-pool: never block the communication callback thread.
            Task.Run(() => { BuildLayoutInBackground(newHash, symbolInfoSnapshot); });
        }

        /// <summary>
        /// Runs one build under the build lock and publishes it through _pendingLayout only if its
        /// hash is still the one requested. A stale result closes its own storage item. A failed
        /// build stops the recording the same way a missing symbol does.
        /// </summary>
        private void BuildLayoutInBackground(Guid newHash, TcIoTStream_Symbols symbolInfo)
        {
            try
            {
                // Serialize builds against each other.
                LayoutBuildResult result;
                lock (_layoutBuildLock)
                {
                    result = BuildLayout(symbolInfo, newHash);
                }

                // The request may have been cleared or replaced by a newer one while BuildLayout was running.
                if (_pendingLayoutRequestHash != newHash)
                {
                    result.StorageItem?.Close();
                    return;
                }

                _pendingLayout = result;
            }
            catch (Exception e)
            {
                ASP_Logging.LogStorageError($"Recording ({RecordDataGuid}): failed to prepare new symbol layout: {e.Message}");
                releaseLiveStreamEvents();
                writeCancelTokenSource.Cancel();
                liveStreamClientCancelTokenSource.Cancel();
            }
        }

        // Swap to a previously prepared layout's storage item. The current buffer is flushed
        // before the storage item is replaced. Called from the write thread.
        private async Task ApplyPendingLayoutAsync(LayoutBuildResult layout, CancellationToken cancellationToken)
        {
            // Captured before the swap so that the replaced-recording callback can report old and
            // new ids. -1 stands for no recording info.
            long oldHistoricalId = DataStorageItem?.RecInfo_Status?.HistoricalRecordingInfo?.HistoricalID ?? -1;

            if (DataStorageItem != null)
            {
                // Drain the tail of the buffer into the current item before it goes away.
                if (DataStorageItem.CurrentBufferLength > 0)
                {
                    // The remaining buffer belongs to the old layout and is written before its
                    // item is closed, because it cannot be written into the new one.
                    await DataStorageItem.WriteToStore(cancellationToken);
                }
                DataStorageItem.Close();
            }

            // All layout fields change together on the write thread, before the next sample is
            // read, so the sample loop never mixes maps from two layouts.
            DataStorageItem = layout.StorageItem;
            Outgoing_SymbolStream = layout.OutgoingStream;
            Incoming_SymbolOffsets = layout.Offsets;
            Incoming_SymbolSizes = layout.Sizes;
            TimeLineExist = layout.TimeLineExist;
            TimeLineOffset = layout.TimeLineOffset;
            ParentSymbolHash = layout.Hash;
            RecordID = DataStorageItem.RecInfo_Status.RecordID;
            LayoutSwapped?.Invoke(this, EventArgs.Empty);
            StoreLoggerProperties();
            StoreStreamProperties();
            StoreDeviceProperties();
            UpdateRuntimeRecordingInfoFromLatestDescriptions();

            ASP_Logging.LogStorageInfo($"Create new Record Item ({RecordID}) for Record ({RecordDataGuid}).");
            NotifyRecordIdAssigned();

            long newHistoricalId = DataStorageItem.RecInfo_Status?.HistoricalRecordingInfo?.HistoricalID ?? -1;
            // Fires only when both recordings have positive ids that differ. A swap that stays
            // inside the same recording reports nothing here.
            if (_onRecordingReplaced != null && oldHistoricalId > 0 && newHistoricalId > 0 && oldHistoricalId != newHistoricalId)
            {
                try { _onRecordingReplaced(oldHistoricalId, newHistoricalId); } catch (Exception e) { ASP_Logging.LogStorageWarning($"Error invoking Recording-replaced callback ({RecordDataGuid}): {e.Message}"); }
            }
        }

        /// <summary>
        /// The first call passes false and every later call passes true, which separates the
        /// initial assignment from a replacement. Callback exceptions are logged, so they cannot
        /// end the write task.
        /// </summary>
        private void NotifyRecordIdAssigned()
        {
            if (_onRecordIdAssigned == null)
            {
                return;
            }
            var newHistory = _recordIdAssignedBefore;
            _recordIdAssignedBefore = true;
            try { _onRecordIdAssigned(RecordID, newHistory); } catch (Exception e) { ASP_Logging.LogStorageWarning($"Error invoking RecordID-assigned callback ({RecordDataGuid}): {e.Message}"); }
        }

        // Release the storage item of a built layout nobody consumed - a recording that stopped before a symbol-swap target got adopted. Would otherwise leave an idle storage item.
        private void ClosePendingLayoutIfAny()
        {
            // Clearing the request hash first makes a build still running close its own result
            // instead of publishing it.
            _pendingLayoutRequestHash = Guid.Empty;
            LayoutBuildResult leftover = _pendingLayout;
            if (leftover == null)
            {
                return;
            }
            _pendingLayout = null;
            try
            {
                leftover.StorageItem?.Close();
            }
            catch (Exception e)
            {
                ASP_Logging.LogStorageWarning($"Error closing pending layout's store item ({RecordDataGuid}): {e.Message}");
            }
        }

        /// <summary>
        /// Init and the start run on the thread pool. A failed or cancelled Init raises
        /// RecordingDone directly, because no write task will.
        /// </summary>
        private void Run()
        {
            _ = Task.Run(async () =>
            {
                if (await Init().ConfigureAwait(false))
                {
                    NotifyRecordIdAssigned();
                    startRecording();
                }
                else
                {
                    OnRecordingDone();
                }
            });
        }

        private void LogCanceledWrite()
        {
            // A cancellation during write after a stop or release is logged as OK, otherwise as a
            // warning.
            string resultMsg = $"Recording [{Command.Alias} ({RecordDataGuid})] was canceled while writing to store.";
            if ((Status == RecordingState.RecordingCanceled) || (Status == RecordingState.Stopping_ReceivingDataStopped))
            {
                ASP_Logging.LogStorageOK(resultMsg);
            }
            else
            {
                ASP_Logging.LogStorageWarning(resultMsg);
            }
        }

        /// <summary>
        /// The field is nulled even if Close throws, so Stop and later calls treat the item as
        /// gone.
        /// </summary>
        private void CloseAndReleaseDataStorageItem()
        {
            if (DataStorageItem == null)
            {
                return;
            }

            try
            {
                DataStorageItem.Close();
            }
            catch (Exception e)
            {
                ASP_Logging.LogStorageWarning($"Error closing DataStorageItem for Recording ({RecordDataGuid}): {e.Message}");
            }
            finally
            {
                DataStorageItem = null;
            }
        }

        // Set on the write task's own flow: a Close reached from its end (RecordingDone) must not wait for the task itself.
        private static readonly AsyncLocal<bool> insideWriteToDataStore = new AsyncLocal<bool>();

        /// <summary>
        /// The single consumer of the queue. It turns each incoming sample into an outgoing one,
        /// buffers it in the current storage item and writes in batches, handling layout changes,
        /// cycle-time gaps and the optional duration limit along the way. However it ends, the
        /// finally block releases the item and the connection and raises RecordingDone, which Stop
        /// relies on.
        /// </summary>
        private async Task WriteToDataStore(object obj)
        {
            // Set on this task's own flow, so a Close reached from it skips waiting for this task.
            insideWriteToDataStore.Value = true;
            CancellationTokenSource cancelTokenSource = (CancellationTokenSource)obj;

            try
            {
                if (DataStorageItem != null)
                {
                    // True until the first stream is processed, and again after a forced blob
                    // close on a hash change. InitialStartTimestamp and the cycle reference are
                    // then taken from the next stream.
                    bool init = true;
                    long binStream_StartTime = 0;
                    long previousSample_Timestamp = 0;
                    long blob_StartTime = 0;
                    DateTime lastClosingInfo_timestamp = DateTime.Now;

                    // Calculate SampleSize (Outgoing_Layout) for MemoryStream
                    uint sample_DataSize = 0;

                    // The sum of outgoing sizes equals the packed sample size, because BuildLayout
                    // places symbols back to back.
                    foreach (TcIoTSymbol symInfo in Outgoing_SymbolStream.Symbols.Cast<TcIoTSymbol>())
                    {
                        sample_DataSize += (uint)symInfo.Size;
                    }

                    bool durationBreak = false;
                    long recordDuration = 0;
                    // Milliseconds become 100 ns ticks: 60000 ms gives 600,000,000. Zero or less
                    // means there is no limit.
                    if (Command.DurationInMs > 0)
                    {
                        recordDuration = TimeSpan.FromMilliseconds(Command.DurationInMs).Ticks;
                    }

                    // Reuse list
                    var newSamples = new List<TcIoTBinaryStreamSample>();
                    foreach (TcIoTBinaryStream binStream in ReadStreamsFromQueue(cancelTokenSource.Token))
                    {
                        // Info of cancellation
                        if (Status == RecordingState.RecordingCanceled)
                        {
                            // While a cancelled recording drains, the remaining queue count is
                            // logged at most once every 10 s.
                            if (lastClosingInfo_timestamp.AddSeconds(10).ToFileTime() < DateTime.Now.ToFileTime())
                            {
                                ASP_Logging.LogStorageInfo($"Recording [{Command.Alias} ({RecordDataGuid})] cancelled. Processing internal buffer before closing Recording | remaining Samples: {rawStreamQueue.Count}");
                                lastClosingInfo_timestamp = DateTime.Now;
                            }
                        }

                        // Each stream carries the hash of the SymbolInfo it was produced with. A
                        // mismatch must be resolved before its bytes can be read at the current
                        // offsets.
                        if (binStream.Header.GUID != ParentSymbolHash)
                        {
                            // A sample set with a new symbol hash arrived - adopt the new layout if possible.
                            if (!await TryAdoptSymbolChangeAsync(binStream.Header.GUID, cancelTokenSource.Token).ConfigureAwait(false))
                            {
                                // Only after a blob has started (init is false) is there anything
                                // to write and close.
                                if (!init)
                                {
                                    // Close blob before stopping; cancel-path handled below by CloseAndReleaseDataStorageItem
                                    if (DataStorageItem.CurrentBufferLength > 0)
                                    {
                                        await DataStorageItem.WriteToStore(cancelTokenSource.Token).ConfigureAwait(false);
                                    }
                                    DataStorageItem.CloseWritingBlob("Wrong Symbolhash received");
                                    init = true;
                                }
                                // Stop: the new symbol set can not be adopted.
                                releaseLiveStreamEvents();
                                writeCancelTokenSource.Cancel();
                                liveStreamClientCancelTokenSource.Cancel();
                                break;
                            }
                            // Refresh output sample size for the swapped layout.
                            sample_DataSize = 0;
                            foreach (TcIoTSymbol symInfo in Outgoing_SymbolStream.Symbols.Cast<TcIoTSymbol>())
                            {
                                sample_DataSize += (uint)symInfo.Size;
                            }
                        }

                        // Calculate Start Time
                        if (TimeLineExist)
                        {
                            var _sample = binStream.GetSample(0);
                            binStream_StartTime = GetTimeLine(_sample, binStream.Header.IsDcTime());
                        }
                        else
                        {
                            binStream_StartTime = binStream.StartTimestamp;
                        }

                        // During initialization StartTimeStamp a DateTime, which is not equal to ItemdedStartTiemstamp()
                        if (blob_StartTime == 0)
                        {
                            blob_StartTime = binStream_StartTime;
                        }

                        // Create InitialStartTimestamp from the first received sample
                        if (init)
                        {
                            InitialStartTimestamp = binStream_StartTime;
                            StatisticInfo.Start = DateTime.FromFileTime(InitialStartTimestamp);
                            // Setting the reference one cycle back makes the first CheckCycleTime
                            // predict exactly the stream start, so the check passes.
                            previousSample_Timestamp = InitialStartTimestamp - binStream.Header.CycleTime;
                            init = false;
                        }

                        // This is a single pass: every path ends in break except the cycle-time
                        // branch. Its continue re-runs the checks after the reference is reset, so
                        // the check then passes.
                        while (true)
                        {
                            // If copy error occur (samples are mix up), write remaining samples to store, then calculate start timestamp
                            if (!CheckCycleTime(binStream.Header.CycleTime, binStream_StartTime, previousSample_Timestamp) && !IsEventBased)
                            {
                                ASP_Logging.LogStorageDebug($"TwinCAT Analytics Storage Provider: CycleTime error at record {RecordDataGuid}; PackageStart:{binStream_StartTime} ; Previous Time:{previousSample_Timestamp} CycleTime:{binStream.Header.CycleTime}");
                                await DataStorageItem.WriteToStore(cancelTokenSource.Token).ConfigureAwait(false);
                                DataStorageItem.CloseWritingBlob("CycleTimeError");
                                previousSample_Timestamp = binStream_StartTime-binStream.Header.CycleTime;
                                blob_StartTime = binStream_StartTime;
                                continue;
                            }
                            // A stream without a start time is dropped whole.
                            if (binStream_StartTime == 0)
                            {
                                ASP_Logging.LogStorageDebug($"TwinCAT Analytics Storage Provider: No StartTimestamp at {RecordDataGuid}");
                                break;
                            }

                            // Sample processing
                            newSamples.Clear(); // Reuse list
                            for (int sac = 0; sac < binStream.SampleCount; sac++)
                            {
                                TcIoTStreamSample sample = binStream.GetSample(sac);
                                long _timeStamp = TimeLineExist ? GetTimeLine(sample, binStream.Header.IsDcTime()) : sample.Timestamp;

                                // Samples with a zero timestamp are not buffered, yet the cycle
                                // reference below still moves to them.
                                if (_timeStamp != 0)
                                {
                                    // Stream sample 
                                    using (TcIoTBinaryStreamSampleWriter sampleWriter = new TcIoTBinaryStreamSampleWriter(sample_DataSize))
                                    {
                                        sampleWriter.Timestamp = _timeStamp;

                                        // Setup sample Parameters
                                        foreach (TcIoTSymbol symInfo in Outgoing_SymbolStream.Symbols.Cast<TcIoTSymbol>())
                                        {
                                            // Outgoing symbols without an incoming mapping are
                                            // skipped.
                                            if (Incoming_SymbolOffsets.TryGetValue(symInfo.Name, out uint inOffset))
                                            {
                                                byte[] data_block = sample.GetValue(inOffset, symInfo.Size);

                                                // Overwrite existing Offset
                                                sampleWriter.Write(symInfo.Offset, data_block);
                                            }
                                        }
                                        sampleWriter.Flush();
                                        DataStorageItem.BufferStreamData(sampleWriter.Sample);
                                        // A copy is kept because the writer and its sample are
                                        // disposed at the end of the using block.
                                        newSamples.Add((TcIoTBinaryStreamSample)sampleWriter.Sample.Copy());
                                    }
                                }
                                previousSample_Timestamp = _timeStamp; // To test CycleTime
                                // Check duration after processing each sample
                                if (recordDuration > 0 && previousSample_Timestamp - InitialStartTimestamp >= recordDuration)
                                {
                                    durationBreak = true;
                                    break;
                                }
                            }

                            // Push sample callback
                            if (newSamples.Count > 0)
                            {
                                var sampleArray = newSamples.ToArray();
                                OnNewDataSampleBuffered(sampleArray);
                            }

                            // Duration break, stop recording.
                            if (durationBreak)
                            {
                                // Detaching the live stream ends intake. The outer loop then
                                // breaks, and the final write below still runs.
                                releaseLiveStreamEvents();
                                break;
                            }

                            // Write every MaxWriteLength samples (event based: every sample).
                            if (DataStorageItem.CurrentBufferLength >= DataStorageItem.MaxWriteLength || IsEventBased)
                            {
                                await DataStorageItem.WriteToStore(cancelTokenSource.Token).ConfigureAwait(false);
                                break;
                            }
                            else if (DataStorageItem.ShouldFlushByMinWritePeriod())
                            {
                                await DataStorageItem.WriteToStore(cancelTokenSource.Token).ConfigureAwait(false);
                                break;                                
                            }
                            break;
                        }

                        if (durationBreak)
                        {
                            break;
                        }
                    }

                    // Write remaining samples
                    await DataStorageItem.WriteToStore(cancelTokenSource.Token).ConfigureAwait(false);
                }
                else
                {
                    ASP_Logging.LogStorageWarning($"No data recorded on {Command.Alias} ({RecordDataGuid}), because no StorageConnection is available.");
                }
            }
            catch (OperationCanceledException)
            {
                LogCanceledWrite();
            }
            catch (Exception e)
            {
                ASP_Logging.LogStorageError($"Recording ({RecordDataGuid}): {e.Message}", e.StackTrace);
                Status = RecordingState.Error;
            }
            finally
            {
                // Teardown runs in this order: cancel, close the storage item, detach and
                // disconnect the store, reset statistics, then release an unadopted layout.
                // Nothing stays attached to the store when RecordingDone fires.
                cancelTokenSource?.Cancel();
                CloseAndReleaseDataStorageItem();

                // Release the storage connection explicitly.
                if (DataStore != null)
                {
                    DataStore.ConnectionEstablished -= OnStorageConnectionEstablished;
                    DataStore.ConnectionClosed -= OnStorageConnectionClosed;
                    DataStore.Disconnect();
                    DataStore = null;
                }

                // Zero the per-recording statistic.
                StatisticInfo.ReceivedData(0, true);

                // A layout swap may have finished building the next layout while this final write drained -
                // release that orphaned idle storage item too.
                ClosePendingLayoutIfAny();

                // An Error status is kept as it is. Every other ending is reported as
                // RecordingDone.
                if (Status != RecordingState.Error)
                {
                    string resultMsg = Command.RecorderAlias == "" ? "" : Command.RecorderAlias + " | ";
                    ASP_Logging.LogStorageOK($"Recording finished [{resultMsg}({RecordDataGuid})]");
                    Status = RecordingState.RecordingDone;
                }

                OnRecordingDone();
            }
        }

        /// <summary>
        /// Reads the timestamp of the timeline channel from a sample.
        /// </summary>
        /// <returns></returns>
        private long GetTimeLine(TcIoTStreamSample sample, bool isDcTime)
        {
            // The timeline channel holds an unsigned 64-bit time at TimeLineOffset. DC time is
            // converted to file time so that all timestamps share one base.
            long timestamp = (long)BitConverter.ToUInt64(sample.GetValue(TimeLineOffset, sizeof(UInt64)));

            if (isDcTime)
            {
                timestamp = TimeHelper.DcTimeToFileTime(timestamp);
            }

            return timestamp;
        }

        /// <summary>
        /// Captures the TMC <c>sym:attribute</c> entries of a stream symbol as
        /// (name,value) pairs for persistence. Returns null when the symbol
        /// carries no attributes.
        /// </summary>
        private List<System.Collections.Generic.KeyValuePair<string, string>> GetSymbolAttributes(IReadOnlyCollection<TcIoTSymbolAttribute> attributes)
        {
            // Returns null rather than an empty list when there are no attributes.
            if (attributes == null || attributes.Count == 0)
            {
                return null;
            }
            var result = new List<System.Collections.Generic.KeyValuePair<string, string>>();
            foreach (var attribute in attributes)
            {
                result.Add(new System.Collections.Generic.KeyValuePair<string, string>(attribute.Name, attribute.Value));
            }
            return result;
        }

        /// <summary>
        /// Get queued, inserting samples of cached streams. 
        /// </summary>
        /// <returns></returns>
        protected virtual IEnumerable<TcIoTBinaryStream> ReadStreamsFromQueue(CancellationToken cancellationToken)
        {
            // The first wait is unbounded. After a stream is yielded the wait becomes 5000 ms, and
            // if that expires with nothing new, the storage item updates its file metadata and the
            // wait goes back to unbounded. Metadata is therefore refreshed once per pause in the
            // data.
            int msTimeout = -1;

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (!dataReceived.Wait(msTimeout, cancellationToken))
                    {
                        DataStorageItem.UpdateFileMetadata();
                        msTimeout = -1;
                        continue;
                    }
                }
                catch
                {
                    // Cancellation makes Wait throw, and so does a disposed or nulled semaphore.
                    // Either one ends the main loop.
                    break;
                }

                // A release with nothing to dequeue simply loops back to wait.
                if (rawStreamQueue.TryDequeue(out TcIoTStream nextStream))
                {
                    yield return (TcIoTBinaryStream)nextStream;
                    msTimeout = 5000;
                }
            }

            // Cancellation received, but not all data was read
            while (rawStreamQueue.TryDequeue(out TcIoTStream nextStream, true))
            {
                yield return (TcIoTBinaryStream)nextStream;
            }
        }

        /// <summary>
        /// Test Cycle time
        /// </summary>
        /// <param name="cycleTime"></param>
        /// <param name="startTimestamp"></param>
        /// <param name="lastTimestamp"></param>
        /// <returns></returns>
        private bool CheckCycleTime(uint cycleTime, long startTimestamp, long lastTimestamp)
        {
            // Accepts the stream when the predicted time lies strictly within half a cycle of its
            // start. With cycle 100000 and previous 1,000,000, the prediction is 1,100,000, and
            // starts between 1,050,000 and 1,150,000 (exclusive) pass.
            long timestamp = lastTimestamp + cycleTime;
            return (startTimestamp - cycleTime / 2) < timestamp && timestamp < (startTimestamp + cycleTime / 2);
        }



        /// <summary>
        /// SymbolInfo from TcIoT Stream Client arrived.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BinLiveStreamClient_SymbolInfo_Receive(object sender, ITcIoTSymbolsEventArgs e)
        {
            try
            {
                // Runs on the communication thread and never blocks it. A rebuild is only
                // requested here, and it is adopted by the write task once data with the new hash
                // is dequeued. An Unchanged remap is not applied here: TryAdoptSymbolChangeAsync
                // redoes it for the first stream with the new hash.
                if (!e.EmptyData)
                {
                    ASP_Logging.LogStorageDebug($"TwinCAT Analytics StorageProvider: New SymbolInfo received...");
                    Guid newGuid = e.SymbolInfo.SymbolStream.Header.Hash;

                    // Already current, or a build for exactly this SymbolInfo is in flight: nothing to do.
                    if ((newGuid != ParentSymbolHash) && (newGuid != _pendingLayoutRequestHash))
                    {
                        // Symbolset mode re-maps subset offsets first - subset symbols may keep their
                        // names/sizes at shifted offsets. Resized symbols (or any change in Auto mode) = build.
                        SymbolRemapResult remapResult = TryRemapIncomingOffsets(e.SymbolInfo, out Dictionary<string, uint> newOffsets);
                        if (remapResult == SymbolRemapResult.Unchanged)
                        {
                            return;
                        }
                        // In Auto mode every other result leads to a rebuild. In Symbolset mode
                        // only a resize does, and a missing symbol stops the recording.
                        if ((Command.Mode == SymbolMode.All) || (remapResult == SymbolRemapResult.SymbolResized))
                        {
                            if (!_explicitStopRequested)
                            {
                                RequestLayoutRebuild(newGuid);
                            }
                        }
                        else
                        {
                            ASP_Logging.LogStorageError($"New SymbolInfo received for Record ({RecordDataGuid}). One or more configured Subset symbols are missing from the new SymbolInfo. Stopping recording.");
                            releaseLiveStreamEvents();
                            writeCancelTokenSource.Cancel();
                            liveStreamClientCancelTokenSource.Cancel();
                        }
                        return;
                    }
                }
                else
                {
                    ASP_Logging.LogStorageDebug($"[{Command.Topic} | ({Command.Alias}) | record: {RecordDataGuid}] Empty SymbolInfo received");
                }
            }
            catch (Exception a)
            {
                ASP_Logging.LogStorageError($"Error receiving Stream SymbolInfo at record {RecordDataGuid}: {a.Message}");
            }
        }

        /// <summary>
        /// Applies a layout adoption when the write thread encounters a sample set whose hash
        /// differs from <see cref="ParentSymbolHash"/>: either the prepared pending layout matches, or
        /// the new SymbolInfo is in-place remappable, or a rebuild is requested. Returns false if none applies.
        /// </summary>
        private async Task<bool> TryAdoptSymbolChangeAsync(Guid dataHash, CancellationToken cancellationToken)
        {
            // Three routes, tried in order: adopt a finished build for this hash, wait for a build
            // already requested for it, or remap in place. Failing those, request a build and
            // wait, or stop when a configured symbol is gone.
            LayoutBuildResult pending = _pendingLayout;
            if (pending?.Hash == dataHash)
            {
                await ApplyPendingLayoutAsync(_pendingLayout, cancellationToken).ConfigureAwait(false);
                _pendingLayout = null;
                _pendingLayoutRequestHash = Guid.Empty;
                return true;
            }

            // A build for this hash is already in flight - wait for it instead of cancelling.
            if (_pendingLayoutRequestHash == dataHash)
            {
                return await WaitForPendingLayoutAsync(dataHash, cancellationToken).ConfigureAwait(false);
            }

            // Remapped offsets fit the same symbol set -> adopt in place.
            TcIoTStream_Symbols symInfo = binLiveStreamClient?.SymbolInfo;
            Dictionary<string, uint> newOffsets = null;
            SymbolRemapResult remapResult = symInfo != null ? TryRemapIncomingOffsets(symInfo, out newOffsets) : SymbolRemapResult.SymbolMissing;
            // In-place adoption needs the client's current SymbolInfo to be the one the data was
            // produced with, otherwise the remapped offsets could belong to another layout.
            if (remapResult == SymbolRemapResult.Unchanged && symInfo.SymbolStream.Header.Hash == dataHash)
            {
                foreach (var kvp in newOffsets)
                {
                    Incoming_SymbolOffsets[kvp.Key] = kvp.Value;
                }
                if (TimeLineExist && newOffsets.TryGetValue(TimeLineChannel, out uint newTimelineOffset))
                {
                    TimeLineOffset = newTimelineOffset;
                }
                ParentSymbolHash = dataHash;
                ASP_Logging.LogStorageInfo($"New SymbolInfo received for Record ({RecordDataGuid}). Symbol set is unchanged - continuing recording with the updated symbol offsets.");
                return true;
            }

            // Auto mode, resized symbols or a SymbolInfo not yet matching the data hash -> rebuild the layout.
            // Missing symbols stop the recording.
            if ((Command.Mode == SymbolMode.All) || (remapResult == SymbolRemapResult.SymbolResized) || (remapResult == SymbolRemapResult.Unchanged))
            {
                RequestLayoutRebuild(dataHash);
                return await WaitForPendingLayoutAsync(dataHash, cancellationToken).ConfigureAwait(false);
            }

            ASP_Logging.LogStorageInfo($"New SymbolInfo received for Record ({RecordDataGuid}). One or more configured Subset symbols are missing from the new SymbolInfo. Stopping recording.");
            return false;
        }

        private async Task<bool> WaitForPendingLayoutAsync(Guid dataHash, CancellationToken cancellationToken)
        {
            // Polls every 20 ms until a build for dataHash is published, then adopts it. It gives
            // up on cancellation or when the request hash changes, for example after shutdown
            // clears it. Queued streams wait behind it the whole time.
            while (_pendingLayout?.Hash != dataHash)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }
                if (_pendingLayoutRequestHash != dataHash)
                {
                    return false;
                }

                try
                {
                    await Task.Delay(20, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }

            await ApplyPendingLayoutAsync(_pendingLayout, cancellationToken).ConfigureAwait(false);
            _pendingLayout = null;
            _pendingLayoutRequestHash = Guid.Empty;
            return true;
        }

        /// <summary>
        /// SymbolAdded is only produced in Auto mode.
        /// </summary>
        private enum SymbolRemapResult { Unchanged, SymbolMissing, SymbolResized, SymbolAdded }

        /// <summary>
        /// Re-maps the incoming sample offsets for a new SymbolInfo. Returns the
        /// offset map on success. Can not remap when a symbol is missing from the new
        /// SymbolInfo or was resized - that needs a new layout.
        /// </summary>
        private SymbolRemapResult TryRemapIncomingOffsets(ITcIoTStream_Symbols symbolInfo, out Dictionary<string, uint> newOffsets)
        {
            // Checks every name in the current incoming map, timeline included. The first missing
            // name returns SymbolMissing and the first size change returns SymbolResized, while
            // offsets alone may move. A 4-byte symbol moved from offset 8 to 16 remaps, but one
            // grown to 8 bytes needs a rebuild.
            newOffsets = new Dictionary<string, uint>();
            foreach (string name in Incoming_SymbolOffsets.Keys)
            {
                ITcIoTSymbol hitSymbol = symbolInfo.Symbols.FindSymbol(name, false);
                if (hitSymbol == null)
                {
                    return SymbolRemapResult.SymbolMissing; // symbol deleted or renamed
                }
                if (Incoming_SymbolSizes.TryGetValue(name, out int oldSize) && hitSymbol.Size != oldSize)
                {
                    return SymbolRemapResult.SymbolResized; // Shape changed - too risky to adopt without a rebuild
                }
                newOffsets[name] = hitSymbol.Offset;
            }
            // Auto mode records all symbols - a new SymbolInfo with additional symbols needs a full rebuild.
            if (Command.Mode == SymbolMode.All)
            {
                // Added symbols are only detected when the collection enumerates as TcIoTSymbol.
                if (symbolInfo.Symbols is IEnumerable<TcIoTSymbol> syms)
                {
                    foreach (TcIoTSymbol symbol in syms)
                    {
                        if (!Incoming_SymbolOffsets.ContainsKey(symbol.Name))
                        {
                            return SymbolRemapResult.SymbolAdded;
                        }
                    }
                }
            }

            return SymbolRemapResult.Unchanged;
        }

        /// <summary>
        /// Description Received
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void BinLiveStreamClient_Desc_Receive(object sender, ITcIoTStreamDescEventArgs args)
        {
            try
            {
                // If TcIoTClient is shared for multiple streams or devices, filter out descriptions without relation to this stream/device
                if (args == null || args.EmptyData || args.Description == null)
                {
                    return;
                }

                // After Init this compares with the SystemID in use, which is
                // Command.SourceSystemID when one was given.
                if (tcIoTStream_Desc != null && !string.Equals(args.Description.SystemID.ToString(), tcIoTStream_Desc.SystemID.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // With topic "Plant/Line1", notifications on "Plant/Line1" or "Plant/Line1/Desc"
                // pass and "Plant/Line10" does not. Without a topic or a notification there is no
                // filter.
                if (!string.IsNullOrEmpty(Command?.Topic) && !string.IsNullOrEmpty(args.Notification))
                {
                    string sessionMainTopicLocal = Command.Topic;
                    string notificationTopicLocal = args.Notification;
                    bool relatedNotificationLocal = notificationTopicLocal.Equals(sessionMainTopicLocal, StringComparison.OrdinalIgnoreCase)
                                                 || notificationTopicLocal.StartsWith(sessionMainTopicLocal + "/", StringComparison.OrdinalIgnoreCase)
                                                 || notificationTopicLocal.StartsWith(sessionMainTopicLocal + "\\", StringComparison.OrdinalIgnoreCase);
                    if (!relatedNotificationLocal)
                    {
                        return;
                    }
                }

                // The description is rebuilt from the payload, then runtime metadata and the
                // logger and stream properties are written again from it.
                tcIoTStream_Desc = new TcIoTStream_Desc(args.Description.RawData);
                UpdateRuntimeRecordingInfoFromLatestDescriptions();

                StoreLoggerProperties();
                StoreStreamProperties();                
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError($"Error receiving stream description at record {RecordDataGuid}: {ex.Message}");
            }
        }

        private void BinLiveStreamClient_DeviceDesc_Receive(object sender, ITcIoTDeviceDescEventArgs args)
        {
            try
            {
                // If TcIoTClient is shared for multiple streams or devices, filter out descriptions without relation to this stream/device
                if (args == null || args.EmptyData || args.Description == null)
                {
                    return;
                }
                if (!string.IsNullOrEmpty(Command?.Topic) && !string.IsNullOrEmpty(args.Notification))
                {
                    string sessionMainTopicLocal = Command.Topic;
                    string notificationTopicLocal = args.Notification;
                    bool relatedNotificationLocal = notificationTopicLocal.Equals(sessionMainTopicLocal, StringComparison.OrdinalIgnoreCase)
                                                 || notificationTopicLocal.StartsWith(sessionMainTopicLocal + "/", StringComparison.OrdinalIgnoreCase)
                                                 || notificationTopicLocal.StartsWith(sessionMainTopicLocal + "\\", StringComparison.OrdinalIgnoreCase);
                    if (!relatedNotificationLocal)
                    {
                        return;
                    }
                }

                tcIoTDevice_Desc = new TcIoTDevice_Desc(args.Description.RawData);
                // Runtime location and alias are refreshed only from an online device, while
                // device properties are stored either way.
                if (tcIoTDevice_Desc != null && tcIoTDevice_Desc.Online)
                {
                    UpdateRuntimeRecordingInfoFromLatestDescriptions();
                }
                StoreDeviceProperties();
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError($"Error receiving device description at record {RecordDataGuid}: {ex.Message}");
            }
        }

        private void UpdateRuntimeRecordingInfoFromLatestDescriptions()
        {
            try
            {
                if (DataStorageItem == null)
                {
                    return;
                }
                // Location from source metadata wins when it has an address or a non-zero
                // coordinate. Otherwise the device location is used, and if there is none, null is
                // passed.
                LocationInfo location = null;
                // APPSRC plugin metadata takes precedence over the discovered device location
                if (SourceMetadata != null && (!string.IsNullOrEmpty(SourceMetadata.Address) || SourceMetadata.Latitude != 0 || SourceMetadata.Longitude != 0))
                {
                    location = new LocationInfo(-1) { Address = SourceMetadata.Address, Latitude = SourceMetadata.Latitude, Longitude = SourceMetadata.Longitude };
                }
                else if (tcIoTDevice_Desc?.Location != null)
                {
                    location = new LocationInfo(-1)
                    {
                        Address = tcIoTDevice_Desc.Location.Address,
                        Latitude = tcIoTDevice_Desc.Location.DD_Latitude,
                        Longitude = tcIoTDevice_Desc.Location.DD_Longitude
                    };
                }

                // The device alias is preferred, and the command's source alias fills in when the
                // device has none.
                string sourceAlias = !string.IsNullOrEmpty(tcIoTDevice_Desc?.SystemIDAlias)
                    ? tcIoTDevice_Desc.SystemIDAlias
                    : Command?.SourceSystemIDAlias;

                DataStorageItem.ApplyRuntimeMetadataUpdate(sourceAlias, location);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageDebug($"Could not update runtime recording info from descriptions ({RecordDataGuid}): {ex.Message}");
            }
        }
        private void StoreLoggerProperties()
        {
            try
            {
                // Needs a positive RecordID. Source metadata wins when it is non-empty, otherwise
                // the stream description's logger properties are used. An empty set skips the
                // store call, and a copy is passed.
                if (DataStore == null || RecordID <= 0)
                {
                    return;
                }

                var props = SourceMetadata?.LoggerProperties != null && SourceMetadata.LoggerProperties.Count > 0
                    ? SourceMetadata.LoggerProperties
                    : tcIoTStream_Desc?.LoggerProps;
                if (props == null || props.Count == 0)
                {
                    return;
                }

                DataStore.SetLoggerPropertiesOfRecord(RecordID, new Dictionary<string, string>(props));
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageDebug($"Could not store logger properties for record ({RecordDataGuid}): {ex.Message}");
            }
        }

        private void StoreStreamProperties()
        {
            try
            {
                // Same rule as the logger properties, applied to stream properties.
                if (DataStore == null || RecordID <= 0)
                {
                    return;
                }

                var props = SourceMetadata?.StreamProperties != null && SourceMetadata.StreamProperties.Count > 0
                    ? SourceMetadata.StreamProperties
                    : tcIoTStream_Desc?.StreamProps;
                if (props == null || props.Count == 0)
                {
                    return;
                }

                DataStore.SetStreamPropertiesOfRecord(RecordID, new Dictionary<string, string>(props));
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageDebug($"Could not store stream properties for record ({RecordDataGuid}): {ex.Message}");
            }
        }

        private void StoreDeviceProperties()
        {
            try
            {
                // Stored per recording (HistoricalID) rather than per record. Only a null set is
                // skipped, so an empty device set is still written.
                if (DataStore == null)
                {
                    return;
                }

                long recordingID = DataStorageItem?.RecInfo_Status?.HistoricalRecordingInfo?.HistoricalID ?? -1;
                if (recordingID <= 0)
                {
                    return;
                }

                var props = SourceMetadata?.DeviceProperties != null && SourceMetadata.DeviceProperties.Count > 0
                    ? SourceMetadata.DeviceProperties
                    : tcIoTDevice_Desc?.DeviceProps;
                if (props == null)
                {
                    return;
                }

                DataStore.SetDevicePropertiesOfRecording(recordingID, new Dictionary<string, string>(props));
            }
            catch(Exception ex)
            {
                ASP_Logging.LogStorageDebug($"Could not store device properties for recording ({RecordDataGuid}): {ex.Message}");
            }            
        }

        /// <summary>
        /// Binary data received from data source (TcIoTClient.TcIoTBinaryStreamClient)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BinLiveStreamClient_Data_Bin_Receive(object sender, TcIoTBinaryDataEventArgs e)
        {
            try
            {
                // Runs on the communication thread and does no storage work: it filters, rearms
                // the timer, queues a copy of the payload and signals the writer.
                if (!e.EmptyData)
                {
                    // Samples are read before StartTimestamp is tested. Payloads without a
                    // positive start are ignored and not counted in the statistics.
                    e.Stream.Data.ReadStreamSamples(1);
                    if (e.Stream.Data.StartTimestamp > 0)
                    {
                        if (!IsEventBased)
                        {
                            Timer t = noDataReceivedTimer;
                            if (t != null)
                            {
                                // With a 10 ms cycle and 100 samples per payload, 10*100*5 = 5000
                                // ms. With 200 samples the interval is 10000 ms.
                                noDataReceivedTimerInterval = (int)Math.Max(5000L, StreamCycleTime * e.Stream.Data.Header.Samples * 5L); // At least 5 seconds have a waiting interval
                                t.Change(noDataReceivedTimerInterval, Timeout.Infinite);
                            }
                        }

                        // Queue raw stream if not full
                        TcIoTStreamQueue rawStreamQueue_local = rawStreamQueue;
                        SemaphoreSlim dataReceived_local = dataReceived;
                        if (rawStreamQueue_local == null || dataReceived_local == null)
                        {
                            // Init has not created the queue yet (or shut down) - drop the sample until it exists.
                            return;
                        }

                        // Hysteresis switch - stay "success"
                        if ((rawStreamQueue_local.Count < rawStreamQueue_local.SortCount * 10 || IsEventBased) && queueHyst == false)
                        {
                            if (writeToStore_Task != null)
                            {
                                // Running is reported only once a writer exists, and it never
                                // overrides Error or a stop in progress.
                                if ((Status != RecordingState.Error) && (Status != RecordingState.Stopping_ReceivingDataStopped))
                                {
                                    Status = RecordingState.Running;
                                }
                            }
                            // The payload is copied because it belongs to the client and is not
                            // kept after this callback.
                            rawStreamQueue_local.Enqueue(e.Stream.Data.Copy());

                            dataReceived_local.Release(); // Release post

                            // Update received end timestamp at most every 0.5 s.
                            if (e.Stream.Data.StartTimestamp - lastTimeUpdate_Event > 5000000)
                            {
                                long endTimestamp = TimeLineExist ? GetTimeLine(e.Stream.Data.LastSample,e.Stream.Data.Header.IsDcTime()) : e.Stream.Data.EndTimestamp;

                                if (Received_EndTimestamp < endTimestamp)
                                {
                                    Received_EndTimestamp = endTimestamp;
                                    lastTimeUpdate_Event = e.Stream.Data.StartTimestamp;
                                    TimestampUpdate?.Invoke(this, new TimeStampUpdateEventArgs(_Received_EndTimestamp));
                                }
                            }
                        }
                        else if (queueHyst == true)
                        {
                            Status = RecordingState.Running_QueueHyst;

                            // No data buffering, fast to slow hysteresis switch
                            if (rawStreamQueue_local.Count < rawStreamQueue_local.SortCount * 3)
                            {
                                queueHyst = false;
                            }
                        }
                        else
                        {
                            // Fast to slow - Hysteresis switch - Switch to error level
                            ASP_Logging.LogStorageWarning($"Binary Stream [{Command.Topic}] to fast. Can't write fast enough. Data lost at Record {Command.RecordDataKey}.");
                            // The payload that trips the switch is not queued either.
                            Status = RecordingState.Running_QueueHyst;

                            //  Hysteresis switch on
                            queueHyst = true;
                        }

                        // Add received data
                        StatisticInfo.ReceivedData(e.Data.Length);
                    }
                }
            }
            catch (Exception x)
            {
                ASP_Logging.LogStorageWarning($"RecordData-Error ({RecordDataGuid}), while receiving StreamingData: {x.Message}; Potential loss of data");
            }
        }

      

        private void Communication_Trace_Receive(object sender, ITcIoTTraceEventArgs e)
        {
            // Error and warning traces always go to the debug log. Other traces mentioning
            // senddata or a received notification are logged only with the matching debug flag.
            switch (e.TraceSeverity)
            {
                case IoTTraceSeverity.error:
                    ASP_Logging.LogStorageDebug($"MQTT Communication: [Error] (LiveStreamClient: {RecordDataGuid}) {e.Message}");
                    break;

                case IoTTraceSeverity.warning:
                    ASP_Logging.LogStorageDebug($"MQTT Communication: [Warning] (LiveStreamClient: {RecordDataGuid}) {e.Message}");
                    break;

                default:
                        if((e.Message.ToLower().Contains("senddata")|| e.Message.ToLower().Contains("senddataasync")))
                    {
                        if (!debugLogMode.HasFlag(ProviderSetting.DebugLogmodes.SenddataEvents))
                        {
                            break;
                        }
                    }
                    if ((e.Message.ToLower().Contains("notification received")))
                    {
                        if (!debugLogMode.HasFlag(ProviderSetting.DebugLogmodes.NotificationEvents))
                        {
                            break;
                        }
                    }
                        ASP_Logging.LogStorageDebug($"MQTT Communication: [Info] (LiveStreamClient: {RecordDataGuid}) {e.Message}");
                    break;
            }
        }

        private void BinLiveStreamClient_Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogStorageInfo($"Recording [{Command.Alias} ({RecordDataGuid})] => LiveStreamClient Connection Established");
        }

        private void BinLiveStreamClient_Communication_ConnectionClosed(object sender, EventArgs e)
        {
            ASP_Logging.LogStorageWarning($"Recording [{Command.Alias} ({RecordDataGuid})] => LiveStreamClient Connection Closed.");
            ASP_Logging.LogStorageDebug($"Recording [{Command.Alias} ({RecordDataGuid})] => LiveStreamClient Connection Closed. {ASP_Logging.GetThreadPoolStatus()}");

            lock (_reconnectLock)
            {
                // Single-flight guard: only one reconnect loop at a time.
                if (reconnectTask == null || reconnectTask.IsCompleted)
                {
                    // Started with the live token, so a token that is already cancelled keeps the
                    // loop from starting.
                    reconnectTask = Task.Run<int>(TryReconnect, liveStreamClientCancelTokenSource.Token);
                }
            }
        }

        private async Task<int> TryReconnect()
        {
            // Retries once per second until ReConnectAsync returns 0 or the live token is
            // cancelled, in which case it returns -1. Other exceptions are logged and retried
            // after the same delay.
            ASP_Logging.LogStorageWarning($"Recording [{Command.Alias} ({RecordDataGuid})] => Trying to reconnect LiveStreamClient");
            while (!liveStreamClientCancelTokenSource.IsCancellationRequested)
            {
                try
                {
                    if (binLiveStreamClient.Communication != null)
                    {
                        var res = await binLiveStreamClient.Communication.ReConnectAsync(true).ConfigureAwait(false);
                        if (res == 0)
                        {
                            ASP_Logging.LogStorageInfo($"Successfully reconnected to LiveStreamClient. Continue Recording of [{Command.Alias} ({RecordDataGuid})]");
                            return res;
                        }

                        ASP_Logging.LogStorageDebug($"Reconnect Result:{res} at record ({RecordDataGuid}) - Retrying...");
                    }

                    await Task.Delay(1000, liveStreamClientCancelTokenSource.Token).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception e)
                {
                    ASP_Logging.LogStorageDebug($"Try Reconnect Exception at record ({RecordDataGuid}): {e.Message}");
                    try { await Task.Delay(1000, liveStreamClientCancelTokenSource.Token).ConfigureAwait(false); } catch { break; }
                }
            }
            return -1;
        }

        protected void OnRecordingDone()
        {
            // Once-only: RecordingDone can be raised from several paths (kill, completion, init failure).
            if (Interlocked.CompareExchange(ref _recordingDoneRaised, 1, 0) == 0)
            {
                RecordingDone?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 0 until RecordingDone has been raised, then 1.
        /// </summary>
        private int _recordingDoneRaised;

        /// <summary>
        /// No Data Received 
        /// </summary>
        /// <param name="state"></param>
        private void OnNoDataReceivedTimer(object state)
        {
            // The timer fires only if no payload pushed it out in time. It moves a running
            // recording to WaitingForData, and the next queued payload sets Running again.
            if (noDataReceivedTimer_Disposed)
            {
                return;
            }
            if ((Status == RecordingState.Running) || (Status == RecordingState.Running_QueueHyst))
            {
                Status = RecordingState.WaitingForData;
                if (!IsEventBased)
                {
                    ASP_Logging.LogStorageWarning($"Waiting for StreamData at Record '{RecordName}' [{RecordingName}] ({RecordDataGuid})");
                }
            }
        }

        /// <summary>
        /// Invoked when the storage connection is established. Starts the recording
        /// to wait for available storage connection.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="evt"></param>
        private void OnStorageConnectionEstablished(object sender, EventArgs evt)
        {
            // The handler removes itself first, so each storage outage leads to one start attempt.
            DataStore.ConnectionEstablished -= OnStorageConnectionEstablished;
            startRecording();
        }

        private void startRecording()
        {
            // Starts a writer from the initial states, and restarts one from overload, waiting or
            // error. It never starts one while running, stopping or finished. A new task starts
            // only if none exists or the previous one ran to completion, and each gets a fresh
            // write token.
            bool startWriter = false;
            switch (Status)
            {
                case RecordingState.Not_Initialized:
                case RecordingState.Initializing:
                    ASP_Logging.LogStorageInfo($"Start Recording ({RecordDataGuid}) of [{Command.Topic}] | ({Command.RecorderAlias}) | {{{Command.RecordName}}}");
                    startWriter = true;
                    break;
                case RecordingState.Running_QueueHyst:
                case RecordingState.WaitingForData:
                case RecordingState.Error:
                    ASP_Logging.LogStorageInfo($"Continue Recording ({RecordDataGuid}) of [{Command.Topic}] | ({Command.RecorderAlias}) | {{{Command.RecordName}}}");
                    startWriter = true;
                    break;
                case RecordingState.Stopping_ReceivingDataStopped:
                case RecordingState.Running:
                case RecordingState.RecordingCanceled:
                case RecordingState.RecordingDone:
                    startWriter = false;
                    break;
            }

            if ((startWriter) && (DataStorageItem != null))
            {
                if ((writeToStore_Task == null) || (writeToStore_Task.Status == TaskStatus.RanToCompletion))
                {

                    Status = RecordingState.WaitingForData;
                    StatisticInfo.Start = DateTime.Now;
                    StatisticInfo.Topic = Command.Topic;
                    // Provisional start time. The write task replaces it with the first stream's
                    // timestamp.
                    InitialStartTimestamp = StatisticInfo.Start.ToFileTime();
                    writeCancelTokenSource = new CancellationTokenSource();
                    // Start writing data to store in thread
                    writeToStore_Task = Task.Run(() => WriteToDataStore(writeCancelTokenSource));
                }
            }
        }

        /// <summary>
        /// Store connection closed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="evt"></param>
        private void OnStorageConnectionClosed(object sender, ConnectionClosed_EventArg evt)
        {
            // Disconnected is treated as final: the recording is closed and reported done. Any
            // other status re-registers the established handler, where remove-then-add keeps a
            // single subscription, and startRecording runs when the store comes back.
            if (DataStore.StorageStatus == eStorageStatus.Disconnected)
            {
                // Connection error is unrecoverable, shutdown this recording.
                Close();
                OnRecordingDone();
                return;
            }

            DataStore.ConnectionEstablished -= OnStorageConnectionEstablished;
            DataStore.ConnectionEstablished += OnStorageConnectionEstablished;
            // Do Nothing, until DataStore available again.
        }

        /// <summary>
        /// Forwards reference of <see cref="TcIoTBinaryStreamSample"/> of each inserted data query from input to buffer from stream.
        /// </summary>
        /// <param name="samples"></param>
        protected void OnNewDataSampleBuffered(TcIoTStreamSample[] samples)
        {
            RecordingBufferSample?.Invoke(this, new BinaryStreamSampleArgs(samples));
        }

        /// <summary>
        /// Event which is raised when new <see cref="TcIoTBinaryStreamSample"/>  are queued in the buffer internally.
        /// </summary>
        public event EventHandler<BinaryStreamSampleArgs> RecordingBufferSample;

        internal TcIoTBinaryStreamSample[] GetBufferDataSamples()
        {
            // Returns an empty array while no storage item exists.
            if (DataStorageItem != null)
            {
                return DataStorageItem.GetBufferDataSamples();
            }
            return Array.Empty<TcIoTBinaryStreamSample>();
        }

        internal void SendBufferDataSamples()
        {
            // Re-emits the samples currently buffered in the storage item through
            // RecordingBufferSample.
            TcIoTStreamSample[] samples = GetBufferDataSamples();
            OnNewDataSampleBuffered(samples);
        }
    }
}
