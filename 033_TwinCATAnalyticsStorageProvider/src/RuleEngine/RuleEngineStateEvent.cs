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
            Rule = rule;
            FullRuleID = rule.FullRuleID;
            State = rule.State;
        }

        public IRuleBase Rule { get; }

        public string FullRuleID { get; }

        /// <summary>The state of the rule when the event was raised.</summary>
        public Payload.Desc.RuleState State { get; }
    }
}
