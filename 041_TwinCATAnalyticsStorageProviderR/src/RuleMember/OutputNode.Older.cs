using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;
using static TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember.OutputNode;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

/// <summary>
/// Creates outputs depending on configured connections.
/// Outpus are temporarily created.
/// The symbols of the output have to be taken out of the parent node connections (e.g. condition node) to set the correct outputs
/// </summary>
internal sealed class OutputNode : RuleNodeBase
{
    readonly TcIoTAlySPRuleEnginePipelineConfigPayload _PipelineConfiguration;

    /// <summary>
    /// Keeps the label of the symbol and the variable, because input is not variable yet.
    /// </summary>
    internal List<NodeOutput> ParentOutputs { get; set; } = [];

    public OutputNode(IRuleEngineEnvironment env,
                       IStage parentStage,
                       TcIoTAlySPRuleNodeConfiguration config,
                       TcIoTAlySPRuleEnginePipelineConfigPayload pipelineConfiguration) : base(env, parentStage, config)
    {
        _PipelineConfiguration = pipelineConfiguration;
    }

    /// <summary>
    /// Adds one optional input per call that carries the linked variable. The name is the short
    /// name from the pipeline symbols of symbolConfig's rule. Failing that, it is the parent
    /// output's VarName, then its VarShortName, and otherwise empty.
    /// </summary>
    public void SetOutputVariable(int id, IEngineVariable variable, TcIoTAlySPSymbolConfiguration symbolConfig)
    {
        string symbolName = String.Empty;

        // use Symbols of outputs by pipeline to get alias name
        if (symbolConfig is not null && _PipelineConfiguration != null)
        {

            if (symbolConfig is not null)
            {
                var symbol = _PipelineConfiguration.DataManagement.GetAllSymbolsOfRule(symbolConfig.RuleId).FirstOrDefault(a => a.SymbolID == symbolConfig.SymbolID);
                if (symbol != null)
                { 
                    symbolName = symbol.VarShortName;
                }
            }
        }

        if(string.IsNullOrEmpty(symbolName) && ParentOutputs.FirstOrDefault(a=>a.ID == id) is NodeOutput parentOutput)
        {
            if(!string.IsNullOrEmpty(parentOutput.SymbolConfig.VarName))
            {
                symbolName = parentOutput.SymbolConfig.VarName;
            } else
            {
                symbolName = parentOutput.SymbolConfig.VarShortName;
            }
        }


        // The input takes its type from the linked variable.
        Inputs.Add(new NodeInput(id, variable.Type, ref variable, PARAM_OPTIONAL, symbolName, symbolConfig));
    }

    /// <summary>
    /// Has no inputs of its own; they only come from SetOutputVariable while links are created.
    /// </summary>
    protected override RULE_ENGINE_ERROR _Init()
    {
        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    protected override RULE_ENGINE_ERROR _Terminate()
    {
        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    protected override RULE_ENGINE_ERROR _Activate()
    {
        return RULE_ENGINE_ERROR.ERROR_OK;
    }

    protected override RULE_ENGINE_ERROR _DeActivate()
    {
        return RULE_ENGINE_ERROR.ERROR_OK;
    }
}
