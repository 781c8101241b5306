using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine
{
    /// <summary>
    /// A rule of the rule engine as the service sees it (041 RuleBase implements it): its identity,
    /// state and recordings, which the pipeline services publish in the pipeline description.
    /// </summary>
    public interface IRuleBase
    {
        /// <summary>Id of the pipeline the rule belongs to.</summary>
        Guid Pipeline { get; }

        /// <summary>Pipeline id and rule id together (RuleEngineConstants.ToRuleFullID).</summary>
        string FullRuleID { get; }

        /// <summary>The rule id of the configuration.</summary>
        int InternalRuleID { get; }

        string RuleAlias { get; }

        RuleState State { get; }

        DateTime LastStateChange { get; }

        DateTime NextTriggerEvent { get; }

        DateTime GetHistoricalDataStartIndex { get; }

        string LastErrorMessage { get; }

        /// <summary>Keys of the recordings the rule runs.</summary>
        List<Guid> RuleRecordings { get; }
    }
}
