/*
 * Logger parameter member; it adds only a constant holding the "Target Variable" name prefix.
 */
namespace TwinCAT.Measurement.Engine;
internal class LoggerParameter : CustomParameter, ILoggerParameter_Internal
{
    public const string TargetVariableName = "Target Variable";

    public LoggerParameter(Environment env, uint moduleId, IReflectionProperty prop) : base(env, moduleId, prop)
    {
    }
}
