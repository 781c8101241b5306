/*
 * Implements the min/max/average action node with one module per used input mapping. A positive
 * IntervalTime selects the interval variant CTcAlyMinMaxAvgInterval_1Ch and writes the interval to
 * every module; otherwise the plain CTcAlyMinMaxAvg_1Ch is used. CreateNodeInputOutputs links each
 * module's 'Input' to its mapping key and exposes Min, Max and Avg as three outputs under the
 * mapping's three target symbols. UpdateNodeProps writes parameter updates back into the node
 * configuration.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using RuleEnginePipeline = TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    /// <summary>
    /// Implementation of the node
    /// </summary>
    internal class NodeActionMinMaxAvg : ActionNodeBase
    {       
        /// <summary>
        /// Reference to the node configuration
        /// </summary>
        public override TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline.TcIoTAlySPActionMinMaxAvgProperties NodeProps
        {
            get
            {
                return JsonConvert.DeserializeObject<TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline.TcIoTAlySPActionMinMaxAvgProperties>(NodeConfig.NodeProperties.ToString());
            }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="env"></param>
        /// <param name="stage"></param>
        /// <param name="nodeConfig"></param>
        public NodeActionMinMaxAvg(IRuleEngineEnvironment env, IStage stage,TcIoTAlySPRuleNodeConfiguration nodeConfig) : 
            base(env,stage,nodeConfig)
        {
        
        }
        /// <summary>
        /// See base doc
        /// </summary>
        /// <returns></returns>
        protected override RULE_ENGINE_ERROR CreateModules()
        {
            TwinCAT.Measurement.Engine.IModuleInfo moduleinfo = null;
            RULE_ENGINE_ERROR res = RULE_ENGINE_ERROR.ERROR_OK;
            // Example: IntervalTime 0 gives the plain module and any value above 0 the interval
            // module, and all modules of the node share that one type.
            if (NodeProps.IntervalTime > 0)
            {                
                moduleinfo = GetModuleInfo("CTcAlyMinMaxAvgInterval_1Ch");
            }
            else 
            {
                moduleinfo = GetModuleInfo("CTcAlyMinMaxAvg_1Ch");
            }
            if(moduleinfo == null) 
            {
                return (RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND);
            }
            
            var val = NodeConfig.UsedInputOutputMappings.Values.ToArray();
            foreach(var input in NodeConfig.UsedInputOutputMappings)
            {
                // Modules are created for every used mapping, including mappings with an empty
                // target list. Such modules get no node input or output later.
                var m = AddModule(moduleinfo,$"{NodeConfig.NodeID}_{input.Key.ToString()}");
                if(m == null) 
                {
                    return (RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED);
                }                
            }          
            return (res);
        }
        /// <summary>
        /// See base doc
        /// </summary>
        /// <returns></returns>
        protected override RULE_ENGINE_ERROR SetModuleParameters()
        {            
            if (NodeProps.IntervalTime > 0)
            {
                // Only the interval modules have an 'Interval' parameter, so nothing is written
                // for the plain type.
                foreach (var mod in Modules.Select(a => a.ModuleInstance))
                {
                    var res = FindWriteModuleParameter(mod, "Interval", NodeProps.IntervalTime.ToString());
                    if (res != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        return (res);
                    }
                }
            }
            return (RULE_ENGINE_ERROR.ERROR_OK);
        }

        /// <summary>
        /// See base doc
        /// </summary>
        /// <returns></returns>
        protected override RULE_ENGINE_ERROR CreateNodeInputOutputs()
        {            
            foreach(var input in NodeConfig.UsedInputOutputMappings)
            {
                // Mappings without targets are skipped here, so their modules stay unlinked.
                if (input.Value.Count != 0)
                {
                    var mod = FindModuleBySymbolName(input.Key.ToString());
                    if (mod == null)
                    {
                        return (RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND);
                    }
                    var inp = FindModuleInputByName(mod, "Input");
                    if (inp == null)
                    {
                        return (RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND);
                    }
                    Inputs.Add(new NodeInput(input.Key, inp));
                    var vals = input.Value.ToArray();
                    if (vals == null)
                    {
                        return (RULE_ENGINE_ERROR.ERROR_CONFIG_OUTPUT_SYMBOL_NOT_FOUND);
                    }
                    // The targets map by position to Min, Max and Avg, and any number other than
                    // three is rejected with a message.
                    if (vals.Length != 3)
                    {
                        RaiseMessage(new RuleEngineMessageArgs($"Not correct number of outputs in node {NodeConfig.NodeID}", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_OUTPUT_NOT_ADDED));
                        return (RULE_ENGINE_ERROR.ERROR_NODE_OUTPUT_NOT_ADDED);
                    }
                    Outputs.Add(new NodeOutput(vals[0].SymbolID, FindModuleOutputByName(mod, "Min"), vals[0]));
                    Outputs.Add(new NodeOutput(vals[1].SymbolID, FindModuleOutputByName(mod, "Max"), vals[1]));
                    Outputs.Add(new NodeOutput(vals[2].SymbolID, FindModuleOutputByName(mod, "Avg"), vals[2]));
                }
            }
            return (RULE_ENGINE_ERROR.ERROR_OK);
        }

        /// <summary>
        /// See base doc
        /// </summary>
        /// <param name="parameterUpdates"></param>
        protected override void UpdateNodeProps(List<ParameterUpdate> parameterUpdates)
        {           
            var props = NodeProps;
            var type = props.GetType();
            if(type == null)            
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not get the node-configuration-type",RuleEngineMessageType.Error,RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET));
            }
            
            foreach (var r in parameterUpdates) 
            {
                // Each update is written to the property it names on the properties object.
                var pi = type.GetProperty(r.Parameter);
                // An unknown property name is reported and skipped; the other updates are applied
                // and then stored back.
                if (pi == null)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not get property 'Parameter'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET));
                    continue;
                }
                pi.SetValue(props, new Newtonsoft.Json.Linq.JValue(r.Value).ToObject(pi.PropertyType), null);
            }
            // NodeProps is read anew from the configuration, so the changed props are written back to it.
            NodeConfig.NodeProperties = Newtonsoft.Json.Linq.JObject.FromObject(props);
        }
    }
}
