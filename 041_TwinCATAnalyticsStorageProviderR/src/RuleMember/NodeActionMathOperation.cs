/*
 * Implements the math operation action node with up to two module types. With one used input
 * mapping only a single-channel CTcAlyMathOperation_1Ch module exists. With several, a
 * multi-channel CTcAlyMathOperation combines all inputs, and when a constant value operand is also
 * used, its 'Result' feeds a single-channel module that applies the value. CreateModules decides
 * this layout and stores it in _multiChannelModuleRequired, which SetModuleParameters and
 * CreateNodeInputOutputs read, so CreateModules has to run before them. On success the node
 * exposes exactly one output, the 'Result' of the last module in the chain.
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
    /// Implementation of the mathematical operation action node
    /// </summary>
    internal class NodeActionMathOperation : ActionNodeBase
    {
        /// <summary>
        /// Flag to define if a multi-channel module is required
        /// </summary>
        bool _multiChannelModuleRequired = false;
        /// <summary>
        /// Node configuration of this instance
        /// </summary>
        public override TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline.TcIoTAlySPMathOperationProperties NodeProps
        {
            get
            {
                return JsonConvert.DeserializeObject<TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline.TcIoTAlySPMathOperationProperties>(NodeConfig.NodeProperties.ToString());
            }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="env"></param>
        /// <param name="stage"></param>
        /// <param name="nodeConfig"></param>
        public NodeActionMathOperation(IRuleEngineEnvironment env, IStage stage, TcIoTAlySPRuleNodeConfiguration nodeConfig) :
            base(env, stage, nodeConfig)
        {

        }
        /// <summary>
        /// See base doc
        /// </summary>
        /// <returns></returns>
        protected override RULE_ENGINE_ERROR CreateModules()
        {
            RULE_ENGINE_ERROR res = RULE_ENGINE_ERROR.ERROR_OK;
            //First we create the multiple channel module if necessary
            _multiChannelModuleRequired = NodeConfig.UsedInputOutputMappings.Count > 1;
            IModule mcm = null;
            // Example: mappings for symbols 3 and 4 need the multi-channel module, while a single
            // mapping skips it.
            if (_multiChannelModuleRequired)
            {
                var moduleinfo = GetModuleInfo("CTcAlyMathOperation");
                if (moduleinfo == null)
                {
                    return (RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND);
                }
                mcm = AddModule(moduleinfo, $"{NodeConfig.NodeID}");
                if (mcm == null)
                {
                    return (RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED);
                }
            }
            //Second, we have to check if we need to add a single-channel module
            if (NodeProps.UseValue || (!_multiChannelModuleRequired))
            {
                // Also created when a value operand is configured on top of the multi-channel
                // module. Both modules carry the node ID as their name, and they are told apart by
                // module type.
                var moduleinfo = GetModuleInfo("CTcAlyMathOperation_1Ch");
                if (moduleinfo == null)
                {
                    return (RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND);
                }
                var m = AddModule(moduleinfo, $"{NodeConfig.NodeID}");
                if (m == null)
                {
                    return (RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED);
                }
                // The multi-channel 'Result' is linked into the single-channel 'Input', so the
                // value operation works on the combined result. The method returns the link's
                // result.
                if (_multiChannelModuleRequired)
                {
                    //We need to create a module-link to the output of the multichannel-module
                    var w = FindModuleOutputByName(mcm, "Result");
                    if (w == null)
                    {
                        return (RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND);
                    }
                    var wi = FindModuleInputByName(m, "Input");
                    if (wi == null)
                    {
                        return (RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND);
                    }
                    res = CreateEngineLink(w, wi);
                    return (res);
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
            // Writes the variable operator and the channel count to the multi-channel module. When
            // a value operand is used, it then writes the value operator and the operand to the
            // single-channel module. With a single mapping and no value operand, the
            // single-channel module receives no parameters here.
            RULE_ENGINE_ERROR res = RULE_ENGINE_ERROR.ERROR_OK;
            //First, we set the parameters of the multi-channel module if required:
            if (_multiChannelModuleRequired)
            {
                var m = FindModuleByModuleTypeName("CTcAlyMathOperation");
                if (m == null)
                {
                    return (RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND);
                }
                var op = ModuleOperatorConverter.GetMathOperatorOfString(NodeProps.VariableOperator);
                res = FindWriteModuleParameter(m, "Mathematical Operator", op.ToString());
                if (res != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return res;
                }
                // The channel count equals the number of used mappings, e.g. three mapped symbols
                // give 3, and CreateNodeInputOutputs checks the dynamic inputs against the same
                // count.
                res = FindWriteModuleParameter(m, "Num Channels", NodeConfig.UsedInputOutputMappings.Count.ToString());
                if (res != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return res;
                }
            }
            if (NodeProps.UseValue)
            {
                //Second, we have to set the parameter of the single channel module if necessary
                var m = FindModuleByModuleTypeName("CTcAlyMathOperation_1Ch");
                if (m == null)
                {
                    return (RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND);
                }
                var op = ModuleOperatorConverter.GetMathOperatorOfString(NodeProps.ValueOperator);
                res = FindWriteModuleParameter(m, "Mathematical Operator", op.ToString());
                if (res != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return res;
                }
                res = FindWriteModuleParameter(m, "Mathematical Operand", NodeProps.MathOperand.ToString());
                return (res );
            }
            return (res);
        }
        /// <summary>
        /// See base doc
        /// </summary>
        /// <returns></returns>
        protected override RULE_ENGINE_ERROR CreateNodeInputOutputs()
        {
            // Node inputs come from the multi-channel module's dynamic inputs when that module
            // exists, otherwise from the single-channel 'Input'.
            IModule _multiChannelModule = null;    
            if (_multiChannelModuleRequired)
            {
                _multiChannelModule = FindModuleByModuleTypeName("CTcAlyMathOperation");
                if (_multiChannelModule == null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
                }
                var inps = GetDynamicModuleInputs(_multiChannelModule);
                if (inps == null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_DYNAMIC_INPUTS_NOT_FOUND;
                }
                // Dynamic inputs pair with mapping keys by position, so the counts must match
                // exactly. For example, keys [3, 4, 9] attach input 0 to symbol 3, input 1 to
                // symbol 4 and input 2 to symbol 9.
                var keys = NodeConfig.UsedInputOutputMappings.Keys.ToArray();
                if (inps == null || inps.Count != keys.Length)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Not correct dynamic inputs", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_DYNAMIC_INPUTS_WRONG_SIZE));
                    return RULE_ENGINE_ERROR.ERROR_NODE_DYNAMIC_INPUTS_WRONG_SIZE;
                }
                for (int i = 0; i < inps.Count; i++)
                {
                    var inp = inps[i];
                    if (inp == null)
                    {
                        return RULE_ENGINE_ERROR.ERROR_MODULE_DYNAMIC_INPUTS_NOT_FOUND;
                    }
                    Inputs.Add(new NodeInput(keys[i], inp));
                }
            }
            else
            {
                //We only have a single channel module instance:
                IModule singeModule = FindModuleByModuleTypeName("CTcAlyMathOperation_1Ch");
                if (singeModule == null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
                }
                var inp = FindModuleInputByName(singeModule, "Input");
                if (inp == null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
                }
                // With a single channel, the first and only mapping key names the input.
                Inputs.Add(new NodeInput(NodeConfig.UsedInputOutputMappings.FirstOrDefault().Key, inp));
            }
            IModuleOutput output = null;
            // Uses the same condition under which CreateModules created the single-channel module,
            // so the output is taken from the end of the chain.
            if (NodeProps.UseValue || !_multiChannelModuleRequired)
            {
                //If a value operator is used, we need to connect to the single channel module instance
                //If we only have one input, we always use a single channel module, so that there is also no multi-channel module instance created.
                IModule singeModule = FindModuleByModuleTypeName("CTcAlyMathOperation_1Ch");
                if (singeModule == null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
                }
                output = FindModuleOutputByName(singeModule, "Result");
            }
            else
            {
                output = FindModuleOutputByName(_multiChannelModule, "Result");
            }
            if (output == null)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not find result output", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_OUTPUT_NOT_ADDED));
                return RULE_ENGINE_ERROR.ERROR_NODE_OUTPUT_NOT_ADDED;
            }
            // The output symbol is the target of the first mapping that has exactly one target;
            // e.g. {3: [], 4: [A]} gives A's SymbolID. Mappings with no targets or several are
            // passed over, and if none qualifies the node fails.
            var o0 = NodeConfig.UsedInputOutputMappings.Where(a => a.Value != null && a.Value.Count == 1).FirstOrDefault().Value?.FirstOrDefault();
            if (o0 == null)
            {
                return RULE_ENGINE_ERROR.ERROR_CONFIG_OUTPUT_SYMBOL_NOT_FOUND;
            }
            Outputs.Add(new NodeOutput(o0.SymbolID, output, o0));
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
            if (type == null)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not get the node-configuration-type", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET));
            }
            foreach (var r in parameterUpdates)
            {
                var pi = type.GetProperty(r.Parameter);
                // An unknown property name is reported and skipped. Each other update value is
                // converted to its property's type and set before the properties are stored back.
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
