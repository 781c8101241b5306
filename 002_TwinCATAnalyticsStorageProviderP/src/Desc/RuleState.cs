namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    /// <summary>
    /// State of a rule of the rule engine (TcIoTAlySPRuleStatus.RuleState): its life cycle from
    /// ZERO over ACTIVE and READY to RUNNING and back, or ERROR.
    /// </summary>
    public enum RuleState
    {
        RULE_STATE_ZERO = 0,
        RULE_STATE_INIT,
        RULE_STATE_ACTIVE,
        RULE_STATE_IS_ACTIVATING,
        RULE_STATE_READY,
        RULE_STATE_IS_STARTING,
        RULE_STATE_RUNNING,
        RULE_STATE_IS_RUNNING,
        RULE_STATE_UPDATING,
        RULE_STATE_IS_STOPPING,
        RULE_STATE_IS_DEACTIVATING,
        RULE_STATE_ERROR,
        RULE_STATE_CLEAR_FAILED,
        /// <summary>Running, but the data of an input source is missing.</summary>
        DataMissing,
    }
}
