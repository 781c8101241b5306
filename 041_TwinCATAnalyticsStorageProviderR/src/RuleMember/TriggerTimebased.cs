/*
 * Builds a time-based trigger node by wiring one analytics module into the rule: a calendar module
 * when a condition type is set, otherwise a min/max/avg interval module. The chosen module's input
 * is registered as the node's timeline input and one of its outputs as the condition result. A
 * missing module, input or output stops the build with the matching error code.
 */
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    // Timebased trigger which generates trigger if timebased rule is true
    class TriggerTimebased : NodeConditionTimebased
    {
        /// <summary>
        /// Deserializes the node properties on every access, so each read returns a new object; the
        /// config passed to the constructor is kept separately in TimebasedTriggerConfig.
        /// </summary>
        public override TcIoTAlySPConditionTimebasedProperties NodeProps => JsonConvert.DeserializeObject<TcIoTAlySPConditionTimebasedProperties>(NodeConfig.NodeProperties.ToString());
        public TcIoTAlySPConditionTimebasedProperties TimebasedTriggerConfig { get; set; }

        public TriggerTimebased(IRuleEngineEnvironment env, IStage stage, TcIoTAlySPRuleNodeConfiguration nodeConfig, TcIoTAlySPConditionTimebasedProperties timebasedTriggerConfig) : base(env, stage, nodeConfig, false)
        {
            TimebasedTriggerConfig = timebasedTriggerConfig;
        }
        protected override RULE_ENGINE_ERROR CreateNodeInputOutputs()
        {
            // The enum's default value selects the interval module branch, and every other
            // condition type uses the calendar module.
            if(NodeProps.ConditionType != default(TcIoTAlySPConditionTimebasedTypes))
            {
                var module = FindModuleByModuleTypeName(RuleEngineConstants.ModuleTypeNames.CTcAlyCalendar, false);
                if (module == null)
                    return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;

                var inputTimeline = FindModuleInputByName(module, "Enable Execution");
                if (inputTimeline == null)
                    return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
                else
                    this.Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.Timeline, inputTimeline, null));

                var outputEvent = this.FindModuleOutputByName(module, "Event");
                if (outputEvent == null)
                    return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;
                else
                    this.AddConditionResultOutput(outputEvent);
            }
            
            else
            {
                // This literal equals
                // RuleEngineConstants.ModuleTypeNames.CTcAlyMinMaxAvgInterval_1Ch.
                var module = FindModuleByModuleTypeName("CTcAlyMinMaxAvgInterval_1Ch", false);
                if (module == null)
                    return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;

                // The interval module's Input is registered under the same Timeline index that the
                // calendar branch uses for its Enable Execution input.
                var inputTimeline = FindModuleInputByName(module, "Input");
                if (inputTimeline == null)
                    return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
                else
                    this.Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.Timeline, inputTimeline, null));

                var outputNewResult = this.FindModuleOutputByName(module, "New Result");
                if (outputNewResult == null)
                    return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;
                else
                    this.AddConditionResultOutput(outputNewResult);
            }
            // Reached only when the module, input and output were all found in the chosen branch;
            // an input added before an early error return stays in Inputs.
            return RULE_ENGINE_ERROR.ERROR_OK;
        }
    }
}
