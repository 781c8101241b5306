/*
 * Builds and runs the trigger side of one rule: a trigger pipeline with one stage, holding
 * time-based and event-based trigger nodes fed from engine input sources. Activate creates the
 * pipeline, stage, nodes, input sources and links. Start then starts the sources and the pipeline
 * and subscribes an ADS client to every node output. When a subscribed output changes to a value
 * whose first byte is non-zero, the handler raises TriggerTrigged. The intended lifecycle is
 * Activate, Start, Stop, Deactivate, then Terminate or Dispose; Deactivate refuses to run while
 * the handler is running. The input sources and trigger nodes live in lists shared by all of these
 * steps, and the teardown methods empty them again.
 */
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Ads;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    internal class RuleTriggerHandler : RuleEngineMember
    {
        #region Properties

        /// <summary>
        /// The single stage that every trigger node of this rule is placed in. It is created once
        /// by _CreateMainObjects and is set back to null only by a complete Terminate.
        /// </summary>
        public IStage TriggerStage { get; protected set; }
        public Int32 RuleID { get; protected set; }

        public TcIoTAlySPTriggerConfiguration TriggerConfigurations { get; protected set; }
        /// <summary>
        /// Holds the text of the most recent error message reported by the trigger pipeline.
        /// TriggerPipeline_MessageEvent sets it; messages of other types leave it unchanged.
        /// </summary>
        public string LastErrorMessage { get; protected set; }


        /// <summary>
        /// Returns a new object on every read, each with a freshly generated client id, so every
        /// MQTT input source gets its own client identity. CreateEventbasedTriggerInput sets the
        /// Topic on its own copy, which leaves later reads unaffected.
        /// </summary>
        public Mqtt LocalMqttConfig
        {
            get
            {
                return new Mqtt
                {
                    Host = "127.0.0.1",
                    TcpPort = 3520,
                    ClientId = Guid.NewGuid().ToString(),
                    UserName = "DebugUser",
                    UserPwd = "<PASSWORD_PLACEHOLDER>"
                };
            }
        }


        /// <summary>
        /// Builds a new list on each read from the pipeline's recursive sub-members that are
        /// modules. It returns an empty list while no pipeline exists, so callers never get null.
        /// </summary>
        protected List<IModule> Modules
        {
            get
            {
                if (TriggerPipeline != null)
                {
                    if (TriggerPipeline?.SubMemberRecursive?.OfType<IModule>() != null)
                        return TriggerPipeline?.SubMemberRecursive?.OfType<IModule>().ToList();
                }

                return new List<IModule>();
            }
        }


        /// <summary>
        /// Trigger pipeline
        /// </summary>
        protected IPipeline TriggerPipeline;
        /// <summary>
        /// Trigger nodes in creation order. The create methods add to it, _StartClient walks it to
        /// subscribe outputs, and Deactivate empties it.
        /// </summary>
        private List<RuleNodeBase> _TriggerNodes = new List<RuleNodeBase>();
        /// <summary>
        /// Every input source created for this rule: at most one shared virtual time source, plus
        /// one MQTT source per event-based variable. Start, Stop and both teardown paths walk this
        /// list.
        /// </summary>
        private List<IExternalSource> _TriggerInputSources = new List<IExternalSource>();

        /// <summary>
        /// Ads client to get notifications
        /// </summary>
        private AdsClient _AdsClient;

        /// <summary>
        /// Set only after Start has finished every step, and cleared by Stop. It blocks a second
        /// Start and any Deactivate while true.
        /// </summary>
        private bool _IsRunning;
        /// <summary>
        /// Slow cycle of 1000 ms. It is used for the virtual time source and, when no event-based
        /// trigger is configured, for the pipeline itself.
        /// </summary>
        private long _CycleTimeSlowMs = 1000;
        /// <summary>
        /// The shared virtual source and its constant-true input are created lazily by
        /// CreateTimebasedTriggerInput and reset to null during teardown.
        /// </summary>
        private IExternalSource _LocalTimeInputSource;
        private IExternalInput _LocalEnableExecution;
        public uint _AnalysisPipelineID;

        /// <summary>
        /// With null configurations both sides evaluate to a null int?, and comparing null &gt; 0
        /// yields false, so HasTrigger is false rather than throwing.
        /// </summary>
        public bool HasTrigger { get { return TriggerConfigurations?.Timebased.Count > 0 || TriggerConfigurations?.Eventbased.Count > 0; } }

        /// <summary>
        /// Flattens everything this handler owns into one new list: the pipeline, its recursive
        /// sub-members, each input source, and the sub-members of each source.
        /// </summary>
        public List<IEngineMember> EngineMember
        {
            get
            {
                List<IEngineMember> members = new List<IEngineMember>();
                if (TriggerPipeline != null)
                {
                    members.Add(TriggerPipeline);
                    members.AddRange(TriggerPipeline.SubMemberRecursive);
                }
                members.AddRange(_TriggerInputSources);
                members.AddRange(_TriggerInputSources.OfType<IExternalSource>().SelectMany(a => a.SubMemberRecursive));
                return members;
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Raised from Client_AdsNotification with the notification timestamp and a null second
        /// argument.
        /// </summary>
        public event EventHandler<OnTriggerEventArgs> TriggerTrigged;
        /// <summary>
        /// A subscriber must fill InputSourceConfig for the requested TriggerSymbolID. With no
        /// subscriber, or if the field is left null, event-based trigger creation fails with
        /// ERROR_NO_TRIGGER_INPUTSOURCE_FOUND.
        /// </summary>
        public event EventHandler<GetEventbasedTriggerInputConfiguration> GetEventbasedTriggerSourceConfiguration;
        #endregion

        #region Constructor

        /// <summary>
        /// Only stores the id and the configuration. No engine object exists until Activate is
        /// called.
        /// </summary>
        public RuleTriggerHandler(IRuleEngineEnvironment env, Int32 ruleId, TcIoTAlySPTriggerConfiguration triggerConfigurations) :
            base(env)
        {
            RuleID = ruleId;
            TriggerConfigurations = triggerConfigurations;

        }

        #endregion

        #region Create functions
        /// <summary>
        /// Create main objects of pipeline.
        /// </summary>
        /// <returns></returns>
        private RULE_ENGINE_ERROR _CreateMainObjects()
        {
            // The pipeline is created only if it does not exist yet, so a second Activate after
            // Deactivate reuses the existing pipeline and stage.
            if (TriggerPipeline == null)
            {
                var cycletime = _CycleTimeSlowMs;

                // A single event-based trigger switches the whole pipeline from the 1000 ms cycle
                // to 1 ms. For example, one time-based plus one event-based trigger runs at 1 ms,
                // while time-based triggers alone run at 1000 ms. The value is then scaled by
                // MilliSecondsToDcBaseFactor.
                if (TriggerConfigurations.Eventbased.Any())
                    cycletime = 1;

                PipelineConfig pipeConfig = new($"{RuleID}_TriggerPipeline")
                {
                    CycleTime = cycletime * RuleEngineConstants.MilliSecondsToDcBaseFactor, //To ns
                    Type = (uint)Measurement.Server.Common.PipelineType.MultiTask,
                    TaskPrio = 10,
                    TaskId = Env.MainJobPool.Id,
                    Oversampling = 512
                };

                // On failure the error is returned before the message handler is attached, and
                // TriggerStage is never attempted.
                var ret = CreatePipeline(pipeConfig, "TriggerPipeline", out TriggerPipeline);
                if (ret == RULE_ENGINE_ERROR.ERROR_OK)
                {
                    TriggerPipeline.MessageEvent += TriggerPipeline_MessageEvent;
                }
                else return ret;
            }

            if (TriggerStage == null)
            {
                try
                {
                    // A stage failure is reported the same way whether creation throws or returns
                    // null. The pipeline created just before it stays in place.
                    TriggerStage = TriggerPipeline.CreateStage($"{RuleID}_TriggerStage", 0);
                }
                catch (Exception e )
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not create Trigger Stage", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_STAGE_NOT_CREATED));
                    return RULE_ENGINE_ERROR.ERROR_STAGE_NOT_CREATED;
                }
                if (TriggerStage == null)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not create Trigger Stage", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_STAGE_NOT_CREATED));
                    return RULE_ENGINE_ERROR.ERROR_STAGE_NOT_CREATED;
                }
            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Create trigger nodes and link to input
        /// </summary>
        /// <returns></returns>
        private RULE_ENGINE_ERROR _CreateTriggerNodes()
        {
            // All time-based triggers are built before any event-based trigger. The first failure
            // aborts the loop, and nodes and sources already built stay in their lists until
            // Deactivate or Terminate removes them.
            foreach (TriggerTimebasedConfiguration configTime in TriggerConfigurations.Timebased)
            {
                var ret = _CreateLinkTimebasedTrigger(configTime);
                if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                    return ret;
            }

            foreach (TriggerEventbasedConfiguration configEvent in TriggerConfigurations.Eventbased)
            {
                var ret = _CreateLinkEventbasedTrigger(configEvent);
                if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                    return ret;
            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }


        /// <summary>
        /// create trigger node and input triggerpipeline
        /// </summary>
        /// <param name="triggerConfiguration"></param>
        /// <returns></returns>
        private RULE_ENGINE_ERROR _CreateLinkTimebasedTrigger(TriggerTimebasedConfiguration triggerConfiguration)
        {
            // The node receives its own configuration twice: as the typed object and serialized to
            // JSON as NodeProperties, with the trigger id used as the node id.
            TriggerTimebased trigger = new TriggerTimebased(
                    Env,
                    TriggerStage,
                    new TcIoTAlySPRuleNodeConfiguration()
                    {
                        NodeID = triggerConfiguration.TriggerID,
                        NodeProperties = Newtonsoft.Json.JsonConvert.SerializeObject(triggerConfiguration)
                    },
                    triggerConfiguration);

            if (trigger == null)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not create trigger " + triggerConfiguration.TriggerName, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_TRIGGER_NOT_CREATED));
                return RULE_ENGINE_ERROR.ERROR_TRIGGER_NOT_CREATED;
            }

            // Forwards the node's messages through this handler's OnMessage.
            trigger.MessageEvent += OnMessage;

            // A node is recorded in _TriggerNodes only after Init succeeds, so a node that failed
            // Init is never started or subscribed.
            var ret = trigger.Init();
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                return ret;

            _TriggerNodes.Add(trigger);

            // Every input of a time-based node is linked to the same constant-true input. Because
            // CreateTimebasedTriggerInput builds that input only once, all time-based triggers of
            // the rule share one virtual source.
            foreach (NodeInput input in trigger.Inputs)
            {
                ret = CreateTimebasedTriggerInput();
                if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                    return ret;

                var sourceVariable = _LocalEnableExecution;
                // A missing source only logs the problem and skips this input. The node itself
                // stays registered.
                if (sourceVariable == null)
                {
                    OnMessage(this, new RuleEngineMessageArgs($"LinkSource not found for Input '{input.ID}' of node '{trigger.NodeConfig.NodeID}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED));
                    continue;
                }

                // The link is created inside the trigger pipeline, from the engine-side variable
                // to the node's input.
                ret = CreateEngineLink(sourceVariable, input.Input, TriggerPipeline);
                if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                    return ret;
            }

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        private RULE_ENGINE_ERROR CreateTimebasedTriggerInput()
        {
            // The virtual time source and its enable input are built only on first use. Later
            // calls reuse them until _RemoveInputs or Deactivate resets both fields.
            if (_LocalTimeInputSource == null)
            {
                // The virtual source runs at the slow cycle converted to the engine base, so 1000
                // ms becomes 1000 * MilliSecondsToDcBaseFactor.
                long cycleTimeNS = _CycleTimeSlowMs * RuleEngineConstants.MilliSecondsToDcBaseFactor;
                uint type = 0;
                uint retainCount = 0;
                uint mode = 2;
                uint oversampling = 64;
                long lastReadIxd = 0;

                // Config for connection
                var InputSourceConfig = new InputSourceConfig_VirtualSource(
                    $"{RuleID}_TriggerInput-Time", //name
                    cycleTimeNS, //cycleTimeNS in nanoseconds
                    type, //Type
                    retainCount, //retainCnt
                    mode,
                    oversampling,
                    lastReadIxd);

                try
                {
                    // A thrown exception turns into ERROR_INPUTSOURCE_NOT_CREATED without a
                    // message being raised and without the source being added to the list.
                    _LocalTimeInputSource = Env.Engine.CreateInputSource(InputSourceConfig, true);
                }
                catch (Exception e)
                {
                    return RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_CREATED;
                }
                // Adding the source to the shared list is what lets Start, Stop and teardown reach
                // it.
                _TriggerInputSources.Add(_LocalTimeInputSource);
            }

            if (_LocalEnableExecution == null)
            {
                // BitConverter.GetBytes(true) yields the single byte 1, so this generator supplies
                // a BOOL that always reads true. Every time-based trigger is therefore permanently
                // enabled.
                bool d = true;
                var constGeneratorConfig = new ConstGeneratorConfig(
                   "ConstTrueGenerator",
                   null,
                   0,
                   0,
                   "BOOL",
                   BitConverter.GetBytes(d));

                var inputConfig = new InputConfiguration_VirtualSource(
                    new InputConfiguration_Base(
                        "SampleConstGenerator",
                        "BOOL",
                        ""),
                    constGeneratorConfig);

                // Relies on _LocalTimeInputSource being set; the block above either sets it or
                // returns early.
                _LocalEnableExecution = _LocalTimeInputSource.CreateInput(
                    inputConfig
                );
            }

            return RULE_ENGINE_ERROR.ERROR_OK;
        }


        /// <summary>
        /// Builds one MQTT source for the selected variable, plus a second one for the comparison
        /// variable when the compare type is Variable. It then creates the node and links the first
        /// input to the selected variable and the last input to the comparison variable.
        /// </summary>
        private RULE_ENGINE_ERROR _CreateLinkEventbasedTrigger(TriggerEventbasedConfiguration triggerConfiguration)
        {
            GetEventbasedTriggerInputConfiguration triggerInputArgs = new();

            triggerInputArgs.TriggerSymbolID = triggerConfiguration.SelectedVariable.SymbolID;
            // The caller-supplied configuration determines the stream topic, the system id and the
            // source cycle time.
            GetEventbasedTriggerSourceConfiguration?.Invoke(this, triggerInputArgs);

            if (triggerInputArgs.InputSourceConfig == null)
            {
                return RULE_ENGINE_ERROR.ERROR_NO_TRIGGER_INPUTSOURCE_FOUND;
            }

            string streamTopic = triggerInputArgs.InputSourceConfig.StreamTopic;
            Guid systemId = triggerInputArgs.InputSourceConfig.SystemID;
            // The configured cycle time is scaled by TCBaseToDcBaseFactor as ulong and cast to
            // long when passed on.
            ulong cycleTimeNS = triggerInputArgs.InputSourceConfig.CycleTime * RuleEngineConstants.TCBaseToDcBaseFactor;

            RULE_ENGINE_ERROR ret;

            IEngineVariable sourceVariableInput = null;
            // If this fails, nothing for this trigger is linked. Any source already added to
            // _TriggerInputSources stays there for later cleanup.
            ret = CreateEventbasedTriggerInput(streamTopic, systemId, (long)cycleTimeNS, triggerConfiguration.SelectedVariable, out sourceVariableInput);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                return ret;

            string streamTopicTV = "";
            Guid systemIdTV = Guid.Empty;
            ulong cycleTimeNSTV = 0;
            IEngineVariable sourceVariableInputTV = null;

            GetEventbasedTriggerInputConfiguration triggerInputArgsTV = new();
            // Only the Variable compare type needs a second stream; other compare types leave the
            // TV values at their defaults and never use them.
            if (triggerConfiguration.CompareType == TcIoTAlySPConditionEventbasedCompareType.Variable)
            {
                triggerInputArgsTV.TriggerSymbolID = triggerConfiguration.TriggerVariable.SymbolID;
                GetEventbasedTriggerSourceConfiguration?.Invoke(this, triggerInputArgsTV);

                if (triggerInputArgsTV.InputSourceConfig == null)
                {
                    return RULE_ENGINE_ERROR.ERROR_NO_TRIGGER_INPUTSOURCE_FOUND;
                }

                streamTopicTV = triggerInputArgsTV.InputSourceConfig.StreamTopic;
                systemIdTV = triggerInputArgsTV.InputSourceConfig.SystemID;
                cycleTimeNSTV = triggerInputArgsTV.InputSourceConfig.CycleTime * RuleEngineConstants.TCBaseToDcBaseFactor;
                sourceVariableInputTV = null;

                ret = CreateEventbasedTriggerInput(streamTopicTV, systemIdTV, (long)cycleTimeNSTV, triggerConfiguration.TriggerVariable, out sourceVariableInputTV);
                if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                    return ret;
            }

            // The node is created only after its input variables exist, so a failure here leaves
            // those sources registered but unlinked.
            TriggerEventbased trigger = new TriggerEventbased(
                    Env,
                    TriggerStage,
                    new TcIoTAlySPRuleNodeConfiguration()
                    {
                        NodeID = triggerConfiguration.TriggerID,
                        NodeProperties = Newtonsoft.Json.JsonConvert.SerializeObject(triggerConfiguration)
                    },
                    triggerConfiguration
                );

            if (trigger == null)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not create trigger " + triggerConfiguration.TriggerName, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_TRIGGER_NOT_CREATED));
                return RULE_ENGINE_ERROR.ERROR_TRIGGER_NOT_CREATED;
            }

            trigger.MessageEvent += OnMessage;

            ret = trigger.Init();
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                return ret;

            _TriggerNodes.Add(trigger);

            // Link prepaired variable.
            NodeInput inputBase = trigger.Inputs.FirstOrDefault();

            ret = CreateEngineLink(sourceVariableInput, inputBase.Input, TriggerPipeline);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                return ret;

            if (triggerConfiguration.CompareType == TcIoTAlySPConditionEventbasedCompareType.Variable)
            {
                //link in TriggerVariable
                NodeInput triggerValueInputBase = trigger.Inputs.LastOrDefault();

                ret = CreateEngineLink(sourceVariableInputTV, triggerValueInputBase.Input, TriggerPipeline);
                if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                    return ret;
            }

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Each call creates a new MQTT input source subscribed to streamTopic, with a retain count
        /// of 5000. It then creates one input on that source named after the symbol's short name.
        /// inputSymbol is null on every failure path.
        /// </summary>
        private RULE_ENGINE_ERROR CreateEventbasedTriggerInput(string streamTopic, Guid systemId, long cycleTimeNS, TcIoTAlySPSymbolConfiguration inputSymbolConfig, out IEngineVariable inputSymbol)
        {
            Mqtt mqttConnection = LocalMqttConfig;
            inputSymbol = null;
            mqttConnection.Topic = streamTopic;

            uint type = 0;
            uint retainCount = 5000;
            uint mode = 0;

            // Config for connection
            var InputSourceConfig = new InputSourceConfig_MQTT(
                cycleTimeNS, //cycleTimeNS in nanoseconds
                mqttConnection,
                type,
                retainCount,
                mode,
                systemId);

            IExternalSource source = null;
            var ret = RULE_ENGINE_ERROR.ERROR_OK;
            try
            {
                source = Env.Engine.CreateInputSource(InputSourceConfig, true);
            }
            catch (Exception)
            {
                ret = RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_CREATED;
            }

            if (source == null || ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                // The error text lists the host, port, user name and TLS file settings of the
                // connection that failed.
                RaiseMessage(new RuleEngineMessageArgs($"Failed to add input source '{mqttConnection.Host},{mqttConnection.TcpPort},{mqttConnection.UserName},{mqttConnection.Tls.CaFile},{mqttConnection.Tls.CertFile},{mqttConnection.Tls.KeyFile}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_CREATED));
                return RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_CREATED;
            }

            // The source is registered before its input is created, so teardown can still reach it
            // if CreateInput returns null.
            _TriggerInputSources.Add(source);

            // Config for input of analog data
            string varName = inputSymbolConfig.VarShortName;
            // The data type is upper-cased before the description lookup and the input creation,
            // so a type given as "bool" is used as "BOOL".
            string dataType = inputSymbolConfig.VarType.ToUpper();
            string dataTypeDesc = GetDataTypeDesc(dataType);

            InputConfiguration_Base inputConfig = new InputConfiguration_Base(varName, dataType, dataTypeDesc);
            inputSymbol = source.CreateInput(inputConfig);

            if (inputSymbol == null)
            {
                RaiseMessage(new RuleEngineMessageArgs("Input could not be created '" + inputSymbolConfig.VarName + "'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUT_NOT_CREATED));
                return RULE_ENGINE_ERROR.ERROR_INPUT_NOT_CREATED;
            }

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// For each source: stop it if running, clean its references, and remove it only when it is
        /// neither running nor used. Inputs are removed before their source, and the source leaves
        /// the list only when its own removal succeeds. Afterwards the cached time fields are
        /// cleared in every case and the pipeline's input mappings are removed. The return value
        /// holds the last error seen, or ERROR_OK.
        /// </summary>
        protected RULE_ENGINE_ERROR _RemoveInputs()
        {
            RULE_ENGINE_ERROR ret = RULE_ENGINE_ERROR.ERROR_OK;


            //Source
            foreach (IExternalSource source in _TriggerInputSources.OfType<IExternalSource>().ToList())
            {
                if (source.IsRunning)
                {
                    ret = StopEngineSource(source);
                    if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        RaiseMessage(new RuleEngineMessageArgs("Could not stop input source", RuleEngineMessageType.Error, ret));
                    }
                }

                // Called before the IsRunning and IsUsed checks, so a source that is no longer in
                // use can pass them.
                source.CleanReferences();

                if (source.IsRunning)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Could not remove inputSource {source}. InputSource still running", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_REMOVED));
                    ret = RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_STILL_RUNNING;
                }
                if (source.IsUsed)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Could not remove inputSource {source}. InputSource still used", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_REMOVED));
                    ret = RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_STILL_USED;
                }

                if (!source.IsRunning && !source.IsUsed)
                {
                    //remove all inputs.
                    foreach (var input in source.Inputs.ToList())
                    {
                        if (RemoveEngineMember(input) != RULE_ENGINE_ERROR.ERROR_OK)
                        {
                            RaiseMessage(new RuleEngineMessageArgs($"Could not remove input {input} while clearing", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_REMOVED));
                            ret = RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_REMOVED;
                        }
                    }
                    if (RemoveEngineMember(source) != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        RaiseMessage(new RuleEngineMessageArgs($"Could not remove inputSource {source} while clearing", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_REMOVED));
                        ret = RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_REMOVED;
                        continue;
                    }

                    _TriggerInputSources.Remove(source);
                }
            }
            // Cleared even if a source could not be removed, so the next
            // CreateTimebasedTriggerInput builds a new time source.
            _LocalTimeInputSource = null;
            _LocalEnableExecution = null;

            if (TriggerPipeline?.InputMapping?.Inputs != null)
            {
                foreach (IMappingInput input in TriggerPipeline?.InputMapping?.Inputs.ToList())
                {
                    if (RemoveEngineMember(input) != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        RaiseMessage(new RuleEngineMessageArgs("Could not remove inputs of triggerpipeline", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_PIPELINE_INPUTS_NOT_REMOVED));
                        ret = RULE_ENGINE_ERROR.ERROR_PIPELINE_INPUTS_NOT_REMOVED;
                    }
                }

            }

            return ret;
        }

        #endregion

        #region Members

        /// <summary>
        /// Records only error-type messages from the pipeline.
        /// </summary>
        private void TriggerPipeline_MessageEvent(object sender, MessageEventArgs e)
        {
            if (e.InfoType == MessageEventArgs.MessageType.Error)
            {
                LastErrorMessage = e.InfoText;
            }
        }

        /// <summary>
        /// Activate trigger.
        /// </summary>
        /// <returns></returns>
        public RULE_ENGINE_ERROR Activate()
        {
            //Create pipeline
            RULE_ENGINE_ERROR ret = _CreateMainObjects();
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                return ret;

            //Create nodes
            ret = _CreateTriggerNodes();
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                return ret;

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Start trigger
        /// </summary>
        /// <returns></returns>
        public RULE_ENGINE_ERROR Start()
        {
            if (_IsRunning)
            {
                return RULE_ENGINE_ERROR.ERROR_TRIGGER_HANDLER_WRONG_STATE;
            }
            foreach (IExternalSource source in _TriggerInputSources)
            {
                RULE_ENGINE_ERROR ret1 = StartEngineSource(source);
                if (ret1 != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not start trigger inputsource " + source.Name + " ", RuleEngineMessageType.Error, ret1));
                    return ret1;
                }
            }

            RULE_ENGINE_ERROR ret = StartEnginePipeline(TriggerPipeline);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs("Failed to start pipeline", RuleEngineMessageType.Error, ret));
                return ret;
            }

            ret = RunEnginePipeline(TriggerPipeline);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not run trigger pipeline", RuleEngineMessageType.Error, ret));
                return ret;
            }

            // Each successful Start creates a new ADS client through _CreateClient and assigns it
            // to _AdsClient.
            RULE_ENGINE_ERROR ret2 = _StartClient();
            if (ret2 != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret2;
            }

            _IsRunning = true;
            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Stop trigger
        /// </summary>
        /// <returns></returns>
        public RULE_ENGINE_ERROR Stop()
        {
            RULE_ENGINE_ERROR ret = StopEnginePipeline(TriggerPipeline);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not stop TriggerPipeline", RuleEngineMessageType.Error, ret));
            }

            foreach (IExternalSource source in _TriggerInputSources.OfType<IExternalSource>().ToList())
            {
                if (source.IsRunning)
                {
                    ret = StopEngineSource(source);
                    if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        RaiseMessage(new RuleEngineMessageArgs("Could not stop input source '" + source.Name + "'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_STOPPED));
                    }
                }
            }
            if (_AdsClient != null)
                _AdsClient.AdsNotification -= Client_AdsNotification;

            // Cleared even if stopping failed, which allows Deactivate to run afterwards.
            _IsRunning = false;

            return ret;
        }

        /// <summary>
        /// Stop trigger.
        /// </summary>
        /// <returns></returns>
        public RULE_ENGINE_ERROR Deactivate()
        {
            if (_IsRunning)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Cannot stop trigger while TriggerHandler while it is running", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_TRIGGER_STILL_RUNNING));
                return RULE_ENGINE_ERROR.ERROR_TRIGGER_STILL_RUNNING;
            }
            RULE_ENGINE_ERROR ret = RULE_ENGINE_ERROR.ERROR_OK;

            foreach (var node in _TriggerNodes.ToList())
            {
                foreach (var module in node.Modules.ToList())
                {
                    RULE_ENGINE_ERROR ret1 = RULE_ENGINE_ERROR.ERROR_OK;
                    if (module?.ModuleInstance != null)
                        ret1 = RemoveEngineMember(module.ModuleInstance);

                    if (ret1 != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        RaiseMessage(new RuleEngineMessageArgs($"Failed to remove module {module.Name} of Trigger {node.NodeID}", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_NOT_REMOVED));
                        ret = RULE_ENGINE_ERROR.ERROR_MODULE_NOT_REMOVED;
                    }
                }
                _TriggerNodes.Remove(node);
            }

            foreach (IExternalSource source in _TriggerInputSources.ToList())
            {
                // This assignment replaces any ERROR_MODULE_NOT_REMOVED from the node loop, so the
                // result reflects the last source stop.
                ret = StopEngineSource(source);
                if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not stop input source", RuleEngineMessageType.Error, ret));
                }

                // The removal result is ignored, and the list is cleared right after regardless.
                RemoveEngineMember(source);
            }
            _TriggerInputSources.Clear();
            _LocalTimeInputSource = null;
            _LocalEnableExecution = null;

            return ret;
        }

        /// <summary>
        /// Clears all elements of the pipeline.
        /// </summary>
        /// <returns></returns>
        public RULE_ENGINE_ERROR Terminate(bool complete = true)
        {
            RULE_ENGINE_ERROR ret = RULE_ENGINE_ERROR.ERROR_OK;
            if (complete)
            {
                _RemoveInputs();

                RULE_ENGINE_ERROR ret1 = RemoveEngineMember(TriggerStage);
                TriggerStage = null;
                if (ret1 != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Failed to remove TriggerStage", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_STAGE_NOT_REMOVED));
                    ret = RULE_ENGINE_ERROR.ERROR_STAGE_NOT_REMOVED;
                }

                RULE_ENGINE_ERROR ret2 = RemoveEngineMember(TriggerPipeline);
                TriggerPipeline = null;

                if (ret2 != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Failed to remove TriggerPipeline", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_PIPELINE_NOT_REMOVED));
                    ret = RULE_ENGINE_ERROR.ERROR_PIPELINE_NOT_REMOVED;
                }
            }

            return ret;
        }
        #endregion


        #region Private functions

        /// <summary>
        /// Connects to the local AMS net id on the trigger pipeline's port, so notifications
        /// address that pipeline's modules.
        /// </summary>
        private RULE_ENGINE_ERROR _CreateClient(Int32 port)
        {
            _AdsClient = new AdsClient();
            if (_AdsClient == null)
            {
                RaiseMessage(new RuleEngineMessageArgs("Failed to create trigger client ", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_TRIGGER_CLIENT_NOT_CREATED));
                return RULE_ENGINE_ERROR.ERROR_TRIGGER_CLIENT_NOT_CREATED;
            }
            _AdsClient.Connect(AmsNetId.Local, port);
            if (!_AdsClient.IsConnected)
            {
                RaiseMessage(new RuleEngineMessageArgs("Failed to connect trigger client ", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_TRIGGER_CLIENT_NOT_CONNECTED));
                return RULE_ENGINE_ERROR.ERROR_TRIGGER_CLIENT_NOT_CONNECTED;
            }

            return RULE_ENGINE_ERROR.ERROR_OK;
        }


        /// <summary>
        /// For each output of each trigger node: find the module instance that contains it, find
        /// the module output with the same name, and register an ADS OnChange notification. The
        /// index group is the module id, the index offset is the output's Pid, and the length is
        /// its byte size. The first missing module, missing output or failed registration stops the
        /// loop, and notifications already added stay registered.
        /// </summary>
        private RULE_ENGINE_ERROR _StartClient()
        {
            var ret = _CreateClient(TriggerPipeline.Port);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }

            // The handler is attached before any notification is added, so no early notification
            // is missed.
            _AdsClient.AdsNotification += Client_AdsNotification;

            var cancel = CancellationToken.None;

            foreach (RuleNodeBase node in _TriggerNodes)
            {
                foreach (NodeOutput output in node.Outputs)
                {
                    var module = node.Modules.Where(a => a.ModuleInstance != null).Select(a => a.ModuleInstance).FirstOrDefault(a => a.SubMemberRecursive.Contains(output.Output));
                    if (module == null)
                    {
                        RaiseMessage(new RuleEngineMessageArgs("Module not found while adding trigger event", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND));
                        return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
                    }

                    var symbol = module.SubMemberRecursive.OfType<IModuleOutput>().FirstOrDefault(a => a.Name == output.Output.Name);
                    if (symbol == null)
                    {
                        RaiseMessage(new RuleEngineMessageArgs("Output not found while adding trigger event", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND));
                        return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;
                    }

                    uint indexGroup = module.Id;
                    uint indexOffset = symbol.Pid;
                    Int32 length = (Int32)symbol.ByteSize;

                    try
                    {
                        // The async call is waited on synchronously, and both a non-OK ADS error
                        // code and a thrown exception are reported as
                        // ERROR_TRIGGER_CLIENT_NO_NOTIFICATION_SUBSCRIPTION. The settings pass a
                        // cycle time of 1 and a max delay of 0.
                        var resAds = _AdsClient.AddDeviceNotificationAsync(indexGroup, indexOffset, length, new NotificationSettings(AdsTransMode.OnChange, 1, 0), null, cancel).GetAwaiter().GetResult();
                        if (resAds.ErrorCode != AdsErrorCode.NoError)
                        {
                            RaiseMessage(new RuleEngineMessageArgs($"Failed to add trigger client notification: '{resAds.ErrorCode}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_TRIGGER_CLIENT_NO_NOTIFICATION_SUBSCRIPTION));
                            return RULE_ENGINE_ERROR.ERROR_TRIGGER_CLIENT_NO_NOTIFICATION_SUBSCRIPTION;
                        }
                    }
                    catch (Exception e)
                    {
                        RaiseMessage(new RuleEngineMessageArgs($"Failed to add trigger client notification", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_TRIGGER_CLIENT_NO_NOTIFICATION_SUBSCRIPTION));
                        return RULE_ENGINE_ERROR.ERROR_TRIGGER_CLIENT_NO_NOTIFICATION_SUBSCRIPTION;
                    }
                }
            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }


        private void Client_AdsNotification(object sender, AdsNotificationEventArgs e)
        {
            // Only the first byte of the notified data is checked. For a BOOL output, a change to
            // TRUE (byte 1) raises the event, and a change back to FALSE (byte 0) does not.
            if (e.Data.Span[0] != 0)
            {
                TriggerTrigged?.Invoke(this, new OnTriggerEventArgs(e.TimeStamp, null));
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue in every case. Its only other effect is raising a message for
        /// each output whose module cannot be found, and only while running with at least one
        /// time-based node.
        /// </summary>
        public DateTime GetNextTriggerEvent()
        {
            if (_TriggerNodes.Any(a => a is TriggerTimebased) && _IsRunning)
            {
                foreach (RuleNodeBase node in _TriggerNodes)
                {

                    foreach (NodeOutput output in node.Outputs)
                    {
                        var module = node.Modules.Where(a => a.ModuleInstance != null).Select(a => a.ModuleInstance).FirstOrDefault(a => a.SubMemberRecursive.Contains(output.Output));
                        if (module == null)
                        {
                            RaiseMessage(new RuleEngineMessageArgs("Module not found while calculating trigger time", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND));
                        }
                    }
                }
            }
            return DateTime.MinValue;
        }

        #endregion

        #region dispose

        /// <summary>
        /// Indicates whether the object has been disposed.
        /// </summary>
        protected bool disposed = false;


        /// <summary>
        /// Implements the internal dispose code path.
        /// </summary>
        /// <param name="disposing"><c>true</c> if called from directly of dispose, <c>false</c> if called from finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The ADS client is disposed before Terminate removes the engine objects. On
                    // the finalizer path, disposing is false and no engine object is touched.
                    _AdsClient?.Dispose();
                    _AdsClient = null;

                    Terminate(true);
                }
            }

            // Set even on the finalizer path, so a later call does nothing.
            disposed = true;
        }

        /// <summary>
        /// Releases the resources of the trigger handler.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Disposal has already run, so the finalizer is suppressed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalize object.
        /// </summary>
        ~RuleTriggerHandler()
        {
            // Passes false so only the disposed flag is set and no managed engine member is
            // accessed from the finalizer thread.
            Dispose(false);
        }

        #endregion

    }
}
