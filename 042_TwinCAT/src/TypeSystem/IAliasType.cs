namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A data type that stands for another (base) type.
    /// </summary>
    public interface IAliasType : IDataType
    {
        IDataType BaseType { get; }

        string BaseTypeName { get; }
    }
}
