/*
 * Records one live binary data stream into a storage item. Start queues Run, which awaits Init and
 * then startRecording. Init waits until the stream's device, symbol info and description are
 * present, builds a packed outgoing symbol layout from the selected symbols, and opens the store
 * and storage item. BinLiveStreamClient_Data_Bin_Receive then enqueues copies of incoming frames
 * into rawStreamQueue and releases the dataReceived semaphore once per frame. WriteToDataStore
 * consumes that queue on its own task, remaps each sample into the outgoing layout and buffers and
 * flushes it to the storage item. Stop, symbol-hash changes and storage or connection events drive
 * the Status transitions and the final RecordingDone event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using TwinCAT.Analytics.StorageProvider.ASP_Settings;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Storage.DataHub;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.Helper;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.MQTT;
using Timer = System.Timers.Timer;

namespace TwinCAT.Analytics.StorageProvider.Storage.Process
{
    /// <summary>
    /// One recording session for one command. Status, StartTimestamp and Received_EndTimestamp are
    /// written from the receive handler, the writer task and timer callbacks, so they can change
    /// while a caller reads them.
    /// </summary>
    public class RecordDataProcess
    {
        /// <summary>
        /// Backing field for Status. Only the Status setter assigns it, so every real change raises
        /// StatusUpdate.
        /// </summary>
        private ASP_Enum.RecordingState _Status;
        private IDataStore DataStore;
        private IDataStorageItem DataStorageItem;
        public event EventHandler<StatusUpdateEventArgs> StatusUpdate;
        /// <summary>
        /// Raises StatusUpdate only when the value actually changes. The event args carry no data,
        /// so listeners read Status themselves.
        /// </summary>
        public ASP_Enum.RecordingState Status
        {
            get { return _Status; }
            private set
            {
                if (value != _Status)
                {
                    _Status = value;
                    StatusUpdate?.Invoke(this, new StatusUpdateEventArgs());
                }
            }
        }
        public long RecordID { get; private set; }
        /// <summary>
        /// Prefers the record name held by the storage item once Init has created it. Before that
        /// it uses the command's name, and an empty string if there is no command.
        /// </summary>
        public string RecordName
        {
            get
            {
                return DataStorageItem == null ? Command == null ? "" : Command.RecordName : ((RecordInfo)DataStorageItem.RecInfo_Status)?.RecordName;
            }
        }
        /// <summary>
        /// Before Init this is an empty Guid. After Init it is the hash of the outgoing layout,
        /// because Init overwrites tcIoTStream_Desc.Layout with the hash of the packed symbol set.
        /// </summary>
        public Guid SymbolLayout
        {
            get
            {
                return tcIoTStream_Desc == null ? new Guid() : tcIoTStream_Desc.Layout;
            }
        }

        public RecordingStatisticInfo StatisticInfo { get; }

        public ITcIoTCommunication Communication { get; }

        public TcIoTAlySPRecordData_Cmd Command { get; private set; }

        public Guid RecordDataGuid { get; private set; }

        public long StartTimestamp { get; private set; }

        /// <summary>
        /// Holds the newest end timestamp seen by the receive handler. That handler only ever
        /// raises it, so the value never goes backwards.
        /// </summary>
        public long Received_EndTimestamp
        {
            get { return _Received_EndTimestamp; }
            private set
            {
                if (value != _Received_EndTimestamp)
                {
                    _Received_EndTimestamp = value;
                }
            }
        }

        /// <summary>
        /// Set by Init when the stream description marks the stream as event based. It disables the
        /// cycle-time gap check, the no-data timer start and the queue limit.
        /// </summary>
        public bool IsEventBased { get; private set; }

        /// <summary>
        /// Stream cycle time in the same unit as the timer intervals. Init falls back to 10 when
        /// the description gives a value below 10000 ticks.
        /// </summary>
        public int StreamCycleTime { get; private set; }

        public event EventHandler<TimeStampUpdateEventArgs> TimestampUpdate;

        /// <summary>
        /// Maps each incoming symbol name to its byte offset in the live stream's samples. The
        /// writer looks up outgoing symbols here by name. An outgoing symbol without an entry is
        /// not copied.
        /// </summary>
        private Dictionary<string, uint> Incoming_SymbolOffsets = new Dictionary<string, uint>();

        /// <summary>
        /// Packed layout of the recorded symbols, built in Init. The writer sizes and fills each
        /// outgoing sample from it.
        /// </summary>
        private TcIoTSymbolStream Outgoing_SymbolStream { get; set; }
        /// <summary>
        /// Shared with rawStreamQueue as its lock object.
        /// </summary>
        private readonly object dataLock = new object();

        private TcIoTBinaryStreamClient binLiveStreamClient;
        private TcIoTStream_Desc tcIoTStream_Desc;
        private TcIoTDevice_Desc tcIoTDevice_Desc;
        /// <summary>
        /// Counts queued frames. It is released once per enqueue and waited on once per dequeue
        /// attempt in ReadStreamsFromQueue.
        /// </summary>
        private SemaphoreSlim dataReceived;

        private TcIoTStreamQueue rawStreamQueue;

        private MemoryStream WriteStream;

        /// <summary>
        /// True when the live stream has a symbol named "_Timeline". Its 8-byte value then replaces
        /// the stream's own sample timestamps everywhere.
        /// </summary>
        private bool TimeLineExist;
        private uint TimeLineOffset;
        private const string TimeLineChannel = "_Timeline";

        /// <summary>
        /// Set when the queue hit its upper limit. Frames are dropped until the queue falls below
        /// the lower limit, so recording does not flap at the boundary.
        /// </summary>
        private bool queueHyst;
        /// <summary>
        /// One-shot timer that is re-armed by each received frame. It fires only after a silence
        /// longer than its interval.
        /// </summary>
        private Timer noDataReceivedTimer;

        /// <summary>
        /// Cancels the writer's queue loop and, because startRecording hands the same source to the
        /// ring-buffer loop, that loop too. startRecording replaces it each time it starts a
        /// writer.
        /// </summary>
        private CancellationTokenSource writeCancelTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Cancels the Init wait loop, reconnect attempts and delays. Init recreates it at the
        /// start of every initialization.
        /// </summary>
        private CancellationTokenSource liveStreamClientCancelTokenSource = new CancellationTokenSource();
        private long _Received_EndTimestamp;
        /// <summary>
        /// Received_EndTimestamp at the last TimestampUpdate event. It throttles that event.
        /// </summary>
        private long lastTimeUpdate_Event;
        /// <summary>
        /// Header hash of the symbol info seen at Init. Streams and later symbol infos whose hash
        /// differs are treated as a different layout.
        /// </summary>
        private Guid ParentSymbolHash = Guid.Empty;

        private Task reconnectTask;
        private Task writeToStore_Task;
        private Task ringbuffer_Task;

        /// <summary>
        /// Only stores its arguments. No connection or stream work happens until Start.
        /// </summary>
        public RecordDataProcess(ITcIoTCommunication com, IDataStore store, TcIoTAlySPRecordData_Cmd cmd, Guid recordDataGuid)
        {
            Communication = com;
            DataStore = store;
            Command = cmd;

            WriteStream = new MemoryStream();

            RecordDataGuid = recordDataGuid;

            StatisticInfo = new RecordingStatisticInfo();
        }

        /// <summary>
        /// Pairs a byte offset with a length.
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
        /// Returns true at once. The actual work runs on the thread pool, and its outcome is
        /// reported only through Status and RecordingDone. If Stop already ran, it marks the
        /// session Cancelled and raises RecordingDone without initializing.
        /// </summary>
        public bool Start()
        {
            Task.Run(() =>
            {
                if (!writeCancelTokenSource.IsCancellationRequested)
                {
                    Run();
                }
                else
                {
                    Status = ASP_Enum.RecordingState.Cancelled;
                    OnRecordingDone();
                }
            });

            return true;
        }

        /// <summary>
        /// Cancels both token sources first, so Init's waits and the writer's queue wait both end.
        /// RecordingDone is raised here only when no writer is running or the storage item has a
        /// connection error. Otherwise the writer is left to drain the queue, and its finally block
        /// raises RecordingDone.
        /// </summary>
        public void Stop()
        {
            writeCancelTokenSource.Cancel();
            liveStreamClientCancelTokenSource.Cancel();

            Status = ASP_Enum.RecordingState.Cancelled;

            if (DataStorageItem == null || DataStorageItem.bConnectionError || writeToStore_Task == null || writeToStore_Task.IsCompleted)
            {
                OnRecordingDone();
            }
            else
            {
                // Unsubscribing stops new frames while the running writer keeps draining what is
                // already queued.
                releaseLiveStreamEvents();
            }
        }

        /// <summary>
        /// Tears down the client, queue, storage item and store in that order, detaching the store
        /// event handlers before disconnecting. Each member is nulled after release, so a second
        /// call skips what is already gone.
        /// </summary>
        public void Close()
        {
            releaseLiveStreamEvents();
            binLiveStreamClient?.Dispose();

            if (rawStreamQueue != null)
            {
                rawStreamQueue.Clear();
                rawStreamQueue.Dispose();
                rawStreamQueue = null;
            }

            if (DataStorageItem != null)
            {
                DataStorageItem.Close();
                DataStorageItem = null;
            }

            if (DataStore != null)
            {
                DataStore.ConnectionEstablished -= OnStorageConnectionEstablished;
                DataStore.ConnectionClosed -= OnStorageConnectionClosed;
                DataStore.Disconnect();
                DataStore = null;
            }

            // Reports a zero-length receive with the flag set to the statistics, as the writer's
            // finally block also does.
            StatisticInfo.ReceivedData(0, true);
        }

        /// <summary>
        /// Detaches every live-stream handler and the no-data timer. It sets Status to
        /// ConnectionError whenever a client exists, and WriteToDataStore uses that status to log
        /// drain progress. Errors are only logged, so callers can use it during shutdown without a
        /// try block.
        /// </summary>
        private void releaseLiveStreamEvents()
        {
            try
            {
                if (binLiveStreamClient != null)
                {
                    binLiveStreamClient.DeleteDataNotification();
                    binLiveStreamClient.Data_Bin_Receive -= BinLiveStreamClient_Data_Bin_Receive;
                    binLiveStreamClient.SymbolInfo_Receive -= BinLiveStreamClient_SymbolInfo_Receive;
                    if (binLiveStreamClient.Communication != null)
                    {
                        binLiveStreamClient.Communication.ConnectionClosed -= BinLiveStreamClient_Communication_ConnectionClosed;
                    }
                    Status = ASP_Enum.RecordingState.ConnectionError;
                }

                if (noDataReceivedTimer != null)
                {
                    noDataReceivedTimer.Stop();
                    noDataReceivedTimer.Elapsed -= OnNoDataReceivedTimer;
                    noDataReceivedTimer.Close();
                    noDataReceivedTimer.Dispose();
                }
            }
            catch (Exception e)
            {
                ASP_Logging.LogStorageWarning("Error releasing LiveStreamEvents: " + e.Message);
            }
        }

        /// <summary>
        /// Creates a fresh client for the command's topic and succeeds only when the device
        /// description exists and is online and both symbol info and stream description are
        /// present. On failure it disposes the client and returns false. logMsg is false in the
        /// retry loop, so only the first failure is logged.
        /// </summary>
        private bool LiveStreamCheck(bool logMsg)
        {
            try
            {
                binLiveStreamClient = new TcIoTBinaryStreamClient
                {
                    MainTopic = Command.Topic
                };

                binLiveStreamClient.Init(Communication);
                if (binLiveStreamClient.DeviceDescription != null)
                {
                    if (!binLiveStreamClient.DeviceDescription.Online)
                    {
                        throw new Exception("Logger Device not online.");
                    }
                }
                else
                {
                    throw new Exception("No DeviceDesc found at " + binLiveStreamClient.MainTopic);
                }
                if (binLiveStreamClient.SymbolInfo == null)
                {
                    throw new Exception("No SymbolInfo found at " + binLiveStreamClient.MainTopic);
                }
                if (binLiveStreamClient.Description == null)
                {
                    throw new Exception("No Description found at " + binLiveStreamClient.MainTopic);
                }

                return true;
            }
            catch (Exception e)
            {
                if (logMsg)
                {
                    if (Communication is TcIoTCommunication_MQTT comMQTT)
                    {
                        ASP_Logging.LogStorageWarning($"LiveStreamCheck for Recording {RecordDataGuid} on Broker {comMQTT.Settings.Broker}: {e.Message}");
                    }
                    else
                    {
                        ASP_Logging.LogStorageWarning($"LiveStreamCheck for Recording {RecordDataGuid} on Communication {Command.SubBroker}: {e.Message}");
                    }
                }

                binLiveStreamClient?.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Returns false rather than throwing. A cancelled wait is logged as a warning. Any other
        /// failure sets Status to Error and cancels both token sources, so a later Start or writer
        /// sees cancellation. Run then raises RecordingDone for either false result.
        /// </summary>
        private async Task<bool> Init()
        {
            try
            {
                Status = ASP_Enum.RecordingState.Initialize;
                // A fresh source is needed because Stop or an earlier failed Init may have
                // cancelled the previous one.
                liveStreamClientCancelTokenSource = new CancellationTokenSource();

                if (!LiveStreamCheck(true))
                {
                    ASP_Logging.LogStorageInfo($"Waiting for LiveStream Info for Record: {RecordDataGuid}. Stop Recording to cancel the await.");
                    // Polls every 3 seconds. Cancelling the token makes Task.Delay throw
                    // TaskCanceledException, which the first catch turns into a false result.
                    await Task.Delay(3000, liveStreamClientCancelTokenSource.Token);
                    while (!LiveStreamCheck(false) && !liveStreamClientCancelTokenSource.IsCancellationRequested)
                    {
                        await Task.Delay(3000, liveStreamClientCancelTokenSource.Token);
                    }

                    if (liveStreamClientCancelTokenSource.IsCancellationRequested)
                    {
                        return false;
                    }
                }

                tcIoTStream_Desc = new TcIoTStream_Desc(binLiveStreamClient.Description.RawData);
                tcIoTDevice_Desc = new TcIoTDevice_Desc(binLiveStreamClient.DeviceDescription.RawData);

                if (binLiveStreamClient.SymbolInfo.Symbols != null)
                {
                    // Streams are later accepted only when their header GUID equals this hash.
                    ParentSymbolHash = binLiveStreamClient.SymbolInfo.SymbolStream.Header.Hash;
                }
                else
                {
                    throw new Exception("No Symbols available in SymbolInfo.");
                }
                Incoming_SymbolOffsets.Clear();

                // Every symbol added to the factory gets a packed offset that starts at 0 and
                // grows by each symbol's size. The incoming offsets are kept separately in
                // Incoming_SymbolOffsets.
                using (TcIoTSymbolFactory symbolFactory = new TcIoTSymbolFactory(ASPDefinitions.TcBaseTypes_tmc, false))
                {
                    uint offset = 0;

                    // AllOnline records every live symbol except the timeline. The timeline's
                    // offset is still kept, so GetTimeLine can read it, but it is not part of the
                    // outgoing layout.
                    if (Command.Mode == ASP_Enum.SymbolMode.AllOnline)
                    {
                        foreach (TcIoTSymbol symbol in binLiveStreamClient.SymbolInfo.Symbols)
                        {
                            if (symbol.Name == TimeLineChannel)
                            {
                                TimeLineExist = true;
                                TimeLineOffset = symbol.Offset;
                            }
                            else
                            {
                                _ = symbolFactory.AddNewSymbol(symbol, 0, offset, "", GetSymbolAttributes(symbol.Attributes));
                                offset += (uint)symbol.Size;
                            }
                            Incoming_SymbolOffsets.Add(symbol.Name, symbol.Offset);
                        }
                    }
                    else
                    {
                        //Search for existing Timeline
                        TcIoTSymbol timeSymbol = binLiveStreamClient.SymbolInfo.Symbols.FindSymbol(TimeLineChannel);
                        // In selective mode the timeline is mapped for timestamp reading even when
                        // the command does not select it.
                        if (timeSymbol != null)
                        {
                            TimeLineExist = true;
                            TimeLineOffset = timeSymbol.Offset;
                            Incoming_SymbolOffsets.Add(timeSymbol.Name, timeSymbol.Offset);
                        }

                        bool doubleSymbols = false;
                        foreach (HistoricalSymbol aySymInfo in Command.Symbols)
                        {
                            if (binLiveStreamClient.SymbolInfo != null && binLiveStreamClient.SymbolInfo.Symbols != null)
                            {
                                TcIoTSymbol livesymbol = binLiveStreamClient.SymbolInfo.Symbols.FindSymbol(aySymInfo.Name);
                                if (livesymbol != null)
                                {
                                    var lineagename = livesymbol.Name;

                                    var parentSelected = false;
                                    // Walks up the symbol's ancestry by cutting at the last '[' or
                                    // '.'. For "A.B[2]" it checks "A.B" and then "A". If any
                                    // ancestor is itself selected, the child is skipped, because
                                    // its bytes are already inside the ancestor's range.
                                    while (new[] { '[', '.' }.Any(lineagename.Contains))
                                    {
                                        lineagename = lineagename.Substring(0, lineagename.LastIndexOfAny(new char[] { '[', '.' }));
                                        if (Command.Symbols.Where(s => s.Name == lineagename).Any())
                                        {
                                            parentSelected = true;
                                            doubleSymbols = true;
                                            break;
                                        }

                                        // The ancestry walk can be cut short by a Stop. The
                                        // resulting OperationCanceledException is caught by the
                                        // general handler and fails Init.
                                        writeCancelTokenSource.Token.ThrowIfCancellationRequested();
                                    }

                                    if (parentSelected)
                                    {
                                        continue;
                                    }

                                    _ = symbolFactory.AddNewSymbol(livesymbol, 0, offset, "", GetSymbolAttributes(livesymbol.Attributes));
                                    // When the command selects the timeline itself, it is already
                                    // mapped above. Adding it again would make Dictionary.Add
                                    // throw on the duplicate key.
                                    if (!TimeLineExist || aySymInfo.Name != TimeLineChannel)
                                    {
                                        Incoming_SymbolOffsets.Add(livesymbol.Name, livesymbol.Offset);
                                    }
                                    offset += (uint)livesymbol.Size;
                                    ASP_Logging.LogStorageDebug($"TwinCAT Analytics StorageProvider: Symbol from Command found: {aySymInfo.Name} Offset:{offset}", "");

                                }
                                else
                                {
                                    // A selected symbol missing from the live stream fails the
                                    // whole Init. No partial recording is started.
                                    throw new Exception("Symbol not found: " + aySymInfo.Name);
                                }
                            }
                        }

                        if (doubleSymbols)
                        {
                            ASP_Logging.LogStorageWarning("Recording Command '" + Command.Alias + "' has duplicate Subsymbols. Recording will start without duplicates.");
                        }
                    }

                    // The factory's raw bytes become the outgoing symbol stream. Its hash and
                    // current sample size replace the layout and data size in the stream
                    // description stored with the record.
                    byte[] buffer = symbolFactory.GetRawBytes(out Guid hash);

                    Outgoing_SymbolStream = new TcIoTSymbolStream(buffer);
                    tcIoTStream_Desc.Layout = hash;
                    tcIoTStream_Desc.DataSize = symbolFactory.CurrentSampleSize;
                }

                // Dividing by 10000 gives the interval unit used by the timers. For example, a
                // CycleTime of 100000 gives 10.
                StreamCycleTime = (int)(tcIoTStream_Desc.CycleTime / 10000);
                if (StreamCycleTime <= 0)
                {
                    StreamCycleTime = 10;
                }

                // For example, StreamCycleTime 10 gives max(50, 5000) = 5000. Only cycle times
                // above 1000 lengthen the first interval. AutoReset false makes the timer fire
                // once per silence.
                noDataReceivedTimer = new Timer(Math.Max(5 * StreamCycleTime, 5000))
                {
                    AutoReset = false
                };
                noDataReceivedTimer.Elapsed += OnNoDataReceivedTimer;

                // Queue sort depth. It defaults to 10, is 0 for event-based streams, and otherwise
                // is 1000000 divided by the cycle time with a floor of 2. For example, a CycleTime
                // of 10000 gives 100 and one of 2000000 gives 0, raised to 2. The receive handler
                // derives its overflow limits from this value.
                int sortCount = 10;
                if (tcIoTStream_Desc.IsEvtBsdStream)
                {
                    sortCount = 0;
                    IsEventBased = true;
                }
                else if (tcIoTStream_Desc.CycleTime > 0)
                {
                    try
                    {
                        sortCount = 1000000 / (int)tcIoTStream_Desc.CycleTime;
                    }
                    catch (Exception e)
                    {
                        ASP_Logging.LogStorageDebug("Calculate Queue SortCount failed - " + e.Message, "");
                    }
                    sortCount = Math.Max(2, sortCount);
                }

                if (rawStreamQueue != null)
                {
                    rawStreamQueue.Clear();
                    rawStreamQueue.Dispose();

                }
                rawStreamQueue = new TcIoTStreamQueue(dataLock)
                {
                    SortCount = sortCount
                };

                // The semaphore survives re-initialization, so counts released for frames of an
                // earlier run stay pending.
                if (dataReceived == null)
                {
                    dataReceived = new SemaphoreSlim(0);
                }

                DataStore.ConnectionClosed += OnStorageConnectionClosed;

                DataStore.Connect(false, "");
                // Rejects unsupported ring-buffer types before any storage item is created.
                if (!DataStore.CheckRingbufferSupport(Command.RingBuffer))
                {
                    throw new Exception("Ringbuffer " + Command.RingBuffer.ToString() + " not supported by storage. Please change ringbuffer type and start again.");
                }

                // A source system ID in the command overrides the stream's own. Its alias is
                // applied only when both are given.
                if (Command.SourceSystemID != Guid.Empty)
                {
                    tcIoTStream_Desc.SystemID = Command.SourceSystemID;
                    if (!string.IsNullOrEmpty(Command.SourceSystemIDAlias))
                    {
                        tcIoTDevice_Desc.SystemIDAlias = Command.SourceSystemIDAlias;
                    }
                }
                DataStorageItem = DataStore.InitializeNewStorageItem(Command.Topic, Command.Alias, Command.RecordName, tcIoTDevice_Desc, tcIoTStream_Desc, Outgoing_SymbolStream);

                if (DataStorageItem == null)
                {
                    throw new Exception("Storage Source could not be initialized.");
                }

                RecordID = ((RecordInfo)DataStorageItem.RecInfo_Status).RecordID;

                // Handlers are attached only after the storage item exists, so frames are never
                // queued without a target to write them to.
                binLiveStreamClient.SymbolInfo_Receive += BinLiveStreamClient_SymbolInfo_Receive;
                binLiveStreamClient.Data_Bin_Receive += BinLiveStreamClient_Data_Bin_Receive;
                binLiveStreamClient.Communication.ConnectionClosed += BinLiveStreamClient_Communication_ConnectionClosed;
                binLiveStreamClient.AddDataNotification();

                if (!IsEventBased)
                {
                    noDataReceivedTimer.Start();
                }
            }
            catch (TaskCanceledException)
            {
                ASP_Logging.LogStorageWarning("Recording [" + Command.Alias + "] was cancelled during initialization. Record not Started.");
                return false;
            }
            catch (Exception e)
            {
                // Cancelling both sources here makes later waits return immediately and tells
                // Start that the session is already cancelled.
                Status = ASP_Enum.RecordingState.Error;
                ASP_Logging.LogStorageError("Recording Init: " + e.Message, e.StackTrace);
                writeCancelTokenSource.Cancel();
                liveStreamClientCancelTokenSource.Cancel();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs Init on the thread pool and raises RecordingDone itself when Init fails. On
        /// success, completion is reported by WriteToDataStore.
        /// </summary>
        private void Run()
        {
            _ = Task.Run(async () =>
            {
                if (await Init())
                {
                    startRecording();
                }
                else
                {
                    OnRecordingDone();
                }
            });
        }

        /// <summary>
        /// Consumes queued frames until the token is cancelled and the queue is drained. For each
        /// frame with the expected hash it checks timestamp continuity, remaps the samples into the
        /// outgoing layout, buffers them in the storage item and flushes by size, ring-buffer span
        /// or event mode. The finally block cancels the shared token and, unless the storage item
        /// reported a connection error, closes everything and raises RecordingDone.
        /// </summary>
        private async Task WriteToDataStore(object obj)
        {
            CancellationTokenSource cancelTokenSource = (CancellationTokenSource)obj;
            try
            {
                if (DataStorageItem != null)
                {
                    bool initialize = true;
                    long binStream_StartTime = 0;
                    long previousSample_Timestamp = 0;
                    long blob_StartTime = 0;
                    DateTime lastClosingInfo_timestamp = DateTime.Now;

                    // Size of one outgoing sample, which is the sum of all outgoing symbol sizes.
                    uint sample_DataSize = 0;
                    foreach (TcIoTSymbol symbol in Outgoing_SymbolStream.Symbols)
                    {
                        sample_DataSize += (uint)symbol.Size;
                    }

                    // Min Duration for recording -> duration == 0 ? No duration limitation. ringbuffer and toggling due to different causes 
                    bool durationBreak = false;
                    // Record duration in ticks. For example, 60000 ms gives 600,000,000. It stays
                    // 0 when the command sets no positive duration, which means no limit.
                    long recordDuration = 0;
                    if (Command.DurationInMs > 0)
                    {
                        recordDuration = TimeSpan.FromMilliseconds(Command.DurationInMs).Ticks;
                    }

                    foreach (TcIoTBinaryStream binStream in ReadStreamsFromQueue(cancelTokenSource.Token))
                    {
                        if (Status == ASP_Enum.RecordingState.ConnectionError)
                        {
                            // While draining after a ConnectionError, progress is logged at most
                            // once every 10 seconds.
                            if (lastClosingInfo_timestamp.AddSeconds(10).ToFileTime() < DateTime.Now.ToFileTime())
                            {
                                ASP_Logging.LogStorageInfo($"Recording [{Command.Alias}] cancelled. Processing internal buffer before closing Recording | remaining Samples: {rawStreamQueue.Count}");
                                lastClosingInfo_timestamp = DateTime.Now;
                            }
                        }

                        if (binStream.Header.GUID == ParentSymbolHash)
                        {
                            if (TimeLineExist)
                            {
                                TcIoTStreamSample lastStreamSample = binStream.GetSample(0);
                                binStream_StartTime = GetTimeLine(lastStreamSample, binStream.Header.IsDcTime());
                            }
                            else
                            {
                                binStream_StartTime = binStream.StartTimestamp;
                            }

                            if (blob_StartTime == 0)
                            {
                                blob_StartTime = binStream_StartTime;
                            }

                            // The first accepted frame after start or after a hash change fixes
                            // StartTimestamp. previous is set one cycle earlier, so CheckCycleTime
                            // accepts this first frame.
                            if (initialize)
                            {
                                StartTimestamp = binStream_StartTime;
                                StatisticInfo.Start = DateTime.FromFileTime(StartTimestamp);
                                previousSample_Timestamp = StartTimestamp - binStream.Header.CycleTime;
                                initialize = false;
                            }
                            // Runs at most twice per frame. A failed continuity check closes the
                            // blob and moves previous back one cycle from this frame's start, so
                            // the second pass is accepted.
                            while (true)
                            {
                                if (CheckCycleTime(binStream.Header.CycleTime, binStream_StartTime, previousSample_Timestamp) || IsEventBased)
                                {
                                    if (binStream_StartTime != 0)
                                    {
                                        List<TcIoTBinaryStreamSample> samples = new List<TcIoTBinaryStreamSample>();
                                        for (int i = 0; i < binStream.SampleCount; i++)
                                        {
                                            TcIoTStreamSample inBuffer = binStream.GetSample(i);

                                            // A sample whose timestamp is 0 is skipped, but it
                                            // still becomes the new previous timestamp.
                                            long timestamp = TimeLineExist ? GetTimeLine(inBuffer, binStream.Header.IsDcTime()) : inBuffer.Timestamp;

                                            if (timestamp != 0)
                                            {
                                                using (TcIoTBinaryStreamSampleWriter writer = new TcIoTBinaryStreamSampleWriter(sample_DataSize))
                                                {
                                                    // Each sample is stamped with its own time, so the
                                                    // written timeline matches the incoming one.
                                                    writer.Timestamp = timestamp;
                                                    foreach (TcIoTSymbol symbol in Outgoing_SymbolStream.Symbols)
                                                    {
                                                        // Copies each symbol's bytes from its live offset to
                                                        // its packed offset, matched by name.
                                                        if (Incoming_SymbolOffsets.TryGetValue(symbol.Name, out uint inOffset))
                                                        {
                                                            byte[] value = inBuffer.GetValue(inOffset, symbol.Size);
                                                            writer.Write(symbol.Offset, value);
                                                        }
                                                    }
                                                    writer.Flush();

                                                    DataStorageItem.BufferStreamData(writer.Sample);
                                                    // A copy is kept for the event because the writer is
                                                    // disposed when this block ends.
                                                    samples.Add((TcIoTBinaryStreamSample)writer.Sample.Copy());
                                                }
                                            }

                                            previousSample_Timestamp = timestamp;

                                            // The duration limit is applied only with an unlimited
                                            // ring buffer. It stops after the first sample at
                                            // least recordDuration ticks past StartTimestamp, and
                                            // that sample is still written.
                                            if (Command.RingBuffer == ASP_Enum.RingBufferMode.Unlimited)
                                            {
                                                if (recordDuration > 0 && previousSample_Timestamp - StartTimestamp >= recordDuration)
                                                {
                                                    durationBreak = true;
                                                    break;
                                                }

                                            }
                                        }

                                        if (samples.Count > 0)
                                        {
                                            TcIoTStreamSample[] binStreamTmp = samples.ToArray();
                                            OnNewDataSampleBuffered(binStreamTmp);
                                        }
                                        if (durationBreak)
                                        {
                                            // Detaching the live stream stops new frames. The
                                            // outer check below then leaves the queue loop, and
                                            // the final write and finally block complete the
                                            // recording.
                                            releaseLiveStreamEvents();
                                            break;
                                        }

                                        // RingBufferParameter is in minutes. 10 × 60 × 1000 × 1000
                                        // ticks is one minute of FileTime, so 5 gives
                                        // 3,000,000,000 ticks. A blob spanning more than that is
                                        // flushed and closed, and the next one starts fresh.
                                        if (Command.RingBuffer == ASP_Enum.RingBufferMode.Duration && DataStorageItem.CurrentBlob_LastTimestamp - DataStorageItem.CurrentBlob_FirstTimestamp > Command.RingBufferParameter * 10L * 60 * 1000 * 1000)
                                        {
                                            await DataStorageItem.WriteToStore();
                                            DataStorageItem.CloseWritingBlob("Ringbuffer Cap");
                                            blob_StartTime = 0;
                                        }
                                        else if (DataStorageItem.CurrentBufferLength >= DataStorageItem.MaxWriteLength || IsEventBased)
                                        {
                                            await DataStorageItem.WriteToStore();
                                        }
                                        break;
                                    }
                                    ASP_Logging.LogStorageDebug("TwinCAT Analytics Storage Provider: No StartTimestamp", "");
                                    break;
                                }
                                else
                                {
                                    // A gap or overlap larger than half a cycle ends the current
                                    // blob, so no stored blob ever spans a time discontinuity.
                                    ASP_Logging.LogStorageDebug($"TwinCAT Analytics Storage Provider: CycleTime error; PackageStart:{binStream_StartTime} ; Previous Time:{previousSample_Timestamp} CycleTime:{binStream.Header.CycleTime}", "");
                                    await DataStorageItem.WriteToStore();
                                    DataStorageItem.CloseWritingBlob("CycleTimeError");
                                    previousSample_Timestamp = binStream_StartTime - binStream.Header.CycleTime;
                                    blob_StartTime = binStream_StartTime;
                                }
                            }

                            if (durationBreak)
                            {
                                break;
                            }
                        }
                        else
                        {
                            // Frames with another layout are never written. After data has been
                            // recorded, the open blob is flushed and closed, and initialize is set
                            // again, so the next matching frame restarts StartTimestamp.
                            ASP_Logging.LogStorageWarning($"TwinCAT Analytics Storage Provider: Wrong SymbolHash at Record [ID={((RecordInfo)DataStorageItem.RecInfo_Status).RecordID}]");
                            if (!initialize)
                            {
                                if (DataStorageItem.CurrentBufferLength > 0)
                                {
                                    await DataStorageItem.WriteToStore();
                                }
                                DataStorageItem.CloseWritingBlob("Wrong Symbolhash received");
                                initialize = true;
                            }
                        }
                    }

                    // Flushes whatever remains buffered after the queue loop ends.
                    await DataStorageItem.WriteToStore();
                }
                else
                {
                    ASP_Logging.LogStorageWarning("No data recorded on " + Command.Alias + ", because no StorageConnection is available.");
                }
            }
            catch (Exception e)
            {
                ASP_Logging.LogStorageError("Recording: " + e.Message, e.StackTrace);
                Status = ASP_Enum.RecordingState.Error;
            }
            finally
            {
                // Also stops the ring-buffer loop, which was started with this source's token.
                cancelTokenSource?.Cancel();
                // With a connection error the storage item is kept. The recording then stays open
                // for OnStorageConnectionEstablished to restart the writer, and RecordingDone is
                // not raised.
                if (DataStorageItem != null && !DataStorageItem.bConnectionError && DataStorageItem != null)
                {
                    DataStorageItem.Close();
                    DataStorageItem = null;
                }

                if (DataStorageItem == null)
                {
                    if (ringbuffer_Task != null)
                    {
                        await ringbuffer_Task;
                    }

                    if (DataStore != null)
                    {
                        DataStore.ConnectionEstablished -= OnStorageConnectionEstablished;
                        DataStore.ConnectionClosed -= OnStorageConnectionClosed;
                        DataStore.Disconnect();
                        DataStore = null;
                    }

                    StatisticInfo.ReceivedData(0, true);

                    // An Error status is kept. Any other status ends as Finished before
                    // RecordingDone is raised.
                    if (Status != ASP_Enum.RecordingState.Error)
                    {
                        string recorderAlias = Command.RecorderAlias == "" ? "" : Command.RecorderAlias + " | ";
                        ASP_Logging.LogStorageInfo($"Recording finished [{recorderAlias}{{{Command.Recorder}}}]");
                        Status = ASP_Enum.RecordingState.Finished;
                    }

                    OnRecordingDone();
                }
            }
        }

        /// <summary>
        /// Reads the 8-byte timeline value at TimeLineOffset in machine byte order as an unsigned
        /// 64-bit number. When the stream header marks distributed-clock time, the value is
        /// converted to FileTime.
        /// </summary>
        private long GetTimeLine(TcIoTStreamSample sample, bool isDcTime)
        {
            // Zeitstempel
            long value = (long)BitConverter.ToUInt64(sample.GetValue(TimeLineOffset, 8));
            // Korrigiert dc->FileTime
            if (isDcTime)
            {
                value = TimeHelper.DcTimeToFileTime(value);
            }
            return value;
        }

        /// <summary>
        /// Returns null rather than an empty list when there are no attributes, and otherwise
        /// copies each name/value pair in order.
        /// </summary>
        private List<KeyValuePair<string, string>> GetSymbolAttributes(IReadOnlyCollection<TcIoTSymbolAttribute> attributes)
        {
            if (attributes == null || attributes.Count == 0)
                return null;

            List<KeyValuePair<string, string>> arr = new List<KeyValuePair<string, string>>();
            foreach (TcIoTSymbolAttribute attribute in attributes)
            {
                arr.Add(new KeyValuePair<string, string>(attribute.Name, attribute.Value));
            }
            return arr;
        }

        /// <summary>
        /// Runs until its token is cancelled, waking every 25 seconds. Duration mode deletes data
        /// older than the record's end timestamp minus RingBufferParameter minutes. For example, 5
        /// gives 3,000,000,000 ticks. Datanumber mode passes RingBufferParameter to
        /// DeleteDataDataBased. Errors other than cancellation are logged, and the loop continues.
        /// </summary>
        private async void DataStoreRingBuffer(object obj)
        {
            CancellationToken cancelToken = (CancellationToken)obj;

            bool init = true;
            TimeSpan ts = TimeSpan.Zero;
            _ = DateTime.FromFileTime(StartTimestamp);

            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(25000, cancelToken);
                    switch (Command.RingBuffer)
                    {
                        case ASP_Enum.RingBufferMode.Duration:
                            {
                                if (init)
                                {
                                    // The minute window is read from the command only once, on the
                                    // first pass.
                                    ts = new TimeSpan(0, Command.RingBufferParameter, 0);
                                    init = false;
                                }

                                long timestamp = 0;
                                if (ts != TimeSpan.Zero)
                                {
                                    try
                                    {
                                        timestamp = ((RecordInfo)DataStorageItem.RecInfo_Status).EndTimestampTicks - ts.Ticks;
                                    }
                                    catch (Exception)
                                    {
                                        // Record Info currently not available. Skip this iteration
                                    }
                                }

                                // No deletion happens while the window is zero, the record info is
                                // unavailable, or the subtraction is not positive.
                                if (timestamp > 0)
                                {
                                    DataStorageItem.DeleteDataTimeBased(timestamp);
                                }
                                break;
                            }
                        case ASP_Enum.RingBufferMode.Datanumber:
                            {
                                DataStorageItem.DeleteDataDataBased(Command.RingBufferParameter);
                                break;
                            }
                    }
                }
                catch (TaskCanceledException)
                {
                }       // expected that might be thrown in this while(cancelToken.IsCancellationRequested) - loop
                catch (OperationCanceledException)
                {
                } // expected that might be thrown in this while(cancelToken.IsCancellationRequested) - loop
                catch (Exception e)
                {
                    ASP_Logging.LogStorageError(e.Message, e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Each Wait consumes one release from the receive handler before trying a dequeue. Once
        /// cancelled, or when Wait throws, it stops waiting and drains every remaining item. This
        /// is why a stopped recording still writes the frames it has already queued.
        /// </summary>
        protected virtual IEnumerable<TcIoTBinaryStream> ReadStreamsFromQueue(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    dataReceived.Wait(cancellationToken);
                }
                catch
                {
                    break;
                }

                if (rawStreamQueue.TryDequeue(out TcIoTStream myItem))
                {
                    yield return (TcIoTBinaryStream)myItem;
                }
            }

            while (rawStreamQueue.TryDequeue(out TcIoTStream myItem, true))
            {
                yield return (TcIoTBinaryStream)myItem;
            }
        }

        /// <summary>
        /// Accepts startTimestamp only when it lies strictly within half a cycle of lastTimestamp +
        /// cycleTime, using integer halving. For example, cycle 10000 and last 1,000,000 accept
        /// 1,005,001 to 1,014,999, while a start of 1,030,000 fails.
        /// </summary>
        private bool CheckCycleTime(uint cycleTime, long startTimestamp, long lastTimestamp)
        {
            long sampleTime = lastTimestamp + cycleTime;

            return (startTimestamp - (cycleTime / 2) < sampleTime) && (sampleTime < startTimestamp + (cycleTime / 2));
        }

        /// <summary>
        /// A non-empty symbol info with a different hash means the live layout changed. The stream
        /// is detached and both token sources are cancelled, so the writer drains and finishes the
        /// recording.
        /// </summary>
        private void BinLiveStreamClient_SymbolInfo_Receive(object sender, ITcIoTSymbolsEventArgs e)
        {
            try
            {
                if (!e.EmptyData)
                {
                    ASP_Logging.LogStorageDebug("TwinCAT Analytics StorageProvider: New SymbolInfo received...", "");

                    if (ParentSymbolHash != e.SymbolInfo.SymbolStream.Header.Hash)
                    {
                        ASP_Logging.LogStorageError("New SymbolInfo received. Symbolinfo differs from current SymbolInfo. Stopping recording.", "");
                        releaseLiveStreamEvents();
                        writeCancelTokenSource.Cancel();
                        liveStreamClientCancelTokenSource.Cancel();
                    }
                }
                else
                {
                    ASP_Logging.LogStorageDebug($"[{Command.Topic} | ({Command.Alias})] Empty SymbolInfo received", "");
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError("Error receiving Stream SymbolInfo: " + ex.Message, "");
            }
        }

        /// <summary>
        /// Accepts only non-empty frames with a positive start timestamp. Each accepted frame
        /// re-arms the no-data timer and counts toward the statistics, even when it is dropped. The
        /// queue holds fewer than SortCount × 10 frames until it overflows. After that, frames are
        /// dropped until it falls below SortCount × 3. For example, SortCount 100 gives limits of
        /// 1000 and 300. Event-based streams skip the upper limit.
        /// </summary>
        private void BinLiveStreamClient_Data_Bin_Receive(object sender, TcIoTBinaryDataEventArgs e)
        {
            try
            {
                if (!e.EmptyData)
                {
                    e.Stream.Data.ReadStreamSamples(1);

                    if (e.Stream.Data.StartTimestamp > 0)
                    {
                        noDataReceivedTimer.Stop();
                        if (!IsEventBased)
                        {
                            // Scales the silence timeout to the frame length. For example, cycle
                            // 20 with 100 samples per frame gives 10000, and anything under 5000
                            // is raised to 5000.
                            noDataReceivedTimer.Interval = Math.Max(5000, ((StreamCycleTime * e.Stream.Data.Header.Samples) * 5));
                        }
                        noDataReceivedTimer.Start();

                        if ((rawStreamQueue.Count < rawStreamQueue.SortCount * 10 || IsEventBased) && !queueHyst)
                        {
                            // Before the writer exists, and after an error or cancellation, the
                            // status is left unchanged.
                            if (writeToStore_Task != null && Status != ASP_Enum.RecordingState.Error && Status != ASP_Enum.RecordingState.Cancelled)
                            {
                                Status = ASP_Enum.RecordingState.Receiving;
                            }

                            // A copy is queued, so later changes to the event's stream object do
                            // not affect queued data. The semaphore release pairs each enqueue
                            // with one Wait in ReadStreamsFromQueue.
                            rawStreamQueue.Enqueue(e.Stream.Data.Copy());
                            _ = dataReceived.Release();

                            long last_Timestamp = TimeLineExist ? GetTimeLine(e.Stream.Data.LastSample, e.Stream.Data.Header.IsDcTime()) : e.Stream.Data.EndTimestamp;

                            if (Received_EndTimestamp < last_Timestamp)
                            {
                                Received_EndTimestamp = last_Timestamp;
                                // 5,000,000 ticks is half a second of FileTime. TimestampUpdate is
                                // raised at most once per half second of stream time.
                                if (Received_EndTimestamp - lastTimeUpdate_Event > 5000000)
                                {
                                    lastTimeUpdate_Event = Received_EndTimestamp;
                                    TimestampUpdate?.Invoke(this, new TimeStampUpdateEventArgs(_Received_EndTimestamp));
                                }
                            }
                        }
                        else if (queueHyst)
                        {
                            Status = ASP_Enum.RecordingState.BufferOverflow;
                            // The frame that clears the flag is itself dropped. Queueing resumes
                            // with the next frame.
                            if (rawStreamQueue.Count < rawStreamQueue.SortCount * 3)
                            {
                                queueHyst = false;
                            }
                        }
                        else
                        {
                            ASP_Logging.LogStorageWarning($"Binary Stream [{Command.Topic}] to fast. Can't write fast enough. Data lost at Record {Command.RecordDataKey}.");

                            Status = ASP_Enum.RecordingState.BufferOverflow;
                            queueHyst = true;
                        }

                        StatisticInfo.ReceivedData(e.Data.Length, false);
                    }
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageWarning("RecordData-Error, while receiving StreamingData: " + ex.Message + "; Potential loss of data");

            }
        }

        /// <summary>
        /// Starts at most one reconnect task at a time. A task that has not finished blocks further
        /// ones.
        /// </summary>
        private void BinLiveStreamClient_Communication_ConnectionClosed(object sender, EventArgs e)
        {
            ASP_Logging.LogStorageWarning("Recording [" + Command.Alias + "] => LiveStreamClient Connection Closed");
            if (reconnectTask == null || reconnectTask.IsCompleted)
            {
                reconnectTask = Task.Run(TryReconnect, liveStreamClientCancelTokenSource.Token);
            }
        }

        /// <summary>
        /// First probes the broker with a separate communication instance, retrying every second
        /// until it connects or the token is cancelled. Only after the probe succeeds does it
        /// reconnect the client's own communication. A failure retries from the top unless
        /// cancellation was requested. The result is 0 on success and -1 after cancellation or when
        /// the client has no communication.
        /// </summary>
        private async Task<int> TryReconnect()
        {
            bool checkResult = false;

            ASP_Logging.LogStorageWarning("Recording [" + Command.Alias + "] => Trying to reconnect LiveStreamClient");
            while (true)
            {

                try
                {
                    if (binLiveStreamClient.Communication != null)
                    {
                        using (ITcIoTCommunication checkComm = binLiveStreamClient.Communication.CreateInstance())
                        {

                            int cRes = -1;

                            while (!liveStreamClientCancelTokenSource.IsCancellationRequested && cRes != 0)
                            {
                                cRes = await checkComm.ConnectAsync();
                                if (cRes != 0)
                                {
                                    ASP_Logging.LogStorageDebug($"Connect Result:{cRes} - Try Reconnect...", "");
                                    await Task.Delay(1000, liveStreamClientCancelTokenSource.Token);
                                }
                            }
                            checkResult = checkComm.Connected;
                        }
                        if (checkResult)
                        {
                            int connectResult = await binLiveStreamClient.Communication.ReConnectAsync(true);
                            if (connectResult == 0)
                            {
                                ASP_Logging.LogStorageInfo("Successfully reconnected to LiveStreamClient. Continue Recording of [" + Command.Alias + "]");
                            }
                            else
                            {
                                throw new Exception("Could not reconnect BinLiveStreamClient");
                            }

                            return connectResult;
                        }
                        // Reached when cancellation ended the probe loop before it connected. The
                        // catch then sees cancellation and stops retrying.
                        throw new Exception("checkComm exited connection false.");

                    }
                }
                catch (Exception e)
                {
                    ASP_Logging.LogStorageDebug("Try Reconnect Exception: " + e.Message, "");

                    if (!liveStreamClientCancelTokenSource.IsCancellationRequested)
                    {
                        continue;
                    }
                }

                break;
            }

            return -1;
        }

        public event EventHandler RecordingDone;
        protected void OnRecordingDone()
        {
            RecordingDone?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Marks the session Disturbed after a silence. The next accepted frame sets Receiving
        /// again, provided a writer exists.
        /// </summary>
        private void OnNoDataReceivedTimer(object source, ElapsedEventArgs e)
        {
            Status = ASP_Enum.RecordingState.Disturbed;
            if (!IsEventBased)
            {
                ASP_Logging.LogStorageWarning($"Waiting for StreamData at Record: {RecordDataGuid}");
            }
        }

        /// <summary>
        /// Detaches itself first, so the restart runs once per re-established connection.
        /// </summary>
        private void OnStorageConnectionEstablished(object sender, EventArgs evt)
        {
            DataStore.ConnectionEstablished -= OnStorageConnectionEstablished;

            startRecording();
        }

        /// <summary>
        /// Starts a writer only from Idle, Initialize, BufferOverflow, Disturbed or Error, and only
        /// when a storage item exists and no writer is still running. Status is set to Disturbed
        /// until the first frame arrives. StartTimestamp is provisionally set to now and replaced
        /// by the first frame's time in WriteToDataStore.
        /// </summary>
        private void startRecording()
        {
            bool Continue = false;
            switch (Status)
            {
                case ASP_Enum.RecordingState.Idle:
                case ASP_Enum.RecordingState.Initialize:

                    ASP_Logging.LogStorageInfo($"Start Recording of [{Command.Topic}] | ({Command.RecorderAlias}) | {{{Command.RecordName}}}");
                    Continue = true;
                    break;

                case ASP_Enum.RecordingState.BufferOverflow:
                case ASP_Enum.RecordingState.Disturbed:
                case ASP_Enum.RecordingState.Error:
                    ASP_Logging.LogStorageInfo($"Continue Recording of [{Command.Topic}] | ({Command.RecorderAlias}) | {{{Command.RecordName}}}");

                    Continue = true;
                    break;

                case ASP_Enum.RecordingState.Cancelled:
                case ASP_Enum.RecordingState.Receiving:
                case ASP_Enum.RecordingState.ConnectionError:
                case ASP_Enum.RecordingState.Finished:
                    Continue = false;
                    break;
            }

            if (Continue && DataStorageItem != null)
            {
                if (writeToStore_Task == null || writeToStore_Task.Status == TaskStatus.RanToCompletion)
                {
                    Status = ASP_Enum.RecordingState.Disturbed;

                    StatisticInfo.Start = DateTime.Now;
                    StatisticInfo.Topic = Command.Topic;
                    StartTimestamp = StatisticInfo.Start.ToFileTime();

                    // The writer and the ring-buffer loop share this new source, so either Stop or
                    // the writer's finally block ends both.
                    writeCancelTokenSource = new CancellationTokenSource();
                    writeToStore_Task = Task.Run(() => WriteToDataStore(writeCancelTokenSource));

                    if (Command.RingBuffer != ASP_Enum.RingBufferMode.Unlimited)
                    {
                        if (ringbuffer_Task == null || ringbuffer_Task.Status == TaskStatus.RanToCompletion)
                        {
                            ringbuffer_Task = Task.Run(() => DataStoreRingBuffer(writeCancelTokenSource.Token));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A disposed store ends the recording completely. Any other close arms a single
        /// OnStorageConnectionEstablished subscription. Removing it before adding keeps repeated
        /// closes from stacking handlers.
        /// </summary>
        private void OnStorageConnectionClosed(object sender, ConnectionClosed_EventArg evt)
        {
            if (DataStore.StorageStatus == eStorageStatus.StoreDisposed)
            {
                Close();
                OnRecordingDone();
            }
            else
            {
                DataStore.ConnectionEstablished -= OnStorageConnectionEstablished;
                DataStore.ConnectionEstablished += OnStorageConnectionEstablished;
            }
        }

        public event EventHandler<BinaryStreamSampleArgs> RecordingBufferSample;

        protected void OnNewDataSampleBuffered(TcIoTStreamSample[] samples)
        {
            RecordingBufferSample?.Invoke(this, new BinaryStreamSampleArgs(samples));
        }

        /// <summary>
        /// Returns the samples currently buffered in the storage item, or an empty array before
        /// Init or after Close.
        /// </summary>
        internal TcIoTBinaryStreamSample[] GetBufferDataSamples()
        {
            if (DataStorageItem != null)
            {
                return DataStorageItem.GetBufferDataSamples();
            }
            return new TcIoTBinaryStreamSample[] { };
        }

        /// <summary>
        /// Re-raises RecordingBufferSample with the current buffer. Before Init or after Close the
        /// buffer is empty.
        /// </summary>
        internal void SendBufferDataSamples()
        {
            TcIoTStreamSample[] binStreamTmp = GetBufferDataSamples();
            OnNewDataSampleBuffered(binStreamTmp);
        }

        public class StatusUpdateEventArgs : EventArgs
        {

            public StatusUpdateEventArgs() : base()
            {
            }
        }

        public class TimeStampUpdateEventArgs : EventArgs
        {
            /// <summary>
            /// The Received_EndTimestamp value at the time the event was raised.
            /// </summary>
            public long Endtimestamp;

            public TimeStampUpdateEventArgs(long endTimeStamp) : base()
            {
                Endtimestamp = endTimeStamp;
            }
        }
    }
}
