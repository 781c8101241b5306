/*
 * Declares the interfaces of custom modules, loggers and their members. Public interfaces give
 * read access. The _Internal variants add what only the engine uses and join the internal module
 * and pointer interfaces. Logger kinds and logger members add nothing and are told apart by type
 * alone.
 */
namespace TwinCAT.Measurement.Engine
{
    /// <summary>A member of a custom module (logger), described by a reflection property.</summary>
    public interface ICustomMember : IModuleMember, ICategoryMember
    {
    }

    public interface ICustomOutput : ICustomMember, IModuleOutput
    {
        IReflectionProperty ReflectionProperty { get; }

        string Comment { get; }
    }

    internal interface ICustomOutput_Internal : ICustomOutput
    {
    }

    public interface ICustomParameter : ICustomMember, IModuleParameter
    {
        IReflectionProperty ReflectionProperty { get; }
    }

    internal interface ICustomParameter_Internal : ICustomParameter
    {
        void AddParameterRelated(ICustomMember member);
    }

    public interface ICustomInputPointer : ICustomMember, IModuleInputPointer
    {
    }

    internal interface ICustomInputPointer_Internal : ICustomInputPointer, IModuleInputPointer_Internal, IDataPointerSink
    {
    }

    /// <summary>
    /// An input pointer that also holds members; Remove here returns nothing, unlike the removal of
    /// IInternalEngineContainer.
    /// </summary>
    public interface ICustomInputPointerArray : ICustomInputPointer, IEngineContainer
    {
        DimensionInfo[] Dimensions { get; }

        void Add(IEngineMember member);

        void Remove(IEngineMember member);
    }

    internal interface ICustomModule_Internal : IModule_Internal
    {
    }

    /// <summary>Creates the members of a custom module from reflection properties.</summary>
    internal interface ICustomSymbolCreator
    {
        IReflectionProperty InputSymbolProperty { get; }

        CustomParameter NumChannelParameter { get; }

        /// <summary>
        /// Returns the members made from the given reflection properties.
        /// </summary>
        IEnumerable<IEngineMember> CreateCustomVariables(IEnumerable<IReflectionProperty> props);

        /// <summary>
        /// Returns an enumeration of members, not a single pointer, for the property, name and
        /// index given.
        /// </summary>
        IEnumerable<IEngineMember> AddNewInputPointer(IReflectionProperty prop, string name, uint idx);

        /// <summary>
        /// Adds symbols for the output to the generator, with the port and object id passed in.
        /// </summary>
        void GenerateSymbolic(ITcAdsSymbolInfoGen symGen, int port, uint id, ICustomOutput output);
    }

    /// <summary>A logger (a sink that writes its linked inputs somewhere).</summary>
    public interface ILoggerBase : ISink, IGenerateAdsSymbolInfo
    {
    }

    /// <summary>
    /// No members: the logger kind is told by testing for this type.
    /// </summary>
    public interface ILogger_ADS : ILoggerBase
    {
    }

    public interface ILogger_AnalyticsFile : ILoggerBase
    {
    }

    public interface ILogger_MQTT : ILoggerBase
    {
    }

    public interface ILoggerMember : ICustomMember
    {
    }

    public interface ILoggerInputPointer : ICustomInputPointer
    {
    }

    public interface ILoggerOutput : ICustomOutput
    {
    }

    public interface ILoggerParameter : ICustomParameter
    {
    }

    internal interface ILoggerParameter_Internal : ILoggerParameter, ICustomParameter_Internal
    {
    }

    internal interface ILoggerModule_Internal : ICustomModule_Internal
    {
    }
}
