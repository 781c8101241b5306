namespace TwinCAT.Measurement.Engine
{
    /// <summary>A member whose data other members can be linked to.</summary>
    public interface ILinkableSource : IEngineVariable
    {
        string SymbolName { get; }

        string TypeName { get; }

        Guid TypeGuid { get; }

        string BaseTypeName { get; }

        Guid BaseTypeGuid { get; }

        ITcType SymbolType { get; }

        string Comment { get; }

        long ByteSize { get; }

        bool IsArray { get; }

        long NumSubSymbols { get; }

        long[] ArrayLength { get; }

        bool IsEnum { get; }

        IEnumerable<EnumInfo> EnumInfos { get; }

        bool CanReadType { get; }

        event EventHandler<RefreshEventArgs> ExternalRefresh;

        void RegisterLinkedInput(ILinkableSink input);

        void UnRegisterLinkedInput(ILinkableSink input);
    }

    /// <summary>A member linked to a source.</summary>
    public interface ILinkableSink : IEngineMember
    {
        ILinkableSource BaseInput { get; }

        ILinkableSource RootInput { get; }

        void UnregisterOnBase();
    }

    /// <summary>A container of linkable sources.</summary>
    public interface ILinkableSourceContainer : IEngineMember
    {
    }

    /// <summary>A source that data pointers (module inputs) can point to.</summary>
    public interface IDataPointerSource : ILinkableSource
    {
    }

    /// <summary>A data pointer source with the symbol the runtime reads it by.</summary>
    internal interface IDataPointerSource_Internal : IDataPointerSource
    {
        Symbol Acquisition { get; }
    }

    /// <summary>A member that data pointer sources are linked to.</summary>
    internal interface IDataPointerSink
    {
        void AddLink(IDataPointerSource_Internal source, string customSymbolName);

        void RemoveLink(IDataPointerSource_Internal source);
    }

    /// <summary>A sink that can copy the value of its source instead of pointing to it.</summary>
    public interface ICopyValueSink
    {
        bool CopyValue { get; set; }
    }

    /// <summary>A member that holds module members (a data area).</summary>
    internal interface IMemberArea
    {
        IEnumerable<T> GetSubMember<T>() where T : IModuleMember;
    }

    /// <summary>A link of a source to a module input.</summary>
    public interface ILink : IEngineMember
    {
        IEngineVariable Source { get; }

        IModuleInputPointer Sink { get; }
    }

    /// <summary>A linked input of a sink (logger, trigger, data pool).</summary>
    public interface ISinkMember : ILinkableSink
    {
        string CustomSymbolName { get; }

        Symbol CreateConfigSymbol();
    }

    /// <summary>An element of a data area.</summary>
    public interface IDataAreaElement
    {
    }

    /// <summary>A parameter that module inputs can point to.</summary>
    public interface IParameterPointerSource : IDataPointerSource
    {
    }
}
