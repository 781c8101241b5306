namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    /// <summary>
    /// No JSON converter, so this is serialized as a number and reordering members changes its
    /// meaning.
    /// </summary>
    public enum TcIoTAlySPWindowMode
    {
        /// <summary>
        /// if the window mode is not defined
        /// </summary>
        NotInitialized,

        /// <summary>
        /// the fractional difference of input stream
        /// </summary>
        SlidingWindow,

        /// <summary>
        /// the logical/structural difference to next rule item (time based rule)
        /// </summary>
        FixWindow,
        /// <summary>
        /// Value 3; appended after FixWindow so the earlier numbers stay unchanged.
        /// </summary>
        Continuous
    }
}
