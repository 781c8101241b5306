namespace TwinCAT.Measurement.Engine
{
    /// <summary>An input of a source, data context or input mapping.</summary>
    public interface IInputBase : ILinkableSource, ILinkableSink
    {
        string Namespace { get; }

        bool IsRemoveable { get; }

        bool IsLinked { get; }

        event EventHandler IsLinkedChanged;
    }

    /// <summary>A container of inputs.</summary>
    public interface IInputBaseContainer : IEngineObject
    {
        bool Contains(IInputBase input);

        void Remove(IInputBase input);
    }

    /// <summary>An input the engine gets from outside (a source input, a static value).</summary>
    public interface IExternalInput : IEngineVariable
    {
        bool IsTimeline { get; }
    }

    /// <summary>An input of an external source.</summary>
    internal interface IInputExternalSource : IExternalInput, IInputBase
    {
        IExternalSource Source { get; }

        Symbol Symbol { get; }

        IInput_Context AddToNormalContext();

        IInput_Context AddToOversamplingContext();

        IInput_Context AddToDataContext(IDataContext dataContext);
    }

    /// <summary>An input of a data context.</summary>
    internal interface IInput_Context : IInput
    {
        IDataContext DataContext { get; }

        DataSamplingType SamplingType { get; }

        Symbol CreateSourceSymbol(InputMappingAreaSize areaSize);
    }

    /// <summary>An input of an input mapping.</summary>
    internal interface IInput_Mapping : IMappingInput, IDataPointerSource_Internal
    {
    }

    /// <summary>An input that can be mapped into a pipeline.</summary>
    public interface IMappingInput : IInputBase
    {
    }

    /// <summary>An input (source input, context input, mapped input).</summary>
    public interface IInput : IInputBase
    {
    }

    /// <summary>The input mapping of a pipeline.</summary>
    public interface IInputMapping : IEngineObject, IInputBaseContainer
    {
        IEnumerable<IMappingInput> Inputs { get; }

        IStaticInput CreateStaticInput(string typeName);

        /// <summary>Maps an external input into the pipeline and links the mapped input to the sink (module input, logger, trigger).</summary>
        IMappingInput? CreateLink(IExternalInput externalInput, IEngineMember rawSink, string? customSymbolName = null);
    }

    /// <summary>A data context of a source: its inputs sampled in one cycle.</summary>
    public interface IDataContext : IEngineObject, IInputBaseContainer
    {
        long CycleTime { get; }

        bool IsLinked { get; }

        IInput Timeline { get; }
    }

    /// <summary>A source of data outside the pipelines.</summary>
    public interface IExternalSource : ISource_Base, IEngineObject
    {
        IEnumerable<IExternalInput> Inputs { get; }

        /// <summary>The input of the configuration (an existing one with the same configuration is reused).</summary>
        IExternalInput CreateInput(InputConfiguration_Base inputConfig);

        IExternalInput CreateInput(InputConfiguration_Base inputConfig, DataSampling sampling);

        /// <summary>Removes the inputs and contexts nothing refers to any more.</summary>
        void CleanReferences();

        bool Start();

        void Stop();

        /// <summary>State and error of the source's data stream in the runtime.</summary>
        StreamStatus GetStreamStatus();
    }

    /// <summary>A source with its configuration.</summary>
    public interface IExternalSource<TConfig> : IExternalSource
    {
    }

    /// <summary>A source of historical data, with its time range.</summary>
    public interface IHistoricalInputSource
    {
        long Starttime { get; }

        long Endtime { get; }
    }

    public interface IImageFileSource : IExternalSource
    {
    }

    public interface IInputSource_MQTT : IExternalSource
    {
    }

    public interface IInputSource_AnalyticsFile : IExternalSource
    {
    }

    public interface IInputSource_ScopeFile : IExternalSource
    {
    }

    public interface IInputSource_StorageProvider : IExternalSource
    {
    }

    public interface IInputSource_StorageProviderSlave : IExternalSource
    {
    }

    /// <summary>An input of a result handler.</summary>
    public interface IResultHandlerInput : IInputBase
    {
    }

    internal interface IInputResultHandler : IInputExternalSource, IResultHandlerInput
    {
    }

    /// <summary>A linked input of a data pool.</summary>
    public interface IDataPoolInput : ISinkMember
    {
    }

    /// <summary>A linked input of a trigger.</summary>
    public interface ITriggerInput : ISinkMember
    {
    }

    /// <summary>The runtime content of an input source that can take a new configuration.</summary>
    internal interface IMOC_InputSource<TConfig>
    {
        void Update(Environment env, TConfig config);
    }

    /// <summary>The runtime content of an input source that reports its stream status.</summary>
    internal interface IMOC_StreamStatus
    {
        int ReadError(Environment env);

        StreamStatus ReadStreamStatus(Environment env);
    }
}
