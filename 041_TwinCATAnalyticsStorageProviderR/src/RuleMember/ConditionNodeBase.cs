using System.Linq;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
  /// <summary>
  /// base class for condition nodes
  /// </summary>
  internal abstract class ConditionNodeBase : RuleNodeBase
  {
    /// <summary>
    /// flag indiciating whether the condition has parents
    /// </summary>
    protected bool _HasParentConditions;

    protected ConditionNodeBase(IRuleEngineEnvironment env, IStage stage,
      TcIoTAlySPRuleNodeConfiguration nodeConfig, bool hasParentCondition) : base(env, stage, nodeConfig)
    {
      _HasParentConditions = hasParentCondition;
    }

    /// <summary>
    /// adds the output for condition result
    /// </summary>
    /// <param name="localConditionResultOutput">
    /// local output, e.g. output from compare module that is not registered as this node's output,
    /// e.g. for data nodes that do not have parent conditions this output is registered as the condition result</param>
    protected RULE_ENGINE_ERROR AddConditionResultOutput(IEngineVariable localConditionResultOutput)
    {
      // With parent conditions, the published condition result is the AND of this node's local
      // result and the parent results, taken from the logic operation counter module. Without
      // parent conditions, the local output is published directly.
      if (_HasParentConditions)
      {
        string moduleName = $"{NodeConfig.NodeID}_NodeEnabled";
        IModule module = this.FindModuleBySymbolName(moduleName);
        if (module == null ) module = _CreateEnableExecutionInput();

        // The local result is linked to dynamic input 0 only once. After that the flag stays set,
        // so later calls do not link it again.
        if (_LogicOperationCounterLinked is false)
        {
          RULE_ENGINE_ERROR linkError = _LinkEnableExecutionModuleInternal(localConditionResultOutput);
          if (linkError != RULE_ENGINE_ERROR.ERROR_OK) return linkError;
        }

        IModuleOutput condResultOutput = this.FindModuleOutputByName(module, "Operation Out");
        if (condResultOutput == null)
        {
          this.RaiseMessage(new RuleEngineMessageArgs($"Output of module '{moduleName}' not found.",RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED, null));
          return RULE_ENGINE_ERROR.ERROR_ENGINE_LINK_NOT_CREATED;
        }

        NodeOutput nodeOutput = new NodeOutput(RuleEngineConstants.ModuleOutputNames.ConditionResult, condResultOutput);
        this.Outputs.Add(nodeOutput);
      }
      else
      {
        NodeOutput nodeOutput = new NodeOutput(RuleEngineConstants.ModuleOutputNames.ConditionResult, localConditionResultOutput);
        this.Outputs.Add(nodeOutput);
      }


      return RULE_ENGINE_ERROR.ERROR_OK;
    }

    /// <summary>
    /// adds a new execute condition to the node's 'enable'-pin
    /// </summary>
    public override RULE_ENGINE_ERROR AddEnableExecutionInput(IEngineVariable linkSource)
    {
      string moduleName = $"{NodeConfig.NodeID}_NodeEnabled";
      IModule module = this.FindModuleBySymbolName(moduleName);
      // create logic operation counter module
      if (module == null)
      {
        module = _CreateEnableExecutionInput();
      }

      if (_LogicOperationCounterLinked is false)
      {
        _LinkEnableExecutionModule();
      }

      if (module == null)
      {
        this.RaiseMessage(new RuleEngineMessageArgs( $"Module '{moduleName}' not found.", RuleEngineMessageType.Error,RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND, null));
        return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
      }

      // The channel count is raised once at least one source has been recorded. It is
      // written as count + 2: input 0 holds the node's own result, and one extra channel exists for
      // the link added in this call. For example, with 2 recorded sources "Num Channels" becomes 4,
      // and the new source is linked to input 4.
      if (_EnableExecutionLinkSources.Count > 0)
      {
        IModuleParameter channelsParameter = this.FindModuleParameterByName(module, "Num Channels");
        channelsParameter.WriteValue((_EnableExecutionLinkSources.Count + 2).ToString());
      }

      // ToArray runs before the null check, so a null list from GetDynamicModuleInputs throws here
      // instead of reaching the check.
      IModuleInputPointer[] dynInputs = this.GetDynamicModuleInputs(module).ToArray();
      if (dynInputs == null || dynInputs.Length < _EnableExecutionLinkSources.Count)
      {
        this.RaiseMessage(new RuleEngineMessageArgs( $"Input '{_EnableExecutionLinkSources.Count}' of module '{moduleName}' not found.",RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED,null ));
        return RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED;
      }

      IModuleInputPointer logicOpCounterInput = dynInputs.LastOrDefault();

      RULE_ENGINE_ERROR createLinkError = this.CreateEngineLink(linkSource, logicOpCounterInput);
      if (createLinkError != RULE_ENGINE_ERROR.ERROR_OK) return createLinkError;

      // save link source for setting 'Num Channels' parameter of the logic operation counter module
      _EnableExecutionLinkSources.Add(linkSource);

      return RULE_ENGINE_ERROR.ERROR_OK;

    }

    /// <summary>
    /// create logic operation counter module to be used for combining condition resulds
    /// </summary>
    protected override IModule _CreateEnableExecutionInput()
    {
      IModule m = null;
      string moduleName = $"_{NodeConfig.NodeID}_NodeEnabled";
      IModuleInfo logicOpModInfo = this.GetModuleInfo("CTcAlyLogicOperationCounter");
      if (logicOpModInfo == null)
      {
        this.RaiseMessage(new RuleEngineMessageArgs($"ModuleInfo of module '{moduleName}' not found." ,RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND, null ));
        return null;
      }

      m = this.AddModule(logicOpModInfo, moduleName);
      if (m == null)
      {
        this.RaiseMessage(new RuleEngineMessageArgs( $"Module '{moduleName}' could not be created.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED, null ));
        return null;
      }
      IModuleParameter logicOperatorParam = this.FindModuleParameterByName(m, "Logic Operator");
      // AND makes the node run only when every connected condition is true.
      logicOperatorParam.WriteValue(E_ALY_LogicOperator.AND_.ToString());
      return m;
    }

    /// <summary>
    /// Does nothing here. Condition nodes perform the first link in
    /// _LinkEnableExecutionModuleInternal, because that link needs the local result output as its
    /// source.
    /// </summary>
    protected override RULE_ENGINE_ERROR _LinkEnableExecutionModule()
    {
      return RULE_ENGINE_ERROR.ERROR_OK;
    }

    private RULE_ENGINE_ERROR _LinkEnableExecutionModuleInternal(IEngineVariable linkSource)
    {
      string moduleName = $"{NodeConfig.NodeID}_NodeEnabled";
      IModule module = this.FindModuleBySymbolName(moduleName);
      if (module == null)
      {
        this.RaiseMessage(new RuleEngineMessageArgs( $"Module '{moduleName}' could not be created.",RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND, null ));
        return RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND;
      }

      IModuleInputPointer[] dynInputs = this.GetDynamicModuleInputs(module).ToArray();
      if (dynInputs == null || dynInputs.Length < _EnableExecutionLinkSources.Count)
      {
        this.RaiseMessage(new RuleEngineMessageArgs( $"Input '{_EnableExecutionLinkSources.Count}' of module '{moduleName}' not found.",RuleEngineMessageType.Error,  RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED,null ));
        return RULE_ENGINE_ERROR.ERROR_LINK_NOT_CREATED;
      }
      // Input 0 is reserved for the node's own condition result, and parent results go to later
      // inputs.
      IModuleInputPointer logicOpCounterInput = dynInputs[0];
      RULE_ENGINE_ERROR createLinkError = this.CreateEngineLink(linkSource, logicOpCounterInput);
      if (createLinkError != RULE_ENGINE_ERROR.ERROR_OK) return createLinkError;
      // Set only after the link succeeds, so a failed attempt is tried again on the next call.
      _LogicOperationCounterLinked = true;
      return RULE_ENGINE_ERROR.ERROR_OK;
    }
  }
}
