/*
 * Logger member; construction passes straight to the base.
 */
namespace TwinCAT.Measurement.Engine;
internal class LoggerMember : CustomMember, ILoggerMember
{
    internal LoggerMember(Environment env, uint moduleId, IReflectionProperty prop) : base(env, moduleId, prop)
    {
    }
}
