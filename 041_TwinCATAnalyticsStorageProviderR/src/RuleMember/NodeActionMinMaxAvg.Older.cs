/*
 * Declares a min/max/average node on RuleNodeActionBase. _Init registers the enable-execution
 * input and one data input as value pins, plus four value outputs, AVG, MIN, MAX and RESET in that
 * order, each bound by reference to a base field. This class sets up pins only and creates no
 * modules. Activation and deactivation both run _RemoveInputDependentOutputs.
 */
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

internal sealed class NodeActionMinMaxAvg : RuleNodeActionBase
{
    public NodeActionMinMaxAvg(IRuleEngineEnvironment env,
                                       IStage parentStage,
                                       TcIoTAlySPRuleNodeConfiguration config) : base(env, parentStage, config) { }

    protected override RULE_ENGINE_ERROR _Init()
    {
        Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.EN, SAMPLING_TYPE.Value, ref _inputEnableExecuction));
        Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.INPUT, SAMPLING_TYPE.Value, ref _input));

        Outputs = [
                new NodeOutput(RuleEngineConstants.ModuleOutputNames.AVG,     SAMPLING_TYPE.Value,    ref _output1),
                new NodeOutput(RuleEngineConstants.ModuleOutputNames.MIN,     SAMPLING_TYPE.Value,    ref _output2),
                new NodeOutput(RuleEngineConstants.ModuleOutputNames.MAX,     SAMPLING_TYPE.Value,    ref _output3),
                new NodeOutput(RuleEngineConstants.ModuleOutputNames.RESET,   SAMPLING_TYPE.Value,    ref _output4)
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
