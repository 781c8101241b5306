/*
 * Declares a math operation node on RuleNodeActionBase. _Init registers the enable-execution input
 * and the two operand inputs IN1 and IN2 as value pins, bound by reference to base fields. It also
 * declares three outputs, OUTPUT1 to OUTPUT3, which pass the node itself where the other nodes
 * pass a sampling type. Activation and deactivation both run _RemoveInputDependentOutputs.
 */
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

internal sealed class NodeActionMathOperation : RuleNodeActionBase
{
   
    public NodeActionMathOperation(IRuleEngineEnvironment env,
                                       IStage parentStage,
                                       TcIoTAlySPRuleNodeConfiguration config) : base(env, parentStage, config) { }

    protected override RULE_ENGINE_ERROR _Init()
    {
        Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.EN, SAMPLING_TYPE.Value, ref _inputEnableExecuction));
        Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.IN1, SAMPLING_TYPE.Value, ref _input1));
        Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.IN2, SAMPLING_TYPE.Value, ref _input2));

        Outputs = [
            new NodeOutput(RuleEngineConstants.ModuleOutputNames.OUTPUT1, this,    ref _output1),
            new NodeOutput(RuleEngineConstants.ModuleOutputNames.OUTPUT2, this,    ref _output2),
            new NodeOutput(RuleEngineConstants.ModuleOutputNames.OUTPUT3 ,this,    ref _output3)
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
