/*
 * Tests the rule engine held by a shared fixture, and the pipeline service that drives it, by
 * sending pipeline commands and then reading both the service's pipeline list and the engine's
 * rules. Each pipeline test builds its own RuleEnginePipelineList and RuleEnginePipelineService,
 * either around the fixture's engine or around a local IRuleEngineInstance that fails one chosen
 * rule. The Execute helper wraps a command type and payload into a pipeline command and hands its
 * raw bytes to the service. The engine and its rule list outlive each test, so tests that build on
 * the shared engine delete their pipeline at the end.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TF3520.Tests.Ads;
using TF3520.Tests.Mqtt;
using TF3520.Tests.Streams;
using TwinCAT.Analytics.StorageProvider.Distributor;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.MQTT;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine;
using TwinCAT.Analytics.StorageProvider.Services;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using Xunit;

namespace TF3520.Tests.RuleEngine
{
    /// <summary>The rule engine (041) with the measurement core stand-in, through the router.</summary>
    [Collection(AdsRouterFixture.Collection)]
    public class RuleEngineTests : IClassFixture<RuleEngineFixture>
    {
        /// <summary>
        /// xUnit creates this fixture once for the class and shares it with every test.
        /// Engine.Rules can therefore hold rules of other tests, which is why the tests look rules
        /// up by their pipeline id.
        /// </summary>
        private readonly RuleEngineFixture _engine;

        /// <summary>
        /// The router fixture comes from the collection named on the class and is not stored; only
        /// the engine fixture is used below.
        /// </summary>
        public RuleEngineTests(AdsRouterFixture router, RuleEngineFixture engine)
        {
            _engine = engine;
        }

        [Fact]
        public void Init_starts_the_measurement_core_and_the_engine()
        {
            // The failure text joins every message the fixture collected, so a failed init shows
            // the engine's own reasons.
            Assert.True(_engine.Initialized, string.Join("\n", _engine.Messages.Select(m => m.ToString())));
            Assert.Equal(TcIoTAlySPRuleEngineInfo.Available, _engine.Engine.RuleEngineInfo);
            // Both values sit in one tuple so a failure shows both. A total of zero holds only
            // while the other tests here have deleted their pipelines from the shared engine.
            var info = _engine.Engine.GetRuleEngineInfo();
            // the default settings: 512 MB of real-time memory for the runtime at the core
            Assert.Equal((512, 0), ((int)info.AvailableMemoryRT, info.TotalRules));
        }

        /// <summary>
        /// The 14UL makes the whole product unsigned 64-bit, so it cannot overflow int. Two weeks
        /// are 14 × 24 × 3600 = 1,209,600 s, which is 1,209,600,000,000,000 ns.
        /// </summary>
        [Fact]
        public void Interval_in_weeks_converts_to_nanoseconds()
        {
            // a rule input of the last two weeks of stored data
            Assert.Equal(14UL * 24 * 3600 * 1_000_000_000, Converter.GetIntervalTimeNs(2, TcIoTAlySPTimeIntervals.Weeks));
        }

        /// <summary>Runs a pipeline command through the service as the server does after a valid licence.</summary>
        private static async Task Execute(RuleEnginePipelineService service, Guid pipeline, TcIoTAlySPRuleEnginePipelineCommandType type, object payload = null)
        {
            // Stop and Delete carry no configuration, so a null payload is replaced by an empty
            // object. The alias is always "Pipeline".
            var cmd = new TcIoTAlySPRuleEnginePipeline_Cmd { RuleEnginePipeline = pipeline, RuleEnginePipelineAlias = "Pipeline", CommandType = type, Payload = payload ?? new object() };
            // WaitAsync throws TimeoutException after 60 s, so a service that never completes
            // fails the test instead of hanging it.
            await service.Execute(cmd.RawData).WaitAsync(TimeSpan.FromSeconds(60));
        }

        [Fact]
        public async Task Pipeline_of_a_rule_waiting_for_its_trigger_is_created_activated_deactivated_and_deleted()
        {
            var pipelines = new RuleEnginePipelineList();
            var service = new RuleEnginePipelineService(null, _engine.Engine, pipelines);
            Guid pipeline = Guid.NewGuid();
            // State re-reads the rule on every call, and Single throws if the pipeline's rule is
            // missing or present twice.
            RuleState State() => _engine.Engine.Rules.Single(r => r.Pipeline == pipeline).State;

            // a batch rule builds its pipeline at the core and waits for its trigger
            await Execute(service, pipeline, TcIoTAlySPRuleEnginePipelineCommandType.CreateStart,
                RulePipelines.Pipeline(Guid.NewGuid(), "Plant/Logger", TcIoTAlySPRuleTypes.BatchDataRule, TcIoTAlySPNodeTypeDefinition.ActionMinMaxAvg));
            // After CreateStart the service lists the pipeline as Running while the engine's rule
            // is only READY, since nothing has triggered it yet.
            Assert.Equal((TcIoTAlySPRuleEnginePipelineStatus.Running, RuleState.RULE_STATE_READY), (pipelines.Items.Single().Status, State()));

            await Execute(service, pipeline, TcIoTAlySPRuleEnginePipelineCommandType.Stop);
            // After Stop the pipeline is Stopped and the test expects the rule to read ACTIVE.
            Assert.Equal((TcIoTAlySPRuleEnginePipelineStatus.Stopped, RuleState.RULE_STATE_ACTIVE), (pipelines.Items.Single().Status, State()));

            // Delete must remove the pipeline from both places: the service's list and the
            // engine's rules.
            await Execute(service, pipeline, TcIoTAlySPRuleEnginePipelineCommandType.Delete);
            Assert.Empty(pipelines.Items);
            Assert.DoesNotContain(_engine.Engine.Rules, r => r.Pipeline == pipeline);
        }

        /// <summary>An engine that fails to create the rule given and does every other call.</summary>
        private sealed class EngineFailingToCreate : IRuleEngineInstance
        {
            /// <summary>
            /// CreateRule compares each rule's RuleID with this field and returns
            /// ERROR_RULE_NOT_CREATED only for that rule. Every other call succeeds.
            /// </summary>
            public int FailingRule;
            public TcIoTAlySPRuleEngineInfo RuleEngineInfo => TcIoTAlySPRuleEngineInfo.Available;
            /// <summary>
            /// Empty add and remove accessors drop every subscription, so the service never hears
            /// of info or state changes from this engine.
            /// </summary>
            public event EventHandler RuleEngineInfoChanged { add { } remove { } }
            public event EventHandler<RuleEngineStateEvent> RuleStateChangedEvent { add { } remove { } }
            public bool Init() => true;
            public void ShutDown() { }
            public RuleEngineStatisticInfo GetRuleEngineInfo() => null;
            public ReadOnlyCollection<IRuleBase> Rules => null;
            public RULE_ENGINE_ERROR CreateRule(TcIoTAlySPRuleConfiguration ruleConfig, Guid pipelineId, string pipelineAlias, TcIoTAlySPRuleEnginePipelineConfigPayload pipelineConfig, bool onlyCreate)
                => ruleConfig.RuleID == FailingRule ? RULE_ENGINE_ERROR.ERROR_RULE_NOT_CREATED : RULE_ENGINE_ERROR.ERROR_OK;
            public RULE_ENGINE_ERROR ActivateRule(Guid pipelineId, int ruleID) => RULE_ENGINE_ERROR.ERROR_OK;
            public RULE_ENGINE_ERROR ModifyRule(TcIoTAlySPRuleConfiguration ruleConfig, Guid pipelineId, string pipelineAlias, TcIoTAlySPRuleEnginePipelineConfigPayload pipelineConfig) => RULE_ENGINE_ERROR.ERROR_OK;
            public RULE_ENGINE_ERROR DeactivateRule(Guid pipelineId, int ruleID) => RULE_ENGINE_ERROR.ERROR_OK;
            public RULE_ENGINE_ERROR DeleteRule(Guid pipelineId, int ruleID) => RULE_ENGINE_ERROR.ERROR_OK;
            public RULE_ENGINE_ERROR TriggerRule(Guid pipelineId, int ruleID) => RULE_ENGINE_ERROR.ERROR_OK;
            public RULE_ENGINE_ERROR RestartRule(Guid pipelineId, int ruleID) => RULE_ENGINE_ERROR.ERROR_OK;
            public RULE_ENGINE_ERROR RestartInstance() => RULE_ENGINE_ERROR.ERROR_OK;
        }

        [Fact]
        public async Task Pipeline_whose_first_rule_fails_to_create_is_marked_error_though_a_later_rule_is_created()
        {
            var pipelines = new RuleEnginePipelineList();
            // FailingRule 1 matches the first rule of the generated configuration.
            var service = new RuleEnginePipelineService(null, new EngineFailingToCreate { FailingRule = 1 }, pipelines);
            var config = RulePipelines.Pipeline(Guid.NewGuid(), "Plant/Logger", TcIoTAlySPRuleTypes.BatchDataRule, TcIoTAlySPNodeTypeDefinition.ActionMinMaxAvg);
            // Takes the rule of a second generated configuration and adds it to the first. That
            // rule names the same source id, so it reads the first configuration's source.
            config.DataManagement.Rules.Add(RulePipelines.Pipeline(Guid.NewGuid(), "Plant/Logger", TcIoTAlySPRuleTypes.BatchDataRule, TcIoTAlySPNodeTypeDefinition.ActionMinMaxAvg).DataManagement.Rules[0]);
            // Renumbering to 2 keeps the second rule apart from the failing id. Rule 1 gives
            // ERROR_RULE_NOT_CREATED and rule 2 gives ERROR_OK, and the pipeline must still end in
            // Error.
            config.DataManagement.Rules[1].RuleID = 2;

            // No Delete follows, because this engine is local to the test and keeps nothing.
            await Execute(service, Guid.NewGuid(), TcIoTAlySPRuleEnginePipelineCommandType.CreateStart, config);

            Assert.Equal(TcIoTAlySPRuleEnginePipelineStatus.Error, pipelines.Items.Single().Status);
        }

        [Fact]
        public async Task Pipeline_with_a_node_type_the_engine_does_not_build_fails_with_node_not_created()
        {
            // a live stream of the machine symbols on the distributor's broker, known to the service as a broker
            int port = MqttBroker.FreePort();
            // Starts a broker of the test's own on a free local port. The finally block stops it
            // even when an assertion fails.
            var server = new TcIoTServer("127.0.0.1", port);
            await server.Start(false);
            try
            {
                // Returns the symbol information bytes and, through the out parameter, the layout
                // that the stream description below must carry.
                byte[] symbolInfo = StreamTests.MachineSymbols(out Guid layout);
                using var publisherBroker = new TcIoTCommunication_MQTT(new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = port });
                using var publisher = new TcIoTBinaryStreamClient { MainTopic = "Plant/Machine" };
                publisher.Init(publisherBroker);
                // CycleTime 100000 equals the CycleTime of the MQTT source in the generated
                // pipeline.
                publisher.SendStreamDescription(new TcIoTStream_Desc { Layout = layout, CycleTime = 100000, DataSize = 15 });
                publisher.SendStreamSymbolInfo(symbolInfo);
                var broker = new ASPMqttConnectionSettings("test", new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = port });
                // The settings are saved, then started by their BrokerGuid in the fixture's broker
                // manager. The pipeline's source names that same guid as its broker.
                broker.Save();
                _engine.Brokers.Start(broker.BrokerGuid);
                var pipelines = new RuleEnginePipelineList();
                var service = new RuleEnginePipelineService(null, _engine.Engine, pipelines);
                Guid pipeline = Guid.NewGuid();

                // A streaming rule whose middle node is ActionDrop.
                await Execute(service, pipeline, TcIoTAlySPRuleEnginePipelineCommandType.CreateStart,
                    RulePipelines.Pipeline(broker.BrokerGuid, "Plant/Machine", TcIoTAlySPRuleTypes.StreamingDataRule, TcIoTAlySPNodeTypeDefinition.ActionDrop));

                // the stream's input is created at the core, then the node of the unknown type is not
                Assert.Equal((TcIoTAlySPRuleEnginePipelineStatus.Error, RuleState.RULE_STATE_ERROR), (pipelines.Items.Single().Status, _engine.Engine.Rules.Single(r => r.Pipeline == pipeline).State));
                // Only messages of this pipeline count, because the fixture's message list is
                // shared with the other tests.
                Assert.Contains(_engine.Messages, m => m.Pipeline == pipeline && m.ErrorCode == RULE_ENGINE_ERROR.ERROR_NODE_NOT_CREATED);
                // Neither a missing broker client nor a failed input was reported, so the failure
                // came at the node, after the input had been built.
                Assert.DoesNotContain(_engine.Messages, m => m.Pipeline == pipeline && m.ErrorCode is RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND or RULE_ENGINE_ERROR.ERROR_INPUT_NOT_CREATED);
                // Deletes the failed rule so it does not stay in the shared engine.
                await Execute(service, pipeline, TcIoTAlySPRuleEnginePipelineCommandType.Delete);
            }
            finally
            {
                await server.Stop();
            }
        }
    }
}
