using System;
using System.Collections.ObjectModel;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine
{
    /// <summary>
    /// The rule engine of the service as the service sees it (041 RuleEngineInstance implements it):
    /// the members the service and its description and statistics providers call.
    /// </summary>
    public interface IRuleEngineInstance
    {
        /// <summary>Started, Stopped, ...; changes are raised through RuleEngineInfoChanged.</summary>
        TcIoTAlySPRuleEngineInfo RuleEngineInfo { get; }

        event EventHandler RuleEngineInfoChanged;

        /// <summary>Starts the engine; false when it could not be started.</summary>
        bool Init();

        void ShutDown();

        RuleEngineStatisticInfo GetRuleEngineInfo();

        /// <summary>A copy of the current rules; null before the engine was created.</summary>
        ReadOnlyCollection<IRuleBase> Rules { get; }

        event EventHandler<RuleEngineStateEvent> RuleStateChangedEvent;

        RULE_ENGINE_ERROR CreateRule(TcIoTAlySPRuleConfiguration ruleConfig, Guid pipelineId, string pipelineAlias, TcIoTAlySPRuleEnginePipelineConfigPayload pipelineConfig, bool onlyCreate);

        RULE_ENGINE_ERROR ActivateRule(Guid pipelineId, int ruleID);

        RULE_ENGINE_ERROR ModifyRule(TcIoTAlySPRuleConfiguration ruleConfig, Guid pipelineId, string pipelineAlias, TcIoTAlySPRuleEnginePipelineConfigPayload pipelineConfig);

        RULE_ENGINE_ERROR DeactivateRule(Guid pipelineId, int ruleID);

        RULE_ENGINE_ERROR DeleteRule(Guid pipelineId, int ruleID);

        RULE_ENGINE_ERROR TriggerRule(Guid pipelineId, int ruleID);

        RULE_ENGINE_ERROR RestartRule(Guid pipelineId, int ruleID);

        /// <summary>Shuts the engine down and starts it again.</summary>
        RULE_ENGINE_ERROR RestartInstance();
    }
}
