/*
 * Implements the edge counter action node with one CTcAlyEdgeCounter_1Ch module per used input
 * mapping. CreateModules names each module '<NodeID>_<key>', and SetModuleParameters writes the
 * edge operator, converted from its configured text, and the edge threshold to every module.
 * CreateNodeInputOutputs finds each module by its key, exposes its 'Input' pin as the node input
 * for that key, and its Count, Edge and Last Event pins as three outputs. Each mapping must
 * therefore list exactly three target symbols. UpdateNodeProps writes parameter updates into the
 * properties and stores them back in the configuration.
 */
using Newtonsoft.Json;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using RuleEnginePipeline = TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    /// <summary>
    /// Implementation of the edge counter
    /// </summary>
    internal class NodeActionEdgeCounter : ActionNodeBase
    {  
        /// <summary>
        /// Reference to the node configuration
        /// </summary>
        public override TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline.TcIoTAlySPEdgeCounterProperties NodeProps
        {
            get
            {
                // Parsed from the node configuration text on every read, so the returned object is
                // a fresh copy.
                return JsonConvert.DeserializeObject<TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline.TcIoTAlySPEdgeCounterProperties>(NodeConfig.NodeProperties.ToString());
            }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="env"></param>
        /// <param name="stage"></param>
        /// <param name="nodeConfig"></param>
        public NodeActionEdgeCounter(IRuleEngineEnvironment env, IStage stage,TcIoTAlySPRuleNodeConfiguration nodeConfig) : 
            base(env,stage,nodeConfig)
        {
        
        }
        /// <summary>
        /// See base doc
        /// </summary>
        /// <returns></returns>
        protected override RULE_ENGINE_ERROR CreateModules()
        {
            RULE_ENGINE_ERROR res = RULE_ENGINE_ERROR.ERROR_OK;
            // Without this module type no module is created, and the node fails with
            // ERROR_MODULE_MODULEINFO_NOT_FOUND.
            var moduleinfo = GetModuleInfo("CTcAlyEdgeCounter_1Ch");
            if(moduleinfo == null) 
            {
                return (RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND);
            }
            var val = NodeConfig.UsedInputOutputMappings.Values.ToArray();
            foreach(var input in NodeConfig.UsedInputOutputMappings)
            {
                // Example: node 4 with mapping keys 10 and 11 gets modules '4_10' and '4_11'; the
                // first failed creation stops the loop.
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
            RULE_ENGINE_ERROR res = RULE_ENGINE_ERROR.ERROR_OK;
            foreach(var mod in Modules.Where(a => a.ModuleInstance != null).Select(a=>a.ModuleInstance)) 
            {
                // The operator text is converted by ModuleOperatorConverter and written as the
                // converted value's text. It is recomputed for each module, but the value is the
                // same for all of them.
                var addCnt = ModuleOperatorConverter.GetComparisionOperatorOfString(NodeProps.OperatorEdge);
                res = FindWriteModuleParameter(mod, "Operator Edge", addCnt.ToString());
                if(res != RULE_ENGINE_ERROR.ERROR_OK) 
                {
                    return (res);
                }
                res = FindWriteModuleParameter(mod, "Threshold Edge", NodeProps.ThresholdEdge.ToString());
                if(res != RULE_ENGINE_ERROR.ERROR_OK) 
                {
                    return (res);
                }
            }            
            return (res);
        }
        /// <summary>
        /// See base doc
        /// </summary>
        /// <returns></returns>
        protected override RULE_ENGINE_ERROR CreateNodeInputOutputs()
        {            
            foreach(var input in NodeConfig.UsedInputOutputMappings)
            {
                var mod = FindModuleBySymbolName(input.Key.ToString());
                if(mod == null) 
                {
                    return (RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND);
                }
                var inp = FindModuleInputByName(mod, "Input");
                if(inp == null) 
                {
                    return (RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND);
                }
                Inputs.Add(new NodeInput(input.Key, inp));
                var vals = input.Value.ToArray();
                if(vals == null) 
                {
                    return (RULE_ENGINE_ERROR.ERROR_CONFIG_OUTPUT_SYMBOL_NOT_FOUND);
                }
                // The three targets map by position: the first gets Count, the second Edge and the
                // third Last Event. Any other number of targets is rejected with a message.
                if(vals.Length != 3)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Not correct number of outputs in node {NodeConfig.NodeID}", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_OUTPUT_NOT_ADDED));
                    return (RULE_ENGINE_ERROR.ERROR_NODE_OUTPUT_NOT_ADDED);
                }
                Outputs.Add(new NodeOutput(vals[0].SymbolID, FindModuleOutputByName(mod, "Count"),vals[0]));
                Outputs.Add(new NodeOutput(vals[1].SymbolID, FindModuleOutputByName(mod, "Edge"), vals[1]));
                Outputs.Add(new NodeOutput(vals[2].SymbolID, FindModuleOutputByName(mod, "Last Event"), vals[2]));
            }            
            return (RULE_ENGINE_ERROR.ERROR_OK);
        }
        /// <summary>
        /// See base doc
        /// </summary>
        /// <param name="parameterUpdates"></param>
        protected override void UpdateNodeProps(System.Collections.Generic.List<ParameterUpdate> parameterUpdates)
        {
            var props = NodeProps;
            var type = props.GetType();
            if(type == null)            
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not get the node-configuration-type",RuleEngineMessageType.Error,RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET));
            }
            foreach (var r in parameterUpdates) 
            {
                // Each update looks up the property it names on the properties type and sets it
                // on the properties object.
                var pi = type.GetProperty(r.Parameter);
                // A name that is not a property of the properties type is reported and skipped;
                // the remaining updates are still applied.
                if (pi == null)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not get property 'Parameter'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET));
                    continue;
                }
                // The update value is wrapped in a JValue and converted to the property's own type
                // before it is set.
                pi.SetValue(props, new Newtonsoft.Json.Linq.JValue(r.Value).ToObject(pi.PropertyType), null);                
            }
            // NodeProps is read anew from the configuration, so the changed props are written back to it.
            NodeConfig.NodeProperties = Newtonsoft.Json.Linq.JObject.FromObject(props);
        }
    }
}
