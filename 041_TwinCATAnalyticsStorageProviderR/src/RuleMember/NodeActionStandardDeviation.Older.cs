/*
 * Declares a standard deviation node on RuleNodeActionBase. _Init registers the enable-execution
 * input and the IN1 data input as value pins, and one OUTPUT pin with Null sampling type, each
 * bound by reference to base fields. No module is created here, and activation and deactivation
 * both run _RemoveInputDependentOutputs.
 */
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

internal sealed class NodeActionStandardDeviation : RuleNodeActionBase
{
    public NodeActionStandardDeviation(IRuleEngineEnvironment env,
                                IStage parentStage,
                                TcIoTAlySPRuleNodeConfiguration config) : base(env, parentStage, config) { }

    protected override RULE_ENGINE_ERROR _Init()
    {
        Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.EN, SAMPLING_TYPE.Value, ref _inputEnableExecuction));
        Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.IN1, SAMPLING_TYPE.Value, ref _input));

        Outputs = [
            new NodeOutput(RuleEngineConstants.ModuleOutputNames.OUTPUT, SAMPLING_TYPE.Null,    ref _output)
        ];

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
