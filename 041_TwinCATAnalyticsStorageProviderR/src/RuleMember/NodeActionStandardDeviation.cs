/*
 * Implements the standard deviation action node with a single multi-channel
 * CTcAlyStandardDeviation module that serves all used input mappings. SetModuleParameters writes
 * the Bessel correction, window size, window mode and channel count. CreateNodeInputOutputs then
 * pairs the module's dynamic inputs and outputs with the mapping keys by position. Each mapping
 * yields one node input under its key and one node output under its first target symbol's ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
  internal class NodeActionStandardDeviation : ActionNodeBase
  {
    public override TcIoTAlySPActionStdDeviationProperties NodeProps
    {
      get
      {
        return
          Newtonsoft.Json.JsonConvert.DeserializeObject<TcIoTAlySPActionStdDeviationProperties>(
            NodeConfig.NodeProperties.ToString());
      }
    }

    public NodeActionStandardDeviation(IRuleEngineEnvironment env, IStage stage, TcIoTAlySPRuleNodeConfiguration nodeConfig) : base(env, stage, nodeConfig)
    {
    }

    protected override RULE_ENGINE_ERROR CreateModules()
    {
      RULE_ENGINE_ERROR error = RULE_ENGINE_ERROR.ERROR_OK;
      IModuleInfo moduleInfo = GetModuleInfo("CTcAlyStandardDeviation");
      if (moduleInfo == null)
      {
        return RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND;
      }

      // One module for the whole node, named by the node ID; the number of channels is set through
      // 'Num Channels' below.
      IModule module = AddModule(moduleInfo, $"{NodeConfig.NodeID}", true);
      if (module == null)
      {
        return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED;
      }

      return error;
    }

    protected override RULE_ENGINE_ERROR SetModuleParameters()
    {
      RULE_ENGINE_ERROR error = RULE_ENGINE_ERROR.ERROR_OK;
      IModule module = FindModuleByModuleTypeName("CTcAlyStandardDeviation");
      if (module == null)
      {
        return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
      }

      error = FindWriteModuleParameter(module, "Use Bessel Correction", NodeProps.UseBesselCorrectation.ToString());
      if (error != RULE_ENGINE_ERROR.ERROR_OK)
      {
        return error;
      }

      error = FindWriteModuleParameter(module, "Window Size", NodeProps.WindowSize.ToString());
      if (error != RULE_ENGINE_ERROR.ERROR_OK)
      {
        return error;
      }

      error = FindWriteModuleParameter(module, "Window Mode", NodeProps.SelectedWindowMode.ToString());
      if (error != RULE_ENGINE_ERROR.ERROR_OK)
      {
        return error;
      }

      // The channel count equals the number of used mappings, e.g. two mapped symbols give 2. The
      // dynamic pin counts checked in CreateNodeInputOutputs must match it.
      error = FindWriteModuleParameter(module, "Num Channels", NodeConfig.UsedInputOutputMappings.Count.ToString());


      return error;
    }

    protected override RULE_ENGINE_ERROR CreateNodeInputOutputs()
    {
      IModule module = FindModuleByModuleTypeName("CTcAlyStandardDeviation");
      if (module == null)
      {
        RaiseMessage(new RuleEngineMessageArgs($"Module {NodeConfig.NodeID} not found in node {NodeConfig.NodeID}",RuleEngineMessageType.Error,RULE_ENGINE_ERROR.ERROR_NODE_INPUT_OUTPUT_NOT_ADDED, null));
        return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
      }
      
      List<IModuleInputPointer> dynamicModuleInputs = GetDynamicModuleInputs(module);
      if (dynamicModuleInputs == null)
      {
        return RULE_ENGINE_ERROR.ERROR_MODULE_DYNAMIC_INPUTS_NOT_FOUND;
      }

      // Example: keys [7, 9] attach dynamic input 0 to symbol 7 and input 1 to symbol 9, and
      // output i then belongs to the same key.
      var usedSymbolIDs = NodeConfig.UsedInputOutputMappings.Keys.ToArray();
      if (dynamicModuleInputs == null || dynamicModuleInputs.Count != usedSymbolIDs.Length)
      {
        RaiseMessage(new RuleEngineMessageArgs("Not correct dynamic inputs",RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_DYNAMIC_INPUTS_WRONG_SIZE, null));
        return RULE_ENGINE_ERROR.ERROR_NODE_DYNAMIC_INPUTS_WRONG_SIZE;
      }

      for (int i = 0; i < dynamicModuleInputs.Count; i++)
      {
        IModuleInputPointer currInputPointer = dynamicModuleInputs[i];
        if (currInputPointer == null)
        {
          return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
        }

        NodeInput nodeInput = new NodeInput(usedSymbolIDs[i], currInputPointer);
        Inputs.Add(nodeInput);
      }

      var dynamicModuleOutputs = GetDynamicModuleOutputs(module);
      if (dynamicModuleOutputs == null || dynamicModuleOutputs.Count != usedSymbolIDs.Length)
      {
        RaiseMessage(new RuleEngineMessageArgs("Not correct dynamic outputs",  RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_DYNAMIC_OUTPUTS_WRONG_SIZE, null));
        return RULE_ENGINE_ERROR.ERROR_NODE_DYNAMIC_OUTPUTS_WRONG_SIZE;
      }

      for (int i = 0; i < dynamicModuleOutputs.Count; i++)
      {
        IModuleOutput currOutput = dynamicModuleOutputs[i];
        if (currOutput == null)
        {
          return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;
        }

        // Each output gets the ID of the first target of its key's mapping; a mapping without
        // targets fails the node.
        var symbolConfig = NodeConfig.UsedInputOutputMappings[usedSymbolIDs[i]].FirstOrDefault();
        if (symbolConfig == null)
        {
          return RULE_ENGINE_ERROR.ERROR_CONFIG_OUTPUT_SYMBOL_NOT_FOUND;
        }
        NodeOutput nodeOutput = new NodeOutput(symbolConfig.SymbolID, currOutput, symbolConfig);
        Outputs.Add(nodeOutput);
      }

      return RULE_ENGINE_ERROR.ERROR_OK;
    }

    protected override void UpdateNodeProps(
      List<ParameterUpdate> parameterUpdates)
    {
      TcIoTAlySPActionStdDeviationProperties nodeProps = this.NodeProps;
      Type configType = nodeProps.GetType();
      if (configType == null)
        this.RaiseMessage(new RuleEngineMessageArgs( "Could not get the node-configuration-type", RuleEngineMessageType.Error,RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET,null));
      foreach (ParameterUpdate parameterUpdate in parameterUpdates )
      {
        System.Reflection.PropertyInfo property =
          configType.GetProperty(parameterUpdate.Parameter);
        // An unknown property name is reported and skipped, and the remaining updates are still
        // written back.
        if (property == null)
        {
          this.RaiseMessage(new RuleEngineMessageArgs("Could not get property 'Parameter'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET,null));
          continue;
        }
        property.SetValue(nodeProps, new Newtonsoft.Json.Linq.JValue(parameterUpdate.Value).ToObject(property.PropertyType));
      }
      // NodeProps is read anew from the configuration, so the changed props are written back to it.
      NodeConfig.NodeProperties = Newtonsoft.Json.Linq.JObject.FromObject(nodeProps);
    }
  }
}
