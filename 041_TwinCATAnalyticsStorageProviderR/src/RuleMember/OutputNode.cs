/*
 * Implements the output node, which creates no modules and forwards variables.
 * CreateNodeInputOutputs registers one input and one output per configured mapping, each without
 * an engine variable. MeasurementRule._CreateLinks later calls SetOutputVariable with the variable
 * that feeds each input, replacing the matching output's variable. Symbol configurations are
 * resolved from the pipeline configuration: MQTT source symbols first, then node mappings of the
 * rule containing this node, then logger mappings of other rules.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

internal class OutputNode : RuleNodeBase
{
    public override TcIoTAlySPOutputProperties NodeProps
    {
        get { return JsonConvert.DeserializeObject<TcIoTAlySPOutputProperties>(NodeConfig.NodeProperties.ToString())!; }
    }

    /// <summary>
    /// Pipeline-wide configuration, used only to resolve symbol configurations by ID.
    /// </summary>
    private TcIoTAlySPRuleEnginePipelineConfigPayload _PipelineConfig;

    public OutputNode(IRuleEngineEnvironment env,
        IStage stage,
        TcIoTAlySPRuleNodeConfiguration nodeConfig,
        TcIoTAlySPRuleEnginePipelineConfigPayload pipelineConfig) : base(env, stage, nodeConfig)
    {
        _PipelineConfig = pipelineConfig;
    }

    protected override RULE_ENGINE_ERROR CreateModules()
    {
        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    protected override RULE_ENGINE_ERROR SetModuleParameters()
    {
        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    protected override RULE_ENGINE_ERROR CreateNodeInputOutputs()
    {
        foreach (var mapping in NodeConfig.InputOutputMappings)
        {
            var symbolConfig = GetSymbolConfigById(mapping.Key);

            // The input keeps the mapping key as ID, and its symbol configuration is null when the
            // ID is found nowhere.
            Inputs.Add(new NodeInput(mapping.Key, null, symbolConfig));

            // The output uses the first target symbol's ID, or the input ID when the mapping has
            // no target; e.g. {5: [T9]} gives output 9, and {5: []} gives output 5.
            var targetSymbol = mapping.Value.FirstOrDefault();
            if (targetSymbol != null)
            {
                Outputs.Add(new NodeOutput(targetSymbol.SymbolID, null, targetSymbol));
            }
            else
            {
                Outputs.Add(new NodeOutput(mapping.Key, null, symbolConfig));
            }
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    private TcIoTAlySPSymbolConfiguration? GetSymbolConfigById(int symbolID)
    {
        // The first MQTT source containing the ID wins, before any rule is searched.
        foreach (var inputData in _PipelineConfig.DataManagement.ExternalSources.MqttData)
        {
            if (inputData.Symbols.Any(a => a.SymbolID == symbolID))
            {
                return inputData.Symbols.FirstOrDefault(a => a.SymbolID == symbolID);
            }
        }

        // In this case: Connecting two scripting-nodes
        foreach (var rule in _PipelineConfig.DataManagement.Rules)
        {
            // Within this node's own rule only node mappings are searched, and in other rules only
            // logger mappings.
            if (rule.Nodes.Any(a => a.NodeID == NodeID))
            {
                foreach (var node in rule.Nodes)
                {
                    if (node.InputOutputMappings.Values.Any(a => a.Any(b => b.SymbolID == symbolID)))
                    {
                        return node.InputOutputMappings.Values.FirstOrDefault(a => a.Any(b => b.SymbolID == symbolID))?.FirstOrDefault(a => a.SymbolID == symbolID);
                    }
                }
            }
            else
            {
                foreach (var logger in rule.Logger)
                {
                    if (logger.InputOutputMappings.Values.Any(a => a.Any(b => b.SymbolID == symbolID)))
                    {
                        return logger.InputOutputMappings.Values.FirstOrDefault(a => a.Any(b => b.SymbolID == symbolID))?.FirstOrDefault(a => a.SymbolID == symbolID);
                    }
                }
            }
        }

        return null;
    }

    protected override void UpdateNodeProps(List<ParameterUpdate> parameterUpdates)
    {
        var props = NodeProps;
        var myType = props.GetType();
        if (myType == null)
        {
            RaiseMessage(new RuleEngineMessageArgs("Could not get the node-configuration-type", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET));
        }

        foreach (var parameter in parameterUpdates)
        {
            var prop = myType.GetProperty(parameter.Parameter);
            if (prop == null)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not get property 'Parameter'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET));
                continue;
            }

            prop!.SetValue(props, new Newtonsoft.Json.Linq.JValue(parameter.Value).ToObject(prop.PropertyType), null);
        }
        // NodeProps is read anew from the configuration, so the changed props are written back to it.
        NodeConfig.NodeProperties = Newtonsoft.Json.Linq.JObject.FromObject(props);
    }

    public void SetOutputVariable(int inputSymbolID, IEngineVariable symbol, TcIoTAlySPSymbolConfiguration? symbolConfig = null)
    {
        // Unknown input IDs are ignored. A known ID is translated to the output ID the same way
        // CreateNodeInputOutputs chose it, and that output's variable is replaced.
        var intput = Inputs.FirstOrDefault(a => a.ID == inputSymbolID);
        if (intput != null)
        {
            var mapping = NodeConfig.InputOutputMappings[inputSymbolID];

            if (mapping != null)
            {
                // The ID is redirected to the first mapped target whenever a target exists, which
                // matches the output created for it. With no targets the input ID is kept, which
                // is the ID the output was created under.
                if (mapping.Count >= 1)
                {
                    inputSymbolID = mapping.FirstOrDefault()!.SymbolID;
                }
            }

            var output = Outputs.FirstOrDefault(a => a.ID == inputSymbolID);
            if (output != null)
            {
                output.ReplaceOutput(symbol);
            }
        }

    }

    /// <summary>
    /// Output nodes take no enable-execution gating. These overrides report success without
    /// creating or linking anything.
    /// </summary>
    public override RULE_ENGINE_ERROR AddEnableExecutionInput(IEngineVariable linkSource)
    {
        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    protected override IModule? _CreateEnableExecutionInput()
    {
        return null;
    }

    protected override RULE_ENGINE_ERROR _LinkEnableExecutionModule()
    {
        return RULE_ENGINE_ERROR.ERROR_OK;
    }
}
