/*
 * Implements the downsampling action node as one CTcAlyDownsampling_1Ch module per used input
 * mapping. CreateModules names each module after the node ID and the mapping key, and
 * SetModuleParameters writes the configured downsampling factor to every module.
 * CreateNodeInputOutputs finds each module again by its key, exposes its 'Input' pin as a node
 * input and its 'Out' pin as a node output under the first mapped target's symbol ID.
 * UpdateNodeProps applies parameter updates by property name and stores them back into the node
 * configuration.
 */
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using System.Reflection;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

internal class NodeActionDownsampling : ActionNodeBase
{

    public override TcIoTAlySPActionDownsamplingProperties NodeProps
    {
        // Deserialized from the configuration on every read, so each access returns a new object,
        // and changes to it are lost unless written back.
        get => JsonConvert.DeserializeObject<TcIoTAlySPActionDownsamplingProperties>(NodeConfig.NodeProperties.ToString());
    }

    public NodeActionDownsampling(IRuleEngineEnvironment env, IStage stage, TcIoTAlySPRuleNodeConfiguration nodeConfig) : base(env, stage, nodeConfig)
    {
    }

    protected override RULE_ENGINE_ERROR CreateModules()
    {
        var retVal = RULE_ENGINE_ERROR.ERROR_OK;

        IModuleInfo moduleInfo = GetModuleInfo("CTcAlyDownsampling_1Ch");

        if (moduleInfo == null)
        {
            return RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND;
        }

        foreach(KeyValuePair<int, List<TcIoTAlySPSymbolConfiguration>> ioMapping in NodeConfig.UsedInputOutputMappings)
        {
            TwinCAT.Measurement.Engine.IModuleInfo _ModuleInfo = moduleInfo;
            // Example: node 7 with mapping key 12 gives the module name '7_12'. The key is also
            // what CreateNodeInputOutputs searches for.
            string _ModuleName = $"{NodeConfig.NodeID}_{ioMapping.Key.ToString()}";

            IModule module = AddModule(_ModuleInfo, _ModuleName, true);

            if (module == null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED;
            }
        }

        return retVal;
    }

    protected override RULE_ENGINE_ERROR SetModuleParameters()
    {
        foreach (var module in Modules.Where(a => a.ModuleInstance != null).Select(a => a.ModuleInstance))
        {
            // Every module of the node gets the same factor; the first failed write stops the
            // loop.
            var retVal1 = FindWriteModuleParameter(module, "Downsampling Factor", NodeProps.DownsamplingFactor.ToString());
            if (retVal1 != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return retVal1;
            }
        }

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    protected override RULE_ENGINE_ERROR CreateNodeInputOutputs()
    {
        foreach(KeyValuePair<int, List<TcIoTAlySPSymbolConfiguration>> ioMapping in NodeConfig.UsedInputOutputMappings)
        {
            int inputOutputID = ioMapping.Key;
            IModule module = FindModuleBySymbolName(inputOutputID.ToString(), true);
            if (module == null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
            }

            IModuleInputPointer _input = FindModuleInputByName(module, "Input");

            if (_input == null) 
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND; 
            }
            // The input is registered before the target symbol is checked, so a mapping without
            // targets leaves a node input without a matching output.
            Inputs.Add(new NodeInput(ioMapping.Key, _input, null));

            TcIoTAlySPSymbolConfiguration symbolConfig = ioMapping.Value.FirstOrDefault();
            if (symbolConfig == null)
            {
                return RULE_ENGINE_ERROR.ERROR_CONFIG_OUTPUT_SYMBOL_NOT_FOUND;
            }

            IModuleOutput _output = FindModuleOutputByName(module, "Out");

            if (_output == null) 
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND; 
            }

            // The output carries the first target's SymbolID, not the mapping key, and downstream
            // nodes and loggers find it by that ID.
            Outputs.Add(new NodeOutput(symbolConfig.SymbolID, _output, symbolConfig));
        }
        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    protected override void UpdateNodeProps(List<ParameterUpdate> parameterUpdates)
    {
        var nodeProps = NodeProps;
        Type configType = nodeProps.GetType();

        if (configType == null) 
        {
            RaiseMessage(new RuleEngineMessageArgs("Could not get the node-configuration-type", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET));
        }

        foreach(var update in parameterUpdates)
        {
            PropertyInfo propertyInfo = configType.GetProperty(update.Parameter);

            // An unknown property name is reported and skipped; the remaining updates are still
            // applied.
            if (propertyInfo == null)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not get property 'Parameter'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET));
                continue;
            }

            propertyInfo.SetValue(nodeProps, new Newtonsoft.Json.Linq.JValue(update.Value).ToObject(propertyInfo.PropertyType));
        }
        // NodeProps is read anew from the configuration, so the changed props are written back to it.
        NodeConfig.NodeProperties = Newtonsoft.Json.Linq.JObject.FromObject(nodeProps);
    }
}
