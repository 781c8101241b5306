/*
 * Event arguments that ask for the rule with a given ID; the ID is fixed at construction and Rule
 * starts null.
 */
using System;
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    class GetRuleStageEventArgs : EventArgs
    {
        public GetRuleStageEventArgs(string ruleID)
        {
            RuleID = ruleID;
            Rule = null;
        }
        public string RuleID { get; private set; }
        public MeasurementRule Rule { get; set; }
    }
}
