/*
 * Declares an edge counter node on RuleNodeActionBase. _Init registers only the enable-execution
 * input as a value pin and a single OUTPUT1 output with Null sampling type, both bound by
 * reference to base fields. _Terminate has nothing to release, and activation and deactivation
 * both run _RemoveInputDependentOutputs.
 */
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

internal sealed class NodeActionEdgeCounter : RuleNodeActionBase
{    
    public NodeActionEdgeCounter(IRuleEngineEnvironment env,
                                       IStage parentStage,
                                       TcIoTAlySPRuleNodeConfiguration config) : base(env, parentStage, config) { }

    protected override RULE_ENGINE_ERROR _Init()
    {
        Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.EN, SAMPLING_TYPE.Value, ref _inputEnableExecuction));

        Outputs = [
            new NodeOutput(RuleEngineConstants.ModuleOutputNames.OUTPUT1,  SAMPLING_TYPE.Null,   ref _output)
        ];

        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    protected override RULE_ENGINE_ERROR _Terminate()
    {
        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    protected override RULE_ENGINE_ERROR _Activate()
    {
        return _RemoveInputDependentOutputs();
    }

    protected override RULE_ENGINE_ERROR _DeActivate()
    {
        return _RemoveInputDependentOutputs();
    }
}
