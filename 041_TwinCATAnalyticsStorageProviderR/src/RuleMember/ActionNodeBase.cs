/*
 * Wires an action node's enable signal: each source given to AddEnableExecutionInput is linked
 * into one logic-operation-counter module set to OR, so the combined output is true when any
 * source is. The OR module is found by a symbol built from the node ID, or created when missing.
 * On the first successful pass, its output is also linked to every input in EnableExecutionInputs,
 * and the shared _LogicOperationCounterLinked flag records that. _EnableExecutionLinkSources lists
 * the sources already wired and doubles as the index of the next input channel, so it must stay in
 * step with the module's channel count.
 */
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

internal abstract class ActionNodeBase : RuleNodeBase
{
    protected ActionNodeBase(IRuleEngineEnvironment env, IStage stage, TcIoTAlySPRuleNodeConfiguration nodeConfig) : base(env, stage, nodeConfig)
    {
    }

    /// <summary>
    /// Adds linkSource as one more OR channel and returns the first non-OK code from the steps
    /// below, or ERROR_OK. The source is recorded only after its link succeeds, so a failed call
    /// can be repeated and will target the same channel index.
    /// </summary>
    public override RULE_ENGINE_ERROR AddEnableExecutionInput(IEngineVariable linkSource)
    {
        string enabledSymbolName = $"{NodeConfig.NodeID}_NodeEnabled";
        IModule logicInput = FindModuleBySymbolName(enabledSymbolName, false);
        if (logicInput == null)
        {
            logicInput = _CreateEnableExecutionInput();
        }

        // The OR output is wired into the node only once. _LinkEnableExecutionModule sets the flag
        // only after all of its links succeed, so a failure there is retried on the next call.
        if (!_LogicOperationCounterLinked)
        {
            var linkResult = _LinkEnableExecutionModule();
            if (linkResult != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return linkResult;
            }
        }

        if (logicInput == null)
        {
            RaiseMessage(new RuleEngineMessageArgs("Module '" + enabledSymbolName + "' not found.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND));
            return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
        }

        // Worked example: the first source takes channels 0 and 1, which relies on the module
        // already exposing two inputs. The second call sets Num Channels to 2 and takes channel 1.
        // The third sets it to 3 and takes channel 2.
        if (_EnableExecutionLinkSources.Count > 0)
        {
            FindModuleParameterByName(logicInput, "Num Channels", false).WriteValue((_EnableExecutionLinkSources.Count + 1).ToString());
        }

        TwinCAT.Measurement.Engine.IModuleInputPointer[] inputPointers = GetDynamicModuleInputs(logicInput).ToArray();

        if (inputPointers == null || inputPointers.Length < _EnableExecutionLinkSources.Count)
        {
            // this should never happen
            // inconsistency between local _EnableExecutionLinkSources list and dynamic bus count in logic module
            RaiseMessage(new RuleEngineMessageArgs($"Input '{_EnableExecutionLinkSources.Count}' of module '{enabledSymbolName}' not found.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED));
            return RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED;
        }

        if (_EnableExecutionLinkSources.Count == 0)
        {
            // create link between the new linkSource and the first input of the logic module
            // the same source is also linked to the second input to create a 2-channel logic input (OR)
            IModuleInputPointer firstChannel = inputPointers[0];
            var retVal = CreateEngineLink(linkSource, firstChannel);
            if (retVal != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return retVal;
            }

            //then link the 2nd channel to the same source
            IModuleInputPointer secondChannel = inputPointers[1];
            retVal = CreateEngineLink(linkSource, secondChannel); // linking the same source twice has no effect on the OR result
            if (retVal != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return retVal;
            }

        }
        else
        {
            // create link between the new linkSource and the next free input of the logic module
            IModuleInputPointer accessInput = inputPointers[_EnableExecutionLinkSources.Count];
            var retVal = CreateEngineLink(linkSource, accessInput);
            if (retVal != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return retVal;
            }
        }

        // Its count now decides which channel the next source is linked to.
        _EnableExecutionLinkSources.Add(linkSource);

        return RULE_ENGINE_ERROR.ERROR_OK;

    }

    /// <summary>
    /// Builds the OR module from the CTcAlyLogicOperationCounter module info and sets its Logic
    /// Operator parameter. It raises a message and returns null if either the info or the module
    /// cannot be obtained.
    /// </summary>
    protected override IModule _CreateEnableExecutionInput()
    {
        IModule retVal = null;
        string enabledSymbolName = $"_{NodeConfig.NodeID}_NodeEnabled";

        IModuleInfo moduleInfo = GetModuleInfo("CTcAlyLogicOperationCounter");
        if (moduleInfo == null)
        {
            RaiseMessage(new RuleEngineMessageArgs("ModuleInfo of module '" + enabledSymbolName + "' not found.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND));
            return null;
        }

        retVal = AddModule(moduleInfo, enabledSymbolName, false);
        if (retVal == null)
        {
            RaiseMessage(new RuleEngineMessageArgs("Module '" + enabledSymbolName + "' could not be created.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED));
            return null;
        }
        
        
        // Only the operator is set here; AddEnableExecutionInput raises the channel count as
        // sources arrive.
        FindModuleParameterByName(retVal, "Logic Operator", false).WriteValue(E_ALY_LogicOperator.OR_.ToString());

        return retVal;
    }

    /// <summary>
    /// Links the module's Operation Out to each input in EnableExecutionInputs and stops at the
    /// first failed link. Links made before a failure are attempted again on the next call, because
    /// the flag stays false.
    /// </summary>
    protected override RULE_ENGINE_ERROR _LinkEnableExecutionModule()
    {
        string enabledSymbolName = $"{NodeConfig.NodeID}_NodeEnabled";

        IModule logicModule = FindModuleBySymbolName(enabledSymbolName, false);

        if (logicModule == null)
        {
            RaiseMessage(new RuleEngineMessageArgs("Module '" + enabledSymbolName + "' could not be created.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND));
            return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
        }

        TwinCAT.Measurement.Engine.IModuleOutput logicModuleOut = FindModuleOutputByName(logicModule, "Operation Out");

        if (logicModuleOut == null)
        {
            RaiseMessage(new RuleEngineMessageArgs("Output of module '" + enabledSymbolName + "' not found.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED));
            return RULE_ENGINE_ERROR.ERROR_ENGINE_LINK_NOT_CREATED;
        }

        foreach (IModuleInputPointer input in EnableExecutionInputs)
        {
            var retVal1 = CreateEngineLink(logicModuleOut, input);
            if (retVal1 != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return retVal1;
            }
        }


        _LogicOperationCounterLinked = true;

        return RULE_ENGINE_ERROR.ERROR_OK;
    }
}
