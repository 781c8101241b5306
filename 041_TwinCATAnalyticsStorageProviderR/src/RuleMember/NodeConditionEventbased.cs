/*
 * Implements the event-based condition node, which turns a comparison on incoming values into a
 * condition result signal for its children and loggers. The compare type decides the module graph:
 * a constant or a second variable compared by a numerical or string compare module feeding an edge
 * counter, or a comparison with the previous value built from a shift buffer, a two-channel
 * compare and a logic operation counter. String not-equals cases add a numerical compare used as
 * negation, and a time-interval duration adds a timer linked to the edge signal. CreateModules
 * builds and links the graph, SetModuleParameters fills the compare and timer modules, and
 * CreateNodeInputOutputs finds the same modules by type name, attaches the node inputs and selects
 * the condition result. The special-case flags computed in the constructor keep these steps
 * choosing the same modules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Payload;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    /// <summary>
    /// Implements the node of type condition event based, provided by <see cref="TcIoTAlySPConditionEventbasedProperties"/>
    /// </summary>
    /// <seealso cref="TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember.ConditionNodeBase" />
    internal class NodeConditionEventbased : ConditionNodeBase
    {
        /// <summary>
        /// True for string compare mode with a not-equals operator. The string compare then reports
        /// a match, and a negation module inverts it.
        /// </summary>
        private bool _SpecialCaseStringNotEquals;
        /// <summary>
        /// Not-equals in string mode against the previous value. This case uses a string change
        /// detector instead of a comparison.
        /// </summary>
        private bool _SpecialCaseStringNotEqualsPreviousValue;
        /// <summary>
        /// Equals in string mode against the previous value. The string change detector's result is
        /// negated.
        /// </summary>
        private bool _SpecialCaseStringEqualsPreviousValue;
        /// <inheritdoc />
        public override TcIoTAlySPConditionEventbasedProperties NodeProps => Newtonsoft.Json.JsonConvert.DeserializeObject<TcIoTAlySPConditionEventbasedProperties>(NodeConfig.NodeProperties.ToString());

        /// <summary>
        /// Initializes a new instance of the <see cref="NodeConditionEventbased"/> class.
        /// </summary>
        /// <param name="env">The rule-engine environment.</param>
        /// <param name="stage">The stage, which should be used for the runtime-graph.</param>
        /// <param name="nodeConfig">The node configuration.</param>
        /// <param name="hasParentCondition">if set to <c>true</c> the node has a parent condition.</param>
        public NodeConditionEventbased(IRuleEngineEnvironment env, IStage stage, TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources.TcIoTAlySPRuleNodeConfiguration nodeConfig, bool hasParentCondition) : base(env, stage, nodeConfig, hasParentCondition)
        {
            // NodeProps is deserialized on each read, so the flags are computed once here from the
            // configuration at construction. UpdateNodeProps later changes the configuration but
            // does not recompute these flags.
            bool isDataChangeModeString = NodeProps.CompareMode == TcIoTAlySPConditionEventbasedInputMode.String;
            bool isCompareTypePrevValue = NodeProps.CompareType == TcIoTAlySPConditionEventbasedCompareType.PreviousValue;
            _SpecialCaseStringNotEquals = isDataChangeModeString && EventbasedOperatorNames.IsNotEquals(NodeProps.SelectedOperator);
            _SpecialCaseStringNotEqualsPreviousValue = _SpecialCaseStringNotEquals && isCompareTypePrevValue;
            _SpecialCaseStringEqualsPreviousValue = isDataChangeModeString && EventbasedOperatorNames.IsEquals(NodeProps.SelectedOperator) && isCompareTypePrevValue;
        }

        /// <inheritdoc />
        protected override RULE_ENGINE_ERROR CreateModules()
        {
            // Builds the compare graph for the configured compare type and receives the pin that
            // later feeds the timer. A compare type other than the three handled creates no
            // modules and returns ERROR_OK.
            RULE_ENGINE_ERROR ret = RULE_ENGINE_ERROR.ERROR_OK;
            //first align parameters and create compare module with its related modules
            IModuleOutput edge = null;
            if (NodeProps.CompareType == TcIoTAlySPConditionEventbasedCompareType.ConstantValue)
            {
                ret = _CreateModules(false, out edge);
            }
            else if (NodeProps.CompareType == TcIoTAlySPConditionEventbasedCompareType.Variable)
            {
                ret = _CreateModules(true, out edge);
            }
            else if (NodeProps.CompareType == TcIoTAlySPConditionEventbasedCompareType.PreviousValue)
            {
                ret = _CreateModulePrevValue(out edge);
            }
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }

            //Create a timer if the duration mode is time and set link between timer input and comparemodule output
            if (NodeProps.ConditionDuration == TcIoTAlySPConditionDuration.TimeInterval)
            {
                // Time-interval duration: a timer module is added, and its 'Input' is linked to
                // the edge signal. Its 'Output' becomes the condition result in
                // CreateNodeInputOutputs.
                IModuleInfo timeModuleInfo = GetModuleInfo("CTcAlyTimer_1Ch");
                if (timeModuleInfo is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND;
                }
                IModule timeModule = AddModule(timeModuleInfo, $"{NodeConfig.NodeID}");
                if (timeModule is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED;
                }

                IModuleInputPointer timeInput = FindModuleInputByName(timeModule, "Input");
                if (timeInput is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
                }
                ret = SetEngineLink(timeInput, edge);
                return ret;
            }

            return ret;
        }
        /// <summary>
        /// Gets the modul information.
        /// </summary>
        /// <param name="twoInputs">if set to <c>true</c> [two inputs].</param>
        /// <returns>Module-info</returns>
        private IModuleInfo _GetModulInfo(bool twoInputs)
        {
            // Picks the compare module type from the compare mode and the number of compared
            // channels. Numeric and boolean modes use the numerical compare, string mode the
            // string compare, each with the _2Ch variant for two channels. Any other mode returns
            // null, which callers report as ERROR_MODULE_MODULEINFO_NOT_FOUND.
            if (twoInputs)
            {
                if (_IsNumericCompareMode())
                {
                    return GetModuleInfo("CTcAlyNumericalCompare_2Ch");
                }
                if (NodeProps.CompareMode == TcIoTAlySPConditionEventbasedInputMode.String)
                {
                    return GetModuleInfo("CTcAlyStringCompare_2Ch");
                }
            }
            else
            {
                if (_IsNumericCompareMode())
                {
                    return GetModuleInfo("CTcAlyNumericalCompare_1Ch");
                }
                if (NodeProps.CompareMode == TcIoTAlySPConditionEventbasedInputMode.String)
                {
                    return GetModuleInfo("CTcAlyStringCompare_1Ch");
                }
            }
            return null;
        }
        /// <summary>
        /// Gets the module output.
        /// </summary>
        /// <param name="compareModule">The compare module.</param>
        /// <param name="output">The output.</param>
        /// <returns>Rule engine error</returns>
        private RULE_ENGINE_ERROR _GetModuleOutput(IModule compareModule, out IModuleOutput output)
        {
            // Selects the result pin of a compare-related module by case. Numeric modes use
            // 'Operation Out'; string not-equals against the previous value uses the detector's
            // 'String Changed'. The other string special cases use the negation module's
            // 'Operation Out', and the remaining string cases use 'String Match'. Callers must
            // pass the module that matches the case, as _GetCompareModule returns it with special
            // cases included.
            output = null;
            if(_IsNumericCompareMode())
            {
                output = FindModuleOutputByName(compareModule, "Operation Out");
            }
            else if (_SpecialCaseStringNotEqualsPreviousValue)
            {
                output = FindModuleOutputByName(compareModule, "String Changed");
            } 
            else if (_SpecialCaseStringNotEquals || _SpecialCaseStringEqualsPreviousValue)
            {
                output = FindModuleOutputByName(compareModule, "Operation Out");
            }
            else if(NodeProps.CompareMode == TcIoTAlySPConditionEventbasedInputMode.String)
            {
                output = FindModuleOutputByName(compareModule, "String Match");
            }
            if(output is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;
            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }
        /// <summary>
        /// Create modules (edgecounter module, compare module and, for string not-equals, a negation module)
        /// </summary>
        /// <param name="twoInputs">if set to <c>true</c> compare module two inputs, otherwise compare module has one input + constant </param>
        /// <param name="edge">The output-pin of edgecounter-module that can be used by other parts.</param>
        /// <returns>Rule engine error</returns>
        private RULE_ENGINE_ERROR _CreateModules(bool twoInputs, out IModuleOutput edge)
        {
            // Creates the chain for constant and variable comparisons: the compare module, an
            // optional negation, then an edge counter whose 'Input' takes the comparison result
            // and whose 'Edge' output is returned through edge.
            edge = null;
            RULE_ENGINE_ERROR ret = RULE_ENGINE_ERROR.ERROR_OK;
            IModuleInfo compareModuleInfo = _GetModulInfo(twoInputs);
            if (compareModuleInfo is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND;
            }
            IModule compareModule = AddModule(compareModuleInfo, $"{NodeConfig.NodeID}");
            if (compareModule is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED;
            }

            // String not-equals: the string compare reports a match, and the negation module turns
            // that into not-equals. compareModule is replaced, so the negation module's 'Operation
            // Out' feeds the edge counter.
            if (_SpecialCaseStringNotEquals)
            {
                IModuleOutput compareEquals = FindModuleOutputByName(compareModule, "String Match");
                if (compareEquals is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;
                }
                ret = _CreateLinkNegationModule(compareEquals, out IModule notEqualsCompareModule);
                if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return ret;
                }
                compareModule = notEqualsCompareModule;
            }

            //Edge - LogicStates
            IModuleInfo edgeModuleInfo = GetModuleInfo("CTcAlyEdgeCounter_1Ch");
            if (edgeModuleInfo is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND;
            }
            // The edge counter is also named after the node ID. Later lookups find modules by type
            // name, not by this name.
            IModule edgeModule = AddModule(edgeModuleInfo, $"{NodeConfig.NodeID}");
            if (edgeModule is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED;
            }

            ret = _GetModuleOutput(compareModule, out IModuleOutput compareOutput);
            if(ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }
            IModuleInputPointer edgeInput = FindModuleInputByName(edgeModule, "Input");
            if (edgeInput is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
            }
            // On success edge is the edge counter's 'Edge' output; on any failure edge stays null
            // and the error is returned.
            ret = CreateEngineLink(compareOutput, edgeInput);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }
            edge = FindModuleOutputByName(edgeModule, "Edge");
            if (edge is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;            
            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }
        /// <summary>
        /// Only used in the string special cases, to negate the result of the linked source
        /// </summary>
        /// <param name="linkSource">The link source.</param>
        /// <param name="numericCompareModule">The numeric compare module.</param>
        /// <returns>Rule engine error</returns>
        private RULE_ENGINE_ERROR _CreateLinkNegationModule(IEngineMember linkSource, out IModule numericCompareModule)
        {
            // Inverts a 0/1 signal with a numerical compare against the constant reference 1 using
            // '<'. An input of 1 gives 1 < 1, which is false, and 0 gives 0 < 1, which is true.
            // linkSource is linked to the module's 'Input', and the module is returned so callers
            // can read its 'Operation Out'.
            numericCompareModule = null;

            IModuleInfo numericCompareModuleInfo = GetModuleInfo("CTcAlyNumericalCompare_1Ch");
            if (numericCompareModuleInfo is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND;
            }
            numericCompareModule = AddModule(numericCompareModuleInfo, $"{NodeConfig.NodeID}"); 
            if (numericCompareModule is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED;
            }
            RULE_ENGINE_ERROR ret = _SetNumericalCompareValues(numericCompareModule, "<", "1", true);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }
            IModuleInputPointer input = FindModuleInputByName(numericCompareModule, "Input");
            if (input is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
            }
            ret = CreateEngineLink(linkSource, input);
            return ret;

        }
        /// <summary>
        /// Creates the module previous value.
        /// </summary>
        /// <param name="edge">The edge.</param>
        /// <returns>Rule engine error</returns>
        private RULE_ENGINE_ERROR _CreateModulePrevValue(out IModuleOutput edge)
        {
            // Builds the graph that compares a value with its predecessor. The string special
            // cases use a string change detector, negated for equals. All other cases keep the
            // last two samples in a shift buffer and compare the current value on Ch1 with the
            // previous one on Ch2. In both layouts a two-channel logic operation counter then
            // combines the comparison result with the compare module's 'New Result', testing each
            // channel with Equals and joining them with AND. Its 'Operation Out' is returned as
            // edge.
            edge = null;
            RULE_ENGINE_ERROR ret = RULE_ENGINE_ERROR.ERROR_OK;
            //Special cases
            if (_SpecialCaseStringNotEqualsPreviousValue || _SpecialCaseStringEqualsPreviousValue)
            {
                IModuleInfo detectStringChangeModuleInfo = GetModuleInfo("CTcAlyDetectStringChange_1Ch");
                if (detectStringChangeModuleInfo is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND;
                }
                IModule detectStringChangeModule = AddModule(detectStringChangeModuleInfo, $"{NodeConfig.NodeID}");
                if (detectStringChangeModule is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED;
                }
                // For equals, the detector's 'String Changed' is negated. The negation module is
                // found again below through _GetCompareModule.
                if (_SpecialCaseStringEqualsPreviousValue)
                {
                    IModuleOutput output = FindModuleOutputByName(detectStringChangeModule, "String Changed");
                    if (output is null)
                    {
                        return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;
                    } 
                    ret = _CreateLinkNegationModule(output, out IModule notEqualsPVCompareModule);
                    if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        return ret;
                    }

                }
            }
            //generic
            else
            {
                IModuleInfo batchNShiftModuleInfo = GetModuleInfo("CTcAlyBatchNShift_1Ch");
                if (batchNShiftModuleInfo is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND;
                }
                IModule batchNShiftModule = AddModule(batchNShiftModuleInfo, $"{NodeConfig.NodeID}");
                if (batchNShiftModule is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED;
                }

                // A buffer of 2 samples holds the current and the previous value; its last dynamic
                // output supplies the previous value to Ch2.
                int buffSize = 2;
                ret = FindWriteModuleParameter(batchNShiftModule, "Buffer Size", buffSize.ToString());
                if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return ret;
                }
                IModuleInfo compareModuleInfo = _GetModulInfo(true);
                if (compareModuleInfo is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND;
                }
                IModule newCompareModule = AddModule(compareModuleInfo, $"{NodeConfig.NodeID}");
                if (newCompareModule is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED;
                }
                //new compare -> CH2 & buffInput CH2
                IModuleInputPointer newCompareInputCh2 = FindModuleInputByName(newCompareModule, "Input Ch2");
                if (newCompareInputCh2 is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
                }
                IModuleInputPointer newCompareEnable = FindModuleInputByName(newCompareModule, "Enable Execution");
                if (newCompareEnable is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
                }

                //BuffInput CH2 -> OldValue of Regular Compare
                IModuleOutput oldValueCompareOut = GetDynamicModuleOutputs(batchNShiftModule).LastOrDefault();
                if (oldValueCompareOut is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;
                }

                ret = SetEngineLink(newCompareInputCh2, oldValueCompareOut, null, new long[] { 1 });
                if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return ret;
                }
                //New result of batch module -> execution of compare module
                IModuleOutput newValueCompareOut = FindModuleOutputByName(batchNShiftModule, "New Result");
                if (newValueCompareOut is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;
                }
                // Linking 'New Result' to 'Enable Execution' ties the compare's execution to the
                // buffer's new results.
                ret = CreateEngineLink(newValueCompareOut, newCompareEnable);
                if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return ret;
                }
            }

            // The compare module is looked up with special cases included, so the detector or
            // negation module is used where one exists.
            ret = _GetCompareModule(out IModule compareModule);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }
            ret = _GetModuleOutput(compareModule, out IModuleOutput compareCH1);

            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }

            IModuleOutput newCompareCH2 = FindModuleOutputByName(compareModule, "New Result");
            if (newCompareCH2 is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;
            }

            IModuleInfo logicOperationModuleInfo = GetModuleInfo("CTcAlyLogicOperationCounter");
            if (logicOperationModuleInfo is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND;
            }
            IModule logicOperationModule = AddModule(logicOperationModuleInfo, $"{NodeConfig.NodeID}");
            if (logicOperationModule is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED;
            }

            // Two channels: channel 00 receives the comparison result and channel 01 the 'New
            // Result' pin, both compared with Equals and joined with AND below.
            int numChannels = 2;

            ret = FindWriteModuleParameter(logicOperationModule, "Num Channels", numChannels.ToString());
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }
            IModuleInputPointer firstSelectIfAnyInput = GetDynamicModuleInputs(logicOperationModule).FirstOrDefault();
            if (firstSelectIfAnyInput is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
            }
            ret = SetEngineLink(firstSelectIfAnyInput, compareCH1);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }
            IModuleInputPointer secondSelectIfAnyInput = GetDynamicModuleInputs(logicOperationModule).LastOrDefault();
            if (secondSelectIfAnyInput is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
            }
            ret = SetEngineLink(secondSelectIfAnyInput, newCompareCH2);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }

            ret = FindWriteModuleParameter(logicOperationModule, "ComparisonOperator 00", E_ALY_ComparisonOperator.Equals.ToString(), true);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }
            ret = FindWriteModuleParameter(logicOperationModule, "ComparisonOperator 01", E_ALY_ComparisonOperator.Equals.ToString(), true);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }

            ret = FindWriteModuleParameter(logicOperationModule, "Logic Operator", E_ALY_LogicOperator.AND_.ToString());
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }

            edge = FindModuleOutputByName(logicOperationModule, "Operation Out");

            if (edge is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;
            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }
        /// <summary>
        /// Gets the compare module.
        /// </summary>
        /// <param name="compareModule">The compare module.</param>
        /// <param name="includeSpecialCases">if set to <c>true</c> [include special cases].</param>
        /// <returns>Rule engine error</returns>
        private RULE_ENGINE_ERROR _GetCompareModule(out IModule compareModule, bool includeSpecialCases = true)
        {
            // Finds the module that a step needs. With includeSpecialCases true it returns the
            // module at the end of the compare chain, e.g. the negation module for string
            // not-equals. With false it returns the module that holds the string settings, e.g.
            // the string compare, or the detector for equals against the previous value. Numeric
            // cases are unaffected by the flag. Returns ERROR_MODULE_NOT_FOUND when nothing
            // matches.
            compareModule = null;
            //Special cases only for Previous value comparison
            if (_SpecialCaseStringNotEqualsPreviousValue || (!includeSpecialCases && _SpecialCaseStringEqualsPreviousValue))
            {
                compareModule = FindModuleByModuleTypeName("CTcAlyDetectStringChange_1Ch");
            }
            else if ((includeSpecialCases && _SpecialCaseStringNotEquals) || _SpecialCaseStringEqualsPreviousValue)
            {
                compareModule = FindModuleByModuleTypeName("CTcAlyNumericalCompare_1Ch");
            }

            //regular compare modules
            else if (NodeProps.CompareType == TcIoTAlySPConditionEventbasedCompareType.ConstantValue)
            {
                if (_IsNumericCompareMode())
                {
                    compareModule = FindModuleByModuleTypeName("CTcAlyNumericalCompare_1Ch");
                }
                else if (NodeProps.CompareMode == TcIoTAlySPConditionEventbasedInputMode.String)
                {
                    compareModule = FindModuleByModuleTypeName("CTcAlyStringCompare_1Ch");
                }
            }
            else if (NodeProps.CompareType == TcIoTAlySPConditionEventbasedCompareType.Variable || NodeProps.CompareType == TcIoTAlySPConditionEventbasedCompareType.PreviousValue)
            {
                if (_IsNumericCompareMode())
                {
                    compareModule = FindModuleByModuleTypeName("CTcAlyNumericalCompare_2Ch");
                }
                else if (NodeProps.CompareMode == TcIoTAlySPConditionEventbasedInputMode.String)
                {
                    compareModule = FindModuleByModuleTypeName("CTcAlyStringCompare_2Ch");
                }
            }
            if (compareModule is null)
            {
                return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }
        /// <inheritdoc />
        protected override RULE_ENGINE_ERROR SetModuleParameters()
        {
            // Writes the compare parameters to the module that holds them, with special cases
            // excluded. Constant-value parameters are used only for the ConstantValue compare
            // type. For a time-interval duration it then sets the timer's interval from the
            // duration, converted by Converter.GetIntervalTime, and timer mode TP.
            RULE_ENGINE_ERROR ret = RULE_ENGINE_ERROR.ERROR_OK;
            bool uesConstrantValue = NodeProps.CompareType == TcIoTAlySPConditionEventbasedCompareType.ConstantValue;

            ret = _GetCompareModule(out IModule compareModule, false);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }

            if (_IsNumericCompareMode())
            {
                ret = _SetNumericalCompareValues(compareModule, NodeProps.SelectedOperator, NodeProps.TriggerValue, uesConstrantValue);
            }
            //String mode
            else if (NodeProps.CompareMode == TcIoTAlySPConditionEventbasedInputMode.String)
            {
                ret = _SetStringCompareValues(compareModule, uesConstrantValue);
            }
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }

            //Timer
            if (NodeProps.ConditionDuration == TcIoTAlySPConditionDuration.TimeInterval)
            {
                IModule timerModule = FindModuleByModuleTypeName("CTcAlyTimer_1Ch");
                if (timerModule is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
                }
                ret = FindWriteModuleParameter(timerModule, "Interval", Converter.GetIntervalTime(NodeProps.Duration.Hours, NodeProps.Duration.Minutes, NodeProps.Duration.Seconds).ToString());

                if (ret != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return ret;
                }
                ret = FindWriteModuleParameter(timerModule, "Timer Mode", E_ALY_TimerMode.TP.ToString());

                return ret;
            }

            return ret;
        }
        /// <summary>
        /// Sets the numerical compare values.
        /// </summary>
        /// <param name="numericalCompareModule">The numerical compare module.</param>
        /// <param name="selectedOperator">The selected comparison operator.</param>
        /// <param name="triggerValue">The trigger value.</param>
        /// <param name="useValue">if set to <c>true</c> [use value].</param>
        /// <returns>Rule engine error</returns>
        private RULE_ENGINE_ERROR _SetNumericalCompareValues(IModule numericalCompareModule, string selectedOperator, string triggerValue, bool useValue = false)
        {

            // Maps the operator text to the module enum: '==', '>=', '>', '<=', '<' and '<>'. Any
            // other text fails with ERROR_NODE_INVALID_CONFIG before anything is written. With
            // useValue the single-channel 'Operator' and 'Reference' are written, otherwise only
            // the two-channel 'Operator (Ch1 | Operator | Ch2)'.
            E_ALY_ComparisonOperator op = E_ALY_ComparisonOperator.NotInitalized;
            switch (selectedOperator)
            {
                case "==":
                    op = E_ALY_ComparisonOperator.Equals;
                    break;
                case ">=":
                    op = E_ALY_ComparisonOperator.GreaterThanOrEqualTo;
                    break;
                case ">":
                    op = E_ALY_ComparisonOperator.GreaterThan;
                    break;
                case "<=":
                    op = E_ALY_ComparisonOperator.LessThanOrEqualTo;
                    break;
                case "<":
                    op = E_ALY_ComparisonOperator.LessThan;
                    break;
                case "<>":
                    op = E_ALY_ComparisonOperator.NotEqualTo;
                    break;
                default:
                    RaiseMessage(new Helper.RuleEngineMessageArgs("InvalidParameter 'SelectedOperator'", Helper.RuleEngineMessageType.Error));
                    return RULE_ENGINE_ERROR.ERROR_NODE_INVALID_CONFIG;
            }

            if (useValue)
            {
                RULE_ENGINE_ERROR err = FindWriteModuleParameter(numericalCompareModule, "Operator", op.ToString());
                if (err != RULE_ENGINE_ERROR.ERROR_OK)
                {
                    return err;
                }
                string tirggerV;
                // Boolean text is written as 0 or 1, e.g. 'true' or 'True' becomes '1' and 'False'
                // becomes '0'. Any other text is written unchanged as the reference.
                if (Boolean.TryParse(triggerValue, out bool triggerI))
                {
                    tirggerV = Convert.ToInt32(triggerI).ToString();
                }
                else
                {
                    tirggerV = triggerValue;
                }
                return FindWriteModuleParameter(numericalCompareModule, "Reference", tirggerV);
            }
            else
            {
                return FindWriteModuleParameter(numericalCompareModule, "Operator (Ch1 | Operator | Ch2)", op.ToString());
            }
        }
        /// <summary>
        /// Sets the string compare values.
        /// </summary>
        /// <param name="stringCompareModule">The string compare module.</param>
        /// <param name="useValue">if set to <c>true</c> [use value].</param>
        /// <returns>Rule engine error</returns>
        private RULE_ENGINE_ERROR _SetStringCompareValues(IModule stringCompareModule, bool useValue = false)
        {
            // Equals and not-equals both use the Equals mode, because not-equals is produced by
            // the negation module. 'Contains' and 'BeginsWith' select their own modes, and
            // anything else fails.
            E_ALY_StringCompareMode selectedMode;
            if (EventbasedOperatorNames.IsEquals(NodeProps.SelectedOperator) || EventbasedOperatorNames.IsNotEquals(NodeProps.SelectedOperator))
            {
                selectedMode = E_ALY_StringCompareMode.Equals;
            }
            else if (NodeProps.SelectedOperator == "Contains")
            {
                selectedMode = E_ALY_StringCompareMode.Contains;
            }
            else if (NodeProps.SelectedOperator == "BeginsWith")
            {
                selectedMode = E_ALY_StringCompareMode.BeginsWith;
            }
            else
            {
                RaiseMessage(new Helper.RuleEngineMessageArgs("InvalidParameter 'SelectedOperator'", Helper.RuleEngineMessageType.Error));
                return RULE_ENGINE_ERROR.ERROR_NODE_INVALID_CONFIG;
            }

            // Case sensitivity is written first in every case. The previous-value special cases
            // stop after it, so the string change detector receives only this setting. The
            // reference string is written only for constant comparisons.
            RULE_ENGINE_ERROR ret = FindWriteModuleParameter(stringCompareModule, "Case Sensitive", NodeProps.IsCaseSensitive.ToString());
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }
            if (_SpecialCaseStringNotEqualsPreviousValue || _SpecialCaseStringEqualsPreviousValue)
            {
                return ret;
            }

            ret = FindWriteModuleParameter(stringCompareModule, "String Compare Mode", selectedMode.ToString());
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }
            if (useValue)
            {
                return FindWriteModuleParameter(stringCompareModule, "Reference String", NodeProps.TriggerValue);
            }
            return ret;
        }
        /// <inheritdoc />
        protected override RULE_ENGINE_ERROR CreateNodeInputOutputs()
        {
            //Get the compare module connect inputs
            IModuleOutput compareEdge = null;

            // Attaches the node inputs for the compare type and registers one condition result
            // output chosen by the duration. newCompareCH2 holds the comparison result of the
            // chain end, used for the as-condition-true duration. compareEdge holds the edge or
            // logic counter output used for a single flag.
            RULE_ENGINE_ERROR ret = _GetCompareModule(out IModule compareModule);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }

            ret = _GetModuleOutput(compareModule, out IModuleOutput newCompareCH2);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }

            // Fetched again without special cases, because node inputs must reach the module that
            // receives the raw value, e.g. the string compare rather than the negation module.
            ret = _GetCompareModule(out compareModule, false);
            if (ret != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return ret;
            }

            if (NodeProps.CompareType == TcIoTAlySPConditionEventbasedCompareType.ConstantValue)
            {
                IModule edgeModule = FindModuleByModuleTypeName("CTcAlyEdgeCounter_1Ch");
                if (edgeModule is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
                }
                IModuleInputPointer compareInput = FindModuleInputByName(compareModule, "Input");
                if (compareInput is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
                }
                // The selected variable enters the single compare 'Input', since the constant was
                // written as a parameter.
                Inputs.Add(new NodeInput(NodeProps.SelectedVariable.SymbolID, compareInput));
                compareEdge = FindModuleOutputByName(edgeModule, "Edge");
            }
            else if (NodeProps.CompareType == TcIoTAlySPConditionEventbasedCompareType.Variable)
            {
                IModule edgeModule = FindModuleByModuleTypeName("CTcAlyEdgeCounter_1Ch");
                if (edgeModule is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
                }
                IModuleInputPointer compareInputCh1 = FindModuleInputByName(compareModule, "Input Ch1");
                if (compareInputCh1 is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
                }
                // Ch1 takes the selected variable and Ch2 the trigger variable, matching the
                // operator order 'Ch1 | Operator | Ch2'.
                Inputs.Add(new NodeInput(NodeProps.SelectedVariable.SymbolID, compareInputCh1));

                IModuleInputPointer compareInputCh2 = FindModuleInputByName(compareModule, "Input Ch2");
                if (compareInputCh2 is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
                }
                Inputs.Add(new NodeInput(NodeProps.TriggerVariable.SymbolID, compareInputCh2));

                compareEdge = FindModuleOutputByName(edgeModule, "Edge");
            }
            else if (NodeProps.CompareType == TcIoTAlySPConditionEventbasedCompareType.PreviousValue)
            {
                IModuleInputPointer inputCompareCh1 = null;
                bool isStringEqualityCase = false;
                //Special case unequal we need a regular compare module to trillger logic module counter when a Value is unequal than the batchedInput,
                //if Value equals Batchedinput we need a string compare
                if (NodeProps.CompareMode == TcIoTAlySPConditionEventbasedInputMode.String)
                {
                    // String equals and not-equals against the previous value feed the string
                    // change detector's single 'Input' directly, without the shift buffer.
                    if (EventbasedOperatorNames.IsNotEquals(NodeProps.SelectedOperator) || EventbasedOperatorNames.IsEquals(NodeProps.SelectedOperator))
                    {
                        inputCompareCh1 = FindModuleInputByName(compareModule, "Input");
                        isStringEqualityCase = true;
                    }

                }
                if (!isStringEqualityCase)
                {
                    inputCompareCh1 = FindModuleInputByName(compareModule, "Input Ch1");
                    IModule batchedInput = FindModuleByModuleTypeName("CTcAlyBatchNShift_1Ch");
                    if (batchedInput is null)
                    {
                        return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
                    }
                    IModuleInputPointer batchedInputModule = FindModuleInputByName(batchedInput, "Input");
                    if (batchedInputModule is null)
                    {
                        return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
                    }
                    // Otherwise the selected variable is registered twice, once for the buffer's
                    // 'Input' and once for Ch1 of the compare, so the rule links the same source
                    // to both pins.
                    Inputs.Add(new NodeInput(NodeProps.SelectedVariable.SymbolID, batchedInputModule));
                }
                if (inputCompareCh1 is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND;
                }
                Inputs.Add(new NodeInput(NodeProps.SelectedVariable.SymbolID, inputCompareCh1));



                IModule ifAnyModul = FindModuleByModuleTypeName("CTcAlyLogicOperationCounter");
                if (ifAnyModul is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
                }
                compareEdge = FindModuleOutputByName(ifAnyModul, "Operation Out");
            }

            // SingleFlag uses the edge signal, AsConditionTrue the level of the comparison result,
            // and TimeInterval the timer output. Each adds one condition result output.
            if (NodeProps.ConditionDuration == TcIoTAlySPConditionDuration.SingleFlag)
            {
                if (compareEdge is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;
                }

                AddConditionResultOutput(compareEdge);
            }
            else if (NodeProps.ConditionDuration == TcIoTAlySPConditionDuration.AsConditionTrue)
            {
                if (newCompareCH2 is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;
                }
                AddConditionResultOutput(newCompareCH2);
            }
            else if (NodeProps.ConditionDuration == TcIoTAlySPConditionDuration.TimeInterval)
            {
                IModule timeModule = FindModuleByModuleTypeName("CTcAlyTimer_1Ch");
                if (timeModule is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
                }
                IModuleOutput timeOutput = FindModuleOutputByName(timeModule, "Output");
                if (timeOutput is null)
                {
                    return RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND;
                }
                AddConditionResultOutput(timeOutput);
            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }
        /// <inheritdoc />
        protected override void UpdateNodeProps(List<ParameterUpdate> parameterUpdates)
        {
            //Generic implementation

            var props = NodeProps;
            // Sets each named property from the update value converted to the property's type,
            // reports unknown names, and stores the result in the configuration. The special-case
            // flags computed in the constructor are not recomputed.
            Type nodePropertiesType = props.GetType();
            if (nodePropertiesType == null)
            {
                RaiseMessage(new Helper.RuleEngineMessageArgs("Could not get the node-configuration-type", Helper.RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET));
            }

            foreach (ParameterUpdate paramUpdate in parameterUpdates)
            {
                var parameter = nodePropertiesType.GetProperty(paramUpdate.Parameter);
                if (parameter == null)
                {
                    RaiseMessage(new Helper.RuleEngineMessageArgs("Could not get property 'Parameter'", Helper.RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_PROPERTY_NOT_SET));
                    continue;
                }

                parameter.SetValue(props, new Newtonsoft.Json.Linq.JValue(paramUpdate.Value).ToObject(parameter.PropertyType));
            }
            // NodeProps is read anew from the configuration, so the changed props are written back to it.
            NodeConfig.NodeProperties = Newtonsoft.Json.Linq.JObject.FromObject(props);
        }
        /// <summary>
        /// Determines whether [is numeric compare mode].
        /// </summary>
        /// <returns>
        ///   <c>true</c> if [is numeric compare mode]; otherwise, <c>false</c>.
        /// </returns>
        private bool _IsNumericCompareMode()
        {
            // Boolean inputs are compared as numbers, so both modes share the numerical compare
            // modules.
            return NodeProps.CompareMode == TcIoTAlySPConditionEventbasedInputMode.Numeric || NodeProps.CompareMode == TcIoTAlySPConditionEventbasedInputMode.Boolean;
        }

    }
}
