namespace TwinCAT.Analytics.StorageProvider.RuleEngine.Helper
{
    /// <summary>
    /// Kind of a message of the rule engine (RuleEngineMessageArgs.EventType); a rule goes to error
    /// on an Error message of its parts.
    /// </summary>
    public enum RuleEngineMessageType
    {
        Information,
        Warning,
        Error,
    }
}
