using System;
using TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.Helper
{
    /// <summary>
    /// A message of the rule engine, its rules and their nodes: text, kind, error code and the
    /// exception if any. On its way up, the node and then the rule and pipeline it comes from are
    /// set on it.
    /// </summary>
    public class RuleEngineMessageArgs : EventArgs
    {
        public RuleEngineMessageArgs(string message, RuleEngineMessageType eventType = RuleEngineMessageType.Information, RULE_ENGINE_ERROR errorCode = RULE_ENGINE_ERROR.ERROR_OK, Exception exception = null)
        {
            Message = message;
            EventType = eventType;
            ErrorCode = errorCode;
            Exception = exception;
        }

        public string Message { get; }

        public RuleEngineMessageType EventType { get; }

        public RULE_ENGINE_ERROR ErrorCode { get; }

        public Exception Exception { get; }

        /// <summary>The rule the message comes from; null for messages of the engine itself.</summary>
        public IRuleBase Rule { get; private set; }

        public Guid Pipeline { get; private set; } = Guid.Empty;

        public string PipelineAlias { get; private set; } = string.Empty;

        /// <summary>Id of the node the message comes from; null when it comes from no node.</summary>
        public int? NodeID { get; private set; }

        public void SetRule(IRuleBase rule, Guid pipeline, string pipelineAlias)
        {
            Rule = rule;
            Pipeline = pipeline;
            PipelineAlias = pipelineAlias;
        }

        internal void SetNode(RuleNodeBase node)
        {
            NodeID = node.NodeID;
        }

        public override string ToString()
        {
            string source = Rule == null ? string.Empty : $"Pipeline '{PipelineAlias}' ({Pipeline}), Rule '{Rule.RuleAlias}' ({Rule.InternalRuleID}){(NodeID.HasValue ? $", Node {NodeID}" : string.Empty)}: ";
            string error = ErrorCode == RULE_ENGINE_ERROR.ERROR_OK ? string.Empty : $" ({ErrorCode})";
            string exception = Exception == null ? string.Empty : $" {Exception.Message}";
            return source + Message + error + exception;
        }
    }
}
