using System;
using System.Linq;
using System.Threading.Tasks;
using TF3520.Tests.Ads;
using TF3520.Tests.Mqtt;
using TF3520.Tests.Streams;
using TwinCAT.Analytics.StorageProvider.Distributor;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.MQTT;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using Xunit;

namespace TF3520.Tests.RuleEngine
{
    /// <summary>The rule engine (041) with the measurement core stand-in, through the router.</summary>
    [Collection(AdsRouterFixture.Collection)]
    public class RuleEngineTests : IClassFixture<RuleEngineFixture>
    {
        private readonly RuleEngineFixture _engine;

        public RuleEngineTests(AdsRouterFixture router, RuleEngineFixture engine)
        {
            _engine = engine;
        }

        [Fact]
        public void Init_starts_the_measurement_core_and_the_engine()
        {
            Assert.True(_engine.Initialized, string.Join("\n", _engine.Messages.Select(m => m.ToString())));
            Assert.Equal(TcIoTAlySPRuleEngineInfo.Available, _engine.Engine.RuleEngineInfo);
            var info = _engine.Engine.GetRuleEngineInfo();
            // the default settings: 512 MB of real-time memory for the runtime at the core
            Assert.Equal((512, 0), ((int)info.AvailableMemoryRT, info.TotalRules));
        }
    
        [Fact]
        public void Rule_waiting_for_its_trigger_goes_through_create_activate_deactivate_and_delete()
        {
            Guid pipeline = Guid.NewGuid();
            var config = RulePipelines.Pipeline(Guid.NewGuid(), "Plant/Logger", TcIoTAlySPRuleTypes.BatchDataRule, TcIoTAlySPNodeTypeDefinition.ActionMinMaxAvg);
            var rule = config.DataManagement.Rules[0];
            RuleState State() => _engine.Engine.Rules.Single(r => r.Pipeline == pipeline).State;

            Assert.Equal(RULE_ENGINE_ERROR.ERROR_OK, _engine.Engine.CreateRule(rule, pipeline, "Pipeline", config, false));
            Assert.Equal(RuleState.RULE_STATE_ZERO, State());
            // a batch rule builds its pipeline at the core and waits for its trigger
            Assert.Equal(RULE_ENGINE_ERROR.ERROR_OK, _engine.Engine.ActivateRule(pipeline, rule.RuleID));
            Assert.Equal(RuleState.RULE_STATE_READY, State());
            Assert.Equal(RULE_ENGINE_ERROR.ERROR_OK, _engine.Engine.DeactivateRule(pipeline, rule.RuleID));
            Assert.Equal(RuleState.RULE_STATE_ACTIVE, State());
            Assert.Equal(RULE_ENGINE_ERROR.ERROR_OK, _engine.Engine.DeleteRule(pipeline, rule.RuleID));

            Assert.DoesNotContain(_engine.Engine.Rules, r => r.Pipeline == pipeline);
            Assert.Equal(RULE_ENGINE_ERROR.ERROR_RULE_NOT_FOUND, _engine.Engine.ActivateRule(pipeline, rule.RuleID));
        }
    
        [Fact]
        public async Task Rule_with_a_node_type_the_engine_does_not_build_fails_to_start_with_node_not_created()
        {
            // a live stream of the machine symbols on the distributor's broker, known to the service as a broker
            int port = MqttBroker.FreePort();
            var server = new TcIoTServer("127.0.0.1", port);
            await server.Start(false);
            try
            {
                byte[] symbolInfo = StreamTests.MachineSymbols(out Guid layout);
                using var publisherBroker = new TcIoTCommunication_MQTT(new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = port });
                using var publisher = new TcIoTBinaryStreamClient { MainTopic = "Plant/Machine" };
                publisher.Init(publisherBroker);
                publisher.SendStreamDescription(new TcIoTStream_Desc { Layout = layout, CycleTime = 100000, DataSize = 15 });
                publisher.SendStreamSymbolInfo(symbolInfo);
                var broker = new ASPMqttConnectionSettings("test", new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = port });
                broker.Save();
                _engine.Brokers.Start(broker.BrokerGuid);

                Guid pipeline = Guid.NewGuid();
                var config = RulePipelines.Pipeline(broker.BrokerGuid, "Plant/Machine", TcIoTAlySPRuleTypes.StreamingDataRule, TcIoTAlySPNodeTypeDefinition.ActionDrop);
                var rule = config.DataManagement.Rules[0];
                Assert.Equal(RULE_ENGINE_ERROR.ERROR_OK, _engine.Engine.CreateRule(rule, pipeline, "Pipeline", config, false));

                // the stream's input is created at the core, then the node of the unknown type is not
                Assert.Equal(RULE_ENGINE_ERROR.ERROR_RULE_ACTIVATE_FAILED, _engine.Engine.ActivateRule(pipeline, rule.RuleID));

                Assert.Equal(RuleState.RULE_STATE_ERROR, _engine.Engine.Rules.Single(r => r.Pipeline == pipeline).State);
                Assert.Contains(_engine.Messages, m => m.Pipeline == pipeline && m.ErrorCode == RULE_ENGINE_ERROR.ERROR_NODE_NOT_CREATED);
                Assert.DoesNotContain(_engine.Messages, m => m.Pipeline == pipeline && m.ErrorCode is RULE_ENGINE_ERROR.ERROR_NO_CLIENT_FOUND or RULE_ENGINE_ERROR.ERROR_INPUT_NOT_CREATED);
                Assert.Equal(RULE_ENGINE_ERROR.ERROR_OK, _engine.Engine.DeleteRule(pipeline, rule.RuleID));
            }
            finally
            {
                await server.Stop();
            }
        }
    }
}
