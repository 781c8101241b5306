namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    /// <summary>
    /// Pipeline life cycle; NotInitalized is the default value and the order follows start and
    /// stop.
    /// </summary>
    public enum TcIoTAlySPRuleEnginePipelineStatus
    {
        /// <summary>
        /// Initial state of the pipeline
        /// </summary>
        NotInitalized,
        /// <summary>
        /// There have been some local warnings e.g. optional property missing in final pipeline
        /// </summary>
        LocalWarning,
        /// <summary>
        /// runtime is busy and fed by an await thread. 
        /// </summary>
        Initalizing,
        /// <summary>
        /// a start cmd is created but the stream is not (yet) attached in the streamInputEvent method.
        /// </summary>
        IsStarting,
        /// <summary>
        /// stream is running
        /// </summary>
        Running,
        /// <summary>
        /// stream is stopping
        /// </summary>
        IsStopping,
        /// <summary>
        /// stream is stopped
        /// </summary>
        Stopped,
        /// <summary>
        /// There have been some local errors
        /// </summary>
        Error
    }
}
