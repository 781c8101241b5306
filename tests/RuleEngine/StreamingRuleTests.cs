/*
 * RuleServiceFixture wraps a ServiceFixture, points the AMS router loopback variable at the test
 * router before the service starts, and queues the rule engine's messages. StreamingRuleTests
 * sends create-start, stop and delete commands to the service's RuleEnginePipelineFunction while
 * two publishers feed the master and internal brokers. The streaming test checks that the
 * downsampling module's input is linked to a mapped pipeline input and that the module is
 * operational at the core. The batch test writes the compare module's output over ADS to fire the
 * trigger, then waits for the rule to run. Both end by checking that no error message was queued
 * for their pipeline.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AnalyticsStreamPublisher;
using TF3520.Tests.Service;
using TwinCAT.Ams;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.Analytics.StorageProvider.Services;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageHandler.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.IoT.MQTT;
using TwinCAT.Measurement.Engine;
using Xunit;

namespace TF3520.Tests.RuleEngine
{
    /// <summary>The service (034) with its storage handle and rule engine; the measurement core stand-in registers at the collection's router.</summary>
    public sealed class RuleServiceFixture : IAsyncLifetime
    {
        public ServiceFixture Service { get; } = new();

        public ConcurrentQueue<RuleEngineMessageArgs> Messages { get; } = new();

        /// <summary>
        /// The engine is read by reflection from the server's private field on each access. It is
        /// therefore only available after Service.InitializeAsync has connected the server.
        /// </summary>
        public RuleEngineInstance Engine => Service.Get<RuleEngineInstance>("InstanceRuleEngine");

        public async Task InitializeAsync()
        {
            // This must be set before the service starts, so the processes it launches register at
            // the test router's loopback port.
            Environment.SetEnvironmentVariable("AmsRouter__LoopbackPort", AmsConfiguration.RouterLoopbackEndPoint.Port.ToString());
            await Service.InitializeAsync();
            // The handler is attached only after initialization, so messages raised while the
            // service starts are not queued.
            Engine.RuleEngineMessage += (_, e) => Messages.Enqueue(e);
        }

        public Task DisposeAsync() => Service.DisposeAsync();
    }

    /// <summary>A streaming and a batch rule on the stand-in controller's live stream, through the service's rule engine pipeline service.</summary>
    [Collection(ServiceCollection.Collection)]
    public class StreamingRuleTests : IClassFixture<RuleServiceFixture>
    {
        private readonly RuleServiceFixture _fx;

        public StreamingRuleTests(RuleServiceFixture fx) => _fx = fx;

        /// <summary>
        /// Wraps the pipeline guid, a fixed alias, the command type and the payload (an empty
        /// object when none is given) into a command, and hands its raw bytes to the function
        /// service. The 90 s WaitAsync makes a hanging command fail with a TimeoutException.
        /// </summary>
        private Task Execute(Guid pipeline, TcIoTAlySPRuleEnginePipelineCommandType type, object payload = null)
        {
            var cmd = new TcIoTAlySPRuleEnginePipeline_Cmd { RuleEnginePipeline = pipeline, RuleEnginePipelineAlias = "Pipeline", CommandType = type, Payload = payload ?? new object() };
            return _fx.Service.Execute("RuleEnginePipelineFunction", cmd.RawData).WaitAsync(TimeSpan.FromSeconds(90));
        }

        /// <summary>
        /// The live stream on the master broker; the rule's recording (from the internal broker) gets the stream the core's
        /// MQTT logger would publish there, which the stand-in core does not compute: a second publisher stands in for it.
        /// </summary>
        private async Task Publish(CancellationToken stop)
        {
            var internalPort = new ASPConnParamSettings();
            // Read loads the saved connection settings, where ServiceFixture stored the free port
            // it chose for the internal broker.
            internalPort.Read();
            // The controller publishes on the master broker under StandIn/Rules, the rule's
            // StreamTopic. The second publisher uses Rule1/200, the topic of the rule's logger and
            // recording.
            using var controller = new StreamPublisher("127.0.0.1", _fx.Service.Port, "StandIn/Rules");
            using var logger = new StreamPublisher(new ConnectionSettings { Broker = "127.0.0.1", BrokerPort = internalPort.Internal_Port, UserID = "DebugUser", Password = "DEBUG_USER_PASSWORD" }, "Rule1/200");
            // The two results are ORed, so the assertion holds only if both calls return 0.
            Assert.Equal(0, controller.SendDescriptions() | logger.SendDescriptions());
            // Both publishers run until the token is cancelled. The tests await this task after
            // cancelling, so a publishing failure still surfaces.
            await Task.WhenAll(controller.RunAsync(stop), logger.RunAsync(stop));
        }

        [Fact]
        public async Task Streaming_rule_on_a_live_stream_runs_with_its_input_linked_at_the_core_and_is_stopped_and_deleted()
        {
            using var stop = new CancellationTokenSource();
            // Publish is started without await, so data flows while the pipeline commands run.
            var publishing = Publish(stop.Token);
            var pipelines = _fx.Service.Get<RuleEnginePipelineList>("RuleEnginePipelines");
            // The rule's MQTT source is pointed at the master broker, which is where the
            // controller publishes.
            Guid broker = _fx.Service.Get<ExternalBrokerManager>("BrokerManager").MasterBroker.BrokerGuid, pipeline = Guid.NewGuid();

            // With condition true, the input node feeds condition node 4, which feeds the
            // downsampling node 2, whose result goes to output node 3.
            await Execute(pipeline, TcIoTAlySPRuleEnginePipelineCommandType.CreateStart,
                RulePipelines.Pipeline(broker, "StandIn/Rules", TcIoTAlySPRuleTypes.StreamingDataRule, TcIoTAlySPNodeTypeDefinition.ActionDownsampling, _fx.Service.Storage, condition: true));

            // Single fails unless the create command registered exactly one rule for this
            // pipeline, and the cast requires it to be a MeasurementRule.
            var rule = (MeasurementRule)_fx.Engine.Rules.Single(r => r.Pipeline == pipeline);
            Assert.Equal((TcIoTAlySPRuleEnginePipelineStatus.Running, RuleState.RULE_STATE_RUNNING), (pipelines.Items.Single(p => p.RuleEnginePipeline == pipeline).Status, rule.State));
            // the stream's value, mapped into the rule's pipeline, is linked to the node's module input; the module runs at the core
            var module = rule.EngineObjects.OfType<IModule>().Single(m => m.ModuleInfo.Name == "CTcAlyDownsampling_1Ch");
            var input = module.SubMember.OfType<IModuleInputPointer>().Single(p => p.Name == "Input");
            // A pipeline without an input mapping contributes an empty sequence instead of a null.
            var mapped = rule.EngineObjects.OfType<IPipeline>().SelectMany(p => p.InputMapping?.Inputs ?? Enumerable.Empty<IMappingInput>()).OfType<IDataPointerSource>();
            // Passes if any mapped data pointer source is linked to the module's Input pointer.
            Assert.Contains(mapped, input.IsLinkedTo);
            Assert.Equal(TwinCAT.Measurement.Server.Client.ObjectState.Operational, module.GetObjectInfo().ObjectState);

            await Execute(pipeline, TcIoTAlySPRuleEnginePipelineCommandType.Stop);
            // After Stop the pipeline reports Stopped, while the rule stays registered in
            // RULE_STATE_ACTIVE until Delete removes it.
            Assert.Equal((TcIoTAlySPRuleEnginePipelineStatus.Stopped, RuleState.RULE_STATE_ACTIVE), (pipelines.Items.Single(p => p.RuleEnginePipeline == pipeline).Status, rule.State));
            await Execute(pipeline, TcIoTAlySPRuleEnginePipelineCommandType.Delete);
            // Publishing is cancelled only after Delete, so the stream keeps flowing while the
            // rule is taken down.
            stop.Cancel();
            await publishing;
            Assert.DoesNotContain(_fx.Engine.Rules, r => r.Pipeline == pipeline);
            Assert.DoesNotContain(_fx.Messages, m => m.Pipeline == pipeline && m.EventType == RuleEngineMessageType.Error);
        }

        [Fact]
        public async Task Batch_rule_starts_when_its_trigger_arrives_and_is_stopped_and_deleted()
        {
            using var stop = new CancellationTokenSource();
            var publishing = Publish(stop.Token);
            Guid broker = _fx.Service.Get<ExternalBrokerManager>("BrokerManager").MasterBroker.BrokerGuid, pipeline = Guid.NewGuid();
            await Execute(pipeline, TcIoTAlySPRuleEnginePipelineCommandType.CreateStart,
                RulePipelines.Pipeline(broker, "StandIn/Rules", TcIoTAlySPRuleTypes.BatchDataRule, TcIoTAlySPNodeTypeDefinition.ActionDownsampling, _fx.Service.Storage, trigger: true));
            var rule = (MeasurementRule)_fx.Engine.Rules.Single(r => r.Pipeline == pipeline);
            // A batch rule with a trigger waits in RULE_STATE_READY after create-start until its
            // trigger fires.
            Assert.Equal(RuleState.RULE_STATE_READY, rule.State);

            // the trigger arrives: the core writes the compare module's output (Running == true) at the trigger pipeline, which notifies the rule
            var compare = rule.EngineObjects.OfType<IModule>().Single(m => m.ModuleInfo.Name == "CTcAlyNumericalCompare_1Ch");
            using (var core = new TwinCAT.Ads.AdsClient())
            {
                // Connects to the port of the pipeline that contains the compare module on the
                // local AMS net id.
                core.Connect(TwinCAT.Ads.AmsNetId.Local, rule.EngineObjects.OfType<IPipeline>().Single(p => p.SubMemberRecursive.Contains(compare)).Port);
                // Writes one byte of 1 (true) at index group = module id and index offset = Pid of
                // the module's "Operation Out" output.
                core.Write(compare.Id, compare.SubMemberRecursive.OfType<IModuleOutput>().Single(o => o.Name == "Operation Out").Pid, new byte[] { 1 });
            }
            // Polls for up to 100 × 100 ms, that is 10 s, for the rule to switch to running.
            for (int i = 0; i < 100 && rule.State != RuleState.RULE_STATE_RUNNING; i++) await Task.Delay(100);
            Assert.Equal(RuleState.RULE_STATE_RUNNING, rule.State);

            await Execute(pipeline, TcIoTAlySPRuleEnginePipelineCommandType.Stop);
            Assert.Equal(RuleState.RULE_STATE_ACTIVE, rule.State);
            await Execute(pipeline, TcIoTAlySPRuleEnginePipelineCommandType.Delete);
            stop.Cancel();
            await publishing;
            Assert.DoesNotContain(_fx.Messages, m => m.Pipeline == pipeline && m.EventType == RuleEngineMessageType.Error);
        }
    }
}
