/*
 * Logger input pointer array; it adds nothing to the base array.
 */
namespace TwinCAT.Measurement.Engine;
internal class LoggerInputPointerArray : CustomInputPointerArray
{
    public LoggerInputPointerArray(Environment env, uint moduleId, IReflectionProperty prop) : base(env, moduleId, prop)
    {
    }
}
