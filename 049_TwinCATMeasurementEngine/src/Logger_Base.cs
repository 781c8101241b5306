/*
 * Generic base for logger sinks. Each linked source becomes an Input_Logger, and AddLink accepts
 * parameter pointer sources. Symbol generation does nothing unless a subclass overrides it.
 */
namespace TwinCAT.Measurement.Engine;
internal abstract class Logger_Base<T> : Sink_Base<T>, IGenerateAdsSymbolInfo, ILoggerBase
    where T : MeasurementObjectContent
{
    internal Logger_Base(Environment env, LoggerConfig_Base config) : base(env, config)
    {
    }

    internal Logger_Base(Environment env) : base(env)
    {
    }

    private protected override ISinkMember CreateInput(IDataPointerSource_Internal source, string newSymbolName)
    {
        return new Input_Logger(source, newSymbolName);
    }

    public void AddLink(IParameterPointerSource source, string customSymbolName = null)
    {
        // The cast throws InvalidCastException if the source does not also implement the internal
        // data pointer interface.
        base.AddLink((IDataPointerSource_Internal)source, customSymbolName);
    }

    public virtual void GenerateSymbolic(ITcAdsSymbolInfoGen symGen, int port)
    {
    }
}
