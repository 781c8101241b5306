namespace TwinCAT.Measurement.Engine
{
    /// <summary>A module (algorithm, logger) in a pipeline.</summary>
    public interface IModule : IEngineObject, IEngineContainer
    {
        IModuleInfo ModuleInfo { get; }

        SamplingContext SamplingContext { get; }

        IReadOnlyCollection<Guid> LicenseIds { get; }

        ModuleErrorInfo ErrorInfo { get; }

        bool IsLinked { get; }

        void Reset();
    }

    /// <summary>The static description of a module class.</summary>
    public interface IModuleInfo
    {
        Guid Guid { get; }

        Guid Clsid { get; }

        Guid ConfigId { get; }

        Guid LibraryId { get; }

        string Name { get; }

        string DisplayName { get; }

        string Description { get; }

        string ClassFactory { get; }

        string ClassFactoryId { get; }

        string Path { get; }

        string TcSmClass { get; }

        bool IsHidden { get; }

        bool IsLambda { get; }

        LambdaState LambdaState { get; }

        bool IsVisualizationOnly { get; }

        bool IsHelperModule { get; }

        ITcPropertyCollection Properties { get; }
    }

    /// <summary>An input or output area of a module.</summary>
    public interface IModuleIOArea : IModuleMember, IEngineContainer
    {
    }

    /// <summary>A module member that is an array.</summary>
    public interface IArrayModuleMember
    {
    }

    public interface IModuleInputArray : IModuleMember, IArrayModuleMember
    {
    }

    public interface IModuleOutputArray : IModuleOutput, IArrayModuleMember
    {
    }

    public interface IModuleParameterArray : IModuleParameter, IArrayModuleMember
    {
    }

    /// <summary>A member whose shape follows parameters (a dynamic array).</summary>
    public interface IDynamicModuleMember
    {
        void Update();
    }

    public interface IDynamicModuleInputPointer : IModuleInputPointer, IDynamicModuleMember, IEngineContainer
    {
    }

    public interface IDynamicModuleOutputArea : IModuleMember, IDynamicModuleMember, IEngineContainer
    {
    }

    public interface IDynamicModuleParameter : IModuleParameterArray, IDynamicModuleMember
    {
    }

    /// <summary>An object that publishes symbols for the ADS symbol info of its pipeline's port.</summary>
    public interface IGenerateAdsSymbolInfo
    {
        void GenerateSymbolic(ITcAdsSymbolInfoGen symGen, int port);
    }

    /// <summary>Finds data types.</summary>
    public interface IDataTypeResolver
    {
    }

    /// <summary>A callback of a module.</summary>
    public interface ICallback
    {
        uint Id { get; }

        string Name { get; }

        IReadOnlyDictionary<string, object> Call();
    }

    /// <summary>A member that offers callbacks.</summary>
    public interface ICallbackContainer
    {
        IEnumerable<ICallback> Callbacks { get; }

        bool HasCallback { get; }

        int CallbackCount { get; }
    }

    /// <summary>A pool of job tasks.</summary>
    public interface IJobPool : IEngineObject, IEngineContainer
    {
    }

    /// <summary>A virtual machine that runs trigger scripts.</summary>
    public interface IVirtualMachine : IEngineObject, IEngineContainer, IGenerateAdsSymbolInfo
    {
    }

    /// <summary>A data pool of a stage.</summary>
    public interface IDataPool : ISink
    {
    }

    /// <summary>An action a trigger starts.</summary>
    public interface ITriggerAction_Base : IEngineObject
    {
    }

    internal interface ITriggerAction_BaseInternal : ITriggerAction_Base, IControlEngineObject
    {
    }

    /// <summary>A set-module-state action.</summary>
    public interface ISetModuleState : ITriggerAction_Base
    {
    }

    /// <summary>An input of a trigger action linked to a source.</summary>
    public interface ILinkableTriggerActionInput : ISinkMember
    {
    }

    internal interface ILinkableTriggerActionInternal : ITriggerAction_BaseInternal
    {
    }

    /// <summary>The acquisition of an output by the engine (read back through the pipeline).</summary>
    public interface IEngineAcquisition
    {
    }
}
