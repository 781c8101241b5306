using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Payload;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Communication.Client
{
    /// <summary>
    /// Represents a client for interacting with an AnalyticsStorage provider instance over AMS/ADS or MQTT.
    /// </summary>
    public class TcAlyStorageProviderInstanceClient : TcIoTClientBase, ITcAlyStorageProviderInstanceClient
    {
        /// <summary>
        /// Minimum provider version for massive recording support.
        /// </summary>
        private static readonly Version _MinMultiRecordVersion = new Version(1, 0, 12, 2);

        /// <summary>
        /// Declares the AnalyticsStorage's default notifications.
        /// </summary>
        public new const IotClientFlags DEFAULT_FLAGS = (IotClientFlags)0x410401;

        /// <summary>
        /// Constant name for AnalyticsStorage.
        /// </summary>
        public const string StorageProviderName = "TcAnalyticsStorageProvider";

        /// <summary>
        /// LWT message for offline AnalyticsStorage instance.
        /// </summary>
        public const string StorageProviderLastWillMsg = "{\r\n\t\"online\": false,\r\n\t\"info\":\r\n\t{\r\n\t\t\"providerGuid\": \"#SPGUID#\"\r\n\t}\r\n}";

        /// <summary>
        /// Lock object guarding the instance description.
        /// </summary>
        private object objDescLock = new object();
        /// <summary>
        /// Lock object guarding the recording list.
        /// </summary>
        private object objRecordLock = new object();


        /// <summary>
        /// The storage provider GUID.
        /// </summary>
        private Guid _ProviderGuid;

        /// <summary>
        /// The version received from the StorageProvider.
        /// </summary>
        private Version _Version;

        /// <summary>
        /// The stream description filter.
        /// </summary>
        private Predicate<TcIoTAlySPHistoricalStream_Desc> _StreamFilter;

        /// <summary>
        /// The AnalyticsStorage pipeline description filter
        /// </summary>
        private Predicate<TcIoTAlySPRuleEnginePipeline_Desc> _PipelineFilter;

        /// <summary>
        /// A collection of Pipelines from all Rule Engine Instances
        /// </summary>
        private ConcurrentDictionary<string, TcIoTAlySPRuleEnginePipeline_Desc> _RuleEnginePipelines;

        /// <summary>
        /// The StorageProvider description JSON message.
        /// </summary>
        private TcIoTAlySPInstance_Desc _InstanceDescription;


        /// <summary>
        /// Event AutoResetEvent.
        /// </summary>
        private AutoResetEvent waitEvent = new AutoResetEvent(false);


        /// <summary>
        /// Event AutoResetEvent.
        /// </summary>
        private AutoResetEvent waitEvtStream = new AutoResetEvent(false);


        /// <summary>
        /// A collection of HistoricalBinaryStreamClients from the StorageProvider.
        /// </summary>
        private ConcurrentDictionary<string, IHistoricalBinaryStreamClient> _HistoricalStreams;


        /// <summary>
        /// A collection of Symbol InfoData from the StorageProvider.
        /// </summary>
        private ConcurrentDictionary<string, byte[]> _HistoricalStreamSymbols;


        /// <summary>
        /// Event AutoResetEvent.
        /// </summary>
        private AutoResetEvent waitEventRecord = new AutoResetEvent(false);


        /// <summary>
        /// The storage providers recording list.
        /// </summary>
        private TcIoTAlySPRecordData_Desc _RecordingList;

        /// <summary>
        /// A collection of RecordingTemplate from the StorageProver.
        /// </summary>
        private ConcurrentDictionary<Guid, TcIoTAlySPRecordingTemplate_Desc> _RecordingTemplates;


        /// <summary>
        /// Whether the client has been disposed.
        /// </summary>
        private bool disposed;


        /// <summary>
        /// Initializes a new instance of the <see cref="TcAlyStorageProviderInstanceClient"/> class using the specified
        /// IoT client factory.
        /// </summary>
        /// <param name="clientFactory">The factory used to create the underlying ITcIoTClientInstance for communication. Cannot be null.</param>
        public TcAlyStorageProviderInstanceClient(ITcIoTClientInstanceFactory clientFactory) : base(clientFactory
            .CreateTcIoTClientInstance())
        {
            // The factory is kept so callers can reach it later. The base class already received
            // one instance created from it.
            ClientFactory = clientFactory;

            // All caches are created here. Dispose sets them to null, and several getters rely on
            // "?." because of that.
            _HistoricalStreams = new ConcurrentDictionary<string, IHistoricalBinaryStreamClient>();
            _HistoricalStreamSymbols = new ConcurrentDictionary<string, byte[]>();
            _RuleEnginePipelines = new ConcurrentDictionary<string, TcIoTAlySPRuleEnginePipeline_Desc>();
            _RecordingTemplates = new ConcurrentDictionary<Guid, TcIoTAlySPRecordingTemplate_Desc>();
        }

        /// <summary>
        /// Represents a client capable of creating instances of ITcIoTClientInstance at a specified communication proxy
        /// loopback address.
        /// </summary>
        /// <remarks>Use the ClientFactory property to obtain an IoT client instance for communicating
        /// with the Communication Proxy service running at the specified host and port. This interface is typically
        /// used to abstract the creation and management of IoT client connections.</remarks>
        public ITcIoTClientInstanceFactory ClientFactory { get; }

        /// <summary>
        /// Gets the storage provider Guid for this instance.
        /// </summary>
        public Guid ProviderGuid
        {
            get { return _ProviderGuid; }
            set
            {
                // The Guid is part of every topic. Once Communication is set, this setter silently
                // ignores changes, so subscriptions and topics built earlier stay consistent.
                if (Communication == null && _ProviderGuid != value)
                {
                    _ProviderGuid = value;
                }
            }
        }

        /// <summary>
        /// Gets the AnalyticsStorage version.
        /// </summary>
        public Version Version
        {
            get
            {
                // This blocks the caller for up to Timeout until the first instance description
                // has been parsed. It can still return null if nothing arrives or the version does
                // not parse.
                if (_Version == null)
                    waitEvent.WaitOne(Timeout);

                return _Version;
            }
        }


        /// <summary>
        /// Gets or sets the historical stream description filter.
        /// </summary>
        public Predicate<TcIoTAlySPHistoricalStream_Desc> StreamFilter
        {
            get { return _StreamFilter; }
            set
            {
                // Filters can only be changed before Communication is set. Later assignments are
                // silently ignored, so streams already admitted are not re-filtered.
                if (Communication == null && _StreamFilter != value)
                {
                    _StreamFilter = value;
                }
            }
        }


        /// <summary>
        /// Gets or sets the Analytics Storage pipeline description filter.
        /// </summary>
        public Predicate<TcIoTAlySPRuleEnginePipeline_Desc> PipelineFilter
        {
            get { return _PipelineFilter; }
            set
            {
                // As with StreamFilter, this is only settable before Communication exists. Later
                // assignments are silently ignored.
                if (Communication == null && _PipelineFilter != value)
                {
                    _PipelineFilter = value;
                }
            }
        }


        /// <summary>
        /// Gets all received Rule Engine pipeline descriptions.
        /// </summary>
        public List<TcIoTAlySPRuleEnginePipeline_Desc> RuleEnginePipelines
        {
            get { return _RuleEnginePipelines?.Values.ToList(); }
        }


        /// <summary>
        /// Event that is raised when the StorageProviders Legacy Instance description was received. (Async)
        /// Deprecated, only exists for backwards compatibility.
        /// </summary>
        public event EventHandler<StorageProviderInstanceDescEventArgs> InstanceDesc_Receive;

        /// <summary>
        /// Event that is raised when any StorageProvider event message was received. (Async)
        /// </summary>
        public event EventHandler<StorageProviderEventMessageEventArgs> EventMsg_Receive;

        /// <summary>
        /// Event that is raised when any StorageProviders RuleEngine event message was received. (Async)
        /// </summary>
        public event EventHandler<StorageProviderEventMessageEventArgs> RuleEngineMsg_Receive;

        /// <summary>
        /// Event that is raised when a new HistoricalStreamClient was received/create. (Async)
        /// </summary>
        public event EventHandler<HistoricalBinaryStreamEventArgs> HistoricalStream_Receive;

        /// <summary>
        /// Event that is raised if the HistoricalStream list changed. (Async)
        /// </summary>
        public event EventHandler HistoricalStreamListChanged;

        /// <summary>
        /// Event that is raised if the Recordings List changed. (Async)
        /// </summary>
        public event EventHandler RecordingsListChanged;

        /// <summary>
        /// Event that is raised when a new PipelineDescription was received. (Async)
        /// </summary>
        public event EventHandler<ValueEventArgs<TcIoTAlySPRuleEnginePipeline_Desc>> RuleEnginePipeline_Receive;

        /// <summary>
        /// Event that is raised when a Pipeline description has changed. (Async)
        /// </summary>
        public event EventHandler<ValueEventArgs<TcIoTAlySPRuleEnginePipeline_Desc>> RuleEnginePipelineChanged;

        /// <summary>
        /// Event that is raised when the Pipeline description list has changed. (Async)
        /// </summary>
        public event EventHandler RuleEnginePipelinesListChanged;

        /// <summary>
        /// Event that is raised when a Pipeline configuration command from a specific RuleEngine instance was received. (Async)
        /// </summary>
        public event EventHandler<ValueEventArgs<KeyValuePair<string, TcIoTAlySPRuleEnginePipeline_Cmd>>>
            PipelineConfigurationReceived;

        /// <summary>
        /// Event that is raised when a message broker was delete from the description.
        /// </summary>
        public event EventHandler<ValueEventArgs<Guid>> BrokerDeleted;

        /// <summary>
        /// Event that is raised when a message broker was added to the description.
        /// </summary>
        public event EventHandler<ValueEventArgs<AlySPBroker_Desc>> BrokerAdded;

        /// <summary>
        /// Event that is raised when a auto start recoding was added.
        /// </summary>
        public event EventHandler<ValueEventArgs<TcIoTAlySPAutoStartRecording_Desc>> AutoStartRecordingAdded;

        /// <summary>
        /// Event that is raised when a auto start recording was deleted.
        /// </summary>
        public event EventHandler<ValueEventArgs<Guid>> AutoStartRecordingDeleted;

        /// <summary>
        /// Event that is raised when a cleanup description was received.
        /// </summary>
        public event EventHandler<ValueEventArgs<(Guid storageGuid, TcIoTAlySPCleanup_Desc desc)>>
            CleanupDescReceived;

        /// <summary>
        /// Event that is raised when a cleanup description was removed.
        /// </summary>
        public event EventHandler<ValueEventArgs<(Guid storageGuid, Guid cleanupKey)>> CleanupRemoved;

        /// <summary>
        /// Event that is raised when a storage slave was received.
        /// </summary>
        public event EventHandler<ValueEventArgs<(Guid storageGuid, AlySPStorageSlave_Desc desc)>> StorageDescReceived;

        /// <summary>
        /// Event that is raised when a storage slave was removed.
        /// </summary>
        public event EventHandler<ValueEventArgs<Guid>> StorageDescRemoved;

        /// <summary>
        /// Event that is raised when active historical streams were received.
        /// </summary>
        public event EventHandler<ValueEventArgs<TcIoTAlySPActiveHistStreams_Desc>> ActiveHistStreams_Received;

        /// <summary>
        /// Event that is raised when the recording template list changed.
        /// </summary>
        public event EventHandler RecordingTemplatesListChanged;

        /// <summary>
        /// Event that is raised when a recording template was deleted.
        /// </summary>
        public event EventHandler<ValueEventArgs<Guid>> RecordingTemplateDeleted;

        /// <summary>
        /// Event that is raised when a recording template was added.
        /// </summary>
        public event EventHandler<ValueEventArgs<TcIoTAlySPRecordingTemplate_Desc>> RecordingTemplateAdded;

        /// <summary>
        /// Event that is raised when the target info data was received.
        /// </summary>
        public event EventHandler<TcIoTAlySPGetTargetInfo_Desc> TargetInfoReceived;

        /// <summary>
        /// Event that is raised when the system ID history data was received.
        /// </summary>
        public event EventHandler<TcIoTAlySPSystemGuidHistory_Desc> SystemGuidHistoryReceived;

        /// <summary>
        /// Gets the default flags (ADS or MQTT) used when subscribing to Storage Provider topics.
        /// </summary>
        public override IotClientFlags DefaultFlags
        {
            get { return DEFAULT_FLAGS; }
        }

        /// <summary>
        /// Asynchronously refreshes the notification for the storage provider instance description.
        /// </summary>
        /// <remarks>This method triggers an update to ensure subscribers receive the latest instance
        /// description for storage providers. It is typically used to synchronize metadata changes across the
        /// system.</remarks>
        public async Task RefreshInstanceDescNotificationAsync()
        {
            // The subscription is deleted and then added again, so the broker delivers the
            // description again. Reversing the order would leave the client unsubscribed.
            String topic = CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Desc");

            await DeleteNotificationAsync(topic);
            await AddNotificationAsync(topic);
        }

        /// <summary>
        /// Asynchronously sets up notification subscriptions relevant to storage provider operation.
        /// </summary>
        /// <remarks>This method subscribes to notifications for instance descriptions and historical
        /// streams as needed, based on the current client flags. It should be called after the client is fully
        /// initialized and before attempting to receive storage provider notifications.</remarks>
        /// <returns>A task that represents the asynchronous operation of subscribing to notifications.</returns>
        protected override async Task AddNotificationsAsync()
        {
            await base.AddNotificationsAsync();

            if (Flags.HasFlag(IotClientFlags.AddDescNotification))
            {
                String topic = CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Desc");

                await AddNotificationAsync(topic);
            }

            if (Flags.HasFlag(IotClientFlags.ProvideHistStreams))
            {
                await AddHistoricalStreamNotificationAsync();
            }
        }

        /// <summary>
        /// Sets up notification subscriptions relevant to storage provider operation.
        /// </summary>
        protected override void AddNotifications()
        {
            base.AddNotifications();

            if (Flags.HasFlag(IotClientFlags.AddDescNotification))
            {
                AddNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Desc"));
            }

            if (Flags.HasFlag(IotClientFlags.ProvideHistStreams))
            {
                AddHistoricalStreamNotification();
            }
        }

        /// <inheritdoc />
        public Task<int> AddMessageNotificationAsync()
        {
            // The "+" wildcard matches every single-level message topic below "Messages".
            return AddNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Messages", "+"));
        }

        /// <inheritdoc />
        public Task DeleteMessageNotificationAsync()
        {
            return DeleteNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Messages", "+"));
        }

        /// <inheritdoc />
        public Task<int> AddHistoricalStreamNotificationAsync()
        {
            return AddNotificationAsync(HistoricalStreamDescriptionsTopic());
        }

        /// <inheritdoc />
        public Task DeleteHistoricalStreamNotificationAsync()
        {
            return DeleteNotificationAsync(HistoricalStreamDescriptionsTopic());
        }

        /// <inheritdoc />
        public Task<int> AddRecordDataServiceDescNotificationAsync()
        {
            return AddNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                "/Services/RecordData/Desc"));
        }

        /// <inheritdoc />
        public Task DeleteRecordDataServiceDescNotificationAsync()
        {
            return DeleteNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                "/Services/RecordData/Desc"));
        }

        /// <inheritdoc />
        public Task<int> SendReloadHistoricalStreamsCmdAsync(bool all, Guid storageGuid = default(Guid), string topic = null,
                                                             string systemID = null, string layout = null,
                                                             string alias = null)
        {
            using (TcIoTAlySPReloadHistStreams_Cmd cmd = new TcIoTAlySPReloadHistStreams_Cmd())
            {
                // With ReloadType.Specific and no non-empty filter values, the parameter
                // dictionary is sent empty.
                cmd.Type = all ? ReloadType.All : ReloadType.Specific;

                cmd.Parameter = new Dictionary<string, string>();

                // default(Guid) is treated as "no storage filter" and is not sent.
                if (storageGuid != default(Guid))
                {
                    cmd.Parameter.Add("STORAGE", storageGuid.ToString());
                }

                if (!String.IsNullOrEmpty(alias))
                {
                    cmd.Parameter.Add("ALIAS", alias);
                }

                if (!String.IsNullOrEmpty(topic))
                {
                    cmd.Parameter.Add("TOPIC", topic);
                }

                if (!String.IsNullOrEmpty(systemID))
                {
                    cmd.Parameter.Add("SYSTEMID", systemID);
                }

                if (!String.IsNullOrEmpty(layout))
                {
                    cmd.Parameter.Add("LAYOUT", layout);
                }

                return SendReloadHistoricalStreamsCmdAsync(cmd);
            }
        }

        /// <inheritdoc />
        public Task<int> SendReloadHistoricalStreamsCmdAsync(TcIoTAlySPReloadHistStreams_Cmd cmd)
        {
            return SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                             "/Services/ReloadHistoricalStreams/Cmd"), cmd.RawData);
        }

        /// <inheritdoc />
        public Task<int> SendDeviceInstanceDescriptionAsync(TcIoTAlySPInstance_Desc desc)
        {
            return SendDeviceInstanceDescriptionAsync(desc.RawData);
        }

        /// <inheritdoc />
        public Task<int> SendDeviceInstanceDescriptionAsync(byte[] desc)
        {
            // The trailing true is passed to SendData along with the description, which is
            // published on the same "Desc" topic that the last-will message uses.
            return SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Desc"), desc, true);
        }

        /// <inheritdoc />
        public Task<int> SendGetHistoricalDataCmdAsync(string topic, Guid symLayout, long recID, long startTimestamp,
                                                       long endTimestamp, string resultTopic,
                                                       RawDataFormat dataFormat)
        {
            // SymbolMode.All is used with a null symbol list, because the symbol list is only
            // meaningful with a custom mode.
            return SendGetHistoricalDataCmdAsync(topic, symLayout, SymbolMode.All, null, recID, startTimestamp,
                                                 endTimestamp, resultTopic, dataFormat);
        }

        /// <inheritdoc />
        public Task<int> SendGetHistoricalDataCmdAsync(string topic, Guid symLayout, SymbolMode symMode,
                                                       List<HistoricalSymbol> symbols, long recID, long startTimestamp,
                                                       long endTimestamp, string resultTopic, RawDataFormat dataFormat)
        {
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

                return SendGetHistoricalDataCmdAsync(cmd);
            }
        }

        /// <inheritdoc />
        public Task<int> SendGetHistoricalDataCmdAsync(string topic, Guid symLayout, string systemID, int recID,
                                                       long startTimestamp, long endTimestamp, string resultTopic,
                                                       RawDataFormat dataFormat)
        {
            return SendGetHistoricalDataCmdAsync(topic, symLayout, systemID, SymbolMode.All, null, recID,
                                                 startTimestamp, endTimestamp, resultTopic, dataFormat);
        }

        /// <inheritdoc />
        public Task<int> SendGetHistoricalDataCmdAsync(string topic, Guid symLayout, string systemID, SymbolMode symMode,
                                                       List<HistoricalSymbol> symbols, long recID, long startTimestamp,
                                                       long endTimestamp, string resultTopic, RawDataFormat dataFormat)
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

                return SendGetHistoricalDataCmdAsync(cmd);
            }
        }

        /// <inheritdoc />
        public Task<int> SendGetHistoricalDataCmdAsync(TcIoTAlySPGetHistorical_Cmd cmd)
        {
            return SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                             "/Services/GetHistoricalData/Cmd"), cmd.RawData);
        }

        /// <inheritdoc />
        public Task<int> SendSetHistoricalPropertiesCmdAsync(TcIoTAlySPSetHistoricalProperties_Cmd cmd)
        {
            return SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                             "/Services/SetHistoricalProperties/Cmd"), cmd.RawData);
        }

        /// <inheritdoc />
        public Task<int> SendSetGetHistoricalDataStateCmdAsync(string resultTopic, TcIoTAlySPSetGetHistoricalState state,
                                                               int sendDuration_ms, long restartTimestamp,
                                                               uint maxSampleCount, int maxPackageSize_kb,
                                                               long userSampleTime)
        {
            using (TcIoTAlySPSetGetHistoricalState_Cmd cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
            {
                cmd.ResultTopic = resultTopic;
                cmd.State = state;
                cmd.SendDuration_ms = sendDuration_ms;
                cmd.MaxPackageSize_kb = maxPackageSize_kb;
                cmd.RestartTimestamp = restartTimestamp;
                cmd.MaxSampleCount = maxSampleCount;
                cmd.UserSampleTime = userSampleTime;

                return SendSetGetHistoricalDataStateCmdAsync(cmd);
            }
        }

        /// <inheritdoc />
        public Task<int> SendSetGetHistoricalDataStateCmdAsync(TcIoTAlySPSetGetHistoricalState_Cmd cmd)
        {
            return SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                             "/Services/SetGetHistoricalDataState/Cmd"), cmd.RawData);
        }

        /// <inheritdoc />
        public Task<int> SendRecordDataCmdAsync(RecordMode recMode, string alias, RawDataFormat dataFormat, int duration,
                                                Guid recorder, string recorderAlias, string recName, Guid symLayout,
                                                string topic)
        {
            return SendRecordDataCmdAsync(recMode, alias, dataFormat, duration, recorder, recorderAlias, topic, recName,
                                          SymbolMode.All, symLayout, null);
        }

        /// <inheritdoc />
        public Task<int> SendRecordDataCmdAsync(RecordMode recMode, string alias, RawDataFormat dataFormat, int duration,
                                                Guid recorder, string recorderAlias, string topic, string recName,
                                                SymbolMode mode, Guid symLayout, List<HistoricalSymbol> symbols)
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

                return SendRecordDataCmdAsync(cmd);
            }
        }

        /// <summary>
        /// Asynchronously sends the command to record data.
        /// </summary>
        public Task<int> SendRecordDataCmdAsync(TcIoTAlySPRecordData_Cmd cmd)
        {
            return SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                             "/Services/RecordData/Cmd"), cmd.RawData);
        }

        /// <inheritdoc />
        public Task<int> SendCleanupControlCmdAsync(TcIoTAlySPCleanupControl_Cmd cmd)
        {
            return SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                             "/Services/CleanupControl/Cmd"), cmd.RawData);
        }

        /// <inheritdoc />
        public Task<int> SendInfoCmdAsync(AlySPInfoType type, string resultTopic)
        {
            using (TcIoTAlySPInfo_Cmd cmd = new TcIoTAlySPInfo_Cmd(false))
            {
                cmd.InfoType = type;
                cmd.ResultTopic = resultTopic;

                return SendInfoCmdAsync(cmd);
            }
        }

        /// <inheritdoc />
        public Task<int> SendInfoCmdAsync(AlySPInfoType type, string resultTopic, params KeyValuePair<string, string>[] parameter)
        {
            using (TcIoTAlySPInfo_Cmd cmd = new TcIoTAlySPInfo_Cmd(false))
            {
                cmd.InfoType = type;
                cmd.ResultTopic = resultTopic;

                foreach (KeyValuePair<string, string> kvp in parameter)
                {
                    cmd.Parameter.Add(kvp.Key, kvp.Value);
                }

                return SendInfoCmdAsync(cmd);
            }
        }

        /// <inheritdoc />
        public Task<int> SendInfoCmdAsync(TcIoTAlySPInfo_Cmd cmd)
        {
            return SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "/Services/Info/Cmd"),
                                 cmd.RawData);
        }

        /// <inheritdoc />
        public Task<int> SendMessagesCmdAsync(MessageService service, uint msgID, string resultTopic)
        {
            using (TcIoTAlySPMessages_Cmd cmd = new TcIoTAlySPMessages_Cmd())
            {
                cmd.MessageID = msgID;
                cmd.ResultTopic = resultTopic;
                cmd.Service = service;

                return SendMessagesCmdAsync(cmd);
            }
        }

        /// <inheritdoc />
        public Task<int> SendMessagesCmdAsync(TcIoTAlySPMessages_Cmd cmd)
        {
            return SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                             "/Services/Messages/Cmd"), cmd.RawData);
        }

        /// <inheritdoc />
        public Task<int> SendCancelCmdAsync(CancelType type, params string[] parameter)
        {
            List<string> list = new List<string>();
            // Each params value becomes one list entry in call order. An empty call sends an empty
            // parameter list.
            list.AddRange(parameter);

            return SendCancelCmdAsync(type, list);
        }

        /// <inheritdoc />
        public Task<int> SendCancelCmdAsync(CancelType type, List<string> parameter)
        {
            using (TcIoTAlySPCancel_Cmd cmd = new TcIoTAlySPCancel_Cmd())
            {
                cmd.Type = type;
                cmd.Parameter = parameter;

                return SendCancelCmdAsync(cmd);
            }
        }

        /// <inheritdoc />
        public Task<int> SendCancelCmdAsync(TcIoTAlySPCancel_Cmd cmd)
        {
            return SendDataAsync(
                CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "/Services/Cancel/Cmd"),
                cmd.RawData);
        }

        /// <inheritdoc />
        public Task<int> SendDeleteStorageCmdAsync(DeleteCmdType type, Guid symLayout, List<long> records, string topic)
        {
            using (TcIoTAlySPDeleteStorage_Cmd cmd = new TcIoTAlySPDeleteStorage_Cmd(false))
            {
                cmd.DeleteType = type;
                cmd.Layout = symLayout;
                cmd.RecordIDs = records;
                cmd.Topic = topic;

                return SendDeleteStorageCmdAsync(cmd);
            }
        }

        /// <inheritdoc />
        public Task<int> SendDeleteStorageCmdAsync(DeleteCmdType type, Guid symLayout, List<long> records, string topic, string systemID)
        {
            using (TcIoTAlySPDeleteStorage_Cmd cmd = new TcIoTAlySPDeleteStorage_Cmd(false))
            {
                cmd.DeleteType = type;
                cmd.Layout = symLayout;
                cmd.RecordIDs = records;
                cmd.Topic = topic;
                cmd.SystemID = systemID;

                return SendDeleteStorageCmdAsync(cmd);
            }
        }

        /// <inheritdoc />
        public Task<int> SendDeleteStorageCmdAsync(TcIoTAlySPDeleteStorage_Cmd cmd)
        {
            return SendDataAsync(
                CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "/Services/Delete/Cmd"),
                cmd.RawData);
        }

        /// <inheritdoc />
        public Task<int> SendReadStreamRecordsCmdAsync(string streamTopic, string streamSystemID, Guid streamLayout,
                                                       int recordStartIndex, int maxRecordCount)
        {
            using (TcIoTAlySPReadStreamRecords_Cmd cmd = new TcIoTAlySPReadStreamRecords_Cmd())
            {
                cmd.StreamTopic = streamTopic;
                cmd.StreamSystemID = streamSystemID;
                cmd.StreamLayout = streamLayout;
                cmd.RecordStartIndex = recordStartIndex;
                cmd.MaxRecordCount = maxRecordCount;

                return SendReadStreamRecordsCmdAsync(cmd);
            }
        }

        /// <inheritdoc />
        public Task<int> SendReadStreamRecordsCmdAsync(TcIoTAlySPReadStreamRecords_Cmd cmd)
        {
            return SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                             "/Services/ReadStreamRecords/Cmd"), cmd.RawData);
        }

        /// <inheritdoc />
        public Task<int> AddRuleEnginePipelinesNotificationAsync()
        {
            return AddNotificationAsync(PipelineDescriptionsTopic());
        }

        /// <inheritdoc />
        public Task<int> AddRuleEngineMessagesNotificationAsync()
        {
            return AddNotificationAsync(RuleEngineMessagesTopic());
        }

        /// <inheritdoc />
        public Task<int> AddBrokerNotificationAsync()
        {
            return AddNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                    "Brokers", "#"));
        }

        /// <inheritdoc />
        public Task<int> AddRecordingTemplateNotificationAsync()
        {
            return AddNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                    "/Services/RecordData/Templates/Desc", "#"));
        }

        /// <inheritdoc />
        public Task<int> AddAutoStartRecordingNotificationAsync()
        {
            return AddNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                    "Slaves", "+", "/Services/RecordData/AutoStartRecordings/Desc", "#"));
        }

        /// <inheritdoc />
        public Task<int> AddActiveHistoricalDataNotificationAsync()
        {
            return AddNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                    "/Services/ActiveHistoricalStreams/Desc"));
        }

        /// <inheritdoc />
        public Task<int> AddCleanupServiceNotificationAsync()
        {
            return AddNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                    "Slaves", "+", "Cleanup", "#"));
        }

        /// <inheritdoc />
        public Task<int> AddStorageDescNotificationAsync()
        {
            return AddNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                    "Slaves", "+", "Desc"));
        }

        /// <inheritdoc />
        public Task DeleteRuleEnginePipelinesNotificationAsync()
        {
            return DeleteNotificationAsync(PipelineDescriptionsTopic());
        }

        /// <inheritdoc />
        public Task DeleteRuleEngineMessagesNotificationAsync()
        {
            return DeleteNotificationAsync(RuleEngineMessagesTopic());
        }

        /// <inheritdoc />
        public Task DeleteBrokerNotificationAsync()
        {
            return DeleteNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                       "Brokers", "#"));
        }

        /// <inheritdoc />
        public Task DeleteRecordingTemplateNotificationAsync()
        {
            return DeleteNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                       "/Services/RecordData/Templates/Desc", "#"));
        }

        /// <inheritdoc />
        public Task DeleteAutoStartRecordingNotificationAsync()
        {
            return DeleteNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                       "Slaves", "+", "/Services/RecordData/AutoStartRecordings/Desc", "#"));
        }

        /// <inheritdoc />
        public Task DeleteActiveHistoricalDataNotificationAsync()
        {
            return DeleteNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                       "/Services/ActiveHistoricalStreams/Desc"));
        }

        /// <inheritdoc />
        public Task DeleteCleanupServiceNotificationAsync()
        {
            return DeleteNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                       "Slaves", "+", "Cleanup", "#"));
        }

        /// <inheritdoc />
        public Task DeleteStorageDescNotificationAsync()
        {
            return DeleteNotificationAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                       "Slaves", "+", "Desc"));
        }

        /// <inheritdoc />
        public Task<int> SendRuleEnginePipelineCmdAsync(TcIoTAlySPRuleEnginePipeline_Cmd cmd)
        {
            return SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                             "RuleEnginePipelines", cmd.RuleEnginePipeline.ToString(), "Cmd"), cmd.RawData);
        }

        /// <inheritdoc />
        public Task<int> SendBrokerInfoCommandAsync(TcIoTAlySPUpdateBrokerInfo_Cmd cmd)
        {
            return SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                             "/Services/BrokerInfo/Cmd"), cmd.RawData);
        }

        /// <inheritdoc />
        public Task<int> SendRecordingTemplateCommandAsync(TcIoTAlySPRecordingTemplate_Cmd cmd)
        {
            return SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                             "/Services/RecordData/Templates/Cmd"), cmd.RawData);
        }

        /// <inheritdoc />
        public Task<int> SendAutoStartRecordingCommandAsync(TcIoTAlySPAutoStartRecording_Cmd cmd)
        {
            return SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                             "/Services/RecordData/AutoStartRecordings/Cmd"), cmd.RawData);
        }

        /// <summary>
        /// Gets the message to be sent as the last will and testament for the storage provider instance.
        /// </summary>
        /// <returns>A string containing the last will message to be published if the storage provider instance disconnects unexpectedly.</returns>
        protected override string GetLastWillMessage()
        {
            // The "#SPGUID#" placeholder is replaced with this client's ProviderGuid, so the
            // offline message names this provider.
            return StorageProviderLastWillMsg.Replace("#SPGUID#", ProviderGuid.ToString());
        }

        /// <summary>
        /// Gets the topic to which the last will and testament message will be published.
        /// </summary>
        /// <remarks>This method is typically used to determine where to publish status updates if
        /// the client disconnects unexpectedly. The returned topic is specific to the storage provider instance and
        /// may be used by other clients to monitor its status.</remarks>
        /// <returns>A string containing the topic that is applicable for the last will and testament message.</returns>
        protected override string GetLastWillTopic()
        {
            return CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Desc");
        }

        /// <summary>
        /// Returns the corresponding Storage Provider topic to use for sending and receiving operations.
        /// </summary>
        public string WorkTopic
        {
            get { return CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString()); }
        }

        /// <summary>
        /// Gets information about the TwinCATAnalyticsStorage instance.
        /// </summary>
        public TcIoTAlySP_Desc.AnalyticsStorageProviderInfo Info
        {
            get { return InstanceDescription?.Info; }
        }


        /// <summary>
        /// Gets the StorageProvider instance description information.
        /// </summary>
        public TcIoTAlySPInstance_Desc InstanceDescription
        {
            get
            {
                // This waits at most Timeout for the first description. The lock only guards the
                // reference read, not the wait.
                if (_InstanceDescription == null)
                    waitEvent.WaitOne(Timeout);

                lock (objDescLock)
                {
                    return _InstanceDescription;
                }
            }
        }


        /// <summary>
        /// Gets all instantiated HistoricalStreamClients.
        /// </summary>
        public List<IHistoricalBinaryStreamClient> HistoricalStreams
        {
            get
            {
                // _HistoricalStreams is only null after Dispose. In that state this waits for up
                // to Timeout and then returns null.
                if (_HistoricalStreams == null)
                    waitEvtStream.WaitOne(Timeout);

                return _HistoricalStreams?.Values.ToList();
            }
        }


        /// <summary>
        /// Gets the current list of recordings.
        /// </summary>
        public TcIoTAlySPRecordData_Desc RecordingList
        {
            get
            {
                // This blocks for up to Timeout until the first RecordData description arrives. An
                // empty payload also counts, because it produces an empty list.
                if (_RecordingList == null)
                    waitEventRecord.WaitOne(Timeout);

                lock (objRecordLock)
                {
                    return _RecordingList;
                }
            }
        }


        /// <summary>
        /// Gets all configured Recording Templates.
        /// </summary>
        public List<TcIoTAlySPRecordingTemplate_Desc> RecordingTemplates
        {
            get { return _RecordingTemplates?.Values.ToList(); }
        }


        /// <summary>
        /// Gets whether HistoricalStreams Communications are automatically handled.
        /// </summary>
        private bool AutoConnectStreamClients
        {
            get
            {
                return Flags.HasFlag(IotClientFlags.AutoConnectStreamClients);
            }
        }


        /// <summary>
        /// Gets the raw data of symbol info received for a specific topic.
        /// </summary>
        /// <param name="topic">Stream topic, can be full symbol info topic or pure topic without system id. Alias is also possible.</param>
        /// <returns>The raw data or null if no info was received yet.</returns>
        public byte[] GetRawSymbolInfo(string topic)
        {
            // The symbols are cached under the handle OnBytesReceived uses: the part after
            // ".../Historical" without the "/Bin/Tx/Symbols" suffix. For example, "X",
            // "X/Bin/Tx/Symbols" and the full symbol topic of stream X all become "/X".
            String infoTopic = "/" + CreateTopic(topic.Replace(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Historical"), ""));

            if (infoTopic.EndsWith("/Bin/Tx/Symbols"))
            {
                infoTopic = infoTopic.Replace("/Bin/Tx/Symbols", "");
            }

            byte[] info;

            if (_HistoricalStreamSymbols.TryGetValue(infoTopic, out info))
            {
                return info;
            }

            return null;
        }

        /// <summary>
        /// Refreshes the notification for the storage provider instance description.
        /// </summary>
        public void RefreshInstanceDescNotification()
        {
            String topic = CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Desc");

            DeleteNotification(topic);
            AddNotification(topic);
        }


        /// <summary>
        /// Add a message notification to watch for Analytics Storage messages.
        /// </summary>
        /// <returns>
        /// The result of the ADS/MQTT subscription operation.
        /// </returns>
        public int AddMessageNotification()
        {
            return AddNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Messages", "+"));
        }

        /// <summary>
        /// Remove the message notification for Analytics Storage messages.
        /// </summary>
        public void DeleteMessageNotification()
        {
            DeleteNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Messages", "+"));
        }

        /// <summary>
        /// Add the HistoricalStreamDescriptions notification.
        /// </summary>
        /// <returns>
        /// The result of the ADS/MQTT subscription operation.
        /// </returns>
        public int AddHistoricalStreamNotification()
        {
            return AddNotification(HistoricalStreamDescriptionsTopic());
        }

        /// <summary>
        /// Remove the HistoricalStreamDescription notification.
        /// </summary>
        public void DeleteHistoricalStreamNotification()
        {
            DeleteNotification(HistoricalStreamDescriptionsTopic());
        }


        /// <summary>
        /// Add the description of RecordData service notification.
        /// </summary>
        /// <returns>
        /// The result of the ADS/MQTT subscription operation.
        /// </returns>
        public int AddRecordDataServiceDescNotification()
        {
            return AddNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                "/Services/RecordData/Desc"));
        }

        /// <summary>
        /// Remove the description of RecordData service notification.
        /// </summary>
        public void DeleteRecordDataServiceDescNotification()
        {
            DeleteNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                "/Services/RecordData/Desc"));
        }


        /// <summary>
        /// Send Command for the historical streams reload.
        /// </summary>
        /// <returns>
        /// The result of the Ads API Command which indicates success or failure type.
        /// </returns>
        public int SendReloadHistoricalStreamsCmd(bool all, Guid storageGuid = default(Guid), string topic = null,
                                                  string systemID = null, string layout = null,
                                                  string alias = null)
        {
            using (TcIoTAlySPReloadHistStreams_Cmd cmd = new TcIoTAlySPReloadHistStreams_Cmd())
            {
                cmd.Type = all ? ReloadType.All : ReloadType.Specific;

                cmd.Parameter = new Dictionary<string, string>();

                if (storageGuid != default(Guid))
                {
                    cmd.Parameter.Add("STORAGE", storageGuid.ToString());
                }

                if (!String.IsNullOrEmpty(alias))
                {
                    cmd.Parameter.Add("ALIAS", alias);
                }

                if (!String.IsNullOrEmpty(topic))
                {
                    cmd.Parameter.Add("TOPIC", topic);
                }

                if (!String.IsNullOrEmpty(systemID))
                {
                    cmd.Parameter.Add("SYSTEMID", systemID);
                }

                if (!String.IsNullOrEmpty(layout))
                {
                    cmd.Parameter.Add("LAYOUT", layout);
                }

                return SendReloadHistoricalStreamsCmd(cmd);
            }
        }


        /// <summary>
        /// Send Command to reload a historical stream by stream ID.
        /// </summary>
        /// <returns>
        /// The result of the Ads API Command which indicates success or failure type.
        /// </returns>
        public int SendReloadHistoricalStreamByIDCmd(long histStreamID)
        {
            using (TcIoTAlySPReloadHistStreams_Cmd cmd = new TcIoTAlySPReloadHistStreams_Cmd())
            {
                cmd.Type = ReloadType.HistStreamID;
                cmd.HistStreamID = histStreamID;

                return SendReloadHistoricalStreamsCmd(cmd);
            }
        }


        /// <inheritdoc />
        /// <summary>
        /// Send Command for the historical streams reload.
        /// </summary>
        public int SendReloadHistoricalStreamsCmd(TcIoTAlySPReloadHistStreams_Cmd cmd)
        {
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                        "/Services/ReloadHistoricalStreams/Cmd"), cmd.RawData);
        }


        /// <summary>
        /// Sends the device instance description to the Storage Provider via command.
        /// </summary>
        public int SendDeviceInstanceDescription(TcIoTAlySPInstance_Desc desc)
        {
            return SendDeviceInstanceDescription(desc.RawData);
        }

        /// <summary>
        /// Sends the device instance description to the Storage Provider via desc command.
        /// </summary>
        public int SendDeviceInstanceDescription(byte[] desc)
        {
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Desc"), desc, true);
        }

        /// <summary>
        /// Send Command to receive Historical Data within a Specified Timeframe, using the specified Stream layout from TwinCAT Analytics Storage.
        /// </summary>
        public int SendGetHistoricalDataCmd(string topic, Guid symLayout, long recID, long startTimestamp,
                                            long endTimestamp, string resultTopic,
                                            RawDataFormat dataFormat)
        {
            return SendGetHistoricalDataCmd(topic, symLayout, SymbolMode.All, null, recID, startTimestamp, endTimestamp,
                                            resultTopic, dataFormat);
        }

        /// <summary>
        /// Send Command to receive Historical Data within a Specified Timeframe, using the specified Stream layout from TwinCAT Analytics Storage.
        /// </summary>
        public int SendGetHistoricalDataCmd(string topic, Guid symLayout, SymbolMode symMode,
                                            List<HistoricalSymbol> symbols, long recID, long startTimestamp,
                                            long endTimestamp, string resultTopic, RawDataFormat dataFormat)
        {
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

                return SendGetHistoricalDataCmd(cmd);
            }
        }

        /// <summary>
        /// Send Command to receive Historical Data within a Specified Timeframe, using the specified Stream layout from TwinCAT Analytics Storage.
        /// </summary>
        public int SendGetHistoricalDataCmd(string topic, Guid symLayout, string systemID, int recID,
                                            long startTimestamp, long endTimestamp, string resultTopic,
                                            RawDataFormat dataFormat)
        {
            return SendGetHistoricalDataCmd(topic, symLayout, systemID, SymbolMode.All, null, recID, startTimestamp,
                                            endTimestamp, resultTopic, dataFormat);
        }

        /// <summary>
        /// Send Command to receive Historical Data within a Specified Timeframe, using the specified Stream layout from TwinCAT Analytics Storage.
        /// </summary>
        public int SendGetHistoricalDataCmd(string topic, Guid symLayout, string systemID, SymbolMode symMode,
                                            List<HistoricalSymbol> symbols, long recID, long startTimestamp,
                                            long endTimestamp, string resultTopic, RawDataFormat dataFormat)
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

                return SendGetHistoricalDataCmd(cmd);
            }
        }

        /// <summary>
        /// Sends a command to retrieve historical data.
        /// </summary>
        public int SendGetHistoricalDataCmd(TcIoTAlySPGetHistorical_Cmd cmd)
        {
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                        "/Services/GetHistoricalData/Cmd"), cmd.RawData);
        }


        /// <summary>
        /// Sends the set historical properties command to the storage provider.
        /// </summary>
        public int SendSetHistoricalPropertiesCmd(TcIoTAlySPSetHistoricalProperties_Cmd cmd)
        {
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                        "/Services/SetHistoricalProperties/Cmd"), cmd.RawData);
        }

        /// <summary>
        /// Send Command to start or restart a historical data reading for the Active Historical Data contained in the provided command
        /// </summary>
        public int SendSetGetHistoricalDataStateCmd(string resultTopic, TcIoTAlySPSetGetHistoricalState state,
                                                    int sendDuration_ms, long restartTimestamp, uint maxSampleCount,
                                                    int maxPackageSize_kb, long userSampleTime)
        {
            using (TcIoTAlySPSetGetHistoricalState_Cmd cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
            {
                cmd.ResultTopic = resultTopic;
                cmd.State = state;
                cmd.SendDuration_ms = sendDuration_ms;
                cmd.MaxPackageSize_kb = maxPackageSize_kb;
                cmd.RestartTimestamp = restartTimestamp;
                cmd.MaxSampleCount = maxSampleCount;
                cmd.UserSampleTime = userSampleTime;

                return SendSetGetHistoricalDataStateCmd(cmd);
            }
        }

        /// <summary>
        /// Sends a Command to the server to update the state of a historical data reading.
        /// </summary>
        public int SendSetGetHistoricalDataStateCmd(TcIoTAlySPSetGetHistoricalState_Cmd cmd)
        {
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                        "/Services/SetGetHistoricalDataState/Cmd"), cmd.RawData);
        }

        /// <summary>
        /// Send command to record Data.
        /// </summary>
        /// <returns>
        /// The result of the Ads API Command which indicates success or failure type.
        /// </returns>
        public int SendRecordDataCmd(RecordMode recMode, string alias, RawDataFormat dataFormat, int duration,
                                     Guid recorder, string recorderAlias, string recName, Guid symLayout, string topic)
        {
            return SendRecordDataCmd(recMode, alias, dataFormat, duration, recorder, recorderAlias, topic, recName,
                                     SymbolMode.All, symLayout, null);
        }

        /// <summary>
        /// Send command to record Data.
        /// </summary>
        /// <returns>
        /// The result of the Ads API Command which indicates success or failure type.
        /// </returns>
        public int SendRecordDataCmd(RecordMode recMode, string alias, RawDataFormat dataFormat, int duration,
                                     Guid recorder, string recorderAlias, string topic, string recName, SymbolMode mode,
                                     Guid symLayout, List<HistoricalSymbol> symbols)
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

                return SendRecordDataCmd(cmd);
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Send command to record Data.
        /// </summary>
        public int SendRecordDataCmd(TcIoTAlySPRecordData_Cmd cmd)
        {
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                        "/Services/RecordData/Cmd"), cmd.RawData);
        }


        /// <summary>
        /// Sends the cleanup controlling command to the storage provider.
        /// </summary>
        public int SendCleanupControlCmd(TcIoTAlySPCleanupControl_Cmd cmd)
        {
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                        "/Services/CleanupControl/Cmd"), cmd.RawData);
        }


        /// <summary>
        /// Send command to receive information.
        /// </summary>
        public int SendInfoCmd(AlySPInfoType type, string resultTopic)
        {
            using (TcIoTAlySPInfo_Cmd cmd = new TcIoTAlySPInfo_Cmd(false))
            {
                cmd.InfoType = type;
                cmd.ResultTopic = resultTopic;

                return SendInfoCmd(cmd);
            }
        }


        /// <summary>
        /// Send command to receive information.
        /// </summary>
        /// <returns>The result of the Ads API Command which indicates success or failure type.</returns>
        public int SendInfoCmd(AlySPInfoType type, string resultTopic, params KeyValuePair<string, string>[] parameter)
        {
            using (TcIoTAlySPInfo_Cmd cmd = new TcIoTAlySPInfo_Cmd(false))
            {
                cmd.InfoType = type;
                cmd.ResultTopic = resultTopic;

                foreach (KeyValuePair<string, string> kvp in parameter)
                {
                    cmd.Parameter.Add(kvp.Key, kvp.Value);
                }

                return SendInfoCmd(cmd);
            }
        }


        /// <summary>
        /// Send command to receive information.
        /// </summary>
        public int SendInfoCmd(TcIoTAlySPInfo_Cmd cmd)
        {
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "/Services/Info/Cmd"),
                            cmd.RawData);
        }


        /// <summary>
        /// Send command for simple message queries.
        /// </summary>
        public int SendMessagesCmd(MessageService service, uint msgID, string resultTopic)
        {
            using (TcIoTAlySPMessages_Cmd cmd = new TcIoTAlySPMessages_Cmd())
            {
                cmd.MessageID = msgID;
                cmd.ResultTopic = resultTopic;
                cmd.Service = service;

                return SendMessagesCmd(cmd);
            }
        }

        /// <summary>
        /// Send command for message queries.
        /// </summary>
        public int SendMessagesCmd(TcIoTAlySPMessages_Cmd cmd)
        {
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                        "/Services/Messages/Cmd"), cmd.RawData);
        }

        /// <summary>
        /// Send cancel command to cancel a request.
        /// </summary>
        public int SendCancelCmd(CancelType type, params string[] parameter)
        {
            List<string> list = new List<string>();
            list.AddRange(parameter);

            return SendCancelCmd(type, list);
        }

        /// <summary>
        /// Send cancel command to cancel a request.
        /// </summary>
        public int SendCancelCmd(CancelType type, List<string> parameter)
        {
            using (TcIoTAlySPCancel_Cmd cmd = new TcIoTAlySPCancel_Cmd())
            {
                cmd.Type = type;
                cmd.Parameter = parameter;

                return SendCancelCmd(cmd);
            }
        }

        /// <summary>
        /// Sends a cancel command to the specified command for processing.
        /// </summary>
        /// <param name="cmd">The cancel command to send. Cannot be null.</param>
        public int SendCancelCmd(TcIoTAlySPCancel_Cmd cmd)
        {
            return SendData(
                CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "/Services/Cancel/Cmd"),
                cmd.RawData);
        }


        /// <summary>
        /// Sends a command to delete Analytics Storage historical data, based on conditions specified.
        /// </summary>
        public int SendDeleteStorageCmd(DeleteCmdType type, Guid symLayout, List<long> records, string topic)
        {
            using (TcIoTAlySPDeleteStorage_Cmd cmd = new TcIoTAlySPDeleteStorage_Cmd(false))
            {
                cmd.DeleteType = type;
                cmd.Layout = symLayout;
                cmd.RecordIDs = records;
                cmd.Topic = topic;

                return SendDeleteStorageCmd(cmd);
            }
        }


        /// <summary>
        /// Sends a command to delete Analytics Storage historical data, based on conditions specified.
        /// </summary>
        public int SendDeleteStorageCmd(DeleteCmdType type, Guid symLayout, List<long> records, string topic, string systemID)
        {
            using (TcIoTAlySPDeleteStorage_Cmd cmd = new TcIoTAlySPDeleteStorage_Cmd(false))
            {
                cmd.DeleteType = type;
                cmd.Layout = symLayout;
                cmd.RecordIDs = records;
                cmd.Topic = topic;
                cmd.SystemID = systemID;

                return SendDeleteStorageCmd(cmd);
            }
        }


        /// <summary>
        /// Sends a command to delete Analytics Storage historical data, based on conditions specified.
        /// </summary>
        public int SendDeleteStorageCmd(TcIoTAlySPDeleteStorage_Cmd cmd)
        {
            return SendData(
                CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "/Services/Delete/Cmd"),
                cmd.RawData);
        }


        /// <summary>
        /// Sends a command to read a stream's records.
        /// </summary>
        public int SendReadStreamRecordsCmd(string streamTopic, string streamSystemID, Guid streamLayout,
                                            int recordStartIndex, int maxRecordCount)
        {
            using (TcIoTAlySPReadStreamRecords_Cmd cmd = new TcIoTAlySPReadStreamRecords_Cmd())
            {
                cmd.StreamTopic = streamTopic;
                cmd.StreamSystemID = streamSystemID;
                cmd.StreamLayout = streamLayout;
                cmd.RecordStartIndex = recordStartIndex;
                cmd.MaxRecordCount = maxRecordCount;

                return SendReadStreamRecordsCmd(cmd);
            }
        }

        /// <summary>
        /// Sends a command to read a stream's records.
        /// </summary>
        public int SendReadStreamRecordsCmd(TcIoTAlySPReadStreamRecords_Cmd cmd)
        {
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                        "/Services/ReadStreamRecords/Cmd"), cmd.RawData);
        }


        /// <summary>
        /// Creates a new HistoricalBinaryStreamClient object.
        /// </summary>
        /// <param name="histStreamTopic">Topic of the historical stream.</param>
        public IHistoricalBinaryStreamClient CreateHistoricalBinaryStreamClient(string histStreamTopic) => CreateHistoricalBinaryStreamClient(histStreamTopic, IotClientFlags.None);

        /// <summary>The client with these flags added to the default ones (e.g. AddSymbolInfoNotification).</summary>
        public IHistoricalBinaryStreamClient CreateHistoricalBinaryStreamClient(string histStreamTopic, IotClientFlags flags)
        {
            // The provider prefix and the "/Bin/Tx/Desc" suffix are stripped to get the same
            // handle form that OnBytesReceived uses for its stream keys.
            string streamTopic = histStreamTopic.Replace(CreateTopic(MainTopic, StorageProviderName,
                                                                     ProviderGuid.ToString(), "Historical"), "");

            streamTopic = streamTopic.Replace("/Bin/Tx/Desc", "");

            HistoricalBinaryStreamClient client = new HistoricalBinaryStreamClient(this)
            {
                MainTopic = this.MainTopic,
                StreamTopic = CreateTopic(StorageProviderName, ProviderGuid.ToString(), "Historical", streamTopic),
                Flags = (AutoConnectStreamClients ? IotClientFlags.AddDescNotification : (IotClientFlags)0x400) | flags,
            };

            client.Init(Communication, "");

            return client;
        }



        /// <summary>
        /// Add the RuleEnginePipelines notification.
        /// </summary>
        /// <returns>
        /// The result of the ADS/MQTT subscription operation.
        /// </returns>
        public int AddRuleEnginePipelinesNotification()
        {
            return AddNotification(PipelineDescriptionsTopic());
        }


        /// <summary>
        /// Add the RuleEngineMessages notification.
        /// </summary>
        /// <returns>
        /// The result of the ADS/MQTT subscription operation.
        /// </returns>
        public int AddRuleEngineMessagesNotification()
        {
            return AddNotification(RuleEngineMessagesTopic());
        }


        /// <summary>
        /// Add the broker notification.
        /// </summary>
        /// <returns>
        /// The result of the ADS/MQTT subscription operation.
        /// </returns>
        public int AddBrokerNotification()
        {
            return AddNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                               "Brokers", "#"));
        }


        /// <summary>
        /// Add the notification for recording templates.
        /// </summary>
        /// <returns>
        /// The result of the ADS/MQTT subscription operation.
        /// </returns>
        public int AddRecordingTemplateNotification()
        {
            return AddNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                               "/Services/RecordData/Templates/Desc", "#"));
        }


        /// <summary>
        /// Add the notification for auto start recordings.
        /// </summary>
        /// <returns>
        /// The result of the ADS/MQTT subscription operation.
        /// </returns>
        public int AddAutoStartRecordingNotification()
        {
            return AddNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                               "Slaves", "+", "/Services/RecordData/AutoStartRecordings/Desc", "#"));
        }


        /// <summary>
        /// Add the notification for active historical data.
        /// </summary>
        /// <returns>
        /// The result of the ADS/MQTT subscription operation.
        /// </returns>
        public int AddActiveHistoricalDataNotification()
        {
            return AddNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                               "/Services/ActiveHistoricalStreams/Desc"));
        }


        /// <summary>
        /// Add the notification for cleanup service.
        /// </summary>
        /// <returns>
        /// The result of the ADS/MQTT subscription operation.
        /// </returns>
        public int AddCleanupServiceNotification()
        {
            return AddNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                               "Slaves", "+", "Cleanup", "#"));
        }


        /// <summary>
        /// Add the notification for storage slaves description.
        /// </summary>
        /// <returns>
        /// The result of the ADS/MQTT subscription operation.
        /// </returns>
        public int AddStorageDescNotification()
        {
            return AddNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                               "Slaves", "+", "Desc"));
        }


        /// <summary>
        /// Removes the RuleEnginePipelines notification subscription.
        /// </summary>
        public void DeleteRuleEnginePipelinesNotification()
        {
            DeleteNotification(PipelineDescriptionsTopic());
        }


        /// <summary>
        /// Removes the RuleEngineMessages notification subscription.
        /// </summary>
        public void DeleteRuleEngineMessagesNotification()
        {
            DeleteNotification(RuleEngineMessagesTopic());
        }


        /// <summary>
        /// Removes the broker notification subscription.
        /// </summary>
        public void DeleteBrokerNotification()
        {
            DeleteNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                           "Brokers", "#"));
        }


        /// <summary>
        /// Removes the notification subscription for recording templates.
        /// </summary>
        public void DeleteRecordingTemplateNotification()
        {
            DeleteNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                           "/Services/RecordData/Templates/Desc", "#"));
        }


        /// <summary>
        /// Removes the notification for auto start recordings.
        /// </summary>
        public void DeleteAutoStartRecordingNotification()
        {
            DeleteNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                           "Slaves", "+", "/Services/RecordData/AutoStartRecordings/Desc", "#"));
        }


        /// <summary>
        /// Removes the notification for active historical data.
        /// </summary>
        public void DeleteActiveHistoricalDataNotification()
        {
            DeleteNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                           "/Services/ActiveHistoricalStreams/Desc"));
        }


        /// <summary>
        /// Removes the cleanup service notification subscription.
        /// </summary>
        public void DeleteCleanupServiceNotification()
        {
            DeleteNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                "Slaves", "+", "Cleanup", "#"));
        }


        /// <summary>
        /// Removes the notification subscription storage slaves.
        /// </summary>
        public void DeleteStorageDescNotification()
        {
            DeleteNotification(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                           "Slaves", "+", "Desc"));
        }


        /// <summary>
        /// Sends a command to the specified rule engine pipeline.
        /// </summary>
        public int SendRuleEnginePipelineCmd(TcIoTAlySPRuleEnginePipeline_Cmd cmd)
        {
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                        "RuleEnginePipelines", cmd.RuleEnginePipeline.ToString(), "Cmd"), cmd.RawData);
        }


        /// <summary>
        /// Sends a command to update the information about message brokers.
        /// All broker configurations are updated with the new information.
        /// If a key already exists, it will be updated. If a target ID already exists, it will be updated.
        /// </summary>
        /// <param name="cmd">The command containing the updated information about the message brokers.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        public int SendBrokerInfoCommand(TcIoTAlySPUpdateBrokerInfo_Cmd cmd)
        {
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                        "/Services/BrokerInfo/Cmd"), cmd.RawData);
        }


        /// <summary>
        /// Sends a recording template command.
        /// </summary>
        /// <param name="cmd">The recording template command to be sent.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        public int SendRecordingTemplateCommand(TcIoTAlySPRecordingTemplate_Cmd cmd)
        {
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                        "/Services/RecordData/Templates/Cmd"), cmd.RawData);
        }


        /// <summary>
        /// Sends an automatic start recording command.
        /// </summary>
        /// <param name="cmd">The automatic start recording command to be sent.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        public int SendAutoStartRecordingCommand(TcIoTAlySPAutoStartRecording_Cmd cmd)
        {
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                        "/Services/RecordData/AutoStartRecordings/Cmd"), cmd.RawData);
        }


        /// <summary>
        /// Checks if the multirecording commands and functionality are available
        /// </summary>
        public bool UseMultiRecordCheck()
        {
            // Version.CompareTo(null) returns a positive value, so this returns false when no
            // version is known after the Version getter's wait.
            return _MinMultiRecordVersion.CompareTo(Version) <= 0;
        }


        /// <summary>
        /// Sends a command to retrieve the rule engine pipeline configuration.
        /// </summary>
        /// <param name="cmd">The rule engine pipeline command containing configuration details.</param>
        /// <param name="key">The key to identify the configuration type.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        public async Task<int> SendRuleEnginePipelineGetConfigCmdAsync(TcIoTAlySPRuleEnginePipeline_Cmd cmd, string key)
        {
            string resultTopic = CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                "RuleEnginePipelines", cmd.RuleEnginePipeline.ToString(), key, "Info", "GetConfig");

            // The payload is overwritten, so any payload already on cmd is replaced by the
            // GetConfig request.
            cmd.Payload = new TcIoTAlySPRuleEnginePipelineGetConfigPayload { ResultTopic = resultTopic };

            // The subscription is made before sending, so a fast reply on the result topic is not
            // missed.
            await AddNotificationAsync(resultTopic);
            return await SendRuleEnginePipelineCmdAsync(cmd);
        }


        /// <summary>
        /// Sends a command to retrieve the rule engine pipeline configuration.
        /// </summary>
        /// <param name="cmd">The rule engine pipeline command containing configuration details.</param>
        /// <param name="key">The key to identify the configuration type.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        public int SendRuleEnginePipelineGetConfigCmd(TcIoTAlySPRuleEnginePipeline_Cmd cmd, string key)
        {
            string resultTopic = CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                "RuleEnginePipelines", cmd.RuleEnginePipeline.ToString(), key, "Info", "GetConfig");

            cmd.Payload = new TcIoTAlySPRuleEnginePipelineGetConfigPayload { ResultTopic = resultTopic };

            AddNotification(resultTopic);
            return SendRuleEnginePipelineCmd(cmd);
        }


        /// <summary>
        /// Sends a command to get target info for the specified broker and topic.
        /// </summary>
        /// <param name="broker">The Guid of the broker.</param>
        /// <param name="topic">The topic for which target info is requested.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        public async Task<int> SendGetTargetInfoServiceCmdAsync(Guid broker, string topic)
        {
            // A fresh Guid per call gives each request its own result topic, so replies to
            // concurrent requests do not share a topic.
            string resultTopic = CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "GetTargetInfo/Result", Guid.NewGuid().ToString());

            var cmd = new TcIoTAlySPGetTargetInfo_Cmd
            {
                ResultTopic = resultTopic,
                BrokerGuid = broker,
                TargetName = topic
            };

            await AddNotificationAsync(resultTopic);
            return await SendDataAsync(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "/Services/GetTargetInfo/Cmd"), cmd.RawData);
        }


        /// <summary>
        /// Sends a command to get target info for the specified broker and topic.
        /// </summary>
        /// <param name="broker">The Guid of the broker.</param>
        /// <param name="topic">The topic for which target info is requested.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        public int SendGetTargetInfoServiceCmd(Guid broker, string topic)
        {
            string resultTopic = CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "GetTargetInfo/Result", Guid.NewGuid().ToString());

            var cmd = new TcIoTAlySPGetTargetInfo_Cmd
            {
                ResultTopic = resultTopic,
                BrokerGuid = broker,
                TargetName = topic
            };

            AddNotification(resultTopic);
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "/Services/GetTargetInfo/Cmd"), cmd.RawData);
        }


        /// <summary>
        /// Sends a command to get the system GUID history for a specific system GUID.
        /// </summary>
        /// <param name="systemGuid">The system GUID to use for filter the history.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        public int SendGetSystemGuidHistoryCmd(string systemGuid)
        {
            string resultTopic = CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "SystemGuidHistory", systemGuid);

            var cmd = new TcIoTAlySPGetSystemGuidHistory_Cmd
            {
                SystemGuid = systemGuid,
                ResultTopic = resultTopic
            };

            // The result topic depends only on systemGuid, so repeated calls for the same system
            // resubscribe to the same topic.
            AddNotification(resultTopic);
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "/Services/GetSystemGuidHistory/Cmd"), cmd.RawData);
        }


        /// <summary>
        /// Sends a command to delete the system ID history for a specific target.
        /// </summary>
        /// <param name="systemGuid">The system GUID to use for filter the history.</param>
        /// <param name="entryIDs">List of entry IDs to delete from the history.</param>
        /// <returns>The result of the Ads API command which indicates success or failure type.</returns>
        public int SendDeleteSystemGuidHistoryCmd(string systemGuid, List<long> entryIDs)
        {
            string resultTopic = CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "SystemGuidHistory", systemGuid);

            var cmd = new TcIoTAlySPDeleteSystemGuidHistory_Cmd
            {
                SystemGuid = systemGuid,
                ResultTopic = resultTopic,
                EntryIDs = entryIDs
            };

            // No subscription is added here. Replies on the result topic are only delivered if
            // SendGetSystemGuidHistoryCmd subscribed to it earlier.
            return SendData(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "/Services/DeleteSystemGuidHistory/Cmd"), cmd.RawData);
        }


        /// <summary>
        /// Creates the HistoricalStreamDescriptions topic.
        /// </summary>
        private string HistoricalStreamDescriptionsTopic()
        {
            // "#" matches every depth below Historical, covering both the "Bin/Tx/Desc" and
            // "Bin/Tx/Symbols" topics of each stream.
            return CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Historical", "#");
        }

        /// <summary>
        /// Creates the RuleEnginePipeline description topic.
        /// </summary>
        private string PipelineDescriptionsTopic()
        {
            return CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "RuleEnginePipelines", "+",
                                        "Desc");
        }

        /// <summary>
        /// Creates the RuleEngine Message topic.
        /// </summary>
        private string RuleEngineMessagesTopic()
        {
            return CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "RuleEngine",
                                        "Messages", "+");
        }


        /// <summary>
        /// Called when bytes are received.
        /// </summary>
        protected override void OnBytesReceived(string notification, byte[] data)
        {
            base.OnBytesReceived(notification, data);

            // Messages that arrive after disposal are still passed to the base class, but this
            // class neither touches its cleared collections nor raises its events once disposed is
            // set.
            if (disposed)
                return;

            // Instance Desc
            if (notification == CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Desc"))
            {
                lock (objDescLock)
                {
                    // The description is replaced under objDescLock so that the
                    // InstanceDescription getter never returns a half-assigned reference.
                    _InstanceDescription = new TcIoTAlySPInstance_Desc(data, false);
                }
                // _Version is parsed inside OnInstanceDesc_Received, and this call comes before
                // waitEvent.Set. A thread blocked in the Version getter therefore wakes only after
                // _Version is assigned.
                OnInstanceDesc_Received(notification, _InstanceDescription);
                // AutoResetEvent releases a single waiter per Set. Any other thread that waited at
                // the same time returns only after Timeout, possibly with a null value.
                waitEvent.Set();
                return;
            }


            // Historical Stream Binary Desc
            if (notification.StartsWith(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                    "Historical")))
            {
                // The handle is the part of the topic after ".../{ProviderGuid}/Historical". For
                // example, ".../Historical/Line1/Bin/Tx/Desc" becomes "/Line1/Bin/Tx/Desc" before
                // the suffix is stripped. Stream clients and the symbol cache are keyed by this
                // handle.
                String handle = notification.Replace(CreateTopic(MainTopic, StorageProviderName,
                                                                 ProviderGuid.ToString(), "Historical"), "");


                if (notification.EndsWith("Bin/Tx/Desc"))
                {
                    handle = handle.Replace("/Bin/Tx/Desc", "");

                    // A non-empty payload creates or updates a stream. An empty payload means the
                    // stream was withdrawn.
                    if (data != null && data.Length > 0)
                    {
                        TcIoTAlySPHistoricalStream_Desc desc = new TcIoTAlySPHistoricalStream_Desc(data, false);

                        // Streams rejected by StreamFilter are never added. For such a stream, an
                        // update and a removal both find nothing in _HistoricalStreams.
                        if (StreamFilter == null || StreamFilter(desc))
                        {
                            IHistoricalBinaryStreamClient histClient;

                            if (_HistoricalStreams.TryGetValue(handle, out histClient))
                            {
                                // For a known stream, only its description is replaced. The client
                                // instance, and any subscriptions it holds, are kept.
                                histClient.SetDescription(notification, desc.RawData);
                            }
                            else
                            {
                                try
                                {
                                    HistoricalBinaryStreamClient client = new HistoricalBinaryStreamClient(this)
                                    {
                                        MainTopic = this.MainTopic,
                                        StreamTopic = CreateTopic(StorageProviderName, ProviderGuid.ToString(),
                                                                  "Historical", handle),
                                        Flags = AutoConnectStreamClients
                                            ? IotClientFlags.AddDescNotification
                                            : IotClientFlags.None
                                    };

                                    // The description must be set before Init, so the client is
                                    // initialised with its layout already known.
                                    client.SetDescription(desc.RawData);
                                    client.Init(Communication, "");

                                    byte[] symBytes;

                                    // Symbol info can arrive before the stream description. It is
                                    // then cached under the same handle and applied here, so a
                                    // late-created client still receives it.
                                    if (_HistoricalStreamSymbols.TryGetValue(handle, out symBytes))
                                    {
                                        client.SetSymbolInfo(
                                            notification.Replace("/Bin/Tx/Desc", "/Bin/Tx/Symbols"),
                                            symBytes);
                                    }

                                    // AddOrUpdate is used rather than TryAdd, so a client created
                                    // concurrently for the same handle is replaced by this one,
                                    // not duplicated.
                                    _HistoricalStreams.AddOrUpdate(handle, client,
                                                                   (key, oldVal) => client);

                                    OnHistoricalStream_Received(client);
                                }
                                catch
                                {
                                    // If construction or Init throws, the stream is skipped
                                    // without being registered. waitEvtStream is also not
                                    // signalled for this message.
                                    return;
                                }
                            }
                        }
                    }
                    else // Removing instance
                    {
                        if (_HistoricalStreams.ContainsKey(handle))
                        {
                            // The removed client is disposed before it leaves the dictionary.
                            // Holders of references obtained earlier from HistoricalStreams are
                            // left with a disposed client.
                            _HistoricalStreams[handle].Dispose();
                            IHistoricalBinaryStreamClient val;
                            _HistoricalStreams.TryRemove(handle, out val);

                            // A null argument raises only HistoricalStreamListChanged, not
                            // HistoricalStream_Receive.
                            OnHistoricalStream_Received(null);
                        }
                    }

                    waitEvtStream.Set();
                }


                // Historical Stream symbols
                if (notification.EndsWith("Bin/Tx/Symbols"))
                {
                    // The symbol handle is derived the same way as the description handle, so both
                    // map to the same stream key.
                    handle = handle.Replace("/Bin/Tx/Symbols", "");

                    if (data != null && data.Length > 0)
                    {
                        IHistoricalBinaryStreamClient histClient;

                        if (_HistoricalStreams.TryGetValue(handle, out histClient))
                        {
                            try
                            {
                                histClient.SetSymbolInfo(notification, data);
                            }
                            catch
                            {
                                // If the client rejects the symbol info, the method returns before
                                // caching it, so the cache keeps the previous bytes for this
                                // handle.
                                return;
                            }
                        }

                        // Symbols are cached even when no client exists yet, so they can be
                        // applied when the description arrives.
                        _HistoricalStreamSymbols.AddOrUpdate(handle, data, (key, old) => data);
                    }
                    else // Remove Symbol Info from Cache
                    {
                        byte[] info;
                        // An empty payload drops the cached symbols. An existing client keeps
                        // whatever it was last given.
                        _HistoricalStreamSymbols.TryRemove(handle, out info);
                    }
                }

                // Every topic under the Historical prefix ends here, even if it matches neither
                // suffix. Later branches never see Historical topics.
                return;
            }


            // Analytics Storage Recordings List
            if (notification ==
                CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "/Services/RecordData/Desc"))
            {
                lock (objRecordLock)
                {
                    // The previous list is disposed under the same lock that guards its
                    // replacement, so RecordingList readers never receive a list that is being
                    // disposed.
                    if (_RecordingList != null) _RecordingList.Dispose();

                    if (data != null && data.Length > 0)
                    {
                        _RecordingList = new TcIoTAlySPRecordData_Desc(data, false);
                    }
                    else
                    {
                        // An empty payload yields an empty list object rather than null, so the
                        // RecordingList getter does not block waiting for data after a clear.
                        _RecordingList = new TcIoTAlySPRecordData_Desc(false);
                    }
                }

                OnRecordingsListChanged();
                // This is signalled after the list has been replaced and the change event raised,
                // so a thread woken from the RecordingList getter sees the new list.
                waitEventRecord.Set();

                return;
            }


            // Analytics Storage Messages
            if (notification.StartsWith(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Messages")))
            {
                OnEventMsg_Receive(notification, data);
                return;
            }

            // Rule Engine pipeline descriptions
            if (notification.StartsWith(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                    "RuleEnginePipelines")) && notification.EndsWith("/Desc"))
            {
                // A non-empty payload adds or updates a pipeline. An empty payload removes the
                // pipeline stored under this exact topic.
                if (data != null && data.Length > 0)
                {
                    TcIoTAlySPRuleEnginePipeline_Desc pipelineDescription =
                        new TcIoTAlySPRuleEnginePipeline_Desc(data, false);

                    if (PipelineFilter == null || PipelineFilter(pipelineDescription))
                    {
                        if (_RuleEnginePipelines != null)
                        {
                            // "changed" is computed before AddOrUpdate so that an update can be
                            // told apart from a first arrival. Two messages racing for the same
                            // topic can both see false.
                            bool changed = _RuleEnginePipelines.ContainsKey(notification);

                            try
                            {
                                // Pipelines are keyed by their full description topic, not by a
                                // pipeline id, so the same pipeline under two topics is stored
                                // twice.
                                _RuleEnginePipelines.AddOrUpdate(notification, pipelineDescription,
                                                                 (key, oldVal) => pipelineDescription);
                            }
                            catch
                            {
                                return;
                            }

                            if (changed)
                            {
                                OnRuleEnginePipelineChanged(pipelineDescription);
                            }
                            else
                            {
                                // For a first arrival, OnRuleEnginePipeline_Received raises
                                // RuleEnginePipeline_Receive and then also
                                // RuleEnginePipelineChanged.
                                OnRuleEnginePipeline_Received(pipelineDescription);
                            }
                        }
                    }
                }
                else if (RuleEnginePipelines != null && _RuleEnginePipelines.ContainsKey(notification))
                {
                    TcIoTAlySPRuleEnginePipeline_Desc tempObj =
                        _RuleEnginePipelines.FirstOrDefault(kvp => kvp.Key == notification).Value;

                    _RuleEnginePipelines.TryRemove(notification, out tempObj);
                }

                // The list-changed event is raised for every description message on this path,
                // including filtered-out or unknown removals.
                OnRuleEnginePipelinesListChanged();
                return;
            }

            // Rule Engine Events
            if (notification.StartsWith(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                    "RuleEngine", "Messages")))
            {
                OnRuleEngineMsg_Receive(notification, data);
                return;
            }

            // Analytics Storage Broker Service
            if (notification.StartsWith(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Brokers")))
            {
                // A non-empty payload announces a broker. An empty payload is a deletion,
                // identified only by the topic text after the "Brokers" prefix.
                if (data != null && data.Length > 0)
                {
                    OnBrokerAdded(new AlySPBroker_Desc(data, false));
                    return;
                }
                else
                {
                    if (Guid.TryParse(notification.Replace(CreateTopic(MainTopic, StorageProviderName,
                                                                       ProviderGuid.ToString(),
                                                                       "Brokers"), "").Trim('/'), out var guid))
                    {
                        OnBrokerDeleted(guid);
                        return;
                    }
                }

                // If that text does not parse as a Guid, the deletion is dropped silently.
                return;
            }

            // Analytics Storage Recording Templates
            if (notification.StartsWith(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                    "/Services/RecordData/Templates/Desc")))
            {
                if (data != null && data.Length > 0)
                {
                    TcIoTAlySPRecordingTemplate_Desc recTemp = new TcIoTAlySPRecordingTemplate_Desc(data, false);

                    if (_RecordingTemplates != null)
                    {
                        _RecordingTemplates.AddOrUpdate(recTemp.RecordingTemplateGuid, recTemp,
                                                        (key, oldVal) => recTemp);

                        // This event is raised for both new and updated templates.
                        // RecordingTemplatesListChanged is not raised on this path.
                        OnRecordingTemplateAdded(recTemp);
                    }
                    return;
                }
                else
                {
                    // For a deletion, the template Guid is taken from the last topic segment. If
                    // it does not parse, no removal or event happens.
                    if (Guid.TryParse(notification.Split('/').Last(), out var guid))
                    {
                        if (_RecordingTemplates != null)
                        {
                            _RecordingTemplates.TryRemove(guid, out var tempObj);
                        }

                        OnRecordingTemplateDeleted(guid);
                        return;
                    }
                }

                return;
            }

            // Analytics Storage Auto Start Recordings
            if (notification.Contains(CreateTopic("/Services/RecordData/AutoStartRecordings/Desc")))
            {
                if (data != null && data.Length > 0)
                {
                    OnAutoStartRecordingAdded(new TcIoTAlySPAutoStartRecording_Desc(data, false));
                    return;
                }
                else
                {
                    if (Guid.TryParse(notification.Split('/').Last(), out var guid))
                    {
                        OnAutoStartRecordingDeleted(guid);
                        return;
                    }
                }

                return;
            }

            // Analytics Storage Cleanup service
            if (notification.Contains(CreateTopic("Cleanup")) && notification.EndsWith("/Desc"))
            {
                string[] parts = notification.Split('/');
                int slavesIdx = Array.IndexOf(parts, "Slaves");
                Guid slaveGuid = Guid.Empty;
                // The slave Guid is the segment right after "Slaves". It stays Guid.Empty if the
                // segment is missing or does not parse.
                if (slavesIdx >= 0 && slavesIdx + 1 < parts.Length)
                {
                    Guid.TryParse(parts[slavesIdx + 1], out slaveGuid);
                }

                // The cleanup key is the second-to-last segment, as in ".../Cleanup/{key}/Desc".
                // It is only used for removals and stays Guid.Empty if it does not parse.
                Guid.TryParse(parts.Length >= 2 ? parts[parts.Length - 2] : string.Empty, out Guid cleanupKey);

                if (data != null && data.Length > 0)
                {
                    OnCleanupDescReceived(slaveGuid, new TcIoTAlySPCleanup_Desc(data, false));
                    return;
                }
                else
                {
                    OnCleanupRemoved(slaveGuid, cleanupKey);
                    return;
                }
            }

            // Analytics Storage Slaves
            if (notification.StartsWith(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(), "Slaves"))
                && notification.EndsWith("/Desc"))
            {
                string[] parts = notification.Split('/');
                int slavesIdx = Array.IndexOf(parts, "Slaves");

                // This accepts only topics shaped exactly ".../Slaves/{guid}/Desc", meaning "Desc"
                // is two segments after "Slaves". Deeper topics under a slave fall through to the
                // branches below.
                if (slavesIdx >= 0 && slavesIdx + 2 == parts.Length - 1 && Guid.TryParse(parts[slavesIdx + 1], out Guid storageGuid))
                {
                    if (data != null && data.Length > 0)
                    {
                        OnStorageDescReceived(storageGuid, new AlySPStorageSlave_Desc(data, false));
                        return;
                    }
                    else
                    {
                        OnStorageDescRemoved(storageGuid);
                        return;
                    }
                }
            }

            // Analytics Storage Active Historical Data
            if (notification.StartsWith(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                    "/Services/ActiveHistoricalStreams/Desc")))
            {
                // The payload is passed on even when empty, so an empty message still raises
                // ActiveHistStreams_Received.
                OnActiveHistoricalStreams_Received(
                    new TcIoTAlySPActiveHistStreams_Desc(data, false));
                return;
            }

            if (notification.StartsWith(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                    "RuleEnginePipelines")) &&
                notification.EndsWith("/Info/GetConfig"))
            {
                // GetConfig result topics are one-shot. The subscription made by
                // SendRuleEnginePipelineGetConfigCmd is dropped on the first reply.
                DeleteNotification(notification);

                TcIoTAlySPRuleEnginePipeline_Cmd cmd = new TcIoTAlySPRuleEnginePipeline_Cmd(data, false);

                if (cmd.Payload is JObject)
                {
                    // The payload is converted from JObject into the typed config payload, so
                    // handlers receive a TcIoTAlySPRuleEnginePipelineConfigPayload and not a
                    // JObject.
                    cmd.Payload = JObject.Parse(cmd.Payload.ToString()).ToObject<TcIoTAlySPRuleEnginePipelineConfigPayload>();
                }

                string[] parts = notification.Split('/');
                string pipeline = "";


                if (parts.Length >= 3)
                {
                    // This takes the third segment from the end. For a topic
                    // ".../RuleEnginePipelines/{pipeline}/{key}/Info/GetConfig", built as in
                    // SendRuleEnginePipelineGetConfigCmd, that segment is the key argument.
                    pipeline = parts[parts.Length - 3];
                }

                OnPipelineConfigReceived(pipeline, cmd);
                return;
            }

            if (notification.StartsWith(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                   "GetTargetInfo/Result")))
            {
                // Each request subscribes to its own result topic ending in a fresh Guid. This
                // prefix match therefore catches the reply to any earlier request.
                OnTargetInfoReceived(new TcIoTAlySPGetTargetInfo_Desc(data, false));

                return;
            }

            if (notification.StartsWith(CreateTopic(MainTopic, StorageProviderName, ProviderGuid.ToString(),
                                                 "SystemGuidHistory")))
            {
                OnSystemGuidHistoryReceived(new TcIoTAlySPSystemGuidHistory_Desc(data, false));

                return;
            }
        }


        /// <summary>
        /// Raises the recordings list changed event.
        /// </summary>
        protected virtual void OnRecordingsListChanged()
        {
            RecordingsListChanged?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Raises the historical stream received event.
        /// </summary>
        protected virtual void OnHistoricalStream_Received(IHistoricalBinaryStreamClient client)
        {
            if (client != null)
            {
                // Received streams are reported by their client's Topic, not by the internal
                // handle key.
                HistoricalStream_Receive?.Invoke(this, new HistoricalBinaryStreamEventArgs(client.Topic, client));
            }

            HistoricalStreamListChanged?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Raises the InstanceDesc_Receive event.
        /// </summary>
        protected virtual void OnInstanceDesc_Received(string notification, TcIoTAlySPInstance_Desc desc)
        {
            // This reads InstanceDescription rather than the desc argument. The getter does not
            // wait because the field is already set, but it does take objDescLock.
            if (Version.TryParse(InstanceDescription.Version, out Version version))
            {
                // _Version is left unchanged when the version string does not parse, so an older
                // value or null is kept.
                _Version = version;
            }

            InstanceDesc_Receive?.Invoke(this, new StorageProviderInstanceDescEventArgs(notification, desc));
        }

        /// <summary>
        /// Raises the EventMsg_Receive event.
        /// </summary>
        protected virtual void OnEventMsg_Receive(string notification, byte[] data)
        {
            EventMsg_Receive?.Invoke(this, new StorageProviderEventMessageEventArgs(notification, data));
        }


        /// <summary>
        /// Raises the RuleEnginePipeline_Receive event.
        /// </summary>
        protected virtual void OnRuleEnginePipeline_Received(TcIoTAlySPRuleEnginePipeline_Desc pipeline)
        {
            if (pipeline != null)
            {
                RuleEnginePipeline_Receive?.Invoke(this, new ValueEventArgs<TcIoTAlySPRuleEnginePipeline_Desc>(pipeline));
            }

            // Every received pipeline also raises RuleEnginePipelineChanged. Handlers subscribed
            // to both events see a first arrival twice.
            OnRuleEnginePipelineChanged(pipeline);
        }


        /// <summary>
        /// Raises the RuleEngineMsg_Receive event.
        /// </summary>
        protected virtual void OnRuleEngineMsg_Receive(string notification, byte[] data)
        {
            RuleEngineMsg_Receive?.Invoke(this, new StorageProviderEventMessageEventArgs(notification, data));
        }


        /// <summary>
        /// Raises the RuleEnginePipelinesListChanged event.
        /// </summary>
        protected virtual void OnRuleEnginePipelinesListChanged()
        {
            RuleEnginePipelinesListChanged?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Raises the RuleEnginePipelineChanged event.
        /// </summary>
        protected virtual void OnRuleEnginePipelineChanged(TcIoTAlySPRuleEnginePipeline_Desc pipeline)
        {
            if (pipeline != null)
            {
                RuleEnginePipelineChanged?.Invoke(this, new ValueEventArgs<TcIoTAlySPRuleEnginePipeline_Desc>(pipeline));
            }
        }


        /// <summary>
        /// Raises the PipelineConfigurationReceived event.
        /// </summary>
        protected virtual void OnPipelineConfigReceived(string key, TcIoTAlySPRuleEnginePipeline_Cmd cmd)
        {
            PipelineConfigurationReceived?.Invoke(this, new ValueEventArgs<KeyValuePair<string, TcIoTAlySPRuleEnginePipeline_Cmd>>(new KeyValuePair<string, TcIoTAlySPRuleEnginePipeline_Cmd>(key, cmd)));
        }


        /// <summary>
        /// Raises the BrokerAdded event.
        /// </summary>
        protected virtual void OnBrokerAdded(AlySPBroker_Desc desc)
        {
            BrokerAdded?.Invoke(this, new ValueEventArgs<AlySPBroker_Desc>(desc));
        }


        /// <summary>
        /// Raises the BrokerDeleted event.
        /// </summary>
        protected virtual void OnBrokerDeleted(Guid brokerGuid)
        {
            BrokerDeleted?.Invoke(this, new ValueEventArgs<Guid>(brokerGuid));
        }


        /// <summary>
        /// Raises the RecordingTemplateAdded event.
        /// </summary>
        protected virtual void OnRecordingTemplateAdded(TcIoTAlySPRecordingTemplate_Desc desc)
        {
            RecordingTemplateAdded?.Invoke(this, new ValueEventArgs<TcIoTAlySPRecordingTemplate_Desc>(desc));
        }


        /// <summary>
        /// Raises the RecordingTemplateDeleted event.
        /// </summary>
        protected virtual void OnRecordingTemplateDeleted(Guid tempGuid)
        {
            RecordingTemplateDeleted?.Invoke(this, new ValueEventArgs<Guid>(tempGuid));
        }


        /// <summary>
        /// Raises the RecordingTemplatesListChanged event.
        /// </summary>
        protected virtual void OnRecordingTemplatesListChanged()
        {
            RecordingTemplatesListChanged?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Raises the AutoStartRecordingsAdded event.
        /// </summary>
        protected virtual void OnAutoStartRecordingAdded(TcIoTAlySPAutoStartRecording_Desc autoStartDesc)
        {
            AutoStartRecordingAdded?.Invoke(this, new ValueEventArgs<TcIoTAlySPAutoStartRecording_Desc>(autoStartDesc));
        }


        /// <summary>
        /// Raises the AutoStartRecordingsDeleted event.
        /// </summary>
        protected virtual void OnAutoStartRecordingDeleted(Guid autoStartRecGuid)
        {
            AutoStartRecordingDeleted?.Invoke(this, new ValueEventArgs<Guid>(autoStartRecGuid));
        }


        /// <summary>
        /// Raises the CleanupDescReceived event.
        /// </summary>
        protected virtual void OnCleanupDescReceived(Guid storageGuid, TcIoTAlySPCleanup_Desc desc)
        {
            CleanupDescReceived?.Invoke(this, new ValueEventArgs<(Guid storageGuid, TcIoTAlySPCleanup_Desc desc)>((storageGuid, desc)));
        }


        /// <summary>
        /// Raises the CleanupRemoved event.
        /// </summary>
        protected virtual void OnCleanupRemoved(Guid storageGuid, Guid cleanupKey)
        {
            CleanupRemoved?.Invoke(this, new ValueEventArgs<(Guid storageGuid, Guid cleanupKey)>((storageGuid, cleanupKey)));
        }


        /// <summary>
        /// Raises the StorageDescReceived event.
        /// </summary>
        protected virtual void OnStorageDescReceived(Guid storageGuid, AlySPStorageSlave_Desc desc)
        {
            StorageDescReceived?.Invoke(this, new ValueEventArgs<(Guid storageGuid, AlySPStorageSlave_Desc desc)>((storageGuid, desc)));
        }


        /// <summary>
        /// Raises the StorageDescRemoved event.
        /// </summary>
        protected virtual void OnStorageDescRemoved(Guid storageGuid)
        {
            StorageDescRemoved?.Invoke(this, new ValueEventArgs<Guid>(storageGuid));
        }


        /// <summary>
        /// Raises the ActiveStreamsReceived event.
        /// </summary>
        protected virtual void OnActiveHistoricalStreams_Received(TcIoTAlySPActiveHistStreams_Desc activeHistStreamDesc)
        {
            ActiveHistStreams_Received?.Invoke(this, new ValueEventArgs<TcIoTAlySPActiveHistStreams_Desc>(activeHistStreamDesc));
        }


        /// <summary>
        /// Raises the TargetInfoReceived event.
        /// </summary>
        protected virtual void OnTargetInfoReceived(TcIoTAlySPGetTargetInfo_Desc cmd)
        {
            TargetInfoReceived?.Invoke(this, cmd);
        }


        /// <summary>
        /// Fires event on system ID history message received.
        /// </summary>
        protected virtual void OnSystemGuidHistoryReceived(TcIoTAlySPSystemGuidHistory_Desc desc)
        {
            SystemGuidHistoryReceived?.Invoke(this, desc);
        }


        /// <summary>
        /// Releases all resources used by the client.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The base class is disposed first. This lets it stop delivering messages before the
            // collections below are disposed and set to null.
            base.Dispose(disposing);

            if (disposing)
            {
                // This flag makes OnBytesReceived ignore messages that still arrive after this
                // point.
                disposed = true;

                if (_RecordingList != null)
                {
                    // The recording list is only cleared here, not disposed, before the reference
                    // is dropped.
                    if (_RecordingList.Recordings != null)
                        _RecordingList.Recordings.Clear();
                }

                _RecordingList = null;

                if (_InstanceDescription != null)
                {
                    _InstanceDescription.Dispose();
                }

                _InstanceDescription = null;

                if (_HistoricalStreams != null)
                {
                    foreach (var stream in _HistoricalStreams.Values)
                    {
                        // Stream clients are disposed by this client, which creates them in
                        // OnBytesReceived. References handed out earlier become unusable.
                        stream?.Dispose();
                    }
                    _HistoricalStreams.Clear();
                }

                // Nulling these collections is why the RuleEnginePipelines and RecordingTemplates
                // getters use "?.". After dispose they return null instead of throwing.
                _HistoricalStreams = null;

                if (_RecordingTemplates != null)
                {
                    foreach (TcIoTAlySPRecordingTemplate_Desc desc in _RecordingTemplates.Values)
                    {
                        desc?.Dispose();
                    }

                    _RecordingTemplates.Clear();
                }

                _RecordingTemplates = null;

                if (_RuleEnginePipelines != null)
                {
                    foreach (TcIoTAlySPRuleEnginePipeline_Desc desc in _RuleEnginePipelines.Values)
                    {
                        desc?.Dispose();
                    }

                    _RuleEnginePipelines.Clear();
                }

                _RuleEnginePipelines = null;
            }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            try
            {
                // Info goes through InstanceDescription, so ToString can block for up to Timeout
                // when no description has arrived. It returns null when the description or its
                // Info is missing.
                return Info?.Comment;
            }
            catch
            {
                return base.ToString();
            }
        }
    }
}
