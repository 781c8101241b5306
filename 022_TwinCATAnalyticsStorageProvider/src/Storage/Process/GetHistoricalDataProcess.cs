/*
 * Streams a stored historical recording, or a single record of it, to a result topic as a binary
 * stream. Run finds the recording from the input's RecordingID or RecordID. It then sends a stream
 * description and symbol info, narrowed to the requested symbols if asked, and builds a
 * DataStorageReader over the chosen records. After that it loops, pulling buffers from the reader
 * and sending them until the data ends or is canceled. When the request is open-ended and a live
 * RecordDataProcess covers a matching record, that process's live samples are fed into the reader.
 * Each Status change raises StatusUpdate, and the reader-based properties report progress only
 * while a reader exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

using TwinCAT.Analytics.StorageProvider;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Storage.Services.Helper;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Helper;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Storage.Process
{
    /// <summary>
    /// One instance serves one stream request: the constructor connects the store, and Run does all
    /// of the streaming.
    /// </summary>
    public class GetHistoricalDataProcess
    {
        /// <summary>
        /// Assigned only through the Status property, so every change of state raises StatusUpdate.
        /// </summary>
        private HistStreamState _Status;
        private HistoricalStreamStatisticInfo _StatisticInfo = new HistoricalStreamStatisticInfo();
        private GetHistoricalStreamInput _Input;
        private IDataStore _Store;
        private ITcIoTCommunication _Communication;
        private Guid _GlobalHistoricalStreamGuid = Guid.Empty;

        public GetHistoricalDataProcess(
            Guid historicalStreamGuid,
            string resultTopic, 
            IDataStore storage, 
            GetHistoricalStreamInput input,
            ITcIoTCommunication communication,
            RecordDataProcessList recordProcesses)
        {
            _GlobalHistoricalStreamGuid = historicalStreamGuid;
            // The statistics carry the result topic, while the binary client later takes its topic
            // from _Input.ResultTopic.
            _StatisticInfo.Topic =  resultTopic;

            _Input = input;
            _Store = storage;
            // The store is connected as soon as the process is built; Run goes ahead only if
            // StorageStatus then reports Connected.
            _Store.Connect(false, "");
            _Communication = communication;
            RecordDataProcesses = recordProcesses;
        }

        public event EventHandler<StatusUpdateEventArgs> StatusUpdate;

        public class StatusUpdateEventArgs : EventArgs
        {
            public StatusUpdateEventArgs()
            {

            }
        }

        private RecordDataProcessList RecordDataProcesses { get; }

        public DataStorageReader Reader { get; private set; }

        public HistoricalStreamStatisticInfo StatisticInfo => _StatisticInfo;

        public Guid GlobalHistoricalStreamGuid => _GlobalHistoricalStreamGuid;

        public HistStreamState Status
        {
          get
          {
            return _Status;
          }
          set
          {
              // StatusUpdate fires only on a real change, so Run setting Sending for every buffer
              // notifies just once per switch.
              if (value != _Status)
              {
                _Status = value;
                this.StatusUpdate?.Invoke( this, new StatusUpdateEventArgs());
              }
          }
        }

        public Guid StorageGuid => _Store?.StorageGuid ?? Guid.Empty;

        /// <summary>
        /// -1 marks a missing input; Run treats any ID that is not greater than 0 as not given when
        /// it resolves the recording.
        /// </summary>
        public long RecordID => _Input?.RecordID ?? -1;

        public long RecordingID => _Input?.RecordingID ?? -1;

        /// <summary>
        /// These reader-based values fall back to defaults whenever no reader is held: before Run
        /// creates one, and after a normal run clears it.
        /// </summary>
        public int StreamPercentage => Reader?.StreamPercentage ?? 0;

        public int MaxStreamDataLengthKB => Reader?.MaxStreamDataLengthKB ?? 0;

        public int MaxStreamSampleCount => Reader?.MaxStreamSampleCountTo ?? 0;

        /// <summary>
        /// Without a reader this reports 100; during a run it is the same value Run waits between
        /// two sent buffers.
        /// </summary>
        public int SendDuration => Reader?.SendDuration_ms ?? 100;
        /// <summary>
        /// Errors raised while streaming are caught and logged, not rethrown. A missing input or a
        /// disconnected store is logged without streaming anything.
        /// </summary>
        public async Task Run()
        {
            // Set before the checks, so Status stays Starting when the input is missing or the
            // store is not connected.
            Status = HistStreamState.Starting;
            if (_Input != null && _Store.StorageStatus == eStorageStatus.Connected)
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                _StatisticInfo.Start = DateTime.Now;

                try
                {
                    HistoricalRecordingInfo recordingInfo = null;

                    // RecordingID takes precedence, and the recording is found through the record
                    // only when RecordingID is not positive. For example, RecordingID 0 with
                    // RecordID 7 uses record 7's recording.
                    if (RecordingID > 0)
                    {
                        recordingInfo = _Store.GetHistoricalRecordingInfo(RecordingID);
                    }
                    else if (RecordID > 0)
                    {
                        // The record info gives access to its recording info
                        RecordInfo recordInfo = _Store.GetRecordInfo(RecordID);
                        if (recordInfo != null)
                        {
                            recordingInfo = recordInfo.HistoricalRecordingInfo;
                        }

                        // Set the recording ID for the reader
                        if (recordingInfo != null)
                        {
                            // Written back so that the RecordingID property reports the resolved
                            // recording from here on.
                            _Input.RecordingID = (long)recordingInfo.HistoricalID;
                        }
                    }

                    // A RecordID of 0 is rejected here. A negative RecordID streams every record
                    // of the recording, and a positive one streams only that record (see the list
                    // built below).
                    if (recordingInfo != null && recordingInfo.HistoricalID > 0 && _Input.RecordID != 0)
                    {
                        List<TcIoTSymbol> symbolList = new List<TcIoTSymbol>();
                        // The client is disposed when this block ends, after the reader has been
                        // disposed in the inner finally.
                        using (TcIoTBinaryStreamClient binStreamClient = new TcIoTBinaryStreamClient())
                        {
                            binStreamClient.StreamTopic = _Input.ResultTopic;
                            binStreamClient.Init(_Communication);

                            // Symbol info for the whole recording, used unchanged unless specific
                            // symbols are requested.
                            _Store.GetSymInfo(recordingInfo, out var symBuff);

                            // Read header 
                            _Store.GetHeader(recordingInfo, out Guid symLayout, out uint timestampInNanoseconds, out uint streamLength);

                            // A positive user sample time replaces the recorded cycle time. It is
                            // cast to uint and then multiplied by 10000, so 5 becomes 50000.
                            if (_Input.UserSampleTime > 0)
                            {
                                timestampInNanoseconds = (uint)_Input.UserSampleTime * 10000;
                            }

                            byte[] strmSymInfo = null;
                            // The mode decides which symbol info is sent; a mode outside these two
                            // cases leaves strmSymInfo null.
                            switch (_Input.Mode)
                            {
                                case SymbolMode.Default:
                                    strmSymInfo = symBuff;
                                    break;

                                // Requested symbols are packed one after another in the order they
                                // were requested, forming a new, smaller sample layout.
                                case SymbolMode.SelectedSymbols:
                                    // filter for the requested symbols
                                    if (_Input.Symbols.Count > 0)
                                    {
                                        TcIoTStream_Symbols cmd = new TcIoTStream_Symbols(symBuff);

                                        TcIoTSymbolStream strmSymbol = new TcIoTSymbolStream();
                                        // Offsets and length are rebuilt from the symbol sizes.
                                        // Symbols of size 4 and 8 get offsets 0 and 4, and
                                        // streamLength becomes 12, replacing the length from the
                                        // header.
                                        uint bitOffset = 0;
                                        streamLength = 0;
                                        foreach (HistoricalSymbol histSymbol in _Input.Symbols)
                                        {
                                            TcIoTSymbol symbol = cmd.Symbols.FindSymbol(histSymbol.Name);
                                            if (symbol != null)
                                            {
                                                strmSymbol.AddNewSymbol(symbol, bitOffset);
                                                bitOffset += (uint)symbol.Size;
                                                streamLength += (uint)symbol.Size;
                                                symbolList.Add(symbol);
                                            }
                                            else
                                            {
                                                // One unknown name ends the whole request before
                                                // anything is sent; the general catch logs it as not
                                                // started, because Reader is still null.
                                                throw new Exception($"Requested Symbol [{histSymbol.Name}] not found.");
                                            }
                                        }

                                        if (symbolList.Count > 0)
                                        {
                                            strmSymInfo = strmSymbol.GetRawBuffer();
                                        }

                                        // change layout to request specific layout
                                        symLayout = strmSymbol.CreateLayout();
                                    }
                                    else
                                    {
                                        // An empty symbol list streams every symbol, with the
                                        // header's layout and length unchanged.
                                        strmSymInfo = symBuff;
                                    }
                                    break;
                            }

                            // Send stream description
                            TcIoTStream_Desc strmDesc = new TcIoTStream_Desc();
                            // Guid.Parse throws on a malformed SystemID, and that exception ends
                            // in the general catch below.
                            strmDesc.SystemID = Guid.Parse(recordingInfo.SystemID);
                            strmDesc.Layout = symLayout;
                            strmDesc.Source = "TwinCAT Analytics Storage Provider";
                            strmDesc.CycleTime = timestampInNanoseconds;
                            strmDesc.DataSize = streamLength;

                            // Description and symbol info always go out before any data buffer.
                            binStreamClient.SendStreamDescription(strmDesc);
                            binStreamClient.SendStreamSymbolInfo(strmSymInfo);

                            List<RecordInfo> recordList = new List<RecordInfo>();

                            if (_Input.RecordID < 0)
                            {
                                recordList.AddRange(_Store.BrowseRecords(recordingInfo));
                            }
                            else
                            {
                                recordList.Add(_Store.GetRecordInfo(_Input.RecordID, recordingInfo));
                            }

                            RecordDataProcess recordProcess = null;
                            // For open-ended requests (EndTimestamp < 0) the latest end among the
                            // scanned records is used. For example, -1 with records ending at 100
                            // and 250 gives 250.
                            long lastRecordEndTimeStamp = _Input.EndTimestamp;
                            foreach (var record in recordList)
                            {

                                if (_Input.EndTimestamp < 0)
                                {
                                    lastRecordEndTimeStamp = Math.Max(record.EndTimestampTicks, lastRecordEndTimeStamp);
                                }

                                if (DataStorageReader.IsRecordInsideOfRange(_Input.StartTimestamp, _Input.EndTimestamp, record.StartTimestampTicks, record.EndTimestampTicks))
                                {
                                    // The first in-range record with a live RecordDataProcess
                                    // stops the scan, so records after it add nothing to the end
                                    // timestamp.
                                    recordProcess = RecordDataProcesses.Find(record.RecordID);

                                    if (recordProcess != null)
                                    {
                                        break;
                                    }
                                }
                            }

                            // symbolList is empty unless selected symbols were resolved, and the
                            // end passed in is the resolved lastRecordEndTimeStamp rather than the
                            // raw input.
                            Reader = 
                                new DataStorageReader(
                                    _Store, 
                                    _Input.StartTimestamp, 
                                    lastRecordEndTimeStamp, 
                                    recordingInfo, 
                                    recordList,
                                    symbolList,
                                    _Input.Mode, 
                                    symLayout, 
                                    _Input.StartMode_Paused);

                            Reader.TraceMsgSend += Reader_TraceMsgSend;

                            // The finally detaches from the live process and disposes the reader,
                            // even when sending throws.
                            try
                            {

                            Reader.MaxStreamDataLengthKB = 1024;

                            // From and Step are capped at 100 and 500 but never exceed To.
                            // MaxSampleCount 50 gives From 50 and Step 50, while 2000 gives From
                            // 100 and Step 500.
                            Reader.MaxStreamSampleCountTo = (int)_Input.MaxSampleCount;
                            Reader.MaxStreamSampleCountFrom = Reader.MaxStreamSampleCountTo < 100 ? Reader.MaxStreamSampleCountTo : 100;
                            Reader.MaxStreamSampleCountStep = Reader.MaxStreamSampleCountTo < 500 ? Reader.MaxStreamSampleCountTo : 500;

                            // Live samples are merged only when the request has no fixed end and a
                            // live recording process was found for an in-range record.
                            Reader.HasActiveRecording = recordProcess != null && _Input.EndTimestamp < 0;

                            Reader.Start(_Input.UserSampleTime);

                            if (Reader.HasActiveRecording)
                            {
                                // Subscribing before SendBufferDataSamples means any samples
                                // raised from that call onward are forwarded into the already
                                // started reader.
                                recordProcess.RecordingBufferSample += RecordProcess_RecordingBufferSample;
                                recordProcess.SendBufferDataSamples();
                            }

                            // The reader was built with the same paused flag; this only makes the
                            // status reflect it.
                            if (_Input.StartMode_Paused)
                            {
                                Status = HistStreamState.Paused;
                            }

                            int index = 1;

                            // By precedence this reads as (not ended and not canceled) or
                            // restarting, so a restart keeps the loop alive even after EndOfData
                            // or Canceled.
                            while (!Reader.EndOfData && !Reader.Canceled || Reader.Restarting)
                            {
                                byte[] buffer = await Reader.GetData();
                                if (buffer != null && buffer.Length > 0)
                                {
                                    Status = HistStreamState.Sending;

                                    // A nonzero return counts as a failed send. It is logged with
                                    // the running buffer index and elapsed time, and it is left
                                    // out of the statistics.
                                    if (binStreamClient.SendStreamData(buffer) != 0)
                                    {
                                        ASP_Logging.LogStorageError($"[{index}] - [{sw.Elapsed}] ERROR Send Data {buffer.Length.ToString()} Bytes");
                                    }
                                    else
                                    {
                                        _StatisticInfo.DataSent(buffer.Length);
                                    }

                                    // This wait between buffers sets the pace of the stream from
                                    // the reader's SendDuration_ms.
                                    await Task.Delay(Reader.SendDuration_ms);
                                    index++;
                                }
                                else
                                {
                                    // The first empty read while still active switches to Loading
                                    // without waiting. Later empty reads, or reads while paused,
                                    // canceled or ended, wait 250 ms so the loop does not spin.
                                    if (!Reader.Canceled && !Reader.EndOfData &&  Status != HistStreamState.Paused && Status != HistStreamState.Loading)
                                    {
                                        Status = HistStreamState.Loading;
                                    }
                                    else
                                    {
                                        await Task.Delay(250);
                                    }
                                }
                            }

                            // Canceled is checked first, so a stream that is both canceled and at
                            // its end reports Canceled.
                            if (Reader.Canceled)
                            {
                                Status = HistStreamState.Canceled;
                                ASP_Logging.LogServerWarning("GetHistorical Data Canceled");
                            }
                            else if (Reader.EndOfData)
                            {
                                Status = HistStreamState.Finished;
                                ASP_Logging.LogStorageOK($"Finish GetHistorical Data [{sw.Elapsed}]");
                            }

                            }
                            finally
                            {
                            // recordProcess may be set even when no handler was attached (a
                            // request with a fixed end); removing a handler that was never added
                            // does nothing.
                            if (recordProcess != null)
                            {
                                recordProcess.RecordingBufferSample -= RecordProcess_RecordingBufferSample;
                            }

                            Reader.Dispose();
                            }
                            // Reached only when the try completes; after an exception Reader keeps
                            // the disposed instance, so the error log below does not add "not
                            // started".
                            Reader = null;
                            // Final statistics call, with zero bytes and the second argument set
                            // to true.
                            _StatisticInfo.DataSent(0, true);
                        }
                    }
                    else
                    {
                        // Reached when no recording could be resolved, or when RecordID is 0.
                        ASP_Logging.LogStorageError($"Error while starting historical Stream. No Recording found for RecordingID {RecordingID} or RecordID {RecordID}.");
                    }
                }
                catch (InvalidOperationException _)
                {
                    // The store's recordings are browsed to pick a message: none at all, a
                    // recording matching RecordingID (reported as a duplicate), or none with that
                    // ID.
                    if (!_Store.Browse().Any())
                    {
                        ASP_Logging.LogServerError($"GetHistoricalStream error: No HistoricalStreams available (Recording ID: \"{RecordingID}\")");
                    }
                    else if (_Store.Browse().Any(recording => recording.HistoricalID == RecordingID))
                    {
                        ASP_Logging.LogServerError($"GetHistoricalStream error: More than one HistoricalStream with Recording ID: \"{RecordingID}\")");
                    }
                    else
                    {
                        ASP_Logging.LogServerError($"GetHistoricalStream error: No HistoricalStreams available with Recording ID: \"{RecordingID}\")");
                    }
                }
                catch (Exception ex)
                {
                    // A null Reader means the failure came before the reader was created, so
                    // nothing was streamed.
                    string readerErrMsg = Reader == null ? ", historical Stream not started" : "";
                    ASP_Logging.LogServerError($"GetHistoricalStream error{readerErrMsg}: \"{ex.Message}\")");
                }
            }
            else if (_Store.StorageStatus == eStorageStatus.Connected)
            {
                ASP_Logging.LogStorageError($"Start of HistoricalStream with Guid '{GlobalHistoricalStreamGuid}' not possible, because Input parameter are missing.");
            }
            else
            {
                ASP_Logging.LogStorageError($"Start of HistoricalStream with Guid '{GlobalHistoricalStreamGuid}' not possible, because Storage has no connection to Source.");
            }
        }

        /// <summary>
        /// The null check drops live samples that arrive after Run has cleared Reader.
        /// </summary>
        private void RecordProcess_RecordingBufferSample(object sender, BinaryStreamSampleArgs e)
        {
            // send unhandled liverecorder samples to dataStorageReader
            Reader?.AddLiveRecordingSamples(e.Samples);
        }

        /// <summary>
        /// Every reader trace message goes to the storage error log, whatever its content.
        /// </summary>
        private void Reader_TraceMsgSend(object sender, TraceMsgEventArgs e)
        {
            ASP_Logging.LogStorageError("Get Historical Data Process: " + e.Message);
        }

        /// <summary>
        /// Two instances are equal only when they share the stream Guid and have the same current
        /// Status; HistDataProcessGuidComparer matches on the Guid alone.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is GetHistoricalDataProcess otherProcess))
            {
                return false;
            }
            else if (this._GlobalHistoricalStreamGuid.Equals(otherProcess._GlobalHistoricalStreamGuid))
            {
                return this.Status.Equals(otherProcess.Status);
            }

            return false; ;
        }

        public override int GetHashCode()
        {
            // Built from the same two values as Equals, so the hash changes whenever Status
            // changes.
            return this._GlobalHistoricalStreamGuid.GetHashCode() + this.Status.GetHashCode();
        }
    }

}
