/*
 * Builds, runs and tears down one measurement rule on the TwinCAT measurement engine. It turns a
 * rule configuration into input sources, a main pipeline with stages, analysis nodes, links
 * between them and MQTT loggers. _MainPipeline and _MainStage, created in _InitSpecific, must
 * exist before _CreateNodes and the logger methods use them. _CreateLogger also reads
 * _CreateEventbasedOutputStreams, which is set while inputs are created, so CreateInputs has to
 * run first. RunRule starts the sources and the pipeline, and the remove and terminate overrides
 * delete the members this rule recorded in its lists. Failures come back as RULE_ENGINE_ERROR
 * codes, most with a message through RaiseMessage, and callbacks from the pipeline and an
 * InputSourceWatcher move the rule between running, data-missing and error states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Security.AccessControl;
using System.Threading;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Communication;
using Privalix.TwinCAT.TypeSystem;
using Newtonsoft.Json;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.MQTT;
using TwinCAT.Measurement.Engine;
using ObjectState = TwinCAT.Measurement.Server.Client.ObjectState;
using IotClientFlags = TwinCAT.Analytics.StorageProvider.Communication.IotClientFlags;
using TwinCAT.Measurement.Server;
using TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;
using System.Net.NetworkInformation;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using Microsoft.VisualBasic;
using System.Runtime.InteropServices;
using System.Buffers;
using System.Transactions;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using System.Security.Cryptography.X509Certificates;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.Analytics.StorageProvider.Communication.Provider;
using System.Formats.Asn1;
using TwinCAT.IoT.Definition.Interop;
using static TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember.NodeActionMinMaxAvg;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine;

#region MeasurementViewModel
/// <summary>
/// Rule implementation that owns one main pipeline and keeps every engine member it creates in its
/// own lists or in the base lists InputSources, MqttInputSources and StorageProviderInputSources.
/// The remove and terminate overrides walk those lists, so a member created without being recorded
/// there would not be removed again.
/// </summary>
internal class MeasurementRule : RuleBase, IRuleBase
{
    #region private members

    // PIPELINE
    IPipeline _MainPipeline = null;  // This is the pipeline which will be configured from within this module
    /// <summary>
    /// Stage created with cycle time 0 in _InitSpecific. All nodes are built on it, and event-based
    /// loggers use it whenever they do not need a stage of their own cycle time.
    /// </summary>
    IStage _MainStage {  get; set; }
    /// <summary>
    /// Extra stages, one per distinct logger cycle time, created on demand by
    /// _GetOrCreateLoggerStage and removed by _RemoveLogger or _TerminateSpecific.
    /// </summary>
    List<IStage> _LoggerStages { get; set; }
    /// <summary>
    /// Builds a new list on every read, with the main stage first and then the logger stages in
    /// creation order. Changing the returned list does not change either field.
    /// </summary>
    List<IStage> _Stages
    { 
        get
        {
            var allStages = new List<IStage> { _MainStage };
            allStages.AddRange(_LoggerStages);
            return allStages;
        }
    }
    /// <summary>
    /// Every MQTT logger created by the cyclic or event-based logger methods, kept so _RemoveLogger
    /// can remove each of them from the engine.
    /// </summary>
    List<ILoggerBase> _Logger { get; set; }
    /// <summary>
    /// Triggers that gate event-based loggers. Their count also sets the sort priority of the next
    /// trigger in _CreateEventbasedLogger.
    /// </summary>
    List<ITrigger> _LoggerTrigger { get; set; }

    /// <summary>
    /// Snapshot of all modules found recursively under the main pipeline, rebuilt on each read. It
    /// is empty while no pipeline exists, so callers may use it before _InitSpecific or after
    /// termination without a null check.
    /// </summary>
    List<IModule> _Modules
    {
        get
        {
            if (_MainPipeline is not null && _MainPipeline.SubMemberRecursive.OfType<IModule>() is not null)
            {
                return [.. _MainPipeline.SubMemberRecursive.OfType<IModule>()];
            }
            else
            {
                return [];
            }
        }
    }

    /// <summary>
    /// Watches the external input sources for incoming data. Its events are subscribed once in the
    /// constructor. _ManageInputSourceWatcher starts it; it is stopped there, in the status handler
    /// when the rule is in error, and in _TerminateSpecific.
    /// </summary>
    readonly InputSourceWatcher _inputSourceWatcher;
    /// <summary>
    /// Set during CreateInputs when any input source is event-based, meaning it is flagged so or
    /// reports cycle time 0. Once it is true, _CreateLogger turns every logger that is not itself
    /// configured as event-based into an always-active event-based logger.
    /// </summary>
    bool _CreateEventbasedOutputStreams = false;

    /// <summary>
    /// Collects the engine members this rule answers for: the pipeline and everything below it,
    /// each input source, the members below external sources, and the trigger handler's members.
    /// The list is rebuilt on each read and feeds EngineObjects.
    /// </summary>
    List<IEngineMember> _EngineMember
    {
        get
        {
            List<IEngineMember> engineMembers = [];

            // Add the main pipeline and its submembers recursively
            if (_MainPipeline is not null)
            {
                engineMembers.Add(_MainPipeline);
                engineMembers.AddRange(_MainPipeline.SubMemberRecursive);
            }

            // Add input sources and their submembers recursively
            engineMembers.AddRange(InputSources);
            engineMembers.AddRange(InputSources.OfType<IExternalSource>()
                                              .SelectMany(a => a.SubMemberRecursive));

            // Add trigger and its submembers
            if (_RuleTriggerHandler is not null)
            {
                engineMembers.AddRange(_RuleTriggerHandler.EngineMember);
            }

            return engineMembers;
        }
    }

    /// <summary>
    /// Engine members that are also engine objects. _OnStateChangedSpecific reads this list to poll
    /// each object's state.
    /// </summary>
    internal List<IEngineObject> EngineObjects
    {
        get
        {
            return [.. _EngineMember
                        .OfType<IEngineObject>()
                        .ToList()];
        }
    }

    List<IEngineMember> _LoggerLinks = [];

    // INPUTS
    public List<IEngineMember> InputSources { get; private set; } = [];



    #endregion
    #region initalization
    /// <summary>
    /// Passes all arguments through to RuleBase, then creates the empty logger lists and the input
    /// source watcher. The watcher's message and status events are wired here once for the whole
    /// lifetime of the rule.
    /// </summary>
    public MeasurementRule(IRuleEngineEnvironment env,
                           TcIoTAlySPRuleConfiguration ruleConfiguration,
                           Guid pipelineId,
                           string pipelineAlias,
                           TcIoTAlySPRuleEnginePipelineConfigPayload pipelineConfig,
                           EventHandler stateHandler,
                           EventHandler<RuleEngineMessageArgs> messageHandler,
                           EventHandler<GetRuleStageEventArgs> getStageHandler)
        : base(env,
               ruleConfiguration,
               pipelineId,
               pipelineAlias,
               pipelineConfig,
               stateHandler,
               messageHandler,
               getStageHandler)
    {

        _LoggerStages = [];
        _Logger = [];
        _LoggerTrigger = [];

        _inputSourceWatcher = new InputSourceWatcher(env);
        _inputSourceWatcher.MessageEvent += OnMessage;
        _inputSourceWatcher.StatusChanged += _InputSourceWatcher_StatusChanged;
    }
    #endregion
    /// <summary>
    /// Creates the engine input sources and rule inputs in two passes over
    /// RuleConfiguration.InputSources. The first pass only obtains a live MQTT client for each
    /// source that matches a configured MQTT external source, so the time offset between several
    /// live sources can be checked before any engine source exists. The second pass creates one
    /// engine source per entry, either from such a live source or from another rule's logger whose
    /// ID matches. It then checks and registers the symbol types and adds one rule input per
    /// configured symbol. The first failure returns its error; sources created before it stay in
    /// InputSources for _RemoveInputs.
    /// </summary>
    protected override RULE_ENGINE_ERROR CreateInputs()
    {

        // saves all logger ids in a list
        List<int> loggerIds = [.. PipelineConfig.DataManagement.Rules
                       .SelectMany(a => a.Logger.Select(b => b.GetLoggerID()))];


        // save all mqttlive clients with their configuration
        List<MqttLiveClientDifference> mqttLiveStreamClientDict = [];

        // COLLECT ALL MQTT LIVE CLIENTS
        foreach (TcIoTAlySPRuleInputSource sourceConfig in RuleConfiguration.InputSources)
        {

            // Only sources that match an MQTT external source by ID get a live client here; all
            // others are handled in the second pass.
            if (PipelineConfig.DataManagement.ExternalSources.MqttData.Any(a => a.ID == sourceConfig.ID))
            {
                var mqttSource = PipelineConfig.DataManagement.ExternalSources.MqttData.FirstOrDefault(a => a.ID == sourceConfig.ID);

                // first check data
                RULE_ENGINE_ERROR error = GetMqttLiveClient(mqttSource,
                                                            false,
                                                            true,
                                                            out TcIoTBinaryStreamClient mqttLiveStreamClient,
                                                            out ASPMqttConnectionSettings brokerSettings);

                if (error != RULE_ENGINE_ERROR.ERROR_OK || brokerSettings == null)
                {
                    return error;
                }

                // Each entry keeps the live client, the source ID, the broker settings and the
                // configured cycle time. The configured cycle time is the fallback in
                // ApplyTimeCapacities when the stream description gives none.
                mqttLiveStreamClientDict.Add(new MqttLiveClientDifference(mqttLiveStreamClient, sourceConfig.ID, brokerSettings, mqttSource.CycleTime));
            }

        }



        // Reset here so the flag reflects only the sources handled by this call;
        // _CheckEventBasedSource sets it again in the second pass.
        _CreateEventbasedOutputStreams = false;
        // Time synchronisation is only considered with two or more live MQTT sources, since a
        // single source has nothing to be compared with.
        bool doSynchronization = mqttLiveStreamClientDict.Count > 1;
        if (doSynchronization)
        {
            try
            {
                if (mqttLiveStreamClientDict.Count > 0)
                {
                    // check if all from the same system
                    if (mqttLiveStreamClientDict.All(a => a.MqttClient != null && a.MqttClient.HasDescription && a.MqttClient.Description != null && a.MqttClient.Description.SystemID == mqttLiveStreamClientDict[0].MqttClient?.Description?.SystemID))
                    {
                        doSynchronization = false;
                    }
                }
            }
            catch
            {
            }
        }

        if(doSynchronization)
        {
            // Measures the sample time offset between the live sources and stores a TimeCapacity
            // on each entry. That value is passed to the engine later, when _CreateMQTTInputSource
            // builds the source.
            RULE_ENGINE_ERROR error = _CheckTimeDifference(mqttLiveStreamClientDict);

            if (error != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return error;
            }
        }


        // Second pass: each configured input source becomes one engine source. The order matters
        // for the timeline, because _CreateInput adds the Timeline rule input only once, taken
        // from the first source that gets inputs.
        foreach (TcIoTAlySPRuleInputSource sourceConfig in RuleConfiguration.InputSources)
        {
            
            IExternalSource inputSource = null;
            List<TcIoTAlySPSymbolConfiguration> symbolList = null;

            // CREATED INPUT SOURCE MQTT
            if (mqttLiveStreamClientDict.Any(a => a.SourceID == sourceConfig.ID))
            {
                // mqttSource is the pipeline's configuration of the source, looked up by ID.
                // mqttItem is the live client entry from the first pass, looked up by SourceID.
                // Both describe the same configured source.
                var mqttSource = PipelineConfig.DataManagement.ExternalSources.MqttData.FirstOrDefault(a => a.ID == sourceConfig.ID);
                MqttLiveClientDifference mqttItem = mqttLiveStreamClientDict.FirstOrDefault(a=>a.SourceID.Equals(sourceConfig.ID));

                // Passing false makes the broker settings come from mqttItem instead of the local
                // MQTT configuration.
                RULE_ENGINE_ERROR error = _CreateMQTTInputSource(mqttSource,
                                                                 false,
                                                                 mqttItem,
                                                                 out inputSource);
                if (error != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return error;
                }

                // check if event-based
                ITcIoTStream_Desc streamDescription = mqttItem?.MqttClient?.HasDescription == true ? mqttItem.MqttClient.Description : null;
                // The description is only read when the client reports one. Without it,
                // _CheckEventBasedSource receives nulls, warns and treats the source as cyclic.
                _CheckEventBasedSource(streamDescription?.IsEvtBsdStream, streamDescription?.CycleTime, mqttSource.StreamTopic);

                // Requires every configured symbol to exist in the stream's symbol info with the
                // same data type; any mismatch stops input creation.
                error = _CheckInputSymbolTypes(mqttItem.MqttClient, mqttSource.StreamTopic, mqttSource.Symbols);
                if (error != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return error;
                }

                // Loads the data types from the stream's raw symbol info into the engine, so the
                // typed inputs created below can be resolved.
                error = _RegisterTypes(mqttItem.MqttClient, mqttSource.StreamTopic);
                if (error != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return error;
                }

                symbolList = mqttSource.Symbols;

                // Reading the alias and metadata is optional. Any exception in this block is
                // reported as a warning, and input creation continues.
                try
                {
                    if (mqttItem.MqttClient.DeviceDescription != null && mqttItem.MqttClient.HasDeviceDescription)
                    {
                        // Writes the device's SystemID alias back onto the pipeline's source
                        // configuration object.
                        mqttSource.SystemIDAlias = mqttItem.MqttClient.DeviceDescription.SystemIDAlias;
                    }

                    // Metadata gathered from the device and stream descriptions. Dictionaries are
                    // copied into new instances, and fields stay unset when the matching part of a
                    // description is missing.
                    TcIoTAlySPRecordSourceMetadata metaData = new TcIoTAlySPRecordSourceMetadata();

                    if (mqttItem.MqttClient.DeviceDescription != null && mqttItem.MqttClient.HasDeviceDescription)
                    {
                        IGeoData geoData = mqttItem.MqttClient.DeviceDescription.Location;
                        if(geoData != null)
                        {
                            metaData.Address = geoData.Address;
                            metaData.Latitude = geoData.DD_Latitude;
                            metaData.Longitude = geoData.DD_Longitude;
                        }
                        Dictionary<string,string> deviceProps = mqttItem.MqttClient.DeviceDescription.DeviceProps;
                        metaData.DeviceProperties = deviceProps != null ? new Dictionary<string, string>(deviceProps) : null;
                    }

                    // Logger and stream properties exist only on descriptions that also implement
                    // ITcIoTStream_Desc2; other descriptions leave them unset.
                    ITcIoTStream_Desc2 mqttDesc = mqttItem.MqttClient.Description as ITcIoTStream_Desc2;

                    if (mqttDesc != null)
                    {
                        metaData.LoggerProperties = mqttDesc.LoggerProps != null ? new Dictionary<string, string>(mqttDesc.LoggerProps) : null;
                        metaData.StreamProperties = mqttDesc.StreamProps != null ? new Dictionary<string, string>(mqttDesc.StreamProps) : null;
                    }

                    // Cached per SystemID, so a later source with the same SystemID replaces the
                    // entry.
                    _SourceMetadataCache[mqttSource.SystemID] = metaData;

                }
                catch (Exception e)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Not able to read system alias from source: {mqttItem.SourceID}", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_GET_SYSTEM_ALIAS, e));
                }
            }

            else if (loggerIds.Any(a => a == sourceConfig.ID))
            {
                // Finds the first rule that owns a logger with this ID, then that logger. The
                // lookup succeeds because the ID came from loggerIds. The logger's topic, TcBase
                // cycle time and mapped symbols describe the source.
                TcIoTAlySPRuleLoggerConfiguration chainedLoggerConfig = PipelineConfig.DataManagement.Rules
                   .FirstOrDefault(a => a.Logger.Any(b => b.GetLoggerID() == sourceConfig.ID))
                   .Logger.FirstOrDefault(a => a.GetLoggerID() == sourceConfig.ID);

                // Every symbol mapped anywhere in the logger's input/output mappings becomes an
                // input symbol of this source.
                List<TcIoTAlySPSymbolConfiguration> symbolConfiguration = [.. chainedLoggerConfig.InputOutputMappings.Values
                                             .SelectMany(symbol => symbol)];

                TcIoTAlySPRuleStorageProviderInputSource storageProviderInputSourceCfg =  new TcIoTAlySPRuleStorageProviderInputSource()
                {
                   CycleTime = chainedLoggerConfig.CycleTimeTcBase,
                   StreamTopic = chainedLoggerConfig.Topic,
                   Symbols =  symbolConfiguration
                };

                // The input node's properties are serialized and deserialized again to turn them
                // into TcIoTAlySPHistoricalInputProperties. This requires the rule configuration
                // to contain an input node.
                TcIoTAlySPHistoricalInputProperties dataConfig = JsonConvert.DeserializeObject<TcIoTAlySPHistoricalInputProperties>(JsonConvert.SerializeObject(RuleConfiguration.Nodes.FirstOrDefault(a => a.NodeType == TcIoTAlySPNodeTypeDefinition.InputNode).NodeProperties));

                IHistoricalBinaryStreamClient client = null;

                RULE_ENGINE_ERROR error = _CreateStorageProviderInputSource(storageProviderInputSourceCfg,
                                                                            dataConfig, 
                                                                            out inputSource,
                                                                            out client);
                if (error != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return error;
                }

                // The historical client may deliver its description late, so it is polled for up
                // to 5 seconds. Without a description the source is treated as cyclic.
                TcIoTAlySPHistoricalStream_Desc description = _WaitForDescription(client) ? client.Description : null;
                _CheckEventBasedSource(description?.IsEvtBsdStream, description?.CycleTime, storageProviderInputSourceCfg.StreamTopic);

                error = _CheckInputSymbolTypes(client, storageProviderInputSourceCfg.StreamTopic, storageProviderInputSourceCfg.Symbols);
                if (error != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return error;
                }

                error = _RegisterTypes(client, storageProviderInputSourceCfg.StreamTopic);
                if (error != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return error;
                }

                symbolList = storageProviderInputSourceCfg.Symbols;
            }


            // Reached when a source matched neither a live MQTT source nor a logger ID. One such
            // source stops input creation for the whole rule.
            if (symbolList == null)
            {
                // No input
                RaiseMessage(new RuleEngineMessageArgs("No inputs found.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTS_NOT_CONFIGURED));
                return RULE_ENGINE_ERROR.ERROR_INPUTS_NOT_CONFIGURED;
            }

            // One rule input per configured symbol, each bound to the engine source created above;
            // the first failure stops the loop.
            foreach (TcIoTAlySPSymbolConfiguration symbolConfiguration in symbolList)
            {
                RULE_ENGINE_ERROR error = _CreateInput(inputSource, symbolConfiguration);
                if (error != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return error;
                }
            }
        }
       
        mqttLiveStreamClientDict.Clear();
        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    /// <summary>
    /// Polls the client every 500 ms for at most 10 rounds, 5000 ms in total, and returns as soon
    /// as a description is present. A null client returns false at once. The calling thread is
    /// blocked while waiting. After the last sleep one more check is made, so a description that
    /// arrives during the final interval is still seen.
    /// </summary>
    private static bool _WaitForDescription(IHistoricalBinaryStreamClient client)
    {
        const int pollIntervalMs = 500;
        int totalWaitms = 10 * pollIntervalMs;
        int waited = 0;
        while (waited < totalWaitms)
        {
            if (client != null && client.HasDescription && client.Description != null)
            {
                return true;
            }

            if (client == null)
            {
                return false;
            }

            System.Threading.Thread.Sleep(pollIntervalMs);
            waited += pollIntervalMs;
        }

        return client != null && client.HasDescription && client.Description != null;
    }

    /// <summary>
    /// Decides whether one source is event-based and, if so, sets _CreateEventbasedOutputStreams
    /// for the whole rule. The flag is not cleared here, so one event-based source among several
    /// makes the rule record event-based. A missing flag or cycle time only produces a warning.
    /// </summary>
    private void _CheckEventBasedSource(bool? isEvtBsdStream, long? cycleTime, string sourceTopic)
    {
        if(isEvtBsdStream == null || cycleTime == null)
        {
            RaiseMessage(new RuleEngineMessageArgs("Input source '" + sourceTopic + "': no stream description available, the source cannot be checked for event-based data. It is treated as cyclic.", RuleEngineMessageType.Warning));
            return;
        }

        if (_IsEventBased(isEvtBsdStream.Value, cycleTime.Value))
        {
            _CreateEventbasedOutputStreams = true;
        }
    }

    /// <summary>
    /// Requests one sample from every cyclic live source in parallel, each with 5000 as the timeout
    /// argument, and then waits for all of them. Event-based sources are left out, and when every
    /// source is event-based nothing is checked and ERROR_OK is returned. Any missing result, or a
    /// receive time or sample time equal to DateTime.MinValue, fails with
    /// ERROR_INPUTSOURCE_NO_SAMPLE_RECEIVED.
    /// </summary>
    private RULE_ENGINE_ERROR _CheckTimeDifference(List<MqttLiveClientDifference> sourceList)
    {
        List<Task<MqttLiveClientDifference>> getSamplesTasks = [];


        // Request a sample
        foreach (MqttLiveClientDifference source in sourceList)
        {
            if (!_IsEventBasedSource(source))
            {
                var samplesReceiver = new BinaryStreamClientSampleReceiver();
                getSamplesTasks.Add(samplesReceiver.RequestSampleAsync(source, 5000));
            }
        }

        if (getSamplesTasks.Count == 0)
        {
            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        // GetResult blocks until each request finishes. The results keep the order in which the
        // requests were made.
        List<MqttLiveClientDifference> sources = [.. getSamplesTasks.Select((Task<MqttLiveClientDifference> t) => t.GetAwaiter().GetResult())];

        // Check if samples received from all sources
        if (sources.Any(a => a == null || a.Samples?.ReceiveTime == DateTime.MinValue || a.Samples?.SampleTimestamp == DateTime.MinValue))
        {
            RaiseMessage(new RuleEngineMessageArgs("Did not receive samples of all sources.",
                         RuleEngineMessageType.Error,
                         RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NO_SAMPLE_RECEIVED));
            return RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NO_SAMPLE_RECEIVED;
        }

        // Normalize the latest received time among all devices. It might differ by ms since they sequently send samples
        DateTime latestReceiveTime = sources.Max(o => o.Samples.ReceiveTime);

        // normalize timestamps
        foreach (var item in sources)
        {
            TimeSpan offset = latestReceiveTime - item.Samples.ReceiveTime;
            item.Samples.ReceiveTime = latestReceiveTime;
            item.Samples.SampleTimestamp += offset;
        }

        return ApplyTimeCapacities(sources);
    }

    /// <summary>
    /// Computes and assigns each source's <see cref="MqttLiveClientDifference.TimeCapacity"/> from
    /// its deviation against the source with the highest timestamp.
    /// </summary>
    internal RULE_ENGINE_ERROR ApplyTimeCapacities(List<MqttLiveClientDifference> sourceResults)
    {
        // The newest sample timestamp is the reference. Each source's deviation is its absolute
        // distance from it, so the newest source gets 0 ms.
        DateTime maxTime = sourceResults.Max((MqttLiveClientDifference o) => o.Samples.SampleTimestamp);

        foreach (MqttLiveClientDifference source in sourceResults)
        {
            double timeDiffMs = Math.Abs((maxTime - source.Samples.SampleTimestamp).TotalMilliseconds);

            // The cycle time comes from the stream description when it is positive, otherwise from
            // the configured value. Both are in 100 ns units: multiplying by 100 gives ns and
            // dividing by 1e6 gives ms, e.g. 100000 becomes 10 ms.
            double streamCycleTimeMs = (source.MqttClient?.HasDescription == true && source.MqttClient.Description.CycleTime > 0)
                ? source.MqttClient.Description.CycleTime
                : source.ConfiguredCycleTimeTcBase;

            double cycleTimeMs = streamCycleTimeMs * 100d / 1e6;

            // CycleTimeReconciler decides from the deviation, the cycle time and the constant 14
            // whether the deviation can be bridged and how large the capacity is. One source that
            // cannot be bridged fails the whole rule; sources handled before it keep the capacity
            // already set.
            if (!CycleTimeReconciler.TryGetTimeCapacityMs(timeDiffMs, cycleTimeMs, 14u, out double capacityMs))
            {
                RaiseMessage(new RuleEngineMessageArgs(
                    "Time of input sources differs too much. Please use one rule per input source or time-synchronise the data sources.",
                    RuleEngineMessageType.Error,
                    RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_TIME_DIFFERNECE));
                return RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_TIME_DIFFERNECE;
            }

            // Stored as a TimeSpan. It is rounded up to whole milliseconds when the engine source
            // is configured.
            source.TimeCapacity = TimeSpan.FromMilliseconds(capacityMs);
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    /// <summary>
    /// Counts a source as cyclic unless its client has a description that marks it event-based. A
    /// missing client or description also counts as cyclic.
    /// </summary>
    private static bool _IsEventBasedSource(MqttLiveClientDifference source)
    {
        if (source?.MqttClient == null || !source.MqttClient.HasDescription)
        {
            return false;
        }

        ITcIoTStream_Desc description = source.MqttClient.Description;
        return _IsEventBased(description.IsEvtBsdStream, description.CycleTime);
    }

    /// <summary>
    /// Event-based means the stream is flagged so or reports a cycle time of 0.
    /// </summary>
    private static bool _IsEventBased(bool isEvtBsdStream, long cycleTime)
    {
        return isEvtBsdStream || cycleTime == 0;
    }

    /// <summary>
    /// Creates one engine MQTT input source for a configured live source. Broker settings come from
    /// mqttItem unless useLocalMqtt is set, in which case LocalMqttConfig is used. The topic, the
    /// cycle time in ns, the system ID and the TimeCapacity from synchronisation all go into the
    /// engine configuration. On success the source is added to InputSources and its configuration
    /// to MqttInputSources; on failure mqttInputSource stays null and an error is returned.
    /// </summary>
    private RULE_ENGINE_ERROR _CreateMQTTInputSource(TcIoTAlySPRuleMqttInputSource config,
                                                     bool useLocalMqtt,
                                                     MqttLiveClientDifference mqttItem,
                                                     out IExternalSource  mqttInputSource)
    {
        string topic = config.StreamTopic;
        Guid systemID =  config.SystemID;
        // config.CycleTime is in 100 ns units. For example, 100000 gives 10,000,000 ns, which is a
        // 10 ms cycle.
        long cycleTime = (long)config.CycleTime * 100L; // cycle time must be in nanosec

        mqttInputSource = null;

        // configure connection to broker
        Mqtt mqttConfig = new Mqtt();

        if (!useLocalMqtt)
        {
            #region host mqtt
            // configuration for host mqtt
            mqttConfig.Host = mqttItem.BrokerSettings.Broker;
            mqttConfig.TcpPort = (uint)mqttItem.BrokerSettings.BrokerPort;
            mqttConfig.UserName = mqttItem.BrokerSettings.UserID;
            mqttConfig.UserPwd = mqttItem.BrokerSettings.Password;

            // A TLS configuration is assigned in every case. Certificates, key and peer
            // verification are only filled in when the broker settings use certificates.
            TlsConfig tlsConfig = new TlsConfig();

            if (mqttItem.BrokerSettings.WithCertificates)
            {
                tlsConfig.CaFile = mqttItem.BrokerSettings.CA_Certificate;
                tlsConfig.CertFile = mqttItem.BrokerSettings.Cert_Certificate;
                tlsConfig.KeyFile = mqttItem.BrokerSettings.Key_Certificate;
                tlsConfig.KeyPwd = mqttItem.BrokerSettings.Key_Pwd;
                tlsConfig.TlsFlags = TlsFlags.PeerVerificationActive;
            }

            mqttConfig.Tls = tlsConfig;
            mqttConfig.KeepAlive = 60000;
            // Each source gets a fresh random client ID, so no two sources present the same ID to
            // the broker.
            mqttConfig.ClientId = Guid.NewGuid().ToString();
            #endregion
        }
        else
        {
            #region local mqtt
            // configuration for local mqtt
            mqttConfig = LocalMqttConfig;
            #endregion
        }

        mqttConfig.Topic = topic;

        // When CycleTimeReconciler finds that the stream description's cycle time should replace
        // the configured one, the reported value wins. It is written back into the configuration
        // object, the ns cycle time is recomputed, and a warning gives both values in ms.
        TcIoTBinaryStreamClient client = mqttItem?.MqttClient;
        if (client != null
            && client.HasDescription
            && client.Description != null
            && CycleTimeReconciler.TryGetCorrectedCycleTime(config.CycleTime, client.Description.CycleTime, client.Description.IsEvtBsdStream, out ulong correctedCycleTime))
        {
            double configuredMs = config.CycleTime * 100d / 1e6;
            double actualMs = correctedCycleTime * 100d / 1e6;

            RaiseMessage(new RuleEngineMessageArgs(
                $"MQTT input source '{mqttConfig.Host}:{mqttConfig.TcpPort}:{topic}': the configured cycle time ({configuredMs} ms) " +
                $"does not match the actual cycle time of the source ({actualMs} ms). The actual cycle time is used instead.",
                RuleEngineMessageType.Warning));

            config.CycleTime = correctedCycleTime;
            cycleTime = (long)config.CycleTime * 100L;
        }

        // Flag value 2 is only sent when the measurement core version is at least the minimum
        // defined in RuleEngineConstants; older cores get 0.
        uint DIMqttFlags = Env.MeasurementCoreVersion >= RuleEngineConstants.MqttInputSourceRemainDataContextsMinCoreVersion
            ? 2u   // inside trigger flag: remain data contexts (prevents creation of automatic data context when taken data for running rule is older than first sample)
            : 0u;  // Default
        uint DIBackoff = 10000;     // ms
        uint DIMqttClientOid = 0;   // OID of client (<= 0 --> no Oid on a client, client always absolute, slave --> flags to absolute)

        InputSourceConfig_MQTT inputSourceConfig = new InputSourceConfig_MQTT(cycleTime,       // Cycle (ns)Cycle Time Source in nano seconds (e.g. 10000000 for 10 Hz)
                                                                              mqttConfig,      // MQTT connection settings
                                                                              DIMqttFlags,     // Flags
                                                                              DIBackoff,       // Backoff time (ms)
                                                                              DIMqttClientOid, // Oid (not used)
                                                                              systemID);       // SystemID
        // Math.Ceiling keeps a fractional capacity from being cut down, e.g. 12.3 ms becomes 13.
        inputSourceConfig.TimeCapacity = (uint)Math.Ceiling(mqttItem.TimeCapacity.TotalMilliseconds);

        try
        {
            // A thrown exception is only reported here. The null check below then returns
            // ERROR_INPUTSOURCE_NOT_CREATED.
            mqttInputSource = Env.Engine.CreateInputSource(inputSourceConfig, true);
        }
        catch (Exception e)
        {
            RaiseMessage(new RuleEngineMessageArgs($"Failed to add input source '{mqttConfig.Host}:{mqttConfig.TcpPort}:{mqttConfig.Topic}'",RuleEngineMessageType.Error,RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_CREATED, e));
        }

        if (mqttInputSource == null)
        {
            RaiseMessage(new RuleEngineMessageArgs($"Input source '{mqttConfig.Host}:{mqttConfig.TcpPort}:{mqttConfig.Topic}' not created", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_CREATED));
            return RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_CREATED;
        }


        InputSources.Add(mqttInputSource);  // save input source for removing when terminating
        MqttInputSources.Add(config);       // save input configs

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    /// <summary>
    /// Creates a storage-provider input source that replays another logger's recording. It asks the
    /// rule environment, through GetHistoricalInputSourceConfig, for the engine source
    /// configuration and connection data. It then opens a chain of three connections: MQTT, a
    /// provider instance client, and a historical binary stream client, which is returned for the
    /// symbol checks. Any failing link in the chain returns ERROR_NO_CLIENT_FOUND with
    /// aspInputSource null. On success the source is added to InputSources and a
    /// StorageProviderInputSource is kept in StorageProviderInputSources.
    /// </summary>
    private RULE_ENGINE_ERROR _CreateStorageProviderInputSource(TcIoTAlySPRuleStorageProviderInputSource config,
                                                                TcIoTAlySPHistoricalInputProperties dataConfig,
                                                                out IExternalSource aspInputSource,
                                                                out IHistoricalBinaryStreamClient client)
    {

        // The rule's full ID, with ':' replaced by '/', prefixes the logger topic; e.g. full ID
        // 'P:R' and topic 'Log' give 'P/R/Log'.
        string topic = FullRuleID.Replace(':', '/') + "/" + config.StreamTopic;

        // configure connection to broker
        Mqtt brokerConfig = LocalMqttConfig;

        var ruleStorageProviderInputSource = new StorageProviderInputSource(config, dataConfig, null, topic);

        client = null;

        // create command to request samples
        GetHistoricalInputSourceConfigEventArgs args = new GetHistoricalInputSourceConfigEventArgs()
        {
            Command = ruleStorageProviderInputSource.CreateHistoricalDataCmd()
        };

        // The handler fills args from the command built above: engine source configuration, system
        // ID, alias, MQTT settings and recording identifiers. Any error other than ERROR_OK is
        // returned unchanged, with both out values null.
        RULE_ENGINE_ERROR error = GetHistoricalInputSourceConfig(this, args);
        aspInputSource = null;

        if (error == RULE_ENGINE_ERROR.ERROR_OK)
        {
            // The engine configuration gives the cycle time in ns, while the rule configuration
            // keeps 100 ns units, hence the division by 100: 10,000,000 ns becomes 100000. This
            // stored value later feeds _EnforceMinimumLoggerCycleTime.
            InputSourceConfig_StorageProviderSlave aspConfig = args.ASPSourceConfig;

            // update cycle time
            config.CycleTime = (ulong)(aspConfig.CycleTime / 100L);

            config.SystemID  = args.SystemID;
            config.SystemIDAlias = args.SystemIDAlias ?? string.Empty;

            try
            {
                // A separate MQTT connection built from the settings the handler returned. It
                // carries the instance client created next.
                TcIoTCommunication_MQTT mqttForProvider = new TcIoTCommunication_MQTT(args.MqttConnectionSettings);
                mqttForProvider.Connect();

                if (!mqttForProvider.Connected)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Could not connect to broker for Historical Stream '{args.RecordingID}'.'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND));
                    return RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND;
                }
                // first is to receive any information about the used storage settings from the storage
                ITcAlyStorageProviderInstanceClient instanceClient = TcAlyStorageProviderInstanceProvider.GetProviderInstanceClient(args.ClientFactory,
                                                                                                                                      mqttForProvider,
                                                                                                                                      args.MainProviderTopic,
                                                                                                                                      args.ProviderGuid,
                                                                                                                                      IotClientFlags.AddDescNotification 
                                                                                                                                      | IotClientFlags.HeartbeatSubscription
                                                                                                                                      | IotClientFlags.MetaData
                                                                                                                                      | IotClientFlags.RequestDataSegment);

                // The instance client must be connected before it creates the historical stream
                // client for this recording.
                instanceClient.Connect();

                if (!instanceClient.Connected)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Could not connect instance client to broker for Historical Stream '{args.RecordingID}'.'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND));
                    return RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND;
                }

                // The stream topic is assembled from the instance's main topic, the storage
                // provider name, the provider GUID, the historical sub-topic, and 'Stream_'
                // followed by the recording ID.
                client = instanceClient.CreateHistoricalBinaryStreamClient(instanceClient.MainTopic + TcAlyStorageProviderInstanceClient.StorageProviderName + "/" + instanceClient.ProviderGuid.ToString() + TcIoTStreamClient.TOPIC_SEPERATOR + StorageProviderInstanceTopics.Historical + "/Stream_" + args.RecordingID + TcIoTStreamClient.TOPIC_SEPERATOR, IotClientFlags.AddSymbolInfoNotification);

                if (!client.Connected)
                {
                    client.Connect();
                }

                if (!client.Connected)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Could not connect historical binary stream client to broker for Historical Stream '{args.RecordingID}'.'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND));
                    return RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND;
                }
            }
            catch (Exception)
            {
                // Any exception in the connection chain, including from the constructors, ends
                // here and is reported as ERROR_NO_CLIENT_FOUND.
                RaiseMessage(new RuleEngineMessageArgs($"Could not find client guid for Historical Stream '{args.RecordingID}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND));
                return RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND;
            }

            try
            {
                // A creation exception is reported and recorded in error. The null check below
                // returns ERROR_INPUTSOURCE_NOT_CREATED.
                aspInputSource = Env.Engine.CreateInputSource(aspConfig, true);
            }
            catch (Exception e)
            {
                error = RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_CREATED;
                RaiseMessage(new RuleEngineMessageArgs($"Failed to add input source '{brokerConfig.Host}:{brokerConfig.TcpPort}:{brokerConfig.Topic}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_CREATED, e));
            }

            if (aspInputSource == null)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Input source '{brokerConfig.Host}:{brokerConfig.TcpPort}:{brokerConfig.Topic}' not created", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_CREATED));
                return RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_CREATED;
            }

            InputSources.Add(aspInputSource);
            // The StorageProviderInputSource keeps the engine source, the storage GUID and the
            // requested start and end time, and it is the entry _RemoveInputs matches by
            // InputSource.
            ruleStorageProviderInputSource.InputSource = aspInputSource;
            ruleStorageProviderInputSource.StorageGuid = args.StorageGuid;
            ruleStorageProviderInputSource.LastStartTimeStamp = args.Command.StartTimestamp;
            ruleStorageProviderInputSource.LastEndTimeStamp = args.Command.EndTimestamp;
            StorageProviderInputSources.Add(ruleStorageProviderInputSource);       // save input configs

            return RULE_ENGINE_ERROR.ERROR_OK;
        }


        return error;

    }


    /// <summary>
    /// Feeds outputs of another rule into this rule. The other rule is fetched through
    /// OnGetOtherRuleStageEvent by its full ID, and each requested symbol must be one of its
    /// Outputs, otherwise the method fails. All symbols share one result-handler input source,
    /// created once on the other rule's main stage with a placeholder size of 1. Each link adds one
    /// handler input, which becomes a rule input, and the handler's Timeline input is added once.
    /// </summary>
    private RULE_ENGINE_ERROR _CreateResultInputSource(TcIoTAlySPRuleInputSourceConfiguration parentRuleConfig)
    {
        GetRuleStageEventArgs args = new GetRuleStageEventArgs(RuleEngineConstants.ToRuleFullID(Pipeline, parentRuleConfig.SourceRuleID));
        OnGetOtherRuleStageEvent(this,args);
        MeasurementRule parentRule = args.Rule;
        if (parentRule is not null)
        {
            // get output of parent rule
            foreach (var symbol in parentRuleConfig.Symbols)
            {
                if (parentRule.Outputs.Exists((NodeOutput a) => a.ID == symbol.SymbolID))
                {
                    // Reuses the first result handler already among InputSources. A new one is
                    // only created when none exists.
                    IEnumerable<IResultHandler> enumalbleInputSources = InputSources.OfType<IResultHandler>();
                    IResultHandler resultHandlerInputSource = enumalbleInputSources?.FirstOrDefault();

                    if (InputSources.Contains(resultHandlerInputSource) == false)
                    {
                        // create one format placeholder and make it static
                        const uint MAX_RESULTPLACEHOLDER_SIZE = 1;
                        resultHandlerInputSource = parentRule._MainStage.CreateResultHandler(MAX_RESULTPLACEHOLDER_SIZE);
                        InputSources.Add(resultHandlerInputSource);
                    }

                    var output = parentRule.Outputs.FirstOrDefault(a => a.ID == symbol.SymbolID);
      
                    if(output != null)
                    {
                        RULE_ENGINE_ERROR error = RULE_ENGINE_ERROR.ERROR_OK;
                        // Linking the other rule's output to the handler creates a new handler
                        // input, which is why the last handler input is taken next.
                        error = CreateEngineLink(output.Output, resultHandlerInputSource, _MainPipeline);

                        if (error != RULE_ENGINE_ERROR.ERROR_OK)
                        {
                            return error;
                        }


                        IResultHandlerInput resultsHandlerInputItem = resultHandlerInputSource.Inputs.LastOrDefault();

                        if (resultsHandlerInputItem == null || error != RULE_ENGINE_ERROR.ERROR_OK)
                        {
                            // Was not created
                            RaiseMessage(new RuleEngineMessageArgs($"Input '{symbol.VarName}'of result-source '{resultHandlerInputSource.Name}' not found.", RuleEngineMessageType.Error));
                            return RULE_ENGINE_ERROR.ERROR_NO_RESULT_INPUTSOURCE_FOUND;
                        }

                        Inputs.Add(new RuleInput(symbol, resultsHandlerInputItem));

                        // Check the timeline
                        if (resultHandlerInputSource.Inputs.Any(a => a.Name.EndsWith("Timeline")))
                        {
                            var inputTimeLine = resultHandlerInputSource.Inputs.FirstOrDefault(a => a.Name.EndsWith("Timeline"));

                            if (Inputs.Exists(a => a.Input.Name == inputTimeLine.Name) == false)
                            {
                                // get correct name
                                TcIoTAlySPSymbolConfiguration inputSymbolConfig = new TcIoTAlySPSymbolConfiguration
                                {
                                    VarName = "Timeline",
                                    SymbolID = RuleEngineConstants.ModuleInputNames.Timeline,
                                    VarType = "LREAL"
                                };

                                Inputs.Add(new RuleInput(inputSymbolConfig, inputTimeLine));
                            }
                        }

                    }
                }
                else
                {
                    OnMessage(this, new RuleEngineMessageArgs("Input of Parent Rule '" + FullRuleID + "' not found.", RuleEngineMessageType.Error));

                    return RULE_ENGINE_ERROR.ERROR_NO_RESULT_INPUTSOURCE_FOUND;
                }
            }
        }
        else
        {
            RaiseMessage(new RuleEngineMessageArgs($"Could not add rule input-source: {parentRuleConfig}", RuleEngineMessageType.Error));

            return RULE_ENGINE_ERROR.ERROR_NO_RESULT_INPUTSOURCE_FOUND;
        }

        return RULE_ENGINE_ERROR.ERROR_OK;

    }

    /// <summary>
    /// Creates one engine input on the source for a symbol and records it as a rule input. The
    /// engine input is named by the short name unless withFullName is set, and the group is left
    /// empty. The first successful call in a rule also adds the source's 'Timeline' input as the
    /// rule input with the fixed Timeline ID and type LREAL, so later sources never replace it. A
    /// source without a 'Timeline' input fails with ERROR_INPUT_NOT_CREATED.
    /// </summary>
    private RULE_ENGINE_ERROR _CreateInput(IExternalSource inputSource, TcIoTAlySPSymbolConfiguration inputSymbolConfig,  bool withFullName = false)
    {
        string varName = inputSymbolConfig.VarShortName;
        if(withFullName)
        {
            varName = inputSymbolConfig.VarName;
        }

        string varType =  inputSymbolConfig.VarType;
        string varGroup = "";

        InputConfiguration_Base inputConfig = new InputConfiguration_Base(varName, varType, varGroup);

        IExternalInput input = inputSource.CreateInput(inputConfig);

        if (input == null)
        {
            RaiseMessage(new RuleEngineMessageArgs("Input could not be created '" + inputSymbolConfig.VarName + "'", RuleEngineMessageType.Error,  RULE_ENGINE_ERROR.ERROR_INPUT_NOT_CREATED));
            return RULE_ENGINE_ERROR.ERROR_INPUT_NOT_CREATED;
        }


        Inputs.Add(new RuleInput(inputSymbolConfig, input));

        // Input Timeline of input source will be used

        if (!Inputs.Exists((RuleInput a) => a.ID == RuleEngineConstants.ModuleInputNames.Timeline))
        {
            IExternalInput inputTimeLine = inputSource.Inputs.FirstOrDefault((IExternalInput a) => a.Name == "Timeline");

            if (inputTimeLine == null)
            {
                OnMessage(this, new RuleEngineMessageArgs("Input Timeline not found.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUT_NOT_CREATED));
                return RULE_ENGINE_ERROR.ERROR_INPUT_NOT_CREATED;
            }

            // get correct name
            TcIoTAlySPSymbolConfiguration inputSymbolConfigTimeline = new TcIoTAlySPSymbolConfiguration
            {
                VarName = "Timeline",
                SymbolID= RuleEngineConstants.ModuleInputNames.Timeline,
                VarType = "LREAL"
            };

            Inputs.Add(new RuleInput(inputSymbolConfigTimeline, inputTimeLine));
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    /// <summary>
    /// Waits up to 3 s for the stream's symbol info, flattens the whole symbol tree, and requires
    /// every configured symbol to appear by short name with an identical data type string. Matching
    /// ignores the position in the tree, so the first symbol anywhere with that name is used. A
    /// missing client, symbol info or symbol, or a type mismatch, stops at the first problem with
    /// its own error code.
    /// </summary>
    private RULE_ENGINE_ERROR _CheckInputSymbolTypes(TcIoTBinaryStreamClient client, string sourceTopic, List<TcIoTAlySPSymbolConfiguration> inputSymbols)
    {
        if (client != null)
        {
            TcIoTStream_Symbols tcIoTStream_Symbols = client.GetSymbolInfo(TimeSpan.FromSeconds(3.0), default(CancellationToken));
            if (tcIoTStream_Symbols != null && tcIoTStream_Symbols.Symbols != null)
            {
                List<TcIoTSymbol> subSymbols = [];
                foreach (TcIoTSymbol symbol in tcIoTStream_Symbols.Symbols)
                {
                    subSymbols.AddRange(GetSymbolsRecursive(symbol));
                }

                foreach (TcIoTAlySPSymbolConfiguration inputSymbol in inputSymbols)
                {
                    TcIoTSymbol tcIoTSymbol = subSymbols.FirstOrDefault((TcIoTSymbol a) => a.Name == inputSymbol.VarShortName);
                    if (tcIoTSymbol == null)
                    {
                        RaiseMessage(new RuleEngineMessageArgs($"Symbol '{inputSymbol.VarName}' not found'{inputSymbol.VarType}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUT_SYMBOL_NOT_FOUND));
                        return RULE_ENGINE_ERROR.ERROR_INPUT_SYMBOL_NOT_FOUND;
                    }

                    if (tcIoTSymbol.DataType != inputSymbol.VarType)
                    {
                        RaiseMessage(new RuleEngineMessageArgs($"Type of symbol '{inputSymbol.VarName}' does not match. Received '{tcIoTSymbol.DataType}', expected '{inputSymbol.VarType}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUT_TYPE_NOT_MATCH));
                        return RULE_ENGINE_ERROR.ERROR_INPUT_TYPE_NOT_MATCH;
                    }
                }
            }
            else
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not check types of stream " + sourceTopic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_SYMBOLINFO_FOUND));
                return RULE_ENGINE_ERROR.ERROR_NO_SYMBOLINFO_FOUND;
            }
        }
        else
        {
            RaiseMessage(new RuleEngineMessageArgs("Could not check types of stream " + sourceTopic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND));
            return RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND;
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    /// <summary>
    /// Depth-first walk that yields the symbol itself, then each nested sub-symbol in order.
    /// </summary>
    private IEnumerable<TcIoTSymbol> GetSymbolsRecursive(TcIoTSymbol symbol)
    {
        yield return symbol;

        foreach (TcIoTSymbol sub in symbol.SubSymbols)
        {
            foreach (TcIoTSymbol s in GetSymbolsRecursive(sub))
            {
                yield return s;
            }
        }
    }

    /// <summary>
    /// Registers the types of a live stream from the client's raw symbol info. In CreateInputs the
    /// symbol info has already been requested by _CheckInputSymbolTypes. A client without symbol
    /// info fails with ERROR_NO_SYMBOLINFO_FOUND, and a null client fails with
    /// ERROR_NO_CLIENT_FOUND.
    /// </summary>
    private RULE_ENGINE_ERROR _RegisterTypes(TcIoTBinaryStreamClient client, string sourceTopic)
    {
        if (client != null)
        {
            if (client.HasSymbolInfo)
            {
                return _RegisterTypes(client.SymbolInfo.RawData, sourceTopic);
            }
            else
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not find symbolinfo " + sourceTopic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_SYMBOLINFO_FOUND));
                return RULE_ENGINE_ERROR.ERROR_NO_SYMBOLINFO_FOUND;
            }
        }

        RaiseMessage(new RuleEngineMessageArgs("Could not find client " + sourceTopic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND));
        return RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND;
    }

    /// <summary>
    /// Historical counterpart of the live check. It waits up to 3 s for symbol info, looks each
    /// short name up with FindSymbol (second argument false) and compares the data type strings.
    /// The error codes match the live variant.
    /// </summary>
    private RULE_ENGINE_ERROR _CheckInputSymbolTypes(IHistoricalBinaryStreamClient client, string sourceTopic, List<TcIoTAlySPSymbolConfiguration> inputSymbols)
    {
        if (client != null)
        {
            if (client.GetSymbolInfo(TimeSpan.FromSeconds(3.0)) != null)
            {
                foreach (TcIoTAlySPSymbolConfiguration inputSymbol in inputSymbols)
                {
                    var tcIoTSymbol = client.SymbolInfo.Symbols.FindSymbol(inputSymbol.VarShortName, false);

                    if (tcIoTSymbol == null)
                    {
                        RaiseMessage(new RuleEngineMessageArgs($"Symbol '{inputSymbol.VarName}' not found'{inputSymbol.VarType}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUT_SYMBOL_NOT_FOUND));
                        return RULE_ENGINE_ERROR.ERROR_INPUT_SYMBOL_NOT_FOUND;
                    }

                    if (tcIoTSymbol.DataType != inputSymbol.VarType)
                    {
                        RaiseMessage(new RuleEngineMessageArgs($"Type of symbol '{inputSymbol.VarName}' does not match. Received '{tcIoTSymbol.DataType}', expected '{inputSymbol.VarType}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUT_TYPE_NOT_MATCH));
                        return RULE_ENGINE_ERROR.ERROR_INPUT_TYPE_NOT_MATCH;
                    }
                }
            }
            else
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not check types of stream " + sourceTopic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_SYMBOLINFO_FOUND));
                return RULE_ENGINE_ERROR.ERROR_NO_SYMBOLINFO_FOUND;
            }
        }
        else
        {
            RaiseMessage(new RuleEngineMessageArgs("Could not check types of stream " + sourceTopic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND));
            return RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND;
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    /// <summary>
    /// Historical counterpart of the live type registration, with the same checks and error codes.
    /// </summary>
    private RULE_ENGINE_ERROR _RegisterTypes(IHistoricalBinaryStreamClient client, string sourceTopic)
    {
        if (client != null)
        {
            if (client.HasSymbolInfo)
            {                
                return _RegisterTypes(client.SymbolInfo.RawData, sourceTopic);                
            }
            else
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not find symbolinfo " + sourceTopic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_SYMBOLINFO_FOUND));
                return RULE_ENGINE_ERROR.ERROR_NO_SYMBOLINFO_FOUND;
            }
        }

        RaiseMessage(new RuleEngineMessageArgs("Could not find client " + sourceTopic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND));
        return RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND;
    }
    /// <summary>
    /// Hands the raw symbol info to the engine. A return value of 0 yields
    /// ERROR_ENGINE_TYPES_NOT_ADDED without a message, and an exception yields the same code with a
    /// message.
    /// </summary>
    private RULE_ENGINE_ERROR _RegisterTypes(byte[] symbolInfoRawData, string sourceTopic)
    {
        RULE_ENGINE_ERROR ret = RULE_ENGINE_ERROR.ERROR_OK;

        try
        {
            if (Env.Engine.LoadTypesFromAdsSymbolInfo(symbolInfoRawData) == 0)
            {
                ret = RULE_ENGINE_ERROR.ERROR_ENGINE_TYPES_NOT_ADDED;
            }
        }
        catch (Exception)
        {
            ret = RULE_ENGINE_ERROR.ERROR_ENGINE_TYPES_NOT_ADDED;
            RaiseMessage(new RuleEngineMessageArgs("Could not add types of stream " + sourceTopic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_ENGINE_TYPES_NOT_ADDED));
        }
        return ret;
    }
       
    /// <summary>
    /// Stops and deletes every external input source together with its inputs, then the input
    /// mapping entries of the main pipeline. A source is only deleted when it is neither running
    /// nor used after CleanReferences; otherwise it stays in InputSources for a later attempt. The
    /// method continues after every failure and returns the last error set, or ERROR_OK.
    /// </summary>
    protected override RULE_ENGINE_ERROR _RemoveInputs()
    {
        RULE_ENGINE_ERROR returnError = RULE_ENGINE_ERROR.ERROR_OK;

        // Clear Measurement Inputs
        Inputs.Clear();

        // Iterates over a copy, because successful removals take the source out of InputSources
        // inside the loop.
        foreach (IExternalSource inputSource in InputSources.OfType<IExternalSource>().ToList())
        {
            // Stop the source
            if(inputSource.IsRunning)
            {
                // A stop failure is recorded, but the removal of this source is still attempted.
                RULE_ENGINE_ERROR  error = StopEngineSource(inputSource);

                if(error != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not stop input source", RuleEngineMessageType.Error, error));
                    returnError = error;
                }
            }
           
            inputSource.CleanReferences();

            // After CleanReferences, a source that is still running or still used is reported and
            // left in place. When both checks apply, the later one sets the returned code.
            if (inputSource.IsRunning)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Could not remove inputSource {inputSource}. InputSource still running", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_REMOVED));
                returnError = RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_STILL_RUNNING;
            }

            if (inputSource.IsUsed)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Could not remove inputSource {inputSource}. InputSource still used", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_REMOVED));
                returnError = RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_STILL_USED;
            }

            if (!inputSource.IsRunning && !inputSource.IsUsed)
            {
                // Inputs are removed before their source. A failed input removal is reported but
                // does not stop the removal of the source itself.
                foreach (var input in inputSource.Inputs.ToList())
                {
                    if (RemoveEngineMember(input) != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        RaiseMessage(new RuleEngineMessageArgs($"Could not remove input {input} while clearing", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_REMOVED));
                        returnError = RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_REMOVED;
                    }
                }
                
                // Remove Inputsource
                if (RemoveEngineMember(inputSource) != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Could not remove inputSource {inputSource} while clearing", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_REMOVED));
                    returnError = RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_REMOVED;
                }
                else
                {
                    // The source is taken out of the bookkeeping lists only after its engine
                    // removal succeeded.
                    InputSources.Remove(inputSource);
                    MqttInputSources.Remove(MqttInputSources.FirstOrDefault(a => a == inputSource));
                    StorageProviderInputSources.Remove(StorageProviderInputSources.FirstOrDefault(a => a.InputSource == inputSource));
                }
            }
        }

        // Remove the inputs from the pipline mapping


        if (_MainPipeline?.InputMapping?.Inputs != null)
        {
            // Copied before iterating, because each removal changes the pipeline's input mapping.
            foreach (var pipelineInput in _MainPipeline?.InputMapping?.Inputs?.ToList())
            {
                if (RemoveEngineMember(pipelineInput) != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Could not remove inputs from pipeline while clearing", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_INPUTSOURCE_NOT_REMOVED));
                    returnError = RULE_ENGINE_ERROR.ERROR_PIPELINE_INPUTS_NOT_REMOVED;
                }
            }
        }
        return returnError;
    }
    /// <summary>
    /// Connects every node input to its data source. For each input it first looks for a parent
    /// node's output with the same symbol ID through _GetParentOutputVariable, and otherwise falls
    /// back to the rule input with that ID; with neither, link creation fails. Output nodes only
    /// record the variable through SetOutputVariable, while all other nodes get an engine link on
    /// the main pipeline. After its inputs, a condition node also links its ConditionResult output
    /// to the enable-execution input of each non-output child.
    /// </summary>
    protected override RULE_ENGINE_ERROR _CreateLinks()
    {
        foreach (RuleNodeBase ruleNode in _RuleNodes)
        {
            foreach (NodeInput nodeInput in ruleNode.Inputs)
            {
                int lastConditionId = 0;

                // handle last condition id
                if(nodeInput.SymbolConfig?.LastConditionID > 0)
                {
                    // A last condition ID is kept only if it names an existing node. Otherwise it
                    // drops to 0, which turns off the condition filter in
                    // _GetParentOutputVariable.
                    lastConditionId = nodeInput.SymbolConfig.LastConditionID;
                    if(!_RuleNodes.Any(a => a.NodeID == nodeInput.SymbolConfig.LastConditionID))
                    {
                        // remove lastConditionId if the condition node does not exist
                        lastConditionId = 0;
                    }
                }

                // Link between nodes (Both are on the PIPELINE)
                IEngineVariable linkSource = _GetParentOutputVariable(ruleNode, nodeInput.ID, lastConditionId);
                // No parent supplies the symbol, so the data must come straight from an input
                // source through the rule input with that ID.
                if (linkSource == null)
                {
                    linkSource = GetRuleInput(nodeInput.ID);

                    if(linkSource == null)
                    {
                        OnMessage(this, new RuleEngineMessageArgs($"LinkSource not found for Input '{nodeInput.ID}' of node '{ruleNode.NodeConfig.NodeID}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED));
                        return RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED;
                    }
                }

                if (ruleNode is OutputNode actionnode)
                {
                    actionnode.SetOutputVariable(nodeInput.ID, linkSource, nodeInput.SymbolConfig);
                }
                else
                {
                    RULE_ENGINE_ERROR  error = CreateEngineLink(linkSource, nodeInput.Input,  _MainPipeline);
                    if(error != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        return error;
                    }
                }
            }


            if (_IsConditionNode(ruleNode))
            {
                // Check if all nodes that will be executed if the condition is true or false have an enable execution input

                foreach (var childNode in _RuleNodes.FindAll(a => ruleNode.NodeConfig.ChildNodeIDs.Contains(a.NodeID)).ToList())
                {
                    // Output nodes are skipped; OutputNode's own AddEnableExecutionInput does
                    // nothing either. A missing ConditionResult output or a failed enable link
                    // stops link creation.
                    if (childNode is not OutputNode)
                    {
                        var result = ruleNode.Outputs.FirstOrDefault(a => a.ID == RuleEngineConstants.ModuleOutputNames.ConditionResult);

                        if(result == null)
                        {
                            RaiseMessage(new RuleEngineMessageArgs($"Could not find condition result from'{ruleNode.NodeID}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED));
                            return RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED;
                        }

                        if (childNode.AddEnableExecutionInput(result.Output) != RULE_ENGINE_ERROR.ERROR_OK)
                        {
                            RaiseMessage(new RuleEngineMessageArgs($"Could not link enable execution from'{ruleNode.NodeID}' to node '{childNode.NodeID}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED));
                            return RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED;
                        }
                    }

                }
            }
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }



    /// <summary>
    /// Walks up the node graph from ruleNode to find the variable that provides symbolID. Each
    /// direct parent is asked for an output with that ID. A parent condition node without such an
    /// output passes the input through: its input symbol ID is resolved first as a rule input and
    /// then further up. A found output is accepted only when no last condition is given or the
    /// parent lies below that condition; otherwise the search continues above that parent. The
    /// value from the last parent examined is returned, which can be null.
    /// </summary>
    IEngineVariable _GetParentOutputVariable(RuleNodeBase ruleNode, int symbolID, int lastConditionID = 0)
    {
        List <RuleNodeBase > parentPipelineNode = _RuleNodes.FindAll(a => a.NodeConfig.ChildNodeIDs.Contains(ruleNode.NodeConfig.NodeID)).ToList();

        IEngineVariable outputVar = null;

        foreach (var node in parentPipelineNode)
        {
            outputVar = node.Outputs.FirstOrDefault(a => a.ID == symbolID)?.Output;

            if (outputVar == null)
            {
                // we do not need to check outputs of nodes which are children of a condition node (they are connected to the enable execution pin)
                if (node is NodeConditionEventbased || node is NodeConditionTimebased)
                {
                    // The node is a condition node, we have to use the input symbol id
                    int inputSymbolId = node.GetInputSymbolID(symbolID);

                    // int.MinValue means the condition node maps no input to this ID, so the
                    // search continues above it with the same ID and moves on to the next parent.
                    if (inputSymbolId == int.MinValue)
                    {
                        // no connection
                        outputVar = _GetParentOutputVariable(node, symbolID, lastConditionID);
                        continue;
                    }

                    outputVar = GetRuleInput(inputSymbolId);

                    // Example: a node below condition node 5 needs symbol 12, node 5 has no output
                    // 12, and GetInputSymbolID(12) returns 8. Rule input 8 is tried first. If it
                    // is missing, the search goes above node 5 for symbol 8, and the last
                    // condition ID is cleared when it was node 5 itself.
                    if(outputVar == null)
                    {
                        // Not created yet, use this as last condition id
                        if(lastConditionID == node.NodeID)
                        {
                            outputVar = _GetParentOutputVariable(node, inputSymbolId, 0);
                        }
                        else
                        {
                            outputVar = _GetParentOutputVariable(node, inputSymbolId, lastConditionID);

                        }

                    }

                    // A condition parent ends the search: its result, found or null, is returned
                    // without trying any remaining parents.
                    return outputVar;
                    
                }                
            }

            if (outputVar != null)
            {
                if (lastConditionID == 0 || _HasParentNodeRecursive(node, lastConditionID)) // Legacy! Not used any more with condition nodes. but maybe also needed?
                {
                    return outputVar;
                }
            }


            // This parent supplied no accepted output, so its own ancestors are searched. The
            // result is overwritten by the next parent's search, if there is one.
            outputVar =  _GetParentOutputVariable(node, symbolID, lastConditionID);
        }

        // Not found better
        return outputVar;
    }

    /// <summary>
    /// Removes the link of every module input pointer below every module of the main pipeline and
    /// returns ERROR_OK in all cases. Modules, stages and loggers themselves stay in place.
    /// </summary>
    protected override RULE_ENGINE_ERROR _RemoveLinks()
    {
        

        // Remove all links
        foreach (var link in _Modules.SelectMany(a => a.SubMemberRecursive.OfType<IModuleInputPointer>()).ToList())
        {
            link.RemoveLink();
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    /// <summary>
    /// Creates one logger per configuration and stops at the first failure with
    /// ERROR_LOGGER_NOT_CREATED. A configuration marked event-based gets a trigger-driven logger,
    /// after its cycle time has been raised to the input minimum where needed. If any input source
    /// is event-based, every other logger records each sample through an always-active trigger, and
    /// its cycle time is not adjusted. Otherwise a cyclic logger is created on a stage of its
    /// possibly raised cycle time.
    /// </summary>
    protected override RULE_ENGINE_ERROR _CreateLogger(List<TcIoTAlySPRuleLoggerConfiguration> loggerConfigs)
    {
        foreach (TcIoTAlySPRuleLoggerConfiguration loggerConfig in loggerConfigs)
        {
            RULE_ENGINE_ERROR error = RULE_ENGINE_ERROR.ERROR_OK;

            if (loggerConfig.IsEventbased)
            {
                _EnforceMinimumLoggerCycleTime(loggerConfig);
                error = _CreateEventbasedLogger(loggerConfig);
                
            }
            else if (_CreateEventbasedOutputStreams)
            {
                RaiseMessage(new RuleEngineMessageArgs("Logger '" + loggerConfig.Topic + "': the input data is event-based, so every incoming sample is recorded and the configured cycle time is not applied.", RuleEngineMessageType.Warning));
                error = _CreateEventbasedLogger(loggerConfig, true);
                
            }
            else
            {
                _EnforceMinimumLoggerCycleTime(loggerConfig);
                error = _CreateCyclicLogger(loggerConfig);
                
            }
            if (error != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not create logger " + loggerConfig.Topic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LOGGER_NOT_CREATED));
                return RULE_ENGINE_ERROR.ERROR_LOGGER_NOT_CREATED;
            }
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    private IStage _GetOrCreateLoggerStage(TcIoTAlySPRuleLoggerConfiguration loggerConfig)
    {
        // Loggers with the same cycle time share one stage. A new stage is named after the topic
        // of the first logger that needs it.
        long loggerCycleTimeNs = (long)loggerConfig.GetLoggerCycleTimeNS();
        IStage loggerStage = _LoggerStages.FirstOrDefault(a => a.SamplingContext.CycleTime == loggerCycleTimeNs);

        if (loggerStage == null)
        {
            // Create a new logger stage
            loggerStage = _MainPipeline.CreateStage(loggerConfig.Topic, loggerCycleTimeNs);
            // Sort priorities count up from 1 in creation order, keeping the main stage at 0 ahead
            // of all logger stages; e.g. the third logger stage gets 3.
            loggerStage.SortPriority = (uint)_LoggerStages.Count() + 1;
            _LoggerStages.Add(loggerStage);
        }

        return loggerStage;
    }

    /// <summary>
    /// Enforces the rule-wide minimum logger cycle time: the smallest cycle time among all mqtt live input
    /// sources and storage provider historical sources, applied to the logger configuration.
    /// </summary>
    private void _EnforceMinimumLoggerCycleTime(TcIoTAlySPRuleLoggerConfiguration loggerConfig)
    {
        // Raises the logger's cycle time to the value CycleTimeReconciler derives from the input
        // sources. The configured cycle time and the source cycle times are compared in ns.
        long configuredCycleTimeNs = (long)loggerConfig.GetLoggerCycleTimeNS();

        // Source cycle times are stored in 100 ns units and converted to ns here, e.g. 100000
        // becomes 10,000,000 ns. Both live MQTT and storage-provider sources count.
        IEnumerable<long> sourceCycleTimes = MqttInputSources.Select(source => (long)source.CycleTime * 100L)
                                                             .Concat(StorageProviderInputSources.Select(source => (long)source.SourceConfig.CycleTime * 100L));

        // When the helper returns the configured value, nothing changes. Otherwise, for example a
        // 1 ms logger with an effective 10,000,000 ns gets CycleTimeTcBase 100000, and a warning
        // with both ms values is raised. The configuration object itself is changed, so every
        // later reader sees the new cycle time.
        long effectiveCycleTimeNs = CycleTimeReconciler.GetEffectiveCycleTimeNs(configuredCycleTimeNs, sourceCycleTimes);
        if (effectiveCycleTimeNs == configuredCycleTimeNs)
        {
            return;
        }

        loggerConfig.CycleTimeTcBase = (ulong)(effectiveCycleTimeNs / 100L);
        // Changing the interval unit along with the cycle time keeps a custom interval from
        // overriding the new value, as the inline note states.
        loggerConfig.CustomIntervalUnit = TcIoTAlySPTimeIntervals.Seconds; // custom interval settings have to be disabled, otherwise they override the logger cycle time

        double configuredCycleTimeMs = configuredCycleTimeNs / 1e6;
        double effectiveCycleTimeMs = effectiveCycleTimeNs / 1e6;

        RaiseMessage(new RuleEngineMessageArgs(
            $"Logger '{loggerConfig.Topic}': the configured cycle time ({configuredCycleTimeMs} ms) is faster than " +
            $"the lowest input source cycle time ({effectiveCycleTimeMs} ms). The logger cycle time is set to the lowest input source cycle time.",
            RuleEngineMessageType.Warning));
    }

    /// <summary>
    /// Creates a cyclic MQTT logger on the stage for its cycle time. It links the rule's timeline
    /// under the name '_Timeline', then links each configured output by ID under its short name. An
    /// output ID that is not among the rule's Outputs fails the logger, but the logger already
    /// added to _Logger stays there for _RemoveLogger.
    /// </summary>
    private RULE_ENGINE_ERROR _CreateCyclicLogger(TcIoTAlySPRuleLoggerConfiguration loggerConfig)
    {
        IStage loggerStage = _GetOrCreateLoggerStage(loggerConfig);

        // configure connection to broker
        Mqtt brokerConfig = LocalMqttConfig;
        brokerConfig.Topic = loggerConfig.Topic;

        // Samples per buffer: 5000 when the rule has any storage-provider source, 100 otherwise.
        uint sampleBufferSize = (uint)(this.StorageProviderInputSources.Count > 0 
                                    ? 5000
                                    : 100);
        

        // create logger
        LoggerConfig_MQTT loggerSettings = new LoggerConfig_MQTT(loggerStage.Name,
                                                                 loggerStage.Id,
                                                                 1,                                      // Format version
                                                                 100000,                                 // Buffer time (µs)
                                                                 0,                                      // Buffer size (compression)
                                                                 null,                                   // list of symbols 
                                                                 null,                                   // properties
                                                                 0)                                      // debug
        {
            MqttFlags = 0,                                       // MQTT_FLAG_LIVE_DATA = 1 ("Live Buffer mode", while logging only older datacontexts > ~30 sec are sent, otherwise no data may be send!)
            Backoff = 0,                                         // Backoff; time
            MqttConfig = brokerConfig,                           // MQTT connection settings
            MqttClientOid = 0,                                   // Oid (not used)
            SamplesPerBuffer = sampleBufferSize,                 // Buffer size (samples)
            CompressionWidth = 0,                                // Bit width for compression --> lossless
            ExternalTimeType = 0,                                // No compression --> 64 bit
            StreamDescription = ""                               // Additional description (not required)
        };

        // The logger is created on the stage, which fixes the cycle time at which it samples.
        ILogger_MQTT logger = loggerStage.CreateLogger(loggerSettings);

        if (logger == null)
        {
            RaiseMessage(new RuleEngineMessageArgs("Failed to create logger instance", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LOGGER_NOT_CREATED));
            return RULE_ENGINE_ERROR.ERROR_LOGGER_NOT_CREATED;
        }
        
        _Logger.Add(logger);

        // Link Time Line (Input Links)   
        RULE_ENGINE_ERROR error = _LinkTimeLine(logger);
        if (error != RULE_ENGINE_ERROR.ERROR_OK)
        {
            return error;
        }


        // Link Singal Source (Output Link)
        foreach (var inputOutputMapping in loggerConfig.InputOutputMappings)
        {
            // Mappings without any target symbol are not recorded.
            if(inputOutputMapping.Value != null && inputOutputMapping.Value.Count > 0)
            {
                var nodeout = Outputs.FirstOrDefault(a => a.ID == inputOutputMapping.Key);
                if (nodeout != null)
                { 
                    IEngineMember engineMemberLogger = null;
                    error = CreateEngineLink(nodeout.Output, logger, _MainPipeline, nodeout.SymbolConfig.VarShortName );
                    if(error != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        return error;
                    }
                    _LoggerLinks.Add(engineMemberLogger);
                }
                else
                {
                    RaiseMessage(new RuleEngineMessageArgs("Output '" + inputOutputMapping.Value[0]?.VarName + "' not found while creating logger " + loggerConfig.Topic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED));
                    return RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED;
                }

            }
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

  
    /// <summary>
    /// Links the timeline input of the first external input source to sink under customSymbolName.
    /// Without any external source the call succeeds silently unless sourceRequired is set. A
    /// source without a timeline input always fails with ERROR_LINK_NOT_CREATED.
    /// </summary>
    private RULE_ENGINE_ERROR _LinkTimeLine(IEngineMember sink, string customSymbolName = "_Timeline", bool sourceRequired = false)
    {
        // Link Singal Source (Output Link)
        IExternalSource inputSource = InputSources.OfType<IExternalSource>().FirstOrDefault();
        if (inputSource == null)
        {
            if (!sourceRequired)
            {
                return RULE_ENGINE_ERROR.ERROR_OK;
            }

            RaiseMessage(new RuleEngineMessageArgs($"No external input source found to link the timeline of rule '{MemberID}' while creating logger", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED));
            return RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED;
        }

        // Link TimeLine
        var inputTimeLine = inputSource.Inputs.ToList().FirstOrDefault(a => a.IsTimeline);

        if (inputTimeLine != null)
        {
            IEngineMember engineMemberLogger = null;
            RULE_ENGINE_ERROR error = CreateEngineLink(inputTimeLine, sink, _MainPipeline, customSymbolName);
            if (error != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return error;
            }
            _LoggerLinks.Add(engineMemberLogger);
        } else
        {
            RaiseMessage(new RuleEngineMessageArgs($"Timeline of rule '{MemberID}' could not be found while creating logger", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED));
            return RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED;
        }
        
        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    private RULE_ENGINE_ERROR _CreateEventbasedLogger(TcIoTAlySPRuleLoggerConfiguration loggerConfig, bool alwaysActive = false)
    {
        // Creates a logger that records only when its trigger fires. With alwaysActive the trigger
        // is constant and driven by the timeline, so every sample is recorded. Otherwise it is
        // driven by the ConditionResult outputs of the last condition nodes of the recorded
        // symbols.
        long loggerCycleTimeNs = (long)loggerConfig.GetLoggerCycleTimeNS();
        IStage samplingStage = _MainStage;

        // The trigger lives on the main stage when alwaysActive is set or the logger cycle time
        // equals the main stage's, which is 0; any other cycle time, e.g. 10 ms, gets the logger
        // stage for that cycle time.
        if (!alwaysActive && _MainStage.SamplingContext.CycleTime != loggerCycleTimeNs)
        {
            // Create a new logger stage
            samplingStage = _GetOrCreateLoggerStage(loggerConfig);
        }

        ITrigger loggerTrigger = alwaysActive
            ? samplingStage.CreateTrigger(TriggerFlags.Constant,
                                          TriggerType.Edge,
                                          null)
            : samplingStage.CreateTrigger(0,
                                          TriggerType.Edge);

        if (loggerTrigger == null)
        {
            RaiseMessage(new RuleEngineMessageArgs("Could not create trigger while creating logger " + loggerConfig.Topic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LOGGER_TRIGGER_NOT_CREATED));
            return RULE_ENGINE_ERROR.ERROR_LOGGER_TRIGGER_NOT_CREATED;
        }

        // Triggers sort after all modules and after the triggers created before them; e.g. 12
        // modules and 2 earlier triggers give priority 14.
        loggerTrigger.SortPriority = (uint) (_Modules.Count() + _LoggerTrigger.Count());

        _LoggerTrigger.Add(loggerTrigger);

        if (alwaysActive)
        {
            // needs link to timeline
            RULE_ENGINE_ERROR error = _LinkTimeLine(loggerTrigger, null, true);
            if (error != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return error;
            }
        }


        // configure connection to broker
        Mqtt brokerConfig = LocalMqttConfig;
        brokerConfig.Topic = loggerConfig.Topic;

        // create logger
        LoggerConfig_MQTT loggerSettings = new LoggerConfig_MQTT(loggerTrigger.Name,
                                                                 loggerTrigger.Id,
                                                                 1,                                      // Format version
                                                                 100000,                                 // Buffer time (µs)
                                                                 0,                                      // Buffer size (compression)
                                                                 null,                                   // list of symbols 
                                                                 null,                                   // properties
                                                                 0)                                      // debug
        {
            MqttFlags = 0,                                       // MQTT_FLAG_LIVE_DATA = 1 ("Live Buffer mode", while logging only older datacontexts > ~30 sec are sent, otherwise no data may be send!)
            Backoff = 0,                                         // Backoff; time
            MqttConfig = brokerConfig,                           // MQTT connection settings
            MqttClientOid = 0,                                   // Oid (not used)
            SamplesPerBuffer = 100,                              // Buffer size (samples)
            CompressionWidth = 0,                                // Bit width for compression --> lossless
            ExternalTimeType = 0,                                // No compression --> 64 bit
            StreamDescription = "",                              // Additional description (not required)
            FormatVersion = new Version(1,2)
        };

        ILogger_MQTT logger = loggerTrigger.CreateMqttLogger(loggerSettings);
        if (logger == null)
        {
            RaiseMessage(new RuleEngineMessageArgs("Could not create logger object while creating logger " + loggerConfig.Topic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LOGGER_NOT_CREATED));
            return RULE_ENGINE_ERROR.ERROR_LOGGER_NOT_CREATED;
        }
        
        _Logger.Add(logger);

        // Link Time Line (Input Links)   
        RULE_ENGINE_ERROR terr = _LinkTimeLine(logger);
        if (terr != RULE_ENGINE_ERROR.ERROR_OK)
        {
            return terr;
        }

        // Condition IDs already linked to this trigger, so several recorded symbols under the same
        // condition link it only once.
        List<int> linkedConditions = [];
        // Link Singal Source (Output Link)
        foreach (var inputOutputMapping in loggerConfig.InputOutputMappings)
        {
            if (inputOutputMapping.Value is not null && inputOutputMapping.Value.Count > 0)
            {
                var nodeout = Outputs.FirstOrDefault(a => a.ID == inputOutputMapping.Key);
                TcIoTAlySPSymbolConfiguration symbolConfig = inputOutputMapping.Value.FirstOrDefault();

                if (nodeout != null)
                {
                    //  linking between the logger and the recorded signal (e.g. the output of a condition node)
                    RULE_ENGINE_ERROR error = CreateEngineLink(nodeout.Output, logger, _MainPipeline, symbolConfig.VarShortName);
                    if (error != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        return error;
                    }

                    // Trigger linking is skipped for always-active loggers, for symbols without
                    // configuration, and for conditions already linked.
                    if (alwaysActive || symbolConfig == null || linkedConditions.Contains(symbolConfig.LastConditionID))
                    {
                        continue;
                    }

                    // trigger logger with condition result
                    RuleNodeBase ruleNode = _RuleNodes.FirstOrDefault(a => a.NodeID == symbolConfig.LastConditionID);

                    // A condition ID that is neither a created node nor a configured node, such as
                    // 0, leaves this symbol without a trigger link. A node that is configured but
                    // was not created is an error.
                    if (ruleNode != null)
                    {
                        // Provide condition true false results
                        var result = ruleNode.Outputs.FirstOrDefault(a => a.ID == RuleEngineConstants.ModuleOutputNames.ConditionResult);


                        if(result?.Output != null)
                        {
                            error = CreateEngineLink(result.Output, loggerTrigger, _MainPipeline);
                            if (error != RULE_ENGINE_ERROR.ERROR_OK)
                            {
                                return error;
                            }
                            linkedConditions.Add(symbolConfig.LastConditionID);
                        }
                        else
                        {
                            RaiseMessage(new RuleEngineMessageArgs("Could not create link while creating logger " + loggerConfig.Topic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED));
                            return RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED;
                        }
                    }
                    else if (RuleConfiguration.Nodes.Any(a => a.NodeID == symbolConfig.LastConditionID)) // if node has no condition, ignore
                    {
                        RaiseMessage(new RuleEngineMessageArgs($"Could not find condition node {symbolConfig.LastConditionID} while creating logger {loggerConfig.Topic}", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED));
                        return RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED;
                    }
                }
                else
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Output '{symbolConfig}' not found", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED));
                    return RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED;
                }
            }
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    /// <summary>
    /// Removes loggers, then their triggers, then the logger stages, each from the engine and, on
    /// success, from its list. Failures are reported, the rest is still attempted, and the last
    /// failure's code is returned.
    /// </summary>
    protected override RULE_ENGINE_ERROR _RemoveLogger()
    {
        RULE_ENGINE_ERROR error = RULE_ENGINE_ERROR.ERROR_OK;
        // Remove recorder (Logger)
        foreach (var logger in _Logger.ToList())
        {
            if (RemoveEngineMember(logger) != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs("Failed to remove Logger " + logger.Name, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LOGGER_NOT_REMOVED));
                error = RULE_ENGINE_ERROR.ERROR_LOGGER_NOT_REMOVED;
            }
            else
            {
                _Logger.Remove(logger);
            }
        }

        // Remove recorder triggeres
        foreach (var loggerTrigger in _LoggerTrigger.ToList())
        {
            if (RemoveEngineMember(loggerTrigger) != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs("Failed to remove Trigger Logger " + loggerTrigger.Name, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_TRIGGER_NOT_REMOVED));
                error = RULE_ENGINE_ERROR.ERROR_TRIGGER_NOT_REMOVED;
            }
            else
            {
                _LoggerTrigger.Remove(loggerTrigger);
            }
        }

        foreach (var loggerStage in _LoggerStages.ToList())
        {
            if (RemoveEngineMember(loggerStage) != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs("Failed to remove LoggerStage " + loggerStage.Name, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_STAGE_NOT_REMOVED));
                error = RULE_ENGINE_ERROR.ERROR_STAGE_NOT_REMOVED;
            }
            else
            {
                _LoggerStages.Remove(loggerStage);
            }
        }

        return error;
    }

    protected override RULE_ENGINE_ERROR _RemoveAllNodes()
    {
        // The node list is cleared before the modules are removed from the engine, so node objects
        // are dropped even when module removal fails.
        _RuleNodes.Clear();

        // remove all modules
        return _RemoveAllModules();
    }

    private RULE_ENGINE_ERROR _RemoveAllModules()
    {
        // Removes every module found under the main pipeline. A failure leaves that module in
        // place and yields ERROR_MODULE_NOT_REMOVED after all modules have been tried.
        RULE_ENGINE_ERROR error = RULE_ENGINE_ERROR.ERROR_OK;
        // remove Modules
        foreach (var module in _Modules.ToList())
        {
            // removing module will remove inputsources also from inputsources!
            if (RemoveEngineMember(module) != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs("Failed to remove module " + module.Name, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_NOT_REMOVED));
                error = RULE_ENGINE_ERROR.ERROR_MODULE_NOT_REMOVED;
            }
        }

        return error;
    }

    protected override RULE_ENGINE_ERROR _CreateNodes(List<TcIoTAlySPRuleNodeConfiguration> nodeConfigs)
    {

        // Creates one node object per configuration on the main stage, initialises it and adds it
        // to _RuleNodes. Input nodes are skipped, and an unknown node type or a failing Init stops
        // with an error. Node inputs with a positive ID and no symbol configuration are given the
        // matching symbol from all symbols of the rule.
        List<TcIoTAlySPSymbolConfiguration> ruleSymbols = [];
        try
        {
            // Reading the rule's symbols may fail. That only warns and leaves the list empty, so
            // node inputs simply stay without symbol configuration.
            ruleSymbols = this.PipelineConfig.DataManagement.GetAllSymbolsOfRule(this.RuleConfiguration.RuleID).ToList();    // List containing all input and output symbols
        } catch(Exception e)
        {
            RaiseMessage(new RuleEngineMessageArgs($"Not able to read all symbols of rule: " + e.ToString(), RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_OK));
        }


        foreach (var config in nodeConfigs)
        {
            RuleNodeBase ruleNode = null;
            switch (config.NodeType)
            {
                case TcIoTAlySPNodeTypeDefinition.ConditionTimebased:
                    {
                        // Condition nodes learn whether any ancestor is a condition node. The
                        // returned code is always ERROR_OK and is discarded.
                        _ = HasParentConditionNodes(nodeConfigs, config, out bool hasConditions);

                        ruleNode = new NodeConditionTimebased(this.Env, _MainStage, config, hasConditions);
                        break;
                    }
                case TcIoTAlySPNodeTypeDefinition.ConditionEventbased:
                    {
                        _ = HasParentConditionNodes(nodeConfigs, config, out bool hasConditions);
                        ruleNode = new NodeConditionEventbased(this.Env, _MainStage, config, hasConditions);
                        break;
                    }
                case TcIoTAlySPNodeTypeDefinition.ActionMinMaxAvg:
                    {
                        ruleNode = new NodeActionMinMaxAvg(this.Env, _MainStage, config);
                        break;
                    }
                case TcIoTAlySPNodeTypeDefinition.ActionStdDeviation:
                    {
                        ruleNode = new NodeActionStandardDeviation(this.Env, _MainStage, config);
                        break;
                    }
                case TcIoTAlySPNodeTypeDefinition.ActionDownsampling:
                    {
                        ruleNode = new NodeActionDownsampling(this.Env, _MainStage, config);
                        break;
                    }
                case TcIoTAlySPNodeTypeDefinition.ActionEdgeCounter:
                    {
                        ruleNode = new NodeActionEdgeCounter(this.Env, _MainStage, config);
                        break;
                    }
                case TcIoTAlySPNodeTypeDefinition.ActionMathOperation:
                    {
                        ruleNode = new NodeActionMathOperation(this.Env, _MainStage, config);
                        break;
                    }
                case TcIoTAlySPNodeTypeDefinition.OutputNode:
                    {
                        ruleNode = new OutputNode(this.Env, _MainStage, config, PipelineConfig);
                        break;
                    }
                case TcIoTAlySPNodeTypeDefinition.InputNode:
                    {
                        // Input nodes get no engine node; their data arrives through the rule
                        // inputs built in CreateInputs.
                        continue;
                    }
                default:
                    {
                        break;
                    }
            }
            if (ruleNode != null)
            {
                ruleNode.MessageEvent += OnMessage;

                // The symbol fill-in below reads the inputs the node has after Init, so Init must
                // come first.
                RULE_ENGINE_ERROR initError = ruleNode.Init();
                if (initError != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return initError;
                }

                foreach (NodeInput nodeInput in ruleNode.Inputs)
                {
                    if (nodeInput.ID > 0 && nodeInput.SymbolConfig is null )
                    {
                        TcIoTAlySPSymbolConfiguration symbolConfiguration = ruleSymbols.FirstOrDefault(a => a.SymbolID == nodeInput.ID);
                        if (symbolConfiguration != null)
                        {
                            nodeInput.SymbolConfig = symbolConfiguration;
                        }
                    }
                }

                _RuleNodes.Add(ruleNode);
            }
            else
            {
                RaiseMessage(new RuleEngineMessageArgs($"Could not create node {config.NodeID}", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_NOT_CREATED));
                return RULE_ENGINE_ERROR.ERROR_NODE_NOT_CREATED;
            }
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    private RULE_ENGINE_ERROR HasParentConditionNodes(List<TcIoTAlySPRuleNodeConfiguration> nodeConfigs,
                                                      TcIoTAlySPRuleNodeConfiguration nodeConfig,
                                                      out bool hasConditions)
    {
        // Always returns ERROR_OK. hasConditions is true when any direct or indirect parent is an
        // event-based or time-based condition node.
        IEnumerable<TcIoTAlySPRuleNodeConfiguration> parentNodes = GetParentNodesRecursive(nodeConfigs, nodeConfig);
        hasConditions = parentNodes != null
                        && parentNodes.Any(a => a.NodeType == TcIoTAlySPNodeTypeDefinition.ConditionEventbased
                                             || a.NodeType == TcIoTAlySPNodeTypeDefinition.ConditionTimebased);
        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    private IEnumerable<TcIoTAlySPRuleNodeConfiguration> GetParentNodesRecursive(List<TcIoTAlySPRuleNodeConfiguration> nodeConfigs,
                                                                                 TcIoTAlySPRuleNodeConfiguration nodeConfig)
    {
        // Yields each parent that lists nodeConfig as a child, followed by that parent's own
        // ancestors, depth first. A node reachable over two paths is yielded twice, and the walk
        // relies on the child links forming no cycle.
        foreach (TcIoTAlySPRuleNodeConfiguration parent in nodeConfigs.FindAll(a => a.ChildNodeIDs.Contains(nodeConfig.NodeID)))
        {
            yield return parent;
            foreach (var t in GetParentNodesRecursive(nodeConfigs, parent))
            {
                yield return t;
            }
        }
    }

    protected override RULE_ENGINE_ERROR _InitSpecific()
    {
        // Create Mesurement.. PIPELINE
        const InputMappingFlags INPUTMAPPING_STAGE = InputMappingFlags.SourceSync;
        // Creates the rule's main pipeline and its main stage. The pipeline runs every 10 ms,
        // converted with MilliSecondsToDcBaseFactor, as a multi-task pipeline on the main job
        // pool, with source-synchronised input mapping and oversampling 512. A pipeline creation
        // failure returns its error, and the main stage gets cycle 0 and sort priority 0.
        InputMappingConfig inputMappingConfig = new InputMappingConfig()
        {
            Flags = INPUTMAPPING_STAGE
        };

        const long SAMPLINGRATE_PIPELINE = 10;
        PipelineConfig pipelineConfig = new PipelineConfig($"{Pipeline}{FullRuleID}_MainPipeline")
        {
            CycleTime = SAMPLINGRATE_PIPELINE * RuleEngineConstants.MilliSecondsToDcBaseFactor,
            InputMappingConfig = inputMappingConfig,
            Type = (uint)Measurement.Server.Common.PipelineType.MultiTask, // measurement pipeline
            TaskId = Env.MainJobPool.Id,
            Oversampling = 512
        };

       
        // Check if more contexts are necessary
        int loggerCycleTimes = RuleConfiguration.Logger.Select(a => a.CycleTimeTcBase).Distinct().Count();
        // Each distinct logger cycle time needs its own context. When there are more than the
        // pipeline's current maximum, the maximum is raised to 64, 128 or 256, e.g. 40 distinct
        // cycle times give 64 and 200 give 256.
        if (loggerCycleTimes > pipelineConfig.MaxContexts)
        {
            if (loggerCycleTimes > 128)
            {
                pipelineConfig.MaxContexts = 256;
            }
            else if (loggerCycleTimes > 64)
            {
                pipelineConfig.MaxContexts = 128;
            }
            else if (loggerCycleTimes > 32)
            {
                pipelineConfig.MaxContexts = 64;
            }

            RaiseMessage(new RuleEngineMessageArgs($"The rule contains recordings with at least {loggerCycleTimes} different logging cycle times. The pipeline has been configured to use {pipelineConfig.MaxContexts} contexts."));
        }

        // Create pipeline
        RULE_ENGINE_ERROR error = CreatePipeline(pipelineConfig, "AnalysisPipeline", out _MainPipeline);

        if (error == RULE_ENGINE_ERROR.ERROR_OK)
        {
            _MainPipeline.MessageEvent += _Pipeline_MessageEvent;
        } else
        {
            ReportPipelineCreateError();
            return error;
        }

        // The trigger handler receives the pipeline ID to address this pipeline.
        _RuleTriggerHandler._AnalysisPipelineID = _MainPipeline.Id;

        // Create Stage
        const long SAMPLINGRATE_STAGE = 0;
        _MainStage = _MainPipeline.CreateStage($"{Pipeline}{FullRuleID}_MainStage", SAMPLINGRATE_STAGE);
        _MainStage.SortPriority = 0;

        if (_MainStage == null)
        {
            RaiseMessage(new RuleEngineMessageArgs("Could not create Stage", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_STAGE_NOT_CREATED));
            return RULE_ENGINE_ERROR.ERROR_STAGE_NOT_CREATED;
        }

        return error;
    }
    protected override RULE_ENGINE_ERROR _TerminateSpecific(bool complete = true)
    {
        // With complete set, stops the watcher and removes the logger stages, the main stage and
        // the pipeline in that order. Each field is nulled only after its removal succeeded. Any
        // failure yields ERROR_RULE_NOT_TERMINATED after the rest has been tried; with complete
        // false nothing is done.
        if (complete)
        {
            bool errors = false;

            _inputSourceWatcher.Stop();

            // remove Stages
            foreach (var stage in _LoggerStages.ToList())
            {
                if (RemoveEngineMember(stage) != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Could not remove stage {stage.Id} while clearing", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_STAGE_NOT_REMOVED));
                    errors = true;
                }
                else
                {
                    _LoggerStages.Remove(stage);
                }
            }

            // remove Stages
            if (RemoveEngineMember(_MainStage) != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Could not remove stage {_MainStage.Id} while clearing", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_STAGE_NOT_REMOVED));
                errors = true;
            }
            else
            {
                _MainStage = null;
            }

            // remove Pipelines
            if (RemoveEngineMember(_MainPipeline) != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Could not remove pipeline {_MainPipeline.Id} while clearing", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_PIPELINE_NOT_REMOVED));
                errors = true;
            }
            else
            {
                _MainPipeline = null;
            }

            if (errors)
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_NOT_TERMINATED;
            }
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    protected override RULE_ENGINE_ERROR RunRule(bool startedByTrigger)
    {
        // Starts the rule: input sources not yet running are started, the pipeline status handler
        // is attached, the pipeline types are registered and the pipeline is started. Records are
        // then checked; if some are not active they are stopped and started once more, and only a
        // second failed check cancels the start. Finally the pipeline is put into run mode.
        RaiseMessage(new RuleEngineMessageArgs("Run rule"));
        // Check if there are modules or loggers defined
        if (_Modules.Count() == 0 && _Logger.Count == 0)
        {
            LastErrorMessage = "The rule cannot start. No Nodes or Recordings have been defined.";
            SetToError(RULE_ENGINE_ERROR.ERROR_RULE_START_FAILED);
        }

        // Start Input sources
        foreach (IExternalSource inputSource in InputSources.OfType<IExternalSource>())
        {
            // Sources already running are left as they are. The first start failure aborts the
            // run.
            if(!inputSource.IsRunning)
            {
                RULE_ENGINE_ERROR startError = StartEngineSource(inputSource);
                if (startError != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not start inputsource " + inputSource.Name, RuleEngineMessageType.Error, startError));
                    return startError;
                }
            }
        }

        // Attached on every run and detached in _StopRule, so each run adds exactly one handler.
        _MainPipeline.PipelineStatusChanged += _Pipeline_PipelineStatusChanged;

        //  Measurement API intializes Measurement types
        try
        {
            // Types are registered before the pipeline starts. A failure stores the exception text
            // as last error and aborts with ERROR_RULE_START_FAILED.
            _MainPipeline.RegisterAllTypes();
        }
        catch (System.Exception e)
        {
            LastErrorMessage = "Failed to register the pipeline types: " + e.Message;
            RaiseMessage(new RuleEngineMessageArgs(LastErrorMessage, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_RULE_START_FAILED));
            return RULE_ENGINE_ERROR.ERROR_RULE_START_FAILED;
        }

        // Start Pipeline
        RULE_ENGINE_ERROR recordStartError = StartEnginePipeline(_MainPipeline);
        if (recordStartError != RULE_ENGINE_ERROR.ERROR_OK)
        {
            RaiseMessage(new RuleEngineMessageArgs("Failed to start pipeline", RuleEngineMessageType.Error, recordStartError));
            return recordStartError;
        }


        recordStartError = CheckAllRecordsStarted();
        if (recordStartError != RULE_ENGINE_ERROR.ERROR_OK)
        {
            RaiseMessage(new RuleEngineMessageArgs("Some records are no longer active. Restarting all records... ", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_RECORD_NOT_FOUND));
            // The codes returned by stop and start are overwritten, so only the second check
            // decides whether the start continues.
            recordStartError = StopAllRecords(true);
            recordStartError = StartAllRecords();
            recordStartError = CheckAllRecordsStarted();
            if (recordStartError != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs("Canceled start of pipeline because not all records have been started.", RuleEngineMessageType.Error, recordStartError));
                return recordStartError;
            }
        }

        // Run Pipeline
        RULE_ENGINE_ERROR error = RunEnginePipeline(_MainPipeline);
        if (error != RULE_ENGINE_ERROR.ERROR_OK)
        {
            RaiseMessage(new RuleEngineMessageArgs("Could not run pipeline", RuleEngineMessageType.Error, error));
            return error;
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }
    protected override RULE_ENGINE_ERROR _StopRule()
    {
        // Detaches the pipeline handlers and stops the pipeline. A stop failure is only reported,
        // and ERROR_OK is returned in every case.
        RULE_ENGINE_ERROR finalError = RULE_ENGINE_ERROR.ERROR_OK;

        if (_MainPipeline != null)
        {
            _MainPipeline.MessageEvent -= _Pipeline_MessageEvent;
            finalError = StopEnginePipeline(_MainPipeline);
            if (finalError != RULE_ENGINE_ERROR.ERROR_OK)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not stop pipeline", RuleEngineMessageType.Error, finalError));
            }
            _MainPipeline.PipelineStatusChanged -= _Pipeline_PipelineStatusChanged;

        }





        return RULE_ENGINE_ERROR.ERROR_OK;
    }
    protected override void _OnStateChangedSpecific()
    {
        // Runs after each rule state change unless a restart is in progress or state checks are
        // disabled. It first starts or stops the input source watcher, then polls every engine
        // object. The rule is set to error when an object is in Error or, while the rule runs, is
        // not Operational. Exceptions while reading object info are only reported.
        if (_IsRestartInProgress || !DoEngineObjectsStateCheck)
        {
            return;
        }

        _ManageInputSourceWatcher();

        // check state of engine objects
        if (EngineObjects != null)
        {
            try
            {
                foreach (var engineObject in EngineObjects)
                {
                    if (engineObject != null)
                    {
                        ObjectInfo engineObjectInfo = engineObject.GetObjectInfo();

                        // Checked inside the loop because SetToError in an earlier iteration
                        // changes State; once the rule is in error, no further objects are
                        // checked.
                        if (State == RuleState.RULE_STATE_ERROR)
                        {
                            // if rule has failed set this method to inactive
                            return;
                        }

                        if (engineObjectInfo != null)
                        {
                            if (State == RuleState.RULE_STATE_RUNNING)
                            {
                                // A pipeline still in Ready is tolerated only when the rule is to
                                // be started by a trigger.
                                if (engineObject is IPipeline && engineObjectInfo.ObjectState == ObjectState.Ready && ShouldStartByTrigger)
                                {
                                    // pipelines are only in state 4 if they wait for the first data sample
                                    continue;
                                }
                                else if (engineObjectInfo.ObjectState != ObjectState.Operational)
                                {
                                    LastErrorMessage = engineObject.Name + " not is not in State OP";
                                    SetToError(RULE_ENGINE_ERROR.ERROR_ENGINE_MEMBER_WRONG_STATE);
                                }
                            }

                            if (engineObjectInfo.ObjectState == ObjectState.Error)
                            {
                                LastErrorMessage = engineObject.Name + " has invalid state";
                                SetToError(RULE_ENGINE_ERROR.ERROR_ENGINE_MEMBER_WRONG_STATE);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                RaiseMessage(new RuleEngineMessageArgs("Error reading info of object", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_ENGINE_READ_STATE, e));
            }
        }
    }

    private void _ManageInputSourceWatcher()
    {
        // Starts the watcher when the rule runs, the watcher is idle and MQTT sources exist. It
        // watches every external source with the largest MQTT cycle time in ns. The watcher is
        // stopped in any state other than running or data-missing, so it keeps watching while data
        // is missing.
        if (_inputSourceWatcher == null)
        {
            return;
        }

        if (State == RuleState.RULE_STATE_RUNNING && !_inputSourceWatcher.IsRunning && MqttInputSources.Count > 0)
        {
            List<IExternalSource> watchedSources = InputSources.OfType<IExternalSource>().ToList();
            if (watchedSources.Count > 0)
            {
                // Example: MQTT cycle times 100000 and 50000 in 100 ns units give 100000 × 100 =
                // 10,000,000 ns.
                long maxCycleTimeNs = MqttInputSources.Max(a => (long)a.CycleTime) * 100L;
                RaiseMessage(new RuleEngineMessageArgs("Starting input source watcher for MQTT sources", RuleEngineMessageType.Information));
                _inputSourceWatcher.Start(watchedSources, maxCycleTimeNs);
            }
        }
        else if (State != RuleState.RULE_STATE_RUNNING && State != RuleState.DataMissing && _inputSourceWatcher.IsRunning)
        {
            RaiseMessage(new RuleEngineMessageArgs("Stopping input source watcher", RuleEngineMessageType.Information));
            _inputSourceWatcher.Stop();
        }
    }

    /// <summary>
    /// Event handler for input source status changes from the input source watcher.
    /// Transitions the rule state between Running and DataMissing based on input source activity.
    /// </summary>
    private void _InputSourceWatcher_StatusChanged(object sender, InputSourceStatusChangedEventArgs e)
    {
        // An errored rule needs no watching, so the watcher is stopped and the event ignored.
        if (State == RuleState.RULE_STATE_ERROR)
        {
            _inputSourceWatcher.Stop();
            return;
        }
        // Only moves into or out of Active matter. Leaving Active moves a running or data-missing
        // rule to DataMissing. Becoming Active again resumes a DataMissing rule only when every
        // source is delivering.
        bool wasActive = e.PreviousState == DataStatusType.Active;
        bool isActive = e.CurrentState == DataStatusType.Active;

        if (wasActive && !isActive)
        {
            if (State is RuleState.RULE_STATE_RUNNING or RuleState.DataMissing)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Input source '{e.SourceName}' is no longer providing data (state: {e.CurrentState}). Rule is waiting for data.", RuleEngineMessageType.Warning));
                State = RuleState.DataMissing;
            }
        }
        else if (!wasActive && isActive && State == RuleState.DataMissing)
        {
            if(_AllInputSourcesStarted())
            {
                RaiseMessage(new RuleEngineMessageArgs("Input source '" + e.SourceName + "' is providing data again. Rule resumes.", RuleEngineMessageType.Information));
                State = RuleState.RULE_STATE_RUNNING;
            } 
            else
            {
                RaiseMessage(new RuleEngineMessageArgs("Input source '" + e.SourceName + "' is back, but other sources are still not providing data.", RuleEngineMessageType.Information));
            }
        }
    }

    private bool _AllInputSourcesStarted()
    {
        // True only when every external source reports a stream status State of 2. A source that
        // throws while being asked counts as not started.
        foreach (var inputSource in InputSources.OfType<IExternalSource>())
        {
            try
            {
                if (inputSource.GetStreamStatus().State != 2)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        return true;
    }

    private void _Pipeline_PipelineStatusChanged(object sender, Measurement.Engine.ValueEventArgs<PipelineStatus> e)
    {
        // An offline pipeline marks the rule as finished through _OnRuleFinished; other status
        // values are ignored.
        if (e.Value == PipelineStatus.Offline)
        {
            _OnRuleFinished();
        }
    }

    private void _Pipeline_MessageEvent(object sender, MessageEventArgs e)
    {
        // An error message from the pipeline puts the rule into error with the message text as
        // last error; other message types are ignored.
        if (e.InfoType == MessageEventArgs.MessageType.Error)
        {
            LastErrorMessage = e.InfoText;
            SetToError(RULE_ENGINE_ERROR.ERROR_PIPELINE_ERROR,null, e.InfoText);
        }
    }
}
#endregion
