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
/// Condition node with a data input. Its expression gets a leading declaration of _ML_TL as LREAL,
/// and its only output is ConditionResult.
/// </summary>
internal class NodeConditionEventbased : NodeConditionBase
{
    public NodeConditionEventbased(IRuleEngineEnvironment env,
                                       IStage parentStage,
                                       TcIoTAlySPRuleNodeConfiguration config,
                                       bool hasConditionAsParent) : base(env, parentStage, config, hasConditionAsParent) { }

    protected override string _Expression
    {
        get
        {
            // Without an "expression" property this is an empty string, without the declaration as
            // well.
            return _NodeConfiguration.NodeProperties.ContainsKey("expression") ? "var(_ML_TL, LREAL);" + _NodeConfiguration.NodeProperties["expression"].ToString() : "";
        }
    }

    protected override RULE_ENGINE_ERROR _Init()
    {
        Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.EN, SAMPLING_TYPE.Value, ref _inputEnableExecuction));
        Inputs.Add(new NodeInput(RuleEngineConstants.ModuleInputNames.INPUT, SAMPLING_TYPE.Value, ref _input));

        // The edge input is only added when _EnableRaiseEdge is set.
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
    /// Records each rule symbol whose short name the extractor matches in the expression. Only
    /// symbols with IDs below INPUT are considered. The loop ends when no token remains past the
    /// cursor. The cursor only moves forward, so one match is never recorded twice.
    /// </summary>
    private RULE_ENGINE_ERROR _ParseInputsFromFormula()
    {
        List<TcIoTAlySPSymbolConfiguration> symbolConfigurations = _PipelineConfig.DataManagement.GetAllSymbolsOfRule(_RuleConfig.RuleID);
        List<TcIoTAlySPSymbolConfiguration> otherSymbolsConfigs = symbolConfigurations.Where(a => a.SymbolID < RuleEngineConstants.ModuleInputNames.INPUT).ToList();

        bool regexFound = true;                                 // Indicates if regex has found any results
        int startIndex = 0;                                     // Start index at beginning of formula
        int regExCursorIndex = -1;                               // Marks the last state of search

        // Check for all symbols in formula
        while (regexFound)
        {
            regexFound = false;
            foreach (var symbolCfg in otherSymbolsConfigs)
            {
                System.Text.RegularExpressions.Match m = _RegEx_FuncNameExtractor.Match(_Expression, startIndex, _Expression.Length - startIndex);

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

            // Move past the current token so the next pass looks at the following one
            System.Text.RegularExpressions.Match current = _RegEx_FuncNameExtractor.Match(_Expression, startIndex, _Expression.Length - startIndex);
            startIndex = current.Success ? current.Index + Math.Max(current.Length, 1) : startIndex;
            regexFound = current.Success && startIndex <= _Expression.Length;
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
