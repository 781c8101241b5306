using System;
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;

namespace TF3520.Tests.RuleEngine
{
    /// <summary>Pipeline configurations (002) as the configurator sends them: one rule on a live MQTT stream.</summary>
    static class RulePipelines
    {
        public const int SourceId = 100;

        /// <summary>
        /// A rule of the type and with the node given (downsampling by 5), reading 'MAIN.stMachine.Speed' (LREAL) of the stream and recording
        /// the node's result through an output node into the storage given; with a condition ("Speed > 10") the node runs under it,
        /// with a trigger the (batch) rule starts on "Running == true" of the stream.
        /// </summary>
        public static TcIoTAlySPRuleEnginePipelineConfigPayload Pipeline(Guid broker, string topic, TcIoTAlySPRuleTypes type, TcIoTAlySPNodeTypeDefinition node, Guid storage = default, bool condition = false, bool trigger = false)
        {
            var value = new TcIoTAlySPSymbolConfiguration { SymbolID = 1, RuleId = 1, VarName = "MAIN.stMachine.Speed", VarShortName = "MAIN.stMachine.Speed", VarType = "LREAL" };
            var config = new TcIoTAlySPRuleEnginePipelineConfigPayload();
            config.DataManagement.ExternalSources.MqttData.Add(new TcIoTAlySPRuleMqttInputSource
            {
                ID = SourceId, BrokerGuid = broker, StreamTopic = topic, CycleTime = 100000, Symbols = { value },
            });
            config.DataManagement.Rules.Add(new TcIoTAlySPRuleConfiguration
            {
                RuleAlias = "Rule 1", RuleID = 1, RuleType = type,
                InputSources = { new TcIoTAlySPRuleInputSource { ID = SourceId } },
                Nodes =
                {
                    new TcIoTAlySPRuleNodeConfiguration { NodeID = 1, NodeType = TcIoTAlySPNodeTypeDefinition.InputNode, ChildNodeIDs = { condition ? 4 : 2 }, InputOutputMappings = { [1] = new() { value } } },
                    new TcIoTAlySPRuleNodeConfiguration { NodeID = 2, NodeType = node, NodeProperties = "{\"DownsamplingFactor\":5}", ChildNodeIDs = { 3 }, InputOutputMappings = { [1] = new() { value } } },
                    new TcIoTAlySPRuleNodeConfiguration { NodeID = 3, NodeType = TcIoTAlySPNodeTypeDefinition.OutputNode, InputOutputMappings = { [1] = new() { value } } },
                },
                Logger = { new TcIoTAlySPRuleLoggerConfiguration { Topic = "Rule1/200", CycleTimeTcBase = 100000, ParentNodes = { 3 }, InputOutputMappings = new() { [1] = new() { value } } } },
                Recordings = { new TcIoTAlySPRecordData_Cmd { Alias = "Rule 1", Topic = "Rule1/200", Storage = storage == default ? Guid.NewGuid() : storage } },
            });
            if (condition)
                config.DataManagement.Rules[0].Nodes.Add(new TcIoTAlySPRuleNodeConfiguration
                {
                    NodeID = 4, NodeType = TcIoTAlySPNodeTypeDefinition.ConditionEventbased, ChildNodeIDs = { 2 }, InputOutputMappings = { [1] = new() { value } },
                    NodeProperties = JsonConvert.SerializeObject(new TcIoTAlySPConditionEventbasedProperties { CompareType = TcIoTAlySPConditionEventbasedCompareType.ConstantValue, SelectedOperator = ">", TriggerValue = "10", SelectedVariable = value }),
                });
            if (trigger)
            {
                var running = new TcIoTAlySPSymbolConfiguration { SymbolID = 2, RuleId = 1, VarName = "MAIN.stMachine.Running", VarShortName = "MAIN.stMachine.Running", VarType = "BOOL" };
                config.DataManagement.ExternalSources.MqttData[0].Symbols.Add(running);
                // the trigger reads its variable from the stream of a logger that records it (041 RuleBase): input node, output node, logger
                config.DataManagement.Rules[0].Nodes[0].InputOutputMappings[2] = config.DataManagement.Rules[0].Nodes[2].InputOutputMappings[2] = new() { running };
                config.DataManagement.Rules[0].Logger[0].InputOutputMappings[2] = new() { running };
                config.DataManagement.Rules[0].Trigger.Eventbased.Add(new TriggerEventbasedConfiguration { TriggerID = 10, TriggerName = "Running", CompareMode = TcIoTAlySPConditionEventbasedInputMode.Boolean, CompareType = TcIoTAlySPConditionEventbasedCompareType.ConstantValue, SelectedOperator = "==", TriggerValue = "true", SelectedVariable = running });
            }
            return config;
        }
    }
}
