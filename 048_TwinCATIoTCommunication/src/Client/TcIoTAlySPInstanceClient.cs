using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.IoT.Communication.Client
{
    /// <summary>
    /// Provides access to an Analytics Storage Provider instance
    /// </summary>
    public class TcIoTAlySPInstanceClient : TcIoTClient
    {
        /// <summary>
        /// Default flags connect the client on init, auto-connect every historical stream client it
        /// creates and subscribe to the historical stream descriptions during init.
        /// </summary>
        public const IotClientFlags DEFAULT_FLAGS = IotClientFlags.ConnectTcIoTClientAutomatically | IotClientFlags.AlySP_AutoConnectHistoricalStreams | IotClientFlags.AlySP_RegisterHistoricalStreamDescriptions;
        public const string StorageProviderName = "TcAnalyticsStorageProvider";
        /// <summary>
        /// Last-will payload registered on the instance Desc topic. The broker publishes it if this
        /// connection drops, so subscribers see the provider as offline. The "#SPGUID#" marker is
        /// sent as it stands, because GetLastWillMessage returns this text unchanged.
        /// </summary>
        public const string StorageProviderLastWillMsg = "{\r\n\t\"online\": false,\r\n\t\"info\":\r\n\t{\r\n\t\t\"providerGuid\": \"#SPGUID#\"\r\n\t}\r\n}";

        #region -> Events
        /// <summary>
        /// Analytics Storage Provider Instance Description received
        /// </summary>
        /// <exclude/>
        public event EventHandler<TcIoTAlySPInstanceDescEventArgs> InstanceDesc_Receive;

        /// <summary>
        /// Analytics Storage Provider Event Message received
        /// </summary>
        /// <exclude/>
        public event EventHandler<TcIoTAlySPEventMsgEventArgs> EventMsg_Receive;

        /// <summary>
        /// Analytics Storage Provider Historical Binary Stream received
        /// </summary>
        /// <exclude/>
        public event EventHandler<TcIoTAlySPHistoricalBinStreamEventArgs> HistoricalStream_Receive;

        /// <summary>
        /// Occurs when a new instance description has been received
        /// </summary>
        public event EventHandler NewInstanceDescription;

        /// <summary>
        /// Occurs when the list of Historical Streams changed
        /// </summary>
        public event EventHandler HistoricalStreamListChanged;

        /// <summary>
        /// Occurs when the list of recordings changed
        /// </summary>
        public event EventHandler RecordingsListChanged;
        #endregion

        #region -> Properties
        private Guid _ProviderGuid;
        /// <summary>
        /// Gets or sets the guid of the storage provider instance. Can only be changed before the client is initialized.
        /// </summary>
        public Guid ProviderGuid
        {
            get
            {
                return _ProviderGuid;
            }
            set
            {
                // Every topic is built from ProviderGuid, and _Init subscribes to those topics.
                // Once Communication is set, a new value is ignored without notice, so topics
                // already subscribed never differ from the ones later compared against.
                if (this.Communication == null)
                    if (_ProviderGuid != value)
                        _ProviderGuid = value;
            }
        }

        private Predicate<TcIoTAlySPHistoricalStream_Desc> _StreamFilter;
        /// <summary>
        /// Gets or sets a filter for historical stream descriptions. Can only be changed before the client is initialized.
        /// </summary>
        public Predicate<TcIoTAlySPHistoricalStream_Desc> StreamFilter
        {
            get
            {
                return _StreamFilter;
            }
            set
            {
                // The filter is fixed once the client is initialized. Stream descriptions rejected
                // by it never produce a stream client and never raise stream events.
                if (this.Communication == null)
                    if (_StreamFilter != value)
                        _StreamFilter = value;
            }
        }

        /// <inheritdoc cref="Flags"/>
        public override IotClientFlags DefaultFlags => DEFAULT_FLAGS;
        /// <inheritdoc cref="Flags"/>
        private bool AutoConnectStreamClients
        {
            get
            {
                // True only when the AlySP_AutoConnectHistoricalStreams bit is set. Each new
                // stream client then gets ConnectTcIoTClientAutomatically, otherwise None.
                return ((this.Flags & IotClientFlags.AlySP_AutoConnectHistoricalStreams) == IotClientFlags.AlySP_AutoConnectHistoricalStreams);
            }
        }


        private TcIoTAlySPInstance_Desc _InstanceDescription;
        /// <summary>
        /// Keyed by the sub-topic between ".../{ProviderGuid}/Historical" and "/Bin/Tx/...". The
        /// same key ties a stream client to its entry in _HistoricalStreamSymbols.
        /// </summary>
        private ConcurrentDictionary<string, TcIoTAlySPHistoricalBinaryStreamClient> _HistoricalStreams;
        /// <summary>
        /// Symbol payloads are cached by sub-topic because a Symbols message can arrive before the
        /// matching Desc. A stream client created later picks up the cached symbols.
        /// </summary>
        private ConcurrentDictionary<string, byte[]> _HistoricalStreamSymbols;

        private TcIoTAlySPRecordData_Desc _RecordingList;
        #endregion

        #region -> Construction
        /// <inheritdoc cref="TcIoTAlySPInstanceClient"/>
        public TcIoTAlySPInstanceClient() : base()
        {
            _HistoricalStreams = new ConcurrentDictionary<string, TcIoTAlySPHistoricalBinaryStreamClient>();
            _HistoricalStreamSymbols = new ConcurrentDictionary<string, byte[]>();
        }
        #endregion

        #region -> Init
        /// <inheritdoc/>
        protected override void _Init(TcIoTCommunication communication)
        {
            base._Init(communication);
            // The instance description must be subscribed first. InstanceDescription blocks until
            // it arrives or Timeout elapses.
            this.AddNotification(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Desc"));

            // The historical wildcard is subscribed only when this flag is set. Otherwise no
            // stream clients are created until AddHistoricalStreamNotification is called.
            if ((this.Flags & IotClientFlags.AlySP_RegisterHistoricalStreamDescriptions) == IotClientFlags.AlySP_RegisterHistoricalStreamDescriptions)
                this.AddHistoricalStreamNotification();

            // This topic is built from one segment holding slashes. OnBytesReceived compares
            // against a topic built from three separate segments, so both must produce the same
            // string.
            this.AddNotification(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Services/RecordData/Desc"));
        }
        /// <inheritdoc/>
        protected override string GetLastWillMessage()
        {
            return StorageProviderLastWillMsg;
        }
        /// <inheritdoc/>
        protected override string GetLastWillTopic()
        {
            // The last will goes to the same Desc topic this client subscribes to, so losing the
            // connection looks like an offline instance description.
            return this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Desc");
        }
        #endregion

        #region -> Info
        /// <summary>
        /// Gets the topic of this storage provider instance
        /// </summary>
        public string WorkTopic => this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString());

        /// <summary>
        /// Gets the general information about this storage provider instance
        /// </summary>
        public TcIoTAlySP_Desc.AnalyticsStorageProviderInfo Info => this.InstanceDescription?.Info;

        #region -> InstanceDescription
        /// <summary>
        /// Gets the received name instance description
        /// </summary>
        public TcIoTAlySPInstance_Desc InstanceDescription
        {
            get
            {
                // A null description blocks the caller up to Timeout and may still return null.
                // The AutoResetEvent releases only one waiter per Set, so concurrent first readers
                // can each wait out the full timeout.
                if (_InstanceDescription == null)
                    waitEvent.WaitOne(this.Timeout);

                // The lock only orders reads against the writer in OnBytesReceived. Callers get
                // the shared object itself, not a copy.
                lock (objDescLock)
                    return _InstanceDescription;
            }
        }

        private object objDescLock = new object();
        private AutoResetEvent waitEvent = new AutoResetEvent(false);
        #endregion

        #region -> HistoricalStreams
        /// <summary>
        /// Gets an enumeration of historical streams published by this storage provider
        /// </summary>
        public List<TcIoTAlySPHistoricalBinaryStreamClient> HistoricalStreams
        {
            get
            {
                // The dictionary is created in the constructor and becomes null only after
                // Dispose. This wait therefore runs only on a disposed client, where the result is
                // null.
                if (_HistoricalStreams == null)
                    waitEvtStream.WaitOne(this.Timeout);
                if (_HistoricalStreams != null)
                    return _HistoricalStreams.Values.ToList();
                else
                    return null;
            }
        }

        private AutoResetEvent waitEvtStream = new AutoResetEvent(false);
        #endregion

        #region -> RecordingList
        /// <summary>
        /// Gets a copy of the recording list
        /// </summary>
        public TcIoTAlySPRecordData_Desc RecordingList
        {
            get
            {
                // Same blocking rule as InstanceDescription: the caller waits up to Timeout for
                // the first RecordData description and may still get null.
                if (_RecordingList == null)
                    waitEventRecord.WaitOne(this.Timeout);

                // Despite "copy" in the summary, this returns the stored object that the next
                // RecordData message replaces.
                lock (objRecordLock)
                    return _RecordingList;
            }
        }

        private object objRecordLock = new object();
        private AutoResetEvent waitEventRecord = new AutoResetEvent(false);

        #endregion
        #endregion

        #region -> Methods
        /// <summary>
        /// Adds a wildcard notification for all incoming messages
        /// </summary>
        /// <returns></returns>
        public int AddMessageNotification()
        {
            // "+" matches exactly one level below Messages. Deeper message topics are not
            // delivered.
            return this.AddNotification(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Messages", "+"));
        }

        public void DeleteMessageNotification()
        {
            // The topic must match the one added exactly, or the broker subscription stays in
            // place.
            this.DeleteNotification(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Messages", "+"));
        }

        /// <summary>
        /// Adds a wildcard notification for all historical stream descriptions of this provider instance
        /// </summary>
        /// <returns></returns>
        public int AddHistoricalStreamNotification()
        {
            return this.AddNotification(this.HistoricalStreamDescriptionsTopic());
        }
        /// <summary>
        /// Deletes the previously added wildcard notification for all historical stream descriptions of this provider instance
        /// </summary>
        public void DeleteHistoricalStreamNotification()
        {
            this.DeleteNotification(this.HistoricalStreamDescriptionsTopic());
        }

        #region -> SendDeviceInstanceDescription
        /// <summary>
        /// Publishes a storage provider instance description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        public int SendDeviceInstanceDescription(TcIoTAlySPInstance_Desc desc)
        {
            // Sent as retained (the final true), so later subscribers receive the last description
            // straight away.
            return this.SendData(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Desc"), desc.RawData, true);
        }
        /// <summary>
        /// Publishes a storage provider instance description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        public int SendDeviceInstanceDescription(byte[] desc)
        {
            // Same retained publish as the overload above, with a payload already serialized.
            return this.SendData(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Desc"), desc, true);
        }
        #endregion

        #region -> SendGetHistoricalDataCmd
        /// <inheritdoc cref="SendGetHistoricalDataCmd(string, Guid, SymbolMode, List{HistoricalSymbol}, int, long, long, string, RawDataFormat)"/>
        [Obsolete]
        public int SendGetHistoricalDataCmd(string topic, Guid symLayout, int recID, long startTimestamp, long endTimestamp, string resultTopic, RawDataFormat dataFormat)
        {
            // Obsolete form: requests all symbols (SymbolMode.All, no symbol list) and leaves the
            // system ID unset.
            return this.SendGetHistoricalDataCmd(topic, symLayout, SymbolMode.All, null, recID, startTimestamp, endTimestamp, resultTopic, dataFormat);
        }

        /// <summary>
        /// Requests the storage provider to publish a historical stream from a specific topic, containing datapoints from a specific record
        /// </summary>
        /// <param name="topic">Source topic of the requested stream</param>
        /// <param name="symLayout">The Layout identifier of the requested stream topic</param>
        /// <param name="symMode">Symbol mode of this requested stream</param>
        /// <param name="symbols">Symbol paths of the requested symbols</param>
        /// <param name="recID">The record ID of the requested stream</param>
        /// <param name="startTimestamp">The requested stream contains only datapoints starting from the defined timestamp.
        /// If this parameter is '0', the provider will be starting to send as soon as possible</param>
        /// <param name="endTimestamp">The requested stream contains only datapoints prior to the defined timestamp. 
        /// If this parameter is '0', the provider will be sending indefinitely, until the timestamp specified in the StopTime parameter is reached.</param>
        /// <param name="resultTopic">The storage service will publish the result of the request to this topic.</param>
        /// <param name="dataFormat"></param>
        /// <returns></returns>
        public int SendGetHistoricalDataCmd(string topic, Guid symLayout, SymbolMode symMode, List<HistoricalSymbol> symbols, int recID, long startTimestamp, long endTimestamp, string resultTopic, RawDataFormat dataFormat)
        {
            // The command is disposed after sending, so RawData must be fully produced inside
            // SendData.
            using (TcIoTAlySPGetHistorical_Cmd cmd = new TcIoTAlySPGetHistorical_Cmd())
            {
                cmd.Topic = topic;
                cmd.Layout = symLayout;
                cmd.Mode = symMode;
                cmd.Symbols = symbols;
                cmd.RecordID = recID;
                cmd.ResultTopic = resultTopic;
                cmd.OutputFormat = dataFormat;
                cmd.StartTimestamp = startTimestamp;
                cmd.EndTimestamp = endTimestamp;

                return this.SendGetHistoricalDataCmd(cmd);
            }
        }

        /// <inheritdoc cref="SendGetHistoricalDataCmd(string, Guid, string, SymbolMode, List{HistoricalSymbol}, int, long, long, string, RawDataFormat)"/>
        [Obsolete]
        public int SendGetHistoricalDataCmd(string topic, Guid symLayout, string systemID, int recID, long startTimestamp, long endTimestamp, string resultTopic, RawDataFormat dataFormat)
        {
            // Obsolete form that keeps the system ID but requests all symbols.
            return this.SendGetHistoricalDataCmd(topic, symLayout, systemID, SymbolMode.All, null, recID, startTimestamp, endTimestamp, resultTopic, dataFormat);
        }

        /// <summary>
        /// Requests the storage provider to publish a historical stream from a specific topic, containing datapoints from a specific record
        /// </summary>
        /// <param name="topic">Source topic of the requested stream</param>
        /// <param name="symLayout">The Layout identifier of the requested stream topic</param>
        /// <param name="symMode">Symbol mode of this requested stream</param>
        /// <param name="symbols">Symbol paths of the requested symbols</param>
        /// <param name="systemID">ID of the system/writer instance that created the record. 
        /// If this parameter is an empty string, all datapoints related to the defined topic will be sent.</param>
        /// <param name="recID">The record ID of the requested stream</param>
        /// <param name="startTimestamp">The requested stream contains only datapoints starting from the defined timestamp.
        /// If this parameter is '0', the provider will be starting to send as soon as possible</param>
        /// <param name="endTimestamp">The requested stream contains only datapoints prior to the defined timestamp. 
        /// If this parameter is '0', the provider will be sending indefinitely, until the timestamp specified in the StopTime parameter is reached.</param>
        /// <param name="resultTopic">The storage service will publish the result of the request to this topic.</param>
        /// <param name="dataFormat"></param>
        /// <returns></returns>
        public int SendGetHistoricalDataCmd(string topic, Guid symLayout, string systemID, SymbolMode symMode, List<HistoricalSymbol> symbols, int recID, long startTimestamp, long endTimestamp, string resultTopic, RawDataFormat dataFormat)
        {
            using (TcIoTAlySPGetHistorical_Cmd cmd = new TcIoTAlySPGetHistorical_Cmd())
            {
                cmd.Topic = topic;
                cmd.Layout = symLayout;
                cmd.SystemID = systemID;
                cmd.Mode = symMode;
                cmd.Symbols = symbols;
                cmd.RecordID = recID;
                cmd.ResultTopic = resultTopic;
                cmd.OutputFormat = dataFormat;
                cmd.StartTimestamp = startTimestamp;
                cmd.EndTimestamp = endTimestamp;

                return this.SendGetHistoricalDataCmd(cmd);
            }
        }

        /// <summary>
        /// Requests the storage provider to publish a historical stream from a specific topic, containing datapoints from a specific record
        /// </summary>
        /// <param name="cmd">the command definition</param>
        /// <returns></returns>
        public int SendGetHistoricalDataCmd(TcIoTAlySPGetHistorical_Cmd cmd)
        {
            // Result codes come straight from SendData. The reply arrives asynchronously on
            // cmd.ResultTopic.
            return this.SendData(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Services/GetHistoricalData/Cmd"), cmd.RawData);
        }
        #endregion

        #region -> SendSetGetHistoricalDataStateCmd
        /// <summary>
        /// Publishes a command that sets or gets the state of a historical stream. 
        /// </summary>
        /// <param name="resultTopic">The storage service will publish the result of the request to this topic.</param>
        /// <param name="state">State of send data process</param>
        /// <param name="sendDuration_ms">Time in milliseconds, during the data shall be send. Afterwards the stream will be stopped. If set to 0, provider will send forever.</param>
        /// <param name="restartTimestamp">Timestamp when re-(start) publishing.</param>
        /// <param name="maxSampleCount">Maximum count of samples, which the stream shall contain. If set to 0, the stream will contain all samples, which exists into the timeslice defined by restart.DateTime -> stop.DateTime.</param>
        /// <param name="maxPackageSize_kb">Maximum size of the payload package in kByte.</param>
        /// <param name="userSampleTime">The time between two samples shall not be less than. In nanoseconds.</param>
        /// <returns></returns>
        public int SendSetGetHistoricalDataStateCmd(string resultTopic, TcIoTAlySPSetGetHistoricalState state, int sendDuration_ms, long restartTimestamp, uint maxSampleCount, int maxPackageSize_kb, long userSampleTime)
        {
            // Disposed as soon as it has been published. All fields must be set before
            // SendSetGetHistoricalDataStateCmd serializes RawData.
            using (TcIoTAlySPSetGetHistoricalState_Cmd cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
            {
                cmd.ResultTopic = resultTopic;
                cmd.State = state;
                cmd.SendDuration_ms = sendDuration_ms;
                cmd.MaxPackageSize_kb = maxPackageSize_kb;
                cmd.RestartTimestamp = restartTimestamp;
                cmd.MaxSampleCount = maxSampleCount;
                cmd.UserSampleTime = userSampleTime;

                return this.SendSetGetHistoricalDataStateCmd(cmd);
            }
        }
        /// <summary>
        /// Publishes a command that provides the actual status of a Historical Stream (except 'source' and 'Active' state)
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public int SendSetGetHistoricalDataStateCmd(TcIoTAlySPSetGetHistoricalState_Cmd cmd)
        {
            return this.SendData(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Services/SetGetHistoricalDataState/Cmd"), cmd.RawData);
        }
        #endregion

        #region -> SendRecordDataCmd
        /// <inheritdoc cref="SendRecordDataCmd(RecordMode, string, RawDataFormat, int, Guid, string, string, string, SymbolMode, Guid, List{HistoricalSymbol})"/>
        [Obsolete]
        public int SendRecordDataCmd(RecordMode recMode, string alias, RawDataFormat dataFormat, int duration, Guid recorder, string recorderAlias, string recName, Guid symLayout, string topic)
        {
            // The old argument order (recName, symLayout, topic) is remapped here. The new
            // overload takes topic before recName and adds mode and symbols.
            return SendRecordDataCmd(recMode, alias, dataFormat, duration, recorder, recorderAlias, topic, recName, SymbolMode.All, symLayout, null);
        }
        /// <summary>
        /// Create a new Record Subscriber and the record itself (cmd = START) or remove an existing Record Subscriber (cmd = STOP).
        /// <para>The guid's and aliases are available in the providers service description (Services/RecordData)</para>
        /// </summary>
        /// <param name="recMode"></param>
        /// <param name="alias">Alias of the subscriber</param>
        /// <param name="dataFormat">Format of the data in the record</param>
        /// <param name="duration">Duration of recording in seconds, (0 = endless)</param>
        /// <param name="recorder">Guid of a device (Instance) that shall write the recording. If 'recorder' parameter is Guid.Empty, the provider will look at these parameters: 'recorderAlias' and 'recname'. If all three parameters are not set, the Storage Provider will write its own recording.</param>
        /// <param name="recorderAlias">Alias of a device (Instance), that shall write the recording. Use this, if 'recorder' is Guid.Empty.</param>
        /// <param name="recName">Name of the recording</param>
        /// <param name="mode">Symbol mode of this produced record</param>
        /// <param name="symLayout">Guid of the TF6100 'All' Symbol (Real-time symbol for the entire IoT configuration)</param>
        /// <param name="symbols">Symbol paths of the selected symbols</param>
        /// <param name="topic">Source topic path of the Record</param>
        /// <returns>0 if everything is OK</returns>
        public int SendRecordDataCmd(RecordMode recMode, string alias, RawDataFormat dataFormat, int duration, Guid recorder, string recorderAlias, string topic, string recName, SymbolMode mode, Guid symLayout, List<HistoricalSymbol> symbols)
        {
            using (TcIoTAlySPRecordData_Cmd cmd = new TcIoTAlySPRecordData_Cmd())
            {
                cmd.Alias = alias;
                cmd.DataFormat = dataFormat;
                cmd.Duration = duration;
                cmd.Mode = mode;
                cmd.Recorder = recorder;
                cmd.RecorderAlias = recorderAlias;
                cmd.Recording = recMode;
                cmd.RecordName = recName;
                cmd.SymbolLayout = symLayout;
                cmd.Symbols = symbols;
                cmd.Topic = topic;

                return this.SendRecordDataCmd(cmd);
            }
        }
        /// <summary>
        /// Create a new Record Subscriber and the record itself or remove an existing Record Subscriber.
        /// <para>The guid's and aliases are available in the providers service description (Services/RecordData)</para>
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns>0 if everything is OK</returns>
        public int SendRecordDataCmd(TcIoTAlySPRecordData_Cmd cmd)
        {
            return this.SendData(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Services/RecordData/Cmd"), cmd.RawData);
        }
        #endregion

        /// <summary>
        /// Sends a <see cref="TcIoTAlySPInfo_Cmd"/>
        /// </summary>
        /// <param name="type">Type of info</param>
        /// <param name="resultTopic">The storage service will publish the result of the request to this topic.</param>
        /// <returns></returns>
        public int SendInfoCmd(TcIoTAlySPInfo_Cmd.AlySPInfoType type, string resultTopic)
        {
            using (TcIoTAlySPInfo_Cmd cmd = new TcIoTAlySPInfo_Cmd())
            {
                cmd.InfoType = type;
                cmd.ResultTopic = resultTopic;

                return this.SendInfoCmd(cmd);
            }
        }

        /// <summary>
        /// Each entry is added to cmd.Parameter with Add. A duplicate key among the parameters
        /// therefore follows that collection's Add rule.
        /// </summary>
        public int SendInfoCmd(TcIoTAlySPInfo_Cmd.AlySPInfoType type, string resultTopic, params KeyValuePair<string, string>[] parameter)
        {
            using (TcIoTAlySPInfo_Cmd cmd = new TcIoTAlySPInfo_Cmd())
            {
                cmd.InfoType = type;
                cmd.ResultTopic = resultTopic;
                // A null array passed explicitly throws here. An empty call gives an empty array
                // and adds nothing.
                foreach (var param in parameter)
                    cmd.Parameter.Add(param.Key, param.Value);

                return this.SendInfoCmd(cmd);
            }
        }
        /// <summary>
        /// Sends a <see cref="TcIoTAlySPInfo_Cmd"/>
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public int SendInfoCmd(TcIoTAlySPInfo_Cmd cmd)
        {
            return this.SendData(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Services/Info/Cmd"), cmd.RawData);
        }
        /// <summary>
        /// Sends a <see cref="TcIoTAlySPMessages_Cmd"/>
        /// </summary>
        /// <param name="service">Action type of the message cmd</param>
        /// <param name="msgID">Unique identifier of created messages</param>
        /// <param name="resultTopic">The storage service will publish the result of the request to this topic.</param>
        /// <returns></returns>
        public int SendMessagesCmd(TcIoTAlySPMessages_Cmd.MessageService service, uint msgID, string resultTopic)
        {
            using (TcIoTAlySPMessages_Cmd cmd = new TcIoTAlySPMessages_Cmd())
            {
                cmd.MessageID = msgID;
                cmd.ResultTopic = resultTopic;
                cmd.Service = service;

                return this.SendMessagesCmd(cmd);
            }
        }
        /// <summary>
        /// Sends a <see cref="TcIoTAlySPMessages_Cmd"/>
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public int SendMessagesCmd(TcIoTAlySPMessages_Cmd cmd)
        {
            return this.SendData(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Services/Messages/Cmd"), cmd.RawData);
        }
        /// <summary>
        /// Sends a <see cref="TcIoTAlySPCancel_Cmd"/>
        /// </summary>
        /// <param name="type">Specify the type of the service that shall be canceled</param>
        /// <param name="parameter">Contains additional parameters, which are required for certain services.</param>
        /// <returns></returns>
        public int SendCancelCmd(TcIoTAlySPCancel_Cmd.CancelType type, params string[] parameter)
        {
            List<string> l = new List<string>();
            // AddRange throws on a null array. Copying also keeps a caller-held array from being
            // shared with the command.
            l.AddRange(parameter);

            return this.SendCancelCmd(type, l);
        }
        /// <summary>
        /// Sends a <see cref="TcIoTAlySPCancel_Cmd"/>
        /// </summary>
        /// <param name="type">Specify the type of the service that shall be canceled</param>
        /// <param name="parameter">Contains additional parameters, which are required for certain services.</param>
        /// <returns></returns>
        public int SendCancelCmd(TcIoTAlySPCancel_Cmd.CancelType type, List<string> parameter)
        {
            using (TcIoTAlySPCancel_Cmd cmd = new TcIoTAlySPCancel_Cmd())
            {
                cmd.Type = type;
                // The list is assigned by reference, so caller changes before sending would show
                // in the payload.
                cmd.Parameter = parameter;

                return this.SendCancelCmd(cmd);
            }
        }
        /// <summary>
        /// Sends a <see cref="TcIoTAlySPCancel_Cmd"/>
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public int SendCancelCmd(TcIoTAlySPCancel_Cmd cmd)
        {
            return this.SendData(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Services/Cancel/Cmd"), cmd.RawData);
        }
        /// <inheritdoc cref="SendDeleteStorageCmd(TcIoTAlySPDeleteStorage_Cmd.DeleteCmdType, Guid, List{int}, string, string)"/>
        /// <para/><inheritdoc cref="TcIoTAlySPDeleteStorage_Cmd"/>
        [Obsolete]
        public int SendDeleteStorageCmd(TcIoTAlySPDeleteStorage_Cmd.DeleteCmdType type, Guid symLayout, List<int> records, string topic)
        {
            using (TcIoTAlySPDeleteStorage_Cmd cmd = new TcIoTAlySPDeleteStorage_Cmd())
            {
                cmd.DeleteType = type;
                cmd.Layout = symLayout;
                cmd.RecordIDs = records;
                cmd.Topic = topic;

                return this.SendDeleteStorageCmd(cmd);
            }
        }

        /// <summary>
        /// Sends a <see cref="TcIoTAlySPDeleteStorage_Cmd"/>
        /// </summary>
        /// <param name="type"></param>
        /// <param name="symLayout"></param>
        /// <param name="records"></param>
        /// <param name="topic"></param>
        /// <param name="systemID">System id can be null</param>
        /// <returns></returns>
        public int SendDeleteStorageCmd(TcIoTAlySPDeleteStorage_Cmd.DeleteCmdType type, Guid symLayout, List<int> records, string topic, string systemID)
        {
            // A null systemID is passed on as it stands, as the parameter doc allows.
            using (TcIoTAlySPDeleteStorage_Cmd cmd = new TcIoTAlySPDeleteStorage_Cmd())
            {
                cmd.DeleteType = type;
                cmd.Layout = symLayout;
                cmd.RecordIDs = records;
                cmd.Topic = topic;
                cmd.SystemID = systemID;

                return this.SendDeleteStorageCmd(cmd);
            }
        }
        /// <summary>
        /// Sends a <see cref="TcIoTAlySPDeleteStorage_Cmd"/>
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public int SendDeleteStorageCmd(TcIoTAlySPDeleteStorage_Cmd cmd)
        {
            return this.SendData(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Services/Delete/Cmd"), cmd.RawData);
        }
        /// <inheritdoc cref="SendReadStreamRecordsCmd(TcIoTAlySPReadStreamRecords_Cmd)"/>
        /// <para/><inheritdoc cref="TcIoTAlySPReadStreamRecords_Cmd"/>
        [Obsolete]
        public int SendReadStreamRecordsCmd(string streamTopic, string streamSystemID, Guid streamLayout, int recordStartIndex, int maxRecordCount)
        {
            using (TcIoTAlySPReadStreamRecords_Cmd cmd = new TcIoTAlySPReadStreamRecords_Cmd())
            {
                cmd.StreamTopic = streamTopic;
                cmd.StreamSystemID = streamSystemID;
                cmd.StreamLayout = streamLayout;
                cmd.RecordStartIndex = recordStartIndex;
                cmd.MaxRecordCount = maxRecordCount;

                return this.SendReadStreamRecordsCmd(cmd);
            }
        }

        /// <summary>
        /// Sends a <see cref="TcIoTAlySPReadStreamRecords_Cmd"/>
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public int SendReadStreamRecordsCmd(TcIoTAlySPReadStreamRecords_Cmd cmd)
        {
            return this.SendData(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Services/ReadStreamRecords/Cmd"), cmd.RawData);
        }
        #endregion

        /// <summary>
        /// Creates a stream client
        /// </summary>
        /// <param name="histStreamTopic"></param>
        /// <returns></returns>
        public TcIoTAlySPHistoricalBinaryStreamClient CreateHistoricalBinaryStreamClient(string histStreamTopic)
        {
            // 'TestSystem/Inputs/TcAnalyticsStorageProvider/{ProviderGuid}/Historical/TestSystem/Real-time/11/WriteState/Bin/Tx/Desc'
            string subTopic = histStreamTopic.Replace(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Historical"), "");
            // Strips the Desc suffix so the stream topic is the same one OnBytesReceived builds
            // for the same description topic.
            subTopic = subTopic.Replace("/Bin/Tx/Desc", "");
            TcIoTAlySPHistoricalBinaryStreamClient client = new TcIoTAlySPHistoricalBinaryStreamClient(this)
            {
                MainTopic = this.MainTopic,
                StreamTopic = this.CreateTopic(StorageProviderName, ProviderGuid.ToString(), "Historical", subTopic),
                Flags = ((this.AutoConnectStreamClients) ? IotClientFlags.ConnectTcIoTClientAutomatically : IotClientFlags.None),
            };
            // This client is not added to _HistoricalStreams. The caller owns it and must dispose
            // it.
            client.Init(this.Communication);
            return client;
        }

        #region -> Private Members

        private string HistoricalStreamDescriptionsTopic()
        {
            // "#" matches every level below Historical, covering both Bin/Tx/Desc and
            // Bin/Tx/Symbols topics.
            return this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Historical/#");
        }
        /// <inheritdoc/>
        protected override void OnBytesReceived(string notification, byte[] data)
        {
            // The base handler runs first, before any topic-specific handling here.
            base.OnBytesReceived(notification, data);

            // Exact match only. Desc topics of other providers or sub-levels fall through to the
            // later branches.
            if (notification == this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Desc"))
            {
                lock (objDescLock)
                    _InstanceDescription = new TcIoTAlySPInstance_Desc(data);

                // raise event
                this.OnInstanceDesc_Received(notification, _InstanceDescription);
                // Set after the events are raised, so a waiting getter resumes once subscribers
                // have run. If Set happens with no waiter, the signal stays until the next getter
                // consumes it.
                waitEvent.Set();
            }
            else if (notification.StartsWith(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Historical")))
            {
                // The sub-topic keeps its leading "/" because the prefix does not include it.
                // Example: ".../Historical/Sys/Real-time/11/WriteState/Bin/Tx/Desc" gives
                // "/Sys/Real-time/11/WriteState" after the suffix is removed.
                string subTopic = notification.Replace(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Historical"), "");

                #region -> Stream register/unregister
                if (notification.EndsWith("Bin/Tx/Desc"))
                {
                    // 'TestSystem/Inputs/TcAnalyticsStorageProvider/693160bc-0a0f-42e1-aa02-8d08b8e3b4e5/Historical/TestSystem/Real-time/11/WriteState/Bin/Tx/Desc'
                    subTopic = subTopic.Replace("/Bin/Tx/Desc", "");

                    // An empty payload, as a cleared retained message would deliver, means the
                    // stream is gone.
                    if (data != null && data.Length > 0)
                    {
                        TcIoTAlySPHistoricalStream_Desc desc = new TcIoTAlySPHistoricalStream_Desc(data);
                        if (this.StreamFilter == null || this.StreamFilter(desc))
                        {
                            // A known stream only gets its description updated. Its client object,
                            // subscriptions and cached symbols stay unchanged.
                            if (_HistoricalStreams.TryGetValue(subTopic, out TcIoTAlySPHistoricalBinaryStreamClient exiClient))
                            {
                                exiClient.SetDescription(notification, desc.RawData);
                            }
                            else
                            {
                                try
                                {
                                    TcIoTAlySPHistoricalBinaryStreamClient client = new TcIoTAlySPHistoricalBinaryStreamClient(this)
                                    {
                                        MainTopic = this.MainTopic,
                                        StreamTopic = this.CreateTopic(StorageProviderName, ProviderGuid.ToString(), "Historical", subTopic),
                                        Flags = ((this.AutoConnectStreamClients) ? IotClientFlags.ConnectTcIoTClientAutomatically : IotClientFlags.None),
                                    };
                                    // The description is set before Init, so the client knows its
                                    // layout when it starts receiving.
                                    client.SetDescription(desc.RawData);
                                    client.Init(this.Communication);
                                    // Applies symbols that arrived before this Desc. The symbol
                                    // topic is derived by swapping the suffix.
                                    if (this._HistoricalStreamSymbols.TryGetValue(subTopic, out byte[] symData))
                                        client.SetSymbolInfo(notification.Replace("/Bin/Tx/Desc", "/Bin/Tx/Symbols"), symData);

                                    // Both branches store the new client. If another thread added
                                    // one meanwhile, that client is replaced without being
                                    // disposed.
                                    _HistoricalStreams.AddOrUpdate(subTopic,
                                        (key) =>
                                        {
                                            return client;
                                        },
                                        (key, oldVal) =>
                                        {
                                            return client;
                                        }
                                        );

                                    // Raised only after the client is in the dictionary, so
                                    // handlers reading HistoricalStreams see it.
                                    this.OnHistoricalStream_Received(client);

                                }
                                catch { return; }
                            }

                        }
                    }
                    else if (_HistoricalStreams.ContainsKey(subTopic))
                    {
                        // The client is disposed before it is removed. A handler enumerating the
                        // list in between may see a disposed client.
                        _HistoricalStreams[subTopic].Dispose();
                        _HistoricalStreams.TryRemove(subTopic, out TcIoTAlySPHistoricalBinaryStreamClient oldStream);

                        // Passing null fires only HistoricalStreamListChanged, not
                        // HistoricalStream_Receive.
                        this.OnHistoricalStream_Received(null);
                    }


                    // Also reached when a description is filtered out or when an empty payload
                    // names an unknown stream.
                    waitEvtStream.Set();
                }
                #endregion

                #region -> Stream Symbols
                else if (notification.EndsWith("Bin/Tx/Symbols"))
                {
                    // Uses the same key derivation as the Desc branch, so symbols and streams line
                    // up.
                    subTopic = subTopic.Replace("/Bin/Tx/Symbols", "");

                    if (data != null && data.Length > 0)
                    {
                        if (_HistoricalStreams.TryGetValue(subTopic, out TcIoTAlySPHistoricalBinaryStreamClient client))
                        {
                            // A known stream is updated at once. The cache below is still
                            // refreshed for any client created later.
                            client.SetSymbolInfo(notification, data);
                        }
                        // The latest payload always wins.
                        this._HistoricalStreamSymbols.AddOrUpdate(subTopic, data, (key, old) => { return data; });
                    }
                    else
                    {
                        // An empty symbols payload drops only the cache. An existing stream client
                        // keeps its last symbol info.
                        this._HistoricalStreamSymbols.TryRemove(subTopic, out byte[] _);
                    }

                }
                #endregion
            }
            else if (notification == this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Services", "RecordData", "Desc"))
            {
                // 'TestSystem/Inputs/TcAnalyticsStorageProvider/5389905f-12ab-4b27-aed0-d44e420015c0/Services/RecordData/Desc'
                lock (objRecordLock)
                    _RecordingList = new TcIoTAlySPRecordData_Desc(data);
                // Raised on every RecordData message, even when the list is unchanged.
                RecordingsListChanged?.Invoke(this, EventArgs.Empty);
                waitEventRecord.Set();
            }
            else if (notification.StartsWith(this.CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Messages")))
            {
                // 'TestSystem/Inputs/TcAnalyticsStorageProvider/5389905f-12ab-4b27-aed0-d44e420015c0/Messages/xx'
                EventMsg_Receive?.Invoke(this, new TcIoTAlySPEventMsgEventArgs(notification, data));
            }
        }

        /// <inheritdoc cref="HistoricalStream_Receive"/>
        /// <inheritdoc cref="HistoricalStreamListChanged"/>
        protected virtual void OnHistoricalStream_Received(TcIoTAlySPHistoricalBinaryStreamClient client)
        {
            if (client != null)
                this.HistoricalStream_Receive?.Invoke(this, new TcIoTAlySPHistoricalBinStreamEventArgs(client.Topic, client));
            this.HistoricalStreamListChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <inheritdoc cref="InstanceDesc_Receive"/>
        protected virtual void OnInstanceDesc_Received(string notification, TcIoTAlySPInstance_Desc desc)
        {
            this.InstanceDesc_Receive?.Invoke(this, new TcIoTAlySPInstanceDescEventArgs(notification, desc));
            NewInstanceDescription?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region -> Dispose
        /// <summary>
        /// Clears state so getters after Dispose return null without blocking, and disposes owned
        /// stream clients.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {

                // The recordings list is cleared in place, which also empties it for callers still
                // holding the object.
                if (_RecordingList != null && _RecordingList.Recordings != null)
                    _RecordingList.Recordings.Clear();
                _RecordingList = null;

                // The description is disposed while callers may still hold it, since
                // InstanceDescription returned the shared object.
                if (_InstanceDescription != null)
                    _InstanceDescription.Dispose();
                this._InstanceDescription = null;

                if (_HistoricalStreams != null)
                {
                    // Only clients created from notifications are disposed here. Clients from
                    // CreateHistoricalBinaryStreamClient belong to their callers.
                    foreach (var stream in _HistoricalStreams.Values)
                        stream?.Dispose();

                    _HistoricalStreams.Clear();
                }
                this._HistoricalStreams = null;
            }

            // The base is disposed last, after the owned stream clients.
            base.Dispose(disposing);
        }
        #endregion

        #region -> ToString

        public override string ToString()
        {
            try
            {
                // Info blocks up to Timeout when no description has arrived yet, and the result is
                // null when there is no comment.
                return this.Info?.Comment;
            }
            catch
            {
                // Reached only if reading Info throws, for example after disposal.
                return base.ToString();
            }
        }
        #endregion

    }



}
