/*
 * Streams one stored recording, or a subset of its symbols, to a result topic as a binary stream
 * and reports progress through stream status messages. The constructor connects the given store,
 * and Run then resolves the recording from the input's recording or record id, sends the stream
 * description and symbol info, and creates a DataStorageReader whose chunks it forwards until the
 * reader reports end of data or cancellation. When a record in the requested range is still being
 * written by a process in the supplied list, the reader is also fed live samples through that
 * process's events until a layout swap cancels it. Status changes raise StatusUpdate, while stream
 * status messages are sent only when they differ from the last one sent.
 * HistDataProcessGuidComparer matches processes by stream guid alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Process
{
    public class GetHistoricalDataProcess
    {
        #region Member

        private HistStreamState _Status;
        /// <summary>
        /// Holds the last state actually published over the stream client and is null until the
        /// first publish, so the first status of any kind is always sent.
        /// </summary>
        private HistStreamState? _LastSentStatus;
        /// <summary>
        /// Collects topic, start time and sent byte counts; it is exposed read-only through
        /// StatisticInfo.
        /// </summary>
        private HistoricalStreamStatisticInfo _StatisticInfo = new HistoricalStreamStatisticInfo();
        /// <summary>
        /// Identity of this stream, used by Equals, GetHashCode, HistDataProcessGuidComparer and
        /// the log messages of Run.
        /// </summary>
        private System.Guid _GlobalHistoricalStreamGuid = System.Guid.Empty;
        private GetHistoricalStreamInput _Input;
        private IDataStore _Store;
        private ITcIoTCommunication _Communication;

        #endregion Member

        #region Event

        public event EventHandler<StatusUpdateEventArgs> StatusUpdate;

        #endregion Event

        #region Construction

        /// <summary>
        /// Connects the store at once, so Run only has to read its StorageStatus; the result topic
        /// seeds the statistics, while Run streams to the input's own ResultTopic.
        /// </summary>
        public GetHistoricalDataProcess(Guid historicalStreamGuid, string resultTopic, IDataStore storage, GetHistoricalStreamInput input, ITcIoTCommunication communication, RecordDataProcessList recordProcesses)
        {
            _GlobalHistoricalStreamGuid = historicalStreamGuid;
            _StatisticInfo.Topic = resultTopic;

            _Input = input;

            // init storage and try to connect
            _Store = storage;
            _Store.Connect();

            _Communication = communication;

            RecordDataProcesses = recordProcesses;
        }

        #endregion Construction

        #region Property

        /// <summary>
        /// Lookup of record processes that are currently recording; Run searches it by record id to
        /// attach live data.
        /// </summary>
        private RecordDataProcessList RecordDataProcesses { get; }

        /// <summary>
        /// Set only while Run is streaming: it is null before the reader is created and again after
        /// a normal finish, which is when the properties below return their fallback values.
        /// </summary>
        public DataStorageReader Reader { get; private set; } = null;
        public HistoricalStreamStatisticInfo StatisticInfo => _StatisticInfo;

        public Guid GlobalHistoricalStreamGuid => _GlobalHistoricalStreamGuid;

        /// <summary>
        /// Raises StatusUpdate only on an actual change, so assigning Running on every data chunk
        /// fires one event, not one per chunk.
        /// </summary>
        public HistStreamState Status
        {
            get => _Status;
            set
            {
                if (value != _Status)
                {
                    _Status = value;
                    StatusUpdate?.Invoke(this, new StatusUpdateEventArgs());
                }
            }
        }

        public Guid StorageGuid => _Store?.StorageGuid ?? Guid.Empty;

        /// <summary>
        /// Both ids fall back to -1 without input; Run treats only values above zero as usable ids.
        /// </summary>
        public long RecordID => _Input?.RecordID ?? -1;

        public long RecordingID => _Input?.RecordingID ?? -1;

        public int StreamPercentage => Reader?.StreamPercentage ?? 0;

        public int MaxStreamDataLengthKB => Reader?.MaxStreamDataLengthKB ?? 0;

        public int MaxStreamSampleCount => Reader?.MaxStreamSampleCountTo ?? 0;

        /// <summary>
        /// Defaults to 100 when no reader exists, whereas the other reader figures fall back to 0.
        /// </summary>
        public int SendDuration => Reader?.SendDuration_ms ?? 100;

        #endregion  Property

        #region Task

        /// <summary>
        /// Runs the whole stream on the calling task and returns when it has finished, been
        /// canceled or failed; errors are logged rather than thrown. The Initializing state set
        /// here is never published to the stream client.
        /// </summary>
        public async Task Run()
        {
            // Both input and a connected store are required; otherwise only one of the two log
            // messages at the end is written and Status stays Initializing.
            Status = HistStreamState.Initializing;

            // check storage connection
            if (_Input != null && _Store.StorageStatus == eStorageStatus.Connected)
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                _StatisticInfo.Start = DateTime.Now;

                try
                {
                    HistoricalRecordingInfo recordingInfo = null;
                    // A recording id wins over a record id; with only a record id, the recording
                    // is taken from that record and written back to the input so RecordingID
                    // reports it afterwards.
                    if (RecordingID > 0)
                    {
                        recordingInfo = _Store.GetHistoricalRecordingInfo(RecordingID);
                    }
                    else if (RecordID > 0)
                    {
                        var record = _Store.GetRecordInfo(RecordID, null);
                        if (record != null)
                        {
                            recordingInfo = record.HistoricalRecordingInfo;
                        }
                        if (recordingInfo != null)
                        {
                            _Input.RecordingID = recordingInfo.HistoricalID;  // fix if no recording id was given
                        }
                    }

                    // A record id of 0 stops here and is logged as not found, while a negative
                    // record id means every record of the recording is streamed, as chosen further
                    // down.
                    if (recordingInfo != null && recordingInfo.HistoricalID > 0 && _Input.RecordID != 0)
                    {
                        List<TcIoTSymbol> symbols = new List<TcIoTSymbol>();

                        using TcIoTBinaryStreamClient binStreamClient = new TcIoTBinaryStreamClient();
                        // The client is disposed when this block ends, after the finally below has
                        // removed its status notification.
                        binStreamClient.StreamTopic = _Input.ResultTopic;
                        binStreamClient.Init(_Communication);

                        // get binary info
                        _Store.GetSymInfo(recordingInfo, out byte[] binInfo);

                        // get layout from storage
                        _Store.GetHeader(recordingInfo, out Guid storeLayoutGuid, out uint storeCycleTime, out uint dataSize);

                        // user sample time
                        if (_Input.UserSampleTime > 0)
                        {
                            // A user sample time replaces the stored cycle time, scaled by 10000,
                            // e.g. 5 becomes 50000; the same user value is also passed to
                            // Reader.Start.
                            storeCycleTime = (uint)_Input.UserSampleTime * 10000;
                        }

                        Byte[] binSendInfo = null;
                        // Mode decides which symbol description is sent: All forwards the stored
                        // one, Subset builds a new one from the requested names, and an empty
                        // subset falls back to the stored one.
                        switch (_Input.Mode)
                        {
                            case SymbolMode.All:
                                binSendInfo = binInfo;
                                break;

                            case SymbolMode.Subset:
                                {
                                    if (_Input.Symbols.Count > 0)
                                    {
                                        TcIoTStream_Symbols storeSymbols = new TcIoTStream_Symbols(binInfo);
                                        TcIoTSymbolStream symStream = new TcIoTSymbolStream();

                                        // Selected symbols are packed back to back: sizes 4 then 8
                                        // give offsets 0 and 4 and a data size of 12, whatever
                                        // their positions in the stored layout.
                                        uint offset = 0;
                                        dataSize = 0;
                                        foreach (var sym in _Input.Symbols)
                                        {
                                            var tcIoTSymbol = storeSymbols.Symbols.FindSymbol(sym.Name, false);
                                            if (tcIoTSymbol != null)
                                            {
                                                symStream.AddNewSymbol(tcIoTSymbol, offset);
                                                offset += (uint)tcIoTSymbol.Size;
                                                // dataSize is reset before the loop and only the
                                                // selected symbol sizes are summed, so the described
                                                // size is the size of the selection.
                                                dataSize += (uint)tcIoTSymbol.Size;
                                                symbols.Add(tcIoTSymbol);
                                                continue;
                                            }

                                            // An unknown name aborts the whole request; the
                                            // general catch below logs it as a start failure
                                            // because Reader is still null.
                                            throw new Exception($"Requested Symbol [{sym.Name}] not found.");
                                        }

                                        // reset layout if symbols available
                                        if (symbols.Count > 0)
                                        {
                                            binSendInfo = symStream.GetRawBuffer();
                                        }

                                        // The subset gets a layout guid of its own, which replaces
                                        // the stored one in the description and in the reader.
                                        storeLayoutGuid = symStream.CreateLayout();
                                    }
                                    else
                                    {
                                        binSendInfo = binInfo;
                                    }
                                }
                                break;
                        }

                        // send stream description
                        TcIoTStream_Desc streamDesc = new TcIoTStream_Desc();
                        // Parse throws on a system id that is not a guid, which also ends in the
                        // general catch before anything is streamed.
                        streamDesc.SystemID = System.Guid.Parse(recordingInfo.SystemID);
                        streamDesc.Layout = storeLayoutGuid;
                        streamDesc.Source = "TwinCAT Analytics Storage Provider";
                        bool evtBsd = recordingInfo.StreamType == HistoricalRecordingInfo.RecordingStreamType.EventbasedStream;
                        streamDesc.CycleTime = storeCycleTime;
                        streamDesc.DataSize = dataSize;
                        streamDesc.IsEvtBsdStream = evtBsd;

                        // logger properties
                        List<RecordInfo> recordInfos = new List<RecordInfo>();
                        // A negative record id selects every record of the recording; otherwise
                        // only the requested one, which may come back null and is then skipped
                        // when collecting properties.
                        if (_Input.RecordID < 0)
                        {
                            recordInfos.AddRange(_Store.BrowseRecords(recordingInfo));
                        }
                        else
                        {
                            recordInfos.Add(_Store.GetRecordInfo(_Input.RecordID, recordingInfo));
                        }

                        Dictionary<string, string> loggerProps = new Dictionary<string, string>();
                        Dictionary<string, string> streamProps = new Dictionary<string, string>();

                        // Properties of all records are merged into one dictionary each; a key
                        // present in several records keeps the value of the last record in the
                        // list.
                        foreach (RecordInfo info in recordInfos)
                        {
                            if (info != null)
                            {
                                var logProps = _Store.GetLoggerPropertiesOfRecord(info.RecordID);
                                if (logProps != null)
                                {
                                    foreach (var entry in logProps)
                                    {
                                        loggerProps[entry.Key] = entry.Value;
                                    }
                                }

                                var strmProps = _Store.GetStreamPropertiesOfRecord(info.RecordID);
                                if (strmProps != null)
                                {
                                    foreach (var entry in strmProps)
                                    {
                                        streamProps[entry.Key] = entry.Value;
                                    }
                                }
                            }
                        }

                        // Empty dictionaries are not attached, leaving the description's
                        // properties unset.
                        if (loggerProps.Count > 0)
                        {
                            streamDesc.LoggerProps = loggerProps;
                        }
                        if (streamProps.Count > 0)
                        {
                            streamDesc.StreamProps = streamProps;
                        }

                        // Description and symbol info go out before the first status and any data,
                        // so the receiver knows the layout before samples arrive.
                        binStreamClient.SendStreamDescription(streamDesc);

                        // send bin info
                        binStreamClient.SendStreamSymbolInfo(binSendInfo);

                        // The initial state is announced with the requested start timestamp, which
                        // is only attached when it is a valid file time.
                        PublishStreamStatus(
                            binStreamClient,
                            _Input.StartMode_Paused ? HistStreamState.Paused : HistStreamState.Running,
                            _Input.StartTimestamp);

                        RecordDataProcess recordProcess = null;

                        try
                        {
                            // With a negative end timestamp the end becomes the latest record end
                            // seen, e.g. records ending at 100 and 250 give 250; because the loop
                            // stops at the first record that has a live process, records after it
                            // do not count.
                            long endtimestamp = _Input.EndTimestamp;
                            foreach (RecordInfo info in recordInfos)
                            {
                                if (_Input.EndTimestamp < 0)
                                {
                                    endtimestamp = Math.Max(info.EndTimestampTicks, endtimestamp);
                                }

                                // hook up to recording process if of dataview is currently contained live in the
                                // buffer and no end timestamp has been defined
                                if (DataStorageReader.IsRecordInsideOfRange(_Input.StartTimestamp, _Input.EndTimestamp, info.StartTimestampTicks, info.EndTimestampTicks))
                                {
                                    // Only a record whose range overlaps the request is looked up
                                    // among the running record processes.
                                    recordProcess = RecordDataProcesses.Find(info.RecordID);
                                    if (recordProcess != null)
                                    {
                                        break;
                                    }
                                }
                            }

                            // create & start reader
                            Reader = new DataStorageReader(_Store, _Input.StartTimestamp, endtimestamp, recordingInfo, recordInfos, symbols, _Input.Mode, storeLayoutGuid, _Input.StartMode_Paused);
                            Reader.TraceMsgSend += Reader_TraceMsgSend;
                            // Sample limits are clamped to the requested maximum: a MaxSampleCount
                            // of 50 gives From and Step of 50, while 1000 gives From 100 and Step
                            // 500.
                            Reader.MaxStreamDataLengthKB = 1024;
                            Reader.MaxStreamSampleCountTo = (int)_Input.MaxSampleCount;
                            Reader.MaxStreamSampleCountFrom = (Reader.MaxStreamSampleCountTo < 100) ? Reader.MaxStreamSampleCountTo : 100;
                            Reader.MaxStreamSampleCountStep = (Reader.MaxStreamSampleCountTo < 500) ? Reader.MaxStreamSampleCountTo : 500;
                            // Live data is attached only when a running record process was found
                            // and the request is open-ended; with an explicit end only stored data
                            // is read.
                            Reader.HasActiveRecording = (recordProcess != null) && _Input.EndTimestamp < 0;
                            Reader.Start(_Input.UserSampleTime);

                            // hook up to recording process
                            if (Reader.HasActiveRecording)
                            {
                                // Handlers are attached before asking the record process to send
                                // its buffered samples, so those samples reach the reader through
                                // AddLiveRecordingSamples.
                                recordProcess.RecordingBufferSample += RecordProcess_RecordingBufferSample;
                                recordProcess.LayoutSwapped += RecordProcess_LayoutSwapped;
                                recordProcess.SendBufferDataSamples();
                            }

                            if (_Input.StartMode_Paused)
                            {
                                // Status follows the start mode only here, after the reader has
                                // started; the paused message carries the reader's last timestamp
                                // and is dropped by TryMarkStatusSent if Paused was already
                                // published above.
                                Status = HistStreamState.Paused;
                                PublishStreamStatus(
                                    binStreamClient,
                                    HistStreamState.Paused,
                                    Reader.LastTimestamp);
                            }

                            // index only numbers data chunks in the send-error log. The loop below
                            // keeps going while data remains and nothing canceled it, and also
                            // during a reader restart even if those flags are set.
                            int index = 1;
                            // wait for data till end of data or canceled
                            while ((!Reader.EndOfData && !Reader.Canceled) || Reader.Restarting)
                            {
                                // get data
                                var data = await Reader.GetData();
                                // Any non-empty chunk moves the stream back to Running, including
                                // after Stalled or Paused; the Running message is resent only if a
                                // different state was published in between.
                                if (data is { Length: > 0 })
                                {
                                    Status = HistStreamState.Running;
                                    PublishStreamStatus(
                                        binStreamClient,
                                        HistStreamState.Running,
                                        Reader.LastTimestamp);

                                    // send bin data
                                    if (binStreamClient.SendStreamData(data) != 0)
                                    {
                                        // A failed send is logged but does not stop the loop, and
                                        // its bytes are not counted in the statistics.
                                        ASP_Logging.LogStorageError($"[{index}] - [{sw.Elapsed}] ERROR Send Data {data.Length.ToString()} Bytes", "", "");
                                    }
                                    else
                                    {
                                        _StatisticInfo.DataSent(data.Length);
                                    }

                                    // Chunks are paced by the reader's send duration.
                                    await Task.Delay(Reader.SendDuration_ms);
                                    index++;
                                }
                                else if (!Reader.Canceled && !Reader.EndOfData && Status != HistStreamState.Paused && Status != HistStreamState.Stalled)
                                {
                                    // no data available but no eof or explicite cancel
                                    Status = HistStreamState.Stalled;
                                    // An empty result while the reader is neither finished nor
                                    // canceled marks the stream Stalled once; later empty results
                                    // while Stalled or Paused fall to the 250 ms wait instead.
                                    PublishStreamStatus(
                                        binStreamClient,
                                        HistStreamState.Stalled,
                                        Reader.LastTimestamp);
                                }
                                else
                                {
                                    await Task.Delay(250);
                                }
                            }

                            // Cancellation is checked first, so a reader that is both canceled and
                            // at end of data reports Canceled.
                            if (Reader.Canceled)
                            {
                                Status = HistStreamState.Canceled;
                                ASP_Logging.LogServerWarning("GetHistorical Data Canceled");
                                PublishStreamStatus(
                                    binStreamClient,
                                    HistStreamState.Canceled,
                                    Reader.LastTimestamp);
                            }
                            else if (Reader.EndOfData)
                            {
                                Status = HistStreamState.Finished;
                                ASP_Logging.LogStorageOK($"Finish GetHistorical Data [{sw.Elapsed}]", "");
                                PublishStreamStatus(
                                    binStreamClient,
                                    HistStreamState.Finished,
                                    Reader.LastTimestamp);
                            }

                            // Handlers are removed here on normal exit; after an exception the
                            // finally block below detaches them and disposes Reader.
                            if (recordProcess != null)
                            {
                                recordProcess.RecordingBufferSample -= RecordProcess_RecordingBufferSample;
                                recordProcess.LayoutSwapped -= RecordProcess_LayoutSwapped;
                            }

                            // Clearing Reader after disposing keeps the finally block from
                            // disposing it again and makes the properties return their fallbacks.
                            Reader.Dispose();
                            Reader = null;
                            _StatisticInfo.DataSent(0, true);
                        }
                        finally
                        {
                            if (recordProcess != null)
                            {
                                recordProcess.RecordingBufferSample -= RecordProcess_RecordingBufferSample;
                                recordProcess.LayoutSwapped -= RecordProcess_LayoutSwapped;
                            }
                            // On an exception the reader is disposed here but Reader keeps its
                            // reference, so the general catch omits the not-started remark.
                            Reader?.Dispose();

                            // delete ads notification from client after finishing all work
                            binStreamClient.DeleteStatusNotification();
                        }
                    }
                    else
                    {
                        ASP_Logging.LogStorageError($"Error while starting historical Stream. No Recording found for RecordingID {RecordingID} or RecordID {RecordID}.", "", "");
                    }
                }
                catch (InvalidOperationException)
                {
                    // Ongoing projects might have HDA Streams with invalid GUIDs
                    // or multiple recordings for the same GUID. We cannot handle
                    // those cases automatically, so the user has to fix that manually.
                    if (!_Store.Browse().Any())
                    {
                        // Browse tells the failure apart: no recordings at all, a recording
                        // matching RecordingID, which is reported as duplicates, or none matching.
                        ASP_Logging.LogServerError(
                            $"GetHistoricalStream error: No HistoricalStreams available " +
                            $"(Recording ID: \"{RecordingID}\")");
                    }
                    else if (_Store.Browse().Any(recording => recording.HistoricalID == RecordingID))
                    {
                        ASP_Logging.LogServerError(
                            $"GetHistoricalStream error: More than one HistoricalStream " +
                            $"with Recording ID: \"{RecordingID}\")");
                    }
                    else
                    {
                        ASP_Logging.LogServerError(
                            $"GetHistoricalStream error: No HistoricalStreams available with " +
                            $"Recording ID: \"{RecordingID}\")");
                    }
                }
                catch (Exception ex)
                {
                    // Reader is null only if the failure came before the reader was created, which
                    // decides whether the message says the stream never started.
                    string msgHistStr = Reader == null ? ", historical Stream not started" : "";
                    ASP_Logging.LogServerError($"GetHistoricalStream error{msgHistStr}: \"{ex.Message}\")");
                }
            }
            else if (_Store.StorageStatus == eStorageStatus.Connected)
            {
                // Reached when input is missing although the store is connected.
                ASP_Logging.LogStorageError($"Start of HistoricalStream with Guid '{GlobalHistoricalStreamGuid}' not possible, because Input parameter are missing.", "", "");
            }
            else
            {
                ASP_Logging.LogStorageError($"Start of HistoricalStream with Guid '{GlobalHistoricalStreamGuid}' not possible, because Storage has no connection to Source.", "", "");
            }
        }

        /// <summary>
        /// Forwards live samples from the record process; the null check covers samples arriving
        /// after Reader has been cleared.
        /// </summary>
        private void RecordProcess_RecordingBufferSample(object sender, BinaryStreamSampleArgs e)
        {
            Reader?.AddLiveRecordingSamples(e.Samples);
        }

        /// <summary>
        /// A layout swap in the live recording detaches both handlers from that process and cancels
        /// the reader, so Run leaves its loop and reports Canceled.
        /// </summary>
        private void RecordProcess_LayoutSwapped(object sender, EventArgs e)
        {
            if (sender is RecordDataProcess recprc)
            {
                recprc.RecordingBufferSample -= RecordProcess_RecordingBufferSample;
                recprc.LayoutSwapped -= RecordProcess_LayoutSwapped;
            }
            Reader?.Cancel();
        }

        /// <summary>
        /// Every published status goes through here; repeated states are dropped, and a send
        /// failure is only logged.
        /// </summary>
        private void PublishStreamStatus(TcIoTBinaryStreamClient binStreamClient, HistStreamState state, long dataTimestamp)
        {
            if (!TryMarkStatusSent(state))
            {
                return;
            }

            string statusText = ToStatusText(state);

            TcIoTStream_Status status = new TcIoTStream_Status(statusText);
            if (IsValidFileTime(dataTimestamp))
            {
                // FromFileTimeUtc throws for values outside the DateTime range, hence the check
                // above; zero or negative timestamps send the status without a time.
                status.CurrentTime = DateTime.FromFileTimeUtc(dataTimestamp);
            }

            // Streaming can fail independently of the recording state. The client
            // still needs an explicit status to leave progress 100% / running.
            if (binStreamClient.SendStreamStatus(status) != 0)
            {
                ASP_Logging.LogStorageError($"GetHistoricalStream error: failed to send stream status '{statusText}'.", "", "");
            }
        }

        private static string ToStatusText(HistStreamState state)
        {
            // Paused is mapped explicitly; all other states use their enum name.
            return state switch
            {
                HistStreamState.Paused => "Paused",
                _ => state.ToString()
            };
        }

        private static bool IsValidFileTime(long dataTimestamp)
        {
            // The upper bound is the file time of DateTime.MaxValue, so any accepted value
            // converts without error.
            return dataTimestamp > 0 && dataTimestamp <= DateTime.MaxValue.ToFileTimeUtc();
        }

        /// <summary>
        /// Compares only with the last published state, so Running, Stalled, Running sends three
        /// messages, while Running twice sends one.
        /// </summary>
        private bool TryMarkStatusSent(HistStreamState state)
        {
            // Avoid spamming the same status, but always send when the stream task
            // reaches a new terminal or non-terminal state.
            if (_LastSentStatus == state)
            {
                return false;
            }

            _LastSentStatus = state;
            return true;
        }

        private void Reader_TraceMsgSend(object sender, TraceMsgEventArgs e)
        {
            // Reader trace messages are logged at error level.
            ASP_Logging.LogStorageError($"Get Historical Data Process: {e.Message}", "", "");
        }

        /// <summary>
        /// Equality needs both the same stream guid and the same current Status, so two objects can
        /// stop being equal once one changes state; GetHashCode sums the hashes of the same two
        /// values.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not GetHistoricalDataProcess process)
            {
                return false;
            }

            return _GlobalHistoricalStreamGuid.Equals(process._GlobalHistoricalStreamGuid) && Status.Equals(process.Status);
        }

        public override int GetHashCode()
        {
            return _GlobalHistoricalStreamGuid.GetHashCode() + Status.GetHashCode();
        }

        #endregion Task

        #region EventArgs

        /// <summary>
        /// Carries no data; handlers read the new state from the sender's Status.
        /// </summary>
        public class StatusUpdateEventArgs : EventArgs
        {
            public StatusUpdateEventArgs()
            {
            }
        }

        #endregion   EventArgs
    }

    /// <summary>
    /// Matches processes by stream guid alone, ignoring Status, so a process is found again
    /// whatever state it is in.
    /// </summary>
    public class HistDataProcessGuidComparer : IEqualityComparer<GetHistoricalDataProcess>
    {
        public bool Equals(GetHistoricalDataProcess x, GetHistoricalDataProcess y)
        {
            return x.GlobalHistoricalStreamGuid == y.GlobalHistoricalStreamGuid;
        }

        public int GetHashCode([DisallowNull] GetHistoricalDataProcess obj)
        {
            return obj.GlobalHistoricalStreamGuid.GetHashCode();
        }
    }
}
