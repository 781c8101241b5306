namespace TwinCAT.TypeSystem.Generic;

using System.Collections.Generic;

/// <summary>
/// Reference to a data types
/// </summary>
public interface INamespaceInternal<TType> : INamespace<TType>
    where TType : class, IDataType
{
    /// <summary>
    /// Registers a type at the namespace
    /// </summary>
    bool RegisterType(IDataType type);

    /// <summary>
    /// Registers multiple types
    /// </summary>
    void RegisterTypes(IEnumerable<IDataType> types);

    /// <summary>
    /// Returns all datatype symbols
    /// </summary>
    IDataTypeCollection DataTypesInternal { get; }
}
