/*
 * Drives one analytics rule through its lifecycle as an abstract state machine, and leaves to
 * derived classes the building of inputs, nodes, links and loggers and the actual run. The usual
 * order is Init (ZERO to INIT to ACTIVE), then Activate (to READY), then StartRule (to RUNNING),
 * and back through StopRule, Deactivate and Terminate; RestartRule chains a shutdown and a new
 * Activate. Recordings, storages and broker clients are reached only through events that the owner
 * handles and answers by writing into the event args. Error messages arriving through OnMessage
 * call SetToError. When input sources fail, the rule watches its stream clients and restarts
 * itself through a semaphore-guarded _TryRestart once they are online again. Every real state
 * change stamps LastStateChange and raises StateChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Payload;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;
using TcIoTAlySPRuleNodeConfiguration = TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources.TcIoTAlySPRuleNodeConfiguration;
using TcIoTAlySPNodeTypeDefinition = TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources.TcIoTAlySPNodeTypeDefinition;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine
{
    /// <summary>
    /// Base class for rules of type Timeline and real-time
    /// </summary>
    internal abstract class RuleBase : RuleEngineMember, IRuleBase
    {
        /// <summary>
        /// Selects what _TryRestart does before calling RestartRule. InputSource marks the restart
        /// so existing recordings are kept and rechecked. Storage stops and forgets all recordings,
        /// so the rule starts fresh ones.
        /// </summary>
        private enum RestartReason
        {
            InputSource,
            Storage
        }

        /// <summary>
        /// Binary semaphore taken with Wait(0) in _TryRestart. A second restart attempt that
        /// arrives while one is running returns at once instead of blocking; the outer finally
        /// releases it.
        /// </summary>
        private readonly SemaphoreSlim _RestartLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// This class only reads this list. GetHistoricalDataStartIndex uses its first entry, and
        /// GetInputSourceVariable searches it after MqttInputSources when it resolves a logger
        /// symbol.
        /// </summary>
        public List<StorageProviderInputSource> StorageProviderInputSources { get; set; } = new List<StorageProviderInputSource>();

        /// <summary>
        /// GetInputSourceVariable searches this list first. A symbol found here wins over one also
        /// listed in StorageProviderInputSources.
        /// </summary>
        public List<TcIoTAlySPRuleMqttInputSource> MqttInputSources { get; set; } = new List<TcIoTAlySPRuleMqttInputSource>();


        /// <summary>
        /// Created in the constructor and never replaced. It holds the stream clients of this
        /// rule's MQTT sources, set by SetClientsForInputSourceHelper. Its AllClientsAreOnlineEvent
        /// drives the automatic restart after input sources were lost.
        /// </summary>
        private RuleInputSourceHelper _RuleInputSourceHelper = null;
        /// <summary>
        /// Written only inside _TryRestart while _RestartLock is held. While it is true,
        /// CheckInputSourcesAndWait and SetToError return at once, so the shutdown and reactivation
        /// run by RestartRule cannot start a nested restart or error handling.
        /// </summary>
        protected volatile bool _IsRestartInProgress = false; // stabil flag for restart logic (atomic by volatile)
        /// <summary>
        /// Keyed by source system id. StartAllRecords passes the entry for a recording's single
        /// source system with the start command, or null when there is no entry; this class never
        /// writes to it.
        /// </summary>
        protected readonly Dictionary<Guid, TcIoTAlySPRecordSourceMetadata> _SourceMetadataCache = new Dictionary<Guid, TcIoTAlySPRecordSourceMetadata>();
        /// <summary>
        /// Set when CreateInputs fails in _InitializeRuleComponents. StartRule reads it, resets it,
        /// and starts waiting for input sources, unless the start is itself part of an input-source
        /// restart.
        /// </summary>
        protected bool HasProblemsCreatingInputs = false;
        /// <summary>
        /// False only while SetToError runs its StopRule; it is set back to true right after.
        /// </summary>
        protected bool DoEngineObjectsStateCheck = true;
        /// <summary>
        /// True after StartAllRecords succeeds. It is false after StopAllRecords or a
        /// storage-caused restart. Terminate stops recordings only while it is set.
        /// </summary>
        protected bool RecordsRunning = false;

        /// <summary>
        /// True only during an input-source restart in _TryRestart. While set: StopAllRecords
        /// without force keeps recordings alive, Terminate keeps the stream clients, Activate
        /// re-subscribes to the helper event, and StartRule checks the existing recordings instead
        /// of starting new ones.
        /// </summary>
        protected bool IsRestartDueToInputSource = false;

        /// <summary>
        /// Re-entry guard for SetToError. The StopRule it calls can raise Error messages that come
        /// back through OnMessage into SetToError.
        /// </summary>
        protected bool IsSettingToError = false;

        /// <summary>
        /// Lets Dispose(bool) do its work only once, whether it is reached from Dispose() or from
        /// the finalizer.
        /// </summary>
        protected bool disposed = false;

        protected List<TcIoTBinaryStreamClient> WaitingSourceClients = new List<TcIoTBinaryStreamClient>();

        /// <summary>
        /// Collection with all Nodes belonging to the rule
        /// </summary>
        protected List<RuleNodeBase> _RuleNodes { get; private set; } = new List<RuleNodeBase>();

        /// <summary>
        /// Built in the constructor from the rule's trigger configuration and set to null in
        /// Dispose. The four trigger wrappers return ERROR_OK without doing anything when it
        /// reports no trigger.
        /// </summary>
        protected RuleTriggerHandler _RuleTriggerHandler = null;

        /// <summary>
        /// Last Stage of <see cref="State"/>
        /// </summary>
        protected RuleState _State = RuleState.RULE_STATE_ZERO;

        /// <summary>
        /// Local mqtt server for nodes which are build in local
        /// </summary>
        protected Mqtt LocalMqttConfig
        {
            get
            {
                // Each read builds a new configuration with a fresh random ClientId, so every
                // caller gets its own client id on the loopback broker at port 3520.
                // GetMqttLiveClient picks this configuration when useLocalMqtt is true.
                return new Mqtt()
                {
                    Host = "127.0.0.1",
                    TcpPort = 3520,
                    ClientId = Guid.NewGuid().ToString(),
                    UserName = "DebugUser",
                    UserPwd = "<password>",
                    QueueSize = 0
                };
            }
        }

        /// <summary>
        /// Parent pipeline
        /// </summary>
        internal TcIoTAlySPRuleEnginePipelineConfigPayload PipelineConfig { get; }

        #region Outputs
        protected List<NodeOutput> Outputs
        {
            get
            {
                // Only the first OutputNode's outputs are returned. With no OutputNode an empty
                // new list comes back, so callers can loop over it without a null check.
                var _NodeOutput = _RuleNodes.OfType<OutputNode>();
                if (_NodeOutput?.Count() > 0)
                {
                    return this._RuleNodes.OfType<OutputNode>().FirstOrDefault().Outputs;
                }

                return new List<NodeOutput>();
            }
        }
        #endregion

        #region implemented IRuleBase
        /// <summary>
        /// <see cref="TcIoTAlySPRuleConfiguration.RuleAlias"/>
        /// </summary>
        public string RuleAlias
        {
            get
            {
                return this.RuleConfiguration?.RuleAlias;
            }
        }
        /// <summary>
        /// <see cref="TcIoTAlySPRuleConfiguration.RuleType"/>
        /// </summary>
        public TcIoTAlySPRuleTypes RuleType { get; protected set; }
        /// <summary>
        /// List with changed inputs of the rule by user
        /// </summary>
        public List<RuleInput> Inputs { get; private set; }

        /// <summary>
        /// Global ID of the rule consisting of PiplineID (Guid) and RuleID (Int)
        /// </summary>
        public string FullRuleID { get; }

        /// <summary>
        /// Engine-Internal ID of the rule
        /// </summary>
        public int InternalRuleID { get { return MemberID; } }
        /// <summary>
        /// Gets the configuration of the rule
        /// </summary>
        public TcIoTAlySPRuleConfiguration RuleConfiguration { get; }
        /// <summary>
        /// Can be used to get the current state of the rule
        /// </summary>
        public RuleState State
        {
            get
            {
                return this._State;
            }
            // Assigning the current state again does nothing, so _OnStateChanged and
            // StateChangedEvent fire only on real transitions. Activate's IS_ACTIVATING followed
            // by READY therefore raises two events, and the constructor's final ZERO raises none.
            internal set
            {
                if (this._State != value)
                {
                    this._State = value;
                    _OnStateChanged();
                }
            }
        }

        /// <summary>
        /// The subclass hook runs first. LastErrorMessage is cleared only when the new state is
        /// RUNNING, so an error text stays visible through ERROR, READY and the other states until
        /// a successful start. The UTC timestamp is set before listeners are told.
        /// </summary>
        internal void _OnStateChanged()
        {
            _OnStateChangedSpecific();

            // Example: an Error message sets LastErrorMessage and the rule goes to ERROR; later
            // RestartRule reaches RUNNING, and this branch empties the text.
            if(this.LastErrorMessage != "" && this.State == RuleState.RULE_STATE_RUNNING)
            {
                this.LastErrorMessage = "";
            }

            LastStateChange = DateTime.UtcNow;
            this.StateChangedEvent?.Invoke(this, EventArgs.Empty);
        }

        public DateTime LastStateChange { get; private set; } = DateTime.UtcNow;

        /// <summary>
        /// Gets the list of ongoing recordings (by <see cref="TcIoTAlySPRecordData_Cmd.RecordDataKey"/>)
        /// </summary>
        public List<Guid> RuleRecordings
        {
            get
            {
                // Returns a new list of the keys, not a live view. CheckAllRecordsStarted and
                // CheckAllRecordsStopped can therefore iterate the snapshot while entries are
                // removed from RuleRecordList.
                Dictionary<Guid, TcIoTAlySPRecordData_Cmd> _RuleRecordList = RuleRecordList;
                if (_RuleRecordList == null)
                {
                    return null;
                }
                return this.RuleRecordList.Keys.ToList();
            }
        }

        /// <summary>
        /// Indicates if the rule should wait for a rule trigger to start
        /// </summary>
        protected bool ShouldStartByTrigger
        {
            get
            {
                // Only BatchDataRule waits for a trigger. Every other rule type starts right away
                // in Activate, and _OnRuleFinished also deactivates those rules after they finish.
                return RuleConfiguration.RuleType == TcIoTAlySPRuleTypes.BatchDataRule;
            }
        }

        public DateTime NextTriggerEvent { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Raised when <see cref="State"/> has changed
        /// </summary>
        public event EventHandler StateChangedEvent;

        /// <summary>
        /// <see cref="RULE_ENGINE_ERROR"/>
        /// </summary>
        public string LastErrorMessage { get; protected set; } = "";
        #endregion

        /// <summary>
        /// Id of parent pipeline
        /// </summary>
        public Guid Pipeline { get; } = Guid.Empty;

        /// <summary>
        /// PipelineAlias of parent pipeline
        /// </summary>
        public string PipelineAlias { get; } = string.Empty;

        #region record controll

        /// <summary>
        /// Collection of configured ongoing recordings (key) with recording command (Value)
        /// </summary>
        protected Dictionary<Guid, TcIoTAlySPRecordData_Cmd> RuleRecordList { get; } = new Dictionary<Guid, TcIoTAlySPRecordData_Cmd>();

        /// <summary>
        /// Gets the timestamp of the "oldest" current recording to provide the appropriate start index to start a realtime rule
        /// </summary>
        public DateTime GetHistoricalDataStartIndex
        {
            get
            {
                // Reads LastStartTimeStamp of the first storage provider input source as a Windows
                // file time (100 ns ticks since 1601 UTC) and converts it to a UTC DateTime. An
                // empty list gives DateTime.MinValue.
                StorageProviderInputSource _source = this.StorageProviderInputSources.FirstOrDefault();
                if(_source?.LastStartTimeStamp != null)
                {
                    return DateTime.FromFileTimeUtc(this.StorageProviderInputSources.FirstOrDefault().LastStartTimeStamp);
                }
                return DateTime.MinValue;
            }
        }
        #endregion

        /// <summary>
        /// The start and check handlers answer through their args: StartRecordEvent through
        /// RecordDataKey (Guid.Empty means failure), and the check events through Result and
        /// FailedItems. StopRecordEvent has no answer channel.
        /// </summary>
        public event EventHandler<StartRecordEventArgs> StartRecordEvent;
        public event EventHandler<CheckRecordStateEventArgs> CheckRecordStartedEvent;
        public event EventHandler<TcIoTAlySPRecordData_Cmd> StopRecordEvent;
        public event EventHandler<CheckRecordStateEventArgs> CheckRecordStoppedEvent;
        public event EventHandler<GetRuleStageEventArgs> GetRuleStageEvent;
        public event EventHandler<GetHistoricalInputSourceConfigEventArgs> GetHistoricalInputSourceConfigEvent;

        /// <summary>
        /// GetStorageStatus handlers fill the values of StorageRequests; a value left null counts
        /// as an unknown storage. StartStorages gets the ids of storages to start in its
        /// StorageRequests keys.
        /// </summary>
        public event EventHandler<StoragesEventArgs> GetStorageStatus;
        public event EventHandler<StoragesEventArgs> StartStorages;
        public event EventHandler<GetLiveInputSourceConfigEventArgs> GetLiveInputSourceConfigEvent;
        public event EventHandler FailedPipelineCreationEvent;
        public event EventHandler RestartSubsequentRules;

        /// <summary>
        /// Serializes CheckInputSourcesAndWait. That method is reached from SetToError, StartRule,
        /// the helper's online event and delayed retry tasks, which can run on different threads.
        /// </summary>
        private readonly object _CheckInputSourceLock = new object();

        /// <summary>
        /// The handlers passed in are registered before the configuration check, so a configuration
        /// error already reaches them as a message and as a change to ERROR. The trigger handler
        /// and the input-source helper forward their messages to OnMessage, so their Error messages
        /// also put this rule into ERROR.
        /// </summary>
        public RuleBase(IRuleEngineEnvironment env, TcIoTAlySPRuleConfiguration ruleConfiguration, Guid pipelineId, string pipelineAlias, TcIoTAlySPRuleEnginePipelineConfigPayload pipelineConfig,
            EventHandler stateHandler, EventHandler<RuleEngineMessageArgs> messageHandler, EventHandler<GetRuleStageEventArgs> getStageHandler)
        :
        base(env)
        {
            MemberID = ruleConfiguration.RuleID;
            // Combines the pipeline Guid and the rule id into a single id that is unique across
            // pipelines. MemberID alone holds only the rule id.
            FullRuleID = RuleEngineConstants.ToRuleFullID(pipelineId, ruleConfiguration.RuleID);

            // Add parent pipeline info
            PipelineConfig = pipelineConfig;
            Pipeline = pipelineId;
            PipelineAlias = pipelineAlias;

            RuleConfiguration = ruleConfiguration;
            Inputs = new List<RuleInput>();

            _RuleTriggerHandler = new RuleTriggerHandler(env, ruleConfiguration.RuleID, ruleConfiguration.Trigger);
            // OnMessage, unlike RaiseMessage, sets the rule to ERROR for Error-type messages.
            // Subscribing it here makes trigger failures fail the rule.
            _RuleTriggerHandler.MessageEvent += OnMessage;
            _RuleTriggerHandler.GetEventbasedTriggerSourceConfiguration += _RuleTriggerHandler_GetEventbasedTriggerSourceConfiguration;
            this._RuleInputSourceHelper = new RuleInputSourceHelper(env);
            this._RuleInputSourceHelper.MessageEvent += OnMessage;

            // Register events
            if (stateHandler != null)
            {
                this.StateChangedEvent += stateHandler;
            }
            if (messageHandler != null)
            {
                this.MessageEvent += messageHandler;
            }
            if(getStageHandler != null)
            {
                this.GetRuleStageEvent += getStageHandler;
            }

            // In the constructor the state is still ZERO, so SetToError skips its stop branch. It
            // only reports the error and sets ERROR, and the return skips the final ZERO
            // assignment.
            RULE_ENGINE_ERROR _err = _CheckRuleConfig(this.RuleConfiguration);
            if (_err != RULE_ENGINE_ERROR.ERROR_OK)
            {
                this.SetToError(_err);
                return;
            }
            // _State already starts as ZERO, so this assignment raises no event. It only restates
            // the starting point that Init requires.
            this.State = RuleState.RULE_STATE_ZERO;
        }

        /// <summary>
        /// Check for fundamental configuration
        /// </summary>
        /// <param name="ruleConfiguration"></param>
        /// <returns></returns>
        private RULE_ENGINE_ERROR _CheckRuleConfig(TcIoTAlySPRuleConfiguration ruleConfiguration)
        {
            // The checks run in a fixed order and stop at the first empty list: input sources,
            // loggers, recordings, nodes. A configuration missing all four reports only
            // ERROR_CONFIG_NO_INPUT_SOURCES. Messages go through RaiseMessage, so the caller
            // decides about the state.
            if(ruleConfiguration.InputSources.Count == 0)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Error in configuration. No input sources defined.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_CONFIG_NO_INPUT_SOURCES));
                return RULE_ENGINE_ERROR.ERROR_CONFIG_NO_INPUT_SOURCES;
            }

            if (ruleConfiguration.Logger.Count == 0)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Error in configuration. No logger for recordings defined.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_CONFIG_NO_LOGGER));
                return RULE_ENGINE_ERROR.ERROR_CONFIG_NO_LOGGER;
            }

            if(ruleConfiguration.Recordings.Count == 0)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Error in configuration. No recordings defined.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_CONFIG_NO_RECORDINGS));
                return RULE_ENGINE_ERROR.ERROR_CONFIG_NO_RECORDINGS;
            }

            if (ruleConfiguration.Nodes.Count == 0)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Error in configuration. No nodes defined.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_CONFIG_NO_NODES));
                return RULE_ENGINE_ERROR.ERROR_CONFIG_NO_NODES;
            }

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Called by engine when the current rule is being started <see cref="RuleEngine._Activate(TcIoTAlySPRuleEnginePipelineConfigPayload)"/>
        /// </summary>
        /// <returns></returns>
        protected RULE_ENGINE_ERROR _InitializeRuleComponents()
        {
            // Create inputs and outputs
            RULE_ENGINE_ERROR _err = CreateInputs();
            // Each step runs only if all earlier ones returned ERROR_OK. Nodes are built before
            // links, and the logger comes last. Only a failure of CreateInputs sets
            // HasProblemsCreatingInputs, which StartRule uses to begin waiting for input sources.
            if (_err == RULE_ENGINE_ERROR.ERROR_OK)
            {
                _err = this._CreateNodes(this.RuleConfiguration.Nodes);
            }
            else
            {
                HasProblemsCreatingInputs = true;
            }

            if (_err == RULE_ENGINE_ERROR.ERROR_OK)
            {
                _err = this._CreateLinks();
            }
            if (_err == RULE_ENGINE_ERROR.ERROR_OK)
            {
                _err = this._CreateLogger(this.RuleConfiguration.Logger);
            }

            return _err;
        }

        /// <summary>
        /// Called by engine when the current rule should be stopped <see cref="RuleEngine._Deactivate(TcIoTAlySPRuleEnginePipelineConfigPayload)"/>
        /// </summary>
        /// <returns></returns>
        protected RULE_ENGINE_ERROR _RemoveRuleComponents(bool showInfoMsg = true)
        {
            // Tears down in the reverse order of _InitializeRuleComponents: logger, links, nodes,
            // inputs. Every step runs even after an earlier failure. Any failure sets
            // RULE_STATE_CLEAR_FAILED and returns ERROR_RULE_COMPONENTS_NOT_REMOVED.
            if (showInfoMsg)
            {
                RaiseMessage(new RuleEngineMessageArgs("Start clearing rule", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
            }
            
            bool _Failed = false;

            // The results are only combined into _Failed, so one component that fails to go away
            // does not keep the others in place.
            if(this._RemoveLogger() != RULE_ENGINE_ERROR.ERROR_OK)
            {
                _Failed = true;
            }

            if (this._RemoveLinks() != RULE_ENGINE_ERROR.ERROR_OK)
            {
                _Failed = true;
            }
            
            if (this._RemoveAllNodes() != RULE_ENGINE_ERROR.ERROR_OK)
            {
                _Failed = true;
            }
            
            // This uses RaiseMessage, not OnMessage, so the Error-type message is only reported
            // and does not call SetToError in the middle of a teardown.
            if (this._RemoveInputs() != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not remove all inputsources while clearing", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_REMOVED));
                _Failed = true;
            }
             
            if (_Failed)
            {
                RaiseMessage(new RuleEngineMessageArgs("Failed to clear rule", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_RULE_CLEAR_FAILED));
            }

            if (_Failed)
            {
                this.State = RuleState.RULE_STATE_CLEAR_FAILED;
            }

            return _Failed ? RULE_ENGINE_ERROR.ERROR_RULE_COMPONENTS_NOT_REMOVED : RULE_ENGINE_ERROR.ERROR_OK;
        }

        #region Inputs
        /// <summary>
        /// Gets a specific input by the internal input id
        /// </summary>
        /// <param name="internalInputID"><see cref="RuleInput.ID"/></param>
        /// <returns></returns>
        protected IInput GetRuleInput(int internalInputID)
        {
            // Returns null whenever the configuration has no InputNode at all. Otherwise it looks
            // for an exact ID match first. If none matches and the ID is the Timeline module
            // constant, it falls back to the first input flagged IsTimeline.
            if (this.RuleConfiguration.Nodes.FirstOrDefault(a => a.NodeType == TcIoTAlySPNodeTypeDefinition.InputNode) != null)
            {
                if (this.Inputs.Any(a => a.ID == internalInputID))
                {
                    return this.Inputs.FirstOrDefault(a => a.ID == internalInputID).Input;
                }
                else if(internalInputID == RuleEngineConstants.ModuleInputNames.Timeline)
                {
                    return this.Inputs.FirstOrDefault(a => a.Input.IsTimeline)?.Input;
                }
            }
                
            return null;
        }

        /// <summary>
        /// Gets a connected client according <see cref="TcIoTAlySPRuleInputSourceBase.BrokerGuid"/>
        /// </summary>
        /// <param name="config"></param>
        /// <param name="useLocalMqtt"></param>
        /// <param name="waitForConnection"></param>
        /// <param name="client"></param>
        /// <param name="brokerSettings"></param>
        /// <returns></returns>
        protected RULE_ENGINE_ERROR GetMqttLiveClient(TcIoTAlySPRuleMqttInputSource config, bool useLocalMqtt, bool waitForConnection, out TcIoTBinaryStreamClient client, out ASPMqttConnectionSettings brokerSettings)
        {
            // Only the remote branch fills the out values. With useLocalMqtt the method returns
            // ERROR_OK right away, and client and brokerSettings stay null.
            Mqtt _MqttConfig = new Mqtt();

            string _Topic = config.StreamTopic;
            Guid _SymbolSystemID = config.SystemID;
            ulong _CylceTime = config.CycleTime;

            client = null;
            brokerSettings = null;
            RULE_ENGINE_ERROR _err = RULE_ENGINE_ERROR.ERROR_OK;

            if (useLocalMqtt)
            {
                _MqttConfig = this.LocalMqttConfig;
            }
            else
            {
                // The owner resolves the broker through GetLiveInputSourceConfigEvent. A null
                // BrokerSettings in the answer means no known broker matched this Guid, host and
                // port.
                GetLiveInputSourceConfigEventArgs? _conf = this.GetLiveInputSourceConfig(config.BrokerGuid, config.Broker, config.BrokerPort, config.StreamTopic);
                if(_conf.BrokerSettings == null)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Could not find broker '{config.Broker}:{config.BrokerPort}' ({config.BrokerGuid})", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_MATCHING_BROKER_FOUND));
                    return RULE_ENGINE_ERROR.ERROR_NO_MATCHING_BROKER_FOUND;
                }

                brokerSettings = _conf.BrokerSettings;
                client = _conf.Client;
                // When waitForConnection is set, the call blocks the calling thread for up to
                // about five seconds in WaitForClientConnection.
                if (waitForConnection)
                {
                    _err = WaitForClientConnection(client);
                    if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        RaiseMessage(new RuleEngineMessageArgs($"Could not connect to mqtt source '{config.Broker}:{config.BrokerPort}':{config.StreamTopic} ({config.BrokerGuid})", RuleEngineMessageType.Error, _err));
                        return _err;
                    }
                }
            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Polls every 500 ms with a limit of 10 sleeps (5000 ms). A client counts as ready only
        /// when it is both connected and has symbol info. Example: ready after 1.2 s, so the checks
        /// at 0, 500 and 1000 ms fail and the check at 1500 ms returns ERROR_OK. If it never
        /// becomes ready, the loop ends after 5000 ms with ERROR_NO_CLIENT_FOUND.
        /// </summary>
        protected RULE_ENGINE_ERROR WaitForClientConnection(TcIoTBinaryStreamClient client)
        {
            int _SleepDuration = 500;
            int _MaxWait = 10 * _SleepDuration;
            int _Waited = 0;

            while (_Waited < _MaxWait)
            {
                if (client.Connected && client.HasSymbolInfo)
                {
                    return RULE_ENGINE_ERROR.ERROR_OK;
                }

                System.Threading.Thread.Sleep(_SleepDuration);

                _Waited = _Waited + _SleepDuration;
            }

            return RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND;
        }

        /// <summary>
        /// The flag is checked outside the lock for a cheap early return and again inside it,
        /// because a restart may have begun while this thread waited for the lock.
        /// </summary>
        protected void CheckInputSourcesAndWait()
        {
            // Short-circuit if a restart is already in progress (check outside lock)
            if (this._IsRestartInProgress)
            {
                return;
            }

            lock (_CheckInputSourceLock)
            {
                if (this._IsRestartInProgress)
                {
                    return;
                }

                this.RaiseMessage(new RuleEngineMessageArgs("Checking InputSources to be back online.", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));

                // Start checking online status of input sources when channel opens again
                if (!this._RuleInputSourceHelper.IsWatching)
                {
                    this.RaiseMessage(new RuleEngineMessageArgs("Checking InputSources - activate client watch.", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
                    // On the first call, watching starts. Removing the handler before adding it
                    // keeps exactly one subscription, however often this path runs.
                    _RuleInputSourceHelper.AllClientsAreOnlineEvent -= _RuleInputSourceHelper_AllClientsAreOnlineEvent;
                    _RuleInputSourceHelper.AllClientsAreOnlineEvent += _RuleInputSourceHelper_AllClientsAreOnlineEvent;
                    _RuleInputSourceHelper.ActivateWatch();
                }
                else if (this._RuleInputSourceHelper.AllInputSourcesOnline())
                {
                    this.RaiseMessage(new RuleEngineMessageArgs("Checking InputSources - all input-sources online.", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));

                    // Try restart rule
                    this._TryRestartDueToInputSource(true);
                }
            }
        }

        /// <summary>
        /// Collects clients only for rule input sources whose ID appears in the pipeline's MQTT
        /// external sources; other sources are skipped. Because waitForConnection is false, no
        /// client is awaited here. The online handler is detached while the list is built and
        /// attached again before SetClients hands the list over.
        /// </summary>
        private void SetClientsForInputSourceHelper()
        {
            _RuleInputSourceHelper.AllClientsAreOnlineEvent -= _RuleInputSourceHelper_AllClientsAreOnlineEvent;
            List<TcIoTBinaryStreamClient> _ClientsOfCurrentRule = new List<TcIoTBinaryStreamClient>();
            foreach (TcIoTAlySPRuleInputSource sourceConfig in this.RuleConfiguration.InputSources)
            {
                if (this.PipelineConfig.DataManagement.ExternalSources.MqttData.Any(a => a.ID == sourceConfig.ID))
                {
                    TcIoTAlySPRuleMqttInputSource _input = this.PipelineConfig.DataManagement.ExternalSources.MqttData.FirstOrDefault(a => a.ID == sourceConfig.ID);
                    TcIoTBinaryStreamClient client = null;
                    ASPMqttConnectionSettings _settings = null;
                    this.GetMqttLiveClient(_input, false, false, out client, out _settings);
                    _ClientsOfCurrentRule.Add(client);
                }
            }
            _RuleInputSourceHelper.AllClientsAreOnlineEvent += _RuleInputSourceHelper_AllClientsAreOnlineEvent;
            _RuleInputSourceHelper.SetClients(_ClientsOfCurrentRule);
        }

        /// <summary>
        /// Raised by the helper once every watched client is online again. It passes true so that a
        /// failed restart schedules a new check.
        /// </summary>
        private void _RuleInputSourceHelper_AllClientsAreOnlineEvent(object sender, EventArgs e)
        {
            // All input sources are back online, restart rule
            this._TryRestartDueToInputSource(true);
        }

        private void _TryRestartDueToInputSource(bool checkInputSourcesOnError)
        {
            _TryRestart(RestartReason.InputSource, checkInputSourcesOnError);
        }

        /// <summary>
        /// Entry point for the owner when a storage is online again. It returns
        /// ERROR_RULE_WRONG_STATE unless the rule is in ERROR.
        /// </summary>
        internal RULE_ENGINE_ERROR RestartDueToStorageOnline()
        {
            return this._TryRestart(RestartReason.Storage);
        }

        /// <summary>
        /// Restarts are allowed only from ERROR. The state is checked once before the semaphore and
        /// again inside it, because another thread may have restarted the rule in between. The
        /// retry flag is used only for input-source restarts.
        /// </summary>
        private RULE_ENGINE_ERROR _TryRestart(RestartReason reason, bool retryOnFailure = false)
        {
            // Only restart if rule is in ERROR state
            if (this.State != RuleState.RULE_STATE_ERROR)
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_WRONG_STATE;
            }

            // Atomically try to enter restart critical section
            if (!_RestartLock.Wait(0))
            {
                // A second trigger for the same restart, for example the helper event and a
                // delayed retry arriving together, ends here with ERROR_RULE_RESTART_FAILED and an
                // information message.
                RaiseMessage(new RuleEngineMessageArgs(
                    "Restart already in progress. Skipping duplicate restart trigger.",
                    RuleEngineMessageType.Information,
                    RULE_ENGINE_ERROR.ERROR_OK));
                return RULE_ENGINE_ERROR.ERROR_RULE_RESTART_FAILED;
            }

            try
            {
                // Recheck inside critical section in case another thread changed state
                if (this.State != RuleState.RULE_STATE_ERROR)
                {
                    return RULE_ENGINE_ERROR.ERROR_RULE_WRONG_STATE;
                }

                // From here until the inner finally, SetToError and CheckInputSourcesAndWait
                // ignore calls, so failures during the shutdown and reactivation do not start a
                // restart of their own.
                _IsRestartInProgress = true;
                RULE_ENGINE_ERROR _err = RULE_ENGINE_ERROR.ERROR_OK;

                try
                {
                    // Handle restart reason
                    switch (reason)
                    {
                        case RestartReason.InputSource:
                            RaiseMessage(new RuleEngineMessageArgs(
                                "All InputSources are back online. Trying restart",
                                RuleEngineMessageType.Information,
                                RULE_ENGINE_ERROR.ERROR_OK));
                            IsRestartDueToInputSource = true;
                            break;

                        case RestartReason.Storage:
                            RaiseMessage(new RuleEngineMessageArgs(
                                "Storage is back online. Trying restart",
                                RuleEngineMessageType.Information,
                                RULE_ENGINE_ERROR.ERROR_OK));

                            // Stop commands go out for a copy of the values before the list is
                            // cleared. With IsRestartDueToInputSource false, StartRule then starts
                            // new recordings instead of checking old ones.
                            foreach (var record in RuleRecordList.Values.ToList())
                            {
                                SendStopRecordCmd(record);
                            }
                            this.RuleRecordList.Clear();
                            this.RecordsRunning = false;
                            break;
                    }

                    // Execute restart
                    _err = RestartRule(isManual: false);

                    // Dependent rules are told to restart only after this rule is running again.
                    if (_err == RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        this.RestartSubsequentRules?.Invoke(this, EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    RaiseMessage(new RuleEngineMessageArgs(
                        "Exception during restart: " + ex.Message,
                        RuleEngineMessageType.Error,
                        RULE_ENGINE_ERROR.ERROR_RULE_RESTART_FAILED));
                    _err = RULE_ENGINE_ERROR.ERROR_RULE_RESTART_FAILED;
                }
                finally
                {
                    // Both flags are cleared even after an exception, so later errors reach
                    // SetToError again and later checks are not skipped.
                    IsRestartDueToInputSource = false;
                    _IsRestartInProgress = false;
                }

                // Handle restart failure
                if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    // RestartRule can fail and leave a state other than ERROR, for example ZERO
                    // after the shutdown. Forcing ERROR keeps this rule open to later _TryRestart
                    // calls, which require ERROR.
                    if (this.State != RuleState.RULE_STATE_ERROR)
                    {
                        RaiseMessage(new RuleEngineMessageArgs(
                            "Restart failed. Setting rule back to error state.",
                            RuleEngineMessageType.Error,
                            _err));
                        this.State = RuleState.RULE_STATE_ERROR;
                    }

                    // Only input-source restarts are retried. A failed storage restart just
                    // returns its error to the caller of RestartDueToStorageOnline.
                    if (reason == RestartReason.InputSource && retryOnFailure)
                    {
                        RaiseMessage(new RuleEngineMessageArgs(
                            "Failed to restart rule after input source back online. Trying again...",
                            RuleEngineMessageType.Error,
                            _err));

                        // The retry runs on the thread pool after five seconds, once the semaphore
                        // here has been released. It goes back through CheckInputSourcesAndWait,
                        // so it restarts only if all sources are still online, and it repeats as
                        // long as restarts keep failing. Exceptions are reported, not rethrown.
                        Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ =>
                        {
                            try
                            {
                                this.CheckInputSourcesAndWait();
                            }
                            catch (Exception retryEx)
                            {
                                RaiseMessage(new RuleEngineMessageArgs(
                                    "Exception during CheckInputSourcesAndWait retry: " + retryEx.Message,
                                    RuleEngineMessageType.Error,
                                    RULE_ENGINE_ERROR.ERROR_RULE_RESTART_FAILED));
                            }
                        });
                    }
                }

                return _err;
            }
            finally
            {
                _RestartLock.Release();
            }
        }


        /// <summary>
        /// Checks recursive if parent node with ID <paramref name="ruleNode"/> contains a parent node with ID <paramref name="parentNodeID"/>
        /// </summary>
        /// <param name="ruleNode"></param>
        /// <param name="parentNodeID"></param>
        /// <returns></returns>
        protected bool _HasParentNodeRecursive(RuleNodeBase ruleNode, int parentNodeID)
        {
            // A parent is any node whose ChildNodeIDs contain this node's ID, and the search is
            // depth-first. Example: for links A to B to C, asking (C, A) finds parent B, which is
            // not A, then recurses into B, whose parent is A, and returns true.
            foreach (RuleNodeBase node in this._RuleNodes.FindAll(a => a.NodeConfig.ChildNodeIDs.Contains(ruleNode.NodeConfig.NodeID)).ToList())
            {
                if (node.NodeID == parentNodeID)
                {
                    return true;
                }
                else if (this._HasParentNodeRecursive(node, parentNodeID))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Indicates if <paramref name="node"/> is of type <see cref="NodeConditionEventbased"/> or <see cref="NodeConditionTimebased"/>
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        protected bool _IsConditionNode(RuleNodeBase node)
        {
            // Only the event-based and time-based condition node types count; any other node type
            // gives false.
            if (node is NodeConditionEventbased || node is NodeConditionTimebased)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets all rule input sources mappings of specific symbols
        /// </summary>
        /// <param name="loggerSymbolIDs"></param>
        /// <returns></returns>
        protected List<TcIoTAlySPRuleInputSourceBase> GetInputSourceVariables(List<int> loggerSymbolIDs)
        {
            // Keeps the order of first appearance and drops nulls and duplicates (by Contains), so
            // loggers that share one source get it once.
            List<TcIoTAlySPRuleInputSourceBase> _Sources = new List<TcIoTAlySPRuleInputSourceBase>();
            foreach (int symbolID in loggerSymbolIDs)
            {
                TcIoTAlySPRuleInputSourceBase _Source = this.GetInputSourceVariable(symbolID);
                if (_Source != null && !_Sources.Contains(_Source))
                {
                    _Sources.Add(_Source);
                }
            }

            return _Sources;
        }

        /// <summary>
        /// Gets input source mapping of a specific symbol id
        /// </summary>
        /// <param name="loggerSymbolID"></param>
        /// <returns></returns>
        protected TcIoTAlySPRuleInputSourceBase GetInputSourceVariable(int loggerSymbolID)
        {
            // Traces the symbol back from the first OutputNode to a source symbol id, where 0
            // means not found. It then looks in MqttInputSources first and
            // StorageProviderInputSources second. For the latter it returns the SourceConfig, so
            // both cases yield the same base type.
            OutputNode _outputNode = this._RuleNodes.OfType<OutputNode>().FirstOrDefault();

            if (_outputNode != null)
            {
                var _SourceSymbolID = this.GetInputSourceVariableRecursive(loggerSymbolID, _outputNode);

                // 0 is the not-found value of GetInputSourceVariableRecursive, so a real symbol id
                // of 0 cannot be told apart from no mapping.
                if (_SourceSymbolID != 0)
                {
                    // Check in mqtt client
                    if (this.MqttInputSources.FirstOrDefault(a => a.Symbols.Any(b => b.SymbolID == _SourceSymbolID)) != null)
                    {
                        return this.MqttInputSources.FirstOrDefault(a => a.Symbols.Any(b => b.SymbolID == _SourceSymbolID));
                    }

                    // Check in existing inputsources
                    if (this.StorageProviderInputSources.FirstOrDefault(a => a.SourceConfig.Symbols.Any(b => b.SymbolID == _SourceSymbolID)) != null)
                    {
                        return this.StorageProviderInputSources.FirstOrDefault(a => a.SourceConfig.Symbols.Any(b => b.SymbolID == _SourceSymbolID)).SourceConfig;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Works recursive function to get the first mapping of an output symbol of a node that has no parent nodes
        /// </summary>
        /// <param name="outputSymbolID"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        protected int GetInputSourceVariableRecursive(int outputSymbolID, RuleNodeBase node)
        {
            // InputOutputMappings maps an input symbol id (key) to its output symbol list (value).
            // Example: the OutputNode maps 7 to [12], and the call asks for 12, so the input
            // symbol is 7. Parent P maps 3 to [7], so the input becomes 3. P has no parents, and
            // the InputNode maps 101 to [3], so the result is 101.
            List<TcIoTAlySPSymbolConfiguration> _outputs = node.NodeConfig.InputOutputMappings.Values.FirstOrDefault(a => a.Any(b => b.SymbolID == outputSymbolID));

            // Has input and output?
            if ((_outputs != null) || node.NodeConfig.InputOutputMappings.ContainsKey(outputSymbolID))
            {
                // Get inputs for outputsymbol
                int _inputSymbol = node.NodeConfig.InputOutputMappings.FirstOrDefault(a => a.Value == _outputs).Key;

                // If not found ... search for outputSymbol
                if (_inputSymbol == 0)
                {
                    // No list contained the symbol, but it is itself a key (the match in the if).
                    // The lookup above then finds no pair and returns key 0, so the symbol passes
                    // through unchanged, as when a node forwards its input under the same id.
                    _inputSymbol = outputSymbolID;
                }

                // The first parent that resolves to a non-zero id wins. If every parent returns 0,
                // the code falls through to return this node's own input symbol.
                List<RuleNodeBase> _ParentNodes = this._RuleNodes.FindAll(a => a.NodeConfig.ChildNodeIDs.Contains(node.NodeConfig.NodeID)).ToList();
                if (_ParentNodes != null && _ParentNodes.Count > 0)
                {
                    foreach (RuleNodeBase parentNode in _ParentNodes)
                    {
                        int _ParentMapping = this.GetInputSourceVariableRecursive(_inputSymbol, parentNode);
                        if (_ParentMapping != 0)
                        {
                            return _ParentMapping;
                        }
                    }
                }
                else // If there are no other parent nodes, this is the node where the input source starts
                {
                    // With no parent nodes this node starts the chain, so the InputNode's mapping
                    // translates the symbol into the input source's symbol id. If the InputNode
                    // lacks a mapping, the input symbol itself is returned.
                    TcIoTAlySPRuleNodeConfiguration _So = this.RuleConfiguration.Nodes.FirstOrDefault(a => a.NodeType == TcIoTAlySPNodeTypeDefinition.InputNode);

                    _outputs = _So?.InputOutputMappings.Values.FirstOrDefault(a => a.Any(b => b.SymbolID == _inputSymbol));

                    if (_outputs != null)
                    {
                        return _So.InputOutputMappings.FirstOrDefault(a => a.Value == _outputs).Key;
                    }
                }

                return _inputSymbol;
            }

            // Reached only when this node neither outputs nor takes the symbol, which tells the
            // parent loop to try the next branch.
            return 0;
        }

        #endregion

        #region Trigger

        /// <summary>
        /// Activates actual rule (not starting)
        /// </summary>
        /// <returns></returns>
        private RULE_ENGINE_ERROR _ActivateTrigger()
        {
            // All four trigger wrappers return ERROR_OK without doing anything for a rule with no
            // trigger, so callers do not need to check HasTrigger.
            if (!this._RuleTriggerHandler.HasTrigger)
            {
                return RULE_ENGINE_ERROR.ERROR_OK;
            }
            RaiseMessage(new RuleEngineMessageArgs("Activate trigger", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));

            return this._RuleTriggerHandler.Activate();
        }

        /// <summary>
        /// After rule has been activated, the trigger should be started in order to continue engine processing
        /// </summary>
        /// <returns></returns>
        private RULE_ENGINE_ERROR _StartTrigger()
        {
            if (!this._RuleTriggerHandler.HasTrigger)
            {
                return RULE_ENGINE_ERROR.ERROR_OK;
            }

            // The TriggerTrigged subscription made here is removed in _StopTrigger and in Dispose.
            // Start and stop have to stay paired, or the same handler is attached more than once.
            _RuleTriggerHandler.TriggerTrigged += _RuleTriggered;

            RaiseMessage(new RuleEngineMessageArgs("Start trigger", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
            RULE_ENGINE_ERROR _err = this._RuleTriggerHandler.Start();
            RaiseMessage(new RuleEngineMessageArgs("Started trigger. Waiting for trigger-events", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));

            
            // Get Next event in order to update UI
           this._GetNextTriggerEvent();
            
            return _err;
        }

        private RULE_ENGINE_ERROR _StopTrigger()
        {
            if (!this._RuleTriggerHandler.HasTrigger)
            {
                return RULE_ENGINE_ERROR.ERROR_OK;
            }

            // The handler is detached before the handler's Stop call, so no trigger that fires
            // during the stop can start the rule.
            _RuleTriggerHandler.TriggerTrigged -= _RuleTriggered;
            
            RaiseMessage(new RuleEngineMessageArgs("Stop trigger", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
            return this._RuleTriggerHandler.Stop();
        }

        private RULE_ENGINE_ERROR _DeactivateTrigger()
        {
            if (!this._RuleTriggerHandler.HasTrigger)
            {
                return RULE_ENGINE_ERROR.ERROR_OK;
            }

            RaiseMessage(new RuleEngineMessageArgs("Deactivate trigger", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
            return this._RuleTriggerHandler.Deactivate();
        }

        /// <summary>
        /// Function that is called by a trigger
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _RuleTriggered(object sender, OnTriggerEventArgs e)
        {
            this.TriggerRule(sender, e);

            // Get Next event in order to update UI
            this._GetNextTriggerEvent();
        }

        /// <summary>
        /// Called when this rule has been triggered
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public RULE_ENGINE_ERROR TriggerRule(object sender, OnTriggerEventArgs e)
        {
            // Only READY starts the rule. If StartRule fails, the state is put back to READY so
            // the next trigger can try again; StartRule may have left IS_STARTING or CLEAR_FAILED.
            // In RUNNING the trigger is refused with a warning.
            if(this.State == RuleState.RULE_STATE_READY)
            {
                RULE_ENGINE_ERROR _err = this.StartRule(startByTrigger: true);

                if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Failed to start rule after triggered by {e.Trigger?.NodeID}", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_RULE_NOT_STARTED));
                    // After this reset, a trigger rule waiting for its next trigger event is READY
                    // again, not stuck in an intermediate state.
                    State = RuleState.RULE_STATE_READY;
                }
                return _err;
            }
            else if (this.State == RuleState.RULE_STATE_RUNNING)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not start rule by trigger, because Rule is already running", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_RULE_NOT_STARTED));
                return RULE_ENGINE_ERROR.ERROR_RULE_WRONG_STATE;
            }
            else
            {

                // Triggers arriving in any other state, such as ERROR or an intermediate state,
                // are ignored and report ERROR_OK.
                return RULE_ENGINE_ERROR.ERROR_OK;
            }
        }

        private void _RuleTriggerHandler_GetEventbasedTriggerSourceConfiguration(object sender, GetEventbasedTriggerInputConfiguration e)
        {
            // Searches the loggers of every rule in the pipeline, not only this rule. The first
            // logger that maps the trigger symbol supplies the cycle time, the topic and all of
            // its symbols, flattened into one list.
            foreach(var _logConfig in this.PipelineConfig.DataManagement.Rules.SelectMany(a => a.Logger))
            {
                if(_logConfig.InputOutputMappings.Values.Any(a => a.Any(b => b.SymbolID == e.TriggerSymbolID)))
                {
                    var _symbols = _logConfig.InputOutputMappings.Values.SelectMany(symbol => symbol).ToList();
                    e.InputSourceConfig = new TcIoTAlySPRuleStorageProviderInputSource()
                    {
                        CycleTime = _logConfig.CycleTimeTcBase,
                        StreamTopic = _logConfig.Topic,
                        Symbols = _symbols
                    };
                    return;
                }
            }
            // RaiseMessage, not OnMessage, is used here, so a trigger without a source only
            // reports the error, and e.InputSourceConfig is left as the handler got it.
            this.RaiseMessage(new RuleEngineMessageArgs($"Could not find input source for trigger {e.TriggerName}", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_TRIGGER_INPUTSOURCE_FOUND));
           
        }
        #endregion

        #region abstract
        /* Must be implemented in concrete rule */
        protected abstract void _OnStateChangedSpecific();
        /// <summary>
        /// A failure here, unlike a failure of the other create methods, marks
        /// HasProblemsCreatingInputs and leads StartRule into waiting for input sources.
        /// </summary>
        protected abstract RULE_ENGINE_ERROR CreateInputs();
        protected abstract RULE_ENGINE_ERROR _RemoveInputs();

        protected abstract RULE_ENGINE_ERROR _CreateNodes(List<TcIoTAlySPRuleNodeConfiguration> nodeConfigs);
        protected abstract RULE_ENGINE_ERROR _RemoveAllNodes();
        protected abstract RULE_ENGINE_ERROR _CreateLinks();
        protected abstract RULE_ENGINE_ERROR _RemoveLinks();
        protected abstract RULE_ENGINE_ERROR _CreateLogger(List<TcIoTAlySPRuleLoggerConfiguration> loggerConfigs);
        protected abstract RULE_ENGINE_ERROR _RemoveLogger();


        protected abstract RULE_ENGINE_ERROR _InitSpecific();
        /// <summary>
        /// Receives StartRule's startByTrigger flag. A failure makes StartRule call _StopRule,
        /// remove the components and stop the recordings.
        /// </summary>
        protected abstract RULE_ENGINE_ERROR RunRule(bool isTrigged);
        protected abstract RULE_ENGINE_ERROR _StopRule();
        /// <summary>
        /// Receives Terminate's clearCompleteRule flag, and its result is Terminate's result.
        /// </summary>
        protected abstract RULE_ENGINE_ERROR _TerminateSpecific(bool complete = true);

        #endregion

        #region helper

        private void _GetNextTriggerEvent()
        {
        }

        #endregion

        #region recordings

        /// <summary>
        /// Function to start all recordings needed by this rule. Must be called in implementation of RunRule(bool isTriggered)
        /// </summary>
        /// <returns></returns>
        protected RULE_ENGINE_ERROR StartAllRecords()
        {
            // Storages have to be online before any start command is sent. For each logger, the
            // recording with the same Topic is started, and loggers without a matching recording
            // are skipped.
            RULE_ENGINE_ERROR _err = this._StartAllStorages();

            if (_err != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Could not start recordings because storages are in wrong state", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_RECORD_NOT_STARTED));
                return _err;
            }

            DateTime _LastStartRecord = DateTime.MinValue;
            int _waitTimeToStartRecords = 25;
            
            foreach (TcIoTAlySPRuleLoggerConfiguration loggerConfig in this.RuleConfiguration.Logger)
            {
                // Recordings are matched to loggers by Topic. Two loggers with the same topic
                // would both get the first such recording.
                TcIoTAlySPRecordData_Cmd _recording = this.RuleConfiguration.Recordings.FirstOrDefault(a => a.Topic == loggerConfig.Topic);

                if (_recording != null)
                {
                    TcIoTAlySPRecordSourceMetadata _sourceMetadata = null;

                    // Get source metadata / system id
                    var inputSources = GetInputSourceVariables(loggerConfig.InputOutputMappings.Keys.ToList()).OfType<TcIoTAlySPRuleMqttInputSourceBase>();

                    // Check for same systemids
                    if (inputSources.Count() == 1 || (inputSources.Count() > 1 && inputSources.All(a => a.SystemID == inputSources.FirstOrDefault().SystemID)))
                    {
                        // Source system data is set only when all MQTT-type sources of the logger
                        // share one SystemID. With no such source, or with mixed ids, the
                        // recording keeps its previous values and no metadata is passed.
                        if(inputSources.FirstOrDefault() is TcIoTAlySPRuleMqttInputSourceBase _InputSource)
                        {
                            Guid _SystemID = _InputSource.SystemID;
                            string _SystemIDAlias = _InputSource.SystemIDAlias == null ? "" : _InputSource.SystemIDAlias;
                            
                            _recording.SourceSystemID = _SystemID;
                            _recording.SourceSystemIDAlias = _SystemIDAlias;

                            if(this._SourceMetadataCache.TryGetValue(_SystemID, out TcIoTAlySPRecordSourceMetadata sma))
                            {
                                _sourceMetadata = sma;
                            }
                        }
                    }

                    // A null symbol list stops the whole start at once. Recordings already started
                    // stay in RuleRecordList, and StartRule's failure path stops them.
                    List<HistoricalSymbol> _Symbols = loggerConfig.GetHistoricalSymbols();
                    if (_Symbols == null)
                    {
                        RaiseMessage(new RuleEngineMessageArgs($"Wrong recording configuration", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_RECORD_WRONG_CONFIG));
                        return RULE_ENGINE_ERROR.ERROR_RECORD_WRONG_CONFIG;
                    }
                    _recording.Symbols = _Symbols;
                    // This order need to be the same in TSH
                    _recording.Symbols = _recording.Symbols.OrderBy(a => a.Name).ToList();

                    // The key is reset before sending so that a key from an earlier start is never
                    // taken as the answer for this one.
                    _recording.Mode = SymbolMode.Subset;
                    _recording.SubBroker = Guid.Empty;
                    _recording.Pipeline = this.Pipeline;
                    Guid _GuidRecordData = Guid.Empty;
                    _recording.RecordDataKey = Guid.Empty;

                    // Wait at least for 25ms before start command
                    if(_LastStartRecord != DateTime.MinValue)
                    {
                        // Keeps start commands at least 25 ms apart. Example: the last command
                        // went out 10 ms ago, so the thread sleeps 15 ms. The first command does
                        // not wait, because _LastStartRecord is still MinValue.
                        var timeSinceLastStart = (DateTime.UtcNow - _LastStartRecord).TotalMilliseconds;
                        if (timeSinceLastStart < _waitTimeToStartRecords)
                        {
                            Thread.Sleep((int)(_waitTimeToStartRecords - timeSinceLastStart));
                        }
                    }
                    
                    _err = SendStartRecordCmd(_recording, _sourceMetadata, out _GuidRecordData);
                    _LastStartRecord = DateTime.UtcNow;

                    // The first failed start ends the loop, and RecordsRunning stays unchanged.
                    // The callers in StartRule then clean up with StopAllRecords.
                    if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        return _err;
                    }

                    _recording.RecordDataKey = _GuidRecordData;
                    // The indexer overwrites an existing entry with the same key instead of
                    // throwing.
                    RuleRecordList[_GuidRecordData] = _recording;
                }
            }

            RecordsRunning = true;

            return _err;
        }

        protected GetLiveInputSourceConfigEventArgs GetLiveInputSourceConfig(Guid brokerGuid, string host, uint port, string topic)
        {
            // The handlers fill in the same args object that is returned, so the answer is read
            // from it after Invoke.
            GetLiveInputSourceConfigEventArgs _GetConfigEvent = new GetLiveInputSourceConfigEventArgs();
            _GetConfigEvent.BrokerConfig = new Mqtt()
            {
                Host = host,
                TcpPort = port,
                Topic = topic,
            };
            _GetConfigEvent.BrokerGuid = brokerGuid;
            this.GetLiveInputSourceConfigEvent?.Invoke(this, _GetConfigEvent);

            return _GetConfigEvent;
        }

        private RULE_ENGINE_ERROR _StartAllStorages()
        {
            // Checks up to six times with _Count 0 to 5. A storage that is not running gets one
            // start request (on check 0) and a 2 s sleep before each further check, so the wait is
            // up to about 10 s. An unknown storage ends the wait at once with
            // ERROR_STORAGE_NOT_FOUND.
            int _Count = 0;

            var _err = this._CheckStorageStatus(_Count);
            while (_Count < 5 && _err != RULE_ENGINE_ERROR.ERROR_OK)
            {
                if(_err == RULE_ENGINE_ERROR.ERROR_STORAGE_NOT_RUNNING)
                {
                    System.Threading.Thread.Sleep(2000);
                }else if(_err == RULE_ENGINE_ERROR.ERROR_STORAGE_NOT_FOUND)
                {
                    return _err;
                }

                _Count++;
                _err = this._CheckStorageStatus(_Count);
            }

            return _err;
        }

        private RULE_ENGINE_ERROR _CheckStorageStatus(int count)
        {
            RULE_ENGINE_ERROR _Err = RULE_ENGINE_ERROR.ERROR_OK;
            StoragesEventArgs _GetStorageEvent = new StoragesEventArgs();
            // Using the storage Guid as the dictionary key collapses recordings on the same
            // storage into one request.
            foreach (Guid storage in this.RuleConfiguration.Recordings?.Select(a => a.Storage))
            {
                _GetStorageEvent.StorageRequests[storage] = null;
            }

            this.GetStorageStatus?.Invoke(this, _GetStorageEvent);
            StoragesEventArgs _StartStorageEvent = new StoragesEventArgs();

            foreach (Guid storage in _GetStorageEvent.StorageRequests.Keys)
            {
                AlySPStorageSlave_Desc _Info = _GetStorageEvent.StorageRequests[storage];
                if(_Info != null)
                {
                    if (_Info.Online == false)
                    {
                        _Err = RULE_ENGINE_ERROR.ERROR_STORAGE_NOT_RUNNING;
                        // A start request is collected only on the first check, and later checks
                        // only wait. StartStorages is then raised once with every offline storage.
                        if(count == 0)
                        {
                            this.RaiseMessage(new RuleEngineMessageArgs($"Storage {storage} is not running. Try to start storage ({count})", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_STORAGE_NOT_RUNNING));
                            _StartStorageEvent.StorageRequests[storage] = null;
                        }
                        else
                        {
                            this.RaiseMessage(new RuleEngineMessageArgs($"Storage {storage} is not running. Waiting for storage ({count})", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_STORAGE_NOT_RUNNING));
                        }
                    }
                }
                else
                {
                    // An unknown storage aborts at once, before any start request goes out, even
                    // if other storages were found offline.
                    this.RaiseMessage(new RuleEngineMessageArgs($"Could not find storage {storage}", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_STORAGE_NOT_FOUND));
                    return RULE_ENGINE_ERROR.ERROR_STORAGE_NOT_FOUND;
                }
            }

            if(_Err == RULE_ENGINE_ERROR.ERROR_STORAGE_NOT_RUNNING)
            {
                this.StartStorages?.Invoke(this, _StartStorageEvent);
            }

            return _Err;
        }

        /// <summary>
        /// Sends a start record command to the entitled storage
        /// </summary>
        /// <param name="recordingConfig"></param>
        /// <param name="sourceMetadata"></param>
        /// <param name="recordingGuid"></param>
        protected RULE_ENGINE_ERROR SendStartRecordCmd(TcIoTAlySPRecordData_Cmd recordingConfig, TcIoTAlySPRecordSourceMetadata sourceMetadata, out Guid recordingGuid)
        {
            // The start succeeds only if a handler filled RecordDataKey with a non-empty Guid;
            // that Guid becomes the key in RuleRecordList.
            StartRecordEventArgs _StartRecordEvent = new StartRecordEventArgs(recordingConfig, sourceMetadata);
            this.StartRecordEvent?.Invoke(this, _StartRecordEvent);

            recordingGuid = _StartRecordEvent.RecordDataKey;
            if (_StartRecordEvent.RecordDataKey == Guid.Empty)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Could not start record '{recordingConfig.Alias}' ", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_RECORD_NOT_STARTED));
                return RULE_ENGINE_ERROR.ERROR_RECORD_NOT_STARTED;
            }

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Check all the recordings have been sucessfully started
        /// </summary>
        protected RULE_ENGINE_ERROR CheckAllRecordsStarted()
        {
            // The handler is given 5 s plus one second per recording; three recordings give 8 s. A
            // non-OK Result or any failed item counts as failure, and each failed recording is
            // reported with its storage's display name.
            CheckRecordStateEventArgs _Args = new CheckRecordStateEventArgs()
            {
                Recordings = RuleRecordings.ToList(),
                WaitTimeInSec = this._GetWaitTimeRecordingStart()
            };

            this.CheckRecordStartedEvent?.Invoke(this, _Args);

            if (_Args.Result != RULE_ENGINE_ERROR.ERROR_OK || _Args.FailedItems?.Count > 0)
            {
                foreach (Guid guid in _Args.FailedItems)
                {
                    TcIoTAlySPRecordData_Cmd _Rec = this.RuleRecordList[guid];
                    string recStorageName = this.GetStorageDisplayName(_Rec.Storage);
                    RaiseMessage(new RuleEngineMessageArgs($"Could not found started record '{_Rec.Alias}' ('{guid}'). Please check Messages of Storage '{recStorageName}' for further information.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_RECORD_NOT_FOUND));
                }

                return RULE_ENGINE_ERROR.ERROR_RECORD_NOT_FOUND;
            }

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        private string GetStorageDisplayName(Guid storageGuid)
        {
            StoragesEventArgs _Args = new StoragesEventArgs();
            // Asks the status handler for this one storage only, and falls back to the Guid text
            // when no name comes back.
            _Args.StorageRequests[storageGuid] = null;
            this.GetStorageStatus?.Invoke(this, _Args);
            var _info = _Args.StorageRequests[storageGuid];
            string _Name = _info?.Info?.Storage?.StorageName;
            if (!String.IsNullOrEmpty(_Name))
            {
                return _Name;
            }
            else
            {
                return storageGuid.ToString();
            }
        }

        private int _GetWaitTimeRecordingStart()
        {
            int baseWaitSeconds = 5;

            // Shared by the start and stop checks. Example: 4 recordings give 5 + 4 = 9 seconds.
            return baseWaitSeconds + (this.RuleRecordList?.Keys?.Count ?? 0);
        }

        /// <summary>
        /// Function to stop all recordings needed by this rule. Must be called in implementation of _StopRule()
        /// </summary>
        /// <returns></returns>
        protected RULE_ENGINE_ERROR StopAllRecords(bool forceInputSourceCheck = false)
        {
            // During an input-source restart the recordings keep running unless
            // forceInputSourceCheck is set. StartRule passes true when old recordings are found
            // missing.
            if(this.IsRestartDueToInputSource && !forceInputSourceCheck)
            {
                return RULE_ENGINE_ERROR.ERROR_OK;
            }
            // SendStopRecordCmd always returns ERROR_OK, so the result depends on the stop checks
            // that follow.
            RULE_ENGINE_ERROR FinalError = RULE_ENGINE_ERROR.ERROR_OK;

            // First -> send stop command
            foreach (Guid guid in this.RuleRecordList.Keys)
            {
                TcIoTAlySPRecordData_Cmd _record = this.RuleRecordList[guid];
                if((this.SendStopRecordCmd(_record) != RULE_ENGINE_ERROR.ERROR_OK))
                {
                    FinalError = RULE_ENGINE_ERROR.ERROR_RECORD_STOP_CMD;
                }
            }

            // Second -> wait for response
            RULE_ENGINE_ERROR _err = this.CheckAllRecordsStopped(raiseErrorMsg: false, removeOnError: false);
            if (_err != RULE_ENGINE_ERROR.ERROR_OK)
            {
                DateTime _Now = DateTime.Now;

                // Checks again every 2 s while less than 15 s have passed, which gives checks at
                // about 2, 4 … 16 s when the recordings never stop. Only the last check reports
                // and removes unconfirmed recordings.
                while(((DateTime.Now - _Now).TotalSeconds < 15) && _err != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    System.Threading.Thread.Sleep(2000);
                    _err = this.CheckAllRecordsStopped(raiseErrorMsg: false, removeOnError: false);
                }

                if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    _err = this.CheckAllRecordsStopped(raiseErrorMsg: true, removeOnError: true);
                }
                
            }
            // Cleared even when some recordings could not be confirmed as stopped, so Terminate
            // does not stop them again.
            this.RecordsRunning = false;

            
            return FinalError != RULE_ENGINE_ERROR.ERROR_OK ? FinalError : _err;
        }

        /// <summary>
        /// Sends a stop record command to the entitled storage
        /// </summary>
        /// <param name="recordingConfig"></param>
        protected RULE_ENGINE_ERROR SendStopRecordCmd(TcIoTAlySPRecordData_Cmd recordingConfig)
        {
            this.StopRecordEvent?.Invoke(this, recordingConfig);

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Check all the recordings have been sucessfully stopped
        /// </summary>
        protected RULE_ENGINE_ERROR CheckAllRecordsStopped(bool raiseErrorMsg = true, bool removeOnError = true)
        {
            CheckRecordStateEventArgs _Args = new CheckRecordStateEventArgs()
            {
                Recordings = RuleRecordings.ToList(),
                WaitTimeInSec = this._GetWaitTimeRecordingStart()
            };

            this.CheckRecordStoppedEvent?.Invoke(this, _Args);
            RULE_ENGINE_ERROR err = _Args.Result;

            // Confirmed recordings are always removed. Failed ones are removed only when
            // removeOnError is set, which lets the polling in StopAllRecords keep asking about
            // them. Any failure turns the result into ERROR_RECORD_STOP_CMD; otherwise the
            // handler's Result is kept.
            foreach (Guid _Record in _Args.Recordings)
            {
                if (_Args.FailedItems.Contains(_Record))
                {
                    if(raiseErrorMsg)
                    {
                        RaiseMessage(new RuleEngineMessageArgs($"Removed not stopped record '{_Record}' manually from rule.", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_RECORD_REMOVED_MANUALLY));
                    }
                    if (removeOnError)
                    {
                        RuleRecordList.Remove(_Record);
                    }
                    err = RULE_ENGINE_ERROR.ERROR_RECORD_STOP_CMD;
                }
                else // At least one was stopped
                {
                    RuleRecordList.Remove(_Record);
                }
            }

            return err;
        }

        #endregion

        #region implemented IRuleEngineMember

        /// <summary>
        /// Initializations in rule from <see cref="RuleState.RULE_STATE_ZERO"/> to <see cref="RuleState.RULE_STATE_ACTIVE"/>
        /// </summary>
        /// <returns></returns>
        internal RULE_ENGINE_ERROR Init()
        {
            try
            {
                // Init is allowed only from ZERO. A new Init after a shutdown therefore needs
                // InternalShutdown to have set ZERO.
                if (this.State != RuleState.RULE_STATE_ZERO)
                {
                    return RULE_ENGINE_ERROR.ERROR_RULE_WRONG_STATE;
                }

                // Load inputSources
                this.State = RuleState.RULE_STATE_INIT;

                // A failed subclass init sets ERROR through SetToError. An exception, in contrast,
                // returns ERROR_RULE_INIT_FAILED and leaves the state unchanged, for example still
                // INIT.
                RULE_ENGINE_ERROR _err = _InitSpecific();
                if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    SetToError(_err);
                    return RULE_ENGINE_ERROR.ERROR_RULE_INIT_FAILED;
                }

                this.State = RuleState.RULE_STATE_ACTIVE;
                return RULE_ENGINE_ERROR.ERROR_OK;
            }
            catch
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_INIT_FAILED;
            }

        }

        /// <summary>
        /// Activate rule from <see cref="RuleState.RULE_STATE_ACTIVE"/> to <see cref="RuleState.RULE_STATE_READY"/> or <see cref="RuleState.RULE_STATE_RUNNING"/>.
        /// First, all inputsources will be loaded which configured in <see cref="RuleEnginePipeline"/>. Second, the nodes will be created by <see cref="TcIoTAlySPRuleEnginePipelineConfigPayload"/> and links resp.
        /// </summary>
        /// <returns></returns>
        internal RULE_ENGINE_ERROR Activate()
        {
            try
            {
                RaiseMessage(new RuleEngineMessageArgs("Activating rule", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));

                // The helper gets its clients only once. During an input-source restart, Terminate
                // detached the online handler but kept the clients, so it is attached again here.
                if (!this._RuleInputSourceHelper.IsConfigured)
                {
                    this.SetClientsForInputSourceHelper();
                }
                else if(this.IsRestartDueToInputSource)
                {
                    this._RuleInputSourceHelper.AllClientsAreOnlineEvent -= _RuleInputSourceHelper_AllClientsAreOnlineEvent;
                    this._RuleInputSourceHelper.AllClientsAreOnlineEvent += _RuleInputSourceHelper_AllClientsAreOnlineEvent;
                }

                RULE_ENGINE_ERROR _err = RULE_ENGINE_ERROR.ERROR_OK;

                // After RestartRule's shutdown the rule is in ZERO, so Activate runs Init itself
                // before it moves on.
                if (this.State == RuleState.RULE_STATE_ZERO)
                {
                    _err = this.Init();
                }

                if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return _err;
                }

                if (this.State != RuleState.RULE_STATE_ACTIVE)
                {
                    return RULE_ENGINE_ERROR.ERROR_RULE_WRONG_STATE;
                }

                // Both states are set at once. Listeners see IS_ACTIVATING and then READY, with no
                // work in between.
                this.State = RuleState.RULE_STATE_IS_ACTIVATING;
                this.State = RuleState.RULE_STATE_READY;

                // A rule that does not wait for a trigger starts right away, and a failed start
                // sets ERROR. Trigger rules stay READY after the trigger is armed, and TriggerRule
                // starts them later.
                if (!this.ShouldStartByTrigger)
                {
                    _err = this.StartRule(false);
                    if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        SetToError(_err);
                    }

                    return _err;
                }
                else
                {
                    // A trigger that fails to activate is deactivated again so it is not left half
                    // armed. The rule stays READY and the error code is returned.
                    _err = this._ActivateTrigger();
                    if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        this._DeactivateTrigger();
                        return RULE_ENGINE_ERROR.ERROR_RULE_ACTIVATE_TRIGGER_FAILED;
                    }

                    return this._StartTrigger();
                }
            }
            catch
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_ACTIVATE_FAILED;
            }
        }

        /// <summary>
        /// Starts rule from <see cref="RuleState.RULE_STATE_READY"/> to <see cref="RuleState.RULE_STATE_RUNNING"/>.
        /// Starts recordings and rule calculations with live- and historical data
        /// </summary>
        /// <param name="startByTrigger">If started by <see cref="_RuleTriggerHandler"/>. Important to start rule with relative timeline (end time = <see cref="DateTime.UtcNow"/>)</param>
        /// <returns></returns>
        internal RULE_ENGINE_ERROR StartRule(bool startByTrigger = false)
        {
            try
            {
                RaiseMessage(new RuleEngineMessageArgs("Start rule", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));

                // Only READY may start, which is also why TriggerRule resets to READY after a
                // failed start.
                if (this.State != RuleState.RULE_STATE_READY)
                {
                    return RULE_ENGINE_ERROR.ERROR_RULE_WRONG_STATE;
                }

                this.State = RuleState.RULE_STATE_IS_STARTING;

                // First clear complete rule (if anything crashed, we have to clear rule)
                RULE_ENGINE_ERROR _err = this._RemoveRuleComponents(showInfoMsg: false);
                // Components left over from a crash or an earlier run are removed before new ones
                // are built. If this fails, the start is aborted with RULE_STATE_CLEAR_FAILED set.
                if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return RULE_ENGINE_ERROR.ERROR_RULE_START_FAILED;
                }

                // Start Inputs, Outputs and Nodes
                _err = this._InitializeRuleComponents();
                if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    this._RemoveRuleComponents(showInfoMsg: true);

                    // Waiting for input sources begins only on a first start. During an
                    // input-source restart the retry logic in _TryRestart handles it, so no second
                    // watch is set up here.
                    if(!this.IsRestartDueToInputSource && this.HasProblemsCreatingInputs)
                    {
                        this.HasProblemsCreatingInputs = false;
                        this.CheckInputSourcesAndWait();
                    }
                    return RULE_ENGINE_ERROR.ERROR_RULE_START_FAILED;
                }

                // Check previous recordings to new created storage files
                if (this.IsRestartDueToInputSource && this.RuleRecordList?.Keys?.Count > 0)
                {
                    // After an input-source restart, recordings that are still listed are checked
                    // instead of started again. If any are missing, all are stopped (forced) and
                    // started again so they stay consistent.
                    _err = CheckAllRecordsStarted();
                    if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        this.RaiseMessage(new RuleEngineMessageArgs("Some records are no longer active. Restarting all records... ", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_RECORD_NOT_FOUND));
                        _err = this.StopAllRecords(true);
                        _err = this.StartAllRecords();
                    }
                }
                else
                {
                    _err = this.StartAllRecords();
                }

                // The failure path removes components and stops recordings. Some recordings may
                // already have started before the failure.
                if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    this._RemoveRuleComponents(showInfoMsg: true);
                    this.StopAllRecords();
                    return RULE_ENGINE_ERROR.ERROR_RULE_START_FAILED;
                }

                // If the subclass run fails, it is stopped first, then its components are removed
                // and the recordings stopped. The state stays IS_STARTING, and callers such as
                // Activate or TriggerRule set the next state.
                _err = this.RunRule(startByTrigger); // Start rule with respect to specific rule implementation
                if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    this._StopRule();
                    this._RemoveRuleComponents(showInfoMsg: true);
                    this.StopAllRecords();
                    return RULE_ENGINE_ERROR.ERROR_RULE_START_FAILED;
                }

                this.State = RuleState.RULE_STATE_RUNNING;

                
            }
            catch
            {
                // Exceptions also leave the state as it was, for example IS_STARTING.
                return RULE_ENGINE_ERROR.ERROR_RULE_START_FAILED;
            }

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Updates the parameters of all nodes in the rule. Usually triggered by tsh or storage command.
        /// </summary>
        /// <param name="nodeUpdates"></param>
        /// <returns></returns>
        internal RULE_ENGINE_ERROR Update(List<IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources.NodeUpdate> nodeUpdates)
        {
            // Updates are accepted only while RUNNING, and the state is UPDATING while the nodes
            // change.
            if (this.State != RuleState.RULE_STATE_RUNNING)
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_UPDATE_FAILED;
            }

            this.State = RuleState.RULE_STATE_UPDATING;

            // Update nodes if nessessary
            foreach (var nodeUpdate in nodeUpdates)
            {
                RuleNodeBase node = _RuleNodes.FirstOrDefault(a => a.NodeID == nodeUpdate.NodeID);

                if (node == null)
                {
                    // OnMessage with an Error message puts the rule into ERROR. Nodes earlier in
                    // the list keep their new parameters, and later ones are not updated.
                    this.OnMessage(this, new RuleEngineMessageArgs($"Could not find node '{nodeUpdate.NodeID}' ", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_NOT_FOUND));

                    return RULE_ENGINE_ERROR.ERROR_NODE_NOT_FOUND;
                }

                node.UpdateParameter(nodeUpdate.ParameterUpdates);
            }

            this.State = RuleState.RULE_STATE_RUNNING;

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Must be called in implementation of a historical rule, if caluclation is finished
        /// </summary>
        /// <returns></returns>
        protected RULE_ENGINE_ERROR _OnRuleFinished()
        {
            this.RaiseMessage(new RuleEngineMessageArgs("Rule has finished. Rule will be stopped", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
            // A trigger rule stays READY after it finishes, ready for its next trigger. Other
            // rules also deactivate, and Deactivate's result replaces the stop result.
            RULE_ENGINE_ERROR _err = this.StopRule();

            if (!ShouldStartByTrigger)
            {
                _err = this.Deactivate();
            }

            return _err;
        }

        /// <summary>
        /// Stops rule from <see cref="RuleState.RULE_STATE_RUNNING"/> to <see cref="RuleState.RULE_STATE_READY"/>.
        /// </summary>
        /// <param name="disableStateCheck">Sets to stopped only by error. Engine finished rule before the rule can set to <see cref="RuleState.RULE_STATE_READY"/></param>
        /// <returns></returns>
        internal RULE_ENGINE_ERROR StopRule(bool disableStateCheck = false, bool stopDueToError = false)
        {
            try
            {
                // disableStateCheck lets InternalShutdown and SetToError stop the rule from any
                // state, including ERROR and IS_STARTING.
                if (!disableStateCheck && this.State != RuleState.RULE_STATE_RUNNING && this.State != RuleState.RULE_STATE_IS_RUNNING)
                {
                    return RULE_ENGINE_ERROR.ERROR_RULE_WRONG_STATE;
                }

                RaiseMessage(new RuleEngineMessageArgs("Stop rule", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));

                this.State = RuleState.RULE_STATE_IS_STOPPING;

                // If the subclass stop fails, the method returns at once. The state stays
                // IS_STOPPING, and recordings and components are left in place.
                RULE_ENGINE_ERROR _err = this._StopRule();
                if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return RULE_ENGINE_ERROR.ERROR_RULE_STOP_FAILED;
                }

                // An error stop leaves the recordings running, so an input-source restart can find
                // and reuse them in StartRule.
                if (!stopDueToError)
                {
                    var stop_err = this.StopAllRecords();
                }

                this._RemoveRuleComponents(showInfoMsg: false);

                this.State = RuleState.RULE_STATE_READY;

                return _err;
            }
            catch
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_STOP_FAILED;
            }
        }

        /// <summary>
        /// Stops engine from <see cref="RuleState.RULE_STATE_READY"/> to <see cref="RuleState.RULE_STATE_ACTIVE"/>.
        /// </summary>
        /// <returns></returns>
        internal RULE_ENGINE_ERROR Deactivate()
        {
            try
            {
                // There is no state check here; InternalShutdown relies on that to deactivate from
                // any state. The trigger is stopped before it is deactivated, and only the result
                // of the deactivation is returned.
                RaiseMessage(new RuleEngineMessageArgs("Deactivate rule", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));

                this.State = RuleState.RULE_STATE_IS_DEACTIVATING;

                _StopTrigger();

                RULE_ENGINE_ERROR _err = this._DeactivateTrigger();

                this.State = RuleState.RULE_STATE_ACTIVE;

                return _err;
            }
            catch
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_DEACTIVATE_FAILED;
            }
        }

        /// <summary>
        /// Terminates engine from <see cref="RuleState.RULE_STATE_ACTIVE"/> to <see cref="RuleState.RULE_STATE_ZERO"/>
        /// </summary>
        /// <param name="clearCompleteRule">Causes complete rule clearance</param>
        /// <returns></returns>
        internal RULE_ENGINE_ERROR Terminate(bool clearCompleteRule = true)
        {
            try
            {
                // Terminate does not set ZERO itself; InternalShutdown does that after all three
                // shutdown steps succeed.
                RaiseMessage(new RuleEngineMessageArgs("Terminate rule", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));

                // Ensure cleanup
                _RemoveRuleComponents(false);

                // The trigger handler is terminated only for a complete clearance, which is the
                // only kind RestartRule and Dispose request.
                if (clearCompleteRule && this._RuleTriggerHandler != null)
                {
                    _RuleTriggerHandler.Terminate(true);
                }

                if (this._RuleInputSourceHelper != null)
                {
                    this._RuleInputSourceHelper.AllClientsAreOnlineEvent -= _RuleInputSourceHelper_AllClientsAreOnlineEvent;
                    // During an input-source restart the clients are kept, so the following
                    // Activate finds the helper configured and only subscribes again.
                    if (!this.IsRestartDueToInputSource)
                    {
                        this._RuleInputSourceHelper.DisposeClients();
                    }
                }

                // Recordings still running at this point, such as after an error stop, are stopped
                // before the subclass terminates.
                if (this.RecordsRunning)
                {
                    this.StopAllRecords();
                }

                return this._TerminateSpecific(clearCompleteRule);
            }
            catch
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_TERMINATE_FAILED;
            }
        }

        internal void SetToError(RULE_ENGINE_ERROR error, List<IEngineObject> problematicMembers = null, string msgText = null)
        {
            // Calls made while a restart is running are ignored, because that restart sets ERROR
            // itself if it fails. Calls nested in an ongoing SetToError are ignored as well.
            if (this.IsSettingToError || _IsRestartInProgress)
            {
                return;
            }
            this.IsSettingToError = true;
            try
            {
                // Only IS_STARTING and RUNNING need a real stop. The stop skips the state check
                // and keeps the recordings, so an input-source restart can reuse them.
                if (this.State == RuleState.RULE_STATE_IS_STARTING || this.State == RuleState.RULE_STATE_RUNNING)
                {
                    string _msgText = "Stop rule due to error";
                    if(msgText != null)
                    {
                        _msgText += $" ({msgText})";
                    }
                    RaiseMessage(new RuleEngineMessageArgs(_msgText, RuleEngineMessageType.Error, error));
                    this.DoEngineObjectsStateCheck = false;
                    StopRule(true, true);
                    this.DoEngineObjectsStateCheck = true;
                }

                // ERROR is set in every case that passes the guard. This is the only state from
                // which _TryRestart proceeds.
                this.State = RuleState.RULE_STATE_ERROR;
                
                if (problematicMembers != null)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Set rule to error state due to objects " + String.Join(", ", problematicMembers.Select(a => a.Name)), RuleEngineMessageType.Error, error));

                    // Only input-related members (external sources, data contexts, input mappings)
                    // start waiting for input sources. Any other cause leaves the rule in ERROR
                    // until a manual or storage restart.
                    if (problematicMembers.Any(a => a is IExternalSource || a is IDataContext || a is IInputMapping))
                    {
                        // The guard is released first, because the wait can restart the rule at
                        // once, and errors during that restart must reach SetToError.
                        this.IsSettingToError = false;
                        CheckInputSourcesAndWait();
                    }
                }
                else
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Set rule to error state.", RuleEngineMessageType.Error, error));
                }
            }
            finally
            {
                IsSettingToError = false;
            }
        }

        /// <summary>
        /// Restarts the rule in state <see cref="RuleState.RULE_STATE_RUNNING"/> (with recordings) or <see cref="RuleState.RULE_STATE_ERROR"/>
        /// </summary>
        /// <returns></returns>
        internal RULE_ENGINE_ERROR RestartRule(bool isManual = true)
        {
            if (isManual)
            {
                RaiseMessage(new RuleEngineMessageArgs("Manual rule restart by user!", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
            }
            
            RULE_ENGINE_ERROR _err = RULE_ENGINE_ERROR.ERROR_OK;

            // Other states skip the shutdown and go straight to Activate, which accepts only ZERO
            // or ACTIVE. For the rest the restart ends in ERROR_RULE_WRONG_STATE and ERROR.
            if (this.State == RuleState.RULE_STATE_ERROR || this.State == RuleState.RULE_STATE_RUNNING || this.State == RuleState.RULE_STATE_READY)
            {
                _err = InternalShutdown();
                if (_err != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Restart rule with errors in shutdown!", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_RULE_RESTART_FAILED));
                    return _err;
                }
            }

            // A failed reactivation puts the rule into ERROR, so a later automatic restart can
            // pick it up.
            _err = this.Activate();
            if (_err != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs("Restart rule with errors in activate!", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_RULE_RESTART_FAILED));
                this.SetToError(_err);
                return _err;
            }

            return _err;
        }

        private RULE_ENGINE_ERROR InternalShutdown()
        {
            this.RaiseMessage(new RuleEngineMessageArgs("Shutdown rule", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));

            RULE_ENGINE_ERROR _StopRuleError = RULE_ENGINE_ERROR.ERROR_OK;
            // All three steps run even after a failure, so as much as possible is torn down. The
            // last non-OK result is kept as the failure.
            RULE_ENGINE_ERROR _RuleError = this.StopRule(disableStateCheck: true);
            if(_RuleError != RULE_ENGINE_ERROR.ERROR_OK)
            {
                _StopRuleError = _RuleError;
            }

            _RuleError = this.Deactivate();
            if (_RuleError != RULE_ENGINE_ERROR.ERROR_OK)
            {
                _StopRuleError = _RuleError;
            }

            _RuleError = this.Terminate(clearCompleteRule: true);
            if (_RuleError != RULE_ENGINE_ERROR.ERROR_OK)
            {
                _StopRuleError = _RuleError;
            }

            if(_StopRuleError != RULE_ENGINE_ERROR.ERROR_OK)
            {
                this.SetToError(_RuleError);
                this.RaiseMessage(new RuleEngineMessageArgs("Shutdown rule with errors. ", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_RULE_SHUTDOWN_FAILED));
                return RULE_ENGINE_ERROR.ERROR_RULE_SHUTDOWN_FAILED;
            }
            else
            {
                // Only a shutdown without errors returns the rule to ZERO, which Activate needs
                // before it runs Init again.
                this.State = RuleState.RULE_STATE_ZERO;
            }

            return _StopRuleError;
        }
        #endregion
        protected void OnMessage(object sender, RuleEngineMessageArgs e)
        {
            // Error messages from child components record their text and put the rule into ERROR
            // before they are forwarded; other message types are only forwarded.
            if (e.EventType == RuleEngineMessageType.Error)
            {
                this.LastErrorMessage = e.Message;
                this.SetToError(e.ErrorCode);
            }
            RaiseMessage(e);
        }
        protected override void RaiseMessage(RuleEngineMessageArgs msg)
        {
            // Add pipe info
            msg.SetRule(this, this.Pipeline, this.PipelineAlias);
            
            // Every message is tagged with this rule and its pipeline before the base class raises
            // it, so receivers can tell rules apart.
            base.RaiseMessage(msg);
        }

        
        protected RULE_ENGINE_ERROR GetHistoricalInputSourceConfig(object sender, GetHistoricalInputSourceConfigEventArgs e)
        {
            // The handler answers through e.ASPSourceConfig. Null means no historical source could
            // be resolved for the command's result topic.
            this.GetHistoricalInputSourceConfigEvent?.Invoke(sender, e);
            if (e.ASPSourceConfig == null)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Could not start stream for historical input {e.Command.ResultTopic} of rule ${this.FullRuleID}", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_HISTORICAL_INPUTSOURCE_FOUND));
                return RULE_ENGINE_ERROR.ERROR_NO_HISTORICAL_INPUTSOURCE_FOUND;
            }

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        protected void OnGetOtherRuleStageEvent(object sender, GetRuleStageEventArgs e)
        {
            // Forwards another rule's stage request to the handler given in the constructor; this
            // rule itself answers nothing.
            this.GetRuleStageEvent?.Invoke(sender, e);
        }

        protected void ReportPipelineCreateError()
        {
            // Lets a derived rule report a failed pipeline creation to the owner without a state
            // change here.
            this.FailedPipelineCreationEvent?.Invoke(this, EventArgs.Empty);
        }

        #region Dispose
        /// <summary>
        /// Destructor
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Managed cleanup walks the rule down from RUNNING to READY to ACTIVE and then
            // terminates it completely. Trigger and helper handlers are detached afterwards, so
            // messages from the teardown are still handled.
            if (disposed)
                return;

            if (disposing)
            {
               // Get out of Running, Active, ....
               if(this.State == RuleState.RULE_STATE_RUNNING)
                {
                    this.StopRule();
                }
                if (this.State == RuleState.RULE_STATE_READY)
                {
                    this.Deactivate();
                }
                
                // Terminate runs even when the rule is in ERROR or another state that skipped the
                // steps above.
                this.Terminate(clearCompleteRule: true);

                if (this._RuleTriggerHandler != null)
                {
                    this._RuleTriggerHandler.TriggerTrigged -= _RuleTriggered;
                    this._RuleTriggerHandler.MessageEvent -= OnMessage;
                    this._RuleTriggerHandler.GetEventbasedTriggerSourceConfiguration -= _RuleTriggerHandler_GetEventbasedTriggerSourceConfiguration;
                }

                if(this._RuleInputSourceHelper != null)
                {
                    this._RuleInputSourceHelper.DisposeClients();
                    this._RuleInputSourceHelper.AllClientsAreOnlineEvent -= _RuleInputSourceHelper_AllClientsAreOnlineEvent;
                    this._RuleInputSourceHelper.MessageEvent -= OnMessage;
                }
                // Clearing the handler makes later trigger wrappers unusable, so Dispose must be
                // the last call on this rule.
                this._RuleTriggerHandler = null;
            }

            disposed = true;
        }

        public void Dispose()
        {
            // The finalizer is no longer needed once managed cleanup has run.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~RuleBase()
        {
            // From the finalizer only the disposed flag is set; other managed objects may already
            // be finalized and are left alone.
            Dispose(false);
        }
        #endregion
    }
}
