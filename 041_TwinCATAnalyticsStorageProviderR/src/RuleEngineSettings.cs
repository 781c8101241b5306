namespace TwinCAT.Analytics.StorageProvider.RuleEngine
{
    /// <summary>
    /// Settings of the rule engine, read from RuleEngineSettings.json in the config folder (or the
    /// defaults): the high-priority threads of the main job pool and the real-time memory of the runtime.
    /// </summary>
    public class RuleEngineSettings
    {
        public ushort HighPriorityThreads { get; set; }

        public long MemoryMB { get; set; }
    }
}
