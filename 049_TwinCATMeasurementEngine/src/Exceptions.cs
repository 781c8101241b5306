namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Thrown when a lock fails.
    /// </summary>
    public class EngineException_IsLinked : EngineException
    {
        /// <summary>
        /// Only created inside the engine assembly; callers can catch it but never raise it.
        /// </summary>
        internal EngineException_IsLinked(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when a failed write had been executed
    /// </summary>
    public class EngineException_InvalidWrite : EngineException
    {
        /// <summary>
        /// Only created inside the engine assembly, like the other engine exceptions.
        /// </summary>
        internal EngineException_InvalidWrite(string message) : base(message) { }
    }
}
