using System;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine
{
    /// <summary>
    /// Raised by the rule engine when the state of a rule changed (IRuleEngineInstance.RuleStateChangedEvent).
    /// </summary>
    public class RuleEngineStateEvent : EventArgs
    {
        public RuleEngineStateEvent(IRuleBase rule)
        {
            FullRuleID = rule.FullRuleID;
        }

        public string FullRuleID { get; }
    }
}
