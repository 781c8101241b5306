/*
 * Requests historical recordings from an analytics storage provider over a binary IoT stream and
 * tracks the replies. A request first needs the stream description, which arrives through
 * OnDesc_Receive or SetDescription and is read through the blocking Description getter; its stream
 * topic, layout and recording ID are copied into a get-historical command. Before that command
 * goes out through the provider client, the result data and symbols topics are subscribed and
 * remembered. Later pause, continue, stop, restart, update and parameterless cancel calls address
 * the same remembered result topic. Symbols messages on that topic drive HasStarted, HasFinished
 * and their events, and all other messages go to the base class. Every operation exists twice: as
 * an async method returning Task<int> and as a blocking method returning int.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Communication.Client
{
    /// <summary>
    /// Two clients work together here. The binary stream thin client from the base handles
    /// subscriptions and publishing. The storage provider client carries the get-historical, state
    /// and cancel commands. The result topics built below connect the commands to the replies.
    /// </summary>
    public class HistoricalBinaryStreamClient : TcIoTBinaryStreamThinClientBase, IHistoricalBinaryStreamClient
    {
        #region Members
        /// <summary>
        /// OnDesc_Receive signals this after it stores a description, and the Description getter
        /// waits on it. Because it is an AutoResetEvent, each Set releases one waiting thread and
        /// then resets.
        /// </summary>
        private System.Threading.AutoResetEvent waitEvtDesc = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// Cached description. OnDesc_Receive writes it under objDescLock, SetDescription replaces
        /// it, and Dispose disposes it. HasDescription tests it without waiting.
        /// </summary>
        private TcIoTAlySPHistoricalStream_Desc _Description = null;
        /// <summary>
        /// Guards _Description between the thread that receives descriptions and callers of the
        /// Description getter.
        /// </summary>
        private object objDescLock = new object();

        /// <summary>
        /// Hides the base constant so that DefaultFlags can report this client's own set:
        /// at-least-once MQTT QoS with both subscription and publishing. The client needs both,
        /// because it subscribes to result topics and publishes descriptions.
        /// </summary>
        public new const IotClientFlags DEFAULT_FLAGS = (IotClientFlags.E_MqttQoS_LeastOnce | IotClientFlags.E_WithSubscription | IotClientFlags.E_WithPublish);

        /// <summary>
        /// Result topic of the most recent request. The parameterless cancel calls and all
        /// state-change calls send it to the provider, so they always act on the last request
        /// started from this instance.
        /// </summary>
        private string resultStreamTopic = "";
        /// <summary>
        /// Full symbols topic of the latest request. OnBytesReceived accepts a symbols message only
        /// when its topic matches this one, so symbols for earlier requests fall through to the
        /// base class.
        /// </summary>
        private string resultStreamTopicSymbols = "";
        /// <summary>
        /// Full data topic of the latest request. It is subscribed only when addDataNotificaton is
        /// true, and its messages are handled by the base class.
        /// </summary>
        private string resultStreamTopicData = "";
        #endregion

        #region Ctor.
        /// <summary>
        /// The base receives a thin stream client made by the provider client's factory. The
        /// provider client itself is kept, because every command is sent through it.
        /// </summary>
        public HistoricalBinaryStreamClient(ITcAlyStorageProviderInstanceClient client) : base(client.ClientFactory.CreateTcIoTBinaryStreamThinClientInstance())
        {
            this.AnalyticsStorageProvider = client;
        }
        #endregion

        #region Events.
        /// <summary>
        /// Raised from OnDesc_Receive with the notification topic and the parsed description, after
        /// the description has been cached. NewDescription follows it without arguments.
        /// </summary>
        public event EventHandler<HistoricalStreamDescEventArgs> Desc_Receive;

        public event EventHandler NewDescription;
        /// <summary>
        /// Raised when a non-empty symbols message arrives on the current symbols topic, after
        /// HasStarted is set.
        /// </summary>
        public event EventHandler HistoricalStreamStarted;
        /// <summary>
        /// Raised when an empty symbols message arrives on the current symbols topic, after
        /// HasFinished is set and before the symbol info is disposed.
        /// </summary>
        public event EventHandler HistoricalStreamFinished;
        #endregion

        #region Properties.
        public override IotClientFlags DefaultFlags => DEFAULT_FLAGS;
        public ITcAlyStorageProviderInstanceClient AnalyticsStorageProvider { get; }
        public bool HasDescription => _Description != null;
        /// <summary>
        /// Both flags are cleared each time a request is sent. They are set again only by symbols
        /// messages for that request.
        /// </summary>
        public bool HasStarted { get; private set; } = false;
        public bool HasFinished { get; private set; } = false;

        /// <summary>
        /// Hides the base member of the same name. It holds the symbol layout received on the
        /// result symbols topic, and an empty symbols message disposes and clears it. Name lookups
        /// in GetHistoricalData use the base SymbolInfo, not this property.
        /// </summary>
        public new ITcIoTStream_Symbols HistoricalStreamSymbolInfo { get; private set; } = null;

        /// <summary>
        /// When nothing is cached yet, the caller blocks for up to Timeout until OnDesc_Receive
        /// signals. If the time runs out, the getter still returns the field, which may be null,
        /// and the request builders that read StreamTopic from it then throw
        /// NullReferenceException.
        /// </summary>
        public TcIoTAlySPHistoricalStream_Desc Description
        {
            get
            {
                if (_Description == null)
                {
                    waitEvtDesc.WaitOne(this.Timeout);
                }

                lock (objDescLock)
                {
                    return _Description;
                }
            }
        }

        /// <summary>
        /// Parses raw bytes into the cached description without taking objDescLock and without
        /// raising the description events. A null array leaves the current description in place.
        /// </summary>
        public void SetDescription(byte[] description)
        {
            if(description != null)
            {
                _Description = new TcIoTAlySPHistoricalStream_Desc(description, false);
            }
        }
        #endregion

        #region Public Async Methods.
        /// <summary>
        /// Publishes the description's raw bytes through the base overload that takes a byte array.
        /// </summary>
        public Task<int> SendStreamDescriptionAsync(TcIoTAlySPHistoricalStream_Desc desc)
        {
            return base.SendStreamDescriptionAsync(desc.RawData);
        }

        /// <summary>
        /// Cancels the latest request by passing the remembered result topic.
        /// </summary>
        public Task<int> SendCancelCmdAsync() => SendCancelCmdAsync(this.resultStreamTopic);
        /// <summary>
        /// Builds a historical-data cancel command whose single parameter is the result topic that
        /// identifies the request, then forwards it to the provider client.
        /// </summary>
        public Task<int> SendCancelCmdAsync(string resultTopic)
        {
            using (TcIoTAlySPCancel_Cmd cmd = new TcIoTAlySPCancel_Cmd())
            {
                cmd.Type = CancelType.HistoricalData;
                cmd.Parameter = new List<string>();
                cmd.Parameter.Add(resultTopic);

                return this.SendCancelCmdAsync(cmd);
            }
        }

        public Task<int> SendCancelCmdAsync(TcIoTAlySPCancel_Cmd cmd)
        {
            return this.AnalyticsStorageProvider.SendCancelCmdAsync(cmd);
        }

        /// <summary>
        /// Simplest request form: all symbols, delivered on a freshly generated result topic. The
        /// defaults are passed into the command as they are: 5000 for the maximum sample count, the
        /// data subscription switched on, and -1 for the user sample time.
        /// </summary>
        public Task<int> GetHistoricalDataAsync(
                                    int recordID,
                                    long startTimestamp,
                                    long endTimestamp,
                                    uint maxSampleCount = 5000,
                                    bool addDataNotificaton = true,
                                    int userSampleTime = -1
                                    )
        {
            // Every call builds a new result topic from "_" plus the stream topic and a new GUID,
            // so concurrent or repeated requests do not share replies. The Description getter
            // waits up to Timeout for a description that has not arrived yet.
            var _resultTopic = CreateTopic($"_{Description.StreamTopic}", Guid.NewGuid().ToString());
            return GetHistoricalDataAsync(recordID, startTimestamp, endTimestamp, SymbolMode.All, null, _resultTopic, maxSampleCount, addDataNotificaton, userSampleTime);
        }

        /// <summary>
        /// Same as above, but the caller supplies the result topic. Replies and later state
        /// commands are matched by this topic alone, so it has to differ from the topics of other
        /// requests that are still running.
        /// </summary>
        public Task<int> GetHistoricalDataAsync(
                                    int recordID,
                                    long startTimestamp,
                                    long endTimestamp,
                                    string resultTopic,
                                    uint maxSampleCount = 5000,
                                    bool addDataNotificaton = true,
                                    int userSampleTime = -1
                                    )
        {
            return GetHistoricalDataAsync(recordID, startTimestamp, endTimestamp, SymbolMode.All, null, resultTopic, maxSampleCount, addDataNotificaton, userSampleTime);
        }

        /// <summary>
        /// Resolves symbol names through the overload below, on a fresh GUID-based result topic as
        /// in the all-symbols form.
        /// </summary>
        public Task<int> GetHistoricalDataAsync(int recordID,
                                     long startTimestamp,
                                     long endTimestamp,
                                     List<string> symbolNames,
                                     uint maxSampleCount = 5000,
                                     bool addDataNotificaton = true,
                                     int userSampleTime = -1
                                    )
        {
            var _resultTopic = CreateTopic($"_{Description.StreamTopic}", Guid.NewGuid().ToString());
            return GetHistoricalDataAsync(recordID, startTimestamp, endTimestamp, symbolNames, _resultTopic, maxSampleCount, addDataNotificaton, userSampleTime);
        }

        /// <summary>
        /// Each name is looked up in the base SymbolInfo. The first unknown name stops the call
        /// with result 1 before anything is subscribed or sent. A null list throws
        /// NullReferenceException in the foreach. An empty list leads to SymbolMode.All with an
        /// empty, non-null symbol list.
        /// </summary>
        public Task<int> GetHistoricalDataAsync(
                                    int recordID,
                                    long startTimestamp,
                                    long endTimestamp,
                                    List<string> symbolNames,
                                    string resultTopic,
                                    uint maxSampleCount = 5000,
                                    bool addDataNotificaton = true,
                                    int userSampleTime = -1
                                    )
        {
            List<HistoricalSymbol> symbols = new List<HistoricalSymbol>();
            foreach (var name in symbolNames)
            {
                var symbol = SymbolInfo.Symbols.FindSymbol(name, false);
                if (symbol != null)
                {
                    // The symbol's IOffset is multiplied by 8 and BitSize is passed unchanged. For
                    // example, IOffset 6 with BitSize 32 becomes offset 48 and size 32.
                    symbols.Add(new HistoricalSymbol(symbol.Name, symbol.DataType, symbol.IOffset * 8, (uint)symbol.BitSize));
                }
                else
                {
                    return Task.FromResult(1);
                }
            }

            // Any resolved symbol switches the request to SymbolMode.Subset. For names "a" and "b"
            // that are both found, the mode is Subset with two entries, in the order of the names.
            return GetHistoricalDataAsync(recordID, startTimestamp, endTimestamp, symbols.Count > 0 ? SymbolMode.Subset : SymbolMode.All, symbols, resultTopic, maxSampleCount, addDataNotificaton, userSampleTime);
        }

        /// <summary>
        /// Fills a get-historical command from the arguments and the cached description: the stream
        /// topic and layout, plus the description's HistStreamID as recording ID. The int record
        /// IDs of the other overloads widen to long here. Each read of Description can wait in the
        /// same way as the getter.
        /// </summary>
        public async Task<int> GetHistoricalDataAsync(long recordID,
                                     long startTimestamp,
                                     long endTimestamp,
                                     SymbolMode mode,
                                     List<HistoricalSymbol> symbols,
                                     string resultTopic,
                                     uint maxSampleCount = 5000,
                                     bool addDataNotificaton = true,
                                     int userSampleTime = -1
                                    )
        {
            // The command is disposed after the request task has completed.
            using (TcIoTAlySPGetHistorical_Cmd cmd = new TcIoTAlySPGetHistorical_Cmd())
            {
                cmd.Topic = Description.StreamTopic;
                cmd.Layout = Description.Layout;
                cmd.RecordID = recordID;
                // Historical streams are binary streams: the data is asked for in the binary format
                // (its name on the wire is "Bin").
                cmd.OutputFormat = RawDataFormat.Bin;
                cmd.StartTimestamp = startTimestamp;
                cmd.EndTimestamp = endTimestamp;
                cmd.MaxSampleCount = maxSampleCount;
                cmd.Mode = mode;
                cmd.Symbols = symbols;
                cmd.ResultTopic = resultTopic;
                cmd.UserSampleTime = userSampleTime;
                cmd.RecordingID = Description.HistStreamID;

                return await GetHistoricalDataAsync(cmd, addDataNotificaton);
            }
        }

        /// <summary>
        /// Final step of every async request, and the entry point for a prebuilt command.
        /// </summary>
        public async Task<int> GetHistoricalDataAsync(TcIoTAlySPGetHistorical_Cmd cmd, bool addDataNotificaton = true)
        {
            // The StreamType name of this client's Type becomes a topic level. For a result topic
            // R and a type name T, CreateTopic combines R, T and "Tx/Data" for data, and R, T and
            // "Tx/Symbols" for symbols.
            string streamTopic = Enum.GetName(typeof(StreamType), this.Type);
            resultStreamTopicData = CreateTopic(cmd.ResultTopic, streamTopic, "Tx/Data");
            resultStreamTopicSymbols = CreateTopic(cmd.ResultTopic, streamTopic, "Tx/Symbols");

            // Subscriptions are made before the command is sent, so replies that arrive straight
            // after it find a subscription already in place. The symbols topic is subscribed in
            // every case, because the start and end of the stream are detected from it.
            if (addDataNotificaton)
            {
                await AddNotificationAsync(resultStreamTopicData);
            }
            await AddNotificationAsync(resultStreamTopicSymbols);

            // Stored only after subscribing. The flags are reset here so that the status of the
            // previous request does not carry over to this one.
            resultStreamTopic = cmd.ResultTopic;
            HasFinished = false;
            HasStarted = false;

            return await this.AnalyticsStorageProvider.SendGetHistoricalDataCmdAsync(cmd);
        }

        /// <summary>
        /// Asks the provider to pause delivery for the latest request. It needs nothing more than
        /// the remembered result topic.
        /// </summary>
        public Task<int> GetHistoricalDataAsync_Pause()
        {
            using (TcIoTAlySPSetGetHistoricalState_Cmd cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
            {
                cmd.State = TcIoTAlySPSetGetHistoricalState.Pause;
                cmd.ResultTopic = resultStreamTopic;

                return this.SetGetHistoricalDataStateAsync(cmd);
            }
        }

        /// <summary>
        /// Resumes the latest request with new delivery settings. The defaults of 50 ms send
        /// duration, 5000 samples and 200 kB package size are copied into the command unchanged.
        /// </summary>
        public Task<int> GetHistoricalDataAsync_Continue(int sendDuration_ms = 50,
                                              uint maxSampleCount = 5000,
                                              int maxPackageSize_kb = 200)
        {
            using (TcIoTAlySPSetGetHistoricalState_Cmd cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
            {
                cmd.State = TcIoTAlySPSetGetHistoricalState.Continue;
                cmd.ResultTopic = resultStreamTopic;
                cmd.SendDuration_ms = sendDuration_ms;
                cmd.MaxSampleCount = maxSampleCount;
                cmd.MaxPackageSize_kb = maxPackageSize_kb;

                return this.SetGetHistoricalDataStateAsync(cmd);
            }
        }

        /// <summary>
        /// Asks the provider to stop delivery for the latest request.
        /// </summary>
        public Task<int> GetHistoricalDataAsync_Stop()
        {
            using (TcIoTAlySPSetGetHistoricalState_Cmd cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
            {
                cmd.State = TcIoTAlySPSetGetHistoricalState.Stop;
                cmd.ResultTopic = resultStreamTopic;

                return this.SetGetHistoricalDataStateAsync(cmd);
            }
        }

        /// <summary>
        /// Restarts the latest request. restartTimestamp defaults to -1 and, like the other
        /// settings, is forwarded unchanged.
        /// </summary>
        public Task<int> GetHistoricalDataAsync_Restart(long restartTimestamp = -1,
                                             int sendDuration_ms = 50,
                                             uint maxSampleCount = 5000,
                                             int maxPackageSize_kb = 200,
                                             long userSampleTime = -1
                                             )
        {
            using (TcIoTAlySPSetGetHistoricalState_Cmd cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
            {
                cmd.State = TcIoTAlySPSetGetHistoricalState.Restart;
                cmd.ResultTopic = resultStreamTopic;
                cmd.RestartTimestamp = restartTimestamp;
                cmd.SendDuration_ms = sendDuration_ms;
                cmd.MaxSampleCount = maxSampleCount;
                cmd.MaxPackageSize_kb = maxPackageSize_kb;
                cmd.UserSampleTime = userSampleTime;

                return this.SetGetHistoricalDataStateAsync(cmd);
            }
        }

        /// <summary>
        /// Changes delivery settings of the latest request without changing its running state, by
        /// sending the Update state with the new values.
        /// </summary>
        public Task<int> GetHistoricalDataStateAsync_Update(int sendDuration_ms = 50,
                                                 uint maxSampleCount = 5000,
                                                 int maxPackageSize_kb = 200,
                                                 int userSampleTime = -1)
        {
            using (TcIoTAlySPSetGetHistoricalState_Cmd cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
            {
                cmd.State = TcIoTAlySPSetGetHistoricalState.Update;
                cmd.ResultTopic = resultStreamTopic;
                cmd.SendDuration_ms = sendDuration_ms;
                cmd.MaxSampleCount = maxSampleCount;
                cmd.MaxPackageSize_kb = maxPackageSize_kb;
                cmd.UserSampleTime = userSampleTime;

                return this.SetGetHistoricalDataStateAsync(cmd);
            }
        }

        /// <summary>
        /// Shared exit for all state-change calls. The command goes through the provider client,
        /// not through this stream's own topics.
        /// </summary>
        public Task<int> SetGetHistoricalDataStateAsync(TcIoTAlySPSetGetHistoricalState_Cmd cmd)
        {
            return this.AnalyticsStorageProvider.SendSetGetHistoricalDataStateCmdAsync(cmd);
        }

        /// <summary>
        /// Publishes a stream description on behalf of the storage identified by storageGuid, using
        /// the description's raw bytes.
        /// </summary>
        public Task<int> SendStorageStreamDescriptionAsync(TcIoTAlySPHistoricalStream_Desc desc, Guid storageGuid)
        {
            return SendStorageStreamDescriptionAsync(desc.RawData, storageGuid);
        }

        public Task<int> SendStorageStreamDescriptionAsync(byte[] data, Guid storageGuid)
        {
            // The topic levels are MainTopic, "Slaves", the GUID, StreamTopic, the StreamType name
            // of Type and "Tx/Desc". The final true is passed to SendDataAsync as it is.
            var typeName = Enum.GetName(typeof(StreamType), this.Type);
            return SendDataAsync(CreateTopic(MainTopic, "Slaves", storageGuid.ToString(), StreamTopic, typeName, "Tx/Desc"), data, true);
        }

        public Task<int> SendStorageDeviceDescriptionAsync(ITcIoTDevice_Desc desc, Guid storageGuid)
        {
            return SendStorageDeviceDescriptionAsync(desc.RawData, storageGuid);
        }

        /// <summary>
        /// The text is turned into bytes with Encoding.Default, so the bytes depend on the
        /// runtime's default encoding.
        /// </summary>
        public Task<int> SendStorageDeviceDescriptionAsync(string desc, Guid storageGuid)
        {
            return SendStorageDeviceDescriptionAsync(System.Text.Encoding.Default.GetBytes(desc), storageGuid);
        }

        public Task<int> SendStorageDeviceDescriptionAsync(byte[] desc, Guid storageGuid)
        {
            // Unlike the stream description, the device description topic has no StreamType level
            // and ends in "Desc".
            return SendDataAsync(CreateTopic(MainTopic, "Slaves", storageGuid.ToString(), StreamTopic, "Desc"), desc, true);
        }

        public Task<int> SendStorageStreamSymbolInfoAsync(ITcIoTStream_Symbols symbolInfo, Guid storageGuid)
        {
            return SendStorageStreamSymbolInfoAsync(symbolInfo.RawData, storageGuid);
        }

        public Task<int> SendStorageStreamSymbolInfoAsync(byte[] symbolInfo, Guid storageGuid)
        {
            // Symbol info for a storage slave is published under SymbolTopicExtension below the
            // slave's StreamTopic.
            return SendDataAsync(CreateTopic(MainTopic, "Slaves", storageGuid.ToString(), StreamTopic, SymbolTopicExtension), symbolInfo, true);
        }
        #endregion

        #region Public Methods.
        /// <summary>
        /// Hides the base method of the same name and publishes the description's raw bytes through
        /// the base byte-array overload.
        /// </summary>
        public new int SendStreamDescription(TcIoTAlySPHistoricalStream_Desc desc)
        {
            return base.SendStreamDescription(desc.RawData);
        }

        /// <summary>
        /// Blocking cancel of the latest request, using the remembered result topic.
        /// </summary>
        public int SendCancelCmd() => SendCancelCmd(this.resultStreamTopic);
        /// <summary>
        /// Same command layout as the async cancel: type HistoricalData with the result topic as
        /// its only parameter.
        /// </summary>
        public int SendCancelCmd(string resultTopic)
        {
            using (TcIoTAlySPCancel_Cmd cmd = new TcIoTAlySPCancel_Cmd())
            {
                cmd.Type = CancelType.HistoricalData;
                cmd.Parameter = new List<string>();
                cmd.Parameter.Add(resultTopic);

                return this.SendCancelCmd(cmd);
            }
        }

        /// <summary>
        /// Returns the provider client's blocking result.
        /// </summary>
        public int SendCancelCmd(TcIoTAlySPCancel_Cmd cmd)
        {
            return this.AnalyticsStorageProvider.SendCancelCmd(cmd);
        }

        /// <summary>
        /// Blocking twin of the all-symbols request. It returns the provider's int result directly.
        /// </summary>
        public int GetHistoricalData(
                                    int recordID, 
                                    long startTimestamp, 
                                    long endTimestamp, 
                                    uint maxSampleCount = 5000,
                                    bool addDataNotificaton = true,
                                    int userSampleTime = -1
                                    )
        {
            // Same per-request GUID topic scheme as the async path, and it also waits for the
            // description.
            var _resultTopic = CreateTopic($"_{Description.StreamTopic}", Guid.NewGuid().ToString());
            return GetHistoricalData(recordID, startTimestamp, endTimestamp, SymbolMode.All, null, _resultTopic, maxSampleCount, addDataNotificaton, userSampleTime);
        }

        /// <summary>
        /// Blocking request on a caller-chosen result topic. The same uniqueness rule applies as
        /// for the async form.
        /// </summary>
        public int GetHistoricalData(
                                    int recordID, 
                                    long startTimestamp, 
                                    long endTimestamp, 
                                    string resultTopic,
                                    uint maxSampleCount = 5000,
                                    bool addDataNotificaton = true,
                                    int userSampleTime = -1
                                    )
        {
            return GetHistoricalData(recordID, startTimestamp, endTimestamp, SymbolMode.All, null, resultTopic, maxSampleCount, addDataNotificaton, userSampleTime);
        }

        /// <summary>
        /// Blocking request for named symbols on a fresh GUID-based result topic.
        /// </summary>
        public int GetHistoricalData(int recordID, 
                                     long startTimestamp, 
                                     long endTimestamp,
                                     List<string> symbolNames,
                                     uint maxSampleCount = 5000,
                                     bool addDataNotificaton = true,
                                     int userSampleTime = -1
                                    )
        {
            // Reading Description here can block for up to Timeout, as in the all-symbols form.
            var _resultTopic = CreateTopic($"_{Description.StreamTopic}", Guid.NewGuid().ToString());
            return GetHistoricalData(recordID, startTimestamp, endTimestamp, symbolNames, _resultTopic, maxSampleCount, addDataNotificaton, userSampleTime);
        }

        /// <summary>
        /// Same resolution rules as the async version. An unknown name gives a plain 1 instead of a
        /// completed task.
        /// </summary>
        public int GetHistoricalData(
                                    int recordID,
                                    long startTimestamp,
                                    long endTimestamp,
                                    List<string> symbolNames,
                                    string resultTopic,
                                    uint maxSampleCount = 5000,
                                    bool addDataNotificaton = true,
                                    int userSampleTime = -1
                                    )
        {
            List<HistoricalSymbol> symbols = new List<HistoricalSymbol>();
            foreach (var name in symbolNames)
            {
                var symbol = SymbolInfo.Symbols.FindSymbol(name, false);
                if (symbol != null)
                {
                    symbols.Add(new HistoricalSymbol(symbol.Name, symbol.DataType, symbol.IOffset * 8, (uint)symbol.BitSize));
                }
                else
                {
                    return 1;
                }
            }

            return GetHistoricalData(recordID, startTimestamp, endTimestamp, symbols.Count > 0 ? SymbolMode.Subset : SymbolMode.All, symbols, resultTopic, maxSampleCount, addDataNotificaton, userSampleTime);
        }

        /// <summary>
        /// Blocking counterpart of the command builder. The command stays alive until
        /// SendGetHistoricalDataCmd returns, because that call completes inside the using block.
        /// </summary>
        public int GetHistoricalData(long recordID, 
                                     long startTimestamp, 
                                     long endTimestamp, 
                                     SymbolMode mode,
                                     List<HistoricalSymbol> symbols,
                                     string resultTopic,
                                     uint maxSampleCount = 5000,
                                     bool addDataNotificaton = true,
                                     int userSampleTime = -1
                                    )
        {
            using (TcIoTAlySPGetHistorical_Cmd cmd = new TcIoTAlySPGetHistorical_Cmd())
            {
                cmd.Topic = Description.StreamTopic;
                cmd.Layout = Description.Layout;
                cmd.RecordID = recordID;
                cmd.OutputFormat = RawDataFormat.Bin;
                cmd.StartTimestamp = startTimestamp;
                cmd.EndTimestamp = endTimestamp;
                cmd.MaxSampleCount = maxSampleCount;
                cmd.Mode = mode;
                cmd.Symbols = symbols;
                cmd.ResultTopic = resultTopic;
                cmd.UserSampleTime = userSampleTime;
                cmd.RecordingID = Description.HistStreamID;

                return GetHistoricalData(cmd, addDataNotificaton);
            }
        }

        /// <summary>
        /// Same order as the async version: subscribe, remember the topic, reset the flags, then
        /// send. Here AddNotification blocks instead of being awaited.
        /// </summary>
        public int GetHistoricalData(TcIoTAlySPGetHistorical_Cmd cmd, bool addDataNotificaton = true)
        {
            string streamTopic = Enum.GetName(typeof(StreamType), this.Type);
            resultStreamTopicData = CreateTopic(cmd.ResultTopic, streamTopic, "Tx/Data");
            resultStreamTopicSymbols = CreateTopic(cmd.ResultTopic, streamTopic, "Tx/Symbols");

            if(addDataNotificaton)
            {
                AddNotification(resultStreamTopicData);
            }
            AddNotification(resultStreamTopicSymbols);

            resultStreamTopic = cmd.ResultTopic;
            HasFinished = false;
            HasStarted = false;

            return this.AnalyticsStorageProvider.SendGetHistoricalDataCmd(cmd);
        }

        /// <summary>
        /// Blocking pause for the latest request.
        /// </summary>
        public int GetHistoricalData_Pause()
        {
            using (TcIoTAlySPSetGetHistoricalState_Cmd cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
            {
                cmd.State = TcIoTAlySPSetGetHistoricalState.Pause;
                cmd.ResultTopic = resultStreamTopic;

                return this.SetGetHistoricalDataState(cmd);
            }
        }

        /// <summary>
        /// Blocking continue with the same defaults as the async version.
        /// </summary>
        public int GetHistoricalData_Continue(int sendDuration_ms = 50,
                                              uint maxSampleCount = 5000,
                                              int maxPackageSize_kb = 200)
        {
            using (TcIoTAlySPSetGetHistoricalState_Cmd cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
            {
                cmd.State = TcIoTAlySPSetGetHistoricalState.Continue;
                cmd.ResultTopic = resultStreamTopic;
                cmd.SendDuration_ms = sendDuration_ms;
                cmd.MaxSampleCount = maxSampleCount;
                cmd.MaxPackageSize_kb = maxPackageSize_kb;

                return this.SetGetHistoricalDataState(cmd);
            }
        }

        /// <summary>
        /// Blocking stop for the latest request.
        /// </summary>
        public int GetHistoricalData_Stop()
        {
            using (TcIoTAlySPSetGetHistoricalState_Cmd cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
            {
                cmd.State = TcIoTAlySPSetGetHistoricalState.Stop;
                cmd.ResultTopic = resultStreamTopic;

                return this.SetGetHistoricalDataState(cmd);
            }
        }

        /// <summary>
        /// Blocking restart; restartTimestamp and userSampleTime are long values, as in the async
        /// version.
        /// </summary>
        public int GetHistoricalData_Restart(long restartTimestamp = -1, 
                                             int sendDuration_ms = 50,
                                             uint maxSampleCount = 5000,
                                             int maxPackageSize_kb = 200,
                                             long userSampleTime = -1
                                             )
        {
            using (TcIoTAlySPSetGetHistoricalState_Cmd cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
            {
                cmd.State = TcIoTAlySPSetGetHistoricalState.Restart;
                cmd.ResultTopic = resultStreamTopic;
                cmd.RestartTimestamp = restartTimestamp;
                cmd.SendDuration_ms = sendDuration_ms;
                cmd.MaxSampleCount = maxSampleCount;
                cmd.MaxPackageSize_kb = maxPackageSize_kb;
                cmd.UserSampleTime = userSampleTime;

                return this.SetGetHistoricalDataState(cmd);
            }
        }

        /// <summary>
        /// Blocking settings update for the latest request.
        /// </summary>
        public int GetHistoricalDataState_Update(int sendDuration_ms = 50,
                                                 uint maxSampleCount = 5000,
                                                 int maxPackageSize_kb = 200,
                                                 int userSampleTime = -1)
        {
            using (TcIoTAlySPSetGetHistoricalState_Cmd cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
            {
                cmd.State = TcIoTAlySPSetGetHistoricalState.Update;
                cmd.ResultTopic = resultStreamTopic;
                cmd.SendDuration_ms = sendDuration_ms;
                cmd.MaxSampleCount = maxSampleCount;
                cmd.MaxPackageSize_kb = maxPackageSize_kb;
                cmd.UserSampleTime = userSampleTime;

                return this.SetGetHistoricalDataState(cmd);
            }
        }

        /// <summary>
        /// Shared blocking exit of the state-change calls, through the provider client.
        /// </summary>
        public int SetGetHistoricalDataState(TcIoTAlySPSetGetHistoricalState_Cmd cmd)
        {
            return this.AnalyticsStorageProvider.SendSetGetHistoricalDataStateCmd(cmd);
        }

        public int SendStorageStreamDescription(TcIoTAlySPHistoricalStream_Desc desc, Guid storageGuid)
        {
            return SendStorageStreamDescription(desc.RawData, storageGuid);
        }

        /// <summary>
        /// Same topic layout as the async stream description, ending in the StreamType name and
        /// "Tx/Desc".
        /// </summary>
        public int SendStorageStreamDescription(byte[] data, Guid storageGuid)
        {
            var typeName = Enum.GetName(typeof(StreamType), this.Type);
            return SendData(CreateTopic(MainTopic, "Slaves", storageGuid.ToString(), StreamTopic, typeName, "Tx/Desc"), data, true);
        }

        public int SendStorageDeviceDescription(ITcIoTDevice_Desc desc, Guid storageGuid)
        {
            return SendStorageDeviceDescription(desc.RawData, storageGuid);
        }

        /// <summary>
        /// Converts the text with Encoding.Default before publishing, as the async version does.
        /// </summary>
        public int SendStorageDeviceDescription(string desc, Guid storageGuid)
        {
            return SendStorageDeviceDescription(System.Text.Encoding.Default.GetBytes(desc), storageGuid);
        }

        public int SendStorageDeviceDescription(byte[] desc, Guid storageGuid)
        {
            // Device description topic without a StreamType level.
            return SendData(CreateTopic(MainTopic, "Slaves", storageGuid.ToString(), StreamTopic, "Desc"), desc, true);
        }

        public int SendStorageStreamSymbolInfo(ITcIoTStream_Symbols symbolInfo, Guid storageGuid)
        {
            return SendStorageStreamSymbolInfo(symbolInfo.RawData, storageGuid);
        }
        
        public int SendStorageStreamSymbolInfo(byte[] symbolInfo, Guid storageGuid)
        {
            // Symbol info topic under SymbolTopicExtension, as in the async version.
            return SendData(CreateTopic(MainTopic, "Slaves", storageGuid.ToString(), StreamTopic, SymbolTopicExtension), symbolInfo, true);
        }
        #endregion

        #region OnReceived.
        /// <summary>
        /// Handles only symbols messages of the current request. The cheap suffix test comes first,
        /// then a case-insensitive comparison with the stored symbols topic. Everything else goes
        /// to the base, including data messages and symbols of older requests.
        /// </summary>
        protected override void OnBytesReceived(string notification, byte[] data)
        {
            if (notification.EndsWith("Tx/Symbols") && string.Compare(resultStreamTopicSymbols, notification, true) == 0)
            {
                // A null or empty symbols payload marks the end of the stream. OnFinished runs
                // before the symbol info is disposed, so finished handlers can still read
                // HistoricalStreamSymbolInfo.
                if (data == null || data.Length == 0)
                {
                    OnFinished();
                    if(HistoricalStreamSymbolInfo != null)
                    {
                        HistoricalStreamSymbolInfo.Dispose();
                        HistoricalStreamSymbolInfo = null;
                    }
                }
                else
                {
                    // A non-empty payload carries the symbol layout of the result. It is stored
                    // before OnStarted so that started handlers can see it.
                    HistoricalStreamSymbolInfo = CreateIoTStreamSymbols(data);
                    OnStarted();
                }
            }
            else
            {
                base.OnBytesReceived(notification, data);
            }
        }

        /// <summary>
        /// Parses the description through the event args, caches it under the lock, raises both
        /// events, and only then sets waitEvtDesc. A thread blocked in the Description getter
        /// therefore continues after the handlers have run on this thread.
        /// </summary>
        protected override void OnDesc_Receive(string notification, byte[] data)
        {
            HistoricalStreamDescEventArgs args = new HistoricalStreamDescEventArgs(notification, data);

            lock (objDescLock)
            {
                _Description = args.Description;
            }

            Desc_Receive?.Invoke(this, args);
            NewDescription?.Invoke(this, EventArgs.Empty);

            waitEvtDesc.Set();
        }

        /// <summary>
        /// Sets the flag before raising the event, so handlers that read HasStarted see true.
        /// </summary>
        protected void OnStarted()
        {
            HasStarted = true;
            HistoricalStreamStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets the flag before raising the event, so handlers that read HasFinished see true.
        /// </summary>
        protected void OnFinished()
        {
            HasFinished = true;
            HistoricalStreamFinished?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Overrides.
        /// <summary>
        /// Returns the client's Topic, so logging the instance shows which stream it serves.
        /// </summary>
        public override string ToString()
        {
            return this.Topic;
        }
        #endregion

        #region Dispose.
        /// <summary>
        /// The cached description is disposed only when disposing is true, that is, on an explicit
        /// Dispose call. The base Dispose is called afterwards in both cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if(this._Description != null)
                {
                    _Description.Dispose();
                }
                this._Description = null;
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
