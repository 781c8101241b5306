using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

/// <summary>
/// Condition node without a data input: only enable, plus the edge input when _EnableRaiseEdge is
/// set. Its only output is ConditionResult.
/// </summary>
internal class NodeConditionTimebased : NodeConditionBase
{
    public NodeConditionTimebased(IRuleEngineEnvironment env,
                                       IStage parentStage,
                                       TcIoTAlySPRuleNodeConfiguration config,
                                       bool hasConditionAsParent) : base(env, parentStage, config, hasConditionAsParent) { }

    protected override string _Expression
    {
        get
        {
                        // The expression is used as configured, without a declaration prefix; a
                        // missing property gives an empty string.
                        return _NodeConfiguration.NodeProperties.ContainsKey("expression") ? _NodeConfiguration.NodeProperties["expression"].ToString() : "";
        }
    }
    
    
    protected override RULE_ENGINE_ERROR _Init()
    {
        Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.EN, SAMPLING_TYPE.Value, ref _inputEnableExecuction));

        if (_EnableRaiseEdge)
        {
            Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.INPUT_EN, SAMPLING_TYPE.Value, ref _inputTrigger));
        }

        Outputs = [
            new NodeOutput(RuleEngineConstants.ModuleOutputNames.ConditionResult, this, ref _output)
        ];
        // must parse all tokens and make link between executed conditions (if..., else if..., else..)

        // parse _Formula for all signals which are used. numbers will be put at endofformula into tokens
        RULE_ENGINE_ERROR ret = _ParseInputsFromFormula();

        return ret;
    }

    /// <summary>
    /// Same search as the event-based node, but over all rule symbols. The match is computed once
    /// per pass and then compared with each symbol. A pass with no further match ends
    /// the loop.
    /// </summary>
    private RULE_ENGINE_ERROR _ParseInputsFromFormula()
    {
        List<TcIoTAlySPSymbolConfiguration> symbolConfigurations = _PipelineConfig.DataManagement.GetAllSymbolsOfRule(_RuleConfig.RuleID);

        bool regexFound = true;                                 // Indicates if regex has found any results
        int startIndex = 0;                                     // Start index at beginning of formula
        int regExCursorIndex = -1;                               // Marks the last state of search

        // Check for all symbols in formula
        while (regexFound)
        {
            regexFound = false;
            System.Text.RegularExpressions.Match m = _RegEx_FuncNameExtractor.Match(_Expression, startIndex, _Expression.Length - startIndex);


            // check for each variable combination if found
            foreach (TcIoTAlySPSymbolConfiguration symbolCfg in symbolConfigurations)
            {
                if (m.Success && m.Value == symbolCfg.VarShortName && regExCursorIndex < m.Index)
                {
                    regexFound = true;
                    regExCursorIndex = m.Index;
                    {
                        // Found symbol name. Save for Creation of input
                        int symbolID = symbolCfg.SymbolID;
                        var symbol = symbolConfigurations.FirstOrDefault(p => p.SymbolID == symbolID);

                        if (symbol == null)
                        {
                            continue;
                        }

                        // The dictionary keeps the first configuration per symbol ID.
                        if (!_Symbols.ContainsKey(symbolID))
                        {
                            _Symbols.TryAdd(symbolID, symbol);
                        }
                    }
                }
                else
                {
                    regexFound = regexFound || false;
                }
            }

            if (m.Success)
            {
                regexFound = true;
                startIndex = m.Index + m.Length;
            }
        }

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
