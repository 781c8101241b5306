/*
 * Declares a downsampling node on RuleNodeActionBase. _Init registers an enable-execution input, a
 * data input and a trigger input as value pins, plus one output with Null sampling type, each
 * bound by reference to a base field. This class sets up pins only and creates no modules;
 * activation and deactivation both run _RemoveInputDependentOutputs.
 */
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

internal sealed class NodeActionDownsampling : RuleNodeActionBase
{
    public NodeActionDownsampling(IRuleEngineEnvironment env,
                                       IStage parentStage,
                                       TcIoTAlySPRuleNodeConfiguration config) : base(env, parentStage, config) { }

    protected override RULE_ENGINE_ERROR _Init()
    {
        Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.EN, SAMPLING_TYPE.Value, ref _inputEnableExecuction));
        Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.INPUT, SAMPLING_TYPE.Value, ref _input));
        Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.TRIGGER, SAMPLING_TYPE.Value, ref _inputTrigger));

        Outputs = [
            new NodeOutput(RuleEngineConstants.ModuleOutputNames.OUTPUT, SAMPLING_TYPE.Null, ref _output)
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
