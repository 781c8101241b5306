namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Error of an engine operation.
    /// </summary>
    public class EngineException : Exception
    {
        public EngineException(string message) : base(message) { }

        public EngineException(string message, Exception innerException) : base(message, innerException) { }
    }
}
