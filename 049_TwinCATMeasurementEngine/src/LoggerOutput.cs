/*
 * Logger output member whose value starts as null.
 */
namespace TwinCAT.Measurement.Engine;
internal class LoggerOutput : CustomOutput, ILoggerOutput
{
    public LoggerOutput(Environment env, uint moduleId, IReflectionProperty prop) : base(env, moduleId, prop)
    {
        this.Value = null;
    }
}
