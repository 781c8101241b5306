/*
 * Builds single rule nodes directly on a real engine connected to a local core, calls Init, and
 * reads back the values of the module parameters each node created. The tests check how node
 * properties given as JSON become parameter values, and how UpdateParameter changes them. The
 * constructor starts a core in a fresh temp directory, then creates an engine on the same AMS
 * port. It loads the core's module repository into the environment and creates one job pool and
 * one stage, in which every node of a test is built. xUnit creates a new instance for each test,
 * so every test has its own core and engine. Parameters flattens all modules of a node into
 * "module type.parameter" → value, dropping parameters that read null and keeping the last value
 * when a key repeats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Privalix.TwinCAT.TypeSystem;
using TcMeasurementCore;
using TF3520.Tests.Ads;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;
using Xunit;

namespace TF3520.Tests.RuleEngine
{
    /// <summary>
    /// The rule nodes (041): their properties as the configuration gives them, and the module parameters they write
    /// (read back from the core stand-in), for nodes built in a stage as a rule builds them.
    /// </summary>
    [Collection(AdsRouterFixture.Collection)]
    public sealed class RuleNodeTests : IDisposable
    {
        /// <summary>
        /// The core and the engine meet on this port: the core's Ams address ends in it and the
        /// engine's ServerPort is set to it.
        /// </summary>
        private const ushort Port = 35203;
        /// <summary>
        /// A new uniquely named directory for each instance. Both the core and the engine work in
        /// it, and Dispose deletes it.
        /// </summary>
        private readonly string _workDir = Directory.CreateTempSubdirectory("nodes").FullName;
        private readonly MeasurementCore _core;
        private readonly Engine _engine;
        private readonly RuleEngineEnvironment _env = new();
        private readonly IStage _stage;

        public RuleNodeTests(AdsRouterFixture router)
        {
            _core = new MeasurementCore(new Server { Name = "Nodes", WorkDir = _workDir, BaseTime = 1000, Ams = new Ams { Address = $"127.0.0.1.1.1:{Port}" } });
            _core.Start();
            // The engine receives its runtime as JSON: 64 MB of real-time memory and 64 MB of OS
            // memory.
            string runtime = new TwinCAT.Measurement.Server.Client.Serializer.PayloadJsonSerializer().SerializeToString(new Runtime { RtMemory = DataSize.FromMB(64).Bytes, OsMemory = DataSize.FromMB(64).Bytes, Flags = 0x300 }, null);
            _engine = new Engine(new EngineConfig { WorkDir = _workDir, ServerPort = Port, RuntimeConfigJson = runtime });
            // the module classes of the core's repository, as the rule engine adds them
            var modules = ModuleManagerHelper.Instance(TcTarget.Local);
            // Adds the repository folder under the rule engine folder, so nodes can find their
            // module classes by name.
            modules.AppendModuleRepository(Path.Combine(ASPDefinitions.sRuleEngineFolder, "Core", "Repository"));
            // Nodes take the engine, the module manager, default settings and the job pool from
            // this environment. It must be filled before any node is built.
            _env.UpdateEnv(_engine, modules, new RuleEngineSettings());
            _env.MainJobPool = _engine.CreateJobPool(new JobPoolConfig("MainJobPool", 1));
            // Every node of a test is created in this one stage, index 0 of the pipeline "Rule_1".
            _stage = _engine.CreatePipeline(new PipelineConfig("Rule_1")).CreateStage("Stage", 0);
        }

        public void Dispose()
        {
            // The engine is shut down before the core it talks to is disposed. The directory is
            // deleted last and recursively, once neither of them uses it.
            _engine.ShutDown();
            _core.Dispose();
            Directory.Delete(_workDir, true);
        }

        private static TcIoTAlySPRuleNodeConfiguration Config(TcIoTAlySPNodeTypeDefinition type, object properties, int inputs = 1, int outputsPerInput = 1)
        {
            // NodeID 7 is the node id that the ParameterUpdate calls below name as "7". The
            // properties are serialized to a JSON string, as the configuration carries them.
            var config = new TcIoTAlySPRuleNodeConfiguration { NodeID = 7, NodeType = type, NodeProperties = JsonConvert.SerializeObject(properties) };
            // Input i maps outputsPerInput LREAL symbols with ids 10·i + o. For one input and
            // three outputs that gives ids 11, 12 and 13, named Out11, Out12 and Out13. With
            // inputs 0 the mapping stays empty.
            for (int i = 1; i <= inputs; i++)
                config.InputOutputMappings[i] = Enumerable.Range(1, outputsPerInput).Select(o => new TcIoTAlySPSymbolConfiguration { SymbolID = 10 * i + o, VarName = $"Out{i}{o}", VarType = "LREAL" }).ToList();
            return config;
        }

        /// <summary>The values of the node's module parameters, "module type.parameter" -> value.</summary>
        private static Dictionary<string, string> Parameters(RuleNodeBase node) =>
            node.Modules.Select(m => m.ModuleInstance).SelectMany(m => m.SubMember.OfType<IModuleParameter>().Select(p => (m.ModuleInfo.Name + "." + p.Name, p.ForceReadValue())))
                .Where(p => p.Item2 != null).GroupBy(p => p.Item1).ToDictionary(g => g.Key, g => g.Last().Item2.ToString());

        /// <summary>
        /// Each row gives the node type, the properties JSON, the "module.parameter=value" entries
        /// expected after Init, an update as "Property=value", and the one entry expected after the
        /// update.
        /// </summary>
        public static TheoryData<TcIoTAlySPNodeTypeDefinition, string, string[], string, string> ActionNodes => new()
        {
            { TcIoTAlySPNodeTypeDefinition.ActionDownsampling, "{\"DownsamplingFactor\":5}", new[] { "CTcAlyDownsampling_1Ch.Downsampling Factor=5" }, "DownsamplingFactor=7", "CTcAlyDownsampling_1Ch.Downsampling Factor=7" },
            { TcIoTAlySPNodeTypeDefinition.ActionEdgeCounter, "{\"OperatorEdge\":\">\",\"ThresholdEdge\":\"2.5\"}", new[] { "CTcAlyEdgeCounter_1Ch.Operator Edge=GreaterThan", "CTcAlyEdgeCounter_1Ch.Threshold Edge=2.5" }, "ThresholdEdge=4.5", "CTcAlyEdgeCounter_1Ch.Threshold Edge=4.5" },
            // an interval makes it the interval module
            { TcIoTAlySPNodeTypeDefinition.ActionMinMaxAvg, "{\"IntervalTime\":1000}", new[] { "CTcAlyMinMaxAvgInterval_1Ch.Interval=1000" }, "IntervalTime=2000", "CTcAlyMinMaxAvgInterval_1Ch.Interval=2000" },
            // one input with a value: only the single channel module, operator by its sign
            { TcIoTAlySPNodeTypeDefinition.ActionMathOperation, "{\"UseValue\":true,\"ValueOperator\":\"*\",\"MathOperand\":\"3\"}", new[] { "CTcAlyMathOperation_1Ch.Mathematical Operator=Multiplication", "CTcAlyMathOperation_1Ch.Mathematical Operand=3" }, "MathOperand=5", "CTcAlyMathOperation_1Ch.Mathematical Operand=5" },
        };

        [Theory]
        [MemberData(nameof(ActionNodes))]
        public void Action_node_writes_its_properties_to_its_modules(TcIoTAlySPNodeTypeDefinition type, string properties, string[] expected, string update, string expectedAfterUpdate)
        {
            // MinMaxAvg and EdgeCounter get three output symbols on their input, the other types
            // one. The count of node outputs is checked against this below.
            int outputs = type is TcIoTAlySPNodeTypeDefinition.ActionMinMaxAvg or TcIoTAlySPNodeTypeDefinition.ActionEdgeCounter ? 3 : 1;
            // Parsing the row's JSON and serializing it again in Config hands the node the same
            // properties as a string.
            var config = Config(type, JsonConvert.DeserializeObject(properties), outputsPerInput: outputs);
            // The default arm builds the math operation node, the only other type in the rows.
            RuleNodeBase node = type switch
            {
                TcIoTAlySPNodeTypeDefinition.ActionDownsampling => new NodeActionDownsampling(_env, _stage, config),
                TcIoTAlySPNodeTypeDefinition.ActionEdgeCounter => new NodeActionEdgeCounter(_env, _stage, config),
                TcIoTAlySPNodeTypeDefinition.ActionMinMaxAvg => new NodeActionMinMaxAvg(_env, _stage, config),
                _ => new NodeActionMathOperation(_env, _stage, config),
            };

            Assert.Equal(RULE_ENGINE_ERROR.ERROR_OK, node.Init());

            var parameters = Parameters(node);
            foreach (var item in expected)
                Assert.Equal(item, item.Split('=')[0] + "=" + parameters.GetValueOrDefault(item.Split('=')[0]));
            // The node must expose one output for each symbol mapped on its first input.
            Assert.Equal(config.InputOutputMappings[1].Count, node.Outputs.Count);

            // a parameter update, given as text, is kept and written to the modules
            node.UpdateParameter([new ParameterUpdate("7", update.Split('=')[0], update.Split('=')[1])]);
            // The update's property name and value come from splitting the row text at '='. The
            // parameters are read back from the modules, not from the node.
            Assert.Equal(expectedAfterUpdate.Split('=')[1], Parameters(node)[expectedAfterUpdate.Split('=')[0]]);
        }

        [Fact]
        public void Weekly_condition_with_a_duration_writes_the_calendar_mask_and_a_pulse_timer()
        {
            // Monday and Sunday of the configuration; the calendar counts from Sunday
            var properties = new TcIoTAlySPConditionTimebasedProperties
            {
                ConditionType = TcIoTAlySPConditionTimebasedTypes.Weekly, ConditionDuration = TcIoTAlySPConditionDuration.TimeInterval,
                WeekdayChecked = WeekdayValues.MondayChecked | WeekdayValues.SundayChecked, Duration = TimeSpan.FromSeconds(10),
            };
            // A time-based condition reads no input, hence no input mappings. False is the node's
            // last constructor argument; the parent test below passes true for a node under other
            // conditions.
            var node = new NodeConditionTimebased(_env, _stage, Config(TcIoTAlySPNodeTypeDefinition.ConditionTimebased, properties, inputs: 0), false);

            Assert.Equal(RULE_ENGINE_ERROR.ERROR_OK, node.Init());

            var parameters = Parameters(node);
            // With Sunday counted first, Sunday is bit 0 (1) and Monday bit 1 (2), so the mask is
            // 3.
            Assert.Equal(("Weekly", "3"), (parameters["CTcAlyCalendar.Recurrence Mode"], parameters["CTcAlyCalendar.Day Of Week Mask"]));
            // The timer mode is TP, as the test name's pulse timer. Its Interval is the 10 s
            // Duration in nanoseconds: 10 × 1,000,000,000 = 10000000000.
            Assert.Equal(("TP", "10000000000"), (parameters["CTcAlyTimer_1Ch.Timer Mode"], parameters["CTcAlyTimer_1Ch.Interval"]));
            // the condition's result is the timer's output
            Assert.Equal("Output", Assert.Single(node.Outputs).Output.Name);

            // a parameter update, given as text, is kept and written to the modules
            node.UpdateParameter([new ParameterUpdate("7", "Duration", "00:00:20"), new ParameterUpdate("7", "WeekdayChecked", "2")]);
            parameters = Parameters(node);
            // The 20 s duration becomes 20000000000 ns, and the weekday value "2" becomes mask 4.
            Assert.Equal(("4", "20000000000"), (parameters["CTcAlyCalendar.Day Of Week Mask"], parameters["CTcAlyTimer_1Ch.Interval"]));
        }

        /// <summary>
        /// "&gt;=" is accepted and written as GreaterThanOrEqualTo. The reversed "=&gt;" makes Init
        /// return ERROR_NODE_INVALID_CONFIG, and its null expected operator skips the parameter
        /// check.
        /// </summary>
        [Theory]
        [InlineData(">=", RULE_ENGINE_ERROR.ERROR_OK, "GreaterThanOrEqualTo")]
        [InlineData("=>", RULE_ENGINE_ERROR.ERROR_NODE_INVALID_CONFIG, null)]
        public void Event_condition_on_a_constant_writes_operator_and_reference(string selectedOperator, RULE_ENGINE_ERROR result, string? op)
        {
            var properties = new TcIoTAlySPConditionEventbasedProperties
            {
                CompareMode = TcIoTAlySPConditionEventbasedInputMode.Boolean, CompareType = TcIoTAlySPConditionEventbasedCompareType.ConstantValue,
                ConditionDuration = TcIoTAlySPConditionDuration.SingleFlag, SelectedOperator = selectedOperator, TriggerValue = "true",
                SelectedVariable = new TcIoTAlySPSymbolConfiguration { SymbolID = 11, VarName = "bIn", VarType = "BOOL" },
            };
            // A condition without parent conditions, on a boolean input compared with a constant.
            var node = new NodeConditionEventbased(_env, _stage, Config(TcIoTAlySPNodeTypeDefinition.ConditionEventbased, properties), false);

            Assert.Equal(result, node.Init());

            if (op != null)
            {
                var parameters = Parameters(node);
                // a boolean trigger value is compared as a number
                Assert.Equal((op, "1"), (parameters["CTcAlyNumericalCompare_1Ch.Operator"], parameters["CTcAlyNumericalCompare_1Ch.Reference"]));
            }
        }

        [Fact]
        public void Condition_under_two_parent_conditions_ands_its_own_result_with_both_parents()
        {
            var properties = new TcIoTAlySPConditionEventbasedProperties
            {
                CompareMode = TcIoTAlySPConditionEventbasedInputMode.Boolean, CompareType = TcIoTAlySPConditionEventbasedCompareType.ConstantValue,
                ConditionDuration = TcIoTAlySPConditionDuration.SingleFlag, SelectedOperator = "==", TriggerValue = "true",
                SelectedVariable = new TcIoTAlySPSymbolConfiguration { SymbolID = 11, VarName = "bIn", VarType = "BOOL" },
            };
            // Builds each condition with its own id in the shared stage and requires its Init to
            // succeed before it is used.
            NodeConditionEventbased Condition(int id, bool hasParent)
            {
                var config = Config(TcIoTAlySPNodeTypeDefinition.ConditionEventbased, properties);
                config.NodeID = id;
                var condition = new NodeConditionEventbased(_env, _stage, config, hasParent);
                Assert.Equal(RULE_ENGINE_ERROR.ERROR_OK, condition.Init());
                return condition;
            }
            // Two conditions without parents. Their ConditionResult outputs will be linked as
            // parents of the third.
            var parents = new[] { Condition(1, false), Condition(2, false) }.Select(p => p.Outputs.Single(o => o.ID == RuleEngineConstants.ModuleOutputNames.ConditionResult).Output).ToArray();
            // True marks node 3 as having parents.
            var node = Condition(3, true);

            // the rule links each parent's result to the node's enable execution (041 MeasurementRule)
            Assert.Equal(RULE_ENGINE_ERROR.ERROR_OK, node.AddEnableExecutionInput(parents[0]));
            Assert.Equal(RULE_ENGINE_ERROR.ERROR_OK, node.AddEnableExecutionInput(parents[1]));

            // the AND module: input 0 the node's own result, then one input per parent
            var and = node.Modules.Single(m => m.Name == "_3_NodeEnabled").ModuleInstance;
            // The AND module's inputs sit under one dynamic input pointer. Three are expected:
            // input 0 is the node's own result, and each AddEnableExecutionInput adds one more.
            var inputs = and.SubMember.OfType<IDynamicModuleInputPointer>().Single().SubMember.OfType<IModuleInputPointer>().ToArray();
            Assert.Equal(3, inputs.Length);
            // Each parent's output must be linked to the input slot that follows its order of
            // addition; input 0 is not checked here.
            Assert.True(inputs[1].IsLinkedTo((IDataPointerSource)parents[0]));
            Assert.True(inputs[2].IsLinkedTo((IDataPointerSource)parents[1]));
        }
    }
}
